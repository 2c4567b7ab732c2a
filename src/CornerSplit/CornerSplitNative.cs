/*
 * Loads the native engine library from a list of candidate folders and declares two entry points
 * that show a modeless settings panel and poll it, both exchanging one sequential struct with the
 * native side. EnsureLoaded must succeed before either import is called. The imports name the
 * library without a folder, so they resolve to the module it already loaded, and the success is
 * cached for the process.
 */
using System;
using System.Runtime.InteropServices;

namespace Acute.Cmd.CornerSplit
{
    public static class CornerSplitNative
    {
        /// <summary>
        /// The settings struct goes by reference so the native side can read and fill it; both
        /// strings are marshalled as Unicode.
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowCornerSplitDialogModeless(
            ref CornerSplitIO io,
            string layerNamesTsv,
            string fontNamesTsv);

        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int CornerSplitDialogPoll(ref CornerSplitIO io, ref int outcome);

        /// <summary>
        /// Set once a load succeeds and never reset, so later calls return at once.
        /// </summary>
        private static bool _loaded;

        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;

            // Candidates are the folder named by the ACUTERH_DIR variable if set, then this
            // assembly's folder and its AcuteRH subfolder, then a fixed list of install folders;
            // the first one holding a loadable copy wins.
            var roots = new System.Collections.Generic.List<string>();
            var env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) roots.Add(env);
            try
            {
                var self = typeof(CornerSplitNative).Assembly.Location;
                var self_dir = System.IO.Path.GetDirectoryName(self);
                if (!string.IsNullOrEmpty(self_dir))
                {
                    roots.Add(self_dir);
                    roots.Add(System.IO.Path.Combine(self_dir, "AcuteRH"));
                }
            }
            catch { }
            roots.Add(@"E:\AcuteRH\bin");
            roots.Add(@"C:\Acute\Rhino\bin");
            roots.Add(@"D:\AcuteRH\bin");
            roots.Add(@"E:\Scripts\AcuteRH\bin");

            foreach (var root in roots)
            {
                try
                {
                    var p = System.IO.Path.Combine(root, "AcuteRHEngine.dll");
                    if (System.IO.File.Exists(p) && LoadLibraryW(p) != IntPtr.Zero)
                    {
                        _loaded = true;
                        return true;
                    }
                }
                catch { }
            }

            // Reached only when no candidate held a loadable copy; the caller shows this text.
            err = "找不到 AcuteRHEngine.dll，无法打开参数面板。";
            return false;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string p);

        /// <summary>
        /// Field order, types and the 128- and 256-character inline string buffers must match the
        /// native struct; longer font or layer names are cut to fit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CornerSplitIO
        {
            public double spreadDist;
            public int spread;
            public int numberMode;
            public int label;
            public int labelStyle;
            public int toCurves;
            public double maxHeight;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string font;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string layer;
        }
    }
}
