/*
 * Edits picked open curves in the active Rhino document and loads the native engine that provides
 * the settings panel. CurveEditOps holds three actions. UnifyLength scales each curve about an
 * anchor, Extend lengthens or trims the ends that point along the ticked axes of the view's
 * construction plane, and NodeSplit replaces each curve with pieces cut at its segment and span
 * boundaries. Each action picks curves through PickCurves, wraps its edits in one undo record,
 * redraws, and prints a summary. CurveEditNative.EnsureLoaded loads the engine by full path so the
 * panel entry points, imported by bare DLL name, can bind to it. CurveEditIO carries the panel
 * settings that SaveConfig writes to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Acute.Cmd._AcuteIni;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;

namespace Acute.Cmd.CurveEdit
{
    /*
     * CurveEdit 命令脚本的 native 桥 (AcuteRHEngine.dll)。
     *   1) 设置面板  ShowCurveEditPanel(ref CurveEditIO io)
     *                -> 动作经 CurveEditPanelPoll 拉出
     *   2) 三个拍线动作
     *        UnifyLength(target, anchorMode)   : 统一长度;
     *        Extend(ext, vert, horz)            : 延伸;
     *        NodeSplit()                        : 节点拆分;
     *      anchorMode: 0=从起点 1=居中 2=从终点
     */

    public static class CurveEditOps
    {
        /// <summary>
        /// Settings file path, resolved once when the class is first used.
        /// </summary>
        public static readonly string ConfigPath =
            AcuteIni.PathOf("RhinoCurveEditConfig.txt");

        /// <summary>
        /// Writes one value per line in a fixed order: length, anchor mode, extension, vertical
        /// flag, horizontal flag. The two flags are stored as True/False, with any nonzero int
        /// counting as true. Write errors are swallowed, so a failed save leaves the old file
        /// unchanged or absent with no message.
        /// </summary>
        public static void SaveConfig(CurveEditNative.CurveEditIO io)
        {
            try
            {
                File.WriteAllLines(ConfigPath, new[]
                {
                    io.len.ToString(),
                    io.anchor.ToString(),
                    io.ext.ToString(),
                    (io.vert != 0).ToString(),
                    (io.horz != 0).ToString()
                });
            }
            catch { }
        }

        /// <summary>
        /// Returns the picked curves, or null when the pick is cancelled or yields no usable curve,
        /// so callers only need a null check.
        /// </summary>
        private static List<ObjRef> PickCurves(string prompt)
        {
            var go = new GetObject();
            go.SetCommandPrompt(prompt);
            go.GeometryFilter = ObjectType.Curve;
            // Curves selected before the command runs are accepted, and selecting more afterwards
            // keeps them.
            go.EnablePreSelect(true, true);
            go.EnableClearObjectsOnEntry(false);
            go.DeselectAllBeforePostSelect = false;
            go.SubObjectSelect = false;
            // At least one object is required, and a maximum of 0 leaves the count open.
            GetResult res = go.GetMultiple(1, 0);
            if (res != GetResult.Object) return null;
            // Drops references whose curve geometry cannot be read.
            List<ObjRef> list = go.Objects().Where(o => o != null && o.Curve() != null).ToList();
            return (list.Count > 0) ? list : null;
        }

        /// <summary>
        /// 已选中开放曲线的长度。没选中的/都是闭合曲线就回 0。
        /// </summary>
        public static double MeasureFirstOpenSelected()
        {
            // Walks the current selection and returns the first open curve longer than zero
            // tolerance. The selection order decides which curve's length is shown, and any
            // exception also gives 0.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return 0.0;
            try
            {
                foreach (RhinoObject ro in doc.Objects.GetSelectedObjects(false, false))
                {
                    var crv = ro?.Geometry as Curve;
                    if (crv == null || crv.IsClosed) continue;
                    double len = crv.GetLength();
                    if (len > RhinoMath.ZeroTolerance) return len;
                }
            }
            catch { }
            return 0.0;
        }

        /// <summary>
        /// Scales each open curve uniformly about an anchor point by target/length. A uniform scale
        /// multiplies arc length by the same factor, so a curve of length 8 with a target of 10
        /// gets a factor of 1.25 and ends at length 10 with its anchor fixed. The shape scales in
        /// every direction, not only along the curve.
        /// </summary>
        public static void UnifyLength(double target, int anchorMode)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            if (target <= 0.0) { RhinoApp.WriteLine("曲线编辑：线长要大于 0。"); return; }
            // Out-of-range modes fall back to 0, which anchors at the start point.
            if (anchorMode < 0 || anchorMode > 2) anchorMode = 0;
            List<ObjRef> picked = PickCurves("选择要统一长度的曲线 (只处理开放曲线)");
            if (picked == null) return;
            // The undo record is closed in finally, so a throw partway still leaves the edits done
            // so far as one undoable step.
            uint undo = doc.BeginUndoRecord("统一线长");
            int changed = 0, skippedClosed = 0, failed = 0;
            try
            {
                foreach (ObjRef objRef in picked)
                {
                    Curve crv = objRef.Curve();
                    if (crv == null) continue;
                    if (crv.IsClosed) { skippedClosed++; continue; }
                    double len = crv.GetLength();
                    // Zero-length curves are skipped silently and are not counted as failed.
                    if (len <= RhinoMath.ZeroTolerance) continue;
                    double scale = target / len;
                    // A curve already at the target length counts as changed but is not
                    // transformed.
                    if (Math.Abs(scale - 1.0) < 1e-12) { changed++; continue; }
                    Point3d anchor;
                    // Mode 1 uses the midpoint by arc length, not by parameter.
                    if (anchorMode == 1) anchor = crv.PointAtNormalizedLength(0.5);
                    else if (anchorMode == 2) anchor = crv.PointAtEnd;
                    else anchor = crv.PointAtStart;
                    Transform xf = Transform.Scale(anchor, scale);
                    // With deleteOriginal set, Transform replaces the object and returns the new
                    // id; an empty id is counted as a failure.
                    if (doc.Objects.Transform(objRef.ObjectId, xf, true) != Guid.Empty) changed++;
                    else failed++;
                }
            }
            finally { doc.EndUndoRecord(undo); }
            doc.Views.Redraw();
            // The all-closed message takes priority, so it only shows when nothing changed.
            if (changed == 0 && skippedClosed > 0) { RhinoApp.WriteLine("曲线编辑：选中的都是闭合曲线，统一长度只处理开放的线。"); return; }
            if (changed == 0) { RhinoApp.WriteLine("曲线编辑：没有可改长度的线。"); return; }
            string summary = string.Format("曲线编辑：统一长度完成，{0} 条线 → {1:0.###}", changed, target);
            if (skippedClosed > 0) summary += string.Format("，跳过闭合曲线 {0} 条", skippedClosed);
            if (failed > 0) summary += string.Format("，失败 {0} 条", failed);
            RhinoApp.WriteLine(summary + "。");
        }

        /// <summary>
        /// Moves each wanted end by |ext| along the curve. A positive value adds a straight line
        /// along the end tangent, and a negative value trims that much arc length away. Ends are
        /// chosen by EndWanted against the active view's construction plane, which falls back to
        /// world XY when no view is available.
        /// </summary>
        public static void Extend(double ext, bool vert, bool horz)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            if (!vert && !horz) { RhinoApp.WriteLine("曲线编辑：请勾选「上下」或「左右」。"); return; }
            if (Math.Abs(ext) < RhinoMath.ZeroTolerance) { RhinoApp.WriteLine("曲线编辑：延长值是 0，没什么可延的。"); return; }
            Plane cp = Plane.WorldXY;
            try
            {
                RhinoViewport vp = doc.Views.ActiveView?.ActiveViewport;
                if (vp != null) cp = vp.ConstructionPlane();
            }
            catch { }
            List<ObjRef> picked = PickCurves("选择要延伸的曲线 (只处理开放曲线)");
            if (picked == null) return;
            uint undo = doc.BeginUndoRecord((ext >= 0.0) ? "延伸曲线" : "缩短曲线");
            int changedEnds = 0, changedCurves = 0, skippedClosed = 0, skippedShort = 0;
            try
            {
                foreach (ObjRef objRef in picked)
                {
                    Curve crv = objRef.Curve();
                    if (crv == null) continue;
                    if (crv.IsClosed) { skippedClosed++; continue; }
                    double len0 = crv.GetLength();
                    if (len0 <= RhinoMath.ZeroTolerance) continue;
                    // The start tangent points into the curve, so it is negated to point outward
                    // like the end tangent.
                    Vector3d startOut = -crv.TangentAtStart;
                    Vector3d endOut = crv.TangentAtEnd;
                    bool doStart = EndWanted(startOut, cp, vert, horz);
                    bool doEnd = EndWanted(endOut, cp, vert, horz);
                    if (!doStart && !doEnd) continue;
                    // Edits work on a copy, and the document object is only touched through
                    // Replace at the end.
                    Curve nc = crv.DuplicateCurve();
                    if (nc == null) continue;
                    int thisEnds = 0;
                    if (ext > 0.0)
                    {
                        // Start and end are extended one after the other on the same copy, and a
                        // failed extension just leaves that end alone.
                        if (doStart) { Curve t = nc.Extend(CurveEnd.Start, ext, CurveExtensionStyle.Line); if (t != null) { nc = t; thisEnds++; } }
                        if (doEnd) { Curve t = nc.Extend(CurveEnd.End, ext, CurveExtensionStyle.Line); if (t != null) { nc = t; thisEnds++; } }
                    }
                    else
                    {
                        double cut = -ext;
                        // Checks the whole cut against the original length before touching either
                        // end. Length 5 with a cut of 3 at both ends gives 6 ≥ 5, so the curve is
                        // skipped. The end trim then runs on the already shortened copy, whose
                        // length still exceeds the cut.
                        double total = (doStart && doEnd) ? (cut * 2.0) : cut;
                        if (total >= len0 - RhinoMath.SqrtEpsilon) { skippedShort++; continue; }
                        if (doStart)
                        {
                            Curve t = ShortenEnd(nc, true, cut);
                            if (t != null) { nc = t; thisEnds++; }
                        }
                        if (doEnd)
                        {
                            Curve t = ShortenEnd(nc, false, cut);
                            if (t != null) { nc = t; thisEnds++; }
                        }
                    }
                    // Curves where no end changed are left out of the counts and are not replaced.
                    if (thisEnds == 0) continue;
                    // Counts only when the replace succeeds; a failed replace is not reported
                    // separately.
                    if (doc.Objects.Replace(objRef, nc)) { changedEnds += thisEnds; changedCurves++; }
                }
            }
            finally { doc.EndUndoRecord(undo); }
            doc.Views.Redraw();
            // When nothing changed, the closed-curve reason is reported first, then the too-short
            // reason, then the direction reason.
            if (changedEnds == 0 && skippedClosed > 0) { RhinoApp.WriteLine("曲线编辑：选中的都是闭合曲线，延伸只处理开放的线。"); return; }
            if (changedEnds == 0 && skippedShort > 0) { RhinoApp.WriteLine("曲线编辑：要缩的量比线本身还长，没动。"); return; }
            if (changedEnds == 0) { RhinoApp.WriteLine("曲线编辑：没有符合方向的端点可延伸。"); return; }
            string verb = (ext >= 0.0) ? "延伸" : "缩短";
            string summary = string.Format("曲线编辑：{0}完成，{1} 条线的 {2} 个端点各走 {3:0.###}", verb, changedCurves, changedEnds, Math.Abs(ext));
            if (skippedClosed > 0) summary += string.Format("，跳过闭合曲线 {0} 条", skippedClosed);
            if (skippedShort > 0) summary += string.Format("，{0} 条太短跳过", skippedShort);
            RhinoApp.WriteLine(summary + "。");
        }

        /// <summary>
        /// Sorts an outward direction into vertical or horizontal by comparing the size of its
        /// projections on the plane's X and Y axes. For (0.6, 0.8, 0) on world XY, dy 0.8 ≥ dx 0.6,
        /// so it follows the vertical flag. Ties, including a direction straight along the plane
        /// normal where both are 0, also count as vertical. A zero vector that cannot be unitized
        /// is never wanted.
        /// </summary>
        private static bool EndWanted(Vector3d dir, Plane cp, bool vert, bool horz)
        {
            if (!dir.Unitize()) return false;
            double dx = Math.Abs(dir * cp.XAxis);
            double dy = Math.Abs(dir * cp.YAxis);
            if (dy >= dx) return vert;
            return horz;
        }

        /// <summary>
        /// Trims cut of arc length from one end and returns the remainder, or null when the cut
        /// would use up the curve or any step fails. For a length of 10 and a cut of 2 at the end,
        /// the parameter at length 8 is found and the span [T0, t] is kept.
        /// </summary>
        private static Curve ShortenEnd(Curve c, bool atStart, double cut)
        {
            try
            {
                double totalLen = c.GetLength();
                if (cut >= totalLen - RhinoMath.SqrtEpsilon) return null;
                double t;
                if (atStart)
                {
                    if (!c.LengthParameter(cut, out t)) return null;
                    return c.Trim(t, c.Domain.T1);
                }
                if (!c.LengthParameter(totalLen - cut, out t)) return null;
                return c.Trim(c.Domain.T0, t);
            }
            catch { return null; }
        }

        /// <summary>
        /// Replaces each picked curve with its pieces split at nodes, each piece carrying a copy of
        /// the original's attributes when they can be read. The original is deleted only after at
        /// least one piece was added, so a curve whose pieces all fail to add stays in place.
        /// </summary>
        public static void NodeSplit()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            List<ObjRef> picked = PickCurves("选择要节点拆分的曲线");
            if (picked == null) return;
            uint undo = doc.BeginUndoRecord("节点拆分");
            int splitCurves = 0, splitPieces = 0, skipped = 0;
            try
            {
                foreach (ObjRef objRef in picked)
                {
                    Curve crv = objRef.Curve();
                    if (crv == null) continue;
                    List<Curve> pieces = ExplodeAtNodes(crv);
                    // A single piece means there is nothing to split, so the original is kept.
                    if (pieces.Count <= 1) { skipped++; continue; }
                    ObjectAttributes attrs = null;
                    try
                    {
                        RhinoObject ro = objRef.Object();
                        if (ro != null) attrs = ro.Attributes.Duplicate();
                    }
                    catch { }
                    int made = 0;
                    foreach (Curve seg in pieces)
                    {
                        if (seg == null) continue;
                        Guid id = (attrs != null) ? doc.Objects.AddCurve(seg, attrs) : doc.Objects.AddCurve(seg);
                        if (id != Guid.Empty) made++;
                    }
                    if (made == 0) { skipped++; continue; }
                    doc.Objects.Delete(objRef.ObjectId, true);
                    splitCurves++;
                    splitPieces += made;
                }
            }
            finally { doc.EndUndoRecord(undo); }
            doc.Views.Redraw();
            if (splitCurves == 0) { RhinoApp.WriteLine("曲线编辑：没有可拆分的节点(选中的线本来就是单段)。"); return; }
            string summary = string.Format("曲线编辑：节点拆分完成，{0} 个对象 → {1} 段", splitCurves, splitPieces);
            if (skipped > 0) summary += string.Format("，{0} 条没节点可断跳过", skipped);
            RhinoApp.WriteLine(summary + "。");
        }

        /// <summary>
        /// First splits into segments, then cuts every multi-span segment at the start parameter of
        /// each interior span. A segment with 3 spans gets cuts at the starts of spans 1 and 2,
        /// giving 3 pieces. When no segments come back, the whole curve is copied and treated as a
        /// single segment. When a split fails, the segment is kept whole.
        /// </summary>
        private static List<Curve> ExplodeAtNodes(Curve crv)
        {
            var group = new List<Curve>();
            Curve[] segs = null;
            try { segs = crv.DuplicateSegments(); } catch { }
            if (segs == null || segs.Length == 0) segs = new[] { crv.DuplicateCurve() };
            foreach (Curve seg in segs)
            {
                if (seg == null) continue;
                int spanCount;
                try { spanCount = seg.SpanCount; } catch { spanCount = 0; }
                if (spanCount <= 1) { group.Add(seg); continue; }
                var innerParams = new List<double>();
                for (int i = 1; i < spanCount; i++)
                {
                    try { innerParams.Add(seg.SpanDomain(i).T0); } catch { }
                }
                Curve[] pieces = null;
                if (innerParams.Count > 0)
                {
                    try { pieces = seg.Split(innerParams); } catch { }
                }
                if (pieces != null && pieces.Length > 0) group.AddRange(pieces.Where(p => p != null));
                else group.Add(seg);
            }
            return group;
        }
    }

    public static class CurveEditNative
    {
        /// <summary>
        /// Names for the numeric action codes of unify, extend and node split.
        /// </summary>
        public const int ActionUnify = 1;
        public const int ActionExtend = 2;
        public const int ActionNodeSplit = 3;

        /// <summary>
        /// Set only after a successful load, so later calls return at once; a failed search is
        /// retried on every call.
        /// </summary>
        private static bool _loaded;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string lpFileName);

        /// <summary>
        /// Sequential layout so the fields line up with the native side in declaration order. vert
        /// and horz are int flags where nonzero means ticked, and anchor takes the 0–2 modes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CurveEditIO
        {
            public double len;
            public int anchor;
            public double ext;
            public int vert;
            public int horz;
        }

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int ShowCurveEditPanel(ref CurveEditIO io);

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int CurveEditPanelPoll(ref CurveEditIO io, ref int action);

        /// <summary>
        /// 面板弹着时就把「线长」刷成传进来的值。
        /// </summary>
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int CurveEditPanelSetLength(double len);

        /// <summary>
        /// Tries each candidate folder in order and stops at the first one whose engine file exists
        /// and loads. The environment variable is tried first, then the add-in's own folder and its
        /// subfolder, then fixed folders. On failure err holds the message to show, and the
        /// method returns false.
        /// </summary>
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;
            var dirs = new List<string>();
            string env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) dirs.Add(env);
            try
            {
                // Reading the assembly location can throw, so those two candidates are added only
                // when it works.
                string asmDir = Path.GetDirectoryName(typeof(CurveEditNative).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir))
                {
                    dirs.Add(asmDir);
                    dirs.Add(Path.Combine(asmDir, "AcuteRH"));
                }
            }
            catch { }
            dirs.Add(@"E:\AcuteRH\bin");
            dirs.Add(@"C:\Acute\Rhino\bin");
            dirs.Add(@"D:\AcuteRH\bin");
            dirs.Add(@"E:\Scripts\AcuteRH\bin");
            foreach (string d in dirs)
            {
                try
                {
                    string engine = Path.Combine(d, "AcuteRHEngine.dll");
                    if (File.Exists(engine) && LoadLibraryW(engine) != IntPtr.Zero)
                    {
                        _loaded = true;
                        return true;
                    }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll。请确认 C:\\Acute\\Rhino\\bin 下有它，然后重启 Rhino。";
            return false;
        }
    }
}
