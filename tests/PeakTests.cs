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
}
