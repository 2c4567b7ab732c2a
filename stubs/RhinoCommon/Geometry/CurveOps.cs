/*
 * Stand-in for the host API's curve operations (Rhino.Geometry.Curve): split, trim, extend (by a
 * length or to boundary curves), offset in a plane, closest points between curves, projection to
 * a plane, area and centroid (AreaMassProperties) and boolean regions (CreateBooleanRegions).
 * Lines, arcs, polylines and polycurves keep their kind where the host keeps it; closed offsets
 * hand on to Clipper2 on the sampled polygon; regions are the faces of the planar arrangement of
 * the sampled curves, so arcs in offsets and regions come back as fine polylines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        /// <summary>The piece between two increasing parameters, of the same kind where possible.</summary>
        internal static Curve SubCurve(Curve c, double t0, double t1)
        {
            if (!(t1 - t0 > 1e-12)) return null;
            switch (c)
            {
                case LineCurve l: return new LineCurve(new Line(l.PointAt(t0), l.PointAt(t1)), t0, t1);
                case ArcCurve a when a.Plain:
                    {
                        var arc = a.Arc; var ad = arc.AngleDomain;
                        var iv = new Interval(ad.ParameterAt(a.Domain.NormalizedParameterAt(t0)), ad.ParameterAt(a.Domain.NormalizedParameterAt(t1)));
                        return new ArcCurve(new Arc(new Circle(arc.Plane, arc.Radius), iv)) { Domain = new Interval(t0, t1) };
                    }
                case NurbsCurve nc: return nc.SubN(t0, t1);
                case PolyCurve p:
                    {
                        var r = new PolyCurve(); int n = p.SegmentCount;
                        for (int i = 0; i < n; i++)
                        {
                            double s0 = p.Domain.ParameterAt((double)i / n), s1 = p.Domain.ParameterAt((double)(i + 1) / n);
                            double lo = Math.Max(t0, s0), hi = Math.Min(t1, s1);
                            if (hi - lo <= 1e-12) continue;
                            var seg = p.SegmentCurve(i);
                            var piece = SubCurve(seg, seg.Domain.ParameterAt((lo - s0) / (s1 - s0)), seg.Domain.ParameterAt((hi - s0) / (s1 - s0)));
                            if (piece != null) r.Append(piece);
                        }
                        return r.SegmentCount == 0 ? null : r.SegmentCount == 1 ? r.SegmentCurve(0).DuplicateCurve() : r;
                    }
                default:
                    {
                        var pl = c.Sample(); double u0 = c.Domain.NormalizedParameterAt(t0) * pl.SegmentCount, u1 = c.Domain.NormalizedParameterAt(t1) * pl.SegmentCount;
                        var pts = new Polyline { pl.PointAt(u0) };
                        for (int i = (int)Math.Floor(u0) + 1; i < u1 - 1e-9 && i < pl.Count; i++) pts.Add(pl[i]);
                        pts.Add(pl.PointAt(u1));
                        return new PolylineCurve(pts);
                    }
            }
        }

        public Curve Trim(Interval domain) => Trim(domain.T0, domain.T1);
        /// <summary>The part between t0 and t1; on a closed curve t0 &gt; t1 runs across the seam.</summary>
        public Curve Trim(double t0, double t1)
        {
            if (t0 < t1) return SubCurve(this, Math.Max(t0, Domain.T0), Math.Min(t1, Domain.T1));
            if (!IsClosed || t0 == t1) return null;
            if (this is ArcCurve ac && ac.Plain) // a circle's piece across its seam is still one arc
            {
                var ad = ac.Arc.AngleDomain; double a0 = ad.ParameterAt(Domain.NormalizedParameterAt(t0)), a1 = ad.ParameterAt(Domain.NormalizedParameterAt(t1)) + 2 * Math.PI;
                return new ArcCurve(new Arc(new Circle(ac.Arc.Plane, ac.Radius), new Interval(a0, a1)));
            }
            var a = SubCurve(this, t0, Domain.T1); var b = SubCurve(this, Domain.T0, t1);
            if (a == null || b == null) return a ?? b;
            var pc = new PolyCurve(); pc.Append(a); pc.Append(b); return pc;
        }
        public Curve[] Split(double t) => Split(new[] { t });
        /// <summary>Pieces between the inner parameters; a closed curve's pieces run across its seam.</summary>
        public Curve[] Split(IEnumerable<double> t)
        {
            double eps = Domain.Length * 1e-9;
            var ts = t.Where(x => x > Domain.T0 + eps && x < Domain.T1 - eps).OrderBy(x => x).ToList();
            for (int i = ts.Count - 1; i > 0; i--) if (ts[i] - ts[i - 1] <= eps) ts.RemoveAt(i);
            if (IsClosed && t.Any(x => Math.Abs(x - Domain.T0) <= eps || Math.Abs(x - Domain.T1) <= eps) && ts.Count > 0) ts.Insert(0, Domain.T0);
            if (ts.Count == 0) return null;
            var r = new List<Curve>();
            if (IsClosed)
            {
                for (int i = 0; i + 1 < ts.Count; i++) r.Add(Trim(ts[i], ts[i + 1]));
                r.Add(ts[0] == Domain.T0 ? Trim(ts[ts.Count - 1], Domain.T1) : Trim(ts[ts.Count - 1], ts[0]));
            }
            else
            {
                var all = new List<double> { Domain.T0 }; all.AddRange(ts); all.Add(Domain.T1);
                for (int i = 0; i + 1 < all.Count; i++) r.Add(Trim(all[i], all[i + 1]));
            }
            return r.Where(c => c != null).ToArray();
        }

        /// <summary>The curve lengthened at the given ends: lines and polylines along their end segments, arcs along their circle (arc/smooth style), others by added lines.</summary>
        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            if (IsClosed || length <= 0 || side == CurveEnd.None) return null;
            bool s = side == CurveEnd.Start || side == CurveEnd.Both, e = side == CurveEnd.End || side == CurveEnd.Both;
            if (this is ArcCurve ac && ac.Plain && style != CurveExtensionStyle.Line)
            {
                var arc = ac.Arc; double da = length / arc.Radius;
                double a0 = arc.AngleDomain.T0 - (s ? da : 0), a1 = arc.AngleDomain.T1 + (e ? da : 0);
                if (a1 - a0 >= 2 * Math.PI) { double cut = (a1 - a0 - 2 * Math.PI + 1e-6) / (s && e ? 2 : 1); if (s) a0 += cut; if (e) a1 -= cut; }
                return new ArcCurve(new Arc(new Circle(arc.Plane, arc.Radius), new Interval(a0, a1)));
            }
            Point3d p0 = PointAtStart - TangentAtStart * length, p1 = PointAtEnd + TangentAtEnd * length;
            if (this is LineCurve) return new LineCurve(s ? p0 : PointAtStart, e ? p1 : PointAtEnd);
            if (this is PolylineCurve || (this is NurbsCurve n1 && n1.Degree == 1))
            {
                var pl = Sample().Duplicate(); if (s) pl[0] = p0; if (e) pl[pl.Count - 1] = p1;
                return this is NurbsCurve ? new NurbsCurve(pl) : (Curve)new PolylineCurve(pl);
            }
            var pc = new PolyCurve();
            if (s) pc.Append(new LineCurve(p0, PointAtStart));
            pc.Append(this);
            if (e) pc.Append(new LineCurve(PointAtEnd, p1));
            return pc;
        }

        /// <summary>The curve lengthened at the given ends up to the nearest crossing of its extension with the boundary curves; null when there is none.</summary>
        public Curve Extend(CurveEnd side, CurveExtensionStyle style, IEnumerable<GeometryBase> geometry)
        {
            var targets = geometry.OfType<Curve>().ToList();
            if (IsClosed || targets.Count == 0) return null;
            if (side == CurveEnd.Both) { var a = Extend(CurveEnd.Start, style, targets); return (a ?? this).Extend(CurveEnd.End, style, targets) ?? a; }
            var bb = GetBoundingBox(true); foreach (var t in targets) bb.Union(t.GetBoundingBox(true));
            double big = 2 * bb.Diagonal.Length + 1;
            var ext = Extend(side, big, style); if (ext == null) return null;
            // The extension alone, running out from the curve's end.
            bool start = side == CurveEnd.Start;
            ext.ClosestPoint(start ? PointAtStart : PointAtEnd, out double te);
            var piece = start ? ext.Trim(ext.Domain.T0, te) : ext.Trim(te, ext.Domain.T1);
            if (piece == null) return null;
            if (start) piece.Reverse();
            double best = double.MaxValue;
            foreach (var t in targets)
                foreach (var ev in Intersect.Intersection.CurveCurve(piece, t, 1e-6, 1e-6))
                {
                    double len = piece is ArcCurve pa && pa.Plain ? pa.Radius * pa.Arc.Angle * pa.Domain.NormalizedParameterAt(ev.ParameterA) : piece.PointAtStart.DistanceTo(ev.PointA);
                    if (piece is PolyCurve) len = piece.GetLength(new Interval(piece.Domain.T0, ev.ParameterA));
                    if (len > 1e-9 && len < best) best = len;
                }
            return best == double.MaxValue ? null : Extend(side, best, style);
        }

        public static Curve ProjectToPlane(Curve curve, Plane plane)
        {
            var c = curve?.DuplicateCurve(); if (c == null) return null;
            // In a parallel plane the projection is a move; otherwise arcs become NURBS, which project point by point.
            if (c.TryGetPlane(out Plane cp, 1e-9) && cp.ZAxis.IsParallelTo(plane.ZAxis) != 0)
            { c.Transform(Geometry.Transform.Translation(plane.ClosestPoint(cp.Origin) - cp.Origin)); return c; }
            c = c.ToNurbsCurve(); c.Transform(Geometry.Transform.PlanarProjection(plane)); return c;
        }

        /// <summary>The two nearest points of this curve and the other.</summary>
        public bool ClosestPoints(Curve other, out Point3d pointOnThisCurve, out Point3d pointOnOtherCurve)
        {
            pointOnThisCurve = pointOnOtherCurve = Point3d.Unset;
            if (other == null) return false;
            var a = Sample(); var b = other.Sample(); double best = double.MaxValue;
            for (int i = 0; i < Math.Max(1, a.SegmentCount); i++)
                for (int j = 0; j < Math.Max(1, b.SegmentCount); j++)
                {
                    var la = new Line(a[i], a[Math.Min(i + 1, a.Count - 1)]); var lb = new Line(b[j], b[Math.Min(j + 1, b.Count - 1)]);
                    var cands = new[] { (la.From, lb.ClosestPoint(la.From, true)), (la.To, lb.ClosestPoint(la.To, true)), (la.ClosestPoint(lb.From, true), lb.From), (la.ClosestPoint(lb.To, true), lb.To) }.ToList();
                    if (Intersect.Intersection.LineLine(la, lb, out double s, out double u, 0, false) && s >= 0 && s <= 1 && u >= 0 && u <= 1) cands.Add((la.PointAt(s), lb.PointAt(u)));
                    foreach (var (p, q) in cands) { double d = p.DistanceTo(q); if (d < best) { best = d; pointOnThisCurve = p; pointOnOtherCurve = q; } }
                }
            for (int k = 0; k < 30; k++) // refine onto the true curves
            {
                ClosestPoint(pointOnOtherCurve, out double t); var p = PointAt(t);
                other.ClosestPoint(p, out double u); var q = other.PointAt(u);
                if (p.DistanceTo(q) > pointOnThisCurve.DistanceTo(pointOnOtherCurve) + 1e-12) break;
                pointOnThisCurve = p; pointOnOtherCurve = q;
            }
            return best < double.MaxValue;
        }

        // ---- offsets ----

        public Curve[] Offset(Point3d directionPoint, Vector3d normal, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            var plane = TryGetPlane(out Plane cp, Math.Max(tolerance, 1e-6)) ? cp : new Plane(PointAtStart, normal);
            if (plane.ZAxis * normal < 0) plane.Flip();
            ClosestPoint(directionPoint, out double t);
            var right = Vector3d.CrossProduct(TangentAt(t), plane.ZAxis);
            bool toRight = (directionPoint - PointAt(t)) * right >= 0;
            if (IsClosed) toRight = (Contains(directionPoint, plane, tolerance) == PointContainment.Inside) == (ClosedCurveOrientation(plane.ZAxis) == CurveOrientation.Clockwise);
            return Offset(plane, toRight ? distance : -distance, tolerance, cornerStyle);
        }

        /// <summary>Offset in the plane: positive distances go to the right of the curve's direction (tangent × plane normal).</summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            if (distance == 0) return new[] { DuplicateCurve() };
            if (this is ArcCurve a && a.Plain)
            {
                var arc = a.Arc; bool ccw = arc.Plane.ZAxis * plane.ZAxis > 0; double r = arc.Radius + (ccw ? distance : -distance);
                if (r <= tolerance) return null;
                return new Curve[] { new ArcCurve(new Arc(new Circle(arc.Plane, r), arc.AngleDomain)) };
            }
            var toPlane = Geometry.Transform.PlaneToPlane(plane, Plane.WorldXY);
            var fromPlane = Geometry.Transform.PlaneToPlane(Plane.WorldXY, plane);
            var pts = Sample().Select(p => toPlane * p).ToList();
            double z = pts.Count > 0 ? pts[0].Z : 0;
            if (IsClosed)
            {
                if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-12) pts.RemoveAt(pts.Count - 1);
                var path = new PathD(pts.Select(p => new PointD(p.X, p.Y)));
                bool ccw = Clipper.IsPositive(path);
                if (!ccw) path.Reverse();
                var join = cornerStyle == CurveOffsetCornerStyle.Round || cornerStyle == CurveOffsetCornerStyle.Smooth ? JoinType.Round
                    : cornerStyle == CurveOffsetCornerStyle.Chamfer ? JoinType.Square : JoinType.Miter;
                // The tolerance argument plays no part in this sampled offset, while the host fits
                // its offset to within that tolerance; here the precision comes from the curve's
                // sampling and from Clipper rounding to six decimal places.
                var res = Clipper.InflatePaths(new PathsD { path }, ccw ? distance : -distance, join, EndType.Polygon, 1000, 6);
                return res.Where(r => r.Count > 2).OrderByDescending(r => Math.Abs(Clipper.Area(r))).Select(r =>
                {
                    var q = r.Select(p => fromPlane * new Point3d(p.x, p.y, z)).ToList(); q.Add(q[0]);
                    var c = new PolylineCurve(q); if (!ccw) c.Reverse(); return (Curve)c;
                }).ToArray();
            }
            // Open: each segment moved sideways, neighbours met at their lines' crossing.
            var segs = new List<Line>();
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                if (pts[i].DistanceTo(pts[i + 1]) < 1e-12) continue;
                var d = pts[i + 1] - pts[i]; var n = Vector3d.CrossProduct(d, Vector3d.ZAxis); n.Unitize();
                segs.Add(new Line(pts[i] + n * distance, pts[i + 1] + n * distance));
            }
            if (segs.Count == 0) return null;
            var o = new Polyline { segs[0].From };
            for (int i = 0; i + 1 < segs.Count; i++)
                o.Add(Intersect.Intersection.LineLine(segs[i], segs[i + 1], out double s, out _, 0, false) ? segs[i].PointAt(s) : segs[i].To);
            o.Add(segs[segs.Count - 1].To);
            o.Transform(fromPlane);
            return new Curve[] { this is LineCurve ? new LineCurve(o[0], o[o.Count - 1]) : (Curve)new PolylineCurve(o) };
        }

        // ---- regions ----

        public static CurveBooleanRegions CreateBooleanRegions(IEnumerable<Curve> curves, Plane plane, bool combineRegions, double tolerance) =>
            Regions.Make(curves, plane, null, combineRegions, tolerance);
        public static CurveBooleanRegions CreateBooleanRegions(IEnumerable<Curve> curves, Plane plane, IEnumerable<Point3d> points, bool combineRegions, double tolerance) =>
            Regions.Make(curves, plane, points, combineRegions, tolerance);
    }

    public class CurveBooleanRegions : IDisposable
    {
        readonly List<Curve[]> _regions;
        internal CurveBooleanRegions(List<Curve[]> regions) { _regions = regions; }
        public int RegionCount => _regions.Count;
        /// <summary>The region's boundary: its outer loop first (counter-clockwise in the plane), then its holes.</summary>
        public Curve[] RegionCurves(int regionIndex) => _regions[regionIndex].Select(c => c.DuplicateCurve()).ToArray();
        /// <summary>
        /// Nothing is released here, unlike the host class, whose Dispose frees native memory.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Faces of the planar arrangement of curves: curves sampled into the plane, cut at every crossing, ends snapped within tolerance, dangling edges dropped, faces traced with the face on the left.</summary>
    static class Regions
    {
        internal static CurveBooleanRegions Make(IEnumerable<Curve> curves, Plane plane, IEnumerable<Point3d> picks, bool combine, double tol)
        {
            tol = Math.Max(tol, 1e-9);
            var segs = new List<(Point3d A, Point3d B)>();
            foreach (var c in curves.Where(c => c != null))
            {
                var pl = c.SampleIn(plane);
                for (int i = 0; i + 1 < pl.Count; i++) if (pl[i].DistanceTo(pl[i + 1]) > tol) segs.Add((pl[i], pl[i + 1]));
            }
            // Cut points on each segment: ends, crossings, touching ends of others.
            var cuts = segs.Select(s => new List<double> { 0, 1 }).ToList();
            for (int i = 0; i < segs.Count; i++)
                for (int j = i + 1; j < segs.Count; j++)
                {
                    var a = new Line(segs[i].A, segs[i].B); var b = new Line(segs[j].A, segs[j].B);
                    if (Math.Max(a.From.X, a.To.X) + tol < Math.Min(b.From.X, b.To.X) || Math.Max(b.From.X, b.To.X) + tol < Math.Min(a.From.X, a.To.X) ||
                        Math.Max(a.From.Y, a.To.Y) + tol < Math.Min(b.From.Y, b.To.Y) || Math.Max(b.From.Y, b.To.Y) + tol < Math.Min(a.From.Y, a.To.Y)) continue;
                    foreach (var p in new[] { b.From, b.To }) if (a.DistanceTo(p, true) <= tol) cuts[i].Add(RhinoMath.Clamp(a.ClosestParameter(p), 0.0, 1.0));
                    foreach (var p in new[] { a.From, a.To }) if (b.DistanceTo(p, true) <= tol) cuts[j].Add(RhinoMath.Clamp(b.ClosestParameter(p), 0.0, 1.0));
                    if (Intersect.Intersection.LineLine(a, b, out double s, out double t, 0, true) && s > 0 && s < 1 && t > 0 && t < 1 && a.PointAt(s).DistanceTo(b.PointAt(t)) <= tol)
                    { cuts[i].Add(s); cuts[j].Add(t); }
                }
            var nodes = new List<Point3d>();
            int Node(Point3d p)
            {
                for (int k = 0; k < nodes.Count; k++) if (nodes[k].DistanceTo(p) <= tol) return k;
                nodes.Add(p); return nodes.Count - 1;
            }
            var edges = new HashSet<(int, int)>();
            for (int i = 0; i < segs.Count; i++)
            {
                var l = new Line(segs[i].A, segs[i].B);
                var ids = cuts[i].Distinct().OrderBy(x => x).Select(x => Node(l.PointAt(x))).ToList();
                for (int k = 0; k + 1 < ids.Count; k++) if (ids[k] != ids[k + 1]) edges.Add((Math.Min(ids[k], ids[k + 1]), Math.Max(ids[k], ids[k + 1])));
            }
            // Dangling edges bound nothing.
            while (true)
            {
                var deg = new int[nodes.Count];
                foreach (var (u, v) in edges) { deg[u]++; deg[v]++; }
                int removed = edges.RemoveWhere(e => deg[e.Item1] < 2 || deg[e.Item2] < 2);
                if (removed == 0) break;
            }
            // Half-edges h = 2e (u->v) and 2e+1 (v->u); next(h) is the outgoing edge just clockwise of h's twin.
            var E = edges.ToList(); int H = E.Count * 2;
            int From(int h) => h % 2 == 0 ? E[h / 2].Item1 : E[h / 2].Item2;
            int To(int h) => h % 2 == 0 ? E[h / 2].Item2 : E[h / 2].Item1;
            double Ang(int h) { var d = nodes[To(h)] - nodes[From(h)]; return Math.Atan2(d.Y, d.X); }
            var outs = Enumerable.Range(0, nodes.Count).Select(_ => new List<int>()).ToArray();
            for (int h = 0; h < H; h++) outs[From(h)].Add(h);
            foreach (var o in outs) o.Sort((x, y) => Ang(x).CompareTo(Ang(y)));
            int Next(int h)
            {
                var o = outs[To(h)]; int k = o.IndexOf(h ^ 1);
                return o[(k - 1 + o.Count) % o.Count];
            }
            var face = Enumerable.Repeat(-1, H).ToArray(); var loops = new List<List<int>>();
            for (int h = 0; h < H; h++)
            {
                if (face[h] >= 0) continue;
                var loop = new List<int>(); int x = h;
                while (face[x] < 0) { face[x] = loops.Count; loop.Add(x); x = Next(x); }
                loops.Add(loop);
            }
            Polyline Poly(List<int> loop) { var p = new Polyline(loop.Select(h => nodes[From(h)])); p.Add(p[0]); return p; }
            double Area(Polyline p) { double a = 0; for (int i = 0; i + 1 < p.Count; i++) a += p[i].X * p[i + 1].Y - p[i + 1].X * p[i].Y; return a / 2; }
            bool Inside(Polyline p, Point3d q) => new PolylineCurve(p).Contains(q, Plane.WorldXY, tol) == PointContainment.Inside;
            var polys = loops.Select(Poly).ToList(); var area = polys.Select(Area).ToList();
            var bounded = Enumerable.Range(0, loops.Count).Where(f => area[f] > tol * tol).ToList();
            // Components by shared nodes, to nest one inside another's face.
            var comp = new int[nodes.Count]; for (int i = 0; i < comp.Length; i++) comp[i] = i;
            int Find(int i) => comp[i] == i ? i : (comp[i] = Find(comp[i]));
            foreach (var (u, v) in E) comp[Find(u)] = Find(v);
            int FaceComp(int f) => Find(From(loops[f][0]));
            int SmallestAround(Point3d q, Func<int, bool> ok) =>
                bounded.Where(f => ok(f) && Inside(polys[f], q)).OrderBy(f => area[f]).DefaultIfEmpty(-1).First();
            var chosen = new HashSet<int>();
            if (picks == null) chosen.UnionWith(bounded);
            else foreach (var p in picks) { plane.ClosestParameter(p, out double u, out double v); int f = SmallestAround(new Point3d(u, v, 0), _ => true); if (f >= 0) chosen.Add(f); }
            // Groups of chosen faces: all one when combining adjacent faces, else each alone.
            var grp = chosen.ToDictionary(f => f, f => f);
            int G(int f) => grp[f] == f ? f : (grp[f] = G(grp[f]));
            if (combine) for (int h = 0; h < H; h++) if (chosen.Contains(face[h]) && chosen.Contains(face[h ^ 1])) grp[G(face[h])] = G(face[h ^ 1]);
            var result = new List<Curve[]>();
            var outerFaces = Enumerable.Range(0, loops.Count).Where(f => area[f] <= tol * tol).ToList();
            foreach (var g in chosen.GroupBy(G).OrderBy(x => x.Key))
            {
                var set = new HashSet<int>(g);
                var used = new HashSet<int>(); var rings = new List<Polyline>();
                for (int h = 0; h < H; h++)
                {
                    if (!set.Contains(face[h]) || set.Contains(face[h ^ 1]) || used.Contains(h)) continue;
                    var ring = new Polyline(); int x = h;
                    while (used.Add(x))
                    {
                        ring.Add(nodes[From(x)]);
                        int n = Next(x); while (!(set.Contains(face[n]) && !set.Contains(face[n ^ 1]))) n = Next(n ^ 1);
                        x = n;
                    }
                    ring.Add(ring[0]); rings.Add(ring);
                }
                // Other components sitting directly in one of this group's faces are holes.
                foreach (var of in outerFaces)
                {
                    int fc = FaceComp(of); var q = nodes[From(loops[of][0])];
                    int host = SmallestAround(q, f => FaceComp(f) != fc);
                    if (host >= 0 && set.Contains(host) && !rings.Any(r => r.Count == polys[of].Count && r.Contains(q))) rings.Add(polys[of]);
                }
                var ordered = rings.OrderByDescending(Area).Select(r =>
                {
                    var s = Simplify(r, tol); s.Transform(Geometry.Transform.PlaneToPlane(Plane.WorldXY, plane)); return (Curve)new PolylineCurve(s);
                }).ToArray();
                if (ordered.Length > 0) result.Add(ordered);
            }
            return new CurveBooleanRegions(result);
        }

        /// <summary>Drops vertices that lie on the straight run of their neighbours.</summary>
        static Polyline Simplify(Polyline p, double tol)
        {
            var q = p.Take(p.Count - 1).ToList(); bool changed = true;
            while (changed && q.Count > 3)
            {
                changed = false;
                for (int i = 0; i < q.Count && q.Count > 3; i++)
                {
                    var a = q[(i - 1 + q.Count) % q.Count]; var b = q[(i + 1) % q.Count];
                    if (new Line(a, b).DistanceTo(q[i], true) <= tol * 1e-3) { q.RemoveAt(i); changed = true; break; }
                }
            }
            var r = new Polyline(q); r.Add(q[0]); return r;
        }
    }

    /// <summary>Area and centroid of a closed planar curve, in its plane.</summary>
    public partial class AreaMassProperties
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            var c = closedPlanarCurve;
            if (c == null || !c.IsClosed || !c.TryGetPlane(out Plane pl, 1e-6)) return null;
            if (c.TryGetCircle(out Circle ci, 1e-9)) return new AreaMassProperties { Area = Math.PI * ci.Radius * ci.Radius, Centroid = ci.Center };
            var pts = c.SampleIn(pl);
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                double cr = pts[i].X * pts[i + 1].Y - pts[i + 1].X * pts[i].Y;
                a += cr; cx += (pts[i].X + pts[i + 1].X) * cr; cy += (pts[i].Y + pts[i + 1].Y) * cr;
            }
            if (Math.Abs(a) < 1e-300) return null;
            return new AreaMassProperties { Area = Math.Abs(a / 2), Centroid = pl.PointAt(cx / (3 * a), cy / (3 * a)) };
        }
    }
}
