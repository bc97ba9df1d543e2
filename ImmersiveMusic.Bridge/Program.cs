/*
 * Polls the system media sessions and the window titles of certain players about every 250 ms,
 * picks one best source and writes its state to standard output as tab-separated lines. A
 * background thread reads standard input and leaves a preference and a playback command in shared
 * volatile fields; the polling loop in Run consumes them. Each pass builds Found candidates from
 * Read and WindowSongs, scores them, sends any pending command to the winner's session, and then
 * emits the S (song), P (position) and L (source list) lines, each only when its text changed.
 * Send serializes every write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Control;

internal static class Program
{
	/// <summary>
	/// Any app id containing one of these names, in any case, counts as a music source; the check
	/// is skipped when `all` is set.
	/// </summary>
	static readonly Regex Music = new Regex(@"QQMusic|KuGou|KGMusic|KwMusic|kuwo|AppleMusic|iTunes|cloudmusic|NeteaseMusic|Spotify|lx-music|toside\.music|foobar2000|MusicBee|YesPlayMusic|R3PLAY|SPlayer|Cider|LyricEase|HyPlayer|AIMP|Tidal|Deezer|Qobuz|Amazon ?Music|YouTube ?Music|th-ch|ZuneMusic|Microsoft\.Media\.Player|wmplayer|Dopamine|migu|qishui|SodaMusic|Listen1|MoeKoe|MusicFree|Feishin|Sonixd|Supersonic|Plexamp|Jellyfin|Navidrome|Harmonoid|Strawberry|Clementine|MediaMonkey|Winamp|Roon|Audirvana|JRiver|Media ?Center|Nora|Museeks|Swinsian|Yandex ?Music|SoundCloud|Pandora|Napster|TTPlayer|Bodian|BetterNCM|NetEase|Lyricify|Musicat|Vutron|Sonora|Tauon|Quod ?Libet|Audacious|DeaDBeeF|mpv\.net\.music|Petal|HarmonyMusic", RegexOptions.IgnoreCase);
	// Players whose window title shows the song; the regex strips the app's own suffix.
	static readonly KeyValuePair<string, Regex>[] TitleApps = new KeyValuePair<string, Regex>[] {
		new KeyValuePair<string, Regex>("cloudmusic", new Regex(@"^$", RegexOptions.Compiled)),
		new KeyValuePair<string, Regex>("QQMusic", new Regex(@"\s*[-–]?\s*QQ音乐.*$", RegexOptions.Compiled)),
		new KeyValuePair<string, Regex>("KuGou", new Regex(@"\s*[-–]\s*酷狗.*$", RegexOptions.Compiled)),
		new KeyValuePair<string, Regex>("kwmusic", new Regex(@"\s*[-–]\s*酷我.*$", RegexOptions.Compiled)),
		new KeyValuePair<string, Regex>("MiguMusic", new Regex(@"\s*[-–]\s*咪咕.*$", RegexOptions.Compiled)),
		new KeyValuePair<string, Regex>("TTPlayer", new Regex(@"\s*[-–]\s*千千.*$", RegexOptions.Compiled)),
		new KeyValuePair<string, Regex>("foobar2000", new Regex(@"\s*\[foobar2000.*$", RegexOptions.Compiled)),
		new KeyValuePair<string, Regex>("AIMP", new Regex(@"^$", RegexOptions.Compiled)),
		new KeyValuePair<string, Regex>("Spotify", new Regex(@"^$", RegexOptions.Compiled)),
	};
	/// <summary>
	/// A stripped title that equals one of these labels in full is a player's idle caption, not a
	/// song, and is ignored.
	/// </summary>
	static readonly Regex NotASong = new Regex(@"^(QQ音乐|网易云音乐|酷狗音乐|酷我音乐|咪咕音乐|Spotify( Free| Premium)?|AIMP|foobar2000.*|桌面歌词|Desktop Lyrics?)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	/// <summary>
	/// Set by the "all" argument; every session is then read, not only those matching Music.
	/// </summary>
	static bool all;
	// `prefer <app>` on stdin makes a specific source win ties, so the
	// playback controls can follow whatever the caller is showing.
	static volatile string prefer = "";
	/// <summary>
	/// One-slot mailbox: the stdin thread writes it and Run takes and clears it once per poll, so a
	/// second command sent before the next poll replaces the first.
	/// </summary>
	static volatile string command;
	/// <summary>
	/// Guards console writes so output lines from different threads never interleave.
	/// </summary>
	static readonly object outLock = new object();

	/// <summary>
	/// Win32 calls used by WindowSongs to walk top-level windows, map each one to its process and
	/// read its title.
	/// </summary>
	[DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
	[DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);
	[DllImport("user32.dll")] static extern int GetWindowTextLength(IntPtr hwnd);
	delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);

	/// <summary>
	/// One candidate source for a poll. Session is null for window-title sources, which therefore
	/// can't take playback commands; Duration, Pos and Age are in milliseconds.
	/// </summary>
	internal sealed class Found
	{
		public string App = "", Title = "", Artist = "", Album = "", Flags = "", SongId = "";
		public bool Playing;
		public bool HasTimeline;
		public long Duration, Pos, Age;
		public GlobalSystemMediaTransportControlsSession Session;
		public int Score;
	}

	static int Main(string[] args)
	{
		// UTF-8 without a byte-order mark, so the reader never sees a BOM before the first line.
		Console.OutputEncoding = new UTF8Encoding(false);
		Console.InputEncoding = new UTF8Encoding(false);

		int parent = 0;
		foreach (string a in args)
		{
			if (a == "all") { all = true; continue; }
			// Any other argument is taken as the parent process id; TryParse writes 0 on failure,
			// so a later non-numeric argument resets it.
			int.TryParse(a, out parent);
		}

		if (Array.IndexOf(args, "probe") >= 0) return Probe();

		// Reads commands from stdin; "quit" or the end of input ends the process.
		new Thread(() =>
		{
			try
			{
				string line;
				while ((line = Console.ReadLine()) != null)
				{
					if (line == "quit") break;
					if (line.StartsWith("prefer"))
					{
						// Substring(7) skips "prefer" and the following space, so "prefer a.exe"
						// gives "a.exe"; a bare "prefer" clears the preference.
						prefer = line.Length > 7 ? line.Substring(7).Trim() : "";
						continue;
					}
					command = line;
				}
			}
			catch { }
			// Reached on "quit", end of input or a read error, and ends the whole process even
			// while Run is still waiting in its loop.
			Environment.Exit(0);
		}) { IsBackground = true }.Start();

		try { Run(parent).GetAwaiter().GetResult(); }
		catch (Exception e) { Send("E\t" + Clean(e.GetType().Name + ": " + e.Message)); return 1; }
		return 0;
	}

	// Prints every session and every window song once, for diagnosis.
	static int Probe()
	{
		try
		{
			GlobalSystemMediaTransportControlsSessionManager mgr =
				GlobalSystemMediaTransportControlsSessionManager.RequestAsync().AsTask().GetAwaiter().GetResult();
			foreach (GlobalSystemMediaTransportControlsSession s in mgr.GetSessions())
			{
				GlobalSystemMediaTransportControlsSessionMediaProperties p = s.TryGetMediaPropertiesAsync().AsTask().GetAwaiter().GetResult();
				GlobalSystemMediaTransportControlsSessionTimelineProperties tl = s.GetTimelineProperties();
				Console.WriteLine("session " + s.SourceAppUserModelId + " music=" + Music.IsMatch(s.SourceAppUserModelId ?? "")
					+ " | " + (p != null ? p.Title + " | " + p.Artist + " | " + p.AlbumTitle : "-")
					+ " | " + (tl != null ? ((long)(tl.Position - tl.StartTime).TotalMilliseconds) + "/" + ((long)(tl.EndTime - tl.StartTime).TotalMilliseconds) : "-")
					+ " | " + s.GetPlaybackInfo().PlaybackStatus);
			}
		}
		catch (Exception e) { Console.WriteLine("sessions: " + e.Message); }
		foreach (WindowSong w in WindowSongs(new HashSet<string>()))
			Console.WriteLine("window " + w.App + " | " + w.Title + " | " + w.Artist);
		return 0;
	}

	/// <summary>
	/// Runs until the parent process is gone; every pass rebuilds the candidate list from scratch
	/// and only reports what changed.
	/// </summary>
	static async Task Run(int parent)
	{
		GlobalSystemMediaTransportControlsSessionManager mgr = null;
		try { mgr = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync(); }
		catch (Exception e) { Send("E\t" + Clean("media sessions unavailable (" + e.Message + "): window titles only")); }
		Send("R\tready");

		// lastList holds the last L line sent, lastSig the play flag and position of the last P
		// line.
		string lastSong = null, lastList = null, lastSig = null;
		int tick = 0;
		List<WindowSong> titles = new List<WindowSong>();
		// Filled with the process name of every session, music or not, so that title-only players
		// already covered by a session are neither read from windows nor listed twice.
		HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		while (true)
		{
			// The parent is checked only on every eighth pass, about every two seconds.
			if (++tick % 8 == 0 && parent != 0 && !Alive(parent)) return;

			List<Found> found = new List<Found>();
			have.Clear();
			if (mgr != null)
			{
				try
				{
					GlobalSystemMediaTransportControlsSession current = mgr.GetCurrentSession();
					string curId = current != null ? current.SourceAppUserModelId : null;
					foreach (GlobalSystemMediaTransportControlsSession s in mgr.GetSessions())
					{
						string appId = s.SourceAppUserModelId ?? "";
						have.Add(ProcessOf(appId));
						if (!all && !Music.IsMatch(appId)) continue;
						Found f = await Read(s, appId);
						if (f != null)
						{
							// A playing session scores 4 and the system's current session adds 1,
							// so any playing session (4 or 5) beats a window source (3), which
							// beats a paused session (0 or 1).
							f.Score = (f.Playing ? 4 : 0) + (curId == appId ? 1 : 0);
							found.Add(f);
						}
					}
				}
				catch { }
			}

			// Title-only players. Expensive, so look once a second;
			// the cached titles keep the list steady in between.
			if (tick % 4 == 1)
			{
				try { titles = WindowSongs(have); } catch { titles = new List<WindowSong>(); }
			}
			foreach (WindowSong w in titles)
			{
				// w.App is a TitleApps key, so this compares against the process names collected
				// above.
				if (have.Contains(w.App)) continue;
				found.Add(new Found
				{
					App = w.App + ".exe", Title = w.Title, Artist = w.Artist,
					Flags = "w", Playing = true, Score = 3,
				});
			}

			Found best = null;
			// Read once so every candidate in this pass is compared against the same value.
			string pref = prefer;
			foreach (Found f in found)
			{
				// The bonus of 100 outweighs every base score, so a paused preferred source at 100
				// beats a playing current one at 5. With equal scores the earlier candidate stays,
				// because the test is strictly greater.
				if (pref.Length > 0 && string.Equals(f.App, pref, StringComparison.OrdinalIgnoreCase)) f.Score += 100;
				if (best == null || f.Score > best.Score) best = f;
			}

			// A command is taken even when it can't be carried out, so it is dropped rather than
			// kept for a later pass. Taken and cleared in one step, so one written meanwhile waits.
			string cmd = Interlocked.Exchange(ref command, null);
			if (cmd != null && best != null && best.Session != null) await Do(best.Session, cmd);

			string song = "S\t\t\t\t\t0\t\t";
			string pos = "P\t0\t0\t0\t0";
			if (best == null) LxMusicStatus.Stop();
			if (best != null)
			{
				if (LxMusicStatus.IsLx(best.App)) LxMusicStatus.Apply(best);
				else LxMusicStatus.Stop();
				// Fields go through Clean so tabs or newlines in metadata can't shift the columns.
				song = "S\t" + Clean(best.App) + "\t" + Clean(best.Title) + "\t" + Clean(best.Artist) + "\t" + Clean(best.Album) + "\t"
						+ Math.Max(0, best.Duration) + "\t" + best.Flags + "\t" + Clean(best.SongId);
				pos = "P\t" + (best.Playing ? 1 : 0) + "\t" + Math.Max(0, best.Pos) + "\t" + Math.Max(0, best.Age) + "\t" + (best.HasTimeline ? 1 : 0);
			}
			// A new song clears lastSig so its position line follows at once.
			if (song != lastSong) { lastSong = song; Send(song); lastSig = null; }
			string[] pp = pos.Split('\t');
			// Age is left out because it changes every poll; e.g. playing at 5000 ms gives
			// "15000".
			string sig = pp[1] + pp[2];
			if (sig != lastSig || tick % 8 == 0) { lastSig = sig; Send(pos); }
			StringBuilder list = new StringBuilder("L");
			foreach (Found f in found)
				list.Append('\t').Append(Field(f.App)).Append('|').Append(f.Playing ? '1' : '0').Append('|').Append(Field(f.Title)).Append('|').Append(Field(f.Artist));
			string l = list.ToString();
			if (l != lastList) { lastList = l; Send(l); }

			await Task.Delay(250);
		}
	}

	// One source through the WinRT session API; null when it has nothing useful.
	static async Task<Found> Read(GlobalSystemMediaTransportControlsSession s, string id)
	{
		try
		{
			GlobalSystemMediaTransportControlsSessionMediaProperties props = await s.TryGetMediaPropertiesAsync();
			if (props == null || string.IsNullOrWhiteSpace(props.Title)) return null;
			GlobalSystemMediaTransportControlsSessionTimelineProperties tl = s.GetTimelineProperties();
			GlobalSystemMediaTransportControlsSessionPlaybackInfo info = s.GetPlaybackInfo();

			Found f = new Found
			{
				App = id,
				Title = props.Title,
				Artist = props.Artist ?? "",
				Album = props.AlbumTitle ?? "",
				Session = s,
			};
			// Falls back to the album artist when the track artist is blank.
			if (string.IsNullOrWhiteSpace(f.Artist) && !string.IsNullOrWhiteSpace(props.AlbumArtist)) f.Artist = props.AlbumArtist;
			f.Playing = info != null && info.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
			// Both are measured from StartTime: start 0, end 3:00, position 1:15 gives Duration
			// 180000 and Pos 75000.
			f.Duration = tl != null ? (long)(tl.EndTime - tl.StartTime).TotalMilliseconds : 0;
			f.Pos = tl != null ? (long)(tl.Position - tl.StartTime).TotalMilliseconds : 0;
			// How long ago the timeline was last updated, so the reader
			// can work out the playhead between polls.
			f.Age = tl != null && tl.LastUpdatedTime.Year > 2000 ? (long)(DateTimeOffset.Now - tl.LastUpdatedTime).TotalMilliseconds : 0;
			f.HasTimeline = f.Duration > 0;

			if (props.Genres != null) foreach (string g in props.Genres)
			{
				if (g == null) continue;
				// A genre tagged "NCM-123" gives SongId "ncm:123"; if several genres match, the
				// last one wins.
				if (g.StartsWith("NCM-") && g.Length > 4) f.SongId = "ncm:" + g.Substring(4).Trim();
				else if (g.StartsWith("QQ-") && g.Length > 3) f.SongId = "qq:" + g.Substring(3).Trim();
			}
			return f;
		}
		catch { return null; }
	}

	// A song read from a player's window title.
	sealed class WindowSong
	{
		public string App, Title, Artist;
	}

	// The process name of an app id: its last path segment without ".exe".
	static string ProcessOf(string appId)
	{
		string s = appId ?? "";
		int slash = Math.Max(s.LastIndexOf('\\'), s.LastIndexOf('/'));
		if (slash >= 0) s = s.Substring(slash + 1);
		if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) s = s.Substring(0, s.Length - 4);
		return s;
	}

	// Windows of the known title-only players, split into song and
	// artist when the title has the usual separator. `skip` holds the
	// process names that already have a media session; those are not read.
	static List<WindowSong> WindowSongs(HashSet<string> skip)
	{
		List<WindowSong> result = new List<WindowSong>();
		// Maps each process id of a listed player to its index in TitleApps; GetProcessesByName
		// takes the name without ".exe".
		Dictionary<uint, int> pids = new Dictionary<uint, int>();
		for (int i = 0; i < TitleApps.Length; i++)
		{
			if (skip.Contains(TitleApps[i].Key)) continue;
			Process[] ps;
			try { ps = Process.GetProcessesByName(TitleApps[i].Key); }
			catch { continue; }
			foreach (Process p in ps) { try { pids[(uint)p.Id] = i; } catch { } p.Dispose(); }
		}
		if (pids.Count == 0) return result;
		// Only the first song window found for each player counts.
		HashSet<int> done = new HashSet<int>();
		StringBuilder sb = new StringBuilder(512);
		EnumWindows(delegate(IntPtr hwnd, IntPtr l)
		{
			uint pid;
			GetWindowThreadProcessId(hwnd, out pid);
			int idx;
			if (!pids.TryGetValue(pid, out idx) || done.Contains(idx)) return true;
			int len = GetWindowTextLength(hwnd);
			// Titles shorter than 3 characters or longer than 400 are skipped; 400 stays within
			// the 512-character buffer.
			if (len < 3 || len > 400) return true;
			sb.Length = 0;
			GetWindowText(hwnd, sb, sb.Capacity);
			// The player's own suffix is removed from the title before it is split.
			string t = TitleApps[idx].Value.Replace(sb.ToString().Trim(), "").Trim();
			if (t.Length == 0 || NotASong.IsMatch(t)) return true;
			int sep = t.IndexOf(" - ", StringComparison.Ordinal);
			// " - " is the main separator, then an en dash; Kuwo may
			// also use a bare hyphen.
			int sepLen = 3;
			if (sep < 0) sep = t.IndexOf(" – ", StringComparison.Ordinal);
			if (sep < 0 && TitleApps[idx].Key == "kwmusic") { sep = t.IndexOf('-'); sepLen = 1; }
			// Rejects a separator at the very start or end, which would leave the title or the
			// artist empty. "Song - Artist" gives sep 4, title "Song" and artist "Artist".
			if (sep <= 0 || sep + sepLen >= t.Length) return true;
			done.Add(idx);
			result.Add(new WindowSong()
			{
				App = TitleApps[idx].Key,
				Title = t.Substring(0, sep).Trim(),
				Artist = t.Substring(sep + sepLen).Trim(),
			});
			// Returning true keeps the enumeration going over the remaining windows.
			return true;
		}, IntPtr.Zero);
		return result;
	}

	static async Task Do(GlobalSystemMediaTransportControlsSession s, string cmd)
	{
		try
		{
			// Unknown commands do nothing, and failures are swallowed so a refused command can't
			// stop the loop.
			if (cmd == "toggle") await s.TryTogglePlayPauseAsync();
			else if (cmd == "play") await s.TryPlayAsync();
			else if (cmd == "pause") await s.TryPauseAsync();
			else if (cmd == "next") await s.TrySkipNextAsync();
			else if (cmd == "prev") await s.TrySkipPreviousAsync();
			else if (cmd.StartsWith("seek ") && long.TryParse(cmd.Substring(5), out long ms))
				await s.TryChangePlaybackPositionAsync(TimeSpan.FromMilliseconds(ms).Ticks);
		}
		catch { }
	}

	static bool Alive(int pid)
	{
		// GetProcessById throws when no such process exists, which counts as not alive.
		try { using (Process p = Process.GetProcessById(pid)) return !p.HasExited; }
		catch { return false; }
	}

	static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim(); }
	static string Field(string s) { return Clean(s).Replace('|', '/'); }

	static void Send(string line)
	{
		// Flushing after every line delivers it at once when standard output is a pipe.
		lock (outLock) { Console.Out.WriteLine(line); Console.Out.Flush(); }
	}
}
