/*
 * Builds a fixed-size right-to-left window that locates a game folder, checks it, and installs or
 * removes the translation through the shared Engine. Configuration is loaded once and passed to
 * Engine, and Engine's log and progress callbacks are routed back to the UI thread through UI.
 * AutoFind runs when the form is first shown and tries quick registry, library and drive guesses
 * on the UI thread. When those fail and cfg.DeepFind is set, it moves to DeepFind on a background
 * thread. Install and remove also run on a worker thread, with both buttons disabled until the
 * worker finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Main window. The path TextBox is the single source of the chosen folder, and Check and Run
/// re-read it each time through Root.
/// </summary>
internal class SetupForm : Form
{
    static readonly Color Navy = Color.FromArgb(11, 20, 38);
    static readonly Color Panel2 = Color.FromArgb(18, 30, 56);
    static readonly Color Gold = Color.FromArgb(222, 178, 84);
    static readonly Color Gold2 = Color.FromArgb(160, 118, 40);
    static readonly Color Txt = Color.FromArgb(225, 230, 240);
    static readonly Color Red = Color.FromArgb(150, 40, 40);

    TextBox path;
    RichTextBox log;
    ProgressBar bar;
    Button bInstall, bRemove;
    /// <summary>
    /// Loaded once in the constructor and shared with Engine, so both see the same title, folder
    /// name, markers and process names.
    /// </summary>
    Cfg cfg;
    Engine eng;

    public SetupForm()
    {
        cfg = Cfg.Load();
        // Engine may report from worker threads, so each message goes through UI; err=true turns
        // the line Salmon, otherwise Log falls back to the default text colour.
        eng = new Engine(cfg, (m, err) => UI(() => Log(m, err ? Color.Salmon : (Color?)null)));
        // Clamps before assigning because ProgressBar throws outside Minimum..Maximum: a report of
        // 120 shows as 100 and -5 as 0.
        eng.Progress = p => UI(() => bar.Value = Math.Max(0, Math.Min(100, p)));
        Text = cfg.Title + " - " + cfg.Brand + " V1";
        ClientSize = new Size(760, 560);
        BackColor = Navy;
        ForeColor = Txt;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        Font = new Font("Segoe UI", 10f);
        // A missing or unreadable embedded icon only leaves the default icon, because Res and Icon
        // failures are swallowed here.
        try { Icon = new Icon(Res("app.ico")); } catch { }

        var top = new Panel { Dock = DockStyle.Top, Height = 190, BackColor = Navy };
        top.Paint += (s, e) => {
            // Draws a 3-pixel gold gradient strip at y=186, the bottom edge of the 190-pixel
            // header panel.
            using (var b = new LinearGradientBrush(new Rectangle(0, 186, Width, 3), Gold2, Gold, 0f))
                e.Graphics.FillRectangle(b, 0, 186, Width, 3);
        };
        var logo = new PictureBox { Size = new Size(150, 154), Location = new Point(18, 18),
            SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        try { logo.Image = Image.FromStream(Res("logo.png")); } catch { }
        // UseMnemonic=false keeps any '&' in configured text visible instead of turning it into an
        // access-key underline.
        var ttl = new Label { UseMnemonic = false, Text = cfg.Title, Font = new Font("Segoe UI", 24f, FontStyle.Bold), ForeColor = Gold, AutoSize = true, Location = new Point(190, 34), BackColor = Color.Transparent };
        var sub = new Label { UseMnemonic = false, Text = cfg.Subtitle, Font = new Font("Segoe UI", 12f), ForeColor = Txt, AutoSize = true, Location = new Point(192, 88), BackColor = Color.Transparent };
        var cred = new Label { UseMnemonic = false, Text = cfg.Credit, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Gold, AutoSize = true, Location = new Point(192, 124), BackColor = Color.Transparent };
        top.Controls.AddRange(new Control[] { logo, ttl, sub, cred });

        var lbl = new Label { Text = "مجلد اللعبة:", AutoSize = true, Location = new Point(20, 208), ForeColor = Gold };
        // Forced left-to-right so Windows paths read correctly inside the otherwise right-to-left
        // form.
        path = new TextBox { Location = new Point(20, 234), Width = 480, BackColor = Panel2, ForeColor = Txt, BorderStyle = BorderStyle.FixedSingle, RightToLeft = RightToLeft.No };
        var bBrowse = Btn("استعراض...", Panel2, Txt, new Point(512, 231), 110);
        var bAuto = Btn("بحث تلقائي", Panel2, Txt, new Point(630, 231), 110);
        bInstall = Btn("ثبّت التعريب", Gold, Navy, new Point(20, 280), 350);
        bInstall.Height = 50; bInstall.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
        bRemove = Btn("إزالة التعريب", Red, Color.White, new Point(390, 280), 350);
        bRemove.Height = 50; bRemove.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
        bar = new ProgressBar { Location = new Point(20, 342), Width = 720, Height = 10, Style = ProgressBarStyle.Continuous };
        log = new RichTextBox { Location = new Point(20, 362), Size = new Size(720, 180), BackColor = Panel2, ForeColor = Txt, BorderStyle = BorderStyle.None, ReadOnly = true, Font = new Font("Segoe UI", 10f) };

        Controls.AddRange(new Control[] { top, lbl, path, bBrowse, bAuto, bInstall, bRemove, bar, log });

        bBrowse.Click += (s, e) => {
            using (var dlg = new FolderBrowserDialog { Description = "اختر مجلد اللعبة" })
                if (dlg.ShowDialog(this) == DialogResult.OK) { path.Text = dlg.SelectedPath; Check(); }
        };
        bAuto.Click += (s, e) => AutoFind();
        bInstall.Click += (s, e) => Run(true);
        bRemove.Click += (s, e) => Run(false);
        // Uses Shown rather than the constructor, so the window handle exists before AutoFind
        // starts its background thread. Results posted through UI would otherwise be dropped.
        Shown += (s, e) => { Log("مرحباً بك في مثبت تعريب " + cfg.Brand + ".", Gold); AutoFind(); };
    }

    /// <summary>
    /// Shared factory for flat buttons with a gold border. Height 30 is the default, and the two
    /// large action buttons raise it to 50 afterwards.
    /// </summary>
    Button Btn(string t, Color bg, Color fg, Point p, int w)
    {
        var b = new Button { Text = t, BackColor = bg, ForeColor = fg, FlatStyle = FlatStyle.Flat,
            Location = p, Width = w, Height = 30, Cursor = Cursors.Hand };
        b.FlatAppearance.BorderColor = Gold2;
        return b;
    }

    /// <summary>
    /// Matches the embedded resource by name suffix, so the namespace prefix is not needed. First
    /// throws when nothing matches, and both callers catch that.
    /// </summary>
    static Stream Res(string n)
    {
        var a = Assembly.GetExecutingAssembly();
        return a.GetManifestResourceStream(a.GetManifestResourceNames().First(x => x.EndsWith(n)));
    }

    /// <summary>
    /// Moves the caret to the end before setting SelectionColor, so the colour applies only to the
    /// appended line and earlier lines keep their own colours.
    /// </summary>
    void Log(string s, Color? c = null)
    {
        log.SelectionStart = log.TextLength;
        log.SelectionColor = c ?? Txt;
        log.AppendText(s + "\n");
        log.ScrollToCaret();
    }

    /// <summary>
    /// Posts asynchronously to the UI thread. Before the handle exists the action is silently
    /// discarded.
    /// </summary>
    void UI(Action a) { if (IsHandleCreated) BeginInvoke(a); }

    void AutoFind()
    {
        // Ordered search roots. Distinct later keeps the first occurrence, so Steam locations are
        // tried before drive guesses and system folders.
        var roots = new List<string>();
        // 1) Steam: registry + every library folder
        foreach (var k in new[] { "HKEY_CURRENT_USER\\Software\\Valve\\Steam",
                                  "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Valve\\Steam" })
            foreach (var vn in new[] { "SteamPath", "InstallPath" })
                try { var v = Registry.GetValue(k, vn, null) as string; if (v != null) roots.Add(v.Replace('/', '\\')); } catch { }
        // Iterates a snapshot because library paths from libraryfolders.vdf are appended to roots
        // inside the loop.
        foreach (var r in roots.ToArray())
        {
            try
            {
                // Each "path" entry in the file has doubled backslashes, so "D:\\\\Games" is added
                // as "D:\\Games".
                var vdf = Path.Combine(r, "steamapps\\libraryfolders.vdf");
                if (File.Exists(vdf))
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                        roots.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
            }
            catch { }
        }

        // 2) common library folders on every drive
        foreach (var d in DriveInfo.GetDrives())
            if (d.DriveType == DriveType.Fixed && d.IsReady)
            {
                roots.Add(Path.Combine(d.RootDirectory.FullName, "SteamLibrary"));
                roots.Add(Path.Combine(d.RootDirectory.FullName, "Program Files (x86)\\Steam"));
                roots.Add(Path.Combine(d.RootDirectory.FullName, "Games"));
            }

        // 3) local data roots
        foreach (var sf in new[] { Environment.SpecialFolder.LocalApplicationData,
                                   Environment.SpecialFolder.ProgramFiles,
                                   Environment.SpecialFolder.ProgramFilesX86 })
            try { var v = Environment.GetFolderPath(sf); if (!string.IsNullOrEmpty(v)) roots.Add(v); } catch { }

        // Tries the configured folder name as given and without spaces ("My Game" and "MyGame").
        // With no spaces, Distinct leaves a single name.
        var names = new[] { cfg.Folder, cfg.Folder.Replace(" ", "") }
                              .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var seen = roots.Distinct(StringComparer.OrdinalIgnoreCase);
        // For each root, tries root\steamapps\common\name and then root\name. The first folder
        // that ValidGame accepts is shown, checked, and ends the search.
        foreach (var root in seen)
            foreach (var n in names)
                foreach (var c in new[] { Path.Combine(root, "steamapps\\common\\" + n), Path.Combine(root, n) })
                    if (eng.ValidGame(c)) { path.Text = c; Log("تم العثور على اللعبة: " + c, Color.LightGreen); Check(); return; }

        // 4) deep drive search (slow on HDDs - runs in the background)
        if (!cfg.DeepFind) { Log("لم أجد اللعبة تلقائياً. اضغط \"استعراض\" واختر مجلدها.", Color.Orange); return; }
        Log("جارٍ البحث عن اللعبة في الأقراص...");
        // DeepFind can scan whole drives, so it runs on a background thread. Only its result is
        // marshalled back to update the path box and log.
        new Thread(() => { string found = DeepFind(); UI(() => {
            if (found != null) { path.Text = found; Log("تم العثور على اللعبة: " + found, Color.LightGreen); Check(); }
            else Log("لم أجد اللعبة تلقائياً. اضغط \"استعراض\" واختر مجلدها.", Color.Orange);
        }); }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Locates the game folder; a folder counts only when all marker
    /// files are present. Never asks the user.
    /// </summary>
    public string DeepFind()
    {
        // A. Processes already running reveal the game's real folder.
        foreach (var proc in cfg.Procs)
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(proc))
                try
                {
                    // MainModule can throw for protected or 64-bit processes; the catch just moves
                    // on to the next process.
                    var dir = Path.GetDirectoryName(p.MainModule.FileName);
                    // Tests the executable's folder, its parent and its grandparent. For
                    // C:\G\bin\x64\game.exe that is C:\G\bin\x64, then C:\G\bin, then C:\G.
                    for (int i = 0; i < 3 && dir != null; i++, dir = Path.GetDirectoryName(dir))
                        if (AllMarkers(dir)) return dir;
                }
                catch { }

        // Steps B to E only collect paths, and step F accepts one only if AllMarkers holds.
        var cand = new List<string>();   // gathered but NOT yet proven
        // B. Epic games are tracked by their manifest.
        try
        {
            var manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                   "Epic\\EpicGamesLauncher\\Data\\Manifests");
            if (Directory.Exists(manifests))
                foreach (var f in Directory.GetFiles(manifests, "*.item"))
                    try
                    {
                        var m = Regex.Match(File.ReadAllText(f), "\"InstallLocation\"\\s*:\\s*\"([^\"]+)\"");
                        // Undoes JSON escaping and normalises slashes, so "C:\\\\Games/X" becomes
                        // "C:\\Games\\X".
                        if (m.Success) cand.Add(m.Groups[1].Value.Replace("\\\\", "\\").Replace('/', '\\'));
                    }
                    catch { }
        }
        catch { }
        // C. GOG registry installs.
        foreach (var gog in new[] { @"SOFTWARE\WOW6432Node\GOG.com\Games", @"SOFTWARE\GOG.com\Games" })
            try
            {
                // Each GOG subkey is one game, and its "path" value is taken as a candidate
                // without any name filter. The marker check in step F rejects the other games.
                using (var gk = Registry.LocalMachine.OpenSubKey(gog))
                    if (gk != null) foreach (var sub in gk.GetSubKeyNames())
                        using (var g = gk.OpenSubKey(sub))
                        { var p = g == null ? null : g.GetValue("path") as string; if (p != null) cand.Add(p); }
            }
            catch { }
        // D. Any installed app whose name mentions the game (64 and 32 bit registry views).
        var names = new[] { cfg.Folder, cfg.Folder.Replace(" ", "") }
                             .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Reads both hives in both registry views, because a 32-bit install on a 64-bit system is
        // listed only under the 32-bit view.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                try
                {
                    using (var bk = RegistryKey.OpenBaseKey(hive, view))
                    using (var un = bk.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                        if (un != null) foreach (var sub in un.GetSubKeyNames())
                            try
                            {
                                using (var ik = un.OpenSubKey(sub))
                                {
                                    var dn = ik == null ? null : ik.GetValue("DisplayName") as string;
                                    var iloc = ik == null ? null : ik.GetValue("InstallLocation") as string;
                                    // Keeps an entry only when its DisplayName contains one of the
                                    // name variants, ignoring case. Quotes around InstallLocation
                                    // are trimmed.
                                    if (dn != null && iloc != null && names.Any(a => dn.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0))
                                        cand.Add(iloc.Trim('"'));
                                }
                            }
                            catch { }
                }
                catch { }
        // E. Desktop and Start-menu shortcuts.
        try
        {
            var dirs = new List<string>();
            foreach (var sf in new[] { Environment.SpecialFolder.DesktopDirectory,
                                       Environment.SpecialFolder.CommonDesktopDirectory,
                                       Environment.SpecialFolder.StartMenu,
                                       Environment.SpecialFolder.CommonStartMenu })
                try { var sp = Environment.GetFolderPath(sf); if (!string.IsNullOrEmpty(sp) && Directory.Exists(sp)) dirs.Add(sp); }
                catch { }
            // Uses the WScript.Shell COM object through late binding to read shortcut targets. If
            // the ProgID is missing, shell is null and the shortcut step is skipped.
            var shellT = Type.GetTypeFromProgID("WScript.Shell");
            var shell = shellT == null ? null : Activator.CreateInstance(shellT);
            if (shell != null) foreach (var dir in dirs)
                foreach (var lnk in Directory.EnumerateFiles(dir, "*.lnk", SearchOption.AllDirectories).Take(400))
                {
                    try
                    {
                        // The file-name filter runs before the COM call, so only shortcuts named
                        // after the game are resolved.
                        if (!names.Any(x => Path.GetFileNameWithoutExtension(lnk).IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0))
                            continue;
                        var sc = shellT.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                        var tgt = sc.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, sc, null) as string;
                        var dir2 = string.IsNullOrEmpty(tgt) ? null : Path.GetDirectoryName(tgt);
                        // Adds the target's folder and every ancestor up to the drive root; the
                        // Length<=3 check stops at a root such as "C:\". This catches executables
                        // that sit in a subfolder of the game.
                        for (; dir2 != null; dir2 = Path.GetDirectoryName(dir2))
                        { cand.Add(dir2); if (dir2.Length <= 3) break; }
                    }
                    catch { }
                }
        }
        catch { }

        // F. Prove every candidate by its files. A known, not yet translated copy wins at once.
        var proven = new List<string>();
        foreach (var c in cand)
        {
            try
            {
                if (!AllMarkers(c)) continue;
                // Normalises to a full path without a trailing backslash, so the case-insensitive
                // duplicate check treats "C:\\G\\" and "c:\\g" as the same folder. A drive root
                // keeps its backslash, since "C:" alone means the current folder on that drive.
                var full = Path.GetFullPath(c);
                if (full != Path.GetPathRoot(full)) full = full.TrimEnd('\\');
                // A folder Engine recognises as a known variant that is not yet translated is the
                // preferred answer, so it returns at once without the slower drive scan.
                if (eng.VariantOf(full) != null && !eng.IsInstalled(full)) return full;
                if (!proven.Contains(full, StringComparer.OrdinalIgnoreCase)) proven.Add(full);
            }
            catch { }
        }

        // G. Scan the user's downloads, desktop and documents, then every fixed drive.
        var userRoots = new List<string>();
        // A missing USERPROFILE only skips these three folders; the drive roots are still added.
        var userProfile = Environment.GetEnvironmentVariable("USERPROFILE");
        if (userProfile != null)
            foreach (var n in new[] { "Downloads", "Desktop", "Documents" })
                userRoots.Add(Path.Combine(userProfile, n));
        foreach (var d in DriveInfo.GetDrives())
        {
            try { if (d.DriveType == DriveType.Fixed && d.IsReady) userRoots.Add(d.RootDirectory.FullName); }
            catch { }
        }
        // Directory names never descended into, compared by name only at any depth.
        var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Windows", "$Recycle.Bin", "System Volume Information", "ProgramData", "AppData",
              "Recovery", "$WinREAgent", "node_modules", ".git" };
        foreach (var userRoot in userRoots)
        {
            // Breadth-first queue of (folder, depth) pairs, so shallow folders are tested before
            // deeper ones.
            var queue = new Queue<KeyValuePair<string, int>>();
            queue.Enqueue(new KeyValuePair<string, int>(userRoot, 0));
            while (queue.Count > 0)
            {
                var it = queue.Dequeue();
                // A matching folder is recorded and not descended into, so nested copies inside a
                // game folder are not collected.
                if (AllMarkers(it.Key))
                {
                    var full = Path.GetFullPath(it.Key);
                    if (full != Path.GetPathRoot(full)) full = full.TrimEnd('\\');
                    if (!proven.Contains(full, StringComparer.OrdinalIgnoreCase)) proven.Add(full);
                    continue;
                }
                // The depth check comes after the marker test: folders at depth 4 are still tested
                // but their children are never queued.
                if (it.Value >= 4) continue;
                string[] sub;
                // Unreadable folders, such as access-denied ones, are skipped instead of stopping
                // the scan.
                try { sub = Directory.GetDirectories(it.Key); } catch { continue; }
                foreach (var s in sub)
                    if (!skip.Contains(Path.GetFileName(s))) queue.Enqueue(new KeyValuePair<string, int>(s, it.Value + 1));
            }
        }
        // Ranks the proven folders: a known untranslated variant first, then any known variant,
        // then the first proven folder. Returns null when nothing was proven.
        foreach (var f in proven)
            try { if (eng.VariantOf(f) != null && !eng.IsInstalled(f)) return f; }
            catch { }
        foreach (var f in proven)
            try { if (eng.VariantOf(f) != null) return f; }
            catch { }
        return proven.FirstOrDefault();
    }

    bool AllMarkers(string dir)
    {
        // Enumerable.All is true on an empty list, so without this guard an empty marker list
        // would accept every folder.
        if (cfg.Markers.Count == 0) return false;
        // Marker paths may use forward slashes. A zero-length marker file counts as missing.
        return cfg.Markers.All(m => { var q = Path.Combine(dir, m.Replace('/', '\\')); return File.Exists(q) && new FileInfo(q).Length > 0; });
    }

    string Root() { return path.Text.Trim(); }

    /// <summary>
    /// Reports whether the typed folder is valid and its install state. IsInstalled failures are
    /// swallowed so only the status line is lost.
    /// </summary>
    void Check()
    {
        if (!eng.ValidGame(Root())) { Log("هذا المجلد لا يحتوي على اللعبة.", Color.Orange); return; }
        try { Log(eng.IsInstalled(Root()) ? "الحالة: التعريب مثبت." : "الحالة: التعريب غير مثبت."); } catch { }
        // Only when HasSteamSplit is true, explains whether letters will be joined, based on
        // IsSteamCopy for the current folder.
        if (eng.HasSteamSplit())
            Log(Engine.IsSteamCopy(Root())
                ? "نسخة ستيم: الحروف العربية ستكون موصولة."
                : "نسخة المشغّل الرسمي (غير ستيم): الحروف العربية ستكون منفصلة، لأن المشغّل يفحص ملفات اللعبة ويرجّع ملف الخط لأصله.", Gold);
    }

    void Run(bool install)
    {
        // Validation and the running-game check happen on the UI thread before any work starts.
        if (!eng.ValidGame(Root())) { Log("اختر مجلد اللعبة أولاً.", Color.Orange); return; }
        if (eng.GameRunning()) { Log("أغلق اللعبة أولاً ثم أعد المحاولة.", Color.Orange); return; }
        bInstall.Enabled = bRemove.Enabled = false;
        bar.Value = 0;
        // Captured here because the worker thread must not read the TextBox.
        var root = Root();
        new Thread(() => {
            try
            {
                // A false result means Engine finished but reported errors through its log
                // callback, so only a summary line is added here.
                var ok = install ? eng.Install(root) : eng.Remove(root);
                UI(() => {
                    if (ok)
                    {
                        Log(install ? "تم تثبيت التعريب بنجاح! استمتع باللعبة." : "تمت إزالة التعريب. اللعبة عادت كما كانت.", Color.LightGreen);
                        if (install) Log("تعريب: " + cfg.Brand, Gold);
                    }
                    else Log("انتهت العملية مع أخطاء، راجع الرسائل أعلاه.", Color.Salmon);
                });
            }
            catch (Exception ex) { UI(() => Log("خطأ: " + ex.Message + "\nلم يتضرر شيء، أعد المحاولة.", Color.Salmon)); }
            // Runs after both the success path and the catch, so the buttons are always re-enabled
            // once the worker ends.
            UI(() => bInstall.Enabled = bRemove.Enabled = true);
        }) { IsBackground = true }.Start();
    }
}
