/*
 * Loads a native dialog library from disk and declares its exported dialog functions through
 * P/Invoke. EnsureLoaded must succeed before any of them is called: it calls LoadLibraryW on the
 * first existing copy it finds, so the later calls, which name the library without a path, can
 * resolve to that module. SmartGroupIO is passed by reference both ways, seeded by the caller and
 * filled with the user's values by the poll call.
 */
using System;
using System.Runtime.InteropServices;

namespace Acute.Cmd.SmartGroup
{
    /// <summary>
    /// 智能群组参数面板用的原生对话框（AcuteRHEngine.dll）。
    /// 先从若干候选目录显式加载 dll，再调用其中导出的对话框函数。
    /// </summary>
    public static class SmartGroupNative
    {
        /// <summary>
        /// Set only after a successful load, so success is cached for the process while a failed
        /// search is repeated on every call.
        /// </summary>
        static bool _loaded;

        // 用 LoadLibraryW（Unicode），含中文或空格的路径也能正确加载。
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryW(string p);

        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowSmartGroupDialog(ref SmartGroupIO io, string layerNamesTsv);

        /// <summary>
        /// Run treats 0 as opened, 1 as already open and anything else as failure.
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowSmartGroupDialogModeless(ref SmartGroupIO io, string layerNamesTsv);

        /// <summary>
        /// Run treats 0 as still open and 1 as a final result, where outcome 0 means confirm.
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int SmartGroupDialogPoll(ref SmartGroupIO io, ref int outcome);

        /// <summary>显式 LoadLibrary 一份：按环境变量和典型目录依次尝试。</summary>
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;

            // Search order is the environment variable, then the assembly's folder and its AcuteRH
            // subfolder, then fixed directories; the first file that loads wins.
            var dirs = new System.Collections.Generic.List<string>();
            var env = System.Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) dirs.Add(env);
            try
            {
                // Assembly.Location can be empty, for example for an assembly loaded from bytes,
                // which the empty check and catch skip.
                var asmDir = System.IO.Path.GetDirectoryName(typeof(SmartGroupNative).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir))
                {
                    dirs.Add(asmDir);
                    dirs.Add(System.IO.Path.Combine(asmDir, "AcuteRH"));
                }
            }
            catch { }
            dirs.Add(@"E:\AcuteRH\bin");
            dirs.Add(@"C:\Acute\Rhino\bin");
            dirs.Add(@"D:\AcuteRH\bin");
            dirs.Add(@"E:\Scripts\AcuteRH\bin");

            foreach (var d in dirs)
            {
                try
                {
                    var p = System.IO.Path.Combine(d, "AcuteRHEngine.dll");
                    if (!System.IO.File.Exists(p)) continue;
                    // A file that exists but fails to load moves the search on to the next
                    // directory.
                    if (LoadLibraryW(p) != IntPtr.Zero) { _loaded = true; return true; }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll，无法打开参数面板。";
            return false;
        }

        /// <summary>
        /// Field order and types must match the native struct; layerName is a fixed inline buffer
        /// of 256 UTF-16 characters, so longer names cannot pass whole.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SmartGroupIO
        {
            /// <summary>包含容差 mm。</summary>
            public double tolMm;
            /// <summary>包含子图层。</summary>
            public int includeSublayers;
            /// <summary>开线封口（线框模式）。</summary>
            public int closeOpen;
            public int sampleCount;
            /// <summary>
            /// These int fields act as flags: ToIO writes 0 or 1 and FromIO reads any nonzero value
            /// as true.
            /// </summary>
            public int textByPoint;
            public int groupLeftover;
            public int selectAfter;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string layerName;
        }
    }
}
