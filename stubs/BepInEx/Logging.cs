// Stand-in for the loader's logging: log sources, listeners and the console listener (own code, written from the plug-in's callers).
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data)
        {
            LogEventArgs args = new LogEventArgs(data, level, this);
            foreach (ILogListener listener in Logger.Listeners.ToArray()) listener.LogEvent(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static List<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    // Prints "[Level  :Source] message" to standard output.
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            // This stub prints every level, Debug included, without colour, whereas BepInEx's
            // console listener filters by its configured levels and colours the text.
            Console.WriteLine($"[{eventArgs.Level,-7}:{eventArgs.Source?.SourceName}] {eventArgs.Data}");
        }
    }
}
