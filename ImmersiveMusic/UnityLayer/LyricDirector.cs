/*
 * Each frame this component turns the music player's position into lyric lines shown in the 3D
 * scene. LateUpdate decides which line is current, or whether a row of waiting dots stands in for
 * it, then spawns a LyricText for it or promotes the preview of the next line. Every path through
 * LateUpdate ends in Tick, which fades, scales, turns and animates each live line. Place picks a
 * spot for a new line: a walking row beside the path when the camera moves through open space,
 * else the placer's solve, else a fixed spot ahead. Check re-evaluates lines about ten times a
 * second, and Relocate glides or cross-fades a line that has become too close, hidden or off
 * screen.
 */
using System.Collections.Generic;
using UnityEngine;
using ImmersiveMusic.Core;

namespace ImmersiveMusic.UnityLayer
{
    /// <summary>
    /// Every lyric GameObject is created as a child of this transform, and OnDisable destroys them
    /// all.
    /// </summary>
    public class LyricDirector : MonoBehaviour
    {
        /// <summary>
        /// Style is passed to every LyricText.Setup. Style.Smoke also turns on body collection each
        /// frame and waives the too-close check in Check.
        /// </summary>
        public LyricStyle Style = new LyricStyle();
        /// <summary>
        /// World supplies the camera, the obstacle mask and the climbing flag. While it is null,
        /// LateUpdate only fades and ticks.
        /// </summary>
        public ILyricWorld World;
        /// <summary>
        /// Place, WalkPlace and Relocate change Placer.S.LineAngle and PreferredDistance for a
        /// single solve, and Place restores them before it returns.
        /// </summary>
        public LyricPlacer Placer;

        /// <summary>Words before their moment: the next line glides in behind the current and takes its place as time runs.</summary>
        public bool Preview = true;
        /// <summary>
        /// A preview is spawned once the next line starts within this many milliseconds, but only
        /// while that start is still more than 200 ms away.
        /// </summary>
        public float PreviewLeadMs = 1500f;
        /// <summary>
        /// Scales the player's bass into LyricText.Beat and into the size pulse of the active line.
        /// At zero, bass is not read at all.
        /// </summary>
        public float PulseAmount = 1f;
        public bool Show = true;
        /// <summary>The waiting dots before the first line and through long breaks.</summary>
        public bool Dots = true;
        /// <summary>
        /// Floating lines turn toward the camera, limited by MaxFaceTurn and by a box test against
        /// obstacles in FaceTurn.
        /// </summary>
        public bool FacePlayer = true;
        /// <summary>While following the player around, lines ride in floating beside them and stay where they put them.</summary>
        public bool FollowView;
        /// <summary>
        /// Receives placement and relocation diagnostics. The default discards them.
        /// </summary>
        public System.Action<string> Log = s => { };
        /// <summary>How far a line may turn from where it was placed toward the player, in degrees.</summary>
        public float MaxFaceTurn = 35f;
        /// <summary>Outdoors, the line in its moment lives low at the side and adding lines stack beside it as words flow across.</summary>
        public bool WalkLayout = true;
        /// <summary>
        /// The minimum Openness value at which a walking row is tried.
        /// </summary>
        [HideInInspector] public float RowOpenness = 0.6f;
        /// <summary>
        /// The chance that a new band of lines uses the walking row, redrawn by UseRow.
        /// </summary>
        [HideInInspector] public float RowChance = 0.65f;
        private readonly System.Random styleRng = new System.Random();
        /// <summary>
        /// The yaw in degrees by which a row line is turned toward its side. It is redrawn between
        /// 25 and 37 for each band.
        /// </summary>
        private float rowSlant = 38f;
        /// <summary>
        /// The side of the last row line, +1 right and -1 left. The next row line defaults to the
        /// opposite side.
        /// </summary>
        private int walkSide = 1;
        /// <summary>
        /// Collects the reasons for rejected walk spots for one log message, capped at about 900
        /// characters.
        /// </summary>
        private readonly System.Text.StringBuilder rejects = new System.Text.StringBuilder();
        /// <summary>
        /// walkVel is the smoothed horizontal camera velocity in units per second, kept by
        /// TrackWalk.
        /// </summary>
        private Vector3 walkVel, lastCamPos;
        private bool haveCamPos;
        /// <summary>
        /// True only above 1.8 units per second of horizontal speed, and never while climbing.
        /// </summary>
        public bool Walking => WalkLayout && World != null && !World.Climbing && walkVel.magnitude > 1.8f;
        /// <summary>Called before each line is spawned.</summary>
        public System.Action BeforeSpawn = () => { };

        /// <summary>
        /// Holds every spawned line, fading ones included. TickLines walks it backwards, so
        /// RemoveAt does not shift entries it has not yet visited.
        /// </summary>
        public readonly List<Live> Lives = new List<Live>();
        public class Live
        {
            public LyricText Text;
            public Placement P;
            public int Index;
            /// <summary>
            /// These are Time.unscaledTime seconds, and -1 means unset. LastMove starts at -10 so
            /// that the 0.8 s hysteresis in Check never holds back a first move.
            /// </summary>
            public float Born, FadeStart = -1, LastCheck, OccludedSince = -1, OffSince = -1, LastMove = -10, GlideStart = -1;
            public Vector3 CamLocal, Pos;
            /// <summary>
            /// Phase offsets the swell. Drift is an upward shift in line heights, used by the
            /// leaving dots. DotLeftMs is the milliseconds until the awaited line. PulseW is the
            /// 0..1 focus weight. SizeBoost multiplies the distance-based scale.
            /// </summary>
            public float Phase, Drift, DotLeftMs = 9999, PulseW, SizeBoost = 1;
            public Vector3 GlideFrom, GlideTo;
            public Quaternion RotFrom, RotTo, FaceRot;
            /// <summary>
            /// WalkRow marks a spot chosen by WalkPlace. Placed stays false while Spawn defers the
            /// placement to TickLines.
            /// </summary>
            public bool WalkRow, Placed;
            public int WalkSide;
            public float Scale;
            public Evaluation Eval;
            /// <summary>
            /// The fraction of the wait that has passed, from 0 to 1.
            /// </summary>
            public float DotProgress;
            public bool Fading => FadeStart >= 0;
            /// <summary>
            /// Half the line's extent in world units, from its local size and its current scale, so
            /// it follows the scale as it changes.
            /// </summary>
            public Vector2 HalfWorld => Text.LocalSize * Scale * 0.5f;
        }

        /// <summary>
        /// The fade-out time in seconds. A fading line is destroyed once it has run.
        /// </summary>
        private const float FadeOut = 0.5f;

        /// <summary>
        /// Times LyricText.Setup into SetupMs and the placement solve into SolveMs.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
        // Tick's own, since placing a line inside it restarts the other one.
        private readonly System.Diagnostics.Stopwatch tickWatch = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Counters and timings that build up over the component's life. TickMs divided by
        /// TickFrames gives the mean cost of a tick.
        /// </summary>
        public double SetupMs, SolveMs;
        public int Spawned, Moves, CrossFades, GhostFrames;
        public double TickMs, TickMaxMs;
        public int TickFrames;
        public Placement LastPlacement;

        /// <summary>
        /// The position of the last playing frame. TickLines animates with it, so while paused the
        /// words hold at that moment.
        /// </summary>
        private long lastPos;
        private Track lastTrack;
        private Lyrics lastLyrics;
        private bool wasPaused;
        private int lastIndex = -1;

        /// <summary>
        /// Bodies are cleared every frame, so with Smoke off the list stays empty.
        /// </summary>
        private void LateUpdate()
        {
            var player = MusicPlayer.Instance;
            var cam = World?.Camera;
            LyricText.Bodies.Clear();
            if (World != null && Style.Smoke) World.CollectBodies(LyricText.Bodies);
            TrackWalk(cam);
            // With no player, camera or track, everything fades, but Tick still runs so the fades
            // finish and the objects are destroyed.
            if (!Show || player == null || cam == null || player.Current == null)
            {
                FadeAll();
                Tick(cam);
                return;
            }

            // A new track fades all lines. FadeAll also resets lastIndex, so the first line of the
            // new song spawns fresh.
            if (player.Current != lastTrack)
            {
                lastTrack = player.Current;
                lastLyrics = null;
                FadeAll();
                lastIndex = -1;
            }
            var lyrics = player.CurrentLyrics;
            // While loading or without lyrics, the existing lines are only ticked, not faded.
            if (lyrics == null || lyrics.Lines.Count == 0 || player.State == PlayState.Loading) { Tick(cam); return; }
            // New lyrics for the same track fade the old lines. The first lyrics seen fade
            // nothing.
            if (lyrics != lastLyrics) { if (lastLyrics != null) FadeAll(); lastLyrics = lyrics; }

            long pos = player.PositionMs;
            // Pause and error fade everything once. wasPaused then forces a respawn when play
            // resumes, even at the same index.
            if (player.State == PlayState.Paused || player.State == PlayState.Error)
            {
                if (!wasPaused) { FadeAll(); wasPaused = true; }
                Tick(cam);
                return;
            }

            // While the words run on (and a pause or two is not a rest) the mark before the next sounds follows the line down.
            int at = lyrics.IndexAt(pos);
            // hold is the index of the line the dots wait for, and holdStart is the time in ms the
            // wait began.
            int hold = -1; long holdStart = 0;
            int index;
            // There are three cases. Before the first line, the wait runs from 0. After line at
            // has ended by more than 300 ms and the gap to the next line is at least 4500 ms, the
            // wait starts 300 ms after its end: a line ending at 10000 with the next at 16000
            // holds from 10300. With no current line otherwise, the first line still ahead is held
            // for.
            if (at < 0 && pos < lyrics.Lines[0].TimeMs) { hold = 0; holdStart = 0; }
            else if (at >= 0 && at + 1 < lyrics.Lines.Count && pos > lyrics.Lines[at].EndMs + 300
                     && lyrics.Lines[at + 1].TimeMs - lyrics.Lines[at].EndMs >= 4500) { hold = at + 1; holdStart = lyrics.Lines[at].EndMs + 300; }
            else if (at < 0)
                for (int j = 0; j < lyrics.Lines.Count; j++)
                    if (lyrics.Lines[j].TimeMs > pos)
                    {
                        hold = j; holdStart = j > 0 ? lyrics.Lines[j - 1].EndMs + 300 : 0;
                        break;
                    }
            // Dots appear only when enabled, when the wait spans at least 3000 ms and when more
            // than 120 ms remain. Before a first line at 5000 and at pos 1000, the span is 5000
            // and the time left is 4000, so index becomes -2. Otherwise index is at, which may be
            // negative and then shows nothing.
            index = Dots && hold >= 0 && lyrics.Lines[hold].TimeMs - holdStart >= 3000 && lyrics.Lines[hold].TimeMs - pos > 120
                ? -2 - hold : at;

            if (index != lastIndex || wasPaused)
            {
                wasPaused = false;
                lastIndex = index;
                // The previous active line fades whether or not a new one replaces it.
                if (Active != null) StartFade(Active);
                Active = null;
                if (index >= 0)
                {
                    // A live preview of this same line is promoted instead of spawning a second
                    // copy.
                    if (Upcoming != null && Upcoming.Index == index && !Upcoming.Fading && Upcoming.Text != null)
                        Active = Upcoming;
                    else
                        Active = Spawn(lyrics.Lines[index], index, cam);
                    // A preview of any other line is dropped, and Upcoming is cleared before the
                    // next block rebuilds it.
                    if (Upcoming != null && Upcoming != Active) StartFade(Upcoming);
                    Upcoming = null;
                }
                else if (index <= -2)
                {
                    // The mark before words that have not come yet, somewhere they can be seen. Not stored;
                    // rebuilt from the track whenever the song does it again.
                    var pad = new LyricLine { TimeMs = holdStart, EndMs = lyrics.Lines[hold].TimeMs, Text = LyricText.DotsText };
                    // Every dots line gets Index -2 whatever line it waits for. Only lastIndex
                    // tells two waits apart.
                    Active = Spawn(pad, -2, cam);
                }
            }

            if (Active != null && Active.Index == -2 && hold >= 0)
            {
                var nxt = lyrics.Lines[hold];
                // Example: with holdStart 10300, the next line at 16000 and pos 13150, the
                // progress is 2850 / 5700 = 0.5. The Max keeps a zero-length wait from dividing by
                // zero.
                Active.DotProgress = Mathf.Clamp01((pos - holdStart) / Mathf.Max(1, nxt.TimeMs - holdStart));
                Active.DotLeftMs = nxt.TimeMs - pos;
            }

            // Also while another line plays (follow-up mode).
            int previewIndex = index >= 0 ? index + 1 : hold;
            // A preview for a different line, or any preview once Preview is off, fades.
            if (Upcoming != null && (Upcoming.Index != previewIndex || !Preview)) { StartFade(Upcoming); Upcoming = null; }
            // A line reached within 200 ms of its start is never previewed. It is spawned directly
            // when it becomes current.
            if (Preview && Upcoming == null && previewIndex >= 0 && previewIndex < lyrics.Lines.Count
                && lyrics.Lines[previewIndex].TimeMs - pos <= PreviewLeadMs && lyrics.Lines[previewIndex].TimeMs - pos > 200)
            {
                Upcoming = Spawn(lyrics.Lines[previewIndex], previewIndex, cam);
            }

            lastPos = pos;
            Tick(cam);
        }

        /// <summary>
        /// Casts seven horizontal rays, from -45 to 45 degrees in 15-degree steps and tilted
        /// slightly up, each 35 units against obstacles. The open fraction is remapped so that 30%
        /// open gives 0 and 90% gives 1. For example, 5 of 7 open gives (0.714 - 0.3) / 0.6 ≈ 0.69.
        /// </summary>
        private float Openness(Camera cam)
        {
            Vector3 o = cam.transform.position, f = cam.transform.forward; f.y = 0;
            // A camera looking nearly straight up or down counts as closed.
            if (f.sqrMagnitude < 0.01f) return 0;
            f.Normalize();
            int open = 0, total = 0;
            for (int i = -45; i <= 45; i += 15)
            {
                Vector3 d = (Quaternion.AngleAxis(i, Vector3.up) * f + Vector3.up * 0.06f).normalized;
                total++;
                if (!Physics.Raycast(o, d, 35, World.ObstacleMask, QueryTriggerInteraction.Ignore)) open++;
            }
            return Mathf.Clamp01(((float)open / total - 0.3f) / 0.6f);
        }

        /// <summary>
        /// Smooths the horizontal camera velocity with a time constant of about a third of a
        /// second. A null camera clears the last position, so the next frame does not measure a
        /// jump.
        /// </summary>
        private void TrackWalk(Camera cam)
        {
            if (cam == null) { haveCamPos = false; return; }
            Vector3 p = cam.transform.position;
            // Unscaled time keeps speed tracking running when the time scale is zero.
            float dt = Mathf.Max(0.0001f, Time.unscaledDeltaTime);
            if (haveCamPos)
            {
                Vector3 v = (p - lastCamPos) / dt; v.y = 0;
                // Frames of 15 units per second or more, such as teleports, are ignored rather
                // than averaged in.
                if (v.magnitude < 15) walkVel = Vector3.Lerp(walkVel, v, 1 - Mathf.Exp(-dt * 3));
            }
            lastCamPos = p; haveCamPos = true;
        }

        /// <summary>
        /// Clears Active, Upcoming and lastIndex, so the next LateUpdate sees an index change and
        /// spawns afresh.
        /// </summary>
        private void FadeAll()
        {
            foreach (var l in Lives) if (!l.Fading) StartFade(l);
            Active = null; Upcoming = null; lastIndex = -1;
        }
        /// <summary>
        /// A line already fading keeps its first fade time.
        /// </summary>
        private void StartFade(Live l) { if (!l.Fading) l.FadeStart = Time.unscaledTime; }

        /// <summary>
        /// Creates the text as a child, hidden at zero scale, and adds it to Lives. With Preview on
        /// and another Active or Upcoming present, a text line is left unplaced. The Tick that
        /// LateUpdate always runs afterwards places it in the same frame. Dots lines are always
        /// placed at once.
        /// </summary>
        private Live Spawn(LyricLine line, int index, Camera cam)
        {
            BeforeSpawn();
            var go = new GameObject("ImmersiveMusic Lyric " + index);
            go.transform.SetParent(transform, false);
            var text = go.AddComponent<LyricText>();
            watch.Restart();
            text.Setup(line, Style);
            SetupMs += watch.Elapsed.TotalMilliseconds;
            var l = new Live { Text = text, Index = index, Born = Time.unscaledTime };
            go.transform.localScale = Vector3.zero;   // unplaced lines stay out of sight
            Lives.Add(l);
            Spawned++;
            bool hold = Preview && index >= 0 && (Upcoming != null || Active != null);
            if (!hold) Place(l, cam);
            return l;
        }

        /// <summary>First placement, from entering the world (or the music) and from a walk slide.</summary>
        private void Place(Live live, Camera cam)
        {
            var text = live.Text;
            var go = text.gameObject;
            int index = live.Index;
            // Born is reset so the fade-in and intro time count from placement, not from spawning.
            live.Placed = true;
            live.Born = Time.unscaledTime;
            // The viewport rectangles of placed lines that are more than 20% on screen go to the
            // placer as areas to keep clear of.
            Placer.Others.Clear();
            Live newest = null;
            foreach (var o in Lives)
                if (o != live && o.Placed)
                {
                    if (o.Eval.OnScreen > 0.2f) Placer.Others.Add(o.Eval.Viewport);
                    if (newest == null || o.Born > newest.Born) newest = o;
                }

            // Outdoors the lyric flows upward from the line in its moment, a gap above it, like an aurora door.
            Placer.FlowTarget = null;
            // The newest placed line sets a flow target when it is over 30% on screen. Viewport y
            // grows downward here, so above means a smaller y. The point above is used while it
            // stays at or beyond the edge (0.6, or 0.3 when climbing). Otherwise the point below
            // is used if it is at most 0.84, and failing that the reading height.
            if (newest != null && newest.Eval.OnScreen > 0.3f)
            {
                var r = newest.Eval.Viewport;
                // A gap between the two rectangles, a little taller than a line.
                float gap = 0.035f + r.height * 0.5f
                    + text.LocalSize.y / Mathf.Max(0.0001f, text.LocalLineHeight) * Placer.LineFraction(cam) * 0.5f;
                var above = new Vector2(r.center.x, r.yMin - gap);
                var below = new Vector2(r.center.x, r.yMax + gap);
                float edge = World.Climbing ? 0.3f : 0.6f;
                Placer.FlowTarget = above.y >= edge ? above : below.y <= 0.84f ? below : new Vector2(r.center.x, LyricPlacer.ReadingHeight);
            }

            watch.Restart();
            var p = default(Placement);
            // Climbing counts as fully closed, which rules out the walking row and the distance
            // growth.
            float open = World.Climbing ? 0 : Openness(cam);
            LastOpenness = open;
            float savedAngle = Placer.S.LineAngle, boost = 1;
            if (Walking && open < RowOpenness) Log("walk row: not open enough (" + open.ToString("0.00") + ")");
            // The LineAngle is enlarged before WalkPlace. WalkPlace may shrink it again, so boost
            // is re-read from the final angle. For example, open 0.8 gives a boost of 1.32.
            if (Walking && open >= RowOpenness && UseRow(live, cam))
            {
                boost = 1.2f + 0.15f * open;    // placed smaller, shown bigger
                Placer.S.LineAngle = savedAngle * boost;
                p = WalkPlace(live, cam, open);
                if (p.Valid) boost = Placer.S.LineAngle / savedAngle;
            }
            // The solve's preferred distance grows with openness and walking. A base of 8 with
            // open 0.5 while walking gives 8 × 2.1 × 1.2 = 20.16, and anything over 22 is capped.
            if (!p.Valid)
            {
                live.WalkRow = false;
                float save = Placer.S.PreferredDistance;
                float grow = save * (1 + 2.2f * open) * (Walking ? 1.2f : 1);
                Placer.S.PreferredDistance = Mathf.Min(22, grow);
                boost = 1 + 0.3f * open;
                Placer.S.LineAngle = savedAngle * boost;
                p = Placer.Solve(text.LocalSize, text.LocalLineHeight);
                Placer.S.PreferredDistance = save;
            }
            Placer.S.LineAngle = savedAngle;
            // The boost applies only to a valid floating placement. Surface lines keep their
            // solved size.
            live.SizeBoost = p.Valid && !p.Surface ? boost : 1;
            SolveMs += watch.Elapsed.TotalMilliseconds;

            // The fallback sits 0.7 × MinFloatDistance ahead, at least 1.2 units, tilted upward
            // and facing away from the camera.
            if (!p.Valid)
            {
                // Solid view and nothing qualifies: still present, just higher up.
                var t = cam.transform;
                float fd = Mathf.Max(1.2f, Placer.S.MinFloatDistance * 0.7f);
                p = new Placement { Valid = true, Position = t.position + (t.forward + t.up * 0.32f).normalized * fd,
                    Distance = fd, WorldLineHeight = Placer.LineHeightAt(fd), Why = "fallback" };
                p.Rotation = Quaternion.LookRotation(p.Position - t.position, Vector3.up);
            }
            Apply(live, p);
            // It is evaluated at once, so later placements in the same frame count this line among
            // the others.
            live.Eval = Placer.Evaluate(go.transform.position, go.transform.rotation, live.HalfWorld);
            LastPlacement = p;
            Log("line " + index + " -> " + p.Why + " d=" + p.Distance.ToString("0.0") + " vp=" + p.Viewport.center.ToString("0.00")
                + " (" + Placer.LastCandidates + " candidates, " + Placer.LastRejected + " rejected)");
        }

        public float LastOpenness;

        // Decided once per band of nearby words.
        private bool rowStyle;
        private Live rowAnchor;
        /// <summary>
        /// A band starts afresh when no other placed line is live, when the newest one is not the
        /// line this method last handled, or when that line is 4 units or less ahead along the
        /// view. rowAnchor is set even when no row is used, so consecutive lines stay in one band.
        /// </summary>
        private bool UseRow(Live live, Camera cam)
        {
            Live anchor = null;
            foreach (var o in Lives)
                if (o != live && o.Placed && !o.Fading && (anchor == null || o.Born > anchor.Born)) anchor = o;
            bool fresh = anchor == null || anchor != rowAnchor ||
                         Vector3.Dot(anchor.Pos - cam.transform.position, cam.transform.forward) <= 4f;
            if (fresh)
            {
                rowStyle = styleRng.NextDouble() < RowChance;
                rowSlant = 25f + (float)styleRng.NextDouble() * 12f;
            }
            rowAnchor = live;
            return rowStyle;
        }

        /// <summary>
        /// Ahead along the walk, at a distance set by speed and openness, on the side opposite the
        /// last row line. When no spot fits, the solve takes over.
        /// </summary>
        private Placement WalkPlace(Live live, Camera cam, float open)
        {
            // Returns an invalid placement, handing over to the solve, when the view is nearly
            // vertical or the heading differs from the walk by more than about 53 degrees (dot
            // below 0.6).
            Vector3 o = cam.transform.position;
            float speed = walkVel.magnitude;
            Vector3 fwd = cam.transform.forward; fwd.y = 0;
            if (fwd.sqrMagnitude < 0.01f) return default;
            fwd.Normalize();
            if (Vector3.Dot(fwd, walkVel / Mathf.Max(0.01f, speed)) < 0.6f)
            {
                Log("walk row: looking away from the way you go");
                return default;    // not looking the way you are going: the solve's floating line
            }
            Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
            // along grows with speed and openness, for example 12 + 4 × 2.5 + 0.5 × 8 = 26 at 4
            // units per second and open 0.5, and is clamped to 16..30. step is speed × 1.6,
            // clamped to 6..10.
            float along = Mathf.Clamp(12f + speed * 2.5f + open * 8f, 16f, 30f), step = Mathf.Clamp(speed * 1.6f, 6f, 10f);
            float f = along;
            int side = -walkSide;
            Live row = null;
            foreach (var q in Lives)
                if (q != live && q.Placed && !q.Fading && q.WalkRow && (row == null || q.Born > row.Born)) row = q;
            // The line continues after the newest row line, one step further on if that keeps it
            // under 40 ahead, and on the side opposite to it.
            if (row != null)
            {
                float ahead = Vector3.Dot(row.Pos - o, fwd);
                if (ahead > 4 && ahead + step < 40) f = ahead + step;   // a line behind it never hides it afterwards
                side = -row.WalkSide;
            }

            // Lateral offset, sized to the line, so it sits clear of the middle of the view.
            float localLh = Mathf.Max(0.0001f, live.Text.LocalLineHeight);
            // tan is the tangent of the horizontal half field of view, taken from the vertical one
            // and the aspect ratio.
            float tan = Mathf.Tan(Mathf.Max(1, cam.fieldOfView) * 0.5f * Mathf.Deg2Rad) * Mathf.Max(0.1f, cam.aspect);
            float halfW = live.Text.LocalSize.x / localLh * Placer.LineFraction(cam) * 0.5f / Mathf.Max(0.1f, cam.aspect);
            const float maxWidth = 0.22000003f, innerGap = 0.099999994f;
            // The shrink ratio is never below 0.7. A width of 0.3 shrinks by 0.733. A width of
            // 0.44 would want 0.5, so it is held at 0.7 and the line stays wider than the limit.
            if (2 * halfW > maxWidth)
            {
                // Too wide for the walk: shrunk toward its width.
                float shrink = Mathf.Max(0.7f, maxWidth / (2 * halfW));
                Placer.S.LineAngle *= shrink;
                halfW *= shrink;
            }
            // uOff is the sideways offset of the line's centre from the view centre: the gap plus
            // half its width.
            float uOff = innerGap + halfW;
            rejects.Length = 0;
            int mask = World.ObstacleMask;
            // Tries the preferred side first, then the other. Each side takes three distance
            // factors times three lifts, so there are at most 18 candidates, and the first valid
            // one wins.
            for (int s = 0; s < 2; s++)
            {
                int w = s == 0 ? side : -side;
                foreach (float gm in new[] { 1f, 0.85f, 1.15f })
                    foreach (float lift in new[] { 0f, 1.5f, 3f })
                    {
                        float d = f * gm;
                        // Converts the viewport offset into a world sideways distance at depth d:
                        // 2 × uOff maps to the -1..1 screen range, and tan × d gives the half
                        // width there.
                        float lat = d * 2 * uOff * tan;
                        float lh = Placer.LineHeightAt(d);
                        var at = o + fwd * d + right * (w * lat);
                        // Starts 0.35 above eye level. A ray from 6 units above, 14 long, then
                        // lifts it to at least 1.1 over the ground found beneath.
                        at.y = o.y + 0.35f + lh * 0.5f;
                        // Over what it is placed on: uneven ground and stairs do not hide it.
                        if (Physics.Raycast(at + Vector3.up * 6, Vector3.down, out var hit, 14, mask, QueryTriggerInteraction.Ignore))
                            at.y = Mathf.Max(at.y, hit.point.y + 1.1f + lh * 0.5f);
                        at.y += lift;
                        // Turned along the walk, slanted toward its side.
                        var away = at - o; away.y = 0;
                        // Faces along the way ahead, then yawed by rowSlant toward its own side.
                        var rot = Quaternion.AngleAxis(w * rowSlant, Vector3.up) * Quaternion.LookRotation(away, Vector3.up);
                        var e = Placer.FloatAt(at, rot, live.Text.LocalSize, live.Text.LocalLineHeight, walking: true);
                        if (!e.Valid) { if (rejects.Length < 900) rejects.Append(" | ").Append(w > 0 ? "R" : "L").Append(d.ToString("0")).Append(": ").Append(e.Why); continue; }
                        // Records the side, so the next row line alternates.
                        live.WalkRow = true; live.WalkSide = w; walkSide = w;
                        e.Why = "walk " + (w > 0 ? "right" : "left") + " along " + d.ToString("0.0")
                            + " (" + speed.ToString("0.0") + " m/s, open " + open.ToString("0.0") + ")";
                        return e;
                    }
            }
            Log("walk row: no spot for line " + live.Index + " (speed " + speed.ToString("0.0")
                + ", along " + f.ToString("0") + ", halfW " + halfW.ToString("0.00") + ", uOff " + uOff.ToString("0.00")
                + ", open " + open.ToString("0.00") + ")" + rejects);
            return default;
        }

        /// <summary>
        /// Stores the placement and sets the transform. Scale is the placed world line height over
        /// the local line height, so the line shows at the solved size.
        /// </summary>
        private void Apply(Live live, Placement p)
        {
            live.P = p;
            live.FaceRot = p.Rotation;
            live.Text.Solid = p.Surface;
            // A swept line is smaller, shown bigger: the placement keeps its own size,
            // the scale carries the change.
            live.Scale = p.WorldLineHeight / Mathf.Max(0.0001f, live.Text.LocalLineHeight)
                       * (live.Index == -2 ? 1.6f : 1f);   // the waiting dots sit a touch larger
            live.Pos = p.Position;
            var cam = World?.Camera;
            // The camera-local position is what follow mode pulls the line back toward.
            if (cam != null) live.CamLocal = cam.transform.InverseTransformPoint(p.Position);
            // For example, index 3 gives 5.1, so neighbouring lines swell out of step. All dots
            // lines share index -2 and so share one phase.
            live.Phase = (Mathf.Abs(live.Index) * 1.7f) % 6.2832f;
            var t = live.Text.transform;
            t.position = p.Position; t.rotation = p.Rotation; t.localScale = Vector3.one * live.Scale;
        }

        /// <summary>
        /// Tick cost is recorded only when lines exist.
        /// </summary>
        private void Tick(Camera cam)
        {
            tickWatch.Restart();
            TickLines(cam);
            double ms = tickWatch.Elapsed.TotalMilliseconds;
            if (Lives.Count > 0) { TickMs += ms; TickFrames++; if (ms > TickMaxMs) TickMaxMs = ms; }
        }

        private void TickLines(Camera cam)
        {
            float now = Time.unscaledTime;
            long pos = lastPos;
            var player = MusicPlayer.Instance;
            // With PulseAmount at zero, Bass is not read and Beat is zero.
            float bass = player != null && PulseAmount > 0 ? player.Bass : 0;
            LyricText.Beat = Mathf.Clamp01(bass * PulseAmount);
            for (int i = Lives.Count - 1; i >= 0; i--)
            {
                var l = Lives[i];
                // A text destroyed elsewhere is simply dropped from Lives.
                if (l.Text == null) { Lives.RemoveAt(i); continue; }
                if (!l.Placed)
                {
                    // A deferred line is placed here. If the camera is gone or it is already
                    // fading, it is destroyed without ever being shown.
                    if (cam == null || l.Fading) { Object.Destroy(l.Text.gameObject); Lives.RemoveAt(i); continue; }
                    Place(l, cam);
                }
                var tr = l.Text.transform;
                float alpha = 1f;
                if (l.Fading)
                {
                    // t runs from 0 to 1 over FadeOut seconds, and the line is removed once t
                    // reaches 1.
                    float t = (now - l.FadeStart) / FadeOut;
                    if (t >= 1f) { Object.Destroy(l.Text.gameObject); Lives.RemoveAt(i); continue; }
                    alpha = 1f - t;
                    if (l.Index == -2) l.Drift = t * 0.5f;   // the waiting dots drift up as they leave
                }
                else alpha = Mathf.Clamp01((now - l.Born) / 0.15f);
                l.Text.FadeAlpha = l.Index == -2 ? alpha : 1f;   // only the dots fade here; other lines use their outro
                l.Text.IntroT = now - l.Born;
                l.Text.OutroT = l.Fading ? now - l.FadeStart : -1;

                if (cam != null)
                {
                    if (l.GlideStart >= 0)
                    {
                        // Eased glide to the new place.
                        float g = Mathf.Clamp01((now - l.GlideStart) / 0.35f), e = 1 - (1 - g) * (1 - g) * (1 - g);
                        l.Pos = Vector3.LerpUnclamped(l.GlideFrom, l.GlideTo, e);
                        tr.rotation = Quaternion.Slerp(l.RotFrom, l.RotTo, e);
                        if (g >= 1) l.GlideStart = -1;
                    }
                    // A line on a wall must stay flat on it, not face the player.
                    else if (!l.P.Surface && FacePlayer)
                        // Toward where the player sits now, within what the words are leaned
                        // for and what geometry the lines cross.
                        tr.rotation = Quaternion.Slerp(tr.rotation, l.FaceRot, 1 - Mathf.Exp(-Time.unscaledDeltaTime * 10f));

                    // Follow mode: floats beside you as you look about, and stays where it was put.
                    if (FollowView && !l.P.Surface && !l.Fading && l.GlideStart < 0 && l.P.Why != "fallback")
                        l.Pos = Vector3.Lerp(l.Pos, cam.transform.TransformPoint(l.CamLocal), 1 - Mathf.Exp(-Time.unscaledDeltaTime * 9));

                    // The target scale comes from the placer's line height at the current
                    // distance, at least 0.8, times the boost. Outside follow mode and rows, it
                    // never exceeds the placed size, nor 1.6 times the distance-based size.
                    if (!l.P.Surface && l.GlideStart < 0)
                    {
                        float dist = Mathf.Max(0.8f, Vector3.Distance(cam.transform.position, l.Pos));
                        float mul = (l.Index == -2 ? 1.6f : 1f) / Mathf.Max(0.0001f, l.Text.LocalLineHeight);
                        float want = Placer.LineHeightAt(dist) * mul * l.SizeBoost;
                        if (!FollowView && !l.WalkRow) want = Mathf.Min(l.P.WorldLineHeight * mul, want * 1.6f);
                        l.Scale = Mathf.Lerp(l.Scale, want, 1 - Mathf.Exp(-Time.unscaledDeltaTime * 6));
                    }
                    // PulseW ramps over 0.35 s, and reaches 1 only for the active, non-fading text
                    // line.
                    l.PulseW = Mathf.MoveTowards(l.PulseW, l == Active && !l.Fading && l.Index >= 0 ? 1f : 0f, Time.unscaledDeltaTime / 0.35f);
                    l.Text.Focus = l.PulseW;   // brighter, clearer, steadier: not bigger
                    // At full bass and PulseAmount 1, the focused line swells by 7%.
                    tr.localScale = Vector3.one * (l.Scale * (1f + 0.07f * PulseAmount * bass * l.PulseW) * l.Text.LineScale);
                    // Floating lines bob by ±0.07 line heights, with a period of about 7 s.
                    float swell = l.P.Surface ? 0 : Mathf.Sin(now * 0.9f + l.Phase) * 0.07f;
                    tr.position = l.Pos + tr.up * ((swell + l.Drift) * l.P.WorldLineHeight);

                    // Each line is checked at most once per 0.1 s.
                    if (now - l.LastCheck > 0.1f)
                    {
                        l.LastCheck = now;
                        Check(l, cam, now);
                    }

                    // A line under the crosshair yields, more while climbing, and comes back
                    // when the aim moves away.
                    float yieldAlpha = 1 - (World.Climbing ? 0.75f : 0.5f) * Mathf.Clamp01(l.Eval.Crosshair * 1.6f);
                    l.Text.YieldAlpha = Mathf.MoveTowards(l.Text.YieldAlpha, yieldAlpha, Time.unscaledDeltaTime * 3);

                    if (l.Text.ShowGhost) GhostFrames++;
                }
                // Dots animate from the wait progress, and text lines from the last playing
                // position.
                if (l.Index == -2) l.Text.AnimateDots(l.DotProgress, l.DotLeftMs);
                else l.Text.Animate(pos);
            }
        }

        private void Check(Live l, Camera cam, float now)
        {
            var t = l.Text.transform;
            l.Eval = Placer.Evaluate(t.position, t.rotation, l.HalfWorld);
            // The ghost shows when more than 5% of the line is occluded, or when a fallback line
            // is in front of the camera.
            l.Text.ShowGhost = l.Eval.Occlusion > 0.05f || (!l.Eval.Behind && l.P.Why == "fallback");
            // Floating non-row lines that are not gliding refresh their facing target here.
            if (!l.P.Surface && FacePlayer && l.GlideStart < 0 && !l.WalkRow) l.FaceRot = FaceTurn(l, cam);

            // Only the line being read moves.
            if (l.Fading || (l != Active && l != Upcoming) || l.GlideStart >= 0 || !FollowView) return;

            // These timers record when occlusion or being off screen began, and reset as soon as
            // it ends.
            if (l.Eval.Occlusion >= 0.4f) { if (l.OccludedSince < 0) l.OccludedSince = now; }
            else l.OccludedSince = -1f;
            if (l.Eval.OnScreen < 0.4f || l.Eval.Behind) { if (l.OffSince < 0) l.OffSince = now; }
            else l.OffSince = -1f;

            // Surface lines may come to 0.5 units away. Floating lines may come to 0.75 ×
            // MinFloatDistance.
            float min = l.P.Surface ? 0.5f : Placer.S.MinFloatDistance * 0.75f;
            bool tooClose = !Style.Smoke && l.Eval.Distance < min;   // the smoke forgives this gladly
            // A line must stay hidden for 0.25 s when ghosts are available and 0.12 s otherwise,
            // and off screen for 0.4 s, before it counts.
            bool hidden = l.OccludedSince >= 0 && now - l.OccludedSince > (LyricText.GhostAvailable ? 0.25f : 0.12f);
            bool gone = l.OffSince >= 0 && now - l.OffSince > 0.4f;
            if (!(tooClose || hidden || gone)) return;
            if (now - l.LastMove < 0.8f) return;   // hysteresis

            // A line about to end is left where it is.
            var player = MusicPlayer.Instance;
            // Hidden or off-screen lines within 1200 ms of their end stay put. Being too close
            // still moves them.
            if (!tooClose && player != null && l.Index >= 0 && l.Text.Line.EndMs - player.PositionMs < 1200) return;

            // Too close takes priority over hidden, and hidden over off screen, in the reason
            // given.
            Relocate(l, cam, tooClose ? "too close" : hidden ? "hidden" : "off screen");
        }

        /// <summary>
        /// The target turns up to MaxFaceTurn degrees from the placed rotation toward the camera's
        /// own orientation. It tries the full, 60% and 30% turns, each tested with a box 2% larger
        /// than the line and 0.06 deep, and falls back to the placed rotation if all three hit an
        /// obstacle.
        /// </summary>
        internal Quaternion FaceTurn(Live l, Camera cam)
        {
            var want = Quaternion.RotateTowards(l.P.Rotation, cam.transform.rotation, MaxFaceTurn);
            var half = l.HalfWorld; var box = new Vector3(half.x * 1.02f, half.y * 1.02f, 0.06f);
            int mask = World.ObstacleMask;
            foreach (float t in new[] { 1f, 0.6f, 0.3f })
            {
                var rot = Quaternion.Slerp(l.P.Rotation, want, t);
                if (!Physics.CheckBox(l.Pos, box, rot, mask, QueryTriggerInteraction.Ignore)) return rot;
            }
            return l.P.Rotation;
        }

        /// <summary>
        /// Re-solves from the current placement, avoiding other visible non-fading lines and using
        /// no flow target.
        /// </summary>
        private void Relocate(Live l, Camera cam, string why)
        {
            Placer.Others.Clear();
            foreach (var o in Lives) if (o != l && !o.Fading && o.Eval.OnScreen > 0.2f) Placer.Others.Add(o.Eval.Viewport);
            Placer.FlowTarget = null;
            var p = Placer.Solve(l.Text.LocalSize, l.Text.LocalLineHeight, l.P);
            // The timers reset before the validity check, so a failed solve also waits out the 0.8
            // s hysteresis.
            l.LastMove = Time.unscaledTime; l.OccludedSince = l.OffSince = -1;
            if (!p.Valid) return;

            // The line glides when it is in front, keeps its surface or floating kind, and its
            // viewport centre moves less than 0.18. Any other move cross-fades.
            bool glide = !l.Eval.Behind && p.Surface == l.P.Surface && Vector2.Distance(p.Viewport.center, l.Eval.Viewport.center) < 0.18f;
            Log("move line " + l.Index + " (" + why + ") -> " + p.Why);
            if (glide)
            {
                // Near enough: the line glides to its new place.
                var t = l.Text.transform;
                l.GlideFrom = l.Pos; l.RotFrom = t.rotation;
                // The scale jumps to the new placed size at the start of the glide.
                l.P = p; l.Scale = p.WorldLineHeight / Mathf.Max(0.0001f, l.Text.LocalLineHeight) * (l.Index == -2 ? 1.6f : 1f);
                t.localScale = Vector3.one * l.Scale;
                l.GlideTo = p.Position; l.RotTo = p.Rotation; l.FaceRot = p.Rotation;
                l.Text.Solid = p.Surface;
                l.CamLocal = cam.transform.InverseTransformPoint(p.Position);
                l.GlideStart = Time.unscaledTime;
                Moves++;
            }
            else
            {
                // Cross-fade: the old copy fades while a new Live appears at the new spot, keeping
                // the dots state.
                StartFade(l);
                var go = new GameObject("ImmersiveMusic Lyric " + l.Index);
                go.transform.SetParent(transform, false);
                var text = go.AddComponent<LyricText>();
                text.Setup(l.Text.Line, Style);
                // Placed is true so TickLines does not place it again, and LastMove holds it
                // against an immediate further move.
                var fresh = new Live { Text = text, Index = l.Index, Placed = true, Born = Time.unscaledTime, LastMove = Time.unscaledTime,
                                       DotProgress = l.DotProgress, DotLeftMs = l.DotLeftMs };
                Apply(fresh, p);
                fresh.Eval = Placer.Evaluate(go.transform.position, go.transform.rotation, fresh.HalfWorld);
                Lives.Add(fresh);
                // Active and Upcoming are pointed at the new copy so promotion and pulsing carry
                // over.
                if (Active == l) Active = fresh;
                if (Upcoming == l) Upcoming = fresh;
                CrossFades++;
            }
        }

        /// <summary>
        /// Active is the line being sung or the dots. Upcoming is the preview of the next line.
        /// </summary>
        public Live Active, Upcoming;

        /// <summary>
        /// Destroys every lyric object and resets the index, so re-enabling spawns the current line
        /// afresh.
        /// </summary>
        private void OnDisable()
        {
            foreach (var l in Lives) if (l.Text != null) Object.Destroy(l.Text.gameObject);
            Lives.Clear(); Active = null; Upcoming = null; lastIndex = -1;
        }
    }
}
