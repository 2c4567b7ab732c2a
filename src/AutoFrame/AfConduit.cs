/*
 * Draws each pending group's rectangle and a "#n (scale)" label over every viewport, from lists
 * that AfController fills in. Each box holds 2D coordinates in RefPlane, which are lifted to
 * height Z along the plane normal. Because drawing happens in the foreground on every redraw, the
 * boxes follow zoom and pan without being added to the model. The group at SelectedIndex is drawn
 * orange, with a thicker line and larger text.
 */
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Acute.Cmd.AutoFrame
{
    /// <summary>选中组的持久化屏幕外框（实时跟随缩放/平移）+ 组编号视口文字。</summary>
    public class AfConduit : DisplayConduit
    {
        /// <summary>
        /// GroupBoxes and GroupScales are parallel by index. If the scale list is shorter than the
        /// box list, or a scale is not positive, the label shows only the group number.
        /// </summary>
        public List<AfGeom.Rect2d> GroupBoxes = new List<AfGeom.Rect2d>();
        public List<double> GroupScales = new List<double>();
        public int SelectedIndex = -1;
        public Plane RefPlane = Plane.WorldXY;
        /// <summary>
        /// Height along the plane normal for all boxes. It is left unchanged when BuildGroupsTsv
        /// finds no valid bounding box.
        /// </summary>
        public double Z;

        protected override void DrawForeground(DrawEventArgs e)
        {
            for (int g = 0; g < GroupBoxes.Count; g++)
            {
                AfGeom.Rect2d src = GroupBoxes[g];
                if (src == null || !src.Valid) continue;
                bool sel = g == SelectedIndex;
                Color col = sel ? Color.FromArgb(225, 80, 0) : Color.FromArgb(9, 105, 218);
                int thick = sel ? 3 : 2;
                // The corners run counter-clockwise from the minimum corner. c3 is the top-left
                // corner in plane terms, and it anchors the label.
                Point3d c0 = RefPlane.PointAt(src.MinX, src.MinY, Z), c1 = RefPlane.PointAt(src.MaxX, src.MinY, Z);
                Point3d c2 = RefPlane.PointAt(src.MaxX, src.MaxY, Z), c3 = RefPlane.PointAt(src.MinX, src.MaxY, Z);
                e.Display.DrawPolyline(new[] { c0, c1, c2, c3, c0 }, col, thick);
                string gs = g < GroupScales.Count && GroupScales[g] > 0
                    ? string.Format("#{0} ({1})", g + 1, AfGeom.FormatScaleText(GroupScales[g]))
                    : "#" + (g + 1);
                e.Display.Draw2dText(gs, col, c3, false, sel ? 17 : 15);
            }
        }
    }
}
