/*
 * Geometry and text helpers that never touch the document. OuterBoxes joins loose curves and keeps
 * only outermost closed outlines, and Tally groups boxes by rounded length and width. AutoHeight
 * picks a text height from part sizes, and BuildText formats the rows. Tally keys and the written
 * text both use Fmt, so two sizes that look the same always merge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Geometry;

namespace Acute.Cmd.PartSizeList
{
    // 纯逻辑：不碰 Rhino 的文档。
    public static class PartSizeCore
    {
        // 从一批「散的」曲线里挑出每个零件的外包框。
        //
        // 散线先首尾连起来；闭合线只取最外面的那些 —— 被别的闭合线包住的(孔洞)不算。
        public static List<BoundingBox> OuterBoxes(IEnumerable<Curve> loose, double tol)
        {
            var result = new List<BoundingBox>();

            // DuplicateCurve means the joining below works on copies, not on the curves passed in.
            var pieces = loose.Where(c => c != null).Select(c => c.DuplicateCurve()).ToArray();
            if (pieces.Length == 0) return result;

            // A null join result is treated as no curves.
            var curves = new List<Curve>(Curve.JoinCurves(pieces, tol) ?? new Curve[0]);

            // 开口还有不少仍然接不上(典型：长方形一边截出几块)，把开口和闭合分开再拼一次，
            // 允许缺口较大；这里只拿开口之间接，不会把框内的孔洞拼进去。
            var opens = curves.Where(c => c != null && !c.IsClosed).ToArray();
            // The retry happens only with at least two open pieces. The gap allowed is max(tol*20,
            // 0.1): tol 0.001 gives 0.1, and tol 0.01 gives 0.2.
            if (opens.Length > 1)
            {
                // Open pieces are removed before their rejoined results are added, so none counts
                // twice; anything still open is ignored below.
                curves.RemoveAll(c => c == null || !c.IsClosed);
                curves.AddRange(Curve.JoinCurves(opens, Math.Max(tol * 20.0, 0.1)) ?? new Curve[0]);
            }

            // Sorting by XY box area, largest first, puts any container ahead of what it holds.
            // Each outline is then compared only with earlier, larger ones.
            var closed = curves
                .Where(c => c != null && c.IsClosed)
                .Select(c => new { C = c, B = c.GetBoundingBox(true) })
                .Where(x => x.B.IsValid)
                .OrderByDescending(x => (x.B.Max.X - x.B.Min.X) * (x.B.Max.Y - x.B.Min.Y))
                .ToList();

            for (var i = 0; i < closed.Count; i++)
            {
                var dominated = false;
                for (var j = 0; j < i && !dominated; j++)
                {
                    var big = closed[j].B;
                    var s = closed[i].B;
                    // The cheap box check, with a tol margin, rejects non-containers before the
                    // costlier curve test.
                    if (s.Min.X < big.Min.X - tol || s.Max.X > big.Max.X + tol
                        || s.Min.Y < big.Min.Y - tol || s.Max.Y > big.Max.Y + tol) continue;

                    Plane plane;
                    // The plane test allows max(tol*100, 0.5). Non-planar containers fall back to
                    // the world XY plane.
                    if (!closed[j].C.TryGetPlane(out plane, Math.Max(tol * 100.0, 0.5)))
                        plane = Plane.WorldXY;

                    try
                    {
                        // Only the smaller outline's start point is tested. Inside or on the curve
                        // both count, so an exact duplicate outline is dropped as well.
                        dominated = closed[j].C.Contains(closed[i].C.PointAtStart, plane, tol)
                                    != PointContainment.Outside;
                    }
                    catch
                    {
                        // If the containment test throws, the outline counts as a hole.
                        dominated = true;
                    }
                }
                if (!dominated) result.Add(closed[i].B);
            }
            return result;
        }

        // 整数的就不带小数点；小数最多保留 2 位。
        public static string Fmt(double v)
        {
            // 700.0 gives "700" and 120.456 gives "120.46". The invariant culture keeps the
            // decimal point a dot.
            return Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);
        }

        // 一种尺寸：长、宽、件数。
        public struct Row
        {
            public double L, W;
            public int N;
        }

        /// <summary>
        /// Z is ignored. L is always the longer side, so a 121-by-700 and a 700-by-121 part fall
        /// into the same row.
        /// </summary>
        public static List<Row> Tally(IEnumerable<BoundingBox> boxes)
        {
            var list = new Dictionary<string, int>();
            var rows = new List<Row>();
            foreach (var b in boxes)
            {
                var dx = Math.Round(b.Max.X - b.Min.X, 2);
                var dy = Math.Round(b.Max.Y - b.Min.Y, 2);
                var row = new Row { L = Math.Max(dx, dy), W = Math.Min(dx, dy), N = 1 };
                // 毫米留两位比较 —— 同一尺寸重复出现时浮点差几个 1e-9 也会判成两种。
                var key = Fmt(row.L) + "X" + Fmt(row.W);
                int idx;
                // Row is a struct, so the count is raised on a copy and stored back.
                if (list.TryGetValue(key, out idx)) { var r = rows[idx]; r.N++; rows[idx] = r; }
                else { list[key] = rows.Count; rows.Add(row); }
            }
            return rows.OrderByDescending(r => r.L).ThenByDescending(r => r.W).ToList();
        }

        public static double AutoHeight(List<BoundingBox> boxes)
        {
            if (boxes.Count == 0) return 1.0;
            // 中位数(不受个别特别大/特别小的零件影响)的 3.5%，对齐到半毫米。
            var span = boxes.Select(b => Math.Max(b.Max.X - b.Min.X, b.Max.Y - b.Min.Y)).OrderBy(x => x).ToList();
            var median = span[span.Count / 2];
            // A median of 700 gives 24.5, and 100 gives 3.5. A median of 20 gives 0.7, which
            // rounds to 0.5 and is lifted to the minimum of 1.
            return Math.Max(1.0, Math.Round(median * 0.035 * 2) / 2);
        }

        // 把尺寸清单排成文字：标题一行(可没有)，再一行一种尺寸加件数。
        //   700X121  4件
        //   700X181  8件
        public static string BuildText(string title, List<Row> rows)
        {
            var lines = new List<string>();
            // A blank title adds no line; otherwise it is trimmed.
            if (!string.IsNullOrWhiteSpace(title)) lines.Add(title.Trim());
            foreach (var r in rows)
                lines.Add(Fmt(r.L) + "X" + Fmt(r.W) + "  " + r.N + "件");
            return string.Join("\r\n", lines);
        }
    }
}
