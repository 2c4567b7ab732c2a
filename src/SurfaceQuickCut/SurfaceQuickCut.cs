/*
 * Cuts surfaces and polysurfaces interactively with lines picked in a view. SqcCommand.Run takes
 * target ids from the current selection or from a prompt, then repeats: two picked points form a
 * line, Sqc.Cutter extrudes that line along the view direction into a cutting strip sized by
 * Sqc.Reach, and Sqc.CutOne splits each target with the strip. The split pieces replace the
 * originals in the document and become the targets of later cuts. All cuts share one undo record,
 * and the infinite-extension toggle lives in a static field, so it persists across runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Acute.Cmd;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.SurfaceQuickCut
{
    /// <summary>
    /// A thin entry point that forwards to SqcCommand.Run.
    /// </summary>
    internal static class Entry
    {
        public static void Run()
        {
            SqcCommand.Run();
        }
    }

    /// <summary>几何工具。和 Cmd 分开放：切割是纯函数，好单独测。</summary>
    public static class Sqc
    {
        /// <summary>一条线变一个切割面：沿 dir 拉长，长度要顶过曲面去（不然切不干净）。
        /// 线两头各延长 ext。</summary>
        public static Brep Cutter(Line ln, Vector3d dir, double h, double ext)
        {
            // An invalid or zero-length line, or a zero direction, returns null, which the caller
            // reports as a skipped cut.
            if (!ln.IsValid || ln.Length <= 0) return null;
            var d = dir;
            if (!d.Unitize()) return null;     // ★ Unitize 会改 d，用拿到的单位向量往下走

            // Line is a value type, so extending x leaves ln unchanged; with ext 0 the strip
            // covers only the picked segment.
            var x = ln;
            if (ext > 0) x.Extend(ext, ext);   // 两头都顶过去

            // 宽度 2h：从线的下方 h 起，往上拉到 h。中间那条线正好落在偏移 0。
            var a = x.From - d * h;
            var b = x.To - d * h;
            // For example, a line from (0,0,0) to (10,0,0) with d = +Z and h = 5 gives an edge at
            // z = -5, extruded by 10 into a strip spanning z -5 to 5.
            var line = new LineCurve(a, b);
            var sfc = Surface.CreateExtrusion(line, d * (2 * h));
            return sfc == null ? null : sfc.ToBrep();
        }

        /// <summary>拿切割面砍一块。切得开返回几块；切不开返回 null。
        /// 原本是实体的块切完再封口，开口面照实收下。</summary>
        public static Brep[] CutOne(Brep b, Brep cutter, double tol)
        {
            if (b == null || cutter == null) return null;
            // Solidity is read before splitting because it decides whether the pieces get capped.
            bool wasSolid = b.IsSolid;
            Brep[] pieces;
            try { pieces = b.Split(cutter, tol); }
            catch { return null; }
            if (pieces == null || pieces.Length < 2) return null;   // 1 块 = 没切开

            // 切出来原本是实体的块，再封一次口。
            // 原本不是实体的（开口面）一律不动，照实收下。
            var outOpen = new List<Brep>();
            foreach (var p in pieces)
            {
                // Invalid pieces are dropped; if fewer than two remain, the cut counts as failed.
                if (p == null || !p.IsValid) continue;
                var outBrep = p;
                if (wasSolid && !outBrep.IsSolid)
                {
                    var capped = outBrep.CapPlanarHoles(tol);
                    // The capped result is kept only when it is a valid brep; otherwise the open
                    // piece is used.
                    if (capped != null && capped.IsValid) outBrep = capped;
                }
                outOpen.Add(outBrep);
            }
            if (outOpen.Count < 2) return null;
            return outOpen.ToArray();
        }

        /// <summary>按线和各曲面包围盒合起来的对角线取外延长度：对角线 ×2 + 1。</summary>
        public static double Reach(IEnumerable<BoundingBox> boxes, Line ln)
        {
            // The box starts from the line's endpoints, so the reach is positive even with no
            // valid boxes; for example, a combined diagonal of 50 gives a reach of 101.
            var all = new BoundingBox(new Point3d[] { ln.From, ln.To });
            foreach (var b in boxes) if (b.IsValid) all.Union(b);
            return all.Diagonal.Length * 2 + 1;
        }

        /// <summary>和反穿刺 ViewDir 一个取法：平行投视图拿镜头朝向，透视拿构图面法向。</summary>
        public static Vector3d ViewDir(RhinoViewport vp)
        {
            var d = vp.IsParallelProjection ? vp.CameraDirection : vp.ConstructionPlane().ZAxis;
            // A zero direction falls back to world Z, so Cutter always gets a usable vector.
            if (!d.Unitize()) d = Vector3d.ZAxis;
            return d;
        }
    }

    public static class SqcCommand
    {
        private static bool _infinite;   // 「无限延长」开关，跨次调用记住

        private static Brep BrepOf(RhinoObject o)
        {
            // Missing or deleted objects return null, so they are never used as targets.
            if (o == null || o.IsDeleted) return null;
            return Brep.TryConvertBrep(o.Geometry);   // ★ 不用 Geometry as Brep：Extrusion 等也要能转
        }

        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            // The tolerance is floored at 1e-6, so the split and coincidence checks never use
            // zero.
            var tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-6);

            // 先拿面。分两条路：
            //   ① 已经选了东西 → 直接吃选中的曲面；
            //   ② 没选东西 → 自己提示去选，框选一批 / 点一批 / 回车结束。
            var ids = doc.Objects.GetSelectedObjects(false, false)
                .Where(o => o != null && BrepOf(o) != null)
                .Select(o => o.Id)
                .ToList();
            // When the selection holds no convertible object, the command prompts instead.
            // GetMultiple(1, 0) needs at least one object and sets no upper limit, and Distinct
            // removes ids that were picked twice through group selection.
            if (ids.Count == 0)
            {
                var go = new GetObject();
                go.SetCommandPrompt("曲面快切: 选要切的曲面(点选或框选一批, 回车确定)");
                go.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Extrusion;
                go.GroupSelect = true;
                go.SubObjectSelect = false;
                go.EnablePreSelect(false, true);
                if (go.GetMultiple(1, 0) != GetResult.Object) return;
                ids = go.Objects().Select(r => r.ObjectId).Distinct().ToList();
            }
            if (ids.Count == 0) return;

            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            // 一刀提示一刀可试，回车结束。
            RhinoApp.WriteLine("曲面快切: {0} 个面。点起点、点终点 = 一刀, 马上切; 可以接着点下一刀, 回车结束。", ids.Count);

            int cuts = 0, opened = 0, made = 0;
            int gaveUp = 0;   // 换不回去的面数
            // One undo record covers every cut in the session, and it is ended only when Begin
            // returned a nonzero id.
            var undoRecord = doc.BeginUndoRecord("曲面快切");
            try
            {
                while (true)
                {
                    var gp = new GetPoint();
                    gp.SetCommandPrompt(cuts == 0 ? "点切线的起点" : "点下一刀的起点(回车结束)");
                    gp.AcceptNothing(true);
                    var opt = new OptionToggle(_infinite, "否", "是");
                    gp.AddOptionToggle("无限延长", ref opt);
                    var r = gp.Get();
                    _infinite = opt.CurrentValue;   // 切刀一把，状态跟着用户走就好
                    // Toggling the option prompts for the start point again, using the new value.
                    if (r == GetResult.Option) continue;                 // 切了开关，重新提示
                    if (r == GetResult.Nothing) break;                   // 回车 = 结束
                    if (r != GetResult.Point) break;

                    var p1 = gp.Point();
                    // The cut direction comes from the view where the first point was picked,
                    // falling back to the active view.
                    var dir = Sqc.ViewDir(gp.View() != null ? gp.View().ActiveViewport : doc.Views.ActiveView.ActiveViewport);

                    var gp2 = new GetPoint();
                    gp2.SetCommandPrompt("点切线的终点");
                    gp2.SetBasePoint(p1, true);
                    gp2.DrawLineFromPoint(p1, true);

                    // 这刀要不要无限延长：拿当前的开关值抓死，预览和切割都用它。
                    var infNow = _infinite;
                    gp2.DynamicDraw += (s, e) =>
                    {
                        if (!infNow) return;
                        var tip = e.CurrentPoint;
                        var pv = new Line(p1, tip);
                        if (pv.Length <= tol) return;
                        // The 10000-unit extension applies only to the dotted preview; the actual
                        // cut extends by reach.
                        pv.Extend(10000, 10000);
                        e.Display.DrawDottedLine(pv.From, pv.To, System.Drawing.Color.OrangeRed);
                    };
                    if (gp2.Get() != GetResult.Point) break;

                    var ln = new Line(p1, gp2.Point());
                    if (ln.Length <= tol) { RhinoApp.WriteLine("  两个点重合, 这刀不算。"); continue; }

                    // 每刀重新找一遍面、重算外延——切过的都变了。
                    var srcs = ids.Select(id => doc.Objects.FindId(id)).Where(o => o != null && !o.IsDeleted).ToList();
                    var breps = srcs.Select(BrepOf).ToList();
                    // Reach spans the line and all current targets, so the strip's half-width
                    // always covers their extent along the view direction.
                    var reach = Sqc.Reach(breps.Where(b => b != null).Select(b => b.GetBoundingBox(true)), ln);

                    // 切割面（要顶过曲面）
                    var cutter = Sqc.Cutter(ln, dir, reach, infNow ? reach : 0);
                    if (cutter == null) { RhinoApp.WriteLine("  切割面做不出来, 这刀不算。"); continue; }

                    cuts++;
                    int cutObjs = 0, newBreps = 0;
                    var keep = new List<Guid>();
                    for (int i = 0; i < srcs.Count; i++)
                    {
                        var obj = srcs[i];
                        var parts = Sqc.CutOne(breps[i], cutter, tol);
                        if (parts == null) { keep.Add(obj.Id); continue; }   // 这块切不开，原样留着

                        // 先把切出来的块全加进去，再删旧的；
                        // 加进去的不够两块或旧的删不掉，就把新的撤掉、旧的原样留着，别丢面。
                        var nid = new List<Guid>();
                        foreach (var p in parts)
                        {
                            // Each piece gets a copy of the original's attributes, so its layer
                            // and other object properties carry over.
                            var id = doc.Objects.AddBrep(p, obj.Attributes.Duplicate());
                            if (id != Guid.Empty) nid.Add(id);
                        }
                        if (nid.Count < 2 || !doc.Objects.Delete(obj.Id, true))
                        {
                            foreach (var id in nid) doc.Objects.Delete(id, true);
                            keep.Add(obj.Id);
                            // gaveUp counts the objects whose replacement was rolled back.
                            gaveUp++;
                            continue;
                        }
                        keep.AddRange(nid);   // 后面几刀要切的是刚变出来的这几块，不是刚删掉的旧面
                        cutObjs++;
                        newBreps += nid.Count;
                    }
                    // ids becomes the surviving originals plus the new pieces; objects deleted
                    // elsewhere drop out because srcs never held them.
                    ids = keep;
                    opened += cutObjs;
                    made += newBreps;
                    doc.Views.Redraw();
                    RhinoApp.WriteLine(cutObjs > 0
                        ? $"  第 {cuts} 刀: 切开 {cutObjs} 个面 → {newBreps} 块。"
                        : $"  第 {cuts} 刀: 没切到东西(线要把面整个横穿过去才切得开; 可打开「无限延长」)。");
                }
            }
            finally
            {
                if (undoRecord != 0) doc.EndUndoRecord(undoRecord);
            }
            doc.Views.Redraw();
            // The summary is printed only when at least one cut was attempted.
            if (cuts > 0)
                RhinoApp.WriteLine($"曲面快切: 切了 {cuts} 刀, 一共切开 {opened} 次, 得到 {made} 块" + (gaveUp > 0 ? $"; ★{gaveUp} 个面换不了(可能在锁定的图层上), 没动" : "") + "。Ctrl+Z 一次退回。");
        }
    }
}
