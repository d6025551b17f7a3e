/*
 * Replaces the game's drops for a fixed set of creature prefabs with loot tables read from config,
 * and adds a readable letter item. Init binds one config string per group and must run first,
 * because Register reads each group's Config without checking it. Register, given the ZNetScene,
 * builds the letter, parses each string into a LootTable (using the default if parsing fails),
 * maps each prefab to its group in byPrefab and empties the prefab's own drop list. DropPatch then
 * sends GenerateDropList through Drops, which rolls the group's table or, for Renrarel, gives
 * letters and a heart; ReadPatch shows the letter's text when it is used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

internal static class BelbetraLoot
{
    /// <summary>
    /// Prefab name of the letter: Drops looks it up in ZNetScene, and ReadPatch recognises the
    /// letter by its drop prefab having this name.
    /// </summary>
    internal const string LetterItem = "BELBETRA_Letter";
    private const string LetterName = "Letter";
    /// <summary>
    /// Radius around Renrarel's death position within which players are counted for the letter
    /// count; Command reports it in metres.
    /// </summary>
    private const float ParticipantRange = 250f;

    internal const string LetterText =
        "You fool! You came here seeking a reward. Yet a reward is not what you truly seek.\n\n" +
        "Remember the journey. The shores you had never seen before. The fear you felt before taking your first step into the darkness. Those with whom you shared a fire, and the moments when you learned to trust your own strength.\n\n" +
        "The goal served a purpose: it set you on your way. Everything you encountered along that path was the greatest treasure you could have gained.\n\n" +
        "You were given a goal, and you fulfilled it. You will receive no material reward. You have gained experience, courage, skill, and friends with whom you shared everything you faced.\n\n" +
        "You carry your reward already. This is what life is about, from the moment we are born until the day we die.";

    // Drop lists are config: `<chance>% <item prefab> <min>-<max>`, entries separated by ';'.
    private static readonly Group[] Groups = new[]
    {
        new Group
        {
            Name = "StoneMonsters",
            About = "Stone Soldier, Warrior, Pikeman, Stag, Greyling",
            Default = "100% Stone 3-6; 25% Obsidian 2-4; 15% Crystal 1-2",
            Prefabs = new[] { "BELBETRA_StoneSoldier", "BELBETRA_StoneWarrior", "BELBETRA_StonePikeman", "BELBETRA_StoneStag", "BELBETRA_StoneGreyling" }
        },
        new Group
        {
            Name = "LargeStoneMonsters",
            About = "Stone Troll",
            Default = "100% Stone 6-10; 100% Obsidian 3-6; 30% Crystal 2-4",
            Prefabs = new[] { "BELBETRA_StoneTroll" }
        },
        new Group
        {
            Name = "Cultists",
            About = "Ember Cultist, Frost Cultist, Eitrskarn",
            Default = "100% JuteRed 1-2; 30% oneof Coins 5-15 | Amber 1-2 | AmberPearl 1-1",
            Prefabs = new[] { "BELBETRA_Glodnir", "BELBETRA_Hrimvald", "IT_Eitrskarn" }
        },
        new Group
        {
            Name = "CultistMiniBosses",
            About = "the elites called up by the altars: Glodnir the Ashen, Hrimvald the Frostbound, Eitrskarn the Blighted",
            Default = "100% JuteRed 4-6; 100% Coins 40-80; 100% oneof Ruby 1-2 | SilverNecklace 1-1; 50% SurtlingCore 1-2",
            Prefabs = new[] { "BELBETRA_Glodnir_Elite", "BELBETRA_Hrimvald_Elite", "IT_Eitrskarn_Elite" }
        }
    };

    /// <summary>
    /// Filled by Register and read by Drops; a prefab not in it keeps the game's own drop logic. If
    /// a prefab were listed in two groups, the later group would win.
    /// </summary>
    private static readonly Dictionary<string, Group> byPrefab = new();

    /// <summary>
    /// One generator shared by real drops and by the Command simulation.
    /// </summary>
    private static readonly System.Random random = new();

    internal static void Init(ConfigFile config)
    {
        foreach (Group g in Groups)
        {
            // One string setting per group in the "Loot" section; its default is the group's
            // Default text.
            g.Config = config.Bind("Loot", g.Name, g.Default,
                "Loot of: " + g.About + ". Entries separated by ';'. " +
                "'<chance>% <item prefab> <min>-<max>' is one independent roll; " +
                "'<chance>% oneof A 1-2 | B 3-4' drops exactly one of the listed, each as likely. Amounts include both ends.");
        }
    }

    internal static void Register(ZNetScene scene)
    {
        RegisterLetter(scene);

        // Cleared first so that calling Register again rebuilds the map instead of keeping entries
        // from before.
        byPrefab.Clear();
        foreach (Group g in Groups)
        {
            // Parse throws FormatException on bad text; the fallback assumes Default itself
            // parses.
            try { g.Table = LootTable.Parse(g.Config.Value); }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogError($"BELBETRA loot: [Loot] {g.Name} is not readable ({e.Message}), using the default.");
                g.Table = LootTable.Parse(g.Default);
            }
            // Unknown names are only logged, once per name thanks to Distinct; Drops skips them
            // when an item is rolled.
            foreach (string item in g.Table.Items().Distinct())
            {
                if (scene.GetPrefab(item) == null || scene.GetPrefab(item).GetComponent<ItemDrop>() == null)
                {
                    BelbetraPlugin.Log.LogError($"BELBETRA loot: [Loot] {g.Name}: '{item}' is not an item of this game - it will not drop.");
                }
            }
            foreach (string prefab in g.Prefabs)
            {
                byPrefab[prefab] = g;
                // Prepare leaves the prefab with a CharacterDrop whose own list is empty, so what
                // it drops comes from the patched GenerateDropList.
                Prepare(scene, prefab);
            }
        }
        // Renrarel has no group and no table; Drops recognises it by name, but it still gets the
        // emptied CharacterDrop.
        Prepare(scene, "BELBETRA_Renrarel");
        BelbetraPlugin.Log.LogInfo("BELBETRA loot: " + string.Join(" | ", Groups.Select(g => $"{g.Name}: {g.Config.Value}")) + " | Renrarel: 1 BELBETRA_Letter per player in his cave.");
    }

    /// <summary>
    /// Rebuilds each table from the current config text. Groups that Init has not bound are
    /// skipped; unlike Register it neither rebuilds byPrefab nor checks item names.
    /// </summary>
    internal static void Reparse()
    {
        foreach (Group g in Groups)
        {
            if (g.Config == null)
            {
                continue;
            }
            try { g.Table = LootTable.Parse(g.Config.Value); }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogError($"BELBETRA loot: [Loot] {g.Name} is not readable ({e.Message}), using the default.");
                g.Table = LootTable.Parse(g.Default);
            }
        }
    }

    private static void Prepare(ZNetScene scene, string prefabName)
    {
        GameObject prefab = scene.GetPrefab(prefabName);
        // A missing prefab only logs a warning, so a group can name creatures that are absent
        // without stopping registration.
        if (prefab == null)
        {
            BelbetraPlugin.Log.LogWarning($"BELBETRA loot: {prefabName} is not registered, it has no loot.");
            return;
        }
        CharacterDrop drops = prefab.GetComponent<CharacterDrop>() ?? prefab.AddComponent<CharacterDrop>();
        drops.m_drops.Clear();
    }

    // A cloned Flint with our sheet over it, readable from the inventory.
    private static void RegisterLetter(ZNetScene scene)
    {
        // Throws when the storage object is absent, which stops Register before any loot table is
        // parsed.
        GameObject storage = StoneSoldier.storage ?? throw new InvalidOperationException("BELBETRA storage missing.");
        GameObject source = StoneSoldier.Need(scene, "Flint");
        GameObject letter = UnityEngine.Object.Instantiate(source, storage.transform, false);
        letter.name = LetterItem;

        // Every renderer of the Flint clone, inactive ones included, is switched off so only the
        // added sheet model is drawn.
        foreach (Renderer r in letter.GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = false;
        }
        Sprite icon = BelbetraAssets.Icon("contract");
        GameObject model = new GameObject("BELBETRA model");
        model.transform.SetParent(letter.transform, false);
        model.layer = letter.layer;
        model.AddComponent<MeshFilter>().sharedMesh = BelbetraAssets.Sheet();
        // A new Material copied from the asset material, so giving it the icon texture leaves the
        // asset material unchanged.
        Material mat = new Material(BelbetraAssets.Material()) { name = "BELBETRA letter", mainTexture = icon.texture };
        // The normal map is removed so the copied material does not apply a bump texture over the
        // icon.
        if (mat.HasProperty("_BumpMap"))
        {
            mat.SetTexture("_BumpMap", null);
            mat.DisableKeyword("_NORMALMAP");
        }
        StoneSoldier.owned.Add(mat);
        model.AddComponent<MeshRenderer>().sharedMaterial = mat;

        ItemDrop drop = letter.GetComponent<ItemDrop>();
        ItemDrop template = source.GetComponent<ItemDrop>();
        // The clone's m_shared is replaced below by a separate copy, so the name, icon and weight
        // edits go to that copy and not to the Flint template's shared data.
        drop.m_itemData = template.m_itemData.Clone();
        // Clone for members that are not visible from here, and override.
        ItemDrop.ItemData.SharedData s = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(template.m_itemData.m_shared, null);
        s.m_name = LetterName;
        s.m_description = "A folded sheet, left where Renrarel fell. Use it to read it.";
        s.m_icons = new[] { icon };
        s.m_itemType = ItemDrop.ItemData.ItemType.Misc;
        s.m_weight = 0.1f;
        s.m_maxStackSize = 1;
        s.m_value = 0;
        s.m_teleportable = true;
        drop.m_itemData.m_shared = s;
        // Pointing m_dropPrefab at the letter is what ReadPatch compares against LetterItem.
        drop.m_itemData.m_dropPrefab = letter;

        StoneSoldier.itemPrefabs.Add(letter);
        StoneSoldier.RegisterScene(scene, letter);
        StoneSoldier.RegisterItems(ObjectDB.instance);
    }

    // One list per rolled item: the same item twice drops as two stacks.
    private static List<KeyValuePair<GameObject, int>> Drops(string prefabName, Vector3 position)
    {
        List<KeyValuePair<GameObject, int>> result = new();
        if (prefabName == "BELBETRA_Renrarel")
        {
            GameObject letter = ZNetScene.instance.GetPrefab(LetterItem);
            if (letter == null)
            {
                return result;
            }
            List<Player> near = new();
            Player.GetPlayersInRange(position, ParticipantRange, near);
            result.Add(new KeyValuePair<GameObject, int>(letter, Mathf.Max(1, near.Count)));
            GameObject heart = ZNetScene.instance.GetPrefab("BELBETRA_RenrarelHeart");
            if (heart != null)
            {
                result.Add(new KeyValuePair<GameObject, int>(heart, 1));
            }
            return result;
        }

        Group g;
        if (!byPrefab.TryGetValue(prefabName, out g) || g.Table == null)
        {
            return null;
        }
        // Rolled names with no prefab, or a prefab without ItemDrop, are left out silently, so a
        // bad config name drops nothing rather than failing.
        foreach (KeyValuePair<string, int> drop in g.Table.Roll(random))
        {
            GameObject item = ZNetScene.instance.GetPrefab(drop.Key);
            if (item != null && item.GetComponent<ItemDrop>() != null)
            {
                result.Add(new KeyValuePair<GameObject, int>(item, drop.Value));
            }
        }
        return result;
    }

    // [rolls]: what each group gives, over that many deaths.
    internal static void Command(Terminal.ConsoleEventArgs args)
    {
        int rolls = 10000;
        if (args.Length > 2)
        {
            int.TryParse(args[2], out rolls);
        }
        rolls = Mathf.Clamp(rolls, 1, 1000000);
        foreach (Group g in Groups)
        {
            // Table is null until Register or Reparse has run, which needs a loaded world.
            if (g.Table == null)
            {
                args.Context.AddString($"{g.Name}: no table (enter a world first).");
                continue;
            }
            args.Context.AddString($"{g.Name} = {g.Config.Value}   ({string.Join(", ", g.Prefabs)})");
            Dictionary<string, int> deaths = new();
            Dictionary<string, int> lowest = new();
            Dictionary<string, int> highest = new();
            int multiples = 0;
            for (int i = 0; i < rolls; i++)
            {
                List<KeyValuePair<string, int>> roll = g.Table.Roll(random);
                // Counts rolls in which more than one result matches a pool's items. A pool gives
                // only one option, so this can only happen when another line of the table can also
                // give one of those items.
                foreach (LootTable.Entry e in g.Table.Entries.Where(x => x.Pool))
                {
                    if (roll.Count(d => e.Options.Any(o => o.Item == d.Key)) > 1)
                    {
                        multiples++;
                    }
                }
                foreach (KeyValuePair<string, int> d in roll)
                {
                    // A roll holding the same item twice counts twice, so an item given by two
                    // lines can exceed 100%. Example: 2500 hits in 10000 rolls prints 25.0%.
                    deaths.TryGetValue(d.Key, out int count);
                    deaths[d.Key] = count + 1;
                    lowest[d.Key] = lowest.TryGetValue(d.Key, out int lo) ? Mathf.Min(lo, d.Value) : d.Value;
                    highest[d.Key] = highest.TryGetValue(d.Key, out int hi) ? Mathf.Max(hi, d.Value) : d.Value;
                }
            }
            foreach (KeyValuePair<string, int> d in deaths.OrderBy(p => p.Key))
            {
                args.Context.AddString(
                    $"   {d.Key}: {100f * d.Value / rolls:0.0}% of deaths, {lowest[d.Key]}-{highest[d.Key]}" +
                    (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(d.Key) == null ? "   NOT AN ITEM OF THIS GAME" : ""));
            }
            args.Context.AddString($"   pools giving more than one of their items: {multiples}");
        }
        args.Context.AddString($"Renrarel: {LetterItem} x players within {ParticipantRange:0} m (at least 1), nothing else.");
    }

    /// <summary>
    /// Config is set by Init and Table by Register or Reparse; both stay null before that.
    /// </summary>
    private sealed class Group
    {
        public string Name;
        public string Default;
        public string About;
        public string[] Prefabs;
        public ConfigEntry<string> Config;
        public LootTable Table;
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class DropPatch
    {
        /// <summary>
        /// Returning false skips the game's GenerateDropList and hands back __result; returning
        /// true leaves the game's own list, which happens before the scene exists or when Drops
        /// returns null.
        /// </summary>
        private static bool Prefix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (ZNetScene.instance == null)
            {
                return true;
            }
            List<KeyValuePair<GameObject, int>> drops = Drops(Utils.GetPrefabName(__instance.gameObject), __instance.transform.position);
            if (drops == null)
            {
                return true;
            }
            __result = drops;
            return false;
        }
    }

    // Using the letter shows its text in the game's reading panel.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    internal static class ReadPatch
    {
        /// <summary>
        /// For the letter this returns false for every Humanoid, so the normal use never runs; the
        /// text is shown only for the local player and only when the reading panel exists. Other
        /// items pass through.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != LetterItem)
            {
                return true;
            }
            if (__instance == Player.m_localPlayer && TextViewer.instance != null)
            {
                // The inventory is closed before the text panel opens.
                if (InventoryGui.instance != null && InventoryGui.IsVisible())
                {
                    InventoryGui.instance.Hide();
                }
                TextViewer.instance.ShowText(TextViewer.Style.Rune, LetterName, LetterText, false);
            }
            return false;
        }
    }
}

// "3% Obsidian 2-4; 30% Crystal 1-2", "100% Stone 6-10". '%' is only valid as the chance sign.
internal sealed class LootTable
{
    // One line of the table. A plain line is one independent roll; a pool is one roll that gives one of its options, each as likely.
    internal sealed class Entry
    {
        /// <summary>
        /// Stored as a fraction: "25%" becomes 0.25 and "100%" becomes 1.
        /// </summary>
        public float Chance;
        public bool Pool;
        public List<Option> Options = new();
    }

    internal struct Option
    {
        public string Item;
        public int Min;
        public int Max;
    }

    internal readonly List<Entry> Entries = new();

    /// <summary>
    /// Example: "30% oneof Coins 5-15 | Amber 1-2" gives Chance 0.3, Pool true and options Coins
    /// 5..15 and Amber 1..2. Null or empty text gives an empty table, which drops nothing, and
    /// empty pieces such as after a trailing ';' are skipped. Any bad piece throws and discards the
    /// whole table.
    /// </summary>
    internal static LootTable Parse(string text)
    {
        LootTable table = new();
        foreach (string item in (text ?? "").Split(';'))
        {
            string s = item.Trim();
            if (s.Length == 0)
            {
                continue;
            }
            int percent = s.IndexOf('%');
            // -1 means there is no '%' and 0 means there is no number before it; both are
            // rejected.
            if (percent <= 0)
            {
                throw new FormatException($"no chance in '{s}' (expected e.g. 25% Obsidian 2-4)");
            }
            // Invariant culture makes "2.5" parse the same on every system locale; values outside
            // 0..100 are rejected.
            if (!float.TryParse(s.Substring(0, percent).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float chance) || chance < 0f || chance > 100f)
            {
                throw new FormatException($"bad chance in '{s}'");
            }
            string rest = s.Substring(percent + 1).Trim();
            Entry entry = new() { Chance = chance / 100f };
            if (rest.StartsWith("oneof", StringComparison.OrdinalIgnoreCase))
            {
                entry.Pool = true;
                rest = rest.Substring(5).Trim();
            }
            foreach (string option in rest.Split('|'))
            {
                // Exactly two space- or tab-separated parts are required, so item names cannot
                // contain spaces.
                string[] parts = option.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2)
                {
                    throw new FormatException($"expected '<item> <min>-<max>' in '{option.Trim()}'");
                }
                // Splitting on '-' means "3" is read as exactly 3 and "2-4" as 2 to 4. A minus
                // sign cannot be parsed, and "0-1" or "4-2" fail the check below.
                string[] amounts = parts[1].Split('-');
                if (amounts.Length < 1 || amounts.Length > 2 || !int.TryParse(amounts[0], out int lo))
                {
                    throw new FormatException($"bad amount in '{option.Trim()}'");
                }
                int hi = lo;
                if (amounts.Length == 2 && !int.TryParse(amounts[1], out hi))
                {
                    throw new FormatException($"bad amount in '{option.Trim()}'");
                }
                if (lo < 1 || hi < lo)
                {
                    throw new FormatException($"bad amount in '{option.Trim()}'");
                }
                entry.Options.Add(new Option { Item = parts[0], Min = lo, Max = hi });
            }
            // A line that is not a pool must have exactly one option, so "50% A 1-2 | B 1-1"
            // without oneof is rejected.
            if (entry.Options.Count == 0 || (!entry.Pool && entry.Options.Count != 1))
            {
                throw new FormatException($"'{s}': several items need 'oneof'");
            }
            table.Entries.Add(entry);
        }
        return table;
    }

    // One roll of the whole table: each line is one throw of its chance; a pool that hits drops one of its options, each as likely.
    internal List<KeyValuePair<string, int>> Roll(System.Random random)
    {
        List<KeyValuePair<string, int>> drops = new();
        foreach (Entry entry in Entries)
        {
            if (entry.Chance < 1f && random.NextDouble() >= entry.Chance)
            {
                continue;
            }
            Option chosen = entry.Options[entry.Options.Count == 1 ? 0 : random.Next(entry.Options.Count)];
            drops.Add(new KeyValuePair<string, int>(chosen.Item, random.Next(chosen.Min, chosen.Max + 1)));
        }
        return drops;
    }

    /// <summary>
    /// Lists every option of every line in order, duplicates included; Register removes duplicates
    /// before checking names.
    /// </summary>
    internal IEnumerable<string> Items()
    {
        foreach (Entry entry in Entries)
        {
            foreach (Option option in entry.Options)
            {
                yield return option.Item;
            }
        }
    }
}
