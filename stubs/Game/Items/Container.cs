// Stand-in for the game's Container and DropTable (own code, written from the plug-in's callers).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    // Rolls the table: one entry per item unit.
    public List<GameObject> GetDropList()
    {
        List<GameObject> result = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        float total = 0f;
        foreach (DropData d in m_drops) total += d.m_weight;
        int rolls = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < rolls; i++)
        {
            float pick = UnityEngine.Random.value * total;
            DropData chosen = m_drops[m_drops.Count - 1];
            foreach (DropData d in m_drops)
            {
                if (pick <= d.m_weight) { chosen = d; break; }
                pick -= d.m_weight;
            }
            if (chosen.m_item == null) continue;
            int n = UnityEngine.Random.Range(Mathf.Max(1, chosen.m_stackMin), Mathf.Max(1, chosen.m_stackMax) + 1);
            for (int k = 0; k < n; k++) result.Add(chosen.m_item);
        }
        return result;
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public Inventory m_inventory;
    public ZNetView m_nview;
    public bool m_inUse;
    public string m_lastData;
    public bool m_loading;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        // Told when its Destructible or WearNTear breaks.
        WearNTear wear = GetComponent<WearNTear>();
        if (wear != null) wear.m_onDestroyed += OnDestroyed;
        Destructible destructible = GetComponent<Destructible>();
        if (destructible != null) destructible.m_onDestroyed += OnDestroyed;
        CheckForChanges();
    }

    public void Update() { CheckForChanges(); }

    public Inventory GetInventory() => m_inventory;

    // Loads the inventory when the ZDO's items differ from what was last read or written; the owner adds the default items once.
    public void CheckForChanges()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (ItemsData(zdo) != (m_lastData ?? "")) Load();
        if (m_nview.IsOwner() && !zdo.GetBool(ZDOVars.s_addedDefaultItems, false))
        {
            zdo.Set(ZDOVars.s_addedDefaultItems, true);
            AddDefaultItems();
        }
    }

    private static string ItemsData(ZDO zdo)
    {
        string data = zdo.GetString(ZDOVars.s_items, "");
        if (data.Length > 0) return data;
        byte[] bytes = zdo.GetByteArray(ZDOVars.s_items, null);
        return bytes != null ? Convert.ToBase64String(bytes) : "";
    }

    public void Load()
    {
        string data = ItemsData(m_nview.GetZDO());
        m_lastData = data;
        m_loading = true;
        try
        {
            if (data.Length > 0) m_inventory.Load(new ZPackage(data));
            else { m_inventory.m_inventory.Clear(); m_inventory.Changed(); }
        }
        finally { m_loading = false; }
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_lastData = pkg.GetBase64();
        m_nview.GetZDO().Set(ZDOVars.s_items, m_lastData);
    }

    public void OnContainerChanged()
    {
        if (!m_loading) Save();
    }

    public void AddDefaultItems()
    {
        if (m_defaultItems == null) return;
        foreach (GameObject item in m_defaultItems.GetDropList()) m_inventory.AddItem(item, 1);
    }

    public bool IsInUse() => m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse) { m_inUse = inUse; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    // Moves the player's stacks of kinds this container already holds onto its free stacks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StackAll()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Inventory from = player.GetInventory();
        foreach (ItemDrop.ItemData item in from.GetAllItems().ToArray())
        {
            if (item.m_equipped || item.m_shared.m_maxStackSize <= 1) continue;
            ItemDrop.ItemData stack;
            while (item.m_stack > 0 && (stack = m_inventory.FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel)) != null)
            {
                int move = Mathf.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
                stack.m_stack += move;
                from.RemoveItem(item, move);
            }
        }
        m_inventory.Changed();
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character != Player.m_localPlayer) return false;
        // Access is granted locally, at once, whenever the container is not flagged in use, with
        // no guard-stone or access check. The game's Container instead sends an open request over
        // RPC to the owner of the container, and the owner's reply decides whether the inventory
        // opens.
        RPC_OpenResponse(ZDOMan.GetSessionID(), !IsInUse());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OpenResponse(long uid, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (granted) { if (InventoryGui.instance != null) InventoryGui.instance.Show(this, 1); }
        else player.Message(MessageHud.MessageType.Center, "In use");
    }

    // Called by Destructible/WearNTear when the container is broken: its owner drops everything it held.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            if (item.m_dropPrefab != null) ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
        m_inventory.m_inventory.Clear();
        m_inventory.Changed();
    }

    public string GetHoverText() => m_name + (IsInUse() ? " (in use)" : "");
    public string GetHoverName() => m_name;
}
