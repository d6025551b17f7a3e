// Stand-in only: what the game shows the player (console lines, HUD messages, NPC texts, map pins, texts), kept for tests and echoed to standard output for the host.
using System.Collections.Generic;

public static class GameOutput
{
    public static bool Echo = true;
    public static readonly List<string> All = new List<string>();           // every entry as printed, e.g. "[HUD] text"
    public static readonly List<string> ConsoleLines = new List<string>();
    public static readonly List<string> HudMessages = new List<string>();
    public static readonly List<string> NpcTexts = new List<string>();
    public static readonly List<string> MapPins = new List<string>();
    public static readonly List<string> Texts = new List<string>();

    public static void Add(List<string> list, string prefix, string text)
    {
        list.Add(text);
        All.Add(prefix + text);
        if (Echo) System.Console.WriteLine(prefix + text);
    }

    public static void Clear()
    {
        All.Clear(); ConsoleLines.Clear(); HudMessages.Clear(); NpcTexts.Clear(); MapPins.Clear(); Texts.Clear();
    }
}
