/*
 * Checks Palette.FromPixels on RGBA byte arrays built from runs of one colour. A mostly blue cover
 * with red and transparent pixels must give a blue accent and a gradient from blue to red, and the
 * inputs that must fall back to the default colours are null, too few pixels, translucent pixels
 * and near-grey pixels.
 */
using System.Collections.Generic;
using ImmersiveMusic.Core;
using Xunit;

public class PaletteTests
{
    /// <summary>
    /// Each tuple adds n pixels of four bytes in R, G, B, A order, so (1, 2, 3, 4, 2) adds eight
    /// bytes.
    /// </summary>
    static byte[] Pixels(params (byte r, byte g, byte b, byte a, int n)[] parts)
    {
        List<byte> px = new List<byte>();
        foreach (var p in parts) for (int i = 0; i < p.n; i++) px.AddRange(new[] { p.r, p.g, p.b, p.a });
        return px.ToArray();
    }

    [Fact]
    public void CoverGivesItsMainHueAndASecondForTheGradient()
    {
        CoverColors c = Palette.FromPixels(Pixels((20, 40, 230, 255, 300), (230, 30, 20, 255, 100), (0, 0, 0, 0, 50)));
        Assert.True(c.FromCover);
        Assert.True(c.Accent.B > 0.85f && c.Accent.R < 0.2f);
        Assert.True(c.Gradient[0].B > c.Gradient[0].R);
        Assert.True(c.Gradient[2].R > c.Gradient[2].B);
    }

    [Fact]
    public void NoUsableColourGivesTheDefault()
    {
        Assert.False(Palette.FromPixels(null).FromCover);
        // Three pixels, translucent ones and near-grey ones each lead to the default palette, with
        // FromCover false.
        Assert.False(Palette.FromPixels(Pixels((255, 0, 0, 255, 3))).FromCover);
        Assert.False(Palette.FromPixels(Pixels((255, 0, 0, 100, 64))).FromCover);
        Assert.False(Palette.FromPixels(Pixels((128, 128, 130, 255, 64))).FromCover);
    }
}
