using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using ImmersiveMusic.Core;

namespace ImmersiveMusic.UnityLayer
{
    // A bridge to whatever Windows is playing -- QQ Music, Spotify, Apple Music, NetEase and
    // whatever else reports itself to the Windows media session. It runs the bridge program,
    // reads the playing track and its position, and hands them to the local player.
    //
    // A helper that stops without saying so would take the feature down with it, so it is
    // started again with a growing back-off (5s, 15s, 25s, ... up to 65s).
    public class SystemPlayer : MonoBehaviour
    {
        public MusicPlayer Player;

        // The bridge program. The plug-in passes its path in.
        public string BridgePath = "";
        public bool Enabled = true;
        /// <summary>
        /// The reader threads call this as well, so it must cope with being called off the main
        /// thread.
        /// </summary>
        public Action<string> Log = delegate { };

        Process proc;
        string sentPrefer;
        float retryAt;
        float holdUntil;
        long durationMs;
        bool playing;
        bool hasTimeline;
        bool fromWindow;
        bool lastPlaying;
        long followedDuration;
        float songSince;
        float localClockMs;
        long pendingPos;
        string artist = "";
        string album = "";
        string key = "";
        string songId = "";
        long rawPos = -1;
        string followedKey = "";

        // True while the helper is running. Asks the process object rather than keeping its own flag.
        public bool Running { get { return proc != null && !proc.HasExited; } }
        public string Problem { get; private set; } = "";

        // Bumped whenever anything shown changes, so UI only redraws on change.
        public int Version { get; private set; }

        // How far the app's position may drift before it is corrected.
        public static long SyncThreshold(string app)
        {
            // Takes the readable name from AppName, not the raw session id.
            return app == "Apple Music" ? 1000 : 300;
        }

        // When it is switched off, the program is stopped and nothing is followed.
        void Update()
        {
            if (Player == null) return;
            if (!Enabled)
            {
                if (proc != null) StopBridge();
                if (Player.Following) Player.StopFollowing();
                // The keys are cleared too, so that after re-enabling, the first report counts as a
                // new song and is followed again.
                if (Title.Length > 0 || Apps.Count > 0) { Title = key = followedKey = AppId = ""; Apps.Clear(); Version++; }
                return;
            }
            if (proc != null && procAny != AnyApp) StopBridge();   // the scope changed, so restart with the right one
            if (!Running && Time.unscaledTime >= retryAt) StartBridge();
            if (Running && sentPrefer != Preferred) { sentPrefer = Preferred; Send("prefer " + Preferred); }
            Drain();

            // Without a timeline from the app, the clock is driven here.
            if (Player.Following && playing && !hasTimeline) localClockMs += Time.unscaledDeltaTime * 1000f;
            if (holdUntil > 0 && Time.unscaledTime >= holdUntil)
            {
                holdUntil = 0;
                // The held report is sent only if the same song is still followed.
                if (Player.Following && followedKey == key) Player.FollowState(playing, Reported(), false);
            }

            // While our own audio is playing, the app's playback position is not ours to follow.
            if (Player.OwnBusy) { followedKey = ""; return; }
            if (key.Length == 0)
            {
                if (Player.Following) { Player.StopFollowing(); followedKey = ""; }
                return;
            }
            if (key != followedKey)
            {
                // A new song arrived. Wait a moment for its length unless it came from a window
                // title, so the match is not made on the title alone.
                if (!playing && !Player.Following) return;
                // After 1.2s without a length the song is followed anyway; the rematch below
                // catches the length if it arrives later.
                if (durationMs <= 0 && !fromWindow && Time.unscaledTime - songSince < 1.2f) return;
                followedKey = key; followedDuration = durationMs; localClockMs = 0; holdUntil = 0;

                // A song that is already playing has a position, and is followed at it.
                Player.FollowAppOffsetMs = AppOffset(AppName(AppId));
                Player.FollowSyncMs = SyncThreshold(AppName(AppId));
                Player.FollowSongId = songId;
                Player.Follow(AppId, new Track { Name = Title, Artists = artist, Album = album, DurationMs = durationMs }, fromWindow);
                Player.FollowState(playing, Reported(), true);
                return;
            }
            // The duration arrived a beat after the title, so the song is matched again the
            // moment the length is known.
            if (followedDuration <= 0 && durationMs > 0 && Player.Following && Player.Current != null)
            {
                followedDuration = durationMs;
                Player.Current.DurationMs = durationMs;
                Log("system player: length now known (" + durationMs + " ms), matching again");
                Player.Rematch();
            }
        }

        public void RefreshOffset()
        {
            // Uses the app being followed, which may differ from the latest one reported.
            if (Player != null && Player.Following) Player.FollowAppOffsetMs = AppOffset(AppName(Player.FollowApp));
        }

        // Where the app is: the last reported position when it has a timeline, otherwise the local clock.
        long Reported()
        {
            // The float clock is truncated to whole milliseconds.
            if (!hasTimeline) return (long)localClockMs;
            return pendingPos;
        }

        // A player standing still, showing no track. Refusing these keeps an empty session from
        // reading as a song.
        static bool Placeholder(string title, string artist)
        {
            if (artist.Length > 0) return false;
            string t = title.Trim();
            return t == "未在播放" || t == "未播放" || t == "Not Playing" || t == "Apple Music" || t == "再生停止中";
        }

        readonly Queue<string> lines = new Queue<string>();

        void Drain()
        {
            while (true)
            {
                string line;
                // The reader thread fills the queue, so the lock covers only the dequeue and each
                // line is handled outside it.
                lock (lines)
                {
                    if (lines.Count == 0) break;
                    line = lines.Dequeue();
                }
                string[] p = line.Split('\t');
                // The flags field p[6] (a 'w' means the song came from a window title) and the id
                // p[7] may be absent.
                if (p[0] == "S" && p.Length >= 6)
                {
                    string app = p[1], title = p[2], artist = p[3], album = p[4];
                    // A length that fails to parse stays 0 and is treated as unknown, which sets
                    // off the 1.2s wait in Update.
                    long ms; long.TryParse(p[5], out ms);

                    // Apple Music packs the album into the artist field, separated by an EM DASH
                    // with spaces. Split it here so it matches a normal source.
                    FixAppleMusic(app, ref artist, ref album);
                    if (Placeholder(title, artist))
                    {
                        title = ""; app = "";   // a player with nothing to show is not a track
                    }
                    // The song is identified by app, title and artist only, so a change of album
                    // or length alone is not a new song. An empty title gives an empty key, which
                    // stops following.
                    string k = title.Length == 0 ? "" : app + "\n" + title + "\n" + artist;
                    // rawPos goes back to -1 so the first P report for the new song always counts
                    // as a change.
                    if (k != key) { songSince = Time.unscaledTime; rawPos = -1; holdUntil = 0; }
                    songId = p.Length > 7 ? p[7] : "";
                    key = k; AppId = app; Title = title;
                    this.artist = artist; this.album = album; durationMs = ms;
                    fromWindow = p.Length > 6 && p[6].IndexOf('w') >= 0;
                    Version++;
                    if (Title.Length > 0) Probe.Event("follow", "app", AppName(AppId), "window", fromWindow);
                    Log("system player: " + (Title.Length > 0 ? AppName(AppId) + " — " + Title + " / " + artist + " (" + ms + " ms" + (fromWindow ? ", from its window title" : "") + ")" : "nothing playing"));
                }
                else if (p[0] == "P" && p.Length >= 5)
                {
                    bool nowPlaying = p[1] == "1";
                    long raw; long.TryParse(p[2], out raw);
                    long elapsed; long.TryParse(p[3], out elapsed);
                    hasTimeline = (p[4] == "1");

                    // Only a change of position or state is worth passing on.
                    bool changed = raw != rawPos || nowPlaying != lastPlaying;
                    if (nowPlaying != lastPlaying) Version++;
                    rawPos = raw; playing = nowPlaying; lastPlaying = nowPlaying;
                    // Worked example: raw 30000 with elapsed 1500 while playing gives 31500.
                    // Elapsed is capped at 600000 (ten minutes), and nothing is added while
                    // paused.
                    pendingPos = raw + (playing ? Math.Min(elapsed, 10 * 60 * 1000) : 0);

                    // A report near the start for a song already well under way is held briefly
                    // instead of being acted on at once.
                    if (changed && Player.Following && followedKey.Length > 0 && followedKey == key && pendingPos < 2000 && Player.FollowClockMs > 5000)
                    {
                        // The hold is set only once; later reports during it do not extend it.
                        // When it runs out, Update sends whatever Reported() holds by then.
                        if (holdUntil <= 0) holdUntil = Time.unscaledTime + 1.2f;
                        changed = false;
                    }
                    if (changed && Player.Following && followedKey.Length > 0)
                        Player.FollowState(playing, Reported(), false);
                }
                else if (p[0] == "L")
                {
                    // Each L line replaces the whole list. Entries with fewer than four fields,
                    // and placeholders, are dropped.
                    Apps.Clear();
                    for (int i = 1; i < p.Length; i++)
                    {
                        string[] f = p[i].Split('|');
                        if (f.Length >= 4 && !Placeholder(f[2], f[3]))
                        {
                            string artist = f[3], album = "";
                            FixAppleMusic(f[0], ref artist, ref album);
                            Apps.Add(new AppInfo { Id = f[0], Playing = f[1] == "1", Title = f[2], Artist = artist });
                        }
                    }
                    Version++;
                }
                else if (p[0] == "E")
                {
                    // An E line sets the problem and an R line clears it. Nothing else here clears
                    // it except a failed start, which overwrites it.
                    Problem = p.Length > 1 ? p[1] : "bridge error"; Log("bridge: " + Problem); Version++;
                }
                else if (p[0] == "R")
                {
                    Problem = ""; Version++;
                }
            }
        }

        int starts;

        // The scope the running helper was started with; a change of scope needs a new one.
        bool procAny;

        // Whether background apps are listed too.
        public bool AnyApp;

        public bool HasTimeline { get { return hasTimeline; } }
        public bool AppPlaying { get { return playing; } }
        /// <summary>
        /// Each attempt pushes the next one out to 5 + 10 × min(starts, 6) seconds. A missing
        /// bridge returns before the count rises, so the wait stays where it was.
        /// </summary>
        void StartBridge()
        {
            // Every attempt sets when the next one may happen, growing with each successful start
            // that was not stopped on purpose.
            retryAt = Time.unscaledTime + 5 + 10 * Math.Min(starts, 6);
            if (string.IsNullOrEmpty(BridgePath) || !File.Exists(BridgePath))
            {
                Problem = "missing " + (string.IsNullOrEmpty(BridgePath) ? "bridge" : Path.GetFileName(BridgePath));
                return;
            }
            try
            {
                // The helper gets this process's id, plus " all" when background apps are wanted.
                var psi = new ProcessStartInfo(BridgePath, Process.GetCurrentProcess().Id + (AnyApp ? " all" : ""))
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = new UTF8Encoding(false)
                };
                // The helper that left by itself is let go before the new one takes its place.
                if (proc != null) try { proc.Dispose(); } catch { }
                proc = Process.Start(psi);
                procAny = AnyApp;
                // Cleared so that the preferred app is sent again to every new helper.
                sentPrefer = null;
                starts++;
                // Each thread keeps its own helper so that it never touches a newer one started
                // after this one stops.
                var mine = proc;
                var t = new Thread(() =>
                {
                    try
                    {
                        string line;
                        while ((line = mine.StandardOutput.ReadLine()) != null)
                            lock (lines) lines.Enqueue(line);

                        // It left on its own.
                        if (proc == mine && mine.WaitForExit(2000))
                            Log("bridge stopped by itself, exit code " + mine.ExitCode);
                    }
                    catch { }
                }) { IsBackground = true, Name = "ImmersiveMusic bridge" };
                t.Start();

                // Its own thread, not the same one as reading -- reading the two in turn would deadlock
                // if the helper spent its time writing errors instead of names.
                var t2 = new Thread(() =>
                {
                    try
                    {
                        string line; int kept = 0;
                        while ((line = mine.StandardError.ReadLine()) != null)
                            if (++kept <= 200) Log("bridge stderr: " + line);
                        if (kept > 200) Log("bridge stderr: " + (kept - 200) + " more lines not logged");
                    }
                    catch { }
                }) { IsBackground = true, Name = "ImmersiveMusic bridge errors" };
                t2.Start();
                Log("bridge started (pid " + proc.Id + ")");
            }
            catch (Exception e) { Problem = e.Message; proc = null; Log("bridge failed to start: " + e.Message); }
        }

        void StopBridge()
        {
            var p = proc;
            // proc is cleared before shutting down so that Running turns false at once. It also
            // lets the reader thread see proc != mine and not log this as stopping by itself.
            proc = null;
            if (p == null) return;
            try
            {
                if (!p.HasExited)
                {
                    // Stopped on purpose: the next start may come at once, and this one leaves the back-off.
                    retryAt = 0; starts--;
                    p.StandardInput.WriteLine("quit");
                    p.StandardInput.Flush();
                    // The helper gets 300ms to quit on its own before it is killed; this blocks
                    // the calling frame for up to that long.
                    if (!p.WaitForExit(300)) p.Kill();
                }
            }
            catch { }
            try { p.Dispose(); } catch { }
        }

        // Sent as soon as it is chosen, so a change of app follows immediately.
        public void Send(string command)
        {
            try
            {
                if (Running) { proc.StandardInput.WriteLine(command); proc.StandardInput.Flush(); }
            }
            catch { }
        }

        void OnDestroy() { StopBridge(); }
        void OnApplicationQuit() { StopBridge(); }

        // Split an Artist field that carries the album, as Apple Music's does -- "ARTIST — Album",
        // sometimes with a second artist credited too ("吉田山田 / CIK — クラゲ").
        public static void FixAppleMusic(string appId, ref string artist, ref string album)
        {
            string id = (appId ?? "").ToLowerInvariant();
            if (!id.Contains("applemusic") && !id.Contains("itunes")) return;
            // The separator is three characters long, hence i + 3. For "吉田山田 / CIK — クラゲ" the
            // artist becomes "吉田山田 / CIK" and the album "クラゲ".
            int i = (artist ?? "").IndexOf(" — ", StringComparison.Ordinal);
            if (i < 0) return;
            string a = artist.Substring(0, i).Trim();
            string al = artist.Substring(i + 3).Trim();
            artist = a;
            // An album that is already set is kept; the suffix removal applies either way.
            if (string.IsNullOrEmpty(album)) album = al;
            album = album.Replace(" - Single", "").Replace(" - EP", "").Trim();
        }

        // The readable name of a media session. It runs through the whole id, not just the file
        // name, because UWP apps are registered under package paths. Unmatched names are shown as
        // typed, so an app not on this list still reads as itself.
        public static string AppName(string id)
        {
            // The first match wins, so the order of these checks matters.
            string low = (id ?? "").ToLowerInvariant();
            if (low.Contains("qqmusic")) return "QQ音乐";
            if (low.Contains("kugou") || low.Contains("kgmusic")) return "酷狗音乐";
            if (low.Contains("kwmusic") || low.Contains("kuwo")) return "酷我音乐";
            if (low.Contains("applemusic") || low.Contains("itunes")) return "Apple Music";
            if (low.Contains("cloudmusic")) return "网易云音乐";
            if (low.Contains("spotify")) return "Spotify";
            if (low.Contains("lx-music")) return "LX Music";
            if (low.Contains("foobar")) return "foobar2000";
            if (low.Contains("qishui") || low.Contains("sodamusic")) return "汽水音乐";
            if (low.Contains("migu")) return "咪咕音乐";
            if (low.Contains("toside.music")) return "LX Music";
            if (low.Contains("musicbee")) return "MusicBee";
            if (low.Contains("aimp")) return "AIMP";
            if (low.Contains("zunemusic") || low.Contains("media.player") || low.Contains("wmplayer")) return "Windows 媒体播放器";
            if (low.Contains("youtube") || low.Contains("th-ch")) return "YouTube Music";
            if (low.Contains("ttplayer")) return "千千音乐";
            if (low.Contains("chrome")) return "Chrome";
            if (low.Contains("msedge")) return "Edge";
            if (low.Contains("firefox")) return "Firefox";

            // Taken from the name the session reports, without the app entry, the .exe and
            // the package hash.
            string s = id ?? "";
            // Example: "Foo.Bar_abc123!App" loses "!App", is cut at '_' to "Foo.Bar", and ends as
            // "Bar".
            int bang = s.IndexOf('!');
            if (bang > 0) s = s.Substring(0, bang);
            if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) s = s.Substring(0, s.Length - 4);
            // a reverse-DNS id (io.github.x.Song-Widget) is read as just what it names
            int dot = s.LastIndexOf('.');
            int us = s.IndexOf('_');
            if (us > 0) s = s.Substring(0, us);
            if (dot > 0 && dot < s.Length - 1 && s.IndexOf('.') >= 0) s = s.Substring(s.LastIndexOf('.') + 1);
            return s.Length > 0 ? s : "?";
        }
        public string AppId { get; private set; } = "";
        public string Title { get; private set; } = "";

        public sealed class AppInfo
        {
            public string Id = "", Title = "", Artist = "";
            public bool Playing;
        }

        // Everything playing on Windows right now, in the reporting app's listing order. Version
        // bumps whenever the list changes, so UI only redraws on change.
        public readonly List<AppInfo> Apps = new List<AppInfo>();
        public string Preferred = "";

        // Offset in milliseconds applied to an app's reported position, by app name.
        public Func<string, long> AppOffset = _ => 0;
    }
}
