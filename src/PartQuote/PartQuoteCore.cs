/*
 * Prices flat sheet parts and lays out their quote tables, using only plain numbers and
 * RhinoCommon geometry structs. QuoteOf turns a Part's measured sizes and a Rates set into a
 * rounded Price. Lines writes each quote as "name：value" text tokens, and Parse reads those tokens
 * back into a Rec. Layout then merges the Recs, totals them, and returns the border lines and
 * centred text cells of a table. Fixed and RoundTo hold all the rounding, so printed, parsed and
 * summed values stay consistent. The hull, rectangle, area and point-in-polygon helpers measure
 * the parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Geometry;

namespace Acute.Cmd.PartQuote
{
    /// <summary>
    /// 板件报价核心（零 Rhino 文档依赖，可脱离 Rhino 单测）
    /// </summary>
    public static class PartQuoteCore
    {
        public const string Tag = "AcuteQuote";
        public const string QuoteLayer = "报价标注";
        public const string TableLayer = "报价表";

        // ---------- 数值格式化 ----------

        /// <summary>四舍五入到 dec 位，固定小数位，去除 -0</summary>
        public static string Fixed(double v, int dec)
        {
            dec = Math.Max(0, Math.Min(6, dec));
            // 先四舍五入吸收浮点误差，再用不变区域格式化，防止宿主区域用逗号小数点
            var s = (RoundTo(v, dec) + 0.0).ToString("F" + dec, CultureInfo.InvariantCulture);
            // Strips a leading minus when only zeros and the dot follow it, so a value that rounds
            // to zero never prints with a sign.
            if (s.StartsWith("-") && s.Skip(1).All(c => c == '0' || c == '.'))
            {
                s = s.Substring(1); // 如 -0.0004 舍成 -0.00 的情况
            }
            return s;
        }

        /// <summary>尺寸：最多 1 位小数</summary>
        public static string SizeStr(double v)
        {
            var s = Fixed(v, 1);
            // Drops a trailing ".0", so 120.04 gives "120" while 120.26 gives "120.3".
            return s.EndsWith(".0") ? s.Substring(0, s.Length - 2) : s;
        }

        /// <summary>
        /// Converts millimetres to metres with three decimals, so 2500 gives "2.500".
        /// </summary>
        public static string Meters(double mm) { return Fixed(mm / 1000.0, 3); }

        /// <summary>标注字高 ≈ 件宽/25，取偶数，最低 2</summary>
        public static double LabelHeight(double partWidth)
        {
            // Computes floor(0.02·w + 0.5)·2, which is always even. For w=300 that is 6·2=12,
            // about w/25. For w=20 it is 0, which is raised to the minimum of 2.
            var h = Math.Floor(0.8 * partWidth / 40.0 + 0.5) * 2;
            return h < 2 ? 2 : h;
        }

        // ---------- 报价公式 ----------

        public class Rates
        {
            /// <summary>
            /// Units follow QuoteOf: Thick is in mm, and Kg = mm²·Thick·Density/1e6. TonPrice is
            /// per 1000 kg, M2Price per m², CutPrice and MarkPrice per metre, and PiercePrice per
            /// pierce. Dec is clamped to 0..4 where it is used.
            /// </summary>
            public int MatMode = 0;        // 0 按重量 1 按面积 2 仅加工
            public int AreaMode = 0;       // 0 包络矩形 1 实际轮廓
            public double Thick = 3;
            public double Density = 7.85;
            public double TonPrice = 3500;
            public double M2Price = 100;
            public double CutPrice = 2.0;
            public double PiercePrice = 0.2;
            public double MarkPrice = 0.5;
            public double MinPrice = 0.0;
            public int Dec = 2;
        }

        public class Part
        {
            /// <summary>
            /// W·H is the quoted area when AreaMode is 0, and Area is used only when AreaMode is 1.
            /// </summary>
            public double W, H;            // 包络矩形宽高 mm
            public double Area;            // 实际轮廓面积 mm²
            public double CutLen;          // 割缝总长 mm
            public double MarkLen;         // 打标总长 mm
            public int Pierces;            // 穿孔数
            public int Holes;              // 割缝闭合曲线数
            public int MarkPaths;          // 打标路径数
            public double MinX, MinY, MaxX, MaxY; // XY 包围盒 mm
            public double Z;               // 标注插入点 Z
        }

        public class Price
        {
            /// <summary>
            /// M2 and Kg stay unrounded, while Material, Process and Total are rounded to the
            /// clamped Dec.
            /// </summary>
            public double M2, Kg;
            public double Material, Process, Total;
        }

        public enum Role
        {
            Cut = 0,
            Mark = 1,
            Skip = 2,
        }

        public static double RoundTo(double v, int dec)
        {
            double f = Math.Pow(10, dec);
            // Rounds half up toward positive infinity: 1.5 with dec 0 gives 2, and -1.5 gives -1.
            return Math.Floor(v * f + 0.5) / f;
        }

        public static Price QuoteOf(Part p, Rates r)
        {
            // Worked example with defaults, W=100, H=200: area is 20000 mm², Kg is 0.471 and
            // material is 1.6485, rounded to 1.65. CutLen 600 and 1 pierce give 1.2+0.2 = 1.40, so
            // Total is 3.05. A MinPrice of 5 would lift Total to 5.
            var q = new Price();
            int dec = Math.Max(0, Math.Min(4, r.Dec));
            double area = r.AreaMode == 1 ? p.Area : p.W * p.H;
            q.M2 = area / 1e6;
            // Kg is filled for every MatMode, even when material is priced by area or not at all.
            q.Kg = area * r.Thick * r.Density / 1e6;
            double cost = 0;
            // MatMode 2, or any value other than 0 or 1, leaves the material cost at 0.
            if (r.MatMode == 0) cost = q.Kg * r.TonPrice / 1000.0;
            else if (r.MatMode == 1) cost = q.M2 * r.M2Price;
            // The Max(0, …) keeps negative rates from giving a negative material or process
            // charge.
            q.Material = RoundTo(Math.Max(0, cost), dec);
            double proc = p.CutLen / 1000.0 * r.CutPrice + p.Pierces * r.PiercePrice + p.MarkLen / 1000.0 * r.MarkPrice;
            q.Process = RoundTo(Math.Max(0, proc), dec);
            // Total is summed from the already rounded parts, so the printed material plus process
            // equals the printed total.
            q.Total = RoundTo(q.Material + q.Process, dec);
            // The minimum replaces only Total. Material and Process keep their values, so Total
            // can then exceed their sum.
            if (r.MinPrice > 0 && q.Total < r.MinPrice) q.Total = RoundTo(r.MinPrice, dec);
            return q;
        }

        /// <summary>文本标注行（「：」分隔行，回读靠它）</summary>
        public static List<string> Lines(Part p, Price q, Rates r)
        {
            int dec = Math.Max(0, Math.Min(4, r.Dec)); // Fixed 按 6 位设计，但标注只到 4
            var o = new List<string>();
            // Tokens on one line are separated by two spaces, because Parse splits on whitespace.
            // Each value must therefore contain no space.
            o.Add("尺寸：" + SizeStr(p.W) + "×" + SizeStr(p.H));
            var line2 = "切割：" + Meters(p.CutLen) + "m  穿孔：" + p.Pierces;
            // The marking token is written only for positive MarkLen, so Parse leaves Mark at 0
            // when it is absent.
            if (p.MarkLen > 0) line2 += "  打标：" + Meters(p.MarkLen) + "m";
            o.Add(line2);
            // With MatMode 2 no 材料 token is written, so the read-back Material is 0 and Layout may
            // drop that column.
            if (r.MatMode == 2) o.Add("加工：" + Fixed(q.Process, dec) + "元");
            else o.Add("材料：" + Fixed(q.Material, dec) + "元  加工：" + Fixed(q.Process, dec) + "元");
            // The 报价 token is the one Parse relies on to set Ok.
            o.Add("报价：" + Fixed(q.Total, dec) + "元");
            return o;
        }

        // ---------- 标注回读 ----------

        public class Rec
        {
            /// <summary>
            /// Ok becomes true only when a 报价 token is read. Every other field stays 0 if its token
            /// is missing.
            /// </summary>
            public bool Ok;
            public double W, H, Cut, Mark, Material, Process, Total;
            public int Pierces;
        }

        /// <summary>
        /// Scans from 'from' for a digit, or for '-' or '.' followed by a digit. It then takes the
        /// run of digits and dots, and end is set just past it. For "120×80" the first call returns
        /// 120 with end=3, and a call from 3 returns 80. A run that does not parse, such as
        /// "1.2.3", yields 0.
        /// </summary>
        private static double FirstNumber(string s, int from, out int end)
        {
            for (int i = from; i < s.Length; i++)
            {
                char ch = s[i];
                bool digit = ch >= '0' && ch <= '9';
                bool neg = (ch == '-' || ch == '.') && i + 1 < s.Length && s[i + 1] >= '0' && s[i + 1] <= '9';
                if (digit || neg)
                {
                    int j = i + 1;
                    while (j < s.Length && ((s[j] >= '0' && s[j] <= '9') || s[j] == '.')) j++;
                    end = j;
                    double v;
                    return double.TryParse(s.Substring(i, j - i), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
                }
            }
            // When no number is found, end is set to the string length, so a following call from
            // end also returns 0.
            end = s.Length;
            return 0;
        }

        private static double FirstNumber(string s)
        {
            int e;
            return FirstNumber(s, 0, out e);
        }

        public static Rec Parse(IEnumerable<string> lines)
        {
            var o = new Rec();
            foreach (var raw in lines)
            {
                // Null lines count as empty. Splitting uses space, tab and the ideographic space,
                // so "尺寸：120 × 80" would give W=120 but H=0.
                foreach (var t in (raw ?? "").Split(new[] { ' ', '\t', '\u3000' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // The full-width colon is tried first, then the ASCII one. Unknown names are
                    // skipped, and a repeated name overwrites the earlier value.
                    int k = t.IndexOf('：');
                    if (k < 0) k = t.IndexOf(':');
                    if (k < 0) continue;
                    var name = t.Substring(0, k);
                    var val = t.Substring(k + 1);
                    if (name == "尺寸") { int e; o.W = FirstNumber(val, 0, out e); o.H = FirstNumber(val, e, out e); }
                    else if (name == "切割") o.Cut = FirstNumber(val);
                    else if (name == "穿孔") o.Pierces = (int)Math.Floor(FirstNumber(val) + 0.5);
                    else if (name == "打标") o.Mark = FirstNumber(val);
                    else if (name == "材料") o.Material = FirstNumber(val);
                    else if (name == "加工") o.Process = FirstNumber(val);
                    else if (name == "报价") { o.Total = FirstNumber(val); o.Ok = true; }
                }
            }
            return o;
        }

        // ---------- 报价表版式 ----------

        public class Table
        {
            /// <summary>
            /// Lines holds the border and grid segments. Each Cells entry holds a text's centre
            /// point, the text and its height. Grid lists the title, headers, data rows and footer
            /// in drawing order.
            /// </summary>
            public List<Line> Lines = new List<Line>();            // 矩形边线
            public List<Tuple<Point3d, string, double>> Cells = new List<Tuple<Point3d, string, double>>(); // 文字 + 字高
            public int Rows;
            public double Sum;
            public List<string[]> Grid = new List<string[]>();     // 与落图单元格逐一对应的网格（供对账）
        }

        /// <summary>排版报价表格，左上角落在 topLeft</summary>
        public static Table Layout(List<Rec> recs, bool merge, string title, int dec, double th, Point3d topLeft)
        {
            var t = new Table();
            // The test !(th > 0) also catches NaN, replacing it with 5.
            if (!(th > 0)) th = 5;
            dec = Math.Max(0, Math.Min(4, dec));
            // The marking and material columns appear only if some record has a positive value,
            // and are dropped for every row otherwise.
            bool showMark = recs.Any(r => r.Mark > 0);
            bool showMat = recs.Any(r => r.Material > 0);
            var rows = new List<Tuple<List<string>, Rec, int[]>>();
            var index = new Dictionary<string, int>();

            foreach (var r in recs)
            {
                var cells = new List<string>
                {
                    SizeStr(r.W) + "×" + SizeStr(r.H),
                    Fixed(r.Cut, 3),
                    r.Pierces.ToString()
                };
                if (showMark) cells.Add(Fixed(r.Mark, 3));
                if (showMat) cells.Add(Fixed(r.Material, dec));
                cells.Add(Fixed(r.Process, dec));
                cells.Add(Fixed(r.Total, dec));
                // Rows are keyed by their formatted cells joined with the unit-separator
                // character. With merge on, two parts that print the same become one row with
                // quantity 2.
                var key = string.Join("\u001F", cells);
                int idx;
                // Item3 is a one-element array, so the count can grow in place inside the tuple.
                if (merge && index.TryGetValue(key, out idx)) rows[idx].Item3[0]++;
                else
                {
                    if (merge) index[key] = rows.Count;
                    rows.Add(Tuple.Create(cells, r, new[] { 1 }));
                }
            }

            var headers = new List<string> { "序号", "尺寸(mm)", "数量", "切割(m)", "穿孔" };
            if (showMark) headers.Add("打标(m)");
            if (showMat) headers.Add("材料费(元)");
            headers.Add("加工费(元)");
            headers.Add("单价(元)");
            headers.Add("金额(元)");

            var data = new List<List<string>>();
            int ptSum = 0, pierceSum = 0;
            double cutSum = 0, markSum = 0, matSum = 0, procSum = 0, moneySum = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                var cells = rows[i].Item1;
                var r = rows[i].Item2;
                int cnt = rows[i].Item3[0];
                // The row amount is the unit total times the count, rounded, so 3.05 × 3 gives
                // 9.15.
                double money = RoundTo(r.Total * cnt, dec);
                // The row holds serial number, size and quantity, then cut and pierces. The cp
                // index walks the remaining stored cells in the order they were added, so each one
                // sits under its header.
                var row = new List<string> { (i + 1).ToString(), cells[0], cnt.ToString(), cells[1], cells[2] };
                int cp = 3;
                if (showMark) row.Add(cells[cp++]);
                if (showMat) row.Add(cells[cp++]);
                row.Add(cells[cp++]);
                row.Add(cells[cp++]);
                row.Add(Fixed(money, dec));
                data.Add(row);
                // The sums multiply unrounded record values by the count, while moneySum adds the
                // rounded row amounts.
                ptSum += cnt;
                pierceSum += r.Pierces * cnt;
                cutSum += r.Cut * cnt;
                markSum += r.Mark * cnt;
                matSum += r.Material * cnt;
                procSum += r.Process * cnt;
                moneySum += money;
            }
            // The footer leaves the size and unit-price columns blank.
            var foot = new List<string> { "合计", "", ptSum.ToString(), Fixed(cutSum, 3), pierceSum.ToString() };
            if (showMark) foot.Add(Fixed(markSum, 3));
            if (showMat) foot.Add(Fixed(matSum, dec));
            foot.Add(Fixed(procSum, dec));
            foot.Add("");
            foot.Add(Fixed(moneySum, dec));

            // Each column is as wide as its widest text, TextWidth·th, plus 1.6·th of padding.
            // "12.50" with th=5 gives 3.5·5 + 8 = 25.5.
            int nc = headers.Count;
            var cw = new double[nc];
            Action<List<string>> measure = row =>
            {
                for (int c = 0; c < nc && c < row.Count; c++)
                    cw[c] = Math.Max(cw[c], TextWidth(row[c]) * th + 1.6 * th);
            };
            measure(headers);
            foreach (var row in data) measure(row);
            measure(foot);
            double W = cw.Sum();

            // The title text is 1.4·th high, the title band is twice that, and each grid row is
            // 2·th.
            double titleH = th * 1.4;
            double headerH = titleH * 2;
            double rowH = th * 2;
            double titleW = TextWidth(title) * titleH;
            double needW = titleW + 2 * titleH;
            // If the title plus one title height of margin on each side is wider than the columns,
            // the extra width is shared evenly among them.
            if (needW > W)
            {
                double add = (needW - W) / nc;
                for (int i = 0; i < nc; i++) cw[i] += add;
                W = needW;
            }

            double x0 = topLeft.X, y0 = topLeft.Y, z = topLeft.Z;
            // The grid holds one header row, the data rows and one footer row. Y decreases
            // downward from topLeft.
            int gridCount = 1 + data.Count + 1;
            double yGrid = y0 - headerH;
            double yBottom = yGrid - rowH * gridCount;

            Action<double> hLine = y => t.Lines.Add(new Line(x0, y, z, x0 + W, y, z));
            hLine(y0);
            hLine(yGrid);
            for (int r = 1; r <= gridCount; r++) hLine(yGrid - rowH * r);
            // The outer verticals run the full height, but inner dividers start at yGrid, so the
            // title band is one open cell.
            t.Lines.Add(new Line(x0, y0, z, x0, yBottom, z));
            t.Lines.Add(new Line(x0 + W, y0, z, x0 + W, yBottom, z));
            double x = x0;
            for (int c = 0; c + 1 < nc; c++)
            {
                x += cw[c];
                t.Lines.Add(new Line(x, yGrid, z, x, yBottom, z));
            }

            // 文字居中
            t.Cells.Add(Tuple.Create(new Point3d(x0 + W / 2, y0 - headerH / 2, z), title, titleH));
            // The row index r counts from the header at 0, and cy is the centre of that row. Empty
            // strings get no text cell.
            Action<List<string>, int> putRow = (row, r) =>
            {
                double cx = x0;
                double cy = yGrid - rowH * (r + 0.5);
                for (int c = 0; c < nc; c++)
                {
                    if (c < row.Count && !string.IsNullOrEmpty(row[c]))
                        t.Cells.Add(Tuple.Create(new Point3d(cx + cw[c] / 2, cy, z), row[c], th));
                    cx += cw[c];
                }
            };
            putRow(headers, 0);
            for (int i = 0; i < data.Count; i++) putRow(data[i], i + 1);
            putRow(foot, gridCount - 1);

            t.Grid.Add(new[] { title });
            t.Grid.Add(headers.ToArray());
            foreach (var row in data) t.Grid.Add(row.ToArray());
            t.Grid.Add(foot.ToArray());
            // Rows counts table rows after merging; the part count appears only as the footer
            // quantity.
            t.Rows = data.Count;
            t.Sum = moneySum;
            return t;
        }

        // ---------- 几何工具 ----------

        public static bool PointInPolygon(double x, double y, IList<Point2d> poly)
        {
            // Even-odd ray casting toward +X, with the polygon treated as closed from its last
            // point to its first. The Y-crossing test ensures a.Y differs from b.Y before the
            // division.
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var a = poly[i]; var b = poly[j];
                if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        public static double PolyArea(IList<Point2d> poly)
        {
            // Shoelace sum, with Abs making it independent of orientation; a 10×10 square gives
            // 100.
            double s = 0;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                s += poly[j].X * poly[i].Y - poly[i].X * poly[j].Y;
            return Math.Abs(s) / 2.0;
        }

        /// <summary>凸包（Andrew 单调链）</summary>
        public static List<Point2d> ConvexHull(IEnumerable<Point2d> pts)
        {
            // Points are deduplicated and sorted by X, then Y. With fewer than three distinct
            // points the sorted list is returned as it is.
            var p = pts.Distinct().OrderBy(a => a.X).ThenBy(a => a.Y).ToList();
            if (p.Count < 3) return p;
            Func<Point2d, Point2d, Point2d, double> cross = (o, a, b) =>
                (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            var h = new Point2d[2 * p.Count];
            int k = 0;
            // The lower chain pops on cross ≤ 0, so collinear points are dropped and the hull runs
            // counter-clockwise.
            for (int i = 0; i < p.Count; h[k++] = p[i++])
                while (k >= 2 && cross(h[k - 2], h[k - 1], p[i]) <= 0) k--;
            // Setting t = k + 1 keeps the upper pass from popping points of the finished lower
            // chain.
            for (int i = p.Count - 2, t = k + 1; i >= 0; h[k++] = p[i--])
                while (k >= t && cross(h[k - 2], h[k - 1], p[i]) <= 0) k--;
            // The last point added repeats the first, so it is left out.
            return h.Take(k - 1).ToList();
        }

        /// <summary>最小面积有向包围矩形（旋转卡壳）</summary>
        public static bool MinAreaRect(List<Point2d> hull, out double a, out double b)
        {
            // Each hull edge in turn sets the rectangle orientation. All points are projected onto
            // the edge direction (u) and its normal (v), and the smallest box area wins. a is the
            // side along the winning edge and b the side across it. Zero-length edges are skipped,
            // and the 1e-9 margin keeps the first of equal areas.
            a = b = 0;
            if (hull.Count < 3) return false;
            double best = double.MaxValue;
            for (int i = 0; i < hull.Count; i++)
            {
                var p0 = hull[i];
                var p1 = hull[(i + 1) % hull.Count];
                double ex = p1.X - p0.X, ey = p1.Y - p0.Y;
                double len = Math.Sqrt(ex * ex + ey * ey);
                if (len < 1e-12) continue;
                ex /= len; ey /= len;
                double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
                foreach (var q in hull)
                {
                    double u = q.X * ex + q.Y * ey;
                    double v = -q.X * ey + q.Y * ex;
                    minU = Math.Min(minU, u); maxU = Math.Max(maxU, u);
                    minV = Math.Min(minV, v); maxV = Math.Max(maxV, v);
                }
                double area = (maxU - minU) * (maxV - minV);
                if (area < best - 1e-9)
                {
                    best = area;
                    a = maxU - minU;
                    b = maxV - minV;
                }
            }
            // Returns false when the hull has fewer than three points or every edge is degenerate.
            return best < double.MaxValue;
        }

        public static double TextWidth(string s)
        {
            // Counts width in units of text height: characters at U+2E80 or above count 1.0, and
            // others count 0.7. "合计" is 2.0 and "1.235" is 3.5. Empty or null text returns 0.7, so
            // no measured width is zero.
            double w = 0;
            foreach (var ch in s ?? "")
                w += ch >= 0x2E80 ? 1.0 : 0.7; // 中文字面宽，拉丁/数字略窄
            return w > 0 ? w : 0.7;
        }
    }
}
