/*
 * Declares the interop layout for the native mark-settings dialog and finds the native engine
 * library. EnsureLoaded must succeed before ShowSmartMarkDialog is called. It loads the library
 * into the process from the first candidate folder that has it, so the later P/Invoke can bind to
 * it by file name. The dialog receives the struct by reference and reads and writes its values in
 * place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Acute.Cmd.SmartMark
{
    /// <summary>
    /// 智能标注参数面板的 C# 接口
    /// </summary>
    public static class SmartMarkNative
    {
        /// <summary>
        /// Sequential layout with Unicode strings, so the field order and types must match the
        /// native struct exactly: doubles first, then ints, then an inline character buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SmartMarkIO
        {
            public double textHeight;
            public double autoScaleRatio;
            public double adaptiveRatio;   // 只读
            public double minTextHeight;   // 只读

            // 细节尺寸属性
            public double tickLength;      // 45度斜短线长度
            public double arrowLength;     // 箭头长度
            public double arrowWidth;      // 箭头宽度
            public double textGap;         // 文字与引线间距
            public double extensionLength; // 极值延伸引出长度

            public int ortho;
            public int autoScale;
            public int showUnit;

            // 小数点位数
            public int decimalPlaces;

            /// <summary>
            /// ByValTStr embeds a fixed 128-character buffer in the struct, and the marshaller
            /// truncates longer names to fit, terminator included.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string fontName;
        }

        /// <summary>
        /// Set after the first successful load, so later calls return true at once without
        /// searching again.
        /// </summary>
        static bool _loaded = false;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryW(string p);

        // ⚠️ ABI 锁死：static int __stdcall ShowSmartMarkDialog(SmartMarkIO* io)
        // __stdcall = 被调用方清栈。绝不能用 Cdecl（调用方清栈）
        //             否则调用方会再清一次栈，把外层的栈指针多弹 8 字节 →
        //             retn 之后 ESP 悬空 → CLR wrapper 的 SEH 匹配读坏内存。
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall,
                   CharSet = CharSet.Unicode)]
        public static extern int ShowSmartMarkDialog(ref SmartMarkIO io);

        /// <summary>
        /// Tries the ACUTERH_DIR environment folder first, then the assembly's own folder and its
        /// AcuteRH subfolder, then fixed install folders. The first folder where the file exists
        /// and LoadLibraryW returns a handle wins. On failure err holds a user-facing message and
        /// false is returned.
        /// </summary>
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;

            var cands = new List<string>();
            string env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) cands.Add(env);
            try
            {
                // Assembly.Location can be empty for an assembly loaded from memory, hence the
                // empty check and the catch.
                string me = Path.GetDirectoryName(typeof(SmartMarkNative).Assembly.Location);
                if (!string.IsNullOrEmpty(me))
                {
                    cands.Add(me);
                    cands.Add(Path.Combine(me, "AcuteRH"));
                }
            }
            catch { }
            cands.Add(@"E:\AcuteRH\bin");
            cands.Add(@"C:\Acute\Rhino\bin");
            cands.Add(@"D:\AcuteRH\bin");
            cands.Add(@"E:\Scripts\AcuteRH\bin");

            foreach (var d in cands)
            {
                try
                {
                    string full = Path.Combine(d, "AcuteRHEngine.dll");
                    // File.Exists skips folders without the file before any load attempt; a loaded
                    // handle is kept for the life of the process.
                    if (File.Exists(full) && LoadLibraryW(full) != IntPtr.Zero) { _loaded = true; return true; }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll，无法打开参数面板。";
            return false;
        }
    }
}
