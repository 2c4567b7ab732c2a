/*
 * Lets nesting pick offcuts through a modal library dialog and flattens an offcut outline into
 * coordinates; a dialog result of 1 returns its Picked list, while any other result or a thrown
 * exception returns an empty list.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd._AcuteRemnant
{
    /// <summary>给套料调用：从余料库里选料。</summary>
    public static class RemnantUi
    {
        public static List<RemnantItem> PickForNesting()
        {
            try { var d = new RemnantLibDialog(true); return d.ShowModal(RhinoEtoApp.MainWindow) == RemnantLibDialog.RcPick ? d.Picked : new List<RemnantItem>(); }
            catch (Exception ex) { RhinoApp.WriteLine("余料库打不开: " + ex.Message); return new List<RemnantItem>(); }
        }
        /// <summary>
        /// Interleaves X then Y of each outline point, so two points give {x0, y0, x1, y1}.
        /// </summary>
        public static double[] Flat(RemnantItem it) { var v = new double[it.Poly.Count * 2]; for (int i = 0; i < it.Poly.Count; i++) { v[i * 2] = it.Poly[i].X; v[i * 2 + 1] = it.Poly[i].Y; } return v; }
    }

}
