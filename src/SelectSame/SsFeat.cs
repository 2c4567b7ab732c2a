/*
 * The features select-same compares, read from an item (one object, or a group taken as one).
 * Area, radius, text, block and linetype are read straight from the geometry and attributes, and a
 * negative value or false means the item has no such property. The shape is built once per item
 * (EnsureShape) and depends on its kind:
 *  - curves: count, closed or open, total length, and the curves laid flat in their own plane
 *    with the origin at an anchor (the area centroid of the largest closed curve, else the mean of
 *    points spread evenly along the curves), plus those points and their sorted distances from
 *    the anchor, which do not change when the shape turns;
 *  - polysurfaces and extrusions: face, edge and vertex counts, area, volume, total edge length;
 *  - blocks: the definition, the scale along each axis and whether it is mirrored;
 *  - texts and dots: content, height, font;  points: all alike;  anything else: type and box.
 * SameShape first rejects on the cheap numbers, then, for planar curves, looks for a turn (and,
 * when allowed, a mirror) about the anchor that lays one item's points onto the other's curves and
 * back within the tolerance: turns are seeded from the points farthest from the anchor and refined
 * by a few least-squares fits of the points to the lines touching the other curves at their
 * closest points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Acute.Cmd.SelectSame
{
    public static class SsFeat
    {
        const int KCurves = 1, KSolid = 2, KBlock = 3, KText = 4, KPoint = 5, KOther = 6;
        /// <summary>Points spread along a curve item, in all; each curve gets at least 8.</summary>
        const int NSamples = 96;

        // ── 形状 ──
        public static void EnsureShape(SsItem it, double tol)
        {
            if (it == null || it.ShapeDone) return;
            it.ShapeDone = true;
            try { it.Shape = Build(it, Math.Max(tol, 1e-9)); }
            catch { it.Shape = null; }
        }

        static SsShape Build(SsItem it, double tol)
        {
            if (it.IsCurveItem) return CurveShape(it.Curves, tol);
            var rep = it.Rep;
            if (rep == null || rep.Geometry == null) return null;
            var g = rep.Geometry;
            var sh = new SsShape { Type = rep.ObjectType, Dims = SortedDims(g.GetBoundingBox(true)) };
            Brep b = g as Brep;
            if (b == null && g is Extrusion ex) b = ex.ToBrep();
            if (b != null)
            {
                sh.Kind = KSolid;
                sh.NF = b.Faces.Count; sh.NE = b.Edges.Count; sh.NV = b.Vertices.Count;
                var amp = AreaMassProperties.Compute(b);
                sh.Area = amp != null ? amp.Area : -1;
                var vmp = b.IsSolid ? VolumeMassProperties.Compute(b) : null;
                sh.Volume = vmp != null ? Math.Abs(vmp.Volume) : 0;
                sh.Len = (b.DuplicateEdgeCurves() ?? new Curve[0]).Sum(c => c.GetLength());
                return sh;
            }
            if (rep is InstanceObject io && io.InstanceDefinition != null)
            {
                sh.Kind = KBlock;
                sh.BlockDef = io.InstanceDefinition.Index;
                var x = io.InstanceXform;
                sh.Scale = new[] {
                    Math.Sqrt(x.M00 * x.M00 + x.M10 * x.M10 + x.M20 * x.M20),
                    Math.Sqrt(x.M01 * x.M01 + x.M11 * x.M11 + x.M21 * x.M21),
                    Math.Sqrt(x.M02 * x.M02 + x.M12 * x.M12 + x.M22 * x.M22) };
                double det = x.M00 * (x.M11 * x.M22 - x.M12 * x.M21) - x.M01 * (x.M10 * x.M22 - x.M12 * x.M20) + x.M02 * (x.M10 * x.M21 - x.M11 * x.M20);
                sh.Mirrored = det < 0;
                return sh;
            }
            string t, f; double h;
            if (TextOf(rep, out t, out h, out f)) { sh.Kind = KText; sh.Text = t; sh.TextH = h; sh.Font = f; return sh; }
            if (g is Point) { sh.Kind = KPoint; return sh; }
            if (g is Mesh) return null;                       // 网格不比形状
            sh.Kind = KOther;
            return sh;
        }

        static SsShape CurveShape(List<Curve> curves, double tol)
        {
            var sh = new SsShape { Kind = KCurves, Type = ObjectType.Curve, NCurves = curves.Count };
            sh.AllClosed = curves.All(c => c.IsClosed);
            var lens = curves.Select(c => c.GetLength()).ToList();
            sh.Len = lens.Sum();
            if (sh.Len <= 0) return null;
            sh.Radius = -1;
            if (curves.Count == 1) { Circle ci; if (curves[0].TryGetCircle(out ci, tol)) sh.Radius = ci.Radius; }

            // 沿曲线均匀取点(世界坐标)
            var world = new List<Point3d>();
            for (int i = 0; i < curves.Count; i++)
            {
                int n = Math.Max(8, (int)Math.Round(NSamples * lens[i] / sh.Len));
                bool closed = curves[i].IsClosed;
                for (int k = 0; k < n + (closed ? 0 : 1); k++)
                {
                    var p = curves[i].PointAtNormalizedLength((double)k / n);
                    if (p.IsValid) world.Add(p);
                }
            }
            if (world.Count < 2) return null;

            // 锚点：最大闭合曲线的面积形心，没有就取点的平均
            Point3d anchor = Point3d.Unset; double big = 0;
            foreach (var c in curves)
            {
                if (!c.IsClosed) continue;
                var amp = AreaMassProperties.Compute(c);
                if (amp != null && amp.Area > big) { big = amp.Area; anchor = amp.Centroid; }
            }
            if (!anchor.IsValid) anchor = new Point3d(world.Average(p => p.X), world.Average(p => p.Y), world.Average(p => p.Z));

            Plane pl;
            bool planar = PlaneOf(curves, world, anchor, tol, out pl);
            sh.HasAnchor = true;
            sh.Anchor = anchor;
            if (!planar) pl = new Plane(anchor, Vector3d.XAxis, Vector3d.YAxis);   // 不共面：只按平移比
            var toFlat = Transform.PlaneToPlane(pl, Plane.WorldXY);
            sh.Flat = new List<Curve>();
            foreach (var c in curves) { var d = c.DuplicateCurve(); d.Transform(toFlat); sh.Flat.Add(d); }
            sh.Samples = world.Select(p => { var q = toFlat * p; return planar ? new Point3d(q.X, q.Y, 0) : q; }).ToList();
            sh.Radial = sh.Samples.Select(p => p.DistanceTo(Point3d.Origin)).OrderBy(r => r).ToArray();
            sh.Dims = SortedDims(new BoundingBox(sh.Samples));
            return sh;
        }

        /// <summary>
        /// The plane all curves lie in, through the anchor, its normal pointing the same way
        /// whatever way the curves run (world XY when flat in XY). A straight item gets a plane
        /// holding its line.
        /// </summary>
        static bool PlaneOf(List<Curve> curves, List<Point3d> pts, Point3d anchor, double tol, out Plane pl)
        {
            pl = Plane.WorldXY;
            Vector3d n = Vector3d.Unset;
            Plane fit; double dev;
            if (Plane.FitPlaneToPoints(pts, out fit, out dev) == PlaneFitResult.Success && dev <= Math.Max(tol, 1e-6)) n = fit.ZAxis;
            else return false;
            // 共线：法向取垂直于这条线、最接近世界 Z 的方向
            var dir = pts[pts.Count - 1] - pts[0];
            double spread = pts.Max(p => ((p - pts[0]) - dir * (((p - pts[0]) * dir) / Math.Max(dir.SquareLength, 1e-300))).Length);
            if (spread <= Math.Max(tol, 1e-9) && dir.Length > 1e-12)
            {
                var u = dir; u.Unitize();
                var z = Math.Abs(u.Z) > 0.99 ? Vector3d.XAxis : Vector3d.ZAxis;
                n = z - u * (z * u);
            }
            if (!n.Unitize()) return false;
            if (Math.Abs(n.Z) > 1 - 1e-9) { pl = new Plane(new Point3d(anchor.X, anchor.Y, anchor.Z), Vector3d.XAxis, Vector3d.YAxis); return true; }
            if (n.Z < -1e-9 || (Math.Abs(n.Z) <= 1e-9 && (n.Y < -1e-9 || (Math.Abs(n.Y) <= 1e-9 && n.X < 0)))) n = -n;
            pl = new Plane(anchor, n);
            return true;
        }

        public static bool SameShape(SsItem s, SsItem c, double tol, bool mirror)
        {
            EnsureShape(s, tol);
            EnsureShape(c, tol);
            var a = s.Shape; var b = c.Shape;
            if (a == null || b == null || a.Kind != b.Kind) return false;
            switch (a.Kind)
            {
                case KCurves: return SameCurves(a, b, tol, mirror);
                case KSolid:
                    if (a.NF != b.NF || a.NE != b.NE || a.NV != b.NV) return false;
                    if (Math.Abs(a.Len - b.Len) > tol * Math.Max(1, a.NE)) return false;
                    if ((a.Area < 0) != (b.Area < 0)) return false;
                    if (a.Area >= 0 && Math.Abs(a.Area - b.Area) > tol * 4 * Math.Sqrt(Math.Max(a.Area, b.Area)) + 1e-9) return false;
                    return Math.Abs(a.Volume - b.Volume) <= tol * Math.Max(a.Area, b.Area) + 1e-9;
                case KBlock:
                    if (a.BlockDef != b.BlockDef) return false;
                    for (int i = 0; i < 3; i++) if (Math.Abs(a.Scale[i] - b.Scale[i]) > 1e-6 * Math.Max(1, Math.Abs(a.Scale[i]))) return false;
                    return mirror || a.Mirrored == b.Mirrored;
                case KText:
                    return string.Equals(a.Text, b.Text, StringComparison.Ordinal) && Math.Abs(a.TextH - b.TextH) <= tol
                        && string.Equals(a.Font, b.Font, StringComparison.OrdinalIgnoreCase);
                case KPoint: return true;
                default:
                    if (a.Type != b.Type) return false;
                    for (int i = 0; i < 3; i++) if (Math.Abs(a.Dims[i] - b.Dims[i]) > tol) return false;
                    return true;
            }
        }

        static bool SameCurves(SsShape a, SsShape b, double tol, bool mirror)
        {
            if (a.NCurves != b.NCurves || a.AllClosed != b.AllClosed) return false;
            if (Math.Abs(a.Len - b.Len) > 2 * tol * a.NCurves) return false;
            if ((a.Radius < 0) != (b.Radius < 0)) return false;
            if (a.Radius >= 0) return Math.Abs(a.Radius - b.Radius) <= tol;   // 单个整圆：半径相同就是同一形状
            // Point spacing: the same shape seen from two different starting points can differ
            // this much in any one sampled distance.
            double step = Math.Max(a.Len / Math.Max(1, a.Samples.Count), b.Len / Math.Max(1, b.Samples.Count));
            double slack = tol + step;
            if (Math.Abs(a.Radial[a.Radial.Length - 1] - b.Radial[b.Radial.Length - 1]) > slack) return false;
            if (Math.Abs(a.Radial[0] - b.Radial[0]) > slack) return false;
            if (Math.Abs(a.Radial.Average() - b.Radial.Average()) > slack) return false;
            bool turn = InPlane(a) && InPlane(b);
            if (!turn)
            {
                for (int i = 0; i < 3; i++) if (Math.Abs(a.Dims[i] - b.Dims[i]) > slack) return false;
                return Fits(a, b, 0, false, tol);          // 不共面：只能平移
            }
            foreach (bool flip in mirror ? new[] { false, true } : new[] { false })
                foreach (double ang in Seeds(a, b, flip, slack))
                    if (Fits(a, b, ang, flip, tol)) return true;
            return false;
        }

        /// <summary>
        /// Starting turns: the farthest point of a against every point of b about as far out,
        /// spread over the circle so at most 24 are tried.
        /// </summary>
        static IEnumerable<double> Seeds(SsShape a, SsShape b, bool flip, double slack)
        {
            var far = a.Samples.OrderByDescending(p => p.X * p.X + p.Y * p.Y).First();
            double rA = Math.Sqrt(far.X * far.X + far.Y * far.Y);
            double thA = Math.Atan2(far.Y, far.X);
            var angs = new List<double>();
            foreach (var q in b.Samples)
            {
                double y = flip ? -q.Y : q.Y;
                if (Math.Abs(Math.Sqrt(q.X * q.X + y * y) - rA) > slack) continue;
                angs.Add(Norm(thA - Math.Atan2(y, q.X)));
            }
            if (rA < 1e-9) angs.Add(0);
            angs.Sort();
            var seeds = new List<double>();
            foreach (double t in angs) if (seeds.Count == 0 || t - seeds[seeds.Count - 1] > 1e-3) seeds.Add(t);
            if (seeds.Count <= 24) return seeds;
            return Enumerable.Range(0, 24).Select(i => seeds[i * seeds.Count / 24]);
        }

        /// <summary>
        /// Turns b by ang (after mirroring y when flip), refines the turn and a small shift by
        /// least-squares fits of b's points to the lines touching a's curves at their closest
        /// points (a Gauss-Newton step on turn and shift, damped a little so a circle, which any
        /// turn fits, stays put), and accepts when every point of either lies within tol of the
        /// other's curves.
        /// </summary>
        static bool Fits(SsShape a, SsShape b, double ang, bool flip, double tol)
        {
            bool turn = InPlane(a) && InPlane(b);
            double tx = 0, ty = 0;
            Func<Point3d, Point3d> fwd = q =>
            {
                double y = flip ? -q.Y : q.Y, cs = Math.Cos(ang), sn = Math.Sin(ang);
                return new Point3d(cs * q.X - sn * y + tx, sn * q.X + cs * y + ty, q.Z);
            };
            for (int it = 0; it < 12 && turn; it++)
            {
                var m = new double[3, 3]; var r = new double[3];
                foreach (var q in b.Samples)
                {
                    var pq = fwd(q);
                    Vector3d tan;
                    var on = Closest(a.Flat, pq, out tan);
                    if (!on.IsValid) return false;
                    var nrm = new Vector3d(-tan.Y, tan.X, 0);
                    if (!nrm.Unitize()) { nrm = pq - on; nrm.Z = 0; if (!nrm.Unitize()) continue; }
                    double res = nrm.X * (pq.X - on.X) + nrm.Y * (pq.Y - on.Y);
                    double[] jac = { nrm.X * -pq.Y + nrm.Y * pq.X, nrm.X, nrm.Y };
                    for (int u = 0; u < 3; u++) { r[u] -= jac[u] * res; for (int v = 0; v < 3; v++) m[u, v] += jac[u] * jac[v]; }
                }
                double damp = 1e-9 * (m[0, 0] + m[1, 1] + m[2, 2] + 1);
                for (int u = 0; u < 3; u++) m[u, u] += damp;
                var x = Solve3(m, r);
                if (x == null) break;
                double cs = Math.Cos(x[0]), sn = Math.Sin(x[0]);
                double ntx = cs * tx - sn * ty + x[1], nty = sn * tx + cs * ty + x[2];
                ang = Norm(ang + x[0]); tx = ntx; ty = nty;
                if (Math.Abs(x[0]) < 1e-12 && Math.Abs(x[1]) + Math.Abs(x[2]) < 1e-10) break;
            }
            double lim = tol + 1e-9;
            Vector3d dummy;
            foreach (var q in b.Samples)
            {
                var pq = fwd(q);
                var on = Closest(a.Flat, pq, out dummy);
                if (!on.IsValid || on.DistanceTo(pq) > lim) return false;
            }
            // Back the other way: a's points moved into b's frame lie on b's curves.
            double ca = Math.Cos(-ang), sa = Math.Sin(-ang);
            foreach (var p in a.Samples)
            {
                double x = p.X - tx, y = p.Y - ty;
                double bx = ca * x - sa * y, by = sa * x + ca * y;
                var q = new Point3d(bx, flip ? -by : by, p.Z);
                var on = Closest(b.Flat, q, out dummy);
                if (!on.IsValid || on.DistanceTo(q) > lim) return false;
            }
            return true;
        }

        /// <summary>Solves the 3×3 system m·x = r by elimination with pivoting; null when singular.</summary>
        static double[] Solve3(double[,] m, double[] r)
        {
            var a = new double[3, 4];
            for (int i = 0; i < 3; i++) { for (int j = 0; j < 3; j++) a[i, j] = m[i, j]; a[i, 3] = r[i]; }
            for (int c = 0; c < 3; c++)
            {
                int piv = c;
                for (int i = c + 1; i < 3; i++) if (Math.Abs(a[i, c]) > Math.Abs(a[piv, c])) piv = i;
                if (Math.Abs(a[piv, c]) < 1e-300) return null;
                for (int j = 0; j < 4; j++) { double t = a[c, j]; a[c, j] = a[piv, j]; a[piv, j] = t; }
                for (int i = 0; i < 3; i++)
                {
                    if (i == c) continue;
                    double f = a[i, c] / a[c, c];
                    for (int j = c; j < 4; j++) a[i, j] -= f * a[c, j];
                }
            }
            return new[] { a[0, 3] / a[0, 0], a[1, 3] / a[1, 1], a[2, 3] / a[2, 2] };
        }

        /// <summary>Planar curve shapes are laid flat with every point at height 0; only they may turn.</summary>
        static bool InPlane(SsShape s) => s.Samples.All(p => p.Z == 0);

        /// <summary>The closest point on any of the curves, with the curve's direction there.</summary>
        static Point3d Closest(List<Curve> curves, Point3d p, out Vector3d tangent)
        {
            Point3d best = Point3d.Unset; double bd = double.MaxValue;
            tangent = Vector3d.Zero;
            foreach (var c in curves)
            {
                double t;
                if (!c.ClosestPoint(p, out t)) continue;
                var q = c.PointAt(t);
                double d = q.DistanceTo(p);
                if (d < bd) { bd = d; best = q; tangent = c.TangentAt(t); }
            }
            return best;
        }

        static double Norm(double a)
        {
            while (a > Math.PI) a -= 2 * Math.PI;
            while (a <= -Math.PI) a += 2 * Math.PI;
            return a;
        }

        static double[] SortedDims(BoundingBox bb)
        {
            if (!bb.IsValid) return new double[3];
            var d = new[] { bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y, bb.Max.Z - bb.Min.Z };
            Array.Sort(d);
            return d;
        }

        // ── 面积：闭合曲线围出的净面积(套在里面的孔扣掉)，或实体表面积；没有返回 -1 ──
        public static double Area(SsItem it)
        {
            if (it == null) return -1;
            if (it.IsCurveItem)
            {
                var rings = new List<Tuple<Curve, double>>();
                foreach (var c in it.Curves)
                {
                    if (!c.IsClosed || !c.IsPlanar()) continue;
                    var amp = AreaMassProperties.Compute(c);
                    if (amp != null && amp.Area > 0) rings.Add(Tuple.Create(c, amp.Area));
                }
                if (rings.Count == 0) return -1;
                rings = rings.OrderByDescending(r => r.Item2).ToList();
                double sum = 0;
                for (int i = 0; i < rings.Count; i++)
                {
                    // Nesting depth: odd depth is a hole in the ring around it.
                    int depth = 0;
                    Plane pl;
                    var p = rings[i].Item1.PointAtStart;
                    for (int j = 0; j < i; j++)
                        if (rings[j].Item1.TryGetPlane(out pl) && rings[j].Item1.Contains(p, pl, 1e-9) == PointContainment.Inside) depth++;
                    sum += depth % 2 == 0 ? rings[i].Item2 : -rings[i].Item2;
                }
                return sum;
            }
            var g = it.Rep == null ? null : it.Rep.Geometry;
            Brep b = g as Brep;
            if (b == null && g is Extrusion ex) b = ex.ToBrep();
            if (b == null) return -1;
            var m = AreaMassProperties.Compute(b);
            return m != null ? m.Area : -1;
        }

        // ── 半径：单条圆或圆弧的半径；一组曲线都是同一半径的圆弧时取它；否则 -1 ──
        public static double Radius(SsItem it, double tol)
        {
            if (it == null || it.Curves.Count == 0 || !it.IsCurveItem) return -1;
            double r = -1;
            foreach (var c in it.Curves)
            {
                double rc = -1;
                Circle ci; Arc ar;
                if (c.TryGetCircle(out ci, tol)) rc = ci.Radius;
                else if (c.TryGetArc(out ar, tol)) rc = ar.Radius;
                if (rc < 0) return -1;
                if (r >= 0 && Math.Abs(rc - r) > tol) return -1;
                if (r < 0) r = rc;
            }
            return r;
        }

        // ── 文字：文字/标注的内容、字高、字体；文字点的内容、字号、字体 ──
        public static bool TextOf(RhinoObject o, out string text, out double height, out string font)
        {
            text = null; height = 0; font = null;
            if (o == null) return false;
            if (o.Geometry is AnnotationBase a)
            {
                text = a.PlainText ?? "";
                height = a.TextHeight;
                font = a.Font != null ? a.Font.FamilyName : "";
                return true;
            }
            if (o.Geometry is TextDot d)
            {
                text = d.Text ?? "";
                height = d.FontHeight;
                font = d.FontFace ?? "";
                return true;
            }
            return false;
        }

        // ── 块：块定义的序号，不是块返回 -1 ──
        public static int BlockDef(RhinoObject o)
        {
            var io = o as InstanceObject;
            return io != null && io.InstanceDefinition != null ? io.InstanceDefinition.Index : -1;
        }

        // ── 线型：物件实际用的线型序号(随层的取图层的) ──
        public static int Linetype(RhinoDoc doc, RhinoObject o)
        {
            var at = o.Attributes;
            if (at.LinetypeSource == ObjectLinetypeSource.LinetypeFromObject) return at.LinetypeIndex;
            var lay = doc.Layers.FindIndex(at.LayerIndex);
            return lay != null ? lay.LinetypeIndex : -1;
        }
    }
}
