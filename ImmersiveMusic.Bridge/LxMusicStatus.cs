/*
 * Mirrors a local player's position into Program.Found from the player's server-sent event stream
 * on localhost. Apply starts one background reader thread if none is running, then copies the
 * latest progress and duration into the caller's object, converting seconds to milliseconds. The
 * reader parses event and data lines, stores values under gate, and reconnects after any error or
 * disconnect. Stop clears want so the reader exits, and marks progress unknown.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Threading;
using System.Globalization;

// 通过本机开放 API 的事件流（text/event-stream）读取播放进度和时长。
static class LxMusicStatus
{
    const string Url = "http://127.0.0.1:23330/subscribe-player-status?filter=progress,duration";
    static Thread reader;
    static volatile bool want;
    // 读取线程把最新进度写在这里；连接断开时复位为 -1。
    static double progress = -1, duration;
    static DateTime progressAt;
    static readonly object gate = new object();

    public static bool IsLx(string app)
    {
        // Case-insensitive substring match, so any app identifier containing either token counts.
        return app != null && (app.IndexOf("lx-music", StringComparison.OrdinalIgnoreCase) >= 0
            || app.IndexOf("toside.music", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    public static void Apply(Program.Found f)
    {
        want = true;
        // Restarts the reader if it has exited, for example after Stop and a later Apply.
        if (reader == null || !reader.IsAlive)
        {
            reader = new Thread(Read) { IsBackground = true, Name = "LX open API" };
            reader.Start();
        }
        lock (gate)
        {
            // 还没有收到进度时不改动 f。
            if (progress < 0) return;
            // A progress of 12.5 seconds becomes Pos 12500.
            f.Pos = (long)(progress * 1000);
            // 播放中补上自上次进度事件以来经过的时间；暂停时不补偿。
            f.Age = f.Playing ? (long)(DateTime.UtcNow - progressAt).TotalMilliseconds : 0;
            if (duration > 0) f.Duration = (long)(duration * 1000);
            f.HasTimeline = true;
        }
    }

    public static void Stop()
    {
        want = false;
        lock (gate) { progress = -1; }
    }

    static void Read()
    {
        while (want)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url);
                req.Timeout = 3000;
                // If the stream stays silent for 15 s, the read throws and control falls to the
                // reconnect path.
                req.ReadWriteTimeout = 15000;
                req.Accept = "text/event-stream";
                req.Proxy = null;                  // 127.0.0.1 不走代理
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string evt = "";
                    string line;
                    while (want && (line = sr.ReadLine()) != null)
                    {
                        // The event name applies to the data lines that follow it, until a blank
                        // line ends the event.
                        if (line.StartsWith("event:")) evt = line.Substring(6).Trim();
                        else if (line.StartsWith("data:"))
                        {
                            double v;
                            if (double.TryParse(line.Substring(5).Trim(), NumberStyles.Float,
                                CultureInfo.InvariantCulture, out v))
                                lock (gate) {
                                    if (evt == "progress") { progress = v; progressAt = DateTime.UtcNow; }
                                    else if (evt == "duration") duration = v;
                                }
                        }
                        else if (line.Length == 0) evt = "";
                    }
                }
            }
            catch { }
            // Whether the stream ended or failed, stale progress is dropped, so Apply leaves f
            // unchanged until new events arrive.
            lock (gate) { progress = -1; }
            // Waits up to 5 s before reconnecting, checking want every 100 ms so that Stop ends
            // the wait quickly.
            for (int i = 0; i < 50 && want; i++) Thread.Sleep(100);
        }
    }

}
