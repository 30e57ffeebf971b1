/*
 * One test a job, each through the code as the program joins it: the window's install and
 * remove, the payload's split files, --cli, --find, a running game and the window itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public class JobTests : GameTest
{
    [Fact]
    public void InstallThenRemoveRestoresTheGame()
    {
        Put(@"Data\strings.txt", "original strings");
        Put(@"Data\Pack\keep.txt", "kept");
        // The Data folder starts with a vanilla strings.txt and a file of the game's own in the
        // pack folder, so one round trip can show both the backup coming back and a foreign file
        // surviving removal.
        Assert.False(E.IsInstalled(Game));
        Assert.True(E.Install(Game));
        // The copy writes the payload's text and keeps the replaced file beside it under the
        // .arabic_orig suffix.
        Assert.Equal("translated", Read(@"Data\strings.txt"));
        Assert.Equal("original strings", Read(@"Data\strings.txt.arabic_orig"));
        Assert.Equal("a", Read(@"Data\Pack\a.txt"));
        Assert.Equal("b", Read(@"Data\Pack\sub\b.txt"));
        Assert.True(E.IsInstalled(Game));
        Assert.True(E.Remove(Game));
        Assert.Equal("original strings", Read(@"Data\strings.txt"));
        // Only keep.txt remains: remove takes out a.txt, b.txt and the sub folder that the tree
        // act wrote, but not the file that was there before install.
        Assert.Equal(new[] { "keep.txt" }, Directory.GetFileSystemEntries(G(@"Data\Pack")).Select(Path.GetFileName));
        Assert.False(E.IsInstalled(Game));
        // Errors gathers only messages the engine flags as errors, so an empty list means no step
        // complained during either job.
        Assert.Empty(Errors);
    }

    [Fact]
    public void SplitPayloadJoinsNumberedPartsInOrder()
    {
        // Only the name big.dat is given; the expected text part0-part1 is the numbered parts
        // joined in order.
        Acts(Do("copy", "big.dat", "big.dat"));
        Assert.True(E.Install(Game));
        Assert.Equal("part0-part1", Read("big.dat"));
    }

    [Fact]
    public void CliInstallsRemovesAndRefusesAFolderWithoutTheGame()
    {
        Put(@"Data\strings.txt", "original strings");
        // Console.Out is swapped for a StringWriter so the lines Cli sends to standard output can
        // be read back; the finally puts the real writer back even when an assertion fails.
        var stdout = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // args[0] is the --cli switch itself; Cli.Run takes the verb from args[1] and the
            // folder from args[2].
            Assert.Equal(0, Cli.Run(new[] { "--cli", "install", Game }));
            Assert.Equal("translated", Read(@"Data\strings.txt"));
            Assert.Equal(0, Cli.Run(new[] { "--cli", "remove", Game }));
            Assert.Equal("original strings", Read(@"Data\strings.txt"));
            // The match includes Environment.NewLine because Cli writes each engine message with
            // WriteLine, so it proves the message arrived as a whole line.
            Assert.Contains("تم تثبيت: strings.txt" + Environment.NewLine, output.ToString());
            var other = Path.Combine(Root, "other");
            Directory.CreateDirectory(other);
            // The folder has no TestGame.bin, so ValidGame refuses it with 2, and the folder stays
            // empty, which shows nothing was written.
            Assert.Equal(2, Cli.Run(new[] { "--cli", "install", other }));
            Assert.Empty(Directory.GetFileSystemEntries(other));
            // An unknown verb gets 2 even on the real game folder, because the verb is checked
            // before Cfg.Load or the Engine.
            Assert.Equal(2, Cli.Run(new[] { "--cli", "update", Game }));
        }
        finally { Console.SetOut(stdout); }
    }

    [Fact]
    public void FindWritesTheGameFoundUnderDownloadsOrNone()
    {
        // Two candidates sit under a fake home: Empty holds a zero-length marker and Test Game a
        // one-byte marker, and only the second is expected back.
        var home = Path.Combine(Root, "home");
        var empty = Path.Combine(home, "Downloads", "Empty");
        var found = Path.Combine(home, "Downloads", "Games", "Test Game");
        Directory.CreateDirectory(empty);
        File.WriteAllText(Path.Combine(empty, "TestGame.bin"), "");
        Directory.CreateDirectory(found);
        File.WriteAllText(Path.Combine(found, "TestGame.bin"), "1");
        // USERPROFILE is pointed at the fake home so the search under Downloads looks there and
        // not at the real profile.
        Environment.SetEnvironmentVariable("USERPROFILE", home);
        var result = Path.Combine(Root, "found.txt");
        // Program.Main is private and static, so it is reached by reflection, with the string
        // array wrapped as its one argument.
        var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal(0, main.Invoke(null, new object[] { new[] { "--find", result } }));
        Assert.Equal(found, File.ReadAllText(result));
        Directory.Delete(found, true);
        // With the found folder deleted, the same call writes "(none)" to the result file; its
        // return value is not checked here.
        main.Invoke(null, new object[] { new[] { "--find", result } });
        Assert.Equal("(none)", File.ReadAllText(result));
    }

    [Fact]
    public void RunningGameIsSeen()
    {
        // E was built with C, so the name added to C.Procs while a sleep process lives is expected
        // to make GameRunning true; the finally kills the process even if the assertion fails.
        Assert.False(E.GameRunning());
        using (var p = Process.Start("sleep", "30"))
        {
            C.Procs.Add("sleep");
            try { Assert.True(E.GameRunning()); }
            finally { p.Kill(); }
        }
    }

    [Fact]
    public void WindowCaptionShowsTitleAndBrand()
    {
        using (var form = new SetupForm()) Assert.Equal("Test Game - Test Brand V1", form.Text);
    }
}
