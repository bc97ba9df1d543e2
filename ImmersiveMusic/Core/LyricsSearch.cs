using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

namespace ImmersiveMusic.Core
{
    // LyricsSearch: find a song's lyrics on the music sources. Several are searched at once and
    // everything is scored. The best answer is kept, and a missing translation is completed from
    // the other answers.
    public static class LyricsSearch
    {
        // Below this a match is too likely to be a different song (or the same song by someone
        // else): better show "no lyrics" than the wrong song's lyrics.
        public const float MinScore = 60f;
        public const string LrcLib = "lrclib";

        // The source's display name — it shows in match logs and in the lyrics status line.
        public static string SourceName(string id, bool chinese = true)
        {
            return id == LrcLib ? "LRCLIB" : Sources.Name(id, chinese);
        }

        // The search text: the title without its version suffix and brackets, plus the first artist.
        static readonly Regex Suffix = new Regex(
            @"\s+-\s+(.*(remaster|version|live|edit|mix|single|ep|from|feat|版).*)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex Brackets = new Regex(@"[\(\[（【][^\)\]）】]*[\)\]）】]", RegexOptions.CultureInvariant);
        static readonly Regex Punct = new Regex(@"[\(\)\[\]（）【】]", RegexOptions.CultureInvariant);
        static readonly Regex FeatPart = new Regex(
            @"\b(feat|ft|featuring)\b\.?.*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        public static string Query(string title, string artists)
        {
            // "Song - 2011 Remaster" becomes "Song", and "Song (Live)" becomes "Song" at the next
            // step.
            string t = Suffix.Replace(title ?? "", "");
            string unbracketed = Brackets.Replace(t, " ").Trim();
            // A title made only of brackets, like "(Intro)", is kept as it was.
            if (unbracketed.Length > 0) t = unbracketed;   // only when stripping leaves something
            string[] names = LyricsMatcher.SplitArtists(artists);
            return (t + " " + (names.Length > 0 ? names[0] : "")).Trim();
        }

        // What to search for, best first. Where the title carries version info, the full title
        // (brackets and "feat" part removed) is tried first; then the trimmed query, then the
        // title alone. Empty and repeated queries are left out.
        public static List<string> Queries(string title, string artists)
        {
            var qs = new List<string>();
            string[] names = LyricsMatcher.SplitArtists(artists);
            string first = names.Length > 0 ? names[0] : "";
            string trimmed = Query(title, artists);
            if (LyricsMatcher.VersionOf(title).Length > 0)
            {
                // The feat part is cut to the end of the title, then bracket marks become spaces.
                // "Song (Live) feat. X" gives "Song Live".
                string t = Punct.Replace(FeatPart.Replace(title ?? "", ""), " ");
                t = Regex.Replace(t, @"\s+", " ").Trim();
                Add(qs, (t + " " + first).Trim());
            }
            Add(qs, trimmed);
            string titleOnly = Query(title, "");
            // Without an artist this would equal the trimmed query anyway.
            if (first.Length > 0) Add(qs, titleOnly);
            return qs;
        }

        private static void Add(List<string> list, string q)
        {
            if (q.Length == 0 || list.Contains(q)) return;
            list.Add(q);
        }

        // The best answer of FindAll, or null when no source found anything.
        public static LyricsHit Find(Sources src, string title, string artists, string album,
            long durationMs, Action<string> log, int waitMs = 9000)
        {
            var all = FindAll(src, title, artists, album, durationMs, log, waitMs);
            // No onLate is passed, so late answers are dropped here.
            return all.Count > 0 ? all[0] : null;
        }

        // Every source's best answer, best first. One thread per source, in parallel; waits up to
        // `waitMs`, but stops once every source answered or 1.2 s after the first answer. If sources
        // are still out, a "late" thread waits for them (up to 45 s); onLate then gets the new list,
        // best first, on that thread, if more sources answered than before.
        public static List<LyricsHit> FindAll(Sources src, string title, string artists, string album,
            long durationMs, Action<string> log, int waitMs = 8000,
            Action<List<LyricsHit>> onLate = null)
        {
            var queries = Queries(title, artists);
            // The last slot is LRCLIB, which is not in Sources.Ids.
            int n = Sources.Ids.Length + 1;            // + LRCLIB
            var hits = new LyricsHit[n];
            var done = new bool[n];
            var gate = new object();
            for (int k = 0; k < n; k++)
            {
                // Each closure needs its own copy, because k is shared by every iteration.
                int i = k;
                string id = i < Sources.Ids.Length ? Sources.Ids[i] : LrcLib;
                var t = new System.Threading.Thread(() =>
                {
                    LyricsHit h = null;
                    try
                    {
                        h = id == LrcLib
                            ? FromLrcLib(title, artists, album, durationMs)
                            : One(src, id, queries, title, artists, album, durationMs);
                    }
                    catch (Exception e)
                    {
                        log?.Invoke("lyrics search on " + LyricsSearch.SourceName(id, false) + " failed: "
                            + e.Message);
                    }
                    // Every thread reaches this line, even after a failure or an empty result, so
                    // done always fills up. PulseAll wakes both the main wait and the late thread.
                    lock (gate) { hits[i] = h; done[i] = true; Monitor.PulseAll(gate); }
                }) { IsBackground = true, Name = "ImmersiveMusic lyrics " + id };
                t.Start();
            }
            DateTime start = DateTime.UtcNow;
            DateTime firstHit = DateTime.MaxValue;
            int pending = 0;
            lock (gate)
            {
                for (;;)
                {
                    pending = 0;
                    for (int i = 0; i < n; i++) if (!done[i]) pending++;
                    else if (hits[i] != null && firstHit == DateTime.MaxValue) firstHit = DateTime.UtcNow;
                    if (pending == 0) break;
                    // The last stragglers are usually no better: once something has answered and
                    // the room has been quiet a moment, take what we have.
                    double elapsedMs = (DateTime.UtcNow - start).TotalMilliseconds;
                    double quiet = firstHit == DateTime.MaxValue
                        ? 0 : (DateTime.UtcNow - firstHit).TotalMilliseconds;
                    // The wait ends either waitMs after start or 1200 ms after a finished hit was
                    // first seen. With the default 8000, an early hit at 500 ms ends the wait near
                    // 1700 ms.
                    if (elapsedMs >= waitMs || quiet >= 1200) break;
                    // The timeout makes the time limits get checked even when no thread pulses.
                    Monitor.Wait(gate, 100);
                }
            }
            var first = Collect(hits, gate, log, queries.Count > 0 ? queries[0] : "");
            // Threads still running go on writing into hits after this method returns. Only the
            // late thread reads those answers.
            if (pending > 0 && onLate != null)
            {
                int had = first.Count; var best = had > 0 ? first[0] : null;
                var late = new System.Threading.Thread(() =>
                {
                    // The 45 s count starts when the late thread starts.
                    var deadline = DateTime.UtcNow.AddSeconds(45);
                    lock (gate)
                    {
                        while (DateTime.UtcNow < deadline)
                        {
                            bool any = false;
                            for (int i = 0; i < n; i++) if (!done[i]) any = true;
                            if (!any) break;
                            Monitor.Wait(gate, 250);
                        }
                    }
                    // A null log keeps the per-source lines from being logged twice. Borrowing
                    // still runs again on the shared Lyrics objects.
                    var better = Collect(hits, gate, null, queries.Count > 0 ? queries[0] : "");
                    if (better.Count > had)
                    {
                        log?.Invoke("lyrics search: " + (better.Count - had) + " slow source(s) answered"
                            + (better[0] != best ? ", better: "
                                + LyricsSearch.SourceName(better[0].Source, false) + " (score "
                                + better[0].Score.ToString("0") + ")" : ""));
                        // A throwing callback is kept from escaping the background thread.
                        try { onLate(better); } catch { }
                    }
                }) { IsBackground = true, Name = "ImmersiveMusic lyrics (late)" };
                late.Start();
            }
            return first;
        }

        // Gathers every source's finished answer, best first, logs each one — and gives an answer
        // missing its translation the translation of another answer that has one.
        static List<LyricsHit> Collect(LyricsHit[] hits, object gate, Action<string> log, string query)
        {
            var all = new List<LyricsHit>();
            lock (gate) foreach (var h in hits) if (h != null) all.Add(h);
            all.Sort((a, b) => b.Rank.CompareTo(a.Rank));
            if (all.Count == 0) { log?.Invoke("lyrics search \"" + query + "\": nothing on any source"); return all; }
            for (int i = 0; i < all.Count; i++)
            {
                var m = all[i];
                log?.Invoke("  " + LyricsSearch.SourceName(m.Source, false) + ": " + m.Track
                    + " (score " + m.Score.ToString("0") + ", "
                    + (m.Lyrics.WordTimed ? "word" : "line") + " timing"
                    + (HasTranslation(m.Lyrics) ? ", translated" : "") + ")"
                    + (i == 0 ? "  <- used" : ""));
            }
            // This changes the Lyrics objects in place, in rank order. A dst that has just
            // borrowed can then lend to later answers.
            foreach (var dst in all)
            {
                if (HasTranslation(dst.Lyrics)) continue;
                foreach (var src in all) if (src != dst && HasTranslation(src.Lyrics))
                {
                    BorrowTranslation(dst.Lyrics, src.Lyrics);
                    // Borrowing is logged only for the answer that gets used.
                    if (dst == all[0]) log?.Invoke("  translation borrowed from " + LyricsSearch.SourceName(src.Source, false));
                    break;
                }
            }
            return all;
        }

        // LRCLIB: one search request, synced results scored like everything else.
        static LyricsHit FromLrcLib(string title, string artists, string album, long durationMs)
        {
            string[] names = LyricsMatcher.SplitArtists(artists);
            // The title goes without artists; the first artist goes in its own parameter.
            string url = "https://lrclib.net/api/search?track_name="
                + Uri.EscapeDataString(Query(title, ""))
                + (names.Length > 0 ? "&artist_name=" + Uri.EscapeDataString(names[0]) : "");
            var list = Json.Parse(Http.Get(url, null, null)) as List<object>;
            if (list == null) return null;
            LyricsHit best = null;
            foreach (var it in list)
            {
                string synced = Json.Str(it, "syncedLyrics");
                if (string.IsNullOrEmpty(synced)) continue;   // instrumental, or timing-free
                double sec;
                // An unparsable or missing duration leaves sec at 0, so DurationMs becomes 0.
                double.TryParse(Json.Str(it, "duration") ?? "", System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out sec);
                var tr = new Track {
                    Source = LrcLib, Key = Json.Str(it, "id") ?? "",
                    Name = Json.Str(it, "trackName") ?? "",
                    Artists = Json.Str(it, "artistName") ?? "",
                    Album = Json.Str(it, "albumName") ?? "",
                    DurationMs = (long)(sec * 1000),
                };
                float score = LyricsMatcher.Score(title, artists, album, durationMs, tr);
                // A strictly higher score is needed, so the earliest of equal scores stays.
                // Scoring first avoids building lyrics for rejects.
                if (score < MinScore || (best != null && score <= best.Score)) continue;
                var ly = Lyrics.Build(synced, null, null, tr.Name);
                if (ly.Lines.Count > 0) best = new LyricsHit { Lyrics = ly, Track = tr, Source = LrcLib, Score = score };
            }
            return best;
        }

        // The pick rule, once: highest Rank, first one wins ties.
        public static LyricsHit Pick(List<LyricsHit> all)
        {
            LyricsHit best = null;
            foreach (var m in all)
                if (best == null || m.Rank > best.Rank) best = m;
            return best;
        }

        // One source: search each query until one yields a match, try more than one hit
        // (the first result is often a cover by someone else), keep the best score
        // that has lyrics, and stop early once a word-timed answer is in hand.
        static LyricsHit One(Sources src, string id, List<string> queries,
            string title, string artists, string album, long durationMs)
        {
            var cand = new List<KeyValuePair<float, Track>>();
            var seen = new HashSet<string>();
            Exception lastError = null;
            foreach (string q in queries)
            {
                List<Track> list;
                try { list = src.Search(id, q, 12); }
                catch (Exception e) { lastError = e; continue; }  // a flaky term doesn't end the source
                foreach (var t in list)
                {
                    if (!seen.Add(t.Uid)) continue;
                    float s = LyricsMatcher.Score(title, artists, album, durationMs, t);
                    if (s >= MinScore) cand.Add(new KeyValuePair<float, Track>(s, t));
                }
                // Candidates are deduplicated by Uid across queries. The first query that scores
                // any candidate ends the search.
                if (cand.Count > 0) break;      // exact queries answered: no need for the looser ones
            }
            // Errors surface only when no query produced a candidate.
            if (cand.Count == 0 && lastError != null) throw lastError;
            cand.Sort((a, b) => b.Key.CompareTo(a.Key));
            LyricsHit first = null;
            // At most the three best-scored candidates get their lyrics fetched.
            for (int i = 0; i < cand.Count && i < 3; i++)
            {
                // The bar is the first fetched hit, not cand[0]. With that hit at 85, a candidate
                // at 76 stops the loop because 76 < 77.
                if (first != null && cand[i].Key < first.Score - 8) break;  // far behind: not worth fetching
                Lyrics ly;
                try { ly = src.GetLyrics(cand[i].Value); } catch { continue; }
                if (ly == null || ly.Lines.Count == 0) continue;
                var hit = new LyricsHit { Lyrics = ly, Track = cand[i].Value, Source = id, Score = cand[i].Key };
                // A word-timed hit is returned even over a higher-scored line-timed hit already
                // fetched.
                if (ly.WordTimed) return hit;   // best possible: stop here
                if (first == null) first = hit;
            }
            return first;
        }

        public static bool HasTranslation(Lyrics ly)
        {
            if (ly == null) return false;
            int n = 0;
            foreach (var l in ly.Lines) if (!string.IsNullOrEmpty(l.Translation)) n++;
            // At least max(2, lines/4) lines must be translated. 20 lines need 5, 6 lines need 2,
            // and empty lyrics never count.
            return n >= Math.Max(2, ly.Lines.Count / 4);   // a couple of stray pairs don't count
        }

        // Another source's translation for the same song — lines matched by nearest time.
        private static void BorrowTranslation(Lyrics to, Lyrics from)
        {
            foreach (var l in to.Lines)
            {
                if (!string.IsNullOrEmpty(l.Translation)) continue;
                LyricLine best = null;
                // The nearest translated line under 800 ms away wins. For a line at 12000, source
                // lines at 11500 and 12300 give 12300.
                long bestDt = 800;                 // more than this apart: a different section
                foreach (var s in from.Lines)
                {
                    long dt = Math.Abs(s.TimeMs - l.TimeMs);
                    if (dt < bestDt && !string.IsNullOrEmpty(s.Translation)) { bestDt = dt; best = s; }
                }
                if (best != null) l.Translation = best.Translation;
            }
        }
    }
}
