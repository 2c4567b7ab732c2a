/*
 * Stand-in for the host API's surfaces (Rhino.Geometry.Surface, PlaneSurface, NurbsSurface,
 * Extrusion), meshes, SubD and point clouds. Real math: a plane surface, a curve extruded along a
 * vector, a ruled surface between two curves (what NurbsSurface.CreateRuledSurface and the straight
 * loft give). Closest points, frames, planarity and areas of curved surfaces come from sampling and
 * a few Newton steps. A SubD keeps its cage as a planar-faced Brep (ToBrep hands that back); a mesh
 * keeps vertices and faces, its topology edges come from the face sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Every Surface subclass supplies Domain and PointAt, and the base class derives normals,
    /// frames, closest points, planarity, iso-curves, boxes and areas from those two alone, so
    /// PlaneSurface and Extrusion override a method only where they have an exact answer. Mesh
    /// keeps its vertex and face lists itself, and its Vertices, Faces and TopologyEdges views are
    /// built fresh on each access over those same lists.
    /// </summary>
    public enum IsoStatus { None = 0, X = 1, Y = 2, West = 3, South = 4, East = 5, North = 6 }
    public enum PointFaceRelation { Exterior = 0, Interior = 1, Boundary = 2 }
    public enum EdgeAdjacency { None = 0, Naked = 1, Interior = 2, NonManifold = 3 }
    public enum LoftType { Normal = 0, Loose = 1, Tight = 2, Straight = 3, Developable = 4, Uniform = 5 }
    public enum PipeCapMode { None = 0, Flat = 1, Round = 2 }

    public abstract class Surface : GeometryBase
    {
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Surface;
        public abstract Interval Domain(int direction);
        public abstract Point3d PointAt(double u, double v);
        public virtual Vector3d NormalAt(double u, double v)
        {
            Derivs(u, v, out Vector3d su, out Vector3d sv);
            var n = Vector3d.CrossProduct(su, sv); n.Unitize(); return n;
        }
        public virtual bool FrameAt(double u, double v, out Plane frame)
        {
            Derivs(u, v, out Vector3d su, out Vector3d sv);
            var n = Vector3d.CrossProduct(su, sv);
            if (n.IsTiny(1e-14)) { frame = Plane.Unset; return false; }
            frame = new Plane(PointAt(u, v), su, Vector3d.CrossProduct(n, su)); return true;
        }
        /// <summary>First derivatives by central differences inside the domain.</summary>
        internal void Derivs(double u, double v, out Vector3d su, out Vector3d sv)
        {
            Interval du = Domain(0), dv = Domain(1);
            double hu = Math.Max(Math.Abs(du.Length) * 1e-5, 1e-9), hv = Math.Max(Math.Abs(dv.Length) * 1e-5, 1e-9);
            double u0 = Math.Max(du.Min, u - hu), u1 = Math.Min(du.Max, u + hu), v0 = Math.Max(dv.Min, v - hv), v1 = Math.Min(dv.Max, v + hv);
            su = (PointAt(u1, v) - PointAt(u0, v)) / Math.Max(u1 - u0, 1e-300);
            sv = (PointAt(u, v1) - PointAt(u, v0)) / Math.Max(v1 - v0, 1e-300);
        }
        /// <summary>Closest point on the untrimmed surface: grid search, then Newton steps clamped to the domain.</summary>
        public virtual bool ClosestPoint(Point3d p, out double u, out double v)
        {
            Interval du = Domain(0), dv = Domain(1); const int n = 24;
            double best = double.MaxValue; u = du.Mid; v = dv.Mid;
            for (int i = 0; i <= n; i++) for (int j = 0; j <= n; j++)
                {
                    double a = du.ParameterAt(i / (double)n), b = dv.ParameterAt(j / (double)n), d = PointAt(a, b).DistanceTo(p);
                    if (d < best) { best = d; u = a; v = b; }
                }
            for (int k = 0; k < 40; k++)
            {
                Derivs(u, v, out Vector3d su, out Vector3d sv);
                var r = p - PointAt(u, v);
                double a11 = su * su, a12 = su * sv, a22 = sv * sv, b1 = r * su, b2 = r * sv, det = a11 * a22 - a12 * a12;
                if (Math.Abs(det) < 1e-300) break;
                double dU = (b1 * a22 - b2 * a12) / det, dV = (a11 * b2 - a12 * b1) / det;
                double nu = RhinoMath.Clamp(u + dU, du.Min, du.Max), nv = RhinoMath.Clamp(v + dV, dv.Min, dv.Max);
                bool done = Math.Abs(nu - u) + Math.Abs(nv - v) < 1e-12 * (1 + Math.Abs(du.Length) + Math.Abs(dv.Length));
                u = nu; v = nv; if (done) break;
            }
            return true;
        }
        public bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance);
        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);
        public virtual bool TryGetPlane(out Plane plane, double tolerance)
        {
            var pts = Grid(12).ToList();
            plane = Plane.Unset;
            if (Plane.FitPlaneToPoints(pts, out Plane fit, out double dev) != PlaneFitResult.Success || dev > Math.Max(tolerance, 1e-9)) return false;
            if (fit.ZAxis * NormalAt(Domain(0).Mid, Domain(1).Mid) < 0) fit.Flip();
            plane = fit; return true;
        }
        internal IEnumerable<Point3d> Grid(int n)
        {
            Interval du = Domain(0), dv = Domain(1);
            for (int i = 0; i <= n; i++) for (int j = 0; j <= n; j++) yield return PointAt(du.ParameterAt(i / (double)n), dv.ParameterAt(j / (double)n));
        }
        /// <summary>Iso-curve: direction 0 runs along u at v = c, direction 1 along v at u = c.</summary>
        public virtual Curve IsoCurve(int direction, double constantParameter)
        {
            // Returns a 49-point polyline through samples of the surface, where Rhino gives an
            // exact iso-curve.
            var d = Domain(direction); const int n = 48;
            var pts = Enumerable.Range(0, n + 1).Select(i => direction == 0 ? PointAt(d.ParameterAt(i / (double)n), constantParameter) : PointAt(constantParameter, d.ParameterAt(i / (double)n)));
            return new PolylineCurve(pts);
        }
        public virtual bool IsClosed(int direction)
        {
            Interval du = Domain(0), dv = Domain(1);
            for (int i = 0; i <= 8; i++)
            {
                double s = i / 8.0;
                var d = direction == 0 ? PointAt(du.T0, dv.ParameterAt(s)).DistanceTo(PointAt(du.T1, dv.ParameterAt(s))) : PointAt(du.ParameterAt(s), dv.T0).DistanceTo(PointAt(du.ParameterAt(s), dv.T1));
                if (d > 1e-8) return false;
            }
            return true;
        }
        /// <summary>
        /// The base always gives null, unlike Rhino, which extends any surface it can; here only
        /// PlaneSurface and Extrusion override it.
        /// </summary>
        public virtual Surface Extend(IsoStatus edge, double extensionLength, bool smooth) => null;
        public virtual Brep ToBrep() => Brep.CreateFromSurface(this);
        /// <summary>
        /// The accurate flag is ignored: the box holds a 17 by 17 grid of surface points, so for a
        /// curved surface it can be smaller than the box Rhino gives with accurate set.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Grid(16));
        /// <summary>Area of the untrimmed surface from a fine grid of quads.</summary>
        internal virtual double AreaCore()
        {
            Interval du = Domain(0), dv = Domain(1); const int n = 48; double a = 0;
            for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
                {
                    double u0 = du.ParameterAt(i / (double)n), u1 = du.ParameterAt((i + 1.0) / n), v0 = dv.ParameterAt(j / (double)n), v1 = dv.ParameterAt((j + 1.0) / n);
                    a += 0.5 * Vector3d.CrossProduct(PointAt(u1, v1) - PointAt(u0, v0), PointAt(u0, v1) - PointAt(u1, v0)).Length;
                }
            return a;
        }
        /// <summary>Area and area centroid (for AreaMassProperties).</summary>
        internal virtual double AreaCentroid(out Point3d centroid)
        {
            Interval du = Domain(0), dv = Domain(1); const int n = 32; double a = 0; var c = Vector3d.Zero;
            for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
                {
                    double u0 = du.ParameterAt(i / (double)n), u1 = du.ParameterAt((i + 1.0) / n), v0 = dv.ParameterAt(j / (double)n), v1 = dv.ParameterAt((j + 1.0) / n);
                    double q = 0.5 * Vector3d.CrossProduct(PointAt(u1, v1) - PointAt(u0, v0), PointAt(u0, v1) - PointAt(u1, v0)).Length;
                    a += q; c += (Vector3d)PointAt((u0 + u1) / 2, (v0 + v1) / 2) * q;
                }
            centroid = a > 0 ? (Point3d)(c / a) : Point3d.Unset; return a;
        }
        public static Surface CreateExtrusion(Curve profile, Vector3d direction) =>
            profile == null || direction.IsTiny(1e-12) ? null : new Extrusion(profile.DuplicateCurve(), direction, false);
    }

    /// <summary>A rectangle of a plane: (u, v) are plane coordinates.</summary>
    public class PlaneSurface : Surface
    {
        internal Plane Pl; internal Interval U, V;
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) { Pl = plane; U = xExtents; V = yExtents; }
        public override Interval Domain(int direction) => direction == 0 ? U : V;
        public override Point3d PointAt(double u, double v) => Pl.PointAt(u, v);
        public override Vector3d NormalAt(double u, double v) => Pl.ZAxis;
        public override bool FrameAt(double u, double v, out Plane frame) { frame = new Plane(Pl.PointAt(u, v), Pl.XAxis, Pl.YAxis); return true; }
        public override bool ClosestPoint(Point3d p, out double u, out double v) => Pl.ClosestParameter(p, out u, out v);
        public override bool TryGetPlane(out Plane plane, double tolerance) { plane = Pl; return true; }
        public override Curve IsoCurve(int direction, double c) =>
            direction == 0 ? new LineCurve(Pl.PointAt(U.T0, c), Pl.PointAt(U.T1, c)) : (Curve)new LineCurve(Pl.PointAt(c, V.T0), Pl.PointAt(c, V.T1));
        public override bool IsClosed(int direction) => false;
        public override Surface Extend(IsoStatus edge, double len, bool smooth)
        {
            var s = new PlaneSurface(Pl, U, V);
            switch (edge)
            {
                case IsoStatus.West: s.U = new Interval(U.T0 - len, U.T1); break;
                case IsoStatus.East: s.U = new Interval(U.T0, U.T1 + len); break;
                case IsoStatus.South: s.V = new Interval(V.T0 - len, V.T1); break;
                case IsoStatus.North: s.V = new Interval(V.T0, V.T1 + len); break;
                default: return null;
            }
            return s;
        }
        internal override double AreaCore() => Math.Abs(U.Length * V.Length);
        internal override double AreaCentroid(out Point3d centroid) { centroid = Pl.PointAt(U.Mid, V.Mid); return AreaCore(); }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(new[] { Pl.PointAt(U.T0, V.T0), Pl.PointAt(U.T1, V.T0), Pl.PointAt(U.T1, V.T1), Pl.PointAt(U.T0, V.T1) });
        public override bool Transform(Transform x)
        {
            // Keeps (u, v) meaning under rigid motions; a scale is carried into the domains.
            Point3d o = x * Pl.Origin, px = x * (Pl.Origin + Pl.XAxis), py = x * (Pl.Origin + Pl.YAxis);
            double sx = o.DistanceTo(px), sy = o.DistanceTo(py);
            Pl = new Plane(o, px - o, py - o); U = new Interval(U.T0 * sx, U.T1 * sx); V = new Interval(V.T0 * sy, V.T1 * sy);
            return true;
        }
        protected override GeometryBase DuplicateCore() => new PlaneSurface(Pl, U, V);
    }

    /// <summary>The ruled surface between two curves: u runs along both (normalized), v from the first (0) to the second (1).</summary>
    public class NurbsSurface : Surface
    {
        internal Curve A, B;
        internal NurbsSurface(Curve a, Curve b) { A = a; B = b; }
        public static NurbsSurface CreateRuledSurface(Curve curveA, Curve curveB) =>
            curveA == null || curveB == null ? null : new NurbsSurface(curveA.DuplicateCurve(), curveB.DuplicateCurve());
        public override Interval Domain(int direction) => new Interval(0, 1);
        public override Point3d PointAt(double u, double v)
        {
            var a = A.PointAt(A.Domain.ParameterAt(u)); var b = B.PointAt(B.Domain.ParameterAt(u));
            return a + (b - a) * v;
        }
        public override bool Transform(Transform x) { A.Transform(x); B.Transform(x); return true; }
        protected override GeometryBase DuplicateCore() => new NurbsSurface(A.DuplicateCurve(), B.DuplicateCurve());
    }

    /// <summary>A profile curve swept along a straight path: u is the profile's parameter, v the distance along the path.</summary>
    public class Extrusion : Surface
    {
        internal Curve Profile; internal Vector3d Path; internal bool Capped;
        internal Extrusion(Curve profile, Vector3d path, bool cap) { Profile = profile; Path = path; Capped = cap; }
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Extrusion;
        /// <summary>The planar profile extruded along the normal of the plane its TryGetPlane gives; a negative height goes the other way.</summary>
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || !planarCurve.TryGetPlane(out Plane pl, 1e-6) || Math.Abs(height) < 1e-12) return null;
            return new Extrusion(planarCurve.DuplicateCurve(), pl.ZAxis * height, cap && planarCurve.IsClosed);
        }
        public Point3d PathStart => Profile.PointAtStart;
        public Point3d PathEnd => Profile.PointAtStart + Path;
        Vector3d Dir { get { var t = Path; t.Unitize(); return t; } }
        public override Interval Domain(int direction) => direction == 0 ? Profile.Domain : new Interval(0, Path.Length);
        public override Point3d PointAt(double u, double v) => Profile.PointAt(u) + Dir * v;
        public override Vector3d NormalAt(double u, double v) { var n = Vector3d.CrossProduct(Profile.TangentAt(u), Dir); n.Unitize(); return n; }
        public override bool FrameAt(double u, double v, out Plane frame)
        {
            var t = Profile.TangentAt(u);
            if (Vector3d.CrossProduct(t, Dir).IsTiny(1e-12)) { frame = Plane.Unset; return false; }
            frame = new Plane(PointAt(u, v), t, Vector3d.CrossProduct(Vector3d.CrossProduct(t, Dir), t)); return true;
        }
        public override bool ClosestPoint(Point3d p, out double u, out double v)
        {
            if (!Profile.IsLinear(1e-9)) return base.ClosestPoint(p, out u, out v);
            // A parallelogram: least squares in its two directions, each clamped to the domain.
            Point3d a = Profile.PointAtStart; Vector3d x = Profile.PointAtEnd - a, d = Dir, r = p - a;
            double xx = x * x, xd = x * d, det = xx - xd * xd, s = 0, w = 0;
            if (Math.Abs(det) > 1e-300) { s = ((r * x) - xd * (r * d)) / det; w = (xx * (r * d) - xd * (r * x)) / det; }
            s = RhinoMath.Clamp(s, 0.0, 1.0); w = RhinoMath.Clamp(w, 0.0, Path.Length);
            u = Profile.Domain.ParameterAt(s); v = w; return true;
        }
        public override Curve IsoCurve(int direction, double c)
        {
            if (direction == 1) return new LineCurve(Profile.PointAt(c), Profile.PointAt(c) + Path);
            var p = Profile.DuplicateCurve(); p.Translate(Dir * c); return p;
        }
        public override bool IsClosed(int direction) => direction == 0 && Profile.IsClosed;
        public override Surface Extend(IsoStatus edge, double len, bool smooth)
        {
            switch (edge)
            {
                case IsoStatus.South: { var p = Profile.DuplicateCurve(); p.Translate(-Dir * len); return new Extrusion(p, Path + Dir * len, false); }
                case IsoStatus.North: return new Extrusion(Profile.DuplicateCurve(), Path + Dir * len, false);
                case IsoStatus.West: case IsoStatus.East:
                    {
                        if (Profile.IsClosed) return null;
                        var p = Profile.Extend(edge == IsoStatus.West ? CurveEnd.Start : CurveEnd.End, len, CurveExtensionStyle.Line);
                        return p == null ? null : new Extrusion(p, Path, false);
                    }
            }
            return null;
        }
        internal override double AreaCore()
        {
            var pl = Profile.Sample(); double a = 0;
            for (int i = 0; i + 1 < pl.Count; i++) a += Vector3d.CrossProduct(pl[i + 1] - pl[i], Path).Length;
            return a;
        }
        internal override double AreaCentroid(out Point3d centroid)
        {
            var pl = Profile.Sample(); double a = 0; var c = Vector3d.Zero;
            for (int i = 0; i + 1 < pl.Count; i++)
            {
                double q = Vector3d.CrossProduct(pl[i + 1] - pl[i], Path).Length;
                a += q; c += ((Vector3d)pl[i] + (Vector3d)pl[i + 1] + Path) / 2 * q;
            }
            centroid = a > 0 ? (Point3d)(c / a) : Profile.PointAtStart + Path / 2; return a;
        }
        public override bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            if (!Profile.IsLinear(Math.Max(tolerance, 1e-9))) return false;
            var x = Profile.PointAtEnd - Profile.PointAtStart;
            if (Vector3d.CrossProduct(x, Path).IsTiny(1e-12)) return false;
            plane = new Plane(Profile.PointAtStart, x, Vector3d.CrossProduct(Vector3d.CrossProduct(x, Path), x)); return true;
        }
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var pl = Profile.Sample(); return new BoundingBox(pl.Concat(pl.Select(p => p + Path)));
        }
        public override bool Transform(Transform x)
        {
            var o = Profile.PointAtStart; Profile.Transform(x); Path = (x * (o + Path)) - (x * o); return true;
        }
        protected override GeometryBase DuplicateCore() => new Extrusion(Profile.DuplicateCurve(), Path, Capped);
        /// <summary>One side face per profile segment, plus the two planar caps of a capped closed profile.</summary>
        public override Brep ToBrep() => Brep.FromExtrusion(Profile, Path, Capped);
        /// <summary>
        /// The flag is ignored here, while Rhino splits the side faces at profile kinks only when
        /// it is true.
        /// </summary>
        public Brep ToBrep(bool splitKinkyFaces) => ToBrep();
    }

    public class Mesh : GeometryBase
    {
        internal readonly List<Point3f> V = new List<Point3f>();
        internal readonly List<int[]> F = new List<int[]>();
        public Mesh() { }
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Mesh;
        public Collections.MeshVertexList Vertices => new Collections.MeshVertexList(this);
        public Collections.MeshFaceList Faces => new Collections.MeshFaceList(this);
        public Collections.MeshTopologyEdgeList TopologyEdges => new Collections.MeshTopologyEdgeList(this);
        public override BoundingBox GetBoundingBox(bool accurate) => V.Count == 0 ? BoundingBox.Empty : new BoundingBox(V.Select(p => new Point3d(p)));
        public override bool Transform(Transform x)
        {
            for (int i = 0; i < V.Count; i++) { var p = x * new Point3d(V[i]); V[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z); }
            return true;
        }
        protected override GeometryBase DuplicateCore() { var m = new Mesh(); m.V.AddRange(V); m.F.AddRange(F.Select(f => (int[])f.Clone())); return m; }
    }

    /// <summary>A subdivision object: its control cage, kept as a planar-faced Brep.</summary>
    public class SubD : GeometryBase
    {
        internal Brep Cage;
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.SubD;
        /// <summary>
        /// Gives a copy of the cage, where Rhino's SubD.ToBrep gives the smooth subdivided surface.
        /// </summary>
        public Brep ToBrep() => Cage?.DuplicateBrep();
        public override BoundingBox GetBoundingBox(bool accurate) => Cage?.GetBoundingBox(accurate) ?? BoundingBox.Empty;
        public override bool Transform(Transform x) => Cage == null || Cage.Transform(x);
        protected override GeometryBase DuplicateCore() => new SubD { Cage = Cage?.DuplicateBrep() };
    }

    public class PointCloud : GeometryBase
    {
        readonly List<Point3d> _p = new List<Point3d>();
        public PointCloud() { }
        public PointCloud(IEnumerable<Point3d> points) { _p.AddRange(points); }
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.PointSet;
        public int Count => _p.Count;
        public void Add(Point3d p) => _p.Add(p);
        public Point3d[] GetPoints() => _p.ToArray();
        public override BoundingBox GetBoundingBox(bool accurate) => _p.Count == 0 ? BoundingBox.Empty : new BoundingBox(_p);
        public override bool Transform(Transform x) { for (int i = 0; i < _p.Count; i++) _p[i] = x * _p[i]; return true; }
        protected override GeometryBase DuplicateCore() => new PointCloud(_p);
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList
    {
        readonly Mesh _m;
        internal MeshVertexList(Mesh m) { _m = m; }
        public int Count => _m.V.Count;
        public Point3f this[int i] { get => _m.V[i]; set => _m.V[i] = value; }
        public int Add(double x, double y, double z) { _m.V.Add(new Point3f((float)x, (float)y, (float)z)); return _m.V.Count - 1; }
        public int Add(Point3d p) => Add(p.X, p.Y, p.Z);
    }

    public class MeshFaceList
    {
        readonly Mesh _m;
        internal MeshFaceList(Mesh m) { _m = m; }
        public int Count => _m.F.Count;
        public int AddFace(int a, int b, int c) { _m.F.Add(new[] { a, b, c }); return _m.F.Count - 1; }
        public int AddFace(int a, int b, int c, int d) { _m.F.Add(new[] { a, b, c, d }); return _m.F.Count - 1; }
    }

    /// <summary>The distinct sides of the mesh faces.</summary>
    public class MeshTopologyEdgeList
    {
        readonly Mesh _m; readonly List<Tuple<int, int>> _e = new List<Tuple<int, int>>();
        internal MeshTopologyEdgeList(Mesh m)
        {
            // Edges join raw vertex indices, so two vertices at the same spot give separate edges;
            // Rhino's topology edges run between topology vertices, which merge coincident mesh
            // vertices.
            _m = m; var seen = new HashSet<Tuple<int, int>>();
            foreach (var f in m.F)
                for (int i = 0; i < f.Length; i++)
                {
                    int a = f[i], b = f[(i + 1) % f.Length]; if (a == b) continue;
                    var k = Tuple.Create(Math.Min(a, b), Math.Max(a, b));
                    if (seen.Add(k)) _e.Add(k);
                }
        }
        public int Count => _e.Count;
        public Line EdgeLine(int i) => new Line(new Point3d(_m.V[_e[i].Item1]), new Point3d(_m.V[_e[i].Item2]));
    }
}
