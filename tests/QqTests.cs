/*
 * Tests QqClient as seen through a Sources object that holds all three clients, against the server
 * the shared fixture starts. It covers search and the merged cross-source search, home lists,
 * lyrics by key, the QR login flow, song URLs for full and trial playback, the user's own lists,
 * logout and a refused session. The session file given to QqClient is how login state persists: a
 * second QqClient built on the same file shows whether a login or logout was saved. The last test
 * runs LyricsSearch over all three sources plus lrclib.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ImmersiveMusic.Core;
using Xunit;

// QQ Music through Sources against the services stand-in, as the plugin joins them.
[Collection("services")]
public class QqTests
{
    /// <summary>
    /// The fixture parameter only makes xUnit start the shared server before these tests.
    /// </summary>
    public QqTests(ServicesFixture f) { }

    static Sources New(string session = null)
    {
        // Only the QQ client gets a session file; the other two are built with null.
        return new Sources { Netease = new NeteaseClient(null), Qq = new QqClient(session), Kugou = new KugouClient(null) };
    }

    /// <summary>
    /// Single fails the test unless the query returns exactly one QQ result.
    /// </summary>
    static Track Find(Sources src, string q) { return src.Search("qq", q, 40).Single(); }

    [Fact]
    public void SearchAndTheMergedSearch()
    {
        Sources src = New();
        Track t = Find(src, "golden hour");
        Assert.Equal("qq:004GhIj5KlMnOp", t.Uid);
        Assert.Equal("Sam Rivers", t.Artists);
        Assert.Equal(15000, t.DurationMs);
        Assert.True(t.Vip);
        Assert.StartsWith("https://", t.CoverUrl);

        // The song on all three sources is one row, led by NetEase, with the other two folded in.
        Track row = src.SearchAll("月光河", 20).Single();
        // The empty Source marks the NetEase row as the leader, and Alts keep the order QQ then
        // Kugou.
        Assert.Equal("", row.Source);
        Assert.Equal(new[] { "qq", "kg" }, row.Alts.Select(a => a.Source));

        // Lengths 4 s apart stay two rows, and two tracks of one source never merge.
        Track a = new Track { Source = "qq", Name = "X", Artists = "Y", DurationMs = 10000 };
        // b is 4000 ms longer than a, which is enough to keep them as separate rows.
        Track b = new Track { Source = "kg", Name = "X", Artists = "Y", DurationMs = 14000 };
        // c matches a in every field but comes from the same source, so it stays a row of its own
        // and the merge yields 3.
        Track c = new Track { Source = "qq", Name = "X", Artists = "Y", DurationMs = 10000 };
        // Merge takes one list per source.
        Assert.Equal(3, Sources.Merge(new List<List<Track>> { new List<Track> { a, c }, new List<Track> { b } }).Count);
    }

    [Fact]
    public void HomeListsAndLyricsByKey()
    {
        Sources src = New();
        var home = src.Home("qq");
        // The home page lists a new-songs list, a top list and two playlists, in that order.
        Assert.Equal(new[] { "new", "top", "list", "list" }, home.Select(p => p.Kind));
        Assert.All(home, p => Assert.Equal("qq", p.Source));
        Assert.Equal(new[] { "Night Train" }, src.Tracks(home[0]).Select(x => x.Name));
        Assert.Equal(new[] { "Golden Hour", "月光河", "Night Train" }, src.Tracks(home[1]).Select(x => x.Name));
        Assert.Equal(new[] { "月光河", "Night Train" }, src.Tracks(home[2]).Select(x => x.Name));

        // As the player rebuilds a track from "qq:<mid>".
        Lyrics l = src.GetLyrics(new Track { Source = "qq", Key = "002xYq3L0aBcDe" });
        Assert.Equal("月光照着河", l.Lines[0].Text);
        Assert.Equal("Moonlight on the river", l.Lines[0].Translation);
        // An unknown key gives null instead of throwing.
        Assert.Null(src.GetLyrics(new Track { Source = "qq", Key = "000NoSuchSong0" }));
    }

    [Fact]
    public void PlayNeedsAQrLoginThenOwnListsAndLogout()
    {
        // The temp file starts empty, so the client has no session and GetSongUrl returns null.
        string file = Path.GetTempFileName();
        Sources src = New(file);
        Track night = Find(src, "night train");
        Assert.Null(src.GetSongUrl(night));

        QrTicket t = src.QrStart("qq");
        // The QR image starts with the PNG signature bytes.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, t.Png.Take(4));
        Assert.Equal(QrState.Waiting, src.QrPoll("qq", t));
        // Calling the server's scan and confirm endpoints with the ticket's qrsig value moves the
        // poll from Waiting to Scanned to Success.
        Http.Get("https://phone/scan?key=" + t.Jar["qrsig"], null);
        Assert.Equal(QrState.Scanned, src.QrPoll("qq", t));
        Http.Get("https://phone/confirm?key=" + t.Jar["qrsig"], null);
        Assert.Equal(QrState.Success, src.QrPoll("qq", t));
        Assert.True(src.LoggedIn("qq"));
        // A fresh client on the same file is logged in, so the session was written on success.
        Assert.True(new QqClient(file).LoggedIn);

        SongUrl full = src.GetSongUrl(night);
        Assert.False(full.Trial);
        // The URL points at the streaming host and serves a non-empty body.
        Assert.StartsWith("https://ws.stream.qqmusic.qq.com/", full.Url);
        Assert.NotEmpty(Http.Get(full.Url, null));
        SongUrl vip = src.GetSongUrl(Find(src, "golden hour"));
        // The VIP track only gets a trial, here the 4000 to 10000 ms window of its 15000 ms
        // length.
        Assert.True(vip.Trial);
        Assert.Equal(4000, vip.TrialStartMs);
        Assert.Equal(10000, vip.TrialEndMs);

        var mine = src.Mine("qq", 0);
        // Page 0 of the user's lists holds the liked list and one own playlist.
        Assert.Equal(new[] { "liked", "mine" }, mine.Select(p => p.Kind));
        Assert.Equal(new[] { "Golden Hour", "Night Train" }, src.Tracks(mine[1]).Select(x => x.Name));

        src.Logout("qq");
        Assert.False(src.LoggedIn("qq"));
        Assert.Empty(src.Mine("qq", 0));
        Assert.Null(src.GetSongUrl(night));
        // Logout also clears the file, as a fresh client reads no session.
        Assert.False(new QqClient(file).LoggedIn);
        File.Delete(file);
    }

    [Fact]
    public void ARefusedSessionShowsExpired()
    {
        string file = Path.GetTempFileName();
        // A session file the server refuses.
        File.WriteAllLines(file, new[] { "10009999", "stale", "old" });
        Sources src = New(file);
        // The refusal surfaces as a plain Exception, and afterwards Expired reports the session as
        // expired.
        Exception e = Assert.Throws<Exception>(() => src.GetSongUrl(Find(src, "night train")));
        Assert.Contains("过期", e.Message);
        Assert.True(src.Expired("qq"));
        // With an expired session Mine throws, while after logout it returns an empty list.
        Assert.Throws<Exception>(() => src.Mine("qq", 0));
        File.Delete(file);
    }

    [Fact]
    public void LyricsSearchFindsAllThreeSourcesAndLrclib()
    {
        var all = LyricsSearch.FindAll(New(), "月光河", "周小雨", "夜航", 14055, null);
        // Sorting ordinally makes the check independent of result order; the empty source is
        // NetEase.
        Assert.Equal(new[] { "", "kg", "lrclib", "qq" }, all.Select(h => h.Source).OrderBy(s => s, StringComparer.Ordinal));
        Assert.All(all, h => Assert.Equal("月光照着河", h.Lyrics.Lines[0].Text));
        // The lrclib hit has its own third line.
        Assert.Equal("我在岸边等", all.Single(h => h.Source == LyricsSearch.LrcLib).Lyrics.Lines[2].Text);
        // The word-timed answer ranks first and keeps its translation.
        Assert.True(all[0].Lyrics.WordTimed);
        Assert.Equal("Moonlight on the river", all[0].Lyrics.Lines[0].Translation);
        // A track with nothing to search for finds nothing.
        Assert.Empty(LyricsSearch.FindAll(New(), "", "", "", 0, null));
    }
}
