// Stand-in for the game's Player inventory, crafting and profile members (own code, written from the plug-in's callers).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public float m_maxCarryWeight = 300f;

    // Sets the inventory's height, remembers it as "invrows" and drops what no longer fits.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInventorySize(int rows)
    {
        Inventory inv = GetInventory();
        inv.m_height = rows;
        foreach (ItemDrop.ItemData item in inv.m_inventory.ToArray())
        {
            if (item.m_gridPos.y < rows) continue;
            if (item.m_equipped) UnequipItem(item, false);
            inv.m_inventory.Remove(item);
            if (item.m_dropPrefab != null) ItemDrop.DropItem(item, item.m_stack, transform.position + transform.forward + Vector3.up, transform.rotation);
        }
        AddUniqueKeyValue("invrows", rows.ToString());
        inv.Changed();
    }

    private bool StationReady(CraftingStation needed, int level) =>
        needed == null || (CraftingStation.HaveBuildStationInRange(needed.m_name, transform.position) is CraftingStation station && station.GetLevel() >= level);

    private bool Known(Piece.Requirement[] resources)
    {
        foreach (Piece.Requirement req in resources)
        {
            if (req.m_resItem != null && !IsMaterialKnown(req.m_resItem.m_itemData.m_shared.m_name)) return false;
        }
        return true;
    }

    private bool Enough(Piece.Requirement[] resources, int qualityLevel, int amount)
    {
        foreach (Piece.Requirement req in resources)
        {
            if (req.m_resItem != null && GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true) < req.GetAmount(qualityLevel) * amount) return false;
        }
        return true;
    }

    // discover: may the recipe be shown (known, or all its materials known); otherwise: can it be made here and now.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe == null || recipe.m_item == null || !recipe.m_enabled) return false;
        if (discover) return m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name) || Known(recipe.m_resources);
        return StationReady(recipe.m_craftingStation, recipe.m_minStationLevel) && Enough(recipe.m_resources, qualityLevel, amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null || !piece.m_enabled) return false;
        if (mode == RequirementMode.IsKnown) return m_knownRecipes.Contains(piece.m_name) || Known(piece.m_resources);
        if (!StationReady(piece.m_craftingStation, 1)) return false;
        return mode == RequirementMode.CanAlmostBuild || Enough(piece.m_resources, 1, 1);
    }

    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);

    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item != null) m_knownMaterial.Add(item.m_shared.m_name);
    }

    /// <summary>
    /// Returns the base value alone; the game's version also adds what status effects change, such
    /// as the carry weight a worn belt grants.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight() => m_maxCarryWeight;

    // Moves the whole inventory into a tombstone container where the player stands.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        // Unlike the game, which instantiates its tombstone prefab as a networked object and
        // records the owner's name and ID on it, this builds a bare object with no owner.
        Inventory inv = GetInventory();
        if (inv.NrOfItems() == 0) return;
        foreach (ItemDrop.ItemData item in inv.GetEquippedItems()) UnequipItem(item, false);
        GameObject go = new GameObject("Player_tombstone");
        go.SetActive(false);
        go.transform.position = transform.position;
        Container container = go.AddComponent<Container>();
        container.m_name = "Tombstone";
        container.m_width = inv.GetWidth();
        container.m_height = inv.GetHeight();
        go.AddComponent<TombStone>();
        go.SetActive(true);
        container.GetInventory().m_inventory.AddRange(inv.m_inventory);
        inv.m_inventory.Clear();
        inv.Changed();
        container.GetInventory().Changed();
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || item == null || amount <= 0 || item.m_dropPrefab == null || !inventory.ContainsItem(item)) return false;
        amount = Mathf.Min(amount, item.m_stack);
        if (amount == item.m_stack && item.m_equipped) UnequipItem(item, false);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        inventory.RemoveItem(item, amount);
        return true;
    }

    // The profile: known recipes and materials, custom data, unique keys ("invrows" sets the height) and the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        // The game's profile also holds health, stamina, known stations and more fields, so this
        // version-1 layout and the game's are not interchangeable.
        pkg.Write(1);
        WriteSet(pkg, m_knownRecipes);
        WriteSet(pkg, m_knownMaterial);
        WriteMap(pkg, m_customData);
        WriteMap(pkg, m_uniques);
        GetInventory().Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        // The version is read and ignored, and nothing below branches on it, whereas the game
        // reads its fields by version.
        pkg.ReadInt();
        ReadSet(pkg, m_knownRecipes);
        ReadSet(pkg, m_knownMaterial);
        ReadMap(pkg, m_customData);
        ReadMap(pkg, m_uniques);
        Inventory inv = GetInventory();
        string rows;
        int height;
        if (TryGetUniqueKeyValue("invrows", out rows) && int.TryParse(rows, out height)) inv.m_height = height;
        foreach (ItemDrop.ItemData item in inv.GetEquippedItems()) UnequipItem(item, false);
        inv.Load(pkg);
        // Items saved as worn are put on again.
        foreach (ItemDrop.ItemData item in inv.GetEquippedItems())
        {
            item.m_equipped = false;
            EquipItem(item, false);
        }
    }

    private static void WriteSet(ZPackage pkg, HashSet<string> set)
    {
        pkg.Write(set.Count);
        foreach (string name in set) pkg.Write(name);
    }

    private static void WriteMap(ZPackage pkg, Dictionary<string, string> map)
    {
        pkg.Write(map.Count);
        foreach (KeyValuePair<string, string> entry in map)
        {
            pkg.Write(entry.Key);
            pkg.Write(entry.Value);
        }
    }

    private static void ReadMap(ZPackage pkg, Dictionary<string, string> map)
    {
        map.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = pkg.ReadString();
            map[key] = pkg.ReadString();
        }
    }

    private static void ReadSet(ZPackage pkg, HashSet<string> set)
    {
        set.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) set.Add(pkg.ReadString());
    }
}
