/*
 * Stand-in for the host API's display (Rhino.Display): views with a parallel top viewport and
 * display conduits. Nothing is drawn; conduits keep their Enabled state.
 */
using System;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle { Simple = 1, ControlPoint = 2, ActivePoint = 3, X = 4, Circle = 5 }

    public class RhinoViewport
    {
        internal RhinoViewport(string name) { Name = name; }
        public string Name { get; set; }
        public bool IsParallelProjection => true;
        public bool IsPerspectiveProjection => false;
        public Vector3d CameraX => Vector3d.XAxis;
        public Vector3d CameraY => Vector3d.YAxis;
        public Vector3d CameraZ => Vector3d.ZAxis;
        public Vector3d CameraDirection => -Vector3d.ZAxis;
        /// <summary>Pixels per model unit at a point: the stand-in's top view shows 1 unit as 1 pixel.</summary>
        public bool GetWorldToScreenScale(Point3d p, out double pixelsPerUnit) { pixelsPerUnit = 1; return true; }
        public Plane ConstructionPlane() => Plane.WorldXY;
        public Plane GetConstructionPlane() => Plane.WorldXY;
        public Transform GetTransform(DocObjects.CoordinateSystem from, DocObjects.CoordinateSystem to) => Transform.Identity;
        public Size Size => new Size(1000, 800);
        public Rectangle Bounds => new Rectangle(0, 0, 1000, 800);
        public BoundingBox LastZoom { get; private set; } = BoundingBox.Empty;
        public bool ZoomBoundingBox(BoundingBox box) { LastZoom = box; return box.IsValid; }
        public bool ZoomExtents() => true;
    }

    public class RhinoView
    {
        internal RhinoView(string name) { MainViewport = new RhinoViewport(name); ActiveViewport = MainViewport; }
        public RhinoViewport MainViewport { get; }
        public RhinoViewport ActiveViewport { get; }
        public Guid ActiveViewportID => Guid.Empty;
        public RhinoDoc Document => RhinoDoc.ActiveDoc;
        public void Redraw() { }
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
        public void DrawBox(BoundingBox box, Color c) { }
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
        protected virtual void PreDrawObjects(DrawEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        protected virtual void DrawOverlay(DrawEventArgs e) { }
    }
}

namespace Rhino.DocObjects
{
    public enum CoordinateSystem { World = 0, Camera = 1, Clip = 2, Screen = 3 }
}
// SCAFFOLD ONLY
namespace Rhino.Display { public class DisplayMaterial {} public class ViewCaptureSettings {} }
