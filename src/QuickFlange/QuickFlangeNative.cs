/*
 * Finds AcuteRHEngine.dll in a fixed list of folders and loads it by full path once per process.
 * The panel entry points name the library without a path, so EnsureLoaded must succeed before
 * ShowQuickFlangePanel or QuickFlangePanelPoll is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.QuickFlange
{
    /// <summary>
    /// QuickFlangeNative：稳健定位并加载 AcuteRHEngine.dll（找不到会报错而不是沉默失败）。
    /// </summary>
    public static class QuickFlangeNative
    {
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string p);

        /// <summary>
        /// Set only after a successful load and never reset, so later calls skip the search.
        /// </summary>
        private static bool _loaded;

        [DllImport("AcuteRHEngine.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int ShowQuickFlangePanel();

        [DllImport("AcuteRHEngine.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int QuickFlangePanelPoll(ref int action);

        /// <summary>确保引擎 DLL 已加载（失败时通过 err 给出错误信息）。</summary>
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;
            // Folders are tried in order: ACUTERH_DIR when set, then the assembly's bin subfolder
            // and the assembly folder, then three fixed folders. The first folder holding a
            // loadable copy wins.
            var c = new List<string>();
            var env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) c.Add(env);
            // Any exception while reading the assembly location only drops these two candidates.
            try {
                var asmDir = Path.GetDirectoryName(typeof(QuickFlangeNative).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir)) { c.Add(Path.Combine(asmDir, "bin")); c.Add(asmDir); }
            } catch {}
            c.Add(@"C:\Acute\Rhino\bin");
            c.Add(@"E:\AcuteRH\bin");
            c.Add(@"D:\AcuteRH\bin");
            foreach (var d in c)
            {
                try {
                    var p = Path.Combine(d, @"AcuteRHEngine.dll");
                    // If a file exists but LoadLibraryW returns zero, the search moves on to the
                    // next folder.
                    if (File.Exists(p) && LoadLibraryW(p) != IntPtr.Zero) { _loaded = true; return true; }
                } catch {}
            }
            err = "找不到 AcuteRHEngine.dll";
            return false;
        }
    }
}
