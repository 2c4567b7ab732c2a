/*
 * Stand-in for the host API's display (Rhino.Display): views with a parallel top viewport and
 * display conduits. Nothing is drawn or rendered: every Draw* call does nothing, conduits keep
 * their Enabled state, a view capture gives no bitmap. The top viewport is a fixed window of
 * 1000 x 800 pixels, one pixel per model unit, world origin at its centre, y up; its screen
 * points, frustum lines and visibility follow that mapping.
 * Capture settings keep what the caller sets; ViewCapture.SendToPrinter finds no printer (the
 * stand-in host has none) and answers false. The PDF writer is Rhino.FileIO.FilePdf (FileIO.cs).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle { Simple = 0, ControlPoint = 1, ActivePoint = 2, X = 3, RoundSimple = 4, RoundControlPoint = 5, RoundActivePoint = 6, Circle = 4 }

    public class RhinoViewport
    {
        internal RhinoViewport(string name) { Name = name; }
        public string Name { get; set; }
        public bool IsParallelProjection => true;
        public Vector3d CameraX => Vector3d.XAxis;
        public Vector3d CameraY => Vector3d.YAxis;
        public Vector3d CameraDirection => -Vector3d.ZAxis;
        /// <summary>Pixels per model unit at a point: the stand-in's top view shows 1 unit as 1 pixel.</summary>
        public bool GetWorldToScreenScale(Point3d p, out double pixelsPerUnit) { pixelsPerUnit = 1; return true; }
        public Plane ConstructionPlane() => Plane.WorldXY;
        public Size Size => new Size(Width, Height);
        public Rectangle Bounds => new Rectangle(0, 0, Width, Height);
        internal const int Width = 1000, Height = 800;
        /// <summary>Height of the camera above the model and depth of the far plane, in model units.</summary>
        internal const double Depth = 1e5;
        public Point3d CameraLocation => new Point3d(0, 0, Depth);
        public Point2d WorldToClient(Point3d p) => new Point2d(p.X + Width / 2.0, Height / 2.0 - p.Y);
        /// <summary>The line through a client point from the near (camera side) to the far plane.</summary>
        public bool GetFrustumLine(double screenX, double screenY, out Line worldLine)
        {
            double x = screenX - Width / 2.0, y = Height / 2.0 - screenY;
            worldLine = new Line(new Point3d(x, y, Depth), new Point3d(x, y, -Depth));
            return true;
        }
        /// <summary>True when the box's plan overlaps the window the viewport shows.</summary>
        public bool IsVisible(BoundingBox box) =>
            box.IsValid && box.Max.X >= -Width / 2.0 && box.Min.X <= Width / 2.0 && box.Max.Y >= -Height / 2.0 && box.Min.Y <= Height / 2.0;
        public BoundingBox LastZoom { get; private set; } = BoundingBox.Empty;
        public bool ZoomBoundingBox(BoundingBox box) { LastZoom = box; return box.IsValid; }
    }

    public class RhinoView
    {
        internal RhinoView(string name) { MainViewport = new RhinoViewport(name); ActiveViewport = MainViewport; }
        public RhinoViewport MainViewport { get; }
        public RhinoViewport ActiveViewport { get; }
        public RhinoDoc Document => RhinoDoc.ActiveDoc;
        public void Redraw() { }
        /// <summary>Nothing is rendered in the stand-in, so there is no bitmap.</summary>
        public Bitmap CaptureToBitmap(Size size) => null;
    }

    public class RhinoPageView : RhinoView { internal RhinoPageView(string n) : base(n) { } }

    public class DisplayPipeline
    {
        public void DrawLine(Line l, Color c) { }
        public void DrawLine(Line l, Color c, int thickness) { }
        public void DrawLine(Point3d a, Point3d b, Color c) { }
        public void DrawLine(Point3d a, Point3d b, Color c, int thickness) { }
        public void DrawPolyline(System.Collections.Generic.IEnumerable<Point3d> pts, Color c) { }
        public void DrawPolyline(System.Collections.Generic.IEnumerable<Point3d> pts, Color c, int thickness) { }
        public void DrawCurve(Curve c, Color col) { }
        public void DrawCurve(Curve c, Color col, int thickness) { }
        public void DrawPoint(Point3d p, Color c) { }
        public void DrawPoint(Point3d p, PointStyle style, int radius, Color c) { }
        public void DrawArc(Arc a, Color c, int thickness) { }
        public void Draw2dText(string text, Color c, Point3d worldPoint, bool middleJustified) { }
        public void Draw2dText(string text, Color c, Point3d worldPoint, bool middleJustified, int height) { }
        public void DrawDottedLine(Point3d a, Point3d b, Color c) { }
        public void DrawDottedLine(Line l, Color c) { }
        public void DrawBox(BoundingBox box, Color c) { }
        public void DrawBox(BoundingBox box, Color c, int thickness) { }
        public void DrawCircle(Circle circle, Color c, int thickness) { }
        public void DrawDot(Point3d p, string text, Color dotColor, Color textColor) { }
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) { }
        public void DrawBrepWires(Brep brep, Color c, int wireDensity) { }
        public void DrawObject(RhinoObject o, Transform xform) { }
        public void Draw3dText(Text3d text, Color c) { }
        readonly Stack<Transform> _model = new Stack<Transform>();
        public void PushModelTransform(Transform xform) { _model.Push(xform); }
        public void PopModelTransform() { if (_model.Count > 0) _model.Pop(); }
    }

    public class DisplayMaterial : IDisposable
    {
        public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
        public DisplayMaterial(Color diffuse, double transparency) { Diffuse = diffuse; Transparency = transparency; }
        public Color Diffuse { get; set; }
        public double Transparency { get; set; }
        public void Dispose() { }
    }


    public class DrawEventArgs : EventArgs
    {
        public DisplayPipeline Display { get; } = new DisplayPipeline();
        public RhinoViewport Viewport { get; } = new RhinoViewport("Top");
        public RhinoDoc RhinoDoc => RhinoDoc.ActiveDoc;
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;
        public void IncludeBoundingBox(BoundingBox b) { var x = BoundingBox; x.Union(b); BoundingBox = x; }
    }

    public abstract class DisplayConduit
    {
        public bool Enabled { get; set; }
        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
    }

    /// <summary>What to capture and on what page; the stand-in keeps the values for FilePdf's report.</summary>
    public class ViewCaptureSettings : IDisposable
    {
        public enum ViewAreaMapping { View = 0, Extents = 1, Window = 2 }
        public enum AnchorLocation { LowerLeft = 0, UpperLeft = 1, LowerRight = 2, UpperRight = 3, Center = 4 }
        public enum ColorMode { DisplayColor = 0, PrintColor = 1, BlackAndWhite = 2, GrayScale = 3 }

        public ViewCaptureSettings(RhinoView sourceView, Size mediaSize, double dpi)
        {
            View = sourceView; MediaSize = mediaSize; Resolution = dpi; Document = sourceView?.Document;
        }
        public RhinoView View { get; }
        public Size MediaSize { get; }
        public double Resolution { get; }
        public RhinoDoc Document { get; set; }
        /// <summary>Left, top, right, bottom, in millimetres.</summary>
        public double[] MarginsMm { get; private set; } = new double[4];
        public void SetMargins(UnitSystem lengthUnits, double left, double top, double right, double bottom)
        {
            double k = RhinoMath.UnitScale(lengthUnits, UnitSystem.Millimeters);
            MarginsMm = new[] { left * k, top * k, right * k, bottom * k };
        }
        public Point3d WindowCorner1 { get; private set; } = Point3d.Unset;
        public Point3d WindowCorner2 { get; private set; } = Point3d.Unset;
        public void SetWindowRect(Point3d worldPoint1, Point3d worldPoint2) { WindowCorner1 = worldPoint1; WindowCorner2 = worldPoint2; }
        public ViewAreaMapping ViewArea { get; set; } = ViewAreaMapping.View;
        public bool ScaleToFit { get; private set; } = true;
        public double ModelScale { get; private set; }
        public void SetModelScaleToFit(bool promptOnChange) { ScaleToFit = true; }
        public void SetModelScaleToValue(double scale) { ScaleToFit = false; ModelScale = scale; }
        public AnchorLocation OffsetAnchor { get; set; } = AnchorLocation.LowerLeft;
        public void SetOffset(UnitSystem lengthUnits, bool fromMargin, double x, double y)
        {
            double k = RhinoMath.UnitScale(lengthUnits, UnitSystem.Millimeters);
            OffsetMm = new Point2d(x * k, y * k);
        }
        public Point2d OffsetMm { get; private set; }
        public bool RasterMode { get; set; }
        public ColorMode OutputColor { get; set; } = ColorMode.DisplayColor;
        public bool UsePrintWidths { get; set; }
        public bool DrawGrid { get; set; }
        public bool DrawAxis { get; set; }
        public bool DrawBackground { get; set; }
        public bool DrawMargins { get; set; }
        public bool DrawLockedObjects { get; set; } = true;
        public bool DrawClippingPlanes { get; set; }
        public bool MatchLinetypePatternDefinition { get; set; }
        public void Dispose() { }
    }

    public static class ViewCapture
    {
        /// <summary>The stand-in host has no printers: nothing is sent and the answer is false.</summary>
        public static bool SendToPrinter(string printerName, ViewCaptureSettings[] settings, int copies)
        {
            RhinoApp.WriteLine("Printer \"" + printerName + "\" not found: the stand-in host has no printers; nothing was printed.");
            return false;
        }
    }
}
