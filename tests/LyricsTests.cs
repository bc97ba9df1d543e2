using System.Collections.Generic;
using ImmersiveMusic.Core;
using Xunit;

public class LyricsTests
{
    [Fact]
    public void LrcDropsCreditsAndTitleAndAttachesNearbyTranslations()
    {
        string lrc = "[00:00.00]晴天 - 周杰伦\n[00:01.00]作词：周杰伦\n[00:02.00]Composer: Jay\n[00:03.00]混音工程师：小李\n" +
                     "[00:10.50]故事的小黄花\r\n[00:14.5][01:00.000]从出生那年就飘着\n[00:20.00]纯音乐，请欣赏\n[00:22.00]\nno tag";
        string tr = "[00:10.80]The little yellow flower\n[00:14.50]//\n[01:00.90]Drifting since birth";
        Lyrics l = Lyrics.Build(lrc, null, tr, "晴天");

        Assert.False(l.WordTimed);
        Assert.Equal(new[] { "故事的小黄花", "从出生那年就飘着", "从出生那年就飘着" }, l.Lines.ConvertAll(x => x.Text));
        Assert.Equal(new long[] { 10500, 14500, 60000 }, l.Lines.ConvertAll(x => x.TimeMs));
        // Each line ends where the next starts; the last gets six seconds.
        Assert.Equal(new long[] { 14500, 60000, 66000 }, l.Lines.ConvertAll(x => x.EndMs));
        // 300ms away is attached; a "//" marker and one 900ms away are not.
        Assert.Equal(new[] { "The little yellow flower", null, null }, l.Lines.ConvertAll(x => x.Translation));
    }

    [Fact]
    public void YrcWinsOverLrcWithWordsAndClampedEnds()
    {
        string yrc = "{\"t\":0,\"c\":[{\"tx\":\"作词: \"},{\"tx\":\"某人\"}]}\n" +
                     "[3500,2000](3500,800,0)世(4300,700,0)界\n[1000,3000](1000,500,0)你(1500,500,0)好(2000,0,0)\n[9000,100](9000,100,0)";
        Lyrics l = Lyrics.Build("[00:01.00]不用的那一行", yrc, null);

        Assert.True(l.WordTimed);
        Assert.Equal(new[] { "你好", "世界" }, l.Lines.ConvertAll(x => x.Text));
        Assert.Equal(new[] { "你", "好" }, l.Lines[0].Words.ConvertAll(w => w.Text));
        Assert.Equal(1500, l.Lines[0].Words[1].StartMs);
        // 1000 + 3000 would run into the next line at 3500; the last line keeps its own end.
        Assert.Equal(new long[] { 3500, 5500 }, l.Lines.ConvertAll(x => x.EndMs));
    }

    [Fact]
    public void IndexAtBlanksOnlyAcrossALongGap()
    {
        Lyrics l = new Lyrics(new List<LyricLine>
        {
            new LyricLine { TimeMs = 8000, EndMs = 10000, Text = "a" },
            new LyricLine { TimeMs = 20000, EndMs = 22000, Text = "b" },
        }, false);
        Assert.Equal(-1, l.IndexAt(500));
        Assert.Equal(0, l.IndexAt(11400));
        Assert.Equal(-1, l.IndexAt(11600));
        Assert.Equal(1, l.IndexAt(20000));
        // After the last line there is no next line, so it stays.
        Assert.Equal(1, l.IndexAt(99000));
        Assert.Equal(-1, new Lyrics(new List<LyricLine>(), false).IndexAt(0));
    }

    [Fact]
    public void MatchingKeepsTheWholeTitleAndTellsAnEnglishVersion()
    {
        // "with" inside a title is part of the name, not a credit cut from it.
        Assert.True(LyricsMatcher.Score("Walk with Me", "Mia Hart", "", 0,
            new Track { Name = "Walk", Artists = "Mia Hart" }) < LyricsMatcher.MinScore);
        Assert.Equal("english", LyricsMatcher.VersionOf("月光河 (English Version)"));
    }
}
