// Stand-in for the game's terrain patch (Heightmap) and its biome flags; own code, written from the plug-in's callers.
// Each patch samples the world height on a vertex grid, then ApplyModifiers (which the plug-in patches) may reshape it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public static Color m_paintMaskDirt = new Color(1f, 0f, 0f, 1f);

    public int m_width = 32;                // cells per side; the grid has m_width + 1 vertices per side
    public float m_scale = 2f;              // metres per cell
    public bool m_isDistantLod;
    public List<float> m_heights = new List<float>();   // relative to transform.position.y, index z * (m_width + 1) + x
    public Texture2D m_paintMask;

    public bool IsDistantLod => m_isDistantLod;

    public void Awake()
    {
        s_heightmaps.Add(this);
        Generate();
    }

    public void OnDestroy() => s_heightmaps.Remove(this);

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;
    public static void ClearAll() => s_heightmaps.Clear();

    public void Generate()
    {
        int v = m_width + 1;
        Vector3 c = transform.position;
        float half = m_width * m_scale * 0.5f;
        m_heights.Clear();
        WorldGenerator wg = WorldGenerator.instance;
        for (int iz = 0; iz < v; iz++)
            for (int ix = 0; ix < v; ix++)
                m_heights.Add((wg != null ? wg.GetHeight(c.x - half + ix * m_scale, c.z - half + iz * m_scale) : 0f) - c.y);
        if (m_paintMask == null || m_paintMask.width != v) m_paintMask = new Texture2D(v, v);
        ApplyModifiers();
    }

    // Terrain modifiers of the world (none in the stand-in); the plug-in's prefix shapes its castle site here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyModifiers() { }

    public void Poke(bool delayed, bool rebuild) => Generate();

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        return point.x + radius >= c.x - half && point.x - radius <= c.x + half && point.z + radius >= c.z - half && point.z - radius <= c.z + half;
    }

    // Bilinear height of the grid at a world point inside this patch.
    public float GetWorldHeight(float wx, float wz)
    {
        int v = m_width + 1;
        Vector3 c = transform.position;
        float half = m_width * m_scale * 0.5f;
        float fx = Mathf.Clamp((wx - (c.x - half)) / m_scale, 0f, m_width), fz = Mathf.Clamp((wz - (c.z - half)) / m_scale, 0f, m_width);
        int x0 = Mathf.Min((int)fx, m_width - 1), z0 = Mathf.Min((int)fz, m_width - 1);
        float tx = fx - x0, tz = fz - z0;
        float a = Mathf.Lerp(m_heights[z0 * v + x0], m_heights[z0 * v + x0 + 1], tx);
        float b = Mathf.Lerp(m_heights[(z0 + 1) * v + x0], m_heights[(z0 + 1) * v + x0 + 1], tx);
        return Mathf.Lerp(a, b, tz) + c.y;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        if (ZoneSystem.instance != null) return ZoneSystem.instance.GetHeightmap(ZoneSystem.GetZone(point));
        foreach (Heightmap hm in s_heightmaps) if (hm != null && hm.IsPointInside(point)) return hm;
        return null;
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap hm = FindHeightmap(worldPos);
        height = hm != null ? hm.GetWorldHeight(worldPos.x, worldPos.z) : 0f;
        return hm != null;
    }

    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
}
