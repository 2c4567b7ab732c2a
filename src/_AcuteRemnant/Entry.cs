/*
 * Splits a rectangular domain into a non-uniform grid whose lines come from the domain edges and
 * from the edges of blocking and covering rectangles, then works on the resulting free/blocked
 * cell map. Build gathers and merges the cut lines and counts, per cell, the blocks and covers
 * over it using a prefix-sum table. A cell is marked free from those counts. RemoveJogs can then
 * block narrow step cells in place, before FreeRects merges free cells into rectangles or Label
 * groups cells into connected regions. Eps is the shared tolerance for merging lines.
 */
using System;
using System.Collections.Generic;

namespace Acute.Cmd._AcuteRemnant {
    internal static class Entry { public static void Run() { } }

    /// <summary>Axis-aligned rectangle.</summary>
    public struct RemRect {
        public double X0, Y0, X1, Y1;
        public RemRect(double x0, double y0, double x1, double y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }
        public double W { get { return X1 - X0; } }
        public double H { get { return Y1 - Y0; } }
        public RemRect Inflate(double d) { return new RemRect(X0 - d, Y0 - d, X1 + d, Y1 + d); }
        /// <summary>
        /// Both sides must exceed eps, so zero-width or inverted rectangles are invalid.
        /// </summary>
        public bool Valid(double eps) { return X1 - X0 > eps && Y1 - Y0 > eps; }
        public bool Overlaps(RemRect o, double eps) {
            // All tests are strict after shrinking by eps, so rectangles that only share an edge
            // do not overlap: with eps 0, [0,0]-[10,10] and [10,0]-[20,10] give false.
            return X0 < o.X1 - eps && o.X0 < X1 - eps && Y0 < o.Y1 - eps && o.Y0 < Y1 - eps;
        }
        /// <summary>
        /// Invariant culture keeps a dot as decimal separator whatever the machine locale.
        /// </summary>
        public override string ToString() { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0:0.###},{1:0.###}]-[{2:0.###},{3:0.###}]", X0, Y0, X1, Y1); }
    }

    public class RemnantOpt {
        public double Inset = 5;
        public double MinWidth = 100;
        public double MinStep = 10;
    }

    /// <summary>One piece: its outline vertices, bounding box, area and label box.</summary>
    public class RemnantPiece {
        public List<Rhino.Geometry.Point2d> Outline = new List<Rhino.Geometry.Point2d>();
        public RemRect Box;
        public double Area;
        public RemRect LabelBox;
    }

    /// <summary>Sorted, de-duplicated cut lines and a free/blocked flag per cell
    /// between them. Build() takes the domain edges and every block and cover edge
    /// (clamped to the domain) as cut lines; a cell is free when no block overlaps it
    /// and, when a cover is given, some cover rectangle overlaps it.</summary>
    public class RemGrid {
        /// <summary>
        /// Cut lines closer together than this are merged into one.
        /// </summary>
        public const double Eps = 1e-4;
        public double[] Xs;   // Nx+1 ascending vertex coordinates
        public double[] Ys;   // Ny+1
        /// <summary>
        /// Cell (i,j) spans Xs[i]..Xs[i+1] by Ys[j]..Ys[j+1].
        /// </summary>
        public bool[,] Free;  // [Nx,Ny]

        public int Nx { get { return Xs.Length - 1; } }
        public int Ny { get { return Ys.Length - 1; } }
        /// <summary>
        /// Out-of-range cells read as blocked, so callers can probe past the grid border without
        /// their own checks.
        /// </summary>
        public bool F(int i, int j) { return i >= 0 && j >= 0 && i < Nx && j < Ny && Free[i, j]; }

        public static RemGrid Build(RemRect dom, IList<RemRect> blocks, IList<RemRect> cover = null) {
            var xl = new List<double> { dom.X0, dom.X1 };
            var yl = new List<double> { dom.Y0, dom.Y1 };
            Action<IList<RemRect>> add = rs => {
                if (rs == null) return;
                foreach (var b in rs) {
                    // Rectangles outside the domain, or touching it only along an edge, add no
                    // lines.
                    if (!b.Overlaps(dom, 0)) continue;
                    // Clamping keeps every line inside the domain, so for a proper domain Xs
                    // starts at dom.X0 and ends at dom.X1.
                    xl.Add(Clamp(b.X0, dom.X0, dom.X1)); xl.Add(Clamp(b.X1, dom.X0, dom.X1));
                    yl.Add(Clamp(b.Y0, dom.Y0, dom.Y1)); yl.Add(Clamp(b.Y1, dom.Y0, dom.Y1));
                }
            };
            add(blocks); add(cover);
            var g = new RemGrid { Xs = Uniq(xl), Ys = Uniq(yl) };
            int nx = g.Nx, ny = g.Ny;
            // A domain whose width or height is within Eps collapses to one line, giving zero
            // cells and an empty Free without any counting.
            if (nx < 1 || ny < 1) { g.Free = new bool[Math.Max(0, nx), Math.Max(0, ny)]; return g; }
            var bc = g.Count(dom, blocks);
            // A null cover drops the cover requirement, but an empty non-null list leaves every
            // count zero, so no cell becomes free.
            var sc = cover != null ? g.Count(dom, cover) : null;
            g.Free = new bool[nx, ny];
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < ny; j++)
                    g.Free[i, j] = bc[i, j] == 0 && (sc == null || sc[i, j] > 0);
            return g;
        }

        /// <summary>A grid whose lines are the given coordinates and whose cells are all
        /// blocked.</summary>
        public static RemGrid FromCoords(IEnumerable<double> xs, IEnumerable<double> ys) {
            var g = new RemGrid { Xs = Uniq(new List<double>(xs)), Ys = Uniq(new List<double>(ys)) };
            // A new bool array is all false, so every cell starts blocked.
            g.Free = new bool[Math.Max(0, g.Nx), Math.Max(0, g.Ny)];
            return g;
        }

        static double Clamp(double v, double a, double b) { return v < a ? a : (v > b ? b : v); }

        static double[] Uniq(List<double> v) {
            v.Sort();
            var u = new List<double>();
            // The list is sorted in place, and each value is kept only when it is more than Eps
            // above the last kept one: 0, 0.00005, 10 becomes [0, 10].
            foreach (var a in v) if (u.Count == 0 || a - u[u.Count - 1] > Eps) u.Add(a);
            return u.ToArray();
        }

        // Index of the vertex line nearest to v (for block edges between grid lines).
        public static int Near(double[] a, double v) {
            int i = Array.BinarySearch(a, v);
            if (i >= 0) return i;
            i = ~i; if (i <= 0) return 0; if (i >= a.Length) return a.Length - 1;
            // For a sorted array [0,10,20] and v=12, BinarySearch gives ~2, the distances are 2
            // and 8, and 1 is returned; ties go to the lower line, and values outside the range
            // give the first or last index.
            return v - a[i - 1] <= a[i] - v ? i - 1 : i;
        }

        // Inclusion-exclusion difference grid, cumulated into a prefix-sum table whose
        // [i,j] is the number of rectangles covering cell (i,j).
        int[,] Count(RemRect dom, IList<RemRect> rs) {
            int nx = Nx, ny = Ny;
            var d = new int[nx + 1, ny + 1];
            if (rs != null)
                foreach (var b in rs) {
                    if (!b.Overlaps(dom, 0)) continue;
                    // Edges are clamped as in Build, so Near lands on the line made from this edge
                    // even after Uniq shifted it by up to Eps.
                    int i0 = Near(Xs, Clamp(b.X0, dom.X0, dom.X1)), i1 = Near(Xs, Clamp(b.X1, dom.X0, dom.X1));
                    int j0 = Near(Ys, Clamp(b.Y0, dom.Y0, dom.Y1)), j1 = Near(Ys, Clamp(b.Y1, dom.Y0, dom.Y1));
                    // Rectangles that snap to zero width or height are skipped. For columns 1..2
                    // and rows 0..1 (i0=1, i1=3, j0=0, j1=2), this puts +1 at [1,0] and [3,2], and
                    // -1 at [3,0] and [1,2].
                    if (i1 > i0 && j1 > j0) { d[i0, j0]++; d[i1, j0]--; d[i0, j1]--; d[i1, j1]++; }
                }
            for (int i = 0; i <= nx; i++)
                for (int j = 0; j <= ny; j++) {
                    int s = d[i, j];
                    if (i > 0) s += d[i - 1, j];
                    if (j > 0) s += d[i, j - 1];
                    // The sum is taken in place in ascending order, so the three earlier entries
                    // already hold sums; in the example, cells [1..2,0..1] end at 1 and column 3
                    // returns to 0.
                    if (i > 0 && j > 0) s -= d[i - 1, j - 1];
                    d[i, j] = s;
                }
            return d;
        }

        /// <summary>The free cells as rectangles, by horizontal run + vertical merge of
        /// identical runs between adjacent rows.</summary>
        public List<RemRect> FreeRects() {
            var outp = new List<RemRect>();
            int nx = Nx, ny = Ny;
            // Each run key maps to the row where that run began.
            var active = new Dictionary<long, int>();
            // The loop goes one row past the last, so the empty set at j==ny closes every run
            // still open.
            for (int j = 0; j <= ny; j++) {
                var cur = new HashSet<long>();
                if (j < ny) {
                    int i = 0;
                    while (i < nx) {
                        if (!Free[i, j]) { i++; continue; }
                        int a = i;
                        while (i < nx && Free[i, j]) i++;
                        // The key packs the run start into the high 32 bits and the exclusive end
                        // into the low 32 bits: columns 2..4 give a=2, i=5.
                        cur.Add(((long)a << 32) | (uint)i);
                    }
                }
                // A copy is iterated because active is changed inside the loop.
                foreach (var k in new List<KeyValuePair<long, int>>(active)) {
                    if (cur.Contains(k.Key)) continue;
                    int a = (int)(k.Key >> 32), b = (int)(k.Key & 0xFFFFFFFFL);
                    // For columns 2..4 free in rows 0 and 1 only, the run closes at j=2 as
                    // Xs[2],Ys[0] to Xs[5],Ys[2].
                    outp.Add(new RemRect(Xs[a], Ys[k.Value], Xs[b], Ys[j]));
                    active.Remove(k.Key);
                }
                // Only an identical span extends an open rectangle, so a run that widens or
                // narrows closes the old one and opens another; the outputs never overlap.
                foreach (long k in cur) if (!active.ContainsKey(k)) active[k] = j;
            }
            return outp;
        }

        /// <summary>Blocks step-offset jogs narrower than t, alternating column and row
        /// passes until a round changes nothing (at most 12 rounds). A run of free cells
        /// on a line whose gap is < t is blocked when, for some offset direction, the
        /// neighbouring line on that side is blocked along the run, the line on the other
        /// side is free along the run, and at one end of the run the cell just past it is
        /// blocked while its neighbour on the other side is free.</summary>
        public void RemoveJogs(double t) {
            bool any = false;
            // The negated test also returns for NaN, leaving the grid unchanged.
            if (!(t > Eps)) return;
            // The single | runs both passes every round; looping stops at the first round where
            // neither pass blocked a cell.
            for (int pass = 0; pass < 12; pass++) { if (!(any | JogPass(true, t) | JogPass(false, t))) break; }
        }

        bool JogPass(bool cols, double t) {
            bool ch = false;
            // With cols, lines are columns of Xs and positions run along rows; otherwise the roles
            // swap, so one body serves both passes.
            int nl = cols ? Nx : Ny, nc = cols ? Ny : Nx;
            double[] ls = cols ? Xs : Ys;
            Func<int, int, bool> fr = (l, c) => cols ? F(l, c) : F(c, l);
            Action<int, int> blk = (l, c) => { if (cols) Free[l, c] = false; else Free[c, l] = false; };
            for (int l1 = 0; l1 < nl; l1++) {
                // With t=20, Xs[3]=100 and Xs[4]=112, column 3 is examined.
                if (ls[l1 + 1] - ls[l1] >= t) continue;
                foreach (int dir in new[] { -1, 1 }) {
                    // l2 is the neighbour on the dir side and lo the one opposite; either may be
                    // off the grid, where it reads as blocked.
                    int l2 = l1 + dir, lo = l1 - dir;
                    for (int c = 0; c < nc; c++) {
                        if (!fr(l1, c) || fr(l2, c)) continue;
                        int c0 = c;
                        while (c < nc && fr(l1, c) && !fr(l2, c)) c++;
                        int c1 = c - 1;
                        bool all = true;
                        for (int p = c0; p <= c1 && all; p++) if (!fr(lo, p)) all = false;
                        // The cells at c0-1 or c1+1 may lie off the grid, and they read as blocked
                        // there, so that end cannot satisfy the test.
                        bool other = (!fr(l1, c0 - 1) && fr(lo, c0 - 1)) || (!fr(l1, c1 + 1) && fr(lo, c1 + 1));
                        if (!all || !other) continue;
                        // Blocking happens at once, so later runs in this pass see it and the
                        // result can depend on scan order.
                        for (int p = c0; p <= c1; p++) blk(l1, p);
                        ch = true;
                    }
                }
            }
            return ch;
        }

        /// <summary>4-connectivity components of cells with Free == freeCells.</summary>
        public int Label(out int[,] comp, bool freeCells) {
            int nx = Nx, ny = Ny;
            int cnt = 0;
            comp = new int[nx, ny];
            // -1 marks a cell not yet labelled.
            for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++) comp[i, j] = -1;
            var stk = new Stack<int>();
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < ny; j++) {
                    if (comp[i, j] >= 0 || Free[i, j] != freeCells) continue;
                    // Cells are pushed as i*ny+j; ny is positive whenever this inner loop runs.
                    comp[i, j] = cnt; stk.Push(i * ny + j);
                    while (stk.Count > 0) {
                        int id = stk.Pop(); int a = id / ny, b = id % ny;
                        // Only the four axis neighbours connect; diagonal contact does not join
                        // components.
                        int[] da = { 1, -1, 0, 0 }, db = { 0, 0, 1, -1 };
                        for (int d = 0; d < 4; d++) {
                            int na = a + da[d], nb = b + db[d];
                            if (na < 0 || nb < 0 || na >= nx || nb >= ny) continue;
                            if (comp[na, nb] >= 0 || Free[na, nb] != freeCells) continue;
                            comp[na, nb] = cnt; stk.Push(na * ny + nb);
                        }
                    }
                    // Components are numbered 0..cnt-1 in order of their first cell in an i-then-j
                    // scan, and cells of the other kind stay -1.
                    cnt++;
                }
            return cnt;
        }
    }
}
