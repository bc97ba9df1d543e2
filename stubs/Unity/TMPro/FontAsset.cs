// A stand-in for TextMeshPro: font assets made from font files, their character tables and
// fallbacks, and TMP's settings. No glyph is rasterised: a static font holds the characters it
// was made with; a dynamic one (made from a file) takes any character asked of it.
using System.Collections.Generic;
using System.IO;
using UnityEngine.TextCore.LowLevel;

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH_HINTED = 4121, SMOOTH = 4117, RASTER_HINTED = 4122, RASTER = 4118, SDF = 4134, SDFAA_HINTED = 4169, SDFAA = 4165 }
}

namespace TMPro
{
    public enum AtlasPopulationMode { Static, Dynamic, DynamicOS }

    public class TMP_Character
    {
        public uint unicode;
    }

    public partial class TMP_FontAsset
    {
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
        public Dictionary<uint, TMP_Character> characterLookupTable { get; } = new Dictionary<uint, TMP_Character>();

        /// <summary>A dynamic font asset from a font file; null when the file can't be read.</summary>
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding,
            GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            if (!File.Exists(fontFilePath)) return null;
            return new TMP_FontAsset { name = Path.GetFileNameWithoutExtension(fontFilePath), atlasPopulationMode = AtlasPopulationMode.Dynamic };
        }

        /// <summary>A static font asset holding these characters (the host's game font).</summary>
        public static TMP_FontAsset CreateStatic(string name, string characters)
        {
            var f = new TMP_FontAsset { name = name };
            foreach (var c in characters) f.characterLookupTable[c] = new TMP_Character { unicode = c };
            return f;
        }

        public bool TryAddCharacters(uint[] unicodes, out uint[] missingUnicodes, bool includeFontFeatures = false)
        {
            var missing = new List<uint>();
            foreach (var u in unicodes)
            {
                if (characterLookupTable.ContainsKey(u)) continue;
                if (atlasPopulationMode == AtlasPopulationMode.Static) missing.Add(u);
                else characterLookupTable[u] = new TMP_Character { unicode = u };
            }
            missingUnicodes = missing.ToArray();
            return missing.Count == 0;
        }

        public bool HasCharacters(string text, out uint[] missingCharacters, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            var missing = new List<uint>();
            foreach (var c in text)
                if (!Has(c, searchFallbacks, tryAddCharacter, new HashSet<TMP_FontAsset>())) missing.Add(c);
            missingCharacters = missing.ToArray();
            return missing.Count == 0;
        }

        bool Has(uint c, bool searchFallbacks, bool tryAdd, HashSet<TMP_FontAsset> seen)
        {
            if (!seen.Add(this)) return false;
            if (characterLookupTable.ContainsKey(c) || tryAdd && TryAddCharacters(new[] { c }, out _)) return true;
            if (!searchFallbacks) return false;
            foreach (var f in fallbackFontAssetTable) if (f != null && f.Has(c, true, tryAdd, seen)) return true;
            if (TMP_Settings.fallbackFontAssets != null)
                foreach (var f in TMP_Settings.fallbackFontAssets) if (f != null && f.Has(c, true, tryAdd, seen)) return true;
            return false;
        }
    }

    public static class TMP_Settings
    {
        static TMP_FontAsset basic;

        /// <summary>TMP's own default font: the printable ASCII characters.</summary>
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (basic == null)
                {
                    var ascii = "";
                    for (char c = ' '; c < 127; c++) ascii += c;
                    basic = TMP_FontAsset.CreateStatic("LiberationSans SDF", ascii);
                }
                return basic;
            }
        }

        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new List<TMP_FontAsset>();
    }

    public abstract partial class TMP_Text
    {
        public float lineSpacing { get; set; }
    }
}
