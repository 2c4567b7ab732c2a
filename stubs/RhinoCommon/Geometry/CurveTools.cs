/*
 * Stand-in for more of the host API's curve tools (Rhino.Geometry.Curve): derivatives from either
 * side, discontinuity search, spans, seam change, polyline approximation, rebuild and fit (least
 * squares, NurbsCurve.cs), simplify (lines and arcs recognised and merged), fillets of line corners
 * and between two curves, planar containment between closed curves, and region booleans, which
 * hand on to Clipper2 on the sampled polygons in the curves' plane (results come back as
 * polylines).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    /// <summary>
    /// Imitates the host library's curve tools on top of the curve's own evaluation. Derivatives
    /// come from finite differences, except for NURBS curves. Discontinuities are found by
    /// comparing one-sided derivatives at span breaks, and polylines by halving spans recursively.
    /// Fit rebuilds with more and more least-squares points. Simplify cuts pieces, recognises lines
    /// and arcs, and merges neighbours. Fillets are centred where offsets cross. Region booleans
    /// work on sampled polygons in one plane.
    /// </summary>
    public enum Continuity
    {
        None = 0, C0_continuous = 1, C1_continuous = 2, C2_continuous = 3, G1_continuous = 4, G2_continuous = 5,
        C0_locus_continuous = 6, C1_locus_continuous = 7, C2_locus_continuous = 8, G1_locus_continuous = 9, G2_locus_continuous = 10,
        Cinfinity_continuous = 11, Gsmooth_continuous = 12
    }
    public enum CurveEvaluationSide { Default = 0, Below = -1, Above = 1 }
    public enum CurveKnotStyle { Uniform = 0, Chord = 1, ChordSquareRoot = 2, UniformPeriodic = 3, ChordPeriodic = 4, ChordSquareRootPeriodic = 5 }
    [Flags]
    public enum CurveSimplifyOptions { None = 0, SplitAtFullyMultipleKnots = 1, RebuildLines = 2, RebuildArcs = 4, RebuildRationals = 8, AdjustG1 = 16, Merge = 32, All = 63 }

    public abstract partial class Curve
    {
        public Vector3d[] DerivativeAt(double t, int derivativeCount) => DerivativeAt(t, derivativeCount, CurveEvaluationSide.Default);
        /// <summary>The point and its first derivatives; Below/Above take them from that side of t.</summary>
        public Vector3d[] DerivativeAt(double t, int derivativeCount, CurveEvaluationSide side)
        {
            if (derivativeCount < 0) return null;
            if (this is NurbsCurve n) return n.Derivatives(t, derivativeCount, (int)side);
            var d = Domain; var r = new Vector3d[derivativeCount + 1];
            r[0] = new Vector3d(PointAt(t));
            int s = (int)side;
            if (s == 0) s = t >= d.T1 ? -1 : t <= d.T0 ? 1 : 0;
            double h1 = d.Length * 1e-7, h2 = d.Length * 1e-4;
            Point3d P(double x) => PointAt(x);
            if (derivativeCount >= 1)
                r[1] = s == 0 ? (P(t + h1) - P(t - h1)) / (2 * h1)
                     : s < 0 ? (3 * new Vector3d(P(t)) - 4 * new Vector3d(P(t - h1)) + new Vector3d(P(t - 2 * h1))) / (2 * h1)
                     : (-3 * new Vector3d(P(t)) + 4 * new Vector3d(P(t + h1)) - new Vector3d(P(t + 2 * h1))) / (2 * h1);
            if (derivativeCount >= 2)
            {
                double a = s == 0 ? t : s < 0 ? t - h2 : t + h2;
                r[2] = ((P(a + h2) - P(a)) - (P(a) - P(a - h2))) / (h2 * h2);
            }
            // Non-NURBS curves get finite-difference first and second derivatives and zero for
            // every higher one, whereas Rhino evaluates the derivatives of each curve type
            // exactly.
            for (int i = 3; i <= derivativeCount; i++) r[i] = Vector3d.Zero;
            return r;
        }

        /// <summary>The first break in (t0, t1) where the curve is not continuous in the asked sense (G1: tangents more than 1° apart); locus tests also look at the seam of a closed curve at t1.</summary>
        public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
        {
            t = RhinoMath.UnsetValue;
            int c = (int)continuityType; bool locus = c >= 6 && c <= 10; if (locus) c -= 5;
            if (c <= 0 || c > 5) return false;
            var d = Domain; double eps = d.Length * 1e-10;
            var cand = Breaks().Where(x => x > t0 + eps && x < t1 - eps).ToList();
            if (locus && IsClosed && t1 >= d.T1 - eps && t0 < d.T1 - eps) cand.Add(d.T1);
            double scale = Math.Max(1e-9, GetBoundingBox(true).Diagonal.Length);
            foreach (var x in cand)
            {
                var b = DerivativeAt(x, 2, CurveEvaluationSide.Below);
                var a = x >= d.T1 - eps ? DerivativeAt(d.T0, 2, CurveEvaluationSide.Above) : DerivativeAt(x, 2, CurveEvaluationSide.Above);
                if (Broken(c, b, a, scale)) { t = x; return true; }
            }
            return false;
        }
        static bool Broken(int c, Vector3d[] b, Vector3d[] a, double scale)
        {
            if ((b[0] - a[0]).Length > scale * 1e-9) return true;
            if (c == 1) return false;
            double lb = b[1].Length, la = a[1].Length;
            if (c == 2 || c == 3) { if ((b[1] - a[1]).Length > 1e-5 * Math.Max(lb, la)) return true; if (c == 2) return false; return (b[2] - a[2]).Length > 1e-3 * Math.Max(1e-9, Math.Max(b[2].Length, a[2].Length)); }
            if (lb == 0 || la == 0) return true;
            if ((b[1] * a[1]) / (lb * la) < Math.Cos(Math.PI / 180)) return true;
            if (c == 4) return false;
            Vector3d K(Vector3d[] v) { var u = v[1] / v[1].Length; return (v[2] - u * (v[2] * u)) / v[1].SquareLength; }
            var kb = K(b); var ka = K(a);
            return (kb - ka).Length > 1e-3 * Math.Max(1.0 / scale, Math.Max(kb.Length, ka.Length));
        }

        public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
        {
            if (!ClosestPoint(testPoint, out t)) return false;
            return maximumDistance <= 0 || PointAt(t).DistanceTo(testPoint) <= maximumDistance;
        }

        /// <summary>Moves the start of a closed curve to t (the curve keeps its shape and direction).</summary>
        public bool ChangeClosedCurveSeam(double t)
        {
            if (!IsClosed) return false;
            var d = Domain; if (t <= d.T0 || t >= d.T1) return true;
            switch (this)
            {
                case ArcCurve ac when ac.Plain:
                    {
                        var arc = ac.Arc; double a = arc.AngleDomain.ParameterAt(d.NormalizedParameterAt(t));
                        ac.SetArc(new Arc(new Circle(arc.Plane, arc.Radius), new Interval(a, a + 2 * Math.PI))); return true;
                    }
                case NurbsCurve nc:
                    {
                        var a = nc.SubN(t, d.T1); var b = nc.SubN(d.T0, t);
                        if (a == null || b == null) return false;
                        var j = NurbsCurve.Concat(a, b); if (j == null) return false;
                        nc.Assign(j); return true;
                    }
                case PolylineCurve pc:
                    {
                        var pl = pc.Sample(); double u = d.NormalizedParameterAt(t) * pl.SegmentCount; int i = (int)Math.Floor(u);
                        var pts = new List<Point3d> { pl.PointAt(u) };
                        for (int k = i + 1; k < pl.Count - 1; k++) pts.Add(pl[k]);
                        for (int k = 0; k <= i; k++) pts.Add(pl[k]);
                        if (pts[pts.Count - 1].DistanceTo(pts[0]) < 1e-12) pts.RemoveAt(pts.Count - 1);
                        pts.Add(pts[0]);
                        pl.Clear(); pl.AddRange(pts); pc.Domain = new Interval(0, Math.Max(1, pl.Count - 1)); return true;
                    }
                case PolyCurve poly:
                    {
                        var a = Trim(t, d.T1); var b = Trim(d.T0, t);
                        if (a == null || b == null) return false;
                        var segs = poly.Segs; segs.Clear();
                        foreach (var piece in new[] { a, b }) { if (piece is PolyCurve pp) segs.AddRange(pp.Explode()); else segs.Add(piece); }
                        poly.Domain = new Interval(0, segs.Count); return true;
                    }
            }
            return false;
        }

        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength) =>
            Approximate(tolerance, angleTolerance, minimumLength, maximumLength);
        /// <summary>Segment counts, chord ratio and aspect are not used here: only angle, tolerance and the edge lengths.</summary>
        public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians, double maxChordLengthRatio, double maxAspectRatio,
            double tolerance, double minEdgeLength, double maxEdgeLength, bool keepStartPoint) =>
            Approximate(tolerance, maxAngleRadians, minEdgeLength, maxEdgeLength);
        /// <summary>Each span cut in halves until its chord lies within tolerance of the curve and its end tangents turn no more than the angle.</summary>
        PolylineCurve Approximate(double tol, double ang, double minLen, double maxLen)
        {
            if (!(tol > 0) && !(ang > 0)) tol = 0.01;
            var b = Breaks(); var d = Domain; b.Insert(0, d.T0); b.Add(d.T1);
            var pts = new Polyline { PointAt(d.T0) };
            void Rec(double a, double c, Point3d pa, Point3d pc, int depth)
            {
                double m = (a + c) / 2; var pm = PointAt(m);
                bool split = false;
                if (depth < 16)
                {
                    double len = pa.DistanceTo(pc);
                    if (minLen > 0 && len <= minLen && depth > 0) split = false;
                    else if (depth < 2 && IsClosed && pa.DistanceTo(pc) < 1e-9) split = true;
                    else if (tol > 0 && new Line(pa, pc).DistanceTo(pm, true) > tol) split = true;
                    else if (ang > 0 && Vector3d.VectorAngle(DerivativeAt(a, 1, CurveEvaluationSide.Above)[1], DerivativeAt(c, 1, CurveEvaluationSide.Below)[1]) > ang) split = true;
                    else if (maxLen > 0 && len > maxLen) split = true;
                    else if (depth == 0 && pa.DistanceTo(pm) + pm.DistanceTo(pc) > len * (1 + 1e-9) && !(tol > 0)) split = true;
                }
                if (split) { Rec(a, m, pa, pm, depth + 1); Rec(m, c, pm, pc, depth + 1); }
                else pts.Add(pc);
            }
            for (int i = 0; i + 1 < b.Count; i++) if (b[i + 1] > b[i]) Rec(b[i], b[i + 1], PointAt(b[i]), PointAt(b[i + 1]), 0);
            if (IsClosed) pts[pts.Count - 1] = pts[0];
            return pts.Count < 2 ? null : new PolylineCurve(pts);
        }

        /// <summary>A least-squares NURBS with the given point count and degree; the ends are kept, and the end tangents when asked (open curves).</summary>
        public NurbsCurve Rebuild(int pointCount, int degree, bool preserveTangents)
        {
            if (pointCount < 2 || degree < 1) return null;
            var r = NurbsCurve.FitTo(this, pointCount, Math.Min(degree, pointCount - 1), preserveTangents && !IsClosed);
            if (r != null && IsClosed) r.SetEndPoint(r.PointAtStart);
            return r;
        }
        /// <summary>Rebuilds with more and more points until every sample of this curve lies within the tolerance.</summary>
        public Curve Fit(int degree, double fitTolerance, double angleTolerance)
        {
            // The angle tolerance is ignored in this stub, whereas Rhino uses it to decide where
            // the fit must keep kinks.
            double tol = fitTolerance > 0 ? fitTolerance : 0.001; NurbsCurve best = null;
            for (int n = degree + 1; n <= 400; n = Math.Max(n + 1, (int)(n * 1.5)))
            {
                var r = Rebuild(n, degree, false); if (r == null) continue;
                best = r;
                if (Sample().All(p => { r.ClosestPoint(p, out double u); return r.PointAt(u).DistanceTo(p) <= tol; })) break;
            }
            return best;
        }

        /// <summary>Pieces cut at corners and fully multiple knots, straight ones made lines and circular ones arcs, neighbouring lines on one line and arcs on one circle merged.</summary>
        public Curve Simplify(CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians)
        {
            // The RebuildRationals and AdjustG1 flags have no effect in this stub, whereas Rhino
            // acts on them when they are set.
            double tol = Math.Max(distanceTolerance, 1e-9);
            var pieces = new List<Curve>();
            foreach (var s in DuplicateSegments())
            {
                if (s is NurbsCurve n && n.Degree > 1 && (options & CurveSimplifyOptions.SplitAtFullyMultipleKnots) != 0)
                {
                    var k = n.Knots.ToList(); var cuts = k.Where(x => k.Count(y => y == x) >= n.Degree && x > n.Domain.T0 && x < n.Domain.T1).Distinct().ToList();
                    var all = new List<double> { n.Domain.T0 }; all.AddRange(cuts.OrderBy(x => x)); all.Add(n.Domain.T1);
                    for (int i = 0; i + 1 < all.Count; i++) { var piece = n.Trim(all[i], all[i + 1]); if (piece != null) pieces.Add(piece); }
                }
                else pieces.Add(s);
            }
            for (int i = 0; i < pieces.Count; i++)
            {
                var p = pieces[i];
                if ((options & CurveSimplifyOptions.RebuildLines) != 0 && !(p is LineCurve) && p.IsLinear(tol)) pieces[i] = new LineCurve(p.PointAtStart, p.PointAtEnd);
                else if ((options & CurveSimplifyOptions.RebuildArcs) != 0 && !(p is ArcCurve) && !(p is LineCurve) && !(p is PolylineCurve))
                {
                    if (p.IsClosed && p.TryGetCircle(out Circle ci, tol)) pieces[i] = new ArcCurve(ci);
                    else if (!p.IsClosed && p.TryGetArc(out Arc a, tol)) pieces[i] = new ArcCurve(a);
                }
            }
            if ((options & CurveSimplifyOptions.Merge) != 0)
                for (int i = 0; i + 1 < pieces.Count; i++)
                {
                    Curve a = pieces[i], b = pieces[i + 1], m = null;
                    if (a is LineCurve la && b is LineCurve lb && Vector3d.VectorAngle(la.Line.Direction, lb.Line.Direction) <= Math.Max(angleToleranceRadians, 1e-9)
                        && new Line(la.Line.From, lb.Line.To).DistanceTo(la.Line.To, false) <= tol)
                        m = new LineCurve(la.Line.From, lb.Line.To);
                    else if (a is ArcCurve aa && b is ArcCurve ab && aa.Plain && ab.Plain && aa.Arc.Center.DistanceTo(ab.Arc.Center) <= tol && Math.Abs(aa.Radius - ab.Radius) <= tol
                        && aa.Arc.Plane.ZAxis * ab.Arc.Plane.ZAxis > 0 && aa.Arc.Angle + ab.Arc.Angle < 2 * Math.PI - 1e-9)
                        m = new ArcCurve(new Arc(aa.PointAtStart, aa.PointAtEnd, ab.PointAtEnd));
                    if (m == null) continue;
                    if (m is ArcCurve am && !am.Arc.IsValid) continue;
                    pieces[i] = m; pieces.RemoveAt(i + 1); i--;
                }
            if (pieces.Count == 0) return null;
            if (pieces.Count == 1) return pieces[0];
            var pc = new PolyCurve(); foreach (var p in pieces) pc.Append(p); return pc;
        }

        // ---- fillets ----

        /// <summary>Every corner between two straight pieces that turns more than the angle is rounded with the radius, where both pieces are long enough.</summary>
        public static Curve CreateFilletCornersCurve(Curve curve, double radius, double tolerance, double angleTolerance)
        {
            if (curve == null || !(radius > 0)) return null;
            var segs = curve.DuplicateSegments().ToList(); int n = segs.Count; bool closed = curve.IsClosed;
            if (n == 0) return null;
            var st = segs.Select(s => s.PointAtStart).ToList(); var en = segs.Select(s => s.PointAtEnd).ToList();
            var lin = segs.Select(s => s.IsLinear(Math.Max(tolerance, 1e-9))).ToList();
            var arcs = new Curve[n];
            for (int i = 0; i < n; i++)
            {
                int j = i + 1; if (j == n) { if (!closed) break; j = 0; }
                if (!lin[i] || !lin[j] || n == 1) continue;
                var u1 = en[i] - st[i]; var u2 = en[j] - st[j]; double l1 = u1.Length, l2 = u2.Length; u1.Unitize(); u2.Unitize();
                double phi = Vector3d.VectorAngle(u1, u2); if (!(phi > angleTolerance) || phi >= Math.PI - 1e-9) continue;
                double dd = radius * Math.Tan(phi / 2);
                var v = en[i];
                if (dd > (en[i] - st[i]).Length - 1e-12 - (i == 0 && !closed ? 0 : 0) || dd > l2 - 1e-12) continue;
                if (st[i].DistanceTo(v) - dd < -1e-12 || en[j].DistanceTo(v) - dd < -1e-12) continue;
                var a = v - u1 * dd; var b = v + u2 * dd;
                if ((a - st[i]) * u1 < -1e-9 || (en[j] - b) * u2 < -1e-9) continue;
                en[i] = a; st[j] = b; arcs[i] = new ArcCurve(new Arc(a, u1, b));
            }
            var pc = new PolyCurve();
            for (int i = 0; i < n; i++)
            {
                if (lin[i]) { if (st[i].DistanceTo(en[i]) > 1e-12) pc.Append(new LineCurve(st[i], en[i])); }
                else pc.Append(segs[i]);
                if (arcs[i] != null) pc.Append(arcs[i]);
            }
            return pc.SegmentCount == 0 ? null : pc;
        }

        /// <summary>An arc of the radius tangent to both curves (centre where their offsets cross, on the side of the picks), with both curves trimmed back (or lengthened) to it.</summary>
        public static Curve[] CreateFilletCurves(Curve curve0, Point3d point0, Curve curve1, Point3d point1, double radius, bool join, bool trim, bool arcExtension, double tolerance, double angleTolerance)
        {
            if (curve0 == null || curve1 == null || !(radius > 0)) return null;
            // arcExtension and angleTolerance are ignored here: open curves are always lengthened
            // with lines, whereas Rhino extends an arc input as an arc when arcExtension is set.
            tolerance = Math.Max(tolerance, 1e-9);
            Plane pl;
            if (!curve0.TryGetPlane(out pl, tolerance) || curve0.IsLinear(tolerance))
            {
                var n = Vector3d.CrossProduct(curve0.TangentAtStart, curve1.TangentAtStart);
                if (!n.Unitize()) { if (!curve1.TryGetPlane(out pl, tolerance)) pl = Plane.WorldXY; }
                else pl = new Plane(curve0.PointAtStart, n);
            }
            var bb = curve0.GetBoundingBox(true); bb.Union(curve1.GetBoundingBox(true));
            double big = bb.Diagonal.Length + 4 * radius + 1;
            Curve Long(Curve c) => c.IsClosed ? c.DuplicateCurve() : c.Extend(CurveEnd.Both, big, CurveExtensionStyle.Line) ?? c.DuplicateCurve();
            var e0 = Long(curve0); var e1 = Long(curve1);
            double Side(Curve c, Point3d p) { c.ClosestPoint(p, out double t); return Vector3d.CrossProduct(c.TangentAt(t), p - c.PointAt(t)) * pl.ZAxis; }
            double s0 = Math.Sign(Side(e0, point1)), s1 = Math.Sign(Side(e1, point0));
            Point3d best = Point3d.Unset; double bestD = double.MaxValue; var mid = (point0 + point1) / 2;
            List<Curve> Offs(Curve c) => new[] { radius, -radius }.SelectMany(r => c.Offset(pl, r, tolerance, CurveOffsetCornerStyle.Sharp) ?? new Curve[0]).Where(o => o != null).ToList();
            var O0 = Offs(e0); var O1 = Offs(e1);
            foreach (var o0 in O0)
                foreach (var o1 in O1)
                {
                    var xs = Intersect.Intersection.CurveCurve(o0, o1, tolerance, tolerance); if (xs == null) continue;
                    foreach (var ev in xs)
                    {
                        var c = ev.PointA;
                        if (s0 != 0 && Math.Sign(Side(e0, c)) != s0) continue;
                        if (s1 != 0 && Math.Sign(Side(e1, c)) != s1) continue;
                        double dist = c.DistanceTo(mid); if (dist < bestD) { bestD = dist; best = c; }
                    }
                }
            if (!best.IsValid) return null;
            e0.ClosestPoint(best, out double t0); e1.ClosestPoint(best, out double t1);
            Point3d a = e0.PointAt(t0), b = e1.PointAt(t1);
            e0.ClosestPoint(point0, out double p0); e1.ClosestPoint(point1, out double p1);
            e0.ClosestPoint(curve0.PointAtStart, out double c0s); e0.ClosestPoint(curve0.PointAtEnd, out double c0e);
            e1.ClosestPoint(curve1.PointAtStart, out double c1s); e1.ClosestPoint(curve1.PointAtEnd, out double c1e);
            var tan = e0.TangentAt(t0); if ((a - e0.PointAt(p0)) * tan < 0) tan = -tan;
            var arc = new Arc(a, tan, b); if (!arc.IsValid) return null;
            Curve k0 = p0 < t0 ? e0.Trim(Math.Min(c0s, c0e), t0) : e0.Trim(t0, Math.Max(c0s, c0e));
            Curve k1 = p1 < t1 ? e1.Trim(Math.Min(c1s, c1e), t1) : e1.Trim(t1, Math.Max(c1s, c1e));
            if (!trim) { k0 = curve0.DuplicateCurve(); k1 = curve1.DuplicateCurve(); }
            var r = new List<Curve>(); if (k0 != null) r.Add(k0); r.Add(new ArcCurve(arc)); if (k1 != null) r.Add(k1);
            if (join) return JoinCurves(r, tolerance);
            return r.ToArray();
        }

        // ---- planar relations and booleans ----

        public static RegionContainment PlanarClosedCurveRelationship(Curve curveA, Curve curveB, Plane testPlane, double tolerance)
        {
            tolerance = Math.Max(tolerance, 1e-9);
            var x = Intersect.Intersection.CurveCurve(curveA, curveB, tolerance, tolerance);
            if (x != null && x.Count > 0) return RegionContainment.MutualIntersection;
            if (curveA.Contains(curveA.PointAtStart, testPlane, tolerance) == PointContainment.Unset) return RegionContainment.Disjoint;
            if (curveB.Contains(curveA.PointAtStart, testPlane, tolerance) == PointContainment.Inside) return RegionContainment.AInsideB;
            if (curveA.Contains(curveB.PointAtStart, testPlane, tolerance) == PointContainment.Inside) return RegionContainment.BInsideA;
            return RegionContainment.Disjoint;
        }

        public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance) => Boolean(curves?.ToList(), null, ClipType.Union, tolerance);
        public static Curve[] CreateBooleanDifference(Curve curveA, Curve curveB, double tolerance) => Boolean(new List<Curve> { curveA }, new List<Curve> { curveB }, ClipType.Difference, tolerance);
        public static Curve[] CreateBooleanDifference(Curve curveA, IEnumerable<Curve> subtractors, double tolerance) => Boolean(new List<Curve> { curveA }, subtractors?.ToList(), ClipType.Difference, tolerance);
        public static Curve[] CreateBooleanIntersection(Curve curveA, Curve curveB, double tolerance) => Boolean(new List<Curve> { curveA }, new List<Curve> { curveB }, ClipType.Intersection, tolerance);

        /// <summary>Closed planar curves in one plane, sampled and clipped by Clipper2; outer loops (largest first) then holes.</summary>
        static Curve[] Boolean(List<Curve> subj, List<Curve> clip, ClipType op, double tol)
        {
            if (subj == null || subj.Count == 0 || subj.Any(c => c == null || !c.IsClosed)) return null;
            if (clip != null && clip.Any(c => c == null || !c.IsClosed)) return null;
            if (!subj[0].TryGetPlane(out Plane plane, Math.Max(tol, 1e-6))) return null;
            var all = clip == null ? subj : subj.Concat(clip).ToList();
            if (all.Any(c => c.Sample().Any(p => Math.Abs(plane.DistanceTo(p)) > Math.Max(tol, 1e-6) * 10))) return null;
            PathsD Paths(List<Curve> cs)
            {
                var r = new PathsD();
                foreach (var c in cs)
                {
                    var q = c.SampleIn(plane); if (q.Count > 1 && q[0].DistanceTo(q[q.Count - 1]) < 1e-12) q.RemoveAt(q.Count - 1);
                    var path = new PathD(q.Select(p => new PointD(p.X, p.Y))); if (!Clipper.IsPositive(path)) path.Reverse(); r.Add(path);
                }
                return r;
            }
            var res = Clipper.BooleanOp(op, Paths(subj), clip == null ? null : Paths(clip), FillRule.NonZero, 6);
            if (res == null || res.Count == 0) return new Curve[0];
            return res.Where(r => r.Count > 2 && Math.Abs(Clipper.Area(r)) > tol * tol)
                .OrderByDescending(r => Clipper.Area(r) > 0).ThenByDescending(r => Math.Abs(Clipper.Area(r)))
                .Select(r =>
                {
                    var q = new Polyline(r.Select(p => plane.PointAt(p.x, p.y))); q.Add(q[0]);
                    q.MergeColinearSegments(1e-9, true);
                    return (Curve)new PolylineCurve(q);
                }).ToArray();
        }
    }
}
