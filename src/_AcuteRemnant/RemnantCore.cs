/*
 * Computes the leftover pieces of a sheet. Parts grow by the inset. In Stage the free area is cut
 * down by half the minimum width, and the result is gridded so that each free grid component
 * becomes a piece. Compute repeats up to 8 rounds, each time turning enclosed holes into extra
 * obstacle strips through Holes and Slab. Piece then traces each component's outline with Trace
 * and finds its label box with MaxRect. The grid's Xs/Ys coordinate arrays and the per-cell
 * component map comp are the state these helpers share, and public helpers hit-test points against
 * outlines and parse size text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Geometry;

namespace Acute.Cmd._AcuteRemnant
{
    /// <summary>余料形状计算核心(纯 RhinoCommon,可在命令行 harness 测试)。</summary>
    public static class RemnantCore
    {
        /// <summary>
        /// Tolerance used when checking that the board and the shrunk domain still have size.
        /// </summary>
        const double Eps = 1e-4;

        /// <summary>余料 = 版 − 零件刀缝带 −(内缩边+节点实体缺口),按需再拆分。</summary>
        public static List<RemnantPiece> Compute(RemRect board, IList<RemRect> parts, RemnantOpt opt)
        {
            var res = new List<RemnantPiece>();
            // A null option set falls back to defaults instead of failing.
            if (opt == null) opt = new RemnantOpt();
            if (!board.Valid(Eps)) return res;
            double inset = Math.Max(0, opt.Inset);
            // The working domain is the board shrunk on every side by the inset. A negative Inset
            // is clamped to 0 so it never grows the board, and an inset that eats the whole board
            // gives an empty result.
            RemRect dom = board.Inflate(-inset);
            if (!dom.Valid(Eps)) return res;
            // ── 障碍基础集 = 原零件(按内缩量膨胀),只取与版面相交的
            var baseObs = new List<RemRect>();
            if (parts != null)
                foreach (var raw in parts)
                {
                    // Corners are normalised so a part given with swapped corners still works.
                    // Each part then grows by the inset so the kerf band around it is excluded,
                    // and only parts touching the domain are kept.
                    var r = new RemRect(Math.Min(raw.X0, raw.X1), Math.Min(raw.Y0, raw.Y1),
                        Math.Max(raw.X0, raw.X1), Math.Max(raw.Y0, raw.Y1));
                    if (r.W < 0 || r.H < 0) continue;
                    RemRect infl = r.Inflate(inset);
                    if (infl.Overlaps(dom, 0)) baseObs.Add(infl);
                }
            // Half the minimum remnant width. For example, MinWidth 100 gives delta 50, which
            // Stage uses to remove free gaps narrower than 100.
            double delta = Math.Max(0, opt.MinWidth) * 0.5;
            // ── 取格子后若剩孔,补上孔的条带再重算;至多 8 轮
            var obs = new List<RemRect>(baseObs);
            // Each round rebuilds the grid from the growing obstacle list. Rounds 0 to 7 may add
            // strips, and from round 8 any remaining holes are handled by dropping their
            // neighbours, so the loop always ends.
            for (int round = 0; ; round++)
            {
                var g = Stage(dom, obs, delta, opt.MinStep);
                // A null grid means nothing survives the shrink by delta, so the empty list is
                // returned.
                if (g == null) return res;
                int[,] comp;
                // comp maps each cell to a component index, negative where the cell belongs to
                // none. Piece and Around read it below.
                int rawCount = g.Label(out comp, true);

                var holes = Holes(g);
                if (holes.Count > 0 && round < 8)
                {
                    // Each hole gets its cheapest strip to a board edge added as an obstacle,
                    // which opens the hole to the edge so it is no longer enclosed in the next
                    // round.
                    foreach (var hole in holes) obs.Add(Slab(g, dom, hole));   // 补齐孔所在的条带
                    continue;
                }
                // 与补齐后仍剩的孔相邻(4-邻)的余料分量一并弃掉
                var dropComp = new HashSet<int>();
                if (holes.Count > 0) foreach (var hole in holes) foreach (var c in Around(g, comp, hole)) dropComp.Add(c);
                for (int c = 0; c < rawCount; c++)
                {
                    if (dropComp.Contains(c)) continue;
                    var piece = Piece(g, comp, c);
                    if (piece == null || piece.Outline.Count < 4) continue;
                    // 小于余料下限(宽>0 才生效)不入库
                    if (opt.MinWidth > 0 && (piece.Box.W < opt.MinWidth - 1e-3 || piece.Box.H < opt.MinWidth - 1e-3)) continue;
                    res.Add(piece);
                }
                // Largest area first, so the biggest remnant is at index 0.
                res.Sort((a, b) => b.Area.CompareTo(a.Area));
                return res;
            }
        }

        // ════════════════════════════════════ 分阶段取格子 ════════════════════════════════════
        /// <summary>做格子:Δ > 0 时先在板面 − Δ 上以膨胀 Δ 的料求空区,空区再膨胀 Δ 作为上限建格;
        /// 最后去掉小于 minStep 的台阶。</summary>
        static RemGrid Stage(RemRect dom, List<RemRect> blocks, double delta, double minStep)
        {
            RemGrid g;
            if (delta > Eps)
            {
                var orig = dom.Inflate(-delta);                       // 板面 − Δ
                if (!orig.Valid(Eps)) return null;
                var obs = blocks.Select(b => b.Inflate(delta)).ToList();      // 料面膨胀 Δ
                // Free rectangles of the grid built on the shrunk board are each grown back by
                // delta to form the caps. A free gap narrower than 2·delta has no room in the
                // shrunk board, so it never comes back.
                var cap = RemGrid.Build(orig, obs).FreeRects().Select(q => q.Inflate(delta)).ToList();
                if (cap.Count == 0) return null;
                g = RemGrid.Build(dom, blocks, cap);
            }
            else
            {
                g = RemGrid.Build(dom, blocks);
            }
            // Jog removal runs in both branches, once the grid is final.
            g.RemoveJogs(minStep);
            return g;
        }

        /// <summary>余料格子上被料包围的空洞(不靠板边的连通块),以格子编码 i*Ny+j 返回。</summary>
        static List<List<int>> Holes(RemGrid g)
        {
            int[,] comp;
            // A component that reaches the grid's outer row or column touches the board edge.
            // Anything else is an enclosed hole.
            int n = g.Label(out comp, false);
            var cells = new List<int>[n];
            bool[] onBoard = new bool[n];
            int nx = g.Nx, ny = g.Ny;
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < ny; j++)
                {
                    int c = comp[i, j];
                    if (c < 0) continue;
                    if (cells[c] == null) cells[c] = new List<int>();
                    // Cells are packed as i*ny+j. For example, with ny 5 the cell (2,3) becomes
                    // 13, and Around and Slab unpack it with / and %.
                    cells[c].Add(i * ny + j);
                    if (i == 0 || j == 0 || i == nx - 1 || j == ny - 1) onBoard[c] = true;
                }
            var hs = new List<List<int>>();
            // The null check skips component indices that collected no cell.
            for (int c = 0; c < n; c++) if (!onBoard[c] && cells[c] != null) hs.Add(cells[c]);
            return hs;
        }

        /// <summary>孔 hole (格子编码 i*Ny+j) 的 4-邻余料格所属连通分量编号集。</summary>
        static IEnumerable<int> Around(RemGrid g, int[,] comp, List<int> hole)
        {
            int ny = g.Ny;
            var s = new HashSet<int>();
            foreach (int code in hole)
            {
                int i = code / ny, j = code % ny;
                int[] di = { 1, -1, 0, 0 }, dj = { 0, 0, 1, -1 };
                for (int k = 0; k < 4; k++)
                {
                    int a = i + di[k], b = j + dj[k];
                    if (a < 0 || b < 0 || a >= g.Nx || b >= ny) continue;
                    // Only neighbours that belong to a component count. Neighbours outside the
                    // grid were already skipped by the bounds test.
                    if (comp[a, b] >= 0) s.Add(comp[a, b]);
                }
            }
            return s;
        }

        /// <summary>孔的外接格矩形向四个版边之一延伸出的条带(略越出版边),
        /// 取带内余料面积最小的那一侧。</summary>
        static RemRect Slab(RemGrid g, RemRect dom, List<int> hole)
        {
            int ny = g.Ny;
            // Grid index bounding box of the hole, inclusive at both ends, so world extents use
            // Xs[i1 + 1] and Ys[j1 + 1].
            int i0 = int.MaxValue, i1 = -1, j0 = int.MaxValue, j1 = -1;
            foreach (int code in hole)
            {
                int i = code / ny, j = code % ny;
                i0 = Math.Min(i0, i); i1 = Math.Max(i1, i); j0 = Math.Min(j0, j); j1 = Math.Max(j1, j);
            }
            // Sums the free area of a cell range using each cell's own width and height from Xs
            // and Ys, since cells can differ in size.
            Func<int, int, int, int, double> freeArea = (a0, a1, b0, b1) =>
            {
                double s = 0;
                for (int i = a0; i <= a1; i++) for (int j = b0; j <= b1; j++) if (g.Free[i, j]) s += (g.Xs[i + 1] - g.Xs[i]) * (g.Ys[j + 1] - g.Ys[j]);
                return s;
            };
            // 条带越出版边的量
            double need = 1.0;
            // Candidate strips run up, down, left and right from the hole's box to the matching
            // domain edge. For example, a hole whose left strip covers 200 free units and whose
            // top strip covers 500 gets the left strip.
            var band = new List<(double area, RemRect r)>
            {
                (freeArea(i0, i1, j0, ny - 1), new RemRect(g.Xs[i0], g.Ys[j0], g.Xs[i1 + 1], dom.Y1 + need)),
                (freeArea(i0, i1,  0, j1),      new RemRect(g.Xs[i0], dom.Y0 - need, g.Xs[i1 + 1], g.Ys[j1 + 1])),
                (freeArea(0,  i1,  j0, j1),     new RemRect(dom.X0 - need, g.Ys[j0], g.Xs[i1 + 1], g.Ys[j1 + 1])),
                (freeArea(i0, g.Nx - 1, j0, j1),new RemRect(g.Xs[i0], g.Ys[j0], dom.X1 + need, g.Ys[j1 + 1])),
            };
            // OrderBy is stable, so on a tie the first candidate in list order wins.
            return band.OrderBy(c => c.area).First().r;
        }

        // ════════════════════════════════════ 连通分量 → 轮廓 ════════════════════════════════════
        static RemnantPiece Piece(RemGrid g, int[,] comp, int c)
        {
            var poly = Trace(g, comp, c);
            if (poly == null || poly.Count < 4) return null;
            // Area is the absolute shoelace area of the traced outline.
            var piece = new RemnantPiece { Outline = poly, Area = Math.Abs(SignedArea(poly)) };
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var p in poly) { if (p.X < x0) x0 = p.X; if (p.Y < y0) y0 = p.Y; if (p.X > x1) x1 = p.X; if (p.Y > y1) y1 = p.Y; }
            // Box is the outline's axis-aligned bounds. Compute uses it for the MinWidth filter,
            // and FromPiece uses it as the origin.
            piece.Box = new RemRect(x0, y0, x1, y1);
            piece.LabelBox = MaxRect(g, (i, j) => comp[i, j] == c);   // 料面文字:分量内最大内接矩形,文字不越界
            return piece;
        }

        /// <summary>
        /// Shoelace formula, positive for counter-clockwise points and negative for clockwise. For
        /// example, the square (0,0),(2,0),(2,2),(0,2) gives 4. The % wrap closes the loop, so the
        /// last point need not repeat the first.
        /// </summary>
        public static double SignedArea(IList<Point2d> pts)
        {
            double s = 0;
            for (int i = 0; i < pts.Count; i++) { var a = pts[i]; var b = pts[(i + 1) % pts.Count]; s += a.X * b.Y - b.X * a.Y; }
            return s * 0.5;
        }

        /// <summary>沿分量边界有向边走圈得到轮廓(去掉共线点),取面积最大的逆时针圈。</summary>
        static List<Point2d> Trace(RemGrid g, int[,] comp, int c)
        {
            int nx = g.Nx, ny = g.Ny;
            // Out-of-range cells count as outside, so the grid border also produces boundary
            // edges.
            Func<int, int, bool> inside = (i, j) => i >= 0 && j >= 0 && i < nx && j < ny && comp[i, j] == c;
            // 有向边(格子坐标,逆时针 ⇒ 块在左侧);dir 0右 1上 2左 3下
            var segs = new List<(int x0, int y0, int x1, int y1, int dir)>();
            for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++)
            {
                if (comp[i, j] != c) continue;
                // Each missing neighbour adds one unit edge in grid index coordinates, oriented so
                // the cell lies on its left: bottom edges run right, right edges up, top edges
                // left and left edges down.
                if (!inside(i, j - 1)) segs.Add((i, j, i + 1, j, 0));
                if (!inside(i + 1, j)) segs.Add((i + 1, j, i + 1, j + 1, 1));
                if (!inside(i, j + 1)) segs.Add((i + 1, j + 1, i, j + 1, 2));
                if (!inside(i - 1, j)) segs.Add((i, j + 1, i, j, 3));
            }
            if (segs.Count == 0) return null;
            // Vertex key is x*stride+y. The stride ny+2 is larger than the biggest y index ny, so
            // distinct vertices never share a key.
            long stride = ny + 2L;
            var by = new Dictionary<long, List<int>>();
            for (int s = 0; s < segs.Count; s++)
            {
                long key = segs[s].x0 * stride + segs[s].y0;
                List<int> lst; if (!by.TryGetValue(key, out lst)) by[key] = lst = new List<int>();
                lst.Add(s);
            }
            var used = new bool[segs.Count];
            List<Point2d> best = null; double bestArea = 0;
            // 两遍:先只从仅有一条出边的顶点起步,再从其余未用边起步
            for (int pass = 0; pass < 2; pass++)
            {
                for (int s0 = 0; s0 < segs.Count; s0++)
                {
                    if (used[s0]) continue;
                    // In pass 0, vertices with more than one outgoing edge, where loops touch at a
                    // corner, are skipped as starting points.
                    if (pass == 0 && by[segs[s0].x0 * stride + segs[s0].y0].Count > 1) continue;
                    var s = s0; var ev = new List<(int i, int j, int dir)>();
                    long start = segs[s0].x0 * stride + segs[s0].y0;
                    // The guard allows at most one step per edge, so a broken chain cannot loop
                    // forever.
                    for (int guard = 0; guard <= segs.Count; guard++)
                    {
                        used[s] = true;
                        ev.Add((segs[s].x0, segs[s].y0, segs[s].dir));
                        long end = segs[s].x1 * stride + segs[s].y1;
                        if (end == start) break;                       // 回到起点 ⇒ 闭合
                        List<int> lst;
                        if (!by.TryGetValue(end, out lst)) break;      // 接续不上 ⇒ 收尾
                        int din = segs[s].dir, nxt = -1;
                        // At each vertex the walk tries a left turn first, then straight, then
                        // right. For example, arriving heading right (0), it tries up (1), then
                        // right (0), then down (3).
                        foreach (int d in new[] { (din + 1) % 4, din, (din + 3) % 4 })   // 逆时针序优先
                        {
                            foreach (int t in lst) if (!used[t] && segs[t].dir == d) { nxt = t; break; }
                            if (nxt >= 0) break;
                        }
                        if (nxt < 0) break;
                        s = nxt;
                    }
                    var pts = new List<Point2d>();
                    for (int k = 0; k < ev.Count; k++)
                    {
                        // A vertex is kept only where the direction changes from the previous
                        // edge. The index wraps so the first edge is compared with the last.
                        int n = ev[(k - 1 + ev.Count) % ev.Count].dir;
                        if (n == ev[k].dir) continue;                  // 共线:去掉
                        pts.Add(new Point2d(g.Xs[ev[k].i], g.Ys[ev[k].j]));
                    }
                    // Open chains and loops with fewer than four corners are dropped. Only an area
                    // above bestArea wins, so clockwise loops with negative area are never chosen.
                    if (pts.Count < 4) continue;
                    double a = SignedArea(pts);
                    if (a <= bestArea) continue;
                    bestArea = a; best = pts;
                }
            }
            // Null when no counter-clockwise loop was found, in which case Piece returns null.
            return best;
        }

        /// <summary>格子上满足 inside 的最大面积矩形(逐行直方图 + 单调栈),返回世界坐标。</summary>
        static RemRect MaxRect(RemGrid g, Func<int, int, bool> inside)
        {
            int nx = g.Nx, ny = g.Ny; var h = new double[nx];
            double best = -1; RemRect bestR = default(RemRect);
            var st = new Stack<(int idx, double h)>();
            for (int j = 0; j < ny; j++)
            {
                double dy = g.Ys[j + 1] - g.Ys[j], yTop = g.Ys[j + 1];
                // h[i] is the world height of the run of inside cells in column i ending at row j.
                // An outside cell resets it to 0.
                for (int i = 0; i < nx; i++) h[i] = inside(i, j) ? h[i] + dy : 0;
                st.Clear();
                // The extra step i == nx with height 0 empties the stack so every bar is
                // evaluated.
                for (int i = 0; i <= nx; i++)
                {
                    double hi = i < nx ? h[i] : 0; int start = i;
                    // Popping a bar at least as tall as the current one closes its widest
                    // rectangle, from its start index to i. The new bar inherits the popped start
                    // so it extends to the left.
                    while (st.Count > 0 && st.Peek().h >= hi)
                    {
                        var t = st.Pop();
                        double area = t.h * (g.Xs[i] - g.Xs[t.idx]);
                        // Only a strictly larger area replaces the best, so ties keep the first
                        // one found. When no cell is inside, the default rectangle is returned.
                        if (area > best) { best = area; bestR = new RemRect(g.Xs[t.idx], yTop - t.h, g.Xs[i], yTop); }
                        start = t.idx;
                    }
                    if (hi > 0) st.Push((start, hi));
                }
            }
            return bestR;
        }

        // ════════════════════════════════════ 料面文字区 / 点选 ════════════════════════════════════
        /// <summary>轮廓的料面文字区(轮廓内最大内接矩形)。</summary>
        public static RemRect LabelBoxOf(IList<Point2d> poly)
        {
            if (poly == null || poly.Count < 3) return default(RemRect);
            // The grid is built from the polygon's own vertex coordinates, so for an outline with
            // only horizontal and vertical edges each cell lies wholly inside or outside, and its
            // midpoint decides which.
            var g = RemGrid.FromCoords(poly.Select(p => p.X), poly.Select(p => p.Y));
            if (g.Nx < 1 || g.Ny < 1) return default(RemRect);
            // The first point is appended again so the polyline is closed before it is tested for
            // containment.
            var pl = new Polyline(poly.Select(p => new Point3d(p.X, p.Y, 0))); pl.Add(pl[0]);
            var cc = pl.ToNurbsCurve();
            var ins = new bool[g.Nx, g.Ny];
            for (int i = 0; i < g.Nx; i++) for (int j = 0; j < g.Ny; j++)
            {
                var pm = new Point3d((g.Xs[i] + g.Xs[i + 1]) * 0.5, (g.Ys[j] + g.Ys[j + 1]) * 0.5, 0);
                // A cell whose containment test throws stays outside.
                try { ins[i, j] = cc.Contains(pm, Plane.WorldXY, 1e-6) == PointContainment.Inside; } catch { }
            }
            return MaxRect(g, (i, j) => ins[i, j]);
        }

        /// <summary>射线法点在多边形内(x,y 同世界坐标;poly 闭合与否均可)。</summary>
        public static bool Contains(IList<Point2d> poly, double x, double y)
        {
            bool inside = false; int n = poly.Count, k = n - 1;
            for (int i = 0; i < n; i++)
            {
                var a = poly[i]; var b = poly[k];
                // Even-odd ray cast: an edge counts when it straddles y and its crossing lies
                // right of x. The straddle test also keeps the division away from horizontal
                // edges, and a repeated closing point makes a zero-length edge that never counts.
                if (a.Y > y != b.Y > y && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
                k = i;
            }
            return inside;
        }

        /// <summary>某点所落在的余料在列表里的下标(-1 未命中)。</summary>
        public static int PieceAt(IList<RemnantPiece> pieces, double x, double y)
        {
            // The first hit in list order wins.
            for (int i = 0; i < pieces.Count; i++)
                if (Contains(pieces[i].Outline, x, y)) return i;
            return -1;
        }

        // ════════════════════════════════════ 输入解析 ════════════════════════════════════
        public static bool ParseSize(string s, out double w, out double h)
        {
            w = h = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // Accepts forms such as "2440*1220", "2440x1220", "2440×1220" or "2440, 1220". Empty
            // entries are dropped, so repeated separators are fine, but exactly two positive
            // numbers are required.
            var p = s.Trim().Split(new[] { '*', 'x', 'X', '×', ',', '，', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length != 2) return false;
            return double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out w) && w > 0 &&
                   double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out h) && h > 0;
        }

        /// <summary>
        /// Up to three decimals with trailing zeros dropped, in invariant culture. For example,
        /// 3.14159 gives "3.142" and 1220.0 gives "1220".
        /// </summary>
        public static string Num(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        public static string SizeText(double w, double h) { return Num(w) + "*" + Num(h); }
    }
}
