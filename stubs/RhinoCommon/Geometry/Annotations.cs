/*
 * Stand-in for the host API's annotations (Rhino.Geometry): text, dimensions, leaders, centre marks
 * and text dots keep their properties; a text's box comes from its height (0.6 x height per
 * character, one height per line, 0.6 height between lines) laid out in its plane by its
 * justification. Dimensions keep their defining points in plane coordinates, measure them for
 * real and show prefix + user text (or the measured value) + suffix.
 * Text to curves (TextEntity.CreateCurves/Explode): the stand-in has no glyph outlines; each text
 * line becomes one closed rectangle, the outline of that line's box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.DocObjects
{
    public enum TextHorizontalAlignment { Left = 0, Center = 1, Right = 2, Auto = 3 }
    public enum TextVerticalAlignment { Top = 0, MiddleOfTop = 1, BottomOfTop = 2, Middle = 3, MiddleOfBottom = 4, Bottom = 5, BottomOfBoundingBox = 6 }
    public enum TextOrientation { InPlane = 0, InView = 1 }
}

namespace Rhino.Geometry
{
    public enum TextJustification
    {
        None = 0, Left = 1, Center = 2, Right = 4, Bottom = 65536, Middle = 131072, Top = 262144,
        BottomLeft = 65537, BottomCenter = 65538, BottomRight = 65540,
        MiddleLeft = 131073, MiddleCenter = 131074, MiddleRight = 131076,
        TopLeft = 262145, TopCenter = 262146, TopRight = 262148
    }
    public enum AnnotationType { Unset = 0, Aligned = 1, Angular = 2, Diameter = 3, Radius = 4, Rotated = 5, Ordinate = 6, ArcLen = 7, CenterMark = 8, Text = 9, Leader = 10, Angular3pt = 11 }

    public abstract class AnnotationBase : GeometryBase
    {
        DimensionStyle _override;
        internal string _text = "";
        public Plane Plane { get; set; } = Plane.WorldXY;
        public Guid DimensionStyleId { get; set; }
        /// <summary>The height of the style in effect; setting it sets this annotation's own override of its parent style.</summary>
        public double TextHeight
        {
            get => _override?.TextHeight ?? Parent()?.TextHeight ?? 3.5;
            set { if (_override == null) _override = (Parent() ?? new DimensionStyle()).Duplicate(); _override.TextHeight = value; }
        }
        DimensionStyle Parent() { var st = RhinoDoc.ActiveDoc?.DimStyles; return st?.FindId(DimensionStyleId) ?? st?.Current; }
        public double DimensionScale { get; set; } = 1.0;
        public virtual string PlainText { get => _text; set => _text = value ?? ""; }
        /// <summary>
        /// RichText reads and writes the same plain string as PlainText and Text here, whereas in
        /// RhinoCommon RichText holds RTF markup.
        /// </summary>
        public string RichText { get => PlainText; set => _text = value ?? ""; }
        public string Text { get => PlainText; set => _text = value ?? ""; }
        /// <summary>
        /// The formula is only stored here; the shown text never comes from evaluating it, unlike
        /// in the host.
        /// </summary>
        public string TextFormula { get; set; }
        public Font Font { get; set; } = new Font("Arial");
        public TextHorizontalAlignment TextHorizontalAlignment { get; set; }
        public TextVerticalAlignment TextVerticalAlignment { get; set; }
        public TextOrientation TextOrientation { get; set; }
        public double TextRotationRadians { get; set; }
        public bool MaskEnabled { get; set; }
        public virtual AnnotationType AnnotationType => AnnotationType.Unset;
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Annotation;
        public bool SetOverrideDimStyle(DimensionStyle style)
        {
            _override = style?.Duplicate();
            if (_override != null) { TextHorizontalAlignment = _override.TextHorizontalAlignment; TextVerticalAlignment = _override.TextVerticalAlignment; TextOrientation = _override.TextOrientation; }
            return true;
        }
        public bool ClearPropertyOverrides() { _override = null; return true; }
        /// <summary>The override (this annotation's whole style) when there is one, else the given parent style.</summary>
        public DimensionStyle GetDimensionStyle(DimensionStyle parent) => _override?.Duplicate() ?? parent?.Duplicate();
        /// <summary>The style in effect: the override, else the active document's style of DimensionStyleId, else its current style.</summary>
        public DimensionStyle DimensionStyle
        {
            get
            {
                return GetDimensionStyle(Parent());
            }
        }
        protected void CopyTo(AnnotationBase a)
        {
            a.Plane = Plane; a.DimensionStyleId = DimensionStyleId; a.DimensionScale = DimensionScale;
            a._text = _text; a.TextFormula = TextFormula; a.Font = Font; a.TextHorizontalAlignment = TextHorizontalAlignment;
            a.TextVerticalAlignment = TextVerticalAlignment; a.TextOrientation = TextOrientation; a.TextRotationRadians = TextRotationRadians;
            a.MaskEnabled = MaskEnabled; a._override = _override?.Duplicate();
        }
        public override bool Transform(Transform x)
        {
            var p = Plane; double s = x.ScaleFactor; p.Transform(x); Plane = p;
            if (Math.Abs(s - 1) > 1e-12) TextHeight *= s;
            return true;
        }
        /// <summary>
        /// Widths are estimated here, not measured from the font: a character above U+2E80 counts
        /// one text height wide and any other 0.6, so "Hello" at height 2 is 5 × 0.6 × 2 = 6 wide.
        /// </summary>
        internal static double CharWidth(char ch) => ch > 0x2e80 ? 1.0 : 0.6;
    }

    public class TextEntity : AnnotationBase
    {
        public TextJustification Justification { get; set; } = TextJustification.BottomLeft;
        public override AnnotationType AnnotationType => AnnotationType.Text;
        /// <summary>Index of the font in the active document's font table.</summary>
        public int FontIndex
        {
            get => RhinoDoc.ActiveDoc?.Fonts.FindOrCreate(Font.FamilyName, Font.Bold, Font.Italic) ?? -1;
            set { var f = RhinoDoc.ActiveDoc?.Fonts.FindIndex(value); if (f != null) Font = f; }
        }
        public static TextEntity Create(string text, Plane plane, DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians)
        {
            var t = new TextEntity { PlainText = text, Plane = plane };
            // The wrapped, rectWidth and rotationRadians arguments are ignored here, so no
            // wrapping or rotation is applied, unlike RhinoCommon's Create.
            if (style != null) { t.DimensionStyleId = style.Id; if (t.TextHeight != style.TextHeight) t.TextHeight = style.TextHeight; t.Font = style.Font; }
            return t;
        }
        string[] Lines() => (PlainText ?? "").Replace("\r", "").Split('\n');
        /// <summary>Box in the text's own plane coordinates, from the height and the character count.</summary>
        internal BoundingBox LocalBox()
        {
            var lines = Lines();
            double w = lines.Max(l => l.Sum(CharWidth)) * TextHeight;
            // Line spacing is a fixed 1.6 heights per line whatever the font, so two lines at
            // height 10 give 10 × (2 + 0.6) = 26.
            double h = TextHeight * (lines.Length + (lines.Length - 1) * 0.6);
            int j = (int)Justification;
            double x0 = (j & 2) != 0 ? -w / 2 : (j & 4) != 0 ? -w : 0;
            double y0 = (j & 131072) != 0 ? -h / 2 : (j & 262144) != 0 ? -h : 0;
            if (TextHorizontalAlignment == TextHorizontalAlignment.Center && (j & 6) == 0) x0 = -w / 2;
            if (TextHorizontalAlignment == TextHorizontalAlignment.Right && (j & 6) == 0) x0 = -w;
            return new BoundingBox(x0, y0, 0, x0 + w, y0 + h, 0);
        }
        /// <summary>
        /// The accurate flag is ignored; the box is the estimated local box with its four corners
        /// mapped through the plane.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var lb = LocalBox(); var p = Plane;
            return new BoundingBox(lb.GetCorners().Take(4).Select(c => p.PointAt(c.X, c.Y)));
        }
        /// <summary>One closed rectangle per non-blank text line: the line's own box inside the text's box (no glyph outlines in the stand-in).</summary>
        public Curve[] CreateCurves(DimensionStyle dimstyle, bool allowOpenCurves, double smallCapsScale = 1.0, double spacing = 0.0)
        {
            // The dimstyle, allowOpenCurves, smallCapsScale and spacing arguments are not used;
            // the height and the justification come from this text itself.
            var lines = Lines(); var box = LocalBox(); var p = Plane; double h = TextHeight;
            var r = new List<Curve>();
            for (int i = 0; i < lines.Length; i++)
            {
                double w = lines[i].Sum(CharWidth) * h;
                if (lines[i].Trim().Length == 0 || w <= 0) continue;
                double top = box.Max.Y - i * 1.6 * h, x0 = box.Min.X;
                double bw = box.Max.X - box.Min.X;
                if ((((int)Justification) & 2) != 0 || TextHorizontalAlignment == TextHorizontalAlignment.Center) x0 += (bw - w) / 2;
                else if ((((int)Justification) & 4) != 0 || TextHorizontalAlignment == TextHorizontalAlignment.Right) x0 += bw - w;
                var c = new[] { new Point2d(x0, top - h), new Point2d(x0 + w, top - h), new Point2d(x0 + w, top), new Point2d(x0, top), new Point2d(x0, top - h) };
                r.Add(new PolylineCurve(c.Select(q => p.PointAt(q.X, q.Y))));
            }
            return r.ToArray();
        }
        /// <summary>The same outlines as CreateCurves with the text's own style.</summary>
        public Curve[] Explode() => CreateCurves(DimensionStyle, false);
        protected override GeometryBase DuplicateCore() { var t = new TextEntity { Justification = Justification }; CopyTo(t); return t; }
    }

    public abstract class Dimension : AnnotationBase
    {
        public double LengthFactor { get; set; } = 1.0;
        public Point2d TextPosition { get; set; }
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
        public int LengthResolution { get; set; } = 2;
        public int AngleResolution { get; set; } = 2;
        /// <summary>The text the user typed; empty (or "&lt;&gt;" inside it) stands for the measured value.</summary>
        public string PlainUserText => _text;
        /// <summary>The measured value in model units (length factor not applied).</summary>
        public virtual double NumericValue => 0;
        /// <summary>
        /// The value is always fixed-point decimal in the invariant culture; the style's unit
        /// format, fractions, feet-and-inches display and zero suppression are not applied here, as
        /// they would be in the host.
        /// </summary>
        internal virtual string FormattedValue() => (NumericValue * LengthFactor).ToString("F" + Math.Max(0, LengthResolution), CultureInfo.InvariantCulture);
        /// <summary>What the dimension shows: prefix, the user text with &lt;&gt; as the measured value (or the value alone), suffix.</summary>
        public override string PlainText
        {
            get { var v = FormattedValue(); return (Prefix ?? "") + (string.IsNullOrEmpty(_text) ? v : _text.Replace("<>", v)) + (Suffix ?? ""); }
            set => _text = value ?? "";
        }
        /// <summary>The defining points, in plane coordinates.</summary>
        internal abstract Point2d[] DefPoints { get; set; }
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            // The box covers only the defining points and the text point here, not the extent of
            // the text or the arrowheads.
            var p = Plane; return new BoundingBox(DefPoints.Concat(new[] { TextPosition }).Select(q => p.PointAt(q.X, q.Y)));
        }
        /// <summary>Moves the plane and maps the defining points through the transform (so scaling scales them).</summary>
        public override bool Transform(Transform x)
        {
            var p = Plane;
            var w = DefPoints.Concat(new[] { TextPosition }).Select(q => x * p.PointAt(q.X, q.Y)).ToArray();
            base.Transform(x); var n = Plane;
            var local = w.Select(q => { n.ClosestParameter(q, out double u, out double v); return new Point2d(u, v); }).ToArray();
            DefPoints = local.Take(local.Length - 1).ToArray(); TextPosition = local[local.Length - 1];
            return true;
        }
        protected void CopyDim(Dimension d)
        {
            CopyTo(d); d.LengthFactor = LengthFactor; d.TextPosition = TextPosition; d.Prefix = Prefix; d.Suffix = Suffix;
            d.LengthResolution = LengthResolution; d.AngleResolution = AngleResolution; d.DefPoints = DefPoints;
        }
        internal static Point2d In(Plane p, Point3d q) { p.ClosestParameter(q, out double u, out double v); return new Point2d(u, v); }
    }

    public class LinearDimension : Dimension
    {
        public Point2d ExtensionLine1End { get; set; }
        public Point2d ExtensionLine2End { get; set; }
        public Point2d DimensionLinePoint { get; set; }
        /// <summary>Aligned: the plane's X axis runs from the first to the second point; otherwise a rotated (horizontal) dimension.</summary>
        public bool Aligned { get; set; }
        public override AnnotationType AnnotationType => Aligned ? AnnotationType.Aligned : AnnotationType.Rotated;
        public override double NumericValue => Math.Abs(ExtensionLine2End.X - ExtensionLine1End.X);
        public Point2d Arrowhead1End => new Point2d(ExtensionLine1End.X, DimensionLinePoint.Y);
        public Point2d Arrowhead2End => new Point2d(ExtensionLine2End.X, DimensionLinePoint.Y);
        internal override Point2d[] DefPoints
        {
            get => new[] { ExtensionLine1End, ExtensionLine2End, DimensionLinePoint };
            set { ExtensionLine1End = value[0]; ExtensionLine2End = value[1]; DimensionLinePoint = value[2]; }
        }
        public static LinearDimension Create(AnnotationType type, DimensionStyle style, Plane plane, Vector3d horizontal, Point3d p1, Point3d p2, Point3d line, double rotation)
        {
            var h = horizontal;
            if (type == AnnotationType.Aligned) { var a = plane.ClosestPoint(p2) - plane.ClosestPoint(p1); if (a.Length > 1e-12) h = a; }
            h = h - plane.ZAxis * (h * plane.ZAxis);
            if (h.Length < 1e-12) return null;
            if (rotation != 0) h.Rotate(rotation, plane.ZAxis);
            var d = new LinearDimension { Aligned = type == AnnotationType.Aligned, Plane = new Plane(plane.ClosestPoint(p1), h, Vector3d.CrossProduct(plane.ZAxis, h)) };
            d.ExtensionLine1End = In(d.Plane, p1); d.ExtensionLine2End = In(d.Plane, p2); d.DimensionLinePoint = In(d.Plane, line);
            d.TextPosition = new Point2d((d.ExtensionLine1End.X + d.ExtensionLine2End.X) / 2, d.DimensionLinePoint.Y);
            if (style != null) { d.DimensionStyleId = style.Id; if (d.TextHeight != style.TextHeight) d.TextHeight = style.TextHeight; d.LengthFactor = style.LengthFactor; d.LengthResolution = style.LengthResolution; d.Font = style.Font; }
            return d;
        }
        /// <summary>World points: extension line ends, arrowhead ends, dimension line point, text point.</summary>
        public bool Get3dPoints(out Point3d extensionLine1End, out Point3d extensionLine2End, out Point3d arrowhead1End, out Point3d arrowhead2End, out Point3d dimlinepoint, out Point3d textpoint)
        {
            var p = Plane;
            extensionLine1End = p.PointAt(ExtensionLine1End.X, ExtensionLine1End.Y); extensionLine2End = p.PointAt(ExtensionLine2End.X, ExtensionLine2End.Y);
            arrowhead1End = p.PointAt(Arrowhead1End.X, Arrowhead1End.Y); arrowhead2End = p.PointAt(Arrowhead2End.X, Arrowhead2End.Y);
            dimlinepoint = p.PointAt(DimensionLinePoint.X, DimensionLinePoint.Y); textpoint = p.PointAt(TextPosition.X, TextPosition.Y);
            return true;
        }
        protected override GeometryBase DuplicateCore() { var d = new LinearDimension { Aligned = Aligned }; CopyDim(d); return d; }
    }

    public class AngularDimension : Dimension
    {
        public Point2d CenterPoint { get; set; }
        public Point2d DefPoint1 { get; set; }
        public Point2d DefPoint2 { get; set; }
        public Point2d DimlinePoint { get; set; }
        public override AnnotationType AnnotationType => AnnotationType.Angular;
        public double Radius => CenterPoint.DistanceTo(DimlinePoint);
        /// <summary>The angle between the two definition rays, in degrees.</summary>
        public override double NumericValue
        {
            get
            {
                double a1 = Math.Atan2(DefPoint1.Y - CenterPoint.Y, DefPoint1.X - CenterPoint.X), a2 = Math.Atan2(DefPoint2.Y - CenterPoint.Y, DefPoint2.X - CenterPoint.X);
                double a = Math.Abs(a2 - a1); if (a > Math.PI) a = 2 * Math.PI - a;
                return a * 180.0 / Math.PI;
            }
        }
        internal override string FormattedValue() => NumericValue.ToString("F" + Math.Max(0, AngleResolution), CultureInfo.InvariantCulture) + "°";
        internal override Point2d[] DefPoints
        {
            get => new[] { CenterPoint, DefPoint1, DefPoint2, DimlinePoint };
            set { CenterPoint = value[0]; DefPoint1 = value[1]; DefPoint2 = value[2]; DimlinePoint = value[3]; }
        }
        protected override GeometryBase DuplicateCore() { var d = new AngularDimension(); CopyDim(d); return d; }
    }

    public class RadialDimension : Dimension
    {
        public Point2d CenterPoint { get; set; }
        public Point2d RadiusPoint { get; set; }
        public Point2d DimlinePoint { get; set; }
        /// <summary>Diameter or Radius.</summary>
        public bool IsDiameterDimension { get; set; }
        public override AnnotationType AnnotationType => IsDiameterDimension ? AnnotationType.Diameter : AnnotationType.Radius;
        public override double NumericValue => CenterPoint.DistanceTo(RadiusPoint) * (IsDiameterDimension ? 2 : 1);
        internal override Point2d[] DefPoints
        {
            get => new[] { CenterPoint, RadiusPoint, DimlinePoint };
            set { CenterPoint = value[0]; RadiusPoint = value[1]; DimlinePoint = value[2]; }
        }
        protected override GeometryBase DuplicateCore() { var d = new RadialDimension { IsDiameterDimension = IsDiameterDimension }; CopyDim(d); return d; }
    }

    public class OrdinateDimension : Dimension
    {
        public enum MeasuredDirection { Unset = 0, Xaxis = 1, Yaxis = 2 }
        public Point2d DefPoint { get; set; }
        public Point2d LeaderPoint { get; set; }
        public MeasuredDirection Direction { get; set; } = MeasuredDirection.Xaxis;
        public override AnnotationType AnnotationType => AnnotationType.Ordinate;
        /// <summary>The point's coordinate along the measured axis of the plane.</summary>
        public override double NumericValue => Math.Abs(Direction == MeasuredDirection.Yaxis ? DefPoint.Y : DefPoint.X);
        internal override Point2d[] DefPoints
        {
            get => new[] { DefPoint, LeaderPoint };
            set { DefPoint = value[0]; LeaderPoint = value[1]; }
        }
        protected override GeometryBase DuplicateCore() { var d = new OrdinateDimension { Direction = Direction }; CopyDim(d); return d; }
    }

    /// <summary>A centre mark: a cross of the given radius at the plane's origin.</summary>
    public class Centermark : Dimension
    {
        public double Radius { get; set; }
        public Point2d CenterPoint => Point2d.Origin;
        public override AnnotationType AnnotationType => AnnotationType.CenterMark;
        public override double NumericValue => Radius;
        internal override Point2d[] DefPoints
        {
            get => new[] { new Point2d(-Radius, -Radius), new Point2d(Radius, Radius) };
            set { Radius = Math.Abs(value[1].X - value[0].X) / 2; }
        }
        protected override GeometryBase DuplicateCore() { var d = new Centermark(); CopyDim(d); return d; }
    }

    public class Leader : AnnotationBase
    {
        public Point3d[] Points3D { get; set; } = new Point3d[0];
        public override AnnotationType AnnotationType => AnnotationType.Leader;
        /// <summary>
        /// The box covers only the leader's points; any text on the leader is left out.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Points3D);
        public override bool Transform(Transform x) { base.Transform(x); Points3D = Points3D.Select(p => x * p).ToArray(); return true; }
        protected override GeometryBase DuplicateCore() { var l = new Leader { Points3D = (Point3d[])Points3D.Clone() }; CopyTo(l); return l; }
    }

    /// <summary>A text dot: a text at a point, the same size on screen whatever the zoom.</summary>
    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        public string Text { get; set; }
        public string SecondaryText { get; set; }
        public Point3d Point { get; set; }
        /// <summary>Height in screen pixels.</summary>
        public int FontHeight { get; set; } = 14;
        public string FontFace { get; set; } = "Arial";
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Point, Point);
        public override bool Transform(Transform x) { Point = x * Point; return true; }
        protected override GeometryBase DuplicateCore() => new TextDot(Text, Point) { SecondaryText = SecondaryText, FontHeight = FontHeight, FontFace = FontFace };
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
