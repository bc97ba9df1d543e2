/*
 * Sources sends every call to one of three clients by a source id: "qq" goes to Qq, "kg" goes to
 * Kugou, and any other id goes to Netease. SearchAll asks every id in Ids in parallel, and Merge
 * combines the result lists into one list with a row per song. A track from another site that
 * matches an existing row becomes one of that row's Alts. The home page, user playlists, track
 * lists, lyrics, song URLs, login state and QR login all dispatch the same way. Home failures are
 * reported through Log.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ImmersiveMusic.Core
{
    /// <summary>
    /// Where the music comes from, behind one interface: ids, names, a merged
    /// search, the home page, and the logins.
    /// </summary>
    public sealed class Sources
    {
        /// <summary>The sources a merged search asks; the empty id is NetEase.</summary>
        public static readonly string[] Ids = { "", "qq", "kg" };

        /// <summary>
        /// Any id other than "qq" and "kg", unknown ids included, gets the NetEase name.
        /// </summary>
        public static string Name(string source, bool chinese = true)
        {
            switch (source)
            {
                case "qq": return chinese ? "QQ音乐"  : "QQ Music";
                case "kg": return chinese ? "酷狗"    : "KuGou";
                default:   return chinese ? "网易云" : "NetEase";
            }
        }

        /// <summary>
        /// These clients are assigned from outside. The methods below call them directly, so each
        /// one must be set before a call reaches it.
        /// </summary>
        public NeteaseClient Netease;
        public QqClient Qq;
        public KugouClient Kugou;

        /// <summary>Search all three at once and merge the results, one by one
        /// rather than block by block.</summary>
        public List<Track> SearchAll(string q, int limit)
        {
            // Each search runs on the thread pool, and a throwing source gives an empty list, so
            // one failing site does not fail the merged search. Reading Result blocks until that
            // task is done, so the lists reach Merge in Ids order: NetEase, QQ, KuGou.
            var jobs = new Task<List<Track>>[Ids.Length];
            for (int i = 0; i < Ids.Length; i++)
            {
                string id = Ids[i];
                jobs[i] = Task.Run(() => { try { return Search(id, q, limit); } catch { return new List<Track>(); } });
            }
            var lists = new List<List<Track>>();
            foreach (var t in jobs) lists.Add(t.Result ?? new List<Track>());
            return Merge(lists);
        }

        /// <summary>The title plus the first artist only, both reduced to
        /// letters and digits.</summary>
        static string SongKey(Track t)
        {
            // Splits on / 、 , & · and keeps the first non-empty piece; for example, "Adele, Sam"
            // gives "Adele". The piece is not trimmed, but Norm drops spaces anyway.
            string first = (t.Artists ?? "").Split(new[] { '/', '、', ',', '&', '·' }, StringSplitOptions.RemoveEmptyEntries).Length > 0
                ? t.Artists.Split(new[] { '/', '、', ',', '&', '·' }, StringSplitOptions.RemoveEmptyEntries)[0]
                : "";
            // Example: "Hello (Live)" by "Adele" becomes "hellolive|adele". char.IsLetterOrDigit
            // also keeps CJK characters, so Chinese titles still produce a key.
            return Norm(t.Name) + "|" + Norm(first);
        }

        static string Norm(string s)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in (s ?? "").ToLowerInvariant()) if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>Interleaves the lists and keeps one row per song: a track
        /// from another site with the same key and a close length becomes an
        /// alternative of the first one. Two tracks of one site never merge.</summary>
        public static List<Track> Merge(List<List<Track>> lists)
        {
            var merged = new List<Track>();
            // A bucket, not one stored track: the same name and first artist
            // can be two different songs.
            var byKey  = new Dictionary<string, List<Track>>();
            // Rows are taken by depth across the lists. Lists of lengths 3, 1 and 2 give the order
            // A0 B0 C0 A1 C1 A2, so the top result of every site comes first.
            int deepest = 0;
            foreach (var l in lists) deepest = Math.Max(deepest, l.Count);

            for (int i = 0; i < deepest; i++)
                foreach (var l in lists)
                {
                    if (i >= l.Count) continue;
                    var t = l[i];
                    string k = SongKey(t);
                    Track into = null;
                    List<Track> bucket;
                    if (byKey.TryGetValue(k, out bucket))
                        foreach (var cand in bucket)
                        {
                            // A bucket member can take this track only if it is from a different
                            // site, and the lengths are within 4 s or either length is 0. For
                            // example, 200000 and 203500 ms merge, but 200000 and 204000 do not.
                            // The member must also not already hold an alternative from this site.
                            // The first member that passes wins.
                            if (cand.Source == t.Source) continue;
                            if (cand.DurationMs != 0 && t.DurationMs != 0
                                && Math.Abs(cand.DurationMs - t.DurationMs) >= 4000) continue;
                            if (cand.Alts != null && cand.Alts.Exists(a => a.Source == t.Source)) continue;
                            into = cand; break;
                        }
                    // Alts is created on first use. A track added as an alternative is not put in
                    // the bucket, so later tracks never merge into it.
                    if (into != null) (into.Alts ?? (into.Alts = new List<Track>())).Add(t);
                    else
                    {
                        // A track with no partner gets its own row and joins the bucket, which is
                        // why two same-key tracks of one site both stay visible.
                        if (bucket == null) byKey[k] = bucket = new List<Track>();
                        bucket.Add(t);
                        merged.Add(t);
                    }
                }
            return merged;
        }

        public List<Track> Search(string source, string q, int limit)
        {
            switch (source)
            {
                // QQ and KuGou requests are capped at 50 results; NetEase gets the limit
                // unchanged.
                case "qq": return Qq.Search(q, Math.Min(limit, 50));
                case "kg": return Kugou.Search(q, Math.Min(limit, 50));
                default:   return Netease.Search(q, limit);
            }
        }

        /// <summary>Home on one site: the daily and new-song lists, then what
        /// is charting, then the recommended playlists.</summary>
        public List<Playlist> Home(string source)
        {
            var all = new List<Playlist>();
            // The daily list is offered only for NetEase and only when logged in. These fixed
            // entries come before the network calls, so they remain even if the charts and
            // playlists fail.
            if (source != "qq" && source != "kg" && Netease.LoggedIn)
                all.Add(new Playlist { Source = source, Kind = "daily", Name = "每日推荐" });
            all.Add(new Playlist { Source = source, Kind = "new", Name = "新歌速递" });

            // At most 6 charts and 40 recommended playlists are kept, in the order the client
            // returns them.
            Add(all, () => source == "qq" ? Qq.Toplists() : source == "kg" ? Kugou.Toplists() : Netease.Toplists(), 6, "charts");
            Add(all, () => source == "qq" ? Qq.RecommendPlaylists() : source == "kg" ? Kugou.RecommendPlaylists() : Netease.RecommendPlaylists(), 40, "playlists");
            return all;
        }

        /// <summary>
        /// An exception from part() is logged with the section name and the section is skipped, so
        /// the rest of the home page is still returned.
        /// </summary>
        void Add(List<Playlist> to, Func<List<Playlist>> part, int max, string what)
        {
            try
            {
                var got = part();
                for (int i = 0; i < got.Count && i < max; i++) to.Add(got[i]);
            }
            catch (Exception ex) { Log("home " + what + " failed: " + ex.Message); }
        }

        public List<Playlist> Mine(string source, long neteaseUid)
        {
            List<Playlist> all;
            switch (source)
            {
                case "qq": return Qq.LoggedIn ? Qq.UserPlaylists() : new List<Playlist>();
                case "kg": return Kugou.LoggedIn ? Kugou.UserPlaylists() : new List<Playlist>();
                // A NetEase uid of zero or less returns an empty list without calling the client.
                default:   all = neteaseUid > 0 ? Netease.UserPlaylists(neteaseUid) : new List<Playlist>(); break;
            }
            // NetEase playlists are marked with the empty id, the NetEase id used by Ids, so
            // Tracks sends them back to Netease.
            foreach (var p in all) p.Source = "";
            return all;
        }

        public List<Track> Tracks(Playlist p)
        {
            switch (p.Source)
            {
                case "qq": return p.Kind == "new" ? Qq.NewSongs() : Qq.PlaylistTracks(p);
                case "kg": return p.Kind == "new" ? Kugou.NewSongs() : Kugou.PlaylistTracks(p);
                default:   // netease
                    // Kind is checked before Id, so "daily" and "new" entries never use a playlist
                    // id.
                    if (p.Kind == "daily") return Netease.DailyRecommend();
                    if (p.Kind == "new")   return Netease.NewSongs();
                    return Netease.PlaylistTracks(p.Id);
            }
        }

        public Lyrics GetLyrics(Track t)
        {
            switch (t.Source)
            {
                case "qq": return Qq.GetLyrics(t);
                case "kg": return Kugou.GetLyrics(t);
                // NetEase takes only the id and the name; the other clients take the whole Track.
                default:   return Netease.GetLyrics(t.Id, t.Name);
            }
        }

        public SongUrl GetSongUrl(Track t)
        {
            switch (t.Source)
            {
                case "qq": return Qq.GetSongUrl(t);
                case "kg": return Kugou.GetSongUrl(t);
                default:   return Netease.GetSongUrl(t.Id);
            }
        }

        public bool LoggedIn(string source)
        {
            switch (source)
            {
                case "qq": return Qq.LoggedIn;
                case "kg": return Kugou.LoggedIn;
                default:   return Netease.LoggedIn;
            }
        }

        /// <summary>Logged in and the stored login no longer works. A site
        /// without one has no login to expire.</summary>
        public bool Expired(string source)
        {
            switch (source)
            {
                // Expired is true only for a logged-in site whose login has stopped working.
                case "qq": return Qq.LoggedIn && Qq.Expired;
                case "kg": return Kugou.LoggedIn && Kugou.Expired;
                default:   return Netease.LoggedIn && Netease.Expired;
            }
        }

        public void Logout(string source)
        {
            switch (source)
            {
                case "qq": Qq.Logout(); break;
                case "kg": Kugou.Logout(); break;
                default:   Netease.Logout(); break;
            }
        }

        public QrTicket QrStart(string source)
        {
            switch (source)
            {
                case "qq": return Qq.QrStart();
                case "kg": return Kugou.QrStart();
                default:
                    // For NetEase, only the key comes from the client, and the QR URL is built
                    // from it by NeteaseClient.QrUrl; the other sites return a complete ticket.
                    string key = Netease.QrUnikey();
                    return new QrTicket { Key = key, Url = NeteaseClient.QrUrl(key) };
            }
        }

        public QrState QrPoll(string source, QrTicket t)
        {
            switch (source)
            {
                case "qq": return Qq.QrPoll(t);
                case "kg": return Kugou.QrPoll(t);
                // NetEase polling uses only the ticket's Key.
                default:   return Netease.QrCheck(t.Key);
            }
        }

        /// <summary>
        /// Defaults to doing nothing, so home-page failures go unseen until a handler is assigned.
        /// </summary>
        public Action<string> Log = s => { };
    }
}
