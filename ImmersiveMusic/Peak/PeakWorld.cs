/*
 * Adapts the game's state to ILyricWorld by supplying the camera, an obstacle layer mask, the
 * climbing state, screen rectangles that lyrics should avoid, and world capsules for bodies.
 * Rectangles are normalized to 0..1 screen units with the origin at the bottom left. Screen UI is
 * found by scanning every Graphic: the first CollectAvoid does a full scan at once, and after that
 * Tick restarts a pass every ScanInterval seconds and spreads it over frames. Each pass fills
 * scanning and copies it into screenUi only when it ends, so readers never see a half-built list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ImmersiveMusic.UnityLayer;

namespace ImmersiveMusic.Peak
{
    internal class PeakWorld : ILyricWorld
    {
        /// <summary>
        /// Reflected handles to static fields; ObstacleMask skips either one that is null.
        /// </summary>
        static readonly FieldInfo TerrainMapMask = AccessTools.Field(typeof(HelperFunctions), "terrainMapMask");
        static readonly FieldInfo DefaultMask = AccessTools.Field(typeof(HelperFunctions), "DefaultMask");

        public Camera Camera {
            get {
                MainCamera mc = MainCamera.instance;
                return mc != null ? mc.GetComponent<Camera>() : null;
            }
        }

        int mask;
        /// <summary>
        /// The result is cached once it is nonzero. If the reflected masks are missing, or reading
        /// them throws, it falls back to every layer except layer 2 and the "Character" layer.
        /// </summary>
        public int ObstacleMask {
            get {
                if (mask != 0) return mask;
                int m = 0;
                try {
                    if (TerrainMapMask != null) m |= ((LayerMask)TerrainMapMask.GetValue(null)).value;
                    if (DefaultMask != null) m |= ((LayerMask)DefaultMask.GetValue(null)).value;
                } catch { }
                if (m == 0) m = ~(1 << 2) & ~LayerMask.GetMask("Character");
                mask = m;
                return mask;
            }
        }

        // Test override for climbing (can't depend on server-controlled state)
        internal bool? ClimbingOverride;

        /// <summary>
        /// The override wins so tests can force either value; otherwise this is true in any of the
        /// three climbing states of the local character.
        /// </summary>
        public bool Climbing {
            get {
                if (ClimbingOverride.HasValue) return ClimbingOverride.Value;
                Character c = Character.localCharacter;
                return c != null && c.data != null && (c.data.isClimbing || c.data.isRopeClimbing || c.data.isVineClimbing);
            }
        }

        public void CollectAvoid(List<Rect> hud, List<Rect> people)
        {
            GUIManager gm = GUIManager.instance;
            if (gm != null) {
                if (gm.bar != null) AddUi(hud, gm.bar.transform as RectTransform);
                if (gm.items != null) foreach (var it in gm.items) if (it != null) AddUi(hud, it.transform as RectTransform);
                if (gm.backpack != null) AddUi(hud, gm.backpack.transform as RectTransform);
                if (gm.temporaryItem != null) AddUi(hud, gm.temporaryItem.transform as RectTransform);
                if (gm.interactName != null) AddUi(hud, gm.interactName.transform as RectTransform);
            }
            if (NowPlayingCard != null) AddUi(hud, NowPlayingCard);
            // Before any pass has finished, this scans all UI at once so screenUi is filled, then
            // pushes nextScan ahead so Tick does not start a new pass right away.
            if (!scannedOnce) { ScanScreenUi(); nextScan = Time.unscaledTime + ScanInterval; }
            hud.AddRange(screenUi);
            if (Climbing) {
                // While climbing, the lower 36% of the left and right thirds of the screen is
                // reserved.
                hud.Add(new Rect(0.0f, 0f, 0.3f, 0.36f));
                hud.Add(new Rect(0.7f, 0f, 0.3f, 0.36f));
            }

            // Character bodies — pill shape parameters (convert world to screen rects)
            Camera cam = Camera;
            if (cam == null) return;
            Character local = Character.localCharacter;
            foreach (Character c in Character.AllCharacters) {
                if (c == null || c == local) continue;
                Vector3 top = c.Head;
                // The box runs from 0.25 above the head to 0.9 below the center and is widened
                // 0.45 to each side along the camera's right; two opposite corners are projected
                // to viewport space.
                Vector3 bot = c.Center - Vector3.up * 0.9f;
                Vector3 side = cam.transform.right * 0.45f;
                Vector3 v0 = cam.WorldToViewportPoint(top + Vector3.up * 0.25f + side);
                Vector3 v1 = cam.WorldToViewportPoint(bot - side);
                // A corner behind the camera (z <= 0) would project mirrored, so the character is
                // skipped.
                if (v0.z <= 0f || v1.z <= 0f) continue;
                Rect r = Rect.MinMaxRect(Mathf.Min(v0.x, v1.x), Mathf.Min(v0.y, v1.y), Mathf.Max(v0.x, v1.x), Mathf.Max(v0.y, v1.y));
                if (r.xMax < 0f || r.xMin > 1f || r.yMax < 0f || r.yMin > 1f) continue;
                people.Add(r);
            }
        }

        internal static RectTransform NowPlayingCard;
        const float ScanInterval = 10f;
        float nextScan;
        internal static Canvas OwnPanelCanvas; // own panel, excluded from the scan
        readonly List<Rect> screenUi = new List<Rect>();
        readonly List<Rect> scanning = new List<Rect>();
        Graphic[] pending;
        int pendingAt;
        bool scannedOnce;
        readonly Stopwatch scanWatch = new Stopwatch();
        internal double ScanMs; internal int Scans;

        // Called on the main thread every Update so the scan is time-sliced.
        internal void Tick() {
            scanWatch.Restart();
            if (pending == null) {
                if (Time.unscaledTime < nextScan) return;
                nextScan = Time.unscaledTime + ScanInterval;
                pending = UnityEngine.Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None);
                pendingAt = 0; scanning.Clear(); Scans++;
            } else {
                ScanSlice(120);
            }
            ScanMs += scanWatch.Elapsed.TotalMilliseconds;
        }

        void ScanScreenUi()
        {
            pending = UnityEngine.Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None);
            pendingAt = 0; scanning.Clear();
            ScanSlice(int.MaxValue);
        }

        void ScanSlice(int count)
        {
            // Uses long so that a count of int.MaxValue cannot overflow; end is then just
            // pending.Length.
            int end = (int)Math.Min(pending.Length, (long)pendingAt + count);
            // The check runs before each add, so a pass stops at 301 rects and publishes what it
            // has.
            while (pendingAt < end && scanning.Count <= 300) {
                Graphic g = pending[pendingAt];
                pendingAt++;
                if (g == null || !g.isActiveAndEnabled || g.color.a < 0.1f) continue;
                Canvas cv = g.canvas;
                if (cv == null || !cv.isActiveAndEnabled) continue;
                Canvas rc = cv.rootCanvas;
                if (rc.renderMode == RenderMode.WorldSpace) continue;
                // Graphics on this mod's own panel are skipped, except those under NowPlayingCard.
                if (OwnPanelCanvas != null && rc == OwnPanelCanvas && (NowPlayingCard == null || !g.transform.IsChildOf(NowPlayingCard))) continue;
                TMP_Text tmp = g as TMP_Text;
                if (tmp != null && string.IsNullOrWhiteSpace(tmp.text)) continue;
                UnityEngine.UI.Image img = g as UnityEngine.UI.Image;
                // Images with no sprite count only if they are fairly opaque.
                if (img != null && img.sprite == null && img.color.a < 0.3f) continue;
                Rect r;
                if (!ScreenRect(g.rectTransform, rc, out r)) continue;
                // Skips elements covering more than 20% of the screen, for example 0.5 by 0.5,
                // which is 0.25.
                if (r.width * r.height > 0.2f) continue;
                CanvasGroup grp = g.GetComponentInParent<CanvasGroup>();
                if (grp != null && grp.alpha < 0.1f) continue;
                scanning.Add(r);
            }
            // Returns while graphics remain and the cap is not reached; otherwise the pass is
            // published and pending is cleared so Tick waits for the next interval.
            if (pendingAt < pending.Length && scanning.Count <= 300) return;
            screenUi.Clear(); screenUi.AddRange(scanning);
            pending = null;
            scannedOnce = true;
        }
        internal int ScreenUiCount { get { return screenUi.Count; } }

        // Extra test bodies added to every collection.
        internal static readonly List<LyricText.Capsule> TestBodies = new List<LyricText.Capsule>();

        /// <summary>
        /// Adds a capsule for each living character, including the local one, from 0.75 below its
        /// center to 0.15 above its head with radius 0.4. The camera is added as a zero-length
        /// capsule of radius 0.3, and TestBodies are appended last.
        /// </summary>
        public void CollectBodies(List<LyricText.Capsule> bodies)
        {
            // All living characters as capsules from feet to head
            foreach (Character c in Character.AllCharacters) {
                if (c == null || c.data == null || c.data.dead) continue;
                Vector3 feet = c.Center - Vector3.up * 0.75f;
                Vector3 head = c.Head + Vector3.up * 0.15f;
                bodies.Add(new LyricText.Capsule { A = feet, B = head, R = 0.4f });
            }
            // Camera as a point (the head)
            Camera cam = Camera;
            if (cam != null) {
                Vector3 p = cam.transform.position;
                bodies.Add(new LyricText.Capsule { A = p, B = p, R = 0.3f });
            }
            bodies.AddRange(TestBodies);
        }

        /// <summary>
        /// Skips rects that are inactive, under no enabled canvas, or under a CanvasGroup with
        /// alpha below 0.05. The root canvas decides the render mode and the camera used.
        /// </summary>
        internal static void AddUi(List<Rect> list, RectTransform rt) {
            if (rt == null || !rt.gameObject.activeInHierarchy) return;
            var c = rt.GetComponentInParent<Canvas>();
            if (c == null || !c.enabled) return;
            c = c.rootCanvas;
            var cg = rt.GetComponentInParent<CanvasGroup>();
            if (cg != null && cg.alpha < 0.05f) return;
            Rect res;
            if (ScreenRect(rt, c, out res)) list.Add(res);
        }

        /// <summary>
        /// A shared buffer avoids allocating on each call, so calls to ScreenRect must not overlap.
        /// </summary>
        static readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Overlay canvases project with a null camera. The four corners are projected and bounded,
        /// then divided by the screen size, clamped to at least 1 to avoid division by zero. Empty
        /// rects and rects wider than 95% of the screen are rejected. The rest are padded by 0.01
        /// on each side; for example, pixels 100..300 on a 1000-wide screen become 0.1..0.3 and
        /// then 0.09..0.31.
        /// </summary>
        static bool ScreenRect(RectTransform rt, Canvas canvas, out Rect result)
        {
            result = default(Rect);
            Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            rt.GetWorldCorners(corners);
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            for (int i = 0; i < 4; i++) {
                Vector2 p = RectTransformUtility.WorldToScreenPoint(cam, corners[i]);
                x0 = Mathf.Min(x0, p.x); x1 = Mathf.Max(x1, p.x);
                y0 = Mathf.Min(y0, p.y); y1 = Mathf.Max(y1, p.y);
            }
            float w = Mathf.Max(1, Screen.width), h = Mathf.Max(1, Screen.height);
            Rect r = Rect.MinMaxRect(x0 / w, y0 / h, x1 / w, y1 / h);
            if (r.width <= 0f || r.height <= 0f || r.width > 0.95f) return false;
            result = Rect.MinMaxRect(r.xMin - 0.01f, r.yMin - 0.01f, r.xMax + 0.01f, r.yMax + 0.01f);
            return true;
        }
    }
}
