/*
 * Drives NeteaseClient through Sources the way the plugin and its panel call it: search, the home
 * lists, a QR login and the account's own lists, lyrics, play and trial links, capped downloads,
 * an expired saved login, and borrowing word-timed lyrics for another version of a song. Login
 * walks the ticket through Waiting, Scanned and Success, with a phone scan or confirm request
 * before each later poll. Clients built with a file path save the login there, and a new client
 * built on the same file reads it back. Tests that make temporary files delete them at the end.
 */
using System;
using System.IO;
using System.Linq;
using ImmersiveMusic.Core;
using Xunit;

// NeteaseClient against the services stand-in, through Sources as the plugin and its panel call it.
[Collection("services")]
public class NeteaseTests
{
    public NeteaseTests(ServicesFixture f) { }

    static Sources With(NeteaseClient c) { return new Sources { Netease = c }; }

    /// <summary>
    /// The limit is 30, and Single demands exactly one match for the query.
    /// </summary>
    static Track Find(Sources s, string q) { return s.Search("", q, 30).Single(); }

    // A QR login as the panel runs it, the stand-in phone scanning and confirming.
    static QrTicket Login(Sources s)
    {
        QrTicket t = s.QrStart("");
        // The ticket's URL equals NeteaseClient.QrUrl of its key, so it can be rebuilt from the
        // key alone.
        Assert.Equal(NeteaseClient.QrUrl(t.Key), t.Url);
        // The polls must follow the phone's steps in order: Waiting before any scan, Scanned after
        // the scan, Success after the confirm.
        Assert.Equal(QrState.Waiting, s.QrPoll("", t));
        Http.Get("https://phone/scan?key=" + t.Key, null);
        Assert.Equal(QrState.Scanned, s.QrPoll("", t));
        Http.Get("https://phone/confirm?key=" + t.Key, null);
        Assert.Equal(QrState.Success, s.QrPoll("", t));
        return t;
    }

    [Fact]
    public void SearchHomeAndAListsTracks()
    {
        Sources s = With(new NeteaseClient(null));
        Track t = Find(s, "two roads");
        Assert.Equal("", t.Source);
        Assert.Equal(1901001, t.Id);
        // Several artists come back joined by "/".
        Assert.Equal("Mia Hart/Leo Stone", t.Artists);
        Assert.Equal(12069, t.DurationMs);
        Assert.StartsWith("https://", t.CoverUrl);
        Assert.True(Find(s, "golden hour").Vip);
        // A query with no match gives an empty sequence, not null.
        Assert.Empty(s.Search("", "nothing like this", 30));

        // Logged out there is no daily list.
        var home = s.Home("");
        // Logged out, the home page has four entries in this order; the third one, home[2], is not
        // checked.
        Assert.Equal(new[] { "new", "top", "list", "list" }, home.Select(p => p.Kind));
        Assert.Equal(new[] { "Paper Boats", "Two Roads" }, s.Tracks(home[0]).Select(x => x.Name));
        Assert.Equal(new[] { "Golden Hour", "Two Roads", "月光河", "Paper Boats" }, s.Tracks(home[1]).Select(x => x.Name));
        Assert.Equal(new[] { "Two Roads", "Golden Hour", "Paper Boats" }, s.Tracks(home[3]).Select(x => x.Name));
    }

    [Fact]
    public void QrLoginThenAccountDailyAndOwnLists()
    {
        // The path sits in a new folder under temp. Deleting that folder at the end works only if
        // saving the login created it.
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "account.txt");
        Sources s = With(new NeteaseClient(file));
        Login(s);
        // The login is saved and read back.
        NeteaseClient c = new NeteaseClient(file);
        Assert.True(c.LoggedIn);
        s = With(c);
        Account me = c.GetAccount();
        Assert.StartsWith("Listener", me.Nickname);
        Assert.Equal(0, me.VipType);

        var home = s.Home("");
        Assert.Equal("daily", home[0].Kind);
        // Once logged in, the daily list comes first on the home page.
        Assert.Equal(new[] { "Paper Boats", "月光河", "Two Roads", "Golden Hour" }, s.Tracks(home[0]).Select(x => x.Name));

        var mine = s.Mine("", me.UserId);
        Assert.Equal("liked", mine[0].Kind);
        // The first two of the user's lists are marked as their own and the third is not.
        Assert.Equal(new[] { true, true, false }, mine.Select(p => p.Mine));
        Assert.Equal(new[] { "Golden Hour", "Two Roads" }, s.Tracks(mine[0]).Select(x => x.Name));
        Directory.Delete(Path.GetDirectoryName(file), true);
    }

    [Fact]
    public void LyricsWithWordTimingAndTranslation()
    {
        Sources s = With(new NeteaseClient(null));
        Lyrics l = s.GetLyrics(Find(s, "月光河"));
        Assert.True(l.WordTimed);
        Assert.Equal("月光照着河", l.Lines[0].Text);
        // The word timings come through, and the first line also carries its translation.
        Assert.Equal(1100, l.Lines[0].Words[1].StartMs);
        Assert.Equal("Moonlight on the river", l.Lines[0].Translation);
        // This song has only line-timed lyrics.
        Assert.False(s.GetLyrics(Find(s, "two roads")).WordTimed);
    }

    [Fact]
    public void PlayLinkTrialLinkAndCover()
    {
        NeteaseClient c = new NeteaseClient(null);
        Sources s = With(c);
        Track free = Find(s, "two roads");
        SongUrl full = s.GetSongUrl(free);
        Assert.False(full.Trial);
        Assert.Equal(320000, full.Bitrate);
        // The play link downloads under a 1 MiB cap; only its first byte is checked.
        Assert.Equal(new byte[] { 0xFF }, c.Download(full.Url, 1 << 20).Take(1));

        // A new login is never VIP: the VIP song gives its trial segment.
        Login(s);
        SongUrl vip = s.GetSongUrl(Find(s, "golden hour"));
        Assert.True(vip.Trial);
        // The trial runs from 4000 to 10000 ms, a 6 s segment; PeakTests expects a clip of that
        // length for this song's preview.
        Assert.Equal(4000, vip.TrialStartMs);
        Assert.Equal(10000, vip.TrialEndMs);

        // The plugin's cover download, capped.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, c.Download(free.CoverUrl + "?param=160y160", 2 * 1024 * 1024).Take(4));
        // With a 10-byte cap the whole download gives null instead of a cut-off body.
        Assert.Null(c.Download(free.CoverUrl, 10));
    }

    [Fact]
    public void ExpiredLoginShowsUntilANewOne()
    {
        string file = Path.GetTempFileName();
        // A saved login file that the client takes as logged in but that the service no longer
        // accepts.
        File.WriteAllLines(file, new[] { "MUSIC_U=stale", "__csrf=x" });
        NeteaseClient c = new NeteaseClient(file);
        Sources s = With(c);
        Assert.True(c.LoggedIn);
        // Expired stays false until a request is refused: GetAccount returns null and from then on
        // Expired is true.
        Assert.False(s.Expired(""));
        Assert.Null(c.GetAccount());
        Assert.True(s.Expired(""));
        var daily = s.Home("")[0];
        // Asking for the daily list's tracks throws a plain Exception whose message contains the
        // expiry text checked below.
        Exception e = Assert.Throws<Exception>(() => s.Tracks(daily));
        Assert.Contains("过期", e.Message);

        Login(s);
        // A fresh QR login clears the expired state, and the account loads again.
        Assert.False(s.Expired(""));
        Assert.NotNull(c.GetAccount());
        s.Logout("");
        Assert.False(c.LoggedIn);
        // Logout clears the file as well as the client, because a new client on the same file is
        // logged out.
        Assert.False(new NeteaseClient(file).LoggedIn);
        File.Delete(file);
    }

    [Fact]
    public void FindWordTimedBorrowsFromNetease()
    {
        // Line-timed lyrics of the same song from elsewhere, 300 ms later than NetEase's.
        Lyrics ours = Lyrics.Build("[00:00.80]月光照着河\n[00:04.30]风吹过夜航\n[00:07.80]我在岸边等\n[00:11.30]等你回家\n", null, null);
        NeteaseClient c = new NeteaseClient(null);
        // Borrowed lines are moved onto our timing: NetEase's second word at 1100 ms, checked in
        // the lyrics test above, comes out at 1400, 300 ms later, and the first line starts at our
        // 800.
        Lyrics got = LyricsMatcher.FindWordTimed(c, "月光河", "周小雨", 14000, 0, ours, null);
        Assert.True(got.WordTimed);
        Assert.Equal(800, got.Lines[0].TimeMs);
        Assert.Equal(1400, got.Lines[0].Words[1].StartMs);
        // Its own NetEase version is no other version to borrow from.
        Assert.Null(LyricsMatcher.FindWordTimed(c, "月光河", "周小雨", 14000, 1901002, ours, null));
    }
}
