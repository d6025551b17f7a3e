// Stand-in for the game's own content: blank placeholder prefabs, items, pieces, effects, rooms, environments and status effects built at boot (own code, written from the plug-in's lookups).
// Every template lives under one inactive root ("_GameContent"), so none of them wakes; GameBoot.Shutdown destroys that root with the world, and each boot builds afresh.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

// The game's saddle component; the plug-in finds it by type name on the Moose and strips it.
public class Sadle : MonoBehaviour
{
}

public static partial class GameContent
{
    static ZNetScene s_scene;
    static ObjectDB s_db;
    static Transform s_root;
    static Material s_material;
    static Mesh s_mesh;
    static Sprite s_icon;
    static readonly Dictionary<string, GameObject> s_made = new Dictionary<string, GameObject>();

    static partial void BuildContent(ZNetScene scene, ObjectDB db)
    {
        s_scene = scene;
        s_db = db;
        s_made.Clear();
        var root = new GameObject("_GameContent");
        root.SetActive(false);
        s_root = root.transform;
        // Every template shares this one empty mesh, one Standard-shader material and one blank
        // 1×1 icon, where the game's own prefabs each carry their own models, materials and icons.
        s_material = new Material(Shader.Find("Standard")) { name = "placeholder" };
        s_mesh = new Mesh { name = "placeholder" };
        s_icon = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);

        foreach (string e in Effects.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)) BuildEffect(e);
        BuildStatusEffects();
        foreach (string p in Projectiles) BuildProjectile(p.Split(' '));
        foreach (string a in Attacks) BuildAttack(a);
        foreach (string m in Materials.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)) BuildMaterial(m);
        foreach (var c in Creatures) BuildCreature(c.Name, c.Rig, c.Hp, c.Faction, c.Items, c.Sets, c.Body, c.Radius, false);
        BuildCreature("Player", "human legs", 25, Character.Faction.Players, "", "", "body", 0.4f, true);
        foreach (var p in Pieces) BuildPiece(p.Name, p.Kind, p.Box, p.Layer);
        BuildDungeon();
        if (EnvMan.instance != null)
            foreach (string env in Environments)
                if (EnvMan.instance.GetEnv(env) == null) EnvMan.instance.m_environments.Add(new EnvSetup { m_name = env, m_default = env == "Clear" });
    }

    // ---- plumbing

    static GameObject New(string name, Transform parent, string layer = null)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent ?? s_root, false);
        if (!string.IsNullOrEmpty(layer)) go.layer = LayerMask.NameToLayer(layer);
        return go;
    }

    // A chain of children by path ("attach/equiped/trail"), made where missing; returns the last.
    static Transform Path(Transform t, string path)
    {
        foreach (string part in path.Split('/'))
        {
            Transform c = t.Find(part);
            t = c != null ? c : New(part, t).transform;
        }
        return t;
    }

    // A networked prefab goes to m_prefabs, any other to m_nonNetViewPrefabs; items also to ObjectDB.
    static GameObject Register(GameObject go)
    {
        s_made[go.name] = go;
        if (go.GetComponent<ZNetView>() != null) s_scene.m_prefabs.Add(go); else s_scene.m_nonNetViewPrefabs.Add(go);
        if (go.GetComponent<ItemDrop>() != null) s_db.m_items.Add(go);
        return go;
    }

    static GameObject Made(string name) => name != null && s_made.TryGetValue(name, out GameObject go) ? go : null;

    static void Model(Transform parent, string name = "model")
    {
        GameObject m = New(name, parent);
        m.AddComponent<MeshFilter>().sharedMesh = s_mesh;
        m.AddComponent<MeshRenderer>().sharedMaterial = s_material;
    }

    static void Box(GameObject go, string box, string layer)
    {
        if (string.IsNullOrEmpty(box)) return;
        float[] v = Floats(box.Split(' '), 0);
        var collider = go.AddComponent<BoxCollider>();
        collider.size = new Vector3(v[0], v[1], v[2]);
        collider.center = new Vector3(v[3], v[4], v[5]);
        if (!string.IsNullOrEmpty(layer)) go.layer = LayerMask.NameToLayer(layer);
    }

    static float[] Floats(string[] parts, int from)
    {
        var r = new float[parts.Length - from];
        for (int i = from; i < parts.Length; i++) r[i - from] = float.Parse(parts[i], CultureInfo.InvariantCulture);
        return r;
    }

    static EffectList List(params GameObject[] prefabs)
    {
        var data = new List<EffectList.EffectData>();
        foreach (GameObject p in prefabs) if (p != null) data.Add(new EffectList.EffectData { m_prefab = p });
        return new EffectList { m_effectPrefabs = data.ToArray() };
    }

    // ---- status effects (named as the SEMan hashes and the plug-in's lookups name them)

    static void BuildStatusEffects()
    {
        Add(ScriptableObject.CreateInstance<SE_Burning>(), "Burning");
        Add(ScriptableObject.CreateInstance<SE_Frost>(), "Frost");
        Add(ScriptableObject.CreateInstance<SE_Poison>(), "Poison").m_startEffects = List(Made("vfx_Poison"));
        Add(ScriptableObject.CreateInstance<SE_Stats>(), "Tared").m_ttl = 10f;
        Add(ScriptableObject.CreateInstance<SE_Stats>(), "Wet").m_ttl = 60f;
        var shield = ScriptableObject.CreateInstance<SE_Shield>();
        Add(shield, "GoblinShaman_shield").m_ttl = 30f;
        shield.m_startEffects = List(Made("vfx_GoblinShield"));
    }

    static StatusEffect Add(StatusEffect se, string name)
    {
        se.name = name;
        se.m_name = "$se_" + name.ToLowerInvariant();
        se.m_icon = s_icon;
        if (se.m_ttl <= 0f) se.m_ttl = 5f;
        s_db.m_StatusEffects.Add(se);
        return se;
    }

    static StatusEffect Se(string name) => s_db.m_StatusEffects.Find(s => s != null && s.name == name);

    // ---- effects, projectiles

    static void BuildEffect(string spec)
    {
        string[] parts = spec.Split('/');
        GameObject go = New(parts[0], null);
        go.AddComponent<TimedDestruction>().m_timeout = 2f;
        Transform t = go.transform;
        for (int i = 1; i < parts.Length; i++) New(parts[i], t).AddComponent<ParticleSystem>();
        if (parts.Length == 1 && !parts[0].StartsWith("sfx_")) go.AddComponent<ParticleSystem>();
        if (parts[0].StartsWith("sfx_")) go.AddComponent<AudioSource>();
        Register(go);
    }

    static void BuildProjectile(string[] spec)
    {
        GameObject go = New(spec[0], null);
        go.AddComponent<ZNetView>();
        switch (spec[1])
        {
            case "proj":
                var p = go.AddComponent<Projectile>();
                p.m_visual = New("visual", go.transform).gameObject;
                Model(p.m_visual.transform);
                p.m_damage.m_blunt = 20f;
                if (spec[0] == "projectile_meteor")
                {
                    New("flames", p.m_visual.transform).AddComponent<ParticleSystem>();
                    New("Point light", p.m_visual.transform).AddComponent<Light>();
                    New("flames_world", go.transform).AddComponent<ParticleSystem>();
                    p.m_aoe = 3f;
                    p.m_damage.m_fire = 60f;
                }
                if (spec[0] == "DvergerStaffFire_fireball_projectile") p.m_spawnOnHit = Made("DvergerStaffFire_fire_aoe");
                if (spec[0] == "DvergerStaffFire_clusterbomb_projectile") p.m_spawnOnHit = Made("DvergerStaffFire_clusterbomb_aoe");
                break;
            case "aoe":
                var aoe = go.AddComponent<Aoe>();
                aoe.m_radius = 3f;
                aoe.m_damage.m_fire = 30f;
                go.AddComponent<TimedDestruction>().m_timeout = aoe.m_ttl;
                New("flames", go.transform).AddComponent<ParticleSystem>();
                break;
            case "spawn":
                var spawn = go.AddComponent<SpawnAbility>();
                spawn.m_spawnPrefab = new[] { Made("projectile_meteor") };
                spawn.m_minToSpawn = spawn.m_maxToSpawn = 5;
                go.AddComponent<TimedDestruction>().m_timeout = 6f;
                break;
        }
        Register(go);
    }

    // ---- items

    static GameObject NewItem(string name, ItemDrop.ItemData.ItemType type, int stack, float weight)
    {
        GameObject go = New(name, null, "item");
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        var drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_description = shared.m_name + "_description";
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_weight = weight;
        shared.m_icons = new[] { s_icon };
        drop.m_itemData.m_dropPrefab = go;
        Model(Path(go.transform, "attach"));
        return go;
    }

    static void BuildAttack(string spec)
    {
        string[] parts = spec.Split(' ');
        var kv = new Dictionary<string, string>();
        for (int i = 2; i < parts.Length; i++) { int eq = parts[i].IndexOf('='); kv[parts[i].Substring(0, eq)] = parts[i].Substring(eq + 1); }
        float F(string key, float def) => kv.TryGetValue(key, out string v) ? float.Parse(v, CultureInfo.InvariantCulture) : def;
        var type = kv.TryGetValue("t", out string t) && t == "1h" ? ItemDrop.ItemData.ItemType.OneHandedWeapon : ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        GameObject go = NewItem(parts[0], type, 1, 1f);
        Path(go.transform, "attach/equiped/trail/base").localPosition = new Vector3(0f, 0f, 0.5f);
        Path(go.transform, "attach/equiped/trail/tip").localPosition = new Vector3(0f, 0f, 1.5f);
        ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_damages = new HitData.DamageTypes
        {
            m_blunt = F("b", 0), m_slash = F("s", 0), m_pierce = F("p", 0), m_fire = F("f", 0), m_frost = F("c", 0),
            m_poison = F("po", 0), m_chop = F("ch", 0), m_pickaxe = F("pk", 0)
        };
        shared.m_aiAttackRange = F("ai", 2f);
        shared.m_aiAttackRangeMin = F("min", 0f);
        shared.m_aiAttackInterval = F("int", 2f);
        GameObject projectile = Made(kv.TryGetValue("proj", out string proj) ? proj : null);
        shared.m_attack = new Attack
        {
            m_attackType = projectile != null ? Attack.AttackType.Projectile : Attack.AttackType.Horizontal,
            m_attackAnimation = parts[1], m_attackRange = F("r", 2f), m_attackHeight = 1f, m_attackAngle = 90f, m_attackProjectile = projectile,
        };
        if (kv.TryGetValue("se", out string se)) shared.m_attackStatusEffect = Se(se);
        Register(go);
    }

    static void BuildMaterial(string spec)
    {
        string[] parts = spec.Split('=');
        string kind = parts.Length > 1 ? parts[1] : "";
        var type = kind switch
        {
            "trophy" => ItemDrop.ItemData.ItemType.Trophy, "torch" => ItemDrop.ItemData.ItemType.Torch, "tool" => ItemDrop.ItemData.ItemType.Tool,
            "potion" => ItemDrop.ItemData.ItemType.Consumable, "trinket" => ItemDrop.ItemData.ItemType.Trinket, "ammo" => ItemDrop.ItemData.ItemType.Ammo,
            _ => ItemDrop.ItemData.ItemType.Material,
        };
        int stack = kind == "valuable" ? 999 : kind == "ammo" ? 100 : kind == "potion" ? 10 : kind == "trophy" ? 20 : kind == "" ? 50 : 1;
        GameObject go = NewItem(parts[0], type, stack, kind == "valuable" ? 0.1f : 1f);
        if (parts[0] == "Torch")
        {
            Transform flame = Path(go.transform, "attach/equiped/fx_Torch_Carried");
            New("flare", flame).AddComponent<ParticleSystem>();
            New("Embers", flame).AddComponent<ParticleSystem>();
            New("Point light", Path(go.transform, "attach/equiped")).AddComponent<Light>();
        }
        if (parts[0] == "Hammer") go.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = go.AddComponent<PieceTable>();
        Register(go);
    }

    // ---- creatures

    static void BuildCreature(string name, string rig, float hp, Character.Faction faction, string items, string sets, string body, float radius, bool player)
    {
        GameObject go = New(name, null, "character");
        var nview = go.AddComponent<ZNetView>();
        nview.m_persistent = !player;
        go.AddComponent<Rigidbody>();
        Transform visual = BuildVisual(go.transform, rig, body, true);
        float height = 0f;
        foreach (Transform b in visual.GetComponentsInChildren<Transform>(true)) height = Mathf.Max(height, b.position.y - go.transform.position.y);
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = radius;
        capsule.height = Mathf.Max(2f * radius, height + 0.2f);
        capsule.center = new Vector3(0f, capsule.height * 0.5f, 0f);
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<VisEquipment>();
        Humanoid h = player ? go.AddComponent<Player>() : go.AddComponent<Humanoid>();
        h.m_name = "$enemy_" + name.ToLowerInvariant();
        h.m_health = hp;
        h.m_faction = faction;
        h.m_staggerDamageFactor = 0.3f;
        var defaults = new List<GameObject>();
        foreach (string item in items.Split(',', System.StringSplitOptions.RemoveEmptyEntries)) defaults.Add(Made(item));
        h.m_defaultItems = defaults.ToArray();
        var randomSets = new List<Humanoid.ItemSet>();
        foreach (string set in sets.Split('|', System.StringSplitOptions.RemoveEmptyEntries))
        {
            string[] s = set.Split(':');
            var list = new List<GameObject>();
            foreach (string item in s[1].Split(',')) list.Add(Made(item));
            randomSets.Add(new Humanoid.ItemSet { m_name = s[0], m_items = list.ToArray() });
        }
        h.m_randomSets = randomSets.ToArray();
        h.m_hitEffects = List(Made("vfx_HitSparks"), Made("sfx_hit"));
        if (!player)
        {
            var ai = go.AddComponent<MonsterAI>();
            ai.m_alertedEffects = List(Made("sfx_stonegolem_alerted"));
            ai.m_idleSound = List(Made("sfx_gameltroll_idle"));
            go.AddComponent<CharacterDrop>();
            go.AddComponent<LevelEffects>();
            go.AddComponent<LODGroup>();
            if (name == "Moose") { go.AddComponent<Procreation>(); go.AddComponent<Tameable>(); go.AddComponent<Sadle>(); }
            // The ragdoll: the same armature and body renderer, under a Ragdoll.
            GameObject ragdoll = New(name + "_ragdoll", null);
            ragdoll.AddComponent<ZNetView>();
            BuildVisual(ragdoll.transform, rig, body, false);
            ragdoll.AddComponent<Ragdoll>().m_mainModel = ragdoll.GetComponentInChildren<SkinnedMeshRenderer>(true);
            Register(ragdoll);
            h.m_deathEffects = List(ragdoll, Made("vfx_HitSparks"));
        }
        else
        {
            Animator animator = visual.GetComponent<Animator>();
            animator.AddParameter("inWater", AnimatorControllerParameterType.Bool);
            foreach (string trigger in PlayerTriggers.Split(' ')) animator.AddParameter(trigger, AnimatorControllerParameterType.Trigger);
        }
        Register(go);
    }

    // The "Visual" child: an armature of the rig's bones, laid out apart, and the named body renderer bound to them.
    static Transform BuildVisual(Transform owner, string rig, string body, bool animated)
    {
        Transform visual = New("Visual", owner).transform;
        var bones = new Dictionary<string, Transform>();
        foreach (string part in rig.Split(' '))
            foreach (string[] r in Rigs)
                if (r[0] == part)
                    foreach (string entry in r[1].Split(';', System.StringSplitOptions.RemoveEmptyEntries))
                        AddBone(visual, bones, entry.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries));
        GameObject renderer = New(body, visual);
        var smr = renderer.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = s_mesh;
        smr.sharedMaterial = s_material;
        smr.bones = new List<Transform>(bones.Values).ToArray();
        smr.rootBone = smr.bones.Length > 0 ? smr.bones[0] : visual;
        if (animated)
        {
            Animator animator = visual.gameObject.AddComponent<Animator>();
            animator.AddParameter("onGround", AnimatorControllerParameterType.Bool, defaultBool: true);
            visual.gameObject.AddComponent<CharacterAnimEvent>();
            visual.gameObject.AddComponent<AnimationEffect>();
        }
        return visual;
    }

    static void AddBone(Transform visual, Dictionary<string, Transform> bones, string[] e)
    {
        float[] p = Floats(e, 2);
        int open = e[0].IndexOf('<');
        if (open < 0) { Bone(visual, bones, e[0], e[1], new Vector3(p[0], p[1], p[2])); return; }
        string[] sides = e[0].Substring(open + 1, e[0].IndexOf('>') - open - 1).Split('|');
        for (int side = 0; side < 2; side++)
        {
            string Pick(string s)
            {
                int o = s.IndexOf('<');
                if (o < 0) return s;
                string[] opts = s.Substring(o + 1, s.IndexOf('>') - o - 1).Split('|');
                return s.Substring(0, o) + opts[side] + s.Substring(s.IndexOf('>') + 1);
            }
            Bone(visual, bones, Pick(e[0]), Pick(e[1]), new Vector3(side == 0 ? -p[0] : p[0], p[1], p[2]));
        }
    }

    static void Bone(Transform visual, Dictionary<string, Transform> bones, string name, string parent, Vector3 at)
    {
        Transform t = New(name, parent == "." ? visual : bones[parent]).transform;
        t.position = visual.TransformPoint(at);
        bones[name] = t;
    }

    // ---- pieces

    static void BuildPiece(string name, string kind, string box, string layer)
    {
        GameObject go = New(name, null);
        go.AddComponent<ZNetView>().m_persistent = true;
        if (kind != "spawner") Model(go.transform);
        Box(go, box, layer);
        if (kind.Contains("piece") || kind == "station" || kind == "portal")
        {
            var piece = go.AddComponent<Piece>();
            piece.m_name = "$piece_" + name.ToLowerInvariant();
            piece.m_icon = s_icon;
            Made("Hammer")?.GetComponent<PieceTable>()?.m_pieces.Add(go);
        }
        if (kind.Contains("piece") || kind == "station" || kind == "portal" || kind == "gate" || kind == "chest") go.AddComponent<WearNTear>();
        if (kind.Contains("chest") || kind == "crate")
        {
            var container = go.AddComponent<Container>();
            container.m_name = "$piece_chest";
            // The game's treasure chests roll their loot from a drop table.
            if (kind == "chest") container.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = Made("Coins"), m_stackMin = 5, m_stackMax = 20, m_weight = 1f });
        }
        switch (kind)
        {
            case "station":
                go.AddComponent<CraftingStation>().m_name = "$piece_workbench";
                break;
            case "portal":
                var portal = go.AddComponent<TeleportWorld>();
                portal.m_connected = List(Made("vfx_Place_workbench"));
                New("_target_found_red", go.transform).AddComponent<ParticleSystem>();
                New("_target_found", go.transform).AddComponent<ParticleSystem>();
                break;
            case "cart":
                go.AddComponent<Vagon>();
                break;
            case "spawner":
                go.AddComponent<CreatureSpawner>().m_creaturePrefab = Made("Greyling");
                break;
            case "rock":
                go.AddComponent<Destructible>().m_health = 100f;
                break;
        }
        Register(go);
    }

    // ---- dungeon: the generator and its rooms

    static void BuildDungeon()
    {
        GameObject generator = New("DG_MorkHalla", null);
        generator.AddComponent<ZNetView>().m_persistent = true;
        var dg = generator.AddComponent<DungeonGenerator>();
        dg.m_maxRooms = Rooms.Length;
        Register(generator);
        foreach (string name in Rooms)
        {
            GameObject room = New(name, null);
            room.AddComponent<Room>();
            New("Connection", room.transform).AddComponent<RoomConnection>().m_type = "morkhalla";
            if (name == "morkhalla_entrance02")
            {
                GameObject gate = Object.Instantiate(Made("Morkhalla_GateDoor"), room.transform, false);
                gate.name = "Morkhalla_GateDoor";
                gate.transform.localPosition = new Vector3(0f, -4.75f, 18f);
            }
            if (DungeonDB.instance != null) DungeonDB.instance.m_rooms.Add(new DungeonDB.RoomData { m_prefab = room });
        }
    }
}
