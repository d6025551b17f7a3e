// Stand-in for the game's prefab index and object spawner (ZNetScene); own code, written from the plug-in's callers.
// Every frame it makes an object for each ZDO near the local player that has none, and removes objects whose ZDO is gone or far.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public float m_activeRadius = 160f;     // XZ distance from the local player for ordinary ZDOs
    public float m_distantRadius = 600f;    // for ZDOs flagged Distant
    public float m_removeMargin = 40f;

    private readonly Dictionary<ZNetView, Vector3> m_lastPos = new Dictionary<ZNetView, Vector3>();
    private readonly HashSet<int> m_missing = new HashSet<int>();
    private readonly List<ZDO> m_tmp = new List<ZDO>();
    private int m_missingAt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values)) if (view != null) Object.DestroyImmediate(view.gameObject);
        m_instances.Clear();
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => name == null ? null : GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public int GetPrefabHash(GameObject go) => Utils.GetPrefabName(go).GetStableHashCode();
    public List<string> GetPrefabNames() { var names = new List<string>(); foreach (GameObject p in m_namedPrefabs.Values) names.Add(p.name); return names; }
    /// <summary>
    /// Always true in this stub, while the game's scene reports an area as not ready while the
    /// zones around the point are still loading.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null);
        return view != null ? view.gameObject : null;
    }

    public void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; m_lastPos[view] = view.transform.position; }
    public void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && current == view) m_instances.Remove(zdo);
        m_lastPos.Remove(view);
    }

    // Destroys the object and, when this peer owns it, its ZDO.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            RemoveInstance(zdo, view);
            view.ResetZDO();
            if (zdo.IsOwner() && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    public void Update()
    {
        if (ZDOMan.instance == null) return;
        SyncPositions();
        Player player = Player.m_localPlayer;
        if (player == null) { RemoveGone(null); return; }
        Vector3 at = player.transform.position;
        RemoveGone(at);
        if (m_missingAt != m_namedPrefabs.Count) { m_missing.Clear(); m_missingAt = m_namedPrefabs.Count; }
        m_tmp.Clear();
        // All missing ZDOs within a plain XZ radius are created in the same frame here. The game's
        // scene picks ZDOs by zone sectors around the player and spreads their creation over
        // several frames.
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            if (!m_instances.ContainsKey(zdo) && !m_missing.Contains(zdo.GetPrefab()) && InRange(zdo, at, 0f)) m_tmp.Add(zdo);
        foreach (ZDO zdo in m_tmp) CreateObject(zdo);
    }

    private bool InRange(ZDO zdo, Vector3 at, float margin)
    {
        Vector3 p = zdo.GetPosition();
        float dx = p.x - at.x, dz = p.z - at.z, r = (zdo.Distant ? m_distantRadius : m_activeRadius) + margin;
        return dx * dx + dz * dz <= r * r;
    }

    // Objects moved by their owner carry their ZDO with them.
    private void SyncPositions()
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            ZNetView view = pair.Value;
            if (view == null || !pair.Key.IsOwner()) continue;
            Vector3 pos = view.transform.position;
            if (m_lastPos.TryGetValue(view, out Vector3 last) && last == pos) continue;
            m_lastPos[view] = pos;
            pair.Key.SetPosition(pos);
            pair.Key.SetRotation(view.transform.rotation);
        }
    }

    private void RemoveGone(Vector3? at)
    {
        List<ZDO> gone = null;
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            bool dead = pair.Value == null || !pair.Key.IsValid();
            bool far = !dead && at.HasValue && (Player.m_localPlayer == null || pair.Value.gameObject != Player.m_localPlayer.gameObject) && !InRange(pair.Key, at.Value, m_removeMargin);
            if (dead || far) (gone ??= new List<ZDO>()).Add(pair.Key);
        }
        if (gone == null) return;
        foreach (ZDO zdo in gone)
        {
            ZNetView view = m_instances[zdo];
            m_instances.Remove(zdo);
            if (view == null) continue;
            m_lastPos.Remove(view);
            view.ResetZDO();
            Object.Destroy(view.gameObject);
        }
    }

    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null || prefab.GetComponent<ZNetView>() == null)
        {
            if (m_missing.Add(zdo.GetPrefab())) Debug.LogWarning("ZNetScene: no networked prefab for hash " + zdo.GetPrefab() + (prefab != null ? " (" + prefab.name + ")" : ""));
            return null;
        }
        if (!zdo.HasOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
        ZNetView.m_initZDO = zdo;
        GameObject go;
        try
        {
            go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            if (!go.activeSelf) go.SetActive(true);
        }
        finally { ZNetView.m_initZDO = null; }
        return go;
    }
}
