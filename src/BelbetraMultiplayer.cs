/*
 * Keeps every copy of the mod in a multiplayer session in step with the server. Tick is called
 * repeatedly. It registers the routed RPCs on each new ZRoutedRpc instance and resets per-world
 * state when ZNet.instance changes. Then, every two seconds, a client sends its build report once
 * its player exists, and the server checks its peers. The server answers a matching report with
 * its packed config, and answers a mismatching or missing one with a notice and, if
 * KickOtherBuilds is on, a delayed kick. Clients keep their own overwritten config values in
 * memory and restore them on the next world change. Console commands typed on a client are relayed
 * to the server, which checks for an admin, runs them and returns the answer as a notice.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    internal static class BelbetraMultiplayer
    {
        private static BepInEx.Configuration.ConfigEntry<bool> kick;
        private static BepInEx.Configuration.ConfigEntry<float> grace;

        /// <summary>
        /// Binds both entries under the Multiplayer section. PackConfig skips that section, so
        /// these two settings are never sent to clients and each machine keeps its own. Tick reads
        /// both, so this must run first.
        /// </summary>
        internal static void Init(BepInEx.Configuration.ConfigFile config)
        {
            kick = config.Bind("Multiplayer", "KickOtherBuilds", true, "Server: disconnect players whose belbetra.dll is another build, or who have no BELBETRA at all. Off: only warn (in the server log and on the player's screen).");
            grace = config.Bind("Multiplayer", "ReportSeconds", 30f, "Server: how long after a player's character has spawned his game may take to report its build.");
        }

        // The build: the first 12 hex digits of this module's id, which changes with every compile.
        internal static readonly string Build = Assembly.GetExecutingAssembly().ManifestModule.ModuleVersionId.ToString("N").Substring(0, 12);

        // The commands a player's console passes on to the server.
        private static readonly HashSet<string> ServerCommands = new HashSet<string>
        {
            "castle create",
            "castle create here",
            "castle destroy",
            "castle respawn",
            "castle dungeon",
            "castle template",
            "castle gates",
            "heart place",
            "heart reset",
            "arena summon",
            "arena renew",
        };

        /// <summary>
        /// The ZRoutedRpc instance the handlers were last registered on. Comparing against it makes
        /// Tick register once per instance instead of on every call.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// The ZNet instance seen on the previous call. Any change, including to or from null,
        /// counts as leaving or entering a world.
        /// </summary>
        private static ZNet world;
        /// <summary>
        /// Set once this client has sent its build report for the current world. It is cleared on a
        /// world change, so each world gets its own report.
        /// </summary>
        private static bool hello;
        /// <summary>
        /// Unscaled time before which Tick skips everything after the registration and world
        /// checks. It is normally 2 s after the last pass and 30 s after a failure.
        /// </summary>
        private static float next;

        /// <summary>
        /// Server-side record for one peer uid: when it was first seen with a character, whether a
        /// report arrived, and whether the missing-report warning was given. The warning is
        /// therefore given at most once while the record lasts.
        /// </summary>
        private sealed class Seen
        {
            public float Since;
            public bool Reported;
            public bool Warned;
        }

        /// <summary>
        /// Keyed by peer uid. Tick or OnHello adds an entry, whichever sees the peer first. Entries
        /// are only dropped when a new ZRoutedRpc instance clears the whole table.
        /// </summary>
        private static readonly Dictionary<long, Seen> peers = new Dictionary<long, Seen>();
        /// <summary>
        /// Peer uid mapped to the unscaled time from which SendAwayDue kicks it. A second SendAway
        /// for the same uid replaces the time.
        /// </summary>
        private static readonly Dictionary<long, float> leaving = new Dictionary<long, float>();

        // Rather than disconnecting at once, a kick is announced first and carried out a few seconds later.
        private const float LeaveDelay = 3f;

        /// <summary>
        /// The registration and world-change checks run on every call. The peer work below them
        /// runs at most once per two seconds.
        /// </summary>
        internal static void Tick()
        {
            // A new router has none of the handlers, so all are registered on it. The per-peer
            // tables, which belonged to the old router, are emptied.
            if (ZRoutedRpc.instance != null && !ReferenceEquals(ZRoutedRpc.instance, registered))
            {
                registered = ZRoutedRpc.instance;
                peers.Clear();
                leaving.Clear();
                // Each name must equal the string the other side passes to InvokeRoutedRPC, and
                // the parameter types must match what that side sends.
                registered.Register<string>("BELBETRA_Hello", OnHello);
                registered.Register<string>("BELBETRA_Notice", OnNotice);
                registered.Register<string>("BELBETRA_Leave", OnLeave);
                registered.Register<string, Vector3>("BELBETRA_Admin", OnAdmin);
                registered.Register<ZPackage>("BELBETRA_Config", OnConfig);
                registered.Register<ZPackage>("BELBETRA_Roll", BelbetraKeyClock.OnRoll);
                registered.Register<ZPackage>("BELBETRA_RollReply", BelbetraKeyClock.OnRollReply);
                registered.Register<ZPackage>("BELBETRA_CwanyKey", BelbetraKeyClock.OnCwanyKey);
                registered.Register<ZPackage>("BELBETRA_CwanyKeyReply", BelbetraKeyClock.OnCwanyKeyReply);
                registered.Register<ZPackage>("BELBETRA_CastleChests", BelbetraTreasure.OnCastleChests);
                registered.Register<ZPackage>("BELBETRA_PortalList", BelbetraHeartPortals.OnList);
                registered.Register<ZPackage>("BELBETRA_PortalListReply", BelbetraHeartPortals.OnListReply);
                registered.Register<ZPackage>("BELBETRA_PortalSet", BelbetraHeartPortals.OnSet);
                registered.Register<ZPackage>("BELBETRA_PortalName", BelbetraHeartPortals.OnName);
            }

            // Le monde a changé : la config reçue du serveur précédent ne vaut plus, et un serveur ne
            // parle plus pour ce monde.
            if (!ReferenceEquals(ZNet.instance, world))
            {
                // This runs before world is replaced, so leaving a server world puts the player's
                // own values back before another world's config can arrive.
                RestoreConfig();
                world = ZNet.instance;
                hello = false;
            }

            // Nothing is done outside a world or before registration. The time check paces the
            // rest.
            if (world == null || registered == null || Time.unscaledTime < next) return;
            next = Time.unscaledTime + 2f;
            try
            {
                // A client only reports its build, once per world and only once its local player
                // exists. It does no peer checks.
                if (!world.IsServer())
                {
                    if (!hello && Player.m_localPlayer != null)
                    {
                        hello = true;
                        // Build + '|' + version.
                        registered.InvokeRoutedRPC("BELBETRA_Hello", Build + "|" + BelbetraPlugin.Version);
                    }
                    return;
                }

                // Server work on the same two-second pace: the portal check, then any kicks whose
                // delay has run out.
                BelbetraHeartPortals.ServerCheck();
                SendAwayDue();

                foreach (var peer in world.GetPeers())
                {
                    if (peer == null) continue;
                    // Peers without a character are skipped, so ReportSeconds counts from the
                    // first pass that sees the character, not from the connection.
                    if (peer.m_characterID == ZDOID.None) continue;

                    Seen seen;
                    // The first sighting starts the grace clock. For example, first seen at 100 s
                    // with ReportSeconds 30, the peer is judged at the first pass at or after 130
                    // s.
                    if (!peers.TryGetValue(peer.m_uid, out seen)) peers[peer.m_uid] = seen = new Seen { Since = Time.unscaledTime };
                    // A peer that reported, matching or not, is left to OnHello. One already
                    // warned is not warned again.
                    if (seen.Reported || seen.Warned) continue;
                    if (Time.unscaledTime - seen.Since < grace.Value) continue;

                    // The flag is set before logging and kicking, so an exception below still does
                    // not repeat the warning on the next pass.
                    seen.Warned = true;
                    BelbetraPlugin.Log.LogWarning("BELBETRA multiplayer: " + peer.m_playerName + " has not reported a BELBETRA build - he plays without the mod (or with a build before 0.85). He will not see BELBETRA's creatures, chests or castle properly.");
                    // With KickOtherBuilds off, a missing report is only logged and the peer gets
                    // no notice.
                    if (kick.Value) SendAway(peer.m_uid, "This server needs Children of the Ancient Heart 1.2.2 (build " + Build + "); your game has not reported it.");
                }
            }
            catch (Exception ex)
            {
                BelbetraPlugin.Log.LogError("BELBETRA multiplayer tick failed: " + ex);
                // After a failure the next pass waits 30 s instead of 2, so a repeating error is
                // not logged every two seconds.
                next = Time.unscaledTime + 30f;
            }
        }


        /// <summary>
        /// Server handler for a client's build report, where sender is the peer's uid. The peer is
        /// marked as reported even when its build differs, which stops Tick timing it.
        /// </summary>
        private static void OnHello(long sender, string report)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            Seen seen;
            if (!peers.TryGetValue(sender, out seen)) peers[sender] = seen = new Seen { Since = Time.unscaledTime };
            seen.Reported = true;

            var peer = ZNet.instance.GetPeer(sender);
            // The player's name is used when the peer is known, else the raw uid.
            var who = peer != null ? peer.m_playerName : sender.ToString();
            // The report: build + '|' + version; a build before 1.2.0 sends no version.
            int cut = report.IndexOf('|');
            // A report with no '|' is compared whole, e.g. "0123abcd4567" with the version
            // "a version before 1.2.0".
            var theirBuild = cut < 0 ? report : report.Substring(0, cut);
            // Only the first '|' splits. For "0123abcd4567|1.2.2", cut is 12, giving the build
            // "0123abcd4567" and the version "1.2.2".
            var theirVersion = cut < 0 ? "a version before 1.2.0" : report.Substring(cut + 1);
            // Builds must be exactly equal. Two games showing the same version but compiled
            // separately still differ here, since Build changes with every compile.
            if (theirBuild == Build)
            {
                BelbetraPlugin.Log.LogInfo("BELBETRA multiplayer: " + who + " runs the server's build (" + Build + ").");
                // Chacun reçoit les réglages du serveur.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "BELBETRA_Config", PackConfig());
                return;
            }

            BelbetraPlugin.Log.LogWarning("BELBETRA multiplayer: " + who + " runs another build of belbetra.dll (" + theirVersion + ", build " + theirBuild + "; the server has 1.2.2, build " + Build + ")." + (kick.Value ? " He is sent away in a few seconds ([Multiplayer] KickOtherBuilds)." : ""));
            var reason = "This server runs BELBETRA 1.2.2 (build " + Build + "); your belbetra.dll is another build. Install the server's file.";
            // SendAway also sends the notice, so in both branches the player is shown the reason.
            if (kick.Value) SendAway(sender, reason);
            else ZRoutedRpc.instance.InvokeRoutedRPC(sender, "BELBETRA_Notice", reason);
        }


        /// <summary>
        /// Queues a kick: both RPCs go out now, and the disconnect waits LeaveDelay seconds.
        /// SendAwayDue carries it out at the first paced pass at or after the deadline. Called from
        /// Tick at time t, the kick happens at t + 4.
        /// </summary>
        private static void SendAway(long uid, string reason)
        {
            // Le message d'abord, puis la coupure : le joueur saura POURQUOI il retrouve le menu.
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, "BELBETRA_Notice", reason);
            // BELBETRA_Leave lets the client store the reason, so it can be added to the
            // connection error shown after the disconnect.
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, "BELBETRA_Leave", reason);
            leaving[uid] = Time.unscaledTime + LeaveDelay;
        }

        private static void SendAwayDue()
        {
            if (leaving.Count == 0) return;
            // The keys are copied because entries are removed inside the loop, which a Dictionary
            // enumerator does not allow.
            foreach (var uid in new List<long>(leaving.Keys))
            {
                if (Time.unscaledTime < leaving[uid]) continue;
                leaving.Remove(uid);
                var peer = world.GetPeer(uid);
                // A peer that has already gone is simply dropped from the table.
                if (peer == null) continue;
                BelbetraPlugin.Log.LogInfo("BELBETRA multiplayer: " + peer.m_playerName + " sent away (another build of belbetra.dll, or none).");
                // La méthode du jeu d'abord ; si elle échoue, on ferme la connexion.
                try
                {
                    // InternalKick is looked up by reflection on each kick. If it is missing,
                    // AccessTools.Method returns null and Invoke throws, so the catch disconnects
                    // the peer directly. The same happens if the game's kick itself throws.
                    AccessTools.Method(typeof(ZNet), "InternalKick", new[] { typeof(ZNetPeer) }).Invoke(world, new object[] { peer });
                }
                catch (Exception ex)
                {
                    BelbetraPlugin.Log.LogWarning("BELBETRA multiplayer: the game's kick failed (" + ex.Message + "), closing the connection instead.");
                    world.Disconnect(peer);
                }
            }
        }


        // Le client reçoit la raison de sa coupure: l'hôte vient de lui dire pourquoi. Le reste, le retour
        // au menu, se fait tout seul puisque l'hôte a clos la connexion.
        private static void OnLeave(long sender, string reason)
        {
            // Only a client keeps the reason; the host ignores it.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            leftWith = reason;
            // The time lets the error patch ignore a reason more than two minutes old.
            leftAt = Time.unscaledTime;
        }

        /// <summary>
        /// Reason from the last BELBETRA_Leave, set to null once the error patch has used it or
        /// found it stale.
        /// </summary>
        private static string leftWith;
        private static float leftAt;

        // The game knows nothing of the reason, so it is added to the connection error here.
        [HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
        internal static class ConnectErrorPatch
        {
            /// <summary>
            /// Runs after the game has filled in its connection-failed panel. The stored reason is
            /// appended only when it is recent and the panel is showing. Either way it is cleared,
            /// so it never reaches a later error.
            /// </summary>
            private static void Postfix(FejdStartup __instance)
            {
                if (string.IsNullOrEmpty(leftWith)) return;
                // 2 minutes: the error may be shown a while after the server has sent the player away.
                if (Time.unscaledTime - leftAt < 120f && __instance.m_connectionFailedPanel != null && __instance.m_connectionFailedPanel.activeSelf && __instance.m_connectionFailedError != null)
                    __instance.m_connectionFailedError.text = __instance.m_connectionFailedError.text + "\n\nChildren of the Ancient Heart: " + leftWith;
                leftWith = null;
            }
        }

        // Les réglages du serveur, hors sections Multiplayer et Compatibility : section, clé et valeur
        // de chaque entrée.
        private static ZPackage PackConfig()
        {
            var file = BelbetraPlugin.Instance.Config;
            var pkg = new ZPackage();
            var entries = new List<BepInEx.Configuration.ConfigEntryBase>();
            foreach (var def in file.Keys)
            {
                // Multiplayer and Compatibility stay per machine. Every other entry bound in the
                // plugin's config is sent.
                if (def.Section == "Multiplayer" || def.Section == "Compatibility") continue;
                entries.Add(file[def]);
            }
            // Layout: an int count, then three strings per entry (section, key, serialized value).
            // OnConfig reads them back in exactly this order.
            pkg.Write(entries.Count);
            foreach (var configEntry in entries)
            {
                pkg.Write(configEntry.Definition.Section);
                pkg.Write(configEntry.Definition.Key);
                pkg.Write(configEntry.GetSerializedValue());
            }
            return pkg;
        }

        /// <summary>
        /// Each overwritten entry's own value, recorded only the first time a server changes it. A
        /// second config in the same world therefore cannot replace the saved original with a
        /// server value.
        /// </summary>
        private static readonly Dictionary<BepInEx.Configuration.ConfigEntryBase, string> kept = new Dictionary<BepInEx.Configuration.ConfigEntryBase, string>();

        // La config venue de l'hôte ECRASE celle du joueur. On garde donc ses valeurs - en mémoire seule,
        // on les rend à la sortie du monde. SaveOnConfigSet est coupé le temps de la pose, pour ne pas
        // écrire le fichier à chaque réglage.
        private static void OnConfig(long sender, ZPackage pkg)
        {
            // Ignored on the server, since its own values are the ones being sent.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            var file = BelbetraPlugin.Instance.Config;
            var count = pkg.ReadInt();
            int changed = 0;
            bool save = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                // If the package ends early, a read throws. Values set before that stay in force
                // and are still in kept, so RestoreConfig undoes them.
                for (int i = 0; i < count; i++)
                {
                    var section = pkg.ReadString();
                    var key = pkg.ReadString();
                    var val = pkg.ReadString();
                    var def = new BepInEx.Configuration.ConfigDefinition(section, key);
                    // Entries this game lacks and values that are already equal are skipped, so
                    // changed counts only real differences. For example, 40 sent with 3 differing
                    // logs "3 of 40".
                    if (!file.Keys.Contains(def)) continue;
                    var entry = file[def];
                    if (entry.GetSerializedValue() == val) continue;
                    if (!kept.ContainsKey(entry)) kept[entry] = entry.GetSerializedValue();
                    entry.SetSerializedValue(val);
                    changed++;
                }
            }
            catch (Exception ex) { BelbetraPlugin.Log.LogError("BELBETRA config from the server failed: " + ex); }
            finally { file.SaveOnConfigSet = save; }
            // Loot is reparsed after the batch, even when nothing changed or the read failed part
            // way.
            BelbetraLoot.Reparse();
            BelbetraPlugin.Log.LogInfo("BELBETRA multiplayer: the server's config is in force (" + changed + " of " + count + " values differ from this game's own).");
        }

        // A la sortie d'un monde de serveur: les valeurs du joueur reviennent.
        private static void RestoreConfig()
        {
            // Nothing was overwritten, or the plugin is gone, so there is nothing to restore.
            if (kept.Count == 0 || BelbetraPlugin.Instance == null) return;
            var file = BelbetraPlugin.Instance.Config;
            bool save = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                foreach (var kv in kept) kv.Key.SetSerializedValue(kv.Value);
            }
            catch (Exception ex) { BelbetraPlugin.Log.LogError("BELBETRA config restore failed: " + ex); }
            finally
            {
                file.SaveOnConfigSet = save;
                // kept is emptied even if a restore threw, so the next world's config records the
                // values then in place.
                kept.Clear();
            }
            BelbetraLoot.Reparse();
        }

        /// <summary>
        /// Handles replies, warnings and kick reasons alike. Each is logged and printed to the
        /// console when one exists. It is shown in the screen centre only when under 120
        /// characters.
        /// </summary>
        private static void OnNotice(long sender, string text)
        {
            BelbetraPlugin.Log.LogWarning("BELBETRA (from the server): " + text);
            if (Console.instance != null) Console.instance.Print("BELBETRA: " + text);
            if (Player.m_localPlayer != null && text.Length < 120) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text, 0, null);
        }

        // The server's admins.
        private static bool IsAdmin(long uid)
        {
            return ObriNia.Admin.IsPeer(uid);
        }

        // Une commande du monde, tapée chez un JOUEUR: elle s'exécuterait sur SON ordinateur. On la dit
        // au serveur et on affiche chez soi le résultat du serveur.
        internal static void AskServer(string action)
        {
            // The position goes with the action, or the origin if there is no local player.
            // OnAdmin uses it only for "castle create here".
            var player = Player.m_localPlayer;
            ZRoutedRpc.instance.InvokeRoutedRPC("BELBETRA_Admin", action, player != null ? player.transform.position : Vector3.zero);
        }

        /// <summary>
        /// Returns true once a command has been forwarded to the server. It returns false on the
        /// server, outside a world, with fewer than three arguments, or for lines not in
        /// ServerCommands. For example, the arguments "Castle", "Create", "here" after the command
        /// name become "castle create here".
        /// </summary>
        internal static bool Relay(Terminal.ConsoleEventArgs args)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null || args.Length < 3) return false;
            var line = args[1].ToLowerInvariant() + " " + args[2].ToLowerInvariant();
            if (line == "castle create" && args.Length > 3 && args[3].ToLowerInvariant() == "here") line = "castle create here";
            if (!ServerCommands.Contains(line)) return false;
            AskServer(line);
            args.Context.AddString("BELBETRA: asked the server (admins only); its answer follows here.");
            return true;
        }

        /// <summary>
        /// Server only. The sender's admin status is checked first, then the action is matched
        /// exactly. Castle actions other than create need a castle site, and heart and arena
        /// actions need a dungeon. Whatever happens, including an exception, the answer is logged
        /// and sent back to the sender as a notice.
        /// </summary>
        private static void OnAdmin(long sender, string action, Vector3 at)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string answer;
            try
            {
                if (!IsAdmin(sender)) answer = "Only an admin of this server can do that.";
                else if (action == "world refresh") answer = BelbetraCommands.RefreshWorld();
                else if (action == "treasure generate") answer = BelbetraTreasure.Clear() + " chests and crates removed. " + BelbetraTreasure.Generate();
                else if (action == "treasure clear") answer = BelbetraTreasure.Clear() + " chests and crates removed.";
                else if (action == "treasure dungeon") answer = BelbetraTreasure.PlaceDungeon();
                else if (action == "castle create") answer = BelbetraCastle.Create(null);
                else if (action == "castle create here") answer = BelbetraCastle.Create(at);
                else if (action == "castle destroy") answer = BelbetraCastle.Destroy();
                else if (action == "castle respawn") answer = BelbetraCastle.HasSite ? BelbetraCastle.RestorePosts() : "This world has no castle.";
                else if (action == "castle dungeon") answer = BelbetraCastle.HasSite ? BelbetraDungeon.Create() : "This world has no castle.";
                else if (action == "castle template") answer = BelbetraCastle.HasSite ? BelbetraDungeon.RebuildFromTemplate() : "This world has no castle.";
                else if (action == "castle gates") answer = BelbetraCastle.HasSite ? BelbetraDungeon.RestoreGates() : "This world has no castle.";
                else if (action == "heart place") answer = BelbetraDungeon.Exists ? BelbetraHeartChamber.Place(BelbetraDungeon.EntranceCentre) : "This world has no dungeon.";
                else if (action == "heart reset") answer = BelbetraDungeon.Exists ? BelbetraHeartChamber.Reset(BelbetraDungeon.EntranceCentre) : "This world has no dungeon.";
                else if (action == "arena renew") answer = BelbetraDungeon.Exists ? BelbetraArena.Renew() : "This world has no dungeon.";
                else if (action == "arena summon") answer = BelbetraDungeon.Exists ? BelbetraArena.Summon(ZNet.instance.GetTime().Ticks) : "This world has no dungeon.";
                else answer = "The server does not know '" + action + "'.";
            }
            catch (Exception ex)
            {
                answer = "The server failed: " + ex.Message;
                BelbetraPlugin.Log.LogError("BELBETRA admin '" + action + "' failed: " + ex);
            }
            BelbetraPlugin.Log.LogInfo("BELBETRA admin (" + sender + "): " + action + " -> " + answer);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "BELBETRA_Notice", answer);
        }
    }
}
