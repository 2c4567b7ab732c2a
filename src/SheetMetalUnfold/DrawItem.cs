/*
 * A plain data record with public fields and no behaviour; callers set what they need, and any
 * field left unset keeps its default.
 */
using System;
using Rhino;
using Rhino.Commands;
using Math = System.Math;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input.Custom;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.UI;
using Acute.Cmd;
using Color = System.Drawing.Color;

namespace Acute.Cmd.SheetMetalUnfold
{
    public class DrawItem
    {
        public GeometryBase Geo;
        /// <summary>
        /// Linetype and Part default to -1, while Layer defaults to 0.
        /// </summary>
        public int Linetype = -1;
        public int Layer;
        public int Part = -1;
        public bool Machining;
        public bool MarkText;
        public double TextH;
        public Color? Color;
    }
}
