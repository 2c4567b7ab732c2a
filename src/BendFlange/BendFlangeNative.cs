/*
 * Declares the native entry point for the sheet-flange parameter dialog and the struct it
 * exchanges, and loads the engine DLL first. EnsureLoaded must succeed before ShowBendFlangeDialog
 * is called. It loads the DLL by full path so that the DllImport, which names the DLL without a
 * path, binds to the module already in the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Acute.Cmd.BendFlange
{
    /// <summary>几何引擎（AcuteRHEngine.dll）里板形工具的原生接口。</summary>
    public static class BendFlangeNative
    {
        /// <summary>
        /// Sequential layout means the native side reads these fields in exactly this order, seven
        /// doubles then nine ints. Adding, removing or reordering a field changes the layout it
        /// sees.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BendFlangeIO
        {
            public double height;
            public double angle;
            public double thickness;
            public double gap;
            public double reliefW;
            public double reliefD;
            public double longestLen;
            public int heightBase;
            public int flipDir;
            public int corner;
            public int relief;
            public int joinResult;
            public int deleteSrc;
            public int createGroup;
            public int selectNew;
            public int edgeCount;
        }

        /// <summary>
        /// Set only after a successful load, so later calls return at once without probing again.
        /// </summary>
        private static bool _loaded;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string p);

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowBendFlangeDialog(ref BendFlangeIO io);

        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;

            // Probe order is the ACUTERH_DIR environment variable if set, then the plug-in
            // assembly's folder and its AcuteRH subfolder, then fixed directories. The first
            // directory where the file exists and loads wins.
            var tries = new List<string>();
            string env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) tries.Add(env);
            // Any failure resolving the assembly location only leaves those two entries out.
            try
            {
                string asmDir = Path.GetDirectoryName(typeof(BendFlangeNative).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir))
                {
                    tries.Add(asmDir);
                    tries.Add(Path.Combine(asmDir, "AcuteRH"));
                }
            }
            catch { }
            tries.Add(@"E:\AcuteRH\bin");
            tries.Add(@"C:\Acute\Rhino\bin");
            tries.Add(@"D:\AcuteRH\bin");
            tries.Add(@"E:\Scripts\AcuteRH\bin");

            foreach (string d in tries)
            {
                try
                {
                    string dll = Path.Combine(d, "AcuteRHEngine.dll");
                    if (File.Exists(dll) && LoadLibraryW(dll) != IntPtr.Zero) { _loaded = true; return true; }
                }
                catch { }
            }
            // Reached when no candidate both exists and loads; _loaded stays false, so the next
            // call probes again.
            err = "找不到 AcuteRHEngine.dll, 参数面板打不开。";
            return false;
        }
    }
}
