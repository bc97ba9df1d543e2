using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace ImmersiveMusic.Core
{
    /// <summary>One karaoke-timed word: starts at StartMs and lasts DurMs.</summary>
    public sealed class LyricWord
    {
        public long StartMs;
        public long DurMs;
        public string Text;

        public LyricWord(long start, long dur, string text) { StartMs = start; DurMs = dur; Text = text; }
    }

    public sealed class LyricLine
    {
        public long TimeMs;
        public long EndMs;                // end of the line
        public string Text;
        public List<LyricWord> Words;     // word-timed lines (YRC); null for line-timed
        public string Translation;        // translated line

        public LyricLine() { }

        /// <summary>A line for showing a look: sung from 0 at a plain pace of 250 ms a character.</summary>
        public LyricLine(string text, string translation = null)
        {
            Text = text; Translation = translation;
            EndMs = Math.Max(1, text.Length) * 250L;
        }
    }

    /// <summary>Parsed lyrics: one entry per line.</summary>
    public sealed class Lyrics
    {
        public readonly List<LyricLine> Lines;
        public readonly bool WordTimed;   // from YRC (karaoke), else plain LRC

        public Lyrics(List<LyricLine> lines, bool wordTimed) { Lines = lines; WordTimed = wordTimed; }

        /// <summary>Index of the line that should be displayed at the given position, or -1 if
        /// nothing is being sung at that moment (intro, or a long instrumental stretch after the
        /// current line has ended).</summary>
        public int IndexAt(long pos)
        {
            // Binary search for the last line whose TimeMs is at or before pos, so Lines must be
            // sorted by TimeMs. An empty list leaves hi at -1 and returns -1.
            int lo = 0, hi = Lines.Count - 1, hit = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (Lines[mid].TimeMs <= pos) { hit = mid; lo = mid + 1; }
                else hi = mid - 1;
            }
            if (hit < 0) return -1;
            LyricLine l = Lines[hit];
            // Blanks only when the line has a real end, pos is over 1.5s past it, and the next
            // line is over 4s away. Example: end 10000, next at 20000: 11400 still shows the line,
            // 11600 returns -1.
            if (l.EndMs > l.TimeMs && pos > l.EndMs + 1500 &&      // past the line's end...
                hit + 1 < Lines.Count && Lines[hit + 1].TimeMs - l.EndMs > 4000)   // ...across a long gap
                return -1;
            return hit;
        }

        // Production credits that sometimes slip into the lyric timeline; hidden from the display.
        private static readonly Regex Credit = new Regex(
            @"^\s*(作词|作曲|编曲|词|曲|合声编写|和声编写|合声|制作人|监制|混音|母带|和声|录音|吉他|贝斯|鼓|键盘|弦乐|出品|发行|OP|SP|" +
            @"Lyrics|Lyricist|Composer|Arranger|Producer|Mixed|Mastered)\s*(by)?\s*[:：]", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        // Longer credit labels ("混音工程师：...", "总制作人：..."): a role word within the first
        // few characters of the line, followed shortly by a colon.
        private static readonly Regex CreditLabel = new Regex(
            @"^\s*[^：:]{0,14}(版权|制作|监制|出品|发行|录音|混音|母带|作词|作曲|编曲|和声|统筹|企划|策划|营销|推广|宣传|演唱|原唱|翻唱|配唱|伴奏|乐队|鸣谢|特别感谢)[^：:]{0,8}[：:]",
            RegexOptions.Compiled);

        public static bool IsCredit(string text)
        {
            // Null counts as an empty string. Both patterns are anchored at the start of the line,
            // so a role word later in a sung line doesn't match.
            return Credit.IsMatch(text ?? "") || CreditLabel.IsMatch(text ?? "");
        }

        /// <summary>
        /// Minutes take 1-3 digits and seconds 1-2. The optional fraction may follow '.' or ':'.
        /// </summary>
        private static readonly Regex LrcTag = new Regex(@"\[(\d{1,3}):(\d{1,2})(?:[.:](\d{1,3}))?\]", RegexOptions.Compiled);
        private static readonly Regex YrcLine = new Regex(@"^\[(\d+),(\d+)\](.*)$", RegexOptions.Compiled);
        private static readonly Regex YrcWord = new Regex(@"\((\d+),(\d+),\d+\)([^(]*)", RegexOptions.Compiled);

        /// <summary>Parses an LRC string (with [mm:ss.xx] tags). A line may carry several
        /// timestamps, which means the lyrics repeat at those times.</summary>
        public static List<LyricLine> ParseLrc(string text)
        {
            var lines = new List<LyricLine>();
            if (string.IsNullOrEmpty(text)) return lines;
            foreach (string raw in text.Split('\n'))
            {
                string row = raw.TrimEnd('\r');
                MatchCollection tags = LrcTag.Matches(row);
                if (tags.Count == 0) continue;
                // Every tag is stripped, so all timestamps on a row share the same text.
                string content = LrcTag.Replace(row, "").Trim();
                foreach (Match tag in tags)
                {
                    long min = long.Parse(tag.Groups[1].Value);
                    long sec = long.Parse(tag.Groups[2].Value);
                    long frac = 0;
                    if (tag.Groups[3].Success)
                    {
                        string f = tag.Groups[3].Value;
                        // The fraction is scaled by its digit count: "5", "50" and "500" all give
                        // 500ms. Example: [01:02.5] gives 62*1000+500 = 62500.
                        frac = long.Parse(f) * (f.Length == 1 ? 100 : f.Length == 2 ? 10 : 1);
                    }
                    // EndMs stays 0 here; Build derives it from the next line's start.
                    lines.Add(new LyricLine { TimeMs = (min * 60 + sec) * 1000 + frac, Text = content });
                }
            }
            // Rows with several tags add entries out of order, and IndexAt's binary search needs
            // them sorted.
            lines.Sort((a, b) => a.TimeMs.CompareTo(b.TimeMs));
            return lines;
        }

        /// <summary>Parses a YRC string. Lines carry per-word timing (craft/production credits are
        /// separate JSON objects at the top and are skipped).</summary>
        public static List<LyricLine> ParseYrc(string text)
        {
            var lines = new List<LyricLine>();
            if (string.IsNullOrEmpty(text)) return lines;
            foreach (string raw in text.Split('\n'))
            {
                string row = raw.Trim();
                // Rows starting with '{' are the JSON credit objects; everything else must match
                // [start,duration].
                if (row.Length == 0 || row[0] == '{') continue;
                Match m = YrcLine.Match(row);
                if (!m.Success) continue;
                var line = new LyricLine { TimeMs = long.Parse(m.Groups[1].Value), Words = new List<LyricWord>() };
                line.EndMs = line.TimeMs + long.Parse(m.Groups[2].Value);
                StringBuilder sb = new StringBuilder();
                foreach (Match w in YrcWord.Matches(m.Groups[3].Value))
                {
                    string t = w.Groups[3].Value;
                    // Words with empty text are not kept, and a line whose words are all empty is
                    // dropped below.
                    if (t.Length == 0) continue;
                    line.Words.Add(new LyricWord(long.Parse(w.Groups[1].Value), long.Parse(w.Groups[2].Value), t));
                    sb.Append(t);
                }
                line.Text = sb.ToString().Trim();
                if (line.Text.Length > 0) lines.Add(line);
            }
            lines.Sort((a, b) => a.TimeMs.CompareTo(b.TimeMs));
            return lines;
        }

        /// <summary>Builds the display timeline: word-timed YRC when the song has it, otherwise
        /// line-timed LRC. Credit lines are dropped, and each line's sweep window is clamped so
        /// it can't run into the next one (or dangle for ages after the final line).</summary>
        public static Lyrics Build(string lrc, string yrc, string translation, string title = null)
        {
            List<LyricLine> lines = ParseYrc(yrc);
            // Any parsable YRC line wins, and the LRC text is then ignored entirely.
            bool wordTimed = lines.Count > 0;
            if (!wordTimed) lines = ParseLrc(lrc);
            // Filtering runs before the title check so that check sees the first real lyric line.
            lines.RemoveAll(l => string.IsNullOrWhiteSpace(l.Text) || IsCredit(l.Text) || IsPlaceholder(l.Text));
            // A timeline that starts with the song's own title ("孤勇者" / "孤勇者 - 陈奕迅")
            // is metadata, not lyrics.
            if (lines.Count > 0 && !string.IsNullOrEmpty(title))
            {
                string first = lines[0].Text.Trim(), t = title.Trim();
                // Only the first remaining line is tested, and at most one line is removed.
                if (first == t || first.StartsWith(t + " - ") || first.StartsWith(t + " -")) lines.RemoveAt(0);
            }
            for (int i = 0; i < lines.Count; i++)
            {
                // LRC lines have EndMs 0, so they always take the next line's start. The last line
                // gets 6s. Example: line at 10000, next at 13000, YRC end 15000: the end is
                // clamped to 13000.
                long next = i + 1 < lines.Count ? lines[i + 1].TimeMs : lines[i].TimeMs + 6000;
                if (lines[i].EndMs <= lines[i].TimeMs || lines[i].EndMs > next) lines[i].EndMs = next;
            }

            // Translated lines are keyed by their own timestamps, which only rarely match the
            // original lines exactly — so attach by the nearest one within 600ms. Instrumental
            // markers ("//" lines) and empty text mean "no translation".
            List<LyricLine> tl = ParseLrc(translation);
            if (tl.Count > 0)
            {
                foreach (LyricLine l in lines)
                {
                    LyricLine best = null;
                    long bestD = long.MaxValue;
                    // Linear scan for every line. On equal distance the earlier translation stays,
                    // because the comparison is strict.
                    foreach (LyricLine t in tl)
                    {
                        long d = Math.Abs(t.TimeMs - l.TimeMs);
                        if (d < bestD) { bestD = d; best = t; }
                    }
                    // A translation identical to the original text is not attached.
                    if (best != null && bestD <= 600 && !string.IsNullOrWhiteSpace(best.Text) &&
                        best.Text != l.Text && !best.Text.StartsWith("//"))
                        l.Translation = best.Text;
                }
            }
            return new Lyrics(lines, wordTimed);
        }

        /// <summary>The "pure music" stand-in NetEase puts in the lrc field of instrumentals
        /// that have no real lyrics — it must not be rendered as if it were being sung.</summary>
        private static bool IsPlaceholder(string t)
        {
            string s = t.Trim();
            // Exact comparisons after trimming; only the second phrase is matched as a prefix.
            return s == "纯音乐，请欣赏" || s.StartsWith("此歌曲为没有填词的纯音乐") || s == "...";
        }
    }
}
