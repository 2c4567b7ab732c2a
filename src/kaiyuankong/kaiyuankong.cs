/*
 * Interactive command that asks for a closed curve, an offset distance, a side point and a hole
 * diameter, then draws hole outlines at the curve's corners. It offsets the picked curve twice
 * toward the clicked side, by d and by d/2, and takes the four corners of the d/2 curve as hole
 * centres. Each corner gets a circle plus a slot whose long axis points away from the source
 * curve's centroid. All new geometry is added inside one undo record and split into two named
 * groups.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.kaiyuankong
{
    // 内部入口 → 转发到实际入口
    internal static class Entry
    {
        public static void Run() { kaiyuankong.Run(); }
    }

    public static class kaiyuankong
    {
        /// <summary>
        /// Any cancelled or wrong-type answer at a prompt ends the command before anything is added
        /// to the document.
        /// </summary>
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // The model tolerance is used both for the offsets and for joining the slot pieces.
            double tol = doc.ModelAbsoluteTolerance;

            // 1. 选择矩形
            var gc = new GetObject();
            gc.SetCommandPrompt("请选择一个矩形");
            gc.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            gc.SubObjectSelect = false;
            if (gc.Get() != GetResult.Object) return;

            var objRef = gc.Object(0);
            Guid rectId = objRef.ObjectId;
            var srcCurve = objRef.Curve();
            // objRef.Curve() can return null for the picked object, and then the command quits
            // without a message.
            if (srcCurve == null) return;

            // 2. 偏移距离
            var gn = new GetNumber();
            gn.SetCommandPrompt("输入偏移距离 (d)");
            gn.SetDefaultNumber(10.0);
            if (gn.Get() != GetResult.Number) return;
            double d = gn.Number();

            // 3. 方向点
            var gp = new GetPoint();
            gp.SetCommandPrompt("点击确认偏移方向 (通常向内)");
            if (gp.Get() != GetResult.Point) return;
            Point3d dirPt = gp.Point();

            // 4. 偏移矩形：外 d + 内 d/2
            Curve rectOuter = OffsetOne(srcCurve, dirPt, d, tol);
            // Both offsets go toward the same clicked point. Only the d/2 curve supplies hole
            // centres, and the d curve is added as its own outline. If either offset fails, the
            // command stops before anything is added.
            Curve rectInner = OffsetOne(srcCurve, dirPt, d / 2.0, tol);

            if (rectOuter == null || rectInner == null)
            {
                RhinoApp.WriteLine("偏移失败，请检查矩形与方向。");
                return;
            }

            // 5. 取偏移矩形四角
            var corners = CornerPoints(rectInner);
            // Needs a polyline with at least four distinct vertices, so a smooth or filleted curve
            // gives an empty list and stops here. If there are more than four vertices, only the
            // first four in curve order are kept.
            if (corners.Count < 4)
            {
                RhinoApp.WriteLine("没能从偏移矩形上取到四个角。");
                return;
            }
            corners = corners.GetRange(0, 4);

            // 6. 圆直径
            var gcirc = new GetNumber();
            gcirc.SetCommandPrompt("输入圆的直径");
            gcirc.SetDefaultNumber(12.0);
            if (gcirc.Get() != GetResult.Number) return;
            double diaCircle = gcirc.Number();

            // 长孔：直径 = 圆直径 + 4，长度 = 长孔直径*2
            double diaSlot = diaCircle + 4.0;
            // With the default diameter of 12, the circles have radius 6 and the slots are 16 wide
            // and 32 long overall. BuildSlot takes the length first.
            double slotLen = diaSlot * 2.0;

            // 长孔朝向用矩形质心
            Point3d centroid = srcCurve.PointAtStart;
            var amp = AreaMassProperties.Compute(srcCurve);
            // Uses the centroid of the picked, un-offset curve. If area properties can't be
            // computed, for example on an open curve, its start point is used.
            if (amp != null) centroid = amp.Centroid;

            // Everything added from here on is one undo step. The finally block closes the record
            // only when a non-zero id was returned, and it redraws in every case.
            uint undo = doc.BeginUndoRecord("矩形内开圆孔/长圆孔");
            try
            {
                var circleIds = new List<Guid>();
                var slotIds = new List<Guid>();

                // 外偏移矩形（d）加入文档
                Guid rectOuterId = doc.Objects.AddCurve(rectOuter);

                foreach (Point3d corner in corners)
                {
                    // 孔心 = 内侧 d/2 偏移矩形的角点

                    var circle = new Circle(corner, diaCircle / 2.0);
                    // An Add that fails returns Guid.Empty and is left out of the id lists, so the
                    // counts printed at the end include only objects really added.
                    Guid cid = doc.Objects.AddCircle(circle);
                    if (cid != Guid.Empty) circleIds.Add(cid);

                    // 长孔长轴沿质心 → 角点方向
                    Vector3d r = corner - centroid;
                    // The direction is flattened onto world XY. If a corner lies on the centroid
                    // in plan, Unitize fails and world X is used. Y is Z × X, so the slot plane is
                    // always horizontal and right-handed.
                    Vector3d xAxis    = new Vector3d(r.X, r.Y, 0);
                    if (!xAxis.Unitize()) xAxis = Vector3d.XAxis;
                    Vector3d yAxis = Vector3d.CrossProduct(Vector3d.ZAxis, xAxis);

                    var slotPlane = new Plane(corner, xAxis, yAxis);

                    Curve slot = BuildSlot(slotPlane, slotLen, diaSlot, tol);
                    if (slot != null)
                    {
                        Guid sid = doc.Objects.AddCurve(slot);
                        if (sid != Guid.Empty) slotIds.Add(sid);
                    }
                }

                // 矩形复制一份；原矩形 → 群「长孔」
                Guid newRectId = doc.Objects.Transform(rectId, Transform.Identity, false);
                int slotGroup = doc.Groups.Add("Group_长孔");
                if (slotGroup < 0) slotGroup = doc.Groups.Add(); // 同名群已有(再次运行): 用新的无名群
                // The slot group takes the slots, the originally picked curve and the d outline;
                // the outline is added only if its Add succeeded.
                var slotGroupObjects = new List<Guid>(slotIds);
                slotGroupObjects.Add(rectId);
                if (rectOuterId != Guid.Empty)
                    slotGroupObjects.Add(rectOuterId);
                doc.Groups.AddToGroup(slotGroup, slotGroupObjects);

                // 圆 + 矩形副本 → 群「圆孔」
                int circleGroup = doc.Groups.Add("Group_圆孔");
                if (circleGroup < 0) circleGroup = doc.Groups.Add();
                // The circle group takes the circles and the duplicated rectangle.
                var circleGroupObjects = new List<Guid>(circleIds);
                if (newRectId != Guid.Empty) circleGroupObjects.Add(newRectId);
                doc.Groups.AddToGroup(circleGroup, circleGroupObjects);

                RhinoApp.WriteLine($"开孔完成：长孔 {slotIds.Count} 个，圆 {circleIds.Count} 个。");
            }
            finally
            {
                if (undo != 0) doc.EndUndoRecord(undo);
                doc.Views.Redraw();
            }
        }

        // ---------- 工具 ----------

        /// <summary>对一条闭合曲线做一次偏移，取第一条结果</summary>
        private static Curve OffsetOne(Curve c, Point3d dirPt, double dist, double tol)
        {
            // Offsets in the world XY plane toward dirPt with sharp corners, so a rectangle keeps
            // four corners. If Offset returns several curves only the first is kept, and an
            // exception or empty result gives null, which Run treats as failure.
            try
            {
                Curve[] parts = c.Offset(dirPt, Vector3d.ZAxis, dist, tol,
                    CurveOffsetCornerStyle.Sharp);
                if (parts == null || parts.Length == 0) return null;
                return parts[0];
            }
            catch { return null; }
        }

        /// <summary>取闭合曲线的顶点；不是多段线时返回空列表</summary>
        private static List<Point3d> CornerPoints(Curve c)
        {
            var result = new List<Point3d>();
            Polyline pl;
            if (c.TryGetPolyline(out pl))
            {
                // A closed polyline repeats its first point at the end. Dropping it turns A B C D
                // A into the four corners A B C D.
                int n = pl.Count;
                // 去掉闭合重复点
                if (n > 1 && pl[0].DistanceTo(pl[n - 1]) <= RhinoMath.ZeroTolerance) n--;
                for (int i = 0; i < n; i++) result.Add(pl[i]);
            }
            return result;
        }

        /// <summary>
        /// 在给定平面内构建长孔（胶囊线），长轴沿平面局部 X 轴。
        /// </summary>
        private static Curve BuildSlot(Plane plane, double width, double height, double tol)
        {
            // Builds the capsule around the world origin along X, then moves it onto plane. For
            // width 32 and height 16: r = 8 and sep = 8, so the straight edges run from x = -8 to
            // 8 and the arcs reach x = ±16. A width below the height clamps sep to 0.
            double r = height / 2.0;
            double sep = (width - height) / 2.0;
            if (sep < 0) sep = 0;

            var p1 = new Point3d(sep,  r, 0);
            var p2 = new Point3d(-sep,  r, 0);
            var p3 = new Point3d(-sep, -r, 0);
            var p4 = new Point3d(sep,  -r, 0);

            // Each arc passes through its outermost point on the X axis. The pieces run right arc,
            // bottom, left arc, top, so each one's end meets the next one's start for JoinCurves.
            var rightArc = new Arc(p1, new Point3d(sep + r, 0, 0), p4);
            var bottomLn = new Line(p4, p3);
            var leftArc  = new Arc(p3, new Point3d(-sep - r, 0, 0), p2);
            var topLn    = new Line(p2, p1);

            var joined = Curve.JoinCurves(new List<Curve> {
                rightArc.ToNurbsCurve(),
                bottomLn.ToNurbsCurve(),
                leftArc.ToNurbsCurve(),
                topLn.ToNurbsCurve()
            }, tol);
            if (joined == null || joined.Length == 0) return null;

            Curve slot = joined[0];
            // PlaneToPlane maps the world origin to the corner and world X to the slot's long
            // axis.
            slot.Transform(Transform.PlaneToPlane(Plane.WorldXY, plane));
            return slot;
        }
    }
}
