using System;
using System.Collections.Generic;
using System.IO;
using ImmersiveMusic.Core;
using ImmersiveMusic.UnityLayer;
using UnityEngine;
using Xunit;

// Following a music app on the PC: SystemPlayer runs the real bridge, which reads the stand-in
// sessions file, and MusicPlayer finds the song's lyrics on the services stand-in, wired as the
// plugin wires them, on the engine stand-in's frames.
[Collection("services")]
public class FollowTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("follow").FullName;
    readonly MusicPlayer mp;
    readonly SystemPlayer sys;
    string Sessions => Path.Combine(dir, "sessions.txt");

    public FollowTests(ServicesFixture f)
    {
        UnityEngine.Engine.Reset();
        Environment.SetEnvironmentVariable("MEDIA_SESSIONS", Sessions);
        Environment.SetEnvironmentVariable("USER32_WINDOWS", Path.Combine(dir, "windows.txt"));
        var host = new GameObject("ImmersiveMusic");
        Jobs.Ensure(host);
        mp = host.AddComponent<MusicPlayer>();
        mp.Client = new NeteaseClient(null);
        mp.Catalog = new Sources { Netease = mp.Client, Qq = new QqClient(null), Kugou = new KugouClient(null) };
        sys = host.AddComponent<SystemPlayer>();
        sys.Player = mp;
        sys.BridgePath = Path.Combine(AppContext.BaseDirectory, "ImmersiveMusic.Bridge.exe");
        mp.FollowCommand = c => sys.Send(c);
    }

    public void Dispose()
    {
        UnityEngine.Engine.Reset();
        Directory.Delete(dir, true);
    }

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // The app's line in the sessions file, its position taken now.
    void App(string status, long pos)
    {
        File.WriteAllText(Sessions + ".tmp", "Spotify.exe\t月光河\t周小雨\t\t\t\t" + status + "\t" + pos + "\t14055\t" + Now + "\t\n");
        File.Move(Sessions + ".tmp", Sessions, true);
    }

    string[] Line => File.ReadAllText(Sessions).TrimEnd('\n').Split('\t');
    // Where the app is now, by the file.
    long AppPos => long.Parse(Line[7]) + (Line[6] == "playing" ? Now - long.Parse(Line[9]) : 0);

    static bool Until(Func<bool> c, float s = 15f) { return UnityEngine.Engine.RunUntil(c, s); }
    bool Followed() { return Until(() => mp.Following && !mp.FollowSearching && mp.State == PlayState.Playing, 8f); }

    // A bridge line read late leaves the clock behind the app, never ahead of it by more than the
    // drift the plugin lets pass, and never before the position the app reported.
    void Behind(long reported) { Assert.InRange(mp.PositionMs, reported, AppPos + mp.FollowSyncMs); }

    [Fact]
    public void FollowsAPlayingAppWithItsLyricsOnItsClock()
    {
        App("playing", 6000);
        Assert.True(Followed());
        Assert.Equal("Spotify.exe", mp.FollowApp);
        Assert.Equal("月光河", mp.Current.Name);
        Assert.Equal("月光照着河", mp.CurrentLyrics.Lines[0].Text);
        Assert.True(mp.CurrentLyrics.WordTimed);
        Behind(6000);

        // Back to 2500: the clock jumps with the app, then runs on the game's clock.
        App("playing", 2500);
        Assert.True(Until(() => mp.PositionMs < 6000, 3f));
        Behind(2500);
        long p = mp.PositionMs; float t = Time.unscaledTime;
        UnityEngine.Engine.RunUntil(() => false, 0.5f);
        Assert.InRange(mp.PositionMs - p - (long)((Time.unscaledTime - t) * 1000f), -2, 2);

        // Paused, it holds, within the drift the plugin lets pass of where the app stopped.
        App("paused", AppPos);
        Assert.True(Until(() => mp.State == PlayState.Paused, 3f));
        p = mp.PositionMs;
        UnityEngine.Engine.RunUntil(() => false, 0.5f);
        Assert.Equal(p, mp.PositionMs);
        Assert.InRange(p - AppPos, -mp.FollowSyncMs, mp.FollowSyncMs);
    }

    // Listening off and on while the same song plays follows it again at once, each time.
    [Fact]
    public void OffAndOnDuringTheSameSongFollowsItAgain()
    {
        App("playing", 1000);
        Assert.True(Followed());
        for (int i = 0; i < 2; i++)
        {
            sys.Enabled = false;
            Assert.True(Until(() => !mp.Following, 3f));
            sys.Enabled = true;
            Assert.True(Followed());
            Assert.Equal("月光照着河", mp.CurrentLyrics.Lines[0].Text);
        }
    }

    // The offsets move the lyric clock; commands reach the session without them.
    [Fact]
    public void OffsetsApplyAndCommandsReachTheSession()
    {
        sys.AppOffset = app => app == "Spotify" ? 200 : 0;
        mp.FollowOffsetMs = 500;
        App("playing", 1000);
        Assert.True(Followed());
        Assert.InRange(mp.PositionMs - AppPos, 300, 1100);

        mp.TogglePause();
        Assert.True(Until(() => Line[6] == "paused", 3f));
        mp.Seek(8000);
        Assert.True(Until(() => Line[7] == "7300", 3f));
        mp.Next();
        Assert.True(Until(() => Line[10] == "next", 3f));
        mp.TogglePause();
        Assert.True(Until(() => Line[6] == "playing" && mp.State == PlayState.Playing, 3f));

        // Playing in game leaves follow mode, pausing the app, and no lyrics search is left showing.
        mp.Rematch();
        mp.PlayList(new List<Track> { new Track { Name = "In Game" } }, 0);
        Assert.False(mp.FollowSearching);
        Assert.True(Until(() => Line[6] == "paused", 3f));
    }

    // The panel's nudge keys store the offset for the followed app where the lyric clock reads it.
    [Fact]
    public void ThePanelsNudgeMovesTheFollowedLyrics()
    {
        var texts = MusicPlayer.T;
        string folder = PeakScene.NewFolder();
        try
        {
            var p = PeakScene.Start(folder);
            p.Panel.SetFollow(true);
            App("playing", 1000);
            Assert.True(Until(() => p.Player.Following && !p.Player.FollowSearching, 8f));
            App("paused", 8000);
            Assert.True(Until(() => p.Player.State == PlayState.Paused, 3f));
            for (int i = 0; i < 5; i++) p.Panel.NudgeFollow(1);
            Assert.Equal(8500, p.Player.PositionMs);
        }
        finally { UnityEngine.Engine.Reset(); MusicPlayer.T = texts; Directory.Delete(folder, true); }
    }
}
