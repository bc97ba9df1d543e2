using ImmersiveMusic.Core;
using Xunit;

public class ChineseTests
{
    [Fact]
    public void ConvertsBothScriptsKeepingTheLength()
    {
        Assert.Equal("我們一起聽這首歌", Chinese.ToTraditional("我们一起听这首歌"));
        Assert.Equal("爱过的歌声里", Chinese.ToSimplified("愛過的歌聲裡"));
        // Other traditional forms simplify too; Latin, emoji and unpaired characters stay.
        string line = "Love 髮 爲你 🎵 說";
        Assert.Equal("Love 发 为你 🎵 说", Chinese.ToSimplified(line));
        Assert.Equal(line.Length, Chinese.ToTraditional(line).Length);
        Assert.Null(Chinese.ToSimplified(null));
    }
}
