// Jobs 23, 24 and 26: treasure chests, the key and gear clocks and rumours, through the console and the game's own calls (job 25: LootTests).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ChildrenOfTheAncientHeart;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class TreasureTests : IClassFixture<TestWorld>
{
    private readonly TestWorld world;

    public TreasureTests(TestWorld world)
    {
        this.world = world;
        world.Step(5);
    }

    /// <summary>
    /// Resolves a type in the plug-in's namespace by its short name, so that the tests can reach
    /// its internal types; TraderTests uses it through using static.
    /// </summary>
    internal static Type Plugin(string name) => typeof(BelbetraPlugin).Assembly.GetType("ChildrenOfTheAncientHeart." + name);

    /// <summary>
    /// Only static methods are looked up, public or not, and they are invoked with a null target;
    /// the arguments are passed in the order given.
    /// </summary>
    internal static object Call(string type, string method, params object[] args) =>
        Plugin(type).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args);

    /// <summary>
    /// The entry is read from the live plug-in instance's ConfigFile, so changing it affects the
    /// running plug-in at once.
    /// </summary>
    internal static ConfigEntryBase Config(string section, string key) =>
        Chainloader.PluginInfos[BelbetraPlugin.Id].Instance.Config[new ConfigDefinition(section, key)];

    // Sets config values for the length of a test; disposing puts the old ones back.
    internal sealed class Setting : IDisposable
    {
        /// <summary>
        /// Each Set records the entry together with the value it had before, and Dispose writes
        /// those values back in the order they were recorded.
        /// </summary>
        private readonly List<(ConfigEntryBase, object)> old = new();
        public Setting Set(string section, string key, object value)
        {
            ConfigEntryBase entry = Config(section, key);
            old.Add((entry, entry.BoxedValue));
            entry.BoxedValue = value;
            // Returning this lets several Set calls chain inside one using block.
            return this;
        }
        public void Dispose() { foreach (var (entry, value) in old) entry.BoxedValue = value; }
    }

    /// <summary>
    /// Only instantiated copies, whose names end in "(Clone)", are matched, and the closest one
    /// wins; the result is null when there are none.
    /// </summary>
    private static T Nearest<T>(string prefab, Vector3 at) where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => c.name.StartsWith(prefab + "(Clone)"))
            .OrderBy(c => Vector3.Distance(c.transform.position, at)).FirstOrDefault();

    /// <summary>
    /// Builds a hit that carries only blunt damage; a null attacker gives a hit with no character
    /// behind it.
    /// </summary>
    internal static HitData Hit(Character attacker, float blunt)
    {
        HitData hit = new HitData();
        hit.m_damage.m_blunt = blunt;
        hit.SetAttacker(attacker);
        return hit;
    }

    private static string[] Names(Inventory inventory) => inventory.GetAllItems().Select(i => i.m_dropPrefab.name).ToArray();

    /// <summary>
    /// When one key is found, the key clock's mask gets one bit set, which the tests match as
    /// [124].
    /// </summary>
    private static readonly string[] AltarKeys = { "BELBETRA_EmberforgeKey", "BELBETRA_EmeraldCrystal", "BELBETRA_FrostpeakAegis" };

    [Fact]
    public void TreasureCommandsPlaceFillBuryGenerateAndClearChests()
    {
        Player player = Player.m_localPlayer;
        // the world's chests were scattered once when it loaded (the server's tick runs once a second)
        for (int i = 0; i < 6 && !ZoneSystem.instance.GetGlobalKey("belbetra_treasure_gen"); i++) world.RunFor(0.5f);
        // The server tick runs once a second, so the polling loop before this line allows up to 3
        // s for the world's chests to be scattered.
        Assert.True(ZoneSystem.instance.GetGlobalKey("belbetra_treasure_gen"));
        Assert.StartsWith("BELBETRA treasure known here: ", world.Run("belbetra treasure")[0]);

        foreach (string kind in new[] { "wood", "reliquary", "ancient" })
            Assert.Contains(" placed at ", world.Run("belbetra treasure " + kind)[0]);
        Assert.Contains("Iron-bound Cult Chest buried at ", world.Run("belbetra treasure cult buried")[0]);
        Assert.StartsWith("Lost cargo dropped at ", world.Run("belbetra treasure cargo")[0]);
        world.Run("belbetra treasure barrel");
        // Two seconds give the placed chests time to spawn and be filled before their contents are
        // checked.
        world.RunFor(2f);
        Vector3 at = player.transform.position;
        foreach (string prefab in new[] { "BELBETRA_Chest_Wood", "BELBETRA_Chest_Cult", "BELBETRA_Chest_Reliquary", "BELBETRA_Chest_Ancient", "BELBETRA_Cargo", "BELBETRA_CargoBarrel" })
        {
            // The nearest copy is taken, so the chests just placed next to the player are used
            // rather than the ones scattered across the world.
            Container chest = Nearest<Container>(prefab, at);
            Assert.True(chest != null, prefab);
            Assert.True(chest.GetInventory().NrOfItems() > 0, prefab + " is empty");
            Assert.True(chest.GetComponent<ZNetView>().GetZDO().GetBool("belbetra_t_filled"), prefab);
        }

        // the buried chest sank until its top is under the ground
        Container cult = Nearest<Container>("BELBETRA_Chest_Cult", at);
        // The fit flag on the chest's ZDO reads 1 once the buried chest has been sunk.
        Assert.Equal(1, cult.GetComponent<ZNetView>().GetZDO().GetInt("belbetra_t_fit"));
        ZoneSystem.instance.GetGroundHeight(cult.transform.position, out float ground);
        // The chest's top is its base height plus the height the plug-in reports for this chest
        // kind, and that top must lie below the ground height.
        float top = cult.transform.position.y + (float)Call("BelbetraTreasure", "ChestHeight", "BELBETRA_Chest_Cult");
        Assert.True(top < ground, top + " " + ground);

        // a hit without a player behind it does nothing; the player's breaks the chest and drops the loot
        Container wood = Nearest<Container>("BELBETRA_Chest_Wood", at);
        Destructible lid = wood.GetComponent<Destructible>();
        lid.Damage(Hit(null, 500f));
        world.Step(2);
        Assert.True(wood != null);
        // The hit with no attacker dealt 500 damage, yet health is still 50, so only a hit from a
        // player counts.
        Assert.Equal(50f, lid.GetHealth());
        lid.Damage(Hit(player, 500f));
        world.Step(2);
        Assert.True(wood == null);

        // the dungeon's and the castle's chests
        Assert.Contains(" chests under the stairs of the dungeon", world.Run("belbetra treasure dungeon")[0]);
        // The dungeon command sets its own global key, which is checked here.
        Assert.True(ZoneSystem.instance.GetGlobalKey("belbetra_treasure_dungeon4"));
        world.Run("belbetra goto castle");
        world.RunFor(1f);
        // A fixed seed before the castle command makes its random choices repeat from run to run.
        UnityEngine.Random.InitState(1);
        string castle = world.Run("belbetra treasure castle")[0];
        Assert.Matches("^[1-9][0-9]* places measured and sent to the server", castle);
        Assert.True(ZoneSystem.instance.GetGlobalKey("belbetra_treasure_castle"));

        // clear removes every chest and crate, generate scatters them again
        int flag = "belbetra_treasure".GetStableHashCode();
        // The clear has to remove every ZDO whose flag hash reads 1, and it must also drop the
        // generated key so the chests can be scattered again.
        Assert.Matches("^[1-9][0-9]* chests and crates removed\\.$", world.Run("belbetra treasure clear")[0]);
        Assert.DoesNotContain(ZDOMan.instance.m_objectsByID.Values, z => z.GetInt(flag) == 1);
        Assert.False(ZoneSystem.instance.GetGlobalKey("belbetra_treasure_gen"));
        // the server's tick waits while a chest kind is not registered, and makes no chest meanwhile
        int cultHash = "BELBETRA_Chest_Cult".GetStableHashCode();
        GameObject cultPrefab = ZNetScene.instance.m_namedPrefabs[cultHash];
        // With the cult prefab gone for 32 s the tick has to wait; the prefab is put back before
        // the checks, so a failing check does not leave the scene without it.
        ZNetScene.instance.m_namedPrefabs.Remove(cultHash);
        world.RunFor(32f);
        ZNetScene.instance.m_namedPrefabs[cultHash] = cultPrefab;
        Assert.DoesNotContain(ZDOMan.instance.m_objectsByID.Values, z => z.GetInt(flag) == 1);
        Assert.False(ZoneSystem.instance.GetGlobalKey("belbetra_treasure_gen"));
        // generate scatters the chests at once, without waiting for the tick.
        Assert.Contains("buried chests (", world.Run("belbetra treasure generate")[0]);
        Assert.True(ZoneSystem.instance.GetGlobalKey("belbetra_treasure_gen"));
        Assert.True(ZDOMan.instance.m_objectsByID.Values.Count(z => z.GetInt(flag) == 1) > 100);
        // Going back near the origin keeps later tests away from the castle.
        player.TeleportTo(Vector3.up * 50f, Quaternion.identity, true);
        world.RunFor(1f);
    }

    [Fact]
    public void OpeningOrBreakingAChestRollsOnceForAKeyOrACogwheel()
    {
        Player player = Player.m_localPlayer;
        Assert.StartsWith("Key and cogwheel clocks reset", world.Run("belbetra treasure keys reset")[0]);
        // With only ancient at 100%, factor 1 and no first-key boss, opening an ancient chest has
        // to yield a key.
        using (new Setting().Set("Treasure.Keys", "LandKeyChances", "wood:0,cult:0,reliquary:0,ancient:100")
            .Set("Treasure.Keys", "EarlyBiomeFactor", 1f).Set("Treasure.Keys", "FirstKeyBoss", ""))
        {
            // opening the plug-in's chest: one altar key goes into it, once
            world.Run("belbetra treasure ancient");
            world.Step(3);
            Container chest = Nearest<Container>("BELBETRA_Chest_Ancient", player.transform.position);
            Assert.True(chest.Interact(player, false, false));
            world.Step(2);
            // The roll flag is stored on the chest's ZDO, so the second Interact does not roll
            // again and the chest still holds exactly one altar key.
            Assert.True(chest.GetComponent<ZNetView>().GetZDO().GetBool("belbetra_t_keyroll"));
            Assert.Single(Names(chest.GetInventory()), n => AltarKeys.Contains(n));
            chest.Interact(player, false, false);
            world.Step(2);
            Assert.Single(Names(chest.GetInventory()), n => AltarKeys.Contains(n));
            Assert.StartsWith("Altar keys found in this world: 1/3", world.Run("belbetra treasure keys")[0]);
        }

        // breaking a chest of the game in the mountains: the 20th such chest holds the first cogwheel for certain
        world.Run("belbetra goto castle");
        world.RunFor(1f);
        // Asserting the biome confirms the setup, since the cogwheel count only covers chests of
        // the game in certain biomes.
        Assert.Equal(Heightmap.Biome.Mountain, WorldGenerator.instance.GetBiome(player.transform.position));
        // The gear clock is "found:opened": "0:19" means none found and 19 opened, so breaking
        // this chest makes it the 20th.
        ZoneSystem.instance.SetGlobalKey("belbetra_gearclock 0:19");
        Vector3 spot = player.transform.position + player.transform.forward * 3f;
        GameObject game = Object.Instantiate(ZNetScene.instance.GetPrefab("TreasureChest_plains_stone"), spot, Quaternion.identity);
        world.Step(2);
        ZDO zdo = game.GetComponent<ZNetView>().GetZDO();
        // The 1000 blunt damage from the player breaks the game's own stone chest through its
        // WearNTear.
        game.GetComponent<WearNTear>().Damage(Hit(player, 1000f));
        world.Step(3);
        Assert.True(game == null);
        // The ZDO reference was taken before the break, so the roll flag can still be read after
        // the object is gone.
        Assert.True(zdo.GetBool("belbetra_t_gearroll"));
        Assert.Contains(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name.StartsWith("BELBETRA_Gear") && Vector3.Distance(d.transform.position, spot) < 3f);
        Assert.StartsWith("Cogwheel: the world has found its first", world.Run("belbetra treasure keys")[1]);

        Assert.StartsWith("Key and cogwheel clocks reset", world.Run("belbetra treasure keys reset")[0]);
        // The reset removes both clock keys completely rather than setting them to zero.
        Assert.False(ZoneSystem.instance.GetGlobalKey("belbetra_keyclock"));
        Assert.False(ZoneSystem.instance.GetGlobalKey("belbetra_gearclock"));

        // the third stage of a contract once Moder is dead: the server hands over the trader's key after the third round
        player.TeleportTo(new Vector3(0f, 50f, 8f), Quaternion.identity, true);
        world.RunFor(1f);
        ZoneSystem.instance.SetGlobalKey("defeated_dragon");
        string store = "belbetra.cwany." + ZNet.instance.GetWorldUID();
        // Worked case: "2,0,2,-1,0,0,2" means cycle 0, tier 2 (the third stage), no contract and
        // since 2. Finishing it wraps to "2,1,0,-1,0,0,3", and since 3 is the third round, which
        // hands over a key.
        player.m_customData[store] = "2,0,2,-1,0,0,2";
        world.Run("belbetra cwany show");
        world.RunFor(2f);
        int had = player.GetInventory().GetAllItems().Count(i => AltarKeys.Contains(i.m_dropPrefab.name));
        Assert.Equal("Contract completed without trophies.", world.Run("belbetra cwany done")[0]);
        // The key comes from the server, so two frames pass before the inventory is counted.
        world.Step(2);
        Assert.Equal(had + 1, player.GetInventory().GetAllItems().Count(i => AltarKeys.Contains(i.m_dropPrefab.name)));
        Assert.Contains(GameOutput.HudMessages, m => m.StartsWith("Cwanytyp: "));
        Assert.StartsWith("2,1,0,-1,0,0,3", player.m_customData[store]);
        world.Run("belbetra cwany reset");
        world.Run("belbetra treasure keys reset");
        ZoneSystem.instance.RemoveGlobalKey("defeated_dragon");
    }

    [Fact]
    public void AskingForARumourPinsItOnTheMapAndClearForgetsIt()
    {
        // Clearing first makes the pin count a baseline that the clear at the end has to restore.
        world.Run("belbetra treasure rumor clear");
        int pins = Minimap.instance.m_pins.Count;
        Assert.Equal("Asked for a rumour: the area appears on the map in a moment.", world.Run("belbetra treasure rumor")[0]);
        // The rumour arrives after a delay, and 2.5 s covers it.
        world.RunFor(2.5f);
        Assert.Contains("Cwanytyp marked something on your map", GameOutput.HudMessages);
        // Each rumour adds two pins: a 200 m event area and a named "Rumour: " marker.
        Assert.Contains(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.EventArea && p.m_worldSize == 200f);
        Assert.Contains(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.RandomEvent && p.m_name.StartsWith("Rumour: "));
        Assert.Contains("Marked areas on your map: 1/3.", world.Run("belbetra treasure")[1]);
        Assert.Equal("Marked areas removed.", world.Run("belbetra treasure rumor clear")[0]);
        Assert.Equal(pins, Minimap.instance.m_pins.Count);

        // with all three keys found, chests are told too: only cult, reliquary and ancient ones, and the
        // mark stays while its chest is there
        ZoneSystem.instance.SetGlobalKey("belbetra_keyclock 7:1:0");
        // In the key set just before, mask 7 = 1|2|4, so all three altar keys count as found; that
        // lets the two requests below name chests.
        world.Run("belbetra treasure rumor");
        world.Run("belbetra treasure rumor");
        world.RunFor(2.5f);
        var rumors = (System.Collections.IList)Plugin("BelbetraRumors").GetField("rumors", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        Assert.Equal(2, rumors.Count);
        // Exactly one of the two rumours has to be something other than kind 1, which is a plain
        // area.
        object told = rumors.Cast<object>().Single(r => (int)r.GetType().GetField("Kind").GetValue(r) != 1);
        Vector3 chest = (Vector3)told.GetType().GetField("Chest").GetValue(told);
        // The ZDO closest to the stored Chest position is taken to be that chest.
        ZDO zdo = ZDOMan.instance.m_objectsByID.Values.OrderBy(z => Vector3.Distance(z.GetPosition(), chest)).First();
        string[] kinds = { "BELBETRA_Chest_Cult", "BELBETRA_Chest_Reliquary", "BELBETRA_Chest_Ancient" };
        int kind = Array.FindIndex(kinds, k => k.GetStableHashCode() == zdo.GetPrefab());
        // The kind is the chest's index plus 2, so cult is 2, reliquary is 3 and ancient is 4.
        Assert.Equal(kind + 2, (int)told.GetType().GetField("Kind").GetValue(told));
        Assert.Contains(Minimap.instance.m_pins, p => p.m_name == new[] { "Rumour: a hoard hidden by the cult, buried underground",
            "Rumour: a forgotten relic, buried underground", "Rumour: a rare treasure of the ancients, buried deep" }[kind]);
        Player.m_localPlayer.TeleportTo(chest + new Vector3(3f, 3f, 0f), Quaternion.identity, true);
        // After standing by the chest for 8 s both rumours are still there, because the chest
        // still exists.
        world.RunFor(8f);
        Assert.Equal(2, rumors.Count);
        world.Run("belbetra treasure rumor clear");
        world.Run("belbetra treasure keys reset");
        Player.m_localPlayer.TeleportTo(Vector3.up * 50f, Quaternion.identity, true);
        world.RunFor(1f);
    }

    // ---- the rules the jobs rest on

    private static string Clock(string key) => ZoneSystem.instance.GetGlobalKey(key, out string value) ? value : null;

    // "min-max@chance": a missing max copies min, a missing or bad chance is 100; the amount keeps to
    // the range (a min above max falls to max) and a max of 0 or a chance of 0 gives nothing.
    [Theory]
    [InlineData("5-30@100", 5, 30, 100f, 5, 30)]
    [InlineData("7", 7, 7, 100f, 7, 7)]
    [InlineData(" 1 - 3 @ 25% ", 1, 3, 25f, 0, 3)]
    [InlineData("2-4@x", 2, 4, 100f, 2, 4)]
    [InlineData("4-@50", 4, 4, 50f, 0, 4)]
    [InlineData("6-3@100", 6, 3, 100f, 3, 3)]
    [InlineData("0-0@0", 0, 0, 0f, 0, 0)]
    [InlineData("2-4@0", 2, 4, 0f, 0, 0)]
    [InlineData("abc", 0, 0, 100f, 0, 0)]
    public void LootRollsReadMinMaxAtChance(string value, int min, int max, float chance, int lowest, int highest)
    {
        using (new Setting().Set("Treasure.Loot.wood", "Gold", value))
        {
            // Worked case: " 1 - 3 @ 25% " reads as min 1, max 3, chance 25, and 300 calls to
            // Amount give lowest 0 because some rolls miss. For "6-3@100" every amount is 3.
            object roll = Call("BelbetraTreasure", "Get", "wood", "Gold");
            Assert.Equal((min, max, chance), ((int)roll.GetType().GetField("Min").GetValue(roll), (int)roll.GetType().GetField("Max").GetValue(roll), (float)roll.GetType().GetField("Chance").GetValue(roll)));
            int[] amounts = Enumerable.Range(0, 300).Select(_ => (int)Call("BelbetraTreasure", "Amount", roll)).ToArray();
            Assert.Equal((lowest, highest), (amounts.Min(), amounts.Max()));
        }
    }

    // The world's deck of chest kinds: every kind with a weight gets a place, the rest by weight, the
    // deck has exactly as many as asked; bad or zero weights leave wood.
    [Theory]
    [InlineData("wood:55,cult:28,reliquary:13,ancient:4", 320, 175, 90, 42, 13)]
    [InlineData("wood:1000,ancient:1", 10, 9, 0, 0, 1)]
    [InlineData("wood:0,cult:0,reliquary:0,ancient:0", 5, 5, 0, 0, 0)]
    [InlineData("gold:5,cult:-3,reliquary:x,ancient", 4, 4, 0, 0, 0)]
    [InlineData(" CULT : 1 ", 3, 0, 3, 0, 0)]
    public void TheKindDeckDealsEveryWeightedKind(string chances, int count, int wood, int cult, int reliquary, int ancient)
    {
        using (new Setting().Set("Treasure", "WorldChances", chances))
        {
            // Seeding System.Random with 7 makes the weighted draws repeat. With
            // "wood:1000,ancient:1" and 10 places, ancient still gets its one place and wood gets
            // 9.
            var deck = ((System.Collections.IEnumerable)Call("BelbetraTreasure", "Deck", count, new System.Random(7))).Cast<object>()
                .Select(k => (string)k.GetType().GetField("Id").GetValue(k)).ToList();
            Assert.Equal(count, deck.Count);
            Assert.Equal((wood, cult, reliquary, ancient), (deck.Count(k => k == "wood"), deck.Count(k => k == "cult"), deck.Count(k => k == "reliquary"), deck.Count(k => k == "ancient")));
        }
    }

    // The key clock "mask:lastDay:misses": cargo climbs its steps by the misses, land chests by their kind's
    // chance once the boss gate is open; a found key sets its bit, the day and clears the misses.
    [Theory]
    [InlineData("Cargo", "0:0:0", false, "0:0:1")]
    [InlineData("Cargo", "0:0:2", true, "[124]:1:0")]
    [InlineData("Cargo", "7:0:0", false, "7:0:0")]
    [InlineData("ancient", "0:0:0", true, "[124]:1:0")]
    [InlineData("wood", "0:0:0", false, "0:0:0")]
    [InlineData("ancient", "1:0:0", false, "1:0:0")]
    [InlineData("ancient", "junk", true, "[124]:1:0")]
    public void TheKeyClockCountsItsOddsInItsKey(string draw, string state, bool key, string after)
    {
        // Cargo gives a key only on its third step. The first key needs no boss, but the next
        // needs defeated_bonemass, so state "1:0:0" gives nothing.
        using (new Setting().Set("Treasure.Keys", "LandKeyChances", "wood:0,ancient:100").Set("Treasure.Keys", "CargoKeyChanceSteps", "0,0,100")
            .Set("Treasure.Keys", "FirstKeyBoss", "").Set("Treasure.Keys", "NextKeyBoss", "defeated_bonemass"))
        {
            // This seeds the clock with the row's state, including the unreadable "junk", which
            // has to be treated as a fresh clock.
            ZoneSystem.instance.SetGlobalKey("belbetra_keyclock " + state);
            string given = (string)(draw == "Cargo" ? Call("BelbetraKeyClock", "Cargo") : Call("BelbetraKeyClock", "Land", draw, Heightmap.Biome.Mountain));
            Assert.Equal(key, given != null);
            if (key) Assert.Contains(given, AltarKeys);
            // The regex is anchored, and [124] accepts whichever single key bit was set.
            Assert.Matches("^" + after + "$", Clock("belbetra_keyclock"));
        }
        // The reset runs after the settings have been restored, which clears the clock for the
        // next row.
        world.Run("belbetra treasure keys reset");
    }

    // While keys are missing the dungeon's n-th chest without one holds one for certain; the gear clock
    // "found:opened" reads the old "belbetra_partclock" too.
    [Fact]
    public void TheDungeonAndGearClocksKeepTheirCount()
    {
        using (new Setting().Set("Treasure.Keys", "LandKeyChances", "wood:0").Set("Treasure.Keys", "DungeonKeyEvery", 3))
        {
            world.Run("belbetra treasure keys reset");
            // With DungeonKeyEvery 3, the first two key-less chests only count misses up to "2",
            // and the third chest must hold a key and set the count back to "0".
            Assert.Null(Call("BelbetraKeyClock", "Dungeon", "wood"));
            Assert.Null(Call("BelbetraKeyClock", "Dungeon", "wood"));
            Assert.Equal("2", Clock("belbetra_dungeon_keymiss"));
            Assert.Contains((string)Call("BelbetraKeyClock", "Dungeon", "wood"), AltarKeys);
            Assert.Equal("0", Clock("belbetra_dungeon_keymiss"));
            Assert.True(ZoneSystem.instance.GetGlobalKey("belbetra_dungeon_key"));
            Assert.Matches("^[124]:1:0$", Clock("belbetra_keyclock"));
        }
        world.Run("belbetra treasure keys reset");
        // The old key belbetra_partclock with "2:0" is still read, and it shows as a found
        // cogwheel.
        ZoneSystem.instance.SetGlobalKey("belbetra_partclock 2:0");
        Assert.StartsWith("Cogwheel: the world has found its first", world.Run("belbetra treasure keys")[1]);
        ZoneSystem.instance.SetGlobalKey("belbetra_gearclock 0:4");
        // "0:4" means none found and four opened, which is shown as not found yet with a count of
        // 4.
        Assert.StartsWith("Cogwheel: not found yet; chests of the game opened in Swamp, Mountains, Plains, Mistlands: 4 ", world.Run("belbetra treasure keys")[1]);
        world.Run("belbetra treasure keys reset");
    }
}
