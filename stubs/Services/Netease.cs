// A stand-in for NetEase's web API on music.163.com and its cover and audio hosts: the calls
// NeteaseClient makes, answered from the catalogue. The login is the MUSIC_U cookie, a token of the
// login stand-in; a call that needs one answers 301 without it. Accounts are never VIP, so the VIP song
// gives its trial segment with freeTrialInfo.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

static class Netease
{
    const string Cover = "http://p1.music.126.net/cover/";
    const string Audio = "http://m701.music.126.net/audio/";

    [ModuleInitializer]
    internal static void Register()
    {
        Server.Hosts["music.163.com"] = Api;
        Server.Files("p1.music.126.net");
        Server.Files("m701.music.126.net");
    }

    static int Int(string s, int def) { int v; return int.TryParse(s, out v) && v > 0 ? v : def; }

    static Song ById(string id) { return Catalogue.On("ne").FirstOrDefault(s => s.NeteaseId.ToString() == id); }

    static User Signed(Req r)
    {
        User a = Logins.ByToken(r.Cookie("MUSIC_U"));
        return a != null && a.Service == "ne" ? a : null;
    }

    static Reply Refused() { return Reply.Json(new { code = 301, msg = "需要登录" }); }

    // One song as the newer answers carry it (ar, al, dt).
    static object Item(Song s)
    {
        return new
        {
            id = s.NeteaseId, name = s.Title, ar = s.Artists.Select(n => new { name = n }), dt = s.DurationMs,
            al = new { name = s.Album, picUrl = Cover + s.Cover }, fee = s.Vip ? 1 : 0,
        };
    }

    // The liked list of a user: its id follows the user's, and it holds the chart's first two songs.
    static long Liked(User a) { return 5000000000L + a.Id; }

    static SongList List(string id, User a)
    {
        if (a != null && id == Liked(a).ToString())
            return new SongList { Id = Liked(a), Name = a.Nickname + "喜欢的音乐", Cover = Catalogue.Chart.Cover, Songs = Catalogue.Chart.On("ne").Take(2).ToList() };
        return Catalogue.Playlists.Concat(new[] { Catalogue.Chart }).FirstOrDefault(p => p.Id.ToString() == id);
    }

    static Reply Api(Req r)
    {
        // The client sends its fields as a form body.
        foreach (string p in r.Body.Split('&'))
        {
            int eq = p.IndexOf('=');
            if (eq > 0) r.Query[Uri.UnescapeDataString(p.Substring(0, eq).Replace('+', ' '))] = Uri.UnescapeDataString(p.Substring(eq + 1).Replace('+', ' '));
        }
        User a = Signed(r);
        switch (r.Path)
        {
            case "/api/cloudsearch/pc":
                List<Song> found = Catalogue.Search(r.Q("s"), "ne");
                return Reply.Json(new { code = 200, result = new { songs = found.Skip(Int(r.Q("offset"), 0)).Take(Int(r.Q("limit"), 30)).Select(Item), songCount = found.Count } });
            case "/api/toplist":
                return Reply.Json(new { code = 200, list = new[] { Catalogue.Chart }.Select(c => new { id = c.Id, name = c.Name,
                    coverImgUrl = Cover + c.Cover, trackCount = c.On("ne").Count, updateFrequency = "每天更新" }) });
            case "/api/personalized/playlist":
                return Reply.Json(new { code = 200, result = Catalogue.Playlists.Take(Int(r.Q("limit"), 30)).Select(p => new { id = p.Id, name = p.Name,
                    picUrl = Cover + p.Cover, trackCount = p.On("ne").Count, copywriter = "来自 " + p.Creator }) });
            case "/api/personalized/newsong":
                // The older song shape: artists, album, duration.
                return Reply.Json(new { code = 200, result = Catalogue.NewSongs.On("ne").Take(Int(r.Q("limit"), 10)).Select(s => new { id = s.NeteaseId, name = s.Title,
                    song = new { id = s.NeteaseId, name = s.Title, artists = s.Artists.Select(n => new { name = n }), duration = s.DurationMs,
                        album = new { name = s.Album, picUrl = Cover + s.Cover }, fee = s.Vip ? 1 : 0 } }) });
            case "/api/v3/discovery/recommend/songs":
                if (a == null) return Refused();
                return Reply.Json(new { code = 200, data = new { dailySongs = Catalogue.Daily.On("ne").Select(Item) } });
            case "/api/user/playlist":
            {
                if (a == null) return Refused();
                if (r.Q("uid") != a.Id.ToString()) return Reply.Json(new { code = 200, playlist = new object[0] });
                // The liked list first, then the first playlist as the user's own, the second one collected.
                var lists = new[] { List(Liked(a).ToString(), a) }.Concat(Catalogue.Playlists.Take(2)).Select((p, i) => new
                {
                    id = p.Id, name = p.Name, coverImgUrl = Cover + p.Cover, trackCount = p.On("ne").Count,
                    specialType = i == 0 ? 5 : 0, subscribed = i == 2, creator = new { userId = i < 2 ? a.Id : 1, nickname = i < 2 ? a.Nickname : p.Creator },
                });
                return Reply.Json(new { code = 200, more = false, playlist = lists });
            }
            case "/api/v6/playlist/detail":
            {
                // A liked list is private: it needs a login, and only its owner finds it.
                long id;
                if (a == null && long.TryParse(r.Q("id"), out id) && id > 5000000000L) return Refused();
                SongList l = List(r.Q("id"), a);
                if (l == null) return Reply.Json(new { code = 404, msg = "歌单不存在" });
                List<Song> songs = l.On("ne");
                return Reply.Json(new { code = 200, playlist = new { id = l.Id, name = l.Name, trackCount = songs.Count,
                    tracks = songs.Take(Int(r.Q("n"), 1000)).Select(Item), trackIds = songs.Select(s => new { id = s.NeteaseId }) } });
            }
            case "/api/song/lyric":
            {
                Song s = ById(r.Q("id"));
                if (s == null) return Reply.Json(new { code = 200, uncollected = true });
                // This stub sends lrc, and tlyric when present, whatever the lv and tv fields say;
                // NetEase returns them only when those flags ask for them.
                Dictionary<string, object> d = new Dictionary<string, object> { ["code"] = 200, ["lrc"] = new { version = 1, lyric = s.Lrc } };
                if (s.TLrc != null) d["tlyric"] = new { version = 1, lyric = s.TLrc };
                if (s.Words != null && r.Q("yv").Length > 0) d["yrc"] = new { version = 1, lyric = s.Yrc() };
                return Reply.Json(d);
            }
            case "/api/song/enhance/player/url":
            {
                int br = Math.Min(Int(r.Q("br"), 320000), 320000);
                var data = r.Q("ids").Trim('[', ']').Split(',').Select(id => id.Trim()).Select(id =>
                {
                    Song s = ById(id);
                    if (s == null) return (object)new { id = Int(id, 0), url = (string)null, br = 0, code = 404, type = (string)null };
                    return new
                    {
                        id = s.NeteaseId, url = Audio + s.Mp3, br, code = 200, type = "mp3", fee = s.Vip ? 1 : 0,
                        freeTrialInfo = s.Vip ? new { start = s.TrialStartMs / 1000, end = s.TrialEndMs / 1000 } : null,
                    };
                });
                return Reply.Json(new { code = 200, data });
            }
            case "/api/login/qrcode/unikey":
                return Reply.Json(new { code = 200, unikey = Logins.New("ne").Key });
            case "/api/login/qrcode/client/login":
            {
                Pending k = Logins.Find(r.Q("key"));
                if (k == null || k.Service != "ne" || k.Expired) return Reply.Json(new { code = 800, message = "二维码不存在或已过期" });
                if (k.State == Pending.Waiting) return Reply.Json(new { code = 801, message = "等待扫码" });
                if (k.State == Pending.Scanned) return Reply.Json(new { code = 802, message = "授权中" });
                Reply ok = Reply.Json(new { code = 803, message = "授权登陆成功" });
                ok.SetCookies.Add("MUSIC_U=" + k.User.Token + "; Path=/; Domain=.music.163.com; HttpOnly");
                ok.SetCookies.Add("__csrf=" + Logins.NewToken() + "; Path=/; Domain=.music.163.com");
                return ok;
            }
            case "/api/nuser/account/get":
                // A cookie the service does not know gets no account, as the real one answers.
                if (a == null) return Reply.Json(new { code = 200, account = (object)null, profile = (object)null });
                return Reply.Json(new { code = 200, account = new { id = a.Id, vipType = 0 }, profile = new { userId = a.Id, nickname = a.Nickname, vipType = 0 } });
        }
        return Reply.NotFound(r.Path);
    }
}
