using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace ObriNia
{
    // One shared console banner for all the mods: each mod registers, a
    // "working" block is printed at start, and once every mod has reported
    // (or the patience runs out) the block is printed again with each mod's
    // findings. Colours are sent to the BepInEx console directly; every other
    // log listener gets the block as one ordinary event.
    internal static class HubConsole
    {
        // The mods' links.
        internal const string Discord = "https://discord.gg/example";
        internal const string Website = "https://mods.example/";

        // A report row's level.
        internal const int Good = 0;
        internal const int Warn = 1;
        internal const int Neutral = 2;

        internal static void Register(string id, string name, string version)
        {
            // Registering the same id twice is ignored, so each mod appears once in the banner.
            if (Mods.All(m => (string)m[0] != id)) Mods.Add(new object[] { id, name, version });
        }

        internal static void PrintStart()
        {
            // The start block prints once per AppDomain and never while no mod is registered.
            if ((bool)State["started"] || Mods.Count == 0) return;
            State["started"] = true;
            List<Line> lines = Head();
            foreach (object[] m in Mods)
            {
                lines.Add(Row((string)m[1], ConsoleColor.Gray, (string)m[2], ConsoleColor.Gray));
                lines.Add(Row("WORKING", ConsoleColor.Green, "loading assets ...", ConsoleColor.DarkYellow));
            }
            lines.Add(Waves());
            lines.Add(new Line());
            Write(lines);
        }

        // A mod's account: its rows (label, value, level) and whether something is missing.
        internal static void Report(string id, List<object[]> rows, bool missing)
        {
            Reports[id] = new object[] { rows, missing };
            // Clearing the last printed text makes a new report print again, even if the resulting
            // block looks the same.
            State["printed"] = "";
            // The patience clock starts at the first report only; later reports do not restart it.
            if ((float)State["since"] < 0f) State["since"] = UnityEngine.Time.realtimeSinceStartup;
            Tick();
        }

        // Prints the loaded block once every mod has reported, or once the
        // patience after the first report has run out.
        internal static void Tick()
        {
            float since = (float)State["since"];
            if (since < 0f) return;
            bool all = Mods.All(m => Reports.ContainsKey((string)m[0]));
            // If some mods have not reported, the block waits until Patience has passed; Tick must
            // be called again for that to happen.
            if (!all && UnityEngine.Time.realtimeSinceStartup - since < Patience) return;
            // Set to -1 so the block prints once, until the next report starts the clock again.
            State["since"] = -1f;
            PrintLoaded();
        }

        private static void PrintLoaded()
        {
            List<Line> lines = Head();
            bool missing = false;
            bool first = true;
            foreach (object[] m in Mods)
            {
                if (!first) lines.Add(new Line());
                first = false;
                object[] rep;
                if (!Reports.TryGetValue((string)m[0], out rep))
                {
                    missing = true;
                    // A mod that never reported is shown in red and counts as missing.
                    lines.Add(Row((string)m[1] + " " + (string)m[2], ConsoleColor.DarkRed, "no answer", ConsoleColor.DarkRed));
                    continue;
                }
                lines.Add(Row((string)m[1], ConsoleColor.Gray, "LOADED", ConsoleColor.Green));
                foreach (object[] row in (List<object[]>)rep[0])
                {
                    int level = (int)row[2];
                    lines.Add(Row((string)row[0], ConsoleColor.Gray, ((string)row[1]).TrimStart(), level == Warn ? ConsoleColor.DarkYellow : level == Good ? ConsoleColor.Green : ConsoleColor.DarkGray));
                }
                missing |= (bool)rep[1];
            }
            lines.Add(Waves());
            if (missing) lines.Add(new Line().Add("Something is missing. Send BepInEx\\Gardemex-report.txt and BepInEx\\LogOutput.log on our Discord: https://discord.gg/example", ConsoleColor.DarkRed));
            lines.Add(new Line());
            string text = string.Join("\n", lines.Select(l => l.Text));
            // A block identical to the last one printed is skipped.
            if ((string)State["printed"] == text) return;
            State["printed"] = text;
            Write(lines);
        }

        // The band of little waves between the blocks.
        private static Line Waves()
        {
            // 49 characters that alternate '≈' and '~', starting and ending with '≈'.
            return new Line().Add(new string(Enumerable.Range(0, Width).Select(i => i % 2 == 0 ? '≈' : '~').ToArray()), ConsoleColor.DarkCyan);
        }

        // A status row: the dot ruler brings the value to one column.
        private static Line Row(string label, ConsoleColor colour, string value, ConsoleColor valueColour)
        {
            // The dots end at column 35 minus one; for example, a label of 10 characters gets 24
            // dots. A long label still gets at least 2.
            return new Line().Add("  » ", ConsoleColor.DarkGray).Add(label, colour)
                .Add(" " + new string('·', Math.Max(2, Column - 1 - label.Length)) + " ", ConsoleColor.DarkGray).Add(value, valueColour);
        }

        // The banner between its wave bands.
        private static List<Line> Head()
        {
            List<Line> lines = new List<Line>();
            lines.Add(new Line());
            lines.Add(Waves());
            lines.Add(new Line().Add("  ▄▀▄▀   ", ConsoleColor.DarkCyan).Add("H Y P N O G O O G I C   M O D S", Violet).Add("   ▀▄▀▄", ConsoleColor.DarkCyan));
            lines.Add(Waves());
            return lines;
        }

        // The whole block as one log event for every listener but the console;
        // the console is written directly, part by part, in each part's colour.
        // The violet uses a truecolour escape where the console allows it.
        private static void Write(List<Line> lines)
        {
            if (source == null) source = BepInEx.Logging.Logger.CreateLogSource("Gardemex");
            StringBuilder b = new StringBuilder();
            // Trailing spaces are trimmed only in the text sent to other listeners; the console
            // parts are written as they are.
            foreach (Line l in lines) b.Append('\n').Append(l.Text.TrimEnd());
            TextWriter stream = null;
            MethodInfo setConsoleColor = null;
            try
            {
                // BepInEx's ConsoleManager is reached by reflection; if any member is missing, the
                // block goes to the log source as one line.
                Type manager = typeof(Paths).Assembly.GetType("BepInEx.ConsoleManager");
                setConsoleColor = manager?.GetMethod("SetConsoleColor", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                if (manager?.GetProperty("ConsoleActive", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) is bool on && on)
                {
                    stream = manager.GetProperty("ConsoleStream", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as TextWriter;
                }
            }
            catch (Exception) { stream = null; }
            if (stream == null || setConsoleColor == null)
            {
                // No console to print to: one ordinary line.
                source.LogInfo(b.ToString());
                return;
            }

            LogEventArgs args = new LogEventArgs(b.ToString(), LogLevel.Info, source);
            foreach (ILogListener l in BepInEx.Logging.Logger.Listeners.ToArray())
            {
                // Skipping the console listener stops the block from being shown twice.
                if (l is ConsoleLogListener) continue; // drawn by the pass below
                try { l.LogEvent(source, args); }
                catch (Exception) { }
            }
            try
            {
                // Violet wants truecolour; without it, a sixteen-colour stand-in is used.
                bool truecolour = TrueColour();
                foreach (Line line in lines)
                {
                    foreach (KeyValuePair<string, ConsoleColor> part in line)
                    {
                        if (part.Value == Violet && truecolour)
                        {
                            stream.Write("\u001b[38;2;169;139;176m" + part.Key + "\u001b[0m");
                            stream.Flush();
                        }
                        else
                        {
                            // The stream is flushed before the colour changes, so text already
                            // buffered keeps its earlier colour.
                            stream.Flush();
                            setConsoleColor.Invoke(null, new object[] { part.Value == Violet ? ConsoleColor.Magenta : part.Value });
                            stream.Write(part.Key);
                        }
                    }
                    stream.Write(Environment.NewLine);
                }
                stream.Flush();
            }
            catch (Exception) { }
            finally
            {
                // Always resets to white, even after a failure, so the next log lines are not
                // tinted.
                try { setConsoleColor.Invoke(null, new object[] { ConsoleColor.White }); } catch (Exception) { }
            }
        }

        // Whether the console takes escape sequences, switching them on where
        // it can. False on any failure.
        private static bool TrueColour()
        {
            const uint virtualTerminal = 0x0004;
            try
            {
                // Opens the active console output for reading and writing with share mode 3, so
                // the mode can be read and changed.
                IntPtr handle = CreateFileW("CONOUT$", 0xC0000000, 0x3, IntPtr.Zero, 3, 0, IntPtr.Zero);
                if (handle == new IntPtr(-1)) return false;
                // Virtual terminal processing is switched on only if it is off; the result is true
                // only if it ends up on.
                bool ok = GetConsoleMode(handle, out uint mode) && ((mode & virtualTerminal) != 0 || SetConsoleMode(handle, mode | virtualTerminal));
                CloseHandle(handle);
                return ok;
            }
            catch (Exception) { return false; }
        }

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode)] private static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", EntryPoint = "GetConsoleMode")] private static extern bool GetConsoleMode(IntPtr console, out uint mode);
        [DllImport("kernel32.dll", EntryPoint = "SetConsoleMode")] private static extern bool SetConsoleMode(IntPtr console, uint mode);
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")] private static extern bool CloseHandle(IntPtr handle);

        // Shared through the AppDomain, so every mod's copy of this class uses one state.
        private const string Key = "ObriNia.Hub.Console.v1";
        private const int Width = 49;          // the wave band's length
        private const int Column = 35;         // where a row's value sits
        /// <summary>
        /// -1 is not a real ConsoleColor; it marks a part that is written with the escape or as
        /// Magenta.
        /// </summary>
        private const ConsoleColor Violet = (ConsoleColor)(-1); // the banner's own colour, sent by its escape
        private const float Patience = 60f;    // seconds to wait for every mod's report

        private static ManualLogSource source;

        private static Dictionary<string, object> State
        {
            get
            {
                // Every copy of this class stores its data here as plain collections, so any mod's
                // copy can read what another wrote.
                if (AppDomain.CurrentDomain.GetData(Key) is Dictionary<string, object> s) return s;
                Dictionary<string, object> fresh = new Dictionary<string, object>
                {
                    ["mods"] = new List<object[]>(), ["reports"] = new Dictionary<string, object[]>(),
                    ["started"] = false, ["since"] = -1f, ["printed"] = "",
                };
                AppDomain.CurrentDomain.SetData(Key, fresh);
                return fresh;
            }
        }

        private static List<object[]> Mods => (List<object[]>)State["mods"];
        private static Dictionary<string, object[]> Reports => (Dictionary<string, object[]>)State["reports"];

        // A console line: a string per colour.
        private sealed class Line : List<KeyValuePair<string, ConsoleColor>>
        {
            /// <summary>
            /// Returns the line itself so that calls can be chained.
            /// </summary>
            internal Line Add(string text, ConsoleColor colour) { Add(new KeyValuePair<string, ConsoleColor>(text, colour)); return this; }
            internal string Text => string.Concat(this.Select(p => p.Key));
        }
    }
}
