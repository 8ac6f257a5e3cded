// Stand-in for BepInEx's logging (BepInEx can't be had here): log sources hand each line to the listeners.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName}] {Data}";
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    // Writes every line to standard output, as BepInEx's console does.
    public class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// No level is filtered out here, Debug included; BepInEx's console listener skips levels
        /// not chosen in its own config.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => System.Console.Out.WriteLine(eventArgs);
    }

    public static class Logger
    {
        // Tests capture lines by adding their own listener.
        public static List<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            ILogListener[] listeners;
            lock (Logger.Listeners) listeners = Logger.Listeners.ToArray();
            foreach (ILogListener listener in listeners) listener.LogEvent(this, e);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
