/*
 * Runs code on the engine's frame loop to check two UnityLayer pieces: Jobs, which runs work on
 * another thread and returns results on the test's own thread, and LyricPlacer, which picks a spot
 * for a lyric line inside the camera's view. Each test starts and ends with Engine.Reset, so no
 * scene objects carry over between tests. The assembly attribute turns off parallel test runs for
 * the whole test assembly. World gives the placer a camera and the rectangles to avoid, and the
 * second test adds one between two Solve calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ImmersiveMusic.UnityLayer;
using UnityEngine;
using Xunit;

// The engine stand-in is one process-wide scene, so tests that run frames don't run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class EngineTests : IDisposable
{
    public EngineTests() { UnityEngine.Engine.Reset(); }
    public void Dispose() { UnityEngine.Engine.Reset(); }

    [Fact]
    public void JobsRunWorkOffTheMainThreadAndDeliverOnIt()
    {
        int main = Thread.CurrentThread.ManagedThreadId, worker = 0, doneOn = 0;
        Exception failed = null;
        Jobs.Ensure(new GameObject("host"));
        Jobs.Run(() => Thread.CurrentThread.ManagedThreadId, id => { worker = id; doneOn = Thread.CurrentThread.ManagedThreadId; });
        Jobs.Run<int>(() => throw new InvalidOperationException("boom"), _ => { }, e => failed = e);
        // RunUntil pumps frames until both callbacks have set their variables, and fails the test
        // after five seconds.
        Assert.True(UnityEngine.Engine.RunUntil(() => doneOn != 0 && failed != null, 5f));
        Assert.NotEqual(main, worker);
        Assert.Equal(main, doneOn);
        Assert.Equal("boom", failed.Message);
    }

    sealed class World : ILyricWorld
    {
        public Camera Camera { get; set; }
        public int ObstacleMask => ~0;
        public bool Climbing => false;
        public readonly List<Rect> Hud = new List<Rect>();
        /// <summary>
        /// Only Hud goes into the hud output and people stays empty, so tests steer avoidance
        /// through Hud alone.
        /// </summary>
        public void CollectAvoid(List<Rect> hud, List<Rect> people) => hud.AddRange(Hud);
        public void CollectBodies(List<LyricText.Capsule> bodies) { }
    }

    [Fact]
    public void PlacerPutsTheLineInViewClearOfTheRectanglesItIsGiven()
    {
        var world = new World { Camera = new GameObject("cam").AddComponent<Camera>() };
        var placer = new LyricPlacer(world, new PlacerSettings());
        var size = new Vector2(20f, 1.2f);
        var first = placer.Solve(size, 1.2f);
        Assert.True(first.Valid);
        Assert.True(first.Viewport.xMin >= 0f && first.Viewport.xMax <= 1f && first.Viewport.yMin >= 0f && first.Viewport.yMax <= 1f);
        Assert.True(world.Camera.WorldToViewportPoint(first.Position).z > 0f);

        // A HUD piece over that spot moves the line off it.
        var hud = new Rect(first.Viewport.x - 0.05f, first.Viewport.y - 0.05f, first.Viewport.width + 0.1f, first.Viewport.height + 0.1f);
        world.Hud.Add(hud);
        var second = placer.Solve(size, 1.2f);
        Assert.True(second.Valid);
        Assert.Equal(0f, LyricPlacer.Fraction(second.Viewport, hud));
    }
}
