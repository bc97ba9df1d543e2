// A stand-in for BepInEx's logging: log sources hand their messages to every listener, and a
// console listener prints them as BepInEx's console does.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three levels; BepInEx's LogLevel also has None, Fatal, Message, Debug and All.
    /// </summary>
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public interface ILogSource { string SourceName { get; } }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }

        public override string ToString() { return "[" + Level + ":" + Source.SourceName + "] " + Data; }
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            ILogListener[] all;
            lock (Logger.Listeners) all = Logger.Listeners.ToArray();
            foreach (var l in all) l.LogEvent(this, e);
        }

        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
    }

    public static class Logger
    {
        public static List<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleListener() };

        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }

        class ConsoleListener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e) { Console.WriteLine(e.ToString()); }
            public void Dispose() { }
        }
    }
}
