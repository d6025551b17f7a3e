/*
 * Gives backpack items, whose level is their index in Prefabs, two stores: extra inventory rows
 * and a small grid of portal and ship slots, both saved as base64 packages in the item's custom
 * data. A poll from Player.Update, plus the equip, unequip and size hooks, runs Reconcile, which
 * compares the equipped backpack with the tracked worn one and calls Collapse and Expand to move
 * the stored rows out of or into the player's grown inventory. The static worn state and the busy
 * flag link these steps. Save, tombstone and resize hooks collapse first, so only the character's
 * own rows are saved. Other Harmony patches lighten weights, add carry weight, confine the slot
 * grid to its listed items, let crafting and pickups use it, and show it through a hidden
 * Container proxy in a dock beside the inventory, with other mods' layouts read by reflection that
 * falls back to plain behaviour on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;

namespace ChildrenOfTheAncientHeart
{
    internal static class BelbetraBackpacks
    {
        /// <summary>
        /// Custom-data key of the backpack's added rows, a base64 ZPackage of its Rows inventory;
        /// Collapse and Mirror write it.
        /// </summary>
        internal const string RowsKey = "belbetra_bp";
        /// <summary>
        /// Key of the portal and ship slots; ExtrasChanged rewrites it on every change of that
        /// grid.
        /// </summary>
        internal const string ExtrasKey = "belbetra_bpx";
        /// <summary>
        /// Set to "1" on the worn backpack only, by MarkWorn before each save, so RestoreWorn can
        /// find it and put it back on.
        /// </summary>
        internal const string WornKey = "belbetra_bpw";
        /// <summary>
        /// IsProxy recognises the proxy container by this name alone.
        /// </summary>
        internal const string ProxyName = "BELBETRA_BackpackProxy";

        /// <summary>
        /// Backpack prefabs in level order: a prefab's index is the level that Rows, SlotAt,
        /// RowFactor and Carry all take.
        /// </summary>
        internal static readonly List<GameObject> Prefabs = new List<GameObject>();
        /// <summary>
        /// Shared answer for every cell that takes nothing; its item list is empty, so CapOf gives
        /// 0 for any prefab.
        /// </summary>
        private static readonly Slot Dead = new Slot { Kind = Kind.Dead };

        /// <summary>
        /// Portal row, one prefab per column; SlotAt gives their caps, scaled by the number of
        /// portal sets.
        /// </summary>
        private static readonly string[] PortalItems = { "GreydwarfEye", "FineWood", "SurtlingCore" };
        /// <summary>
        /// Ship row: each column takes any of its listed prefabs.
        /// </summary>
        private static readonly string[][] BoatItems = { new[] { "Wood", "FineWood" }, new[] { "LeatherScraps", "DeerHide", "YggdrasilWood" }, new[] { "Resin", "ElderBark", "CeramicPlate" }, new[] { "IronNails", "BronzeNails" } };
        /// <summary>
        /// Caps parallel to BoatItems, prefab by prefab; CapOf pairs the two arrays by index, so
        /// they must keep the same shape.
        /// </summary>
        private static readonly int[][] BoatCaps = { new[] { 20, 50 }, new[] { 6, 10, 25 }, new[] { 20, 40, 30 }, new[] { 100, 80 } };

        /// <summary>
        /// Dock layout in canvas units: padding around the slot grid, the toggle button's size, the
        /// gap between button and frame, and the drop below the inventory panel.
        /// </summary>
        private const float Pad = 8f;
        private const float ButtonSize = 50f;
        private const float Gap = 6f;
        private const float DockGap = 22f;

        /// <summary>
        /// Worn state set by Expand and cleared by Forget; a non-null wornItem means the player's
        /// inventory currently holds the added rows.
        /// </summary>
        private static ItemDrop.ItemData wornItem;
        private static Player wornPlayer;
        private static Inventory wornInventory;
        /// <summary>
        /// First grid row of the added rows and their count; they define InWindow and the lighter
        /// rows, and Collapse relies on them staying as Expand left them.
        /// </summary>
        private static int startRow;
        private static int addedRows;
        /// <summary>
        /// The character's own row count at expansion; Collapse shrinks the inventory back to it.
        /// </summary>
        private static int nativeRows;
        /// <summary>
        /// True while Expand or Collapse move items, so Mirror, Reconcile, the size hook and the
        /// pickup hook leave the half-moved inventory alone.
        /// </summary>
        private static bool busy;
        /// <summary>
        /// Rows by which items below the inventory were pushed down in the plain layout; Collapse
        /// pulls them back up by the same amount.
        /// </summary>
        private static int tailShift;
        /// <summary>
        /// Unscaled time of the next poll in UpdatePatch.
        /// </summary>
        private static float nextCheck;
        /// <summary>
        /// Reflected height property of the extra-slots mod and whether it was looked up; a found
        /// property also means that mod, not the UI mod, shapes the player's rows.
        /// </summary>
        private static PropertyInfo extraSlotsHeight;
        private static bool extraSlotsLooked;
        /// <summary>
        /// Compatibility switches; each lookup reads its switch once and caches the result, so a
        /// change needs a restart.
        /// </summary>
        internal static ConfigEntry<bool> compatSeneaL;
        internal static ConfigEntry<bool> compatExtraSlots;
        internal static ConfigEntry<bool> compatArchery;
        /// <summary>
        /// Reflected members of the UI mod's slot layout, looked up once in SeneaLayout; each
        /// caller treats a null member as the feature being absent.
        /// </summary>
        private static Type seneaSlots;
        private static MethodInfo seneaMainRows;
        private static MethodInfo seneaDead;
        private static MethodInfo seneaSlotFor;
        private static MethodInfo seneaSlotCell;
        private static MethodInfo seneaRelocate;
        private static MethodInfo seneaFindMain;
        private static PropertyInfo seneaBypass;
        private static bool seneaLooked;
        /// <summary>
        /// Player object whose shared cells were already parted, so SeneaHeal runs once per player
        /// object.
        /// </summary>
        private static Player seneaHealedFor;
        /// <summary>
        /// Earliest time of the next row-limit warning in Expand.
        /// </summary>
        private static float nextWarn;
        /// <summary>
        /// The row repair is tried once per session.
        /// </summary>
        private static bool repairDone;
        /// <summary>
        /// Player object and deadline of the 15-second window in which RestoreWorn tries to put the
        /// marked backpack back on.
        /// </summary>
        private static Player restoreFor;
        private static float restoreUntil;
        /// <summary>
        /// Cached answer of the other equipment plugin on whether it gives up the utility slot; see
        /// OwnSlot.
        /// </summary>
        private static bool? aeGivesWay;
        /// <summary>
        /// Set while a drag involving the worn backpack runs, so the equip and unequip hooks leave
        /// reconciling to Rebind.
        /// </summary>
        private static bool moving;
        /// <summary>
        /// Custom data copied from a backpack a recipe consumes, waiting for the crafted backpack
        /// to be added.
        /// </summary>
        private static Dictionary<string, string> carried;
        /// <summary>
        /// Dock objects, built once by BuildDock and reused while the GUI instance stays the same.
        /// </summary>
        private static Container proxy;
        private static GameObject dock;
        private static GameObject frame;
        private static RectTransform dockRt;
        private static RectTransform frameRt;
        private static RectTransform chestPanel;
        private static Image toggleIcon;
        private static Sprite portalSprite;
        private static CanvasGroup dockGroup;
        /// <summary>
        /// Dock opacity, faded to 0 over a quarter second when no container is open.
        /// </summary>
        private static float dockFade = 1f;
        /// <summary>
        /// Whether the chest grid sits in the dock frame; the home fields keep its own layout for
        /// Unpark.
        /// </summary>
        private static bool parked;
        private static bool logged;
        private static Transform homeParent;
        private static int homeIndex;
        private static Vector2 homeAMin;
        private static Vector2 homeAMax;
        private static Vector2 homePivot;
        private static Vector2 homeSize;
        private static Vector2 homePos;
        private static Vector3 homeScale;
        private static Vector3 chestScale;
        /// <summary>
        /// Whether the UI mod's container hook was already tried; it is patched at most once.
        /// </summary>
        private static bool seneaPatched;
        /// <summary>
        /// Cached: the UI mod is loaded and its switch is on.
        /// </summary>
        private static bool? uiModOwnsContainers;
        /// <summary>
        /// GUI instance the dock and parked layout belong to.
        /// </summary>
        private static InventoryGui dockGui;
        private static bool archeryLooked;
        private static FieldInfo archeryContainerOpen;
        private static Sprite lightSprite;

        /// <summary>
        /// Inventories that already carry the Mirror handler; weakly keyed so a dropped inventory
        /// is not kept alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory, object> hooked = new ConditionalWeakTable<Inventory, object>();
        /// <summary>
        /// Private game members reached by reflection; where a step checks one for null, a missing
        /// member turns that step off.
        /// </summary>
        private static readonly FieldInfo Elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        private static readonly FieldInfo ContainerInventory = AccessTools.Field(typeof(Container), "m_inventory");
        private static readonly FieldInfo CurrentContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly FieldInfo InvList = AccessTools.Field(typeof(Inventory), "m_inventory");
        private static readonly FieldInfo TotalWeight = AccessTools.Field(typeof(Inventory), "m_totalWeight");
        private static readonly MethodInfo CloseContainer = AccessTools.Method(typeof(InventoryGui), "CloseContainer");
        private static readonly MethodInfo UpdateWeight = AccessTools.Method(typeof(Inventory), "UpdateTotalWeight");
        private static readonly MethodInfo InvChanged = AccessTools.Method(typeof(Inventory), "Changed");
        private static readonly MethodInfo AddAt = AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });
        private static readonly FieldInfo DragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo DragInventory = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        private static readonly FieldInfo CraftRecipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
        private static readonly FieldInfo DragGo = AccessTools.Field(typeof(InventoryGui), "m_dragGo");
        /// <summary>
        /// Dark tint for the faint item icon shown in empty slot cells.
        /// </summary>
        private static readonly Color Burnt = new Color(0.09f, 0.05f, 0.02f, 0.58f);
        private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Lighter tint for the mark on empty cells of the lighter rows.
        /// </summary>
        private static readonly Color LightTint = new Color(0.09f, 0.05f, 0.02f, 0.26f);

        /// <summary>
        /// Equipment type of the backpack slot; RestoreWorn looks for other worn items of this
        /// type.
        /// </summary>
        internal static ItemDrop.ItemData.ItemType SlotType { get { return ItemDrop.ItemData.ItemType.Utility; } }

        // Rows added below the inventory: 1 from the third level up.
        internal static int Rows(int level) { return level >= 2 ? 1 : 0; }
        /// <summary>
        /// Portal sets per level: 0 at level 0, 2 at level 3, 1 otherwise; SlotAt multiplies the
        /// portal caps by it.
        /// </summary>
        internal static int PortalSets(int level) { return level == 3 ? 2 : level == 0 ? 0 : 1; }
        internal static bool HasBoat(int level) { return level == 3; }
        /// <summary>
        /// Slot grid height: a portal row from level 1 on and a ship row at level 3, so levels 0 to
        /// 3 give 0, 1, 1 and 2 rows.
        /// </summary>
        internal static int ExtrasHeight(int level) { return (PortalSets(level) > 0 ? 1 : 0) + (HasBoat(level) ? 1 : 0); }
        /// <summary>
        /// Four columns only when the ship row exists, since the portal row uses three.
        /// </summary>
        internal static int ExtrasWidth(int level) { return HasBoat(level) ? 4 : 3; }

        /// <summary>
        /// Row weight factor by level; any level other than 0, 1 or 2 uses the fourth entry.
        /// </summary>
        private static float RowFactor(int level)
        {
            switch (level)
            {
                case 2: return rowFactor3.Value;
                case 1: return rowFactor2.Value;
                case 0: return rowFactor1.Value;
                default: return rowFactor4.Value;
            }
        }
        /// <summary>
        /// Bound in Init; the level lookups read their current values on every call.
        /// </summary>
        private static ConfigEntry<float> rowFactor1, rowFactor2, rowFactor3, rowFactor4, portalFactor, boatFactor;
        private static ConfigEntry<float> carry1, carry2, carry3, carry4;

        /// <summary>
        /// Binds every config entry; the weight, carry and slot lookups read these entries without
        /// null checks, so this must run before them.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            rowFactor1 = config.Bind("Backpack", "LastRowWeight1", 0.8f, "Weight of what lies in the lighter rows of the inventory (the last row; the Superior and Masterwork Backpack also lighten the row they add) while the Basic Backpack is worn (1 = full weight, 0.8 = 20% lighter).");
            rowFactor2 = config.Bind("Backpack", "LastRowWeight2", 0.8f, "The same for the Enhanced Backpack.");
            rowFactor3 = config.Bind("Backpack", "LastRowWeight3", 0.8f, "The same for the Superior Backpack.");
            rowFactor4 = config.Bind("Backpack", "LastRowWeight4", 0.75f, "The same for the Masterwork Backpack (25% lighter).");
            portalFactor = config.Bind("Backpack", "PortalSlotWeight", 0.6f, "Weight of what lies in the portal slots (0.6 = 40% lighter).");
            boatFactor = config.Bind("Backpack", "ShipSlotWeight", 0.5f, "Weight of what lies in the ship slots (0.5 = 50% lighter).");
            carry1 = config.Bind("Backpack", "CarryWeight1", 50f, "Extra carry weight while the Basic Backpack is worn (like a strength belt).");
            carry2 = config.Bind("Backpack", "CarryWeight2", 75f, "Extra carry weight while the Enhanced Backpack is worn.");
            carry3 = config.Bind("Backpack", "CarryWeight3", 100f, "Extra carry weight while the Superior Backpack is worn.");
            carry4 = config.Bind("Backpack", "CarryWeight4", 150f, "Extra carry weight while the Masterwork Backpack is worn.");
            compatSeneaL = config.Bind("Compatibility", "SeneaLUI", true, "With SeneaL UI installed: the backpack's rows follow its layout, its chest panel is not used for the portal/ship dock, and items that shared a cell after a save are parted at login. Switch off only if an update of SeneaL UI breaks the backpack: it then works as if SeneaL UI were not there (its rows and the backpack's may overlap). Takes effect after a restart.");
            compatExtraSlots = config.Bind("Compatibility", "ExtraSlots", true, "With Extra Slots installed: the backpack's rows go right after the player's own rows, before Extra Slots' special slots. Switch off only if an update of Extra Slots breaks it. Takes effect after a restart.");
            compatArchery = config.Bind("Compatibility", "BetterArchery", true, "With Better Archery installed: while the portal/ship dock is open, its quiver stays in its usual place. Switch off only if an update of Better Archery breaks it. Takes effect after a restart.");
        }

        /// <summary>
        /// Extra carry weight of a level; -1 (no backpack) and any other value give 0.
        /// </summary>
        internal static float Carry(int level)
        {
            switch (level)
            {
                case 3: return carry4.Value;
                case 2: return carry3.Value;
                case 1: return carry2.Value;
                case 0: return carry1.Value;
                default: return 0f;
            }
        }

        /// <summary>
        /// Describes slot grid cell (x, y) of a level. Row 0 is the portal row when the level has
        /// portal sets, and the ship row follows it. At level 3 the portal caps are 20, 40 and 4
        /// and column 3 of that row is dead; at level 1 they are 10, 20 and 2. Every cell outside
        /// these rows is dead.
        /// </summary>
        internal static Slot SlotAt(int level, int x, int y)
        {
            int portalRow = PortalSets(level) > 0 ? 0 : -1;
            int boatRow = HasBoat(level) ? (portalRow >= 0 ? 1 : 0) : -1;
            if (y == portalRow)
            {
                if (x > 2) return Dead;
                int sets = PortalSets(level);
                int[] caps = { 10 * sets, 20 * sets, 2 * sets };
                return new Slot { Kind = Kind.Portal, Items = new[] { PortalItems[x] }, Caps = new[] { caps[x] }, Factor = portalFactor.Value };
            }
            if (y == boatRow)
            {
                if (x <= 3) return new Slot { Kind = Kind.Boat, Items = BoatItems[x], Caps = BoatCaps[x], Factor = boatFactor.Value };
                return Dead;
            }
            return Dead;
        }

        /// <summary>
        /// Level of a backpack item: the index of its drop prefab in Prefabs, matched by reference
        /// or by name; -1 for null, a missing prefab or any other item.
        /// </summary>
        internal static int LevelOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null) return -1;
            for (int index = 0; index < Prefabs.Count; index++)
            {
                // ReferenceEquals: UnityEngine.Object == also counts a destroyed prefab as null.
                if (ReferenceEquals(Prefabs[index], item.m_dropPrefab) || (Prefabs[index] != null && Prefabs[index].name == item.m_dropPrefab.name)) return index;
            }
            return -1;
        }
        internal static bool IsBackpack(ItemDrop.ItemData item) { return LevelOf(item) >= 0; }

        /// <summary>
        /// Builds a backpack's stored rows: 8 wide and at least one row high, so levels without
        /// added rows still have a grid to read row data into. Unreadable data is logged and leaves
        /// the rows empty.
        /// </summary>
        private static Inventory MakeRows(ItemDrop.ItemData item, int level)
        {
            Inventory rows = new Inventory("Backpack", null, 8, Math.Max(1, Rows(level)));
            string data;
            if (item.m_customData != null && item.m_customData.TryGetValue(RowsKey, out data) && !string.IsNullOrEmpty(data))
            {
                try { rows.Load(new ZPackage(data)); }
                catch (Exception e) { BelbetraPlugin.Log.LogWarning("BELBETRA backpack: its rows could not be read (" + e.Message + ")"); }
            }
            return rows;
        }

        /// <summary>
        /// Builds the slot grid and registers its State before loading, so Mine already knows the
        /// inventory while it fills. The change handler is attached after loading, so reading the
        /// saved data does not write it back at once.
        /// </summary>
        private static Inventory MakeExtras(ItemDrop.ItemData item, int level)
        {
            Inventory inv = new Inventory("Portal and ship", null, ExtrasWidth(level), ExtrasHeight(level));
            states.Add(inv, new State { Item = item, Level = level });
            string data;
            if (item.m_customData != null && item.m_customData.TryGetValue(ExtrasKey, out data) && !string.IsNullOrEmpty(data))
            {
                try { inv.Load(new ZPackage(data)); }
                catch (Exception e) { BelbetraPlugin.Log.LogWarning("BELBETRA backpack: its portal and ship slots could not be read (" + e.Message + ")"); }
            }
            inv.m_onChanged += () => ExtrasChanged(item, inv);
            return inv;
        }

        /// <summary>
        /// Returns the contents cached for this item instance or builds them once; non-backpacks
        /// give null. The pair is cached before its inventories are built. A level whose
        /// ExtrasHeight is 0 gets no slot grid.
        /// </summary>
        private static Pair PairOf(ItemDrop.ItemData item)
        {
            int level = LevelOf(item);
            if (level < 0) return null;
            Pair pair;
            if (pairs.TryGetValue(item, out pair)) return pair;
            pair = new Pair { Level = level };
            pairs.Add(item, pair);
            pair.Rows = MakeRows(item, level);
            pair.Extras = ExtrasHeight(level) > 0 ? MakeExtras(item, level) : null;
            return pair;
        }

        internal static Inventory ExtrasOf(ItemDrop.ItemData item)
        {
            Pair pair = PairOf(item);
            return pair == null ? null : pair.Extras;
        }

        /// <summary>
        /// Saves the slot grid into the item on every change, then recomputes the local player's
        /// total weight, since the backpack's own weight includes what its slots hold. A failure is
        /// logged and the old data stays.
        /// </summary>
        private static void ExtrasChanged(ItemDrop.ItemData item, Inventory inv)
        {
            try
            {
                ZPackage package = new ZPackage();
                inv.Save(package);
                if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                item.m_customData[ExtrasKey] = package.GetBase64();
                Player player = Player.m_localPlayer;
                if (player != null && UpdateWeight != null) UpdateWeight.Invoke(player.GetInventory(), null);
            }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogWarning("BELBETRA backpack: contents not saved (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Weight added to a backpack item: its stored rows at the level's row factor plus each
        /// slot item at its own slot's factor. While the backpack is worn its stored rows are
        /// empty, because Expand moved them into the inventory. Example: a stack weighing 20 in a
        /// portal slot at factor 0.6 adds 12.
        /// </summary>
        internal static float ContentWeight(ItemDrop.ItemData item)
        {
            Pair pair = PairOf(item);
            if (pair == null) return 0f;
            float weight = 0f;
            float factor = RowFactor(pair.Level);
            foreach (ItemDrop.ItemData content in pair.Rows.GetAllItems()) weight += content.GetWeight(-1) * factor;
            if (pair.Extras != null)
            {
                foreach (ItemDrop.ItemData content in pair.Extras.GetAllItems()) weight += content.GetWeight(-1) * SlotAt(pair.Level, content.m_gridPos.x, content.m_gridPos.y).Factor;
            }
            return weight;
        }

        // The worn item of a player, any level.
        internal static ItemDrop.ItemData Equipped(Player player)
        {
            if (player == null) return null;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems()) if (IsBackpack(item)) return item;
            return null;
        }

        /// <summary>
        /// True only for slot grids built by MakeExtras.
        /// </summary>
        private static bool Mine(Inventory inv, out State state)
        {
            return states.TryGetValue(inv, out state);
        }

        /// <summary>
        /// The character's own row count from its invrows key; 4 when the key is absent or not a
        /// number, and clamped to 0..9.
        /// </summary>
        private static int NativeRows(Player player)
        {
            string value;
            int rows;
            if (!player.TryGetUniqueKeyValue("invrows", out value) || !int.TryParse(value, out rows)) return 4;
            return Mathf.Clamp(rows, 0, 9);
        }

        /// <summary>
        /// Rows of the player's main grid: the extra-slots mod's reported height when that mod is
        /// found and enabled, otherwise the whole inventory height. The type lookup runs once; a
        /// failing read is logged and falls back to the height.
        /// </summary>
        private static int PlayerRows(Player player)
        {
            if (!extraSlotsLooked)
            {
                extraSlotsLooked = true;
                Type slots = compatExtraSlots == null || compatExtraSlots.Value ? ObriNia.Compat.FindType("ExtraSlots.Slots") : null;
                if (slots != null) extraSlotsHeight = AccessTools.Property(slots, "InventoryHeightPlayer");
            }
            if (extraSlotsHeight != null)
            {
                try
                {
                    return (int)extraSlotsHeight.GetValue(null, null);
                }
                catch (Exception e)
                {
                    BelbetraPlugin.Log.LogWarning("BELBETRA backpack: the height of the Extra Slots inventory could not be read (" + e.Message + ")");
                }
            }
            return player.GetInventory().GetHeight();
        }

        /// <summary>
        /// Returns true when the UI mod lays out the rows and its layout could be read, with
        /// mainRows its main row count. Returns false when that mod is off, its members were not
        /// found, its bypass is set or a call throws, and callers then use the plain layout.
        /// </summary>
        private static bool SeneaLayout(Inventory inv, out bool ready, out int mainRows)
        {
            ready = false;
            mainRows = 0;
            if (!UiModOwnsContainers) return false;
            if (!seneaLooked)
            {
                seneaLooked = true;
                seneaSlots = AccessTools.TypeByName("SeneaLUI.Inv.Slots");
                if (seneaSlots != null)
                {
                    seneaMainRows = AccessTools.Method(seneaSlots, "MainRows", new[] { typeof(Inventory) });
                    seneaDead = AccessTools.Method(seneaSlots, "Dead", new[] { typeof(Inventory), typeof(int), typeof(int) });
                    seneaBypass = AccessTools.Property(seneaSlots, "Bypass");
                    seneaSlotFor = AccessTools.Method(seneaSlots, "SlotFor", new[] { typeof(ItemDrop.ItemData) });
                    seneaSlotCell = AccessTools.Method(seneaSlots, "SlotCell", new[] { typeof(Inventory), typeof(int) });
                    seneaRelocate = AccessTools.Method(seneaSlots, "Relocate", new[] { typeof(Inventory), typeof(ItemDrop.ItemData) });
                    seneaFindMain = AccessTools.Method(seneaSlots, "FindMain", new[] { typeof(Inventory), typeof(bool) });
                }
                if (seneaMainRows == null || seneaBypass == null)
                {
                    BelbetraPlugin.Log.LogWarning("BELBETRA backpack: SeneaL UI is installed but its row layout was not found; the rows are added the plain way.");
                }
            }
            if (seneaMainRows == null || seneaBypass == null) return false;
            try
            {
                if ((bool)seneaBypass.GetValue(null, null)) return false;
                mainRows = (int)seneaMainRows.Invoke(null, new object[] { inv });
                // Ready needs at least 4 main rows and 5 more rows below them; with 5 main rows
                // the inventory must have at least 10 rows.
                ready = mainRows >= 4 && mainRows + 5 <= inv.GetHeight();
                return true;
            }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogWarning("BELBETRA backpack: the row layout of SeneaL UI could not be read (" + e.Message + ")");
                return false;
            }
        }

        /// <summary>
        /// Whether the UI mod closes cell (x, y); false when that is unknown or the call throws.
        /// </summary>
        private static bool SeneaDead(Inventory inv, int x, int y)
        {
            if (seneaDead == null) return false;
            try { return (bool)seneaDead.Invoke(null, new object[] { inv, x, y }); }
            catch { return false; }
        }

        /// <summary>
        /// Moves items in rows from..to-1 off cells the UI mod closes. The first pass looks for a
        /// free open cell inside those rows, the second in the rows above them; an item with no
        /// such cell leaves the list and is added again the normal way, or dropped in front of the
        /// player when that fails.
        /// </summary>
        private static void MoveOutOfShutCells(Player player, Inventory inv, List<ItemDrop.ItemData> list, int from, int to)
        {
            if (seneaDead == null) return;
            // A snapshot, since the loop may remove items from the list.
            foreach (ItemDrop.ItemData item in list.Where(i => i.m_gridPos.y >= from && i.m_gridPos.y < to && SeneaDead(inv, i.m_gridPos.x, i.m_gridPos.y)).ToList())
            {
                bool placed = false;
                for (int pass = 0; pass < 2 && !placed; pass++)
                {
                    int end = pass == 0 ? to : from;
                    for (int y = pass == 0 ? from : 0; y < end && !placed; y++)
                    {
                        for (int x = 0; x < inv.GetWidth() && !placed; x++)
                        {
                            if (!SeneaDead(inv, x, y) && inv.GetItemAt(x, y) == null)
                            {
                                item.m_gridPos = new Vector2i(x, y);
                                placed = true;
                            }
                        }
                    }
                }
                if (!placed)
                {
                    list.Remove(item);
                    if (!inv.AddItem(item))
                    {
                        ItemDrop.DropItem(item, item.m_stack, player.transform.position + player.transform.forward + Vector3.up, player.transform.rotation);
                    }
                }
            }
        }

        /// <summary>
        /// Asks the UI mod which equipment slot the item uses and which cell that slot has; true
        /// only for a cell inside the inventory. Any failure gives false.
        /// </summary>
        private static bool SeneaSlotCell(Inventory inv, ItemDrop.ItemData item, out Vector2i cell)
        {
            cell = new Vector2i(-1, -1);
            if (seneaSlotFor == null || seneaSlotCell == null || item == null) return false;
            try
            {
                int slot = (int)seneaSlotFor.Invoke(null, new object[] { item });
                if (slot < 0) return false;
                cell = (Vector2i)seneaSlotCell.Invoke(null, new object[] { inv, slot });
                return cell.x >= 0 && cell.y >= 0 && cell.x < inv.GetWidth() && cell.y < inv.GetHeight();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// For an equipped item caught in the rows being collapsed: moves it to its own slot cell
        /// when that cell is free and outside the added rows, else to the first free open cell
        /// above them. False means no place was found, and Collapse then unequips and moves it.
        /// </summary>
        private static bool KeepWorn(Inventory inv, ItemDrop.ItemData item)
        {
            Vector2i cell;
            if (SeneaSlotCell(inv, item, out cell) && (cell.y < startRow || cell.y >= startRow + addedRows) && inv.GetItemAt(cell.x, cell.y) == null)
            {
                item.m_gridPos = cell;
                return true;
            }
            for (int y = 0; y < startRow; y++)
            {
                for (int x = 0; x < inv.GetWidth(); x++)
                {
                    if (inv.GetItemAt(x, y) == null && !SeneaDead(inv, x, y))
                    {
                        item.m_gridPos = new Vector2i(x, y);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True for an equipped item already sitting on its own slot cell.
        /// </summary>
        private static bool InOwnCell(Inventory inv, ItemDrop.ItemData item)
        {
            Vector2i cell;
            return item.m_equipped && SeneaSlotCell(inv, item, out cell) && cell == item.m_gridPos;
        }

        /// <summary>
        /// Parts items that share one cell in the UI mod's layout; runs only when that layout is
        /// ready, and refreshes and logs only when something changed.
        /// </summary>
        private static void SeneaHeal(Player player, Inventory inv)
        {
            bool ready;
            int mainRows;
            if (player == null || inv == null || !SeneaLayout(inv, out ready, out mainRows) || !ready) return;
            List<ItemDrop.ItemData> list = (List<ItemDrop.ItemData>)InvList.GetValue(inv);
            int parted = 0;
            int dropped = 0;
            int relocated = 0;
            // The key y*1000+x is unique for grids under 1000 cells wide. Per shared cell it keeps
            // the item on its own slot cell, else the first unequipped item, else the first one.
            foreach (IGrouping<int, ItemDrop.ItemData> group in list.GroupBy(i => i.m_gridPos.y * 1000 + i.m_gridPos.x).Where(g => g.Count() > 1).ToList())
            {
                List<ItemDrop.ItemData> items = group.ToList();
                ItemDrop.ItemData keep = items.FirstOrDefault(i => InOwnCell(inv, i)) ?? items.FirstOrDefault(i => !i.m_equipped) ?? items[0];
                foreach (ItemDrop.ItemData other in items)
                {
                    if (other == keep) continue;
                    Vector2i cell;
                    // An equipped item goes back to its free slot cell; any other item goes to the
                    // cell FindMain gives; with no cell left it is unequipped, removed and dropped
                    // in front of the player.
                    if (other.m_equipped && SeneaSlotCell(inv, other, out cell) && inv.GetItemAt(cell.x, cell.y) == null)
                    {
                        other.m_gridPos = cell;
                        parted++;
                        continue;
                    }
                    cell = new Vector2i(-1, -1);
                    try
                    {
                        if (seneaFindMain != null) cell = (Vector2i)seneaFindMain.Invoke(null, new object[] { inv, false });
                    }
                    catch
                    {
                    }
                    if (cell.x >= 0 && cell.y >= 0)
                    {
                        other.m_gridPos = cell;
                        parted++;
                    }
                    else
                    {
                        if (other.m_equipped) player.UnequipItem(other, false);
                        list.Remove(other);
                        ItemDrop.DropItem(other, other.m_stack, player.transform.position + player.transform.forward + Vector3.up, player.transform.rotation);
                        dropped++;
                    }
                }
            }
            // Then the UI mod moves each worn item that is off its slot cell; a move counts only
            // when the position really changed.
            if (seneaRelocate != null)
            {
                foreach (ItemDrop.ItemData item in list.Where(i => i.m_equipped).ToList())
                {
                    Vector2i cell;
                    if (SeneaSlotCell(inv, item, out cell) && cell != item.m_gridPos)
                    {
                        Vector2i before = item.m_gridPos;
                        try
                        {
                            seneaRelocate.Invoke(null, new object[] { inv, item });
                        }
                        catch
                        {
                        }
                        if (item.m_gridPos != before) relocated++;
                    }
                }
            }
            if (parted + dropped + relocated == 0) return;
            Notify(inv);
            BelbetraPlugin.Log.LogInfo("BELBETRA backpack: SeneaL UI layout repaired - " + parted + " item(s) parted from a shared cell, " + relocated + " worn item(s) put back on the doll" + (dropped > 0 ? ", " + dropped + " dropped in front of you (no free cell)" : "") + ".");
        }

        private static bool PlayerRowsOwnedBySeneaL(Player player)
        {
            PlayerRows(player);
            return extraSlotsHeight == null;
        }

        private static bool InWindow(ItemDrop.ItemData item)
        {
            return item.m_gridPos.y >= startRow && item.m_gridPos.y < startRow + addedRows;
        }

        private static int LightFrom { get { return Math.Max(0, startRow - 1); } }
        private static int LightTo { get { return startRow + addedRows - 1; } }

        private static bool IsLightRow(int y)
        {
            return wornItem != null && y >= LightFrom && y <= LightTo;
        }

        private static bool InLightRow(ItemDrop.ItemData item)
        {
            return IsLightRow(item.m_gridPos.y);
        }

        private static void Notify(Inventory inv)
        {
            try
            {
                if (InvChanged != null) InvChanged.Invoke(inv, new object[] { false, false });
            }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogWarning("BELBETRA backpack: the inventory could not be refreshed (" + e.Message + ")");
            }
        }

        private static void Forget()
        {
            wornItem = null;
            wornPlayer = null;
            wornInventory = null;
        }

        /// <summary>
        /// Grows the worn player's inventory by the level's rows and moves the backpack's stored
        /// rows into it. Nothing happens without a GUI, for non-backpacks, or when the rows would
        /// not fit.
        /// </summary>
        private static void Expand(Player player, ItemDrop.ItemData item)
        {
            Pair pair = PairOf(item);
            if (pair == null || player == null || InventoryGui.instance == null) return;
            Inventory inv = player.GetInventory();
            int rows = Rows(pair.Level);
            int restored = 0;
            int native = NativeRows(player);
            bool ready = false;
            int mainRows = 0;
            // With the UI mod owning the rows but its layout not ready, nothing happens; wornItem
            // stays null, so the next poll tries again.
            bool senea = PlayerRowsOwnedBySeneaL(player) && SeneaLayout(inv, out ready, out mainRows);
            if (senea && !ready) return;
            // Rows are kept at 9 or fewer; the warning repeats at most once a minute. Example: 9
            // own rows plus 1 added row would make 10, so nothing is added.
            if (native + rows > 9)
            {
                if (Time.unscaledTime > nextWarn)
                {
                    nextWarn = Time.unscaledTime + 60f;
                    BelbetraPlugin.Log.LogWarning("BELBETRA backpack: the inventory already has " + native + " rows, the backpack's rows do not fit under the limit of 9.");
                }
                return;
            }
            // busy keeps the size hook, Reconcile and Mirror out while items move; the finally
            // block clears it even when a step throws.
            busy = true;
            try
            {
                int playerRows = PlayerRows(player);
                List<ItemDrop.ItemData> list = (List<ItemDrop.ItemData>)InvList.GetValue(inv);
                // Start row: after the extra-slots mod's player rows, after the UI mod's main
                // rows, or at the end of the own rows in the plain layout.
                startRow = extraSlotsHeight != null ? playerRows : senea ? mainRows : Mathf.Min(native, inv.GetHeight());
                addedRows = rows;
                nativeRows = native;
                // Only the plain layout inserts rows in the middle: everything at or below
                // startRow, such as another mod's rows under the inventory, is pushed down by the
                // added row count. Example: startRow 4 and 1 added row move a stack at row 5 to
                // row 6.
                tailShift = extraSlotsHeight == null && !senea ? rows : 0;
                if (tailShift > 0)
                {
                    int moved = 0;
                    foreach (ItemDrop.ItemData it in list)
                    {
                        if (it.m_gridPos.y >= startRow)
                        {
                            it.m_gridPos = new Vector2i(it.m_gridPos.x, it.m_gridPos.y + tailShift);
                            moved++;
                        }
                    }
                    if (inv.GetHeight() > native)
                    {
                        BelbetraPlugin.Log.LogInfo("BELBETRA backpack: " + (inv.GetHeight() - native) + " row(s) of another mod under the inventory (Better Archery's quiver?) moved down by " + tailShift + " (" + moved + " stack(s)).");
                    }
                }
                // The size hook lets this size through unchanged because busy is set.
                player.SetInventorySize(native + rows);
                List<ItemDrop.ItemData> stored = (List<ItemDrop.ItemData>)InvList.GetValue(pair.Rows);
                // Iterates a copy, since the stored list is cleared after the loop.
                foreach (ItemDrop.ItemData it in stored.ToList())
                {
                    it.m_equipped = false;
                    // A level without added rows pours any stored items into free cells and drops
                    // what does not fit.
                    if (rows == 0)
                    {
                        if (!inv.AddItem(it))
                        {
                            ItemDrop.DropItem(it, it.m_stack, player.transform.position + player.transform.forward + Vector3.up, player.transform.rotation);
                        }
                    }
                    else
                    {
                        // A stored row beyond the level's count folds onto its last row: y is
                        // clamped to 0..rows-1 and offset by startRow. Items join the list
                        // directly, bypassing AddItem and its hooks.
                        it.m_gridPos = new Vector2i(it.m_gridPos.x, Mathf.Clamp(it.m_gridPos.y, 0, rows - 1) + startRow);
                        list.Add(it);
                    }
                    restored++;
                }
                stored.Clear();
                // Under the UI mod, items that landed on closed cells move first, then shared
                // cells are parted.
                if (senea && rows > 0) MoveOutOfShutCells(player, inv, list, startRow, startRow + rows);
                if (senea) SeneaHeal(player, inv);
                wornItem = item;
                wornPlayer = player;
                wornInventory = inv;
                object unused;
                // Mirror is attached once per inventory; the weak table remembers which
                // inventories already have it.
                if (!hooked.TryGetValue(inv, out unused))
                {
                    hooked.Add(inv, null);
                    inv.m_onChanged += Mirror;
                }
            }
            finally
            {
                busy = false;
            }
            // Raised after busy is cleared, so Mirror writes the new rows straight back into the
            // item.
            Notify(inv);
            InventoryGrid grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
            if (grid != null) LightMarks(grid, inv);
            BelbetraPlugin.Log.LogInfo("BELBETRA backpack: " + rows + " row(s) added to the inventory (" + native + " -> " + (native + rows) + "), the lighter rows are " + LightFrom + "-" + LightTo + ", " + restored + " stack(s) put back.");
        }

        /// <summary>
        /// Shrinks the inventory back to its own rows. With release false (save, tombstone, resize)
        /// the added rows' items go back into the backpack's stored rows; with release true (taking
        /// off or switching backpacks) they return to the inventory after the shrink, and whatever
        /// does not fit is dropped in front of the player.
        /// </summary>
        private static void Collapse(bool release = false)
        {
            ItemDrop.ItemData item = wornItem;
            if (item == null) return;
            Player player = wornPlayer;
            Inventory inv = wornInventory;
            Pair pair = PairOf(item);
            int moved = 0;
            int dropped = 0;
            List<ItemDrop.ItemData> released = new List<ItemDrop.ItemData>();
            busy = true;
            try
            {
                if (inv != null && pair != null)
                {
                    List<ItemDrop.ItemData> list = (List<ItemDrop.ItemData>)InvList.GetValue(inv);
                    List<ItemDrop.ItemData> stored = (List<ItemDrop.ItemData>)InvList.GetValue(pair.Rows);
                    // The worn backpack itself is never stored in its own rows; an equipped item
                    // stays when KeepWorn finds it a place, otherwise it is unequipped first.
                    foreach (ItemDrop.ItemData it in list.Where(i => InWindow(i) && i != item).ToList())
                    {
                        if (it.m_equipped && KeepWorn(inv, it)) continue;
                        if (it.m_equipped && player != null) player.UnequipItem(it, false);
                        it.m_equipped = false;
                        list.Remove(it);
                        if (release)
                        {
                            released.Add(it);
                        }
                        else
                        {
                            // Stored positions are relative to the added rows: row startRow
                            // becomes row 0.
                            it.m_gridPos = new Vector2i(it.m_gridPos.x, it.m_gridPos.y - startRow);
                            stored.Add(it);
                        }
                        moved++;
                    }
                    // A backpack lying in its own rows moves to the first free open cell above
                    // them; setting y to startRow ends both loops. With no free cell it stays
                    // where it is.
                    if (InWindow(item))
                    {
                        for (int y = 0; y < startRow; y++)
                        {
                            for (int x = 0; x < inv.GetWidth(); x++)
                            {
                                if (inv.GetItemAt(x, y) == null && !SeneaDead(inv, x, y))
                                {
                                    item.m_gridPos = new Vector2i(x, y);
                                    y = startRow;
                                    break;
                                }
                            }
                        }
                    }
                    // The stored rows are saved into the item in both modes; a release adds
                    // nothing to them, so the saved rows then hold only what the stored list
                    // already had.
                    ZPackage package = new ZPackage();
                    pair.Rows.Save(package);
                    if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                    item.m_customData[RowsKey] = package.GetBase64();
                }
                // Rows that Expand pushed down are pulled back up by tailShift, from the row below
                // the added ones onward.
                if (inv != null && tailShift > 0)
                {
                    foreach (ItemDrop.ItemData it in (List<ItemDrop.ItemData>)InvList.GetValue(inv))
                    {
                        if (it.m_gridPos.y >= startRow + addedRows) it.m_gridPos = new Vector2i(it.m_gridPos.x, it.m_gridPos.y - tailShift);
                    }
                }
                tailShift = 0;
                // busy is still set, so the size hook lets nativeRows through unchanged.
                if (player != null && InventoryGui.instance != null) player.SetInventorySize(nativeRows);
                // Released items go back in after the shrink; a stack that cannot be added is
                // dropped in front of the player.
                foreach (ItemDrop.ItemData it in released)
                {
                    if (inv == null || !inv.AddItem(it))
                    {
                        if (player != null && it.m_stack > 0)
                        {
                            ItemDrop.DropItem(it, it.m_stack, player.transform.position + player.transform.forward + Vector3.up, player.transform.rotation);
                            dropped++;
                        }
                    }
                }
            }
            finally
            {
                busy = false;
                // Forget runs even after a failure, so the same worn state is not collapsed twice.
                Forget();
            }
            if (inv != null) Notify(inv);
            BelbetraPlugin.Log.LogInfo("BELBETRA backpack: rows " + (release ? "emptied into the inventory (" + (moved - dropped) + " stack(s) put in, " + dropped + " dropped)" : "taken back into the backpack, " + moved + " stack(s)") + "; the inventory has " + nativeRows + " rows again.");
        }

        /// <summary>
        /// Raises an inventory of fewer than 4 own rows back to 4; an absent or unreadable key
        /// changes nothing.
        /// </summary>
        private static void RepairFloor(Player player)
        {
            try
            {
                string value;
                int rows;
                if (!player.TryGetUniqueKeyValue("invrows", out value) || !int.TryParse(value, out rows) || rows >= 4) return;
                player.SetInventorySize(4);
                BelbetraPlugin.Log.LogInfo("BELBETRA backpack: the character's inventory had only " + rows + " rows, set back to 4.");
            }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogWarning("BELBETRA backpack: the rows could not be checked (" + e.Message + ")");
            }
        }

        /// <summary>
        /// One-shot row repair, tried once per session while no backpack is worn. A
        /// belbetra-invrows.txt file in the config folder sets the own rows to its number (1 to 9)
        /// and is deleted once read, whether or not the number is valid; without the file only the
        /// floor of 4 is checked.
        /// </summary>
        private static void RepairRows(Player player)
        {
            if (repairDone || InventoryGui.instance == null) return;
            repairDone = true;
            try
            {
                string path = Path.Combine(Paths.ConfigPath, "belbetra-invrows.txt");
                if (!File.Exists(path))
                {
                    RepairFloor(player);
                    return;
                }
                string text = File.ReadAllText(path).Trim();
                File.Delete(path);
                int rows;
                if (!int.TryParse(text, out rows) || rows < 1 || rows > 9)
                {
                    BelbetraPlugin.Log.LogWarning("BELBETRA backpack: belbetra-invrows.txt does not hold a row count (" + text + "), ignored.");
                    return;
                }
                int before = NativeRows(player);
                player.SetInventorySize(rows);
                BelbetraPlugin.Log.LogInfo("BELBETRA backpack: the character's inventory rows set from " + before + " to " + rows + " (belbetra-invrows.txt, one-shot repair).");
            }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogWarning("BELBETRA backpack: the rows repair failed (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Brings the inventory in line with what is equipped; called by the poll, the equip,
        /// unequip and size hooks and after saving. Skipped while busy and for any player other
        /// than the local one.
        /// </summary>
        internal static void Reconcile(Player player)
        {
            if (busy || player == null || player != Player.m_localPlayer) return;
            if (wornItem != null)
            {
                // Worn state kept for another player object is dropped without collapsing, since
                // it belongs to another inventory.
                if (wornPlayer == null || wornPlayer != player) Forget();
            }
            if (!repairDone && wornItem == null) RepairRows(player);
            // The shared-cell repair runs once per player object: marked done at once when the UI
            // mod does not shape the rows, otherwise only once its layout is ready.
            if (!ReferenceEquals(seneaHealedFor, player) && InventoryGui.instance != null)
            {
                bool ready;
                int mainRows;
                if (!PlayerRowsOwnedBySeneaL(player) || !SeneaLayout(player.GetInventory(), out ready, out mainRows))
                {
                    seneaHealedFor = player;
                }
                else if (ready)
                {
                    seneaHealedFor = player;
                    SeneaHeal(player, player.GetInventory());
                }
            }
            ItemDrop.ItemData equipped = Equipped(player);
            // Same backpack still worn: nothing to do. Otherwise the old one releases its rows
            // into the inventory before the new one expands, so switching backpacks empties the
            // old rows.
            if (equipped != null && equipped == wornItem) return;
            if (wornItem != null) Collapse(true);
            if (equipped != null) Expand(player, equipped);
        }

        /// <summary>
        /// Change handler of the player's inventory: copies the added rows into the worn backpack's
        /// custom data while they live in the inventory. Positions are rebased to the added rows
        /// for saving through a scratch inventory and restored in the finally block even when
        /// saving throws; the items never leave the player's list.
        /// </summary>
        private static void Mirror()
        {
            if (busy || wornItem == null || wornInventory == null) return;
            try
            {
                List<ItemDrop.ItemData> items = ((List<ItemDrop.ItemData>)InvList.GetValue(wornInventory)).Where(i => InWindow(i) && i != wornItem).ToList();
                List<Vector2i> positions = items.Select(i => i.m_gridPos).ToList();
                Inventory copy = new Inventory("copy", null, 8, 9);
                List<ItemDrop.ItemData> copyList = (List<ItemDrop.ItemData>)InvList.GetValue(copy);
                for (int index = 0; index < items.Count; index++)
                {
                    items[index].m_gridPos = new Vector2i(positions[index].x, positions[index].y - startRow);
                    copyList.Add(items[index]);
                }
                ZPackage package = new ZPackage();
                try
                {
                    copy.Save(package);
                }
                finally
                {
                    for (int index = 0; index < items.Count; index++) items[index].m_gridPos = positions[index];
                }
                if (wornItem.m_customData == null) wornItem.m_customData = new Dictionary<string, string>();
                wornItem.m_customData[RowsKey] = package.GetBase64();
            }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogWarning("BELBETRA backpack: the rows were not copied (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Before each save, tags the equipped backpack with WornKey and removes the tag from every
        /// other backpack in the inventory.
        /// </summary>
        private static void MarkWorn(Player player)
        {
            try
            {
                ItemDrop.ItemData equipped = Equipped(player);
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    if (!IsBackpack(item)) continue;
                    if (item == equipped)
                    {
                        if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                        item.m_customData[WornKey] = "1";
                    }
                    else if (item.m_customData != null)
                    {
                        item.m_customData.Remove(WornKey);
                    }
                }
            }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogWarning("BELBETRA backpack: the worn backpack was not marked (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Whether the backpack may take the utility slot from another item. False when the plugin
        /// with that id is not loaded; otherwise its Yield.Active flag is read once, and only a
        /// true flag makes this false. A failed read leaves the cached false, so this returns true.
        /// </summary>
        private static bool OwnSlot
        {
            get
            {
                PluginInfo info;
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("welbevik.advancedequipment", out info)) return false;
                if (!aeGivesWay.HasValue && info.Instance != null)
                {
                    aeGivesWay = false;
                    try
                    {
                        Type yield = info.Instance.GetType().Assembly.GetType("AdvancedEquipment.Yield");
                        PropertyInfo active = yield != null ? yield.GetProperty("Active") : null;
                        if (active != null) aeGivesWay = (bool)active.GetValue(null, null);
                    }
                    catch (Exception)
                    {
                    }
                }
                return !aeGivesWay.GetValueOrDefault();
            }
        }

        /// <summary>
        /// Puts back on the backpack worn at the last save. Per player object it tries during the
        /// first 15 seconds of polling; the window closes early once a backpack is worn, none is
        /// marked, another utility item holds the slot while OwnSlot is false, or equipping
        /// succeeds. A dead or teleporting player or a missing GUI only skips that poll.
        /// </summary>
        private static void RestoreWorn(Player player)
        {
            if (!ReferenceEquals(restoreFor, player))
            {
                restoreFor = player;
                restoreUntil = Time.unscaledTime + 15f;
            }
            if (Time.unscaledTime > restoreUntil) return;
            if (Equipped(player) != null)
            {
                restoreUntil = 0f;
                return;
            }
            if (player.IsDead() || player.IsTeleporting() || InventoryGui.instance == null) return;
            Inventory inv = player.GetInventory();
            ItemDrop.ItemData marked = inv.GetAllItems().FirstOrDefault(i => IsBackpack(i) && i.m_customData != null && i.m_customData.ContainsKey(WornKey));
            if (marked == null)
            {
                restoreUntil = 0f;
                return;
            }
            if (!OwnSlot && inv.GetEquippedItems().Any(i => i.m_shared.m_itemType == SlotType && !IsBackpack(i)))
            {
                restoreUntil = 0f;
                return;
            }
            if (player.EquipItem(marked, false))
            {
                restoreUntil = 0f;
                BelbetraPlugin.Log.LogInfo("BELBETRA backpack: " + marked.m_shared.m_name + " was worn at the last save and is put back on.");
            }
        }

        /// <summary>
        /// Registers each item in the worn backpack's slots that the player does not know yet as a
        /// known item.
        /// </summary>
        private static void Learn(Player player)
        {
            Inventory extras = wornItem != null && ReferenceEquals(wornPlayer, player) ? ExtrasOf(wornItem) : null;
            if (extras == null) return;
            foreach (ItemDrop.ItemData item in extras.GetAllItems().ToList())
            {
                if (item != null && item.m_shared != null && !player.IsKnownMaterial(item.m_shared.m_name)) player.AddKnownItem(item);
            }
        }

        /// <summary>
        /// Prefab name of an item, or an empty string, which no slot lists, so such items are
        /// refused.
        /// </summary>
        private static string PrefabOf(ItemDrop.ItemData item)
        {
            return item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        }

        /// <summary>
        /// How many of amount may go into slot grid cell (x, y): 0 for backpacks, dead cells,
        /// unlisted prefabs or a cell holding another prefab, else what is left under the cap.
        /// Example: a level-3 FineWood cell with cap 40 holding 25, asked for 30, allows 15.
        /// </summary>
        private static int Allowed(Inventory inv, State state, ItemDrop.ItemData item, int amount, int x, int y)
        {
            if (IsBackpack(item)) return 0;
            Slot slot = SlotAt(state.Level, x, y);
            if (slot.Kind == Kind.Dead) return 0;
            int cap = slot.CapOf(PrefabOf(item));
            if (cap <= 0) return 0;
            ItemDrop.ItemData present = inv.GetItemAt(x, y);
            if (present != null && PrefabOf(present) != PrefabOf(item)) return 0;
            int held = present != null ? present.m_stack : 0;
            return Mathf.Max(0, Mathf.Min(amount, cap - held));
        }

        /// <summary>
        /// Blocks placing the worn backpack into its own added rows.
        /// </summary>
        private static bool InOwnRows(Inventory inv, ItemDrop.ItemData item, int y)
        {
            return wornItem != null && item == wornItem && inv == wornInventory && y >= startRow && y < startRow + addedRows;
        }

        /// <summary>
        /// Slot grid of the worn backpack, but only for the inventory that holds its rows; the
        /// count, take, pickup and room hooks use it.
        /// </summary>
        private static Inventory DockOf(Inventory inv)
        {
            if (wornItem == null || inv == null || inv != wornInventory) return null;
            return ExtrasOf(wornItem);
        }

        /// <summary>
        /// Matches a slot item by shared name; quality -1 matches any quality, and worldLevel asks
        /// for at least the current world level.
        /// </summary>
        private static bool DockHolds(ItemDrop.ItemData item, string name, int quality, bool worldLevel)
        {
            return item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!worldLevel || item.m_worldLevel >= Game.m_worldLevel);
        }

        /// <summary>
        /// Total room for the item over all cells, each cell asked for the whole stack. A prefab
        /// listed in two cells, such as FineWood at level 3, counts the room of both.
        /// </summary>
        private static int DockRoom(Inventory extras, ItemDrop.ItemData item)
        {
            State state;
            int room = 0;
            if (!states.TryGetValue(extras, out state)) return 0;
            for (int y = 0; y < extras.GetHeight(); y++)
            {
                for (int x = 0; x < extras.GetWidth(); x++) room += Allowed(extras, state, item, item.m_stack, x, y);
            }
            return room;
        }

        /// <summary>
        /// Runs after a drag that involved the worn backpack. When the equipped backpack is now
        /// another instance of the same level, the old instance's contents move to it: the pair is
        /// re-keyed, the State and change handler point at the new item (assigned, so the old
        /// handler is dropped), and both stores are saved into it. Reconcile then handles anything
        /// else that changed.
        /// </summary>
        private static void Rebind(ItemDrop.ItemData old)
        {
            moving = false;
            Player player = Player.m_localPlayer;
            try
            {
                ItemDrop.ItemData now = Equipped(player);
                Pair pair;
                if (now != null && now != old && wornItem == old && LevelOf(now) == LevelOf(old) && pairs.TryGetValue(old, out pair))
                {
                    // ConditionalWeakTable.Add throws on an existing key, so any pair the new
                    // instance already had is removed first.
                    pairs.Remove(now);
                    pairs.Add(now, pair);
                    wornItem = now;
                    if (pair.Extras != null)
                    {
                        Inventory extras = pair.Extras;
                        State state;
                        if (states.TryGetValue(extras, out state)) state.Item = now;
                        extras.m_onChanged = () => ExtrasChanged(now, extras);
                        ExtrasChanged(now, extras);
                    }
                    Mirror();
                }
            }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogWarning("BELBETRA backpack: the moved backpack kept its rows only in part (" + e.Message + ")");
            }
            Reconcile(player);
        }

        private static bool IsPackPrefab(GameObject prefab)
        {
            return prefab != null && prefab.name.StartsWith("BELBETRA_Backpack", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the single proxy container, created once on an inactive object under the player,
        /// so Unity does not run its component's Awake. It moves under the current player when
        /// needed and points at the backpack's slot grid through the private inventory field.
        /// </summary>
        private static Container Proxy(Player player, ItemDrop.ItemData item)
        {
            if (proxy == null)
            {
                GameObject holder = new GameObject(ProxyName);
                // Deactivated before the Container is added.
                holder.SetActive(false);
                holder.transform.SetParent(player.transform, false);
                proxy = holder.AddComponent<Container>();
            }
            if (proxy.transform.parent != player.transform) proxy.transform.SetParent(player.transform, false);
            Inventory extras = ExtrasOf(item);
            if (extras != null)
            {
                ContainerInventory.SetValue(proxy, extras);
                proxy.m_name = extras.GetName();
                proxy.m_width = extras.GetWidth();
                proxy.m_height = extras.GetHeight();
            }
            return proxy;
        }

        internal static bool IsProxy(Container container)
        {
            return container != null && container.gameObject.name == ProxyName;
        }

        /// <summary>
        /// Whether the slot frame is folded away; kept in PlayerPrefs so it lasts between sessions.
        /// Read and write errors are ignored, and a failed read counts as shown.
        /// </summary>
        private static bool Hidden
        {
            get
            {
                try { return PlayerPrefs.GetInt("BELBETRA_BackpackDockHidden", 0) == 1; }
                catch { return false; }
            }
            set
            {
                try
                {
                    PlayerPrefs.SetInt("BELBETRA_BackpackDockHidden", value ? 1 : 0);
                    PlayerPrefs.Save();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds the dock beside the player panel: a toggle button at its top left and a frame to
        /// its right that later holds the chest grid. The frame copies the skin of the largest
        /// mostly opaque image in the chest panel that lies outside its grid and whose name avoids
        /// the listed words; failing that it keeps the plain dark colour. The dock starts inactive.
        /// </summary>
        private static void BuildDock(InventoryGui gui)
        {
            RectTransform parent = gui.m_player.parent as RectTransform;
            if (parent == null) return;
            int layer = gui.m_player.gameObject.layer;
            dock = new GameObject("BELBETRA_BackpackDock", typeof(RectTransform));
            dock.layer = layer;
            dockRt = dock.GetComponent<RectTransform>();
            dockRt.SetParent(parent, false);
            dockRt.anchorMin = dockRt.anchorMax = new Vector2(0.5f, 0.5f);
            dockRt.pivot = new Vector2(0f, 1f);
            dockRt.sizeDelta = new Vector2(ButtonSize, ButtonSize);
            dock.AddComponent<BelbetraDockFollower>();
            dockGroup = dock.AddComponent<CanvasGroup>();
            // Drawn above its siblings.
            dockRt.SetAsLastSibling();

            frame = new GameObject("frame", typeof(RectTransform));
            frame.layer = layer;
            frameRt = frame.GetComponent<RectTransform>();
            frameRt.SetParent(dockRt, false);
            frameRt.anchorMin = frameRt.anchorMax = new Vector2(0f, 1f);
            frameRt.pivot = new Vector2(0f, 1f);
            frameRt.anchoredPosition = new Vector2(ButtonSize + Gap, 0f);
            Image background = frame.AddComponent<Image>();
            background.color = new Color(0.1f, 0.07f, 0.04f, 0.92f);
            try
            {
                InventoryGrid grid = gui.ContainerGrid;
                List<Image> images = gui.m_container.GetComponentsInChildren<Image>(true).Where(i => i.sprite != null && (grid == null || !i.transform.IsChildOf(grid.transform))).ToList();
                Func<Image, bool> bad = i =>
                {
                    string text = (i.name + " " + i.sprite.name).ToLowerInvariant();
                    foreach (string word in new[] { "darken", "blob", "shadow", "glow", "select", "icon", "scroll", "handle", "bar", "highlight", "button", "tab", "weight" })
                    {
                        if (text.Contains(word)) return true;
                    }
                    return false;
                };
                // Of the remaining images the largest by area wins.
                Image skin = images.Where(i => !bad(i) && i.color.a > 0.3f).OrderByDescending(i => i.rectTransform.rect.width * i.rectTransform.rect.height).FirstOrDefault();
                if (skin != null)
                {
                    background.sprite = skin.sprite;
                    background.type = skin.type;
                    background.color = skin.color;
                    background.pixelsPerUnitMultiplier = skin.pixelsPerUnitMultiplier;
                    if (skin.material != null) background.material = skin.material;
                }
                else
                {
                    BelbetraPlugin.Log.LogInfo("BELBETRA backpack: no panel skin found in the container panel, plain colours for the dock.");
                }
            }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogWarning("BELBETRA backpack: the dock skin was not found (" + e.Message + ")");
            }

            if (portalSprite == null) portalSprite = BelbetraAltars.LoadIcon("dock_icon.png");
            GameObject toggle = new GameObject("toggle", typeof(RectTransform)) { layer = layer };
            RectTransform toggleRt = toggle.GetComponent<RectTransform>();
            toggleRt.SetParent(dockRt, false);
            toggleRt.anchorMin = toggleRt.anchorMax = new Vector2(0f, 1f);
            toggleRt.pivot = new Vector2(0f, 1f);
            toggleRt.anchoredPosition = Vector2.zero;
            toggleRt.sizeDelta = new Vector2(ButtonSize, ButtonSize);
            toggleIcon = toggle.AddComponent<Image>();
            toggleIcon.sprite = portalSprite;
            toggleIcon.preserveAspect = true;
            Button button = toggle.AddComponent<Button>();
            button.targetGraphic = toggleIcon;
            ColorBlock colors = button.colors;
            colors.highlightedColor = new Color(1.25f, 1.2f, 1.1f, 1f);
            colors.pressedColor = new Color(0.7f, 0.7f, 0.7f, 1f);
            button.colors = colors;
            // The toggle flips Hidden and plays the button sound when that prefab and a camera
            // exist.
            button.onClick.AddListener(() =>
            {
                Hidden = !Hidden;
                GameObject sound = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_gui_button") : null;
                if (sound != null && Utils.GetMainCamera() != null)
                {
                    UnityEngine.Object.Instantiate(sound, Utils.GetMainCamera().transform.position, Quaternion.identity);
                }
            });
            dock.SetActive(false);
        }

        /// <summary>
        /// Tried once only: patches the UI mod's OpenContainer so it ignores the proxy and the dock
        /// draws the slots instead.
        /// </summary>
        private static void PatchSeneaL()
        {
            if (seneaPatched) return;
            seneaPatched = true;
            try
            {
                Type slots = AccessTools.TypeByName("SeneaLUI.Inv.Slots");
                MethodInfo open = slots != null ? AccessTools.Method(slots, "OpenContainer", new[] { typeof(Container) }) : null;
                if (open == null)
                {
                    BelbetraPlugin.Log.LogWarning("BelbetraBackpacks: SeneaL UI is installed but its container hook was not found, the slots may show at the right edge.");
                    return;
                }
                new Harmony("welbevik.BelbetraBackpacks.seneal").Patch(open, new HarmonyMethod(typeof(BelbetraBackpacks), "SeneaOpenContainer"));
                BelbetraPlugin.Log.LogInfo("BelbetraBackpacks: SeneaL UI does not draw the portal and ship slots, the dock under its inventory does.");
            }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogWarning("BelbetraBackpacks: SeneaL UI could not be patched (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Harmony prefix: swapping the proxy argument for null makes the patched method see no
        /// container.
        /// </summary>
        internal static void SeneaOpenContainer(ref Container c)
        {
            if (IsProxy(c)) c = null;
        }

        /// <summary>
        /// The UI mod's inventory panel, or null when the path is not there.
        /// </summary>
        private static RectTransform SeneaPanel(InventoryGui gui)
        {
            try
            {
                return gui != null && gui.m_inventoryRoot != null ? gui.m_inventoryRoot.Find("SeneaLUI_Inventory/panel") as RectTransform : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Cached check that the UI mod is loaded and its switch is on; a failed check counts as
        /// not loaded.
        /// </summary>
        private static bool UiModOwnsContainers
        {
            get
            {
                if (!uiModOwnsContainers.HasValue)
                {
                    try
                    {
                        uiModOwnsContainers = (compatSeneaL == null || compatSeneaL.Value) && BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("seneaL.valheim.ui");
                    }
                    catch
                    {
                        uiModOwnsContainers = false;
                    }
                }
                return uiModOwnsContainers.Value;
            }
        }

        /// <summary>
        /// Moves the chest grid into the dock frame. The first call after unparking records the
        /// grid's parent, sibling index and layout and the chest panel's scale for Unpark. The grid
        /// is sized to the slot grid's cells, the frame adds Pad on each side, and the dock fits
        /// button, gap and frame. Example: a 4x2 grid with element space 70 gives 280x140, a
        /// 296x156 frame and a dock 352 by 156. The chest panel is scaled to zero, hiding it while
        /// it stays active.
        /// </summary>
        private static void Park(InventoryGui gui, Inventory inv)
        {
            InventoryGrid grid = gui.ContainerGrid;
            if (grid == null) return;
            RectTransform rt = (RectTransform)grid.transform;
            if (!parked)
            {
                homeParent = rt.parent;
                homeIndex = rt.GetSiblingIndex();
                homeAMin = rt.anchorMin;
                homeAMax = rt.anchorMax;
                homePivot = rt.pivot;
                homeSize = rt.sizeDelta;
                homePos = rt.anchoredPosition;
                homeScale = rt.localScale;
                chestPanel = gui.m_container;
                chestScale = chestPanel.localScale;
                parked = true;
                if (!logged)
                {
                    logged = true;
                    BelbetraPlugin.Log.LogInfo("BELBETRA backpack dock: inventory panel " + Describe(gui.m_player) + ", its grid " + Describe((RectTransform)gui.m_playerGrid.transform) + ", the chest panel " + Describe(gui.m_container) + ", the chest grid " + Describe(rt) + " (element space " + grid.m_elementSpace + ").");
                }
            }
            if (rt.parent != frameRt) rt.SetParent(frameRt, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.localScale = Vector3.one;
            Vector2 size = new Vector2(inv.GetWidth() * grid.m_elementSpace, inv.GetHeight() * grid.m_elementSpace);
            rt.sizeDelta = size;
            rt.anchoredPosition = new Vector2(Pad, -Pad);
            frameRt.sizeDelta = size + new Vector2(2 * Pad, 2 * Pad);
            dockRt.sizeDelta = new Vector2(ButtonSize + Gap + frameRt.sizeDelta.x, Mathf.Max(ButtonSize, frameRt.sizeDelta.y));
            chestPanel.localScale = Vector3.zero;
        }

        /// <summary>
        /// Puts the chest grid back where Park found it and restores the chest panel's scale; does
        /// nothing when not parked.
        /// </summary>
        private static void Unpark(InventoryGui gui)
        {
            if (!parked) return;
            parked = false;
            InventoryGrid grid = gui.ContainerGrid;
            if (grid != null && homeParent != null)
            {
                RectTransform rt = (RectTransform)grid.transform;
                rt.SetParent(homeParent, false);
                rt.SetSiblingIndex(homeIndex);
                rt.anchorMin = homeAMin;
                rt.anchorMax = homeAMax;
                rt.pivot = homePivot;
                rt.sizeDelta = homeSize;
                rt.anchoredPosition = homePos;
                rt.localScale = homeScale;
            }
            if (chestPanel != null) chestPanel.localScale = chestScale;
        }

        private static string Describe(RectTransform rt)
        {
            return rt.name + " [anchors " + rt.anchorMin + rt.anchorMax + " pivot " + rt.pivot + " size " + rt.rect.size + " pos " + rt.anchoredPosition + "]";
        }

        /// <summary>
        /// Sets the dock's top left under the player panel, DockGap lower. With the UI mod's panel
        /// it starts at that panel's bottom-left corner; otherwise at the player grid's left edge
        /// and the lower of the panel's and grid root's bottoms. Does nothing while the dock is
        /// inactive.
        /// </summary>
        internal static void PlaceDock()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || dockRt == null || !dock.activeSelf) return;
            if (UiModOwnsContainers)
            {
                RectTransform panel = SeneaPanel(gui);
                if (panel != null)
                {
                    Vector3[] corners = new Vector3[4];
                    panel.GetWorldCorners(corners);
                    // GetWorldCorners puts the bottom-left corner first.
                    dockRt.position = corners[0];
                    dockRt.anchoredPosition += new Vector2(0f, -DockGap);
                    return;
                }
            }
            Vector3[] panelCorners = new Vector3[4];
            Vector3[] gridCorners = new Vector3[4];
            Vector3[] rootCorners = new Vector3[4];
            gui.m_player.GetWorldCorners(panelCorners);
            ((RectTransform)gui.m_playerGrid.transform).GetWorldCorners(gridCorners);
            float bottom = panelCorners[0].y;
            if (gui.m_playerGrid.m_gridRoot != null)
            {
                gui.m_playerGrid.m_gridRoot.GetWorldCorners(rootCorners);
                bottom = Mathf.Min(bottom, rootCorners[0].y);
            }
            dockRt.position = new Vector3(gridCorners[0].x, bottom, panelCorners[0].z);
            dockRt.anchoredPosition += new Vector2(0f, -DockGap);
        }

        /// <summary>
        /// Keeps the dock in step with the open container, from both UpdateContainer and Update.
        /// The proxy with a worn slot grid shows the dock at full opacity and parks the grid;
        /// another container unparks and hides it at once; no container fades it out over a quarter
        /// second while clicks pass through. Exceptions are logged so the GUI keeps running.
        /// </summary>
        private static void Refresh(InventoryGui gui)
        {
            try
            {
                // A new GUI instance drops the recorded parked state without restoring it.
                if (gui != dockGui)
                {
                    dockGui = gui;
                    parked = false;
                    chestPanel = null;
                    homeParent = null;
                }
                Container container = CurrentContainer.GetValue(gui) as Container;
                // Only the proxy counts, and its grid is always the one of the backpack worn now.
                ItemDrop.ItemData item = IsProxy(container) ? Equipped(Player.m_localPlayer) : null;
                Inventory extras = item != null ? ExtrasOf(item) : null;
                if (extras == null)
                {
                    if (container != null && !IsProxy(container))
                    {
                        Unpark(gui);
                        if (dock != null && dock.activeSelf) dock.SetActive(false);
                        return;
                    }
                    if (dock != null && dock.activeSelf)
                    {
                        dockFade = Mathf.MoveTowards(dockFade, 0f, Time.unscaledDeltaTime / 0.25f);
                        dockGroup.alpha = dockFade;
                        dockGroup.blocksRaycasts = false;
                        if (dockFade <= 0f) dock.SetActive(false);
                    }
                    return;
                }
                if (UiModOwnsContainers) PatchSeneaL();
                if (dock == null) BuildDock(gui);
                if (dock == null) return;
                dockFade = 1f;
                dockGroup.alpha = 1f;
                dockGroup.blocksRaycasts = true;
                if (!dock.activeSelf) dock.SetActive(true);
                Park(gui, extras);
                bool hidden = Hidden;
                // The frame follows the Hidden toggle; the button stays and dims while hidden.
                if (frame.activeSelf == hidden) frame.SetActive(!hidden);
                toggleIcon.color = hidden ? new Color(1f, 1f, 1f, 0.45f) : Color.white;
            }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogWarning("BELBETRA backpack dock: " + e.Message);
            }
        }

        /// <summary>
        /// Icon of a prefab, cached by name; a cached null is looked up again on the next call.
        /// </summary>
        private static Sprite IconOf(string prefab)
        {
            Sprite icon;
            if (icons.TryGetValue(prefab, out icon) && icon != null) return icon;
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            icon = drop != null && drop.m_itemData.m_shared.m_icons.Length != 0 ? drop.m_itemData.m_shared.m_icons[0] : null;
            icons[prefab] = icon;
            return icon;
        }

        /// <summary>
        /// Builds once a 128x128 white texture whose alpha draws a fixed shape with soft edges,
        /// used to mark empty lighter cells. HideAndDontSave keeps texture and sprite from being
        /// unloaded as unused.
        /// </summary>
        private static Sprite LightSprite()
        {
            if (lightSprite != null) return lightSprite;
            Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.hideFlags = HideFlags.HideAndDontSave;
            float[] xs = { -17f, 17f, 10f, -10f };
            float[] ys = { -16f, -16f, 5f, 5f };
            for (int py = 0; py < 128; py++)
            {
                for (int px = 0; px < 128; px++)
                {
                    float x = (px - 63.5f) / 1.7f;
                    float y = (py - 63.5f) / 1.7f + 0.75f;
                    float edge = -1e9f;
                    for (int corner = 0; corner < 4; corner++)
                    {
                        int next = (corner + 1) % 4;
                        float dx = xs[next] - xs[corner];
                        float dy = ys[next] - ys[corner];
                        float length = Mathf.Sqrt(dx * dx + dy * dy);
                        // edge ends as the largest signed distance of the point to the four sides;
                        // body turns it into alpha with a soft edge, bar and wedge are cut out of
                        // it and ring is drawn on top.
                        edge = Mathf.Max(edge, -(dx * (y - ys[corner]) - dy * (x - xs[corner])) / length);
                    }
                    float body = Mathf.Clamp01(0.5f - edge * 1.7f);
                    float ring = Mathf.Clamp01(0.5f - (Mathf.Abs(Mathf.Sqrt(x * x + (y - 9f) * (y - 9f)) - 6.75f) - 1.75f) * 1.7f);
                    float absX = Mathf.Abs(x);
                    float bar = Mathf.Clamp01(0.5f - Mathf.Max(absX - 2.2f, Mathf.Abs(y + 2.25f) - 3.75f) * 1.7f);
                    float wedge = Mathf.Clamp01(0.5f - Mathf.Max((absX - 6f * (y + 13f) / 7f) * 0.759f, y + 6f) * 1.7f);
                    texture.SetPixel(px, py, new Color(1f, 1f, 1f, Mathf.Max(body * (1f - Mathf.Max(bar, wedge)), ring)));
                }
            }
            texture.Apply();
            lightSprite = Sprite.Create(texture, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 100f);
            lightSprite.hideFlags = HideFlags.HideAndDontSave;
            return lightSprite;
        }

        /// <summary>
        /// Puts a faint mark in every empty cell of the lighter rows in the player grid, only for
        /// the worn inventory. Element index i is cell (i % width, i / width).
        /// </summary>
        private static void LightMarks(InventoryGrid grid, Inventory inv)
        {
            List<InventoryElement> elements = Elements.GetValue(grid) as List<InventoryElement>;
            if (elements == null || wornItem == null || inv != wornInventory) return;
            int width = inv.GetWidth();
            Sprite sprite = LightSprite();
            for (int index = 0; index < elements.Count; index++)
            {
                int x = index % width;
                int y = index / width;
                if (IsLightRow(y) && inv.GetItemAt(x, y) == null)
                {
                    Image icon = elements[index].m_icon;
                    icon.enabled = true;
                    icon.sprite = sprite;
                    icon.color = LightTint;
                }
            }
        }

        /// <summary>
        /// Slot grid contexts, weakly keyed so a dropped inventory frees its entry.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Inventory, State> states = new System.Runtime.CompilerServices.ConditionalWeakTable<Inventory, State>();

        /// <summary>
        /// One slot grid cell: the prefabs it takes, a cap per prefab, and the weight factor of its
        /// contents.
        /// </summary>
        internal sealed class Slot
        {
            public Kind Kind;
            public string[] Items = new string[0];
            public int[] Caps = new int[0];
            public float Factor = 1f;

            /// <summary>
            /// Cap for a prefab, or 0 when the cell does not list it.
            /// </summary>
            public int CapOf(string prefab)
            {
                for (int index = 0; index < Items.Length; index++)
                {
                    if (Items[index] == prefab) return Caps[index];
                }
                return 0;
            }
        }

        internal enum Kind
        {
            Portal,
            Boat,
            Dead
        }

        // Context of every backpack's portal and ship slots: the item (for rebinding when a move
        // gives it another item instance) and its level.
        internal sealed class State { public ItemDrop.ItemData Item; public int Level; }

        // One backpack instance's contents, per instance (keyed on the item), not one per level.
        private sealed class Pair { public int Level; public Inventory Rows; public Inventory Extras; }
        /// <summary>
        /// Weakly keyed, so a dropped item takes its pair with it.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, Pair> pairs = new ConditionalWeakTable<ItemDrop.ItemData, Pair>();

        /// <summary>
        /// Polls four times a second for the local player: RestoreWorn, Reconcile and Learn, each
        /// in its own try so one failure does not skip the others. The UI mod hook is also tried
        /// here, though PatchSeneaL acts only once.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        internal static class UpdatePatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Time.unscaledTime < nextCheck) return;
                nextCheck = Time.unscaledTime + 0.25f;
                if (UiModOwnsContainers) PatchSeneaL();
                try { RestoreWorn(__instance); }
                catch (Exception e) { BelbetraPlugin.Log.LogWarning("BELBETRA backpack: " + e); }
                try { Reconcile(__instance); }
                catch (Exception e) { BelbetraPlugin.Log.LogWarning("BELBETRA backpack: " + e); }
                try { Learn(__instance); }
                catch (Exception e) { BelbetraPlugin.Log.LogWarning("BELBETRA backpack: " + e); }
            }
        }

        /// <summary>
        /// Saves the character with only its own rows.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Save", new Type[] { typeof(ZPackage) })]
        internal static class SavePatch
        {
            // Runs early: drops stale worn state, marks the worn backpack and collapses the rows
            // into it (release false), so the saved inventory has its own rows and the item
            // carries the added ones. __state records that a collapse happened.
            [HarmonyPriority(800)]
            private static void Prefix(Player __instance, out ItemDrop.ItemData __state)
            {
                __state = null;
                if (__instance == Player.m_localPlayer && wornItem != null && wornPlayer != __instance) Forget();
                if (__instance == Player.m_localPlayer) MarkWorn(__instance);
                if (__instance != Player.m_localPlayer || wornItem == null || busy) return;
                __state = wornItem;
                Collapse(false);
            }

            // Runs late: expands again only when the prefix collapsed.
            [HarmonyPriority(0)]
            private static void Postfix(Player __instance, ItemDrop.ItemData __state)
            {
                if (__state != null) Reconcile(__instance);
            }
        }

        /// <summary>
        /// Before the tombstone is made, the added rows go back into the backpack's stored data;
        /// the next poll expands again if a backpack is still worn.
        /// </summary>
        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        internal static class TombPatch
        {
            [HarmonyPriority(800)]
            private static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer && wornItem != null && wornPlayer != __instance) Forget();
                if (__instance == Player.m_localPlayer && wornItem != null && !busy) Collapse(false);
            }
        }

        /// <summary>
        /// When something else resizes the inventory while rows are added, the request is read as
        /// counting the added rows too: they are subtracted and the rows collapsed before the
        /// resize, and the postfix expands again from the new own rows. Example: 1 added row and a
        /// request for 6 rows gives 5 own rows.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetInventorySize")]
        internal static class SizePatch
        {
            [HarmonyPriority(900)]
            private static void Prefix(Player __instance, ref int rows)
            {
                if (__instance == Player.m_localPlayer && wornItem != null && wornPlayer != __instance) Forget();
                if (busy || __instance != Player.m_localPlayer || wornItem == null) return;
                rows = Mathf.Max(0, rows - addedRows);
                Collapse(false);
            }

            private static void Postfix(Player __instance)
            {
                Reconcile(__instance);
            }
        }

        /// <summary>
        /// Lightens the worn inventory's lighter rows: each item there except the backpack saves (1
        /// - factor) of its weight, and the total never drops below 0. Example: factor 0.75 and 40
        /// weight in those rows lower the total by 10.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "UpdateTotalWeight")]
        internal static class RowWeightPatch
        {
            private static void Postfix(Inventory __instance)
            {
                if (wornItem == null || __instance != wornInventory || TotalWeight == null) return;
                float factor = RowFactor(LevelOf(wornItem));
                if (factor >= 1f) return;
                float saved = 0f;
                foreach (ItemDrop.ItemData item in (List<ItemDrop.ItemData>)InvList.GetValue(__instance))
                {
                    if (InLightRow(item) && item != wornItem) saved += item.GetWeight(-1) * (1f - factor);
                }
                TotalWeight.SetValue(__instance, Mathf.Max(0f, (float)TotalWeight.GetValue(__instance) - saved));
            }
        }

        /// <summary>
        /// Adds the worn level's carry bonus, scaled by the game's carry weight rate, for the local
        /// player only.
        /// </summary>
        [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
        internal static class MaxCarryPatch
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                int level = LevelOf(Equipped(__instance));
                if (level >= 0) __result += Carry(level) * Game.m_carryWeightRate;
            }
        }

        /// <summary>
        /// Placement of an amount at a cell: refuses the worn backpack in its own rows, and for a
        /// slot grid lowers amount, capped first by the stack, to what the cell allows, refusing
        /// when that is 0.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        internal static class AddAtPatch
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref int amount, int x, int y, ref bool __result)
            {
                if (InOwnRows(__instance, item, y))
                {
                    __result = false;
                    return false;
                }
                State state;
                if (!Mine(__instance, out state)) return true;
                int allowed = Allowed(__instance, state, item, Mathf.Min(amount, item.m_stack), x, y);
                if (allowed <= 0)
                {
                    __result = false;
                    return false;
                }
                amount = allowed;
                return true;
            }
        }

        /// <summary>
        /// Placement at a position accepts a slot grid cell only when the whole stack fits there.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        internal static class AddPosPatch
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
            {
                if (InOwnRows(__instance, item, pos.y))
                {
                    __result = false;
                    return false;
                }
                State state;
                if (!Mine(__instance, out state)) return true;
                if (Allowed(__instance, state, item, item.m_stack, pos.x, pos.y) < item.m_stack)
                {
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Slot grids never take items without a cell; pickups into the worn inventory reach them
        /// through DockPickupPatch instead.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
        internal static class AddAnywherePatch
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                State state;
                if (!Mine(__instance, out state)) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Slot grids always report no room, so general room checks never choose them.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "CanAddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
        internal static class CanAddPatch
        {
            private static void Postfix(Inventory __instance, ref bool __result)
            {
                State state;
                if (Mine(__instance, out state)) __result = false;
            }
        }

        /// <summary>
        /// Slot grids offer no empty slot to any search, so items reach them only through placement
        /// at a cell.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
        internal static class EmptySlotPatch
        {
            private static bool Prefix(Inventory __instance, ref Vector2i __result)
            {
                State state;
                if (!Mine(__instance, out state)) return true;
                __result = new Vector2i(-1, -1);
                return false;
            }
        }

        /// <summary>
        /// Nor a stack to fill.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "FindFreeStackItem")]
        internal static class FreeStackItemPatch
        {
            private static bool Prefix(Inventory __instance, ref ItemDrop.ItemData __result)
            {
                State state;
                if (!Mine(__instance, out state)) return true;
                __result = null;
                return false;
            }
        }

        /// <summary>
        /// Nor any stack space.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "FindFreeStackSpace")]
        internal static class FreeStackSpacePatch
        {
            private static bool Prefix(Inventory __instance, ref int __result)
            {
                State state;
                if (!Mine(__instance, out state)) return true;
                __result = 0;
                return false;
            }
        }

        /// <summary>
        /// Nor an empty slot for HaveEmptySlot.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "HaveEmptySlot")]
        internal static class HaveEmptyPatch
        {
            private static bool Prefix(Inventory __instance, ref bool __result)
            {
                State state;
                if (!Mine(__instance, out state)) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Counts in the worn inventory include matching items in the backpack's slots, so checks
        /// against that inventory see them.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "CountItems")]
        internal static class DockCountPatch
        {
            private static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
            {
                if (name == null) return;
                Inventory extras = DockOf(__instance);
                if (extras == null) return;
                foreach (ItemDrop.ItemData item in extras.GetAllItems())
                {
                    if (DockHolds(item, name, quality, matchWorldLevel)) __result += item.m_stack;
                }
            }
        }

        /// <summary>
        /// HaveItem on the worn inventory also finds items that lie only in the slots.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "HaveItem", new Type[] { typeof(string), typeof(bool) })]
        internal static class DockHavePatch
        {
            private static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
            {
                if (__result || name == null) return;
                Inventory extras = DockOf(__instance);
                if (extras == null) return;
                foreach (ItemDrop.ItemData item in extras.GetAllItems())
                {
                    if (DockHolds(item, name, -1, matchWorldLevel))
                    {
                        __result = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Before items are removed by name from the worn inventory, matching slot items are taken
        /// first and amount is lowered by what they gave, so the original removes only the rest.
        /// The take is logged when the slots hold any.
        /// </summary>
        [HarmonyPriority(800)]
        [HarmonyPatch(typeof(Inventory), "RemoveItem", new Type[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
        internal static class DockTakePatch
        {
            [HarmonyPriority(800)]
            private static void Prefix(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased)
            {
                if (name == null || amount <= 0) return;
                Inventory extras = DockOf(__instance);
                if (extras == null)
                {
                    // The take aimed at the local inventory, but DockOf saw no slot grid; logged
                    // to trace that case.
                    if (wornItem != null && ExtrasOf(wornItem) != null && __instance == Player.m_localPlayer?.GetInventory())
                    {
                        BelbetraPlugin.Log.LogInfo("BELBETRA backpack: take of " + amount + " x " + name + " - the dock is not seen (worn inventory differs)");
                    }
                    return;
                }
                int held = 0;
                foreach (ItemDrop.ItemData item in extras.GetAllItems())
                {
                    if (DockHolds(item, name, itemQuality, worldLevelBased)) held += item.m_stack;
                }
                if (held > 0)
                {
                    BelbetraPlugin.Log.LogInfo("BELBETRA backpack: take of " + amount + " x " + name + " (quality " + itemQuality + ", world level " + worldLevelBased + "), the dock holds " + held + ".");
                }
                foreach (ItemDrop.ItemData item in extras.GetAllItems().ToList())
                {
                    if (amount <= 0) return;
                    if (DockHolds(item, name, itemQuality, worldLevelBased))
                    {
                        int take = Math.Min(item.m_stack, amount);
                        // Only what the removal confirms is subtracted from amount.
                        if (extras.RemoveItem(item, take)) amount -= take;
                    }
                }
            }
        }

        /// <summary>
        /// Pickups into the worn inventory fill slot cells first, row by row, through the cell
        /// placement overload and its caps. When no stack remains the add reports success; a
        /// remainder goes on to the normal add. Skipped while busy, so items moved by Expand and
        /// Collapse stay in the inventory.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
        internal static class DockPickupPatch
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (busy || item == null || item.m_stack <= 0 || AddAt == null) return true;
                Inventory extras = DockOf(__instance);
                if (extras == null || IsBackpack(item)) return true;
                State state;
                if (!states.TryGetValue(extras, out state)) return true;
                try
                {
                    for (int y = 0; y < extras.GetHeight() && item.m_stack > 0; y++)
                    {
                        for (int x = 0; x < extras.GetWidth() && item.m_stack > 0; x++)
                        {
                            int allowed = Allowed(extras, state, item, item.m_stack, x, y);
                            if (allowed > 0) AddAt.Invoke(extras, new object[] { item, allowed, x, y, false });
                        }
                    }
                }
                catch (Exception e)
                {
                    BelbetraPlugin.Log.LogWarning("BELBETRA backpack: the dock could not take the pickup (" + e.Message + ")");
                    return true;
                }
                if (item.m_stack > 0) return true;
                __result = true;
                return false;
            }
        }

        /// <summary>
        /// When the worn inventory has no room, it still reports room if the slots can take the
        /// whole stack; a stack of 0 or less stands for the item's own stack.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "CanAddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
        internal static class DockRoomPatch
        {
            private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
            {
                if (__result || item == null || IsBackpack(item)) return;
                Inventory extras = DockOf(__instance);
                if (extras == null) return;
                if (DockRoom(extras, item) >= (stack <= 0 ? item.m_stack : stack)) __result = true;
            }
        }

        /// <summary>
        /// Backpack items weigh their own weight plus ContentWeight.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeight")]
        internal static class WeightPatch
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                if (Prefabs.Count == 0 || __instance.m_dropPrefab == null) return;
                if (LevelOf(__instance) >= 0) __result += ContentWeight(__instance);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        internal static class EquipPatch
        {
            /// <summary>
            /// Refuses to wear a backpack lying in the worn backpack's added rows, since the switch
            /// would release those rows while it sits in them. Otherwise any other worn backpack is
            /// taken off first, so only one is worn.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!IsBackpack(item)) return true;
                Inventory inv = __instance.GetInventory();
                if (__instance == Player.m_localPlayer && wornItem != null && ReferenceEquals(wornPlayer, __instance) && item != wornItem && InWindow(item) && inv.ContainsItem(item))
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Take it out of the backpack's rows first", 0, null, false);
                    __result = false;
                    return false;
                }
                foreach (ItemDrop.ItemData other in inv.GetEquippedItems().Where(i => i != item && IsBackpack(i)).ToList())
                {
                    __instance.UnequipItem(other, false);
                    if (__instance == Player.m_localPlayer)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "One backpack at a time: " + other.m_shared.m_name + " taken off", 0, null, false);
                    }
                }
                return true;
            }

            /// <summary>
            /// After a backpack is worn outside a drag, the rows expand at once; if the inventory
            /// is open with no container, the proxy opens so the slots appear.
            /// </summary>
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (__instance != Player.m_localPlayer || !IsBackpack(item) || !item.m_equipped || moving) return;
                Reconcile(Player.m_localPlayer);
                if (!InventoryGui.IsVisible() || ExtrasOf(item) == null) return;
                InventoryGui gui = InventoryGui.instance;
                if (gui != null && CurrentContainer.GetValue(gui) == null) gui.Show(Proxy(Player.m_localPlayer, item), 1);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        internal static class UnequipPatch
        {
            /// <summary>
            /// After a backpack is taken off outside a drag, the rows collapse at once; an open
            /// proxy closes when no backpack remains worn.
            /// </summary>
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (__instance != Player.m_localPlayer || !IsBackpack(item) || moving) return;
                Reconcile(Player.m_localPlayer);
                if (!InventoryGui.IsVisible()) return;
                InventoryGui gui = InventoryGui.instance;
                if (gui != null && IsProxy(CurrentContainer.GetValue(gui) as Container) && Equipped(Player.m_localPlayer) == null && CloseContainer != null)
                {
                    CloseContainer.Invoke(gui, null);
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        internal static class MovePatch
        {
            /// <summary>
            /// Detects a drag in the player grid whose dragged item or target is the worn backpack;
            /// sets moving so the equip hooks leave the swap alone and hands the worn item to the
            /// finalizer.
            /// </summary>
            private static void Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, ref ItemDrop.ItemData __state)
            {
                __state = null;
                Player player = Player.m_localPlayer;
                if (wornItem == null || player == null || !ReferenceEquals(wornPlayer, player) || grid == null || DragGo == null || DragGo.GetValue(__instance) == null) return;
                Inventory inv = player.GetInventory();
                if (grid.GetInventory() != inv || !ReferenceEquals(DragInventory.GetValue(__instance), inv)) return;
                if (!ReferenceEquals(DragItem.GetValue(__instance), wornItem) && item != wornItem) return;
                moving = true;
                __state = wornItem;
            }

            /// <summary>
            /// A finalizer runs even when OnSelectedItem throws; it rebinds and passes the
            /// exception on unchanged.
            /// </summary>
            private static Exception Finalizer(Exception __exception, ItemDrop.ItemData __state)
            {
                if (__state != null) Rebind(__state);
                return __exception;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        internal static class CarryPatch
        {
            /// <summary>
            /// When the recipe makes a backpack and consumes a backpack prefab, the first matching
            /// backpack's data is copied into carried for CarryAddPatch.
            /// </summary>
            private static void Prefix(InventoryGui __instance, Player player)
            {
                carried = null;
                Recipe recipe = CraftRecipe != null ? CraftRecipe.GetValue(__instance) as Recipe : null;
                if (recipe == null || recipe.m_item == null || !IsPackPrefab(recipe.m_item.gameObject)) return;
                foreach (Piece.Requirement requirement in recipe.m_resources)
                {
                    if (requirement.m_resItem == null || !IsPackPrefab(requirement.m_resItem.gameObject)) continue;
                    foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                    {
                        if (item.m_shared.m_name != requirement.m_resItem.m_itemData.m_shared.m_name) continue;
                        carried = new Dictionary<string, string>();
                        string data;
                        // The worn pack's rows live in the inventory, where they stay once the pack
                        // is taken, so only its slots are carried.
                        if (item != wornItem && item.m_customData != null && item.m_customData.TryGetValue(RowsKey, out data)) carried[RowsKey] = data;
                        if (item.m_customData != null && item.m_customData.TryGetValue(ExtrasKey, out data)) carried[ExtrasKey] = data;
                        return;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        internal static class CarryDonePatch
        {
            /// <summary>
            /// Clears carried after crafting, so unused data does not reach a later item.
            /// </summary>
            private static void Postfix()
            {
                carried = null;
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
        internal static class CarryAddPatch
        {
            // A backpack added through this overload takes the carried custom data; its cached
            // contents are dropped so PairOf reads the new data. carried is used once.
            private static void Postfix(ItemDrop.ItemData __result)
            {
                if (carried == null || __result == null || !IsBackpack(__result)) return;
                if (__result.m_customData == null) __result.m_customData = new Dictionary<string, string>();
                foreach (KeyValuePair<string, string> entry in carried) __result.m_customData[entry.Key] = entry.Value;
                carried = null;
                pairs.Remove(__result);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Show", new Type[] { typeof(Container), typeof(int) })]
        internal static class ShowPatch
        {
            // Opening the inventory without a container opens the proxy when the worn backpack has
            // slots.
            private static void Prefix(ref Container container)
            {
                if (container != null) return;
                Player player = Player.m_localPlayer;
                ItemDrop.ItemData item = Equipped(player);
                if (item == null || ExtrasOf(item) == null) return;
                try
                {
                    container = Proxy(player, item);
                }
                catch (Exception e)
                {
                    BelbetraPlugin.Log.LogWarning("BELBETRA backpack: the dock could not be opened (" + e.Message + ")");
                }
            }
        }

        [HarmonyPatch(typeof(Container), "IsOwner")]
        internal static class OwnerPatch
        {
            /// <summary>
            /// The proxy always counts as owned.
            /// </summary>
            private static bool Prefix(Container __instance, ref bool __result)
            {
                if (!IsProxy(__instance)) return true;
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), "SetInUse")]
        internal static class InUsePatch
        {
            /// <summary>
            /// The proxy has only a Container component, so marking it in use is skipped.
            /// </summary>
            private static bool Prefix(Container __instance)
            {
                return !IsProxy(__instance);
            }
        }

        [HarmonyPatch(typeof(Container), "StackAll")]
        internal static class StackAllPatch
        {
            /// <summary>
            /// Stack-all from the proxy is skipped.
            /// </summary>
            private static bool Prefix(Container __instance)
            {
                return !IsProxy(__instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        internal static class SwapPatch
        {
            /// <summary>
            /// A drop of a whole stack onto an item of another kind or quality, or onto an
            /// unstackable item, swaps them. The swap goes ahead only when each item may lie in the
            /// other's cell; partial stacks and same-kind stacking take the normal path.
            /// </summary>
            private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result)
            {
                Inventory inv = __instance.GetInventory();
                ItemDrop.ItemData target = inv?.GetItemAt(pos.x, pos.y);
                if (target == null || item == null || fromInventory == null || target == item || item.m_stack != amount) return true;
                bool swap = target.m_shared.m_name != item.m_shared.m_name || (item.m_shared.m_maxQuality > 1 && target.m_quality != item.m_quality) || target.m_shared.m_maxStackSize == 1;
                if (!swap) return true;
                if (SwapFits(inv, item, pos.x, pos.y) && SwapFits(fromInventory, target, item.m_gridPos.x, item.m_gridPos.y)) return true;
                __result = false;
                return false;
            }

            /// <summary>
            /// A slot grid takes a swapped item only when its cell lists it with a cap of at least
            /// its stack; the worn backpack may not enter its own rows.
            /// </summary>
            private static bool SwapFits(Inventory inv, ItemDrop.ItemData item, int x, int y)
            {
                if (InOwnRows(inv, item, y)) return false;
                State state;
                if (!Mine(inv, out state)) return true;
                if (IsBackpack(item)) return false;
                Slot slot = SlotAt(state.Level, x, y);
                return slot.Kind != Kind.Dead && slot.CapOf(PrefabOf(item)) >= item.m_stack;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        internal static class CtrlDropPatch
        {
            /// <summary>
            /// With the proxy open, a move-click on an item in the player grid drops it on the
            /// ground instead of moving it into the slots; quest items and a teleporting player do
            /// nothing. An active drag keeps the normal handling.
            /// </summary>
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
            {
                if (mod != InventoryGrid.Modifier.Move || item == null || grid != __instance.m_playerGrid) return true;
                if (!IsProxy(CurrentContainer.GetValue(__instance) as Container)) return true;
                if (DragGo != null && DragGo.GetValue(__instance) != null) return true;
                Player player = Player.m_localPlayer;
                if (player == null || player.IsTeleporting() || item.m_shared.m_questItem) return false;
                if (player.DropItem(grid.GetInventory(), item, item.m_stack))
                {
                    __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        internal static class DockPatch
        {
            /// <summary>
            /// Refresh runs before each container update.
            /// </summary>
            private static void Prefix(InventoryGui __instance)
            {
                Refresh(__instance);
            }

            /// <summary>
            /// While the proxy is open, the archery mod's container-open flag is set false after
            /// each update. A failed write turns this step off for the session.
            /// </summary>
            private static void Postfix(InventoryGui __instance)
            {
                if (!archeryLooked)
                {
                    archeryLooked = true;
                    Type archery = compatArchery == null || compatArchery.Value ? ObriNia.Compat.FindType("BetterArchery.BetterArchery") : null;
                    if (archery != null) archeryContainerOpen = AccessTools.Field(archery, "IsContainerOpen");
                    if (archeryContainerOpen != null)
                    {
                        BelbetraPlugin.Log.LogInfo("BELBETRA backpack: Better Archery found - the backpack's row goes above its quiver rows, and the dock keeps its quiver in place.");
                    }
                }
                if (archeryContainerOpen == null || !IsProxy(CurrentContainer.GetValue(__instance) as Container)) return;
                try
                {
                    archeryContainerOpen.SetValue(null, false);
                }
                catch (Exception e)
                {
                    archeryContainerOpen = null;
                    BelbetraPlugin.Log.LogWarning("BELBETRA backpack: Better Archery's quiver could not be kept in place (" + e.Message + ")");
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        internal static class DockOffPatch
        {
            /// <summary>
            /// Refresh also runs every GUI frame, so the dock fades and hides when no container
            /// update comes.
            /// </summary>
            private static void Postfix(InventoryGui __instance)
            {
                Refresh(__instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        internal static class GridPatch
        {
            /// <summary>
            /// Player grid: marks the lighter cells. Slot grid: hides dead cells and shows a dark
            /// icon of the accepted item in empty ones; a ship cell with several items shows them
            /// in turn every 1.4 seconds. Example: at 5.0 seconds, 5.0 / 1.4 = 3.57, and 3 % 3 = 0
            /// shows the first item.
            /// </summary>
            private static void Postfix(InventoryGrid __instance)
            {
                Inventory inv = __instance.GetInventory();
                if (inv != null && InventoryGui.instance != null && __instance == InventoryGui.instance.m_playerGrid)
                {
                    LightMarks(__instance, inv);
                    return;
                }
                State state;
                if (inv == null || !Mine(inv, out state)) return;
                List<InventoryElement> elements = Elements.GetValue(__instance) as List<InventoryElement>;
                if (elements == null) return;
                int width = inv.GetWidth();
                for (int index = 0; index < elements.Count; index++)
                {
                    InventoryElement element = elements[index];
                    int x = index % width;
                    int y = index / width;
                    Slot slot = SlotAt(state.Level, x, y);
                    bool dead = slot.Kind == Kind.Dead;
                    if (element.gameObject.activeSelf == dead) element.gameObject.SetActive(!dead);
                    if (!dead && inv.GetItemAt(x, y) == null)
                    {
                        Sprite icon = IconOf(slot.Items[slot.Items.Length == 1 ? 0 : (int)(Time.unscaledTime / 1.4f) % slot.Items.Length]);
                        if (icon != null)
                        {
                            element.m_icon.enabled = true;
                            element.m_icon.sprite = icon;
                            element.m_icon.color = Burnt;
                        }
                    }
                }
            }
        }
    }
}
