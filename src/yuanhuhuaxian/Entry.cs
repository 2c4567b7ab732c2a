/*
 * Draws short helper lines from both ends of every arc on a chosen source layer, each along the
 * radius and pointing into the shape the arc belongs to, onto a target layer that is created if
 * missing. Run lists the layers, loads remembered settings, loads the native dialog library and
 * passes the values to the dialog through ArcHelperIO. Only a dialog result of 0 goes on to
 * collect arcs, join the source layer's curves into closed loops and add the lines inside one undo
 * record. InwardRadial picks each direction by testing probe points against those loops, or else
 * by the centre of the chosen arcs. ArcHelperSettings keeps the choices in a four-line text file
 * between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input.Custom;

namespace Acute.Cmd.yuanhuhuaxian {
  static class Entry {
    public static void Run() {
            // 绘制弧线的垂直辅助线
            // 获取当前Rhino文档
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                RhinoApp.WriteLine("未找到当前 Rhino 文档。");
                return;
            }

            // 获取文档中的所有图层名称
            var layerNames = doc.Layers
                .Where(l => !l.IsDeleted)
                .Select(l => l.FullPath)
                .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // 查找指定图层中的弧线
            List<RhinoObject> FindArcObjectsOnLayer(RhinoDoc doc, int sourceLayerIndex)
            {
                var result = new List<RhinoObject>();
                foreach (var obj in doc.Objects)
                {
                    if (obj == null || obj.IsDeleted)
                        continue;
                    if (obj.Attributes.LayerIndex != sourceLayerIndex)
                        continue;

                    var crv = obj.Geometry as Curve;
                    Arc arc;
                    if (crv != null && crv.TryGetArc(out arc))
                        result.Add(obj);
                }
                return result;
            }

            // Asks for one or more curves, with group selection allowed. Picks from other layers
            // and non-arc curves are dropped without notice, and a cancelled pick gives an empty
            // list, which Run reports as no arcs found.
            List<RhinoObject> PickArcObjectsOnLayer(RhinoDoc doc, int sourceLayerIndex, string sourceLayerName)
            {
                var result = new List<RhinoObject>();
                var go = new GetObject();
                go.SetCommandPrompt("选择要处理的弧线，只会处理图层: " + sourceLayerName);
                go.GeometryFilter = ObjectType.Curve;
                go.GroupSelect = true;
                go.SubObjectSelect = false;
                if (go.GetMultiple(1, 0) != Rhino.Input.GetResult.Object)
                    return result;

                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var obj = go.Object(i).Object();
                    if (obj == null || obj.Attributes.LayerIndex != sourceLayerIndex)
                        continue;

                    var crv = obj.Geometry as Curve;
                    Arc arc;
                    if (crv != null && crv.TryGetArc(out arc))
                    {
                        result.Add(obj);
                    }
                }
                return result;
            }

            // Returns the unit radial direction at an arc end that points into the enclosing
            // outline. Starting from the end-to-centre vector, each loop that passes within
            // maxDist of the end point is tested with points one probe step toward and away from
            // the centre, and the first side found inside wins. With no deciding loop the vector
            // is flipped when it points away from fallbackCenter. A zero vector is returned when
            // the end point sits on the centre.
            Vector3d InwardRadial(Arc arc, Point3d at, List<Curve> loops, Point3d fallbackCenter, double tol, double length)
            {
                Vector3d inward = arc.Center - at;
                if (!inward.Unitize())
                    return Vector3d.Zero;

                // The probe step scales with the shorter of radius and line length but never drops
                // below ten tolerances, so Contains sees a point clearly off the outline. Example:
                // tolerance 0.01, radius 50, length 10 gives max(0.1, 10 * 0.05) = 0.5.
                double probe = Math.Max(tol * 10.0, Math.Min(arc.Radius, length) * 0.05);
                // Because probe is already at least ten tolerances, this always equals probe, so
                // only loops passing through or very near the end point are considered.
                double maxDist = Math.Max(tol * 10.0, probe);
                foreach (var loop in loops)
                {
                    double t;
                    if (!loop.ClosestPoint(at, out t, maxDist))
                        continue;

                    Plane plane;
                    // Contains needs a plane; a loop that is not planar within tolerance is tested
                    // in the arc's own plane instead.
                    if (!loop.TryGetPlane(out plane, tol))
                        plane = arc.Plane;

                    PointContainment inC = loop.Contains(at + inward * probe, plane, tol);
                    if (inC == PointContainment.Inside)
                        return inward;

                    PointContainment outC = loop.Contains(at - inward * probe, plane, tol);
                    if (outC == PointContainment.Inside)
                        return -inward;
                }

                // A negative dot product means the radial vector points away from the selection
                // centre, so it is reversed.
                Vector3d toCenter = fallbackCenter - at;
                return (inward * toCenter < 0.0) ? -inward : inward;
            }

            // Joins every valid curve on the source layer, the arcs and any straight sides, at
            // twice the model tolerance and keeps only closed results. An outline with a gap gives
            // no loop, so its arcs fall back to the selection centre.
            List<Curve> BuildClosedLoops(RhinoDoc doc, int layerIndex)
            {
                var raw = new List<Curve>();
                foreach (var obj in doc.Objects)
                {
                    if (obj == null || obj.IsDeleted)
                        continue;
                    if (obj.Attributes.LayerIndex != layerIndex)
                        continue;

                    var crv = obj.Geometry as Curve;
                    if (crv != null && crv.IsValid)
                        raw.Add(crv);
                }

                var loops = new List<Curve>();
                if (raw.Count == 0)
                    return loops;

                var joined = Curve.JoinCurves(raw, doc.ModelAbsoluteTolerance * 2.0);
                if (joined == null)
                    return loops;
                foreach (var curve in joined)
                {
                    if (curve != null && curve.IsClosed)
                        loops.Add(curve);
                }
                return loops;
            }

            // Centre of the union of the chosen arcs' bounding boxes, used as the fallback
            // direction target; the world origin when no box is valid.
            Point3d SelectionCenter(List<RhinoObject> objs)
            {
                BoundingBox bbox = BoundingBox.Empty;
                foreach (var obj in objs)
                {
                    if (obj == null || obj.Geometry == null)
                        continue;
                    var b = obj.Geometry.GetBoundingBox(true);
                    if (b.IsValid)
                        bbox.Union(b);
                }
                return bbox.IsValid ? bbox.Center : Point3d.Origin;
            }

            // Adds one line of the given length from the end point along the direction and returns
            // 1 on success or 0 otherwise, so Run can sum created lines. A zero direction from
            // InwardRadial fails Unitize and adds nothing.
            int AddHelperLine(RhinoDoc doc, Point3d from, Vector3d dir, double length, ObjectAttributes attr)
            {
                if (!dir.Unitize())
                    return 0;
                var seg = new Line(from, from + dir * length);
                return (doc.Objects.AddLine(seg, attr) != Guid.Empty) ? 1 : 0;
            }

            // This check must come before settings loading, which falls back to the first layer
            // name and needs a non-empty list.
            if (layerNames.Count == 0)
            {
                RhinoApp.WriteLine("当前文件没有可用图层。");
                return;
            }

            ArcHelperSettings settings = ArcHelperSettings.Load(doc, layerNames);

            // The native library is loaded from a full path before the first dialog call, because
            // the import names the DLL without a folder.
            string dllErr;
            if (!ArcHelperNative.EnsureLoaded(out dllErr))
            {
                Rhino.UI.Dialogs.ShowMessage(dllErr, "圆弧辅助线");
                return;
            }

            // Current settings seed the dialog; null layer names become empty strings so both
            // fixed-size buffers always receive a value.
            var io = new ArcHelperNative.ArcHelperIO();
            io.lineLength = settings.LineLength;
            io.processWholeLayer = settings.ProcessWholeLayer ? 1 : 0;
            io.sourceLayer = settings.SourceLayer ?? "";
            io.targetLayer = settings.TargetLayer ?? "";

            string tsv = string.Join("\t", layerNames);
            int dialogResult;
            try
            {
                // The dialog edits io in place through the ref struct and returns a code; any
                // exception from the call ends the command with a message box.
                dialogResult = ArcHelperNative.ShowArcHelperDialog(ref io, tsv);
            }
            catch (Exception ex)
            {
                Rhino.UI.Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "圆弧辅助线");
                return;
            }

            // Result 1 stores only a non-empty source, non-empty target and positive length, then
            // the check below ends the command without drawing. Any result other than 0 or 1 ends
            // it without saving.
            if (dialogResult == 1)
            {
                if (!String.IsNullOrWhiteSpace(io.sourceLayer))
                    settings.SourceLayer = io.sourceLayer;
                if (!String.IsNullOrWhiteSpace(io.targetLayer))
                    settings.TargetLayer = io.targetLayer.Trim();
                if (io.lineLength > 0)
                    settings.LineLength = io.lineLength;
                settings.ProcessWholeLayer = io.processWholeLayer != 0;
                settings.Save();
            }

            if (dialogResult != 0)
                return;

            // For result 0 the dialog values are taken as given, including an empty source or a
            // non-positive length, with only the target name trimmed.
            settings.SourceLayer = io.sourceLayer;
            settings.TargetLayer = (io.targetLayer ?? "").Trim();
            settings.LineLength = io.lineLength;
            settings.ProcessWholeLayer = io.processWholeLayer != 0;
            settings.Save();

            // A source name that matches no layer path, an empty one for example, stops the
            // command here before anything is added.
            int sourceLayerIndex = doc.Layers.FindByFullPath(settings.SourceLayer, -1);
            if (sourceLayerIndex < 0)
            {
                RhinoApp.WriteLine("处理图层不存在: " + settings.SourceLayer);
                return;
            }

            List<RhinoObject> targetObjects = settings.ProcessWholeLayer
                ? FindArcObjectsOnLayer(doc, sourceLayerIndex)
                : PickArcObjectsOnLayer(doc, sourceLayerIndex, settings.SourceLayer);
            if (targetObjects.Count == 0)
            {
                RhinoApp.WriteLine("没有找到符合条件的弧线。处理图层: " + settings.SourceLayer);
                return;
            }

            // Everything added below forms one undo step; a zero record id means none was opened,
            // so the finally block skips ending it.
            uint undoRecord = doc.BeginUndoRecord("圆弧辅助线生成");
            int created = 0;
            try
            {
                // Redraw stays off while lines are added and is restored in finally, including on
                // the early return when the target layer cannot be made.
                doc.Views.RedrawEnabled = false;

                int destLayerIndex = doc.Layers.FindByFullPath(settings.TargetLayer, -1);
                if (destLayerIndex < 0)
                {
                    // A missing target layer is added with the whole setting text as its name and
                    // a black colour.
                    Layer newLayer = new Layer { Name = settings.TargetLayer, Color = System.Drawing.Color.Black };
                    destLayerIndex = doc.Layers.Add(newLayer);
                }
                if (destLayerIndex < 0)
                {
                    RhinoApp.WriteLine("无法创建或找到生成线图层: " + settings.TargetLayer);
                    return;
                }

                var attr = new ObjectAttributes { LayerIndex = destLayerIndex };
                // Loops come from the whole source layer, not only the picked arcs, so straight
                // sides drawn on the same layer help close the outlines.
                var loops = BuildClosedLoops(doc, sourceLayerIndex);
                Point3d selectionCenter = SelectionCenter(targetObjects);
                if (loops.Count == 0)
                    RhinoApp.WriteLine("圆弧辅助线：处理图层上拼不出闭合轮廓，方向改按整体重心估计。轮廓不闭合、或直线段和弧不在同一图层时，可能有个别线画反。");
                double tol = doc.ModelAbsoluteTolerance;

                // Each arc adds up to two lines, one per end, with each direction found on its
                // own, so five arcs give at most ten lines.
                foreach (var obj in targetObjects)
                {
                    var crv = obj.Geometry as Curve;
                    Arc arc;
                    if (crv == null || !crv.TryGetArc(out arc))
                        continue;

                    Vector3d dirStart = InwardRadial(arc, arc.StartPoint, loops, selectionCenter, tol, settings.LineLength);
                    Vector3d dirEnd = InwardRadial(arc, arc.EndPoint, loops, selectionCenter, tol, settings.LineLength);
                    created += AddHelperLine(doc, arc.StartPoint, dirStart, settings.LineLength, attr);
                    created += AddHelperLine(doc, arc.EndPoint, dirEnd, settings.LineLength, attr);
                }
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
                if (undoRecord != 0)
                    doc.EndUndoRecord(undoRecord);
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine("完成: 处理图层 '" + settings.SourceLayer + "'，生成 " + created + " 条线到图层 '" + settings.TargetLayer + "'。可用 Ctrl+Z 撤销。");
    }
  }

  // ---------- 设置类：跨图层运行也能记住设定 ----------
  public class ArcHelperSettings {
    /// <summary>
    /// The path is static, so every document and every run share one settings file under the user
    /// profile.
    /// </summary>
    private static readonly string SettingsPath = Acute.Cmd._AcuteIni.AcuteIni.FromUserProfile(".rhino_arc_helper_settings.txt");

    /// <summary>
    /// These defaults remain when the file is absent or a line fails to parse.
    /// </summary>
    public string SourceLayer { get; set; } = "";
    public string TargetLayer { get; set; } = "10mm_Lines";
    public double LineLength { get; set; } = 10.0;
    public bool ProcessWholeLayer { get; set; } = true;

    /// <summary>
    /// The source defaults to the current layer, or to the first listed layer when there is none.
    /// The file's lines then override in order: source layer, only if still in the list; target
    /// layer; a positive length; the whole-layer flag. Read errors are swallowed and the defaults
    /// kept. The final check forces the source to the first listed layer if it is still unknown.
    /// </summary>
    public static ArcHelperSettings Load(Rhino.RhinoDoc doc, List<string> layers) {
        var s = new ArcHelperSettings();
        var cur = doc.Layers.CurrentLayer;
        s.SourceLayer = cur != null ? cur.FullPath : layers[0];
        try {
            if (System.IO.File.Exists(SettingsPath)) {
                var lines = System.IO.File.ReadAllLines(SettingsPath);
                if (lines.Length > 0 && layers.Contains(lines[0])) s.SourceLayer = lines[0];
                if (lines.Length > 1 && !String.IsNullOrWhiteSpace(lines[1])) s.TargetLayer = lines[1];
                double len;
                // A zero, negative or unparseable length keeps the default of 10.
                if (lines.Length > 2 && double.TryParse(lines[2], out len) && len > 0) s.LineLength = len;
                bool whole;
                if (lines.Length > 3 && bool.TryParse(lines[3], out whole)) s.ProcessWholeLayer = whole;
            }
        } catch {}
        if (!layers.Contains(s.SourceLayer)) s.SourceLayer = layers[0];
        return s;
    }

    /// <summary>
    /// Writes the four values in the order Load reads them, with number and flag as ToString text
    /// that Load's TryParse reads back; write failures are ignored.
    /// </summary>
    public void Save() {
        try {
            System.IO.File.WriteAllLines(SettingsPath, new string[] {
                SourceLayer ?? "", TargetLayer ?? "",
                LineLength.ToString(), ProcessWholeLayer.ToString()
            });
        } catch {}
    }
  }

  // ---------- P/Invoke ----------
  public static class ArcHelperNative {
    /// <summary>
    /// Set after the first successful load, so later runs in the same process skip probing.
    /// </summary>
    private static bool _loaded = false;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryW(string p);

    /// <summary>
    /// Tries folders in order: the ACUTERH_DIR environment variable, this assembly's folder and
    /// its AcuteRH subfolder, then a fixed set of install folders. The first folder where
    /// AcuteRHEngine.dll exists and LoadLibraryW succeeds wins. Once the module is in the process,
    /// the bare-name import of ShowArcHelperDialog binds to it. Per-folder exceptions are skipped,
    /// and if nothing loads, err carries the message shown by the caller.
    /// </summary>
    public static bool EnsureLoaded(out string err) {
        err = null;
        if (_loaded) return true;
        var probes = new List<string>();
        string env = System.Environment.GetEnvironmentVariable("ACUTERH_DIR");
        if (!String.IsNullOrEmpty(env)) probes.Add(env);
        try {
            string asmDir = System.IO.Path.GetDirectoryName(typeof(ArcHelperNative).Assembly.Location);
            if (!String.IsNullOrEmpty(asmDir)) { probes.Add(asmDir); probes.Add(System.IO.Path.Combine(asmDir, "AcuteRH")); }
        } catch {}
        probes.Add("E:\\AcuteRH\\bin");
        probes.Add("C:\\Acute\\Rhino\\bin");
        probes.Add("D:\\AcuteRH\\bin");
        probes.Add("E:\\Scripts\\AcuteRH\\bin");
        foreach (var dir in probes) {
            try {
                string dll = System.IO.Path.Combine(dir, "AcuteRHEngine.dll");
                if (System.IO.File.Exists(dll) && LoadLibraryW(dll) != IntPtr.Zero) {
                    _loaded = true;
                    return true;
                }
            } catch {}
        }
        err = "找不到 AcuteRHEngine.dll，无法打开参数面板。";
        return false;
    }

    /// <summary>
    /// Run reads the returned code as follows: 0 draws, 1 saves and stops, anything else stops.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("AcuteRHEngine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern int ShowArcHelperDialog(ref ArcHelperIO io, string layerNamesTsv);

    /// <summary>
    /// Sequential Unicode layout with two fixed 256-character string buffers, so field order and
    /// sizes must match the native side, and longer layer names cannot pass through whole.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public struct ArcHelperIO {
        public double lineLength;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 256)]
        public string sourceLayer;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 256)]
        public string targetLayer;
        /// <summary>
        /// An int rather than a bool, so the flag crosses the native boundary as a plain 0 or 1.
        /// </summary>
        public int processWholeLayer;
    }
  }
}
