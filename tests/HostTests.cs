/*
 * Boots the plugin through the host's loading code in a fresh temporary folder, runs frames, and
 * checks that tapping M opens the panel on its Now playing page and a second tap closes it.
 */
using System;
using System.IO;
using Xunit;

// The plugin started by the host's own loading code, in the host's scene.
public class HostTests : IDisposable
{
    public HostTests() { UnityEngine.Engine.Reset(); }
    public void Dispose() { UnityEngine.Engine.Reset(); }

    [Fact]
    public void PanelKeyOpensAndClosesThePanel()
    {
        Assert.Single(Host.Game.Start(Path.Combine(Path.GetTempPath(), "im-host-" + Guid.NewGuid().ToString("N"))));
        Host.Game.Run(0.3f);
        Assert.Equal("page: -", Host.Commands.ScreenText()[0]);
        Host.Commands.Do("tap M");
        Host.Game.Run(0.5f);
        Assert.Equal("page: Now playing", Host.Commands.ScreenText()[0]);
        Host.Commands.Do("tap M");
        Host.Game.Run(0.5f);
        Assert.Equal("page: -", Host.Commands.ScreenText()[0]);
    }
}
