/*
 * Lets the user set a second shortcut key for each add-on command in a native dialog, then turns
 * the result into Rhino command aliases and saves it to an INI file. Run first loads the engine
 * DLL by full path so the P/Invoke dialog call can resolve. It then gets the command list by
 * reflection, or from existing aliases when that fails. It merges in the saved keys and hands
 * everything to the dialog as tab-separated text. When the dialog reports a save, each returned
 * key is compared with the stored one, aliases are deleted, added or repointed, and the INI is
 * rewritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.UI;

namespace Acute.Cmd.AcuteKeys {
    internal static class Entry { public static void Run() { AcuteKeysRunner.Run(); } }

    // ---- 原生管理窗口:从 AcuteRHEngine.dll 取「快捷键管理」对话框 --------------
    // 这里只是找到引擎、把命令表递进去、等用户保存、再把结果翻译成 CommandAliasList 的增删。
    public static class KeyMgrNative {
        /// <summary>
        /// Set only after a successful load, so a failed search is repeated on the next call.
        /// </summary>
        static bool _loaded;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryW(string p);

        // cap = outSeconds 这块缓冲的字符容量；返回 1=保存 2=有冲突而关闭(不保存) 其它=取消
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int ShowKeyManagerDialog(string itemsTsv, StringBuilder outSeconds, int cap);

        /// <summary>
        /// Loading the DLL by full path here lets the later ShowKeyManagerDialog call, which names
        /// the DLL only, resolve to the module already in the process. In this method the
        /// development folder comes before the install folder.
        /// </summary>
        public static bool EnsureLoaded(out string err) {
            err = null;
            if (_loaded) return true;
            var dirs = new List<string>();
            var env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) dirs.Add(env);
            try { var here = Path.GetDirectoryName(typeof(KeyMgrNative).Assembly.Location); if (!string.IsNullOrEmpty(here)) { dirs.Add(here); dirs.Add(Path.Combine(here, "AcuteRH")); } } catch { }
            dirs.Add(@"E:\AcuteRH\bin");
            dirs.Add(@"C:\Acute\Rhino\bin");
            dirs.Add(@"D:\AcuteRH\bin");
            dirs.Add(@"E:\Scripts\AcuteRH\bin");
            foreach (var d in dirs) {
                // A folder whose file exists but will not load is skipped, and the search goes on
                // to the next folder.
                try { var p = Path.Combine(d, "AcuteRHEngine.dll"); if (File.Exists(p) && LoadLibraryW(p) != IntPtr.Zero) { _loaded = true; return true; } } catch { }
            }
            err = "找不到 AcuteRHEngine.dll。请确认 C:\\Acute\\Rhino\\bin 下有它，然后重启 Rhino。";
            return false;
        }
    }

    // 第二快捷键怎么落地:
    //   · 命令表取自插件里的常量 Table(AcuteAliases.Table)。
    //   · 用户在管理窗里改字母(或清空)后,实际生效的快捷键就是 CommandAliasList 里那一条。
    //   · 这里设置 = 同时写 CommandAliasList + 落盘的更改记录。
    public static class AcuteKeysRunner {
        /// <summary>
        /// Each read of this property tries to create the folder; if creation fails, the error is
        /// swallowed.
        /// </summary>
        static string StorePath {
            get {
                string d = @"C:\Acute\Rhino\ini";
                try { Directory.CreateDirectory(d); } catch { }
                return Path.Combine(d, "second_keys.ini");
            }
        }

        /// <summary>
        /// Reads lines of the form command=key. Blank lines, lines starting with '[' or ';', and
        /// lines with no '=' or a leading '=' are skipped. Keys and values are trimmed, so "
        /// Offset = K " gives Offset → K. A later duplicate key overwrites an earlier one, and keys
        /// match without regard to case. If reading fails, the entries parsed so far are returned.
        /// </summary>
        static Dictionary<string, string> LoadStore() {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try {
                if (!File.Exists(StorePath)) return d;
                foreach (var line in File.ReadAllLines(StorePath)) {
                    string t = line.Trim();
                    if (t.Length == 0 || t[0] == '[' || t[0] == ';') continue;
                    int eq = t.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = t.Substring(0, eq).Trim(), v = t.Substring(eq + 1).Trim();
                    // An entry with an empty key or an empty value is dropped, so a cleared key
                    // never survives a reload.
                    if (k.Length > 0 && v.Length > 0) d[k] = v;
                }
            } catch { }
            return d;
        }

        /// <summary>
        /// Rewrites the whole file under a single [SecondKeys] header, sorted by command name.
        /// Errors are swallowed.
        /// </summary>
        static void SaveStore(Dictionary<string, string> d) {
            try {
                var lines = new List<string>();
                lines.Add("[SecondKeys]");
                foreach (var kv in d.OrderBy(x => x.Key)) lines.Add(kv.Key + "=" + kv.Value);
                File.WriteAllLines(StorePath, lines, Encoding.UTF8);
            } catch { }
        }

        // 全量命令表，找不到再退回 ac 开头的 5 字母别名
        public class KeyRow { public string Code, Cmd, Name; }

        /// <summary>
        /// Looks through loaded assemblies for a type named Acute.AcuteAliases with a public static
        /// Table array. Each element must expose public fields Item1, Item2 and Item3, read as
        /// code, command and display name. The first assembly that yields any row wins.
        /// </summary>
        static List<KeyRow> LoadTable() {
            var rows = new List<KeyRow>();
            try {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
                    Type t = null;
                    try { t = asm.GetType("Acute.AcuteAliases"); } catch { }
                    if (t == null) continue;
                    FieldInfo fi = t.GetField("Table");
                    if (fi == null) continue;
                    var arr = fi.GetValue(null) as Array;
                    if (arr != null) {
                        foreach (var it in arr) {
                            var et = it.GetType();
                            // Elements lacking any of the three fields are skipped. Rows also need
                            // a non-empty code and command, and the name falls back to the
                            // command.
                            var c1 = et.GetField("Item1"); var c2 = et.GetField("Item2"); var c3 = et.GetField("Item3");
                            if (c1 == null || c2 == null || c3 == null) continue;
                            string code = c1.GetValue(it) as string, cmd = c2.GetValue(it) as string, nm = c3.GetValue(it) as string;
                            if (!string.IsNullOrEmpty(code) && !string.IsNullOrEmpty(cmd)) rows.Add(new KeyRow { Code = code, Cmd = cmd, Name = nm ?? cmd });
                        }
                        if (rows.Count > 0) return rows;
                    }
                }
            } catch { }
            try {
                var names = CommandAliasList.GetNames();
                foreach (var n in names) {
                    // Fallback: only aliases exactly five characters long that start with "ac" in
                    // any case, such as "acOff", are taken.
                    if (string.IsNullOrEmpty(n) || n.Length != 5 || !n.StartsWith("ac", StringComparison.OrdinalIgnoreCase)) continue;
                    // Leading underscores, exclamation marks and spaces are stripped, so a macro
                    // "!_Fillet" becomes the command name "Fillet".
                    string m = (CommandAliasList.GetMacro(n) ?? "").TrimStart('_', '!', ' ').Trim();
                    if (m.Length == 0) continue;
                    rows.Add(new KeyRow { Code = n, Cmd = m, Name = m });
                }
                // Ordinal sort by code keeps the fallback rows in a stable order.
                rows.Sort(delegate (KeyRow a, KeyRow b) { return string.CompareOrdinal(a.Code, b.Code); });
            } catch { }
            return rows;
        }

        public static void Run() {
            string err;
            if (!KeyMgrNative.EnsureLoaded(out err)) {
                Dialogs.ShowMessage(err, "快捷键管理");
                return;
            }

            var rows = LoadTable();
            if (rows.Count == 0) { Rhino.UI.Dialogs.ShowMessage("没有找到任何 Acute 命令。", "快捷键管理"); return; }

            // 表
            var sbIn = new StringBuilder();
            // Saved keys are looked up by command name, so two rows with the same command show the
            // same key.
            var curAlias = LoadStore();
            foreach (var r in rows) {
                string cur;
                if (!curAlias.TryGetValue(r.Cmd, out cur)) cur = "";
                // Each row is sent as code, command, name and current key, separated by tabs and
                // ended by a newline.
                sbIn.Append(r.Code).Append('\t').Append(r.Cmd).Append('\t').Append(r.Name).Append('\t').Append(cur).Append('\n');
            }

            // The output buffer gets 24 characters per row plus 64; for example, 10 rows give 304,
            // and that capacity is passed as cap.
            var sb = new StringBuilder(rows.Count * 24 + 64);
            int rc;
            try { rc = KeyMgrNative.ShowKeyManagerDialog(sbIn.ToString(), sb, sb.Capacity); }
            catch (Exception e) { Rhino.UI.Dialogs.ShowMessage("调用快捷键管理异常：" + e.Message, "快捷键管理"); return; }
            // 1 = 保存，2 = 有冲突或重复而关闭(不保存)，其它 = 取消。
            if (rc == 2) { RhinoApp.WriteLine("快捷键管理：已关闭。表里有冲突或重复的第二快捷键，这次的改动没保存。"); return; }
            if (rc != 1) { RhinoApp.WriteLine("快捷键管理：已取消。"); return; }

            // The dialog's result is read as one tab-separated key per row, in the same order as
            // the input rows.
            var parts = sb.ToString().Split('\t');
            int changed = 0, removed = 0, kept = 0;
            var newAlias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < rows.Count; i++) {
                string cmd = rows[i].Cmd;
                string oldVal; curAlias.TryGetValue(cmd, out oldVal);
                // A row with no returned entry counts as cleared.
                string newVal = i < parts.Length ? parts[i].Trim() : "";
                // If the old and new keys match without regard to case, the alias list is left
                // alone; for example, old "k" and new "K" just keep the key.
                if (string.Equals(oldVal ?? "", newVal, StringComparison.OrdinalIgnoreCase)) { if (!string.IsNullOrEmpty(newVal)) { newAlias[cmd] = newVal; ++kept; } continue; }
                // The old alias is deleted before the new one is set, unless an earlier row has
                // already taken that key. removed counts only deletions that Rhino reports as done.
                if (!string.IsNullOrEmpty(oldVal) && !newAlias.Values.Contains(oldVal, StringComparer.OrdinalIgnoreCase)) { try { if (CommandAliasList.Delete(oldVal)) ++removed; } catch { } }
                if (!string.IsNullOrEmpty(newVal)) {
                    string macro = "_" + cmd;                       // 宏加下划线前缀
                    try {
                        // If some alias already uses the new key, it is repointed to this command
                        // instead of being added.
                        if (CommandAliasList.GetMacro(newVal) == null) { if (CommandAliasList.Add(newVal, macro)) ++changed; }
                        else { if (CommandAliasList.SetMacro(newVal, macro)) ++changed; }
                        // The key is recorded even when Add or SetMacro returns false; only an
                        // exception leaves it out.
                        newAlias[cmd] = newVal;
                    } catch { }
                }
            }

            // Only rows from the current table are written, so saved keys for commands no longer
            // listed are dropped.
            SaveStore(newAlias);
            RhinoApp.WriteLine(string.Format("快捷键管理：新增/更新 {0} 个，移除 {1} 个，保持 {2} 个。配置：{3}", changed, removed, kept, StorePath));
        }
    }
}
