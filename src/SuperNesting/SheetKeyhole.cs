/*
 * Turns an irregular sheet with holes into one simple polygon, so the nesting side that only takes
 * single rings never places a part over a hole. Each hole is joined to the boundary by a narrow
 * slit (a keyhole cut): from the hole's right-most point a straight bridge runs to the nearest
 * boundary vertex it can see without crossing any edge, and the ring walks in along one side of
 * the bridge, round the hole and back out along the other side. The two sides of the bridge are
 * pulled apart along their neighbouring edges by half the slit width, so every new point lies on
 * the original outlines and the sheet only loses the slit itself. Polygons are flat arrays X0, Y0,
 * X1, Y1, ... without a closing repeat. Holes that find no clear bridge are left out and counted
 * as failed; the sheet then treats them as solid material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Acute.Cmd._AcuteRemnant;

namespace Acute.Cmd.SuperNesting
{
    public static class SheetKeyhole
    {
        public static double[] KeyholeMerge(double[] outer, List<double[]> holes, double gap, out int failedHoles, out int mergedHoles)
        {
            failedHoles = 0; mergedHoles = 0;
            var ring = ToPoints(outer);
            if (ring.Count < 3) return outer;
            if (RemnantCore.SignedArea(ring) < 0) ring.Reverse();   // 外环逆时针

            var rest = new List<List<Point2d>>();
            foreach (var h in holes ?? new List<double[]>())
            {
                var hp = ToPoints(h);
                if (hp.Count < 3 || Math.Abs(RemnantCore.SignedArea(hp)) < 1e-12) { failedHoles++; continue; }
                if (RemnantCore.SignedArea(hp) > 0) hp.Reverse();   // 孔顺时针
                rest.Add(hp);
            }
            // Right-most holes first, so each bridge tends to run to the right towards the outer
            // ring or to a hole merged before it.
            rest = rest.OrderByDescending(h => h.Max(p => p.X)).ToList();

            while (rest.Count > 0)
            {
                var hole = rest[0];
                rest.RemoveAt(0);
                int mi = 0;
                for (int i = 1; i < hole.Count; i++) if (hole[i].X > hole[mi].X) mi = i;

                int best = -1, bestM = -1; double bestD = double.MaxValue;
                // The right-most vertex is tried first; if it sees nothing, any other hole vertex.
                var order = Enumerable.Range(0, hole.Count).OrderBy(i => i == mi ? 0 : 1).ToList();
                foreach (int m in order)
                {
                    for (int pi = 0; pi < ring.Count; pi++)
                    {
                        double d = hole[m].DistanceTo(ring[pi]);
                        if (d >= bestD || d < 1e-9) continue;
                        if (!Clear(ring, pi, hole, m, rest)) continue;
                        best = pi; bestM = m; bestD = d;
                    }
                    if (best >= 0) break;
                }
                if (best < 0) { failedHoles++; continue; }
                ring = Join(ring, best, hole, bestM, gap);
                mergedHoles++;
            }

            var flat = new double[ring.Count * 2];
            for (int i = 0; i < ring.Count; i++) { flat[i * 2] = ring[i].X; flat[i * 2 + 1] = ring[i].Y; }
            return flat;
        }

        /// <summary>
        /// Walks the ring up to vertex pi, crosses to the hole, goes round it once and comes back:
        /// ..., prev, Pa, Mb, h1, ..., hk, Ma, Pb, next, ... where Pa/Pb sit on the ring edges
        /// beside P and Mb/Ma on the hole edges beside M.
        /// </summary>
        static List<Point2d> Join(List<Point2d> ring, int pi, List<Point2d> hole, int mi, double gap)
        {
            int n = ring.Count, k = hole.Count;
            Point2d p = ring[pi], prev = ring[(pi - 1 + n) % n], next = ring[(pi + 1) % n];
            Point2d m = hole[mi], h1 = hole[(mi + 1) % k], hk = hole[(mi - 1 + k) % k];
            double half = Math.Max(gap, 0) * 0.5;
            var res = new List<Point2d>(n + k + 4);
            for (int i = 0; i < pi; i++) res.Add(ring[i]);
            res.Add(Toward(p, prev, half));
            res.Add(Toward(m, h1, half));
            for (int j = 1; j < k; j++) res.Add(hole[(mi + j) % k]);
            res.Add(Toward(m, hk, half));
            res.Add(Toward(p, next, half));
            for (int i = pi + 1; i < n; i++) res.Add(ring[i]);
            return res;
        }

        /// <summary>A point moved from a toward b by d, never past a quarter of the edge.</summary>
        static Point2d Toward(Point2d a, Point2d b, double d)
        {
            double len = a.DistanceTo(b);
            if (len < 1e-12 || d <= 0) return a;
            double s = Math.Min(d, len * 0.25) / len;
            return new Point2d(a.X + (b.X - a.X) * s, a.Y + (b.Y - a.Y) * s);
        }

        /// <summary>
        /// The bridge from hole vertex m to ring vertex pi crosses no ring edge, no edge of this or
        /// any other waiting hole, and runs through the sheet's material.
        /// </summary>
        static bool Clear(List<Point2d> ring, int pi, List<Point2d> hole, int m, List<List<Point2d>> rest)
        {
            Point2d a = hole[m], b = ring[pi];
            int n = ring.Count;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                if (i == pi || j == pi) continue;
                if (Touches(a, b, ring[i], ring[j])) return false;
            }
            int k = hole.Count;
            for (int i = 0; i < k; i++)
            {
                int j = (i + 1) % k;
                if (i == m || j == m) continue;
                if (Touches(a, b, hole[i], hole[j])) return false;
            }
            foreach (var h in rest)
                for (int i = 0; i < h.Count; i++)
                    if (Touches(a, b, h[i], h[(i + 1) % h.Count])) return false;
            var mid = new Point2d((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);
            if (!Inside(ring, mid) || Inside(hole, mid)) return false;
            foreach (var h in rest) if (Inside(h, mid)) return false;
            return true;
        }

        /// <summary>Segments ab and cd cross or touch.</summary>
        static bool Touches(Point2d a, Point2d b, Point2d c, Point2d d)
        {
            double d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
            const double e = 1e-12;
            if (((d1 > e && d2 < -e) || (d1 < -e && d2 > e)) && ((d3 > e && d4 < -e) || (d3 < -e && d4 > e))) return true;
            return (Math.Abs(d1) <= e && On(c, d, a)) || (Math.Abs(d2) <= e && On(c, d, b))
                || (Math.Abs(d3) <= e && On(a, b, c)) || (Math.Abs(d4) <= e && On(a, b, d));
        }

        static double Cross(Point2d o, Point2d a, Point2d b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

        static bool On(Point2d a, Point2d b, Point2d p) =>
            p.X >= Math.Min(a.X, b.X) - 1e-12 && p.X <= Math.Max(a.X, b.X) + 1e-12 &&
            p.Y >= Math.Min(a.Y, b.Y) - 1e-12 && p.Y <= Math.Max(a.Y, b.Y) + 1e-12;

        static bool Inside(List<Point2d> poly, Point2d p)
        {
            bool c = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                    p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    c = !c;
            return c;
        }

        static List<Point2d> ToPoints(double[] flat)
        {
            var pts = new List<Point2d>();
            if (flat == null) return pts;
            for (int i = 0; i + 1 < flat.Length; i += 2) pts.Add(new Point2d(flat[i], flat[i + 1]));
            if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-9) pts.RemoveAt(pts.Count - 1);
            return pts;
        }
    }
}
