/*
 * Builds and drives the pages of an in-game music panel: a QR sign-in overlay, tab switching,
 * source chips, home and playlist lists, the queue, search and a listening page that follows a
 * music player running on the PC. Show builds the UI on first open and switches raycast blocking,
 * while SetTab resets shared page state and hands off to one renderer per tab. Background loads go
 * through Jobs.Run and capture listVersion (and searchVersion for search), so a result is drawn
 * only if no tab switch or newer request has happened since. Home and playlist results are cached
 * per source id, and the listening page redraws itself after each click and records a state stamp.
 */
using System;
using System.Collections.Generic;
using ImmersiveMusic.Core;
using ImmersiveMusic.UnityLayer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveMusic.Peak
{
    internal partial class PlayerPanel : MonoBehaviour
    {
        /// <summary>Sign-in for the selected source (QR code).</summary>
        private void BuildLogin()
        {
            // The sign-in overlay covers the whole panel and starts hidden (see the end of this
            // method); CloseLogin hides it again.
            loginBox = Node(panel, "Login");
            Stretch(loginBox);
            loginBox.gameObject.AddComponent<Image>().color = new Color(0.07f, 0.065f, 0.055f, 1);
            loginTitle = Text(loginBox, T("用网易云音乐 App 扫码登录", "Scan with the NetEase Cloud Music app"), 32,
                Cream, TextAlignmentOptions.Center, new Vector2(0.5f, 1), new Vector2(0, -80), new Vector2(900, 56));
            var qr = Node(loginBox, "QR");
            Place(qr, new Vector2(0.5f, .5f), new Vector2(0, 20), new Vector2(380, 380));
            qrImage = qr.gameObject.AddComponent<RawImage>();
            // Three source tabs centred on the box: (i - 1) * 140 gives x offsets of -140, 0 and
            // 140. Sources.Ids must hold at least three entries, and because id is declared inside
            // the loop each button's lambda keeps its own source.
            for (var i = 0; i < 3; i++)
            {
                var id = Sources.Ids[i];
                loginTabs[i] = Banner(loginBox, Sources.Name(id, Chinese), GreyP, GreyB, new Vector2(0.5f, 1),
                    new Vector2((i - 1) * 140f, -150), new Vector2(130, 46), 20, () => StartLogin(id));
            }
            // Wrapped text block placed to the right of the QR code.
            loginGain = Text(loginBox, "", 18, Cream, TextAlignmentOptions.TopLeft,
                new Vector2(0.5f, .5f), new Vector2(390, 10), new Vector2(320, 260));
            loginGain.textWrappingMode = TextWrappingModes.Normal;
            loginGain.lineSpacing = 18;
            loginStatus = Text(loginBox, "", 24, Faded, TextAlignmentOptions.Center,
                new Vector2(0.5f, 0), new Vector2(0, 150), new Vector2(900, 42));
            // "New code" reads loginSource when clicked, so it restarts sign-in for whichever
            // source is current at that moment rather than a source fixed at build time.
            Banner(loginBox, T("换一个码", "New code"), BlueP, BlueB, new Vector2(0.5f, 0), new Vector2(-110, 80),
                new Vector2(190, 52), 22, () => StartLogin(loginSource));
            Banner(loginBox, T("关闭", "Close"), GreyP, GreyB, new Vector2(0.5f, 0), new Vector2(110, 80),
                new Vector2(190, 52), 22, CloseLogin);
            loginBox.gameObject.SetActive(false);
        }

        /// <summary>
        /// Clears polling before hiding, so anything that checks the flag stops along with the
        /// overlay.
        /// </summary>
        private void CloseLogin()
        {
            polling = false;
            loginBox.gameObject.SetActive(false);
        }

        internal void Toggle() { Show(!Open); }

        /// <summary>
        /// Open or close the panel.
        ///
        /// Opening builds it on first use and only reports success if it was
        /// actually built.
        /// </summary>
        internal bool Show(bool open)
        {
            // Building happens only on an open request while unbuilt; if Resolve fails, the method
            // returns false and Open is left unchanged.
            if (open && !built)
            {
                if (!Resolve()) return false;
                Build();
            }
            var was = Open;
            // Open can only become true once the panel is built; closing an unbuilt panel just
            // leaves it false.
            Open = open && built;
            // The probe event fires only on a closed-to-open transition, not on repeated
            // Show(true) calls.
            if (Open && !was) Probe.Event("panel");
            if (built)
            {
                // Opening activates the panel object, but closing does not deactivate it here;
                // when closed, the group simply stops blocking raycasts.
                if (Open) panel.gameObject.SetActive(true);
                group.blocksRaycasts = Open;
                if (Open && !was)
                {
                    // On each fresh open, lastCurrentId is cleared and an open queue tab is
                    // redrawn, so the queue reflects changes made while the panel was closed.
                    lastCurrentId = null;
                    if (tab == TabQueue) SetTab(TabQueue);
                    // Typing is the whole point, so put the caret in the search
                    // box as soon as it is shown. Only when nothing has been
                    // searched yet and nothing is playing.
                    if (tab == TabSearch && shownSearch == null && Plugin.Instance.Player.Current == null) focusFrame = Time.frameCount + 2;
                }
                if (!Open)
                {
                    // On close, any pending prompt is ended, the scheduled caret focus is
                    // cancelled and the search box loses focus, so typed keys stop going into it.
                    EndAsk();
                    focusFrame = 0;
                    if (input.isFocused) input.DeactivateInputField();
                }
            }
            // Runs on every call, whether the panel is opening, closing or unbuilt.
            PanelInputPatch.Apply();
            return Open;
        }

        internal void SetTab(int t)
        {
            // Prompts, popups and the open playlist are dropped, and listVersion is bumped so
            // loads started for the previous page are ignored when they finish. Calling SetTab
            // with the current tab is how pages are refreshed (SetMusicSource, SetSource,
            // AccountChanged).
            EndAsk();
            HideLook();
            ClosePop();
            tab = t;
            openList = null;
            listVersion++;
            MarkNav();
            // Source chips appear only on the search, playlist and home tabs; the text input
            // appears only on search.
            var showChips = t == TabSearch || t == TabMine || t == TabHome;
            input.gameObject.SetActive(t == TabSearch);
            PlaceInput(false);
            HideSetNav();
            keyWait = null;
            chipRow.gameObject.SetActive(showChips);
            MarkSource();
            heading.gameObject.SetActive(t != TabSearch);
            PlaceHeading(false);
            backButton.gameObject.SetActive(false);
            Clear(headRight);
            var now = t == TabNow;
            nowRoot.gameObject.SetActive(now);
            listView.gameObject.SetActive(!now);
            // An empty Fill clears the rows before the page-specific renderer below draws
            // anything.
            Fill(new List<Track>(), "", false);
            listenShown = false;
            switch (t)
            {
                case TabNow:
                    heading.text = T("正在播放", "Now playing");
                    ShowNow();
                    break;
                case TabSearch:
                    // Returning to search shows the last kept results instead of the prompt.
                    if (shownSearch != null) Fill(shownSearch, T("没有找到", "Nothing found"));
                    else status.text = T("搜一首歌开始吧", "Search for a song to start");
                    break;
                case TabMine: ShowMine(); break;
                case TabHome: ShowHome(); break;
                case TabQueue: ShowQueue(false); break;
                case TabSettings: ShowSettings(false); break;
            }
        }

        /// <summary>The page name, moved right when a back button is shown and narrower on the list pages.</summary>
        private void PlaceHeading(bool back)
        {
            var r = (RectTransform)heading.transform;
            // Example on the home tab without a back button: left = SideW + 30 and width 440, so
            // the centre sits at SideW + 250.
            var left = SideW + (back ? 128f : 30f);
            r.sizeDelta = new Vector2(tab == TabHome || tab == TabMine ? 440 : 640, RowH);
            r.anchoredPosition = new Vector2(left + r.sizeDelta.x / 2, -42);
        }

        internal void SetMusicSource(string id)
        {
            // The listen id only switches following on. On the search tab only searchSrc changes,
            // and the search is re-run if the box holds text; on other tabs AllId is ignored, and
            // a new source redraws the home or playlist page.
            if (id == ListenId) { SetFollow(true); return; }
            if (tab == TabSearch)
            {
                if (searchSrc == id) return;
                searchSrc = id;
                MarkSource();
                if (input.text.Trim().Length > 0) DoSearch();
                return;
            }
            if (id == AllId || source == id) return;
            source = id;
            MarkSource();
            RefreshHeader();
            if (tab == TabHome || tab == TabMine) SetTab(tab);
        }

        internal void SetFollow(bool on)
        {
            // A no-op when the state is unchanged, so the stop and toast below happen only on a
            // real switch.
            if (follow == on) return;
            follow = on;
            var mp = Plugin.Instance.Player;
            if (on)
            {
                // Turning following on also enables the saved FollowSystem setting and stops the
                // in-game player if it is busy.
                if (!Plugin.FollowSystem.Value) Plugin.FollowSystem.Value = true;
                if (mp.OwnBusy)
                {
                    mp.Stop();
                    Toast(T("已停下游戏内播放，改为跟随电脑上的播放器", "Stopped the in-game player; following this PC's player"), null, null);
                }
            }
            // The system listener is re-enabled or disabled from ListeningWanted on every switch,
            // in either direction.
            Plugin.Instance.System.Enabled = Plugin.Instance.ListeningWanted();
            if (!on && mp.Following) mp.StopFollowing();
            RefreshHeader();
            if (tab == TabNow) ShowNow();
        }

        private string SourceName { get { return Sources.Name(source, Chinese); } }

        private static bool BridgeMissing
        {
            // True when the listener's problem text begins with "missing " (ordinal compare); the
            // listening page then shows a short fixed message instead of the raw problem.
            get { return Plugin.Instance.System.Problem.StartsWith("missing ", StringComparison.Ordinal); }
        }

        internal int Tab { get { return tab; } }

        internal int RowCount { get { return rows.Count; } }

        /// <summary>
        /// Returns an empty string before the status text exists.
        /// </summary>
        internal string StatusText { get { return status != null ? status.text : ""; } }

        /// <summary>
        /// Returns null when nothing is cached for the id; home results are only cached when more
        /// than two playlists came back.
        /// </summary>
        internal List<Playlist> HomeLoaded(string id)
        {
            List<Playlist> lists;
            return homeCache.TryGetValue(id, out lists) ? lists : null;
        }

        internal void OpenList(Playlist p) { OpenPlaylist(p); }

        /// <summary>
        /// Starts from no selection (-1) and steps the selection down n times through PickRow(1).
        /// </summary>
        internal void TestPick(int n)
        {
            selRow = -1;
            for (var i = 0; i < n; i++) PickRow(1);
        }

        internal void PlayShown(int i)
        {
            // Out-of-range indices are ignored; PlayFrom receives a new list, so later changes to
            // shown do not alter it.
            if (i >= 0 && i < shown.Count) PlayFrom(new List<Track>(shown), i);
        }

        internal void TestMenu(int which)
        {
            // Negative values close the popup, and -2 also closes sign-in. 0 opens the account
            // menu, 1 the mode menu, 2 shows a sample toast whose Undo does nothing, and 3 opens
            // the app menu at a fixed spot; other values do nothing.
            if (which < 0)
            {
                ClosePop();
                if (which == -2) CloseLogin();
                return;
            }
            if (which == 0) { AccountMenu(); return; }
            if (which == 1) { ModeMenu(); return; }
            if (which == 2)
            {
                Toast(T("已设为下一首：晴天", "Up next: Sunny"), T("撤销", "Undo"), () => { });
                return;
            }
            if (which == 3) ShowPop(626, 66, 380, false, r => AppMenu(r));
        }

        internal void AccountChanged()
        {
            RefreshHeader();
            // Only the "" source is refetched: its cached home and playlist entries are dropped
            // and the page is redrawn, and only while such a page is shown with no playlist open.
            if (built && source == "" && (tab == TabMine || tab == TabHome) && openList == null)
            {
                homeCache.Remove(""); mineCache.Remove("");
                SetTab(tab);
            }
        }

        private void ShowHome()
        {
            heading.text = SourceName + T(" · 首页", " · Home");
            var from = source;
            List<Playlist> cached;
            // A cache hit draws at once with no loading text.
            if (homeCache.TryGetValue(from, out cached)) { ShowLists(cached, T("这里暂时没有内容", "Nothing here right now")); return; }
            status.text = T("加载中…", "Loading…");
            // v captures the list version; SetTab bumps it, so an older load neither draws nor
            // reports its error once the page has changed.
            var v = listVersion;
            Jobs.Run(() => Plugin.Instance.Sources.Home(from),
                lists =>
                {
                    // Lists of two or fewer playlists are not cached, so they are fetched again on
                    // the next visit. Drawing also requires that the tab and source still match.
                    if (lists.Count > 2) homeCache[from] = lists;
                    if (v == listVersion && tab == TabHome && source == from) ShowLists(lists, T("这里暂时没有内容", "Nothing here right now"));
                },
                e => { if (v == listVersion) Error(e); });
        }

        private void ShowMine()
        {
            heading.text = SourceName + T(" · 我的歌单", " · My playlists");
            var from = source;
            var all = Plugin.Instance.Sources;
            // The "" source counts as logged in only when the NetEase account is logged in and a
            // user profile is loaded; other sources are asked directly.
            var loggedIn = from == "" ? all.Netease.LoggedIn && Plugin.Instance.Me != null : all.LoggedIn(from);
            if (!loggedIn)
            {
                // Expired and never-logged-in sources get different text and button labels; the
                // button sits at half the list height plus 40.
                status.text = all.Expired(from) ? T(SourceName + " 的登录过期了，重新扫一下就好", SourceName + " login expired — scan again")
                    : T("登录 " + SourceName + " 后，这里显示你的歌单", "Log in to " + SourceName + " to see your playlists");
                Pill(listContent, all.Expired(from) ? T("重新扫码", "Scan again") : T("扫码登录 ", "Log in to ") + SourceName, 390,
                    listView.sizeDelta.y / 2 + 40, 220, 44, true, () => StartLogin(from), 17);
                return;
            }
            List<Playlist> mine;
            if (mineCache.TryGetValue(from, out mine)) { ShowLists(mine, T("没有歌单", "No playlists")); return; }
            status.text = T("加载中…", "Loading…");
            var v = listVersion;
            // A user id of 0 is passed when no profile is loaded.
            var uid = Plugin.Instance.Me != null ? Plugin.Instance.Me.UserId : 0L;
            Jobs.Run(() => all.Mine(from, uid),
                lists =>
                {
                    // Unlike home, playlist results are always cached, even when empty.
                    mineCache[from] = lists;
                    if (v == listVersion && tab == TabMine && source == from) ShowLists(lists, T("没有歌单", "No playlists"));
                },
                e => { if (v == listVersion) Error(e); });
        }

        private static string ListName(Playlist p)
        {
            // Known kinds get fixed localised names; any other kind shows the playlist's own name.
            switch (p.Kind)
            {
                case "daily": return T("每日推荐", "Daily picks");
                case "new": return T("新歌速递", "New songs");
                case "liked": return T("我喜欢", "Liked songs");
                default: return p.Name;
            }
        }

        private static string ListNote(Playlist p)
        {
            switch (p.Kind)
            {
                case "daily": return T("按你的口味挑的，每天更新", "Picked for you, new every day");
                case "new": return T("刚发行的歌", "Just released");
                case "liked": return T("你点过喜欢的歌", "Songs you liked");
                case "top": return T("排行榜", "Chart") + (p.Note.Length > 0 ? " · " + p.Note : "");
            }
            // Unknown kinds show their note; without a note, playlists the user does not own are
            // labelled as saved and owned ones get an empty note.
            return p.Note.Length > 0 ? p.Note : (p.Mine ? "" : T("收藏的歌单", "saved"));
        }

        private void ShowLists(List<Playlist> lists, string empty)
        {
            ClearRows();
            status.text = lists.Count == 0 ? empty : "";
            var top = 0f;
            // Preload the glyphs the rows will use.
            var glyphs = new System.Text.StringBuilder("0123456789·");
            foreach (var p in lists) glyphs.Append(ListName(p)).Append(ListNote(p)).Append(T(" 首", " songs"));
            // Logged out or expired on the home page, a sign-in prompt takes the first row and pushes
            // the lists down one row.
            if (tab == TabHome && (!Plugin.Instance.Sources.LoggedIn(source) || Plugin.Instance.Sources.Expired(source)))
            {
                var from = source;
                var dead = Plugin.Instance.Sources.Expired(from);
                Row(top, "", "<color=#F1C100>" + (dead ? SourceName + T(" 的登录过期了，点这里重新扫码", " login expired — click to scan again")
                    : T("登录 ", "Log in to ") + SourceName + T("，解锁每日推荐和你的歌单", " for daily picks and your playlists")) + "</color>",
                    T("扫码 10 秒", "takes 10 s"), "", () => StartLogin(from), null, 400, 84, 0);
                top += RowH;
            }
            Plugin.PreloadGlyphs(font, glyphs.ToString());
            for (var i = 0; i < lists.Count; i++)
            {
                var p = lists[i];
                // The song count is left blank when it is zero or unknown.
                var count = p.Count > 0 ? p.Count + T(" 首", " songs") : "";
                Row(top, (i + 1).ToString(), ListName(p), ListNote(p), count, () => OpenPlaylist(p), null, 400, 84, 0);
                top += RowH;
            }
            // Content height is rows × RowH; for example, a sign-in row plus five lists gives 6 ×
            // RowH. The scroll position is reset to the top.
            listContent.sizeDelta = new Vector2(0, top);
            listContent.anchoredPosition = Vector2.zero;
        }

        private void ShowQueue(bool keepScroll)
        {
            var mp = Plugin.Instance.Player;
            // The drag hint and the Clear button appear only when the queue holds more than one
            // track.
            heading.text = T("播放队列", "Queue") + Count(mp.Queue.Count) + (mp.Queue.Count > 1
                ? "  <size=60%><color=#9E9A88>" + T("按住左边的把手拖动排序", "drag the handle to reorder") + "</color></size>" : "");
            Clear(headRight);
            if (mp.Queue.Count > 1) Pill(headRight, T("清空", "Clear"), 928, 22, 96, 40, false, ClearQueue, 16);
            var empty = mp.Following ? T("正在跟随 ", "Following ") + SystemPlayer.AppName(mp.FollowApp)
                + T("：歌由它来放，这里显示歌词。在别的页点一首歌就切回游戏内播放", ": it plays the song, the game shows the lyrics. Click a song on another page to play in-game again")
                : T("队列是空的：在别的页点一首歌，或右键「下一首播放」", "The queue is empty: click a song elsewhere, or right-click to play it next");
            // Fill receives a copy of the queue; lastQueueCount records the size that was drawn.
            Fill(new List<Track>(mp.Queue), empty, keepScroll);
            lastQueueCount = mp.Queue.Count;
            // Scrolls to the current track unless the caller keeps the scroll position or the
            // index is 0.
            if (!keepScroll && mp.Index > 0) ScrollTo(mp.Index);
        }

        /// <summary>
        /// Zero gives an empty string; for example, 1 gives "1 song" in English, while the Chinese
        /// text uses the same unit for any count.
        /// </summary>
        private static string Count(int n) { return n > 0 ? "  <size=70%><color=#9E9A88>" + n + T(" 首", n == 1 ? " song" : " songs") + "</color></size>" : ""; }

        private void ScrollTo(int row)
        {
            var view = listView.rect.height;
            var content = listContent.sizeDelta.y;
            // Centres the row in the view: with a 600-high view and 100-high rows, row 5 gives 500
            // - 250 = 250, clamped between 0 and the content height minus the view height.
            var y = row * RowH - (view - RowH) * 0.5f;
            listContent.anchoredPosition = new Vector2(0, Mathf.Clamp(y, 0, Mathf.Max(0, content - view)));
        }

        internal void DoSearch()
        {
            var q = input.text.Trim();
            if (q.Length == 0) return;
            Fill(new List<Track>(), T("搜索中…", "Searching…"));
            // listVersion guards drawing and errors against page changes; searchVersion guards
            // only the kept results against newer searches.
            var v = ++listVersion; var sv = ++searchVersion;
            var from = searchSrc;
            // Searching all sources asks for up to 40 results; a single source asks for up to 60.
            Jobs.Run(() => from == AllId ? Plugin.Instance.Sources.SearchAll(q, 40)
                : Plugin.Instance.Sources.Search(from, q, 60),
                list =>
                {
                    // Kept even when the page has moved on, so coming back to search shows the
                    // last results, unless a newer search has been started since.
                    if (sv == searchVersion) shownSearch = list;
                    if (v == listVersion && tab == TabSearch) Fill(list, T("没有找到", "Nothing found"));
                },
                e => { if (v == listVersion) Error(e); });
        }

        /// <summary>
        /// While following, the listen id is reported in place of the browse source.
        /// </summary>
        internal string Source { get { return follow ? ListenId : source; } }

        internal void SetSource(string id)
        {
            // Unlike SetMusicSource, this always sets following explicitly: the listen id jumps to
            // the now-playing tab, AllId changes only the search source, and any other id sets
            // both the search and browse sources.
            if (id == ListenId)
            {
                SetFollow(true);
                if (tab != TabNow) SetTab(TabNow);
                return;
            }
            SetFollow(false);
            if (id == AllId)
            {
                searchSrc = id;
                MarkSource();
                return;
            }
            searchSrc = id;
            if (source != id)
            {
                source = id;
                MarkSource();
                RefreshHeader();
                if (tab == TabHome || tab == TabMine) SetTab(tab);
            }
            else MarkSource();
        }

        private void MarkSource()
        {
            var searching = tab == TabSearch;
            // The first chip is visible only while searching.
            if (chipBtn[0] != null) chipBtn[0].gameObject.SetActive(searching);
            for (var i = 0; i < 4; i++)
            {
                if (chipBtn[i] == null) continue;
                // On the search tab the chip matching searchSrc is highlighted; elsewhere it is
                // the one matching source. The loop expects four chip slots and ChipIds entries.
                var on = ChipIds[i] == (searching ? searchSrc : source);
                chipBtn[i].targetGraphic.color = on ? ChipOn : Chip;
                var label = chipBtn[i].GetComponentInChildren<TextMeshProUGUI>();
                if (label != null) label.color = on ? Gold : Cream;
            }
        }

        internal void Search(string q)
        {
            // Ignored until the panel has been built.
            if (!built) return;
            SetTab(TabSearch);
            input.text = q;
            DoSearch();
        }

        private string ListenStamp()
        {
            var p = Plugin.Instance; var mp = p.Player;
            // Joins every value the listening page shows into one string, so a change in any of
            // them gives a different stamp; the bools and counts are concatenated without
            // separators.
            return p.System.Version + "/" + mp.Following + mp.OwnBusy + mp.FollowSearching + mp.FollowPick + mp.FollowHits.Count
                + mp.LyricsSource + mp.Message + Plugin.FollowSystem.Value + Plugin.FollowAnyApp.Value
                + Plugin.PreferredApp.Value + Plugin.AppOffsets.Value + Plugin.FollowOffset.Value + (mp.Current != null ? mp.Current.Name : "");
        }

        private static string Yel(string s) { return "<color=#F1C100>" + s + "</color>"; }
        private static string Green(string s) { return "<color=#7BD86B>" + s + "</color>"; }

        /// <summary>Draws the listening page; it is drawn again when the listening state changes.</summary>
        private void ShowListen(bool keepScroll)
        {
            var p = Plugin.Instance; var mp = p.Player; var sys = p.System;
            // The scroll offset is read before the rows are cleared, so it can be restored at the
            // end.
            var from = listContent.anchoredPosition;
            ClearRows();
            shown = new List<Track>();
            status.text = "";
            listenShown = true;
            listenSeen = ListenStamp();
            heading.text = T("监听电脑上的播放器", "Listen to this PC's players") + "  <size=70%><color=#9E9A88>" + T("它放歌，游戏里出歌词", "it plays, the game shows the lyrics") + "</color></size>";
            System.Text.StringBuilder glyphs = new System.Text.StringBuilder("0123456789·—/+-.");
            foreach (var a in sys.Apps) glyphs.Append(a.Title).Append(a.Artist).Append(SystemPlayer.AppName(a.Id));
            if (mp.Current != null) glyphs.Append(mp.Current.Name).Append(mp.Current.Artists);
            foreach (var h in mp.FollowHits) glyphs.Append(h.Track.Name).Append(h.Track.Artists);
            Plugin.PreloadGlyphs(font, glyphs.ToString());
            var top = 0f;
            // Each row is placed at top, which then advances by RowH. A click runs the row's
            // action and then redraws this page with the scroll kept; rows with no action do
            // nothing when clicked.
            Action<string, string, string, Action> addRow = (name, hint, state, click) =>
            {
                Row(top, "", name, hint, state, () => { if (click != null) { click(); ShowListen(true); } },
                    null, 600, 150, 0);
                top += RowH;
            };

            // on is read once, so the toggle writes the opposite of the value that was drawn.
            var on = Plugin.FollowSystem.Value;
            addRow(T("监听模式", "Listening"), T("Apple Music、QQ音乐、网易云、酷狗、Spotify… 在放歌时，游戏里显示它的歌词", "Shows lyrics for what Apple Music, Spotify, QQ Music… are playing"), OnOff(on), () => Plugin.FollowSystem.Value = !on);
            if (on)
            {
                var app = mp.Following ? SystemPlayer.AppName(mp.FollowApp) : "";
                // Only one status row is shown, checked in this order: listener unavailable,
                // in-game player busy, following a track, otherwise waiting.
                if (sys.Problem.Length > 0 && !sys.Running)
                    addRow(T("监听不可用", "Not available"), BridgeMissing ? T("这个版本没有附带监听程序", "Not included in this version") : sys.Problem, "", null);
                else if (mp.OwnBusy)
                    addRow(T("游戏内正在放歌", "The in-game player is playing"), T("点这里停掉游戏内播放，改为监听电脑上的播放器", "Click to stop it and listen to the PC's players instead"), Yel(T("切到监听", "switch")), () => mp.Stop());
                else if (mp.Following && mp.Current != null)
                {
                    // The label is chosen in order: still searching, no lyrics, matched word
                    // timing, any source ending in "-yrc", otherwise line timing. It is green when
                    // lyrics exist and yellow otherwise.
                    var wait = mp.FollowSearching ? T("正在找歌词…", "finding lyrics…") : mp.CurrentLyrics == null ? T("没找到歌词", "no lyrics")
                        : mp.LyricsSource == "matched-yrc" ? T("逐字（已匹配）", "word timing (matched)")
                        : mp.LyricsSource.EndsWith("-yrc") ? T("逐字歌词", "word timing") : T("整行歌词", "line timing");
                    addRow(T("正在监听 · ", "Listening · ") + app, mp.Current.Name + " — " + mp.Current.Artists, mp.CurrentLyrics != null ? Green(wait) : Yel(wait), null);
                    if (mp.FollowHits.Count > 0)
                    {
                        // FollowPick indexes the hits and is shown 1-based, for example "2 / 3";
                        // the row can be clicked only when there is more than one hit.
                        var pick = mp.FollowHits[mp.FollowPick];
                        addRow(T("歌词版本", "Lyrics version"), LyricsSearch.SourceName(pick.Source, Chinese) + " · " + pick.Track.Name + " — " + pick.Track.Artists + T("　不对就点这里换下一个", "  (click for the next one if it is wrong)"),
                            Yel((mp.FollowPick + 1) + " / " + mp.FollowHits.Count), mp.FollowHits.Count > 1 ? (Action)(() => mp.NextFollowVersion()) : null);
                    }
                    addRow(T("重新匹配歌词", "Match again"), T("重新去网易云、QQ音乐、酷狗、LRCLIB 找这首歌的歌词", "Look this song up again on NetEase, QQ Music, KuGou and LRCLIB"), "", () => mp.Rematch());
                    // Per-player offset in milliseconds, stepped by 0.1 s and
                    // kept within five seconds either way.
                    var off = Plugin.AppOffsetOf(app);
                    var def = Plugin.DefaultAppOffset(app);
                    var offText = Yel(Secs(off));
                    addRow(app + T(" 歌词提前", " lyrics earlier"), T("点击直接输入秒数（只对 ", "Click and type the seconds (") + app + T(" 生效，会记住）", " only, remembered)") + (def != 0 ? T("；默认 ", "; default ") + Secs(def) : ""), offText + T("  输入", "  type"), () => AskAppOffset(app));
                    // Steps are clamped to the range; for example, 4950 + 100 gives Math.Min(5000,
                    // 5050) = 5000.
                    addRow(T("　提前 0.1 秒", "  0.1 s earlier"), T("歌词比声音慢就点", "When the lyrics lag the sound"), offText, () => Plugin.SetAppOffset(app, Math.Min(5000, off + 100)));
                    addRow(T("　延后 0.1 秒", "  0.1 s later"), T("歌词比声音快就点", "When the lyrics run ahead of the sound"), offText, () => Plugin.SetAppOffset(app, Math.Max(-5000, off - 100)));
                    // Shown only when an offset is set; setting 0 returns the app to the default
                    // shown in the hint.
                    if (off != 0) addRow(T("　恢复默认", "  Back to default"), app + T(" 回到 ", " back to ") + Secs(def), "", () => Plugin.SetAppOffset(app, 0));
                    // The shared offset is stored in seconds; for example, 0.25 becomes 250 ms,
                    // and the hint shows it added to the per-app offset.
                    var every = (long)(Plugin.FollowOffset.Value * 1000f);
                    addRow(T("所有播放器一起提前", "All apps earlier"), T("点击输入秒数；和上面的叠加，实际提前 ", "Click to type; adds to the above, in total ") + Secs(every + off), Yel(Secs(every)) + T("  输入", "  type"), AskAllOffset);
                    if (!sys.HasTimeline) addRow(T("这个播放器不报告进度", "This player reports no position"), T("歌词从切歌那一刻开始计时：中途开始监听的那首可能对不上，下一首就准了", "The clock starts when the song changes: a song joined midway may be off, the next one is right"), "", null);
                }
                else
                    addRow(T("等待播放器开始放歌…", "Waiting for a player to start…"), T("在电脑上的音乐软件里放一首歌就行，不用别的设置", "Just play a song in a music app on this PC"), "", null);

                addRow(Yel(T("— 检测到的播放器 —", "— players found —")), T("点一个只听它；点「自动」谁在放听谁", "Click one to listen to it only; Auto follows whoever plays"), "", null);
                // A null preference is treated like an empty one, meaning Auto.
                var chosen = Plugin.PreferredApp.Value ?? "";
                addRow(T("自动", "Auto"), T("谁在播放就听谁", "Whoever is playing"), chosen.Length == 0 ? Green("●") : "", () => Plugin.PreferredApp.Value = "");
                foreach (var a in sys.Apps)
                {
                    // App ids are matched case-insensitively; clicking the chosen app again clears
                    // the choice back to Auto.
                    var id = a.Id; var mine = string.Equals(chosen, id, StringComparison.OrdinalIgnoreCase);
                    addRow(SystemPlayer.AppName(id), a.Title + (a.Artist.Length > 0 ? " — " + a.Artist : ""),
                        (a.Playing ? T("播放中", "playing") : T("已暂停", "paused")) + (mine ? " " + Green("●") : ""), () => Plugin.PreferredApp.Value = mine ? "" : id);
                }
                if (sys.Apps.Count == 0) addRow(T("还没有发现播放器", "No player found yet"), T("支持系统媒体会话的播放器都能识别；老版本的网易云 / QQ音乐 / 酷狗 / 酷我会读窗口标题", "Any player with a system media session; older Chinese clients are read from their window title"), "", null);

                var any = Plugin.FollowAnyApp.Value;
                addRow(T("监听任何程序", "Any app"), T("浏览器、视频播放器等也算（默认只认音乐软件）", "Browsers and video players too (music apps only by default)"), OnOff(any), () => Plugin.FollowAnyApp.Value = !any);
            }

            listContent.sizeDelta = new Vector2(0, top);
            // The old scroll offset is clamped to the new height; for example, 900 with 700 of
            // content in a 500-high view becomes 200.
            listContent.anchoredPosition = keepScroll ? new Vector2(0, Mathf.Clamp(from.y, 0, Mathf.Max(0, top - listView.rect.height))) : Vector2.zero;
            // The stamp is taken again after drawing, so listenSeen matches the state the finished
            // page was built from.
            listenSeen = ListenStamp();
        }
    }
}
