/*
 * Builds a midline between two picked curves and adds it to the document. Run takes two curves
 * from the pre-selection or a prompt, decides from endpoint distances whether to walk the second
 * curve backwards, samples both at matching fractions of arc length, and averages each pair. Those
 * midpoints become a polyline or an interpolated curve, which is added with the first curve's
 * attributes and layer inside one undo record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;

#pragma warning disable CS8618
#pragma warning disable CS8600
#pragma warning disable CS8602
#pragma warning disable CS0169

namespace Acute.Cmd.MidCurveBetweenTwoCurves
{
    internal static class Entry
    {
        /// <summary>
        /// Highest degree for the interpolated result, and it is lowered when fewer points are
        /// given.
        /// </summary>
        private const int InterpDegree = 3;

        public static void Run()
        {
            const int DefaultSampleCount = 40;

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                RhinoApp.WriteLine("未找到当前 Rhino 文档。");
                return;
            }

            List<RhinoObject> preselected = doc.Objects.GetSelectedObjects(false, false)
                .Where(o => o != null && !o.IsDeleted && o.Geometry is Curve)
                .Distinct()
                .ToList();

            // The prompt is skipped only when exactly two distinct valid curves are already
            // selected.
            if (preselected.Count != 2)
            {
                GetObject go = new GetObject();
                go.SetCommandPrompt("选择两条曲线，用于生成中间线");
                go.GeometryFilter = ObjectType.Curve;
                go.SubObjectSelect = false;
                go.GroupSelect = true;
                go.EnablePreSelect(true, true);
                // GetMultiple(2, 2) demands exactly two picks, and a cancel or any other result
                // ends the command without a message.
                if (go.GetMultiple(2, 2) != GetResult.Object)
                    return;

                preselected = go.Objects()
                    .Select(x => x.Object())
                    .Where(x => x != null && !x.IsDeleted && x.Geometry is Curve)
                    .Distinct()
                    .ToList();
            }

            // This is checked again because filtering and Distinct can leave fewer than two curves
            // after picking.
            if (preselected.Count != 2)
            {
                RhinoApp.WriteLine("必须且只能选择两条曲线。");
                return;
            }

            Curve a = preselected[0].Geometry as Curve;
            Curve b = preselected[1].Geometry as Curve;
            if (a == null || b == null || !a.IsValid || !b.IsValid)
            {
                RhinoApp.WriteLine("选中的对象里有无效曲线。");
                return;
            }

            double tol = Math.Max(doc.ModelAbsoluteTolerance, 0.001);
            bool reverseB = ShouldReverse(a, b);

            List<Point3d> midPts = BuildMidPoints(a, b, reverseB, DefaultSampleCount);
            if (midPts.Count < 2)
            {
                RhinoApp.WriteLine("无法生成中间线。");
                return;
            }

            // The output is closed only when both inputs are closed, so one open curve makes the
            // midline open.
            Curve midCurve = CreateOutputCurve(midPts, a.IsClosed && b.IsClosed);
            if (midCurve == null || !midCurve.IsValid)
            {
                RhinoApp.WriteLine("中间线生成失败。");
                return;
            }

            // EndUndoRecord runs in finally, so the record is closed even when AddCurve fails and
            // the method returns early.
            uint undoRecord = doc.BeginUndoRecord("生成两条曲线中间线");
            try
            {
                ObjectAttributes attrs = preselected[0].Attributes.Duplicate();
                int layerIndex = preselected[0].Attributes.LayerIndex;
                if (layerIndex >= 0)
                    attrs.LayerIndex = layerIndex;

                Guid newId = doc.Objects.AddCurve(midCurve, attrs);
                if (newId == Guid.Empty)
                {
                    RhinoApp.WriteLine("中间线写入失败。");
                    return;
                }
            }
            finally
            {
                if (undoRecord != 0)
                    doc.EndUndoRecord(undoRecord);
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine("完成：已生成两条曲线的中间线。");
        }

        /// <summary>
        /// Pairs the endpoints both ways and flips b when crossing them is shorter. Example: a runs
        /// (0,0) to (10,0) and b runs (10,5) to (0,5), so keep = 11.18 + 11.18 = 22.36 and flip = 5
        /// + 5 = 10, and b is reversed.
        /// </summary>
        private static bool ShouldReverse(Curve a, Curve b)
        {
            Point3d a0 = a.PointAtStart;
            Point3d a1 = a.PointAtEnd;
            Point3d b0 = b.PointAtStart;
            Point3d b1 = b.PointAtEnd;

            double keepScore = a0.DistanceTo(b0) + a1.DistanceTo(b1);
            double flipScore = a0.DistanceTo(b1) + a1.DistanceTo(b0);
            return flipScore < keepScore;
        }

        /// <summary>
        /// Both curves are sampled at the same fraction of their length, so points pair by
        /// proportion along each curve, not by nearness to each other.
        /// </summary>
        private static List<Point3d> BuildMidPoints(Curve a, Curve b, bool reverseB, int sampleCount)
        {
            List<Point3d> result = new List<Point3d>();
            if (a == null || b == null || sampleCount < 2)
                return result;

            bool closed = a.IsClosed && b.IsClosed;
            int steps = Math.Max(2, sampleCount);
            for (int i = 0; i < steps; i++)
            {
                // For closed curves, t = i/steps never reaches 1, which avoids a duplicate of the
                // start point, and with 40 steps t runs from 0 to 0.975. For open curves, t =
                // i/(steps-1) runs from 0 to 1 inclusive.
                double t = closed
                    ? (double)i / steps
                    : (steps == 1 ? 0.0 : (double)i / (steps - 1));

                Point3d pa = PointAtNormalized(a, t);
                // A reversed b is read at 1 - t, so its end pairs with the start of a.
                Point3d pb = PointAtNormalized(b, reverseB ? 1.0 - t : t);
                Point3d mid = new Point3d(
                    (pa.X + pb.X) * 0.5,
                    (pa.Y + pb.Y) * 0.5,
                    (pa.Z + pb.Z) * 0.5);
                result.Add(mid);
            }

            if (!closed)
                return result;

            // Repeating the first point closes the loop, which gives 41 points for 40 samples.
            result.Add(result[0]);
            return result;
        }

        private static Point3d PointAtNormalized(Curve curve, double t)
        {
            if (curve == null)
                return Point3d.Unset;

            // Clamped to 0..1 because PointAtNormalizedLength takes a fraction of the total
            // length.
            t = Math.Max(0.0, Math.Min(1.0, t));
            return curve.PointAtNormalizedLength(t);
        }

        private static Curve CreateOutputCurve(List<Point3d> points, bool closed)
        {
            if (points == null || points.Count < 2)
                return null;

            int degree;
            if (closed)
            {
                // Closed points already end on their start, so four or more points are returned as
                // a closed polyline and are not interpolated.
                Polyline pl = new Polyline(points);
                if (pl.Count >= 4)
                {
                    return new PolylineCurve(pl);
                }
            }

            // Two or three points go straight to a polyline.
            if (points.Count <= 3)
                return new PolylineCurve(points);

            // The degree stays within 2..3 and below the point count, so 40 points give degree 3,
            // and 4 points give min(3, 3) = 3.
            degree = Math.Max(2, Math.Min(InterpDegree, points.Count - 1));
            try
            {
                // An exception or an invalid result falls back to a polyline through the same
                // points.
                Curve nc = Curve.CreateInterpolatedCurve(points, degree);
                if (nc != null && nc.IsValid)
                    return nc;
            }
            catch { }

            return new PolylineCurve(points);
        }
    }
}
