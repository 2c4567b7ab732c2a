/*
 * Writes the plug-in's diagnostic log as timestamped lines appended to plugin.log in the ri folder
 * beside the plug-in assembly, and can copy that folder to a mirror location read from an ini
 * file. Write is the only path that touches the log file, and it never throws; DumpRegistry and
 * the mirror methods report through it. MirrorNow copies once on the calling thread, while
 * MirrorAsync runs it on a background thread so startup is not held up. Root and LocalDir are
 * recomputed on every access. A lock object keeps appends from the main thread and from mirror
 * threads apart.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Rhino;

namespace Acute
{
    /// <summary>
    /// Acute 诊断日志。用来回答一件事：为什么插件不会在开机时自己加载。
    ///
    /// 本地目录：
    ///     {插件目录}\ri\
    ///
    /// 镜像目录：从插件目录下 ini\acute.ini 的 [Log] 段 Dir 读。
    /// 键缺失/为空/指向本地目录 = 镜像关闭，只保留 ri\ 本地日志。
    ///
    /// 镜像时机：OnLoad 起动一个后台线程拷一次 + OnShutdown 再拷一次并 Join（超时 5 秒封顶）。
    /// </summary>
    internal static class AcuteLog
    {
        /// <summary>
        /// Win32 ini reader. The caller supplies the buffer and its size in characters, and the
        /// default value is returned when the section or key is absent.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetPrivateProfileStringW(
            string section, string key, string def, StringBuilder ret, uint size, string file);

        /// <summary>
        /// Taken around each append so that lines written by a mirror thread and by the main thread
        /// do not interleave in plugin.log.
        /// </summary>
        private static readonly object s_gate = new object();

        /// <summary>插件自身所在目录，跟着版本走。</summary>
        internal static string Root
        {
            get
            {
                // Assembly.Location is empty for an assembly loaded from bytes, and any failure
                // here also drops to the fixed fallback folder, so Root never returns null or
                // empty.
                try
                {
                    var p = typeof(AcuteLog).Assembly.Location;
                    if (!string.IsNullOrEmpty(p))
                    {
                        var d = Path.GetDirectoryName(p);
                        if (!string.IsNullOrEmpty(d)) return d;
                    }
                }
                catch { }
                return @"C:\Acute\Rhino";
            }
        }

        internal static string LocalDir { get { return Path.Combine(Root, "ri"); } }

        /// <summary>
        /// 镜像目录。读 acute.ini 的 [Log] 段 Dir；键缺失/为空/指向本地目录 = 关闭镜像。
        /// 失败一律静默退化为 null。
        /// </summary>
        internal static string MirrorDir()
        {
            try
            {
                var ini = Path.Combine(Path.Combine(Root, "ini"), "acute.ini");
                if (!File.Exists(ini)) return null;
                var sb = new StringBuilder(1024);
                // A value longer than the 1024-character buffer comes back truncated.
                GetPrivateProfileStringW("Log", "Dir", "", sb, 1024, ini);
                var d = sb.ToString().Trim();
                if (d.Length == 0) return null;
                d = Environment.ExpandEnvironmentVariables(d).Trim();
                // Quotes are stripped after expansion and trimming. Example: a quoted
                // "%TEMP%\acute\" is expanded, loses its quotes, then loses its trailing slash,
                // leaving the expanded temp path plus \acute.
                if (d.Length >= 2 && d[0] == '"' && d[d.Length - 1] == '"') d = d.Substring(1, d.Length - 2);
                d = d.TrimEnd('\\', '/');
                if (d.Length == 0) return null;
                // Mirroring onto the local log folder would copy files onto themselves, so that
                // case counts as mirroring off.
                if (string.Equals(d, LocalDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return null;
                return d;
            }
            catch { return null; }
        }

        /// <summary>
        /// 转储本插件相关的 HKCU 插件子键，带上调用时机，
        /// 用于比对 OnLoad 里「改之前/改之后」以及退出时的状态。
        /// </summary>
        internal static void DumpRegistry(string when)
        {
            try
            {
                // Each line carries the caller's label, so the before-setup, after-setup and
                // shutdown dumps can be told apart in one log.
                Write("  [注册表 " + when + "]");
                using (var plugins = Registry.CurrentUser.OpenSubKey(@"Software\McNeel\Rhinoceros"))
                {
                    if (plugins == null) { Write("    HKCU\\Software\\McNeel\\Rhinoceros 不存在"); return; }
                    // Walks every version subkey of Rhino's per-user key and every Plug-Ins entry
                    // under each one. Keys that cannot be opened are skipped.
                    foreach (var ver in plugins.GetSubKeyNames())
                    {
                        using (var pk = plugins.OpenSubKey(ver + @"\Plug-Ins"))
                        {
                            if (pk == null) continue;
                            foreach (var sub in pk.GetSubKeyNames())
                            {
                                using (var k = pk.OpenSubKey(sub))
                                {
                                    if (k == null) continue;
                                    string fileName = null;
                                    using (var plugInKey = k.OpenSubKey(@"PlugIn"))
                                        if (plugInKey != null) fileName = plugInKey.GetValue("FileName") as string;
                                    // An entry counts as this plug-in when its Name is Acute, when
                                    // its PlugIn\FileName ends in Acute.rhp, or when its key name
                                    // starts with one of the listed prefixes. The first prefix is
                                    // the start of AcutePlugin's Guid attribute.
                                    bool mine = string.Equals(k.GetValue("Name") as string, "Acute", StringComparison.OrdinalIgnoreCase)
                                             || (fileName != null && fileName.EndsWith("Acute.rhp", StringComparison.OrdinalIgnoreCase))
                                             || sub.StartsWith("4e2f55cf", StringComparison.OrdinalIgnoreCase)
                                             || sub.StartsWith("00000000", StringComparison.OrdinalIgnoreCase);
                                    if (!mine) continue;
                                    Write("    " + ver + "  " + sub);
                                    // Missing values print as (无) instead of being left out, so an
                                    // absent LoadMode still shows in the log.
                                    Write("       LoadMode=" + (k.GetValue("LoadMode") ?? "(无)")
                                      + "  LoadProtection=" + (k.GetValue("LoadProtection") ?? "(无)")
                                      + "  Type=" + (k.GetValue("Type") ?? "(无)")
                                      + "  IsDotNET=" + (k.GetValue("IsDotNETPlugIn") ?? "(无)"));
                                    Write("       FileName=" + (fileName ?? "(无)"));
                                    using (var cmds = k.OpenSubKey(@"CommandList"))
                                        Write("       CommandList=" + (cmds == null ? "(无)" : cmds.ValueCount + " 条"));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Write("  [注册表 " + when + "] 读失败 " + ex.Message); }
        }

        /// <summary>
        /// 写一行日志。只做本地追加写入，不阻塞、不碰网络。
        /// 远端盘断开或人在外网时，任何同步的远端写入都会变成秒级阻塞，所以这里绝不引入远端 I/O。
        /// </summary>
        internal static void Write(string line)
        {
            try
            {
                // The folder is created on every call, so logging keeps working even if ri is
                // deleted while Rhino runs. Any I/O failure is swallowed and that line is lost.
                var dir = LocalDir;
                Directory.CreateDirectory(dir);
                // Local time, UTF-8 without a byte-order mark, CRLF line endings.
                lock (s_gate)
                    File.AppendAllText(Path.Combine(dir, "plugin.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + "\r\n", new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// 立即把本地日志目录拷到镜像目录下以机器名命名的子目录。失败静默。
        /// </summary>
        internal static void MirrorNow(string why)
        {
            // A null mirror folder means mirroring is off, and nothing is logged in that case.
            var dest = MirrorDir();
            if (dest == null) return;
            try
            {
                // Each machine gets its own subfolder, so several computers can share one mirror
                // location.
                var target = Path.Combine(dest, Environment.MachineName);
                var src = LocalDir;
                if (!Directory.Exists(src)) { Write("镜像跳过(" + why + "): 本地日志目录还不存在 " + src); return; }
                Directory.CreateDirectory(target);

                int n = 0;
                foreach (var f in Directory.GetFiles(src))
                {
                    try
                    {
                        var to = Path.Combine(target, Path.GetFileName(f));
                        // Copies only what changed: a file is skipped when the mirror copy is at
                        // least as new. Example: plugin.log written at 10:05 locally and 10:00 in
                        // the mirror is copied; if both read 10:05 it is skipped.
                        if (File.Exists(to) && File.GetLastWriteTimeUtc(to) >= File.GetLastWriteTimeUtc(f)) continue;
                        // A file that fails to copy, such as one locked by another process, is
                        // skipped without being counted, and the rest still copy.
                        File.Copy(f, to, true);
                        n++;
                    }
                    catch { }
                }
                // This summary line is appended after the copy, so it only reaches the mirror on
                // the next run.
                Write("镜像完成(" + why + "): " + n + " 个文件 -> " + target);
            }
            catch (Exception ex)
            {
                Write("镜像失败(" + why + "): " + dest + " —— " + ex.Message);
            }
        }

        /// <summary>
        /// 后台线程里镜像一次。
        /// </summary>
        internal static void MirrorAsync(string why)
        {
            // Checked here as well so that no thread is created when mirroring is off. MirrorNow
            // reads the setting again on the new thread.
            if (MirrorDir() == null) return;
            try
            {
                // A background thread does not keep the process alive, so a copy stalled on an
                // unreachable share cannot stop Rhino from exiting.
                var t = new Thread(() => MirrorNow(why)) { IsBackground = true };
                t.Start();
            }
            catch { }
        }
    }
}
