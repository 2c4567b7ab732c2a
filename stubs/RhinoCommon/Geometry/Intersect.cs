/*
 * Stand-in for the host API's curve intersections (Rhino.Geometry.Intersect): curve–curve,
 * curve–(infinite) line, curve self-intersections, line–line closest points and line–box chords. Curves are taken
 * as their sampled polylines (lines and polylines exactly, arcs finely sampled); every crossing
 * found there is then refined onto both true curves by alternate closest-point projection, and
 * collinear stretches come back as overlap events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public bool IsPoint => !IsOverlap;
        public bool IsOverlap { get; internal set; }
        public Point3d PointA { get; internal set; }
        public Point3d PointA2 { get; internal set; }
        public Point3d PointB { get; internal set; }
        public Point3d PointB2 { get; internal set; }
        public double ParameterA { get; internal set; }
        public double ParameterB { get; internal set; }
        public Interval OverlapA { get; internal set; }
        public Interval OverlapB { get; internal set; }
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        readonly List<IntersectionEvent> _e;
        internal CurveIntersections(List<IntersectionEvent> e) { _e = e; }
        public int Count => _e.Count;
        public IntersectionEvent this[int i] => _e[i];
        public IEnumerator<IntersectionEvent> GetEnumerator() => _e.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _e.GetEnumerator();
    }

    public static partial class Intersection
    {
        /// <summary>
        /// overlapTol is ignored in this stub, and collinear stretches are judged by tol alone;
        /// RhinoCommon uses the overlap tolerance when deciding which events it reports as
        /// overlaps.
        /// </summary>
        public static CurveIntersections CurveCurve(Curve a, Curve b, double tol, double overlapTol) =>
            a == null || b == null ? null : new CurveIntersections(Find(a, b, tol, false));
        public static CurveIntersections CurveSelf(Curve c, double tol) => c == null ? null : new CurveIntersections(Find(c, c, tol, true));
        /// <summary>The curve against the line taken as infinite (extended past the curve's box).</summary>
        public static CurveIntersections CurveLine(Curve c, Line line, double tol, double overlapTol)
        {
            if (c == null || !line.IsValid) return null;
            var bb = c.GetBoundingBox(true); bb.Union(line.BoundingBox);
            double ext = bb.Diagonal.Length + 1;
            var l = line; l.Extend(ext, ext);
            return new CurveIntersections(Find(c, new LineCurve(l), tol, false));
        }
        /// <summary>Closest points of the two lines (infinite unless finiteSegments); false when parallel or farther apart than a positive tolerance.</summary>
        public static bool LineLine(Line a, Line b, out double ta, out double tb, double tol, bool finiteSegments)
        {
            ta = tb = 0;
            if (!SegSeg(a.From, a.To, b.From, b.To, !finiteSegments, out ta, out tb)) return false;
            return tol <= 0 || a.PointAt(ta).DistanceTo(b.PointAt(tb)) <= tol;
        }
        public static bool LineLine(Line a, Line b, out double ta, out double tb) => LineLine(a, b, out ta, out tb, 0, false);

        /// <summary>The chord of the (infinite) line inside the box grown by the tolerance (slab method).</summary>
        public static bool LineBox(Line line, BoundingBox box, double tolerance, out Interval lineParameters)
        {
            lineParameters = Interval.Unset;
            if (!box.IsValid || !line.IsValid) return false;
            if (tolerance > 0) box.Inflate(tolerance);
            double t0 = double.NegativeInfinity, t1 = double.PositiveInfinity;
            var o = new[] { line.From.X, line.From.Y, line.From.Z }; var d = line.Direction; var dv = new[] { d.X, d.Y, d.Z };
            var lo = new[] { box.Min.X, box.Min.Y, box.Min.Z }; var hi = new[] { box.Max.X, box.Max.Y, box.Max.Z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dv[i]) < 1e-300) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                double a = (lo[i] - o[i]) / dv[i], b = (hi[i] - o[i]) / dv[i];
                t0 = Math.Max(t0, Math.Min(a, b)); t1 = Math.Min(t1, Math.Max(a, b));
            }
            if (t0 > t1) return false;
            lineParameters = new Interval(t0, t1); return true;
        }

        /// <summary>Closest parameters of two segments (clamped unless infinite); false when parallel.</summary>
        static bool SegSeg(Point3d p1, Point3d q1, Point3d p2, Point3d q2, bool infinite, out double s, out double t)
        {
            Vector3d d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            double a = d1 * d1, e = d2 * d2, f = d2 * r, c = d1 * r, b = d1 * d2, den = a * e - b * b;
            s = t = 0;
            if (a <= 1e-24 || e <= 1e-24 || den <= 1e-12 * a * e) return false;
            s = (b * f - c * e) / den;
            if (infinite) { t = (b * s + f) / e; return true; }
            s = RhinoMath.Clamp(s, 0.0, 1.0);
            t = (b * s + f) / e;
            if (t < 0) { t = 0; s = RhinoMath.Clamp(-c / a, 0.0, 1.0); }
            else if (t > 1) { t = 1; s = RhinoMath.Clamp((b - c) / a, 0.0, 1.0); }
            return true;
        }

        static Point3d Refine(Curve a, Curve b, Point3d p)
        {
            for (int k = 0; k < 60; k++)
            {
                a.ClosestPoint(p, out double ta); var pa = a.PointAt(ta);
                b.ClosestPoint(pa, out double tb); var pb = b.PointAt(tb);
                bool done = pb.DistanceTo(p) < 1e-13; p = pb;
                if (done) break;
            }
            return p;
        }
        static double Param(Curve c, Point3d p) { c.ClosestPoint(p, out double t); return t; }

        static List<IntersectionEvent> Find(Curve a, Curve b, double tol, bool self)
        {
            tol = Math.Max(tol, 1e-9);
            var pa = a.Sample(); var pb = self ? pa : b.Sample();
            var pts = new List<Point3d>(); var laps = new List<Line>();
            int na = pa.SegmentCount, nb = pb.SegmentCount; bool closed = self && a.IsClosed;
            for (int i = 0; i < na; i++)
            {
                Point3d a0 = pa[i], a1 = pa[i + 1];
                var ba = new BoundingBox(new[] { a0, a1 }); ba.Inflate(tol);
                for (int j = self ? i + 2 : 0; j < nb; j++)
                {
                    if (closed && i == 0 && j == nb - 1) continue;
                    Point3d b0 = pb[j], b1 = pb[j + 1];
                    var bx = BoundingBox.Intersection(ba, new BoundingBox(new[] { b0, b1 }));
                    if (!bx.IsValid) continue;
                    var da = a1 - a0; var db = b1 - b0;
                    if (Vector3d.CrossProduct(da, db).Length <= 1e-9 * da.Length * db.Length)
                    {
                        // Parallel: an overlap when b's segment lies on a's line within tolerance.
                        var la = new Line(a0, a1);
                        if (la.DistanceTo(b0, false) > tol || la.DistanceTo(b1, false) > tol) continue;
                        double s0 = RhinoMath.Clamp(Math.Min(la.ClosestParameter(b0), la.ClosestParameter(b1)), 0.0, 1.0);
                        double s1 = RhinoMath.Clamp(Math.Max(la.ClosestParameter(b0), la.ClosestParameter(b1)), 0.0, 1.0);
                        if ((s1 - s0) * da.Length > tol) laps.Add(new Line(la.PointAt(s0), la.PointAt(s1)));
                        else if (s1 >= s0) pts.Add(la.PointAt((s0 + s1) / 2));
                        continue;
                    }
                    if (!SegSeg(a0, a1, b0, b1, false, out double s, out double t)) continue;
                    Point3d x = a0 + da * s, y = b0 + db * t;
                    if (x.DistanceTo(y) <= tol) pts.Add((x + y) / 2);
                }
            }
            // Joins overlap pieces that meet end to end.
            bool merged = true;
            while (merged)
            {
                merged = false;
                for (int i = 0; i < laps.Count && !merged; i++)
                    for (int j = i + 1; j < laps.Count && !merged; j++)
                    {
                        Line u = laps[i], v = laps[j];
                        Line? m = u.To.DistanceTo(v.From) <= tol ? new Line(u.From, v.To) : v.To.DistanceTo(u.From) <= tol ? new Line(v.From, u.To)
                            : u.To.DistanceTo(v.To) <= tol ? new Line(u.From, v.From) : u.From.DistanceTo(v.From) <= tol ? new Line(u.To, v.To) : (Line?)null;
                        if (m == null) continue;
                        laps[i] = m.Value; laps.RemoveAt(j); merged = true;
                    }
            }
            var ev = new List<IntersectionEvent>();
            foreach (var l in laps)
            {
                double ta0 = Param(a, l.From), ta1 = Param(a, l.To);
                Point3d s = l.From, e = l.To;
                if (ta0 > ta1) { var tmp = ta0; ta0 = ta1; ta1 = tmp; s = l.To; e = l.From; }
                double tb0 = Param(b, s), tb1 = Param(b, e);
                ev.Add(new IntersectionEvent { IsOverlap = true, PointA = a.PointAt(ta0), PointA2 = a.PointAt(ta1), PointB = b.PointAt(tb0), PointB2 = b.PointAt(tb1),
                    ParameterA = ta0, ParameterB = tb0, OverlapA = new Interval(ta0, ta1), OverlapB = new Interval(tb0, tb1) });
            }
            var seen = new List<Point3d>();
            foreach (var p0 in pts)
            {
                if (laps.Any(l => l.DistanceTo(p0, true) <= tol) || seen.Any(q => q.DistanceTo(p0) <= tol)) continue;
                seen.Add(p0);
                if (self)
                {
                    // Two distinct parameters of the one curve through the same point.
                    var ts = new List<double>();
                    for (int i = 0; i < na; i++)
                        if (new Line(pa[i], pa[i + 1]).DistanceTo(p0, true) <= tol) ts.Add(a.Domain.ParameterAt((double)i / na + new Line(pa[i], pa[i + 1]).ClosestParameter(p0) / na));
                    ts = ts.Distinct().OrderBy(x => x).ToList();
                    if (ts.Count < 2) continue;
                    ev.Add(new IntersectionEvent { PointA = p0, PointB = p0, PointA2 = p0, PointB2 = p0, ParameterA = ts[0], ParameterB = ts[ts.Count - 1], OverlapA = new Interval(ts[0], ts[0]), OverlapB = new Interval(ts[ts.Count - 1], ts[ts.Count - 1]) });
                    continue;
                }
                var p = Refine(a, b, p0);
                if (p.DistanceTo(p0) > 10 * tol) p = p0;
                double ta = Param(a, p), tb = Param(b, p);
                ev.Add(new IntersectionEvent { PointA = a.PointAt(ta), PointA2 = a.PointAt(ta), PointB = b.PointAt(tb), PointB2 = b.PointAt(tb),
                    ParameterA = ta, ParameterB = tb, OverlapA = new Interval(ta, ta), OverlapB = new Interval(tb, tb) });
            }
            return ev.OrderBy(x => x.ParameterA).ToList();
        }
    }
}
