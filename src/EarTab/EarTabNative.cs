/*
 * Loads the native engine library on demand and exposes its ear-tab parameter dialog, which
 * exchanges values through one struct passed by reference. EnsureLoaded must succeed before
 * ShowEarTabDialog is called. The DllImport resolves by file name, so it only finds the engine
 * after LoadLibraryW has mapped it from a full path. A static flag makes every later EnsureLoaded
 * call return at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Acute.Cmd.EarTab
{
    /// <summary>C# ↔ AcuteRHEngine.dll 耳板参数面板绑定。运行时从几个候选安装目录里找到 AcuteRHEngine.dll 再 LoadLibrary。
    /// EarTabIO 必须和引擎里用的布局逐字段一致，否则原样回传会读垃圾。</summary>
    public static class EarTabNative
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct EarTabIO
        {
            public double outerDia, innerDia, stickOut, tilt;
            public int faceCount, freeEdges, makeHole, mergeFace, keepCurves, reserved;
            public int createGroup;
            public int selectCreated;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryW(string p);

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowEarTabDialog(ref EarTabIO io);

        static bool _loaded;

        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;
            var dirs = new List<string>();
            // Candidates are tried in list order, so a directory named by the environment variable
            // takes precedence over the plug-in's own folder, and that over the fixed install
            // folders.
            string env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) dirs.Add(env);
            try
            {
                // If the assembly location cannot be read, only these two candidates are dropped.
                string asmDir = Path.GetDirectoryName(typeof(EarTabNative).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir)) { dirs.Add(asmDir); dirs.Add(Path.Combine(asmDir, "AcuteRH")); }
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
                    string f = Path.Combine(d, "AcuteRHEngine.dll");
                    if (!File.Exists(f)) continue;
                    // A path that exists but fails to load falls through to the next candidate.
                    // The error text is set only when every candidate fails.
                    if (LoadLibraryW(f) != IntPtr.Zero) { _loaded = true; return true; }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll，无法打开参数面板。";
            return false;
        }
    }
}
