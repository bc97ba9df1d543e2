// A stand-in for the outside music services' catalogue: the few songs and lists in data/catalogue.json
// that every replacement service answers from.
//
// API (static, loaded once):
//   Catalogue.Songs                  every Song, in file order; Catalogue.Song("s1") by its key
//   Catalogue.On(service)            the songs a service carries: "ne", "qq" or "kg"
//   Catalogue.Playlists              two SongLists; Catalogue.Chart, .NewSongs, .Daily one each
//   list.Songs / list.On(service)    a list's songs, all or those on one service
//   Catalogue.Search(keyword, svc)   songs on svc (null: all) whose title, artists or album hold every word
//   Catalogue.Matches(text, keyword) the same test on any text
//   Catalogue.File(name)             full path of a file in data/ (mp3, png), null when there is none
//   Catalogue.LrcLines(lrc)          an LRC text as (ms, text) pairs
// Song: Key, Title, Artists (list), Album, DurationMs, Vip, TrialStartMs/TrialEndMs (the VIP song's
//   segment; its Mp3 holds that segment only), NeteaseId, QqMid, QqId, KugouHash, KugouAlbumId,
//   KugouAlbumAudioId (0 / null when the song is not on that service), Lrc, TLrc (translation or null),
//   Words (word timing or null: lines of absolute Start and Dur, words of Off from the line start and
//   Dur), Cover, Mp3; Krc() and Yrc() give the word timing as KuGou's and NetEase's line formats.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

public sealed class Word { public long Off, Dur; public string Text; }
public sealed class Line { public long Start, Dur; public List<Word> Words = new List<Word>(); }

public sealed class Song
{
    public string Key, Title, Album, Lrc, TLrc, Cover, Mp3, QqMid, KugouHash, KugouAlbumId, KugouAlbumAudioId;
    public List<string> Artists = new List<string>();
    public long DurationMs, TrialStartMs, TrialEndMs, NeteaseId, QqId;
    public bool Vip;
    public List<Line> Words;

    public bool On(string service)
    {
        return service == "ne" ? NeteaseId > 0 : service == "qq" ? QqMid != null : service == "kg" && KugouHash != null;
    }

    // [start,dur]<off,dur,0>word…, one line per lyric line.
    public string Krc()
    {
        if (Words == null) return null;
        StringBuilder sb = new StringBuilder();
        foreach (Line l in Words)
        {
            sb.Append('[').Append(l.Start).Append(',').Append(l.Dur).Append(']');
            foreach (Word w in l.Words) sb.Append('<').Append(w.Off).Append(',').Append(w.Dur).Append(",0>").Append(w.Text);
            sb.Append('\n');
        }
        return sb.ToString();
    }

    // [start,dur](absolute start,dur,0)word…, one line per lyric line.
    public string Yrc()
    {
        if (Words == null) return null;
        StringBuilder sb = new StringBuilder();
        foreach (Line l in Words)
        {
            sb.Append('[').Append(l.Start).Append(',').Append(l.Dur).Append(']');
            foreach (Word w in l.Words) sb.Append('(').Append(l.Start + w.Off).Append(',').Append(w.Dur).Append(",0)").Append(w.Text);
            sb.Append('\n');
        }
        return sb.ToString();
    }
}

public sealed class SongList
{
    public long Id;
    public string Name, Creator, Cover;
    public List<Song> Songs = new List<Song>();
    public List<Song> On(string service) { return Songs.Where(s => s.On(service)).ToList(); }
}

public static class Catalogue
{
    public static readonly string Dir = Path.Combine(AppContext.BaseDirectory, "data");
    public static readonly List<Song> Songs = new List<Song>();
    public static readonly List<SongList> Playlists = new List<SongList>();
    public static readonly SongList Chart, NewSongs, Daily;

    static Catalogue()
    {
        JsonNode root = JsonNode.Parse(System.IO.File.ReadAllText(Path.Combine(Dir, "catalogue.json")));
        foreach (JsonNode s in root["songs"].AsArray())
        {
            Song song = new Song
            {
                Key = (string)s["key"], Title = (string)s["title"], Album = (string)s["album"],
                DurationMs = (long)s["durationMs"], Vip = (bool?)s["vip"] ?? false,
                TrialStartMs = (long?)s["trialStartMs"] ?? 0, TrialEndMs = (long?)s["trialEndMs"] ?? 0,
                NeteaseId = (long?)s["netease"] ?? 0, QqMid = (string)s["qq"]?["mid"], QqId = (long?)s["qq"]?["id"] ?? 0,
                KugouHash = (string)s["kugou"]?["hash"], KugouAlbumId = (string)s["kugou"]?["albumId"],
                KugouAlbumAudioId = (string)s["kugou"]?["albumAudioId"],
                Lrc = (string)s["lrc"], TLrc = (string)s["tlrc"], Cover = (string)s["cover"], Mp3 = (string)s["mp3"],
            };
            foreach (JsonNode a in s["artists"].AsArray()) song.Artists.Add((string)a);
            if (s["words"] != null)
            {
                song.Words = new List<Line>();
                foreach (JsonNode l in s["words"].AsArray())
                {
                    Line line = new Line { Start = (long)l[0], Dur = (long)l[1] };
                    foreach (JsonNode w in l[2].AsArray()) line.Words.Add(new Word { Off = (long)w[0], Dur = (long)w[1], Text = (string)w[2] });
                    song.Words.Add(line);
                }
            }
            Songs.Add(song);
        }
        foreach (JsonNode l in root["playlists"].AsArray()) Playlists.Add(List(l));
        Chart = List(root["chart"]); NewSongs = List(root["newSongs"]); Daily = List(root["daily"]);
    }

    static SongList List(JsonNode n)
    {
        SongList l = new SongList { Id = (long)n["id"], Name = (string)n["name"], Creator = (string)n["creator"] ?? "", Cover = (string)n["cover"] };
        foreach (JsonNode k in n["songs"].AsArray()) l.Songs.Add(Song((string)k));
        return l;
    }

    public static Song Song(string key) { return Songs.FirstOrDefault(s => s.Key == key); }

    public static List<Song> On(string service) { return Songs.Where(s => s.On(service)).ToList(); }

    public static List<Song> Search(string keyword, string service)
    {
        return (service == null ? Songs : On(service)).Where(s => Matches(s.Title + " " + String.Join(" ", s.Artists) + " " + s.Album, keyword)).ToList();
    }

    // Whether text holds every word of keyword, ignoring case; an empty keyword matches nothing.
    public static bool Matches(string text, string keyword)
    {
        string[] words = (keyword ?? "").ToLowerInvariant().Split(new[] { ' ', '-', '/', ',' }, StringSplitOptions.RemoveEmptyEntries);
        return words.Length > 0 && words.All(w => text.ToLowerInvariant().Contains(w));
    }

    public static string File(string name)
    {
        if (String.IsNullOrEmpty(name) || name.Contains("..") || name.Contains('/')) return null;
        string p = Path.Combine(Dir, name);
        return System.IO.File.Exists(p) ? p : null;
    }

    static readonly Regex LrcLine = new Regex(@"^\[(\d+):(\d+(?:\.\d+)?)\](.*)$");

    public static List<KeyValuePair<long, string>> LrcLines(string lrc)
    {
        List<KeyValuePair<long, string>> ok = new List<KeyValuePair<long, string>>();
        foreach (string raw in (lrc ?? "").Split('\n'))
        {
            Match m = LrcLine.Match(raw.Trim());
            if (m.Success) ok.Add(new KeyValuePair<long, string>(
                long.Parse(m.Groups[1].Value) * 60000 + (long)(double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) * 1000),
                m.Groups[3].Value));
        }
        return ok;
    }
}
