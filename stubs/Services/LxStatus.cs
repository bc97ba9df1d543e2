// A stand-in for lx-music's local open API, as far as the bridge reads it: the player status as
// server-sent events on http://127.0.0.1:23330/subscribe-player-status?filter=progress,duration
// (seconds), one round a second. lx-music is one of the PC's players, so its status is that of its
// media session in the sessions file of stubs/WindowsMedia (MEDIA_SESSIONS): the position taken
// there runs on in real time while it plays. Started and stopped with the server (Server.Others).
using System;
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Windows.Media.Control;

static class LxStatus
{
    [ModuleInitializer]
    internal static void Register() { Server.Others.Add(Start); }

    // Listens until disposed. When the port is served already (another server in this process),
    // that one answers and this listener stays closed.
    public static IDisposable Start()
    {
        HttpListener l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:23330/");
        try { l.Start(); } catch (HttpListenerException) { return l; }
        new Thread(() =>
        {
            while (l.IsListening)
            {
                HttpListenerContext c;
                try { c = l.GetContext(); } catch { return; }
                new Thread(() => Stream(l, c)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true, Name = "lx-music status" }.Start();
        return l;
    }

    static void Stream(HttpListener l, HttpListenerContext c)
    {
        HttpListenerResponse r = c.Response;
        try
        {
            if (c.Request.Url.AbsolutePath != "/subscribe-player-status") { r.StatusCode = 404; r.Close(); return; }
            r.ContentType = "text/event-stream";
            r.SendChunked = true;
            string filter = c.Request.QueryString["filter"];
            while (l.IsListening)
            {
                byte[] b = Encoding.UTF8.GetBytes(Events(filter));
                r.OutputStream.Write(b, 0, b.Length);
                r.OutputStream.Flush();
                Thread.Sleep(1000);
            }
        }
        catch { }
        try { r.Abort(); } catch { }
    }

    // The asked fields of lx-music's session, each an event; a comment while it has none.
    static string Events(string filter)
    {
        foreach (GlobalSystemMediaTransportControlsSession s in GlobalSystemMediaTransportControlsSessionManager.RequestAsync().AsTask().Result.GetSessions())
        {
            string id = s.SourceAppUserModelId;
            if (id.IndexOf("lx-music", StringComparison.OrdinalIgnoreCase) < 0 && id.IndexOf("toside.music", StringComparison.OrdinalIgnoreCase) < 0) continue;
            GlobalSystemMediaTransportControlsSessionTimelineProperties tl = s.GetTimelineProperties();
            double duration = (tl.EndTime - tl.StartTime).TotalSeconds, progress = (tl.Position - tl.StartTime).TotalSeconds;
            if (s.GetPlaybackInfo().PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing && tl.LastUpdatedTime.Year > 2000)
                progress += (DateTimeOffset.Now - tl.LastUpdatedTime).TotalSeconds;
            if (duration > 0) progress = Math.Min(progress, duration);
            StringBuilder sb = new StringBuilder();
            foreach (string name in new[] { "duration", "progress" })
                if (filter == null || Array.IndexOf(filter.Split(','), name) >= 0)
                    sb.Append("event: ").Append(name).Append("\ndata: ")
                        .Append((name == "duration" ? duration : progress).ToString("0.###", CultureInfo.InvariantCulture)).Append("\n\n");
            return sb.ToString();
        }
        return ": no song\n\n";
    }
}
