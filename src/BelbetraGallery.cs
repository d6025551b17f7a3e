using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

/// <summary>Conjure the whole gallery by console: belbetra items [list | 1-50]. Gallery review leaves without premade characters, and
/// this is the supported way to see the set on a body. Everything BELBETRA that is not a weapon, a shield or a hand item, so future shared armor
/// models (wood armor) come along for free. One spawn path: ObjectDB, matching the mod's own console commands.
/// Player-directed by purpose: a single command is an act, the opposite of ambient data probing.</summary>
internal static class BelbetraGallery
{
  /// <summary>
  /// Item types left out of the gallery; anything else with the prefix is included.
  /// </summary>
  private static readonly HashSet<ItemDrop.ItemData.ItemType> Attacks = new()
  {
    ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon,
    ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft, ItemDrop.ItemData.ItemType.Bow,
    ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Torch,
    ItemDrop.ItemData.ItemType.Hands, ItemDrop.ItemData.ItemType.Attach_Atgeir,
  };

  internal static List<GameObject> All()
  {
    List<GameObject> all = new();
    if (ObjectDB.instance == null) return all;
    foreach (GameObject prefab in ObjectDB.instance.m_items)
    {
      if (prefab == null || !prefab.name.StartsWith("BELBETRA_", StringComparison.Ordinal)) continue;
      ItemDrop drop = prefab.GetComponent<ItemDrop>();
      if (drop != null && !Attacks.Contains(drop.m_itemData.m_shared.m_itemType))
        all.Add(prefab);
    }
    // Sorted without case so list output and spawn order stay the same across runs.
    return all.OrderBy(p => p.name, StringComparer.OrdinalIgnoreCase).ToList();
  }

  internal static void Command(Terminal.ConsoleEventArgs args)
  {
    Player player = Player.m_localPlayer;
    if (player == null || ObjectDB.instance == null)
    {
      args.Context.AddString("Enter a world first.");
      return;
    }
    List<GameObject> all = All();
    // "belbetra list" does not spawn 50 Raven Masks; the column stacks to 50, so any number is a real request.
    string word = args.Length > 2 ? args[2].ToLowerInvariant() : "";
    if (word == "list")
    {
      args.Context.AddString(all.Count + " items: " + string.Join(", ", all.Select(i => i.name).ToArray()));
      return;
    }
    int amount = 1;
    // An empty word keeps amount at 1; TryParse zeroes amount on failure, but the usage line
    // returns first.
    if (word.Length > 0 && (!int.TryParse(word, out amount) || amount < 1 || amount > 50))
    {
      args.Context.AddString("belbetra items [list | 1-50]");
      return;
    }
    int added = 0;
    foreach (GameObject prefab in all)
    {
      ItemDrop drop = prefab.GetComponent<ItemDrop>();
      // Capped by the stack size, at least 1: asking 20 of an item that stacks to 10 gives 10, and
      // a maxStackSize of 0 still gives 1.
      int stack = Mathf.Min(amount, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
      if (player.GetInventory().CanAddItem(prefab, stack))
        player.GetInventory().AddItem(prefab, stack);
      else
        UnityEngine.Object.Instantiate(prefab, player.transform.position + player.transform.forward * 1.5f + Vector3.up, Quaternion.identity)
          .GetComponent<ItemDrop>().SetStack(stack);
      // Counts kinds, not units, whether bagged or dropped.
      added++;
    }
    args.Context.AddString("BELBETRA: " + added + " kinds of items (" + string.Join(", ", all.Select(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_name).ToArray()) + ").");
  }
}
