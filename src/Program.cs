/*
 * Chooses the run mode from the arguments: --cli with at least three arguments returns Cli.Run's
 * exit code, --find with a path writes the detected folder and exits without a window, and
 * anything else opens the setup window and returns 0 once it closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// Arabic translation setup.
///
/// Modes:
///   (no args)          GUI setup (WinForms)
///   --cli ...          headless, handled by Cli.Run (at least 3 arguments)
///   --find FILE        write the detected folder, or "(none)", to FILE
/// </summary>
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length >= 3 && args[0] == "--cli") return Cli.Run(args);
        if (args.Length >= 2 && args[0] == "--find")
        {
            // The file is written as UTF-8 without a byte order mark.
            File.WriteAllText(args[1], new SetupForm().DeepFind() ?? "(none)", new UTF8Encoding(false));
            return 0;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
        return 0;
    }
}

class Act
{
    public string Kind, Src, Dst, Num, List, Vanilla, Variant;
    public string Root = "game"; // tree/lang/kv file root, "game" by default
}
