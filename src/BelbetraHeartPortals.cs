/*
 * Builds a buildable portal piece out of a stone wall prefab and keeps server-side links between
 * these portals and other portals, including the game's own. Register clones the wall, strips its
 * parts, and gives it art, a collider, a two-layer swirl with a light, a trigger door, a recipe
 * and wooden-portal durability, then puts it in the hammer's table. A client asks for destinations
 * through OnList and OnListReply, then sends its choice to OnSet and a name to OnName; the server
 * writes the target and a copy of its placement into the portal's ZDO. When the target is one of
 * the game's portals, Pair also links it back through the game's connection, and vanillaPairs,
 * KeepAllPaired, ServerCheck and two Game patches keep that link alive across the game's own
 * pairing. The remaining patches freeze input while the portal window is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    internal static class BelbetraHeartPortals
    {
        /// <summary>
        /// Compared with ZDO.GetPrefab() throughout to tell heart portals from the game's portals.
        /// PrefabName is a const, so declaring it further down does not affect this initializer.
        /// </summary>
        internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(PrefabName);
        /// <summary>
        /// Centre of the opening in unscaled mesh units. Register multiplies it by Scale and adds
        /// the sink, so y becomes 0.69 * 2.6 - 0.28 = 1.514 m above the pivot.
        /// </summary>
        internal static readonly Vector3 OpeningMiddle = new Vector3(-0.036f, 0.69f, -0.23f);

        /// <summary>
        /// Pairs of x,y in unscaled units that trace the opening's rim in order around the hole.
        /// HoleLayer reads two floats per rim vertex, applies its shrink and Scale, and closes the
        /// loop by joining the last vertex back to the first.
        /// </summary>
        private static readonly float[] HoleXY =
        {
            0.3897f, 0.0000f, 0.3854f, 0.0380f, 0.3810f, 0.0758f, 0.3789f, 0.1150f, 0.3774f, 0.1563f,
            0.3955f, 0.2114f, 0.3979f, 0.2658f, 0.3776f, 0.3099f, 0.3454f, 0.3454f, 0.3099f, 0.3776f,
            0.2658f, 0.3979f, 0.2097f, 0.3922f, 0.1654f, 0.3993f, 0.1262f, 0.4160f, 0.0846f, 0.4252f,
            0.0426f, 0.4327f, 0.0000f, 0.4410f, -0.0442f, 0.4488f, -0.0912f, 0.4583f, -0.1429f, 0.4711f,
            -0.2089f, 0.5044f, -0.2509f, 0.4694f, -0.2888f, 0.4322f, -0.3416f, 0.4163f, -0.3737f, 0.3737f,
            -0.3805f, 0.3123f, -0.3573f, 0.2388f, -0.3746f, 0.2002f, -0.3982f, 0.1649f, -0.4089f, 0.1240f,
            -0.4129f, 0.0821f, -0.4040f, 0.0398f, -0.3910f, 0.0000f, -0.3904f, -0.0384f, -0.3908f, -0.0777f,
            -0.3909f, -0.1186f, -0.3901f, -0.1616f, -0.3735f, -0.1996f, -0.3365f, -0.2249f, -0.3245f, -0.2663f,
            -0.3083f, -0.3083f, -0.2853f, -0.3477f, -0.2540f, -0.3802f, -0.2320f, -0.4341f, -0.2008f, -0.4848f,
            -0.1512f, -0.4986f, -0.0992f, -0.4987f, -0.0491f, -0.4986f, -0.0000f, -0.5010f, 0.0495f, -0.5023f,
            0.1004f, -0.5049f, 0.1545f, -0.5093f, 0.2094f, -0.5056f, 0.2544f, -0.4760f, 0.2707f, -0.4051f, 0.3075f,
            -0.3747f, 0.3419f, -0.3419f, 0.3680f, -0.3020f, 0.3875f, -0.2589f, 0.4132f, -0.2208f, 0.4109f, -0.1702f,
            0.4053f, -0.1229f, 0.3994f, -0.0795f, 0.3953f, -0.0389f,
        };

        internal const string PrefabName = "BELBETRA_HeartPortal";
        internal const float Sink = 0.28f;  // metres it stands down into the ground
        internal const float Scale = 2.6f;  // its size (a stone is 1 m across)
        /// <summary>
        /// Keys of the per-portal ZDO data, written by OnSet and OnName: its own name, the ZDOID it
        /// leads to, a copy of that destination's position and yaw, the landing distance, and the
        /// destination's name.
        /// </summary>
        internal const string NameKey = "belbetra_hp_name";
        internal const string TargetKey = "belbetra_hp_target";
        internal const string PosKey = "belbetra_hp_pos";
        internal const string YawKey = "belbetra_hp_yaw";
        internal const string ExitKey = "belbetra_hp_exit";
        internal const string TargetNameKey = "belbetra_hp_tname";
        /// <summary>
        /// Landing distance stored when the destination is another heart portal; a game portal's
        /// own m_exitDistance is used instead.
        /// </summary>
        internal const float OwnExit = 2.2f;

        private static readonly HashSet<ZDOID> vanillaPairs = new HashSet<ZDOID>();  // heart portals leading to one of the game's portals
        private static readonly HashSet<ZDOID> told = new HashSet<ZDOID>();          // portals whose kept connection was logged already

        /// <summary>
        /// Needs StoneSoldier.storage to exist and throws otherwise. The hammer entry is removed
        /// first and the finished prefab is added back at the end, so calling this again leaves one
        /// entry rather than two.
        /// </summary>
        internal static void Register(ZNetScene scene)
        {
            GameObject holder = StoneSoldier.storage ?? throw new InvalidOperationException("BELBETRA storage missing.");
            GameObject stone = StoneSoldier.Need(scene, "stone_wall_1x1");

            GameObject hammer = scene.GetPrefab("Hammer");
            PieceTable pieceTable = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (pieceTable != null)
            {
                // Drops null entries and any earlier heart portal by name before the new prefab is
                // built.
                pieceTable.m_pieces.RemoveAll(entry => entry == null || entry.name == PrefabName);
            }

            BelbetraAltars.ReadMeshes("heartportal.bin", out Mesh visual, out Mesh wall);
            Material runes = BelbetraHeartChamber.Surface("heartportal.jpg", "heartportal_n.jpg", "heartportal_e.jpg", 0f);
            runes.name = "BELBETRA heart portal";
            // Gloss goes to 0.25 on whichever of the two property names the shader has, and
            // metallic to 0. The HasProperty checks skip names the shader lacks.
            foreach (string gloss in new[] {"_Glossiness", "_MetalGloss"} ) if (runes.HasProperty(gloss)) runes.SetFloat(gloss, 0.25f);
            if (runes.HasProperty("_Metallic")) runes.SetFloat("_Metallic", 0f);

            // The clone keeps the stone wall's remaining components, such as the Piece filled in
            // further down. Instantiating under the holder with worldPositionStays false keeps its
            // local placement.
            GameObject go = UnityEngine.Object.Instantiate(stone, holder.transform, false);
            go.name = PrefabName;
            // Children are destroyed from the last index down, so removing one does not shift
            // those still to be visited. DestroyImmediate removes them at once rather than at the
            // end of the frame, before the new children are added.
            for (int i = go.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
            foreach (WearNTear wnt in go.GetComponents<WearNTear>()) UnityEngine.Object.DestroyImmediate(wnt);
            foreach (Collider col in go.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(col);
            foreach (Renderer rend in go.GetComponents<Renderer>()) UnityEngine.Object.DestroyImmediate(rend);
            foreach (MeshFilter mf in go.GetComponents<MeshFilter>()) UnityEngine.Object.DestroyImmediate(mf);
            foreach (LODGroup lod in go.GetComponents<LODGroup>()) UnityEngine.Object.DestroyImmediate(lod);

            // The art and the collider share the piece layer, the same Scale and the same sink, so
            // the collision shape lines up with what is drawn.
            int piece = LayerMask.NameToLayer("piece");
            Vector3 sunk = Vector3.down * Sink;

            GameObject art = new GameObject("visual");
            art.transform.SetParent(go.transform, false);
            art.layer = piece;
            art.transform.localScale = Vector3.one * Scale;
            art.transform.localPosition = sunk;
            art.AddComponent<MeshFilter>().sharedMesh = visual;
            MeshRenderer rune = art.AddComponent<MeshRenderer>();
            rune.sharedMaterial = runes;

            GameObject hit = new GameObject("collider");
            hit.transform.SetParent(go.transform, false);
            hit.layer = piece;
            hit.transform.localScale = Vector3.one * Scale;
            hit.transform.localPosition = sunk;
            hit.AddComponent<MeshCollider>().sharedMesh = wall;

            // The membrane sits at the scaled opening centre. It starts inactive and its light at
            // zero intensity, so a freshly built portal shows no swirl or glow until something
            // switches them on.
            GameObject membrane = new GameObject("membrane");
            membrane.transform.SetParent(go.transform, false);
            membrane.transform.localPosition = OpeningMiddle * Scale + sunk;
            Shader flat = Shader.Find("Sprites/Default");
            // Layer A is full size at z 0, fully opaque, with uvSpan 1.25. Layer B is shrunk to
            // 0.93, moved 0.104 along local z, at alpha 0.8, with uvSpan 1. For the first rim x of
            // 0.3897, A gives u = 0.5 + 0.3897 / 1.25 = 0.812, while B gives 0.3624 and u = 0.862.
            Transform layerA = HoleLayer(membrane.transform, "vortex a", BelbetraAltars.LoadTexture("hp_vortex_a.png"), flat, 1f, 0f, 1f, 1.25f);
            Transform layerB = HoleLayer(membrane.transform, "vortex b", BelbetraAltars.LoadTexture("hp_vortex_b.png"), flat, 0.93f, 0.104f, 0.8f, 1f);

            Light lamp = new GameObject("light").AddComponent<Light>();
            lamp.transform.SetParent(membrane.transform, false);
            // The light sits 0.9 along the membrane's local z, with a 9 m range and no shadows.
            lamp.transform.localPosition = new Vector3(0f, 0f, 0.9f);
            lamp.type = LightType.Point;
            lamp.color = new Color(0.30f, 0.65f, 1.00f);
            lamp.range = 9f;
            lamp.intensity = 0f;
            lamp.shadows = LightShadows.None;
            membrane.SetActive(false);

            GameObject entrance = new GameObject("door");
            entrance.transform.SetParent(go.transform, false);
            // The door uses the scaled x and y of the opening but a fixed z of -0.31 rather than
            // the scaled -0.598. The sink shifts only y, so the centre is (-0.0936, 1.514, -0.31).
            entrance.transform.localPosition = new Vector3(OpeningMiddle.x * Scale, OpeningMiddle.y * Scale, -0.31f) + sunk;
            BoxCollider door = entrance.AddComponent<BoxCollider>();
            door.isTrigger = true;
            door.size = new Vector3(1.872f, 2.34f, 0.98f);
            entrance.AddComponent<BelbetraHeartPortalDoor>();

            // The placement restrictions are switched off and no crafting station is set, while
            // both clipping flags are set to true.
            Piece p = go.GetComponent<Piece>();
            p.m_name = "Heart Portal";
            p.m_description = "A portal that opens wherever its keeper chooses. Press E to choose the destination, Shift+E to name it.";
            p.m_icon = BelbetraAltars.LoadIcon("heartportal_icon.png");
            p.m_category = Piece.PieceCategory.Misc;
            p.m_craftingStation = null;
            p.m_allowedInDungeons = false;
            p.m_groundOnly = false;
            p.m_groundPiece = false;
            p.m_cultivatedGroundOnly = false;
            p.m_waterPiece = false;
            p.m_notOnWood = false;
            p.m_notOnTiltingSurface = false;
            p.m_inCeilingOnly = false;
            p.m_notOnFloor = false;
            p.m_onlyInTeleportArea = false;
            p.m_onlyInBiome = Heightmap.Biome.None;
            p.m_clipGround = true;
            p.m_clipEverything = true;
            p.m_noClipping = false;
            p.m_comfort = 0;
            p.m_enabled = true;
            p.m_canBeRemoved = true;

            // Each ingredient is looked up by prefab name in this scene. A missing one is logged
            // and left out, so the piece still registers with a shorter recipe; each kept one is
            // marked recoverable.
            List<Piece.Requirement> recipe = new List<Piece.Requirement>();
            foreach (Tuple<string, int> part in new[]
            {
                Tuple.Create("BELBETRA_RenrarelHeart", 1),
                Tuple.Create("BELBETRA_Gear", 1),
                Tuple.Create("FineWood", 40),
                Tuple.Create("Stone", 30),
                Tuple.Create("SurtlingCore", 3),
            })
            {
                GameObject item = scene.GetPrefab(part.Item1);
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null) { BelbetraPlugin.Log.LogWarning("BELBETRA heart portal: requirement " + part.Item1 + " not found, left out."); continue; }
                recipe.Add(new Piece.Requirement { m_resItem = drop, m_amount = part.Item2, m_recover = true });
            }
            p.m_resources = recipe.ToArray();

            GameObject portalPrefab = scene.GetPrefab("portal_wood");
            WearNTear vanilla = portalPrefab != null ? portalPrefab.GetComponent<WearNTear>() : null;
            // Every public instance field of the wooden portal's WearNTear is copied by reflection
            // when that prefab is found. A fresh default component is kept when it is not.
            WearNTear nte = go.AddComponent<WearNTear>();
            if (vanilla != null)
                foreach (FieldInfo field in typeof(WearNTear).GetFields(BindingFlags.Public | BindingFlags.Instance))
                    field.SetValue(nte, field.GetValue(vanilla));   // every public setting the game's portal has
            // These copied fields hold the wooden portal's own objects. They are nulled, and
            // fragments are switched off, so this piece refers to none of them.
            nte.m_new = nte.m_worn = nte.m_broken = nte.m_snow = nte.m_snowWorn = nte.m_snowBroken = null;
            nte.m_fragmentRoots = new GameObject[0];
            nte.m_autoCreateFragments = false;
            // With the wooden portal at 400 health this gives 800, and the fallback with no wooden
            // portal also gives 800.
            nte.m_health = (vanilla != null ? vanilla.m_health : 400f) * 2f;  // twice the game's portal
            BelbetraPlugin.Log.LogDebug("BELBETRA heart portal: health " + nte.m_health + (vanilla == null ? " (the game's portal was not found, 400 assumed)" : " (twice the game's portal)") + ".");

            // The piece component gets the rune renderer, the membrane, both swirl layers and the
            // lamp built above.
            BelbetraHeartPortalPiece portalPiece = go.AddComponent<BelbetraHeartPortalPiece>();
            portalPiece.Runes = rune;
            portalPiece.Membrane = membrane;
            portalPiece.LayerA = layerA;
            portalPiece.LayerB = layerB;
            portalPiece.Lamp = lamp;

            // The prefab is registered with the scene even without a hammer table, in which case
            // it just cannot be picked from the hammer.
            StoneSoldier.RegisterScene(scene, go);
            if (pieceTable != null) pieceTable.m_pieces.Add(go);
            BelbetraPlugin.Log.LogDebug("BELBETRA heart portal registered" + (pieceTable != null ? " (hammer, Misc tab)." : " (no hammer table found)."));
        }

        // One layer of the two-layer swirl: a triangle fan filled with the hole.
        private static Transform HoleLayer(Transform parent, string name, Texture texture, Shader shader, float shrink, float z, float alpha, float uvSpan)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0f, z);
            // Vertex 0 is the centre, with uv 0.5,0.5. Rim pair i becomes vertex i+1, and triangle
            // i joins the centre, i+1 and the next rim vertex. The modulo wraps the last one, so
            // with n rim vertices the last triangle is 0, n, 1.
            int rim = HoleXY.Length / 2;
            Vector3[] v = new Vector3[rim + 1];
            Vector2[] uv = new Vector2[rim + 1];
            int[] t = new int[rim * 3];
            uv[0] = new Vector2(0.5f, 0.5f);
            for (int i = 0; i < rim; i++)
            {
                float x = HoleXY[i * 2] * shrink;
                float y = HoleXY[i * 2 + 1] * shrink;
                v[i + 1] = new Vector3(x * Scale, y * Scale, 0f);
                // The uv comes from the shrunk but unscaled position divided by uvSpan. A larger
                // span therefore maps the hole onto a smaller middle part of the texture.
                uv[i + 1] = new Vector2(0.5f + x / uvSpan, 0.5f + y / uvSpan);
                t[i * 3] = 0;
                t[i * 3 + 1] = i + 1;
                t[i * 3 + 2] = (i + 1) % rim + 1;
            }
            Mesh mesh = new Mesh { name = "BELBETRA membrane " + name, vertices = v, uv = uv, triangles = t };
            mesh.RecalculateBounds();
            StoneSoldier.owned.Add(mesh);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            // Each call makes its own material, so the two layers can carry different alpha
            // through the colour.
            r.sharedMaterial = new Material(shader)
            {
                mainTexture = texture,
                color = new Color(1f, 1f, 1f, alpha),
            };
            return go.transform;
        }

        /// <summary>
        /// A heart portal reads its NameKey and a game portal its "tag". An empty value falls back
        /// to "Heart Portal" or "(unnamed)".
        /// </summary>
        private static string NameOf(ZDO zdo, bool heart)
        {
            string n = zdo.GetString(heart ? NameKey : "tag", "");
            return n.Length > 0 ? n : (heart ? "Heart Portal" : "(unnamed)");
        }

        /// <summary>
        /// True only when other points at a third portal that still exists. A heart portal is read
        /// through TargetKey and a game portal through its portal connection. For a game portal
        /// linked to portal B, asked from heart H, it is true while B exists and false if it points
        /// at H or at nothing.
        /// </summary>
        internal static bool BusyFor(ZDO other, ZDOID self)   // connected to something else already
        {
            ZDOID to = other.GetPrefab() == Hash ? other.GetZDOID(TargetKey) : other.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            return !to.IsNone() && to != self && ZDOMan.instance.GetZDO(to) != null;
        }

        /// <summary>
        /// One row of the destination list. OnList writes its fields in this order and OnListReply
        /// reads them back in the same order.
        /// </summary>
        internal sealed class Entry
        {
            public ZDOID Id;
            public string Name;
            public Vector3 Pos;
            public float Yaw;
            public bool Heart;
            public bool Busy;
        }

        /// <summary>
        /// Two passes: the game's portal list as non-heart entries, then every ZDO with the heart
        /// prefab. The asking portal is skipped by id. A missing ZDOMan gives an empty list; an
        /// exception is logged and the rows gathered so far are returned.
        /// </summary>
        internal static List<Entry> KnownPortals(ZDOID self)
        {
            List<Entry> list = new List<Entry>();
            if (ZDOMan.instance == null) return list;
            try
            {
                foreach (ZDO z in ZDOMan.instance.GetPortalList())
                    if (z != null && z.m_uid != self)
                        list.Add(new Entry { Id = z.m_uid, Name = NameOf(z, false), Pos = z.GetPosition(), Yaw = z.GetRotation().eulerAngles.y, Heart = false, Busy = BusyFor(z, self) });
                foreach (ZDO z in BelbetraHeartChamber.AllZdos())
                    if (z.GetPrefab() == Hash && z.m_uid != self)
                        list.Add(new Entry { Id = z.m_uid, Name = NameOf(z, true), Pos = z.GetPosition(), Yaw = z.GetRotation().eulerAngles.y, Heart = true, Busy = BusyFor(z, self) });
            }
            catch (Exception e) { BelbetraPlugin.Log.LogError("BELBETRA heart portal list failed: " + e); }
            return list;
        }

        /// <summary>
        /// Runs on the server only. The package carries the asking portal's id; the reply is the
        /// count followed by six fields per entry, routed back to the sender.
        /// </summary>
        internal static void OnList(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            List<Entry> list = KnownPortals(pkg.ReadZDOID());
            BelbetraPlugin.Log.LogInfo("BELBETRA heart portal: " + list.Count + " portals sent to the player who asked.");
            ZPackage r = new ZPackage();
            r.Write(list.Count);
            foreach (Entry e in list) { r.Write(e.Id); r.Write(e.Name); r.Write(e.Pos); r.Write(e.Yaw); r.Write(e.Heart); r.Write(e.Busy); }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "BELBETRA_PortalListReply", r);
        }

        /// <summary>
        /// Reads the count and then each entry in exactly the order OnList wrote them; any change
        /// to one side must be made to the other, or every field after it shifts.
        /// </summary>
        internal static void OnListReply(long sender, ZPackage pkg)
        {
            int count = pkg.ReadInt();
            List<Entry> list = new List<Entry>();
            for (int i = 0; i < count; i++)
                list.Add(new Entry { Id = pkg.ReadZDOID(), Name = pkg.ReadString(), Pos = pkg.ReadVector3(), Yaw = pkg.ReadSingle(), Heart = pkg.ReadBool(), Busy = pkg.ReadBool() });
            BelbetraPlugin.Log.LogInfo("BELBETRA heart portal: the server's list has " + list.Count + " portals.");
            BelbetraPortalWindow.Fill(list, true);
        }

        /// <summary>
        /// Runs on the server only. The package holds the asking portal's id, then the target id,
        /// where None means disconnect. Anything but a heart portal is ignored, and the server
        /// takes ownership before writing.
        /// </summary>
        internal static void OnSet(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ZDOID mine = pkg.ReadZDOID();
            ZDOID target = pkg.ReadZDOID();
            ZDO zdo = ZDOMan.instance.GetZDO(mine);
            if (zdo == null || zdo.GetPrefab() != Hash) return;
            zdo.SetOwner(ZDOMan.GetSessionID());

            if (target.IsNone())
            {
                // The far end is cleared too only when it is a heart portal pointing back here. A
                // heart portal that leads elsewhere keeps its way, and a game portal link is
                // undone by Clear through Unpair.
                ZDO far = ZDOMan.instance.GetZDO(zdo.GetZDOID(TargetKey));
                if (far != null && far.GetPrefab() == Hash && far.GetZDOID(TargetKey) == mine)
                {
                    far.SetOwner(ZDOMan.GetSessionID());
                    Clear(far);
                }
                Clear(zdo);
                return;
            }

            ZDO there = ZDOMan.instance.GetZDO(target);
            // A target that no longer exists, or the portal itself, is ignored without a reply.
            if (there == null || there.m_uid == mine) return;
            if (BusyFor(there, mine))
            {
                BelbetraPlugin.Log.LogInfo("BELBETRA heart portal: " + NameOf(there, there.GetPrefab() == Hash) + " is connected to another portal already; refused.");
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ShowMessage", new object[] { 2, "That portal is already connected to another portal." });
                return;
            }
            bool heart = there.GetPrefab() == Hash;
            // A heart destination lands at OwnExit. A game portal uses the m_exitDistance of its
            // prefab's TeleportWorld, or 1 if that cannot be found.
            float landing = OwnExit;
            if (!heart)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(there.GetPrefab()) : null;
                TeleportWorld tw = prefab != null ? prefab.GetComponentInChildren<TeleportWorld>(true) : null;
                landing = tw != null ? tw.m_exitDistance : 1f;
            }
            // This runs before the new target is written; otherwise a game portal linked earlier
            // would keep its connection back to this portal.
            Unpair(zdo);          // off whatever it was connected to before
            zdo.Set(TargetKey, target);
            zdo.Set(PosKey, there.GetPosition());
            zdo.Set(YawKey, there.GetRotation().eulerAngles.y);
            zdo.Set(ExitKey, landing);
            zdo.Set(TargetNameKey, NameOf(there, heart));
            // Only a game portal gets the connection link; two heart portals point at each other
            // through TargetKey alone.
            if (!heart) Pair(zdo, there);
            if (heart)
            {
                if (there.GetZDOID(TargetKey).IsNone())           // the one answering it gets its way back
                {
                    there.SetOwner(ZDOMan.GetSessionID());
                    there.Set(TargetKey, mine);
                    there.Set(PosKey, zdo.GetPosition());
                    there.Set(YawKey, zdo.GetRotation().eulerAngles.y);
                    there.Set(ExitKey, OwnExit);
                    there.Set(TargetNameKey, NameOf(zdo, true));
                    BelbetraPlugin.Log.LogInfo("BELBETRA heart portal: " + NameOf(there, true) + " leads back here (paired).");
                }
                else
                {
                    BelbetraPlugin.Log.LogInfo("BELBETRA heart portal: " + NameOf(there, true) + " already leads somewhere (" + there.GetString(TargetNameKey, "?") + "), it stays as it is.");
                }
            }
            BelbetraPlugin.Log.LogInfo("BELBETRA heart portal at " + zdo.GetPosition().ToString("F0") + " now leads to " + NameOf(there, heart) + " at " + there.GetPosition().ToString("F0") + ".");
        }

        // Connects the game's portal back to the heart portal and gives the heart portal its tag,
        // so the game sees the two as a pair. A portal paired with another portal already keeps
        // that pair, and the heart portal's way to it stays one-way.
        private static void Pair(ZDO heart, ZDO vanilla)
        {
            try
            {
                // The id is recorded even when the game portal turns out to be taken and stays
                // one-way, so later passes keep revisiting it.
                vanillaPairs.Add(heart.m_uid);
                ZDOID theirs = vanilla.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                if (!theirs.IsNone() && theirs != heart.m_uid)
                {
                    BelbetraPlugin.Log.LogInfo("BELBETRA heart portal: " + NameOf(vanilla, false) + " is paired with another portal already; it stays one-way.");
                    return;
                }
                heart.Set(ZDOVars.s_tag, vanilla.GetString(ZDOVars.s_tag, ""));
                heart.SetConnection(ZDOExtraData.ConnectionType.Portal, vanilla.m_uid);
                vanilla.SetOwner(ZDOMan.GetSessionID());
                vanilla.SetConnection(ZDOExtraData.ConnectionType.Portal, heart.m_uid);
                // Both ZDOs are pushed to clients at once, so the new connection is seen on both
                // sides.
                ZDOMan.instance.ForceSendZDO(vanilla.m_uid);
                ZDOMan.instance.ForceSendZDO(heart.m_uid);
                BelbetraPlugin.Log.LogInfo("BELBETRA heart portal: " + NameOf(vanilla, false) + " is connected back to the heart portal.");
            }
            catch (Exception e) { BelbetraPlugin.Log.LogWarning("BELBETRA heart portal: the pairing with the game's portal failed (" + e.Message + ")"); }
        }

        /// <summary>
        /// Clears this portal's portal connection and resets the far side only when it is a game
        /// portal still pointing back here. TargetKey is left alone; Clear handles that.
        /// </summary>
        private static void Unpair(ZDO heart)
        {
            vanillaPairs.Remove(heart.m_uid);
            ZDOID theirs = heart.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (theirs.IsNone()) return;
            ZDO far = ZDOMan.instance.GetZDO(theirs);
            heart.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
            if (far != null && far.GetPrefab() != Hash && far.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == heart.m_uid)
            {
                far.SetOwner(ZDOMan.GetSessionID());
                far.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
                ZDOMan.instance.ForceSendZDO(far.m_uid);
            }
        }

        /// <summary>
        /// Only the target and its name are reset. The stored position, yaw and exit distance keep
        /// their last values.
        /// </summary>
        private static void Clear(ZDO zdo)
        {
            Unpair(zdo);
            zdo.Set(TargetKey, ZDOID.None);
            zdo.Set(TargetNameKey, "");
        }

        internal static void OnName(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ZDOID mine = pkg.ReadZDOID();
            string name = pkg.ReadString();
            ZDO zdo = ZDOMan.instance.GetZDO(mine);
            if (zdo == null || zdo.GetPrefab() != Hash) return;
            // Names over 40 characters are cut to the first 40. An empty name is stored as is and
            // NameOf then shows "Heart Portal".
            if (name.Length > 40) name = name.Substring(0, 40);
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(NameKey, name);
        }

        // Puts every connection of ours to one of the game's portals back in order on the server;
        // called before the game does its own pairing.
        internal static void KeepAllPaired()
        {
            if (ZDOMan.instance == null) return;
            // Loops over a copy because entries are removed while it runs. An id is dropped when
            // its portal or target is gone, or when the target is another heart portal.
            foreach (ZDOID id in vanillaPairs.ToList())
            {
                ZDO heart = ZDOMan.instance.GetZDO(id);
                ZDO vanilla = heart != null ? ZDOMan.instance.GetZDO(heart.GetZDOID(TargetKey)) : null;
                if (heart == null || vanilla == null || vanilla.GetPrefab() == Hash) { vanillaPairs.Remove(id); continue; }
                KeepPaired(heart, vanilla);
            }
        }

        /// <summary>
        /// True only when the portal's connection points at a heart portal whose TargetKey points
        /// straight back at this portal.
        /// </summary>
        internal static bool IsOurPair(ZDO portal)
        {
            if (portal == null || ZDOMan.instance == null) return false;
            ZDOID other = portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (other.IsNone()) return false;
            ZDO back = ZDOMan.instance.GetZDO(other);
            return back != null && back.GetPrefab() == Hash && back.GetZDOID(TargetKey) == portal.m_uid;
        }

        /// <summary>
        /// Starts at zero, so the first call runs a check. Unscaled time keeps the interval from
        /// stretching with the game's time scale.
        /// </summary>
        private static float nextCheck;

        // A heart portal whose destination is gone is shut, and a lost way back through the
        // game's portal is connected again. Runs on the server only, every fifteen seconds.
        internal static void ServerCheck()
        {
            if (Time.unscaledTime < nextCheck || ZDOMan.instance == null) return;
            nextCheck = Time.unscaledTime + 15f;
            // A snapshot list, so the writes made by Clear and Pair do not disturb the
            // enumeration.
            foreach (ZDO here in BelbetraHeartChamber.AllZdos().Where(z => z.GetPrefab() == Hash).ToList())
            {
                ZDOID to = here.GetZDOID(TargetKey);
                if (to.IsNone()) { vanillaPairs.Remove(here.m_uid); continue; }
                ZDO there = ZDOMan.instance.GetZDO(to);
                if (there == null)
                {
                    here.SetOwner(ZDOMan.GetSessionID());
                    Clear(here);
                    BelbetraPlugin.Log.LogInfo("BELBETRA heart portal at " + here.GetPosition().ToString("F0") + ": its destination is gone, the portal is shut.");
                    continue;
                }
                // Re-adding here rebuilds vanillaPairs, which starts empty on each run, from the
                // portals' saved targets.
                if (there.GetPrefab() != Hash) { vanillaPairs.Add(here.m_uid); KeepPaired(here, there); continue; }
                vanillaPairs.Remove(here.m_uid);   // leads to another heart portal
            }
        }

        /// <summary>
        /// A game portal tied to another existing portal is left as it is. One tied to a vanished
        /// portal is cleared and then paired with us. When both connections match and the tags
        /// agree nothing happens; otherwise Pair runs again, so a game portal whose tag changed has
        /// its new tag copied across.
        /// </summary>
        private static void KeepPaired(ZDO heart, ZDO vanilla)
        {
            ZDOID theirs = vanilla.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (!theirs.IsNone() && theirs != heart.m_uid)
            {
                if (ZDOMan.instance.GetZDO(theirs) != null) return;   // another portal's pair: it stays one-way
                vanilla.SetOwner(ZDOMan.GetSessionID());
                vanilla.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
            }
            // When the game portal had no connection, this test fails and Pair runs.
            if (theirs == heart.m_uid && heart.GetString(ZDOVars.s_tag, "") == vanilla.GetString(ZDOVars.s_tag, "") && heart.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == vanilla.m_uid) return;
            heart.SetOwner(ZDOMan.GetSessionID());
            Pair(heart, vanilla);
            BelbetraPlugin.Log.LogInfo("BELBETRA heart portal at " + heart.GetPosition().ToString("F0") + ": the way back through " + NameOf(vanilla, false) + " was lost, connected back again.");
        }

        [HarmonyPatch(typeof(Player), "HaveRequirements", typeof(Piece), typeof(Player.RequirementMode))]
        internal static class UnlockPatch
        {
            /// <summary>
            /// Only the known-piece check for this piece is changed, and only when it failed: the
            /// piece counts as known once the player has discovered either of the two items. Other
            /// modes and results pass through.
            /// </summary>
            private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
            {
                if (__result || mode != Player.RequirementMode.IsKnown)
                    return;
                if (piece == null || piece.gameObject.name != PrefabName || ObjectDB.instance == null)
                    return;

                foreach (string itemName in new[]{ "BELBETRA_RenrarelHeart", "BELBETRA_Gear" })
                {
                    GameObject item = ObjectDB.instance.GetItemPrefab(itemName);
                    ItemDrop itemDrop = item != null ? item.GetComponent<ItemDrop>() : null;
                    if (itemDrop == null)
                        continue;
                    if (__instance.IsMaterialKnown(itemDrop.m_itemData.m_shared.m_name))
                    {
                        __result = true;
                        return;
                    }
                }
            }
        }

        // Before the game decides which portals are paired, the connections of the heart
        // portals to the game's portals are put back in order.
        [HarmonyPatch(typeof(Game), "ConnectPortals")]
        internal static class BeforeGamePairsPatch
        {
            private static void Prefix()
            {
                // Exceptions are logged as warnings, so the game's own pairing still runs after
                // this prefix.
                try { if (ZNet.instance != null && ZNet.instance.IsServer()) BelbetraHeartPortals.KeepAllPaired(); }
                catch (Exception e) { BelbetraPlugin.Log.LogWarning("BELBETRA heart portal: the pairs could not be put in order (" + e.Message + ")"); }
            }
        }

        // And when the game is about to drop a pair of ours, it is kept, so that a reload never
        // takes the way back away. Anything not ours goes on as it always did.
        [HarmonyPatch(typeof(Game), "SetConnection", typeof(ZDO), typeof(ZDOID), typeof(bool))]
        internal static class KeepOurPairPatch
        {
            private static bool Prefix(ZDO portal, ZDOID connection)
            {
                try
                {
                    // Only a call that would set a connection to None on one of our pairs is
                    // blocked; returning false skips the game's method. Every other call, and any
                    // exception, lets the game proceed.
                    if (!connection.IsNone() || !BelbetraHeartPortals.IsOurPair(portal)) return true;
                    // told.Add returns false after the first time, so the message is logged once
                    // per portal per run.
                    if (BelbetraHeartPortals.told.Add(portal.m_uid)) BelbetraPlugin.Log.LogInfo("BELBETRA heart portal: the game tried to disconnect " + BelbetraHeartPortals.NameOf(portal, false) + " at " + portal.GetPosition().ToString("F0") + " from the Heart Portal that leads to it; it stays connected.");
                    return false;
                }
                catch (Exception) { return true; }
            }
        }

        // While the portal window is open the player takes no input, the inventory counts as
        // visible, the cursor is free, and Escape closes the window.
        [HarmonyPatch(typeof(Player), "TakeInput")]
        internal static class TakeInputPatch
        {
            private static void Postfix(ref bool __result)
            {
                if (BelbetraPortalWindow.IsOpen) __result = false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "IsVisible")]
        internal static class VisiblePatch
        {
            private static void Postfix(ref bool __result)
            {
                if (BelbetraPortalWindow.IsOpen) __result = true;   // keeps the other controls keyed off
            }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        internal static class MouseCapturePatch
        {
            private static bool Prefix()
            {
                // Returning false skips the game's capture handling every frame while the window
                // is open, so the cursor stays unlocked and shown.
                if (!BelbetraPortalWindow.IsOpen) return true;
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
                return false;
            }
        }

        [HarmonyPatch(typeof(Menu), "Update")]
        internal static class EscapePatch
        {
            private static bool Prefix()
            {
                if (!BelbetraPortalWindow.IsOpen) return true;
                // Escape closes the window and skips Menu.Update for that frame, so the same key
                // press does not reach the menu; otherwise the menu updates as usual.
                if (ZInput.GetKeyDown(KeyCode.Escape, true)) { BelbetraPortalWindow.Close(); return false; }
                return true;
            }
        }
    }
}
