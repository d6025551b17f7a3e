// Compat.cs — the other mods this one knows about, whether they are there and
// what they change about what this one does.
//
// Everything is looked up at run time: a plugin by its GUID, anything else by
// a type name across the loaded assemblies.

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ObriNia
{
    /// <summary>Heads-up logging of the mods that change what a setting does,
    /// with the name and version of what is installed.</summary>
    internal static class Compat
    {
        /// <summary>
        /// Only shown in Lines as the text of the value; nothing here branches on it.
        /// </summary>
        internal enum Kind { CompatMode, Info, Option, Resolved }

        internal sealed class Known
        {
            /// <summary>Plugin GUID when there is one, otherwise...</summary>
            public string Guid;
            /// <summary>...the full name of a type in it.</summary>
            public string TypeName;
            public string Name;
            public Kind Kind;
            /// <summary>Per our setting, the key under [Compatibility] in our
            /// own plugin's config that switches this compatibility on or
            /// off.</summary>
            public Dictionary<string, string> Toggle;
            /// <summary>Per our setting that the other one changes, in
            /// one line that says what.</summary>
            public Dictionary<string, string> Does;
        }

        /// <summary>
        /// Order here is the order of Report and Lines output. An entry needs Guid or TypeName;
        /// Installed prefers Guid when both are set.
        /// </summary>
        internal static readonly Known[] Table =
        {
            new Known {
                Guid = "seneaL.valheim.ui", Name = "SeneaL UI", Kind = Kind.CompatMode,
                Does = new Dictionary<string, string> {
                    { "BELBETRA", BackpackHelp },
                    { "AdvancedBackpacks", BackpackHelp },
                },
                Toggle = new Dictionary<string, string> {
                    { "BELBETRA", "SeneaLUI" },
                    { "AdvancedBackpacks", "SeneaLUI" },
                },
            },
            new Known {
                Guid = "seneaL.valheim.api", Name = "SeneaL API", Kind = Kind.Info,
                Does = new Dictionary<string, string> {
                    { "ImmersiveTrader", "the Quest Log gets a tab in SeneaL's character window" },
                },
                Toggle = new Dictionary<string, string> {
                    { "ImmersiveTrader", "SeneaLQuestLogTab" },
                },
            },
            new Known {
                Guid = "shudnal.ExtraSlots", Name = "Extra Slots", Kind = Kind.CompatMode,
                Does = new Dictionary<string, string> {
                    { "BELBETRA", BackpackSlots },
                    { "AdvancedBackpacks", BackpackSlots },
                },
                Toggle = new Dictionary<string, string> {
                    { "BELBETRA", "ExtraSlots" },
                    { "AdvancedBackpacks", "ExtraSlots" },
                },
            },
            new Known {
                Guid = "ishid4.mods.betterarchery", Name = "Better Archery", Kind = Kind.CompatMode,
                Does = new Dictionary<string, string> {
                    { "BELBETRA", BackpackArchery },
                    { "AdvancedBackpacks", BackpackArchery },
                },
                Toggle = new Dictionary<string, string> {
                    { "BELBETRA", "BetterArchery" },
                    { "AdvancedBackpacks", "BetterArchery" },
                },
            },
            new Known {
                TypeName = "ValheimProfessions.ProfessionManager", Name = "ValheimProfessions",
                Kind = Kind.Option,
                Does = new Dictionary<string, string> {
                    { "ImmersiveTrader", "traders, boards and caravans turn away a player with a profession when [Compatibility] BlockPlayersWithProfession is on" },
                },
                Toggle = new Dictionary<string, string> {
                    { "ImmersiveTrader", "BlockPlayersWithProfession" },
                },
            },
            new Known {
                Guid = "goldenrevolver.quick_stack_store", Name = "Quick Stack Store",
                Kind = Kind.Info,
                Does = new Dictionary<string, string> {
                    { "SortByQoL", "works with it: when it refreshes the crafting list, the sorting and the filters are applied again" },
                },
            },
            new Known {
                Guid = "welbevik.belbetra", Name = "Children of the Ancient Heart", Kind = Kind.Resolved,
                Does = new Dictionary<string, string> {
                    { "AdvancedBackpacks", "Advanced Backpacks is switched off (BELBETRA has the same backpacks); the Advanced Backpacks a player carries become BELBETRA backpacks with what they hold" },
                    { "AdvancedPortal", "the Advanced Portal is no longer in the hammer (BELBETRA's Heart Portal is the same); the ones standing keep working" },
                },
            },
        };

        /// <summary>
        /// These constants are read while Table is initialised above; static initialisers run in
        /// textual order, so Table would capture null here.
        /// </summary>
        private const string BackpackHelp =
            "the backpack's rows and its portal/ship dock follow SeneaL's layout, " +
            "and the inventory is saved around SeneaL's own saving (no items lost at a save)";

        private const string BackpackSlots =
            "the backpack's rows go right after the player's own rows, before Extra Slots' special slots";

        private const string BackpackArchery =
            "the backpack's row goes above Better Archery's quiver rows, and the portal/ship dock leaves the quiver where it is";

        /// <summary>The plugin GUID whose config holds each of our settings
        /// named above.</summary>
        private static readonly Dictionary<string, string> OurGuids = new Dictionary<string, string>
        {
            { "ImmersiveTrader",   "welbevik.immersivetrader" },
            { "BELBETRA",              "welbevik.belbetra" },
            { "AdvancedBackpacks", "welbevik.advancedbackpacks" },
            { "AdvancedPortal",    "welbevik.advancedportal" },
            { "SortByQoL",         "welbevik.sortbyqol" },
        };

        /// <summary>A note that the [Compatibility] setting for this mod is
        /// switched off in our config ("" when it is on or cannot be
        /// read).</summary>
        private static string Off(Known known, string ours)
        {
            // Any config or plugin lookup error yields no note, so a report line is never lost
            // over it.
            try
            {
                string key;
                string guid;
                // Returns empty when this mod has no toggle for that setting or the setting has no
                // known plugin GUID.
                if (known.Toggle == null || !known.Toggle.TryGetValue(ours, out key)
                    || !OurGuids.TryGetValue(ours, out guid)) return "";
                PluginInfo ourPlugin;
                // The config lives on our own plugin's instance; if that plugin is not loaded
                // there is no setting to read.
                if (!Chainloader.PluginInfos.TryGetValue(guid, out ourPlugin)
                    || ourPlugin == null || ourPlugin.Instance == null) return "";
                ConfigFile config = ourPlugin.Instance.Config;
                ConfigDefinition definition = new ConfigDefinition("Compatibility", key);
                // Only a bool entry is read; a missing key or another type gives no note.
                if (config == null || !config.ContainsKey(definition)
                    || !(config[definition].BoxedValue is bool)) return "";
                // Only a false value produces text, with a leading space so it can be appended
                // directly to the effect sentence.
                return (bool)config[definition].BoxedValue
                    ? "" : " (off: [Compatibility] " + key + " = false)";
            }
            catch { return ""; }
        }

        /// <summary>The type by full name across the loaded assemblies.</summary>
        internal static Type FindType(string fullName)
        {
            // Returns the first assembly in load order that has the type, so a duplicate name in a
            // later assembly is never seen.
            foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // Some loaded assemblies throw on type lookup; those are skipped so the rest
                    // are still searched.
                    Type t = a.GetType(fullName, false);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }

        /// <summary>Whether the thing is there, and its version when the
        /// plugin says (guid match for plugins, type lookup otherwise).</summary>
        internal static bool Installed(Known known, out string version)
        {
            // Always set before anything can fail, so callers can use version.Length without a
            // null check.
            version = "";
            try
            {
                if (known.Guid != null)
                {
                    PluginInfo info;
                    if (!Chainloader.PluginInfos.TryGetValue(known.Guid, out info) || info == null)
                        return false;
                    // A plugin found without metadata still counts as installed, just without a
                    // version.
                    version = info.Metadata != null && info.Metadata.Version != null
                        ? info.Metadata.Version.ToString() : "";
                    return true;
                }
                // Entries with neither Guid nor TypeName are never installed.
                return known.TypeName != null && FindType(known.TypeName) != null;
            }
            catch { return false; }
        }

        /// <summary>Names the mods that change what one of our settings means,
        /// with the name and version found if one is installed and the effect;
        /// a line that is not for anything installed is left out.</summary>
        internal static void Report(ManualLogSource log, string ours)
        {
            if (log == null) return;
            foreach (Known known in Table)
            {
                string does;
                string version;
                // Entries without a line for this setting are skipped before the install check, so
                // unrelated mods are not looked up.
                if (known.Does == null || !known.Does.TryGetValue(ours, out does)
                    || !Installed(known, out version)) continue;
                // Example: "Detected Extra Slots 1.2: <effect> (off: [Compatibility] ExtraSlots =
                // false)."
                log.LogInfo("Detected " + known.Name
                    + (version.Length > 0 ? " " + version : "")
                    + ": " + does + Off(known, ours) + ".");
            }
        }

        /// <summary>Every mod this one knows about that is installed, on
        /// their own line, lines in table order: name and version, GUID or
        /// type, what it is, and what it changes about what this one does.</summary>
        internal static List<string> Lines()
        {
            List<string> lines = new List<string>();
            foreach (Known known in Table)
            {
                string version;
                if (!Installed(known, out version)) continue;
                lines.Add(known.Name
                    + (version.Length > 0 ? " " + version : "")
                    + " (" + (known.Guid != null ? known.Guid : known.TypeName)
                    + ", " + known.Kind + "): "
                    + string.Join("; ", known.Does.Select(
                        p => p.Key + " - " + p.Value + Off(known, p.Key)).ToArray()));
            }
            return lines;
        }
    }

    /// <summary>At most one warning per key every few seconds; the ones
    /// in between are counted and mentioned with the next one.</summary>
    internal static class LogLimit
    {
        private sealed class Seen
        {
            /// <summary>
            /// MinValue makes the first warning for a key always print.
            /// </summary>
            public float Next = float.MinValue;
            public int Skipped;
        }

        /// <summary>
        /// Also printed in the suppression note as whole seconds, "10".
        /// </summary>
        private const float Every = 10f;
        private static readonly Dictionary<string, Seen> State = new Dictionary<string, Seen>();

        internal static void Warn(ManualLogSource log, string key, string message)
        {
            if (log == null) return;
            // Unscaled time keeps the window in real seconds when the game is paused or time scale
            // changes.
            float now = UnityEngine.Time.unscaledTime;
            Seen seen;
            // One Seen is kept per key for the life of the process; keys are never removed.
            if (!State.TryGetValue(key, out seen)) State[key] = seen = new Seen();
            if (now < seen.Next)
            {
                seen.Skipped++;
                return;
            }
            // Example: warnings at 0, 3 and 7 s print the first only; one at 12 s prints with
            // "(and 2 more times in the last 10 s)".
            log.LogWarning(seen.Skipped > 0
                ? message + " (and " + seen.Skipped + " more times in the last " + Every.ToString("0") + " s)"
                : message);
            // The window restarts from the printed warning, not from the suppressed ones.
            seen.Next = now + Every;
            seen.Skipped = 0;
        }
    }
}
