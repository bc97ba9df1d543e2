// A stand-in for QQ Music's web hosts (musicu.fcg, c.y.qq.com, the audio and cover hosts) and for the
// QQ login it uses (ptlogin's QR code, check_sig, the connect authorisation): the calls QqClient makes,
// answered from the catalogue. No hashes or signatures are checked. The login's steps hand on the
// phone-confirmed account's token; a music key this server never gave is refused as an expired login
// (code 1000). Accounts are never VIP, so the VIP song gives its trial file only, and nothing plays
// without a login.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;

static class Qq
{
    const string Cover = "https://y.gtimg.cn/music/photo_new/T002R300x300M000";
    const string Stream = "http://ws.stream.qqmusic.qq.com/";
    static readonly Dictionary<string, User> codes = new Dictionary<string, User>();

    [ModuleInitializer]
    internal static void Register()
    {
        Server.Hosts["u.y.qq.com"] = Musicu;
        Server.Hosts["c.y.qq.com"] = C;
        Server.Hosts["ssl.ptlogin2.qq.com"] = Ptlogin;
        Server.Hosts["ssl.ptlogin2.graph.qq.com"] = CheckSig;
        Server.Hosts["graph.qq.com"] = Authorize;
        Server.Hosts["ws.stream.qqmusic.qq.com"] = Audio;
        // Covers by the catalogue's picture name, which stands as the album mid.
        Server.Hosts["y.gtimg.cn"] = r => File(Path.GetFileNameWithoutExtension(r.Path).Replace("T002R300x300M000", "") + ".png", "image/png");
    }

    static Reply File(string name, string type)
    {
        string path = Catalogue.File(name);
        return path == null ? Reply.NotFound(name) : new Reply { Type = type, Body = System.IO.File.ReadAllBytes(path) };
    }

    static string Pic(string cover) { return Cover + Path.GetFileNameWithoutExtension(cover) + ".jpg"; }

    static Song ByMid(string mid) { return Catalogue.On("qq").FirstOrDefault(s => s.QqMid == mid); }

    // One song in the API's shape.
    static object Item(Song s)
    {
        return new
        {
            id = s.QqId, mid = s.QqMid, name = s.Title, title = s.Title, interval = (s.DurationMs + 500) / 1000,
            singer = s.Artists.Select(a => new { mid = "", name = a }),
            album = new { mid = Path.GetFileNameWithoutExtension(s.Cover), name = s.Album },
            file = new { media_mid = s.QqMid, try_begin = s.Vip ? s.TrialStartMs : 0, try_end = s.Vip ? s.TrialEndMs : 0 },
            pay = new { pay_play = s.Vip ? 1 : 0 },
        };
    }

    // The signed-in user of the request's cookies; stale when they carry a key this server never gave.
    static User Signed(Req r, out bool stale)
    {
        User a = Logins.ByToken(r.Cookie("qm_keyst"));
        if (a != null && (a.Service != "qq" || a.Id.ToString() != r.Cookie("uin"))) a = null;
        stale = a == null && r.Cookie("qm_keyst").Length > 0;
        return a;
    }

    static Reply Musicu(Req r)
    {
        JsonNode req = JsonNode.Parse(r.Body.Length > 0 ? r.Body : "{}")?["req"];
        JsonNode p = req?["param"];
        bool stale;
        User a = Signed(r, out stale);
        object data;
        switch ((string)req?["module"] + "." + (string)req?["method"])
        {
            case "music.search.SearchCgiService.DoSearchForQQMusicDesktop":
                data = new { body = new { song = new { list = Catalogue.Search((string)p?["query"], "qq").Take((int?)p?["num_per_page"] ?? 20).Select(Item) } } };
                break;
            case "newsong.NewSongServer.get_new_song_info":
                data = new { type = 5, songlist = Catalogue.NewSongs.On("qq").Select(Item) };
                break;
            case "musicToplist.ToplistInfoServer.GetAll":
                data = new { group = new[] { new { groupId = 0, groupName = "巅峰榜", toplist = new[] { new {
                    topId = Catalogue.Chart.Id, title = Catalogue.Chart.Name, frontPicUrl = Pic(Catalogue.Chart.Cover), intro = "" } } } } };
                break;
            case "musicToplist.ToplistInfoServer.GetDetail":
                if ((long?)p?["topId"] != Catalogue.Chart.Id) return Reply.Json(new { code = 0, req = new { code = 2000 } });
                data = new { songInfoList = Catalogue.Chart.On("qq").Skip((int?)p?["offset"] ?? 0).Take((int?)p?["num"] ?? 100).Select(Item) };
                break;
            case "playlist.HotRecommendServer.get_hot_recommend":
                data = new { v_hot = Catalogue.Playlists.Select(l => new { content_id = l.Id, title = l.Name, cover = Pic(l.Cover), username = l.Creator }) };
                break;
            case "vkey.GetVkeyServer.CgiGetVkey":
                if (stale) return Reply.Json(new { code = 0, req = new { code = 1000 } });
                data = Vkey(p, a);
                break;
            case "QQConnectLogin.LoginServer.QQLogin":
            {
                User u;
                string code = (string)p?["code"] ?? "";
                lock (codes) if (codes.TryGetValue(code, out u)) codes.Remove(code);
                if (u == null) return Reply.Json(new { code = 0, req = new { code = 1000 } });
                Reply ok = Reply.Json(new { code = 0, req = new { code = 0, data = new { musicid = u.Id, musickey = u.Token, nick = u.Nickname } } });
                ok.SetCookies.Add("qm_keyst=" + u.Token + "; path=/; domain=.qq.com");
                return ok;
            }
            default:
                return Reply.Json(new { code = 0, req = new { code = 500001 } });
        }
        return Reply.Json(new { code = 0, req = new { code = 0, data } });
    }

    // Each songmid with its file name: M500 is the full MP3, RS02 the VIP song's trial. Without a
    // login every purl is empty; the full file of a VIP song never comes (accounts are never VIP).
    static object Vkey(JsonNode p, User a)
    {
        List<object> info = new List<object>();
        JsonArray mids = p?["songmid"] as JsonArray, names = p?["filename"] as JsonArray;
        for (int i = 0; mids != null && i < mids.Count; i++)
        {
            Song s = ByMid((string)mids[i]);
            string name = names != null && i < names.Count ? (string)names[i] : "M500" + mids[i] + mids[i] + ".mp3";
            bool full = name.StartsWith("M500"), trial = name.StartsWith("RS02");
            bool ok = a != null && s != null && name.EndsWith(".mp3") && (full && !s.Vip || trial && s.Vip);
            info.Add(new { songmid = (string)mids[i], filename = name, purl = ok ? name + "?guid=" + (string)p["guid"] + "&vkey=" + a.Token + "&uin=" + a.Id + "&fromtag=66" : "" });
        }
        return new { sip = new[] { Stream }, midurlinfo = info };
    }

    // The audio file a vkey was given for.
    static Reply Audio(Req r)
    {
        string name = r.Path.Substring(r.Path.LastIndexOf('/') + 1);
        Song s = Catalogue.On("qq").FirstOrDefault(x => name.Contains(x.QqMid));
        if (s == null || Logins.ByToken(r.Q("vkey")) == null || (name.StartsWith("RS02") != s.Vip)) return Reply.NotFound(name);
        return File(s.Mp3, "audio/mpeg");
    }

    static Reply C(Req r)
    {
        bool stale;
        User a = Signed(r, out stale);
        switch (r.Path)
        {
            case "/lyric/fcgi-bin/fcg_query_lyric_new.fcg":
            {
                Song s = ByMid(r.Q("songmid"));
                if (s == null) return Reply.Json(new { retcode = -1901, code = -1901, lyric = "", trans = "" });
                return Reply.Json(new { retcode = 0, code = 0, lyric = Base64(s.Lrc), trans = Base64(s.TLrc) });
            }
            case "/qzone/fcg-bin/fcg_ucc_getcdinfo_byids_cp.fcg":
            {
                long id;
                SongList l = long.TryParse(r.Q("disstid"), out id) ? Catalogue.Playlists.FirstOrDefault(x => x.Id == id) : null;
                if (l == null) return Reply.Json(new { code = 4000, cdlist = new object[0] });
                return Reply.Json(new { code = 0, cdlist = new[] { new { disstid = l.Id.ToString(), dissname = l.Name, logo = Pic(l.Cover),
                    songnum = l.On("qq").Count, songlist = l.On("qq").Select(Item) } } });
            }
            case "/rsc/fcgi-bin/fcg_user_created_diss":
                if (a == null || r.Q("hostuin") != a.Id.ToString()) return Reply.Json(new { code = 1000, msg = "need login" });
                // The first list is the user's liked songs (directory 201), the rest their own.
                return Reply.Json(new { code = 0, data = new { hostuin = a.Id, totoal = Catalogue.Playlists.Count, disslist = Catalogue.Playlists.Select((l, i) => new {
                    tid = l.Id, dirid = i == 0 ? 201 : i + 1, diss_name = l.Name, diss_cover = Pic(l.Cover), song_cnt = l.On("qq").Count }) } });
        }
        return Reply.NotFound(r.Path);
    }

    static string Base64(string text) { return text == null ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }

    static Reply Script(string code, string url, string msg, string nick)
    {
        return new Reply { Type = "application/javascript; charset=utf-8",
            Body = Encoding.UTF8.GetBytes("ptuiCB('" + code + "','0','" + url + "','0','" + msg + "', '" + nick + "')") };
    }

    // ptqrshow: a pending login as a QR code, its key in the qrsig cookie. ptqrlogin: that key's state.
    static Reply Ptlogin(Req r)
    {
        if (r.Path == "/ptqrshow")
        {
            Pending k = Logins.New("qq");
            Reply png = new Reply { Type = "image/png", Body = Logins.Qr("https://txz.qq.com/p?k=" + k.Key + "&f=" + r.Q("appid")) };
            png.SetCookies.Add("qrsig=" + k.Key + "; path=/; domain=ptlogin2.qq.com");
            return png;
        }
        if (r.Path != "/ptqrlogin") return Reply.NotFound(r.Path);
        Pending p = Logins.Find(r.Cookie("qrsig"));
        if (p == null || p.Service != "qq" || p.Expired) return Script("65", "", "二维码已失效。", "");
        if (p.State == Pending.Waiting) return Script("66", "", "二维码未失效。", "");
        if (p.State == Pending.Scanned) return Script("67", "", "二维码认证中。", "");
        Reply ok = Script("0", "https://ssl.ptlogin2.graph.qq.com/check_sig?pttype=1&uin=" + p.User.Id + "&service=ptqrlogin&ptsigx=" + p.User.Token +
            "&s_url=https%3A%2F%2Fgraph.qq.com%2Foauth2.0%2Flogin_jump&ptredirect=100&aid=" + r.Q("aid") + "&daid=" + r.Q("daid") + "&pt_3rd_aid=" + r.Q("pt_3rd_aid"),
            "登录成功！", p.User.Nickname);
        ok.SetCookies.Add("uin=o" + p.User.Id + "; path=/; domain=qq.com");
        return ok;
    }

    // check_sig: the scanned login's p_skey for graph.qq.com, then on to the login jump.
    static Reply CheckSig(Req r)
    {
        User a = Logins.ByToken(r.Q("ptsigx"));
        if (r.Path != "/check_sig" || a == null || a.Service != "qq") return Reply.NotFound("login");
        Reply go = new Reply { Status = 302, Location = r.Q("s_url") };
        go.SetCookies.Add("p_skey=" + a.Token + "; path=/; domain=graph.qq.com");
        go.SetCookies.Add("p_uin=o" + a.Id + "; path=/; domain=graph.qq.com");
        return go;
    }

    // The connect authorisation: p_skey becomes a one-time code on the redirect to QQ Music.
    static Reply Authorize(Req r)
    {
        User a = Logins.ByToken(r.Cookie("p_skey"));
        if (r.Path != "/oauth2.0/authorize" || a == null || a.Service != "qq") return Reply.Json(new { ret = 100030, msg = "need login" }, 403);
        Dictionary<string, string> form = new Dictionary<string, string>();
        foreach (string kv in r.Body.Split('&'))
        {
            int eq = kv.IndexOf('=');
            if (eq > 0) form[Uri.UnescapeDataString(kv.Substring(0, eq))] = Uri.UnescapeDataString(kv.Substring(eq + 1).Replace('+', ' '));
        }
        string code = Logins.NewToken(), back;
        lock (codes) codes[code] = a;
        if (!form.TryGetValue("redirect_uri", out back)) back = "https://y.qq.com/";
        return new Reply { Status = 302, Location = back + (back.Contains('?') ? "&" : "?") + "code=" + code + "&state=" + (form.TryGetValue("state", out string st) ? st : "") };
    }
}
