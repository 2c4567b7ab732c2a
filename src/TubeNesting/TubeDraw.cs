/*
 * Draws the cutting patterns into the document as outlines and labels on sublayers under one root
 * layer. Each pattern is one row. A row holds the full stock bar, its pieces laid end to end with
 * kerf gaps, the remnant up to the tail zone and the tail zone itself, all grouped together. Rows
 * step downward from the origin, with two title lines above it and any oversize list below the
 * last row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Acute.Cmd.TubeNesting {
    public static class TubeDraw {
        const string kRoot = "方通排版";
        const string kFont = "Microsoft YaHei";

        // 单根方通的截面高度 = 料长的六十分之一, 看起来刚好是「一根方通」的比例。
        public static double BarHeight(double stockLen) { return System.Math.Max(1, stockLen / 60.0); }

        /// <summary>
        /// Reuses the root and child layers by full path and creates them when they are missing. A
        /// null child returns the root, and a failed add also falls back to the root.
        /// </summary>
        static int Layer(RhinoDoc doc, string child, Color color) {
            int root = doc.Layers.FindByFullPath(kRoot, -1);
            if (root < 0) root = doc.Layers.Add(kRoot, Color.Black);
            if (child == null) return root;
            int idx = doc.Layers.FindByFullPath(kRoot + "::" + child, -1);
            if (idx >= 0) return idx;
            var l = new Layer { Name = child, Color = color, ParentLayerId = doc.Layers[root].Id };
            idx = doc.Layers.Add(l);
            return idx < 0 ? root : idx;
        }

        static Guid Rect(RhinoDoc doc, double x0, double y0, double x1, double y1, ObjectAttributes a) {
            var pl = new Polyline(new[] {
                new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0), new Point3d(x0, y0, 0) });
            return doc.Objects.AddPolyline(pl, a);
        }

        static Guid Text(RhinoDoc doc, string s, Point3d at, double h, TextJustification j, ObjectAttributes a) {
            var te = TextEntity.Create(s, new Plane(at, Vector3d.ZAxis), doc.DimStyles.Current, false, 0, 0);
            // A failed creation returns Guid.Empty, which Draw removes before grouping.
            if (te == null) return Guid.Empty;
            try {
                // Setting the font is best effort; on failure the dimension style's font stays.
                var f = Rhino.DocObjects.Font.FromQuartetProperties(kFont, false, false);
                if (f != null) te.Font = f;
            } catch { }
            te.DimensionScale = 1; te.TextHeight = h; te.Justification = j;
            te.Plane = new Plane(at, Vector3d.ZAxis);
            return doc.Objects.AddText(te, a);
        }

        // 排版图: 一行一个方案, 每行画一根料。
        public static void Draw(RhinoDoc doc, TubeResult r, TubeNestSettings s, Point3d o) {
            // All sizes scale from the bar height: stock 6000 gives h 100, a row pitch of 180 and
            // text 40, leaving 80 between bars.
            double h = BarHeight(s.StockLen), rowH = h * 1.8, txtH = h * 0.4;
            var aBar = new ObjectAttributes { LayerIndex = Layer(doc, "原料", Color.Gray) };
            var aPart = new ObjectAttributes { LayerIndex = Layer(doc, "零件", Color.FromArgb(0, 112, 192)) };
            var aRem = new ObjectAttributes { LayerIndex = Layer(doc, "余料", Color.FromArgb(0, 150, 60)) };
            var aTail = new ObjectAttributes { LayerIndex = Layer(doc, "尾部", Color.Red) };
            var aTxt = new ObjectAttributes { LayerIndex = Layer(doc, "文字", Color.Black) };

            // The titles sit at 1.4 and 0.7 row pitches above the origin, clear of the first row,
            // which starts at o.Y.
            Text(doc, "方通排版  单根料长 " + s.StockLen.ToString("0.#") + "  切割间隙 " + s.Kerf.ToString("0.##") + "  尾部限制 " + s.TailLimit.ToString("0.#"), new Point3d(o.X, o.Y + rowH * 1.4, o.Z), txtH, TextJustification.BottomLeft, aTxt);
            Text(doc, TubeReport.Summary(r, s), new Point3d(o.X, o.Y + rowH * 0.7, o.Z), txtH, TextJustification.BottomLeft, aTxt);

            // A left column seven text heights wide holds the pattern number label.
            double numW = txtH * 7;
            for (int i = 0; i < r.Patterns.Count; i++) {
                var p = r.Patterns[i];
                double y0 = o.Y - i * rowH, y1 = y0 + h;
                double x = o.X + numW;

                var ids = new List<Guid>();
                ids.Add(Text(doc, "方案" + (i + 1) + " ×" + p.Count, new Point3d(o.X, y0 + h / 2, o.Z), txtH, TextJustification.MiddleLeft, aTxt));

                // 原料整根。
                ids.Add(Rect(doc, x, y0, x + s.StockLen, y1, aBar));
                // 每段零件画一个框和标注, 后面留一个切口。
                double end = x;
                foreach (var piece in p.Bar.Pieces) {
                    ids.Add(Rect(doc, end, y0, end + piece.Len, y1, aPart));
                    string label = piece.Len.ToString("0.#");
                    if (piece.Name.Length > 0) label = piece.Name + " " + label;
                    // Text shrinks for short pieces: a 50 piece labelled "50" gets min(40, 50 / 2
                    // × 1.4 = 35) = 35.
                    double fit = System.Math.Min(txtH, piece.Len / System.Math.Max(1, label.Length) * 1.4);
                    ids.Add(Text(doc, label, new Point3d(end + piece.Len / 2, y0 + h / 2, o.Z), fit, TextJustification.MiddleCenter, aTxt));
                    end += piece.Len + s.Kerf;
                }
                // After the loop, end is one kerf past the last piece; pulling it back puts the
                // remnant box against that piece.
                end -= s.Kerf; // 最后一段后面没切口

                // 可用长度之后是尾部限制区
                double tailStart = x + s.StockLen - s.TailLimit;
                // The remnant box and label run from the last piece to the start of the tail zone;
                // a zero remnant draws nothing.
                if (p.Bar.Remnant > 1e-6) {
                    ids.Add(Rect(doc, end, y0, tailStart, y1, aRem));
                    string lab = "余" + p.Bar.Remnant.ToString("0.#");
                    double fit = System.Math.Min(txtH, (tailStart - end) / System.Math.Max(1, lab.Length) * 1.4);
                    ids.Add(Text(doc, lab, new Point3d((end + tailStart) / 2, y0 + h / 2, o.Z), fit, TextJustification.MiddleCenter, aRem));
                }
                // The tail zone is drawn only when the tail limit is not zero.
                if (s.TailLimit > 1e-6) ids.Add(Rect(doc, tailStart, y0, x + s.StockLen, y1, aTail));

                ids.RemoveAll(g => g == Guid.Empty);
                // Grouping lets a whole row move as one; if the group cannot be made, its objects
                // stay ungrouped.
                int gi = doc.Groups.Add();
                if (gi >= 0) doc.Groups.AddToGroup(gi, ids);
            }

            if (r.Oversize.Count > 0) {
                // The list sits one row below the last pattern.
                double y = o.Y - r.Patterns.Count * rowH;
                Text(doc, "⚠ 超长没排: " + string.Join(", ", r.Oversize.Select(p => p.Len.ToString("0.#"))), new Point3d(o.X, y + h / 2, o.Z), txtH, TextJustification.MiddleLeft, aTail);
            }
        }
    }
}
