// Stand-in for the game's Inventory grid (own code, written from the plug-in's callers).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps the items of one grid in a list, and each item holds its own cell in m_gridPos, so lookups
/// such as GetItemAt scan that list. The AddItem overload that takes no position first checks
/// capacity with CanAddItem. It then tops up stacks with the same name, quality and world level,
/// and splits the rest into new stacks of at most m_maxStackSize in empty cells, scanning rows from
/// the top. For example, 25 of a kind with a stack size of 10 and no partial stacks fill three
/// cells with 10, 10 and 5. Most changes end in Changed, which recomputes m_totalWeight before
/// calling m_onChanged. Save and Load use the same field order, and Load puts each item back at its
/// saved cell, or anywhere it fits when that fails.
/// </summary>
public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public float GetTotalWeight() => m_totalWeight;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    private bool Inside(int x, int y) => x >= 0 && y >= 0 && x < m_width && y < m_height;

    // Places the whole item: first onto free stacks of the same kind, then into empty cells. Nothing changes if it does not fit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, item.m_stack)) return false;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        if (max > 1)
        {
            ItemDrop.ItemData stack;
            while (item.m_stack > 0 && (stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel)) != null)
            {
                int move = Mathf.Min(item.m_stack, max - stack.m_stack);
                stack.m_stack += move;
                item.m_stack -= move;
            }
        }
        while (item.m_stack > 0)
        {
            Vector2i slot = FindEmptySlot(true);
            if (slot.x < 0) break;
            if (item.m_stack <= max)
            {
                item.m_gridPos = slot;
                m_inventory.Add(item);
                break;
            }
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = max;
            part.m_gridPos = slot;
            m_inventory.Add(part);
            item.m_stack -= max;
        }
        Changed();
        return true;
    }

    // Places a whole item at a cell, or merges it into the same kind lying there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || !Inside(pos.x, pos.y)) return false;
        ItemDrop.ItemData present = GetItemAt(pos.x, pos.y);
        if (present == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
            Changed();
            return true;
        }
        if (present == item) return true;
        if (!Same(present, item) || present.m_stack + item.m_stack > item.m_shared.m_maxStackSize) return false;
        present.m_stack += item.m_stack;
        item.m_stack = 0;
        Changed();
        return true;
    }

    // Puts up to amount of the item into one cell as a new stack (or onto the same kind there); item.m_stack drops by what was placed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool silent = false)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (amount <= 0 || !Inside(x, y)) return false;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        ItemDrop.ItemData present = GetItemAt(x, y);
        int placed;
        if (present == null)
        {
            placed = Mathf.Min(amount, max);
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = placed;
            part.m_equipped = false;
            part.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(part);
        }
        else
        {
            if (present == item || !Same(present, item)) return false;
            placed = Mathf.Min(amount, max - present.m_stack);
            if (placed <= 0) return false;
            present.m_stack += placed;
        }
        item.m_stack -= placed;
        if (!silent) Changed();
        return placed == amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_equipped = false;
        item.m_worldLevel = (int)Game.m_worldLevel;
        return AddItem(item) ? item : null;
    }

    // The overload crafting uses: makes the named item and places it at position, or anywhere when position is (-1, -1).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp, bool equipped, bool topFirst)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, Mathf.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_equipped = equipped;
        item.m_worldLevel = (int)Game.m_worldLevel;
        bool placed = position.x >= 0 && position.y >= 0 ? AddItem(item, position) : AddItem(item);
        return placed ? item : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = (m_width * m_height - m_inventory.Count) * max;
        if (max > 1)
        {
            foreach (ItemDrop.ItemData other in m_inventory) if (other != item && Same(other, item)) room += Mathf.Max(0, max - other.m_stack);
        }
        return room >= stack;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int i = 0; i < m_height; i++)
        {
            int y = topFirst ? i : m_height - 1 - i;
            for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == (int)worldLevel
                && item.m_stack < item.m_shared.m_maxStackSize) return item;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int room = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_worldLevel == (int)worldLevel) room += Mathf.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        }
        return room;
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool worldLevel) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!worldLevel || item.m_worldLevel >= Game.m_worldLevel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory) if (Matches(item, name, quality, matchWorldLevel)) count += item.m_stack;
        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory) if (Matches(item, name, -1, matchWorldLevel)) return true;
        return false;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        if (amount >= item.m_stack) m_inventory.Remove(item);
        else item.m_stack -= amount;
        Changed();
        return true;
    }

    // Takes amount of the named item, lowest quality first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        List<ItemDrop.ItemData> found = m_inventory.FindAll(i => Matches(i, name, itemQuality, worldLevelBased));
        found.Sort((a, b) => a.m_quality.CompareTo(b.m_quality));
        foreach (ItemDrop.ItemData item in found)
        {
            if (amount <= 0) break;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (item.m_stack > 1) item.m_stack--;
        else m_inventory.Remove(item);
        Changed();
        return true;
    }

    // Moves amount of item from another inventory (or this one) to a cell here.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || amount <= 0 || !Inside(x, y)) return false;
        if (amount >= item.m_stack && GetItemAt(x, y) == null)
        {
            if (fromInventory == this)
            {
                item.m_gridPos = new Vector2i(x, y);
                Changed();
                return true;
            }
            Vector2i old = item.m_gridPos;
            fromInventory.RemoveItem(item);
            if (AddItem(item, new Vector2i(x, y))) return true;
            fromInventory.AddItem(item, old);
            return false;
        }
        ItemDrop.ItemData part = item.Clone();
        part.m_stack = Mathf.Min(amount, item.m_stack);
        int want = part.m_stack;
        AddItem(part, want, x, y, false);
        int placed = want - part.m_stack;
        if (placed > 0) fromInventory.RemoveItem(item, placed);
        return placed > 0;
    }

    public void Changed(bool skipWeight = false, bool silent = false)
    {
        if (!skipWeight) UpdateTotalWeight();
        if (!silent) m_onChanged?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) m_totalWeight += item.GetWeight(-1);
    }

    public void Save(ZPackage pkg)
    {
        // A fixed version 1 is written and no durability is stored, while the game's save writes
        // its own current version and also stores item durability.
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID.ToString());
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_worldLevel);
            Dictionary<string, string> data = item.m_customData ?? new Dictionary<string, string>();
            pkg.Write(data.Count);
            foreach (KeyValuePair<string, string> entry in data)
            {
                pkg.Write(entry.Key);
                pkg.Write(entry.Value);
            }
        }
    }

    // Reads what Save wrote; items whose prefab ObjectDB does not know are left out.
    public void Load(ZPackage pkg)
    {
        // The leading version is read and ignored here, while the game's Load uses the saved
        // version to choose which fields to read.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            Vector2i pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = long.Parse(pkg.ReadString());
            string crafterName = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            Dictionary<string, string> data = new Dictionary<string, string>();
            int entries = pkg.ReadInt();
            for (int e = 0; e < entries; e++)
            {
                string key = pkg.ReadString();
                data[key] = pkg.ReadString();
            }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_worldLevel = worldLevel;
            item.m_customData = data;
            if (!AddItem(item, pos)) AddItem(item);
        }
        Changed();
    }
}
