/*
 * Defines the endpoint and candidate-pair records used by the connect command, plus the native
 * bridge to its settings panel. EnsureLoaded must succeed before any imported panel function is
 * called. ConnectIO carries the settings both ways: in when the panel is shown, and out when it is
 * polled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Acute.Cmd._AcuteIni;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.ConnectClosest
{
    /// <summary>开口曲线的一个端点。</summary>
    public class EndPt
    {
        public Point3d Pt;
        public int CurveIdx;   // 所属曲线在选择里的索引
        public Guid Id;
    }

    /// <summary>一对候选端点(端点表里的索引)及其距离。</summary>
    public class Pair
    {
        public int A, B;
        public double D;   // 距离
    }

    /// <summary>P/Invoke → AcuteRHEngine.dll 的参数面板。</summary>
    public static class ConnectNative
    {
        /// <summary>
        /// Loading the library by full path here lets the imports below, which name it without a
        /// path, bind to the module already in memory.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryW(string p);

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int ShowConnectDialog(ref ConnectIO io, string layerNamesTsv);
        // 非模态分支：开好面板返 0，面板已开着返 1，其它为失败
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int ShowConnectDialogModeless(ref ConnectIO io, string layerNamesTsv);
        // 非模态分支：Idle 每轮问。0=面板还开着；1=面板已关(结果码在 outcome，0=执行)
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int ConnectDialogPoll(ref ConnectIO io, ref int outcome);
        static bool _loaded;
        /// <summary>
        /// Searches a directory from an environment variable first, then this assembly's folder and
        /// a subfolder of it, then fixed install folders. It stops at the first file that
        /// exists and loads. A success is cached, so later calls return at once.
        /// </summary>
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;
            var dirs = new List<string>();
            string env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) dirs.Add(env);
            try
            {
                string a = System.IO.Path.GetDirectoryName(typeof(ConnectNative).Assembly.Location);
                if (!string.IsNullOrEmpty(a)) { dirs.Add(a); dirs.Add(System.IO.Path.Combine(a, "AcuteRH")); }
            }
            catch { }
            dirs.Add(@"E:\AcuteRH\bin");
            dirs.Add(@"C:\Acute\Rhino\bin");
            dirs.Add(@"D:\AcuteRH\bin");
            dirs.Add(@"E:\Scripts\AcuteRH\bin");
            foreach (var d in dirs)
            {
                try
                {
                    string dll = System.IO.Path.Combine(d, "AcuteRHEngine.dll");
                    if (!File.Exists(dll)) continue;
                    if (LoadLibraryW(dll) != IntPtr.Zero) { _loaded = true; return true; }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll，无法打开参数面板。";
            return false;
        }

        /// <summary>
        /// A sequential layout with a fixed inline buffer of 256 UTF-16 characters. The field order
        /// and sizes must match the native side, and the three flags use 0 and 1 rather than bool.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ConnectIO
        {
            public double maxDist;
            public double weldTol;
            public int allowSelf, joinAfter, selectNew;   // 0/1
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string layerName;   // 新曲线的图层，空串=当前图层
        }
    }
}
