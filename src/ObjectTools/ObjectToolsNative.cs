/*
 * Loads the native panel library once from a list of candidate folders and declares the struct and
 * entry points that the object-tools panel is driven through. EnsureLoaded has to succeed before
 * any imported panel function is called, because those imports name the library by bare file name
 * and depend on the module already being in the process.
 */
using System;
using System.Runtime.InteropServices;

namespace Acute.Cmd.ObjectTools
{
    public static class ObjectToolsNative
    {
        /// <summary>
        /// Action numbers 1 to 11, for comparing with the action value that is exchanged by
        /// reference through the poll call.
        /// </summary>
        public const int ActionAddBox = 1;
        public const int ActionDelBox = 2;
        public const int ActionPick = 3;
        public const int ActionAdd = 4;
        public const int ActionSelect = 5;
        public const int ActionDelete = 6;
        public const int ActionWeld = 7;
        public const int ActionLeft = 8;
        public const int ActionUp = 9;
        public const int ActionDown = 10;
        public const int ActionRight = 11;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryW(string p);
        /// <summary>
        /// Set only after a successful load, so later calls return at once, while a failed search
        /// leaves it false and the next call searches again.
        /// </summary>
        static bool _loaded = false;

        public static bool EnsureLoaded(out string err) {
            err = null;
            if (_loaded) return true;
            // The search goes in this order: the folder from the environment variable when it is
            // set, then the assembly's own folder and its AcuteRH subfolder, then the fixed
            // folders, and the first folder that loads wins.
            var cands = new System.Collections.Generic.List<string>();
            string en = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(en)) cands.Add(en);
            try {
                // This is guarded, so a missing assembly location only drops the two
                // assembly-relative candidates and does not stop the search.
                string ad = System.IO.Path.GetDirectoryName(typeof(ObjectToolsNative).Assembly.Location);
                if (!string.IsNullOrEmpty(ad)) { cands.Add(ad); cands.Add(System.IO.Path.Combine(ad, "AcuteRH")); }
            } catch {}
            cands.Add(@"E:\AcuteRH\bin");
            cands.Add(@"C:\Acute\Rhino\bin");
            cands.Add(@"D:\AcuteRH\bin");
            cands.Add(@"E:\Scripts\AcuteRH\bin");
            foreach (var d in cands) {
                try {
                    string p = System.IO.Path.Combine(d, "AcuteRHEngine.dll");
                    // Checking that the file exists first avoids a load attempt on an absent path,
                    // and a non-zero handle means the module is now loaded.
                    if (System.IO.File.Exists(p) && LoadLibraryW(p) != IntPtr.Zero) { _loaded = true; return true; }
                } catch {}
            }
            err = "找不到 AcuteRHEngine.dll，无法打开面板。";
            return false;
        }

        /// <summary>
        /// This is passed by reference to the native calls, so its field order and types form the
        /// layout both sides share, and reordering or retyping a field changes what the native side
        /// reads.
        /// </summary>
        public struct ObjectToolsIO {
            public double expand; public int boxGroup; public int pos; public double margin;
            public double dx; public double dy; public int sizeMode; public double sizeVal;
            public int grouped; public double step; public int onlySel; public int anyObj;
        }
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowObjectToolsPanel(ref ObjectToolsIO io);
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ObjectToolsPanelPoll(ref ObjectToolsIO io, ref int action);
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ObjectToolsPanelSetInfo(string text);
    }
}
