/*
 * Keeps a QQ Music session as three strings (account number, music key, nickname), guarded by a
 * lock and stored in a three-line file. Module requests go as JSON to musicu.fcg through Call,
 * which takes the top-level or req code and lets Refused turn 1000 into expiry; a few endpoints
 * are fetched with plain GETs and checked through Refused directly. Song maps answer entries into
 * Track, keeping the song mid and the media mid that GetSongUrl uses to build the full and trial
 * file names. Login is QrStart for the PNG and its qrsig cookie, QrPoll repeated until code 0,
 * then Exchange, which walks the check URL, the connect authorisation and the QQ Music login
 * before storing the key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace ImmersiveMusic.Core
{
    /// <summary>
    /// Talks to QQ Music's web API over HTTP for search, lists, lyrics, play links and the QR
    /// login through the QQ app. The session is the account number and its music key.
    /// </summary>
    public sealed class QqClient
    {
        const string Referer = "https://y.qq.com/";
        const string Musicu = "https://u.y.qq.com/cgi-bin/musicu.fcg";
        // The QQ login's ids for QQ Music: the login app, the domain and the connect app.
        const string LoginApp = "716027609", LoginDomain = "383", ConnectApp = "100497308";

        readonly string file;
        readonly object gate = new object();
        /// <summary>
        /// Random per instance in [1000000000, Int32.MaxValue), so it always has ten digits; sent
        /// with play-link requests and the connect authorisation.
        /// </summary>
        readonly string guid = new Random().Next(1000000000, Int32.MaxValue).ToString();
        /// <summary>
        /// These start empty, not null, and the code tests their Length throughout.
        /// </summary>
        string uin = "", key = "", nick = "";
        // The login steps read Set-Cookie and Location from the answer itself, so redirects are
        // not followed here.
        static readonly HttpClient raw = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Defaults to a no-op delegate, so callers need not set it before any method logs.
        /// </summary>
        public Action<string> Log = delegate { };

        public QqClient(string sessionFile)
        {
            file = sessionFile;
            try
            {
                // Lines: account number, music key, nickname. A short file leaves a signed-out
                // client.
                if (file != null && File.Exists(file))
                {
                    string[] p = File.ReadAllLines(file);
                    // Fewer than three lines leaves the fields empty; extra lines are ignored and
                    // each value is trimmed.
                    if (p.Length >= 3) { uin = p[0].Trim(); key = p[1].Trim(); nick = p[2].Trim(); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Needs both the number and the key; the nickname is optional.
        /// </summary>
        public bool LoggedIn { get { lock (gate) return uin.Length > 0 && key.Length > 0; } }
        /// <summary>
        /// Falls back to the account number when no nickname was stored.
        /// </summary>
        public string Nickname { get { lock (gate) return nick.Length > 0 ? nick : uin; } }
        public bool Expired { get; private set; }

        void Save()
        {
            if (file == null) return;
            // Written under the lock so the three values land as one matching set, in the order
            // the constructor reads them.
            try { Directory.CreateDirectory(Path.GetDirectoryName(file)); lock (gate) File.WriteAllLines(file, new[] { uin, key, nick }); }
            catch (Exception e) { Log("qq session save failed: " + e.Message); }
        }

        /// <summary>
        /// Clears all three values and the flag, then saves three empty lines.
        /// </summary>
        public void Logout() { lock (gate) { uin = key = nick = ""; } Expired = false; Save(); }

        string Cookie()
        {
            // The key is sent under two cookie names; null when no account number is held.
            lock (gate) return uin.Length > 0 ? "uin=" + uin + "; qqmusic_key=" + key + "; qm_keyst=" + key : null;
        }

        // One module call on musicu.fcg; the answer's data. Code 1000 is the service refusing
        // the login: a held login is marked expired and the call throws. With login set, a good
        // answer shows the login was taken and clears the flag.
        object Call(string module, string method, Dictionary<string, object> param, bool login = false)
        {
            string u;
            // The account number is read once under the lock; an empty one is sent as "0".
            lock (gate) u = uin;
            string body = Json.Write(new Dictionary<string, object>
            {
                { "comm", new Dictionary<string, object> { { "ct", 24 }, { "cv", 0 }, { "uin", u.Length > 0 ? u : "0" }, { "format", "json" } } },
                { "req", new Dictionary<string, object> { { "module", module }, { "method", method }, { "param", param } } },
            });
            object j = Json.Parse(Http.Send(Musicu, Encoding.UTF8.GetBytes(body), "application/json", Referer, Cookie(), true, null, null).Text);
            object req = Json.Get(j, "req");
            long code = Json.Long(j, "code", 0);
            // The req block's code is consulted only when the top level reports 0; if neither has
            // a code the call counts as successful.
            if (code == 0) code = Json.Long(req, "code", 0);
            // Runs before the general check so that 1000 gets its own message and marks expiry.
            Refused(code, login);
            if (code != 0) throw new Exception("QQ音乐没有返回内容（错误 " + code + "）");
            // The data object of req, which may be null; callers read through Json helpers.
            return Json.Get(req, "data");
        }

        /// <summary>
        /// Throws on 1000, marking a held login expired; on 0 with login set it clears Expired;
        /// every other code is left to the caller.
        /// </summary>
        void Refused(long code, bool login)
        {
            bool held = LoggedIn;
            if (code == 1000)
            {
                if (held) Expired = true;
                throw new Exception(held ? "QQ音乐登录过期了，请重新扫码" : "QQ音乐要先登录");
            }
            if (code == 0 && login) Expired = false;
        }

        // --- songs ---

        // One song in the API's shape: mid, singer list, album, interval in seconds, pay and file.
        static Track Song(object s)
        {
            string mid = Json.Str(s, "mid") ?? "";
            // Entries without a mid are dropped by Songs; the numeric id may still be 0.
            if (mid.Length == 0) return null;
            List<string> names = new List<string>();
            List<object> ar = Json.Arr(s, "singer");
            if (ar != null) foreach (object a in ar) { string n = Json.Str(a, "name"); if (!String.IsNullOrEmpty(n)) names.Add(n); }
            object al = Json.Get(s, "album"), f = Json.Get(s, "file");
            string album = Json.Str(al, "mid") ?? "";
            return new Track
            {
                Source = Track.Qq,
                Key = mid,
                // The audio file's own mid, which the play link names.
                Key2 = Json.Str(f, "media_mid") ?? "",
                Id = Json.Long(s, "id", 0),
                Name = (Json.Str(s, "name") ?? Json.Str(s, "title") ?? "").Trim(),
                Artists = String.Join(" / ", names.ToArray()),
                Album = Json.Str(al, "name") ?? "",
                CoverUrl = album.Length > 0 ? "https://y.gtimg.cn/music/photo_new/T002R300x300M000" + album + ".jpg" : "",
                DurationMs = Json.Long(s, "interval", 0) * 1000,
                Fee = Json.Long(Json.Get(s, "pay"), "pay_play", 0) == 1 ? 1 : 0,
                // The trial segment of a VIP song, in milliseconds.
                ClipStartMs = Json.Long(f, "try_begin", 0),
                ClipEndMs = Json.Long(f, "try_end", 0),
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
            // Only the first page is asked for, with limit songs per page.
            return Songs(Json.Path(Call("music.search.SearchCgiService", "DoSearchForQQMusicDesktop", new Dictionary<string, object>
            {
                { "query", q }, { "num_per_page", limit }, { "page_num", 1 }, { "search_type", 0 },
            }), "body.song.list") as List<object>);
        }

        public List<Track> NewSongs()
        {
            // Type 5 is the mainland chart of new releases.
            return Songs(Json.Arr(Call("newsong.NewSongServer", "get_new_song_info",
                new Dictionary<string, object> { { "type", 5 } }), "songlist"));
        }

        public List<Track> PlaylistTracks(Playlist p)
        {
            // Toplists go through the module call for their first 100 songs; any other list is
            // fetched by its disstid with a plain GET.
            if (p.Kind == "top")
                return Songs(Json.Arr(Call("musicToplist.ToplistInfoServer", "GetDetail", new Dictionary<string, object>
                {
                    { "topId", p.Id }, { "offset", 0 }, { "num", 100 }, { "period", "" },
                }), "songInfoList"));
            object j = Json.Parse(Http.Get("https://c.y.qq.com/qzone/fcg-bin/fcg_ucc_getcdinfo_byids_cp.fcg?type=1&json=1&utf8=1&onlysong=0&new_format=1&format=json&disstid=" +
                p.Id, Referer, Cookie()));
            // Passes login as false, so a good answer here does not clear Expired.
            Refused(Json.Long(j, "code", 0), false);
            List<object> cd = Json.Arr(j, "cdlist");
            // Only the first cdlist entry's songs are read; an empty cdlist gives an empty list.
            return Songs(cd != null && cd.Count > 0 ? Json.Arr(cd[0], "songlist") : null);
        }

        // --- lists ---

        public List<Playlist> Toplists()
        {
            List<Playlist> ok = new List<Playlist>();
            // Toplists arrive in groups, flattened here into one list; the cover prefers
            // frontPicUrl and falls back to headPicUrl.
            List<object> groups = Json.Arr(Call("musicToplist.ToplistInfoServer", "GetAll", new Dictionary<string, object>()), "group");
            if (groups != null) foreach (object g in groups)
            {
                List<object> list = Json.Arr(g, "toplist");
                if (list != null) foreach (object x in list)
                {
                    long id = Json.Long(x, "topId", 0);
                    if (id > 0) ok.Add(new Playlist { Id = id, Source = Track.Qq, Kind = "top", Name = Json.Str(x, "title") ?? "",
                        CoverUrl = Json.Str(x, "frontPicUrl") ?? Json.Str(x, "headPicUrl") ?? "", Note = Json.Str(x, "intro") ?? "" });
                }
            }
            return ok;
        }

        public List<Playlist> RecommendPlaylists()
        {
            List<Playlist> ok = new List<Playlist>();
            List<object> list = Json.Arr(Call("playlist.HotRecommendServer", "get_hot_recommend",
                new Dictionary<string, object> { { "async", 1 }, { "cmd", 2 } }), "v_hot");
            if (list != null) foreach (object x in list)
            {
                long id = Json.Long(x, "content_id", 0);
                // The note holds the list's username field.
                if (id > 0) ok.Add(new Playlist { Id = id, Source = Track.Qq, Name = Json.Str(x, "title") ?? "",
                    CoverUrl = Json.Str(x, "cover") ?? "", Note = Json.Str(x, "username") ?? "" });
            }
            return ok;
        }

        /// <summary>
        /// Returns an empty list when no account number is held; the music key is not checked here.
        /// </summary>
        public List<Playlist> UserPlaylists()
        {
            List<Playlist> ok = new List<Playlist>();
            string u;
            lock (gate) u = uin;
            if (u.Length == 0) return ok;
            object j = Json.Parse(Http.Get("https://c.y.qq.com/rsc/fcgi-bin/fcg_user_created_diss?sin=0&size=200&format=json&hostuin=" + u,
                Referer, Cookie()));
            // Passes login as true, so a good answer clears Expired.
            Refused(Json.Long(j, "code", 0), true);
            List<object> list = Json.Path(j, "data.disslist") as List<object>;
            if (list != null) foreach (object x in list)
            {
                long id = Json.Long(x, "tid", 0);
                if (id <= 0) continue;
                // Directory 201 is the list of the user's liked songs.
                ok.Add(new Playlist { Id = id, Source = Track.Qq, Kind = Json.Long(x, "dirid", 0) == 201 ? "liked" : "mine", Mine = true,
                    Name = Json.Str(x, "diss_name") ?? "", Count = (int)Json.Long(x, "song_cnt", 0), CoverUrl = Json.Str(x, "diss_cover") ?? "" });
            }
            return ok;
        }

        // --- lyrics and play links ---

        public Lyrics GetLyrics(Track t)
        {
            // A plain GET outside Call, and the answer's code is not checked.
            object j = Json.Parse(Http.Get("https://c.y.qq.com/lyric/fcgi-bin/fcg_query_lyric_new.fcg?format=json&songmid=" +
                Uri.EscapeDataString(t.Key), Referer, Cookie()));
            // The texts come base64-encoded; a song without lyrics has none.
            string lrc = Text(Json.Str(j, "lyric")), trans = Text(Json.Str(j, "trans"));
            if (String.IsNullOrWhiteSpace(lrc)) return null;
            return Lyrics.Build(lrc, null, trans, t.Name);
        }

        static string Text(string b64)
        {
            // Convert.FromBase64String throws on malformed text, and that exception leaves
            // GetLyrics.
            return String.IsNullOrEmpty(b64) ? "" : Encoding.UTF8.GetString(Convert.FromBase64String(b64));
        }

        public SongUrl GetSongUrl(Track t)
        {
            // The full MP3 and the trial file are asked for together; the service fills only what
            // the account may play. A track rebuilt from its mid alone takes the mid for the file.
            string media = t.Key2.Length > 0 ? t.Key2 : t.Key;
            string u;
            lock (gate) u = uin;
            object d = Call("vkey.GetVkeyServer", "CgiGetVkey", new Dictionary<string, object>
            {
                { "guid", guid }, { "songmid", new[] { t.Key, t.Key } }, { "songtype", new[] { 0, 0 } },
                { "filename", new[] { "M500" + t.Key + media + ".mp3", "RS02" + t.Key + media + ".mp3" } },
                { "uin", u.Length > 0 ? u : "0" }, { "loginflag", 1 }, { "platform", "20" },
            }, true);
            List<object> sip = Json.Arr(d, "sip");
            List<object> info = Json.Arr(d, "midurlinfo");
            // Only the first host is used, and each purl is appended to it.
            string host = sip != null && sip.Count > 0 ? sip[0] as string : null;
            // Null when the answer has no file list or no host.
            if (info == null || String.IsNullOrEmpty(host)) return null;
            // Index 0 is the full file and index 1 the trial; the first one with a purl wins.
            for (int i = 0; i < info.Count && i < 2; i++)
            {
                string purl = Json.Str(info[i], "purl");
                if (String.IsNullOrEmpty(purl)) continue;
                bool trial = i == 1;
                return new SongUrl
                {
                    Url = (host + purl).Replace("http://", "https://"),
                    Trial = trial,
                    TrialStartMs = trial ? t.ClipStartMs : 0,
                    // Without known bounds the trial is taken as a minute from its start.
                    TrialEndMs = trial ? (t.ClipEndMs > 0 ? t.ClipEndMs : t.ClipStartMs + 60000) : 0,
                };
            }
            // Reached when neither file has a purl, which is the case for an account that may play
            // neither.
            Log("qq song url: none for " + t.Key);
            return null;
        }

        // --- login ---

        sealed class Answer
        {
            public byte[] Body;
            public string Location;
            public List<string> SetCookies = new List<string>();
        }

        /// <summary>
        /// Sends a GET when form is null and a form POST otherwise; the status code is not checked,
        /// so a redirect still returns its Location.
        /// </summary>
        static Answer Raw(string url, string cookie, string form)
        {
            using (HttpRequestMessage req = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, Http.Map(url)))
            {
                req.Headers.TryAddWithoutValidation("Referer", "https://xui.ptlogin2.qq.com/");
                if (cookie != null) req.Headers.TryAddWithoutValidation("Cookie", cookie);
                if (form != null) req.Content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded");
                using (HttpResponseMessage res = raw.SendAsync(req).GetAwaiter().GetResult())
                {
                    Answer a = new Answer { Body = res.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult() };
                    if (res.Headers.Location != null) a.Location = res.Headers.Location.ToString();
                    IEnumerable<string> set;
                    if (res.Headers.TryGetValues("Set-Cookie", out set)) a.SetCookies.AddRange(set);
                    return a;
                }
            }
        }

        public QrTicket QrStart()
        {
            // The t parameter is "0." followed by a random integer.
            Answer a = Raw("https://ssl.ptlogin2.qq.com/ptqrshow?appid=" + LoginApp + "&e=2&l=M&s=3&d=72&v=4&t=0." +
                new Random().Next() + "&daid=" + LoginDomain + "&pt_3rd_aid=" + ConnectApp, null, null);
            QrTicket t = new QrTicket { Png = a.Body };
            // The code's session is the qrsig cookie, carried to every poll.
            Http.Collect(t.Jar, a.SetCookies);
            // Both the image and the qrsig cookie are required; missing either throws.
            if (!t.Jar.ContainsKey("qrsig") || a.Body.Length == 0) throw new Exception("QQ gave no QR code");
            return t;
        }

        /// <summary>
        /// Captures each single-quoted argument in order, so m[0] is the status code.
        /// </summary>
        static readonly Regex Arg = new Regex("'([^']*)'");

        public QrState QrPoll(QrTicket t)
        {
            // Sent with the ticket's cookies and the current Unix time in milliseconds inside the
            // action value.
            HttpResult r = Http.Send("https://ssl.ptlogin2.qq.com/ptqrlogin?u1=" + Uri.EscapeDataString("https://graph.qq.com/oauth2.0/login_jump") +
                "&ptredirect=0&h=1&t=1&g=1&from_ui=1&ptlang=2052&action=0-0-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() +
                "&js_type=1&pt_uistyle=40&aid=" + LoginApp + "&daid=" + LoginDomain + "&pt_3rd_aid=" + ConnectApp,
                null, null, "https://xui.ptlogin2.qq.com/", Http.CookieHeader(t.Jar), true, null, null);
            // The answer is a script call: ptuiCB('code', '0', 'url', '0', 'message', 'nickname').
            MatchCollection m = Arg.Matches(r.Text ?? "");
            if (m.Count < 1) return QrState.Failed;
            switch (m[0].Groups[1].Value)
            {
                case "66": return QrState.Waiting;
                case "67": return QrState.Scanned;
                case "65": return QrState.Expired;
                case "0":
                    // Cookies set by this answer join the ticket's jar before the exchange reads
                    // them.
                    Http.Collect(t.Jar, r.SetCookies);
                    // The third argument is the check URL and the sixth the nickname; missing ones
                    // become empty, which Exchange rejects for the URL.
                    try { return Exchange(t.Jar, m.Count > 2 ? m[2].Groups[1].Value : "", m.Count > 5 ? m[5].Groups[1].Value : "") ? QrState.Success : QrState.Failed; }
                    catch (Exception e) { Log("qq login failed: " + e.Message); return QrState.Failed; }
                default:
                    // Logs the message argument when present, otherwise the code itself.
                    Log("qq qr poll: " + (m.Count > 4 ? m[4].Groups[1].Value : m[0].Groups[1].Value));
                    return QrState.Failed;
            }
        }

        // The scanned QQ login becomes a QQ Music one: the check URL sets p_skey, the connect
        // authorisation turns it into a code, and QQ Music's login takes the code for its key.
        bool Exchange(Dictionary<string, string> jar, string check, string name)
        {
            if (check.Length == 0) { Log("qq login: no check url"); return false; }
            // The check URL is fetched with the jar's cookies, and its Set-Cookie lines are added
            // to the same jar.
            Http.Collect(jar, Raw(check, Http.CookieHeader(jar), null).SetCookies);
            if (!jar.ContainsKey("p_skey")) { Log("qq login: no p_skey"); return false; }

            Answer a = Raw("https://graph.qq.com/oauth2.0/authorize", Http.CookieHeader(jar), Http.Form(new Dictionary<string, string>
            {
                { "response_type", "code" }, { "client_id", ConnectApp },
                { "redirect_uri", "https://y.qq.com/portal/wx_redirect.html?login_type=1&surl=https://y.qq.com/" },
                { "scope", "get_user_info,get_app_friends" }, { "state", "state" }, { "switch", "" },
                { "from_ptlogin", "1" }, { "src", "1" }, { "update_auth", "1" }, { "openapi", "1010_1030" },
                { "auth_time", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString() }, { "ui", guid },
            }));
            // The authorisation code is read from the redirect's Location, since Raw does not
            // follow it.
            Match code = Regex.Match(a.Location ?? "", "[?&]code=([^&]+)");
            if (!code.Success) { Log("qq login: no authorisation code"); return false; }

            // This Call runs with whatever session is held at that moment, not the new one.
            object d = Call("QQConnectLogin.LoginServer", "QQLogin", new Dictionary<string, object> { { "code", code.Groups[1].Value } });
            string id = Json.Str(d, "musicid") ?? "", k = Json.Str(d, "musickey") ?? "";
            // An empty id, an id of "0" or an empty key all count as a failed login, and nothing
            // is stored.
            if (id.Length == 0 || id == "0" || k.Length == 0) { Log("qq login: no music key"); return false; }
            Expired = false;
            // All three values are replaced together under the lock before the file is written.
            lock (gate) { uin = id; key = k; nick = name; }
            Save();
            return true;
        }
    }
}
