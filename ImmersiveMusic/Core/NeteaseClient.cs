/*
 * Keeps a NetEase login as a cookie jar, guarded by a lock, that is loaded from the session file
 * at construction and written back after a QR login or a logout. Most requests go through Call,
 * which posts a form with the current cookies, parses the JSON answer and turns code 301 or any
 * other non-200 code into an exception while updating Expired. Song and list answers are mapped to
 * Track and Playlist objects by Song, Songs and Entry, and entries without a positive id are
 * dropped. QR login runs QrUnikey, then QrUrl for the code to show, then repeated QrCheck calls
 * until one succeeds and replaces the jar. Download stands apart: it fetches any URL through a
 * shared HttpClient with a size cap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;

namespace ImmersiveMusic.Core
{
    /// <summary>
    /// Talks to NetEase's web API over HTTP for search, lists, lyrics, play links and QR login.
    /// The login is the service's cookies, kept one name=value per line in the session file.
    /// </summary>
    public sealed class NeteaseClient
    {
        const string Api = "https://music.163.com";
        const string Referer = "https://music.163.com/";

        /// <summary>
        /// May be null, in which case nothing is loaded and Save does nothing.
        /// </summary>
        readonly string file;
        /// <summary>
        /// Guards jar only; Expired is set outside the lock.
        /// </summary>
        readonly object gate = new object();
        readonly Dictionary<string, string> jar = new Dictionary<string, string>();
        /// <summary>
        /// Shared by every instance and used only by Download.
        /// </summary>
        static readonly HttpClient raw = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Defaults to a no-op delegate, so callers need not set it before any method logs.
        /// </summary>
        public Action<string> Log = delegate { };

        public NeteaseClient(string sessionFile)
        {
            file = sessionFile;
            // Lines without a name=value pair are skipped, so a bad file leaves a signed-out client.
            try { if (file != null && File.Exists(file)) Http.Collect(jar, File.ReadAllLines(file)); }
            catch { }
        }

        /// <summary>
        /// Signed in means the MUSIC_U cookie is held; whether the service still takes it shows in
        /// Expired.
        /// </summary>
        public bool LoggedIn { get { lock (gate) { string u; return jar.TryGetValue("MUSIC_U", out u) && u.Length > 0; } } }
        public bool Expired { get; private set; }

        /// <summary>
        /// Snapshots the pairs under the lock and writes the file outside it, so disk I/O never
        /// holds the lock; a failed write is logged, not thrown.
        /// </summary>
        void Save()
        {
            if (file == null) return;
            List<string> lines = new List<string>();
            lock (gate) foreach (KeyValuePair<string, string> kv in jar) lines.Add(kv.Key + "=" + kv.Value);
            try { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllLines(file, lines); }
            catch (Exception e) { Log("netease session save failed: " + e.Message); }
        }

        /// <summary>
        /// Clears the cookies and the flag, then saves, which leaves an empty session file.
        /// </summary>
        public void Logout() { lock (gate) jar.Clear(); Expired = false; Save(); }

        /// <summary>
        /// Null when the jar is empty; otherwise every held pair rendered by Http.CookieHeader.
        /// </summary>
        string Cookie()
        {
            lock (gate) return jar.Count > 0 ? Http.CookieHeader(jar) : null;
        }

        // One form POST to the web API. Code 301 is the service refusing the login: it marks a
        // held login expired and throws. With login set, a good answer shows the login was
        // taken and clears the flag.
        object Call(string path, bool login, params string[] pairs)
        {
            List<KeyValuePair<string, string>> p = new List<KeyValuePair<string, string>>();
            // Arguments are read two at a time as name and value, so ("type", "1") becomes one
            // field type=1; an odd trailing name is dropped.
            for (int i = 0; i + 1 < pairs.Length; i += 2) p.Add(new KeyValuePair<string, string>(pairs[i], pairs[i + 1]));
            HttpResult r = Http.Send(Api + path, Encoding.UTF8.GetBytes(Http.Form(p)), null, Referer, Cookie(), true, null, null);
            object j = Json.Parse(r.Text);
            // An answer without a code reads as 0, which reaches the non-200 throw below.
            long code = Json.Long(j, "code", 0);
            if (code == 301)
            {
                // Whether a login is held picks between the expired message and the not-signed-in
                // message.
                bool held = LoggedIn;
                if (held) Expired = true;
                throw new Exception(held ? "网易云登录过期了，请重新扫码" : "网易云要先登录");
            }
            if (code != 200) throw new Exception("网易云没有返回内容（错误 " + code + "）");
            // Only DailyRecommend and UserPlaylists pass login as true, so only their answers
            // clear Expired.
            if (login) Expired = false;
            return j;
        }

        // --- account and login ---

        public string QrUnikey()
        {
            string key = Json.Str(Call("/api/login/qrcode/unikey", false, "type", "1"), "unikey");
            if (String.IsNullOrEmpty(key)) throw new Exception("NetEase gave no QR key");
            return key;
        }

        /// <summary>
        /// A null key becomes an empty codekey rather than an exception.
        /// </summary>
        public static string QrUrl(string key)
        {
            return "https://music.163.com/login?codekey=" + Uri.EscapeDataString(key ?? "");
        }

        public QrState QrCheck(string key)
        {
            // Bypasses Call and sends no cookies: the poll's codes 800 to 803 are not 200, so Call
            // would throw on every one of them.
            HttpResult r = Http.Send(Api + "/api/login/qrcode/client/login",
                Encoding.UTF8.GetBytes(Http.Form(new[] { new KeyValuePair<string, string>("key", key), new KeyValuePair<string, string>("type", "1") })),
                null, Referer, null, true, null, null);
            // A missing code reads as 0 and falls to Failed.
            switch (Json.Long(Json.Parse(r.Text), "code", 0))
            {
                case 801: return QrState.Waiting;
                case 802: return QrState.Scanned;
                case 800: return QrState.Expired;
                case 803:
                {
                    // The login arrives as cookies on the answer.
                    Dictionary<string, string> got = new Dictionary<string, string>();
                    Http.Collect(got, r.SetCookies);
                    string u;
                    // Without MUSIC_U the poll reports Failed and the held jar is left untouched.
                    if (!got.TryGetValue("MUSIC_U", out u) || u.Length == 0) { Log("netease login: no MUSIC_U in the answer"); return QrState.Failed; }
                    Expired = false;
                    // The new cookies replace the jar wholesale rather than merging with old ones.
                    lock (gate) { jar.Clear(); foreach (KeyValuePair<string, string> kv in got) jar[kv.Key] = kv.Value; }
                    Save();
                    return QrState.Success;
                }
                default: return QrState.Failed;
            }
        }

        /// <summary>
        /// Returns null when not signed in, when the call throws (after logging), or when the
        /// answer has no profile.
        /// </summary>
        public Account GetAccount()
        {
            if (!LoggedIn) return null;
            object j;
            try { j = Call("/api/nuser/account/get", false); }
            catch (Exception e) { Log("netease account: " + e.Message); return null; }
            object profile = Json.Get(j, "profile");
            // A login the service no longer takes comes back with no profile.
            if (profile == null) { Expired = true; return null; }
            Expired = false;
            return new Account
            {
                UserId = Json.Long(profile, "userId", 0),
                VipType = (int)Json.Long(Json.Get(j, "account"), "vipType", Json.Long(profile, "vipType", 0)),
                Nickname = Json.Str(profile, "nickname") ?? "",
            };
        }

        // --- songs ---

        // One song, in either shape the API uses: ar/al/dt or artists/album/duration.
        static Track Song(object s)
        {
            long id = Json.Long(s, "id", 0);
            // A null here is how Songs and NewSongs know to skip the entry.
            if (id <= 0) return null;
            List<object> ar = Json.Arr(s, "ar") ?? Json.Arr(s, "artists");
            object al = Json.Get(s, "al") ?? Json.Get(s, "album");
            List<string> names = new List<string>();
            // Empty names are skipped, so artists "A", "" and "B" give "A/B".
            if (ar != null) foreach (object a in ar) { string n = Json.Str(a, "name"); if (!String.IsNullOrEmpty(n)) names.Add(n); }
            // A dt of 0 or less falls back to the duration field, which covers the second shape.
            long dt = Json.Long(s, "dt", 0);
            return new Track
            {
                Source = Track.Netease,
                Id = id,
                Name = (Json.Str(s, "name") ?? "").Trim(),
                Artists = String.Join("/", names.ToArray()),
                Album = Json.Str(al, "name") ?? "",
                CoverUrl = (Json.Str(al, "picUrl") ?? "").Replace("http://", "https://"),
                DurationMs = dt > 0 ? dt : Json.Long(s, "duration", 0),
                Fee = (int)Json.Long(s, "fee", 0),
            };
        }

        /// <summary>
        /// A null list gives an empty list, never null.
        /// </summary>
        static List<Track> Songs(List<object> list)
        {
            List<Track> ok = new List<Track>();
            if (list != null) foreach (object s in list) { Track t = Song(s); if (t != null) ok.Add(t); }
            return ok;
        }

        public List<Track> Search(string q, int limit)
        {
            // Only the first page (offset 0) is fetched, with limit entries at most.
            return Songs(Json.Path(Call("/api/cloudsearch/pc", false, "s", q, "type", "1", "limit", limit.ToString(), "offset", "0"),
                "result.songs") as List<object>);
        }

        public List<Track> DailyRecommend()
        {
            return Songs(Json.Path(Call("/api/v3/discovery/recommend/songs", true), "data.dailySongs") as List<object>);
        }

        public List<Track> NewSongs()
        {
            List<Track> ok = new List<Track>();
            List<object> list = Json.Arr(Call("/api/personalized/newsong", false, "type", "recommend", "limit", "30"), "result");
            // Each entry wraps its song.
            if (list != null) foreach (object x in list) { Track t = Song(Json.Get(x, "song")); if (t != null) ok.Add(t); }
            return ok;
        }

        public List<Track> PlaylistTracks(long id)
        {
            return Songs(Json.Path(Call("/api/v6/playlist/detail", false, "id", id.ToString(), "n", "100000"), "playlist.tracks") as List<object>);
        }

        // --- lists ---

        static Playlist Entry(object x, string cover, string note)
        {
            return new Playlist
            {
                Id = Json.Long(x, "id", 0), Source = Track.Netease, Name = Json.Str(x, "name") ?? "",
                Count = (int)Json.Long(x, "trackCount", 0), CoverUrl = (Json.Str(x, cover) ?? "").Replace("http://", "https://"),
                Note = Json.Str(x, note) ?? "",
            };
        }

        public List<Playlist> Toplists()
        {
            List<Playlist> ok = new List<Playlist>();
            List<object> list = Json.Arr(Call("/api/toplist", false), "list");
            if (list != null) foreach (object x in list)
            {
                Playlist p = Entry(x, "coverImgUrl", "updateFrequency");
                // Kind is set before the id check; entries with an id of 0 or less are dropped
                // anyway.
                p.Kind = "top";
                if (p.Id > 0) ok.Add(p);
            }
            return ok;
        }

        public List<Playlist> RecommendPlaylists()
        {
            List<Playlist> ok = new List<Playlist>();
            List<object> list = Json.Arr(Call("/api/personalized/playlist", false, "limit", "30"), "result");
            if (list != null) foreach (object x in list) { Playlist p = Entry(x, "picUrl", "copywriter"); if (p.Id > 0) ok.Add(p); }
            return ok;
        }

        public List<Playlist> UserPlaylists(long uid)
        {
            List<Playlist> ok = new List<Playlist>();
            List<object> list = Json.Arr(Call("/api/user/playlist", true, "uid", uid.ToString(), "limit", "1000", "offset", "0"), "playlist");
            if (list != null) foreach (object x in list)
            {
                // An empty name is passed for the note field.
                Playlist p = Entry(x, "coverImgUrl", "");
                if (p.Id <= 0) continue;
                // Lists whose creator is not uid, such as subscribed ones, are not Mine.
                p.Mine = Json.Long(Json.Get(x, "creator"), "userId", 0) == uid;
                // Special type 5 is the list of the user's liked songs.
                if (Json.Long(x, "specialType", 0) == 5) p.Kind = "liked";
                ok.Add(p);
            }
            return ok;
        }

        // --- lyrics and play links ---

        public Lyrics GetLyrics(long id, string title)
        {
            // Asks for the plain, translated and word-timed lyric sets together.
            object j = Call("/api/song/lyric", false, "id", id.ToString(), "lv", "-1", "tv", "-1", "yv", "-1");
            string lrc = Json.Str(Json.Get(j, "lrc"), "lyric");
            string yrc = Json.Str(Json.Get(j, "yrc"), "lyric");
            // Null only when both the plain and the word-timed text are blank; the translation
            // alone is not enough.
            if (String.IsNullOrWhiteSpace(lrc) && String.IsNullOrWhiteSpace(yrc)) return null;
            return Lyrics.Build(lrc, yrc, Json.Str(Json.Get(j, "tlyric"), "lyric"), title);
        }

        public SongUrl GetSongUrl(long id)
        {
            // The id goes as JSON array text, so id 123 is sent as "[123]"; only the first entry
            // of data is read.
            List<object> data = Json.Arr(Call("/api/song/enhance/player/url", false, "ids", "[" + id + "]", "br", "320000"), "data");
            object d = data != null && data.Count > 0 ? data[0] : null;
            string url = Json.Str(d, "url");
            if (String.IsNullOrEmpty(url)) return null;
            string type = (Json.Str(d, "type") ?? "").ToLowerInvariant();
            // The player decodes MP3 only.
            if (type.Length > 0 && type != "mp3") return null;
            // A song the account may not play in full comes with the trial's bounds, in seconds.
            object trial = Json.Get(d, "freeTrialInfo");
            // With no freeTrialInfo Trial is false; with start 30 and end 60 the bounds become
            // 30000 and 60000 ms.
            return new SongUrl
            {
                Url = url.Replace("http://", "https://"),
                Bitrate = (int)Json.Long(d, "br", 0),
                Trial = trial != null,
                TrialStartMs = Json.Long(trial, "start", 0) * 1000,
                TrialEndMs = Json.Long(trial, "end", 0) * 1000,
            };
        }

        /// <summary>
        /// Any URL's bytes (covers of every source); null when it fails or holds more than maxBytes.
        /// </summary>
        public byte[] Download(string url, int maxBytes)
        {
            try
            {
                // ResponseHeadersRead lets the body be streamed, so an oversized file can be
                // abandoned part way; a non-success status throws into the catch and gives null.
                using (HttpResponseMessage res = raw.GetAsync(Http.Map(url), HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    res.EnsureSuccessStatusCode();
                    using (Stream s = res.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (MemoryStream m = new MemoryStream())
                    {
                        byte[] buf = new byte[16384];
                        int n;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            m.Write(buf, 0, n);
                            // The cap is checked after each chunk of up to 16384 bytes, so a body
                            // of exactly maxBytes passes, while with maxBytes 20000 the second
                            // full chunk brings the length to 32768 and ends the download.
                            if (m.Length > maxBytes) { Log("netease download: " + url + " is over " + maxBytes + " bytes"); return null; }
                        }
                        return m.ToArray();
                    }
                }
            }
            catch (Exception e) { Log("netease download failed: " + e.Message); return null; }
        }
    }
}
