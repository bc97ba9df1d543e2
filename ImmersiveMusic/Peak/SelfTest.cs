using System;
using System.Collections;
using System.Collections.Generic;
using ImmersiveMusic.Core;
using ImmersiveMusic.UnityLayer;
using UnityEngine;

namespace ImmersiveMusic.Peak
{
    /// <summary>
    /// A walk through the plugin's own jobs for test runs: started with the game's command-line
    /// argument --im-selftest, it opens the panel, each source's home page, a list, plays a row, opens a
    /// menu, closes the panel, opens the wheel, shows the card demo, climbs, and walks a body
    /// through the lyrics. Each
    /// step's result and the counters go out through Plugin.TestLog, then a summary line. A
    /// normal start does nothing.
    /// </summary>
    internal static class SelfTest
    {
        internal const string Argument = "--im-selftest";

        private static int passed, failed;

        internal static void MaybeStart(Plugin p)
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), Argument) < 0) return;
            Plugin.TestLog("self-test starts");
            p.StartCoroutine(Run(p));
        }

        private static void Step(string name, bool ok, string info)
        {
            if (ok) passed++; else failed++;
            Plugin.TestLog((ok ? "PASS " : "FAIL ") + name + (string.IsNullOrEmpty(info) ? "" : ": " + info));
        }

        /// <summary>Runs a step's action; an exception fails the step instead of ending the walk.</summary>
        private static bool Do(string name, Action a)
        {
            try { a(); return true; }
            catch (Exception e) { Step(name, false, e.GetType().Name + " " + e.Message); return false; }
        }

        private static IEnumerator Until(Func<bool> done, float seconds)
        {
            var end = Time.realtimeSinceStartup + seconds;
            while (!done() && Time.realtimeSinceStartup < end) yield return null;
        }

        private static IEnumerator Run(Plugin p)
        {
            passed = failed = 0;
            var panel = p.Panel;
            yield return null;

            if (Do("panel", () => { if (!panel.Open) panel.Toggle(); }))
            {
                yield return Until(() => panel.Open, 2f);
                Step("panel", panel.Open, "tab " + panel.Tab);
            }

            // Each source's home lists, NetEase last, whose list is opened next.
            foreach (var id in new[] { Track.Qq, Track.Kugou, Track.Netease })
                if (Do("home", () => { panel.SetTab(PlayerPanel.TabHome); panel.SetSource(id); }))
                {
                    yield return Until(() => panel.RowCount > 0, 20f);
                    var cached = panel.HomeLoaded(id);
                    Step("home " + Sources.Name(id, false), cached != null, panel.RowCount + " rows, " + (cached == null ? 0 : cached.Count) + " lists kept; " + panel.StatusText);
                }

            var lists = panel.HomeLoaded(panel.Source);
            if (lists != null && lists.Count > 0 && Do("list", () => panel.OpenList(lists[0])))
            {
                yield return Until(() => panel.RowCount > 0 && panel.StatusText == "", 20f);
                Step("list", panel.RowCount > 0, lists[0].Name + ": " + panel.RowCount + " rows");
            }
            else Step("list", false, "no home list to open");

            if (Do("play", () => { panel.TestPick(1); panel.PlayShown(0); }))
            {
                yield return Until(() => p.Player.State == PlayState.Playing, 30f);
                Step("play", p.Player.State == PlayState.Playing, p.Player.State + " " + p.Player.Current);
            }

            yield return Until(() => p.Director.Spawned > 0, 15f);
            Step("lyrics", p.Director.Spawned > 0, "spawned " + p.Director.Spawned + ", moves " + p.Director.Moves
                + ", cross-fades " + p.Director.CrossFades + ", last at " + p.Director.LastPlacement.Position + (p.Director.LastPlacement.Surface ? " on a surface" : ""));

            if (Do("menu", () => panel.TestMenu(1)))
            {
                yield return null;
                Step("menu", Do("menu", () => panel.TestMenu(-1)), "");
            }

            // The wheel and the card show only with the panel closed.
            if (Do("close", () => { if (panel.Open) panel.Toggle(); }))
            {
                yield return Until(() => !panel.Open, 2f);
                Step("close", !panel.Open, "");
            }

            if (Do("wheel", () => panel.ShowWheel()))
            {
                yield return null;
                bool shown = panel.WheelOpen;
                panel.TestWheelCancel();
                Step("wheel", shown && !panel.WheelOpen, "");
            }

            if (Do("card", () => panel.CardDemo = new Track { Name = "Self-test", Artists = Plugin.Name, DurationMs = 269000 }))
            {
                yield return Until(() => PeakWorld.NowPlayingCard != null && PeakWorld.NowPlayingCard.gameObject.activeInHierarchy, 3f);
                Step("card", PeakWorld.NowPlayingCard != null && PeakWorld.NowPlayingCard.gameObject.activeInHierarchy, "");
                panel.CardDemo = null;
            }

            p.World.ClimbingOverride = true;
            yield return null;
            var hud = new List<Rect>();
            Do("climbing", () => p.World.CollectAvoid(hud, new List<Rect>()));
            Step("climbing", hud.Contains(new Rect(0f, 0f, 0.3f, 0.36f)), hud.Count + " areas to avoid");
            p.World.ClimbingOverride = null;

            yield return Walk(p);

            Plugin.TestLog("counters: scans " + p.World.Scans + " (" + p.World.ScanMs.ToString("0.0") + " ms), screen UI " + p.World.ScreenUiCount
                + ", ducked " + p.Host.GetComponent<Ducker>().Ducked
                + ", font " + Plugin.FontReport);
            Plugin.TestLog("summary: " + passed + " passed, " + failed + " failed");
        }

        /// <summary>A shown lyric line, a floating one if there is one.</summary>
        private static LyricText Shown()
        {
            LyricText line = null;
            foreach (var t in UnityEngine.Object.FindObjectsByType<LyricText>(FindObjectsSortMode.None))
                if (t != null && t.isActiveAndEnabled && (line == null || line.Solid)) line = t;
            return line;
        }

        /// <summary>
        /// A body walks through the line being sung, which scatters like smoke; a line on a surface
        /// stays solid. A floating line is waited for a while.
        /// </summary>
        private static IEnumerator Walk(Plugin p)
        {
            LyricText line = null;
            yield return Until(() => (line = Shown()) != null && !line.Solid, 8f);
            if (line == null) { Step("walk", false, "no lyric line to walk through"); yield break; }
            bool solid = line.Solid;
            var at = line.transform.position;
            var across = line.transform.right;
            float most = 0f;
            for (float s = -2f; s <= 2f; s += 0.1f)
            {
                var c = at + across * s;
                PeakWorld.TestBodies.Clear();
                PeakWorld.TestBodies.Add(new LyricText.Capsule { A = c - Vector3.up * 0.9f, B = c + Vector3.up * 0.9f, R = 0.4f });
                yield return null;
                if (line == null) break;
                most = Mathf.Max(most, line.Scatter);
            }
            PeakWorld.TestBodies.Clear();
            Step("walk", !Plugin.Smoke.Value || solid || most > 0f, "scatter up to " + most.ToString("0.00") + (solid ? ", on a surface" : ""));
        }
    }
}
