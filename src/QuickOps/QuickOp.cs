/*
 * Declares the quick-operation kinds. None is 0, and the others follow implicitly from Offset as 1
 * to GapY as 23.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Rhino.UI;
using Rhino.UI.Controls;

namespace Acute.Cmd.QuickOps
{
    public enum QuickOp
    {
        /// <summary>
        /// Being zero, None is what an unset QuickOp field holds.
        /// </summary>
        None = 0,
        Offset, Length, Diameter, Move, Copy, Fillet, Chamfer, Extend, Circle,
        Scale, Rotate, Width, Height, Divide, TextHeight, Rect, Array,
        Size, SizeX, SizeY, SizeZ, GapX, GapY
    }
}
