// Stand-in only: starts and stops a world the way the game's scene does, for the host and the tests.
using System.Collections.Generic;
using UnityEngine;

public static class GameBoot
{
    public const int WorldSeed = 20240601;
    public static bool Booted;
    public static Vector3 SpawnPoint;
    private static readonly HashSet<GameObject> s_before = new HashSet<GameObject>();
    private static readonly List<GameObject> s_objects = new List<GameObject>();

    private static T Make<T>(string name, bool active = true) where T : Component
    {
        var go = new GameObject(name);
        if (!active) go.SetActive(false);
        s_objects.Add(go);
        return go.AddComponent<T>();
    }

    public static void Boot()
    {
        if (Booted) Shutdown();
        GameOutput.Clear();
        s_before.Clear();
        foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>()) if (go != null && go.transform.parent == null) s_before.Add(go);

        WorldGenerator.Initialize(WorldSeed);
        // The placeholder clips carry no events: an attack state raises the game's attack trigger event half way through it.
        Animator.stateEvent = a => a.gameObject.SendMessage("OnAttackTrigger", SendMessageOptions.DontRequireReceiver);
        Make<EnvMan>("_EnvMan");
        Make<DungeonDB>("_DungeonDB");
        ZNetScene scene = Make<ZNetScene>("_NetScene", false);
        ObjectDB db = Make<ObjectDB>("_ObjectDB", false);
        GameContent.Build(scene, db);

        Make<ZNet>("_ZNet");                    // makes ZDOMan and ZRoutedRpc
        db.gameObject.SetActive(true);          // ObjectDB.Awake first: the plug-in's scene registration adds to ObjectDB.instance
        scene.gameObject.SetActive(true);       // ZNetScene.Awake indexes the prefabs; the plug-in registers its own
        ZoneSystem zones = Make<ZoneSystem>("_ZoneSystem");
        zones.GenerateLocationsIfNeeded();
        Make<Game>("_Game");
        Make<MessageHud>("_MessageHud");
        Make<Chat>("_Chat");
        Make<Minimap>("_Minimap");
        Make<Console>("_Console");
        Make<TextViewer>("_TextViewer");
        Make<TextInput>("_TextInput");
        Make<MusicMan>("_MusicMan");
        Make<GameCamera>("_GameCamera");
        Make<Pathfinding>("_Pathfinding");
        Make<RandEventSystem>("_RandEventSystem");
        Make<EnemyHud>("_EnemyHud");
        Make<DamageText>("_DamageText");

        SpawnPoint = zones.m_spawnPoint;
        zones.UpdateTerrain(SpawnPoint);
        GameObject temple = new GameObject("StartTemple");
        temple.transform.position = SpawnPoint;
        temple.AddComponent<Location>().m_noBuild = false;
        s_objects.Add(temple);

        Vector3 at = new Vector3(SpawnPoint.x, zones.GetGroundHeight(SpawnPoint) + 0.1f, SpawnPoint.z + 3f);
        GameObject prefab = scene.GetPrefab("Player");
        GameObject playerObject;
        if (prefab != null)
        {
            playerObject = Object.Instantiate(prefab, at, Quaternion.identity);
            if (!playerObject.activeSelf) playerObject.SetActive(true);
        }
        else
        {
            playerObject = new GameObject("Player");
            playerObject.transform.position = at;
            playerObject.AddComponent<Player>();
        }
        Player.m_localPlayer = playerObject.GetComponent<Player>();
        Make<InventoryGui>("_InventoryGui");
        Booted = true;
    }

    // Destroys every object made since Boot (ZNetScene.OnDestroy runs first) and resets the statics, so Boot can run again.
    public static void Shutdown()
    {
        if (ZNetScene.instance != null) Object.DestroyImmediate(ZNetScene.instance.gameObject);
        var roots = new List<GameObject>();
        foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            if (go != null && go.transform.parent == null && !s_before.Contains(go)) roots.Add(go);
        foreach (GameObject go in s_objects) if (go != null && !roots.Contains(go)) roots.Add(go);
        foreach (GameObject go in roots) if (go != null) Object.DestroyImmediate(go);
        s_objects.Clear();
        s_before.Clear();

        Player.m_localPlayer = null;
        ZNet.instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        WorldGenerator.Deinitialize();
        Heightmap.ClearAll();
        ZNetView.m_initZDO = null;
        ZNetView.m_ghostInit = false;
        ZNetView.m_forceDisableInit = false;
        SpawnSystem.m_nospawn = false;
        Game.m_worldLevel = 0;
        Booted = false;
    }

    // Runs a typed console line and returns the lines it added.
    public static List<string> RunConsole(string line)
    {
        Console console = Console.instance;
        if (console == null) return new List<string>();
        int start = console.m_chatBuffer.Count;
        console.TryRunCommand(line);
        return console.m_chatBuffer.GetRange(start, console.m_chatBuffer.Count - start);
    }
}
