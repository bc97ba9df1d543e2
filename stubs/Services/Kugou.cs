// A stand-in for KuGou's web, mobile, lyrics, login and gateway hosts: the calls KugouClient makes,
// answered from the catalogue. Signatures are not checked. A token the login stand-in never gave is
// refused as an expired login (20017); accounts are never VIP, so the VIP song gives its trial segment.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;

static class Kugou
{
    const string Cover = "http://imge.kugou.com/stdmusic/{size}/";

    [ModuleInitializer]
    internal static void Register()
    {
        // This stub reads only keyword and pagesize, so every request gets the first pagesize
        // catalogue hits, unlike KuGou's search, which also takes a page number and returns later
        // hits for later pages.
        Server.Hosts["msearchretry.kugou.com"] = r => Reply.Json(new { status = 1, errcode = 0, data = new { info = Catalogue.Search(r.Q("keyword"), "kg").Take(Int(r.Q("pagesize"), 20)).Select(Item) } });
        Server.Hosts["lyrics.kugou.com"] = Lyrics;
        Server.Hosts["m.kugou.com"] = Mobile;
        Server.Hosts["mobiles.kugou.com"] = r => Reply.Json(new { status = 1, data = new { info = Page(List(r.Q("specialid")), r, 100) } });
        Server.Hosts["wwwapi.kugou.com"] = r => SongInfo(r, true);
        Server.Hosts["gateway.kugou.com"] = Gateway;
        Server.Hosts["login-user.kugou.com"] = Qr;
        Server.Hosts["loginservice.kugou.com"] = Exchange;
        Server.Files("imge.kugou.com");
        Server.Files("webfs.kugou.com");
    }

    static int Int(string s, int def) { int v; return int.TryParse(s, out v) && v > 0 ? v : def; }

    static Song ByHash(string hash) { return Catalogue.On("kg").FirstOrDefault(s => s.KugouHash.Equals(hash ?? "", StringComparison.OrdinalIgnoreCase)); }

    static List<Song> List(string id)
    {
        SongList l = Catalogue.Playlists.FirstOrDefault(p => p.Id.ToString() == id);
        return l == null ? new List<Song>() : l.On("kg");
    }

    static IEnumerable<object> Page(List<Song> songs, Req r, int size)
    {
        return songs.Skip((Int(r.Q("page"), 1) - 1) * Int(r.Q("pagesize"), size)).Take(Int(r.Q("pagesize"), size)).Select(Item);
    }

    // One song as the search and list answers carry it.
    static object Item(Song s)
    {
        Dictionary<string, object> trans = new Dictionary<string, object> { ["union_cover"] = Cover + s.Cover };
        if (s.Vip) trans["hash_offset"] = new { start_ms = s.TrialStartMs, end_ms = s.TrialEndMs };
        return new Dictionary<string, object>
        {
            ["hash"] = s.KugouHash, ["album_id"] = s.KugouAlbumId, ["album_audio_id"] = s.KugouAlbumAudioId,
            ["songname"] = s.Title, ["singername"] = String.Join("、", s.Artists), ["album_name"] = s.Album,
            ["filename"] = String.Join("、", s.Artists) + " - " + s.Title, ["duration"] = (s.DurationMs + 500) / 1000,
            ["privilege"] = s.Vip ? 10 : 8, ["trans_param"] = trans,
        };
    }

    static string AccessKey(Song s) { return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes("kg" + s.KugouHash))); }

    static Reply Lyrics(Req r)
    {
        if (r.Path == "/search")
        {
            Song s = ByHash(r.Q("hash")) ?? Catalogue.Search(r.Q("keyword"), "kg").FirstOrDefault();
            object[] c = s == null ? new object[0] : new object[] { new { id = s.KugouAlbumAudioId, accesskey = AccessKey(s),
                song = s.Title, singer = String.Join("、", s.Artists), duration = s.DurationMs } };
            return Reply.Json(new { status = 200, info = "OK", candidates = c });
        }
        Song song = Catalogue.On("kg").FirstOrDefault(x => x.KugouAlbumAudioId == r.Q("id"));
        if (r.Path != "/download" || song == null || AccessKey(song) != r.Q("accesskey"))
            return Reply.Json(new { status = 404, info = "no lyrics", content = "" });
        string content = r.Q("fmt") == "krc" ? Krc(song) : Convert.ToBase64String(Encoding.UTF8.GetBytes(song.Lrc));
        return Reply.Json(new { status = 200, info = "OK", fmt = r.Q("fmt"), content });
    }

    // The client's KrcMask, for the XOR over the zlib stream.
    static readonly byte[] Mask = new byte[16];

    // base64 of "krc1", then the zlib stream of the text XORed with the mask; "" without word timing.
    static string Krc(Song s)
    {
        string krc = s.Krc();
        if (krc == null) return "";
        StringBuilder text = new StringBuilder("[ar:" + String.Join("、", s.Artists) + "]\n[ti:" + s.Title + "]\n");
        if (s.TLrc != null)
        {
            List<KeyValuePair<long, string>> tr = Catalogue.LrcLines(s.TLrc);
            JsonArray content = new JsonArray();
            foreach (Line l in s.Words) content.Add(new JsonArray((JsonNode)(tr.FirstOrDefault(t => t.Key == l.Start).Value ?? "")));
            string json = new JsonObject { ["content"] = new JsonArray(new JsonObject { ["language"] = 0, ["type"] = 1, ["lyricContent"] = content }), ["version"] = 1 }.ToJsonString();
            text.Append("[language:").Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(json))).Append("]\n");
        }
        text.Append(krc);
        MemoryStream z = new MemoryStream();
        using (ZLibStream zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(Encoding.UTF8.GetBytes(text.ToString()));
        byte[] body = z.ToArray();
        byte[] all = new byte[body.Length + 4];
        Encoding.ASCII.GetBytes("krc1").CopyTo(all, 0);
        for (int i = 0; i < body.Length; i++) all[i + 4] = (byte)(body[i] ^ Mask[i % Mask.Length]);
        return Convert.ToBase64String(all);
    }

    static Reply Mobile(Req r)
    {
        switch (r.Path)
        {
            case "": return Reply.Json(new { data = Catalogue.NewSongs.On("kg").Select(Item) });
            case "/plist/index": return Reply.Json(new { plist = new { list = new { info = Catalogue.Playlists.Select(p => new {
                specialid = p.Id, specialname = p.Name, songcount = p.On("kg").Count, imgurl = Cover + p.Cover, username = p.Creator }) } } });
            case "/rank/list": return Reply.Json(new { rank = new { list = new[] { new { rankid = Catalogue.Chart.Id,
                rankname = Catalogue.Chart.Name, imgurl = Cover + Catalogue.Chart.Cover, intro = "" } } } });
            case "/rank/info": return Reply.Json(new { songs = new { list = r.Q("rankid") == Catalogue.Chart.Id.ToString()
                ? Page(Catalogue.Chart.On("kg"), r, 20) : new object[0] } });
            case "/app/i/getSongInfo.php": return SongInfo(r, false);
        }
        return Reply.NotFound(r.Path);
    }

    // Play links: the web call wants the signed-in user's token, the mobile one answers anybody.
    static Reply SongInfo(Req r, bool web)
    {
        if (web && Signed(r) == null) return Reply.Json(new { status = 0, err_code = 20017, data = new object[0] });
        Song s = ByHash(r.Q("hash"));
        if (s == null) return Reply.Json(new { status = 0, err_code = 30020, errcode = 30020, data = new object[0] });
        Dictionary<string, object> d = Play(s);
        d["img"] = Cover.Replace("{size}", "400") + s.Cover;
        if (!web) { d["timeLength"] = (long)d["timelength"] / 1000; d.Remove("timelength"); return Reply.Json(d); }
        d["play_url"] = d["url"]; d.Remove("url");
        return Reply.Json(new { status = 1, err_code = 0, data = d });
    }

    static Dictionary<string, object> Play(Song s)
    {
        return new Dictionary<string, object>
        {
            ["status"] = 1, ["hash"] = s.KugouHash, ["extName"] = "mp3", ["is_free_part"] = s.Vip ? 1 : 0,
            ["url"] = "http://webfs.kugou.com/" + s.KugouHash.ToLowerInvariant() + "/" + s.Mp3,
            ["timelength"] = s.Vip ? s.TrialEndMs - s.TrialStartMs : s.DurationMs,
        };
    }

    static User Signed(Req r)
    {
        User a = Logins.ByToken(r.Q("token"));
        return a != null && a.Service == "kg" && a.Id.ToString() == r.Q("userid") ? a : null;
    }

    static Reply Gateway(Req r)
    {
        User a = Signed(r);
        if (a == null) return Reply.Json(new { status = 0, error_code = 20017 });
        if (r.Path == "/v5/url")
        {
            Song s = ByHash(r.Q("hash"));
            if (s == null) return Reply.Json(new { status = 0, error_code = 20028 });
            Dictionary<string, object> d = Play(s);
            d["url"] = new[] { d["url"] }; d["timeLength"] = (long)d["timelength"] / 1000; d.Remove("timelength");
            return Reply.Json(d);
        }
        JsonNode body = JsonNode.Parse(r.Body.Length > 0 ? r.Body : "{}");
        int page = (int?)body["page"] ?? 1;
        if (r.Path == "/v7/get_all_list")
        {
            // The user's own list is the first playlist, the second one is collected.
            var info = Catalogue.Playlists.Select((p, i) => new { listid = p.Id, name = p.Name, count = p.On("kg").Count,
                pic = Cover + p.Cover, type = i == 0 ? 0 : 1, is_def = i == 0 ? 2 : 0, is_del = 0 }).Take(2);
            return Reply.Json(new { status = 1, error_code = 0, data = new { info = page == 1 ? info : info.Take(0), list_count = 1, collect_count = 1 } });
        }
        if (r.Path == "/v4/get_list_all_file")
        {
            List<Song> songs = List(((long?)body["listid"] ?? 0).ToString());
            if (songs.Count == 0) return Reply.Json(new { status = 0, error_code = 30001 });
            int size = (int?)body["pagesize"] ?? 50;
            return Reply.Json(new { status = 1, error_code = 0, data = new { info = songs.Skip((page - 1) * size).Take(size).Select(Item), count = songs.Count } });
        }
        return Reply.NotFound(r.Path);
    }

    static Reply Qr(Req r)
    {
        if (r.Path == "/v2/qrcode")
        {
            Pending p = Logins.New("kg");
            string text = (r.Q("qrcode_txt").Length > 0 ? r.Q("qrcode_txt") : "https://h5.kugou.com/apps/loginQRCode/html/index.html?") + "qrcode=" + p.Key;
            return Reply.Json(new { status = 1, error_code = 0, data = new { qrcode = p.Key, qrcode_img = "data:image/png;base64," + Convert.ToBase64String(Logins.Qr(text)) } });
        }
        Pending k = Logins.Find(r.Q("qrcode"));
        if (r.Path != "/v2/get_userinfo_qrcode" || k == null || k.Service != "kg") return Reply.Json(new { status = 0, error_code = 20001, data = new { } });
        if (k.Expired) return Reply.Json(new { status = 1, error_code = 0, data = new { status = 0 } });
        if (k.State != Pending.Confirmed) return Reply.Json(new { status = 1, error_code = 0, data = new { status = k.State == Pending.Waiting ? 1 : 2 } });
        return Reply.Json(new { status = 1, error_code = 0, data = new { status = 4, userid = k.User.Id, token = k.User.Token, nickname = k.User.Nickname } });
    }

    // The token travels encrypted under the service's own key, which is not had here: the user id of a
    // login the phone confirmed stands for it.
    static Reply Exchange(Req r)
    {
        long id;
        User a = long.TryParse(r.Q("userid"), out id) ? Logins.ById("kg", id) : null;
        if (r.Path != "/v1/login_by_token_get" || a == null) return Reply.Json(new { status = 0, error_code = 20018 });
        Reply ok = Reply.Json(new { status = 1, error_code = 0, data = new { userid = a.Id, token = a.Token, nickname = a.Nickname, is_vip = 0, vip_type = 0 } });
        ok.SetCookies.Add("KuGoo=KugooID=" + a.Id + "&NickName=" + Uri.EscapeDataString(a.Nickname) + "&t=" + a.Token + "&a_id=1014; path=/; domain=.kugou.com");
        return ok;
    }
}
