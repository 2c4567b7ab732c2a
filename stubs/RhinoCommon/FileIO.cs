/*
 * Stand-in for the host API's file writers (Rhino.FileIO) and the option dictionary they take
 * (Rhino.Collections.ArchivableDictionary). Write options keep what the caller sets; the document
 * writes the file (RhinoDoc). The stand-in cannot render, so FilePdf writes no PDF: its file is
 * plain text that says so on its first line and lists, page by page, the capture settings and
 * the document's objects inside each page's window (as _List shows them). DxfR12 writes what the
 * host's _-Export writes for a .dxf name: the curves as DXF R12 entities (LINE, ARC, CIRCLE in
 * planes parallel to XY, POLYLINE/VERTEX for polylines and, sampled, for every other curve) on
 * their layers' names, with the extents in the header; other objects are left out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public class FileWriteOptions
    {
        public bool WriteSelectedObjectsOnly { get; set; }
        public bool IncludeRenderMeshes { get; set; } = true;
        public bool IncludePreviewImage { get; set; } = true;
        public bool IncludeBitmapTable { get; set; } = true;
        public bool IncludeHistory { get; set; } = true;
        public bool SuppressDialogBoxes { get; set; }
        public bool SuppressAllInput { get; set; }
        public bool UpdateDocumentPath { get; set; } = true;
        public int FileVersion { get; set; } = 8;
    }

    public class FileAiWriteOptions
    {
        public bool PreserveModelScale { get; set; }
        public double RhinoScale { get; set; } = 1.0;
        public double AIScale { get; set; } = 1.0;
        public bool ExportViewBoundary { get; set; }
        public bool ExportHatchesAsSolidFills { get; set; }
        public bool OrderLayers { get; set; }
        public bool UseCMYK { get; set; }
        /// <summary>The options by name, as the exporter reads them.</summary>
        public Collections.ArchivableDictionary ToDictionary()
        {
            var d = new Collections.ArchivableDictionary();
            d.Set("PreserveModelScale", PreserveModelScale); d.Set("RhinoScale", RhinoScale); d.Set("AIScale", AIScale);
            d.Set("ExportViewBoundary", ExportViewBoundary); d.Set("ExportHatchesAsSolidFills", ExportHatchesAsSolidFills);
            d.Set("OrderLayers", OrderLayers); d.Set("UseCMYK", UseCMYK);
            return d;
        }
    }

    /// <summary>Pages from capture settings, written as the plain-text report described at the top of this file.</summary>
    public class FilePdf
    {
        readonly List<ViewCaptureSettings> _pages = new List<ViewCaptureSettings>();
        FilePdf() { }
        public static FilePdf Create() => new FilePdf();
        public int AddPage(ViewCaptureSettings settings) { _pages.Add(settings); return _pages.Count - 1; }

        public void Write(string filename)
        {
            string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
            string P(Point3d p) => F(p.X) + "," + F(p.Y) + "," + F(p.Z);
            var sb = new StringBuilder();
            sb.AppendLine("NOT A PDF: written by the stand-in host, which cannot render views. Pages, their capture settings and the objects in each page's window follow.");
            for (int i = 0; i < _pages.Count; i++)
            {
                var s = _pages[i];
                // A resolution of 0 or less gives 0 mm sizes; at 300 dpi a width of 2480 dots
                // comes to 2480 × 25.4 / 300 ≈ 209.97 mm.
                double mmPerDot = s.Resolution > 0 ? 25.4 / s.Resolution : 0;
                sb.AppendLine("page " + (i + 1) + ": " + s.MediaSize.Width + "x" + s.MediaSize.Height + " dots at " + F(s.Resolution) + " dpi = "
                    + F(s.MediaSize.Width * mmPerDot) + "x" + F(s.MediaSize.Height * mmPerDot) + " mm");
                sb.AppendLine("  margins(mm)=" + string.Join(",", s.MarginsMm.Select(F)) + " area=" + s.ViewArea
                    + " window=" + (s.WindowCorner1.IsValid ? P(s.WindowCorner1) + ".." + P(s.WindowCorner2) : "-")
                    + " scale=" + (s.ScaleToFit ? "fit" : F(s.ModelScale)) + " anchor=" + s.OffsetAnchor + " offset(mm)=" + F(s.OffsetMm.X) + "," + F(s.OffsetMm.Y)
                    + " color=" + s.OutputColor + " raster=" + s.RasterMode + " printwidths=" + s.UsePrintWidths);
                var doc = s.Document ?? RhinoDoc.ActiveDoc;
                if (doc == null || !s.WindowCorner1.IsValid) continue;
                var win = new BoundingBox(new[] { s.WindowCorner1, s.WindowCorner2 });
                foreach (var o in doc.Objects)
                {
                    var b = o.Geometry.GetBoundingBox(true);
                    // An object is listed only when its box lies wholly inside the window in X and
                    // Y; Z is not compared.
                    if (b.IsValid && b.Min.X >= win.Min.X && b.Max.X <= win.Max.X && b.Min.Y >= win.Min.Y && b.Max.Y <= win.Max.Y)
                        sb.AppendLine("  " + Runtime.HostCommandLine.Describe(o, doc));
                }
            }
            File.WriteAllText(filename, sb.ToString(), new UTF8Encoding(false));
        }
    }
}

namespace Rhino.FileIO
{
    internal static class DxfR12
    {
        public static bool Write(string path, IEnumerable<DocObjects.RhinoObject> objs, RhinoDoc doc)
        {
            var e = new StringBuilder(); var box = BoundingBox.Empty;
            void G(int code, object v) => e.Append(code).Append('\n').Append(v is double x ? x.ToString("R", CultureInfo.InvariantCulture) : v).Append('\n');
            void P(int code, Point3d p) { G(code, p.X); G(code + 10, p.Y); G(code + 20, p.Z); }
            double Deg(Vector3d v) { double a = Math.Atan2(v.Y, v.X) * 180 / Math.PI; return a < 0 ? a + 360 : a; }
            foreach (var o in objs)
            {
                if (!(o.Geometry is Curve c)) continue;
                box.Union(c.GetBoundingBox(true));
                string layer = doc.Layers.FindIndex(o.Attributes.LayerIndex)?.Name ?? "0";
                double nz = c is ArcCurve ac ? ac.Arc.Plane.ZAxis.Z : 0;
                if (c is LineCurve) { G(0, "LINE"); G(8, layer); P(10, c.PointAtStart); P(11, c.PointAtEnd); }
                else if (Math.Abs(Math.Abs(nz) - 1) < 1e-9)
                {
                    var a = ((ArcCurve)c).Arc;
                    G(0, a.IsCircle ? "CIRCLE" : "ARC"); G(8, layer); P(10, a.Center); G(40, a.Radius);
                    if (a.IsCircle) continue;
                    var s = Deg(c.PointAtStart - a.Center); var t = Deg(c.PointAtEnd - a.Center);
                    G(50, nz > 0 ? s : t); G(51, nz > 0 ? t : s);
                }
                else
                {
                    var pts = c.Sample().ToList();
                    if (c.IsClosed && pts.Count > 2) pts.RemoveAt(pts.Count - 1);
                    bool flat = pts.All(q => Math.Abs(q.Z - pts[0].Z) < 1e-9);
                    G(0, "POLYLINE"); G(8, layer); G(66, 1); G(70, (c.IsClosed ? 1 : 0) | (flat ? 0 : 8)); P(10, new Point3d(0, 0, flat ? pts[0].Z : 0));
                    foreach (var q in pts) { G(0, "VERTEX"); G(8, layer); P(10, q); G(70, flat ? 0 : 32); }
                    G(0, "SEQEND"); G(8, layer);
                }
            }
            if (!box.IsValid) box = new BoundingBox(Point3d.Origin, Point3d.Origin);
            var h = e; e = new StringBuilder();
            G(0, "SECTION"); G(2, "HEADER"); G(9, "$ACADVER"); G(1, "AC1009"); G(9, "$EXTMIN"); P(10, box.Min); G(9, "$EXTMAX"); P(10, box.Max);
            G(0, "ENDSEC"); G(0, "SECTION"); G(2, "ENTITIES"); e.Append(h); G(0, "ENDSEC"); G(0, "EOF");
            try { File.WriteAllText(path, e.ToString(), new UTF8Encoding(false)); return true; }
            catch (Exception) { return false; }
        }
    }
}

namespace Rhino.Collections
{
    /// <summary>Named values (options handed to writers and exporters).</summary>
    public class ArchivableDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        readonly Dictionary<string, object> _v = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public int Count => _v.Count;
        public IEnumerable<string> Keys => _v.Keys;
        public object this[string key] { get => _v.TryGetValue(key, out var o) ? o : null; set => _v[key] = value; }
        public bool ContainsKey(string key) => _v.ContainsKey(key);
        public bool TryGetValue(string key, out object value) => _v.TryGetValue(key, out value);
        public bool Set(string key, bool value) { _v[key] = value; return true; }
        public bool Set(string key, double value) { _v[key] = value; return true; }
        public bool Set(string key, int value) { _v[key] = value; return true; }
        public bool Set(string key, string value) { _v[key] = value; return true; }
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _v.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
