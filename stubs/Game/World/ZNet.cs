// Stand-in for the game's network manager (ZNet), its peers and synced lists; own code, written from the plug-in's callers.
// One process is the server with one local player; tests add remote peers, or switch to client mode.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
}

// Stand-in only: the socket of a test peer, which only knows its host name.
public class ZStandInSocket : ISocket
{
    public string m_hostName;
    public ZStandInSocket(string hostName) { m_hostName = hostName; }
    public string GetHostName() => m_hostName;
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool m_server;
    public ISocket m_socket;
    public ZNetPeer(long uid, string playerName, string hostName) { m_uid = uid; m_playerName = playerName; m_socket = new ZStandInSocket(hostName); }
    public bool IsReady() => true;
}

public class SyncedList
{
    private readonly List<string> m_list = new List<string>();
    public List<string> GetList() => m_list;
    public bool Contains(string s) => m_list.Contains(s);
    public void Add(string s) { if (!m_list.Contains(s)) m_list.Add(s); }
    public void Remove(string s) => m_list.Remove(s);
}

public class ZNet : MonoBehaviour
{
    public const long LocalUID = 1001L;
    public static ZNet instance;
    // Read by reflection as a non-public static field.
    private static bool m_openServer = true;

    public bool m_isServer = true;
    public bool m_dedicated;
    public long m_worldUID = 424242L;
    public string m_worldName = "StandInWorld";
    public double m_netTime = 1500.0;       // seconds of world time: day 1, morning
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public SyncedList m_adminList = new SyncedList();
    public long m_serverPeerID;             // client mode: the server peer's uid
    public List<long> m_kicked = new List<long>();

    public void Awake()
    {
        instance = this;
        new ZDOMan(LocalUID);
        new ZRoutedRpc(m_isServer);
    }

    public void Update() { m_netTime += Time.deltaTime; }

    public void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public long GetWorldUID() => m_worldUID;
    public string GetWorldName() => m_worldName;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public void SetNetTime(double time) => m_netTime = time;

    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public int GetNrOfPlayers() => m_peers.Count + 1;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public long GetServerPeerID() => m_isServer ? GetUID() : m_serverPeerID;
    public void Disconnect(ZNetPeer peer) => m_peers.Remove(peer);
    public void InternalKick(ZNetPeer peer) { m_kicked.Add(peer.m_uid); Disconnect(peer); }

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public List<string> GetAdminList() => new List<string>(m_adminList.GetList());
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_adminList.Contains(UserInfo.GetLocalUser().UserId.ToString());

    // Stand-in extras for tests: remote peers and client mode.
    public ZNetPeer AddPeer(long uid, string playerName, string hostName = null)
    {
        var peer = new ZNetPeer(uid, playerName, hostName ?? ("host" + uid));
        m_peers.Add(peer);
        return peer;
    }
    public void RemovePeer(long uid) => m_peers.RemoveAll(p => p.m_uid == uid);
    public ZNetPeer ConnectAsClient(long serverUid, string serverName = "Server")
    {
        ZNetPeer server = GetPeer(serverUid) ?? AddPeer(serverUid, serverName);
        server.m_server = true;
        m_isServer = false;
        m_serverPeerID = serverUid;
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.m_server = false;
        return server;
    }
}
