using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace ImmersiveMusic.Core
{
    /// <summary>
    /// Fuzzy song similarity for lyric lookup: when the current song doesn't have word-timed
    /// lyrics, other versions of it (especially the studio original) usually do. The same song
    /// may differ in album, artist or other details across entries, as long as the song name
    /// and version are the same.
    /// </summary>
    public static class LyricsMatcher
    {
        /// <summary>Below this, a search result is considered an unrelated song.</summary>
        public const float MinScore = 60f;

        /// <summary>
        /// Brackets don't nest, and any opening mark pairs with any closing mark.
        /// </summary>
        private static readonly Regex Brackets = new Regex(@"[\(\[（【<《〈「『][^\)\]）】>》〉」』]*[\)\]）】>》〉」』]",
            RegexOptions.Compiled);
        /// <summary>
        /// Whitespace is required around the dash, so hyphenated words inside a title survive.
        /// </summary>
        private static readonly Regex DashSuffix = new Regex(@"\s+[-–—]\s+.*$", RegexOptions.Compiled);
        private static readonly Regex FeatSuffix = new Regex(@"\s+(feat|ft|featuring)\b\.?\s.*$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>Alternation for one version family: a standalone-word regex for latin words,
        /// or just the string as-is (for Chinese words, where substring matching is the sensible
        /// thing — there are no ASCII adjacency rules to encode).</summary>
        private static KeyValuePair<string, Regex>[] MakeKinds(params string[] p)
        {
            // The arguments are key/pattern pairs; an odd trailing argument is ignored.
            var list = new KeyValuePair<string, Regex>[p.Length / 2];
            for (int i = 0; i < list.Length; i++)
            {
                var parts = new List<string>();
                foreach (string w in p[i * 2 + 1].Split('|'))
                    parts.Add(w[0] < 128 ? @"(?<![a-z0-9])" + w + @"(?![a-z])" : w);
                list[i] = new KeyValuePair<string, Regex>(p[i * 2],
                    new Regex(string.Join("|", parts.ToArray()), RegexOptions.Compiled));
            }
            return list;
        }

        // Version words that are NOT just decoration: adding or removing one makes a different
        // recording, whose timing drifts against the original audio.
        //
        // Latin words must stand on their own: not preceded by a letter or digit, and not
        // followed by another letter, so "inst." or "remix2" still count while a word merely
        // containing the letters doesn't.
        private static readonly KeyValuePair<string, Regex>[] Kinds = MakeKinds(
            "live",     @"live|现场|演唱会|concert",
            "inst",     @"伴奏|instrumental|inst|纯音乐|karaoke|off vocal|消音",
            "remix",    @"remix|混音|rmx",
            "dj",       @"dj",
            "cover",    @"cover|翻唱|翻自|原唱",
            "acoustic", @"acoustic|不插电|unplugged",
            "piano",    @"piano|钢琴",
            "guitar",   @"guitar|吉他",
            "demo",     @"demo|小样",
            "speed",    @"加速|sped up|speed up|nightcore|降速|slowed|慢速|0\.8x|0\.9x|1\.1x|1\.2x|1\.25x|1\.5x",
            "pitch",    @"降调|升调",
            "female",   @"女版|女声|女生版",
            "male",     @"男版|男声|男生版",
            "duet",     @"对唱|合唱版",
            "child",    @"童声|童版",
            "cantonese", @"粤语",
            "mandarin", @"国语",
            "japanese", @"日语|日文版",
            "english",  @"英文版|english ver(sion)?",
            "korean",   @"韩语|韩文版",
            "clip",     @"片段|铃声|剪辑版");

        // "X版" in any bracket: covers one-off edition names ("珍藏版", "致敬纳兰性德当代佳作展
        // 三生三世版") that the fixed list above can't enumerate.
        private static readonly Regex NamedVersion = new Regex(@"([一-鿿a-z0-9]{1,10})版", RegexOptions.Compiled);
        private static readonly string[] NeutralVersions = {
            "完整","正式","原","新","录音室","专辑","单曲","标准","高清","无损","重制","重录",
            "纪念","豪华","电影","电视","动画","剧场","游戏","音乐" };

        /// <summary>
        /// The kind of version a title *claims* to be. Empty means "normal version".
        /// Compared equal-for-equal: searching for a live cut must not return a studio cut.
        /// </summary>
        public static string VersionOf(string title)
        {
            // Lowercasing is required: the Kinds patterns are lowercase and not case-insensitive.
            string t = Chinese.ToSimplified(title ?? "").ToLowerInvariant();
            var found = new List<string>();
            foreach (var kv in Kinds) if (kv.Value.IsMatch(t)) found.Add(kv.Key);
            // Named "X版" editions are only looked for when no fixed kind matched.
            if (found.Count == 0)
                foreach (Match b in Brackets.Matches(t))
                    foreach (Match m in NamedVersion.Matches(b.Value))
                    {
                        string name = m.Groups[1].Value;
                        bool neutral = false;
                        // Neutral by suffix, so "豪华版" and "录音室版" count as the normal version.
                        foreach (string n in NeutralVersions) if (name.EndsWith(n)) { neutral = true; break; }
                        if (!neutral) found.Add("v:" + name);
                    }
            // Sorting makes the result independent of word order: "Live Remix" and "remix live"
            // both give "live+remix".
            found.Sort(string.CompareOrdinal);
            return string.Join("+", found.ToArray());
        }

        /// <summary>
        /// Title with every version marker stripped — the part that should be identical across
        /// all editions of the same song, and the part we measure similarity on.
        /// </summary>
        public static string BaseTitle(string title)
        {
            // Strip bracketed parts and collaborator suffixes ("title - artist/artist", "feat. ...")
            // so an entry still matches its own studio title.
            string t = Brackets.Replace(Chinese.ToSimplified(title ?? "").ToLowerInvariant(), " ");
            // Dash suffix first, then feat suffix; both cut to the end of the string.
            t = FeatSuffix.Replace(DashSuffix.Replace(t, ""), "");
            string rest = t;
            foreach (var kv in Kinds) rest = kv.Value.Replace(rest, " ");
            // Once a version word has been stripped, a leftover "版" belongs to that marker too.
            if (rest != t) rest = rest.Replace("版", " ");
            string sq = Squash(rest);
            // If even the unstripped title squashes to nothing, the raw title is used. The result
            // is empty only if that is too.
            if (sq.Length == 0) sq = Squash(t);     // a title that is nothing but a version word keeps it
            return sq.Length > 0 ? sq : Squash(title);
        }

        public static string[] SplitArtists(string artists)
        {
            var list = new List<string>();
            foreach (string piece in ArtistSep.Split(artists ?? ""))
            {
                string s = piece.Trim();
                if (s.Length > 0) list.Add(s);
            }
            return list.ToArray();
        }

        /// <summary>
        /// A dash splits only with spaces around it, and "x" only as a whole word.
        /// </summary>
        private static readonly Regex ArtistSep = new Regex(@"\s*(?:/|,|，|&|、|;|；|\bfeat\.?|\bft\.|\bwith\b|\bx\b| - | — )\s*",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return Squash(Brackets.Replace(s, ""));     // drop (Live)/(伴奏)/(remix) noise for display matching
        }

        /// <summary>Simplified, lowercased, fullwidth-folded and punctuation-free.</summary>
        private static string Squash(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = Chinese.ToSimplified(s).ToLowerInvariant();
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                // Fullwidth U+FF01-FF5E shifts down by 0xFEE0 onto ASCII 0x21-0x7E. Example: 'Ａ'
                // (FF21) becomes 'A' (41).
                char c = ch >= 0xFF01 && ch <= 0xFF5E ? (char)(ch - 0xFEE0) : ch;   // fullwidth
                // CJK characters count as letters and are kept; spaces and punctuation are
                // dropped.
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        // ---------- similarity ----------

        /// <summary>Jaro-Winkler similarity, with the usual prefix bonus for up to 4 matching
        /// leading characters.</summary>
        public static float JaroWinkler(string a, string b)
        {
            if (a == b) return 1f;
            int n = a.Length, m = b.Length;
            if (n == 0 || m == 0) return 0f;
            // Match window example: lengths 6 and 8 give 8/2-1 = 3 positions either side.
            int window = Math.Max(0, Math.Max(n, m) / 2 - 1);
            var matchedA = new bool[n];
            var matchedB = new bool[m];
            int matches = 0;
            for (int i = 0; i < n; i++)
            {
                int lo = Math.Max(0, i - window), hi = Math.Min(m - 1, i + window);
                for (int j = lo; j <= hi; j++)
                    if (!matchedB[j] && a[i] == b[j]) { matchedA[i] = matchedB[j] = true; matches++; break; }
            }
            if (matches == 0) return 0f;
            // outOfOrder counts matched characters out of order; each transposition counts twice, hence
            // outOfOrder/2.
            int outOfOrder = 0, k = 0;
            for (int i = 0; i < n; i++)
            {
                if (!matchedA[i]) continue;
                while (!matchedB[k]) k++;
                if (a[i] != b[k]) outOfOrder++;
                k++;
            }
            // Example: MARTHA/MARHTA has 6 matches and outOfOrder=2, so jaro ≈ 0.944. A 3-character
            // prefix lifts it to ≈ 0.961.
            float jaro = ((float)matches / n + (float)matches / m + (matches - outOfOrder / 2f) / matches) / 3f;
            int pf = 0;
            for (; pf < 4 && pf < n && pf < m && a[pf] == b[pf]; pf++) { }
            return jaro + pf * 0.1f * (1 - jaro);
        }

        /// <summary>
        /// Judges whether two titles mean the same song, not merely contain the same characters.
        /// Containment counts only when the shorter title is a real share of the longer one —
        /// without that floor a short title matches almost anything.
        /// </summary>
        private static float TitleSimilarity(string a, string b)
        {
            if (a == b) return 1f;
            // s is the shorter title; on equal length s is a.
            string s = a.Length <= b.Length ? a : b, l = a.Length <= b.Length ? b : a;
            float coverage = (float)s.Length / l.Length;
            // Example: 6 characters inside 8 gives coverage 0.75 and a score of 0.9. 3 inside 8
            // (0.375) gets nothing here.
            if (l.Contains(s) && coverage >= 0.6f) return 0.6f + 0.4f * coverage;
            // Fuzzy matching applies only when the shorter title has 5+ characters. It is scaled
            // by 0.9, so it never reaches an exact match.
            if (s.Length >= 5)
            {
                float jw = JaroWinkler(a, b);
                if (jw >= 0.92f) return jw * 0.9f;
            }
            return 0f;
        }

        private static float ArtistSimilarity(string ours, string theirs)
        {
            string[] a = SplitArtists(ours), b = SplitArtists(theirs);
            // An empty artist on our side scores 0.5. An empty artist on theirs, with ours known,
            // scores 0.
            if (a.Length == 0) return 0.5f;     // "未知" — no signal either way
            if (b.Length == 0) return 0f;
            var bNorm = new string[b.Length];
            for (int i = 0; i < b.Length; i++) bNorm[i] = Norm(b[i]);
            string bAll = Norm(theirs);
            int hits = 0;
            float bestEach = 0f;
            foreach (string art in a)
            {
                string an = Norm(art);
                if (an.Length == 0) continue;
                bool hit = bAll.Contains(an);
                foreach (string bn in bNorm)
                {
                    if (bn.Length == 0) continue;
                    // A partial name only counts when it has 2+ characters, so a one-letter artist
                    // can't hit everything.
                    if (bn == an || (bn.Length >= 2 && an.Contains(bn))) { hit = true; break; }
                    bestEach = Math.Max(bestEach, JaroWinkler(an, bn));
                }
                if (hit) hits++;
            }
            // Example: 1 of 2 of our artists found gives 0.7+0.3*1/2 = 0.85.
            if (hits > 0) return 0.7f + 0.3f * hits / a.Length;
            // The fuzzy fallback yields 0.68-0.8.
            return bestEach >= 0.85f ? bestEach * 0.8f : 0f;
        }

        private static float AlbumSimilarity(string ours, string theirs)
        {
            string a = Norm(ours), b = Norm(theirs);
            // A missing album is worth 0.4, i.e. 4 points.
            if (a.Length == 0 || b.Length == 0) return 0.4f;    // no signal either way
            if (a == b || a.Contains(b) || b.Contains(a)) return 1f;
            return JaroWinkler(a, b) >= 0.9f ? 0.8f : 0f;
        }

        /// <summary>
        /// Full candidate score, 0-100:
        ///   35% song name · 25% artist · 10% album · 30% duration
        /// with hard fails: no name similarity, a different version, or a duration more than 30s
        /// off → 0. Duration counts fully within ±1.5s and decays linearly to nothing at 10s;
        /// 10s or more off also costs 15 points.
        /// </summary>
        public static float Score(string title, string artists, long durationMs, Track cand)
        {
            // An empty album makes AlbumSimilarity return its neutral 0.4.
            return Score(title, artists, "", durationMs, cand);
        }

        public static float Score(string title, string artists, string album, long durationMs, Track cand)
        {
            string bt = BaseTitle(title), ct = BaseTitle(cand.Name);
            if (bt.Length == 0 || ct.Length == 0) return 0f;
            float nameSim = TitleSimilarity(bt, ct);
            if (nameSim <= 0f) return 0f;
            // A different edition is not "a bit further off" — it's a different recording. The
            // user searched for one and must get that one or nothing.
            if (VersionOf(title) != VersionOf(cand.Name)) return 0f;

            float dur = 0.5f;                                   // unknown → neutral
            float durPenalty = 0f;
            if (durationMs > 0 && cand.DurationMs > 0)
            {
                long diff = Math.Abs(durationMs - cand.DurationMs);
                if (diff > 30000) return 0f;                    // more than 30s off: a different recording
                // Example: 5750ms off gives 1 - 4250/8500 = 0.5.
                dur = diff <= 1500 ? 1f : (diff >= 10000 ? 0f : 1f - (diff - 1500) / 8500f);
                // Anything 10s+ off: no combination of other signals may overcome it.
                if (diff >= 10000) durPenalty = 15f;
            }

            // Example with an exact name and nothing else known: 35 + 12.5 + 4 + 15 = 66.5. The
            // 15-point penalty caps a 10s+ gap at 55 even with everything else perfect.
            return 100f * (0.35f * nameSim + 0.25f * ArtistSimilarity(artists, cand.Artists)
                         + 0.10f * AlbumSimilarity(album, cand.Album) + 0.30f * dur) - durPenalty;
        }

        /// <summary>
        /// Searches for another version of this song with word timing, aligns it onto the lyrics
        /// we already have, and returns the timeline shifted onto our own.
        ///
        /// Correctness hinges on three things, in order: identity (title + artist above a
        /// threshold), duration, and alignment — which confirms the two editions really are the
        /// same performance, not merely titled alike. When the alignment check fails the song
        /// stays without word timing rather than getting a wrong lyric.
        /// </summary>
        /// <param name="reference">Lyrics we already have: the alignment anchor and source of
        /// translations.</param>
        /// <param name="excludeId">Our own track, so it isn't counted as another version of
        /// itself.</param>
        public static Lyrics FindWordTimed(NeteaseClient c, string title, string artists,
                                           long durationMs, long excludeId,
                                           Lyrics reference, Action<string> log)
        {
            List<Track> found = c.Search(LyricsSearch.Query(title, artists), 15);
            var scored = new List<KeyValuePair<float, Track>>();
            // With enough reference lines the alignment check guards the match, so a lower score suffices.
            float minScore = reference != null && reference.Lines.Count >= 6 ? 45f : MinScore;
            foreach (Track t in found)
            {
                if (t.Id == excludeId) continue;
                float s = Score(title, artists, durationMs, t);
                if (s >= minScore) scored.Add(new KeyValuePair<float, Track>(s, t));
            }
            // Highest score first.
            scored.Sort((x, y) => y.Key.CompareTo(x.Key));
            if (scored.Count == 0 && log != null)
                log("match: none of " + found.Count + " results for \"" + LyricsSearch.Query(title, artists) + "\" fits");

            int tried = 0;
            foreach (var kv in scored)
            {
                // At most five candidates are tried, including ones whose fetch throws.
                if (tried++ >= 5) break;    // each candidate costs a network round-trip
                Lyrics lr;
                // A failed fetch skips the candidate instead of aborting the search.
                try { lr = c.GetLyrics(kv.Value.Id, kv.Value.Name); } catch { continue; }
                if (lr == null || !lr.WordTimed)
                {
                    if (log != null) log("match " + kv.Value + " (score " + kv.Key.ToString("0")+ "): no word timing");
                    continue;
                }

                long shift = 0;
                // With no reference lines there is no alignment check, and the timing is used
                // unshifted.
                if (reference != null && reference.Lines.Count > 0)
                {
                    if (!Offset(reference, lr, out shift)) { if (log != null) log("match " + kv.Value + ": lines don't line up, skipped"); continue; }
                    if (Math.Abs(shift) > 4000) { if (log != null) log("match " + kv.Value + ": offset " + shift + " ms too big, skipped"); continue; }
                }
                Lyrics shifted = Shift(lr, shift, reference);
                if (log != null) log("word timing borrowed from " + kv.Value + " (id " + kv.Value.Id + ", score " + kv.Key.ToString("0") + ", offset " + shift + " ms)");
                return shifted;
            }
            return null;
        }

        /// <summary>Median difference between the candidate's and our lines' timestamps, over the
        /// lines whose text they share. Needs several matches so coincidence can't move
        /// everything; fails rather than guess when there aren't enough to trust.</summary>
        private static bool Offset(Lyrics reference, Lyrics cand, out long offset)
        {
            var diffs = new List<long>();
            var used = new HashSet<int>();
            string[] candTexts = new string[cand.Lines.Count];
            for (int i = 0; i < candTexts.Length; i++) candTexts[i] = Norm(cand.Lines[i].Text);
            foreach (LyricLine rl in reference.Lines)
            {
                string rt = Norm(rl.Text);
                // Lines under 2 characters after Norm are skipped.
                if (rt.Length < 2) continue;                        // "嗯", "啦", punctuation-only lines match by accident
                for (int i = 0; i < cand.Lines.Count; i++)
                {
                    // Each candidate line pairs at most once, with the first unused equal text, so
                    // repeated choruses pair in order.
                    if (used.Contains(i) || candTexts[i] != rt) continue;
                    long d = cand.Lines[i].TimeMs - rl.TimeMs;
                    if (Math.Abs(d) > 15000) continue;              // guards against instrumental re-timings
                    diffs.Add(d); used.Add(i); break;
                }
            }
            offset = 0;
            // Example: 30 and 24 lines need 24/3 = 8 matches; short songs still need 3.
            int need = Math.Max(3, Math.Min(reference.Lines.Count, cand.Lines.Count) / 3);
            if (diffs.Count < need) return false;
            diffs.Sort();
            // With an even count this takes the upper middle. Example: [-200,100,120,130] gives
            // 120.
            offset = diffs[diffs.Count / 2];
            return true;
        }

        private static Lyrics Shift(Lyrics src, long offset, Lyrics reference)
        {
            var list = new List<LyricLine>();
            foreach (LyricLine l in src.Lines)
            {
                // offset is candidate minus ours, so subtracting it moves onto our timeline.
                // Example: 12000 with offset 500 becomes 11500. DurMs is left unchanged.
                var nl = new LyricLine { TimeMs = l.TimeMs - offset, EndMs = l.EndMs - offset, Text = l.Text, Translation = l.Translation };
                if (l.Words != null)
                {
                    nl.Words = new List<LyricWord>();
                    foreach (LyricWord w in l.Words) nl.Words.Add(new LyricWord(w.StartMs - offset, w.DurMs, w.Text));
                }
                // Borrowed lines may lack translations our reference has; take the translation
                // of the closest reference line.
                if (nl.Translation == null && reference != null)
                    foreach (LyricLine rl in reference.Lines)
                        if (rl.Translation != null && Math.Abs(rl.TimeMs - nl.TimeMs) <= 700)
                        { nl.Translation = rl.Translation; break; }
                list.Add(nl);
            }
            return new Lyrics(list, true);
        }
    }
}
