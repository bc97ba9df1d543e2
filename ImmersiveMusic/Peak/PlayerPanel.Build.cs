/*
 * Builds the player panel's whole interface in code and wires each control to the player, the
 * plugin's settings and the style store. Build lays the panel out in a fixed order, creating the
 * shapes first and selecting the first tab only once every part exists. The search box doubles as
 * a one-question answer box: Ask, EndAsk and Answer share the asking delegate and the saved search
 * text, and a submit goes to Answer whenever a question is pending. Style rows send every edit
 * through EditStyle, which may fork a built-in style before changing it. The footer's drag bars
 * turn a 0–1 position into a seek time or a volume.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ImmersiveMusic.Core;
using ImmersiveMusic.UnityLayer;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ImmersiveMusic.Peak
{
    internal partial class PlayerPanel : MonoBehaviour
    {
        /// <summary>A draggable bar: a faint hit area, a track, a gold fill and a knob.</summary>
        private DragBar Bar(Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, float thickness, out Image fill, out RectTransform knob)
        {
            RectTransform bar = Node(parent, "Bar");
            Place(bar, anchor, pos, size);
            // A faint background gives drags something to land on. 0.004 rather than zero
            // alpha: fully transparent images do not always take clicks.
            bar.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.004f);
            RectTransform track = Node(bar, "Track");
            // The track spans the bar's full width at mid-height; a zero x size keeps it exactly
            // as wide as the bar, and the y size is the thickness.
            track.anchorMin = new Vector2(0f, 0.5f);
            track.anchorMax = new Vector2(1f, 0.5f);
            track.anchoredPosition = Vector2.zero;
            track.sizeDelta = new Vector2(0f, thickness);
            Image trackImg = track.gameObject.AddComponent<Image>();
            trackImg.color = A(Cream, 0.2f);
            // Track, fill and knob ignore raycasts so a press anywhere on the bar lands on the
            // bar's own image, the object that carries the DragBar.
            trackImg.raycastTarget = false;
            RectTransform fillRt = Node(track, "Fill");
            // With anchorMax.x at 0 the fill starts with no width; SetBar later moves that anchor,
            // so the fill covers that fraction of the track.
            fillRt.anchorMin = Vector2.zero;
            fillRt.anchorMax = new Vector2(0f, 1f);
            fillRt.offsetMin = fillRt.offsetMax = Vector2.zero;
            fill = fillRt.gameObject.AddComponent<Image>();
            fill.color = Gold;
            fill.raycastTarget = false;
            knob = Node(bar, "Knob");
            // The knob is anchored at the left edge, mid-height; SetBar slides this anchor along
            // x.
            knob.anchorMin = knob.anchorMax = new Vector2(0f, 0.5f);
            // Six wide and 12 taller than the track, so a thickness of 4 gives a 6 by 16 knob.
            knob.sizeDelta = new Vector2(6f, thickness + 12f);
            Image knobImg = knob.gameObject.AddComponent<Image>();
            knobImg.color = White;
            knobImg.raycastTarget = false;
            // The caller sets Released or Changed on the returned bar to react to drags.
            return bar.gameObject.AddComponent<DragBar>();
        }

        /// <summary>
        /// Shows a 0–1 value on a bar built by Bar: v = 0.3 sets the fill's right anchor to 0.3 and
        /// centres the knob at 30% of the width; values outside the range are clamped, so 1.4 draws
        /// as full.
        /// </summary>
        private static void SetBar(Image fill, RectTransform knob, float v)
        {
            v = Mathf.Clamp01(v);
            fill.rectTransform.anchorMax = new Vector2(v, 1f);
            // Resetting anchoredPosition puts the knob's centre exactly on its anchor.
            knob.anchorMin = knob.anchorMax = new Vector2(v, 0.5f); knob.anchoredPosition = Vector2.zero;
        }

        /// <summary>Lays the panel out: background, side rail, header, search box, source chips,
        /// the shared list, then the footer, login sheet and toast.</summary>
        private void Build()
        {
            panel = Node(root, "Panel");
            Place(panel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(W, H));
            group = panel.gameObject.AddComponent<CanvasGroup>();
            // The panel starts fully transparent.
            group.alpha = 0f;

            Image back = panel.gameObject.AddComponent<Image>();
            back.color = new Color(0.075f, 0.069f, 0.058f, 0.975f);
            // Sprites before anything that uses them.
            MakeShapes();
            back.sprite = sRound;
            back.type = Image.Type.Sliced;
            // A multiplier of 3 changes how large the sliced corners of the rounded sprite draw.
            back.pixelsPerUnitMultiplier = 3f;

            BuildSide();
            Box(panel, Line, new Vector2(0f, 1f), new Vector2(756f, -84f), new Vector2(MainW, 1f));
            heading = Text(panel, "", 30f, Cream, TextAlignmentOptions.Left, new Vector2(0f, 1f), new Vector2(622f, -42f), new Vector2(720f, RowH));
            // Back to the list from the settings / listen views.
            backButton = Pill(panel, "‹ " + T("返回", "Back"), 256f, 22f, 92f, 40f, false, () => { SetTab(tab); }, 16f);
            input = MakeInput(panel, new Vector2(0f, 1f), new Vector2(546f, -42f), new Vector2(580f, 52f));
            // A pending question takes priority over searching; dropSelection is set after any
            // submit, on every tab.
            input.onSubmit.AddListener((string _) =>
            {
                if (asking != null) Answer();
                else if (tab == TabSearch) DoSearch();
                dropSelection = true;
            });
            input.onValueChanged.AddListener(OnInputChanged);

            headRight = Cell(panel, "HeadRight", SideW, 0f, 1024f, HeadH);

            chipRow = Cell(panel, "Chips", 824f, 22f, 432f, 40f);
            // Copying ChipIds[b] into id gives each click handler its own source; a handler
            // reading the loop variable would see b = 4 after the loop ends.
            for (int b = 0; b < 4; b++)
            {
                string id = ChipIds[b];
                // Chips sit 108 apart and are 100 wide, so x = 0, 108, 216, 324 with 8-pixel gaps,
                // the last ending at 424 inside the 432-wide row.
                chipBtn[b] = Pill(chipRow, b == 0 ? T("全部", "All") : Sources.Name(id, Chinese), b * 108f, 0f, 100f, 40f, false, () => { SetMusicSource(id); }, 16f);
            }

            // The main column's list - shared by which ever tab is showing
            listView = Node(panel, "List");
            listView.anchorMin = listView.anchorMax = new Vector2(0f, 1f);
            listView.pivot = new Vector2(0f, 1f);
            listView.anchoredPosition = new Vector2(256f, -98f);
            listView.sizeDelta = new Vector2(ListW, 580f);
            // A near-invisible image gives the viewport a surface that receives scroll and drag
            // events, even over gaps between rows.
            listView.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.001f);
            // Rows outside the 580-pixel viewport are clipped.
            listView.gameObject.AddComponent<RectMask2D>();

            // The content is pinned to the top and spans the full width with zero height; the
            // ScrollRect only scrolls once the content grows taller than the viewport.
            listContent = Node(listView, "Content");
            listContent.anchorMin = new Vector2(0f, 1f);
            listContent.anchorMax = new Vector2(1f, 1f);
            listContent.pivot = new Vector2(0.5f, 1f);
            listContent.anchoredPosition = Vector2.zero;
            listContent.sizeDelta = Vector2.zero;
            listScroll = listView.gameObject.AddComponent<ScrollRect>();
            listScroll.horizontal = false;
            listScroll.vertical = true;
            // Clamped stops the list at its ends with no overscroll bounce.
            listScroll.movementType = ScrollRect.MovementType.Clamped;
            // One wheel step moves the list by one row height.
            listScroll.scrollSensitivity = RowH;
            listScroll.viewport = listView;
            listScroll.content = listContent;

            status = Text(panel, "", 22f, Faded, TextAlignmentOptions.Center, new Vector2(0f, 1f), new Vector2(756f, -386f), new Vector2(928f, 60f));

            // The remaining parts are built before built is set, and the first tab and header are
            // applied only after that.
            BuildNow();
            BuildFooter();
            BuildLogin();
            BuildToast();
            built = true;
            SetTab(TabNow);
            RefreshHeader();
        }

        /// <summary>Search / path box: a tinted trough holding a masked text area with
        /// a placeholder and the typed text.</summary>
        private TMP_InputField MakeInput(Transform parent, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            // The wrap's image is the trough that also tints with the field's state, since it is
            // set as the target graphic below.
            RectTransform wrap = Node(parent, "Input");
            Place(wrap, anchor, pos, size);
            Image trough = wrap.gameObject.AddComponent<Image>();
            trough.color = A(Cream, 0.12f);

            RectTransform area = Node(wrap, "Text Area");
            Stretch(area);
            // Pads the text 16 pixels left and right and 4 top and bottom.
            area.offsetMin = new Vector2(16f, 4f);
            area.offsetMax = new Vector2(-16f, -4f);
            area.gameObject.AddComponent<RectMask2D>();

            // The placeholder and the typed text are created at the box size, then stretched to
            // fill the padded area.
            TextMeshProUGUI ph = Text(area, T("歌名 / 歌手…  回车搜索", "Song or artist…  Enter to search"), 24f, Faded, TextAlignmentOptions.Left, new Vector2(0.5f, 0.5f), Vector2.zero, size);
            Stretch(ph.rectTransform); ph.fontStyle = FontStyles.Italic;

            TextMeshProUGUI ty = Text(area, "", 24f, White, TextAlignmentOptions.Left, new Vector2(0.5f, 0.5f), Vector2.zero, size);
            Stretch(ty.rectTransform);
            ty.overflowMode = TextOverflowModes.Overflow;       // the area mask handles the overlap
            ty.raycastTarget = true;                            // so clicking inside the text focuses the field

            // The input field is added last, once its viewport, text and placeholder exist to be
            // wired in.
            TMP_InputField f = wrap.gameObject.AddComponent<TMP_InputField>();
            f.textViewport = area;
            f.textComponent = ty;
            f.placeholder = ph;
            f.fontAsset = font;
            f.pointSize = 24f;
            f.caretColor = Gold;
            f.customCaretColor = true;
            f.selectionColor = new Color(0.95f, 0.75f, 0f, 0.35f);
            // Single-line mode makes Enter submit the field rather than insert a newline.
            f.lineType = TMP_InputField.LineType.SingleLine;
            f.targetGraphic = trough;
            // No navigation, so arrow keys stay inside the text and do not move selection to other
            // controls.
            f.navigation = new Navigation { mode = Navigation.Mode.None };
            return f;
        }

        /// <summary>Editing a built-in style saves it as a copy of its own; said so, since what
        /// the click did is otherwise invisible.</summary>
        private void EditStyle(Action<StyleProfile> change)
        {
            // EditableStyle hands back the profile to change; forked is non-null only when it had
            // to copy a built-in style, and StyleChanged runs after the change has been applied.
            Plugin plugin = Plugin.Instance;
            StyleProfile p = plugin.EditableStyle(out string forked);
            change(p);
            plugin.StyleChanged();
            if (forked != null) Toast(T("内置风格不能改，已另存为「", "Built-in styles stay as they are: saved as \"") + forked + T("」", "\""));
        }

        internal void CopyShareCode()
        {
            // Puts the current style's share code on the system clipboard.
            GUIUtility.systemCopyBuffer = Plugin.Instance.CurrentStyle().ToCode();
            Toast(T("分享码已复制", "Share code copied"));
        }

        /// <summary>Reads the clipboard as a style share code. Returns the imported style, or
        /// null if the clipboard holds no code this build can read.</summary>
        internal StyleProfile PasteStyle()
        {
            // On failure nothing is added or selected, and null is returned.
            if (!StyleCode.TryParse(GUIUtility.systemCopyBuffer, out StyleProfile p, out string label,
                                    out var unknownFields, out var unreadable, out int version))
            {
                Toast(T("剪贴板里没有风格分享码（要有 IMStyle: 开头的那一段）",
                             "No style share code on the clipboard"));
                return null;
            }
            // A readable code is stored as a new style and becomes the current one.
            Plugin.Instance.Styles.Add(p);
            Plugin.Instance.SelectStyle(p.Name);
            string extra = "";
            // The note is added when fields were unknown or the code is newer than version 2; both
            // notes can appear in one toast.
            if (unknownFields.Count > 0 || version > 2)
                extra += T("；来自更新的版本，有 ", "; from a newer version: ") + unknownFields.Count
                    + T(" 项你的版本还不认识，已跳过（更新 mod 后再导入就完整了）", " settings skipped (update the mod for all of it)");
            if (unreadable.Count > 0)
                extra += T("；有 ", "; ") + unreadable.Count + T(" 项的取值读不懂，用了默认值", " values unreadable, defaults used");
            Toast(T("已导入：", "Imported: ") + p.Name + extra);
            return p;
        }

        /// <summary>
        /// Selects the neighbouring style with wrap-around: with 5 styles, index 4 plus 1 gives 0
        /// and index 0 minus 1 gives (-1 % 5 + 5) % 5 = 4. A current id not in the list gives i =
        /// -1, so forward lands on 0 and back on 3.
        /// </summary>
        private void StepStyle(int dir)
        {
            List<string> ids = Plugin.Instance.StyleIds();
            int i = ids.IndexOf(Plugin.Instance.CurrentStyleId());
            Plugin.Instance.SelectStyle(ids[((i + dir) % ids.Count + ids.Count) % ids.Count]);
        }

        /// <summary>The settings page's style rows: the style picker and its actions, then one
        /// row per field the current style shows.</summary>
        private void AddStyleRows()
        {
            Plugin plugin = Plugin.Instance;
            string id = plugin.CurrentStyleId();
            // A non-null preset means the current style is built-in; Rename and Delete are offered
            // only when it is null.
            StylePreset preset = StylePresets.Find(id);
            StyleProfile cur = plugin.CurrentStyle();

            AddHeader(T("歌词风格", "Lyric style"));
            // The hint is fixed when the rows are built, while State is called again on each draw
            // and so always names the current style.
            settings.Add(new Setting { Name = T("当前风格", "Style"), Hint = preset != null ? T(preset.HintZh, preset.HintEn) + T("（左键下一个，右键上一个）", " (click: next, right-click: back)") : T("你自己的风格，改动立即保存（左键下一个，右键上一个）", "Your own style; changes are kept at once (click: next, right-click: back)"),
                State = () => Yel(Plugin.StyleName(Plugin.Instance.CurrentStyleId())), Click = () => StepStyle(1), Right = () => StepStyle(-1) });
            settings.Add(new Setting { Name = T("另存为我的风格", "Save as my style"), Hint = T("复制一份当前风格并切过去，之后随意改", "Copy this style and switch to the copy"),
                State = () => Yel(T("复制", "copy")), Click = () => {
                    StyleProfile c = plugin.CopyStyle(Plugin.StyleName(Plugin.Instance.CurrentStyleId()));
                    Toast(T("已另存为「", "Saved as \"") + c.Name + T("」", "\""));
                } });
            if (preset == null)
                settings.Add(new Setting { Name = T("改名", "Rename"), Hint = T("输入新名字，回车确认，Esc 取消", "Type a new name, Enter to keep it, Esc to cancel"),
                    State = () => Yel(T("改名", "rename")),
                    Click = () => Ask(T("这个风格的新名字", "A new name for this style"), cur.Name, (string text) => {
                        // Names that clean down to nothing at a 24-character limit are ignored,
                        // leaving the style unchanged.
                        if (StyleCode.CleanText(text, 24).Length == 0) return;
                        plugin.Styles.Rename(cur, text);
                        // Selects the style again under the name it now has.
                        plugin.SelectStyle(cur.Name);
                    }) });
            settings.Add(new Setting { Name = T("复制分享码", "Copy share code"), Hint = T("一行文字，发给别人；对方点「粘贴导入」就得到同样的风格", "One line of text: whoever pastes it gets the same style"),
                State = () => Yel(T("复制", "copy")), Click = CopyShareCode });
            settings.Add(new Setting { Name = T("粘贴导入", "Paste a style"), Hint = T("读剪贴板里的分享码（连同聊天内容一起复制也行），存成你的风格并切过去", "Reads a share code from the clipboard (chat text around it is fine) and switches to it"),
                State = () => Yel(T("粘贴", "paste")), Click = () => PasteStyle() });
            if (preset == null)
                settings.Add(new Setting { Name = T("删除这个风格", "Delete this style"), Hint = T("点两次确认，删后回到默认风格", "Click twice; the default style is used after"),
                    State = () => deleteArmed == id && Time.unscaledTime < deleteArmedUntil ? "<color=#FF7A5C>" + T("再点一次删除", "click again") + "</color>" : Yel(T("删除", "delete")),
                    Click = () => {
                        if (deleteArmed != id || Time.unscaledTime >= deleteArmedUntil) { deleteArmed = id; deleteArmedUntil = Time.unscaledTime + 4f; return; }
                        deleteArmed = null;
                        Plugin.Instance.Styles.Remove(cur);
                        // After removal the default style becomes current.
                        Plugin.Instance.SelectStyle("@default");
                        Toast(T("已删除：", "Deleted: ") + cur.Name);
                    } });
            // A header is added whenever a shown field's group differs from the previous shown
            // field's, so a group gets one header only if its fields are consecutive in
            // StyleFields.All.
            string lastGroup = null;
            foreach (StyleField f in StyleFields.All)
            {
                if (!f.Shown(cur)) continue;
                string g = Chinese ? f.GroupZh : f.GroupEn;
                if (g != lastGroup) { lastGroup = g; AddHeader(T("风格 · ", "Style · ") + g); }
                // The shown value reads the current style on every draw; the handlers below use
                // cur, the style captured when the rows were built.
                Setting row = new Setting { Name = Chinese ? f.NameZh : f.NameEn, Hint = Chinese ? f.HintZh : f.HintEn,
                    State = () => Yel(f.Show(Plugin.Instance.CurrentStyle(), Chinese)) };
                // Hex fields ask for a colour, file fields cycle through font files, and every
                // other field is nudged one step per click, forward on left and back on right.
                if (f.Hex)
                {
                    // Text that does not clean to six hex digits shows a toast and leaves the
                    // style unchanged.
                    row.Click = () => Ask(Chinese ? f.NameZh + "：六位色号" : f.NameEn + ": six hex digits", (string)f.Get(cur),
                        (string text) => { string hex = StyleCode.CleanHex(text); if (hex == null) { Toast(T("色号要六位十六进制，例如 FFD27A", "Six hex digits, e.g. FFD27A")); return; }
                            EditStyle((StyleProfile p) => f.Set(p, hex)); });
                }
                else if (f.File)
                {
                    // With the font list empty it only reports the fonts folder. A current file
                    // not in the list jumps to the first file going forward or the last going
                    // back; otherwise it wraps, so with 3 files index 2 plus 1 gives 0.
                    Action<int> pick = delegate (int dir) {
                        List<string> files = Plugin.OwnFontFiles();
                        if (files.Count == 0) { Toast(T("fonts 文件夹里还没有字体：", "No fonts in ") + Plugin.FontsDir); return; }
                        int i = files.IndexOf((string)f.Get(cur));
                        string next = files[i < 0 ? (dir > 0 ? 0 : files.Count - 1) : ((i + dir) % files.Count + files.Count) % files.Count];
                        EditStyle((StyleProfile p) => f.Set(p, next));
                    };
                    row.Click = () => pick(1);
                    row.Right = () => pick(-1);
                }
                else
                {
                    row.Click = () => EditStyle((StyleProfile p) => f.Nudge(p, +1));
                    row.Right = () => EditStyle((StyleProfile p) => f.Nudge(p, -1));
                }
                settings.Add(row);
            }
        }

        /// <summary>Asks one question right in the box: while a question is up the box is the
        /// answer box, Enter says yes.</summary>
        private void Ask(string prompt, string initial, Action<string> done)
        {
            // The search text and placeholder are saved only when no question is already up, so a
            // question asked over another still restores the state from before the first one.
            if (asking == null)
            {
                searchWas = input.text;
                placeholderWas = input.placeholder is TMP_Text t ? t.text : "";
            }
            asking = done;
            if (input.placeholder is TMP_Text p) p.text = prompt;
            input.text = initial ?? "";
            // Shows the box, hides the heading and the look bar, and focuses the box for typing.
            input.gameObject.SetActive(true);
            heading.gameObject.SetActive(false);
            if (lookBar != null) lookBar.gameObject.SetActive(false);
            input.ActivateInputField();
        }

        /// <summary>Leaves the question, putting the search box back as it was.</summary>
        private void EndAsk()
        {
            // Does nothing when no question is pending.
            if (asking == null) return;
            asking = null;
            input.text = searchWas;
            if (input.placeholder is TMP_Text p) p.text = placeholderWas;
            if (input.isFocused) input.DeactivateInputField();
            // Visibility goes back to the tab's layout: the box only on the search tab while not
            // listening, the heading on any other view except settings, and the look bar only on
            // settings.
            input.gameObject.SetActive(tab == TabSearch && !Listening);
            heading.gameObject.SetActive((tab != TabSearch || Listening) && tab != TabSettings);
            if (lookBar != null) lookBar.gameObject.SetActive(tab == TabSettings);
        }

        /// <summary>Takes the answer, then redraws the page that asked.</summary>
        private void Answer()
        {
            // The delegate and the typed text are read first because EndAsk clears asking and puts
            // the old search text back; done runs after EndAsk, so a new Ask made inside it is not
            // cleared.
            Action<string> done = asking;
            string text = input.text;
            EndAsk();
            done(text);
            // Redraws settings, or the listen view when it is showing, so the answer shows at
            // once.
            if (tab == TabSettings) ShowSettings(true);
            else if (Listening && listenShown) ShowListen(true);
        }

        /// <summary>
        /// Formats milliseconds as signed seconds: 500 gives "+0.5", -300 gives "-0.3", 1234 gives
        /// "+1.23", and 0 gives "+0.0".
        /// </summary>
        private static string Secs(long ms) => (ms >= 0 ? "+" : "") + (ms / 1000f).ToString("0.0#") + T(" 秒", " s");

        /// <summary>Reads what is typed into the box as seconds - "+0.5", "-0.3", "1.5"; also the
        /// Chinese full-width forms "＋0.5" "－0.3" and "。". Returns false rather than guessing.</summary>
        internal static bool ParseSecs(string text, out long ms)
        {
            ms = 0;
            // Full-width signs, the em dash, the ideographic full stop and both kinds of comma are
            // turned into ASCII, and the seconds unit is dropped, so "＋0。5秒" becomes "+0.5" and
            // "1,5" becomes "1.5".
            string t = (text ?? "").Trim().Replace("＋", "+").Replace("－", "-").Replace("—", "-")
                .Replace("。", ".").Replace("，", ".").Replace(",", ".")
                .Replace("秒", "").Replace("s", "").Replace("S", "").Trim();
            // Invariant culture makes "." the decimal mark whatever the system locale.
            if (!float.TryParse(t, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float s)) return false;
            if (float.IsNaN(s)) return false;
            // "-7" clamps to -5000 ms and "0.3333" rounds to 333 ms.
            ms = (long)Mathf.Round(Mathf.Clamp(s, -5f, 5f) * 1000f);   // beyond a few seconds it is no offset, it is a mistake
            return true;
        }

        private void AskAllOffset()
        {
            // The current global offset is stored in seconds and shown in invariant form, so it
            // reads back through ParseSecs unchanged.
            Ask(T("所有播放器的歌词提前多少秒（负数=延后，例如 0.5 或 -0.3），回车确定", "Seconds earlier for every app (negative = later, e.g. 0.5 or -0.3), Enter to set"),
                Plugin.FollowOffset.Value.ToString("0.0#", CultureInfo.InvariantCulture),
                (string text) => { if (!ParseSecs(text, out long ms)) { Toast(T("没看懂，填一个秒数，例如 0.5 或 -0.3", "Type seconds, e.g. 0.5 or -0.3")); return; }
                    Plugin.FollowOffset.Value = ms / 1000f; Toast(T("所有播放器：歌词", "All apps: lyrics ") + Secs(ms)); });
        }

        private void AskAppOffset(string app)
        {
            // Per-app offsets are kept in milliseconds and shown here as seconds.
            long cur = Plugin.AppOffsetOf(app);
            Ask(app + T(" 的歌词提前多少秒（负数=延后，默认 ", ": seconds earlier (negative = later, default ") + Secs(Plugin.DefaultAppOffset(app)) + T("），回车确定", "), Enter to set"),
                (cur / 1000f).ToString("0.0#", CultureInfo.InvariantCulture),
                (string text) => { if (!ParseSecs(text, out long ms)) { Toast(T("没看懂，填一个秒数，例如 1 或 -0.3", "Type seconds, e.g. 1 or -0.3")); return; }
                    Plugin.SetAppOffset(app, ms); Toast(app + T("：歌词", ": lyrics ") + Secs(ms)); });
        }

        /// <summary>The transport footer: cover, track text, playback buttons, seek bar and volume.</summary>
        private void BuildFooter()
        {
            // The footer sits under the main column, beside the side rail.
            RectTransform footer = Cell(panel, "Footer", SideW, 688f, MainW, FootH);
            footer.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.22f);
            Box(footer, Line, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(MainW, 1f));
            // Album art tile; faint until a cover arrives.
            RectTransform cover = Cell(footer, "Cover", 26f, 18f, 76f, 76f);
            npCover = cover.gameObject.AddComponent<RawImage>();
            npCover.color = new Color(1f, 1f, 1f, 0.12f);
            npCover.raycastTarget = false;
            npTitle = Label(footer, "", 118f, 18f, 280f, 22f, White, TextAlignmentOptions.Left);
            npArtist = Label(footer, "", 118f, 48f, 280f, 14f, Faded, TextAlignmentOptions.Left);
            npMsg = Label(footer, "", 118f, 70f, 280f, 13f, Gold, TextAlignmentOptions.Left);

            ImmersiveMusic.UnityLayer.MusicPlayer mp = Plugin.Instance.Player;
            // Controls are laid out around cx = 640: the 54-wide play button at 613 is centred on
            // it, with repeat, prev and next at 516, 566 and 672.
            float cx = 640f;
            repeatBtn = IconBtn(footer, "repeat", cx - 124f, 12f, 42f, Cream, ModeMenu, null, 0.5f);
            prevBtn = IconBtn(footer, "prev", cx - 74f, 12f, 42f, Cream, () => mp.Previous(), null, 0.5f);
            playBtn = IconBtn(footer, "play", cx - 27f, 6f, 54f, Hex("2A261F"), PlayOrStart, Hex("F4E9D0"), 0.42f);
            nextBtn = IconBtn(footer, "next", cx + 32f, 12f, 42f, Cream, () => mp.Next(false), null, 0.5f);

            npTime = Label(footer, "0:00", cx - 290f, 70f, 54f, 13f, Faded, TextAlignmentOptions.Right);
            seekBar = Bar(footer, new Vector2(0f, 1f), new Vector2(cx, -82f), new Vector2(460f, 24f), 4f, out npFill, out npKnob);
            // Seeks only when the drag ends: 0.25 on a 200000 ms track seeks to 50000 ms; with no
            // known duration the release is ignored.
            seekBar.Released = (float v) => { if (mp.DurationMs > 0) mp.Seek((long)(v * mp.DurationMs)); };
            npDur = Label(footer, "0:00", cx + 236f, 70f, 54f, 13f, Faded, TextAlignmentOptions.Left);
            // The speaker button mutes any nonzero volume and restores 0.7 from mute.
            volBtn = IconBtn(footer, "vol", 826f, 34f, 40f, Cream, () => SetVolume(Plugin.Volume.Value > 0f ? 0f : 0.7f), null, 0.5f);
            volBar = Bar(footer, new Vector2(0f, 1f), new Vector2(928f, -54f), new Vector2(110f, 24f), 4f, out volFill, out volKnob);
            // Changed fires during the drag; SetVolume rounds each value before storing it.
            volBar.Changed = (float v) => SetVolume(v);
            volLabel = Label(footer, "", 988f, 42f, 50f, 13f, Faded, TextAlignmentOptions.Left);
        }

        /// <summary>The play mode: four states, one button, one pop-up.</summary>
        private void ModeMenu()
        {
            // The row index is cast to RepeatMode, so labels and ModeIcons follow that enum's
            // values 0 to 3 in order.
            string[] label = { T("列表循环", "Repeat all"), T("单曲循环", "Repeat one"), T("随机播放", "Shuffle"), T("顺序播放", "In order") };
            ShowPop(748f, 682f, 220f, true, (RectTransform r) =>
            {
                // PopItem returns the y for the next row; 6 pixels of padding above and below make
                // the returned total the pop-up's height.
                float y = 6;
                for (int i = 0; i < 4; i++)
                {
                    // A copy of i per row so each handler sets its own mode.
                    int slot = i;
                    y = PopItem(r, y, ModeIcons[i], label[i], (int)Plugin.Repeat.Value == i ? "✓" : "",
                        (int)Plugin.Repeat.Value == i, () => { Plugin.Repeat.Value = (RepeatMode)slot; Toast(label[slot]); }, 0f);
                }
                return y + 6;
            });
        }

        /// <summary>
        /// Playing or paused toggles pause; otherwise a non-empty queue restarts at its index, a
        /// negative index becoming 0; otherwise the tracks on screen start from the first, and with
        /// none nothing happens.
        /// </summary>
        private void PlayOrStart()
        {
            MusicPlayer p = Plugin.Instance.Player;
            if (p.State == PlayState.Playing || p.State == PlayState.Paused) { p.TogglePause(); return; }
            if (p.Queue.Count > 0) { p.PlayIndex(Mathf.Max(0, p.Index)); return; }
            // Hands the player a copy, so the queue does not share the list object the view holds.
            if (shown.Count > 0) p.PlayList(new List<Track>(shown), 0);
        }

        private static void SetVolume(float v)
        {
            // For example, 0.437 gives 8.74, rounds to 9 and stores 0.45.
            v = Mathf.Round(Mathf.Clamp01(v) * 20f) / 20f;          // 5% steps, so dragging does not rewrite the saved value on every frame
            // Writes only when the rounded value actually differs from the saved one.
            if (!Mathf.Approximately(v, Plugin.Volume.Value)) Plugin.Volume.Value = v;
        }
    }
}
