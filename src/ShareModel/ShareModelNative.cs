/*
 * Declares the native boundary to the panel DLL: the action and status codes shared with it, a
 * loader that searches several folders for it, the fixed-layout settings struct and the entry
 * points. Calling EnsureLoaded first lets the imports, which name the DLL without a path, resolve
 * to the copy it loaded, because Windows reuses a module of that name already in the process.
 */
using System;
using System.Runtime.InteropServices;

namespace Acute.Cmd.ShareModel
{
    // 分享模型面板的原生接口：面板在引擎 DLL 里，插件通过这些入口打开面板、
    // 取用户动作，并把选择数量、状态行和分享记录回报给面板。
    public static class ShareModelNative
    {
        // 面板的动作，必须和引擎一致。
        public const int ActionPick = 1;   // 重选物体
        public const int ActionGenerate = 2;   // 开始分享
        public const int ActionClearHistory = 3;   // 清掉最近的分享

        // 状态行的种类
        public const int StateInfo = 0;
        /// <summary>
        /// These are passed as the first argument of ShareModelPanelSetStatus; Busy is shown during
        /// export and upload, and Fail uses Error.
        /// </summary>
        public const int StateBusy = 1;
        public const int StateOk = 2;
        public const int StateError = 3;

        // 引擎 DLL 按候选目录逐个尝试装载
        static bool _loaded;

        /// <summary>
        /// Loads the DLL from a full path chosen at run time.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryW(string p);

        /// <summary>
        /// Tries each folder in order and stops at the first one where the DLL exists and loads.
        /// Success is remembered so later calls return at once, while a failed search is retried on
        /// the next call.
        /// </summary>
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;

            var dirs = new System.Collections.Generic.List<string>();
            // An environment variable override comes first, then the plug-in's own folder and a
            // subfolder of it, then the fixed folders.
            string env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) dirs.Add(env);
            try
            {
                // Assembly.Location can be empty, for example for an assembly loaded from bytes,
                // hence the check.
                string asmDir = System.IO.Path.GetDirectoryName(typeof(ShareModelNative).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir)) { dirs.Add(asmDir); dirs.Add(System.IO.Path.Combine(asmDir, "AcuteRH")); }
            }
            catch { }
            dirs.Add(@"E:\AcuteRH\bin");
            dirs.Add(@"C:\Acute\Rhino\bin");
            dirs.Add(@"D:\AcuteRH\bin");
            dirs.Add(@"E:\Scripts\AcuteRH\bin");

            foreach (var dir in dirs)
            {
                try
                {
                    string dll = System.IO.Path.Combine(dir, "AcuteRHEngine.dll");
                    // A DLL that exists but fails to load moves the search on to the next folder.
                    if (System.IO.File.Exists(dll) && LoadLibraryW(dll) != IntPtr.Zero)
                    { _loaded = true; return true; }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll，无法打开面板。";
            return false;
        }

        // 和引擎的面板结构一一对应(每个字符串字段对应一段定长字符缓冲)。
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ShareModelIO
        {
            /// <summary>
            /// When marshaled, a string longer than SizeConst minus one characters is cut; a
            /// 200-character name arrives as 127. Field order and sizes must match the native
            /// struct exactly.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string fileName;    // 分享显示名
            /// <summary>
            /// Any nonzero value means on; the managed side only tests != 0.
            /// </summary>
            public int useBrand;      // 是否带上品牌信息
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string author;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string contact;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string viewerTitle;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)] public string subtitle;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)] public string logoPath;     // Logo 文件
        }
        /// <summary>
        /// Passed by ref so the panel can read the current settings and write edits back into the
        /// same struct.
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowShareModelPanel(ref ShareModelIO io, int selectedCount);

        // 取面板最近的一个动作
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShareModelPanelPoll(ref ShareModelIO io, ref int action);

        // ── 回报给面板：选择数量、状态行、分享记录
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void ShareModelPanelSetSelection(int count);

        /// <summary>
        /// Strings are marshaled as UTF-16; every call shown here passes null for url.
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void ShareModelPanelSetStatus(int state, string message, string url);

        /// <summary>
        /// Takes the tab-separated text that HistoryTsv builds.
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void ShareModelPanelSetHistory(string tsv);

        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void ShareModelPanelAddHistory(string name, string url, string created, string expires);
    }
}
