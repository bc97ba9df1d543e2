/*
 * Starts the host game in a fresh temp folder, opens the player panel with M and works it through
 * the host's commands (tap, click, rclick, type, drag, hold, wait), checking what the screen text
 * shows. Until steps the game by wall-clock time and throws a TimeoutException carrying the
 * current screen text when a condition does not hold in time, and See is Until on a piece of text.
 * QR logins are finished by reading the code the panel draws with ZXing and confirming the key it
 * holds. The tests cover search and its source chips, Discover and the user's lists, logging in
 * and out, the footer controls, the queue, the page keys, the song wheel, mistakes in search, and
 * an expired saved login.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ImmersiveMusic.Core;
using ImmersiveMusic.Peak;
using ImmersiveMusic.UnityLayer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

// The player panel's jobs from the host's start: the plugin loaded by the host's own code, worked
// by the host's keys and clicks against the services stand-in; the stand-in phone reads the QR code
// the panel shows.
[Collection("services")]
public class PanelTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "im-panel-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The plugin points MusicPlayer.T at its own texts, so the value from before is kept here and
    /// put back in Dispose.
    /// </summary>
    readonly Func<string, string, string> texts = MusicPlayer.T;
    Plugin p;

    public PanelTests(ServicesFixture f) { }

    // The host's start, the panel opened by its key.
    void Start()
    {
        UnityEngine.Engine.Reset();
        Host.Game.Start(folder);
        p = Plugin.Instance;
        Host.Game.Run(0.3f);
        Do("tap M");
    }

    public void Dispose()
    {
        UnityEngine.Engine.Reset();
        MusicPlayer.T = texts;
        // An IOException is ignored, so a file still held open leaves the folder behind instead of
        // failing the test.
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    static void Do(params string[] lines) { foreach (var l in lines) Host.Commands.Do(l); }
    static string Screen() { return string.Join("\n", Host.Commands.ScreenText()); }
    /// <summary>
    /// Gives -1 when the text is absent and its offset otherwise. Tests compare offsets to check
    /// the order on screen, as with the liked list.
    /// </summary>
    static int At(string text) { return Screen().IndexOf(text, StringComparison.Ordinal); }

    static void Until(Func<bool> done, float seconds = 15f)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // The deadline is in wall-clock time, not game time, and every pass runs exactly one game
        // step.
        while (!done()) { if (DateTime.UtcNow > end) throw new TimeoutException(Screen()); Host.Game.Step(); }
    }

    static void See(string text) { Until(() => At(text) >= 0); }

    /// <summary>
    /// The 20 s allows for loading the song before Playing is reached.
    /// </summary>
    void Playing(string name) { Until(() => p.Player.State == PlayState.Playing && p.Player.Current.Name == name, 20f); }

    // A fresh start, then a song of the Discover page's Quiet Evening list played from its row.
    void PlayFromDiscover(string song)
    {
        Start();
        Do("tap 3");
        See("Quiet Evening");
        Do("click Quiet Evening");
        See(song);
        Do("click " + song);
        Playing(song);
    }

    List<string> Queue() { return p.Player.Queue.Select(t => t.Name).ToList(); }

    // The phone: reads the code on screen (textures run bottom up) and confirms the key it holds.
    void Phone()
    {
        Until(() => p.Panel.QrShown is Texture2D);
        var tex = (Texture2D)p.Panel.QrShown;
        int w = tex.width, h = tex.height;
        var px = tex.GetPixels32();
        var gray = new byte[w * h];
        // Texture row 0 is the bottom, so output row y reads texture row h - 1 - y; the green
        // channel stands in for brightness.
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) gray[y * w + x] = px[(h - 1 - y) * w + x].g;
        var code = new QRCodeReader().decode(new BinaryBitmap(new HybridBinarizer(
            new RGBLuminanceSource(gray, w, h, RGBLuminanceSource.BitmapFormat.Gray8))), new Dictionary<DecodeHintType, object> { { DecodeHintType.PURE_BARCODE, true } });
        // Takes the hex key after codekey=, qrcode= or k=, whichever form the code's text uses;
        // with no match, Groups[1] is empty.
        Http.Get("https://phone/confirm?key=" + Regex.Match(code.Text, "(?:codekey|qrcode|k)=([0-9a-f]+)").Groups[1].Value, null);
        // Done once the panel has closed its login view.
        Until(() => !p.Panel.LoginShowing);
    }

    static Button RowOf(string title)
    {
        // Finds the first active text that starts with the title and sits inside a Button named
        // Row; First throws when there is none.
        return UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .First(t => t.isActiveAndEnabled && t.text.StartsWith(title, StringComparison.Ordinal) && t.GetComponentInParent<Button>()?.name == "Row")
            .GetComponentInParent<Button>();
    }

    [Fact]
    public void SearchAllSourcesWithBadgesThenOneSourceByItsChipAndPlayARow()
    {
        Start();
        Do("tap 1", "click Song or artist", "type Golden", "tap enter");
        // A search of all sources marks each result with a badge; QQ shows a login badge because
        // it is not signed in.
        See("NetEase·preview");
        Assert.Contains("QQ·login", Screen());
        Do("click KuGou");
        // The KuGou chip limits the results to that source, which is done once no preview badge is
        // left.
        Until(() => At("Golden Hour") >= 0 && At("·preview") < 0);
        Do("click Golden Hour");
        Playing("Golden Hour");
        Assert.Equal("kg", p.Player.Current.Source);
    }

    [Fact]
    public void DiscoverOpensAListPlaysItAndGoesBackAndMyPlaylistsStartWithTheLikedList()
    {
        Start();
        Do("tap 3");
        See("Quiet Evening");
        Do("click Quiet Evening");
        See("Paper Boats");
        Do("click Paper Boats");
        Playing("Paper Boats");
        Do("click ‹ Back");
        // Back returns from the opened list to the Discover page, where another list, Road Songs,
        // shows.
        See("Road Songs");
        Do("tap 2");
        See("to see your playlists");
        Do("click Log in to NetEase");
        Phone();
        See("Liked songs");
        // The liked list's offset falls between 0 and Quiet Evening's, so it is listed first.
        Assert.InRange(At("Liked songs"), 0, At("Quiet Evening"));
        // Another account takes the session: the account refresh shows that account's own lists.
        long was = p.Me.UserId;
        // A second login goes straight through Sources, outside the panel, and replaces the
        // session.
        var t = p.Sources.QrStart("");
        Http.Get("https://phone/confirm?key=" + t.Key, null);
        Assert.Equal(QrState.Success, p.Sources.QrPoll("", t));
        p.RefreshAccount();
        // After RefreshAccount the panel's account changes to the new user, whose liked list holds
        // Golden Hour.
        Until(() => p.Me.UserId != was);
        See("Liked songs");
        Do("click Liked songs");
        See("Golden Hour");
    }

    [Fact]
    public void LogInFromTheWelcomeCardTheAccountBoxAndTheSheetThenLogOut()
    {
        Start();
        See("Log in to a music service first?");
        Do("click Log in");                                     // NetEase's card
        Phone();
        Until(() => p.Me != null);
        See(p.Me.Nickname);
        See("Pick a playlist in Discover");                     // the Now page drops its welcome
        Do("tap 4", "click " + p.Me.Nickname, "click Log in");           // the account menu: QQ Music's row
        // The account menu opens the login sheet on QQ, and the KuGou tab switches it.
        Assert.Equal("qq", p.Panel.LoginSource);
        Do("click KuGou");                                      // the sheet's tab
        Assert.Equal("kg", p.Panel.LoginSource);
        Phone();
        // The phone confirmed the KuGou ticket, so only KuGou is signed in and QQ is not.
        Assert.True(p.Sources.Kugou.LoggedIn);
        Assert.False(p.Sources.Qq.LoggedIn);
        // Logging out takes a second click to confirm.
        Do("click " + p.Me.Nickname, "click Log out", "click Sure?");
        See("Logged out of NetEase");
        Assert.False(p.Sources.Netease.LoggedIn);
    }

    [Fact]
    public void FooterPlaysPausesSkipsSeeksMutesAndSetsThePlayMode()
    {
        PlayFromDiscover("月光河");
        Do("tap 5", "tap Space");
        Assert.Equal(PlayState.Paused, p.Player.State);
        Do("click play");
        Assert.Equal(PlayState.Playing, p.Player.State);
        Do("click next");
        Playing("Paper Boats");
        Do("click prev");
        Playing("月光河");
        Do("wait 0.3", "drag From NetEase 0.75");
        // Dragging the bar to three quarters of the song's length must land the position inside
        // 9000 to 12000 ms.
        Assert.InRange(p.Player.PositionMs, 9000, 12000);
        Do("click vol");
        // The vol button mutes to 0, and the mute button brings the volume back to 0.7.
        Assert.Equal(0f, Plugin.Volume.Value);
        Do("click mute");
        Assert.Equal(0.7f, Plugin.Volume.Value);
        Do("drag 70% 0.25");
        // Dragging the volume bar sets the value, compared to two decimal places.
        Assert.Equal(0.25f, Plugin.Volume.Value, 2);
        Do("click 外观", "click Repeat one");
        // Repeat one, picked on the 外观 tab, is written to the Repeat setting.
        Assert.Equal(RepeatMode.One, Plugin.Repeat.Value);
    }

    [Fact]
    public void QueuePlaysNextRemovesReordersAndClearsWithUndo()
    {
        Start();
        Do("tap 3");
        See("Top Songs");
        Do("click Top Songs");
        See("Two Roads");
        Do("click Two Roads");
        Playing("Two Roads");
        Do("tap 4", "rclick Paper Boats", "click Play next");
        // Play next puts Paper Boats right after the playing Two Roads, so the queue reads Golden
        // Hour, Two Roads, Paper Boats, 月光河.
        Assert.Equal(new[] { "Golden Hour", "Two Roads", "Paper Boats", "月光河" }, Queue());
        Do("rclick 月光河", "click Remove from queue");
        // After the removal the queue is Golden Hour, Two Roads, Paper Boats; dropping Golden Hour
        // on Paper Boats lands it just before that row.
        Do("drag Golden Hour onto Paper Boats");
        Assert.Equal(new[] { "Two Roads", "Golden Hour", "Paper Boats" }, Queue());
        // The playing row wears its own tint; every row lights up under the pointer.
        Button now = RowOf("Two Roads"), other = RowOf("Paper Boats");
        // Alpha is compared to check the tints: the playing row has a tint at rest and brightens
        // under the pointer, and other rows brighten under the pointer and further when pressed.
        Assert.True(now.colors.normalColor.a > 0f && now.colors.highlightedColor.a > now.colors.normalColor.a);
        Assert.True(other.colors.highlightedColor.a > other.colors.normalColor.a && other.colors.pressedColor.a > other.colors.highlightedColor.a);
        Do("click Clear");
        // Clear keeps only the playing track, and Undo brings back the rest in the same order.
        Assert.Equal(new[] { "Two Roads" }, Queue());
        Do("click Undo");
        Assert.Equal(new[] { "Two Roads", "Golden Hour", "Paper Boats" }, Queue());
        // A song that names no artist opens its menu too.
        p.Player.RestoreQueue(new List<Track> { new Track { Name = "Untitled", Artists = "" } }, 0);
        See("Untitled");
        Do("rclick Untitled");
        See("Add to the end");
    }

    [Fact]
    public void NumberKeysOpenTheFivePagesAndSettingsComesLastWithoutOne()
    {
        Start();
        var pages = new[] { "Search", "Playlists", "Discover", "Queue", "Now playing" };
        for (int i = 0; i < 5; i++)
        {
            Do("tap " + (i + 1));
            Assert.Equal("page: " + pages[i], Host.Commands.ScreenText()[0]);
        }
        // Keeps the screen lines that start with 445 or 528 and takes the text after each one's
        // last double space, giving the sidebar's key digits and labels in order.
        var side = Host.Commands.ScreenText().Where(l => Regex.IsMatch(l, @"^  (445|522),")).Select(l => l.Substring(l.LastIndexOf("  ") + 2)).ToList();
        Assert.Equal(new[] { "1", "Search", "2", "Playlists", "3", "Discover", "4", "Queue", "5", "Now playing", "Settings" }, side);
        Do("click Settings");
        Assert.Equal("page: Settings", Host.Commands.ScreenText()[0]);
    }

    [Fact]
    public void TheNowPageKeepsOneSetOfHeaderPillsAcrossSongs()
    {
        PlayFromDiscover("月光河");
        Do("tap 5");
        Do("click next");
        Playing("Paper Boats");
        Host.Game.Run(0.5f);
        // After a song change and 0.5 s, exactly one "In game" pill line is on screen.
        Assert.Single(Host.Commands.ScreenText(), l => l.EndsWith("  In game"));
    }

    [Fact]
    public void TheSongWheelsSixChoices()
    {
        PlayFromDiscover("月光河");
        // The mute is set before the panel closes, so the first wheel Mute has no remembered
        // volume.
        Do("click vol", "tap M");
        // The 0.4 s wait while M is held lets the wheel open before a choice is clicked and M
        // released.
        Action<string> wheel = what => Do("hold M", "wait 0.4", "click " + what, "release M");
        wheel("Mute");                                          // nothing remembered: back at 0.7
        Assert.Equal(0.7f, Plugin.Volume.Value);
        wheel("Mute");
        Assert.Equal(0f, Plugin.Volume.Value);
        wheel("Pause / play");
        Assert.Equal(PlayState.Paused, p.Player.State);
        wheel("Next");
        Playing("Paper Boats");
        wheel("Previous");
        Playing("月光河");
        wheel("Lyrics");
        Assert.False(Plugin.ShowLyrics.Value);
        wheel("Open panel");
        Assert.True(p.Panel.Open);
    }

    [Fact]
    public void MistakesOnTheWayAreCaughtAndASongThatNeedsALoginPlaysAfterIt()
    {
        Start();
        Do("tap 1", "click Song or artist", "tap enter");
        // An empty search shows a hint instead of results.
        Assert.Contains("Search for a song to start", Screen());
        Do("click Song or artist", "type zzzqqxx", "tap enter");
        See("Nothing found");
        Do("click zzzqqxx");
        // Seven Backspaces erase the seven letters of zzzqqxx.
        for (int i = 0; i < 7; i++) Do("tap Backspace");
        Do("type Golden", "tap enter", "wait 2", "click Golden Hour");
        // Golden Hour, played without a NetEase login, gives the preview-only message.
        See("Preview only: log in to NetEase for the full song");
        // Six Backspaces erase the six letters of Golden before Night is typed.
        Do("click Golden", "tap Backspace", "tap Backspace", "tap Backspace", "tap Backspace", "tap Backspace", "tap Backspace", "type Night", "tap enter");
        See("Night Train");
        Do("click Night Train");
        See("This song is only on QQ Music; log in to play it");
        Do("click Log in");
        // The message's Log in opens the login sheet on QQ, the song's only source.
        Assert.Equal("qq", p.Panel.LoginSource);
        Phone();
        // After the phone confirms, the song that was waiting for the login plays.
        Playing("Night Train");
    }

    [Fact]
    public void AStoredLoginTheServiceNoLongerTakesShowsExpiredAndScansAgain()
    {
        // A saved login written where the plugin reads it under this folder, before Start, holding
        // a session the service refuses.
        Directory.CreateDirectory(Path.Combine(folder, "LocalAppData", "ImmersiveMusic"));
        File.WriteAllText(Path.Combine(folder, "LocalAppData", "ImmersiveMusic", "account.txt"), "MUSIC_U=gone\n");
        Start();
        See("NetEase login expired — scan again");
        Do("tap 3");
        See("login expired — click to scan again");
        // The coloured expired label is matched with its rich-text tags, as the screen text shows
        // it.
        Do("tap 4", "click <color=#FF9A3C>expired</color>");
        See("login expired");
        Do("click Scan again");
        Phone();
        Until(() => p.Me != null);
        See(p.Me.Nickname);
    }
}
