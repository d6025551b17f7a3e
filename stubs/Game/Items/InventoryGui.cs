// Stand-in for the game's inventory window, its grids and their cells (own code, written from the plug-in's callers).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds a bare window in code, then shows the local player's grid and, when a container is open,
/// the container's grid, refreshing both each frame while visible. A click goes through
/// OnSelectedItem. If a stack is already being dragged, it drops that stack on the clicked cell
/// through InventoryGrid.DropItem. Otherwise it starts a drag, moves the item to the other
/// inventory, or hands it to the player's DropItem. SetupDragItem holds the drag state and its
/// placeholder object, and DoCrafting spends the chosen recipe's materials and adds its product.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public InventoryGrid ContainerGrid => m_containerGrid;
    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;
    public Button m_craftButton;
    public EffectList m_moveItemEffects = new EffectList();
    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount;
    public GameObject m_dragGo;
    public Recipe m_craftRecipe;
    public bool m_visible;

    /// <summary>
    /// The game's window comes from a prefab with far more parts, while this stub makes only these
    /// few bare objects.
    /// </summary>
    public void Awake()
    {
        instance = this;
        m_inventoryRoot = Rect("Inventory", transform);
        m_player = Rect("Player", m_inventoryRoot);
        m_playerGrid = Grid("PlayerGrid", m_player);
        m_container = Rect("Container", m_inventoryRoot);
        m_containerGrid = Grid("ContainerGrid", m_container);
        m_crafting = Rect("Crafting", m_inventoryRoot);
        m_recipeName = Rect("RecipeName", m_crafting).gameObject.AddComponent<TextMeshProUGUI>();
        m_recipeDecription = Rect("RecipeDescription", m_crafting).gameObject.AddComponent<TextMeshProUGUI>();
        m_craftButton = Rect("CraftButton", m_crafting).gameObject.AddComponent<Button>();
        m_inventoryRoot.gameObject.SetActive(false);
    }

    private static RectTransform Rect(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    private static InventoryGrid Grid(string name, Transform parent)
    {
        RectTransform rt = Rect(name, parent);
        InventoryGrid grid = rt.gameObject.AddComponent<InventoryGrid>();
        grid.m_gridRoot = Rect("Root", rt);
        return grid;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_inventoryRoot.gameObject.SetActive(true);
        if (container != null && container != m_currentContainer)
        {
            CloseContainer();
            m_currentContainer = container;
            container.SetInUse(true);
        }
        Player player = Player.m_localPlayer;
        if (player != null) UpdateContainer(player);
    }

    public void Hide()
    {
        if (!m_visible) return;
        SetupDragItem(null, null, 0);
        CloseContainer();
        m_visible = false;
        m_inventoryRoot.gameObject.SetActive(false);
    }

    public void CloseContainer()
    {
        if (m_currentContainer != null && m_dragInventory == m_currentContainer.GetInventory()) SetupDragItem(null, null, 0);
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_containerGrid.UpdateInventory(null, null, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || !m_visible) return;
        UpdateContainer(player);
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (!ReferenceEquals(m_currentContainer, null) && m_currentContainer == null) m_currentContainer = null;
        m_container.gameObject.SetActive(m_currentContainer != null);
        m_containerGrid.UpdateInventory(m_currentContainer != null ? m_currentContainer.GetInventory() : null, null, m_dragItem);
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item != null)
        {
            if (m_dragGo == null)
            {
                m_dragGo = new GameObject("DragItem", typeof(RectTransform));
                m_dragGo.transform.SetParent(transform, false);
            }
        }
        else if (!ReferenceEquals(m_dragGo, null))
        {
            if (m_dragGo != null) Destroy(m_dragGo);
            m_dragGo = null;
        }
    }

    // A click on a cell: drops the dragged stack there, or picks up, splits, moves or drops the clicked item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (player == null || grid == null) return;
        if (m_dragGo != null)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 0);
            return;
        }
        if (item == null) return;
        Inventory from = grid.GetInventory();
        if (mod == InventoryGrid.Modifier.Drop || (mod == InventoryGrid.Modifier.Move && m_currentContainer == null))
        {
            player.DropItem(from, item, item.m_stack);
            return;
        }
        if (mod == InventoryGrid.Modifier.Move)
        {
            Inventory to = from == player.GetInventory() ? m_currentContainer.GetInventory() : player.GetInventory();
            if (item.m_equipped) player.UnequipItem(item, false);
            Vector2i old = item.m_gridPos;
            from.RemoveItem(item);
            if (to.AddItem(item)) m_moveItemEffects.Create(transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            else from.AddItem(item, old);
            return;
        }
        SetupDragItem(item, from, mod == InventoryGrid.Modifier.Split ? Mathf.Max(1, item.m_stack / 2) : item.m_stack);
    }

    // Makes the selected recipe's item from the player's materials.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null || recipe.m_item == null || player == null || !player.HaveRequirements(recipe, false, 1, 1)) return;
        Inventory inv = player.GetInventory();
        if (!inv.CanAddItem(recipe.m_item.gameObject, recipe.m_amount))
        {
            player.Message(MessageHud.MessageType.Center, "Inventory full");
            return;
        }
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req.m_resItem != null) inv.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(1), -1, true);
        }
        // Always makes a new item at quality 1, while the game's crafting can also upgrade an
        // existing item to a higher quality.
        ItemDrop.ItemData made = inv.AddItem(recipe.m_item.gameObject.name, recipe.m_amount, 1, 0, player.GetPlayerID(), player.GetPlayerName(),
            new Vector2i(-1, -1), false, false, false);
        if (made != null) player.AddKnownItem(made);
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public Inventory m_inventory;
    public int m_builtWidth;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    // One element per cell, rebuilt when the grid's size changes; each shows the icon of the item in its cell.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        // Each cell shows only an icon and a grey tint while dragged, while the game's cells also
        // show stack counts, durability and other markers.
        int width = m_inventory != null ? m_inventory.GetWidth() : 0;
        int height = m_inventory != null ? m_inventory.GetHeight() : 0;
        if (m_elements.Count != width * height || m_builtWidth != width)
        {
            foreach (InventoryElement old in m_elements) if (old != null) Destroy(old.gameObject);
            m_elements.Clear();
            m_builtWidth = width;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    GameObject go = new GameObject("Element", typeof(RectTransform));
                    go.transform.SetParent(m_gridRoot, false);
                    ((RectTransform)go.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    InventoryElement element = go.AddComponent<InventoryElement>();
                    element.m_pos = new Vector2i(x, y);
                    GameObject icon = new GameObject("icon", typeof(RectTransform));
                    icon.transform.SetParent(go.transform, false);
                    element.m_icon = icon.AddComponent<Image>();
                    m_elements.Add(element);
                }
            }
        }
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            element.m_icon.sprite = item != null ? item.GetIcon() : null;
            element.m_icon.enabled = element.m_icon.sprite != null;
            element.m_icon.color = item != null && item == dragItem ? Color.grey : Color.white;
        }
    }

    // Drops amount of item from fromInventory onto a cell of this grid: swaps with a different item there, else moves or merges.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || fromInventory == null || item == null) return false;
        ItemDrop.ItemData target = m_inventory.GetItemAt(pos.x, pos.y);
        if (target == item) return true;
        if (target != null && (target.m_shared.m_name != item.m_shared.m_name || (item.m_shared.m_maxQuality > 1 && target.m_quality != item.m_quality)
            || target.m_shared.m_maxStackSize == 1))
        {
            if (amount != item.m_stack) return false;
            Vector2i from = item.m_gridPos;
            fromInventory.RemoveItem(item);
            m_inventory.RemoveItem(target);
            if (fromInventory.AddItem(target, from))
            {
                if (m_inventory.AddItem(item, pos)) return true;
                fromInventory.RemoveItem(target);
            }
            m_inventory.AddItem(target, pos);
            fromInventory.AddItem(item, from);
            return false;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public Image m_icon;
}
