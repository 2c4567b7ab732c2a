/*
 * Finds the licence manager executable and starts it with Rhino's main window as its owner.
 * CandidateDirs builds a folder list in priority order. FindExe tries every folder for the current
 * file name before trying the legacy name, and records each path that did not exist. Run either
 * shows those recorded paths in a message or starts the process. A start failure is reported in a
 * message, not thrown.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Rhino;
using Rhino.UI;

namespace Acute.Cmd.AcuteLicense {
    internal static class Entry { public static void Run() { AcuteLicenseCmd.Run(); } }

    public static class AcuteLicenseCmd {
        const string kExeName = "Acute.exe";       // 正名;也兼容装机目录里叫 AcuteAuth.exe 的老文件
        const string kLegacyName = "AcuteAuth.exe";

        // 要搜的目录(按优先级)。exe 正常放在插件本体目录(C:\Acute\Rhino\bin)。
        static List<string> CandidateDirs() {
            var d = new List<string>();
            // The environment variable, when set, is added first, so it outranks every fixed
            // folder.
            var env = System.Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) d.Add(env);
            d.Add(@"C:\Acute\Rhino\bin");              // 装机标准目录
            d.Add(@"E:\AcuteRH\bin");                  // 开发机目录
            d.Add(@"D:\AcuteRH\bin");
            d.Add(@"E:\Scripts\AcuteRH\bin");
            try {
                // A failure to read the assembly location only drops these two entries from the
                // list.
                string asmDir = Path.GetDirectoryName(typeof(AcuteLicenseCmd).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir)) { d.Add(asmDir); d.Add(Path.Combine(asmDir, "bin")); }
            } catch { }
            return d;
        }

        static string FindExe(out List<string> tried) {
            tried = new List<string>();
            var dirs = CandidateDirs();
            string[] names = new[] { kExeName, kLegacyName };
            // Names form the outer loop, so "Acute.exe" in any folder beats "AcuteAuth.exe" even
            // in the first folder; for example, with only the legacy file present, every
            // current-name path ends up in tried before any legacy path.
            foreach (var n in names) foreach (var dd in dirs) {
                try { var cand = Path.Combine(dd, n); if (File.Exists(cand)) return cand; tried.Add(cand); }
                catch {}
            }
            // Here tried holds every checked path; on success it lacks the path that was found.
            return null;
        }

        public static void Run() {
            var tried = new List<string>();
            string exe = FindExe(out tried);
            if (exe == null) {
                Dialogs.ShowMessage("找不到设置程序 " + kExeName + "。\n"
                    + "正常应装在插件目录下(C:\\Acute\\Rhino\\bin)。\n"
                    + "已找过：\n  " + string.Join("\n  ", tried),
                    "Acute 授权管理");
                return;
            }
            try {
                // --owner 传 Rhino 主窗口句柄
                ulong owner = (ulong)RhinoApp.MainWindowHandle().ToInt64();
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
                {
                    Arguments = "--product RHINO --info --owner " + owner,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                });
            } catch (Exception ex) {
                Dialogs.ShowMessage("打开授权管理失败：" + ex.Message, "Acute 授权管理");
            }
        }
    }
}
