/*
 * Drives the plugin's panel and lyric scene the way a player would: text commands for taps,
 * clicks, typing, clipboard and waits, plus PeakScene helpers that run frames until a condition
 * holds. Tests either boot the whole host with StartHost or start the scene directly with
 * PeakScene.Start, each in a fresh per-test folder. Tests change static values (MusicPlayer.T,
 * LyricText.Convert, PeakWorld.TestBodies). Dispose resets the engine, puts these three back and
 * deletes the folder. The constructor's fixture ties the class to the shared services collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ImmersiveMusic.Core;
using ImmersiveMusic.Peak;
using ImmersiveMusic.UnityLayer;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The panel's looks, settings and hotkeys by the host's own hands (clicks and keys), and the
// lyrics in the world through the plugin on the test scene (PeakScene).
[Collection("services")]
public class LookTests : IDisposable
{
    readonly string folder = PeakScene.NewFolder();
    /// <summary>
    /// Captured at construction so that Dispose can restore the text lookup if a test replaces it.
    /// </summary>
    readonly Func<string, string, string> texts = MusicPlayer.T;

    public LookTests(ServicesFixture f) { }

    public void Dispose()
    {
        UnityEngine.Engine.Reset();
        MusicPlayer.T = texts;
        LyricText.Convert = s => s;
        PeakWorld.TestBodies.Clear();
        Directory.Delete(folder, true);
    }

    Plugin StartHost()
    {
        // Resets first so the host boots into an empty scene, then runs 0.3 s of frames before
        // reading Plugin.Instance.
        UnityEngine.Engine.Reset();
        Host.Game.Start(folder);
        Host.Game.Run(0.3f);
        return Plugin.Instance;
    }

    static void Do(params string[] lines) { foreach (var l in lines) Host.Commands.Do(l); }
    /// <summary>
    /// Taps Backspace wipe times to clear the field's current text, then types the new text and
    /// confirms it with Enter.
    /// </summary>
    static void Retype(int wipe, string text) { for (int i = 0; i < wipe; i++) Do("tap Backspace"); Do("type " + text, "tap enter"); }
    static string Screen() { return string.Join("\n", Host.Commands.ScreenText()); }
    static T[] All<T>() where T : UnityEngine.Object { return UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None); }

    [Fact]
    public void StylesArePickedEditedRenamedSharedDeletedAndPreviewed()
    {
        var p = StartHost();
        Do("tap M", "click Settings", "click Looks", "click Open", "wait 1.5");
        Assert.All(All<RawImage>().Where(i => i.name == "Thumb"), i => Assert.NotNull(i.texture));
        // The live preview is filmed under the map, on the preview box's own backing, out of the game's view.
        var live = All<LyricText>().Single(t => t.name == "IM live preview").transform.position;
        var stage = All<Camera>().Single(c => c.name == "IM style preview");
        Assert.Equal(1f, stage.backgroundColor.a);
        var v = stage.WorldToViewportPoint(live);
        // Inside all four viewport edges and between the near and far clip planes means the
        // preview camera really films the text; v goes into the failure message.
        Assert.True(v.x > 0 && v.x < 1 && v.y > 0 && v.y < 1 && v.z > stage.nearClipPlane && v.z < stage.farClipPlane, v.ToString());
        Assert.True(Host.Game.Camera.WorldToViewportPoint(live).y < 0f);

        Do("click Neon");
        Assert.Equal("@neon", Plugin.ActiveStyle.Value);
        Assert.Equal(LyricSkin.Neon, p.Director.Style.Skin);
        Do("click Off");                                     // Bold, on a built-in: it becomes your own copy
        var mine = Assert.Single(p.Styles.User);
        Assert.True(mine.Bold && p.Director.Style.Bold);
        Assert.Equal(mine.Name, Plugin.ActiveStyle.Value);
        Do("click Rename");
        Retype(mine.Name.Length, "Flow");                    // a preset's name: numbered
        Assert.Equal("Flow 2", Plugin.ActiveStyle.Value);

        Do("click Copy code");
        Assert.Equal(mine.ToCode(), GUIUtility.systemCopyBuffer);
        // A clipboard with no share code adds no style and shows a notice instead.
        Do("clip no code here", "hold LeftControl", "tap V", "release LeftControl");
        Assert.Single(p.Styles.User);
        Assert.Contains("No style share code on the clipboard", Screen());
        // The code follows other text, so the paste finds it inside the clipboard: the part before
        // the bar becomes the style's name and becomes active, and theme=Ice sets its theme.
        Do("clip from chat: IMStyle:夜|v=2;theme=Ice", "hold LeftControl", "tap V", "release LeftControl");
        Assert.Equal("夜", Plugin.ActiveStyle.Value);
        Assert.Equal(ColorTheme.Ice, p.CurrentStyle().Theme);
        // Delete needs a second click. After it, the active style falls back to @default, and
        // styles.txt holds only the first user style's code, so the pasted style is gone.
        Do("click Delete", "click Click again");
        Assert.Equal("@default", Plugin.ActiveStyle.Value);
        Assert.Equal(new[] { mine.ToCode() }, File.ReadAllLines(Path.Combine(folder, "BepInEx", "config", "ImmersiveMusic", "styles.txt")));
    }

    [Fact]
    public void ThemesCoverColoursCustomHexAndChineseScript()
    {
        // A tint blends from white; a hex that does not read gives the fallback.
        Assert.Equal(new Color(1f, 0.5f, 0.5f, 1f), Plugin.Tinted(new Rgb(1f, 0f, 0f), 0.5f));
        Assert.Equal("FF9900", ColorUtility.ToHtmlStringRGB(Plugin.HexColor("#F90", Color.black)));
        Assert.Equal(Color.black, Plugin.HexColor("XYZ", Color.black));

        var p = PeakScene.Start(folder);
        PeakScene.Play(p, "月光河");
        Assert.True(PeakScene.Until(() => p.Colors.FromCover, 5f));
        Assert.Equal(Plugin.ToColor(p.Colors.Gradient[0]), p.Director.Style.Gradient[0]);        // @default: from the cover
        p.SelectStyle("@gold");
        // Built-in theme colours are compared in linear space, while the cover gradient is
        // compared without it, so the two paths convert colours differently.
        Assert.Equal(Plugin.ToColor(Plugin.ThemeColors(ColorTheme.Gold).Gradient[0]).linear, p.Director.Style.Gradient[0]);
        // A custom halo hex that does not read, XYZ, leaves a plain white halo, and the Neon
        // theme's text colour still reaches the style.
        p.Styles.Add(new StyleProfile { Name = "own", Theme = ColorTheme.Neon, HaloColor = HaloColor.Custom, HaloCustom = "XYZ" });
        p.SelectStyle("own");
        Assert.Equal(Plugin.ToColor(Plugin.ThemeColors(ColorTheme.Neon).Text), p.Director.Style.Color);
        Assert.Equal(new[] { Color.white }, p.Director.Style.HaloGradient);

        // The script setting changes LyricText.Convert at once: no frames run between setting it
        // and converting.
        Plugin.Script.Value = ChineseScript.Traditional;
        Assert.Equal("風吹過夜航", LyricText.Convert("风吹过夜航"));
        Plugin.Script.Value = ChineseScript.Simplified;
        Assert.Equal("风吹过夜航", LyricText.Convert("風吹過夜航"));
    }

    [Fact]
    public void TheCornerCardEditorWritesItsSettingsAndTheCardShowsTheSong()
    {
        var p = StartHost();
        // Slash, then typing and Enter, runs a search; clicking the artist's name starts the song
        // it found.
        Do("tap M", "tap Slash", "wait 0.2", "type 月光河", "tap enter", "wait 2", "click 周小雨");
        Assert.True(PeakScene.Until(() => p.Player.State == PlayState.Playing, 10f));
        // The setting is found by typing, opened, set to Record, and Size is dragged with 1, which
        // leaves CardSize near 1.6, checked within 0.01.
        Do("click Settings", "click Find a setting", "type card", "click Open", "click Record", "drag Size 1");
        Assert.Equal(CardLook.Vinyl, Plugin.CardStyle.Value);
        Assert.Equal(CardProgress.Arm, Plugin.CardBar.Value);                 // a record's progress is its arm
        Assert.InRange(Plugin.CardSize.Value, 1.59f, 1.61f);
        Do("tap M", "wait 0.6");
        var screen = Screen();
        Assert.Contains("月光河", screen);
        Assert.Contains("周小雨", screen);
        // Closing the panel and waiting lets the corner card show the title, the artist and a
        // total time of 0:14.
        Assert.Contains(" / 0:14", screen);
        Assert.NotNull(PeakWorld.NowPlayingCard);
    }

    [Fact]
    public void SettingsSwitchLanguageFindToggleAndBindKeys()
    {
        var p = StartHost();
        // The Chinese language button switches every panel text, so the page title and section
        // names then read in Chinese until English is clicked.
        Do("tap M", "click Settings", "click 中文");
        Assert.StartsWith("page: 设置", Screen());
        Assert.Contains("通用", Screen());
        Do("click English", "click Find a setting", "type zzz");
        Assert.Contains("No setting by that name", Screen());
        // The field still holds zzz, so three Backspaces clear it before dots is typed.
        Retype(3, "dots");
        Do("click Waiting dots");
        Assert.False(Plugin.WaitingDots.Value);
        Assert.False(p.Director.Dots);
        Do("click Keys", "click Play / pause", "tap P");
        Assert.Equal(KeyCode.P, Plugin.PlayPauseKey.Value);
    }

    [Fact]
    public void HotkeysPlayPauseSkipAndHideTheLyrics()
    {
        var p = PeakScene.Start(folder);
        // The bindings are set directly on the config entries, so the taps below work without
        // opening the panel.
        Plugin.PlayPauseKey.Value = KeyCode.P; Plugin.NextKey.Value = KeyCode.N; Plugin.PrevKey.Value = KeyCode.B; Plugin.LyricsKey.Value = KeyCode.L;
        var songs = PeakScene.LogIn(p).Search("o").Take(2).ToList();
        p.Player.PlayList(songs, 0);
        Assert.True(PeakScene.Until(() => p.Player.State == PlayState.Playing, 10f));
        PeakScene.Tap(KeyCode.P);
        // Pause and resume are checked straight after the tap with no frames awaited; the track
        // skips are waited for.
        Assert.Equal(PlayState.Paused, p.Player.State);
        PeakScene.Tap(KeyCode.P);
        Assert.Equal(PlayState.Playing, p.Player.State);
        PeakScene.Tap(KeyCode.N);
        Assert.True(PeakScene.Until(() => p.Player.Current.Name == songs[1].Name, 5f));
        PeakScene.Tap(KeyCode.B);
        Assert.True(PeakScene.Until(() => p.Player.Current.Name == songs[0].Name, 5f));
        Assert.True(PeakScene.Until(() => p.Director.Spawned > 0, 5f));
        // Hiding sets Show false at once and the live lines clear within two seconds; a second tap
        // brings lines back.
        PeakScene.Tap(KeyCode.L);
        Assert.False(p.Director.Show);
        Assert.True(PeakScene.Until(() => p.Director.Lives.Count == 0, 2f));
        PeakScene.Tap(KeyCode.L);
        Assert.True(PeakScene.Until(() => p.Director.Lives.Count > 0, 4f));
    }

    [Fact]
    public void WaitingDotsFollowTheirSettingAndTheNextLineComesEarlyWithItsTranslation()
    {
        var p = PeakScene.Start(folder);
        PeakScene.Play(p, "月光河");
        Assert.True(PeakScene.Until(() => p.Player.CurrentLyrics != null, 5f));
        foreach (var l in p.Player.CurrentLyrics.Lines) { l.TimeMs += 2600; l.EndMs += 2600; }     // a 3.1 s intro
        // Index -2 is the waiting-dots line shown during the lengthened intro.
        Assert.True(PeakScene.Until(() => p.Director.Active != null && p.Director.Active.Index == -2, 3f));
        Plugin.WaitingDots.Value = false;
        // The wait is for no -2 line that is not fading, so a dots line still fading out counts as
        // gone.
        Assert.True(PeakScene.Until(() => !p.Director.Lives.Any(l => l.Index == -2 && !l.Fading), 1f));
        Assert.True(PeakScene.Until(() => p.Director.Upcoming != null, 4f));
        var next = p.Director.Upcoming;
        // Upcoming appears with index 0 while the position is still under 3100 ms, before the
        // shifted first line starts.
        Assert.True(p.Player.PositionMs < 3100 && next.Index == 0);
        int spawned = p.Director.Spawned;
        Assert.True(PeakScene.Until(() => p.Director.Active != null && p.Director.Active.Index == 0, 5f));
        Assert.Same(next, p.Director.Active);                                               // sung where it came early
        Assert.Equal(spawned, p.Director.Spawned);
        Assert.Contains(next.Text.GetComponentsInChildren<TMPro.TextMeshPro>(), t => t.text == "Moonlight on the river");
    }

    [Fact]
    public void LinesStayPutOrFollowTheViewGoAheadWhileWalkingAndSmokeWhenWalkedThrough()
    {
        var p = PeakScene.Start(folder);
        PeakScene.Play(p, "two roads");
        Assert.True(PeakScene.Until(() => p.Director.Active != null && p.Director.Active.Placed, 5f));
        var l = p.Director.Active;
        var cam = PeakScene.Cam.transform;
        var at = l.Pos;
        // A 60° turn about the vertical axis leaves a line that stays put exactly where it was;
        // with FollowView on, the same turn moves it more than one unit.
        cam.rotation = Quaternion.AngleAxis(60f, Vector3.up) * cam.rotation;
        UnityEngine.Engine.RunUntil(() => false, 0.3f);
        Assert.Equal(at, l.Pos);
        Plugin.FollowView.Value = true;
        UnityEngine.Engine.RunUntil(() => false, 0.3f);
        Assert.True(Vector3.Distance(at, l.Pos) > 1f);
        Plugin.FollowView.Value = false;

        for (float x = -2f; x <= 2f; x += 0.4f)                               // a row of bodies across the line
        {
            var c = l.Text.transform.position + l.Text.transform.right * x;
            // Each body is a capsule whose segment is 1.8 long with radius 0.4, placed every 0.4
            // from -2 to 2 along the text's right axis.
            PeakWorld.TestBodies.Add(new LyricText.Capsule { A = c - Vector3.up * 0.9f, B = c + Vector3.up * 0.9f, R = 0.4f });
        }
        Assert.True(PeakScene.Until(() => l.Text.Scatter > 0f, 1f));
        PeakWorld.TestBodies.Clear();

        p.Director.RowChance = 1f;
        var ahead = cam.forward;
        // Each frame moves the camera forward at 3 units per second of unscaled time until a
        // placement reason starts with walk, within eight seconds.
        Assert.True(PeakScene.Until(() =>
        {
            cam.position += ahead * (3f * Time.unscaledDeltaTime);
            return p.Director.LastPlacement.Why != null && p.Director.LastPlacement.Why.StartsWith("walk");
        }, 8f));
        Assert.True(p.Director.Walking);
    }
}
