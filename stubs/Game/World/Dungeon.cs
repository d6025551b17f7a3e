// Stand-in for the game's dungeon generator, its room database and room parts; own code, written from the plug-in's callers.
// Generate places rooms (GenerateRooms, which the plug-in may take over through PlaceRoom) and saves them in the generator's
// ZDO as: int count, then per room int hash (of the room prefab's name), position (3 floats), Euler angles (3 floats).
// A generator object made for a ZDO that holds rooms rebuilds them from that data.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Room : MonoBehaviour
{
}

public class RoomConnection : MonoBehaviour
{
    public string m_type = "";
    public bool m_entrance;
}

public class DungeonDB : MonoBehaviour
{
    public class RoomData
    {
        public GameObject m_prefab;
        public Room RoomInPrefab => m_prefab != null ? m_prefab.GetComponent<Room>() : null;
        public int Hash => m_prefab.name.GetStableHashCode();
    }

    public static DungeonDB instance;
    public List<RoomData> m_rooms = new List<RoomData>();

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public static List<RoomData> GetRooms() => instance != null ? instance.m_rooms : new List<RoomData>();
    public RoomData GetRoom(int hash) => m_rooms.Find(r => r.m_prefab != null && r.Hash == hash);
}

public class DungeonGenerator : MonoBehaviour
{
    public struct PlacedRoom
    {
        public int m_hash;
        public Vector3 m_pos;
        public Quaternion m_rot;
    }

    public int m_maxRooms = 3;
    public float m_roomSpacing = 20f;
    public List<GameObject> m_placedRooms = new List<GameObject>();
    public List<PlacedRoom> m_placedRoomData = new List<PlacedRoom>();
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public void Start()
    {
        if (m_placedRooms.Count == 0 && m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().GetByteArray(ZDOVars.s_roomData) != null) Load();
    }

    public void Generate(ZoneSystem.SpawnMode mode)
    {
        Clear();
        GenerateRooms(mode);
        if (mode != ZoneSystem.SpawnMode.Ghost) Save();
    }

    // The stand-in's own layout: rooms of the database in a row along the generator's forward axis, chosen by the seed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateRooms(ZoneSystem.SpawnMode mode)
    {
        List<DungeonDB.RoomData> rooms = DungeonDB.GetRooms();
        if (rooms.Count == 0) return;
        var rng = new System.Random(GetSeed());
        for (int i = 0; i < m_maxRooms; i++)
            PlaceRoom(rooms[rng.Next(rooms.Count)], transform.position + transform.forward * (i * m_roomSpacing), transform.rotation, null, mode);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetSeed()
    {
        Vector3 p = transform.position;
        return ((int)Mathf.Round(p.x) * 73856093) ^ ((int)Mathf.Round(p.z) * 83492791);
    }

    public void PlaceRoom(DungeonDB.RoomData room, Vector3 pos, Quaternion rot, RoomConnection fromConnection, ZoneSystem.SpawnMode mode)
    {
        GameObject go = Instantiate(room.m_prefab, pos, rot, transform);
        if (!go.activeSelf) go.SetActive(true);
        m_placedRooms.Add(go);
        m_placedRoomData.Add(new PlacedRoom { m_hash = room.Hash, m_pos = pos, m_rot = rot });
    }

    public void Clear()
    {
        foreach (GameObject go in m_placedRooms) if (go != null) Destroy(go);
        m_placedRooms.Clear();
        m_placedRoomData.Clear();
    }

    public void Save()
    {
        if (m_nview == null || m_nview.GetZDO() == null) return;
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(m_placedRoomData.Count);
        foreach (PlacedRoom r in m_placedRoomData)
        {
            Vector3 e = r.m_rot.eulerAngles;
            writer.Write(r.m_hash);
            writer.Write(r.m_pos.x); writer.Write(r.m_pos.y); writer.Write(r.m_pos.z);
            writer.Write(e.x); writer.Write(e.y); writer.Write(e.z);
        }
        writer.Flush();
        m_nview.GetZDO().Set(ZDOVars.s_roomData, stream.ToArray());
    }

    // Rebuilds the rooms from the ZDO. Their networked parts live in ZDOs of their own, so the copies inside the rooms are dropped.
    public void Load()
    {
        Clear();
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_roomData);
        if (data == null || DungeonDB.instance == null) return;
        using var reader = new BinaryReader(new MemoryStream(data));
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            int hash = reader.ReadInt32();
            var pos = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            Quaternion rot = Quaternion.Euler(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            DungeonDB.RoomData room = DungeonDB.instance.GetRoom(hash);
            if (room == null) continue;
            GameObject go;
            ZNetView.m_forceDisableInit = true;
            try
            {
                go = Instantiate(room.m_prefab, pos, rot, transform);
                if (!go.activeSelf) go.SetActive(true);
            }
            finally { ZNetView.m_forceDisableInit = false; }
            foreach (ZNetView part in go.GetComponentsInChildren<ZNetView>(true)) if (part != null && part.gameObject != go) DestroyImmediate(part.gameObject);
            m_placedRooms.Add(go);
            m_placedRoomData.Add(new PlacedRoom { m_hash = hash, m_pos = pos, m_rot = rot });
        }
    }
}
