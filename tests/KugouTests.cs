/*
 * Exercises the "kg" source through a Sources object wired with three clients: search, home lists,
 * lyrics, QR login, play links and expiry. Each test builds its own Sources. New passes an
 * optional session file path to KugouClient. SignedIn finishes a QR login by calling the phone
 * confirm URL before it polls. The phone URLs move a ticket through its states, so polls made
 * between them see Waiting, then Scanned, then Success.
 */
using System;
using System.IO;
using System.Linq;
using ImmersiveMusic.Core;
using Xunit;

// KuGou through Sources against the services stand-in, as the plugin joins them.
[Collection("services")]
public class KugouTests
{
    /// <summary>
    /// Taking the fixture ties this class to the shared services fixture of its collection; the
    /// body is empty.
    /// </summary>
    public KugouTests(ServicesFixture f) { }

    static Sources New(string session = null)
    {
        return new Sources { Netease = new NeteaseClient(null), Qq = new QqClient(null), Kugou = new KugouClient(session) };
    }

    /// <summary>
    /// Single fails the test unless the search returns exactly one track.
    /// </summary>
    static Track Find(Sources src, string q) { return src.Search("kg", q, 40).Single(); }

    static Sources SignedIn()
    {
        Sources src = New();
        QrTicket t = src.QrStart("kg");
        Http.Get("https://phone/confirm?key=" + t.Key, null);
        Assert.Equal(QrState.Success, src.QrPoll("kg", t));
        return src;
    }

    [Fact]
    public void SearchReadsTheCatalogue()
    {
        Sources src = New();
        Track t = Find(src, "two roads");
        Assert.Equal("Mia Hart / Leo Stone", t.Artists);
        Assert.Equal(32, t.Key.Length);
        Assert.Equal(12000, t.DurationMs);
        Assert.StartsWith("https://", t.CoverUrl);
        Assert.Equal("月光河", Find(src, "周小雨").Name);
        Assert.Empty(src.Search("kg", "nothing like this", 40));
    }

    [Fact]
    public void ListsAndTheirTracks()
    {
        Sources src = New();
        var home = src.Home("kg");
        Assert.Equal(new[] { "new", "top", "list", "list" }, home.Select(p => p.Kind));
        Assert.Equal(new[] { "Blue Harbor", "Two Roads" }, src.Tracks(home[0]).Select(t => t.Name));
        Assert.Equal(4, src.Tracks(home[1]).Count);
        Assert.Equal(new[] { "Two Roads", "Golden Hour" }, src.Tracks(home[3]).Select(t => t.Name));
    }

    [Fact]
    public void KrcLyricsCarryWordsAndTranslation()
    {
        Sources src = New();
        Lyrics l = src.GetLyrics(Find(src, "月光河"));
        Assert.True(l.WordTimed);
        Assert.Equal("月光照着河", l.Lines[0].Text);
        Assert.Equal(1100, l.Lines[0].Words[1].StartMs);
        Assert.Equal("Moonlight on the river", l.Lines[0].Translation);

        // Without word timing the KRC is empty and the LRC is used.
        Lyrics plain = src.GetLyrics(Find(src, "two roads"));
        Assert.False(plain.WordTimed);
        Assert.Equal(3500, plain.Lines[1].TimeMs);
    }

    [Fact]
    public void QrLoginThroughThePhoneThenOwnLists()
    {
        Sources src = New();
        // Before login, Mine gives an empty result rather than throwing, unlike the stale session
        // at the end of this file.
        Assert.Empty(src.Mine("kg", 0));
        QrTicket t = src.QrStart("kg");
        // The ticket's Png bytes must open with the PNG file signature.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, t.Png.Take(4));
        Assert.Equal(QrState.Waiting, src.QrPoll("kg", t));
        Http.Get("https://phone/scan?key=" + t.Key, null);
        Assert.Equal(QrState.Scanned, src.QrPoll("kg", t));
        Http.Get("https://phone/confirm?key=" + t.Key, null);
        Assert.Equal(QrState.Success, src.QrPoll("kg", t));
        Assert.True(src.LoggedIn("kg"));
        Assert.StartsWith("Listener", src.Kugou.Nickname);

        var mine = src.Mine("kg", 0);
        Assert.True(mine[0].Mine);
        Assert.Equal(new[] { "月光河", "Blue Harbor" }, src.Tracks(mine[0]).Select(x => x.Name));
    }

    [Fact]
    public void PlayLinkFullForFreeSongsTrialForVip()
    {
        Sources src = SignedIn();
        SongUrl full = src.GetSongUrl(Find(src, "two roads"));
        Assert.False(full.Trial);
        Assert.StartsWith("https://webfs.kugou.com/", full.Url);

        SongUrl vip = src.GetSongUrl(Find(src, "golden hour"));
        Assert.True(vip.Trial);
        Assert.Equal(4000, vip.TrialStartMs);
        Assert.Equal(10000, vip.TrialEndMs);
    }

    [Fact]
    public void ExpiredQrKeyAndExpiredSession()
    {
        Sources src = New();
        QrTicket t = src.QrStart("kg");
        // KeyLife is static, so setting it to zero makes the ticket already issued count as
        // expired at once; the finally puts the old lifetime back so later tests keep normal keys.
        TimeSpan life = Logins.KeyLife;
        Logins.KeyLife = TimeSpan.Zero;
        try { Assert.Equal(QrState.Expired, src.QrPoll("kg", t)); }
        finally { Logins.KeyLife = life; }

        // A stored session the service no longer knows.
        string file = Path.GetTempFileName();
        // Five lines with a fresh random value first; the server knows none of it, yet LoggedIn
        // still reports true from the file alone.
        File.WriteAllLines(file, new[] { Guid.NewGuid().ToString("N"), "10009999", "stale", "old", "" });
        Sources stale = New(file);
        Assert.True(stale.LoggedIn("kg"));
        // A free song's play link still comes back full with the stale session; Expired then
        // reports true, and Mine throws with the expected text in its message.
        Assert.False(stale.GetSongUrl(Find(stale, "two roads")).Trial);
        Assert.True(stale.Expired("kg"));
        Exception e = Assert.Throws<Exception>(() => stale.Mine("kg", 0));
        Assert.Contains("过期", e.Message);
        File.Delete(file);
    }
}
