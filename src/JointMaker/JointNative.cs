/*
 * Declares the settings block and the two calls of a native dialog engine, and a loader that must
 * succeed before either call is made. The struct is passed by reference: the show call reads the
 * starting settings from it, and the poll call writes the dialog's current values back into the
 * same struct along with an outcome code. EnsureLoaded loads the engine by full path. The
 * DllImport declarations name only the file, so they bind to the copy that is already loaded.
 */
using System;
using System.Runtime.InteropServices;

namespace Acute.Cmd.JointMaker
{
    public static class JointNative
    {
        /// <summary>
        /// Sequential layout with Unicode strings makes the field order and the fixed string sizes
        /// the binary contract with the native engine. Reordering fields or changing a SizeConst
        /// changes the layout the engine reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct JointSplitIO
        {
            public double tabWidth, gapSize, spacing, moveDist;
            public double ampMin, ampMax, jitter;
            public double numSize;
            public double autoMaxLen, autoClear, autoMinLen;
            public int mode, shape, teeth, confirmDir;
            public int number, numStyle, numCurve, startNo;
            public int numAccum;
            public int numPartNo;
            public int autoDir, autoBy, autoCount, autoPad;
            /// <summary>
            /// ByValTStr embeds a fixed character buffer in the struct, so a longer managed string
            /// is cut to fit the buffer, including its terminating null.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string layerName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string numPrefix;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string numSuffix;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string numFont;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string numLayer;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)] public string numPartSep;
        }

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int ShowJointSplitDialogModeless(ref JointSplitIO io, string layerNamesTsv, string fontNamesTsv);
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int JointSplitDialogPoll(ref JointSplitIO io, ref int outcome);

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
                // Assembly.Location can be empty, so an empty result adds no folders, and any
                // exception here is ignored.
                string here = System.IO.Path.GetDirectoryName(typeof(JointNative).Assembly.Location);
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
                    // A folder whose file exists but fails to load is skipped, and the search
                    // moves on to the next folder.
                    if (System.IO.File.Exists(full) && LoadLibraryW(full) != IntPtr.Zero) { _loaded = true; return true; }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll，无法打开参数面板。";
            return false;
        }
    }
}
