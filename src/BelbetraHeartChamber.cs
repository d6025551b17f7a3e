/*
 * Builds and runs the dungeon's heart chamber. It registers five item prefabs cloned from Ruby and
 * two static prefabs, the colossus and the heart, cloned from a stone wall. It also loads the
 * altars' used-state meshes, the tendril meshes and the nozzle data from embedded resources, and
 * keeps each altar's progress in world global keys and in an int on the altar's ZDO. Load fills
 * shared static caches once, and Register calls Clear first so that every scene registration
 * reloads them. On the server, ServerTick polls every five seconds and moves a filled altar (state
 * 2) to beaten (state 3) once its elite is gone. Place and Reset are server-side console actions,
 * dispatched by Command, that destroy and recreate the colossus and heart ZDOs.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    /// <summary>
    /// The heart chamber of the dungeon: colossus, heart, altar items and altar state.
    /// </summary>
    internal static class BelbetraHeartChamber
    {
        internal const string ColossusName = "BELBETRA_Colossus";
        internal const string HeartName = "BELBETRA_Heart";
        internal const string KeyItem = "BELBETRA_EmberforgeKey";
        internal const string AegisItem = "BELBETRA_FrostpeakAegis";
        internal const string CrystalItem = "BELBETRA_EmeraldCrystal";
        internal const string EmberheartItem = "BELBETRA_Emberheart";
        internal const string AstroHeartItem = "BELBETRA_RenrarelHeart";
        /// <summary>
        /// Global key that marks the heart as burst: while it is set, Place creates only the
        /// colossus, and the status line reports "burst".
        /// </summary>
        internal const string BurstKey = "belbetra_heart_burst";
        internal const float ColossusHeight = 28f;
        internal const float HeartAbove = 1.5f;
        internal const float HeartHeight = 8f;
        /// <summary>
        /// Vertical offset from the entrance centre down to the lowest floor; Place adds it to the
        /// entrance position.
        /// </summary>
        private const float BottomFloor = -104.75f;

        /// <summary>
        /// Unscaled time before which ServerTick does nothing; it starts at 0, so the first tick on
        /// a server runs at once.
        /// </summary>
        private static float nextBossCheck;

        /// <summary>
        /// Key is the short id used in global key names and in mesh resource names, Elite is the
        /// name passed to BelbetraPlugin.ResolveKind, and Label appears in log and status text.
        /// </summary>
        internal struct AltarKind
        {
            public string Key;
            public string Item;
            public string Elite;
            public string Label;

            public AltarKind(string key, string item, string elite, string label)
            {
                Key = key;
                Item = item;
                Elite = elite;
                Label = label;
            }
        }

        /// <summary>
        /// The order here is the order in which ServerTick checks the altars and the status command
        /// lists them.
        /// </summary>
        internal static readonly AltarKind[] Kinds =
        {
            new AltarKind("key", "BELBETRA_EmberforgeKey", "glodnir_elite", "Emberforge Key"),
            new AltarKind("gem", "BELBETRA_EmeraldCrystal", "eitrskarn_elite", "Emerald Crystal Cluster"),
            new AltarKind("shield", "BELBETRA_FrostpeakAegis", "hrimvald_elite", "Frostpeak Aegis"),
        };

        /// <summary>
        /// Linear search over Kinds; an unknown key gives null, which is how Attach refuses to add
        /// a socket.
        /// </summary>
        internal static System.Nullable<AltarKind> Kind(string key)
        {
            foreach (AltarKind kind in Kinds)
            {
                if (kind.Key == key)
                {
                    return kind;
                }
            }
            return null;
        }

        /// <summary>
        /// For example, key "gem" gives "belbetra_altar_gem" and, below, "belbetra_boss_gem".
        /// </summary>
        internal static string AltarGlobalKey(string key) => "belbetra_altar_" + key;
        internal static string BossGlobalKey(string key) => "belbetra_boss_" + key;

        /// <summary>
        /// Every 5 seconds, server only: a filled altar whose elite is dead is marked beaten and its global key is set.
        /// </summary>
        internal static void ServerTick()
        {
            // Clients and half-initialised sessions return here, so only the server ever changes
            // altar ZDOs or boss keys.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null || ZNetScene.instance == null)
            {
                return;
            }
            if (Time.unscaledTime < nextBossCheck)
            {
                return;
            }
            // Unscaled time is used, so a changed time scale neither speeds up nor slows down the
            // five-second poll.
            nextBossCheck = Time.unscaledTime + 5f;
            // Once all three bosses are marked beaten, no further ZDO scans are needed.
            if (Kinds.All(k => ZoneSystem.instance.GetGlobalKey(BossGlobalKey(k.Key))))
            {
                return;
            }
            // The ZDO snapshot is built only when at least one altar still needs a check, and it
            // is then shared by all kinds in this tick.
            List<ZDO> all = null;
            foreach (AltarKind kind in Kinds)
            {
                // Skips kinds whose boss is already beaten, and kinds whose altar global key has
                // not been set.
                if (ZoneSystem.instance.GetGlobalKey(BossGlobalKey(kind.Key)) ||
                    !ZoneSystem.instance.GetGlobalKey(AltarGlobalKey(kind.Key)))
                {
                    continue;
                }
                if (all == null)
                {
                    all = AllZdos().ToList();
                }
                int altarHash = StringExtensionMethods.GetStableHashCode(BelbetraAltars.PrefabName(kind.Key));
                string eliteName = BelbetraPlugin.ResolveKind(kind.Elite);
                // When ResolveKind yields null the hash is 0, so the fallback search below matches
                // only ZDOs whose prefab hash is 0.
                int eliteHash = eliteName != null
                    ? StringExtensionMethods.GetStableHashCode(eliteName) : 0;
                // Only ZDOs of this kind's altar prefab in state 2 are considered; state 3 is the
                // beaten state written below.
                foreach (ZDO z in all.Where(z => z.GetPrefab() == altarHash &&
                    z.GetInt(BelbetraAltarSocket.StateHash) == 2))
                {
                    // With a Spawned connection, the elite counts as alive while that exact ZDO
                    // still exists. Without one, any ZDO of the elite's prefab anywhere in the
                    // world keeps the altar waiting.
                    ZDOID eliteId = z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
                    bool alive = eliteId.IsNone() ? all.Any(e => e.GetPrefab() == eliteHash) : ZDOMan.instance.GetZDO(eliteId) != null;
                    if (alive)
                    {
                        continue; // this altar's elite is still alive
                    }
                    // The altar state is raised to 3 before the boss key is set, so the altar ZDO
                    // and the global key move forward together.
                    z.Set(BelbetraAltarSocket.StateHash, 3);
                    ZoneSystem.instance.SetGlobalKey(BossGlobalKey(kind.Key));
                    BelbetraPlugin.Log.LogInfo("BELBETRA heart: the elite of the " + kind.Label + " altar is dead.");
                    // After the first beaten altar of a kind the boss key is set, so any other
                    // altars of that kind are skipped by the check at the top of later ticks.
                    break; // one per tick is enough
                }
            }
        }

        /// <summary>
        /// Caches filled by Load and emptied by Clear; usedFront also acts as the "already loaded"
        /// flag.
        /// </summary>
        private static Material usedFront, usedBack, tendrilMaterial;
        /// <summary>
        /// Maps AltarKind.Key to a two-element array: the front mesh, then the back mesh.
        /// </summary>
        private static readonly Dictionary<string, Mesh[]> usedMeshes = new Dictionary<string, Mesh[]>();
        internal static Mesh TendrilHead, TendrilBody;

        /// <summary>Length of the tendril head, read from tendril.txt.</summary>
        internal static float TendrilHeadLength;
        /// <summary>Length of one tile of the middle segment.</summary>
        internal static float TendrilTileLength;
        /// <summary>Cross-section of a strand.</summary>
        internal const float TendrilThickness = 1f;

        /// <summary>
        /// Nozzles must be cleared here because Load appends to the list; without this, a second
        /// Register would duplicate every nozzle.
        /// </summary>
        private static void Clear()
        {
            usedFront = null;
            usedBack = null;
            tendrilMaterial = null;
            usedMeshes.Clear();
            TendrilHead = null;
            TendrilBody = null;
            Nozzles.Clear();
        }

        /// <summary>
        /// The base material comes from StoneSoldier.CreateMaterial, using the StoneGolem and
        /// JotunWarrior prefabs with the given colour and normal textures, so ZNetScene.instance
        /// must exist. Emission is added only when a glow texture is given and the shader has both
        /// emission properties; the strength becomes a grey colour, so 0.35 gives (0.35, 0.35,
        /// 0.35).
        /// </summary>
        internal static Material Surface(string colour, string normal, string glow, float glowStrength)
        {
            Material material = StoneSoldier.CreateMaterial(
                ZNetScene.instance.GetPrefab("StoneGolem"),
                StoneSoldier.Need(ZNetScene.instance, "JotunWarrior"),
                colour, normal, true);
            material.name = "BELBETRA " + colour;
            if (glow != null && material.HasProperty("_EmissionMap") && material.HasProperty("_EmissionColor"))
            {
                material.SetTexture("_EmissionMap", BelbetraAltars.LoadTexture(glow));
                material.SetColor("_EmissionColor", new Color(glowStrength, glowStrength, glowStrength));
                material.EnableKeyword("_EMISSION");
            }
            return material;
        }

        private static void Load()
        {
            // usedFront is assigned first below, so every later call returns here at once until
            // Clear resets it.
            if (usedFront != null)
            {
                return;
            }
            usedFront = Surface("altars_used.jpg", "altars_used_n.jpg", null, 0f);
            usedBack = Surface("altars.jpg", "altars_n.jpg", null, 0f);
            foreach (AltarKind kind in Kinds)
            {
                Mesh front, back;
                // The convex mesh that ReadMeshes also returns is not needed for the used altar
                // visuals and is discarded.
                BelbetraAltars.ReadMeshes("altar_" + kind.Key + "_used_front.bin", out front, out _);
                BelbetraAltars.ReadMeshes("altar_" + kind.Key + "_used_back.bin", out back, out _);
                usedMeshes[kind.Key] = new[] { front, back };
            }
            tendrilMaterial = Surface("tendril.jpg", "tendril_n.jpg", "tendril.jpg", 0.12f);
            BelbetraAltars.ReadMeshes("tendril_head.bin", out TendrilHead, out _);
            BelbetraAltars.ReadMeshes("tendril_body.bin", out TendrilBody, out _);
            string[] metrics;
            using (StreamReader reader = new StreamReader(StoneSoldier.Resource("tendril.txt")))
            {
                // tendril.txt holds whitespace-separated numbers; only the first two are read, the
                // head length and then the tile length.
                metrics = reader.ReadToEnd().Split(new[] { ' ', '\n', '\r' }, System.StringSplitOptions.RemoveEmptyEntries);
            }
            // TendrilThickness is 1, so the parsed values pass through unchanged; "2.5" gives 2.5.
            // Parsing uses the invariant culture, so a decimal point is expected whatever the
            // machine's locale.
            TendrilHeadLength = float.Parse(metrics[0], CultureInfo.InvariantCulture) * TendrilThickness;
            TendrilTileLength = float.Parse(metrics[1], CultureInfo.InvariantCulture) * TendrilThickness;
            using (StreamReader reader = new StreamReader(StoneSoldier.Resource("heart_nozzles.txt")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Lines starting with "#" and blank lines are comments in heart_nozzles.txt.
                    if (line.StartsWith("#") || line.Trim().Length == 0)
                    {
                        continue;
                    }
                    float[] v = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                    // Each line starts with 7 numbers: position x y z, direction x y z and radius.
                    // Groups of four numbers follow, of which the first three of each group form
                    // an inner rim point. For example, 15 values give (15 - 7) / 4 = 2 rims, read
                    // from v[7..9] and v[11..13]; an incomplete trailing group is dropped by the
                    // integer division.
                    Vector3[] inner = new Vector3[Mathf.Max(0, (v.Length - 7) / 4)];
                    for (int i = 0; i < inner.Length; i++)
                    {
                        inner[i] = new Vector3(v[7 + i * 4], v[8 + i * 4], v[9 + i * 4]);
                    }
                    // The direction is normalised, so the file may store it at any length.
                    Nozzles.Add(new Nozzle
                    {
                        Pos = new Vector3(v[0], v[1], v[2]),
                        Dir = new Vector3(v[3], v[4], v[5]).normalized,
                        Radius = v[6],
                        Inner = inner,
                    });
                }
            }
        }

        /// <summary>The tendril surface.</summary>
        internal static Material TendrilMaterial
        {
            get
            {
                // Loading on first access lets callers use the material without calling Register
                // first.
                Load();
                return tendrilMaterial;
            }
        }

        /// <summary>A nozzle of the heart.</summary>
        internal struct Nozzle
        {
            public Vector3 Pos;
            public Vector3 Dir;
            public float Radius;
            /// <summary>Inner rims after the outer one.</summary>
            public Vector3[] Inner;
        }

        /// <summary>
        /// Filled by Load in file order and emptied by Clear.
        /// </summary>
        internal static readonly List<Nozzle> Nozzles = new List<Nozzle>();

        /// <summary>
        /// Registers the chamber items and the colossus and heart prefabs.
        /// </summary>
        internal static void Register(ZNetScene scene)
        {
            // Clear before Load forces the materials and meshes to be rebuilt from the current
            // scene's prefabs on each registration.
            Clear();
            Load();
            // Every registered prefab is parented under this storage object, so without it
            // registration stops with an exception.
            GameObject storage = StoneSoldier.storage ?? throw new System.InvalidOperationException("BELBETRA storage missing.");

            // The final flag chooses whether the item gets an emissive texture (resource_e.jpg);
            // the aegis is the only item registered without one.
            RegisterItem(scene, storage, KeyItem, "item_key", "Emberforge Key",
                "A heavy key of black iron with a red stone still smouldering in its bow. No one remembers the door it once opened - yet the warmth it gives off says that something is still waiting for it.", true);
            RegisterItem(scene, storage, AegisItem, "item_aegis", "Frostpeak Aegis",
                "A stone aegis bound in frost that does not melt even in fire. Ancient work - too small to hide behind, too precious to leave behind. It looks as if it was made to fit somewhere.", false);
            RegisterItem(scene, storage, CrystalItem, "item_crystal", "Emerald Crystal Cluster",
                "Green crystals growing out of the rock, pulsing with a faint eitr glow. A resource no smith or alchemist knows - it surely has some curious use.", true);
            RegisterItem(scene, storage, EmberheartItem, "item_emberheart", "Emberheart",
                "The hardened heart of the Ancient One. Embers still flow beneath its black crust, and its slow beat can still be felt. The most precious thing hidden at the bottom of the tower.", true);
            RegisterItem(scene, storage, AstroHeartItem, "item_astroheart", "Heart of Renrarel",
                "The heart of Renrarel, torn from the stone colossus - and it still beats, its veins glowing red. It beats in time with something far away: the key part of a portal that goes wherever its keeper chooses.", true);

            // Used as the collider layer of both static prefabs.
            int solid = LayerMask.NameToLayer("static_solid");
            // The colossus gets a collider from its exact render mesh and no extra behaviour; the
            // heart below gets the convex collider, a BelbetraHeartCore component and a glow
            // strength of 0.35.
            GameObject colossus = RegisterStatic(scene, storage, ColossusName, "colossus", "colossus.jpg", "colossus_n.jpg", null, 0f,
                solid, null, true);
            BelbetraColossus.Dress(scene, colossus);
            GameObject heart = RegisterStatic(scene, storage, HeartName, "heart", "heart.jpg", "heart_n.jpg", "heart.jpg", 0.35f,
                solid, typeof(BelbetraHeartCore), false);
            // The glow of the heart from the inside - a child gameobject without ZNetView.
            GameObject glow = new GameObject("glow");
            glow.transform.SetParent(heart.transform, false);
            // Places the light 4.8 units below the heart prefab's origin.
            glow.transform.localPosition = Vector3.down * 4.8f;
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1.0f, 0.1f, 0.05f);
            light.range = 30f;
            light.intensity = 2.6f;
            light.shadows = LightShadows.None;

            BelbetraPlugin.Log.LogDebug("BELBETRA heart chamber registered: BELBETRA_Colossus, BELBETRA_Heart, " + string.Join(", ", new[] { KeyItem, AegisItem, CrystalItem, EmberheartItem }));
        }

        private static void RegisterItem(ZNetScene scene, GameObject storage, string prefabName, string resource, string name,
            string description, bool glow)
        {
            // Ruby supplies the ItemDrop and the rest of the item machinery; its children,
            // renderers, mesh filters, colliders and LOD groups are stripped, so only the new mesh
            // is shown.
            GameObject source = StoneSoldier.Need(scene, "Ruby");
            GameObject item = Object.Instantiate(source, storage.transform, false);
            item.name = prefabName;
            // Children are destroyed from the last index down, so removing one does not shift the
            // indices still to be visited.
            for (int i = item.transform.childCount - 1; i >= 0; i--)
            {
                Object.DestroyImmediate(item.transform.GetChild(i).gameObject);
            }
            foreach (Renderer old in item.GetComponents<Renderer>())
            {
                Object.DestroyImmediate(old);
            }
            foreach (MeshFilter old in item.GetComponents<MeshFilter>())
            {
                Object.DestroyImmediate(old);
            }
            foreach (Collider old in item.GetComponents<Collider>())
            {
                Object.DestroyImmediate(old);
            }
            foreach (LODGroup old in item.GetComponents<LODGroup>())
            {
                Object.DestroyImmediate(old);
            }
            Mesh mesh, convex;
            // Items use a box collider, so the convex mesh is not used here.
            BelbetraAltars.ReadMeshes(resource + ".bin", out mesh, out convex);
            GameObject visual = new GameObject("attach");
            visual.transform.SetParent(item.transform, false);
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Glowing items use resource_e.jpg as the emission map at a grey strength of 1.4.
            visual.AddComponent<MeshRenderer>().sharedMaterial = Surface(resource + ".jpg", resource + "_n.jpg", glow ? resource + "_e.jpg" : null, 1.4f);
            BoxCollider box = item.AddComponent<BoxCollider>();
            box.center = mesh.bounds.center;
            // Each side of the box is at least 0.08, so a flat or tiny mesh still gets a collider
            // with volume.
            box.size = Vector3.Max(mesh.bounds.size, new Vector3(0.08f, 0.08f, 0.08f));
            ItemDrop drop = item.GetComponent<ItemDrop>();
            ItemDrop rubyDrop = source.GetComponent<ItemDrop>();
            // Both the item data and its shared data are copied. MemberwiseClone is called through
            // reflection because it is protected, and writing to the copy keeps Ruby's own shared
            // data unchanged. The copy is shallow, which is why m_icons is given a new array
            // instead of being edited in place.
            drop.m_itemData = rubyDrop.m_itemData.Clone();
            var shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(rubyDrop.m_itemData.m_shared, null);
            shared.m_name = name;
            shared.m_description = description;
            shared.m_icons = new[] { BelbetraAltars.LoadIcon(resource + "_icon.png") };
            // Every chamber item weighs 5, does not stack, has no trade value, is a Material and
            // can pass through portals.
            shared.m_weight = 5f;
            shared.m_maxStackSize = 1;
            shared.m_value = 0;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_teleportable = true;
            drop.m_itemData.m_shared = shared;
            // Points the drop prefab at the new item, so a dropped copy respawns as this item and
            // not as a Ruby.
            drop.m_itemData.m_dropPrefab = item;
            // The heart items get a small light and strong emission, like the heart in the chamber.
            if (prefabName == EmberheartItem || prefabName == AstroHeartItem)
            {
                GameObject glowObject = new GameObject("glow");
                glowObject.transform.SetParent(item.transform, false);
                glowObject.transform.localPosition = mesh.bounds.center + Vector3.up * 0.3f;
                Light light = glowObject.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1.0f, 0.12f, 0.05f);
                light.range = 6f;
                light.intensity = 2.2f;
                light.shadows = LightShadows.None;
                Material material = visual.GetComponent<MeshRenderer>().sharedMaterial; // the instance belonging to this item
                if (material.HasProperty("_EmissionColor"))
                {
                    // This red colour replaces the 1.4 grey emission set by Surface.
                    material.SetColor("_EmissionColor", new Color(2.6f, 0.5f, 0.35f));
                    material.EnableKeyword("_EMISSION");
                }
            }
            StoneSoldier.itemPrefabs.Add(item);
            StoneSoldier.RegisterScene(scene, item);
        }

        private static GameObject RegisterStatic(ZNetScene scene, GameObject storage, string prefabName, string resource, string colour,
            string normal, string glow, float glowStrength, int layer, System.Type behaviour, bool exactCollider)
        {
            // stone_wall_1x1 is cloned for its ZNetView. Its building components, colliders and
            // visuals are stripped, so only the new mesh, the collider child and the optional
            // behaviour remain.
            GameObject clone = Object.Instantiate(StoneSoldier.Need(scene, "stone_wall_1x1"), storage.transform, false);
            clone.name = prefabName;
            for (int i = clone.transform.childCount - 1; i >= 0; i--)
            {
                Object.DestroyImmediate(clone.transform.GetChild(i).gameObject);
            }
            foreach (WearNTear old in clone.GetComponents<WearNTear>())
            {
                Object.DestroyImmediate(old);
            }
            foreach (Piece old in clone.GetComponents<Piece>())
            {
                Object.DestroyImmediate(old);
            }
            foreach (Collider old in clone.GetComponents<Collider>())
            {
                Object.DestroyImmediate(old);
            }
            foreach (Renderer old in clone.GetComponents<Renderer>())
            {
                Object.DestroyImmediate(old);
            }
            foreach (MeshFilter old in clone.GetComponents<MeshFilter>())
            {
                Object.DestroyImmediate(old);
            }
            foreach (LODGroup old in clone.GetComponents<LODGroup>())
            {
                Object.DestroyImmediate(old);
            }
            Mesh mesh, convex;
            BelbetraAltars.ReadMeshes(resource + ".bin", out mesh, out convex);
            GameObject visual = new GameObject("visual");
            visual.transform.SetParent(clone.transform, false);
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            visual.AddComponent<MeshRenderer>().sharedMaterial = Surface(colour, normal, glow, glowStrength);
            GameObject collider = new GameObject("collider");
            collider.transform.SetParent(clone.transform, false);
            // LayerMask.NameToLayer returns -1 for an unknown layer name; in that case the
            // collider keeps the default layer.
            if (layer >= 0)
            {
                collider.layer = layer;
            }
            // With exactCollider the render mesh itself becomes a concave mesh collider; otherwise
            // the convex hull from the resource is used.
            collider.AddComponent<MeshCollider>().sharedMesh = exactCollider ? mesh : convex;
            if (behaviour != null)
            {
                clone.AddComponent(behaviour);
            }
            // Marks the view persistent, so ZDOs of this prefab are kept in the world save.
            clone.GetComponent<ZNetView>().m_persistent = true;
            StoneSoldier.RegisterScene(scene, clone);
            return clone;
        }

        /// <summary>Adds the socket behaviour to an altar of a known kind.</summary>
        internal static void Attach(GameObject altar, string key, GameObject visual)
        {
            // Unknown keys get no socket, which also keeps UseAltar's dictionary lookup limited to
            // keys present in usedMeshes.
            if (!Kind(key).HasValue)
            {
                return;
            }
            BelbetraAltarSocket socket = altar.AddComponent<BelbetraAltarSocket>();
            socket.Key = key;
            socket.Visual = visual;
        }

        /// <summary>The altar's meshes and materials in used form.</summary>
        internal static void UseAltar(BelbetraAltarSocket socket, out Mesh front, out Mesh back, out Material frontMaterial, out Material backMaterial)
        {
            Load();
            // The lookup throws for a key not in Kinds; a socket only exists for known keys
            // because Attach checks them.
            Mesh[] meshes = usedMeshes[socket.Key];
            front = meshes[0];
            back = meshes[1];
            frontMaterial = usedFront;
            backMaterial = usedBack;
        }

        // --- commands ---

        /// <summary>
        /// Puts the stone colossus on the lowest floor and the heart above it (unless it has burst); earlier copies
        /// are removed first, so there are never two of them.
        /// </summary>
        internal static string Place(Vector3 entranceCentre)
        {
            // Clients only receive a message; the ZDOs are created and destroyed on the server.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return "BELBETRA: the heart is placed by the server / the host of the world.";
            }
            int colossusHash = StringExtensionMethods.GetStableHashCode(ColossusName);
            int heartHash = StringExtensionMethods.GetStableHashCode(HeartName);
            int removed = 0;
            // The matching ZDOs are copied to a list before being destroyed, so the ZDO dictionary
            // is not changed while it is being enumerated. Ownership is taken first so that this
            // session is allowed to destroy each one.
            foreach (ZDO z in AllZdos().Where(z => z.GetPrefab() == colossusHash || z.GetPrefab() == heartHash).ToList())
            {
                z.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(z);
                ++removed;
            }
            // For example, an entrance centre at y = 100 gives the colossus at y = -4.75 and the
            // heart at -4.75 + 37.5 = 32.75.
            Vector3 bottom = entranceCentre + Vector3.up * BottomFloor;
            NewZdo(ColossusName, bottom, Quaternion.identity);
            // Once the heart has burst, only the colossus is recreated.
            if (!ZoneSystem.instance.GetGlobalKey(BurstKey))
            {
                NewZdo(HeartName, bottom + Vector3.up * 37.5f, Quaternion.identity);
            }
            return "BELBETRA: colossus on the lowest floor " + bottom.ToString("F0") +
                (ZoneSystem.instance.GetGlobalKey(BurstKey) ? " (the heart has burst already)" : ", the heart above it") +
                (removed > 0 ? " - replaced " + removed + " earlier ones." : ".");
        }

        /// <summary>
        /// Reads ZDOMan's private m_objectsByID through reflection and yields nothing if the field
        /// is missing or is not a dictionary. The sequence is lazy, so callers that change ZDOs
        /// call ToList first.
        /// </summary>
        internal static IEnumerable<ZDO> AllZdos()
        {
            FieldInfo field = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
            System.Collections.IDictionary dict = field != null ? field.GetValue(ZDOMan.instance) as System.Collections.IDictionary : null;
            if (dict == null)
            {
                yield break;
            }
            foreach (object value in dict.Values)
            {
                if (value is ZDO zdo)
                {
                    yield return zdo;
                }
            }
        }

        /// <summary>
        /// Creates only the ZDO, copying the type and distant flags from the prefab's ZNetView; the
        /// game object appears once the scene spawns that ZDO. The prefab must already be
        /// registered, or this throws.
        /// </summary>
        private static void NewZdo(string prefabName, Vector3 pos, Quaternion rot)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName) ?? throw new System.InvalidOperationException(prefabName + " is not registered.");
            ZNetView view = prefab.GetComponent<ZNetView>();
            int hash = StringExtensionMethods.GetStableHashCode(prefabName);
            ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, hash);
            zdo.Persistent = true;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(hash);
            zdo.SetRotation(rot);
            // Tags the new ZDO with BelbetraDungeon's flag.
            zdo.Set(BelbetraDungeon.FlagHash, 1);
        }

        /// <summary>
        /// Full reset: altar and boss keys off, the burst key off, altars back to locked, the colossus reset,
        /// then the heart and colossus placed anew.
        /// </summary>
        internal static string Reset(Vector3 entranceCentre)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return "BELBETRA: server / host of the world only.";
            }
            foreach (AltarKind kind in Kinds)
            {
                // Removes both the altar key and the boss key for every kind, so the status shows
                // no insignia and ServerTick resumes its checks.
                ZoneSystem.instance.RemoveGlobalKey(AltarGlobalKey(kind.Key));
                ZoneSystem.instance.RemoveGlobalKey(BossGlobalKey(kind.Key));
            }
            ZoneSystem.instance.RemoveGlobalKey(BurstKey);
            int sockets = 0;
            // Every ZDO with a non-zero value under the socket state hash is set back to 0,
            // whatever its prefab.
            foreach (ZDO zdo in AllZdos().Where(z => z.GetInt(BelbetraAltarSocket.StateHash) != 0).ToList())
            {
                zdo.Set(BelbetraAltarSocket.StateHash, 0);
                ++sockets;
            }
            int statues = BelbetraColossus.Reset();
            // Place runs last and, once the burst key is gone, recreates both the colossus and the
            // heart; its message is appended to the reset summary.
            return "BELBETRA: altars reset (" + sockets + "), colossus without its heart (" + statues + "), " + Place(entranceCentre);
        }

        /// <summary>
        /// belbetra heart [place|reset]
        /// </summary>
        internal static void Command(Terminal.ConsoleEventArgs args)
        {
            // Sub-command is the third word, as in "belbetra heart place". Matching ignores case, and
            // a missing word shows the status.
            string sub = args.Length > 2 ? args[2].ToLowerInvariant() : "";
            // Every sub-command, including the status view, needs an existing dungeon.
            if (!BelbetraDungeon.Exists)
            {
                args.Context.AddString("BELBETRA: this world has no dungeon (belbetra castle dungeon).");
                return;
            }
            if (sub == "place")
            {
                args.Context.AddString(Place(BelbetraDungeon.EntranceCentre));
            }
            else if (sub == "reset")
            {
                args.Context.AddString(Reset(BelbetraDungeon.EntranceCentre));
            }
            else
            {
                // Lists only the altars whose global key is set, each with the state of its elite
                // taken from the boss key.
                string[] activated = Kinds.Where(k => ZoneSystem.instance.GetGlobalKey(AltarGlobalKey(k.Key)))
                    .Select(k => k.Label + (ZoneSystem.instance.GetGlobalKey(BossGlobalKey(k.Key)) ? " (elita zabita)" : " (elita zyje)")).ToArray();
                args.Context.AddString("BELBETRA heart: " + (ZoneSystem.instance.GetGlobalKey(BurstKey) ? "burst" : "whole") + ", insignia in the altars: " +
                    (activated.Length == 0 ? "none" : string.Join(", ", activated)));
                args.Context.AddString("belbetra heart place   (colossus + heart on the lowest floor)   |   belbetra heart reset   (from the start: altars, heart, colossus, portal)");
            }
        }

        /// <summary>
        /// Spawns an effect prefab by name; a networked prefab only when this side is the owner.
        /// </summary>
        internal static void Fx(string prefabName, Vector3 pos, bool owner, float scale = 1f)
        {
            // Nothing happens when there is no scene or the prefab name is unknown.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                return;
            }
            // A networked effect is spawned only by the owner, so a single networked copy is
            // created; prefabs without a ZNetView spawn locally on every caller.
            if (prefab.GetComponent<ZNetView>() != null && !owner)
            {
                return;
            }
            GameObject effect = Object.Instantiate(prefab, pos, Quaternion.identity);
            // The scale multiplies the prefab's own local scale, so 2 doubles whatever size the
            // effect already has.
            if (scale != 1f)
            {
                effect.transform.localScale *= scale;
            }
        }
    }
}
