/*
 * Bridges a settings object and a native parameter dialog held in an unmanaged library.
 * FromSettings packs the settings into a flat struct, the dialog edits it by ref, and ToSettings
 * copies the values back with fallbacks for empty text. EnsureLoaded must succeed before any of
 * the imported functions is called, and it caches success for the process.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Acute.Cmd.FastGroupByXGap
{
    /// <summary>
    /// AcuteRHEngine.dll 里的分组+高度参数面板: 把 FastGroupByXGapSettings 转成 GroupHeightIO 传给原生窗口,
    /// 确定后再写回设置。
    /// </summary>
    public static class GroupHeightNative
    {
        // 模态参数面板
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowGroupHeightDialog(ref GroupHeightIO io);
        // 非模态参数面板
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowGroupHeightDialogModeless(ref GroupHeightIO io);
        // 查询非模态面板的状态
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int GroupHeightDialogPoll(ref GroupHeightIO io, ref int outcome);
        
        /// <summary>
        /// The field order and sizes must match the native side exactly, because the struct is
        /// passed by ref as raw memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct GroupHeightIO
        {
            public double gapMm;
            public double addHeight;
            public double textHeight;
            public double costPerMeter;
            /// <summary>
            /// Strings are inline fixed buffers of 64 or 32 characters including the terminator, so
            /// longer text is cut when marshalled.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string layerName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string totalPrefix;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string labelPrefix;
            /// <summary>
            /// Booleans cross as int, where 0 is false and anything else is true.
            /// </summary>
            public int copyDown;
            public double copyDist;
            public int sortOrder;
            public double arrangeGap; // 整理阵列间距(mm)
            public int exportTxt;     // 导出 txt
        }
        
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string path);
        
        /// <summary>
        /// Set once the library is loaded and never cleared, so later calls skip the search.
        /// </summary>
        private static bool _loaded;
        
        public static GroupHeightIO FromSettings(FastGroupByXGapSettings st)
        {
            // Null text fields get their defaults, because the fixed buffers need a string.
            return new GroupHeightIO
            {
                gapMm = st.GapMm,
                addHeight = st.AddHeight,
                textHeight = st.TextHeight,
                costPerMeter = st.CostPerMeter,
                layerName = st.LayerName ?? "高度文字",
                totalPrefix = st.TotalPrefix ?? "总数=",
                labelPrefix = st.LabelPrefix ?? "",
                copyDown = st.CopyDown ? 1 : 0,
                copyDist = st.CopyDist,
                sortOrder = st.SortOrder,
                arrangeGap = st.ArrangeGap,
                exportTxt = st.ExportTxt ? 1 : 0
            };
        }
        
        public static void ToSettings(GroupHeightIO io, FastGroupByXGapSettings st)
        {
            st.GapMm = io.gapMm;
            st.AddHeight = io.addHeight;
            // A zero or negative text height from the dialog keeps the previous value.
            st.TextHeight = io.textHeight > 0 ? io.textHeight : st.TextHeight;
            st.CostPerMeter = io.costPerMeter;
            // A blank layer name falls back to the same default used in FromSettings.
            st.LayerName = string.IsNullOrWhiteSpace(io.layerName) ? "高度文字" : io.layerName;
            st.TotalPrefix = io.totalPrefix ?? "";
            st.LabelPrefix = io.labelPrefix ?? "";
            st.CopyDown = io.copyDown != 0;
            st.CopyDist = io.copyDist;
            st.SortOrder = io.sortOrder;
            st.ArrangeGap = io.arrangeGap;
            st.ExportTxt = io.exportTxt != 0;
        }
        
        /// <summary>加载 AcuteRHEngine.dll, 找不到时 err 给出提示。</summary>
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;
            // 依次在环境变量目录、本程序集所在目录和几个固定目录里找 AcuteRHEngine.dll
            var candidates = new List<string>();
            string env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) candidates.Add(env);
            try
            {
                // Location can fail or be empty, and then the assembly's own folder is skipped.
                string self = System.IO.Path.GetDirectoryName(typeof(GroupHeightNative).Assembly.Location) ?? "";
                if (!string.IsNullOrEmpty(self))
                {
                    candidates.Add(self);
                    candidates.Add(System.IO.Path.Combine(self, "AcuteRH"));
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
                    string path = System.IO.Path.Combine(dir, "AcuteRHEngine.dll");
                    // Loading by full path here lets the imports above, which use only the file
                    // name, bind to this module.
                    if (System.IO.File.Exists(path) && LoadLibraryW(path) != IntPtr.Zero)
                    {
                        _loaded = true;
                        return true;
                    }
                }
                catch { }
            }
            // Reached only when every candidate failed, and err is then the message to show.
            err = "找不到 AcuteRHEngine.dll，无法打开参数面板。";
            return false;
        }
    }
}
