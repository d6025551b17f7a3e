// Job 25: the loot tables, the drops of the plug-in's creatures and Renrarel's letter, through the console and the game's own calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using static TreasureTests;
using Object = UnityEngine.Object;

/// <summary>
/// Checks the loot groups from the console output down to the drops a real death leaves, using the
/// game's own Damage, Interact and UseItem calls. LootTable.Parse is a private method, so it is
/// reached by reflection through the Plugin and Call helpers that TreasureTests provides. A [Loot]
/// value that cannot be read is shown to fall back to its group's default drops.
/// </summary>
public class LootTests : IClassFixture<TestWorld>
{
    private readonly TestWorld world;

    public LootTests(TestWorld world)
    {
        this.world = world;
        // xUnit builds a new instance for each test, so every test begins after five further steps
        // of the shared world.
        world.Step(5);
    }

    /// <summary>
    /// The distance test is strict, so a drop lying exactly at the given range is left out.
    /// </summary>
    private static List<ItemDrop> DropsNear(Vector3 at, float range) =>
        Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => Vector3.Distance(d.transform.position, at) < range).ToList();

    /// <summary>
    /// Kill spawns a creature through the console and sets its health to 1, so the 50-damage hit
    /// from TreasureTests' Hit helper kills it. It returns the position taken before death, because
    /// the transform is gone once the object is destroyed.
    /// </summary>
    private Vector3 Kill(string kind, string prefab)
    {
        world.Run("belbetra spawn " + kind);
        world.Step(2);
        Character creature = Object.FindObjectsByType<Character>(FindObjectsSortMode.None).First(c => c.name.StartsWith(prefab + "(Clone)"));
        Vector3 at = creature.transform.position;
        creature.SetHealth(1f);
        creature.Damage(Hit(Player.m_localPlayer, 50f));
        world.Step(2);
        // Unity's overloaded == treats a destroyed object as null, which proves the death went
        // through.
        Assert.True(creature == null, prefab + " still lives");
        return at;
    }

    [Fact]
    public void LootPrintsTheTableAndCreaturesDropByIt()
    {
        List<string> table = world.Run("belbetra loot");
        // Each table line shows the group name, its raw rules, and the prefabs that drop by that
        // group.
        Assert.Contains("StoneMonsters = 100% Stone 3-6; 25% Obsidian 2-4; 15% Crystal 1-2   (BELBETRA_StoneSoldier, BELBETRA_StoneWarrior, BELBETRA_StonePikeman, BELBETRA_StoneStag, BELBETRA_StoneGreyling)", table);
        Assert.Contains("   Stone: 100.0% of deaths, 3-6", table);
        // Over 1000 simulated deaths the Obsidian share varies, so only the start and the fixed
        // "2-4" end of the line are checked.
        Assert.Contains(world.Run("belbetra loot 1000"), l => l.StartsWith("   Obsidian: ") && l.EndsWith("% of deaths, 2-4"));

        Player player = Player.m_localPlayer;
        player.TeleportTo(new Vector3(40f, 60f, 40f), Quaternion.identity, true);
        world.RunFor(1f);
        Vector3 at = Kill("soldier", "BELBETRA_StoneSoldier");
        // A death may leave Stone in more than one stack, so the stacks are summed before the
        // total is held to 3-6.
        int stones = DropsNear(at, 3f).Where(d => d.name.StartsWith("Stone(Clone)")).Sum(d => d.m_itemData.m_stack);
        Assert.InRange(stones, 3, 6);

        at = Kill("renrarel", "BELBETRA_Renrarel");
        List<ItemDrop> drops = DropsNear(at, 6f);
        // Assert.Single both finds the letter and requires exactly one within 6 m, and the heart
        // is checked the same way below.
        ItemDrop letter = Assert.Single(drops, d => d.name.StartsWith("BELBETRA_Letter"));
        Assert.Single(drops, d => d.name.StartsWith("BELBETRA_RenrarelHeart"));

        // reading the letter
        Assert.True(letter.Interact(player, false, false));
        // Interact has already put the letter into the inventory, which is why First can find it
        // there by its drop prefab name.
        player.UseItem(null, player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "BELBETRA_Letter"), true);
        Assert.Equal(TextViewer.Style.Rune, TextViewer.instance.m_style);
        Assert.Equal("Letter", TextViewer.instance.m_topic);
        Assert.StartsWith("You fool! You came here seeking a reward.", TextViewer.instance.m_text);
        // The letter is taken out again so that later tests start with an unchanged inventory.
        player.GetInventory().RemoveItem("Letter", 1);
    }

    // The [Loot] lines: "<chance>% <item> <min>-<max>" or "<chance>% oneof A 1-2 | B 3"; anything else is refused.
    [Theory]
    [InlineData("12.5% Stone 2", "12.5:Stone 2-2")]
    [InlineData("30% OneOf Coins 5-15 | Amber 1-2;; 100% Stone 3-6", "30:pool:Coins 5-15,Amber 1-2;100:Stone 3-6")]
    [InlineData(" ; ", "")]
    [InlineData("Stone 3-6", null)]
    [InlineData("%Stone 3-6", null)]
    [InlineData("120% Stone 3-6", null)]
    [InlineData("50% Stone", null)]
    [InlineData("50% Stone 0-2", null)]
    [InlineData("50% Stone 6-3", null)]
    [InlineData("50% Stone -1", null)]
    [InlineData("50% Stone 1-2 | Coins 1-2", null)]
    public void LootTablesParseTheirLinesOrRefuseThem(string text, string expected)
    {
        MethodInfo parse = Plugin("LootTable").GetMethod("Parse", BindingFlags.Static | BindingFlags.NonPublic);
        if (expected == null)
        {
            // Reflection wraps any exception thrown by Parse in a TargetInvocationException, so
            // the refusal is checked on the inner FormatException.
            var error = Assert.Throws<TargetInvocationException>(() => parse.Invoke(null, new object[] { text }));
            Assert.IsType<FormatException>(error.InnerException);
            return;
        }
        object table = parse.Invoke(null, new object[] { text });
        // Entries is private and read by reflection, while the fields of each entry and option are
        // public.
        var entries = ((System.Collections.IEnumerable)table.GetType().GetField("Entries", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(table)).Cast<object>();
        // Values are read with the invariant culture, so a chance prints as "0.125" and never
        // "0,125".
        string Field(object o, string name) => Convert.ToString(o.GetType().GetField(name).GetValue(o), System.Globalization.CultureInfo.InvariantCulture);
        // Chance is held as a fraction and multiplied back by 100. For example, "12.5% Stone 2"
        // gives 0.125, which prints as "12.5", and the single count 2 becomes Min = Max = 2,
        // giving "12.5:Stone 2-2". Entries are joined with ";" and pool options with ",".
        Assert.Equal(expected, string.Join(";", entries.Select(e =>
            (float.Parse(Field(e, "Chance"), System.Globalization.CultureInfo.InvariantCulture) * 100f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
            + (Field(e, "Pool") == "True" ? ":pool:" : ":")
            + string.Join(",", ((System.Collections.IEnumerable)e.GetType().GetField("Options").GetValue(e)).Cast<object>().Select(o => Field(o, "Item") + " " + Field(o, "Min") + "-" + Field(o, "Max"))))));
    }

    // An unreadable [Loot] group falls back to its default table.
    [Fact]
    public void AnUnreadableLootGroupDropsByItsDefault()
    {
        // Set returns an object that the using block disposes when the block ends.
        using (new Setting().Set("Loot", "StoneMonsters", "lots of stone"))
        {
            // The tables are built again from the changed setting here, and again after the block
            // so they match the restored value.
            Call("BelbetraLoot", "Reparse");
            Assert.Contains(TestWorld.Log, l => l.Contains("[Loot] StoneMonsters is not readable (no chance in 'lots of stone'"));
            List<string> lines = world.Run("belbetra loot 1");
            Assert.Contains("StoneMonsters = lots of stone   (BELBETRA_StoneSoldier, BELBETRA_StoneWarrior, BELBETRA_StonePikeman, BELBETRA_StoneStag, BELBETRA_StoneGreyling)", lines);
            // With one simulated death the shown minimum and maximum are the single amount
            // dropped, so each must fall inside the default 3-6.
            Assert.Contains(lines, l => System.Text.RegularExpressions.Regex.IsMatch(l, "^   Stone: 100.0% of deaths, [3-6]-[3-6]$"));
        }
        Call("BelbetraLoot", "Reparse");
    }
}
