/*
 * Result carriers: MarkBuildResult holds the curves and text of one dimension, and PointPickResult
 * holds either a picked point or a command word from a prompt.
 */
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Acute.Cmd.SmartMarkOrtho
{
    public class MarkBuildResult
    {
        public MarkBuildResult(List<Curve> curves, TextEntity text)
        {
            // A null list becomes an empty one, so callers can always iterate the curves.
            Curves = curves ?? new List<Curve>();
            Text = text;
        }

        public List<Curve> Curves { get; }
        public TextEntity Text { get; }
    }

    public class PointPickResult
    {
        public PointPickResult(Point3d? point, string command)
        {
            Point = point;
            Command = command;
        }

        public Point3d? Point { get; }
        public string Command { get; }
    }
}
