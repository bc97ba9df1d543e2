/*
 * Renders and animates one lyric line, plus an optional translation, as TextMeshPro text whose
 * glyph quads are rewritten every frame. Static state shared by all instances holds materials
 * cloned from the font material; PrepareMaterials must run before Setup, because Setup, MakeLayer
 * and MakeFlat pick their materials from that state, and ApplyLook restyles them in place when the
 * style's Version changes. Setup lays out the text, snapshots each glyph's vertices into a Block
 * and builds per-character timing tables. Animate then computes per-glyph alpha, scale, rotation
 * and offset through ComputeMain, Stagger, Smoke and Wiggles, and derives the sung fraction in
 * ComputeSweep. It writes the result into the TMP mesh and into optional extra meshes for the sung
 * fill, rim, depth sides, shadow and halo, blur, shine, ghost, underline bar and scrim, and
 * returns early when Settled finds that nothing feeding the look has changed.
 */
using System;
using System.Collections.Generic;
using ImmersiveMusic.Core;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace ImmersiveMusic.UnityLayer
{
    /// <summary>
    /// One instance per displayed line; the static members are shared by every instance, so
    /// restyling or resetting materials affects all lines at once.
    /// </summary>
    public class LyricText : MonoBehaviour
    {
        /// <summary>
        /// Font asset used by every line; PrepareMaterials does nothing while it is null.
        /// </summary>
        public static TMP_FontAsset Font;
        /// <summary>
        /// Shared materials cloned from Font.material; renderers of every instance reference these
        /// directly, so ApplyLook changes show on all lines without touching the renderers.
        /// </summary>
        static Material mainMat;
        static Material ghostMat;
        static Material overlayMat;
        static Material sideMat;
        static Material fillMat;
        static Material trMat;
        static Material softMat;
        static Material haloMat;
        static Material rimMat;
        static Material plainMat;
        /// <summary>
        /// Face dilate of the font material captured when the materials were built; ApplyLook adds
        /// the style weight to this base rather than to the current value, so repeated calls never
        /// accumulate.
        /// </summary>
        static float dilateWas;
        /// <summary>
        /// Face colour of the font material captured at build time; the hollow skin starts from it
        /// and only clears its alpha.
        /// </summary>
        static Color faceWas = Color.white;
        /// <summary>
        /// Scale ratios A, B and C of the font material, written back onto the main and overlay
        /// materials when the face is unchanged.
        /// </summary>
        static float[] ratioWas = { 1f, 1f, 1f };
        /// <summary>
        /// Beat level read by WriteUnder; above 0.001 it scales the halo light between 0.85 and
        /// 1.3, weighted by how focused the line is.
        /// </summary>
        public static float Beat;
        /// <summary>
        /// When set and an overlay shader is found, the ghost and overlay materials switch to that
        /// shader.
        /// </summary>
        public static bool UseOverlayGhost = true;
        /// <summary>
        /// Result of the shader lookup in PrepareMaterials; null when none of the three names is
        /// found.
        /// </summary>
        public static Shader OverlayShader;
        /// <summary>
        /// Only read by GhostAvailable; either this or a usable overlay shader enables the ghost
        /// layer.
        /// </summary>
        public static bool MaterialDepthWorks;
        /// <summary>
        /// Text converter applied to the line and its translation; for the line, the converted text
        /// is kept only when its length matches (see Same).
        /// </summary>
        public static Func<string, string> Convert = s => s;
        /// <summary>
        /// World-space capsules that make nearby glyphs scatter when the style's Smoke is on.
        /// </summary>
        public static readonly List<Capsule> Bodies = new List<Capsule>();
        /// <summary>
        /// Set by SetOverlay; only Setup reads it, so it affects lines built afterwards.
        /// </summary>
        static bool overlay;
        /// <summary>
        /// Cache of material copies bound to other font atlases, keyed by base material and font
        /// material in VariantFor.
        /// </summary>
        static readonly List<Variant> variants = new List<Variant>();
        /// <summary>
        /// Atlas-dependent floats copied from an atlas's own font material into a variant, since
        /// values taken from the base material would describe the wrong texture.
        /// </summary>
        static readonly int[] FontFloats =
        {
            ShaderUtilities.ID_GradientScale, ShaderUtilities.ID_TextureWidth,
            ShaderUtilities.ID_TextureHeight, ShaderUtilities.ID_WeightNormal, ShaderUtilities.ID_WeightBold,
        };
        /// <summary>
        /// Font material the cached materials were cloned from; a different one means the font
        /// material was recreated and everything must be rebuilt.
        /// </summary>
        static Material sourceOf;

        /// <summary>
        /// True when the ghost can be drawn either through material depth or through the overlay
        /// shader.
        /// </summary>
        public static bool GhostAvailable => MaterialDepthWorks || UseOverlayGhost && OverlayShader != null;

        public LyricLine Line;
        // Distance from a body at which a letter starts to scatter.
        const float SmokeTouch = 0.3f;
        /// <summary>
        /// Seconds for a touched glyph's scatter amount to climb from 0 to 1.
        /// </summary>
        const float SmokeOut = 0.18f;
        /// <summary>
        /// Seconds for a scattered glyph to settle back from 1 to 0 once nothing touches it.
        /// </summary>
        const float SmokeBack = 1.8f;
        /// <summary>
        /// Width and height of the line plus translation stack in local units, each at least one
        /// line height.
        /// </summary>
        public Vector2 LocalSize;

        /// <summary>
        /// Intro timing in seconds: a glyph at fraction u along the line starts u * spread later
        /// and takes IntroDur; Type uses a wider spread of about 0.4.
        /// </summary>
        public const float IntroSpread = 0.16f;
        public const float IntroDur = 0.30f;
        /// <summary>
        /// Outro timing in seconds, staggered the same way across the line by OutroSpread.
        /// </summary>
        public const float OutroSpread = 0.14f;
        public const float OutroDur = 0.36f;
        public const float OutroTotal = 0.5f;

        /// <summary>
        /// A line whose text equals this is drawn by AnimateDots as three pulsing dots instead of
        /// through Animate.
        /// </summary>
        public const string DotsText = "●●●";
        /// <summary>
        /// Running counters of Animate calls that were skipped by Settled or rebuilt.
        /// </summary>
        public static int Skipped, Updated;
        /// <summary>
        /// Target for ghostLevel, which fades toward 1 or 0 at four units a second.
        /// </summary>
        public bool ShowGhost;
        /// <summary>
        /// Turns the smoke scatter off for this line even when bodies are near.
        /// </summary>
        public bool Solid;
        bool isDots;

        /// <summary>
        /// Style object and Version that ApplyLook last applied; a match makes ApplyLook return at
        /// once.
        /// </summary>
        static LyricStyle lookOf;
        static int lookVersion = -1;
        /// <summary>
        /// Glyph snapshots of the line and of its translation; tr stays null when there is no
        /// translation.
        /// </summary>
        Block main, tr;
        /// <summary>
        /// Extra meshes built on demand by Ensure or MakeLayer; each stays null until first wanted.
        /// </summary>
        Layer fill, sides, ghost, trGhost, under, softL, trSoft, shine, rim;
        /// <summary>
        /// Flat meshes for the underline bar and the backdrop scrim.
        /// </summary>
        Flat bar, scrim;

        /// <summary>
        /// Timing tables indexed by source character: appearMs and durMs from BuildTimes, wipeAt
        /// and wipeDur from SpreadWipe, all in milliseconds from the line's start.
        /// </summary>
        float[] appearMs, durMs, wipeAt, wipeDur;
        /// <summary>
        /// Per-glyph values indexed by main's glyph index, filled by Setup and ComputeMain and read
        /// by every Write method.
        /// </summary>
        float[] cProgress, cGlow, cSing, cSung, cTravel, cFlick, cSpanStart, cSpanEnd, cOrigin, cQuadLeft, cQuadRight;
        /// <summary>
        /// sEnd is the summed advance of all glyphs (the far end of the wipe axis); wipeEndMs is
        /// when the last letter's wipe finishes.
        /// </summary>
        float sEnd, wipeEndMs;
        bool softEdge, wordTimed;
        LyricStyle style;
        int seed;
        /// <summary>
        /// Current ghost opacity from 0 to 1, eased toward ShowGhost each rebuild.
        /// </summary>
        float ghostLevel;
        /// <summary>
        /// Left edge and width of the text bounds, used to map x positions onto the gradient; the
        /// width is at least 0.001.
        /// </summary>
        float gradMinX, gradSpanX = 1f;
        /// <summary>
        /// lineDurMs is the line's length (at least 400 ms); singEndMs the latest time any glyph is
        /// still singing; firstAtMs the earliest glyph start.
        /// </summary>
        float lineDurMs, singEndMs, firstAtMs;
        /// <summary>
        /// Vertical position of the underline bar, 0.1 em below the text bounds.
        /// </summary>
        float barY;
        float now, dt;
        /// <summary>
        /// Sum and count of glyph scatter amounts gathered by Smoke during one rebuild; Animate
        /// turns them into Scatter.
        /// </summary>
        float scatterSum;
        int scatterN;
        /// <summary>
        /// Decided once per rebuild; Finish calls Smoke only when this is set.
        /// </summary>
        bool smokeLive;
        /// <summary>
        /// Seconds that the Focus intro and the Blur outro take.
        /// </summary>
        const float FocusIn = 0.5f;
        /// <summary>
        /// Fraction of a feather by which the soft wipe edge runs ahead of the front; WaitingColor
        /// also uses it as a white blend amount.
        /// </summary>
        const float SweepLead = 0.25f;
        /// <summary>
        /// Two shadow copies followed by three halo copies per glyph in the under layer.
        /// </summary>
        const int UnderCopies = 5;
        /// <summary>
        /// Number of points around each ring of the scrim ellipse.
        /// </summary>
        const int ScrimSpokes = 24;

        /// <summary>
        /// Mean scatter amount of all glyphs at the last rebuild; nonzero keeps Settled from
        /// skipping so glyphs can drift back.
        /// </summary>
        public float Scatter { get; private set; }

        /// <summary>
        /// Growth reach and alpha share of each of the two shadow copies in WriteUnder.
        /// </summary>
        static readonly float[] ShadeReach = { 0.5f, 1f };
        static readonly float[] ShadeShare = { 0.55f, 0.45f };
        /// <summary>
        /// Growth reach and alpha share of each of the three halo copies; the shares add up to 1.
        /// </summary>
        static readonly float[] LightReach = { 0.35f, 0.7f, 1f };
        static readonly float[] LightShare = { 0.5f, 0.3f, 0.2f };

        /// <summary>
        /// Segment from A to B with radius R, in world space.
        /// </summary>
        public struct Capsule
        {
            public Vector3 A;
            public Vector3 B;
            public float R;
        }

        /// <summary>
        /// Snapshot of one TMP text: Cache is a copy of the vertex data taken at setup, and every
        /// frame rebuilds quads from it, so per-frame offsets never compound.
        /// </summary>
        class Block
        {
            public TextMeshPro Tmp;
            /// <summary>
            /// Vertex data copied once in MakeBlock; index by material, then by vertex.
            /// </summary>
            public TMP_MeshInfo[] Cache;
            public int N;
            /// <summary>
            /// True only for visible glyphs whose four vertices lie inside the cached array; all
            /// write loops skip the rest.
            /// </summary>
            public bool[] Vis;
            /// <summary>
            /// Per glyph: material (sub-mesh) index, first vertex index and index into the source
            /// string.
            /// </summary>
            public int[] Mat, Vi, Src;
            public Vector3[] Centre;
            /// <summary>
            /// Per-glyph alpha, scale and rotation as cosine and sine, written by Finish and read
            /// by Quad and QuadRange.
            /// </summary>
            public float[] A, S, Cos, Sin;
            public Vector3[] Off;
            /// <summary>
            /// Per-glyph wiggle rotation in degrees, x and y offsets and scale factor from Wiggles.
            /// </summary>
            public float[] WRot, WX, WY, WS;
            /// <summary>
            /// Wiggle frame the wiggle values belong to; the minimum value never matches a real
            /// frame, so the first call always fills them.
            /// </summary>
            public long WFrame = long.MinValue;
            // Style version the wiggle values were built for.
            public int WVersion = -1;
            // Keeps the hash streams of two blocks apart.
            public int Salt;
            /// <summary>
            /// Per-glyph scatter amount from 0 to 1 and the direction it drifts in, kept across
            /// frames by Smoke.
            /// </summary>
            public float[] SmokeD;
            public Vector3[] SmokeDir;
        }

        /// <summary>
        /// Extra mesh per TMP material, holding Copies copies of every glyph quad; copy c of the
        /// glyph at vertex vi starts at c * Vc[m] + vi.
        /// </summary>
        class Layer
        {
            public GameObject Root;
            public Mesh[] Mesh;
            public MeshRenderer[] R;
            public Vector3[][] V;
            public Color32[][] C;
            public Vector4[][] U;
            /// <summary>
            /// Vertex count of one copy per material; zero for materials that were skipped and have
            /// no mesh.
            /// </summary>
            public int[] Vc;
            /// <summary>
            /// Number of quad copies per glyph; Ensure rebuilds the layer when a different count is
            /// wanted.
            /// </summary>
            public int Copies;
            public bool Shown = true;

            /// <summary>
            /// Toggles the renderers only when the state changes; skipped materials have null
            /// renderers.
            /// </summary>
            public void Show(bool on)
            {
                if (Shown == on) return;
                Shown = on;
                for (int m = 0; m < R.Length; m++)
                    if (R[m] != null) R[m].enabled = on;
            }

            /// <summary>
            /// The uv flag re-uploads the UVs, needed only by writers that crop quads with UvRange.
            /// </summary>
            public void Push(bool uv)
            {
                for (int m = 0; m < Mesh.Length; m++)
                {
                    if (Mesh[m] == null) continue;
                    Mesh[m].vertices = V[m];
                    Mesh[m].colors32 = C[m];
                    if (uv) Mesh[m].SetUVs(0, U[m]);
                    Mesh[m].RecalculateBounds();
                }
            }
        }

        /// <summary>
        /// Copy of a base material bound to another font material's atlas texture.
        /// </summary>
        class Variant
        {
            public Material Base;
            public Material Font;
            public Material Mat;
        }

        /// <summary>
        /// Single mesh whose vertices all sample the centre of a solid glyph, giving a flat colour;
        /// used for the bar and the scrim.
        /// </summary>
        class Flat
        {
            public GameObject Go;
            public Mesh Mesh;
            public MeshRenderer R;
            public Vector3[] V;
            public Color32[] C;
            /// <summary>
            /// Starts true to match the renderer's enabled state on creation.
            /// </summary>
            public bool Shown = true;

            public void Show(bool on)
            {
                if (Shown == on) return;
                Shown = on;
                if (R != null) R.enabled = on;
            }

            public void Push()
            {
                Mesh.vertices = V;
                Mesh.colors32 = C;
                Mesh.RecalculateBounds();
            }
        }

        /// <summary>
        /// Height of the first line of text in local units; the unit for most motion distances.
        /// </summary>
        public float LocalLineHeight = 1f;
        /// <summary>
        /// Both alphas are clamped to [0, 1] and multiplied into the line's overall opacity.
        /// </summary>
        public float FadeAlpha = 1f;
        public float YieldAlpha = 1f;
        /// <summary>
        /// Seconds since the intro and the outro began; IntroT of 10 means the intro is long over,
        /// and a negative OutroT means no outro is running.
        /// </summary>
        public float IntroT = 10f, OutroT = -1f, Focus = 1f;
        /// <summary>
        /// Inputs of the last rebuild, compared by Settled to decide whether the next one can be
        /// skipped.
        /// </summary>
        long doneFrame = long.MinValue;
        float doneOverall = -1f, doneRel, doneFocus = -1f;
        int doneStyle = -1;
        /// <summary>
        /// Size factor from depth-of-field, focus intro and blur outro; set each rebuild and left
        /// for the caller to apply.
        /// </summary>
        public float LineScale { get; private set; } = 1f;

        /// <summary>
        /// Builds the shared materials for the current font material, or only reapplies the style
        /// when they are still current.
        /// </summary>
        public static void PrepareMaterials(LyricStyle style)
        {
            if (Font == null) return;
            // Rebuild our materials when the font material is recreated.
            if (mainMat != null && sourceOf == Font.material) { ApplyLook(style); return; }
            // Past this point the materials are built for the first time or the font material was
            // replaced, so variants built from the old ones are dropped.
            sourceOf = Font.material;
            variants.Clear();
            mainMat = new Material(Font.material) { name = "ImmersiveMusic Lyric" };
            // Main, fill and translation test depth with LessEqual like ordinary text.
            SetZTest(mainMat, CompareFunction.LessEqual);
            sideMat = new Material(Font.material) { name = "ImmersiveMusic Lyric Side" };
            fillMat = new Material(Font.material) { name = "ImmersiveMusic Lyric Sung" };
            SetZTest(fillMat, CompareFunction.LessEqual);
            ghostMat = new Material(Font.material) { name = "ImmersiveMusic Lyric Ghost" };
            // Greater makes the ghost draw only where the text lies behind something already in
            // the depth buffer.
            SetZTest(ghostMat, CompareFunction.Greater);
            // Tries the font shader's own overlay counterpart first, then two stock TMP names;
            // Shader.Find returns null on a miss, so the chain ends in null if none exists.
            OverlayShader = Shader.Find(Font.material.shader.name + " Overlay")
                         ?? Shader.Find("TextMeshPro/Mobile/Distance Field Overlay")
                         ?? Shader.Find("TextMeshPro/Distance Field Overlay");
            if (UseOverlayGhost && OverlayShader != null)
            {
                ghostMat.shader = OverlayShader;
                // Swapping the shader keeps only matching properties, so the font material's
                // settings and atlas are copied again afterwards.
                ghostMat.CopyPropertiesFromMaterial(Font.material);
            }
            // SetOverlay builds the overlay material again from the new main material when it is
            // next called.
            overlayMat = null;
            // Originals are read from the font material so that ApplyLook always works from the
            // font's values, not from values it changed earlier.
            faceWas = Font.material.HasProperty(ShaderUtilities.ID_FaceColor)
                ? Font.material.GetColor(ShaderUtilities.ID_FaceColor) : Color.white;
            dilateWas = Font.material.HasProperty(ShaderUtilities.ID_FaceDilate)
                ? Font.material.GetFloat(ShaderUtilities.ID_FaceDilate) : 0f;
            // Read unconditionally, unlike face colour and dilate above.
            ratioWas = new[] { Font.material.GetFloat(ShaderUtilities.ID_ScaleRatio_A),
                               Font.material.GetFloat(ShaderUtilities.ID_ScaleRatio_B),
                               Font.material.GetFloat(ShaderUtilities.ID_ScaleRatio_C) };
            trMat = new Material(Font.material) { name = "ImmersiveMusic Lyric Translation" };
            SetZTest(trMat, CompareFunction.LessEqual);
            // Copies with outline, glow and underlay off, differing only in outline softness: soft
            // for the blur layer, fully soft for the halo, a little for the rim, none for flat
            // shapes.
            softMat = Plain("ImmersiveMusic Lyric Soft", 0.62f);
            haloMat = Plain("ImmersiveMusic Lyric Halo", 1f);
            rimMat = Plain("ImmersiveMusic Lyric Rim", 0.12f);
            plainMat = Plain("ImmersiveMusic Lyric Flat", 0f);
            // Forces PrepareSolid to measure the solid glyph again with the new plain material.
            solidFor = null;
            // Forces the ApplyLook below to run even if the style and version are unchanged.
            lookOf = null;
            ApplyLook(style);
        }

        /// <summary>
        /// Clones the font material with outline, glow and underlay disabled; softness is written
        /// into the outline softness property.
        /// </summary>
        static Material Plain(string name, float softness)
        {
            var m = new Material(Font.material) { name = name };
            SetZTest(m, CompareFunction.LessEqual);
            m.DisableKeyword(ShaderUtilities.Keyword_Underlay);
            m.DisableKeyword(ShaderUtilities.Keyword_Glow);
            m.DisableKeyword(ShaderUtilities.Keyword_Outline);
            m.SetFloat(ShaderUtilities.ID_OutlineWidth, 0);
            m.SetFloat(ShaderUtilities.ID_OutlineSoftness, softness);
            return m;
        }

        /// <summary>
        /// Pushes the style into the shared materials; a later style change is detected through the
        /// style's Version counter.
        /// </summary>
        static void ApplyLook(LyricStyle style)
        {
            // Same style object at the same version means the materials already show it.
            if (lookOf == style && lookVersion == style.Version) return;
            lookOf = style;
            lookVersion = style.Version;
            // Shadow lives in its own under-layer when it has a size, so the
            // main material's underlay is cleared then.
            bool hollow = style.Skin == LyricSkin.Hollow;
            // A shadow with a size above 0.001 is drawn by the under layer instead of the
            // underlay.
            bool hush = style.ShadowSize > 0.001f;
            // Weight becomes a dilate offset limited to [-0.4, 0.7].
            float heft = Mathf.Clamp(style.Weight, -0.4f, 0.7f);
            // The translation keeps its underlay shadow even when the main line's is moved into
            // the under layer.
            foreach (Material m in new[] { mainMat, trMat })
            {
                m.EnableKeyword(ShaderUtilities.Keyword_Underlay);
                m.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(0.03f, 0.025f, 0.02f,
                    m == mainMat && hush ? 0f : Mathf.Clamp01(style.Shadow)));
                m.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0f);
                m.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, 0f);
                m.SetFloat(ShaderUtilities.ID_UnderlayDilate, 0.38f);
                m.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.42f);
            }
            // Outline for every text material; overlayMat is null until SetOverlay has run.
            foreach (Material m in new[] { mainMat, trMat, fillMat, ghostMat, overlayMat })
            {
                if (m == null) continue;
                // The hollow main material draws its letters with the outline alone, so its width
                // gets a 0.22 base: Outline 0.1 gives 0.32, capped at 0.6; other materials are
                // capped at 0.4.
                float width = m == mainMat && hollow ? Mathf.Clamp(0.22f + style.Outline, 0f, 0.6f)
                                                     : Mathf.Clamp(style.Outline, 0f, 0.4f);
                // Hollow draws the outline in the text colour; the outline is always fully opaque.
                Color line = m == mainMat && hollow ? style.Color : style.OutlineColor;
                line.a = 1f;
                // Widths at or below 0.001 turn the outline keyword off entirely.
                if (width > 0.001f)
                {
                    m.EnableKeyword(ShaderUtilities.Keyword_Outline);
                    m.SetFloat(ShaderUtilities.ID_OutlineWidth, width);
                    m.SetColor(ShaderUtilities.ID_OutlineColor, line);
                }
                else
                {
                    m.DisableKeyword(ShaderUtilities.Keyword_Outline);
                    m.SetFloat(ShaderUtilities.ID_OutlineWidth, 0f);
                }
            }
            // The hollow skin hides the face by clearing its alpha.
            Color face = faceWas;
            // Only the main and overlay materials get the hollow face; the others keep their face
            // colour.
            if (hollow) face.a = 0f;
            mainMat.SetColor(ShaderUtilities.ID_FaceColor, face);
            if (overlayMat != null) overlayMat.SetColor(ShaderUtilities.ID_FaceColor, face);
            // Weight thickens every face equally; e.g. font dilate 0 and weight 0.2 give 0.2.
            foreach (Material m in new[] { mainMat, fillMat, ghostMat, overlayMat, sideMat, softMat })
                if (m != null) m.SetFloat(ShaderUtilities.ID_FaceDilate, dilateWas + heft);
            // The rim is dilated 0.32 further, capped at 0.8: dilate 0 and weight 0.2 give 0.52.
            rimMat.SetFloat(ShaderUtilities.ID_FaceDilate, Mathf.Min(0.8f, dilateWas + heft + 0.32f));
            // A changed face needs fresh scale ratios; otherwise the font's own come back.
            if (hollow || Mathf.Abs(heft) > 0.001f)
            {
                // UpdateShaderRatios recomputes the ratios from the new face settings.
                Ratios(mainMat);
                if (overlayMat != null) Ratios(overlayMat);
            }
            else
            {
                // With no face change the font's captured ratios are written back, undoing earlier
                // recomputed ones.
                foreach (Material m in new[] { mainMat, overlayMat })
                {
                    if (m == null) continue;
                    m.SetFloat(ShaderUtilities.ID_ScaleRatio_A, ratioWas[0]);
                    m.SetFloat(ShaderUtilities.ID_ScaleRatio_B, ratioWas[1]);
                    m.SetFloat(ShaderUtilities.ID_ScaleRatio_C, ratioWas[2]);
                }
            }
            // Glow only runs on the sung fill layer.
            mainMat.DisableKeyword(ShaderUtilities.Keyword_Glow);
            // Glow values are fixed; only the colour comes from the style.
            if (style.Glow)
            {
                fillMat.EnableKeyword(ShaderUtilities.Keyword_Glow);
                fillMat.SetColor(ShaderUtilities.ID_GlowColor, style.GlowColor);
                fillMat.SetFloat(ShaderUtilities.ID_GlowOuter, 0.45f);
                fillMat.SetFloat(ShaderUtilities.ID_GlowInner, 0.05f);
                fillMat.SetFloat(ShaderUtilities.ID_GlowPower, 0.75f);
                fillMat.SetFloat(ShaderUtilities.ID_GlowOffset, 0f);
            }
            else fillMat.DisableKeyword(ShaderUtilities.Keyword_Glow);
            // The remaining materials get recomputed ratios on every apply.
            foreach (Material m in new[] { fillMat, sideMat, ghostMat, softMat, haloMat, rimMat, plainMat }) Ratios(m);
            // Refresh the copies made for other font atlases.
            foreach (Variant v in variants) Fill(v);
        }

        /// <summary>
        /// Recomputes TMP scale ratios, ignoring any exception, e.g. from a shader that lacks the
        /// properties.
        /// </summary>
        static void Ratios(Material m)
        {
            // A failure leaves the material's current ratios in place.
            try { ShaderUtilities.UpdateShaderRatios(m); } catch { }
        }

        /// <summary>
        /// Writes both TMP's ZTest mode property and a plain _ZTest property so shaders using
        /// either name follow the setting.
        /// </summary>
        static void SetZTest(Material m, CompareFunction f)
        {
            m.SetFloat(ShaderUtilities.ShaderTag_ZTestMode, (float)f);
            m.SetFloat("_ZTest", (float)f);
        }

        /// <summary>
        /// Refreshes a variant: base properties and keywords first, then the atlas texture and
        /// atlas floats from its font material, then ratios; the order keeps the atlas values from
        /// being overwritten.
        /// </summary>
        static void Fill(Variant v)
        {
            // Variants whose materials were destroyed are skipped here and pruned by VariantFor.
            if (v.Mat == null || v.Base == null || v.Font == null) return;
            v.Mat.CopyPropertiesFromMaterial(v.Base);
            v.Mat.shaderKeywords = v.Base.shaderKeywords;
            // The atlas texture of the other font replaces the base material's own.
            v.Mat.SetTexture(ShaderUtilities.ID_MainTex, v.Font.GetTexture(ShaderUtilities.ID_MainTex));
            foreach (int id in FontFloats)
                if (v.Font.HasProperty(id)) v.Mat.SetFloat(id, v.Font.GetFloat(id));
            Ratios(v.Mat);
        }

        /// <summary>
        /// Returns a material drawing like baseMat but sampling fontMat's atlas, reusing a cached
        /// copy when one exists.
        /// </summary>
        static Material VariantFor(Material baseMat, Material fontMat)
        {
            // Without both materials, or when both use the same atlas, the base material itself is
            // used.
            if (fontMat == null || baseMat == null) return baseMat;
            if (fontMat.GetTexture(ShaderUtilities.ID_MainTex) == baseMat.GetTexture(ShaderUtilities.ID_MainTex))
                return baseMat;
            // Walks backwards so RemoveAt does not skip entries while dead variants are pruned.
            for (int i = variants.Count - 1; i >= 0; i--)
            {
                Variant v = variants[i];
                if (v.Mat == null || v.Font == null) variants.RemoveAt(i);
                else if (v.Base == baseMat && v.Font == fontMat) return v.Mat;
            }
            var variant = new Variant { Base = baseMat, Font = fontMat,
                                        Mat = new Material(baseMat) { name = baseMat.name + " (" + fontMat.name + ")" } };
            // Ensures the copy uses the base shader even if the two differ.
            if (baseMat.shader != variant.Mat.shader) variant.Mat.shader = baseMat.shader;
            Fill(variant);
            variants.Add(variant);
            return variant.Mat;
        }

        /// <summary>
        /// Creates the overlay material at most once per material build, then records the flag for
        /// later Setup calls.
        /// </summary>
        public static void SetOverlay(bool on)
        {
            // Before PrepareMaterials has built anything the call has no effect, including on the
            // flag.
            if (mainMat == null) return;
            if (overlayMat == null)
            {
                overlayMat = new Material(mainMat) { name = "ImmersiveMusic Lyric Overlay" };
                // Always makes the overlay text draw regardless of depth.
                SetZTest(overlayMat, CompareFunction.Always);
                if (UseOverlayGhost && OverlayShader != null)
                {
                    overlayMat.shader = OverlayShader;
                    overlayMat.CopyPropertiesFromMaterial(mainMat);
                }
            }
            // Lines already built keep their material; only later Setup calls read this.
            overlay = on;
        }

        // Drops the cached materials so the next PrepareMaterials builds them again.
        public static void ResetMaterials()
        {
            // Only drops the references; renderers of existing lines keep the old materials until
            // rebuilt.
            mainMat = ghostMat = overlayMat = null;
            fillMat = sideMat = null;
            sourceOf = null;
            trMat = softMat = haloMat = rimMat = plainMat = null;
            solidFor = null;
            lookOf = null;
            variants.Clear();
        }

        /// <summary>
        /// Shader name of the font material, or "?" when there is none.
        /// </summary>
        public static string ShaderName => Font != null && Font.material != null ? Font.material.shader.name : "?";

        /// <summary>
        /// Creates a child TMP text with the current font, style flags and the given material; the
        /// 200 by 20 box with no wrapping and overflow allowed lets Layout measure the natural
        /// width first.
        /// </summary>
        TextMeshPro MakeText(string name, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var t = go.AddComponent<TextMeshPro>();
            t.font = Font;
            t.fontSharedMaterial = mat;
            t.fontSize = 10;
            t.alignment = TextAlignmentOptions.Center;
            // Layout may switch this to Normal wrapping after measuring.
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.richText = false;
            if (style.Bold || style.Italic)
                t.fontStyle = (style.Bold ? FontStyles.Bold : FontStyles.Normal) |
                              (style.Italic ? FontStyles.Italic : FontStyles.Normal);
            if (style.Spacing != 0f) t.characterSpacing = style.Spacing;
            // Height 20 is fixed; Layout later changes only the width.
            t.rectTransform.sizeDelta = new Vector2(200, 20);
            t.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            return t;
        }

        /// <summary>
        /// Snapshots glyph data of a TMP text whose mesh is already generated (Layout forces that);
        /// salt keeps its hash streams apart from other blocks.
        /// </summary>
        Block MakeBlock(TextMeshPro t, int salt)
        {
            var info = t.textInfo;
            // N counts every character, visible or not, so per-glyph arrays line up with
            // textInfo.characterInfo.
            int n = info.characterCount;
            var b = new Block {
                Tmp = t, Cache = info.CopyMeshInfoVertexData(), N = n, Salt = salt,
                Vis = new bool[n], Mat = new int[n], Vi = new int[n], Src = new int[n], Centre = new Vector3[n],
                A = new float[n], S = new float[n], Cos = new float[n], Sin = new float[n], Off = new Vector3[n],
                WRot = new float[n], WX = new float[n], WY = new float[n], WS = new float[n],
                SmokeD = new float[n], SmokeDir = new Vector3[n]
            };
            for (int i = 0; i < n; i++)
            {
                var ch = info.characterInfo[i];
                int mi = ch.materialReferenceIndex, vi = ch.vertexIndex;
                Vector3[] v = mi < b.Cache.Length ? b.Cache[mi].vertices : null;
                // Invisible glyphs and those whose quad would run past the cached vertex array are
                // marked not visible and skipped everywhere.
                b.Vis[i] = ch.isVisible && v != null && vi + 3 < v.Length;
                b.Mat[i] = mi; b.Vi[i] = vi; b.Src[i] = ch.index;
                // Neutral scale and rotation so an unanimated glyph renders unchanged.
                b.S[i] = b.Cos[i] = b.WS[i] = 1f;
                // TMP quads run bottom-left, top-left, top-right, bottom-right, so vertices 0 and
                // 2 are opposite corners and their midpoint is the quad centre that rotation and
                // scaling pivot on.
                if (b.Vis[i]) b.Centre[i] = (v[vi] + v[vi + 2]) * 0.5f;
            }
            return b;
        }

        /// <summary>
        /// Builds a separate mesh per material holding `copies` copies of the block's glyph quads,
        /// with the cached positions and UVs and transparent colours until a Write fills them.
        /// </summary>
        Layer MakeLayer(string name, Block b, Material baseMat, int copies, int order, float z)
        {
            var info = b.Tmp.textInfo;
            // Guards against textInfo having more materials than the snapshot.
            int materials = Mathf.Min(info.meshInfo.Length, b.Cache.Length);
            var l = new Layer
            {
                Copies = copies,
                Mesh = new Mesh[materials], R = new MeshRenderer[materials],
                V = new Vector3[materials][], C = new Color32[materials][], U = new Vector4[materials][],
                Vc = new int[materials]
            };
            l.Root = new GameObject(name);
            l.Root.transform.SetParent(b.Tmp.transform, false);
            l.Root.transform.localPosition = new Vector3(0, 0, z);
            l.Root.layer = b.Tmp.gameObject.layer;
            Material[] fontMats = null;
            // If reading the shared materials throws, each mesh falls back to the material stored
            // in its meshInfo.
            try { fontMats = b.Tmp.fontSharedMaterials; } catch { }
            var uv1 = new List<Vector4>();
            for (int m = 0; m < materials; m++)
            {
                int n = info.meshInfo[m].vertexCount;
                var src = b.Cache[m].vertices;
                Vector4[] tmpUvs = b.Cache[m].uvs0;
                // Materials with no vertices or short arrays get no mesh; Mesh, R and V stay null
                // for that index and every writer checks for it.
                if (n <= 0 || src == null || tmpUvs == null || src.Length < n || tmpUvs.Length < n) continue;
                l.Vc[m] = n;
                // E.g. 40 vertices (10 glyphs) and 5 copies give 200 vertices.
                int allVerts = n * copies;
                var v = new Vector3[allVerts]; var col = new Color32[allVerts]; var uv = new Vector4[allVerts];
                var nrm = new Vector3[allVerts]; var uv1c = new Vector4[allVerts];
                // The second UV channel is copied from the TMP mesh so the shader gets the same
                // per-vertex data it uses for the text.
                uv1.Clear(); Mesh rebuiltMesh = info.meshInfo[m].mesh; if (rebuiltMesh != null) rebuiltMesh.GetUVs(1, uv1);
                for (int copy = 0; copy < copies; copy++)
                    for (int i = 0; i < n; i++)
                    {
                        int o = copy * n + i;
                        v[o] = src[i]; uv[o] = tmpUvs[i]; nrm[o] = new Vector3(0, 0, -1);
                        if (i < uv1.Count) uv1c[o] = uv1[i];
                    }
                // Two triangles per four-vertex quad: 0-1-2 and 2-3-0, matching TMP's corner
                // order.
                var tris = new int[allVerts / 4 * 6];
                for (int q = 0; q < allVerts / 4; q++)
                {
                    // t indexes triangles, s the quad's first vertex.
                    int t = q * 6, s = q * 4;
                    tris[t] = s; tris[t + 1] = s + 1; tris[t + 2] = s + 2;
                    tris[t + 3] = s + 2; tris[t + 4] = s + 3; tris[t + 5] = s;
                }
                var mesh = new Mesh { name = name };
                mesh.MarkDynamic();
                mesh.vertices = v; mesh.SetUVs(0, uv); mesh.SetUVs(1, uv1c); mesh.normals = nrm;
                mesh.colors32 = col; mesh.triangles = tris;
                var part = new GameObject(name + " " + m);
                part.transform.SetParent(l.Root.transform, false);
                part.layer = l.Root.layer;
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = part.AddComponent<MeshRenderer>();
                // Each sub-mesh gets a variant bound to its own atlas, so glyphs from fallback
                // fonts sample the right texture.
                Material fontMat = fontMats != null && m < fontMats.Length ? fontMats[m] : info.meshInfo[m].material;
                r.sharedMaterial = VariantFor(baseMat, fontMat);
                r.sortingOrder = order;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.lightProbeUsage = LightProbeUsage.Off;
                r.reflectionProbeUsage = ReflectionProbeUsage.Off;
                l.Mesh[m] = mesh; l.R[m] = r; l.V[m] = v; l.C[m] = col; l.U[m] = uv;
            }
            return l;
        }

        /// <summary>
        /// Destroys the meshes this instance created; the materials are shared statics and are left
        /// alone.
        /// </summary>
        void OnDestroy()
        {
            foreach (Layer l in new[] { fill, sides, ghost, trGhost, rim, under, softL, trSoft, shine })
            {
                if (l == null) continue;
                foreach (Mesh m in l.Mesh) if (m != null) Destroy(m);
            }
            foreach (Flat f in new[] { bar, scrim })
                if (f != null && f.Mesh != null) Destroy(f.Mesh);
        }

        /// <summary>
        /// Returns the layer to use: unchanged when not wanted or when the copy count already
        /// matches, otherwise a freshly built one with the old meshes and root destroyed.
        /// </summary>
        Layer Ensure(Layer l, bool want, string name, Block b, Material mat, int copies, int order, float z)
        {
            // A layer that is not wanted is kept as is, so the caller can hide it instead of
            // rebuilding it later.
            if (!want || mat == null || b == null) return l;
            // Layers whose copy count already matches are reused; e.g. the fill rebuilds when the
            // soft edge toggles between 1 and 2 copies.
            if (l != null && l.Copies == copies) return l;
            if (l != null) { foreach (Mesh m in l.Mesh) if (m != null) Destroy(m); Destroy(l.Root); }
            return MakeLayer(name, b, mat, copies, order, z);
        }

        // UVs of a solid glyph, measured once per font, for the flat meshes.
        static bool solidOk;
        /// <summary>
        /// Font the solid UV was measured for; PrepareMaterials and ResetMaterials clear it so the
        /// next use measures again.
        /// </summary>
        static TMP_FontAsset solidFor;
        static Material solidFont;
        static Vector4 solidUv, solidUv1;

        /// <summary>
        /// Measures the atlas UV at the centre of a rendered solid dot, cached per font; the
        /// result, success or failure, is reused until the font or the materials change.
        /// </summary>
        bool PrepareSolid()
        {
            // A failed measurement is remembered too, so flat meshes are not attempted again for
            // the same font.
            if (solidFor == Font) return solidOk;
            solidFor = Font; solidOk = false;
            var probe = new GameObject("Solid probe");
            probe.transform.SetParent(transform, false);
            try
            {
                var t = probe.AddComponent<TextMeshPro>();
                t.font = Font;
                // Rendered with the plain material so the probe uses the same atlas the flat
                // meshes will sample.
                t.fontSharedMaterial = plainMat;
                t.fontSize = 10;
                t.richText = false;
                t.text = "●";
                t.ForceMeshUpdate(true, true);
                var info = t.textInfo;
                if (info.characterCount > 0 && info.characterInfo[0].isVisible)
                {
                    TMP_CharacterInfo ch = info.characterInfo[0];
                    int mi = ch.materialReferenceIndex, vi = ch.vertexIndex;
                    Vector4[] u0 = info.meshInfo[mi].uvs0;
                    if (u0 != null && vi + 3 < u0.Length)
                    {
                        // Midpoint of opposite UV corners lies inside the dot, where the glyph is
                        // fully solid.
                        solidUv = (u0[vi] + u0[vi + 2]) * 0.5f;
                        var list = new List<Vector4>();
                        if (info.meshInfo[mi].mesh != null) info.meshInfo[mi].mesh.GetUVs(1, list);
                        // Falls back to zero when the mesh has no second UV channel.
                        solidUv1 = vi < list.Count ? list[vi] : Vector4.zero;
                        Material[] fm = t.fontSharedMaterials;
                        solidFont = fm != null && mi < fm.Length ? fm[mi] : info.meshInfo[mi].material;
                        solidOk = solidFont != null;
                    }
                }
            }
            catch { solidOk = false; }
            // Destroy is deferred to the end of the frame, after the values are read.
            Destroy(probe);
            return solidOk;
        }

        /// <summary>
        /// Builds a mesh of `verts` vertices that all sample the solid-dot UV, so each triangle
        /// draws in its vertex colours alone; returns null when the plain material or the probe is
        /// unavailable.
        /// </summary>
        Flat MakeFlat(string name, Transform parent, int verts, int[] tris, int order, float z)
        {
            // Callers must handle null: bar and scrim stay null and are retried the next time they
            // are wanted.
            if (plainMat == null || !PrepareSolid()) return null;
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0, 0, z);
            go.layer = main.Tmp.gameObject.layer;
            var v = new Vector3[verts]; var col = new Color32[verts]; var uv = new Vector4[verts];
            var uv1 = new Vector4[verts]; var nrm = new Vector3[verts];
            // Colours stay transparent until the caller writes them.
            for (int i = 0; i < verts; i++) { uv[i] = solidUv; uv1[i] = solidUv1; nrm[i] = new Vector3(0, 0, -1); }
            var mesh = new Mesh { name = name };
            mesh.MarkDynamic();
            mesh.vertices = v; mesh.SetUVs(0, uv); mesh.SetUVs(1, uv1); mesh.normals = nrm;
            mesh.colors32 = col; mesh.triangles = tris;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = VariantFor(plainMat, solidFont);
            r.sortingOrder = order;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return new Flat { Go = go, Mesh = mesh, R = r, V = v, C = col };
        }

        /// <summary>
        /// Builds everything for one line: text objects, layout, glyph snapshots, spans and timing
        /// tables, then draws an initial frame.
        /// </summary>
        public void Setup(LyricLine line, LyricStyle style)
        {
            Line = line; this.style = style;
            // The dots line skips conversion and karaoke timing.
            isDots = line.Text == DotsText;
            // Glyphs follow the converted text only when it has the same length as the original,
            // so source indices still match the timing tables.
            string glyphs = isDots ? line.Text : Same(line.Text, Convert(line.Text));
            // Per-line seed for the hash streams, so wiggles and smoke differ between lines with
            // different text.
            seed = line.Text.GetHashCode();
            // Uses the overlay material only when SetOverlay was called with true before this and
            // the material exists.
            var t = MakeText("Line", overlay && overlayMat != null ? overlayMat : mainMat);
            // Wide spacing keeps the three dots apart.
            if (isDots) t.characterSpacing = 40f;
            Layout(t, glyphs, 15f);
            // Falls back to the font size when there is no line info or its height is not
            // positive.
            LocalLineHeight = t.textInfo.lineCount > 0 ? t.textInfo.lineInfo[0].lineHeight : t.fontSize;
            if (LocalLineHeight <= 0) LocalLineHeight = t.fontSize;
            Vector2 lb = t.textBounds.size;
            float w = lb.x, h = lb.y;
            // The translation is stacked below the line and both are centred together around the
            // object's origin.
            if (style.Translation && !string.IsNullOrEmpty(line.Translation))
            {
                // Translation scale is limited to [0.4, 1].
                float tsc = Mathf.Clamp(style.TranslationScale, 0.4f, 1f);
                // Wrap the translation so the stack fits even when it runs
                // much wider than the original.
                var tr = MakeText("Translation", trMat != null ? trMat : mainMat);
                // Because the translation is later scaled by tsc, its wrap cap is widened: tsc 0.5
                // gives 15 * 1.32 = 19.8 line heights, and spacing 10 multiplies that by 1.2.
                Layout(tr, Convert(line.Translation), 15f * Mathf.Max(1f, 0.66f / tsc)
                    * (1f + 0.02f * Mathf.Max(0, style.Spacing)));
                tr.transform.localScale = Vector3.one * tsc;
                // Bounds are scaled to match the transform's scale.
                Vector2 tlb = tr.textBounds.size * tsc;
                float gap = LocalLineHeight * 0.15f;
                // E.g. h 10, gap 1.5, translation height 5: off = -9 and shift = 3.25, so the line
                // sits at 3.25 and the translation at -5.75, its top 8.25 above and bottom 8.25
                // below the origin.
                float off = -(h / 2f + gap + tlb.y / 2f);
                float shift = (gap + tlb.y) / 2f;
                t.transform.localPosition = new Vector3(0, shift, 0);
                tr.transform.localPosition = new Vector3(0, off + shift, 0);
                w = Mathf.Max(w, tlb.x);
                h += gap + tlb.y;
                // Salt 1000 keeps translation glyph i from wiggling exactly like main glyph i.
                this.tr = MakeBlock(tr, 1000);
            }
            // Never smaller than one line height in either direction.
            LocalSize = new Vector2(Mathf.Max(w, LocalLineHeight), Mathf.Max(h, LocalLineHeight));
            main = MakeBlock(t, 0);
            int n = main.N;
            // Sized by main's glyph count, not by the string length.
            cProgress = new float[n]; cGlow = new float[n]; cSing = new float[n]; cSung = new float[n];
            cTravel = new float[n]; cFlick = new float[n];
            cSpanStart = new float[n]; cSpanEnd = new float[n]; cOrigin = new float[n]; cQuadLeft = new float[n]; cQuadRight = new float[n];
            // Em size in local units: the font size for orthographic text, a tenth of it
            // otherwise.
            em = t.fontSize * (t.isOrthographic ? 1f : 0.1f);
            // Lays the glyphs end to end on a wipe axis by summing advances; e.g. advances 5 and 6
            // give spans [0, 5] and [5, 11] and sEnd 11.
            float acc = 0;
            for (int i = 0; i < n; i++)
            {
                TMP_CharacterInfo ch = t.textInfo.characterInfo[i];
                float adv = Mathf.Max(0, ch.xAdvance - ch.origin);
                cFlick[i] = 1f;
                cOrigin[i] = ch.origin;
                // Each span is at least 0.001 wide, so a zero-advance glyph still has a span to
                // interpolate over.
                cSpanStart[i] = acc; cSpanEnd[i] = acc + Mathf.Max(1e-3f, adv);
                if (main.Vis[i])
                {
                    Vector3[] v = main.Cache[main.Mat[i]].vertices;
                    cQuadLeft[i] = v[main.Vi[i]].x;
                    cQuadRight[i] = v[main.Vi[i] + 2].x;
                }
                acc += adv;
            }
            // At least 0.001, as it is used as a divisor.
            sEnd = Mathf.Max(1e-3f, acc);
            Bounds b = t.textBounds;
            // The gradient spans the text bounds, so u = 0 at the left edge and 1 at the right.
            gradMinX = b.min.x; gradSpanX = Mathf.Max(0.001f, b.size.x);
            // Placed relative to the main text's bounds, so the bar stays under the line itself.
            barY = b.min.y - 0.1f * em;
            // SpreadWipe reads appearMs and durMs, so BuildTimes must run first.
            BuildTimes(line, glyphs);
            SpreadWipe(glyphs);
            // Lines shorter than 400 ms are treated as 400 ms long.
            lineDurMs = Mathf.Max(400, line.EndMs - line.TimeMs);
            singEndMs = 0f; firstAtMs = float.MaxValue;
            // Each glyph counts as singing for at least 220 ms: start 1000 with duration 100 gives
            // an end of 1220.
            for (int i = 0; i < appearMs.Length; i++)
            {
                singEndMs = Mathf.Max(singEndMs, appearMs[i] + Mathf.Max(durMs[i], 220));
                firstAtMs = Mathf.Min(firstAtMs, appearMs[i]);
            }
            // The first frame draws the dots unlit, or a normal line at a time long before it
            // starts; doneFrame is still at its initial value, so Settled cannot skip it.
            if (isDots) AnimateDots(0, 9999);
            else Animate(line.TimeMs - 100000);
        }

        // Keeps the measured glyphs and the presented ones on the same
        // indices, which the per-glyph tables are built on.
        static string Same(string original, string converted)
            => converted == null || converted.Length != original.Length ? original : converted;

        /// <summary>
        /// Hides every renderer below this object, including inactive ones, unless its object or
        /// its parent's name starts with `keep`; null turns them all back on.
        /// </summary>
        public void DebugOnly(string keep)
        {
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                r.forceRenderingOff = keep != null && !r.gameObject.name.StartsWith(keep)
                    && !(r.transform.parent != null && r.transform.parent.name.StartsWith(keep));
        }

        /// <summary>
        /// Builds a one-line text of layout values, sweep state, per-glyph sung and progress values
        /// and fill renderer details, for inspection.
        /// </summary>
        public string Describe()
        {
            string d = "em " + em + " llh " + LocalLineHeight + " barY " + barY
                     + " gradX " + gradMinX + "+" + gradSpanX
                     + " mainPos " + (main != null ? main.Tmp.transform.localPosition.ToString("F2") : "-")
                     + " solidUv " + solidUv.ToString("F4") + " uv1 " + solidUv1.ToString("F4")
                     + " solidMat " + (solidFont != null ? solidFont.name : "none");
            // Vertices 0 and 2 are corners of the faint span, vertex 6 the far top corner of the
            // played span.
            if (bar != null) d += " bar " + bar.V[0].ToString("F2") + " " + bar.V[2].ToString("F2")
                + " " + bar.V[6].ToString("F2") + " colours " + bar.C[0] + " " + bar.C[4] + " shown " + bar.Shown;
            d += " soft " + softEdge + " sweep " + sweep.ToString("F2") + "/" + sEnd.ToString("F2")
               + " feather " + feather.ToString("F2") + " sung";
            for (int i = 0; i < cSung.Length; i++) d += " " + cSung[i].ToString("F2")
                + (i < cProgress.Length ? "|" + cProgress[i].ToString("F2") : "");
            if (fill != null) { d += " fill shown " + fill.Shown + " copies " + fill.Copies;
                for (int i = 0; i < fill.R.Length; i++)
                {
                    MeshRenderer r = fill.R[i];
                    if (r == null) { d += " [r" + i + " null]"; continue; }
                    Material m = r.sharedMaterial;
                    d += " [r" + i + " on " + r.enabled + "/" + r.gameObject.activeInHierarchy
                       + " order " + r.sortingOrder
                       + " mat " + (m != null ? m.name + " q" + m.renderQueue + " face "
                            + m.GetColor(ShaderUtilities.ID_FaceColor) + " kw "
                            + string.Join(",", m.shaderKeywords) + " tex "
                            + (m.GetTexture(ShaderUtilities.ID_MainTex) != null ? m.GetTexture(ShaderUtilities.ID_MainTex).name : "none") : "none")
                       + " verts " + (fill.Mesh[i] != null ? fill.Mesh[i].vertexCount + " bounds " + fill.Mesh[i].bounds.size.ToString("F2") : "-") + "]";
                }
                var mr = main.Tmp.GetComponent<MeshRenderer>();
                if (mr != null) d += " main order " + mr.sortingOrder + " q" + (mr.sharedMaterial != null ? mr.sharedMaterial.renderQueue + " " + mr.sharedMaterial.name : "-")
                    + " tex " + (mr.sharedMaterial != null && mr.sharedMaterial.GetTexture(ShaderUtilities.ID_MainTex) != null ? mr.sharedMaterial.GetTexture(ShaderUtilities.ID_MainTex).name : "none");
                // Shows the fill layer's vertices and UVs of the first glyph when that material
                // has a mesh.
                if (main.Vi.Length > 0 && main.Mat[0] < fill.V.Length && fill.V[main.Mat[0]] != null)
                {
                    int vi0 = main.Vi[0];
                    d += " v0 " + fill.V[main.Mat[0]][vi0].ToString("F2") + " " + fill.V[main.Mat[0]][vi0 + 2].ToString("F2")
                       + " u0 " + fill.U[main.Mat[0]][vi0].ToString("F3") + " " + fill.U[main.Mat[0]][vi0 + 2].ToString("F3");
                }
                if (main.Vi.Length > 0 && fill.C != null && main.Mat[0] < fill.C.Length && fill.C[main.Mat[0]] != null)
                {
                    int vi0 = main.Vi[0]; Color32[] c = fill.C[main.Mat[0]];
                    d += " c0 " + c[vi0] + " " + c[vi0 + 1];
                }
            } else d += " fill none";
            d += " colour " + style.Color + " grad0 " + (style.Gradient != null && style.Gradient.Length > 0 ? style.Gradient[0].ToString() : "-");
            if (tr != null) d += " trPos " + tr.Tmp.transform.localPosition.ToString("F2") + " trLines " + tr.Tmp.textInfo.lineCount;
            return d;
        }

        /// <summary>
        /// Resets the last-rebuild frame so the next Animate cannot be skipped by Settled.
        /// </summary>
        public void BuildAll() { doneFrame = long.MinValue; }
        public float Revealed { get; private set; }
        /// <summary>
        /// Negative infinity marks that no glyph has started its wipe.
        /// </summary>
        float sweep = float.NegativeInfinity, feather = 1f, em = 10f;

        // Text wider than `widest` line heights is wrapped into balanced lines.
        void Layout(TextMeshPro t, string text, float widest = 15f)
        {
            // Always measures with wrapping off first so preferredWidth is the single-line width.
            t.text = text;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.ForceMeshUpdate(true, true);
            // The first line's height, or the font size when there is none.
            float lh = t.textInfo.lineCount > 0 ? t.textInfo.lineInfo[0].lineHeight : t.fontSize;
            float one = t.preferredWidth;
            float cap = lh * widest;
            if (one > cap)
            {
                // E.g. width 40 with line height 1: cap 15, 3 lines, box width 40 / 3 + 1.2 ≈
                // 14.53, so the lines come out about equal.
                int lines = Mathf.CeilToInt(one / cap);
                t.rectTransform.sizeDelta = new Vector2(one / lines + lh * 1.2f, 20);
                t.textWrappingMode = TextWrappingModes.Normal;
                t.ForceMeshUpdate(true, true);
            }
        }

        /// <summary>
        /// Fills start time and duration per source character, from the word timings when present,
        /// otherwise by spreading character groups evenly over the line.
        /// </summary>
        void BuildTimes(LyricLine line, string text)
        {
            // At least one entry, so later clamped lookups work for empty text.
            appearMs = new float[Mathf.Max(1, text.Length)];
            durMs = new float[appearMs.Length];
            wordTimed = line.Words != null && line.Words.Count > 0;
            if (wordTimed)
            {
                // owner maps each position in the concatenated word texts to its word index.
                var owner = new List<int>(text.Length + 4);
                int first = -1, c = 0;
                for (int w = 0; w < line.Words.Count; w++)
                {
                    string ws = line.Words[w].Text;
                    for (int j = 0; j < ws.Length; j++)
                    {
                        char ch = ws[j];
                        if (first < 0 && !char.IsWhiteSpace(ch)) first = c;
                        owner.Add(w); c++;
                    }
                }
                // Words made only of whitespace leave first at 0.
                if (first < 0) first = 0;
                for (int i = 0; i < text.Length && owner.Count > 0; i++)
                {
                    // The line text is aligned to the words' text after leading whitespace, e.g.
                    // words " Hi" and " there" give first = 1, so text[0] = 'H' maps to word 0;
                    // positions past the end reuse the last owner.
                    int k = Mathf.Clamp(i + first, 0, owner.Count - 1);
                    LyricWord wd = line.Words[owner[k]];
                    // Times are relative to the line start and never negative; durations are at
                    // least 80 ms.
                    appearMs[i] = Mathf.Max(0, wd.StartMs - line.TimeMs);
                    durMs[i] = Mathf.Max(80, wd.DurMs);
                }
                return;
            }
            // Without word timing, groups are runs of characters below 0x2E80 up to whitespace, or
            // pairs of characters at or above it; whitespace belongs to no group and keeps time 0
            // and duration 0.
            var groups = new List<KeyValuePair<int, int>>();
            for (int i = 0; i < text.Length; )
            {
                if (char.IsWhiteSpace(text[i])) { i++; continue; }
                int start = i;
                // Takes two characters at once, whatever the second one is.
                if (text[i] >= 0x2E80) i = Math.Min(text.Length, i + 2);
                else while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] < 0x2E80) i++;
                groups.Add(new KeyValuePair<int, int>(start, i - start));
            }
            // E.g. a 2000 ms line with 3 groups: min(1400, 900) = 900 ms in total.
            float spread = Mathf.Min(Mathf.Max(400, line.EndMs - line.TimeMs) * 0.7f, groups.Count * 300f);
            for (int g = 0; g < groups.Count; g++)
            {
                // Groups start evenly: 0, 300 and 600 ms in that example, each lasting 300 ms.
                float at = groups.Count > 1 ? spread * g / groups.Count : 0;
                for (int k = groups[g].Key; k < groups[g].Key + groups[g].Value; k++)
                {
                    appearMs[k] = at;
                    durMs[k] = spread / Math.Max(1, groups.Count);
                }
            }
        }

        /// <summary>
        /// Divides each run of consecutive characters sharing one start and duration among its
        /// non-space letters, so letters wipe one after another rather than all at once.
        /// </summary>
        void SpreadWipe(string text)
        {
            int n = appearMs.Length;
            wipeAt = new float[n]; wipeDur = new float[n]; wipeEndMs = 0f;
            for (int i = 0; i < n; )
            {
                int e = i, letters = 0;
                // Finds the run end e and counts its letters; an index past the text (empty text)
                // counts as a letter.
                for (; e < n && appearMs[e] == appearMs[i] && durMs[e] == durMs[i]; e++)
                    if (e >= text.Length || !char.IsWhiteSpace(text[e])) letters++;
                int seen = 0;
                for (int k = i; k < e; k++)
                {
                    bool space = k < text.Length && char.IsWhiteSpace(text[k]);
                    // E.g. 4 letters at 1000 ms lasting 400: wipeAt 1000, 1100, 1200 and 1300,
                    // each lasting 100.
                    wipeAt[k] = appearMs[i] + (letters > 0 ? durMs[i] * seen / letters : 0);
                    wipeDur[k] = space || letters == 0 ? 0 : durMs[i] / letters;
                    // Spaces get a zero-length wipe and do not advance the letter count or the end
                    // time.
                    if (!space) { seen++; wipeEndMs = Mathf.Max(wipeEndMs, wipeAt[k] + wipeDur[k]); }
                }
                i = e;
            }
        }

        /// <summary>
        /// Turns wipe timing into cSung per glyph: a copy of cProgress without a soft edge,
        /// otherwise the glyph's coverage by a feathered front moving along the span axis.
        /// </summary>
        void ComputeSweep(float rel)
        {
            Block b = main; int n = b.N;
            if (!softEdge)
            {
                // Without a soft edge the sweep is marked unset, which Extras and the fill rely
                // on.
                for (int i = 0; i < n; i++) cSung[i] = cProgress[i];
                sweep = float.NegativeInfinity;
                return;
            }
            // Feather width in em units, at least 0.02 em.
            float fw = Mathf.Max(0.02f, style.Feather) * em;
            float front = float.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                if (!b.Vis[i]) continue;
                int k = b.Src[i];
                // Source indices are clamped into the timing table.
                if (k < 0) k = 0; else if (k >= wipeAt.Length) k = wipeAt.Length - 1;
                float at = wipeAt[k], dur = Mathf.Max(1, wipeDur[k]);
                // Each glyph moves the wipe front across its own span [cSpanStart, cSpanEnd] during its wipe
                // time. The front is the furthest point reached by any glyph, so an early finish
                // on a later glyph drags the front forward.
                if (rel >= at + dur) front = Mathf.Max(front, cSpanEnd[i]);
                else if (rel > at) front = Mathf.Max(front, Mathf.Lerp(cSpanStart[i], cSpanEnd[i], (rel - at) / dur));
            }
            // Once all wipes are done the front keeps going past sEnd by up to one feather over
            // 250 ms, so the last glyphs reach full coverage.
            if (rel >= wipeEndMs) front = sEnd + fw * Mathf.Clamp01((rel - wipeEndMs) / 250f);
            sweep = front; feather = fw;
            // cSung = (edge - glyph mid) / feather, clamped: feather 2 and front 10 give edge
            // 10.5, so a glyph centred at 9.5 gets 0.5 and one at 8.5 gets 1.
            float edge = front + SweepLead * fw;
            for (int i = 0; i < n; i++)
                cSung[i] = float.IsNegativeInfinity(front) ? 0f
                    : Mathf.Clamp01((edge - (cSpanStart[i] + cSpanEnd[i]) * 0.5f) / fw);
        }

        /// <summary>
        /// Fills a block's wiggle values once per wiggle frame and style version; Finish adds them
        /// to every glyph.
        /// </summary>
        void Wiggles(Block b, long frame)
        {
            // Values hold steady within a wiggle frame, so wiggles step at WiggleFps rather than
            // every rendered frame.
            if (b.WFrame == frame && b.WVersion == style.Version) return;
            b.WFrame = frame; b.WVersion = style.Version;
            // With wiggle off the loop writes neutral values, so turning it off clears earlier
            // ones.
            bool wiggle = style.Wiggle && style.WiggleAmount > 0.001f;
            float amount = style.WiggleAmount, unit = LocalLineHeight;
            for (int i = 0; i < b.N; i++)
            {
                if (!wiggle)
                {
                    b.WRot[i] = 0; b.WX[i] = 0; b.WY[i] = 0; b.WS[i] = 1;
                    continue;
                }
                // Each hash is in [-1, 1): rotation up to ±4.5 degrees, x ±0.025 and y ±0.045 line
                // heights, scale ±5%, all times the amount.
                int s = i + b.Salt;
                b.WRot[i] = Hash(s, frame, 1, seed) * 4.5f * amount;
                b.WX[i] = Hash(s, frame, 2, seed) * 0.025f * amount * unit;
                b.WY[i] = Hash(s, frame, 3, seed) * 0.045f * amount * unit;
                b.WS[i] = 1f + Hash(s, frame, 4, seed) * 0.05f * amount;
            }
        }

        // ------------------------------------------------------- motion

        static float OutBack(float x) { float c = Mathf.Clamp01(x) - 1f; return 1f + 2.25f * c * c * c + 1.25f * c * c; }

        /// <summary>
        /// Travel envelope over x: ramps up to 1 by 0.15, holds until 0.6, falls to 0 at 1.3, and
        /// is 0 outside (0, 1.3); e.g. 0.95 gives 0.5.
        /// </summary>
        static float TravelCurve(float x)
        {
            if (x <= 0f || x >= 1.3f) return 0f;
            if (x < 0.15f) return x / 0.15f;
            if (x < 0.6f) return 1f;
            return 1f - (x - 0.6f) / 0.7f;
        }

        /// <summary>
        /// Seconds until the last glyph finishes its intro: 0.55 for Focus, about 0.7 for Type,
        /// 0.46 for the rest.
        /// </summary>
        float IntroTotal => style.Intro == LyricIntro.Focus ? 0.55f
            : (style.Intro == LyricIntro.Type ? 0.39999998f : IntroSpread) + IntroDur;

        // Skips the rebuild when nothing that feeds the line's look has
        // changed since the last one.
        bool Settled(float rel, long frame, float overall)
        {
            // The intro is not yet 0.2 s past its end, or an outro is running.
            if (IntroT < IntroTotal + 0.2f || OutroT >= 0f) return false;
            // The line is active from 80 ms before its start until 700 ms after singing ends.
            if (rel > -80f && rel < singEndMs + 700f) return false;
            // A new wiggle frame or a change in overall opacity forces a rebuild.
            if (frame != doneFrame || overall != doneOverall) return false;
            // Crossing the line start changes the look even outside the active window.
            if ((rel < 0) != (doneRel < 0)) return false;
            if (doneStyle != style.Version) return false;
            if (Mathf.Abs(Focus - doneFocus) > 0.0005f) return false;
            // The shine band moves with time while the line is sung and focused.
            if (style.Shine && rel >= 0 && Focus > 0.01f) return false;
            // The rainbow hue moves with time for karaoke effects.
            if (rel >= 0 && style.Fill == SungFill.Rainbow && style.Effect != LyricEffect.Pop) return false;
            // Smoke still settling or the ghost still fading.
            if (Scatter > 0 || Mathf.Abs(ghostLevel - (ShowGhost ? 1f : 0f)) > 0.001f) return false;
            // A body within 0.6 of the line's bounding sphere may start smoke.
            if (style.Smoke && !Solid && Bodies.Count > 0 && BodyNear(0.6f)) return false;
            return true;
        }

        /// <summary>
        /// Tests whether any body's capsule comes within margin of a sphere around the line, sized
        /// from half the LocalSize diagonal times the x scale.
        /// </summary>
        bool BodyNear(float margin)
        {
            Vector3 c = transform.position;
            // Only the x component of the world scale is used for the radius.
            float rr = LocalSize.magnitude * 0.5f * transform.lossyScale.x + margin;
            for (int i = 0; i < Bodies.Count; i++)
            {
                Capsule b = Bodies[i];
                if ((Closest(b, c) - c).sqrMagnitude < (rr + b.R) * (rr + b.R)) return true;
            }
            return false;
        }

        /// <summary>
        /// Nearest point on the capsule's segment to p.
        /// </summary>
        static Vector3 Closest(Capsule c, Vector3 p)
        {
            Vector3 ab = c.B - c.A;
            float d2 = ab.sqrMagnitude;
            // The projection is clamped to [0, 1]; a segment shorter than about 0.001 collapses to
            // A.
            float tt = d2 < 1e-6f ? 0f : Mathf.Clamp01(Vector3.Dot(p - c.A, ab) / d2);
            return c.A + ab * tt;
        }

        /// <summary>
        /// Per-frame update of a normal line from the song position; the order of steps below
        /// matters.
        /// </summary>
        public void Animate(long songMs)
        {
            if (main == null || isDots) return;
            // Milliseconds since the line's start, negative before it.
            float rel = songMs - Line.TimeMs;
            now = Time.unscaledTime; dt = Time.unscaledDeltaTime;
            // Wiggle frame number; constant 0 when wiggle is off.
            long frame = style.Wiggle ? (long)(now * Mathf.Max(1, style.WiggleFps)) : 0;
            // Both alpha inputs are clamped before multiplying.
            float overall = Mathf.Clamp01(FadeAlpha) * Mathf.Clamp01(YieldAlpha);
            if (Settled(rel, frame, overall))
            {
                Skipped++;
                return;
            }
            Updated++;
            doneFrame = frame; doneOverall = overall; doneRel = rel;
            doneStyle = style.Version; doneFocus = Focus;
            scatterSum = 0; scatterN = 0;
            // Uses a wider 1.2 margin than Settled's 0.6 and stays on while anything is still
            // scattered, so glyphs can drift back.
            smokeLive = Scatter > 0
                || (style.Smoke && !Solid && Bodies.Count > 0 && BodyNear(1.2f));

            float blur = 0f, size = 1f;
            // Distances below are in line heights.
            float unit = LocalLineHeight;
            // Depth of field with Dof 1 and Focus 0 gives blur 0.55, opacity times 0.7 and size
            // times 0.97; full focus leaves them unchanged.
            if (style.Dof > 0f)
            {
                float amt = Mathf.Min(1f, style.Dof);
                float away = 1f - Mathf.Clamp01(Focus);
                blur = Mathf.Min(0.9f, 0.55f * style.Dof * away);
                overall *= 1f - 0.3f * amt * away;
                size *= 1f - 0.03f * amt * away;
            }
            // Focus intro eases in over FocusIn seconds, from blurred and 95% size to sharp and
            // full size.
            if (style.Intro == LyricIntro.Focus && IntroT < FocusIn)
            {
                float f = Sine(IntroT / FocusIn);
                overall *= f;
                blur = Mathf.Max(blur, 1f - f);
                size *= Mathf.Lerp(0.95f, 1f, f);
            }
            // Blur outro: fades, blurs and grows by up to 4% over FocusIn seconds.
            if (style.Outro == LyricOutro.Blur && OutroT >= 0f)
            {
                float f = Mathf.Clamp01(OutroT / FocusIn);
                overall *= 1f - f;
                blur = Mathf.Max(blur, f);
                size *= 1f + 0.04f * f;
            }
            LineScale = size;
            // Blur moves opacity from the sharp face to the soft layer.
            float shade = blur <= 0.001f ? 0f
                : overall * Mathf.Pow(Mathf.Clamp01(blur), 0.7f);
            // E.g. blur 0.5 and overall 1: the soft layer gets 0.5^0.7 ≈ 0.62 and the sharp face
            // 0.5^1.5 ≈ 0.35.
            float front = blur <= 0.001f ? overall
                : overall * Mathf.Pow(1f - Mathf.Clamp01(blur), 1.5f);
            // Every effect except Pop is treated as karaoke.
            bool karaoke = style.Effect != LyricEffect.Pop;
            // A soft edge needs karaoke and a feather above 0.001.
            softEdge = karaoke && style.Feather > 0.001f;
            // Wiggles must be filled before ComputeMain, since Finish reads them.
            Wiggles(main, frame);
            int shown = 0, total = 0; bool anySung = false;
            // The order matters. ComputeMain fills cProgress and the per-glyph transforms, ComputeSweep
            // turns those into cSung, and every later write reads both.
            ComputeMain(rel, karaoke, ref shown, ref total, ref anySung);
            // Fraction of visible glyphs past half progress; 1 when there are none.
            Revealed = total > 0 ? (float)shown / total : 1f;
            ComputeSweep(rel);
            WriteMain(front, karaoke);

            // ------------------------------------------------- sung fill
            // A soft edge adds a second copy for the band under the feather.
            bool wantFill = karaoke && anySung && front > 0.001f;
            // Two copies only when the soft edge is on.
            int copies = softEdge ? 2 : 1;
            // Sorting order 2 puts the fill over the main text.
            fill = Ensure(fill, wantFill, "Sung", main, fillMat, copies, 2, -0.004f * unit);
            if (fill != null)
            {
                fill.Show(wantFill);
                if (wantFill) WriteFill(fill, front, false);
            }
            // Rim only for the Neon skin, with sorting order 1 under the fill.
            bool wantRim = wantFill && style.Skin == LyricSkin.Neon;
            rim = Ensure(rim, wantRim, "Rim", main, rimMat, copies, 1, -0.002f * unit);
            if (rim != null) { rim.Show(wantRim); if (wantRim) WriteFill(rim, front, true); }

            // ----------------------------------------------- depth sides
            bool wantSides = style.DepthLayers > 0 && anySung && front > 0.001f && sideMat != null;
            // Unlike Ensure, a layer that is not wanted is kept; it is rebuilt only when the depth
            // count changes.
            if (wantSides && (sides == null || sides.Copies != style.DepthLayers))
            {
                if (sides != null)
                {
                    foreach (Mesh m in sides.Mesh) if (m != null) Destroy(m);
                    Destroy(sides.Root);
                }
                // Sorting order -1 draws the sides behind the text.
                sides = MakeLayer("Side", main, sideMat, style.DepthLayers, -1, 0f);
            }
            if (sides != null) { sides.Show(wantSides); if (wantSides) WriteSides(front, karaoke); }

            // ---------------------------------------------- under light
            // Two shadow copies and three halo copies under the glyphs.
            bool wantSoft = style.Halo > 0.001f || style.HaloTravel > 0.001f;
            // A drop shadow needs both size and strength.
            bool wantDrop = style.ShadowSize > 0.001f && style.Shadow > 0.001f;
            bool underLit = (wantSoft || wantDrop) && front > 0.001f;
            // Sorting order -3 puts the under layer beneath the text and sides.
            under = Ensure(under, underLit, "Under", main, haloMat, UnderCopies, -3, 0.012f * unit);
            if (under != null) { under.Show(underLit); if (underLit) WriteUnder(front, wantSoft, wantDrop, rel); }

            // --------------------------------------------------- soft edge
            bool wantBlur = shade > 0.001f;
            // The soft layer draws the blurred copy with order 1 when the blur moves opacity off
            // the sharp face.
            softL = Ensure(softL, wantBlur, "Soft", main, softMat, 1, 1, -0.001f * unit);
            if (softL != null)
            {
                softL.Show(wantBlur);
                if (wantBlur) WriteSoft(softL, main, shade, blur, true, style.Color);
            }
            // Shine runs only while the line plays and no outro is running.
            bool wantShine = style.Shine && karaoke && anySung && front > 0.001f && rel >= 0 && OutroT < 0f;
            shine = Ensure(shine, wantShine, "Shine", main, plainMat, 2, 3, -0.006f * unit);
            if (shine != null) { shine.Show(wantShine); if (wantShine) WriteShine(front); }

            // Runs after WriteMain, since the bar reads the sweep and Revealed set above.
            Extras(overall, anySung);
            // Fades at four units a second, so a full fade takes 0.25 s.
            ghostLevel = Mathf.MoveTowards(ghostLevel, ShowGhost ? 1f : 0f, dt * 4f);
            bool wantGhost = ghostLevel > 0.001f && GhostAvailable && ghostMat != null && overall > 0.001f;
            // The ghost layer is built once and never rebuilt.
            if (wantGhost && ghost == null) ghost = MakeLayer("Ghost", main, ghostMat, 1, 0, 0f);
            if (ghost != null) { ghost.Show(wantGhost); if (wantGhost) WriteGhost(overall * style.GhostAlpha * ghostLevel, karaoke); }
            // The translation follows its own simpler path: intro and outro, wiggle and smoke, but
            // no karaoke.
            if (tr != null)
            {
                Wiggles(tr, frame);
                // Trails the main line instead of popping in beside it.
                ComputeFlat(tr, 0.1f);
                // Translation alpha scales the sharp face, soft copy and ghost alike.
                float talpha = style.TranslationAlpha;
                WriteFlat(tr, talpha * front, style.TranslationColor);
                trSoft = Ensure(trSoft, wantBlur, "TranslationSoft", tr, softMat, 1, 1, -0.001f * unit);
                if (trSoft != null) { trSoft.Show(wantBlur); if (wantBlur) WriteSoft(trSoft, tr, talpha * shade, blur, false, style.TranslationColor); }
                if (wantGhost && trGhost == null) trGhost = MakeLayer("TranslationGhost", tr, ghostMat, 1, 0, 0f);
                if (trGhost != null) { trGhost.Show(wantGhost); if (wantGhost) WriteFlatLayer(trGhost, tr, talpha * overall * style.GhostAlpha * ghostLevel, style.TranslationColor); }
            }
            // Mean over every glyph that passed through Smoke this rebuild; 0 when smoke did not
            // run.
            Scatter = scatterN > 0 ? scatterSum / scatterN : 0f;
        }

        /// <summary>
        /// Intro and outro transform of one glyph at fraction u along the line; delay postpones the
        /// intro in seconds.
        /// </summary>
        void Stagger(float u, int index, float delay, out float alpha, out float dy, out float scale, out float rot)
        {
            alpha = 1f; dy = 0f; scale = 1f; rot = 0f;
            float unit = LocalLineHeight;
            float spread = style.Intro == LyricIntro.Type ? 0.39999998f : IntroSpread;
            // E.g. IntroT 0.2 with the default spread: the last glyph has t = (0.2 - 0.16) / 0.3 ≈
            // 0.13, while the first is already at 0.67.
            float t = (IntroT - delay - u * spread) / IntroDur;
            if (t < 1f)
            {
                float x = Mathf.Clamp01(t);
                float c = x - 1f;
                // Curve from 0 at x = 0 to 1 at x = 1 that overshoots above 1 in between.
                float back = 1f + 2.70158f * c * c * c + 1.70158f * c * c;
                switch (style.Intro)
                {
                    // Focus is handled for the whole line in Animate.
                    case LyricIntro.Focus:
                        break;
                    case LyricIntro.Fade:
                        alpha = x * x * (3f - 2f * x);
                        break;
                    case LyricIntro.Zoom:
                        alpha = Mathf.Clamp01(x * 1.8f);
                        scale = 0.3f + 0.7f * back;
                        break;
                    case LyricIntro.Drop:
                        float bounce = 1f - Mathf.Abs(Mathf.Cos(x * Mathf.PI * 1.5f)) * (1f - x) * (1f - x);
                        alpha = Mathf.Clamp01(x * 2.5f);
                        dy = (1f - bounce) * 0.7f * unit;
                        break;
                    case LyricIntro.Type:
                        // Type shows each glyph at once when its turn comes, shrinking from 1.25
                        // times size.
                        alpha = t < 0f ? 0f : 1f;
                        scale = 1f + 0.25f * (1f - x) * (1f - x);
                        break;
                    case LyricIntro.Spin:
                        alpha = Mathf.Clamp01(x * 1.8f);
                        rot = (1f - back) * -70f;
                        scale = 0.6f + 0.4f * back;
                        break;
                    default:
                        alpha = Mathf.Clamp01(x * 1.8f);
                        dy = (back - 1f) * 0.45f * unit;
                        scale = 0.8f + 0.2f * back;
                        break;
                }
            }
            // Intro values are kept and the outro is layered on top.
            if (OutroT < 0f) return;
            // E.g. OutroT 0.2 and u 0.5: (0.2 - 0.07) / 0.36 ≈ 0.36.
            float o = Mathf.Clamp01((OutroT - u * OutroSpread) / OutroDur);
            switch (style.Outro)
            {
                // Blur is handled for the whole line in Animate.
                case LyricOutro.Blur:
                    break;
                case LyricOutro.Fall:
                    alpha *= 1f - o * o;
                    dy -= o * o * 0.7f * unit;
                    // Even and odd glyphs tip in opposite directions.
                    rot += o * 18f * ((index & 1) == 0 ? 1f : -1f);
                    break;
                case LyricOutro.Fade:
                    alpha *= 1f - o;
                    break;
                case LyricOutro.Burst:
                    alpha *= (1f - o) * (1f - o);
                    scale *= 1f + 0.5f * o;
                    break;
                default:
                    alpha *= 1f - o;
                    dy += o * o * 0.5f * unit;
                    scale *= 1f - 0.12f * o * o;
                    break;
            }
        }

        /// <summary>
        /// Scatters a glyph away from a body it touches and lets it drift back, adding to its
        /// offset, rotation, scale and alpha.
        /// </summary>
        void Smoke(Block b, int i, ref Vector3 off, ref float rot, ref float scale, ref float alpha)
        {
            Transform tf = b.Tmp.transform;
            float d = b.SmokeD[i];
            float touch = 0f;
            Vector3 world = Vector3.zero, near = Vector3.zero;
            // Only the first body within SmokeTouch of the glyph centre counts.
            if (style.Smoke && !Solid && Bodies.Count > 0)
            {
                world = tf.TransformPoint(b.Centre[i]);
                for (int k = 0; k < Bodies.Count; k++)
                {
                    Vector3 p = Closest(Bodies[k], world);
                    // Distance from the capsule surface, measured at the glyph centre in world
                    // space.
                    if ((world - p).magnitude - Bodies[k].R < SmokeTouch) { touch = 1f; near = p; break; }
                }
            }
            // A direction is picked only while the glyph is nearly settled, so a glyph already
            // scattering keeps its path.
            if (touch > 0f && d < 0.05f)
            {
                int s = i + b.Salt;
                Vector3 away = world - near;
                // Vertical push is damped to 40% before normalising.
                away.y *= 0.4f;
                // A centre lying on the capsule's axis falls back to the text's forward direction.
                if (away.sqrMagnitude < 0.0001f) away = tf.forward;
                var jitter = new Vector3(Hash(s, 1, 11, seed), Hash(s, 1, 12, seed), Hash(s, 1, 13, seed));
                b.SmokeDir[i] = (away.normalized + Vector3.up * 0.55f + jitter * 0.6f).normalized;
            }
            // At 60 fps the amount climbs about 0.093 a frame (full in 0.18 s) and sinks about
            // 0.009 a frame (1.8 s).
            d = touch > 0f ? Mathf.Min(1f, d + dt / SmokeOut) : Mathf.Max(0f, d - dt / SmokeBack);
            b.SmokeD[i] = d;
            // Settled glyphs add 0 but still count, so Scatter is a mean over all glyphs.
            scatterSum += d; scatterN++;
            if (d <= 0.0001f) return;
            // Smoothstep of the amount for easing.
            float e = d * d * (3f - 2f * d);
            Vector3 drift = new Vector3(Mathf.Sin(now * 1.6f + i * 1.9f), Mathf.Cos(now * 1.25f + i * 1.3f),
                                        Mathf.Sin(now * 1.1f + i * 0.7f)) * (0.22f * e);
            Vector3 move = (b.SmokeDir[i] * 1.45f + Vector3.up * 0.35f) * e + drift;
            // The move is computed in world space and converted into the text's local space.
            off += tf.InverseTransformVector(move);
            rot += Hash(i + b.Salt, 2, 14, seed) * 260f * e + Mathf.Sin(now * 0.9f + i) * 25f * e;
            scale *= 1f + 1.35f * e;
            alpha *= 1f - 0.95f * e;
        }

        /// <summary>
        /// Combines a glyph's motion with smoke and wiggle and stores it for Quad and QuadRange.
        /// </summary>
        void Finish(Block b, int i, float alpha, float scale, float rot, Vector3 off)
        {
            // Smoke runs before the wiggle is added.
            if (smokeLive) Smoke(b, i, ref off, ref rot, ref scale, ref alpha);
            rot += b.WRot[i];
            off.x += b.WX[i]; off.y += b.WY[i];
            scale *= b.WS[i];
            b.A[i] = alpha; b.S[i] = scale; b.Off[i] = off;
            // No rotation skips the trigonometry.
            if (rot == 0f) { b.Cos[i] = 1f; b.Sin[i] = 0f; return; }
            float r = rot * Mathf.Deg2Rad;
            b.Cos[i] = Mathf.Cos(r); b.Sin[i] = Mathf.Sin(r);
        }

        /// <summary>
        /// Computes each visible glyph's progress, glow, singing and travel values and its
        /// transform for this moment.
        /// </summary>
        void ComputeMain(float rel, bool karaoke, ref int shown, ref int total, ref bool anySung)
        {
            Block b = main; int n = b.N;
            float unit = LocalLineHeight;
            // Wave envelope: fades in over the first 300 ms, holds, then fades out over the 500 ms
            // after singing ends.
            float wave = style.Effect == LyricEffect.Wave
                ? Mathf.Clamp01(rel / 300f) * Mathf.Clamp01((singEndMs + 500f - rel) / 500f) : 0f;
            // Float lift grows over the first 650 ms of the line.
            float rise = style.Float && karaoke ? Sine(rel / 650f) * style.FloatAmount * unit : 0f;
            bool longNotes = wordTimed && style.LongNote != LongNote.Off;
            for (int i = 0; i < n; i++)
            {
                if (!b.Vis[i]) continue;
                total++;
                float alpha, dy, scale, rot;
                Stagger(n > 1 ? (float)i / (n - 1) : 0f, i, 0f, out alpha, out dy, out scale, out rot);
                int k = b.Src[i];
                if (k < 0) k = 0; else if (k >= appearMs.Length) k = appearMs.Length - 1;
                float at = appearMs[k], dur = durMs[k], since = rel - at;
                float sc = scale, y = dy;
                if (karaoke)
                {
                    // Progress over at least 60 ms, so very short notes still animate.
                    float p = Mathf.Clamp01(since / Mathf.Max(60f, dur));
                    if (p > 0.5f) shown++;
                    if (p > 0f) anySung = true;
                    // A hop is a half sine over the first 220 ms of the glyph.
                    float hopT = since / 220f;
                    float hop = hopT > 0f && hopT < 1f ? Mathf.Sin(hopT * Mathf.PI) * style.Hop : 0f;
                    if (rise > 0f)
                    {
                        // Each glyph starts lowered by the line's rise and rises into place over a
                        // window of 120 to 450 ms, shorter when the line ends soon after.
                        float w = since / Mathf.Min(450f, Mathf.Max(120f, lineDurMs - at));
                        float s = Sine(w);
                        // Spring blends toward OutBack's overshoot, weighted at most 1.5.
                        if (style.Spring > 0f) s = Mathf.LerpUnclamped(s, OutBack(w), Mathf.Min(1.5f, style.Spring));
                        y -= rise * (1f - s);
                    }
                    y += 0.05f * hop * unit;
                    sc *= 1f + 0.07f * hop;
                    float glow = 0f;
                    // Long notes are only for word timing and durations of at least 700 ms.
                    if (longNotes && dur >= 700f && since > 0f)
                    {
                        bool last = at + dur >= lineDurMs - 40f;
                        float hold = last ? dur * 2f / 3f : dur;
                        float release = last ? dur / 3f : 350f;
                        float swell = (since < hold ? Sine(since / hold) : 1f - Sine((since - hold) / release)) * style.LongAmount;
                        glow = Mathf.Min(1f, swell);
                        // Press never scales by the swell; Swell never lifts; other modes do both.
                        if (style.LongNote != LongNote.Press) sc *= 1f + 0.15f * swell;
                        if (style.LongNote != LongNote.Swell)
                        {
                            y -= 0.11f * swell * unit;
                            if (style.LongNote == LongNote.Press) sc *= 1f + 0.05f * swell;
                        }
                    }
                    if (wave > 0f) y += Mathf.Sin(now * 5.2f - i * 0.62f) * 0.06f * wave * unit;
                    cProgress[i] = p;
                    cGlow[i] = glow;
                    // 1 only while the glyph's own note is sounding.
                    cSing[i] = since >= 0f && since <= dur ? 1f : 0f;
                    cTravel[i] = TravelCurve(since / Mathf.Max(dur, 300f));
                    // For the first 230 ms the glyph blinks, stepping every 38 ms; a hash below
                    // -0.2 dims it to 0.3.
                    cFlick[i] = style.Flicker && since >= 0f && since < 230f
                        ? (Hash(i, (long)(since / 38f), 31, seed) > -0.2f ? 1f : 0.3f) : 1f;
                    Finish(b, i, alpha, sc, rot, new Vector3(0, y, 0));
                }
                else
                {
                    // Pop starts 40 ms early and reaches full about 66 ms after the note starts.
                    float t = (since + 40f) / 170f;
                    float pop = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t * 1.6f));
                    if (pop > 0.5f) shown++;
                    if (pop > 0f) anySung = true;
                    // Punch starts at 1.42 times size and settles to 1 by t = 1 (about 130 ms
                    // after the start).
                    float punch = t >= 0f && t < 1f ? 1f + 0.42f * (1f - t) * (1f - t) : 1f;
                    cProgress[i] = pop;
                    cGlow[i] = 0f;
                    cSing[i] = since >= 0f && since <= dur ? 1f : 0f;
                    cTravel[i] = TravelCurve(since / Mathf.Max(dur, 300f));
                    cFlick[i] = 1f;
                    // Popped glyphs rise from 0.28 line heights below into place.
                    Finish(b, i, alpha * pop, sc * punch, rot, new Vector3(0, y + (1f - pop) * 0.28f * unit, 0));
                }
            }
        }

        /// <summary>
        /// Intro, outro, wiggle and smoke for a block without karaoke, used by the translation.
        /// </summary>
        void ComputeFlat(Block b, float delay)
        {
            int n = b.N;
            for (int i = 0; i < n; i++)
            {
                if (!b.Vis[i]) continue;
                float alpha, dy, scale, rot;
                Stagger(n > 1 ? (float)i / (n - 1) : 0f, i, delay, out alpha, out dy, out scale, out rot);
                Finish(b, i, alpha, scale, rot, new Vector3(0, dy, 0));
            }
        }

        /// <summary>
        /// Colours the ghost copy; in karaoke the left and right edges use different progress, e.g.
        /// progress 0.25 gives a left of 0.5 and a right of 0.
        /// </summary>
        void WriteGhost(float alpha, bool karaoke)
        {
            var b = main; var l = ghost;
            float unplayed = style.UnplayedAlpha;
            for (int i = 0; i < b.N; i++)
            {
                if (!b.Vis[i]) continue;
                int m = b.Mat[i], vi = b.Vi[i];
                // Skips glyphs whose material has no mesh or whose quad lies outside it.
                if (m >= l.V.Length || l.V[m] == null || vi + 3 >= l.Vc[m]) continue;
                Quad(b, i, l.V[m], vi, Vector3.zero);
                var cols = l.C[m];
                float a = b.A[i] * alpha;
                float p = cProgress[i];
                Color32 cl, cr;
                if (karaoke)
                {
                    Color glow = Color.Lerp(style.Color, style.Highlight, 0.35f + 0.65f * cGlow[i]);
                    // The left half colours in over the first half of progress, the right half
                    // over the second.
                    float pl = Mathf.Clamp01(p * 2f), pr = Mathf.Clamp01(p * 2f - 1f);
                    cl = C32(Color.Lerp(style.Color, glow, pl), a * Mathf.Lerp(unplayed, 1f, pl));
                    cr = C32(Color.Lerp(style.Color, glow, pr), a * Mathf.Lerp(unplayed, 1f, pr));
                }
                else cl = cr = C32(Color.Lerp(style.Color, style.Highlight, cSing[i] * 0.65f), a);
                cols[vi] = cl; cols[vi + 1] = cl; cols[vi + 2] = cr; cols[vi + 3] = cr;
            }
            l.Push(false);
        }

        /// <summary>
        /// Writes glyphs directly into the TMP text's own mesh arrays in one flat colour.
        /// </summary>
        void WriteFlat(Block b, float alpha, Color color)
        {
            TMP_MeshInfo[] mis = b.Tmp.textInfo.meshInfo;
            // If TMP's material count differs from the snapshot, the whole write is skipped.
            if (mis.Length != b.Cache.Length) return;
            for (int i = 0; i < b.N; i++)
            {
                if (!b.Vis[i]) continue;
                int m = b.Mat[i], vi = b.Vi[i];
                Vector3[] v = mis[m].vertices; Color32[] col = mis[m].colors32;
                if (v == null || col == null || vi + 3 >= v.Length || vi + 3 >= col.Length) continue;
                Quad(b, i, v, vi, Vector3.zero);
                Color32 c = C32(color, b.A[i] * alpha);
                col[vi] = c; col[vi + 1] = c; col[vi + 2] = c; col[vi + 3] = c;
            }
            PushTmp(b);
        }

        /// <summary>
        /// Same as WriteFlat, but into an extra layer instead of the TMP mesh.
        /// </summary>
        void WriteFlatLayer(Layer l, Block b, float alpha, Color color)
        {
            for (int i = 0; i < b.N; i++)
            {
                if (!b.Vis[i]) continue;
                int m = b.Mat[i], vi = b.Vi[i];
                if (m >= l.V.Length || l.V[m] == null || vi + 3 >= l.Vc[m]) continue;
                Quad(b, i, l.V[m], vi, Vector3.zero);
                Color32 c = C32(color, b.A[i] * alpha);
                var cols = l.C[m]; cols[vi] = c; cols[vi + 1] = c; cols[vi + 2] = c; cols[vi + 3] = c;
            }
            l.Push(false);
        }

        /// <summary>
        /// Draws the dots line: each dot lights in turn as progress goes from 0 to 1, and the whole
        /// fades and grows during the last 450 ms.
        /// </summary>
        public void AnimateDots(float progress, float timeLeftMs)
        {
            if (main == null) return;
            var b = main; TMP_MeshInfo[] mis = b.Tmp.textInfo.meshInfo;
            if (mis.Length != b.Cache.Length) return;
            // Pulse of ±7% with a period of 1.7 s.
            float pulse = 1f + 0.07f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f / 1.7f);
            // Fades linearly over the last 450 ms while growing up to 1.35 times size.
            float fade = timeLeftMs < 450f ? Mathf.Clamp01(timeLeftMs / 450f) : 1f;
            float settle = timeLeftMs < 450f ? 1f + 0.35f * (1f - fade) : 1f;
            float overall = Mathf.Clamp01(FadeAlpha) * Mathf.Clamp01(YieldAlpha) * fade;
            for (int i = 0, seen = 0; i < b.N; i++)
            {
                if (!b.Vis[i]) continue;
                // Progress 0.5 gives the dots 1, 0.5 and 0; the factor 3 matches the three dots.
                float each = Mathf.Clamp01(progress * 3f - seen);
                // A bump peaking at 1.09 times size when a dot is half lit.
                b.S[i] = pulse * settle * (1f + 0.18f * each * (1f - each) * 2f);
                b.Cos[i] = 1f; b.Sin[i] = 0f; b.Off[i] = Vector3.zero;
                int m = b.Mat[i], vi = b.Vi[i];
                Vector3[] v = mis[m].vertices; Color32[] col = mis[m].colors32;
                if (v == null || col == null || vi + 3 >= v.Length || vi + 3 >= col.Length) continue;
                Quad(b, i, v, vi, Vector3.zero);
                Color32 c = C32(Color.Lerp(style.Color, style.Highlight, each), Mathf.Lerp(style.UnplayedAlpha, 1f, each) * overall);
                col[vi] = c; col[vi + 1] = c; col[vi + 2] = c; col[vi + 3] = c;
                seen++;
            }
            PushTmp(b);
            Revealed = 1f;
        }

        /// <summary>
        /// Uploads the TMP text's edited vertex and colour arrays to its meshes.
        /// </summary>
        static void PushTmp(Block b)
        {
            TMP_TextInfo info = b.Tmp.textInfo;
            for (int m = 0; m < info.meshInfo.Length; m++)
            {
                Mesh mesh = info.meshInfo[m].mesh;
                if (mesh == null) continue;
                mesh.vertices = info.meshInfo[m].vertices;
                mesh.colors32 = info.meshInfo[m].colors32;
                mesh.RecalculateBounds();
            }
        }

        /// <summary>
        /// Writes the main TMP mesh: glyph transforms, and the waiting colour in karaoke or a
        /// singing tint for Pop.
        /// </summary>
        void WriteMain(float overall, bool karaoke)
        {
            var b = main;
            TMP_MeshInfo[] mis = b.Tmp.textInfo.meshInfo;
            if (mis.Length != b.Cache.Length) return;
            // Alpha of glyphs not yet sung, rising to 1 as they are sung.
            float unplayed = style.UnplayedAlpha;
            for (int i = 0; i < b.N; i++)
            {
                if (!b.Vis[i]) continue;
                int m = b.Mat[i], vi = b.Vi[i];
                Vector3[] vv = mis[m].vertices;
                Color32[] cols = mis[m].colors32;
                if (vv == null || cols == null || vi + 3 >= vv.Length || vi + 3 >= cols.Length) continue;
                Quad(b, i, vv, vi, Vector3.zero);
                // The main mesh carries the waiting colour; the fill layer
                // draws the sung part over it.
                Color32 c = karaoke
                    ? C32(WaitingColor(i), b.A[i] * overall * Mathf.Lerp(unplayed, 1f, softEdge ? cSung[i] : cProgress[i]))
                    : C32(Color.Lerp(style.Color, style.Highlight, cSing[i] * 0.65f), b.A[i] * overall);
                // All four corners share one colour.
                cols[vi] = c; cols[vi + 1] = c; cols[vi + 2] = c; cols[vi + 3] = c;
            }
            PushTmp(b);
        }

        // -------------------------------------------------------- colour

        static Color At(Color[] g, float u, Color none)
        {
            // No gradient gives the fallback colour, one stop gives that stop.
            if (g == null || g.Length == 0) return none;
            if (g.Length == 1) return g[0];
            // E.g. three stops and u 0.75: t = 1.5, halfway between stops 1 and 2; u 1 picks stop
            // 2 through the clamp below.
            float t = Mathf.Clamp01(u) * (g.Length - 1);
            int i = Mathf.Min((int)t, g.Length - 2);
            return Color.Lerp(g[i], g[i + 1], t - i);
        }

        /// <summary>
        /// Glyph centre position across the text bounds, mapped to about [0, 1].
        /// </summary>
        float GradU(int i) => (main.Centre[i].x - gradMinX) / gradSpanX;

        // Neon's waiting light keeps upcoming glyphs legible without
        // competing with the sung sweep.
        Color WaitingColor(int i) => style.Skin != LyricSkin.Neon ? style.Color
            : Color.Lerp(Color.Lerp(At(style.Gradient, GradU(i), style.Highlight), new Color(0.47f, 0.51f, 0.59f), 0.62f), Color.white, SweepLead);

        /// <summary>
        /// Colour of the sung part at gradient position u, brightened toward white by long-note
        /// glow.
        /// </summary>
        Color SungColor(float u, float glow)
        {
            Color c;
            // Rainbow hue moves with time, shifting 0.12 of a cycle per second.
            if (style.Fill == SungFill.Solid) c = style.Highlight;
            else if (style.Fill == SungFill.Rainbow) c = Color.HSVToRGB(Mathf.Repeat(u * 0.85f - now * 0.12f, 1f), 0.55f, 1f);
            else c = At(style.Gradient, u, style.Highlight);
            // Neon is nearly white regardless of fill or glow.
            if (style.Skin == LyricSkin.Neon) return Color.Lerp(c, Color.white, 0.9f);
            return glow > 0f ? Color.Lerp(c, Color.white, 0.4f * glow) : c;
        }

        /// <summary>
        /// Draws the sung part of each glyph, cropped to what is sung; with a soft edge the second
        /// copy draws the feather band.
        /// </summary>
        void WriteFill(Layer l, float overall, bool rimLayer)
        {
            Block b = main;
            // Split needs two copies and a soft edge; otherwise each glyph is cropped by its own
            // progress.
            bool split = l.Copies > 1 && softEdge;
            float fw = feather;
            float edge = sweep + SweepLead * fw;
            // Solid up to inner, feathered from inner to edge.
            float inner = edge - fw;
            // Vertical gradient applies only to the fill layer outside Neon.
            bool vertical = style.Fill == SungFill.Vertical && !rimLayer && style.Skin != LyricSkin.Neon;
            Color top = Color.white, bottom = Color.white;
            if (vertical)
            {
                Color[] g = style.Gradient;
                top = g != null && g.Length > 0 ? Color.Lerp(g[0], Color.white, 0.35f) : style.Highlight;
                bottom = g != null && g.Length > 0 ? g[g.Length - 1] : style.Highlight;
            }
            for (int i = 0; i < b.N; i++)
            {
                if (!b.Vis[i]) continue;
                int m = b.Mat[i], vi = b.Vi[i];
                if (m >= l.V.Length || l.V[m] == null || vi + 3 >= l.Vc[m]) continue;
                int verts = l.Vc[m]; Color32[] col = l.C[m];
                float solidTo, softTo, fadeL = 1f, fadeR = 1f;
                // Per-glyph crop fractions of its inked width come from the sweep position.
                if (split)
                {
                    // Puts the glyph's inked left edge on the same axis as the sweep. cSpanStart is its
                    // start in summed advances, and the quad's left x minus the pen origin adds
                    // the bearing.
                    float ink = cSpanStart[i] + (cQuadLeft[i] - cOrigin[i]);
                    float gw = Mathf.Max(1e-4f, cQuadRight[i] - cQuadLeft[i]);
                    // E.g. ink 10, width 2, edge 11, feather 1 (inner 10): solid 0, soft 0.5,
                    // fadeL 1 and fadeR 0, so the band fades out over the glyph's left half.
                    solidTo = Mathf.Clamp01((inner - ink) / gw);
                    softTo = Mathf.Clamp01((edge - ink) / gw);
                    fadeL = Mathf.Clamp01((edge - (ink + solidTo * gw)) / fw);
                    fadeR = Mathf.Clamp01((edge - (ink + softTo * gw)) / fw);
                }
                else solidTo = softTo = cProgress[i];
                // Nothing sung yet: both copies are hidden.
                if (softTo <= 0f)
                {
                    Hide(col, vi);
                    if (l.Copies > 1) Hide(col, verts + vi);
                    continue;
                }
                // Flicker dims the sung part along with alpha.
                float a = b.A[i] * overall * cFlick[i];
                Vector3[] src = b.Cache[m].vertices;
                // Quad edges in x, for the gradient positions of the cropped ends.
                float x0 = src[vi].x, x1 = src[vi + 2].x;
                for (int part = 0; part < (split ? 2 : 1); part++)
                {
                    int at = part * verts + vi;
                    float u0 = part == 0 ? 0f : solidTo, u1 = part == 0 ? solidTo : softTo;
                    float aL = part == 0 ? 1f : fadeL, aR = part == 0 ? 1f : fadeR;
                    // An empty part is hidden rather than drawn degenerate.
                    if (u1 <= u0) { Hide(col, at); continue; }
                    // Geometry and atlas UVs are cropped by the same fractions, so the cropped
                    // quad shows the matching slice of the glyph.
                    QuadRange(b, i, l.V[m], at, Vector3.zero, u0, u1, 1f);
                    UvRange(b.Cache[m].uvs0, l.U[m], vi, at, u0, u1);
                    if (vertical)
                    {
                        Color hi = cGlow[i] > 0f ? Color.Lerp(top, Color.white, 0.4f * cGlow[i]) : top;
                        Color lo = cGlow[i] > 0f ? Color.Lerp(bottom, Color.white, 0.4f * cGlow[i]) : bottom;
                        // Bottom corners (0 and 3) take the bottom colour and top corners (1 and
                        // 2) the top one.
                        col[at] = C32(lo, a * aL); col[at + 1] = C32(hi, a * aL);
                        col[at + 2] = C32(hi, a * aR); col[at + 3] = C32(lo, a * aR);
                    }
                    else
                    {
                        float gl = (Mathf.Lerp(x0, x1, u0) - gradMinX) / gradSpanX;
                        float gr = (Mathf.Lerp(x0, x1, u1) - gradMinX) / gradSpanX;
                        Color cl = rimLayer ? At(style.Gradient, gl, style.Highlight) : SungColor(gl, cGlow[i]);
                        Color cr = rimLayer ? At(style.Gradient, gr, style.Highlight) : SungColor(gr, cGlow[i]);
                        Color32 c0 = C32(cl, a * aL), c1 = C32(cr, a * aR);
                        col[at] = c0; col[at + 1] = c0; col[at + 2] = c1; col[at + 3] = c1;
                    }
                }
                // Without a split, a second copy from an earlier soft edge would linger, so it is
                // hidden.
                if (!split && l.Copies > 1) Hide(col, verts + vi);
            }
            // UVs are uploaded too, as they were cropped.
            l.Push(true);
        }

        /// <summary>
        /// Reach 1 gives 2.3 times size, 0.5 gives 1.65.
        /// </summary>
        static float Grow(float reach) => 1f + 1.3f * reach;

        /// <summary>
        /// Fills the five under copies per glyph: two shadow copies, then three halo copies.
        /// </summary>
        void WriteUnder(float overall, bool lit, bool shaded, float rel)
        {
            Block b = main; Layer l = under;
            // The beat matters more when the line is in focus; full focus with beat 1 gives 1.3.
            float beat = Beat > 0.001f ? Mathf.Lerp(1f, 0.85f + 0.45f * Mathf.Clamp01(Beat), Mathf.Clamp01(Focus)) : 1f;
            bool longNotes = style.LongNote != LongNote.Off;
            Color dim = new Color(0.035f, 0.055f, 0.08f);
            for (int i = 0; i < b.N; i++)
            {
                if (!b.Vis[i]) continue;
                int m = b.Mat[i], vi = b.Vi[i];
                if (m >= l.V.Length || l.V[m] == null || vi + 3 >= l.Vc[m]) continue;
                int verts = l.Vc[m]; Color32[] col = l.C[m];
                float a = b.A[i] * overall;
                for (int s = 0; s < 2; s++)
                {
                    int at = s * verts + vi;
                    // Shadow copies are hidden when off or when the glyph is nearly transparent.
                    if (!shaded || a <= 0.002f) { Hide(col, at); continue; }
                    // Shadow sits 0.04 em lower and grows by its reach.
                    QuadRange(b, i, l.V[m], at, new Vector3(0, -0.04f * em, 0), 0, 1, Grow(style.ShadowSize * ShadeReach[s]));
                    // Shares sum to 1 and are doubled, so overlapping copies read stronger.
                    Color32 c = C32(dim, a * style.Shadow * ShadeShare[s] * 2f);
                    col[at] = c; col[at + 1] = c; col[at + 2] = c; col[at + 3] = c;
                }
                // Light adds sung coverage, the travel envelope and, for long notes, glow, then
                // scales by beat and flicker; none before the line starts.
                float light = !lit || rel < 0f ? 0f
                    : (style.Halo * cSung[i] + style.HaloTravel * 0.6f * cTravel[i] + (longNotes ? 0.85f * cGlow[i] : 0f)) * beat * cFlick[i];
                Color hue = At(style.HaloGradient, GradU(i), Color.white);
                // Long-note glow enlarges the halo by up to 40%.
                float size = style.HaloSize * (1f + 0.4f * cGlow[i]);
                for (int s = 0; s < 3; s++)
                {
                    int at = (2 + s) * verts + vi;
                    if (light * a <= 0.002f) { Hide(col, at); continue; }
                    QuadRange(b, i, l.V[m], at, Vector3.zero, 0, 1, Grow(size * LightReach[s]));
                    Color32 c = C32(hue, a * light * LightShare[s] * 2f);
                    col[at] = c; col[at + 1] = c; col[at + 2] = c; col[at + 3] = c;
                }
            }
            l.Push(false);
        }

        /// <summary>
        /// Draws the blurred copy of a block: karaoke colours for the main line, one flat colour
        /// for the translation.
        /// </summary>
        void WriteSoft(Layer l, Block b, float alpha, float blur, bool isMain, Color flat)
        {
            float unplayed = style.UnplayedAlpha;
            // Blur widens the soft copy by up to a tenth.
            float give = 1f + 0.1f * Mathf.Clamp01(blur);
            // The main block and the translation share this method, so lengths come from the
            // block.
            int n = b.N;
            for (int i = 0; i < n; i++)
            {
                if (!b.Vis[i]) continue;
                int m = b.Mat[i], vi = b.Vi[i];
                if (m >= l.V.Length || l.V[m] == null || vi + 3 >= l.Vc[m]) continue;
                QuadRange(b, i, l.V[m], vi, Vector3.zero, 0, 1, give);
                Color32 c;
                if (isMain)
                {
                    // Blends from waiting colour to sung colour by coverage; hollow skin halves
                    // the unplayed alpha.
                    float playedFraction = cSung[i];
                    c = C32(Color.Lerp(WaitingColor(i), SungColor(GradU(i), cGlow[i]), playedFraction),
                        b.A[i] * alpha * Mathf.Lerp(style.Skin == LyricSkin.Hollow ? unplayed * 0.5f : unplayed, 1f, playedFraction));
                }
                else c = C32(flat, b.A[i] * alpha);
                var cols = l.C[m];
                cols[vi] = c; cols[vi + 1] = c; cols[vi + 2] = c; cols[vi + 3] = c;
            }
            l.Push(false);
        }

        // A white band sweeps across the sung glyphs every 3.2 seconds.
        void WriteShine(float overall)
        {
            var b = main; var l = shine;
            float band = 0.45f * em;
            // Band centre runs from -band to 1.6 times (sEnd + 2 band) minus band, so it leaves
            // the line after 62.5% of each cycle and the rest of the cycle is a pause.
            float sx = -band + Mathf.Repeat(now, 3.2f) / 3.2f * (sEnd + 2f * band) * 1.6f;
            for (int i = 0; i < b.N; i++)
            {
                if (!b.Vis[i]) continue;
                int m = b.Mat[i], vi = b.Vi[i];
                if (m >= l.V.Length || l.V[m] == null || vi + 3 >= l.Vc[m]) continue;
                int verts = l.Vc[m]; Color32[] col = l.C[m];
                // Inked left edge on the wipe axis, as in WriteFill.
                float ink = cSpanStart[i] + (cQuadLeft[i] - cOrigin[i]);
                float gw = Mathf.Max(1e-4f, cQuadRight[i] - cQuadLeft[i]);
                float al = 0.75f * b.A[i] * overall * cSung[i];
                // Crop fractions of band start, centre and end; two halves let brightness peak at
                // the centre and fall to 0 at either side.
                float lo = Mathf.Clamp01((sx - band - ink) / gw);
                float mid = Mathf.Clamp01((sx - ink) / gw);
                float hi = Mathf.Clamp01((sx + band - ink) / gw);
                for (int half = 0; half < 2; half++)
                {
                    int at = half * verts + vi;
                    float a0 = half == 0 ? lo : mid, a1 = half == 0 ? mid : hi;
                    if (a1 <= a0 || al <= 0.002f) { Hide(col, at); continue; }
                    // Weights fall linearly from 1 at the band centre to 0 one band away.
                    float w0 = Mathf.Clamp01(1f - Mathf.Abs(ink + a0 * gw - sx) / band);
                    float w1 = Mathf.Clamp01(1f - Mathf.Abs(ink + a1 * gw - sx) / band);
                    QuadRange(b, i, l.V[m], at, Vector3.zero, a0, a1, 1f);
                    UvRange(b.Cache[m].uvs0, l.U[m], vi, at, a0, a1);
                    Color32 c0 = C32(Color.white, al * w0), c1 = C32(Color.white, al * w1);
                    col[at] = c0; col[at + 1] = c0; col[at + 2] = c1; col[at + 3] = c1;
                }
            }
            l.Push(true);
        }

        // --------------------------------------------------- bar, scrim

        void Extras(float overall, bool anySung)
        {
            // Underline and scrim, built lazily once MakeFlat can make them.
            bool wantBar = style.Underline && overall > 0.001f;
            if (wantBar && bar == null) bar = MakeFlat("Bar", main.Tmp.transform, 8,
                new[] { 0, 1, 2, 2, 3, 0, 4, 5, 6, 6, 7, 4 }, 1, -0.003f * LocalLineHeight);
            if (bar != null)
            {
                bar.Show(wantBar);
                if (wantBar)
                {
                    // Fraction of the width played: sweep over sEnd with a soft edge, otherwise
                    // Revealed.
                    float p = softEdge ? Mathf.Clamp01(sweep / sEnd) : Revealed;
                    float thick = Mathf.Max(0.03f * em, 0.012f * LocalLineHeight);
                    // Nothing played yet, or a soft sweep not started, shows no played span.
                    if (!anySung || (float.IsNegativeInfinity(sweep) && softEdge)) p = 0f;
                    // Two spans: faint over the whole width, stronger up to playback.
                    for (int s = 0; s < 2; s++)
                    {
                        // The faint span covers the full width, the played span the first p of it.
                        float x0 = gradMinX, x1 = gradMinX + gradSpanX * (s == 0 ? 1f : p);
                        int t = s * 4;
                        // Corners run bottom-left, top-left, top-right, bottom-right to match the
                        // index list.
                        bar.V[t] = new Vector3(x0, barY - thick, 0);
                        bar.V[t + 1] = new Vector3(x0, barY, 0);
                        bar.V[t + 2] = new Vector3(x1, barY, 0);
                        bar.V[t + 3] = new Vector3(x1, barY - thick, 0);
                        Color32 c = C32(style.Color, overall * (s == 0 ? 0.26f : 0.95f));
                        bar.C[t] = c; bar.C[t + 1] = c; bar.C[t + 2] = c; bar.C[t + 3] = c;
                    }
                    bar.Push();
                }
            }
            bool wantScrim = style.Scrim > 0.001f && overall > 0.001f;
            // Ellipse with one centre vertex, an inner ring at 55% radius and an outer ring, built
            // once.
            if (wantScrim && scrim == null)
            {
                const int n = ScrimSpokes;
                // Nine indices per spoke: one triangle to the centre and two for the band out to
                // the outer ring.
                var tris = new int[n * 9];
                for (int k = 0; k < n; k++)
                {
                    // Ring indices wrap, so the last spoke joins the first.
                    int a = 1 + k, b = 1 + (k + 1) % n, c = 1 + n + k, d = 1 + n + (k + 1) % n;
                    int t = k * 9;
                    tris[t] = 0; tris[t + 1] = b; tris[t + 2] = a;
                    tris[t + 3] = a; tris[t + 4] = b; tris[t + 5] = d;
                    tris[t + 6] = a; tris[t + 7] = d; tris[t + 8] = c;
                }
                scrim = MakeFlat("Scrim", transform, 1 + 2 * n, tris, -4, 0.02f * LocalLineHeight);
                if (scrim != null)
                {
                    // Ellipse radii reach 2.4 em past the sides and 1.1 em past the top and
                    // bottom.
                    float rx = LocalSize.x * 0.5f + 2.4f * em, ry = LocalSize.y * 0.5f + 1.1f * em;
                    scrim.V[0] = Vector3.zero;
                    for (int k = 0; k < n; k++)
                    {
                        float a = k * Mathf.PI * 2f / n;
                        Vector3 u = new Vector3(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry, 0);
                        scrim.V[1 + k] = u * 0.55f; scrim.V[1 + n + k] = u;
                    }
                }
            }
            if (scrim != null)
            {
                scrim.Show(wantScrim);
                if (wantScrim)
                {
                    Color dim = new Color(0.035f, 0.055f, 0.08f);
                    const int ring = ScrimSpokes;
                    // Opacity falls from full at the centre to 55% at the inner ring and 0 at the
                    // outer, for a soft falloff.
                    scrim.C[0] = C32(dim, style.Scrim * overall);
                    Color32 core = C32(dim, style.Scrim * overall * 0.55f), edge = C32(dim, 0f);
                    for (int k = 0; k < ring; k++) { scrim.C[1 + k] = core; scrim.C[1 + ring + k] = edge; }
                    scrim.Push();
                }
            }
        }

        /// <summary>
        /// Draws stacked copies behind the glyph that push further back as it is sung.
        /// </summary>
        void WriteSides(float overall, bool karaoke)
        {
            var b = main; var l = sides;
            int copies = l.Copies;
            float unit = LocalLineHeight;
            for (int i = 0; i < b.N; i++)
            {
                if (!b.Vis[i]) continue;
                int m = b.Mat[i], vi = b.Vi[i];
                if (m >= l.V.Length || l.V[m] == null || vi + 3 >= l.Vc[m]) continue;
                int n = l.Vc[m]; Color32[] cols = l.C[m];
                float p = cProgress[i];
                // Unsung glyphs have all side copies hidden.
                if (p <= 0f) { for (int k = 0; k < copies; k++) { int o = k * n + vi; cols[o].a = 0; cols[o + 1].a = 0; cols[o + 2].a = 0; cols[o + 3].a = 0; } continue; }
                float wearL, tintL, tintR;
                Color tint;
                if (karaoke)
                {
                    // Karaoke eases out: progress 0.5 gives 0.875.
                    wearL = 1 - (1 - p) * (1 - p) * (1 - p);
                    tintL = Mathf.Clamp01(p * 2); tintR = Mathf.Clamp01(p * 2 - 1);
                    tint = style.Color;
                }
                else
                {
                    wearL = p;
                    tintL = tintR = 1f;
                    tint = Color.Lerp(style.Color, style.Highlight, cSing[i] * 0.65f);
                }
                float af = b.A[i] * overall;
                for (int k = 0; k < copies; k++)
                {
                    int depth = copies - k;
                    // E.g. 3 copies and full wear: copy 0 is pushed 3 line heights, giving an
                    // offset of (0.063, -0.09, 0.09).
                    float push = depth * unit * wearL;
                    int o = k * n + vi;
                    Quad(b, i, l.V[m], o, new Vector3(0.021f * push, -0.03f * push, 0.03f * push));
                    // Deeper copies take more depth colour: the deepest is pure depth colour, the
                    // nearest 0.6 + 0.4 / copies.
                    Color mix = Color.Lerp(tint, style.DepthColor, 0.6f + 0.4f * depth / copies);
                    Color32 cl = C32(mix, af * tintL), cr = C32(mix, af * tintR);
                    cols[o] = cl; cols[o + 1] = cl; cols[o + 2] = cr; cols[o + 3] = cr;
                }
            }
            l.Push(false);
        }

        // ----------------------------------------------- frame, wiggle

        // Hashes to a value in [-1, 1).
        static float Hash(int k, long frame, int salt, int seed)
        {
            // The key and seed fill the low and high 32 bits; frame and salt are mixed in through
            // large multipliers, then stirred by two xor-shift-multiply rounds.
            ulong h = unchecked((ulong)((uint)k | ((ulong)(uint)seed << 32)) + (ulong)(frame * -7046029254386353131L + salt * -3335678366873096957L));
            h = unchecked((h ^ (h >> 30)) * 0xBF58476D1CE4E5B9UL);
            h = unchecked((h ^ (h >> 27)) * 0x94D049BB133111EBUL);
            // Top 24 bits divided by 2^23 give [0, 2), shifted to [-1, 1).
            return ((h ^ (h >> 31)) >> 40) / 8388608f - 1f;
        }

        /// <summary>
        /// Half-cosine ease clamped to [0, 1]; 0.5 gives 0.5.
        /// </summary>
        static float Sine(float x) => x <= 0f ? 0f : x >= 1f ? 1f : 0.5f - 0.5f * Mathf.Cos(x * Mathf.PI);

        /// <summary>
        /// Clamps and truncates, so 0.5 becomes 127.
        /// </summary>
        static Color32 C32(Color c, float alpha)
        {
            return new Color32((byte)(Mathf.Clamp01(c.r) * 255), (byte)(Mathf.Clamp01(c.g) * 255),
                (byte)(Mathf.Clamp01(c.b) * 255), (byte)(Mathf.Clamp01(alpha) * 255));
        }

        /// <summary>
        /// Rebuilds a glyph quad from its cached vertices, scaled and rotated about its centre,
        /// then offset; crop below 1 pulls the right corners toward the left ones.
        /// </summary>
        static void Quad(Block b, int i, Vector3[] dst, int at, Vector3 extra, float crop = 1)
        {
            Vector3[] src = b.Cache[b.Mat[i]].vertices; int vi = b.Vi[i];
            Vector3 centre = b.Centre[i], off = b.Off[i] + extra;
            // Rotation and scale as a 2D matrix; z is only scaled.
            float m00 = b.Cos[i] * b.S[i], m10 = b.Sin[i] * b.S[i], sc = b.S[i];
            for (int k = 0; k < 4; k++)
            {
                Vector3 p = src[vi + k];
                // Vertex 2 moves toward 1 and 3 toward 0.
                if (crop < 1f && k >= 2)
                {
                    Vector3 nearest = src[vi + (k == 2 ? 1 : 0)];
                    p = Vector3.LerpUnclamped(nearest, p, crop);
                }
                float dx = p.x - centre.x, dy = p.y - centre.y;
                dst[at + k] = new Vector3(centre.x + dx * m00 - dy * m10 + off.x,
                                           centre.y + dx * m10 + dy * m00 + off.y,
                                           centre.z + (p.z - centre.z) * sc + off.z);
            }
        }

        // Draws the part of a glyph between uL and uR of its width.
        static void QuadRange(Block b, int i, Vector3[] dst, int at, Vector3 extra, float uL, float uR, float grow)
        {
            // Like Quad, but the left edge is taken at uL and the right at uR of the width, scaled
            // by grow; e.g. 0.25 and 0.75 keep the middle half.
            Vector3[] src = b.Cache[b.Mat[i]].vertices; int vi = b.Vi[i];
            Vector3 centre = b.Centre[i], off = b.Off[i] + extra;
            float k = b.S[i] * grow;
            float m00 = b.Cos[i] * k, m10 = b.Sin[i] * k;
            for (int q = 0; q < 4; q++)
            {
                bool top = q == 1 || q == 2;
                // Bottom corners interpolate from vertex 0 to 3 and top corners from 1 to 2.
                Vector3 p = Vector3.LerpUnclamped(src[vi + (top ? 1 : 0)], src[vi + (top ? 2 : 3)], q >= 2 ? uR : uL);
                float dx = p.x - centre.x, dy = p.y - centre.y;
                dst[at + q] = new Vector3(centre.x + dx * m00 - dy * m10 + off.x, centre.y + dx * m10 + dy * m00 + off.y, centre.z + (p.z - centre.z) * k + off.z);
            }
        }

        /// <summary>
        /// Crops UVs with the same fractions as QuadRange, keeping corner order.
        /// </summary>
        static void UvRange(Vector4[] src, Vector4[] dst, int vi, int at, float uL, float uR)
        {
            dst[at] = Vector4.LerpUnclamped(src[vi], src[vi + 3], uL);
            dst[at + 1] = Vector4.LerpUnclamped(src[vi + 1], src[vi + 2], uL);
            dst[at + 2] = Vector4.LerpUnclamped(src[vi + 1], src[vi + 2], uR);
            dst[at + 3] = Vector4.LerpUnclamped(src[vi], src[vi + 3], uR);
        }

        /// <summary>
        /// Hides a quad by zeroing alpha only; positions are left as they were.
        /// </summary>
        static void Hide(Color32[] col, int at) { col[at].a = 0; col[at + 1].a = 0; col[at + 2].a = 0; col[at + 3].a = 0; }
    }
}
