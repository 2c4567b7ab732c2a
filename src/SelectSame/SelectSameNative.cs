/*
 * Declares the entry points of the native select-same panel and the option block it fills in.
 * EnsureLoaded must succeed first: it loads AcuteRHEngine.dll from the first candidate folder that
 * holds it, so the DllImports, which give only the file name, bind to that module. SelectSameIO is
 * passed by reference to the native calls, so its field order and types are the layout both sides
 * share. The c* flags are 0 or 1 and follow the criteria order of SsEngine.Names, then the two
 * shape and size modifiers.
 */
using System;
using System.Runtime.InteropServices;

namespace Acute.Cmd.SelectSame
{
    public static class SelectSameNative
    {
        /// <summary>
        /// Only success is cached, so after a failure the next call searches the folders again.
        /// </summary>
        static bool _loaded;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryW(string p);

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int ShowSelectSamePanel(ref SelectSameIO io);                 // 顶层窗，不阻塞：0 打开 / 1 本来就开着
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int SelectSamePanelPoll(ref SelectSameIO io, ref int action); // 0 没按 / 1 按了 / 负数 关了

        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;
            // The folder named by the environment variable first, then this assembly's folder and
            // its "AcuteRH" subfolder, then the fixed folders.
            var cands = new System.Collections.Generic.List<string>();
            string d = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(d)) cands.Add(d);
            try
            {
                string here = System.IO.Path.GetDirectoryName(typeof(SelectSameNative).Assembly.Location);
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
                    if (System.IO.File.Exists(path) && LoadLibraryW(path) != IntPtr.Zero) { _loaded = true; return true; }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll，打不开面板。";
            return false;
        }

        // 选相同参数包
        [StructLayout(LayoutKind.Sequential)]
        public struct SelectSameIO
        {
            /// <summary>公差；tolPercent 非 0 时是样本大小的百分数，否则是长度(mm)。</summary>
            public double tol;
            /// <summary>范围：0 全部 / 1 屏幕上可见的 / 2 只在已选物件里筛。</summary>
            public int scope;
            public int tolPercent;
            /// <summary>分组：一组物件当一个整体比较。</summary>
            public int groupAsOne;
            /// <summary>追加：样本另点，命中加到当前选择上。</summary>
            public int append;
            public int cShape, cSize, cLength, cArea, cRadius, cClosed, cLayer, cColor, cLinetype, cType, cName, cText, cTextHeight, cFont, cBlock;
            /// <summary>形状：镜像的也算。</summary>
            public int cMirror;
            /// <summary>外形大小：不分方向(长宽对调也算)。</summary>
            public int cSizeAnyDir;
        }
    }
}
