namespace ImmersiveMusic.Core
{
    /// <summary>
    /// Each enum backing a labelled setting lists its members in the same order as that setting's
    /// labels in StyleFields; for ColorTheme, Mono is labelled White.
    /// </summary>
    public enum ColorTheme { Cover, WarmWhite, Neon, Ice, Sakura, Forest, Gold, Sunset, Mono }
    public enum EdgeColor { Dark, Theme, Custom }
    public enum FieldUnit { Plain, Percent, Em, Spacing, Layers }
    public enum HaloColor { Theme, White, Custom }
    public enum LongNote { Off, Swell, Press, Both }      // a note the line dwells on, not just slides through
    public enum LyricEffect { Karaoke, Pop, Wave }        // how a line comes alive as it is sung
    public enum LyricFont { Game, YaHei, YaHeiBold, HeiTi, KaiTi, SongTi, FangSong, DengXian, Serif, Brush, Custom }
    public enum LyricIntro { Rise, Fade, Zoom, Drop, Type, Spin, Focus }   // how a line walks in
    public enum LyricOutro { Lift, Fall, Fade, Burst, Blur }               // how it walks away
    public enum LyricSkin { Plain, Hollow, Neon }
    public enum QrState { Waiting, Scanned, Expired, Success, Failed }
    public enum SungFill { Gradient, Solid, Rainbow, Vertical }
}
