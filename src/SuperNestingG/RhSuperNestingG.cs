/*
 * Drives the native side of nesting: it loads the engine DLL, shows the part review page through
 * one of two engine entry points, and runs a separate nesting panel process over a request/result
 * file pair. EnsureLoaded records EnginePath and BinDir, and FindNestUi searches BinDir first.
 * ShowReview uses the structure-based entry only after ReviewV2Ready has matched the engine's
 * reported layout of AcReviewIo against the managed one; otherwise it calls the older
 * flat-argument entry. RunNestPanel writes a binary request, starts the panel and pumps Rhino
 * messages until the panel exits, then parses the binary result into a NestResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace Acute.Cmd.SuperNestingG
{
    /// <summary>
    /// Both Entry classes call SuperNestRunner.Run and differ only in the flag: this one passes
    /// true, the other passes false.
    /// </summary>
    internal static class Entry
    {
        public static void Run()
        {
            Acute.Cmd.SuperNesting.SuperNestRunner.Run(true);
        }
    }
}

namespace Acute.Cmd.SuperNesting
{
    internal static class Entry
    {
        public static void Run()
        {
            SuperNestRunner.Run(false);
        }
    }

    public static class SuperNestNative
    {
        // ---------- 自动排料：结果结构 ----------

        [StructLayout(LayoutKind.Sequential)]
        public struct N210Placement
        {
            /// <summary>
            /// RunNestPanel fills these fields in declaration order from the result file: two
            /// int32, then five doubles, 48 bytes per placement.
            /// </summary>
            public int shapeIndex;
            public int sheet;
            public double x, y, rotationDeg;
            public double bw, bh;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SuperNestOut
        {
            /// <summary>
            /// RunNestPanel reads these fields in a different order from the one declared here, so
            /// the file format does not follow this struct. placeCount is filled in only after the
            /// placement list has been read.
            /// </summary>
            public int applied;
            public int placeCount, sheetsUsed;
            public double sheetW, sheetH, margin, sheetGap;
            public int sheetRows, sheetCols;
            public int sheetOrder;
            public int createFrame;
            public uint frameColor;
            public double frameWidthMm;
            public int reacquire;
            public int copyMode;
            public int acquireSheets;
            public uint dupFrameColor;
            public int addLegend;
            public int manualPlace;
        }

        /// <summary>
        /// Every request starts with kReqMagic and kProtoVer. A result is accepted only when its
        /// first two int32 equal kResMagic and kProtoVer.
        /// </summary>
        private const int kReqMagic = 0x31514E41; // "ANQ1"
        private const int kResMagic = 0x31524E41; // "ANR1"
        private const int kProtoVer = 2;           // 报文版本

        static bool _loaded;
        /// <summary>
        /// EnginePath and BinDir stay null until EnsureLoaded succeeds. After that, FindNestUi
        /// checks BinDir before every other candidate.
        /// </summary>
        public static string EnginePath;      // 实际加载成功的 AcuteRHEngine.dll 路径
        public static string BinDir;

        // ---------- 智能排版复核页:引擎 P/Invoke ----------

        /// <summary>自检:引擎 AcuteReviewIoLayout 报出 io 大小和各字段偏移，有一项对不上就退化成旧版复核页。</summary>
        static bool ProbeReviewV2()
        {
            // The engine writes one offset for each name in kIoFields, in the same order. Size is
            // compared before any offset, so a single mismatch decides the result. For example, an
            // engine size of 408 against a script size of 400 logs the message and returns false.
            try
            {
                // The array length is passed as the capacity, so the engine writes at most one
                // offset per expected field.
                uint[] off = new uint[kIoFields.Length];
                uint engSize = AcuteReviewIoLayout(off, (uint)off.Length);
                int mySize = Marshal.SizeOf(typeof(AcReviewIo));
                if ((int)engSize != mySize)
                {
                    RhinoApp.WriteLine(string.Format(
                        "锐角智排：复核页 ABI 大小不符(引擎 {0} / 脚本 {1})，退回旧版复核页。",
                        engSize, mySize));
                    return false;
                }
                for (int i = 0; i < kIoFields.Length; i++)
                {
                    // OffsetOf looks fields up by name. A name here that is missing from
                    // AcReviewIo throws ArgumentException, and the general catch turns that into
                    // the old review page.
                    int mine = (int)Marshal.OffsetOf(typeof(AcReviewIo), kIoFields[i]);
                    if (mine != (int)off[i])
                    {
                        RhinoApp.WriteLine("锐角智排：复核页 ABI 字段 " + kIoFields[i] + " 偏移不符" +
                            string.Format("(引擎 {0} / 脚本 {1})，退回旧版复核页。", off[i], mine));
                        return false;
                    }
                }
                return true;
            }
            catch (EntryPointNotFoundException)
            {
                // No log message in this case: an engine without the layout export silently gets
                // the old page.
                return false;                // 引擎没有自检入口:退回旧版复核页
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("锐角智排：复核页 ABI 自检异常，退回旧版复核页。" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Each position must match both an AcReviewIo field name and the engine's slot at that
        /// index. A new field in the struct needs its name added here at the position the engine
        /// reports it.
        /// </summary>
        static readonly string[] kIoFields = {
            "size", "xy", "ringSizes", "ringsPerShape", "nParts", "partLayer", "layerNamesTsv",
            "nLayers", "layerRoleDef", "openXy", "openSizes", "openLayer", "nOpen", "outUse", "outQty",
            "partsCap", "outRoles", "outRolesCap", "detectedQty", "outDetectQtyOn", "nDetectedQty",
            "bridgeXY", "nBridge", "outAutoClose", "outAutoCloseGap", "outRecompute", "partBatch",
            "nPartBatch", "nBatch", "openBatch", "nOpenBatch", "bridgeBatch", "nBridgeBatch", "inUse",
            "inQty", "inRotMode", "nIn", "outRotMode", "outAcquireMore", "outDrawBridges", "rawXy",
            "rawSizes", "rawLayer", "rawClosed", "rawBatch", "nRaw", "dupXy", "dupSizes", "nDup",
            "outDelDup", "outTextFollow", "nSheetsIn", "outAcquireSheets"
        };

        /// <summary>
        /// The probe result is cached for the AppDomain's lifetime, so the layout check and its log
        /// message happen at most once, even when the probe fails.
        /// </summary>
        static int s_reviewV2 = -1;       // -1 未自检 / 1 新版 / 0 旧版
        public static bool ReviewV2Ready
        {
            get
            {
                if (s_reviewV2 < 0) s_reviewV2 = ProbeReviewV2() ? 1 : 0;
                return s_reviewV2 == 1;
            }
        }

        // v2 传参块:两边同型(大小先比,不一致直接拒绝)。
        [StructLayout(LayoutKind.Sequential)]
        public struct AcReviewIo
        {
            /// <summary>
            /// ShowReview sets size to Marshal.SizeOf before the call. Each IntPtr points either to
            /// a managed array pinned for the duration of the call or to an unmanaged buffer that
            /// ShowReview frees afterwards; a zero pointer means no data.
            /// </summary>
            public uint size;
            public IntPtr xy; public IntPtr ringSizes; public IntPtr ringsPerShape; public int nParts;
            public IntPtr partLayer; public IntPtr layerNamesTsv; public int nLayers; public IntPtr layerRoleDef;
            public IntPtr openXy; public IntPtr openSizes; public IntPtr openLayer; public int nOpen;
            public IntPtr outUse; public IntPtr outQty; public int partsCap; public IntPtr outRoles; public int outRolesCap;
            public IntPtr detectedQty; public IntPtr outDetectQtyOn; public int nDetectedQty;
            public IntPtr bridgeXY; public int nBridge;
            public IntPtr outAutoClose; public IntPtr outAutoCloseGap; public IntPtr outRecompute;
            public IntPtr partBatch; public int nPartBatch; public int nBatch;
            public IntPtr openBatch; public int nOpenBatch; public IntPtr bridgeBatch; public int nBridgeBatch;
            public IntPtr inUse; public IntPtr inQty; public IntPtr inRotMode; public int nIn;
            public IntPtr outRotMode; public IntPtr outAcquireMore; public IntPtr outDrawBridges;
            public IntPtr rawXy; public IntPtr rawSizes; public IntPtr rawLayer; public IntPtr rawClosed; public IntPtr rawBatch; public int nRaw;
            public IntPtr dupXy; public IntPtr dupSizes; public int nDup;
            public IntPtr outDelDup; public IntPtr outTextFollow;
            public int nSheetsIn;
            public IntPtr outAcquireSheets;
        }

        /// <summary>
        /// Older entry point: flat arguments, results written through the [Out] arrays and into
        /// outRoles up to outRolesCap characters.
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowNestReviewDialog(
            double[] xy, int[] ringSizes, int[] ringsPerShape, int nParts,
            int[] partLayer, string layerNamesTsv, int nLayers, int[] layerRoleDef,
            double[] openXy, int[] openSizes, int[] openLayer, int nOpen,
            [Out] int[] outUse, [Out] int[] outQty,
            int partsCap,
            System.Text.StringBuilder outRoles, int outRolesCap);

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowNestReviewDialog2(ref AcReviewIo io);

        /// <summary>
        /// Returns the engine's AcReviewIo size and fills up to cap field offsets.
        /// </summary>
        [DllImport("AcuteRHEngine.dll", EntryPoint = "AcuteReviewIoLayout", CallingConvention = CallingConvention.StdCall)]
        static extern uint AcuteReviewIoLayout([Out] uint[] outOff, uint cap);

        [DllImport("user32.dll")]
        static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        [DllImport("user32.dll")]
        static extern bool IsWindowEnabled(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>复核页:引擎自检通过时走 v2 传参块,否则退回旧版入口。
        /// 要求重算时返回 2,要求追建时返回 3。</summary>
        public static int ShowReview(
            double[] xy, int[] ringSizes, int[] ringsPerShape, int nParts,
            int[] partLayer, string layerNamesTsv, int nLayers, int[] layerRoleDef,
            double[] openXy, int[] openSizes, int[] openLayer, int nOpen,
            double[] bridgeXy, int nBridge,
            int[] outUse, int[] outQty, int partsCap,
            System.Text.StringBuilder outRoles,
            ref bool autoOn, ref double autoGap,
            int[] outRotMode = null,
            double[] rawXy = null, int[] rawSizes = null, int[] rawLayer = null, int[] rawClosed = null, int nRaw = 0,
            int[] partBatch = null, int nBatch = 1, int[] openBatch = null, int[] bridgeBatch = null, int[] rawBatch = null,
            int[] inUse = null, int[] inQty = null, int[] inRotMode = null,
            bool acquireSupported = false, int[] detectedQty = null)
        {
            // The fallback passes no bridges, batches, raw curves, auto-close or rotation data. It
            // leaves autoOn and autoGap unchanged and returns the engine's code without any
            // remapping to 2 or 3.
            if (!ReviewV2Ready)
                return ShowNestReviewDialog(xy, ringSizes, ringsPerShape, nParts, partLayer, layerNamesTsv, nLayers, layerRoleDef,
                    openXy, openSizes, openLayer, nOpen, outUse, outQty, partsCap, outRoles, outRoles.Capacity);

            // Every GCHandle is collected here, so the finally block frees all of them whether the
            // engine call returns or throws.
            var pins = new List<GCHandle>();
            IntPtr namesPtr = IntPtr.Zero;
            IntPtr rolesPtr = IntPtr.Zero;
            try
            {
                // A null or empty array maps to IntPtr.Zero. Non-empty arrays are pinned so the
                // garbage collector cannot move them while the engine holds their addresses.
                Func<Array, IntPtr> pin = a =>
                {
                    if (a == null || a.Length == 0) return IntPtr.Zero;
                    var h = GCHandle.Alloc(a, GCHandleType.Pinned);
                    pins.Add(h);
                    return h.AddrOfPinnedObject();
                };
                // One-element arrays give the engine a writable address for each scalar in/out
                // value. Their contents are read back after the call.
                int[] autoFlag = { autoOn ? 1 : 0 };
                double[] gapBox = { autoGap };
                int[] recompute = new int[1];
                // Layer names are copied to unmanaged memory as null-terminated UTF-16; a null
                // string is sent as empty.
                namesPtr = Marshal.StringToHGlobalUni(layerNamesTsv ?? "");
                // Capacity is counted in UTF-16 units with a minimum of 2, and the buffer size in
                // bytes is twice that: a capacity of 16 gives 32 bytes. The leading zero makes the
                // buffer read as an empty string if the engine writes nothing.
                int rolesCap = Math.Max(2, outRoles.Capacity);
                rolesPtr = Marshal.AllocHGlobal(rolesCap * 2);
                Marshal.WriteInt16(rolesPtr, 0, 0);

                var io = new AcReviewIo();
                io.size = (uint)Marshal.SizeOf(typeof(AcReviewIo));
                io.xy = pin(xy);
                io.ringSizes = pin(ringSizes);
                io.ringsPerShape = pin(ringsPerShape);
                io.nParts = nParts;
                io.partLayer = pin(partLayer);
                io.layerNamesTsv = namesPtr;
                io.nLayers = nLayers;
                io.layerRoleDef = pin(layerRoleDef);
                io.openXy = pin(openXy);
                io.openSizes = pin(openSizes);
                io.openLayer = pin(openLayer);
                io.nOpen = nOpen;
                io.outUse = pin(outUse);
                io.outQty = pin(outQty);
                io.partsCap = partsCap;
                io.outRoles = rolesPtr;
                io.outRolesCap = rolesCap;
                io.bridgeXY = pin(bridgeXy);
                io.nBridge = nBridge;
                io.outAutoClose = pin(autoFlag);
                io.outAutoCloseGap = pin(gapBox);
                io.outRecompute = pin(recompute);
                io.outRotMode = pin(outRotMode);
                // Raw curves are sent only when both coordinates and sizes exist and nRaw is
                // positive. rawBatch is attached only when its length equals nRaw.
                if (rawXy != null && rawSizes != null && nRaw > 0)
                {
                    io.rawXy = pin(rawXy);
                    io.rawSizes = pin(rawSizes);
                    io.rawLayer = pin(rawLayer);
                    io.rawClosed = pin(rawClosed);
                    io.nRaw = nRaw;
                    if (rawBatch != null && rawBatch.Length == nRaw) io.rawBatch = pin(rawBatch);
                }
                // A non-positive batch count is sent as 1.
                io.nBatch = nBatch > 0 ? nBatch : 1;
                // Each batch array is passed only when its length equals its item count. Otherwise
                // its pointer and count stay zero and the engine receives no batch data for that
                // kind.
                if (partBatch != null && nParts > 0 && partBatch.Length == nParts)
                {
                    io.partBatch = pin(partBatch);
                    io.nPartBatch = partBatch.Length;
                }
                if (openBatch != null && nOpen > 0 && openBatch.Length == nOpen)
                {
                    io.openBatch = pin(openBatch);
                    io.nOpenBatch = openBatch.Length;
                }
                if (bridgeBatch != null && nBridge > 0 && bridgeBatch.Length == nBridge)
                {
                    io.bridgeBatch = pin(bridgeBatch);
                    io.nBridgeBatch = bridgeBatch.Length;
                }
                // Initial per-part settings are sent only when all three arrays exist and hold at
                // least nParts entries. nIn is set to nParts, not to the array length, so longer
                // arrays are cut short.
                if (inUse != null && inQty != null && inRotMode != null && nParts > 0
                    && inUse.Length >= nParts && inQty.Length >= nParts && inRotMode.Length >= nParts)
                {
                    io.inUse = pin(inUse);
                    io.inQty = pin(inQty);
                    io.inRotMode = pin(inRotMode);
                    io.nIn = nParts;
                }
                int[] acquireMore = new int[1];
                // Without support the pointer stays zero and acquireMore stays 0, so the result is
                // never remapped to 3.
                if (acquireSupported) io.outAcquireMore = pin(acquireMore);
                if (detectedQty != null && nParts > 0 && detectedQty.Length == nParts)
                {
                    io.detectedQty = pin(detectedQty);
                    io.nDetectedQty = detectedQty.Length;
                }

                int rc = ShowNestReviewDialog2(ref io);
                // autoOn always takes the engine's value. autoGap is updated only when the engine
                // leaves a positive gap.
                autoOn = autoFlag[0] != 0;
                if (gapBox[0] > 0.0) autoGap = gapBox[0];
                // Roles are copied back only for return codes 1, 2 or 3. Any other code leaves the
                // caller's StringBuilder untouched.
                if (rc == 1 || rc == 2 || rc == 3)
                {
                    outRoles.Length = 0;
                    outRoles.Append(Marshal.PtrToStringUni(rolesPtr) ?? "");
                }
                // Recompute takes priority over acquiring more: if the engine returns 1 and sets
                // both flags, the result is 2.
                if (recompute[0] != 0) rc = 2;
                else if (acquireMore[0] != 0) rc = 3;
                return rc;
            }
            finally
            {
                foreach (var h in pins)
                    if (h.IsAllocated) h.Free();
                if (namesPtr != IntPtr.Zero) Marshal.FreeHGlobal(namesPtr);
                if (rolesPtr != IntPtr.Zero) Marshal.FreeHGlobal(rolesPtr);
            }
        }

        // 跨脚本共享的忙碌标志(存于 AppDomain)。
        const string kBusyKey = "Acute.SuperNesting.Busy";
        /// <summary>
        /// Stored in AppDomain data under a fixed key, so any code in the same domain sees the same
        /// flag. A missing or non-bool value reads as false.
        /// </summary>
        public static bool Busy
        {
            get
            {
                var v = AppDomain.CurrentDomain.GetData(kBusyKey);
                return v is bool && (bool)v;
            }
            set { AppDomain.CurrentDomain.SetData(kBusyKey, value); }
        }

        [DllImport("user32.dll")]
        static extern bool AllowSetForegroundWindow(uint dwProcessId);

        // ---------- 排版面板:走文件型 IPC ----------
        // 脚本 → AcuteNestUI.exe(独立进程,与 Acuterh.exe / acu1.dll / acu2.dll 同目录)。

        // ---------- 排版面板:文件 IPC 结果 ----------
        public class NestResult
        {
            /// <summary>
            /// Every array defaults to empty and RolesTsv to an empty string, so callers need no
            /// null checks when the optional trailing sections are absent from a result file.
            /// </summary>
            public SuperNestOut Out;
            public N210Placement[] Places = new N210Placement[0];
            public double[] SheetSizes = new double[0];
            public int[] SheetRepeat = new int[0];
            public string RolesTsv = "";
            public int[] PartsAsSheet = new int[0];
            public int[] SheetSource = new int[0];
        }

        /// <summary>
        /// A directory qualifies only when the panel executable and all three companion files exist
        /// there. On failure the error lists every directory searched, including BinDir when it is
        /// set.
        /// </summary>
        public static bool FindNestUi(out string exePath, out string err)
        {
            exePath = null; err = null;
            var cands = CandidateDirs();
            if (!string.IsNullOrEmpty(BinDir)) cands.Insert(0, BinDir);
            foreach (string dir in cands)
            {
                try
                {
                    string exe = System.IO.Path.Combine(dir, "AcuteNestUI.exe");
                    if (!System.IO.File.Exists(exe)) continue;
                    if (!System.IO.File.Exists(System.IO.Path.Combine(dir, "Acuterh.exe"))) continue;
                    if (!System.IO.File.Exists(System.IO.Path.Combine(dir, "acu1.dll"))) continue;
                    if (!System.IO.File.Exists(System.IO.Path.Combine(dir, "acu2.dll"))) continue;
                    exePath = exe;
                    return true;
                }
                catch { }
            }
            err = "找不到排版面板 AcuteNestUI.exe(需与 Acuterh.exe / acu1.dll / acu2.dll 同目录)。已找:\n  "
                + string.Join("\n  ", cands);
            return false;
        }

        // 子进程等待期间不断调 RhinoApp.Wait() 派发消息。
        // 父窗口在等待期间禁用,结束后恢复并切回前台。
        static void PumpingWaitForExit(System.Diagnostics.Process proc)
        {
            // The owner window is disabled only if it was enabled, and only then re-enabled, so a
            // window that an outer caller already disabled stays disabled.
            IntPtr owner = RhinoApp.MainWindowHandle();
            bool disabledHere = owner != IntPtr.Zero && IsWindowEnabled(owner);
            if (disabledHere) EnableWindow(owner, false);
            try
            {
                // Lets the child process bring its own window to the foreground; any failure is
                // ignored.
                try { AllowSetForegroundWindow((uint)proc.Id); } catch { }
                while (!proc.WaitForExit(50)) RhinoApp.Wait();
                proc.WaitForExit();
            }
            finally
            {
                if (disabledHere)
                {
                    EnableWindow(owner, true);
                    SetForegroundWindow(owner);
                }
            }
        }

        /// <summary>排版面板:阻塞直到子进程退出,成功时返回读回的结果文件。
        /// outCap 为落点容量;角色 TSV 容量按 2×outCap 写入请求。
        /// 件级数量/旋转/批次/序四个数组齐全且长度都等于 shapeCount 时才写入请求。</summary>
        public static NestResult RunNestPanel(
            double[] xy, int[] ringSizes, int[] ringsPerShape, int shapeCount, int[] partLayer,
            string layerNamesTsv, int nLayers, int[] layerRoleDef,
            double[] sheetPolyXY, int[] sheetPolyCounts, int nSheetPoly, int outCap,
            out string err,
            int[] partQty = null, int[] partRot = null, int[] partBatch = null, int[] partSeq = null,
            IntPtr ownerHwnd = default(IntPtr))
        {
            err = null;
            string exe;
            // Returns before any file is written if the panel cannot be found.
            if (!FindNestUi(out exe, out err)) return null;

            string req = null, res = null;
            try
            {
                // A GUID tag gives each call its own request and result file names in a shared
                // temp folder. Both files are deleted in the finally block.
                string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "acute_rh_nest");
                System.IO.Directory.CreateDirectory(dir);
                string tag = Guid.NewGuid().ToString("N");
                req = System.IO.Path.Combine(dir, tag + ".req");
                res = System.IO.Path.Combine(dir, tag + ".res");

                using (var fs = new System.IO.FileStream(req, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                using (var w = new System.IO.BinaryWriter(fs))
                {
                    // Request layout, which the panel must read in the same order: two int32
                    // headers; arrays as an int32 count followed by the elements; nLayers; text as
                    // an int32 length followed by UTF-16 units; then the two capacities and the
                    // optional per-part arrays. An xy array of 6 doubles is written as the count 6
                    // followed by 48 bytes.
                    w.Write(kReqMagic);                  // int32 魔数('ANQ1')
                    w.Write(kProtoVer);                  // int32 报文版本(=2)
                    WriteArr(w, xy);
                    WriteArr(w, ringSizes);
                    WriteArr(w, ringsPerShape);
                    WriteArr(w, partLayer);
                    w.Write(nLayers);
                    WriteArr(w, layerRoleDef);
                    WriteChars(w, layerNamesTsv);
                    WriteArr(w, sheetPolyXY);
                    WriteArr(w, sheetPolyCounts);
                    w.Write(outCap);                     // 落点容量
                    // With an outCap of 500, the roles capacity written is 1000.
                    w.Write(outCap * 2);                 // 角色 TSV 容量
                    // 件级数量/旋转/批次/序:四个数组齐全且长度一致才写。
                    if (partQty != null && partRot != null && partBatch != null && partSeq != null
                        && partQty.Length == shapeCount && partRot.Length == shapeCount
                        && partBatch.Length == shapeCount && partSeq.Length == shapeCount)
                    {
                        WriteArr(w, partQty);
                        WriteArr(w, partRot);
                        WriteArr(w, partBatch);
                        WriteArr(w, partSeq);
                    }
                }

                // Both paths are quoted so that spaces survive. The owner handle is passed as an
                // unsigned decimal number.
                string args = "--nest \"" + req + "\" \"" + res + "\"";
                if (ownerHwnd != IntPtr.Zero) args += " --owner " + ((ulong)ownerHwnd.ToInt64()).ToString();

                var psi = new System.Diagnostics.ProcessStartInfo(exe, args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                // Runs in the executable's folder, the same folder FindNestUi checked for the
                // companion files.
                psi.WorkingDirectory = System.IO.Path.GetDirectoryName(exe);

                using (var proc = System.Diagnostics.Process.Start(psi))
                {
                    if (proc == null) { err = "起不来排版面板进程：" + exe; return null; }
                    PumpingWaitForExit(proc);
                    // A nonzero exit code returns null even if a result file was written.
                    if (proc.ExitCode != 0)
                    {
                        err = "排版面板异常退出(码 " + proc.ExitCode + ")。详见 C:\\Acute\\Rhino\\ri\\nest_panel.log";
                        return null;
                    }
                }

                if (!System.IO.File.Exists(res))
                {
                    err = "排版面板没写出结果文件。详见 C:\\Acute\\Rhino\\ri\\nest_panel.log";
                    return null;
                }

                var result = new NestResult();
                using (var fs = new System.IO.FileStream(res, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                using (var r = new System.IO.BinaryReader(fs))
                {
                    // Both header values must match. Because of short-circuit evaluation, the
                    // version is not read when the magic number already differs.
                    if (r.ReadInt32() != kResMagic || r.ReadInt32() != kProtoVer)
                    {
                        err = "排版面板结果文件版本不符(面板 exe 与脚本没配套更新?)";
                        return null;
                    }
                    // Fixed header after the two tags: ten int32 values, two uint32 values, then
                    // five doubles, 88 bytes in total.
                    result.Out.applied = r.ReadInt32();
                    result.Out.reacquire = r.ReadInt32();
                    result.Out.acquireSheets = r.ReadInt32();
                    result.Out.copyMode = r.ReadInt32();
                    result.Out.createFrame = r.ReadInt32();
                    result.Out.addLegend = r.ReadInt32();
                    result.Out.sheetsUsed = r.ReadInt32();
                    result.Out.sheetRows = r.ReadInt32();
                    result.Out.sheetCols = r.ReadInt32();
                    result.Out.sheetOrder = r.ReadInt32();
                    result.Out.frameColor = r.ReadUInt32();
                    result.Out.dupFrameColor = r.ReadUInt32();
                    result.Out.sheetW = r.ReadDouble();
                    result.Out.sheetH = r.ReadDouble();
                    result.Out.margin = r.ReadDouble();
                    result.Out.sheetGap = r.ReadDouble();
                    result.Out.frameWidthMm = r.ReadDouble();
                    int placeCount = r.ReadInt32();
                    // The count is checked before allocating. A negative count, or one above the
                    // limit, rejects the whole result.
                    if (placeCount < 0 || placeCount > 20000000) { err = "结果文件落点数异常"; return null; }
                    result.Places = new N210Placement[placeCount];
                    for (int i = 0; i < placeCount; i++)
                    {
                        var p = new N210Placement();
                        p.shapeIndex = r.ReadInt32();
                        p.sheet = r.ReadInt32();
                        p.x = r.ReadDouble();
                        p.y = r.ReadDouble();
                        p.rotationDeg = r.ReadDouble();
                        p.bw = r.ReadDouble();
                        p.bh = r.ReadDouble();
                        result.Places[i] = p;
                    }
                    result.Out.placeCount = placeCount;
                    // Sheet sizes, repeat counts and roles text are required sections. A file
                    // truncated before or within them throws EndOfStreamException, which the outer
                    // catch turns into a null result.
                    result.SheetSizes = ReadDoubles(r);
                    result.SheetRepeat = ReadInts(r);
                    result.RolesTsv = ReadChars(r);
                    // 旧版文件没有这 4 字节,读不到就当 0
                    if (fs.Position + 4 <= fs.Length) result.Out.manualPlace = r.ReadInt32();
                    // 旧版本没有这段 → 空
                    if (fs.Position + 4 <= fs.Length)
                    {
                        // If the count is present but the data is cut short, PartsAsSheet falls
                        // back to empty.
                        try { result.PartsAsSheet = ReadInts(r); }
                        catch (System.IO.EndOfStreamException) { result.PartsAsSheet = new int[0]; }
                    }
                    // 尾段:逐张来源下标(无此段/不够数时留空)
                    if (fs.Position + 4 <= fs.Length)
                    {
                        try
                        {
                            // The section length is checked against the bytes left before
                            // allocating. A count of 3 needs 12 more bytes; a negative or
                            // oversized count leaves SheetSource empty.
                            int sn = r.ReadInt32();
                            if (sn >= 0 && fs.Position + 4L * sn <= fs.Length)
                            {
                                var src = new int[sn];
                                for (int i = 0; i < sn; i++) src[i] = r.ReadInt32();
                                result.SheetSource = src;
                            }
                        }
                        catch (System.IO.EndOfStreamException) { result.SheetSource = new int[0]; }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                // Any exception during writing, launching or parsing ends in null with the
                // exception message in err.
                err = "排版面板调用异常：" + ex.Message;
                return null;
            }
            finally
            {
                // Each deletion has its own try, so a failure to delete the request still lets the
                // result file be removed.
                try { if (req != null && System.IO.File.Exists(req)) System.IO.File.Delete(req); } catch { }
                try { if (res != null && System.IO.File.Exists(res)) System.IO.File.Delete(res); } catch { }
            }
        }

        static void WriteArr(System.IO.BinaryWriter w, double[] a)
        {
            // Null and empty arrays both write a count of 0, so the reader cannot tell them apart.
            int n = a == null ? 0 : a.Length;
            w.Write(n);
            for (int i = 0; i < n; i++) w.Write(a[i]);
        }
        static void WriteArr(System.IO.BinaryWriter w, int[] a)
        {
            int n = a == null ? 0 : a.Length;
            w.Write(n);
            for (int i = 0; i < n; i++) w.Write(a[i]);
        }
        static void WriteChars(System.IO.BinaryWriter w, string s)
        {
            // Writes the length in UTF-16 units, then each unit as a ushort, with no terminator.
            // ReadChars reads the same layout back.
            if (s == null) s = "";
            w.Write(s.Length);
            for (int i = 0; i < s.Length; i++) w.Write((ushort)s[i]);
        }
        static double[] ReadDoubles(System.IO.BinaryReader r)
        {
            int n = r.ReadInt32();
            // A negative count returns an empty array without reading any elements.
            if (n < 0) return new double[0];
            var a = new double[n];
            for (int i = 0; i < n; i++) a[i] = r.ReadDouble();
            return a;
        }
        static int[] ReadInts(System.IO.BinaryReader r)
        {
            int n = r.ReadInt32();
            if (n < 0) return new int[0];
            var a = new int[n];
            for (int i = 0; i < n; i++) a[i] = r.ReadInt32();
            return a;
        }
        static string ReadChars(System.IO.BinaryReader r)
        {
            int n = r.ReadInt32();
            // A zero or negative length yields an empty string.
            if (n <= 0) return "";
            var sb = new System.Text.StringBuilder(n);
            for (int i = 0; i < n; i++) sb.Append((char)r.ReadUInt16());
            return sb.ToString();
        }

        // 引擎候选目录链(环境变量优先,其后程序集旁,最后固定路径)。
        static System.Collections.Generic.List<string> CandidateDirs()
        {
            // A new list is built on every call, so FindNestUi can insert BinDir at the front
            // without affecting later searches.
            var cands = new System.Collections.Generic.List<string>();
            string env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) cands.Add(env);
            // 程序集旁 / AcuteRH 子目录
            try {
                string asmDir = System.IO.Path.GetDirectoryName(typeof(SuperNestNative).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir)) {
                    cands.Add(asmDir);
                    cands.Add(System.IO.Path.Combine(asmDir, "AcuteRH"));
                }
            } catch {}
            cands.Add(@"E:\AcuteRH\bin");
            cands.Add(@"C:\Acute\Rhino\bin");
            cands.Add(@"D:\AcuteRH\bin");
            cands.Add(@"E:\Scripts\AcuteRH\bin");
            return cands;
        }

        /// <summary>幂等 LoadLibrary:只第一次真正加载。</summary>
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;
            var cands = CandidateDirs();
            foreach (string dir in cands)
            {
                try
                {
                    string dll = System.IO.Path.Combine(dir, "AcuteRHEngine.dll");
                    if (!System.IO.File.Exists(dll)) continue;
                    // Only the first directory whose DLL loads is recorded, as both EnginePath and
                    // BinDir.
                    if (LoadLibraryW(dll) != IntPtr.Zero) { _loaded = true; EnginePath = dll; BinDir = dir; return true; }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll。已找:\n  " + string.Join("\n  ", cands);
            return false;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryW(string lpLibFileName);
    }
}
