/*
 * Computes fillet arcs in a plane, together with the trimmed pieces of the curves they join. Solve
 * handles two straight lines with a closed-form quadratic. SolveCurves handles general planar
 * curves: it moves them into their fitted plane's XY coordinates, samples for each curve the locus
 * of centres of circles that touch it and pass through the point, crosses the two loci and refines
 * each crossing with Newton steps. SolveOnLine and SolveOnCurve instead start the arc at a point
 * on the first curve and end it tangent on the second; the curve version first solves on tangent
 * lines and then moves the join onto the real curve. Segments, SegmentAt and Rebuild split a
 * picked polyline, swap in the trimmed pieces through Piece and join the arc back in, while every
 * solver reports through a FilletPtResult with Ok on success and an error text otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Acute.Cmd.FilletThroughPoint
{
    /// <summary>Computes a point-constrained corner fillet for 2D lines, and a 2D arc corner fillet.</summary>
    public static class FilletPt
    {
        /// <summary>
        /// Solves a circular arc that is tangent to two lines and passes through a point.
        /// Returns the result object, which holds everything.
        /// </summary>
        public static FilletPtResult Solve(Line l1, Line l2, Point3d p, double tol)
        {
            // Ok is assigned only on the success path below; every early return fills Error alone,
            // so callers must check Ok before reading the geometry.
            var r = new FilletPtResult();
            Vector3d d1 = l1.Direction;
            Vector3d d2 = l2.Direction;
            // Unitize fails on a zero-length direction, so a degenerate line stops here before any
            // cross product is taken.
            if (!d1.Unitize() || !d2.Unitize()) { r.Error = "有一条线长度为 0。"; return r; }

            // Build a plane that contains both lines.
            Vector3d n = Vector3d.CrossProduct(d1, d2);
            // The cross product of two unit directions has the sine of their angle as its length,
            // so a value under 1e-9 means the lines are parallel or collinear and there is no
            // corner.
            if (n.Length < 1e-9) { r.Error = "两条线平行，没有夹角可以倒圆。"; return r; }
            n.Unitize();

            // Find the intersection point of the lines (make it the origin).
            double t, u;
            // Tolerance 0 and finiteSegments false intersect the infinite lines, so the corner may
            // lie beyond the drawn ends; t and u are the parameters of the closest points on each
            // line.
            bool hit = Rhino.Geometry.Intersect.Intersection.LineLine(l1, l2, out t, out u, 0, false);
            if (!hit) { r.Error = "两条线求不出交点。"; return r; }

            Point3d b1 = l1.PointAt(t);
            Point3d b2 = l2.PointAt(u);
            // The corner is the midpoint of the two closest points, so skew lines get a corner
            // halfway between them, and the plane through it with normal n holds both directions.
            Point3d o = new Point3d((b1.X + b2.X) / 2, (b1.Y + b2.Y) / 2, (b1.Z + b2.Z) / 2);
            var pl = new Plane(o, n);

            // Project the point onto that plane.
            p = pl.ClosestPoint(p);

            // Now everything lives in that flat 2D plane.
            Vector3d sv = p - o;
            // det is the length of d1×d2 and is positive because n was taken from the same
            // product. e1 and e2 are the oblique coordinates with sv = e1*d1 + e2*d2, found by
            // Cramer's rule. Example: lines along X and Y with p at (1,1,0) give det 1, e1 1 and
            // e2 1.
            double det = Vector3d.Multiply(Vector3d.CrossProduct(d1, d2), n);
            double e1 = Vector3d.Multiply(Vector3d.CrossProduct(sv, d2), n) / det;
            double e2 = Vector3d.Multiply(Vector3d.CrossProduct(d1, sv), n) / det;
            // d is the smallest distance treated as non-zero, never below 1e-9 even when tol is
            // zero.
            double d = Math.Max(tol, 1e-9);

            if (sv.Length < d) { r.Error = "经过点就在两条线的交点上，倒不了圆。"; return r; }
            // A coordinate near zero puts the point on one of the lines, where no circle can touch
            // both lines and still pass through it.
            if (Math.Abs(e1) * 1.0 < d || Math.Abs(e2) * 1.0 < d)
            {
                r.Error = "经过点落在线上了，倒不了圆(点要在两条线夹着的角里面)。";
                return r;
            }

            // Pick each line's side that faces the point.
            Vector3d r1 = e1 > 0 ? d1 : -d1;
            Vector3d r2 = e2 > 0 ? d2 : -d2;

            // The bisector of the two sides.
            Vector3d ray = r1 + r2;
            // Unitize fails when r1 and r2 cancel, i.e. the chosen half-lines point opposite ways.
            if (!ray.Unitize())
            {
                r.Error = "两条线方向相反(共线)，倒不了圆。";
                return r;
            }

            // Angle between the two sides.
            double c = Math.Acos(Math.Max(-1.0, Math.Min(1.0, Vector3d.Multiply(r1, r2))));
            double theta = c / 2;
            double sin = Math.Sin(theta);
            double cos = Math.Cos(theta);
            double ct = 1 - sin * sin;

            // Point relative to the cross point.
            double b = Vector3d.Multiply(ray, sv);
            double a = sv.SquareLength;
            double disc = b * b - ct * a;
            if (ct < 1e-12 || disc < -1e-9)
            {
                r.Error = "这个点上找不到同时和两条线相切的圆。";
                return r;
            }
            // A discriminant slightly below zero (within 1e-9) is treated as a double root by
            // clamping it to zero.
            disc = Math.Max(0, disc);
            double sd = Math.Sqrt(disc);

            // Two candidate centre distances along the bisector; the first that works is used.
            double[] rs = { (b + sd) / ct, (b - sd) / ct };
            foreach (double R in rs)
            {
                // A root at or behind the corner gives no circle inside the sector.
                if (R <= d) continue;
                Point3d O = o + ray * R;          // circle centre
                double radius = R * sin;          // circle radius
                Point3d T1 = o + r1 * (R * cos);  // tangent pt on line 1
                Point3d T2 = o + r2 * (R * cos);  // tangent pt on line 2

                // The point must lie on the arc between the tangent points, on the side facing the corner.
                Vector3d toBis = o - O; toBis.Unitize();
                Vector3d toP = p - O; toP.Unitize();
                Vector3d toT1 = T1 - O; toT1.Unitize();
                if (Vector3d.Multiply(toP, toBis) < Vector3d.Multiply(toT1, toBis) - 1e-7) continue;

                // The arc runs from T1 through p to T2; the validity check drops degenerate
                // three-point arcs.
                Arc arc = new Arc(T1, p, T2);
                if (!arc.IsValid) continue;

                // Keep the lines on the far side of the tangent points.
                r.Arc = arc;
                r.Center = O;
                r.Radius = radius;
                r.T1 = T1;
                r.T2 = T2;
                // Both lines use the same tangent distance R*cos(theta) because the tangent points
                // are symmetric about the bisector.
                string bad1 = Keep(l1, o, r1, T1, R * cos, tol, out Line nk1);
                string bad2 = Keep(l2, o, r2, T2, R * cos, tol, out Line nk2);
                // When a line is too short, the arc and tangent points are already stored but Ok
                // stays unset, and the message of the first failing line is reported.
                if (bad1 != null || bad2 != null) { r.Error = bad1 ?? bad2; return r; }
                r.New1 = nk1;
                r.New2 = nk2;
                r.Ok = true;
                return r;
            }
            // Reached when both roots are rejected, for example because both lie at or behind the
            // corner or fail the near-arc test.
            r.Error = "这个点上找不到合适的圆角(点离交点太近或太远?)。";
            return r;
        }       // end public static FilletPtResult Solve

        /// <summary>
        /// Fillet that starts at point <paramref name="p"/> on the first line and ends tangent on the second line
        /// near <paramref name="click"/>. <paramref name="dir"/>: 0 free (the circle touches line 2 at the clicked
        /// point and passes through p), 1 the centre moves along line 1 (parallel lines only), 2 the centre moves
        /// perpendicular to line 1; a negative value picks 0 for parallel lines and 2 otherwise.
        /// Line 2 is trimmed at the join; line 1 is kept on the side facing away from the arc when anything remains there.
        /// </summary>
        public static FilletPtResult SolveOnLine(Line l1, Point3d p, Line l2, Point3d click, int dir, double tol)
        {
            var r = new FilletPtResult { Keep1 = false };        // set once line 1 has something left to keep
            Vector3d d1 = l1.Direction;
            Vector3d d2 = l2.Direction;
            if (!d1.Unitize() || !d2.Unitize()) { r.Error = "有一条线长度为 0。"; return r; }

            // Automatic: free for parallel lines, otherwise perpendicular to line 1.
            if (dir < 0)
                dir = Vector3d.CrossProduct(d1, d2).Length < 1e-6 ? 0 : 2;
            // Mode 1 is accepted only for parallel lines; for crossing lines an error text is
            // returned.
            if (dir == 1 && Vector3d.CrossProduct(d1, d2).Length >= 1e-6)
            {
                r.Error = "「垂直」只对两条平行线有用; 不平行的两条线请用「相切」或「自由」。";
                return r;
            }

            // Clamp everything onto the two lines.
            p = l1.ClosestPoint(p, false);
            Point3d cl = l2.ClosestPoint(click, false);

            // The drawing plane (contains both lines), and the two in-plane directions we care about.
            Vector3d n = Vector3d.CrossProduct(d1, d2);
            if (n.Length < 1e-9)
            {
                // Parallel lines have no common plane of their own -- use the plane our arc lives in.
                n = Vector3d.CrossProduct(d1, cl - p);
            }
            if (n.Length < 1e-9) { r.Error = "两条线在同一条直线上，倒不了圆。"; return r; }
            n.Unitize();
            // s and u are the in-plane normals of the two lines; their signs follow n, and every
            // signed distance below is measured along them.
            Vector3d s = Vector3d.CrossProduct(n, d1); s.Unitize();     // unit, perpendicular to d1, in plane
            Vector3d u = Vector3d.CrossProduct(n, d2); u.Unitize();     // unit, perpendicular to d2, in plane

            double d = Math.Max(tol, 1e-9);
            Func<Point3d, double> onL2 = (x) => Vector3d.Multiply(x - l2.From, u);
            if (Math.Abs(onL2(p)) < d) { r.Error = "起点就在第二条线上，倒不了圆。"; return r; }

            Point3d C, T;
            double radius;
            if (dir == 0)
            {
                // Free: the circle touches l2 at the clicked point and passes through p.
                T = cl;
                double a = Vector3d.Multiply(p - T, d2), b = Vector3d.Multiply(p - T, u);
                double R = (a * a + b * b) / (2 * b);
                C = T + u * R;
                radius = Math.Abs(R);
            }
            else
            {
                // The centre moves from p along l1 (dir 1) or perpendicular to l1 (dir 2) until it sits as far
                // from l2 as from p; the tangent point on l2 is the perpendicular foot of the centre.
                Vector3d w = (dir == 1) ? d1 : s;
                double pos1 = Vector3d.Multiply(w, u);          // +1 same way as u, -1 opposite
                double off = onL2(p);
                // (p + w*x - l2.From).u = off + x*pos1 must equal +x or -x
                var solutions = new List<double>();
                if (Math.Abs(1 - pos1) > 1e-9) solutions.Add(off / (1 - pos1));
                if (Math.Abs(1 + pos1) > 1e-9) solutions.Add(-off / (1 + pos1));
                double best = double.MaxValue;
                C = Point3d.Unset; T = Point3d.Unset; radius = 0;
                foreach (double R in solutions)
                {
                    // A root near zero would put the centre on p itself.
                    if (Math.Abs(R) < d) continue;
                    Point3d Cc = p + w * R;
                    Point3d Tt = Cc - u * onL2(Cc);             // the foot -- tangent point on l2
                    double err = Tt.DistanceTo(cl);
                    if (err < best) { best = err; C = Cc; T = Tt; radius = Math.Abs(R); }
                }
                // C is still Unset when every root was skipped.
                if (!C.IsValid) { r.Error = "这个起点上找不到和第二条线相切的圆。"; return r; }
            }

            // A vanishing radius, or a join on top of the start point, leaves no arc to draw.
            if (radius < d || p.DistanceTo(T) < d)
            {
                r.Error = "起点和接上点重合了，倒不了圆。";
                return r;
            }

            // vP + vT points from the centre toward the middle of the shorter arc between p and T,
            // so a midpoint placed there gives the arc that bulges the short way.
            Vector3d vP = p - C, vT = T - C;
            Vector3d sum = vP + vT;
            Point3d M;

            // A vanishing sum means p and T are diametrically opposite, so either half circle
            // fits; the threshold scales with the radius.
            if (sum.Length < 1e-9 * Math.Max(1, radius))
            {
                // p and T are opposite each other on the circle -- pick the side for the arc's midpoint.
                Vector3d perp = Vector3d.CrossProduct(n, vP);
                perp.Unitize();
                if (Vector3d.Multiply(perp, cl - p) < 0 && dir != 0) perp = -perp;
                if (dir == 0 && Vector3d.Multiply(d1, perp) < 0) perp = -perp;
                M = (C + perp * radius);
            }
            else
            {
                sum.Unitize();
                M = C + sum * radius;
            }

            // The arc always starts at p and ends at T, so its start and end tangents below are
            // directions of travel.
            Arc arc = new Arc(p, M, T);
            if (!arc.IsValid) { r.Error = "圆弧生成失败(点太近?)。"; return r; }

            r.Arc = arc;
            r.Center = C;
            r.Radius = radius;
            r.T1 = p;
            r.T2 = T;

            // Keep l2 on the far side of its tangent point.
            Vector3d dirOut = arc.TangentAt(arc.Angle); dirOut.Unitize();       // direction of travel at T
            string bad2 = KeepFrom(l2, T, dirOut, tol, out Line nk2);
            if (bad2 != null) { r.Error = "第二条线不够长：" + bad2; return r; }
            r.New2 = nk2;

            // Line 1 is kept on the side facing away from the arc, when anything remains there.
            Vector3d dirStart = arc.TangentAt(0); dirStart.Unitize();           // direction of travel at p
            Vector3d ray2 = -dirStart;                                          // where the kept stub goes
            if (dir != 2)
            {
                double along = Vector3d.Multiply(T - p, d1);
                if (Math.Abs(along) > 1e-6 * Math.Max(1, radius))
                    ray2 = along > 0 ? -d1 : d1;
            }
            // When KeepFrom finds nothing beyond p, New1 stays unset and Keep1 false, and the
            // result is still Ok.
            if (KeepFrom(l1, p, ray2, tol, out Line nk1) == null)
            {
                r.New1 = nk1; r.Keep1 = true;
            }
            r.Ok = true;
            return r;
        }

        /// <summary>Keeps the part of a line that runs from a point along a direction; returns an error text when nothing is left there.</summary>
        private static string KeepFrom(Line ln, Point3d at, Vector3d dir, double tol, out Line kept)
        {
            kept = Line.Unset;
            // d1 and d2 are how far each end of the line lies past the point along the direction.
            // Example: a line from (0,0) to (10,0), the point (4,0) and direction +X give -4 and
            // 6, so the kept line runs from (4,0) to (10,0).
            double d1 = Vector3d.Multiply(ln.From - at, dir);
            double d2 = Vector3d.Multiply(ln.To - at, dir);
            // When neither end gets more than tol past the point, nothing is left on that side.
            if (Math.Max(d1, d2) <= tol)
                return "圆弧接上以后要接着往前走的那一头已经没有线了(圆角太大, 或者点到交点另一边去了; 换个位置点或换「起点」方式)。";
            // The end lying further along the direction is kept.
            kept = new Line(at, d1 >= d2 ? ln.From : ln.To);
            return null;
        }

        // =====================================================================================
        //  Clicking on a polyline: which piece?
        //  A polyline is any mix of lines / arcs / nurbs pieces.
        // =====================================================================================

        /// <summary>Splits a curve into its natural pieces: each segment of a polyline, or the curve itself. Always non-null.</summary>
        public static List<Curve> Segments(Curve c)
        {
            var r = new List<Curve>();
            // A null curve gives an empty list rather than null.
            if (c == null) return r;
            // Anything that reads as a polyline of two or more points, a single line included, is
            // cut at its vertices.
            if (c.TryGetPolyline(out Polyline pl) && pl.Count >= 2)      // includes LineCurve
            {
                for (int i = 0; i + 1 < pl.Count; i++)
                    if (pl[i].DistanceTo(pl[i + 1]) > 1e-12) r.Add(new LineCurve(pl[i], pl[i + 1]));
                return r;
            }
            // A composite curve (arc + line etc.) -> its pieces.
            Curve[] whole = null;
            // An exception from DuplicateSegments is swallowed and treated like an empty result,
            // which falls back to one duplicate of the whole curve.
            try { whole = c.DuplicateSegments(); } catch { }
            if (whole != null && whole.Length > 0) r.AddRange(whole);
            else r.Add(c.DuplicateCurve());
            return r;
        }

        /// <summary>Index of the segment closest to point <paramref name="p"/> (-1 if none).</summary>
        public static int SegmentAt(List<Curve> segs, Point3d p)
        {
            // Returns -1 when the list is empty or no segment yields a closest point; null entries
            // are skipped.
            int best = -1;
            double bd = double.MaxValue;
            for (int i = 0; i < segs.Count; i++)
            {
                if (segs[i] == null) continue;
                if (!segs[i].ClosestPoint(p, out double t)) continue;
                double d = segs[i].PointAt(t).DistanceTo(p);
                // A new best must be closer by more than 1e-12, so on ties the lowest index is
                // kept.
                if (d < bd - 1e-12) { bd = d; best = i; }
            }
            return best;
        }

        /// <summary>If a single segment is itself a straight line, returns it.</summary>
        public static bool SegLine(Curve seg, double tol, out Line ln)
        {
            ln = Line.Unset;
            if (seg == null) return false;
            // A LineCurve gives its line directly; any other curve that is straight within tol is
            // replaced by its chord from start to end.
            if (seg is LineCurve lc) ln = lc.Line;
            else if (seg.IsLinear(tol)) ln = new Line(seg.PointAtStart, seg.PointAtEnd);
            else return false;
            // The line counts only when it is longer than tol, so a tiny straight piece is refused
            // even though ln was set.
            return ln.Length > tol;
        }

        /// <summary>Do two points sit within modelling tolerance of each other.</summary>
        private static bool Near(Point3d a, Point3d b, double tol) =>
            a.DistanceTo(b) <= Math.Max(tol * 10, 1e-6);

        /// <summary>
        /// Line form of <see cref="Rebuild(Curve, int, Curve, int, Curve, Curve, double, out bool, out string)"/>:
        /// an invalid line means that segment gets no replacement.
        /// </summary>
        public static Curve Rebuild(Curve c, int i, Line ni, int j, Line nj, Curve arc, double tol, out bool arcJoined, out string why)
            => Rebuild(c, i, ni.IsValid ? new LineCurve(ni) : null, j, nj.IsValid ? new LineCurve(nj) : null, arc, tol, out arcJoined, out why);
        /// <summary>
        /// Rebuild a curve after one corner's fillet has been drawn: segment <paramref name="i"/> is replaced by
        /// <paramref name="ni"/>, segment <paramref name="j"/> (when j &gt;= 0) by <paramref name="nj"/>, and the arc
        /// is joined in when it fits. Sets <paramref name="arcJoined"/> when the arc is inside the joined result.
        /// Returns null, with <paramref name="why"/> set, when it cannot be joined back into one curve.
        /// </summary>
        public static Curve Rebuild(Curve c, int i, Curve ni, int j, Curve nj, Curve arc, double tol, out bool arcJoined, out string why)
        {
            // Both outputs are cleared first, so every return leaves them defined.
            arcJoined = false;
            why = null;
            var segs = Segments(c);
            int k0 = segs.Count;
            // j may be negative to mean no second segment; i must name an existing piece of the
            // split curve.
            if (i < 0 || i >= k0 || j >= k0) { why = "没找到点的那一段。"; return null; }

            // A single segment and no second one: just return its replacement.
            if (k0 == 1 && j < 0)
            {
                if (ni == null) return null;
                if (ni is LineCurve) return ni.DuplicateCurve();
                Curve single = ni.DuplicateCurve();
                // A non-line replacement is reversed when it ends at the original curve's start
                // but does not begin there, so it runs out from that start as a join would orient
                // it.
                if (Near(single.PointAtEnd, c.PointAtStart, tol) && !Near(single.PointAtStart, c.PointAtStart, tol))
                    single.Reverse();                    // make it emerge from the original start, like the real join
                return single;
            }

            // The closed flag tells Piece whether the first and last pieces are joined to each
            // other.
            bool closed = c.IsClosed;
            // list starts as a copy of the pieces. Piece overwrites its entries but reads the
            // original ends from segs, so replacing i does not disturb the check for j.
            var list = new List<Curve>(segs);
            // Each side is replaced with the other index as its partner, whose shared ends are
            // free to move; the first failure returns null with Piece's message.
            if (!Piece(segs, i, ni, j, closed, tol, list, out why)) return null;
            if (j >= 0 && !Piece(segs, j, nj, i, closed, tol, list, out why)) return null;
            // Pieces that vanished, or are no longer than the tolerance (floor 1e-9), are dropped
            // before joining.
            list.RemoveAll(delegate (Curve x) { return x == null || x.GetLength() <= Math.Max(tol, 1e-9); });

            // Joins accept a gap of twice the tolerance, with a 1e-6 floor.
            double gap = Math.Max(tol * 2, 1e-6);
            if (arc != null)
            {
                // The arc is tried first, together with all pieces, and only a single resulting
                // curve counts. Otherwise the pieces are joined without the arc and arcJoined
                // stays false.
                Curve[] f1 = Curve.JoinCurves(new List<Curve>(list) { arc }, gap, false);
                if (f1 != null && f1.Length == 1) { arcJoined = true; return Tidy(f1[0]); }
            }
            Curve[] f2 = Curve.JoinCurves(list, gap, false);
            // A rebuild that falls into several curves is reported as a failure rather than
            // returned in parts.
            if (f2 == null || f2.Length != 1) { why = "修剪以后这根线断成了几截, 拼不回一根。"; return null; }
            return Tidy(f2[0]);
        }

        /// <summary>A joined curve that is a polyline becomes a PolylineCurve; a LineCurve or anything else is left alone.</summary>
        private static Curve Tidy(Curve c)
        {
            // LineCurve is excluded because it would also pass TryGetPolyline and is kept in its
            // own form.
            if (!(c is LineCurve) && c.TryGetPolyline(out Polyline pl)) return new PolylineCurve(pl);
            return c;
        }

        /// <summary>
        /// Replaces segment <paramref name="k"/> in <paramref name="list"/> with <paramref name="nk"/>.
        /// A null <paramref name="nk"/> leaves the segment as it is. The end of the segment that still joins a
        /// neighbouring segment (other than <paramref name="other"/>) must be kept, so the replacement must end there.
        /// Returns false, with <paramref name="why"/> set, when that is not possible.
        /// </summary>
        private static bool Piece(List<Curve> segs, int k, Curve nk, int other, bool closed, double tol,
            List<Curve> list, out string why)
        {
            why = null;
            // A null replacement leaves the piece unchanged in the list.
            if (nk == null) return true;

            int n = segs.Count;
            Curve sk = segs[k];
            Point3d sa = sk.PointAtStart, sb = sk.PointAtEnd;
            // s and e record whether each end of piece k joins a neighbour: every interior end
            // does, and on a closed curve the first and last pieces also join each other.
            bool s = (k > 0) || closed;           // this end joins a neighbouring segment
            bool e = (k < n - 1) || closed;
            // Ends within Near distance of the partner piece's ends form the corner being
            // filleted, so they are released.
            if (other >= 0)
            {                     // ends that meet the other fillet segment are free
                Curve sn = segs[other];
                if (Near(sa, sn.PointAtStart, tol) || Near(sa, sn.PointAtEnd, tol)) s = false;
                if (Near(sb, sn.PointAtStart, tol) || Near(sb, sn.PointAtEnd, tol)) e = false;
            }

            // With both ends still joined, the piece cannot be shortened without breaking the
            // curve; the message differs for a closed curve with no partner.
            if (s && e)
            {
                why = (closed && other < 0)
                    ? "封闭曲线的段两头都接着别的段, 不能拿去跟别的线倒(要修剪的话, 只能倒它自己相邻两段之间的角; 或者关掉「修剪」)。"
                    : "点的是多段线中间那段, 两头都接着别的段: 跟别的线倒请点它的头一段 / 最后一段, 或者点同一根线上拐角另一边那段。";
                return false;
            }

            Point3d joinAt = s ? sa : e ? sb : Point3d.Unset;   // the end that joins a neighbour, if any
            // Replacements from the solvers start at a tangent point and end at the end they keep,
            // so the joined end has to be the replacement's end point.
            if (joinAt.IsValid && !Near(nk.PointAtEnd, joinAt, tol))
            {
                why = "修剪会把这段接着别的段的那头剪掉(点到交点另一边去了? 换个位置点, 或者关掉「修剪」)。";
                return false;
            }

            // Orient the replacement like the segment it replaces, so it joins its neighbour the same way round.
            bool free = joinAt.IsValid ? s : Near(nk.PointAtEnd, sa, tol);
            Curve kept = nk.DuplicateCurve();
            if (free) kept.Reverse();
            list[k] = kept;
            return true;
        }

        // =====================================================================================
        //  Fillet between general curves, worked in the curves' own plane
        // =====================================================================================

        /// <summary>Rotates a vector in the XY plane by 90 degrees counter-clockwise.</summary>
        private static Vector3d Rot90(Vector3d u) { return new Vector3d(0 - u.Y, u.X, 0); }

        /// <summary>
        /// Centre of the circle that is tangent to the curve at parameter <paramref name="t"/> and passes through
        /// <paramref name="P"/>, with its signed radius <paramref name="rho"/> (negative when the centre sits to the
        /// right of the tangent). False when the tangent is degenerate or P lies on the tangent line.
        /// </summary>
        private static bool CenterAt(LSeg s, double t, Point3d P, out Point3d c, out double rho, out double den)
        {
            // Eval returns the tangent flattened into XY, so everything here works in 2D.
            Point3d A; Vector3d u; s.Eval(t, out A, out u);
            c = Point3d.Unset; rho = 0; den = 0;
            // The 0.5 threshold separates a normalised tangent from a degenerate one.
            if (!u.IsValid || u.Length < 0.5) return false;     // zero/degenerate tangent
            Vector3d nv = Rot90(u);
            Vector3d v = P - A; v.Z = 0;
            // nv is the left normal. A centre c = A + nv*rho with |P - c| = |rho| gives |v|² =
            // 2*rho*(v·nv), so rho = |v|²/den. Example: A at the origin, tangent +X and P at (1,2)
            // give den 4, rho 1.25 and centre (0,1.25).
            den = 2 * Vector3d.Multiply(v, nv);                  // twice P's signed distance from the tangent line
            // With P on the tangent line the radius would be infinite; the threshold scales with
            // P's distance from A.
            if (Math.Abs(den) < 1e-14 * Math.Max(1, v.Length)) return false;     // point sits ON the tangent: no unique circle
            rho = v.SquareLength / den;                          // signed: negative when the centre sits to the right
            c = A + nv * rho;
            return true;
        }

        /// <summary>
        /// Samples the locus of <see cref="CenterAt"/> along a segment in <paramref name="N"/> steps: the pieces where
        /// the centre exists, its radius stays within <paramref name="rMax"/> and its side does not change, each with
        /// its parameters and centres.
        /// </summary>
        private static List<Tuple<List<double>, List<Point3d>>> Locus(LSeg s, Point3d P, double rMax, int N)
        {
            var pieces = new List<Tuple<List<double>, List<Point3d>>>();
            // lt and lc hold the piece being built, and sign holds the den of its last sample.
            List<double> lt = null; List<Point3d> lc = null; double sign = 0;
            for (int i = 0; i <= N; i++)
            {
                // The N+1 samples run from T0 to T1 inclusive; for lines this covers the
                // extensions past both ends.
                double t = s.T0 + (s.T1 - s.T0) * i / N;
                Point3d c; double r, den;
                // A sample is usable when a centre exists and its radius is at most rMax, which
                // drops the huge centres near places where the tangent line passes close to P.
                bool ok = CenterAt(s, t, P, out c, out r, out den) && Math.Abs(r) <= rMax;
                // A change in den's sign means the centre has switched to the other side of the
                // curve; joining such samples would draw a false edge across the plane, so the
                // piece is cut.
                if (ok && lt != null && Math.Sign(den) != Math.Sign(sign)) ok = false;     // changed side -> cut the piece there
                if (!ok)
                {
                    // Runs of a single sample are discarded, because a polyline needs two points.
                    if (lt != null && lt.Count >= 2) pieces.Add(Tuple.Create(lt, lc));
                    lt = null; lc = null;
                    // A sample dropped only for its change of side starts the next piece.
                    if (CenterAt(s, t, P, out c, out r, out den) && Math.Abs(r) <= rMax) { lt = new List<double> { t }; lc = new List<Point3d> { c }; sign = den; }
                }
                else
                {
                    if (lt == null) { lt = new List<double>(); lc = new List<Point3d>(); }
                    lt.Add(t); lc.Add(c); sign = den;
                }
            }
            // The last open run is closed after the loop.
            if (lt != null && lt.Count >= 2) pieces.Add(Tuple.Create(lt, lc));
            return pieces;
        }

        /// <summary>
        /// z component of the 2D cross product; positive when b turns counter-clockwise from a.
        /// </summary>
        private static double Cross(Vector3d a, Vector3d b) { return a.X * b.Y - a.Y * b.X; }

        // =====================================================================================
        //  Crossings of two centre loci
        // =====================================================================================

        /// <summary>
        /// Parameter pairs where the sampled polylines of two loci cross, at most <paramref name="cap"/> of them.
        /// A bounding-box test skips segment pairs that cannot meet.
        /// </summary>
        private static List<double[]> LocusHits(List<Tuple<List<double>, List<Point3d>>> A, List<Tuple<List<double>, List<Point3d>>> B, int cap)
        {
            var hits = new List<double[]>();
            foreach (var pa in A)
                foreach (var pb in B)
                    for (int i = 0; i + 1 < pa.Item2.Count; i++)
                    {
                        Point3d a1 = pa.Item2[i], a2 = pa.Item2[i + 1];
                        // The axis-aligned bounds of the A segment let B segments whose bounds do
                        // not overlap be skipped.
                        double ax = Math.Min(a1.X, a2.X), ax2 = Math.Max(a1.X, a2.X);
                        double ay = Math.Min(a1.Y, a2.Y), ay2 = Math.Max(a1.Y, a2.Y);
                        Vector3d u = a2 - a1;
                        for (int j = 0; j + 1 < pb.Item2.Count; j++)
                        {
                            Point3d b1 = pb.Item2[j], b2 = pb.Item2[j + 1];
                            if (Math.Max(b1.X, b2.X) < ax || Math.Min(b1.X, b2.X) > ax2 || Math.Max(b1.Y, b2.Y) < ay || Math.Min(b1.Y, b2.Y) > ay2) continue;
                            Vector3d v = b2 - b1;
                            // Parallel or zero-length segment pairs have no single crossing and
                            // are skipped.
                            double den = Cross(u, v);
                            if (Math.Abs(den) < 1e-300) continue;
                            Vector3d w = b1 - a1;
                            // Solving a1 + u*s = b1 + v*t with 2D cross products gives the
                            // fraction s along A's segment and t along B's; both must lie in [0,
                            // 1], with 1e-9 slack so crossings at shared sample points are not
                            // missed.
                            double s = Cross(w, v) / den;
                            double t = Cross(w, u) / den;
                            if (s < -1e-9 || s > 1 + 1e-9 || t < -1e-9 || t > 1 + 1e-9) continue;
                            // The fractions become curve parameters by linear interpolation
                            // between the two samples, as starting guesses for RefineCenters.
                            hits.Add(new double[] { pa.Item1[i] + (pa.Item1[i + 1] - pa.Item1[i]) * s,
                                                    pb.Item1[j] + (pb.Item1[j + 1] - pb.Item1[j]) * t });
                            // Stopping at cap bounds the work; crossings after that are not
                            // reported.
                            if (hits.Count >= cap) return hits;
                        }
                    }
            return hits;
        }

        /// <summary>
        /// Newton iteration on c1(t1) = c2(t2): moves both parameters until the two curves' centres coincide.
        /// Each step is capped at a quarter of its domain.
        /// </summary>
        private static bool RefineCenters(LSeg a, LSeg b, Point3d P, ref double t1, ref double t2, double size)
        {
            // Finite-difference steps are 1e-7 of each domain, with a floor of 1e-10.
            double eps1 = Math.Max(1e-10, (a.T1 - a.T0) * 1e-7), eps2 = Math.Max(1e-10, (b.T1 - b.T0) * 1e-7);
            for (int it = 0; it < 60; it++)
            {
                Point3d c1, c2, d1p, d2p; double dr1, den1;
                if (!CenterAt(a, t1, P, out c1, out dr1, out den1) || !CenterAt(b, t2, P, out c2, out dr1, out den1)) return false;
                // F is the gap between the two centres; in the plane it has two components,
                // matching the two unknowns t1 and t2.
                Vector3d F = c1 - c2;
                // Convergence is judged relative to the size of the whole setup.
                if (F.Length < size * 1e-11) return true;       // centres coincide

                // Near the end of an open curve the difference is taken backward so the probe
                // stays inside the domain; lines and closed curves go forward.
                double e1 = (!a.IsLine && !a.Closed && t1 + eps1 > a.T1) ? -eps1 : eps1;
                double e2 = (!b.IsLine && !b.Closed && t2 + eps2 > b.T1) ? -eps2 : eps2;
                if (!CenterAt(a, t1 + e1, P, out d1p, out dr1, out den1) || !CenterAt(b, t2 + e2, P, out d2p, out dr1, out den1)) return false;
                // J1 is the derivative of c1 along t1 and J2 the negative derivative of c2 along
                // t2, the two columns of F's Jacobian; Cramer's rule then solves J1*s1 + J2*s2 =
                // -F for the Newton step.
                Vector3d J1 = (d1p - c1) / e1, J2 = (c2 - d2p) / e2;
                double det = Cross(J1, J2);
                if (Math.Abs(det) < 1e-300) return false;
                double s1 = Cross(-F, J2) / det, s2 = Cross(J1, -F) / det;
                // Cap each step at a quarter of the domain.
                double c1c = (a.T1 - a.T0) * 0.25;
                double c2c = (b.T1 - b.T0) * 0.25;
                s1 = Math.Max(-c1c, Math.Min(c1c, s1));
                s2 = Math.Max(-c2c, Math.Min(c2c, s2));
                t1 = a.Clamp(t1 + s1);
                t2 = b.Clamp(t2 + s2);
            }
            // After 60 iterations without meeting the tight test, a looser match of size*1e-8 is
            // still accepted.
            return CenterAt(a, t1, P, out Point3d f1, out double fr, out double fden) && CenterAt(b, t2, P, out Point3d f2, out fr, out fden) && f1.DistanceTo(f2) < size * 1e-8;
        }

        /// <summary>
        /// The plane both segments lie in, fitted through points along them.
        /// Fails when no plane fits or the segments do not share one plane within tolerance.
        /// </summary>
        private static bool CommonPlane(FSeg s1, FSeg s2, double tol, out Plane pl, out string why)
        {
            pl = Plane.Unset; why = null;
            var pts = new List<Point3d>();
            foreach (var s in new FSeg[] { s1, s2 })
            {
                // Lines add their two ends; curves add the 65 points of a 64-way division plus
                // their end point.
                if (s.IsLine) { pts.Add(s.L.From); pts.Add(s.L.To); }
                else
                {
                    double[] ts = s.C.DivideByCount(64, true);
                    if (ts != null) foreach (double t in ts) pts.Add(s.C.PointAt(t));
                    pts.Add(s.C.PointAtEnd);
                }
            }
            // err is the largest distance of any sample from the fitted plane; above ten times the
            // tolerance (floor 1e-6) the segments are not treated as coplanar.
            if (Plane.FitPlaneToPoints(pts, out pl, out double err) != PlaneFitResult.Success) { why = "两条线定不出一个平面。"; return false; }
            if (err > Math.Max(tol * 10, 1e-6)) { why = "两条线不在同一个平面上，倒不了圆。"; return false; }
            return true;
        }

        /// <summary>
        /// Solve the constrained fillet between two curves (lines and/or arcs...) that lie in one plane.
        /// The arc is tangent to BOTH curves and passes exactly through <paramref name="p"/>; each curve is trimmed
        /// back to its own tangent point when the geometry makes that possible.
        /// </summary>
        public static FilletPtResult SolveCurves(FSeg s1, FSeg s2, Point3d p, double tol)
        {
            if (s1 == null || s2 == null) return new FilletPtResult { Error = "没选到线。" };
            // Two straight segments go through the closed-form Solve, and its trimmed lines are
            // copied into Kept1 and Kept2 as LineCurves, the fields the general path fills.
            if (s1.IsLine && s2.IsLine)
            {
                FilletPtResult q = Solve(s1.L, s2.L, p, tol);
                if (q.Ok)
                {
                    q.Kept1 = new LineCurve(q.New1);
                    q.Kept2 = new LineCurve(q.New2);
                }
                return q;
            }

            var r = new FilletPtResult();
            Plane fp; string bad;
            if (!CommonPlane(s1, s2, tol, out fp, out bad)) { r.Error = bad; return r; }
            // toW maps the fitted plane onto world XY so the solve works in 2D, and toL maps the
            // result back.
            Transform toW = Transform.PlaneToPlane(fp, Plane.WorldXY);      // into the plane's own XY coordinates
            Transform toL = Transform.PlaneToPlane(Plane.WorldXY, fp);      // and back

            // size is the diagonal of everything involved, at least 1, and scales the tolerances
            // and limits below.
            BoundingBox box = s1.C.GetBoundingBox(true); box.Union(s2.C.GetBoundingBox(true)); box.Union(p);
            Vector3d diag = box.Diagonal;
            double size = Math.Max(diag.Length, 1.0);
            double tol2 = Math.Max(tol, 1e-9);

            // Q is the picked point in plane coordinates, flattened to z = 0.
            Point3d Q = p; Q.Transform(toW); Q.Z = 0;
            // Lines are extended by five times the size at both ends, so a tangent point can fall
            // beyond their drawn ends.
            LSeg A = LSeg.Make(s1, toW, size * 5), B = LSeg.Make(s2, toW, size * 5);

            // Crossings of the two loci are centres of circles through the point that touch both curves.
            var hits = LocusHits(Locus(A, Q, size * 50, 500), Locus(B, Q, size * 50, 500), 200);
            var cand = new List<double[]>();
            foreach (double[] h in hits)
            {
                double t1 = h[0], t2 = h[1];
                if (!RefineCenters(A, B, Q, ref t1, ref t2, size)) continue;
                // Two refined candidates within 1e-6 of each domain are the same solution reached
                // from neighbouring crossings, so only the first is kept.
                if (cand.Any(z => Math.Abs(z[0] - t1) < (A.T1 - A.T0) * 1e-6 && Math.Abs(z[1] - t2) < (B.T1 - B.T0) * 1e-6)) continue;
                cand.Add(new double[] { t1, t2 });
            }

            FilletPtResult best = null; double bestCost = double.MaxValue; bool bestBothTrimmed = false;
            foreach (double[] h in cand)
            {
                Point3d A1; Vector3d d1; A.Eval(h[0], out A1, out d1);
                Point3d A2; Vector3d d2; B.Eval(h[1], out A2, out d2);
                Point3d O; double rho, den;
                // Centre and radius are recomputed from curve 1, and curve 2's tangent point must
                // then lie at that radius as well.
                if (!CenterAt(A, h[0], Q, out O, out rho, out den)) continue;
                double R = Math.Abs(rho);
                if (R < tol2) continue;                                    // too small a radius

                // The circle must reach curve 2's point at the same radius, and the two tangent points and
                // the given point must lie apart.
                if (Math.Abs(O.DistanceTo(A2) - R) > Math.Max(tol, R * 1e-6)) continue;
                if (A1.DistanceTo(A2) < tol2) continue;
                if (Q.DistanceTo(A1) < tol2 || Q.DistanceTo(A2) < tol2) continue;
                Arc arc = new Arc(A1, Q, A2);
                // The arc runs from curve 1's tangent point through the picked point to curve 2's,
                // and arcs longer than a half circle are refused.
                if (!arc.IsValid || arc.Angle > Math.PI + 1e-9) continue;

                ArcCurve ac = new ArcCurve(arc);
                Vector3d keep1 = ac.TangentAtStart, keep2 = ac.TangentAtEnd;
                // At A1 the arc leaves curve 1 along its start tangent, so curve 1 is kept in the
                // opposite direction; at A2 the arc arrives along its end tangent, so curve 2 is
                // kept onward in that direction.
                Curve c1 = A.Keep(h[0], -keep1, tol);             // keep the far side of the tangent point on each curve
                Curve c2 = B.Keep(h[1], keep2, tol);
                bool both = (c1 != null && c2 != null);
                double cost = A1.DistanceTo(Q) + A2.DistanceTo(Q);
                // Any candidate beats none, one where both curves trim beats one where they do
                // not, and among equals the one whose tangent points lie nearest the picked point
                // wins; a candidate without both trims never displaces one with both.
                if (best == null || (both && !bestBothTrimmed) || (both == bestBothTrimmed && cost < bestCost))
                {
                    // A candidate whose trims fail is still Ok and carries a TrimError, with a
                    // separate message when a failing curve is closed, because LSeg.Keep never
                    // trims a closed curve.
                    best = new FilletPtResult
                    {
                        Ok = true, Arc = arc, Center = O, Radius = R, T1 = A1, T2 = A2,
                        Kept1 = c1, Kept2 = c2,
                        TrimError = (c1 == null && A.Closed) || (c2 == null && B.Closed) ? "整圆 / 单根封闭的曲线修剪不了(关掉「修剪」只画圆弧)。"
                                  : (c1 == null || c2 == null) ? "有一条线不够长：切点落在线的外面了(圆角太大，或者点在交点另一边)。" : null
                    };
                    bestCost = cost; bestBothTrimmed = both;
                }
            }
            if (best == null)
            {
                r.Error = "这个点上找不到同时和两条线相切的圆(点要在两条线夹着的那个角里; 曲线段的切点要落在这段上, 曲线不会自动延长)。";
                return r;
            }
            // toL goes in as ToWorld's transform, mapping plane XY back onto the fitted plane in
            // world space.
            ToWorld(best, toL, s1, s2);
            return best;
        }

        /// <summary>Bring a solution made in the curves' own plane back into world space, and read off the trimmed line segments.</summary>
        private static void ToWorld(FilletPtResult r, Transform toWorld, FSeg s1, FSeg s2)
        {
            // Arc and Point3d are structs, so each is copied, transformed and written back; the
            // kept curves are transformed in place.
            Arc ar = r.Arc; ar.Transform(toWorld); r.Arc = ar;
            Point3d c = r.Center; c.Transform(toWorld); r.Center = c;
            Point3d t1 = r.T1; t1.Transform(toWorld); r.T1 = t1;
            Point3d t2 = r.T2; t2.Transform(toWorld); r.T2 = t2;
            if (r.Kept1 != null) r.Kept1.Transform(toWorld);
            if (r.Kept2 != null) r.Kept2.Transform(toWorld);
            // For straight input the kept curves are also read as lines, filling New1 and New2 as
            // Solve does.
            if (s1.IsLine && r.Kept1 != null) r.New1 = new Line(r.Kept1.PointAtStart, r.Kept1.PointAtEnd);
            if (s2.IsLine && r.Kept2 != null) r.New2 = new Line(r.Kept2.PointAtStart, r.Kept2.PointAtEnd);
        }

        // =====================================================================================
        //  Fillet that starts at a point on the first curve
        // =====================================================================================

        /// <summary>
        /// Fillet that starts at point <paramref name="p"/> on the first segment and ends tangent on the second segment
        /// near <paramref name="click"/>. <paramref name="dir"/> picks the mode as in <see cref="SolveOnLine"/>.
        /// Curves are first worked through straight stand-ins along their tangents, then the join is refined onto the
        /// real second curve.
        /// </summary>
        public static FilletPtResult SolveOnCurve(FSeg s1, Point3d p, FSeg s2, Point3d click, int dir, double tol)
        {
            if (s1 == null || s2 == null) return new FilletPtResult { Error = "没选到线。", Keep1 = false };
            if (s1.IsLine && s2.IsLine)
            {
                FilletPtResult q = SolveOnLine(s1.L, p, s2.L, click, dir, tol);
                if (q.Ok)
                {
                    q.Kept1 = q.Keep1 ? new LineCurve(q.New1) : null;
                    q.Kept2 = new LineCurve(q.New2);
                }
                return q;
            }

            var r = new FilletPtResult { Keep1 = false };

            Plane fp; string bad;
            if (!CommonPlane(s1, s2, tol, out fp, out bad)) { r.Error = bad; return r; }
            Transform toW = Transform.PlaneToPlane(fp, Plane.WorldXY);
            Transform toL = Transform.PlaneToPlane(Plane.WorldXY, fp);

            // The click is added to the size box because the join is sought near it.
            BoundingBox box = s1.C.GetBoundingBox(true); box.Union(s2.C.GetBoundingBox(true)); box.Union(p); box.Union(click);
            double size = Math.Max(box.Diagonal.Length, 1.0);
            double big = size * 20;                       // half-length of the straight stand-ins
            LSeg A = LSeg.Make(s1, toW, size * 5), B = LSeg.Make(s2, toW, size * 5);

            Point3d Q = p; Q.Transform(toW); Q.Z = 0;
            Point3d C2 = click; C2.Transform(toW); C2.Z = 0;
            // mA is the parameter of the start point on curve 1, and mB that of the point on curve
            // 2 nearest the click; Clamp keeps both inside an open curve's domain.
            double mA = A.Clamp(A.Closest(Q));             // parameter of the start point on curve 1
            double mB = B.Clamp(B.Closest(C2));

            Point3d Ap; Vector3d uA; A.Eval(mA, out Ap, out uA);
            Point3d Bp; Vector3d uB; B.Eval(mB, out Bp, out uB);

            // Straight stand-ins for each curve at its point, along its tangent.
            Func<Point3d, Vector3d, Line> rail = (q, u) => new Line(q - u * big, q + u * big);
            // Each rail is the tangent line at its point, so a circle that touches a rail at that
            // point also touches the curve there.
            Line rA = rail(Ap, uA), rB = rail(Bp, uB);

            // Automatic: parallel directions use the free mode, anything else the perpendicular leg.
            if (dir < 0)
                dir = Math.Abs(Cross(uA, uB)) < 1e-6 ? 0 : 2;

            // The first pass solves on the rails, with the start at Ap and the join reference at
            // Bp. In free mode this is already final, because the circle touches rail B at Bp,
            // where the rail is tangent to curve 2; other modes take it only as a starting guess.
            FilletPtResult q0 = SolveOnLine(rA, Ap, rB, Bp, dir, tol);
            if (!q0.Ok) return q0;                        // hands back the first error
            if (dir != 0)
            {
                // Newton on the centre's distance along its leg and the join's parameter on curve 2, until the
                // centre sits as far from curve 2 (along its normal) as from the start point.
                Vector3d U = dir == 1 ? uA : Rot90(uA);
                // U is the leg the centre moves on: curve 1's tangent in mode 1 and its left
                // normal in mode 2. ctr, the first unknown, is the centre's signed distance from
                // Ap along U.
                double ctr = Vector3d.Multiply(q0.Center - Ap, U);
                // near, the second unknown, starts at the parameter on curve 2 closest to the rail
                // solution's join.
                double near = B.Clamp(B.Closest(q0.T2));
                Point3d bp; Vector3d bd; B.Eval(near, out bp, out bd);
                // side ties the sign of ctr to the side of curve 2 the centre lies on, so the
                // offset from curve 2 keeps pointing toward the centre as ctr changes.
                double side = Vector3d.Multiply(q0.Center - bp, Rot90(bd)) * ctr >= 0 ? 1 : -1;

                // Gap between the centre on its leg and the point offset from curve 2 by the same distance.
                Func<double, double, Vector3d> res = delegate (double sv, double tv) {
                    Point3d Bp2; Vector3d Bd2; B.Eval(tv, out Bp2, out Bd2);
                    // The residual vanishes when the centre Ap + U*sv also lies at distance |sv|
                    // along curve 2's normal at tv, i.e. when the circle of radius |sv| through Ap
                    // touches curve 2 there.
                    return (Ap + U * sv) - (Bp2 + Rot90(Bd2) * (side * sv));
                };
                // eps is the finite-difference step on curve 2's parameter, and dx the step on
                // ctr.
                double eps = Math.Max(1e-10, (B.T1 - B.T0) * 1e-7), dx = Math.Max(1e-9, size * 1e-9);
                bool okish = false;
                // Newton iteration with a numerical Jacobian; only the curve step is capped at a
                // quarter of the domain, and near is clamped to an open curve's domain.
                for (int it = 0; it < 60; it++)
                {
                    Vector3d F = res(ctr, near);
                    if (F.Length < size * 1e-11) { okish = true; break; }
                    // Near the end of an open curve the difference is taken backward to stay
                    // inside the domain.
                    double e2 = (!B.IsLine && !B.Closed && near + eps > B.T1) ? -eps : eps;
                    Vector3d J1 = (res(ctr + dx, near) - F) / dx;
                    Vector3d J2 = (res(ctr, near + e2) - F) / e2;
                    double det = Cross(J1, J2);
                    if (Math.Abs(det) < 1e-300) break;
                    double step1 = Cross(-F, J2) / det, step2 = Cross(J1, -F) / det;
                    double cap = (B.T1 - B.T0) * 0.25;
                    step2 = Math.Max(-cap, Math.Min(cap, step2));
                    ctr += step1;
                    near = B.Clamp(near + step2);
                }
                // Without convergence, a residual under size*1e-8 is still accepted, the same
                // loose test RefineCenters uses.
                if (!okish && res(ctr, near).Length > size * 1e-8) { r.Error = "这个起点上找不到和第二条线相切的圆(曲线段的接上点要落在这段上)。"; return r; }

                mB = near;
                Point3d Bp3; Vector3d bd3; B.Eval(mB, out Bp3, out bd3);
                // The final arc is solved in free mode on the tangent line to curve 2 at the
                // refined join, so it passes through Ap and touches curve 2 at Bp3.
                q0 = SolveOnLine(rA, Ap, rail(Bp3, bd3), Bp3, 0, tol);
                if (!q0.Ok) return q0;
            }

            ArcCurve arcC = new ArcCurve(q0.Arc);
            // Curve 2 is kept from the join in the arc's end direction; when that fails, Keep2 is
            // still set and TrimError explains it.
            Curve c2new = B.Keep(mB, arcC.TangentAtEnd, tol);      // keep curve 2 on the side the arc runs into

            // Curve 1 is kept on the side facing away from the arc (along curve 1 unless in mode 2).
            Vector3d leg = -arcC.TangentAtStart;
            // The choice mirrors SolveOnLine: away from the join along curve 1's tangent, except
            // in mode 2, where the reversed start tangent already runs along curve 1.
            if (dir != 2)
            {
                double along = Vector3d.Multiply(q0.T2 - Ap, uA);
                if (Math.Abs(along) > 1e-6 * Math.Max(1, q0.Radius))
                    leg = along > 0 ? -uA : uA;
            }
            // A null c1new is not an error; Keep1 only records whether anything of curve 1
            // remains.
            Curve c1new = A.Keep(mA, leg, tol);

            // The result carries the arc from the final rail solve, with T1 the start point and T2
            // the join, all still in plane coordinates until ToWorld.
            var res2 = new FilletPtResult
            {
                Ok = true, Arc = q0.Arc, Center = q0.Center, Radius = q0.Radius, T1 = q0.T1, T2 = q0.T2,
                Kept1 = c1new, Keep1 = c1new != null, Kept2 = c2new, Keep2 = true,
                TrimError = c2new == null
                    ? (B.Closed ? "整圆 / 单根封闭的曲线修剪不了(关掉「修剪」只画圆弧)。" : "第二条线不够长：圆弧接上以后要接着往前走的那一头已经没有线了(换个位置点或换「起点」方式)。")
                    : null
            };
            ToWorld(res2, toL, s1, s2);
            return res2;
        }

        /// <summary>
        /// Keeps the line from the tangent point to its end lying furthest along the ray from <paramref name="o"/>;
        /// fails when that end does not reach past <paramref name="tDist"/>.
        /// </summary>
        private static string Keep(Line ln, Point3d o, Vector3d ray, Point3d tangent, double tDist, double tol, out Line kept)
        {
            kept = Line.Unset;
            // d1 and d2 measure each end along the ray from the corner; the further end must lie
            // past the tangent distance plus tol, or the line stops short of its tangent point.
            double d1 = Vector3d.Multiply(ln.From - o, ray);
            double d2 = Vector3d.Multiply(ln.To - o, ray);
            Point3d keepEnd = d1 >= d2 ? ln.From : ln.To;
            if (Math.Max(d1, d2) <= tDist + tol) return "有一条线不够长：切点落在线的外面了(圆角太大，或者线在交点另一边)。";
            // Example: corner at the origin, ray +X, tangent distance 3.41 and a line from (0,0)
            // to (10,0) keep (3.41,0) to (10,0); a line ending at (3,0) fails.
            kept = new Line(tangent, keepEnd);
            return null;
        }

        /// <summary>A segment picked for filleting: its curve, and its line when it is straight.</summary>
        public class FSeg
        {
            public Curve C;       // the segment curve
            public bool IsLine;
            public Line L;

            public static FSeg Of(Curve seg, double tol)
            {
                if (seg == null) return null;
                Line ln;
                // A straight segment keeps the given curve as C and records its line; any other
                // segment stores a duplicate of the curve.
                if (FilletPt.SegLine(seg, tol, out ln)) return new FSeg { C = seg, IsLine = true, L = ln };
                return new FSeg { C = seg.DuplicateCurve() };
            }
            /// <summary>
            /// Builds a segment from a bare line, with a new LineCurve as its curve.
            /// </summary>
            public static FSeg OfLine(Line l) { return new FSeg { C = new LineCurve(l), IsLine = true, L = l }; }
        }

        /// <summary>
        /// A segment moved into the XY plane for solving. A line is parametrised by length from its start and
        /// runs on past both ends; a curve keeps its own domain.
        /// </summary>
        private class LSeg
        {
            public bool IsLine;
            public bool Closed;
            public Line L;
            public Vector3d D;      // unit direction of a line
            public Curve C;
            /// <summary>
            /// T0 and T1 are the solving domain: for a line, distance from L.From extended by ext
            /// past both ends; for a curve, its own domain.
            /// </summary>
            public double T0;
            public double T1;

            public static LSeg Make(FSeg s, Transform toLocal, double ext)
            {
                var g = new LSeg { IsLine = s.IsLine };
                if (s.IsLine)
                {
                    Line ln = s.L;
                    // The line is moved into plane coordinates and flattened, so all evaluation is
                    // 2D.
                    ln.Transform(toLocal);
                    ln.FromZ = 0;
                    ln.ToZ = 0;
                    g.L = ln;
                    g.D = ln.Direction;
                    double len = g.D.Length;
                    g.D.Unitize();
                    g.T0 = -ext;
                    // Example: a line of length 10 with ext 5 gets the domain [-5, 15].
                    g.T1 = len + ext;
                }
                else
                {
                    Curve cv = s.C.DuplicateCurve();
                    cv.Transform(toLocal);
                    // The curve is duplicated before it is transformed, and when projection
                    // returns null the unprojected copy is used.
                    g.C = Curve.ProjectToPlane(cv, Plane.WorldXY) ?? cv;
                    g.T0 = g.C.Domain.T0;
                    g.T1 = g.C.Domain.T1;
                    // Closed is set only for curves, so a line is never treated as closed.
                    g.Closed = g.C.IsClosed;
                }
                return g;
            }

            /// <summary>Point and unit tangent (in XY) at parameter <paramref name="t"/>.</summary>
            public void Eval(double t, out Point3d p, out Vector3d u)
            {
                if (IsLine)
                {
                    // The parameter is the distance from L.From, so values outside [0, length]
                    // reach the extensions.
                    p = L.From + D * t;
                    u = D;
                    return;
                }
                p = C.PointAt(t);
                u = C.TangentAt(t);
                // The tangent is flattened and normalised again to stay in XY.
                u.Z = 0;
                u.Unitize();
            }

            /// <summary>Parameter of the closest point to <paramref name="q"/> (the domain start when none is found).</summary>
            public double Closest(Point3d q)
            {
                // For a line the projected parameter may fall outside the drawn line, or even
                // outside the extended domain.
                if (IsLine) return Vector3d.Multiply(q - L.From, D);
                double t;
                // A failed closest-point search falls back to the domain start.
                if (!C.ClosestPoint(q, out t)) return T0;
                return t;
            }

            /// <summary>Clamps a parameter to the domain of an open curve; lines and closed curves pass it through.</summary>
            public double Clamp(double t)
            {
                // An open curve's parameter is held within [T0, T1]; lines and closed curves are
                // returned unchanged.
                if (!IsLine && !Closed) return Math.Max(T0, Math.Min(T1, t));
                return t;
            }

            /// <summary>
            /// The part of the segment running from parameter <paramref name="t"/> along <paramref name="dir"/>,
            /// starting at that point; null when nothing is left there or the curve is closed.
            /// </summary>
            public Curve Keep(double t, Vector3d dir, double tol)
            {
                Point3d at; Vector3d tan;
                Eval(t, out at, out tan);
                if (IsLine)
                {
                    // As in KeepFrom, the end furthest along dir is kept from the point. When the
                    // point lies on an extension, the kept line reaches past the original end.
                    double dFrom = Vector3d.Multiply(L.From - at, dir);
                    double dTo = Vector3d.Multiply(L.To - at, dir);
                    if (Math.Max(dFrom, dTo) <= tol) return null;
                    return new LineCurve(at, dFrom >= dTo ? L.From : L.To);
                }
                // Closed curves are never trimmed and give null.
                if (Closed) return null;

                // The curve's own tangent decides whether dir runs toward T1 or toward T0.
                bool forward = Vector3d.Multiply(tan, dir) > 0;
                Curve piece = null;
                try
                {
                    if (forward)
                    {
                        // A point at the very end of the domain leaves nothing in that direction.
                        if (t < T1 - 1e-12) piece = C.Trim(t, T1);
                    }
                    else if (t > T0 + 1e-12)
                    {
                        piece = C.Trim(T0, t);
                    }
                }
                catch { }
                // A Trim that throws or returns null gives null.
                if (piece == null) return null;
                // The backward piece runs from T0 to t, so it is reversed to start at the tangent
                // point as well.
                if (!forward) piece.Reverse();          // always start at the tangent point
                // A piece no longer than tol counts as nothing left.
                return piece.GetLength() > tol ? piece : null;
            }
        }
    }       // end public static class FilletPt
}   // end namespace
