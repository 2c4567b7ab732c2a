/*
 * Stand-in for the host API's Brep construction and editing (Rhino.Geometry.Brep statics and
 * methods, Unroller). Real: planar Breps from closed planar curves (nested curves become holes),
 * joining faces along coincident edges (split first where another edge ends on them), capping
 * planar holes, removing holes, merging coplanar faces, converting extrusions and surfaces,
 * unrolling planar faces (hinged about their shared edges into world XY), splitting planar faces
 * by planar cutter faces, trimming by a plane, and the boolean difference of prisms passing right
 * through solids of planar faces (curved faces along the cut, earlier holes' walls, are passed
 * by). Plainest results, as no served package does them: other solid booleans return no pieces,
 * curved faces are not cut, a straight loft is ruled between the curves in order, a pipe is
 * faceted (16 sides) along the rail's sampled polyline, and curved faces unroll flat by their
 * best-fit plane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Input.Custom;

namespace Rhino.Geometry
{
    public partial class Brep
    {
        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);
        /// <summary>One Brep per outer region: closed planar curves nested an odd number of times are holes of the curve around them.</summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            if (inputLoops == null) return null;
            double tol = Math.Max(tolerance, 1e-6);
            var items = new List<Tuple<Curve, Plane, double>>();
            foreach (var c in inputLoops)
            {
                if (c == null || !c.IsClosed || !c.TryGetPlane(out Plane pl, tol)) continue;
                var m = AreaMassProperties.Compute(c); if (m == null || m.Area <= 0) continue;
                items.Add(Tuple.Create(c.DuplicateCurve(), Upward(pl), m.Area));
            }
            items = items.OrderByDescending(x => x.Item3).ToList();
            var parent = new int[items.Count]; var depth = new int[items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                parent[i] = -1;
                for (int j = i - 1; j >= 0; j--)
                {
                    var pj = items[j].Item2; var ci = items[i].Item1;
                    if (Math.Abs(pj.ZAxis * items[i].Item2.ZAxis) < 1 - 1e-6 || Math.Abs(pj.DistanceTo(ci.PointAtStart)) > tol) continue;
                    var mid = ci.PointAt(ci.Domain.Mid);
                    if (items[j].Item1.Contains(ci.PointAtStart, pj, tol) == PointContainment.Outside || items[j].Item1.Contains(mid, pj, tol) != PointContainment.Inside) continue;
                    parent[i] = j; break; // the smallest curve around it (items come largest first)
                }
                depth[i] = parent[i] < 0 ? 0 : depth[parent[i]] + 1;
            }
            var res = new List<Brep>();
            for (int i = 0; i < items.Count; i++)
            {
                if (depth[i] % 2 == 1) continue;
                var holes = Enumerable.Range(0, items.Count).Where(k => parent[k] == i && depth[k] % 2 == 1).Select(k => Segments(items[k].Item1)).ToList();
                var b = new Brep { Tol = tol };
                b.AddPlanar(items[i].Item2, Segments(items[i].Item1), holes);
                res.Add(b);
            }
            return res.Count == 0 ? null : res.ToArray();
        }
        /// <summary>The plane with its normal turned towards +Z (else +Y, else +X).</summary>
        internal static Plane Upward(Plane pl)
        {
            var z = pl.ZAxis;
            double k = Math.Abs(z.Z) > 1e-9 ? z.Z : Math.Abs(z.Y) > 1e-9 ? z.Y : z.X;
            if (k < 0) pl.Flip();
            return pl;
        }

        /// <summary>Faces of all the Breps, grouped into one Brep per set connected through coincident edges; as in the host, edges are split first where another edge ends on them.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            if (brepsToJoin == null) return null;
            double tol = Math.Max(tolerance, 1e-6);
            var all = new Brep { Tol = tol };
            foreach (var b in brepsToJoin) if (b != null) all.Append(b);
            all.Tol = tol; all.SplitAtEnds(tol);
            if (all.F.Count == 0) return new Brep[0];
            var comp = Enumerable.Range(0, all.F.Count).ToArray();
            Func<int, int> root = null; root = i => comp[i] == i ? i : (comp[i] = root(comp[i]));
            foreach (var e in all.Topo.Edges)
            {
                var fs = e.AdjacentFaces();
                for (int k = 1; k < fs.Length; k++) comp[root(fs[k])] = root(fs[0]);
            }
            return all.F.GroupBy(f => root(f.Idx)).Select(g =>
            {
                var b = new Brep { Tol = tol };
                foreach (var f in g) b.AddFace((Surface)f.Srf.Duplicate(), f.Lp.Select(l => l.Select(c => c.DuplicateCurve()).ToList()).ToList(), f.Rev);
                return b;
            }).ToArray();
        }
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance, double angleTolerance) => JoinBreps(brepsToJoin, tolerance);
        public bool Join(Brep otherBrep, double tolerance, bool compact) { Append(otherBrep); Tol = Math.Max(Tol, tolerance); Changed(); return true; }

        /// <summary>Each closed planar chain of naked edges gets a planar face, turned away from the Brep's middle.</summary>
        public Brep CapPlanarHoles(double tolerance)
        {
            var naked = DuplicateNakedEdgeCurves(true, true);
            if (naked.Length == 0) return null;
            var loops = Curve.JoinCurves(naked, Math.Max(tolerance, 1e-6));
            var r = DuplicateBrep(); r.Tol = Math.Max(Tol, tolerance);
            var mid = GetBoundingBox(true).Center; int added = 0;
            foreach (var lp in loops)
            {
                if (!lp.IsClosed || !lp.TryGetPlane(out Plane pl, Math.Max(tolerance, 1e-6))) continue;
                if ((pl.Origin - mid) * pl.ZAxis < 0) pl.Flip();
                r.AddPlanar(pl, Segments(lp), new List<List<Curve>>()); added++;
            }
            if (added == 0) return null;
            r.Changed(); return r;
        }
        /// <summary>Removes the inner loops named by the component indices (loop indices).</summary>
        public Brep RemoveHoles(IEnumerable<ComponentIndex> loops, double tolerance)
        {
            var drop = new HashSet<int>(loops.Select(CIIndex));
            var r = DuplicateBrep();
            var inner = r.Topo.Loops.Where(l => l.LoopType == BrepLoopType.Inner && drop.Contains(l.LoopIndex)).ToList();
            foreach (var l in inner) l.Face.Lp.Remove(l.Segs);
            r.Changed(); return r;
        }
        public Brep RemoveHoles(double tolerance)
        {
            var r = DuplicateBrep(); foreach (var f in r.F) f.Lp.RemoveRange(1, f.Lp.Count - 1); r.Changed(); return r;
        }
        public bool MergeCoplanarFaces(double tolerance) => MergeCoplanarFaces(tolerance, RhinoMath.ToRadians(1));
        /// <summary>
        /// Planar faces joined along edges, in one plane and facing the same way, become one face: their loop edges less
        /// the ones they share, joined into loops (the largest outer, the others holes). False when nothing merges.
        /// </summary>
        public bool MergeCoplanarFaces(double tolerance, double angleTolerance)
        {
            double tol = Math.Max(tolerance, 1e-6);
            var pl = new Plane[F.Count]; var nrm = new Vector3d[F.Count]; var flat = new bool[F.Count];
            for (int i = 0; i < F.Count; i++)
            {
                var f = F[i]; flat[i] = f.TryGetPlane(out pl[i], tol);
                nrm[i] = f.NormalAt(f.Domain(0).Mid, f.Domain(1).Mid); if (f.Rev) nrm[i] = -nrm[i];
            }
            var comp = Enumerable.Range(0, F.Count).ToArray();
            Func<int, int> root = null; root = i => comp[i] == i ? i : (comp[i] = root(comp[i]));
            var shared = new HashSet<BrepEdge>();
            foreach (var e in Topo.Edges)
            {
                var fs = e.AdjacentFaces(); if (fs.Length != 2) continue;
                int a = fs[0], b = fs[1];
                if (!flat[a] || !flat[b] || Vector3d.VectorAngle(nrm[a], nrm[b]) > Math.Max(angleTolerance, 1e-9) || Math.Abs(pl[a].DistanceTo(pl[b].Origin)) > tol) continue;
                shared.Add(e); comp[root(b)] = root(a);
            }
            if (shared.Count == 0) return false;
            var res = new List<BrepFace>(); bool any = false;
            foreach (var g in F.GroupBy(f => root(f.Idx)).ToList())
            {
                Brep[] m = null;
                if (g.Count() > 1)
                {
                    var edges = Topo.Trims.Where(t => root(t.Face.Idx) == g.Key).Select(t => t.Edge).Distinct().Where(e => !shared.Contains(e));
                    m = CreatePlanarBreps(Curve.JoinCurves(edges.Select(e => e.DuplicateCurve()), tol), tol);
                }
                if (m == null || m.Length != 1 || m[0].F.Count != 1) { res.AddRange(g); continue; }
                var nf = m[0].F[0]; nf.Rev = nf.NormalAt(0, 0) * nrm[g.Key] < 0; res.Add(nf); any = true;
            }
            F.Clear(); F.AddRange(res); Changed(); return any;
        }
        public Brep[] Split(Brep cutter, double intersectionTolerance) => Split(new[] { cutter }, intersectionTolerance);
        /// <summary>
        /// Split by planar cutter faces: each planar face is cut along its plane's lines with the cutter faces (kept
        /// within them), and the pieces are grouped across the edges that are not new cuts. No pieces when nothing cuts.
        /// </summary>
        public Brep[] Split(IEnumerable<Brep> cutters, double intersectionTolerance)
        {
            double tol = Math.Max(intersectionTolerance, 1e-6);
            var cf = (cutters ?? Enumerable.Empty<Brep>()).Where(c => c != null).SelectMany(c => c.F).ToList();
            if (cf.Count == 0 || F.Count == 0) return new Brep[0];
            var all = new Brep { Tol = Math.Max(Tol, tol) };
            foreach (var f in F)
            {
                var lines = new List<Curve>();
                if (f.TryGetPlane(out Plane fp, 1e-6))
                    foreach (var g in cf)
                    {
                        if (!g.TryGetPlane(out Plane gp, 1e-6)) continue;
                        var line = Intersect.Intersection.PlanesLine(fp, gp, f.GetBoundingBox(true), g.GetBoundingBox(true));
                        if (line != null) lines.AddRange(Intersect.Intersection.PiecesOnFace(line, g, gp, tol));
                    }
                var parts = lines.Count == 0 ? f.DuplicateFace(false) : f.Split(lines, tol);
                foreach (var p in parts.F) all.AddFace(p.Srf, p.Lp, p.Rev);
            }
            if (all.F.Count == F.Count) return new Brep[0];
            var old = Topo.Edges;
            bool IsCut(BrepEdge e)
            {
                var m = e.PointAt(e.Domain.Mid);
                if (old.Any(o => { o.ClosestPoint(m, out double t); return o.PointAt(t).DistanceTo(m) <= tol; })) return false;
                return cf.Any(g => g.ClosestPointOnFace(m, out _, out _).DistanceTo(m) <= tol * 10);
            }
            var comp = Enumerable.Range(0, all.F.Count).ToArray();
            Func<int, int> root = null; root = i => comp[i] == i ? i : (comp[i] = root(comp[i]));
            foreach (var e in all.Topo.Edges)
            {
                var fs = e.AdjacentFaces(); if (fs.Length < 2 || IsCut(e)) continue;
                for (int k = 1; k < fs.Length; k++) comp[root(fs[k])] = root(fs[0]);
            }
            var groups = all.F.GroupBy(f => root(f.Idx)).ToList();
            if (groups.Count < 2) return new Brep[0];
            return groups.Select(g =>
            {
                var b = new Brep { Tol = all.Tol };
                foreach (var f in g) b.AddFace((Surface)f.Srf.Duplicate(), f.Lp.Select(l => l.Select(c => c.DuplicateCurve()).ToList()).ToList(), f.Rev);
                return b;
            }).ToArray();
        }
        /// <summary>Keeps what lies behind the plane (against its normal): a split by a plane face wider than the Brep, pieces kept by their box centre.</summary>
        public Brep[] Trim(Plane cutter, double intersectionTolerance)
        {
            double r = GetBoundingBox(true).Diagonal.Length + 1;
            var rect = new PolylineCurve(new[] { cutter.PointAt(-r, -r), cutter.PointAt(r, -r), cutter.PointAt(r, r), cutter.PointAt(-r, r), cutter.PointAt(-r, -r) });
            var faces = CreatePlanarBreps(rect, intersectionTolerance);
            var pieces = faces == null || faces.Length == 0 ? new Brep[0] : Split(faces[0], intersectionTolerance);
            if (pieces.Length == 0) pieces = new[] { DuplicateBrep() };
            return pieces.Where(b => cutter.DistanceTo(b.GetBoundingBox(true).Center) < 0).ToArray();
        }
        /// <summary>
        /// Through-cuts only: every cutter must be a prism (a closed planar profile extruded, as Extrusion.ToBrep gives)
        /// passing right through each solid of planar faces (curved faces running along the cut, the walls of earlier holes,
        /// are passed by). The faces it crosses get its profile as a hole, its side walls between entry and exit are added,
        /// and each result is one closed solid. Any other case: no result.
        /// </summary>
        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance)
        {
            var cutters = (secondSet ?? Enumerable.Empty<Brep>()).Where(c => c != null).ToList(); var res = new List<Brep>();
            foreach (var t in (firstSet ?? Enumerable.Empty<Brep>()).Where(t => t != null))
            {
                var r = t.DuplicateBrep();
                if (cutters.Count == 0 || !r.IsSolid || cutters.Any(c => !r.CutThrough(c, Math.Max(tolerance, 1e-6)))) return new Brep[0];
                res.Add(r);
            }
            return res.ToArray();
        }
        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance) => CreateBooleanDifference(new[] { firstBrep }, new[] { secondBrep }, tolerance);
        bool CutThrough(Brep cutter, double tol)
        {
            var sides = cutter.F.Select(f => f.Srf as Extrusion).ToList();
            if (sides.Count(x => x != null) + 2 != cutter.F.Count || sides.All(x => x == null)) return false;
            var path = sides.First(x => x != null).Path; var dir = path; dir.Unitize();
            if (sides.Any(x => x != null && !(x.Path - path).IsTiny(1e-9 * path.Length))) return false;
            var prof = Curve.JoinCurves(sides.Where(x => x != null).Select(x => x.Profile), tol);
            if (prof.Length != 1 || !prof[0].IsClosed) return false;
            if (prof[0].ClosedCurveOrientation(dir) == CurveOrientation.Clockwise) prof[0].Reverse();
            var segs = Segments(prof[0]); var p0 = prof[0].PointAtStart;
            var hits = new List<Tuple<BrepFace, Plane, List<Curve>, double>>();
            foreach (var f in F.ToList())
            {
                if (!f.TryGetPlane(out Plane pl, tol)) // a curved face running along the cut (an earlier hole's wall) is not crossed; the faces it joins show any overlap
                {
                    Interval du = f.Domain(0), dv = f.Domain(1);
                    if (Enumerable.Range(0, 25).Any(i => Math.Abs(f.NormalAt(du.ParameterAt(i % 5 / 4.0), dv.ParameterAt(i / 5 / 4.0)) * dir) > 1e-6)) return false;
                    continue;
                }
                double dn = dir * pl.ZAxis; if (Math.Abs(dn) < 1e-9) continue;
                var x = Geometry.Transform.Identity; double[] d = { dir.X, dir.Y, dir.Z }, nn = { pl.ZAxis.X, pl.ZAxis.Y, pl.ZAxis.Z };
                for (int i = 0; i < 3; i++) { for (int j = 0; j < 3; j++) x[i, j] -= d[i] * nn[j] / dn; x[i, 3] = d[i] * ((Vector3d)pl.Origin * pl.ZAxis) / dn; }
                var on = segs.Select(c => { var q = c.DuplicateCurve(); q.Transform(x); return q; }).ToList();
                int inside = on.SelectMany(c => c.Sample()).Count(q => f.Relation(q, pl) == PointFaceRelation.Interior), all = on.Sum(c => c.Sample().Count);
                if (inside == 0 && on.All(c => c.Sample().All(q => f.Relation(q, pl) == PointFaceRelation.Exterior))) continue;
                if (inside < all) return false; // the profile runs over the face's edge: not a clean through-cut
                hits.Add(Tuple.Create(f, pl, on, (on[0].PointAtStart - p0) * dir));
            }
            hits = hits.OrderBy(h => h.Item4).ToList();
            if (hits.Count == 0 || hits.Count % 2 != 0 || hits[0].Item4 <= tol || hits[hits.Count - 1].Item4 >= path.Length - tol) return false;
            foreach (var h in hits) { h.Item1.Lp.Add(Orient(h.Item3, h.Item2.ZAxis, CurveOrientation.Clockwise)); h.Item1.Reset(); }
            for (int i = 0; i < hits.Count; i += 2)
                for (int k = 0; k < segs.Count; k++)
                {
                    Curve a = hits[i].Item3[k], b = hits[i + 1].Item3[k]; var v = b.PointAtStart - a.PointAtStart;
                    bool shift = (b.PointAtEnd - a.PointAtEnd - v).IsTiny(tol) && (b.PointAt(b.Domain.Mid) - a.PointAt(a.Domain.Mid) - v).IsTiny(tol);
                    var back = b.DuplicateCurve(); back.Reverse();
                    var f = AddFace(shift ? new Extrusion(a.DuplicateCurve(), v, false) : (Surface)new NurbsSurface(a.DuplicateCurve(), b.DuplicateCurve()),
                        new List<List<Curve>> { new List<Curve> { a.DuplicateCurve(), new LineCurve(a.PointAtEnd, b.PointAtEnd), back, new LineCurve(b.PointAtStart, a.PointAtStart) } }, false);
                    double um = f.Domain(0).Mid, vm = f.Domain(1).Mid;
                    f.Rev = f.NormalAt(um, vm) * Vector3d.CrossProduct(dir, segs[k].TangentAt(segs[k].Domain.Mid)) < 0; // facing into the hole
                }
            Changed(); return IsSolid;
        }
        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance) => new Brep[0];
        public static Brep[] CreateBooleanIntersection(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance) => new Brep[0];

        public static Brep TryConvertBrep(GeometryBase geometry)
        {
            switch (geometry)
            {
                case Brep b: return b.DuplicateBrep();
                case Extrusion e: return e.ToBrep();
                case BrepFace f: return f.DuplicateFace(false);
                case Surface s: return CreateFromSurface(s);
                case SubD d: return d.ToBrep();
                default: return null;
            }
        }

        /// <summary>Straight (ruled) loft between consecutive curves; other loft types are taken as straight too.</summary>
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            var cs = curves?.Where(c => c != null).Select(c => c.DuplicateCurve()).ToList();
            if (cs == null || cs.Count < 2) return null;
            if (closed) cs.Add(cs[0].DuplicateCurve());
            var b = new Brep();
            for (int i = 0; i + 1 < cs.Count; i++)
            {
                Curve a = cs[i], c = cs[i + 1];
                var quad = new List<Point3d> { a.PointAtStart, a.PointAtEnd, c.PointAtEnd, c.PointAtStart };
                if (a.IsLinear(1e-9) && c.IsLinear(1e-9) && Plane.FitPlaneToPoints(quad, out _, out double dev) == PlaneFitResult.Success && dev <= 1e-6
                    && b.AddPolygon(quad) != null) continue;
                var srf = new NurbsSurface(a.DuplicateCurve(), c.DuplicateCurve());
                var back = c.DuplicateCurve(); back.Reverse();
                var loop = new List<Curve> { a.DuplicateCurve(), new LineCurve(a.PointAtEnd, c.PointAtEnd), back, new LineCurve(c.PointAtStart, a.PointAtStart) };
                b.AddFace(srf, new List<List<Curve>> { loop.Where(x => x.GetLength() > 1e-12).ToList() }, false);
            }
            return b.F.Count == 0 ? null : new[] { b };
        }

        /// <summary>
        /// One faceted pipe (16 sides) along the whole rail: the rail's sampled polyline, less vertices where it turns by
        /// only a few degrees, with mitred sections at the vertices; flat-capped (a closed solid) when asked.
        /// </summary>
        public static Brep[] CreatePipe(Curve rail, double radius, bool localBlending, PipeCapMode cap, bool fitRail, double absoluteTolerance, double angleToleranceRadians)
        {
            if (rail == null || radius <= 0) return null;
            var all = new List<Point3d>(); var pts = new List<Point3d>();
            foreach (var p in rail.Sample()) if (all.Count == 0 || p.DistanceTo(all[all.Count - 1]) > 1e-9) all.Add(p);
            for (int i = 0; i < all.Count; i++) // a vertex is kept where the rail has turned by over 7.5 degrees since the last one kept
                if (i == 0 || i == all.Count - 1 || Vector3d.VectorAngle(all[i] - pts[pts.Count - 1], all[i + 1] - all[i]) > RhinoMath.ToRadians(7.5)) pts.Add(all[i]);
            int n = pts.Count, sides = 16; if (n < 2) return null;
            Func<int, Vector3d> dir = i => { var d = pts[i + 1] - pts[i]; d.Unitize(); return d; };
            var pl = new Plane(pts[0], dir(0));
            var sec = new List<Point3d[]> { Enumerable.Range(0, sides).Select(k => pl.PointAt(radius * Math.Cos(2 * Math.PI * k / sides), radius * Math.Sin(2 * Math.PI * k / sides))).ToArray() };
            for (int i = 1; i < n; i++)
            {
                var d = dir(i - 1); var m = i < n - 1 ? d + dir(i) : d; // the mitre plane's normal
                sec.Add(sec[i - 1].Select(p => p + d * (((pts[i] - p) * m) / (d * m))).ToArray());
            }
            var b = new Brep { Tol = Math.Max(absoluteTolerance, 1e-6) };
            for (int i = 0; i + 1 < n; i++)
                for (int k = 0; k < sides; k++)
                    b.AddPolygon(new List<Point3d> { sec[i][k], sec[i][(k + 1) % sides], sec[i + 1][(k + 1) % sides], sec[i + 1][k] });
            if (cap != PipeCapMode.None) { b.AddPolygon(sec[0].Reverse().ToList()); b.AddPolygon(sec[n - 1].ToList()); }
            return new[] { b };
        }
    }

    /// <summary>Unrolls planar faces into world XY: the first face by its plane, the others hinged about shared edges.</summary>
    public class Unroller
    {
        readonly Brep _b; readonly List<GeometryBase> _follow = new List<GeometryBase>();
        public Unroller(Brep brep) { _b = brep?.DuplicateBrep(); }
        public Unroller(Surface surface) { _b = surface == null ? null : Brep.TryConvertBrep(surface); }
        public double AbsoluteTolerance { get; set; } = 0.001;
        public double RelativeTolerance { get; set; } = 0.01;
        public bool ExplodeOutput { get; set; }
        public double ExplodeSpacing { get; set; } = 2;
        public void AddFollowingGeometry(Point3d point) => _follow.Add(new Point(point));
        public void AddFollowingGeometry(IEnumerable<Point3d> points) { foreach (var p in points) AddFollowingGeometry(p); }
        public void AddFollowingGeometry(Curve curve) { if (curve != null) _follow.Add(curve.DuplicateCurve()); }
        public void AddFollowingGeometry(IEnumerable<Curve> curves) { foreach (var c in curves) AddFollowingGeometry(c); }
        public void AddFollowingGeometry(TextDot dot) { if (dot != null) _follow.Add(dot.Duplicate()); }
        public void AddFollowingGeometry(IEnumerable<TextDot> dots) { foreach (var d in dots) AddFollowingGeometry(d); }

        public Brep[] PerformUnroll(out Curve[] unrolledCurves, out Point3d[] unrolledPoints, out TextDot[] unrolledDots)
        {
            unrolledCurves = new Curve[0]; unrolledPoints = new Point3d[0]; unrolledDots = new TextDot[0];
            if (_b == null || _b.F.Count == 0) return new Brep[0];
            int n = _b.F.Count; var x = new Transform?[n]; var planes = new Plane[n];
            for (int i = 0; i < n; i++)
            {
                var f = _b.F[i];
                if (!f.TryGetPlane(out planes[i], Math.Max(AbsoluteTolerance, 1e-6)) && !f.TryGetPlane(out planes[i], 1e300)) planes[i] = Plane.WorldXY;
                if (f.Rev) planes[i].Flip();
            }
            double shift = 0;
            for (int s = 0; s < n; s++)
            {
                if (x[s] != null) continue;
                // Each connected set starts from its first face, laid by its own plane, then set beside the last.
                var start = Transform.PlaneToPlane(planes[s], Plane.WorldXY);
                x[s] = start; var queue = new Queue<int>(); queue.Enqueue(s); var group = new List<int>();
                while (queue.Count > 0)
                {
                    int i = queue.Dequeue(); group.Add(i);
                    foreach (var e in _b.Topo.Edges.Where(e => e.Trims.Count == 2 && e.AdjacentFaces().Contains(i)))
                    {
                        int j = e.AdjacentFaces().FirstOrDefault(k => k != i);
                        if (x[j] != null || j == i) continue;
                        Point3d a = e.PointAtStart, b = e.PointAtEnd; var axis = b - a; axis.Unitize();
                        Vector3d ni = planes[i].ZAxis, nj = planes[j].ZAxis;
                        double ang = Math.Atan2(Vector3d.CrossProduct(nj, ni) * axis, nj * ni);
                        x[j] = x[i].Value * Transform.Rotation(ang, axis, a);
                        queue.Enqueue(j);
                    }
                }
                if (s > 0 || ExplodeOutput)
                {
                    var bb = BoundingBox.Empty;
                    foreach (int i in group) bb.Union(_b.F[i].DuplicateFace(false).GetBoundingBox(x[i].Value));
                    var t = Transform.Translation(shift - bb.Min.X, 0, 0);
                    foreach (int i in group) x[i] = t * x[i].Value;
                    shift += bb.Max.X - bb.Min.X + ExplodeSpacing;
                }
                else { var bb = BoundingBox.Empty; foreach (int i in group) bb.Union(_b.F[i].DuplicateFace(false).GetBoundingBox(x[i].Value)); shift = bb.Max.X + ExplodeSpacing; }
            }
            var flats = new List<Brep>();
            for (int i = 0; i < n; i++) { var f = _b.F[i].DuplicateFace(false); f.Transform(x[i].Value); flats.Add(f); }
            Brep[] result = ExplodeOutput ? flats.ToArray() : Brep.JoinBreps(flats, Math.Max(AbsoluteTolerance, 1e-6));
            // Following geometry moves with the face it lies nearest to.
            var curves = new List<Curve>(); var pts = new List<Point3d>(); var dots = new List<TextDot>();
            foreach (var g in _follow)
            {
                var at = g is Point p ? p.Location : g is TextDot d ? d.Point : g is Curve c ? c.PointAt(c.Domain.Mid) : Point3d.Origin;
                int best = 0; double bd = double.MaxValue;
                for (int i = 0; i < n; i++) { double dd = _b.F[i].ClosestPointOnFace(at, out _, out _).DistanceTo(at); if (dd < bd) { bd = dd; best = i; } }
                var m = g.Duplicate(); m.Transform(x[best].Value);
                if (m is Point mp) pts.Add(mp.Location); else if (m is TextDot md) dots.Add(md); else if (m is Curve mc) curves.Add(mc);
            }
            unrolledCurves = curves.ToArray(); unrolledPoints = pts.ToArray(); unrolledDots = dots.ToArray();
            return result;
        }
    }
}

namespace Rhino.Geometry
{
    public partial class AreaMassProperties
    {
        public static AreaMassProperties Compute(Brep brep) { if (brep == null) return null; double a = brep.AreaCentroid(out Point3d c); return a > 0 ? new AreaMassProperties { Area = a, Centroid = c } : null; }
        public static AreaMassProperties Compute(Surface surface) { if (surface == null) return null; double a = surface.AreaCentroid(out Point3d c); return a > 0 ? new AreaMassProperties { Area = a, Centroid = c } : null; }
    }
}

namespace Rhino.Geometry
{
    /// <summary>Volume of a closed Brep of planar faces and whole extruded walls: a third of the sum over faces of area times centroid·outward normal.</summary>
    public class VolumeMassProperties
    {
        public double Volume { get; private set; }
        public static VolumeMassProperties Compute(Brep brep)
        {
            if (brep == null || !brep.IsSolid) return null;
            double v = 0;
            foreach (var f in brep.Faces)
            {
                if (f.Srf is Extrusion e && !f.TryGetPlane(out _, 1e-6)) // a whole curved side wall: its profile's polyline swept along the path
                {
                    var q = e.Profile.Sample(); double s = 0;
                    for (int i = 0; i + 1 < q.Count; i++) s += (Vector3d)(q[i] + (q[i + 1] - q[i]) * 0.5) * Vector3d.CrossProduct(q[i + 1] - q[i], e.Path);
                    v += (f.Rev ? -s : s) / 3; continue;
                }
                double a = f.AreaCentroid(out Point3d c);
                if (a <= 0 || !f.ClosestPoint(c, out double u, out double w)) continue;
                var n = f.NormalAt(u, w); if (f.OrientationIsReversed) n = -n; n.Unitize();
                v += a * (c.X * n.X + c.Y * n.Y + c.Z * n.Z) / 3;
            }
            return new VolumeMassProperties { Volume = Math.Abs(v) };
        }
    }
}
