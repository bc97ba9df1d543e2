using System;
using System.Collections.Generic;
using ImmersiveMusic.Core;
using Xunit;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

public class QrCodeTests
{
    // Draws the modules four pixels each inside a four-module quiet zone and reads them back.
    static string Read(bool[,] m)
    {
        int n = m.GetLength(0), w = (n + 8) * 4;
        byte[] px = new byte[w * w];
        for (int y = 0; y < w; y++)
            for (int x = 0; x < w; x++)
            {
                int r = y / 4 - 4, c = x / 4 - 4;
                px[y * w + x] = r >= 0 && r < n && c >= 0 && c < n && m[r, c] ? (byte)0 : (byte)255;
            }
        var hints = new Dictionary<DecodeHintType, object> { { DecodeHintType.CHARACTER_SET, "UTF-8" } };
        Result res = new QRCodeReader().decode(new BinaryBitmap(new HybridBinarizer(
            new RGBLuminanceSource(px, w, w, RGBLuminanceSource.BitmapFormat.Gray8))), hints);
        return res?.Text;
    }

    [Fact]
    public void MatrixDecodesBackToTheText()
    {
        // Version 1, a multi-byte UTF-8 text, and version 10 with its 16-bit length and version blocks.
        string big = new string('k', 200);
        foreach (string text in new[] { "hello", "https://login-user.kugou.com/qr?key=酷狗扫码登录", big })
            Assert.Equal(text, Read(QrCode.Encode(text)));
        Assert.Equal(57, QrCode.Encode(big).GetLength(0));
        Assert.Throws<ArgumentException>(() => QrCode.Encode(new string('k', 300)));
    }
}
