/*
 * The rules that install and remove rest on, through Engine's own Install, Remove and
 * IsInstalled on a fresh game folder. payload/patch.abd was made by a short Python script:
 * the original is Orig below, and the patch's three records keep the bytes before line 10, put
 * "translated line 10 and 11\n" for lines 10 and 11 from its zlib-packed block, and keep the
 * rest; its ABD1 header holds both sizes, the original's SHA-256 and the CRC-32s of the result
 * and of the packed block. payload/badcrc.abd is the same with one byte of the packed block
 * flipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

public class RuleTests : GameTest
{
    static readonly string Orig = string.Concat(Enumerable.Range(0, 40).Select(i => "original line " + i + "\n"));
    static readonly string Patched = Orig.Replace("original line 10\noriginal line 11\n", "translated line 10 and 11\n");
    /// <summary>
    /// Two of these four lines are rewritten by wtfont, as the settings test below expects.
    /// </summary>
    const string Fonts = "addFont:t=\"<system>/tahoma.ttf\"\n  sysFont:t=\"<system>/segoeui.ttf\"\n  sysFont:t=\"<system>/SFArabic.ttf\"\n  sysFont:t=\"<system>/freefont/FreeSerif.ttf\"\n";

    /// <summary>
    /// Lists every file and folder below a game-relative folder as paths relative to it. Ordinal
    /// order puts capitals first, so TestGame.bin sorts ahead of a.bin in the expected arrays.
    /// </summary>
    string[] Tree(string rel)
    {
        return Directory.GetFileSystemEntries(G(rel), "*", SearchOption.AllDirectories).Select(f => f.Substring(G(rel).Length + 1)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
    }

    [Fact]
    public void ManifestLinesBecomeSettingsAndActions()
    {
        Assert.Equal("Test Game", C.Title);
        // The value a=b shows that a setting may itself hold '='.
        Assert.Equal("a=b", C.Subtitle);
        Assert.Equal("Test Credit", C.Credit);
        Assert.Equal(new[] { "TestGameProc" }, C.Procs);
        Assert.Equal(new[] { "TestGame.bin" }, C.Markers);
        Assert.Equal(new[] { "Test note" }, C.Notes);
        // Each act is joined as Kind, Src, Dst, Root, Vanilla and Variant, so acts with no Vanilla
        // or Variant end in two spaces. The third act carries vanilla old.txt and variant v2.
        Assert.Equal(new[] { @"tree pack Data\Pack game  ", @"copy strings.txt Data\strings.txt game  ", @"copy strings.txt Data\v2.txt game old.txt v2", "tree pack Pack appdata:TestGame  v2" },
            C.Acts.Select(a => string.Join(" ", a.Kind, a.Src, a.Dst, a.Root, a.Vanilla, a.Variant)));
    }

    [Fact]
    public void LayoutIsKnownByMarkerSizeOrLengthRecord()
    {
        // At 5 bytes, only the two acts without a variant apply, since v1 has none of its own. At
        // 7 bytes, the two v2 acts join them.
        C.Variants = new List<string[]> { new[] { "v1", "TestGame.bin", "5" }, new[] { "v2", "TestGame.bin", "7" } };
        Assert.Equal(new string[] { null, null }, E.ActsFor(Game).Select(a => a.Variant));
        Put("TestGame.bin", "1234567");
        Assert.Equal(new[] { null, null, "v2", "v2" }, E.ActsFor(Game).Select(a => a.Variant));
        // At 9 bytes, a .arabic_len file holding 5 makes the layout v1, so the recorded length is
        // used instead of the marker's size.
        Put("TestGame.bin", "123456789");
        Put("TestGame.bin.arabic_len", "5");
        Assert.Equal("v1", E.VariantOf(Game));
        // Without the record, 9 bytes matches no layout, so install, remove and IsInstalled all
        // fail and Data keeps only its untouched strings.txt.
        File.Delete(G("TestGame.bin.arabic_len"));
        Put(@"Data\strings.txt", "original");
        Assert.False(E.Install(Game));
        Assert.False(E.Remove(Game));
        Assert.False(E.IsInstalled(Game));
        Assert.Equal(new[] { "strings.txt" }, Tree("Data"));
    }

    [Fact]
    public void NonSteamCopyGetsNosteamActionsAndRemoveTakesBoth()
    {
        // In this folder, install writes only the nosteam file, yet remove deletes both, including
        // a steam.txt put there afterwards.
        Acts(Do("copy", "strings.txt", "steam.txt"), Do("copy", "strings.txt", "nosteam.txt"));
        C.Acts[0].Variant = "steam";
        C.Acts[1].Variant = "nosteam";
        Assert.True(E.Install(Game));
        Assert.False(Has("steam.txt"));
        Assert.True(Has("nosteam.txt"));
        Put("steam.txt", "translated");
        Assert.True(E.Remove(Game));
        Assert.False(Has("steam.txt") || Has("nosteam.txt"));
    }

    [Fact]
    public void CopyKeepsTheFirstOriginalAndRemoveRestoresIt()
    {
        // The second install finds the file changed by the game but keeps the first backup, so
        // remove brings back "original" and deletes the backup.
        Acts(Do("copy", "strings.txt", "a.txt"));
        Put("a.txt", "original");
        Assert.True(E.Install(Game));
        Put("a.txt", "changed by an update");
        Assert.True(E.Install(Game));
        Assert.Equal("translated", Read("a.txt"));
        Assert.True(E.Remove(Game));
        Assert.Equal("original", Read("a.txt"));
        Assert.False(Has("a.txt.arabic_orig"));
    }

    [Fact]
    public void CopyBacksUpNeitherAnIdenticalFileNorAnOldTranslation()
    {
        // Vanilla holds a file name and, after ';', a hex value, and three of the acts share it.
        var old = "old.txt;c49fea7425fa7f8699897a97c159c6690267d9003bb78c53fafa8fc15c325d84";
        Acts(Do("copy", "strings.txt", "same.txt"), Do("copy", "strings.txt", "old.txt", vanilla: old),
             Do("copy", "strings.txt", "legacy.txt", vanilla: old), Do("copy", "strings.txt", "other.txt", vanilla: old));
        Put("same.txt", "translated");
        Put("old.txt", "old translation");
        Put("legacy.txt", "legacy");
        Put("other.txt", "original");
        // same.txt already matches the payload and gets no backup. Of the four targets, only
        // other.txt gains an .arabic_orig, while legacy.txt is overwritten with no backup.
        Assert.True(E.Install(Game));
        Assert.Equal("translated", Read("legacy.txt"));
        Assert.Equal(new[] { "other.txt.arabic_orig" }, Directory.GetFiles(Game, "*.arabic_orig").Select(Path.GetFileName));
    }

    [Fact]
    public void CopyRemoveWithoutBackupPrunesEmptyFoldersUpToTheGame()
    {
        // The marker is deleted so that the final check covers the whole folder; install still
        // succeeds without it.
        File.Delete(G("TestGame.bin"));
        Acts(Do("copy", "strings.txt", @"New\Deep\a.txt"));
        Assert.True(E.Install(Game));
        Assert.True(Has(@"New\Deep\a.txt"));
        Assert.True(E.Remove(Game));
        Assert.True(Directory.Exists(Game));
        // Remove deletes a.txt, then the emptied Deep and New folders, but keeps the game folder
        // itself.
        Assert.Empty(Directory.GetFileSystemEntries(Game));
    }

    [Fact]
    public void TreeWritesAndRemovesOnlyItsOwnFiles()
    {
        // The act is built directly, so Root and Vanilla stay unset.
        Acts(new Act { Kind = "tree", Src = "pack", Dst = "Pack" });
        Put(@"Pack\keep.txt", "kept");
        Assert.True(E.Install(Game));
        Assert.Equal(new[] { "a.txt", "keep.txt", "sub", "sub/b.txt" }, Tree("Pack"));
        Assert.True(E.Remove(Game));
        Assert.Equal(new[] { "keep.txt" }, Tree("Pack"));
    }

    [Fact]
    public void PatchAndUpkApplyWithBackupAndRemoveRestores()
    {
        // Both files start as Orig and must end as Patched, each with Orig as its backup.
        Acts(Do("patch", "patch.abd", "p.txt"), Do("upk", "patch.abd", "u.txt", "670"));
        Put("p.txt", Orig);
        Put("u.txt", Orig);
        Assert.True(E.Install(Game));
        Assert.Equal(Patched, Read("p.txt"));
        Assert.Equal(Patched, Read("u.txt"));
        Assert.Equal(Orig, Read("u.txt.arabic_orig"));
        // With p.txt's backup gone, IsInstalled stays true, and a second install leaves the
        // already patched file alone without making a backup.
        File.Delete(G("p.txt.arabic_orig"));
        Assert.True(E.IsInstalled(Game));
        Assert.True(E.Install(Game));
        Assert.False(Has("p.txt.arabic_orig"));
        // The backup put back by hand is what remove restores p.txt from; u.txt comes back from
        // its own backup, which remove then deletes.
        Put("p.txt.arabic_orig", Orig);
        Assert.True(E.Remove(Game));
        Assert.Equal(Orig, Read("p.txt"));
        Assert.Equal(Orig, Read("u.txt"));
        Assert.False(Has("u.txt.arabic_orig"));
    }

    [Fact]
    public void PatchRefusesAnotherFileAndAFailingFirstPatchStopsTheInstall()
    {
        // In each case the patch act comes first and a copy follows it. Install must fail, p.txt
        // must keep its text, and no backup may appear.
        Action<Act, string> refused = (act, text) => {
            Acts(act, Do("copy", "strings.txt", "c.txt"));
            Put("p.txt", text);
            Assert.False(E.Install(Game));
            Assert.Equal(text, Read("p.txt"));
            Assert.False(Has("p.txt.arabic_orig"));
        };
        // One extra byte changes the size.
        refused(Do("patch", "patch.abd", "p.txt"), Orig + "!");
        // "5" becomes "X", which keeps the size but changes the content.
        refused(Do("patch", "patch.abd", "p.txt"), Orig.Replace("line 5\n", "line X\n"));
        // The original is right, but badcrc.abd has one flipped byte in its packed block.
        refused(Do("patch", "badcrc.abd", "p.txt"), Orig);
        // c.txt was never written, so the copy after a failed first patch did not run.
        Assert.False(Has("c.txt"));
        refused(Do("upk", "patch.abd", "p.txt", "670"), Orig + "!");
    }

    [Fact]
    public void PatchRemoveLeavesAFileThatIsNotOursAndDropsItsBackup()
    {
        // The game writes its own text after install, so remove leaves that file and only drops
        // the backup, instead of writing Orig over it.
        Acts(Do("patch", "patch.abd", "p.txt"));
        Put("p.txt", Orig);
        Assert.True(E.Install(Game));
        Put("p.txt", "restored by the game");
        Assert.True(E.Remove(Game));
        Assert.Equal("restored by the game", Read("p.txt"));
        Assert.False(Has("p.txt.arabic_orig"));
    }

    [Fact]
    public void SwapNeedsTheExpectedSizeAndSwapoptSkipsOtherwise()
    {
        // "original" is 8 bytes and matches Num "8", so both acts swap the file and remove
        // restores it.
        Acts(Do("swap", "strings.txt", "s.txt", "8"), Do("swapopt", "strings.txt", "o.txt", "8"));
        Put("s.txt", "original");
        Put("o.txt", "original");
        Assert.True(E.Install(Game));
        Assert.Equal("translated", Read("s.txt"));
        Assert.Equal("translated", Read("o.txt"));
        Assert.True(E.Remove(Game));
        Assert.Equal("original", Read("s.txt"));
        Assert.Equal("original", Read("o.txt"));
        // "other size" is 10 bytes: swapopt alone still lets install succeed without touching
        // o.txt, while swap alone makes install fail and leaves s.txt as it was.
        Put("s.txt", "other size");
        Put("o.txt", "other size");
        Acts(C.Acts[1]);
        Assert.True(E.Install(Game));
        Acts(Do("swap", "strings.txt", "s.txt", "8"));
        Assert.False(E.Install(Game));
        Assert.Equal("other size", Read("s.txt"));
        Assert.Equal("other size", Read("o.txt"));
    }

    [Fact]
    public void ByteEditsAreUndoneOnRemove()
    {
        // The JSON's string value is Base64 of UTF-16 text. Install turns 4821 into "0   ", a 0
        // padded with spaces to four characters, so the text keeps its length.
        var crc = "{\"m_ExtraDataString\": \"" + Convert.ToBase64String(Encoding.Unicode.GetBytes("{\"m_Crc\":4821,\"n\":7}")) + "\"}";
        // append adds TAIL to a 5-byte a.bin. poke writes XYZ from index 2 of the 10-byte p.bin.
        // drop deletes stale.bak.
        Acts(Do("crc0", null, "c.json"), Do("append", "tail.txt", "a.bin", "5"), Do("poke", "poke.txt", "p.bin", "2", "10"), Do("drop", null, "stale.bak"));
        Put("c.json", crc);
        Put("a.bin", "12345");
        Put("p.bin", "0123456789");
        Put("stale.bak", "x");
        Assert.True(E.Install(Game));
        // Splitting on '"' puts the Base64 value at index 3: {, m_ExtraDataString, ": ", value, }.
        Assert.Equal("{\"m_Crc\":0   ,\"n\":7}", Encoding.Unicode.GetString(Convert.FromBase64String(Read("c.json").Split('"')[3])));
        Assert.Equal("12345TAIL", Read("a.bin"));
        Assert.Equal("01XYZ56789", Read("p.bin"));
        Assert.False(Has("stale.bak"));
        Assert.True(E.IsInstalled(Game));
        Assert.True(E.Remove(Game));
        Assert.Equal(crc, Read("c.json"));
        Assert.Equal("12345", Read("a.bin"));
        Assert.Equal("0123456789", Read("p.bin"));
        // stale.bak stays deleted after remove, and no backup file is left behind.
        Assert.Equal(new[] { "TestGame.bin", "a.bin", "c.json", "p.bin" }, Tree(""));
    }

    [Fact]
    public void AppendAndPokeRefuseAnotherSizeAndStopTheInstall()
    {
        // Both files are one byte over the expected 5 and 10. Each act then fails the install
        // before the copy behind it runs, and the files keep their bytes.
        Put("a.bin", "123456");
        Put("p.bin", "01234567890");
        Acts(Do("append", "tail.txt", "a.bin", "5"), Do("copy", "strings.txt", "c.txt"));
        Assert.False(E.Install(Game));
        Acts(Do("poke", "poke.txt", "p.bin", "2", "10"), Do("copy", "strings.txt", "c.txt"));
        Assert.False(E.Install(Game));
        Assert.Equal(new[] { "TestGame.bin", "a.bin", "p.bin" }, Tree(""));
        Assert.Equal("123456", Read("a.bin"));
        Assert.Equal("01234567890", Read("p.bin"));
    }

    [Fact]
    public void SettingsAreSetOnInstallAndResetOnRemove()
    {
        // Each run gets a fresh key under HKCU, which the finally deletes even when an assertion
        // fails.
        var key = @"Software\SetupTests\" + Guid.NewGuid().ToString("N");
        var blk = "video{\n}\ndebug{\n  x:i=1\n}\n";
        var kv = Path.Combine(E.Docs, "TestGame", "game.cfg");
        // lang sets LANGUAGE_LIST to ar,en and LANGUAGE to 7. kv sets lang to "ar" in each *.cfg
        // under docs:TestGame. reg sets the Language value to 7. blk adds a line to the debug
        // block. Remove brings back en, 1 and the original block.
        Acts(new Act { Kind = "lang", Dst = "lang.ini", Num = "7", List = "ar,en", Vanilla = "en" },
             new Act { Kind = "kv", Dst = "*.cfg", Root = "docs:TestGame", Src = "lang", Num = "ar", Vanilla = "en" },
             new Act { Kind = "reg", Dst = key, Src = "Language", Num = "7", Vanilla = "1" },
             Do("blk", "debug", "config.blk", "useArabic:b=yes"), Do("wtfont", null, "fonts.blk"));
        Put("lang.ini", "LANGUAGE_LIST='en'\nLANGUAGE = 1\n");
        Directory.CreateDirectory(Path.GetDirectoryName(kv));
        File.WriteAllText(kv, "{\n  lang = \"en\"\n}\n");
        Put("config.blk", blk);
        Put("fonts.blk", Fonts);
        try
        {
            Assert.True(E.Install(Game));
            Assert.Equal("LANGUAGE_LIST='ar,en'\nLANGUAGE = 7\n", Read("lang.ini"));
            Assert.Equal("{\n  lang = \"ar\"\n}\n", File.ReadAllText(kv));
            Assert.Equal(7, Registry.CurrentUser.OpenSubKey(key).GetValue("Language"));
            // The new line goes first inside debug{, ahead of x:i=1, and video is left alone.
            Assert.Equal("video{\n}\ndebug{\n  useArabic:b=yes\n  x:i=1\n}\n", Read("config.blk"));
            // Each replacement keeps the line's length: 13 spaces plus the 22-character range make
            // 35 like the SFArabic line, and 23 plus 22 make 45 like the FreeSerif line.
            Assert.Equal(Fonts.Replace("  sysFont:t=\"<system>/SFArabic.ttf\"", new string(' ', 13) + "range:ip2=64336, 65023")
                .Replace("  sysFont:t=\"<system>/freefont/FreeSerif.ttf\"", new string(' ', 23) + "range:ip2=65136, 65279"), Read("fonts.blk"));
            Assert.True(E.Remove(Game));
            Assert.Equal("LANGUAGE_LIST='en'\nLANGUAGE = 1\n", Read("lang.ini"));
            Assert.Equal("{\n  lang = \"en\"\n}\n", File.ReadAllText(kv));
            Assert.Equal(1, Registry.CurrentUser.OpenSubKey(key).GetValue("Language"));
            Assert.Equal(blk, Read("config.blk"));
            Assert.Equal(Fonts, Read("fonts.blk"));
            Assert.False(Has("fonts.blk.arabic_orig"));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(key); }
    }

    [Fact]
    public void BlkNeedsItsFileAndWtfontItsFontBlock()
    {
        // blk fails on a missing config.blk, yet remove of the same act still returns true.
        Acts(Do("blk", "debug", "config.blk", "useArabic:b=yes"));
        Assert.False(E.Install(Game));
        Assert.True(E.Remove(Game));
        Acts(Do("wtfont", null, "fonts.blk"));
        // The block lacks the font lines wtfont expects, so install fails and the file is left as
        // it was.
        Put("fonts.blk", "sysFont:t=\"<system>/other.ttf\"\n");
        Assert.False(E.Install(Game));
        Assert.Equal("sysFont:t=\"<system>/other.ttf\"\n", Read("fonts.blk"));
    }
}
