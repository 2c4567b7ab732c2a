/*
 * Shows the native parameter dialog for the dual-section unfold and exchanges parameters with it
 * through a fixed-layout struct passed by reference. EnsureLoaded must locate and load the engine
 * DLL before the dialog entry point is called. Load failures and exceptions are reported in a
 * message box and treated like a cancel.
 */
using System;
using System.Runtime.InteropServices;
using Rhino.UI;

namespace Acute.Cmd.DualSectionUnfold
{
    /// <summary>双截面展开参数对话框：由 <c>AcuteRHEngine.ShowDualSectionDialog</c> 原生浮窗提供。</summary>
    public static class DsUi
    {
        public static bool ShowDialog(ref DualSectionNative.DualSectionIO io)
        {
            string err;
            if (!DualSectionNative.EnsureLoaded(out err))
            {
                Dialogs.ShowMessage(err, "双截面展开");
                return false;
            }
            int r;
            try { r = DualSectionNative.ShowDualSectionDialog(ref io); }
            catch (Exception ex) { Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "双截面展开"); return false; }
            // 0=确认 1=取消；两者都把当时的 io 存一份（取消也存，下次重开沿用填过的值）
            if (r == 0 || r == 1) DsSettings.Save(io);
            // Only 0 counts as accepted; any other return code is neither saved nor accepted.
            return r == 0;
        }
    }

    // ============ 原生参数结构与入口 ============
    public static class DualSectionNative
    {
        /// <summary>
        /// Cached once loading succeeds, so later calls skip the search; a failed search is not
        /// cached and runs again on the next call.
        /// </summary>
        static bool _loaded;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryW(string p);
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowDualSectionDialog(ref DualSectionIO io);

        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;
            // Searched in order: the ACUTERH_DIR variable, this assembly's folder and its AcuteRH
            // subfolder, then fixed install folders. The first folder whose DLL exists and
            // loads wins. Loading it by full path lets the DllImport, which names only the file,
            // bind to that module.
            var cands = new System.Collections.Generic.List<string>();
            string d = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(d)) cands.Add(d);
            try { string p = System.IO.Path.GetDirectoryName(typeof(DualSectionNative).Assembly.Location); if (!string.IsNullOrEmpty(p)) { cands.Add(p); cands.Add(System.IO.Path.Combine(p, "AcuteRH")); } } catch { }
            cands.Add(@"E:\AcuteRH\bin"); cands.Add(@"C:\Acute\Rhino\bin"); cands.Add(@"D:\AcuteRH\bin");
            cands.Add(@"E:\Scripts\AcuteRH\bin");
            foreach (var c in cands)
            {
                try { string q = System.IO.Path.Combine(c, "AcuteRHEngine.dll"); if (System.IO.File.Exists(q) && LoadLibraryW(q) != IntPtr.Zero) { _loaded = true; return true; } } catch { }
            }
            err = "找不到 AcuteRHEngine.dll，无法打开参数面板。";
            return false;
        }

        /// <summary>
        /// The sequential Unicode layout must match the native struct field for field; the reserved
        /// int is part of that layout. Each string is held inline as 64 UTF-16 characters, so at
        /// most 63 characters plus the terminator get through.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DualSectionIO
        {
            // 数值段：double 在前、int 在后
            public double thickness, deductVal, grooveDepth, cornerGap, textHeight;
            public int material, deductOn, grooveOn, grooveSide, bendLineType, dimOn, infoText, reserved;
            // 字符串段
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string materialCustom;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string presetName;
        }
    }
}
