/*
 * Carries the saved resize settings to and from a native parameter panel. EnsureLoaded must find
 * and load the engine DLL before any imported call. FromSettings packs the settings into the
 * interop struct that is passed by reference to the dialog, poll and nudge functions, and
 * ToSettings copies the edited struct back. Booleans travel as 0/1 ints and the anchor name as an
 * index; an out-of-range mode becomes 0 and an unknown anchor becomes Center.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Acute.Cmd.BatchSetXYZ
{
    /// <summary>
    /// 批量缩放三维 Win32 面板封装(AcuteRHEngine.dll)。
    /// </summary>
    public static class ResizeXyzNative
    {
        /// <summary>
        /// Sequential layout keeps the fields in declaration order, so this order and these field
        /// types form the contract with the native side and must not be rearranged.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ResizeXyzIO
        {
            public int useX;
            public int useY;
            public int useZ;
            public double x;
            public double y;
            public double z;
            public int mode;
            public int uniform;    // 等比
            public int anchor;     // 0=Min 1=Center 2=Max 基准
            public double step;
        }

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowResizeXyzDialog(ref ResizeXyzIO io);

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowResizeXyzDialogModeless(ref ResizeXyzIO io);

        /// <summary>
        /// 轮询面板状态；outcome 输出按钮。
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ResizeXyzDialogPoll(ref ResizeXyzIO io, ref int outcome);

        /// <summary>
        /// 取走轴向面板单轴键；axis 输出所按的轴。
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ResizeXyzDialogTakeNudge(ref ResizeXyzIO io, ref int axis);

        /// <summary>
        /// The string switch is case-sensitive: only exact "Min" and "Max" map to 0 and 2, and
        /// anything else, including null or "min", becomes 1.
        /// </summary>
        private static int AnchorToIndex(string mode)
        {
            switch (mode)
            {
                case "Min":
                    return 0;
                case "Max":
                    return 2;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// An index outside 0–2 reads back as Center, so only the three known names survive a round
        /// trip unchanged.
        /// </summary>
        private static string IndexToAnchor(int idx)
        {
            switch (idx)
            {
                case 0:
                    return "Min";
                case 2:
                    return "Max";
                default:
                    return "Center";
            }
        }

        /// <summary>
        /// A saved mode other than 1, such as 2 or -1, is sent as 0.
        /// </summary>
        public static ResizeXyzIO FromSettings(BatchResizeXyzSettings st)
        {
            return new ResizeXyzIO
            {
                useX = st.UseX ? 1 : 0,
                useY = st.UseY ? 1 : 0,
                useZ = st.UseZ ? 1 : 0,
                x = st.X,
                y = st.Y,
                z = st.Z,
                mode = st.Mode == 1 ? 1 : 0,
                uniform = st.Uniform ? 1 : 0,
                anchor = AnchorToIndex(st.AnchorMode),
                step = st.Step
            };
        }

        public static void ToSettings(ResizeXyzIO io, BatchResizeXyzSettings st)
        {
            st.UseX = io.useX != 0;
            st.UseY = io.useY != 0;
            st.UseZ = io.useZ != 0;
            st.X = io.x;
            st.Y = io.y;
            st.Z = io.z;
            st.Mode = io.mode == 1 ? 1 : 0;
            st.Uniform = io.uniform != 0;
            st.AnchorMode = IndexToAnchor(io.anchor);
            st.Step = io.step;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string p);

        /// <summary>
        /// Set once a load succeeds and never cleared, so every later call returns true at once
        /// without searching again.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// 确保 AcuteRHEngine.dll 已加载：依次尝试环境变量 ACUTERH_DIR、插件同目录及其 AcuteRH 子目录、约定目录。
        /// </summary>
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;
            var cands = new List<string>();
            // Folders are tried in list order: the environment variable first, then the plug-in
            // assembly's own folder and its AcuteRH subfolder, then the fixed install folders.
            // The first folder whose DLL LoadLibraryW accepts wins.
            string env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) cands.Add(env);
            try
            {
                // Assembly.Location can be empty for assemblies not loaded from a file, hence the
                // emptiness check before the folder is used.
                string self = System.IO.Path.GetDirectoryName(typeof(ResizeXyzNative).Assembly.Location);
                if (!string.IsNullOrEmpty(self))
                {
                    cands.Add(self);
                    cands.Add(System.IO.Path.Combine(self, "AcuteRH"));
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
                    string p = System.IO.Path.Combine(d, "AcuteRHEngine.dll");
                    // Loading by full path places the module in the process, so the DllImport
                    // declarations above, which name the DLL without a folder, bind to that loaded
                    // copy.
                    if (System.IO.File.Exists(p) && LoadLibraryW(p) != IntPtr.Zero)
                    {
                        _loaded = true;
                        return true;
                    }
                }
                catch { }
            }
            // Reached only when every candidate is missing or fails to load; on success err stays
            // null.
            err = "找不到 AcuteRHEngine.dll，无法打开参数面板。";
            return false;
        }
    }
}
