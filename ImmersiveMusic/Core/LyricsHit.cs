using System;

namespace ImmersiveMusic.Core
{
    /// <summary>A lyrics candidate from some source, scored against what we know of the song.</summary>
    public sealed class LyricsHit
    {
        public Lyrics Lyrics;
        public Track Track;             // null for sources that don't match tracks (lrclib)
        public float Score;
        public string Source = "";
        /// <summary>
        /// Any source other than qq, kg or lrclib is labelled netease. The suffix follows word
        /// timing, so a null Lyrics reads as -lrc.
        /// </summary>
        public string Tag => (Source == "qq" ? "qq" : Source == "kg" ? "kugou" : Source == "lrclib" ? "lrclib" : "netease")
                             + (Lyrics?.WordTimed == true ? "-yrc" : "-lrc");

        /// <summary>
        /// How good a hit is, for choosing between two sources that both found one: word timing
        /// (karaoke) weighs heavily, a translation a little, and sources further down the
        /// preference list lose a little.
        /// </summary>
        public float Rank => Score + (Lyrics?.WordTimed == true ? 6f : 0f)
                                   + (LyricsSearch.HasTranslation(Lyrics) ? 1f : 0f)
                                   - (Source == "lrclib" ? 2f : Array.IndexOf(Sources.Ids, Source) * 0.5f);
    }
}
