/*
 * Resizes chosen objects by their bounding boxes along world X, Y and Z. Values from a native
 * modeless panel can set all axes at once, or a step can nudge one axis at a time. Run loads saved
 * settings into the panel, and an Idle handler then polls it. A nudge request copies the panel
 * values into the shared settings, saves them and scales the selection on one axis, while apply or
 * close ends polling. Both paths turn each object's box into scale factors and scale about an
 * anchor of that box inside one undo record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Acute.Cmd.BatchSetXYZ;

namespace Acute.Cmd.BatchSetXYZ
{
    internal static class Entry
    {
        /// <summary>
        /// Tolerance below which a size, step or target counts as zero.
        /// </summary>
        private const double Eps = RhinoMath.ZeroTolerance;

        /// <summary>
        /// 批量修改 XYZ 尺寸。
        ///
        /// 用 ShowResizeXyzDialogModeless 打开非模态参数面板，
        /// 在 Idle 里轮询：面板的微调请求按当前参数只改一个轴；
        /// 应用时按面板设置批量缩放所选图形。不跨线程摸 UI。
        /// </summary>
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                RhinoApp.WriteLine("未找到当前 Rhino 文档。");
                return;
            }

            BatchResizeXyzSettings settings = BatchResizeXyzSettings.Load();
            // The panel starts from the last saved settings, and the same settings object is later
            // updated from the panel and saved again.
            ResizeXyzNative.ResizeXyzIO io = ResizeXyzNative.FromSettings(settings);

            string err;
            if (!ResizeXyzNative.EnsureLoaded(out err))
            {
                Dialogs.ShowMessage(err, "批量修改 XYZ 尺寸");
                return;
            }

            int status;
            try
            {
                status = ResizeXyzNative.ShowResizeXyzDialogModeless(ref io);
            }
            catch (Exception ex)
            {
                Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "批量修改 XYZ 尺寸");
                return;
            }
            if (status == 1)
            {
                RhinoApp.WriteLine("批量修改 XYZ 尺寸：面板已在打开状态。");
                return;
            }
            if (status != 0)
            {
                RhinoApp.WriteLine("批量修改 XYZ 尺寸：面板打开失败。");
                return;
            }

            // Skips polling while a nudge or apply, which may wait in a pick prompt, is still
            // running.
            bool xyzBusy = false;
            EventHandler onXyzIdle = null;
            onXyzIdle = (sender, ev) =>
            {
                if (xyzBusy) return;

                ResizeXyzNative.ResizeXyzIO nio = default(ResizeXyzNative.ResizeXyzIO);
                int nAxis = -1;
                int nr;
                // Nudge requests are checked before the regular poll; an axis outside 0..2 falls
                // through to that poll.
                try { nr = ResizeXyzNative.ResizeXyzDialogTakeNudge(ref nio, ref nAxis); }
                catch { RhinoApp.Idle -= onXyzIdle; return; }
                if (nr == 1 && nAxis >= 0 && nAxis <= 2)
                {
                    // 以当前面板参数为准（边框输入的增量要实时生效即刻 Nudge）。
                    // 做 Transform 前先落盘一次，省得一个会话就卡死时丢了本次窗口的改动。
                    ResizeXyzNative.ToSettings(nio, settings);
                    settings.Save();
                    xyzBusy = true;
                    try { DoNudge(doc, settings, nAxis); }
                    catch (Exception e) { RhinoApp.WriteLine("批量修改 XYZ 尺寸异常：" + e.Message); }
                    finally { xyzBusy = false; }
                    // Returning here keeps the handler attached, so the panel can send further
                    // nudges.
                    return;
                }

                ResizeXyzNative.ResizeXyzIO r = default(ResizeXyzNative.ResizeXyzIO);
                // action starts at 1, so a poll that leaves it unchanged reads as close rather
                // than apply.
                int action = 1;
                int pr;
                try { pr = ResizeXyzNative.ResizeXyzDialogPoll(ref r, ref action); }
                catch { RhinoApp.Idle -= onXyzIdle; return; }
                if (pr == 0) return;
                // Any nonzero poll result ends the session, whether it applies, closes or cancels.
                RhinoApp.Idle -= onXyzIdle;

                // 面板关闭（action == 1）时也把面板里的最新值写一次
                if (pr == 1 && action == 1) { ResizeXyzNative.ToSettings(r, settings); settings.Save(); }

                // Only result 1 with action 0 applies. Everything else is reported as cancelled,
                // after the close case has saved.
                if (pr != 1 || action != 0)
                {
                    RhinoApp.WriteLine("批量修改 XYZ 尺寸：已取消。");
                    return;
                }

                ResizeXyzNative.ToSettings(r, settings);
                settings.Save();

                xyzBusy = true;
                try { DoApply(doc, settings); }
                catch (Exception e) { RhinoApp.WriteLine("批量修改 XYZ 尺寸异常：" + e.Message); }
                finally { xyzBusy = false; }
            };
            RhinoApp.Idle += onXyzIdle;
        }

        /// <summary>面板微调请求触发的动作：按增减量改 X/Y/Z 中的一个轴
        /// （等比时三轴按同一比例缩放）。</summary>
        private static void DoNudge(RhinoDoc doc, BatchResizeXyzSettings settings, int axis)
        {
            double step = settings.Step;
            if (Math.Abs(step) <= Eps)
            {
                RhinoApp.WriteLine("批量修改 XYZ 尺寸：增减量是 0，没什么可改的。");
                return;
            }

            string axisName = axis == 0 ? "X" : (axis == 1 ? "Y" : "Z");

            // 当前选中的图形；没选就让用户选择。
            var selected = doc.Objects.GetSelectedObjects(false, false)
                              .Where(o => o != null && !o.IsDeleted).Select(o => o.Id).Distinct().ToList();
            // The current selection, without lights or grips and deduplicated by id, is used
            // first; the user is prompted only when it is empty.
            if (selected.Count == 0)
            {
                var go = new GetObject();
                go.SetCommandPrompt("选择要微调 " + axisName + " 尺寸的图形");
                go.EnablePreSelect(true, true);
                go.EnableClearObjectsOnEntry(false);
                go.DeselectAllBeforePostSelect = false;
                go.SubObjectSelect = false;
                go.GroupSelect = true;
                go.GetMultiple(1, 0);
                if (go.CommandResult() != Result.Success) return;
                selected = go.Objects().Select(x => x.ObjectId).Distinct().ToList();
            }
            if (selected.Count == 0) return;

            uint undoRecord = doc.BeginUndoRecord("微调 " + axisName + " 尺寸");
            int applied = 0, skipped = 0;
            List<Guid> changed = new List<Guid>();
            try
            {
                foreach (Guid id in selected)
                {
                    RhinoObject obj = doc.Objects.FindId(id);
                    // Objects that vanished since selection are passed over without being counted
                    // as skipped.
                    if (obj == null || obj.IsDeleted || obj.Geometry == null)
                        continue;

                    // GetBoundingBox(true) gives a tight world-aligned box, so sizes are extents
                    // along the world axes.
                    BoundingBox bbox = obj.Geometry.GetBoundingBox(true);
                    if (!bbox.IsValid) { skipped++; continue; }

                    double cur = axis == 0 ? bbox.Max.X - bbox.Min.X
                              : (axis == 1 ? bbox.Max.Y - bbox.Min.Y : bbox.Max.Z - bbox.Min.Z);
                    // A flat extent on the chosen axis gives no ratio to scale by, so the object
                    // is skipped.
                    if (cur <= Eps) { skipped++; continue; }

                    // For example, an X extent of 100 with step -5 gives target 95 and ratio 0.95;
                    // with Uniform all axes scale by 0.95, otherwise only X does. A step of -120
                    // gives -20, so the object is skipped rather than mirrored.
                    double target = cur + step;
                    if (target <= Eps) { skipped++; continue; }

                    double ratio = target / cur;
                    double[] sc = new double[] { 1.0, 1.0, 1.0 };
                    if (settings.Uniform) { sc[0] = ratio; sc[1] = ratio; sc[2] = ratio; }
                    else sc[axis] = ratio;

                    Plane plane = Plane.WorldXY;
                    // The plane keeps the world axes and only moves its origin to the anchor, so
                    // that point stays fixed while the axes scale.
                    plane.Origin = ResolveAnchor(bbox, settings.AnchorMode);
                    Transform xf = Transform.Scale(plane, sc[0], sc[1], sc[2]);
                    if (!xf.IsValid) { skipped++; continue; }

                    // Transform with deleteOriginal replaces the object and returns the new
                    // object's id; Guid.Empty counts as skipped.
                    Guid nid = doc.Objects.Transform(id, xf, true);
                    if (nid != Guid.Empty) { applied++; changed.Add(nid); }
                    else skipped++;
                }
            }
            finally { doc.EndUndoRecord(undoRecord); }

            // New ids are reselected so the next nudge, which starts from the current selection,
            // acts on the same objects.
            if (changed.Count > 0)
            {
                doc.Objects.UnselectAll();
                foreach (var nid in changed) doc.Objects.Select(nid, true);
            }
            doc.Views.Redraw();
            // The step is shown with up to three decimals and a plus sign when it is non-negative,
            // e.g. +2.5.
            RhinoApp.WriteLine("微调 " + axisName + " " +
                               (step >= 0 ? "+" : "") + step.ToString("0.###") + "：已改 " +
                               applied + " 个图形。" + (skipped > 0 ? " 跳过 " + skipped + " 个。" : ""));
        }

        /// <summary>
        /// Prompts for objects, accepting a preselection, then scales each one toward the sizes
        /// from ComputeScales about the configured anchor, all in one undo record. Unlike DoNudge,
        /// it does not reselect the results.
        /// </summary>
        private static void DoApply(RhinoDoc doc, BatchResizeXyzSettings settings)
        {
            var go = new GetObject();
            go.SetCommandPrompt("选择要批量修改 XYZ 尺寸的图形");
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success)
                return;

            var ids = go.Objects().Select(x => x.ObjectId).Distinct().ToList();
            if (ids.Count == 0) return;

            uint undoRecord = doc.BeginUndoRecord("批量修改 XYZ 尺寸");
            int applied = 0, skipped = 0;
            try
            {
                foreach (Guid id in ids)
                {
                    RhinoObject obj = doc.Objects.FindId(id);
                    if (obj == null || obj.IsDeleted || obj.Geometry == null)
                        continue;

                    BoundingBox bbox = obj.Geometry.GetBoundingBox(true);
                    if (!bbox.IsValid) { skipped++; continue; }

                    double[] size = new double[] {
                        bbox.Max.X - bbox.Min.X,
                        bbox.Max.Y - bbox.Min.Y,
                        bbox.Max.Z - bbox.Min.Z,
                    };

                    // Null means an enabled axis is flat, its target is not positive, or no axis
                    // is enabled.
                    double[] scales = ComputeScales(settings, size);
                    if (scales == null) { skipped++; continue; }

                    Plane plane = Plane.WorldXY;
                    plane.Origin = ResolveAnchor(bbox, settings.AnchorMode);
                    Transform xf = Transform.Scale(plane, scales[0], scales[1], scales[2]);
                    if (!xf.IsValid) { skipped++; continue; }

                    Guid newId = doc.Objects.Transform(id, xf, true);
                    if (newId != Guid.Empty) applied++;
                    else skipped++;
                }
            }
            finally { doc.EndUndoRecord(undoRecord); }

            doc.Views.Redraw();
            RhinoApp.WriteLine("已修改 " + applied + " 个图形。" + (skipped > 0 ? " 跳过 " + skipped + " 个。" : ""));
        }

        /// <summary>
        /// 按设置算出三轴的缩放比例；失败（任一启用轴的当前尺寸接近 0 / 目标尺寸无效）返回 null。
        /// </summary>
        internal static double[] ComputeScales(BatchResizeXyzSettings st, double[] size)
        {
            bool[] use = new bool[]  { st.UseX, st.UseY, st.UseZ };
            double[] param = new double[] { st.X, st.Y, st.Z };
            double[] s = new double[]  { 1.0, 1.0, 1.0 };
            double first = 1.0;
            bool any = false;

            for (int i = 0; i < 3; i++)
            {
                if (!use[i]) continue;

                if (size[i] <= Eps) return null;
                double target = (st.Mode == 1) ? (size[i] + param[i]) : (param[i]);
                if (target <= Eps) return null;

                s[i] = target / size[i];
                if (!any) { first = s[i]; any = true; }
            }

            if (!any) return null;

            // Uniform fills only the disabled axes with the first enabled ratio, and enabled axes
            // keep their own. With X and Y enabled the result is sx, sy, sx.
            if (st.Uniform)
            {
                for (int i = 0; i < 3; i++)
                    if (!use[i]) s[i] = first;
            }
            return s;
        }

        /// <summary>包围盒锚点：中心 / 最小角 / 最大角。</summary>
        internal static Point3d ResolveAnchor(BoundingBox bbox, string mode)
        {
            // Matching is case-sensitive; any other value, including null, gives the box centre.
            switch (mode)
            {
                case "Min": return bbox.Min;
                case "Max": return bbox.Max;
                default:    return bbox.Center;
            }
        }
    }
}
