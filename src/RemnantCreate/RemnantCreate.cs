/*
 * Draws a board outline and the candidate leftover pieces with their label dots in the viewport.
 * Kept pieces are drawn in orange, and discarded ones in thin grey.
 */
using System.Collections.Generic;
using System.Drawing;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Acute.Cmd._AcuteRemnant;

namespace Acute.Cmd.RemnantCreate
{
    // 入口: 选一块矩形板 → 交互生成余料
    internal static class Entry
    {
        public static void Run() => RemnantCreateCmd.Run();
    }

    // 画板轮廓 + 预览的块, 给预览窗用
    public class RemnantPreview : DisplayConduit
    {
        // 板轮廓 (z=0)
        public Polyline Board;

        // 预览的余料块
        public List<Polyline> Pieces = new List<Polyline>();

        // 每块余料的标签点和文字
        public List<(Point3d, string)> Dots = new List<(Point3d, string)>();

        // 每块是否保留(没给的算保留)
        public List<bool> Keep = new List<bool>();

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            // Only the board feeds the view's bounding box, and only once it has at least two
            // points.
            if (Board != null && Board.Count > 1) e.IncludeBoundingBox(Board.BoundingBox);
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            if (Board != null && Board.Count > 1) e.Display.DrawPolyline(Board, System.Drawing.Color.FromArgb(120, 120, 120), 1);
            var orange = System.Drawing.Color.FromArgb(255, 128, 0);
            var gray = System.Drawing.Color.FromArgb(150, 150, 150);
            for (int i = 0; i < Pieces.Count; i++)
            {
                // Keep may be shorter than Pieces; any piece without a flag counts as kept, so an
                // empty Keep list draws every piece in orange.
                bool keep = i >= Keep.Count || Keep[i];
                e.Display.DrawPolyline(Pieces[i], keep ? orange : gray, keep ? 3 : 1);
            }
            for (int i = 0; i < Dots.Count; i++)
            {
                bool keep = i >= Keep.Count || Keep[i];
                // Dots are paired with Keep by the same index as the pieces and use white text on
                // the piece colour.
                e.Display.DrawDot(Dots[i].Item1, Dots[i].Item2, keep ? orange : gray, System.Drawing.Color.White);
            }
        }
    }
}
