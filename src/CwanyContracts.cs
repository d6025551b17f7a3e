/*
 * Picks trophy orders, finds and removes the player's order papers, and pays rewards when an order
 * is handed in. Assign keeps only the table entries whose trophy prefab exists and whose boss
 * global key is set, then stores the chosen index in a CwanyState. That state's Tier and Contract
 * give the paper's prefab name through ItemName, which Paper, RemovePaper, GivePaper and the
 * tooltip patch all match against. Pay draws basic wares and sometimes crafting scraps; on the top
 * tier, once Moder's key is set, it also counts deliveries toward a key round. Give is the one
 * route for handing over items, and it drops them on the ground when the inventory is full.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ChildrenOfTheAncientHeart;

// Trophy orders and the payment for them: a few basic wares, sometimes crafting scraps,
// and on the top tier a chance at a castle key.
internal static class CwanyContracts
{
    /// <summary>
    /// One order: the trophy prefab to bring, how many are needed, and the global key that must
    /// already be set before it can be drawn (null for none).
    /// </summary>
    internal sealed class Contract
    {
        public string Trophy;
        public int Count;
        public string Boss;
    }

    /// <summary>
    /// Global keys passed to Defeated; a contract whose Boss holds one of these is offered only
    /// once ZoneSystem reports that key as set.
    /// </summary>
    internal const string Elder = "defeated_gdking";
    internal const string Bonemass = "defeated_bonemass";
    internal const string Moder = "defeated_dragon";
    internal const string Yagluth = "defeated_goblinking";

    /// <summary>
    /// Compared against UnityEngine.Random.value in Pay, so roughly one payment in two adds the
    /// leather scraps and thread.
    /// </summary>
    private const float MaterialChance = 0.5f;

    /// <summary>
    /// Thresholds on the top-tier delivery count: Pay maps counts 1-2 to round 0, 3-5 to round 1,
    /// 6-8 to round 2, and 9 or more to round 3.
    /// </summary>
    internal static readonly int[] KeyRounds = { 3, 6, 9 };

    private static Contract C(string trophy, int count, string boss = null)
    {
        return new Contract { Trophy = trophy, Count = count, Boss = boss };
    }

    /// <summary>
    /// Entries are drawn by index, and saved state stores only that index, so a stored position
    /// points at whatever entry now sits there.
    /// </summary>
    internal static readonly Contract[] All =
    {
        C("TrophyDeer", 5), C("TrophyBoar", 6), C("TrophyNeck", 3),
        C("TrophyGreydwarf", 3), C("TrophySkeleton", 3), C("TrophyGreydwarfBrute", 3),
        C("TrophyGreydwarfShaman", 2), C("TrophyFrostTroll", 3), C("TrophyBjorn", 2), C("TrophyHare", 1, Yagluth),
        C("TrophyDraugr", 3, Elder), C("TrophyBlob", 3, Elder), C("TrophyLeech", 3, Elder),
        C("TrophySurtling", 1, Elder), C("TrophyBjornUndead", 1, Elder),
        C("TrophyWolf", 3, Bonemass), C("TrophyHatchling", 3, Bonemass), C("TrophyFenring", 2, Bonemass),
        C("TrophyGoblin", 3, Moder), C("TrophyLox", 1, Moder), C("TrophyDeathsquito", 2, Moder),
        C("TrophySeeker", 3, Yagluth), C("TrophyGjall", 1, Yagluth), C("TrophySeekerBrute", 1, Yagluth), C("TrophyTick", 2, Yagluth)
    };

    /// <summary>
    /// Indexed by CwanyState.Tier, which Load clamps to 0..2 to match these three rows; every row
    /// is the same All array, so each tier draws from one list.
    /// </summary>
    internal static readonly Contract[][] Pool = { All, All, All };

    // Basic wares and the most of each that can be paid.
    private static readonly KeyValuePair<string, int>[] Basics =
    {
        new KeyValuePair<string, int>("Wood", 20), new KeyValuePair<string, int>("Stone", 20),
        new KeyValuePair<string, int>("Resin", 10), new KeyValuePair<string, int>("GreydwarfEye", 5),
        new KeyValuePair<string, int>("ArrowFlint", 20)
    };

    /// <summary>
    /// A null or empty boss counts as defeated, so unbound orders always pass; a named key reads as
    /// false while ZoneSystem is not yet up.
    /// </summary>
    internal static bool Defeated(string boss)
    {
        return string.IsNullOrEmpty(boss) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(boss));
    }

    // One contract = one prefab, named by its place in the table.  All tiers share the
    // same table, so the tier does not enter the name.
    internal static string ItemName(int tier, int index)
    {
        // Index 0 becomes "BELBETRA_Contract_1"; the tier is ignored, so reordering All renames every
        // paper already handed out.
        return "BELBETRA_Contract_" + (index + 1);
    }

    /// <summary>
    /// Returns the first inventory stack whose drop prefab has the current paper's name, or null;
    /// with Contract at -1 the name ends in _0, which no table entry produces.
    /// </summary>
    internal static ItemDrop.ItemData Paper(Player player, CwanyState state)
    {
        string want = ItemName(state.Tier, state.Contract);
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (item.m_dropPrefab != null && item.m_dropPrefab.name == want)
            {
                return item;
            }
        }

        return null;
    }

    internal static void RemovePaper(Player player, CwanyState state)
    {
        // With no order assigned there is no paper name to search for.
        if (state.Contract < 0)
        {
            return;
        }

        ItemDrop.ItemData item;
        // RemoveItem takes a whole stack, so looping until Paper finds nothing clears papers
        // spread over several slots.
        while ((item = Paper(player, state)) != null)
        {
            player.GetInventory().RemoveItem(item);
        }

        // A copy on the floor comes off the world too.
        string name = ItemName(state.Tier, state.Contract);
        // Only drops currently loaded in the scene are found; papers lying in unloaded areas are
        // not touched.
        foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (drop.m_itemData == null || drop.m_itemData.m_dropPrefab == null || drop.m_itemData.m_dropPrefab.name != name)
            {
                continue;
            }

            ZNetView netView = drop.GetComponent<ZNetView>();
            if (netView != null && netView.IsValid())
            {
                // Ownership is taken first so that this client, as owner, can remove the networked
                // object for everyone.
                netView.ClaimOwnership();
                netView.Destroy();
            }
        }
    }

    // Hover the paper for what you owe and what you are owed.
    internal static string Tooltip(ItemDrop.ItemData item)
    {
        // A quick prefix test before the table scan; items with no drop prefab or with another
        // name get no brief.
        if (item == null || item.m_dropPrefab == null || !item.m_dropPrefab.name.StartsWith("BELBETRA_Contract_", StringComparison.Ordinal))
        {
            return null;
        }

        // Every tier is scanned, but ItemName ignores the tier, so the first match is always found
        // in row 0, which holds the same contract as the other rows.
        for (int tier = 0; tier < Pool.Length; tier++)
        {
            for (int index = 0; index < Pool[tier].Length; index++)
            {
                if (ItemName(tier, index) != item.m_dropPrefab.name)
                {
                    continue;
                }

                Contract found = Pool[tier][index];
                ItemDrop.ItemData.SharedData trophy = Shared(found.Trophy);
                Player local = Player.m_localPlayer;
                // Progress is capped at the target: with Count 3 and five trophies carried it
                // shows 3/3. With no local player or an unknown trophy it shows 0.
                int have = local != null && trophy != null ? Mathf.Min(found.Count, local.GetInventory().CountItems(trophy.m_name, -1, true)) : 0;
                return "Target: <color=yellow>" + found.Count + " x " + (trophy != null ? trophy.m_name : found.Trophy) + "</color>\n" +
                       "Progress: <color=yellow>" + have + "/" + found.Count + "</color>\n" +
                       "Reward: <color=yellow>Whatever falls off the cart</color>\n" +
                       "Issued by: <color=yellow>Cwanytyp</color>";
            }
        }

        return null;
    }

    internal static void GivePaper(Player player, CwanyState state)
    {
        if (state.Contract >= 0)
        {
            // Give needs a list to record into; the one passed here is thrown away.
            Give(player, ItemName(state.Tier, state.Contract), 1, new List<string>());
        }
    }

    /// <summary>
    /// Looks up an item's shared data by prefab name. It returns null when ObjectDB is not ready or
    /// the prefab is unknown, and Assign uses that to skip orders for trophies that are absent.
    /// </summary>
    internal static ItemDrop.ItemData.SharedData Shared(string prefab)
    {
        GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        return item != null ? item.GetComponent<ItemDrop>().m_itemData.m_shared : null;
    }

    internal static string Describe(CwanyState state)
    {
        if (state.Contract < 0)
        {
            return "";
        }

        // Indexes Pool directly, relying on Tier and Contract having been bounded by Load or
        // Assign.
        Contract c = Pool[state.Tier][state.Contract];
        ItemDrop.ItemData.SharedData trophy = Shared(c.Trophy);
        // Falls back to the raw prefab name when the trophy is unknown; for example, Count 5
        // yields "5× " followed by the localized trophy name.
        return c.Count + "× " + (trophy != null ? Localization.instance.Localize(trophy.m_name) : c.Trophy);
    }

    internal static void Assign(CwanyState state)
    {
        // Indices into the tier's row that can be drawn right now.
        List<int> fit = new List<int>();
        for (int i = 0; i < Pool[state.Tier].Length; i++)
        {
            // Trophies missing from ObjectDB are skipped, so a paper never asks for an item that
            // does not exist in this game.
            if (Shared(Pool[state.Tier][i].Trophy) == null)
            {
                continue;
            }

            // A boss-bound order waits until that boss has fallen.
            if (Defeated(Pool[state.Tier][i].Boss))
            {
                fit.Add(i);
            }
        }

        // When nothing qualifies, the state is left with no order (-1), so Describe returns an
        // empty string and GivePaper and RemovePaper do nothing.
        if (fit.Count == 0)
        {
            BelbetraPlugin.Log.LogError("BELBETRA: no trophy of contract position " + (state.Tier + 1) + " exists in this game.");
            state.Contract = -1;
            return;
        }

        // A uniform pick: the int overload of Random.Range excludes its upper bound, so any index
        // from 0 to fit.Count-1 can come up.
        state.Contract = fit[UnityEngine.Random.Range(0, fit.Count)];
    }

    internal static List<string> Pay(Player player, CwanyState state)
    {
        List<string> given = new List<string>();

        // One basic kind per tier step, a random amount of each.
        List<KeyValuePair<string, int>> bag = new List<KeyValuePair<string, int>>(Basics);
        // The loop runs from 0 to Tier inclusive, so tier 0 pays one basic kind and tier 2 pays
        // three; no kind is paid twice, because each one leaves the bag once paid.
        for (int kinds = 0; kinds <= state.Tier && bag.Count > 0; kinds++)
        {
            int pick = UnityEngine.Random.Range(0, bag.Count);
            // The upper bound is exclusive, so Wood pays 1 to 20.
            Give(player, bag[pick].Key, UnityEngine.Random.Range(1, bag[pick].Value + 1), given);
            bag.RemoveAt(pick);
        }

        // Crafting matter on half the orders.
        if (UnityEngine.Random.value < MaterialChance)
        {
            // This pays 3 to 5 scraps and 2 to 3 thread, because the upper bounds are exclusive.
            Give(player, "BELBETRA_LeatherScraps", UnityEngine.Random.Range(3, 6), given);
            Give(player, "BELBETRA_Thread", UnityEngine.Random.Range(2, 4), given);
        }

        // Since grows only here, and only on top-tier payments made after Moder's key is set.
        if (state.Tier == 2 && Defeated(Moder))
        {
            int since = ++state.Since;
            // For example, the seventh such delivery gives since 7; that is below 9 but at least
            // 6, so the round is 2.
            int round = since >= KeyRounds[2] ? 3 : since >= KeyRounds[1] ? 2 : since >= KeyRounds[0] ? 1 : 0;
            BelbetraKeyClock.AskCwanyKey(round);
        }

        return given;
    }

    private static void Give(Player player, string prefabName, int amount, List<string> given)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        // A missing prefab is logged and skipped, so the rest of the payment still goes out and
        // the list lacks only that line.
        if (prefab == null)
        {
            BelbetraPlugin.Log.LogError("BELBETRA reward prefab missing: " + prefabName);
            return;
        }

        Inventory inventory = player.GetInventory();
        // The whole amount goes either into the inventory or onto the ground; a stack is never
        // split between them.
        if (inventory.CanAddItem(prefab, amount))
        {
            inventory.AddItem(prefab, amount);
        }
        else
        {
            // What does not fit is dropped in front of the player.
            Object.Instantiate(prefab, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity)
                .GetComponent<ItemDrop>().SetStack(amount);
        }

        // Recorded whether the items landed in the bag or on the ground, as the amount, a
        // multiplication sign and the localized name.
        given.Add(amount + "× " + Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
    }

    // Contract papers show their brief in the stock tooltip.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    internal static class TooltipPatch
    {
        /// <summary>
        /// Runs after the stock tooltip builder and, for contract papers only, appends the brief
        /// after a blank line; other items keep the stock text.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            string brief = Tooltip(item);
            if (brief != null)
            {
                __result += "\n\n" + brief;
            }
        }
    }
}
