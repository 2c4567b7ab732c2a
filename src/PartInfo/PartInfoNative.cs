/*
 * Loads the native engine library by full path from a list of candidate folders, then exposes two
 * panel functions from that library and the struct they share. The panel functions name the
 * library without a folder, so the Windows loader can bind them to the module that EnsureLoaded
 * already put in the process. EnsureLoaded should therefore succeed before either panel function
 * is called.
 */
using System;
using System.Runtime.InteropServices;

namespace Acute.Cmd.PartInfo
{
    /// <summary>构件信息参数面板的本机接口：先从候选目录手工加载 AcuteRHEngine.dll，再通过 DllImport 调用面板函数。</summary>
    public static class PartInfoNative
    {
        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string p);

        /// <summary>
        /// Candidates are tried in this order: the ACUTERH_DIR variable, a bin subfolder beside this
        /// assembly, this assembly's own folder, then the fixed install folder. The first file
        /// that exists and loads wins, and false is returned only when every candidate fails.
        /// </summary>
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            // After one success the search is skipped for good, because nothing resets the flag.
            if (_loaded)
                return true;
            var cands = new System.Collections.Generic.List<string>();
            var env = System.Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) cands.Add(env);
            try
            {
                // Any exception here is swallowed, so the search still goes on with the other
                // candidates.
                string self = System.IO.Path.GetDirectoryName(typeof(PartInfoNative).Assembly.Location);
                if (!string.IsNullOrEmpty(self))
                {
                    cands.Add(System.IO.Path.Combine(self, "bin"));
                    cands.Add(self);
                }
            }
            catch { }
            cands.Add(@"C:\Acute\Rhino\bin");
            foreach (var dir in cands)
            {
                try
                {
                    var full = System.IO.Path.Combine(dir, "AcuteRHEngine.dll");
                    if (!System.IO.File.Exists(full))
                        continue;
                    // A zero handle means this copy failed to load, so the loop moves on to the
                    // next folder.
                    if (LoadLibraryW(full) != IntPtr.Zero)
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

        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowPartInfoDialogModeless(ref PartInfoIO io, string layerNamesTsv, string fontNamesTsv);

        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int PartInfoDialogPoll(ref PartInfoIO io, ref int outcome);

        /// <summary>
        /// Sequential layout, so field order and types must match the native struct. The strings
        /// are fixed inline buffers of 128, 256 and 4096 characters, and longer text is cut to fit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PartInfoIO
        {
            public double textHeight;
            public double gap;
            public int place, align, order, step, replace, group;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string font;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string layer;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4096)]
            public string fields;
        }

        private static bool _loaded;
    }
}
