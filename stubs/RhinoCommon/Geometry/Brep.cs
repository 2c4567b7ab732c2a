/*
 * Stand-in for the host API's boundary representations (Rhino.Geometry.Brep and its faces, loops,
 * trims, edges and vertices). A face is a surface (mostly a plane; extrusion sides and straight
 * lofts carry their own surface) bounded by loops of 3D edge curves, the first loop the outer one.
 * The topology is rebuilt from the loops: loop segments that coincide (ends and middle, within the
 * Brep's tolerance) are one edge; an edge used by one face is naked, by two interior. Area, boxes,
 * closest points, point-on-face tests and transforms are real for such shapes. A planar face splits
 * by curves on it (holes and plugs, or the regions of the arrangement, their edges split where a
 * neighbour's edge ends so they meet edge to edge); a curved face comes back whole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;
using Rhino.Input.Custom;

namespace Rhino.Geometry
{
    public partial class Brep : GeometryBase
    {
        internal readonly List<BrepFace> F = new List<BrepFace>();
        internal double Tol = 1e-6;
        Topology _topo;
        public Brep() { }
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Brep;

        internal BrepFace AddFace(Surface srf, List<List<Curve>> loops, bool reversed)
        {
            var f = new BrepFace { Owner = this, Idx = F.Count, Srf = srf, Lp = loops, Rev = reversed };
            F.Add(f); Changed(); return f;
        }
        internal void Changed() { _topo = null; for (int i = 0; i < F.Count; i++) { F[i].Owner = this; F[i].Idx = i; F[i].Reset(); } }
        internal Topology Topo => _topo ?? (_topo = new Topology(this));

        /// <summary>A closed box from its eight corners (as BoundingBox.GetCorners orders them), faces outward.</summary>
        public static Brep CreateFromBox(IEnumerable<Point3d> corners)
        {
            var c = corners.ToArray(); if (c.Length != 8) return null;
            var b = new Brep();
            int[][] f = { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
            foreach (var q in f) b.AddPolygon(q.Select(i => c[i]).ToList());
            return b;
        }
        public static Brep CreateFromBox(BoundingBox box) => CreateFromBox(box.GetCorners());
        /// <summary>
        /// Four corners always give a single planar face here, built in the plane of the first
        /// corners, even when the points are not coplanar, and the tolerance is ignored;
        /// RhinoCommon makes a bilinear surface through the four corners.
        /// </summary>
        public static Brep CreateFromCornerPoints(Point3d a, Point3d b, Point3d c, Point3d d, double tolerance)
        {
            var r = new Brep(); return r.AddPolygon(new List<Point3d> { a, b, c, d }) == null ? null : r;
        }
        public static Brep CreateFromCornerPoints(Point3d a, Point3d b, Point3d c, double tolerance)
        {
            var r = new Brep(); return r.AddPolygon(new List<Point3d> { a, b, c }) == null ? null : r;
        }
        /// <summary>A planar face from a polygon (open list of corners); its normal follows the winding.</summary>
        internal BrepFace AddPolygon(List<Point3d> pts)
        {
            pts = pts.Where((p, i) => i == 0 || p.DistanceTo(pts[i - 1]) > 1e-12).ToList();
            if (pts.Count > 2 && pts[0].DistanceTo(pts[pts.Count - 1]) <= 1e-12) pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 3) return null;
            var n = Vector3d.Zero;
            for (int i = 1; i + 1 < pts.Count; i++) n += Vector3d.CrossProduct(pts[i] - pts[0], pts[i + 1] - pts[0]);
            if (n.IsTiny(1e-14)) return null;
            var pl = new Plane(pts[0], pts[1] - pts[0], Vector3d.CrossProduct(n, pts[1] - pts[0]));
            var segs = pts.Select((p, i) => (Curve)new LineCurve(p, pts[(i + 1) % pts.Count])).ToList();
            return AddPlanar(pl, segs, new List<List<Curve>>());
        }
        /// <summary>A planar face: the outer loop turned counter-clockwise about the plane's normal, holes clockwise.</summary>
        internal BrepFace AddPlanar(Plane pl, List<Curve> outer, List<List<Curve>> holes)
        {
            var loops = new List<List<Curve>> { Orient(outer, pl.ZAxis, CurveOrientation.CounterClockwise) };
            foreach (var h in holes) loops.Add(Orient(h, pl.ZAxis, CurveOrientation.Clockwise));
            var uv = loops[0].SelectMany(s => s.SampleIn(pl)).ToList();
            var srf = new PlaneSurface(pl, new Interval(uv.Min(p => p.X), uv.Max(p => p.X)), new Interval(uv.Min(p => p.Y), uv.Max(p => p.Y)));
            return AddFace(srf, loops, false);
        }
        static List<Curve> Orient(List<Curve> segs, Vector3d up, CurveOrientation want)
        {
            var j = JoinLoop(segs);
            if (j == null || j.ClosedCurveOrientation(up) == want || j.ClosedCurveOrientation(up) == CurveOrientation.Undefined) return segs;
            var r = segs.Select(s => { var d = s.DuplicateCurve(); d.Reverse(); return d; }).ToList(); r.Reverse(); return r;
        }
        internal static Curve JoinLoop(List<Curve> segs)
        {
            if (segs.Count == 0) return null;
            if (segs.Count == 1) return segs[0].DuplicateCurve();
            var pc = new PolyCurve(); foreach (var s in segs) pc.Append(s.DuplicateCurve()); return pc;
        }
        /// <summary>Exploded segments of a curve (a polyline gives its lines, a polycurve its pieces).</summary>
        internal static List<Curve> Segments(Curve c)
        {
            var r = new List<Curve>();
            foreach (var s in c.DuplicateSegments())
                if (s is PolyCurve pc) r.AddRange(Segments(pc)); else if (s.GetLength() > 1e-12) r.Add(s);
            return r;
        }
        /// <summary>Loop segments split where another segment ends on them within tol (a T), so faces that touch there meet edge to edge.</summary>
        internal void SplitAtEnds(double tol)
        {
            var ends = F.SelectMany(f => f.Lp).SelectMany(l => l).SelectMany(c => new[] { c.PointAtStart, c.PointAtEnd }).ToList();
            foreach (var l in F.SelectMany(f => f.Lp))
                for (int i = 0; i < l.Count; i++)
                {
                    var c = l[i]; var bb = c.GetBoundingBox(true); bb.Inflate(tol); var ts = new List<double>();
                    foreach (var p in ends)
                        if (bb.Contains(p) && p.DistanceTo(c.PointAtStart) > tol && p.DistanceTo(c.PointAtEnd) > tol && c.ClosestPoint(p, out double t) && c.PointAt(t).DistanceTo(p) <= tol) ts.Add(t);
                    var parts = ts.Count == 0 ? null : c.Split(ts);
                    if (parts == null || parts.Length < 2) continue;
                    l.RemoveAt(i); l.InsertRange(i, parts); i += parts.Length - 1;
                }
            Changed();
        }

        public static Brep CreateFromSurface(Surface surface)
        {
            if (surface == null) return null;
            if (surface is BrepFace bf) return bf.DuplicateFace(false);
            if (surface is Extrusion ex) return ex.ToBrep(); // one face per profile segment
            var s = (Surface)surface.Duplicate();
            Interval u = s.Domain(0), v = s.Domain(1);
            var loop = new List<Curve> { s.IsoCurve(0, v.T0), s.IsoCurve(1, u.T1), s.IsoCurve(0, v.T1), s.IsoCurve(1, u.T0) };
            loop[2].Reverse(); loop[3].Reverse();
            var b = new Brep();
            if (s is PlaneSurface ps) b.AddPlanar(ps.Pl, loop, new List<List<Curve>>());
            else b.AddFace(s, new List<List<Curve>> { loop.Where(c => c.GetLength() > 1e-12).ToList() }, false);
            return b;
        }
        internal static Brep FromExtrusion(Curve profile, Vector3d path, bool cap)
        {
            var b = new Brep(); var dir = path; dir.Unitize();
            bool closed = profile.IsClosed, cw = closed && profile.ClosedCurveOrientation(dir) == CurveOrientation.Clockwise;
            var segs = Segments(profile);
            foreach (var s in segs)
            {
                var top = s.DuplicateCurve(); top.Translate(path); top.Reverse();
                var loop = new List<Curve> { s.DuplicateCurve(), new LineCurve(s.PointAtEnd, s.PointAtEnd + path), top, new LineCurve(s.PointAtStart + path, s.PointAtStart) };
                b.AddFace(new Extrusion(s.DuplicateCurve(), path, false), new List<List<Curve>> { loop }, cw);
            }
            if (cap && closed && profile.TryGetPlane(out Plane pl, 1e-6))
            {
                var bottom = new Plane(pl.Origin, pl.ZAxis * dir > 0 ? -pl.ZAxis : pl.ZAxis);
                b.AddPlanar(bottom, segs.Select(s => s.DuplicateCurve()).ToList(), new List<List<Curve>>());
                var topPl = new Plane(pl.Origin + path, -bottom.ZAxis);
                b.AddPlanar(topPl, segs.Select(s => { var d = s.DuplicateCurve(); d.Translate(path); return d; }).ToList(), new List<List<Curve>>());
            }
            return b;
        }

        public BrepFaceList Faces => new BrepFaceList(F);
        public BrepEdgeList Edges => new BrepEdgeList(Topo.Edges);
        public BrepLoopList Loops => new BrepLoopList(Topo.Loops);
        public BrepTrimList Trims => new BrepTrimList(Topo.Trims);
        public BrepVertexList Vertices => new BrepVertexList(Topo.Vertices);
        /// <summary>
        /// Only checks that every edge has exactly two trims; face orientation is not checked,
        /// whereas RhinoCommon also requires the Brep to be consistently oriented.
        /// </summary>
        public bool IsSolid => F.Count > 0 && Topo.Edges.All(e => e.Valence == EdgeAdjacency.Interior);
        /// <summary>
        /// Only checks that there is at least one face; RhinoCommon's IsValid checks the full
        /// structure of faces, loops, trims, edges and vertices.
        /// </summary>
        public override bool IsValid => F.Count > 0;

        public Curve[] DuplicateNakedEdgeCurves(bool nakedOuter, bool nakedInner) =>
            Topo.Edges.Where(e => e.Valence == EdgeAdjacency.Naked && (e.Trims.Any(t => t.Loop.LoopType == BrepLoopType.Outer) ? nakedOuter : nakedInner))
                .Select(e => e.DuplicateCurve()).ToArray();
        public Curve[] DuplicateEdgeCurves() => DuplicateEdgeCurves(false);
        public Curve[] DuplicateEdgeCurves(bool nakedOnly) =>
            Topo.Edges.Where(e => !nakedOnly || e.Valence == EdgeAdjacency.Naked).Select(e => e.DuplicateCurve()).ToArray();
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var bb = BoundingBox.Empty; foreach (var f in F) bb.Union(f.GetBoundingBox(accurate)); return bb;
        }
        public override bool Transform(Transform x)
        {
            foreach (var f in F) f.TransformCore(x);
            if (x.M00 * (x.M11 * x.M22 - x.M12 * x.M21) - x.M01 * (x.M10 * x.M22 - x.M12 * x.M20) + x.M02 * (x.M10 * x.M21 - x.M11 * x.M20) < 0)
                foreach (var f in F) f.Rev = !f.Rev; // a mirror turns the faces inside out
            Changed(); return true;
        }
        protected override GeometryBase DuplicateCore()
        {
            var b = new Brep { Tol = Tol };
            foreach (var f in F) b.AddFace((Surface)f.Srf.Duplicate(), f.Lp.Select(l => l.Select(c => c.DuplicateCurve()).ToList()).ToList(), f.Rev);
            return b;
        }
        public Brep DuplicateBrep() => (Brep)Duplicate();
        public void Flip() { foreach (var f in F) f.Rev = !f.Rev; Changed(); }
        /// <summary>
        /// Does nothing here and always reports success; in RhinoCommon, Compact removes unused
        /// parts from the Brep's component arrays.
        /// </summary>
        public bool Compact() => true;
        public void Append(Brep other)
        {
            if (other == null) return;
            foreach (var f in ((Brep)other.Duplicate()).F) { f.Owner = this; F.Add(f); }
            Tol = Math.Max(Tol, other.Tol); Changed();
        }
        /// <summary>Area and area centroid of all faces (for AreaMassProperties).</summary>
        internal double AreaCentroid(out Point3d centroid)
        {
            double a = 0; var c = Vector3d.Zero;
            foreach (var f in F) { double q = f.AreaCentroid(out Point3d fc); if (q > 0) { a += q; c += (Vector3d)fc * q; } }
            centroid = a > 0 ? (Point3d)(c / a) : Point3d.Unset; return a;
        }

        public Point3d ClosestPoint(Point3d testPoint)
        {
            return ClosestPoint(testPoint, out Point3d p, out _, out _, out _, 0, out _) ? p : Point3d.Unset;
        }
        public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
        {
            closestPoint = Point3d.Unset; ci = default(ComponentIndex); s = t = 0; normal = Vector3d.Unset;
            double best = double.MaxValue;
            foreach (var f in F)
            {
                var p = f.ClosestPointOnFace(testPoint, out double u, out double v);
                double d = p.DistanceTo(testPoint);
                if (d < best) { best = d; closestPoint = p; s = u; t = v; normal = f.NormalAt(u, v); if (f.Rev) normal = -normal; ci = CI(ComponentKind.BrepFace, f.Idx); }
            }
            return best < double.MaxValue && (maximumDistance <= 0 || best <= maximumDistance);
        }
        internal enum ComponentKind { BrepVertex = 1, BrepEdge = 2, BrepFace = 3, BrepTrim = 4, BrepLoop = 5 }
        /// <summary>A component index of the given kind (the index struct is filled through its fields, whatever their access).</summary>
        internal static ComponentIndex CI(ComponentKind kind, int index)
        {
            object o = default(ComponentIndex);
            foreach (var fi in CIFields())
            {
                if (fi.FieldType.IsEnum) { if (Enum.IsDefined(fi.FieldType, kind.ToString())) fi.SetValue(o, Enum.Parse(fi.FieldType, kind.ToString())); }
                else if (fi.FieldType == typeof(int) && fi.Name.Contains("Index")) fi.SetValue(o, index);
            }
            return (ComponentIndex)o;
        }
        internal static int CIIndex(ComponentIndex ci) =>
            (int)(CIFields().FirstOrDefault(f => f.FieldType == typeof(int) && f.Name.Contains("Index"))?.GetValue(ci) ?? -1);
        static System.Reflection.FieldInfo[] CIFields() =>
            typeof(ComponentIndex).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

        /// <summary>Faces, loops, trims, edges and vertices derived from the faces' loops.</summary>
        internal class Topology
        {
            public readonly List<BrepEdge> Edges = new List<BrepEdge>();
            public readonly List<BrepLoop> Loops = new List<BrepLoop>();
            public readonly List<BrepTrim> Trims = new List<BrepTrim>();
            public readonly List<BrepVertex> Vertices = new List<BrepVertex>();
            public Topology(Brep b)
            {
                double tol = Math.Max(b.Tol, 1e-9);
                foreach (var f in b.F)
                    for (int li = 0; li < f.Lp.Count; li++)
                    {
                        var lp = new BrepLoop { Face = f, LoopIndex = Loops.Count, LoopType = li == 0 ? BrepLoopType.Outer : BrepLoopType.Inner, Segs = f.Lp[li] };
                        Loops.Add(lp);
                        foreach (var c in f.Lp[li])
                        {
                            var e = Edges.FirstOrDefault(x => Same(x.C, c, tol));
                            if (e == null) { e = new BrepEdge(c) { Brep = b, EdgeIndex = Edges.Count }; Edges.Add(e); }
                            var tr = new BrepTrim { Edge = e, Loop = lp, Face = f, TrimIndex = Trims.Count, Reversed = e.C.PointAtStart.DistanceTo(c.PointAtStart) > tol };
                            Trims.Add(tr); lp.TrimList.Add(tr); e.Trims.Add(tr);
                        }
                    }
                foreach (var e in Edges)
                    foreach (var p in new[] { e.C.PointAtStart, e.C.PointAtEnd })
                    {
                        var v = Vertices.FirstOrDefault(x => x.Location.DistanceTo(p) <= tol);
                        if (v == null) { v = new BrepVertex { Location = p, VertexIndex = Vertices.Count }; Vertices.Add(v); }
                        if (!v.Edges.Contains(e.EdgeIndex)) v.Edges.Add(e.EdgeIndex);
                        if (e.StartVertex == null) e.StartVertex = v; else e.EndVertex = v;
                    }
            }
            internal static bool Same(Curve a, Curve b, double tol)
            {
                Point3d a0 = a.PointAtStart, a1 = a.PointAtEnd, b0 = b.PointAtStart, b1 = b.PointAtEnd;
                bool ends = (a0.DistanceTo(b0) <= tol && a1.DistanceTo(b1) <= tol) || (a0.DistanceTo(b1) <= tol && a1.DistanceTo(b0) <= tol);
                if (!ends || Math.Abs(a.GetLength() - b.GetLength()) > Math.Max(tol * 4, 1e-9 * a.GetLength())) return false;
                var m = b.PointAt(b.Domain.Mid); a.ClosestPoint(m, out double t);
                if (a.PointAt(t).DistanceTo(m) > tol) return false;
                var q = b.PointAtNormalizedLength(0.25); a.ClosestPoint(q, out t);
                return a.PointAt(t).DistanceTo(q) <= tol;
            }
        }
    }

    public enum BrepLoopType { Unknown = 0, Outer = 1, Inner = 2, Slit = 3, CurveOnSurface = 4, PointOnSurface = 5 }

    public class BrepLoop
    {
        internal List<Curve> Segs; internal readonly List<BrepTrim> TrimList = new List<BrepTrim>();
        internal BrepLoop() { }
        public BrepFace Face { get; internal set; }
        public Brep Brep => Face?.Owner;
        public int LoopIndex { get; internal set; }
        public BrepLoopType LoopType { get; internal set; }
        public BrepTrimList Trims => new BrepTrimList(TrimList);
        public Curve To3dCurve() => Brep.JoinLoop(Segs);
        public ComponentIndex ComponentIndex() => Brep.CI(Brep.ComponentKind.BrepLoop, LoopIndex);
        public BoundingBox GetBoundingBox(bool accurate) { var bb = BoundingBox.Empty; foreach (var s in Segs) bb.Union(s.GetBoundingBox(accurate)); return bb; }
    }

    public class BrepTrim
    {
        internal BrepTrim() { }
        internal bool Reversed;
        public BrepEdge Edge { get; internal set; }
        public BrepLoop Loop { get; internal set; }
        public BrepFace Face { get; internal set; }
        public int TrimIndex { get; internal set; }
        public Brep Brep => Face?.Owner;
        public int EdgeIndex => Edge?.EdgeIndex ?? -1;
        public int FaceIndex => Face?.Idx ?? -1;
    }

    /// <summary>An edge: a curve shared by the trims of one face (naked) or more (interior).</summary>
    public class BrepEdge : Curve
    {
        internal readonly Curve C; internal readonly List<BrepTrim> Trims = new List<BrepTrim>();
        internal BrepEdge(Curve c) { C = c; }
        public Brep Brep { get; internal set; }
        public int EdgeIndex { get; internal set; }
        public BrepVertex StartVertex { get; internal set; }
        public BrepVertex EndVertex { get; internal set; }
        public EdgeAdjacency Valence => Trims.Count == 0 ? EdgeAdjacency.None : Trims.Count == 1 ? EdgeAdjacency.Naked : Trims.Count == 2 ? EdgeAdjacency.Interior : EdgeAdjacency.NonManifold;
        public int[] AdjacentFaces() => Trims.Select(t => t.Face.Idx).Distinct().ToArray();
        internal override Polyline Sample() => C.Sample();
        internal override List<double> Breaks() => C.Breaks();
        public override Interval Domain { get => C.Domain; set { } }
        public override Point3d PointAt(double t) => C.PointAt(t);
        public override Vector3d TangentAt(double t) => C.TangentAt(t);
        public override double GetLength() => C.GetLength();
        public override bool LengthParameter(double length, out double t) => C.LengthParameter(length, out t);
        public override bool ClosestPoint(Point3d p, out double t) => C.ClosestPoint(p, out t);
        public override bool IsClosed => C.IsClosed;
        public override bool IsLinear(double tol) => C.IsLinear(tol);
        public override bool IsPolyline() => C.IsPolyline();
        public override bool IsArc() => C.IsArc();
        public override bool IsCircle() => C.IsCircle();
        public override bool TryGetPolyline(out Polyline polyline) => C.TryGetPolyline(out polyline);
        public override bool TryGetArc(out Arc arc, double tol) => C.TryGetArc(out arc, tol);
        public override bool TryGetCircle(out Circle c, double tol) => C.TryGetCircle(out c, tol);
        public override bool TryGetPlane(out Plane plane, double tol) => C.TryGetPlane(out plane, tol);
        public override Curve DuplicateCurve() => C.DuplicateCurve();
        public override NurbsCurve ToNurbsCurve() => C.ToNurbsCurve();
        public override Curve[] DuplicateSegments() => C.DuplicateSegments();
        public override BoundingBox GetBoundingBox(bool accurate) => C.GetBoundingBox(accurate);
        public override bool Transform(Transform xform) => false;
        protected override GeometryBase DuplicateCore() => C.DuplicateCurve();
    }

    public class BrepVertex
    {
        internal readonly List<int> Edges = new List<int>();
        internal BrepVertex() { }
        public Point3d Location { get; internal set; }
        public int VertexIndex { get; internal set; }
        public int[] EdgeIndices() => Edges.ToArray();
    }

    /// <summary>A face: its surface trimmed by its loops. Normals and frames are the surface's (see OrientationIsReversed).</summary>
    public class BrepFace : Surface
    {
        internal Brep Owner; internal int Idx; internal Surface Srf; internal List<List<Curve>> Lp; internal bool Rev;
        internal BrepFace() { }
        public Brep Brep => Owner;
        public int FaceIndex => Idx;
        public bool OrientationIsReversed { get => Rev; set { Rev = value; } }
        public Surface UnderlyingSurface() => (Surface)Srf.Duplicate();
        public override Interval Domain(int direction) => Srf.Domain(direction);
        public override Point3d PointAt(double u, double v) => Srf.PointAt(u, v);
        public override Vector3d NormalAt(double u, double v) => Srf.NormalAt(u, v);
        public override bool FrameAt(double u, double v, out Plane frame) => Srf.FrameAt(u, v, out frame);
        public override bool ClosestPoint(Point3d p, out double u, out double v) => Srf.ClosestPoint(p, out u, out v);
        public override bool TryGetPlane(out Plane plane, double tolerance) => Srf.TryGetPlane(out plane, tolerance);
        public override Curve IsoCurve(int direction, double c) => Srf.IsoCurve(direction, c);
        public override bool IsClosed(int direction) => Srf.IsClosed(direction);
        public override Brep ToBrep() => DuplicateFace(false);
        public BrepLoopList Loops => new BrepLoopList(Owner.Topo.Loops.Where(l => l.Face == this).ToList());
        public BrepLoop OuterLoop => Owner.Topo.Loops.FirstOrDefault(l => l.Face == this && l.LoopType == BrepLoopType.Outer);
        public int[] AdjacentEdges() => Owner.Topo.Trims.Where(t => t.Face == this).Select(t => t.Edge.EdgeIndex).Distinct().ToArray();
        public int[] AdjacentFaces() => Owner.Topo.Trims.Where(t => t.Face == this).SelectMany(t => t.Edge.Trims).Select(t => t.Face.Idx).Where(i => i != Idx).Distinct().ToArray();
        public Brep DuplicateFace(bool duplicateMeshes)
        {
            var b = new Brep { Tol = Owner?.Tol ?? 1e-6 };
            b.AddFace((Surface)Srf.Duplicate(), Lp.Select(l => l.Select(c => c.DuplicateCurve()).ToList()).ToList(), Rev);
            return b;
        }
        bool Planar(out Plane pl) => Srf.TryGetPlane(out pl, 1e-6) && Lp.Count > 0;

        /// <summary>Inside the loops for a planar face; inside the surface's domain for a curved one.</summary>
        public PointFaceRelation IsPointOnFace(double u, double v)
        {
            // A curved face is tested only against its surface's domain, so its trimming loops are
            // ignored; RhinoCommon tests the point against the face's trims.
            if (!Planar(out Plane pl))
            {
                Interval du = Domain(0), dv = Domain(1);
                if (!du.IncludesParameter(u) || !dv.IncludesParameter(v)) return PointFaceRelation.Exterior;
                return u == du.Min || u == du.Max || v == dv.Min || v == dv.Max ? PointFaceRelation.Boundary : PointFaceRelation.Interior;
            }
            return Relation(PointAt(u, v), pl);
        }
        internal PointFaceRelation Relation(Point3d p, Plane pl)
        {
            double tol = Math.Max(Owner?.Tol ?? 1e-6, 1e-6);
            var polys = LoopPolygons(pl);
            pl.ClosestParameter(p, out double x, out double y);
            for (int i = 0; i < polys.Count; i++)
            {
                var q = polys[i]; if (q == null) continue;
                bool inside = false;
                for (int a = 0, b = q.Length - 1; a < q.Length; b = a++)
                {
                    if (new Line(q[a], q[b]).DistanceTo(new Point3d(x, y, 0), true) <= tol) return PointFaceRelation.Boundary;
                    if ((q[a].Y > y) != (q[b].Y > y) && x < (q[b].X - q[a].X) * (y - q[a].Y) / (q[b].Y - q[a].Y) + q[a].X) inside = !inside;
                }
                if (i == 0 && !inside) return PointFaceRelation.Exterior;
                if (i > 0 && inside) return PointFaceRelation.Exterior;
            }
            return PointFaceRelation.Interior;
        }
        Plane _polyPlane; List<Point3d[]> _polys;
        /// <summary>The loops sampled into the plane's coordinates (kept until the face changes).</summary>
        List<Point3d[]> LoopPolygons(Plane pl)
        {
            if (_polys != null && _polyPlane.Origin == pl.Origin && _polyPlane.XAxis == pl.XAxis && _polyPlane.YAxis == pl.YAxis) return _polys;
            _polyPlane = pl;
            return _polys = Lp.Select(l => { var c = Brep.JoinLoop(l); return c == null || !c.IsClosed ? null : c.SampleIn(pl).ToArray(); }).ToList();
        }
        internal void Reset() => _polys = null;
        /// <summary>Closest point of the trimmed face.</summary>
        internal Point3d ClosestPointOnFace(Point3d p, out double u, out double v)
        {
            if (!Planar(out Plane pl)) { Srf.ClosestPoint(p, out u, out v); return Srf.PointAt(u, v); }
            var q = pl.ClosestPoint(p);
            if (Relation(q, pl) == PointFaceRelation.Exterior)
            {
                double best = double.MaxValue;
                foreach (var c in Lp.SelectMany(l => l)) { c.ClosestPoint(p, out double t); var x = c.PointAt(t); if (x.DistanceTo(p) < best) { best = x.DistanceTo(p); q = x; } }
            }
            Srf.ClosestPoint(q, out u, out v); return q;
        }
        internal override double AreaCentroid(out Point3d centroid)
        {
            if (!Planar(out Plane pl)) return Srf.AreaCentroid(out centroid);
            double a = 0; var c = Vector3d.Zero;
            for (int i = 0; i < Lp.Count; i++)
            {
                var m = AreaMassProperties.Compute(Brep.JoinLoop(Lp[i]));
                if (m == null) continue;
                double s = i == 0 ? 1 : -1; a += s * m.Area; c += (Vector3d)m.Centroid * (s * m.Area);
            }
            centroid = Math.Abs(a) > 0 ? (Point3d)(c / a) : Point3d.Unset; return a;
        }
        internal override double AreaCore() => AreaCentroid(out _);
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            if (Lp.Count == 0 || !Planar(out _)) return Srf.GetBoundingBox(accurate);
            var bb = BoundingBox.Empty; foreach (var c in Lp[0]) bb.Union(c.GetBoundingBox(accurate)); return bb;
        }
        internal void TransformCore(Transform x) { Srf.Transform(x); foreach (var c in Lp.SelectMany(l => l)) c.Transform(x); Reset(); }
        public override bool Transform(Transform x) { TransformCore(x); Owner?.Changed(); return true; }
        protected override GeometryBase DuplicateCore() => DuplicateFace(false).F[0];

        /// <summary>A 3D curve on the face taken to its (u, v) space (z = 0).</summary>
        public Curve Pullback(Curve curve3d, double tolerance)
        {
            if (curve3d == null) return null;
            if (Srf is PlaneSurface ps) { var d = curve3d.DuplicateCurve(); d.Transform(Geometry.Transform.PlaneToPlane(ps.Pl, Plane.WorldXY)); return d; }
            // A non-planar surface gives a 65-point polyline here and the tolerance is ignored;
            // RhinoCommon fits the result to the given tolerance.
            var pts = Dense(curve3d).Select(p => { Srf.ClosestPoint(p, out double u, out double v); return new Point3d(u, v, 0); });
            return new PolylineCurve(pts);
        }
        /// <summary>A (u, v) curve taken onto the face.</summary>
        public Curve Pushup(Curve curve2d, double tolerance)
        {
            if (curve2d == null) return null;
            if (Srf is PlaneSurface ps) { var d = curve2d.DuplicateCurve(); d.Transform(Geometry.Transform.PlaneToPlane(Plane.WorldXY, ps.Pl)); return d; }
            // Same sampling as Pullback: 65 points and no tolerance, unlike RhinoCommon's fitted
            // result.
            return new PolylineCurve(Dense(curve2d).Select(p => Srf.PointAt(p.X, p.Y)));
        }
        static IEnumerable<Point3d> Dense(Curve c) { var d = c.Domain; return Enumerable.Range(0, 65).Select(i => c.PointAt(d.ParameterAt(i / 64.0))); }
        /// <summary>
        /// A planar face split by curves on it: closed curves inside the face cut a hole and give the plug as a face;
        /// curves crossing the loops cut the face into the regions of their arrangement (sampled boundaries, meeting edge to edge).
        /// Curved faces come back whole.
        /// </summary>
        public Brep Split(IEnumerable<Curve> curves, double tolerance)
        {
            double tol = Math.Max(tolerance, 1e-6);
            // A curved face is never split here and comes back as a copy; RhinoCommon splits
            // curved faces too.
            if (curves == null || !Planar(out Plane pl)) return DuplicateFace(false);
            var cut = curves.Where(c => c != null && c.Sample().All(p => Math.Abs(pl.DistanceTo(p)) <= Math.Max(tol * 10, 1e-3))).Select(c => Curve.OntoPlane(c, pl)).Where(c => c != null && c.GetLength() > tol).ToList();
            var closedIn = cut.Where(c => c.IsClosed && c.Sample().All(p => Relation(p, pl) == PointFaceRelation.Interior)
                && !cut.Any(o => o != c && Intersect.Intersection.CurveCurve(c, o, tol, tol)?.Count > 0)).ToList();
            var crossing = cut.Except(closedIn).ToList();
            var pieces = new List<List<Curve>>(); // each: outer closed curve, then holes
            if (crossing.Count > 0)
            {
                var all = Lp.Select(l => Brep.JoinLoop(l)).Concat(crossing).ToList();
                var reg = Curve.CreateBooleanRegions(all, pl, false, tol);
                for (int i = 0; reg != null && i < reg.RegionCount; i++)
                {
                    var rc = reg.RegionCurves(i).ToList(); if (rc.Count == 0) continue;
                    var probe = Inside(rc[0], pl, tol);
                    if (probe.IsValid && Relation(probe, pl) == PointFaceRelation.Interior) pieces.Add(rc);
                }
            }
            if (pieces.Count == 0) pieces.Add(Lp.Select(l => Brep.JoinLoop(l)).ToList());
            foreach (var c in closedIn.OrderByDescending(c => AreaMassProperties.Compute(c)?.Area ?? 0))
            {
                var host = pieces.LastOrDefault(pc => pc[0].Contains(c.PointAtStart, pl, tol) == PointContainment.Inside
                    && pc.Skip(1).All(h => h.Contains(c.PointAtStart, pl, tol) == PointContainment.Outside));
                if (host == null) continue;
                host.Add(c.DuplicateCurve()); pieces.Add(new List<Curve> { c.DuplicateCurve() });
            }
            if (pieces.Count < 2) return DuplicateFace(false);
            var b = new Brep { Tol = Math.Max(Owner?.Tol ?? 1e-6, tol) };
            var srfPl = Srf is PlaneSurface ps ? ps.Pl : pl;
            foreach (var pc in pieces)
            {
                var f = b.AddPlanar(srfPl, Brep.Segments(pc[0]), pc.Skip(1).Select(Brep.Segments).ToList());
                f.Rev = Rev;
            }
            b.SplitAtEnds(b.Tol); return b;
        }
        /// <summary>A point just inside a closed planar curve, beside the middle of its longest span.</summary>
        static Point3d Inside(Curve c, Plane pl, double tol)
        {
            var s = c.Sample(); if (s.Count < 3) return Point3d.Unset;
            int k = 0; for (int i = 1; i + 1 < s.Count; i++) if (s[i].DistanceTo(s[i + 1]) > s[k].DistanceTo(s[k + 1])) k = i;
            var m = (s[k] + s[k + 1]) / 2; var t = s[k + 1] - s[k]; t.Unitize();
            var side = Vector3d.CrossProduct(pl.ZAxis, t);
            double h = Math.Max(tol * 5, s[k].DistanceTo(s[k + 1]) * 1e-3);
            foreach (var p in new[] { m + side * h, m - side * h }) if (c.Contains(p, pl, tol * 0.1) == PointContainment.Inside) return p;
            return Point3d.Unset;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList : System.Collections.ObjectModel.ReadOnlyCollection<BrepFace>
    {
        internal BrepFaceList(IList<BrepFace> l) : base(l) { }
        /// <summary>
        /// Does nothing here and always reports success; RhinoCommon shrinks each face's underlying
        /// surface to fit its trims.
        /// </summary>
        public bool ShrinkFaces() => true;
        public void RemoveAt(int index) { var o = this[index].Owner; o.F.RemoveAt(index); o.Changed(); }
        public void Flip(bool onlyReversedFaces) { foreach (var f in this) if (!onlyReversedFaces || f.Rev) f.Rev = !f.Rev; if (Count > 0) this[0].Owner.Changed(); }
    }
    public class BrepEdgeList : System.Collections.ObjectModel.ReadOnlyCollection<BrepEdge> { internal BrepEdgeList(IList<BrepEdge> l) : base(l) { } }
    public class BrepLoopList : System.Collections.ObjectModel.ReadOnlyCollection<BrepLoop> { internal BrepLoopList(IList<BrepLoop> l) : base(l) { } }
    public class BrepTrimList : System.Collections.ObjectModel.ReadOnlyCollection<BrepTrim> { internal BrepTrimList(IList<BrepTrim> l) : base(l) { } }
    public class BrepVertexList : System.Collections.ObjectModel.ReadOnlyCollection<BrepVertex> { internal BrepVertexList(IList<BrepVertex> l) : base(l) { } }
}
