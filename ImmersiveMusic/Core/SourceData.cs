using System;
using System.Collections.Generic;

namespace ImmersiveMusic.Core
{
    // A song on one of the sources; Source names the provider, Key/Key2/Key3 hold its handles.
    public sealed class Track
    {
        public const string Netease = "";
        public const string Qq = "qq";
        public const string Kugou = "kg";

        public long Id;
        public long ClipStartMs, ClipEndMs;
        public long DurationMs;
        public int Fee;           // 1 = VIP only, 4 = buy
        /// <summary>
        /// The same song's entries on other sources.
        /// </summary>
        public List<Track> Alts;  // the same song on other sources

        /// <summary>
        /// A track with Source "qq", an empty Key and Id 42 gets "qq:42". Key is used whenever it
        /// is non-empty.
        /// </summary>
        public string Uid { get { return Source + ":" + (Key.Length > 0 ? Key : Id.ToString()); } }
        /// <summary>
        /// Both paid Fee values count as VIP.
        /// </summary>
        public bool Vip { get { return Fee == 1 || Fee == 4; } }
        public override string ToString() { return Name + " - " + Artists; }

        // The provider and its handles for the track, then the display fields
        public string Source = "";
        public string Key = "";
        public string Key2 = "", Key3 = "";
        public string Name = "";
        public string Artists = "";
        public string Album = "";
        public string CoverUrl = "";
    }

    // Playlist: a library list.
    public sealed class Playlist
    {
        public long Id;
        public int Count;
        public bool Mine;
        public string Name = "";
        public string CoverUrl = "";
        /// <summary>
        /// Id means something only together with this source.
        /// </summary>
        public string Source = "";   // which source Id refers to
        public string Kind = "list";
        public string Note = "";      // short provenance
    }

    public sealed class SongUrl
    {
        public string Url;
        /// <summary>
        /// TrialStartMs and TrialEndMs bound the segment that is playable.
        /// </summary>
        public bool Trial;            // only a segment
        public long TrialStartMs, TrialEndMs;
        public int Bitrate;
        public string Type = "mp3";
    }

    // A signed-in account on a source.
    public sealed class Account
    {
        public long UserId;
        public int VipType;
        public string Nickname = "";
    }

    /// <summary>
    /// The NetEase path of QrStart leaves Png null and fills Key and Url instead.
    /// </summary>
    public sealed class QrTicket
    {
        public byte[] Png;          // the code as a picture
        public string Key = "";     // netease only, its login key
        public string Url = "";
        public Dictionary<string, string> Jar = new Dictionary<string, string>();
    }
}
