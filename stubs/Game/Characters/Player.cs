// Stand-in for the game's Player, core part: players list, identity, custom data, messages, teleport (own code, written from the plug-in's callers).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Dictionary<string, string> m_uniques = new Dictionary<string, string>();
    protected long m_playerID;
    protected string m_playerName = "";
    protected bool m_teleporting;
    protected int m_teleportFrame;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player p in s_players)
            if (p != null && Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player p in s_players)
            if (p != null && Vector3.Distance(p.transform.position, point) < range) return true;
        return false;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    public override bool IsPlayer() => true;

    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniques.TryGetValue(key, out value);

    public void AddUniqueKeyValue(string key, string value) => m_uniques[key] = value;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool highlight = false)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, highlight, false);
    }

    // Moves the player at once; it counts as teleporting until the next frame.
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // The distantTeleport argument is ignored here. The game's teleport completes only after
        // the destination area has loaded, not within the call.
        if (IsTeleporting()) return false;
        transform.position = pos;
        transform.rotation = rot;
        if (m_body != null)
        {
            m_body.position = pos;
            m_body.linearVelocity = Vector3.zero;
        }
        m_velocity = Vector3.zero;
        m_maxAirAltitude = pos.y;
        m_teleporting = true;
        m_teleportFrame = Time.frameCount;
        return true;
    }

    public override bool IsTeleporting() => m_teleporting;

    /// <summary>
    /// The showMessage argument is ignored here. The game tells the player by message when a
    /// carried item blocks teleporting.
    /// </summary>
    public bool IsTeleportable(bool showMessage)
    {
        if (m_inventory == null) return true;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (!item.m_shared.m_teleportable) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update()
    {
        if (m_teleporting && Time.frameCount > m_teleportFrame) m_teleporting = false;
        TakeInput();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !m_dead && !m_teleporting;

    // A dead player leaves his inventory in a tombstone and stays in the world (no respawn here).
    protected override void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        CreateTombStone();
        if (m_deathEffects != null) m_deathEffects.Create(transform.position, transform.rotation, transform);
    }
}
