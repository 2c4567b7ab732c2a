/*
 * Loads the native engine library from a list of candidate folders and exposes its parameter
 * dialog, which edits three doubles in place.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Acute.Cmd.TubeNesting {
    public static class TubeNestNative {
        /// <summary>
        /// The struct is passed by reference, so its sequential layout and field order must match
        /// the native side.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct TubeNestIO { public double stockLen, kerf, tailLimit; }

        static bool _loaded;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryW(string p);

        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowTubeNestDialog(ref TubeNestIO io);

        public static bool EnsureLoaded(out string err) {
            err = null;
            // Success is cached, and a failed search is tried again on the next call.
            if (_loaded) return true;
            var cands = new List<string>();
            // Candidates are tried in order: a folder from an environment variable, then this
            // assembly's folder and a subfolder of it, then fixed folders. Loading by full path
            // lets the later DllImport, which uses a bare file name, bind to the module already in
            // the process.
            string env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) cands.Add(env);
            try {
                string myDir = System.IO.Path.GetDirectoryName(typeof(TubeNestNative).Assembly.Location);
                if (!string.IsNullOrEmpty(myDir)) { cands.Add(myDir); cands.Add(System.IO.Path.Combine(myDir, "AcuteRH")); }
            } catch { }
            cands.Add(@"E:\AcuteRH\bin");
            cands.Add(@"C:\Acute\Rhino\bin");
            cands.Add(@"D:\AcuteRH\bin");
            cands.Add(@"E:\Scripts\AcuteRH\bin");
            foreach (var dir in cands) {
                try { var p = System.IO.Path.Combine(dir, "AcuteRHEngine.dll"); if (System.IO.File.Exists(p) && LoadLibraryW(p) != IntPtr.Zero) { _loaded = true; return true; } } catch { }
            }
            err = "找不到 AcuteRHEngine.dll，无法打开参数面板。"; return false;
        }
    }
}
