/*
 * Builds 2D drawing geometry for one unfolded part. Build slices the part's Brep with planes
 * normal to its bend axis, keeps the slice with the longest joined outline, lays it flat in world
 * XY, then adds an optional thickness band and a length label per segment. Views projects every
 * Brep edge onto three orthographic planes or one isometric plane, flattens each projection to XY
 * and arranges the results. Both return DrawItems tagged with the given layer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Acute.Cmd.SheetMetalUnfold
{
    // 【 展开图 】上每个零件的折弯正视图：零件的“正立面”。
    // 求法：沿弯曲轴 C 作一组垂直于它的剖面，其中外形总长最长的那个就是正视图；
    // 再把那个剖面转到 XY 平面上。
    public static class BendSketch
    {
        /// <summary>
        /// Returns an empty list when the bend axis is invalid or tiny, when no slice cuts the
        /// Brep, or when RootToFlat has no inverse.
        /// </summary>
        public static List<DrawItem> Build(RhinoDoc doc, FlatPart p, SheetNative.SheetUnfoldIO io,
            double h, int layer)
        {
            var items = new List<DrawItem>();
            if (!p.BendAxis3d.IsValid || p.BendAxis3d.IsTiny()) return items;
            double tol = doc.ModelAbsoluteTolerance;
            var axis = p.BendAxis3d; axis.Unitize();

            // —— 沿 C 切几刀，挑最长的那个 ——
            // axis = 零件的折弯轴 BendAxis3d
            // GetBoundingBox(plane) 是在这条轴上取的跨度。
            var bb = p.Source.GetBoundingBox(new Plane(p.RootCentroid3d, axis));
            int n = Math.Max(1, io.sectionSolve);           // 沿 C 切几刀
            Curve[] best = null; double bestLen = -1; Point3d bestPt = p.RootCentroid3d;
            for (int k = 0; k < n; k++)
            {
                // bb.Min.Z / bb.Max.Z = 包围盒在那条轴方向上的最小、最大投影
                double w = bb.Min.Z + (bb.Max.Z - bb.Min.Z) * ((k + 0.5) / n);
                // p.RootCentroid3d + axis * w = 根形心沿轴平移 w 得到的那一点（截平面通过它）
                Point3d pt = p.RootCentroid3d + axis * w;
                Curve[] seg;                               // 输出：切出来的这刀的轮廓线
                Point3d[] _;                               // 输出：交点
                // p.Source = 零件的 Brep;new Plane(pt, axis) = 过 pt、法向 = 弯曲轴 的截平面
                if (!Intersection.BrepPlane(p.Source, new Plane(pt, axis), tol, out seg, out _)) continue;
                if (seg == null || seg.Length == 0) continue;
                // 把截出来的碎片接成连续曲线（容差 tol*2），再取总长 s
                Curve[] joined = Curve.JoinCurves(seg, tol * 2);
                double s = 0;
                // joined：接好的轮廓曲线（可能 1 条，也可能因为截到孔被剪成几段）
                foreach (var c in joined ?? new Curve[0]) s += c.GetLength();
                // A new slice must beat the best by more than tol, so near-equal lengths keep the
                // earlier slice.
                if (s > bestLen + tol) { bestLen = s; best = joined; bestPt = pt; }
            }
            if (best == null) return items;

            Transform rootToFlat;
            // p.RootToFlat：零件到展开图的变换
            // TryGetInverse：求逆（展开图→零件）
            if (!p.RootToFlat.TryGetInverse(out rootToFlat)) return items;
            // Vector3d.XAxis：X 轴向量 (1,0,0)
            var cd = Vector3d.XAxis; cd.Transform(rootToFlat);          // 展开图的 X 方向变回零件空间
            // Removing the axis component keeps the drawing X direction inside the section plane.
            // If flat X maps onto the bend axis, the remainder is zero, Unitize fails and nothing
            // is drawn.
            cd -= axis * (cd * axis); if (!cd.Unitize()) return items;   // 去掉折弯轴那一向的分量
            // PlaneToPlane 求“哪一种刚体把这块平面移到那块平面”
            var tfm = Transform.PlaneToPlane(new Plane(bestPt, cd, -p.RootNormal3d), Plane.WorldXY);
                  // = 把剖面平面 → XY：X ← cd，Y ← -RootNormal
            // 平面中心投到弯曲轴上的投影 + 弯曲轴（按投影长度沿弯曲轴平移）
            // bestPt - p.RootCentroid3d 从形心到截点的向量
            // * axis：dot(p1-p2, axis)
            var pCenter = p.RootCentroid3d + axis * ((bestPt - p.RootCentroid3d) * axis);
            // Because bestPt was built as RootCentroid3d + axis*w, pCenter equals bestPt, and tfm
            // sends it to the world origin. It is the reference point for picking the front
            // segment and the offset side.
            pCenter.Transform(tfm);   // 同样变到 XY 上

            // —— 底稿线 ——
            var box = BoundingBox.Empty;
            foreach (var c in best)
            {
                // Curves are transformed in place, so from here on best holds the flattened
                // section. box collects its extent for placing labels.
                c.Transform(tfm); box.Union(c.GetBoundingBox(true)); // Transform(tfm)：Curve 继承 GeometryBase，拿到 tfm 它就自己变换
            }
            var center = box.Center;

            // “正面”那一条 = 离平面中心最近的那条。
            Curve front = null; double frontD = double.MaxValue;
            var allCurves = new List<Curve>();
            foreach (var c in best)
            {
                // 拆成单段曲线来处理
                var segs = c.DuplicateSegments();
                foreach (var seg in segs != null && segs.Length > 0 ? segs : new[] { c })
                {
                    // Segments shorter than max(0.5, 10*tol) are skipped: they get no label and
                    // can never be the front. For example, with tol 0.001 the limit is 0.5.
                    if (seg.GetLength() < Math.Max(0.5, tol * 10)) continue;
                    allCurves.Add(seg);
                    double t0; if (!seg.ClosestPoint(pCenter, out t0)) continue;
                    double dist = seg.PointAt(t0).DistanceTo(pCenter);
                    if (dist < frontD) { frontD = dist; front = seg; }
                }
            }

            // —— 钣金厚度 ——
            bool thick = io.sketchType >= 3;
            foreach (var c in best)
            {
                items.Add(new DrawItem { Geo = c, Layer = layer });
                // Every section curve is emitted. The thickness band is added only for sketchType
                // 3 or above, with a positive thickness and a found front.
                if (!thick || io.thickness <= 0 || front == null) continue;
                try
                {
                    var off = c.Offset(Plane.WorldXY, io.thickness, tol,
                                       CurveOffsetCornerStyle.Sharp);
                    if (off == null || off.Length != 1) continue;
                    double t0, t1;
                    front.ClosestPoint(pCenter, out t0);
                    off[0].ClosestPoint(pCenter, out t1);
                    // When the offset's point nearest pCenter has a lower Y than the front's
                    // nearest point, the curve is offset by -thickness instead.
                    if (off[0].PointAt(t1).Y < front.PointAt(t0).Y)
                    {
                        off = c.Offset(Plane.WorldXY, -io.thickness, tol,
                                       CurveOffsetCornerStyle.Sharp);
                        if (off == null || off.Length != 1) continue;
                    }
                    items.Add(new DrawItem { Geo = off[0], Layer = layer });
                    // Open outlines get two lines joining matching ends of the curve and its
                    // offset, which closes the band; closed outlines need none.
                    if (!c.IsClosed)
                    {
                        items.Add(new DrawItem { Geo = new LineCurve(c.PointAtStart, off[0].PointAtStart),
                                             Layer = layer });
                        items.Add(new DrawItem { Geo = new LineCurve(c.PointAtEnd, off[0].PointAtEnd),
                                             Layer = layer });
                    }
                }
                catch { }
            }

                    // —— 尺寸 ——
            foreach (var wor in allCurves)
            {
                var mid = wor.PointAtNormalizedLength(0.5);//曲线长度归一化
                var td = wor.PointAtEnd - wor.PointAtStart;
                if (!td.Unitize()) continue;
                double ang = Math.Atan2(td.Y, td.X);
                // Folds the angle into (-π/2, π/2] so text never reads upside down. A segment from
                // (10,0) to (0,0) gives π, which becomes 2π, the same rotation as 0.
                if (ang > Math.PI / 2 + 1e-6 || ang <= -Math.PI / 2 + 1e-6) ang += Math.PI;
                // yj is td turned 90° and flipped to point away from the section's box centre, so
                // each label sits 0.9h outside the outline.
                var yj = new Vector3d(-td.Y, td.X, 0); if ((mid - center) * yj < 0) yj = -yj;
                var pl = Plane.WorldXY;
                pl.Rotate(ang, Vector3d.ZAxis, Point3d.Origin);
                pl.Origin = mid + yj * (h * .9);
                // The front segment's label gets a prefix. Lengths print with one decimal in
                // invariant culture, so 123.456 shows as 123.5.
                string txt = (wor == front ? "正面 " : "") + wor.GetLength().ToString("0.0", CultureInfo.InvariantCulture);
                items.Add(new DrawItem { Geo = SheetUtil.MakeText(doc, txt, pl, h, TextJustification.MiddleCenter, "Microsoft YaHei"), Layer = layer, TextH = h });
            }
            return items;
        }

        // 可选视图：
        // 使用 Rhino.Geometry.Curve.ProjectToPlane 把零件的边投影到各视图平面，
        // 然后收集到各视图中。
        public static List<DrawItem> Views(FlatPart p, int layer, bool threeView)
        {
            var items = new List<DrawItem>();
            var planes = new List<Plane>();
            if (threeView)
            {
                // Front (X-Z), top (X-Y) and side (Y-Z) view planes, all through the origin.
                planes.Add(new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis));
                planes.Add(new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis));
                planes.Add(new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis));
            }
            else
            {
                Vector3d xAxis = new Vector3d(1.0, 1.0, 0.0);
                xAxis.Unitize();
                // The axes are perpendicular because (1,1,0)·(-1,1,2) = 0. Their cross product
                // (2,-2,2) has equal-size components, which gives an isometric viewing normal.
                Vector3d yAxis = new Vector3d(-1.0, 1.0, 2.0);
                yAxis.Unitize();
                planes.Add(new Plane(Point3d.Origin, xAxis, yAxis));
            }

            List<List<Curve>> viewCurves = new List<List<Curve>>();
            List<BoundingBox> viewBoxes = new List<BoundingBox>();
            foreach (Plane viewPlane in planes)
            {
                Transform toView = Transform.PlaneToPlane(viewPlane, Plane.WorldXY);
                List<Curve> list = new List<Curve>();
                BoundingBox bb = BoundingBox.Empty;
                foreach (BrepEdge edge in p.Source.Edges)
                {
                    Curve copy = Curve.ProjectToPlane(edge.DuplicateCurve(), viewPlane);
                    // Edges whose projection is null, invalid or shorter than 0.001, such as edges
                    // seen end-on, are dropped.
                    if (copy == null || !copy.IsValid || copy.GetLength() < 0.001)
                        continue;
                    copy.Transform(toView);
                    list.Add(copy);
                    bb.Union(copy.GetBoundingBox(true));
                }
                viewCurves.Add(list);
                viewBoxes.Add(bb);
            }

            for (int i = 0; i < viewCurves.Count; i++)
            {
                if (!viewBoxes[i].IsValid)
                    continue;
                // Each view first moves so its box minimum sits at the origin.
                Transform place = Transform.Translation(Point3d.Origin - viewBoxes[i].Min);
                if (threeView && viewBoxes[0].IsValid)
                {
                    // In three-view mode the gap is max(10, 15% of the front view's width); a
                    // 200-wide front gives 30.
                    double gap = Math.Max(10.0,
                        (viewBoxes[0].Max.X - viewBoxes[0].Min.X) * 0.15);
                    // The top view goes below the front: shifted down by its own height plus the
                    // gap, its top ends at -gap.
                    if (i == 1)
                        place = Transform.Translation(0.0,
                            -(viewBoxes[1].Max.Y - viewBoxes[1].Min.Y) - gap, 0.0)
                        * place;
                    // The side view goes right of the front, starting at the front's width plus
                    // the gap.
                    if (i == 2)
                        place = Transform.Translation(
                            viewBoxes[0].Max.X - viewBoxes[0].Min.X + gap, 0.0, 0.0)
                        * place;
                }
                foreach (Curve curve in viewCurves[i])
                {
                    curve.Transform(place);
                    items.Add(new DrawItem { Geo = curve, Layer = layer });
                }
            }
            return items;
        }
    }
}
