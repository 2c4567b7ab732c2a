/*
 * Draws each entry of Frames in the viewport foreground as a closed outline on RefPlane at the
 * frame's own depth, labelled with its 1-based list position at the top-left corner and faintly at
 * the center. The entry at SelectedIndex is drawn thicker in orange with both diagonals; -1
 * highlights none. RefPlane must be the plane the boxes were made on.
 */
using System.Collections.Generic;
using Rhino.Display;
using Rhino.Geometry;

namespace Acute.Cmd.BatchPrint
{
    /// <summary>视口显示的批量打印图框标记，只读 <see cref="Frames"/>。</summary>
    public class BpConduit : DisplayConduit
    {
        public List<BpFrame> Frames = new List<BpFrame>();
        public Plane RefPlane = Plane.WorldXY;
        public int SelectedIndex = -1;

        protected override void DrawForeground(DrawEventArgs e)
        {
            if (Frames == null || Frames.Count == 0) return;
            for (int index = 0; index < Frames.Count; index++)
            {
                BpFrame f = Frames[index];
                // Pt reads f, and is only called after the null and validity check below, so
                // skipped frames never reach it.
                Point3d Pt(double u, double v) => RefPlane.PointAt(u, v, f.Z);
                if (f == null || !f.Box.Valid) continue;
                bool selected = index == SelectedIndex;
                var col = selected ? System.Drawing.Color.FromArgb(225, 80, 0) : System.Drawing.Color.FromArgb(9, 105, 218);
                int w = selected ? 3 : 2;
                Point3d p1 = Pt(f.Box.MinX, f.Box.MinY), p2 = Pt(f.Box.MaxX, f.Box.MinY), p3 = Pt(f.Box.MaxX, f.Box.MaxY), p4 = Pt(f.Box.MinX, f.Box.MaxY);
                e.Display.DrawPolyline(new[] { p1, p2, p3, p4, p1 }, col, w);
                if (selected) { e.Display.DrawLine(p1, p3, System.Drawing.Color.FromArgb(110, 225, 80, 0), 1); e.Display.DrawLine(p2, p4, System.Drawing.Color.FromArgb(110, 225, 80, 0), 1); }

                Point3d labelAt = Pt(f.Box.MinX, f.Box.MaxY); // 编号放左上角
                Point3d centerAt = Pt(f.Box.Cx, f.Box.Cy);
                // The label is the list position, so reordering or removing frames renumbers the
                // markers on the next redraw.
                string num = $"#{index + 1}";
                e.Display.Draw2dText(num, col, labelAt, false, selected ? 18 : 15);
                e.Display.Draw2dText(num, System.Drawing.Color.FromArgb(170, col), centerAt, true, selected ? 22 : 16);
            }
        }
    }
}
