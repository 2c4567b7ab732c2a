/*
 * Stand-in for the host API's basic geometry values (Rhino.Geometry): points, vectors, intervals,
 * lines, planes, transforms, boxes, circles, arcs, rectangles and polylines, with real math.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point2d
    {
        public double X, Y;
        public Point2d(double x, double y) { X = x; Y = y; }
        public Point2d(Point3d p) { X = p.X; Y = p.Y; }
        public double DistanceTo(Point2d o) => Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y));
        public static Point2d Origin => new Point2d(0, 0);
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator +(Point2d a, Vector2d b) => new Point2d(a.X + b.X, a.Y + b.Y);
        public static Point2d operator -(Point2d a, Vector2d b) => new Point2d(a.X - b.X, a.Y - b.Y);
        public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public override bool Equals(object o) => o is Point2d p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31);
        public override string ToString() => X.ToString("R") + "," + Y.ToString("R");
    }

    public struct Vector2d
    {
        public double X, Y;
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double Length => Math.Sqrt(X * X + Y * Y);
        public bool Unitize()
        {
            double l = Length;
            if (!(l > 0) || double.IsInfinity(l)) return false;
            X /= l; Y /= l; return true;
        }
        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Vector2d a) => new Vector2d(-a.X, -a.Y);
        public static Vector2d operator *(Vector2d a, double s) => new Vector2d(a.X * s, a.Y * s);
        public static Vector2d operator *(double s, Vector2d a) => a * s;
        public static Vector2d operator /(Vector2d a, double s) => new Vector2d(a.X / s, a.Y / s);
        public static double operator *(Vector2d a, Vector2d b) => a.X * b.X + a.Y * b.Y;
        public override string ToString() => X.ToString("R") + "," + Y.ToString("R");
    }

    public struct Point3d : IEquatable<Point3d>
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Vector3d v) { X = v.X; Y = v.Y; Z = v.Z; }
        public Point3d(Point3f p) { X = p.X; Y = p.Y; Z = p.Z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public double DistanceTo(Point3d o) => (this - o).Length;
        public void Transform(Transform x) { this = x * this; }
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d a, Vector3d b) => new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Point3d a, double s) => new Point3d(a.X * s, a.Y * s, a.Z * s);
        public static Point3d operator *(double s, Point3d a) => a * s;
        public static Point3d operator /(Point3d a, double s) => new Point3d(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static implicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
        public bool Equals(Point3d o) => this == o;
        public override bool Equals(object o) => o is Point3d p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31) ^ (Z.GetHashCode() * 17);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Point3f
    {
        public float X, Y, Z;
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct Vector3d
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d p) { X = p.X; Y = p.Y; Z = p.Z; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double SquareLength => X * X + Y * Y + Z * Z;
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool IsTiny(double tol = RhinoMath.ZeroTolerance) => Math.Abs(X) <= tol && Math.Abs(Y) <= tol && Math.Abs(Z) <= tol;
        public bool Unitize()
        {
            double l = Length;
            if (l <= 0 || !IsValid) return false;
            X /= l; Y /= l; Z /= l; return true;
        }
        public void Reverse() { X = -X; Y = -Y; Z = -Z; }
        public void Transform(Transform x) { this = x * this; }
        public bool Rotate(double angle, Vector3d axis) { Transform(Geometry.Transform.Rotation(angle, axis, Point3d.Origin)); return true; }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            double la = a.Length, lb = b.Length;
            if (la <= 0 || lb <= 0) return RhinoMath.UnsetValue;
            return Math.Acos(RhinoMath.Clamp((a * b) / (la * lb), -1.0, 1.0));
        }
        public int IsParallelTo(Vector3d o, double angleTol = Math.PI / 180.0)
        {
            double a = VectorAngle(this, o);
            if (a == RhinoMath.UnsetValue) return 0;
            if (a <= angleTol) return 1;
            if (Math.PI - a <= angleTol) return -1;
            return 0;
        }
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator *(double s, Vector3d a) => a * s;
        public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.X / s, a.Y / s, a.Z / s);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static double Multiply(Vector3d a, Vector3d b) => a * b;
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public static explicit operator Point3d(Vector3d v) => new Point3d(v.X, v.Y, v.Z);
        public override bool Equals(object o) => o is Vector3d v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31) ^ (Z.GetHashCode() * 17);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Interval
    {
        public double T0, T1;
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Length => T1 - T0;
        public double Mid => (T0 + T1) / 2;
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);
        public bool IsIncreasing => T0 < T1;
        public double ParameterAt(double n) => T0 + n * (T1 - T0);
        public double NormalizedParameterAt(double t) => T1 == T0 ? 0 : (t - T0) / (T1 - T0);
        public bool IncludesParameter(double t) => t >= Min && t <= Max;
        public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public override string ToString() => T0 + "," + T1;
    }

    public struct Line
    {
        public Point3d From, To;
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(double x0, double y0, double z0, double x1, double y1, double z1) { From = new Point3d(x0, y0, z0); To = new Point3d(x1, y1, z1); }
        public Line(Point3d from, Vector3d dir, double length) { From = from; var d = dir; d.Unitize(); To = from + d * length; }
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;
        public Vector3d UnitTangent { get { var d = Direction; d.Unitize(); return d; } }
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public double FromZ { get => From.Z; set => From.Z = value; }
        public double ToZ { get => To.Z; set => To.Z = value; }
        public static Line Unset => new Line(Point3d.Unset, Point3d.Unset);
        public Point3d PointAt(double t) => From + (To - From) * t;
        public Point3d PointAtLength(double d) => From + UnitTangent * d;
        public double ClosestParameter(Point3d p)
        {
            var d = Direction; double l2 = d.SquareLength;
            return l2 <= 0 ? 0 : ((p - From) * d) / l2;
        }
        public Point3d ClosestPoint(Point3d p, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(p);
            if (limitToFiniteSegment) t = RhinoMath.Clamp(t, 0.0, 1.0);
            return PointAt(t);
        }
        public double DistanceTo(Point3d p, bool limitToFiniteSegment) => ClosestPoint(p, limitToFiniteSegment).DistanceTo(p);
        public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });
        public void Flip() { var t = From; From = To; To = t; }
        public bool Extend(double startLength, double endLength)
        {
            var u = UnitTangent; var f = From - u * startLength; var t = To + u * endLength; From = f; To = t; return true;
        }
        public bool Transform(Transform x) { From = x * From; To = x * To; return true; }
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(new Polyline { From, To });
        public static bool operator ==(Line a, Line b) => a.From == b.From && a.To == b.To;
        public static bool operator !=(Line a, Line b) => !(a == b);
        public override bool Equals(object o) => o is Line l && this == l;
        public override int GetHashCode() => From.GetHashCode() ^ To.GetHashCode();
    }

    public enum PlaneFitResult { Success = 0, Inconclusive = 1, Failure = -1 }

    public struct Plane
    {
        public Point3d Origin;
        public Vector3d XAxis, YAxis, ZAxis;
        public Plane(Point3d origin, Vector3d xDir, Vector3d yDir)
        {
            Origin = origin;
            var x = xDir; x.Unitize();
            var y = yDir - x * (yDir * x); y.Unitize();
            XAxis = x; YAxis = y; ZAxis = Vector3d.CrossProduct(x, y);
        }
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            var z = normal; z.Unitize();
            var x = Math.Abs(z.Z) > 0.9 ? Vector3d.CrossProduct(Vector3d.YAxis, z) : Vector3d.CrossProduct(Vector3d.ZAxis, z);
            if (Math.Abs(z.Z - 1) < 1e-12) x = Vector3d.XAxis;
            else if (Math.Abs(z.Z + 1) < 1e-12) x = -Vector3d.XAxis;
            x.Unitize();
            XAxis = x; ZAxis = z; YAxis = Vector3d.CrossProduct(z, x);
        }
        public Plane(Plane other) { this = other; }
        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane WorldZX => new Plane(Point3d.Origin, Vector3d.ZAxis, Vector3d.XAxis);
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };
        public Vector3d Normal => ZAxis;
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane) => FitPlaneToPoints(points, out plane, out _);
        /// <summary>Least-squares plane: centroid and the smallest-eigenvalue axis of the covariance (Jacobi); err is the largest distance.</summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane, out double maximumDeviation)
        {
            var p = points.ToList(); plane = Unset; maximumDeviation = 0;
            if (p.Count < 3) return PlaneFitResult.Failure;
            var c = new Point3d(p.Average(q => q.X), p.Average(q => q.Y), p.Average(q => q.Z));
            var m = new double[3, 3];
            foreach (var q in p) { var d = new[] { q.X - c.X, q.Y - c.Y, q.Z - c.Z }; for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i, j] += d[i] * d[j]; }
            var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 50; sweep++)
                for (int i = 0; i < 2; i++) for (int j = i + 1; j < 3; j++)
                {
                    if (Math.Abs(m[i, j]) < 1e-18) continue;
                    double th = 0.5 * Math.Atan2(2 * m[i, j], m[j, j] - m[i, i]), cs = Math.Cos(th), sn = Math.Sin(th);
                    for (int k = 0; k < 3; k++) { double a = m[k, i], b = m[k, j]; m[k, i] = cs * a - sn * b; m[k, j] = sn * a + cs * b; }
                    for (int k = 0; k < 3; k++) { double a = m[i, k], b = m[j, k]; m[i, k] = cs * a - sn * b; m[j, k] = sn * a + cs * b; }
                    for (int k = 0; k < 3; k++) { double a = v[k, i], b = v[k, j]; v[k, i] = cs * a - sn * b; v[k, j] = sn * a + cs * b; }
                }
            int s = 0; for (int i = 1; i < 3; i++) if (m[i, i] < m[s, s]) s = i;
            var n = new Vector3d(v[0, s], v[1, s], v[2, s]);
            if (!n.Unitize()) return PlaneFitResult.Failure;
            plane = new Plane(c, n); var pl = plane;
            maximumDeviation = p.Max(q => Math.Abs(pl.DistanceTo(q)));
            return PlaneFitResult.Success;
        }
        /// <summary>
        /// Checks only the origin and the length of XAxis, unlike RhinoCommon, whose Plane.IsValid
        /// also checks YAxis and ZAxis and that the three axes form an orthonormal frame, so a
        /// skewed or degenerate plane can pass here.
        /// </summary>
        public bool IsValid => Origin.IsValid && XAxis.IsValid && Math.Abs(XAxis.Length - 1) < 1e-6;
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;
        public bool ClosestParameter(Point3d p, out double s, out double t)
        {
            var d = p - Origin; s = d * XAxis; t = d * YAxis; return true;
        }
        public Point3d ClosestPoint(Point3d p) { ClosestParameter(p, out double s, out double t); return PointAt(s, t); }
        public double DistanceTo(Point3d p) => (p - Origin) * ZAxis;
        public bool RemapToPlaneSpace(Point3d p, out Point3d local)
        {
            var d = p - Origin; local = new Point3d(d * XAxis, d * YAxis, d * ZAxis); return true;
        }
        public bool Transform(Transform x)
        {
            var o = x * Origin; var px = x * (Origin + XAxis); var py = x * (Origin + YAxis);
            this = new Plane(o, px - o, py - o); return true;
        }
        public void Flip() { var t = XAxis; XAxis = YAxis; YAxis = t; ZAxis = -ZAxis; }
        public bool Rotate(double angle, Vector3d axis) => Rotate(angle, axis, Origin);
        public bool Rotate(double angle, Vector3d axis, Point3d center)
        {
            var r = Geometry.Transform.Rotation(angle, axis, center);
            Origin = r * Origin; XAxis = r * XAxis; YAxis = r * YAxis; ZAxis = r * ZAxis; return true;
        }
    }

    public struct BoundingBox
    {
        public Point3d Min, Max;
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        { Min = new Point3d(minX, minY, minZ); Max = new Point3d(maxX, maxY, maxZ); }
        public BoundingBox(IEnumerable<Point3d> pts)
        {
            this = Empty;
            foreach (var p in pts) Union(p);
        }
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        /// <summary>
        /// Unset here is the same as Empty, with corners (1,0,0) and (-1,0,0), unlike RhinoCommon,
        /// whose BoundingBox.Unset has both corners at Point3d.Unset.
        /// </summary>
        public static BoundingBox Unset => Empty;
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z && Min.IsValid && Max.IsValid;
        public Point3d Center => (Min + Max) * 0.5;
        public Vector3d Diagonal => Max - Min;
        public double Area
        {
            get { var d = Diagonal; return 2 * (d.X * d.Y + d.Y * d.Z + d.Z * d.X); }
        }
        public double Volume { get { var d = Diagonal; return d.X * d.Y * d.Z; } }
        public void Union(Point3d p)
        {
            if (!IsValid) { Min = p; Max = p; return; }
            Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }
        public void Union(BoundingBox b)
        {
            if (!b.IsValid) return;
            if (!IsValid) { this = b; return; }
            Union(b.Min); Union(b.Max);
        }
        public static BoundingBox Union(BoundingBox a, BoundingBox b) { var r = a; r.Union(b); return r; }
        public void Inflate(double d) { Inflate(d, d, d); }
        public void Inflate(double x, double y, double z)
        {
            if (!IsValid) return;
            Min = new Point3d(Min.X - x, Min.Y - y, Min.Z - z); Max = new Point3d(Max.X + x, Max.Y + y, Max.Z + z);
        }
        public bool Contains(Point3d p) => Contains(p, false);
        public bool Contains(Point3d p, bool strict) => strict
            ? p.X > Min.X && p.X < Max.X && p.Y > Min.Y && p.Y < Max.Y && p.Z > Min.Z && p.Z < Max.Z
            : p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z;
        public bool Contains(BoundingBox b) => Contains(b.Min) && Contains(b.Max);
        public Point3d[] GetCorners()
        {
            var a = Min; var b = Max;
            return new[] { new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z),
                           new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(b.X, b.Y, b.Z), new Point3d(a.X, b.Y, b.Z) };
        }
        public bool Transform(Transform x)
        {
            if (!IsValid) return false;
            this = new BoundingBox(GetCorners().Select(p => x * p)); return true;
        }
        public Point3d ClosestPoint(Point3d p) => new Point3d(RhinoMath.Clamp(p.X, Min.X, Max.X), RhinoMath.Clamp(p.Y, Min.Y, Max.Y), RhinoMath.Clamp(p.Z, Min.Z, Max.Z));
        public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
        {
            var r = new BoundingBox(new Point3d(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z)),
                                    new Point3d(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z)));
            return r.IsValid ? r : Empty;
        }
        public override string ToString() => Min + " - " + Max;
    }

    /// <summary>4x4 row-major transform.</summary>
    public struct Transform
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;
        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };
        /// <summary>
        /// Only M00 holds RhinoMath.UnsetValue and every other cell is zero, unlike RhinoCommon,
        /// whose Transform.Unset fills all sixteen cells with RhinoMath.UnsetValue.
        /// </summary>
        public static Transform Unset => new Transform { M00 = RhinoMath.UnsetValue };
        /// <summary>
        /// Looks only at M00, unlike RhinoCommon, whose Transform.IsValid rejects a matrix with any
        /// invalid number in any cell; here a NaN or unset value in another cell still counts as
        /// valid.
        /// </summary>
        public bool IsValid => RhinoMath.IsValidDouble(M00);
        public bool IsIdentity => this == Identity;
        public double this[int r, int c]
        {
            get { return Cells()[r * 4 + c]; }
            set { var a = Cells(); a[r * 4 + c] = value; FromCells(a); }
        }
        double[] Cells() => new[] { M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33 };
        void FromCells(double[] a)
        {
            M00 = a[0]; M01 = a[1]; M02 = a[2]; M03 = a[3]; M10 = a[4]; M11 = a[5]; M12 = a[6]; M13 = a[7];
            M20 = a[8]; M21 = a[9]; M22 = a[10]; M23 = a[11]; M30 = a[12]; M31 = a[13]; M32 = a[14]; M33 = a[15];
        }
        public static Transform Translation(Vector3d v) { var t = Identity; t.M03 = v.X; t.M13 = v.Y; t.M23 = v.Z; return t; }
        public static Transform Translation(double x, double y, double z) => Translation(new Vector3d(x, y, z));
        public static Transform Scale(Point3d anchor, double s) => Scale(new Plane(anchor, Vector3d.XAxis, Vector3d.YAxis), s, s, s);
        public static Transform Scale(Plane plane, double sx, double sy, double sz)
        {
            var toW = PlaneToPlane(Plane.WorldXY, plane);
            var fromW = PlaneToPlane(plane, Plane.WorldXY);
            var s = Identity; s.M00 = sx; s.M11 = sy; s.M22 = sz;
            return toW * s * fromW;
        }
        public static Transform Rotation(double angle, Point3d center) => Rotation(angle, Vector3d.ZAxis, center);
        public static Transform Rotation(double angle, Vector3d axis, Point3d center)
        {
            var a = axis; a.Unitize();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = Identity;
            r.M00 = t * a.X * a.X + c; r.M01 = t * a.X * a.Y - s * a.Z; r.M02 = t * a.X * a.Z + s * a.Y;
            r.M10 = t * a.X * a.Y + s * a.Z; r.M11 = t * a.Y * a.Y + c; r.M12 = t * a.Y * a.Z - s * a.X;
            r.M20 = t * a.X * a.Z - s * a.Y; r.M21 = t * a.Y * a.Z + s * a.X; r.M22 = t * a.Z * a.Z + c;
            return Translation(new Vector3d(center)) * r * Translation(-new Vector3d(center));
        }
        public static Transform Rotation(Vector3d from, Vector3d to, Point3d center)
        {
            var a = from; a.Unitize(); var b = to; b.Unitize();
            var axis = Vector3d.CrossProduct(a, b);
            double ang = Vector3d.VectorAngle(a, b);
            if (axis.Length < 1e-12)
            {
                if (ang < 1e-9) return Identity;
                axis = Math.Abs(a.Z) < 0.9 ? Vector3d.CrossProduct(a, Vector3d.ZAxis) : Vector3d.CrossProduct(a, Vector3d.XAxis);
            }
            return Rotation(ang, axis, center);
        }
        public static Transform Mirror(Plane p)
        {
            var n = p.ZAxis; var o = new Vector3d(p.Origin);
            var m = Identity;
            m.M00 = 1 - 2 * n.X * n.X; m.M01 = -2 * n.X * n.Y; m.M02 = -2 * n.X * n.Z;
            m.M10 = -2 * n.Y * n.X; m.M11 = 1 - 2 * n.Y * n.Y; m.M12 = -2 * n.Y * n.Z;
            m.M20 = -2 * n.Z * n.X; m.M21 = -2 * n.Z * n.Y; m.M22 = 1 - 2 * n.Z * n.Z;
            return Translation(o) * m * Translation(-o);
        }
        public static Transform Mirror(Point3d origin, Vector3d normal) => Mirror(new Plane(origin, normal));
        /// <summary>Maps points expressed in plane a onto the same coordinates in plane b.</summary>
        public static Transform PlaneToPlane(Plane a, Plane b)
        {
            // world -> a-local
            var toLocal = Identity;
            toLocal.M00 = a.XAxis.X; toLocal.M01 = a.XAxis.Y; toLocal.M02 = a.XAxis.Z;
            toLocal.M10 = a.YAxis.X; toLocal.M11 = a.YAxis.Y; toLocal.M12 = a.YAxis.Z;
            toLocal.M20 = a.ZAxis.X; toLocal.M21 = a.ZAxis.Y; toLocal.M22 = a.ZAxis.Z;
            toLocal = toLocal * Translation(-new Vector3d(a.Origin));
            var toWorld = Identity;
            toWorld.M00 = b.XAxis.X; toWorld.M10 = b.XAxis.Y; toWorld.M20 = b.XAxis.Z;
            toWorld.M01 = b.YAxis.X; toWorld.M11 = b.YAxis.Y; toWorld.M21 = b.YAxis.Z;
            toWorld.M02 = b.ZAxis.X; toWorld.M12 = b.ZAxis.Y; toWorld.M22 = b.ZAxis.Z;
            toWorld = Translation(new Vector3d(b.Origin)) * toWorld;
            return toWorld * toLocal;
        }
        public static Transform PlanarProjection(Plane p)
        {
            var n = p.ZAxis; var m = Identity;
            m.M00 = 1 - n.X * n.X; m.M01 = -n.X * n.Y; m.M02 = -n.X * n.Z;
            m.M10 = -n.Y * n.X; m.M11 = 1 - n.Y * n.Y; m.M12 = -n.Y * n.Z;
            m.M20 = -n.Z * n.X; m.M21 = -n.Z * n.Y; m.M22 = 1 - n.Z * n.Z;
            var o = new Vector3d(p.Origin);
            return Translation(o) * m * Translation(-o);
        }
        public bool TryGetInverse(out Transform inv) { inv = Invert(this); return inv.IsValid; }
        static Transform Invert(Transform t)
        {
            var a = t.Cells(); var inv = new double[16];
            var m = new double[4, 8];
            for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) m[r, c] = a[r * 4 + c]; m[r, 4 + r] = 1; }
            for (int c = 0; c < 4; c++)
            {
                int piv = c; for (int r = c + 1; r < 4; r++) if (Math.Abs(m[r, c]) > Math.Abs(m[piv, c])) piv = r;
                if (Math.Abs(m[piv, c]) < 1e-14) return Unset;
                for (int k = 0; k < 8; k++) { var tmp = m[c, k]; m[c, k] = m[piv, k]; m[piv, k] = tmp; }
                double d = m[c, c]; for (int k = 0; k < 8; k++) m[c, k] /= d;
                for (int r = 0; r < 4; r++) if (r != c) { double f = m[r, c]; for (int k = 0; k < 8; k++) m[r, k] -= f * m[c, k]; }
            }
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) inv[r * 4 + c] = m[r, 4 + c];
            var res = new Transform(); res.FromCells(inv); return res;
        }
        public static Transform operator *(Transform a, Transform b)
        {
            var x = a.Cells(); var y = b.Cells(); var r = new double[16];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { double s = 0; for (int k = 0; k < 4; k++) s += x[i * 4 + k] * y[k * 4 + j]; r[i * 4 + j] = s; }
            var t = new Transform(); t.FromCells(r); return t;
        }
        public static Point3d operator *(Transform m, Point3d p)
        {
            double x = m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03;
            double y = m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13;
            double z = m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23;
            double w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
            return w != 0 && w != 1 ? new Point3d(x / w, y / w, z / w) : new Point3d(x, y, z);
        }
        public static Vector3d operator *(Transform m, Vector3d v) =>
            new Vector3d(m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z, m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z, m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);
        public static bool operator ==(Transform a, Transform b) => a.Cells().SequenceEqual(b.Cells());
        public static bool operator !=(Transform a, Transform b) => !(a == b);
        public override bool Equals(object o) => o is Transform t && this == t;
        public override int GetHashCode() => M00.GetHashCode() ^ M11.GetHashCode();
        /// <summary>Uniform scale factor of the linear part (cube root of the determinant).</summary>
        internal double ScaleFactor
        {
            get
            {
                double det = M00 * (M11 * M22 - M12 * M21) - M01 * (M10 * M22 - M12 * M20) + M02 * (M10 * M21 - M11 * M20);
                return Math.Pow(Math.Abs(det), 1.0 / 3.0);
            }
        }
    }

    public struct Circle
    {
        public Plane Plane;
        public double Radius;
        public Circle(double radius) : this(Plane.WorldXY, radius) { }
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Circle(Point3d center, double radius) { Plane = Plane.WorldXY; Plane.Origin = center; Radius = radius; }
        public Circle(Plane plane, Point3d center, double radius) { Plane = plane; Plane.Origin = center; Radius = radius; }
        public Point3d Center { get => Plane.Origin; set => Plane.Origin = value; }
        public Vector3d Normal => Plane.ZAxis;
        public double Diameter => 2 * Radius;
        public bool IsValid => Radius > 0 && Plane.IsValid;
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public Vector3d TangentAt(double t) { var v = Plane.XAxis * -Math.Sin(t) + Plane.YAxis * Math.Cos(t); return v; }
        public bool ClosestParameter(Point3d p, out double t)
        {
            Plane.ClosestParameter(p, out double u, out double v);
            t = Math.Atan2(v, u); if (t < 0) t += 2 * Math.PI; return true;
        }
        public Point3d ClosestPoint(Point3d p) { ClosestParameter(p, out double t); return PointAt(t); }
        public BoundingBox BoundingBox => new ArcCurve(this).GetBoundingBox(true);
        /// <summary>The plane's axes carried by the transform; the radius by their mean stretch (exact when the transform is a similarity in the plane: a planar projection keeps the in-plane radius).</summary>
        public bool Transform(Transform x) => Arc.Map(ref Plane, ref Radius, x);
        public NurbsCurve ToNurbsCurve() => new ArcCurve(this).ToNurbsCurve();
        /// <summary>Least-squares circle: best plane of the points, then the algebraic (Kåsa) circle fit in it.</summary>
        public static bool TryFitCircleToPoints(IEnumerable<Point3d> points, out Circle circle)
        {
            circle = default; var p = points.ToList();
            if (p.Count < 3 || Plane.FitPlaneToPoints(p, out Plane pl) == PlaneFitResult.Failure) return false;
            // Solve x^2 + y^2 + D x + E y + F = 0 in the plane by normal equations.
            var m = new double[3, 4];
            foreach (var q in p)
            {
                pl.ClosestParameter(q, out double x, out double y);
                var r = new[] { x, y, 1.0 }; double b = -(x * x + y * y);
                for (int i = 0; i < 3; i++) { for (int j = 0; j < 3; j++) m[i, j] += r[i] * r[j]; m[i, 3] += r[i] * b; }
            }
            for (int c = 0; c < 3; c++)
            {
                int piv = c; for (int r = c + 1; r < 3; r++) if (Math.Abs(m[r, c]) > Math.Abs(m[piv, c])) piv = r;
                if (Math.Abs(m[piv, c]) < 1e-300) return false;
                for (int k = 0; k < 4; k++) { var t = m[c, k]; m[c, k] = m[piv, k]; m[piv, k] = t; }
                for (int r = 0; r < 3; r++) if (r != c) { double f = m[r, c] / m[c, c]; for (int k = 0; k < 4; k++) m[r, k] -= f * m[c, k]; }
            }
            double D = m[0, 3] / m[0, 0], E = m[1, 3] / m[1, 1], F = m[2, 3] / m[2, 2];
            double cx = -D / 2, cy = -E / 2, rr = cx * cx + cy * cy - F;
            if (!(rr > 0)) return false;
            var cpl = pl; cpl.Origin = pl.PointAt(cx, cy);
            circle = new Circle(cpl, Math.Sqrt(rr)); return true;
        }
    }

    public struct Arc
    {
        public Plane Plane;
        public double Radius;
        public Interval AngleDomain;
        public Arc(Plane plane, double radius, double angleRadians) { Plane = plane; Radius = radius; AngleDomain = new Interval(0, angleRadians); }
        public Arc(Circle c, double angleRadians) : this(c.Plane, c.Radius, angleRadians) { }
        public Arc(Circle c, Interval angles) { Plane = c.Plane; Radius = c.Radius; AngleDomain = angles; }
        public Arc(Point3d start, Point3d mid, Point3d end)
        {
            this = default;
            // Circle through three points, in their plane.
            var a = mid - start; var b = end - start;
            var n = Vector3d.CrossProduct(a, b);
            double nn = n.SquareLength;
            if (nn < 1e-24) { Radius = 0; return; }
            var center = start + (Vector3d.CrossProduct(n, a) * b.SquareLength + Vector3d.CrossProduct(b, n) * a.SquareLength) / (2 * nn);
            Radius = center.DistanceTo(start);
            var pl = new Plane(center, start - center, Vector3d.CrossProduct(n, start - center));
            Plane = pl;
            double angEnd = AngleOf(pl, end);
            AngleDomain = new Interval(0, angEnd);
        }
        public Arc(Point3d start, Vector3d tangent, Point3d end)
        {
            this = default;
            var chord = end - start; var t = tangent; t.Unitize();
            var n = Vector3d.CrossProduct(t, chord);
            if (n.Length < 1e-12) { Radius = 0; return; }
            var toC = Vector3d.CrossProduct(n, t); toC.Unitize();
            double r = chord.SquareLength / (2 * (chord * toC));
            var center = start + toC * r;
            Radius = Math.Abs(r);
            Plane = new Plane(center, start - center, t);
            AngleDomain = new Interval(0, AngleOf(Plane, end));
        }
        static double AngleOf(Plane pl, Point3d p)
        {
            pl.ClosestParameter(p, out double u, out double v);
            double a = Math.Atan2(v, u); if (a <= 1e-12) a += 2 * Math.PI; return a;
        }
        public bool IsValid => Radius > 0 && AngleDomain.Length > 0;
        public Point3d Center { get => Plane.Origin; set => Plane.Origin = value; }
        public double Angle => AngleDomain.Length;
        public double Length => Radius * Angle;
        public double Diameter => Radius * 2;
        public bool IsCircle => Math.Abs(Angle - 2 * Math.PI) < 1e-9;
        public Point3d StartPoint => PointAt(AngleDomain.T0);
        public Point3d EndPoint => PointAt(AngleDomain.T1);
        public Point3d MidPoint => PointAt(AngleDomain.Mid);
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public Vector3d TangentAt(double t) { var v = Plane.XAxis * -Math.Sin(t) + Plane.YAxis * Math.Cos(t); v.Unitize(); return v; }
        public double ClosestParameter(Point3d p)
        {
            Plane.ClosestParameter(p, out double u, out double v);
            double a = Math.Atan2(v, u);
            while (a < AngleDomain.T0) a += 2 * Math.PI;
            while (a > AngleDomain.T0 + 2 * Math.PI) a -= 2 * Math.PI;
            if (a <= AngleDomain.T1) return a;
            double dEnd = a - AngleDomain.T1, dStart = AngleDomain.T0 + 2 * Math.PI - a;
            return dEnd < dStart ? AngleDomain.T1 : AngleDomain.T0;
        }
        public Point3d ClosestPoint(Point3d p) => PointAt(ClosestParameter(p));
        public BoundingBox BoundingBox() => new ArcCurve(this).GetBoundingBox(true);
        public bool Transform(Transform x) => Map(ref Plane, ref Radius, x);
        internal static bool Map(ref Plane pl, ref double radius, Transform x)
        {
            var u = x * pl.XAxis; var v = x * pl.YAxis; double a = u.Length, b = v.Length;
            if (a < 1e-12 || b < 1e-12) return false;
            pl = new Plane(x * pl.Origin, u, v); radius *= (a + b) / 2; return true;
        }
        /// <summary>Whether the transform is a similarity in the arc's plane (the arc stays an arc).</summary>
        internal bool IsSimilarIn(Transform x)
        {
            var u = x * Plane.XAxis; var v = x * Plane.YAxis; double a = u.Length, b = v.Length;
            return a > 1e-12 && Math.Abs(a - b) <= 1e-9 * a && Math.Abs(u * v) <= 1e-9 * a * b && x.M30 == 0 && x.M31 == 0 && x.M32 == 0;
        }
        public void Reverse() { Plane = new Plane(Plane.Origin, Plane.XAxis, -Plane.YAxis); AngleDomain = new Interval(-AngleDomain.T1, -AngleDomain.T0); }
        public NurbsCurve ToNurbsCurve() => new ArcCurve(this).ToNurbsCurve();
    }

    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(int capacity) : base(capacity) { }
        public Polyline(IEnumerable<Point3d> pts) : base(pts) { }
        public bool IsValid => Count >= 2;
        public bool IsClosed => Count >= 3 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;
        public int SegmentCount => Math.Max(0, Count - 1);
        public double Length { get { double l = 0; for (int i = 1; i < Count; i++) l += this[i - 1].DistanceTo(this[i]); return l; } }
        public Point3d First => this[0];
        public Point3d Last => this[Count - 1];
        public Line SegmentAt(int i) => new Line(this[i], this[i + 1]);
        public Line[] GetSegments() { var r = new Line[SegmentCount]; for (int i = 0; i < r.Length; i++) r[i] = SegmentAt(i); return r; }
        public Point3d PointAt(double t)
        {
            if (Count == 0) return Point3d.Unset;
            int i = (int)Math.Floor(t); if (i < 0) i = 0; if (i >= Count - 1) return i >= Count - 1 && t >= Count - 1 ? Last : this[Math.Max(0, Count - 2)];
            return SegmentAt(i).PointAt(t - i);
        }
        public Point3d CenterPoint()
        {
            if (Count == 0) return Point3d.Unset;
            double l = 0; var s = new Vector3d();
            for (int i = 1; i < Count; i++) { double d = this[i - 1].DistanceTo(this[i]); s += new Vector3d((this[i - 1] + this[i]) * 0.5) * d; l += d; }
            return l > 0 ? (Point3d)(s / l) : this[0];
        }
        public double ClosestParameter(Point3d p)
        {
            double best = double.MaxValue, bt = 0;
            for (int i = 0; i < SegmentCount; i++)
            {
                var ln = SegmentAt(i); double t = RhinoMath.Clamp(ln.ClosestParameter(p), 0, 1);
                double d = ln.PointAt(t).DistanceTo(p); if (d < best) { best = d; bt = i + t; }
            }
            return bt;
        }
        public Point3d ClosestPoint(Point3d p) => PointAt(ClosestParameter(p));
        public BoundingBox BoundingBox => new BoundingBox(this);
        public bool Transform(Transform x) { for (int i = 0; i < Count; i++) this[i] = x * this[i]; return true; }
        public Polyline Duplicate() => new Polyline(this);
        public int DeleteShortSegments(double tol)
        {
            int n = 0;
            for (int i = Count - 1; i > 0; i--) if (this[i].DistanceTo(this[i - 1]) <= tol && Count > 2) { RemoveAt(i == Count - 1 ? i - 1 : i); n++; }
            return n;
        }
        /// <summary>Removes inner vertices where the polyline runs on straight within the angle; with includeSeam also the start/end vertex of a closed one.</summary>
        public int MergeColinearSegments(double angleTolerance, bool includeSeam)
        {
            int removed = 0; bool closed = IsClosed;
            for (int i = Count - 2; i >= 1; i--)
            {
                var a = this[i] - this[i - 1]; var b = this[i + 1] - this[i];
                double ang = Vector3d.VectorAngle(a, b);
                if (ang != RhinoMath.UnsetValue && ang <= angleTolerance) { RemoveAt(i); removed++; }
            }
            if (includeSeam && closed && Count > 4)
            {
                var a = this[Count - 1] - this[Count - 2]; var b = this[1] - this[0];
                double ang = Vector3d.VectorAngle(a, b);
                if (ang != RhinoMath.UnsetValue && ang <= angleTolerance) { RemoveAt(Count - 1); RemoveAt(0); Add(this[0]); removed++; }
            }
            return removed;
        }
        public NurbsCurve ToNurbsCurve() => new PolylineCurve(this).ToNurbsCurve();
    }
}

namespace Rhino.Geometry
{
    public struct Rectangle3d
    {
        public Plane Plane;
        public Interval X, Y;
        public Rectangle3d(Plane plane, Interval x, Interval y) { Plane = plane; X = x; Y = y; }
        public Rectangle3d(Plane plane, double width, double height) : this(plane, new Interval(0, width), new Interval(0, height)) { }
        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
        {
            Plane = plane; plane.ClosestParameter(cornerA, out double x0, out double y0); plane.ClosestParameter(cornerB, out double x1, out double y1);
            X = new Interval(x0, x1); Y = new Interval(y0, y1);
        }
        public double Width => Math.Abs(X.Length);
        public double Height => Math.Abs(Y.Length);
        public double Area => Width * Height;
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid;
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid);
        /// <summary>Corners 0..3 counter-clockwise in the plane from (X.T0, Y.T0).</summary>
        public Point3d Corner(int i) => i == 0 ? Plane.PointAt(X.T0, Y.T0) : i == 1 ? Plane.PointAt(X.T1, Y.T0) : i == 2 ? Plane.PointAt(X.T1, Y.T1) : Plane.PointAt(X.T0, Y.T1);
        public Polyline ToPolyline() => new Polyline { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) };
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(ToPolyline());
        public BoundingBox BoundingBox => new BoundingBox(ToPolyline());
    }
}
