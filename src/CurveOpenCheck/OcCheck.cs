/*
 * Finds defects in a set of curves and returns them as a flat list of OcIssue records, each
 * holding a kind, a location, an optional second point and a note. Run works in stages that feed
 * each other. Open-curve ends clustered within tol give branch points, and pairwise overlaps give
 * trimmed overlap pieces. JoinCurves then shows which ends still stay open. Ends lying on a branch
 * point or overlap are dropped, the rest are paired by distance into gaps, and what remains is
 * tested for touching another line mid-span before being grouped per joined curve. Issues appear
 * in stage order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Acute.Cmd.CurveOpenCheck
{
    public static class OcCheck
    {
        /// <summary>
        /// tol serves both for matching ends and as the intersection tolerance; gapMax bounds how
        /// far apart two ends, or an end and another line, may be and still be reported as a gap or
        /// T joint. A negative gapMax yields no pairs and no T joints.
        /// </summary>
        public static List<OcIssue> Run(List<Curve> src, double tol, double gapMax)
        {
            var issues = new List<OcIssue>();
            var ends = new List<Point3d>();
            // Closed input curves add no ends, so they never take part in branch detection; each
            // open curve adds its start and then its end.
            foreach (var c in src) if (!c.IsClosed) { ends.Add(c.PointAtStart); ends.Add(c.PointAtEnd); }

            // 1) 分叉：3 条线以上的线头挤在一起
            var branchPts = new List<Point3d>();
            var taken = new bool[ends.Count];
            // Clusters are built greedily around the first untaken end i and measured only from i,
            // not transitively: with tol 0.01 and ends at x = 0, 0.008 and 0.016, the first group
            // holds only the first two, and the third starts a group of its own.
            for (int i = 0; i < ends.Count; i++)
            {
                if (taken[i]) continue;
                var grp = new List<int> { i };
                for (int j = i + 1; j < ends.Count; j++)
                {
                    if (taken[j]) continue;
                    if (ends[i].DistanceTo(ends[j]) <= tol) grp.Add(j);
                }
                foreach (int k in grp) taken[k] = true;
                // Two ends together form an ordinary joint; three or more make a branch, recorded
                // at the seed end i.
                if (grp.Count >= 3)
                {
                    branchPts.Add(ends[i]);
                    issues.Add(new OcIssue { Kind = "分叉", At = ends[i], Note = grp.Count + " 个线头挤在一起" });
                }
            }

            // 2) 重叠
            var bbs = src.Select(c => { var b = c.GetBoundingBox(true); b.Inflate(tol); return b; }).ToArray();
            // Counts recorded overlaps, not examined pairs: once 200 overlaps have been added,
            // both loops stop and the remaining pairs are never tested.
            int pairBudget = 200;
            var overlaps = new List<Curve>();   // 重叠段，之后不再当成断头
            for (int i = 0; i < src.Count && pairBudget > 0; i++)
            {
                for (int j = i + 1; j < src.Count && pairBudget > 0; j++)
                {
                    // The boxes were inflated by tol, so curves that come within tol of each other
                    // still reach the exact intersection call.
                    if (!Intersects(bbs[i], bbs[j])) continue;
                    var ci = Intersection.CurveCurve(src[i], src[j], tol, tol);
                    if (ci == null) continue;
                    foreach (IntersectionEvent ev in ci)
                    {
                        if (ev.IsOverlap)
                        {
                            // The midpoint of the overlap's parameter range on curve i, which on
                            // an unevenly parameterized curve need not be the midpoint by length.
                            var m = src[i].PointAt((ev.OverlapA.T0 + ev.OverlapA.T1) / 2);
                            double len = src[i].GetLength(ev.OverlapA);
                            if (len <= tol * 2) continue; // 端点刚好挨上，不算
                            issues.Add(new OcIssue { Kind = "重叠", At = m,
                                Note = string.Format(System.Globalization.CultureInfo.InvariantCulture, "重合长 {0:0.###}", len) });
                            // The overlapped piece of curve i is kept so that loose ends lying on
                            // it can be excluded later.
                            var seg = src[i].Trim(ev.OverlapA);
                            if (seg != null) overlaps.Add(seg);
                            pairBudget--;
                        }
                    }
                }
            }

            // 3) 用 JoinCurves 接一遍，看有没有接不上的头（真正的断头）；封上的线查自交
            var joined = Curve.JoinCurves(src, tol, false) ?? new Curve[0];
            var loose = new List<Tuple<Point3d, int>>(); // 头, 所属段
            // JoinCurves runs without preserving direction; a null result becomes an empty array,
            // which leaves this stage with no loose ends and no self-crossings.
            for (int n = 0; n < joined.Length; n++)
            {
                var cj = joined[n];
                // A joined curve that is not flagged closed but whose ends lie within tol gets
                // MakeClosed, and only on success is it treated as closed; otherwise both of its
                // ends become loose.
                if (!cj.IsClosed && !(cj.PointAtStart.DistanceTo(cj.PointAtEnd) <= tol && cj.MakeClosed(tol)))
                {
                    // Each loose end is tagged with its joined-curve index n, so the two ends of
                    // one curve can be grouped again at the end.
                    loose.Add(Tuple.Create(cj.PointAtStart, n));
                    loose.Add(Tuple.Create(cj.PointAtEnd, n));
                }
                else
                {
                    // Only closed curves are checked for self-crossings, with at most 20 events
                    // reported per curve.
                    var x = Intersection.CurveSelf(cj, tol);
                    if (x != null) foreach (var ev in x.Take(20))
                        issues.Add(new OcIssue { Kind = "自交", At = ev.PointA, Note = "线封上了, 但自己交叉" });
                }
            }

            // 3.5) 落在分叉点或重叠段上的头不再当成断头
            var unmatched = Enumerable.Range(0, loose.Count)
                .Where(i => !branchPts.Any(b => b.DistanceTo(loose[i].Item1) <= tol * 2))
                .Where(i => !overlaps.Any(o => { double tt; return o.ClosestPoint(loose[i].Item1, out tt) && o.PointAt(tt).DistanceTo(loose[i].Item1) <= tol * 2; }))
                .ToList();

            // 3.9) 配对：断头两两比距离，近的先配成缺口
            var pairs = new List<Tuple<double, int, int>>();
            // unmatched holds indices into loose. Every pair within gapMax is collected, then
            // pairs are accepted shortest first, each end used once: ends at 0, 1 and 3 with
            // gapMax 5 give pairs of length 1, 2 and 3; only the first is taken, and the end at 3
            // moves on to the T check. Both ends of one curve may pair with each other here.
            for (int a = 0; a < unmatched.Count; a++)
            {
                for (int b = a + 1; b < unmatched.Count; b++)
                {
                    var pa = loose[unmatched[a]].Item1;
                    var pb = loose[unmatched[b]].Item1;
                    double d = pa.DistanceTo(pb);
                    if (d <= gapMax) pairs.Add(Tuple.Create(d, unmatched[a], unmatched[b]));
                }
            }
            var used = new HashSet<int>();
            foreach (var pr in pairs.OrderBy(p => p.Item1))
            {
                if (used.Contains(pr.Item2) || used.Contains(pr.Item3)) continue;
                used.Add(pr.Item2); used.Add(pr.Item3);
                issues.Add(new OcIssue { Kind = "缺口",
                    At = loose[pr.Item2].Item1, To = loose[pr.Item3].Item1,
                    Note = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "差 {0:0.###}", pr.Item1) });
            }

            // 4) 剩下的断头：找离它最近的另一条线，近的判成 T接，其余按所属段再分
            var farEnds = new List<int>();
            // T-check targets are the segments of each joined curve, or the whole curve when
            // DuplicateSegments returns none; segments of the end's own joined curve are skipped.
            var segList = new List<Curve>();
            var segOwner = new List<int>();
            for (int n = 0; n < joined.Length; n++)
            {
                var cj = joined[n];
                var pieces = cj.DuplicateSegments();
                if (pieces == null || pieces.Length == 0) { segList.Add(cj); segOwner.Add(n); }
                else { segList.AddRange(pieces); segOwner.AddRange(Enumerable.Repeat(n, pieces.Length)); }
            }
            foreach (int idx in unmatched)
            {
                // Ends already paired as gaps are skipped.
                if (used.Contains(idx)) continue;
                var lp = loose[idx].Item1;
                double best = double.MaxValue;
                for (int s = 0; s < segList.Count; s++)
                {
                    var c = segList[s];
                    if (segOwner[s] == loose[idx].Item2) continue;
                    // 端点就在这个头上的线段不算
                    if (c.PointAtStart.DistanceTo(lp) <= tol || c.PointAtEnd.DistanceTo(lp) <= tol) continue;
                    double t;
                    if (!c.ClosestPoint(lp, out t)) continue;
                    var on = c.PointAt(t);
                    double d = on.DistanceTo(lp);
                    if (d < best) best = d;
                }
                // Within gapMax of another segment the end is a T joint; within 2·tol it is
                // treated as resting on that line mid-span, otherwise the note gives the distance.
                // Farther ends go on to grouping.
                if (best <= gapMax)
                    issues.Add(new OcIssue { Kind = "T接", At = lp,
                        Note = best <= tol * 2 ? "搭在线中间, 那条线没打断" : string.Format(System.Globalization.CultureInfo.InvariantCulture, "离旁边的线 {0:0.###}", best) });
                else farEnds.Add(idx);
            }

            // Groups hold at most two ends, since each joined curve has two. When both ends of one
            // curve are left, they form a single gap noted with the start-to-end distance; a lone
            // end is reported as "断头".
            foreach (var grp in farEnds.GroupBy(i => loose[i].Item2))
            {
                var lst = grp.ToList();
                if (lst.Count == 2)
                {
                    var p0 = loose[lst[0]].Item1; var p1 = loose[lst[1]].Item1;
                    issues.Add(new OcIssue { Kind = "缺口", At = p0, To = p1,
                        Note = string.Format(System.Globalization.CultureInfo.InvariantCulture, "首尾差 {0:0.###}", p0.DistanceTo(p1)) });
                }
                else
                    foreach (int i in lst)
                        issues.Add(new OcIssue { Kind = "断头", At = loose[i].Item1, Note = "附近没有能接的线" });
            }

            return issues;
        }

        /// <summary>
        /// Inclusive axis-aligned test, so boxes that only touch count as intersecting.
        /// </summary>
        static bool Intersects(BoundingBox a, BoundingBox b)
        {
            return a.Min.X <= b.Max.X && b.Min.X <= a.Max.X &&
                   a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y &&
                   a.Min.Z <= b.Max.Z && b.Min.Z <= a.Max.Z;
        }
    }
}
