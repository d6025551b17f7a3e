// Job 1: the load, through BelbetraPlugin as the loader stand-in creates it, and the hub's count once the world is in.
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ChildrenOfTheAncientHeart;
using Xunit;

/// <summary>
/// Checks the plug-in's startup inside the shared TestWorld. It confirms that the plug-in sits in
/// the chainloader under its Id, that the log shows its version and no failed patch, and that both
/// console commands answer with their usage text. It also checks that the config file holds the
/// CastleChests default of 4 and that an edited value is read back. Last, it runs 26 simulated
/// seconds and reads the hub's info log for its banner and a content count with every row complete.
/// </summary>
public class LoadTests : IClassFixture<TestWorld>
{
    private readonly TestWorld world;

    public LoadTests(TestWorld world) => this.world = world;

    [Fact]
    public void PluginLoadsPatchesRegistersCommandsAndSavesConfig()
    {
        Assert.IsType<BelbetraPlugin>(Chainloader.PluginInfos[BelbetraPlugin.Id].Instance);
        // The version 1.2.2 is written into this expected log text, so a version change must
        // change this string too.
        Assert.Contains(TestWorld.Log, l => l.Contains("BELBETRA 1.2.2 loaded"));
        // A failed patch need not stop loading, so the log is searched for any line holding both
        // "Patch " and " failed".
        Assert.DoesNotContain(TestWorld.Log, l => l.Contains("Patch ") && l.Contains(" failed"));

        Assert.True(Terminal.commands.ContainsKey("belbetra") && Terminal.commands.ContainsKey("hypno"));
        Assert.Contains(world.Run("belbetra"), l => l.StartsWith("belbetra spawn [monster] [1-10]"));
        Assert.Contains("Usage: hypno report", world.Run("hypno"));

        string file = Path.Combine(Paths.ConfigPath, BelbetraPlugin.Id + ".cfg");
        string text = File.ReadAllText(file);
        Assert.Contains("CastleChests = 4", text);
        // The finally block writes back the original text, so later tests that share this config
        // file still find 4.
        try
        {
            File.WriteAllText(file, text.Replace("CastleChests = 4", "CastleChests = 7"));
            // A new ConfigFile reads the edited file from disk, so Bind returns the stored 7 and
            // not its default of 4.
            Assert.Equal(7, new ConfigFile(file).Bind("Treasure", "CastleChests", 4, "").Value);
        }
        finally { File.WriteAllText(file, text); }

        // the hub banner at the start, and 25 s after the world appears the content count, nothing missing
        world.RunFor(26f);
        Assert.Contains(TestWorld.Log, l => l.StartsWith("[Info:Gardemex]") && l.Contains("H Y P N O G O O G I C") && l.Contains("WORKING"));
        string count = TestWorld.Log.Last(l => l.StartsWith("[Info:Gardemex]") && l.Contains("LOADED"));
        // The backreference \1 requires the same number on both sides of the slash before the
        // newline, so "11/11" passes and "10/11" fails.
        foreach (string row in new[] { "Creatures", "Elites", "Structures", "Items", "Recipes" }) Assert.Matches(row + " ·+ (\\d+)/\\1\\n", count);
        Assert.Contains("Recipes ··························· 11/11", count);
        Assert.DoesNotContain(TestWorld.Log, l => l.Contains("missing or not loaded"));
    }
}
