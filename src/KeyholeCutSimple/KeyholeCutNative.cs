/*
 * Finds and loads the native engine library from a list of candidate folders, then exposes its
 * dialog entry point, which reads and writes keyhole-cut values through a struct passed by
 * reference. EnsureLoaded must succeed before ShowKeyholeCutDialog is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Acute.Cmd.KeyholeCutSimple
{
    /// <summary>
    /// Keyhole Cut 的原生参数面板（AcuteRHEngine.dll）C 接口。
    /// 按候选目录动态加载。
    /// </summary>
    public static class KeyholeCutNative
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string p);

        /// <summary>
        /// Set only after a successful load and never reset. A failed search is not remembered, so
        /// it runs again on the next call.
        /// </summary>
        private static bool _loaded;

        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;
            var cands = new List<string>();
            // The candidate order sets the priority: the ACUTERH_DIR variable first, then this
            // assembly's folder and its AcuteRH subfolder, then fixed folders.
            string env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) cands.Add(env);
            try
            {
                string raw = typeof(KeyholeCutNative).Assembly.Location;
                if (!string.IsNullOrEmpty(raw))
                {
                    string dir = Path.GetDirectoryName(raw);
                    if (!string.IsNullOrEmpty(dir)) { cands.Add(dir); cands.Add(Path.Combine(dir, "AcuteRH")); }
                }
            }
            catch { }
            cands.Add(@"E:\AcuteRH\bin");
            cands.Add(@"C:\Acute\Rhino\bin");
            cands.Add(@"D:\AcuteRH\bin");
            cands.Add(@"E:\Scripts\AcuteRH\bin");
            foreach (string d in cands)
            {
                try
                {
                    string full = Path.Combine(d, "AcuteRHEngine.dll");
                    // Loading by full path keeps the library resident under its file name, so the
                    // name-only DllImport below binds to it. A missing file or a failed load moves
                    // on to the next candidate.
                    if (File.Exists(full) && LoadLibraryW(full) != IntPtr.Zero) { _loaded = true; return true; }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll，无法打开参数面板。";
            return false;
        }

        /// <summary>
        /// Field order and types make up the layout shared with the native side: six doubles, then
        /// two ints.
        /// </summary>
        public struct KeyholeCutIO
        {
            public double topRadius;
            public double bottomRadius;
            public double centerDistance;
            public double circleRadius;
            public double rectWidth;
            public double rectHeight;
            public int shape;
            public int mode;
        }

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int ShowKeyholeCutDialog(ref KeyholeCutIO io);
    }
}
