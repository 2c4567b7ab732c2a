/*
 * Geometry helpers for batch printing, all working in a work plane's 2D coordinates. Candidate
 * curves are tested as rectangles, with a bounding-box projection as a fallback. Nested candidates
 * are pruned so only the outermost remain, and the survivors are ordered in rows or columns.
 * Pruning and ordering return indices into the caller's box list rather than new boxes, so the
 * caller maps them back to its own frames. Paper size in millimetres and raster size in pixels are
 * then derived, and name-pattern matching supports filtering.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.Geometry;

namespace Acute.Cmd.BatchPrint
{
    /// <summary>2D 矩形框，只用 X/Y。</summary>
    public class BpBox2d
    {
        public double MinX, MinY, MaxX, MaxY;
        /// <summary>
        /// Each side must exceed 1e-6, so a degenerate or inverted box, including the all-zero
        /// default, is invalid and reports zero Area.
        /// </summary>
        public bool Valid => MaxX > MinX + 1e-6 && MaxY > MinY + 1e-6;
        public double W => MaxX - MinX;
        public double H => MaxY - MinY;
        public double Area => Valid ? W * H : 0.0;
        public double Cx => (MinX + MaxX) * 0.5;
        public double Cy => (MinY + MaxY) * 0.5;
    }

    /// <summary>一个候选出图框。</summary>
    public class BpFrame
    {
        public BpBox2d Box = new BpBox2d();
        public double Z;
        public string Source = "自动";
        public string Detail = "";
        /// <summary>对应对象的 Id。</summary>
        public Guid ObjectId = Guid.Empty;
    }

    /// <summary>
    /// 几何/图层/纸张计算工具。领域无关，不依赖 UI，不操作 Rhino 文档对象。
    /// </summary>
    public static class BpGeom
    {
        /// <summary>名称是否匹配通配符（* 任意串、? 单字符），逗号/分号分隔多个模式。不区分大小写。</summary>
        public static bool NameMatches(string name, string patterns)
        {
            // Blank pattern text matches nothing. Full-width commas and semicolons separate
            // patterns as well as ASCII ones. Each piece is escaped, its escaped * and ? turned
            // back into .* and ., and anchored at both ends, so "A*" matches "a-01" but not "ba".
            if (string.IsNullOrWhiteSpace(patterns)) return false;
            string n = (name ?? "").Trim();
            foreach (string seg in patterns.Split(new char[] { ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string p = seg.Trim();
                if (p.Length == 0) continue;
                string pattern = "^" + Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (Regex.IsMatch(n, pattern, RegexOptions.IgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// 把候选曲线投到工作平面，要求闭合且是矩形（4 个角点、邻边垂直）。
        /// 先取其闭合多段线，再做坐标轴对齐。
        /// </summary>
        public static bool TryGetRect2d(Curve curve, Plane plane, double tol, out BpBox2d box)
        {
            box = null;
            if (curve == null || !curve.IsValid) return false;

            // 要求闭合：自身闭合，或首尾重合
            Point3d a = curve.PointAtStart, b = curve.PointAtEnd;
            // An open curve still counts as closed if its ends are within twice the tolerance,
            // never less than 0.05; with tol 0.01, a gap of up to 0.05 passes.
            double gapTol = Math.Max(tol * 2, 0.05);
            if (!curve.IsClosed && a.DistanceTo(b) > gapTol) return false;

            Curve pc = Curve.ProjectToPlane(curve, plane);
            if (pc == null) return false;
            // 优先取真·Polyline；再退到简化后重试；再退到线性段折线重建
            Polyline poly;
            // Fallback chain: a direct polyline, then a simplification at max(tol, 0.01) and 1
            // degree, then a manual rebuild from a PolyCurve's segments. The rebuild fails as soon
            // as any segment is not straight within max(tol, 0.02).
            if (!pc.TryGetPolyline(out poly))
            {
                Curve sim = pc.Simplify(CurveSimplifyOptions.All,
                                        Math.Max(tol, 0.01), RhinoMath.ToRadians(1.0));
                if (sim != null) pc = sim;
                if (!pc.TryGetPolyline(out poly))
                {
                    PolyCurve plCrv = pc as PolyCurve;
                    if (plCrv == null) return false;
                    List<Point3d> manual = new List<Point3d>();
                    for (int i = 0; i < plCrv.SegmentCount; i++)
                    {
                        Curve segC = plCrv.SegmentCurve(i);
                        if (segC == null || !segC.IsLinear(Math.Max(tol, 0.02))) return false;
                        // Only the first segment contributes its start point; later segments add
                        // just their end, because consecutive segments share endpoints.
                        if (i == 0) manual.Add(segC.PointAtStart);
                        manual.Add(segC.PointAtEnd);
                    }
                    poly = new Polyline(manual);
                }
            }
            if (poly == null || poly.Count < 4) return false;

            // 顶点投到工作平面局部 2D
            List<Point2d> pts = new List<Point2d>(poly.Count);
            foreach (Point3d pt3 in poly)
            {
                double lx, ly;
                // Coordinates are the plane's own parameters, so X/Y from here on mean the plane's
                // axes, not world axes; consecutive points closer than 1e-3 are merged.
                plane.ClosestParameter(pt3, out lx, out ly);
                Point2d pt = new Point2d(lx, ly);
                if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(pt) > 1e-3) pts.Add(pt);
            }
            // A closed polyline repeats its first point at the end. Without this removal, the
            // start vertex would see a zero-length edge on both copies and be skipped, so a real
            // rectangle would come up one corner short.
            if (pts.Count >= 2 && pts[0].DistanceTo(pts[pts.Count - 1]) <= Math.Max(gapTol, 0.05))
                pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 4) return false;

            // 去掉共线折点，应只剩 4 个角点
            List<Point2d> corners = new List<Point2d>();
            int m = pts.Count;
            for (int i = 0; i < m; i++)
            {
                // Neighbours wrap around by modulo, treating the points as a closed loop. A vertex
                // is dropped only when its unit directions are nearly parallel (cross below 0.02)
                // and point the same way; a reversal with dot ≤ 0 still counts as a corner and
                // then fails the right-angle test.
                Point2d P = pts[(i - 1 + m) % m], C = pts[i], N = pts[(i + 1) % m];
                Vector2d v1 = C - P, v2 = N - C;
                if (v1.Length < 1e-4 || v2.Length < 1e-4) continue;
                v1.Unitize(); v2.Unitize();
                double cross = Math.Abs(v1.X * v2.Y - v1.Y * v2.X);
                double dot = v1.X * v2.X + v1.Y * v2.Y;
                if (cross < 0.02 && dot > 0.0) continue; // 真正共线折点
                corners.Add(C);
            }
            // Exactly four corners are required, so triangles, pentagons and notched rectangles
            // are rejected.
            if (corners.Count != 4) return false;

            // 矩形判定：邻边垂直
            for (int i = 0; i < 4; i++)
            {
                Vector2d e1 = corners[i] - corners[(i + 3) % 4];
                Vector2d e2 = corners[(i + 1) % 4] - corners[i];
                if (e1.Length < 1e-3 || e2.Length < 1e-3) return false;
                e1.Unitize(); e2.Unitize();
                // Consecutive edges may deviate from a right angle up to |cos| 0.035. Edges need
                // not lie along the plane axes, so a rotated rectangle passes and yields its
                // enclosing axis-aligned box below.
                if (Math.Abs(e1.X * e2.X + e1.Y * e2.Y) > 0.035) return false;
            }

            // 角点 → 工作平面内的轴对齐 2D 框
            double minX = corners.Min(p => p.X), maxX = corners.Max(p => p.X);
            double minY = corners.Min(p => p.Y), maxY = corners.Max(p => p.Y);
            BpBox2d result = new BpBox2d { MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY };
            if (!result.Valid) return false;

            box = result;
            return true;
        }

        /// <summary>包围投影（后备路径）：3D 包围盒 8 角投到工作平面，只取 X/Y 范围。</summary>
        public static BpBox2d ProjectBoundingBox(BoundingBox bb, Plane plane)
        {
            // An invalid bounding box returns the all-zero default box, which is itself invalid.
            if (!bb.IsValid) return new BpBox2d();

            // All eight corners are used because a tilted plane makes each 2D parameter depend on
            // every world coordinate.
            Point3d[] corners = bb.GetCorners();
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (Point3d pt3 in corners)
            {
                double lx, ly;
                plane.ClosestParameter(pt3, out lx, out ly);
                if (lx < minX) minX = lx;
                if (lx > maxX) maxX = lx;
                if (ly < minY) minY = ly;
                if (ly > maxY) maxY = ly;
            }
            return new BpBox2d { MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY };
        }

        /// <summary>
        /// 去掉被更大的候选包住的嵌套框，只留最外层。
        /// 返回保留下来的下标。
        /// </summary>
        public static List<int> DropInnerFrames(IList<BpBox2d> boxes)
        {
            // 按面积降序：早选到的一定是更大的
            List<int> order = Enumerable.Range(0, boxes.Count)
                .Where(i => boxes[i] != null && boxes[i].Valid)
                .OrderByDescending(i => boxes[i].Area)
                .ToList();

            List<int> keep = new List<int>();
            // Null or invalid boxes never appear in the result. Candidates are visited largest
            // first, and a box is dropped when at least 90% of its area lies inside a kept box
            // widened by 0.5% of that box's longer side plus 0.001. Example: a kept 1000×700 box
            // gives tol 5.001, so a 100×100 box wholly inside it is dropped, and so is an
            // identical duplicate. The returned indices come in descending area order, not input
            // order.
            foreach (int idx in order)
            {
                BpBox2d box = boxes[idx];
                bool covered = false; // 被已选中的候选"包住"
                foreach (int k in keep)
                {
                    BpBox2d o = boxes[k];
                    // 以框自身维度定容差，允许一定误差
                    double tol = Math.Max(o.W, o.H) * 0.005 + 0.001;
                    double ix = Math.Max(box.MinX, o.MinX - tol);
                    double iy = Math.Max(box.MinY, o.MinY - tol);
                    double ax = Math.Min(box.MaxX, o.MaxX + tol);
                    double ay = Math.Min(box.MaxY, o.MaxY + tol);
                    double inter = (ax > ix && ay > iy) ? (ax - ix) * (ay - iy) : 0.0;
                    if (inter >= box.Area * 0.9) { covered = true; break; }
                }
                if (!covered) keep.Add(idx);
            }
            return keep;
        }

        /// <summary>
        /// 按行或按列排序（Y 优先：先按中心 Y 分行、再行内 X 左→右；X 优先：先分列、再列内上→下）。
        /// 返回重排后的下标序列。
        /// </summary>
        public static List<int> OrderFrames(IList<BpBox2d> boxes, int orderMode, bool reverse)
        {
            // Every box must be non-null because all of them are read. Mode values other than 0
            // and 1 keep the input index order, and reverse is applied last to whatever order
            // results.
            List<int> order = Enumerable.Range(0, boxes.Count).ToList();
            if (order.Count <= 1) return order;

            if (orderMode == 0) // Y 优先
            {
                // 先按中心 Y 降序排好，再按"中心 Y 是否相近"切行
                order.Sort((a, b) => boxes[b].Cy.CompareTo(boxes[a].Cy));
                List<List<int>> rows = new List<List<int>>();
                foreach (int idx in order)
                {
                    if (rows.Count == 0) { rows.Add(new List<int> { idx }); continue; }

                    List<int> lastRow = rows[rows.Count - 1];
                    BpBox2d rowRef = boxes[lastRow[0]];
                    double tol = Math.Max(rowRef.H, boxes[idx].H) * 0.5;
                    // A box joins the current row when its centre Y is within half the larger
                    // height of itself and the row's first box, measured against that first box
                    // and not the latest one. Example: with heights 100 and a row starting at Cy
                    // 500, Cy 460 joins (difference 40 ≤ 50) but Cy 380 opens a new row.
                    if (Math.Abs(boxes[idx].Cy - rowRef.Cy) <= tol) lastRow.Add(idx);
                    else rows.Add(new List<int> { idx });
                }
                List<int> sorted = new List<int>(order.Count);
                foreach (List<int> row in rows)
                {
                    // Rows already run top to bottom from the descending sort; within a row, boxes
                    // go left to right by MinX rather than by centre.
                    row.Sort((a, b) => boxes[a].MinX.CompareTo(boxes[b].MinX));
                    sorted.AddRange(row);
                }
                order = sorted;
            }
            else if (orderMode == 1) // X 优先
            {
                // 先按中心 X 升序排好，再按"中心 X 是否相近"切列
                order.Sort((a, b) => boxes[a].Cx.CompareTo(boxes[b].Cx));
                List<List<int>> cols = new List<List<int>>();
                foreach (int idx in order)
                {
                    if (cols.Count == 0) { cols.Add(new List<int> { idx }); continue; }

                    List<int> lastCol = cols[cols.Count - 1];
                    BpBox2d colRef = boxes[lastCol[0]];
                    // Columns group by the same rule on X, using half the larger width; they run
                    // left to right, and each column is ordered top to bottom by centre Y.
                    double tol = Math.Max(colRef.W, boxes[idx].W) * 0.5;
                    if (Math.Abs(boxes[idx].Cx - colRef.Cx) <= tol) lastCol.Add(idx);
                    else cols.Add(new List<int> { idx });
                }
                List<int> sorted = new List<int>(order.Count);
                foreach (List<int> col in cols)
                {
                    col.Sort((a, b) => boxes[b].Cy.CompareTo(boxes[a].Cy));
                    sorted.AddRange(col);
                }
                order = sorted;
            }

            if (reverse) order.Reverse();
            return order;
        }

        /// <summary>纸张枚举/自定义 → 实际纸张宽高 mm（含 Auto 与 横竖）。</summary>
        public static void ResolvePaperMm(int paperKind, int orientation,
            double customW, double customH, double frameW, double frameH,
            out double outWmm, out double outHmm)
        {
            double baseW, baseH;

            if (paperKind == 0) // Auto
            {
                // 跟随出图框尺寸/方向，防止极小/极大框时纸张退化
                double fw = Math.Max(1.0, frameW), fh = Math.Max(1.0, frameH);
                double big = Math.Max(fw, fh), small = Math.Min(fw, fh);
                if (big > 2000.0 || small < 20.0)
                {
                    double scale = 420.0 / big; // 长边压缩到 420
                    fw *= scale; fh *= scale;
                }
                // Orientation 1 swaps sides to make width ≥ height and 2 to make height ≥ width;
                // any other value keeps the frame's shape. Each side is then at least 10.
                if (orientation == 1 && fw < fh) { double t = fw; fw = fh; fh = t; }
                else if (orientation == 2 && fw > fh) { double t = fw; fw = fh; fh = t; }
                outWmm = Math.Max(10.0, fw); outHmm = Math.Max(10.0, fh);
                return;
            }
            else if (paperKind == 1) { baseW = 210.0; baseH = 297.0; }
            else if (paperKind == 2) { baseW = 297.0; baseH = 420.0; }
            else if (paperKind == 3) { baseW = 420.0; baseH = 594.0; }
            else if (paperKind == 4) { baseW = 594.0; baseH = 841.0; }
            else if (paperKind == 5) { baseW = 841.0; baseH = 1189.0; }
            else { baseW = Math.Max(10.0, customW); baseH = Math.Max(10.0, customH); }

            // 横竖：方向为自动时采用出图框自身方向，否则用方向枚举
            bool landscape;
            // Fixed kinds 1–5, and custom sizes for any other kind (each side at least 10), are
            // laid out by orientation: 1 is landscape, 2 is portrait, and anything else follows
            // the frame, with a square frame counting as landscape.
            if (orientation == 1) landscape = true;
            else if (orientation == 2) landscape = false;
            else landscape = frameW >= frameH;

            // Only the long and short sides of the base size matter, so custom 300×200 and 200×300
            // give the same result; landscape puts the long side on the width.
            double longSide = Math.Max(baseW, baseH), shortSide = Math.Min(baseW, baseH);
            outWmm = landscape ? longSide : shortSide;
            outHmm = landscape ? shortSide : longSide;
        }

        /// <summary>mm + dpi → 渲染像素尺寸（每边至少 100 像素）。</summary>
        public static Size MmToDots(double wMm, double hMm, int dpi)
        {
            // A non-positive dpi falls back to 300. Example: 210×297 mm at 300 dpi gives 2480.3 →
            // 2480 and 3507.9 → 3508 pixels; each side is at least 100.
            int d = dpi > 0 ? dpi : 300;
            int dw = Math.Max(100, (int)Math.Round(wMm / 25.4 * d));
            int dh = Math.Max(100, (int)Math.Round(hMm / 25.4 * d));
            return new Size(dw, dh);
        }
    }
}
