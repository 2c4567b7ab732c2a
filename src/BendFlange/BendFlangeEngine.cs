/*
 * Turns the user's picked brep edges, whole surfaces or surfaces, and flat curves into
 * straight-lofted flange strips, one per edge or curve segment, and writes them back into the
 * document inside a single undo record. Run drives the whole flow. It turns each selection into a
 * Task holding an untrimmed Axis, a base plane and an outward direction. After the options are
 * read, the bend range T0/T1 on each Task is narrowed in a fixed order: first corner trim, then
 * relief shrink. Only then are the flanges lofted and mitered, which both read that narrowed
 * range. Finally, source breps with relief slots cut out are joined with their flanges, and the
 * settings are kept in a key=value file between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.BendFlange
{
    /// <summary>
    /// 折弯边：选中面的边/整个曲面/轮廓曲线，沿每条边竖起一片等宽弯边，角度按需打。
    /// </summary>
    public static class BendFlangeEngine
    {
        /// <summary>
        /// Lower limit on the effective flange height after thickness compensation; anything
        /// smaller aborts the command before the document is touched.
        /// </summary>
        private const double kMinHeight = 0.05;
        /// <summary>
        /// Cap on the number of bend tasks; it is checked before each selected object and before
        /// each naked edge of a whole brep.
        /// </summary>
        private const int kMaxEdges = 4000;

        /// <summary>
        /// Steps must run in this order: collect tasks, read options, find corners on the untrimmed
        /// axes, trim corners, add reliefs, build flanges, miter, then commit. Each later step
        /// reads the T0/T1 and Flange values left by the earlier ones.
        /// </summary>
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            double tol = doc.ModelAbsoluteTolerance;

            // ---------- 1. 选对象：曲面 & 整个曲面 & 曲线 ----------
            var go = new GetObject();
            go.SetCommandPrompt("选择要折边的曲面/边/曲线 (选整个曲面 = 折它的所有外边)");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.PolysrfFilter
                              | Rhino.DocObjects.ObjectType.Curve;
            // Sub-object selection is what lets a single brep edge arrive as oref.Edge(), which
            // the loop below checks before anything else.
            go.SubObjectSelect = true;
            go.GroupSelect = true;
            go.AcceptNothing(false);
            // At least one object is required with no upper limit; cancelling or any other result
            // leaves without changing the document.
            if (go.GetMultiple(1, 0) != Rhino.Input.GetResult.Object) return;

            // ---------- 2. 把选中物归一为「面的边（折弯线）」的任务 ----------
            var breps = new List<Brep>();            // 每个来源实体各一份，最后整体取回去
            // breps, srcIds and attrs are parallel lists indexed by slot; a Task's SrcIndex points
            // into them, and -1 means the task came from a free curve.
            var srcIds = new List<Guid>();           // 来源物件 id
            var attrs = new List<ObjectAttributes>();
            // Maps a document object id to its slot, so several edges picked from the same object
            // share one working copy and are joined back into one result.
            var slotOf = new Dictionary<Guid, int>();
            var tasks = new List<Task>();
            // Curve ids are stored once each and only deleted in step 6e when DeleteSrc is on.
            var selectedCurveIds = new List<Guid>();

            for (int i = 0; i < go.ObjectCount; i++)
            {
                // Stops taking further objects once the cap is reached; tasks already collected
                // are kept.
                if (tasks.Count >= kMaxEdges) break;
                ObjRef oref = go.Object(i);

                // Checks run in a fixed order: a picked edge first, then a whole brep or surface,
                // then a curve. The first match wins and the object is not looked at again.
                BrepEdge subEdge = oref.Edge();
                if (subEdge != null)                                       // 子物件：面的这条边
                {
                    if (subEdge.Brep != null)
                    {
                        // EnsureSlot stores a duplicate of subEdge.Brep, so subEdge.EdgeIndex
                        // addresses the same edge on breps[slot].
                        int slot = EnsureSlot(subEdge.Brep, oref, slotOf, breps, srcIds, attrs, doc);
                        AddEdgeTask(tasks, breps[slot], subEdge.EdgeIndex, srcIds[slot], slot, tol);
                    }
                    continue;
                }
                // A single surface is turned into a one-face brep so that it follows the same
                // naked-edge path as a polysurface.
                Brep whole = oref.Brep() ?? (oref.Surface() != null ? oref.Surface().ToBrep() : null);
                if (whole != null)                                         // 整个实体：所有外边
                {
                    int slot = EnsureSlot(whole, oref, slotOf, breps, srcIds, attrs, doc);
                    var b = breps[slot];
                    foreach (BrepEdge e in b.Edges)
                    {
                        if (tasks.Count >= kMaxEdges) break;
                        // Only naked edges (one adjacent face) get a flange; interior seams
                        // between joined faces are skipped.
                        if (e.Valence != EdgeAdjacency.Naked) continue;   // 只折裸边
                        AddEdgeTask(tasks, b, e.EdgeIndex, srcIds[slot], slot, tol);
                    }
                    continue;
                }
                Curve crv = oref.Curve();
                if (crv != null)                                           // 曲线物件
                {
                    if (oref.ObjectId != Guid.Empty && !selectedCurveIds.Contains(oref.ObjectId)) selectedCurveIds.Add(oref.ObjectId);
                    // Curve tasks get slot -1, so they never match a source brep in step 6.
                    AddCurveTasks(tasks, crv, doc, tol);
                }
            }

            // Reached when surfaces had no usable planar naked edges, or when every curve segment
            // was rejected.
            if (tasks.Count == 0)
            {
                RhinoApp.WriteLine("Acute: 没有可折的边 —— 选中的曲面没有裸边, 或曲线不是平面曲线。");
                return;
            }

            // ---------- 3. 参数面板 ----------
            var opt = LoadOpt();
            // Longest untrimmed axis among all tasks, passed only to the dialog.
            double longest = tasks.Max(t => t.Axis.GetLength());
            // Returns false on cancel, or when the dialog's save-only result is chosen; in both
            // cases nothing is built.
            if (!AskOptions(ref opt, tasks.Count, longest)) return;
            SaveOpt(opt);
            // 高度基准: 0=外形尺寸(折完与输入一样大) 1=内侧净高(上沿比输入大 h/tan) 2=已扣板厚(折完的面=输入那张面)
            double angle = Clamp(opt.Angle, 1.0, 179.0);
            // phi is the supplement of the inside angle in radians: at 90° phi is 90°, at 135° it
            // is 45°, and at 60° it is 120°.
            double phi = (180.0 - angle) * Math.PI / 180.0;
            // Thickness divided by tan(half the angle), floored at 1e-6 in the divisor. Example:
            // thickness 2 at 90° gives 2 / tan 45° = 2; at 60° it gives 2 / tan 30° ≈ 3.46.
            double pitch = opt.Thickness / Math.Max(Math.Tan(angle * Math.PI / 360.0), 1e-6);
            // With Height 20 and pitch 2: base 0 keeps 20, base 1 gives 22, and base 2 gives 18.
            double h = opt.HeightBase == 1 ? opt.Height + pitch
                     : opt.HeightBase == 2 ? opt.Height - pitch
                     : opt.Height;
            // Signed difference between the entered and the effective height; it is only used in
            // messages.
            double delta = opt.Height - h;          // >0: 上沿比输入大(内侧净高); <0: 上沿收进去(扣板厚)
            // Example: base 2 with Height 1, thickness 2 and 90° gives h = -1, below kMinHeight,
            // so the command stops here.
            if (h < kMinHeight)
            {
                RhinoApp.WriteLine("Acute: 折弯高度 {0} 扣掉板厚补偿 {1:F3} 之后只剩 {2:F3}mm, 折不出东西。"
                    , opt.Height, delta, h);
                return;
            }

            // ---------- 4. 拐角 + 释放槽：先把料的「走刀路线」算出来 ----------
            var corners = FindCorners(tasks, tol);
            // Runs before BuildReliefs, so relief outlines are placed at the ends already pulled
            // back for a gap or overlap.
            ApplyCornerTrim(tasks, corners, opt, tol);
            var reliefs = new List<(int slot, Curve outline, Plane plane)>();
            // Reliefs also narrow each task's range by half a slot width at both ends.
            if (opt.Relief > 0) BuildReliefs(tasks, corners, opt, reliefs, tol);

            // ---------- 5. 逐条折边 ----------
            int made = 0;
            foreach (var t in tasks)
            {
                // Each flange is lofted from the task's current T0/T1 range; a null result is
                // counted as not made.
                t.Flange = MakeFlange(t, h, phi, opt.FlipDir, tol);
                // The flange plane is cached only for tasks that produced a flange, because
                // ApplyMiter needs both sides' planes.
                if (t.Flange != null) { made++; CacheFlangePlane(t, h, phi, opt.FlipDir); }
            }
            if (made == 0)
            {
                RhinoApp.WriteLine("Acute: 一条折边都没生成 —— 检查折弯高度/角度是不是把面折没了。");
                return;
            }
            // Mitering needs every flange to exist first, since each side is cut by the plane of
            // the other flange.
            if (opt.Corner == 0) ApplyMiter(tasks, corners, tol);

            // ---------- 6. 落盘：把每片折边缝回它的源面 ----------
            uint undo = doc.BeginUndoRecord("折弯边");
            try
            {
                var created = new List<Guid>();

                // 6a. 先把释放槽从源面切掉(必须在合并之前做)
                for (int i = 0; i < breps.Count; i++)
                {
                    // Reliefs with slot -1 come from free curves and never match a brep index
                    // here.
                    var cutters = reliefs.Where(r => r.slot == i).ToList();
                    if (cutters.Count == 0) continue;
                    // When cutting fails, the uncut brep is kept and only a message is written.
                    var rec = CutReliefs(breps[i], cutters.Select(m => m.outline).ToList(), tol);
                    if (rec != null) breps[i] = rec;
                    else RhinoApp.WriteLine("Acute: 有 {0} 个释放槽没能从面上切掉, 已跳过(槽比面还大?)。"
                        , cutters.Count);
                }

                // 6b. 每个源面 + 它的折边 -> 一个 JoinBreps, 输出一个实体
                var usedFlange = new bool[tasks.Count];
                // Each source slot yields its own output: its flanges are collected by matching
                // SrcIndex, and usedFlange marks which tasks were consumed.
                for (int i = 0; i < breps.Count; i++)
                {
                    var list = new List<Brep> { breps[i] };
                    for (int j = 0; j < tasks.Count; j++)
                        if (tasks[j].SrcIndex == i && tasks[j].Flange != null)
                        { list.Add(tasks[j].Flange); usedFlange[j] = true; }

                    ObjectAttributes atts = attrs[i];
                    // Joining only runs when there is at least one flange to join.
                    if (opt.JoinResult && list.Count > 1)
                    {
                        // JoinBreps can return several breps; each one is added with the source
                        // object's copied attributes.
                        Brep[] joined = Brep.JoinBreps(list, tol);
                        if (joined != null && joined.Length > 0)
                        {
                            foreach (var b in joined)
                            {
                                Guid id = doc.Objects.AddBrep(b, atts);
                                if (id != Guid.Empty) created.Add(id);
                            }
                        }
                        else
                        {
                            // When join returns nothing, the source copy and its flanges are added
                            // as separate pieces.
                            foreach (var b in list)
                            {
                                Guid id = doc.Objects.AddBrep(b, atts);
                                if (id != Guid.Empty) created.Add(id);
                            }
                            RhinoApp.WriteLine("Acute: 有一组折边没 Join 上, 已按散片输出。");
                        }
                        // In the join branch the source is removed only when DeleteSrc is set and
                        // the selection carried an object id.
                        if (opt.DeleteSrc && srcIds[i] != Guid.Empty) doc.Objects.Delete(srcIds[i], true);
                    }
                    else
                    {
                        // 不合并: 切过槽的面替换源面; 折边各自独立
                        if (reliefs.Any(r => r.slot == i))
                        {
                            // In the non-join branch, a source that had reliefs is replaced by its
                            // cut copy and the original is deleted whatever DeleteSrc says; a
                            // source without reliefs stays as it was.
                            Guid id = doc.Objects.AddBrep(breps[i], atts);
                            if (id != Guid.Empty) created.Add(id);
                            if (srcIds[i] != Guid.Empty) doc.Objects.Delete(srcIds[i], true);
                        }
                        // Index 0 of list is the source copy itself, so only flanges are added
                        // here.
                        for (int j = 1; j < list.Count; j++)
                        {
                            Guid id = doc.Objects.AddBrep(list[j], atts);
                            if (id != Guid.Empty) created.Add(id);
                        }
                    }
                }

                // 6c. 输入是曲线、没有源面的折边 -> 单张板
                for (int j = 0; j < tasks.Count; j++)
                    if (!usedFlange[j] && tasks[j].Flange != null)
                    {
                        // Flanges from curve tasks were never marked as used above; they are added
                        // with default attributes.
                        Guid id = doc.Objects.AddBrep(tasks[j].Flange);
                        if (id != Guid.Empty) created.Add(id);
                    }

                // 6d. 没有源面的释放槽轮廓按曲线输出
                foreach (var r in reliefs.Where(r => r.slot < 0))
                {
                    // Relief outlines of curve tasks have no brep to cut, so they are kept as
                    // plain curves.
                    Guid id = doc.Objects.AddCurve(r.outline);
                    if (id != Guid.Empty) created.Add(id);
                }

                // 6e. 删掉作为输入的源曲线
                if (opt.DeleteSrc)
                {
                    // Only curve objects are deleted here; source breps are handled in step 6b.
                    foreach (var id in selectedCurveIds) doc.Objects.Delete(id, true);
                }

                // 6f. 折弯成组
                if (opt.Group && created.Count > 1)
                {
                    // Groups every new object id collected in created, whether brep or curve.
                    int gi = doc.Groups.Add();
                    foreach (var id in created) doc.Groups.AddToGroup(gi, id);
                }

                // 6g. 选中新产物
                if (opt.SelectNew)
                {
                    // The previous selection is cleared so only the new output stays selected.
                    doc.Objects.UnselectAll();
                    foreach (var id in created) doc.Objects.Select(id, true);
                }

                doc.Views.Redraw();
                // Summary line; the corner part appears only when corners were found, and the
                // relief count only when reliefs were enabled.
                RhinoApp.WriteLine("Acute: 折弯边完成 —— {0} 条折边{1}{2}, 高度 {3:F2}mm({4}), 角度 {5:F1}°。"
                    , made
                    , opt.Relief > 0 ? "、" + reliefs.Count + " 个释放槽" : ""
                    , corners.Count > 0 ? "、" + corners.Count + " 处拐角" + CornerName(opt.Corner) : ""
                    , h
                    , HeightBaseName(opt.HeightBase, delta)
                    , angle);
            }
            finally { doc.EndUndoRecord(undo); }
        }

        // ---------- 选中物 → 任务 ----------

        private static int EnsureSlot(Brep brep, ObjRef oref, Dictionary<Guid, int> map
            , List<Brep> breps, List<Guid> ids, List<ObjectAttributes> attrs, RhinoDoc doc)
        {
            // Objects with an empty id never enter the map, so each such selection gets a fresh
            // slot.
            Guid id = oref.ObjectId;
            int slot;
            if (id != Guid.Empty && map.TryGetValue(id, out slot)) return slot;
            slot = breps.Count;
            // Works on a duplicate, so the document object is never modified in place; changes
            // reach the document only by AddBrep in Run.
            breps.Add(brep.DuplicateBrep());
            ids.Add(id);
            var obj = id != Guid.Empty ? doc.Objects.Find(id) : null;
            // Copies the source object's attributes so output keeps its layer and other
            // properties; default attributes are used when no document object is found.
            attrs.Add(obj != null ? obj.Attributes.Duplicate() : doc.CreateDefaultAttributes());
            if (id != Guid.Empty) map[id] = slot;
            return slot;
        }

        /// <summary>把一条裸边变成一个折弯任务：边线 + 基准面 + 「向外」方向。</summary>
        private static void AddEdgeTask(List<Task> tasks, Brep brep, int edgeIndex, Guid srcId, int slot, double tol)
        {
            // An out-of-range index adds no task.
            if (edgeIndex < 0 || edgeIndex >= brep.Edges.Count) return;
            BrepEdge be = brep.Edges[edgeIndex];
            var facesIdx = be.AdjacentFaces();
            if (facesIdx == null || facesIdx.Length == 0) return;
            // Only the first adjacent face is used; for a naked edge that is its only face.
            BrepFace face = brep.Faces[facesIdx[0]];
            Plane pl;
            // Edges of non-planar faces are skipped, with a planarity tolerance of at least 1e-4.
            if (!face.TryGetPlane(out pl, Math.Max(tol, 1e-4))) return;   // 只折平面边

            // 用边中点处的面法向校正基准面的 Z 轴方向
            double u, v;
            // The fitted plane's Z can point either way; comparing it with the face normal at the
            // edge midpoint aligns it with the face's own side, so a down or up flip is consistent
            // across faces.
            if (face.ClosestPoint(be.PointAtNormalizedLength(0.5), out u, out v))
            {
                Vector3d n = face.NormalAt(u, v);
                if (n.IsValid && n * pl.ZAxis < 0) pl = new Plane(pl.Origin, -pl.ZAxis);
            }

            Curve axis = be.DuplicateCurve();
            // Edges shorter than ten times the tolerance are ignored, matching the length check in
            // MakeFlange.
            if (axis == null || axis.GetLength() < tol * 10) return;
            Vector3d outDir;
            if (!OutwardDir(axis, pl, face, tol, out outDir)) return;
            tasks.Add(NewTask(axis, pl, outDir, srcId, slot, tol));
        }

        /// <summary>曲线物件: 平面曲线 -> 每段一个任务; 非平面曲线借当前视口的构造平面。</summary>
        private static void AddCurveTasks(List<Task> tasks, Curve crv, RhinoDoc doc, double tol)
        {
            Plane pl;
            // For a planar curve its own plane is used; otherwise a plane through the start point
            // is built, normal to the active construction plane.
            if (!crv.TryGetPlane(out pl, Math.Max(tol, 1e-4)))
            {
                var view = doc.Views.ActiveView;
                Plane cplane = view != null ? view.ActiveViewport.ConstructionPlane() : Plane.WorldXY;
                // When the start tangent lies almost along the construction-plane normal (|cos| >
                // 0.99), no usable outline plane exists and the curve adds no tasks.
                if (Math.Abs(crv.TangentAtStart * cplane.ZAxis) > 0.99) return;   // 贴着视线, 不是轮廓
                pl = new Plane(crv.PointAtStart, cplane.ZAxis);
            }
            // Z 与当前视口构造平面的 Z 同向
            var vw = doc.Views.ActiveView;
            Plane cp = vw != null ? vw.ActiveViewport.ConstructionPlane() : Plane.WorldXY;
            // Flipping Z to match the construction plane makes FlipDir mean the same screen
            // direction for every curve.
            if (pl.ZAxis * cp.ZAxis < 0) pl = new Plane(pl.Origin, -pl.ZAxis);

            var segs = new List<Curve>();
            if (crv.IsClosed)
            {
                // A closed curve split into several segments gives one bend line per segment; a
                // single-segment closed curve stays whole.
                var parts = crv.DuplicateSegments();          // 闭合曲线拆成段, 每段一条折弯线
                if (parts != null && parts.Length > 1) segs.AddRange(parts);
                else segs.Add(crv.DuplicateCurve());
            }
            else segs.Add(crv.DuplicateCurve());

            // Only closed curves get a centroid; open curves keep Point3d.Unset and their outward
            // side is fixed by the cross product alone.
            var area = crv.IsClosed ? AreaMassProperties.Compute(crv) : null;
            Point3d insideHint = area != null ? area.Centroid : Point3d.Unset;

            foreach (var seg in segs)
            {
                if (seg == null || seg.GetLength() < tol * 10) continue;
                Point3d mid = seg.PointAtNormalizedLength(0.5);
                Vector3d tan = seg.TangentAtStart; tan.Unitize();
                // tangent × Z lies in the plane, to the right of the segment's direction of travel
                // seen from +Z.
                Vector3d outDir = Vector3d.CrossProduct(tan, pl.ZAxis);
                outDir.Unitize();
                if (!outDir.IsValid || outDir.IsZero) continue;
                // Steps one unit each way from the midpoint; if the outward step lands nearer the
                // centroid than the inward step, the direction is reversed. For a square around
                // its centroid this makes every segment point away from the centre.
                if (insideHint.IsValid
                    && (mid + outDir * 1.0).DistanceTo(insideHint)
                       < (mid - outDir * 1.0).DistanceTo(insideHint))
                    outDir = -outDir;
                tasks.Add(NewTask(seg, pl, outDir, Guid.Empty, -1, tol));
            }
        }

        /// <summary>
        /// Finds the in-plane direction away from the face, perpendicular to the edge at its mid
        /// parameter; it fails only when the tangent is parallel to Z.
        /// </summary>
        private static bool OutwardDir(Curve axis, Plane pl, BrepFace face, double tol, out Vector3d dir)
        {
            dir = Vector3d.Unset;
            Point3d mid = axis.PointAtNormalizedLength(0.5);
            Vector3d tan = axis.TangentAt(axis.Domain.ParameterAt(0.5));
            tan.Unitize();
            Vector3d outDir = Vector3d.CrossProduct(tan, pl.ZAxis);
            if (!outDir.Unitize()) return false;
            // 用外环和内环判内外: 试探点落进外环且不在孔里 = 朝内 -> 翻转
            double probe = Math.Max(tol * 20, axis.GetLength() * 0.01);
            var outer = face.OuterLoop != null ? face.OuterLoop.To3dCurve() : null;
            // When the outer loop is missing or open, the unchecked cross product is kept as is.
            if (outer != null && outer.IsClosed)
            {
                Point3d test = mid + outDir * probe;
                // A probe that falls inside the face's outer loop and outside every inner loop
                // means the direction points into the face, so it is reversed.
                bool inHole = face.Loops.Any(l =>
                {
                    if (l.LoopType != BrepLoopType.Inner) return false;
                    var c = l.To3dCurve();
                    return c != null && c.IsClosed && c.Contains(test, pl, Math.Max(tol, 1e-6)) == PointContainment.Inside;
                });
                if (outer.Contains(test, pl, Math.Max(tol, 1e-6)) == PointContainment.Inside && !inHole)
                    outDir = -outDir;
            }
            dir = outDir;
            return true;
        }

        /// <summary>
        /// The bend range starts as the full domain of the axis; later steps only narrow T0/T1.
        /// </summary>
        private static Task NewTask(Curve axis, Plane pl, Vector3d outDir, Guid srcId, int slot, double tol)
        {
            return new Task
            {
                Axis = axis,
                BasePlane = pl,
                OutDir = outDir,
                SrcId = srcId,
                SrcIndex = slot,
                T0 = axis.Domain.T0,
                T1 = axis.Domain.T1,
                IsLine = axis.IsLinear(Math.Max(tol, 1e-4))
            };
        }

        // ---------- 拐角检测 / 缝修剪 / 切角 ----------

        /// <summary>按「同一源面的相邻边」找拐角: 端点重合 = 拐角。</summary>
        private static List<Corner> FindCorners(List<Task> tasks, double tol)
        {
            // Each entry pairs two task endpoints that touch within the near distance.
            var list = new List<Corner>();
            // Example: tol 0.001 gives a 0.02 touch distance; the 1e-4 floor applies below tol
            // 5e-6.
            double near = Math.Max(tol * 20, 1e-4);            // 同一块上的拐点几乎是精确重合的
            // Keys are "taskIndex:end", so an endpoint already in one corner is not paired again
            // even if a third edge also touches it.
            var claimed = new HashSet<string>();
            for (int a = 0; a < tasks.Count; a++)
            for (int b = a + 1; b < tasks.Count; b++)
            {
                var A = tasks[a]; var B = tasks[b];
                // Only tasks with the same SrcIndex pair up; all free-curve tasks share -1, so
                // segments of different curves can also form corners.
                if (A.SrcIndex != B.SrcIndex) continue;
                for (int ea = 0; ea < 2; ea++)
                for (int eb = 0; eb < 2; eb++)
                {
                    Point3d pa = ea == 0 ? A.Axis.PointAtStart : A.Axis.PointAtEnd;
                    Point3d pb = eb == 0 ? B.Axis.PointAtStart : B.Axis.PointAtEnd;
                    if (pa.DistanceTo(pb) > near) continue;
                    string ka = a + ":" + ea, kb = b + ":" + eb;
                    if (claimed.Contains(ka) || claimed.Contains(kb)) continue;   // 一个端点只算一个拐角
                    claimed.Add(ka); claimed.Add(kb);
                    list.Add(new Corner { A = A, B = B, EndA = ea, EndB = eb, Pt = pa });
                }
            }
            return list;
        }

        /// <summary>
        /// 拐角让位: 只改每条折弯线的走刀范围 T0/T1, 折弯高度仍按修前的边计算。
        /// 斜接不在这里处理 (见 ApplyMiter)。
        /// </summary>
        private static void ApplyCornerTrim(List<Task> tasks, List<Corner> corners, Opt opt, double tol)
        {
            // Miter mode leaves the ranges alone and is cut after the flanges exist.
            if (opt.Corner == 0) return;
            // 对接: 两边各扣 半 gap。搭接: 一片让出 板厚 + gap。
            double lapLen = Math.Max(opt.Thickness + Math.Max(opt.Gap, 0.0), tol * 10);
            foreach (var cn in corners)
            {
                double dA, dB;
                // Gap mode splits the gap evenly: gap 0.2 pulls each side back 0.1; negative gaps
                // count as 0.
                if (opt.Corner == 1) { dA = dB = Math.Max(opt.Gap, 0.0) * 0.5; }
                else
                {
                    // 搭接: 短的那片让出 板厚 + gap, 长的那片不动
                    bool aLong = cn.A.Axis.GetLength() >= cn.B.Axis.GetLength();
                    dA = aLong ? 0.0 : lapLen;
                    dB = aLong ? lapLen : 0.0;
                }
                ShrinkEnd(cn.A, cn.EndA, dA);
                ShrinkEnd(cn.B, cn.EndB, dB);
            }
        }

        /// <summary>把走刀范围的一端沿边线收短 dist。0 或负值不动。</summary>
        private static void ShrinkEnd(Task t, int end, double dist)
        {
            // Distance is measured along the curve, from the current end of the range, not from
            // the axis end.
            if (dist <= 0.0) return;
            double len = t.Axis.GetLength();
            if (len <= 0.0) return;
            // Example: a 10-long edge asked to shrink by 6 only shrinks by 4.5. The cap uses full
            // axis length, so repeated shrinks of one end add up.
            double trim = Math.Min(dist, len * 0.45);            // 收短不超过整条的 45%, 防越界
            double np;
            if (end == 0)
            {
                // Converts the new arc length back to a parameter; a failed conversion leaves the
                // range unchanged.
                if (!t.Axis.LengthParameter(LengthFromStart(t.Axis, t.T0) + trim, out np)) return;
                // The new parameter is accepted only when it stays strictly inside the current
                // range, so T0 stays below T1.
                if (np > t.T0 && np < t.T1) t.T0 = np;
            }
            else
            {
                if (!t.Axis.LengthParameter(LengthFromStart(t.Axis, t.T1) - trim, out np)) return;
                if (np < t.T1 && np > t.T0) t.T1 = np;
            }
        }

        private static double LengthFromStart(Curve c, double t)
        {
            // Arc length from the domain start up to t; a failed trim counts as 0, including t
            // equal to T0.
            var trimmed = c.Trim(c.Domain.T0, t);
            return trimmed != null ? trimmed.GetLength() : 0.0;
        }

        private static string HeightBaseName(int b, double delta)
        {
            // Base 1 reports the height change as a positive amount.
            if (b == 1) return string.Format("按内侧净高, 折边加长 {0:F3}", delta < 0 ? -delta : delta);
            if (b == 2) return string.Format("已扣板厚补偿 {0:F3}", delta);
            return "外形尺寸(折完与选中图形一样大)";
        }

        private static string CornerName(int c)
        {
            // Order follows the Opt.Corner codes; any value other than 0 or 1 is named as overlap.
            switch (c)
            {
                case 1: return "对接留缝";
                case 0: return "45°斜接";
                default: return "搭接";
            }
        }

        // ---------- 单条折边生成 ----------

        /// <summary>
        /// 用裁好的边线和它平移出去的上沿, 直纹 Loft 出一片斜板。
        /// </summary>
        private static Brep MakeFlange(Task t, double h, double phi, bool flipDown, double tol)
        {
            // Uses the range left after corner trim and relief shrink.
            Curve trimmed = t.TrimmedAxis();
            if (trimmed == null || trimmed.GetLength() < tol * 10) return null;

            // FlipDir reverses the base plane normal; without it the flange rises along the base
            // plane Z.
            Vector3d downDir = flipDown ? -t.BasePlane.ZAxis : t.BasePlane.ZAxis;
            // The flange runs h along a direction phi from the plane. Example: at 90° hOut is 0
            // and hDown is h; at 135° both are about 0.707h; at 60° hOut is -0.5h, so the top edge
            // leans back over the face.
            double hOut = h * Math.Cos(phi);
            double hDown = h * Math.Sin(phi);

            Curve crest = null;
            // A zero outward component needs no offset; the top edge is a copy raised straight
            // along the normal.
            if (Math.Abs(hOut) < Math.Max(tol, 1e-6))
                crest = trimmed.DuplicateCurve();
            else
            {
                // For curved edges a true offset keeps the flange width the same along the edge;
                // plain translation is only the fallback.
                crest = OffsetToward(trimmed, t.BasePlane, t.OutDir, hOut, tol);
                if (crest == null)                              // 偏距失败就平移
                {
                    crest = trimmed.DuplicateCurve();
                    crest.Translate(t.OutDir * hOut);
                }
            }
            if (crest == null) return null;
            // Raises the top edge out of the base plane after the in-plane move.
            if (Math.Abs(hDown) > 1e-12) crest.Translate(downDir * hDown);

            // 两条边线直纹 Loft 出斜板
            Brep[] loft = Brep.CreateFromLoft(
                new Curve[] { trimmed, crest },
                Point3d.Unset, Point3d.Unset,
                LoftType.Straight, false);
            if (loft == null || loft.Length == 0) return null;
            Brep flange = loft[0];
            // Extra loft pieces are merged one at a time, and each merge is kept only when it
            // yields exactly one brep.
            for (int i = 1; i < loft.Length; i++)
            {
                var joined = Brep.JoinBreps(new[] { flange, loft[i] }, tol);
                if (joined != null && joined.Length == 1) flange = joined[0];
            }
            return flange;
        }

        /// <summary>两侧各偏距一次, 取朝想要方向那侧; 两侧都不朝外就返回 null。</summary>
        private static Curve OffsetToward(Curve c, Plane pl, Vector3d want, double dist, double tol)
        {
            // A negative distance asks for the opposite side of want, so an inward-leaning flange
            // is offset toward the face.
            Vector3d signedWant = dist >= 0 ? want : -want;           // 想要的那一侧
            double d = Math.Abs(dist);
            Point3d mid = c.PointAtNormalizedLength(0.5);
            Curve best = null;
            double bestScore = double.MinValue;
            foreach (double sign in new[] { 1.0, -1.0 })
            {
                Curve[] offs;
                // Offsets both ways because which sign of the plane offset goes outward depends on
                // curve direction; an exception on one side just skips it.
                try { offs = c.Offset(pl, sign * d, tol, CurveOffsetCornerStyle.Sharp); }
                catch { continue; }
                if (offs == null || offs.Length == 0) continue;
                Curve cand = offs[0];
                if (offs.Length > 1)
                {
                    var joined = Curve.JoinCurves(offs, tol * 10);
                    if (joined != null && joined.Length == 1) cand = joined[0];
                }
                Point3d m = cand.PointAtNormalizedLength(0.5);
                // Score is how far the offset's midpoint moved along the wanted direction; a
                // correct side moves about d.
                double score = (m - mid) * signedWant;                // 朝外程度
                if (score > bestScore) { bestScore = score; best = cand; }
            }
            // Example: d = 10 needs a score above 5; an offset that moved the wrong way or
            // distorted badly returns null and the caller falls back to translation.
            return bestScore > d * 0.5 ? best : null;                 // 两侧都不朝外就放弃
        }

        private static void CacheFlangePlane(Task t, double h, double phi, bool flipDown)
        {
            t.HasFlangePlane = false;
            // Curved edges get no plane, so ApplyMiter skips any corner that involves one.
            if (!t.IsLine) return;                  // 只给直线边算斜接面
            Curve tr = t.TrimmedAxis();
            Vector3d edTan = tr.TangentAtStart; edTan.Unitize();
            Vector3d downDir = flipDown ? -t.BasePlane.ZAxis : t.BasePlane.ZAxis;
            // Same direction as the top-edge displacement in MakeFlange, so the plane holds the
            // flange surface.
            Vector3d flangeDir = t.OutDir * Math.Cos(phi) + downDir * Math.Sin(phi);
            if (!flangeDir.Unitize()) return;
            // Normal is edge tangent × flange direction; the plane passes through the trimmed
            // start point.
            Vector3d n = Vector3d.CrossProduct(edTan, flangeDir);
            if (!n.Unitize()) return;
            t.FlangePlane = new Plane(tr.PointAtStart, n);
            t.HasFlangePlane = true;
        }

        // ---------- 45° 斜接 ----------

        /// <summary>
        /// 拐角的两片折边各自用「对面那片的折边平面」裁掉伸过去的部分。
        /// </summary>
        private static void ApplyMiter(List<Task> tasks, List<Corner> corners, double tol)
        {
            foreach (var cn in corners)
            {
                if (cn.A.Flange == null || cn.B.Flange == null) continue;
                if (!cn.A.HasFlangePlane || !cn.B.HasFlangePlane) continue;
                // Flanges whose planes are nearly parallel (|cos| > 0.999) would meet at no useful
                // line, so they are left as they are.
                if (Math.Abs(cn.A.FlangePlane.ZAxis * cn.B.FlangePlane.ZAxis) > 0.999) continue; // 近平行, 不裁
                // Each flange keeps the side holding the far end of its own bend line, dropping
                // the part that runs past the other flange's plane.
                Brep ta = TrimByPlane(cn.A.Flange, cn.B.FlangePlane, FarPoint(cn.A, cn.EndA), tol);
                Brep tb = TrimByPlane(cn.B.Flange, cn.A.FlangePlane, FarPoint(cn.B, cn.EndB), tol);
                if (ta != null) cn.A.Flange = ta;
                if (tb != null) cn.B.Flange = tb;
            }
        }

        /// <summary>
        /// The point at the opposite end from the corner: end 0 means the corner is at the start,
        /// so the end point is returned.
        /// </summary>
        private static Point3d FarPoint(Task t, int end)
        {
            Curve tr = t.TrimmedAxis();
            return end == 0 ? tr.PointAtEnd : tr.PointAtStart;
        }

        /// <summary>用平面切折边, 保留 keep 点所在一侧; 切出多片时先 Join, 接不上就取面积最大的一片。</summary>
        private static Brep TrimByPlane(Brep brep, Plane cutter, Point3d keep, double tol)
        {
            Plane p = cutter;
            // Plane distance is signed; Brep.Trim keeps what lies behind the plane normal, so the
            // plane is flipped when keep is on the front side.
            if (p.DistanceTo(keep) > 0) p = new Plane(p.Origin, -p.ZAxis);   // 保留点必须在保留侧
            Brep[] trimmed;
            try { trimmed = brep.Trim(p, tol); }
            catch { return null; }
            if (trimmed == null || trimmed.Length == 0) return null;
            var pieces = trimmed.Where(r => r != null && r.IsValid).ToList();
            if (pieces.Count == 0) return null;
            if (pieces.Count == 1) return pieces[0];
            var joined = Brep.JoinBreps(pieces, tol);
            // Several pieces that won't join into one fall back to the single largest by area.
            return joined != null && joined.Length == 1 ? joined[0] : pieces.OrderByDescending(AreaOf).First();
        }

        private static double AreaOf(Brep b)
        {
            // Any failure in the area calculation counts as zero area.
            try { var m = AreaMassProperties.Compute(b); return m != null ? m.Area : 0.0; }
            catch { return 0.0; }
        }

        // ---------- 释放槽 ----------

        /// <summary>
        /// 在每条折弯线的两端各放一个释放槽/孔, 从端点往板里伸; 随后把折弯线两端各收短半个槽宽。
        /// </summary>
        private static void BuildReliefs(List<Task> tasks, List<Corner> corners, Opt opt
            , List<(int slot, Curve outline, Plane plane)> outList, double tol)
        {
            // Width is floored at twenty times the tolerance, and depth at 0.6 of the width.
            // Defaults 2 and 3 stay as they are, while width 2 with depth 0.5 gives depth 1.2.
            double w = Math.Max(opt.ReliefW, tol * 20);
            double depth = Math.Max(opt.ReliefD, w * 0.6);
            foreach (var t in tasks)
            {
                for (int end = 0; end < 2; end++)
                {
                    // The outline is taken from the range before this task's own shrink below.
                    Curve tr = t.TrimmedAxis();
                    Point3d p = end == 0 ? tr.PointAtStart : tr.PointAtEnd;
                    // along points away from the bend line past the endpoint: backward at the
                    // start, forward at the end.
                    Vector3d along = end == 0 ? -tr.TangentAtStart : tr.TangentAtEnd;
                    if (!along.Unitize()) continue;
                    Curve outline = ReliefOutline(p, along, t.OutDir, t.BasePlane, opt.Relief, w, depth);
                    // The outline carries the task's slot, so curve tasks produce slot -1 entries.
                    if (outline != null) outList.Add((t.SrcIndex, outline, t.BasePlane));
                }
                // After both outlines are placed, the bend line is pulled back by half a slot
                // width at each end, so the flange stops at the slot's centre line.
                ShrinkEnd(t, 0, w * 0.5);
                ShrinkEnd(t, 1, w * 0.5);
            }
        }

        private static Curve ReliefOutline(Point3d p, Vector3d along, Vector3d outward, Plane pl
            , int shape, double w, double d)
        {
            // outward is the task's outward direction; inward is its reverse and points into the plate.
            var inward = -outward;
            double r = w * 0.5;
            if (shape == 3)                             // 圆孔
            {
                // The hole centre sits d - w/2 inside the endpoint, so the circle reaches depth d.
                // Defaults w 2 and d 3 give centre 2 inside and radius 1.
                Point3d c = p + inward * Math.Max(d - w * 0.5, 0.0);
                return new ArcCurve(new Circle(new Plane(c, pl.ZAxis), r));
            }
            Vector3d half = along * (w * 0.5);
            // The rectangle is centred on the endpoint along the edge, starts r past the bend line
            // on the flange side, and reaches d into the plate. Defaults span 1 outside to 3
            // inside.
            Point3d e0 = p - half + outward * r;
            Point3d e1 = p + half + outward * r;
            Point3d e2 = e1 + inward * (d + r);
            Point3d e3 = e0 + inward * (d + r);
            if (shape == 1) return new PolylineCurve(new[] { e0, e1, e2, e3, e0 });
            // 圆头槽: 末端换成半圆; 做不出来就退回方槽
            double s2 = Math.Max(d + r - w * 0.5, 0.0);
            Point3d q0 = e0 + inward * s2, q1 = e1 + inward * s2;
            Point3d qm = q0 + (q1 - q0) * 0.5 + inward * (w * 0.5);
            // Arc runs from q1 through the apex to q0, so the four pieces form one loop
            // e0-e1-q1-arc-q0-e0.
            var arc = new Arc(q1, qm, q0);
            if (!arc.IsValid) return new PolylineCurve(new[] { e0, e1, e2, e3, e0 });
            var pieces = Curve.JoinCurves(new List<Curve>
            {
                new LineCurve(e0, e1), new LineCurve(e1, q1), new ArcCurve(arc), new LineCurve(q0, e0)
            }, 1e-5);
            // Joined with a fixed 1e-5 tolerance; anything other than one closed curve falls back
            // to the square slot.
            return pieces != null && pieces.Length == 1 ? pieces[0] : new PolylineCurve(new[] { e0, e1, e2, e3, e0 });
        }

        /// <summary>
        /// 把释放槽从源面上切掉。单张平面板: 外环逐个与槽做曲线布尔差后重建平面;
        /// 否则把槽沿其平面法向挤成切割体做 Split, 丢掉重心落在槽内的那几片。
        /// </summary>
        private static Brep CutReliefs(Brep brep, List<Curve> slots, double tol)
        {
            // Nothing to cut returns the same brep instance.
            if (brep == null || slots == null || slots.Count == 0) return brep;

            // 平面板: 用外环和原有内环直接做布尔差再重建
            Plane plane;
            // The curve-boolean path applies only to a single planar face.
            if (brep.Faces.Count == 1
                && brep.Faces[0].TryGetPlane(out plane, Math.Max(tol, 1e-4)))
            {
                var outer = brep.Loops.Where(l => l.LoopType == BrepLoopType.Outer)
                                .Select(l => l.To3dCurve()).FirstOrDefault();
                var holes = brep.Loops.Where(l => l.LoopType == BrepLoopType.Inner)
                                .Select(l => l.To3dCurve()).Where(c => c != null).ToList();
                if (outer != null && outer.IsClosed)
                {
                    // 每条槽减一次, 取面积最大的那一块继续
                    var cur = outer;
                    int cuts = 0;
                    foreach (var slot in slots)
                    {
                        Curve[] diff = null;
                        // A failed difference, whether null or thrown, skips that slot without
                        // stopping the others.
                        try { diff = Curve.CreateBooleanDifference(cur, slot, tol); }
                        catch { }
                        if (diff == null || diff.Length == 0) continue;
                        // Keeps the largest region, so slivers cut off by a slot near the boundary
                        // are dropped.
                        cur = diff.OrderByDescending(c =>
                        {
                            var m = AreaMassProperties.Compute(c);
                            return m != null ? m.Area : 0.0;
                        }).First();
                        cuts++;
                    }
                    if (cuts > 0)
                    {
                        var loops = new List<Curve> { cur };
                        loops.AddRange(holes);                           // 原有的孔一起带走
                        // Existing inner loops are passed back as holes; a planar rebuild that
                        // fails drops to the split path below.
                        var rebuilt = Brep.CreatePlanarBreps(loops, tol);
                        if (rebuilt != null && rebuilt.Length > 0)
                        {
                            if (rebuilt.Length == 1) return rebuilt[0];
                            // Takes the first result of a join, or the first planar brep when join
                            // returns null.
                            return (Brep.JoinBreps(rebuilt, tol) ?? rebuilt)[0];
                        }
                    }
                }
            }

            var res = brep.DuplicateBrep();
            var bb = brep.GetBoundingBox(true);
            // Cutter length exceeds the brep's bounding diagonal by 1, so after centring it passes
            // through the whole part on both sides of the slot plane.
            double len = bb.Diagonal.Length + 1.0;
            foreach (var slot in slots)
            {
                Plane pl;
                // Slots not planar within tolerance are skipped.
                if (!slot.TryGetPlane(out pl, Math.Max(tol, 1e-4))) continue;

                var cutter = Surface.CreateExtrusion(slot, pl.ZAxis * len);
                if (cutter != null)
                {
                    Brep e = cutter.ToBrep();
                    // Moving back half the length centres the extrusion on the slot's plane.
                    e.Translate(-pl.ZAxis * (len * 0.5));
                    Brep[] parts = null;
                    try { parts = res.Split(e, tol); } catch { }
                    if (parts != null && parts.Length >= 2)
                    {
                        var keep = new List<Brep>();
                        foreach (var part in parts)
                        {
                            var m = AreaMassProperties.Compute(part);
                            // A split piece whose area centroid falls inside the slot outline is
                            // the material being removed.
                            bool slotPart = m != null && slot.Contains(m.Centroid, pl, Math.Max(tol, 1e-6)) == PointContainment.Inside;
                            if (!slotPart) keep.Add(part);
                        }
                        if (keep.Count > 0)
                        {
                            var joined = Brep.JoinBreps(keep, tol);
                            // The remaining pieces are joined and the first result is kept; if
                            // join fails, the first kept piece is.
                            res = joined != null && joined.Length > 0 ? joined[0] : keep[0];
                        }
                    }
                }
            }
            return res;
        }

        // ---------- 小工具 ----------

        private static double Clamp(double v, double lo, double hi) { return v < lo ? lo : (v > hi ? hi : v); }

        private static string SettingsPath()
        {
            // Fixed file name; the AcuteIni helper decides where it lives.
            return Acute.Cmd._AcuteIni.AcuteIni.FromUserProfile(".acute_bendflange.txt");
        }

        private static Opt LoadOpt()
        {
            // Starts from class defaults, so missing or unparsable keys keep their defaults.
            var o = new Opt();
            try
            {
                string path = SettingsPath();
                if (!File.Exists(path)) return o;
                var dict = new Dictionary<string, string>();
                foreach (var line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    // Splits at the first '='; lines with no '=' or a leading '=' are ignored, and
                    // a repeated key keeps its last value.
                    if (eq > 0) dict[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                double vd; int vi;
                // Numbers are parsed with the current culture, matching how SaveOpt writes them.
                if (dict.TryGetValue("height", out var s) && double.TryParse(s, out vd)) o.Height = vd;
                if (dict.TryGetValue("angle", out s) && double.TryParse(s, out vd)) o.Angle = vd;
                if (dict.TryGetValue("thickness", out s) && double.TryParse(s, out vd)) o.Thickness = vd;
                if (dict.TryGetValue("gap", out s) && double.TryParse(s, out vd)) o.Gap = vd;
                if (dict.TryGetValue("reliefW", out s) && double.TryParse(s, out vd)) o.ReliefW = vd;
                if (dict.TryGetValue("reliefD", out s) && double.TryParse(s, out vd)) o.ReliefD = vd;
                if (dict.TryGetValue("heightBase", out s) && int.TryParse(s, out vi)) o.HeightBase = vi;
                if (dict.TryGetValue("flipDir", out s) && int.TryParse(s, out vi)) o.FlipDir = vi != 0;
                if (dict.TryGetValue("corner", out s) && int.TryParse(s, out vi)) o.Corner = vi;
                if (dict.TryGetValue("relief", out s) && int.TryParse(s, out vi)) o.Relief = vi;
                if (dict.TryGetValue("join", out s) && int.TryParse(s, out vi)) o.JoinResult = vi != 0;
                if (dict.TryGetValue("delSrc", out s) && int.TryParse(s, out vi)) o.DeleteSrc = vi != 0;
                if (dict.TryGetValue("group", out s) && int.TryParse(s, out vi)) o.Group = vi != 0;
                if (dict.TryGetValue("selNew", out s) && int.TryParse(s, out vi)) o.SelectNew = vi != 0;
            }
            catch { }
            return o;
        }

        private static void SaveOpt(Opt o)
        {
            try
            {
                // "R" formatting writes doubles that parse back to the same value; booleans are
                // stored as 0 or 1.
                File.WriteAllLines(SettingsPath(), new[]
                {
                    "height=" + o.Height.ToString("R"),
                    "angle=" + o.Angle.ToString("R"),
                    "thickness=" + o.Thickness.ToString("R"),
                    "gap=" + o.Gap.ToString("R"),
                    "reliefW=" + o.ReliefW.ToString("R"),
                    "reliefD=" + o.ReliefD.ToString("R"),
                    "heightBase=" + o.HeightBase,
                    "flipDir=" + (o.FlipDir ? 1 : 0),
                    "corner=" + o.Corner,
                    "relief=" + o.Relief,
                    "join=" + (o.JoinResult ? 1 : 0),
                    "delSrc=" + (o.DeleteSrc ? 1 : 0),
                    "group=" + (o.Group ? 1 : 0),
                    "selNew=" + (o.SelectNew ? 1 : 0)
                });
            }
            catch { }
        }

        private static bool AskOptions(ref Opt o, int edgeCount, double longest)
        {
            string reason;
            // When the dialog can't be loaded, the reason is shown and the command-line prompts
            // take over.
            if (BendFlangeNative.EnsureLoaded(out reason))
            {
                // longestLen and edgeCount go to the dialog only as information; they are not read
                // back.
                var io = new BendFlangeNative.BendFlangeIO
                {
                    height = o.Height, angle = o.Angle, thickness = o.Thickness, gap = o.Gap,
                    reliefW = o.ReliefW, reliefD = o.ReliefD, longestLen = longest,
                    heightBase = o.HeightBase, flipDir = o.FlipDir ? 1 : 0, corner = o.Corner,
                    relief = o.Relief, joinResult = o.JoinResult ? 1 : 0, deleteSrc = o.DeleteSrc ? 1 : 0,
                    createGroup = o.Group ? 1 : 0, selectNew = o.SelectNew ? 1 : 0, edgeCount = edgeCount
                };
                int rc;
                // An exception while showing the dialog also falls back to the command line.
                try { rc = BendFlangeNative.ShowBendFlangeDialog(ref io); }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Acute: 参数面板打不开(" + ex.Message + "), 改用命令行选项。");
                    return AskOptionsCommandLine(ref o, edgeCount);
                }
                // Only result codes 0 and 1 are accepted; any other code cancels without copying
                // values.
                if (rc != 0 && rc != 1) return false;
                o.Height = io.height; o.Angle = io.angle; o.Thickness = io.thickness; o.Gap = io.gap;
                o.ReliefW = io.reliefW; o.ReliefD = io.reliefD;
                o.HeightBase = io.heightBase; o.FlipDir = io.flipDir != 0; o.Corner = io.corner;
                o.Relief = io.relief; o.JoinResult = io.joinResult != 0; o.DeleteSrc = io.deleteSrc != 0;
                o.Group = io.createGroup != 0; o.SelectNew = io.selectNew != 0;
                // Code 1 keeps the edited values for next time but builds nothing.
                if (rc == 1) { SaveOpt(o); return false; }
                return true;
            }
            RhinoApp.WriteLine("Acute: " + reason + " 改用命令行选项。");
            return AskOptionsCommandLine(ref o, edgeCount);
        }

        private static bool AskOptionsCommandLine(ref Opt o, int edgeCount)
        {
            // 命令行兜底: 给出常用项, 回车确认
            var gs = new GetOption();
            // Limits apply only to these prompts; values from the dialog or the settings file are
            // not range-checked here, except the angle clamp in Run.
            var optH = new OptionDouble(o.Height, 0.01, 1000000.0);
            var optA = new OptionDouble(o.Angle, 1.0, 179.0);
            var optTh = new OptionDouble(o.Thickness, 0.0, 1000.0);
            var optGap = new OptionDouble(o.Gap, 0.0, 1000.0);
            var optRW = new OptionDouble(o.ReliefW, 0.01, 1000.0);
            var optRD = new OptionDouble(o.ReliefD, 0.01, 1000.0);
            var optDir = new OptionToggle(o.FlipDir, "向上", "向下");
            var optJoin = new OptionToggle(o.JoinResult, "否", "是");
            // Options are re-added each pass so list options show their updated current index.
            while (true)
            {
                gs.ClearCommandOptions();
                gs.SetCommandPrompt(string.Format("折弯边参数 ({0} 条折弯线)", edgeCount));
                gs.AddOptionDouble("高度", ref optH);
                gs.AddOptionDouble("角度", ref optA);
                int oHB = gs.AddOptionList("高度基准", new[] { "外形尺寸", "内侧净高", "扣板厚" }, o.HeightBase);
                gs.AddOptionDouble("板厚", ref optTh);
                gs.AddOptionToggle("方向", ref optDir);
                int oC = gs.AddOptionList("拐角包边", new[] { "45度斜接", "对接留缝", "搭接" }, o.Corner);
                gs.AddOptionDouble("拐角间隙", ref optGap);
                int oR = gs.AddOptionList("释放槽", new[] { "不加", "方槽", "圆头槽", "圆孔" }, o.Relief);
                gs.AddOptionDouble("槽宽", ref optRW);
                gs.AddOptionDouble("槽深", ref optRD);
                gs.AddOptionToggle("合并", ref optJoin);
                gs.AcceptNothing(true);
                var got = gs.Get();
                if (got == GetResult.Cancel) return false;
                // Enter accepts; any result other than an option choice also ends the loop and
                // commits.
                if (got == GetResult.Nothing || got != GetResult.Option) break;

                int idx = gs.OptionIndex();
                // List choices are read back by hand; number and toggle options update themselves
                // through their ref objects.
                if (idx == oHB) o.HeightBase = gs.Option().CurrentListOptionIndex;
                else if (idx == oC) o.Corner = gs.Option().CurrentListOptionIndex;
                else if (idx == oR) o.Relief = gs.Option().CurrentListOptionIndex;
            }
            // Values are copied back only after the loop, so a cancel leaves o untouched.
            o.Height = optH.CurrentValue; o.Angle = optA.CurrentValue; o.Thickness = optTh.CurrentValue;
            o.Gap = optGap.CurrentValue; o.ReliefW = optRW.CurrentValue; o.ReliefD = optRD.CurrentValue;
            o.FlipDir = optDir.CurrentValue; o.JoinResult = optJoin.CurrentValue;
            return true;
        }

        // ---------- 数据 ----------

        private class Task
        {
            /// <summary>修前的完整边线(世界坐标)</summary>
            public Curve Axis;
            /// <summary>
            /// Index into Run's slot lists.
            /// </summary>
            public int SrcIndex = -1;        // -1 = 自由曲线(输出为单板)
            /// <summary>
            /// Plane of the face or curve; its Z sets which side counts as up.
            /// </summary>
            public Plane BasePlane;
            public Vector3d OutDir;          // 折弯线的外侧单位向量 (在 BasePlane 内)
            public Guid SrcId;
            public bool IsLine;              // 直线边 -> 可算斜接面
            /// <summary>
            /// Parameters on Axis's domain; they start as the full domain and corner trim and
            /// relief shrink only move them inward.
            /// </summary>
            public double T0, T1;            // 折弯线的实际走刀范围
            public Brep Flange;              // 产出的折边
            /// <summary>
            /// Valid only when HasFlangePlane is true.
            /// </summary>
            public Plane FlangePlane;        // 折边所在平面
            public bool HasFlangePlane;

            /// <summary>
            /// Copies the whole axis when the range can't be trimmed.
            /// </summary>
            public Curve TrimmedAxis() { return Axis.Trim(T0, T1) ?? Axis.DuplicateCurve(); }
        }

        private class Corner
        {
            /// <summary>
            /// The two tasks meeting at the corner; both have the same SrcIndex.
            /// </summary>
            public Task A, B;
            public int EndA, EndB;           // 0=起点端点, 1=终点端点
            public Point3d Pt;               // 拐点 (两条折弯线的共同端点)
        }

        /// <summary>
        /// Defaults here are the first-run values; LoadOpt overwrites them from the settings file
        /// and SaveOpt writes them back.
        /// </summary>
        public class Opt
        {
            /// <summary>
            /// Entered height, read through HeightBase in Run.
            /// </summary>
            public double Height = 20.0;
            public double Angle = 90.0;      // ° 内侧角
            public double Thickness = 2.0;
            public double Gap = 0.2;         // 拐角间隙
            /// <summary>
            /// Relief slot width and depth, floored in BuildReliefs.
            /// </summary>
            public double ReliefW = 2.0;
            public double ReliefD = 3.0;
            public int HeightBase;           // 0=外形 1=内侧净高 2=扣板厚
            public bool FlipDir;             // 向下
            public int Corner;               // 0=斜接 1=对接留缝 2=搭接
            public int Relief;               // 0=无 1=方 2=圆头 3=圆孔
            /// <summary>
            /// JoinResult also controls whether DeleteSrc applies to source breps.
            /// </summary>
            public bool JoinResult = true;
            public bool DeleteSrc = true;
            public bool Group;
            public bool SelectNew = true;
        }
    }
}
