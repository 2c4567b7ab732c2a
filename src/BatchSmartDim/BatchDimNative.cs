/*
 * Declares the native batch-dimension panel's entry points and the struct they share, plus a
 * loader that probes the same directory list as the flange loader and loads the engine DLL by full
 * path. Opening the panel, polling it and setting its layer all rely on EnsureLoaded having
 * succeeded first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Acute.Cmd.BatchSmartDim
{
    /// <summary>几何引擎（AcuteRHEngine.dll）里「批量智能标注」面板的原生接口。</summary>
    public static class BatchDimNative
    {
        /// <summary>
        /// Action codes that BatchDimPanelPoll writes into its action argument; Entry dispatches on
        /// these values.
        /// </summary>
        public const int ActionMeasure   = 1;
        public const int ActionDelete    = 2;
        public const int ActionPickLayer = 3;

        /// <summary>
        /// With CharSet.Unicode the layer name is an inline buffer of 256 UTF-16 characters, so the
        /// marshaller truncates longer names. The three ints come first, in this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BatchDimIO
        {
            public int markX;   // 0 / 1
            public int markY;
            public int markZ;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string layerName;
        }

        /// <summary>
        /// Each class has its own flag, so this loader and the flange loader each probe once even
        /// though they load the same DLL name.
        /// </summary>
        private static bool _loaded;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string p);

        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowBatchDimPanel(ref BatchDimIO io, string layerNamesTsv);

        /// <summary>
        /// Both arguments are ref, so one call returns the panel's current values and the requested
        /// action.
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int BatchDimPanelPoll(ref BatchDimIO io, ref int action);

        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void BatchDimPanelSetLayer(string layerName);

        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;

            var tries = new List<string>();
            string env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) tries.Add(env);
            try
            {
                string asmDir = Path.GetDirectoryName(typeof(BatchDimNative).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir))
                {
                    tries.Add(asmDir);
                    tries.Add(Path.Combine(asmDir, "AcuteRH"));
                }
            }
            catch { }
            tries.Add(@"E:\AcuteRH\bin");
            tries.Add(@"C:\Acute\Rhino\bin");
            tries.Add(@"D:\AcuteRH\bin");
            tries.Add(@"E:\Scripts\AcuteRH\bin");

            foreach (string d in tries)
            {
                try
                {
                    string dll = Path.Combine(d, "AcuteRHEngine.dll");
                    if (File.Exists(dll))
                    {
                        if (LoadLibraryW(dll) != IntPtr.Zero) { _loaded = true; return true; }
                    }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll，无法打开面板。";
            return false;
        }
    }
}
