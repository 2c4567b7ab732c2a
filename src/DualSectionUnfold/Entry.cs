/*
 * Runs the dual-section unfold command. It loads saved settings and lets the user edit them, picks
 * exactly two curves, solves them into a flat pattern and places it with a live preview. The
 * solver's frame drives both the default position and every placement transform. All objects are
 * added inside one undo record, so a single undo removes the whole result.
 */
using System;
using System.Drawing;
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.DualSectionUnfold
{
    /// <summary>双截面展开：选两条十字交叉的截面线(横向截面 + 纵向截面)，求出底板与各道折弯，
    /// 预览后把展开料放到指定位置(回车 = 放在截面线右边)。</summary>
    static class Entry
    {
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }

            var io = DsSettings.Load();
            if (!DsUi.ShowDialog(ref io)) { return; }

            var go = new GetObject();
            go.SetCommandPrompt("选择两条截面线(十字交叉画的横向截面 + 纵向截面)");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.GroupSelect = false;
            if (go.GetMultiple(2, 2) != GetResult.Object || go.ObjectCount != 2) { return; }
            var a = go.Object(0).Curve();
            var b = go.Object(1).Curve();
            if (a == null || b == null) { RhinoApp.WriteLine("双截面展开：选中的不是曲线。"); return; }

            double tol = doc.ModelAbsoluteTolerance;
            string err;
            // Copies are passed because Solve transforms, and may project, its curves in place.
            // The untouched originals are still needed below to find the default position in model
            // space.
            DsFlat flat = DsSolver.Solve(a.DuplicateCurve(), b.DuplicateCurve(), io, tol, out err);
            if (flat == null) { RhinoApp.WriteLine("双截面展开：" + err); return; }
            if (!string.IsNullOrEmpty(flat.Warn)) { RhinoApp.WriteLine("双截面展开：" + flat.Warn); }

            Plane frame = flat.Frame;
            // 截面线投到料面坐标里，取 X/Y 的范围，定默认放置点。
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue;
            foreach (var crv in new[] { a, b })
                foreach (Point3d p in DsSolver.SamplePoints(crv))
                {
                    // Each bounding-box corner is expressed in frame coordinates. Only the
                    // right-most X and the lowest Y are kept, because the pattern goes to the
                    // right of the drawn sections with its bottom aligned to theirs.
                    frame.ClosestParameter(p, out double px, out double py);
                    minX = Math.Min(minX, px);
                    maxX = Math.Max(maxX, px);
                    minY = Math.Min(minY, py);
                }
            // The gap grows with pattern size and text height. For example, a 200 × 100 pattern
            // with text height 5 gives 200 × 0.15 + 15 = 45 units, and DimPad adds room for
            // dimensions on top of that.
            double pad = Math.Max(flat.Width, flat.Height) * .15 + flat.TextH * 3;
            Point3d placeDefault = frame.PointAt(maxX + pad + flat.DimPad, minY);

            var gp = new GetPoint();
            gp.SetCommandPrompt("展开料放在哪里(点左下角；回车 = 放在截面线右边)");
            // Pressing Enter returns no point, which selects placeDefault below; only Cancel
            // aborts the command.
            gp.AcceptNothing(true);
            gp.Constrain(frame, false);
            gp.DynamicDraw += (s, e) =>
            {
                Curve moved = flat.Outline.DuplicateCurve();
                moved.Transform(DsDraw.Place(frame, e.CurrentPoint));
                e.Display.DrawCurve(moved, Color.LimeGreen, 2);
                foreach (DsBend bn in flat.Bends)
                {
                    Line seg = new Line(bn.From, bn.To);
                    seg.Transform(DsDraw.Place(frame, e.CurrentPoint));
                    e.Display.DrawDottedLine(seg, Color.Magenta);
                }
            };
            GetResult gr = gp.Get();
            if (gr == GetResult.Cancel) { return; }
            Point3d placeAt = gr == GetResult.Point ? gp.Point() : placeDefault;

            uint undo = doc.BeginUndoRecord("双截面展开");
            try { DsDraw.Emit(doc, flat, io, DsDraw.Place(frame, placeAt)); }
            finally { if (undo > 0) doc.EndUndoRecord(undo); }
            doc.Views.Redraw();
            RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "双截面展开：展开料 {0:0.##} × {1:0.##}，底板 {2:0.##} × {3:0.##}，折弯 {4} 道{5}。",
                flat.Width, flat.Height, flat.BaseW, flat.BaseH, flat.Bends.Count,
                io.deductOn != 0 && io.deductVal > 0 ? string.Format(CultureInfo.InvariantCulture, "(每折扣除 {0:0.##})", io.deductVal) : ""));
        }
    }
}
