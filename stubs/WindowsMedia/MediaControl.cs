// Stand-in for Windows.Media.Control: the PC's media sessions, a device that isn't here. The
// sessions are the lines of the text file named by the environment variable MEDIA_SESSIONS, read
// afresh on each call, tab-separated: app id (a leading "*" marks the system's current session),
// title, artist, album, album artist, genres (";" between them), status (playing, paused, stopped),
// position ms, duration ms, when the position was taken (Unix ms, 0 for unknown), and the last
// skip command. The Try…Async controls write their effect back to the session's line.
using System;
using System.Collections.Generic;
using System.IO;
using Windows.Foundation;

namespace Windows.Media.Control
{
	public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Stopped, Playing, Paused }

	public sealed class GlobalSystemMediaTransportControlsSessionManager
	{
		public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
		{
			return new Done<GlobalSystemMediaTransportControlsSessionManager>(new GlobalSystemMediaTransportControlsSessionManager());
		}

		public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions()
		{
			List<GlobalSystemMediaTransportControlsSession> list = new List<GlobalSystemMediaTransportControlsSession>();
			foreach (string[] f in Sessions.Read()) list.Add(new GlobalSystemMediaTransportControlsSession(f[0].TrimStart('*')));
			return list;
		}

		public GlobalSystemMediaTransportControlsSession GetCurrentSession()
		{
			foreach (string[] f in Sessions.Read())
				if (f[0].StartsWith("*")) return new GlobalSystemMediaTransportControlsSession(f[0].Substring(1));
			return null;
		}
	}

	public sealed class GlobalSystemMediaTransportControlsSession
	{
		internal GlobalSystemMediaTransportControlsSession(string id) { SourceAppUserModelId = id; }

		public string SourceAppUserModelId { get; }

		public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
		{
			string[] f = Sessions.Find(SourceAppUserModelId);
			return new Done<GlobalSystemMediaTransportControlsSessionMediaProperties>(f == null ? null : new GlobalSystemMediaTransportControlsSessionMediaProperties
			{
				Title = f[1], Artist = f[2], AlbumTitle = f[3], AlbumArtist = f[4],
				Genres = f[5].Split(';', StringSplitOptions.RemoveEmptyEntries),
			});
		}

		public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties()
		{
			string[] f = Sessions.Find(SourceAppUserModelId);
			if (f == null) return null;
			long taken = Sessions.Number(f[9]);
			return new GlobalSystemMediaTransportControlsSessionTimelineProperties
			{
				EndTime = TimeSpan.FromMilliseconds(Sessions.Number(f[8])),
				Position = TimeSpan.FromMilliseconds(Sessions.Number(f[7])),
				LastUpdatedTime = taken > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(taken) : default,
			};
		}

		public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo()
		{
			string[] f = Sessions.Find(SourceAppUserModelId);
			return f == null ? null : new GlobalSystemMediaTransportControlsSessionPlaybackInfo { PlaybackStatus = Sessions.Status(f) };
		}

		public IAsyncOperation<bool> TryPlayAsync() { return Change(f => f[6] = "playing"); }
		public IAsyncOperation<bool> TryPauseAsync() { return Change(f => f[6] = "paused"); }
		public IAsyncOperation<bool> TryTogglePlayPauseAsync() { return Change(f => f[6] = Sessions.Status(f) == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing ? "paused" : "playing"); }
		public IAsyncOperation<bool> TrySkipNextAsync() { return Change(f => f[10] = "next"); }
		public IAsyncOperation<bool> TrySkipPreviousAsync() { return Change(f => f[10] = "prev"); }
		// The position comes in 100 ns ticks.
		public IAsyncOperation<bool> TryChangePlaybackPositionAsync(long requestedPlaybackPosition)
		{
			return Change(f => f[7] = (requestedPlaybackPosition / TimeSpan.TicksPerMillisecond).ToString());
		}

		// Brings the position up to now (it ran on while playing), applies the change and writes the
		// line back; false when the session is gone.
		IAsyncOperation<bool> Change(Action<string[]> change)
		{
			string[] f = Sessions.Find(SourceAppUserModelId);
			if (f != null)
			{
				long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), taken = Sessions.Number(f[9]);
				if (Sessions.Status(f) == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing && taken > 0)
					f[7] = (Sessions.Number(f[7]) + now - taken).ToString();
				f[9] = now.ToString();
				change(f);
				Sessions.Write(f);
			}
			return new Done<bool>(f != null);
		}
	}

	public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
	{
		public string Title { get; internal set; }
		public string Artist { get; internal set; }
		public string AlbumTitle { get; internal set; }
		public string AlbumArtist { get; internal set; }
		public IReadOnlyList<string> Genres { get; internal set; }
	}

	public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
	{
		public TimeSpan StartTime { get; internal set; }
		public TimeSpan EndTime { get; internal set; }
		public TimeSpan Position { get; internal set; }
		public DateTimeOffset LastUpdatedTime { get; internal set; }
	}

	public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
	{
		public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; internal set; }
	}

	// The sessions file: every line split into its eleven fields.
	static class Sessions
	{
		static string Path => Environment.GetEnvironmentVariable("MEDIA_SESSIONS");

		internal static List<string[]> Read()
		{
			List<string[]> list = new List<string[]>();
			if (string.IsNullOrEmpty(Path) || !File.Exists(Path)) return list;
			foreach (string line in File.ReadAllLines(Path))
			{
				if (line.Trim().Length == 0) continue;
				string[] f = new string[11];
				string[] parts = line.Split('\t');
				for (int i = 0; i < f.Length; i++) f[i] = i < parts.Length ? parts[i].Trim() : "";
				list.Add(f);
			}
			return list;
		}

		internal static string[] Find(string id)
		{
			foreach (string[] f in Read()) if (f[0].TrimStart('*') == id) return f;
			return null;
		}

		// Replaces the line of the same app id; written beside and moved, so a reader never sees half.
		internal static void Write(string[] changed)
		{
			List<string> lines = new List<string>();
			foreach (string[] f in Read()) lines.Add(string.Join("\t", f[0] == changed[0] ? changed : f));
			File.WriteAllLines(Path + ".new", lines);
			File.Move(Path + ".new", Path, true);
		}

		internal static long Number(string s) { long.TryParse(s, out long v); return v; }

		internal static GlobalSystemMediaTransportControlsSessionPlaybackStatus Status(string[] f)
		{
			Enum.TryParse(f[6], true, out GlobalSystemMediaTransportControlsSessionPlaybackStatus s);
			return s;
		}
	}
}
