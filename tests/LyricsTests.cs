using ImmersiveMusic.Core;
using Xunit;

public class LyricsTests
{
    [Fact]
    public void IndexAtFindsTheSungLine()
    {
        Lyrics l = new Lyrics(new System.Collections.Generic.List<LyricLine>
        {
            new LyricLine { TimeMs = 1000, EndMs = 3000, Text = "a" },
            new LyricLine { TimeMs = 3000, EndMs = 5000, Text = "b" },
        }, false);
        Assert.Equal(-1, l.IndexAt(500));
        Assert.Equal(1, l.IndexAt(3500));
    }
}
