using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

// Renrarel's cave: a hall of its own beside the dungeon's bottom, reached through the portal
// that opens there once the colossus wakes. Built on each peer near it; Renrarel himself is
// raised once by the server and kept in a global key.
internal static class BelbetraArena {
    internal const string Environment = "Caves";
    private const string Key = "belbetra_renrarel"; // "belbetra_renrarel <ticks>": he was raised then
    private const string Usage = "belbetra arena [tp | summon | renew]";

    // the cave's floor lies level with the dungeon's bottom, 170 m aside, well clear of the dungeon's box
    private static readonly Vector3 Offset = new Vector3(170f, -104.75f, 0f);
    private const float Width = 120f;
    private const float Height = 60f;
    private static readonly Vector3 Landing = new Vector3(0f, 1f, -45f);
    private static readonly Vector3 WayBack = new Vector3(0f, 0f, -54f);
    private static readonly Vector3 Home = new Vector3(0f, 0.5f, 20f);

    internal static float Fps;

    private static GameObject root;
    private static ParticleSystem sharedMist;
    private static float nextServer;

    private static Vector3 Floor => BelbetraDungeon.Centre() + Offset;

    // from 4 m under the floor up to the ceiling
    internal static Bounds Box => new Bounds(Floor + Vector3.up * (Height * 0.5f - 2f), new Vector3(Width, Height + 4f, Width));

    internal static bool Inside(Vector3 p) => Box.Contains(p);

    private static bool Summoned => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(Key, out string value) && !string.IsNullOrEmpty(value);

    // the Renrarel of the cave, told from any other by the dungeon's flag
    private static IEnumerable<ZDO> Renrarels() {
        int hash = Renrarel.PrefabName.GetStableHashCode();
        return BelbetraHeartChamber.AllZdos().Where(z => z.GetPrefab() == hash && z.GetInt(BelbetraDungeon.FlagHash, 0) == 1);
    }

    internal static void Command(Terminal.ConsoleEventArgs args) {
        string what = args.Length > 2 ? args[2].ToLowerInvariant() : "";
        if (!BelbetraDungeon.Exists) { args.Context.AddString("This world has no dungeon."); return; }
        if (what == "tp") {
            Player player = Player.m_localPlayer;
            if (player == null) { args.Context.AddString("Enter a world first."); return; }
            Enter(player);
            args.Context.AddString("To Renrarel's cave.");
        } else if (what == "summon") args.Context.AddString(Summon(ZNet.instance.GetTime().Ticks));
        else if (what == "renew") args.Context.AddString(Renew());
        else if (what == "") {
            string him = Renrarels().Any() ? "in his cave" : Summoned ? "fallen (belbetra arena renew brings him back)" : "not raised yet - he rises when the first player enters his cave";
            args.Context.AddString("Renrarel's cave: beside the dungeon's bottom, at " + Box.center.ToString("F0") + (root != null ? " - " + PerfReport() : "") + ".");
            args.Context.AddString("Renrarel: " + him + ".");
            args.Context.AddString(Usage);
        } else args.Context.AddString(Usage);
    }

    // the way in: the cave is built at once, so the floor is there when the player lands
    internal static void Enter(Player player) {
        if (player == null) return;
        if (root == null) Build();
        player.TeleportTo(Floor + Landing, Quaternion.identity, true);
    }

    // server: raises Renrarel once and notes when
    internal static string Summon(long ticks) {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return "BELBETRA: server / host of the world only.";
        if (Renrarels().Any()) return "BELBETRA: Renrarel is in his cave already.";
        if (Summoned) return "BELBETRA: Renrarel has fallen - belbetra arena renew brings him back.";
        GameObject prefab = ZNetScene.instance.GetPrefab(Renrarel.PrefabName);
        ZNetView view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
        if (view == null) return "BELBETRA: Renrarel is not in this game - see BepInEx/LogOutput.log.";
        int hash = prefab.name.GetStableHashCode();
        // The ZDO alone is made, so he waits in his cave until a player comes near.
        ZDO zdo = ZDOMan.instance.CreateNewZDO(Floor + Home, hash);
        zdo.Persistent = view.m_persistent;
        zdo.Type = view.m_type;
        zdo.Distant = view.m_distant;
        zdo.SetPrefab(hash);
        zdo.SetRotation(Quaternion.Euler(0f, 180f, 0f));
        zdo.Set(BelbetraDungeon.FlagHash, 1, false);
        ZoneSystem.instance.SetGlobalKey(Key + " " + ticks);
        BelbetraPlugin.Log.LogInfo("BELBETRA arena: Renrarel raised at " + (Floor + Home).ToString("F0") + ".");
        return "BELBETRA: Renrarel rises in his cave.";
    }

    // server: away with him, dead or alive, and up again as new
    internal static string Renew() {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return "BELBETRA: server / host of the world only.";
        int removed = 0;
        foreach (ZDO z in Renrarels().ToList()) {
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
            removed++;
        }
        ZoneSystem.instance.RemoveGlobalKey(Key);
        return "BELBETRA: Renrarel renewed (removed: " + removed + "). " + Summon(ZNet.instance.GetTime().Ticks);
    }

    // server, every 5 s: he rises when the first player enters his cave; a new dungeon gets a new Renrarel
    internal static void ServerTick() {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null || ZNetScene.instance == null) return;
        if (Time.unscaledTime < nextServer) return;
        nextServer = Time.unscaledTime + 5f;
        if (!BelbetraDungeon.Exists) {
            if (Summoned) ZoneSystem.instance.RemoveGlobalKey(Key);
            return;
        }
        if (Summoned) return;
        List<Player> near = new List<Player>();
        Player.GetPlayersInRange(Box.center, Width, near);
        if (near.Any(p => p != null && Inside(p.transform.position))) BelbetraPlugin.Log.LogInfo(Summon(ZNet.instance.GetTime().Ticks));
    }

    // the local peer, every 0.5 s while the dungeon stands: the cave is built within 120 m and dropped past 250 m
    internal static void Tick(Player player) {
        if (player == null) return;
        float distance = Vector3.Distance(player.transform.position, Box.center);
        if (root == null && distance < 120f) Build();
        else if (root != null && distance > 250f) Clear();
        if (root != null) Leash();
    }

    // a Renrarel of the cave who got out of it is put back by his owner
    private static void Leash() {
        foreach (BelbetraRenrarelPulse him in UnityEngine.Object.FindObjectsByType<BelbetraRenrarelPulse>(FindObjectsSortMode.None)) {
            ZNetView view = him.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO().GetInt(BelbetraDungeon.FlagHash, 0) != 1) continue;
            if ((him.Owner != null && him.Owner.IsDead()) || Inside(him.transform.position)) continue;
            him.transform.position = Floor + Home;
            view.GetZDO().SetPosition(him.transform.position);
        }
    }

    internal static void Clear() {
        if (root != null) UnityEngine.Object.Destroy(root);
        root = null;
    }

    internal static string PerfReport() {
        if (root == null) return "fps " + Fps.ToString("0") + ", the cave is not built here";
        return "fps " + Fps.ToString("0") + ", lights " + root.GetComponentsInChildren<Light>(true).Length + " (x" + BelbetraArenaLights.Share.ToString("0.00") +
            "), particle systems " + root.GetComponentsInChildren<ParticleSystem>(true).Length + ", objects " + root.GetComponentsInChildren<Transform>(true).Length;
    }

    // a stone hall: floor, walls and ceiling, a red glow, light shafts, mist, and the way back
    private static void Build() {
        Clear();
        Vector3 floor = Floor;
        root = new GameObject("BELBETRA arena");
        root.transform.position = floor;
        BelbetraArenaGlow glow = root.AddComponent<BelbetraArenaGlow>();
        Material stone = BelbetraHeartChamber.Surface("colossus.jpg", "colossus_n.jpg", null, 0f);
        glow.Materials.Add(stone);
        float half = Width * 0.5f;
        Block("floor", new Vector3(0f, -1f, 0f), new Vector3(Width + 4f, 2f, Width + 4f), stone);
        Block("ceiling", new Vector3(0f, Height + 1f, 0f), new Vector3(Width + 4f, 2f, Width + 4f), stone);
        Block("wall north", new Vector3(0f, Height * 0.5f, half + 1f), new Vector3(Width + 4f, Height, 2f), stone);
        Block("wall south", new Vector3(0f, Height * 0.5f, -half - 1f), new Vector3(Width + 4f, Height, 2f), stone);
        Block("wall east", new Vector3(half + 1f, Height * 0.5f, 0f), new Vector3(2f, Height, Width + 4f), stone);
        Block("wall west", new Vector3(-half - 1f, Height * 0.5f, 0f), new Vector3(2f, Height, Width + 4f), stone);

        GameObject back = BelbetraPortal.Make(floor + WayBack, Quaternion.identity, false);
        back.transform.SetParent(root.transform, true);

        // eight red lamps round the hall and one above the middle; the rig dims them all by one share
        for (int i = 0; i <= 8; i++) {
            Light light = new GameObject("lamp").AddComponent<Light>();
            light.transform.SetParent(root.transform, false);
            float a = i * 45f * Mathf.Deg2Rad;
            light.transform.localPosition = i == 8 ? new Vector3(0f, Height - 8f, 0f) : new Vector3(Mathf.Sin(a) * half * 0.75f, 10f, Mathf.Cos(a) * half * 0.75f);
            light.type = LightType.Point;
            light.color = i == 8 ? new Color(1f, 0.55f, 0.35f) : new Color(1f, 0.18f, 0.08f);
            light.range = i == 8 ? 90f : 40f;
            light.intensity = 30f;
            light.shadows = LightShadows.None;
        }

        // five shafts of light from cracks in the ceiling; BelbetraArenaGlow pulses them
        Shader flat = Shader.Find("Sprites/Default");
        for (int i = 0; i < 5; i++) {
            Material shaft = new Material(flat) { color = new Color(1f, 0.45f, 0.3f, 0.12f) };
            GameObject beam = GameObject.CreatePrimitive(PrimitiveType.Cube);
            beam.name = "shaft";
            UnityEngine.Object.Destroy(beam.GetComponent<Collider>());
            beam.transform.SetParent(root.transform, false);
            beam.transform.localPosition = new Vector3(-36f + i * 18f, Height * 0.5f, 8f * Mathf.Sin(i * 1.7f));
            beam.transform.localScale = new Vector3(3f, Height, 3f);
            beam.GetComponent<Renderer>().sharedMaterial = shaft;
            glow.Materials.Add(shaft);
            glow.Shafts.Add(shaft);
            glow.ShaftAlpha.Add(shaft.color.a);
        }

        // a dark red haze over the floor, run only near the camera
        GameObject mist = new GameObject("mist");
        mist.transform.SetParent(root.transform, false);
        ParticleSystem source = MistTemplate(glow);
        System.Random random = new System.Random(170);
        Color tint = new Color(0.6f, 0.06f, 0.04f, 0.14f);
        for (int i = 0; i < 12; i++)
            MistBank(source, mist.transform, new Vector3(-half * 0.8f + (float)random.NextDouble() * half * 1.6f, 1.2f, -half * 0.8f + (float)random.NextDouble() * half * 1.6f), 8f + (float)random.NextDouble() * 4f, tint, 2f);
        mist.AddComponent<BelbetraArenaParticles>();

        // the way back keeps its own glow
        root.AddComponent<BelbetraArenaLights>().Capture(back);
        BelbetraPlugin.Log.LogInfo("BELBETRA arena: the cave is built at " + floor.ToString("F0") + ".");
    }

    private static void Block(string name, Vector3 position, Vector3 size, Material material) {
        GameObject block = GameObject.CreatePrimitive(PrimitiveType.Cube);
        block.name = name;
        block.transform.SetParent(root.transform, false);
        block.transform.localPosition = position;
        block.transform.localScale = size;
        block.GetComponent<Renderer>().sharedMaterial = material;
        int solid = LayerMask.NameToLayer("static_solid");
        if (solid >= 0) block.layer = solid;
    }

    // An inactive haze to copy from. With an owner it lies under the owner, which then owns its
    // material and texture; without one, one template is kept in the plug-in's storage.
    internal static ParticleSystem MistTemplate(BelbetraArenaGlow owner) {
        if (owner == null && sharedMist != null) return sharedMist;
        GameObject go = new GameObject("BELBETRA mist template");
        go.SetActive(false);
        Transform holder = owner != null ? owner.transform : StoneSoldier.storage != null ? StoneSoldier.storage.transform : null;
        go.transform.SetParent(holder, false);
        ParticleSystem system = go.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = system.main;
        main.loop = true;
        main.playOnAwake = true;
        main.startLifetime = 9f;
        main.startSpeed = 0.25f;
        main.startSize = MistSize;
        main.maxParticles = 60;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        ParticleSystem.ShapeModule shape = system.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.rotation = new Vector3(-90f, 0f, 0f);
        shape.radius = 4f;
        ParticleSystem.EmissionModule emission = system.emission;
        emission.enabled = true;
        emission.rateOverTime = 3f;
        // a soft round puff, white so the bank's tint gives the colour
        Texture2D puff = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        Color32[] pixels = new Color32[32 * 32];
        for (int y = 0; y < 32; y++)
        for (int x = 0; x < 32; x++) {
            float d = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 16f;
            pixels[y * 32 + x] = new Color32(255, 255, 255, (byte)(255f * Mathf.Clamp01(1f - d) * Mathf.Clamp01(1f - d)));
        }
        puff.SetPixels32(pixels);
        puff.Apply(false, true);
        Material material = new Material(Shader.Find("Sprites/Default")) { mainTexture = puff };
        ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
        if (renderer == null) renderer = go.AddComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        if (owner != null) {
            owner.Materials.Add(material);
            owner.Textures.Add(puff);
        } else sharedMist = system;
        return system;
    }

    private const float MistSize = 4f;

    // one bank of haze: a copy of the template at a local spot under parent, spread over radius,
    // tinted, its puffs `size` times the template's
    internal static void MistBank(ParticleSystem source, Transform parent, Vector3 local, float radius, Color tint, float size) {
        GameObject bank = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
        bank.name = "mist bank";
        bank.transform.localPosition = local;
        ParticleSystem system = bank.GetComponent<ParticleSystem>();
        ParticleSystem.MainModule main = system.main;
        main.startColor = tint;
        main.startSize = MistSize * size;
        ParticleSystem.ShapeModule shape = system.shape;
        shape.radius = radius;
        ParticleSystem.EmissionModule emission = system.emission;
        emission.rateOverTime = radius * 0.8f;
        bank.SetActive(true);
    }
}

// Scales every light under the rig by one shared factor, keeping each light's
// own intensity as the basis. Lights under `except` are left alone.
public sealed class BelbetraArenaLights : MonoBehaviour {
    internal static float Share = 0.05f;

    readonly List<Light> lights = new List<Light>();
    readonly List<float> basis = new List<float>();

    /// <summary>
    /// Each call appends to the lists, so capturing twice would list the same lights twice.
    /// </summary>
    internal void Capture(GameObject except) {
        foreach (Light light in GetComponentsInChildren<Light>(true)) {
            if (light == null) continue;
            // Lights under `except`, including its own, get no basis entry and are never changed
            // by Apply.
            if (except != null && light.transform.IsChildOf(except.transform)) continue;
            lights.Add(light);
            basis.Add(light.intensity);
        }
        Apply();
    }

    internal void Apply() {
        for (int i = 0; i < lights.Count; i++) {
            // Always multiplies the captured basis, never the current intensity, so calling Apply
            // again after changing Share does not compound the dimming.
            if (lights[i] != null) lights[i].intensity = basis[i] * Share;
        }
    }
}

// Particle systems only run near the camera; the margin keeps them from
// flickering on and off at the edge of the radius.
public sealed class BelbetraArenaParticles : MonoBehaviour {
    internal static float Radius = 70f;
    const float Margin = 15f;

    readonly List<Item> items = new List<Item>();
    float next;

    sealed class Item {
        public ParticleSystem System;
        public Renderer Renderer;
        public bool On = true;
    }

    void Start() {
        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) {
            if (ps != null)
                items.Add(new Item { System = ps, Renderer = ps.GetComponent<ParticleSystemRenderer>() });
        }
    }

    void Update() {
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.3f;
        Camera cam = Utils.GetMainCamera();
        Player player = Player.m_localPlayer;
        if (cam == null && player == null) return;
        // Falls back to the player's position while no main camera exists.
        Vector3 eye = cam != null ? cam.transform.position : player.transform.position;
        foreach (Item item in items) {
            if (item.System == null) continue;
            float dist = Vector3.Distance(eye, item.System.transform.position);
            // Hysteresis: a running system stays on until Radius + Margin (85 by default) and a
            // stopped one starts only inside Radius (70), so a camera near 75 does not toggle it
            // every check.
            bool on = item.On ? dist < Radius + Margin : dist < Radius;
            if (on == item.On) continue;
            item.On = on;
            if (item.Renderer != null) item.Renderer.enabled = on;
            if (on) item.System.Play(true);
            else item.System.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }
}

// Frame-rate sampling, a periodic perf log while inside the cave, and the
// slow pulse of the light shafts. Owns the materials and textures it made.
public sealed class BelbetraArenaGlow : MonoBehaviour {
    internal readonly List<Material> Materials = new List<Material>();
    internal readonly List<Material> Shafts = new List<Material>();
    internal readonly List<Texture2D> Textures = new List<Texture2D>();
    internal readonly List<float> ShaftAlpha = new List<float>();

    float frameTime;
    int frames;
    float logAt;

    void Update() {
        frames++;
        frameTime += Time.unscaledDeltaTime;
        if (frameTime >= 0.5f) {
            // Averaged over at least half a second of unscaled time, so pausing or slowing time
            // does not skew the reading.
            BelbetraArena.Fps = frames / frameTime;
            frames = 0;
            frameTime = 0f;
        }
        if (Time.unscaledTime >= logAt) {
            logAt = Time.unscaledTime + 10f;
            Player player = Player.m_localPlayer;
            if (player != null && BelbetraArena.Inside(player.transform.position)) {
                // A failure while building the report is swallowed so logging cannot break the
                // pulse update below.
                try { BelbetraPlugin.Log.LogInfo("BELBETRA perf in the cave: " + BelbetraArena.PerfReport()); } catch {}
            }
        }
        for (int i = 0; i < Shafts.Count && i < ShaftAlpha.Count; i++) {
            if (Shafts[i] == null) continue;
            Color c = Shafts[i].color;
            // Alpha swings between 0.55 and 1.05 of the stored base, and the per-index phase
            // offset of 0.45 radians makes neighbouring shafts pulse out of step.
            c.a = ShaftAlpha[i] * (0.8f + 0.25f * Mathf.Sin(Time.time * 0.9f - i * 0.45f));
            Shafts[i].color = c;
        }
    }

    void OnDestroy() {
        foreach (Material m in Materials) if (m != null) Destroy(m);
        foreach (Texture2D t in Textures) if (t != null) Destroy(t);
    }
}
