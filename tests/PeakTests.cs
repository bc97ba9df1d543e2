using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ImmersiveMusic.Core;
using ImmersiveMusic.Peak;
using ImmersiveMusic.UnityLayer;
using UnityEngine;
using Xunit;

// The Peak folder through Plugin as BepInEx loads it on the stand-ins (PeakScene).
[Collection("services")]
public class PeakTests : IDisposable
{
    readonly string folder = PeakScene.NewFolder();

    public PeakTests(ServicesFixture f) { }

    public void Dispose() { UnityEngine.Engine.Reset(); }

    string Cfg { get { return File.ReadAllText(Path.Combine(folder, "config", Plugin.Guid + ".cfg")); } }

    [Fact]
    public void SettingsAreBoundIntoTheFileAndReadBackOnTheNextStart()
    {
        var p = PeakScene.Start(folder);
        Assert.Contains("[3. 声音 / Audio]", Cfg);
        Assert.Contains("音量 / Volume = 0.8", Cfg);
        Plugin.Volume.Value = 0.5f;
        Plugin.CardStyle.Value = CardLook.Vinyl;
        UnityEngine.Engine.RunFrames(3);

        p = PeakScene.Start(folder);
        Assert.Equal(0.5f, Plugin.Volume.Value);
        Assert.Equal(0.5f, p.Player.Volume);
        Assert.Equal(CardLook.Vinyl, Plugin.CardStyle.Value);
    }

    [Fact]
    public void AChangedSettingReappliesAndTheSameValueDoesNot()
    {
        var p = PeakScene.Start(folder);
        int v = p.Director.Style.Version;
        Plugin.ShowLyrics.Value = false;
        Assert.False(p.Director.Show);
        Assert.Equal(v + 1, p.Director.Style.Version);
        Plugin.ShowLyrics.Value = false;
        Assert.Equal(v + 1, p.Director.Style.Version);
        // Picking the style already active applies directly; another one through the change.
        p.SelectStyle("@default");
        Assert.Equal(v + 2, p.Director.Style.Version);
        p.SelectStyle("@neon");
        Assert.Equal(v + 3, p.Director.Style.Version);
        Assert.Equal("@neon", Plugin.ActiveStyle.Value);
    }

    [Fact]
    public void OldLookSettingsBecomeAStyleOnce()
    {
        Directory.CreateDirectory(Path.Combine(folder, "config"));
        File.WriteAllText(Path.Combine(folder, "config", Plugin.Guid + ".cfg"),
            "[2. 歌词 / Lyrics]\n立体字 / 3D Letters = false\n发光 / Glow = true\n显示翻译 / Translation = false\n\n" +
            "[6. 歌词样式 / Lyric Style]\n描边 / Outline = High\n粗体 / Bold = true\n");
        var p = PeakScene.Start(folder);
        var mine = Assert.Single(p.Styles.User);
        Assert.Equal("My old look", mine.Name);
        Assert.Equal("My old look", Plugin.ActiveStyle.Value);
        Assert.Equal(0, mine.Depth);
        Assert.Equal(0.25f, mine.Outline);
        Assert.True(mine.Bold);
        Assert.True(p.Director.Style.Bold);
        Assert.False(Plugin.Translation.Value);          // a key still bound keeps its value
        Assert.DoesNotContain("立体字", Cfg);
        Assert.Contains("样式存档版本 / Style Schema = 2", Cfg);

        p = PeakScene.Start(folder);
        Assert.Single(p.Styles.User);
    }

    static void Tap(KeyCode k)
    {
        Input.SetKey(k, true);
        UnityEngine.Engine.Frame();
        Input.SetKey(k, false);
        UnityEngine.Engine.RunFrames(2);
    }

    [Fact]
    public void TheOpenPanelShowsTheCursorAndBlocksGameInput()
    {
        var p = PeakScene.Start(folder);
        PeakScene.LogIn(p);
        UnityEngine.Engine.RunFrames(2);
        Assert.False(GUIManager.instance.windowBlockingInput);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

        Tap(KeyCode.M);
        Assert.True(p.Panel.Open);
        Assert.True(GUIManager.instance.windowBlockingInput);
        Assert.True(Cursor.visible);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);

        Tap(KeyCode.M);
        Assert.False(p.Panel.Open);
        Assert.False(GUIManager.instance.windowBlockingInput);
        Assert.False(Cursor.visible);
    }
}
