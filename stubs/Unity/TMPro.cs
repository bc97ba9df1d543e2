// A stand-in for TextMeshPro: text keeps its string and style and is laid out with a plain fixed
// advance (half an em for narrow characters, one em for wide ones), so textInfo, preferred sizes
// and bounds are real numbers. The font assets and their materials are stored, not rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513, Center = 514, Right = 516,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_Asset : UnityEngine.Object
    {
        public Material material;
    }

    public enum AtlasPopulationMode { Static, Dynamic }

    public class TMP_Character
    {
        public uint unicode;
    }

    // A font: the characters it holds, and the fonts it falls back to. A dynamic font made from a
    // file takes any character it is asked to add (the file is not read); a static one holds only
    // what it was made with.
    public class TMP_FontAsset : TMP_Asset
    {
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; }
        public Dictionary<uint, TMP_Character> characterLookupTable { get; } = new Dictionary<uint, TMP_Character>();

        public TMP_FontAsset()
        {
            material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Font Material" };
            foreach (var id in new[] { ShaderUtilities.ID_ScaleRatio_A, ShaderUtilities.ID_ScaleRatio_B, ShaderUtilities.ID_ScaleRatio_C, ShaderUtilities.ID_WeightBold })
                material.SetFloat(id, 1f);
            material.SetFloat(ShaderUtilities.ID_GradientScale, 10f);
            material.SetFloat(ShaderUtilities.ID_FaceDilate, 0f);
            material.SetColor(ShaderUtilities.ID_FaceColor, Color.white);
            Resources.Register(this);
        }

        // A static font holding the given characters.
        public TMP_FontAsset(string name, string characters) : this()
        {
            this.name = name;
            foreach (var c in characters) characterLookupTable[c] = new TMP_Character { unicode = c };
        }

        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding,
            UnityEngine.TextCore.LowLevel.GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            if (!System.IO.File.Exists(fontFilePath)) return null;
            var f = new TMP_FontAsset { name = System.IO.Path.GetFileNameWithoutExtension(fontFilePath), atlasPopulationMode = AtlasPopulationMode.Dynamic };
            f.material.SetFloat(ShaderUtilities.ID_GradientScale, atlasPadding + 1);
            f.material.SetFloat(ShaderUtilities.ID_TextureWidth, atlasWidth);
            f.material.SetFloat(ShaderUtilities.ID_TextureHeight, atlasHeight);
            f.material.SetTexture(ShaderUtilities.ID_MainTex, new Texture2D(atlasWidth, atlasHeight, TextureFormat.Alpha8, false));
            return f;
        }

        public bool TryAddCharacters(uint[] unicodes, out uint[] missing, bool includeFontFeatures = false)
        {
            // TextMeshPro reports a character as missing when the font file has no glyph for it.
            // Here a dynamic font never reports one, and it adds any code point it is given.
            if (atlasPopulationMode != AtlasPopulationMode.Static)
                foreach (var u in unicodes) characterLookupTable[u] = new TMP_Character { unicode = u };
            missing = unicodes.Where(u => !characterLookupTable.ContainsKey(u)).ToArray();
            return missing.Length == 0;
        }

        public bool HasCharacters(string text, out uint[] missing, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            var lack = new List<uint>();
            foreach (var c in text.Distinct())
                if (!Has(c, searchFallbacks, tryAddCharacter, new HashSet<TMP_FontAsset>())) lack.Add(c);
            missing = lack.ToArray();
            return lack.Count == 0;
        }

        private bool Has(uint c, bool fallbacks, bool add, HashSet<TMP_FontAsset> seen)
        {
            if (!seen.Add(this)) return false;
            if (characterLookupTable.ContainsKey(c) || add && TryAddCharacters(new[] { c }, out _)) return true;
            if (!fallbacks) return false;
            var chain = (fallbackFontAssetTable ?? new List<TMP_FontAsset>()).Concat(TMP_Settings.fallbackFontAssets ?? new List<TMP_FontAsset>());
            return chain.Any(f => f != null && f.Has(c, true, add, seen));
        }
    }

    public static class TMP_Settings
    {
        // The host may replace it with the game's own; the built-in default holds printable ASCII.
        public static TMP_FontAsset defaultFontAsset { get; set; } = new TMP_FontAsset("LiberationSans SDF",
            new string(Enumerable.Range(32, 95).Select(i => (char)i).ToArray()));
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new List<TMP_FontAsset>();
    }

    public static class ShaderUtilities
    {
        public static readonly int ID_MainTex = Shader.PropertyToID("_MainTex");
        public static readonly int ID_FaceColor = Shader.PropertyToID("_FaceColor");
        public static readonly int ID_FaceDilate = Shader.PropertyToID("_FaceDilate");
        public static readonly int ID_GradientScale = Shader.PropertyToID("_GradientScale");
        public static readonly int ID_TextureWidth = Shader.PropertyToID("_TextureWidth");
        public static readonly int ID_TextureHeight = Shader.PropertyToID("_TextureHeight");
        public static readonly int ID_WeightNormal = Shader.PropertyToID("_WeightNormal");
        public static readonly int ID_WeightBold = Shader.PropertyToID("_WeightBold");
        public static readonly int ID_ScaleRatio_A = Shader.PropertyToID("_ScaleRatioA");
        public static readonly int ID_ScaleRatio_B = Shader.PropertyToID("_ScaleRatioB");
        public static readonly int ID_ScaleRatio_C = Shader.PropertyToID("_ScaleRatioC");
        public static readonly int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        public static readonly int ID_UnderlayOffsetX = Shader.PropertyToID("_UnderlayOffsetX");
        public static readonly int ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
        public static readonly int ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
        public static readonly int ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
        public static readonly int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        public static readonly int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
        public static readonly int ID_OutlineSoftness = Shader.PropertyToID("_OutlineSoftness");
        public static readonly int ID_GlowColor = Shader.PropertyToID("_GlowColor");
        public static readonly int ID_GlowOuter = Shader.PropertyToID("_GlowOuter");
        public static readonly int ID_GlowInner = Shader.PropertyToID("_GlowInner");
        public static readonly int ID_GlowPower = Shader.PropertyToID("_GlowPower");
        public static readonly int ID_GlowOffset = Shader.PropertyToID("_GlowOffset");
        public static readonly string ShaderTag_ZTestMode = "unity_GUIZTestMode";
        public static readonly string Keyword_Underlay = "UNDERLAY_ON";
        public static readonly string Keyword_Glow = "GLOW_ON";
        public static readonly string Keyword_Outline = "OUTLINE_ON";

        // The ratios keep the effects within the glyph's padding; nothing is drawn here, so they stay 1.
        public static void UpdateShaderRatios(Material m)
        {
            m.SetFloat(ID_ScaleRatio_A, 1f);
            m.SetFloat(ID_ScaleRatio_B, 1f);
            m.SetFloat(ID_ScaleRatio_C, 1f);
        }
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index, lineNumber, materialReferenceIndex, vertexIndex;
        public bool isVisible;
        public float origin, xAdvance, ascender, descender, baseLine, pointSize, scale;
        public Vector3 bottomLeft, topLeft, topRight, bottomRight;
        public Color32 color;
    }

    public struct TMP_LineInfo
    {
        public int characterCount, firstCharacterIndex, lastCharacterIndex;
        public float lineHeight, ascender, descender, baseline, width;
    }

    public struct TMP_MeshInfo
    {
        public Mesh mesh;
        public int vertexCount;
        public Vector3[] vertices;
        public Vector4[] uvs0;
        public Vector2[] uvs2;
        public Color32[] colors32;
        public int[] triangles;
        public Material material;
    }

    public class TMP_TextInfo
    {
        public int characterCount, lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
        public TMP_MeshInfo[] meshInfo = { new TMP_MeshInfo { vertices = new Vector3[0], uvs0 = new Vector4[0], colors32 = new Color32[0] } };

        public TMP_MeshInfo[] CopyMeshInfoVertexData() => meshInfo.Select(m => new TMP_MeshInfo
        {
            mesh = m.mesh, material = m.material, vertexCount = m.vertexCount, triangles = m.triangles,
            vertices = (Vector3[])m.vertices?.Clone(), uvs0 = (Vector4[])m.uvs0?.Clone(),
            uvs2 = (Vector2[])m.uvs2?.Clone(), colors32 = (Color32[])m.colors32?.Clone()
        }).ToArray();
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tag = new Regex(@"<(/?[a-zA-Z\-]+(=[^<>]*)?|#[0-9a-fA-F]{3,8}|/)>");
        private string content = "";
        private TMP_TextInfo info = new TMP_TextInfo();
        private Bounds bounds;
        private bool dirty = true;
        private Rect laidIn;
        private Mesh ownMesh = new Mesh();

        internal override Component Copy()
        {
            var t = (TMP_Text)base.Copy();
            t.ownMesh = new Mesh();
            t.dirty = true;
            return t;
        }

        public string text { get => content; set { if (content != (value ?? "")) { content = value ?? ""; dirty = true; } } }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Material[] fontSharedMaterials { get => new[] { fontSharedMaterial ?? font?.material }; set => fontSharedMaterial = value?.FirstOrDefault(); }
        public Material fontMaterial { get => fontSharedMaterial ?? font?.material; set => fontSharedMaterial = value; }
        public float fontSize { get => size; set { size = value; dirty = true; } }
        private float size = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get => align; set { align = value; dirty = true; } }
        private TextAlignmentOptions align = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get => wrap; set { wrap = value; dirty = true; } }
        private TextWrappingModes wrap = TextWrappingModes.Normal;
        /// <summary>
        /// The mode is only stored. Layout never truncates, so Ellipsis still shows the whole text,
        /// where TextMeshPro cuts text that overflows and ends it with an ellipsis.
        /// </summary>
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get => rich; set { rich = value; dirty = true; } }
        private bool rich = true;
        /// <summary>
        /// Bold and italic are only stored and change neither advances nor vertices. Setting the
        /// style also does not mark the text for a new layout. TextMeshPro draws the style, and
        /// bold glyphs take more room.
        /// </summary>
        public FontStyles fontStyle { get; set; }
        public float characterSpacing { get => spacing; set { spacing = value; dirty = true; } }
        private float spacing;
        public float lineSpacing { get => lineGap; set { lineGap = value; dirty = true; } }
        private float lineGap;
        public abstract bool isOrthographic { get; }

        // One em in local units: the font size in a canvas, a tenth of it in the world.
        private float Em(float pt) => pt * (isOrthographic ? 1f : 0.1f);
        private float LineHeight(float pt) => Em(pt) * (1.2f + lineGap * 0.01f);
        private static bool Wide(char c) => c >= 0x1100;

        public override Color color { get => base.color; set { base.color = value; dirty = true; } }
        private bool Stale => dirty || rectTransform.rect != laidIn;
        public TMP_TextInfo textInfo { get { if (Stale) ForceMeshUpdate(); return info; } }
        public Bounds textBounds { get { if (Stale) ForceMeshUpdate(); return bounds; } }
        public float preferredWidth => GetPreferredValues(content).x;
        public Vector2 GetPreferredValues(string s) => GetPreferredValues(s, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(string s, float width, float height)
        {
            var lines = Lines(Glyphs(s ?? ""), wrap == TextWrappingModes.NoWrap || wrap == TextWrappingModes.PreserveWhitespaceNoWrap ? float.PositiveInfinity : width, out var adv, size);
            float w = lines.Count == 0 ? 0f : lines.Max(l => Width(l, adv));
            return new Vector2(w, lines.Count * LineHeight(size));
        }

        // The characters that show, with their index in the source (rich-text tags left out).
        private List<(char c, int src)> Glyphs(string s)
        {
            var list = new List<(char, int)>();
            for (int i = 0; i < s.Length; i++)
            {
                if (rich && s[i] == '<')
                {
                    // Any tag that fits the pattern is dropped, whether it is known or not, and no
                    // tag has an effect on size, color or style. TextMeshPro applies the tags it
                    // knows and shows an unknown one, such as <foo>, as plain text.
                    var m = Tag.Match(s, i);
                    if (m.Success && m.Index == i) { i += m.Length - 1; continue; }
                }
                list.Add((s[i], i));
            }
            return list;
        }

        // Splits into lines of (first, end) glyph indexes, wrapping at spaces and around wide
        // characters when a line would pass `width`.
        private List<(int a, int b)> Lines(List<(char c, int src)> g, float width, out float[] adv, float pt)
        {
            float em = Em(pt);
            adv = g.Select(x => x.c == '\n' ? 0f : (Wide(x.c) ? em : em * 0.5f) + spacing * 0.01f * em).ToArray();
            var lines = new List<(int, int)>();
            int start = 0, brk = -1;
            float x = 0f;
            for (int i = 0; i < g.Count; i++)
            {
                char c = g[i].c;
                if (c == '\n')
                {
                    lines.Add((start, i + 1));
                    start = i + 1; x = 0f; brk = -1;
                    continue;
                }
                if (Wide(c)) brk = i;
                if (x + adv[i] > width && i > start && c != ' ')
                {
                    int cut = brk > start ? brk : i;
                    lines.Add((start, cut));
                    start = cut; brk = -1;
                    x = 0f;
                    for (int k = cut; k < i; k++) x += adv[k];
                }
                x += adv[i];
                if (c == ' ' || Wide(c)) brk = i + 1;
            }
            if (start < g.Count || lines.Count == 0 && g.Count > 0) lines.Add((start, g.Count));
            return lines;
        }

        private static float Width((int a, int b) l, float[] adv)
        {
            float w = 0f, keep = 0f;
            for (int i = l.a; i < l.b; i++) { w += adv[i]; if (adv[i] > 0f) keep = w; }
            return keep;
        }

        /// <summary>
        /// Both arguments are ignored, and the layout runs even on an inactive object. TextMeshPro
        /// skips an inactive object unless ignoreActiveState is true.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            dirty = false;
            var rt = rectTransform;
            var r = laidIn = rt.rect;
            var g = Glyphs(content);
            bool wraps = wrap == TextWrappingModes.Normal || wrap == TextWrappingModes.PreserveWhitespace;
            float pt = size;
            var lines = Lines(g, wraps ? r.width : float.PositiveInfinity, out var adv, pt);
            if (enableAutoSizing)
                for (pt = fontSizeMax; pt > fontSizeMin; pt -= 1f)
                {
                    lines = Lines(g, wraps ? r.width : float.PositiveInfinity, out adv, pt);
                    if (lines.Count * LineHeight(pt) <= r.height && lines.All(l => Width(l, adv) <= r.width)) break;
                }
            float em = Em(pt), lh = LineHeight(pt), asc = em * 0.8f, desc = -em * 0.2f;
            int h = (int)align & 0xFF, v = (int)align & 0xFF00;
            float total = lines.Count * lh;
            float top = v == 0x100 ? r.yMax : v == 0x400 ? r.yMin + total : r.center.y + total / 2f;

            info = new TMP_TextInfo { characterCount = g.Count, lineCount = lines.Count };
            info.characterInfo = new TMP_CharacterInfo[g.Count];
            info.lineInfo = new TMP_LineInfo[lines.Count];
            int visible = g.Count(x => !char.IsWhiteSpace(x.c) && !char.IsControl(x.c));
            var verts = new Vector3[visible * 4];
            var uvs = new Vector4[visible * 4];
            var cols = new Color32[visible * 4];
            Color32 col = color;
            bool any = false;
            var bb = new Bounds();
            int vi = 0;
            for (int li = 0; li < lines.Count; li++)
            {
                var l = lines[li];
                float w = Width(l, adv), baseY = top - li * lh - asc;
                float x = h == 4 ? r.xMax - w : h == 2 ? r.center.x - w / 2f : r.xMin;
                info.lineInfo[li] = new TMP_LineInfo
                {
                    firstCharacterIndex = l.a, lastCharacterIndex = l.b - 1, characterCount = l.b - l.a,
                    lineHeight = lh, ascender = baseY + asc, descender = baseY + desc, baseline = baseY, width = w
                };
                for (int i = l.a; i < l.b; i++)
                {
                    char c = g[i].c;
                    bool vis = !char.IsWhiteSpace(c) && !char.IsControl(c);
                    var ci = new TMP_CharacterInfo
                    {
                        character = c, index = g[i].src, lineNumber = li, isVisible = vis, materialReferenceIndex = 0,
                        vertexIndex = vis ? vi : 0, origin = x, xAdvance = x + adv[i], baseLine = baseY,
                        ascender = baseY + asc, descender = baseY + desc, pointSize = pt, scale = 1f, color = col,
                        bottomLeft = new Vector3(x, baseY + desc), topLeft = new Vector3(x, baseY + asc),
                        topRight = new Vector3(x + adv[i], baseY + asc), bottomRight = new Vector3(x + adv[i], baseY + desc)
                    };
                    if (vis)
                    {
                        verts[vi] = ci.bottomLeft; verts[vi + 1] = ci.topLeft; verts[vi + 2] = ci.topRight; verts[vi + 3] = ci.bottomRight;
                        // Each quad spans the whole 0 to 1 texture range. TextMeshPro's UVs point
                        // at the glyph's place in the font atlas.
                        uvs[vi] = new Vector4(0, 0); uvs[vi + 1] = new Vector4(0, 1); uvs[vi + 2] = new Vector4(1, 1); uvs[vi + 3] = new Vector4(1, 0);
                        for (int k = 0; k < 4; k++) cols[vi + k] = col;
                        if (!any) { bb = new Bounds(ci.bottomLeft, Vector3.zero); any = true; }
                        bb.Encapsulate(ci.bottomLeft);
                        bb.Encapsulate(ci.topRight);
                        vi += 4;
                    }
                    info.characterInfo[i] = ci;
                    x += adv[i];
                }
            }
            bounds = bb;
            var tris = new int[visible * 6];
            for (int q = 0; q < visible; q++)
            {
                int t = q * 6, s = q * 4;
                tris[t] = s; tris[t + 1] = s + 1; tris[t + 2] = s + 2; tris[t + 3] = s + 2; tris[t + 4] = s + 3; tris[t + 5] = s;
            }
            ownMesh.Clear();
            ownMesh.vertices = verts;
            ownMesh.SetUVs(0, uvs);
            ownMesh.SetUVs(1, new Vector4[verts.Length]);
            ownMesh.colors32 = cols;
            ownMesh.triangles = tris;
            ownMesh.RecalculateBounds();
            // Fallback fonts are never consulted during layout, so every character lands in this
            // one mesh with materialReferenceIndex 0. TextMeshPro puts glyphs from fallback fonts
            // into sub-meshes, each with its own material.
            info.meshInfo = new[] { new TMP_MeshInfo { mesh = ownMesh, vertexCount = verts.Length, vertices = verts, uvs0 = uvs, colors32 = cols, triangles = tris, material = fontMaterial } };
        }
    }

    // Text in the world (a tenth of the font size per unit).
    public class TextMeshPro : TMP_Text
    {
        public override bool isOrthographic => false;
    }

    // Text on a canvas (one unit per point).
    public class TextMeshProUGUI : TMP_Text
    {
        public override bool isOrthographic => true;
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA = 4132 }
}
