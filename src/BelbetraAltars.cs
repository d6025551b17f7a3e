/*
 * Builds three altar pieces and a sentinel statue as placeable prefabs from embedded mesh and
 * image resources, registers them with the scene, and offers a console command that places one in
 * front of the local player. Register creates the shared materials, picks a collision layer and
 * sweeps old entries from the hammer table, then calls AddPiece for each piece. AddPiece clones a
 * wall prefab, strips its visual and collision components, and rebuilds them from ReadMeshes
 * output with an icon from LoadIcon. Each texture, sprite and mesh made in this file is added to
 * StoneSoldier.owned. Command finds the prefabs in ZNetScene by name, so it only works once
 * Register has run.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    internal static class BelbetraAltars
    {
        internal const string StatueName = "BELBETRA_Statue_Sentinels";

        /// <summary>
        /// Pairs a short key, which forms the prefab name and the resource file names, with the
        /// display name given to the piece.
        /// </summary>
        private struct Kind
        {
            public string Key;
            public string Name;
            public Kind(string key, string name) { Key = key; Name = name; }
        }

        /// <summary>
        /// Register, Resolve and the log line all read this list, so a new entry needs matching
        /// altar_&lt;key&gt;.bin and altar_&lt;key&gt;_icon.png resources.
        /// </summary>
        private static readonly Kind[] Kinds =
        {
            new Kind("key", "Altar of the Key"),
            new Kind("gem", "Altar of the Crystal"),
            new Kind("shield", "Altar of the Aegis"),
        };

        /// <summary>
        /// For example, key "gem" gives BELBETRA_Altar_gem, which is the prefix that Register's
        /// sweep matches.
        /// </summary>
        internal static string PrefabName(string key) { return "BELBETRA_Altar_" + key; }

        internal static string Resolve(string key)
        {
            // The match is case-sensitive, so Command lowercases its argument first; an unknown
            // key such as "crystal" returns null, which Command treats as a usage error.
            return Kinds.Any(k => k.Key == key) ? PrefabName(key) : null;
        }

        /// <summary>
        /// The order matters: the sweep runs before any AddPiece call, and each altar is looked up
        /// again after AddPiece so that Attach gets the registered prefab and the visual child that
        /// AddPiece built.
        /// </summary>
        internal static void Register(ZNetScene scene)
        {
            // Every cloned prefab is parented under storage, and a missing storage stops
            // registration before anything is created.
            GameObject storage = StoneSoldier.storage ?? throw new InvalidOperationException("BELBETRA storage missing.");
            GameObject wallSource = StoneSoldier.Need(scene, "stone_wall_1x1");
            Material material = StoneSoldier.CreateMaterial(scene.GetPrefab("StoneGolem"),
                StoneSoldier.Need(scene, "JotunWarrior"), "altars.jpg", "altars_n.jpg", true);
            material.name = "BELBETRA altar";
            // The emission setup runs only on shaders that expose both properties; on any other
            // shader, altars_e.jpg is never loaded and the altars render without it.
            if (material.HasProperty("_EmissionMap") && material.HasProperty("_EmissionColor"))
            {
                Texture2D emission = LoadTexture("altars_e.jpg");
                material.SetTexture("_EmissionMap", emission);
                material.SetColor("_EmissionColor", new Color(1.6f, 1.6f, 1.6f, 1f));
                // Without the keyword the emission map is bound but never sampled.
                material.EnableKeyword("_EMISSION");
            }

            // The wall's own collider layer is reused, and the named piece layer is used only when
            // the wall has no collider in its hierarchy, inactive ones included.
            Collider sample = wallSource.GetComponentInChildren<Collider>(true);
            int layer = sample != null ? sample.gameObject.layer : LayerMask.NameToLayer("piece");

            // Stale entries of these pieces are swept out of the hammer menu.
            GameObject hammer = scene.GetPrefab("Hammer");
            PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            // When there is no Hammer prefab the table stays null, and AddPiece then skips the
            // menu step.
            if (table != null)
            {
                // Null entries are dropped as well, and so is any BELBETRA piece left from an earlier
                // registration. Since every piece here passes inMenu false, these pieces never
                // appear in the hammer menu again.
                table.m_pieces.RemoveAll(p => p == null || p.name.StartsWith("BELBETRA_Altar_") || p.name == StatueName);
            }

            foreach (Kind kind in Kinds)
            {
                AddPiece(scene, storage, wallSource, layer, table, PrefabName(kind.Key), kind.Name,
                    "altar_" + kind.Key + ".bin", "altar_" + kind.Key + "_icon.png", material,
                    false, false);
                // Find("visual") relies on the child name that AddPiece gives.
                GameObject registered = scene.GetPrefab(PrefabName(kind.Key));
                BelbetraHeartChamber.Attach(registered, kind.Key,
                    registered.transform.Find("visual").gameObject);
            }

            Material statueMaterial = StoneSoldier.CreateMaterial(scene.GetPrefab("StoneGolem"),
                StoneSoldier.Need(scene, "JotunWarrior"), "prop_sentinels.jpg", "prop_sentinels_n.jpg", true);
            statueMaterial.name = "BELBETRA sentinels";
            AddPiece(scene, storage, wallSource, layer, table, StatueName, "Statue of True Love",
                "prop_sentinels.bin", "prop_sentinels_icon.png", statueMaterial, false, false);
            // The behaviour is added to the registered prefab, so each instance spawned from it
            // carries one.
            scene.GetPrefab(StatueName).AddComponent<BelbetraSentinels>();
            BelbetraPlugin.Log.LogDebug("BELBETRA decorations registered: " + string.Join(", ", Kinds.Select(k => PrefabName(k.Key)).ToArray())
                + ", " + StatueName + " (not in the hammer menu).");
            // The decorations get the same storage, wall source and layer, and the table that has
            // already been swept.
            BelbetraDecorations.Register(scene, storage, wallSource, layer, table);
        }

        /// <summary>
        /// groundOnly also sets m_allowedInDungeons to its inverse; inMenu alone decides whether
        /// the table receives the prefab, and a null table is allowed.
        /// </summary>
        internal static void AddPiece(ZNetScene scene, GameObject storage, GameObject source, int layer,
            PieceTable table, string prefabName, string displayName, string meshRes, string iconRes,
            Material material, bool groundOnly, bool inMenu)
        {
            // The meshes are read first, so a bad resource throws before any prefab is
            // instantiated.
            ReadMeshes(meshRes, out Mesh visual, out Mesh collision);

            GameObject prefab = UnityEngine.Object.Instantiate(source, storage.transform, false);
            prefab.name = prefabName;
            // Children are destroyed from the last index down, so removing one does not shift the
            // indices still to visit; DestroyImmediate takes effect at once, before the prefab is
            // configured and registered in this same call.
            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
            }
            // Inherited components belong to the source, not to these pieces.
            foreach (WearNTear wear in prefab.GetComponents<WearNTear>())
            {
                UnityEngine.Object.DestroyImmediate(wear);
            }
            // Root-level colliders, renderers, mesh filters and LOD groups go too, leaving the two
            // children built below as the only source of visuals and collision.
            foreach (Collider inherited in prefab.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(inherited);
            }
            foreach (Renderer inherited in prefab.GetComponents<Renderer>())
            {
                UnityEngine.Object.DestroyImmediate(inherited);
            }
            foreach (MeshFilter inherited in prefab.GetComponents<MeshFilter>())
            {
                UnityEngine.Object.DestroyImmediate(inherited);
            }
            foreach (LODGroup inherited in prefab.GetComponents<LODGroup>())
            {
                UnityEngine.Object.DestroyImmediate(inherited);
            }

            // The child has to be named visual, because Register finds it by that name.
            GameObject visualChild = new GameObject("visual");
            visualChild.transform.SetParent(prefab.transform, false);
            visualChild.layer = layer;
            visualChild.AddComponent<MeshFilter>().sharedMesh = visual;
            visualChild.AddComponent<MeshRenderer>().sharedMaterial = material;

            // Collision uses the second mesh in the resource, which is separate from the rendered
            // one.
            GameObject colliderChild = new GameObject("collider");
            colliderChild.transform.SetParent(prefab.transform, false);
            colliderChild.layer = layer;
            colliderChild.AddComponent<MeshCollider>().sharedMesh = collision;

            Piece piece = prefab.GetComponent<Piece>();
            piece.m_name = displayName;
            piece.m_description = "Children of the Ancient Heart";
            piece.m_icon = LoadIcon(iconRes);
            piece.m_category = Piece.PieceCategory.Misc;
            // An empty requirement array and no crafting station make the piece cost no resources
            // and need no station.
            piece.m_resources = new Piece.Requirement[0];
            piece.m_craftingStation = null;
            piece.m_allowedInDungeons = !groundOnly;
            piece.m_groundOnly = groundOnly;
            piece.m_groundPiece = false;
            piece.m_cultivatedGroundOnly = false;
            piece.m_waterPiece = false;
            piece.m_notOnWood = false;
            piece.m_notOnTiltingSurface = false;
            piece.m_inCeilingOnly = false;
            piece.m_notOnFloor = false;
            piece.m_onlyInTeleportArea = false;
            piece.m_onlyInBiome = Heightmap.Biome.None;
            piece.m_clipGround = true;
            piece.m_clipEverything = true;
            piece.m_noClipping = false;
            piece.m_comfort = 0;
            piece.m_enabled = true;
            piece.m_canBeRemoved = true;

            StoneSoldier.RegisterScene(scene, prefab);
            if (table != null && inMenu) table.m_pieces.Add(prefab);
        }

        /// <summary>
        /// Reads a whole embedded resource into memory, and both streams are disposed even if the
        /// copy throws.
        /// </summary>
        private static byte[] Bytes(string resource)
        {
            using (Stream stream = StoneSoldier.Resource(resource))
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        internal static Texture2D LoadTexture(string resource)
        {
            // LoadImage replaces the 2x2 placeholder with the image's real size; this texture
            // keeps mipmaps, and any resource that fails to decode throws with its name as the
            // message.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!ImageConversion.LoadImage(texture, Bytes(resource)))
            {
                throw new InvalidDataException(resource);
            }
            texture.name = "BELBETRA " + resource;
            // Clamp wrapping stops edge texels from repeating across UV borders.
            texture.wrapMode = TextureWrapMode.Clamp;
            StoneSoldier.owned.Add(texture);
            return texture;
        }

        internal static Sprite LoadIcon(string resource)
        {
            // Icons skip mipmaps; the sprite covers the whole decoded image with its pivot at the
            // centre, and both the texture and the sprite are added to owned.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, Bytes(resource)))
            {
                throw new InvalidDataException(resource);
            }
            texture.name = "BELBETRA " + resource;
            StoneSoldier.owned.Add(texture);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            StoneSoldier.owned.Add(sprite);
            return sprite;
        }

        /// <summary>
        /// The layout is the eight-byte ASCII header, four Int32 counts, then positions, normals,
        /// UV float pairs, the visual index list, the collider positions and the collider index
        /// list; 4 vertices with 6 indices take 8+16+48+48+32+24 bytes before the collider data.
        /// </summary>
        internal static void ReadMeshes(string resource, out Mesh visual, out Mesh collision)
        {
            using (BinaryReader reader = new BinaryReader(StoneSoldier.Resource(resource)))
            {
                if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(8)) != "COAHS100")
                {
                    throw new InvalidDataException(resource + ": bad header");
                }
                int vertexCount = reader.ReadInt32();
                int triangleCount = reader.ReadInt32();
                int colliderCount = reader.ReadInt32();
                int colliderTriangleCount = reader.ReadInt32();
                // Both lambdas read from the same reader, so the calls below must follow the file
                // order exactly.
                Func<int, Vector3[]> read = count =>
                {
                    Vector3[] result = new Vector3[count];
                    for (int i = 0; i < count; i++)
                    {
                        result[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    }
                    return result;
                };
                Func<int, int[]> readInts = count =>
                {
                    int[] result = new int[count];
                    for (int i = 0; i < count; i++) result[i] = reader.ReadInt32();
                    return result;
                };
                Vector3[] vertices = read(vertexCount);
                Vector3[] normals = read(vertexCount);
                Vector2[] uvs = new Vector2[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                }
                visual = new Mesh { name = "BELBETRA " + resource };
                // Over 65535 vertices the default 16-bit indices no longer reach.
                if (vertexCount > 65000) visual.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                visual.vertices = vertices;
                visual.normals = normals;
                visual.uv = uvs;
                // triangleCount counts index entries rather than triangles, and Unity requires it
                // to be a multiple of three.
                visual.triangles = readInts(triangleCount);
                visual.RecalculateBounds();
                // Tangents are derived from the normals and UVs set above, so they have to be
                // computed after those assignments.
                visual.RecalculateTangents();
                // The collider mesh has no UVs or normals in the file; it gets only recalculated
                // bounds and normals.
                collision = new Mesh { name = "BELBETRA " + resource + " collider",
                    vertices = read(colliderCount), triangles = readInts(colliderTriangleCount) };
                collision.RecalculateBounds();
                collision.RecalculateNormals();
                StoneSoldier.owned.Add(visual);
                StoneSoldier.owned.Add(collision);
            }
        }

        internal static void Command(Terminal.ConsoleEventArgs args)
        {
            // Any word other than statue in args[1] takes the key path, so both "altar gem" and
            // any other word followed by gem resolve to BELBETRA_Altar_gem.
            string prefab = args[1].ToLowerInvariant() == "statue"
                ? StatueName
                : (args.Length > 2 ? Resolve(args[2].ToLowerInvariant()) : null);
            Player local = Player.m_localPlayer;
            // A missing or unknown key, no local player or no scene all fall back to printing the
            // usage line.
            if (prefab == null || local == null || ZNetScene.instance == null)
            {
                args.Context.AddString("belbetra altar key|gem|shield  |  belbetra statue   (albo mlotek, zakladka Misc)");
                return;
            }
            GameObject source = ZNetScene.instance.GetPrefab(prefab);
            if (source == null)
            {
                args.Context.AddString("BELBETRA: that decoration is not available - see BepInEx/LogOutput.log.");
                return;
            }
            // The facing direction is flattened so that looking up or down does not tilt the spot,
            // and the point lies 3 units ahead of the player.
            Vector3 forward = local.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            Vector3 point = local.transform.position + forward * 3f;
            // FindFloor probes from one unit above the point, and if no floor is found the
            // player's own height is kept.
            if (ZoneSystem.instance != null && ZoneSystem.instance.FindFloor(point + Vector3.up, out float height))
            {
                point.y = height;
            }
            // The rotation turns the placed piece to face back toward the player.
            UnityEngine.Object.Instantiate(source, point, Quaternion.LookRotation(-forward));
            args.Context.AddString("BELBETRA: placed " + source.GetComponent<Piece>().m_name + ".");
        }
    }
}
