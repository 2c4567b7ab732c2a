/*
 * Moves the curves that outline small holes onto a chosen layer. The command gathers curves and
 * asks for a maximum size and a target layer, both kept in a settings file. It then joins the
 * curves into closed planar loops and marks each loop lying inside a larger loop as a hole. Holes
 * whose sorted width and height fit the size are mapped back to their source objects through the
 * join indices. Those objects get the layer inside one undo record and are left selected, and a
 * summary line is printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.InnerHoleLayer
{
    internal static class Entry
    {
        public static void Run()
        {
            IhlCommand.Run();
        }
    }

    /// <summary>A closed planar loop built from the selected curves.</summary>
    public class IhlLoop
    {
        public Curve C;
        /// <summary>
        /// Indices into the curve list passed to Loops, one for each input curve that ended up in
        /// this loop. The command relies on that list having the same order as its object list.
        /// </summary>
        public List<int> Src = new List<int>();
        public double Area;
        public double W, H;
        public Plane Plane;
        /// <summary>
        /// A point expected to lie inside the loop. It starts as the area centroid and is replaced
        /// by a scanline point when the centroid falls outside, as it does for a ring or an L
        /// shape.
        /// </summary>
        public Point3d Inside;
        public int Container = -1;   // index of the smallest enclosing loop
        public bool IsHole;
    }

    public static class Ihl
    {
        /// <summary>Joins the curves and returns every closed planar result as a loop,
        /// with its source curve indices, area, size and a point inside it.</summary>
        public static List<IhlLoop> Loops(IList<Curve> curves, double tol)
        {
            var loops = new List<IhlLoop>();
            if (curves == null || curves.Count == 0) return loops;
            int[] src;
            Curve[] joined;
            // JoinCurves is called without preserving direction, and src maps each input curve to
            // the index of the joined curve it ended in. A throw is treated as no result, which
            // gives an empty list.
            try { joined = Curve.JoinCurves(curves, tol, false, out src); }
            catch { joined = null; src = null; }
            if (joined == null) return loops;
            for (int i = 0; i < joined.Length; i++)
            {
                var p = joined[i];
                Plane pln;
                // Open and non-planar results are dropped. The planarity tolerance is at least
                // 0.001, so a tiny model tolerance does not reject nearly flat loops.
                if (p == null || !p.IsClosed || !p.TryGetPlane(out pln, Math.Max(tol, 1e-3))) continue;
                // flat in world XY: measure along the world axes
                if (Math.Abs(pln.ZAxis * Vector3d.ZAxis) > 0.999)
                    pln = new Plane(pln.Origin, Vector3d.XAxis, Vector3d.YAxis);
                // A dot product above 0.999 accepts normals pointing either up or down. Tilted
                // loops keep the fitted plane's own axes, so their W and H follow whatever
                // rotation that plane has.
                var l = new IhlLoop { C = p, Plane = pln };
                // Example: four inputs joined into two loops with src = {0,1,0,1} give loop 0 the
                // Src list {0,2}.
                for (int j = 0; src != null && j < src.Length; j++) if (src[j] == i) l.Src.Add(j);
                var am = AreaMassProperties.Compute(p);
                // The area is made positive because the loop's orientation is not fixed. If mass
                // properties fail, the area is 0 and the bounding-box centre stands in as the
                // inside point, so such a loop can never become another loop's container.
                l.Area = am != null ? Math.Abs(am.Area) : 0;
                l.Inside = am != null ? am.Centroid : p.GetBoundingBox(true).Center;
                // The box is taken in plane coordinates, so Max.X minus Min.X is the extent along
                // the plane's X axis, not along world X.
                var bb = p.GetBoundingBox(pln);
                l.W = bb.Max.X - bb.Min.X;
                l.H = bb.Max.Y - bb.Min.Y;
                Point3d ip;
                // The inside point is replaced only when a scanline point was found; otherwise the
                // centroid stays.
                if (InteriorPoint(p, pln, l.Inside, tol, out ip)) l.Inside = ip;
                loops.Add(l);
            }
            return loops;
        }

        /// <summary>When the centroid is not inside the curve, looks for a point inside it
        /// on a few horizontal scanlines. False = centroid already inside, or none found.</summary>
        private static bool InteriorPoint(Curve c, Plane pl, Point3d centroid, double tol, out Point3d ip)
        {
            // ip starts as the centroid, so callers still have a usable point when this returns
            // false.
            ip = centroid;
            try { if (c.Contains(centroid, pl, tol) == PointContainment.Inside) return false; }
            catch { return false; }
            var bb = c.GetBoundingBox(pl);
            double span = bb.Max.Y - bb.Min.Y;
            // The negated comparison also rejects a NaN span, not only a span no taller than the
            // tolerance.
            if (!(span > tol)) return false;
            // Heights are tried from the middle outward, then near the edges. The first height
            // that yields an inside gap ends the search.
            double[] fracs = { .5, .25, .75, .125, .375, .625, .875, .05, .95 };
            foreach (double f in fracs)
            {
                double vy = bb.Min.Y + span * f;
                // The line extends one unit past the box on both sides, so its ends lie outside
                // the curve and every crossing is a real intersection with it.
                var l = new LineCurve(pl.PointAt(bb.Min.X - 1, vy), pl.PointAt(bb.Max.X + 1, vy));
                CurveIntersections hits = null;
                try { hits = Intersection.CurveCurve(c, l, tol, tol); }
                catch { }
                // Fewer than two crossings cannot bound a gap, so that height is skipped.
                if (hits == null || hits.Count < 2) continue;
                // sort hits along the scanline, take the first gap whose midpoint is inside
                var ts = hits.Select(e => { double x, y; pl.ClosestParameter(e.PointA, out x, out y); return x; })
                             .OrderBy(x => x).ToList();
                // Hits are projected to their X coordinate in the plane and sorted. Gaps no wider
                // than four tolerances are skipped, so a tangent touch or a double hit at a vertex
                // gives no midpoint. Example: a ring crossed at x = 0, 10, 30 and 40 gives the gap
                // 0 to 10, whose midpoint 5 lies inside the material.
                for (int j = 0; j + 1 < ts.Count; j++)
                {
                    if (ts[j + 1] - ts[j] <= tol * 4) continue;
                    var p = pl.PointAt(.5 * (ts[j] + ts[j + 1]), vy);
                    try { if (c.Contains(p, pl, tol) == PointContainment.Inside) { ip = p; return true; } }
                    catch { }
                }
            }
            return false;
        }

        /// <summary>A loop is a hole when a larger loop contains its inside point;
        /// the smallest such loop becomes its container.</summary>
        public static void DetectHoles(List<IhlLoop> loops, double tol)
        {
            // Every loop is tested against every other loop, so the number of containment tests
            // grows with the square of the loop count.
            int n = loops.Count;
            for (int i = 0; i < n; i++)
            {
                double best = double.MaxValue;
                loops[i].Container = -1;
                for (int j = 0; j < n; j++)
                {
                    // Only strictly larger loops are candidates. Loops of equal area therefore
                    // never contain each other, and a loop is never its own container.
                    if (i == j || loops[j].Area <= loops[i].Area) continue;
                    bool inside;
                    try { inside = loops[j].C.Contains(loops[i].Inside, loops[j].Plane, tol) == PointContainment.Inside; }
                    catch { inside = false; }
                    // Keeps the smallest enclosing loop, with containment tested in the
                    // candidate's own plane. Example: a hole inside a part of area 500, which in
                    // turn sits inside a frame of area 10000, gets the part as its container.
                    if (!inside || loops[j].Area >= best) continue;
                    best = loops[j].Area;
                    loops[i].Container = j;
                }
                // Any loop with a container counts as a hole, so a part outline drawn inside a
                // larger frame is also treated as a hole.
                loops[i].IsHole = loops[i].Container >= 0;
            }
        }

        public static bool Fits(IhlLoop l, double a, double b, double tol)
        {
            // Both the loop's sides and the limits are sorted, so rotation does not matter.
            // Example: a 150 by 40 loop against the size 160*100 compares 40 with 100 and 150 with
            // 160, and it fits either way round. The tolerance lets exact matches pass.
            double w = Math.Min(l.W, l.H), h = Math.Max(l.W, l.H);
            double lo = Math.Min(a, b), hi = Math.Max(a, b);
            return w <= lo + tol && h <= hi + tol;
        }

        public static bool ParseSize(string s, out double a, out double b)
        {
            a = b = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // The separators are the asterisk, the letter x, the multiplication sign, the ASCII
            // and full-width commas, and the space. This means "160x80", "160*80" and "160 80" all
            // parse the same way. A single number gives a square.
            var parts = s.Trim().Split(new char[] { '*', 'x', 'X', '×', ',', '，', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts.Length > 2) return false;
            // Invariant culture makes '.' the decimal point. The check !(a > 0) rejects zero,
            // negative numbers and NaN.
            if (!double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out a) || !(a > 0)) return false;
            b = a;
            if (parts.Length == 2)
                if (!double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out b) || !(b > 0)) return false;
            return true;
        }

        public static string SizeText(double a, double b)
        {
            // The format keeps at most three decimals, and the output reads back through
            // ParseSize.
            return a.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "*" + b.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class IhlConfig
    {
        /// <summary>
        /// Defaults used when the settings file is missing, unreadable or holds bad values.
        /// </summary>
        public double A = 160, B = 160;
        public string Layer = "内孔";

        private static string FilePath { get { return Acute.Cmd._AcuteIni.AcuteIni.PathOf("RhinoInnerHoleLayer.txt"); } }

        public static IhlConfig Load()
        {
            var c = new IhlConfig();
            try
            {
                if (!System.IO.File.Exists(FilePath)) return c;
                foreach (var ln in System.IO.File.ReadAllLines(FilePath))
                {
                    // Reads key=value lines. Lines without '=' or starting with it are skipped,
                    // unknown keys are ignored, and a size that does not parse leaves the previous
                    // value.
                    int eq = ln.IndexOf('='); if (eq <= 0) continue;
                    string k = ln.Substring(0, eq).Trim(), v = ln.Substring(eq + 1).Trim();
                    double x, y;
                    if (k == "size" && Ihl.ParseSize(v, out x, out y)) { c.A = x; c.B = y; }
                    else if (k == "layer" && v.Length > 0) c.Layer = v;
                }
            }
            catch { }
            return c;
        }

        public void Save()
        {
            // A write failure is ignored; the settings are then not remembered.
            try { System.IO.File.WriteAllLines(FilePath, new[] { "size=" + Ihl.SizeText(A, B), "layer=" + Layer }); } catch { }
        }
    }

    public static class IhlCommand
    {
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc; if (doc == null) return;
            // The floor keeps the tolerance above zero for the join, planarity and containment
            // tests.
            double tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-6);
            var cfg = IhlConfig.Load();

            // Preselected curves are used directly; the prompt appears only when none are
            // selected.
            var objs = doc.Objects.GetSelectedObjects(false, false)
                .Where(o => o != null && !o.IsDeleted && o.Geometry is Curve).ToList();
            if (objs.Count == 0)
            {
                var go = new GetObject();
                go.SetCommandPrompt("内孔换图层: 选一批线(零件外轮廓 + 孔一起框选, 回车确定)");
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
                go.GroupSelect = true; go.SubObjectSelect = false;
                go.EnablePreSelect(false, true);
                if (go.GetMultiple(1, 0) != GetResult.Object) return;
                objs = go.Objects().Select(r => r.Object()).Where(o => o != null && o.Geometry is Curve).Distinct().ToList();
            }
            if (objs.Count == 0) return;

            for (;;)
            {
                var gs = new GetString();
                gs.SetCommandPrompt("小于这个尺寸的内孔换到图层「" + cfg.Layer + "」, 输入尺寸 宽*高");
                gs.SetDefaultString(Ihl.SizeText(cfg.A, cfg.B));
                gs.AcceptNothing(true);
                int optLayer = gs.AddOption("图层");
                var res = gs.Get();
                // The layer option opens the layer dialog and then shows the size prompt again
                // with the new layer name. Cancelling the dialog keeps the previous layer.
                if (res == GetResult.Option && gs.OptionIndex() == optLayer)
                {
                    int cur = doc.Layers.FindByFullPath(cfg.Layer, -1);
                    if (cur < 0) cur = doc.Layers.CurrentLayerIndex;
                    bool layerNameChanged = false;
                    if (Rhino.UI.Dialogs.ShowSelectLayerDialog(ref cur, "内孔换到哪个图层",
                            true, false, ref layerNameChanged) && cur >= 0 && cur < doc.Layers.Count)
                        cfg.Layer = doc.Layers[cur].FullPath;
                    continue;
                }
                // Any other result, such as a cancel, saves the settings and ends without moving
                // anything. Pressing Enter keeps the default size.
                if (res != GetResult.Nothing && res != GetResult.String) { cfg.Save(); return; }
                if (res == GetResult.Nothing) break;
                double a, b;
                // Text that does not parse prints a hint and asks again.
                if (Ihl.ParseSize(gs.StringResult(), out a, out b)) { cfg.A = a; cfg.B = b; break; }
                RhinoApp.WriteLine("尺寸看不懂: 「" + gs.StringResult() + "」, 请输入 160*160 这样的。");
            }
            cfg.Save();

            // Copies of the geometry are joined, in the same order as objs, so each Src index is
            // also an index into objs.
            var loops = Ihl.Loops(objs.Select(o => ((Curve)o.Geometry).DuplicateCurve()).ToList(), tol);
            Ihl.DetectHoles(loops, tol);
            var holes = loops.Where(l => l.IsHole).ToList();
            var hits = holes.Where(l => Ihl.Fits(l, cfg.A, cfg.B, tol)).ToList();
            var ids = hits.SelectMany(l => l.Src).Distinct().Select(i => objs[i].Id).ToList();

            int moved = 0, failed = 0;
            // Deselecting first means only the moved curves end up selected.
            doc.Objects.UnselectAll();
            if (ids.Count > 0)
            {
                // All layer and attribute changes form one undo step, and the record is closed
                // only when it was opened with a nonzero serial.
                uint undo = doc.BeginUndoRecord("内孔换图层");
                try
                {
                    int li = doc.Layers.FindByFullPath(cfg.Layer, -1);
                    // A missing layer is added in red, together with any missing parent layers of
                    // the configured path.
                    if (li < 0) li = doc.Layers.AddPath(cfg.Layer, System.Drawing.Color.Red);
                    if (li < 0) failed = ids.Count;
                    if (li >= 0)
                    {
                        var layer = doc.Layers[li];
                        if (!layer.IsVisible) layer.IsVisible = true;   // 换过去再也看不见, 等于没做
                        // The target layer is made visible and unlocked so the moved curves can be
                        // seen and selected afterwards.
                        if (layer.IsLocked) layer.IsLocked = false;
                        foreach (var id in ids)
                        {
                            var o = doc.Objects.FindId(id); if (o == null) continue;
                            var attr = o.Attributes.Duplicate(); attr.LayerIndex = li;
                            // The attributes are duplicated, changed and written back quietly. A
                            // refused change is counted as failed instead of stopping the loop.
                            if (doc.Objects.ModifyAttributes(o, attr, true)) moved++; else failed++;
                        }
                        foreach (var id in ids) doc.Objects.Select(id, true, true);
                    }
                }
                finally { if (undo > 0u) doc.EndUndoRecord(undo); }
            }
            doc.Views.Redraw();
            string msg = "内孔换图层: " + objs.Count + " 根线接成闭合环 " + loops.Count + " 个, 认出内孔 " + holes.Count
                + " 个, 其中不超过 " + Ihl.SizeText(cfg.A, cfg.B) + " 的 " + hits.Count + " 个 → "
                + moved + " 根线换到图层「" + cfg.Layer + "」并已选中";
            // Holes that were found but too large are reported so the user can see what was left
            // in place.
            if (holes.Count > hits.Count) msg += "; 比它大的孔 " + (holes.Count - hits.Count) + " 个没动";
            if (failed > 0) msg += "; ★" + failed + " 根换不了(锁定?)";
            RhinoApp.WriteLine(msg + "。");
        }
    }
}
