/*
 * Headless mode: Setup.exe --cli install|remove GAME_FOLDER. Joins Cfg and Engine as SetupForm
 * does, with the engine's messages as lines on standard output and its errors on standard error.
 * Exit codes: 0 when the engine succeeds, 1 when it reports errors, 2 for an unknown verb, a
 * folder that is not the game or a game that is running, which are refused before any change.
 */
using System;

static class Cli
{
    public static int Run(string[] args)
    {
        var verb = args[1];
        if (verb != "install" && verb != "remove")
        {
            Console.Error.WriteLine("الاستخدام: Setup.exe --cli install|remove <مجلد اللعبة>");
            return 2;
        }
        var cfg = Cfg.Load();
        var eng = new Engine(cfg, (m, err) => (err ? Console.Error : Console.Out).WriteLine(m));
        var root = args[2].Trim();
        // The same checks, with the same messages, as SetupForm.Run.
        if (!eng.ValidGame(root)) { Console.Error.WriteLine("اختر مجلد اللعبة أولاً."); return 2; }
        if (eng.GameRunning()) { Console.Error.WriteLine("أغلق اللعبة أولاً ثم أعد المحاولة."); return 2; }
        return (verb == "install" ? eng.Install(root) : eng.Remove(root)) ? 0 : 1;
    }
}
