using System;
using System.IO;
using System.Linq;
using ImmersiveMusic.Core;
using Xunit;

// KugouClient against the services stand-in, as the plugin calls it. Sources.2.cs is not in the
// build yet (it needs NeteaseClient and QqClient), so the client is driven directly.
[Collection("services")]
public class KugouTests
{
    public KugouTests(ServicesFixture f) { }

    static Track Find(KugouClient kg, string q) { return kg.Search(q).Single(); }

    static KugouClient SignedIn()
    {
        KugouClient kg = new KugouClient(null);
        QrTicket t = kg.QrStart();
        Http.Get("https://phone/confirm?key=" + t.Key, null);
        Assert.Equal(QrState.Success, kg.QrPoll(t));
        return kg;
    }

    [Fact]
    public void SearchReadsTheCatalogue()
    {
        KugouClient kg = new KugouClient(null);
        Track t = Find(kg, "two roads");
        Assert.Equal("Mia Hart / Leo Stone", t.Artists);
        Assert.Equal(32, t.Key.Length);
        Assert.Equal(12000, t.DurationMs);
        Assert.StartsWith("https://", t.CoverUrl);
        Assert.Equal("月光河", Find(kg, "周小雨").Name);
        Assert.Empty(kg.Search("nothing like this"));
    }

    [Fact]
    public void ListsAndTheirTracks()
    {
        KugouClient kg = new KugouClient(null);
        Assert.Equal(new[] { "Blue Harbor", "Two Roads" }, kg.NewSongs().Select(t => t.Name));
        Playlist chart = kg.Toplists().Single();
        Assert.Equal("top", chart.Kind);
        Assert.Equal(4, kg.PlaylistTracks(chart).Count);
        Playlist list = kg.RecommendPlaylists()[1];
        Assert.Equal(new[] { "Two Roads", "Golden Hour" }, kg.PlaylistTracks(list).Select(t => t.Name));
    }

    [Fact]
    public void KrcLyricsCarryWordsAndTranslation()
    {
        KugouClient kg = new KugouClient(null);
        Lyrics l = kg.GetLyrics(Find(kg, "月光河"));
        Assert.True(l.WordTimed);
        Assert.Equal("月光照着河", l.Lines[0].Text);
        Assert.Equal(1100, l.Lines[0].Words[1].StartMs);
        Assert.Equal("Moonlight on the river", l.Lines[0].Translation);

        // Without word timing the KRC is empty and the LRC is used.
        Lyrics plain = kg.GetLyrics(Find(kg, "two roads"));
        Assert.False(plain.WordTimed);
        Assert.Equal(3500, plain.Lines[1].TimeMs);
    }

    [Fact]
    public void QrLoginThroughThePhoneThenOwnLists()
    {
        KugouClient kg = new KugouClient(null);
        QrTicket t = kg.QrStart();
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, t.Png.Take(4));
        Assert.Equal(QrState.Waiting, kg.QrPoll(t));
        Http.Get("https://phone/scan?key=" + t.Key, null);
        Assert.Equal(QrState.Scanned, kg.QrPoll(t));
        Http.Get("https://phone/confirm?key=" + t.Key, null);
        Assert.Equal(QrState.Success, kg.QrPoll(t));
        Assert.True(kg.LoggedIn);
        Assert.StartsWith("Listener", kg.Nickname);

        var mine = kg.UserPlaylists();
        Assert.True(mine[0].Mine);
        Assert.Equal(new[] { "月光河", "Blue Harbor" }, kg.PlaylistTracks(mine[0]).Select(x => x.Name));
    }

    [Fact]
    public void PlayLinkFullForFreeSongsTrialForVip()
    {
        KugouClient kg = SignedIn();
        SongUrl full = kg.GetSongUrl(Find(kg, "two roads"));
        Assert.False(full.Trial);
        Assert.StartsWith("https://webfs.kugou.com/", full.Url);

        SongUrl vip = kg.GetSongUrl(Find(kg, "golden hour"));
        Assert.True(vip.Trial);
        Assert.Equal(4000, vip.TrialStartMs);
        Assert.Equal(10000, vip.TrialEndMs);
    }

    [Fact]
    public void ExpiredQrKeyAndExpiredSession()
    {
        KugouClient kg = new KugouClient(null);
        QrTicket t = kg.QrStart();
        TimeSpan life = Logins.KeyLife;
        Logins.KeyLife = TimeSpan.Zero;
        try { Assert.Equal(QrState.Expired, kg.QrPoll(t)); }
        finally { Logins.KeyLife = life; }

        // A stored session the service no longer knows.
        string file = Path.GetTempFileName();
        File.WriteAllLines(file, new[] { Guid.NewGuid().ToString("N"), "10009999", "stale", "old", "" });
        KugouClient stale = new KugouClient(file);
        Assert.True(stale.LoggedIn);
        Assert.False(stale.GetSongUrl(Find(stale, "two roads")).Trial);
        Assert.True(stale.Expired);
        Exception e = Assert.Throws<Exception>(() => stale.UserPlaylists());
        Assert.Contains("过期", e.Message);
        File.Delete(file);
    }
}
