namespace ImmersiveMusic.Peak
{
    #region Settings

    /// <summary>
    /// default(Level) is Low, the zero member, not Normal.
    /// </summary>
    public enum Level { Low, Normal, High }
    public enum ChineseScript { Original, Simplified, Traditional }        // 汉字 style: as downloaded, 简化, or 繁體字
    /// <summary>
    /// default(TextLanguage) is Auto.
    /// </summary>
    public enum TextLanguage { Auto, Chinese, English } // which words the mod shows
    public enum CardLook { Cd, Vinyl, Cover, Pill, Text }                       // the face of the lyric card in a world
    public enum CardAccent { Cover, White, Gold }                              // the card's accent colour
    public enum CardProgress { Ring, Bar, Arm, Time, None }                    // the song clock
    #endregion
}
