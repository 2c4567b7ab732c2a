/*
 * Joins two selected open curves at a shared corner. It picks the closest pair of ends and
 * smoothly extends each of those ends toward the other curve. It then intersects the extended
 * curves and trims both back to the intersection nearest those ends. The trimmed curves replace
 * the originals in one undo record and keep their attributes, and a failure before that step
 * prints a message and changes nothing.
 */
using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input.Custom;

namespace Acute.Cmd.ConnectEnhanced
{
    public static class ConnectEnhanced
    {
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
                return;

            var go = new GetObject();
            go.SetCommandPrompt("选择两根线进行 Connect");
            go.GeometryFilter = ObjectType.Curve;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;

            // Exactly two curves are required, whether preselected or picked at the prompt.
            if (go.GetMultiple(2, 2) != Rhino.Input.GetResult.Object)
                return;

            var objRefA = go.Object(0);
            var objRefB = go.Object(1);
            if (objRefA is null || objRefB is null)
                return;

            // The same object picked twice would otherwise be intersected with itself.
            if (objRefA.ObjectId == objRefB.ObjectId)
            {
                RhinoApp.WriteLine("请选两根不同的线。");
                return;
            }

            var curveA = objRefA.Curve();
            var curveB = objRefB.Curve();
            if (curveA is null || curveB is null)
                return;

            // Closed curves have no free end to extend or trim.
            if (!curveA.IsValid || !curveB.IsValid || curveA.IsClosed || curveB.IsClosed)
            {
                RhinoApp.WriteLine("只支持两条开放曲线。");
                return;
            }

            // The chosen ends fix which side of each curve is extended and, later, which side is
            // cut away.
            var ends = FindClosestEnds(curveA, curveB);
            var extendedA = ExtendForConnect(curveA, ends.EndA, curveB);
            var extendedB = ExtendForConnect(curveB, ends.EndB, curveA);
            if (extendedA is null || extendedB is null)
            {
                RhinoApp.WriteLine("连接失败。");
                return;
            }

            if (!TryFindBestIntersection(extendedA, ends.EndA, extendedB, ends.EndB, doc.ModelAbsoluteTolerance,
                    out var tA, out var tB))
            {
                RhinoApp.WriteLine("两条曲线无法修剪或延伸到同一交点。");
                return;
            }

            var trimmedA = TrimToIntersection(extendedA, ends.EndA, tA, doc.ModelAbsoluteTolerance);
            var trimmedB = TrimToIntersection(extendedB, ends.EndB, tB, doc.ModelAbsoluteTolerance);

            if (trimmedA is null || trimmedB is null || !trimmedA.IsValid || !trimmedB.IsValid)
            {
                RhinoApp.WriteLine("修剪失败。");
                return;
            }

            ReplacePair(doc, objRefA, objRefB, trimmedA, trimmedB, "Connect 两条曲线");
        }

        /// <summary>
        /// Compares the four start/end combinations by straight distance, and the strict comparison
        /// keeps the earlier candidate on ties. E.g. A (0,0)-(10,0) and B (12,5)-(12,-5) give
        /// End-Start and End-End both about 5.39, so End-Start wins.
        /// </summary>
        private static EndPair FindClosestEnds(Curve curveA, Curve curveB)
        {
            var a0 = curveA.PointAtStart;
            var a1 = curveA.PointAtEnd;
            var b0 = curveB.PointAtStart;
            var b1 = curveB.PointAtEnd;
            var candidates = new[]
            {
                new EndPair(CurveEnd.Start, CurveEnd.Start, a0.DistanceTo(b0)),
                new EndPair(CurveEnd.Start, CurveEnd.End,   a0.DistanceTo(b1)),
                new EndPair(CurveEnd.End,   CurveEnd.Start, a1.DistanceTo(b0)),
                new EndPair(CurveEnd.End,   CurveEnd.End,   a1.DistanceTo(b1)),
            };

            var best = candidates[0];
            foreach (var c in candidates)
            {
                if (c.Distance < best.Distance)
                    best = c;
            }

            return best;
        }

        /// <summary>
        /// Returns the source extended smoothly from the given end up to the target, or the
        /// unextended duplicate when extension gives nothing or throws. That lets curves that
        /// already cross still be joined, so null comes only from a failed duplicate.
        /// </summary>
        private static Curve? ExtendForConnect(Curve source, CurveEnd sourceEnd, Curve target)
        {
            var extended = source.DuplicateCurve();
            if (extended is null || !extended.IsValid)
                return null;

            try
            {
                var result = extended.Extend(sourceEnd, CurveExtensionStyle.Smooth, new[] { target });
                if (result is not null && result.IsValid)
                    return result;
            }
            catch
            {
            }

            return extended;
        }

        /// <summary>
        /// Scores each intersection by the summed distance of its two parameters from the
        /// connecting ends and keeps the lowest. E.g. endA = End on domain [0,10] with an event at
        /// tA = 9 adds 1 for curve A.
        /// </summary>
        private static bool TryFindBestIntersection(
            Curve curveA,
            CurveEnd endA,
            Curve curveB,
            CurveEnd endB,
            double tol,
            out double tA,
            out double tB)
        {
            tA = 0;
            tB = 0;

            var intersections = Intersection.CurveCurve(curveA, curveB, tol, tol);
            if (intersections is null || intersections.Count == 0)
                return false;

            double best = double.MaxValue;
            bool found = false;
            foreach (IntersectionEvent point in intersections)
            {
                double distA = GetEndDistance(curveA, endA, point.ParameterA);
                double distB = GetEndDistance(curveB, endB, point.ParameterB);
                double sum = distA + distB;
                if (sum < best)
                {
                    best = sum;
                    tA = point.ParameterA;
                    tB = point.ParameterB;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Measured in parameter units, not along the curve, so the score depends on each curve's
        /// parameterisation.
        /// </summary>
        private static double GetEndDistance(Curve curve, CurveEnd end, double parameter)
        {
            var domain = curve.Domain;
            return end == CurveEnd.Start
                ? Math.Abs(parameter - domain.T0)
                : Math.Abs(domain.T1 - parameter);
        }

        /// <summary>
        /// Keeps the part from the intersection to the far end, cutting off whatever lies past it
        /// on the connecting side. E.g. end = Start, domain [0,10] and parameter 4 give [4,10]; a
        /// parameter within tol of the far end returns null because almost nothing would remain.
        /// </summary>
        private static Curve? TrimToIntersection(Curve curve, CurveEnd end, double parameter, double tol)
        {
            var domain = curve.Domain;

            if (end == CurveEnd.Start)
            {
                if (parameter >= domain.T1 - tol)
                    return null;

                return curve.Trim(new Interval(parameter, domain.T1));
            }
            else
            {
                if (parameter <= domain.T0 + tol)
                    return null;

                return curve.Trim(new Interval(domain.T0, parameter));
            }
        }

        /// <summary>
        /// Attributes are copied first so the new curves keep the originals' layer and settings.
        /// The originals are deleted only after both adds return real ids, and the finally block
        /// closes the undo record even on the early return.
        /// </summary>
        private static void ReplacePair(RhinoDoc doc, ObjRef objRefA, ObjRef objRefB, Curve curveA, Curve curveB, string undoName)
        {
            var attrA = objRefA.Object()?.Attributes?.Duplicate();
            var attrB = objRefB.Object()?.Attributes?.Duplicate();
            uint undoId = doc.BeginUndoRecord(undoName);
            try
            {
                var guidA = doc.Objects.AddCurve(curveA, attrA);
                var guidB = doc.Objects.AddCurve(curveB, attrB);
                if (guidA == Guid.Empty || guidB == Guid.Empty)
                {
                    RhinoApp.WriteLine("新曲线写入失败。");
                    return;
                }

                doc.Objects.Delete(objRefA.ObjectId, true);
                doc.Objects.Delete(objRefB.ObjectId, true);
            }
            finally
            {
                if (undoId != 0)
                    doc.EndUndoRecord(undoId);
            }

            doc.Views.Redraw();
        }

        /// <summary>
        /// Immutable result of FindClosestEnds: the end of each curve to connect and their distance
        /// apart.
        /// </summary>
        private struct EndPair
        {
            public EndPair(CurveEnd endA, CurveEnd endB, double distance)
            {
                EndA = endA;
                EndB = endB;
                Distance = distance;
            }

            public CurveEnd EndA { get; }

            public CurveEnd EndB { get; }

            public double Distance { get; }
        }
    }
}
