// Jobs 23-26: treasure chests, the key and gear clocks, loot and rumours, through the console and the game's own calls.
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

    internal static Type Plugin(string name) => typeof(BelbetraPlugin).Assembly.GetType("ChildrenOfTheAncientHeart." + name);

    internal static object Call(string type, string method, params object[] args) =>
        Plugin(type).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args);

    internal static ConfigEntryBase Config(string section, string key) =>
        Chainloader.PluginInfos[BelbetraPlugin.Id].Instance.Config[new ConfigDefinition(section, key)];

    // Sets config values for the length of a test; disposing puts the old ones back.
    internal sealed class Setting : IDisposable
    {
        private readonly List<(ConfigEntryBase, object)> old = new();
        public Setting Set(string section, string key, object value)
        {
            ConfigEntryBase entry = Config(section, key);
            old.Add((entry, entry.BoxedValue));
            entry.BoxedValue = value;
            return this;
        }
        public void Dispose() { foreach (var (entry, value) in old) entry.BoxedValue = value; }
    }

    private static T Nearest<T>(string prefab, Vector3 at) where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => c.name.StartsWith(prefab + "(Clone)"))
            .OrderBy(c => Vector3.Distance(c.transform.position, at)).FirstOrDefault();

    private static HitData Hit(Character attacker, float blunt)
    {
        HitData hit = new HitData();
        hit.m_damage.m_blunt = blunt;
        hit.SetAttacker(attacker);
        return hit;
    }

    private static string[] Names(Inventory inventory) => inventory.GetAllItems().Select(i => i.m_dropPrefab.name).ToArray();

    private static readonly string[] AltarKeys = { "BELBETRA_EmberforgeKey", "BELBETRA_EmeraldCrystal", "BELBETRA_FrostpeakAegis" };

    [Fact]
    public void TreasureCommandsPlaceFillBuryGenerateAndClearChests()
    {
        Player player = Player.m_localPlayer;
        // the world's chests were scattered once when it loaded
        Assert.True(ZoneSystem.instance.GetGlobalKey("belbetra_treasure_gen"));
        Assert.StartsWith("BELBETRA treasure known here: ", world.Run("belbetra treasure")[0]);

        foreach (string kind in new[] { "wood", "reliquary", "ancient" })
            Assert.Contains(" placed at ", world.Run("belbetra treasure " + kind)[0]);
        Assert.Contains("Iron-bound Cult Chest buried at ", world.Run("belbetra treasure cult buried")[0]);
        Assert.StartsWith("Lost cargo dropped at ", world.Run("belbetra treasure cargo")[0]);
        world.Run("belbetra treasure barrel");
        world.RunFor(2f);
        Vector3 at = player.transform.position;
        foreach (string prefab in new[] { "BELBETRA_Chest_Wood", "BELBETRA_Chest_Cult", "BELBETRA_Chest_Reliquary", "BELBETRA_Chest_Ancient", "BELBETRA_Cargo", "BELBETRA_CargoBarrel" })
        {
            Container chest = Nearest<Container>(prefab, at);
            Assert.True(chest != null, prefab);
            Assert.True(chest.GetInventory().NrOfItems() > 0, prefab + " is empty");
            Assert.True(chest.GetComponent<ZNetView>().GetZDO().GetBool("belbetra_t_filled"), prefab);
        }

        // the buried chest sank until its top is under the ground
        Container cult = Nearest<Container>("BELBETRA_Chest_Cult", at);
        Assert.Equal(1, cult.GetComponent<ZNetView>().GetZDO().GetInt("belbetra_t_fit"));
        ZoneSystem.instance.GetGroundHeight(cult.transform.position, out float ground);
        float top = cult.transform.position.y + (float)Call("BelbetraTreasure", "ChestHeight", "BELBETRA_Chest_Cult");
        Assert.True(top < ground, top + " " + ground);

        // a hit without a player behind it does nothing; the player's breaks the chest and drops the loot
        Container wood = Nearest<Container>("BELBETRA_Chest_Wood", at);
        Destructible lid = wood.GetComponent<Destructible>();
        lid.Damage(Hit(null, 500f));
        world.Step(2);
        Assert.True(wood != null);
        Assert.Equal(50f, lid.GetHealth());
        lid.Damage(Hit(player, 500f));
        world.Step(2);
        Assert.True(wood == null);

        // the dungeon's and the castle's chests
        Assert.Contains(" chests under the stairs of the dungeon", world.Run("belbetra treasure dungeon")[0]);
        Assert.True(ZoneSystem.instance.GetGlobalKey("belbetra_treasure_dungeon4"));
        world.Run("belbetra goto castle");
        world.RunFor(1f);
        UnityEngine.Random.InitState(1);
        string castle = world.Run("belbetra treasure castle")[0];
        Assert.Matches("^[1-9][0-9]* places measured and sent to the server", castle);
        Assert.True(ZoneSystem.instance.GetGlobalKey("belbetra_treasure_castle"));

        // clear removes every chest and crate, generate scatters them again
        int flag = "belbetra_treasure".GetStableHashCode();
        Assert.Matches("^[1-9][0-9]* chests and crates removed\\.$", world.Run("belbetra treasure clear")[0]);
        Assert.DoesNotContain(ZDOMan.instance.m_objectsByID.Values, z => z.GetInt(flag) == 1);
        Assert.False(ZoneSystem.instance.GetGlobalKey("belbetra_treasure_gen"));
        Assert.Contains("buried chests (", world.Run("belbetra treasure generate")[0]);
        Assert.True(ZoneSystem.instance.GetGlobalKey("belbetra_treasure_gen"));
        Assert.True(ZDOMan.instance.m_objectsByID.Values.Count(z => z.GetInt(flag) == 1) > 100);
        player.TeleportTo(Vector3.up * 50f, Quaternion.identity, true);
        world.RunFor(1f);
    }

    [Fact]
    public void OpeningOrBreakingAChestRollsOnceForAKeyOrACogwheel()
    {
        Player player = Player.m_localPlayer;
        Assert.StartsWith("Key and cogwheel clocks reset", world.Run("belbetra treasure keys reset")[0]);
        using (new Setting().Set("Treasure.Keys", "LandKeyChances", "wood:0,cult:0,reliquary:0,ancient:100")
            .Set("Treasure.Keys", "EarlyBiomeFactor", 1f).Set("Treasure.Keys", "FirstKeyBoss", ""))
        {
            // opening the plug-in's chest: one altar key goes into it, once
            world.Run("belbetra treasure ancient");
            world.Step(3);
            Container chest = Nearest<Container>("BELBETRA_Chest_Ancient", player.transform.position);
            Assert.True(chest.Interact(player, false, false));
            world.Step(2);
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
        Assert.Equal(Heightmap.Biome.Mountain, WorldGenerator.instance.GetBiome(player.transform.position));
        ZoneSystem.instance.SetGlobalKey("belbetra_gearclock 0:19");
        Vector3 spot = player.transform.position + player.transform.forward * 3f;
        GameObject game = Object.Instantiate(ZNetScene.instance.GetPrefab("TreasureChest_plains_stone"), spot, Quaternion.identity);
        world.Step(2);
        ZDO zdo = game.GetComponent<ZNetView>().GetZDO();
        game.GetComponent<WearNTear>().Damage(Hit(player, 1000f));
        world.Step(3);
        Assert.True(game == null);
        Assert.True(zdo.GetBool("belbetra_t_gearroll"));
        Assert.Contains(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name.StartsWith("BELBETRA_Gear") && Vector3.Distance(d.transform.position, spot) < 3f);
        Assert.StartsWith("Cogwheel: the world has found its first", world.Run("belbetra treasure keys")[1]);

        Assert.StartsWith("Key and cogwheel clocks reset", world.Run("belbetra treasure keys reset")[0]);
        Assert.False(ZoneSystem.instance.GetGlobalKey("belbetra_keyclock"));
        Assert.False(ZoneSystem.instance.GetGlobalKey("belbetra_gearclock"));

        // the third stage of a contract once Moder is dead: the server hands over the trader's key after the third round
        player.TeleportTo(new Vector3(0f, 50f, 8f), Quaternion.identity, true);
        world.RunFor(1f);
        ZoneSystem.instance.SetGlobalKey("defeated_dragon");
        string store = "belbetra.cwany." + ZNet.instance.GetWorldUID();
        player.m_customData[store] = "2,0,2,-1,0,0,2";
        world.Run("belbetra cwany show");
        world.RunFor(2f);
        int had = player.GetInventory().GetAllItems().Count(i => AltarKeys.Contains(i.m_dropPrefab.name));
        Assert.Equal("Contract completed without trophies.", world.Run("belbetra cwany done")[0]);
        world.Step(2);
        Assert.Equal(had + 1, player.GetInventory().GetAllItems().Count(i => AltarKeys.Contains(i.m_dropPrefab.name)));
        Assert.Contains(GameOutput.HudMessages, m => m.StartsWith("Cwanytyp: "));
        Assert.StartsWith("2,1,0,-1,0,0,3", player.m_customData[store]);
        world.Run("belbetra cwany reset");
        world.Run("belbetra treasure keys reset");
        ZoneSystem.instance.RemoveGlobalKey("defeated_dragon");
    }

    private static List<ItemDrop> DropsNear(Vector3 at, float range) =>
        Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => Vector3.Distance(d.transform.position, at) < range).ToList();

    private Vector3 Kill(string kind, string prefab)
    {
        world.Run("belbetra spawn " + kind);
        world.Step(2);
        Character creature = Object.FindObjectsByType<Character>(FindObjectsSortMode.None).First(c => c.name.StartsWith(prefab + "(Clone)"));
        Vector3 at = creature.transform.position;
        creature.SetHealth(1f);
        creature.Damage(Hit(Player.m_localPlayer, 50f));
        world.Step(2);
        Assert.True(creature == null, prefab + " still lives");
        return at;
    }

    [Fact]
    public void LootPrintsTheTableAndCreaturesDropByIt()
    {
        List<string> table = world.Run("belbetra loot");
        Assert.Contains("StoneMonsters = 100% Stone 3-6; 25% Obsidian 2-4; 15% Crystal 1-2   (BELBETRA_StoneSoldier, BELBETRA_StoneWarrior, BELBETRA_StonePikeman, BELBETRA_StoneStag, BELBETRA_StoneGreyling)", table);
        Assert.Contains("   Stone: 100.0% of deaths, 3-6", table);
        Assert.Contains(world.Run("belbetra loot 1000"), l => l.StartsWith("   Obsidian: ") && l.EndsWith("% of deaths, 2-4"));

        Player player = Player.m_localPlayer;
        player.TeleportTo(new Vector3(40f, 60f, 40f), Quaternion.identity, true);
        world.RunFor(1f);
        Vector3 at = Kill("soldier", "BELBETRA_StoneSoldier");
        int stones = DropsNear(at, 3f).Where(d => d.name.StartsWith("Stone(Clone)")).Sum(d => d.m_itemData.m_stack);
        Assert.InRange(stones, 3, 6);

        at = Kill("renrarel", "BELBETRA_Renrarel");
        List<ItemDrop> drops = DropsNear(at, 6f);
        ItemDrop letter = Assert.Single(drops, d => d.name.StartsWith("BELBETRA_Letter"));
        Assert.Single(drops, d => d.name.StartsWith("BELBETRA_RenrarelHeart"));

        // reading the letter
        Assert.True(letter.Interact(player, false, false));
        player.UseItem(null, player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "BELBETRA_Letter"), true);
        Assert.Equal(TextViewer.Style.Rune, TextViewer.instance.m_style);
        Assert.Equal("Letter", TextViewer.instance.m_topic);
        Assert.StartsWith("You fool! You came here seeking a reward.", TextViewer.instance.m_text);
        player.GetInventory().RemoveItem("Letter", 1);
    }

    [Fact]
    public void AskingForARumourPinsItOnTheMapAndClearForgetsIt()
    {
        world.Run("belbetra treasure rumor clear");
        int pins = Minimap.instance.m_pins.Count;
        Assert.Equal("Asked for a rumour: the area appears on the map in a moment.", world.Run("belbetra treasure rumor")[0]);
        world.RunFor(2.5f);
        Assert.Contains("Cwanytyp marked something on your map", GameOutput.HudMessages);
        Assert.Contains(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.EventArea && p.m_worldSize == 200f);
        Assert.Contains(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.RandomEvent && p.m_name.StartsWith("Rumour: "));
        Assert.Contains("Marked areas on your map: 1/3.", world.Run("belbetra treasure")[1]);
        Assert.Equal("Marked areas removed.", world.Run("belbetra treasure rumor clear")[0]);
        Assert.Equal(pins, Minimap.instance.m_pins.Count);

        // with all three keys found, chests are told too: only cult, reliquary and ancient ones, and the
        // mark stays while its chest is there
        ZoneSystem.instance.SetGlobalKey("belbetra_keyclock 7:1:0");
        world.Run("belbetra treasure rumor");
        world.Run("belbetra treasure rumor");
        world.RunFor(2.5f);
        var rumors = (System.Collections.IList)Plugin("BelbetraRumors").GetField("rumors", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        Assert.Equal(2, rumors.Count);
        object told = rumors.Cast<object>().Single(r => (int)r.GetType().GetField("Kind").GetValue(r) != 1);
        Vector3 chest = (Vector3)told.GetType().GetField("Chest").GetValue(told);
        ZDO zdo = ZDOMan.instance.m_objectsByID.Values.OrderBy(z => Vector3.Distance(z.GetPosition(), chest)).First();
        string[] kinds = { "BELBETRA_Chest_Cult", "BELBETRA_Chest_Reliquary", "BELBETRA_Chest_Ancient" };
        int kind = Array.FindIndex(kinds, k => k.GetStableHashCode() == zdo.GetPrefab());
        Assert.Equal(kind + 2, (int)told.GetType().GetField("Kind").GetValue(told));
        Assert.Contains(Minimap.instance.m_pins, p => p.m_name == new[] { "Rumour: a hoard hidden by the cult, buried underground",
            "Rumour: a forgotten relic, buried underground", "Rumour: a rare treasure of the ancients, buried deep" }[kind]);
        Player.m_localPlayer.TeleportTo(chest + new Vector3(3f, 3f, 0f), Quaternion.identity, true);
        world.RunFor(8f);
        Assert.Equal(2, rumors.Count);
        world.Run("belbetra treasure rumor clear");
        world.Run("belbetra treasure keys reset");
        Player.m_localPlayer.TeleportTo(Vector3.up * 50f, Quaternion.identity, true);
        world.RunFor(1f);
    }
}
