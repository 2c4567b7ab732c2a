/*
 * Declares the entry points of the native panel library and the parameter block that the panel
 * fills in. EnsureLoaded must succeed before any of these entry points is called. It tries
 * candidate folders in a fixed order and loads the first copy of the DLL that exists. Once that
 * module is in the process, the DllImport declarations, which give only the file name, can bind to
 * it. DimManIO is passed by reference to the native poll call, so its layout has to match the
 * native structure field for field.
 */
using System;
using System.Runtime.InteropServices;

namespace Acute.Cmd.DimManager
{
    /// <summary>AcuteRHEngine.dll 的 P/Invoke 绑定 + 标注功能的参数结构。</summary>
    public static class DimManNative
    {
        /// <summary>
        /// Only success is cached here. After a failure, every later call searches all candidate
        /// folders again.
        /// </summary>
        static bool _loaded;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryW(string p);

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int ShowDimManagerPanel(string layersTsv, string stylesTsv);   // 顶层窗，不阻塞
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int DimManagerPanelPoll(ref DimManIO io, ref int action);      // 0 没按/1 按了/负数 关了
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern void DimManagerPanelStatus(string text, int isError);

        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;
            var cands = new System.Collections.Generic.List<string>();
            // The folder named by the environment variable is tried first, then this assembly's own
            // folder and its "AcuteRH" subfolder, then the fixed folders.
            string d = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(d)) cands.Add(d);
            try
            {
                string here = System.IO.Path.GetDirectoryName(typeof(DimManNative).Assembly.Location);
                if (!string.IsNullOrEmpty(here)) { cands.Add(here); cands.Add(System.IO.Path.Combine(here, "AcuteRH")); }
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
                    string path = System.IO.Path.Combine(dir, "AcuteRHEngine.dll");
                    if (!System.IO.File.Exists(path)) continue;
                    // A file that exists but fails to load is skipped, and the search moves on to
                    // the next folder instead of giving up.
                    if (LoadLibraryW(path) != IntPtr.Zero) { _loaded = true; return true; }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll，打不开面板。";
            return false;
        }

        // 标注管理参数包
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DimManIO
        {
            /// <summary>
            /// With sequential Unicode layout, the order and size of every field here fixes the
            /// byte offsets that the native side reads. Reordering, inserting or removing a field,
            /// including reserved and reserved2, shifts every field after it.
            /// </summary>
            public double scale, factor, textH;
            public int scope, tDim, tLeader, tText, tDot, syncStyle, decimals, reserved;
            /// <summary>
            /// For ByValTStr, SizeConst counts characters including the terminating null. The
            /// marshaler therefore truncates prefix and suffix to 31 characters, layer to 255 and
            /// style to 127.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string prefix;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string suffix;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string layer;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string style;
            public int tMark;
            public int reserved2;
        }
    }
}
