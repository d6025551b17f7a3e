// Stand-in for the game's zone system (terrain around the player, locations, global keys, ground queries); own code, written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GlobalKeys { NoPortals, NoBossPortals, activeBosses }

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName;
        public float m_exteriorRadius = 20f;
        public float m_interiorRadius;
        public bool m_iconAlways;
        public bool m_iconPlaced = true;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public class ClearArea
    {
        public Vector3 m_center;
        public float m_radius;
    }

    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;

    public float m_zoneSize = c_ZoneSize;
    public float m_waterLevel = 30f;
    public int m_activeArea = 2;            // heightmaps for the zones within this many zones of the player
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    public HashSet<Vector2i> m_generatedZones = new HashSet<Vector2i>();
    public Dictionary<Vector2i, Heightmap> m_zones = new Dictionary<Vector2i, Heightmap>();
    public bool m_locationsGenerated;
    // Global keys: lowercase name -> the whole "name value" string.
    public Dictionary<string, string> m_globalKeys = new Dictionary<string, string>();
    public GameObject m_terrain;
    public Vector3 m_spawnPoint;

    public bool LocationsGenerated => m_locationsGenerated;

    public void Awake()
    {
        instance = this;
        m_terrain = new GameObject("Terrain");
        m_terrain.layer = LayerMask.NameToLayer("terrain");
        m_terrain.transform.SetParent(transform, false);
        m_terrain.AddComponent<TerrainCollider>().Height = (x, z) => GetGroundHeight(new Vector3(x, 0f, z));
    }

    public void OnDestroy()
    {
        foreach (Heightmap hm in m_zones.Values) if (hm != null) DestroyImmediate(hm.gameObject);
        m_zones.Clear();
        if (instance == this) instance = null;
    }

    public void Update()
    {
        if (Player.m_localPlayer != null) UpdateTerrain(Player.m_localPlayer.transform.position);
    }

    // --- zones and terrain ---------------------------------------------------------------

    public static Vector2i GetZone(Vector3 point)
        => new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    public static Vector3 GetZonePos(Vector2i zone) => new Vector3(zone.x * c_ZoneSize, 0f, zone.y * c_ZoneSize);

    public Heightmap GetHeightmap(Vector2i zone) => m_zones.TryGetValue(zone, out Heightmap hm) && hm != null ? hm : null;
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2i zone) => GetHeightmap(zone) != null;

    // Makes the heightmaps of the zones around a point and drops the far ones.
    public void UpdateTerrain(Vector3 around)
    {
        Vector2i centre = GetZone(around);
        for (int dz = -m_activeArea; dz <= m_activeArea; dz++)
            for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
            {
                var zone = new Vector2i(centre.x + dx, centre.y + dz);
                if (GetHeightmap(zone) != null) continue;
                var go = new GameObject("Heightmap " + zone.x + "," + zone.y);
                go.transform.SetParent(transform, false);
                go.transform.position = GetZonePos(zone);
                // Only a bare heightmap is made for each zone here. The game's zone system also
                // places the zone's vegetation and locations when it spawns a zone.
                m_zones[zone] = go.AddComponent<Heightmap>();   // 32 cells of 2 m: one zone
                m_generatedZones.Add(zone);
            }
        List<Vector2i> far = null;
        foreach (Vector2i zone in m_zones.Keys)
            if (Mathf.Abs(zone.x - centre.x) > m_activeArea + 1 || Mathf.Abs(zone.y - centre.y) > m_activeArea + 1) (far ??= new List<Vector2i>()).Add(zone);
        if (far == null) return;
        foreach (Vector2i zone in far) { if (m_zones[zone] != null) Destroy(m_zones[zone].gameObject); m_zones.Remove(zone); }
    }

    // --- ground queries ------------------------------------------------------------------

    private static int SolidMask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

    // The terrain: the loaded heightmap (with the plug-in's shaping) or the world generator.
    public float GetGroundHeight(Vector3 p)
    {
        if (Heightmap.GetHeight(p, out float h)) return h;
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
    }

    /// <summary>
    /// Always true here, falling back to the world generator's height or to 0. The game's version
    /// raycasts against the terrain and returns false when the ray hits nothing.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }

    // The highest solid surface below maxUp metres above p: pieces and colliders, else the terrain.
    public bool GetSolidHeight(Vector3 p, out float height, float maxUp = 10f)
        => GetSolidHeight(p, maxUp, out height, out _, out _);

    public bool GetSolidHeight(Vector3 p, out float height, out Vector3 normal, out GameObject go)
        => GetSolidHeight(p, 10f, out height, out normal, out go);

    /// <summary>
    /// Always true here: when no collider is hit, it falls back to the terrain height and an up
    /// normal. The game's version returns false when the ray misses.
    /// </summary>
    private bool GetSolidHeight(Vector3 p, float maxUp, out float height, out Vector3 normal, out GameObject go)
    {
        float ground = GetGroundHeight(p);
        if (Physics.Raycast(new Vector3(p.x, Mathf.Max(p.y + maxUp, ground + 1f), p.z), Vector3.down, out RaycastHit hit, 10000f, SolidMask))
        {
            height = hit.point.y;
            normal = hit.normal;
            go = hit.collider != null ? hit.collider.gameObject : null;
            return true;
        }
        height = ground;
        normal = Vector3.up;
        go = null;
        return true;
    }

    // The first floor straight below p (a piece, a collider or the terrain).
    public bool FindFloor(Vector3 p, out float height)
    {
        if (Physics.Raycast(p + Vector3.up * 0.01f, Vector3.down, out RaycastHit hit, 10000f, SolidMask))
        {
            height = hit.point.y;
            return true;
        }
        height = 0f;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InsideClearArea(List<ClearArea> areas, Vector3 point)
    {
        if (areas != null) foreach (ClearArea a in areas) if (Utils.DistanceXZ(a.m_center, point) < a.m_radius) return true;
        return false;
    }

    // --- locations -----------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateLocationsIfNeeded()
    {
        // Only one start temple at the origin is registered here. The game generates and places
        // the whole set of locations across the world.
        if (m_locationsGenerated) return;
        ZoneLocation temple = m_locations.Find(l => l.m_prefabName == "StartTemple");
        if (temple == null) m_locations.Add(temple = new ZoneLocation { m_prefabName = "StartTemple", m_exteriorRadius = 20f, m_interiorRadius = 20f, m_iconAlways = true });
        m_spawnPoint = new Vector3(0f, 0f, 0f);
        m_spawnPoint.y = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(0f, 0f) : 0f;
        RegisterLocation(temple, m_spawnPoint);
        m_locationsGenerated = true;
    }

    public void RegisterLocation(ZoneLocation location, Vector3 pos)
        => m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = true };

    public List<LocationInstance> GetLocationList() => new List<LocationInstance>(m_locationInstances.Values);

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        float best = float.MaxValue;
        foreach (LocationInstance li in m_locationInstances.Values)
        {
            float d = Vector3.Distance(li.m_position, point);
            if (li.m_location.m_prefabName == name && d < best) { best = d; closest = li; }
        }
        return best < float.MaxValue;
    }

    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        foreach (LocationInstance li in m_locationInstances.Values)
            if (li.m_location.m_iconAlways || (li.m_location.m_iconPlaced && li.m_placed)) icons[li.m_position] = li.m_location.m_prefabName;
    }

    // --- global keys ("name value") ------------------------------------------------------

    private static string KeyName(string key)
    {
        key = key.Trim();
        int space = key.IndexOf(' ');
        return (space < 0 ? key : key.Substring(0, space)).ToLowerInvariant();
    }

    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys.Values);
    public bool GetGlobalKey(string name) => m_globalKeys.ContainsKey(KeyName(name));

    public bool GetGlobalKey(string name, out string value)
    {
        value = "";
        if (!m_globalKeys.TryGetValue(KeyName(name), out string key)) return false;
        int space = key.IndexOf(' ');
        value = space < 0 ? "" : key.Substring(space + 1);
        return true;
    }

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());

    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        value = 0f;
        if (!GetGlobalKey(key.ToString(), out string s)) return false;
        float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        return true;
    }

    public void SetGlobalKey(string name)
    {
        string key = name.Trim();
        m_globalKeys[KeyName(key)] = key;
    }

    public void SetGlobalKey(GlobalKeys key, float value) => SetGlobalKey(key + " " + value.ToString(CultureInfo.InvariantCulture));
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(KeyName(name));
    public void RemoveGlobalKey(GlobalKeys key) => RemoveGlobalKey(key.ToString());
    public void ResetGlobalKeys() => m_globalKeys.Clear();
}

// Stand-in for the game's location component (the place a location prefab stands).
public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();
    public float m_exteriorRadius = 20f;
    public float m_interiorRadius = 20f;
    public bool m_noBuild = true;
    public bool m_hasInterior;

    public void Awake() => s_allLocations.Add(this);
    public void OnDestroy() => s_allLocations.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location l in s_allLocations)
            if (l != null && l.m_noBuild && Utils.DistanceXZ(l.transform.position, point) < l.m_exteriorRadius) return true;
        return false;
    }
}
