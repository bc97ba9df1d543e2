/*
 * Draws the music panel's "now playing" page and renders the lyric style previews through
 * offscreen cameras into render textures. Frame sizes a 3D LyricText to fill a camera's view, and
 * both preview paths use it. FilmThumbs and Film take at most one thumbnail per style, one per
 * frame, and temporarily apply a non-current style, with thumbRestore marking that the real
 * settings must be reapplied. LivePreview loops a demo lyric in the current style, and
 * StopThumbs/StopLive tear both paths down. ShowNow rebuilds the whole page from player state,
 * records a NowStamp of that state, and uses NowHeader, AppMenu and AppList for the player-app
 * picker.
 */
using System;
using System.Collections.Generic;
using ImmersiveMusic.Core;
using ImmersiveMusic.UnityLayer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveMusic.Peak;

internal partial class PlayerPanel : MonoBehaviour
{
    // ====================================================================
    //   外观
    // ====================================================================
    /// <summary>把 3D 文字铺进相机的取景器；fillW / fillH 是占视口宽高的比例，取两者中更紧的那个。</summary>
    private static void Frame(LyricText label, UnityEngine.Camera c, float fillW, float fillH)
    {
        // The text sits 4 units in front of the camera, so the visible height there is
        // 2·4·tan(fov/2). At fov 60 that is 8·0.577 ≈ 4.62.
        var viewH = 8f * Mathf.Tan(c.fieldOfView * 0.5f * Mathf.Deg2Rad);
        // The scale is the smaller of the width-fit and height-fit scales, so the text fits both
        // ways, and Max guards a zero-sized label. With viewH 4.62, a 352x128 target (aspect
        // 2.75), fill 0.86/0.8 and a 20x2 label: width gives 10.9/20 ≈ 0.55 and height gives 3.7/2
        // = 1.85, so the width binds at 0.55.
        var scale = Mathf.Min(viewH * c.aspect * fillW / Mathf.Max(0.0001f, label.LocalSize.x),
            viewH * fillH / Mathf.Max(0.0001f, label.LocalSize.y));
        var t = label.transform;
        // The label copies the camera's rotation and sits at the same distance of 4 used in viewH,
        // so it faces the lens square-on.
        t.SetPositionAndRotation(c.transform.position + c.transform.forward * 4f, c.transform.rotation);
        t.localScale = UnityEngine.Vector3.one * scale;
    }

    // ====================================================================
    //   样式缩略图
    // ====================================================================
    private static StyleProfile ProfileOf(string id)
        => id.StartsWith("@", StringComparison.Ordinal)
            ? StylePresets.Find(id)?.Profile
            : Plugin.Instance.Styles.Find(id);

    /// <summary>每帧最多拍一张样式缩略图；样式没变、图还在就不重拍。</summary>
    private void FilmThumbs()
    {
        // Filming is a two-call cycle: Film sets up a label and a camera, and a later call here
        // harvests the texture and tears the label down.
        var p = Plugin.Instance;
        if (thumbText != null)
        {
            // Film sets thumbAge to 0, so the next call makes it 1 and holds the pose, and the one
            // after makes it 2 and tears down. The label therefore stays posed at 55% of the lyric
            // for that extra call.
            if (++thumbAge < 2) { thumbText.Animate(ThumbLyric.EndMs * 55 / 100); return; }
            Destroy(thumbText.gameObject); thumbText = null;
            if (thumbCam != null) thumbCam.enabled = false;
            // The finished texture goes onto the style chip's image, and white removes any
            // placeholder tint.
            if (chipThumb.TryGetValue(thumbId, out var img) && img != null)
            { img.texture = thumbs[thumbId]; img.color = Color.white; }
            // Clearing thumbId frees the slot, so this same call may start the next thumbnail
            // below.
            thumbId = null;
        }
        // 手按着鼠标时先不拍——放开之后它自己会赶上
        if (!Input.GetMouseButton(0) && p.Director != null)
        {
            // Any style other than this one must be applied temporarily to be filmed, which is the
            // third argument to Film.
            var mine = p.CurrentStyleId();
            foreach (var id in p.StyleIds())
            {
                var sp = ProfileOf(id);
                if (sp == null) continue;
                var code = sp.ToCode();
                // A style is skipped only if its code is unchanged and its texture still exists. A
                // lost RenderTexture (IsCreated false) forces a refilm even when the style is the
                // same.
                if (thumbSig.TryGetValue(id, out var old) && old == code
                    && thumbs.TryGetValue(id, out var rt) && rt != null && rt.IsCreated()) continue;
                // The signature is stored before filming, and StopThumbs removes it if the shot is
                // abandoned, so an interrupted id is filmed again later.
                thumbSig[id] = code;
                Film(id, sp, id != mine);
                return;                                      // 这一帧只拍一张，入场留给下一帧
            }
        }
        // Nothing is left to film, so if the last shot used another style the real settings are
        // applied again.
        if (thumbRestore) { thumbRestore = false; p.ApplySettings(); }
    }

    private void Film(string id, StyleProfile sp, bool other)
    {
        var p = Plugin.Instance;
        if (other)                                           // 不是正在用的样式：换上去拍，下一个循环换回来
        {
            // The override lives only for this one ApplySettings call, and finally clears it even
            // if applying throws. The applied look stays in effect until a later ApplySettings,
            // which thumbRestore promises.
            p.StyleOverride = sp;
            try { p.ApplySettings(); } finally { p.StyleOverride = null; }
            thumbRestore = true;
        }
        else if (thumbRestore) { thumbRestore = false; p.ApplySettings(); }
        // The thumbnail camera is created once, offset 60 along x from StageAt, where the live
        // preview camera stands.
        if (thumbCam == null) thumbCam = StageCamera("IM style thumbnails", StageAt + new Vector3(60, 0, 0));
        if (!thumbs.TryGetValue(id, out var rt) || rt == null || !rt.IsCreated())
        {
            // Each style id keeps its own 352x128 texture, which is reused across refilms and only
            // recreated when missing or lost.
            rt = StageTarget(352, 128, "IM thumb " + id); thumbs[id] = rt;
        }
        thumbCam.targetTexture = rt;
        var go = new GameObject("IM style thumbnail");
        thumbText = go.AddComponent<LyricText>();
        // Director.Style is read after the ApplySettings above, so it reflects whatever style was
        // just applied.
        thumbText.Setup(ThumbLyric, p.Director.Style);
        thumbText.BuildAll();
        thumbText.FadeAlpha = 1f;                            // 看一句歌停在最清楚的一刻，不把淡入淡出拍出来
        // The thumbnail is fitted to 86% of the view's width and 80% of its height.
        Frame(thumbText, thumbCam, 0.86f, 0.8f);
        thumbText.Animate(ThumbLyric.EndMs * 55 / 100);   // 落在它停住的那一刻
        thumbId = id;
        // A zero age starts the two-call hold counted in FilmThumbs.
        thumbAge = 0;
        thumbCam.enabled = true;
    }

    /// <summary>离开歌词页时停拍；拍到一半的那张下次重拍。</summary>
    private void StopThumbs()
    {
        // Removing the signature marks the half-filmed style as stale, and the empty-string
        // fallback keeps a null key out of Remove.
        if (thumbText != null) { Destroy(thumbText.gameObject); thumbText = null; thumbSig.Remove(thumbId ?? ""); thumbId = null; }
        if (thumbCam != null) thumbCam.enabled = false;
        // If a borrowed style is still applied, the real settings go back now, since FilmThumbs
        // will not run to restore them.
        if (thumbRestore) { thumbRestore = false; Plugin.Instance.ApplySettings(); }
    }

    // ---------------------------------------------------------------- 实时预览：画的是真东西

    /// <summary>歌词页的实时预览：底板和相机只建一次；歌词在样式或字体变了时重做，相机一直开着。</summary>
    private void LivePreview()
    {
        var p = Plugin.Instance;
        // Nothing is built until a Director exists, so the box, camera and label all wait for it.
        if (p.Director == null) return;
        if (liveBox == null)
        {
            // This block runs only on the first call, and later calls reuse the box, mask and
            // render texture.
            liveBox = Cell(panel, "LivePreview", 256, 96, ListW, LiveBoxH);
            liveGroup = liveBox.gameObject.AddComponent<CanvasGroup>();    // 底板外壳随页共透明度淡入淡出
            liveGroup.blocksRaycasts = false; liveGroup.interactable = false;
            var img = liveBox.gameObject.AddComponent<Image>();
            MakeShapes(); img.sprite = sRound; img.type = Image.Type.Sliced; img.pixelsPerUnitMultiplier = 2.4f;
            img.color = new Color(0.08f, 0.075f, 0.065f, 0.94f); img.raycastTarget = false;
            var raw = new GameObject("Picture", typeof(RectTransform)).AddComponent<RawImage>();
            var rt = raw.rectTransform;
            rt.SetParent(liveBox, false);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(5, 5); rt.offsetMax = new Vector2(-5, -5);
            raw.raycastTarget = false;
            // The preview target is 1485x270, a 5.5:1 strip.
            var px = new Vector2(1485, 270) * 1f;
            liveRT = StageTarget(Mathf.RoundToInt(px.x), Mathf.RoundToInt(px.y), "IM live preview");
            raw.texture = liveRT;
            Label(liveBox, T("实时预览 · 和游戏里同一套画法", "Live preview · drawn as in the game"), 16, 10, 360, 13,
                new Color(Cream.r, Cream.g, Cream.b, 0.6f), TextAlignmentOptions.MidlineLeft);
        }
        liveBox.gameObject.SetActive(true);
        // Copying the page group's alpha every call keeps the box fading in step with the lyric
        // page.
        liveGroup.alpha = group != null ? group.alpha : 1f;             // 跟歌词页一起淡入淡出
        if (liveCam == null) liveCam = StageCamera("IM style preview", StageAt);
        liveCam.targetTexture = liveRT;
        liveCam.enabled = true;                                         // 常开，拍是自动的

        // 在试拍别的样式时先退下来
        if (thumbRestore)               { if (live != null) live.gameObject.SetActive(false); return; }
        // 当前样式：这是游戏里真正用的那份
        var style = p.Director.Style;
        // The label is rebuilt only when the style's Version changes or the global LyricText.Font
        // is swapped, and is otherwise reused across calls.
        if (live == null || liveVersion != style.Version || liveFont != LyricText.Font)
        {
            if (live != null) Destroy(live.gameObject);
            var go = new GameObject("IM live preview");
            live = go.AddComponent<LyricText>();
            live.Setup(DemoLyric, style);
            live.BuildAll();
            live.FadeAlpha = 1f;            // 样式配置里「歌词从哪里开始能看起来淡入」不牵涉预览
            liveVersion = style.Version;
            liveFont = LyricText.Font;
            // liveT0 is set only once, so the animation loop keeps its phase across rebuilds and
            // across StopLive.
            if (liveT0 <= 0f) liveT0 = Time.unscaledTime;
        }
        live.gameObject.SetActive(true);
        // Framing runs every call, so a rebuilt label of a different size is refitted.
        Frame(live, liveCam, 0.82f, 0.78f);
        var end  = DemoLyric.EndMs + 2200f;               // 停两秒再重来，让人看到退场
        // The loop runs from -500 ms to EndMs+1700 ms. With EndMs 8000 the period is 10200, and 12
        // s elapsed gives 12000 mod 10200 = 1800, minus 500, so it plays at 1300 ms.
        var t    = Mathf.Repeat((Time.unscaledTime - liveT0) * 1000f, end) - 500f;   // 偏半秒的前导，看得到入场
        live.Animate((long)t);
    }

    /// <summary>
    /// The label is destroyed but liveT0 and the texture stay, so the next LivePreview rebuilds the
    /// label and resumes the same loop.
    /// </summary>
    private void StopLive()
    {
        if (liveBox != null && liveBox.gameObject.activeSelf) liveBox.gameObject.SetActive(false);
        if (liveCam != null) liveCam.enabled = false;
        if (live != null) { Destroy(live.gameObject); live = null; }
    }

    // ====================================================================
    //   正在放：封面、进度、接下来放什么
    // ====================================================================
    private void BuildNow()
    {
        // The now-playing area is 576 tall and starts hidden.
        nowRoot = Cell(panel, "Now", 256, 100, ListW, 576);
        nowRoot.gameObject.SetActive(false);
    }

    /// <summary>
    /// The page height comes from the cell built in BuildNow.
    /// </summary>
    private float NowH => nowRoot.sizeDelta.y;

    private string NowStamp()
    {
        var p = Plugin.Instance; var mp = p.Player; var sys = p.System;
        // Everything ShowNow's layout depends on goes into this stamp. Lyrics enter only through
        // their hash code, the queue only through its count and index, and the logins only through
        // whether any is logged in.
        return $"{follow}/{mp.Following}/{mp.Current?.Uid}{mp.Current?.Name}/{mp.CurrentLyrics?.GetHashCode() ?? 0}"
             + $"/{mp.FollowPick}/{mp.FollowHits.Count}/{mp.FollowSearching}/{mp.FollowApp}"
             + $"/{sys.Version}/{sys.Problem}/{sys.HasTimeline}"
             + $"/{Plugin.AppOffsets.Value}/{Plugin.FollowOffset.Value}/{Plugin.PreferredApp.Value}/{Plugin.FollowAnyApp.Value}"
             + $"/{mp.Queue.Count}/{mp.Index}/{AnyLoggedIn()}";
    }


    private void ShowNow()
    {
        // ShowNow does nothing before BuildNow has created the root.
        if (nowRoot == null) return;
        // The stamp is taken before rebuilding, so it records exactly the state this layout
        // reflects.
        nowStamp = NowStamp();
        // Every reference from the previous build is dropped, so no row, lyric list or cover from
        // the last layout survives the rebuild.
        Clear(nowRoot); Clear(headRight); nowLines.Clear(); nowLyrics = null; nowLine = -1;
        nowLyrView = null; nowCover = null;
        status.text = "";
        var p = Plugin.Instance; var mp = p.Player; var sys = p.System;

        NowHeader();

        // 听外边但系统听不到——这是唯一会让人卡住的状态：只有桥没装好才会出现，后面的事都做不了
        if (follow && sys.Problem.Length > 0 && !sys.Running)
        {
            // Follow mode is chosen but the system listener reports a problem and is not running.
            // BridgeMissing picks which explanation is shown.
            Center(nowRoot, "monitor",
                T("监听用不了", "Listening isn't available"),
                BridgeMissing
                    ? T("这个版本没有附带监听需要的辅助程序，后续版本会补上",
                        "This version ships without the helper that listening needs; a later version brings it back")
                    : sys.Problem + "\n" + T("老版本的网易云 / QQ音乐 / 酷狗还能靠读窗口标题识别",
                        "Older Chinese clients can still be read from their window title"),
                0);
            Pill(nowRoot, T("回到游戏内播放", "Play in the game"), 410, NowH / 2 + 70, 180, 42, true,
                () => SetFollow(false), 16);
            return;
        }
        // Follow mode with no player detected yet shows the same app list the header menu offers.
        if (follow && !mp.Following)
        {
            Center(nowRoot, "monitor",
                T("等电脑上的播放器开始放歌", "Waiting for a player on this PC"),
                T("在任何音乐软件里放一首就行，不用别的设置", "Just play a song in any music app"), -150);
            AppList(nowRoot, 220, NowH / 2 - 40, 560);
            return;
        }

        var track = mp.Current;
        // With no track, the welcome screen is for users with no login at all, and logged-in users
        // get a search prompt instead.
        if (track == null && !AnyLoggedIn())
        {
            Welcome();
            return;
        }
        if (track == null)
        {
            Center(nowRoot, "disc", T("还没有在放歌", "Nothing playing"),
                T("去「发现」挑个歌单，或者搜一首", "Pick a playlist in Discover, or search for a song"), 0);
            Pill(nowRoot, T("去搜一首", "Search"), 430, NowH / 2 + 60, 140, 42, true, () => SetTab(TabSearch), 16);
            return;
        }

        // —— 封面 + 信息（左栏）
        var cov = Cell(nowRoot, "Cover", 0, 0, CoverS, CoverS);
        nowCover = cov.gameObject.AddComponent<RawImage>(); nowCover.raycastTarget = false;
        Fit(Label(nowRoot, track.Name, 0, 314, 300, 26, White, TextAlignmentOptions.MidlineLeft), 18);
        Label(nowRoot, track.Artists + (track.Album.Length > 0 ? " · " + track.Album : ""),
            0, 350, 300, 15, Faded, TextAlignmentOptions.MidlineLeft);
        // "matched-yrc" is tested first because it also ends in "-yrc" and would otherwise get the
        // plain word-timing label.
        var lyricWhat = mp.LyricsSource == "matched-yrc" ? T("逐字歌词（已匹配）", "word timing (matched)")
            : mp.LyricsSource.EndsWith("-yrc") ? T("逐字歌词", "word timing")
            : mp.LyricsSource.EndsWith("-lrc") ? T("整行歌词", "line timing")
            : T("没有歌词", "no lyrics");
        // Following names the external app. Otherwise the track's source is named, or nothing, and
        // the separator below is added only when whose is non-empty.
        var whose = mp.Following ? T("跟随 ", "Following ") + SystemPlayer.AppName(mp.FollowApp)
            : track.Source.Length > 0 ? T("来自 ", "From ") + Sources.Name(track.Source, Chinese) : "";
        Label(nowRoot, whose + (whose.Length > 0 ? " · " : "") + lyricWhat,
            0, 376, 300, 13, Gold, TextAlignmentOptions.MidlineLeft);

        // 快捷动作：这位歌手 / 搜他
        var artists = track.Artists.Split(new[] { '/', '、', ',', '·' }, StringSplitOptions.RemoveEmptyEntries);
        // Only the first artist from the split list is used, and the pill is empty if Artists
        // holds only separators.
        var artist = artists.Length > 0 ? artists[0].Trim() : "";
        float ax = 0;
        // The pill width is 52 plus 16 per character, capped at 170, so a 5-character name gives
        // 132.
        var artistPill = Pill(nowRoot, artist, ax, 406, Mathf.Min(170, 52 + artist.Length * 16), 36, false,
            () => Search(artist), 15);
        // The style pill starts 8 px after the artist pill's actual width.
        ax += ((RectTransform)artistPill.transform).sizeDelta.x + 8;
        Pill(nowRoot, T("歌词样式", "Lyric style"), ax, 406, 116, 36, false,
            () => { SetTab(TabSettings); SetLookMode(1); }, 15);

        // —— 歌词（中间）：当前行放大发光，点一句就跳到那里
        var toolH = NowTool(mp, sys, false, 0);
        var following = mp.Following;
        // When following, the footer is a single 30 px note; otherwise it is RowH tall for the
        // queue pills.
        var bottomH = following ? 30f : RowH;
        // With a 60 px tool strip and a 30 px footer, the view is 576-60-30-16 = 470.
        var viewH = NowH - toolH - bottomH - 16;
        nowLyrView = Cell(nowRoot, "Lyrics", LyrX, 0, 666, viewH);
        // The mask clips lyric rows to the view, while the content cell below grows to the full
        // list height.
        nowLyrView.gameObject.AddComponent<RectMask2D>();
        nowLyrContent = Cell(nowLyrView, "Lines", 0, 0, 666, 10);
        nowLyrics = mp.CurrentLyrics;
        if (nowLyrics != null && nowLyrics.Lines.Count > 0)
        {
            var sb = new System.Text.StringBuilder();
            // At most 300 lines become rows, and the same cap bounds the glyph preload.
            int n = Mathf.Min(nowLyrics.Lines.Count, 300);
            for (int i = 0; i < n; i++) sb.Append(nowLyrics.Lines[i].Text);
            // Glyphs for every line are preloaded in one call before any row label is created.
            Plugin.PreloadGlyphs(font, sb.ToString());
            for (int i = 0; i < n; i++)
            {
                var ln = nowLyrics.Lines[i];
                var row = Cell(nowLyrContent, "Line", 0, i * LineH, 666, LineH);
                var img = row.gameObject.AddComponent<Image>();
                img.color = new Color(0, 0, 0, 0.001f);   // 点击面：占住整行的高
                var btn = row.gameObject.AddComponent<Button>();
                btn.targetGraphic = img;
                btn.navigation = new Navigation { mode = Navigation.Mode.None };
                // The time is copied per iteration, so each row's click seeks to its own line.
                var at = ln.TimeMs;
                btn.onClick.AddListener(() =>
                {
                    // While following, the external app owns the position, so the click only shows
                    // a toast.
                    if (mp.Following) { Toast(T("跟随时进度由 ", "While following, ") + SystemPlayer.AppName(mp.FollowApp) + T(" 控制，去那边拖", " controls the position")); return; }
                    // Negative line times are clamped to 0 before seeking.
                    mp.Seek(Math.Max(0, at));
                });
                // Empty lyric lines show a note symbol so the row is still visible and clickable.
                var txt = Label(row, ln.Text.Length > 0 ? ln.Text : "♪", 10, 6, 646, 25,
                    A(Cream, 0.32f), TextAlignmentOptions.MidlineLeft);
                // nowLines is filled in line order, so its index matches the lyric line index.
                nowLines.Add(txt);
            }
            // Content height is the row count times LineH, which sets the scrollable range.
            nowLyrContent.sizeDelta = new Vector2(666, n * LineH);
        }
        else
        {
            // This covers both no lyrics and an empty line list, and says "finding" while a follow
            // search is running.
            Label(nowLyrView, mp.FollowSearching ? T("正在找歌词…", "Finding lyrics…")
                    : T("这首歌没有歌词", "No lyrics for this song"),
                10, viewH / 2 - 20, 400, 22, Faded, TextAlignmentOptions.MidlineLeft);
        }
        NowTool(mp, sys, true, viewH + 8);

        // —— 脚栏
        var fy = NowH - bottomH + 6;
        // In follow mode the footer only explains that the external app chooses the next song.
        if (following)
            Label(nowRoot, T("下一首由 ", "The next song is up to ") + SystemPlayer.AppName(mp.FollowApp)
                    + T(" 决定 · 在别的页点任何一首歌就回到游戏内播放", " · click any song elsewhere to play in the game"),
                LyrX, fy, 666, 13, Faded, TextAlignmentOptions.MidlineLeft);
        else
        {
            Label(nowRoot, T("接下来", "Up next"), LyrX, fy + 6, 60, 13, Faded, TextAlignmentOptions.MidlineLeft);
            float cx = 398, pillW = 172;
            // Up to three following queue entries are shown, wrapping with modulo. With 3 tracks
            // and Index 2: k=1 gives 0, k=2 gives 1, and k=3 gives 2, which equals Index, so the
            // loop stops at two pills.
            for (int k = 1; k <= 3 && mp.Queue.Count > 1; k++)
            {
                int qi = (mp.Index + k) % mp.Queue.Count;
                if (qi == mp.Index) break;
                var tr = mp.Queue[qi];
                // qi is a fresh local each iteration, so each pill plays its own queue entry.
                var pill = Pill(nowRoot, "", cx, fy, pillW, 40, false, () => mp.PlayIndex(qi), 14);
                var label = pill.GetComponentInChildren<TextMeshProUGUI>();
                label.alignment = TextAlignmentOptions.MidlineLeft;
                label.text = tr.Name + "  <size=75%><color=#9E9A88>" + tr.Artists + "</color></size>";
                label.rectTransform.offsetMin = new Vector2(14, 0);
                cx += pillW + 8;
            }
            Pill(nowRoot, T("队列 ›", "Queue ›"), LyrX + 666 - 70, fy, 70, 40, false, () => SetTab(TabQueue), 14);
        }
        // nowScroll is reset to -1 before the first UpdateNow call on the fresh layout.
        nowScroll = -1;
        UpdateNow(0);
    }

    /// <summary>右上：哪边在放歌、用哪个程序听，都放在这里说清楚。游戏内没有菜单，右侧是空的。</summary>
    private void NowHeader()
    {
        // The two mode pills are 120+4+176 = 300 wide, so starting at 1024-300 they end at x 1024.
        float x = 1024 - 300f;
        Pill(headRight, T("游戏内", "In game"), x, 22, 120, 40, !follow, () => SetFollow(false), 16);
        Pill(headRight, T("电脑上的播放器", "PC player"), x + 124, 22, 176, 40, follow, () => SetFollow(true), 16);
        Label(headRight, T("谁来放歌", "Who plays"), x - 84, 26, 76, 14, Faded, TextAlignmentOptions.MidlineRight);
        // The app picker appears only in follow mode.
        if (!follow) return;
        var mp = Plugin.Instance.Player;
        var pref = Plugin.PreferredApp.Value ?? "";
        // The label shows the app being followed, otherwise the preferred app, otherwise a waiting
        // note. " · auto" is appended whenever no preference is set.
        var label = mp.Following ? SystemPlayer.AppName(mp.FollowApp)
            : pref.Length > 0 ? SystemPlayer.AppName(pref) : T("等待播放器", "waiting");
        var d = Pill(headRight, label + (pref.Length == 0 ? T(" · 自动", " · auto") : "") + "  ›", x - 330, 22, 230, 40, false,
            null, 15);
        d.onClick.AddListener(() =>
            ShowPop(SideW + x - 330, 66, 380, false, r => AppMenu(r)));
    }

    /// <summary>
    /// Fills a popup with the detected apps and the any-program toggle, advancing y per item, and
    /// returns the total height used.
    /// </summary>
    private float AppMenu(RectTransform r)
    {
        var sys = Plugin.Instance.System;
        var pref = Plugin.PreferredApp.Value ?? "";
        float y = 6;
        Label(r, T("检测到的播放器", "Players found"), 16, y, 300, 13, Faded, TextAlignmentOptions.MidlineLeft);
        y += 26;
        y = PopItem(r, y, "refresh", T("自动", "Auto"), T("谁在播放听谁", "whoever plays"),
            pref.Length == 0, () => Plugin.PreferredApp.Value = "", 0);
        foreach (var a in sys.Apps)
        {
            var id = a.Id; var mine = string.Equals(pref, id, StringComparison.OrdinalIgnoreCase);
            y = PopItem(r, y, "monitor", SystemPlayer.AppName(id),
                a.Playing ? T("播放中", "playing") : T("已暂停", "paused"),
                mine, () => Plugin.PreferredApp.Value = mine ? "" : id, 0);
        }
        if (sys.Apps.Count == 0)
        {
            Label(r, T("还没有发现播放器", "No player found yet"), 16, y + 6, 340, 14, Faded, TextAlignmentOptions.MidlineLeft);
            y += 36;
        }
        // A 1 px separator is drawn just below the last item before the toggle.
        Box(r, Line, new Vector2(.5f, 1), new Vector2(0, -y - 4), new Vector2(r.sizeDelta.x - 20, 1));
        y += 8;
        var any = Plugin.FollowAnyApp.Value;
        y = PopItem(r, y, any ? "check" : "plus", T("监听任何程序", "Any program"),
            T("浏览器、视频也算", "browsers, video too"), any, () => Plugin.FollowAnyApp.Value = !any, 0);
        return y + 6;
    }

    /// <summary>没在放歌时的列表：和页里点 App 用的是同一份清单。</summary>
    private void AppList(RectTransform parent, float x, float y, float w)
    {
        var sys = Plugin.Instance.System;
        var pref = Plugin.PreferredApp.Value ?? "";
        // The row lambda closes over y, so each call stacks the next row LineH lower.
        Action<string, string, string, bool, Action> row = (name, hint, state, on, click) =>
        {
            var p = Pill(parent, "", x, y, w, 50, on, () => click(), 16);
            var lb = p.GetComponentInChildren<TextMeshProUGUI>();
            lb.alignment = TextAlignmentOptions.MidlineLeft;
            lb.rectTransform.offsetMin = new Vector2(18, 0);
            lb.text = name + "   <size=75%><color=#9E9A88>" + hint + "</color></size>";
            Label(p.transform as RectTransform, state, w - 130, 12, 112, 13, on ? Gold : Faded, TextAlignmentOptions.MidlineRight);
            y += LineH;
        };
        row(T("自动", "Auto"), T("谁在播放就听谁", "whoever is playing"), pref.Length == 0 ? "✓" : "", pref.Length == 0, () => Plugin.PreferredApp.Value = "");
        foreach (var a in sys.Apps)
        {
            var id = a.Id; var mine = string.Equals(pref, id, StringComparison.OrdinalIgnoreCase);
            // Each row shows the app's current title and artist, and the state column adds a check
            // mark for the preferred app.
            row(SystemPlayer.AppName(id), a.Title + (a.Artist.Length > 0 ? " — " + a.Artist : ""),
                (a.Playing ? T("播放中", "playing") : T("已暂停", "paused")) + (mine ? " ✓" : ""), mine,
                () => Plugin.PreferredApp.Value = mine ? "" : id);
        }
        var any = Plugin.FollowAnyApp.Value;
        // This toggle flips FollowAnyApp; its state column reads on or off instead of a check
        // mark.
        row(T("监听任何程序", "Any program"), T("浏览器、视频播放器也算", "browsers and video players too"),
            any ? T("开", "on") : T("关", "off"), any, () => Plugin.FollowAnyApp.Value = !any);
    }
}
