/*
 * Declares what the host needs to drive the native engine's sheet-metal panels: action codes, two
 * sequential-layout IO structs and the engine's exported functions. EnsureLoaded must succeed
 * before any DllImport method runs, because those resolve the DLL by bare name. The host opens a
 * panel with a Show call and its starting IO, then calls the matching Poll function again and
 * again to get the edited IO and an action code. It pushes changes back through the Set functions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Acute.Cmd.SheetMetalUnfold
{
    /// <summary>
    /// AcuteRHEngine.dll 里的钣金面板。窗口和按钮都在引擎那边，交互靠主线程轮询。
    /// </summary>
    public static class SheetNative
    {
        /// <summary>
        /// Caches success for the life of the process. A failed search leaves it false, so the next
        /// call searches again.
        /// </summary>
        static bool _loaded;

        // 动作码，必须和引擎侧对上。
        public const int ActUnfold = 1;       // 展UV：正式出图
        public const int ActManualMark = 2;   // 单点打标：手动放牌子
        public const int ActBatchMark = 3;    // 单点打标：确定
        public const int ActConvert = 4;      // 批量转圆直角
        public const int ActUnfoldSpread = 5; // 展UV：多勾选零件各出一张、横向摆开
        public const int ActPresetSave = 6;   // 展UV：保存命名方案（IO 带方案名）
        public const int ActPresetDelete = 7; // 展UV：删除命名方案
        public const int ActPresetLoad = 8;   // 展UV：载入命名方案

        // 和引擎侧单点打标的动作码对上。
        public const int MarkSelect = 1;
        /// <summary>
        /// Mark codes are numbered apart from the Act codes and the values overlap; MarkSelect and
        /// ActUnfold are both 1. What an action means depends on which panel's poll returned it.
        /// </summary>
        public const int MarkMoveAll = 2;
        public const int MarkMoveOne = 3;
        public const int MarkConfirm = 5;
        public const int MarkChanged = 6;
        public const int MarkRotateOne = 4;


        // 候选目录里有就用 LoadLibrary 按完整路径加载，之后按名字的 DllImport 就能找到它。
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryW(string p);

        /// <summary>
        /// Searches folders in order: the ACUTERH_DIR environment variable if set, the assembly's
        /// own folder and a subfolder beside it, then several fixed install folders. The first
        /// folder whose file exists and loads wins.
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
                // Assembly.Location can be empty, for example for an assembly loaded from bytes.
                // The guard and the catch let the search go on with the other folders.
                string asmDir = Path.GetDirectoryName(typeof(SheetNative).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir))
                {
                    dirs.Add(asmDir);
                    dirs.Add(Path.Combine(asmDir, "AcuteRH"));
                }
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
                    string full = Path.Combine(d, "AcuteRHEngine.dll");
                    // LoadLibraryW returns zero when the file exists but won't load, for instance
                    // a build for the wrong bitness, and the loop then tries the next folder.
                    if (File.Exists(full) && LoadLibraryW(full) != IntPtr.Zero) { _loaded = true; return true; }
                }
                catch { }
            }
            // err is set only on failure and stays null on success.
            err = "找不到 AcuteRHEngine.dll，无法打开面板。";
            return false;
        }

        /// <summary>
        /// 展UV 面板的选项。io 进出都靠它（C# 把现在的选项填进去，引擎把面板调过的值填回来）。
        /// 布局必须和引擎里的结构完全一致，字段顺序动一下都会错位。
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SheetUnfoldIO
        {
            public int autoMark, singleLine, startNo, material, deductOn, grooveOn, grooveSide, bendSketch, infoText, outputFrame;
            public int mergeSame, bendAngleOut, dimOuter, sortFiles, sortSplitBend;
            public int bendLineToMark;   // 已并入"折线单位换行"，C# 不再读/写，保留占位不动布局
            public int autoCorner, textToCurves, sketchType;
            public int checkOverWidth;
            public int sharedFrame;
            public int sectionSolve;
            public int maxCols;
            /// <summary>
            /// The 24 ints before textHeight, counting this one, take 96 bytes, a multiple of 8, so
            /// the double block starts 8-byte aligned.
            /// </summary>
            public int reserved;   // 保留占位只为布局对齐
            public double textHeight, thickness, deductVal, grooveDepth, markLineLen, sheetW, sheetH;
            /// <summary>
            /// ByValTStr embeds a fixed buffer of UTF-16 chars inside the struct and ends it with a
            /// terminator. A longer prefix is cut to 31 characters on the way to the engine.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string prefix;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string materialCustom;
            public int markColor;    // 已废：读入时固定为 -1
            public int infoColor;    // 已废
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string layerCut, layerInner, layerBendDown, layerBendUp, layerMark, layerDot;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string layerInfo;
            public double spacing;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string presetName; // 展UV 命名方案：存方案文件时写进去，载入方案时带回
            /// <summary>
            /// FromDict gives older files this value 3 when their bendLineToMark switch was on.
            /// </summary>
            public int bendLineType; // 折线单位换行（取代旧 bendLineToMark 开关，旧开关开着对应 3）
            /// <summary>
            /// bendLineType and reserved2 together fill 8 bytes, so dashLen and dashGap keep the
            /// 8-byte alignment that spacing has.
            /// </summary>
            public int reserved2;    // 布局占位
            public double dashLen;
            public double dashGap;
        }

        /// <summary>
        /// Opens the unfold panel with io as its starting values. The int result is the engine's
        /// status code.
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowSheetUnfoldPanel(ref SheetUnfoldIO io);

        /// <summary>
        /// 轮询面板，action 见 Act*。
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int SheetUnfoldPanelPoll(ref SheetUnfoldIO io, ref int action);

        /// <summary>
        /// Changes only the panel's starting serial number, without sending the whole IO again.
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void SheetUnfoldPanelSetStart(int startNo);

        /// <summary>
        /// Names are joined with tabs into one string, so a name that contains a tab would show up
        /// as two entries.
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void SheetUnfoldPanelSetLayers(string layerNamesTsv);   // 当前文档图层名（\t 分隔）

        /// <summary>方案下拉选项（\t 分隔）+ 当前选中的。</summary>
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void SheetUnfoldPanelSetPresets(string presetNamesTsv, string current);

        /// <summary>把 io 整体回灌面板。</summary>
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void SheetUnfoldPanelSetValues(ref SheetUnfoldIO io);

        /// <summary>
        /// 打开单点打标面板。
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowSheetMarkPanel(ref SheetMarkIO io, IntPtr ownerHwnd);

        /// <summary>
        /// 轮询单点打标面板，action 见 Mark*。
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int SheetMarkPanelPoll(ref SheetMarkIO io, ref int action);

        /// <summary>把已选数量回灌面板。</summary>
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void SheetMarkPanelSetCount(int selectedCount);

        /// <summary>
        /// Closes the marking panel from the host side.
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void SheetMarkPanelClose();

        /// <summary>
        /// 单点打标面板的选项。io 进出都靠它（C# 把现在的选项填进去，引擎把面板调过的值填回来）。
        /// 布局必须和引擎里的结构完全一致，字段顺序动一下都会错位。
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SheetMarkIO
        {
            /// <summary>
            /// Eight ints take 32 bytes, so size starts 8-byte aligned without a pad field. prefix
            /// and suffix each keep at most 31 characters.
            /// </summary>
            public int singleLine;
            public int mergeSame, colorSame, startNo, showQty, noSerial, sortMode, alignMode;
            public double size, rotation;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string prefix;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string suffix;
        }
    }
}
