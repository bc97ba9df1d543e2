/*
 * Exercises the game host in two ways: as a separate dotnet process started with the self-test
 * argument, reading its tagged output until the summary line, and in-process through Host.Game and
 * Host.Commands while the Probe hooks collect events, status and log lines. The fields capture the
 * global hooks MusicPlayer.T and Debug.Sink when the test is built so Dispose can put them back.
 * Dispose also resets the engine, clears the Probe hooks and deletes the test's folder. The
 * "services" collection gives both tests the one shared server fixture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ImmersiveMusic.Core;
using ImmersiveMusic.Peak;
using ImmersiveMusic.UnityLayer;
using Xunit;

// The host's part: the self-test run by the game's argument, and the Probe hooks (status, events, notice).
[Collection("services")]
public class ProbeTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh folder, which Dispose deletes recursively.
    /// </summary>
    readonly string folder = PeakScene.NewFolder();
    readonly Func<string, string, string> texts = MusicPlayer.T;
    readonly Action<string> log = UnityEngine.Debug.Sink;

    /// <summary>
    /// The engine is reset first so state left by an earlier test can't leak in; the fixture
    /// argument only makes xUnit supply the shared server.
    /// </summary>
    public ProbeTests(ServicesFixture f) { UnityEngine.Engine.Reset(); }

    public void Dispose()
    {
        UnityEngine.Engine.Reset();
        MusicPlayer.T = texts;
        UnityEngine.Debug.Sink = log;
        Probe.Sink = null;
        Probe.Notice = Probe.NoticeUrl = null;
        Directory.Delete(folder, true);
    }

    [Fact]
    public void SelfTestArgumentWalksThePluginToAPassingSummary()
    {
        // Both streams are redirected so the test can script the host through stdin and read its
        // log from stdout.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), folder, SelfTest.Argument }) psi.ArgumentList.Add(a);
        using var host = Process.Start(psi);
        // The embedded newline sends two commands in one write: wait, then quit.
        host.StandardInput.WriteLine("wait 120\nquit");
        var seen = new List<string>();
        string l;
        while ((l = host.StandardOutput.ReadLine()) != null && !l.StartsWith("[IM-TEST] summary")) if (l.StartsWith("[IM-TEST]")) seen.Add(l);
        // The host may still be running its wait, so it is killed rather than awaited.
        host.Kill();
        // On failure the message shows the summary line and every tagged line seen before it.
        Assert.True(l != null && l.EndsWith(" 0 failed"), l + "\n" + string.Join("\n", seen));
    }

    [Fact]
    public void ProbeGivesStatusAndEventsAndTheNoticeOpensItsUrl()
    {
        var events = new List<string>();
        var lines = new List<string>();
        Probe.Sink = (name, data) => events.Add(name);
        UnityEngine.Debug.Sink = lines.Add;
        Host.Game.Start(folder);
        Host.Game.Run(0.3f);
        // After 0.3 s of game time nothing is playing yet.
        Assert.Equal(false, Probe.StatusNow()["playing"]);
        Probe.NoticeUrl = "https://example.org/get";
        Probe.Notice = "A new version";
        // Taps M, clicks the notice's Download button, types Paper after Slash and enter, then
        // clicks the Paper Boats row twice.
        foreach (var c in new[] { "tap M", "wait 1", "click Download", "tap Slash", "type Paper", "tap enter", "wait 3", "click Paper Boats", "click Paper Boats" })
            Host.Commands.Do(c);
        // Until polls for up to 20 s, because playback starts only after the search answer
        // arrives.
        Assert.True(PeakScene.Until(() => Probe.StatusNow()["playing"] is true, 20f));
        Assert.Equal("netease", Probe.StatusNow()["src"]);
        // Lyrics events are filtered out before the exact sequence is compared and are only
        // checked for presence.
        Assert.Equal(new[] { "panel", "play" }, events.FindAll(e => e != "lyrics"));
        Assert.Contains("lyrics", events);
        Assert.Contains("OpenURL https://example.org/get", lines);
        // Without its argument the self-test must print no tagged lines.
        Assert.DoesNotContain(lines, s => s.StartsWith("[IM-TEST]"));
    }
}
