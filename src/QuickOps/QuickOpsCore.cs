/*
 * Turns typed shortcuts, a letter run followed by one or two numbers, into a QuickOp and its
 * values. It checks those values and the letter table, then computes the resulting geometry
 * without reading or writing any document: fitted sizes, gap shifts, new line lengths and
 * diameters, rectangles, chamfers and fillets. Parse or ParseAxes produce the op and its numbers,
 * and Check must accept them before the geometry helpers run. Those helpers return
 * Transform.Unset, Line.Unset, null or false when nothing can be built. Corner edits go through
 * one chain: Segments splits a curve, SegmentAt or EndSegment pick pieces, CornerPieces, FilletTwo
 * or ChamferTwoLines build replacements, and JoinPieces or Rebuild stitch them back into one
 * curve.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.Geometry;

namespace Acute.Cmd.QuickOps {

    /// <summary>
    /// 快速操作 —— 纯逻辑核心(无 Rhino 文档访问, 可单测)。
    /// </summary>
    public static class QuickOpsCore {
        /// <summary>
        /// Ops the letter table must cover. CheckLetters and FixLetters walk only this array, so an
        /// op left out here is never validated or repaired. QuickOp.None is deliberately absent.
        /// </summary>
        public static readonly QuickOp[] All = new[] {
            QuickOp.Offset, QuickOp.Length, QuickOp.Diameter, QuickOp.Move,
            QuickOp.Copy, QuickOp.Fillet, QuickOp.Chamfer, QuickOp.Extend, QuickOp.Circle, QuickOp.Scale, QuickOp.Rotate,
            QuickOp.Width, QuickOp.Height, QuickOp.Size, QuickOp.SizeX, QuickOp.SizeY, QuickOp.SizeZ, QuickOp.GapX, QuickOp.GapY, QuickOp.Divide, QuickOp.TextHeight,
            QuickOp.Rect, QuickOp.Array,
        };

        /// <summary>
        /// Display name per op, also used as the prefix of Check and CheckLetters messages. Any op
        /// without a case, such as None, gets an empty string.
        /// </summary>
        public static string Name(QuickOp op) {
            switch (op) {
                case QuickOp.Offset: return "偏移";
                case QuickOp.Length: return "长度";
                case QuickOp.Diameter: return "直径";
                case QuickOp.Move: return "移动";
                case QuickOp.Copy: return "复制";
                case QuickOp.Fillet: return "倒圆角";
                case QuickOp.Chamfer: return "倒斜角";
                case QuickOp.Extend: return "两端加长";
                case QuickOp.Circle: return "放圆";
                case QuickOp.Scale: return "缩放";
                case QuickOp.Rotate: return "旋转";
                case QuickOp.Width: return "改宽";
                case QuickOp.Height: return "改高";
                case QuickOp.Size: return "改宽高";
                case QuickOp.Divide: return "等分打断";
                case QuickOp.TextHeight: return "改字高";
                case QuickOp.Rect: return "放矩形";
                case QuickOp.Array: return "阵列";
                case QuickOp.SizeX: return "改 X 尺寸";
                case QuickOp.SizeY: return "改 Y 尺寸";
                case QuickOp.SizeZ: return "改 Z 尺寸";
                case QuickOp.GapX: return "X 按间距排开";
                case QuickOp.GapY: return "Y 按间距排开";
                default: return "";
            }
        }

        /// <summary>
        /// Help text with the user's current letter k spliced in front of each example, so the
        /// hints follow a remapped letter table instead of the defaults.
        /// </summary>
        public static string Usage(QuickOp op, string k) {
            switch (op) {
                case QuickOp.Offset: return k + "250 偏移 250(点一下定方向);  " + k + "250*3 偏 3 次";
                case QuickOp.Length: return k + "250 直线改成 250 长(起点不动)";
                case QuickOp.Diameter: return k + "250 圆 / 圆弧改成直径 250(圆心不动)";
                case QuickOp.Move: return k + "250 移动 250(点一下定方向)";
                case QuickOp.Copy: return k + "250 复制一份, 距离 250(点一下定方向)";
                case QuickOp.Fillet: return k + "5 点两下倒 R5: 两根线 = 在它俩之间倒, 同一条多段线拐角两边的段 = 只倒这个角, 第二下回车 = 整条所有角; 先选好再敲 = 选中的所有拐角都倒(放不下的跳过)";
                case QuickOp.Chamfer: return k + "5 点两下倒 5×5 斜角, 点法同 R; 先选好再敲 = 选中的多段线 / 矩形所有拐角都倒";
                case QuickOp.Extend: return k + "10 直线两头各加长 10;  " + k + "-10 两头各缩短 10";
                case QuickOp.Circle: return k + "20 连续点位置, 每点一下放一个直径 20 的圆, 回车结束";
                case QuickOp.Scale: return k + "2 以中心为基点放大 2 倍;  " + k + "0.5 缩小一半";
                case QuickOp.Rotate: return k + "90 绕中心逆时针转 90°;  " + k + "-90 顺时针";
                case QuickOp.Width: return k + "300 整体等比缩放到宽 300";
                case QuickOp.Height: return k + "200 整体等比缩放到高 200";
                case QuickOp.Size: return k + "300*200 改成宽 300、高 200(不等比)";
                case QuickOp.Divide: return k + "5 线等分成 5 段并断开";
                case QuickOp.TextHeight: return k + "5 文字字高改成 5";
                case QuickOp.Rect: return k + "300*200 连续点位置, 每点一下放一个 300×200 的矩形, 回车结束";
                case QuickOp.Array: return k + "5*200 复制 5 份、间距 200(点一下定方向)";
                case QuickOp.SizeX: return k + "2000 模型 X 方向改成 2000(只拉这一个方向, 中心不动)";
                case QuickOp.SizeY: return k + "2000 模型 Y 方向改成 2000";
                case QuickOp.SizeZ: return k + "200 模型 Z 方向(高)改成 200;  X/Y/Z 可以连写, 如 X2000Y1000Z200";
                case QuickOp.GapX: return k + "10(或 " + k + "X10) 选中的沿 X 排开, 边到边间距 10(最左边那个不动; " + k + "0 = 紧挨着)";
                case QuickOp.GapY: return k + "10 选中的沿 Y 排开, 边到边间距 10(最下面那个不动)";
                default: return "";
            }
        }

        /// <summary>
        /// Lowercase enum identifier, for example TextHeight gives "textheight". It depends only on
        /// the enum name, never on the letter table.
        /// </summary>
        public static string Key(QuickOp op) {
            return op.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Builds a fresh dictionary on every call, so callers may change it freely. Multi-letter
        /// entries such as WH, ZG and GY can coexist with W, Z and G because Parse compares the
        /// whole letter run, not a prefix.
        /// </summary>
        public static Dictionary<QuickOp, string> DefaultLetters() {
            return new Dictionary<QuickOp, string> {
                { QuickOp.Offset, "Q" }, { QuickOp.Length, "L" }, { QuickOp.Diameter, "D" }, { QuickOp.Move, "M" },
                { QuickOp.Copy, "C" }, { QuickOp.Fillet, "R" }, { QuickOp.Chamfer, "J" }, { QuickOp.Extend, "E" }, { QuickOp.Circle, "O" }, { QuickOp.Scale, "S" }, { QuickOp.Rotate, "T" },
                { QuickOp.Width, "W" }, { QuickOp.Height, "H" }, { QuickOp.Size, "WH" }, { QuickOp.Divide, "N" }, { QuickOp.TextHeight, "ZG" }, { QuickOp.Rect, "B" }, { QuickOp.Array, "A" },
                { QuickOp.SizeX, "X" }, { QuickOp.SizeY, "Y" }, { QuickOp.SizeZ, "Z" },
                { QuickOp.GapX, "G" }, { QuickOp.GapY, "GY" },
            };
        }

        /// <summary>必须带两个数的(用 * 隔开)。</summary>
        public static bool Needs2(QuickOp op) {
            // Check rejects these ops when the second value is NaN, so "WH300" alone is refused.
            return op == QuickOp.Rect || op == QuickOp.Array || op == QuickOp.Size;
        }

        /// <summary>第二个数可给可不给的(偏移 N 次)。</summary>
        public static bool Opt2(QuickOp op) {
            // For Offset the second number is a repeat count that may be omitted; Check still
            // requires it to be a positive integer when present.
            return op == QuickOp.Offset;
        }

        /// <summary>允许负数(加长/缩短, 旋转逆顺)。</summary>
        public static bool AllowNeg(QuickOp op) {
            // Check lets negative values through for these ops but still refuses exactly zero.
            return op == QuickOp.Extend || op == QuickOp.Rotate;
        }

        /// <summary>
        /// 解析「字母」或「字母+数字」或「字母+数字*数字」。不认识返回 None。
        /// X 间距的字母后面再跟 X(如 GX10)也算 X 间距。
        /// </summary>
        public static QuickOp Parse(string token, Dictionary<QuickOp, string> letters, out double v1, out double v2) {
            // NaN marks a number that was not typed; Check relies on this to tell "missing" apart
            // from zero.
            v1 = v2 = double.NaN;
            if (string.IsNullOrWhiteSpace(token)) return QuickOp.None;
            // Group 1 is the letter run, group 2 an optional signed number, group 3 an optional
            // second number after *, x, X or ×. For example "Q250x3" gives Q, 250 and 3. A number
            // must end in a digit, so "Q5." does not match at all and becomes None. A bare letter
            // run such as "Q" matches with both values left NaN.
            var m = Regex.Match(token.Trim(), @"^([A-Za-z]+)\s*(-?[0-9]*\.?[0-9]+)?(?:\s*[*xX×]\s*(-?[0-9]*\.?[0-9]+))?$");
            if (!m.Success) return QuickOp.None;
            // 没有数字却带 *数字 的算没输完, 不当操作
            if (!m.Groups[2].Success && m.Groups[3].Success) return QuickOp.None;
            // Upper-casing only normalises the run; every comparison below is case-insensitive
            // anyway.
            var L = m.Groups[1].Value.ToUpperInvariant();
            // The first entry whose letters equal the whole run wins. If two ops shared letters,
            // dictionary enumeration order would decide, which is why CheckLetters forbids
            // duplicates.
            foreach (var kv in letters) {
                if (string.Equals(kv.Value, L, StringComparison.OrdinalIgnoreCase)) {
                    var ci = CultureInfo.InvariantCulture;
                    // InvariantCulture makes "." the decimal separator whatever the user's locale;
                    // the regex has already limited the text to a plain signed decimal.
                    if (m.Groups[2].Success) v1 = double.Parse(m.Groups[2].Value, ci);
                    if (m.Groups[3].Success) v2 = double.Parse(m.Groups[3].Value, ci);
                    return kv.Key;
                }
            }
            // Fallback for the gap letter followed by X: with the default G, "GX10" gives GapX
            // with v1 = 10. It is reached only when no op owns that exact letter run, so an op
            // mapped to "GX" would take precedence.
            string gap;
            if (letters.TryGetValue(QuickOp.GapX, out gap) && string.Equals(gap + "X", L, StringComparison.OrdinalIgnoreCase)) {
                var ci = CultureInfo.InvariantCulture;
                if (m.Groups[2].Success) v1 = double.Parse(m.Groups[2].Value, ci);
                if (m.Groups[3].Success) v2 = double.Parse(m.Groups[3].Value, ci);
                return QuickOp.GapX;
            }
            return QuickOp.None;
        }

        /// <summary>
        /// True for the three single-axis resize ops whose letters ParseAxes can chain together.
        /// </summary>
        public static bool IsAxis(QuickOp op) {
            return op == QuickOp.SizeX || op == QuickOp.SizeY || op == QuickOp.SizeZ;
        }

        /// <summary>
        /// 解析「X2000Y1000Z200」这种按轴连写的输入, 返回 轴号(0/1/2) → 数字。
        /// 连写必须数字紧跟在字母后; 写完后面不能再有别的东西(否则返回 null, 交给别的解析器)。
        /// </summary>
        public static Dictionary<int, double> ParseAxes(string token, Dictionary<QuickOp, string> letters) {
            // Null means "not an axis chain", so callers can fall back to Parse.
            if (string.IsNullOrWhiteSpace(token)) return null;
            // \G anchors each match where the previous one ended, so matches form one unbroken
            // chain from the start and stop at the first gap. Numbers here are unsigned and take
            // no * part. Example: "X2000Y1000Z200" yields three matches.
            var matches = Regex.Matches(token.Trim(), @"\G\s*([A-Za-z]+)\s*([0-9]*\.?[0-9]+)");
            // Records where the last chained match stopped, so leftover text after the chain can
            // be detected below.
            int end = 0;
            var axes = new Dictionary<int, double>();
            foreach (Match m in matches) {
                end = m.Index + m.Length;
                int ax = -1;
                // The letters table must contain SizeX, SizeY and SizeZ; the dictionary indexer
                // throws KeyNotFoundException otherwise.
                if (string.Equals(letters[QuickOp.SizeX], m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) ax = 0;
                else if (string.Equals(letters[QuickOp.SizeY], m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) ax = 1;
                else if (string.Equals(letters[QuickOp.SizeZ], m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) ax = 2;
                // An unknown letter run, or the same axis twice such as "X10X20", rejects the
                // whole token rather than overwriting the value.
                if (ax < 0 || axes.ContainsKey(ax)) return null;
                axes[ax] = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            }
            // A single axis such as "X2000" is still accepted here and returns {0: 2000}, the same
            // op Parse would give.
            if (axes.Count == 0 || token.Trim().Length != end) return null; // 写到一半也交给别的解析器(别的字母前缀)
            return axes;
        }

        /// <summary>数值是否合法; 合法返回 null, 否则返回提示。</summary>
        public static string Check(QuickOp op, double v1, double v2) {
            // Rules run in a fixed order and only the first failure is reported, so a missing
            // number hides every other problem.
            if (double.IsNaN(v1)) return "要带上数字";
            if (Needs2(op) && double.IsNaN(v2)) return Name(op) + "要两个数, 用 * 隔开";
            // Ops that neither need nor allow a second number refuse one, e.g. "L250*3".
            if (!Needs2(op) && !Opt2(op) && !double.IsNaN(v2)) return Name(op) + "只要一个数";
            // Extend and Rotate accept any nonzero value, gaps accept zero (objects touching), and
            // every other op needs a strictly positive first number.
            if (AllowNeg(op)) {
                if (v1 == 0.0) return "数值不能是 0";
            } else if (op == QuickOp.GapX || op == QuickOp.GapY) {
                if (v1 < 0.0) return "间距不能是负数";
            } else if (!(v1 > 0.0)) {
                return "数值要大于 0";
            }
            // Any second number given must be positive, so an Offset count of 0 or a Size height
            // of -1 fails here.
            if (!double.IsNaN(v2) && !(v2 > 0.0)) return "第二个数要大于 0";
            // Divide needs a whole number of at least 2: 5 passes, while 1 and 2.5 fail.
            if (op == QuickOp.Divide && (v1 < 2.0 || v1 != Math.Floor(v1))) return "等分要 2 以上的整数";
            if (op == QuickOp.Array && v1 != Math.Floor(v1)) return "阵列的份数要整数(A5*200 = 5 份、间距 200)";
            // The optional Offset repeat count must be whole: "Q250*3" passes, "Q250*1.5" fails.
            if (op == QuickOp.Offset && !double.IsNaN(v2) && v2 != Math.Floor(v2)) return "偏移次数要整数(Q250*3)";
            return null;
        }

        /// <summary>字母表是否可用: 只能是英文字母、不能重复。可用返回 null, 否则返回提示。</summary>
        public static string CheckLetters(Dictionary<QuickOp, string> letters) {
            // The set ignores case, so "r" and "R" count as the same letter.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var op in All) {
                string v;
                // A missing, null, empty or non-letter entry fails for that op. Ops are checked in
                // All order and only the first problem is returned.
                if (!letters.TryGetValue(op, out v) || !Regex.IsMatch(v ?? "", "^[A-Za-z]+$")) {
                    return Name(op) + " 的字母只能是英文字母";
                }
                if (!seen.Add(v)) {
                    return "字母「" + v.ToUpperInvariant() + "」用了两次";
                }
            }
            return null;
        }

        /// <summary>字母只能是英文字母: 残缺(没字母)或同名按默认补。</summary>
        public static Dictionary<QuickOp, string> FixLetters(Dictionary<QuickOp, string> d) {
            // A table that already passes is returned as the same instance, not a copy.
            if (CheckLetters(d) == null) {
                return d;
            }
            var def = DefaultLetters();
            // Works on a copy, so the caller's dictionary is never changed.
            var repaired = new Dictionary<QuickOp, string>(d); // 残缺(没字母)或同名: 按默认补
            // Maps each default letter run to the op that owns it by default, for detecting
            // clashes below.
            var used = new Dictionary<string, QuickOp>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in All) {
                used[def[o]] = o;
            }
            foreach (var op in All) {
                string v;
                bool broken = !repaired.TryGetValue(op, out v) || !Regex.IsMatch(v ?? "", "^[A-Za-z]+$");
                // An entry is reset when it equals another op's default letters, whatever that op
                // currently uses. For example, Move set to "C" (Copy's default) falls back to "M",
                // and any op custom-set to "M" is then reset as well, so the defaults stay
                // consistent.
                if (!broken && used.TryGetValue(v, out QuickOp other) && other != op) {
                    broken = true; // 同名
                }
                if (broken) {
                    repaired[op] = def[op];
                }
            }
            // 兜底(防写坏): 不通过就退默认
            return CheckLetters(repaired) == null ? repaired : DefaultLetters();
        }

        /// <summary>
        /// 把模型 bbox(已在 cplane 坐标内) 缩放到目标尺寸: w/h 都给 = 不等比拉(Z 不变), 只给一个 = 等比。
        /// 基点 = bbox 中心, bbox 中心不动。
        /// </summary>
        public static Transform FitSize(Plane cplane, BoundingBox bbInPlane, double w, double h) {
            // Width and height are taken from the box as given, so the box must already be
            // expressed in cplane coordinates.
            double cw = bbInPlane.Max.X - bbInPlane.Min.X;
            double ch = bbInPlane.Max.Y - bbInPlane.Min.Y;
            // Maps the box centre back to world coordinates; it becomes the scale origin so the
            // centre stays put.
            var c3 = cplane.PointAt((bbInPlane.Min.X + bbInPlane.Max.X) / 2.0,
                                    (bbInPlane.Min.Y + bbInPlane.Max.Y) / 2.0,
                                    (bbInPlane.Min.Z + bbInPlane.Max.Z) / 2.0);
            double sx, sy, sz;
            // With both values given the scale is non-uniform and Z is left alone. Example: a
            // 100×50 box with w = 300 and h = 200 gives sx = 3, sy = 4, sz = 1.
            if (!double.IsNaN(w) && !double.IsNaN(h)) {
                // A zero extent, such as a line lying along Y when width is needed, would divide
                // by zero, so no transform is produced.
                if (cw < 1e-9 || ch < 1e-9) return Transform.Unset;
                sx = w / cw; sy = h / ch; sz = 1.0;
            } else if (!double.IsNaN(w)) {
                if (cw < 1e-9) return Transform.Unset;
                // Width only: one factor on all three axes, including Z. Example: width 100 to 300
                // gives s = 3 everywhere.
                double s = w / cw; sx = sy = sz = s;
            } else {
                if (ch < 1e-9) return Transform.Unset;
                double s = h / ch; sx = sy = sz = s;
            }
            // The origin is the box centre and the axes are the cplane's, so the factors apply
            // along the cplane directions.
            return Transform.Scale(new Plane(c3, cplane.XAxis, cplane.YAxis), sx, sy, sz);
        }

        /// <summary>
        /// 按轴改尺寸: 给了哪根轴就只拉哪根轴到目标尺寸, 别的轴不动; 基点 = bbox 中心。
        /// 某轴当前尺寸为 0 或目标不大于 0 返回 Transform.Unset。
        /// </summary>
        public static Transform FitAxes(Plane cplane, BoundingBox bbInPlane, Dictionary<int, double> axes) {
            // Extents along the cplane X, Y and Z axes, indexed 0 to 2 to match the keys ParseAxes
            // returns.
            var cur = new[] {
                bbInPlane.Max.X - bbInPlane.Min.X,
                bbInPlane.Max.Y - bbInPlane.Min.Y,
                bbInPlane.Max.Z - bbInPlane.Min.Z,
            };
            // Axes missing from the input keep factor 1, so only the named directions stretch.
            var s = new[] { 1.0, 1.0, 1.0 };
            foreach (var kv in axes) {
                // Keys must be 0 to 2. Any named axis with zero extent or a non-positive target
                // voids the whole transform. Example: X extent 1000 with target 2000 gives s[0] =
                // 2.
                if (cur[kv.Key] < 1e-9 || !(kv.Value > 0.0)) return Transform.Unset;
                s[kv.Key] = kv.Value / cur[kv.Key];
            }
            // Box centre in world coordinates, used as the fixed point exactly as in FitSize.
            var c3 = cplane.PointAt((bbInPlane.Min.X + bbInPlane.Max.X) / 2.0,
                                    (bbInPlane.Min.Y + bbInPlane.Max.Y) / 2.0,
                                    (bbInPlane.Min.Z + bbInPlane.Max.Z) / 2.0);
            return Transform.Scale(new Plane(c3, cplane.XAxis, cplane.YAxis), s[0], s[1], s[2]);
        }

        /// <summary>
        /// 按间距排开: 按 min 从小到大排(相同再按 max), 第一个不动, 后面每个紧跟前一个的 max 再隔 gap。
        /// 返回每个物体(原下标)要挪的量。
        /// </summary>
        public static double[] GapShifts(IList<double> mins, IList<double> maxs, double gap) {
            // mins and maxs are parallel lists: the extent of each object along one axis. An empty
            // list returns an empty array.
            int n = mins.Count;
            var order = new List<int>();
            for (int i = 0; i < n; i++) {
                order.Add(i);
            }
            // Indices are sorted rather than values, so the shifts come back in the callers'
            // original order.
            order.Sort((p, q) => {
                int cmp = mins[p].CompareTo(mins[q]);
                return cmp != 0 ? cmp : maxs[p].CompareTo(maxs[q]);
            });
            var shifts = new double[n];
            double edge = double.NaN;
            foreach (var i in order) {
                // The first object in sorted order stays put; each later one moves so its min
                // lands at the previous object's shifted max plus gap. Example: mins {0, 5, 20},
                // maxs {10, 8, 30}, gap 2 gives shifts {0, 7, -3}. Objects can therefore move
                // backward as well as forward.
                shifts[i] = double.IsNaN(edge) ? 0.0 : edge + gap - mins[i];
                edge = maxs[i] + shifts[i];
            }
            return shifts;
        }

        /// <summary>直线改成给定长度(起点不动)。零长线返回 Line.Unset。</summary>
        public static Line SetLength(Line ln, double len) {
            // Unitize fails on a zero-length line, which gives Line.Unset. Example: (0,0,0) to
            // (3,4,0) with len 10 becomes (0,0,0) to (6,8,0).
            var dir = ln.Direction;
            if (!dir.Unitize()) return Line.Unset;
            return new Line(ln.From, ln.From + dir * len);
        }

        /// <summary>
        /// 线段延伸: 加长/缩短 = 两端各往外/往里挪 d(总长 ±2d)。负数缩短, 缩过头(<=0)返回 Line.Unset。
        /// </summary>
        public static Line ExtendBoth(Line ln, double d) {
            // Each end moves by d along the line. Example: length 100 with d = 10 gives 120; d =
            // -40 gives 20; d = -50 would leave 0 and returns Line.Unset.
            var dir = ln.Direction;
            double len = ln.Length;
            if (!dir.Unitize() || !(len + 2.0 * d > 1e-9)) return Line.Unset;
            return new Line(ln.From - dir * d, ln.To + dir * d);
        }

        /// <summary>
        /// 把圆 / 圆弧改成给定直径(圆心与所在平面不动)。
        /// 不是圆或圆弧返回 null。
        /// </summary>
        public static Curve SetDiameter(Curve c, double dia, double tol) {
            // A closed curve is tested as a full circle first, so whole circles stay whole. Only
            // the radius changes; the plane, and with it the centre, is kept.
            if (c == null || !(dia > 0)) return null;
            Circle cir;
            if (c.IsClosed && c.TryGetCircle(out cir, tol)) {
                return new ArcCurve(new Circle(cir.Plane, dia / 2.0));
            }
            Arc arc;
            // An arc keeps its plane and angle domain, so the start and end angles stay the same
            // while the endpoints move radially.
            if (c.TryGetArc(out arc, tol)) {
                var a = new Arc(new Circle(arc.Plane, dia / 2.0), arc.AngleDomain);
                if (!a.IsValid) return null;
                return new ArcCurve(a);
            }
            return null;
        }

        /// <summary>
        /// 整条多段线各拐角同距离倒斜角: 每个拐角把两条边都缩 d、再用直线接起来。
        /// 拐角放不下(距离超过它两边)的不动。
        /// </summary>
        public static Polyline ChamferPolyline(Polyline pl, double d, out int done, out int skipped) {
            // A closed polyline repeats its first point at the end; that duplicate is removed so
            // every corner is visited once.
            done = skipped = 0;
            var pts = new List<Point3d>(pl);
            bool closed = pl.IsClosed;
            if (closed) pts.RemoveAt(pts.Count - 1);
            int n = pts.Count;
            var res = new Polyline();
            // Fewer than three distinct points leaves no corner, so an unchanged copy comes back
            // with both counters at zero.
            if (n < 3) return new Polyline(pl);
            for (int i = 0; i < n; i++) {
                // On an open polyline the first and last points are never corners.
                if (!(closed || (i > 0 && i < n - 1))) {
                    res.Add(pts[i]); // 开端头尾顶点
                    continue;
                }
                var p0 = pts[(i - 1 + n) % n];
                var p1 = pts[i];
                var p2 = pts[(i + 1) % n];
                var d01 = p0 - p1; // 顶点指向邻点的位移向量
                var d10 = p2 - p1;
                double l01 = d01.Length, l10 = d10.Length;
                // An edge shared by two corners must hold 2d so both cuts fit, while an edge
                // running to an open end needs only d. Example: in an open A-B-C-D, at corner B
                // the edge A-B needs d and B-C needs 2d.
                double need01 = (closed || i - 1 > 0) ? 2.0 * d : d; // 拐角两边各要留的最少长度
                double need10 = (closed || i + 1 < n - 1) ? 2.0 * d : d;
                d01.Unitize(); d10.Unitize();
                // A zero cross product means the vertex lies on a straight run, or the path
                // doubles back; neither is chamfered.
                bool colinear = Vector3d.CrossProduct(d01, d10).Length < 1e-9;
                if (colinear || l01 < need01 - 1e-9 || l10 < need10 - 1e-9) {
                    if (!colinear) skipped++; // 平的两顶点只是顺势留下, 不算「拐角没倒上」
                    res.Add(p1); // 放不下这个拐角
                    continue;
                }
                // Both new points lie d from the vertex along each edge, giving a d×d cut.
                // Example: a closed 10×10 square with d = 2 becomes an eight-point octagon.
                res.Add(p1 + d01 * d); // 两条边各缩 d
                res.Add(p1 + d10 * d);
                done++;
            }
            // Re-closes the result by repeating its first point, as the input did.
            if (closed) res.Add(res[0]);
            return res;
        }

        /// <summary>
        /// 曲线的各拐角倒圆角(用 Rhino.Geometry.Curve.CreateFilletCornersCurve)。
        /// 输入为空或出错返回 null。
        /// </summary>
        public static Curve FilletCorners(Curve c, double r, double tol) {
            // Exceptions from RhinoCommon become null, and the angle tolerance is fixed at 1
            // degree.
            if (c == null) return null;
            try {
                return Curve.CreateFilletCornersCurve(c, r, tol, RhinoMath.ToRadians(1.0));
            } catch {
                return null;
            }
        }

        /// <summary>
        /// 生成各拐角同为 r 的倒圆角线, 不碰文档: 放得下的角换成圆弧, 放不下的角顶点原样留。
        /// 弧与弧之间用直线接起来; 一个角都倒不上返回 null。
        /// </summary>
        public static Curve FilletPolyline(Polyline pl, double r, out int done, out int skipped) {
            done = skipped = 0;
            // A null polyline or a non-positive radius produces no curve.
            if (pl == null || !(r > 0)) return null;
            var pts = new List<Point3d>(pl);
            bool closed = pl.IsClosed;
            if (closed) pts.RemoveAt(pts.Count - 1);
            int n = pts.Count;
            if (n < 3) return null;
            var prevEnd = new Point3d[n];
            var nextStart = new Point3d[n];
            var arcs = new Arc[n];
            var hasArc = new bool[n];
            for (int i = 0; i < n; i++) {
                // Each vertex starts with no arc and both ends at the vertex itself, so untouched
                // vertices act as plain polyline points when the result is assembled.
                prevEnd[i] = nextStart[i] = pts[i];
                bool corner = closed || (i > 0 && i < n - 1);
                if (!corner) continue; // 开端头尾顶点不倒
                var p1 = pts[i];
                var d01 = pts[(i - 1 + n) % n] - p1;
                var d10 = pts[(i + 1) % n] - p1;
                double l01 = d01.Length, l10 = d10.Length;
                // Zero-length edges are passed over without counting toward skipped.
                if (l01 < 1e-12 || l10 < 1e-12) continue;
                d01.Unitize(); d10.Unitize();
                double ang = Vector3d.VectorAngle(d01, d10); // 拐角张角(0,π)
                if (ang < 1e-6 || Math.PI - ang < 1e-6) continue; // 线只是顺势过这个顶点, 没有拐角可倒
                // Example: a 90° corner with r = 5 gives set = 5 / tan 45° = 5; a 60° corner gives
                // about 8.66.
                double set = r / Math.Tan(ang * 0.5); // 切点离顶点的距离
                // An edge shared by two corners gives each of them at most half its length, so
                // neighbouring fillets can never overlap; an edge running to an open end can give
                // all of it.
                double need01 = (closed || i - 1 > 0) ? l01 * 0.5 : l01; // 这边最多能让出多少
                double need10 = (closed || i + 1 < n - 1) ? l10 * 0.5 : l10;
                if (set > need01 + 1e-9 || set > need10 + 1e-9) { skipped++; continue; } // 放不下这个角
                var dirIn = d01 + d10;
                dirIn.Unitize();
                // For a 90° corner with r = 5 the centre lies 5 / sin 45° ≈ 7.07 from the vertex
                // along the bisector.
                var xc = p1 + dirIn * (r / Math.Sin(ang * 0.5)); // 弧圆心在角平分线上
                // The middle point is the circle's point nearest the vertex, which places the arc
                // between the two tangent points on the inner side.
                var a = new Arc(p1 + d01 * set, xc - dirIn * r, p1 + d10 * set); // 切点 / 弧上一点 / 切点
                if (!a.IsValid) { skipped++; continue; }
                prevEnd[i] = a.StartPoint;
                nextStart[i] = a.EndPoint;
                arcs[i] = a;
                hasArc[i] = true;
                done++;
            }
            // With no corner filleted there is nothing new to return, so null replaces a plain
            // copy.
            if (done == 0) return null;
            var res = new PolyCurve();
            // A closed polyline has n spans including the wrap from the last vertex back to the
            // first; an open one has n - 1. Each step emits that vertex's arc, if any, then a line
            // to where the next vertex begins. Lines shorter than 1e-9, as when two fillets use up
            // exactly half an edge each, are dropped.
            int segs = closed ? n : n - 1;
            for (int i = 0; i < segs; i++) {
                if (hasArc[i]) res.Append(new ArcCurve(arcs[i]));
                var to = prevEnd[(i + 1) % n];
                if (nextStart[i].DistanceTo(to) > 1e-9)
                    res.Append(new LineCurve(nextStart[i], to));
            }
            return res;
        }

        /// <summary>
        /// 两根线之间倒 R(用 Curve.CreateFilletCurves), 返回 前段 / 圆弧 / 后段; 倒不了返回 null。
        /// </summary>
        public static Curve[] FilletTwo(Curve a, Point3d pa, Curve b, Point3d pb, double r, double tol) {
            // The fillet is requested unjoined and trimmed, with arc extension allowed and a 1
            // degree angle tolerance. Any exception becomes null.
            if (a == null || b == null || !(r > 0)) return null;
            Curve[] r3;
            try {
                r3 = Curve.CreateFilletCurves(a, pa, b, pb, r, false, true, true, tol, RhinoMath.ToRadians(1.0));
            } catch {
                return null;
            }
            // Only a result of exactly three pieces can be mapped to the two trimmed curves plus
            // the arc.
            if (r3 == null || r3.Length != 3) return null;
            int arc = -1;
            // The candidate must be an arc whose radius is within max(tol, r·1e-6) of r. The first
            // pass also demands that both of its ends touch another piece within 10·tol; the
            // second accepts the first arc of the right radius, which covers a trimmed input that
            // is itself such an arc.
            for (int pass = 0; pass < 2 && arc < 0; pass++) { // 结果里圆弧的位置不定, 自己找
                for (int i = 0; i < 3; i++) {
                    Arc tmp;
                    if (r3[i] == null || !r3[i].TryGetArc(out tmp, tol) || Math.Abs(tmp.Radius - r) > Math.Max(tol, r * 1e-6)) continue;
                    if (pass == 0) { // 第一轮要「两头都接在另外两段上」
                        int hits = 0;
                        foreach (var end in new[] { r3[i].PointAtStart, r3[i].PointAtEnd }) {
                            for (int j = 0; j < 3; j++) {
                                if (j != i && r3[j] != null && (end.DistanceTo(r3[j].PointAtStart) <= tol * 10 || end.DistanceTo(r3[j].PointAtEnd) <= tol * 10)) {
                                    hits++;
                                    break;
                                }
                            }
                        }
                        if (hits < 2) continue;
                    }
                    arc = i;
                    break;
                }
            }
            if (arc < 0) return null;
            var rest = new List<Curve>();
            for (int i = 0; i < 3; i++) {
                if (i != arc) rest.Add(r3[i]);
            }
            // Both leftover pieces must exist before they can be ordered by distance to pa.
            if (rest[0] == null || rest[1] == null) return null;
            // 离 pa 近的那段排在前
            double ta, tb;
            rest[0].ClosestPoint(pa, out ta);
            rest[1].ClosestPoint(pa, out tb);
            bool first0 = rest[0].PointAt(ta).DistanceTo(pa) <= rest[1].PointAt(tb).DistanceTo(pa);
            // The result is always ordered: the piece nearest pa, the arc, then the piece nearest
            // pb.
            return new[] { first0 ? rest[0] : rest[1], r3[arc], first0 ? rest[1] : rest[0] };
        }

        /// <summary>
        /// 两条直线之间倒斜角: 在交点处两边各切去 d, 连一条线; pa / pb 决定各留哪一侧。
        /// 不动文档, 预览和真倒共用这份结果。
        /// </summary>
        public static bool ChamferTwoLines(Line a, Point3d pa, Line b, Point3d pb, double d, double tol, out Line na, out Line nb, out Line seg) {
            // All outputs start as Line.Unset, which is what callers see for every early false
            // return.
            na = nb = seg = Line.Unset;
            if (!(d > 0) || a.Length < 1e-12 || b.Length < 1e-12) return false;
            // Parallel or antiparallel lines within 1e-6 radians have no corner to cut.
            if (Vector3d.VectorAngle(a.Direction, b.Direction) < 1e-6
                || Math.PI - Vector3d.VectorAngle(a.Direction, b.Direction) < 1e-6) return false; // 平行
            double pa_, pb_; // 直线带外延, 交一定在
            if (!Rhino.Geometry.Intersect.Intersection.LineLine(a, b, out pa_, out pb_)) return false;
            var cross = a.PointAt(pa_);
            // LineLine gives the closest points of the two infinite lines; if those are farther
            // apart than max(tol, 1e-9), the lines are skew and cannot be chamfered.
            if (cross.DistanceTo(b.PointAt(pb_)) > Math.Max(tol, 1e-9)) return false; // 不相交, 是歪斜的线
            Point3d cutA, cutB;
            if (!TrimToward(a, pa_, pa, d, out na, out cutA) || !TrimToward(b, pb_, pb, d, out nb, out cutB)) return false;
            // Example: a from (-10,0) to (10,0) and b from (0,-10) to (0,10) with picks on the
            // positive sides and d = 2 give cuts at (2,0) and (0,2), joined by seg.
            seg = new Line(cutA, cutB);
            return true;
        }

        /// <summary>
        /// 从交点往留下的那一侧切 d: 有 pick 就留 pick 那一侧, 否则留长的那一侧。
        /// </summary>
        static bool TrimToward(Line ln, double sx, Point3d keep, double d, out Line res, out Point3d cut) {
            // sx is the crossing parameter on the infinite line, so it may fall outside 0 to 1
            // when the lines only meet once extended.
            res = Line.Unset;
            cut = Point3d.Unset;
            var o = ln.PointAt(sx);
            bool keepToSide;
            // Example: ln from (-10,0) to (10,0) crossing at sx = 0.5 with keep at (5,0) projects
            // to 0.75, so the To half is kept.
            if (keep.IsValid) {
                keepToSide = ln.ClosestParameter(keep) > sx; // pick 在交点之后, 留后半截
            } else {
                keepToSide = ln.To.DistanceTo(o) >= ln.From.DistanceTo(o); // 留长得多的那一侧
            }
            var far = keepToSide ? ln.To : ln.From;
            var dd = far - o;
            // The kept side must be longer than d, otherwise the cut would land past the line's
            // end.
            if (dd.Length < d + 1e-9) {
                return false; // 这一侧放不下这个距离
            }
            dd.Unitize();
            cut = o + dd * d;
            // The remaining piece keeps the original direction: from the cut to To, or from From
            // to the cut.
            res = keepToSide ? new Line(cut, ln.To) : new Line(ln.From, cut);
            return true;
        }

        /// <summary>
        /// 把线拆成段: 多折线每段一根直线, 别的按 DuplicateSegments 拆, 拆不了就整条算一段。
        /// </summary>
        public static List<Curve> Segments(Curve c) {
            // Null input gives an empty list, never null.
            var list = new List<Curve>();
            if (c == null) return list;
            Polyline pl;
            // A plain line curve also passes TryGetPolyline and yields one segment. Zero-length
            // steps are skipped, so the list can be shorter than the vertex count minus one.
            if (c.TryGetPolyline(out pl) && pl.Count >= 2) { // 多折线: 每段只那两个顶点, 跳过重合点
                for (int s = 0; s + 1 < pl.Count; s++) {
                    if (pl[s].DistanceTo(pl[s + 1]) > 1e-12) {
                        list.Add(new LineCurve(pl[s], pl[s + 1]));
                    }
                }
                return list;
            }
            Curve[] segs = null;
            // Exceptions from DuplicateSegments are swallowed; an empty or failed result falls
            // back to a single copy of the whole curve.
            try { segs = c.DuplicateSegments(); } catch { }
            if (segs != null && segs.Length > 0) {
                list.AddRange(segs);
            } else {
                list.Add(c.DuplicateCurve());
            }
            return list;
        }

        /// <summary>p 离哪一段最近(按点到曲线距离)。</summary>
        public static int SegmentAt(List<Curve> segs, Point3d p) {
            // Returns -1 for an empty list or when no ClosestPoint call succeeds.
            int best = -1;
            double bd = double.MaxValue;
            for (int i = 0; i < segs.Count; i++) {
                double t;
                if (segs[i] == null || !segs[i].ClosestPoint(p, out t)) continue;
                double d = segs[i].PointAt(t).DistanceTo(p);
                // The 1e-12 margin makes an earlier segment win ties, so a pick exactly on a
                // shared vertex selects the lower index.
                if (d < bd - 1e-12) { bd = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// The tolerance is widened tenfold with a floor of 1e-6; for example tol 0.001 allows
        /// 0.01.
        /// </summary>
        static bool Near(Point3d a, Point3d b, double tol) {
            return a.DistanceTo(b) <= Math.Max(tol * 10.0, 1e-6);
        }

        /// <summary>线上离 p 最近的点是不是 p 本身。</summary>
        static bool OnCurve(Curve c, Point3d p, double tol) {
            double t;
            return c.ClosestPoint(p, out t) && Near(c.PointAt(t), p, tol);
        }

        /// <summary>
        /// 两段夹一个拐角 —— 返回 让过之后的前段 + 连接段(斜线 / 圆弧) + 后段; 倒不了(放不下 / 平行 / 接不上) 返回 null。
        /// </summary>
        static Curve[] CornerPieces(Curve sa, Curve sb, bool fillet, double v, double tol) {
            if (!fillet) {
                // sa ends at the corner and sb starts there, so sa's start and sb's end serve as
                // the keep points, which keeps the far sides of both lines and preserves their
                // direction.
                if (!sa.IsLinear(tol) || !sb.IsLinear(tol)) return null; // 倒角只支持两段都是直线
                var aln = new Line(sa.PointAtStart, sa.PointAtEnd);
                var bln = new Line(sb.PointAtStart, sb.PointAtEnd);
                Line ra, rb, seg;
                if (!ChamferTwoLines(aln, aln.From, bln, bln.To, v, tol, out ra, out rb, out seg)) return null;
                return new Curve[] { new LineCurve(ra), new LineCurve(seg), new LineCurve(rb) };
            }
            // Segment midpoints act as the picks, keeping the halves away from the shared corner.
            var o = FilletTwo(sa, sa.PointAt(sa.Domain.ParameterAt(0.5)), sb, sb.PointAt(sb.Domain.ParameterAt(0.5)), v, tol);
            if (o == null) return null;
            var fa = o[0];
            var arc = o[1];
            var fb = o[2];
            if (Near(fa.PointAtEnd, sa.PointAtStart, tol) && !Near(fa.PointAtStart, sa.PointAtStart, tol)) fa.Reverse(); // 方向对齐原来的段
            if (Near(fb.PointAtStart, sb.PointAtEnd, tol) && !Near(fb.PointAtEnd, sb.PointAtEnd, tol)) fb.Reverse();
            // The trimmed pieces must still start at sa's start and end at sb's end, otherwise
            // they would no longer connect to the rest of the curve.
            if (!Near(fa.PointAtStart, sa.PointAtStart, tol) || !Near(fb.PointAtEnd, sb.PointAtEnd, tol)) return null;
            // The new inner ends must lie on the original segments, which means the fillet trimmed
            // them rather than extending them.
            if (!OnCurve(sa, fa.PointAtEnd, tol) || !OnCurve(sb, fb.PointAtStart, tol)) return null;
            // The arc is turned so it runs from fa's end to fb's start, matching the order the
            // pieces are joined in.
            if (Near(arc.PointAtEnd, fa.PointAtEnd, tol)) arc.Reverse();
            if (!Near(arc.PointAtStart, fa.PointAtEnd, tol) || !Near(arc.PointAtEnd, fb.PointAtStart, tol)) return null;
            return new Curve[] { fa, arc, fb };
        }

        /// <summary>按顺序拼成一根线, 拼不成一根返回 null; 拼出来是折线就转成多段线。</summary>
        static Curve JoinPieces(List<Curve> list, double tol) {
            // Null pieces and pieces shorter than max(tol, 1e-9) are dropped, such as a segment a
            // chamfer used up entirely.
            var keep = new List<Curve>();
            foreach (var c in list) {
                if (c != null && c.GetLength() > Math.Max(tol, 1e-9)) keep.Add(c);
            }
            if (keep.Count == 0) return null;
            Curve joined;
            if (keep.Count == 1) {
                joined = keep[0];
            } else {
                // Joining keeps direction and uses max(2·tol, 1e-6). More than one result means a
                // gap somewhere, so the whole join is rejected.
                var jn = Curve.JoinCurves(keep, Math.Max(tol * 2.0, 1e-6), true);
                if (jn == null || jn.Length != 1) return null;
                joined = jn[0];
            }
            Polyline plo;
            // A result shaped like a polyline becomes a PolylineCurve; a single LineCurve is
            // returned as it is.
            if (!(joined is LineCurve) && joined.TryGetPolyline(out plo)) return new PolylineCurve(plo);
            return joined;
        }

        /// <summary>
        /// 单个拐角的倒角/倒圆 —— 在同一条线上挑相邻的两段, 两条边各让出 v, 连一段 / 一段弧, 再拼回一根线。倒不了 why 说原因。
        /// </summary>
        public static Curve CornerOnCurve(Curve c, Point3d p1, Point3d p2, bool fillet, double v, double tol, out string why) {
            why = null;
            var segs = Segments(c);
            int n = segs.Count;
            int i = SegmentAt(segs, p1), j = SegmentAt(segs, p2);
            if (i < 0 || j < 0) { why = "没点中线段"; return null; }
            if (i == j) { why = "两下点在同一段上了, 要点拐角两边的那两段"; return null; }
            bool closed = c.IsClosed;
            int lo, hi;
            // lo is the segment before the corner in curve direction and hi the one after, so both
            // picks may come in either order. On a closed curve the last and first segments also
            // count as neighbours.
            if (j == i + 1) { lo = i; hi = j; }
            else if (i == j + 1) { lo = j; hi = i; }
            else if (closed && i == n - 1 && j == 0) { lo = i; hi = j; } // 闭合线首尾相接的那一对
            else if (closed && j == n - 1 && i == 0) { lo = j; hi = i; }
            else { why = "点的两段不挨着(只能倒相邻两段之间的那个角)"; return null; }
            // Adjacent indices do not prove the segments meet, since a segment list can have gaps,
            // so the shared end is checked directly.
            if (!Near(segs[lo].PointAtEnd, segs[hi].PointAtStart, tol)) {
                why = "这两段没接上, 不是一个拐角";
                return null;
            }
            if (!fillet && (!segs[lo].IsLinear(tol) || !segs[hi].IsLinear(tol))) {
                why = "倒斜角只支持两段都是直线";
                return null;
            }
            var r = CornerPieces(segs[lo], segs[hi], fillet, v, tol);
            if (r == null) { why = "这个角" + (fillet ? "放不下 R" + v.ToString("0.###") : "边不够长, 倒不了 " + v.ToString("0.###")) + "(或者两段是直的, 不是拐角)"; return null; }
            var outs = new List<Curve>();
            // The list is rebuilt in its original order, with lo replaced by its trimmed piece
            // plus the connector and hi by its trimmed piece.
            for (int s = 0; s < n; s++) {
                if (s == lo) { outs.Add(r[0]); outs.Add(r[1]); }
                else if (s == hi) { outs.Add(r[2]); }
                else outs.Add(segs[s]);
            }
            var ret = JoinPieces(outs, tol);
            if (ret == null) why = "倒完拼不回一根线";
            return ret;
        }

        /// <summary>
        /// 两线之间倒角时取点中的那段: 只许单段线, 或多段线的头一段 / 最后一段。
        /// keep 挪到这段接回线里的那头附近, inner 是接回线里的那个端点(单段线为 Unset)。
        /// </summary>
        static bool EndSegment(Curve c, Point3d pick, out List<Curve> segs, out int idx, out Point3d keep, out Point3d inner) {
            // A single-segment curve accepts any pick, keeps the pick point as is and leaves inner
            // Unset, which tells Rebuild there is nothing to join back.
            segs = Segments(c);
            idx = -1;
            keep = pick;
            inner = Point3d.Unset;
            if (segs.Count == 0) return false;
            if (segs.Count == 1) {
                idx = 0;
                return true;
            }
            idx = SegmentAt(segs, pick);
            var s = segs[idx];
            if (idx == 0) inner = s.PointAtEnd;
            else if (idx == segs.Count - 1) inner = s.PointAtStart;
            else return false; // 中间那段不能跟别的线倒
            // The keep point moves to 99% along the first segment or 1% along the last, next to
            // the joint with the rest of the curve. The trim therefore removes the free end and
            // leaves the piece still attached. Example: for A-B-C clicked on A-B, keep sits just
            // before B.
            keep = s.PointAt(s.Domain.ParameterAt(idx == 0 ? 0.99 : 0.01));
            return true;
        }

        /// <summary>
        /// 两根线之间倒 R / 斜角 —— 各点一下; 多段线只能点它的头一段或最后一段, 倒完拼回原来那根。
        /// </summary>
        public static bool CornerBetween(Curve ca, Point3d pa, Curve cb, Point3d pb, bool fillet, double v, double tol, out Curve na, out Curve nb, out Curve mid, out string why) {
            na = nb = mid = null;
            why = null;
            var what = v.ToString("0.###");
            if (ca == null || cb == null) {
                why = "没取到线";
                return false;
            }
            // Closed curves are refused here; their corners are handled by CornerOnCurve instead.
            if (ca.IsClosed || cb.IsClosed) {
                why = "闭合的线(矩形等)只能倒它自己的角: 在同一条上点拐角两边的两段";
                return false;
            }
            List<Curve> s1, s2;
            int i1, i2;
            Point3d k1, n1, k2, n2;
            if (!EndSegment(ca, pa, out s1, out i1, out k1, out n1) || !EndSegment(cb, pb, out s2, out i2, out k2, out n2)) {
                why = "多段线中间那段只能跟同一条上相邻的段倒; 跟别的线倒要点它的头一段或最后一段";
                return false;
            }
            var a = s1[i1];
            var b = s2[i2];
            Curve cutA;
            if (fillet) {
                // FilletTwo orders its result by distance to k1, so rv[0] belongs to ca and rv[2]
                // to cb.
                var rv = FilletTwo(a, k1, b, k2, v, tol);
                if (rv == null) {
                    why = "两根线之间倒不了 R" + what + "(平行 / 不在一个平面 / 半径太大放不下)";
                    return false;
                }
                cutA = rv[0];
                mid = rv[1];
                nb = rv[2];
            } else {
                if (!a.IsLinear(tol) || !b.IsLinear(tol)) {
                    why = "两根线之间倒斜角只支持直线(多段线就点它的直线段)";
                    return false;
                }
                var la = new Line(a.PointAtStart, a.PointAtEnd);
                var lb = new Line(b.PointAtStart, b.PointAtEnd);
                Line ra, rb, seg;
                // Line directions follow the segments, and TrimToward keeps them, so Rebuild can
                // rely on orientation checks.
                if (!ChamferTwoLines(la, k1, lb, k2, v, tol, out ra, out rb, out seg)) {
                    why = "两根线之间倒不了 " + what + " 斜角(平行 / 不相交 / 线不够长)";
                    return false;
                }
                cutA = new LineCurve(ra);
                nb = new LineCurve(rb);
                mid = new LineCurve(seg);
            }
            // nb is passed in and overwritten, so on success it holds the full rebuilt curve
            // rather than just the trimmed segment.
            na = Rebuild(s1, i1, cutA, n1, tol);
            nb = Rebuild(s2, i2, nb, n2, tol);
            // Either rebuild failing clears all three outputs, so callers get all pieces or none.
            if (na == null || nb == null) {
                na = nb = mid = null;
                why = "多段线那头不够长, " + (fillet ? "放不下 R" : "倒不了 ") + what;
                return false;
            }
            return true;
        }

        /// <summary>把换好的那段放回原位, 拼回一根; 对不上就返回 null(调用方记 why 让用户知道)。</summary>
        static Curve Rebuild(List<Curve> segs, int idx, Curve r, Point3d inner, double tol) {
            if (r == null) return null;
            // An invalid inner marks a one-segment curve, where the trimmed piece is already the
            // whole result.
            if (!inner.IsValid) return r; // 整条就一段
            bool first = idx == 0;
            // A first segment must end at the joint and a last segment must start there; a piece
            // facing the other way is reversed.
            if (first ? Near(r.PointAtStart, inner, tol) && !Near(r.PointAtEnd, inner, tol) : Near(r.PointAtEnd, inner, tol) && !Near(r.PointAtStart, inner, tol)) {
                r.Reverse();
            }
            if (!Near(first ? r.PointAtEnd : r.PointAtStart, inner, tol)) {
                return null; // 新段的另一头没落在接头上, 拼回去会分叉
            }
            // Works on a copy of the segment list, replacing only the chosen piece before joining.
            var loaded = new List<Curve>(segs);
            loaded[idx] = r;
            return JoinPieces(loaded, tol);
        }

        /// <summary>在 pt 处放一个 w×h 的矩形(沿 cplane 的 X/Y): corner = pt 是左下角, 否则 pt 是中心。</summary>
        public static Polyline RectAt(Plane cplane, Point3d pt, double w, double h, bool corner) {
            // The plane sits at pt but takes its axes from cplane, so the rectangle lies parallel
            // to the construction plane.
            var pl = new Plane(pt, cplane.XAxis, cplane.YAxis);
            // With corner true the rectangle spans 0 to w and 0 to h from pt. Otherwise it is
            // centred: w = 300 gives -150 to 150 along X.
            var rect = corner
                ? new Rectangle3d(pl, new Interval(0.0, w), new Interval(0.0, h))
                : new Rectangle3d(pl, new Interval(-w / 2.0, w / 2.0), new Interval(-h / 2.0, h / 2.0));
            return rect.ToPolyline();
        }
    }
}
