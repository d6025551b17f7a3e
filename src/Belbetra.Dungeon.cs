/*
 * Builds and runs a fixed dungeon that stands straight above a castle site, lifted by a set
 * altitude. On the server, Create and RebuildFromTemplate read a template resource and write ZDOs
 * directly: one generator ZDO holding serialized room data, plus one ZDO per listed object. Every
 * piece is marked with FlagHash, so ServerCheck, CheckTemplate, PlaceAltars and RestoreGates can
 * find it again later. RestoreGates can also run a ghost generation instead, through the shared
 * building, Capturing and captured fields together with the PlaceRooms and Captured hooks. On each
 * client, Tick reads the gate global key to build the gate objects, then keeps the portal,
 * environment, mist, growth and sweeps in step with the world.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

/// <summary>
/// All state is static and shared between the server-side builders and the per-frame Tick; Clear
/// resets the client-side part.
/// </summary>
internal static class BelbetraDungeon {
    /// <summary>
    /// Name of the global key. Its value part holds the gate placement "x:y:z:yaw" written by
    /// SetGate, so a non-empty value is also what Exists tests for.
    /// </summary>
    internal const string Key = "belbetra_dungeon";
    /// <summary>
    /// Set to 1 on every ZDO made by NewZdo; CheckTemplate, RebuildFromTemplate and RestoreGates
    /// select pieces by it.
    /// </summary>
    internal static readonly int FlagHash = StringExtensionMethods.GetStableHashCode(Key);

    private const string GeneratorName = "DG_MorkHalla";
    private const string Environment = "Morkhalla";
    internal const string DisplayName = "Old Cultist Guildhall";
    /// <summary>
    /// Added to the rounded site height in Centre.
    /// </summary>
    private const float Altitude = 5100f;
    private const float GateOutOffset = 2.1f; // in front of the castle gate
    private const float DefaultGateYaw = 180f;
    /// <summary>
    /// Set once the world's dungeon has been built or checked against the template, so ServerCheck
    /// runs CheckTemplate only until then.
    /// </summary>
    internal const string TemplateKey = "belbetra_dungeon_template_1";
    internal const int DesignSeed = 1697755873;

    // where the rooms stand on the dungeon's levels
    private static readonly Placement[] Rooms = {
        new Placement("morkhalla_entrance02", 0f, 0f), new Placement("morkhalla_floor04", -20f, 180f), new Placement("morkhalla_floor01", -30f, 0f),
        new Placement("morkhalla_floor02", -40f, 180f), new Placement("morkhalla_floor03", -50f, 180f), new Placement("morkhalla_floor05", -60f, 0f),
        new Placement("morkhalla_floor06_tall", -75f, 0f), new Placement("morkhalla_endcap02", -95f, 180f)
    };

    /// <summary>
    /// A room name with its height offset below Centre and its yaw in degrees, used by PlaceRooms.
    /// </summary>
    private struct Placement { public string Room; public float Y, Yaw; public Placement(string room, float y, float yaw) { Room = room; Y = y; Yaw = yaw; } }

    /// <summary>
    /// A weapon altar's key for BelbetraAltars.PrefabName, its offset from Centre and its yaw.
    /// </summary>
    private struct AltarPlace {
        public string Key;
        public Vector3 Pos;
        public float Yaw;
        public AltarPlace(string key, float x, float y, float z, float yaw) { Key = key; Pos = new Vector3(x, y, z); Yaw = yaw; }
    }

    /// <summary>
    /// Parsed template: Rooms pairs a room hash with (offset from Centre, Euler angles); Objects
    /// pairs a prefab name with the same two vectors.
    /// </summary>
    private sealed class Template {
        public readonly List<KeyValuePair<int, KeyValuePair<Vector3, Vector3>>> Rooms = new List<KeyValuePair<int, KeyValuePair<Vector3, Vector3>>>();
        public readonly List<KeyValuePair<string, KeyValuePair<Vector3, Vector3>>> Objects = new List<KeyValuePair<string, KeyValuePair<Vector3, Vector3>>>();
    }

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Offset of the bottom exit portal from Centre, before KeepPortal snaps it to the floor.
    /// </summary>
    private static readonly Vector3 PortalInDungeon = new Vector3(26.7f, -104.75f, 0.02f);
    /// <summary>
    /// Castle-local gate position that Create stores, with DefaultGateYaw, through SetGate.
    /// </summary>
    private static readonly Vector3 DefaultGate = new Vector3(5.84f, 1.5f, 15.67f);
    // the way out stands at the top of the staircase, inside the dungeon's own gate
    private static readonly Vector3 EntranceInRoom = new Vector3(0f, -3.2f, 30f);

    /// <summary>
    /// One altar per key; PlaceAltars keeps exactly one ZDO at each of these places.
    /// </summary>
    private static readonly AltarPlace[] Altars = {
        new AltarPlace("key", -7.182f, 5.5f, -12.679f, 180f), new AltarPlace("shield", -7.539f, -54.5f, -27.497f, 0f),
        new AltarPlace("gem", 11.585f, -94.5f, 20.056f, 112f)
    };

    private static readonly string[] Keep = {
        "Morkhalla_Floor", "Morkhalla_giant_railing", "Morkhalla_Stairs", "Morkhalla_bridge", "Morkhalla_Block", "Morkhalla_MetalBar",
        "Morkhalla_MetalPillar", "Morkhalla_Chain", "Morkhalla_WallChain", "Morkhalla_Drawbridge", "Morkhalla_balcony", "Morkhalla_Wall",
        "Morkhalla_BoundingWall", "Morkhalla_StonePillar", "Morkhalla_GateDoor", "Morkhalla_WoodBoards"
    };

    /// <summary>
    /// True only while PlaceRooms places rooms for the generator in building.
    /// </summary>
    internal static bool Capturing;
    /// <summary>
    /// The generator instantiated by RestoreGates during its ghost generation; null at all other
    /// times.
    /// </summary>
    private static DungeonGenerator building;
    /// <summary>
    /// Prefab name and ZDO pairs gathered by Captured; RestoreGates clears this list before and
    /// after use.
    /// </summary>
    private static readonly List<KeyValuePair<string, ZDO>> captured = new List<KeyValuePair<string, ZDO>>();
    /// <summary>
    /// Last stamp of site value and gate key seen by Tick; a change triggers Clear and a rebuild of
    /// the gates.
    /// </summary>
    private static string state;
    private static GameObject gateIn, gateOut, portal, gateGrowth, entranceGrowth;
    private static int gateGrowthTries, entranceGrowthTries;
    /// <summary>
    /// -1 means unknown, so the next KeepGates pass always applies either the open or the dormant
    /// state.
    /// </summary>
    private static int gateOn = -1;
    private const string DormantText = "The portal is dormant - the old mechanism must be running"; // the castle gate stays dormant until the old mechanism runs
    private static float nextGateLook;
    /// <summary>
    /// -1 means not yet evaluated, so KeepPortal always rebuilds after Clear but plays no effects
    /// then.
    /// </summary>
    private static int portalShown = -1;
    private static float nextSweep;
    private static string envForced;
    /// <summary>
    /// These two hold the ZDOMan instance the checks last ran for, so the checks repeat whenever a
    /// new ZDOMan exists.
    /// </summary>
    private static ZDOMan altarsChecked;
    private static ZDOMan chamberChecked;
    private static Template template;
    /// <summary>
    /// Set on the first LoadTemplate call, even if the call fails, so a broken resource is read and
    /// logged only once.
    /// </summary>
    private static bool templateRead;
    private static GameObject mist;
    private static int mistTries;
    private static float nextMist;

    /// <summary>
    /// Both the key and a non-empty value are required. SetGate writes the value, so the dungeon
    /// counts as existing only once Create has reached that step.
    /// </summary>
    internal static bool Exists => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(Key, out string value) && !string.IsNullOrEmpty(value);
    internal static Vector3 EntranceCentre => Centre();

    // the dungeon stands straight beneath the castle site, lifted to the dungeon altitude
    internal static Vector3 Centre() {
        Vector3 site = BelbetraCastle.SitePos;
        return new Vector3(site.x, Mathf.Round(site.y) + Altitude, site.z);
    }

    /// <summary>
    /// Each check that fails returns a message before anything is written. The template is loaded
    /// before the first ZDO is made, and the gate key that makes Exists true is written only after
    /// the build.
    /// </summary>
    internal static string Create() {
        if (!ZNet.instance.IsServer()) return "BELBETRA: the dungeon is created by the server / the host of the world.";
        if (!BelbetraCastle.HasSite) return "BELBETRA: the castle first (belbetra castle create)."; // the dungeon is a place of the castle: beneath it
        if (Exists) return "BELBETRA: this castle already has its dungeon.";
        GameObject generator = ZNetScene.instance.GetPrefab(GeneratorName);
        // A missing generator prefab throws here, while the other preconditions only return text.
        if (generator == null || generator.GetComponent<DungeonGenerator>() == null) throw new InvalidOperationException("DG_MorkHalla is missing in this game version.");
        Template template = LoadTemplate();
        if (template == null) return "BELBETRA: this build has no dungeon template (Resources/dungeon.template) - no dungeon was made.";
        int placed = BuildFromTemplate(template, generator);
        ZoneSystem.instance.SetGlobalKey(TemplateKey);
        // Writes the key value, which makes Exists true from now on and lets Tick build the gates.
        SetGate(DefaultGate, DefaultGateYaw);
        string chamber = BelbetraHeartChamber.Place(Centre());
        BelbetraPlugin.Log.LogInfo(chamber);
        BelbetraPlugin.Log.LogInfo(PlaceAltars());
        return $"BELBETRA: the dungeon ({DisplayName}) under the castle is ready - {Rooms.Length} rooms, 12 levels, objects: {placed} (from the template). " +
            "Way in: in the castle, where the old portal stood.";
    }

    /// <summary>
    /// Applies only within 200 units of the site horizontally. Example: a site at rounded height 10
    /// gives a centre y of 5110, and 5110 + 45 - 5500 is negative, so the lift is 0; a site at 400
    /// gives 5500 + 45 - 5500 = 45.
    /// </summary>
    internal static float NavLift(Vector3 tile) => BelbetraCastle.HasSite && Utils.DistanceXZ(tile, BelbetraCastle.SitePos) <= 200f ? Mathf.Max(0f, Mathf.Ceil(Centre().y + 45f - 5500f)) : 0f;

    // a generator is ours if it is the one being built right now or its ZDO carries our flag
    internal static bool IsOurs(DungeonGenerator generator) {
        // The building check lets the ghost generator from RestoreGates count as ours, even though
        // its own ZDO is destroyed.
        if (building != null && generator == building) return true;
        ZNetView view = generator.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null && zdo.GetInt(FlagHash, 0) == 1) return true;
        return false;
    }

    // server side, on world load: checks the template, treasure, colossus and altars once per ZDOMan
    internal static void ServerCheck() {
        // Only runs on a world that already has the dungeon, and needs both the scene and ZDOMan.
        if (!Exists || ZNetScene.instance == null || ZDOMan.instance == null) return;
        // Runs until TemplateKey is set; CheckTemplate sets it whatever the outcome.
        if (!ZoneSystem.instance.GetGlobalKey(TemplateKey)) BelbetraPlugin.Log.LogInfo(CheckTemplate());
        if (!ZoneSystem.instance.GetGlobalKey("belbetra_treasure_dungeon4") && BelbetraTreasure.KindsRegistered()) BelbetraPlugin.Log.LogInfo(BelbetraTreasure.PlaceDungeon());
        if (!ReferenceEquals(chamberChecked, ZDOMan.instance)) {
            chamberChecked = ZDOMan.instance;
            // The colossus is placed again through BelbetraHeartChamber.Place if its prefab is
            // registered but no ZDO of that prefab exists.
            int colossusHash = "BELBETRA_Colossus".GetStableHashCode();
            if (ZNetScene.instance.GetPrefab("BELBETRA_Colossus") != null && !BelbetraHeartChamber.AllZdos().Any(z => z.GetPrefab() == colossusHash))
                BelbetraPlugin.Log.LogInfo("BELBETRA dungeon: the colossus was missing - " + BelbetraHeartChamber.Place(Centre()));
        }
        // Altars are checked only once per ZDOMan instance.
        if (ReferenceEquals(altarsChecked, ZDOMan.instance)) return;
        altarsChecked = ZDOMan.instance;
        BelbetraPlugin.Log.LogInfo(PlaceAltars());
    }

    // compares the world's flagged pieces with the template and rebuilds if they differ
    private static string CheckTemplate() {
        Template template = LoadTemplate();
        if (template == null) return "BELBETRA dungeon: this build has no template - the dungeon of this world was not checked.";
        // Maps each template prefab hash to the list of world positions where such a piece is
        // expected. Entries are removed as world pieces match them, so whatever remains is
        // missing.
        var awaited = template.Objects.GroupBy(o => o.Key.GetStableHashCode()).ToDictionary(g => g.Key, g => g.Select(o => Centre() + o.Value.Key).ToList());
        // Hashes of gate door and boarded-opening prefabs, which may be broken in play without
        // forcing a rebuild.
        var gate = new HashSet<int>(template.Objects.Where(o => IsGate(o.Key)).Select(o => o.Key.GetStableHashCode()));
        int unknownParts = 0, generators = 0;
        foreach (ZDO zdo in BelbetraHeartChamber.AllZdos().Where(z => z.GetInt(FlagHash, 0) == 1)) {
            int prefab = zdo.GetPrefab();
            // Generator ZDOs are counted rather than matched; exactly one is expected.
            if (prefab == GeneratorName.GetStableHashCode()) { generators++; continue; }
            GameObject asset = ZNetScene.instance.GetPrefab(prefab);
            // Other flagged objects, such as altars, are skipped by this name test.
            if (asset == null || !asset.name.StartsWith("Morkhalla_", StringComparison.OrdinalIgnoreCase)) continue;
            Vector3 position = zdo.GetPosition();
            awaited.TryGetValue(prefab, out List<Vector3> list);
            // A piece matches a remaining expected position of the same prefab within 0.3 units.
            // Each expected position is consumed once, so a second piece at the same spot counts
            // as unknown.
            int hit = list != null ? list.FindIndex(q => Vector3.Distance(q, position) < 0.3f) : -1;
            if (hit < 0) { unknownParts++; continue; }  // a piece the template does not have
            list.RemoveAt(hit);                 // the template's own one
        }
        int missingParts = awaited.Where(o => !gate.Contains(o.Key)).Sum(o => o.Value.Count); // broken gates are not counted as missing
        string message;
        // Any extra generator, unknown piece or missing non-gate piece causes a full rebuild.
        // Example: two generators and nothing else wrong still triggers RebuildFromTemplate.
        if (generators != 1 || unknownParts != 0 || missingParts != 0) message = $"BELBETRA dungeon: not the template's (parts it does not have: {unknownParts}, parts of it missing: {missingParts}, generators: {generators}) - " + RebuildFromTemplate();
        else message = $"BELBETRA dungeon: this world's dungeon is the template's (gate walls broken: {awaited.Where(o => gate.Contains(o.Key)).Sum(o => o.Value.Count)}).";
        // Set after both outcomes so the check is not repeated on later loads.
        ZoneSystem.instance.SetGlobalKey(TemplateKey);
        return message;
    }

    // puts each weapon altar on its place: creates a missing one, moves a misplaced one, removes duplicates
    internal static string PlaceAltars() {
        // Counts only altars whose prefab exists and has a ZNetView; others are skipped silently.
        if (!ZNet.instance.IsServer()) return "BELBETRA: server / host of the world only.";
        if (!Exists) return "BELBETRA: this castle has no dungeon (belbetra castle dungeon).";
        Vector3 centre = Centre();
        int made = 0, moved = 0, dup = 0;
        var all = BelbetraHeartChamber.AllZdos().ToList();
        foreach (AltarPlace place in Altars) {
            GameObject prefab = ZNetScene.instance.GetPrefab(BelbetraAltars.PrefabName(place.Key));
            if (prefab == null || prefab.GetComponent<ZNetView>() == null) continue;
            int hash = prefab.name.GetStableHashCode();
            Vector3 at = centre + place.Pos;
            Quaternion rot = Quaternion.Euler(0f, place.Yaw, 0f);
            // Candidates are same-prefab ZDOs inside the dungeon box, nearest to the target first;
            // the nearest one is kept and corrected.
            List<ZDO> own = all.Where(z => z.GetPrefab() == hash && Inside(z.GetPosition())).OrderBy(z => Vector3.Distance(z.GetPosition(), at)).ToList();
            ZDO singleton = own.FirstOrDefault();
            if (singleton == null) { singleton = NewZdo(prefab, at, rot); made++; }
            else if (Vector3.Distance(singleton.GetPosition(), at) > 0.02f || Quaternion.Angle(singleton.GetRotation(), rot) > 0.5f) {
                singleton.SetOwner(ZDOMan.GetSessionID());
                singleton.SetPosition(at);
                singleton.SetRotation(rot);
                moved++;
            }
            // Both flags are written on every pass, including on altars that did not move.
            singleton.Set(BelbetraCastle.FlagHash, 1, false);
            singleton.Set(BelbetraAltarSocket.SnapHash, 1, false);
            // Example: three gem altars inside the box leave the nearest one and add 2 to the
            // removed count.
            foreach (ZDO extra in own.Skip(1)) { extra.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(extra); dup++; } // only one per place
        }
        return "BELBETRA dungeon: altars on their places (made " + made + ", moved " + moved + ", removed " + dup + ").";
    }

    // reads the template resource once: "room;hash;x;y;z;rx;ry;rz" and "obj;prefab;x;y;z;rx;ry;rz" lines
    private static Template LoadTemplate() {
        // Returns the cached result, possibly null, after the first call.
        if (templateRead) return template;
        templateRead = true;
        try {
            Template loaded = new Template();
            using (StreamReader reader = new StreamReader(StoneSoldier.Resource("dungeon.template"))) {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    // Empty lines and lines starting with # are skipped, as are lines with fewer
                    // than eight fields and lines of any other kind.
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] parts = line.Split(';');
                    if (parts.Length < 8) continue;
                    // Fields 2 to 7 are parsed with the invariant culture; one bad number throws,
                    // and the catch then discards the whole template.
                    Func<int, float> number = i => float.Parse(parts[i], NumberStyles.Float, Inv);
                    var placement = new KeyValuePair<Vector3, Vector3>(new Vector3(number(2), number(3), number(4)), new Vector3(number(5), number(6), number(7)));
                    if (parts[0] == "room") loaded.Rooms.Add(new KeyValuePair<int, KeyValuePair<Vector3, Vector3>>(int.Parse(parts[1], Inv), placement));
                    else if (parts[0] == "obj") loaded.Objects.Add(new KeyValuePair<string, KeyValuePair<Vector3, Vector3>>(parts[1], placement));
                }
            }
            // A template needs at least one room and one object, or it is treated as unavailable.
            if (loaded.Rooms.Count == 0 || loaded.Objects.Count == 0) throw new InvalidDataException("empty template");
            template = loaded;
        } catch (Exception e) {
            BelbetraPlugin.Log.LogWarning("BELBETRA dungeon template not available: " + e.Message);
            template = null;
        }
        return template;
    }

    /// <summary>
    /// Copies persistence, type and distance from the prefab's ZNetView and sets FlagHash. The
    /// prefab must have a ZNetView, which every caller checks first except for the generator
    /// prefab.
    /// </summary>
    private static ZDO NewZdo(GameObject prefab, Vector3 pos, Quaternion rot) {
        ZNetView view = prefab.GetComponent<ZNetView>();
        int hash = prefab.name.GetStableHashCode();
        ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, hash);
        zdo.Persistent = view.m_persistent;
        zdo.Type = view.m_type;
        zdo.Distant = view.m_distant;
        zdo.SetPrefab(hash);
        zdo.SetRotation(rot);
        zdo.Set(FlagHash, 1, false);
        return zdo;
    }

    // writes the generator's ZDO with the template's room data, then a ZDO for every template object
    private static int BuildFromTemplate(Template t, GameObject generator) {
        // Room and object offsets in the template are relative to Centre; only world positions are
        // written.
        Vector3 centre = Centre();
        ZDO zdo = NewZdo(generator, centre, Quaternion.identity);
        using (MemoryStream stream = new MemoryStream()) {
            using (BinaryWriter writer = new BinaryWriter(stream)) {
                // Room data layout: the room count as an int, then for each room its hash as an
                // int, three floats of world position and three floats of Euler angles.
                writer.Write(t.Rooms.Count);
                foreach (KeyValuePair<int, KeyValuePair<Vector3, Vector3>> r in t.Rooms) {
                    Vector3 pos = centre + r.Value.Key, angles = r.Value.Value;
                    writer.Write(r.Key);
                    writer.Write(pos.x); writer.Write(pos.y); writer.Write(pos.z);
                    writer.Write(angles.x); writer.Write(angles.y); writer.Write(angles.z);
                }
                writer.Flush();
                zdo.Set(ZDOVars.s_roomData, stream.ToArray());
            }
        }
        int placed = 0, missing = 0;
        var cache = new Dictionary<string, GameObject>();
        foreach (KeyValuePair<string, KeyValuePair<Vector3, Vector3>> o in t.Objects) {
            // Prefab lookups are cached by name, including null results, so a repeated missing
            // name is looked up only once.
            if (!cache.TryGetValue(o.Key, out GameObject prefab)) cache[o.Key] = prefab = ZNetScene.instance.GetPrefab(o.Key);
            if (prefab == null || prefab.GetComponent<ZNetView>() == null) { missing++; continue; }
            NewZdo(prefab, centre + o.Value.Key, Quaternion.Euler(o.Value.Value));
            placed++;
        }
        if (missing > 0) BelbetraPlugin.Log.LogWarning($"BELBETRA dungeon template: {missing} parts have no prefab in this game version.");
        // Example: 500 objects with 3 missing returns 498.
        return placed + 1; // the parts and the generator itself
    }

    // removes every flagged dungeon piece and the generator, then builds everything again from the template
    internal static string RebuildFromTemplate() {
        if (!ZNet.instance.IsServer()) return "BELBETRA: server / host of the world only.";
        if (!Exists) return "BELBETRA: this castle has no dungeon (belbetra castle dungeon).";
        Template template = LoadTemplate();
        if (template == null) return "BELBETRA: this build has no dungeon template.";
        GameObject generator = ZNetScene.instance.GetPrefab(GeneratorName);
        if (generator == null) return "DG_MorkHalla is missing in this game version.";
        int removed = 0;
        // The selection is materialised before any ZDO is destroyed.
        foreach (ZDO zdo in BelbetraHeartChamber.AllZdos().Where(z => z.GetInt(FlagHash, 0) == 1).ToList()) {
            GameObject asset = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (asset == null) continue;
            // Only Morkhalla pieces and the generator go; other flagged objects, such as altars,
            // stay.
            if (asset.name.StartsWith("Morkhalla_", StringComparison.OrdinalIgnoreCase) || asset.name == GeneratorName) {
                // Ownership is taken before destroying, as in PlaceAltars.
                zdo.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(zdo); removed++;
            }
        }
        int built = BuildFromTemplate(template, generator);
        ZoneSystem.instance.SetGlobalKey(TemplateKey);
        return $"BELBETRA: dungeon from the template - removed {removed} parts, placed {built}. Whoever is in the dungeon: leave and come in again.";
    }

    /// <summary>
    /// Prefix test, so variants of both prefab families count as gates.
    /// </summary>
    private static bool IsGate(string name) => name.StartsWith("Morkhalla_GateDoor", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Morkhalla_WoodBoards", StringComparison.OrdinalIgnoreCase);

    // puts back gate doors and boarded-up openings that are gone, from the template or, without one, from a ghost generation
    internal static string RestoreGates() {
        if (!ZNet.instance.IsServer()) return "BELBETRA: the gates are restored by the server / the host of the world.";
        if (!Exists) return "BELBETRA: this castle has no dungeon (belbetra castle dungeon).";
        GameObject generator = ZNetScene.instance.GetPrefab(GeneratorName);
        // The generator prefab is required even when the template path below will not use it.
        if (generator == null || generator.GetComponent<DungeonGenerator>() == null) throw new InvalidOperationException("DG_MorkHalla is missing in this game version.");
        // Gate pieces that still stand, as prefab hash and position, used to skip pieces that need
        // no restoring.
        var standing = new List<KeyValuePair<int, Vector3>>();
        foreach (ZDO zdo in BelbetraHeartChamber.AllZdos()) {
            if (zdo.GetInt(FlagHash, 0) != 1) continue;
            GameObject asset = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (asset != null && IsGate(asset.name)) standing.Add(new KeyValuePair<int, Vector3>(zdo.GetPrefab(), zdo.GetPosition()));
        }
        Template template = LoadTemplate();
        if (template != null) {
            int stood = 0;
            Vector3 centre = Centre();
            foreach (KeyValuePair<string, KeyValuePair<Vector3, Vector3>> o in template.Objects) {
                if (!IsGate(o.Key)) continue;
                GameObject asset = ZNetScene.instance.GetPrefab(o.Key);
                if (asset == null || asset.GetComponent<ZNetView>() == null) continue;
                Vector3 pos = centre + o.Value.Key;
                int templateHash = o.Key.GetStableHashCode();
                // A template gate counts as standing if a piece of the same prefab lies within
                // 0.75 units.
                if (standing.Any(of => of.Key == templateHash && Vector3.Distance(of.Value, pos) < 0.75f)) continue;
                NewZdo(asset, pos, Quaternion.Euler(o.Value.Value));
                stood++;
            }
            return $"BELBETRA: gates / boarded-up openings restored: {stood} (standing: {standing.Count}).";
        }
        captured.Clear();
        GameObject made = null;
        // The generator is created inside a ghost-init bracket. Setting building makes IsOurs and
        // PlaceRooms treat it as ours, so our fixed rooms are placed and their pieces land in
        // captured.
        ZNetView.StartGhostInit();
        try {
            made = UnityEngine.Object.Instantiate(generator, Centre(), Quaternion.identity);
            building = made.GetComponent<DungeonGenerator>();
            building.Generate(ZoneSystem.SpawnMode.Ghost);
            ZDO own = made.GetComponent<ZNetView>().GetZDO();
            // The generator's own ZDO is dropped so no second generator stays in the world.
            if (own != null) ZDOMan.instance.DestroyZDO(own);
        } finally {
            // The finally block clears building and Capturing, closes the ghost bracket and
            // destroys the instance even if generation throws.
            building = null;
            Capturing = false;
            ZNetView.FinishGhostInit();
            if (made != null) UnityEngine.Object.Destroy(made);
        }
        int restored = 0;
        // Missing gate pieces from the ghost run are flagged so later checks see them; everything
        // else it made is destroyed.
        foreach (var piece in captured) {
            ZDO zdo = piece.Value;
            // only gates that do not stand yet are kept, everything else of the ghost generation goes
            if (IsGate(piece.Key) && !standing.Any(of => of.Key == zdo.GetPrefab() && Vector3.Distance(of.Value, zdo.GetPosition()) < 0.75f)) { zdo.Set(FlagHash, 1, false); restored++; }
            else ZDOMan.instance.DestroyZDO(zdo);
        }
        captured.Clear();
        return $"BELBETRA: gates / boarded-up openings restored: {restored} (standing: {standing.Count}).";
    }

    /// <summary>
    /// Throws with the room name when the game has no room of that prefab name.
    /// </summary>
    private static DungeonDB.RoomData Find(string room) => DungeonDB.GetRooms().FirstOrDefault(r => r.m_prefab.name == room) ?? throw new InvalidOperationException($"Room {room} is missing in this game version.");

    // places our fixed rooms for the generator being built; any other generator runs as usual
    internal static bool PlaceRooms(DungeonGenerator generator, ZoneSystem.SpawnMode mode) {
        // Returns true for any generator other than the one being built, and false once our rooms
        // are placed.
        if (!ReferenceEquals(generator, building) || building == null) return true;
        // PlaceRoom is not public, so it is fetched by its parameter types and called through
        // reflection.
        MethodInfo placeRoom = AccessTools.Method(typeof(DungeonGenerator), "PlaceRoom", new Type[] { typeof(DungeonDB.RoomData), typeof(Vector3), typeof(Quaternion), typeof(RoomConnection), typeof(ZoneSystem.SpawnMode) });
        Vector3 centre = generator.transform.position;
        Capturing = true;
        // Each room is placed at the generator position lowered by its Y offset, with its yaw and
        // no connection. Capturing is reset even if a room is missing and Find throws.
        try { foreach (Placement p in Rooms) placeRoom.Invoke(generator, new object[] { Find(p.Room), centre + Vector3.up * p.Y, Quaternion.Euler(0f, p.Yaw, 0f), null, mode }); } finally { Capturing = false; }
        return false;
    }

    /// <summary>
    /// Adds the view's ZDO, with the prefab name of its object, to captured; views without a ZDO
    /// are ignored.
    /// </summary>
    internal static void Captured(ZNetView view) {
        ZDO zdo = view.GetZDO();
        if (zdo != null) captured.Add(new KeyValuePair<string, ZDO>(Utils.GetPrefabName(view.gameObject), zdo));
    }

    /// <summary>
    /// Example: local (5.84, 1.5, 15.67) with yaw 180 gives the value "5.84:1.50:15.67:180.0",
    /// which BuildGates splits on colons.
    /// </summary>
    private static void SetGate(Vector3 local, float yaw)
        => ZoneSystem.instance.SetGlobalKey(Key + " " + string.Format(Inv, "{0:F2}:{1:F2}:{2:F2}:{3:F1}", local.x, local.y, local.z, yaw));

    // moves the way into the dungeon in front of the player
    internal static string MoveEntrance(Player player) {
        if (!ZNet.instance.IsServer()) return "BELBETRA: server / host of the world only.";
        if (!Exists) return "BELBETRA: this castle has no dungeon (belbetra castle dungeon).";
        // Uses the horizontal facing only, so looking up or down does not tilt the spot.
        Vector3 direction = player.transform.forward;
        direction.y = 0f;
        direction.Normalize();
        Vector3 spot = player.transform.position + direction * 2.5f;
        // The yaw is stored relative to the castle. Example: a player yaw of 300 on a site yaw of
        // 0 gives 480, wrapped to 120.
        SetGate(BelbetraCastle.ToLocal(spot), Mathf.Repeat(player.transform.eulerAngles.y + DefaultGateYaw - BelbetraCastle.SiteYaw, 360f));
        return "BELBETRA: the way into the dungeon now stands in front of you.";
    }

    /// <summary>
    /// Resets every runtime object and counter, so the next Tick builds the gates again, retries
    /// growth and mist, and reapplies the gate and portal states.
    /// </summary>
    internal static void Clear() {
        state = null;
        if (gateIn != null) UnityEngine.Object.Destroy(gateIn);
        if (gateOut != null) UnityEngine.Object.Destroy(gateOut);
        if (portal != null) UnityEngine.Object.Destroy(portal);
        if (gateGrowth != null) UnityEngine.Object.Destroy(gateGrowth);
        if (entranceGrowth != null) UnityEngine.Object.Destroy(entranceGrowth);
        entranceGrowth = null;
        gateGrowth = null;
        portal = gateOut = gateIn = null;
        gateGrowthTries = entranceGrowthTries = 0;
        gateOn = -1;
        BelbetraDungeonDecor.Clear();
        portalShown = -1;
        if (mist != null) UnityEngine.Object.Destroy(mist);
        mist = null;
        mistTries = 0;
        // Releasing with null restores the normal environment if this code had forced one.
        ForceEnvironment(null);
        BelbetraArena.Clear();
    }

    internal static void Tick() {
        string now = null;
        // Reads the gate value and tests that a site exists in one step; now stays null when the
        // key is absent.
        bool built = BelbetraCastle.HasSite && ZoneSystem.instance.GetGlobalKey(Key, out now) && !string.IsNullOrEmpty(now);
        // The stamp joins the site value and the gate value, so moving either the castle or the
        // gate changes it.
        string stamp = built ? BelbetraCastle.SiteValue + "|" + now : null;
        // the gates are rebuilt whenever the castle site or the gate key changes
        if (stamp != state) {
            Clear();
            state = stamp;
            // If the value cannot be parsed, state is still stored, so no new attempt happens
            // until the key changes.
            if (built) BuildGates(now);
        }
        Player player = Player.m_localPlayer;
        bool inside = built && player != null && Inside(player.transform.position);
        // the dungeon's own environment inside, the arena's in the arena
        ForceEnvironment(inside ? Environment : (built && player != null && BelbetraArena.Inside(player.transform.position)) ? BelbetraArena.Environment : null);
        if (built) BelbetraArena.Tick(player);
        // Mist is tried at most five times, at least 5 seconds apart, and only while the player is
        // inside.
        if (inside && mist == null && mistTries < 5 && Time.time >= nextMist) {
            nextMist = Time.time + 5f;
            mistTries++;
            try { mist = Mist(); } catch (Exception e) { BelbetraPlugin.Log.LogWarning("BELBETRA dungeon: no mist (" + e.Message + ")."); }
        }
        if (built) {
            KeepPortal(player);
            BelbetraDungeonDecor.Tick(Centre(), player);
            KeepGates(player);
        }
        // The sweep runs at most every 2 seconds and only while the player is near.
        if (built && player != null && Time.time >= nextSweep && Near(player.transform.position)) {
            nextSweep = Time.time + 2f;
            RemoveVegvisirs();
            Vector3 c = Centre();
            // The box is centred 42.5 below Centre and is 140 tall, so it spans from 112.5 below
            // Centre to 27.5 above, and 35 each way in x and z.
            RemoveInteriorZones(new Bounds(new Vector3(c.x, c.y - 42.5f, c.z), new Vector3(70f, 140f, 70f)));
            RemoveInteriorZones(BelbetraArena.Box);
        }
    }

    /// <summary>
    /// Within 300 horizontally and no more than 200 below Centre; there is no upper limit.
    /// </summary>
    private static bool Near(Vector3 p) {
        Vector3 c = Centre();
        return Mathf.Abs(p.x - c.x) < 300f && Mathf.Abs(p.z - c.z) < 300f && p.y > c.y - 200f;
    }

    // removes other locations' environment zones that overlap our box
    internal static void RemoveInteriorZones(Bounds ours) {
        // Only zones belonging to a Location are removed; zones without a Location parent are left
        // alone.
        foreach (EnvZone zone in UnityEngine.Object.FindObjectsByType<EnvZone>(FindObjectsSortMode.None))
        if (zone != null && zone.GetComponentInParent<Location>() != null) {
            Collider collider = zone.GetComponent<Collider>();
            // Without a collider, the zone's position and world scale serve as its bounds.
            Bounds box = collider != null ? collider.bounds : new Bounds(zone.transform.position, zone.transform.lossyScale);
            if (!box.Intersects(ours)) continue;
            BelbetraPlugin.Log.LogInfo($"BELBETRA dungeon: removed the interior zone '{zone.m_environment}' of {zone.GetComponentInParent<Location>().name} overlapping the dungeon.");
            UnityEngine.Object.Destroy(zone.gameObject);
        }
    }

    // once a second: the castle gate opens only while a working mechanism stands near it; growth around both gates
    private static void KeepGates(Player player) {
        // Runs at most once a second, and only after BuildGates has made both gates.
        if (player == null || gateOut == null || gateIn == null || Time.time < nextGateLook) return;
        nextGateLook = Time.time + 1f;
        Vector3 at = player.transform.position;
        if (Vector3.Distance(at, gateOut.transform.position) < 120f) {
            // The state is refreshed only while the player is within 120 units of the castle gate;
            // a mechanism counts if it is within 80 units of that gate.
            BelbetraMechanism source = BelbetraMechanism.Nearest(gateOut.transform.position, 80f);
            int on = source != null && source.IsWorking ? 1 : 0;
            if (on != gateOn) {
                gateOn = on;
                Teleport teleport = gateOut.GetComponent<Teleport>();
                // When open, the castle gate targets the exit gate; when dormant, its target is
                // cleared and it shows DormantText.
                teleport.m_targetPoint = on == 1 ? gateIn.GetComponent<Teleport>() : null;
                teleport.m_hoverText = on == 1 ? "$location_enter" : DormantText;
                foreach (Transform child in gateOut.transform) {
                    // Covers the vortex quads and the glow light from Darkness; other visuals are
                    // switched through their turn and glow components.
                    if (child.name.StartsWith("vortex") || child.name == "glow") child.gameObject.SetActive(on == 1);
                    BelbetraGateTurn turn = child.GetComponent<BelbetraGateTurn>();
                    if (turn != null) turn.enabled = on == 1;
                    BelbetraGateGlow glow = child.GetComponent<BelbetraGateGlow>();
                    if (glow != null) glow.Lit = on == 1;
                }
            }
            // Growth is attempted within 45 units, at most 15 times over the session.
            if (gateGrowth == null && gateGrowthTries < 15 && Vector3.Distance(at, gateOut.transform.position) < 45f) {
                gateGrowthTries++;
                gateGrowth = GrowAtCastleGate();
            }
        }
        if (entranceGrowth == null && entranceGrowthTries < 15 && Vector3.Distance(at, gateIn.transform.position) < 45f) {
            entranceGrowthTries++;
            GameObject made = BelbetraDungeonDecor.Around("BELBETRA growth entrance", gateIn.transform.position, gateIn.transform.rotation,
                new Vector3(-13f, -0.5f, 1.5f), new Vector3(13f, 9f, 15f),
                new[] { Vector3.back, Vector3.back, Vector3.left, Vector3.right, Vector3.down, Vector3.down, Vector3.up },
                20, 4217, false, 5f, 9f, out int entranceStems, 14f);
            // A thin result is discarded so it can be retried. Example: on the 15th try the count
            // is already 15, so whatever grew is kept.
            if (made != null && entranceStems < 8 && entranceGrowthTries < 15) { UnityEngine.Object.Destroy(made); made = null; }
            entranceGrowth = made;
        }
    }

    // tendrils around the castle gate, plus two hanging runs across the arch
    private static GameObject GrowAtCastleGate() {
        // Offsets are in the gate's local space.
        Transform gate = gateOut.transform;
        GameObject root = BelbetraDungeonDecor.Around("BELBETRA growth castle gate", gate.position, gate.rotation,
            new Vector3(-4.2f, -0.6f, -1.2f), new Vector3(4.2f, 8.5f, 2.6f),
            new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.down, Vector3.down }, 38, 9133, true, 2.6f, 5.5f,
            out int stems, 14f);
        if (root == null) return null;
        // As at the entrance, a result with fewer than 14 stems is dropped and retried, unless
        // this is the last allowed try.
        if (stems < 14 && gateGrowthTries < 15) { UnityEngine.Object.Destroy(root); return null; }
        // Two hanging runs across the arch, as control points in gate-local space.
        Vector3[][] runs = {
            new[] { new Vector3(-3.3f, 3.5f, -2f), new Vector3(-1.4f, 4.4f, -1f), new Vector3(1f, 4.5f, -0.9f), new Vector3(3.4f, 3.3f, -2f) },
            new[] { new Vector3(2.7f, 5.4f, -2f), new Vector3(0.4f, 5.2f, -1.1f), new Vector3(-2.5f, 6.1f, -2f) }
        };
        foreach (Vector3[] run in runs) {
            var points = new List<Vector3>();
            // Each segment is cut into 8 steps that sag downward by 0.35 times sin(pi k/8), with
            // the deepest sag of 0.35 at k 4. A run of 4 points yields 3 times 8 steps plus the
            // last point, so 25 points.
            for (int i = 0; i < run.Length - 1; i++) for (int k = 0; k < 8; k++) points.Add(gate.TransformPoint(Vector3.Lerp(run[i], run[i + 1], k / 8f) + Vector3.down * 0.35f * Mathf.Sin(Mathf.PI * k / 8f)));
            points.Add(gate.TransformPoint(run[run.Length - 1]));
            GameObject tendril = BelbetraTendril.Build(points, 0.1f, false, 0.42f, 0f);
            // Tendrils are parented to the growth root so Clear removes them with it.
            if (tendril != null) tendril.transform.SetParent(root.transform, true);
        }
        return root;
    }

    private static void RemoveVegvisirs() {
        // Any Vegvisir inside the dungeon box is destroyed on every sweep.
        foreach (Vegvisir sign in UnityEngine.Object.FindObjectsByType<Vegvisir>(FindObjectsSortMode.None))
        if (sign != null && Inside(sign.transform.position)) UnityEngine.Object.Destroy(sign.gameObject);
    }

    // the way out at the bottom appears once the colossus is awake
    private static void KeepPortal(Player player) {
        // Rebuilds only when the awake key differs from the last seen state.
        int awake = ZoneSystem.instance.GetGlobalKey("belbetra_colossus_awake") ? 1 : 0;
        if (awake == portalShown) return;
        // Effects play only on a change from 0 to 1 in this session. After Clear, portalShown is
        // -1, so a portal that already exists reappears quietly.
        bool show = portalShown == 0 && awake == 1; // effects only when it wakes now, not on loading
        portalShown = awake;
        if (portal != null) UnityEngine.Object.Destroy(portal);
        portal = null;
        if (awake == 0) return;
        Vector3 point = Centre() + PortalInDungeon;
        // Snaps to the floor only if the found floor lies within 1.5 units of the planned height.
        if (ZoneSystem.instance.FindFloor(point + Vector3.up * 1.5f, out float ground) && Mathf.Abs(ground - point.y) < 1.5f) point.y = ground;
        portal = BelbetraPortal.Make(point, Quaternion.Euler(0f, -90f, 0f), true);
        // Effects are limited to a player within 150 units of the portal.
        if (show && player != null && Vector3.Distance(player.transform.position, point) < 150f) {
            BelbetraHeartChamber.Fx("vfx_spawn", point + Vector3.up * 1.4f, false, 1.5f);
            BelbetraHeartChamber.Fx("sfx_spawn", point + Vector3.up * 1.4f, false, 1f);
            BelbetraHeartChamber.Fx("sfx_eikthyr_spawn", point + Vector3.up * 1.4f, false, 1f);
        }
    }

    // a red haze on each of the 12 levels, three banks per level, each with a faint light
    private static GameObject Mist() {
        // Without a mist template there is no mist; Tick then keeps retrying within its five
        // tries.
        ParticleSystem source = BelbetraArena.MistTemplate(null);
        if (source == null) return null;
        GameObject root = new GameObject("BELBETRA dungeon mist");
        root.transform.position = Centre();
        // The fixed seed gives the same layout every time the mist is built.
        System.Random random = new System.Random(70411);
        Color tint = new Color(0.85f, 0.05f, 0.04f, 0.16f);
        for (int level = 0; level < 12; level++)
        for (int bank = 0; bank < 3; bank++) {
            // Example: level 0 sits at 6.3 above Centre and level 11 at 103.7 below; x and z fall
            // between -24 and 24.
            Vector3 bankPosition = new Vector3(-24f + (float)random.NextDouble() * 48f, 5.5f - level * 10f + 0.8f, -24f + (float)random.NextDouble() * 48f);
            BelbetraArena.MistBank(source, root.transform, bankPosition, 3f + (float)random.NextDouble() * 2.5f, tint, 1.1f);
            Light light = new GameObject("haze light").AddComponent<Light>();
            light.transform.SetParent(root.transform, false);
            light.transform.localPosition = bankPosition + Vector3.up * 1.2f;
            light.type = LightType.Point;
            light.color = new Color(1f, 0.1f, 0.06f);
            light.range = 9f;
            light.intensity = 1.6f;
            light.shadows = LightShadows.None;
        }
        BelbetraPlugin.Log.LogInfo("BELBETRA dungeon: red haze on 12 levels.");
        return root;
    }

    /// <summary>
    /// Box of 34 each way horizontally, from 135 below Centre to 25 above.
    /// </summary>
    internal static bool Inside(Vector3 p) {
        Vector3 c = Centre();
        return Mathf.Abs(p.x - c.x) < 34f && Mathf.Abs(p.z - c.z) < 34f && p.y > c.y - 135f && p.y < c.y + 25f;
    }

    // forces a known environment, or releases the force with null
    private static void ForceEnvironment(string environment) {
        if (EnvMan.instance == null) { envForced = null; return; }
        // An environment name the EnvMan does not know is treated as a release.
        if (environment != null && !EnvMan.instance.m_environments.Any(e => e.m_name == environment)) environment = null;
        // SetForceEnvironment is only called when the wanted value changes, and an empty string
        // releases the force.
        if (environment == envForced) return;
        envForced = environment;
        EnvMan.instance.SetForceEnvironment(environment ?? "");
    }

    internal static string ForcedEnvironment => envForced;

    /// <summary>
    /// A point 3.5 units along -x and 0.4 up from the unsnapped portal position.
    /// </summary>
    internal static Vector3 PortalReturn => Centre() + PortalInDungeon + new Vector3(-3.5f, 0.4f, 0f);

    // builds the castle gate and the dungeon exit from the gate key "x:y:z:yaw"
    private static void BuildGates(string value) {
        string[] parts = value.Split(':');
        // Needs exactly four invariant-culture numbers; anything else is logged and no gates are
        // built.
        if (parts.Length != 4 || !float.TryParse(parts[0], NumberStyles.Float, Inv, out float lx) || !float.TryParse(parts[1], NumberStyles.Float, Inv, out float ly)
            || !float.TryParse(parts[2], NumberStyles.Float, Inv, out float lz) || !float.TryParse(parts[3], NumberStyles.Float, Inv, out float yaw)) {
            BelbetraPlugin.Log.LogError($"BELBETRA dungeon: unreadable global key '{value}'.");
            return;
        }
        Quaternion rotation = Quaternion.Euler(0f, BelbetraCastle.SiteYaw + yaw, 0f);
        // The castle gate is placed from castle-local to world coordinates, then 1 unit up and 2.1
        // forward along its own rotation.
        gateOut = MakeGate("BELBETRA dungeon gate", BelbetraCastle.ToWorld(new Vector3(lx, ly, lz)) + Vector3.up + rotation * Vector3.forward * GateOutOffset, rotation, 2.6f, 3.4f, 1f, "$location_enter", DisplayName, true);
        // The exit's trigger is 8 by 10 and faces yaw 180 at a fixed spot; it has no thorn frame.
        gateIn = MakeGate("BELBETRA dungeon exit", Centre() + EntranceInRoom, Quaternion.Euler(0f, DefaultGateYaw, 0f), 8f, 10f, 1.55f, "$location_exit", "", false);
        // The castle gate starts dormant; KeepGates opens it once gateOn is evaluated.
        gateOut.GetComponent<Teleport>().m_targetPoint = null; // dormant until the mechanism runs
        gateOut.GetComponent<Teleport>().m_hoverText = DormantText;
        // a solid wall behind the exit
        GameObject wall = new GameObject("wall");
        wall.transform.SetParent(gateIn.transform, false);
        wall.transform.localPosition = new Vector3(0f, 16f, -3.2f);
        int solid = LayerMask.NameToLayer("static_solid");
        if (solid >= 0) wall.layer = solid;
        wall.AddComponent<BoxCollider>().size = new Vector3(70f, 70f, 1.5f);
        Material backing = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Standard")) { color = new Color(0.02f, 0.005f, 0.01f, 1f) };
        // Its height of 3.45 equals the exit trigger's middle: 10 halved minus 1.55.
        Block(gateIn.transform, "backing", new Vector3(0f, 3.45f, -2.6f), new Vector3(11f, 13f, 0.4f), backing);
        // The exit always leads to the castle gate, whether or not the castle gate is open.
        gateIn.GetComponent<Teleport>().m_targetPoint = gateOut.GetComponent<Teleport>();
    }

    // a teleport trigger with either a thorn frame or a dark vortex
    private static GameObject MakeGate(string name, Vector3 position, Quaternion rotation, float width, float height, float aboveFloor, string hover, string enterText, bool frame) {
        GameObject root = new GameObject(name);
        root.transform.SetPositionAndRotation(position, rotation);
        // Example: height 3.4 with aboveFloor 1 puts the trigger centre at 0.7 above the root.
        float middle = height * 0.5f - aboveFloor;
        BoxCollider trigger = root.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.size = new Vector3(width, height, 0.8f);
        trigger.center = new Vector3(0f, middle, -0.9f);
        Teleport teleport = root.AddComponent<Teleport>();
        teleport.m_hoverText = hover;
        teleport.m_enterText = enterText;
        // A gate without a frame always gets the darkness; a framed gate falls back to it when the
        // thorn gate cannot be made.
        if (!frame || BelbetraThornGate.Make(root.transform, new Vector3(0f, -aboveFloor, -1.2f), 3.2f) == null) Darkness(root.transform, width, height, middle);
        return root;
    }

    private static Texture coreTexture, ringTexture, outerTexture;

    private static void Darkness(Transform parent, float width, float height, float middle) {
        // Textures are cached in static fields and reloaded only while they are null.
        if (coreTexture == null) coreTexture = BelbetraAltars.LoadTexture("gate_core.png");
        if (ringTexture == null) ringTexture = BelbetraAltars.LoadTexture("gate_ring.png");
        if (outerTexture == null) outerTexture = BelbetraAltars.LoadTexture("gate_outer.png");
        Shader shader = Shader.Find("Sprites/Default");
        // Example: the exit's height of 10 gives quads 14.5 units across.
        float diameter = Mathf.Max(width, height) * 1.45f;
        // The four layers sit at slightly different depths and turn at different speeds and
        // directions.
        Turn(Quad(parent, "vortex", new Vector3(0f, middle, -1.5f), new Vector2(diameter, diameter),
            new Material(shader) { mainTexture = coreTexture }, null), -24f);
        Turn(Quad(parent, "vortex inner", new Vector3(0f, middle, -1.45f), new Vector2(diameter * 0.6f, diameter * 0.6f),
            new Material(shader) { mainTexture = coreTexture, color = new Color(1f, 1f, 1f, 0.7f) }, null), 41f);
        Turn(Quad(parent, "ring", new Vector3(0f, middle, -1.4f), new Vector2(diameter, diameter),
            new Material(shader) { mainTexture = ringTexture }, null), 8f);
        Turn(Quad(parent, "outer", new Vector3(0f, middle, -1.3f), new Vector2(diameter, diameter),
            new Material(shader) { mainTexture = outerTexture }, null), -3.5f);
        Light light = new GameObject("glow").AddComponent<Light>();
        light.transform.SetParent(parent, false);
        light.transform.localPosition = new Vector3(0f, middle, -0.6f);
        light.type = LightType.Point;
        light.color = new Color(1f, 0.15f, 0.12f);
        light.range = Mathf.Max(width, height) * 1.1f;
        light.intensity = 1.2f;
        light.shadows = LightShadows.None;
    }

    // the gate's frame without the vortex, dimmed
    internal static GameObject DeadFrame(Transform parent, float size, float middle) {
        // Shares the texture cache with Darkness.
        if (ringTexture == null) ringTexture = BelbetraAltars.LoadTexture("gate_ring.png");
        if (outerTexture == null) outerTexture = BelbetraAltars.LoadTexture("gate_outer.png");
        Shader shader = Shader.Find("Sprites/Default");
        GameObject frame = new GameObject("dead frame");
        frame.transform.SetParent(parent, false);
        // The frame is tinted dark, gets no turning and no light.
        Color dim = new Color(0.22f, 0.2f, 0.2f, 1f);
        Quad(frame.transform, "ring", new Vector3(0f, middle, 0f), new Vector2(size, size),
            new Material(shader) { mainTexture = ringTexture, color = dim }, null);
        Quad(frame.transform, "outer", new Vector3(0f, middle, 0.05f), new Vector2(size, size),
            new Material(shader) { mainTexture = outerTexture, color = dim }, null);
        return frame;
    }

    private static void Turn(GameObject quad, float speed) {
        quad.AddComponent<BelbetraGateTurn>().Speed = speed;
    }

    /// <summary>
    /// The collider is removed, and each quad is turned by DefaultGateYaw within its parent. A
    /// non-null texture replaces the material's own.
    /// </summary>
    private static GameObject Quad(Transform parent, string name, Vector3 position, Vector2 size, Material material, Texture texture) {
        GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = name;
        UnityEngine.Object.Destroy(quad.GetComponent<Collider>());
        quad.transform.SetParent(parent, false);
        quad.transform.localPosition = position;
        quad.transform.localRotation = Quaternion.Euler(0f, DefaultGateYaw, 0f);
        quad.transform.localScale = new Vector3(size.x, size.y, 1f);
        if (texture != null) material.mainTexture = texture;
        quad.GetComponent<Renderer>().sharedMaterial = material;
        return quad;
    }

    /// <summary>
    /// Unlike Quad, the cube keeps its collider and takes the static_solid layer when that layer
    /// exists.
    /// </summary>
    private static void Block(Transform parent, string name, Vector3 position, Vector3 size, Material material) {
        GameObject block = GameObject.CreatePrimitive(PrimitiveType.Cube);
        block.name = name;
        block.transform.SetParent(parent, false);
        block.transform.localPosition = position;
        block.transform.localScale = size;
        block.GetComponent<Renderer>().sharedMaterial = material;
        int solid = LayerMask.NameToLayer("static_solid");
        if (solid >= 0) block.layer = solid;
    }
}
