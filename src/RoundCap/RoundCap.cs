using System.Drawing;
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.RoundCap
{
    internal static class Entry { public static void Run() { RoundCapCommand.Run(); } }

    /// <summary>圆头收口结果: 半圆 + 两条留下来的新线(从两条原线砍去共线延伸段)。</summary>
    public class RoundCapResult
    {
        public Arc Arc;
        public double Radius;
        /// <summary>公共线上的切点(半圆两端就是新线的端点)。</summary>
        public Point3d T1, T2;
        /// <summary>新线1 = 从 p1 侧那条线砍掉共线延伸段剩下的部分。</summary>
        public Line New1, New2;
        /// <summary>
        /// Ok is set only at the very end of Solve; every failing path sets only Error and leaves
        /// the geometry fields at their defaults.
        /// </summary>
        public bool Ok;
        public string Error;
    }

    /// <summary>
    /// 圆头收口(用户要的天然余料做法): 两条平行线,远端用半圆把口收上。
    ///
    /// 做法 = 先拍成矩形再倒圆角的数学等价:
    ///   公共线(外)上的切点 = 两条线里更靠外的那个端点; 半径 = 切点到另一条线的垂距/2
    ///   → 另一条线的端点砍到公共线上(删掉伸出去的部分); 半圆连同两条新线一起做出来。
    /// 点选线的那一侧 = 要保留的一侧。
    ///
    /// 纯几何, 分两步(先测 Solve 再动文档), DynamicDraw 预览半圆用的就是真数据。
    /// </summary>
    public static class RoundCap
    {
        /// <param name="cap">显式圆头位置(点在那条线上/交互里传光标点); null → 用远端切点。</param>
        public static RoundCapResult Solve(Line l1, Point3d p1, Line l2, Point3d p2, Point3d? cap, double tol, double angTol)
        {
            var r = new RoundCapResult();
            // The floor of 1e-9 keeps the coincidence check meaningful even when the passed
            // tolerance is zero.
            double T = Math.Max(tol, 1e-9);

            var a = l1.Direction; var d = l2.Direction;
            if (!a.Unitize() || !d.Unitize()) { r.Error = "有一条线长度为 0。"; return r; }

            // 平行校验: 方向叉积
            var cross = Vector3d.CrossProduct(a, d).Length;
            // Both directions are unit vectors, so the cross length is the sine of the angle
            // between them; anti-parallel lines pass because that sine is near zero.
            if (cross > Math.Sin(Math.Max(angTol, 1e-6))) { r.Error = "两条线不平行(圆头收口只对两条平行线; 不平行的请用「过点倒圆」)。"; return r; }

            // 间距 + 法方向: 方向1轴, l1.From 做原点, d2 = l2.From - P
            var o = l1.From;
            var d2 = l2.From - o;
            var along = Vector3d.Multiply(d2, a);
            // Subtracting the along-axis part leaves the perpendicular offset; l1 (0,0)-(10,0) and
            // l2 from (0,4) give sep (0,4), s 4, h 2.
            var sep = d2 - a * along;                         // 垂直于 a、从线1指向线2 的向量
            double s = sep.Length;
            if (s < T) { r.Error = "两条线重合在一条直线上，收不了口。"; return r; }
            double h = s / 2;                                 // 半径 = 垂距/2

            Func<Point3d, double> P = x => Vector3d.Multiply(x - o, a);

            // 两条线沿方向1的投影区间 → 公共线 = 更靠外的那个端点(远端切点)
            double te1 = (P(p1) + P(p2)) / 2;                 // 两个点选点的中点(保留判定阈值)

            double tjoin, side;                               // 公共线位置 / 朝芯侧(+1 沿方向1)
            if (cap.HasValue)
            {
                tjoin = P(cap.Value);                         // 点在哪条线上就圆到哪(贴着画图/捕捉走)
            }
            else
            {
                double a1 = Math.Min(P(l1.From), P(l1.To)), a2 = Math.Max(P(l1.From), P(l1.To));
                double b1 = Math.Min(P(l2.From), P(l2.To)), b2 = Math.Max(P(l2.From), P(l2.To));
                // 远端 = 离中点更远那一侧 = 两条线里更靠外(裁短)的一条的端点
                double far = Math.Min(a2, b2);
                double hi = Math.Max(a1, b1);
                // Continuing the example with l2 ending at (8,4) and picks at x 2: a 0..10, b
                // 0..8, far 8, hi 0, te1 2; |8-2| beats |0-2|, so tjoin is 8.
                tjoin = Math.Abs(far - te1) >= Math.Abs(hi - te1) ? far : hi;
            }

            // When the cap line sits on the picks there is no way to tell which side to keep; the
            // limit grows with the radius, at one thousandth of h.
            if (Math.Abs(tjoin - te1) < Math.Max(T, h * 1e-3))
            { r.Error = "圆头位置和点选线的位置重合了，分不出留哪一边(点远一点)。"; return r; }

            side = tjoin > te1 ? 1 : -1;                      // 半圆朝芯侧鼓出去

            var T1 = o + a * tjoin;                           // 公共线上的切点(半圆一端)
            var T2 = T1 + sep;                                // 另一条被裁的线的公共线上的切点(另一端)
            // The apex lies one radius beyond the cap line, on the side away from the picks; in
            // the example T1 (8,0), T2 (8,4) and mid (10,2).
            var mid = T1 + sep * 0.5 + a * (side * h);        // 半圆顶点在中线上偏移 h
            var arc = new Arc(T1, mid, T2);                   // 通过三点: 端点 T1/T2 + 凸顶 mid

            if (!arc.IsValid) { r.Error = "半圆生成失败。"; return r; }

            Line keep1, keep2;
            // The kept side faces back toward the picks, so for side +1 each line keeps the part
            // at smaller axis values.
            if (!KeepFrom(l1, T1, -side * a, tol, out keep1) || !KeepFrom(l2, T2, -side * a, tol, out keep2))
            {
                r.Error = "点选那一侧没有线可留(点线时点在要保留的那一段上)。";
                return r;
            }

            r.Arc = arc; r.Radius = h; r.T1 = T1; r.T2 = T2;
            r.New1 = keep1; r.New2 = keep2; r.Ok = true;
            return r;
        }

        /// <summary>把原线砍到 at 处, 留下沿 dir 那一侧; 那一侧没有线可留时返回 false。</summary>
        static bool KeepFrom(Line ln, Point3d at, Vector3d dir, double tol, out Line kept)
        {
            kept = Line.Unset;
            // f1 and f2 are signed distances of the endpoints from the cap point along the keep
            // direction; positive means on the kept side.
            double f1 = Vector3d.Multiply(ln.From - at, dir);
            double f2 = Vector3d.Multiply(ln.To - at, dir);
            if (Math.Max(f1, f2) <= Math.Max(tol, 1e-9)) return false;
            // The segment runs from the endpoint farther along the keep side to the cap point; if
            // the line stops short of the cap point it is extended to it, so l2 in the example
            // keeps (0,4)-(8,4).
            kept = f1 >= f2 ? new Line(ln.From, at) : new Line(at, ln.To);
            return true;
        }
    }

    public static class RoundCapCommand
    {
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            double tol = doc.ModelAbsoluteTolerance;
            double angTol = doc.ModelAngleToleranceRadians;
            int n = 0;

            while (true)
            {
                // Pressing Enter with nothing picked returns null and ends the whole command.
                var r1 = PickLine(n == 0 ? "选第一条直线(点在要保留的那一段上)" : "选下一对的第一条直线(回车结束)", null);
                if (r1 == null) break;

                var r2 = PickLine("选第二条直线(与第一条平行, 点在要保留的那一段上)", r1.ObjectId);
                if (r2 == null) break;

                Line l1, l2;
                if (!AsLine(r1, out l1) || !AsLine(r2, out l2)) continue;
                var p1 = PickPoint(r1, l1);
                var p2 = PickPoint(r2, l2);

                // 默认先按远端切点算一次 → DynamicDraw 预览(光标给参考点 → 切到光标那条线)
                var probe = RoundCap.Solve(l1, p1, l2, p2, null, tol, angTol);
                // The probe only stops on faults that no cap point can fix, recognised by their
                // message text; the other failures may still be cured by a clicked point.
                if (!probe.Ok && (probe.Error.Contains("不平行") || probe.Error.Contains("重合在一条直线")))
                { RhinoApp.WriteLine("❌ " + probe.Error); continue; }

                RoundCapResult ch = null;
                var gp = new GetPoint();
                gp.SetCommandPrompt("点圆头位置(回车 = 放在远端, 取短的那条线的端点)");
                gp.AcceptNothing(true);
                // Runs on every cursor move and draws only what a successful Solve returns, so the
                // preview always matches what would be committed.
                gp.DynamicDraw += (s, e) =>
                {
                    var rr = RoundCap.Solve(l1, p1, l2, p2, e.CurrentPoint, tol, angTol);
                    if (!rr.Ok) return;
                    e.Display.DrawArc(rr.Arc, ArcColor, 3);
                    e.Display.DrawLine(rr.New1, LineColor, 2);
                    e.Display.DrawLine(rr.New2, LineColor, 2);
                };
                GetResult gr;
                // A failed Solve reprompts instead of leaving, so a cap point that does not work
                // can be clicked again.
                while (true)
                {
                    gr = gp.Get();
                    if (gr == GetResult.Point) ch = RoundCap.Solve(l1, p1, l2, p2, gp.Point(), tol, angTol);
                    else if (gr == GetResult.Nothing) ch = RoundCap.Solve(l1, p1, l2, p2, null, tol, angTol);
                    else break;                                 // 取消
                    if (ch.Ok) break;
                    RhinoApp.WriteLine("❌ " + ch.Error + " 请重新点。");
                }
                // Cancelling the cap point ends the whole command, not just this pair.
                if (gr != GetResult.Point && gr != GetResult.Nothing) break;

                // 结果在手 → 才动文档
                Commit(doc, r1.ObjectId, r2.ObjectId, ch);
                n++;
                RhinoApp.WriteLine("✅ 圆头收口：半径 " + ch.Radius.ToString("0.###") + "，两条线已修到切点。");
            }

            if (n > 1) RhinoApp.WriteLine("✅ 圆头收口：共收了 " + n + " 个口。");
        }

        // ---------------- 写文档: 一笔撤销内两条线改成修过的 + 半圆 ----------------
        static void Commit(RhinoDoc doc, Guid id1, Guid id2, RoundCapResult r)
        {
            uint undo = doc.BeginUndoRecord("圆头收口");
            try
            {
                var o1 = doc.Objects.FindId(id1);
                // The arc takes the first line's attributes without its name and groups, so it
                // lands with that line's layer and display settings.
                var attr = o1 != null ? o1.Attributes.Duplicate() : doc.CreateDefaultAttributes();
                attr.Name = null;
                attr.RemoveFromAllGroups();

                // Both originals become plain LineCurves even when a linear non-line curve was
                // picked.
                doc.Objects.Replace(id1, new LineCurve(r.New1));
                doc.Objects.Replace(id2, new LineCurve(r.New2));
                doc.Objects.AddArc(r.Arc, attr);
                doc.Objects.UnselectAll();
            }
            finally { doc.EndUndoRecord(undo); doc.Views.Redraw(); }
        }

        // ---------------- 选取 + 解析 ----------------
        static ObjRef PickLine(string prompt, Guid? not)
        {
            var go = new GetObject();
            go.SetCommandPrompt(prompt);
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.EnablePreSelect(false, true);
            go.DeselectAllBeforePostSelect = false;
            go.AcceptNothing(true);
            if (not.HasValue)
            {
                Guid ex = not.Value;
                // Rejects the first line of the pair so the same object cannot be picked twice.
                go.SetCustomGeometryFilter((o, g, ci) => o == null || o.Id != ex);
            }
            return go.Get() == GetResult.Object ? go.Object(0) : null;
        }

        static Point3d PickPoint(ObjRef r, Line ln)
        {
            var p = r.SelectionPoint();
            // The pick is clamped onto the finite segment; without a selection point the midpoint
            // decides the kept side.
            return p.IsValid ? ln.ClosestPoint(p, true) : ln.PointAt(0.5);
        }

        static bool AsLine(ObjRef r, out Line line)
        {
            line = Line.Unset;
            var c = r == null ? null : r.Curve();
            if (c == null) return false;
            if (c is LineCurve lc) { line = lc.Line; return true; }
            // A curve that is straight within model tolerance is accepted as the line between its
            // end points.
            if (c.IsLinear(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance))
            {
                line = new Line(c.PointAtStart, c.PointAtEnd);
                if (line.Length > 0) return true;
            }
            RhinoApp.WriteLine("❌ 选的不是直线(多段线/曲线先炸开，或者只选其中一段直线)。");
            return false;
        }

        static readonly System.Drawing.Color LineColor = System.Drawing.Color.FromArgb(0, 160, 255);
        static readonly System.Drawing.Color ArcColor = System.Drawing.Color.FromArgb(255, 120, 0);
    }
}
