/*
 * Finds and loads the engine DLL for the steel-plate hole dialog, and declares the struct that
 * carries the dialog's parameters. EnsureLoaded must succeed before ShowSteelHoleDialog is called,
 * because the import names the DLL by file name only. Preloading it by full path lets that call
 * bind to the module found here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Acute.Cmd.dl
{
    /// <summary>钢板孔组合参数面板：原生引擎入口与参数结构。</summary>
    public static class SteelHoleNative
    {
        /// <summary>
        /// Set after the first successful load; a failed search is retried on each call.
        /// </summary>
        static bool _loaded;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryW(string p);
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowSteelHoleDialog(ref SteelHoleIO io);

        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;
            var dirs = new List<string>();
            string env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) dirs.Add(env);
            // The environment folder is tried first, then the assembly's folder and its subfolder,
            // then the fixed folders. A folder whose DLL exists but won't load is skipped, and
            // the search goes on.
            try
            {
                string own = Path.GetDirectoryName(typeof(SteelHoleNative).Assembly.Location);
                if (!string.IsNullOrEmpty(own)) { dirs.Add(own); dirs.Add(Path.Combine(own, "AcuteRH")); }
            }
            catch { }
            dirs.AddRange(new[] { @"E:\AcuteRH\bin", @"C:\Acute\Rhino\bin", @"D:\AcuteRH\bin", @"E:\Scripts\AcuteRH\bin" });
            foreach (var dir in dirs)
            {
                try
                {
                    string dll = Path.Combine(dir, "AcuteRHEngine.dll");
                    if (!File.Exists(dll)) continue;
                    if (LoadLibraryW(dll) != IntPtr.Zero) { _loaded = true; return true; }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll。请确认 C:\\Acute\\Rhino\\bin 下有它，然后重启 Rhino。";
            return false;
        }

        /// <summary>
        /// The layout must match the native struct exactly, including the order in which doubles,
        /// ints and strings are interleaved. The strings are inline UTF-16 buffers of 128
        /// characters, and 4096 for layerList. The trailing ints come after those buffers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SteelHoleIO
        {
            public double plateW, plateH, offsetDist, holeDia, slotExtra, slotLenMul, moveDist;
            public int slotDirX, deleteSource, createGroups, selectCreated;
            public double circleOffX, circleOffY;
            public int doOffset, centerHoleMode;
            public double centerHoleDia, markHeight;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string markText;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string frameLayer;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string markLayer;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4096)] public string layerList;
            public int plateCount, markToCurves, holeCountX, holeCountY;
        }
    }
}
