/*
 * Generates the centerline of a straight split cut with tabs, finds where its label goes, and
 * orders the result pieces for numbering. BuildCutPath works in coordinates along and across P→Q
 * and places one tab per interval: a sampled puzzle profile, a square tooth or a seeded random
 * triangle. LabelAnchor reads that same path back, projecting each off-axis segment onto the cut
 * to find the longest tab-free gap. Order sorts piece midpoints by banded rows, banded columns or
 * plain coordinates, and OrderRing uses Order to rank ring centres before sweeping each centre's
 * pieces by angle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Acute.Cmd.SplitObject
{
    /// <summary>
    /// Split tabs. A cut from P to Q is straight; the tab geometry is spaced evenly
    /// along it, one tab centred in each of the tenon intervals.
    /// </summary>
    public static class SoTenon
    {
        // Puzzle tenon profile: cubic bezier segments sampled into a centerline,
        // half-span 1.0186, depth 1.4472. Mirrored about X=0 for the second half.
        private static readonly double[][] kPz = new double[][] {
            new double[]{ -1.0, 0.0, -0.8541, 0.0001, -0.7214, 0.0848, -0.6599, 0.2173 },
            new double[]{ -0.6599, 0.2173, -0.5984, 0.3497, -0.6193, 0.5058, -0.7136, 0.6173 },
            new double[]{ -0.7136, 0.6173, -0.7136, 0.6173, -0.9378, 0.8827, -0.9378, 0.8827 },
            new double[]{ -0.9378, 0.8827, -1.0241, 0.9847, -1.0432, 1.1274, -0.987, 1.2485 },
            new double[]{ -0.987, 1.2485, -0.9307, 1.3697, -0.8094, 1.4472, -0.6758, 1.4472 },
        };
        private const double kPzHalfSpan = 1.0186;
        private const double kPzDepth = 1.4472;

        /// <summary>
        /// Each kPz row holds four bezier control points (x0,y0,x1,y1,x2,y2,x3,y3). A segment whose
        /// inner control points coincide with its ends is straight, so it gets one step instead of
        /// 12. Every segment but the last drops its end sample because the next segment starts
        /// there. The sampled half runs from x=-1 up to the top, and the reversed mirror brings it
        /// back down to x=+1.
        /// </summary>
        private static List<Point2d> PuzzleProfile()
        {
            var profile = new List<Point2d>();
            for (int si = 0; si < kPz.Length; si++)
            {
                double[] seg = kPz[si];
                bool lin = (seg[2] == seg[0] && seg[3] == seg[1] && seg[4] == seg[6] && seg[5] == seg[7]);
                int n = lin ? 1 : 12;
                int last = si == kPz.Length - 1 ? n : n - 1;
                for (int i = 0; i <= last; i++)
                {
                    double t = (double)i / n, m = 1 - t;
                    profile.Add(new Point2d(
                        m * m * m * seg[0] + 3 * m * m * t * seg[2] + 3 * m * t * t * seg[4] + t * t * t * seg[6],
                        m * m * m * seg[1] + 3 * m * m * t * seg[3] + 3 * m * t * t * seg[5] + t * t * t * seg[7]));
                }
            }
            for (int j = profile.Count - 1; j >= 0; j--)
                profile.Add(new Point2d(-profile[j].X, profile[j].Y)); // mirrored half
            return profile;
        }

        /// <summary>Cut centerline along P→Q with evenly spaced tabs.
        /// dir: 2 = alternating sides, 0/1 = all tabs on one side chosen by the cut direction.</summary>
        public static List<Point2d> BuildCutPath(Point2d P, Point2d Q, double extP, double extQ,
            int tenons, int style, int dir, double tabH)
        {
            // The path starts extP before P and ends extQ past Q on the axis. Tabs are added only
            // when there is at least one tenon, the cut is longer than 6 and the tab width reaches
            // minW; otherwise the result is just the two extended end points. A zero-length cut
            // returns an empty list.
            var path = new List<Point2d>();
            double ux = Q.X - P.X, uy = Q.Y - P.Y, seg = Math.Sqrt(ux * ux + uy * uy);
            if (seg < 1e-6) return path;
            // (vx, vy) is the left-hand normal of the cut, so a positive s in at() offsets to that
            // side.
            ux /= seg; uy /= seg; double vx = -uy, vy = ux;
            Func<double, double, Point2d> at = (u, s) => new Point2d(P.X + ux * u + vx * s, P.Y + uy * u + vy * s);
            path.Add(at(-extP, 0));
            double pitch = tenons > 0 ? seg / tenons : 0, w = 0, toothH = 0;
            if (tenons > 0)
            {
                if (tabH > 0.01)
                {
                    toothH = tabH;
                    // With an explicit height, puzzle tabs keep the profile's width-to-depth ratio
                    // and other styles use 1.25 × height. If that exceeds 60 % of the pitch, width
                    // and height shrink together. Example: tabH 10, pitch 10, square style gives w
                    // 12.5 > 6, so k = 0.48, w = 6, toothH = 4.8.
                    w = style == 0 ? toothH * (kPzHalfSpan / (kPzDepth * 0.5)) : toothH * 1.25;
                    if (w > pitch * 0.6 && pitch > 0) { double k = pitch * 0.6 / w; w *= k; toothH *= k; }
                }
                else
                {
                    // Without a height, size follows the cut length. Example: a 40-long cut with 2
                    // tenons has pitch 20, so w = min(max(4,10),12) = 10 and toothH =
                    // min(max(3,8),25) = 8.
                    w = Math.Min(Math.Max(4.0, seg * 0.25), pitch * 0.6);
                    toothH = Math.Min(Math.Max(3.0, seg * 0.2), 25.0);
                }
            }
            // Minimum usable tab width per style; below it no tabs are drawn and the cut stays
            // straight.
            double minW = style == 0 ? 4 : style == 2 ? 2 : 1;
            Random rand = null;
            if (style == 2)
            {
                // Random style seeds its generator from the end coordinates rounded to 0.1, so the
                // same P and Q always reproduce the same tabs.
                double a = P.X, b = P.Y, c = Q.X, d = Q.Y;
                long hv = 17;
                foreach (double v in new[] { a, b, c, d }) hv = unchecked(hv * 1000003 + (long)Math.Round(v * 10));
                rand = new Random((int)(hv ^ (hv >> 32)));
            }
            if (tenons > 0 && seg > 6.0 && w >= minW)
            {
                var prof = style == 0 ? PuzzleProfile() : null;
                // sc maps the profile's full span of 2 × kPzHalfSpan onto the tab width w.
                double sc = w / (kPzHalfSpan * 2), opp = 1;
                if (dir != 2)
                {
                    // For a fixed side, the sign of the larger normal component decides: dir 0
                    // puts tabs toward that axis's negative side, dir 1 toward its positive side.
                    // opp flips the offset when the cut's own normal points the other way, so tabs
                    // land on the same side whichever way the cut runs.
                    double perpC = Math.Abs(vx) >= Math.Abs(vy) ? vx : vy;
                    bool want = dir == 0;
                    if ((perpC < 0) != want) opp = -1;
                }
                for (int fi = 0; fi < tenons; fi++)
                {
                    double center = seg * (fi + 0.5) / tenons;
                    // With dir 2, odd-indexed tabs flip to the opposite side.
                    double fv = (dir == 2 && (fi % 2 != 0)) ? -opp : opp;
                    if (style == 0)
                    {
                        foreach (var ppt in prof) path.Add(at(center + ppt.X * sc, ppt.Y * sc * fv));
                    }
                    else if (style == 2)
                    {
                        // Random tabs vary width to 60–100 % and height to 65–100 % of nominal,
                        // and shift the centre by up to 30 % of the free pitch. The centre is
                        // clamped half a unit from each end, and the apex is offset by up to 35 %
                        // of the width, giving a skewed triangle.
                        double wn = w * (0.6 + 0.4 * rand.NextDouble());
                        double hn = toothH * (0.65 + 0.35 * rand.NextDouble());
                        double cn = center + (pitch - wn) * 0.3 * (2 * rand.NextDouble() - 1);
                        cn = Math.Max(wn / 2 + 0.5, Math.Min(seg - wn / 2 - 0.5, cn));
                        double fc = cn + wn * 0.35 * (2 * rand.NextDouble() - 1);
                        path.Add(at(cn - wn / 2, 0));
                        path.Add(at(fc, hn * fv));
                        path.Add(at(cn + wn / 2, 0));
                    }
                    else
                    {
                        // A square tooth steps up from the axis, across width w at height toothH,
                        // and back down.
                        path.Add(at(center - w / 2, 0));
                        path.Add(at(center - w / 2, toothH * fv));
                        path.Add(at(center + w / 2, toothH * fv));
                        path.Add(at(center + w / 2, 0));
                    }
                }
            }
            path.Add(at(seg + extQ, 0));
            return path;
        }

        /// <summary>Anchor for the measurement label: the middle of the longest stretch of the cut free of tabs.</summary>
        public static Point2d LabelAnchor(Point2d P, Point2d Q, List<Point2d> path)
        {
            // Every path segment with a nonzero perpendicular offset at either end counts as
            // occupied, and its projection onto the cut is recorded. The label goes at the
            // midpoint of the widest gap between occupied spans, including the gaps before the
            // first span and after the last. Fewer than four points cannot hold a tab, so the
            // plain midpoint is returned.
            var mid = new Point2d((P.X + Q.X) / 2, (P.Y + Q.Y) / 2);
            if (path.Count < 4) return mid;
            double ux = Q.X - P.X, uy = Q.Y - P.Y, seg = Math.Sqrt(ux * ux + uy * uy);
            if (seg < 1e-6) return mid;
            ux /= seg; uy /= seg;
            var runs = new List<Tuple<double, double>>();
            double lo, run0, run1, cmax;
            for (int i = 0; i + 1 < path.Count; i++)
            {
                double sa = (path[i].X - P.X) * (-uy) + (path[i].Y - P.Y) * ux;
                double sb = (path[i + 1].X - P.X) * (-uy) + (path[i + 1].Y - P.Y) * ux;
                if (!(Math.Abs(sa) < 1e-6 && Math.Abs(sb) < 1e-6))
                {
                    double ta = (path[i].X - P.X) * ux + (path[i].Y - P.Y) * uy;
                    double tb = (path[i + 1].X - P.X) * ux + (path[i + 1].Y - P.Y) * uy;
                    runs.Add(Tuple.Create(Math.Min(ta, tb), Math.Max(ta, tb)));
                }
            }
            if (runs.Count == 0) return mid;
            runs.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            // The sweep over sorted spans tracks cmax, the furthest covered position; a span
            // starting past cmax opens a gap. Example: seg 30 with spans [5,10] and [20,25] gives
            // gaps 0–5, 10–20 and 25–30, so the anchor lands at u = 15.
            run0 = 0; run1 = 0; cmax = 0;
            foreach (var rn in runs)
            {
                if (rn.Item1 - cmax > run1 - run0) { run0 = cmax; run1 = rn.Item1; }
                cmax = Math.Max(cmax, rn.Item2);
            }
            if (seg - cmax > run1 - run0) { run0 = cmax; run1 = seg; }
            // If the spans cover the whole cut, fall back to the midpoint.
            if (run1 - run0 < 1e-6) return mid;
            lo = (run0 + run1) / 2;
            return new Point2d(P.X + ux * lo, P.Y + uy * lo);
        }
    }

    /// <summary>
    /// Ordering of resulting pieces.
    /// Mode: 0 = rows top-down then X, 1 = columns left-right then Y, 2 = X then top-down,
    /// 3 = X descending then top-down, 4 = Y descending then X, 5 = Y then X.
    /// </summary>
    public static class SoOrder
    {
        /// <summary>
        /// Returns indices into mids, not points. Rows (mode 0) and columns (mode 1) group
        /// midpoints into bands at least 10 wide, or 3 % of the larger extent, so slightly
        /// misaligned pieces share a row. Other modes compare raw coordinates with a 1e-6
        /// tolerance. Ties fall back to index order, so the result is deterministic.
        /// </summary>
        public static List<int> Order(List<Point2d> mids, int mode)
        {
            int n = mids.Count;
            var ids = Enumerable.Range(0, n).ToList();
            if (n <= 1) return ids;
            double x0 = mids.Min(p => p.X), x1 = mids.Max(p => p.X);
            double y0 = mids.Min(p => p.Y), y1 = mids.Max(p => p.Y);
            double band = Math.Max(10.0, 0.03 * Math.Max(x1 - x0, y1 - y0));
            // Example: with band 10 and y0 0, Y 9.9 lands in lane 0 and Y 10 in lane 1; the 1e-9
            // keeps exact multiples from flooring one lane low.
            Func<double, double, int> lane = (v, lo) => (int)Math.Floor((v - lo) / band + 1e-9);
            Comparison<int> cmp = (a, b) =>
            {
                var A = mids[a]; var B = mids[b];
                switch (mode)
                {
                    case 1:
                        int ca = lane(A.X, x0), cb = lane(B.X, x0);
                        if (ca != cb) return ca.CompareTo(cb);
                        if (Math.Abs(A.Y - B.Y) > 1e-6) return A.Y.CompareTo(B.Y);
                        return A.X.CompareTo(B.X);
                    case 2:
                        if (Math.Abs(A.X - B.X) > 1e-6) return A.X.CompareTo(B.X);
                        return B.Y.CompareTo(A.Y);
                    case 3:
                        if (Math.Abs(A.X - B.X) > 1e-6) return B.X.CompareTo(A.X);
                        return B.Y.CompareTo(A.Y);
                    case 4:
                        if (Math.Abs(A.Y - B.Y) > 1e-6) return B.Y.CompareTo(A.Y);
                        return A.X.CompareTo(B.X);
                    case 5:
                        if (Math.Abs(A.Y - B.Y) > 1e-6) return A.Y.CompareTo(B.Y);
                        return A.X.CompareTo(B.X);
                    default:
                        int ra = lane(A.Y, y0), rb = lane(B.Y, y0);
                        // Higher Y lanes sort first, giving top-down rows.
                        if (ra != rb) return rb.CompareTo(ra);
                        if (Math.Abs(A.X - B.X) > 1e-6) return A.X.CompareTo(B.X);
                        return B.Y.CompareTo(A.Y);
                }
            };
            return ids.OrderBy(i => i, Comparer<int>.Create((a, b) => { int c = cmp(a, b); return c != 0 ? c : a.CompareTo(b); })).ToList();
        }

        /// <summary>
        /// Centres are ranked in row order, then each centre's pieces (grp[i] == c) are listed
        /// counterclockwise by angle from the positive X axis. Angles just below 2π snap to 0.
        /// Pieces whose group matches no centre are appended in index order; grp must be at least
        /// as long as mids.
        /// </summary>
        public static List<int> OrderRing(List<Point2d> mids, List<int> grp, List<Point2d> centers)
        {
            var order = new List<int>();
            foreach (int c in Order(centers, 0))
            {
                var ctr = centers[c];
                Func<int, double> ang = k =>
                {
                    double a = Math.Atan2(mids[k].Y - ctr.Y, mids[k].X - ctr.X);
                    if (a < 0) a += 2 * Math.PI;
                    if (a >= 2 * Math.PI - 1e-9) a = 0;
                    return a;
                };
                order.AddRange(Enumerable.Range(0, mids.Count).Where(i => grp[i] == c).OrderBy(ang).ThenBy(i => i));
            }
            for (int i = 0; i < mids.Count; i++)
                if (!order.Contains(i)) order.Add(i);
            return order;
        }
    }
}
