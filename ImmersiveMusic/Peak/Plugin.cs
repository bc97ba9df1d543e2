/*
 * Sets up and runs the mod inside the game. Awake binds every config entry and builds the shared
 * objects on one persistent host object: the streaming clients, the music player, the
 * system-player follower, party and voice sharing, the lyric director and the panel. It then
 * routes every config change through ApplySettings, which copies the active style profile and the
 * config values into the director's style and the other components. A style is picked by id: an id
 * starting with "@" names a built-in preset, and any other id names a user style kept in the
 * StyleStore. Two one-time migrations run in Awake: old lyric-look keys become a style, and
 * per-app offsets become deltas on top of a default. Fonts are built from font files into cached
 * TextMeshPro assets that use the game font's shader and fall back to the game font, and Update
 * polls the hotkeys each frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ImmersiveMusic.Core;
using ImmersiveMusic.UnityLayer;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

using Object = UnityEngine.Object;

namespace ImmersiveMusic.Peak
{
    /// <summary>
    /// BepInEx finds this MonoBehaviour through the attribute and calls Awake once; the Guid below
    /// also names the Harmony instance that patches this assembly.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The Guid is the BepInEx plugin id and also the Harmony id passed to PatchAll in Awake.
        /// </summary>
        public const string Guid = "com.telbevex.immersivemusic";
        public const string Name = "ImmersiveMusic";
        /// <summary>
        /// Version goes into both the session log header and the "loaded" log line.
        /// </summary>
        public const string Version = "0.2.5";

        /// <summary>
        /// Set first thing in Awake. Static helpers such as FontsDir, SystemFont's logging and
        /// EnsureFont read it and check for null.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Read by T. Before Awake binds it the entry is null, and T then behaves as if it were
        /// Auto.
        /// </summary>
        internal static ConfigEntry<TextLanguage> Language;
        /// <summary>
        /// A key set to KeyCode.None is unbound, and Pressed never reports it.
        /// </summary>
        internal static ConfigEntry<KeyCode> PanelKey, PlayPauseKey, NextKey, PrevKey, LyricsKey, EarlierKey, LaterKey;
        /// <summary>
        /// Each entry is bound in Awake, and ApplySettings pushes most of them into the director,
        /// player, follower and party components whenever any config value changes.
        /// </summary>
        internal static ConfigEntry<bool> FaceYou, Smoke, ShowLyrics, Translation, SurfaceLyrics, WaitingDots, MatchWordTimed, DuckMusic, NowPlayingCard, SingAlong, FollowView, FollowSystem, FollowAnyApp, ShareMusic, HearTeammates, WalkLayout;
        internal static ConfigEntry<RepeatMode> Repeat;
        /// <summary>
        /// Each float is bound with an AcceptableValueRange in Awake, so BepInEx keeps the values
        /// inside those ranges.
        /// </summary>
        internal static ConfigEntry<float> TeammateVolume, LyricSize, LyricDistance, Volume, DuckAmount, SingAlongLead, MusicPulse, FollowOffset;
        /// <summary>
        /// A value below 2 makes MigrateAppOffsets rewrite AppOffsets once and then store 2.
        /// </summary>
        internal static ConfigEntry<int> OffsetFormat;

        // Your own lyric styles.
        internal StyleStore Styles;
        internal static ConfigEntry<string> ActiveStyle;      // a preset name, or the name of your own
        /// <summary>
        /// CarryOldStyleOver runs its migration only while this is below 2, and it always leaves it
        /// at 2.
        /// </summary>
        internal static ConfigEntry<int> StyleSchema;         // which version of the stored look this is
        internal static ConfigEntry<ChineseScript> Script;    // 简体 / 繁體 / 原文
        internal static ConfigEntry<CardLook> CardStyle;      // the corner card's look
        internal static ConfigEntry<CardProgress> CardBar;
        internal static ConfigEntry<CardAccent> CardColour;
        internal static ConfigEntry<float> CardCover, CardSize, CardOpacity, CardSpin, CardPlate;
        internal static ConfigEntry<bool> CardArtist, CardTime, CardScroll;
        internal static ConfigEntry<string> PreferredApp;   // only listen to this program; empty = any
        /// <summary>
        /// Each entry is split at its last colon, so "A:B:250" reads as app "A:B" with 250 ms.
        /// SetAppOffset strips '|' and ':' from names it writes.
        /// </summary>
        internal static ConfigEntry<string> AppOffsets;     // per-app lyric offsets in ms, Name:ms|Name:ms

        // Music that plays in the game's own voice chat, so people without the
        // mod hear it too.
        internal static ConfigEntry<bool> VoiceShare;
        /// <summary>
        /// Copied into Voice.Volume by ApplySettings. It allows up to 1.5, which is louder than the
        /// source.
        /// </summary>
        internal static ConfigEntry<float> VoiceShareVolume;
        /// <summary>
        /// While Voice is on, ApplySettings turns Party.Share off, so the two ways of sharing never
        /// run together.
        /// </summary>
        internal VoiceMusic Voice;

        /// <summary>
        /// Reads and writes its login from account.txt in the folder AccountDir returns. It is also
        /// Sources.Netease and Player.Client, so all three share one login.
        /// </summary>
        internal NeteaseClient Client;
        /// <summary>
        /// Holds the three clients and is handed to Player.Catalog.
        /// </summary>
        internal Sources Sources;
        /// <summary>
        /// A component on Host. It raises TrackChanged to OnTrackChanged and is driven by the
        /// hotkeys in Update.
        /// </summary>
        internal MusicPlayer Player;
        /// <summary>
        /// Gets the World, a LyricPlacer and a BeforeSpawn hook in Awake. ApplySettings rewrites
        /// its Style and placer settings.
        /// </summary>
        internal LyricDirector Director;
        internal PeakWorld World;
        internal PlayerPanel Panel;
        /// <summary>
        /// Inside this class the bare name System binds to this field rather than the namespace, so
        /// System.Send and System.Enabled below refer to the component.
        /// </summary>
        internal SystemPlayer System;
        /// <summary>
        /// Its Share, Listen and ListenVolume are set by ApplySettings once the component exists.
        /// </summary>
        internal PartyMusic Party;
        /// <summary>
        /// Every component of the mod is added to this object. DontDestroyOnLoad keeps it, and so
        /// all of them, alive across scene loads.
        /// </summary>
        internal GameObject Host;
        /// <summary>
        /// The texture of the current track's cover. OnTrackChanged destroys the previous one
        /// before storing a new one.
        /// </summary>
        internal Texture2D Cover;
        /// <summary>
        /// Started in Awake with a header naming the mod, game, Unity and OS versions and the start
        /// time.
        /// </summary>
        SessionLog sessionLog;

        // The old save, from before styles were stored as a name that may be your own.
        const string OldLook = "6. 歌词样式 / Lyric Style", OldLyrics = "2. 歌词 / Lyrics";
        /// <summary>
        /// Each row holds a section, a key and a style field name. Rows with an empty third entry
        /// are set by the explicit lines after the loop in CarryOldStyleOver, and every row is
        /// removed from the orphans at its end.
        /// </summary>
        static readonly string[][] OldKeys =
        {
            new[]{OldLyrics, "逐字效果 / Word Effect", "effect"}, new[]{OldLyrics, "立体字 / 3D Letters", ""},
            new[]{OldLyrics, "发光 / Glow", "glow"}, new[]{OldLyrics, "手绘抖动 / Wiggle", ""},
            new[]{OldLyrics, "按封面配色 / Colors From Cover", ""}, new[]{OldLook, "入场动画 / Entrance", "intro"},
            new[]{OldLook, "退场动画 / Exit", "outro"}, new[]{OldLook, "下沉上浮 / Sink And Rise", ""},
            new[]{OldLook, "长音效果 / Held Notes", "longnote"}, new[]{OldLook, "唱到时跳一下 / Hop When Sung", ""},
            new[]{OldLook, "已唱颜色 / Sung Colour", "fill"}, new[]{OldLook, "配色主题 / Colour Theme", "theme"},
            new[]{OldLook, "字体 / Font", "font"}, new[]{OldLook, "粗体 / Bold", "bold"}, new[]{OldLook, "斜体 / Italic", "italic"},
            new[]{OldLook, "描边 / Outline", ""}, new[]{OldLook, "阴影 / Shadow", ""}, new[]{OldLook, "立体厚度 / 3D Depth", ""},
            new[]{OldLook, "未唱部分亮度 / Unsung Brightness", ""}, new[]{OldLook, "翻译字号 / Translation Size", ""},
            new[]{OldLook, "字间距 / Letter Spacing", ""},
        };
        /// <summary>
        /// CurrentStyle returns this first, so while it is non-null it overrides ActiveStyle
        /// everywhere, including in ApplySettings and EnsureFont.
        /// </summary>
        internal StyleProfile StyleOverride;               // the style being previewed in the layout editor

        /// <summary>
        /// checkedFont is the last main font whose Chinese coverage was probed, so the probe runs
        /// once per main font. gameFont is the game's TextMeshPro font once found, used as a
        /// fallback and as the shader source.
        /// </summary>
        static TMP_FontAsset checkedFont, gameFont;
        /// <summary>
        /// A time gate on realtimeSinceStartup, so the search for the game font runs at most once
        /// every 2 seconds until the font is found.
        /// </summary>
        static float nextFontSearch;

        /// <summary>
        /// Cached by FindMusicGroup after the first successful match.
        /// </summary>
        static AudioMixerGroup musicGroup;

        /// <summary>
        /// Returns zh or en. An explicit Chinese or English setting wins. Auto follows the game's
        /// current language, where either Chinese variant picks zh and every other language picks
        /// en.
        /// </summary>
        internal static string T(string zh, string en)
        {
            var lang = Language == null ? TextLanguage.Auto : Language.Value;
            if (lang == TextLanguage.Chinese) return zh;
            if (lang == TextLanguage.English) return en;
            try
            {
                // An exception while reading the game's language lands in the catch, which returns
                // the Chinese text.
                var g = LocalizedText.CURRENT_LANGUAGE;
                return (g == LocalizedText.Language.CHINESE_SIMPLE || g == LocalizedText.Language.CHINESE_TRADITIONAL) ? zh : en;
            }
            catch { return zh; }
        }

        /// <summary>
        /// The palette of the current cover. It stays Palette.Default until a cover loads, and
        /// ApplySettings uses it only when the style's theme is Cover.
        /// </summary>
        internal CoverColors Colors = Palette.Default();
        /// <summary>
        /// The URL of the cover held in Cover, set together with it in OnTrackChanged.
        /// </summary>
        internal string CoverKey = "";

        /// <summary>
        /// The order of steps matters. Instance and the config entries exist before anything reads
        /// them, Director.Placer is set before the first ApplySettings, and the old style is
        /// carried over before that apply so the first look is already the migrated one.
        /// </summary>
        void Awake()
        {
            // Set before anything else, so static helpers called later in Awake, such as
            // EnsureFont through ApplySettings, can reach this instance.
            Instance = this;
            sessionLog = SessionLog.Start(Logger.SourceName, Name + " " + Version + ", PEAK " + Application.version
                + ", Unity " + Application.unityVersion + ", " + SystemInfo.operatingSystem
                + ", started " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // Config.Bind returns the saved value when the key exists in the file. Otherwise it
            // writes the default given here.
            Language = Config.Bind("0. 通用 / General", "语言 / Language", TextLanguage.Auto, "Auto = 跟随游戏语言 / follow the game.");
            PanelKey = Config.Bind("1. 按键 / Keys", "打开播放器 / Open Player", KeyCode.M, "打开 / 关闭播放器面板。Open / close the player panel.");
            // None is the default for these optional keys, so they do nothing until the user
            // assigns one.
            PlayPauseKey = Config.Bind("1. 按键 / Keys", "播放暂停 / Play Pause", KeyCode.None, "None = 不设。");
            NextKey = Config.Bind("1. 按键 / Keys", "下一首 / Next", KeyCode.None, "None = 不设。");
            PrevKey = Config.Bind("1. 按键 / Keys", "上一首 / Previous", KeyCode.None, "None = 不设。");
            LyricsKey = Config.Bind("1. 按键 / Keys", "歌词开关 / Toggle Lyrics", KeyCode.None, "None = 不设。");
            EarlierKey = Config.Bind("1. 按键 / Keys", "歌词提前 / Lyrics Earlier", KeyCode.None, "跟随电脑播放器时，这个播放器的歌词提前 0.1 秒。None = 不设。");
            LaterKey = Config.Bind("1. 按键 / Keys", "歌词推后 / Lyrics Later", KeyCode.None, "跟随电脑播放器时，这个播放器的歌词推后 0.1 秒。None = 不设。");
            // Binding under the OldLyrics section keeps these entries where earlier installs saved
            // them, so saved values are picked up unchanged.
            ShowLyrics = Config.Bind(OldLyrics, "显示 3D 歌词 / Show 3D Lyrics", true, "歌词漂浮在世界里 / lyrics float in the world.");
            Translation = Config.Bind(OldLyrics, "显示翻译 / Translation", true, "有翻译时显示在原文下面。");
            FaceYou = Config.Bind(OldLyrics, "始终面向你 / Always Face You", true,
                "开：空中的歌词一直正对你；关：歌词出现后固定朝向，像立在世界里的牌子（贴在岩壁上的歌词总是贴着岩壁）。");
            Smoke = Config.Bind(OldLyrics, "穿过时烟雾散开 / Smoke When Walked Through", true,
                "你或队友穿过歌词时，字像烟雾一样散开；离开后慢慢聚拢复原。关掉则歌词会主动躲开你。");
            SurfaceLyrics = Config.Bind(OldLyrics, "歌词贴岩壁 / Lyrics On Rock", true,
                "面前有平整的岩壁时，歌词像投影一样贴在上面（爬山时很常见）。");
            LyricSize = Config.Bind(OldLyrics, "字号（视角度数）/ Size (degrees)", 4.2f,
                new ConfigDescription("一行字占视野多少度，远近都一样大。", new AcceptableValueRange<float>(1.5f, 5f)));
            LyricDistance = Config.Bind(OldLyrics, "漂浮距离（米）/ Float Distance (m)", 6f,
                new ConfigDescription("空旷处歌词离你多远。", new AcceptableValueRange<float>(3f, 15f)));
            // Only the two earlier default sizes are raised to the new default of 4.2, and any
            // other value is kept. For example, 3.4 becomes 4.2 while 3.5 stays.
            // Mathf.Approximately allows for float rounding in the saved text.
            if (Mathf.Approximately(LyricSize.Value, 2.7f) || Mathf.Approximately(LyricSize.Value, 3.4f)) LyricSize.Value = 4.2f;   // old defaults
            WaitingDots = Config.Bind(OldLyrics, "间奏等待动画 / Waiting Dots", true, "前奏和长间奏时显示三个渐满的呼吸圆点。");
            MatchWordTimed = Config.Bind(OldLyrics, "匹配逐字歌词 / Match Word Timing", true,
                "这首歌只有整行歌词时，去网易云找同一首歌带逐字时间轴的版本对齐使用。");
            FollowView = Config.Bind(OldLyrics, "歌词跟随视角 / Lyrics Follow View", false,
                "关（默认）：一句歌词出现后就固定在世界里，你往前走或转身它都留在原地，下一句会出现在新的视野里。" +
                "开：空中的歌词始终跟着视角走，被挡住或甩到屏幕外会自己挪回来。");
            SingAlong = Config.Bind(OldLyrics, "跟唱：提前显示下一句 / Sing-along: Show Next Line Early", true,
                "下一句在开唱前就淡淡地出现在旁边，方便提前看词；轮到它时原地开始逐字亮起。");
            SingAlongLead = Config.Bind(OldLyrics, "跟唱提前秒数 / Sing-along Lead (s)", 1.5f,
                new ConfigDescription("下一句提前多久出现。", new AcceptableValueRange<float>(0.5f, 4f)));
            MusicPulse = Config.Bind(OldLyrics, "随音乐律动 / Pulse With The Music", 1f,
                new ConfigDescription("正在唱的那句随低音鼓点轻微起伏。0 = 关。",
                    new AcceptableValueRange<float>(0f, 2f)));
            WalkLayout = Config.Bind(OldLyrics, "走路时歌词放远 / Lyrics Ahead While Walking", true,
                "在平地上走动时，歌词放到前方更远处的侧边，排成一行：先唱的离你近，后面的更远，不会一下就走过去。");
            NowPlayingCard = Config.Bind(OldLyrics, "正在播放卡片 / Now Playing Card", true, "左上角显示封面、歌名和进度。");

            // CurrentStyleId falls back to "@default" whenever the saved name matches neither a
            // preset nor a user style.
            ActiveStyle = Config.Bind(OldLook, "当前风格 / Active Style", "@default",
                "以 @ 开头是内置风格（@default @flow @tint @neon @cinema @brush @gold @hollow @minimal），否则是你自己的风格名。在面板「设置」里切换和编辑；你的风格存在 ImmersiveMusic/styles.txt，一行一个分享码。");
            // Starts at 0 on a fresh install, so CarryOldStyleOver runs once there too. On a fresh
            // install it finds no old keys and adds no style.
            StyleSchema = Config.Bind(OldLook, "样式存档版本 / Style Schema", 0, "内部使用，不要改。");
            Script = Config.Bind(OldLook, "简繁转换 / Chinese Script", ChineseScript.Original,
                "Original = 歌词原样；Simplified = 统一转成简体；Traditional = 统一转成繁体（逐字转换）。");
            CardStyle = Config.Bind("7. 左上角卡片 / Corner Card", "样式 / Style", CardLook.Cd, "Cd = 转动的光盘；Vinyl = 黑胶唱机；Cover = 封面卡片；Pill = 胶囊；Text = 只有文字。");
            CardCover = Config.Bind("7. 左上角卡片 / Corner Card", "封面占比 / Cover Share", 0.4f,
                new ConfigDescription("光盘 / 唱片中间的封面占直径多少，1 = 封面铺满整张盘。", new AcceptableValueRange<float>(0.2f, 1f)));
            CardBar = Config.Bind("7. 左上角卡片 / Corner Card", "进度显示 / Progress", CardProgress.Ring,
                "Ring = 盘外一圈环；Bar = 文字下一条线；Arm = 唱臂；Time = 只显示时间；None = 不显示。");
            CardSize = Config.Bind("7. 左上角卡片 / Corner Card", "大小 / Size", 1f, new ConfigDescription("", new AcceptableValueRange<float>(0.6f, 1.6f)));
            CardOpacity = Config.Bind("7. 左上角卡片 / Corner Card", "透明度 / Opacity", 1f, new ConfigDescription("", new AcceptableValueRange<float>(0.3f, 1f)));
            CardSpin = Config.Bind("7. 左上角卡片 / Corner Card", "转速 / Spin", 1f, new ConfigDescription("光盘转多快，0 = 不转。", new AcceptableValueRange<float>(0f, 3f)));
            CardPlate = Config.Bind("7. 左上角卡片 / Corner Card", "底板 / Backing", 0f, new ConfigDescription("文字后面垫的深色底板，0 = 没有（封面卡片和胶囊自带底板）。", new AcceptableValueRange<float>(0f, 0.9f)));
            CardColour = Config.Bind("7. 左上角卡片 / Corner Card", "强调色 / Accent", CardAccent.Cover,
                "进度的颜色：Cover = 封面取色；White = 白；Gold = 金。");
            CardArtist = Config.Bind("7. 左上角卡片 / Corner Card", "显示歌手 / Artist", true, "");
            CardTime = Config.Bind("7. 左上角卡片 / Corner Card", "显示时间 / Time", true, "");
            CardScroll = Config.Bind("7. 左上角卡片 / Corner Card", "长歌名滚动 / Scroll Long Titles", true, "关 = 太长的歌名用省略号。");
            // Copied to System.Preferred by ApplySettings, with null turned into "".
            PreferredApp = Config.Bind("4. 其他播放器 / Other Players", "指定播放器 / Preferred App", "",
                "只监听这个程序（留空 = 谁在播放听谁）。在面板的「监听」页里点选即可。");
            // Read through AppOffsetOf and written through SetAppOffset. It holds only the user's
            // part on top of DefaultAppOffset.
            AppOffsets = Config.Bind("4. 其他播放器 / Other Players", "各播放器歌词偏移 / Per App Offsets", "",
                "每个播放器单独的歌词偏移（毫秒），格式 名称:毫秒|名称:毫秒。在「监听」页里调。");

            // One of the three conditions in ListeningWanted, which sets System.Enabled.
            FollowSystem = Config.Bind("4. 其他播放器 / Other Players", "跟随电脑上的播放器 / Follow Music Apps", true,
                "电脑上的 Apple Music、QQ音乐、酷狗、网易云客户端、Spotify 等在放歌时，在游戏里显示它的歌词（声音由那个软件自己放）。要在面板首页那一排选了「监听」才会开始；游戏内正在放歌时不跟随。");
            // The default of 1 makes new installs pass through MigrateAppOffsets too. With an
            // empty AppOffsets that pass just writes "" and stores 2.
            OffsetFormat = Config.Bind("4. 其他播放器 / Other Players", "偏移格式 / Offset Format", 1, "内部用：2 表示各播放器偏移只存你自己调的部分。Internal.");
            // ApplySettings turns seconds into whole milliseconds: 0.25 becomes 250 and -1.5
            // becomes -1500.
            FollowOffset = Config.Bind("4. 其他播放器 / Other Players", "歌词偏移（秒）/ Lyric Offset (s)", 0f,
                new ConfigDescription("跟随别的播放器时，歌词比声音慢就调大，快就调小。", new AcceptableValueRange<float>(-5f, 5f)));
            FollowAnyApp = Config.Bind("4. 其他播放器 / Other Players", "跟随任何程序 / Follow Any App", false,
                "开：浏览器、视频播放器等任何有媒体会话的程序也跟随。默认只认音乐软件。");

            // Applied to Player.Volume once in Awake and again on every ApplySettings.
            Volume = Config.Bind("3. 声音 / Audio", "音量 / Volume", 0.8f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 1f)));
            Repeat = Config.Bind("3. 声音 / Audio", "播放模式 / Play Mode", RepeatMode.List, "List = 列表循环，One = 单曲循环，Shuffle = 随机播放，Order = 顺序播放（放完列表就停）。");
            ShareMusic = Config.Bind("5. 联机 / Multiplayer", "让队友听到我放的歌 / Share My Music", true,
                "开：你在游戏里放的歌，装了本 mod 的队友也能听到，声音从你的角色身上传出，离远了变小。");
            HearTeammates = Config.Bind("5. 联机 / Multiplayer", "听队友放的歌 / Hear Teammates Music", true,
                "开：队友放歌时，从他们的角色身上听到。");
            TeammateVolume = Config.Bind("5. 联机 / Multiplayer", "队友音乐音量 / Teammates Volume", 0.7f,
                new ConfigDescription("你自己在放歌时会再自动压低。", new AcceptableValueRange<float>(0f, 1f)));
            // When on, ApplySettings also turns Party.Share off.
            VoiceShare = Config.Bind("5. 联机 / Multiplayer", "通过语音分享音乐 / Share Through Voice Chat", false,
                "开：你在游戏里放的歌混进游戏自带的语音，没装本 mod 的队友也能听到（语音音质、单声道）。" +
                "开着时不再用上面的方式同步，避免装了 mod 的队友听到两遍。没在说话时你的麦克风不会被传出去。");
            VoiceShareVolume = Config.Bind("5. 联机 / Multiplayer", "语音里的音乐音量 / Music Volume In Voice", 0.6f,
                new ConfigDescription("混进语音的音乐有多响。", new AcceptableValueRange<float>(0.1f, 1.5f)));
            DuckMusic = Config.Bind("3. 声音 / Audio", "压低游戏音乐 / Duck Game Music", true, "放歌时把游戏自带的背景音乐压低。");
            DuckAmount = Config.Bind("3. 声音 / Audio", "压低到 / Duck To", 0.15f, new ConfigDescription("游戏音乐压到原来的多少。", new AcceptableValueRange<float>(0f, 1f)));

            // Created before any component, since every AddComponent below attaches to it.
            Host = new GameObject(Name);
            DontDestroyOnLoad(Host);
            // The Jobs runner gets its log and host here, before RefreshAccount and OnTrackChanged
            // call Jobs.Run.
            Jobs.Log = s => Logger.LogInfo(s);
            Jobs.Ensure(Host);

            // Keep logins in the user's local app data folder, so a mod update or a
            // changed Unity data path can never lose them; move any old ones there.
            var accountDir = AccountDir();

            // The login file sits in the local folder that AccountDir prepared and into which it
            // moved any older file.
            Client = new NeteaseClient(Path.Combine(accountDir, "account.txt")) { Log = s => Logger.LogInfo(s) };
            // The player gets the same language rule as the rest of the mod.
            MusicPlayer.T = T;
            Player = Host.AddComponent<MusicPlayer>();
            Player.Client = Client;
            // Netease is the same Client object as Player.Client, so a login made through either
            // one is shared.
            Sources = new Sources
            {
                Netease = Client,
                Qq = new QqClient(Path.Combine(accountDir, "account-qq.txt")) { Log = s => Logger.LogInfo(s) },
                Kugou = new KugouClient(Path.Combine(accountDir, "account-kugou.txt")) { Log = s => Logger.LogInfo(s) },
            };
            Player.Catalog = Sources;
            Sources.Log = s => Logger.LogInfo(s);

            // Raises the thread pool minimums to at least 16 worker and 16 IO threads and never
            // lowers them. A minimum of 8 becomes 16, and 32 stays 32. Threads up to the minimum
            // start on demand without the pool's gradual ramp-up.
            ThreadPool.GetMinThreads(out var minWorkers, out var minIo);
            ThreadPool.SetMinThreads(Math.Max(minWorkers, 16), Math.Max(minIo, 16));

            // Assigned as a delegate, so the mixer group is looked up when the player asks for it.
            // FindMusicGroup caches the group once found.
            Player.MixerGroup = FindMusicGroup;
            Player.Volume = Volume.Value;
            // Every track change starts a cover download through OnTrackChanged.
            Player.TrackChanged += OnTrackChanged;

            System = Host.AddComponent<SystemPlayer>();
            System.Player = Player;
            System.Log = s => Logger.LogInfo(s);
            // The bridge program is expected beside the plugin DLL. If the directory is null, the
            // path becomes the bare file name.
            System.BridgePath = Path.Combine(Path.GetDirectoryName(Info.Location) ?? "", "ImmersiveMusic.Bridge.exe");
            // Commands from the player are forwarded to the system-player follower.
            Player.FollowCommand = c => System.Send(c);
            // The default for Apple Music is 1000 ms. The saved entry keeps only
            // the part you change on top of it.
            MigrateAppOffsets();
            // The total offset is the default plus the user's delta. For example, 1000 + (-200)
            // gives 800 ms for the one app with a default, and any other app gets just its delta.
            System.AppOffset = app => DefaultAppOffset(app) + AppOffsetOf(app);
            Party = Host.AddComponent<PartyMusic>();
            Party.Log = s => Logger.LogInfo(s);
            Voice = Host.AddComponent<VoiceMusic>();
            Voice.Log = s => Logger.LogInfo(s);

            World = new PeakWorld();
            Director = Host.AddComponent<LyricDirector>();
            Director.World = World;
            // ApplySettings needs a placer before it can change its settings.
            Director.Placer = new LyricPlacer(World, new PlacerSettings());
            Director.Log = s => Logger.LogInfo(s);

            // Where your own styles are kept, one share code per line.
            Styles = new StyleStore(Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, Name), "styles.txt"))
            {
                Log = s => Logger.LogInfo(s),
            };
            // Needs Styles to exist for Styles.Add. It runs before the first ApplySettings so that
            // apply already uses the carried-over style.
            CarryOldStyleOver();
            // Runs before each lyric spawn, so the font and the materials for the current
            // Director.Style are ready before any text exists.
            Director.BeforeSpawn = () =>
            {
                EnsureFont();
                LyricText.PrepareMaterials(Director.Style);    // before the text exists
            };

            // The first apply of all settings. After it, any config change, including ones made in
            // code such as ActiveStyle.Value in SelectStyle, reapplies everything.
            ApplySettings();
            Config.SettingChanged += (s, e) => ApplySettings();

            // The panel is added after the first ApplySettings, so ListeningWanted returned false
            // on that call, and System.Enabled stays false until the next apply.
            Panel = Host.AddComponent<PlayerPanel>();
            Host.AddComponent<Ducker>();

            // Applies every Harmony patch class in this assembly under the plugin Guid.
            new Harmony(Guid).PatchAll(Assembly.GetExecutingAssembly());
            // Only a saved login triggers the background account lookup at start.
            if (Client.LoggedIn) RefreshAccount();
            // Probe.Status gets StatusForProbe as its source of the current play and login state.
            Probe.Status = StatusForProbe;
            SelfTest.MaybeStart(this);
            Logger.LogInfo(Name + " " + Version + " loaded" + (Client.LoggedIn ? " (logged in)" : ""));
        }

        /// <summary>
        /// Returns the mod's folder under local app data. Each old account file found in the config
        /// folder is copied over only if the new folder lacks it, and is then deleted either way,
        /// so an existing file in the new folder wins. On any IO error the warning is logged and
        /// the path is still returned.
        /// </summary>
        string AccountDir()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name);
            var old = Path.Combine(BepInEx.Paths.ConfigPath, Name);
            try
            {
                Directory.CreateDirectory(dir);
                foreach (var f in new[] { "account.txt", "account-qq.txt", "account-kugou.txt" })
                {
                    var from = Path.Combine(old, f);
                    var to = Path.Combine(dir, f);
                    if (File.Exists(from))
                    {
                        if (!File.Exists(to)) File.Copy(from, to);
                        File.Delete(from);
                    }
                }
            }
            catch (Exception e) { Logger.LogWarning("account folder: " + e.Message); }
            return dir;
        }

        /// <summary>
        /// Builds a snapshot for Probe. Source "qq" maps to "qq", "kg" maps to "kugou", and every
        /// other source, including "", maps to "netease". "follow" is true while the follower
        /// reports a title.
        /// </summary>
        Dictionary<string, object> StatusForProbe()
        {
            var c = Player == null ? null : Player.Current;
            return new Dictionary<string, object>
            {
                {"playing", Player != null && Player.State == PlayState.Playing},
                {"src", c == null ? "" : c.Source == "qq" ? "qq" : c.Source == "kg" ? "kugou" : "netease"},
                {"follow", System != null && !string.IsNullOrEmpty(System.Title)},
                {"netease", Client != null && Client.LoggedIn},
                {"qq", Sources != null && Sources.Qq != null && Sources.Qq.LoggedIn},
                {"kugou", Sources != null && Sources.Kugou != null && Sources.Kugou.LoggedIn},
            };
        }

        /// <summary>
        /// Set by RefreshAccount. It is null when the lookup returned nothing.
        /// </summary>
        internal Account Me;

        /// <summary>
        /// Runs Client.GetAccount through Jobs and handles the result in the callback. A null
        /// result while Client still counts as logged in is logged as an expired login. The panel
        /// is told in every case, so it can redraw.
        /// </summary>
        internal void RefreshAccount()
        {
            Jobs.Run(() => Client.GetAccount(), a =>
            {
                Me = a;
                if (a == null && Client.LoggedIn)
                {
                    Logger.LogWarning("NetEase login expired: the panel asks to scan again");
                }
                if (Panel != null) Panel.AccountChanged();
            }, null);
        }

        // The look you are using. A built-in style sits in its own code, so a
        // style you edit while one of them is selected becomes your own.
        internal string CurrentStyleId()
        {
            // A null entry or value counts as "". Ids starting with "@" are looked up among the
            // presets, and every other id among the user styles.
            var v = ActiveStyle == null ? "" : ActiveStyle.Value ?? "";
            // For example, "@neon" is kept if that preset exists, while a user style name that is
            // no longer in styles.txt falls back to "@default".
            if (v.StartsWith("@") ? StylePresets.Find(v) != null : Styles != null && Styles.Find(v) != null) return v;
            return "@default";
        }

        internal StyleProfile CurrentStyle()
        {
            // A preview in the layout editor wins over the saved selection.
            if (StyleOverride != null) return StyleOverride;
            var id = CurrentStyleId();
            // CurrentStyleId has already confirmed the id, except for "@default", which it returns
            // without a lookup.
            return id.StartsWith("@") ? StylePresets.Find(id).Profile : Styles.Find(id);
        }

        /// <summary>
        /// True when the selected id names a preset. StyleOverride plays no part here.
        /// </summary>
        internal bool IsBuiltIn { get { return CurrentStyleId().StartsWith("@"); } }

        /// <summary>
        /// A preset id gives the preset's localized name. Any other id, such as a user style name,
        /// is returned as it is.
        /// </summary>
        internal static string StyleName(string id)
        {
            var p = StylePresets.Find(id);
            return p == null ? id : T(p.NameZh, p.NameEn);
        }

        /// <summary>
        /// Lists presets first in StylePresets.All order, then user styles in the order Styles.User
        /// holds them.
        /// </summary>
        internal List<string> StyleIds()
        {
            var ids = new List<string>();
            foreach (var p in StylePresets.All) ids.Add(p.Id);
            foreach (var p in Styles.User) ids.Add(p.Name);
            return ids;
        }

        /// <summary>
        /// Changing the value raises SettingChanged, which calls ApplySettings. Setting an equal
        /// value raises nothing, so the else branch applies explicitly and a reselect still
        /// refreshes the look.
        /// </summary>
        internal void SelectStyle(string id)
        {
            if (ActiveStyle.Value != id) ActiveStyle.Value = id;   // the Changed event applies it
            else ApplySettings();
        }

        /// <summary>
        /// Clones CurrentStyle, which includes a StyleOverride if one is set. SelectStyle reads
        /// p.Name after Styles.Add, so the selection uses whatever name the profile holds once
        /// stored.
        /// </summary>
        internal StyleProfile CopyStyle(string name)
        {
            var p = CurrentStyle().Clone();
            p.Name = name;
            Styles.Add(p);
            SelectStyle(p.Name);
            return p;
        }

        // The style to change: the one you are using, or a copy of a built-in.
        internal StyleProfile EditableStyle(out string copiedAs)
        {
            copiedAs = null;
            if (IsBuiltIn)
            {
                var p = CopyStyle(StyleName(CurrentStyleId()) + T(" 改", " edit"));
                copiedAs = p.Name;
                return p;
            }
            return CurrentStyle();
        }

        /// <summary>
        /// Called after a profile has been edited in place. It writes styles.txt first, then
        /// reapplies so the edit shows at once.
        /// </summary>
        internal void StyleChanged()
        {
            Styles.Save();
            ApplySettings();
        }

        /// <summary>
        /// Reads the orphaned entries of the ConfigFile by reflection: values in the file that no
        /// Bind has claimed. It returns null if the property is missing or is not that dictionary
        /// type.
        /// </summary>
        Dictionary<ConfigDefinition, string> Orphans()
        {
            var f = typeof(ConfigFile).GetProperty("OrphanedEntries",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return f == null ? null : f.GetValue(Config, null) as Dictionary<ConfigDefinition, string>;
        }

        // Carry the old lyric-look settings over as a style once, so upgrading
        // does not change how the lyrics look.
        void CarryOldStyleOver()
        {
            // The migration runs only once per config file.
            if (StyleSchema.Value >= 2) return;
            // The old keys are no longer bound, so their saved values are reachable only as
            // orphans.
            var orphans = Orphans();
            // The old settings cannot be read: give up on carrying them over.
            if (orphans == null) { Logger.LogWarning("lyric style: cannot read the old settings"); StyleSchema.Value = 2; return; }

            // Returns the trimmed saved text for a section and key, or null when the file has no
            // such entry.
            Func<string, string, string> old = (sec, key) =>
            {
                string v;
                return orphans.TryGetValue(new ConfigDefinition(sec, key), out v) ? (v ?? "").Trim() : null;
            };
            // Maps "Low" and "High" to the given values, and anything else, a missing key
            // included, to the middle value. For example, Outline "High" gives 0.25.
            Func<string, string, float, float, float, float> three =
                (sec, key, low, normal, high) => { var v = old(sec, key); return v == "Low" ? low : v == "High" ? high : normal; };
            // A missing key gives the default. Otherwise only a case-insensitive "true" counts as
            // on.
            Func<string, string, bool, bool> flag =
                (sec, key, def) => { var v = old(sec, key); return v == null ? def : string.Equals(v, "true", StringComparison.OrdinalIgnoreCase); };

            // Starts from a fresh profile, so every value the old file lacks keeps the current
            // default.
            var p = new StyleProfile();
            // Rows that name a style field are parsed with that field's own parser. An unreadable
            // or missing value leaves the default untouched.
            foreach (var c in OldKeys)
            {
                var s = old(c[0], c[1]);
                var f = StyleFields.Find(c[2]);
                object v;
                if (s != null && f != null && f.TryParse(s, out v)) f.Set(p, v);
            }
            // The three outline levels map to 0, 0.12 and 0.25.
            p.Outline = three(OldLook, "描边 / Outline", 0f, 0.12f, 0.25f);
            // A missing outline key means the install predates outlines, so 0 replaces the middle
            // value of 0.12 that three returned.
            if (old(OldLook, "描边 / Outline") == null) p.Outline = 0f;         // the very first settings carried no outline
            p.Shadow = three(OldLook, "阴影 / Shadow", 0f, 0.7f, 1f);
            // 3D letters switched off gives a depth of 0. Otherwise the Low, middle and High
            // depths are 3, 6 and 9 layers.
            p.Depth = !flag(OldLyrics, "立体字 / 3D Letters", true) ? 0 : (int)three(OldLook, "立体厚度 / 3D Depth", 3, 6, 9);
            p.Unsung = three(OldLook, "未唱部分亮度 / Unsung Brightness", 0.25f, 0.42f, 0.65f);
            p.TrScale = three(OldLook, "翻译字号 / Translation Size", 0.55f, 0.66f, 0.8f);
            p.Spacing = three(OldLook, "字间距 / Letter Spacing", -3f, 0f, 8f);
            // The old switches carry fixed amounts: Sink And Rise gives 0.1, Hop gives 1 and
            // Wiggle gives 0.55. All three default to on when missing.
            p.Float = flag(OldLook, "下沉上浮 / Sink And Rise", true) ? 0.1f : 0f;
            p.Hop = flag(OldLook, "唱到时跳一下 / Hop When Sung", true) ? 1f : 0f;
            p.Wiggle = flag(OldLyrics, "手绘抖动 / Wiggle", true) ? 0.55f : 0f;
            // Only an old install, which had no theme setting, that had turned
            // the cover colours off becomes a theme; nobody who has set one loses it.
            if (p.Theme == ColorTheme.Cover && !flag(OldLyrics, "按封面配色 / Colors From Cover", true))
                p.Theme = ColorTheme.WarmWhite;

            // A style is made only when the carried look differs from a fresh profile. Otherwise
            // nothing is added and ActiveStyle keeps its value.
            if (!p.SameLook(new StyleProfile()))
            {
                p.Name = T("我的旧设置", "My old look");
                Styles.Add(p);
                ActiveStyle.Value = p.Name;
                Logger.LogInfo("lyric style: the old settings became " + p.ToCode());
            }
            // Drops every old key from the orphans before saving.
            foreach (var c in OldKeys) orphans.Remove(new ConfigDefinition(c[0], c[1]));   // the old file is not written again
            // Marks the migration done and saves, so the next start skips it.
            StyleSchema.Value = 2;
            Config.Save();
        }

        /// <summary>
        /// Copies the style and config into the live components. It reads CurrentStyle, so a
        /// StyleOverride preview shows the same way a saved style does.
        /// </summary>
        internal void ApplySettings()
        {
            var s = CurrentStyle();
            var ps = Director.Placer.S;
            // The lyric line's angular size is the configured degrees times the style's size
            // factor. For example, 4.2 × 1.2 gives 5.04 degrees.
            ps.LineAngle = LyricSize.Value * s.Size;
            ps.PreferredDistance = LyricDistance.Value;
            ps.AllowSurface = SurfaceLyrics.Value;
            var st = Director.Style;
            st.Smoke = Smoke.Value;
            Director.FacePlayer = FaceYou.Value;
            st.Translation = Translation.Value;

            st.Effect = s.Effect;
            st.Intro = s.Intro;
            st.Outro = s.Outro;
            st.LongNote = s.LongNote;
            st.Fill = s.Fill;
            st.Bold = s.Bold;
            st.Italic = s.Italic;
            st.Glow = s.Glow;
            // Float is on whenever the amount is above zero, and the amount is passed along as it
            // is.
            st.Float = s.Float > 0f; st.FloatAmount = s.Float;
            st.Hop = s.Hop;
            // The Pop effect multiplies the wiggle by 1.8181818, so a wiggle of 0.55 becomes about
            // 1.0 under Pop and stays 0.55 otherwise.
            var wig = s.Wiggle * (s.Effect == LyricEffect.Pop ? 1.8181818f : 1f);
            st.Wiggle = wig > 0f; st.WiggleAmount = wig;
            st.Outline = s.Outline;
            st.Shadow = s.Shadow;
            st.Spacing = s.Spacing;
            st.UnplayedAlpha = s.Unsung;
            st.TranslationScale = s.TrScale;
            st.TranslationAlpha = s.TrAlpha;
            st.GhostAlpha = s.Ghost;
            st.DepthLayers = s.Depth;
            st.Skin = s.Skin;
            st.Feather = s.Feather;
            st.Shine = s.Shine;
            st.Flicker = s.Flicker;
            st.Underline = s.Underline;
            st.Halo = s.Halo;
            st.HaloTravel = s.HaloTravel;
            st.HaloSize = s.HaloSize;
            st.ShadowSize = s.ShadowSize;
            st.Scrim = s.Scrim;
            st.Dof = s.Dof;
            st.Spring = s.Spring;
            st.LongAmount = s.LongAmount;
            st.Weight = s.Weight;

            // Convert the lyrics to the chosen Chinese script.
            LyricText.Convert = Script.Value == ChineseScript.Simplified ? (Func<string, string>)Chinese.ToSimplified
                : Script.Value == ChineseScript.Traditional ? (Func<string, string>)Chinese.ToTraditional : x => x;

            // Colour follows the cover when there is one; a chosen theme always wins.
            var tc = s.Theme != ColorTheme.Cover ? ThemeColors(s.Theme) : Colors;
            // Each base colour is pulled toward white by the style's tint through Tinted.
            st.Color = Tinted(tc.Text, s.Tint);
            st.Highlight = Tinted(tc.Highlight, s.Tint);
            st.TranslationColor = Tinted(tc.Translation, s.Tint);
            // A theme with no gradient uses the default one. The existing array is reused and
            // overwritten in place, and a new one is made only when the length changes.
            var src = tc.Gradient ?? Palette.Default().Gradient;
            if (st.Gradient == null || st.Gradient.Length != src.Length) st.Gradient = new Color[src.Length];
            for (int i = 0; i < src.Length; i++) st.Gradient[i] = Tinted(src[i], s.Tint);
            // Glow draws at every point of the sweep, so averaging the colours
            // turns it grey; it keeps the theme's tone instead.
            var cg = ToColor(tc.Glow); cg.a = 0.55f; st.GlowColor = cg;
            // The depth colour keeps the accent's hue, clamps its saturation to 0.45–0.85 and
            // fixes its value at 0.42. An accent saturation of 0.2 becomes 0.45.
            float dh, dsat, dv; Palette.ToHsv(tc.Accent.R, tc.Accent.G, tc.Accent.B, out dh, out dsat, out dv);
            st.DepthColor = ToColor(Palette.FromHsv(dh, Mathf.Clamp(dsat, 0.45f, 0.85f), 0.42f));
            // White clears the halo gradient. Custom uses one parsed hex colour, with white if it
            // cannot be read. Every other choice uses the theme gradient with the tint raised by
            // 0.25 and capped at 1, so a tint of 0.5 becomes 0.75.
            switch (s.HaloColor)
            {
                case HaloColor.White: st.HaloGradient = null; break;
                case HaloColor.Custom: st.HaloGradient = new[] { HexColor(s.HaloCustom, Color.white) }; break;
                default:
                    st.HaloGradient = new Color[src.Length];
                    for (int i = 0; i < src.Length; i++) st.HaloGradient[i] = Tinted(src[i], Mathf.Min(1f, s.Tint + 0.25f));
                    break;
            }
            // A near-black colour used for the outline unless the style asks for the theme accent
            // or for a custom hex that parses.
            var fallback = new Color(0.05f, 0.04f, 0.035f);
            st.OutlineColor = s.OutlineColor == EdgeColor.Theme ? ToColor(tc.Accent)
                : s.OutlineColor == EdgeColor.Custom ? HexColor(s.OutlineCustom, fallback) : fallback;
            // With TrueColour on, the text, highlight, translation and outline colours and both
            // gradients are converted from gamma to linear values. The glow and depth colours are
            // left as they are.
            if (s.TrueColour)
            {
                st.Color = st.Color.linear;
                st.Highlight = st.Highlight.linear;
                st.TranslationColor = st.TranslationColor.linear;
                st.OutlineColor = st.OutlineColor.linear;
                for (int i = 0; i < st.Gradient.Length; i++) st.Gradient[i] = st.Gradient[i].linear;
                if (st.HaloGradient != null) for (int i = 0; i < st.HaloGradient.Length; i++) st.HaloGradient[i] = st.HaloGradient[i].linear;
            }
            // Increases on every apply, whatever changed.
            st.Version++;
            Director.Show = ShowLyrics.Value;
            Director.Preview = SingAlong.Value;
            Director.Dots = WaitingDots.Value;
            Director.FollowView = FollowView.Value;
            // The follower is enabled only while ListeningWanted holds.
            System.Enabled = ListeningWanted();
            // The cast truncates toward zero, so 0.2504 seconds becomes 250 ms.
            Player.FollowOffsetMs = (long)(FollowOffset.Value * 1000f);
            System.AnyApp = FollowAnyApp.Value;
            System.Preferred = PreferredApp.Value ?? "";
            // Called after AnyApp and Preferred are set, so the follower's offset is refreshed
            // with the new settings in place.
            System.RefreshOffset();
            Director.PreviewLeadMs = SingAlongLead.Value * 1000f;
            Director.PulseAmount = MusicPulse.Value;
            // Music analysis runs only when the pulse is above zero and lyrics are shown at all.
            Player.Analyse = MusicPulse.Value > 0f && ShowLyrics.Value;
            Player.MatchWordTimed = MatchWordTimed.Value;
            Player.Repeat = Repeat.Value;
            Director.WalkLayout = WalkLayout.Value;
            // These null checks let the method run before the components exist.
            if (Voice != null) { Voice.On = VoiceShare.Value; Voice.Volume = VoiceShareVolume.Value; }
            if (Party != null)
            {
                // With voice sharing on, teammates with the mod would hear it twice.
                Party.Share = ShareMusic.Value && !VoiceShare.Value;
                Party.Listen = HearTeammates.Value;
                Party.ListenVolume = TeammateVolume.Value;
            }
            // Runs last, so the font and the materials match the style just applied.
            if (Player != null) Player.Volume = Volume.Value;
            EnsureFont();
            LyricText.PrepareMaterials(st);
        }

        internal static Color ToColor(Rgb c) { return new Color(c.R, c.G, c.B, 1f); }

        /// <summary>
        /// A tint of 1 or more gives the colour itself. Below that it blends from white, and
        /// negative tints clamp to 0, which gives white. For example, tint 0.5 on pure red gives
        /// (1, 0.5, 0.5).
        /// </summary>
        internal static Color Tinted(Rgb c, float tint)
        {
            return tint >= 1f ? ToColor(c) : Color.Lerp(Color.white, ToColor(c), Mathf.Max(0f, tint));
        }

        /// <summary>
        /// Turns a style's hex text into a Color. It uses the fallback whenever CleanHex returns
        /// null or Unity cannot parse the cleaned text with a leading '#'.
        /// </summary>
        internal static Color HexColor(string hex, Color fallback)
        {
            var h = StyleCode.CleanHex(hex);
            Color c;
            return h != null && ColorUtility.TryParseHtmlString("#" + h, out c) ? c : fallback;
        }

        /// <summary>
        /// Every theme built here gets a white highlight and a translation colour about 13–14%
        /// darker than the text, and is marked as not coming from a cover.
        /// </summary>
        static CoverColors Make(Rgb text, Rgb glow, Rgb accent, params Rgb[] gradient)
        {
            return new CoverColors
            {
                Text = text,
                Highlight = new Rgb(1f, 1f, 1f),
                Glow = glow,
                Accent = accent,
                Gradient = gradient,
                Translation = new Rgb(text.R * 0.86f, text.G * 0.87f, text.B * 0.87f),
                FromCover = false,
            };
        }

        /// <summary>
        /// Returns a fixed palette for each named theme. Mono has two gradient stops and the others
        /// have three. Every theme not listed, including Cover and WarmWhite, gets Palette.Default.
        /// </summary>
        internal static CoverColors ThemeColors(ColorTheme t)
        {
            switch (t)
            {
                case ColorTheme.Neon:
                    return Make(new Rgb(0.86f, 0.95f, 1f), new Rgb(0.2f, 1f, 0.9f), new Rgb(1f, 0.2f, 0.8f),
                        new Rgb(0.2f, 1f, 0.95f), new Rgb(0.55f, 0.5f, 1f), new Rgb(1f, 0.3f, 0.85f));
                case ColorTheme.Ice:
                    return Make(new Rgb(0.88f, 0.95f, 1f), new Rgb(0.5f, 0.8f, 1f), new Rgb(0.3f, 0.6f, 1f),
                        new Rgb(0.78f, 0.96f, 1f), new Rgb(0.5f, 0.8f, 1f), new Rgb(0.42f, 0.6f, 1f));
                case ColorTheme.Sakura:
                    return Make(new Rgb(1f, 0.93f, 0.95f), new Rgb(1f, 0.6f, 0.75f), new Rgb(1f, 0.5f, 0.7f),
                        new Rgb(1f, 0.86f, 0.9f), new Rgb(1f, 0.66f, 0.8f), new Rgb(1f, 0.5f, 0.7f));
                case ColorTheme.Forest:
                    return Make(new Rgb(0.93f, 1f, 0.9f), new Rgb(0.5f, 1f, 0.5f), new Rgb(0.3f, 0.8f, 0.4f),
                        new Rgb(0.86f, 1f, 0.6f), new Rgb(0.5f, 0.95f, 0.55f), new Rgb(0.3f, 0.86f, 0.62f));
                case ColorTheme.Gold:
                    return Make(new Rgb(1f, 0.96f, 0.85f), new Rgb(1f, 0.8f, 0.3f), new Rgb(1f, 0.75f, 0.2f),
                        new Rgb(1f, 0.95f, 0.6f), new Rgb(1f, 0.82f, 0.3f), new Rgb(1f, 0.66f, 0.16f));
                case ColorTheme.Sunset:
                    return Make(new Rgb(1f, 0.94f, 0.88f), new Rgb(1f, 0.5f, 0.3f), new Rgb(1f, 0.4f, 0.3f),
                        new Rgb(1f, 0.86f, 0.4f), new Rgb(1f, 0.5f, 0.36f), new Rgb(0.86f, 0.36f, 0.7f));
                case ColorTheme.Mono:
                    return Make(new Rgb(0.92f, 0.92f, 0.92f), new Rgb(1f, 1f, 1f), new Rgb(0.6f, 0.6f, 0.6f),
                        new Rgb(1f, 1f, 1f), new Rgb(1f, 1f, 1f));
                default:
                    return Palette.Default();
            }
        }

        /// <summary>
        /// All three conditions must hold: following is on, the panel exists, and the panel's
        /// source is "listen".
        /// </summary>
        internal bool ListeningWanted()
        {
            return FollowSystem.Value && Panel != null && Panel.Source == "listen";
        }

        /// <summary>
        /// One app name gets a 1000 ms default, and every other app gets 0.
        /// </summary>
        internal static long DefaultAppOffset(string app)
        {
            return app == "Apple Music" ? 1000 : 0;
        }

        // Older saves kept the whole offset; keep only the part on top of the default.
        static void MigrateAppOffsets()
        {
            if (OffsetFormat.Value >= 2) return;
            var kept = new List<string>();
            foreach (var entry in (AppOffsets.Value ?? "").Split('|'))
            {
                var i = entry.LastIndexOf(':');
                long ms;
                if (i > 0 && long.TryParse(entry.Substring(i + 1), out ms))
                {
                    var app = entry.Substring(0, i);
                    var own = ms - DefaultAppOffset(app);
                    if (own != 0) kept.Add(app + ":" + own);
                }
            }
            AppOffsets.Value = string.Join("|", kept.ToArray());
            OffsetFormat.Value = 2;
        }

        /// <summary>
        /// Returns the first entry whose name matches exactly, with case counted, and 0 when none
        /// matches or its number cannot be read.
        /// </summary>
        internal static long AppOffsetOf(string app)
        {
            foreach (var entry in (AppOffsets.Value ?? "").Split('|'))
            {
                var i = entry.LastIndexOf(':');
                long ms;
                if (i > 0 && entry.Substring(0, i) == app && long.TryParse(entry.Substring(i + 1), out ms)) return ms;
            }
            return 0;
        }

        /// <summary>
        /// Removes every entry for the app, together with entries that have no colon after their
        /// first character, then appends the new value only if it is nonzero. For example,
        /// "A:200|B:-100" with ("A", 0) becomes "B:-100".
        /// </summary>
        internal static void SetAppOffset(string app, long ms)
        {
            if (string.IsNullOrEmpty(app)) return;
            var kept = new List<string>();
            foreach (var entry in (AppOffsets.Value ?? "").Split('|'))
            {
                var i = entry.LastIndexOf(':');
                if (i > 0 && entry.Substring(0, i) != app) kept.Add(entry);
            }
            if (ms != 0) kept.Add(app.Replace("|", "").Replace(":", "") + ":" + ms);
            AppOffsets.Value = string.Join("|", kept.ToArray());
        }

        // Where your own font files go, beside the mod.
        internal static string FontsDir
        {
            // Resolves to a "fonts" folder next to the plugin DLL. Without an Instance, the path
            // is built from an empty location.
            get
            {
                return Path.Combine(Path.GetDirectoryName(Instance != null ? Instance.Info.Location : "") ?? "",
                    "fonts");
            }
        }

        // The font files for each choice, tried in order.
        static string[] FontFiles(LyricFont f)
        {
            // Each choice lists candidate file names, and FontPath takes the first one it finds.
            // The game font and custom fonts get an empty list here.
            switch (f)
            {
                case LyricFont.YaHei: return new[] { "msyh.ttc" };
                case LyricFont.YaHeiBold: return new[] { "msyhbd.ttc" };
                case LyricFont.HeiTi: return new[] { "simhei.ttf" };
                case LyricFont.KaiTi: return new[] { "simkai.ttf" };
                case LyricFont.SongTi: return new[] { "simsun.ttc" };
                case LyricFont.FangSong: return new[] { "simfang.ttf" };
                case LyricFont.DengXian: return new[] { "Deng.ttf" };
                case LyricFont.Serif: return new[] { "NotoSerifSC-Bold.otf", "NotoSerifSC-Bold.ttf",
                    "NotoSerifSC-SemiBold.otf", "NotoSerifSC-SemiBold.ttf", "SourceHanSerifSC-Bold.otf",
                    "STZHONGS.TTF", "simsun.ttc" };
                case LyricFont.Brush: return new[] { "MaShanZheng-Regular.ttf", "STXINGKA.TTF", "FZSTK.TTF", "simkai.ttf" };
                default: return new string[0];   // game font: nothing
            }
        }

        // The font file a style uses: one you dropped in the fonts folder, or
        // one of the files above from the Windows fonts folder, or none.
        internal static string FontPath(StyleProfile p)
        {
            // The game font needs no file, so it returns null, and so does a null profile.
            if (p == null || p.Font == LyricFont.Game) return null;
            var custom = p.Font == LyricFont.Custom;
            // For a custom font only the file name part of FontFile is used, so any directory in
            // it is ignored.
            var names = custom ? new[] { Path.GetFileName(p.FontFile ?? "") } : FontFiles(p.Font);
            foreach (var name in names)
            {
                if (string.IsNullOrEmpty(name)) continue;
                try
                {
                    // The mod's own fonts folder is searched first for every choice. A custom font
                    // is searched for only there.
                    var own = Path.Combine(FontsDir, name);
                    if (File.Exists(own)) return own;
                    if (custom) continue;
                    var win = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), name);
                    if (File.Exists(win)) return win;
                }
                catch (ArgumentException) { }
            }
            return null;
        }

        /// <summary>
        /// Stays null until the game font has been found, because the new asset takes its shader
        /// and fallback from it.
        /// </summary>
        internal static TMP_FontAsset FontFor(StyleProfile p)
        {
            // No point making a font while the game font is not loaded yet:
            // there is nothing to take the shader from.
            var path = gameFont == null ? null : FontPath(p);
            return path == null ? null : SystemFont(p.Font, path);
        }

        internal Color SungColourOf(StyleProfile p)
        {
            // Picks the middle gradient entry: index 1 for both a three-stop and a two-stop
            // gradient. The tint is at least 0.35, so this colour never washes out to white.
            var g = (p.Theme != ColorTheme.Cover ? ThemeColors(p.Theme) : Colors).Gradient ?? Palette.Default().Gradient;
            return Tinted(g[g.Length / 2], Mathf.Max(0.35f, p.Tint));
        }

        /// <summary>
        /// Keyed by file path. A failed build is stored as null too, so that file is not tried
        /// again.
        /// </summary>
        static readonly Dictionary<string, TMP_FontAsset> systemFonts = new Dictionary<string, TMP_FontAsset>();
        /// <summary>
        /// Notes on font coverage, added fallbacks and failures, built up by EnsureFont and
        /// SystemFont.
        /// </summary>
        internal static string FontReport = "";

        /// <summary>
        /// Lists the .ttf, .otf and .ttc files in the fonts folder, sorted without case. An IO
        /// error keeps whatever names were already collected.
        /// </summary>
        internal static List<string> OwnFontFiles()
        {
            var names = new List<string>();
            try
            {
                if (Directory.Exists(FontsDir))
                    foreach (var f in Directory.GetFiles(FontsDir))
                    {
                        var ext = Path.GetExtension(f).ToLowerInvariant();
                        if (ext == ".ttf" || ext == ".otf" || ext == ".ttc") names.Add(Path.GetFileName(f));
                    }
            }
            catch (Exception) { }
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        // A font file as a TMP asset, with the game font as its fallback and the
        // game font's shader. Null if it cannot be made; the caller falls back
        // to the game font.
        static TMP_FontAsset SystemFont(LyricFont f, string path)
        {
            TMP_FontAsset cached;
            // A cached entry, even a null one, is returned without touching the disk.
            if (systemFonts.TryGetValue(path, out cached)) return cached;
            TMP_FontAsset made = null;
            try
            {
                if (File.Exists(path))
                {
                    // TTC is a font collection; face 0 is taken. The big padding
                    // is what gives the outline, shadow and bold room to draw.
                    made = TMP_FontAsset.CreateFontAsset(path, 0, 90, 9,
                        UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 2048, 2048);
                    if (made != null)
                    {
                        made.name = "ImmersiveMusic " + f + (f == LyricFont.Custom ? " " + Path.GetFileName(path) : "");
                        made.fallbackFontAssetTable = new List<TMP_FontAsset>();
                        // The game font goes into the fallback list so characters this file lacks
                        // still render.
                        if (gameFont != null) made.fallbackFontAssetTable.Add(gameFont);
                        if (gameFont != null && gameFont.material != null
                            && made.material != null && made.material.shader != gameFont.material.shader)
                        {
                            // Use the game font's shader, keeping this font's atlas and its settings.
                            var tex = made.material.GetTexture(ShaderUtilities.ID_MainTex);
                            var gs = made.material.GetFloat(ShaderUtilities.ID_GradientScale);
                            var tw = made.material.GetFloat(ShaderUtilities.ID_TextureWidth);
                            var th = made.material.GetFloat(ShaderUtilities.ID_TextureHeight);
                            made.material.shader = gameFont.material.shader;
                            made.material.SetTexture(ShaderUtilities.ID_MainTex, tex);
                            made.material.SetFloat(ShaderUtilities.ID_GradientScale, gs);
                            made.material.SetFloat(ShaderUtilities.ID_TextureWidth, tw);
                            made.material.SetFloat(ShaderUtilities.ID_TextureHeight, th);
                        }
                    }
                }
            }
            catch (Exception e) { FontReport += "; " + f + " failed: " + e.Message; made = null; }
            // A failed build is cached and logged, and the caller then keeps the game font.
            if (made == null) Instance?.LogInfo("lyric font " + f + " (" + path + ") could not be made: using the game font");
            else Instance?.LogInfo("lyric font " + f + ": " + path);
            systemFonts[path] = made;
            return made;
        }

        // Find the game's font, give the lyrics the current style's font, and
        // add a Chinese fallback when the main font lacks Chinese.
        internal static void EnsureFont()
        {
            if (gameFont == null && Time.realtimeSinceStartup >= nextFontSearch)
            {
                nextFontSearch = Time.realtimeSinceStartup + 2f;
                foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                    if (f.name == "DarumaDropOne-Regular SDF") { gameFont = f; break; }
            }
            var main = gameFont != null ? gameFont : TMP_Settings.defaultFontAsset;

            var style = Instance != null && Instance.Styles != null ? Instance.CurrentStyle() : null;
            // Style fonts are tried only once the game font is known, matching FontFor.
            var syspath = gameFont != null ? FontPath(style) : null;
            var target = main;
            if (syspath != null)
            {
                var f = SystemFont(style.Font, syspath);
                if (f != null) target = f;
            }
            // Assigned only on a change.
            if (LyricText.Font != target) LyricText.Font = target;

            // Returns early if there is no main font, or if this main font has already been
            // probed.
            if (main == null || checkedFont == main) return;
            checkedFont = main;
            // A probe set of common Chinese characters plus a bullet.
            var simplified = "的一是了我不人在他有这个上们来到时大地为子中你说生国年着就那和要她出也得里后自以会家可下而过天去能对小多然于心学么之都好看起发当没成只如事把还用第样道想作种开美总从无情己面最女但现前些所同日手又行意动方期它头经长儿回位分爱老因很给名法间斯知世什两次使身者被高已亲其进此话常与活正感见明问力理尔点文几定本公特做外孩相西果走将月十实向声车全信重三机工物气每并别真打太新比才便夫再书部水像眼等体却加电主界门利海受听表德少克代员许先口由死安写性马光白或住难望教命花结乐色更拉东神记处让母父应直字场平报友关放至张认接告入笑内英军候民岁往何度山觉路带万男边风解叫任金快原吃妈变通师立象数四失满战远格士音轻目条呢●";
            uint[] missing;
            // Checks the font and its fallbacks, adding characters to dynamic fonts where it can,
            // and collects the code points still missing.
            bool full = main.HasCharacters(simplified, out missing, true, true);
            FontReport = main.name + " covers CJK probe: " + full + (missing == null || missing.Length == 0 ? "" : " (missing " + missing.Length + ")");
            if (full) return;

            // The main font lacks Chinese: add a Windows Chinese font as a global fallback.
            foreach (var name in new[] { "msyh.ttc", "msyhbd.ttc", "simhei.ttf", "Deng.ttf", "simsun.ttc" })
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), name);
                if (!File.Exists(path)) continue;
                try
                {
                    var fallback = TMP_FontAsset.CreateFontAsset(path, 0, 90, 9,
                        UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 2048, 2048);
                    if (fallback == null) continue;
                    fallback.name = "ImmersiveMusic CJK (" + name + ")";
                    // The global list can be null, so it is created before the first add.
                    if (TMP_Settings.fallbackFontAssets == null) TMP_Settings.fallbackFontAssets = new List<TMP_FontAsset>();
                    TMP_Settings.fallbackFontAssets.Add(fallback);
                    FontReport += "; added fallback " + name + " -> covers: " + main.HasCharacters(simplified, out missing, true, true);
                    break;
                }
                catch (Exception e) { FontReport += "; " + name + " failed: " + e.Message; }
            }
        }

        // Add the text's characters to the font and its fallbacks before the
        // text is laid out, so dynamic fonts already have the glyphs.
        internal static void PreloadGlyphs(TMP_FontAsset main, string text)
        {
            if (main == null || string.IsNullOrEmpty(text)) return;
            var seen = new HashSet<uint>();
            for (int i = 0; i < text.Length; ++i)
            {
                var ch = text[i];
                // Characters below 32, such as a newline, are skipped.
                if (ch < 32) continue;
                if (char.IsHighSurrogate(ch) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    seen.Add((uint)char.ConvertToUtf32(ch, text[i + 1]));
                    ++i;
                }
                else seen.Add(ch);
            }
            var chain = new List<TMP_FontAsset> { main };
            if (main.fallbackFontAssetTable != null) chain.AddRange(main.fallbackFontAssetTable);
            if (TMP_Settings.fallbackFontAssets != null) chain.AddRange(TMP_Settings.fallbackFontAssets);
            var done = new HashSet<TMP_FontAsset>();
            foreach (var font in chain)
            {
                // Stops as soon as every code point is covered.
                if (seen.Count == 0) return;
                if (font == null || !done.Add(font)) continue;
                try
                {
                    var atlas = font.characterLookupTable;
                    if (atlas != null) seen.RemoveWhere(atlas.ContainsKey);
                    // A font with a static atlas cannot gain glyphs, so what it lacks moves on to
                    // the next font.
                    if (seen.Count == 0 || font.atlasPopulationMode != AtlasPopulationMode.Dynamic) continue;
                    var wanted = new uint[seen.Count]; seen.CopyTo(wanted);
                    // Adds the glyphs without font features. Whatever the font still cannot supply
                    // becomes the set handed to the next font in the chain.
                    font.TryAddCharacters(wanted, out uint[] stillMissing, false);
                    seen.Clear();
                    if (stillMissing != null) foreach (var u in stillMissing) seen.Add(u);
                }
                catch (Exception e) { Instance?.LogInfo("glyph preload on " + font.name + ": " + e.Message); }
            }
        }

        // The game's music mixer group, found once by name.
        internal static AudioMixerGroup FindMusicGroup()
        {
            // Returns the cached group. A failed search leaves the cache null, so the next call
            // searches again.
            if (musicGroup != null) return musicGroup;
            foreach (var g in Resources.FindObjectsOfTypeAll<AudioMixerGroup>())
            {
                // The first mixer group whose name contains "Music", ignoring case, is taken.
                if (g.name.IndexOf("Music", StringComparison.OrdinalIgnoreCase) >= 0) { musicGroup = g; break; }
            }
            return musicGroup;
        }

        void OnTrackChanged(Track t)
        {
            // Does nothing for a null track or a track without a cover.
            if (t == null || string.IsNullOrEmpty(t.CoverUrl)) return;
            var key = t.CoverUrl;
            // Downloads the cover in the background with 2 MiB as the second argument. For an
            // empty-source track whose URL contains the host in the condition, a size query is
            // appended to the URL.
            Jobs.Run(() => Client.Download(
                    (t.Source == "" && t.CoverUrl.Contains("music.126.net")) ? t.CoverUrl + "?param=160y160" : t.CoverUrl,
                    2 * 1024 * 1024),
                bytes =>
                {
                    // The user may have skipped on before this finished.
                    if (Player.Current == null || Player.Current.CoverUrl != key || bytes == null) return;
                    // A 2 by 2 placeholder, which LoadImage resizes to the image. If decoding
                    // fails, the texture is destroyed and the cover is left unchanged.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(tex, bytes)) { Object.Destroy(tex); return; }
                    // The old cover texture is destroyed before being replaced, so covers do not
                    // pile up in memory.
                    if (Cover != null) Object.Destroy(Cover);
                    Cover = tex;
                    CoverKey = key;
                    // Copies the pixels into a flat RGBA byte array for Palette.FromPixels, four
                    // bytes per pixel, so a 160 by 160 image gives 102,400 bytes.
                    var px = tex.GetPixels32();
                    var rgba = new byte[px.Length * 4];
                    for (int i = 0; i < px.Length; i++)
                    {
                        rgba[i * 4 + 0] = px[i].r; rgba[i * 4 + 1] = px[i].g; rgba[i * 4 + 2] = px[i].b; rgba[i * 4 + 3] = px[i].a;
                    }
                    Colors = Palette.FromPixels(rgba);
                    Logger.LogInfo("cover colours: accent " + Colors.Accent + " text " + Colors.Text + (Colors.FromCover ? "" : " (default)"));
                    // Reapplies so a style whose theme is Cover picks up the new colours.
                    ApplySettings();
                },
                e => Logger.LogInfo("cover failed: " + e.Message));
        }

        /// <summary>
        /// The time the panel key went down, and whether a hold is being tracked.
        /// </summary>
        float holdAt;
        bool holding;

        /// <summary>
        /// The world ticks only while the player is active and lyrics are shown. A panel that is
        /// taking typed text stops all hotkeys after that tick.
        /// </summary>
        void Update()
        {
            if (Player.IsActive && ShowLyrics.Value) World.Tick();
            if (Panel != null && Panel.Typing) return;      // the filter box is taking letters
            // With the panel open, a press closes it at once. With it closed, the press only
            // starts tracking a hold.
            if (Pressed(PanelKey))
            {
                if (Panel.Open) Panel.Toggle();
                else { holdAt = Time.unscaledTime; holding = true; }
            }
            if (holding)
            {
                // Holding the key for more than 0.22 seconds opens the wheel. On release, the
                // wheel plays what was chosen, and a shorter tap opens the panel instead. A 0.1
                // second tap opens the panel, and a 0.3 second hold opens the wheel.
                if (Input.GetKey(PanelKey.Value))
                {
                    // Hold it down and the song menu opens under your hand.
                    if (!Panel.WheelOpen && Time.unscaledTime - holdAt > 0.22f) Panel.ShowWheel();
                }
                else
                {
                    holding = false;
                    if (Panel.WheelOpen) Panel.WheelRelease();    // let go: play what you moved
                    else Panel.Toggle();                           // a tap still toggles
                }
            }
            if (Pressed(PlayPauseKey)) Player.TogglePause();
            if (Pressed(NextKey)) Player.Next(false);
            if (Pressed(PrevKey)) Player.Previous();
            // Flipping the config value raises SettingChanged, and ApplySettings then sets
            // Director.Show.
            if (Pressed(LyricsKey)) ShowLyrics.Value = !ShowLyrics.Value;
            // Earlier nudges by +1 and Later by -1. Both require the panel to exist.
            if (Pressed(EarlierKey) && Panel != null) Panel.NudgeFollow(1);
            if (Pressed(LaterKey) && Panel != null) Panel.NudgeFollow(-1);
        }

        /// <summary>
        /// An unbound key never fires, and GetKeyDown is true only on the frame the key goes down.
        /// </summary>
        static bool Pressed(ConfigEntry<KeyCode> k) { return k.Value != KeyCode.None && Input.GetKeyDown(k.Value); }

        /// <summary>
        /// Gives static code a way to write to this plugin's logger through Instance.
        /// </summary>
        internal void LogInfo(string s) { Logger.LogInfo(s); }

        // For test runs: written to Unity's own log.
        internal static void TestLog(string s) { Debug.Log("[IM-TEST] " + s); }
    }
}
