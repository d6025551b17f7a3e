/*
 * Counts, once for each new ZNetScene, what a plugin has loaded, and reports the result to a
 * shared console. Register stores the plugin id, name, log and fill callback in static fields and
 * attaches Driver. After a delay, and longer while the trader mod has not reported yet, Driver
 * runs the callback into a Table. A change is printed only when the rows differ from the last
 * print, and any shortfall is also logged and may write a report file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace ObriNia
{
    internal static class HubMod
    {
        /// <summary>
        /// The AppDomain data key read by TraderAwaited; the dictionary stored there is expected to
        /// hold a mods entry and a reports entry.
        /// </summary>
        private const string ConsoleState = "ObriNia.Hub.Console.v1";
        private const string Trader = "example.immersivetrader";
        /// <summary>
        /// The number of seconds to wait after a new scene; ForTrader adds to it while the trader
        /// is awaited, up to 625 seconds in all.
        /// </summary>
        private const float After = 25f;
        private const float ForTrader = 600f;

        private static string id, name;
        private static ManualLogSource log;
        private static Action<Table> fill;

        internal static void Register(BaseUnityPlugin plugin, string modName, ManualLogSource source, Action<Table> count)
        {
            id = plugin.Info.Metadata.GUID;
            name = modName;
            log = source;
            fill = count;
            HubConsole.Register(id, name, plugin.Info.Metadata.Version.ToString());
            plugin.gameObject.AddComponent<Driver>();
        }

        internal sealed class Table
        {
            internal readonly List<object[]> Rows = new List<object[]>();
            internal readonly List<string> Missing = new List<string>();

            internal void Count(string label, int good, int total)
            {
                // Each row is label, value and status, where status 1 marks a shortfall, 0 a full
                // count and 2 a note; 7 of 9 gives "  7/9", status 1 and the Missing entry "label
                // 7/9".
                Rows.Add(new object[] { label, good.ToString().PadLeft(3) + "/" + total, good < total ? 1 : 0 });
                if (good < total) Missing.Add(label + " " + good + "/" + total);
            }

            internal void Note(string label, string value)
            {
                Rows.Add(new object[] { label, value, 2 });
            }
        }

        private sealed class Driver : MonoBehaviour
        {
            private ZNetScene scene;
            private float due = -1f;
            private string last = "";

            private void Start()
            {
                HubConsole.PrintStart();
            }

            private void Update()
            {
                HubConsole.Tick();
                ZNetScene s = ZNetScene.instance;
                if (s != scene)
                {
                    scene = s;
                    // A new scene restarts the delay, and while there is no scene no count is
                    // made.
                    due = s != null ? Time.realtimeSinceStartup + After : -1f;
                }
                if (due < 0f || s == null || Time.realtimeSinceStartup < due) return;
                // Give the trader mod longer than the rest to report.
                if (TraderAwaited() && Time.realtimeSinceStartup < due + ForTrader) return;
                // Clearing due before counting limits the count to once per scene.
                due = -1f;
                Count();
            }

            private void Count()
            {
                Table table = new Table();
                // A callback that throws still produces a report, with a failure row added after
                // any rows it had already added.
                try { fill(table); }
                catch (Exception e)
                {
                    table.Rows.Add(new object[] { "Count", "check failed", 1 });
                    table.Missing.Add("the count itself failed");
                    log.LogWarning(HubMod.name + ": counting what is loaded failed: " + e);
                }

                // Only report what has changed since the last print.
                string signature = string.Join("\n", table.Rows.Select(r => (string)r[0] + "|" + r[1]));
                // The status column is left out of the signature, so rows whose labels and values
                // match the last print are not printed again.
                if (signature == last) return;
                last = signature;

                bool missing = table.Missing.Count > 0;
                if (missing)
                {
                    log.LogWarning(HubMod.name + ": missing or not loaded: " + string.Join(", ", table.Missing));
                    WriteReport();
                }
                HubConsole.Report(id, table.Rows, missing);
            }

            // Only when something is missing, and never more often than every two
            // minutes.
            private static void WriteReport()
            {
                try
                {
                    string path = System.IO.Path.Combine(Paths.BepInExRootPath, "Gardemex-report.txt");
                    if (System.IO.File.Exists(path)
                        && (DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(path)).TotalMinutes < 2) return;
                    ModReport.WriteCommon();
                }
                catch (Exception e) { log.LogWarning("Gardemex-report.txt could not be written: " + e.Message); }
            }

            // True while the trader mod is registered with the console but has not
            // reported yet.
            private static bool TraderAwaited()
            {
                // Returns false when there is no console state, and otherwise compares the first
                // element of each mod entry with the trader id.
                Dictionary<string, object> state = AppDomain.CurrentDomain.GetData(ConsoleState) as Dictionary<string, object>;
                if (state == null) return false;
                List<object[]> mods = (List<object[]>)state["mods"];
                Dictionary<string, object[]> reports = (Dictionary<string, object[]>)state["reports"];
                return mods.Any(m => (string)m[0] == Trader) && !reports.ContainsKey(Trader);
            }
        }
    }
}
