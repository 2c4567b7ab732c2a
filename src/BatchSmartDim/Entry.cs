/*
 * Runs the batch dimension command. It restores the last layer and axis choices from a four-line
 * config file, opens the native panel with those values and a tab-separated list of all layer
 * paths, then returns and leaves an Idle handler to poll the panel. Each poll that reports an
 * action saves the panel's current choices and dispatches to BatchDimOps, which measures selected
 * objects, deletes picked annotations or takes a layer from a picked object. The handler detaches
 * itself when the panel reports closing or when a native call throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Acute.Cmd._AcuteIni;

namespace Acute.Cmd.BatchSmartDim
{
    internal static class Entry
    {
        /// <summary>批量智能标注：打开原生面板，在 Idle 里轮询面板动作（测量 / 删除 / 拾取图层）。</summary>
        public static void Run()
        {
            // The current layer is the default target, kept when there is no config or its first
            // line is blank.
            string layer = RhinoDoc.ActiveDoc.Layers.CurrentLayer.FullPath;
            bool doX = true;
            bool doY = true;
            bool doZ = true;

            if (File.Exists(BatchDimOps.ConfigPath))
            {
                string[] lines = File.ReadAllLines(BatchDimOps.ConfigPath);
                // A file with fewer than four lines is ignored entirely. bool.TryParse sets its
                // output to false when a line doesn't parse, so a malformed line turns that axis
                // off instead of keeping the default true.
                if (lines.Length >= 4)
                {
                    string saved = lines[0].Trim();
                    if (!string.IsNullOrEmpty(saved)) layer = saved;
                    bool.TryParse(lines[1], out doX);
                    bool.TryParse(lines[2], out doY);
                    bool.TryParse(lines[3], out doZ);
                }
            }

            var names = new List<string>();
            // Deleted layers are left out, and full paths keep nested layers that share a short
            // name distinct.
            foreach (Layer l in RhinoDoc.ActiveDoc.Layers)
            {
                if (l != null && !l.IsDeleted)
                    names.Add(l.FullPath);
            }
            string tsv = string.Join("\t", names);

            string err;
            // The DLL has to be loaded by full path before the first call into it, so the bare DLL
            // name in ShowBatchDimPanel resolves to that module.
            if (!BatchDimNative.EnsureLoaded(out err))
            {
                Dialogs.ShowMessage(err, "批量智能标注");
                return;
            }

            // A null layer is replaced by an empty string before it is marshalled into the panel's
            // fixed-size name buffer.
            var io = new BatchDimNative.BatchDimIO
            {
                markX = doX ? 1 : 0,
                markY = doY ? 1 : 0,
                markZ = doZ ? 1 : 0,
                layerName = layer ?? ""
            };

            int status;
            try
            {
                status = BatchDimNative.ShowBatchDimPanel(ref io, tsv);
            }
            catch (Exception ex)
            {
                Dialogs.ShowMessage("调用面板异常：" + ex.Message, "批量智能标注");
                return;
            }
            // Status 1 means a panel is already open; returning here starts no second Idle
            // handler, so only one handler ever polls it.
            if (status == 1)
            {
                RhinoApp.WriteLine("批量智能标注：面板已在打开状态。");
                return;
            }
            if (status != 0)
            {
                RhinoApp.WriteLine("批量智能标注：面板打开失败。");
                return;
            }

            // dimBusy stays true while an action runs. The actions wait in pick prompts, and the
            // flag makes any Idle event raised meanwhile return without polling.
            bool dimBusy = false;
            EventHandler onDimIdle = null;
            // The lambda refers to itself through onDimIdle, which is why the variable is declared
            // as null first: that lets the handler unsubscribe itself.
            onDimIdle = (sender, ev) =>
            {
                if (dimBusy) return;

                BatchDimNative.BatchDimIO r = default(BatchDimNative.BatchDimIO);
                int action = 0;
                int pr;
                // Any exception from the poll ends the session by detaching the handler, so a
                // failing panel is not polled on every idle cycle.
                try { pr = BatchDimNative.BatchDimPanelPoll(ref r, ref action); }
                catch { RhinoApp.Idle -= onDimIdle; return; }
                // 0 means nothing new since the last poll.
                if (pr == 0) return;

                string layerText = (r.layerName ?? "").Trim();
                bool x = r.markX != 0;
                bool y = r.markY != 0;
                bool z = r.markZ != 0;

                // Negative results end the session, and only -1 also saves the panel's final
                // choices.
                if (pr < 0)
                {
                    if (pr == -1) BatchDimOps.SaveConfig(layerText, x, y, z);
                    RhinoApp.Idle -= onDimIdle;
                    return;
                }
                // Positive results other than 1 are ignored, and polling continues.
                if (pr != 1) return;

                // Choices are saved before the action runs, so they persist even if the action
                // throws.
                BatchDimOps.SaveConfig(layerText, x, y, z);
                dimBusy = true;
                try
                {
                    if (action == BatchDimNative.ActionMeasure)
                    {
                        BatchDimOps.Measure(layerText, x, y, z);
                    }
                    else if (action == BatchDimNative.ActionDelete)
                    {
                        BatchDimOps.Delete();
                    }
                    else if (action == BatchDimNative.ActionPickLayer)
                    {
                        // When a layer is picked, the panel's layer field is updated and the
                        // config is saved with that layer, so the next measure and the next
                        // session both use it. A failure updating the panel is ignored.
                        string picked = BatchDimOps.PickLayer();
                        if (!string.IsNullOrEmpty(picked))
                        {
                            try { BatchDimNative.BatchDimPanelSetLayer(picked); }
                            catch { }
                            BatchDimOps.SaveConfig(picked, x, y, z);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions are reported and swallowed so the handler stays attached; the
                    // finally clears dimBusy in every case.
                    RhinoApp.WriteLine("批量智能标注异常：" + e.Message);
                }
                finally { dimBusy = false; }
            };
            // Everything after this happens in Idle callbacks after Run has returned.
            RhinoApp.Idle += onDimIdle;
        }
    }

    /// <summary>批量智能标注面板的几何动作。
    ///
    /// - SaveConfig：把上次选择的图层 + 长宽高开关写到配置文件，下次打开面板自动预填。
    /// - GetOrCreateLayer：按完整路径查找图层，找不到就创建；名字为空时用 "自动标注"。
    /// - PickLayer：让用户点选场景里的任意物件，拾取它的图层作为目标图层。
    /// - Measure：按所选物件的包围盒生成长宽高的 <see cref="LinearDimension"/> 并加入目标图层。
    /// - Delete：框选并批量删除标注；这一步<strong>不会触碰实体</strong>。</summary>
    public static class BatchDimOps
    {
        /// <summary>配置文件路径，供面板读取上次记住的图层 + 长宽高选择。</summary>
        public static readonly string ConfigPath = AcuteIni.PathOf("RhinoBatchDimConfig.txt");

        /// <summary>保存配置，四行分别是：图层；doX；doY；doZ。</summary>
        public static void SaveConfig(string layer, bool doX, bool doY, bool doZ)
        {
            // Write failures are ignored. A null layer is written as an empty line, which Run then
            // treats as "use the current layer".
            try
            {
                File.WriteAllLines(ConfigPath, new[] { layer, doX.ToString(), doY.ToString(), doZ.ToString() });
            }
            catch { }
        }

        /// <summary>获取或创建一个同名图层。</summary>
        public static int GetOrCreateLayer(string name)
        {
            var doc = RhinoDoc.ActiveDoc;

            // Blank or whitespace-only names fall back to a fixed default layer name.
            if (string.IsNullOrWhiteSpace(name))
                name = "自动标注";

            // FindByFullPath returns a negative index when nothing matches, so an existing layer
            // is reused rather than duplicated.
            int idx = doc.Layers.FindByFullPath(name, -1);
            if (idx >= 0) return idx;

            // A missing layer is added with the given text as its full path, parent layers
            // included.
            return doc.Layers.AddPath(name, Color.DodgerBlue);
        }

        /// <summary>让用户点选一个场景物件,返回它所在的完整图层路径。</summary>
        public static string PickLayer()
        {
            var gs = new GetObject();
            gs.SetCommandPrompt("请选择一个物件以拾取其图层");
            gs.SubObjectSelect = false;
            // Only one object is picked; on cancel or any other result the method returns null.
            gs.Get();
            if (gs.CommandResult() == Result.Success)
            {
                // The object's layer index is used to look up the layer, and its full path is
                // returned, matching the paths listed in the panel.
                RhinoObject ro = gs.Object(0).Object();
                if (ro != null)
                    return RhinoDoc.ActiveDoc.Layers[ro.Attributes.LayerIndex].FullPath;
            }
            return null;
        }

        /// <summary>选择场景物件,按包围盒在目标图层上生成长宽高的 LinearDimension。</summary>
        public static void Measure(string layerText, bool doX, bool doY, bool doZ)
        {
            var doc = RhinoDoc.ActiveDoc;

            var go = new GetObject();
            go.SetCommandPrompt("请选择要批量标注长宽高的物件 (支持多选)");
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            // At least one object and no upper limit; members of a group are selected together.
            go.GetMultiple(1, 0);

            if (go.CommandResult() == Result.Success)
            {
                // All dimensions from one run share one undo record, and the finally below closes
                // it even if creation throws.
                uint serial = doc.BeginUndoRecord("批量智能标注");

                try
                {
                    int layerIndex = GetOrCreateLayer(layerText);
                    int count = 0;
                    // The current style's text height drives the scale. A zero or negative value
                    // falls back to 1 so the division below stays finite.
                    double textHeight = doc.DimStyles.Current.TextHeight;
                    if (textHeight <= 0) textHeight = 1.0;

                    foreach (var objRef in go.Objects())
                    {
                        var geom = objRef.Geometry();
                        if (geom == null) continue;

                        var bbox = geom.GetBoundingBox(true);
                        if (!bbox.IsValid) continue;

                        double diagLen = bbox.Diagonal.Length;
                        // Degenerate geometry with an almost zero diagonal gets no dimensions.
                        if (diagLen < 0.0001) continue;

                        // Scale grows with object size. For example, a diagonal of 300 with text
                        // height 2.5 gives 300 / 37.5 = 8, while a diagonal of 0.5 gives about
                        // 0.013, which is clamped up to 0.05. The upper bound is 10000.
                        double globalScale = diagLen / (textHeight * 15.0);
                        if (globalScale < 0.05) globalScale = 0.05;
                        if (globalScale > 10000) globalScale = 10000; 

                        // The text offset is 8% of the diagonal, e.g. 24 for a diagonal of 300,
                        // which places the labels outside the box.
                        double pad = diagLen * 0.08;
                        var attr = doc.CreateDefaultAttributes();
                        attr.LayerIndex = layerIndex;

                        // All three dimensions start at the box's minimum corner and each runs
                        // along one world axis.
                        var min = bbox.Min;

                        // X 轴
                        if (doX)
                        {
                            var ptXMax = new Point3d(bbox.Max.X, min.Y, min.Z); 
                            // An extent of 0.001 or less on this axis creates no dimension, e.g.
                            // the Z extent of a flat curve.
                            if (min.DistanceTo(ptXMax) > 0.001)
                            {
                                // The text point sits below the box in Y, at the middle of the X
                                // span.
                                var textPt = new Point3d((min.X + ptXMax.X) / 2.0, min.Y - pad, min.Z);
                                var dimX = LinearDimension.Create(AnnotationType.Rotated, doc.DimStyles.Current, Plane.WorldXY, Vector3d.XAxis, min, ptXMax, textPt, 0.0);
                                if (dimX != null) 
                                {
                                    dimX.DimensionScale = globalScale; 
                                    doc.Objects.AddLinearDimension(dimX, attr);
                                    count++;
                                }
                            }
                        }

                        // Y 轴
                        if (doY)
                        {
                            var ptYMax = new Point3d(min.X, bbox.Max.Y, min.Z); 
                            if (min.DistanceTo(ptYMax) > 0.001)
                            {
                                // The text point sits left of the box in X, halfway along the Y
                                // span.
                                var textPt = new Point3d(min.X - pad, (min.Y + ptYMax.Y) / 2.0, min.Z);
                                var dimY = LinearDimension.Create(AnnotationType.Rotated, doc.DimStyles.Current, Plane.WorldXY, Vector3d.YAxis, min, ptYMax, textPt, 0.0);
                                if (dimY != null) 
                                {
                                    dimY.DimensionScale = globalScale;
                                    doc.Objects.AddLinearDimension(dimY, attr);
                                    count++;
                                }
                            }
                        }

                        // Z 轴
                        if (doZ)
                        {
                            var ptZMax = new Point3d(min.X, min.Y, bbox.Max.Z); 
                            if (min.DistanceTo(ptZMax) > 0.001)
                            {
                                var textPt = new Point3d(min.X - pad, min.Y, (min.Z + ptZMax.Z) / 2.0);
                                // The Z dimension uses the world ZX plane because its measured
                                // direction, Z, lies in that plane and not in the XY plane.
                                var dimZ = LinearDimension.Create(AnnotationType.Rotated, doc.DimStyles.Current, Plane.WorldZX, Vector3d.ZAxis, min, ptZMax, textPt, 0.0);
                                if (dimZ != null) 
                                {
                                    dimZ.DimensionScale = globalScale;
                                    doc.Objects.AddLinearDimension(dimZ, attr);
                                    count++;
                                }
                            }
                        }
                    }
                    RhinoApp.WriteLine(string.Format("✅ 测量完成！共生成了 {0} 个自适应标注。", count));
                }
                finally
                {
                    doc.EndUndoRecord(serial);
                }

                // Redraw runs only when the selection succeeded.
                doc.Views.Redraw();
            }
        }

        /// <summary>清理当前视口中所有被用户框选到的标注,不影响底层的建模图形。</summary>
        public static void Delete()
        {
            var doc = RhinoDoc.ActiveDoc;

            var go = new GetObject();
            go.SetCommandPrompt("请框选要删除的区域 (脚本将只选中并删除标注，不会伤害实体)");
            // The annotation filter means only annotation objects can be picked, so a window drawn
            // over a model collects its dimensions and leaves the geometry unselected.
            go.GeometryFilter = ObjectType.Annotation;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.GetMultiple(1, 0);

            if (go.CommandResult() == Result.Success)
            {
                uint serial = doc.BeginUndoRecord("批量删除智能标注");
                try
                {
                    int count = 0;
                    foreach (var objRef in go.Objects())
                    {
                        // Each object is deleted quietly, and the count is the number of picked
                        // annotations.
                        doc.Objects.Delete(objRef.ObjectId, true);
                        count++;
                    }
                    RhinoApp.WriteLine(string.Format("🗑\uFE0F 清理完毕！共删除了 {0} 个标注。", count));
                }
                finally
                {
                    doc.EndUndoRecord(serial);
                }

                doc.Views.Redraw();
            }
        }
    }
}
