/*
 * The picked outlines of a split, in the session's local 2D space. A ring is one closed outline
 * as a polyline, measured by arc length from its first vertex (PointAt, Tangent, Norm), with
 * point-in-ring, nearest-point and ray tests. A strip is one piece of material: its outer ring and
 * the rings directly inside it, split by size into holes (cut through) and pins (small holes the
 * cuts stay clear of). Ring 0 of a strip is the outer ring and rings 1.. are its holes; a cut
 * names its two ends by ring index and arc length. The session keeps the strips, the local plane
 * with its transforms, and the objects that follow the pieces.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Acute.Cmd.SplitObject
{
    /// <summary>A pick: strips, plane, transforms, followers, tied to one document.</summary>
    public class SoSession
    {
        public uint DocSerial;                 // RhinoDoc.RuntimeSerialNumber of the picked document
        public Plane Plane;                    // fitted plane of the outlines
        public double Tol;                     // document tolerance, floored
        public Transform ToLocal, ToWorld;     // plane ↔ world XY
        public List<SoStrip> Strips = new List<SoStrip>();
        /// <summary>Objects moving with the piece they lie in: id and local reference point.</summary>
        public List<Tuple<Guid, Point2d>> Followers = new List<Tuple<Guid, Point2d>>();
        /// <summary>How many followers were found inside the material without being picked.</summary>
        public int AutoFollowers;
    }

    /// <summary>One cut: from ring aR at arc length aT to ring bR at arc length bT.</summary>
    public class SoCut
    {
        public int aR, bR;
        public double aT, bT;
    }

    /// <summary>A ray's first crossing: ring R at arc length T, point Q, distance Dist from the start.</summary>
    public class SoHit
    {
        public bool Ok;
        public int R = -1;
        public double T;
        public Point2d Q;
        public double Dist = double.MaxValue;   // any real hit is nearer
    }

    /// <summary>One piece of material: outer ring, rings directly inside, sorted into holes and pins.</summary>
    public class SoStrip
    {
        public SoRing Outer;
        public List<SoRing> Inner = new List<SoRing>();   // every ring inside, holes and pins
        public List<SoRing> Holes = new List<SoRing>();   // inner rings cuts may end on
        public List<SoRing> Pins = new List<SoRing>();    // small inner rings (screw holes) cuts avoid

        /// <summary>The outer ring and the holes; pins are not cut to.</summary>
        public int RingCount { get { return 1 + Holes.Count; } }

        public SoRing Ring(int i) { return i == 0 ? Outer : Holes[i - 1]; }

        public Point2d Pt(int r, double t) { return Ring(r).PointAt(t); }

        /// <summary>Inner rings whose larger box side is under <paramref name="pinLimit"/> become
        /// pins, the rest holes, each list in Inner's order.</summary>
        public void Classify(double pinLimit)
        {
            Holes.Clear(); Pins.Clear();
            foreach (SoRing r in Inner)
            {
                double x0, y0, x1, y1;
                r.BBox(out x0, out y0, out x1, out y1);
                if (Math.Max(x1 - x0, y1 - y0) < pinLimit) Pins.Add(r); else Holes.Add(r);
            }
        }

        /// <summary>Inside the outer ring and outside every inner ring.</summary>
        public bool InMaterial(Point2d p)
        {
            if (!Outer.Contains(p)) return false;
            foreach (SoRing h in Inner) if (h.Contains(p)) return false;
            return true;
        }
    }

    /// <summary>A closed outline as a polyline (each vertex once), parametrised by arc length.</summary>
    public class SoRing
    {
        public Curve Src;                                  // the local source curve
        public Guid SrcId;                                 // its document object
        public List<Point2d> Pts = new List<Point2d>();
        /// <summary>Arc length at each vertex; Prefix[n] is the perimeter. Filled by Build.</summary>
        public double[] Prefix = new double[0];
        public double Perim;
        double m_x0, m_y0, m_x1, m_y1;

        /// <summary>Measures the ring after Pts is final: prefix lengths, perimeter and box.</summary>
        public void Build()
        {
            int n = Pts.Count;
            Prefix = new double[n + 1];
            double s = 0;
            m_x0 = m_y0 = double.MaxValue; m_x1 = m_y1 = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                Prefix[i] = s;
                if (n > 1) s += Pts[i].DistanceTo(Pts[(i + 1) % n]);
                m_x0 = Math.Min(m_x0, Pts[i].X); m_x1 = Math.Max(m_x1, Pts[i].X);
                m_y0 = Math.Min(m_y0, Pts[i].Y); m_y1 = Math.Max(m_y1, Pts[i].Y);
            }
            Prefix[n] = s;
            Perim = s;
            if (n == 0) m_x0 = m_y0 = m_x1 = m_y1 = 0;
        }

        public void BBox(out double x0, out double y0, out double x1, out double y1)
        {
            x0 = m_x0; y0 = m_y0; x1 = m_x1; y1 = m_y1;
        }

        /// <summary>Arc length wrapped into [0, Perim): -1 on a ring of 100 gives 99.</summary>
        public double Norm(double t)
        {
            if (!(Perim > 0)) return 0;
            t %= Perim;
            if (t < 0) t += Perim;
            return t >= Perim ? 0 : t;
        }

        /// <summary>Index of the edge (Pts[k] → Pts[k+1]) holding wrapped arc length t.</summary>
        int Edge(double t)
        {
            int n = Pts.Count;
            int lo = 0, hi = n - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (Prefix[mid] <= t) lo = mid; else hi = mid - 1;
            }
            return lo;
        }

        public Point2d PointAt(double t)
        {
            int n = Pts.Count;
            if (n == 0) return Point2d.Origin;
            if (n == 1 || !(Perim > 0)) return Pts[0];
            t = Norm(t);
            int k = Edge(t);
            Point2d a = Pts[k], b = Pts[(k + 1) % n];
            double len = Prefix[k + 1] - Prefix[k];
            double f = len > 1e-12 ? (t - Prefix[k]) / len : 0;
            return new Point2d(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f);
        }

        /// <summary>Unit direction of travel at arc length t (the edge holding it).</summary>
        public Vector2d Tangent(double t)
        {
            int n = Pts.Count;
            if (n < 2 || !(Perim > 0)) return new Vector2d(1, 0);
            int k = Edge(Norm(t));
            // Zero-length edges are skipped forward to the next real one.
            for (int g = 0; g < n; g++, k = (k + 1) % n)
            {
                Point2d a = Pts[k], b = Pts[(k + 1) % n];
                double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
                if (len > 1e-12) return new Vector2d(dx / len, dy / len);
            }
            return new Vector2d(1, 0);
        }

        /// <summary>Even-odd point-in-polygon test, box first; a point on an edge may go either way.</summary>
        public bool Contains(Point2d p)
        {
            int n = Pts.Count;
            if (n < 3 || p.X < m_x0 || p.X > m_x1 || p.Y < m_y0 || p.Y > m_y1) return false;
            bool inside = false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Point2d a = Pts[i], b = Pts[j];
                if ((a.Y > p.Y) != (b.Y > p.Y)
                    && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>Distance from p to the ring; <paramref name="t"/> is the arc length of the
        /// nearest point. 1e18 for an empty ring.</summary>
        public double Nearest(Point2d p, out double t)
        {
            t = 0;
            int n = Pts.Count;
            if (n == 0) return 1e18;
            double best = double.MaxValue;
            for (int k = 0; k < n; k++)
            {
                Point2d a = Pts[k], b = Pts[(k + 1) % n];
                double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
                double f = len2 > 1e-24 ? ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2 : 0;
                f = Math.Max(0, Math.Min(1, f));
                double ex = a.X + dx * f - p.X, ey = a.Y + dy * f - p.Y;
                double d = Math.Sqrt(ex * ex + ey * ey);
                if (d < best) { best = d; t = Prefix[k] + (Prefix[k + 1] - Prefix[k]) * f; }
            }
            t = Norm(t);
            return best;
        }

        /// <summary>
        /// Ray from P along D: the nearest crossing with this ring further than
        /// <paramref name="minDist"/> from P (so a ray leaving the ring does not hit its own
        /// start). <paramref name="u"/> is the crossing's arc length.
        /// </summary>
        public bool RayHit(Point2d P, Vector2d D, double minDist, out double u)
        {
            u = 0;
            int n = Pts.Count;
            double dl = Math.Sqrt(D.X * D.X + D.Y * D.Y);
            if (n < 2 || dl < 1e-12) return false;
            double dx = D.X / dl, dy = D.Y / dl;
            double best = double.MaxValue;
            bool hit = false;
            for (int k = 0; k < n; k++)
            {
                Point2d a = Pts[k], b = Pts[(k + 1) % n];
                double ex = b.X - a.X, ey = b.Y - a.Y;
                double den = dx * ey - dy * ex;
                if (Math.Abs(den) < 1e-12) continue;       // parallel to the edge
                double wx = a.X - P.X, wy = a.Y - P.Y;
                double s = (wx * ey - wy * ex) / den;      // distance along the ray
                double f = (wx * dy - wy * dx) / den;      // fraction along the edge
                if (f < 0 || f > 1 || s <= minDist || s >= best) continue;
                best = s;
                u = Prefix[k] + (Prefix[k + 1] - Prefix[k]) * f;
                hit = true;
            }
            if (hit) u = Norm(u);
            return hit;
        }
    }
}
