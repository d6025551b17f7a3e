// Stand-in for the game's start: the loader creates the plug-in, the game boots a world, console lines come from standard input (own code).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

Paths.SetRoot(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());
if (!BepInEx.Logging.Logger.Listeners.Any(l => l is ConsoleLogListener)) BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
Chainloader.Start(Path.Combine(AppContext.BaseDirectory, "Belbetra.dll"));
GameBoot.Boot();

// Standard input is read on its own thread; lines run on the main thread between frames (the game stand-in prints what they add).
BlockingCollection<string> lines = new BlockingCollection<string>();
new Thread(() =>
{
    for (string line; (line = System.Console.ReadLine()) != null;) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

Stopwatch clock = Stopwatch.StartNew();
double nextFrame = 0, end = double.MaxValue;
while (clock.Elapsed.TotalSeconds < end)
{
    while (lines.TryTake(out string line)) GameBoot.RunConsole(line);
    if (lines.IsCompleted && end == double.MaxValue) end = clock.Elapsed.TotalSeconds + 3;
    if (clock.Elapsed.TotalSeconds < nextFrame) { Thread.Sleep(1); continue; }
    EngineLoop.Step();
    nextFrame += EngineLoop.FixedDeltaTime;
}

GameBoot.Shutdown();
foreach (PluginInfo info in Chainloader.PluginInfos.Values.Where(i => i.Instance != null))
    UnityEngine.Object.DestroyImmediate(info.Instance.gameObject);
return 0;
