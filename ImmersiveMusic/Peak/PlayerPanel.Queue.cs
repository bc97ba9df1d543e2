/*
 * Builds the Now tab's lyrics tool strip and keeps its lyrics view scrolled to the sung line. It
 * also wires up song rows: hover and keyboard actions, a context menu, queue edits with undo, and
 * drag reordering. Finally it provides small helpers that register settings. NowTool is called
 * once with build false to learn its height, then with build true to draw it. Every queue edit
 * copies the queue and the playing index before changing it, and undo restores that copy only
 * while the same song is still playing. The rows, shown, selRow and nowLine/nowScroll fields are
 * shared between the row, menu and highlight code.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ImmersiveMusic.Core;
using ImmersiveMusic.UnityLayer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveMusic.Peak
{
    internal partial class PlayerPanel : MonoBehaviour
    {
        /// <summary>
        /// With build false this only returns the strip height, so a caller can lay out before
        /// drawing. When not following an outside app the strip is a fixed 48 high. When following
        /// it is 104, plus 30 for the warning line drawn at the end.
        /// </summary>
        float NowTool(ImmersiveMusic.UnityLayer.MusicPlayer mp, SystemPlayer sys, bool build, float y = 0f)
        {
            float w = ListW - LyrX;
            if (!mp.Following)
            {
                if (!build) return 48f;
                Rounded(nowRoot, "Tool", LyrX, y, w, 48f, Plate, 12f);
                // The lyrics kind is read from the source's suffix: "-yrc" means word timing,
                // "-lrc" means line timing, and anything else counts as no lyrics.
                string lyricsTip = mp.LyricsSource.EndsWith("-yrc") ? T("逐字歌词", "word timing")
                                 : mp.LyricsSource.EndsWith("-lrc") ? T("整行歌词", "line timing")
                                 : T("没有歌词", "no lyrics");
                // The source prefix and its " · " separator are left out when nothing is playing
                // or the track has an empty Source.
                var src = mp.Current != null && mp.Current.Source.Length > 0 ? Sources.Name(mp.Current.Source, Chinese) + " · " : "";
                Label(nowRoot, T("歌词  ", "Lyrics  ") + "<color=#FDF8F2>" + src + lyricsTip + "</color>",
                    LyrX + 16f, y + 10f, 300f, 14f, Faded, TextAlignmentOptions.Left);
                Label(nowRoot, T("游戏内放歌，歌词和声音本来就对齐", "In-game songs are already in time"),
                    LyrX + w - 336f, y + 12f, 320f, 12f, A(Faded, 0.8f), TextAlignmentOptions.Right);
                return 48f;
            }
            // A system player without a timeline only lets lyrics be timed from the song change,
            // so the taller layout makes room for the warning shown at ty + 44.
            bool stamped = !sys.HasTimeline;
            float h = 104f + (stamped ? 30f : 0f);
            if (!build) return h;

            Rounded(nowRoot, "Tool", LyrX, y, w, h, Plate, 12f);
            string app = SystemPlayer.AppName(mp.FollowApp);
            float x = LyrX + 16f, ty = y + 10f;
            Label(nowRoot, T("歌词版本", "Version"), x, ty + 4f, 70f, 13f, Faded, TextAlignmentOptions.Left);
            if (mp.FollowSearching)
                Label(nowRoot, T("正在网易云、QQ音乐、酷狗、LRCLIB 找…", "Looking on NetEase, QQ Music, KuGou, LRCLIB…"), x + 76f, ty + 4f, 420f, 14f, Gold, TextAlignmentOptions.Left);
            else if (mp.FollowHits.Count > 0)
            {
                // The pick is clamped only for indexing. The counter still prints the raw
                // FollowPick + 1, out of n.
                var hit = mp.FollowHits[Mathf.Clamp(mp.FollowPick, 0, mp.FollowHits.Count - 1)];
                int n = mp.FollowHits.Count;
                // There is no previous-version call, so the left arrow calls NextFollowVersion n −
                // 1 times. With 3 hits that is 2 calls, which is one step back when stepping wraps
                // around the list. n is captured when the strip is built.
                IconBtn(nowRoot, "left", x + 74f, ty, 34f, Cream, () => { for (int k = 0; k < n - 1; k++) mp.NextFollowVersion(); }, Chip, 0.45f);
                Label(nowRoot, LyricsSearch.SourceName(hit.Source, Chinese) + " · " + hit.Track.Name + " — " + hit.Track.Artists + "  <color=#9E9A88>" + (mp.FollowPick + 1) + "/" + n + "</color>",
                    x + 114f, ty + 4f, w - 300f, 14f, Gold, TextAlignmentOptions.Left);
                IconBtn(nowRoot, "right", x + w - 220f, ty, 34f, Cream, () => mp.NextFollowVersion(), Chip, 0.45f);
            }
            else
                Label(nowRoot, T("没找到歌词", "No lyrics found"), x + 76f, ty + 4f, 300f, 14f, Faded, TextAlignmentOptions.Left);
            // Rematch is offered in every following state, including while a search is running.
            Pill(nowRoot, T("重新匹配", "Match again"), LyrX + w - 124f, ty, 108f, 34f, false, () => mp.Rematch(), 14f);

            // The offset row sits 48 below the version row.
            ty += 48f;
            // The all-apps offset is stored in seconds, and its setter divides by the same 1000, so
            // each step round-trips.
            long one = Plugin.AppOffsetOf(app), all = (long)Mathf.Round(Plugin.FollowOffset.Value * 1000f);
            Label(nowRoot, T("歌词比声音慢就点 +", "Lyrics late? press +"), x, ty + 6f, 140f, 12f, Faded, TextAlignmentOptions.Left);
            float tx = x + 146f;
            // Stepper returns the right edge of its chip, so the all-apps stepper is chained 14 to
            // the right of the per-app one. For example, a FollowOffset of 0.3 s shows there as
            // 300 ms.
            tx = Stepper(nowRoot, tx, ty, app, one, ms => Plugin.SetAppOffset(app, ms));
            tx = Stepper(nowRoot, tx + 14f, ty, T("所有播放器", "All apps"), all, ms => Plugin.FollowOffset.Value = ms / 1000f);
            // Reset appears only when either offset is nonzero, and it clears both.
            if (one != 0 || all != 0)
                Pill(nowRoot, T("归零", "Reset"), tx + 10f, ty + 2f, 64f, 32f, false,
                    () => { Plugin.SetAppOffset(app, 0); Plugin.FollowOffset.Value = 0f; }, 13f);

            if (stamped)
                Label(nowRoot, "<color=#F1C100>" + T("这个播放器不报告进度：歌词从切歌那一刻开始计时，中途开始监听的这首可能对不上，下一首就准了",
                    "This player reports no position: lyrics time from the song change, so a song joined midway may be off") + "</color>",
                    x, ty + 44f, w - 32f, 12f, Faded, TextAlignmentOptions.Left);
            return h;
        }

        /// <summary>
        /// A positive offset reads as early and a negative one as late. For example, 1500 gives
        /// "1.5 s early", -300 gives "0.3 s late" and 0 gives "in time". The Chinese wording puts
        /// its direction word before the number instead.
        /// </summary>
        static string Shift(long ms) => ms == 0 ? T("对齐", "in time")
            : (ms > 0 ? T("提前 ", "") : T("推后 ", "")) + (Math.Abs(ms) / 1000f).ToString("0.0") + T(" 秒", " s") + (ms > 0 ? T("", " early") : T("", " late"));

        /// <summary>
        /// The name label shrinks to its preferred width plus 6, capped at 140, and a 160-wide chip
        /// follows with minus, value and plus. ms is captured at build time, so each press sets ms
        /// ± 100 from that value, clamped to −5000..5000. The return value is the x just past the
        /// chip.
        /// </summary>
        float Stepper(RectTransform parent, float x, float y, string name, long ms, Action<long> set)
        {
            var l = Label(parent, name, x, y + 6f, 140f, 13f, Cream, TextAlignmentOptions.Left);
            float nw = Mathf.Min(140f, l.GetPreferredValues(name).x + 6f);
            l.rectTransform.sizeDelta = new Vector2(nw, l.rectTransform.sizeDelta.y);
            x += nw + 6f;
            Rounded(parent, "Step", x, y, 160f, 36f, Chip, 10f);
            IconBtn(parent, "minus", x + 2f,  y + 2f, 32f, Cream, () => set(Math.Max(-5000, ms - 100)), null, 0.5f);
            Label(parent, Shift(ms), x + 34f, y + 6f, 92f, 13f, ms == 0 ? Faded : Gold, TextAlignmentOptions.Center);
            IconBtn(parent, "plus",  x + 126f, y + 2f, 32f, Cream, () => set(Math.Min(5000, ms + 100)), null, 0.5f);
            return x + 160f;
        }

        /// <summary>Icon over title over note, centred at a y offset from the panel's middle.</summary>
        void Center(RectTransform parent, string icon, string title, string note, float dy = 0f)
        {
            // m is the panel's vertical middle shifted by dy. The icon sits 110 above it, the
            // title 54 above, and the wrapping note 18 above in an 880 × 60 box.
            float m = NowH / 2 + dy;
            IconImg(parent, icon, ListW / 2 - 22f, m - 110f, 44f, Faded);
            Label(parent, title, 0f, m - 54f, ListW, 24f, Cream, TextAlignmentOptions.Center);
            var l = Label(parent, note, 60f, m - 18f, 880f, 15f, Faded, TextAlignmentOptions.Center);
            l.textWrappingMode = TextWrappingModes.Normal;
            l.rectTransform.sizeDelta = new Vector2(880f, 60f);
        }

        /// <summary>
        /// Runs each frame while the panel is open on the Now tab. It swaps in the cover, restyles
        /// the active lyric line and eases the scroll toward it.
        /// </summary>
        void UpdateNow(float dt)
        {
            if (!Open || tab != TabNow || nowRoot == null) return;
            // The show/hide signature is checked every 10 frames, not every frame.
            if (Time.frameCount % 10 == 0 && NowStamp() != nowStamp) { ShowNow(); return; }
            var plugin = Plugin.Instance;
            var player = plugin.Player;
            if (nowCover != null)
            {
                // The loaded cover is used only if its key matches the current track's CoverUrl.
                // Otherwise a faint placeholder at alpha 0.08 is shown, so a stale cover never
                // sits under a new song.
                var cov = plugin.Cover != null && player.Current != null && plugin.CoverKey == player.Current.CoverUrl ? plugin.Cover : null;
                if (nowCover.texture != cov) nowCover.texture = cov;
                nowCover.color = cov != null ? Color.white : new Color(1f, 1f, 1f, 0.08f);
            }
            if (nowLyrics == null || nowLines.Count == 0 || nowLyrView == null) return;
            long p = player.PositionMs;
            int active = -1;
            // active becomes the last line whose TimeMs is at or before the position, or −1 before
            // the first line. The early break relies on the lines being in time order.
            for (int i = 0; i < nowLines.Count; i++) { if (nowLyrics.Lines[i].TimeMs > p) break; active = i; }
            // Lines are restyled only when the active line changes. The old line returns to faded
            // cream at 25 pt and the new one becomes white at 30 pt.
            if (active != nowLine)
            {
                if (nowLine >= 0 && nowLine < nowLines.Count) { nowLines[nowLine].color = A(Cream, 0.32f); nowLines[nowLine].fontSize = 25f; }
                if (active >= 0) { nowLines[active].color = White; nowLines[active].fontSize = 30f; }
                nowLine = active;
            }
            float target = Mathf.Max(0f, Mathf.Max(0, active) * LineH + 28f - nowLyrView.sizeDelta.y / 2);
            // A negative nowScroll jumps straight to the target. Otherwise each frame covers 1 −
            // e^(−9·dt) of the gap, about 14% at 60 fps, so the easing speed does not depend on
            // frame rate.
            nowScroll = nowScroll < 0 ? target : Mathf.Lerp(nowScroll, target, 1 - Mathf.Exp(-dt * 9f));
            nowLyrContent.anchoredPosition = new Vector2(0f, nowScroll);
        }

        /// <summary>[ / ]: push the lyrics earlier/later. The panel never pauses the game.</summary>
        internal void NudgeFollow(int dir)
        {
            var mp = Plugin.Instance.Player;
            // Lyrics for in-game songs are not shifted; the press only raises a toast.
            if (!mp.Following) { Toast(T("游戏内放歌，歌词和声音本来就对齐，不用调", "In-game songs are already in time")); return; }
            string name = SystemPlayer.AppName(mp.FollowApp);
            // dir ±1 moves the per-app offset by 100 ms, clamped to ±5000. For example, from 4900
            // one press gives 5000 and further presses stay there. was is kept so Undo can put
            // back the earlier value.
            long was = Plugin.AppOffsetOf(name), ms = Math.Max(-5000L, Math.Min(5000L, was + (long)dir * 100));
            Plugin.SetAppOffset(name, ms);
            Toast(name + T(" 的歌词：", ": lyrics ") + Shift(ms), T("撤回", "Undo"), () => Plugin.SetAppOffset(name, was));
        }

        Vector2 MousePanel()
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(panel, Input.mousePosition, null, out var lp);
            // The 640 and 400 offsets move the panel-local point to a top-left origin, with y
            // growing downward, which is the frame ShowPop uses.
            return new Vector2(lp.x + 640f, 400f - lp.y);   // panel-local, top-left origin
        }

        // ── actions that reach real rows ─────────────────────────────────────
        // Shown at the row's right edge only while it is hovered or picked, so the common case
        // (scanning titles) keeps its clean look.
        void RowActions(RowRef r, Track t, int k, bool queue)
        {
            // Adds a 116 × 36 strip of three 36-wide buttons, anchored 8 in from the row's right
            // edge and centred vertically.
            var rt = (RectTransform)r.B.transform;
            var acts = Node(rt, "Acts");
            acts.anchorMin = acts.anchorMax = new Vector2(1f, 0.5f); acts.pivot = new Vector2(1f, 0.5f);
            acts.anchoredPosition = new Vector2(-8f, 0f);
            acts.sizeDelta = new Vector2(116f, 36f);
            // Hidden until the row is hovered or picked.
            var grp = acts.gameObject.AddComponent<CanvasGroup>();
            // RowHover shows the strip on hover, and its Picked check keeps it visible while the
            // keyboard highlight is on this row. r.Acts is stored so Pick can show or hide the
            // same group.
            grp.alpha = 0f;
            IconBtn(acts, "play",    0f,  0f, 36f, Cream, () => r.B.onClick.Invoke(), Chip, 0.42f);
            IconBtn(acts, "upnext", 40f,  0f, 36f, Cream, () => PlayNext(t), Chip, 0.48f);
            // Queue rows offer removal by queue index k. Other rows open the menu with −1, so the
            // menu has no remove item.
            if (queue) IconBtn(acts, "x",    80f, 0f, 36f, Cream, () => RemoveQ(k), Chip, 0.46f);
            else       IconBtn(acts, "more", 80f, 0f, 36f, Cream, () => TrackMenu(t, -1), Chip, 0.5f);
            var hover = r.B.gameObject.AddComponent<RowHover>();
            hover.Acts = grp;
            hover.Picked = () => selRow >= 0 && selRow < rows.Count && rows[selRow] == r;
            r.Acts = grp;
        }

        void TrackMenu(Track t, int queueIndex)
        {
            var m = MousePanel();
            // Only the first artist is searched, split on '/', '、' or ','. The name is empty when
            // nothing is left after the split.
            string[] names = t.Artists.Split(new[] { '/', '、', ',' }, StringSplitOptions.RemoveEmptyEntries);
            string artist = names.Length > 0 ? names[0].Trim() : "";
            ShowPop(m.x, m.y, 280f, false, r =>
            {
                float yy = 6f;
                // k is looked up in shown when the menu is built. If the track is not shown, the
                // Play item does nothing.
                int k = shown.IndexOf(t);
                yy = PopItem(r, yy, "play",    T("播放", "Play"),              "Enter",       false, () => { if (k >= 0 && k < rows.Count) rows[k].B.onClick.Invoke(); });
                yy = PopItem(r, yy, "upnext",  T("下一首播放", "Play next"),    "Shift+Enter", false, () => PlayNext(t));
                yy = PopItem(r, yy, "plus",    T("加到队列末尾", "Add to the end"),       "",   false, () => AddEnd(t));
                yy = PopItem(r, yy, "search",  T("搜索「", "Search \"") + artist + T("」", "\""), "", false, () => Search(artist));
                if (queueIndex >= 0) yy = PopItem(r, yy, "x", T("从队列删除", "Remove from queue"), "", false, () => RemoveQ(queueIndex));
                return yy + 6f;
            });
        }

        // ── queue editing ────────────────────────────────────────────────────
        // Each edit snapshots the queue first so its toast can undo it.
        void PlayNext(Track t)
        {
            var pl = Plugin.Instance.Player;
            // Solo covers an empty queue, no current song, or following an outside app. In that
            // case no undo toast is offered, and follow mode is switched off first if it is on.
            bool solo = pl.Queue.Count == 0 || pl.Current == null || pl.Following;
            var snap = new List<Track>(pl.Queue); int idx = pl.Index;
            // Detach from following when this starts playback.
            if (follow && solo) SetFollow(false);
            pl.PlayNext(t);
            if (!solo) Toast(T("下一首播放：", "Up next: ") + t.Name, T("撤销", "Undo"), () => UndoQueue(snap, idx));
            if (tab == TabQueue) ShowQueue(true);
        }
        void AddEnd(Track t)
        {
            var pl = Plugin.Instance.Player;
            // With an empty queue or nothing playing, appending would have nothing to follow, so
            // the song goes through PlayNext instead.
            if (pl.Queue.Count == 0 || pl.Current == null) { PlayNext(t); return; }   // an empty list becomes just this song
            var snap = new List<Track>(pl.Queue); int idx = pl.Index;
            pl.Queue.Add(t);
            Toast(T("已加到队列末尾：", "Added to the end: ") + t.Name, T("撤销", "Undo"), () => UndoQueue(snap, idx));
            if (tab == TabQueue) ShowQueue(true);
        }
        void RemoveQ(int i)
        {
            var pl = Plugin.Instance.Player;
            if (i < 0 || i >= pl.Queue.Count) return;
            var snap = new List<Track>(pl.Queue); int idx = pl.Index;
            string name = pl.Queue[i].Name;
            // When RemoveAt refuses, which the toast says happens for the playing song, the
            // snapshot is dropped and no undo is offered.
            if (!pl.RemoveAt(i)) { Toast(T("正在放的这首不能删，先切到别的歌", "The song playing can't be removed")); return; }
            Toast(T("已从队列删除：", "Removed: ") + name, T("撤销", "Undo"), () => UndoQueue(snap, idx));
            ShowQueue(true);
        }
        void ClearQueue()
        {
            var pl = Plugin.Instance.Player;
            // A queue of 0 or 1 songs has nothing to clear around the playing song.
            if (pl.Queue.Count <= 1) return;
            var snap = new List<Track>(pl.Queue); int idx = pl.Index;
            pl.KeepOnlyCurrent();
            Toast(T("已清空队列（正在放的留着）", "Queue cleared (the song playing stays)"), T("撤销", "Undo"), () => UndoQueue(snap, idx));
            ShowQueue(true);
        }

        // If the song changed, the saved slot is gone: put the list back and let playback run on.
        void UndoQueue(List<Track> snap, int idx)
        {
            var pl = Plugin.Instance.Player;
            // The copy is restored with its index only if the song at the saved index still has
            // the current song's Uid. For example, if the copy was taken with song A playing at
            // index 2 and A is still current, the call is RestoreQueue(snap, 2). With nothing
            // playing the copy is restored with −1.
            if (pl.Current != null && idx >= 0 && idx < snap.Count && snap[idx].Uid == pl.Current.Uid) pl.RestoreQueue(snap, idx);
            else if (pl.Current == null) pl.RestoreQueue(snap, -1);
            else { Toast(T("已经换歌了，撤销不了", "The song has changed; can't undo")); return; }
            if (tab == TabQueue) ShowQueue(true);
        }

        // ── queue reordering ─────────────────────────────────────────────────
        // A grip at the row's left edge; dropping it moves the song to the gap under the pointer.
        void QueueGrip(RowRef r, int k)
        {
            var grip = Node((RectTransform)r.B.transform, "Grip");
            grip.anchorMin = new Vector2(0f, 0f); grip.anchorMax = new Vector2(0f, 1f);   // hugs the thumb
            grip.pivot = new Vector2(0f, 0.5f); grip.anchoredPosition = Vector2.zero; grip.sizeDelta = new Vector2(22f, 0f);
            // The almost fully transparent image at alpha 0.001 gives the grip a raycast target,
            // so it can be dragged while staying invisible.
            grip.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.001f);
            IconImg(grip, "grip", 0f, 12f, 22f, Faded);
            var d = grip.gameObject.AddComponent<RowDrag>(); d.From = k;
            d.Moved = y => ShowDrop(DropIndex(y));
            // to is a gap index. Gaps below row k shift up by one once k is taken out. For
            // example, dragging k = 1 to gap 4 moves the song to 3, while gaps 1 and 2 both
            // resolve to 1 and cause no move.
            d.Dropped = y => { int to = DropIndex(y); HideDrop(); if (to > k) to--; if (to != k) { Plugin.Instance.Player.Move(k, to); ShowQueue(true); } };
        }

        // Which row gap (0..count) the pointer is over, from its screen y.
        int DropIndex(float screenY)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(listContent, new Vector2(0f, screenY), null, out var lp);
            // The gap is the pointer's depth below the top of the list in rows, rounded and
            // clamped to 0..rows.Count. For example, 2.4 rows down gives gap 2.
            return Mathf.Clamp(Mathf.RoundToInt(-lp.y / RowH), 0, rows.Count);
        }
        void ShowDrop(int i)
        {
            if (dropLine == null)
            {
                dropLine = Node(listContent, "Drop");
                dropLine.anchorMin = new Vector2(0f, 1f); dropLine.anchorMax = new Vector2(1f, 1f); dropLine.pivot = new Vector2(0.5f, 0.5f);
                // raycastTarget is off so the line never catches the pointer mid-drag.
                var im = dropLine.gameObject.AddComponent<Image>(); im.color = Gold; im.raycastTarget = false;
            }
            // The line is created once and reused. Moving it last makes it draw above the rows.
            dropLine.gameObject.SetActive(true); dropLine.SetAsLastSibling();
            dropLine.anchoredPosition = new Vector2(0f, -i * RowH + 1f);
            dropLine.sizeDelta = new Vector2(0f, 3f);
        }
        void HideDrop() { if (dropLine != null) dropLine.gameObject.SetActive(false); }

        // ── keyboard highlight ───────────────────────────────────────────────
        void PickRow(int dir)
        {
            if (rows.Count == 0) return;
            int from = selRow;
            // With no highlight, the first press picks the first row (down) or the last row (up).
            // After that it clamps at the ends and does not wrap.
            selRow = Mathf.Clamp(selRow < 0 ? (dir > 0 ? 0 : rows.Count - 1) : selRow + dir, 0, rows.Count - 1);
            if (from >= 0 && from < rows.Count) Pick(rows[from], false);
            Pick(rows[selRow], true);
            ScrollTo(selRow);
        }

        // Gold outline + the row's actions show.
        void Pick(RowRef r, bool on)
        {
            if (r == null || r.B == null) return;
            var ol = r.B.GetComponent<Outline>();
            // The outline is added on the row's first pick and afterwards only toggled.
            if (ol == null) { ol = r.B.gameObject.AddComponent<Outline>(); ol.effectColor = A(Gold, 0.7f); ol.effectDistance = new Vector2(2f, -2f); }
            ol.enabled = on;
            if (r.Acts != null) r.Acts.alpha = on ? 1f : 0f;
        }

        // Enter on the highlighted row: with `next`, a row holding a song queues it up next;
        // otherwise the row is clicked.
        void PickedEnter(bool next)
        {
            if (selRow < 0 || selRow >= rows.Count) return;
            // Shift+Enter queues a song only for a row inside shown with a non-empty Id. Any other
            // row is simply clicked.
            if (next && selRow < shown.Count && rows[selRow].Id.Length > 0) { PlayNext(shown[selRow]); return; }
            rows[selRow].B.onClick.Invoke();
        }

        /// <summary>
        /// True when T returns its first argument.
        /// </summary>
        static bool Chinese => T("1", "0") == "1";
        static string OnOff(bool on) => on ? "<color=#7BD86B>" + T("开", "on") + "</color>" : "<color=#9E9A88>" + T("关", "off") + "</color>";
        static string Pct(float v) => Mathf.RoundToInt(v * 100).ToString() + "%";

        void Group(string name) => curGroup = name;
        /// <summary>
        /// A header only sets the group name, and every setting added afterwards is tagged with it.
        /// </summary>
        void AddHeader(string name) => Group(name);

        void Add(Setting s) { s.Group = curGroup; settings.Add(s); }
        /// <summary>
        /// A toggle goes through the integer interface as 1 for true and 0 for false.
        /// </summary>
        void AddSetting(string name, string hint, ConfigEntry<bool> e) => Add(new Setting { Name = name, Hint = hint, Kind = KToggle, GetI = () => e.Value ? 1 : 0, SetI = v => e.Value = v != 0 });
        void AddCycle<TEnum>(string name, string hint, ConfigEntry<TEnum> e, params string[] labels) where TEnum : struct => AddChoice(name, hint, e, null, labels);
        /// <summary>
        /// The enum is read and written by its integer value, and after runs only after a write.
        /// AddCycle is the same call without a callback.
        /// </summary>
        void AddChoice<TEnum>(string name, string hint, ConfigEntry<TEnum> e, Action after, params string[] labels) where TEnum : struct
            => Add(new Setting { Name = name, Hint = hint, Kind = KChoice, Labels = labels, GetI = () => Convert.ToInt32(e.Value), SetI = i => { e.Value = (TEnum)Enum.ToObject(typeof(TEnum), i); after?.Invoke(); } });
        /// <summary>A value only on the listed grid points: a stepper over those,
        /// and an off-grid stored value lands on the nearest one.</summary>
        void AddSteps(string name, string hint, ConfigEntry<float> e, float[] values, string[] labels)
        {
            // Picks the grid point closest to the stored value, and a tie keeps the earlier index.
            // For example, with values {0.5, 1, 2} a stored 1.4 picks 1, since 0.4 is closer than
            // 0.6.
            Func<int> idx = () => { int b = 0; for (int i = 1; i < values.Length; i++) if (Mathf.Abs(values[i] - e.Value) < Mathf.Abs(values[b] - e.Value)) b = i; return b; };
            Add(new Setting { Name = name, Hint = hint, Kind = KChoice, Labels = labels, GetI = idx, SetI = i => e.Value = values[i] });
        }
        void AddNum(string name, string hint, ConfigEntry<float> e, float min, float max, float step, Func<float, string> show)
            => Add(new Setting { Name = name, Hint = hint, Kind = KNum, GetF = () => e.Value, SetF = v => e.Value = v, Min = min, Max = max, Step = step, Show = show });
        void AddButton(string name, string hint, string button, Action click)
            => Add(new Setting { Name = name, Hint = hint, Kind = KButton, ButtonText = button, Click = click });
        void AddKey(string name, string hint, ConfigEntry<KeyCode> e) => Add(new Setting { Name = name, Hint = hint, Kind = KKey, Key = e });
        void AddInfo(string name, string hint) => Add(new Setting { Name = name, Hint = hint, Kind = KInfo });
    }
}
