/*
 * Bridges to the native parameter dialog. Settings are copied into a sequential Unicode struct,
 * passed by reference together with the tab-separated layer list and current layer, and the edited
 * values are copied back. EnsureLoaded must succeed before the dialog call: it loads the engine
 * library from one of several folders so the later import resolves to the module already in the
 * process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using Rhino;
using Rhino.UI;

namespace Acute.Cmd.FindShortOverlappingLines
{
    public static class ShortOverlapNative
    {
        /// <summary>
        /// The returned code drives the loop in Run: 0, 1 or 2, and anything else means abort.
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int ShowShortOverlapDialog(ref ShortOverlapIO io, string layerNamesTsv, string currentLayer);

        /// <summary>
        /// Field order and types must match the native side. layerName is an inline buffer of 256
        /// characters, so longer paths are cut short when marshalled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ShortOverlapIO
        {
            public double tolerance;
            public double angleDeg;
            public int includeEqual;
            public int moveToLayer;
            public int selectResult;
            public int colorR, colorG, colorB;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string layerName;
        }

        /// <summary>
        /// The flag is static and process-wide, so once a load succeeds no later call searches
        /// again.
        /// </summary>
        private static bool _loaded;
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string p);

        public static ShortOverlapNative.ShortOverlapIO ToIO(ShortOverlapSettings s)
        {
            return new ShortOverlapNative.ShortOverlapIO
            {
                tolerance = s.Tolerance,
                angleDeg = s.AngleToleranceDegrees,
                includeEqual = s.IncludeEqualLength ? 1 : 0,
                moveToLayer = s.MoveToLayer ? 1 : 0,
                selectResult = s.SelectResult ? 1 : 0,
                colorR = s.LayerColor.R,
                colorG = s.LayerColor.G,
                colorB = s.LayerColor.B,
                layerName = s.TargetLayer ?? "",
            };
        }

        public static void FromIO(ShortOverlapSettings s, ShortOverlapNative.ShortOverlapIO io)
        {
            s.TargetLayer = (io.layerName ?? "").Trim();
            s.Tolerance = io.tolerance;
            s.AngleToleranceDegrees = io.angleDeg;
            s.IncludeEqualLength = io.includeEqual != 0;
            s.MoveToLayer = io.moveToLayer != 0;
            s.SelectResult = io.selectResult != 0;
            // Color.FromArgb throws ArgumentException for channels outside 0 to 255, so the dialog
            // must return in-range values.
            s.LayerColor = System.Drawing.Color.FromArgb(io.colorR, io.colorG, io.colorB);
        }

        /// <summary>
        /// Candidate folders are tried in order: the ACUTERH_DIR environment variable, the
        /// assembly's own folder and its AcuteRH subfolder, then several fixed folders. The first
        /// existing file that LoadLibraryW loads wins. Errors for one candidate are ignored and the
        /// search moves on.
        /// </summary>
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;

            var candidates = new List<string>();
            var env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) candidates.Add(env);
            try
            {
                var selfDir = Path.GetDirectoryName(typeof(ShortOverlapNative).Assembly.Location);
                if (!string.IsNullOrEmpty(selfDir))
                {
                    candidates.Add(selfDir);
                    candidates.Add(Path.Combine(selfDir, "AcuteRH"));
                }
            }
            catch { }
            candidates.Add(@"E:\AcuteRH\bin");
            candidates.Add(@"C:\Acute\Rhino\bin");
            candidates.Add(@"D:\AcuteRH\bin");
            candidates.Add(@"E:\Scripts\AcuteRH\bin");

            foreach (var dir in candidates)
            {
                try
                {
                    var engine = Path.Combine(dir, "AcuteRHEngine.dll");
                    if (File.Exists(engine) && LoadLibraryW(engine) != IntPtr.Zero)
                    {
                        _loaded = true;
                        return true;
                    }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll，无法打开参数面板。";
            return false;
        }
    }
}
