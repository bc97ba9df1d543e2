using System;

namespace ImmersiveMusic.Core
{
    public struct Rgb
    {
        public float R, G, B;
        public Rgb(float r, float g, float b) { R = r; G = g; B = b; }
        public override string ToString() { return FormattableString.Invariant($"({R:0.00}, {G:0.00}, {B:0.00})"); }
    }

    /// <summary>
    /// The lyric colours of one palette, from a cover or a theme.
    /// </summary>
    public sealed class CoverColors
    {
        public Rgb Accent, Text, Highlight, Glow, Translation;
        public Rgb[] Gradient;
        public bool FromCover;
    }
}
