/*
 * Stand-in for the host API's NURBS curves (Rhino.Geometry.NurbsCurve): real rational B-splines
 * with the host's knot convention (point count + degree - 1 knots), evaluated by de Boor's
 * algorithm on homogeneous points; derivatives from one side of a knot come from that side's span;
 * trims by knot insertion; arcs as rational quadratics; interpolation as a tangent-continuous
 * cubic through the points (chord-length knots); rebuild as a least-squares fit on uniform knots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class NurbsCurve : Curve
    {
        int _deg;
        List<Point3d> _cv;
        List<double> _w, _k;

        /// <summary>Degree 1 through the points, knots 0, 1, 2, ...</summary>
        public NurbsCurve(Polyline cv)
        {
            _deg = 1; _cv = new List<Point3d>(cv); _w = Enumerable.Repeat(1.0, _cv.Count).ToList();
            _k = Enumerable.Range(0, _cv.Count).Select(i => (double)i).ToList();
        }
        /// <summary>Clamped uniform knots 0..pointCount-degree, points at the origin.</summary>
        public NurbsCurve(int degree, int pointCount)
        {
            _deg = Math.Max(1, degree); _cv = Enumerable.Repeat(Point3d.Origin, pointCount).ToList(); _w = Enumerable.Repeat(1.0, pointCount).ToList();
            _k = ClampedUniform(_deg, pointCount);
        }
        internal NurbsCurve(int degree, IEnumerable<Point3d> cv, IEnumerable<double> w, IEnumerable<double> knots)
        {
            _deg = degree; _cv = cv.ToList(); _w = w?.ToList() ?? Enumerable.Repeat(1.0, _cv.Count).ToList(); _k = knots.ToList();
        }
        static List<double> ClampedUniform(int p, int n)
        {
            var k = new List<double>();
            for (int i = 0; i < p; i++) k.Add(0);
            for (int i = 1; i < n - p; i++) k.Add(i);
            for (int i = 0; i < p; i++) k.Add(Math.Max(1, n - p));
            return k;
        }

        public override int Degree => _deg;
        public int Order => _deg + 1;
        public NurbsCurvePointList Points => new NurbsCurvePointList(this);
        public NurbsCurveKnotList Knots => new NurbsCurveKnotList(_k);
        internal List<Point3d> CV => _cv;
        internal List<double> W => _w;
        public override bool IsValid => _cv.Count > _deg && _k.Count == _cv.Count + _deg - 1 && Domain.Length > 0;

        public override Interval Domain
        {
            get => _cv.Count > _deg && _k.Count >= _cv.Count ? new Interval(_k[_deg - 1], _k[_cv.Count - 1]) : new Interval(0, 1);
            set
            {
                var d = Domain; if (!(d.Length > 0) || !(value.Length > 0)) return;
                for (int i = 0; i < _k.Count; i++) _k[i] = value.T0 + (_k[i] - d.T0) * value.Length / d.Length;
            }
        }

        // Full knot vector U (n + p + 1 values): the host's knots with one more at each end.
        double U(int i) => i <= 0 ? _k[0] : i > _k.Count ? _k[_k.Count - 1] : _k[i - 1];

        /// <summary>Span s with U[s] &lt;= t &lt; U[s+1] (below: U[s] &lt; t &lt;= U[s+1]), within p..n-1.</summary>
        int Span(double t, bool below)
        {
            int n = _cv.Count, p = _deg, first = -1, last = -1;
            for (int s = p; s <= n - 1; s++)
            {
                if (!(U(s + 1) > U(s))) continue;
                if (first < 0) first = s;
                last = s;
                if (below ? (U(s) < t && t <= U(s + 1)) : (U(s) <= t && t < U(s + 1))) return s;
            }
            if (first < 0) return p;
            return t <= U(first) ? first : last;
        }

        /// <summary>The span's rational polynomial at t (de Boor), also outside the span.</summary>
        Point3d EvalSpan(int s, double t)
        {
            int p = _deg; var d = new double[p + 1, 4];
            for (int j = 0; j <= p; j++)
            {
                int i = Math.Min(Math.Max(s - p + j, 0), _cv.Count - 1); var q = _cv[i]; double w = _w[i];
                d[j, 0] = q.X * w; d[j, 1] = q.Y * w; d[j, 2] = q.Z * w; d[j, 3] = w;
            }
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    int i = s - p + j; double den = U(i + p - r + 1) - U(i);
                    double a = den == 0 ? 0 : (t - U(i)) / den;
                    for (int c = 0; c < 4; c++) d[j, c] = (1 - a) * d[j - 1, c] + a * d[j, c];
                }
            double ww = d[p, 3] == 0 ? 1 : d[p, 3];
            return new Point3d(d[p, 0] / ww, d[p, 1] / ww, d[p, 2] / ww);
        }

        public override Point3d PointAt(double t) => _cv.Count == 0 ? Point3d.Unset : EvalSpan(Span(t, false), t);

        /// <summary>Point and derivatives at t taken on one side's span (central differences of its polynomial).</summary>
        internal Vector3d[] Derivatives(double t, int count, int side)
        {
            var dom = Domain;
            bool below = side < 0 || (side == 0 && t >= dom.T1);
            int s = Span(t, below);
            double h = Math.Max(1e-12, (U(s + 1) - U(s)) * 1e-4);
            var r = new Vector3d[count + 1];
            Point3d p0 = EvalSpan(s, t), pp = EvalSpan(s, t + h), pm = EvalSpan(s, t - h), pp2 = EvalSpan(s, t + 2 * h), pm2 = EvalSpan(s, t - 2 * h);
            r[0] = new Vector3d(p0);
            if (count >= 1) r[1] = (pp - pm) / (2 * h);
            if (count >= 2) r[2] = ((pp - p0) - (p0 - pm)) / (h * h);
            if (count >= 3) r[3] = ((pp2 - pm2) - 2 * (pp - pm)) / (2 * h * h * h);
            for (int i = 4; i <= count; i++) r[i] = Vector3d.Zero;
            return r;
        }
        public override Vector3d TangentAt(double t)
        {
            var d = Derivatives(t, 1, 0)[1];
            if (!d.Unitize()) return base.TangentAt(t);
            return d;
        }

        /// <summary>Points along the curve with their parameters: control points for degree 1, 24 per span otherwise.</summary>
        internal void SampleParams(out Polyline pl, out List<double> ts)
        {
            pl = new Polyline(); ts = new List<double>();
            int n = _cv.Count, p = _deg;
            if (n == 0) return;
            int per = p == 1 ? 1 : 24;
            for (int s = p; s <= n - 1; s++)
            {
                double a = U(s), b = U(s + 1); if (!(b > a)) continue;
                for (int i = ts.Count == 0 ? 0 : 1; i <= per; i++) { double t = a + (b - a) * i / per; ts.Add(t); pl.Add(EvalSpan(s, t)); }
            }
            if (pl.Count == 0) { pl.Add(_cv[0]); ts.Add(Domain.T0); }
        }
        internal override Polyline Sample() { SampleParams(out var pl, out _); return pl; }

        public override bool ClosestPoint(Point3d p, out double t)
        {
            SampleParams(out var pl, out var ts); t = Domain.T0;
            if (pl.Count == 0) return false;
            if (pl.Count == 1) { t = ts[0]; return true; }
            double u = pl.ClosestParameter(p); int i = Math.Min(pl.Count - 2, (int)Math.Floor(u));
            t = ts[i] + (ts[i + 1] - ts[i]) * (u - i);
            if (_deg == 1) return true;
            var dom = Domain; double best = PointAt(t).DistanceTo(p);
            for (int k = 0; k < 12; k++) // Newton on (C - P)·C' = 0
            {
                var d = Derivatives(t, 2, 0); var e = (Point3d)d[0] - p;
                double f = e * d[1], fp = d[1] * d[1] + e * d[2];
                if (!(Math.Abs(fp) > 1e-300)) break;
                double nt = RhinoMath.Clamp(t - f / fp, dom.T0, dom.T1), nd = PointAt(nt).DistanceTo(p);
                if (nd > best + 1e-15) break;
                bool done = Math.Abs(nt - t) < dom.Length * 1e-14; t = nt; best = nd;
                if (done) break;
            }
            return true;
        }
        /// <summary>Arc length between two parameters: Gauss–Legendre (5 nodes) on eight pieces of each span.</summary>
        double ArcLen(double a, double b)
        {
            if (b < a) return -ArcLen(b, a);
            double[] x = { -0.9061798459386640, -0.5384693101056831, 0, 0.5384693101056831, 0.9061798459386640 };
            double[] w = { 0.2369268850561891, 0.4786286704993665, 0.5688888888888889, 0.4786286704993665, 0.2369268850561891 };
            double sum = 0; int n = _cv.Count;
            for (int s = _deg; s <= n - 1; s++)
            {
                double lo = Math.Max(a, U(s)), hi = Math.Min(b, U(s + 1)); if (!(hi > lo)) continue;
                double hs = Math.Max(1e-12, (U(s + 1) - U(s)) * 1e-5);
                for (int k = 0; k < 8; k++)
                {
                    double p0 = lo + (hi - lo) * k / 8, p1 = lo + (hi - lo) * (k + 1) / 8, m = (p0 + p1) / 2, r = (p1 - p0) / 2;
                    for (int i = 0; i < 5; i++) { double t = m + r * x[i]; sum += w[i] * r * (EvalSpan(s, t + hs) - EvalSpan(s, t - hs)).Length / (2 * hs); }
                }
            }
            return sum;
        }
        public override double GetLength() => _deg == 1 ? base.GetLength() : ArcLen(Domain.T0, Domain.T1);
        protected override double LengthAt(double t) => ArcLen(Domain.T0, t);
        public override bool LengthParameter(double length, out double t)
        {
            SampleParams(out var pl, out var ts); t = Domain.T0; double acc = 0;
            if (pl.Count < 2) return pl.Count > 0;
            for (int i = 0; i + 1 < pl.Count; i++)
            {
                double sl = pl[i].DistanceTo(pl[i + 1]);
                if (acc + sl >= length || i == pl.Count - 2) { double f = sl > 0 ? RhinoMath.Clamp((length - acc) / sl, 0, 1) : 0; t = ts[i] + (ts[i + 1] - ts[i]) * f; break; }
                acc += sl;
            }
            if (_deg == 1) return true;
            var d = Domain;
            for (int k = 0; k < 8; k++) // Newton on the true arc length
            {
                double sp = Derivatives(t, 1, 0)[1].Length; if (!(sp > 0)) break;
                double nt = RhinoMath.Clamp(t - (ArcLen(d.T0, t) - length) / sp, d.T0, d.T1);
                bool done = Math.Abs(nt - t) < d.Length * 1e-13; t = nt; if (done) break;
            }
            return true;
        }

        /// <summary>Distinct knots inside the domain: where the curve may lose smoothness.</summary>
        internal override List<double> Breaks()
        {
            var d = Domain; var r = new List<double>();
            foreach (var k in _k) if (k > d.T0 && k < d.T1 && (r.Count == 0 || k > r[r.Count - 1])) r.Add(k);
            return r;
        }

        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null; if (_deg != 1) return false;
            polyline = new Polyline(_cv); return true;
        }
        public override bool IsPolyline() => _deg == 1;
        public override bool TryGetArc(out Arc arc, double tol)
        {
            arc = default; if (_deg < 2 || IsClosed) return false;
            var a = new Arc(PointAtStart, PointAt(Domain.Mid), PointAtEnd);
            if (!a.IsValid) return false;
            tol = Math.Max(tol, 1e-9);
            if (!Sample().All(q => a.ClosestPoint(q).DistanceTo(q) <= tol)) return false;
            arc = a; return true;
        }
        /// <summary>
        /// IsArc here tests against a tolerance of 1000 × RhinoMath.ZeroTolerance, unlike
        /// RhinoCommon, which tests within RhinoMath.ZeroTolerance itself, so this stub accepts
        /// curves that are further from an arc.
        /// </summary>
        public override bool IsArc() => TryGetArc(out _, RhinoMath.ZeroTolerance * 1e3);
        public override bool TryGetCircle(out Circle c, double tol)
        {
            c = default; if (_deg < 2 || !IsClosed) return false;
            var pts = Sample();
            if (!Circle.TryFitCircleToPoints(pts, out var f)) return false;
            tol = Math.Max(tol, 1e-9);
            if (!pts.All(q => f.ClosestPoint(q).DistanceTo(q) <= tol && Math.Abs(f.Plane.DistanceTo(q)) <= tol)) return false;
            c = f; return true;
        }
        /// <summary>
        /// As with IsArc, the tolerance here is 1000 × RhinoMath.ZeroTolerance, whereas RhinoCommon
        /// tests IsCircle within RhinoMath.ZeroTolerance.
        /// </summary>
        public override bool IsCircle() => TryGetCircle(out _, RhinoMath.ZeroTolerance * 1e3);

        /// <summary>
        /// Only the Euclidean locations are transformed and the weights stay as they are. For
        /// affine transforms this gives the same curve as RhinoCommon. RhinoCommon transforms the
        /// homogeneous (weighted) control points, so a projective transform also changes the
        /// weights there but not here.
        /// </summary>
        public override bool Transform(Transform x) { for (int i = 0; i < _cv.Count; i++) _cv[i] = x * _cv[i]; return true; }
        protected override GeometryBase DuplicateCore() => new NurbsCurve(_deg, _cv, _w, _k);
        public override NurbsCurve ToNurbsCurve() => (NurbsCurve)Duplicate();
        public override bool Reverse()
        {
            _cv.Reverse(); _w.Reverse();
            _k = Enumerable.Range(0, _k.Count).Select(i => -_k[_k.Count - 1 - i]).ToList(); return true;
        }
        public override bool SetStartPoint(Point3d p) { if (_cv.Count == 0) return false; _cv[0] = p; return true; }
        public override bool SetEndPoint(Point3d p) { if (_cv.Count == 0) return false; _cv[_cv.Count - 1] = p; return true; }
        public override Curve[] DuplicateSegments() =>
            _deg == 1 ? Enumerable.Range(0, _cv.Count - 1).Where(i => _cv[i].DistanceTo(_cv[i + 1]) > 0).Select(i => (Curve)new LineCurve(_cv[i], _cv[i + 1])).ToArray() : new Curve[] { DuplicateCurve() };

        /// <summary>Inserts knot t once (Boehm).</summary>
        void InsertKnot(double t)
        {
            int p = _deg, s = Span(t, false), n = _cv.Count;
            var hp = new List<double[]>(); for (int i = 0; i < n; i++) hp.Add(new[] { _cv[i].X * _w[i], _cv[i].Y * _w[i], _cv[i].Z * _w[i], _w[i] });
            var q = new List<double[]>();
            for (int i = 0; i <= n; i++)
            {
                if (i <= s - p) q.Add(hp[i]);
                else if (i >= s + 1) q.Add(hp[i - 1]);
                else
                {
                    double den = U(i + p) - U(i), a = den == 0 ? 0 : (t - U(i)) / den;
                    q.Add(Enumerable.Range(0, 4).Select(c => a * hp[i][c] + (1 - a) * hp[i - 1][c]).ToArray());
                }
            }
            _k.Insert(s, t); // host knot index s-1 is U[s]; the new knot follows it
            _cv = q.Select(h => h[3] == 0 ? new Point3d(h[0], h[1], h[2]) : new Point3d(h[0] / h[3], h[1] / h[3], h[2] / h[3])).ToList();
            _w = q.Select(h => h[3]).ToList();
        }
        int Multiplicity(double t) => _k.Count(k => k == t);

        /// <summary>The piece between t0 &lt; t1: both knots raised to full multiplicity, the control points between kept.</summary>
        internal NurbsCurve SubN(double t0, double t1)
        {
            var c = (NurbsCurve)DuplicateCore(); var d = Domain; int p = _deg;
            t0 = Math.Max(t0, d.T0); t1 = Math.Min(t1, d.T1);
            if (!(t1 > t0)) return null;
            if (t0 > d.T0) while (c.Multiplicity(t0) < p) c.InsertKnot(t0);
            if (t1 < d.T1) while (c.Multiplicity(t1) < p) c.InsertKnot(t1);
            int lastT0 = -1, firstT1 = -1, len = c._k.Count + 2;
            for (int i = 0; i < len; i++) { if (c.U(i) <= t0) lastT0 = i; if (firstT1 < 0 && c.U(i) >= t1) firstT1 = i; }
            int a = lastT0 - p, b = firstT1 - 1;
            if (a < 0 || b >= c._cv.Count || b - a < p) return null;
            var knots = Enumerable.Range(a + 1, b + p - a).Select(i => c.U(i)).ToList();
            return new NurbsCurve(p, c._cv.GetRange(a, b - a + 1), c._w.GetRange(a, b - a + 1), knots);
        }
        /// <summary>This curve followed by the next (same degree, its start on this one's end); the next one's knots are shifted on.</summary>
        internal static NurbsCurve Concat(NurbsCurve a, NurbsCurve b)
        {
            if (a._deg != b._deg) return null;
            int p = a._deg; double shift = a.Domain.T1 - b.Domain.T0, ws = a._w[a._w.Count - 1] / b._w[0];
            var cv = a._cv.Concat(b._cv.Skip(1)).ToList(); var w = a._w.Concat(b._w.Skip(1).Select(x => x * ws)).ToList();
            var k = a._k.Concat(b._k.Skip(p).Select(x => x + shift)).ToList();
            return new NurbsCurve(p, cv, w, k);
        }
        internal void Assign(NurbsCurve o) { _deg = o._deg; _cv = o._cv.ToList(); _w = o._w.ToList(); _k = o._k.ToList(); }

        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> pts)
        {
            var p = pts.ToList(); int d = Math.Max(1, Math.Min(degree, p.Count - 1));
            if (p.Count < 2) return null;
            // With periodic set, this stub only appends the first point again and keeps clamped
            // uniform knots, which gives a closed curve that can have a kink at the seam.
            // RhinoCommon instead builds a periodic uniform curve, which is smooth across the
            // seam.
            if (periodic && p[0].DistanceTo(p[p.Count - 1]) > 0) p.Add(p[0]);
            var c = new NurbsCurve(d, p.Count); for (int i = 0; i < p.Count; i++) c._cv[i] = p[i]; return c;
        }

        /// <summary>An arc as a rational quadratic: one span per quarter turn or less.</summary>
        internal static NurbsCurve FromArc(Arc arc, Interval domain)
        {
            int segs = Math.Max(1, (int)Math.Ceiling(arc.Angle / (Math.PI / 2) - 1e-9));
            double da = arc.Angle / segs, wm = Math.Cos(da / 2);
            var cv = new List<Point3d>(); var w = new List<double>(); var k = new List<double>();
            for (int i = 0; i <= segs; i++)
            {
                double a = arc.AngleDomain.T0 + da * i;
                cv.Add(arc.Plane.PointAt(arc.Radius * Math.Cos(a), arc.Radius * Math.Sin(a))); w.Add(1);
                double kk = domain.ParameterAt((double)i / segs); k.Add(kk); k.Add(kk);
                if (i == segs) break;
                double m = a + da / 2, r = arc.Radius / wm;
                cv.Add(arc.Plane.PointAt(r * Math.Cos(m), r * Math.Sin(m))); w.Add(wm);
            }
            return new NurbsCurve(2, cv, w, k);
        }

        /// <summary>Cubic through the points with unit tangents (given ends, else parabolic; a closed run takes the seam's chord), knots by chord length.</summary>
        internal static NurbsCurve Interpolate(IList<Point3d> q, int degree, Vector3d startTangent, Vector3d endTangent)
        {
            var pts = new List<Point3d>(); foreach (var x in q) if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(x) > 1e-12) pts.Add(x);
            int m = pts.Count - 1; if (m < 1) return null;
            if (degree <= 1 || m == 1) return new NurbsCurve(new Polyline(pts));
            var d = Enumerable.Range(0, m).Select(i => pts[i].DistanceTo(pts[i + 1])).ToArray();
            var T = new Vector3d[m + 1];
            for (int i = 1; i < m; i++) { var v = (pts[i + 1] - pts[i]) / d[i] + (pts[i] - pts[i - 1]) / d[i - 1]; v.Unitize(); T[i] = v; }
            bool closed = pts[0].DistanceTo(pts[m]) <= 1e-9 && m > 2;
            Vector3d Para(Point3d a, Point3d b, double len, Vector3d other) { var v = 2 * (b - a) / len - other; v.Unitize(); return v; }
            if (startTangent.IsValid && !startTangent.IsZero) { T[0] = startTangent; T[0].Unitize(); }
            else if (closed) { var v = (pts[1] - pts[0]) / d[0] + (pts[m] - pts[m - 1]) / d[m - 1]; v.Unitize(); T[0] = v; }
            else T[0] = m > 1 ? Para(pts[0], pts[1], d[0], T[1]) : (pts[1] - pts[0]) / d[0];
            if (endTangent.IsValid && !endTangent.IsZero) { T[m] = endTangent; T[m].Unitize(); }
            else if (closed) T[m] = T[0];
            else T[m] = Para(pts[m - 1], pts[m], d[m - 1], T[m - 1]);
            var cv = new List<Point3d> { pts[0] }; var k = new List<double> { 0, 0, 0 }; double u = 0;
            for (int i = 0; i < m; i++)
            {
                cv.Add(pts[i] + T[i] * (d[i] / 3)); cv.Add(pts[i + 1] - T[i + 1] * (d[i] / 3)); cv.Add(pts[i + 1]);
                u += d[i]; k.Add(u); k.Add(u); k.Add(u);
            }
            return new NurbsCurve(3, cv, null, k);
        }

        /// <summary>Least-squares fit of a clamped uniform B-spline to points spread evenly along the curve; ends kept.</summary>
        internal static NurbsCurve FitTo(Curve c, int pointCount, int degree, bool keepTangents = false)
        {
            var src = c.Sample(); double L = src.Length;
            if (src.Count < 2 || !(L > 0)) return null;
            int n = Math.Max(2, pointCount), p = Math.Max(1, Math.Min(degree, n - 1));
            int M = Math.Max(n * 8, 200);
            var Q = new List<Point3d>(); var uu = new List<double>();
            double acc = 0; int seg = 0;
            for (int k = 0; k < M; k++)
            {
                double s = L * k / (M - 1);
                while (seg < src.Count - 2 && acc + src[seg].DistanceTo(src[seg + 1]) < s) { acc += src[seg].DistanceTo(src[seg + 1]); seg++; }
                double sl = src[seg].DistanceTo(src[seg + 1]);
                var onPoly = sl > 0 ? src[seg] + (src[seg + 1] - src[seg]) * RhinoMath.Clamp((s - acc) / sl, 0, 1) : src[seg];
                // onto the true curve (the samples are chords of it)
                Q.Add(k == 0 ? c.PointAtStart : k == M - 1 ? c.PointAtEnd : c.ClosestPoint(onPoly, out double ct) ? c.PointAt(ct) : onPoly);
                uu.Add((double)k / (M - 1) * Math.Max(1, n - p));
            }
            var r = new NurbsCurve(p, n);
            r._cv[0] = Q[0]; r._cv[n - 1] = Q[M - 1];
            Vector3d t0 = c.TangentAtStart, t1 = c.TangentAtEnd;
            if (keepTangents && n >= 4 && p >= 2 && t0.IsValid && t1.IsValid && !t0.IsZero && !t1.IsZero)
            {
                // Second and second-last points slide along the end tangents (scalars a, b); the rest are free.
                int f = n - 4, m = 2 + 3 * f; var A = new double[m, m + 1]; var row = new double[m];
                for (int k = 1; k < M - 1; k++)
                {
                    var N = r.BasisAll(uu[k]);
                    var rhs = new Vector3d(Q[k]) - new Vector3d(r._cv[0]) * (N[0] + N[1]) - new Vector3d(r._cv[n - 1]) * (N[n - 1] + N[n - 2]);
                    for (int c3 = 0; c3 < 3; c3++)
                    {
                        Array.Clear(row, 0, m);
                        row[0] = N[1] * (c3 == 0 ? t0.X : c3 == 1 ? t0.Y : t0.Z); row[1] = -N[n - 2] * (c3 == 0 ? t1.X : c3 == 1 ? t1.Y : t1.Z);
                        for (int i = 0; i < f; i++) row[2 + 3 * i + c3] = N[i + 2];
                        double b = c3 == 0 ? rhs.X : c3 == 1 ? rhs.Y : rhs.Z;
                        for (int i = 0; i < m; i++) { if (row[i] == 0) continue; for (int j = 0; j < m; j++) A[i, j] += row[i] * row[j]; A[i, m] += row[i] * b; }
                    }
                }
                if (!Solve(A, m, 1)) return null;
                r._cv[1] = r._cv[0] + t0 * A[0, m]; r._cv[n - 2] = r._cv[n - 1] - t1 * A[1, m];
                for (int i = 0; i < f; i++) r._cv[i + 2] = new Point3d(A[2 + 3 * i, m], A[3 + 3 * i, m], A[4 + 3 * i, m]);
            }
            else if (n > 2)
            {
                int m = n - 2; var A = new double[m, m + 3];
                for (int k = 1; k < M - 1; k++)
                {
                    var N = r.BasisAll(uu[k]);
                    var rhs = new Vector3d(Q[k]) - new Vector3d(r._cv[0]) * N[0] - new Vector3d(r._cv[n - 1]) * N[n - 1];
                    for (int i = 1; i <= m; i++)
                    {
                        if (N[i] == 0) continue;
                        for (int j = 1; j <= m; j++) A[i - 1, j - 1] += N[i] * N[j];
                        A[i - 1, m] += N[i] * rhs.X; A[i - 1, m + 1] += N[i] * rhs.Y; A[i - 1, m + 2] += N[i] * rhs.Z;
                    }
                }
                if (!Solve(A, m, 3)) return null;
                for (int i = 1; i <= m; i++) r._cv[i] = new Point3d(A[i - 1, m], A[i - 1, m + 1], A[i - 1, m + 2]);
            }
            r.Domain = c.Domain;
            return r;
        }
        /// <summary>All n basis functions at t (non-rational).</summary>
        double[] BasisAll(double t)
        {
            int n = _cv.Count, p = _deg, s = Span(t, false); var N = new double[n];
            var left = new double[p + 1]; var right = new double[p + 1]; var b = new double[p + 1]; b[0] = 1;
            for (int j = 1; j <= p; j++)
            {
                left[j] = t - U(s + 1 - j); right[j] = U(s + j) - t; double saved = 0;
                for (int r = 0; r < j; r++) { double den = right[r + 1] + left[j - r]; double tmp = den == 0 ? 0 : b[r] / den; b[r] = saved + right[r + 1] * tmp; saved = left[j - r] * tmp; }
                b[j] = saved;
            }
            for (int j = 0; j <= p; j++) { int i = s - p + j; if (i >= 0 && i < n) N[i] = b[j]; }
            return N;
        }
        static bool Solve(double[,] a, int m, int rhs)
        {
            for (int c = 0; c < m; c++)
            {
                int piv = c; for (int r = c + 1; r < m; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[piv, c])) piv = r;
                if (Math.Abs(a[piv, c]) < 1e-300) return false;
                if (piv != c) for (int k = 0; k < m + rhs; k++) { var t = a[c, k]; a[c, k] = a[piv, k]; a[piv, k] = t; }
                for (int r = 0; r < m; r++)
                {
                    if (r == c || a[r, c] == 0) continue;
                    double f = a[r, c] / a[c, c]; for (int k = c; k < m + rhs; k++) a[r, k] -= f * a[c, k];
                }
            }
            for (int r = 0; r < m; r++) { double d = a[r, r]; for (int k = m; k < m + rhs; k++) a[r, k] /= d; }
            return true;
        }
    }

    public class NurbsCurvePointList : IEnumerable<ControlPoint>
    {
        readonly NurbsCurve _c;
        internal NurbsCurvePointList(NurbsCurve c) { _c = c; }
        public int Count => _c.CV.Count;
        public ControlPoint this[int i]
        {
            get => new ControlPoint(_c.CV[i], _c.W[i]);
            set { _c.CV[i] = value.Location; _c.W[i] = value.Weight > 0 ? value.Weight : 1; }
        }
        public bool SetPoint(int i, Point3d p) { _c.CV[i] = p; return true; }
        public bool SetPoint(int i, Point3d p, double weight) { _c.CV[i] = p; _c.W[i] = weight; return true; }
        public IEnumerator<ControlPoint> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NurbsCurveKnotList : IEnumerable<double>
    {
        readonly List<double> _k;
        internal NurbsCurveKnotList(List<double> k) { _k = k; }
        public int Count => _k.Count;
        public double this[int i] { get => _k[i]; set => _k[i] = value; }
        public IEnumerator<double> GetEnumerator() => _k.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct ControlPoint
    {
        public Point3d Location;
        public double Weight;
        public ControlPoint(Point3d p) { Location = p; Weight = 1; }
        public ControlPoint(Point3d p, double weight) { Location = p; Weight = weight; }
    }
}
