/*
 * Builds and draws the Settings page of the player panel, along with the row, icon and
 * side-navigation helpers that other pages also use. BuildSettings fills the settings list afresh
 * from the plugin's config entries, and each row carries getter and setter closures. ShowSettings
 * calls it on every redraw, filters the rows by the chosen group or the search text, and lays them
 * out through SettingRow. Each control's click writes through its setter and then calls
 * ShowSettings(true), so the page re-reads live values without losing its scroll. Key rows set
 * keyWait, which KeyCapture clears once it has stored the pressed key, and OnInputChanged and
 * PlaceInput share one input box between setting search and song search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ImmersiveMusic.Core;
using ImmersiveMusic.UnityLayer;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Photon.Pun;
using Photon.Voice;

namespace ImmersiveMusic.Peak
{
    internal partial class PlayerPanel : MonoBehaviour
    {
        // Rows' labels sit left, in the middle of their height.
        private const TextAlignmentOptions Mid = TextAlignmentOptions.MidlineLeft;

        private void BuildSettings()
        {
            // This is a fresh list on each call. ShowSettings calls this method on every redraw,
            // so the rows always show current config values, the current language and the apps
            // detected right now.
            settings = new List<Setting>();

            // The order of groups added here becomes the order of the inner nav buttons, because
            // ShowSettings collects group names in the order they first appear.
            Group(T("通用", "General"));
            // The panel's words are written when it is built, so a new language builds it again.
            AddChoice(T("语言", "Language"), T("自动 = 跟随游戏语言", "Auto follows the game"), Plugin.Language,
                () => { Destroy(panel.gameObject); built = false; Show(true); SetTab(TabSettings); }, T("自动", "Auto"), "中文", "English");

            Group(T("歌词", "Lyrics"));
            AddSetting(T("显示歌词", "Show lyrics"), T("歌词漂浮在世界里", "Lyrics float in the world"),
                Plugin.ShowLyrics);
            // Values and labels pair up by position: 2.8 is small, 3.5 medium, 4.2 normal and 5
            // large.
            AddSteps(T("字号", "Size"),
                T("一行字占视野多大（每个风格还有自己的字号倍率）", "How much of the view a line takes (each style scales it further)"),
                Plugin.LyricSize, new[] { 2.8f, 3.5f, 4.2f, 5f }, new[] { T("小", "small"), T("中", "medium"), T("标准", "normal"), T("大", "large") });
            AddSetting(T("翻译", "Translation"), T("有翻译时显示在原文下面", "Shown under the line when there is one"),
                Plugin.Translation);
            AddCycle<ChineseScript>(T("简繁转换", "Chinese script"), T("下一句歌词起生效", "From the next line on"), Plugin.Script,
                new[] { T("原样", "as is"), T("转简体", "Simplified"), T("转繁体", "Traditional") });
            // The value is stored as a float but shown as three pills. Reading sorts it into
            // buckets: 0 or below is off, above 1.4 is strong, and anything between is normal, so
            // a hand-edited 0.7 reads as normal. Writing maps the pill back to exactly 0, 1 or 2.
            Add(new Setting
            {
                Name = T("随音乐律动", "Pulse with music"),
                Hint = T("正在唱的那句随低音起伏（只对游戏内播放有效）", "The sung line swells with the bass (in-game playback only)"),
                Kind = KChoice,
                Labels = new[] { T("关", "off"), T("标准", "normal"), T("强", "strong") },
                GetI = () => Plugin.MusicPulse.Value <= 0f ? 0 : (Plugin.MusicPulse.Value > 1.4f ? 2 : 1),
                SetI = i => Plugin.MusicPulse.Value = i == 1 ? 1f : (i == 0 ? 0f : 2f),
            });
            AddSetting(T("间奏等待动画", "Waiting dots"), T("前奏和长间奏时显示三个渐满的圆点", "Three filling dots during intros and long breaks"),
                Plugin.WaitingDots);

            Group(T("外观", "Looks"));
            AddButton(T("歌词外观", "Lyric look"),
                T("内置风格和你自己的；字体、颜色、光、动作…都能调，还能用分享码", "Built-in styles and your own; fonts, colours, light, motion… and share codes"),
                T("打开编辑器", "Open"),
                () => SetLookMode(1));
            AddButton(T("左上角卡片", "Corner card"), T("CD 转盘、黑胶唱机、封面卡片、胶囊、只有文字", "CD, record player, cover card, pill, text only"),
                T("打开编辑器", "Open"),
                () => SetLookMode(2));

            Group(T("位置", "Placement"));
            AddSetting(T("跟唱", "Sing-along"), T("下一句提前淡淡出现，方便看词", "The next line shows up early so you can read ahead"),
                Plugin.SingAlong);
            AddSetting(T("跟随视角", "Follow view"), T("关：歌词固定在世界里；开：跟着视角走", "Off: lines stay in the world; on: they travel with your view"),
                Plugin.FollowView);
            AddSetting(T("始终面向你", "Face you"), T("空中的歌词一直转向你", "Floating lines keep turning toward you"),
                Plugin.FaceYou);
            AddSetting(T("走路时放远", "Ahead while walking"), T("平地走动时歌词放到前方侧边更远处，先唱的离你近", "Walking: lines stand farther ahead to the side, the first one nearest"), Plugin.WalkLayout);
            AddSetting(T("贴岩壁", "On rock"), T("面前有平整岩壁时像投影一样贴上去", "Lie on a flat rock face like a projection"),
                Plugin.SurfaceLyrics);
            AddSetting(T("穿过时散开", "Smoke"), T("你或队友穿过歌词时，字像烟一样散开", "Letters scatter like smoke when someone walks through"),
                Plugin.Smoke);
            AddSteps(T("漂浮距离", "Distance"), T("空旷处歌词离你多远", "How far lines float in the open"),
                Plugin.LyricDistance, new[] { 4f, 6f, 9f, 12f }, new[] { T("近", "near"), T("标准", "normal"), T("远", "far"), T("很远", "very far") });

            Group(T("播放", "Playback"));
            // The pill index is cast straight to RepeatMode and back, so the label order here
            // follows the enum's value order.
            Add(new Setting
            {
                Name = T("播放模式", "Play mode"),
                Hint = T("也可以在底栏点图标选", "Also from the icon in the footer"),
                Kind = KChoice,
                Labels = new[] { T("列表循环", "Repeat all"), T("单曲循环", "Repeat one"), T("随机播放", "Shuffle"), T("顺序播放", "In order") },
                GetI = () => (int)Plugin.Repeat.Value,
                SetI = i => Plugin.Repeat.Value = (UnityLayer.RepeatMode)i,
            });
            AddSetting(T("匹配逐字歌词", "Match word timing"), T("只有整行歌词时，去找同一首歌带逐字时间的版本", "When a song has only line timing, borrow word timing from another version"),
                Plugin.MatchWordTimed);
            AddSetting(T("压低游戏音乐", "Duck game music"), T("放歌时把游戏自带的背景音乐压低", "Lower the game's own music while a song plays"),
                Plugin.DuckMusic);

            Group(T("联机", "Together"));
            AddSetting(T("让队友听到我的歌", "Share my music"), T("队友（也要装本 mod）从你的角色身上听到你放的歌，离远了变小", "Teammates with the mod hear your song from your character"),
                Plugin.ShareMusic);
            AddSetting(T("通过语音分享", "Share through voice"), T("把歌混进游戏语音：没装 mod 的队友也能听到（语音音质）。没说话时不会传出你的麦克风",
                "Mixes the song into voice chat: teammates without the mod hear it (voice quality). Your mic stays shut while you are not talking"),
                Plugin.VoiceShare);
            AddSteps(T("语音里的音乐音量", "Music volume in voice"), T("混进语音的音乐有多响", "How loud the song is in voice chat"),
                Plugin.VoiceShareVolume, new[] { 0.3f, 0.6f, 0.9f, 1.2f }, new[] { T("小", "low"), T("标准", "normal"), T("大", "high"), T("很大", "very high") });
            AddSetting(T("听队友的歌", "Hear teammates"), T("队友放歌时从他们身上传出；你自己放歌时队友的会压低",
                "Their songs come from their characters; quieter while you play your own"), Plugin.HearTeammates);

            Group(T("电脑播放器", "PC players"));
            AddSetting(T("监听任何程序", "Any program"), T("浏览器、视频播放器也算（默认只认音乐软件）", "Browsers and video players too (music apps only by default)"),
                Plugin.FollowAnyApp);
            // The stepper value is turned into a whole number for Shift by multiplying by 1000 and
            // rounding, so 0.3 is passed as 300.
            Add(new Setting
            {
                Name = T("所有播放器一起提前", "All apps earlier"),
                Hint = T("和下面每个播放器自己的叠加；只在跟随电脑上的播放器时有用", "Adds to each app's own; only used while following a PC player"),
                Kind = KNum,
                GetF = () => Plugin.FollowOffset.Value,
                SetF = v => Plugin.FollowOffset.Value = v,
                Min = -5f, Max = 5f, Step = 0.1f,
                Show = v => Shift((long)Mathf.Round(v * 1000f)),
            });
            // App names are gathered from two sources without duplicates: first the players the
            // system reports now, then any app that already has a stored offset. A player that is
            // not running still keeps its row this way.
            var ids = new List<string>();
            foreach (var a in Plugin.Instance.System.Apps)
                if (!ids.Contains(SystemPlayer.AppName(a.Id))) ids.Add(SystemPlayer.AppName(a.Id));
            // Offsets are stored as "app name:value" pairs joined by '|'. A null setting reads as empty.
            foreach (var pair in (Plugin.AppOffsets.Value ?? "").Split('|'))
            {
                // LastIndexOf keeps any earlier colon as part of the name, so "A:B:250" gives
                // "A:B". The test c > 0 drops entries with no colon (-1) or an empty name (0),
                // which also covers the empty string that splitting an empty setting yields.
                int c = pair.LastIndexOf(':');
                if (c > 0 && !ids.Contains(pair.Substring(0, c))) ids.Add(pair.Substring(0, c));
            }
            // Per-app offsets are stored as whole numbers. The stepper works on that value divided
            // by 1000 and rounds back on write, so what this row shows matches the now-playing
            // page.
            foreach (var id in ids)
                Add(new Setting
                {
                    Name = SystemPlayer.AppName(id),
                    Hint = T("和「正在播放」页里调的是同一个", "The same as on the now-playing page"),
                    Kind = KNum,
                    GetF = () => Plugin.AppOffsetOf(id) / 1000f,
                    SetF = v => Plugin.SetAppOffset(id, (long)Mathf.Round(v * 1000f)),
                    Min = -5f, Max = 5f, Step = 0.1f,
                    Show = v => Shift((long)Mathf.Round(v * 1000f)),
                });
            // This row appears only when neither the system nor the stored offsets name any app,
            // so the group is never left empty.
            if (ids.Count == 0)
                AddInfo(T("每个播放器自己的微调", "Each app's own timing"),
                    T("在电脑上放歌、切到「电脑上的播放器」后，这里会列出检测到的播放器", "Players show up here once one plays and you follow it"));

            Group(T("按键", "Keys"));
            // Each key row passes its config entry to SettingRow and KeyCapture, which compare
            // entries by reference. PanelKey is the one entry that Backspace resets to M instead
            // of clearing.
            AddKey(T("打开播放器", "Open the player"), T("面板开关", "Opens and closes this panel"), Plugin.PanelKey);
            AddKey(T("播放 / 暂停", "Play / pause"), T("不开面板也能用", "Works without the panel"), Plugin.PlayPauseKey);
            // An empty hint makes SettingRow drop the second line of text and centre the name on
            // its own.
            AddKey(T("下一首", "Next"), "", Plugin.NextKey);
            AddKey(T("上一首", "Previous"), "", Plugin.PrevKey);
            AddKey(T("歌词开关", "Lyrics on / off"), "", Plugin.LyricsKey);
            AddKey(T("歌词提前 0.1 秒", "Lyrics 0.1 s earlier"), T("只在跟随电脑上的播放器时有用；面板里是 ] 键", "Only while following a PC player; ] in the panel"),
                Plugin.EarlierKey);
            AddKey(T("歌词推后 0.1 秒", "Lyrics 0.1 s later"), T("同上；面板里是 [ 键", "Same; [ in the panel"), Plugin.LaterKey);
            AddInfo(T("面板里的快捷键", "Keys in the panel"),
                T("空格 暂停 · ←/→ 快退快进 5 秒 · ↑/↓ 选歌 · Enter 播放 · Shift+Enter 下一首 · −/+ 音量 · 1–5 切页 · / 搜索 · Esc 关闭",
                  "Space pause · Left/Right seek · Up/Down pick · Enter play · Shift+Enter next · −/+ volume · 1–5 pages · / search · Esc close"));
        }

        /// <summary>
        /// Redraws the whole page: the inner nav, the rows and the scroll position. keepScroll is
        /// true after a control click so the list stays put; group and search changes pass false
        /// and jump back to the top.
        /// </summary>
        private void ShowSettings(bool keepScroll)
        {
            HideSetNav();
            // HideSetNav runs first, so when the look editor takes over (ShowLook returns true)
            // the inner nav is already gone and the list view is back at full width. The rows are
            // then cleared and nothing else is drawn.
            if (ShowLook()) { ClearRows(); status.text = ""; return; }
            BuildSettings();

            // Group names are kept in order of first appearance. setGroup falls back to the first
            // group when it is unset or no longer exists, for example after a language switch has
            // renamed every group.
            var groups = new List<string>();
            foreach (var st in settings)
                if (!groups.Contains(st.Group)) groups.Add(st.Group);
            if (setGroup == null || !groups.Contains(setGroup)) setGroup = groups[0];

            heading.text = T("设置", "Settings");
            heading.gameObject.SetActive(true);
            input.gameObject.SetActive(true);
            PlaceInput(true);

            // One pill per group, RowH apart. No pill is marked while a search is active, because
            // the results span all groups. Clicking a group clears the search and the box without
            // firing OnInputChanged, then redraws from the top.
            setNav = Cell(panel, "SetNav", 256, 98, SetNavW, 574);
            string q = setQuery.Trim();
            for (int i = 0; i < groups.Count; i++)
            {
                string g = groups[i];
                Pill(setNav, g, 0, i * RowH, 164, 44,
                    q.Length == 0 && g == setGroup, () => { setGroup = g; setQuery = ""; input.SetTextWithoutNotify(""); ShowSettings(false); }, 17);
            }

            // List container slides right to make room for the inner nav.
            listView.anchoredPosition = new Vector2(432, -98);
            listView.sizeDelta = new Vector2(824, 580);

            // The scroll position is read before ClearRows so it can be put back after the rows
            // are rebuilt.
            float keep = listContent.anchoredPosition.y;
            ClearRows();
            shown = new List<Track>();
            status.text = "";

            // Searching reads across every group, with the group printed above its
            // settings.
            float y = 0;
            // This matches the list view width set above, so each row fills the narrowed list.
            float w = 824;
            string shownGroup = null;
            foreach (var st in settings)
            {
                // Without a query only the chosen group passes. With a query, a setting passes
                // when its name plus hint contains the query, ignoring case, so "lyr" matches
                // "Show lyrics". Name and hint are joined with no space, so a query can also match
                // across the point where they meet.
                if (q.Length == 0 ? st.Group != setGroup : (st.Name + st.Hint).IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // A heading is printed whenever the group changes. BuildSettings adds each group's
                // settings together, so each group heads its results only once.
                if (q.Length > 0 && st.Group != shownGroup)
                {
                    Label(listContent, st.Group, 6, y + 6, 300, 14, Gold, Mid);
                    y += 34;
                    shownGroup = st.Group;
                }
                SettingRow(st, y, w);
                // Each row takes 72 units and each search heading 34, so y ends as the content
                // height.
                y += 72;
            }
            // y stays 0 only when no row passed the filter.
            if (y == 0) status.text = T("没有找到这个设置", "No setting by that name");
            listContent.sizeDelta = new Vector2(0, y);
            // The kept scroll is clamped to the new content. With 720 of content in a 580-tall
            // view the largest offset is 140, so a kept 300 becomes 140; content shorter than the
            // view pins it to 0.
            listContent.anchoredPosition = keepScroll
                ? new Vector2(0, Mathf.Clamp(keep, 0, Mathf.Max(0, y - listView.rect.height)))
                : Vector2.zero;
        }

        /// <summary>
        /// Undoes the settings layout: it removes the inner nav and puts the list view back at its
        /// full ListW width at x 256. The nav part does nothing when no nav exists.
        /// </summary>
        private void HideSetNav()
        {
            if (setNav != null)
            {
                UnityEngine.Object.Destroy(setNav.gameObject);
                setNav = null;
            }
            listView.anchoredPosition = new Vector2(256, -98);
            listView.sizeDelta = new Vector2(ListW, 580);
        }

        // The box belongs to whichever page is up: Online search on the left, setting
        // search on the right.
        private void PlaceInput(bool settingsPage)
        {
            // The settings page puts a narrower, shorter box at the top right; other pages get a
            // wider box further left.
            var boxRt = (RectTransform)input.transform;
            if (settingsPage)
            {
                boxRt.anchoredPosition = new Vector2(1086, -42);
                boxRt.sizeDelta = new Vector2(340, 46);
            }
            else
            {
                boxRt.anchoredPosition = new Vector2(546, -42);
                boxRt.sizeDelta = new Vector2(580, 52);
            }
            if (input.placeholder is TMP_Text ph)
                ph.text = settingsPage ? T("搜设置…", "Find a setting…") : T("歌名 / 歌手…  回车搜索", "Song or artist…  Enter to search");

            // Sync the text into the right variable — but not while a question is open,
            // which puts its own text in here.
            string cur = settingsPage ? setQuery : songQuery;
            if (asking == null && input.text != cur) input.SetTextWithoutNotify(cur);
        }

        // Whichever page is up decides what the box means: while a question is open
        // it is left alone, on Settings it filters settings, on the Online page it is
        // the search box.
        private void OnInputChanged(string v)
        {
            // lookMode 0 means neither editor opened from the Looks group is showing. While one
            // is, typing does not filter settings, and each keystroke otherwise redraws from the
            // top.
            if (asking != null) return;
            if (tab == TabSettings && lookMode == 0) { setQuery = v; ShowSettings(false); return; }
            // On the Online page the text is only stored here.
            if (tab == TabSearch) songQuery = v;
        }

        /// <summary>
        /// Draws one row at height y: a background plate, the name and optional hint on the left,
        /// and a control chosen by Kind on the right edge. Every control redraws the page through
        /// ShowSettings(true) after writing, except the button kind, which only runs its Click.
        /// </summary>
        private void SettingRow(Setting st, float y, float w)
        {
            Rounded(listContent, "Row", 0, y, w, SetRowH, Plate, 10);

            bool hinted = !string.IsNullOrEmpty(st.Hint);
            // The text gets whatever width the control leaves: a toggle row 824 wide gives 824 -
            // 40 - 60 = 724.
            float labelW = w - 40 - ControlWidth(st);
            // A hinted name sits higher, at y+8, with the hint at y+36. A name without a hint
            // drops to y+18 to sit alone in the middle.
            Label(listContent, st.Name, 18, y + (hinted ? 8 : 18), labelW, 18, Cream, Mid);
            if (hinted) Fit(Label(listContent, st.Hint, 18, y + 36, labelW, 13, Faded, Mid), 10);

            // The control is one line tall, so a setting with a hint centres it
            // against the two lines of text that sit beside it.
            float cx = w - 16;
            float cy = y + 33;

            switch (st.Kind)
            {
                case KToggle:
                    // The 56-wide switch ends at cx. Its click flips between 0 and 1 by reading
                    // the current value again, not the value the row was drawn with.
                    Switch(listContent, cx - 56, cy - 15, st.GetI() != 0, () => { st.SetI(st.GetI() == 0 ? 1 : 0); ShowSettings(true); });
                    break;

                case KChoice:   // everything on screen in one pill group: no dropdown
                    int cur = st.GetI();
                    float seg = cx;
                    // Laid out right to left so the last pill ends at cx. Each takes its label
                    // width with 56 as the minimum and is drawn 4 narrower to leave a gap.
                    for (int i = st.Labels.Length - 1; i >= 0; i--)   // right to left
                    {
                        int idx = i;   // <- without this all options set the LAST index
                        // For example, "off" gives 26 + 3 × 15 = 71, "normal" gives 116, and a
                        // one-character label gets the floor of 56. ControlWidth adds up the same
                        // widths, so the name's text is narrowed to fit.
                        float pw = Mathf.Max(56f, 26 + st.Labels[i].Length * 15);
                        seg -= pw;
                        Pill(listContent, st.Labels[i], seg, cy - 18, pw - 4, 36, i == cur, () => { st.SetI(idx); ShowSettings(true); }, 15);
                    }
                    break;

                case KNum:   // − value +
                    float bx = cx - 184;
                    Rounded(listContent, "Step", bx, cy - 18, 184, 36, Chip);
                    // Each step rounds to the Step grid before clamping, so an off-grid value
                    // snaps into place: 0.23 goes down to 0.1 and up to 0.3, not to 0.13 or 0.33.
                    // The result is then clamped to Min or Max.
                    IconBtn(listContent, "minus", bx + 2, cy - 16, 32, Cream, () => { st.SetF(Mathf.Max(st.Min, Mathf.Round((st.GetF() - st.Step) / st.Step) * st.Step)); ShowSettings(true); }, null, 0.5f);
                    // The value is formatted by the setting's own Show function and centred
                    // between the two buttons.
                    Label(listContent, st.Show(st.GetF()), bx + 34, cy - 12, 116, 14, Gold, TextAlignmentOptions.Center);
                    IconBtn(listContent, "plus", bx + 150, cy - 16, 32, Cream, () => { st.SetF(Mathf.Min(st.Max, Mathf.Round((st.GetF() + st.Step) / st.Step) * st.Step)); ShowSettings(true); }, null, 0.5f);
                    break;

                case KButton:
                    // The pill is always drawn highlighted. The click runs the setting's action
                    // without redrawing; here both buttons switch the look mode.
                    Pill(listContent, st.ButtonText, cx - 150, cy - 20, 150, 40, true, () => st.Click(), 15);
                    break;

                case KKey:
                    // A reference comparison with keyWait decides which key row shows the prompt.
                    // keyWait holds a single entry, so only one row can wait at a time.
                    bool waiting = keyWait == st.Key;
                    string key = waiting ? T("按下一个键…", "Press a key…")
                               : st.Key.Value == KeyCode.None ? T("未设置", "not set") : st.Key.Value.ToString();
                    // Clicking only starts the capture; KeyCapture writes the key.
                    Pill(listContent, key, cx - 160, cy - 18, 160, 36, waiting,
                         () => { keyWait = st.Key; ShowSettings(true); }, 15);
                    break;

                case KLegacy:   // plain pill button; State refreshes its own text
                    // Without a State function no pill is drawn, although ControlWidth still
                    // reserves 165 for it.
                    if (st.State != null)
                        Pill(listContent, st.State(), cx - 160, cy - 18, 160, 36, false,
                             () => { st.Click?.Invoke(); ShowSettings(true); }, 15);
                    break;
            }
        }

        /// Width a setting's control block takes on the right-hand side of its row.
        private static float ControlWidth(Setting st)
        {
            // The reserved widths are a little wider than the controls drawn: 60 for a 56 switch,
            // 190 for a 184 stepper, and 165 for pills of 150 to 160. Choice groups reserve
            // exactly the sum of the pill widths from the formula in SettingRow, so the two
            // formulas go together.
            switch (st.Kind)
            {
                case KToggle: return 60;   // switch
                case KChoice:              // pill groups
                    float w = 0;
                    foreach (var t in st.Labels) w += Mathf.Max(56f, 26 + t.Length * 15);
                    return w;
                case KNum: return 190;   // stepper box
                case KLegacy: case KButton: case KKey: return 165;
                default: return 0;
            }
        }

        /// <summary>
        /// Green when on, faint cream when off. The colour and knob position are fixed when the
        /// switch is drawn, so the row is redrawn after each toggle to update them.
        /// </summary>
        private void Switch(Transform parent, float x, float y, bool on, Action toggle)
        {
            MakeShapes();
            var g = Cell(parent, "Switch", x, y, 56, 30);
            var bg = g.gameObject.AddComponent<Image>();
            // A multiplier of 1.6 gives the corner scale Rounded would use for a radius of 15 (24
            // / 15 = 1.6).
            bg.sprite = sRound; bg.type = Image.Type.Sliced; bg.pixelsPerUnitMultiplier = 1.6f;
            bg.color = on ? Hex("4BA33A") : A(Cream, 0.18f);
            var btn = g.gameObject.AddComponent<Button>();
            btn.targetGraphic = bg;
            btn.navigation = new Navigation { mode = Navigation.Mode.None };
            btn.onClick.AddListener(() => toggle());

            var knob = Img(g, "Knob", sCircle, Hex("F4E9D0"));
            var kr = knob.rectTransform;
            kr.anchorMin = kr.anchorMax = new Vector2(0, 0.5f);
            knob.rectTransform.sizeDelta = new Vector2(22, 22);
            // The knob is anchored to the left middle. Its 22-wide body centred at 15 or 41 leaves
            // 4 units to the switch's edge on either side: 4 to 26, or 30 to 52 of 56.
            knob.rectTransform.anchoredPosition = new Vector2(on ? 41 : 15, 0);
            // The knob ignores raycasts, so a click on it still reaches the switch's Button.
            knob.raycastTarget = false;
        }

        // ---------- key capture --------------------------------------------

        private void KeyCapture()
        {
            // Does nothing unless a key row is waiting and some key went down this frame. Escape
            // and Backspace/Delete are checked before the scan, so neither of them can be bound.
            if (keyWait == null) return;

            var target = keyWait;
            if (!Input.anyKeyDown) return;
            if (Input.GetKeyDown(KeyCode.Escape)) { keyWait = null; ShowSettings(true); return; }
            if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Delete))
            {
                // Clearing leaves the panel key on M instead of None, so the panel itself can
                // still be opened; every other key becomes unset.
                target.Value = target == Plugin.PanelKey ? KeyCode.M : KeyCode.None;
                keyWait = null;
                ShowSettings(true);
                return;
            }

            // Keys are tried in KeyCode order and the first one pressed this frame wins. The new
            // binding is confirmed with a toast.
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                // Mouse and joystick buttons (323 on) are never bound.
                if ((int)k == 0 || (int)k >= 323 || !Input.GetKeyDown(k)) continue;
                target.Value = k;
                keyWait = null;
                ShowSettings(true);
                Toast(T("已设为 ", "Set to ") + k);
                return;
            }
        }

        // ---------- rows ---------------------------------------------------

        private Image IconImg(Transform parent, string icon, float x, float y, float size, Color c)
        {
            // Icons never take raycasts, so the Button underneath gets the click.
            var i = Cell(parent, "Icon", x, y, size, size).gameObject.AddComponent<Image>();
            i.sprite = Icons.Get(icon);
            i.color = c;
            i.raycastTarget = false;
            // preserveAspect keeps the source proportions: wide icons stay wide,
            // tall icons stay tall, square icons stay square.
            i.preserveAspect = true;
            return i;
        }

        private Button IconBtn(Transform parent, string icon, float x, float y, float size,
            Color fg, UnityAction click, Color? bg = null, float iconK = 0.5f)
        {
            MakeShapes();
            var g = Cell(parent, "IconBtn", x, y, size, size);
            var b = g.gameObject.AddComponent<Image>();
            b.sprite = sCircle;
            // Transparent by default; this is overwritten below when there is no background.
            b.color = bg ?? new Color(1, 1, 1, 0);

            var btn = g.gameObject.AddComponent<Button>();
            btn.targetGraphic = b;
            btn.navigation = new Navigation { mode = Navigation.Mode.None };   // no cyan focus ring
            // Transparent circles show a faint white tint on hover and press; filled
            // ones brighten on hover and darken when pressed.
            var cb = btn.colors;
            // With no background the image is set to white and the button's tints carry the alpha,
            // because a ColorTint transition multiplies the graphic's colour. White times
            // (1,1,1,0.12) shows the faint hover, and the normal tint keeps the circle invisible.
            if (bg == null)
            {
                cb.normalColor = new Color(1, 1, 1, 0);
                cb.highlightedColor = new Color(1, 1, 1, 0.12f);
                cb.pressedColor = new Color(1, 1, 1, 0.20f);
                cb.selectedColor = cb.normalColor;
                b.color = Color.white;
            }
            else
            {
                // Tints above 1 brighten a filled circle on hover.
                cb.highlightedColor = new Color(1.15f, 1.15f, 1.15f);
                cb.pressedColor = new Color(0.85f, 0.85f, 0.85f);
            }
            cb.fadeDuration = 0.06f;
            btn.colors = cb;
            if (click != null) btn.onClick.AddListener(click);

            // The glyph takes iconK of the button's size and is centred: a 32 button at 0.5 gets a
            // 16 glyph at offset 8. Its name "Glyph" is what SetIcon looks up.
            float k = size * iconK;
            IconImg(g, icon, (size - k) / 2f, (size - k) / 2f, k, fg).name = "Glyph";
            return btn;
        }

        /// Swap an icon button's glyph without rebuilding it.
        private static void SetIcon(Button b, string icon, Color? c = null)
        {
            // Returns quietly if the button has no "Glyph" child. The sprite is assigned only when
            // it differs from the current one.
            var glyph = b.transform.Find("Glyph");
            if (glyph == null) return;
            var img = glyph.GetComponent<Image>();
            var sp = Icons.Get(icon);
            if (img.sprite != sp) img.sprite = sp;
            if (c.HasValue) img.color = c.Value;
        }

        private Image Rounded(Transform parent, string name, float x, float y, float w, float h, Color c, float radius = 10)
        {
            MakeShapes();
            var i = Cell(parent, name, x, y, w, h).gameObject.AddComponent<Image>();
            i.sprite = sRound;
            i.type = Image.Type.Sliced;
            // A smaller radius gives a larger multiplier, which draws the sliced corners smaller:
            // radius 10 gives 2.4 and radius 4 gives 6. Max(1, radius) keeps a zero or negative
            // radius from dividing by zero or flipping the sign.
            i.pixelsPerUnitMultiplier = 24f / Mathf.Max(1, radius);
            i.color = c;
            i.raycastTarget = false;
            return i;
        }

        // ---------- chrome -------------------------------------------------

        private void BuildSide()
        {
            // Builds the left column: the title, one nav row per entry in TabOrder, the sources
            // box and a hint line. Nav graphics are stored by tab id so MarkNav can recolour them
            // later.
            side = Cell(panel, "Side", 0, 0, SideW, H);
            Box(side, Line, new Vector2(1, 0.5f), new Vector2(-0.5f, 0), new Vector2(1, H));
            Fit(Label(side, T("沉浸式音乐", "Immersive Music"), 26, 22, 192, 30, Cream, Mid), 18);

            // names is read by tab id (names[tab]), not by position, so its order follows the tab
            // constants.
            var names = new[] { T("搜索", "Search"), T("我的歌单", "Playlists"), T("发现", "Discover"), T("播放队列", "Queue"), T("设置", "Settings"), T("正在播放", "Now playing") };
            for (int i = 0; i < TabOrder.Length; i++)
            {
                int tab = TabOrder[i];
                // Rows are 56 apart, and Settings gets an extra 14 so it sits apart from the
                // others.
                float ry = 92 + i * 56 + (tab == TabSettings ? 14 : 0);   // gap before Settings

                var g = Cell(side, "Nav", 0, ry, SideW, 52);
                var bg = g.gameObject.AddComponent<Image>();
                bg.color = new Color(0, 0, 0, 0);
                var btn = g.gameObject.AddComponent<Button>();
                btn.targetGraphic = bg;
                btn.navigation = new Navigation { mode = Navigation.Mode.None };
                var cb = btn.colors; cb.highlightedColor = new Color(1.4f, 1.4f, 1.4f); cb.fadeDuration = 0.06f; btn.colors = cb;
                btn.onClick.AddListener(() => SetTab(tab));
                // Indexed by tab id, matching the loop in MarkNav.
                navBg[tab] = bg;
                navIcon[tab] = IconImg(g, NavIcons[tab], Pad, 15, 22, Faded);
                navText[tab] = Label(g, names[tab], 60, 4, 130, 20, Faded, Mid);
                // Shortcut number on the right; Settings has none.
                if (tab != TabSettings)
                    Label(g, (i + 1).ToString(), 192, 7, 20, 13, A(Faded, 0.6f), TextAlignmentOptions.MidlineRight);
            }

            // Sources, each with a dot, its name and a short state; clicking the box
            // opens the source menu.
            acctBox = Cell(side, "Accounts", 16, 648, 200, 100);
            // The plate is made clickable, since Rounded turns raycasts off, so a click anywhere
            // on the box reaches the button. The button also uses the plate as its tint target.
            Rounded(acctBox, "Plate", 0, 0, 200, 100, Plate).raycastTarget = true;
            var accountButton = acctBox.gameObject.AddComponent<Button>();
            accountButton.targetGraphic = acctBox.GetComponentInChildren<Image>();
            accountButton.navigation = new Navigation { mode = Navigation.Mode.None };
            accountButton.onClick.AddListener(AccountMenu);
            // Three source rows 28 apart (y 10, 38 and 66). Each has an 8×8 dot with radius 4,
            // which draws as a circle, then a name and a state, held in arrays by row.
            for (int i = 0; i < 3; i++)
            {
                float y = 10 + i * 28;
                acctDot[i] = Rounded(acctBox, "Dot", 12, y + 10, 8, 8, Faded, 4);
                acctName[i] = Label(acctBox, Sources.Name(Sources.Ids[i], Chinese), 28, y, 90, 16, Cream, Mid);
                acctState[i] = Label(acctBox, "", 92, y, 96, 13, Faded, TextAlignmentOptions.MidlineRight);
            }

            Label(side, T("Esc 关闭 · 1–5 切换页面", "Esc closes · 1–5 pages"), 16, 756, 200, 13, A(Faded, 0.7f), TextAlignmentOptions.Center); // short hints on one line
        }

        private void MarkNav()
        {
            // Recolours every nav row that has been built: the current tab gets NavOn with a white
            // icon and text, and the rest go transparent and faded. Tabs with no row are skipped.
            for (int i = 0; i < Tabs; i++)
            {
                if (navBg[i] == null) continue;
                bool on = i == tab;
                navBg[i].color = on ? NavOn : new Color(0, 0, 0, 0);
                navIcon[i].color = on ? White : Faded;
                navText[i].color = on ? White : Faded;
            }
        }
    }
}
