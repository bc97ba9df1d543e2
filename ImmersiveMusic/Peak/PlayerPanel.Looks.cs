/*
 * Builds the look pages that sit under the settings tab: a three-pill bar that switches between
 * plain settings, the lyric style editor and the corner-card editor, plus the body of whichever
 * page is chosen. ShowLook destroys and rebuilds lookRoot on every call, and most handlers end
 * with ShowSettings(true) to request a fresh build from the current values. Slider drags instead
 * set lookDirty, and UpdateLook waits for the mouse button to be released before rebuilding, so
 * the slider being dragged is not destroyed mid-drag. The lyric page edits the current
 * StyleProfile through EditStyle or EditStyleQuiet, while the card page writes Plugin config
 * entries directly. StageCamera and StageTarget create the disabled camera and the render target
 * used for off-screen preview rendering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ImmersiveMusic.Core;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveMusic.Peak;

internal partial class PlayerPanel : MonoBehaviour
{
    /// <summary>
    /// Builds a slider in a 24-high cell from a 5-pixel track centred vertically, a fill strip of
    /// the same height, and a handle area inset 8 px on each side so the 18-px handle stays inside
    /// the cell at both ends.
    /// </summary>
    private UnityEngine.UI.Slider Bar(Transform parent, float x, float y, float w, float min, float max, float value, Action<float> changed)
    {
        var slot = Cell(parent, "Slider", x, y, w, 24);
        var trackImg = Img(slot, "Track", sRound, SliderTrack);
        trackImg.pixelsPerUnitMultiplier = 12;
        var track = trackImg.rectTransform;
        track.anchorMin = new Vector2(0, .5f); track.anchorMax = new Vector2(1, .5f);
        track.sizeDelta = new Vector2(0, 5); track.anchoredPosition = Vector2.zero;
        var area = Node(slot, "FillArea");
        area.anchorMin = new Vector2(0, .5f); area.anchorMax = new Vector2(1, .5f);
        area.sizeDelta = new Vector2(0, 5);
        area.anchoredPosition = Vector2.zero;
        var fillImg = Img(area, "Fill", sRound, Gold);
        fillImg.pixelsPerUnitMultiplier = 12;
        fillImg.rectTransform.anchorMin = Vector2.zero;
        // Anchoring the fill at x 0 to 0 with zero size starts it at zero width; the Slider moves
        // anchorMax.x to the normalized value.
        fillImg.rectTransform.anchorMax = new Vector2(0, 1);
        fillImg.rectTransform.sizeDelta = Vector2.zero;
        var handleArea = Node(slot, "HandleArea");
        handleArea.anchorMin = Vector2.zero; handleArea.anchorMax = Vector2.one;
        handleArea.offsetMin = new Vector2(8, 0); handleArea.offsetMax = new Vector2(-8, 0);
        var handle = Img(handleArea, "Handle", sCircle, new Color(1f, .93f, .70f));
        handle.rectTransform.sizeDelta = new Vector2(18, 18);
        handle.raycastTarget = true;
        var slider = slot.gameObject.AddComponent<UnityEngine.UI.Slider>();
        slider.fillRect = fillImg.rectTransform;
        slider.handleRect = handle.rectTransform;
        slider.targetGraphic = handle;
        slider.direction = UnityEngine.UI.Slider.Direction.LeftToRight;
        // With navigation off, keyboard or gamepad input cannot move focus onto the slider and
        // nudge its value.
        slider.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
        slider.minValue = min; slider.maxValue = max;
        // The starting value is applied silently, so building the slider never fires the changed
        // callback.
        slider.SetValueWithoutNotify(value);
        // A nearly invisible image makes the whole 24-px cell a raycast target, so a click
        // anywhere in the row reaches the slider and not only the thin track.
        slot.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, .001f);
        slider.onValueChanged.AddListener(v => changed(v));
        return slider;
    }

    /// <summary>
    /// Created once and reused. Pill 0 is the back button to plain settings and is never drawn as
    /// selected.
    /// </summary>
    private void EnsureLookBar()
    {
        if (lookBar != null) return;
        lookBar = Cell(panel, "LookBar", 256f, 22f, 520f, 44f);
        lookModeBtn[0] = Pill(lookBar, "‹ " + T("设置", "Settings"), 0, 0, 100f, 40f, false, () => SetLookMode(0));
        lookModeBtn[1] = Pill(lookBar, T("歌词外观", "Lyric look"), 116f, 0, 140f, 40f, lookMode == 1, () => SetLookMode(1));
        lookModeBtn[2] = Pill(lookBar, T("左上角卡片", "Corner card"), 260f, 0, 140f, 40f, lookMode == 2, () => SetLookMode(2));
    }

    /// <summary>
    /// Only pills 1 and 2 are recoloured, because index 0 is the back pill. The method then either
    /// switches to the settings tab or, if that tab is already open, calls ShowSettings(false).
    /// </summary>
    internal void SetLookMode(int m)
    {
        lookMode = m;
        for (var i = 1; i < 3; i++)
        {
            if (lookModeBtn[i] == null) continue;
            lookModeBtn[i].targetGraphic.color = i == m ? ChipOn : Chip;
            var t = lookModeBtn[i].GetComponentInChildren<TextMeshProUGUI>();
            if (t != null) t.color = i == m ? Gold : Cream;
        }
        if (tab != TabSettings) SetTab(TabSettings); else ShowSettings(false);
    }

    /// <summary>
    /// Returns true when a look page is drawn. The old lookRoot is destroyed on every call, so each
    /// call rebuilds the page from scratch. In mode 0 the list and footer come back and the bar is
    /// hidden.
    /// </summary>
    private bool ShowLook()
    {
        var on = lookMode != 0;
        if (lookRoot != null) Destroy(lookRoot.gameObject);
        lookRoot = null;
        var footer = panel.Find("Footer");
        if (footer != null) footer.gameObject.SetActive(!on);

        if (!on)
        {
            if (lookBar != null) lookBar.gameObject.SetActive(false);
            listView.gameObject.SetActive(true);
            return false;
        }
        EnsureLookBar();
        lookBar.gameObject.SetActive(true);
        heading.gameObject.SetActive(false);
        input.gameObject.SetActive(false);
        listView.gameObject.SetActive(false);
        // The lyric page starts lower than the card page. With lyric look, topY is 300, so the
        // body is H − 316 high.
        var topY = lookMode == 1 ? 300f : 100f;
        lookRoot = Cell(panel, "Look", 256f, topY, ListW, H - topY - 16f);
        if (lookMode == 1) BuildLyricLook(); else BuildCardLook();
        lookDirty = false;
        return true;
    }

    /// <summary>
    /// Unlike ShowLook, this checks panel and listView for null before touching them.
    /// </summary>
    private void HideLook()
    {
        if (lookBar != null) lookBar.gameObject.SetActive(false);
        if (lookRoot != null) { Destroy(lookRoot.gameObject); lookRoot = null; }
        if (listView != null) listView.gameObject.SetActive(true);
        var footer = panel != null ? panel.Find("Footer") : null;
        if (footer != null) footer.gameObject.SetActive(true);
    }

    /// <summary>
    /// Lays out the style chip strip on the left, group tabs and field controls on the right, and a
    /// 48-high action bar along the bottom.
    /// </summary>
    private void BuildLyricLook()
    {
        var pl = Plugin.Instance;
        var w = ListW;
        var bodyH = lookRoot.sizeDelta.y;
        var ids = pl.StyleIds();
        var cur = pl.CurrentStyleId();

        // The previous chips were destroyed along with lookRoot. The map is refilled below with
        // the new thumbnail images, keyed by style id.
        chipThumb.Clear();
        var stripW = 278;
        // Height bodyH − 58 leaves room for the 48-px action bar plus a 10-px gap.
        var strip = Cell(lookRoot, "Styles", 0, 0, stripW, bodyH - 48f - 10);
        // The transparent image lets wheel and drag input land on the strip. RectMask2D clips
        // chips that are scrolled outside it.
        strip.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, .001f);
        strip.gameObject.AddComponent<RectMask2D>();
        var content = Cell(strip, "Content", 0, 0, stripW, 10);
        var scroll = strip.gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 40f;
        scroll.viewport = strip;
        scroll.content = content;
        var y = 0f;
        var selectedAt = 0f;
        foreach (var sid in ids)
        {
            var id = sid;
            // Ids that start with "@" get no "mine" tag; @default is one of these.
            var mine = !sid.StartsWith("@");
            if (sid == cur) selectedAt = y;
            var chip = Pill(content, Plugin.StyleName(sid) + (mine ? "\n<size=70%><color=#9E9A88>" + T("我的", "mine") + "</color></size>" : ""),
                0, y, stripW - 14, 58f, sid == cur, () => { pl.SelectStyle(id); ShowSettings(true); });
            var lbl = chip.GetComponentInChildren<TextMeshProUGUI>();
            lbl.alignment = TextAlignmentOptions.MidlineLeft; lbl.textWrappingMode = TextWrappingModes.Normal;
            var lblRT = lbl.rectTransform;
            lblRT.anchorMin = Vector2.zero; lblRT.anchorMax = Vector2.one;
            // The 150-px left offset keeps the label clear of the thumbnail, which sits at x 5 and
            // is 136 wide.
            lblRT.offsetMin = new Vector2(150, 2); lblRT.offsetMax = new Vector2(-8, -2);

            var img = new GameObject("Thumb", typeof(RectTransform)).AddComponent<RawImage>();
            var tr = img.rectTransform;
            tr.SetParent(chip.transform, false);
            tr.anchorMin = tr.anchorMax = new Vector2(0f, .5f);
            tr.pivot = new Vector2(0f, .5f);
            tr.anchoredPosition = new Vector2(5f, 0);
            tr.sizeDelta = new Vector2(136f, 48f);
            img.raycastTarget = false;
            img.texture = thumbs.TryGetValue(sid, out var t) ? t : null;
            img.color = img.texture != null ? Color.white : StageSky; // the stage before its own frame lands
            chipThumb[sid] = img;
            y += ThumbH;
        }
        content.sizeDelta = new Vector2(stripW, y);
        // Scrolls so the selected chip sits one ThumbH below the top, clamped to the scrollable
        // range. For the fifth chip the offset is 3·ThumbH. When the list is shorter than the
        // strip, the upper clamp is 0 and the strip stays at the top.
        content.anchoredPosition = new Vector2(0, Mathf.Clamp(selectedAt - ThumbH, 0f, Mathf.Max(0f, y - strip.sizeDelta.y)));

        var sideX = 292f;
        var sideW = w - sideX;
        var prof = pl.CurrentStyle();
        var groups = new List<string>();
        // Groups are collected in first-seen order from StyleFields.All, using the names for the
        // current language.
        foreach (var f in StyleFields.All) { var g = Chinese ? f.GroupZh : f.GroupEn; if (!groups.Contains(g)) groups.Add(g); }
        // lookGroup survives rebuilds, but it falls back to the first group when its name is no
        // longer present, as happens after a language change.
        if (lookGroup == null || !groups.Contains(lookGroup)) lookGroup = groups[0];
        // Tabs are capped at 104 wide. With sideW 500 and four groups, (500 − 18) / 4 = 120.5,
        // which is capped to 104.
        var segW = Mathf.Min(104f, (sideW - (groups.Count - 1) * 6) / groups.Count);
        for (var i = 0; i < groups.Count; i++)
        {
            var g = groups[i];
            Pill(lookRoot, g, sideX + i * (segW + 6), 0, segW, 36f, g == lookGroup, () => { lookGroup = g; ShowSettings(true); });
        }

        var firstY = RowH;
        var halfW = (sideW - 28) / 2;
        var shown = 0;
        foreach (var f in StyleFields.All)
        {
            if ((Chinese ? f.GroupZh : f.GroupEn) != lookGroup || !f.Shown(prof)) continue;
            shown++;
        }
        // Fields fill two columns, so (shown + 1) / 2 is the number of rows. For example, 300 px
        // of room and 7 fields give 4 rows at 75 each, clamped to 70. Max(1, …) keeps the divisor
        // at least 1 when no field is shown.
        RowStep = Mathf.Clamp((bodyH - 48f - 14 - firstY) / Mathf.Max(1, (shown + 1) / 2), 54f, 70f);
        var k = 0;
        foreach (var f in StyleFields.All)
        {
            if ((Chinese ? f.GroupZh : f.GroupEn) != lookGroup || !f.Shown(prof)) continue;
            // k % 2 chooses the column and k / 2 the row.
            FieldControl(f, prof, sideX + (k % 2) * (halfW + 28), firstY + (k / 2) * RowStep, halfW);
            k++;
        }

        var barY = bodyH - 48f + 6;
        Rounded(lookRoot, "Bar", 0, barY - 6, w, 48f, Plate, 10f);
        Label(lookRoot, T("改动立即在游戏里生效 · Ctrl+V 导入分享码", "Changes apply at once · Ctrl+V imports a code"), 14f, barY + 4f, 360, 13f, Faded, TextAlignmentOptions.MidlineLeft);
        var x = w - 8f;
        // Places buttons from the right edge leftward, each 26 + 15 px per character wide with a
        // 6-px gap. The first call lands rightmost; "Delete" is 116 wide.
        Action<string, bool, UnityEngine.Events.UnityAction> right = (name, primary, a) =>
        {
            var bw = 26f + name.Length * 15f; x -= bw + 6;
            Pill(lookRoot, name, x, barY, bw, 36f, primary, a, 15f);
        };
        // Deletion takes two clicks. The first arms it for 4 seconds of unscaled time and rebuilds
        // so the label reads "Click again". A second click inside that window removes the style
        // and selects @default. Built-in styles get neither Delete nor Rename.
        if (!pl.IsBuiltIn) right(deleteArmed == cur && Time.unscaledTime < deleteArmedUntil ? T("再点一次删除", "Click again") : T("删除", "Delete"), false, () =>
        {
            if (deleteArmed != cur || Time.unscaledTime >= deleteArmedUntil) { deleteArmed = cur; deleteArmedUntil = Time.unscaledTime + 4f; ShowSettings(true); return; }
            deleteArmed = null; pl.Styles.Remove(prof); pl.SelectStyle("@default");
            Toast(T("已删除：", "Deleted: ") + prof.Name); ShowSettings(true);
        });
        if (!pl.IsBuiltIn) right(T("改名", "Rename"), false, () =>
            Ask(T("这个风格的新名字", "A new name for this style"), prof.Name, text =>
            {
                // A name that cleans to empty text, with the cleaner given 24 as its length
                // argument, is ignored. The style is then selected again by prof.Name so the
                // selection follows the rename.
                if (StyleCode.CleanText(text, 24).Length == 0) return;
                pl.Styles.Rename(prof, text); pl.SelectStyle(prof.Name);
            }));
        right(T("导入分享码", "Import code"), false, () => { PasteStyle(); ShowSettings(true); });
        right(T("复制分享码", "Copy code"), false, CopyShareCode);
        right(T("另存为我的", "Save as mine"), true, () =>
        {
            // Copies the current style under its display name. This is the last button placed, so
            // it sits leftmost and is the only primary one.
            var saved = pl.CopyStyle(Plugin.StyleName(pl.CurrentStyleId()));
            Toast(T("已另存为「", "Saved as \"") + saved.Name + T("」", "\""));
            ShowSettings(true);
        });
    }

    // One field as the Look's settings row lays it — a name, its value, and the action that fits.
    private void FieldControl(StyleField f, StyleProfile p, float x, float y, float w)
    {
        // Each cell is 8 px shorter than the row step, which leaves a gap between rows.
        var cell = Cell(lookRoot, f.Key, x, y, w, RowStep - 8f);
        Label(cell, Chinese ? f.NameZh : f.NameEn, 0, 0, w * .62f, 17f, Cream);
        var val = Label(cell, f.Show(p, Chinese), w * .40f, 0, w * .60f, 16f, Gold, TextAlignmentOptions.MidlineRight);
        var trackY = 30f;
        if (f.IsNumber)
        {
            var step = f.Step;
            Bar(cell, 0, trackY, w, f.Min, f.Max, Convert.ToSingle(f.Get(p)), v =>
            {
                // Snaps the raw slider value to the field's step. With step .05, v = .437 gives
                // 8.74, which rounds to 9 and yields .45. Int fields are rounded again before Set.
                // The quiet edit plus an in-place label update avoid rebuilding while the user
                // drags.
                var snapped = Mathf.Round(v / step) * step;
                EditStyleQuiet(sp => f.Set(sp, f.Type == typeof(int) ? (object)Mathf.RoundToInt(snapped) : snapped));
                val.text = f.Show(Plugin.Instance.CurrentStyle(), Chinese);
            });
        }
        else if (f.Type == typeof(bool))
        {
            var on = (bool)f.Get(p);
            // The pill already shows On or Off, so the value label is hidden. A click nudges the
            // value by 1 and rebuilds.
            Pill(cell, on ? T("开", "On") : T("关", "Off"), w - 76f, 0, 76f, 28f, on, () => { EditStyle(sp => f.Nudge(sp, 1)); ShowSettings(true); });
            val.gameObject.SetActive(false);
        }
        else if (f.Type.IsEnum)
        {
            var names = Chinese ? f.LabelsZh : f.LabelsEn;
            var cur = Convert.ToInt32(f.Get(p));
            // Enums with at most five labels get one pill per value. Index i is turned into the
            // enum with Enum.ToObject, so the labels must follow the underlying values 0 to n − 1.
            // Other enums, including those with no labels, get arrows that nudge by ±1.
            if (names != null && names.Length <= 5)
            {
                val.gameObject.SetActive(false);
                // For example, w = 220 with three names gives (220 − 12) / 3 ≈ 69.3 per pill.
                var pillW = (w - (names.Length - 1) * 6) / names.Length;
                for (var i = 0; i < names.Length; i++)
                {
                    var v = i;
                    Pill(cell, names[i], i * (pillW + 6), trackY, pillW, 30f, i == cur, () => { EditStyle(sp => f.Set(sp, System.Enum.ToObject(f.Type, v))); ShowSettings(true); });
                }
            }
            else
            {
            Pill(cell, "◀", 0, trackY, 40f, 30f, false, () => { EditStyle(sp => f.Nudge(sp, -1)); ShowSettings(true); });
            Label(cell, f.Show(p, Chinese), 48, trackY - 6, w - 96, 16f, Gold, TextAlignmentOptions.Center);
            Pill(cell, "▶", w - 40f, trackY, 40f, 30f, false, () => { EditStyle(sp => f.Nudge(sp, 1)); ShowSettings(true); });
            val.gameObject.SetActive(false);
            }
        }
        else if (f.Hex)
        {
            Pill(cell, "#" + f.Get(p) + T("  点击输入", "  click to type"), 0, trackY, w, 30f, false, () =>
                Ask(T("六位色号", "Six hex digits"), (string)f.Get(p), text =>
                {
                    var h = StyleCode.CleanHex(text);
                    // Input that CleanHex rejects only raises a toast, and the stored colour stays
                    // as it was.
                    if (h == null) { Toast(T("色号要六位十六进制，例如 FFD27A", "Six hex digits, e.g. FFD27A")); return; }
                    EditStyle(sp => f.Set(sp, h));
                }), 14f);
        }
        else if (f.File)
        {
            System.Action<int> pick = dir =>
            {
                var owned = Plugin.OwnFontFiles();
                if (owned.Count == 0) { Toast(T("fonts 文件夹里还没有字体：", "No fonts in ") + Plugin.FontsDir); return; }
                var at = owned.IndexOf((string)f.Get(Plugin.Instance.CurrentStyle()));
                // Cycles through the font files and wraps in both directions. With 3 files and at
                // = 0, dir −1 gives ((−1 % 3) + 3) % 3 = 2. A current font that is not in the list
                // jumps to the first file whichever arrow is pressed.
                var next = owned[at < 0 ? 0 : ((at + dir) % owned.Count + owned.Count) % owned.Count];
                EditStyle(sp => f.Set(sp, next));
                ShowSettings(true);
            };
            Pill(cell, "◀", 0, trackY, 40f, 30f, false, () => pick(-1), 16f);
            Label(cell, f.Show(p, Chinese), 48, trackY - 6, w - 96, 15f, Gold, TextAlignmentOptions.Center);
            Pill(cell, "▶", w - 40f, trackY, 40f, 30f, false, () => pick(1), 16f);
            val.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Built-in styles go through EditStyle. Any other style is changed in place and StyleChanged
    /// is called without a rebuild. Both paths set lookDirty so UpdateLook rebuilds once the mouse
    /// is released.
    /// </summary>
    private void EditStyleQuiet(System.Action<StyleProfile> change)
    {
        if (Plugin.Instance.IsBuiltIn) { EditStyle(change); lookDirty = true; return; }
        change(Plugin.Instance.CurrentStyle());
        Plugin.Instance.StyleChanged();
        lookDirty = true;
    }

    /// <summary>
    /// Every control on this page writes a Plugin config entry directly. Pill i is cast to
    /// CardLook, so the five names must follow the enum's values 0 to 4.
    /// </summary>
    private void BuildCardLook()
    {
        var w = ListW;
        var colW = (w - 40f) / 2f;
        var y = 0f;

        {
            string[] names = { T("CD 转盘", "CD"), T("黑胶唱机", "Record"), T("封面卡片", "Cover card"), T("胶囊", "Pill"), T("只有文字", "Text only") };
            var ckw = (w - 32) / 5;
            for (var i = 0; i < names.Length; i++)
            {
                var st = (CardLook)i;
                Pill(lookRoot, names[i], i * (ckw + 8), y, ckw, 44f, Plugin.CardStyle.Value == st,
                    () => {
                        Plugin.CardStyle.Value = st;
                        // Keeps the progress display compatible with the new style: CD trades Arm
                        // for Ring, Vinyl trades Ring for Arm, and any other style using either
                        // one falls back to Bar.
                        if (st == CardLook.Cd && Plugin.CardBar.Value == CardProgress.Arm)
                            Plugin.CardBar.Value = CardProgress.Ring;
                        if (st == CardLook.Vinyl && Plugin.CardBar.Value == CardProgress.Ring)
                            Plugin.CardBar.Value = CardProgress.Arm;
                        if (st != CardLook.Cd && st != CardLook.Vinyl && (Plugin.CardBar.Value == CardProgress.Ring || Plugin.CardBar.Value == CardProgress.Arm))
                            Plugin.CardBar.Value = CardProgress.Bar;
                        ShowSettings(true);
                    }, 20f);
            }
        }
        y += 60f;
        RowStep = 68f;
        var n = 0;
        // The closures read n and y when they are called, not when they are created, so advancing
        // y at the progress row shifts every later cell. With n = 3 a cell lands in column 1 at x
        // = colW + 40 and y + 68.
        var nextX = () => n % 2 * (colW + 40f);
        var nextY = () => y + n / 2 * RowStep;
        var circ = Plugin.CardStyle.Value == CardLook.Cd || Plugin.CardStyle.Value == CardLook.Vinyl;

        Action<string, ConfigEntry<float>, float, float, Func<float, string>> slider =
            (name, cfg, mn, mx, show) =>
            {
                var cell = Cell(lookRoot, name, nextX(), nextY(), colW, RowStep - 8f);
                Label(cell, name, 0, 0, colW * .6f, 17f, Cream);
                var val = Label(cell, show(cfg.Value), colW * .4f, 0, colW * .6f, 16f, Gold, TextAlignmentOptions.MidlineRight);
                Bar(cell, 0, 30f, colW, mn, mx, cfg.Value, v => { cfg.Value = v; val.text = show(v); });
                n++;
            };
        Action<string, ConfigEntry<bool>> switchRow =
            (name, cfg) =>
            {
                var cell = Cell(lookRoot, name, nextX(), nextY(), colW, RowStep - 8f);
                Label(cell, name, 0, 0, colW - 90, 17f, Cream);
                Pill(cell, cfg.Value ? T("开", "On") : T("关", "Off"), colW - 76f, 0, 76f, 28f, cfg.Value,
                    () => { cfg.Value = !cfg.Value; ShowSettings(true); });
                n++;
            };

        {
            string[] bars = { T("外圈环", "Ring"), T("下方横线", "Line"), T("唱臂", "Tonearm"), T("只显示时间", "Time only"), T("不显示", "None") };
            var ckw = (w - 24) / 5;
            // The progress row spans the full width and is not counted in n. y is advanced past it
            // afterwards.
            var prog = Cell(lookRoot, "progress", 0f, y, w, 60f);
            Label(prog, T("进度显示", "Progress"), 0, 0, 300f, 17f, Cream);
            for (var i = 0; i < bars.Length; i++)
            {
                var st = (CardProgress)i;
                Pill(prog, bars[i], i * (ckw + 6), 30f, ckw, 30f, Plugin.CardBar.Value == st,
                    () => { Plugin.CardBar.Value = st; ShowSettings(true); });
            }
        }
        y += RowStep;
        // The cover-share and spin sliders appear only for some styles, so the grid position of
        // every later cell depends on the chosen style.
        if (circ) slider(T("封面占比", "Cover share"), Plugin.CardCover, .2f, 1f, Pct);
        slider(T("大小", "Size"), Plugin.CardSize, .6f, 1.6f, Pct);
        slider(T("透明度", "Opacity"), Plugin.CardOpacity, .3f, 1f, Pct);
        if (circ || Plugin.CardStyle.Value == CardLook.Pill) slider(T("转速", "Spin"), Plugin.CardSpin, 0f, 3f, v => v <= .01f ? T("不转", "still") : v.ToString("0.0") + "×");
        slider(T("底板", "Backing"), Plugin.CardPlate, 0f, .9f, v => v <= .01f ? T("无", "none") : Pct(v));
        // The accent cell is built inline, and n is advanced by hand so it takes a grid slot like
        // the other rows.
        var ac = Cell(lookRoot, "accent", nextX(), nextY(), colW, RowStep - 8f);
        Label(ac, T("强调色", "Accent"), 0, 0, 300f, 17f, Cream);
        string[] accNames = { T("封面取色", "Cover"), T("白", "White"), T("金", "Gold") };
        var accw = (colW - 12f) / 3;
        for (var i = 0; i < accNames.Length; i++)
        {
            var st = (CardAccent)i;
            Pill(ac, accNames[i], i * (accw + 6), 30f, accw, 30f, Plugin.CardColour.Value == st,
                () => { Plugin.CardColour.Value = st; ShowSettings(true); });
        }
        n++;
        switchRow(T("显示卡片", "Show the card"), Plugin.NowPlayingCard);
        switchRow(T("显示歌手", "Artist"), Plugin.CardArtist);
        switchRow(T("显示时间", "Time"), Plugin.CardTime);
        switchRow(T("长歌名滚动", "Scroll long titles"), Plugin.CardScroll);
    }

    /// <summary>
    /// Thumbnail filming and the live preview run only while the preview is on and the lyric page
    /// is open. The in-game lyric director is hidden during preview. A pending rebuild waits until
    /// the left mouse button is up, so a slider is never destroyed while it is being dragged.
    /// </summary>
    private void UpdateLook(float dt)
    {
        var preview = LookPreview;
        var pl = Plugin.Instance;
        var lyricLook = preview && lookMode == 1;

        if (lyricLook) FilmThumbs(); else StopThumbs();

        if (pl.Director != null) pl.Director.Show = Plugin.ShowLyrics.Value && !preview;

        if (lookDirty && lookRoot != null && !Input.GetMouseButton(0)) ShowSettings(true);
        if (lyricLook) LivePreview(); else StopLive();
    }

    /// <summary>
    /// The camera is created disabled, so Unity never renders it on its own and it draws only when
    /// called. It persists across scene loads. A 20° field of view and a 0.5–8 clip range frame a
    /// small nearby stage, and the sky colour matches the placeholder tint of the thumbnails.
    /// </summary>
    private static Camera StageCamera(string name, Vector3 at)
    {
        var go = new GameObject(name);
        DontDestroyOnLoad(go);
        go.transform.SetPositionAndRotation(at, Quaternion.identity);
        var cam = go.AddComponent<Camera>();
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = StageSky;
        cam.fieldOfView = 20f;
        cam.nearClipPlane = 0.5f;
        cam.farClipPlane = 8f;
        cam.allowHDR = false;
        cam.useOcclusionCulling = false;
        cam.depth = -50f;
        cam.enabled = false;
        return cam;
    }

    // A render target, named so a Profiler frame says what each of them is.
    private static RenderTexture StageTarget(int w, int h, string name)
    {
        // The target has a 24-bit depth buffer and 4× MSAA. Create allocates it immediately, and
        // nothing here keeps a reference, so the caller holds the texture.
        var t = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default)
        {
            antiAliasing = 4,
        };
        t.name = name;
        t.Create();
        return t;
    }
}
