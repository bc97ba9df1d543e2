namespace ImmersiveMusic.Core
{
    public struct Rgb
    {
        public float R, G, B;
        public Rgb(float r, float g, float b) { R = r; G = g; B = b; }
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
