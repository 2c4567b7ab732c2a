/*
 * Stand-in for the host API's display text (Rhino.Display.Text3d): a text, its plane, height and
 * alignment for drawing in a view. The stand-in draws nothing; the box comes from the height as
 * for annotations (0.6 x height per character).
 */
using System;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class Text3d : IDisposable
    {
        public Text3d(string text) : this(text, Plane.WorldXY, 1.0) { }
        public Text3d(string text, Plane plane, double height) { Text = text; TextPlane = plane; Height = height; }
        public string Text { get; set; }
        public Plane TextPlane { get; set; }
        public double Height { get; set; }
        public string FontFace { get; set; } = "Arial";
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public TextHorizontalAlignment HorizontalAlignment { get; set; }
        public TextVerticalAlignment VerticalAlignment { get; set; } = TextVerticalAlignment.Bottom;
        public BoundingBox BoundingBox
        {
            get
            {
                var lines = (Text ?? "").Replace("\r", "").Split('\n');
                double w = lines.Max(l => l.Sum(ch => ch > 0x2e80 ? 1.0 : 0.6)) * Height, h = Height * (lines.Length + (lines.Length - 1) * 0.6);
                double x0 = HorizontalAlignment == TextHorizontalAlignment.Center ? -w / 2 : HorizontalAlignment == TextHorizontalAlignment.Right ? -w : 0;
                double y0 = VerticalAlignment == TextVerticalAlignment.Middle ? -h / 2 : VerticalAlignment <= TextVerticalAlignment.BottomOfTop ? -h : 0;
                var p = TextPlane;
                return new BoundingBox(new[] { p.PointAt(x0, y0), p.PointAt(x0 + w, y0), p.PointAt(x0 + w, y0 + h), p.PointAt(x0, y0 + h) });
            }
        }
        public void Dispose() { }
    }
}
