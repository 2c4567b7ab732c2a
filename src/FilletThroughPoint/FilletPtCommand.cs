/*
 * Builds a fillet arc between two curve segments in one of two modes, and the mode is kept in
 * static fields across runs. The default mode picks two curves and then a point the arc must pass
 * through. The on-line mode picks a start point on any usable segment and then a point on a second
 * segment. Both modes turn picks into SegPick records and solve with FilletPt on every mouse move
 * for the preview and again on the click, accepting the click only when Plan returns no error.
 * Commit then applies the plan and adds the arc inside one undo record, and each mode can hand
 * over to the other from its option toggle.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

// 过点倒圆。两种做法:
//   默认        …… 点两条线, 再点圆角要经过的点
//   线上起点    …… 先点第一条线上的圆弧起点, 再点第二条线上圆弧接上的位置(起点方式见 DirNames)
// 「修剪」开着: 原来的线修剪到切点, 同一根线上的两段拼回一根; 关掉: 原来的线不动, 只加新圆弧。

namespace Acute.Cmd.FilletThroughPoint
{
    using FRes = FilletPtResult;

    public static class FilletPtCommand
    {
        /// <summary>
        /// These are remembered between runs for the session: the trim toggle, which mode to start
        /// in, and the start-option index into DirNames.
        /// </summary>
        static bool s_trim = true;
        static bool s_onLine = false;
        static int s_dir = 0;
        static readonly string[] DirNames = { "自动", "自由", "垂直", "相切" };
        /// <summary>
        /// Turns a DirNames index into the solver's direction code: 0 (自动) becomes -1 and the rest
        /// shift down one, so 垂直 at index 2 becomes 1.
        /// </summary>
        static int SolverDir(int opt) => opt > 0 ? opt - 1 : -1;

        /// <summary>
        /// Each segment of a polyline or joined curve gets its own SegPick sharing Id and Curve, so
        /// only Id plus Seg identifies one segment.
        /// </summary>
        class SegPick
        {
            public Guid Id ;          // 原物件 Id(线的物件 Id、或者 合并的曲线 的 Id)
            public Curve Curve;           // 整个曲线 (合并的曲线 就是原来那条合并的曲线)
            public int Seg;               // 这一小段在合并的曲线 里头的下标
            public Line Line;            // 直线段时就是 S.L
            public FilletPt.FSeg S;       // 求解用的段
            public BoundingBox Box;       // 这一小段自己的(找线时先看点进不进得去这个框)
        }
        /// <summary>
        /// Holds the replacement curves for the first and second object, or only N1 when both picks
        /// lie on one object; a null curve means that object is left untouched.
        /// </summary>
        class TrimPlan
        {
            public Curve N1, N2;
            public bool ArcJoined;        // 圆弧已拼进原来那根线
            public string Error;          // 修剪做不成时的提示
        }

        public static void Run()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // Because the mode is remembered, the next run goes straight back to the on-line flow.
            if (s_onLine)
            {
                RunOnLine(doc);
                return;
            }

            double tol = doc.ModelAbsoluteTolerance;

            GetObject go = new GetObject();
            go.SetCommandPrompt("选择第一条线(直线 / 圆弧 / 曲线都行; 多段线 / 封闭曲线 / 合并的曲线就点要倒的那一段)");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            // Preselected objects are not taken, so the first curve always comes from a click;
            // Resolve needs that click's selection point to find the segment of a multi-segment
            // curve.
            go.EnablePreSelect(false, true);
            go.DeselectAllBeforePostSelect = false;
            OptionToggle onLineOpt = new OptionToggle(false, "否", "是");
            go.AddOptionToggle("线上起点", ref onLineOpt);

            GetResult r1;
            for (; ; )
            {
                r1 = go.Get();
                if (r1 == GetResult.Option)
                {
                    // Switching the toggle back to 否 only re-prompts, while switching it to 是
                    // leaves this flow for good.
                    if (!onLineOpt.CurrentValue) continue;
                    s_onLine = true;
                    RunOnLine(doc);
                    return;
                }
                break;
            }
            if (r1 != GetResult.Object) return;
            ObjRef a = go.Object(0);
            SegPick s1 = Resolve(a, tol);
            if (s1 == null) return;

            ObjRef b = PickLine("选择第二条线(同一根线就点拐角另一边那段)");
            if (b == null) return;
            SegPick s2 = Resolve(b, tol);
            if (s2 == null) return;
            // Two different segments of one object are allowed and are later rebuilt into one
            // curve; only the very same segment twice is rejected.
            if (s1.Id == s2.Id && s1.Seg == s2.Seg)
            {
                RhinoApp.WriteLine("❌ 两次点在同一段上了: 同一根线要点拐角两边的两段。");
                return;
            }

            OptionToggle trimOpt = new OptionToggle(s_trim, "否", "是");

            FRes fin = null;
            TrimPlan plan = null;
            GetPoint gp = new GetPoint();
            gp.SetCommandPrompt("点圆角要经过的点(在两条线夹着的那个角里)");
            gp.AddOptionToggle("修剪", ref trimOpt);
            // The solve runs on every mouse move and nothing is drawn when it fails, so an invalid
            // spot simply shows no arc.
            gp.DynamicDraw += (s, e) =>
            {
                FRes r = FilletPt.SolveCurves(s1.S, s2.S, e.CurrentPoint, tol);
                if (r.Ok) DrawPreview(e.Display, r, trimOpt.CurrentValue);
            };
            for (; ; )
            {
                GetResult rp = gp.Get();
                // Toggling 修剪 re-prompts, and the preview reads trimOpt live, so the change shows
                // at once.
                if (rp == GetResult.Option) continue;
                // Cancelling here leaves both the document and the saved trim setting unchanged.
                if (rp != GetResult.Point) return;

                FRes r = FilletPt.SolveCurves(s1.S, s2.S, gp.Point(), tol);
                if (!r.Ok)
                {
                    RhinoApp.WriteLine("❌ " + r.Error + " 请重新点。");
                    continue;
                }
                // A click is accepted only when both the solve and the trim plan succeed;
                // otherwise the user picks again with the same two curves.
                TrimPlan p = Plan(s1, s2, r, trimOpt.CurrentValue, tol);
                if (p.Error != null)
                {
                    RhinoApp.WriteLine("❌ " + p.Error + " 请重新点。");
                    continue;
                }
                fin = r; plan = p;
                break;
            }
            s_trim = trimOpt.CurrentValue;
            Commit(doc, s1, s2, fin, plan, s_trim, "过点倒圆");
        }

        // ---------------------------------------------------------------- 线上起点
        static void RunOnLine(RhinoDoc doc)
        {
            double tol = doc.ModelAbsoluteTolerance;
            // Every usable segment is gathered up front, because in this mode curves are found by
            // where a point lands, not by object picking.
            List<SegPick> lines = CollectLines(doc);
            if (lines.Count < 2)
            {
                RhinoApp.WriteLine("❌ 图里能用的线不到两条。");
                return;
            }

            OptionToggle onLineOpt = new OptionToggle(true, "否", "是");
            int dirOpt = s_dir;
            OptionToggle trimOpt = new OptionToggle(s_trim, "否", "是");

            SegPick s1 = null;
            Point3d p = Point3d.Unset;   // 起点在线上的点

            for (; ; )
            {
                // A new GetPoint is built on each pass, so the option list opens on the latest
                // dirOpt.
                GetPoint gA = new GetPoint();
                gA.SetCommandPrompt("点圆弧起点(第一条线上的点; 直线 / 圆弧 / 曲线, 多段线 / 封闭曲线的段都行)");
                gA.AddOptionToggle("线上起点", ref onLineOpt);
                int dirOptIdx = gA.AddOptionList("起点", DirNames, dirOpt);
                gA.AddOptionToggle("修剪", ref trimOpt);

                GetResult ra = gA.Get();
                if (ra == GetResult.Option)
                {
                    // Changing the start option only updates dirOpt; while the on-line toggle
                    // stays 是, the prompt repeats with that choice.
                    if (gA.OptionIndex() == dirOptIdx) dirOpt = gA.Option().CurrentListOptionIndex;
                    if (onLineOpt.CurrentValue) continue;
                    // Turning the toggle off saves all settings and restarts in the default mode.
                    s_onLine = false;
                    s_dir = dirOpt;
                    s_trim = trimOpt.CurrentValue;
                    Run();
                    return;
                }
                // Cancelling still keeps the option changes made so far.
                if (ra != GetResult.Point)
                {
                    s_dir = dirOpt;
                    s_trim = trimOpt.CurrentValue;
                    return;
                }

                Point3d pa = gA.Point();
                // LineAt measures its hit tolerance in screen pixels, so it needs the viewport the
                // point was picked in, falling back to the active one.
                var av = gA.View() != null ? gA.View().ActiveViewport : doc.Views.ActiveView.ActiveViewport;
                int ia = LineAt(lines, pa, av, null);
                if (ia < 0)
                {
                    RhinoApp.WriteLine("❌ 这个点不在线上(开物件锁点「最近点/端点」点到线上)。");
                    continue;
                }
                s1 = lines[ia];
                // The click is moved onto the segment. For a straight segment this projects onto
                // the infinite line, but LineAt already required the click within tolerance of the
                // finite segment, so the point lands at most that far past an end.
                p = OnSeg(s1, pa);
                s_dir = dirOpt;
                s_trim = trimOpt.CurrentValue;
                break;
            }

            FRes fin = null;
            SegPick s2 = null;
            TrimPlan plan = null;

            GetPoint gP = new GetPoint();
            gP.SetCommandPrompt("在第二条线上点圆弧接上的位置(起点方式: " + DirNames[s_dir] + ")");
            // Draws a rubber band from the start point to the cursor.
            gP.SetBasePoint(p, true);
            OptionToggle trim2 = new OptionToggle(s_trim, "否", "是");
            gP.AddOptionToggle("修剪", ref trim2);
            gP.DynamicDraw += (s, e) =>
            {
                // s1 is excluded so the second segment can't be the start segment itself; a cursor
                // away from every other segment shows no preview.
                int i2 = LineAt(lines, e.CurrentPoint, e.Viewport, s1);
                if (i2 < 0) return;
                FRes r = FilletPt.SolveOnCurve(s1.S, p, lines[i2].S, e.CurrentPoint, SolverDir(s_dir), tol);
                if (r.Ok) DrawPreview(e.Display, r, trim2.CurrentValue);
            };
            for (; ; )
            {
                GetResult rp = gP.Get();
                if (rp == GetResult.Option) continue;
                if (rp != GetResult.Point) return;

                Point3d pb = gP.Point();
                var vp = gP.View() != null ? gP.View().ActiveViewport : doc.Views.ActiveView.ActiveViewport;
                int i2 = LineAt(lines, pb, vp, s1);
                if (i2 < 0)
                {
                    RhinoApp.WriteLine("❌ 这个点不在另一条线上，请点在第二条线上。");
                    continue;
                }
                // The solve runs again on the click, because the preview result is not kept.
                FRes r = FilletPt.SolveOnCurve(s1.S, p, lines[i2].S, pb, SolverDir(s_dir), tol);
                if (!r.Ok)
                {
                    RhinoApp.WriteLine("❌ " + r.Error + " 请重新点。");
                    continue;
                }
                TrimPlan pl = Plan(s1, lines[i2], r, trim2.CurrentValue, tol);
                if (pl.Error != null)
                {
                    RhinoApp.WriteLine("❌ " + pl.Error + " 请重新点。");
                    continue;
                }
                fin = r;
                s2 = lines[i2];
                plan = pl;
                break;
            }
            s_trim = trim2.CurrentValue;
            Commit(doc, s1, s2, fin, plan, s_trim, "过点倒圆(线上起点)");
        }

        // ---------------------------------------------------------------- 几个小函数
        static TrimPlan Plan(SegPick a, SegPick b, FRes r, bool trim, double tol)
        {
            TrimPlan pl = new TrimPlan();
            // With trimming off, the plan stays empty, with no replacement curves and no error, so
            // Commit only adds the arc.
            if (!trim) return pl;
            // If the solver wants a side kept but produced no kept piece for it, the whole plan
            // fails, using the solver's own reason when it gives one.
            if ((r.Keep1 && r.Kept1 == null) || (r.Keep2 && r.Kept2 == null))
            {
                pl.Error = r.TrimError ?? "修剪不了(关掉「修剪」只画圆弧)。";
                return pl;
            }
            string why;
            // When both picks lie on one object, a single Rebuild produces only N1, and Commit
            // replaces just that one object.
            if (a.Id == b.Id)
            {
                // 同一根线上两段: 两段修剪后连同圆弧拼回一根
                pl.N1 = FilletPt.Rebuild(a.Curve, a.Seg, r.Keep1 ? r.Kept1 : null,
                    b.Seg, r.Keep2 ? r.Kept2 : null, new ArcCurve(r.Arc), tol, out bool j1, out why);
                pl.ArcJoined = j1;      // 拼得回去才算「拼成一根」(拼不回来画成独立物件)
                if (pl.N1 == null) pl.Error = why ?? "修剪以后拼不回一根线。";
                return pl;
            }
            // For separate objects, each is rebuilt on its own from its kept piece, with -1 and
            // null in the second-segment and arc slots; ArcJoined stays false, so the arc is added
            // as its own object.
            if (r.Keep1)
            {
                pl.N1 = FilletPt.Rebuild(a.Curve, a.Seg, r.Kept1, -1, null, null, tol, out _, out why);
                if (pl.N1 == null) { pl.Error = "第一条线：" + (why ?? "修剪失败。"); return pl; }
            }
            if (r.Keep2)
            {
                pl.N2 = FilletPt.Rebuild(b.Curve, b.Seg, r.Kept2, -1, null, null, tol, out _, out why);
                if (pl.N2 == null) { pl.Error = "第二条线：" + (why ?? "修剪失败。"); return pl; }
            }
            return pl;
        }

        static readonly System.Drawing.Color LineColor = System.Drawing.Color.FromArgb(0, 160, 255);
        static readonly System.Drawing.Color ArcColor = System.Drawing.Color.FromArgb(255, 120, 0);

        static void DrawPreview(DisplayPipeline d, FRes r, bool trim)
        {
            // The arc is always drawn, the kept pieces only when trimming, plus X marks at T1 and
            // T2.
            d.DrawArc(r.Arc, ArcColor, 2);
            if (trim)
            {
                if (r.Keep1 && r.Kept1 != null) d.DrawCurve(r.Kept1, LineColor, 2);
                if (r.Keep2 && r.Kept2 != null) d.DrawCurve(r.Kept2, LineColor, 2);
            }
            d.DrawPoint(r.T1, PointStyle.X, 4, ArcColor);
            d.DrawPoint(r.T2, PointStyle.X, 4, ArcColor);
        }

        static void Commit(RhinoDoc doc, SegPick a, SegPick b, FRes r, TrimPlan plan, bool trim, string undoName)
        {
            bool arcJoined = trim && plan != null && plan.ArcJoined;  // 拼得回去才拼，拼不回来画成独立物件
            uint ur = doc.BeginUndoRecord(undoName);
            try
            {
                RhinoObject rh = doc.Objects.FindId(a.Id);
                // The new arc takes the first object's attributes, such as layer and colour, or
                // the document defaults when that object can't be found.
                ObjectAttributes attr = rh != null ? rh.Attributes.Duplicate() : doc.CreateDefaultAttributes();
                attr.Name = null;              // 新圆弧不带原物件的名字
                attr.RemoveFromAllGroups();    // 新圆弧不进原物件的组

                if (trim && plan != null)
                {
                    // When both picks share one object, N2 is null and the Ids match, so only one
                    // replace runs.
                    if (plan.N1 != null) doc.Objects.Replace(a.Id, plan.N1);
                    if (b.Id != a.Id && plan.N2 != null) doc.Objects.Replace(b.Id, plan.N2);
                }
                // When the arc was joined into the rebuilt curve, no arc is added and that curve's
                // Id is selected instead.
                Guid arcId = arcJoined ? a.Id : doc.Objects.AddArc(r.Arc, attr);
                doc.Objects.UnselectAll();
                // AddArc returns Guid.Empty on failure, and then nothing is selected.
                if (arcId != Guid.Empty) doc.Objects.Select(arcId);
            }
            finally
            {
                // The finally block closes the undo record and redraws even if a replace or add
                // throws, so one undo reverts everything done above; the result message is printed
                // only when nothing threw.
                doc.EndUndoRecord(ur);
                doc.Views.Redraw();
            }
            RhinoApp.WriteLine("✅ " + undoName + "：半径 " + r.Radius.ToString("0.###")
                + (!trim ? "(没修剪)。" : arcJoined ? "，圆弧已拼进原来那根线。" : "，线已修剪到切点。"));
        }

        // 解析点到的物件: 一条线, 或者 多段线 / 合并的曲线里点到的那一段
        static SegPick Resolve(ObjRef r, double tol)
        {
            Curve c = r == null ? null : r.Curve();
            if (c == null) return null;

            List<Curve> segs = FilletPt.Segments(c);
            int found = 0;
            // A single-segment curve needs no click point and uses segment 0; a multi-segment
            // curve needs the click to find its segment.
            if (segs.Count > 1)
            {
                Point3d sp = r.SelectionPoint();
                if (!sp.IsValid)
                {
                    RhinoApp.WriteLine("❌ 多段线 / 合并的曲线要【点选】要倒的那一段(别框选)。");
                    return null;
                }
                found = FilletPt.SegmentAt(segs, sp);
            }
            if (found < 0) { RhinoApp.WriteLine("❌ 没找到点的那一段。"); return null; }
            return MakePick(r.ObjectId, c, found, segs[found], tol);
        }

        // 线上起点可以选的线段(锁定 / 隐藏的不要)
        static List<SegPick> CollectLines(RhinoDoc doc)
        {
            List<SegPick> lines = new List<SegPick>();
            double tol = doc.ModelAbsoluteTolerance;
            // Only normal objects are listed, so points near locked or hidden curves are never
            // matched.
            var settings = new ObjectEnumeratorSettings
            {
                ObjectTypeFilter = ObjectType.Curve,
                NormalObjects = true, LockedObjects = false, HiddenObjects = false,
            };
            foreach (RhinoObject o in doc.Objects.GetObjectList(settings))
            {
                var c = o.Geometry as Curve;
                if (c == null) continue;
                List<Curve> segs = FilletPt.Segments(c);
                for (int k = 0; k < segs.Count; k++)
                {
                    if (segs[k] == null) continue;
                    // Segments at or below the model tolerance never enter the list, so LineAt
                    // can't return one.
                    if (segs[k].GetLength() <= tol) continue;
                    lines.Add(MakePick(o.Id, c, k, segs[k], tol));
                }
            }
            return lines;
        }

        // 那点落在哪根线上: -1 不在
        static int LineAt(List<SegPick> lines, Point3d pt, RhinoViewport vp, SegPick exclude)
        {
            // Converts 8 pixels into world units at pt: at 4 pixels per unit the tolerance is 2
            // units. Without a viewport or a usable scale it falls back to 1 unit, and any
            // exception from the scale query is ignored.
            double tol = 1.0;
            try { if (vp != null && vp.GetWorldToScreenScale(pt, out double sc) && sc > 1e-12) tol = 8.0 / sc; }
            catch { }

            int best = -1;
            double bd = double.MaxValue;
            for (int i = 0; i < lines.Count; i++)
            {
                // Only the excluded segment itself is skipped; other segments of the same object
                // stay pickable.
                if (exclude != null && lines[i].Id == exclude.Id && lines[i].Seg == exclude.Seg) continue;
                BoundingBox box = lines[i].Box;
                // BoundingBox is a struct, so Inflate changes only this local copy, and the
                // enlarged box serves as a cheap reject before the exact distance is measured.
                box.Inflate(tol);
                if (!box.Contains(pt)) continue;
                // A straight segment is measured to its finite extent, while a curved one is
                // measured to its closest point through OnSeg.
                double dd = lines[i].S.IsLine ? lines[i].Line.DistanceTo(pt, limitToFiniteSegment: true) : OnSeg(lines[i], pt).DistanceTo(pt);
                if (dd > tol) continue;
                // The nearest segment within tolerance wins, and on equal distances the earlier
                // one stays.
                if (dd < bd) { bd = dd; best = i; }
            }
            return best;
        }

        static SegPick MakePick(Guid id, Curve c, int k, Curve seg, double tol)
        {
            // Line is only meaningful for straight segments and is Line.Unset otherwise, so
            // callers test S.IsLine first; Box is the accurate bounding box of this one segment,
            // not of the whole curve.
            var s = FilletPt.FSeg.Of(seg, tol);
            return new SegPick
            {
                Id = id, Curve = c, Seg = k,
                Line = s.IsLine ? s.L : Line.Unset,
                S = s,
                Box = seg.GetBoundingBox(true),
            };
        }

        // 那小段上离点最近的点. 直线按无限延长算
        static Point3d OnSeg(SegPick s, Point3d pt)
        {
            if (s.S.IsLine) return s.Line.ClosestPoint(pt, limitToFiniteSegment: false);
            // If the curve's closest-point search fails, pt comes back unchanged.
            return s.S.C.ClosestPoint(pt, out double tt) ? s.S.C.PointAt(tt) : pt;
        }

        static ObjRef PickLine(string prompt)
        {
            GetObject go = new GetObject();
            go.SetCommandPrompt(prompt);
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.EnablePreSelect(false, true);
            go.DeselectAllBeforePostSelect = false;
            // An already selected curve can be picked again, so the second pick may be another
            // segment of the same polyline as the first.
            go.AlreadySelectedObjectSelect = true;
            return go.Get() == GetResult.Object ? go.Object(0) : null;
        }
    }
}
