/*
 * Stand-in for the host API's file writers (Rhino.FileIO) and the option dictionary they take
 * (Rhino.Collections.ArchivableDictionary). Write options keep what the caller sets; the document
 * writes the file (RhinoDoc). The stand-in cannot render, so FilePdf writes no PDF: its file is
 * plain text that says so on its first line and lists, page by page, the capture settings and
 * the document's objects inside each page's window (as _List shows them).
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
                    if (b.IsValid && b.Min.X >= win.Min.X && b.Max.X <= win.Max.X && b.Min.Y >= win.Min.Y && b.Max.Y <= win.Max.Y)
                        sb.AppendLine("  " + Runtime.HostCommandLine.Describe(o, doc));
                }
            }
            File.WriteAllText(filename, sb.ToString(), new UTF8Encoding(false));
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
