/*
 * Declares P/Invoke entry points into the native panel engine DLL and loads that DLL from a list
 * of candidate folders. EnsureLoaded must succeed before any other entry point is called. Because
 * the DLL is loaded by full path first, the DllImport declarations, which give only the file name,
 * resolve to the module already in the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Acute.Cmd.AutoFrame
{
    /// <summary>AcuteRHEngine.dll 自动图框面板 native 桥接。面板为 MFC COM 控件。</summary>
    public static class AutoFrameNative
    {
        /// <summary>
        /// Only success is cached. After a failure, the next call searches all folders again.
        /// </summary>
        static bool _loaded;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryW(string p);

        /// <summary>与 native CAutoFrameIO 布局一致（顺序、固定长度字符串、无填充）。</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct AutoFrameIO
        {
            /// <summary>
            /// The field order, types and string lengths must match the native structure exactly.
            /// Any change breaks how AutoFramePanelPoll fills this struct.
            /// </summary>
            public int paperKind;
            public int orientMode;
            public int scaleMode;
            public int placeMode;
            public int copySource;
            public int frameStyle;
            public int maxCols;
            public int adjustText;
            /// <summary>
            /// The controller treats any value outside 0 to count-1 as no selected row.
            /// </summary>
            public int selectedRow;     // 当前选中的行号（0-based）
            public int reserved1;
            public double paperTextH;
            public double gapRatio;
            /// <summary>
            /// ByValTStr copies at most 127 UTF-16 characters plus a terminator. Longer titles are
            /// cut off.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string docTitle;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4096)]
            public string rowOrder;     // \t/逗号/空格分隔的行号（0-based），移除多行时使用
        }

        /// <summary>弹出自动图框面板（含「待生成截图」表格），返回负数表示失败。</summary>
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowAutoFramePanel(string defaultDocTitle, string groupsTsv);

        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void AutoFramePanelSetGroups(string groupsTsv);

        /// <summary>
        /// Fills io and action by reference. AfPanel treats a negative result as a closed panel and
        /// 1 as a pending action.
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int AutoFramePanelPoll(ref AutoFrameIO io, ref int action);

        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void AutoFramePanelStatus(string text, int isError);

        /// <summary>加载引擎 AcuteRHEngine.dll（依次尝试环境变量、插件所在目录与固定目录）。</summary>
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;
            // Candidates are tried in order: the environment variable folder, the plug-in's folder
            // and its subfolders, then two fixed folders. The first folder where the file exists
            // and loads wins.
            var list = new List<string>();
            string fromEnv = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(fromEnv)) list.Add(fromEnv);
            try
            {
                // Any exception from resolving the assembly folder is swallowed, which skips only
                // those candidates.
                string asmDir = Path.GetDirectoryName(typeof(AutoFrameNative).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir))
                {
                    list.Add(asmDir);
                    list.Add(Path.Combine(asmDir, "bin"));
                    list.Add(Path.Combine(asmDir, "AcuteRH"));
                    list.Add(Path.Combine(asmDir, "AcuteRH", "bin"));
                }
            }
            catch { }
            list.Add(@"C:\Acute\Rhino\bin");
            list.Add(@"E:\AcuteVS\Acute-RC\hosts\rhino\AcuteRH\bin");
            foreach (string dir in list)
            {
                try
                {
                    string engine = Path.Combine(dir, "AcuteRHEngine.dll");
                    // A zero handle from LoadLibraryW moves on to the next folder instead of
                    // failing.
                    if (File.Exists(engine) && LoadLibraryW(engine) != IntPtr.Zero) { _loaded = true; return true; }
                }
                catch { }
            }
            // err is set only when every folder has failed.
            err = "找不到 AcuteRHEngine.dll，无法打开自动图框面板。";
            return false;
        }
    }
}
