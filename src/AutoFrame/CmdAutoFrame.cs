/*
 * Runs the framed-sheet command and holds the arithmetic behind it. Entry takes a pending action
 * and its parameters from a panel, opens the panel when nothing is pending, and otherwise hands
 * the action to a controller, reporting errors in both places. AfOpt turns the raw panel struct
 * into options with fallback values. AfGeom works in millimetres: it sizes paper, reserves margins
 * and a title block, picks a standard scale that fits content into the remaining area, arranges
 * several frames in a grid, and finds a lower-left corner where the grid avoids existing objects
 * projected onto a plane.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.AutoFrame
{
    /// <summary>
    /// rhino entrance, find active doc.
    /// </summary>
    static class Entry
    {
        /// <summary>
        /// run.
        /// </summary>
        public static void Run()
        {
            // ActiveDoc is null when no document is open, and nothing below can run without one.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                RhinoApp.WriteLine("未找到当前 Rhino 文档。");
                return;
            }
            AutoFrameNative.AutoFrameIO io;
            int act = AfPanel.Take(out io);
            if (act == 0)
            {
                // no action from panel, show it
                AfPanel.Open(doc);
                return;
            }
            // Exceptions from the action are echoed to the command line and to the panel status,
            // so the command ends normally.
            try
            {
                AfController.RunAction(doc, act, io);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("自动图框出错：" + ex.Message);
                AfPanel.Status("出错了：" + ex.Message, true);
            }
        }
    }

    /// <summary>
    /// user param.
    /// </summary>
    public class AfOpt
    {
        /// <summary>
        /// Codes as read by PaperMm: 1 A4, 2 A2, 3 A1, 4 A0, 5 automatic, any other value A3.
        /// </summary>
        public int PaperKind;
        /// <summary>
        /// Read by PaperMm: 1 landscape, 0 from the content's aspect, other values portrait.
        /// </summary>
        public int OrientMode;
        public int ScaleMode;
        public int PlaceMode;
        public bool CopySource;
        public int FrameStyle;     // 0 pro, 1 simple
        /// <summary>
        /// Zero or less lets LayoutGrid choose the column count.
        /// </summary>
        public int MaxCols;

        /// <summary>
        /// Only three fields get fallbacks: paperTextH of zero or below becomes 3.5, gapRatio below
        /// 0.01 becomes 0.12, and a null title becomes empty; the rest are copied as they come.
        /// </summary>
        public static AfOpt FromIO(AutoFrameNative.AutoFrameIO io)
        {
            return new AfOpt
            {
                PaperKind = io.paperKind,
                OrientMode = io.orientMode,
                ScaleMode = io.scaleMode,
                PlaceMode = io.placeMode,
                CopySource = io.copySource != 0,
                FrameStyle = io.frameStyle,
                MaxCols = io.maxCols,
                AdjustText = io.adjustText != 0,
                PaperTextH = io.paperTextH > 0 ? io.paperTextH : 3.5,
                GapRatio = io.gapRatio >= 0.01 ? io.gapRatio : 0.12,
                DocTitle = (io.docTitle ?? "").Trim()
            };
        }

        /// <summary>
        /// report paper name.
        /// </summary>
        /// <returns>A0–A4, else A3.</returns>
        public static string PaperName(int k, double pw = 0, double ph = 0)
        {
            // Automatic paper with a known width is named by its short side: 210 gives "A4", 297
            // gives "A3"; without pw it falls to the default "A3".
            if (k == 5 && pw > 0)
            {
                return Math.Min(pw, ph) < 250.0 ? "A4" : "A3";
            }
            switch (k) { case 1: return "A4"; case 2: return "A2"; case 3: return "A1"; case 4: return "A0"; default: return "A3"; }
        }

        public bool AdjustText = true;
        public double PaperTextH = 3.5;
        public double GapRatio = 0.12;
        public string DocTitle = "";
    }

    /// <summary>
    /// unit math. sizes mm unless named .
    /// </summary>
    public static class AfGeom
    {
        // standard scale
        static readonly double[] StdScales = { 0.1, 0.2, 0.25, 0.5, 1.0, 1.5, 2.0, 2.5, 3.0, 4.0, 5.0, 6.0, 8.0, 10.0, 12.0, 15.0, 20.0, 25.0, 30.0, 40.0, 50.0, 60.0, 75.0, 80.0, 100.0, 125.0, 150.0, 200.0, 250.0, 300.0, 400.0, 500.0, 600.0, 800.0, 1000.0, 1250.0, 1500.0, 2000.0, 2500.0, 3000.0, 4000.0, 5000.0, 10000.0 };

        /// <summary>
        /// report paper size w h.
        /// </summary>
        public static void PaperMm(int paperKind, int orient, double contentW, double contentH, out double pw, out double ph)
        {
            double longS, shortS;
            // Kind 5 picks A4 when the content fits 270 by 185 in either orientation, else A3;
            // e.g. 250×180 gives A4, 300×100 gives A3.
            switch (paperKind == 5 ? (Math.Max(contentW, contentH) <= 270.0 && Math.Min(contentW, contentH) <= 185.0 ? 1 : 0) : paperKind)
            {
                case 1: longS = 297; shortS = 210; break;      // A4
                case 2: longS = 594; shortS = 420; break;      // A2
                case 3: longS = 841; shortS = 594; break;      // A1
                case 4: longS = 1189; shortS = 841; break;     // A0
                default: longS = 420; shortS = 297; break;     // A3
            }
            // Under mode 0 a square or wider content counts as landscape.
            bool land = orient == 1 || (orient == 0 && contentW >= contentH);
            pw = land ? Math.Max(longS, shortS) : Math.Min(longS, shortS);
            ph = land ? Math.Min(longS, shortS) : Math.Max(longS, shortS);
        }

        /// <summary>
        /// pick standard ratio.
        /// </summary>
        /// <returns>k valid.</returns>
        public static double PickStandardScale(double contentW, double contentH, double availW, double availH, bool allowUpscale)
        {
            // need is how many times the content overflows the area, the larger of the two ratios,
            // with area clamped to at least 1 against division by zero; e.g. 1000×600 into 380×250
            // gives max(2.63, 2.4) = 2.63, and the first table entry not below it, 3.0, is
            // returned.
            double need = Math.Max(contentW / Math.Max(1, availW), contentH / Math.Max(1, availH));
            // Zero or NaN need, as from empty content, gives 1.
            if (!(need > 0)) return 1.0;
            // Without upscale, content that already fits stays at 1 and entries below 1 are
            // skipped; with upscale, need 0.4 returns 0.5, enlarging small content.
            if (!allowUpscale && need <= 1.0) return 1.0;
            foreach (var s in StdScales)
            {
                if (!allowUpscale && s < 1.0) continue;
                // The 1e-9 slack keeps float noise just above an entry, such as 2.0000000005, from
                // skipping to the next one.
                if (s >= need - 1e-9) return s;
            }
            // Past 10000 it rounds up to the next thousand: need 12345 gives 13000.
            return Math.Ceiling(need / 1000.0) * 1000.0;
        }

        /// <summary>
        /// turn scalar into string.
        /// </summary>
        /// <returns>string.</returns>
        public static string FormatScaleText(double k)
        {
            // Reductions print as "1 : k", whole numbers without decimals, others to two places: 3
            // gives "1 : 3", 1.5 gives "1 : 1.5".
            if (k >= 1 - 1e-9)
            {
                var kk = Math.Abs(k - Math.Round(k)) < 1e-6 ? ((long)Math.Round(k)).ToString(CultureInfo.InvariantCulture) : k.ToString("0.##", CultureInfo.InvariantCulture);
                return "1 : " + kk;
            }
            // Below 1 the reciprocal is printed as an enlargement: 0.25 gives "4 : 1", 0.3 gives
            // "3.33 : 1"; the clamp guards against division by zero.
            var d = 1.0 / Math.Max(1e-9, k);
            var dd = Math.Abs(d - Math.Round(d)) < 1e-6 ? ((long)Math.Round(d)).ToString(CultureInfo.InvariantCulture) : d.ToString("0.##", CultureInfo.InvariantCulture);
            return dd + " : 1";
        }

        /// <summary>
        /// calc content box.
        /// </summary>
        public static void FrameLayoutSpec(double paperW, double paperH, int style, out double margin, out double titleH,
            out double contentMinX, out double contentMinY, out double availW, out double availH)
        {
            // All sizes scale with the short side relative to 297; e.g. A3 landscape 420×297 in
            // style 0 gives margin 8, title 26, content origin (18, 44) and area 384×235, while A4
            // scales by about 0.707.
            double u = Math.Min(paperW, paperH) / 297.0;
            margin = 8.0 * u;
            titleH = style == 0 ? 26.0 * u : 0.0;
            double inner = 10.0 * u;
            contentMinX = margin + inner;
            // The title block is reserved only along the bottom, so the content origin moves up by
            // titleH but not across.
            contentMinY = margin + titleH + inner;
            // The 20 floor keeps the area positive on tiny paper, so scale picking never divides
            // by a negative size.
            availW = Math.Max(20.0, paperW - 2.0 * (margin + inner));
            availH = Math.Max(20.0, paperH - 2.0 * (margin + inner) - titleH);
        }

        /// <summary>
        /// grid layout.
        /// </summary>
        /// <returns>coords in grid.</returns>
        public static List<Point2d> LayoutGrid(IList<Point2d> frameSizes, int maxCols, double gap, out double totalW, out double totalH)
        {
            // Frames go left to right in rows stepping downward, tops of a row aligned, each
            // position being a lower-left corner; afterwards all are shifted so the grid's
            // lower-left is (0,0). E.g. 420×297 and 297×210 with gap 10 end at (0,0) and (430,87),
            // total 727×297.
            int n = frameSizes.Count;
            var pos = new List<Point2d>(n);
            totalW = 0; totalH = 0;
            if (n == 0) return pos;
            // With no limit, up to 3 frames share one row, otherwise ceil(sqrt(n)) columns: 5
            // frames give 3 columns in 2 rows.
            int cols = maxCols > 0 ? maxCols : (n <= 3 ? n : (int)Math.Ceiling(Math.Sqrt(n)));
            cols = Math.Max(1, cols);
            double x = 0, y = 0, rowH = 0, minX = double.MaxValue, minY = double.MaxValue, maxR = double.MinValue, maxT = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                // Each new row drops by the tallest frame of the previous row plus the gap.
                if (i > 0 && i % cols == 0) { x = 0; y -= rowH + gap; rowH = 0; }
                double fw = frameSizes[i].X, fh = frameSizes[i].Y;
                double px = x, py = y - fh;
                pos.Add(new Point2d(px, py));
                if (px < minX) minX = px;
                if (py < minY) minY = py;
                if (px + fw > maxR) maxR = px + fw;
                if (py + fh > maxT) maxT = py + fh;
                x += fw + gap;
                if (fh > rowH) rowH = fh;
            }
            for (int i = 0; i < n; i++) pos[i] = new Point2d(pos[i].X - minX, pos[i].Y - minY);
            totalW = maxR - minX; totalH = maxT - minY;
            return pos;
        }

        public class Rect2d
        {
            public double MinX, MinY, MaxX, MaxY;
            /// <summary>
            /// Zero-size boxes count as valid, so a default instance with all zeros is Valid; W and
            /// H never go negative.
            /// </summary>
            public bool Valid { get { return MaxX > MinX - 1e-9 && MaxY > MinY - 1e-9; } }
            public double W { get { return Math.Max(0, MaxX - MinX); } }
            public double H { get { return Math.Max(0, MaxY - MinY); } }
            public double Cx { get { return (MinX + MaxX) * 0.5; } }
            public double Cy { get { return (MinY + MaxY) * 0.5; } }
            public Rect2d Clone() { return new Rect2d { MinX = MinX, MinY = MinY, MaxX = MaxX, MaxY = MaxY }; }
        }

        /// <summary>
        /// check overlap.
        /// </summary>
        public static bool Overlaps(Rect2d a, Rect2d b, double tol = 0)
        {
            // Strict comparisons make edge-touching rectangles not overlap, e.g. [0,10] and
            // [10,20] on x; a positive tol allows overlap up to tol.
            return a.MinX < b.MaxX - tol && b.MinX < a.MaxX - tol && a.MinY < b.MaxY - tol && b.MinY < a.MaxY - tol;
        }

        /// <summary>
        /// find free spot.
        /// </summary>
        /// <returns>lowerleft.</returns>
        public static Point2d FindFreeOrigin(Rect2d selOverall, IList<Rect2d> obstacles, double totalW, double totalH, double gap)
        {
            // With no obstacles the grid goes at the selection's lower-left, or at the origin
            // without a valid selection.
            if (obstacles == null || obstacles.Count == 0)
                return selOverall != null && selOverall.Valid ? new Point2d(selOverall.MinX, selOverall.MinY) : new Point2d(0, 0);

            // obstacle bbox
            double oMinX = double.MaxValue, oMinY = double.MaxValue, oMaxX = double.MinValue, oMaxY = double.MinValue;
            foreach (var r in obstacles)
            {
                // Null or invalid obstacles are skipped here and in the clash test; if all are,
                // the no-obstacle result applies.
                if (r == null || !r.Valid) continue;
                if (r.MinX < oMinX) oMinX = r.MinX; if (r.MinY < oMinY) oMinY = r.MinY;
                if (r.MaxX > oMaxX) oMaxX = r.MaxX; if (r.MaxY > oMaxY) oMaxY = r.MaxY;
            }
            if (oMinX == double.MaxValue)
                return selOverall != null && selOverall.Valid ? new Point2d(selOverall.MinX, selOverall.MinY) : new Point2d(0, 0);

            // selection base, obstacle bbox by default
            double bx, by, bMaxX, bMaxY;
            // The base box is the selection, or the obstacles' overall box when no valid selection
            // is given.
            if (selOverall != null && selOverall.Valid) { bx = selOverall.MinX; by = selOverall.MinY; bMaxX = selOverall.MaxX; bMaxY = selOverall.MaxY; }
            else { bx = oMinX; by = oMinY; bMaxX = oMaxX; bMaxY = oMaxY; }

            // selection center, direction
            double selCx = (bx + bMaxX) * 0.5, selCy = (by + bMaxY) * 0.5;

            // candi: at selection, right, below, above, then outside all obstacles
            var cand = new List<Point2d> {
                new Point2d(bx, by),
                new Point2d(bMaxX + gap, bMaxY - totalH),
                new Point2d(bx, by - gap - totalH),
                new Point2d(bx, bMaxY + gap),
                new Point2d(oMaxX + gap, bMaxY - totalH),
                new Point2d(oMaxX + gap, oMaxY - totalH),
                new Point2d(oMaxX + gap, oMinY),
                new Point2d(oMinX, oMinY - gap - totalH),
                new Point2d(oMinX, oMaxY + gap),
                new Point2d(oMinX - gap - totalW, oMinY)
            };

            // Candidates 4 to 6 start at least gap right of every obstacle, so with a non-negative
            // gap they never clash and cand[5] is only a default.
            Point2d best = cand[5];
            double bestD = double.MaxValue;
            bool found = false;
            foreach (var c in cand)
            {
                var fr = new Rect2d { MinX = c.X, MinY = c.Y, MaxX = c.X + totalW, MaxY = c.Y + totalH };
                bool clash = false;
                foreach (var ob in obstacles) { if (ob != null && ob.Valid && Overlaps(fr, ob)) { clash = true; break; } }
                if (clash) continue;
                // The clash-free candidate whose centre lies nearest the selection centre wins by
                // squared distance, and the strict comparison keeps the earlier one on a tie; e.g.
                // selection 100×50 at the origin, grid 200×100, gap 10: below and above both score
                // 9725 against 26225 for right, so below is kept.
                double cx = c.X + totalW * 0.5, cy = c.Y + totalH * 0.5;
                double d = (cx - selCx) * (cx - selCx) + (cy - selCy) * (cy - selCy);
                if (!found || d < bestD) { found = true; bestD = d; best = c; }       // smallest
            }
            return best;  
        }

        // calc onto page
        public static Rect2d ProjectBox(BoundingBox bb, Plane plane)
        {
            // An invalid box yields an all-zero Rect2d, which still counts as Valid.
            if (!bb.IsValid) return new Rect2d();
            // Projecting all eight corners to the plane's (u,v) parameters bounds the box's whole
            // projection, since the box is the hull of its corners.
            var corners = bb.GetCorners();
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var p in corners)
            {
                double u, v;
                plane.ClosestParameter(p, out u, out v);
                if (u < minX) minX = u; if (u > maxX) maxX = u;
                if (v < minY) minY = v; if (v > maxY) maxY = v;
            }
            return new Rect2d { MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY };
        }
    }
}
