/*
 * Extends straight lines so that one end reaches a boundary curve picked once at the start. The
 * boundary is picked first and copied. Then rounds of line picks follow until Enter or cancel, and
 * each round is one undo step. ExtendTo.TryLine turns each picked curve into a Line, and
 * ExtendTo.Solve returns an ExtendResult whose Kind code decides whether the object is replaced or
 * only counted. The "boundary is infinite" toggle is kept in a static field, so it carries over
 * from round to round and from one run to the next.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using Rhino.UI;

namespace Acute.Cmd.ExtendToLine
{
    // 延伸到线 (ExtendToLine)
    // 先选一根线当边界, 再选要延伸的直线。
    // 沿直线方向 (原线往两头延长) 找边界上的交点, 两头都有交点取离线近的那个。
    internal static class Entry
    {
        public static void Run()
        {
            ExtendToLineCommand.Run();
        }
    }

    /// <summary>
    /// Kind codes: 0 means NewLine holds the extended segment, 1 (the default) means no hit on
    /// either extension, 2 means the boundary crosses the line's interior, 3 means an endpoint
    /// already lies on it, and 4 means parallel. AtEnd, Dist and NewLine are only filled for Kind
    /// 0.
    /// </summary>
    public class ExtendResult
    {
        public bool AtEnd;
        public double Dist;
        public int Kind = 1;
        public Line NewLine = Line.Unset;
    }

    public static class ExtendTo
    {
        /// <summary>
        /// 线 ln 往边界 boundary 上延伸。infinite 为真且边界是直线时, 边界当无限长。
        /// 取线外离线最近的边界交点, 在哪头就往哪头延。
        /// </summary>
        public static ExtendResult Solve(Line ln, Curve boundary, bool infinite, double tol)
        {
            var r = new ExtendResult();
            double len = ln.Length;
            // A degenerate line or a null boundary returns Kind 1 untouched.
            if (len <= tol || boundary == null) return r;
            // 端点附近的容差换算成线上的参数
            double edge = Math.Max(tol, 1e-9) / len;
            var prs = new List<double>();          // 边界命中点在 ln 上的参
            // Hits are stored as parameters on ln, where 0 is From, 1 is To, and values outside
            // 0–1 lie on its extension.
            if (TryLine(boundary, tol, out var b))
            {
                if (infinite)
                {
                    // 边界是直线: 当无限长, 平行就不相交
                    var dl = ln.Direction; var db = b.Direction; dl.Unitize(); db.Unitize();
                    // The cross product of two unit vectors has the sine of their angle as its
                    // length, so a value near zero means parallel.
                    if (Vector3d.CrossProduct(dl, db).Length < 1e-9)
                    {
                        r.Kind = 4;
                        return r;
                    }
                    // finiteSegments is false here, so both lines count as unbounded and pl may
                    // fall far outside 0–1.
                    if (!Intersection.LineLine(ln, b, out double pl, out double pb, 0, false)) { r.Kind = 4; return r; }
                    {
                        // 两线不共面: 两个最近点不重合就不算交点
                        var p1 = ln.PointAt(pl); var p2 = b.PointAt(pb);
                        // For skew lines, the two closest points differ, and the result stays Kind
                        // 1.
                        if (p1.DistanceTo(p2) > tol) return r;
                    }
                    prs.Add(pl);
                }
                else
                {
                    // 边界是直线: 平行就谈不上碰边界
                    var dl = ln.Direction; var db = b.Direction; dl.Unitize(); db.Unitize();
                    if (Vector3d.CrossProduct(dl, db).Length < 1e-9) { r.Kind = 4; return r; }
                    var x = Intersection.CurveLine(boundary, ln, tol, tol);
                    if (x != null)
                        foreach (var e in x)
                        {
                            prs.Add(ln.ClosestParameter(e.PointB));
                            if (e.IsOverlap) prs.Add(ln.ClosestParameter(e.PointB2));
                        }
                }
            }
            else
            {
                var x = Intersection.CurveLine(boundary, ln, tol, tol);
                if (x != null)
                    foreach (var e in x)
                    {
                        prs.Add(ln.ClosestParameter(e.PointB));
                        if (e.IsOverlap) prs.Add(ln.ClosestParameter(e.PointB2));
                    }
            }
            // No hit at all leaves Kind 1.
            if (prs.Count == 0) return r;
            bool touching = false, crossing = false;
            double best = double.MaxValue, bp = 0;
            // Sorts the hits into three groups: endpoint touches, interior crossings, and
            // extension hits, where only the nearest extension hit is kept.
            foreach (double p in prs)
            {
                if (Math.Abs(p) <= edge || Math.Abs(p - 1) <= edge) { touching = true; continue; }          // 端点已在边界上
                if (p > 0 && p < 1) { crossing = true; continue; }                                     // 交点在线内部, 已穿过边界
                // Distance beyond the nearer endpoint, e.g. len 10: p 1.3 gives 3 past To, and p
                // −0.2 gives 2 before From, so −0.2 wins.
                double d = p > 1 ? (p - 1) * len : (-p) * len;
                if (d < best) { best = d; bp = p; }
            }
            // An endpoint touch outranks an interior crossing, which outranks any extension hit,
            // so a line already touching or crossing is never extended.
            if (touching) { r.Kind = 3; return r; }
            if (crossing) { r.Kind = 2; return r; }
            if (best == double.MaxValue) return r;                                   // Kind 保持 1 (边界不在延长线上)
            var pt = ln.PointAt(bp);
            r.AtEnd = bp > 1;
            // Only the end on the hit side moves, and the other endpoint and the direction From→To
            // stay as they were.
            r.NewLine = r.AtEnd ? new Line(ln.From, pt) : new Line(pt, ln.To);
            r.Dist = best;
            r.Kind = 0;
            return r;
        }

        /// <summary>直线 LineCurve, 或不闭合且是直的曲线 (取起止点连成的直线)。</summary>
        public static bool TryLine(Curve c, double tol, out Line ln)
        {
            ln = Line.Unset;
            if (c == null) return false;
            if (c is LineCurve lc) { ln = lc.Line; return true; }
            // A closed curve never counts, even if straight. A straight open curve collapses to
            // its end points, and one shorter than tol is rejected.
            if (!c.IsClosed && c.IsLinear(tol)) { ln = new Line(c.PointAtStart, c.PointAtEnd); return ln.Length > tol; }
            return false;
        }
    }

    public static class ExtendToLineCommand
    {
        /// <summary>
        /// A static field, so the choice lasts for the whole session and not just this command.
        /// </summary>
        private static bool s_infinite = true;                       // 边界当无限长 (记住上次的选择)

        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            double tol = doc.ModelAbsoluteTolerance;

            // 边界只选一次
            var gb = new GetObject();
            gb.SetCommandPrompt("选边界线(要延伸到的那根线)");
            gb.GeometryFilter = ObjectType.Curve;
            gb.SubObjectSelect = false;
            gb.EnablePreSelect(false, true);
            if (gb.Get() != GetResult.Object) return;
            var bre = gb.Object(0);
            var bd = bre.Curve();
            if (bd == null) return;
            // Solve works on this copy for every round, apart from the document object.
            bd = bd.DuplicateCurve();
            var bid = bre.ObjectId;
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            int total = 0;
            int rounds = 0;
            while (true)
            {
                var go = new GetObject();
                go.SetCommandPrompt(rounds == 0 ? "选要延伸的线(可框选, 回车确认)" : "接着选要延伸的线(回车结束)");
                go.GeometryFilter = ObjectType.Curve;
                go.SubObjectSelect = false;
                go.GroupSelect = true;                     // 选中组里的一个就整组选上
                go.EnablePreSelect(false, true);
                go.DeselectAllBeforePostSelect = false;
                // The boundary object can never be picked as a line to extend.
                go.SetCustomGeometryFilter((oo, gg, ci) => oo == null || oo.Id != bid);   // 边界剔除
                var toggle = new OptionToggle(s_infinite, "否", "是");
                go.AddOptionToggle("边界当无限长", ref toggle);
                GetResult gr;
                // Picking the option returns GetResult.Option instead of objects, so the new
                // toggle value is saved and the pick is asked again.
                while (true)   // 开关被按就记下新值, 再接着选
                {
                    gr = go.GetMultiple(1, 0);
                    if (gr != GetResult.Option) break;
                    s_infinite = toggle.CurrentValue;
                }
                s_infinite = toggle.CurrentValue;
                // Enter with nothing picked, or cancel, ends the rounds.
                if (gr != GetResult.Object) break;
            rounds++;

            int ok = 0, atEnd = 0, parallel = 0, unreached = 0, miss = 0;
            // Each round gets its own undo record, and finally closes it even if a replace throws.
            uint undo = doc.BeginUndoRecord("延伸到线");
            try
            {
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var re = go.Object(i);
                    if (!ExtendTo.TryLine(re.Curve(), tol, out var ln)) { miss++; continue; }
                    var r = ExtendTo.Solve(ln, bd, s_infinite, tol);
                    switch (r.Kind)
                    {
                        case 0:
                            // A failed replace is counted along with the lines that miss.
                            if (doc.Objects.Replace(re.ObjectId, new LineCurve(r.NewLine))) ok++; else unreached++;
                            break;
                        case 2:
                        // Touching (3) and crossing (2) are both reported as already at the
                        // boundary.
                        case 3: atEnd++; break;
                        case 4: parallel++; break;
                        default: unreached++; break;
                    }
                }
            }
            finally { doc.EndUndoRecord(undo); doc.Objects.UnselectAll(); doc.Views.Redraw(); }
            total += ok;
            string msg = "✅ 延伸到线：延伸了 " + ok + " 根";
            if (atEnd > 0) msg += "，" + atEnd + " 根已经碰到或穿过边界(没动)";
            if (parallel > 0) msg += "，" + parallel + " 根和边界平行";
            // The hint to switch the toggle only shows when the boundary is treated as finite.
            if (unreached > 0) msg += "，" + unreached + " 根往哪头都碰不到边界" + (s_infinite ? "" : "(可把「边界当无限长」改成 是)");
            if (miss > 0) msg += "，" + miss + " 根不是直线(多段线/曲线先炸开)";
            RhinoApp.WriteLine(msg + "。");
            }
            // The total line only appears when more than one round picked objects.
            if (rounds > 1) RhinoApp.WriteLine("✅ 延伸到线：共延伸了 " + total + " 根。");
        }
    }
}
