/*
 * Wraps a music service's web, mobile and app endpoints for search, lyrics, play URLs, QR login
 * and playlists, and keeps one signed-in session in a small text file. The constructor loads the
 * device id and session from that file, and Exchange and Logout write it back through Save. Under
 * the gate lock, every request reads the session fields and builds its cookie from them. Web
 * requests are signed by Signed, while app and cloud-list requests are signed by Sign over sorted
 * parameters. Parsed JSON answers go through Read or ParseAny to become SongUrl and Track values.
 * Expired is set when the service rejects the token and cleared again after a successful call or a
 * new login.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ImmersiveMusic.Core
{
    public sealed class KugouClient
    {
        const string Referer = "https://www.kugou.com/";
        const string WebKey = "<web-signing-key>";
        const string LoginModulus = "B1B1EC76A1BBDBF0D18E8CD9A87E53FA3881E2F004C67C9DDA2CA677DBEFA3D61DF8463FE12D84FF4B4699E02C9D41CAB917F5A8FB9E35580C4BDF97763A0420A476295D763EE10174E6F9EBF7DF8A77BA5B20CDA4EE705DEF5BBA3C88567B9656E52C9CD5CD95CA735FF2D25F762B133273EEEB7B4F3EA8B6DA29040F3B67CD";

        /// <summary>
        /// Path of the session file; null turns off both loading and saving.
        /// </summary>
        readonly string file;
        /// <summary>
        /// A 32-character id sent as mid, uuid and the kg_mid cookie. A fresh GUID is used unless
        /// the session file's first line holds a 32-character value.
        /// </summary>
        string device;
        /// <summary>
        /// Guards userId, token, nick and cookies, so that readers always get a matching set of the
        /// four.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// Empty strings mean signed out. They are never null, so callers can test Length on them
        /// directly.
        /// </summary>
        string userId = "", token = "", nick = "", cookies = "";

        /// <summary>
        /// Sink for diagnostic messages. It starts as a no-op, so calls to it never need a null
        /// check.
        /// </summary>
        public Action<string> Log = delegate { };

        /// <summary>
        /// The file layout is one value per line: device, user id, token, nickname, cookies. A file
        /// with fewer than five lines keeps only the device, and any read error leaves the fresh
        /// GUID and an empty session.
        /// </summary>
        public KugouClient(string sessionFile)
        {
            file = sessionFile;
            device = Guid.NewGuid().ToString("N");
            try
            {
                if (file != null && File.Exists(file))
                {
                    string[] p = File.ReadAllLines(file);
                    if (p.Length >= 1 && p[0].Trim().Length == 32) device = p[0].Trim();
                    if (p.Length >= 5) { userId = p[1].Trim(); token = p[2].Trim(); nick = p[3].Trim(); cookies = p[4].Trim(); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Counts as signed in only when both the token and the user id are non-empty.
        /// </summary>
        public bool LoggedIn { get { lock (gate) return token.Length > 0 && userId.Length > 0; } }
        /// <summary>
        /// Falls back to the user id when the service gave no nickname.
        /// </summary>
        public string Nickname { get { lock (gate) return nick.Length > 0 ? nick : userId; } }
        /// <summary>
        /// Set when the service rejects the token (WebSongInfo, CloudList). Cleared by a clean web
        /// answer, a new login or Logout.
        /// </summary>
        public bool Expired { get; private set; }

        /// <summary>
        /// Writes the five lines in the same order the constructor reads them. Any failure is
        /// logged and not thrown.
        /// </summary>
        void Save()
        {
            if (file == null) return;
            try { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllLines(file, new[] { device, userId, token, nick, cookies }); }
            catch (Exception e) { Log("kugou session save failed: " + e.Message); }
        }

        /// <summary>
        /// Clears the session but keeps the device id, so the next login reuses the same mid.
        /// </summary>
        public void Logout() { lock (gate) { userId = token = nick = cookies = ""; } Expired = false; Save(); }

        // --- signatures ---

        string Signed(params string[] pairs)
        {
            // Ordinal sorting fixes the order in which pairs enter the signature, so the server
            // can rebuild the same string.
            SortedDictionary<string, string> p = new SortedDictionary<string, string>(StringComparer.Ordinal);
            // These defaults come first; caller pairs with the same key replace them. QrStart, for
            // example, replaces clientver with 1000, and Exchange replaces clienttime with
            // seconds.
            p["appid"] = "1014"; p["srcappid"] = "2919"; p["clientver"] = "20000";
            p["clienttime"] = NowMs().ToString(); p["mid"] = device; p["uuid"] = device; p["dfid"] = "-";
            // Takes key/value pairs two at a time, and a trailing unpaired element is ignored.
            for (int i = 0; i + 1 < pairs.Length; i += 2) p[pairs[i]] = pairs[i + 1];

            // The signed text is the key, then every key=value with no separators in key order,
            // then the key again. For example, the key wraps
            // "appid=1014clienttime=…clientver=20000dfid=-hash=…mid=…srcappid=2919uuid=…".
            StringBuilder body = new StringBuilder(WebKey);
            foreach (KeyValuePair<string, string> kv in p) body.Append(kv.Key).Append('=').Append(kv.Value);
            body.Append(WebKey);
            // The signature is added only after hashing, so it never signs itself. Web endpoints
            // expect it in upper case.
            p["signature"] = Http.Md5(body.ToString()).ToUpperInvariant();
            return Http.Form(p);
        }

        static long NowMs()
        {
            // Milliseconds since the Unix epoch in UTC.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        const string AppSalt = "<app-signing-salt>";

        string Cookie()
        {
            // Every request carries the device as kg_mid, followed by whatever cookies the login
            // exchange stored.
            lock (gate) return "kg_mid=" + device + (cookies.Length > 0 ? "; " + cookies : "");
        }

        // --- search ---

        public List<Track> Search(string q, int limit = 40)
        {
            // Asks for the first page only, with limit as the page size.
            string body = Http.Get("https://msearchretry.kugou.com/api/v3/search/song?format=json&page=1&pagesize=" +
                limit + "&showtype=1&keyword=" + Uri.EscapeDataString(q), Referer);
            List<Track> ok = new List<Track>();
            List<object> list = Json.Path(Json.Parse(body), "data.info") as List<object>;
            if (list == null) return ok;

            foreach (object s in list)
            {
                // Entries without a 32-character hash are skipped, because every later lookup
                // (lyrics, play URLs) is keyed on it.
                string hash = (Json.Str(s, "hash") ?? "").ToLowerInvariant();
                if (hash.Length != 32) continue;
                object trans = Json.Get(s, "trans_param");
                object offs = Json.Get(trans, "hash_offset");
                // A privilege of 10 is the only value that marks the track as paid (Fee 1).
                long privilege = Json.Long(s, "privilege", 0);

                // The duration arrives in seconds, and the cover template's {size} is filled with
                // 240. The preview window comes from trans_param.hash_offset, and stays 0 when
                // that is absent.
                ok.Add(new Track
                {
                    Source = "kg",
                    Key = hash,
                    Key2 = Json.Str(s, "album_id") ?? "",
                    Key3 = Json.Str(s, "album_audio_id") ?? "",
                    Id = Json.Long(s, "album_audio_id", 0),
                    Name = Strip(Json.Str(s, "songname")),
                    Artists = Strip(Json.Str(s, "singername")).Replace("、", " / "),
                    Album = Strip(Json.Str(s, "album_name")),
                    CoverUrl = (Json.Str(trans, "union_cover") ?? "").Replace("{size}", "240").Replace("http://", "https://"),
                    DurationMs = Json.Long(s, "duration", 0) * 1000,
                    Fee = privilege == 10 ? 1 : 0,
                    ClipStartMs = Json.Long(offs, "start_ms", 0),
                    ClipEndMs = Json.Long(offs, "end_ms", 0),
                });
            }
            return ok;
        }

        static string Strip(string s)
        {
            // Removes the <em> and </em> highlight tags around matched keywords and turns null
            // into an empty string.
            return Regex.Replace(s ?? "", "</?em>", "").Trim();
        }

        public Lyrics GetLyrics(Track t)
        {
            // Finds lyric candidates by "artist - title", the duration in ms and the hash. Only
            // the first candidate is used.
            List<object> c = Json.Arr(Json.Parse(Http.Get(
                "https://lyrics.kugou.com/search?ver=1&man=yes&client=pc&keyword=" +
                Uri.EscapeDataString(t.Artists + " - " + t.Name) + "&duration=" + t.DurationMs + "&hash=" + t.Key,
                Referer)), "candidates");
            if (c == null || c.Count == 0) return null;

            string cid = Json.Str(c[0], "id");
            string acc = Json.Str(c[0], "accesskey");
            // Both id and accesskey are needed to download; without either there are no lyrics.
            if (String.IsNullOrEmpty(cid) || String.IsNullOrEmpty(acc)) return null;

            // The format name is appended later: krc for word-timed lyrics, lrc for line-timed
            // ones.
            string download = "https://lyrics.kugou.com/download?ver=1&client=pc&charset=utf8&id=" +
                Uri.EscapeDataString(cid) + "&accesskey=" + Uri.EscapeDataString(acc) + "&fmt=";

            try
            {
                // Missing content becomes an empty string. That decodes to zero bytes, Decrypt
                // rejects it and FromKrc returns null, so control falls through to LRC.
                Lyrics k = FromKrc(DecodeKrc(Convert.FromBase64String(
                    Json.Str(Json.Parse(Http.Get(download + "krc", Referer)), "content") ?? "")), t.Name);
                // A KRC result with no timed lines also falls back to LRC. Exceptions from this
                // step are logged, but the LRC request below is not guarded.
                if (k != null && k.Lines.Count > 0) return k;
            }
            catch (Exception e) { Log("kugou krc failed: " + e.Message); }

            string lrc = Json.Str(Json.Parse(Http.Get(download + "lrc", Referer)), "content");
            if (String.IsNullOrEmpty(lrc)) return null;
            // LRC text is passed as the first argument to Lyrics.Build, while FromKrc passes its
            // text as the second and third.
            return Lyrics.Build(Encoding.UTF8.GetString(Convert.FromBase64String(lrc)), null, null, t.Name);
        }

        static readonly byte[] KrcMask = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                           0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        static byte[] Decrypt(byte[] data)
        {
            // Anything under 8 bytes is rejected; the 4 bytes after that are a header left out of
            // decryption.
            if (data == null || data.Length < 8) return null;
            byte[] body = new byte[data.Length - 4];
            // Each body byte is XORed with the 16-byte mask, repeating every 16 bytes.
            for (int i = 0; i < body.Length; i++) body[i] = (byte)(data[i + 4] ^ KrcMask[i % KrcMask.Length]);

            // The outer stream is a zlib one; DeflateStream wants it past the 2-byte header.
            using (MemoryStream src = new MemoryStream(body, 2, body.Length - 2))
            using (DeflateStream gz = new DeflateStream(src, CompressionMode.Decompress))
            using (MemoryStream dst = new MemoryStream())
            {
                gz.CopyTo(dst);
                return dst.ToArray();
            }
        }

        public static string DecodeKrc(byte[] data)
        {
            byte[] raw = Decrypt(data);
            // Undecodable input gives an empty string, and a leading byte-order mark is removed.
            return raw == null ? "" : Encoding.UTF8.GetString(raw).TrimStart('\uFEFF');
        }

        /// <summary>
        /// Matches one timed line "[start,duration]rest", with times in ms.
        /// </summary>
        static readonly Regex KrcLine = new Regex(@"^\[(\d+),(\d+)\](.*)$", RegexOptions.Compiled);
        /// <summary>
        /// Matches one word "&lt;offset,duration,x&gt;text". The offset is relative to the line
        /// start, and the third number is not used.
        /// </summary>
        static readonly Regex KrcWord = new Regex(@"<(\d+),(\d+),\d+>([^<]*)", RegexOptions.Compiled);
        /// <summary>
        /// Multiline, so that ^ can find the language tag on any line of the file.
        /// </summary>
        static readonly Regex KrcLanguage = new Regex(@"^\[language:([A-Za-z0-9+/=]+)\]", RegexOptions.Multiline | RegexOptions.Compiled);

        public static Lyrics FromKrc(string krc, string title = null)
        {
            if (String.IsNullOrWhiteSpace(krc)) return null;

            // The language block, one base64 JSON, may carry a second text for each line.
            List<object> translated = null;
            // The translation is best effort: bad base64 or JSON is ignored and leaves translated
            // as null.
            Match lm = KrcLanguage.Match(krc);
            if (lm.Success)
            {
                try
                {
                    List<object> blocks = Json.Arr(Json.Parse(
                        Encoding.UTF8.GetString(Convert.FromBase64String(lm.Groups[1].Value))), "content");
                    // Only blocks of type 1 are used. If there are several, the last one wins.
                    if (blocks != null) foreach (object b in blocks)
                        if (Json.Long(b, "type", -1) == 1) translated = Json.Arr(b, "lyricContent");
                }
                catch { }
            }

            StringBuilder yrc = new StringBuilder();
            StringBuilder translation = new StringBuilder();
            int row = 0;
            foreach (string raw in krc.Split('\n'))
            {
                // Lines that are not timed (tags, blanks) are skipped and do not advance row.
                Match m = KrcLine.Match(raw.Trim('\r', ' '));
                if (!m.Success) continue;

                long start = long.Parse(m.Groups[1].Value);
                // For example, "[1000,2500]<0,300,0>Hel<300,200,0>lo" becomes
                // "[1000,2500](1000,300,0)Hel(1300,200,0)lo". Word offsets are turned into
                // absolute times.
                yrc.Append('[').Append(start).Append(',').Append(m.Groups[2].Value).Append(']');
                // ASCII parentheses inside the words become full-width ones, so they can't be
                // confused with the (time,duration,0) markers.
                foreach (Match w in KrcWord.Matches(m.Groups[3].Value))
                    yrc.Append('(').Append(start + long.Parse(w.Groups[1].Value)).Append(',')
                        .Append(w.Groups[2].Value).Append(",0)")
                        .Append(w.Groups[3].Value.Replace('(', '（').Replace(')', '）'));
                yrc.Append('\n');

                // The second text follows the structure, one entry per lyric line.
                if (translated != null && row < translated.Count)
                {
                    // Each entry is a list of text pieces that are joined and trimmed. Empty
                    // entries produce no translation line but still use up their row.
                    List<object> parts = translated[row] as List<object>;
                    string text = parts == null || parts.Count == 0 ? "" :
                        String.Concat(parts.ToArray()).Trim();
                    // The line start is written as an LRC [mm:ss.fff] stamp. For example, 83500
                    // gives 83500/60000 = 1 → "01" and 23500/1000.0 → "23.500", so the stamp is
                    // "[01:23.500]".
                    if (text.Length > 0)
                        translation.Append('[').Append((start / 60000).ToString("00")).Append(':')
                           .Append((start % 60000 / 1000.0).ToString("00.000", CultureInfo.InvariantCulture))
                           .Append(']').Append(text).Append('\n');
                }
                row++;
            }
            return Lyrics.Build(null, yrc.ToString(), translation.ToString(), title);
        }

        // --- play urls ---

        public SongUrl GetSongUrl(Track t)
        {
            // Holds the first preview-only answer, as a fallback in case no full track is found.
            SongUrl demo = null;
            if (LoggedIn)
            {
                try
                {
                    // The web endpoint is tried with the album id first and without it if that
                    // gives no usable URL. Both calls share one try, so an exception in the first
                    // means the second is never made.
                    demo = Read(WebSongInfo(t, true), t) ?? Read(WebSongInfo(t, false), t);
                }
                catch (Exception e) { Log("kugou web song info failed: " + e.Message); }
                if (demo != null && !demo.Trial) return demo;
            }

            // The mobile endpoint answers without a login too.
            SongUrl guest = null;
            // Sends the stored cookie as well. It's the only source tried when signed out.
            try { guest = Read(Json.Parse(Http.Get(
                "https://m.kugou.com/app/i/getSongInfo.php?cmd=playInfo&hash=" + t.Key, Mobile, Cookie())), t); }
            catch (Exception e) { Log("kugou guest song info failed: " + e.Message); }
            if (guest != null && !guest.Trial) return guest;

            if (LoggedIn)
            {
                // The app gateway, at 320 then 128, with and without the album.
                foreach (string quality in new[] { "320", "128" })
                    foreach (bool album in new[] { true, false })
                    {
                        SongUrl app = null;
                        try { app = Read(AppUrl(t, quality, album), t); }
                        catch (Exception e) { Log("kugou app url failed: " + e.Message); }
                        if (app != null && !app.Trial) return app;
                        // An app preview is kept only if the web step found none. A web preview
                        // therefore takes priority over an app one, and any app or web preview
                        // takes priority over the guest one.
                        if (app != null && demo == null) demo = app;
                    }
            }
            // Null when no source gave a usable MP3 URL.
            return demo ?? guest;
        }

        /// <summary>
        /// Same layout as Signed: salt, sorted key=value pairs, then the request body, then the
        /// salt. The digest is returned as Http.Md5 gives it, with no change of case.
        /// </summary>
        static string Sign(SortedDictionary<string, string> p, string body, string salt)
        {
            StringBuilder sb = new StringBuilder(salt);
            foreach (KeyValuePair<string, string> kv in p) sb.Append(kv.Key).Append('=').Append(kv.Value);
            sb.Append(body).Append(salt);
            return Http.Md5(sb.ToString());
        }

        // The device's MD5 read as one decimal number.
        string AppMid()
        {
            // The leading "0" stops the hex parse from reading a high first digit as a negative
            // number.
            return BigInteger.Parse("0" + Http.Md5(device), NumberStyles.HexNumber).ToString();
        }

        // The app's play URL request: the given quality, the signed-in user and the mid.
        object AppUrl(Track t, string quality, bool withAlbum)
        {
            string uid, tk;
            // Copies the session under the lock once, so that the key, the signature and the
            // parameters all use the same user.
            lock (gate) { uid = userId; tk = token; }
            string hash = t.Key.ToLowerInvariant();
            string mid = AppMid();
            // This gateway takes clienttime in seconds, unlike Signed, which uses milliseconds.
            string now = (NowMs() / 1000).ToString();

            SortedDictionary<string, string> p = new SortedDictionary<string, string>(StringComparer.Ordinal);
            p["appid"] = "1005"; p["clientver"] = "11430"; p["clienttime"] = now; p["mid"] = mid;
            p["uuid"] = device; p["dfid"] = "-"; p["userid"] = uid; p["token"] = tk;
            p["hash"] = hash; p["quality"] = quality;
            // "0" stands in when the album is left out or unknown. ParseAny already turns a
            // catalogue value of "0" into an empty string.
            p["album_id"] = withAlbum && t.Key2.Length > 0 ? t.Key2 : "0";
            p["album_audio_id"] = withAlbum && t.Key3.Length > 0 ? t.Key3 : "0";
            p["area_code"] = "1"; p["ssa_flag"] = "is_fromtrack"; p["version"] = "11430";
            p["page_id"] = "151369488"; p["ppage_id"] = "463467626,350369493,788954147";
            p["behavior"] = "play"; p["pid"] = "2"; p["cmd"] = "26"; p["pidversion"] = "3001";
            p["IsFreePart"] = "0"; p["cdnBackup"] = "1"; p["module"] = "";
            // The key depends on the hash, mid and user, and is added before signing, so the
            // signature covers it.
            p["key"] = Http.Md5(hash + "<app-key-salt>" + "1005" + mid + uid);
            p["signature"] = Sign(p, "", AppSalt);

            // Copied, so that the per-request headers never change the shared static table.
            Dictionary<string, string> headers = new Dictionary<string, string>(GatewayHeaders);
            headers["x-router"] = "trackercdn.kugou.com"; headers["mid"] = mid;
            headers["dfid"] = "-"; headers["clienttime"] = now;
            HttpResult r = Http.Send("https://gateway.kugou.com/v5/url?" + Http.Form(p),
                null, null, null, Cookie(), true, null, headers);
            object j = Json.Parse(r.Text);
            // Both codes are logged even on success. Read decides from the body whether a URL is
            // there.
            Log("kugou app url " + hash + " " + quality + ": status " + Json.Long(j, "status", 0) +
                ", error " + Json.Long(j, "error_code", 0));
            return j;
        }

        object WebSongInfo(Track t, bool withAlbum)
        {
            string uid, tk;
            lock (gate) { uid = userId; tk = token; }
            // An empty album_id is sent when the album is left out.
            string body = Signed("hash", t.Key, "album_id", withAlbum ? t.Key2 : "", "platid", "4",
                "userid", uid, "token", tk);
            object j = Json.Parse(Http.Get("https://wwwapi.kugou.com/play/songinfo?" + body, Referer, Cookie()));
            long e = Json.Long(j, "err_code", 0);
            if (e != 0) Log("kugou web song info: err_code " + e);
            // These error codes mark the token as rejected. The answer is still returned, so Read
            // can check it for a URL.
            if (e == 20010 || e == 20017 || e == 20018 || e == 51224 || e == 51225) { Expired = true; return j; }
            // Other nonzero codes leave Expired as it was.
            if (e == 0) Expired = false;
            return j;
        }

        static SongUrl Read(object root, Track t)
        {
            // Accepts both shapes: a data object, or fields directly on the root.
            object d = Json.Get(root, "data") as Dictionary<string, object> ?? root;
            string ext = (Json.Str(d, "extName") ?? Json.Str(d, "extname") ?? "").ToLowerInvariant();
            // A missing extension name is allowed. Any other value than mp3 is rejected.
            if (ext.Length > 0 && ext != "mp3") return null;

            // play_url first.
            string url = null;
            // Keys are tried in this order. A value may be a string or an array whose first
            // element is used, and it must start with "http".
            foreach (string k in new[] { "play_url", "url", "play_backup_url", "backup_url" })
            {
                object v = Json.Get(d, k);
                string s = v as string;
                List<object> arr = v as List<object>;
                if (arr != null && arr.Count > 0) s = arr[0] as string;
                if (!String.IsNullOrEmpty(s) && s.StartsWith("http")) { url = s; break; }
            }
            if (url == null) return null;

            string path = "";
            // A URL that can't be parsed leaves the extension empty, and the URL is kept.
            try { path = Path.GetExtension(new Uri(url).AbsolutePath).ToLowerInvariant(); } catch { }
            if (Array.IndexOf(NotMp3, path) >= 0) return null;

            long len = Json.Long(d, "timelength", 0);
            // timelength is in ms. The fallback timeLength is in seconds and gets scaled.
            if (len <= 0) len = Json.Long(d, "timeLength", 0) * 1000;
            // A clip means the server's length is more than 5 s shorter than the catalogue's. For
            // example, 60000 against 240000 counts as a clip, but 238000 does not, because it
            // isn't below 235000. Tracks of 5 s or less are never flagged this way.
            bool hasClip = len > 0 && t.DurationMs > 5000 && len < t.DurationMs - 5000;
            // Flags a preview even when the length matches.
            bool pay = Json.Long(d, "is_free_part", 0) == 1;
            bool trial = hasClip || pay;

            // The catalogue's clip end when it knows one; else the server's length,
            // else a minute past the clip start.
            long end = t.ClipEndMs > 0 ? t.ClipEndMs : hasClip ? len : t.ClipStartMs + 60000;

            // A missing cover is taken from the answer.
            if (t.CoverUrl.Length == 0)
            {
                // This changes the Track passed in, so callers see the cover that was filled in.
                string img = Json.Str(d, "img") ?? Json.Str(d, "album_img") ?? Json.Str(d, "imgUrl") ?? "";
                if (img.Length > 0) t.CoverUrl = img.Replace("{size}", "240").Replace("http://", "https://");
            }

            return new SongUrl
            {
                Url = url.Replace("http://", "https://"),
                Type = "mp3",
                Trial = trial,
                TrialStartMs = trial ? t.ClipStartMs : 0,
                TrialEndMs = trial ? end : 0,
            };
        }

        // --- login ---

        public QrTicket QrStart()
        {
            // The text passed as qrcode_txt carries the appid query and ends with a trailing "&".
            object j = Json.Parse(Http.Get("https://login-user.kugou.com/v2/qrcode?" +
                Signed("clientver", "1000", "type", "1", "plat", "4",
                    "qrcode_txt", "https://h5.kugou.com/apps/loginQRCode/html/index.html?appid=1014&"),
                Referer, Cookie()));
            object d = Json.Get(j, "data");
            string key = Json.Str(d, "qrcode");
            string png = Json.Str(d, "qrcode_img") ?? "";
            // Fails with the service's error code rather than returning a ticket that can't be
            // polled.
            if (Json.Long(j, "status", 0) != 1 || String.IsNullOrEmpty(key))
                throw new Exception("KuGou gave no QR code (error " + Json.Long(j, "error_code", 0) + ")");

            // The phone page URL is rebuilt from the ticket key, so a caller can draw its own code
            // if no image was sent.
            QrTicket t = new QrTicket { Key = key, Url = "https://h5.kugou.com/apps/loginQRCode/html/index.html?qrcode=" + key };
            int comma = png.IndexOf(',');
            // A data URI image is decoded after its comma. A bad payload leaves Png unset, and the
            // ticket is still returned.
            if (png.StartsWith("data:image") && comma > 0)
                try { t.Png = Convert.FromBase64String(png.Substring(comma + 1)); } catch { }
            return t;
        }

        public QrState QrPoll(QrTicket t)
        {
            object j = Json.Parse(Http.Get("https://login-user.kugou.com/v2/get_userinfo_qrcode?" +
                Signed("clientver", "1000", "plat", "4", "qrcode", t.Key), Referer, Cookie()));
            object d = Json.Get(j, "data");
            // A failed outer status means the poll failed, whatever the inner status says.
            if (Json.Long(j, "status", 0) != 1) { Log("kugou qr poll: error " + Json.Long(j, "error_code", 0)); return QrState.Failed; }
            // Inner status 1 means waiting, 2 means scanned but not confirmed, 0 means the code
            // expired, and 4 means confirmed. Any other value counts as failure.
            switch (Json.Long(d, "status", 0))
            {
                case 1: return QrState.Waiting;
                case 2: return QrState.Scanned;
                case 0: return QrState.Expired;
                case 4:
                {
                    // The user fields may be nested under either name or sit on data itself, and
                    // each one falls back to data.
                    object info = Json.Get(d, "userinfo") ?? Json.Get(d, "user_info") ?? d;
                    string uid = Json.Str(info, "userid") ?? Json.Str(d, "userid");
                    string tk = Json.Str(info, "token") ?? Json.Str(d, "token");
                    string nick = Json.Str(info, "nickname") ?? Json.Str(d, "nickname") ?? "";
                    if (String.IsNullOrEmpty(uid) || String.IsNullOrEmpty(tk)) { Log("kugou login: no token in the answer"); return QrState.Failed; }
                    // A confirmed scan only gives a short-lived QR token. The session counts as
                    // signed in only after Exchange has swapped it.
                    try { return Exchange(uid, tk, nick) ? QrState.Success : QrState.Failed; }
                    catch (Exception e) { Log("kugou login failed: " + e.Message); return QrState.Failed; }
                }
                default: return QrState.Failed;
            }
        }

        bool Exchange(string id, string qrToken, string name)
        {
            long now = NowMs();
            byte[] nonce = new byte[16];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(nonce);
            StringBuilder key = new StringBuilder();
            // Turns the 16 random bytes into a 16-character key of digits and capital letters.
            foreach (byte b in nonce) key.Append("0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[b % 36]);
            // enc[0] is the RSA-wrapped key (pk), and enc[1] is the AES-encrypted token (params).
            // The same now goes into the RSA payload and into clienttime_ms.
            string[] enc = EncryptToken(qrToken, key.ToString(), now);

            // clienttime is replaced with seconds, while clienttime_ms keeps the milliseconds.
            string query = Signed("clientver", "20000", "clienttime", (now / 1000).ToString(), "dev", "web",
                "userid", id, "plat", "4", "clienttime_ms", now.ToString(), "pk", enc[0], "params", enc[1]);

            HttpResult res = Http.Send("https://loginservice.kugou.com/v1/login_by_token_get?" + query,
                new byte[0], null, Referer, "kg_mid=" + device, true, null, null);
            object j = Json.Parse(res.Text);
            if (Json.Long(j, "status", 0) != 1)
                { Log("kugou session exchange refused: error " + Json.Long(j, "error_code", 0)); return false; }

            Dictionary<string, string> jar = new Dictionary<string, string>();
            Http.Collect(jar, res.SetCookies);
            object d = Json.Get(j, "data");
            // Token and user id are taken first from the KuGoo cookie, then from the JSON data.
            // The user id finally falls back to the one from the QR answer.
            string tk = CookiePart(jar, "t"), uid = CookiePart(jar, "KugooID");
            if (tk.Length == 0) tk = Json.Str(d, "token") ?? "";
            if (uid.Length == 0) uid = Json.Str(d, "userid") ?? id;
            if (tk.Length == 0) { Log("kugou session exchange: no token"); return false; }

            string nick = Json.Str(d, "nickname");
            Expired = false;
            // All four session fields change together under the lock. They are then written to the
            // session file.
            lock (gate) { userId = uid; token = tk; this.nick = String.IsNullOrEmpty(nick) ? name : nick; cookies = Http.CookieHeader(jar); }
            Save();
            return true;
        }

        static string CookiePart(Dictionary<string, string> jar, string name)
        {
            string kugoo;
            // Reads fields from the KuGoo cookie, whose value is name=value pairs joined by "&".
            // For example, "KugooID=123&t=abc" gives "abc" for "t".
            if (!jar.TryGetValue("KuGoo", out kugoo)) return "";
            foreach (string p in kugoo.Split('&'))
                if (p.StartsWith(name + "="))
                    try { return Uri.UnescapeDataString(p.Substring(name.Length + 1)); } catch { return ""; }
            return "";
        }

        // The token goes in as AES-CBC under a throwaway key, that key goes in with
        // RSA under the login service's own, and both travel as lower-case hex.
        public static string[] EncryptToken(string token, string key, long nowMs)
        {
            string md5 = Http.Md5(key);
            byte[] aes;
            using (Aes a = Aes.Create())
            {
                a.Mode = CipherMode.CBC; a.Padding = PaddingMode.PKCS7;
                // The key is the ASCII text of the nonce's MD5 hex (32 bytes, AES-256). The IV is
                // the last 16 characters of that hex.
                a.Key = Encoding.ASCII.GetBytes(md5); a.IV = Encoding.ASCII.GetBytes(md5.Substring(16));
                byte[] data = Encoding.UTF8.GetBytes("{\"token\":\"" + token + "\"}");
                using (ICryptoTransform e = a.CreateEncryptor()) aes = e.TransformFinalBlock(data, 0, data.Length);
            }

            // Textbook RSA with no padding.
            byte[] clear = Encoding.ASCII.GetBytes("{\"clienttime_ms\":" + nowMs + ",\"key\":\"" + key + "\"}");
            // The 129th byte stays zero, so BigInteger, being little-endian and two's complement,
            // always reads the value as positive.
            byte[] num = new byte[129];
            // The text is copied in reverse, so its first byte is most significant. The number is
            // the payload followed by zero bytes up to 128, and anything past 128 bytes is
            // dropped.
            for (int i = 0; i < clear.Length && i < 128; i++) num[127 - i] = clear[i];
            BigInteger n = BigInteger.Parse("0" + LoginModulus, NumberStyles.HexNumber);
            string hex = BigInteger.ModPow(new BigInteger(num), 65537, n).ToString("x").TrimStart('0');
            // Pads the hex to a multiple of four characters. For example, a 253-character result
            // becomes 256 characters.
            hex = hex.PadLeft((hex.Length + 3) / 4 * 4, '0');
            return new[] { hex, Hex(aes) };
        }

        static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder();
            // Two lower-case hex digits for each byte.
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        // --- lists ---

        const string Mobile = "https://m.kugou.com/";

        public List<Track> NewSongs()
        {
            // The mobile home page's data array is parsed like any other track list.
            return Songs(Json.Arr(Json.Parse(Http.Get("https://m.kugou.com/?json=true", Mobile)), "data"));
        }

        public List<Playlist> RecommendPlaylists()
        {
            List<Playlist> ok = new List<Playlist>();
            List<object> info = Json.Path(Json.Parse(Http.Get("https://m.kugou.com/plist/index&json=true", Mobile)), "plist.list.info") as List<object>;
            if (info != null) foreach (object x in info)
            {
                long id = Json.Long(x, "specialid", 0);
                // Entries without a positive specialid are dropped.
                if (id > 0) ok.Add(new Playlist { Id = id, Source = "kg", Name = Strip(Json.Str(x, "specialname")),
                    Count = (int)Json.Long(x, "songcount", 0), CoverUrl = (Json.Str(x, "imgurl") ?? "").Replace("{size}", "240"),
                    Note = Strip(Json.Str(x, "username")) });
            }
            return ok;
        }

        public List<Playlist> Toplists()
        {
            List<Playlist> ok = new List<Playlist>();
            List<object> info = Json.Path(Json.Parse(Http.Get("https://m.kugou.com/rank/list&json=true", Mobile)), "rank.list") as List<object>;
            if (info != null) foreach (object x in info)
            {
                long id = Json.Long(x, "rankid", 0);
                if (id > 0) ok.Add(new Playlist { Id = id, Source = "kg", Kind = "top", Name = Strip(Json.Str(x, "rankname")),
                    CoverUrl = (Json.Str(x, "imgurl") ?? "").Replace("{size}", "240"), Note = Strip(Json.Str(x, "intro") ?? "") });
            }
            // An empty or failed chart list still returns this single fixed chart, so the chart
            // view is never empty.
            if (ok.Count == 0) ok.Add(new Playlist { Id = 8888, Source = "kg", Kind = "top", Name = "酷狗TOP500" });
            return ok;
        }

        /// <summary>
        /// Base headers for the gateway. Each request copies them and adds its router, mid, dfid
        /// and clienttime.
        /// </summary>
        static readonly Dictionary<string, string> GatewayHeaders = new Dictionary<string, string>()
        {
            { "kg-rc", "1" }, { "kg-rec", "1" }, { "kg-thash", "5d816a0" }, { "kg-rf", "B9EDA08A64250DEFFBCADDEE00F8F25F" },
        };

        /// <summary>
        /// Play URLs whose path ends in one of these extensions are rejected by Read.
        /// </summary>
        static readonly string[] NotMp3 = { ".flac", ".ape", ".wav", ".m4a", ".aac", ".mp4", ".ogg", ".opus", ".kgm", ".kgma", ".vpr", ".mflac" };

        // --- personal lists ---

        object CloudList(string path, Dictionary<string, object> body)
        {
            string uid, tk;
            lock (gate) { uid = userId; tk = token; }
            string now = NowMs().ToString();
            SortedDictionary<string, string> p = new SortedDictionary<string, string>(StringComparer.Ordinal);
            p["appid"] = "1014"; p["clientver"] = "20000"; p["srcappid"] = "2919";
            // Here uuid is the timestamp and not the device id, unlike in Signed and AppUrl.
            p["clienttime"] = now; p["uuid"] = now; p["mid"] = device; p["dfid"] = "-";
            p["userid"] = uid; p["token"] = tk; p["plat"] = "1";
            string json = Json.Write(body);
            // The JSON body is part of the signature, so its text must be written once and sent
            // exactly as signed.
            p["signature"] = Sign(p, json, WebKey);

            Dictionary<string, string> headers = new Dictionary<string, string>(GatewayHeaders);
            headers["x-router"] = "cloudlist.service.kugou.com"; headers["mid"] = device;
            headers["dfid"] = "-"; headers["clienttime"] = now;
            HttpResult r = Http.Send("https://gateway.kugou.com" + path + "?" + Http.Form(p),
                Encoding.UTF8.GetBytes(json), "application/json", null, Cookie(), true, "Mozilla/5.0", headers);
            object j = Json.Parse(r.Text);
            long e = Json.Long(j, "error_code", 0);
            // Any status other than 1 throws. Error 20017 also marks the session expired, and the
            // messages ask for a new scan (20017) or say extra verification is needed (30020).
            if (Json.Long(j, "status", 0) != 1)
            {
                Log("kugou cloud list " + path + ": status " + Json.Long(j, "status", 0) + ", error " + e);
                if (e == 20017) Expired = true;
                throw new Exception(e == 20017 ? "酷狗登录过期了，请重新扫码" : e == 30020 ? "酷狗要求额外的安全验证，稍后再试" : "酷狗没有返回歌单（错误 " + e + "）");
            }
            return Json.Get(j, "data");
        }

        // One track, from whichever list shape it came in.
        static Track ParseAny(object s)
        {
            string hash = "";
            // Different list endpoints name the hash differently. The first 32-character value
            // wins and is lower-cased.
            foreach (string k in new[] { "hash", "Hash", "filehash", "FileHash", "audio_hash" })
            {
                string h = Json.Str(s, k);
                if (!String.IsNullOrEmpty(h) && h.Length == 32) { hash = h.ToLowerInvariant(); break; }
            }
            if (hash.Length == 0)
            {
                // The nested audio_info object is the last place tried, with hash_128 ahead of
                // hash.
                string h = Json.Str(Json.Get(s, "audio_info"), "hash_128") ?? Json.Str(Json.Get(s, "audio_info"), "hash");
                if (h != null && h.Length == 32) hash = h.ToLowerInvariant();
            }
            // Entries with no usable hash give null, and Songs drops them.
            if (hash.Length == 0) return null;

            string fn = Strip(Json.Str(s, "filename") ?? Json.Str(s, "FileName") ?? Json.Str(s, "name") ?? "");
            string audio = Strip(Json.Str(s, "songname") ?? Json.Str(s, "audio_name") ?? "");
            int dash = fn.IndexOf(" - ", StringComparison.Ordinal);
            // With no title field, the part after " - " in the file name is used. For example,
            // "Artist - Title" gives "Title", and "Artist" becomes the artist fallback below.
            if (audio.Length == 0) audio = dash > 0 ? fn.Substring(dash + 3) : fn;

            List<string> names = new List<string>();
            // Uses the first of singerinfo or authors that yields any name, and joins the names
            // with " / ".
            foreach (string k in new[] { "singerinfo", "authors" })
            {
                List<object> a = Json.Arr(s, k);
                if (a != null) { foreach (object x in a) { string n = Json.Str(x, "name") ?? Json.Str(x, "author_name"); if (!String.IsNullOrEmpty(n)) names.Add(Strip(n)); }
                    if (names.Count > 0) break; }
            }
            string artist = names.Count > 0 ? String.Join(" / ", names.ToArray()) :
                Strip(Json.Str(s, "singername") ?? (dash > 0 ? fn.Substring(0, dash) : "")).Replace("、", " / ");

            // timelen and timeLen are read as ms. Only the duration fallback is in seconds.
            long total = Json.Long(s, "timelen", 0);
            if (total <= 0) total = Json.Long(s, "timeLen", 0);
            if (total <= 0) total = Json.Long(s, "duration", 0) * 1000;

            object trans = Json.Get(s, "trans_param");
            object offs = Json.Get(trans, "hash_offset");
            string cover = Json.Str(s, "imgurl") ?? Json.Str(s, "album_sizable_cover") ?? Json.Str(trans, "union_cover") ?? "";
            string album = Json.Str(s, "album_id") ?? Json.Str(s, "albumId") ?? Json.Str(Json.Get(s, "album_info"), "album_id") ?? "";
            string audioId = Json.Str(s, "album_audio_id") ?? Json.Str(s, "mixsongid") ?? Json.Str(Json.Get(s, "base"), "album_audio_id") ?? "";
            long privilege = Json.Long(s, "privilege", 0);
            return new Track
            {
                Source = "kg", Key = hash, Key2 = album == "0" ? "" : album, Key3 = audioId == "0" ? "" : audioId,
                Id = Json.Long(s, "album_audio_id", 0), Name = audio, Artists = artist,
                Album = Strip(Json.Str(s, "album_name") ?? Json.Str(s, "remark") ?? ""), CoverUrl = cover.Replace("{size}", "240").Replace("http://", "https://"),
                DurationMs = total, Fee = privilege == 10 ? 1 : 0,
                ClipStartMs = Json.Long(offs, "start_ms", 0), ClipEndMs = Json.Long(offs, "end_ms", 0),
            };
        }

        static List<Track> Songs(List<object> info)
        {
            List<Track> ok = new List<Track>();
            // Keeps list order and skips entries that ParseAny rejects. A null list gives an empty
            // result.
            if (info != null) foreach (object s in info) { Track t = ParseAny(s); if (t != null) ok.Add(t); }
            return ok;
        }

        public List<Playlist> UserPlaylists()
        {
            List<Playlist> ok = new List<Playlist>();
            long uid;
            string tk;
            // A user id that is missing or not a number parses to 0, which means there is no
            // request and an empty result.
            lock (gate) { long.TryParse(userId, out uid); tk = token; }
            if (uid == 0) return ok;
            // At most 20 pages of 50 are fetched. CloudList errors are not caught and reach the
            // caller.
            for (int page = 1; page <= 20; page++)
            {
                object d = CloudList("/v7/get_all_list", new Dictionary<string, object>
                {
                    { "userid", uid }, { "token", tk }, { "total_ver", 0 }, { "type", 2 },
                    { "page", page }, { "pagesize", 50 },
                });
                List<object> arr = Json.Arr(d, "info");
                if (arr == null || arr.Count == 0) break;
                foreach (object x in arr)
                {
                    if (Json.Long(x, "is_del", 0) == 1) continue;
                    long id = Json.Long(x, "listid", 0);
                    // Playlists are de-duplicated by id across pages, and deleted ones are
                    // skipped.
                    if (id > 0 && !ok.Exists(delegate (Playlist p) { return p.Id == id; }))
                    {
                        // The list flagged is_def 2 is moved to the front. Lists of type 0 are
                        // marked as the user's own.
                        bool first = Json.Long(x, "is_def", 0) == 2;
                        Playlist p = new Playlist { Id = id, Source = "kg", Kind = "mine", Name = Strip(Json.Str(x, "name")),
                            Count = (int)Json.Long(x, "count", 0), CoverUrl = (Json.Str(x, "pic") ?? "").Replace("{size}", "240"), Mine = Json.Long(x, "type", 0) == 0 };
                        if (first) ok.Insert(0, p); else ok.Add(p);
                    }
                }
                long total = Json.Long(d, "list_count", 0) + Json.Long(d, "collect_count", 0);
                // Stops on a short page, or once the count reaches the created plus collected
                // totals the service reports.
                if (arr.Count < 50 || (total > 0 && ok.Count >= total)) break;
            }
            return ok;
        }

        public List<Track> PlaylistTracks(Playlist p)
        {
            List<Track> ok = new List<Track>();
            // The source depends on Kind: the chart endpoint for "top", the cloud list for "mine",
            // and the public playlist endpoint otherwise.
            for (int page = 1; page <= 20; page++)
            {
                List<object> arr;
                if (p.Kind == "top") arr = Json.Path(Json.Parse(Http.Get("https://m.kugou.com/rank/info/?rankid=" + p.Id + "&page=" + page + "&json=true", Mobile)), "songs.list") as List<object>;
                else if (p.Kind == "mine")
                {
                    long uid;
                    string tk;
                    // Unlike UserPlaylists, a user id of 0 here still sends the request.
                    lock (gate) { long.TryParse(userId, out uid); tk = token; }
                    arr = Json.Arr(CloudList("/v4/get_list_all_file", new Dictionary<string, object>
                    {
                        { "userid", uid }, { "token", tk }, { "listid", p.Id }, { "area_code", 1 },
                        { "show_relate_goods", 0 }, { "allplatform", 1 }, { "show_cover", 1 },
                        { "type", 0 }, { "page", page }, { "pagesize", 50 },
                    }), "info");
                }
                else arr = Json.Path(Json.Parse(Http.Get("https://mobiles.kugou.com/api/v3/special/song?specialid=" + p.Id +
                    "&page=" + page + "&pagesize=100&plat=0&version=9108", Mobile)), "data.info") as List<object>;
                List<Track> songs = Songs(arr);
                int before = ok.Count;
                foreach (Track t in songs)
                    if (!ok.Exists(delegate (Track x) { return x.Key == t.Key; })) ok.Add(t);
                // Stops when a page is empty or adds no new tracks. Charts are cut off after 5
                // pages.
                if (arr == null || arr.Count == 0 || ok.Count == before || (p.Kind == "top" && page >= 5)) break;
                // A page smaller than that source's page size (50, 20 or 100) is taken as the last
                // one.
                if (arr.Count < (p.Kind == "mine" ? 50 : p.Kind == "top" ? 20 : 100)) break;
            }
            return ok;
        }
    }
}
