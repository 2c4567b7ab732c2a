/*
 * Holds data for the short-overlap search: a curve object with its geometry, measured length and
 * position in the selection, and a pairing of a covered curve with the longer curve that covers
 * it.
 */
using System;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Acute.Cmd.FindShortOverlappingLines
{
    public class OverlapCurveItem
    {
        public OverlapCurveItem(RhinoObject obj, Curve curve, double length, int selectionOrder)
        {
            Object = obj;
            Curve = curve;
            Length = length;
            SelectionOrder = selectionOrder;
        }

        public RhinoObject Object { get; }
        public Curve Curve { get; }
        public double Length { get; }
        /// <summary>
        /// SelectionOrder breaks ties between equal lengths when curves are ranked.
        /// </summary>
        public int SelectionOrder { get; }
    }

    public class ShortOverlapMatch
    {
        public ShortOverlapMatch(OverlapCurveItem shorter, OverlapCurveItem longer)
        {
            Shorter = shorter;
            Longer = longer;
        }

        public OverlapCurveItem Shorter { get; }
        public OverlapCurveItem Longer { get; }
    }
}
