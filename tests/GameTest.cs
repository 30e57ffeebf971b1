/*
 * Each test gets a fresh game folder holding the marker TestGame.bin (5 bytes), the tests'
 * manifest loaded by Cfg.Load and an Engine joined to it as SetupForm joins it. The folder lies
 * five levels below the root, past the depth that the drive scan of --find tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class GameTest : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "setup-tests", Guid.NewGuid().ToString("N"), "x");
    protected readonly string Game;
    internal readonly Cfg C = Cfg.Load();
    internal readonly Engine E;
    protected readonly List<string> Errors = new List<string>();

    protected GameTest()
    {
        Game = Path.Combine(Root, "game");
        Directory.CreateDirectory(Game);
        File.WriteAllText(G("TestGame.bin"), "12345");
        E = new Engine(C, (m, err) => { if (err) Errors.Add(m); });
        E.AppData = Path.Combine(Root, "appdata");
        E.Docs = Path.Combine(Root, "docs");
    }

    protected string G(string rel) { return Path.Combine(Game, rel); }
    protected bool Has(string rel) { return File.Exists(G(rel)); }
    protected string Read(string rel) { return File.ReadAllText(G(rel)); }
    protected void Put(string rel, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(G(rel)));
        File.WriteAllText(G(rel), text);
    }
    internal static Act Do(string kind, string src, string dst, string num = null, string vanilla = null)
    {
        return new Act { Kind = kind, Src = src, Dst = dst, Num = num, Vanilla = vanilla };
    }
    internal void Acts(params Act[] acts) { C.Acts = new List<Act>(acts); }

    public void Dispose() { Directory.Delete(Path.GetDirectoryName(Root), true); }
}
