using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;

namespace ImmersiveMusic.Peak
{
    /// <summary>
    /// This session's messages of one log source, in a file beside the config. The file is
    /// started afresh with the header line on every start.
    /// </summary>
    internal sealed class SessionLog : ILogListener
    {
        readonly string source;
        readonly StreamWriter file;

        SessionLog(string source, StreamWriter file) { this.source = source; this.file = file; }

        internal static SessionLog Start(string source, string header)
        {
            try
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                var w = new StreamWriter(Path.Combine(Paths.ConfigPath, source + ".log"), false) { AutoFlush = true };
                w.WriteLine(header);
                var log = new SessionLog(source, w);
                lock (Logger.Listeners) Logger.Listeners.Add(log);
                return log;
            }
            catch (Exception) { return null; }   // no log file is no reason to stop the plugin
        }

        public void LogEvent(object sender, LogEventArgs e)
        {
            if (e.Source == null || e.Source.SourceName != source) return;
            lock (file) file.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [" + e.Level + "] " + e.Data);
        }

        public void Dispose()
        {
            lock (Logger.Listeners) Logger.Listeners.Remove(this);
            lock (file) file.Dispose();
        }
    }
}
