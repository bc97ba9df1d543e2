/*
 * Turns a string into a QR symbol as a grid of dark and light modules. Encode converts the text to
 * UTF-8 and picks the smallest version from 1 to 10 whose data capacity holds the byte-mode header
 * and payload, then hands the bytes to a Builder. The Builder packs and pads the data into
 * codewords, splits them into blocks, and appends Reed–Solomon check codewords built with the
 * GF(256) helpers Mul, Divisor and Remainder. It interleaves the blocks and draws the function
 * patterns first, marking them in a second grid so that codeword placement and masking skip them.
 * It then places the bits in the zigzag order, scores all eight masks with Penalty and keeps the
 * lowest.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ImmersiveMusic.Core
{
    /// <summary>
    /// A small QR encoder, enough to put a login ticket on a screen as a picture.
    /// Byte mode, error correction level M, versions 1 to 10, the eight masks
    /// with the standard penalty rules. Whatever text you give it, including
    /// non Latin.
    /// </summary>
    public static class QrCode
    {
        /// <summary>
        /// Two-bit error-correction field written into the format information; 0 is the standard
        /// code for level M.
        /// </summary>
        const int FormatEcl = 0;  // M

        /// <summary>
        /// Both tables are indexed by version, with slot 0 unused: check codewords per block and
        /// block count at level M.
        /// </summary>
        static readonly int[] EccPerBlock = { -1, 10, 16, 26, 18, 24, 16, 18, 22, 22, 26 };
        static readonly int[] NumBlocks   = { -1, 1,  1,  1,  2,  2,  4,  4,  4,  5,  5 };

        /// <returns>The modules, true where dark. Indexed [row, column].</returns>
        public static bool[,] Encode(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            int ver = 1;
            for (; ver <= 10; ver++)
            {
                // The byte-count field is 8 bits for versions 1 to 9 and 16 from version 10. For
                // example, 20 bytes need 4+8+160=172 bits. Version 1 holds 16×8=128 bits, so it
                // fails, and version 2 holds 28×8=224 bits, so the loop stops there.
                int lenBits = ver < 10 ? 8 : 16;
                int needed  = 4 + lenBits + data.Length * 8;
                if (needed <= DataCodewords(ver) * 8) break;
            }
            // The loop only ends with ver at 11 when no version fits.
            if (ver > 10) throw new ArgumentException("text too long for a QR code here");
            return new Builder(ver).Build(data);
        }

        /// <summary>
        /// Counts every module except finders, timing, alignment, format and version areas. For
        /// version 1 that is (16+128)+64=208. For version 2 it is 384−25=359, and the division by 8
        /// in callers drops the leftover bits.
        /// </summary>
        static int RawModules(int ver)  // modules free of function patterns, in bits
        {
            int r = (16 * ver + 128) * ver + 64;
            if (ver >= 2)
            {
                int na = ver / 7 + 2;
                r -= (25 * na - 10) * na - 55;
                if (ver >= 7) r -= 36;
            }
            return r;
        }
        static int DataCodewords(int ver) => RawModules(ver) / 8 - EccPerBlock[ver] * NumBlocks[ver];

        /// <summary>
        /// Multiplies in GF(256) bit by bit, taking y from its high bit down. Each step doubles r
        /// and, when bit 7 was set before the shift, XORs 0x11D to clear bit 8.
        /// </summary>
        static int Mul(int x, int y) // GF(256), reduction 0x11D
        {
            int r = 0;
            for (int i = 7; i >= 0; i--)
            {
                r = (r << 1) ^ ((r >> 7) * 0x11D);
                r ^= ((y >> i) & 1) * x;
            }
            return r;
        }
        /// <summary>
        /// Builds the generator polynomial, the product of (x − 2^i) for i from 0 to degree−1.
        /// Coefficients are highest degree first, with the leading 1 left out, so the array length
        /// equals the number of check codewords.
        /// </summary>
        static int[] Divisor(int degree)
        {
            var r = new int[degree];
            r[degree - 1] = 1;
            int root = 1;
            for (int i = 0; i < degree; i++)
            {
                for (int j = 0; j < degree; j++)
                {
                    r[j] = Mul(r[j], root);
                    if (j + 1 < degree) r[j] ^= r[j + 1];
                }
                root = Mul(root, 2);
            }
            return r;
        }
        /// <summary>
        /// Polynomial long division run as a shift register. Each data codeword feeds one step, and
        /// the register left at the end holds the check codewords.
        /// </summary>
        static int[] Remainder(List<int> data, int[] divisor)
        {
            var r = new int[divisor.Length];
            foreach (int b in data)
            {
                int factor = b ^ r[0];
                Array.Copy(r, 1, r, 0, r.Length - 1);
                r[r.Length - 1] = 0;
                for (int i = 0; i < divisor.Length; i++) r[i] ^= Mul(divisor[i], factor);
            }
            return r;
        }

        /// <summary>
        /// mod holds the colours, and fn marks the modules reserved for function patterns. The side
        /// is 4·ver+17, which gives 21 for version 1 and 57 for version 10.
        /// </summary>
        sealed class Builder
        {
            readonly int ver, size;
            readonly bool[,] mod, fn;

            public Builder(int ver)
            {
                this.ver = ver;
                size = ver * 4 + 17;
                mod = new bool[size, size];
                fn  = new bool[size, size];
            }

            /// <summary>
            /// Takes (x, y) but stores at [y, x], and always marks the module as a function module.
            /// Codeword bits are written to mod directly instead.
            /// </summary>
            void Set(int x, int y, bool dark) { mod[y, x] = dark; fn[y, x] = true; }

            public bool[,] Build(byte[] data)
            {
                // The data must be placed before masking. DrawFunctionPatterns must run before
                // DrawCodewords, because placement skips every module that fn marks.
                List<int> all = AddEcc(DataBits(data));
                DrawFunctionPatterns();
                DrawCodewords(all);

                int best = 0;
                long bestPenalty = long.MaxValue;
                for (int m = 0; m < 8; m++)
                {
                    // DrawFormat is redrawn for each mask so the format modules count in that
                    // mask's penalty.
                    ApplyMask(m); DrawFormat(m);
                    long p = Penalty();
                    // Because the test is strict, a tie keeps the lower mask number.
                    if (p < bestPenalty) { bestPenalty = p; best = m; }
                    // Applying the same mask a second time restores the unmasked data.
                    ApplyMask(m);  // undo, it XORs
                }
                ApplyMask(best);
                DrawFormat(best);
                return mod;
            }

            List<int> DataBits(byte[] data)
            {
                var bits = new List<bool>();
                void Append(int val, int len) { for (int i = len - 1; i >= 0; i--) bits.Add(((val >> i) & 1) != 0); }
                Append(4, 4); // byte mode
                Append(data.Length, ver < 10 ? 8 : 16);
                foreach (byte b in data) Append(b, 8);
                int cap = DataCodewords(ver) * 8;
                // Adds up to four zero terminator bits, or fewer when the capacity is nearly full.
                // Encode's check keeps this count from going negative.
                Append(0, Math.Min(4, cap - bits.Count));
                Append(0, (8 - bits.Count % 8) % 8);

                var cw = new List<int>();
                for (int i = 0; i < bits.Count; i += 8)
                {
                    int b = 0;
                    for (int j = 0; j < 8; j++) b = (b << 1) | (bits[i + j] ? 1 : 0);
                    cw.Add(b);
                }
                int pad = 0xEC;
                // Toggles between 0xEC and 0x11 on each pad codeword.
                while (cw.Count < DataCodewords(ver)) { cw.Add(pad); pad ^= 0xEC ^ 0x11; }
                return cw;
            }

            List<int> AddEcc(List<int> data)
            {
                int numBlocks = NumBlocks[ver], eccLen = EccPerBlock[ver];
                int rawCodewords = RawModules(ver) / 8;
                // Blocks are either short or one codeword longer. For version 9 there are 292 raw
                // codewords in 5 blocks. That gives numShort=3 and shortLen=58, so with 22 check
                // codewords the short blocks carry 36 data codewords and the long ones 37, 182 in
                // all.
                int numShort = numBlocks - rawCodewords % numBlocks;
                int shortLen = rawCodewords / numBlocks;
                int[] divisor = Divisor(eccLen);

                var blocks = new List<List<int>>();
                int off = 0;
                for (int i = 0; i < numBlocks; i++)
                {
                    int len = shortLen - eccLen + (i >= numShort ? 1 : 0);
                    var block = data.GetRange(off, len);
                    off += len;
                    int[] rem = Remainder(block, divisor);
                    // The placeholder sits at index shortLen−eccLen, where long blocks have their
                    // extra data codeword. The interleaving below skips it.
                    if (i < numShort) block.Add(0); // keep the columns the same height
                    block.AddRange(rem);
                    blocks.Add(block);
                }
                var interleaved = new List<int>();
                for (int i = 0; i < blocks[0].Count; i++)
                    for (int j = 0; j < blocks.Count; j++)
                        if (i != shortLen - eccLen || j >= numShort) interleaved.Add(blocks[j][i]);
                return interleaved;
            }

            void DrawFunctionPatterns()
            {
                for (int i = 0; i < size; i++)
                {
                    // Draws the timing row and column; the finders drawn next overwrite their
                    // ends.
                    Set(6, i, i % 2 == 0);
                    Set(i, 6, i % 2 == 0);
                }
                // Each finder is centred three modules in from its corner and includes its light
                // separator.
                Finder(3, 3);
                Finder(size - 4, 3);
                Finder(3, size - 4);

                int[] pos = AlignmentPositions();
                int n = pos.Length;
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < n; j++)
                    {
                        // These three positions would overlap the finders.
                        if ((i == 0 && j == 0) || (i == 0 && j == n - 1) || (i == n - 1 && j == 0)) continue;
                        for (int dy = -2; dy <= 2; dy++)
                            for (int dx = -2; dx <= 2; dx++)
                                Set(pos[i] + dx, pos[j] + dy, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1);
                    }

                // Reserves the format modules in fn before codewords are placed.
                DrawFormat(0); // placeholder, replaced after masking is picked
                if (ver >= 7)
                {
                    int rem = ver;
                    // Computes the 12-bit BCH remainder of the version with generator 0x1F25. The
                    // resulting 18 bits fill two 6×3 blocks beside the top-right and bottom-left
                    // finders.
                    for (int i = 0; i < 12; i++) rem = (rem << 1) ^ ((rem >> 11) * 0x1F25);
                    uint bits = (uint)((ver << 12) | rem);
                    for (int i = 0; i < 18; i++)
                    {
                        bool bit = ((bits >> i) & 1) != 0;
                        int a = size - 11 + i % 3, b = i / 3;
                        Set(a, b, bit);
                        Set(b, a, bit);
                    }
                }
            }

            void Finder(int x, int y)
            {
                for (int dy = -4; dy <= 4; dy++)
                    for (int dx = -4; dx <= 4; dx++)
                    {
                        int dist = Math.Max(Math.Abs(dx), Math.Abs(dy));
                        int xx = x + dx, yy = y + dy;
                        if (xx < 0 || xx >= size || yy < 0 || yy >= size) continue;
                        // Modules at distance 0, 1 and 3 from the centre are dark. The ring at
                        // distance 2 and the separator at distance 4 are light, and modules
                        // outside the grid are clipped.
                        Set(xx, yy, dist != 2 && dist != 4);
                    }
            }

            int[] AlignmentPositions()
            {
                if (ver == 1) return new int[0];
                int numAlign = ver / 7 + 2;
                // The spacing between alignment centres is rounded to an even number, and
                // positions count back from size−7. For version 7 the step is 70/8=8, times 2
                // gives 16, so the positions are 6, 22 and 38.
                int step = (ver * 8 + numAlign * 3 + 5) / (numAlign * 4 - 4) * 2;
                var result = new int[numAlign];
                result[0] = 6;
                for (int i = numAlign - 1, pos = size - 7; i >= 1; i--, pos -= step) result[i] = pos;
                return result;
            }

            void DrawFormat(int mask)
            {
                // The 5 data bits are the ECC level and the mask, followed by a 10-bit BCH
                // remainder with generator 0x537. The 15-bit result is XORed with 0x5412.
                int data = (FormatEcl << 3) | mask, rem = data;
                for (int i = 0; i < 10; i++) rem = (rem << 1) ^ ((rem >> 9) * 0x537);
                int bits = ((data << 10) | rem) ^ 0x5412;
                bool Bit(int i) => ((bits >> i) & 1) != 0;

                // The first copy wraps around the top-left finder and skips the timing row and
                // column at index 6.
                for (int i = 0; i <= 5; i++) Set(8, i, Bit(i));
                Set(8, 7, Bit(6));
                Set(8, 8, Bit(7));
                Set(7, 8, Bit(8));
                for (int i = 9; i < 15; i++) Set(14 - i, 8, Bit(i));

                // The second copy is split between the bottom-left and top-right corners.
                for (int i = 0; i < 8; i++) Set(size - 1 - i, 8, Bit(i));
                for (int i = 8; i < 15; i++) Set(8, size - 15 + i, Bit(i));
                // This module is dark whatever the mask.
                Set(8, size - 8, true); // the fixed corner
            }

            void DrawCodewords(List<int> data)
            {
                int bitIdx = 0, totalBits = data.Count * 8;
                for (int right = size - 1; right >= 1; right -= 2)
                {
                    // Once past column 6 the pairs become (5,4), (3,2) and (1,0).
                    if (right == 6) right = 5; // the timing column
                    for (int vert = 0; vert < size; vert++)
                        for (int j = 0; j < 2; j++)
                        {
                            int x = right - j;
                            // The direction alternates per column pair. For version 1, right=20
                            // goes upward, right=18 goes downward, and so on.
                            bool upward = ((right + 1) & 2) == 0;
                            int y = upward ? size - 1 - vert : vert;
                            // Remainder modules beyond the last bit keep their initial light value
                            // until masking.
                            if (fn[y, x] || bitIdx >= totalBits) continue;
                            mod[y, x] = ((data[bitIdx >> 3] >> (7 - (bitIdx & 7))) & 1) != 0;
                            bitIdx++;
                        }
                }
            }

            void ApplyMask(int m)
            {
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        if (fn[y, x]) continue;
                        bool invert;
                        switch (m)
                        {
                            case 0: invert = (x + y) % 2 == 0; break;
                            case 1: invert = y % 2 == 0; break;
                            case 2: invert = x % 3 == 0; break;
                            case 3: invert = (x + y) % 3 == 0; break;
                            case 4: invert = (x / 3 + y / 2) % 2 == 0; break;
                            case 5: invert = x * y % 2 + x * y % 3 == 0; break;
                            case 6: invert = (x * y % 2 + x * y % 3) % 2 == 0; break;
                            default: invert = ((x + y) % 2 + x * y % 3) % 2 == 0; break;
                        }
                        if (invert) mod[y, x] = !mod[y, x];
                    }
            }

            long Penalty()
            {
                long p = 0;
                for (int y = 0; y < size; y++)
                    for (int horiz = 0; horiz < 2; horiz++)
                    {
                        int run = 1;
                        for (int i = 1; i < size; i++)
                        {
                            // When horiz is 1, y is used as the column, so the same loop scans
                            // columns.
                            bool a = horiz == 0 ? mod[y, i]     : mod[i, y];
                            bool b = horiz == 0 ? mod[y, i - 1] : mod[i - 1, y];
                            // A run of five identical modules scores 3, and each module beyond
                            // five adds 1.
                            if (a == b) { if (++run == 5) p += 3; else if (run > 5) p++; }
                            else run = 1;
                        }
                    }

                int dark = 0;
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        if (mod[y, x]) dark++;
                        // Each 2×2 block of one colour scores 3, and overlapping blocks count
                        // separately.
                        if (x < size - 1 && y < size - 1 &&
                            mod[y, x] == mod[y, x + 1] && mod[y, x] == mod[y + 1, x] && mod[y, x] == mod[y + 1, x + 1])
                            p += 3;
                    }
                int total = size * size;
                // Scores 10 per full 5% step of the dark share away from half. For 250 dark of 441
                // modules, |5000−4410|=590, (590+440)/441=2, and minus 1 gives k=1, which adds 10.
                int k = (Math.Abs(dark * 20 - total * 10) + total - 1) / total - 1;
                return p + Math.Max(0, k) * 10;
            }
        }
    }
}
