/*
 * Lets the user choose stored leftover pieces in a dialog and places them on the drawing in one
 * row starting at a clicked point. Each piece keeps its outline and gets a label filled from the
 * loaded template. All of this happens in one undo record.
 */
using System;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Acute.Cmd._AcuteRemnant;

namespace Acute.Cmd.RemnantLibrary
{
    // 入口: 从余料库选余料 → 放到图上
    internal static class Entry
    {
        public static void Run() => RemnantLibraryCmd.Run();
    }

    public static class RemnantLibraryCmd
    {
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // --- 弹 Eto 对话框选余料 ---
            var libDlg = new RemnantLibDialog(false);
            // Stops unless the dialog returns RcPlace and at least one piece was picked.
            if (libDlg.ShowModal(RhinoEtoApp.MainWindow) != RemnantLibDialog.RcPlace || libDlg.Picked.Count == 0) return;
            var items = libDlg.Picked;

            var cfg = RemnantConfig.Load();

            // --- 放到图上放哪: 点左下角, 往右一字排开 ---
            var gp = new GetPoint();
            gp.SetCommandPrompt(string.Format("把 {0} 块余料放到哪里(点左下角, 往右一字排开)", items.Count));
            gp.DynamicDraw += (s, e) =>
            {
                double x = e.CurrentPoint.X;
                foreach (var it in items)
                {
                    // Ghost outlines sit at z 0 and are closed by repeating the first vertex; they
                    // use the same spacing as the committed pieces.
                    var ghost = new Polyline(it.Poly.Select(p => new Point3d(x + p.X, e.CurrentPoint.Y + p.Y, 0)));
                    ghost.Add(ghost[0]);
                    e.Display.DrawPolyline(ghost, System.Drawing.Color.FromArgb(255, 128, 0), 2);
                    // Each piece starts its own width plus 100 after the previous one; widths 500
                    // and 300 from x 0 put the second piece at x 600.
                    x += it.W + 100;
                }
            };
            if (gp.Get() != GetResult.Point) return;
            var at = gp.Point();

            // --- 外形 + 标签照抄余料库里的余料 ---
            uint undo = doc.BeginUndoRecord("余料放到图上");
            try
            {
                double x = at.X;
                foreach (var it in items)
                {
                    // Piece outlines are stored relative to the piece's own origin and are shifted
                    // here to the running x and the clicked y.
                    var shape = it.Poly.Select(p => new Point2d(x + p.X, at.Y + p.Y)).ToList();
                    var rect = RemnantCore.LabelBoxOf(shape);
                    string text = RemnantLib.FillLabel(cfg.Template, it);
                    RemnantDraw.AddPiece(doc, shape, rect, it.No, text, cfg);
                    x += it.W + 100;
                }
            }
            finally { if (undo > 0) doc.EndUndoRecord(undo); }
            doc.Views.Redraw();
            RhinoApp.WriteLine(string.Format("余料库: {0} 块余料放到图上了({1})。", items.Count, string.Join("、", items.Select(it => it.No))));
        }
    }
}
