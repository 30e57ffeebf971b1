/*
 * Installs and removes a translation in a game folder by running a configured list of actions
 * (C.Acts), each dispatched on its Kind, against files whose contents come from a compressed
 * bundle embedded in the executable. Install and Remove both call Load first, because Payload and
 * the tree actions read the shared files dictionary that Load fills. Install writes sidecar
 * records next to each changed game file: ".arabic_orig" full backups, ".arabic_len" original
 * sizes and ".arabic_poke<offset>" saved bytes. Remove reads these records to undo each action.
 * VariantOf and ActsFor pick the actions that suit the detected game layout. Progress goes out
 * through the Progress callback as a percentage and messages through Log, whose flag marks an
 * error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.IO.Compression;
using Microsoft.Win32;

class Engine {
    /// <summary>
    /// WtA and WtB are the two font lines WtFont expects to find. WtRA and WtRB replace them,
    /// left-padded with spaces to the same length. WtA is 33 characters and WtRA is 22, so 11
    /// spaces are added; WtB is 43 and WtRB is 22, so 21 spaces are added.
    /// </summary>
    const string WtA = "sysFont:t=\"<system>/SFArabic.ttf\"";
    const string WtB = "sysFont:t=\"<system>/freefont/FreeSerif.ttf\"";
    const string WtRA = "range:ip2=64336, 65023";
    const string WtRB = "range:ip2=65136, 65279";
    public Cfg C;
    public string AppData;
    public Action<string, bool> Log;
    /// <summary>
    /// Base folder for actions whose Root starts with "docs:".
    /// </summary>
    public string Docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
    /// <summary>
    /// Defaults to a no-op delegate, so Progress can be called without a null check.
    /// </summary>
    public Action<int> Progress = delegate { };
    /// <summary>
    /// Stays null until Load runs. Keys are normalised to backslashes and compared
    /// case-insensitively, so config paths written with either slash find the same entry.
    /// </summary>
    Dictionary<string, byte[]> files;

    public Engine(Cfg c, Action<string, bool> log) {
        C = c; Log = log;
        AppData = Environment.GetEnvironmentVariable("APPDATA");
    }

    /// <summary>
    /// Turns forward slashes into backslashes, so config paths and bundle keys compare equal to
    /// Windows paths.
    /// </summary>
    static string Norm(string s) { return s.Replace('/', '\\'); }

    /// <summary>
    /// Picks the folder an action's Dst is relative to. For example, Root "appdata:Game\cfg"
    /// becomes AppData combined with "Game\cfg"; Substring(8) and Substring(5) strip exactly the
    /// "appdata:" and "docs:" prefixes. A null Root, or any other Root, falls back to the game
    /// folder.
    /// </summary>
    public string BaseOf(Act a, string game) {
        if (a.Root != null && a.Root.StartsWith("appdata:")) return Path.Combine(AppData, a.Root.Substring(8));
        if (a.Root != null && a.Root.StartsWith("docs:")) return Path.Combine(Docs, a.Root.Substring(5));
        return game;
    }
    /// <summary>
    /// GetFullPath turns the combined path into an absolute one, resolving any relative segments.
    /// </summary>
    string Dest(Act a, string game) { return Path.GetFullPath(Path.Combine(BaseOf(a, game), Norm(a.Dst))); }

    /// <summary>
    /// Runs only once per Engine. First() throws if no manifest resource name ends in
    /// "payload.lzms". If two bundle entries normalise to the same key, the later one overwrites
    /// the earlier.
    /// </summary>
    void Load() {
        if (files != null) return;
        byte[] b;
        Assembly asm = Assembly.GetExecutingAssembly();
        using (Stream s = asm.GetManifestResourceStream(asm.GetManifestResourceNames().First(x => x.EndsWith("payload.lzms")))) {
            MemoryStream ms = new MemoryStream(); s.CopyTo(ms); b = ms.ToArray();
        }
        files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, byte[]> kv in Lzms.Unbundle(Lzms.Unpack(b)))
            files[Norm(kv.Key)] = kv.Value;
    }
    /// <summary>
    /// Needs Load to have run first. A "sysfont:" name reads a file from the Windows Fonts folder
    /// and returns null if it is absent. Any other name is looked up directly in the bundle.
    /// </summary>
    byte[] Payload(string name) {
        if (name.StartsWith("sysfont:")) {                  // optional font taken from the system fonts folder
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), name.Substring(8));
            return File.Exists(p) ? File.ReadAllBytes(p) : null;
        }
        byte[] d;
        if (files.TryGetValue(Norm(name), out d)) return d;
        // When there is no exact entry, the method joins split parts whose suffix is exactly three
        // digits, in sorted order. For example, "a.pak.000" and "a.pak.001" are concatenated as
        // "a.pak", while "a.pak.1" is ignored. It returns null when neither form exists.
        List<string> parts = files.Keys.Where(k => k.StartsWith(Norm(name) + ".", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(k.Substring(name.Length + 1), @"^\d{3}$")).OrderBy(k => k).ToList();
        if (parts.Count == 0) return null;
        MemoryStream ms = new MemoryStream();
        foreach (string k in parts) { byte[] p = files[k]; ms.Write(p, 0, p.Length); }
        return ms.ToArray();
    }
    /// <summary>
    /// Each variant is [label, marker path, expected size], and the first variant whose marker file
    /// has that size wins. An ".arabic_len" record, when present, stands in for the live length, so
    /// a file that Append made longer is still judged by its size before install. The method
    /// returns "" when no variants are configured.
    /// </summary>
    public string VariantOf(string game) {
        if (C.Variants.Count == 0) return "";
        foreach (string[] v in C.Variants) {
            string f = Path.Combine(game, Norm(v[1]));
            if (!File.Exists(f)) continue;
            string len = File.Exists(f + ".arabic_len") ? File.ReadAllText(f + ".arabic_len").Trim() : new FileInfo(f).Length.ToString();
            if (len == v[2]) return v[0];                 // (label, marker, its arabic_len) or vanilla size
        }
        return null;                                       // no known layout: not 'not installed', but unsupported
    }
    /// <summary>
    /// GetFullPath can throw on a malformed path; such a path is treated as not a Steam copy.
    /// </summary>
    public static bool IsSteamCopy(string game) {     // installed through Steam's own library
        try { return Path.GetFullPath(game).IndexOf(@"\steamapps\common\", StringComparison.OrdinalIgnoreCase) >= 0; }
        catch { return false; }
    }
    public bool HasSteamSplit() { return C.Acts.Any(a => a.Variant == "steam" || a.Variant == "nosteam"); }

    /// <summary>
    /// Keeps actions that have no variant or the detected variant. Actions marked "steam" are kept
    /// only for a Steam copy and "nosteam" ones only otherwise. With all=true both of those
    /// branches are kept; Remove uses this so it undoes whichever branch was installed. A null
    /// result means the layout is unsupported.
    /// </summary>
    public List<Act> ActsFor(string game, bool all = false) {
        string v = VariantOf(game);
        if (v == null) return null;
        bool st = IsSteamCopy(game);
        return C.Acts.Where(a => a.Variant == null || a.Variant == v || (a.Variant=="steam" && (all||st)) || (a.Variant=="nosteam" && (all||!st))).ToList();
    }
    /// <summary>
    /// With no markers configured, any existing folder passes. A marker may name either a file or a
    /// directory.
    /// </summary>
    public bool ValidGame(string root) {
        return Directory.Exists(root) && (C.Markers.Count == 0 || C.Markers.Any(m => File.Exists(Path.Combine(root, Norm(m))) || Directory.Exists(Path.Combine(root, Norm(m)))));
    }
    public bool GameRunning() { return C.Procs.Any(p => Process.GetProcessesByName(p).Length > 0); }
    /// <summary>
    /// The first action whose Kind has a check decides the answer. Kinds without a check, such as
    /// lang, kv, reg, drop, wtfont and blk, are passed over. A tree action with no bundled files
    /// also lets the loop go on.
    /// </summary>
    public bool IsInstalled(string game) {
        List<Act> acts = ActsFor(game);
        if (acts == null) return false;
        ulong osz, nsz; string dp, full;
        foreach (Act a in acts) {
            if (a.Kind == "copy") return File.Exists(Dest(a, game));
            // A patch counts as installed when its backup exists, or when the live file already
            // has the patched size taken from the patch header.
            if (a.Kind == "patch") { dp = Dest(a, game); return File.Exists(dp + ".arabic_orig") || (PatchSizes(a.Src, out osz, out nsz) && File.Exists(dp) && new FileInfo(dp).Length == (long)nsz); }
            if (a.Kind == "swap" || a.Kind == "swapopt" || a.Kind == "crc0" || a.Kind == "upk") return File.Exists(Dest(a, game) + ".arabic_orig");
            if (a.Kind == "append") return File.Exists(Dest(a, game) + ".arabic_len");
            if (a.Kind == "poke") return File.Exists(Dest(a, game) + ".arabic_poke" + a.Num);
            // Checks only the first bundled file under the tree prefix. The Substring removes the
            // prefix and its trailing backslash.
            if (a.Kind == "tree") { Load(); full = files.Keys.FirstOrDefault(x => x.StartsWith(Norm(a.Src) + "\\")); if (full != null) return File.Exists(Path.Combine(Dest(a, game), full.Substring(a.Src.Length + 1))); }
        }
        return false;
    }
    bool Crc0(string dst) {   // reset the CRC digits stored inside the file's embedded data, in place
        if (!File.Exists(dst)) { Log("ملف اللعبة غير موجود: " + Path.GetFileName(dst), true); return false; }
        // The embedded value is base64 inside text. Its decoded bytes are UTF-16LE
        // (Encoding.Unicode), so the key is searched as UTF-16 bytes, and each digit is followed
        // by a zero byte.
        string ft = File.ReadAllText(dst, Encoding.UTF8);
        Match m = Regex.Match(ft, @"""m_ExtraDataString""\s*:\s*""([^""]*)""");
        if (!m.Success) { Log("تعذّر تجهيز " + Path.GetFileName(dst) + " (صيغة غير متوقعة).", true); return false; }
        byte[] extra = Convert.FromBase64String(m.Groups[1].Value);
        byte[] key = Encoding.Unicode.GetBytes("\"m_Crc\":");
        int changed = 0;
        // The bound leaves at least one byte after a match, so the digit loop has something to
        // read.
        for (int i = 0; i + key.Length < extra.Length; i++) {
            bool hit = true; for (int k = 0; k < key.Length; k++) if (extra[i + k] != key[k]) { hit = false; break; }
            if (!hit) continue;
            int j = i + key.Length; bool first = true;
            // Example: the UTF-16 digits "4821" become "0" followed by three spaces. The byte
            // count never changes, and changed counts only bytes that actually differ, so a value
            // that is already blanked leaves it at 0.
            while (j + 1 < extra.Length && extra[j] >= '0' && extra[j] <= '9' && extra[j + 1] == 0) {
                byte want = first ? (byte)'0' : (byte)' ';     // first digit becomes "0", the remaining ones are blanked
                if (extra[j] != want) { extra[j] = want; changed++; }
                first = false; j += 2;
            }
            // After the loop's i++, scanning resumes right after the last digit that was
            // rewritten.
            i = j - 1;
        }
        // Nothing changed, so no backup is made and the file is not written.
        if (changed == 0) { Log("• ملف الفهرس مجهّز مسبقاً.", false); return true; }
        string bak = dst + ".arabic_orig";
        // The backup is made only once, so repeated installs keep the first, untouched copy.
        if (!File.Exists(bak)) File.Copy(dst, bak);
        // Splices the new base64 in place of the captured value and keeps the rest of the text as
        // it was, then writes UTF-8 without a BOM.
        File.WriteAllText(dst, ft.Substring(0, m.Groups[1].Index) + Convert.ToBase64String(extra) + ft.Substring(m.Groups[1].Index + m.Groups[1].Length), new UTF8Encoding(false));
        Log("تم تجهيز: " + Path.GetFileName(dst), false);
        return true;
    }
    /// <summary>
    /// Failures are collected in ok, and most of them only move on to the next action. A
    /// first-action patch failure stops the whole install, and so does any append or poke failure.
    /// Exceptions are logged and the loop continues.
    /// </summary>
    public bool Install(string game) {
        Log("جارٍ تجهيز ملفات التعريب...", false);
        Load();
        bool ok = true;
        // Counts actions that reached the end of their branch; a branch that uses continue skips
        // the count.
        int done = 0;
        List<Act> acts = ActsFor(game);
        // Null here means VariantOf matched no known layout.
        if (acts == null) { Log("نسخة اللعبة في هذا المجلد غير مدعومة (أحجام ملفاتها لا تطابق أي إصدار معروف). تحقق من ملفات اللعبة ثم أعد المحاولة.", true); return false; }
        foreach (Act a in acts) {
            try {
                if (a.Kind == "copy") {
                    byte[] data = Payload(a.Src);
                    string dst = Dest(a, game);
                    if (data == null) { Log("ملف مفقود: " + a.Src, true); ok = false; continue; }
                    // An identical destination is left as it is, and no backup is made.
                    if (File.Exists(dst) && new FileInfo(dst).Length == data.Length && File.ReadAllBytes(dst).SequenceEqual(data)) { Log("• مثبت مسبقاً: " + Path.GetFileName(dst), false); }
                    else {
                        // Vanilla lists hashes or payload names of earlier translation files. If
                        // the current file is one of them and there is no backup yet, it is
                        // deleted, so it is not saved as the original.
                        if (a.Vanilla != null && File.Exists(dst) && !File.Exists(dst + ".arabic_orig")) { byte[] cur = File.ReadAllBytes(dst); foreach (string o in a.Vanilla.Split(';')) if (OldMatch(o, cur)) { File.Delete(dst); Log("حُدّث ملف إصدار سابق من التعريب: " + Path.GetFileName(dst), false); break; } }
                        // The backup is taken only on the first install, so the real original
                        // survives reinstalls.
                        if (File.Exists(dst) && !File.Exists(dst + ".arabic_orig")) { File.Copy(dst, dst + ".arabic_orig"); Log("أُنشئت نسخة احتياطية: " + Path.GetFileName(dst) + ".arabic_orig", false); }
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        File.WriteAllBytes(dst, data);
                        Log("تم تثبيت: " + Path.GetFileName(dst), false);
                    }
                }
                else if (a.Kind == "tree") {
                    // The trailing backslash stops a prefix like "fonts" from matching keys under
                    // "fonts2".
                    string pre = Norm(a.Src) + "\\";
                    List<string> keys = files.Keys.Where(k => k.StartsWith(pre, StringComparison.OrdinalIgnoreCase)).ToList();
                    int n = 0;
                    foreach (string k in keys) {
                        string dst = Path.Combine(Dest(a, game), k.Substring(pre.Length));
                        byte[] data = files[k];
                        // Writes a file only when it is missing or its bytes differ, so a
                        // reinstall rewrites nothing that is already correct.
                        if (!File.Exists(dst) || new FileInfo(dst).Length != data.Length || !File.ReadAllBytes(dst).SequenceEqual(data)) { Directory.CreateDirectory(Path.GetDirectoryName(dst)); File.WriteAllBytes(dst, data); }
                        // Reports progress inside the tree every five files; for 12 files it
                        // reports 41 and then 83. The overall progress set after the action
                        // replaces these values.
                        if (++n % 5 == 0) Progress(n * 100 / keys.Count);
                    }
                    Log("تم تثبيت " + keys.Count + " ملفاً.", false);
                }
                else if (a.Kind == "drop") {
                    // Removes a stale file named by the action, whatever its contents.
                    string dst = Dest(a, game);
                    if (File.Exists(dst)) {
                        File.Delete(dst); Log("حُذفت نسخة احتياطية قديمة لا تطابق إصدار اللعبة الحالي: " + Path.GetFileName(dst), false);
                    }
                }
                else if (a.Kind == "patch") { if (!ApplyPatch(Payload(a.Src), Dest(a, game))) { ok = false; if (done == 0) { Log("توقّف التثبيت ولم يتغيّر أي ملف في اللعبة.", true); break; } } }
                else if (a.Kind == "upk") { if (!ApplyPatch(Payload(a.Src), Dest(a, game), long.Parse(a.Num))) { ok = false; } }
                else if (a.Kind == "crc0") { if (!Crc0(Dest(a, game))) { ok = false; } }
                else if (a.Kind == "swap" || a.Kind == "swapopt") {
                    // Swaps the whole file for the payload. When Num is set, it is the expected
                    // size of the current game file.
                    byte[] data = Payload(a.Src); string dst = Dest(a, game), bak = dst+".arabic_orig";
                    if (data == null) { Log("ملف مفقود: " + a.Src, true); ok=false; continue; }
                    if (!File.Exists(dst)) { Log("ملف اللعبة غير موجود: " + Path.GetFileName(dst), true); ok=false; continue; }
                    long osz = new FileInfo(dst).Length;
                    if (osz == data.Length && File.ReadAllBytes(dst).SequenceEqual(data)) { Log("• الترجمة مثبتة مسبقاً.", false); }
                    else {
                        // A backup exists, but the live file now has the expected size while the
                        // backup does not. The game file is therefore taken to be the current
                        // original, and it overwrites the old backup.
                        if (File.Exists(bak) && a.Num != null && osz.ToString() == a.Num && new FileInfo(bak).Length != osz)
                            { File.Copy(dst, bak, true); Log("حُدّثت النسخة الاحتياطية لنسخة اللعبة الجديدة.", false); }
                        else if (File.Exists(bak) && a.Num != null && new FileInfo(bak).Length.ToString() != a.Num)
                            Log("تنبيه: النسخة الاحتياطية لـ " + Path.GetFileName(dst) + " من إصدار أقدم للعبة (تحديث ستيم). التعريب سيُثبّت، لكن عند إزالته لاحقاً استخدم «التحقق من سلامة ملفات اللعبة» في Steam لإرجاع الملف الأصلي الصحيح.", false);
                        // Without a backup, the live size must match Num. On a mismatch a
                        // "swapopt" action is skipped as optional, while a "swap" action counts as
                        // a failure. Only a matching file is backed up.
                        if (!File.Exists(bak)) { if(a.Kind=="swapopt"&&a.Num!=null&&osz.ToString()!=a.Num) { Log("• تخطّيت " + Path.GetFileName(dst) + " لأن نسخة لعبتك مختلفة (الشعار العربي فقط — النصوص العربية تعمل).", false); continue; } if(a.Num!=null&&osz.ToString()!=a.Num) { Log("حجم " + Path.GetFileName(dst) + " مختلف عن المتوقع: نسخة اللعبة غير مطابقة. تحقق من ملفات اللعبة من ستيم ثم أعد المحاولة.", true); ok=false; continue; } File.Copy(dst, bak); Log("أُنشئت نسخة احتياطية: " + Path.GetFileName(bak), false); }
                        File.WriteAllBytes(dst, data); Log("تم تثبيت: " + Path.GetFileName(dst), false);
                    }
                }
                else if (a.Kind == "lang") {
                    SetLang(Dest(a, game), a.Num, a.List);
                }
                else if (a.Kind == "kv") {
                    SetKv(a, game, true);
                }
                else if (a.Kind == "reg") SetReg(a, true);
                else if (a.Kind == "append") { if (!Append(a, Payload(a.Src), Dest(a, game))) { ok = false; break; } }
                else if (a.Kind == "poke") { if (!Poke(a, Payload(a.Src), Dest(a, game))) { ok = false; break; } }
                else if (a.Kind == "wtfont") { if (!WtFont(Dest(a, game), true)) ok = false; }
                else if (a.Kind == "blk") { if (!SetBlk(a, game, true)) ok = false; }
                // Percentage of finished actions. For example, 3 of 8 gives 37 after integer
                // division.
                done++; Progress(done * 100 / acts.Count);
            } catch (Exception e) { Log("خطأ: " + e.Message, true); ok = false; }
        }
        // Notes from the config are shown only when every action succeeded.
        if (ok) foreach (string n in C.Notes) Log(n, false);
        Progress(100);
        return ok;
    }
    /// <summary>
    /// Undoes every action for both Steam branches. Each failure is logged, and the loop keeps
    /// going, so one bad file does not block restoring the others.
    /// </summary>
    public bool Remove(string game) {
        Load(); bool ok = true;
        List<Act> acts = ActsFor(game, true);
        if (acts == null) { Log("نسخة اللعبة في هذا المجلد غير مدعومة؛ لا يوجد تعريب مثبت يمكن إزالته.", true); return false; }
        HashSet<string> seenTree = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Act a in acts) {
            try {
                string dst = a.Kind == "kv" ? null : Dest(a, game);   // kv files are located by pattern under BaseOf, not through Dest()
                if (a.Kind == "tree" && (a.Variant == "steam" || a.Variant == "nosteam") && !seenTree.Add(dst)) continue;  // both language trees share one destination: handle it once
                // Deletes the installed file and restores its backup. With no backup, it prunes
                // empty parent folders one by one upward, always stopping before the game folder
                // itself.
                if (a.Kind == "copy") {
                    if (File.Exists(dst)) { File.Delete(dst); Log("تم حذف: " + Path.GetFileName(dst), false); }
                    if (File.Exists(dst + ".arabic_orig")) { File.Move(dst + ".arabic_orig", dst); Log("رُجّع " + Path.GetFileName(dst) + " إلى أصله.", false); }
                    else { try { string dir = Path.GetDirectoryName(dst); while (dir != null && dir.StartsWith(game, StringComparison.OrdinalIgnoreCase) && dir.Length > game.TrimEnd(Path.DirectorySeparatorChar).Length && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) { Directory.Delete(dir); dir = Path.GetDirectoryName(dir); } } catch { } }
                }
                else if (a.Kind == "patch" && PatchFileNotOurs(a, dst)) { /* file is simply not ours - untouched */ }
                else if (a.Kind == "patch" || a.Kind == "swap" || a.Kind == "swapopt" || a.Kind == "crc0" || a.Kind == "upk") {
                    // Shared restore path for every kind that keeps a full ".arabic_orig" backup.
                    string bak = dst + ".arabic_orig";
                    if (File.Exists(bak)) {
                        if (File.Exists(dst)) File.Delete(dst);
                        File.Move(bak, dst);
                        Log("رُجّع " + Path.GetFileName(dst) + " إلى أصله.", false);
                        // Num is the size of the current original, so a restored file of another
                        // size came from an older game version.
                        if (a.Num != null && new FileInfo(dst).Length.ToString() != a.Num) Log("تنبيه: الملف المُرجَع " + Path.GetFileName(dst) + " ليس بحجم النسخة الأصلية الحالية للعبة (تحديث ستيم). استخدم «التحقق من سلامة ملفات اللعبة» في Steam لإكمال الإرجاع.", false);
                    }
                    else Log("لا توجد نسخة احتياطية لـ " + Path.GetFileName(dst), false);
                }
                else if (a.Kind == "tree") {
                    // Deletes only files that came from the bundle and collects their parent
                    // folders below the destination.
                    string pre = Norm(a.Src) + "\\";
                    HashSet<string> dirs = new HashSet<string>();
                    int n = 0;
                    foreach (string k in files.Keys.Where(x => x.StartsWith(pre, StringComparison.OrdinalIgnoreCase))) {
                        string dp = Path.Combine(dst, k.Substring(pre.Length));
                        if (File.Exists(dp)) { File.Delete(dp); n++; }
                        for (string d = Path.GetDirectoryName(dp); d != null && d.Length > dst.Length; d = Path.GetDirectoryName(d)) dirs.Add(d);
                    }
                    // Longest paths come first, so child folders are removed before their parents
                    // are checked for emptiness.
                    foreach (string d in dirs.OrderByDescending(x => x.Length))
                        try { if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); } catch { }
                    Log("تم حذف " + n + " ملفاً.", false);
                }
                else if (a.Kind == "lang") {
                    // Puts back the language list from Vanilla, and sets LANGUAGE back to 1 only
                    // if it still holds our number.
                    SetLang(dst, null, a.Vanilla, ourNum: a.Num);
                }
                else if (a.Kind == "kv") {
                    SetKv(a, game, false);
                }
                else if (a.Kind == "append") {
                    string rec = dst + ".arabic_len";
                    // Truncates to the recorded original length, and only when the file is longer;
                    // then it drops the record.
                    if (File.Exists(rec) && File.Exists(dst)) { long len = long.Parse(File.ReadAllText(rec).Trim()); using (var w = new FileStream(dst, FileMode.Open, FileAccess.ReadWrite)) if (w.Length > len) w.SetLength(len); File.Delete(rec); Log("رُجّع " + Path.GetFileName(dst) + " إلى حجمه الأصلي.", false); }
                }
                else if (a.Kind == "poke") {
                    string rec = dst + ".arabic_poke" + a.Num;
                    if (File.Exists(rec) && File.Exists(dst)) {
                        byte[] orig = File.ReadAllBytes(rec);
                        // Writes the saved original bytes back at the offset in Num. Flush(true)
                        // pushes them to disk before the record is deleted.
                        using (var w = new FileStream(dst, FileMode.Open, FileAccess.ReadWrite)) { w.Seek(long.Parse(a.Num), SeekOrigin.Begin); w.Write(orig, 0, orig.Length); w.Flush(true); }
                        File.Delete(rec);
                        Log("أُعيد الأصل: " + Path.GetFileName(dst) + " @" + a.Num, false);
                    }
                }
                else if (a.Kind == "reg") SetReg(a, false);
                else if (a.Kind == "wtfont") { if (!WtFont(dst, false)) ok = false; }
                else if (a.Kind == "blk") SetBlk(a, game, false);
            } catch (Exception e) { Log("خطأ: " + e.Message, true); ok = false; }
        }
        Progress(100);
        return ok;
    }
    /// <summary>
    /// Code page 28591 maps each byte to exactly one character and back, so bytes survive the text
    /// edits unchanged.
    /// </summary>
    static readonly Encoding L1 = Encoding.GetEncoding(28591);
    /// <summary>
    /// Rewrites two font lines in place inside a known block: a tahoma addFont line, then a segoeui
    /// sysFont line, then the WtA and WtB lines. Each replacement keeps the length of the line it
    /// replaces, so the file size never changes.
    /// </summary>
    bool WtFont(string dst, bool on) {
        if (!File.Exists(dst)) { Log("ملف الخطوط غير موجود: " + Path.GetFileName(dst), true); return false; }
        byte[] orig = File.ReadAllBytes(dst);
        string t = L1.GetString(orig);                       // 1:1 text<->bytes view; everything else is existing bytes reused verbatim, so the length can't change
        int n = 0;
        if (on) {
            // If the replacement text is already present, the work is treated as done.
            if (t.Contains(WtRA)) { Log("• الحروف الموصولة مفعّلة مسبقاً.", false); return true; }
            t = new Regex(@"(addFont:t=""<system>/tahoma\.ttf""[ \t]*\r?\n[ \t]*sysFont:t=""<system>/segoeui\.ttf""[ \t]*\r?\n)([ \t]*)(" + Regex.Escape(WtA) + @")([ \t]*\r?\n)([ \t]*)(" + Regex.Escape(WtB) + @")")
                .Replace(t, m => { n++; return m.Groups[1].Value + m.Groups[2].Value + new string(' ', WtA.Length-WtRA.Length) + WtRA + m.Groups[4].Value + m.Groups[5].Value + new string(' ', WtB.Length-WtRB.Length) + WtRB; });
            if (n == 0) { Log("تعذّر توصيل الحروف: ملف الخطوط بصيغة غير متوقعة (قد يكون معدّلاً من تعريب آخر). اعمل «التحقق من سلامة ملفات اللعبة» في Steam ثم أعد التثبيت.", true); return false; }
        } else {
            // On removal, a file without the replacement is already original, and any leftover
            // backup is deleted.
            if (!t.Contains(WtRA)) { Log("• ملف الخطوط أصلي.", false); try { File.Delete(dst + ".arabic_orig"); } catch { } return true; }
            // The greedy indentation group includes the padding spaces added at install, and
            // Substring strips exactly that many to bring back the original indentation.
            t = new Regex(@"(addFont:t=""<system>/tahoma\.ttf""[ \t]*\r?\n[ \t]*sysFont:t=""<system>/segoeui\.ttf""[ \t]*\r?\n)([ \t]*)" + Regex.Escape(WtRA) + @"([ \t]*\r?\n)([ \t]*)" + Regex.Escape(WtRB))
                .Replace(t, m => { n++; return m.Groups[1].Value + m.Groups[2].Value.Substring(WtA.Length-WtRA.Length) + WtA + m.Groups[3].Value + m.Groups[4].Value.Substring(WtB.Length-WtRB.Length) + WtB; });
        }
        byte[] b = L1.GetBytes(t);
        // Guards against a changed byte count, and against a pattern that did not match.
        if (b.Length != orig.Length || n == 0) { Log("خطأ في تجهيز ملف الخطوط.", true); return false; }
        if (on && !File.Exists(dst + ".arabic_orig")) File.WriteAllBytes(dst + ".arabic_orig", orig);
        File.WriteAllBytes(dst, b);
        // Removal rebuilds the text rather than copying the backup back, so the backup is simply
        // deleted afterwards.
        if (!on) { try { File.Delete(dst + ".arabic_orig"); } catch { } }
        Log(on ? "تم توصيل الحروف العربية في خط اللعبة (" + n + " حجماً)." : "رُجّع ملف الخطوط إلى أصله.", false);
        return true;
    }
    /// <summary>
    /// Num holds a full line such as "foo:b=yes", and its key is the text before the first colon.
    /// The pattern matches any "foo:&lt;type&gt;=..." line at any indentation. A missing file is a
    /// failure on install but counts as success on removal.
    /// </summary>
    bool SetBlk(Act a, string game, bool on) {
        string f = Dest(a, game);
        if (!File.Exists(f)) { if (on) Log("ملف إعدادات اللعبة غير موجود: شغّل اللعبة مرة واحدة ثم أغلقها وأعد التثبيت.", true); return !on; }
        // Keeps the file's own line-ending style for inserted lines.
        string t = File.ReadAllText(f, Encoding.UTF8), nl = t.Contains("\r\n") ? "\r\n" : "\n";
        string want = a.Num, key = want.Substring(0, want.IndexOf(':'));
        Regex rx = new Regex(@"^[ \t]*" + Regex.Escape(key) + @":[a-z0-9]+[ \t]*=[^\r\n]*\r?\n?", RegexOptions.Multiline);
        string n;
        if (on) {
            Match ex = rx.Match(t);
            if (ex.Success && ex.Value.Trim() == want) { Log("• إعداد التعريب مفعّل مسبقاً.", false); return true; }
            // Replaces an existing line that has a different value with our line, indented by two
            // spaces.
            if (ex.Success) n = t.Substring(0, ex.Index) + "  " + want + nl + t.Substring(ex.Index + ex.Length);
            else {
                // Otherwise the line goes right after the "Src {" header line. If there is no such
                // block, a new block is added at the end.
                Match blk = new Regex(@"^" + Regex.Escape(a.Src) + @"[ \t]*\{[ \t]*\r?\n", RegexOptions.Multiline).Match(t);
                n = blk.Success ? t.Substring(0, blk.Index + blk.Length) + "  " + want + nl + t.Substring(blk.Index + blk.Length)
                                : t.TrimEnd('\r', '\n') + nl + nl + a.Src + "{" + nl + "  " + want + nl + "}" + nl;
            }
            Log("فُعّل التعريب في إعدادات اللعبة.", false);
        } else {
            // Removes only the first matching line.
            n = rx.Replace(t, "", 1);
            if (n != t) Log("أُطفئ التعريب في إعدادات اللعبة.", false);
        }
        if (n != t) File.WriteAllText(f, n, new UTF8Encoding(false));
        return true;
    }
    /// <summary>
    /// Overwrites bytes at the offset given in Num. The backup is named after that offset, so
    /// several pokes into one file keep their original bytes apart.
    /// </summary>
    bool Poke(Act a, byte[] b, string dst) {
        if (b == null) { Log("ملف مفقود: " + a.Src, true); return false; }
        if (!File.Exists(dst)) { Log("ملف اللعبة غير موجود: " + Path.GetFileName(dst), true); return false; }
        long off = long.Parse(a.Num); long osz = new FileInfo(dst).Length;
        string bak = dst + ".arabic_poke" + a.Num;
        // The size check against Vanilla runs only before the first poke, since after it the
        // backup shows that the file was patched.
        if (a.Vanilla != null && !File.Exists(bak) && osz != long.Parse(a.Vanilla)) { Log("حجم " + Path.GetFileName(dst) + " مختلف عن المتوقع: نسخة اللعبة غير مطابقة.", true); return false; }
        if (off + b.Length > osz) { Log("ملف اللعبة أقصر من المتوقع: " + Path.GetFileName(dst), true); return false; }
        using (var f = new FileStream(dst, FileMode.Open, FileAccess.ReadWrite)) {
            byte[] cur = new byte[b.Length];
            f.Seek(off, SeekOrigin.Begin);
            // Read can return fewer bytes than asked for, so the loop repeats until the buffer is
            // full or the stream ends.
            int rr = 0; while (rr < cur.Length) { int k = f.Read(cur, rr, cur.Length - rr); if (k <= 0) break; rr += k; }
            if (cur.SequenceEqual(b)) { Log("• مثبت مسبقاً: " + Path.GetFileName(dst) + " @" + a.Num, false); return true; }
            // Only the first install saves the original bytes.
            if (!File.Exists(bak)) File.WriteAllBytes(bak, cur);
            f.Seek(off, SeekOrigin.Begin);
            f.Write(b, 0, b.Length);
            f.Flush(true);
        }
        Log("تم تثبيت: " + Path.GetFileName(dst) + " @" + a.Num, false);
        return true;
    }
    /// <summary>
    /// Num is the original file size. The payload goes after that point, and the size is recorded
    /// so Remove can cut the file back.
    /// </summary>
    bool Append(Act a, byte[] b, string dst) {
        if (b == null) { Log("ملف مفقود: " + a.Src, true); return false; }
        if (!File.Exists(dst)) { Log("ملف اللعبة غير موجود: " + Path.GetFileName(dst), true); return false; }
        long orig = long.Parse(a.Num); long osz = new FileInfo(dst).Length;
        string rec = dst + ".arabic_len";
        if (osz != orig && !File.Exists(rec)) { Log("حجم " + Path.GetFileName(dst) + " مختلف عن المتوقع: نسخة اللعبة غير مطابقة. تحقق من ملفات اللعبة من ستيم ثم أعد المحاولة.", true); return false; }
        // A record holding another size means the earlier install was made on a different game
        // file.
        if (File.Exists(rec) && File.ReadAllText(rec).Trim() != a.Num) { Log("التعريب مثبت على نسخة لعبة مختلفة؛ أزله أولاً.", true); return false; }
        using (var f = new FileStream(dst, FileMode.Open, FileAccess.ReadWrite)) {
            // A file that already has the appended size and the same tail needs no change.
            if (f.Length == orig + b.Length) {
                byte[] cur = new byte[b.Length];
                f.Seek(orig, SeekOrigin.Begin);
                int r = 0; while (r < cur.Length) { int k = f.Read(cur, r, cur.Length - r); if (k <= 0) break; r += k; }
                if (cur.SequenceEqual(b)) { Log("• مثبت مسبقاً: " + Path.GetFileName(dst), false); return true; }
            }
            // The record is written before the file changes, so Remove can still truncate if the
            // write fails partway.
            File.WriteAllText(rec, a.Num);
            // Cutting back to the original size first drops any earlier tail of a different
            // length.
            f.SetLength(orig);
            f.Seek(orig, SeekOrigin.Begin);
            f.Write(b, 0, b.Length);
            f.Flush(true);
        }
        Log("تم تثبيت: " + Path.GetFileName(dst), false);
        return true;
    }
    void SetReg(Act a, bool install) {
        // Dst is the subkey path, Src is the value name, Num is the DWORD that install writes and
        // Vanilla is the DWORD that removal restores.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(a.Dst)) {     // per-user registry, no admin needed
            if (install) { k.SetValue(a.Src, int.Parse(a.Num), RegistryValueKind.DWord); Log("مهم: العربية تعمل فقط عندما تكون لغة اللعبة «عربي» (خانة TUR التركية سابقاً) في الإعدادات > اللغة؛ ضبطها المثبّت لك تلقائياً.", false); }
            else { object cur = k.GetValue(a.Src); if (cur != null && Convert.ToInt32(cur) == int.Parse(a.Num)) { k.SetValue(a.Src, int.Parse(a.Vanilla), RegistryValueKind.DWord); Log("أُعيدت لغة اللعبة إلى الإنجليزية.", false); } }
        }
    }
    /// <summary>
    /// Dst is a file search pattern used in the base folder only, without subfolders. With Src
    /// "lang" and Num "ar", a line lang = "en" becomes lang = "ar". When the key is missing, it is
    /// inserted after the first "{".
    /// </summary>
    void SetKv(Act a, string game, bool on) {
        string b = BaseOf(a, game);
        int hits = 0;
        if (Directory.Exists(b)) foreach (string f in Directory.GetFiles(b, a.Dst)) {
            string t = File.ReadAllText(f, Encoding.UTF8);
            Regex rx = new Regex(@"(" + Regex.Escape(a.Src) + @"\s*=\s*)""([^""]*)""");
            Match m = rx.Match(t);
            string n;
            if (on) n = m.Success ? rx.Replace(t, m2 => m2.Groups[1].Value+"\""+a.Num+"\"", 1)
                        : new Regex(@"\{").Replace(t, "{\n  " + a.Src + " = \"" + a.Num + "\"", 1);
            else n = (m.Success && m.Groups[2].Value == a.Num) ? rx.Replace(t, m2 => m2.Groups[1].Value+"\""+a.Vanilla+"\"", 1) : t;
            if (n != t) { File.WriteAllText(f, n, new UTF8Encoding(false)); hits++; }
        }
        if (on) Log(hits > 0 ? "ضُبطت لغة اللعبة تلقائياً." : "لم يُعثر على ملف إعدادات اللعبة بعد: شغّل اللعبة مرة ثم أعد التثبيت، أو اختر اللغة من داخل اللعبة.", false);
        else if (hits > 0) Log("أُعيدت لغة اللعبة الأصلية.", false);
    }
    /// <summary>
    /// Replaces the first LANGUAGE_LIST value. With num set, it also sets the first LANGUAGE
    /// number; on removal it resets that number to 1 only if it equals ourNum. The LANGUAGE pattern
    /// cannot match LANGUAGE_LIST, because it needs "=" or whitespace right after the word.
    /// </summary>
    void SetLang(string file, string num, string list, string ourNum = null) {
        if (!File.Exists(file)) { Log("ملف الإعدادات غير موجود بعد (ستُضبط اللغة من داخل اللعبة).", false); return; }
        string t = File.ReadAllText(file, Encoding.UTF8);
        t = new Regex(@"LANGUAGE_LIST='[^']*'").Replace(t, "LANGUAGE_LIST='" + list + "'", 1);
        if (num != null) t = new Regex(@"(LANGUAGE\s*=\s*)(\d+)").Replace(t, m => m.Groups[1].Value + num, 1);
        else if (ourNum != null) t = new Regex(@"(LANGUAGE\s*=\s*)(\d+)").Replace(t, m => m.Groups[2].Value == ourNum ? m.Groups[1].Value + "1" : m.Value, 1);
        File.WriteAllText(file, t, new UTF8Encoding(false));
        Log(num != null ? "ضُبطت لغة اللعبة." : "أُعيدت لغة اللعبة الأصلية.", false);
    }
    /// <summary>
    /// Lookup table built on first use and shared by all instances.
    /// </summary>
    static uint[] crcT;
    /// <summary>
    /// Standard reflected CRC-32 over d[off, off+len), using polynomial 0xEDB88320 with all-ones
    /// initial and final XOR.
    /// </summary>
    static uint Crc(byte[] d, int off, int len) {
        if (crcT == null) { crcT = new uint[256]; for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; crcT[n] = c; } }
        uint crc = 0xFFFFFFFFu;
        for (int i = off; i < off + len; i++) crc = crcT[(crc ^ d[i]) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }
    bool OldMatch(string o, byte[] cur) {                 // value is a sha256 of a file we overwrote or the name of a payload file; ';' separates candidates
        // Exactly 64 hex characters are read as a hash; anything else is read as a payload name.
        if (o.Length == 64 && o.All(Uri.IsHexDigit)) {
            using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(cur)).Replace("-", "").Equals(o, StringComparison.OrdinalIgnoreCase);
        }
        byte[] p = Payload(o);
        return p != null && p.SequenceEqual(cur);
    }
    /// <summary>
    /// Reads only the original and patched sizes from the patch header, after unwrapping a zip if
    /// there is one. It returns false for a missing or malformed patch.
    /// </summary>
    bool PatchSizes(string src, out ulong osz, out ulong nsz) {
        osz = 0; nsz = 0; Load();
        byte[] d = Payload(src);
        if (d == null) return false;
        if (d.Length > 2 && d[0] == 0x50 && d[1] == 0x4B) {   // zip transport
            using (ZipArchive z = new ZipArchive(new MemoryStream(d)))
            using (Stream s = z.Entries.First(x => !x.FullName.EndsWith("/")).Open()) { MemoryStream o = new MemoryStream(); s.CopyTo(o); d = o.ToArray(); }
        }
        if (d.Length < 80 || Encoding.ASCII.GetString(d, 0, 4) != "ABD1") return false;
        osz = BitConverter.ToUInt64(d, 8);
        nsz = BitConverter.ToUInt64(d, 16);
        return true;
    }
    /// <summary>
    /// True means Remove must leave the file alone. If the live size is not the patched size, the
    /// file is not our output, so a stale backup is deleted. If there is no current backup but a
    /// ".original.bak" of the original size exists, that file is restored instead.
    /// </summary>
    bool PatchFileNotOurs(Act a, string dst) {
        ulong osz, nsz;
        if (!PatchSizes(a.Src, out osz, out nsz) || !File.Exists(dst)) return false;
        string bak = dst + ".arabic_orig";
        long live = new FileInfo(dst).Length;
        if (live != (long)nsz) { if (File.Exists(bak)) { File.Delete(bak); Log("• " + Path.GetFileName(dst) + " أصلي من اللعبة (تحديث أو فحص ملفات)؛ تُرك كما هو وحُذفت نسخته الاحتياطية القديمة.", false); } else Log("• " + Path.GetFileName(dst) + " أصلي.", false); return true; }
        string v3bak = dst + ".original.bak";                                     // older backup name
        if (!File.Exists(bak) && File.Exists(v3bak) && new FileInfo(v3bak).Length == (long)osz) { File.Delete(dst); File.Move(v3bak, dst); Log("رُجّع " + Path.GetFileName(dst) + " إلى أصله (من نسخة تعريب سابق).", false); return true; }
        return false;
    }
    /// <summary>
    /// Header layout: "ABD1" magic, original size at 8, patched size at 16, record count at 24,
    /// SHA-256 of the original at 28, output CRC at 60, packed length at 64 and packed CRC at 72.
    /// The records start at 80.
    /// </summary>
    bool ApplyPatch(byte[] d, string target, long raw = -1) {
        if (d == null) { Log("ملف الرقعة مفقود.", true); return false; }
        if (d.Length > 2 && d[0] == 0x50 && d[1] == 0x4B) {   // zip transport
            using (ZipArchive z = new ZipArchive(new MemoryStream(d)))
            using (Stream s = z.Entries.First(x => !x.FullName.EndsWith("/")).Open()) { MemoryStream o = new MemoryStream(); s.CopyTo(o); d = o.ToArray(); }
        }
        if (d.Length < 80 || Encoding.ASCII.GetString(d, 0, 4) != "ABD1") { Log("صيغة الرقعة غير صالحة.", true); return false; }
        ulong osz = BitConverter.ToUInt64(d, 8), nsz = BitConverter.ToUInt64(d, 16);
        uint nrec = BitConverter.ToUInt32(d, 24);
        byte[] sha = new byte[32]; Buffer.BlockCopy(d, 28, sha, 0, 32);
        uint outCrc = BitConverter.ToUInt32(d, 60);
        ulong clen = BitConverter.ToUInt64(d, 64), crc = BitConverter.ToUInt64(d, 72);
        if (!File.Exists(target)) { Log("ملف اللعبة غير موجود: " + Path.GetFileName(target), true); return false; }
        long wantSize = raw >= 0 ? raw : (long)osz;     // a given raw size overrides the original size recorded in the patch
        if (new FileInfo(target).Length != wantSize) {
            if (new FileInfo(target).Length == (long)nsz) { Log("• الترجمة مثبتة مسبقاً.", false); return true; }   // already has the patched size
            Log("حجم " + Path.GetFileName(target) + " مختلف عن المتوقع: نسخة اللعبة غير مطابقة. أزل أي تعريب قديم أو تحقق من سلامة ملفات اللعبة من ستيم، ثم أعد المحاولة.", true);
            return false;
        }
        byte[] orig = File.ReadAllBytes(target);   // source the copy records refer to
        using (SHA256 h = SHA256.Create())
            if (!h.ComputeHash(orig).SequenceEqual(sha)) { Log("ملف اللعبة لا يطابق النسخة المتوقعة (SHA-256).", true); return false; }
        // Each record is 17 bytes: a type byte and two 8-byte numbers. With 3 records, for
        // example, the packed block starts at byte 131.
        int recOff = 80, packOff = recOff + (int)nrec * 17;
        // The CRC covers the whole packed block, including the two bytes that decompression skips.
        if (Crc(d, packOff, (int)clen) != crc) { Log("بيانات الرقعة تالفة.", true); return false; }
        byte[] changed;
        // Decompression starts two bytes into the packed block, so those leading bytes are not
        // treated as deflate data.
        using (MemoryStream cms = new MemoryStream(d, packOff + 2, (int)clen - 2))
        using (DeflateStream df = new DeflateStream(cms, CompressionMode.Decompress)) {
            MemoryStream o = new MemoryStream(); df.CopyTo(o); changed = o.ToArray();
        }
        string bak = target + ".arabic_orig";
        // The backup is written before the rebuild and stays even if the later check fails.
        if (!File.Exists(bak)) { File.WriteAllBytes(bak, orig); Log("أُنشئت نسخة احتياطية: " + Path.GetFileName(bak), false); }
        MemoryStream outb = new MemoryStream((int)nsz);
        int co = 0;
        // Type 1 copies cnt bytes of the original starting at the record's offset. Any other type
        // takes the next cnt bytes of the decompressed data in order. For example,
        // (1,0,100),(0,-,20),(1,120,50) yields orig[0..100), changed[0..20) and orig[120..170).
        for (int i = 0; i < (int)nrec; i++) {
            byte type = d[recOff + i * 17];
            ulong srcOff = BitConverter.ToUInt64(d, recOff + i * 17 + 1);
            ulong cnt = BitConverter.ToUInt64(d, recOff + i * 17 + 9);
            if (type == 1) outb.Write(orig, (int)srcOff, (int)cnt);
            else { outb.Write(changed, co, (int)cnt); co += (int)cnt; }
        }
        byte[] result = outb.ToArray();
        // The target is written only when the size and CRC-32 of the rebuilt output match the
        // header, so a bad patch leaves the game file untouched.
        if (result.Length != (long)nsz || Crc(result, 0, result.Length) != outCrc) { Log("فشل التحقق من الرقعة؛ لم يُكتب شيء.", true); return false; }
        File.WriteAllBytes(target, result);
        Log("طُبّقت الرقعة: " + Path.GetFileName(target), false);
        return true;
    }
}
