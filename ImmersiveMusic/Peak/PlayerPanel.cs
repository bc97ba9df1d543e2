/*
 * Declares the player panel's fields, tab ids, layout sizes and palette, and builds the
 * now-playing card out of sprites drawn in code. MakeShapes paints every shared sprite once, using
 * Tex to fill a texture pixel by pixel, Edge to soften outlines and Spr to wrap the result.
 * BuildCard calls MakeShapes first and then hangs plate, ring, spinning disc, arm, cover, dot,
 * text and meter under root, so root must exist before it runs. Round cuts a readable cover
 * texture into a circle for the dot and disc label, reusing one cached output texture. Clock turns
 * milliseconds into a m:ss string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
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
        internal Track CardDemo;

        // The now-playing card's state and parts.
        private float cardEventAt;
        private float cardTextAt;
        private float cardSpinDeg;
        private float cardScrollT;
        private long cardSong;
        private PlayState cardState;
        private float cardTitleW;

        /// <summary>
        /// The card's parts, each assigned by BuildCard. Several are only placed at their anchors
        /// there and get their size and position elsewhere.
        /// </summary>
        private RectTransform cPlate;
        private RectTransform cDisc;
        private RectTransform cSpin;
        private RectTransform cLabel;
        private RectTransform cHole;
        private RectTransform cRingBg;
        private RectTransform cRing;
        private RectTransform cArm;
        private RectTransform cSquare;
        private RectTransform cDot;
        private RectTransform cTextBox;
        private RectTransform cTitleView;
        private RectTransform cBar;
        private RectTransform cBarFill;
        private RectTransform cEq;
        private RectTransform cNote;
        private RectTransform cPillFill;
        private Image cPlateImg;
        private Image cDiscImg;
        private Image cRingImg;
        private Image cRingBgImg;
        private Image cBarImg;
        private Image cBarFillImg;
        private Image cPillFillImg;
        private Image cHoleImg;
        private RawImage cLabelArt;
        private RawImage cSquareArt;
        private RawImage cDotArt;
        private TextMeshProUGUI cTitle;
        private TextMeshProUGUI cArtist;
        private TextMeshProUGUI cTime;
        private Image cNoteImg;

        // Everything in the card is drawn from scratch, once.
        private static Sprite sCircle;   // a plain dot
        private static Sprite sRing;     // a thin annulus
        private static Sprite sCd;       // colours along the grooves, a pale mirror across them
        private static Sprite sVinyl;    // dark grooves with a soft glint
        private static Sprite sSheen;    // the soft stripe of light a spinning disc throws
        private static Sprite sRound;     // a square with every corner turned off
        /// <summary>
        /// Kept as a plain Texture2D rather than a sprite, and built with keepReadable true, so
        /// Round can sample it with GetPixelBilinear.
        /// </summary>
        private static Texture2D sArt;
        private Texture roundOf;            // what roundTex was made from, so Round can turn
        private Texture2D roundTex;         // a raw image into a round one without redoing it all
        private static readonly Color Cream = new Color(0.94f, 0.9f, 0.84f);
        private static readonly Color White = new Color(0.96f, 0.97f, 1f);
        private static readonly Color Faded = new Color(0.66f, 0.68f, 0.74f);
        private static readonly Color Gold = new Color(0.99f, 0.84f, 0.32f);
        private static readonly Color OrangeP = new Color(1f, 0.66f, 0.2f);
        private static readonly Color OrangeB = new Color(0.44f, 0.25f, 0f);
        private static readonly Color GreenP = new Color(0.3f, 0.82f, 0.52f);
        private static readonly Color GreenB = new Color(0f, 0.26f, 0.1f);
        private static readonly Color BlueP = new Color(0.42f, 0.72f, 1f);
        private static readonly Color BlueB = new Color(0f, 0.2f, 0.42f);
        private static readonly Color GreyP = new Color(0.62f, 0.62f, 0.6f);
        private static readonly Color GreyB = new Color(0.24f, 0.24f, 0.24f);

        /// <summary>
        /// Resolved once when the type loads. GetField returns null when PauseMenuHandler has no
        /// private static field of that name.
        /// </summary>
        private static readonly FieldInfo PauseMenuField = typeof(PauseMenuHandler)
            .GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
        private RectTransform root;

        private RectTransform panel;
        private RectTransform card;
        private CanvasGroup group;
        private CanvasGroup cardGroup;

        private float vis;          // how far open the screen is, 0..1
        private float cardVis;

        private TMP_FontAsset font;
        private GameObject buttonTemplate;
        private Sprite bannerSprite;

        private bool built;

        private int tab;
        /// <summary>
        /// Six, matching the six Tab constants 0..5, the six entries of TabOrder and the six
        /// NavIcons.
        /// </summary>
        private const int Tabs = 6;

        private RectTransform listView;
        private RectTransform listContent;
        private ScrollRect listScroll;
        private TextMeshProUGUI status;
        private TextMeshProUGUI account;
        private TextMeshProUGUI heading;
        private TMP_InputField input;
        private Button backButton;
        private RectTransform chipRow;
        private RectTransform headRight;

        // The source chips: "All" (search only), then each source.
        private static readonly string[] ChipIds = { AllId, "", "qq", "kg" };

        // What the search box is showing right now.
        private List<Track> shownSearch;
        private int searchVersion;

        // The tabs, in the order the sidebar lists them. Index 0 is the one that
        // searches; the constants are how the rest of this file says which tab it
        // means without caring where that tab sits.
        internal const int TabSearch = 0;
        internal const int TabMine = 1;
        internal const int TabHome = 2;
        internal const int TabQueue = 3;
        internal const int TabSettings = 4;
        internal const int TabNow = 5;

        /// <summary>
        /// Sidebar position and tab id differ only at the end: the fifth entry is TabNow (5) and
        /// the sixth is TabSettings (4).
        /// </summary>
        private static readonly int[] TabOrder =
        {
            TabSearch, TabMine, TabHome, TabQueue, TabNow, TabSettings
        };

        private Playlist openList;
        private int listVersion;
        private int focusFrame;
        private bool dropSelection;

        // Change-detection for the Now tab's queue, so it rebuilds when the queue
        // or current track changes instead of once per frame.
        private string lastCurrentId;
        private int lastQueueCount;

        // The Now tab's own widgets.
        private TextMeshProUGUI npTitle;
        private TextMeshProUGUI npArtist;
        private TextMeshProUGUI npTime;
        private TextMeshProUGUI npDur;
        private TextMeshProUGUI npMsg;
        private TextMeshProUGUI volLabel;
        private Image npFill;
        private Image volFill;
        private RectTransform npKnob;
        private RectTransform volKnob;
        private DragBar seekBar;
        private DragBar volBar;

        private RawImage npCover;
        private Button playBtn;
        private Button repeatBtn;
        private Button prevBtn;
        private Button nextBtn;
        private Button volBtn;

        private RectTransform loginBox;
        private RawImage qrImage;
        private TextMeshProUGUI loginStatus;
        private QrTicket ticket;

        private TextMeshProUGUI loginTitle;
        private TextMeshProUGUI loginGain;

        internal const string ListenId = "listen";

        private bool follow;
        private float nextPoll;
        private bool polling;

        private const float W = 1280f;
        private const float H = 800f;

        private const float ListTop = 176f;

        private const float ListBottom = 172f;
        private const float RowH = 50f;

        private string deleteArmed;

        private float deleteArmedUntil;

        private Action<string> asking;

        /// <summary>
        /// Seven entries, and several share a path.
        /// </summary>
        private static readonly string[] ModeIcons =
        {
            "/IM/list/外观_样式.png", "/IM/list/收藏.png", "/IM/list/乐谱.png", "/IM/list/乐谱.png",
            "/IM/list/类型.png", "/IM/list/类型.png", "/IM/list/乐谱.png"
        };

        private bool listenShown;

        /// <summary>
        /// Row background tints. Every plain state is white, with alpha stepping 0, 0.06, 0.12 from
        /// idle to press.
        /// </summary>
        private static readonly Color RowIdle = new Color(1f, 1f, 1f, 0f);
        private static readonly Color RowHover = new Color(1f, 1f, 1f, 0.06f);
        private static readonly Color RowPress = new Color(1f, 1f, 1f, 0.12f);
        /// <summary>
        /// RowNow and RowNowHover reuse Gold's colour (0.99, 0.84, 0.32) at low alpha to mark the
        /// current track's row.
        /// </summary>
        private static readonly Color RowNow = new Color(0.99f, 0.84f, 0.32f, 0.1f);
        private static readonly Color RowNowHover = new Color(0.99f, 0.84f, 0.32f, 0.16f);

        private float headerAt;
        private string noticeFor;
        private int noticeTimes;
        private bool noticeThisOpen;
        private bool noticeDone;

        private int lookMode;
        private string lookGroup;
        private RectTransform lookRoot;
        private RectTransform lookBar;
        private bool lookDirty;

        private static readonly Vector3 StageAt = new Vector3(0f, -2000f, 0f);             // far under the map, out of every game view
        private static readonly Color StageSky = new Color(0.08f, 0.075f, 0.065f, 1f);    // the preview box's own backing

        private const float LiveH = 124f;

        private const float ThumbH = 64f;                   // the thumbnail's height, px
        private Camera liveCam;

        private Camera thumbCam;

        private RenderTexture liveRT;                       // the stage, rendered once a frame
        private LyricText live;
        private LyricText thumbText;
        private int thumbAge = -1;
        private TMP_FontAsset liveFont;
        private float liveT0;
        private RectTransform liveBox;
        private CanvasGroup liveGroup;
        private string thumbId = "";
        private bool thumbRestore;

        private static readonly LyricLine ThumbLyric = new LyricLine(
            "我在屏幕上显示着当前的歌词，每一行都对应着音乐的节奏哦~",
            translation: "`pages[current].translation` 会从 `item.translation` 取，当然所有的路径都是可以调整的哦，比如你可以添加一个 `line.lyric` 等等，主要都是根据我们直接获取的歌词信息确定的，如果想加载歌词串文件，需要先解析成对应的歌词串结构哦~");

        private static readonly Track LookDemoTrack = new Track
        {
            Name = "追追Zhuī-Zhuī",
            Artists = "Mira Solen",
        };

        private static readonly LyricLine DemoLyric = new LyricLine(
            "在视频里看着他的眼睛，” 专属于追追了的时刻； 小雨祝您视奸胜利成功成就辉煌！");

        private static readonly Color Chip = new Color(0.14f, 0.14f, 0.18f, 0.95f);
        private static readonly Color ChipOn = new Color(0.35f, 0.42f, 0.9f, 0.95f);
        private static readonly Color SliderTrack = new Color(0.72f, 0.82f, 1f, 0.8f);

        private const float LiveBoxH = 190f;

        private const float CoverS = 300f;                  // the album cover, square
        /// <summary>
        /// 334 is CoverS (300) plus a 34 px gap.
        /// </summary>
        private const float LyrX = 334f;                    // where the lyrics begin, past the cover
        private const float LineH = 56f;                    // a single lyric row's height, px

        internal const string AllId = "all";

        private RectTransform nowRoot;

        private RectTransform nowLyrView;
        private RectTransform nowLyrContent;
        private RawImage nowCover;
        private Lyrics nowLyrics;
        private float nowScroll;

        private const float ActW = 124f;

        private RectTransform dropLine;

        // The kinds of row on the settings page.
        private const int KLegacy = 0;
        private const int KToggle = 1;
        private const int KChoice = 2;
        private const int KNum = 3;
        private const int KButton = 4;
        private const int KKey = 5;
        private const int KInfo = 6;

        private List<Setting> settings;
        private string setGroup;

        private ConfigEntry<KeyCode> keyWait;
        private RectTransform setNav;
        private const float SetNavW = 176f;
        private const float SetRowH = 66f;

        // ------------------------------------------------------------- layout
        private const float SideW = 232f;

        private const float HeadH = 84f;
        private const float FootH = 112f;
        private const float Pad = 24f;
        /// <summary>
        /// SideW plus MainW gives 232 + 1048 = 1280, the full width W. ListW leaves (1048 - 1000) /
        /// 2 = 24 px, one Pad, on each side of the main area.
        /// </summary>
        private const float MainW = 1048f;
        private const float ListW = 1000f;

        private static readonly Color NavOn = new Color(0.36f, 0.46f, 0.95f, 0.95f);
        private static readonly Color Line = new Color(0.26f, 0.27f, 0.33f, 0.9f);
        private static readonly Color Plate = new Color(0.15f, 0.15f, 0.2f, 0.96f);
        private RectTransform side;
        private RectTransform acctBox;
        private RectTransform popRoot;
        private RectTransform popBlock;
        private RectTransform toastRoot;
        private TextMeshProUGUI toastText;
        private TextMeshProUGUI toastBtnText;
        private Image toastBg;
        private Button toastBtn;
        private Action toastAction;
        private float toastHideAt;

        private string logoutArmed;

        // One glyph per nav tab.
        private static readonly string[] NavIcons =
        {
            ButtonIcons.SearchSearch, ButtonIcons.ListExternal, ButtonIcons.MusicMusic,
            ButtonIcons.ListBox, ButtonIcons.SettingsSetting, ButtonIcons.LyricwordLyricword,
        };

        private List<Track> pendingList;

        private int pendingIndex;

        // What a login gives on each source ('+') and what it doesn't ('-'), by source id.
        private static Dictionary<string, string[]> Gains
        {
            get
            {
                // Rebuilt on every read rather than cached, so each access allocates a fresh
                // dictionary and calls T again for every string.
                string mine = "+" + T("你的歌单", "Your playlists"), vip = "+" + T("会员歌曲听完整版（会员账号）", "Full VIP songs (VIP account)");
                string noDaily = "-" + T("没有每日推荐", "No daily picks");
                // Keys are the source ids from ChipIds without AllId. The '+' or '-' is prefixed
                // here, before T's text, and kg's list ends with its one '-' line.
                return new Dictionary<string, string[]>
                {
                    { "", new[] { mine, "+" + T("每日推荐", "Daily picks"), vip } }, { "qq", new[] { "+" + T("能放 QQ 音乐的歌", "QQ Music songs play"), mine, vip } }, { "kg", new[] { mine, vip, noDaily } }
                };
            }
        }

        // ---------------------------------------------------------- the wheel

        private const float WheelR = 230f;

        private const float WheelHole = 86f;
        private RectTransform wheelRoot;
        private RectTransform flashRoot;
        private TextMeshProUGUI wheelSong;
        private TextMeshProUGUI wheelPick;
        private TextMeshProUGUI flashText;
        private CanvasGroup flashGroup;
        private float flashUntil;

        private static readonly string[] WheelIcons =
        {
            "/IM/carousel/reset.png", "/IM/carousel/拆分-动态.png", "/IM/carousel/自动时间.png",
            "/IM/carousel/智能关联.png", "/IM/carousel/文件.png", "/IM/carousel/自动化.png",
            "/IM/carousel/角色.png", "/IM/carousel/未知.png"
        };

        private float wheelVolume;

        // ------------------------------------------------------------ shapes

        // A square texture of n x n, each pixel asked of px at its centre in -1..1.
        private static Texture2D Tex(int n, Func<float, float, Color> px, bool keepReadable = false)
        {
            // Mipmapped RGBA32 with clamped, trilinear sampling, so the shapes stay smooth when
            // drawn much smaller than their texture size.
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear
            };
            Color[] pixels = new Color[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // Samples at texel centres. For n = 256, x = 0 maps to -0.996 and x = 255 to
                    // 0.996, so no sample lies exactly on the edge. Unity's SetPixels fills from
                    // the bottom row, so positive y is the top of the image.
                    pixels[y * n + x] = px((x + 0.5f) / n * 2f - 1f, (y + 0.5f) / n * 2f - 1f);
                }
            }
            tex.SetPixels(pixels);
            // Builds mipmaps. Unless keepReadable is set, the CPU copy is dropped, and GetPixel
            // calls on the texture will no longer work.
            tex.Apply(true, !keepReadable);
            return tex;
        }

        private static Sprite Spr(Texture2D t, float border = 0f)
        {
            // Pivot in the centre, 100 pixels per unit, FullRect mesh. The same border on all four
            // sides only matters when an Image draws the sprite Sliced.
            return Sprite.Create(
                t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), 100f, 0u,
                SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        }

        // A soft edge: 1 inside radius r, 0 outside, blended over one px.
        private static float Edge(float d, float r, float px)
        {
            // Alpha is 0.5 exactly at d = r and ramps linearly over one px. With r = 1 and px = 1:
            // d = 0.5 gives 1, d = 1 gives 0.5, d = 1.5 gives 0.
            return Mathf.Clamp01((r - d) / px + 0.5f);
        }

        private static void MakeShapes()
        {
            // The shared sprites are static, so every panel instance after the first reuses them.
            // sCircle stands for the whole set because all are assigned together below.
            if (sCircle != null)
            {
                return;
            }

            float px = 1f / 128f;   // one texel of a 256 texture, in -1..1 units
            // The edge sits at 1 - px, so the ramp ends half a texel inside the border rather than
            // being cut off by it.
            sCircle = Spr(Tex(256, (x, y) => new Color(1f, 1f, 1f, Edge(Mathf.Sqrt(x * x + y * y), 1f - px, px))));
            sRing = Spr(Tex(256, (x, y) =>
            {
                float r = Mathf.Sqrt(x * x + y * y);
                // Solid from radius 0.86 out to the outer edge: coverage inside the outer circle
                // times coverage outside the inner one.
                return new Color(1f, 1f, 1f, Edge(r, 1f - px, px) * (1f - Edge(r, 0.86f, px)));
            }));
            sCd = Spr(Tex(512, (x, y) =>
            {
                float r = Mathf.Sqrt(x * x + y * y);
                float angle = Mathf.Atan2(y, x);
                // The angle term runs through the hue wheel twice per turn, and r * 0.3 shifts the
                // hue outward. Saturation 0.22 keeps the colours pale.
                Color hue = Color.HSVToRGB(Mathf.Repeat(angle / (Mathf.PI * 2f) * 2f + r * 0.3f, 1f), 0.22f, 1f);
                // cos(2·angle) makes two bright lobes facing each other across the disc. That
                // mirror weight moves the blend toward hue from 0.35 up to 0.75.
                float mirror = 0.5f + 0.5f * Mathf.Cos(angle * 2f + 0.6f);
                Color c = Color.Lerp(new Color(0.78f, 0.8f, 0.84f), hue, 0.35f + 0.4f * mirror);
                // Fine rings: brightness wobbles between 0.86 and 1.0 as r grows.
                c *= 0.93f + 0.07f * Mathf.Sin(r * 380f);
                if (r < 0.36f)
                {
                    c = Color.Lerp(c, new Color(0.9f, 0.92f, 0.95f), 0.5f);
                }
                // The 1/256 width is one texel of a 512 texture in -1..1 units. Inside r < 0.2,
                // alpha drops to 0.55, leaving the centre see-through.
                c.a = Edge(r, 1f, 1f / 256f) * (r < 0.2f ? 0.55f : 1f);
                return c;
            }));
            sVinyl = Spr(Tex(512, (x, y) =>
            {
                float r = Mathf.Sqrt(x * x + y * y);
                float angle = Mathf.Atan2(y, x);
                // Groove brightness stays between 0.07 and 0.105, rippling with radius.
                float groove = 0.07f + 0.035f * (0.5f + 0.5f * Mathf.Sin(r * 300f));
                // The 12th power narrows the cosine into two sharp lobes. (r - 0.38) * 4 fades the
                // glint in from radius 0.38 to full at 0.63, so the brightest texel reaches 0.105
                // + 0.18 = 0.285.
                float glint = Mathf.Pow(Mathf.Max(0f, Mathf.Cos(angle * 2f - 0.8f)), 12f) * 0.18f
                              * Mathf.Clamp01((r - 0.38f) * 4f);
                float v = groove + glint;
                return new Color(v, v, v, Edge(r, 1f, 1f / 256f));
            }));
            sSheen = Spr(Tex(256, (x, y) =>
            {
                float r = Mathf.Sqrt(x * x + y * y);
                // A straight gradient across the disc. At (-0.6, 0.8), top left, it clamps to full
                // (0.35). At the centre it is 0.175, and at (0.6, -0.8), bottom right, it reaches
                // 0.
                float light = Mathf.Clamp01(0.5f - 0.6f * (x * 0.6f - y * 0.8f)) * 0.35f;
                return new Color(1f, 1f, 1f, light * Edge(r, 1f - px, px));
            }));
            sRound = Spr(Tex(64, (x, y) =>
            {
                // The texture is 64 texels wide, so 32 is its half-width. inner = 8 is where the
                // corner curve starts. The alpha edge sits at 23.5 texels from that inner square.
                // Example: at the middle of the right edge, ax = 31.5 and ay = 0.5, so dx = 23.5,
                // dy = 0 and alpha = 0.5.
                float ax = Mathf.Abs(x) * 32f;   // texels from the centre
                float ay = Mathf.Abs(y) * 32f;
                float radius = 24f;
                float inner = 32f - radius;
                float dx = Mathf.Max(0f, ax - inner);
                float dy = Mathf.Max(0f, ay - inner);
                return new Color(1f, 1f, 1f, Edge(Mathf.Sqrt(dx * dx + dy * dy), radius - 0.5f, 1f));
            }), 31f);
            sArt = Tex(128, (x, y) =>
            {
                // t runs 0 at the bottom to 1 at the top. Above 0.45 the gradient blends coral
                // into orange; below, dark slate into coral.
                float t = (y + 1f) / 2f;
                Color c = t > 0.45f
                    ? Color.Lerp(new Color(0.91f, 0.44f, 0.32f), new Color(0.96f, 0.64f, 0.35f), (t - 0.45f) / 0.55f)
                    : Color.Lerp(new Color(0.24f, 0.25f, 0.36f), new Color(0.91f, 0.44f, 0.32f), t / 0.45f);
                float sx = x - 0.3f;
                float sy = y - 0.3f;
                // A pale disc of radius 0.3 (0.09 = 0.3²) centred at (0.3, 0.3), upper right.
                if (sx * sx + sy * sy < 0.09f)
                {
                    c = new Color(1f, 0.91f, 0.64f);
                }
                // A dark band along the bottom whose top edge is a sine wave, drawn last so it
                // covers the gradient and the disc.
                if (y < -0.45f + 0.25f * Mathf.Sin(x * 2.2f + 0.8f))
                {
                    c = new Color(0.17f, 0.18f, 0.26f);
                }
                return c;
            }, true);
        }

        /// <summary>
        /// Centred anchors, never a raycast target. Only sRound is switched to Sliced, so its
        /// 31-texel border applies; other sprites stretch whole.
        /// </summary>
        private Image Img(Transform parent, string name, Sprite sp, Color c)
        {
            RectTransform rt = Node(parent, name);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            Image image = rt.gameObject.AddComponent<Image>();
            image.sprite = sp;
            image.color = c;
            image.raycastTarget = false;
            if (sp == sRound)
            {
                image.type = Image.Type.Sliced;
            }
            return image;
        }

        // A picture inside a shape. Round pictures are not masked: Round cuts them.
        private RawImage MaskedArt(Transform parent, string name, Sprite shape, out RectTransform holder)
        {
            Image shapeImg = Img(parent, name, shape, Color.white);
            // Any non-circle shape becomes a stencil Mask with its own graphic hidden, so the
            // picture shows only inside the shape.
            if (shape != sCircle)
            {
                shapeImg.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            }
            else
            {
                // Circles get no Mask. The shape Image is kept fully transparent so nothing of it
                // draws over the picture.
                shapeImg.color = new Color(1f, 1f, 1f, 0f);
            }
            // holder returns the shape's rect so the caller can position it. The RawImage child is
            // stretched to fill it.
            holder = shapeImg.rectTransform;
            RectTransform artRt = Node(holder, "Art");
            Stretch(artRt);
            RawImage art = artRt.gameObject.AddComponent<RawImage>();
            art.raycastTarget = false;
            return art;
        }

        // The centre square of src, cut round. Textures that cannot be read come back as they are.
        private Texture Round(Texture src)
        {
            // Only one source/result pair is cached. Going from A to B and back to A redoes the
            // whole cut.
            if (src == roundOf && roundTex != null)
            {
                return roundTex;
            }
            Texture2D tex = src as Texture2D;
            // Render textures and unreadable textures are returned unchanged, and the cache is
            // left as it was.
            if (tex == null || !tex.isReadable)
            {
                return src;
            }
            // The single output texture is allocated once and then overwritten in place. A texture
            // returned earlier for another source will show the newest cut.
            roundOf = src;
            if (roundTex == null)
            {
                roundTex = new Texture2D(256, 256, TextureFormat.RGBA32, true)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Trilinear,
                    name = "IM round cover"
                };
            }
            // Takes the centred square of the source. For 400×300: side = 300, spanU = 0.75, spanV
            // = 1, u0 = 0.125, v0 = 0, so columns 50..350 are used.
            int side = Mathf.Min(tex.width, tex.height);
            float spanU = (float)side / tex.width;
            float spanV = (float)side / tex.height;
            float u0 = (1f - spanU) * 0.5f;
            float v0 = (1f - spanV) * 0.5f;
            float px = 1f / 128f;
            Color[] pixels = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float u = (x + 0.5f) / 256f;
                    float v = (y + 0.5f) / 256f;
                    float cx = u * 2f - 1f;
                    float cy = v * 2f - 1f;
                    Color c = tex.GetPixelBilinear(u0 + u * spanU, v0 + v * spanV);
                    // Multiplies the existing alpha, so pixels already transparent in the source
                    // stay transparent.
                    c.a *= Edge(Mathf.Sqrt(cx * cx + cy * cy), 1f - px, px);
                    pixels[y * 256 + x] = c;
                }
            }
            roundTex.SetPixels(pixels);
            // The second argument false keeps the result readable, unlike Tex's default.
            roundTex.Apply(true, false);
            return roundTex;
        }

        private static void TopLeft(RectTransform rt)
        {
            // Anchors at the parent's top-left corner with a centred pivot, which is the layout At
            // assumes.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
        }

        // Places a TopLeft rect by its left/top edge and size.
        private static void At(RectTransform rt, float left, float top, float w, float h)
        {
            // Example: left 10, top 20, w 100, h 40 gives anchoredPosition (60, -40). y is negated
            // because it grows downward from the top anchor.
            rt.anchoredPosition = new Vector2(left + w * 0.5f, -(top + h * 0.5f));
            rt.sizeDelta = new Vector2(w, h);
        }

        private void BuildCard()
        {
            // Must run first: Img reads sRound, sRing, sCd and the other sprites, which are null
            // until then.
            MakeShapes();
            card = Node(root, "NowPlayingCard");
            card.anchorMin = card.anchorMax = new Vector2(0f, 1f);
            card.pivot = new Vector2(0f, 1f);
            // A 400×92 card, 28 px in from the top-left corner, pivoted on its own top-left.
            card.anchoredPosition = new Vector2(28f, -28f);
            card.sizeDelta = new Vector2(400f, 92f);
            cardGroup = card.gameObject.AddComponent<CanvasGroup>();
            // Starts invisible, and its CanvasGroup blocks no raycasts and takes no input.
            cardGroup.alpha = 0f;
            cardGroup.blocksRaycasts = false;
            cardGroup.interactable = false;

            // Siblings draw in creation order, so Progress paints over Plate, and everything
            // created after them paints over both.
            cPlateImg = Img(card, "Plate", sRound, new Color(0.06f, 0.055f, 0.05f, 0.5f));
            cPlate = cPlateImg.rectTransform;
            TopLeft(cPlate);
            cPillFillImg = Img(card, "Progress", sRound, Color.white);
            cPillFill = cPillFillImg.rectTransform;
            TopLeft(cPillFill);

            // -------------------------------------------------------- the disc
            cDisc = Node(card, "Disc");
            TopLeft(cDisc);

            // The faint full ring behind, and the filled ring over it. Its fillAmount sets the
            // share of the ring shown, growing clockwise from the top.
            cRingBgImg = Img(cDisc, "RingBack", sRing, new Color(1f, 1f, 1f, 0.2f));
            cRingBg = cRingBgImg.rectTransform;
            cRingImg = Img(cDisc, "Ring", sRing, Color.white);
            cRing = cRingImg.rectTransform;
            cRingImg.type = Image.Type.Filled;
            cRingImg.fillMethod = Image.FillMethod.Radial360;
            cRingImg.fillOrigin = (int)Image.Origin360.Top;
            cRingImg.fillClockwise = true;

            // Everything that turns with the record - the printed pattern, the
            // picture, and the hole - lives under this one node.
            cSpin = Node(cDisc, "Spin");
            // Rotating this one node turns the pattern, label and hole together.
            cSpin.anchorMin = cSpin.anchorMax = new Vector2(0.5f, 0.5f);

            // The printed pattern, drawn - see sCd.
            cDiscImg = Img(cSpin, "Disc", sCd, Color.white);

            // The picture, sitting on top of it.
            cLabelArt = MaskedArt(cSpin, "Label", sCircle, out cLabel);

            // The hole: a flat disc painted over the middle.
            cHoleImg = Img(cSpin, "Hole", sCircle, new Color(0.9f, 0.88f, 0.84f, 1f));
            // Created after the label, so the hole paints over the picture's centre.
            cHole = cHoleImg.rectTransform;

            // The sheen sits above the turning layer and does not turn with it.
            Img(cDisc, "Sheen", sSheen, Color.white).rectTransform.anchorMin = new Vector2(0.5f, 0.5f);

            // ------------------------------------------------------------ the arm
            //
            // One unit: the stick, its pivot and the head move as one.
            cArm = Node(cDisc, "Arm");
            // Sits above the sheen, which was created before it, so the arm is drawn over the
            // disc's highlight.
            cArm.anchorMin = cArm.anchorMax = new Vector2(0.5f, 0.5f);
            // Rotating cArm about this top pivot swings the head while the pivot dot stays put.
            cArm.pivot = new Vector2(0.5f, 1f);    // the angle is measured about the TOP of the stick

            // A null sprite draws a plain rectangle. The stick stretches the arm's full height at
            // 4 px wide.
            Image stick = Img(cArm, "Stick", null, new Color(0.85f, 0.82f, 0.76f));
            stick.rectTransform.anchorMin = new Vector2(0.5f, 0f);
            stick.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            stick.rectTransform.sizeDelta = new Vector2(4f, 0f);

            // The pivot, at the top of the stick.
            Image pivot = Img(cArm, "Pivot", sCircle, new Color(0.78f, 0.75f, 0.7f));
            // Pinned to the arm's top edge, where the arm's pivot is.
            pivot.rectTransform.anchorMin = pivot.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            pivot.rectTransform.sizeDelta = new Vector2(14f, 14f);

            // The head, at the far end of the stick.
            Image head = Img(cArm, "Head", null, new Color(0.3f, 0.29f, 0.27f));
            // Pinned to the arm's bottom edge, the end that moves when the arm turns.
            head.rectTransform.anchorMin = head.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            head.rectTransform.sizeDelta = new Vector2(10f, 16f);

            // ----------------------------------------------- the cover & the dot
            cSquareArt = MaskedArt(card, "Cover", sRound, out cSquare);
            // Cover uses sRound, so MaskedArt gives it a Mask. The Dot below uses sCircle and has
            // none, so it needs a texture already cut round.
            TopLeft(cSquare);

            // Same as the cover, but circular.
            cDotArt = MaskedArt(card, "Dot", sCircle, out cDot);
            TopLeft(cDot);
            // A null sprite again, so a flat gold rectangle.
            cNoteImg = Img(card, "Stroke", null, Gold);
            cNote = cNoteImg.rectTransform;
            TopLeft(cNote);

            // --------------------------------------- the words, and the meter
            cTextBox = Node(card, "Words");
            TopLeft(cTextBox);
            // RectMask2D clips the title to this view. A title wider than the view is cut off at
            // the edge instead of spilling over the card.
            cTitleView = Node(cTextBox, "TitleView");
            cTitleView.anchorMin = cTitleView.anchorMax = new Vector2(0f, 1f);
            cTitleView.pivot = new Vector2(0f, 1f);
            cTitleView.gameObject.AddComponent<RectMask2D>();
            cTitle = Text(
                cTitleView, "", 23f, White, TextAlignmentOptions.MidlineLeft, new Vector2(0f, 0.5f), Vector2.zero,
                new Vector2(300f, 40f));
            // A left-middle pivot on a left-middle anchor lines the text's left edge up with the
            // view's left edge.
            cTitle.rectTransform.pivot = new Vector2(0f, 0.5f);
            cTitle.fontStyle = FontStyles.Bold;
            cArtist = Text(
                cTextBox, "", 17f, Cream, TextAlignmentOptions.MidlineLeft, new Vector2(0f, 1f), Vector2.zero,
                new Vector2(300f, 30f));
            cArtist.rectTransform.pivot = new Vector2(0f, 0.5f);
            cTime = Text(
                cTextBox, "", 15f, Faded, TextAlignmentOptions.MidlineLeft, new Vector2(0f, 1f), Vector2.zero,
                new Vector2(200f, 26f));
            cTime.rectTransform.pivot = new Vector2(0f, 0.5f);
            // A 0.22-alpha white track behind the progress fill.
            cBarImg = Img(cTextBox, "Bar", null, new Color(1f, 1f, 1f, 0.22f));
            cBar = cBarImg.rectTransform;
            cBar.anchorMin = cBar.anchorMax = new Vector2(0f, 1f);
            cBar.pivot = new Vector2(0f, 0.5f);
            cBarFillImg = Img(cBar, "Fill", null, Color.white);
            cBarFill = cBarFillImg.rectTransform;
            // Both anchors start at x = 0 with zero offsets, so the fill is as wide as anchorMax.x
            // times the bar's width: 0 is empty, 1 is full.
            cBarFill.anchorMin = Vector2.zero;
            cBarFill.anchorMax = new Vector2(0f, 1f);
            cBarFill.offsetMin = cBarFill.offsetMax = Vector2.zero;

            // Four bars, each anchored and pivoted bottom-left so a taller bar grows upward from a
            // shared baseline.
            cEq = Node(card, "Bars");
            TopLeft(cEq);
            for (int i = 0; i < 4; i++)
            {
                cEqBars[i] = Img(cEq, "Bar" + i, null, Color.white);
                cEqBars[i].rectTransform.anchorMin = cEqBars[i].rectTransform.anchorMax = new Vector2(0f, 0f);
                cEqBars[i].rectTransform.pivot = new Vector2(0f, 0f);
            }

            // The card never takes a click.
            foreach (Graphic graphic in card.GetComponentsInChildren<Graphic>(true))
            {
                graphic.raycastTarget = false;
            }
        }

        /// <summary>
        /// Truncates to whole seconds and clamps negatives to 0. Minutes are not wrapped into
        /// hours: 125,400 ms gives "2:05", 3,725,000 ms gives "62:05", and 999 ms gives "0:00".
        /// </summary>
        private static string Clock(long ms)
        {
            long seconds = Math.Max(0L, ms / 1000L);
            return (seconds / 60L) + ":" + (seconds % 60L).ToString("00");
        }
    }
}
