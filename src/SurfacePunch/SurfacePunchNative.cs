/*
 * Declares the native engine's modeless punch/slot parameter panel and loads the engine DLL once
 * from a list of candidate directories. EnsureLoaded must succeed before either engine entry point
 * is called, because the imports name the DLL without a path and rely on LoadLibraryW having
 * already loaded it into the process. The same SurfacePunchIO block is passed by reference to both
 * the show call and the poll call, so the engine reads and writes one shared parameter set.
 */
using System;
using System.Runtime.InteropServices;

namespace Acute.Cmd.SurfacePunch
{
    // 锐角表面冲孔/开缝：无模态参数面板（引擎 AcuteRHEngine.dll 提供）。
    public static class SurfacePunchNative
    {
        /// <summary>
        /// Set only after a successful load; after a failure it stays false, so the next call
        /// repeats the whole directory search.
        /// </summary>
        static bool _loaded;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryW(string p);

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowSurfacePunchDialogModeless(ref SurfacePunchIO io);

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SurfacePunchDialogPoll(ref SurfacePunchIO io, ref int outcome);

        /// <summary>
        /// Sequential layout makes field order and field types the contract with the engine;
        /// reordering or retyping any field shifts every later offset the engine reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SurfacePunchIO
        {
            public double sizeW, sizeH, guideLen, holeDia, slotLen, holeAngle;
            public double pitchX, pitchY, margin, edgeOffset, endMargin, pitchL;
            public int shape;
            public int alongCurve;
            public int byCount;
            public int countX, countY, countL;
            public int stagger, flipSide, followCurve;
            public int cutSurface, keepCurves, deleteSource, createGroup, selectCreated;
        }

        // 幂等 LoadLibrary：只第一次真正加载。
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;
            // Candidate order decides which copy wins: the environment variable first, then the
            // assembly's folder and its subfolder, then the fixed directories. The first DLL that
            // exists and loads ends the search.
            var cands = new System.Collections.Generic.List<string>();
            string env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) cands.Add(env);
            try
            {
                // Any failure while getting the assembly's folder is swallowed, which only drops
                // these two candidates from the list.
                string asmDir = System.IO.Path.GetDirectoryName(typeof(SurfacePunchNative).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir)) { cands.Add(asmDir); cands.Add(System.IO.Path.Combine(asmDir, "AcuteRH")); }
            }
            catch { }
            cands.Add(@"E:\AcuteRH\bin");
            cands.Add(@"C:\Acute\Rhino\bin");
            cands.Add(@"D:\AcuteRH\bin");
            cands.Add(@"E:\Scripts\AcuteRH\bin");
            foreach (string dir in cands)
            {
                try
                {
                    string dll = System.IO.Path.Combine(dir, "AcuteRHEngine.dll");
                    if (!System.IO.File.Exists(dll)) continue;
                    // A directory whose DLL exists but fails to load is skipped, and the search
                    // moves on to the next candidate.
                    if (LoadLibraryW(dll) != IntPtr.Zero) { _loaded = true; return true; }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll，无法打开参数面板。";
            return false;
        }
    }
}
