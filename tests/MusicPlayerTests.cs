/*
 * Runs MusicPlayer on a host object that also holds the job runner, and feeds it catalogue songs
 * found through a KuGou client signed in by a QR ticket the phone confirms. The engine is reset
 * when each test is built and when it is disposed, so every test starts from an empty scene. The
 * player's texts are set to return their first argument, so the message checks below match one
 * language. The tests play, seek, pause and step through a list, advance at a track's end under
 * each repeat mode, and handle an unplayable song and a trial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ImmersiveMusic.Core;
using ImmersiveMusic.UnityLayer;
using UnityEngine;
using Xunit;

// MusicPlayer on the engine stand-in, playing catalogue songs from the services stand-in through
// Sources, as the plugin wires them (a signed-in KuGou account, never VIP).
[Collection("services")]
public class MusicPlayerTests : IDisposable
{
    readonly KugouClient kg = new KugouClient(null);
    readonly MusicPlayer mp;

    public MusicPlayerTests(ServicesFixture f)
    {
        UnityEngine.Engine.Reset();
        MusicPlayer.T = (zh, en) => zh;     // another test's plugin may have left its own texts
        QrTicket t = kg.QrStart();
        // The confirm request goes out before the single poll, so that poll finds the ticket
        // confirmed and the client signed in.
        Http.Get("https://phone/confirm?key=" + t.Key, null);
        kg.QrPoll(t);
        var host = new GameObject("ImmersiveMusic");
        // The job runner is ensured on the host before the player component is added to the same
        // object.
        Jobs.Ensure(host);
        mp = host.AddComponent<MusicPlayer>();
        mp.MatchWordTimed = false;
        mp.Catalog = new Sources { Kugou = kg };
    }

    public void Dispose() { UnityEngine.Engine.Reset(); }

    /// <summary>
    /// Single throws on zero or several results, so each query must match exactly one catalogue
    /// song.
    /// </summary>
    Track Find(string q) { return kg.Search(q).Single(); }
    /// <summary>
    /// Returns false on timeout instead of throwing, which is why every call sits inside
    /// Assert.True.
    /// </summary>
    static bool Until(Func<bool> c, float s = 15f) { return UnityEngine.Engine.RunUntil(c, s); }
    bool Playing(string name) { return Until(() => mp.State == PlayState.Playing && mp.Current.Name == name); }
    // Jumps near the end of the clip and lets it run out.
    bool RunsOut(Func<bool> then) { mp.Seek(mp.DurationMs - 200); return Until(then); }

    [Fact]
    public void PlaysTheListAndMovesThroughIt()
    {
        mp.PlayList(new List<Track> { Find("two roads"), Find("blue harbor") }, 0);
        Assert.Equal(PlayState.Loading, mp.State);
        Assert.True(Playing("Two Roads"));
        Assert.InRange(mp.GetComponent<AudioSource>().clip.length, 11.5f, 12.6f);
        Assert.Equal(4, mp.CurrentLyrics.Lines.Count);

        long p = mp.PositionMs;
        // The position has to move more than 200 ms past the reading, which shows the clock runs
        // while playing.
        Assert.True(Until(() => mp.PositionMs > p + 200));
        mp.Seek(8000);
        // The 350 ms allowance above 8000 leaves room for the frames that run after the seek.
        Assert.InRange(mp.PositionMs, 7950, 8300);
        mp.TogglePause();
        Assert.Equal(PlayState.Paused, mp.State);
        p = mp.PositionMs;
        // A condition that never holds just runs 0.3 s of frames, and the position must not change
        // while paused.
        UnityEngine.Engine.RunUntil(() => false, 0.3f);
        Assert.Equal(p, mp.PositionMs);
        mp.TogglePause();
        Assert.Equal(PlayState.Playing, mp.State);

        mp.Next();
        Assert.True(Playing("Blue Harbor"));
        mp.Previous();
        Assert.True(Playing("Two Roads"));
    }

    [Fact]
    public void AdvancesAtTheEndByTheRepeatMode()
    {
        var list = new List<Track> { Find("two roads"), Find("blue harbor"), Find("月光河") };
        mp.PlayList(list, 2);
        Assert.True(Playing("月光河"));
        Assert.True(RunsOut(() => mp.Index == 0 && mp.State == PlayState.Playing));   // List wraps

        mp.Repeat = RepeatMode.One;
        // Under RepeatMode.One the end reloads the same track, so Loading shows up, and the index
        // stays 0.
        Assert.True(RunsOut(() => mp.State == PlayState.Loading));
        Assert.True(Playing("Two Roads"));
        Assert.Equal(0, mp.Index);

        mp.Repeat = RepeatMode.Shuffle;
        // With three songs and shuffle on, leaving index 0 shows the next track was drawn from the
        // others.
        Assert.True(RunsOut(() => mp.Index != 0 && mp.State == PlayState.Playing));

        mp.Repeat = RepeatMode.Order;
        mp.PlayIndex(2);
        Assert.True(Playing("月光河"));
        // Under Order the last track's end stops playback, and both Current and the lyrics source
        // are cleared.
        Assert.True(RunsOut(() => mp.State == PlayState.Stopped));
        Assert.Null(mp.Current);
        Assert.Equal("", mp.LyricsSource);
    }

    [Fact]
    public void AnUnplayableSongFailsAndMovesOnAndVipSongsPlayTheirTrial()
    {
        // This track comes from no search. It ends in Error with a message, and the player goes on
        // to the next entry.
        var gone = new Track { Source = "kg", Key = "00000000000000000000000000000000", Name = "Gone", Artists = "Nobody" };
        mp.PlayList(new List<Track> { gone, Find("golden hour") }, 0);
        Assert.True(Until(() => mp.State == PlayState.Error));
        Assert.NotEqual("", mp.Message);

        Assert.True(Playing("Golden Hour"));
        Assert.True(mp.CurrentUrl.Trial);
        Assert.Contains("试听", mp.Message);
        // DurationMs is the full 15 s song, and the position is counted from the song's start, so
        // the trial begins near 4000.
        Assert.Equal(15000, mp.DurationMs);
        Assert.InRange(mp.PositionMs, 4000, 4600);
        // A seek to 2000, before the trial, lands back at the trial's start between 4000 and 4100.
        mp.Seek(2000);
        Assert.InRange(mp.PositionMs, 4000, 4100);
    }
}
