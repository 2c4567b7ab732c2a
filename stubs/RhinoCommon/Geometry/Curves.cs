/*
 * Stand-in for the host API's geometry objects (Rhino.Geometry): the GeometryBase root and the
 * curve family. Every curve is evaluated through its own exact form (line, arc, NURBS in
 * NurbsCurve.cs) or through a polyline of its points (polyline, polycurve segments), so length,
 * evaluation, closest point and boxes are real for what the plug-in draws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum CurveOffsetCornerStyle { None = 0, Sharp = 1, Round = 2, Smooth = 3, Chamfer = 4 }
    public enum CurveOrientation { Undefined = 0, Clockwise = -1, CounterClockwise = 1 }
    public enum PointContainment { Unset, Inside, Outside, Coincident }
    public enum RegionContainment { Disjoint = 0, MutualIntersection = 1, AInsideB = 2, BInsideA = 3 }
    public enum CurveEnd { None = 0, Start = 1, End = 2, Both = 3 }
    public enum CurveExtensionStyle { Line = 0, Arc = 1, Smooth = 2 }

    public abstract class CommonObject : IDisposable
    {
        readonly Dictionary<string, string> _user = new Dictionary<string, string>();
        /// <summary>
        /// Every object reports itself valid in this stub, whereas RhinoCommon checks the object's
        /// data and can return false.
        /// </summary>
        public virtual bool IsValid => true;
        /// <summary>
        /// Dispose does nothing here, whereas RhinoCommon releases the object's unmanaged memory.
        /// </summary>
        public void Dispose() { }
        public bool SetUserString(string key, string value) { if (value == null) _user.Remove(key); else _user[key] = value; return true; }
        public string GetUserString(string key) => _user.TryGetValue(key, out var v) ? v : null;
        public int UserStringCount => _user.Count;
        public System.Collections.Specialized.NameValueCollection GetUserStrings()
        {
            var c = new System.Collections.Specialized.NameValueCollection();
            foreach (var kv in _user) c[kv.Key] = kv.Value;
            return c;
        }
        protected void CopyUserStringsTo(CommonObject o) { foreach (var kv in _user) o._user[kv.Key] = kv.Value; }
    }

    public abstract class GeometryBase : CommonObject
    {
        public abstract BoundingBox GetBoundingBox(bool accurate);
        public BoundingBox GetBoundingBox(Plane plane)
        {
            var x = Geometry.Transform.PlaneToPlane(plane, Plane.WorldXY);
            var d = Duplicate(); d.Transform(x); return d.GetBoundingBox(true);
        }
        public BoundingBox GetBoundingBox(Transform xform) { var d = Duplicate(); d.Transform(xform); return d.GetBoundingBox(true); }
        public abstract bool Transform(Transform xform);
        public bool Translate(Vector3d v) => Transform(Geometry.Transform.Translation(v));
        public bool Translate(double x, double y, double z) => Translate(new Vector3d(x, y, z));
        public bool Scale(double s) => Transform(Geometry.Transform.Scale(Point3d.Origin, s));
        public bool Rotate(double angle, Vector3d axis, Point3d center) => Transform(Geometry.Transform.Rotation(angle, axis, center));
        public GeometryBase Duplicate() { var d = DuplicateCore(); CopyUserStringsTo(d); return d; }
        protected abstract GeometryBase DuplicateCore();
        public virtual DocObjects.ObjectType ObjectType => DocObjects.ObjectType.None;
    }

    public abstract partial class Curve : GeometryBase
    {
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Curve;
        /// <summary>Sampled form of the curve: for polyline-like curves their vertices.</summary>
        internal abstract Polyline Sample();
        /// <summary>The sampled points in the plane's own coordinates, dropped onto it (Z = 0).</summary>
        internal List<Point3d> SampleIn(Plane plane) =>
            Sample().Select(p => { plane.ClosestParameter(p, out double u, out double v); return new Point3d(u, v, 0); }).ToList();
        public virtual Interval Domain { get; set; } = new Interval(0, 1);
        public virtual Point3d PointAt(double t)
        {
            var pl = Sample(); var d = Domain;
            return pl.PointAt(d.NormalizedParameterAt(t) * pl.SegmentCount);
        }
        public Point3d PointAtStart => PointAt(Domain.T0);
        public Point3d PointAtEnd => PointAt(Domain.T1);
        public Point3d PointAtNormalizedLength(double s) { double t; return NormalizedLengthParameter(s, out t) ? PointAt(t) : Point3d.Unset; }
        public Point3d PointAtLength(double l) { double t; return LengthParameter(l, out t) ? PointAt(t) : Point3d.Unset; }
        public virtual Vector3d TangentAt(double t)
        {
            double h = Domain.Length * 1e-6;
            double a = Math.Max(Domain.T0, t - h), b = Math.Min(Domain.T1, t + h);
            var v = PointAt(b) - PointAt(a); v.Unitize(); return v;
        }
        public Vector3d TangentAtStart => TangentAt(Domain.T0);
        public Vector3d TangentAtEnd => TangentAt(Domain.T1);
        public virtual double GetLength() => Sample().Length;
        public double GetLength(Interval sub) => Math.Abs(LengthAt(sub.T1) - LengthAt(sub.T0));
        protected virtual double LengthAt(double t)
        {
            var pl = Sample(); double u = Domain.NormalizedParameterAt(t) * pl.SegmentCount;
            double l = 0; int i = 0;
            for (; i + 1 <= u && i < pl.SegmentCount; i++) l += pl[i].DistanceTo(pl[i + 1]);
            if (i < pl.SegmentCount) l += pl[i].DistanceTo(pl.PointAt(u));
            return l;
        }
        public bool NormalizedLengthParameter(double s, out double t) => LengthParameter(s * GetLength(), out t);
        public virtual bool LengthParameter(double length, out double t)
        {
            var pl = Sample(); double acc = 0;
            for (int i = 0; i < pl.SegmentCount; i++)
            {
                double sl = pl[i].DistanceTo(pl[i + 1]);
                if (acc + sl >= length || i == pl.SegmentCount - 1)
                {
                    double f = sl > 0 ? RhinoMath.Clamp((length - acc) / sl, 0, 1) : 0;
                    t = Domain.ParameterAt((i + f) / pl.SegmentCount); return true;
                }
                acc += sl;
            }
            t = Domain.T0; return pl.Count > 0;
        }
        public virtual bool ClosestPoint(Point3d p, out double t)
        {
            var pl = Sample(); t = Domain.ParameterAt(pl.ClosestParameter(p) / Math.Max(1, pl.SegmentCount)); return true;
        }
        public virtual bool IsClosed => PointAtStart.DistanceTo(PointAtEnd) <= RhinoMath.ZeroTolerance && GetLength() > 0;
        public virtual bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance);
        public virtual bool IsLinear(double tol)
        {
            var pl = Sample(); if (pl.Count < 2) return false;
            var ln = new Line(pl.First, pl.Last); if (ln.Length <= tol) return false;
            return pl.All(q => ln.DistanceTo(q, true) <= Math.Max(tol, 1e-9));
        }
        public virtual bool IsPolyline() => false;
        public virtual bool IsArc() => false;
        /// <summary>
        /// The tolerance is ignored in this stub, so the answer is always that of IsArc();
        /// RhinoCommon tests the curve against the given tolerance.
        /// </summary>
        public bool IsArc(double tol) => IsArc();
        public virtual bool IsCircle() => false;
        /// <summary>
        /// The tolerance is ignored in this stub, so the answer is always that of IsCircle();
        /// RhinoCommon tests the curve against the given tolerance.
        /// </summary>
        public bool IsCircle(double tol) => IsCircle();
        public virtual bool TryGetPolyline(out Polyline polyline) { polyline = null; return false; }
        public virtual bool TryGetArc(out Arc arc) => TryGetArc(out arc, RhinoMath.ZeroTolerance);
        public virtual bool TryGetArc(out Arc arc, double tol) { arc = default; return false; }
        public bool TryGetCircle(out Circle c) => TryGetCircle(out c, RhinoMath.ZeroTolerance);
        public virtual bool TryGetCircle(out Circle c, double tol) { c = default; return false; }
        public bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance);
        public bool IsPlanar(double tol) => TryGetPlane(out _, Math.Max(tol, 1e-9));
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);
        public virtual bool TryGetPlane(out Plane plane, double tol)
        {
            var pl = Sample(); plane = Plane.WorldXY;
            if (pl.Count < 2) return false;
            var o = pl[0];
            Vector3d n = Vector3d.Zero;
            for (int i = 1; i + 1 < pl.Count; i++) n += Vector3d.CrossProduct(pl[i] - o, pl[i + 1] - o);
            if (n.Length < 1e-12)
            {
                // Straight: any plane through it; prefer one parallel to world XY.
                var d = pl.Last - o;
                var side = Math.Abs(d.Z) < 1e-12 ? Vector3d.ZAxis : Vector3d.CrossProduct(d, Vector3d.XAxis);
                plane = new Plane(o, d, Vector3d.CrossProduct(side, d));
                if (Math.Abs(d.Z) < 1e-12) plane = new Plane(o, Vector3d.XAxis, Vector3d.YAxis);
                return true;
            }
            if (n.Z < 0 || (Math.Abs(n.Z) < 1e-12 && (n.X + n.Y) < 0)) n = -n;
            var cand = new Plane(o, n);
            if (Math.Abs(n.X) < 1e-12 && Math.Abs(n.Y) < 1e-12) cand = new Plane(o, Vector3d.XAxis, Vector3d.YAxis);
            plane = cand;
            var pc = plane;
            return pl.All(q => Math.Abs(pc.DistanceTo(q)) <= Math.Max(tol, 1e-9));
        }
        public virtual Curve DuplicateCurve() => (Curve)Duplicate();
        public virtual NurbsCurve ToNurbsCurve() { var n = new NurbsCurve(Sample()) { Domain = Domain }; CopyUserStringsTo(n); return n; }
        public virtual bool Reverse() => false;
        public virtual bool MakeClosed(double tol)
        {
            if (IsClosed) return true;
            return PointAtStart.DistanceTo(PointAtEnd) <= tol && SetEndPoint(PointAtStart);
        }
        public virtual bool SetStartPoint(Point3d p) => false;
        public virtual bool SetEndPoint(Point3d p) => false;
        /// <summary>
        /// The accurate flag is ignored, and the box only encloses the sampled points, so a curved
        /// span can bulge past it between samples; RhinoCommon computes a tight box when accurate
        /// is true.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Sample());
        public virtual Curve[] DuplicateSegments() => new[] { DuplicateCurve() };
        public int SpanCount => Breaks().Count + 1;
        /// <summary>Span i: between consecutive breaks (NURBS knots, polyline vertices, polycurve joints) and the domain ends.</summary>
        public Interval SpanDomain(int i)
        {
            var b = Breaks(); b.Insert(0, Domain.T0); b.Add(Domain.T1);
            if (i < 0 || i + 1 >= b.Count) throw new ArgumentOutOfRangeException(nameof(i));
            return new Interval(b[i], b[i + 1]);
        }
        /// <summary>Parameters inside the domain where the curve may lose smoothness: the sampled vertices of a polyline-like curve.</summary>
        internal virtual List<double> Breaks()
        {
            int n = Sample().SegmentCount; var r = new List<double>();
            for (int i = 1; i < n; i++) r.Add(Domain.ParameterAt((double)i / n));
            return r;
        }
        public virtual int Degree => 1;
        public double[] DivideByCount(int count, bool includeEnds)
        {
            if (count < 1) return null;
            var r = new List<double>();
            for (int i = includeEnds ? 0 : 1; i <= (includeEnds ? count : count - 1); i++)
            {
                if (i == count && IsClosed) break;
                NormalizedLengthParameter((double)i / count, out double t); r.Add(t);
            }
            return r.ToArray();
        }
        public CurveOrientation ClosedCurveOrientation() => ClosedCurveOrientation(Vector3d.ZAxis);
        public CurveOrientation ClosedCurveOrientation(Vector3d up)
        {
            if (!IsClosed) return CurveOrientation.Undefined;
            var pl = Sample(); Vector3d n = Vector3d.Zero; var o = pl[0];
            for (int i = 1; i + 1 < pl.Count; i++) n += Vector3d.CrossProduct(pl[i] - o, pl[i + 1] - o);
            double s = n * up;
            return s > 0 ? CurveOrientation.CounterClockwise : s < 0 ? CurveOrientation.Clockwise : CurveOrientation.Undefined;
        }
        public CurveOrientation ClosedCurveOrientation(Plane p) => ClosedCurveOrientation(p.ZAxis);
        public PointContainment Contains(Point3d p) => Contains(p, Plane.WorldXY, RhinoMath.ZeroTolerance);
        public PointContainment Contains(Point3d p, Plane plane) => Contains(p, plane, RhinoMath.ZeroTolerance);
        public PointContainment Contains(Point3d p, Plane plane, double tol)
        {
            if (!IsClosed) return PointContainment.Unset;
            var pts = SampleIn(plane);
            plane.ClosestParameter(p, out double px, out double py);
            var pp = new Point3d(px, py, 0);
            for (int i = 0; i + 1 < pts.Count; i++)
                if (new Line(pts[i], pts[i + 1]).DistanceTo(pp, true) <= Math.Max(tol, 1e-9)) return PointContainment.Coincident;
            bool inside = false;
            for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
            {
                if (((pts[i].Y > pp.Y) != (pts[j].Y > pp.Y)) &&
                    (pp.X < (pts[j].X - pts[i].X) * (pp.Y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X)) inside = !inside;
            }
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }
        public static Curve CreateControlPointCurve(IEnumerable<Point3d> pts, int degree) => NurbsCurve.Create(false, degree, pts);
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> pts, int degree) => NurbsCurve.Interpolate(pts.ToList(), degree, Vector3d.Unset, Vector3d.Unset);
        /// <summary>
        /// The knot style argument is ignored in this stub, unlike RhinoCommon, which places the
        /// knots by the style asked for.
        /// </summary>
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> pts, int degree, CurveKnotStyle knots) => CreateInterpolatedCurve(pts, degree);
        /// <summary>Knots always by chord length here; the tangents are the curve's end directions.</summary>
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> pts, int degree, CurveKnotStyle knots, Vector3d startTangent, Vector3d endTangent) =>
            NurbsCurve.Interpolate(pts.ToList(), degree, startTangent, endTangent);

        /// <summary>Joins curves whose ends meet within the tolerance into polycurves.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> input) => JoinCurves(input, RhinoMath.ZeroTolerance * 1e3);
        public static Curve[] JoinCurves(IEnumerable<Curve> input, double tol) => JoinCurves(input, tol, false);
        public static Curve[] JoinCurves(IEnumerable<Curve> input, double tol, bool preserveDirection) => JoinCurves(input, tol, preserveDirection, out _);
        /// <summary>As above; key[i] is the index of the result that input i went into (-1 for a null input).</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> input, double tol, bool preserveDirection, out int[] key)
        {
            tol = Math.Max(tol, 1e-9);
            var all = input.ToList(); key = Enumerable.Repeat(-1, all.Count).ToArray();
            var pool = Enumerable.Range(0, all.Count).Where(i => all[i] != null).Select(i => (C: all[i].DuplicateCurve(), I: i)).ToList();
            var result = new List<Curve>();
            while (pool.Count > 0)
            {
                var chain = new List<(Curve C, int I)> { pool[0] }; pool.RemoveAt(0);
                bool grown = true;
                while (grown && !ChainClosed(chain.Select(x => x.C).ToList(), tol))
                {
                    grown = false;
                    var s = chain[0].C.PointAtStart; var e = chain[chain.Count - 1].C.PointAtEnd;
                    for (int i = 0; i < pool.Count; i++)
                    {
                        var c = pool[i].C;
                        if (c.PointAtStart.DistanceTo(e) <= tol) { chain.Add(pool[i]); }
                        else if (!preserveDirection && c.PointAtEnd.DistanceTo(e) <= tol) { c.Reverse(); chain.Add(pool[i]); }
                        else if (c.PointAtEnd.DistanceTo(s) <= tol) { chain.Insert(0, pool[i]); }
                        else if (!preserveDirection && c.PointAtStart.DistanceTo(s) <= tol) { c.Reverse(); chain.Insert(0, pool[i]); }
                        else continue;
                        pool.RemoveAt(i); grown = true; break;
                    }
                }
                foreach (var x in chain) key[x.I] = result.Count;
                if (chain.Count == 1) { result.Add(chain[0].C); continue; }
                var pc = new PolyCurve();
                foreach (var x in chain) pc.Append(x.C);
                result.Add(pc);
            }
            return result.ToArray();
        }
        static bool ChainClosed(List<Curve> chain, double tol) =>
            (chain.Count > 1 || chain[0].GetLength() > tol) && chain[0].PointAtStart.DistanceTo(chain[chain.Count - 1].PointAtEnd) <= tol && chain.Sum(c => c.GetLength()) > 2 * tol;
    }

    public class LineCurve : Curve
    {
        Line _line;
        public LineCurve(Line l) { _line = l; Domain = new Interval(0, l.Length); }
        public LineCurve(Point3d a, Point3d b) : this(new Line(a, b)) { }
        public LineCurve(Line l, double t0, double t1) { _line = l; Domain = new Interval(t0, t1); }
        public Line Line { get => _line; set => _line = value; }
        internal override Polyline Sample() => new Polyline { _line.From, _line.To };
        public override Point3d PointAt(double t) => _line.PointAt(Domain.NormalizedParameterAt(t));
        public override bool ClosestPoint(Point3d p, out double t) { t = Domain.ParameterAt(RhinoMath.Clamp(_line.ClosestParameter(p), 0, 1)); return true; }
        public override bool IsClosed => false;
        public override bool IsLinear(double tol) => _line.Length > tol;
        public override bool TryGetPolyline(out Polyline polyline) { polyline = Sample(); return true; }
        public override bool Transform(Transform x) { _line.Transform(x); return true; }
        protected override GeometryBase DuplicateCore() => new LineCurve(_line, Domain.T0, Domain.T1);
        public override bool Reverse() { _line.Flip(); Domain = new Interval(-Domain.T1, -Domain.T0); return true; }
        public override bool SetStartPoint(Point3d p) { _line.From = p; return true; }
        public override bool SetEndPoint(Point3d p) { _line.To = p; return true; }
        internal override List<double> Breaks() => new List<double>();
    }

    public class PolylineCurve : Curve
    {
        Polyline _pl;
        public PolylineCurve() { _pl = new Polyline(); }
        public PolylineCurve(IEnumerable<Point3d> pts) { _pl = new Polyline(pts); Domain = new Interval(0, Math.Max(1, _pl.Count - 1)); }
        internal override Polyline Sample() => _pl;
        public int PointCount => _pl.Count;
        public Point3d Point(int i) => _pl[i];
        public void SetPoint(int i, Point3d p) => _pl[i] = p;
        public Polyline ToPolyline() => _pl.Duplicate();
        public override bool IsPolyline() => true;
        public override bool TryGetPolyline(out Polyline polyline) { polyline = _pl.Duplicate(); return true; }
        public override bool Transform(Transform x) { _pl.Transform(x); return true; }
        protected override GeometryBase DuplicateCore() => new PolylineCurve(_pl) { Domain = Domain };
        public override bool Reverse() { _pl.Reverse(); return true; }
        public override bool SetStartPoint(Point3d p) { if (_pl.Count == 0) return false; _pl[0] = p; return true; }
        public override bool SetEndPoint(Point3d p) { if (_pl.Count == 0) return false; _pl[_pl.Count - 1] = p; return true; }
        public override Curve[] DuplicateSegments() => _pl.GetSegments().Select(s => (Curve)new LineCurve(s)).ToArray();
    }

    /// <summary>
    /// An arc or circle. A transform that is not a similarity in the arc's plane (a non-uniform scale, a shear, a
    /// slanted projection) turns it into its NURBS form, as the host does: from then on it is that curve (an ellipse).
    /// </summary>
    public class ArcCurve : Curve
    {
        Arc _arc;
        NurbsCurve _n;
        public ArcCurve(Arc a) { _arc = a; Domain = a.AngleDomain; }
        public ArcCurve(Circle c) : this(new Arc(c, 2 * Math.PI)) { }
        public ArcCurve(ArcCurve other) : this(other._arc) { _n = (NurbsCurve)other._n?.Duplicate(); Domain = other.Domain; }
        public Arc Arc => _arc;
        public double Radius => _arc.Radius;
        /// <summary>Still an exact arc (not turned into its NURBS form).</summary>
        internal bool Plain => _n == null;
        public override Interval Domain { get => base.Domain; set { base.Domain = value; if (_n != null) _n.Domain = value; } }
        internal override Polyline Sample()
        {
            if (_n != null) return _n.Sample();
            int n = Math.Max(8, (int)Math.Ceiling(_arc.Angle / (Math.PI / 90)));
            var pl = new Polyline(n + 1);
            for (int i = 0; i <= n; i++) pl.Add(_arc.PointAt(_arc.AngleDomain.ParameterAt((double)i / n)));
            return pl;
        }
        public override Point3d PointAt(double t) => _n?.PointAt(t) ?? _arc.PointAt(_arc.AngleDomain.ParameterAt(Domain.NormalizedParameterAt(t)));
        public override Vector3d TangentAt(double t) => _n?.TangentAt(t) ?? _arc.TangentAt(_arc.AngleDomain.ParameterAt(Domain.NormalizedParameterAt(t)));
        public override double GetLength() => _n?.GetLength() ?? _arc.Length;
        protected override double LengthAt(double t) => _n != null ? _n.GetLength(new Interval(Domain.T0, t)) : base.LengthAt(t);
        public override bool LengthParameter(double length, out double t) => _n != null ? _n.LengthParameter(length, out t) : base.LengthParameter(length, out t);
        public override bool ClosestPoint(Point3d p, out double t)
        {
            if (_n != null) return _n.ClosestPoint(p, out t);
            t = Domain.ParameterAt(_arc.AngleDomain.NormalizedParameterAt(_arc.ClosestParameter(p))); return true;
        }
        public override bool IsClosed => _n?.IsClosed ?? _arc.IsCircle;
        public override bool IsArc() => _n?.IsArc() ?? true;
        public override bool IsCircle() => _n?.IsCircle() ?? _arc.IsCircle;
        public override bool IsLinear(double tol) => _n?.IsLinear(tol) ?? false;
        public override bool TryGetArc(out Arc arc, double tol) { if (_n != null) return _n.TryGetArc(out arc, tol); arc = _arc; return true; }
        public override bool TryGetCircle(out Circle c, double tol) { if (_n != null) return _n.TryGetCircle(out c, tol); c = new Circle(_arc.Plane, _arc.Radius); return _arc.IsCircle; }
        public override bool TryGetPlane(out Plane plane, double tol) { if (_n != null) return _n.TryGetPlane(out plane, tol); plane = _arc.Plane; return true; }
        public override bool Transform(Transform x)
        {
            if (_n == null && _arc.IsSimilarIn(x)) return _arc.Transform(x);
            if (_n == null) _n = ToNurbsCurve();
            return _n.Transform(x);
        }
        protected override GeometryBase DuplicateCore() => new ArcCurve(_arc) { _n = (NurbsCurve)_n?.Duplicate(), Domain = Domain };
        public override bool Reverse() { _arc.Reverse(); _n?.Reverse(); base.Domain = new Interval(-Domain.T1, -Domain.T0); return true; }
        /// <summary>
        /// As in the base class, accurate is ignored and the box encloses only the sampled points,
        /// so an arc's extreme between two samples can lie outside it.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Sample());
        public override NurbsCurve ToNurbsCurve() => (NurbsCurve)_n?.Duplicate() ?? NurbsCurve.FromArc(_arc, Domain);
        /// <summary>
        /// An exact arc reports degree 1 in this stub, whereas RhinoCommon gives degree 2 for an
        /// arc curve.
        /// </summary>
        public override int Degree => _n?.Degree ?? 1;
        internal void SetArc(Arc a) { _arc = a; }
        internal override List<double> Breaks() => _n?.Breaks() ?? new List<double>();
    }

    public class PolyCurve : Curve
    {
        readonly List<Curve> _segs = new List<Curve>();
        public PolyCurve() { }
        public int SegmentCount => _segs.Count;
        public Curve SegmentCurve(int i) => _segs[i];
        /// <summary>
        /// RhinoCommon's Append moves the new curve's start onto the current end and fails on a
        /// closed polycurve or a closed new segment. This stub does neither: it adds a copy as it
        /// is and returns true for any curve that is not null.
        /// </summary>
        public bool Append(Curve c)
        {
            if (c == null) return false;
            if (c is PolyCurve pc) foreach (var s in pc._segs) _segs.Add(s.DuplicateCurve());
            else _segs.Add(c.DuplicateCurve());
            // Unlike RhinoCommon, where a polycurve's domain is its segments' domains laid end to
            // end, this stub resets the domain to 0..count. Each segment therefore spans one unit
            // of the normalized domain, so parameters differ from the host's.
            Domain = new Interval(0, _segs.Count); return true;
        }
        public bool Append(Line l) => Append(new LineCurve(l));
        public bool Append(Arc a) => Append(new ArcCurve(a));
        internal override Polyline Sample()
        {
            var pl = new Polyline();
            foreach (var s in _segs) { var sp = s.Sample(); foreach (var p in sp) if (pl.Count == 0 || pl.Last.DistanceTo(p) > 1e-12) pl.Add(p); }
            return pl;
        }
        public override Point3d PointAt(double t)
        {
            if (_segs.Count == 0) return Point3d.Unset;
            double u = Domain.NormalizedParameterAt(t) * _segs.Count; int i = Math.Min(_segs.Count - 1, Math.Max(0, (int)Math.Floor(u)));
            var s = _segs[i]; return s.PointAt(s.Domain.ParameterAt(u - i));
        }
        public override double GetLength() => _segs.Sum(s => s.GetLength());
        // Parameter i..i+1 of the polycurve's normalized domain is segment i's domain.
        internal double Seg(int i, double local) => Domain.ParameterAt((i + _segs[i].Domain.NormalizedParameterAt(local)) / _segs.Count);
        public override bool ClosestPoint(Point3d p, out double t)
        {
            t = Domain.T0; double best = double.MaxValue;
            for (int i = 0; i < _segs.Count; i++)
            {
                _segs[i].ClosestPoint(p, out double u); double d = _segs[i].PointAt(u).DistanceTo(p);
                if (d < best) { best = d; t = Seg(i, u); }
            }
            return _segs.Count > 0;
        }
        public override Vector3d TangentAt(double t)
        {
            double u = Domain.NormalizedParameterAt(t) * _segs.Count; int i = Math.Min(_segs.Count - 1, Math.Max(0, (int)Math.Floor(u)));
            return _segs[i].TangentAt(_segs[i].Domain.ParameterAt(u - i));
        }
        protected override double LengthAt(double t)
        {
            double u = Domain.NormalizedParameterAt(t) * _segs.Count; int i = Math.Min(_segs.Count - 1, Math.Max(0, (int)Math.Floor(u)));
            var s = _segs[i];
            return _segs.Take(i).Sum(x => x.GetLength()) + s.GetLength(new Interval(s.Domain.T0, s.Domain.ParameterAt(u - i)));
        }
        public override bool LengthParameter(double length, out double t)
        {
            double acc = 0; t = Domain.T0;
            for (int i = 0; i < _segs.Count; i++)
            {
                double l = _segs[i].GetLength();
                if (acc + l >= length || i == _segs.Count - 1) { _segs[i].LengthParameter(length - acc, out double u); t = Seg(i, u); return true; }
                acc += l;
            }
            return false;
        }
        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            if (!_segs.All(s => s.TryGetPolyline(out _))) return false;
            polyline = Sample(); return true;
        }
        public override bool IsPolyline() => _segs.All(s => s.TryGetPolyline(out _));
        public override bool Transform(Transform x) { foreach (var s in _segs) s.Transform(x); return true; }
        protected override GeometryBase DuplicateCore() { var p = new PolyCurve(); foreach (var s in _segs) p.Append(s); return p; }
        public override bool Reverse() { _segs.Reverse(); foreach (var s in _segs) s.Reverse(); return true; }
        public override bool SetStartPoint(Point3d p) => _segs.Count > 0 && _segs[0].SetStartPoint(p);
        public override bool SetEndPoint(Point3d p) => _segs.Count > 0 && _segs[_segs.Count - 1].SetEndPoint(p);
        public override Curve[] DuplicateSegments() => _segs.SelectMany(s => s.DuplicateSegments()).ToArray();
        public Curve[] Explode() => _segs.Select(s => s.DuplicateCurve()).ToArray();
        internal List<Curve> Segs => _segs;
        internal override List<double> Breaks()
        {
            var r = new List<double>();
            for (int i = 0; i < _segs.Count; i++)
            {
                if (i > 0) r.Add(Seg(i, _segs[i].Domain.T0));
                r.AddRange(_segs[i].Breaks().Select(t => Seg(i, t)));
            }
            return r;
        }
        /// <summary>Segments that are polycurves themselves are replaced by their own segments.</summary>
        public bool RemoveNesting()
        {
            bool any = _segs.Any(s => s is PolyCurve);
            var flat = _segs.SelectMany(s => s is PolyCurve p ? p.Explode() : new[] { s }).ToList();
            _segs.Clear(); _segs.AddRange(flat); Domain = new Interval(0, _segs.Count); return any;
        }
        /// <summary>The segments' NURBS forms joined end to end; straight pieces are raised to the highest degree.</summary>
        public override NurbsCurve ToNurbsCurve()
        {
            var parts = _segs.Select(s => s.ToNurbsCurve()).Where(n => n != null).ToList();
            if (parts.Count == 0) return null;
            int deg = parts.Max(n => n.Degree);
            NurbsCurve r = null;
            foreach (var n0 in parts)
            {
                var n = n0;
                if (n.Degree != deg)
                {
                    if (n.Degree != 1) return base.ToNurbsCurve();
                    var cv = new List<Point3d> { n.CV[0] }; var k = Enumerable.Repeat(0.0, deg).ToList();
                    for (int i = 0; i + 1 < n.CV.Count; i++)
                    {
                        for (int j = 1; j <= deg; j++) cv.Add(n.CV[i] + (n.CV[i + 1] - n.CV[i]) * ((double)j / deg));
                        k.AddRange(Enumerable.Repeat((double)(i + 1), deg));
                    }
                    n = new NurbsCurve(deg, cv, null, k);
                }
                r = r == null ? n : NurbsCurve.Concat(r, n);
                if (r == null) return base.ToNurbsCurve();
            }
            r.Domain = Domain; CopyUserStringsTo(r); return r;
        }
    }
}
