/*
 * Splits one selected curve in two at a point picked on it and replaces the original with the
 * pieces in a single undo step. The picked point is converted to a curve parameter, and a pick
 * whose parameter lies within model tolerance of either domain end is refused.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;

namespace Acute.Cmd.BreakCurveAtPickedPoint
{
    internal static class Entry
    {
        public static void Run()
        {
            Acute.Cmd.BreakCurveAtPickedPoint.BreakCurveAtPickedPoint.Run();
        }
    }
}

namespace Acute.Cmd.BreakCurveAtPickedPoint
{
    public static class BreakCurveAtPickedPoint
    {
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            var go = new Rhino.Input.Custom.GetObject();
            go.SetCommandPrompt("选择要断开的线或曲线");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;

            if (go.Get() != Rhino.Input.GetResult.Object)
                return;

            var objRef = go.Object(0);
            if (objRef == null)
                return;

            var crv = objRef.Curve();
            if (crv == null)
                return;

            var gp = new Rhino.Input.Custom.GetPoint();
            gp.SetCommandPrompt("在线上点选断开位置");
            // Picks are constrained to the curve, and false keeps them from leaving it.
            gp.Constrain(crv, false);
            if (gp.Get() != Rhino.Input.GetResult.Point)
                return;

            Point3d pt = gp.Point();

            double t;
            if (!crv.ClosestPoint(pt, out t))
            {
                RhinoApp.WriteLine("找不到断点。");
                return;
            }

            var dom = crv.Domain;
            double tol = doc.ModelAbsoluteTolerance;

            // Splitting at either end would leave a degenerate piece, so such picks stop here.
            if (System.Math.Abs(t - dom.T0) <= tol || System.Math.Abs(t - dom.T1) <= tol)
            {
                RhinoApp.WriteLine("断点太靠近端点，未执行。");
                return;
            }

            var pieces = crv.Split(t);
            if (pieces == null || pieces.Length < 2)
            {
                RhinoApp.WriteLine("断开失败。");
                return;
            }

            // Each piece gets a copy of the original's attributes.
            var attrs = objRef.Object()?.Attributes?.Duplicate();
            // Adding the pieces and deleting the original share one undo record, which the finally
            // block closes even if adding throws; 0 means no record was opened.
            var sn = doc.BeginUndoRecord("断开曲线");

            try
            {
                foreach (var piece in pieces)
                    doc.Objects.AddCurve(piece, attrs);

                doc.Objects.Delete(objRef.ObjectId, quiet: true);
            }
            finally
            {
                if (sn != 0)
                    doc.EndUndoRecord(sn);
            }

            doc.Views.Redraw();
        }
    }
}
