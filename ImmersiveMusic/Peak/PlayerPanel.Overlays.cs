/*
 * Part of the player panel that handles account login and logout, small pop-up menus, toasts,
 * choosing which platform copy of a track to play, the welcome screen, and a six-way radial quick
 * menu with brief flash messages. Pop-ups, the toast, the wheel and the flash are each built as
 * child nodes and kept in fields, so later calls can reuse or destroy them. When a chosen song
 * cannot be played, pendingList and pendingIndex carry it across a login so it can start once the
 * login succeeds. Toast does nothing until BuildToast has run, and Flash does nothing until
 * BuildWheel has run. The toast hides only when UpdateToast runs, and the flash fades and the
 * wheel follows the mouse only when UpdateFlash runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using ImmersiveMusic.Core;
using ImmersiveMusic.Peak;
using ImmersiveMusic.UnityLayer;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace ImmersiveMusic.Peak
{
    internal partial class PlayerPanel : MonoBehaviour
    {
        void RefreshAccounts()
        {
            // The account box may not be built yet, so it returns early; otherwise it updates
            // exactly three rows, matching acctDot and acctState by index.
            if (acctBox == null) return;
            var s = Plugin.Instance.Sources;
            for (int i = 0; i < 3; i++)
            {
                string id = Sources.Ids[i];
                // An expired login counts as not usable even if LoggedIn still returns true, so
                // the expired check decides the orange state before the plain not-logged-in state.
                bool expired = s.Expired(id), ok = s.LoggedIn(id) && !expired;
                // 圆点：绿 = 已登录，橙 = 过期，灰 = 没登
                acctDot[i].color = ok ? Hex("7BD86B") : expired ? Hex("FF9A3C") : A(Faded, .6f);
                string who = ok ? (id == "" && Plugin.Instance.Me != null ? Plugin.Instance.Me.Nickname : id == "qq" ? s.Qq.Nickname : id == "kg" ? s.Kugou.Nickname : T("已登录", "logged in")) : "";
                acctState[i].text = ok ? who : expired ? "<color=#FF9A3C>" + T("已过期 · 重新扫码", "expired") + "</color>" : ("<color=#F1C100>" + T("点此登录", "log in") + "</color>");
            }
        }

        // 账号菜单：每个平台一栏。
        // 已登录的那栏是退出（二次确认），没登的那栏是扫码登录。
        void AccountMenu()
        {
            // The menu anchors at its bottom edge (up is true). Three rows of 58 plus the 8 top
            // and 4 bottom padding give a height of 186, so it opens with its top at 640 - 186 =
            // 454 before clamping.
            ShowPop(16f, 640f, 340f, true, root =>
            {
                var s = Plugin.Instance.Sources;
                float y = 8f;
                for (int i = 0; i < 3; i++)
                {
                    string id = Sources.Ids[i];
                    bool expired = s.Expired(id), ok = s.LoggedIn(id) && !expired;
                    Label(root, Sources.Name(id, Chinese), 16f, y, 200, 17, Cream);
                    string state = ok ? (id == "" && Plugin.Instance.Me != null ? Plugin.Instance.Me.Nickname + (Plugin.Instance.Me.VipType > 0 ? " · VIP" : "") : T("已登录", "logged in")) : expired ? T("登录过期了", "login expired") : id == "qq" ? T("不登录：只能搜歌看歌词", "not logged in: search only") : T("不登录：只能听免费歌", "not logged in: free songs only");
                    Label(root, state, 16f, y + 24, 200, 13, expired ? Hex("FF9A3C") : Faded);
                    if (ok)
                    {
                        // Logout takes two clicks. The first click stores the id in logoutArmed
                        // and rebuilds the whole menu so that row shows the confirm label. The
                        // second click clears the flag and logs out.
                        bool armed = logoutArmed == id;
                        Pill(root, armed ? T("确认退出？", "Sure?") : T("退出", "Log out"), 230, y + 6, 94, 36, armed, () =>
                        {
                            // Calling AccountMenu again goes through ShowPop, which closes the
                            // current pop first, so the menu is replaced in place and not stacked.
                            if (logoutArmed != id) { logoutArmed = id; AccountMenu(); return; }
                            logoutArmed = null; ClosePop(); Logout(id);
                        }, 15);
                    }
                    else Pill(root, expired ? T("重新扫码", "Scan again") : T("扫码登录", "Log in"), 230, y + 6, 94, 36, true, () => { ClosePop(); StartLogin(id); }, 15);
                    // Each platform row is 58 tall. The label sits at y, the state text at y + 24,
                    // and the button at y + 6.
                    y += 58;
                }
                return y + 4;
            });
        }

        /// <summary>
        /// Clears the platform's login and drops its cached mine and home data. It then rebuilds
        /// the header and, if one of those tabs is showing, the tab as well, so no data from the
        /// old account stays on screen.
        /// </summary>
        void Logout(string id)
        {
            Plugin.Instance.Sources.Logout(id);
            // This branch is the only place that also clears Plugin.Instance.Me, the profile whose
            // nickname and VIP flag the menus show.
            if (id == "") Plugin.Instance.Me = null;
            mineCache.Remove(id); homeCache.Remove(id);   // 退掉的账号数据别再显示
            RefreshHeader();
            if (tab == TabMine || tab == TabHome) SetTab(tab);        // 列表里还挂着上一个人的数据，切一下重建
            Toast(T("已退出 ", "Logged out of ") + Sources.Name(id, Chinese));
        }

        // ---------------- 小菜单 + Toast ----------------

        // 浮在面板上的小菜单：点菜单外面关闭
        void ShowPop(float x, float y, float w, bool up, Func<RectTransform, float> build)
        {
            // Only one pop can exist at a time, so any earlier menu and its click blocker are
            // destroyed before the new one is built.
            ClosePop();
            popBlock = Node(panel, "PopBlock"); Stretch(popBlock);
            // The blocker covers the whole panel with a nearly transparent image; it needs a
            // graphic so the button can receive the outside clicks that close the menu.
            var bi = popBlock.gameObject.AddComponent<Image>(); bi.color = new Color(0, 0, 0, .001f);
            var bb = popBlock.gameObject.AddComponent<Button>(); bb.targetGraphic = bi;
            bb.navigation = new Navigation { mode = Navigation.Mode.None };
            bb.onClick.AddListener(ClosePop);   // 菜单外面随便点一下就关
            // The pop starts 10 tall because its real height is only known after build has added
            // its rows and returned the total.
            popRoot = Cell(panel, "Pop", x, y, w, 10);   // 高度下面建完再定
            var bg = Rounded(popRoot, "Bg", 0, 0, w, 10, new Color(.165f, .153f, .130f, .98f), 12);
            bg.raycastTarget = true;   // 盖住底下，点在菜单里不会穿到背后的歌
            float h = build(popRoot);
            popRoot.sizeDelta = new Vector2(w, h); bg.rectTransform.sizeDelta = new Vector2(w, h);
            // 夹在面板里：点按钮弹的菜单不能从右/下边出去
            float py = up ? y - h : y, px = Mathf.Clamp(x, 8, W - w - 8); py = Mathf.Clamp(py, 8, H - h - 8);
            // Positions are measured downward from the top, hence the negated y.
            popRoot.anchoredPosition = new Vector2(px, -py);
        }
        void ClosePop()
        {
            // Both nodes are checked separately, so calling this with no pop open, or twice in a
            // row, is harmless.
            if (popRoot != null) Destroy(popRoot.gameObject);
            if (popBlock != null) Destroy(popBlock.gameObject);
            popRoot = popBlock = null;
        }
        bool PopShowing { get { return popRoot != null; } }

        // 菜单的一行：浅字 + 右侧灰色提示；y 是行顶部，返回下一行顶部
        float PopItem(RectTransform root, float y, string icon, string text, string hint, bool on, UnityAction click, float w = 0)
        {
            // A width of zero or less means "use the full pop width".
            if (w <= 0) w = root.sizeDelta.x;
            // 背景是一块热区：hover 变浅的亮块，看得出是哪一行
            var cell = Cell(root, "Item", 6, y, w - 12, 40);
            var bg = cell.gameObject.AddComponent<Image>(); bg.color = Color.white;
            var b = cell.gameObject.AddComponent<Button>(); b.targetGraphic = bg;
            b.navigation = new Navigation { mode = Navigation.Mode.None };
            var col = b.colors;
            col.normalColor = new Color(1, 1, 1, 0);
            col.highlightedColor = new Color(1, 1, 1, .10f);
            col.pressedColor = new Color(1, 1, 1, .16f);
            col.selectedColor = col.normalColor;
            b.colors = col;
            // The pop is closed before the item's action runs, so an action that opens a new pop
            // is not destroyed straight after opening.
            b.onClick.AddListener(() => { ClosePop(); if (click != null) click(); });
            Color tc = on ? Gold : Cream;
            if (icon != null) IconImg(cell, icon, 10, 11, 18, on ? Gold : Faded);
            // Text width is w - 150, and the hint is right-aligned in a 136-wide box starting at w
            // - 160, so a long label and its hint share the row without being resized.
            Label(cell, text, icon != null ? 38f : 12, 3, w - 150, 16, tc, TextAlignmentOptions.MidlineLeft);
            if (!string.IsNullOrEmpty(hint)) Label(cell, hint, w - 160, 4, 136, 12, A(Faded, .8f), TextAlignmentOptions.MidlineRight);
            // Rows are a fixed 40 tall, so a build callback can chain calls: y = PopItem(root, y,
            // ...).
            return y + 40;
        }

        // 底部小浮窗：文字 + 一个可选按钮
        void BuildToast()
        {
            // Built once at fixed placeholder sizes and left hidden; Toast resizes and moves it
            // for each message.
            toastRoot = Cell(panel, "Toast", 0, 0, 400, 46);
            toastBg = Rounded(toastRoot, "Bg", 0, 0, 400, 46, Hex("F4E9D0"), 23);
            toastText = Label(toastRoot, "", 22, 6, 300, 17, Hex("2A261F"));
            var ab = Cell(toastRoot, "Action", 0, 6, 80, 34);
            var aBg = ab.gameObject.AddComponent<Image>(); MakeShapes();
            aBg.sprite = sRound; aBg.type = Image.Type.Sliced; aBg.pixelsPerUnitMultiplier = 1.4117647f;
            aBg.color = Hex("2A261F");
            toastBtn = ab.gameObject.AddComponent<Button>(); toastBtn.targetGraphic = aBg;
            toastBtn.navigation = new Navigation { mode = Navigation.Mode.None };
            // The action is read into a local before anything else, and toastHideAt is set to 0 so
            // the next UpdateToast hides the toast whatever the action does.
            toastBtn.onClick.AddListener(() => { var a = toastAction; toastHideAt = 0; if (a != null) a();  });
            toastBtnText = Label(ab, "", 0, 0, 80, 15, Gold, TextAlignmentOptions.Center);
            toastRoot.gameObject.SetActive(false);
        }
        void Toast(string s, string actionLabel = null, Action action = null)
        {
            // Toasts requested before BuildToast are dropped silently.
            if (toastRoot == null) return;
            toastText.text = s; toastAction = action;
            // The button shows only when there is both an action and a non-empty label; an action
            // without a label hides the button.
            bool hasBtn = action != null && !string.IsNullOrEmpty(actionLabel);
            toastBtn.gameObject.SetActive(hasBtn);
            // Text width is the measured width plus 4, capped at 560. A 200-wide message gives tw
            // = 204.
            float tw = Mathf.Min(560, toastText.GetPreferredValues(s).x + 4);
            // The button is the label width plus 28 padding, at least 64. A 40-wide label gives
            // 68.
            float bw = hasBtn ? Mathf.Max(64, toastBtnText.GetPreferredValues(actionLabel).x + 28) : 0;
            if (hasBtn)
            {
                toastBtnText.text = actionLabel;
                toastBtn.transform.GetComponent<RectTransform>().sizeDelta = new Vector2(bw, 34);
                toastBtnText.rectTransform.sizeDelta = new Vector2(bw, 34);   // 上下左右都铺满按钮，否则 Center 对不上
            }
            // Total width is 22 left padding, the text, and then either 22 right padding or 14
            // gap, the button and 6. With the numbers above that is 22 + 204 + 22 = 248 without a
            // button, or 22 + 204 + 14 + 68 + 6 = 314 with one.
            float w = 22 + tw + (hasBtn ? 14 + bw + 6 : 22);
            toastText.rectTransform.sizeDelta = new Vector2(tw, toastText.rectTransform.sizeDelta.y);
            if (hasBtn) toastBtn.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(22 + tw + 14, -6);
            toastRoot.sizeDelta = new Vector2(w, 46); toastBg.rectTransform.sizeDelta = new Vector2(w, 46);
            bool wide = tab == TabSettings && lookMode != 0;
            // Centred horizontally over the area after SideW. It sits 70 above the H edge in the
            // wide settings look and 170 above it otherwise.
            toastRoot.anchoredPosition = new Vector2(SideW + (MainW - w) / 2, -(H - (wide ? 70 : 170)));
            // Moved to the last sibling so it draws over pop-ups and other panel content.
            toastRoot.SetAsLastSibling();
            toastRoot.gameObject.SetActive(true);
            // Toasts with a button stay up longer (4.5 s against 2.8 s). The time uses unscaled
            // time, so a paused or slowed game does not delay hiding.
            toastHideAt = Time.unscaledTime + (hasBtn ? 4.5f : 2.8f);
        }
        void UpdateToast()
        {
            // Hides only; the text and action stay in place until the next Toast call.
            if (toastRoot != null && toastRoot.gameObject.activeSelf && Time.unscaledTime > toastHideAt) toastRoot.gameObject.SetActive(false);
        }

        static string Short(string id) { return id == "qq" ? "QQ" : id == "kg" ? T("酷狗", "KuGou") : T("网易", "NetEase"); }

        // 0 = 这台电脑放不出来（QQ 没登） 1 = 只有试听（VIP 没登） 2 = 能听完整版
        static int Playable(Track t) { bool ok = Plugin.Instance.Sources.LoggedIn(t.Source); if (t.Source == "qq" && !ok) return 0; return !t.Vip || ok ? 2 : 1;
        }

        // 这首歌该用哪个平台版本：能听完整版的优先，登着的优先
        static Track Best(Track t)
        {
            if (t.Alts == null || t.Alts.Count == 0) return t;
            var s = Plugin.Instance.Sources;
            // Starting at -1 means the first candidate is always taken, even when its score is 0.
            Track best = t; int bestScore = -1;
            foreach (var c in Candidates(t))
            {
                // Playability outweighs login because it is scaled by 10. A full-song copy on a
                // platform you are not logged into scores 20 and beats a logged-in preview at 11.
                // Ties keep the earlier candidate because the test is strict, so the track itself
                // wins a tie against its alternates.
                int score = Playable(c) * 10 + (s.LoggedIn(c.Source) ? 1 : 0);
                if (score > bestScore) { bestScore = score; best = c; }
            }
            return best;
        }
        /// <summary>
        /// Yields the track first and then each alternate, which is what makes the track win ties
        /// in Best.
        /// </summary>
        static IEnumerable<Track> Candidates(Track t) { yield return t; if (t.Alts != null) foreach (var a in t.Alts) yield return a; }

        static string Badges(Track t)
        {
            // The badges start with three spaces of indent, and each badge is followed by two
            // spaces, which TrimEnd removes from the last one.
            var best = Best(t); var sb = new StringBuilder("   ");
            foreach (var c in Candidates(t))
            {
                int p = Playable(c);
                // Only the chosen copy gets the highlight colour, and only when it is playable at
                // all; the others are coloured by whether they give the full song.
                string col = c == best && p > 0 ? "#F1C100" : p == 2 ? "#DFDAC2" : "#6D6A5F";
                sb.Append("<color=").Append(col).Append('>').Append(Short(c.Source)).Append(p == 1 ? "·" + T("试听", "preview") : p == 0 ? "·" + T("需登录", "login") : "").Append("</color>  ");
            }
            return sb.ToString().TrimEnd();
        }

        // ---------------- 播放 ----------------

        void PlayFrom(List<Track> list, int k)
        {
            // An out-of-range index does nothing, without a message.
            if (k < 0 || k >= list.Count) return;
            Track pick = Best(list[k]);
            if (Playable(pick) == 0)
            {
                // 记住列表和位置：扫完码自动接着放，不用回来再点一次
                pendingList = list; pendingIndex = k;
                Toast(T("这首只在 ", "This song is only on ") + Sources.Name(pick.Source, Chinese) + T("，登录后才能播放", "; log in to play it"), T("扫码登录", "Log in"), () => StartLogin(pick.Source));
                return;
            }
            var ordered = new List<Track>(list.Count);
            // Every entry is swapped for its best copy, and the list keeps the same length, so
            // index k still points to the clicked song.
            foreach (var x in list) ordered.Add(Best(x));
            if (follow) SetFollow(false);   // 自己点开播时停掉游戏跟播
            Plugin.Instance.Player.PlayList(ordered, k);
        }

        // 刚登完：如果是因为想点歌才弹的登录，接着把那首放出来
        void PlayPending()
        {
            if (pendingList == null) return;
            // The pending list is cleared before PlayFrom runs, so if the song is still unplayable
            // PlayFrom can store it again rather than loop.
            var list = pendingList; pendingList = null;
            // If the new login still does not unlock this song, the pending request is dropped
            // without a message.
            if (Playable(Best(list[pendingIndex])) > 0)
            {
                PlayFrom(list, pendingIndex);
                Toast(T("登录好了，接着放「", "Logged in; playing \"") + list[pendingIndex].Name + T("」", "\""));
            }
        }

        // 当前这首只能放试听时提醒：放之前不说会误以为软件坏了
        void CheckTrial()
        {
            var p = Plugin.Instance.Player;
            // Does nothing with no current track or URL, when the URL is not a trial, or while
            // following, since in that case the player is not picking songs for the user.
            if (p.Current == null || p.CurrentUrl == null || !p.CurrentUrl.Trial || p.Following) return;
            // trialTold holds the Uid of the last track warned about, so each track is warned
            // about once per play, not on every check.
            if (trialTold == p.Current.Uid) return;
            trialTold = p.Current.Uid;
            string src = p.Current.Source;
            // A logged-in user can only be told a VIP is needed, so only the not-logged-in case
            // offers a login button.
            if (Plugin.Instance.Sources.LoggedIn(src))
                Toast(T("这首要 ", "This song needs ") + Sources.Name(src, Chinese) + T(" 会员才能听完整版，现在放的是试听", " VIP for the full song; playing a preview"));
            else
                Toast(T("只能放试听片段：登录 ", "Preview only: log in to ") + Sources.Name(src, Chinese) + T(" 听完整版", " for the full song"), T("去登录", "Log in"), () => StartLogin(src));
        }

        // ---------------- 首页 ----------------

        static bool AnyLoggedIn() { var s = Plugin.Instance.Sources; foreach (string id in Sources.Ids) if (s.LoggedIn(id)) return true; return false; }

        void Welcome()
        {
            // Three cards share ListW with two gaps of 18, so each card is (ListW - 36) / 3 wide.
            float cardW = (ListW - 36f) / 3f;
            Label(nowRoot, T("先登录一个音乐平台？", "Log in to a music service first?"), 0, 70 - 56, ListW, 30, Cream, TextAlignmentOptions.Center);
            Label(nowRoot, T("三家可以都登。搜歌时会自动挑能听完整版的那一家。登录只存在你这台电脑上。", "You can log in to all three; search picks the one that plays the full song. Logins stay on this PC."), 0, 70 - 14, ListW, 15, Faded, TextAlignmentOptions.Center);
            for (int i = 0; i < 3; i++)
            {
                string id = Sources.Ids[i];
                float x = i * (cardW + 18), y = 70 + 30;
                Rounded(nowRoot, "Card", x, y, cardW, 250, Plate, 14);
                Label(nowRoot, Sources.Name(id, Chinese), x + 20, y + 16, cardW - 40, 21, Cream);
                float gy = y + 58;
                foreach (var g in Gains[id])
                {
                    // Each Gains entry starts with a marker character: '+' is a gain, shown with a
                    // tick, and anything else is shown faded with a cross. The marker is stripped
                    // by Substring(1).
                    bool plus = g[0] == '+';
                    IconImg(nowRoot, plus ? "check" : "x", x + 20, gy + 4, 16, plus ? Hex("7BD86B") : Faded);
                    var gt = Label(nowRoot, g.Substring(1), x + 44, gy, cardW - 64, 14, plus ? Cream : Faded);
                    gt.textWrappingMode = TextWrappingModes.Normal;
                    // 两行字：把块撑到 44 高，否则换行后会压到下一条上
                    gt.rectTransform.sizeDelta = new Vector2(cardW - 64, 44);
                    gt.alignment = TextAlignmentOptions.TopLeft;   // 靠上（默认垂直居中，短行会浮在格子当中）
                    // Each gain takes a fixed 44 so a wrapped two-line entry fits; the card's 250
                    // height and the button at y + 194 leave room for about three entries.
                    gy += 44;
                }
                bool expired = Plugin.Instance.Sources.Expired(id);
                Pill(nowRoot, expired ? T("登录过期了，重新扫码", "Expired — scan again") : T("扫码登录", "Log in"), x + 20, y + 194, cardW - 40, 40, true, () => StartLogin(id), 16);
            }
            Pill(nowRoot, T("先不登录，直接去搜歌（免费歌能听）  ›", "Skip — search now (free songs play)  ›"), 300, 70 + 300, 400, 40, false, () => SetTab(TabSearch), 15);
        }

        string GainsText(string id)
        {
            var sb = new StringBuilder(T("登录 ", "With ") + Sources.Name(id, Chinese) + T(" 后：\n", ":\n"));
            // Only the gains are listed here, unlike the welcome cards, which also show what stays
            // locked.
            foreach (var g in Gains[id]) if (g[0] == '+') sb.Append("<color=#7BD86B>✓</color> ").Append(g.Substring(1)).Append('\n');
            // When a song is waiting on this login, its name is appended so the login view says
            // what will play afterwards.
            if (pendingList != null) sb.Append("\n<color=#F1C100>").Append(T("扫完接着放「", "Then plays \"")).Append(pendingList[pendingIndex].Name).Append(T("」", "\"")).Append("</color>");
            return sb.ToString();
        }

        // ---------------- 环形菜单 ----------------
        /// <summary>环形菜单开着时</summary>
        internal bool WheelOpen { get; private set; }

        /// <summary>
        /// The order matters: index q names wheel sector q, which points 60 times q degrees
        /// clockwise from straight up, and it is also the case number in WheelRelease. A new array
        /// is built on each read.
        /// </summary>
        string[] WheelNames => new[] {
            T("暂停 / 播放", "Pause / play"), T("下一首", "Next"), T("歌词开关", "Lyrics"),
            T("打开面板", "Open panel"), T("静音", "Mute"), T("上一首", "Previous") };

        void BuildWheel()
        {
            MakeShapes();
            wheelRoot = Node(root, "Wheel");
            // The wheel is a square WheelR * 2 on each side, centred on the root.
            Place(wheelRoot, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(WheelR * 2, WheelR * 2));
            string[] names = WheelNames;
            for (int q = 0; q < 6; q++)
            {
                var seg = Node(wheelRoot, "Seg"); Stretch(seg);
                var sg = seg.gameObject.AddComponent<Image>();
                sg.sprite = sCircle; sg.type = Image.Type.Filled;                 // 六等分扇
                sg.fillMethod = Image.FillMethod.Radial360; sg.fillOrigin = (int)Image.Origin360.Top; sg.fillClockwise = true;
                sg.fillAmount = 0.16066667f;
                sg.color = new Color(0.09f, 0.083f, 0.07f, 0.88f); sg.raycastTarget = false;
                // Rotating sector q by 30 - q * 60 centres it on q * 60 degrees clockwise from up,
                // so sector 0 covers -30 to 30 degrees.
                seg.localRotation = Quaternion.Euler(0, 0, 30 - q * 60);   // 第 q 扇从 -30° 开始
                wheelSeg[q] = sg;
                float a = q * 60 * Mathf.Deg2Rad;                          // 图标所在扇的中心方向（0 朝上）
                float r = 166f;
                // Sin for x and cos for y measure the angle from straight up, going clockwise. For
                // q = 1 (60 degrees) the icon sits at about (144, 83).
                var rad = new Vector2(Mathf.Sin(a) * r, Mathf.Cos(a) * r);
                var ic = Node(wheelRoot, "Icon");
                Place(ic, new Vector2(0.5f, 0.5f), rad + new Vector2(0, 14), new Vector2(38, 38));
                var img = ic.gameObject.AddComponent<Image>();
                img.sprite = Icons.Get(WheelIcons[q]); img.color = Cream; img.raycastTarget = false;
                Text(wheelRoot, names[q], 17, Cream, TextAlignmentOptions.Center, new Vector2(0.5f, 0.5f), rad + new Vector2(0, -22), new Vector2(150, 30));
            }
            // The dark centre disc, 164 across, covers the inner ends of the sectors and holds the
            // song name and pick hint.
            var hole = Node(wheelRoot, "Hole"); Place(hole, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(164, 164));
            var hb = hole.gameObject.AddComponent<Image>(); hb.sprite = sCircle;
            hb.color = new Color(0.07f, 0.065f, 0.055f, 0.92f); hb.raycastTarget = false;
            wheelSong = Text(wheelRoot, "", 17, White, TextAlignmentOptions.Center, new Vector2(0.5f, 0.5f), new Vector2(0, 14), new Vector2(150, 30));
            Fit(wheelSong, 11);
            wheelPick = Text(wheelRoot, "", 14, Gold, TextAlignmentOptions.Center, new Vector2(0.5f, 0.5f), new Vector2(0, -16), new Vector2(150, 26));
            wheelRoot.gameObject.SetActive(false);
            // The flash banner is built here too, so Flash does nothing until the wheel has been
            // built once.
            flashRoot = Node(root, "Flash"); Place(flashRoot, new Vector2(0.5f, 1), new Vector2(0, -150), new Vector2(460, 52));
            var fb = flashRoot.gameObject.AddComponent<Image>(); fb.sprite = sRound; fb.type = Image.Type.Sliced; fb.pixelsPerUnitMultiplier = 0.9230769f;
            fb.color = new Color(0.07f, 0.065f, 0.055f, 0.85f); fb.raycastTarget = false;
            // The flash never takes clicks and starts fully transparent; UpdateFlash fades it in
            // and out.
            flashGroup = flashRoot.gameObject.AddComponent<CanvasGroup>(); flashGroup.blocksRaycasts = false;
            flashText = Text(flashRoot, "", 20, White, TextAlignmentOptions.Center, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(440, 40));
            flashGroup.alpha = 0;
        }

        /// <summary>中键按住：打开环形菜单，中间显示正在放的歌</summary>
        internal void ShowWheel()
        {
            // A second press while the wheel is open, or any press while the panel is open, is
            // ignored.
            if (Open || WheelOpen) return;   // 面板开着时不弹
            if (!Resolve()) return;
            if (wheelRoot == null) BuildWheel();
            // No sector is selected until UpdateWheel reads the mouse.
            WheelOpen = true; wheelPickIdx = -1;
            var cur = Plugin.Instance.Player.Current;
            wheelSong.text = cur != null ? cur.Name : T("没有在放歌", "Nothing playing");
            wheelRoot.gameObject.SetActive(true);
            wheelRoot.SetAsLastSibling();
            // The cursor is freed so the mouse can move; WheelRelease locks it again unless the
            // panel is open by then.
            Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
            PanelInputPatch.Apply();
            UpdateWheel();
        }

        void UpdateWheel()
        {
            if (!WheelOpen) return;
            // The mouse offset is measured from the screen centre.
            var m = (Vector2)Input.mousePosition - new Vector2(Screen.width / 2f, Screen.height / 2f);
            float scale = Screen.height / 1080f;   // 中间死区按屏幕高度缩放
            // The dead zone is 70 at 1080 tall and scales with screen height, so it is about 93 at
            // 1440. Inside it no sector is picked and release cancels.
            if (m.magnitude < 70f * scale) wheelPickIdx = -1;
            else
            {
                float ang = Mathf.Atan2(m.x, m.y) * Mathf.Rad2Deg;    // 0 朝上，顺时针增大
                // Adding 30 makes each sector's range start at its left edge. Pointing right (90)
                // gives 120 / 60 = 2 (lyrics); pointing at -20 gives 10 / 60 = 0; pointing down
                // (180) gives 210 / 60 = 3.
                wheelPickIdx = Mathf.FloorToInt(Mathf.Repeat(ang + 30, 360) / 60) % 6;   // 扇按自己的中心对齐
            }
            for (int q = 0; q < 6; q++)
                wheelSeg[q].color = q == wheelPickIdx ? new Color(0.85f, 0.38f, 0.16f, 0.94f) : new Color(0.09f, 0.083f, 0.07f, 0.88f);
            wheelPick.text = wheelPickIdx < 0 ? T("中间松开 = 取消", "Centre = cancel") : T("松开：", "Release: ") + WheelNames[wheelPickIdx];
        }

        /// <summary>中键松开：执行扫到的那项（对着中心松开是取消）</summary>
        internal void WheelRelease()
        {
            if (!WheelOpen) return;
            // This must run before WheelOpen is cleared, because UpdateWheel returns at once when
            // the wheel is closed.
            UpdateWheel();                 // 用松开那刻的位置算
            WheelOpen = false;
            wheelRoot.gameObject.SetActive(false);
            int pick = wheelPickIdx;
            // The cursor is locked again only when the panel is closed; case 3 opens the panel
            // after this line.
            if (!Open) { Cursor.visible = false; Cursor.lockState = CursorLockMode.Locked; }
            var player = Plugin.Instance.Player;
            switch (pick)
            {
                case 0: player.TogglePause(); Flash(player.State == PlayState.Paused ? T("已暂停", "Paused") : T("继续播放", "Playing")); break;
                case 1: player.Next(false); Flash(T("下一首", "Next")); break;
                case 2: Plugin.ShowLyrics.Value = !Plugin.ShowLyrics.Value; Flash(Plugin.ShowLyrics.Value ? T("歌词已打开", "Lyrics on") : T("歌词已关闭", "Lyrics off")); break;
                case 3: Show(true); break;
                case 4:
                    // Muting stores the current volume in wheelVolume. Unmuting restores it, or
                    // 0.7 if nothing above 0 was stored.
                    if (Plugin.Volume.Value > 0) { wheelVolume = Plugin.Volume.Value; SetVolume(0); Flash(T("已静音", "Muted")); }
                    else { SetVolume(wheelVolume > 0 ? wheelVolume : 0.7f); Flash(T("取消静音", "Unmuted")); }
                    break;
                case 5: player.Previous(); Flash(T("上一首", "Previous")); break;
            }
        }

        /// <summary>取消的路径（纯逻辑可测）</summary>
        internal void TestWheelCancel() { WheelOpen = false; if (wheelRoot != null) wheelRoot.gameObject.SetActive(false); }

        /// <summary>
        /// Each call restarts a 1.3 s display and raises the banner above the other nodes.
        /// </summary>
        void Flash(string s) { if (flashRoot == null) return; flashText.text = s; flashRoot.SetAsLastSibling(); flashUntil = Time.unscaledTime + 1.3f; }
        void UpdateFlash(float dt)
        {
            if (flashGroup == null) return;
            // Alpha moves by dt / 0.2 per call, so a full fade in or out takes 0.2 s of dt.
            flashGroup.alpha = Mathf.MoveTowards(flashGroup.alpha, Time.unscaledTime < flashUntil ? 1 : 0, dt / 0.2f);
            // While the wheel is open this also refreshes its highlight, so the selection follows
            // the mouse whenever UpdateFlash runs.
            if (WheelOpen) UpdateWheel();
        }
    }
}
