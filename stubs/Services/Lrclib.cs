// A stand-in for LRCLIB's search: the catalogue's synced lyrics, matched on title and artist.
using System;
using System.Linq;
using System.Runtime.CompilerServices;

static class Lrclib
{
    [ModuleInitializer]
    internal static void Register()
    {
        // Here q matches titles only; LRCLIB's q also searches artist and album names.
        Server.Hosts["lrclib.net"] = r => r.Path != "/api/search" ? Reply.NotFound(r.Path) : Reply.Json(Catalogue.Songs
            .Where(s => Catalogue.Matches(s.Title, r.Q("track_name").Length > 0 ? r.Q("track_name") : r.Q("q"))
                && (r.Q("artist_name").Length == 0 || Catalogue.Matches(String.Join(" ", s.Artists), r.Q("artist_name"))))
            .Select(s => new { id = 30000 + Catalogue.Songs.IndexOf(s), trackName = s.Title, artistName = String.Join(", ", s.Artists),
                albumName = s.Album, duration = s.DurationMs / 1000.0, instrumental = false, plainLyrics = String.Join("\n", Catalogue.LrcLines(s.Lrc).Select(l => l.Value)),
                syncedLyrics = s.Lrc }));
    }
}
