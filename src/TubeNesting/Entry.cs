/*
 * Nests the measured lengths of selected tubes or curves onto stock bars and draws a cutting
 * layout. Run loads settings, shows the dialog and gathers the targets, turning each into a
 * TubePiece. It packs the pieces into bars no longer than stock length minus tail limit, with a
 * kerf between cuts. It then prints the report and draws the result at a picked or default point
 * as one undo step. The classes at the end carry pieces, filled bars, repeated patterns and the
 * overall result between these stages.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.TubeNesting {
  static class Entry {
    public static void Run() {
      RhinoDoc doc = RhinoDoc.ActiveDoc;
      if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }

      TubeNestSettings settings = TubeNestSettings.Load();
      if (!TubeNestUi.ShowDialog(settings)) return;

      List<RhinoObject> objs = TubeNestUi.GetTargets(doc);
      if (objs.Count == 0) { RhinoApp.WriteLine("没有选中可排版的方通/曲线。"); return; }

      var pieces = new List<TubePiece>();
      int skipped = 0;
      BoundingBox bb = BoundingBox.Empty;
      foreach (var o in objs) {
        // Objects that give no positive length, whether zero, negative or NaN, count as skipped
        // and stay out of the bounding box.
        double len = TubeMeasure.LengthOf(o.Geometry);
        if (!(len > RhinoMath.ZeroTolerance)) { skipped++; continue; }
        pieces.Add(new TubePiece {
          Len = Math.Round(len, 1),
          Name = (o.Attributes.Name ?? "").Trim()
        });
        bb.Union(o.Geometry.GetBoundingBox(true));
      }
      if (pieces.Count == 0) { RhinoApp.WriteLine("选中的物件量不出长度(跳过 " + skipped + " 个)。"); return; }

      // Example: a stock of 6000 with a tail limit of 100 leaves 5900 usable per bar.
      double usableMax = settings.StockLen - settings.TailLimit;
      if (usableMax <= 0) { RhinoApp.WriteLine("尾部限制不能大于等于单根料长。"); return; }

      TubeResult result = TubePacker.Pack(pieces, usableMax, settings.Kerf);
      TubeReport.Print(result, settings, skipped);
      if (result.Bars.Count == 0) return;

      double barH = TubeDraw.BarHeight(settings.StockLen);
      // The default origin sits under the selection's lower-left corner, three bar heights lower,
      // on Z 0.
      Point3d defaultOrigin = bb.IsValid
        ? new Point3d(bb.Min.X, bb.Min.Y - barH * 3.0, 0.0)
        : Point3d.Origin;

      GetPoint gp = new GetPoint();
      gp.SetCommandPrompt("下料图放在哪里(回车=放在所选物件下方)");
      // Enter accepts the default origin; only cancel stops, and nothing has been drawn at that
      // point.
      gp.AcceptNothing(true);
      var r = gp.Get();
      if (r == GetResult.Cancel) return;
      Point3d origin = (r == GetResult.Point) ? gp.Point() : defaultOrigin;

      // The whole drawing is one undo step; a record id of 0 means none was opened, so none is
      // ended.
      uint undo = doc.BeginUndoRecord("方通排版");
      try {
        TubeDraw.Draw(doc, result, settings, origin);
      } finally {
        if (undo > 0) doc.EndUndoRecord(undo);
      }
      doc.Views.Redraw();
    }
  }

  // ---------- 数据结构 ----------
  public class TubePiece { public double Len; public string Name = ""; }

  public class TubeBar {
    public double Used;
    public List<TubePiece> Pieces = new List<TubePiece>();
    public double Remnant;
    public string Key;
  }

  public class TubePattern { public TubeBar Bar; public int Count; }

  /// <summary>
  /// Holds the packer's output, which the report and the drawing both read; Run stops before
  /// drawing when Bars is empty.
  /// </summary>
  public class TubeResult {
    public double PieceTotal;
    public int PieceCount;
    public int LowerBound;
    public List<TubeBar> Bars = new List<TubeBar>();
    public List<TubePattern> Patterns = new List<TubePattern>();
    public List<TubePiece> Oversize = new List<TubePiece>();
  }
}
