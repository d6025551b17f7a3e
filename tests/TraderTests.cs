// Jobs 27-28: the trader Cwanytyp and the old mechanism, through the console and Interact / hover / tooltip as the game calls them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ChildrenOfTheAncientHeart;
using UnityEngine;
using Xunit;
using static TreasureTests;
using Object = UnityEngine.Object;

public class TraderTests : IClassFixture<TestWorld>
{
    private readonly TestWorld world;

    public TraderTests(TestWorld world)
    {
        this.world = world;
        // Runs five frames before every test, so each one begins after the freshly booted world
        // has been updated a few times.
        world.Step(5);
    }

    private static Player Me => Player.m_localPlayer;

    /// <summary>
    /// This is the player's custom-data key for the trader's saved state; it ends in the world UID,
    /// so one character keeps separate books in each world.
    /// </summary>
    private static string Store => "belbetra.cwany." + ZNet.instance.GetWorldUID();

    /// <summary>
    /// Reads one of the plug-in's private static string arrays by its field name; the tests then
    /// accept any line from that array, because they do not fix which line the trader says.
    /// </summary>
    private static string[] Texts(string list) => (string[])Plugin("CwanyTexts").GetField(list, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

    /// <summary>
    /// Adds up stack sizes over every slot, so an item split over several stacks is counted in
    /// full; it matches on the drop prefab's name, not on the shown name.
    /// </summary>
    private static int Count(string prefab) => Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    /// <summary>
    /// SingleOrDefault returns null when no trader exists and throws when there are two, so a
    /// duplicate spawn fails the test as well.
    /// </summary>
    private static Cwanytyp Trader() => Object.FindObjectsByType<Cwanytyp>(FindObjectsSortMode.None).SingleOrDefault();

    [Fact]
    public void CwanytypAppearsWalksTalksAndTradesContracts()
    {
        // The reset comes first, so the contract state always starts at cycle 1, position 1,
        // whatever earlier tests left behind.
        world.Run("belbetra cwany reset");
        Assert.StartsWith("Cycle 1, position 1/3, contract: none.", world.Run("belbetra cwany")[0]);
        Me.TeleportTo(new Vector3(0f, 50f, 30f), Quaternion.identity, true);
        world.RunFor(1.5f);
        Assert.Null(Trader());                                  // day 1: not yet
        using (new Setting().Set("Cwanytyp", "SpawnAfterDays", 0))
        {
            world.RunFor(1.2f);
            Assert.NotNull(Trader());
        }
        world.RunFor(1.2f);
        Assert.Null(Trader());

        world.Run("belbetra cwany show");
        world.RunFor(1.5f);
        Cwanytyp trader = Trader();
        Assert.NotNull(trader);
        // Center is private and is read by reflection. Worked case: he first stands 16 m (±0.5)
        // from it; two seconds later he has moved 1.5 to 5 m but is still 15.5 to 16.5 m away, so
        // he walks along that ring rather than leaving it.
        Vector3 altar = (Vector3)typeof(Cwanytyp).GetField("Center", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(trader), was = trader.transform.position;
        Assert.InRange(Utils.DistanceXZ(was, altar), 15.5f, 16.5f);
        world.RunFor(2f);
        Assert.InRange(Vector3.Distance(trader.transform.position, was), 1.5f, 5f);
        Assert.InRange(Utils.DistanceXZ(trader.transform.position, altar), 15.5f, 16.5f);

        // close by he greets; E takes a contract: the paper and his offer
        Me.TeleportTo(trader.transform.position + trader.transform.forward * 4f, Quaternion.identity, true);
        // The player stands 4 m in front of him along his facing, and 1.2 s gives the greeting
        // time to be spoken.
        world.RunFor(1.2f);
        Assert.Contains(GameOutput.NpcTexts.Last(), Texts("Greeting"));
        Assert.Contains("Take a contract", trader.GetHoverText());
        Assert.True(trader.Interact(Me, false, false));
        // The saved form is "2,cycle,tier,contract,…" (see TheBooksReadTheSavedAndTheOldForm), so
        // field 3 is the contract index; the paper prefab counts from 1, so index 0 means
        // BELBETRA_Contract_1.
        string[] state = Me.m_customData[Store].Split(',');
        int index = int.Parse(state[3]);
        string paper = "BELBETRA_Contract_" + (index + 1);
        Assert.Equal(1, Count(paper));
        CwanyState_Contract(index, out string trophy, out int count);
        ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab(trophy).GetComponent<ItemDrop>().m_itemData.m_shared;
        // The Offer lines are format strings whose {0} is filled with "count× name"; a contract
        // for 5 trophies, for example, fills in "5× " and then the trophy's shown name.
        Assert.Contains(Texts("Offer"), f => GameOutput.NpcTexts.Last() == string.Format(f, count + "× " + shared.m_name));
        Assert.Contains("Hand in the contract", trader.GetHoverText());
        Assert.Contains("Contract 1/3: " + count + "× " + shared.m_name + " (0/" + count + ")", trader.GetHoverText());
        string tooltip = ItemDrop.ItemData.GetTooltip(Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == paper), 1, false, 0f);
        // The tooltip writes " x " where the hover text writes "×", and it also shows progress and
        // reward.
        Assert.Contains("Target: <color=yellow>" + count + " x " + shared.m_name + "</color>\nProgress: <color=yellow>0/" + count + "</color>\nReward: ", tooltip);

        // E without the trophies: he waits; Alt+E: he talks
        Assert.True(trader.Interact(Me, false, false));
        Assert.Contains(GameOutput.NpcTexts.Last(), Texts("Waiting"));
        // Alt+E (the third argument set to true) has to add exactly one NPC line; it only makes
        // him talk and does not hand anything in.
        int said = GameOutput.NpcTexts.Count;
        Assert.True(trader.Interact(Me, false, true));
        Assert.Equal(said + 1, GameOutput.NpcTexts.Count);

        // E with the trophies hands it in
        Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(trophy), count);
        // Progress is counted from the inventory, so once the trophies are added the paper already
        // shows count/count before the hand-in.
        Assert.Contains("Progress: <color=yellow>" + count + "/" + count, ItemDrop.ItemData.GetTooltip(Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == paper), 1, false, 0f));
        // These basic wares are among what the reward can pay (their caps are listed in
        // RewardsGrowWithTheStage); a larger total afterwards shows that something was paid.
        string[] basics = { "Wood", "Stone", "Resin", "GreydwarfEye", "ArrowFlint" };
        int had = basics.Sum(Count);
        Assert.True(trader.Interact(Me, false, false));
        Assert.Equal(0, Count(trophy));
        Assert.Equal(0, Count(paper));
        Assert.True(basics.Sum(Count) > had);
        // Worked case: after the first hand-in the books read version 2, cycle 0, tier 1 and
        // contract -1. The console shows these counted from 1, as "Cycle 1, position 2/3,
        // contract: none".
        Assert.Equal("2,0,1,-1", string.Join(",", Me.m_customData[Store].Split(',').Take(4)));
        // Either HUD line is accepted, since the hand-in may show a cult location instead of the
        // plain completion message.
        Assert.Contains(GameOutput.HudMessages.Last(), new[] { "Contract complete", "Cwany told you about Cult location, check map" });
        Assert.StartsWith("Cycle 1, position 2/3, contract: none.", world.Run("belbetra cwany")[0]);

        // done completes the current one; reset clears him
        Assert.Equal("Contract completed without trophies.", world.Run("belbetra cwany done")[0]);
        // "trader" answers in the same way as "cwany", and after "done" the position has moved on
        // to 3/3.
        Assert.StartsWith("Cycle 1, position 3/3", world.Run("belbetra trader")[0]);
        Assert.StartsWith("Cwanytyp's contracts reset", world.Run("belbetra cwany reset")[0]);
        Assert.False(Me.m_customData.ContainsKey(Store));
        // This clears any map pins the hand-in may have added, so that rumour tests start from a
        // clean map.
        world.Run("belbetra treasure rumor clear");
    }

    /// <summary>
    /// Reads the Trophy and Count fields of entry index in the plug-in's private static All array
    /// of contracts.
    /// </summary>
    private static void CwanyState_Contract(int index, out string trophy, out int count)
    {
        Array all = (Array)Plugin("CwanyContracts").GetField("All", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        object contract = all.GetValue(index);
        trophy = (string)contract.GetType().GetField("Trophy").GetValue(contract);
        count = (int)contract.GetType().GetField("Count").GetValue(contract);
    }

    [Fact]
    public void TheMechanismTakesACogwheelAndWakesTheCastleGate()
    {
        // the server places the castle's once, on its 5 s round
        int hash = "BELBETRA_Mechanism".GetStableHashCode();
        // Polls up to 14 × 0.5 s = 7 s, which is more than one 5 s server round, and stops as soon
        // as the key is set.
        for (int i = 0; i < 14 && !ZoneSystem.instance.GetGlobalKey("belbetra_mechanism_placed"); i++) world.RunFor(0.5f);
        Assert.True(ZoneSystem.instance.GetGlobalKey("belbetra_mechanism_placed"));
        // There must be exactly one mechanism object in the world, the castle's, before one is
        // placed by hand.
        ZDO placed = Assert.Single(ZDOMan.instance.m_objectsByID.Values, z => z.GetPrefab() == hash);

        // one placed by hand, 2.5 m ahead
        Me.TeleportTo(new Vector3(20f, 60f, 20f), Quaternion.identity, true);
        world.RunFor(1f);
        Assert.StartsWith("Mechanism placed: ", world.Run("belbetra mech place")[0]);
        world.Step(2);
        // It is picked by a distance under 3 m, so the castle's mechanism is never taken for the
        // hand-placed one.
        BelbetraMechanism mine = Object.FindObjectsByType<BelbetraMechanism>(FindObjectsSortMode.None).Single(m => Utils.DistanceXZ(m.transform.position, Me.transform.position) < 3f);
        Assert.InRange(Utils.DistanceXZ(mine.transform.position, Me.transform.position), 2.4f, 2.6f);
        Assert.Contains("Broken", mine.GetHoverText());
        Assert.True(mine.Interact(Me, false, false));
        // Without the part, Interact still returns true and only shows the missing-part message.
        Assert.Equal("Missing part: Cogwheel", GameOutput.HudMessages.Last());
        Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BELBETRA_Gear"), 1);
        Assert.True(mine.Interact(Me, false, false));
        Assert.Equal("Cogwheel installed.", GameOutput.HudMessages.Last());
        Assert.Equal(0, Count("BELBETRA_Gear"));
        // The installed state is kept as a bool on the object's ZDO, and mech reset clears that
        // bool again.
        Assert.True(mine.GetComponent<ZNetView>().GetZDO().GetBool("belbetra_gear"));
        Assert.Contains("Working", mine.GetHoverText());
        Assert.Equal("Mechanism broken again (cogwheel removed).", world.Run("belbetra mech reset")[0]);
        Assert.False(mine.GetComponent<ZNetView>().GetZDO().GetBool("belbetra_gear"));
        Assert.Equal("Mechanism removed.", world.Run("belbetra mech remove")[0]);
        world.Step(2);
        // Unity's overloaded == treats a destroyed object as null, so this checks that the object
        // is gone, not that the C# reference is null.
        Assert.True(mine == null);
        // remove only looks within 10 m, and the castle's mechanism is farther away than that, so
        // nothing else is found.
        Assert.Equal("No mechanism within 10 m.", world.Run("belbetra mech remove")[0]);

        // the castle's: the gate stays dormant until its cogwheel is in
        Me.TeleportTo(placed.GetPosition() + new Vector3(2f, 1f, 0f), Quaternion.identity, true);
        world.RunFor(2f);
        // A null m_targetPoint is what dormant means for this gate; it is found by the prefix of
        // its name.
        Teleport gate = Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None).Single(t => t.name.StartsWith("BELBETRA dungeon gate"));
        Assert.Null(gate.m_targetPoint);
        BelbetraMechanism castle = Object.FindObjectsByType<BelbetraMechanism>(FindObjectsSortMode.None).Single();
        Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BELBETRA_Gear"), 1);
        Assert.True(castle.Interact(Me, false, false));
        // The gate is given 1.5 s to notice the installed cogwheel before its target and hover
        // text are checked.
        world.RunFor(1.5f);
        Assert.NotNull(gate.m_targetPoint);
        Assert.Equal("$location_enter", gate.m_hoverText);

        // save writes its place in the castle's frame and sets the key
        ZoneSystem.instance.RemoveGlobalKey("belbetra_mechanism_placed");
        // The global key was removed just before, so the check below shows that save sets it
        // again.
        string file = Path.Combine(BepInEx.Paths.ConfigPath, "belbetra-mechanism.txt");
        Assert.StartsWith("Saved to " + file + " (castle frame (7.5, 1.5, 12.5), yaw 180)", world.Run("belbetra mech save")[0]);
        // The second line of the file holds "x;y;z;yaw" written in invariant culture; it is parsed
        // the same way and rounded to two places before being compared.
        float[] spot = File.ReadAllLines(file)[1].Split(';').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(new[] { 7.5f, 1.5f, 12.5f, 180f }, spot.Select(v => (float)Math.Round(v, 2)).ToArray());
        Assert.True(ZoneSystem.instance.GetGlobalKey("belbetra_mechanism_placed"));
        File.Delete(file);

        // a castle made again gets its mechanism again, once
        world.Run("belbetra castle destroy");
        // Destroying the castle has to take its mechanism's ZDO with it.
        Assert.DoesNotContain(ZDOMan.instance.m_objectsByID.Values, z => z.GetPrefab() == hash);
        world.Run("belbetra castle create");
        // Six seconds is more than one 5 s server round, so the rebuilt castle gets exactly one
        // new mechanism.
        world.RunFor(6f);
        Assert.Single(ZDOMan.instance.m_objectsByID.Values, z => z.GetPrefab() == hash);
        Assert.True(ZoneSystem.instance.GetGlobalKey("belbetra_mechanism_placed"));
        // Going back to the open spot near the origin keeps the next test from starting at the
        // castle.
        Me.TeleportTo(Vector3.up * 50f, Quaternion.identity, true);
        world.RunFor(1f);
    }

    // ---- the rules the jobs rest on

    private static object NewState(int tier)
    {
        // The true argument lets Activator use a non-public constructor; only Tier is set, and
        // every other field keeps its default.
        object state = Activator.CreateInstance(Plugin("CwanyState"), true);
        state.GetType().GetField("Tier").SetValue(state, tier);
        return state;
    }

    private static int Field(object state, string name) => (int)state.GetType().GetField(name).GetValue(state);

    // A contract is drawn only among trophies whose boss has fallen (the first nine need none).
    [Theory]
    [InlineData("", 0, 9)]
    [InlineData("defeated_gdking", 0, 14)]
    [InlineData("defeated_gdking defeated_bonemass", 2, 17)]
    [InlineData("defeated_goblinking", 1, 14)]
    [InlineData("defeated_gdking defeated_bonemass defeated_dragon defeated_goblinking", 2, 25)]
    public void ContractsFollowTheFallenBosses(string bosses, int tier, int open)
    {
        // RemoveEmptyEntries turns the empty first row into no keys at all, which leaves only the
        // nine contracts that need no boss.
        string[] keys = bosses.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (string key in keys) ZoneSystem.instance.SetGlobalKey(key);
        Array all = (Array)Plugin("CwanyContracts").GetField("All", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        HashSet<int> drawn = new HashSet<int>();
        // A fixed seed makes the 400 draws repeatable. With no boss keys, for example, exactly 9
        // different contract indexes have to come up.
        UnityEngine.Random.InitState(3);
        for (int i = 0; i < 400; i++)
        {
            object state = NewState(tier);
            Call("CwanyContracts", "Assign", state);
            drawn.Add(Field(state, "Contract"));
        }
        // The boss keys are removed before any assertion, so a failing check does not leave them
        // set for other tests.
        foreach (string key in keys) ZoneSystem.instance.RemoveGlobalKey(key);
        Assert.Equal(open, drawn.Count);
        Assert.All(drawn, i =>
        {
            string boss = (string)all.GetValue(i).GetType().GetField("Boss").GetValue(all.GetValue(i));
            // Each contract that was drawn has either no Boss or a boss whose key this row set.
            Assert.True(boss == null || keys.Contains(boss), boss);
        });
    }

    // Each stage pays as many different basic wares as its number, each 1..its cap; scraps and thread
    // come together or not at all; only the third stage after Moder counts toward the key.
    [Theory]
    [InlineData(0, false)]
    [InlineData(1, false)]
    [InlineData(2, false)]
    [InlineData(2, true)]
    public void RewardsGrowWithTheStage(int tier, bool moder)
    {
        if (moder) ZoneSystem.instance.SetGlobalKey("defeated_dragon");
        var before = Me.GetInventory().GetAllItems().ToList();
        // The caps are keyed by shown name, because Pay returns lines in the form "amount× name".
        var caps = new Dictionary<string, int> { { "Wood", 20 }, { "Stone", 20 }, { "Resin", 10 }, { "GreydwarfEye", 5 }, { "ArrowFlint", 20 } }
            .ToDictionary(p => ObjectDB.instance.GetItemPrefab(p.Key).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, p => p.Value);
        for (int round = 0; round < 30; round++)
        {
            object state = NewState(tier);
            var paid = ((List<string>)Call("CwanyContracts", "Pay", Me, state)).Select(l => l.Split("× ")).ToList();
            var basics = paid.Where(p => caps.ContainsKey(p[1])).ToList();
            // Worked case: at tier 2 there are three basic lines and three different names, so no
            // ware is paid twice.
            Assert.Equal(tier + 1, basics.Select(p => p[1]).Distinct().Count());
            Assert.Equal(tier + 1, basics.Count);
            Assert.All(basics, p => Assert.InRange(int.Parse(p[0]), 1, caps[p[1]]));
            // Whatever is not a basic ware comes as exactly two lines or none, meaning the scraps
            // and the thread together.
            Assert.Contains(paid.Count - basics.Count, new[] { 0, 2 });
            // Since is 1 only at tier 2 with Moder's key set; in every other row it stays 0.
            Assert.Equal(moder ? 1 : 0, Field(state, "Since"));
        }
        if (moder) ZoneSystem.instance.RemoveGlobalKey("defeated_dragon");
        foreach (var item in Me.GetInventory().GetAllItems().Except(before).ToList()) Me.GetInventory().RemoveItem(item);
    }

    // His books per player and world: "2,cycle,tier,contract,parts,mask,since"; the old form has no since;
    // anything else starts afresh; out-of-range values are held in.
    [Theory]
    [InlineData("2,3,1,4,5,9,7", "3,1,4,5,1,7")]
    [InlineData("1,3,1,4,5,6", "3,1,4,5,6,0")]
    [InlineData("2,0,5,30,0,0,0", "0,2,-1,0,0,0")]
    [InlineData("2,-4,0,-2,-1,0,-3", "0,0,-1,0,0,0")]
    [InlineData("3,0,1,0,0,0,0", "0,0,-1,0,0,0")]
    [InlineData("2,a,1,0,0,0,0", "0,0,-1,0,0,0")]
    [InlineData("1,0,1,0,0,0,0,0", "0,0,-1,0,0,0")]
    public void TheBooksReadTheSavedAndTheOldForm(string saved, string read)
    {
        Me.m_customData[Store] = saved;
        // Load reads the player's stored string, and Save writes it back; the round trip has to
        // give "2," followed by the fields that were read.
        object state = Call("CwanyState", "Load", Me);
        // Worked case: the old form "1,3,1,4,5,6" has no since field, so it reads as since 0. In
        // "2,0,5,30,0,0,0", tier 5 is held to 2 and contract 30 falls to -1.
        Assert.Equal(read, string.Join(",", new[] { "Cycle", "Tier", "Contract", "Parts", "Mask", "Since" }.Select(f => Field(state, f))));
        state.GetType().GetMethod("Save", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(state, new object[] { Me });
        Assert.Equal("2," + read, Me.m_customData[Store]);
        // The reset removes the stored entry, so no row's state leaks into the next row.
        world.Run("belbetra cwany reset");
    }
}
