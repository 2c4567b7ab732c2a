/*
 * Finds and loads the native engine DLL and exposes its dialog, which edits the box values in
 * place. EnsureLoaded tries candidate folders in order and caches success in a static flag, so
 * later calls skip the search. ShowBoxGenDialog should only be called after EnsureLoaded returned
 * true: the DllImport binds by module name, and Windows then resolves it to the library already
 * loaded into the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Acute.Cmd.BoxGenerate
{
    /// <summary>生成箱体的交互窗（AcuteRH 引擎）。</summary>
    public static class BoxGenNative
    {
        /// <summary>输入/输出；值用 double（C 端 f64）。</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BoxGenIO { public double length, width, bottomH, lidH; public int reserved0, reserved1; }

        /// <summary>
        /// Set only after a successful load; never reset.
        /// </summary>
        static bool _loaded;

        /// <summary>
        /// Returns a zero handle when the library cannot be loaded.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr LoadLibraryW(string p);

        /// <summary>
        /// The struct is passed by reference, so the dialog writes the edited values back into io;
        /// Run interprets the return code.
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowBoxGenDialog(ref BoxGenIO io);

        /// <summary>把 AcuteRHEngine.dll 加载进本进程（已加载则跳过）。返回 true 表示可以打开窗。</summary>
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;
            var dirs = new List<string>();
            // The environment variable's folder is tried first, then the assembly's own folder and
            // its two subfolders, then a fixed install folder.
            string env = System.Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) dirs.Add(env);
            try
            {
                // Errors while reading the assembly location only drop those candidate folders.
                string here = Path.GetDirectoryName(typeof(BoxGenNative).Assembly.Location);
                if (!string.IsNullOrEmpty(here)) { dirs.Add(here); dirs.Add(Path.Combine(here, "bin")); dirs.Add(Path.Combine(here, "AcuteRH")); }
            }
            catch { }
            dirs.Add(@"C:\Acute\Rhino\bin");
            foreach (string d in dirs)
            {
                try
                {
                    string f = Path.Combine(d, "AcuteRHEngine.dll");
                    // The first folder whose file exists and loads wins; errors for a single
                    // folder are ignored.
                    if (File.Exists(f) && LoadLibraryW(f) != IntPtr.Zero) { _loaded = true; return true; }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll";
            return false;
        }
    }
}
