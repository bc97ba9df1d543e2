using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveMusic.Peak
{
    /// <summary>
    /// The panel's icons by name. The icon art is not shipped, so each name gets a blank
    /// placeholder sprite, made once and kept.
    /// </summary>
    internal static class Icons
    {
        static readonly Dictionary<string, Sprite> made = new Dictionary<string, Sprite>();

        internal static Sprite Get(string name)
        {
            Sprite s;
            if (made.TryGetValue(name ?? "", out s) && s != null) return s;
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            s = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f);
            s.name = name;
            made[name ?? ""] = s;
            return s;
        }
    }

    /// <summary>The nav tabs' glyph names.</summary>
    internal static class ButtonIcons
    {
        internal const string SearchSearch = "/IM/buttons/search-search.png";
        internal const string ListExternal = "/IM/buttons/list-external.png";
        internal const string MusicMusic = "/IM/buttons/music-music.png";
        internal const string ListBox = "/IM/buttons/list-box.png";
        internal const string SettingsSetting = "/IM/buttons/settings-setting.png";
        internal const string LyricwordLyricword = "/IM/buttons/lyricword-lyricword.png";
    }
}
