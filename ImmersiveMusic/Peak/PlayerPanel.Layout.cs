/*
 * Builds, animates and lays out the now-playing card each frame, and supplies the small widget
 * helpers the panel is assembled from. UpdateCard works out from settings, panel state and player
 * state whether the card should show. It builds the card on first need, eases its fade and its
 * expanded size, then places the media, text rows, optional equaliser, plate and pill fill, and
 * finally sizes the card to the band it measured. Awake creates a separate overlay canvas that
 * holds this UI. Banner clones the pause menu's Resume button when Resolve found one, or builds a
 * sliced-sprite button otherwise, and records each label so that KeepLabels and SetBannerText can
 * keep it current.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using ImmersiveMusic.Core;
using ImmersiveMusic.UnityLayer;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveMusic.Peak
{
    internal partial class PlayerPanel : MonoBehaviour
    {
        /// <summary>
        /// Runs once per frame with the frame delta. Two eased values drive it: cardVis for fading
        /// in and out, with a full travel of 0.25 s, and cardK for the compact or expanded size,
        /// with a full travel of 0.35 s. Text is refreshed at most every 0.2 s.
        /// </summary>
        private void UpdateCard(float dt)
        {
            var plugin = Plugin.Instance;
            var player = plugin.Player;
            bool preview = CardPreview;
            // Priority is an explicit demo track, then the player's current track, then the Look
            // sample, which is used only in preview. Null means there is nothing to show.
            var show = CardDemo ?? player.Current ?? (preview ? LookDemoTrack : null);
            // The card is wanted only when the setting is on and the panel is closed (preview
            // excepted) and a track exists. A real track also needs an active player and a local
            // character.
            bool on = Plugin.NowPlayingCard.Value
                      && (!Open || preview)                       // hidden while the panel's up - except the live Look sample
                      && show != null
                      && ((CardDemo != null) || preview || (player.IsActive && Character.localCharacter != null));
            // The card is built lazily, and only once it is wanted. If Resolve finds no font, the
            // method returns and tries again on the next frame.
            if (card == null)
            {
                if (!on || !Resolve()) return;
                BuildCard();
            }

            // At 60 fps, dt/0.25 is about 0.067 per frame, so a full fade takes about 15 frames.
            cardVis = Mathf.MoveTowards(cardVis, on ? 1f : 0f, dt / 0.25f);
            // This is an ease-out curve: cardVis 0.5 gives u = 1 - 0.25 = 0.75.
            float u = 1f - (1f - cardVis) * (1f - cardVis);
            bool showing = cardVis > 0f;
            if (card.gameObject.activeSelf != showing) card.gameObject.SetActive(showing);
            // The card is published only while wanted, so during a fade-out it is already
            // unpublished even though it is still drawn.
            PeakWorld.NowPlayingCard = on ? card : null;
            if (!showing || show == null) return;

            cardGroup.alpha = u * Plugin.CardOpacity.Value;
            // Slides in from the left: at u 0 the x is -12, and at u 1 it is 28.
            card.anchoredPosition = new Vector2(28f - 40f * (1f - u), -28f);

            // A missing current track means the Look sample is on screen, so sample and demo
            // content are both painted as Playing with the demo clock.
            bool demo = CardDemo != null || player.Current == null;
            var st = demo ? PlayState.Playing : player.State;
            bool loading = st == PlayState.Loading;
            bool paused = st == PlayState.Paused;
            // RuntimeHelpers.GetHashCode is identity-based, so a new track object counts as a
            // change even when it has equal contents.
            long sid = RuntimeHelpers.GetHashCode(show);
            float now = Time.unscaledTime;
            // A song or state change restarts the 7 s expanded window. Zeroing cardTextAt forces
            // an immediate text refresh, and the title scroll starts over.
            if (sid != cardSong || st != cardState) { cardSong = sid; cardState = st; cardEventAt = now; cardTextAt = 0f; cardScrollT = 0f; }
            // The card stays expanded for demos, loading and pause, and for 7 s after each change;
            // after that it collapses.
            bool expanded = demo || loading || paused || (now - cardEventAt) < 7f;
            cardK = Mathf.MoveTowards(cardK, expanded ? 1f : 0f, dt / 0.35f);
            // Smoothstep of cardK: 0.25 gives 0.156 and 0.5 gives 0.5.
            float k = cardK * cardK * (3f - 2f * cardK);                          // smoothstep

            // paint
            float size = Plugin.CardSize.Value;
            // With size 1, s runs from 0.66 when compact to 1 when expanded; at k 0.5 it is 0.83.
            float s = size * Mathf.Lerp(0.66f, 1f, k);                            // band scales with 艺人
            var look = Plugin.CardStyle.Value;
            var bar = Plugin.CardBar.Value;
            long dur = demo ? CardDemoDur : player.DurationMs;
            long pos = demo ? CardDemoPos : player.PositionMs;
            // While loading, this is the load progress. Otherwise it is position over duration,
            // clamped, or 0 when the duration is unknown. For example, 30000 of 120000 ms gives
            // 0.25.
            float frac = loading ? player.LoadProgress : dur > 0 ? Mathf.Clamp01(pos / (float)dur) : 0f;
            Color accent = Plugin.CardColour.Value == CardAccent.White ? White
                         : Plugin.CardColour.Value == CardAccent.Gold  ? new Color(0.91f, 0.76f, 0.45f)
                         : Plugin.ToColor(plugin.Colors.Accent);
            // The plugin's cover is used only when its key matches this track's CoverUrl;
            // otherwise the fallback sArt art is shown.
            var asset = plugin.Cover != null && plugin.CoverKey == show.CoverUrl ? plugin.Cover : sArt;
            bool rec = look == CardLook.Cd || look == CardLook.Vinyl;             // disc styles
            bool artist = Plugin.CardArtist.Value && k > 0.5f;
            // && binds tighter than ||, so a Time progress setting shows the time row even when
            // the card is compact.
            bool timeLine = Plugin.CardTime.Value && k > 0.5f || bar == CardProgress.Time;
            // Ring or Arm progress on a look with no disc moves to a bar under the text.
            bool barLine = bar == CardProgress.Bar || (!rec && look != CardLook.Pill
                        && (bar == CardProgress.Ring || bar == CardProgress.Arm));
            // Pill shows progress as its own fill, and None and Time draw no bar, so all three
            // suppress the bar row.
            if (look == CardLook.Pill || bar == CardProgress.None || bar == CardProgress.Time) barLine = false;

            // media
            float coverAt = 0f;
            // Each look turns on its own media object; the ones for the other looks are turned
            // off.
            cDisc.gameObject.SetActive(rec);
            cSquare.gameObject.SetActive(look == CardLook.Cover);
            cDot.gameObject.SetActive(look == CardLook.Pill);
            cNote.gameObject.SetActive(look == CardLook.Text);
            cEq.gameObject.SetActive(look == CardLook.Pill);
            float mediaH;
            float titleF = (look == CardLook.Pill ? 19f : 23f) * s, artF = (look == CardLook.Pill ? 14f : 17f) * s;
            // lineH is the sum of the visible rows. At s 1 on Cover, with artist, time and bar all
            // shown: 28.75 + 22.1 + 19.5 + 10 = 80.35.
            float timeF = 15f * s, lineH = titleF * 1.25f + (artist ? artF * 1.3f : 0f) + (timeLine ? timeF * 1.3f : 0f) + (barLine ? 10f * s : 0f);
            float pad = look == CardLook.Cover ? 10f * s : look == CardLook.Pill ? 6f * s : 0f;
            if (rec)
            {
                float disc = 92f * s;
                float ring = bar == CardProgress.Ring ? 8f * s : 0f;
                // The Ring progress adds 8*s on every side: 108 at s 1.
                mediaH = disc + 2f * ring;
                At(cDisc, ring, ring, disc, disc);
                // box is the disc plus the ring on both sides. The text column is placed after it.
                float box = disc + 2f * ring;
                bool spinning = !paused && !loading;
                cRing.gameObject.SetActive(ring > 0);
                cRingBg.gameObject.SetActive(ring > 0);
                cRing.sizeDelta = cRingBg.sizeDelta = new Vector2(disc + 2f * ring, disc + 2f * ring);
                // The ring's fill amount follows the same progress fraction as the bar.
                cRingImg.fillAmount = frac;
                // The accent is drawn at half alpha while loading, here and on the bar.
                cRingImg.color = A(accent, loading ? 0.5f : 1f);
                cSpin.sizeDelta = new Vector2(disc, disc);
                cDiscImg.rectTransform.sizeDelta = new Vector2(disc, disc);
                cDiscImg.sprite = look == CardLook.Cd ? sCd : sVinyl;
                // The label is kept between 20% and 100% of the disc diameter, whatever the
                // setting holds.
                float lab = Mathf.Clamp(Plugin.CardCover.Value, 0.2f, 1f);
                cLabel.sizeDelta = new Vector2(disc * lab, disc * lab);
                cLabelArt.texture = Round(asset);
                float hole = disc * (look == CardLook.Cd ? 0.1f : 0.06f);
                cHole.sizeDelta = new Vector2(hole, hole);
                // The CD hole is light, and slightly see-through once the label nearly covers the
                // disc (above 0.95). The vinyl hole is near black.
                cHoleImg.color = look == CardLook.Cd ? new Color(0.92f, 0.9f, 0.86f, lab > 0.95f ? 0.85f : 1f) : new Color(0.05f, 0.05f, 0.05f, 1f);
                // This needs a child named Sheen under cDisc. Find returns null otherwise, and
                // GetComponent would then throw.
                cDisc.Find("Sheen").GetComponent<RectTransform>().sizeDelta = new Vector2(disc, disc);
                cDisc.Find("Sheen").gameObject.SetActive(look == CardLook.Cd);
                // At CardSpin 1 the disc turns 60° a second, one turn every 6 s. Paused and
                // loading states freeze the angle where it is.
                if (spinning) cardSpinDeg -= dt * 60f * Plugin.CardSpin.Value;
                cSpin.localEulerAngles = new Vector3(0f, 0f, cardSpinDeg);
                // This reads as (Vinyl without the Ring progress) or an explicit Arm.
                bool needsArm = look == CardLook.Vinyl && bar != CardProgress.Ring
                             || bar == CardProgress.Arm;
                cArm.gameObject.SetActive(needsArm);
                if (needsArm)
                {
                    cArm.anchoredPosition = new Vector2(disc * 0.46f, disc * 0.52f);
                    cArm.sizeDelta = new Vector2(16f * s, disc * 0.62f);
                    // The arm lifts to 25° while paused or loading. Otherwise it sweeps from 0 to
                    // -20° as the track plays, reaching -10° at halfway.
                    float target = paused || loading ? 25f : -20f * frac;
                    // LerpAngle copes with localEulerAngles reading back in 0–360 (for example -10
                    // reads as 350). A factor of dt*4 eases about 6.7% per frame at 60 fps.
                    cArm.localEulerAngles = new Vector3(0f, 0f, Mathf.LerpAngle(cArm.localEulerAngles.z, target, Mathf.Clamp01(dt * 4f)));
                }
                coverAt = box + 16f * s;
            }
            else if (look == CardLook.Cover)
            {
                float sq = 76f * s; mediaH = sq + 2f * pad;
                At(cSquare, pad, pad, sq, sq);
                cSquareArt.texture = asset;
                // A smaller multiplier draws larger sliced corners, so the corners grow with s: at
                // s 1 the multiplier is 24/9, about 2.67.
                cSquare.GetComponent<Image>().pixelsPerUnitMultiplier = 24f / (9f * s);
                coverAt = pad + sq + 14f * s;
            }
            else if (look == CardLook.Pill)
            {
                float dotS = 44f * s; mediaH = dotS + 2f * pad;
                At(cDot, pad, pad, dotS, dotS);
                cDotArt.texture = Round(asset);
                // The pill's dot shares cardSpinDeg with the disc, so switching looks carries the
                // current angle over.
                if (!paused && !loading) cardSpinDeg -= dt * 60f * Plugin.CardSpin.Value;
                cDot.localEulerAngles = new Vector3(0f, 0f, cardSpinDeg);
                coverAt = pad + dotS + 12f * s;
            }
            else
            {
                // The Text look's media is a thin accent stripe as tall as the text block and at
                // least 2 units wide.
                mediaH = lineH; cNoteImg.color = accent;
                At(cNote, 0f, 0f, Mathf.Max(2f, 3f * s), mediaH);
                coverAt = 14f * s;
            }
            float bodyH = lineH + 2f * pad;
            // When the text is taller than the media, the media moves down by half the difference
            // so it stays centred. For a Pill at s 1 with all rows: media 56, body 73.45, shift
            // 8.725.
            if (bodyH > mediaH)
            {
                float shift = (bodyH - mediaH) * 0.5f;
                // cNote is not in this list; its height already equals lineH, and Text has no
                // padding.
                foreach (var media in new[] { cDisc, cSquare, cDot })
                    if (media.gameObject.activeSelf) media.anchoredPosition -= new Vector2(0f, shift);
                mediaH = bodyH;
            }

            // text box & rows, beside the media
            float budget = look == CardLook.Text ? 360f : look == CardLook.Pill ? 240f : 300f;
            // The text width shrinks to 78% of its budget when compact. For example, Cover at size
            // 1 and k 0 gives 234.
            float textW = budget * size * Mathf.Lerp(0.78f, 1f, k);
            // The 0.2 s throttle limits how often the strings are rebuilt and the title is
            // measured.
            if (now >= cardTextAt)
            {
                cardTextAt = now + 0.2f;
                string title = (paused ? T("（暂停）", "(paused) ") : "") + show.Name;
                if (title != cardTitleWas)
                {
                    cardTitleWas = title;
                    cTitle.text = title;
                    // The title is measured without wrapping against a very wide limit, which
                    // gives its full width for the scroll decision. It is measured again only when
                    // the title string changes.
                    cardTitleW = cTitle.GetPreferredValues(title, 9999f, 100f).x;
                    cardScrollT = 0f;
                }
                // This row shows the load percentage while loading. Otherwise it shows the
                // artists, followed by the followed app's name or by a preview marker for trial
                // URLs.
                cArtist.text = loading ? T("加载中… ", "Loading… ") + Mathf.RoundToInt(player.LoadProgress * 100f) + "%"
                                       : show.Artists + (!demo && player.Following ? "  · " + SystemPlayer.AppName(player.FollowApp) : (!demo && player.CurrentUrl != null && player.CurrentUrl.Trial ? T("  · 试听", "  · preview") : ""));
                // The time row is left empty when the duration is unknown.
                cTime.text = dur > 0 ? Clock(pos) + " / " + Clock(dur) : "";
            }
            // The starting offset centres the text stack vertically inside mediaH.
            float stackTop = (mediaH - lineH) * 0.5f;
            At(cTextBox, coverAt, 0f, textW, mediaH);
            cTitleView.anchoredPosition = new Vector2(0f, -stackTop);
            cTitleView.sizeDelta = new Vector2(textW, titleF * 1.25f);
            cTitle.fontSize = titleF;
            // A title scrolls only when it is more than 2 units wider than the box; anything
            // shorter is cut with an ellipsis.
            bool scroll = Plugin.CardScroll.Value && cardTitleW > textW + 2f;
            cTitle.overflowMode = scroll ? TMPro.TextOverflowModes.Overflow : TMPro.TextOverflowModes.Ellipsis;
            float offset = 0f;                                                    // set only for scrolling titles
            if (scroll)
            {
                cardScrollT += dt;
                float sway = cardTitleW - textW + 30f, hold = 2.5f, speed = 40f, run = sway / speed;
                float tt = Mathf.Repeat(cardScrollT, hold + run + hold);
                // Each cycle waits 2.5 s, scrolls at 40 units/s, waits again, then jumps back.
                // With a title 400 wide in a box 300 wide: sway 130, run 3.25 s, and at 4 s into
                // the cycle the offset is 60.
                offset = tt < hold ? 0f : tt < hold + run ? (tt - hold) * speed : sway;
            }
            // While scrolling, the label is widened to the full title so the text is not cut off
            // at the box edge.
            cTitle.rectTransform.sizeDelta = new Vector2(scroll ? cardTitleW + 4f : textW, titleF * 1.7f);
            cTitle.rectTransform.anchoredPosition = new Vector2(-offset, 0f);
            // Each row moves stackTop down by the same amount it added to lineH, which keeps the
            // layout and the centring in step.
            stackTop += titleF * 1.25f;
            cArtist.gameObject.SetActive(artist);
            if (artist)
            {
                cArtist.fontSize = artF;
                cArtist.rectTransform.anchoredPosition = new Vector2(0f, -(stackTop + artF * 0.65f));
                cArtist.rectTransform.sizeDelta = new Vector2(textW, artF * 1.7f);
                stackTop += artF * 1.3f;
            }
            cBar.gameObject.SetActive(barLine);
            if (barLine)
            {
                cBar.anchoredPosition = new Vector2(0f, -(stackTop + 5f * s));
                cBar.sizeDelta = new Vector2(textW, Mathf.Max(2f, 4f * s));
                // The fill's width comes from its right anchor at frac of the bar.
                cBarFill.anchorMax = new Vector2(frac, 1f);
                cBarFillImg.color = A(accent, loading ? 0.5f : 1f);
                stackTop += 10f * s;
            }
            cTime.gameObject.SetActive(timeLine);
            if (timeLine)
            {
                cTime.fontSize = timeF;
                cTime.rectTransform.anchoredPosition = new Vector2(0f, -(stackTop + timeF * 0.65f));
                cTime.rectTransform.sizeDelta = new Vector2(textW, timeF * 1.7f);
            }

            // Pill's equaliser continues the row after the text, widening the card.
            float barX = coverAt + textW;
            if (look == CardLook.Pill)
            {
                float w = 3f * s, gap = 3f * s, maxH = 18f * s;
                // The equaliser has four bars and three gaps, is centred vertically and sits 10*s
                // after the text.
                At(cEq, barX + 10f * s, (mediaH - maxH) * 0.5f, 4f * w + 3f * gap, maxH);
                for (int i = 0; i < 4; i++)
                {
                    // Paused or loading bars rest at 25% height. Otherwise each bar follows its
                    // own sine, with offset speed and phase, between 35% and 100%, scaled by 0.6 +
                    // 0.4 × LyricText.Beat.
                    float v = paused || loading ? 0.25f : 0.35f + 0.65f * Mathf.Abs(Mathf.Sin(now * (5f + i * 1.3f) + i * 1.7f)) * (0.6f + 0.4f * LyricText.Beat);
                    var eqBar = cEqBars[i].rectTransform;
                    eqBar.anchoredPosition = new Vector2(i * (w + gap), 0f);
                    eqBar.sizeDelta = new Vector2(w, maxH * v);
                    cEqBars[i].color = accent;
                }
                barX += 10f * s + 4f * w + 3f * gap;
            }

            // Cover and Pill get 18*s of trailing space; the disc and text looks end flush with
            // the text.
            float bandW = barX + (look == CardLook.Cover || look == CardLook.Pill ? 18f * s : 0f);

            // scrim plate
            float plateA = look == CardLook.Cover ? Mathf.Max(0.42f, Plugin.CardPlate.Value)
                         : look == CardLook.Pill  ? Mathf.Max(0.55f, Plugin.CardPlate.Value)
                         : Plugin.CardPlate.Value;
            cPlate.gameObject.SetActive(plateA > 0.01f);
            // The Pill scale sets the corner radius to half the card height, giving rounded ends;
            // for example, a height of 73.45 gives about 0.65. Other looks scale with s.
            float scale = look == CardLook.Pill ? 24f / Mathf.Max(1f, mediaH * 0.5f) : 24f / (14f * s);
            if (plateA > 0.01f)
            {
                // Disc and text styles get a plate that reaches a little past the band.
                float over = rec || look == CardLook.Text ? -10f * s : 0f;
                At(cPlate, over, over, bandW - 2f * over, mediaH - 2f * over);
                cPlateImg.color = new Color(0.06f, 0.055f, 0.05f, plateA);
                cPlateImg.pixelsPerUnitMultiplier = scale;
            }

            // pill: the timebar IS the fill - the card as a progress bar
            bool pillFill = look == CardLook.Pill && bar != CardProgress.None && bar != CardProgress.Time;
            cPillFill.gameObject.SetActive(pillFill);
            if (pillFill)
            {
                // The fill is never narrower than the card's height, so its rounded ends always
                // fit.
                At(cPillFill, 0f, 0f, Mathf.Max(mediaH, bandW * frac), mediaH);
                // The fill's alpha ramps up to 0.28 as its progress width reaches the card height,
                // which hides the minimum-width fill at the start of a track.
                cPillFillImg.color = A(accent, 0.28f * Mathf.Clamp01(bandW * frac / mediaH));
                cPillFillImg.pixelsPerUnitMultiplier = scale;
            }
            // The card's size is the measured band, so every look sizes itself.
            card.sizeDelta = new Vector2(bandW, mediaH);
        }

        /// <summary>
        /// The # is added here, so callers pass bare hex digits.
        /// </summary>
        private static Color Hex(string h) { ColorUtility.TryParseHtmlString("#" + h, out var c); return c; }
        /// <summary>
        /// Color is a struct, so this changes only the copy and leaves the caller's colour as it
        /// was.
        /// </summary>
        private static Color A(Color c, float a) { c.a = a; return c; }

        /// <summary>
        /// Each string is passed in Chinese and English, and Plugin.T picks one.
        /// </summary>
        private static string T(string zh, string en) { return Plugin.T(zh, en); }

        // --- state ---
        internal bool Open { get; private set; }
        /// <summary>A text field has focus.</summary>
        internal bool Typing => Open && input != null && input.isFocused;

        private bool Listening => follow;

        /// <summary>
        /// A screen-space overlay canvas that scales with screen height against 1080: on a
        /// 1440-pixel-high screen the UI is drawn 1.33 times larger.
        /// </summary>
        private void Awake()
        {
            // Our OWN canvas - separate from the game's pause-menu canvas.
            var go = new GameObject("ImmersiveMusic UI", typeof(RectTransform));
            // Passing false keeps the new object's local position and scale under this component.
            go.transform.SetParent(transform, false);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 191;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 1f;
            // The raycaster lets the panel's buttons receive clicks.
            go.AddComponent<GraphicRaycaster>();
            root = (RectTransform)go.transform;
            // The canvas is published so that other code can reach it.
            PeakWorld.OwnPanelCanvas = canvas;
        }

        /// <summary>Resolve the headline font and, from the GUIManager's pause menu, a vanilla button to clone.</summary>
        private bool Resolve()
        {
            // Searches the loaded font assets for this name and falls back to TMP's default font.
            // Only the font decides the result.
            if (font == null)
            {
                foreach (var f in Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>())
                    if (f.name == "DarumaDropOne-Regular SDF") { font = f; break; }
            }
            if (font == null) font = TMPro.TMP_Settings.defaultFontAsset;       // last resort

            // Clone the pause menu's Resume button for the banners.
            if (buttonTemplate == null && GUIManager.instance != null)
            {
                // An object that is not a GameObject, or a missing field, leaves menu null, and no
                // template is taken.
                var menu = PauseMenuField != null ? PauseMenuField.GetValue(GUIManager.instance) as GameObject : null;
                var resume = menu != null ? FindDeep(menu.transform, "UI_MainMenuButton_Resume") : null;
                if (resume != null) buttonTemplate = resume.gameObject;
            }
            // The sprite is looked up only when no button template exists, because only the
            // fallback path uses it.
            if (buttonTemplate == null && bannerSprite == null)
                foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
                    if (s.name == "UI_Banner") { bannerSprite = s; break; }
            return font != null;
        }

        /// <summary>
        /// A depth-first search that returns the first match, which may be t itself.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            foreach (Transform c in t) { var r = FindDeep(c, name); if (r != null) return r; }
            return null;
        }

        // --- widgets (a tiny immediate-mode UI) ---

        private static RectTransform Node(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Uses one anchor point with a centred pivot, so pos is the centre's offset from that
        /// anchor.
        /// </summary>
        private static void Place(RectTransform rt, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
        }

        /// <summary>
        /// Fills the parent exactly, with zero offsets.
        /// </summary>
        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Labels never wrap, end in an ellipsis when too long, and ignore raycasts so they don't
        /// block buttons beneath them.
        /// </summary>
        private TMPro.TextMeshProUGUI Text(Transform parent, string text, float size, Color color,
                                           TMPro.TextAlignmentOptions align, Vector2 anchor, Vector2 pos, Vector2 box)
        {
            var rt = Node(parent, "Text");
            var t = rt.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            t.font = font;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.richText = true;
            t.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            t.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            t.raycastTarget = false;
            t.text = text;
            // For example, at size 20 the box is at least 34 tall.
            box.y = Mathf.Max(box.y, size * 1.7f);   // a cap height floor - descenders (g, y, p, j…) need geometry below the box
            Place(rt, anchor, pos, box);
            return t;
        }

        /// <summary>Let a label shrink-to-fit its fixed box.</summary>
        private static TMPro.TextMeshProUGUI Fit(TMPro.TextMeshProUGUI t, float min)
        {
            // The current size becomes the ceiling, and TMP shrinks the text only as far as min.
            t.enableAutoSizing = true;
            t.fontSizeMax = t.fontSize;
            t.fontSizeMin = min;
            return t;
        }

        private Image Box(Transform parent, Color color, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            var rt = Node(parent, "Box");
            var img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            Place(rt, anchor, pos, size);
            return img;
        }

        /// <summary>A vanilla menu banner: a clone of the pause menu's Resume button (Panel/Border/Glow layers recoloured),
        /// or a sliced UI_Banner sprite when no button is available.</summary>
        private UnityEngine.UI.Button Banner(Transform parent, string text, Color fill, Color border, Vector2 anchor, Vector2 pos, Vector2 size,
                                             float fontSize, UnityEngine.Events.UnityAction onClick)
        {
            GameObject go;
            TMPro.TextMeshProUGUI t;
            if (buttonTemplate != null)
            {
                // Passing false keeps the template's local layout values under the new parent.
                go = UnityEngine.Object.Instantiate(buttonTemplate, parent, false);
                go.name = "Banner";
                // The template comes from the pause menu and may be inactive, so the clone is
                // activated explicitly.
                go.SetActive(true);
                // The clone shares the Resume button's LocalizedText - it would re-translate every label we stamp.
                foreach (var c in go.GetComponentsInChildren<Component>(true))
                    if (c != null && c.GetType().Name == "LocalizedText") UnityEngine.Object.DestroyImmediate(c);
                StretchChildren((RectTransform)go.transform);                        // the clone's geometry is authored at the button's old size
                foreach (var img in go.GetComponentsInChildren<Image>(true))
                {
                    if (img.name == "Panel") img.color = fill;
                    else if (img.name == "Border") img.color = border;
                    else if (img.name == "Glow") { var g = img.color; g.a = 0f; img.color = g; }
                }
                // In the clone path, the label is the clone's first TMP text child, inactive ones
                // included.
                t = go.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
            }
            else
            {
                go = Node(parent, "Banner").gameObject;
                var img = go.AddComponent<Image>();
                img.sprite = bannerSprite;
                img.type = Image.Type.Sliced;
                img.color = fill;
                var b = go.AddComponent<UnityEngine.UI.Button>();
                b.targetGraphic = img;
                t = Text(go.transform, "", fontSize, White, TMPro.TextAlignmentOptions.Midline,
                         new Vector2(0.5f, 0.5f), Vector2.zero, size);
                Stretch((RectTransform)t.transform);
            }
            // Placing happens after the children are stretched, so they follow the new size.
            Place((RectTransform)go.transform, anchor, pos, size);
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.enableAutoSizing = false;                                              // banners keep their declared size
            t.color = White;
            t.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            t.overflowMode = TMPro.TextOverflowModes.Overflow;

            var btn = go.GetComponent<UnityEngine.UI.Button>();
            // A new event drops every listener carried over from the Resume button, so only
            // onClick fires.
            btn.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            btn.onClick.AddListener(onClick);
            btn.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
            // labels holds the intended text, and labelTexts holds the component to restore it on.
            labels[btn] = text;                                                      // see KeepLabels
            labelTexts[btn] = t;
            return btn;
        }

        /// <summary>Restore each visible banner's declared label text (and font) if something rewrote it.</summary>
        private void KeepLabels()
        {
            // Destroyed buttons compare equal to null in Unity and are skipped, as are inactive
            // ones. The font is restored only when the text was rewritten.
            foreach (var kv in labels)
                if (kv.Key != null && kv.Key.gameObject.activeInHierarchy && labelTexts.TryGetValue(kv.Key, out var t) && t != null
                    && t.text != kv.Value) { t.text = kv.Value; if (font != null) t.font = font; }
        }

        /// <summary>Stretch a cloned sprite's children over their parent - some carry a fixed anchored rect baked for the clone's
        /// old size, and would float detached from a re-sized parent. The Border keeps its height and only stretches across.</summary>
        private static void StretchChildren(RectTransform parent)
        {
            // Corner positions are converted to parent-space fractions of this rect to give new
            // anchors.
            var pr = parent.rect;                                                    // all child rects convert through the parent's own rect origin
            // A zero-sized parent would divide by zero, so its children are left as they are.
            if (pr.width <= 0f || pr.height <= 0f) return;
            foreach (Transform child in parent)
            {
                if (!(child is RectTransform c)) continue;
                var corners = new Vector3[4];
                c.GetLocalCorners(corners);                                          // bottom-left, top-left, top-right, bottom-right
                // Adding localPosition puts the corners in the parent's space; child rotation and
                // scale are ignored.
                var bl = (Vector2)c.localPosition + (Vector2)corners[0];
                var tr = (Vector2)c.localPosition + (Vector2)corners[2];
                // For example, with a parent xMin of -100 and a width of 200, a child edge at -50
                // becomes anchor 0.25.
                var min = new Vector2((bl.x - pr.xMin) / pr.width, (bl.y - pr.yMin) / pr.height);
                var max = new Vector2((tr.x - pr.xMin) / pr.width, (tr.y - pr.yMin) / pr.height);
                if (c.name == "Border")
                {   // keep the Border's own height, centred on its old middle
                    // Both anchors share one y, and the offsets restore the old height h around
                    // it.
                    float h = tr.y - bl.y, y = (min.y + max.y) / 2f;
                    c.anchorMin = new Vector2(min.x, y); c.anchorMax = new Vector2(max.x, y);
                    c.offsetMin = new Vector2(0f, -h / 2f); c.offsetMax = new Vector2(0f, h / 2f);
                }
                else { c.anchorMin = min; c.anchorMax = max; c.offsetMin = c.offsetMax = Vector2.zero; }
            }
        }

        private void SetBannerText(UnityEngine.UI.Button b, string text)
        {
            // The stored label is updated first, so KeepLabels will not revert the new text.
            labels[b] = text;
            if (labelTexts.TryGetValue(b, out var t) && t != null && t.text != text) t.text = text;
        }

        /// <summary>Set a banner's panel and border colours (simple banner: the Image; cloned banner: Panel/Border layers).</summary>
        private static void SetBannerColor(UnityEngine.UI.Button b, Color fill, Color border)
        {
            var own = b.GetComponent<Image>();
            // A simple banner carries its own Image and has no Panel child, and only the fill
            // colour applies to it.
            if (own != null && b.transform.Find("Panel") == null) { own.color = fill; return; }
            foreach (var img in b.GetComponentsInChildren<Image>(true))
                if (img.name == "Panel") img.color = fill;
                else if (img.name == "Border") img.color = border;
        }

        private static void Clear(Transform t)
        {
            // Children are walked from the last index down. Destroy is deferred, so the objects
            // stay until the end of the frame.
            for (int i = t.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(t.GetChild(i).gameObject);
        }
    }
}
