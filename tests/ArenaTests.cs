// Job 21: Renrarel's cave, through the console and the dungeon's tick as the plug-in runs them.
using System.Linq;
using System.Reflection;
using ChildrenOfTheAncientHeart;
using UnityEngine;
using Xunit;

public class ArenaTests : IClassFixture<TestWorld>
{
    private readonly TestWorld world;

    public ArenaTests(TestWorld world) => this.world = world;

    private static Bounds Box => (Bounds)typeof(BelbetraArenaGlow).Assembly.GetType("ChildrenOfTheAncientHeart.BelbetraArena")
        .GetProperty("Box", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

    private static int Renrarels(Bounds box)
    {
        int hash = "BELBETRA_Renrarel".GetStableHashCode();
        return ZDOMan.instance.m_objectsByID.Values.Count(z => z.GetPrefab() == hash && box.Contains(z.GetPosition()));
    }

    [Fact]
    public void PortalAndTpLeadIntoTheCaveWhereSummonRaisesRenrarel()
    {
        world.Step(5);
        world.Run("belbetra castle create");
        if (!ZoneSystem.instance.GetGlobalKey("belbetra_dungeon")) world.Run("belbetra castle dungeon");
        Assert.True(ZoneSystem.instance.GetGlobalKey("belbetra_dungeon"));
        ZoneSystem.instance.SetGlobalKey("belbetra_colossus_awake");
        foreach (string key in new[] { "key", "gem", "shield" }) ZoneSystem.instance.SetGlobalKey("belbetra_boss_" + key);

        // down to the dungeon's bottom: its tick makes the mist and shows the exit portal
        Player player = Player.m_localPlayer;
        Assert.Contains("To the heart chamber.", world.Run("belbetra goto heart"));
        // the first dungeon tick inside makes the mist; it is over before the player could fall out
        world.RunFor(1.5f);
        Assert.Contains(TestWorld.Log, l => l.Contains("red haze on 12 levels"));
        Assert.DoesNotContain(TestWorld.Log, l => l.Contains("BELBETRA tick (dungeon) failed") || l.Contains("BELBETRA tick (arena) failed"));

        Bounds box = Box;
        BelbetraPortal portal = Object.FindObjectsByType<BelbetraPortal>(FindObjectsSortMode.None).Single(p => !box.Contains(p.transform.position));
        Assert.False(box.Contains(portal.transform.position));
        Assert.True(portal.Interact(player, false, false));
        world.Step(5);
        Assert.True(box.Contains(player.transform.position));

        // back through the way back, then in again by the console
        player.TeleportTo(box.center + new Vector3(500f, 0f, 0f), Quaternion.identity, true);
        world.RunFor(1f);
        Assert.False(box.Contains(player.transform.position));
        Assert.Contains("To Renrarel's cave.", world.Run("belbetra arena tp"));
        world.RunFor(1f);
        Assert.True(box.Contains(player.transform.position));
        Assert.NotNull(Object.FindObjectsByType<BelbetraArenaGlow>(FindObjectsSortMode.None).SingleOrDefault());
        Assert.NotNull(Object.FindObjectsByType<BelbetraArenaLights>(FindObjectsSortMode.None).SingleOrDefault());
        Assert.NotEmpty(Object.FindObjectsByType<BelbetraArenaParticles>(FindObjectsSortMode.None));
        Assert.Equal("Caves", EnvMan.instance.m_forceEnv);

        // summon raises him once (the server's own tick may have been first)
        var summon = world.Run("belbetra arena summon");
        Assert.Contains(summon, l => l.Contains("Renrarel rises in his cave") || l.Contains("Renrarel is in his cave already"));
        Assert.Equal(1, Renrarels(box));
        Assert.Contains("Renrarel is in his cave already.", string.Join("\n", world.Run("belbetra arena summon")));
        world.RunFor(2f);
        Assert.Contains(Object.FindObjectsByType<Character>(FindObjectsSortMode.None), c => c.name.StartsWith("BELBETRA_Renrarel") && box.Contains(c.transform.position));

        // renew: away with him and up again
        Assert.Contains(world.Run("belbetra boss renew"), l => l.Contains("Renrarel renewed (removed: 1)") && l.Contains("Renrarel rises in his cave"));
        Assert.Equal(1, Renrarels(box));
        Assert.Contains(world.Run("belbetra arena"), l => l.StartsWith("Renrarel: in his cave"));
        world.RunFor(2f);
        Assert.DoesNotContain(TestWorld.Log, l => l.Contains("BELBETRA tick (dungeon) failed") || l.Contains("BELBETRA tick (arena) failed"));
    }
}
