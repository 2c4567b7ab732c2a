/*
 * Keeps the pending list of object groups in static state shared by the panel and the _AutoFrame
 * command, and turns panel actions into edits of that list, viewport previews and generated
 * frames. Picking adds groups in a prompt loop and keeps every group disjoint from the others.
 * After each list change, AfPanel.PushGroups calls BuildGroupsTsv, which refreshes both the panel
 * table and the conduit's boxes. Generate builds plans, takes a free or clicked origin, applies
 * the plans inside one undo record and then empties the list. EnsureConduit runs at the start of
 * each action so that the document serial and the plane are current.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.AutoFrame
{
    /// <summary>自动图框的活工具：选组 → 待生成组列表 → 框格跟随 → 收尾生成。</summary>
    public static class AfController
    {
        /// <summary>
        /// Groups are stored as object ids, not objects, and are resolved again on every use. The
        /// list index is the panel row number.
        /// </summary>
        static readonly List<List<Guid>> s_groups = new List<List<Guid>>();
        static readonly AfConduit s_conduit = new AfConduit();
        static Plane s_plane = Plane.WorldXY;
        /// <summary>
        /// Zero means no document has been seen yet, so the first SyncDoc call never clears
        /// anything.
        /// </summary>
        static uint s_docSerial = 0;

        /// <summary>文档切换时清掉旧的待生成组（否则新图会把上一张图的框格/组空间算进去）。</summary>
        public static void SyncDoc(RhinoDoc doc)
        {
            if (doc == null) return;
            // The list is cleared only when a different document follows a known one. Repeated
            // calls with the same document keep the groups.
            if (s_docSerial != 0 && s_docSerial != doc.RuntimeSerialNumber)
            {
                s_groups.Clear();
                s_conduit.SelectedIndex = -1;
            }
            s_docSerial = doc.RuntimeSerialNumber;
        }

        public static void EnsureConduit(RhinoDoc doc)
        {
            SyncDoc(doc);
            s_plane = AfEngine.ResolvePlane(doc);
            s_conduit.RefPlane = s_plane;
            s_conduit.Enabled = true;
        }

        public static void CloseConduit(RhinoDoc doc)
        {
            s_conduit.Enabled = false;
            if (doc != null) doc.Views.Redraw();
        }

        /// <summary>
        /// Walks the list backwards so that RemoveAt never shifts entries that have not been
        /// visited yet. Insert(0) keeps the result in the same order as s_groups. A group whose
        /// objects are all gone is removed from s_groups for good. A partly deleted group is kept
        /// with only its surviving objects.
        /// </summary>
        public static List<List<RhinoObject>> ResolveLiveGroups(RhinoDoc doc)
        {
            var live = new List<List<RhinoObject>>();
            for (int i = s_groups.Count - 1; i >= 0; i--)
            {
                var objs = s_groups[i].Select(id => doc.Objects.FindId(id))
                    .Where(o => o != null && !o.IsDeleted).ToList();
                if (objs.Count == 0) s_groups.RemoveAt(i);
                else live.Insert(0, objs);
            }
            return live;
        }

        /// <summary>面板「待生成截图」用的制表文本（行号 \t 对象数 \t 原始尺寸 \t 纸张 \t 比例，保持列表顺序）。</summary>
        public static string BuildGroupsTsv(RhinoDoc doc, AfOpt opt)
        {
            // This call also prunes dead groups from s_groups, so row numbers can shift after it.
            var live = ResolveLiveGroups(doc);
            // The boxes are cleared before the early return, so an empty list also clears the
            // viewport preview.
            s_conduit.GroupBoxes.Clear();
            s_conduit.GroupScales.Clear();
            if (live.Count == 0) return "";
            double gap, bw;
            List<AfEngine.GroupPlan> plans = AfEngine.BuildPlans(live, s_plane, opt, out gap, out bw);
            double zSum = 0; int zCnt = 0;
            var sb = new StringBuilder();
            for (int g = 0; g < plans.Count; g++)
            {
                var p = plans[g];
                s_conduit.GroupBoxes.Add(p.SrcBox);
                s_conduit.GroupScales.Add(p.ScaleK);
                // Only the first object of each group sets the height, and the heights are
                // averaged. For example, groups at distances 0 and 10 from the plane give Z = 5.
                var bbox = p.Objs[0].Geometry.GetBoundingBox(true);
                if (bbox.IsValid) { zSum += s_plane.DistanceTo(bbox.Center); zCnt++; }
                // Width >= height is marked landscape, so a square sheet is labelled landscape.
                string paperName = AfOpt.PaperName(opt.PaperKind, p.PaperW, p.PaperH) + (p.PaperW >= p.PaperH ? " 横" : " 竖");
                // InvariantCulture keeps '.' as the decimal separator. With "0.#", 420.0 prints as
                // "420" and 12.34 prints as "12.3".
                string sizeText = string.Format(CultureInfo.InvariantCulture, "{0:0.#} × {1:0.#}", p.SrcBox.W, p.SrcBox.H);
                // Each row holds the 1-based number, the object count, the size, the paper and the
                // scale, separated by tabs and ending in '\n'.
                sb.Append(g + 1).Append('\t').Append(p.Objs.Count).Append('\t')
                  .Append(sizeText).Append('\t').Append(paperName).Append('\t')
                  .Append(AfGeom.FormatScaleText(p.ScaleK)).Append('\n');
            }
            if (zCnt > 0) s_conduit.Z = zSum / zCnt;
            return sb.ToString();
        }

        /// <summary>面板打开时的首组：沿用预选对象。成功返回 true。</summary>
        public static bool TryIngestPreselected(RhinoDoc doc)
        {
            // The preselection becomes a new group only if something is selected. It is added
            // after any existing groups, not in place of them.
            var objs = doc.Objects.GetSelectedObjects(false, false).Where(o => o != null && !o.IsDeleted).ToList();
            if (objs.Count == 0) return false;
            // Objects already in a group are dropped, so the same id is never stored in two
            // groups.
            var used = new HashSet<Guid>(s_groups.SelectMany(g => g));
            var firstGroup = AfEngine.ExpandSmartMarks(doc, objs).Where(o => !used.Contains(o.Id)).ToList();
            if (firstGroup.Count == 0) return false;
            s_groups.Add(firstGroup.Select(o => o.Id).ToList());
            doc.Objects.UnselectAll();
            return true;
        }

        /// <summary>_AutoFrame 命令里执行面板动作：选组、生成，其余交给 HandleFastUiAction。</summary>
        public static void RunAction(RhinoDoc doc, int action, AutoFrameNative.AutoFrameIO io)
        {
            // Option values are read from the panel snapshot on every action, so the most recent
            // panel settings always apply.
            EnsureConduit(doc);
            AfOpt opt = AfOpt.FromIO(io);

            if (action == (int)AfPanel.PanelAction.PickOne || action == (int)AfPanel.PanelAction.PickRestart)
            {
                // The restart is pushed to the panel and redrawn before the prompt, so the table
                // and viewports show the empty list while the user picks.
                if (action == (int)AfPanel.PanelAction.PickRestart)
                {
                    s_groups.Clear();
                    s_conduit.SelectedIndex = -1;
                    AfPanel.PushGroups(doc, opt);
                    doc.Views.Redraw();
                }

                // This set is captured by the geometry filter below and updated inside the loop,
                // so objects grouped earlier in this session cannot be picked again.
                var used = new HashSet<Guid>(s_groups.SelectMany(g => g));
                int added = 0;
                while (true)
                {
                    int nextNo = s_groups.Count + 1;
                    var gp = new GetObject();
                    gp.SetCommandPrompt(string.Format("自动图框：框选第 {0} 组对象（已选 {1} 组；直接回车完成选组）", nextNo, s_groups.Count));
                    gp.GroupSelect = true; gp.SubObjectSelect = false;
                    // AcceptNothing lets Enter end the loop. Preselected objects are not taken as
                    // a pick.
                    gp.AcceptNothing(true);
                    gp.EnablePreSelect(false, true);
                    gp.SetCustomGeometryFilter((rhObj, geom, ci) => rhObj != null && !used.Contains(rhObj.Id));
                    // The undo option is offered only when a group exists; -1 marks that no option
                    // was added.
                    int undoIdx = s_groups.Count > 0 ? gp.AddOption("撤销上组") : -1;

                    // At least one object is required, and 0 means there is no upper limit.
                    GetResult res = gp.GetMultiple(1, 0);
                    if (res == GetResult.Option)
                    {
                        var op = gp.Option();
                        // Undo removes the last group even if it was added in an earlier run.
                        // added is only decremented while it is positive, so the closing message
                        // never reports a negative count.
                        if (op != null && undoIdx > 0 && op.Index == undoIdx && s_groups.Count > 0)
                        {
                            var last = s_groups[s_groups.Count - 1];
                            s_groups.RemoveAt(s_groups.Count - 1);
                            foreach (var id in last) used.Remove(id);
                            if (added > 0) added--;
                            // The new last row is selected, or -1 when the list is now empty.
                            s_conduit.SelectedIndex = s_groups.Count - 1;
                            AfPanel.PushGroups(doc, opt);
                            doc.Views.Redraw();
                        }
                        continue;
                    }
                    // Any result other than an object pick, such as Enter or Escape, ends the
                    // loop. Groups added so far are kept.
                    if (res == GetResult.Nothing || res != GetResult.Object || gp.ObjectCount == 0) break;

                    var picked = new List<RhinoObject>(gp.ObjectCount);
                    for (int i = 0; i < gp.ObjectCount; i++)
                    {
                        var o0 = gp.Object(i).Object();
                        if (o0 != null && !o0.IsDeleted && !used.Contains(o0.Id)) picked.Add(o0);
                    }
                    // The expanded set is filtered against used again so groups stay disjoint. If
                    // nothing new remains, the prompt repeats without adding a group.
                    var group = AfEngine.ExpandSmartMarks(doc, picked).Where(o => !used.Contains(o.Id)).ToList();
                    if (group.Count == 0) continue;
                    var ids = group.Select(o => o.Id).ToList();
                    // used is updated before the next prompt so the filter excludes this group at
                    // once.
                    foreach (var id in ids) used.Add(id);
                    s_groups.Add(ids);
                    added++;
                    s_conduit.SelectedIndex = s_groups.Count - 1;
                    doc.Objects.UnselectAll();
                    AfPanel.PushGroups(doc, opt);
                    doc.Views.Redraw();
                }
                string msg = added > 0
                    ? string.Format("已添加 {0} 组对象（当前共 {1} 个图框，可继续添加或点下方生成）。", added, s_groups.Count)
                    : string.Format("选组结束（当前共 {0} 个图框）。", s_groups.Count);
                AfPanel.Status(msg, false);
                RhinoApp.WriteLine("自动图框：" + msg);
                return;
            }

            if (action == (int)AfPanel.PanelAction.Generate)
            {
                var live = ResolveLiveGroups(doc);
                if (live.Count == 0)
                {
                    AfPanel.Status("请先框选至少一组对象。", true);
                    return;
                }
                double bw, bh;
                // bw and bh come back as the overall width and height of the whole layout. They
                // are used for the free-spot search and the prompt text.
                List<AfEngine.GroupPlan> plans = AfEngine.BuildPlans(live, s_plane, opt, out bw, out bh);

                // The grouped objects themselves are excluded, so they never count as obstacles to
                // their own frames.
                var excludeIds = new HashSet<Guid>(live.SelectMany(g => g).Select(o => o.Id));
                var bboxAll = BoundingBox.Empty;
                // bboxAll is the world-space union of every group. It is projected onto the plane
                // as the selection area, and its center also gives the preview height.
                foreach (var g in live) foreach (var o in g) bboxAll.Union(o.Geometry.GetBoundingBox(true));
                AfGeom.Rect2d selUnion = AfGeom.ProjectBox(bboxAll, s_plane);
                List<AfGeom.Rect2d> avoid = AfEngine.CollectObstacles(doc, s_plane, excludeIds, opt.CopySource);

                // The gap is the mean of each frame's shorter side times GapRatio, with the ratio
                // at least 0.02 and the result at least 10. For frames 420×297 and 594×420 with a
                // ratio of 0.01: the mean is 358.5, times 0.02 gives 7.17, which is raised to 10.
                double avgDim = plans.Average(p => Math.Min(p.FrameW, p.FrameH));
                double gapPx = Math.Max(10, avgDim * Math.Max(0.02, opt.GapRatio));
                // The automatic origin is always computed. In click mode it is still used when the
                // user presses Enter.
                Point2d origin = AfGeom.FindFreeOrigin(selUnion, avoid, bw, bh, gapPx);

                if (opt.PlaceMode == 1)
                {
                    double zPreview = bboxAll.IsValid ? s_plane.DistanceTo(bboxAll.Center) : 0;
                    var gp = new GetPoint();
                    gp.SetCommandPrompt(string.Format("点击指定图框摆放位置（左下角，整体 {0:0.#} × {1:0.#}，回车用自动空位）", bw, bh));
                    gp.AcceptNothing(true);
                    // The cursor is projected to plane parameters and treated as the bottom-left
                    // of the whole layout. Each plan is offset by its LocalPos and drawn as a
                    // FrameW×FrameH rectangle.
                    gp.DynamicDraw += (_, e) =>
                    {
                        double lu, lv;
                        s_plane.ClosestParameter(e.CurrentPoint, out lu, out lv);
                        var col = Color.FromArgb(0, 140, 235);
                        foreach (var p in plans)
                        {
                            double u0 = lu + p.LocalPos.X, v0 = lv + p.LocalPos.Y;
                            var q = new[] {
                                s_plane.PointAt(u0, v0, zPreview), s_plane.PointAt(u0 + p.FrameW, v0, zPreview),
                                s_plane.PointAt(u0 + p.FrameW, v0 + p.FrameH, zPreview), s_plane.PointAt(u0, v0 + p.FrameH, zPreview), s_plane.PointAt(u0, v0, zPreview) };
                            e.Display.DrawPolyline(q, col, 2);
                            e.Display.Draw2dText(string.Format("#{0} {1}", p.Index + 1, AfGeom.FormatScaleText(p.ScaleK)), col, q[3], false, 14);
                        }
                    };
                    // A point replaces the origin and Nothing keeps the automatic one. Any other
                    // result, such as Escape, returns before the model is touched.
                    GetResult placeRes = gp.Get();
                    if (placeRes == GetResult.Point)
                    {
                        double lu, lv;
                        s_plane.ClosestParameter(gp.Point(), out lu, out lv);
                        origin = new Point2d(lu, lv);
                    }
                    else if (placeRes != GetResult.Nothing)
                    {
                        AfPanel.Status("已取消指定摆放位置。", false);
                        return;
                    }
                }

                // All placed frames share one undo record, so a single undo removes them together.
                // finally closes the record even if ApplyPlans throws.
                uint undoRec = doc.BeginUndoRecord("自动图框");
                try
                {
                    var placedIds = AfEngine.ApplyPlans(doc, s_plane, origin, plans, opt);
                    doc.Objects.UnselectAll();
                    foreach (var id in placedIds) doc.Objects.Select(id, true, true);
                    // The list is cleared only after ApplyPlans returns. If it throws, the groups
                    // stay for another try.
                    s_groups.Clear();
                    s_conduit.SelectedIndex = -1;
                    AfPanel.PushGroups(doc, opt);
                    doc.Views.Redraw();
                    string scales = string.Join("、", plans.Select(p => "#" + (p.Index + 1) + "=" + AfGeom.FormatScaleText(p.ScaleK)));
                    string msg = string.Format("已生成 {0} 个图框（{1}，比例：{2}），可直接用「批量打印」导出 PDF。",
                        plans.Count, opt.PlaceMode == 0 ? "自动位置" : "指定位置", scales);
                    AfPanel.Status(msg, false);
                    RhinoApp.WriteLine("自动图框：" + msg);
                }
                finally { doc.EndUndoRecord(undoRec); }
                return;
            }

            // Every remaining action code is forwarded, including codes that neither handler
            // recognises, which then do nothing.
            HandleFastUiAction(doc, action, io);
        }

        /// <summary>不改模型几何的面板操作：选行、聚焦、刷新、排序、移除、清空。</summary>
        public static void HandleFastUiAction(RhinoDoc doc, int action, AutoFrameNative.AutoFrameIO io)
        {
            // This method can also be called straight from the Idle handler without going through
            // RunAction, so it refreshes the conduit state itself.
            EnsureConduit(doc);
            AfOpt opt = AfOpt.FromIO(io);

            if (action == (int)AfPanel.PanelAction.SelectRow)
            {
                // An out-of-range row, such as -1, clears the highlight.
                s_conduit.SelectedIndex = io.selectedRow >= 0 && io.selectedRow < s_groups.Count ? io.selectedRow : -1;
                doc.Views.Redraw();
                return;
            }
            if (action == (int)AfPanel.PanelAction.ZoomRow)
            {
                int row = io.selectedRow;
                if (row < 0 || row >= s_groups.Count) return;
                s_conduit.SelectedIndex = row;
                var view = doc.Views.ActiveView;
                if (view != null)
                {
                    var box = BoundingBox.Empty;
                    foreach (var id in s_groups[row])
                    {
                        var o = doc.Objects.FindId(id);
                        if (o != null && !o.IsDeleted) box.Union(o.Geometry.GetBoundingBox(true));
                    }
                    if (box.IsValid)
                    {
                        // The padding is 10% of the box diagonal, with a minimum of 10. A diagonal
                        // of 50 gives 10, and a diagonal of 300 gives 30.
                        double pad = Math.Max(box.Diagonal.Length * 0.1, 10);
                        box.Inflate(pad);
                        view.MainViewport.ZoomBoundingBox(box);
                        doc.Views.Redraw();
                    }
                }
                return;
            }
            if (action == (int)AfPanel.PanelAction.Refresh)
            {
                AfPanel.PushGroups(doc, opt);
                doc.Views.Redraw();
                return;
            }
            if (action == (int)AfPanel.PanelAction.MoveUp)
            {
                int row = io.selectedRow;
                // Row 0 cannot move up. The highlight moves with the row so the same group stays
                // selected.
                if (row > 0 && row < s_groups.Count)
                {
                    var tmp = s_groups[row];
                    s_groups[row] = s_groups[row - 1];
                    s_groups[row - 1] = tmp;
                    s_conduit.SelectedIndex = row - 1;
                    AfPanel.PushGroups(doc, opt);
                    doc.Views.Redraw();
                }
                return;
            }
            if (action == (int)AfPanel.PanelAction.MoveDown)
            {
                int row = io.selectedRow;
                if (row >= 0 && row < s_groups.Count - 1)
                {
                    var tmp = s_groups[row];
                    s_groups[row] = s_groups[row + 1];
                    s_groups[row + 1] = tmp;
                    s_conduit.SelectedIndex = row + 1;
                    AfPanel.PushGroups(doc, opt);
                    doc.Views.Redraw();
                }
                return;
            }
            if (action == (int)AfPanel.PanelAction.RemoveSelected)
            {
                var rows = new List<int>();
                // rowOrder may list several rows separated by tabs, commas or spaces. Parts that
                // are not numbers are skipped.
                foreach (string part in (io.rowOrder ?? "").Split(new[] { '\t', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int r;
                    if (int.TryParse(part, out r)) rows.Add(r);
                }
                // Only when no rows are listed does the single selected row stand in.
                if (rows.Count == 0 && io.selectedRow >= 0 && io.selectedRow < s_groups.Count) rows.Add(io.selectedRow);
                // Rows are removed in descending order so earlier removals do not shift later
                // targets, and Distinct stops a row being removed twice. For "1,3,1", row 3 is
                // removed, then row 1.
                foreach (int r in rows.Distinct().OrderByDescending(x => x))
                {
                    if (r >= 0 && r < s_groups.Count) s_groups.RemoveAt(r);
                }
                // The highlight is clamped to the new last row. A selectedRow of -1 stays -1.
                s_conduit.SelectedIndex = s_groups.Count > 0 ? Math.Min(io.selectedRow, s_groups.Count - 1) : -1;
                AfPanel.PushGroups(doc, opt);
                doc.Views.Redraw();
                AfPanel.Status(string.Format("已移除选中分组（剩余 {0} 组）。", s_groups.Count), false);
                return;
            }
            if (action == (int)AfPanel.PanelAction.ClearList)
            {
                s_groups.Clear();
                s_conduit.SelectedIndex = -1;
                AfPanel.PushGroups(doc, opt);
                doc.Views.Redraw();
                AfPanel.Status("已清空待生成列表。", false);
            }
        }
    }
}
