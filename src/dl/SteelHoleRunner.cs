/*
 * Runs a plate fabrication command: it gathers rectangular plate outlines, either preselected or
 * picked, and loops the native parameter dialog until the user confirms or cancels. It then builds
 * every plate inside one undo record. ExtractPlate turns each closed curve into a Plate with a
 * centered, sign-normalised plane plus a width and height. BuildOne lays out holes from
 * HolePoints, slots from CreateSlot, an optional outward offset, center holes and a mark placed by
 * PlaceMark. Each plate yields two id lists: the slot sheet stays in place while the round-hole
 * sheet moves along the plate normal. All parameters travel in one SteelHoleIO value that the
 * dialog edits by reference and that is saved before building.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.dl
{
    public static class SteelHoleRunner
    {
    

        /// <summary>
        /// Needs an active document and a loaded native library before anything else; the final
        /// dialog result then decides whether settings are saved, the command stops, or plates are
        /// built.
        /// </summary>
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }

            string err;
            if (!SteelHoleNative.EnsureLoaded(out err))
            { Dialogs.ShowMessage(err, "钢板孔位"); return; }

            var io = SteelHoleSettings.Load();
            var plates = TryUsePreselected(doc);

            // 对话框里点「选择钢板」会返回 2 → 先去选外框，再把同一个对话框
            // 重新打开（参数保留）；用户确认或取消才往下走。
            int dlgRes;
            for (; ; )
            {
                // These dialog fields are refreshed on every pass, so after a reselection the
                // dialog shows the first plate's size, the current count and the current layers;
                // with no plates the size is sent as 0.
                io.plateW = plates.Count > 0 ? plates[0].W : 0;
                io.plateH = plates.Count > 0 ? plates[0].H : 0;
                io.plateCount = plates.Count;
                io.layerList = LayerList(doc);

                // The dialog edits io in place; an exception here ends the command without saving
                // anything.
                try { dlgRes = SteelHoleNative.ShowSteelHoleDialog(ref io); }
                catch (Exception ex)
                {
                    Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "钢板孔位");
                    return;
                }
                if (dlgRes == -20)
                { RhinoApp.WriteLine("钢板孔位：未授权，功能不可用。"); return; }
                if (dlgRes != 2) break;   // 2 = 选择钢板 → 去选，选好后回到对话框
                var picked = TryPickPlates(doc);
                if (picked.Count > 0) plates = picked;   // 没选着就保留原来的
            }
            // Result 1 saves the edited settings but still ends the command, because only result 0
            // continues to the build below.
            if (dlgRes == 1) SteelHoleSettings.Save(io);
            if (dlgRes != 0) { RhinoApp.WriteLine("钢板孔位：已取消。"); return; }

            // 钢板可以出对话框之后才选 —— 若还没选外框，就在这里再去选一次。
            if (plates.Count == 0)
            {
                plates = TryPickPlates(doc);
                if (plates.Count == 0) return;
            }
            // Saved again here so the settings persist for the 0 result, including when the plates
            // were picked only after the dialog closed.
            SteelHoleSettings.Save(io);

            Build(doc, plates, io);
        }

        /// <summary>要选的目标。可以一次选多块钢板，
        /// 每块都按同一套参数生成一组孔，预览显示选中的第一块。</summary>
        static List<Plate> TryPickPlates(RhinoDoc doc)
        {
            var plates = new List<Plate>();
            var gp = new GetObject();
            gp.SetCommandPrompt("请选择钢板矩形外框（封闭矩形，可多选，回车一次全部生成）");
            gp.GeometryFilter = ObjectType.Curve;
            gp.GeometryAttributeFilter = GeometryAttributeFilter.ClosedCurve;
            gp.SubObjectSelect = false;
            gp.GroupSelect = true;
            // Preselection is turned off and the selection is cleared before picking, so only
            // objects picked in this prompt are returned.
            gp.EnablePreSelect(false, true);
            gp.DeselectAllBeforePostSelect = true;

            // GetMultiple(1, 0) asks for at least one object with no upper limit; pressing Enter
            // without a pick or cancelling returns the empty list.
            if (gp.GetMultiple(1, 0) != GetResult.Object)
                return plates;   // 空列表；呼叫方会在对话框里再问一次

            int bad = 0;
            for (int i = 0; i < gp.ObjectCount; i++)
            {
                Plate p;
                // quiet is true, so a rejected object prints nothing on its own; rejections are
                // only counted and reported once below.
                if (ExtractPlate(gp.Object(i), true, out p)) { plates.Add(p); continue;}
                bad++;
            }
            if (bad > 0)
                RhinoApp.WriteLine($"钢板孔位：{bad} 个对象不是封闭矩形，已跳过。");
            if (plates.Count > 1)
                RhinoApp.WriteLine($"钢板孔位：选中 {plates.Count} 块钢板，按同一套参数逐块生成（预览显示第 1 块）。");
            else if (plates.Count == 0 && gp.ObjectCount > 0)
                RhinoApp.WriteLine("错误：选中的都不是封闭矩形。");
            return plates;
        }

        // 进入命令前已选中的对象也接受 —— 适合先框好钢板再跑命令的习惯。
        static List<Plate> TryUsePreselected(RhinoDoc doc)
        {
            var plates = new List<Plate>();
            // Any exception while reading the selection discards the partial list, so Run falls
            // back to an empty set and asks later.
            try
            {
                var selected = doc.Objects.GetSelectedObjects(false, false);
                foreach (var o in selected)
                    if (ExtractPlate(new ObjRef(o), true, out var p)) plates.Add(p);
            }
            catch
            {
                plates.Clear();
            }
            return plates;
        }

        /// <summary>校验引用是否为一块可用的矩形钢板。</summary>
        static bool ExtractPlate(ObjRef objRef, bool quiet, out Plate plate)
        {
            plate = null;
            // Curve() gives null for an object that is not a curve, which ends the check at once.
            Curve rect = objRef.Curve();
            if (rect == null || !rect.IsValid) { if (!quiet) RhinoApp.WriteLine("错误：选中的对象不是有效曲线。"); return false; }

            Polyline poly;
            // TryGetPolyline fails for curves with arcs or free-form spans. IsRectangle both
            // validates poly and replaces it with a clean closed four-corner outline, which the
            // rest of this method reads.
            if (!rect.IsClosed || !rect.TryGetPolyline(out poly) || !IsRectangle(ref poly))
            { if (!quiet) RhinoApp.WriteLine("错误：请选择封闭的矩形外框。"); return false; }

            Plane fitPlane;
            // Only the fitted plane's normal, and its X axis as a fallback, are used; its origin
            // and in-plane orientation are dropped.
            if (Plane.FitPlaneToPoints(poly, out fitPlane) != PlaneFitResult.Success)
            { if (!quiet) RhinoApp.WriteLine("错误：无法从外框拟合板材平面。"); return false; }

            Vector3d n = fitPlane.Normal;
            // The normal is flipped to point toward +Z, or toward +Y when it lies flat, or toward
            // +X when it lies along X. For example, an outline drawn clockwise in the XY plane
            // with normal (0,0,-1) gets (0,0,1), so the winding direction never changes the
            // resulting plane.
            if (n.Z < -1e-9 || (Math.Abs(n.Z) <= 1e-9 && (n.Y < -1e-9 || (Math.Abs(n.Y) <= 1e-9 && n.X < 0))))
                n = -n;

            // The first edge is projected into the plate plane by removing its normal component
            // (width * n is the dot product), which gives one of the rectangle's side directions.
            Vector3d width = poly[1] - poly[0];
            width -= width * n * n;
            if (!width.Unitize())
                width = fitPlane.XAxis;

            Vector3d third = Vector3d.CrossProduct(n, width);
            Vector3d xAxis = width;
            // Of the four in-plane side directions, the one closest to world X becomes the plate X
            // axis, or the one closest to world Y when the normal is nearly along X. Example: a
            // rectangle in XY rotated 30 degrees scores 0.866, -0.866, -0.5 and 0.5, so the edge
            // at 30 degrees wins.
            Vector3d preferred = Math.Abs(n.X) > 0.9 ? Vector3d.YAxis : Vector3d.XAxis;
            double bestDot = double.MinValue;
            foreach (Vector3d candidate in new[] { width, -width, third, -third })
            {
                double dot = candidate * preferred;
                // The 1e-9 margin keeps the earlier candidate on ties, so the order width, -width,
                // third, -third settles equal scores.
                if (dot > bestDot + 1e-9)
                {
                    bestDot = dot;
                    xAxis = candidate;
                }
            }

            // Y = n × X keeps the plane right-handed with the normalised normal.
            Vector3d yAxis = Vector3d.CrossProduct(n, xAxis);
            var raw = new Plane(poly[0], xAxis, yAxis);
            // Width and height come from the vertex extents in the raw plane, so they do not
            // depend on which corner is first. Example: a 200 by 100 outline with its long side on
            // the chosen X axis spans 200 in U and 100 in V, giving W 200 and H 100.
            double minU = double.MaxValue, minV = double.MaxValue;
            double maxU = double.MinValue, maxV = double.MinValue;
            foreach (Point3d pt in poly)
            {
                double u;
                double v;
                raw.ClosestParameter(pt, out u, out v);
                minU = Math.Min(minU, u);
                maxU = Math.Max(maxU, u);
                minV = Math.Min(minV, v);
                maxV = Math.Max(maxV, v);
            }
            double panelW = maxU - minU;
            double panelH = maxV - minV;
            if (panelW < 1e-6 || panelH < 1e-6)
            { if (!quiet) RhinoApp.WriteLine("错误：外框尺寸无效。"); return false; }

            // The middle of both ranges, mapped back to world space, becomes the origin of the
            // final plane; this is the reference point for all hole and mark coordinates.
            Point3d center = raw.PointAt((minU + maxU) / 2, (minV + maxV) / 2, 0);
            var pl = new Plane(center, xAxis, yAxis);
            plate = new Plate { Rect = rect, Src = objRef, Pl = pl, W = panelW, H = panelH };
            return true;
        }

        /// <summary>判定顶点是否构成一个（可以歪斜的）矩形：恰好四个顶点、
        /// 相邻边垂直、对边等长。矩形在自己的平面内，跟坐标轴是否对齐无关。</summary>
        static bool IsRectangle(ref Polyline poly)
        {
            // A closed four-corner polyline normally has five points, with the last equal to the
            // first; fewer than four points can never qualify.
            if (poly == null || poly.Count < 4) return false;
            var pts = new List<Point3d>(poly);
            // Makes sure the list ends where it starts, so the loop below can always treat the
            // last point as the closing duplicate.
            if (pts[0].DistanceTo(pts[pts.Count - 1]) > 1e-9) pts.Add(pts[0]);
            // Tolerances scale with the bounding-box diagonal, so the test behaves the same at any
            // model size; a set of points of zero size is rejected.
            double size = new BoundingBox(pts).Diagonal.Length;
            if (size <= 1e-9) return false;

            // 丢掉退化的顶点（重合点、和上一个点太近的）
            double minLen = size * 1e-6;
            // Points within size*1e-6 of the last kept point are dropped, and a final point that
            // returns to the first is removed, leaving an open ring of distinct corners.
            var verts = new List<Point3d>();
            for (int i = 0; i < pts.Count - 1; i++)
                if (verts.Count == 0 || verts[verts.Count - 1].DistanceTo(pts[i]) > minLen) verts.Add(pts[i]);
            if (verts.Count > 1 && verts[verts.Count - 1].DistanceTo(verts[0]) <= minLen)
                verts.RemoveAt(verts.Count - 1);

            // 剔掉边上多余的共线点
            bool changed = true;
            // Repeatedly removes one vertex whose incoming and outgoing edges point the same way
            // (cosine above 0.999999999) and rescans, until four remain or nothing changes.
            // Example: a rectangle with an extra midpoint on one side has five vertices and loses
            // the midpoint. Edges that reverse direction are kept and fail the later checks.
            while (changed && verts.Count > 4)
            {
                changed = false;
                for (int i = 0; i < verts.Count; i++)
                {
                    var prev = verts[(i + verts.Count - 1) % verts.Count];
                    var curr = verts[i];
                    var next = verts[(i + 1) % verts.Count];
                    var v1 = curr - prev;
                    var v2 = next - curr;
                    if (v1.Unitize() && v2.Unitize() && (v1 * v2) > 0.999999999)
                    { verts.RemoveAt(i); changed = true; break; }
                }
            }
            if (verts.Count != 4) return false;

            // Every corner, including the wrap-around ones, must have |cos| of at most 0.001
            // between adjacent unit edges, which is within about 0.06 degrees of square.
            for (int i = 0; i < 4; i++)
            {
                Vector3d e1 = verts[(i + 1) % 4] - verts[i];
                Vector3d e2 = verts[(i + 2) % 4] - verts[(i + 1) % 4];
                if (!e1.Unitize() || !e2.Unitize()) return false;
                if (Math.Abs(e1 * e2) > 0.001) return false;   // 相邻边必须垂直
            }
            double w1 = verts[0].DistanceTo(verts[1]), w2 = verts[1].DistanceTo(verts[2]);
            double w3 = verts[2].DistanceTo(verts[3]), w4 = verts[3].DistanceTo(verts[0]);
            // Opposite sides must agree within 0.1 percent of the longer one.
            if (Math.Abs(w1 - w3) > Math.Max(w1, w3) * 0.001 ||
                Math.Abs(w2 - w4) > Math.Max(w2, w4) * 0.001) return false; // 对边等长

            // poly becomes exactly the four corners plus the closing point, and ExtractPlate
            // relies on this when it reads poly[0] and poly[1].
            poly = new Polyline(new[] { verts[0], verts[1], verts[2], verts[3], verts[0] });
            return true;
        }

        /// <summary>一块待加工的钢板：外框封闭矩形 + 拟合出来的板材平面 + 尺寸。</summary>
        public class Plate
        {
            public Curve Rect;          // 外框曲线
            public ObjRef Src;          // 原始外框对象（只有「生成后删除选中」时才真删）
            public Plane Pl;            // 板材平面：原点在外框中心，X 轴尽量贴近世界 X
            public double W;            // 外框沿平面 X 方向的尺寸
            public double H;            // 外框沿平面 Y 方向的尺寸
        }

        static void Build(RhinoDoc doc, List<Plate> plates, SteelHoleNative.SteelHoleIO io)
        {
            // These values only feed the summary message; BuildOne recomputes the same formulas.
            // Example: holeDia 18, slotExtra 4 and slotLenMul 2 give a 22 by 44 slot, and a
            // negative extra or a factor below 1 is clamped away.
            double holeDia = io.holeDia;
            double slotW = holeDia + Math.Max(0.0, io.slotExtra);     // 长圆孔宽
            double slotLen = slotW * Math.Max(1.0, io.slotLenMul);    // 长圆孔长

            // 中心孔：开在板中心。
            int centerMode = io.centerHoleMode;
            // The radius is nonzero only for modes 1 to 3 with a positive diameter. Mode 1 puts
            // the hole on the round-hole sheet, mode 2 on the slot sheet and mode 3 on both,
            // matching what BuildOne creates.
            double centerR = (centerMode >= 1 && centerMode <= 3 && io.centerHoleDia > 0) ? io.centerHoleDia / 2.0 : 0.0;
            bool centerOnLong = centerR > 0 && (centerMode == 2 || centerMode == 3);
            bool centerOnShort = centerR > 0 && (centerMode == 1 || centerMode == 3);

            string markText = (io.markText ?? "").Trim();
            // Every addition, move and deletion for all plates goes into this single undo record;
            // the finally block closes it even if building throws.
            uint undoRecord = doc.BeginUndoRecord("生成钢板圆孔和长圆孔");
            try
            {
                doc.Views.RedrawEnabled = false;
                string warn = null;
                // Both layers are resolved once for all plates. A null attribute means the object
                // goes on the current layer, and any warning is held back and printed after the
                // summary.
                ObjectAttributes frameAttr = LayerAttr(doc, io.frameLayer, ref warn);
                ObjectAttributes markAttr = LayerAttr(doc, io.markLayer, ref warn);
                var created = new List<Guid>();
                int madeCount = 0, failCount = 0, markFailCount = 0;

                foreach (var p in plates)
                {
                    string why;
                    bool markFit;
                    // BuildOne fails only before it adds any object for that plate, so a failed
                    // plate leaves nothing behind while the loop continues with the next one.
                    if (BuildOne(doc, p, io, frameAttr, markAttr, created, out markFit, out why))
                        madeCount++;
                    else
                    {
                        failCount++;
                        if (why != null) RhinoApp.WriteLine("钢板孔位：" + why);
                    }
                    // markFit starts true and changes only when a mark is placed, so plates
                    // without a mark never count here.
                    if (!markFit) markFailCount++;
                }

                if (io.selectCreated != 0 && created.Count > 0)
                {
                    doc.Objects.UnselectAll();
                    foreach (var id in created) doc.Objects.Select(id);
                }

                string holeDesc = "";
                // Corners are shared by two sides, so the border holds 2*nx + 2*ny - 4 holes; for
                // example nx 4 and ny 3 give 10. The count is reported only when there are more
                // than the four corners.
                int nx = ClampHoleCount(io.holeCountX), ny = ClampHoleCount(io.holeCountY);
                if (nx > 2 || ny > 2)
                    holeDesc += $"，每块 {2 * nx + 2 * ny - 4} 个孔(X 方向 {nx} / Y 方向 {ny})";
                if (centerR > 0) holeDesc += $"，中心孔 Ø{centerR * 2} 开在{(centerOnLong && centerOnShort ? "上下板" : centerOnLong ? "上板" : "下板")}";
                if (markText.Length > 0 && io.markHeight > 0)
                    holeDesc += $"，标记文字「{markText}」";
                RhinoApp.WriteLine($"钢板孔位：已生成{(plates.Count > 1 ? " " + madeCount + " 块" : "")}(圆孔 Ø{holeDia}，长孔 {slotW}×{slotLen}，方向 {(io.slotDirX != 0 ? "X" : "Y")}{holeDesc})。Ctrl+Z 可撤销。");
                if (failCount > 0)
                    RhinoApp.WriteLine($"钢板孔位：{failCount} 块没生成成功(原因见上)。");
                if (warn != null) RhinoApp.WriteLine(warn);
                if (markFailCount > 0)
                    RhinoApp.WriteLine((plates.Count > 1 ? markFailCount + " 块" : "") +
                        "板上找不到不压孔的地方放标记文字，已放在中心孔正下方 —— 请调小字高或缩短文字。");
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
                // The record is ended only when BeginUndoRecord returned a nonzero serial number.
                if (undoRecord != 0) doc.EndUndoRecord(undoRecord);
                doc.Views.Redraw();
            }
        }

        /// <summary>把一块钢板按当前参数生成孔和标记。成功/失败分别返回。</summary>
        static bool BuildOne(RhinoDoc doc, Plate p, SteelHoleNative.SteelHoleIO io,
                             ObjectAttributes frameAttr, ObjectAttributes markAttr,
                             List<Guid> created, out bool markFit, out string why)
        {
            markFit = true;
            why = null;
            Curve rect = p.Rect;
            Plane plate = p.Pl;
            // The tolerance never drops below RhinoMath.ZeroTolerance, so the offset still gets a
            // positive value when the model tolerance is zero.
            double tol = Math.Max(doc.ModelAbsoluteTolerance, RhinoMath.ZeroTolerance);
            double offsetDist = io.offsetDist;
            double holeDia = io.holeDia;
            double slotW = holeDia + Math.Max(0.0, io.slotExtra);
            double slotLen = slotW * Math.Max(1.0, io.slotLenMul);
            Vector3d slotAxis = io.slotDirX != 0 ? plate.XAxis : plate.YAxis;

            Curve offsetRect = null;
            if (io.doOffset != 0)
            {
                // On failure the method returns before anything is added, so the plate leaves no
                // partial objects.
                offsetRect = OffsetOutward(rect, plate, offsetDist, tol);
                if (offsetRect == null) { why = "向外偏移失败，请检查外框曲线。"; return false; }
            }

            // 长圆孔的宽度方向：在板平面内、垂直于槽向
            Vector3d slotWidth = Vector3d.CrossProduct(plate.Normal, slotAxis);
            if (!slotWidth.Unitize()) { why = "无法计算长圆孔平面。"; return false; }

            var circles = new List<Guid>();   // 圆孔
            var slots = new List<Guid>();     // 长圆孔
            // Half sizes come from the outline's bounding box in the plate plane, and circleOffX
            // and circleOffY are added to them, so negative values pull the holes inward. Example:
            // a 600 by 400 plate with both offsets at -50 gives cx 250 and cy 150.
            BoundingBox bb = rect.GetBoundingBox(plate);
            double halfW = (bb.Max.X - bb.Min.X) / 2.0;
            double halfH = (bb.Max.Y - bb.Min.Y) / 2.0;
            double cx = halfW + io.circleOffX;
            double cy = halfH + io.circleOffY;
            // Each hole position gets both a round hole and a slot, so the two sheets match hole
            // for hole.
            var pts = HolePoints(cx, cy, io.holeCountX, io.holeCountY);
            foreach (var xy in pts)
            {
                Point3d c = plate.PointAt(xy[0], xy[1], 0);
                circles.Add(doc.Objects.AddCircle(new Circle(new Plane(c, plate.Normal), holeDia / 2.0)));
                // The slot plane's X axis is slotAxis, which is the direction CreateSlot uses for
                // the length.
                slots.Add(CreateSlot(doc, new Plane(c, slotAxis, slotWidth), slotLen, slotW));
            }

            // 长孔板：长圆孔 + 外框线（+ 偏移外框）
            var slotSheetIds = new List<Guid>(slots) { doc.Objects.AddCurve(rect, frameAttr) };
            if (offsetRect != null) slotSheetIds.Add(doc.Objects.AddCurve(offsetRect));
            Curve offsetSource = offsetRect ?? rect;

            // 圆孔板：圆孔 + 外框（有偏移时用偏移外框）
            var circleSheetIds = new List<Guid>(circles) { doc.Objects.AddCurve(offsetSource.DuplicateCurve(), offsetRect == null ? frameAttr : null) };
            // 中心孔：开在板中心
            int centerMode = io.centerHoleMode;
            double centerR = (centerMode >= 1 && centerMode <= 3 && io.centerHoleDia > 0) ? io.centerHoleDia / 2.0 : 0.0;
            if (centerR > 0 && (centerMode == 2 || centerMode == 3))
                slotSheetIds.Add(doc.Objects.AddCircle(new Circle(plate, centerR)));
            if (centerR > 0 && (centerMode == 1 || centerMode == 3))
                circleSheetIds.Add(doc.Objects.AddCircle(new Circle(plate, centerR)));

            string markText = (io.markText ?? "").Trim();
            if (markText.Length > 0 && io.markHeight > 0)
            {
                // 标记落点：挑一个既不压孔、也不压中心孔的地方。
                // 长圆孔在 X/Y 方向的半宽按槽向分开算。
                double slotRX = io.slotDirX != 0 ? slotLen / 2.0 : slotW / 2.0;
                double slotRY = io.slotDirX != 0 ? slotW / 2.0 : slotLen / 2.0;
                // 先在板平面上造一份文字量宽度（造不出就按字数估），
                // 再按这个宽度确定落点，最后在落点的平面上造正式的文字。
                TextEntity tlen = MakeMark(doc, markText, plate, io.markHeight);
                double textWidth = io.markHeight * markText.Length * 0.6;
                if (tlen != null)
                {
                    var tb = tlen.GetBoundingBox(plate);
                    if (tb.IsValid && tb.Max.X - tb.Min.X > 0) textWidth = tb.Max.X - tb.Min.X;
                }
                // PlaceMark works in plate coordinates around the center. The returned point is
                // mapped to world, and false means the fallback spot below the center hole was
                // used.
                markFit = PlaceMark(halfW, halfH, textWidth, io.markHeight, centerR, pts, holeDia / 2.0, slotRX, slotRY, out double tx, out double ty);
                Plane markAt = new Plane(plate.PointAt(tx, ty, 0), plate.XAxis, plate.YAxis);
                // 两块板各造一份。
                var targets = new[] { slotSheetIds, circleSheetIds };
                // Each sheet gets its own text or curves, because the round-hole sheet's objects
                // are moved later.
                foreach (var target in targets)
                {
                    TextEntity t = MakeMark(doc, markText, markAt, io.markHeight);
                    if (t != null)
                    {
                        // 文字转曲线：炸开成曲线加入文档
                        if (io.markToCurves != 0)
                        {
                            // Explode is tried first and CreateCurves second; an exception from
                            // either just leaves parts empty.
                            Curve[] parts = null;
                            try { parts = t.Explode(); } catch { }
                            if (parts == null || parts.Length == 0)
                                try { parts = t.CreateCurves(t.DimensionStyle ?? doc.DimStyles.Current, false, 1.0, 0.0); } catch { }
                            int exploded = 0;
                            if (parts != null)
                                foreach (var part in parts)
                                {
                                    if (part == null) continue;
                                    Guid cid = doc.Objects.AddCurve(part, markAttr);
                                    if (cid != Guid.Empty) { target.Add(cid); exploded++; }
                                }
                            // Once at least one curve has been added, this sheet skips the text
                            // object; otherwise execution falls through and adds the text itself.
                            if (exploded > 0) continue;   // 炸开就不再造文字块
                        }
                        // 不炸开（或炸不开）：文字照建,但要确认字高真的是参数给的那个,
                        // 而不是被文档的注释缩放（DimensionScale）或旧覆盖样式顶掉。
                        Guid tid = doc.Objects.AddText(t, markAttr);
                        if (tid != Guid.Empty)
                        {
                            try
                            {
                                // The stored height is read back and forced to markHeight with
                                // scale 1 if it differs; any failure here leaves the text as it
                                // was added.
                                TextObject to = doc.Objects.FindId(tid) as TextObject;
                                TextEntity te = to == null ? null : to.TextGeometry;
                                if (te != null && Math.Abs(te.TextHeight - io.markHeight) > 1e-9)
                                {
                                    te.DimensionScale = 1.0;          // 绝对字高，不再被缩放
                                    te.TextHeight = io.markHeight;
                                    to.CommitChanges();
                                }
                            }
                            catch { }
                            target.Add(tid);
                        }
                    }
                }
            }

            // 分组：长孔组 = 长孔板，圆孔组 = 圆孔板。
            if (io.createGroups != 0)
            {
                // Fresh uniquely named groups are made for every plate, so each plate's two sheets
                // end up in separate groups.
                int gSlot = AddGroup(doc, "钢板_长孔组");
                if (gSlot >= 0) doc.Groups.AddToGroup(gSlot, slotSheetIds);
                int gCircle = AddGroup(doc, "钢板_圆孔组");
                if (gCircle >= 0) doc.Groups.AddToGroup(gCircle, circleSheetIds);
            }

            // 圆孔板沿板法向平移，避免和长孔板叠在一起
            var move = Transform.Translation(plate.Normal * io.moveDist);
            foreach (var id in circleSheetIds) doc.Objects.Transform(id, move, true);

            // 「生成后删除选中」：删掉原始外框。
            if (io.deleteSource != 0)
                doc.Objects.Delete(p.Src, true);

            // These ids are used by Build for the optional selection of new objects.
            created.AddRange(slotSheetIds);
            created.AddRange(circleSheetIds);
            return true;
        }

        /// <summary>建名字的组。同名已经有了(上次跑留下的)就在名字后加 _2 _3…,
        /// 别把这次的孔并进上次的组。</summary>
        static int AddGroup(RhinoDoc doc, string name)
        {
            // Tries the name as given, then name_2, name_3 and so on until it is unused. If adding
            // the named group fails, it falls back to an unnamed group, and callers still check
            // for a negative index.
            string actual = name;
            for (int n = 2; n < 100000 && doc.Groups.FindName(actual) != null; n++)
                actual = name + "_" + n;
            int index = doc.Groups.Add(actual);
            return index < 0 ? doc.Groups.Add() : index;
        }

        /// <summary>当前文档的所有图层（含子图层全路径），一行一个 —— 交给对话框填下拉框。</summary>
        static string LayerList(RhinoDoc doc)
        {
            var sb = new System.Text.StringBuilder();
            try
            {
                foreach (var l in doc.Layers)
                {
                    if (l == null || l.IsDeleted || l.IsReference) continue;
                    string path = l.FullPath ?? l.Name;
                    // A layer is skipped if its line would push the text past 4000 characters,
                    // which keeps the list handed to the dialog bounded; a shorter path later on
                    // can still fit.
                    if (string.IsNullOrEmpty(path) || sb.Length + path.Length + 1 > 4000) continue;
                    sb.Append(path).Append('\n');
                }
            }
            catch { }
            return sb.ToString();
        }

        /// <summary>图层名 → 物体属性（图层路径写成「父::子」）；放不上（含空名）就返回 null。</summary>
        static ObjectAttributes LayerAttr(RhinoDoc doc, string name, ref string warn)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) return null;
            // The full-path lookup runs first, then a plain-name lookup that ignores deleted
            // layers.
            int idx = doc.Layers.FindByFullPath(name, -1);
            if (idx < 0)
            {
                var l = doc.Layers.FindName(name);
                if (l != null && !l.IsDeleted) idx = l.Index;
            }
            // 名字里带分隔符「::」却找不到 → 不替你建，免得建出一条意料之外的图层树。
            if (idx < 0 && name.Contains("::"))
            { warn = $"钢板孔位：找不到图层「{name}」，放在当前图层。"; return null; }
            // A plain name that is not found is created as a new layer colored black; names
            // containing "::" never reach this point unresolved.
            if (idx < 0)
            {
                idx = doc.Layers.Add(name, System.Drawing.Color.Black);
                if (idx < 0) { warn = $"钢板孔位：建不出图层「{name}」，放在当前图层。"; return null; }
            }
            var attr = doc.CreateDefaultAttributes();
            attr.LayerIndex = idx;
            return attr;
        }

        /// <summary>在平面 at 上造一段文字（不加入文档）。
        /// 文字方向强制为平面内。</summary>
        static TextEntity MakeMark(RhinoDoc doc, string text, Plane at, double h)
        {
            TextEntity t = null;
            // A creation failure or an exception returns null, which callers treat as having no
            // text.
            try { t = TextEntity.Create(text, at, doc.DimStyles.Current, false, 0, 0); } catch { }
            if (t == null) return null;
            try
            {
                DimensionStyle style = doc.DimStyles.Current;
                // When the current style does not keep text in-plane, a duplicate set to InPlane
                // is applied as an override, so the mark lies flat in the plate plane.
                if (style != null && style.TextOrientation != TextOrientation.InPlane)
                {
                    DimensionStyle flat = style.Duplicate();
                    flat.TextOrientation = TextOrientation.InPlane;
                    t.SetOverrideDimStyle(flat);
                }
            }
            catch { }
            // DimensionScale = 1 关掉注释缩放，字高就是给定的 TextHeight。
            try { t.DimensionScale = 1.0; t.TextHeight = h; } catch { }
            // Middle-center justification makes the plane origin the center of the text, which
            // matches the center point that PlaceMark returns.
            t.Justification = TextJustification.MiddleCenter;   // 以文字中心定位
            t.Plane = at;
            return t;
        }

        /// <summary>孔数钳位到 [2,100]：0/1 之类的废值当两角，避免除零与出 (nx-1)=0 的单孔。</summary>
        public static int ClampHoleCount(int n) => n < 2 ? 2 : (n > 100 ? 100 : n);

        /// <summary>板上孔的中心坐标（相对板中心）：上下两边各 nx 个、左右两边各 ny 个，四角算在上下两边上。</summary>
        static List<double[]> HolePoints(double cx, double cy, int nx, int ny)
        {
            // Example: cx 250, cy 150, nx 3 and ny 3 give x at -250, 0 and 250 on rows y = ±150,
            // plus (±250, 0), eight points in total.
            nx = ClampHoleCount(nx); ny = ClampHoleCount(ny);
            var pts = new List<double[]>();
            for (int i = 0; i < nx; i++)
            {
                // Dividing by nx-1 spaces the points evenly with both ends on the corners; the
                // clamp guarantees the divisor is at least 1.
                double px = -cx + 2.0 * cx * i / (nx - 1);
                pts.Add(new[] { px, -cy }); pts.Add(new[] { px, cy });
            }
            // j runs from 1 to ny-2 so the corners, already placed by the top and bottom rows, are
            // not added twice.
            for (int j = 1; j < ny - 1; j++)
            {
                double py = -cy + 2.0 * cy * j / (ny - 1);
                pts.Add(new[] { -cx, py }); pts.Add(new[] { cx, py });
            }
            return pts;
        }

        /// <summary>标记文字落点（相对板中心）：文字矩形外扩一圈间隙后，须落在板内、不压中心孔（半径 R）、
        /// 不压各孔位的圆孔（半径 r1）和长圆孔外包矩形（半宽 sx/sy）。先试几个靠近中心孔的位置，
        /// 再在网格上找离中心最近的可行点；都不行就放中心孔正下方并返回 false。</summary>
        static bool PlaceMark(double hw, double hh, double tw, double th, double R,
                              List<double[]> holes, double r1, double sx, double sy, out double x, out double y)
        {
            // The gap is 30 percent of the text height on every side; it counts toward the plate
            // edge as well as the holes.
            double gap = th * 0.3;   // 文字四周的安全间隙
            // clash: 以 (px,py) 为文字中心时，文字矩形（含间隙）是否出板或压孔
            Func<double, double, bool> clash = (px, py) => {
                double x0 = px - tw / 2 - gap, x1 = px + tw / 2 + gap, y0 = py - th / 2 - gap, y1 = py + th / 2 + gap;
                if (x0 < -hw || x1 > hw || y0 < -hh || y1 > hh) return true;
                // 矩形-圆相交：圆心夹到矩形内的点，判距离 < 半径
                Func<double, double, double, bool> circ = (ox, oy, r) => {
                    if (r <= 0) return false;
                    // Clamps the circle center into the rectangle to find the nearest point, then
                    // compares the squared distance with the squared radius.
                    double qx = Math.Max(x0, Math.Min(ox, x1)), qy = Math.Max(y0, Math.Min(oy, y1));
                    return (qx - ox) * (qx - ox) + (qy - oy) * (qy - oy) < r * r;
                };
                if (circ(0, 0, R)) return true;
                foreach (var hp in holes)
                {
                    double ox = hp[0], oy = hp[1];
                    if (circ(ox, oy, r1)) return true;                 // 文字矩形 ∩ 圆孔
                    // Slots are tested through their bounding rectangle, so their rounded ends
                    // count as square corners.
                    if (x0 < ox + sx && x1 > ox - sx && y0 < oy + sy && y1 > oy - sy) return true; // 文字矩形 ∩ 长圆孔外包
                }
                return false;
            };
            // The trials are the center itself, then just above, below, right and left of the
            // center hole, each separated by the gap.
            double core = Math.Max(0, R);
            // 先试中心和紧贴中心孔上下左右的位置
            double[][] trials = { new[] { 0.0, 0.0 },
                                  new[] { 0.0, core + gap + th / 2 }, new[] { 0.0, -(core + gap + th / 2) },
                                  new[] { core + gap + tw / 2, 0.0 }, new[] { -(core + gap + tw / 2), 0.0 } };
            foreach (var c in trials)
                if (!clash(c[0], c[1])) { x = c[0]; y = c[1]; return true; }
            // 再在整块板上按网格扫描，取离中心最近的可行点
            double cell = Math.Max(Math.Max(th / 2, 0.001), Math.Max(hw, hh) / 200);
            int ni = (int)(hw / cell) + 1, nj = (int)(hh / cell) + 1;
            double best = double.MaxValue; bool found = false; x = 0; y = 0;
            for (int i = -ni; i <= ni; i++)
                for (int j = -nj; j <= nj; j++)
                {
                    double fx = i * cell, fy = j * cell, d2 = fx * fx + fy * fy;
                    // Points no closer than the best so far are skipped before the costly clash
                    // test; with equal distances the first point scanned is kept.
                    if (d2 >= best) continue;
                    if (clash(fx, fy)) continue;
                    best = d2; x = fx; y = fy; found = true;
                }
            // The fallback point is returned without a clash test.
            if (!found) { x = 0; y = -(core + gap + th / 2); return false; }   // 实在没地方：退到中心孔正下方
            return true;
        }

        /// <summary>把外框向外偏移 dist（候选里取面积最大的那条）。
        /// 失败返回 null。</summary>
        static Curve OffsetOutward(Curve rect, Plane plane, double dist, double tol)
        {
            // A distance of zero or less returns a plain duplicate, so the offset outline then
            // repeats the frame.
            if (dist <= 0) return rect.DuplicateCurve();
            BoundingBox bb = rect.GetBoundingBox(plane);
            double span = Math.Max(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y);
            // 参考点放在板平面里、离外框远远的外边
            Point3d refPt = plane.Origin + plane.XAxis * (span + dist + 10);

            Curve best = null;
            double bestArea = double.MinValue;
            foreach (var pt in new[] { refPt, plane.Origin })
            {
                Curve[] offs = rect.Offset(pt, plane.Normal, dist, tol, CurveOffsetCornerStyle.Sharp);
                if (offs == null) continue;
                foreach (var cv in offs)
                {
                    var amp = AreaMassProperties.Compute(cv);
                    // When area properties cannot be computed, the area of the curve's world
                    // bounding box is used for the comparison instead.
                    double area = amp != null ? Math.Abs(amp.Area) : cv.GetBoundingBox(true).Area;
                    if (area > bestArea) { bestArea = area; best = cv; }
                }
            }
            return best;
        }

        /// <summary>长圆孔：沿平面 x 轴，两端半圆圆心在 ±(length-diameter)/2，加两条直边。</summary>
        static Guid CreateSlot(RhinoDoc doc, Plane plane, double length, double diameter)
        {
            // Example: length 44 and diameter 22 give off 11 and radius 11, with arcs centered at
            // x = ±11 and straight sides from -11 to 11 at y = ±11, so the slot is 44 long in
            // total; off is clamped at 0.
            double radius = diameter / 2;
            double off = Math.Max(0.0, (length - diameter) / 2);
            var slot = new PolyCurve();
            // The segments run right arc from top to bottom, bottom side, left arc from bottom to
            // top, then top side, so each one starts where the previous ended and the curve
            // closes.
            slot.Append(new Arc(plane.PointAt(off, radius, 0), plane.PointAt(off + radius, 0, 0), plane.PointAt(off, -radius, 0)));
            slot.Append(new Line(plane.PointAt(off, -radius, 0), plane.PointAt(-off, -radius, 0)));
            slot.Append(new Arc(plane.PointAt(-off, -radius, 0), plane.PointAt(-off - radius, 0, 0), plane.PointAt(-off, radius, 0)));
            slot.Append(new Line(plane.PointAt(-off, radius, 0), plane.PointAt(off, radius, 0)));
            return doc.Objects.AddCurve(slot);
        }
    }
}
