using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The bridge as a process, as the plugin starts it, fed through stdin and the stand-in files
// (MEDIA_SESSIONS for the media sessions, USER32_WINDOWS for the window titles). In the services
// collection, whose server also serves lx-music's status stream.
[Collection("services")]
public class BridgeTests : IDisposable
{
	readonly string dir = Directory.CreateTempSubdirectory("bridge").FullName;
	readonly List<Process> started = new List<Process>();
	string Sessions => Path.Combine(dir, "sessions.txt");
	string Windows => Path.Combine(dir, "windows.txt");

	static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

	// One session line: app id (a leading * marks the current one), title, artist, album, album
	// artist, genres, status, position, duration, when the position was taken, last skip command.
	static string Session(string app, string status, string title = "Song", long pos = 0, long taken = 0, string genres = "")
	{
		return app + "\t" + title + "\tArtist\tAlbum\t\t" + genres + "\t" + status + "\t" + pos + "\t180000\t" + taken;
	}

	// Written beside and moved in, so the bridge never reads half a file.
	void Write(string path, params string[] lines)
	{
		File.WriteAllLines(path + ".tmp", lines);
		File.Move(path + ".tmp", path, true);
	}

	// A running process with the given name (a link to sleep), as a player would be.
	Process Player(string name)
	{
		string link = Path.Combine(dir, name);
		if (!File.Exists(link)) File.CreateSymbolicLink(link, "/bin/sleep");
		Process p = Process.Start(link, "60");
		started.Add(p);
		return p;
	}

	Bridge Start(params string[] args)
	{
		if (!File.Exists(Sessions)) Write(Sessions);
		if (!File.Exists(Windows)) Write(Windows);
		ProcessStartInfo si = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ImmersiveMusic.Bridge.exe"), args)
		{
			RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
		};
		si.Environment["MEDIA_SESSIONS"] = Sessions;
		si.Environment["USER32_WINDOWS"] = Windows;
		Bridge b = new Bridge(Process.Start(si));
		started.Add(b.Process);
		return b;
	}

	public void Dispose()
	{
		foreach (Process p in started) { try { p.Kill(); p.WaitForExit(); } catch { } }
		Directory.Delete(dir, true);
	}

	sealed class Bridge
	{
		public readonly Process Process;
		readonly BlockingCollection<string> lines = new BlockingCollection<string>();

		public Bridge(Process p)
		{
			Process = p;
			p.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
			p.BeginOutputReadLine();
		}

		public void Send(string line) { Process.StandardInput.WriteLine(line); Process.StandardInput.Flush(); }

		// The first line from now on that starts with the prefix (and passes `when`); fails after five
		// seconds.
		public string[] Next(string prefix, Func<string[], bool> when = null)
		{
			DateTime end = DateTime.UtcNow.AddSeconds(5);
			while (lines.TryTake(out string line, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
				if (line.StartsWith(prefix) && (when == null || when(line.Split('\t')))) return line.Split('\t');
			throw new TimeoutException("no line " + prefix.Replace("\t", "\\t"));
		}
	}

	[Fact]
	public void PlayingSessionBeatsWindowBeatsPausedSessionAndTheCurrentOneBreaksTies()
	{
		Process cm = Player("cloudmusic");
		Write(Windows, cm.Id + "\tWindow Song - Window Singer");
		Write(Sessions, Session("*QQMusic.exe", "paused", "Paused"), Session("Spotify.exe", "playing", "Playing", 5000, Now, "NCM-77"),
			Session("chrome.exe", "playing", "Video"));
		Bridge b = Start();
		Assert.Equal("ready", b.Next("R")[1]);
		Assert.Equal(new[] { "S", "Spotify.exe", "Playing", "Artist", "Album", "180000", "", "ncm:77" }, b.Next("S"));
		Assert.Equal(new[] { "1", "5000" }, b.Next("P")[1..3]);
		Assert.Equal(new[] { "L", "QQMusic.exe|0|Paused|Artist", "Spotify.exe|1|Playing|Artist", "cloudmusic.exe|1|Window Song|Window Singer" }, b.Next("L"));

		Write(Sessions, Session("Spotify.exe", "paused", "Playing"), Session("*QQMusic.exe", "paused", "Paused"));
		Assert.Equal(new[] { "S", "cloudmusic.exe", "Window Song", "Window Singer", "", "0", "w", "" }, b.Next("S"));
		Write(Windows);
		Assert.Equal("QQMusic.exe", b.Next("S")[1]);
	}

	[Fact]
	public void AllListsEverySessionAndPreferMakesAPausedOneWin()
	{
		Write(Sessions, Session("cloudmusic.exe", "playing", "Music", 0, Now), Session("chrome.exe", "paused", "Video"));
		Bridge b = Start("all");
		Assert.Equal(new[] { "L", "cloudmusic.exe|1|Music|Artist", "chrome.exe|0|Video|Artist" }, b.Next("L"));
		b.Send("prefer CHROME.exe");
		Assert.Equal("chrome.exe", b.Next("S")[1]);
		Assert.Equal("0", b.Next("P")[1]);
		b.Send("prefer");
		Assert.Equal("cloudmusic.exe", b.Next("S")[1]);
	}

	[Fact]
	public void CommandsReachTheChosenSession()
	{
		Write(Sessions, Session("Spotify.exe", "playing", "Song", 0, Now - 2000));
		Bridge b = Start();
		Assert.Equal("1", b.Next("P")[1]);
		b.Send("toggle");
		Assert.InRange(long.Parse(b.Next("P\t0")[2]), 2000, 4000);
		b.Send("seek 30000");
		b.Next("P\t0\t30000");
		b.Send("play");
		b.Next("P\t1\t30000");
		b.Send("next");
		Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(Sessions).TrimEnd().EndsWith("\tnext"), 5000));
	}

	[Fact]
	public void WindowTitlesLoseThePlayersSuffixAndIdleCaptionsAndSessionsCoverThem()
	{
		Process qq = Player("QQMusic"), kg = Player("KuGou"), cm = Player("cloudmusic");
		Write(Windows, kg.Id + "\t酷狗音乐", cm.Id + "\tCovered - By Session", qq.Id + "\t晴天 - 周杰伦 - QQ音乐");
		Write(Sessions, Session("C:\\Apps\\cloudmusic.exe", "paused", "Music"));
		Bridge b = Start();
		Assert.Equal(new[] { "S", "QQMusic.exe", "晴天", "周杰伦", "", "0", "w", "" }, b.Next("S"));
		Assert.Equal(new[] { "L", "C:\\Apps\\cloudmusic.exe|0|Music|Artist", "QQMusic.exe|1|晴天|周杰伦" }, b.Next("L"));
	}

	[Fact]
	public void ProbePrintsOnceAndAnEndedParentStopsTheBridge()
	{
		Process cm = Player("cloudmusic");
		Write(Windows, cm.Id + "\tA - B");
		Write(Sessions, Session("Spotify.exe", "paused", "Song", 1000));
		Bridge probe = Start("probe");
		Assert.Equal("session Spotify.exe music=True | Song | Artist | Album | 1000/180000 | Paused", string.Join("\t", probe.Next("session")));
		Assert.Equal("window cloudmusic | A | B", string.Join("\t", probe.Next("window")));
		Assert.True(probe.Process.WaitForExit(5000));

		Process parent = Player("parent");
		Bridge b = Start(parent.Id.ToString());
		b.Next("R");
		parent.Kill();
		Assert.True(b.Process.WaitForExit(5000));
	}

	[Fact]
	public void LxMusicTakesItsPositionFromTheStatusStream()
	{
		// The session's own timeline says 10 s, taken a minute ago; the stream counts on from there.
		Write(Sessions, Session("lx-music.exe", "playing", "Lx", 10000, Now - 60000));
		Environment.SetEnvironmentVariable("MEDIA_SESSIONS", Sessions);
		string[] p = Start().Next("P", f => long.Parse(f[2]) > 10000);
		Assert.InRange(long.Parse(p[2]), 69000, 75000);
		Assert.InRange(long.Parse(p[3]), 0, 1500);
	}
}
