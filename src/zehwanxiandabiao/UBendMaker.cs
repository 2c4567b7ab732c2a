/*
 * Turns straight curves on one layer into two short bend marks, one near each end. Run loads seven
 * saved setting lines and makes sure the native engine library is loaded. It then loops on the
 * native dialog: result 0 runs, 1 saves and exits, 2 and 3 let the user click a curve to take its
 * layer as target or output, and anything else quits. After saving, the user selects curves;
 * inside one undo record each qualifying line gets its marks on the target or output layer, and
 * the source is optionally deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.zehwanxiandabiao
{
    internal static class Entry
    {
        public static void Run()
        {
            // 持久化设置路径(放到 ini 目录；缺失则代码用默认)
            string settingsPath = Acute.Cmd._AcuteIni.AcuteIni.FromUserProfile(".rhino_eeg_001_settings.txt");

            // 参数默认值
            string targetLayer = "Default";
            double offset = 0;
            double markLen = 3;
            double minLen  = 10;
            bool useOutLayer = false;
            string outLayerName = "MARK_LAYER";
            bool deleteOrig = true;

            void SaveSettings()
            {
                try
                {
                    File.WriteAllLines(settingsPath, new string[] {
                        targetLayer ?? "",
                        offset.ToString(),
                        markLen.ToString(),
                        minLen.ToString(),
                        useOutLayer.ToString(),
                        outLayerName ?? "",
                        deleteOrig.ToString()
                    });
                }
                catch { }
            }

            // ① 加载上次参数（文件缺失或字段不足时静默走默认值）
            if (File.Exists(settingsPath))
            {
                try
                {
                    string[] lines = File.ReadAllLines(settingsPath);
                    // With fewer than seven lines every default is kept; a line that fails to
                    // parse sets its value to 0 or false, because TryParse writes the type's
                    // default on failure.
                    if (lines.Length >= 7)
                    {
                        targetLayer = lines[0];
                        double.TryParse(lines[1], out offset);
                        double.TryParse(lines[2], out markLen);
                        double.TryParse(lines[3], out minLen);
                        bool.TryParse(lines[4], out useOutLayer);
                        outLayerName = lines[5];
                        bool.TryParse(lines[6], out deleteOrig);
                    }
                }
                catch { }
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;

            // 参数面板在原生 AcuteRHEngine.dll 里，先确认它已加载，否则一打开对话框 DllImport 就失败
            string loadErr;
            // The dialog is imported by bare file name, so loading the library by full path first
            // lets that later call bind to the already-loaded module.
            if (!BendMarkNative.EnsureLoaded(out loadErr))
            {
                Rhino.UI.Dialogs.ShowMessage(loadErr, "折弯线打标");
                return;
            }

            // ② 启动参数界面
            bool keepRunning = true;
            // Each pass rebuilds the layer list, so layers added or renamed while picking show up
            // when the dialog reopens.
            while (keepRunning)
            {
                // 获取当前所有图层名称
                List<string> layerNames = doc.Layers
                    .Where(l => !l.IsDeleted)
                    .Select(l => l.FullPath)
                    .ToList();

                // 确保当前选中的图层在列表里，否则可能导致下拉框初始化失败
                if (!layerNames.Contains(targetLayer))
                {
                    targetLayer = layerNames.Count > 0 ? layerNames[0] : "Default";
                }

                // 参数打包给原生窗口
                var io = new BendMarkNative.BendMarkIO();
                io.offset = offset;
                io.markLen = markLen;
                io.minLen = minLen;
                io.useOutLayer = useOutLayer ? 1 : 0;
                io.deleteOrig = deleteOrig ? 1 : 0;
                io.targetLayer = targetLayer ?? "";
                io.outLayerName = outLayerName ?? "";
                
                int result;
                try
                {
                    // Layer full paths are sent as one tab-separated string, and the struct comes
                    // back by reference with the user's edits.
                    result = BendMarkNative.ShowBendMarkDialog(ref io, string.Join("\t", layerNames));
                }
                catch (System.Exception ex)
                {
                    Rhino.UI.Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "折弯线打标");
                    return;
                }

                // 其他返回值(取消/窗口关闭)，直接退出整个命令
                if (result != 0 && result != 1 && result != 2 && result != 3)
                {
                    return;
                }

                // 将参数回传给旧引用
                targetLayer = io.targetLayer;
                offset = io.offset;
                markLen = io.markLen;
                minLen = io.minLen;
                useOutLayer = io.useOutLayer != 0;
                outLayerName = io.outLayerName;
                deleteOrig = io.deleteOrig != 0;

                if (result == 1) // 保存参数后退出
                {
                    SaveSettings();
                    return;
                }
                else if (result == 2 || result == 3) // 前往图层选择
                {
                    GetObject go = new GetObject();
                    go.SetCommandPrompt("请在图纸中点选一根线提取图层");
                    go.GeometryFilter = ObjectType.Curve;
                    var getRes = go.Get();
                    // If the pick is cancelled or hits nothing, the loop simply reopens the dialog
                    // with the values unchanged.
                    if (getRes == GetResult.Object)
                    {
                        var objRef = go.Object(0);
                        var rhinoObj = objRef.Object();
                        if (rhinoObj != null)
                        {
                            var layerIndex = rhinoObj.Attributes.LayerIndex;
                            string exactTargetPath = doc.Layers[layerIndex].FullPath;
                            if (result == 2)
                                targetLayer = exactTargetPath;
                            else
                                outLayerName = exactTargetPath;
                        }
                    }
                }
                else
                {
                    keepRunning = false;
                }
            }

            // 点了运行：保存参数后进入框选
            SaveSettings();

            // ③ 正式进入框选和运算阶段
            GetObject go2 = new GetObject();
            go2.SetCommandPrompt("请框选要打断的线段 (自动过滤图层 [" + targetLayer + "])");
            // 几何过滤
            go2.GeometryFilter = ObjectType.Curve;
            go2.SubObjectSelect = false;
            go2.GroupSelect = true;

            // A maximum of zero allows any number of curves; anything but a completed selection
            // ends the command, after the settings were already saved.
            if (go2.GetMultiple(1, 0) != GetResult.Object) return;

            uint undoRecord = doc.BeginUndoRecord("折弯线打标");
            try
            {
                // 写入目标定位层扩展图层
                int transactionLayerIndex = doc.Layers.FindByFullPath(targetLayer, -1);
                
                // 写入图层处理
                if (useOutLayer)
                {
                    transactionLayerIndex = doc.Layers.FindByFullPath(outLayerName, -1);
                    // A missing output layer is created in red, with outLayerName as its full path.
                    if (transactionLayerIndex < 0)
                    {
                        var layerIndex = doc.Layers.AddPath(outLayerName, System.Drawing.Color.Red);
                        transactionLayerIndex = layerIndex >= 0 ? layerIndex : doc.Layers.CurrentLayerIndex;
                    }
                }

                int successCount = 0;
                int ignoredCount = 0;

                foreach (var objRef in go2.Objects())
                {
                    var rhinoObj = objRef.Object();
                    if (rhinoObj == null) continue;

                    // 获取选中的线的源图层的真实名称
                    var layerIndex = rhinoObj.Attributes.LayerIndex;
                    string exactTargetPath = doc.Layers[layerIndex].FullPath;

                    // 校验图层名相等
                    if (exactTargetPath != targetLayer) continue;

                    var curve = rhinoObj.Geometry as Curve;
                    if (curve == null || !curve.IsLinear()) continue;

                    // ④ 处理单线
                    Line line = new Line(curve.PointAtStart, curve.PointAtEnd);
                    double totalLen = line.Length;
                    
                    // Both marks must fit without overlapping. With offset 2 and markLen 3 the
                    // line must be longer than 10 and reach minLen; a line of length 100 then gets
                    // marks from 2 to 5 and from 95 to 98 along its direction.
                    if (totalLen >= minLen && totalLen > (2 * (offset + markLen)))
                    {
                        // 计算向量单位值
                        Vector3d unitV = line.Direction;
                        unitV.Unitize();

                        // 根据线方向切出靠近起点的标记线段
                        Point3d pStart = line.From + unitV * offset;
                        Point3d pEndStart = pStart + unitV * markLen;
                        Line newLine1 = new Line(pStart, pEndStart);

                        // 根据线方向切出靠近终点的标记线段
                        Point3d pEnd = line.To - unitV * offset;
                        Point3d pStartEnd = pEnd - unitV * markLen;
                        Line newLine2 = new Line(pStartEnd, pEnd);

                        var attr = new ObjectAttributes();
                        attr.LayerIndex = transactionLayerIndex;

                        doc.Objects.AddLine(newLine1, attr);
                        doc.Objects.AddLine(newLine2, attr);

                        if (deleteOrig)
                        {
                            doc.Objects.Delete(rhinoObj, true);
                        }
                        successCount++;
                    }
                    else
                    {
                        // Only curves on the right layer that are too short are counted here;
                        // non-linear curves are skipped silently.
                        ignoredCount++;
                    }
                }

                doc.Views.Redraw();
                RhinoApp.WriteLine($"✔ 处理完成！成功打标: {successCount} 条。");
                if (ignoredCount > 0)
                {
                    RhinoApp.WriteLine($" (忽略了 {ignoredCount} 条过短线段)");
                }
            }
            finally
            {
                // Closing the undo record in finally keeps it balanced even if adding or deleting
                // objects throws.
                if (undoRecord != 0)
                {
                    doc.EndUndoRecord(undoRecord);
                }
            }
        }
    }

    /// <summary>
    /// Loads the native engine library and declares the dialog entry point and its parameter
    /// struct.
    /// </summary>
    public static class BendMarkNative
    {
        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string p);

        // 确保 AcuteRHEngine.dll 已加载：按候选目录依次尝试 Load
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            // A successful load is cached for the process, and a failed load is retried on every
            // call.
            if (_loaded) return true;
            var cand = new System.Collections.Generic.List<string>();
            // Candidates are tried in order: the ACUTERH_DIR variable, the plugin's own folder and
            // its AcuteRH subfolder, then fixed folders on several drives. The first existing
            // file that loads wins.
            string e = System.Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(e)) cand.Add(e);
            try
            {
                string dir = System.IO.Path.GetDirectoryName(typeof(BendMarkNative).Assembly.Location);
                if (!string.IsNullOrEmpty(dir)) { cand.Add(dir); cand.Add(System.IO.Path.Combine(dir, "AcuteRH")); }
            }
            catch { }
            cand.Add(@"E:\AcuteRH\bin"); cand.Add(@"C:\Acute\Rhino\bin");
            cand.Add(@"D:\AcuteRH\bin"); cand.Add(@"E:\Scripts\AcuteRH\bin");
            foreach (string d in cand)
            {
                try
                {
                    string p = System.IO.Path.Combine(d, "AcuteRHEngine.dll");
                    if (System.IO.File.Exists(p) && LoadLibraryW(p) != System.IntPtr.Zero) { _loaded = true; return true; }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll，无法打开参数面板。"; return false;
        }

        private static bool _loaded;

        /// <summary>
        /// Field order, types and the sequential layout must match the native struct; the two
        /// strings are fixed 256-character UTF-16 buffers, so longer layer paths are truncated.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BendMarkIO
        {
            public double offset;
            public double markLen;
            public double minLen;
            /// <summary>
            /// The flags travel as int, set by Run to 1 for true and 0 for false and read back as
            /// non-zero means true.
            /// </summary>
            public int useOutLayer;
            public int deleteOrig;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string targetLayer;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string outLayerName;
        }

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "ShowBendMarkDialog")]
        public static extern int ShowBendMarkDialog(ref BendMarkIO io, string layerNamesTsv);
    }
}
