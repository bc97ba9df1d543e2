/*
 * Builds the panel's track lists, runs QR-code login, and drives the panel's per-frame Update
 * loop. Opening a playlist and showing results all end in Fill, which builds up to 400 rows in
 * listContent and records them in rows so that MarkPlaying can later recolour only the playing
 * row. Login asks for a QR ticket and shows either the returned PNG or a locally encoded code.
 * While polling is set, Update calls PollLogin every two seconds. Work passed to Jobs.Run checks a
 * version counter, ticket or source in its callback, so results from a replaced request are
 * dropped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using UnityEngine.EventSystems;
using ImmersiveMusic.Core;
using ImmersiveMusic.UnityLayer;

namespace ImmersiveMusic.Peak
{
    internal partial class PlayerPanel : MonoBehaviour
    {
        // 打开歌单：先换标题，读完再填列表
        private void OpenPlaylist(Playlist p)
        {
            // openList remembers which playlist is showing. The heading gets the bare name right
            // away, and the track count is added once the tracks arrive.
            openList = p;
            heading.text = ListName(p);
            backButton.gameObject.SetActive(true);
            PlaceHeading(true);
            ClearRows();
            status.text = T("加载中…", "Loading…");
            // Bumping listVersion outdates any earlier load still running. If A and then B are
            // opened quickly, A's reply carries my=1 while listVersion is 2, so it is ignored, and
            // so is its error.
            int my = ++listVersion;
            Jobs.Run(
                () => Plugin.Instance.Sources.Tracks(p),
                list =>
                {
                    if (my != listVersion) return;
                    heading.text = ListName(p) + Count(list.Count);
                    // Daily lists get their own empty message. Every other kind shares the generic
                    // one.
                    Fill(list, p.Kind == "daily" ? T("今天没有推荐", "No picks today")
                                               : T("这里没有歌", "No songs here"));
                },
                e => { if (my == listVersion) Error(e); });
        }

        private void Error(Exception e)
        {
            // The user sees only the message, while the log gets the whole exception text.
            status.text = T("出错了：", "Error: ") + e.Message;
            Plugin.Instance.LogInfo("panel: " + e);
        }

        private void ClearRows()
        {
            Clear(listContent);
            // selRow goes back to -1 and dropLine is cleared so neither refers to rows that were
            // just destroyed. StopMovement drops any leftover scroll velocity.
            rows.Clear(); selRow = -1; dropLine = null; listScroll.StopMovement();
        }

        // 填列表（搜索、歌单、队列都用它）
        private void Fill(List<Track> list, string empty, bool keepScroll = false)
        {
            // Does nothing if the list UI hasn't been built.
            if (listContent == null) return;
            // 先把滚动位置记下来
            Vector2 pos = listContent.anchoredPosition;
            ClearRows();
            // shown keeps the whole list, not only the built rows, so the play action can start
            // playback from any row index.
            shown = list;
            status.text = list.Count == 0 ? empty : "";
            float y = 0f;
            MusicPlayer mp = Plugin.Instance.Player;
            // In the queue tab, rows act on the player's own queue by index instead of starting a
            // new play list.
            bool queue = tab == TabQueue;
            // At most 400 rows are built. Longer lists are cut in the view, but shown still holds
            // every track.
            int n = Mathf.Min(list.Count, 400);
            // 先把这批字整批预载进字体图集
            var pre = new System.Text.StringBuilder("0123456789:·VIP");
            for (int i = 0; i < n; i++)
            {
                Track pt = list[i];
                pre.Append(pt.Name).Append(pt.Artists).Append(pt.Album);
            }
            Plugin.PreloadGlyphs(font, pre.ToString());
            // 一行一行建
            for (int i = 0; i < n; i++)
            {
                // k is a per-iteration copy, so each lambda keeps its own row index instead of the
                // shared loop variable.
                int k = i;
                Track t = list[i];
                // Badges are added except in the queue, or when the track has no Alts outside an
                // all-sources search. An all-sources search result gets badges even when Alts is
                // null.
                string sub = t.Artists + (t.Album.Length > 0 ? " · " + t.Album : "")
                           + (queue || (t.Alts == null && !(tab == TabSearch && searchSrc == AllId)) ? "" : Badges(t));
                string title = t.Name + (t.Vip ? " <size=65%><color=#F1C100>VIP</color></size>" : "");

                // Queue rows play by queue index and switch follow mode off first. Other rows hand
                // PlayFrom a copy of shown, so a later Fill replacing shown doesn't change the
                // list being played.
                Action play = queue ? () =>
                    {
                        if (follow) SetFollow(false);
                        mp.PlayIndex(k);
                    } : new Action(() =>
                    {
                        PlayFrom(new List<Track>(shown), k);
                    });
                // Row numbers display from 1. An unknown duration gives empty right text, and Row
                // then drops that column. The menu gets the queue index only in the queue tab, and
                // -1 elsewhere.
                RowRef r = Row(y, (i + 1).ToString(), title, sub,
                              t.DurationMs > 0 ? Clock(t.DurationMs) : "",
                              () => play(),
                              () => TrackMenu(t, queue ? k : -1), 330f, 64f, ActW);
                // MarkPlaying matches this Id against the current track's Uid.
                r.Id = t.Uid;
                RowActions(r, t, k, queue);
                if (queue) QueueGrip(r, k);
                // Rows are stepped by RowH, while Row itself makes each one 46 high.
                y += RowH;
            }
            // Content height is the sum of the row steps, which sets the scroll range.
            listContent.sizeDelta = new Vector2(0, y);
            // With keepScroll, the old offset is restored but clamped to the new range. Content
            // 600 high in a 400 view allows at most 200, so an old 350 becomes 200. Without
            // keepScroll the list returns to the top.
            listContent.anchoredPosition = keepScroll
                ? new Vector2(0, Mathf.Clamp(pos.y, 0, Mathf.Max(0, y - listView.rect.height)))
                : Vector2.zero;
            // Clearing lastCurrentId makes the next MarkPlaying recolour the new rows even if the
            // track didn't change.
            lastCurrentId = null;
        }

        /// <summary>
        /// A toast with no action button.
        /// </summary>
        private void Toast(string s) { Toast(s, null, null); }

        // 一行：序号 / 歌名 / 副标题 / 右侧小字；右键开菜单
        private RowRef Row(float y, string idx, string title, string sub, string right, UnityAction onClick, Action onRightClick,
                           float subWidth = 400f, float rightWidth = 84f, float actW = 0f)
        {
            // Anchored to the top edge, stretched to full width, and moved down by y.
            RectTransform rt = Node(listContent, "Row");
            rt.anchorMin = new Vector2(0, 1); rt.anchorMax = new Vector2(1, 1); rt.pivot = new Vector2(0.5f, 1);
            rt.anchoredPosition = new Vector2(0, -y); rt.sizeDelta = new Vector2(0, 46);
            // The white image is coloured through the button's ColorBlock in Tint, not through
            // bg.color.
            Image bg = rt.gameObject.AddComponent<Image>(); bg.color = Color.white;
            Button b = rt.gameObject.AddComponent<Button>();
            // Navigation is off so arrow keys don't move the UI selection. Keys picks rows itself.
            b.targetGraphic = bg; b.navigation = new Navigation { mode = Navigation.Mode.None };
            b.onClick.AddListener(onClick);
            // RowClick is added only when there is a right-click action.
            if (onRightClick != null) rt.gameObject.AddComponent<RowClick>().Right = onRightClick;
            // IdxText keeps the number so Tint can put it back after showing the playing marker.
            RowRef r = new RowRef { B = b, IdxText = idx };
            r.Idx = Text(rt, idx, 17, Faded, TextAlignmentOptions.MidlineRight, new Vector2(0, 0.5f), new Vector2(26, 0), new Vector2(40, 40));
            // The right and sub columns take width only when they have text.
            float rw = right.Length > 0 ? rightWidth : 0f;
            float sw = sub.Length > 0 ? subWidth : 0f;
            // The title gets what is left of 922. With Fill's subWidth 330 and rightWidth 64, and
            // both columns present, that is 922 − ActW − 64 − 350. The extra 20 is a gap after the
            // sub column.
            float tw = 922f - actW - rw - (sw > 0 ? sw + 20f : 0f);
            // Centred at 62 + tw/2 from the left, so the title starts at x 62, clear of the index
            // column.
            Text(rt, title, 23, White, TextAlignmentOptions.MidlineLeft, new Vector2(0, 0.5f), new Vector2(62 + tw / 2, 0), new Vector2(tw, 40));
            // Sub and right text are placed from the right edge inward: a margin of 16, then the
            // action width, then the right column, then sub.
            if (sw > 0)
                Text(rt, sub, 17, Faded, TextAlignmentOptions.MidlineRight, new Vector2(1, 0.5f), new Vector2(-16 - actW - rw - sw / 2, 0), new Vector2(sw, 40));
            if (rw > 0)
                Text(rt, right, 17, Faded, TextAlignmentOptions.MidlineRight, new Vector2(1, 0.5f), new Vector2(-16 - actW - rw / 2, 0), new Vector2(rw, 40));
            // Rows start idle, and MarkPlaying marks the current one.
            Tint(r, false);
            rows.Add(r);
            return r;
        }

        /// <summary>
        /// Sets normal and selected to the same colour, so a clicked row doesn't keep a different
        /// selected tint. The playing row shows a marker in place of its number.
        /// </summary>
        private static void Tint(RowRef r, bool now)
        {
            ColorBlock cb = r.B.colors;
            cb.normalColor = cb.selectedColor = now ? RowNow : RowIdle;
            cb.highlightedColor = now ? RowNowHover : RowHover;
            cb.pressedColor = RowPress; cb.colorMultiplier = 1f; cb.fadeDuration = 0.07f;
            r.B.colors = cb;
            r.Idx.text = now ? "<color=#F1C100>●</color>" : r.IdxText;
        }

        // 只重染行的颜色（不整列表重建，长队列也不卡）
        private void MarkPlaying()
        {
            MusicPlayer mp = Plugin.Instance.Player;
            // In the queue tab, a changed queue length rebuilds the list through ShowQueue before
            // colours are checked.
            if (tab == TabQueue && mp.Queue.Count != lastQueueCount) ShowQueue(true);
            // With nothing playing, cur is empty, and the Id length check below keeps empty Ids
            // from matching.
            string cur = mp.Current != null ? mp.Current.Uid : "";
            // Returns at once when the current track is unchanged, so calling this every frame
            // stays cheap.
            if (cur == lastCurrentId) return;
            lastCurrentId = cur;
            // Rows with a destroyed button or an empty Id are skipped.
            foreach (RowRef r in rows)
                if (r.B != null && r.Id.Length > 0) Tint(r, r.Id == cur);
        }

        // ----- 登录 -----

        internal void StartLogin()  // 登录按钮：搜索页按搜索的源，否则当前源
        {
            StartLogin(tab == TabSearch && searchSrc != AllId ? searchSrc : source);
        }
        internal void StartLogin(string from)
        {
            // Ignored until the panel UI is built.
            if (!built) return;
            loginBox.gameObject.SetActive(true);
            loginStatus.text = T("正在获取二维码…", "Getting a code…");
            // Stops polling the previous ticket before a new one is requested.
            polling = false;
            // Late callbacks compare against loginSource, so switching source mid-request drops
            // the old code.
            loginSource = from;
            for (int i = 0; i < 3; i++)  // 高亮这次要登的那个源
            {
                bool on = Sources.Ids[i] == from;
                SetBannerColor(loginTabs[i], on ? OrangeP : GreyP, on ? OrangeB : GreyB);
            }
            // Any source other than qq and kg is named as the NetEase app.
            string app = from == "qq" ? T("手机 QQ", "the QQ app")
                       : from == "kg" ? T("酷狗音乐 App", "the KuGou app")
                       : T("网易云音乐 App", "the NetEase Cloud Music app");
            loginTitle.text = T("用" + app + "扫码登录", "Scan with " + app);
            if (loginGain != null) loginGain.text = GainsText(from);

            // The old QR texture is destroyed explicitly, because Unity textures are not released
            // by losing the reference.
            if (qrImage.texture != null) UnityEngine.Object.Destroy(qrImage.texture);
            qrImage.texture = null;
            // Kept almost transparent until the new code arrives.
            qrImage.color = new Color(1, 1, 1, 0.06f);
            ticket = null;

            Jobs.Run(
                () => Plugin.Instance.Sources.QrStart(from),
                tk =>
                {
                    // Ignores the reply if login has since been started for another source.
                    if (from != loginSource) return;
                    ticket = tk;
                    Texture2D tx = null;
                    // A PNG from the source is used first. If it is missing or fails to decode,
                    // the URL is encoded locally by QrTexture.
                    if (tk.Png != null && tk.Png.Length > 0)
                    {
                        // 2x2 is only a starting size. LoadImage resizes the texture to the PNG.
                        tx = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        tx.filterMode = FilterMode.Point;
                        tx.wrapMode = TextureWrapMode.Clamp;
                        if (!ImageConversion.LoadImage(tx, tk.Png)) { UnityEngine.Object.Destroy(tx); tx = null; }
                    }
                    if (tx == null && tk.Url.Length > 0) tx = QrTexture(tk.Url);
                    qrImage.texture = tx;
                    qrImage.color = Color.white;
                    loginStatus.text = T("打开" + app + " → 扫一扫", "Open " + app + " → Scan");
                    polling = true;
                    // The first poll happens two seconds after the code appears.
                    nextPoll = UnityEngine.Time.unscaledTime + 2f;
                },
                e => { loginStatus.text = T("获取二维码失败：", "Couldn't get a code: ") + e.Message; });
        }

        internal string LoginSource => loginSource;
        /// <summary>
        /// True only when the box exists and is itself active.
        /// </summary>
        internal bool LoginShowing => loginBox != null && loginBox.gameObject.activeSelf;
        internal UnityEngine.Texture QrShown => qrImage != null ? qrImage.texture : null;

        /// <summary>
        /// Draws one pixel per module with a 4-module quiet zone. Point filtering keeps edges hard
        /// when the image is scaled up.
        /// </summary>
        private static Texture2D QrTexture(string text)
        {
            // 深色码点、浅色底，四周留 4 格静区
            bool[,] m = Core.QrCode.Encode(text);
            // A 21-module matrix becomes a 29×29 texture.
            int n = m.GetLength(0), quiet = 4, size = n + quiet * 2;
            var tx = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tx.filterMode = FilterMode.Point;     // 纯色块不插值，码才扫得出来
            tx.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[size * size];
            Color32 dark = new Color32(20, 18, 16, 255), light = new Color32(253, 248, 242, 255);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    int mx = x - quiet, my = y - quiet;
                    // Pixels in the quiet zone fall outside the matrix and stay light.
                    bool on = mx >= 0 && my >= 0 && mx < n && my < n && m[my, mx];
                    // Rows are flipped because texture row 0 is the bottom, while matrix row 0 is
                    // the top.
                    px[(size - 1 - y) * size + x] = on ? dark : light;
                }
            tx.SetPixels32(px);
            // Apply uploads the pixels. Until it runs, SetPixels32 changes are not visible.
            tx.Apply();
            return tx;
        }

        private void PollLogin()
        {
            // Called from Update. It returns until polling is set and the two-second interval has
            // passed.
            if (!polling || UnityEngine.Time.unscaledTime < nextPoll) return;
            nextPoll = UnityEngine.Time.unscaledTime + 2f;
            // Ticket and source are captured so the reply can tell whether a newer login replaced
            // them.
            QrTicket tk = ticket;
            string from = loginSource;
            if (tk == null) return;
            // polling stays off while a request is running, so one poll is outstanding at a time.
            // Waiting, Scanned and errors turn it back on, while Expired and failure leave it off.
            polling = false;
            Jobs.Run(
                () => Plugin.Instance.Sources.QrPoll(from, tk),
                st =>
                {
                    // Drops replies for an old ticket or ones that arrive after the login box was
                    // closed.
                    if (tk != ticket || !loginBox.gameObject.activeSelf) return;
                    switch (st)
                    {
                        case QrState.Waiting:
                            loginStatus.text = T("等待扫码…", "Waiting for a scan…");
                            polling = true;
                            break;
                        case QrState.Scanned:
                            loginStatus.text = T("已扫码，请在手机上确认", "Scanned — confirm on your phone");
                            polling = true;
                            break;
                        case QrState.Expired:
                            loginStatus.text = T("二维码过期了，点「换一个码」", "Code expired — get a new one");
                            break;
                        case QrState.Success:
                            loginStatus.text = T("登录成功", "Logged in");
                            loginBox.gameObject.SetActive(false);
                            if (from == "") Plugin.Instance.RefreshAccount();
                            mineCache.Remove(from);   // 歌单也要跟着换人
                            homeCache.Remove(from);
                            if (source != from) { source = from; MarkSource(); }  // 扫完就用这个号，不用再去点源按钮
                            // AfterLogin runs 1.5 seconds later through MonoBehaviour.Invoke by
                            // method name.
                            Invoke(nameof(AfterLogin), 1.5f);
                            break;
                        default:
                            loginStatus.text = T("登录失败，请重试", "Login failed, try again");
                            break;
                    }
                },
                e => { loginStatus.text = e.Message; polling = true; });
        }

        private void AfterLogin()
        {
            RefreshHeader();
            PlayPending();
            // Entering Mine or Home again reloads them now that this source's caches are cleared.
            if (built && (tab == TabMine || tab == TabHome)) SetTab(tab);
        }

        // ----- 账号 / 过期（登完会刷；每秒也刷一次）-----

        private void RefreshHeader()
        {
            if (!built) return;
            RefreshAccounts();
            Sources sources = Plugin.Instance.Sources;
            foreach (string id in Sources.Ids)
            {
                // expiredTold lets each expiry toast show only once. It is cleared when the source
                // is valid again, so a later expiry toasts again.
                bool exp = sources.Expired(id);
                // sid is the copy captured by the toast's button action.
                string sid = id;
                if (exp && !expiredTold.Contains(id))
                {
                    expiredTold.Add(id);
                    Toast(Sources.Name(id, Chinese) + T(" 的登录过期了，重新扫一下就好", " login expired — scan again"),
                          T("重新登录", "Log in"), () => StartLogin(sid));
                }
                else if (!exp) expiredTold.Remove(id);
            }
        }

        private void Update()
        {
            // Unscaled time keeps the panel animating even when the game's time scale is zero.
            float dt = UnityEngine.Time.unscaledDeltaTime;
            if (built)
            {
                // vis moves linearly to 1 or 0 over 0.12 s, and e eases it out: vis 0.5 gives e
                // 0.75.
                vis = Mathf.MoveTowards(vis, Open ? 1 : 0, dt / 0.12f);
                float e = 1 - (1 - vis) * (1 - vis);
                group.alpha = e;
                // Scale grows from 0.965 to 1 as the panel fades in.
                panel.localScale = Vector3.one * (0.965f + 0.035f * e);
                // The panel is deactivated only after the fade-out reaches zero.
                if (!Open && vis <= 0 && panel.gameObject.activeSelf) panel.gameObject.SetActive(false);
            }

            // Input, list, login and toast work runs only while Open. The look, card and flash
            // updates below run either way.
            if (Open)
            {
                KeepLabels();
                Keys();
                UpdateFooter();
                MarkPlaying();
                // 监听页隔 15 帧查一次，有变化才重画
                if (listenShown && Listening && !LoginShowing && (UnityEngine.Time.frameCount % 15) == 0 && ListenStamp() != listenSeen)
                    ShowListen(true);
                PollLogin();
                UpdateToast();
                UpdateNow(dt);
                KeyCapture();
                CheckTrial();
                ShowNotice();
                // Header and expiry checks run at most once a second.
                if (UnityEngine.Time.unscaledTime > headerAt) { headerAt = UnityEngine.Time.unscaledTime + 1f; RefreshHeader(); }
            }

            UpdateLook(dt);
            UpdateCard(dt);
            UpdateFlash(dt);
            // Resetting after close lets the notice show again on the next open.
            if (!Open) noticeThisOpen = false;
        }

        // 公告：每次开面板露一回（同一条最多 3 回，点过就不再露）
        private void ShowNotice()
        {
            string note = Probe.Notice;
            // Waits until the panel is at least 90% faded in and no login box covers it.
            if (string.IsNullOrEmpty(note) || noticeThisOpen || vis < 0.9f || LoginShowing) return;
            // New notice text resets its count and its dismissal.
            if (note != noticeFor) { noticeFor = note; noticeTimes = 0; noticeDone = false; }
            // Set even when the limit is reached, so this open isn't checked again.
            noticeThisOpen = true;
            if (noticeDone || noticeTimes >= 3) return;
            noticeTimes++;
            string url = Probe.NoticeUrl;
            if (url != null && url.Length > 0)
                Toast(note, T("去下载", "Download"), () => { noticeDone = true; Application.OpenURL(url); });
            else
                Toast(note, T("知道了", "OK"), () => noticeDone = true);
            toastHideAt = UnityEngine.Time.unscaledTime + 12f;  // 公告露 12 秒
        }

        // ----- 键盘：1-5 页 / / 搜索 / [ ] / 音量 / 空格 / ←→ / 上下 / 回车 / Esc -----
        private void Keys()
        {
            // Clears any UI selection other than the search input each frame. When dropSelection
            // is set, the input is cleared too if it isn't focused.
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != null &&
                (es.currentSelectedGameObject != input.gameObject || (dropSelection && !input.isFocused)))
                es.SetSelectedGameObject(null);
            dropSelection = false;   // 这一帧的标记用完就清
            // The / key sets focusFrame to the next frame, so the field is activated a frame after
            // the key press.
            if (focusFrame > 0 && UnityEngine.Time.frameCount >= focusFrame)
            {
                focusFrame = 0;                       // 按 / 之后下一帧再把焦点给搜索框
                if (tab == TabSearch && !LoginShowing) input.ActivateInputField();
            }

            // Esc：先退最里面的东西——按键绑定（有自己的处理）→ 弹窗 → 询问 → 登录窗 → 样式预览 → 关面板
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // While keyWait is set, Esc is left to the key-binding code.
                if (keyWait != null) return;
                if (PopShowing) { ClosePop(); return; }
                if (asking != null) { EndAsk(); return; }
                if (LoginShowing) { CloseLogin(); return; }
                if (tab == TabSettings && lookMode != 0) { SetLookMode(0); return; }
                Show(false);
                return;
            }

            // The shortcuts below are off while typing, logging in or binding a key.
            if (Typing || LoginShowing || keyWait != null) return;

            // Ctrl+V pastes a style only in settings with lookMode 1, then redraws settings.
            if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                && Input.GetKeyDown(KeyCode.V) && tab == TabSettings && lookMode == 1)
            { PasteStyle(); ShowSettings(true); return; }

            // Digit keycodes are consecutive, so Alpha1 + i covers keys 1–5, which map to
            // TabOrder[0..4].
            for (int i = 0; i < 5; i++)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1 + i) || Input.GetKeyDown(KeyCode.Keypad1 + i))
                { SetTab(TabOrder[i]); return; }
            }
            if (Input.GetKeyDown(KeyCode.Slash)) { SetTab(TabSearch); focusFrame = UnityEngine.Time.frameCount + 1; return; }
            if (Input.GetKeyDown(KeyCode.RightBracket)) NudgeFollow(1);
            if (Input.GetKeyDown(KeyCode.LeftBracket)) NudgeFollow(-1);
            // 音量：- / =，小键盘 - / + 也行
            if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus)) SetVolume(Plugin.Volume.Value - 0.05f);
            if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus)) SetVolume(Plugin.Volume.Value + 0.05f);

            MusicPlayer mp = Plugin.Instance.Player;
            if (Input.GetKeyDown(KeyCode.Space)) PlayOrStart();
            // Seeking is off while loading or when the duration is unknown. Right jumps 5 s but
            // stops 1 s before the end: at 200000 of 203000 ms it goes to 202000.
            if (mp.DurationMs > 0 && mp.State != PlayState.Loading)
            {
                if (Input.GetKeyDown(KeyCode.RightArrow)) mp.Seek(Math.Min(mp.DurationMs - 1000, mp.PositionMs + 5000));
                if (Input.GetKeyDown(KeyCode.LeftArrow)) mp.Seek(Math.Max(0, mp.PositionMs - 5000));
            }
            // Row keys work only outside TabNow and while the list view is active. Shift+Enter
            // passes true to PickedEnter.
            if (tab != TabNow && listView.gameObject.activeSelf)
            {
                if (Input.GetKeyDown(KeyCode.DownArrow)) PickRow(1);
                if (Input.GetKeyDown(KeyCode.UpArrow)) PickRow(-1);
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                    PickedEnter(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
            }
        }

        // ----- 底栏每帧刷新 -----

        private void UpdateFooter()
        {
            Plugin p = Plugin.Instance;
            MusicPlayer mp = p.Player;
            Track t = mp.Current;
            npTitle.text = t != null ? t.Name : T("还没有在放歌", "Nothing playing");
            npArtist.text = t != null ? t.Artists + (t.Album.Length > 0 ? " · " + t.Album : "")
                                      : T("搜一首歌，或者打开歌单", "Search for a song or open a playlist");
            // matched-yrc is tested first because it also ends in -yrc.
            string how = mp.LyricsSource == "matched-yrc" ? T("逐字歌词（已匹配）", "word timing (matched)")
                       : mp.LyricsSource.EndsWith("-yrc") ? T("逐字歌词", "word timing")
                       : mp.LyricsSource.EndsWith("-lrc") ? T("整行歌词", "line timing") : "";
            // A separator is added only when a lyrics label or a message follows. With both empty,
            // the text is just "From" and the source name.
            string whose = mp.Following ? T("跟随 ", "Following ") + SystemPlayer.AppName(mp.FollowApp)
                          + (how.Length + mp.Message.Length > 0 ? " · " : "")
                         : t != null ? T("来自 ", "From ")
                           + Sources.Name(t.Source, Chinese) + (how.Length + mp.Message.Length > 0 ? " · " : "") : "";
            // While loading, LoadProgress shows as a percentage, so 0.42 gives 42%. Otherwise a
            // player message takes the lyrics label's place.
            npMsg.text = mp.State == PlayState.Loading ? T("加载中… ", "Loading… ") + Mathf.RoundToInt(mp.LoadProgress * 100) + "%"
                       : mp.Message.Length > 0 ? whose + mp.Message : whose + how;
            // 音量 / 单曲重复：跟随别家的时候整组藏起来
            bool inplace = !mp.Following;
            // SetActive is called only on a change, since this runs every frame.
            if (repeatBtn.gameObject.activeSelf != inplace) repeatBtn.gameObject.SetActive(inplace);
            if (volBar.gameObject.activeSelf != inplace) { volBar.gameObject.SetActive(inplace); volLabel.gameObject.SetActive(inplace); volBtn.gameObject.SetActive(inplace); }

            long pos = mp.PositionMs, dur = mp.DurationMs;
            // While the bar is dragged, both the bar and the time show the drag point instead of
            // the playback position.
            float frac = seekBar.Dragging ? seekBar.Value
                       : dur > 0 ? Mathf.Clamp01((float)pos / dur) : 0;
            if (seekBar.Dragging) pos = (long)(frac * dur);
            npTime.text = Clock(pos);
            npDur.text = Clock(dur);
            npTime.color = seekBar.Dragging ? White : Faded;
            SetBar(npFill, npKnob, frac);

            float v = Plugin.Volume.Value;
            volLabel.text = Mathf.RoundToInt(v * 100) + "%";
            SetBar(volFill, volKnob, v);
            SetIcon(volBtn, v <= 0f ? "mute" : "vol");

            SetIcon(playBtn, mp.State == PlayState.Playing ? "pause" : "play");
            // Repeat is clamped to 0–3 before indexing ModeIcons.
            SetIcon(repeatBtn, ModeIcons[Mathf.Clamp((int)mp.Repeat, 0, 3)]);
            // The cover shows only when the loaded cover's key matches the current track's
            // CoverUrl, so a previous track's art isn't shown.
            npCover.texture = Plugin.Instance.Cover != null && t != null
                              && Plugin.Instance.CoverKey == t.CoverUrl ? Plugin.Instance.Cover : null;
            npCover.color = npCover.texture != null ? Color.white : new Color(1, 1, 1, 0.12f);
        }

        internal int ThumbCount => thumbs.Count;
        internal bool LookPreview => Open && tab == TabSettings && lookMode != 0;
        internal bool CardPreview => Open && tab == TabSettings && lookMode == 2;

        /// <summary>
        /// Top-left anchored, with y measured downward from the parent's top.
        /// </summary>
        private static RectTransform Cell(UnityEngine.Transform parent, string name, float x, float y, float w, float h)
        {
            RectTransform rt = Node(parent, name);
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1); rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -y); rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        private TextMeshProUGUI Label(UnityEngine.Transform parent, string text, float x, float y, float w, float size, Color c,
                                      TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
        {
            // Height is 1.7 times the font size, enough for one line.
            TextMeshProUGUI t = Cell(parent, "Label", x, y, w, size * 1.7f).gameObject.AddComponent<TextMeshProUGUI>();
            t.font = font; t.fontSize = size; t.color = c; t.alignment = align;
            t.raycastTarget = false;
            // Kept on one line, with an ellipsis when too long.
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.text = text;
            return t;
        }

        private Button Pill(UnityEngine.Transform parent, string text, float x, float y, float w, float h,
                            bool on, UnityAction click, float size = 18)
        {
            RectTransform rt = Cell(parent, "Button", x, y, w, h);
            Image img = rt.gameObject.AddComponent<Image>();
            // MakeShapes runs before sRound is read.
            MakeShapes();
            img.sprite = sRound; img.type = Image.Type.Sliced;
            // The corner radius is capped at 10 and at half the height. A 30-tall pill uses 24 /
            // 10.
            img.pixelsPerUnitMultiplier = 24f / Mathf.Min(10f, h * 0.5f);
            img.color = on ? ChipOn : Chip;
            Button b = rt.gameObject.AddComponent<Button>();
            b.targetGraphic = img; b.navigation = new Navigation { mode = Navigation.Mode.None };
            ColorBlock cb = b.colors;
            // A highlight above 1 brightens the chip colour on hover, and pressing darkens it.
            cb.highlightedColor = new Color(1.25f, 1.25f, 1.25f);
            cb.pressedColor = new Color(0.8f, 0.8f, 0.8f); b.colors = cb;
            if (click != null) b.onClick.AddListener(click);
            TextMeshProUGUI t = Label(rt, text, 0, 0, w, size, on ? Gold : Cream, TextAlignmentOptions.Center);
            t.rectTransform.anchorMin = Vector2.zero; t.rectTransform.anchorMax = Vector2.one;
            // The label fills the pill less 6 on each side, and auto-sizing shrinks it down to 11
            // when the text doesn't fit.
            t.rectTransform.offsetMin = new Vector2(6, 0); t.rectTransform.offsetMax = new Vector2(-6, 0);
            t.enableAutoSizing = true; t.fontSizeMin = 11; t.fontSizeMax = size;
            return b;
        }
    }
}
