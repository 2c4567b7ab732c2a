/*
 * Binds the native batch-arrange panel calls and makes sure their engine library is in the process
 * before they run. EnsureLoaded must be called first. It walks candidate folders in order: an
 * environment variable, this assembly's folder and its AcuteRH subfolder, then fixed install
 * folders. It loads the first engine file it finds, after which the DllImport calls by bare file
 * name resolve to the module already loaded. A success is remembered in a static flag, and a
 * failure hands back a message for the caller to show. BatchArrangeIO carries spacing and the
 * group flag both ways by reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Acute.Cmd.SmartArrange
{
    /// <summary>
    /// 原生面板
    /// </summary>
    public static class BatchArrangeNative
    {
        public const int ActionArrangeX = 1;
        public const int ActionArrangeY = 2;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryW(string p);

        /// <summary>
        /// 打开批量排列面板
        /// </summary>
        /// <param name="io">接收用户配置</param>
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowBatchArrangePanel(ref BatchArrangeIO io);

        /// <summary>
        /// 读取面板上最新的设置、按下的按钮
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int BatchArrangePanelPoll(ref BatchArrangeIO io, ref int action);

        // ── 保证能够找到 AcuteRHEngine.dll ───────────────
        static bool _loaded;

        /// <summary>
        /// 把 AcuteRHEngine.dll 装进进程，这样下面的 PInvoke 才能找到它。
        /// </summary>
        /// <param name="err">找不到时返回原因</param>
        /// <returns>可用返回 true；否则 false</returns>
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            // Only success is cached; after a failure, every call searches all folders again.
            if (_loaded) return true;

            var cands = new List<string>();

            // 1) 环境变量直指引擎目录。最上面的优先。
            string env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) cands.Add(env);

            // 2) 跟着本 dll 走：本目录及其下的 AcuteRH 子目录
            try
            {
                // Location is an empty string for an assembly loaded from bytes, hence the check
                // below.
                string here = Path.GetDirectoryName(typeof(BatchArrangeNative).Assembly.Location);
                if (!string.IsNullOrEmpty(here))
                {
                    cands.Add(here);
                    cands.Add(Path.Combine(here, "AcuteRH"));
                }
            }
            catch { }
            // 3) 已知的安装目录
            cands.Add(@"E:\AcuteRH\bin");
            cands.Add(@"C:\Acute\Rhino\bin");
            cands.Add(@"D:\AcuteRH\bin");
            cands.Add(@"E:\Scripts\AcuteRH\bin");

            foreach (string dir in cands)
            {
                try
                {
                    string full = Path.Combine(dir, "AcuteRHEngine.dll");
                    // A file that exists but fails to load does not end the search; the next
                    // folder is tried.
                    if (File.Exists(full) && LoadLibraryW(full) != IntPtr.Zero)
                    {
                        _loaded = true;
                        return true;
                    }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll，无法打开面板。";
            return false;
        }

        /// <summary>
        /// Field order and types set the sequential layout that is marshalled to the native side,
        /// so don't reorder them. recognizeGroup is an int, not a bool.
        /// </summary>
        public struct BatchArrangeIO
        {
            public double spacing;
            public int recognizeGroup;
        }
    }
}
