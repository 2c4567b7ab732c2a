/*
 * Wraps the native settings panel. EnsureLoaded must succeed before either exported call is made.
 * The panel is shown with ShowLinePunchDialogModeless, which exchanges the settings as a
 * LinePunchIO struct, and then polled with LinePunchDialogPoll until it reports that it has
 * closed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Acute.Cmd.LinePunch
{
    // 按线排孔的非模态参数面板：调 AcuteRHEngine.dll 导出的 ShowLinePunchDialogModeless / LinePunchDialogPoll。
    public static class LinePunchNative
    {
        /// <summary>
        /// Passed by reference to native code, so the field order and types (six doubles, then ten
        /// ints) must stay as they are.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LinePunchIO
        {
            public double guideLen;
            public double holeDia;
            public double slotLen;
            public double holeAngle;
            public double pitch;
            public double endMargin;
            public int curveCount;
            public int closed;
            public int shape;
            public int byCount;
            public int count;
            public int endFit;
            public int followCurve;
            public int deleteSource;
            public int createGroup;
            public int selectCreated;
        }

        /// <summary>
        /// As used by Run, 0 means opened, 1 means already open, and anything else means failure.
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowLinePunchDialogModeless(ref LinePunchIO io);

        // 返回 0 = 还在弹着；1 = 已关闭且 io 是结果；其他 = 已取消
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int LinePunchDialogPoll(ref LinePunchIO io, ref int outcome);

        /// <summary>
        /// Set after the first successful load, so later calls skip the search.
        /// </summary>
        private static bool _loaded;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string p);

        /// <summary>
        /// Loads the engine DLL by full path, so later DllImport calls that use the bare file name
        /// find the module already in the process. The environment-variable folder is tried first,
        /// then this assembly's folder and its AcuteRH subfolder, then fixed folders. The first
        /// file that loads wins, and errors on any candidate are ignored.
        /// </summary>
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;
            var cands = new List<string>();
            string env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) cands.Add(env);
            try
            {
                string asmDir = System.IO.Path.GetDirectoryName(typeof(LinePunchNative).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir))
                {
                    cands.Add(asmDir);
                    cands.Add(System.IO.Path.Combine(asmDir, "AcuteRH"));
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
                    string f = System.IO.Path.Combine(d, "AcuteRHEngine.dll");
                    if (System.IO.File.Exists(f) && LoadLibraryW(f) != IntPtr.Zero)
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
