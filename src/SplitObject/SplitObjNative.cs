/*
 * Declares the settings block and the calls of the native split-object panel, the VIP state call
 * of the engine, and a loader that must succeed before any of them is made. The panel is
 * modeless: the show call reads the starting settings and the preview data file's path, each poll
 * writes the panel's current values back with the button pressed, the status call sets the line
 * under the preview, and the splits call hands back the cut set the preview holds (planned cuts
 * plus the user's edits) as text for SoGeom.ParseSplits. EnsureLoaded loads the engine by full
 * path; the DllImport declarations name only the file, so they bind to the copy already loaded.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Acute.Cmd.SplitObject
{
    public static class SplitObjNative
    {
        /// <summary>
        /// Sequential layout with Unicode strings makes the field order and the fixed string sizes
        /// the binary contract with the native engine. Flags are 0/1 ints.
        /// splitMode: 0 = by sheet size, 1 = by count (splitCount pieces per outline).
        /// tenonStyle: 0 = puzzle, 1 = square, 2 = random triangle; tenonDir: 0/1 = one side,
        /// 2 = alternating. numStyle: 0 = text, 1 = text dot. numOrder: SoOrder modes 0..5, 6 = ring.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SplitObjIO
        {
            public double sheetLen, sheetWid, margin;
            public double tenonH, numSize, explodeGap;
            public int splitMode, splitCount;
            public int tenon, tenonCount, tenonStyle, tenonDir;
            public int number, numStyle, numCurve, numOrder, startNo;
            public int numPartNo, delPartNo, deleteSource, explode;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string splitLayer;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string numPrefix;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string numSuffix;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string numFont;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string numLayer;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)] public string numPartSep;
        }

        /// <summary>0 = opened, 1 = already open; anything else failed.</summary>
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int ShowSplitObjectPanel(ref SplitObjIO io, string layerNamesTsv, string fontNamesTsv, string dataPath);
        /// <summary>0 = nothing pressed, 1 = action in <paramref name="action"/> (1 pick, 2 auto
        /// split, 3 apply), negative = the panel was closed.</summary>
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int SplitObjectPanelPoll(ref SplitObjIO io, ref int action);
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern void SplitObjectPanelStatus(string text, int isError);
        /// <summary>Returns the length the cut text needs; when that does not fit in cap the text
        /// is cut and the caller retries with a bigger buffer. Negative on failure.</summary>
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int SplitObjectPanelGetSplits(StringBuilder buf, int cap);
        /// <summary>1 = VIP enabled, 2 = expired, 0 = not enabled, other = no valid ticket.</summary>
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int AcuteAuthVipState();

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LoadLibraryW")]
        private static extern IntPtr LoadLibraryW(string lpFileName);

        /// <summary>
        /// Set after the first successful load. Later calls return true at once without searching
        /// again.
        /// </summary>
        private static bool _loaded;
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;
            // Folders are tried in order: the environment override first, then this assembly's
            // folder and its AcuteRH subfolder, then the fixed install folders. The first folder
            // holding a loadable engine wins.
            var dirs = new System.Collections.Generic.List<string>();
            var env = System.Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) dirs.Add(env);
            try {
                string here = System.IO.Path.GetDirectoryName(typeof(SplitObjNative).Assembly.Location);
                if (!string.IsNullOrEmpty(here)) { dirs.Add(here); dirs.Add(System.IO.Path.Combine(here, "AcuteRH")); }
            } catch { }
            dirs.Add(@"E:\AcuteRH\bin");
            dirs.Add(@"C:\Acute\Rhino\bin");
            dirs.Add(@"D:\AcuteRH\bin");
            dirs.Add(@"E:\Scripts\AcuteRH\bin");
            foreach (string d in dirs)
            {
                try
                {
                    string full = System.IO.Path.Combine(d, "AcuteRHEngine.dll");
                    if (System.IO.File.Exists(full) && LoadLibraryW(full) != IntPtr.Zero) { _loaded = true; return true; }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll，无法打开参数面板。";
            return false;
        }
    }
}
