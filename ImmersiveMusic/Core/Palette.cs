/*
 * Derives a set of display colors from an RGBA pixel buffer, or falls back to the fixed warm set
 * from Default. FromPixels samples the buffer into 4096 coarse color bins and scores each bin by
 * its share, colorfulness and closeness to a mid-high brightness. The best bin's hue becomes the
 * base, and up to two more distinct hues are searched for to build a three-stop gradient. Derived
 * colors are built in HSV and converted back through FromHsv, with all components in 0..1.
 */
using System;
using System.Collections.Generic;

namespace ImmersiveMusic.Core
{
    public static class Palette
    {
        /// <summary>
        /// Fixed warm amber set with FromCover false, returned whenever the pixels give no usable
        /// color.
        /// </summary>
        public static CoverColors Default()
        {
            CoverColors colors = new CoverColors();
            colors.Accent = new Rgb(1f, 0.78f, 0.45f);
            colors.Text = new Rgb(1f, 0.96f, 0.9f);
            colors.Highlight = new Rgb(1f, 1f, 1f);
            colors.Glow = new Rgb(1f, 0.78f, 0.45f);
            colors.Translation = new Rgb(0.86f, 0.84f, 0.78f);
            colors.FromCover = false;
            colors.Gradient = new Rgb[3] { new Rgb(1f, 0.9f, 0.58f), new Rgb(1f, 0.74f, 0.38f), new Rgb(1f, 0.56f, 0.36f) };
            return colors;
        }

        public static CoverColors FromPixels(byte[] rgba)
        {
            // Fewer than 16 bytes means fewer than four pixels; bytes are read as R, G, B, A per
            // pixel.
            if (rgba == null || rgba.Length < 16) return Default();
            int totalPixels = rgba.Length / 4;
            int[] count = new int[4096]; long[] sumR = new long[4096]; long[] sumG = new long[4096]; long[] sumB = new long[4096];
            int opaque = 0;
            // Samples about 4096 pixels at most. For 512x512, 262144 / 4096 = 64, so every 64th
            // pixel (256 bytes) is read; images under 8192 pixels are read in full.
            int stride = Math.Max(1, totalPixels / 4096) * 4;
            for (int i = 0; i + 3 < rgba.Length; i += stride)
            {
                // Pixels less than half opaque are skipped and do not count toward opaque.
                if (rgba[i + 3] < 128) continue;
                int r = rgba[i], g = rgba[i + 1], b = rgba[i + 2];
                // Keeps the top four bits of each channel, so r=200, g=100, b=50 gives 12<<8 |
                // 6<<4 | 3 = 3171; the sums keep each bin's exact average color.
                int bin = (r >> 4 << 8) | (g >> 4 << 4) | (b >> 4);
                count[bin]++; sumR[bin] += r; sumG[bin] += g; sumB[bin] += b;
                opaque++;
            }
            if (opaque == 0) return Default();

            float best = float.MinValue;
            float hue = 0f;
            float sat = 0f, val = 0f;
            float[] score = new float[4096], hues = new float[4096], sats = new float[4096], vals = new float[4096];
            for (int b = 0; b < 4096; b++)
            {
                // Empty bins keep MinValue so they can never win.
                score[b] = float.MinValue;
                if (count[b] == 0) continue;
                float r = sumR[b] / (255f * count[b]);
                float g = sumG[b] / (255f * count[b]);
                float bl = sumB[b] / (255f * count[b]);
                ToHsv(r, g, bl, out var h, out var s, out var v);
                float contrast = Math.Max(r, Math.Max(g, bl)) - Math.Min(r, Math.Min(g, bl));
                float pop = (float)Math.Sqrt(count[b] / (float)opaque);
                // The square root compresses a bin's share so large flat areas count less than
                // linearly; contrast is max minus min channel, and brightness away from 0.7 is
                // penalised.
                score[b] = pop * 3f + contrast * 1.6f - Math.Abs(v - 0.7f) * 0.8f;
                hues[b] = h; sats[b] = s; vals[b] = v;
                if (score[b] > best) { best = score[b]; hue = h; sat = s; val = v; }
            }
            // A grey or very dark winner gives the default set instead of a tinted one.
            if (sat < 0.15f || val < 0.12f) return Default();

            List<float> palHues = new List<float> { hue };
            List<float> palSats = new List<float> { sat };
            while (palHues.Count < 3)
            {
                int found = -1;
                // Each pass adds the highest-scoring bin that is colorful, holds at least 1/150 of
                // the sampled pixels, and whose hue is at least 0.07 from every chosen hue, so the
                // base bin is excluded at distance zero.
                for (int b = 0; b < 4096; b++)
                {
                    if (count[b] == 0) continue;
                    if (sats[b] < 0.2f || vals[b] < 0.2f) continue;
                    if (count[b] < opaque / 150) continue;
                    bool distinct = true;
                    foreach (float ph in palHues)
                    {
                        float d = Math.Abs(hues[b] - ph);
                        // Hue wraps around, so 0.02 and 0.97 differ by min(0.95, 0.05) = 0.05 and
                        // count as the same hue.
                        if (Math.Min(d, 1f - d) < 0.07f) { distinct = false; break; }
                    }
                    if (!distinct) continue;
                    if (found < 0 || score[b] > score[found]) found = b;
                }
                // If no bin qualifies, the search stops with one or two hues.
                if (found < 0) break;
                palHues.Add(hues[found]); palSats.Add(sats[found]);
            }

            Rgb[] gradient = new Rgb[3];
            // With one hue, the stops raise saturation along that hue at full brightness.
            if (palHues.Count == 1)
            {
                gradient[0] = FromHsv(hue, Clamp(sat * 0.6f, 0.36f, 0.5f), 1f);
                gradient[1] = FromHsv(hue, Clamp(sat * 0.8f, 0.5f, 0.64f), 1f);
                gradient[2] = FromHsv(hue, Clamp(sat, 0.62f, 0.8f), 1f);
            }
            else
            {
                for (int i = 0; i < 3; i++)
                {
                    // With three hues each stop takes its own hue; idx caps at the last hue found.
                    int idx = Math.Min(i, palHues.Count - 1);
                    float trim = (palHues.Count == 2 && i == 1) ? 0.6f : 1f;
                    gradient[i] = FromHsv(palHues[idx], Clamp(palSats[idx], 0.5f, 0.78f) * trim, 1f);
                }
            }
            if (palHues.Count == 2)
            {
                // With two hues the stops end as the first hue, a halfway blend of both, and the
                // second hue.
                gradient[2] = gradient[1]; gradient[1] = Mix(gradient[0], FromHsv(palHues[1], Clamp(palSats[1], 0.5f, 0.78f), 1f), 0.5f);
                gradient[2] = FromHsv(palHues[1], Clamp(palSats[1], 0.5f, 0.78f), 1f);
            }

            // All roles share the base hue: the accent keeps its saturation with brightness at
            // least 0.6, while text, highlight and translation are paler tints.
            return new CoverColors
            {
                Accent = FromHsv(hue, sat, Math.Max(val, 0.6f)),
                Text = FromHsv(hue, Math.Min(sat, 0.22f), 1f),
                Highlight = FromHsv(hue, Math.Min(sat, 0.08f), 1f),
                Glow = FromHsv(hue, Clamp(sat, 0.55f, 0.9f), 1f),
                Translation = FromHsv(hue, Math.Min(sat, 0.15f), 0.88f),
                Gradient = gradient,
                FromCover = true
            };
        }

        /// <summary>
        /// Returns a for x below a and b for x above b.
        /// </summary>
        private static float Clamp(float x, float a, float b) => x < a ? a : (x > b ? b : x);
        /// <summary>
        /// Linear blend, where t=0 gives a and t=1 gives b.
        /// </summary>
        private static Rgb Mix(Rgb a, Rgb b, float t) => new Rgb(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);

        /// <summary>
        /// Takes inputs in 0..1 and returns h in 0..1 rather than degrees; for r=1, g=0.5, b=0 this
        /// gives d=1, h=0.5/6 ≈ 0.083, s=1 and v=1.
        /// </summary>
        public static void ToHsv(float r, float g, float b, out float h, out float s, out float v)
        {
            float max = Math.Max(r, Math.Max(g, b));
            float min = Math.Min(r, Math.Min(g, b));
            v = max;
            float d = max - min;
            s = max <= 0f ? 0f : d / max;
            // Greys have no hue, so h is 0.
            if (d <= 1e-5f) { h = 0f; return; }
            if (max == r) h = ((g - b) / d) % 6f;
            else if (max == g) h = ((b - r) / d) + 2f;
            else h = ((r - g) / d) + 4f;
            h = h / 6f;
            // The red sector can go negative because C# % keeps the sign: r=1, g=0, b=0.5 gives
            // -0.5/6 + 1 ≈ 0.917.
            if (h < 0f) h += 1f;
        }

        /// <summary>
        /// Inverse of ToHsv with h in 0..1; h=0.083, s=1, v=1 gives c=1, x=0.5, sector 0 and
        /// returns (1, 0.5, 0).
        /// </summary>
        public static Rgb FromHsv(float h, float s, float v)
        {
            float c = v * s;
            float x = c * (1f - Math.Abs((h * 6f) % 2f - 1f));
            float m = v - c;
            float r1, g1, b1;
            // h*6 selects one of six sectors, and h=1 wraps back to sector 0.
            switch ((int)(h * 6f) % 6)
            {
                case 0: r1 = c; g1 = x; b1 = 0f; break;
                case 1: r1 = x; g1 = c; b1 = 0f; break;
                case 2: r1 = 0f; g1 = c; b1 = x; break;
                case 3: r1 = 0f; g1 = x; b1 = c; break;
                case 4: r1 = x; g1 = 0f; b1 = c; break;
                default: r1 = c; g1 = 0f; b1 = x; break;
            }
            return new Rgb(r1 + m, g1 + m, b1 + m);
        }
    }
}
