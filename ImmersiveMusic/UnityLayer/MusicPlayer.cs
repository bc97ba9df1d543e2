/*
 * Plays a queue of tracks through one AudioSource, or mirrors an external player's clock so lyrics
 * for that player's song can be shown. Own playback runs PlayIndex into the Load coroutine, which
 * fetches lyrics in a Jobs.Run job, resolves the song link, downloads and decodes the whole file
 * and then plays it. On failure, Fail shows a message and SkipLater moves on. Follow mode instead
 * keeps a clock extrapolated from FollowState reports and searches lyrics in FindFollowLyrics,
 * with LateHits and NextFollowVersion changing the shown match. The shared token counter is bumped
 * on each switch, so callbacks from older loads and searches are dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ImmersiveMusic.Core;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace ImmersiveMusic.UnityLayer
{
    // Plays the queue's songs, or follows an external player's clock so its
    // song's lyrics can be shown.
    public class MusicPlayer : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it holds whichever instance awoke last.
        /// </summary>
        public static MusicPlayer Instance;
        /// <summary>
        /// Chooses between a Chinese and an English string. By default it returns the Chinese one;
        /// callers can replace the delegate to pick the other.
        /// </summary>
        public static Func<string, string, string> T = (zh, en) => zh;

        /// <summary>
        /// Used only for word-timed lyrics matching. Catalog supplies lyrics, links and login
        /// state.
        /// </summary>
        public NeteaseClient Client;
        public Sources Catalog;
        /// <summary>
        /// Read by Next: One repeats on auto-advance, Order stops after the last song, and Shuffle
        /// picks a random other index.
        /// </summary>
        public RepeatMode Repeat;

        public readonly List<Track> Queue = new List<Track>();
        /// <summary>
        /// -1 means no song is picked. PlayIndex wraps any index into 0..Count-1.
        /// </summary>
        public int Index { get; private set; } = -1;
        public PlayState State { get; private set; } = PlayState.Stopped;
        public Track Current { get; private set; }
        public SongUrl CurrentUrl { get; private set; }
        public Lyrics CurrentLyrics { get; private set; }
        /// <summary>
        /// Copied from the web request's downloadProgress each frame while downloading, so it runs
        /// from 0 to 1.
        /// </summary>
        public float LoadProgress { get; private set; }
        /// <summary>
        /// Text meant for the user; "" when there is nothing to show.
        /// </summary>
        public string Message { get; private set; } = "";

        public float Volume
        {
            // Before Awake has created the source, reads return 0.8 and writes are ignored. Writes
            // are clamped, so 1.5 becomes 1.
            get { return src != null ? src.volume : 0.8f; }
            set { if (src != null) src.volume = Mathf.Clamp01(value); }
        }

        // Look for word-timed lyrics when a song only has line-synced ones.
        public bool MatchWordTimed = true;
        /// <summary>
        /// "" for none, a source tag plus "-yrc" or "-lrc" for own playback, "matched-yrc" when
        /// LyricsMatcher supplied word timing, or the hit's Tag in follow mode.
        /// </summary>
        public string LyricsSource { get; private set; } = "";

        /// <summary>
        /// Starts with an empty handler so it can be raised without a null check. It is raised with
        /// null when playback stops.
        /// </summary>
        public event Action<Track> TrackChanged = t => { };

        /// <summary>
        /// Called each time a clip starts, so a group chosen later still applies to the next song.
        /// </summary>
        public Func<AudioMixerGroup> MixerGroup = () => null;
        AudioSource src;
        System.Random rng = new System.Random();
        /// <summary>
        /// Generation counter. Follow, Rematch, StopFollowing, Stop and PlayIndex bump it, and
        /// every callback compares the value it captured against it, so results from a superseded
        /// load or search are dropped.
        /// </summary>
        int token;
        // Spectrum buffer for the bass follower; only read while Analyse is on.
        public bool Analyse = true;
        /// <summary>
        /// GetSpectrumData fills all 256 bins, but only bins 1 to 3 are read.
        /// </summary>
        float[] spectrum = new float[256];
        /// <summary>
        /// Kept at least 1e-5 so the bass normalisation never divides by zero.
        /// </summary>
        float bassPeak = 1e-5f;
        float bassAvg;
        // Where a trial clip starts within the whole song.
        long clipOffsetMs;

        // When the current clip was started.
        float playingSince;

        /// <summary>
        /// Creates the single AudioSource that the rest of the class uses without null checks, so
        /// it must run before any playback call.
        /// </summary>
        void Awake()
        {
            Instance = this;
            src = gameObject.AddComponent<AudioSource>();
            src.playOnAwake = false;
            // Looping is off so that Update can tell when a clip has ended and advance.
            src.loop = false;
            src.spatialBlend = 0f; // 2D: volume set by the mixer, not distance
            // Keeps the music audible while AudioListener.pause is set.
            src.ignoreListenerPause = true;
            src.priority = 0;
            src.volume = 0.8f;
        }

        /// <summary>
        /// Counts Paused and Loading too. In follow mode State is only ever Playing or Paused.
        /// </summary>
        public bool IsActive => State == PlayState.Playing || State == PlayState.Paused
            || State == PlayState.Loading;
        /// <summary>
        /// In follow mode there is no clip to ask, so State alone decides.
        /// </summary>
        public bool IsPlaying => State == PlayState.Playing
            && (Following || src.isPlaying);

        // --- follow mode: track an external player ---

        public bool Following { get; private set; }
        /// <summary>
        /// The raw extrapolated clock, without the two offsets that PositionMs adds.
        /// </summary>
        public long FollowClockMs => ExtNow;
        public string FollowApp { get; private set; } = "";
        public string FollowSongId = "";       // the player's own song id, "" if it knows none
        // True while the lyrics search for the followed song runs.
        public bool FollowSearching { get; private set; }
        /// <summary>
        /// With 1200, a report 800 ms off the clock is ignored, while one 1500 ms off snaps the
        /// clock to it.
        /// </summary>
        public long FollowSyncMs = 1200;       // only snap when we drift past this
        /// <summary>
        /// Defaults to a no-op. The commands sent are "toggle", "pause", "next", "prev" and "seek
        /// &lt;ms&gt;".
        /// </summary>
        public Action<string> FollowCommand = c => { }; // toggle/pause/next/prev/seek X
        /// <summary>
        /// Ordered best first. FollowPick indexes into it.
        /// </summary>
        public readonly List<LyricsHit> FollowHits = new List<LyricsHit>();

        // The player's clock, extrapolated between reports at rate 1.
        long extPos; float extAt; bool extPlaying;

        /// <summary>
        /// Paused own playback does not count as busy, and nothing counts while following.
        /// </summary>
        public bool OwnBusy => !Following && (State == PlayState.Playing
            || State == PlayState.Loading);
        /// <summary>
        /// Example: extPos 10000 reported at 5.0 s and now 6.5 s gives 11500 while playing. While
        /// paused it stays at 10000.
        /// </summary>
        long ExtNow => extPlaying ? extPos + (long)((Time.unscaledTime - extAt) * 1000f) : extPos;
        // Offsets added to the followed position.
        public long FollowOffsetMs;
        /// <summary>
        /// Both offsets are added in PositionMs and subtracted again in Seek before a seek command
        /// is sent.
        /// </summary>
        public long FollowAppOffsetMs;

        /// <summary>
        /// Bumping token and stopping coroutines cancels any own load and any earlier follow
        /// search. The queue is cleared, so Next and Previous can only forward commands. The clock
        /// stays paused at 0 until the first FollowState report. swapAllowed is stored in
        /// followSwap for FindFollowLyrics to read.
        /// </summary>
        public void Follow(string app, Track t, bool swapAllowed = false)
        {
            token++;
            StopAllCoroutines();
            src.Stop(); DropClip();
            Following = true; FollowApp = app ?? ""; Queue.Clear(); Index = -1;
            Current = t; CurrentLyrics = null; CurrentUrl = null;
            LyricsSource = ""; Message = ""; clipOffsetMs = 0;
            extPos = 0; extAt = Time.unscaledTime; extPlaying = false;
            State = PlayState.Paused;
            followSwap = swapAllowed;
            // Listeners learn of the new track before its lyrics search starts.
            TrackChanged(t);
            FindFollowLyrics();
        }

        // Search the followed song's lyrics again.
        public void Rematch()
        {
            // The token bump drops the running search's result and any late hits, and
            // FindFollowLyrics then starts afresh.
            if (!Following || Current == null) return;
            token++;
            FindFollowLyrics();
        }

        // Which match is showing right now (0-based), so tapping can cycle
        // through the alternatives.
        public int FollowPick { get; private set; }

        /// <summary>
        /// Title, artists, album, id, duration, token and the swap flag are copied before the job
        /// starts, so the job works from those values. The job tries an exact lookup by the
        /// player's id, then a general search whose later results are posted to LateHits. A weak
        /// result may be retried with title and artist swapped, and a word-timed version may be
        /// sought. The result callback stores the hits and shows the first one.
        /// </summary>
        void FindFollowLyrics()
        {
            var t = Current;
            int my = token;
            bool swap = followSwap;
            FollowHits.Clear(); FollowPick = 0; FollowSearching = true;
            string title = t.Name, artists = t.Artists, album = t.Album;
            string songId = FollowSongId ?? ""; long dur = t.DurationMs;
            Jobs.Run(() =>
            {
                // Non-null only when FollowSongId names a song the catalog can look up directly.
                var exact = ById(songId, title, artists, album, dur);
                var all = LyricsSearch.FindAll(Catalog, title, artists, album, dur,
                    s => Jobs.Log(s), 8000,
                    late =>
                    {
                        Jobs.Post(() => LateHits(my, late));
                    });
                if (exact != null)
                {
                    // Drops the search's copy of the exact song (same source and Uid) so it is not
                    // listed twice, then puts the exact hit first. This path skips both the swap
                    // retry and word-timed matching.
                    all.RemoveAll(h => h.Source == exact.Source
                        && h.Track != null && h.Track.Uid == exact.Track.Uid);
                    all.Insert(0, exact);
                    return new KeyValuePair<List<LyricsHit>, KeyValuePair<Lyrics, bool>>(
                        all, new KeyValuePair<Lyrics, bool>(null, false));
                }
                // A missing or weak match may be a song whose title and artist
                // were reported swapped: search again that way and keep the
                // result that scores higher.
                bool swapped = false;
                // Example: a best score of 60 is below 75, so the search runs again with artists
                // passed as the title. Its list is kept only if its top score beats 60.
                if (swap && artists.Length > 0
                    && (all.Count == 0 || all[0].Score < 75f))
                {
                    var bySong = LyricsSearch.FindAll(Catalog, artists, title, album, dur,
                        s => Jobs.Log(s), 8000, null);
                    if (bySong.Count > 0
                        && (all.Count == 0 || bySong[0].Score > all[0].Score))
                    { all = bySong; swapped = true; }
                }
                Lyrics timed = null;
                // Matching runs only when the best hit lacks word timing. It passes title and
                // artist in the same order the kept search used, and the song id only for source
                // "" tracks, otherwise 0.
                bool match = MatchWordTimed && all.Count > 0
                    && !all[0].Lyrics.WordTimed;
                if (match)
                {
                    var t0 = all[0].Track;
                    timed = LyricsMatcher.FindWordTimed(Client,
                        swapped ? artists : title, swapped ? title : artists,
                        dur, t0.Source == "" ? t0.Id : 0, all[0].Lyrics,
                        s => Jobs.Log(s));
                }
                return new KeyValuePair<List<LyricsHit>, KeyValuePair<Lyrics, bool>>(
                    all, new KeyValuePair<Lyrics, bool>(timed, swapped));
            }, r =>
            {
                // Drops the result if a newer follow, Rematch or stop has happened since this
                // search began.
                if (my != token || !Following) return;
                FollowSearching = false;
                FollowHits.AddRange(r.Key);
                // t is the same object as Current, since any change of Current in follow mode
                // bumps the token. Swapping its fields therefore changes the shown track.
                if (r.Value.Value)
                {
                    // The pick came from the swapped search: swap the
                    // track's title and artist to match it.
                    string tmp = t.Name; t.Name = t.Artists; t.Artists = tmp;
                }
                // Shows the best hit, with the word-timed lyrics in place of its own when matching
                // found any.
                ShowFollowHit(0, r.Value.Key);
                Jobs.Log("following " + t + ": lyrics "
                    + (CurrentLyrics == null ? "none" : CurrentLyrics.Lines.Count + " lines, "
                        + LyricsSource) + (FollowHits.Count > 0
                        ? ", matched " + FollowHits[0].Track.Uid + ", "
                            + FollowHits.Count + " version(s)" : ", no match"));
            }, e =>
            {
                // Only the current search clears the searching flag and sets the message, but
                // every failure is logged.
                if (my == token)
                {
                    FollowSearching = false;
                    Message = T("找歌词时出错：", "Lyrics lookup failed: ") + e.Message;
                }
                Jobs.Log("follow lyrics failed: " + e.Message);
            });
        }

        // Lyrics for the player's own song id ("ncm:" or "qq:"), or null for
        // anything else.
        LyricsHit ById(string songId, string title, string artists,
            string album, long dur)
        {
            // Example: "ncm:12345" gives Source "" and Id 12345, and "qq:abc" gives Source "qq"
            // and Key "abc". "ncm:0", "ncm:x" or any other prefix returns null. Exceptions are
            // logged and returned as null so the general search still runs.
            if (string.IsNullOrEmpty(songId) || Catalog == null) return null;
            try
            {
                var t = new Track { Name = title, Artists = artists,
                    Album = album, DurationMs = dur };
                long id;
                if (songId.StartsWith("ncm:")
                    && long.TryParse(songId.Substring(4), out id) && id > 0)
                { t.Source = ""; t.Id = id; }
                else if (songId.StartsWith("qq:") && songId.Length > 3)
                { t.Source = "qq"; t.Key = songId.Substring(3); }
                else return null;
                var l = Catalog.GetLyrics(t);
                Jobs.Log("lyrics by the player's own id " + songId + ": "
                    + (l == null ? "none" : l.Lines.Count + " lines"));
                // Score 100 keeps it ahead of ordinary search hits.
                return l == null ? null : new LyricsHit { Lyrics = l, Track = t,
                    Source = t.Source, Score = 100 };
            }
            catch (Exception e)
            {
                Jobs.Log("lyrics by id " + songId + " failed: " + e.Message);
                return null;
            }
        }

        // Results that arrive after the search finished. They replace the
        // list; the shown pick only changes when nothing was shown, or the
        // first match is shown and the new best ranks clearly higher.
        void LateHits(int my, List<LyricsHit> all)
        {
            // Late results that arrive while FollowSearching is still true, before the main
            // result, are discarded, as are empty lists.
            if (my != token || !Following || FollowSearching || all.Count == 0) return;
            var shown = FollowHits.Count > 0 ? FollowHits[FollowPick] : null;
            // Example: with the first hit shown at Rank 10, a new best of Rank 14 replaces it,
            // since 14 > 13, but Rank 13 does not. A pick the user cycled to, or matched
            // word-timed lyrics, is never replaced.
            bool definitive = shown == null || (FollowPick == 0
                && !ReferenceEquals(all[0], shown)
                && all[0].Rank > shown.Rank + 3
                && LyricsSource != "matched-yrc");
            FollowHits.Clear(); FollowHits.AddRange(all);
            if (definitive) { ShowFollowHit(0, null); return; }
            // Keeps pointing at the shown hit in the new list. If that hit is not in it, IndexOf
            // gives -1 and the pick becomes 0.
            FollowPick = Math.Max(0, FollowHits.IndexOf(shown));
        }

        /// <summary>
        /// i wraps both ways: with 3 hits, 3 becomes 0 and -1 becomes 2. A non-null wordTimed
        /// replaces the hit's lyrics and sets the tag to "matched-yrc".
        /// </summary>
        void ShowFollowHit(int i, Lyrics wordTimed)
        {
            var t = Current;
            if (FollowHits.Count == 0)
            {
                CurrentLyrics = null; LyricsSource = "";
                Message = T("没找到这首歌的歌词", "No lyrics found for this song");
                return;
            }
            FollowPick = (i % FollowHits.Count + FollowHits.Count) % FollowHits.Count;
            var h = FollowHits[FollowPick];
            CurrentLyrics = wordTimed ?? h.Lyrics;
            LyricsSource = wordTimed != null ? "matched-yrc" : h.Tag;
            Message = "";
            // The matched song fills in what the followed track leaves unknown.
            var ht = h.Track;
            // Only unknown duration and empty album are filled in. A new cover raises TrackChanged
            // so listeners can redraw.
            if (t == null || ht == null) return;
            if (t.DurationMs <= 0) t.DurationMs = ht.DurationMs;
            if (t.Album.Length == 0) t.Album = ht.Album;
            if (!string.IsNullOrEmpty(ht.CoverUrl) && t.CoverUrl != ht.CoverUrl)
            {
                t.CoverUrl = ht.CoverUrl;
                TrackChanged(t);
            }
        }

        /// <summary>
        /// Returns false when there are fewer than two versions. Otherwise it steps one on,
        /// wrapping from the last back to the first.
        /// </summary>
        public bool NextFollowVersion()
        {
            if (!Following || FollowHits.Count < 2) return false;
            ShowFollowHit(FollowPick + 1, null);
            // The log counts from 1, so the third of three shows as "3/3".
            Jobs.Log("lyrics version " + (FollowPick + 1) + "/" + FollowHits.Count
                + ": " + FollowHits[FollowPick].Track + " (" + FollowHits[FollowPick].Tag + ")");
            return true;
        }

        // The player says where it is and whether it is playing. The clock
        // snaps to the report when forced, when play/pause changed, or when
        // it drifted past FollowSyncMs.
        bool followSwap;   // a search with title and artist swapped is allowed

        /// <summary>
        /// Example: the clock reads 10000 while playing. A playing report at 10500 is 500 off and
        /// changes nothing. A paused report at 10300 changes play state with a small gap, so the
        /// clock freezes at its own 10000 instead of jumping. A forced report, or one 1200 or more
        /// off, sets the clock to the reported value. extAt restarts the extrapolation from now
        /// whenever the clock is set.
        /// </summary>
        public void FollowState(bool playing, long posMs, bool force)
        {
            if (!Following) return;
            bool moved = playing != extPlaying;
            long gap = Math.Abs(posMs - ExtNow);
            if (force || moved || gap >= FollowSyncMs)
            {
                extPos = (force || gap >= FollowSyncMs || !moved) ? posMs : ExtNow;
                extAt = Time.unscaledTime;
            }
            extPlaying = playing;
            State = playing ? PlayState.Playing : PlayState.Paused;
        }

        /// <summary>
        /// No clip plays in follow mode, so only state is reset. The token bump drops any running
        /// lyrics search.
        /// </summary>
        public void StopFollowing()
        {
            if (!Following) return;
            token++;
            Following = false; FollowApp = ""; FollowHits.Clear();
            FollowSearching = false;
            State = PlayState.Stopped; Current = null;
            CurrentLyrics = null; CurrentUrl = null; Message = "";
            TrackChanged(null);
        }

        /// <summary>
        /// Example: 441000 samples at 44100 Hz is 10000 ms, plus a 30000 ms trial offset gives
        /// 40000. The result is 0 while loading, and follow mode never goes below 0.
        /// </summary>
        public long PositionMs => Following ? Math.Max(0, ExtNow + FollowOffsetMs + FollowAppOffsetMs)
            : (src == null || src.clip == null || State == PlayState.Loading)
                ? 0 : (long)(src.timeSamples * 1000.0 / src.clip.frequency) + clipOffsetMs;

        /// <summary>
        /// Prefers the track's own duration, which for a trial clip is the whole song. Otherwise a
        /// 215.3 s clip gives 215300.
        /// </summary>
        public long DurationMs => Current != null && Current.DurationMs > 0
            ? Current.DurationMs
            : (src != null && src.clip != null ? (long)(src.clip.length * 1000) : 0);

        // --- queue ---

        public void PlayList(List<Track> list, int index)
        {
            // The queue holds its own copy of the list's entries, so later changes to list do not
            // affect it.
            Queue.Clear();
            Queue.AddRange(list);
            PlayIndex(index);
        }

        public void PlayIndex(int index)
        {
            // Leaving follow mode here pauses the external player if it was playing, so the two do
            // not sound together.
            if (Queue.Count == 0) return;
            if (Following) { Following = false; FollowApp = ""; FollowSearching = false; if (extPlaying) FollowCommand("pause"); }
            // Example: index -1 with 5 songs gives ((-1 % 5) + 5) % 5 = 4, and index 5 gives 0.
            Index = ((index % Queue.Count) + Queue.Count) % Queue.Count;
            var t = Queue[Index];
            // Asking again for the song that is already loading keeps that load.
            if (State == PlayState.Loading && Current != null
                && Current.Uid == t.Uid && Time.unscaledTime - loadStartedAt < 8f)
                return;
            StopAllCoroutines();
            loadStartedAt = Time.unscaledTime;
            // Load gets the new token, so any older Load still running stops at its next check.
            StartCoroutine(Load(t, ++token));
        }

        // The song put next by PlayNext, if it is still to come.
        // Next() plays it once, then the order carries on past it.
        Track upNext;
        /// <summary>
        /// Order of checks: in follow mode the command is forwarded; auto-advance under Repeat One
        /// replays; a pending upNext is played once; auto-advance past the end under Order stops.
        /// Otherwise Shuffle picks another index at random, and anything else steps one on,
        /// wrapping to the start.
        /// </summary>
        public void Next(bool auto = false)
        {
            if (Following) { FollowCommand("next"); return; }
            if (Queue.Count == 0) return;
            if (auto && Repeat == RepeatMode.One) { PlayIndex(Index); return; }
            if (upNext != null)
            {
                int ui = Queue.IndexOf(upNext);
                upNext = null;
                if (ui >= 0 && ui != Index) { PlayIndex(ui); return; }
            }
            if (auto && Repeat == RepeatMode.Order && Index >= Queue.Count - 1)
            {
                Stop(); return;
            }
            if (Repeat == RepeatMode.Shuffle && Queue.Count > 1)
            {
                int i;
                // Ends because Count > 1 leaves at least one index other than Index.
                do { i = rng.Next(Queue.Count); } while (i == Index);
                PlayIndex(i);
            }
            else PlayIndex(Index + 1);
        }

        /// <summary>
        /// With nothing current, or while following, the queue is replaced by this one track, which
        /// starts playing. A track that is already current is left alone.
        /// </summary>
        public void PlayNext(Track t)
        {
            if (Following || Queue.Count == 0 || Index < 0 || Current == null)
            {
                PlayList(new List<Track> { t }, 0); return;
            }
            if (Current.Uid == t.Uid) return;
            int at = Queue.FindIndex(x => x.Uid == t.Uid);
            // Example: queue A B C D with C current (Index 2). PlayNext(A) removes A, so Index
            // becomes 1, then inserts at 2, giving B C A D.
            if (at >= 0) { Queue.RemoveAt(at); if (at < Index) Index--; }
            Queue.Insert(Mathf.Min(Index + 1, Queue.Count), t);
            // The song plays right after this one and then the queue carries
            // on from here.
            upNext = t;
        }

        public bool RemoveAt(int i)
        {
            // The current song cannot be removed. Removing one before it shifts Index down to keep
            // pointing at it.
            if (i < 0 || i >= Queue.Count || i == Index) return false;
            // The match is by reference, so an equal but different Track object leaves upNext set.
            if (ReferenceEquals(upNext, Queue[i])) upNext = null;
            Queue.RemoveAt(i);
            if (i < Index) Index--;
            return true;
        }

        /// <summary>
        /// Example: Index 3, moving 1 to 4 shifts the current song to 2, and moving 4 to 1 shifts
        /// it to 4. Out-of-range or equal indices do nothing.
        /// </summary>
        public void Move(int from, int to)
        {
            if (from == to || from < 0 || to < 0 || from >= Queue.Count || to >= Queue.Count) return;
            var t = Queue[from];
            Queue.RemoveAt(from);
            Queue.Insert(to, t);
            if (Index == from) Index = to;
            else if (from < Index && to >= Index) Index--;
            else if (from > Index && to <= Index) Index++;
        }

        // Drop everything from the queue but the current song.
        public void KeepOnlyCurrent()
        {
            // With no current song, or an Index outside the queue, the whole queue is cleared.
            upNext = null;
            if (Current == null || Index < 0 || Index >= Queue.Count)
            {
                Queue.Clear(); Index = -1; return;
            }
            var cur = Queue[Index];
            Queue.Clear(); Queue.Add(cur);
            Index = 0;
        }

        // Put a saved queue and index back without starting a clip.
        public void RestoreQueue(List<Track> list, int index)
        {
            Queue.Clear(); Queue.AddRange(list);
            // Example: index 9 with 5 songs gives 4, and an empty list gives -1. Current, upNext
            // and playback are left as they are.
            Index = Mathf.Clamp(index, -1, Queue.Count - 1);
        }

        /// <summary>
        /// PositionMs - clipOffsetMs is the position within the clip. Past 3 s it rewinds to the
        /// clip's start; otherwise it plays the previous song, wrapping from the first to the last.
        /// </summary>
        public void Previous()
        {
            if (Following) { FollowCommand("prev"); return; }
            if (PositionMs - clipOffsetMs > 3000 && src.clip != null) Seek(clipOffsetMs);
            else PlayIndex(Index - 1);
        }

        public void TogglePause()
        {
            // The local clock flips at once without waiting for a report. Since play state changed
            // and force is false, a small gap keeps the clock's own position.
            if (Following) { FollowCommand("toggle"); FollowState(!extPlaying, ExtNow, false); return; }
            // Loading, Stopped and Error states ignore the toggle.
            if (State == PlayState.Playing) { src.Pause(); State = PlayState.Paused; }
            else if (State == PlayState.Paused) { src.UnPause(); State = PlayState.Playing; }
        }

        /// <summary>
        /// Also leaves follow mode, but unlike PlayIndex it sends no command to the external
        /// player.
        /// </summary>
        public void Stop()
        {
            Following = false; FollowApp = ""; FollowSearching = false;
            token++;
            StopAllCoroutines();
            if (src != null) { src.Stop(); DropClip(); }
            State = PlayState.Stopped; Current = null; CurrentLyrics = null; CurrentUrl = null; LyricsSource = "";
            TrackChanged(null);
        }

        public void Seek(long songMs)
        {
            if (Following)
            {
                // Ask the player to seek, without our offsets, and move the
                // clock there until the next report.
                long a = Math.Max(0, songMs - FollowOffsetMs - FollowAppOffsetMs);
                FollowCommand("seek " + a);
                extPos = a; extAt = Time.unscaledTime;
                return;
            }
            if (src.clip == null) return;
            long file = songMs - clipOffsetMs;
            // Song time is turned into clip time by removing the trial offset. Example: songMs
            // 40000 with offset 30000 is 10 s, or 441000 samples at 44100 Hz. A target past the
            // end stops 0.05 s short of it.
            int sample = (int)(Mathf.Clamp(file / 1000f, 0f, src.clip.length - 0.05f) * src.clip.frequency);
            src.timeSamples = Mathf.Clamp(sample, 0, src.clip.samples - 1);
        }

        // Destroy the old clip so its decoded audio is freed.
        void DropClip()
        {
            // The source is cleared before Destroy so it never holds a destroyed clip.
            var old = src.clip;
            src.clip = null;
            if (old != null) Destroy(old);
        }

        /// <summary>
        /// Starts far in the past so the first PlayIndex is never taken for a repeat request.
        /// </summary>
        float loadStartedAt = -100f;

        /// <summary>
        /// Steps after each yield check my against token and quit when a newer load or a stop has
        /// happened. Lyrics and the link are requested together. The coroutine waits only for the
        /// link, and the lyrics callback fills CurrentLyrics whenever it arrives.
        /// </summary>
        IEnumerator Load(Track t, int my)
        {
            src.Stop(); DropClip();
            State = PlayState.Loading; LoadProgress = 0; Message = ""; Current = t;
            CurrentLyrics = null; CurrentUrl = null; clipOffsetMs = 0;
            TrackChanged(t);

            // Lyrics first, so the bar can show them while the audio loads.
            LyricsSource = "";
            Jobs.Run(() =>
            {
                Lyrics l = null;
                try { l = Catalog.GetLyrics(t); }
                catch (Exception e)
                {
                    Jobs.Log("lyrics from " + Sources.Name(t.Source, false) + " failed: " + e.Message);
                    // A lyrics error for a source "" song is rethrown to the error callback. For
                    // other sources the matcher is still tried with no lyrics.
                    if (t.Source == "") throw;
                }
                // Lyrics with no timed lines are treated as none.
                if (l != null && l.Lines.Count == 0) l = null;
                string sourceTag = t.Source == "qq" ? "qq"
                    : t.Source == "kg" ? "kugou" : "netease";
                // Example: word-timed lyrics from "qq" give "qq-yrc". A source other than "qq" or
                // "kg" is tagged "netease".
                string tag = l == null ? "" : sourceTag + (l.WordTimed ? "-yrc" : "-lrc");
                if (MatchWordTimed && (l == null || !l.WordTimed))
                {
                    var m = LyricsMatcher.FindWordTimed(Client, t.Name, t.Artists,
                        t.DurationMs, t.Source == "" ? t.Id : 0, l, s => Jobs.Log(s));
                    if (m != null) { l = m; tag = "matched-yrc"; }
                }
                return new KeyValuePair<Lyrics, string>(l, tag);
            }, r =>
            {
                // Late lyrics from a superseded load are dropped.
                if (my != token) return;
                CurrentLyrics = r.Key; LyricsSource = r.Value;
                Probe.Event("lyrics", "src", SourceTag(t),
                    "got", r.Value.Length == 0 ? "none" : r.Value);
            }, e => Jobs.Log("lyrics failed for " + t.Uid + ": " + e.Message));

            // Resolve the file link.
            SongUrl url = null; bool done = false;
            // Both callbacks set done, so the loop below always ends once the job finishes.
            Jobs.Run(() => Catalog.GetSongUrl(t), u => { url = u; done = true; },
                e => { Jobs.Log("song url failed: " + e.Message); done = true; });
            while (!done) yield return null;
            if (my != token) yield break;
            // An expired login is checked first, then a missing QQ or KuGou login, then a generic
            // message.
            if (url == null)
            {
                if (Catalog.Expired(t.Source))
                    Fail(Sources.Name(t.Source, true) + " 的登录过期了：打开播放器，点右上角「重新登录」扫码",
                        "Your " + Sources.Name(t.Source, false) + " login has expired: open the player and scan again");
                else if (t.Source == "qq" && !Catalog.LoggedIn("qq"))
                    Fail("QQ音乐要先登录才能播放（搜索页选 QQ音乐 → 右上角扫码登录）",
                        "QQ Music only plays for a logged-in account (pick QQ Music on the search page, then log in)");
                else if (t.Source == "kg" && !Catalog.LoggedIn("kg"))
                    Fail("这首歌在酷狗要登录会员才能听", "This song needs a logged-in KuGou member");
                else
                    Fail("这首歌放不了（可能需要会员或已下架）", "Can't play this song (VIP only or removed)");
                yield break;
            }
            CurrentUrl = url;

            // Download and decode the whole file before playing it.
            using (var req = UnityWebRequestMultimedia.GetAudioClip(url.Url, AudioType.MPEG))
            {
                var dh = (DownloadHandlerAudioClip)req.downloadHandler;
                dh.streamAudio = false;
                dh.compressed = true;
                req.timeout = 60;

                var op = req.SendWebRequest();
                while (!op.isDone)
                {
                    LoadProgress = req.downloadProgress;
                    // Aborts the download as soon as a newer load or a stop has happened.
                    if (my != token) { req.Abort(); yield break; }
                    yield return null;
                }
                if (my != token) yield break;
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Jobs.Log("download failed: " + req.result + ", " + req.error
                        + "; " + DescribeDownload(req, url, t, false));
                    Fail("下载失败：" + req.error, "Download failed: " + req.error);
                    yield break;
                }

                var clip = DownloadHandlerAudioClip.GetContent(req);
                if (clip == null)
                {
                    Jobs.Log("decode failed (no clip): " + DescribeDownload(req, url, t, true));
                    Fail("音频解码失败", "Could not decode the audio"); yield break;
                }
                // Waits up to 10 s of unscaled time for the audio data to finish loading.
                if (clip.loadState != AudioDataLoadState.Loaded)
                    clip.LoadAudioData();
                float wait = 0f;
                while (clip.loadState == AudioDataLoadState.Loading && wait < 10f)
                { wait += Time.unscaledDeltaTime; yield return null; }
                if (clip.loadState != AudioDataLoadState.Loaded)
                {
                    Jobs.Log("decode failed (load state " + clip.loadState + " after "
                        + wait.ToString("0.0") + " s, clip " + clip.length.ToString("0.0")
                        + " s, " + clip.frequency + " Hz, " + clip.channels + " ch): "
                        + DescribeDownload(req, url, t, true));
                    Fail("音频解码失败", "Could not decode the audio");
                    // A clip that never loaded is destroyed here, since it is not handed to the
                    // source.
                    Destroy(clip);
                    yield break;
                }

                clip.name = "ImmersiveMusic " + t.Uid;
                src.outputAudioMixerGroup = MixerGroup();
                src.clip = clip;
                // A trial clip starts partway into the song, so every position read adds this
                // offset.
                clipOffsetMs = url.Trial ? url.TrialStartMs : 0;
                src.Play();
                // Used by Update to give a fresh clip one second before end detection applies.
                playingSince = Time.unscaledTime;
                State = PlayState.Playing;
                // A trial clip keeps a message up, explaining an expired login if that is the
                // case, and VIP otherwise.
                Message = !url.Trial ? ""
                    : Catalog.Expired(t.Source)
                        ? T("试听片段：" + Sources.Name(t.Source, true)
                            + " 的登录过期了，重新扫码后才能听完整首",
                        "Preview only: your " + Sources.Name(t.Source, false)
                            + " login has expired, scan again for the full song")
                        : T("试听片段（需要会员才能听完整首）",
                            "Preview only (full song needs VIP)");
                Jobs.Log("playing " + t + (url.Trial ? " (trial)" : "")
                    + ", " + clip.length.ToString("0.0") + " s, " + clip.frequency + " Hz"
                    + ", mixer " + (src.outputAudioMixerGroup != null
                        ? src.outputAudioMixerGroup.name : "none"));
                Probe.Event("play", "src", SourceTag(t),
                    "trial", url.Trial, "len", (int)clip.length);
            }
        }

        // Which source a track is from, for diagnostics.
        static string SourceTag(Track t) => t == null ? ""
            : t.Source == "qq" ? "qq"
            : t.Source == "kg" ? "kugou" : "netease";

        // What was received when a download or decode failed: host and file
        // extension, the response type and size, and optionally the first
        // bytes. Never the link itself.
        static string DescribeDownload(UnityWebRequest req, SongUrl url, Track t, bool withBytes)
        {
            var s = new System.Text.StringBuilder();
            s.Append("src ").Append(SourceTag(t))
                .Append(", song ").Append(t != null ? t.Uid : "?")
                .Append(", asked type ").Append(url.Type)
                .Append(", ").Append(url.Bitrate).Append(" bps")
                .Append(url.Trial ? ", trial" : "");
            try
            {
                var u = new Uri(url.Url);
                s.Append(", host ").Append(u.Host).Append(", ext ")
                    .Append(System.IO.Path.GetExtension(u.AbsolutePath));
            }
            catch { s.Append(", bad link"); }
            s.Append(", http ").Append(req.responseCode);
            s.Append(", content-type ").Append(
                req.GetResponseHeader("Content-Type") ?? "none");
            s.Append(", content-length ").Append(
                req.GetResponseHeader("Content-Length") ?? "none");
            s.Append(", got ").Append(req.downloadedBytes).Append(" bytes");
            if (withBytes)
            {
                try
                {
                    var d = req.downloadHandler.data;
                    if (d == null) s.Append(", first bytes n/a");
                    else
                    {
                        int n = Math.Min(16, d.Length);
                        s.Append(", first bytes ").Append(BitConverter.ToString(d, 0, n));
                        var text = new System.Text.StringBuilder();
                        for (int i = 0; i < n; i++)
                            text.Append(d[i] >= 32 && d[i] < 127 ? (char)d[i] : '.');
                        s.Append(" \"").Append(text).Append('"');
                    }
                }
                catch (Exception x) { s.Append(", first bytes n/a (").Append(x.GetType().Name).Append(')'); }
            }
            return s.ToString();
        }

        static string Plugin_T(string zh, string en) => T(zh, en);

        /// <summary>
        /// Fail sets the Error state and schedules SkipLater with the current token, so a later
        /// load cancels the skip.
        /// </summary>
        void Fail(string zh, string en)
        {
            State = PlayState.Error; Message = T(zh, en);
            Jobs.Log("play failed: " + en + " (" + Current + ")");
            Probe.Event("play_fail", "src", SourceTag(Current), "why", en);
            StartCoroutine(SkipLater(token));
        }

        /// <summary>
        /// After 2.5 s of real time it moves on only if nothing has happened since and the queue
        /// has another song. It passes auto, so Repeat One retries the same song and Order stops
        /// after the last one.
        /// </summary>
        IEnumerator SkipLater(int my)
        {
            yield return new WaitForSecondsRealtime(2.5f);
            if (my == token && State == PlayState.Error && Queue.Count > 1) Next(true);
        }

        // --- bass follower ---

        // Bass level 0..1 from the playing clip's spectrum: rises fast,
        // falls off smoothly.
        public float Bass { get; private set; }

        /// <summary>
        /// Energy in bins 1 to 3 is compared with a slow average and a slowly decaying peak.
        /// Example: e 0.3, average 0.1 and peak 0.5 give (0.3 - 0.1) / (0.5 - 0.1) = 0.5. At 60 fps
        /// a rise covers about half the gap per frame, and a fall keeps about 92% per frame. When
        /// analysis is off or nothing plays, Bass sinks toward 0 at 3 per second.
        /// </summary>
        void UpdateBass()
        {
            float dt = Time.unscaledDeltaTime;
            if (!Analyse || State != PlayState.Playing || !src.isPlaying)
            { Bass = Mathf.MoveTowards(Bass, 0f, dt * 3f); return; }
            src.GetSpectrumData(spectrum, 0, FFTWindow.Hanning);
            float e = spectrum[1] + spectrum[2] + spectrum[3];
            // The peak decays to about 78% per second unless the current energy is higher.
            bassPeak = Mathf.Max(e, bassPeak * Mathf.Exp(-dt * 0.25f), 1e-5f);
            bassAvg = Mathf.Lerp(bassAvg, e, 1f - Mathf.Exp(-dt * 1.5f));
            float b = Mathf.Clamp01((e - bassAvg) / Mathf.Max(1e-5f, bassPeak - bassAvg));
            Bass = b > Bass ? Mathf.Lerp(Bass, b, 1f - Mathf.Exp(-dt * 40f))
                : Bass * Mathf.Exp(-dt * 5f);
        }

        /// <summary>
        /// Bass is updated every frame, even in follow mode, where it decays to 0 since no clip
        /// plays.
        /// </summary>
        void Update()
        {
            UpdateBass();
            if (Following) return;
            if (State != PlayState.Playing || src.clip == null) return;
            // The clip stopped at its start or near its end: move on, giving a
            // freshly started clip a second first.
            if (!src.isPlaying && Time.unscaledTime - playingSince > 1f)
            {
                // A clip that stopped at sample 0, or within 2048 samples of its end (about 46 ms
                // at 44.1 kHz), counts as finished. A paused clip never reaches this check because
                // State is then Paused.
                if (src.timeSamples == 0 || src.timeSamples >= src.clip.samples - 2048)
                    Next(true);
            }
        }
    }
}
