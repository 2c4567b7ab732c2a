/*
 * Stand-in for the host API's annotations (Rhino.Geometry): text, dimensions and leaders keep
 * their properties; a text's box comes from its height (0.6 x height per character, one height
 * per line) laid out in its plane by its justification.
 */
using System;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public enum TextJustification
    {
        None = 0, Left = 1, Center = 2, Right = 4, Bottom = 65536, Middle = 131072, Top = 262144,
        BottomLeft = 65537, BottomCenter = 65538, BottomRight = 65540,
        MiddleLeft = 131073, MiddleCenter = 131074, MiddleRight = 131076,
        TopLeft = 262145, TopCenter = 262146, TopRight = 262148
    }
    public enum TextHorizontalAlignment { Left = 0, Center = 1, Right = 2, Auto = 3 }
    public enum TextVerticalAlignment { Top = 0, MiddleOfTop = 1, BottomOfTop = 2, Middle = 3, MiddleOfBottom = 4, Bottom = 5, BottomOfBoundingBox = 6 }
    public enum TextOrientation { InPlane = 0, InView = 1 }
    public enum AnnotationType { Unset = 0, Aligned = 1, Angular = 2, Diameter = 3, Radius = 4, Rotated = 5, Ordinate = 6, ArcLen = 7, CenterMark = 8, Text = 9, Leader = 10, Angular3pt = 11 }

    public abstract class AnnotationBase : GeometryBase
    {
        DimensionStyle _override;
        public Plane Plane { get; set; } = Plane.WorldXY;
        public Guid DimensionStyleId { get; set; }
        public double TextHeight { get; set; } = 3.5;
        public double DimensionScale { get; set; } = 1.0;
        public string PlainText { get; set; } = "";
        public string RichText { get => PlainText; set => PlainText = value; }
        public string Text { get => PlainText; set => PlainText = value; }
        public string TextFormula { get; set; }
        public Font Font { get; set; } = new Font("Arial");
        public TextHorizontalAlignment TextHorizontalAlignment { get; set; }
        public TextVerticalAlignment TextVerticalAlignment { get; set; }
        public TextOrientation TextOrientation { get; set; }
        public double TextRotationRadians { get; set; }
        public bool MaskEnabled { get; set; }
        public virtual AnnotationType AnnotationType => AnnotationType.Unset;
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Annotation;
        public bool HasPropertyOverrides => _override != null;
        public bool SetOverrideDimStyle(DimensionStyle style)
        {
            _override = style?.Duplicate();
            if (_override != null) { TextHeight = _override.TextHeight; TextHorizontalAlignment = _override.TextHorizontalAlignment; TextVerticalAlignment = _override.TextVerticalAlignment; TextOrientation = _override.TextOrientation; }
            return true;
        }
        public bool ClearPropertyOverrides() { _override = null; return true; }
        /// <summary>The override when there is one, else the given parent style.</summary>
        public DimensionStyle GetDimensionStyle(DimensionStyle parent) => _override?.Duplicate() ?? parent?.Duplicate();
        protected void CopyTo(AnnotationBase a)
        {
            a.Plane = Plane; a.DimensionStyleId = DimensionStyleId; a.TextHeight = TextHeight; a.DimensionScale = DimensionScale;
            a.PlainText = PlainText; a.TextFormula = TextFormula; a.Font = Font; a.TextHorizontalAlignment = TextHorizontalAlignment;
            a.TextVerticalAlignment = TextVerticalAlignment; a.TextOrientation = TextOrientation; a.TextRotationRadians = TextRotationRadians;
            a.MaskEnabled = MaskEnabled; a._override = _override?.Duplicate();
        }
        public override bool Transform(Transform x)
        {
            var p = Plane; double s = x.ScaleFactor; p.Transform(x); Plane = p;
            if (Math.Abs(s - 1) > 1e-12) TextHeight *= s;
            return true;
        }
    }

    public class TextEntity : AnnotationBase
    {
        public TextJustification Justification { get; set; } = TextJustification.BottomLeft;
        public override AnnotationType AnnotationType => AnnotationType.Text;
        public static TextEntity Create(string text, Plane plane, DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians)
        {
            var t = new TextEntity { PlainText = text, Plane = plane };
            if (style != null) { t.DimensionStyleId = style.Id; t.TextHeight = style.TextHeight; }
            return t;
        }
        /// <summary>Box in the text's own plane coordinates, from the height and the character count.</summary>
        internal BoundingBox LocalBox()
        {
            var lines = (PlainText ?? "").Replace("\r", "").Split('\n');
            double w = lines.Max(l => l.Sum(ch => ch > 0x2e80 ? 1.0 : 0.6)) * TextHeight;
            double h = TextHeight * (lines.Length + (lines.Length - 1) * 0.6);
            int j = (int)Justification;
            double x0 = (j & 2) != 0 ? -w / 2 : (j & 4) != 0 ? -w : 0;
            double y0 = (j & 131072) != 0 ? -h / 2 : (j & 262144) != 0 ? -h : 0;
            if (TextHorizontalAlignment == TextHorizontalAlignment.Center && (j & 6) == 0) x0 = -w / 2;
            if (TextHorizontalAlignment == TextHorizontalAlignment.Right && (j & 6) == 0) x0 = -w;
            return new BoundingBox(x0, y0, 0, x0 + w, y0 + h, 0);
        }
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var lb = LocalBox(); var p = Plane;
            return new BoundingBox(lb.GetCorners().Take(4).Select(c => p.PointAt(c.X, c.Y)));
        }
        protected override GeometryBase DuplicateCore() { var t = new TextEntity { Justification = Justification }; CopyTo(t); return t; }
    }

    public abstract class Dimension : AnnotationBase
    {
        public double LengthFactor { get; set; } = 1.0;
        public Point2d TextPosition { get; set; }
        public virtual double NumericValue => 0;
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var p = Plane; return new BoundingBox(new[] { p.Origin, p.PointAt(TextPosition.X, TextPosition.Y) });
        }
    }

    public class LinearDimension : Dimension
    {
        public Point2d ExtensionLine1End { get; set; }
        public Point2d ExtensionLine2End { get; set; }
        public Point2d DimensionLinePoint { get; set; }
        public override AnnotationType AnnotationType => AnnotationType.Aligned;
        public override double NumericValue => Math.Abs(ExtensionLine2End.X - ExtensionLine1End.X) * LengthFactor;
        public static LinearDimension Create(AnnotationType type, DimensionStyle style, Plane plane, Vector3d horizontal, Point3d p1, Point3d p2, Point3d line, double rotation)
        {
            var d = new LinearDimension { Plane = new Plane(plane.Origin, horizontal, Vector3d.CrossProduct(plane.ZAxis, horizontal)) };
            d.Plane.ClosestParameter(p1, out double u1, out double v1); d.Plane.ClosestParameter(p2, out double u2, out double v2); d.Plane.ClosestParameter(line, out double u3, out double v3);
            d.ExtensionLine1End = new Point2d(u1, v1); d.ExtensionLine2End = new Point2d(u2, v2); d.DimensionLinePoint = new Point2d(u3, v3);
            if (style != null) { d.DimensionStyleId = style.Id; d.TextHeight = style.TextHeight; }
            return d;
        }
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var p = Plane;
            return new BoundingBox(new[] { p.PointAt(ExtensionLine1End.X, ExtensionLine1End.Y), p.PointAt(ExtensionLine2End.X, ExtensionLine2End.Y), p.PointAt(DimensionLinePoint.X, DimensionLinePoint.Y) });
        }
        protected override GeometryBase DuplicateCore()
        {
            var d = new LinearDimension { ExtensionLine1End = ExtensionLine1End, ExtensionLine2End = ExtensionLine2End, DimensionLinePoint = DimensionLinePoint, LengthFactor = LengthFactor, TextPosition = TextPosition };
            CopyTo(d); return d;
        }
    }

    public class AngularDimension : Dimension
    {
        public override AnnotationType AnnotationType => AnnotationType.Angular;
        protected override GeometryBase DuplicateCore() { var d = new AngularDimension { LengthFactor = LengthFactor }; CopyTo(d); return d; }
    }

    public class Leader : AnnotationBase
    {
        public Point3d[] Points3D { get; set; } = new Point3d[0];
        public override AnnotationType AnnotationType => AnnotationType.Leader;
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Points3D);
        public override bool Transform(Transform x) { base.Transform(x); Points3D = Points3D.Select(p => x * p).ToArray(); return true; }
        protected override GeometryBase DuplicateCore() { var l = new Leader { Points3D = (Point3d[])Points3D.Clone() }; CopyTo(l); return l; }
    }

    /// <summary>A text dot: a text at a point, the same size on screen whatever the zoom.</summary>
    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        public string Text { get; set; }
        public Point3d Point { get; set; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Point, Point);
        public override bool Transform(Transform x) { Point = x * Point; return true; }
        protected override GeometryBase DuplicateCore() => new TextDot(Text, Point);
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.TextDot;
    }

    public class Point : GeometryBase
    {
        public Point(Point3d p) { Location = p; }
        public Point3d Location { get; set; }
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Point;
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
        public override bool Transform(Transform x) { Location = x * Location; return true; }
        protected override GeometryBase DuplicateCore() => new Point(Location);
    }
}
