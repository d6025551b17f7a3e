// Jobs 9-11: what the plug-in registers when the world loads (its ZNetScene.Awake and ObjectDB.Awake postfixes), and again at a second load.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Checks what the plug-in registers at world load in ZNetScene and ObjectDB. This covers creatures
/// with their attack items and ragdolls, status effects, items, hammer carvings, structures and
/// recipes. It also covers the rules by which recipes and carvings count as known. The helpers
/// Prefab, Item and Creature each assert registration while returning what they find, so a missing
/// name fails with that name. The last test shuts the world down and boots it again, then compares
/// every registry by name against the first load.
/// </summary>
public class RegistrationTests : IClassFixture<TestWorld>
{
    private readonly TestWorld world;

    public RegistrationTests(TestWorld world) => this.world = world;

    /// <summary>
    /// Every registered prefab must carry a ZNetView, and the message names the prefab that is
    /// missing.
    /// </summary>
    private static GameObject Prefab(string name)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(name);
        Assert.True(prefab != null, name + " is not in ZNetScene");
        Assert.NotNull(prefab.GetComponent<ZNetView>());
        return prefab;
    }

    /// <summary>
    /// The ObjectDB lookup, the ZNetScene prefab and the entry in m_items must all be the same
    /// object.
    /// </summary>
    private static GameObject Item(string name)
    {
        GameObject item = ObjectDB.instance.GetItemPrefab(name);
        Assert.True(item != null, name + " is not in ObjectDB");
        Assert.Same(item, Prefab(name));
        Assert.Contains(item, ObjectDB.instance.m_items);
        return item;
    }

    /// <summary>
    /// Default items come before random-set items and nulls are dropped, so this order is what the
    /// exact comparison in Creature expects.
    /// </summary>
    private static IEnumerable<GameObject> Gear(Humanoid body) =>
        body.m_defaultItems.Concat(body.m_randomSets.SelectMany(s => s.m_items)).Where(i => i != null);

    // The creature, its items (in ZNetScene and ObjectDB) and its ragdoll; returns its items by name.
    private static Dictionary<string, ItemDrop> Creature(string name, float health, string[] items)
    {
        Humanoid body = Prefab(name).GetComponent<Humanoid>();
        Assert.Equal(health, body.m_health);
        Assert.Equal(items, Gear(body).Select(i => i.name));
        // "_Elite" is removed, so an elite uses the base ragdoll; for example,
        // BELBETRA_Hrimvald_Elite uses BELBETRA_Hrimvald_Ragdoll.
        GameObject ragdoll = Prefab(name.Replace("_Elite", "") + "_Ragdoll");
        Assert.NotNull(ragdoll.GetComponent<Ragdoll>());
        // The ragdoll is one of the death effects, so it appears when the creature dies.
        Assert.Contains(body.m_deathEffects.m_effectPrefabs, e => e.m_prefab == ragdoll);
        // ToDictionary throws if an item name appears twice in the list.
        return items.ToDictionary(i => i, i => Item(i).GetComponent<ItemDrop>());
    }

    /// <summary>
    /// Status effects are looked up by the stable hash of their name.
    /// </summary>
    private static StatusEffect Effect(string name) => ObjectDB.instance.GetStatusEffect(name.GetStableHashCode());

    [Theory]
    [InlineData("BELBETRA_StoneSoldier", 400f, "_attack_slash,_attack_cleave,_attack_charge,_attack_dodge", "_attack_cleave", 103f)]
    [InlineData("BELBETRA_StoneWarrior", 350f, "auto,sweep,heavy,slam,exec", "sweep", 103f)]
    [InlineData("BELBETRA_StonePikeman", 350f, "thrust,combo,spin", "combo", 100f)]
    [InlineData("BELBETRA_StoneStag", 100f, "Moose_attack_sweep,Moose_attack_hooves,Moose_attack_antlers", "Moose_attack_hooves", 78f)]
    [InlineData("BELBETRA_StoneGreyling", 90f, "quick,strike,rush", "rush", 78f)]
    [InlineData("BELBETRA_StoneTroll", 1000f, "punch,slam,rage,throw", "punch", 99f)]
    public void StoneCreaturesAreRegistered(string name, float health, string items, string hit, float damage)
    {
        // Item names are the creature name, "_" and the short name; for example,
        // BELBETRA_StoneWarrior plus sweep gives BELBETRA_StoneWarrior_sweep.
        Dictionary<string, ItemDrop> gear = Creature(name, health, items.Split(',').Select(i => name + "_" + i).ToArray());
        // The named attack must deal this total damage at every level, since its per-level damage
        // is zero.
        Assert.Equal(damage, gear[name + "_" + hit].m_itemData.m_shared.m_damages.GetTotalDamage());
        Assert.Equal(0f, gear[name + "_" + hit].m_itemData.m_shared.m_damagesPerLevel.GetTotalDamage());
        Assert.DoesNotContain(TestWorld.Log, l => l.Contains("registration failed"));
    }

    [Fact]
    public void CultistsAndRenrarelAreRegisteredWithTheirEffects()
    {
        string[] hrimvald = new[] { "icebolt", "spit", "leap", "claw", "nova" }.Select(i => "BELBETRA_Hrimvald_" + i).ToArray();
        string[] glodnir = new[] { "fireball", "fireburst", "flamecone", "clusterbomb", "shield" }.Select(i => "BELBETRA_Glodnir_" + i).ToArray();
        string[] eitrskarn = new[] { "StaffStrike", "CorruptedLeapStrike", "EarthenFissure", "StoneBarrage", "EitrShield", "Burrow", "StonefallSlam" }.Select(i => "IT_Eitrskarn_" + i).ToArray();
        Creature("BELBETRA_Hrimvald", 250f, hrimvald);
        Creature("BELBETRA_Hrimvald_Elite", 3800f, hrimvald);
        Creature("BELBETRA_Glodnir", 250f, glodnir);
        Creature("BELBETRA_Glodnir_Elite", 3700f, glodnir);
        Dictionary<string, ItemDrop> earth = Creature("IT_Eitrskarn", 250f, eitrskarn);
        Creature("IT_Eitrskarn_Elite", 4000f, eitrskarn);
        Creature("BELBETRA_Renrarel", 10000f, new[] { "punch", "punch_r", "groundslam", "groundslam_r", "throw", "fire" }.Select(i => "BELBETRA_Renrarel_" + i).ToArray());
        Assert.True(Prefab("BELBETRA_Renrarel").GetComponent<Character>().m_boss);

        foreach (string projectile in new[] { "BELBETRA_Glodnir_fireball_projectile", "BELBETRA_Glodnir_fire_aoe", "IT_Eitrskarn_StoneProjectile", "IT_Eitrskarn_StoneShockwave", "IT_Eitrskarn_CorruptedPool", "BELBETRA_Renrarel_boulder", "BELBETRA_Renrarel_meteor" })
            Assert.True(ZNetScene.instance.GetPrefab(projectile) != null, projectile);

        // the shields are in ObjectDB and are what the shield cast and item put on; the leap tars with the game's own "Tared"
        SE_Shield emberWard = Assert.IsType<SE_Shield>(Effect("BELBETRA_Glodnir_Shield_SE"));
        // The shield absorbs 300 damage, and the same instance is what the Glodnir shield cast
        // holds.
        Assert.Equal(300f, emberWard.m_absorbDamage);
        Assert.Same(emberWard, Prefab("BELBETRA_Glodnir").GetComponent<ChildrenOfTheAncientHeart.BelbetraShieldCast>().Shield);
        SE_Shield eitrShield = Assert.IsType<SE_Shield>(Effect("IT_Eitrskarn_EitrShield_SE"));
        Assert.Equal(250f, eitrShield.m_absorbDamage);
        // Using the Eitrskarn shield item applies the very status effect registered in ObjectDB.
        Assert.Same(eitrShield, earth["IT_Eitrskarn_EitrShield"].m_itemData.m_shared.m_consumeStatusEffect);
        // The leap strike applies the game's own Tared effect, not a copy.
        Assert.Same(Effect("Tared"), earth["IT_Eitrskarn_CorruptedLeapStrike"].m_itemData.m_shared.m_attackStatusEffect);

        // Both donor setups must report success in the log.
        Assert.Contains(TestWorld.Log, l => l.Contains("Donor rig ready: 13 bones mapped"));
        Assert.Contains(TestWorld.Log, l => l.Contains("Beast donor ready: Fenring_Cultist -> BELBETRA_Glodnir"));
        Assert.DoesNotContain(TestWorld.Log, l => l.Contains("registration failed") || l.Contains("Tared not found"));

        // the mild frost's slow joins ObjectDB when a Frost Cultist first lands a hit
        Player me = Player.m_localPlayer;
        // The cultist is placed 3 m in front of the player so its hit can be tied to a real
        // attacker.
        GameObject cultist = Object.Instantiate(Prefab("BELBETRA_Hrimvald"), me.transform.position + me.transform.forward * 3f, Quaternion.identity);
        try
        {
            world.Step(1);
            // A 5-frost hit credited to the Hrimvald is what first adds the slow to ObjectDB.
            HitData hit = new HitData { m_point = me.transform.position };
            hit.m_damage.m_frost = 5f;
            hit.SetAttacker(cultist.GetComponent<Character>());
            me.Damage(hit);
            world.Step(1);
            StatusEffect slow = Effect("BELBETRA_FrostSlow");
            Assert.NotNull(slow);
            // Assert.Single shows that the slow was added to ObjectDB only once.
            Assert.Single(ObjectDB.instance.m_StatusEffects, e => e == slow);
            Assert.True(me.GetSEMan().HaveStatusEffect("BELBETRA_FrostSlow".GetStableHashCode()));
        }
        finally
        {
            // Cleanup takes off the slow, heals the player and removes the cultist before the next
            // test.
            me.GetSEMan().RemoveStatusEffect("BELBETRA_FrostSlow".GetStableHashCode(), true);
            me.SetHealth(me.GetMaxHealth());
            ZNetScene.instance.Destroy(cultist);
            world.Step(1);
        }
    }

    [Fact]
    public void ItemsStructuresCarvingsAndRecipesAreRegistered()
    {
        // 16 named items plus Contract_1 to Contract_25 make 41 items, and each must have a
        // display name.
        foreach (string item in new[] { "Thread", "LeatherScraps", "Backpack1", "Backpack2", "Backpack3", "Backpack4", "PowderBlue", "PowderGreen", "PowderRed",
                     "Gear", "Letter", "EmberforgeKey", "FrostpeakAegis", "EmeraldCrystal", "Emberheart", "RenrarelHeart" }
                     .Concat(Enumerable.Range(1, 25).Select(i => "Contract_" + i)))
            Assert.False(string.IsNullOrEmpty(Item("BELBETRA_" + item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name));

        // The carvings must be in the Hammer's piece table, each exactly once.
        PieceTable hammer = ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        foreach (string carving in new[] { "Claw", "Warden", "Viking", "Titan", "Sentinel" })
        {
            GameObject piece = Prefab("BELBETRA_Deco_" + carving);
            Assert.NotNull(piece.GetComponent<Piece>());
            Assert.Single(hammer.m_pieces, p => p == piece);
        }
        foreach (string structure in new[] { "BELBETRA_Altar_key", "BELBETRA_Altar_gem", "BELBETRA_Altar_shield", "BELBETRA_Statue_Sentinels", "BELBETRA_Mechanism",
                     "BELBETRA_CastleSpawner", "BELBETRA_HeartPortal", "BELBETRA_Colossus", "BELBETRA_Heart", "BELBETRA_Chest_Wood", "BELBETRA_Chest_Cult",
                     "BELBETRA_Chest_Reliquary", "BELBETRA_Chest_Ancient", "BELBETRA_Cargo", "BELBETRA_CargoBarrel" })
            Prefab(structure);
        // Only two structures have their components checked: the wooden chest's Container and the
        // spawner's own component.
        Assert.NotNull(Prefab("BELBETRA_Chest_Wood").GetComponent<Container>());
        Assert.NotNull(Prefab("BELBETRA_CastleSpawner").GetComponent<ChildrenOfTheAncientHeart.BelbetraCastleSpawner>());

        // Recipes are matched by their item's name. There are 11 in all, and BELBETRA_Backpack2
        // alone has 3.
        List<Recipe> recipes = ObjectDB.instance.m_recipes.Where(r => r.m_item != null && r.m_item.name.StartsWith("BELBETRA_")).ToList();
        Assert.Equal(11, recipes.Count);
        foreach (Recipe recipe in recipes)
        {
            Assert.Same(Item(recipe.m_item.name), recipe.m_item.gameObject);
            // GetPrefabName strips any clone suffix, so each recipe must name the workbench as its
            // station.
            Assert.Equal("piece_workbench", Utils.GetPrefabName(recipe.m_craftingStation.gameObject));
        }
        Assert.Equal(3, recipes.Count(r => r.m_item.name == "BELBETRA_Backpack2"));
    }

    // The game asks whether a recipe may be shown (discover): a BELBETRA recipe shows once any one trigger item is known.
    [Theory]
    [InlineData("BELBETRA_PowderGreen", "BELBETRA_EmeraldCrystal")]
    [InlineData("BELBETRA_Backpack1", "BELBETRA_LeatherScraps")]
    [InlineData("BELBETRA_Backpack1", "BELBETRA_Thread")]
    [InlineData("BELBETRA_Backpack4", "BELBETRA_Backpack3")]
    public void RecipeShowsOnceItsTriggerIsKnown(string result, string trigger)
    {
        Player me = Player.m_localPlayer;
        Recipe recipe = ObjectDB.instance.m_recipes.First(r => r.m_item != null && r.m_item.name == result);
        // The known materials are copied so that the finally block can put them back after Clear.
        var known = new HashSet<string>(me.m_knownMaterial);
        try
        {
            me.m_knownMaterial.Clear();
            me.m_knownMaterial.Add("$item_stone");
            // The third argument is the amount; passing true here asks whether the recipe may be
            // shown.
            Assert.False(me.HaveRequirements(recipe, true, 1));
            me.AddKnownItem(Item(trigger).GetComponent<ItemDrop>().m_itemData);
            Assert.True(me.HaveRequirements(recipe, true, 1));
            // With false the check also needs the materials, so knowing the trigger item alone is
            // not enough to craft.
            Assert.False(me.HaveRequirements(recipe, false, 1));
        }
        finally { me.m_knownMaterial = known; }
    }

    // The game asks whether a hammer piece is known: a carving is known exactly when the letter is, whatever its stone.
    [Fact]
    public void CarvingIsKnownOnceTheLetterIs()
    {
        Player me = Player.m_localPlayer;
        Piece carving = Prefab("BELBETRA_Deco_Titan").GetComponent<Piece>();
        ItemDrop stone = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>();
        var known = new HashSet<string>(me.m_knownMaterial);
        try
        {
            me.m_knownMaterial.Clear();
            me.AddKnownItem(stone.m_itemData);
            // The carving's only resource is Stone, which the player knows, yet the carving stays
            // unknown until the letter is known.
            Assert.Same(stone, Assert.Single(carving.m_resources).m_resItem);
            Assert.False(me.HaveRequirements(carving, Player.RequirementMode.IsKnown));
            me.AddKnownItem(Item("BELBETRA_Letter").GetComponent<ItemDrop>().m_itemData);
            Assert.True(me.HaveRequirements(carving, Player.RequirementMode.IsKnown));
        }
        finally { me.m_knownMaterial = known; }
    }

    // Leaving the world unregisters everything; the next load registers it again, once, with no warning.
    [Fact]
    public void SecondLoadRegistersEverythingOnceAgain()
    {
        // Names skips null and destroyed entries, because Unity's == treats destroyed objects as
        // null.
        string[] Names(IEnumerable<Object> all) => all.Where(o => o != null).Select(o => o.name).ToArray();
        string[] prefabs = Names(ZNetScene.instance.m_prefabs), items = Names(ObjectDB.instance.m_items);
        // (the mild frost's slow joins ObjectDB at its first use, not at the load)
        string[] effects = Names(ObjectDB.instance.m_StatusEffects).Where(n => n != "BELBETRA_FrostSlow").ToArray(), recipes = Names(ObjectDB.instance.m_recipes);
        GameObject soldier = ZNetScene.instance.GetPrefab("BELBETRA_StoneSoldier");
        Recipe bag = ObjectDB.instance.m_recipes.First(r => r.name.StartsWith("Recipe_BELBETRA_Backpack1"));
        // The log length is saved so that only lines logged after the reload are checked for
        // warnings.
        int logged = TestWorld.Log.Length;

        GameBoot.Shutdown();
        // After Shutdown, the destroyed soldier prefab compares as null, and so does the recipe's
        // item reference.
        Assert.True(soldier == null);
        Assert.True(bag.m_item == null);
        GameBoot.Boot();

        // Names are sorted before comparing, as the order of entries may change from one load to
        // the next.
        Assert.Equal(prefabs.OrderBy(n => n), Names(ZNetScene.instance.m_prefabs).OrderBy(n => n));
        Assert.Equal(items.OrderBy(n => n), Names(ObjectDB.instance.m_items).OrderBy(n => n));
        Assert.Equal(effects.OrderBy(n => n), Names(ObjectDB.instance.m_StatusEffects).OrderBy(n => n));
        Assert.Equal(recipes.OrderBy(n => n), Names(ObjectDB.instance.m_recipes).OrderBy(n => n));
        // Each registry must be free of duplicate names.
        Assert.Equal(prefabs.Length, prefabs.Distinct().Count());
        Assert.Equal(items.Length, items.Distinct().Count());
        Assert.Equal(recipes.Length, recipes.Distinct().Count());
        Assert.DoesNotContain(ObjectDB.instance.m_recipes, r => r.m_item == null);
        Assert.True(ZNetScene.instance.GetPrefab("BELBETRA_StoneSoldier") != null);
        // m_item is read without a null check here, which works because the assertion above has
        // already ruled out null items.
        Assert.Equal(11, ObjectDB.instance.m_recipes.Count(r => r.m_item.name.StartsWith("BELBETRA_")));
        Assert.DoesNotContain(TestWorld.Log.Skip(logged), l => l.StartsWith("[Warning") || l.StartsWith("[Error"));
    }
}
