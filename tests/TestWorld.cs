// Test helper: the loader stand-in starts the plug-in once per process; each test class boots a world (IClassFixture<TestWorld>).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

public sealed class TestWorld : IDisposable
{
    /// <summary>
    /// Shared by every TestWorld and every test class in the process, so the lines pile up from the
    /// first load onward; the lock guards it because the listener and the Log getter may run on
    /// different threads.
    /// </summary>
    private static readonly List<string> log = new List<string>();
    /// <summary>
    /// Keeps the plug-in loading to one time per process even though each test class builds its own
    /// TestWorld and so calls Start again.
    /// </summary>
    private static bool started;

    // Every log line since the start, as "[Level:Source] message".
    public static string[] Log { get { lock (log) return log.ToArray(); } }

    public TestWorld()
    {
        // The loader has to be running before the boot, so the world that GameBoot.Boot brings up
        // already has the plug-in in it.
        Start();
        GameBoot.Boot();
    }

    /// <summary>
    /// Each test class's world is torn down when the class finishes, but the loaded plug-in and the
    /// captured log stay for the next class.
    /// </summary>
    public void Dispose() => GameBoot.Shutdown();

    public static void Start()
    {
        if (started) return;
        started = true;
        // Every process gets its own temp root, named with a GUID, so config files written by one
        // run are not read back by the next.
        string root = Path.Combine(Path.GetTempPath(), "belbetra-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Paths.SetRoot(root);
        // The listener is added before Chainloader.Start so that the lines logged while the
        // plug-in loads are captured too.
        BepInEx.Logging.Logger.Listeners.Add(new Capture());
        Chainloader.Start(typeof(ChildrenOfTheAncientHeart.BelbetraPlugin).Assembly.Location);
    }

    public List<string> Run(string line) => GameBoot.RunConsole(line).ToList();

    public void Step(int frames = 1) => EngineLoop.Step(frames);

    public void RunFor(float seconds) => EngineLoop.RunFor(seconds);

    private sealed class Capture : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e)
        {
            lock (log) log.Add($"[{e.Level}:{e.Source?.SourceName}] {e.Data}");
        }
    }
}
