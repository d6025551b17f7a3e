// Job 30: multiplayer, through ZRoutedRpc as the game delivers it: remote peers of this server, and this process as a client of a server peer.
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ChildrenOfTheAncientHeart;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// Drives the plug-in's routed RPCs by delivering messages through ZRoutedRpc from peers that the
/// tests add, then reading the calls it records as sent. The tests cover the Hello build check and
/// the kick that follows, peers that never report a build, the admin check on relayed commands, and
/// the config the server sends. In two tests this process also acts as a client of the peer Server.
/// Those tests return to the server role through BackToServer in a finally block, and every config
/// entry a test changes is set back, because the world and config are shared.
/// </summary>
public class MultiplayerTests : IClassFixture<TestWorld>
{
    /// <summary>
    /// This peer id stands for the server whenever this process connects as a client.
    /// </summary>
    private const long Server = 9009;
    private readonly TestWorld world;

    public MultiplayerTests(TestWorld world) => this.world = world;

    /// <summary>
    /// The build is the first 12 hex digits of the assembly's module version id, formatted with "N"
    /// so it has no hyphens. Every rebuild of the plug-in therefore has a different build. Hello
    /// carries it as "build|version".
    /// </summary>
    private static string Build => typeof(BelbetraPlugin).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 12);
    private static ConfigFile Config => Chainloader.PluginInfos[BelbetraPlugin.Id].Instance.Config;
    private static ConfigEntryBase Entry(string section, string key) => Config[new ConfigDefinition(section, key)];
    private static ZRoutedRpc Rpc => ZRoutedRpc.instance;

    /// <summary>
    /// SentTo lists the method names sent to one peer, in the order they were sent.
    /// </summary>
    private static string[] SentTo(long uid) => Rpc.m_sent.Where(d => d.m_targetPeerID == uid).Select(d => d.m_methodName).ToArray();
    /// <summary>
    /// Args returns the parameters of the latest call sent for a method, and throws if that method
    /// was never sent.
    /// </summary>
    private static object[] Args(string method) => Rpc.GetSent(method).Last().m_parameters;

    // Back to the host's own role after a test ran this process as a client.
    private static void BackToServer()
    {
        // The server flags on both ZNet and ZRoutedRpc are set back, the server peer is removed,
        // and the record of sent calls is cleared.
        ZNet.instance.m_isServer = true;
        ZNet.instance.m_serverPeerID = 0;
        ZNet.instance.RemovePeer(Server);
        Rpc.m_server = true;
        Rpc.ClearSent();
    }

    [Fact]
    public void HelloGetsConfigOtherBuildIsKickedAndClientAdminCommandIsAnswered()
    {
        world.Step(2);
        ZNet net = ZNet.instance;
        net.AddPeer(2002, "Ana", "Steam_2002");
        net.AddPeer(3003, "Bo", "Steam_3003");
        // A matching build gets only the config. A build that differs gets a notice and a Leave,
        // as KickOtherBuilds is on by default.
        Rpc.DeliverFromPeer(2002, "BELBETRA_Hello", Build + "|1.2.2");
        Assert.Equal(new[] { "BELBETRA_Config" }, SentTo(2002));
        Rpc.DeliverFromPeer(3003, "BELBETRA_Hello", "0123456789ab|1.2.1");
        Assert.Equal(new[] { "BELBETRA_Notice", "BELBETRA_Leave" }, SentTo(3003));
        // The kick does not happen at once; the peer is in m_kicked and gone only after five
        // simulated seconds.
        world.RunFor(5f);
        Assert.Contains(3003L, net.m_kicked);
        Assert.Null(net.GetPeer(3003));

        // the server runs a relayed command only for an admin, and answers with a notice
        Rpc.ClearSent();
        Rpc.DeliverFromPeer(2002, "BELBETRA_Admin", "castle create", Vector3.zero);
        // Steam_2002 is not yet in the admin list, so the command is refused with this notice.
        Assert.Equal("Only an admin of this server can do that.", Args("BELBETRA_Notice")[0]);
        net.m_adminList.Add("Steam_2002");
        Rpc.DeliverFromPeer(2002, "BELBETRA_Admin", "castle create", Vector3.zero);
        // The server logs the peer id, the command and the answer it sent.
        Assert.Contains(TestWorld.Log, l => l.Contains("BELBETRA admin (2002): castle create -> " + Args("BELBETRA_Notice")[0]));
        Assert.NotEqual("Only an admin of this server can do that.", Args("BELBETRA_Notice")[0]);
        net.RemovePeer(2002);

        // this process as a client: it reports its build, relays the admin commands and shows the answers
        GameObject menu = new GameObject("Menu");
        try
        {
            Rpc.ClearSent();
            // Within 2.5 simulated seconds of connecting, the client sends Hello with its own
            // build and version.
            net.ConnectAsClient(Server);
            world.RunFor(2.5f);
            Assert.Equal(Build + "|1.2.2", Args("BELBETRA_Hello")[0]);
            foreach (string line in new[] { "castle create", "heart place", "arena summon" })
            {
                // As a client, the command is not run locally: it is relayed to the server and
                // this line is printed.
                Assert.Contains("BELBETRA: asked the server (admins only); its answer follows here.", world.Run("belbetra " + line));
                Assert.Equal(line, Args("BELBETRA_Admin")[0]);
            }
            Assert.All(Rpc.GetSent("BELBETRA_Admin"), d => Assert.Equal(Server, d.m_targetPeerID));
            Rpc.DeliverFromPeer(Server, "BELBETRA_Notice", "The castle rises.");
            // A notice from the server goes into chat with the "BELBETRA: " prefix and also shows
            // as a HUD message.
            Assert.Equal("BELBETRA: The castle rises.", Console.instance.m_chatBuffer.Last());
            Assert.Contains(GameOutput.HudMessages, m => m.Contains("The castle rises."));

            // sent away: the reason shows on the connect-error panel
            Rpc.DeliverFromPeer(Server, "BELBETRA_Leave", "Install the server's file.");
            // The panel and its text object are built here by hand. ShowConnectError then adds the
            // Leave reason after a blank line to the text already shown.
            FejdStartup start = menu.AddComponent<FejdStartup>();
            start.m_connectionFailedPanel = new GameObject("Failed");
            start.m_connectionFailedPanel.transform.SetParent(menu.transform);
            start.m_connectionFailedPanel.SetActive(false);
            start.m_connectionFailedError = new GameObject("Error").AddComponent<TextMeshProUGUI>();
            start.m_connectionFailedError.transform.SetParent(menu.transform);
            start.m_connectionFailedError.text = "Disconnected";
            start.ShowConnectError();
            Assert.Equal("Disconnected\n\nChildren of the Ancient Heart: Install the server's file.", start.m_connectionFailedError.text);
        }
        finally
        {
            Object.Destroy(menu);
            BackToServer();
        }
    }

    [Fact]
    public void PeerWithACharacterThatNeverReportsIsWarnedAndKicked()
    {
        world.Step(2);
        ZNet net = ZNet.instance;
        ConfigEntryBase grace = Entry("Multiplayer", "ReportSeconds");
        // ReportSeconds is set to 2 so that the 10-second run goes past it, and the finally block
        // puts back 30.
        grace.BoxedValue = 2f;
        try
        {
            // Silent has a character but sends no Hello, Loading has no character yet, and
            // Reported has both, so only Silent is kicked.
            net.AddPeer(5005, "Silent", "Steam_5005").m_characterID = new ZDOID(5005, 1);
            net.AddPeer(5006, "Loading", "Steam_5006");
            net.AddPeer(5007, "Reported", "Steam_5007").m_characterID = new ZDOID(5007, 1);
            Rpc.DeliverFromPeer(5007, "BELBETRA_Hello", Build + "|1.2.2");
            world.RunFor(10f);
            Assert.Contains(TestWorld.Log, l => l.Contains("Silent has not reported a BELBETRA build"));
            Assert.Contains(5005L, net.m_kicked);
            Assert.DoesNotContain(5006L, net.m_kicked);
            Assert.DoesNotContain(5007L, net.m_kicked);
        }
        finally
        {
            grace.BoxedValue = 30f;
            // Silent was kicked, so only the two remaining peers are removed here.
            net.RemovePeer(5006);
            net.RemovePeer(5007);
            Rpc.ClearSent();
        }
    }

    [Theory]
    [InlineData("{build}|1.2.2", true, "BELBETRA_Config")]
    [InlineData("{build}|1.1.9", true, "BELBETRA_Config")]
    [InlineData("{build}", true, "BELBETRA_Config")]
    [InlineData("0123456789ab|1.2.2", true, "BELBETRA_Notice BELBETRA_Leave")]
    [InlineData("0123456789ab", true, "BELBETRA_Notice BELBETRA_Leave")]
    [InlineData("0123456789ab|1.2.2", false, "BELBETRA_Notice")]
    [InlineData("{build}x|1.2.2", false, "BELBETRA_Notice")]
    public void OnlyTheBuildDecidesTheAnswerToHello(string report, bool kickOtherBuilds, string answer)
    {
        world.Step(1);
        ConfigEntryBase kick = Entry("Multiplayer", "KickOtherBuilds");
        kick.BoxedValue = kickOtherBuilds;
        // The stable hash can be negative, so uid falls between 5001 and 6999, which gives most
        // cases a peer id of their own.
        long uid = 6000 + (report + kickOtherBuilds).GetStableHashCode() % 1000;
        try
        {
            Rpc.ClearSent();
            // Only the part before "|" decides: an old version or none still gets the config,
            // while "{build}x" is not the build. With KickOtherBuilds off, a foreign build gets
            // only the notice.
            Rpc.DeliverFromPeer(uid, "BELBETRA_Hello", report.Replace("{build}", Build));
            Assert.Equal(answer, string.Join(" ", SentTo(uid)));
        }
        finally
        {
            kick.BoxedValue = true;
            Rpc.ClearSent();
        }
    }

    [Theory]
    [InlineData("Steam_76561", "Steam_76561", true)]
    [InlineData("Steam_76561", "76561", true)]
    [InlineData("76561", "Steam_76561", true)]
    [InlineData("Xbox_a_B77", "steam_b77", true)]
    [InlineData("Steam_76561", "Steam_76562", false)]
    [InlineData("Steam_", "Xbox_", false)]
    [InlineData("Steam_76561", null, false)]
    [InlineData(null, null, true)]
    public void AdminIsCheckedByIdAndByThePartAfterTheLastUnderscore(string host, string entry, bool admin)
    {
        world.Step(1);
        ZNet net = ZNet.instance;
        // With a null host, the sender is this process's own UID, which counts as admin without
        // any list entry.
        long uid = host == null ? ZNet.GetUID() : 7007;
        if (host != null) net.AddPeer(uid, "Dag", host);
        if (entry != null) net.m_adminList.Add(entry);
        try
        {
            // The server does not know "nothing known", so the unknown-command answer appears only
            // once the admin check has passed.
            Rpc.DeliverFromPeer(uid, "BELBETRA_Admin", "nothing known", Vector3.zero);
            string answer = TestWorld.Log.Last(l => l.Contains("BELBETRA admin (" + uid + "): nothing known -> "));
            Assert.Equal(admin, answer.EndsWith("The server does not know 'nothing known'."));
        }
        finally
        {
            net.RemovePeer(7007);
            if (entry != null) net.m_adminList.Remove(entry);
            Rpc.ClearSent();
        }
    }

    [Fact]
    public void ClientTakesTheServersConfigInMemoryAndGetsItsOwnBackOnLeaving()
    {
        world.Step(2);
        ConfigEntryBase loot = Entry("Loot", "StoneMonsters"), chests = Entry("Treasure", "CastleChests"), kick = Entry("Multiplayer", "KickOtherBuilds");
        string file = Path.Combine(Paths.ConfigPath, BelbetraPlugin.Id + ".cfg");
        ZNet.instance.AddPeer(8008, "Eir", "Steam_8008");
        loot.BoxedValue = "100% Flint 2-2";
        Rpc.DeliverFromPeer(8008, "BELBETRA_Hello", Build + "|1.2.2");
        // The config package the server sent to 8008 is kept so it can later be delivered to this
        // process acting as a client.
        ZPackage server = (ZPackage)Args("BELBETRA_Config")[0];
        ZNet.instance.RemovePeer(8008);

        // the package: every setting but the Multiplayer and Compatibility sections
        ZPackage read = new ZPackage(server.GetArray());
        int count = read.ReadInt();
        var sections = Enumerable.Range(0, count).Select(_ => { string s = read.ReadString(); read.ReadString(); read.ReadString(); return s; }).ToList();
        Assert.Equal(Config.Keys.Count(k => k.Section != "Multiplayer" && k.Section != "Compatibility"), count);
        Assert.DoesNotContain("Multiplayer", sections);
        Assert.DoesNotContain("Compatibility", sections);

        try
        {
            // As a client, local values are changed first, then the server's package is delivered.
            // Loot and CastleChests take the server's Flint and 4, and KickOtherBuilds stays false
            // because its section is not sent.
            ZNet.instance.ConnectAsClient(Server);
            loot.BoxedValue = "100% Wood 1-1";
            chests.BoxedValue = 7;
            kick.BoxedValue = false;
            Rpc.DeliverFromPeer(Server, "BELBETRA_Config", server);
            Assert.Equal("100% Flint 2-2", loot.BoxedValue);
            Assert.Equal(4, chests.BoxedValue);
            Assert.Equal(false, kick.BoxedValue);
            // The file still holds 7, so the server's values live only in memory.
            Assert.Contains("CastleChests = 7", File.ReadAllText(file));
            Assert.Contains(world.Run("belbetra loot 1"), l => l.Trim().StartsWith("Flint: 100.0% of deaths"));

            // leaving the world brings the player's own values back, and the loot tables with them
            GameBoot.Shutdown();
            world.Step(1);
            GameBoot.Boot();
            world.Step(2);
            Assert.Equal("100% Wood 1-1", loot.BoxedValue);
            Assert.Equal(7, chests.BoxedValue);
            Assert.Contains(world.Run("belbetra loot 1"), l => l.Trim().StartsWith("Wood: 100.0% of deaths"));
        }
        finally
        {
            loot.BoxedValue = loot.DefaultValue;
            chests.BoxedValue = 4;
            kick.BoxedValue = true;
            // BackToServer runs only if the test stopped while still a client.
            if (!ZNet.instance.IsServer()) BackToServer();
        }
    }
}
