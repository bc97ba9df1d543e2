/*
 * Tests StyleCode share codes, their writing and their parsing out of pasted chat text with bad
 * and unknown keys reported instead of failing, and StyleStore, which keeps user styles as codes
 * in a text file. The store renumbers clashing names when it reads, skips lines that aren't codes,
 * saves on each change, and never overwrites a file it couldn't read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ImmersiveMusic.Core;
using Xunit;

public class StyleTests
{
    [Fact]
    public void ShareCodeReadsBackFromPastedChat()
    {
        // A default profile writes only its name and the version.
        Assert.Equal("IMStyle:未命名|v=2", StyleCode.Write(new StyleProfile()));
        StyleProfile p = new StyleProfile { Name = "@夜|晚;", Bold = true, Size = 1.2f, Theme = ColorTheme.Neon,
            HaloColor = HaloColor.Custom, HaloCustom = "00FF88" };
        string code = p.ToCode();

        StyleProfile back;
        string error;
        // Lowercasing the first 8 characters changes only the IMStyle: prefix, so the prefix is
        // matched without regard to case, and the code is found inside chat text that ends with a
        // newline.
        Assert.True(StyleCode.TryParse("看这个 " + code.ToLowerInvariant().Substring(0, 8) + code.Substring(8) + "\n谢谢", out back, out error));
        // The @, | and ; characters are dropped from the name, because | and ; separate parts of
        // the code.
        Assert.Equal("夜晚", back.Name);
        Assert.True(back.SameLook(p));
        Assert.Equal("00FF88", back.HaloCustom);
    }

    [Fact]
    public void BadAndUnknownKeysAreReportedNotFatal()
    {
        StyleProfile p;
        string error;
        List<string> unknown, bad;
        int version;
        // Mixes a bad boolean, an out-of-range tint, an unknown key, an empty entry, a spaced
        // upper-case key and a three-digit hex color with #.
        Assert.True(StyleCode.TryParse("IMStyle:X|v=3;bold=maybe;tint=7;sparkle=1;; THEME =gold;halocustom=#F90;outlinecustom=xyz",
            out p, out error, out unknown, out bad, out version));
        // The version is read back even though Write itself writes 2.
        Assert.Equal(3, version);
        Assert.Equal(new[] { "sparkle" }, unknown);
        // Bad entries are reported with the key's display label and the raw value; tint=7 isn't
        // among them.
        Assert.Equal(new[] { "粗体=maybe", "自选描边色=xyz" }, bad);
        Assert.Equal(1f, p.Tint);
        Assert.Equal(ColorTheme.Gold, p.Theme);
        // #F90 is expanded to FF9900.
        Assert.Equal("FF9900", p.HaloCustom);

        Assert.False(StyleCode.TryParse("just chat", out p, out error));
        Assert.Equal("no code", error);
        Assert.False(StyleCode.TryParse(null, out p, out error));
        Assert.Equal("empty", error);
    }

    [Fact]
    public void StylesFileKeepsOwnStylesUnderUniqueNames()
    {
        // The folder doesn't exist yet, so the store starts empty and its first Add creates the
        // file.
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "styles.txt");
        try
        {
            StyleStore store = new StyleStore(file);
            Assert.Empty(store.User);
            store.Add(new StyleProfile { Name = "夜", Bold = true });
            store.Add(new StyleProfile { Name = "夜" });
            StyleProfile third = store.Add(new StyleProfile { Name = "流光" });
            store.Rename(third, "Flow");
            // A foreign line is skipped; a clashing name is renumbered on reading.
            File.AppendAllText(file, "hello\n" + new StyleProfile { Name = "夜" }.ToCode() + "\n");

            StyleStore again = new StyleStore(file);
            // Clashing names gain " 2", " 3"; the hello line is skipped and the appended code
            // becomes the third 夜.
            Assert.Equal(new[] { "夜", "夜 2", "Flow 2", "夜 3" }, again.User.ConvertAll(x => x.Name));
            // The first 夜 is the bold one, so file order is kept.
            Assert.True(again.Find("夜").Bold);
            again.Remove(again.Find("夜 2"));
            // Remove saves at once, as a fresh store reads three styles.
            Assert.Equal(3, new StyleStore(file).User.Count);
            // A file that is there but can't be read is not overwritten by the next change.
            string kept = File.ReadAllText(file);
            StyleStore locked;
            // FileShare.None keeps the store from reading the file while it is built.
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                locked = new StyleStore(file);
            locked.Add(new StyleProfile { Name = "新" });
            // The Add after the failed read leaves the file as it was.
            Assert.Equal(kept, File.ReadAllText(file));
        }
        finally { Directory.Delete(Path.GetDirectoryName(file), true); }
    }
}
