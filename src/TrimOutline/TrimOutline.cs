/*
 * Turns a set of flat, overlapping curves into closed boundary curves inside a Rhino command. Run
 * copies the selected curves. ToEngine.Prepare flattens and extends them once and groups them into
 * clusters that intersect. ToEngine.Solve is then re-run for the automatic outer boundary or for
 * each set of clicked interior points. ToConduit previews the current ToResult, ToConfig keeps
 * gap, combine and delete between runs, and Commit adds the regions in one undo record. The same
 * index is used throughout: ids[i], orig[i] and pp.Curves[i] are one curve, and Consumed and Kept
 * hold those indexes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Acute.Cmd._AcuteIni;
using Acute.Cmd._AcuteDiag;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.TrimOutline
{
    public static class ToEngine
    {
        // 线预处理: 不在工作平面内的线拍平到工作平面 + 按「补缝」把开放线两端沿直线补长, 原件不动。
        // 只跑一次缓存结果: 点击重算区域时不再重复拍平与补长。
        public static ToPrepared Prepare(IList<Curve> input, double gap, double tol) {
            var pp = new ToPrepared();
            int n = input.Count;
            pp.Plane = PlaneOf(input, tol);
            var xf = Transform.PlanarProjection(pp.Plane);
            foreach (var src in input) {
                var c = src.DuplicateCurve();
                // Only curves found off the plane are projected, so curves already lying in it are
                // not reshaped by the projection.
                if (!IsInPlane(c, pp.Plane, tol)) c.Transform(xf);
                if (gap > 0 && !c.IsClosed) {
                    // Extends both ends by gap along straight tangent lines, so two lines whose
                    // ends miss by less than gap now cross. Closed curves have no ends and are
                    // left alone.
                    var e = c.Extend(CurveEnd.Both, gap, CurveExtensionStyle.Line);
                    if (e != null) c = e; // 补不上(退化/不可延伸) 就原样使用这一条
                }
                pp.Curves.Add(c);
            }
            // 连通簇: 互相有交点的线并进同一簇
            var bbs = pp.Curves.Select(c => { var b = c.GetBoundingBox(true); b.Inflate(tol * 2); return b; }).ToArray();
            bool[] hit = new bool[n];
            int[] parent = Enumerable.Range(0, n).ToArray();
            Func<int, int> find = null;
            // Union-find root lookup with path compression: every index visited on the way is
            // repointed straight at its root.
            find = (i) => parent[i] == i ? i : (parent[i] = find(parent[i]));
            for (int i = 0; i < n; i++) for (int j = i + 1; j < n; j++) {
                if (!Overlap(bbs[i], bbs[j])) continue;
                var ins = Intersection.CurveCurve(pp.Curves[i], pp.Curves[j], tol, tol);
                // Merges the two clusters and marks both curves as touching something. A curve
                // never marked here can only be isolated.
                if (ins != null && ins.Count > 0) { hit[i] = hit[j] = true; parent[find(i)] = find(j); }
            }
            pp.Isolated = new bool[n];
            // An untouched curve counts as isolated only if it also has no self-intersections,
            // because a self-crossing curve can enclose regions on its own.
            for (int i = 0; i < n; i++) if (!hit[i]) {
                var b = Intersection.CurveSelf(pp.Curves[i], tol);
                pp.Isolated[i] = b == null || b.Count == 0;
            }
            pp.Comp = new int[n];
            var code = new Dictionary<int, int>();
            for (int i = 0; i < n; i++) {
                int r = find(i);
                // Renumbers roots into dense cluster ids in first-seen order. For example, roots
                // 4, 4, 2 give Comp 0, 0, 1 and CompCount 2, so Finish can size its used array by
                // CompCount.
                if (!code.TryGetValue(r, out int c)) { c = code.Count; code[r] = c; }
                pp.Comp[i] = c;
            }
            pp.CompCount = code.Count;
            return pp;
        }

        // 求封闭区域: picks==null/empty = 自动外轮廓 (跳过孤立线; 孤立的封闭线原样保留);
        // 否则为所选区域 (combine: true 合并 / false 各独立)。
        public static ToResult Solve(ToPrepared pp, IList<Point3d> picks, bool combine, double tol) {
            var res = new ToResult(); int n = pp.Curves.Count;
            // A null or empty picks list selects automatic mode. Run relies on this for the
            // initial auto solve.
            res.Auto = picks == null || picks.Count == 0;
            var inv = new List<int>();
            // Automatic mode leaves out isolated curves, so a lone closed curve does not become
            // part of the outer boundary. Pick mode passes every curve in.
            for (int i = 0; i < n; i++) if (!res.Auto || !pp.Isolated[i]) inv.Add(i);
            if (inv.Count == 0) {
                res.Error = "选中的线互相都没碰上, 没有可修剪的(线头差一点没搭上的话把「补缝」调大; 单独的封闭线原样保留)。";
                Finish(pp, res, tol); return res;
            }
            CurveBooleanRegions regs = null;
            try {
                var work = inv.Select(i => pp.Curves[i]).ToList();
                var pl = pp.Plane;
                // Both overloads use the prepared plane. Clicked points are first moved onto that
                // plane so picks made at another height still land inside regions.
                regs = res.Auto
                    ? Curve.CreateBooleanRegions(work, pl, true, tol)
                    : Curve.CreateBooleanRegions(work, pl, picks.Select(p => pl.ClosestPoint(p)), combine, tol);
            } catch (Exception ex) { res.Error = "求区域出错: " + ex.Message; }
            if (regs != null) {
                for (int ri = 0; ri < regs.RegionCount; ri++) {
                    var rc = regs.RegionCurves(ri);
                    if (rc == null || rc.Length == 0) continue;
                    // Null or invalid boundary curves are dropped. A region whose boundaries are
                    // all invalid is dropped completely.
                    var valid = rc.Where(c => c != null && c.IsValid).ToArray();
                    if (valid.Length > 0) res.Regions.Add(valid);
                }
                regs.Dispose();
            }
            if (res.Regions.Count == 0) {
                // The generic message is used only when no exception message was stored above.
                if (res.Error.Length == 0) res.Error = res.Auto
                    ? "这些线没围成封闭区域(线头没搭上? 把「补缝」调大一点再试)。"
                    : "点的位置不在任何封闭区域里(线头没搭上? 把「补缝」调大一点再试)。";
                Finish(pp, res, tol); return res;
            }
            res.Ok = true;
            // Finish runs on every exit path, so Consumed and Kept always cover every curve index
            // even when solving fails.
            Finish(pp, res, tol);
            return res;
        }

        // Finish: 判定「这条线算不算输入的一部分」(用来删原线), 按簇判定:
        //   - 簇里有线贴着新区域的采样点, 或线的中点落在新区域里 -> 整簇参与构建 -> 删掉
        //   - 自动模式下孤立的封闭线, 以及全程没碰到任何区域的线 -> 保留
        private static void Finish(ToPrepared pp, ToResult res, double tol) {
            int n = pp.Curves.Count;
            var used = new bool[pp.CompCount];
            if (res.Ok) {
                var tests = new List<Point3d>();
                foreach (var reg in res.Regions)
                    foreach (var c in reg) {
                        // 64 segments give 65 parameters on an open curve and 64 on a closed one.
                        // Points on each boundary are sampled so they can be matched back to input
                        // curves.
                        var ps = c.DivideByCount(64, true);
                        if (ps != null) foreach (var t in ps) tests.Add(c.PointAt(t));
                    }
                // Matching distance is at least 0.001. For example, tol 0.01 gives slack 0.04,
                // while tol 0.0001 gives 0.001.
                double slack = Math.Max(tol * 4, 0.001);
                for (int i = 0; i < n; i++) {
                    int comp = pp.Comp[i];
                    // A whole cluster is decided at once: after one member matches, the others are
                    // skipped and inherit the result.
                    if (used[comp]) continue;
                    if (res.Auto && pp.Isolated[i] && pp.Curves[i].IsClosed) continue;
                    var c0 = pp.Curves[i];
                    var box = c0.GetBoundingBox(true); box.Inflate(slack);
                    foreach (var q in tests) {
                        // The inflated-box test skips the costly closest-point search for sample
                        // points that cannot be within slack.
                        if (!box.Contains(q)) continue;
                        if (!c0.ClosestPoint(q, out double t)) continue;
                        if (c0.PointAt(t).DistanceTo(q) <= slack) { used[comp] = true; break; }
                    }
                    if (used[comp]) continue;
                    // 进一步用曲线中点试探
                    var mid = c0.PointAt(c0.Domain.Mid);
                    // Catches cluster curves that lie entirely inside a chosen region and share no
                    // boundary with it.
                    if (InAnyRegion(res.Regions, mid, pp.Plane, tol)) used[comp] = true;
                }
            }
            for (int i = 0; i < n; i++) {
                bool del = res.Ok && used[pp.Comp[i]];
                // In automatic mode, lone closed curves are always kept, even if their cluster was
                // marked used.
                if (del && res.Auto && pp.Isolated[i] && pp.Curves[i].IsClosed) del = false;
                (del ? res.Consumed : res.Kept).Add(i);
            }
        }

        // 奇偶规则: 点被几条环包着就是几层, 奇数层算在区域内 => 套娃/圆环
        public static bool InRegion(Curve[] region, Point3d p, Plane plane, double tol) {
            int parity = 0;
            foreach (var c in region) {
                if (c == null || !c.IsClosed) continue;
                var pc = c.Contains(p, plane, tol);
                if (pc == PointContainment.Inside) parity++;
                else if (pc == PointContainment.Coincident) return false; // 贴着线, 不算在区域内
            }
            return parity % 2 == 1;
        }

        /// <summary>
        /// Returns the first region that holds p, or -1. If regions overlap, the earlier one in the
        /// list wins.
        /// </summary>
        public static int RegionAt(List<Curve[]> regions, Point3d p, Plane plane, double tol) {
            for (int i = 0; i < regions.Count; i++) if (InRegion(regions[i], p, plane, tol)) return i;
            return -1;
        }

        private static bool InAnyRegion(List<Curve[]> regions, Point3d p, Plane plane, double tol) {
            return RegionAt(regions, p, plane, tol) >= 0;
        }

        /// <summary>
        /// An inclusive test on all three axes, so boxes that only touch count as overlapping.
        /// </summary>
        private static bool Overlap(BoundingBox a, BoundingBox b) {
            return a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y
                && b.Min.Y <= a.Max.Y && a.Min.Z <= b.Max.Z && b.Min.Z <= a.Max.Z;
        }

        // 采样点 + 终点都在平面内才算「平」
        private static bool IsInPlane(Curve c, Plane pl, double tol) {
            // DivideByCount with true includes both endpoints. A null result makes the curve count
            // as not flat, so it gets projected.
            var ps = c.DivideByCount(24, true);
            if (ps == null) return false;
            foreach (var t in ps) if (Math.Abs(pl.DistanceTo(c.PointAt(t))) > tol) return false;
            return Math.Abs(pl.DistanceTo(c.PointAtEnd)) <= tol;
        }

        // 工作平面: 选中线全部落在一个高度直接用该高度;
        // 否则用采样点拟合, 近乎水平时仍取水平面
        public static Plane PlaneOf(IList<Curve> cs, double tol) {
            var pts = new List<Point3d>();
            foreach (var c in cs) {
                var ts = c.DivideByCount(16, true);
                if (ts != null) foreach (var t in ts) pts.Add(c.PointAt(t));
                pts.Add(c.PointAtEnd);
            }
            // An empty list, or curves that give no points, fall back to the world XY plane.
            if (pts.Count == 0) return Plane.WorldXY;
            double zmin = pts.Min(p => p.Z), zmax = pts.Max(p => p.Z);
            // Flat within tolerance: heights 5.0 to 5.0005 with tol 0.001 give a horizontal plane
            // at z = 5.00025.
            if (zmax - zmin <= tol) return new Plane(new Point3d(0, 0, (zmin + zmax) / 2), Vector3d.ZAxis);
            if (Plane.FitPlaneToPoints(pts, out Plane fit) == PlaneFitResult.Success) {
                // Flips the fitted normal to point upward, so the tilt test below is made against
                // +Z.
                if (fit.Normal.Z < 0) fit.Flip();
                // A normal Z above 0.9999 (a tilt under about 0.8 degrees) is treated as
                // horizontal at the average height of the sample points.
                if (fit.Normal.Z > 0.9999) return new Plane(new Point3d(0, 0, pts.Average(p => p.Z)), Vector3d.ZAxis);
                return fit;
            }
            return new Plane(new Point3d(0, 0, pts.Average(p => p.Z)), Vector3d.ZAxis);
        }
    }

    // 用户参数: 存在 AcuteIni.PathOf 给出的文件里, 下次沿用
    public class ToConfig
    {
        /// <summary>
        /// Defaults are used when the file is missing or a key is absent or unreadable.
        /// </summary>
        public double Gap = 0.5; public bool Combine = true; public bool Delete = true;
        static readonly string FilePath = AcuteIni.PathOf("RhinoTrimOutline.txt", null, null);
        public static ToConfig Load() {
            var c = new ToConfig();
            try {
                if (!File.Exists(FilePath)) return c;
                foreach (var ln in File.ReadAllLines(FilePath)) {
                    // Lines without '=' or with an empty key are skipped. Unknown keys are
                    // ignored.
                    int i = ln.IndexOf('='); if (i <= 0) continue;
                    string k = ln.Substring(0, i).Trim(), v = ln.Substring(i + 1).Trim();
                    // Invariant culture keeps the decimal point the same on every locale. Negative
                    // or unparsable gaps keep the default.
                    if (k == "gap" && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double g) && g >= 0) c.Gap = g;
                    else if (k == "combine") c.Combine = v == "1";
                    else if (k == "delete") c.Delete = v == "1";
                }
            } catch { }
            return c;
        }
        public void Save() {
            try {
                // The "R" round-trip format writes gap so that it parses back to the same double.
                File.WriteAllLines(FilePath, new[] { "gap=" + Gap.ToString("R", CultureInfo.InvariantCulture),
                    "combine=" + (Combine ? 1 : 0), "delete=" + (Delete ? 1 : 0) });
            } catch { }
        }
    }

    public static class ToLog
    {
        public static void Write(string line) {
            // Nothing is written unless diagnostics are enabled. Every IO failure is swallowed, so
            // logging never stops the command.
            if (!AcuteDiag.Enabled) return;
            try {
                string dir = Path.GetDirectoryName(typeof(ToLog).Assembly.Location);
                if (string.IsNullOrEmpty(dir)) return;
                // Logs go to an "ri" folder beside the plug-in assembly, created on demand.
                dir = Path.Combine(dir, "ri");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "trimoutline.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            } catch { }
        }
    }

    // 预览: 求出的封闭区域画成橙色粗线(与原件区分开)
    internal class ToConduit : DisplayConduit
    {
        public ToResult Result;
        public List<Point3d> Picks = new List<Point3d>();
        static readonly System.Drawing.Color Col = System.Drawing.Color.FromArgb(255, 120, 0);
        /// <summary>
        /// Adding the region boxes keeps the preview from being clipped when it reaches beyond the
        /// scene's own bounds.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) {
            if (Result == null) return;
            foreach (var reg in Result.Regions) foreach (var c in reg) e.IncludeBoundingBox(c.GetBoundingBox(false));
        }
        protected override void DrawForeground(DrawEventArgs e) {
            // Regions are drawn only for a successful result, but pick markers are always drawn.
            if (Result != null && Result.Ok)
                foreach (var reg in Result.Regions) foreach (var c in reg) e.Display.DrawCurve(c, Col, 3);
            // 当前已选点的标记(单击 = 添加新区域, 再点已选区域 = 取消)
            foreach (var p in Picks) e.Display.DrawPoint(p, PointStyle.ActivePoint, 5, Col);
        }
    }

    public static class ToCommand
    {
        // 主循环:
        //   预选/框选 -> 点内部(可多次) -> 回车确定
        //   没点 = 自动外轮廓 (跳过孤立线, 围出独立/套娃/圆环)
        // 预览是橙色粗线
        // 单击点不在任何现有区域内: 追加该区域; 单击已选区域内 = 取消该区域。
        public static void Run() {
            var doc = RhinoDoc.ActiveDoc; if (doc == null) return;
            double tol = doc.ModelAbsoluteTolerance;
            var cfg = ToConfig.Load();

            var go = new GetObject();
            go.SetCommandPrompt("选择要修剪成轮廓的线(框选整个外形)");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            // With GroupSelect on, clicking one grouped curve selects its whole group.
            go.GroupSelect = true;               // 单击命中成组的线时整组选中
        go.EnablePreSelect(true, true);
        go.DeselectAllBeforePostSelect = false;  // 保留预选, 后选追加
        // At least one curve is needed and there is no upper limit. Anything other than a
        // completed selection ends the command.
        var getRes = go.GetMultiple(1, 0);
        if (getRes != GetResult.Object) return;

        var ids = new List<Guid>();               // 去重
        var orig = new List<Curve>();             // 记录时就拷一份, 原件不动
        foreach (var r in go.Objects()) {
            // Pre-selection and post-selection can return the same object twice, so repeated ids
            // are skipped. This keeps ids and orig the same length and in the same order.
            var c = r.Curve(); if (c == null || ids.Contains(r.ObjectId)) continue;
            ids.Add(r.ObjectId); orig.Add(c.DuplicateCurve());
        }
        if (orig.Count == 0) return;
        doc.Objects.UnselectAll(); doc.Views.Redraw();
        // ---------- 预处理: 拍平/补长/连通簇/孤立标记, 与区域无关、只算一次 ----------
        var sw = Stopwatch.StartNew();
        var pp = ToEngine.Prepare(orig, cfg.Gap, tol);
        var picks = new List<Point3d>();                 // 点选的区域内部点
        // The automatic result is computed once and reused whenever the pick list becomes empty.
        var auto = ToEngine.Solve(pp, null, true, tol);  // 自动外轮廓 = 起点
        ToLog.Write("开始 线=" + orig.Count + " 簇=" + pp.CompCount + " 孤立=" + pp.Isolated.Count(b => b) + " 补缝=" + cfg.Gap
            + " 自动区域=" + auto.Regions.Count + (auto.Ok ? "" : " 失败:" + auto.Error)
            + " 用时=" + sw.ElapsedMilliseconds + "ms");

        var res = auto; // 当前 = 自动, 等点选/调参数
        var conduit = new ToConduit { Result = res, Enabled = true };
        doc.Views.Redraw();
        if (!auto.Ok) RhinoApp.WriteLine("⚠ 自动: " + auto.Error);

        // The finally block switches the preview off on every exit: Enter, cancel or an exception.
        bool ok = false; try {while (true) {
            // A fresh GetPoint each round rebuilds the prompt and option values from the current
            // cfg and picks.
            var gp = new GetPoint();
            gp.SetCommandPrompt(picks.Count == 0
                ? "点要保留的区域内部(可点多个), 回车 = 自动取外轮廓(橙色预览)"
                : "已选 " + res.Regions.Count + " 个区域, 接着点(点已选区域 = 取消), 回车确定");
            gp.AcceptNothing(true);
            int optAuto = gp.AddOption("自动外轮廓");
            var combineOpt = new OptionToggle(cfg.Combine, "否", "是");
            var deleteOpt = new OptionToggle(cfg.Delete, "否", "是");
            // The gap option is limited to the range 0 to 1,000,000.
            var gapOpt = new OptionDouble(cfg.Gap, 0, 1000000);
            gp.AddOptionToggle("合并区域", ref combineOpt);
            gp.AddOptionDouble("补缝", ref gapOpt);
            gp.AddOptionToggle("删除原线", ref deleteOpt);
            var gr = gp.Get();

            if (gr == GetResult.Option) {
                // 参数变化: 补缝变了要重新预处理; 合并开关只需重求区域
                bool gapChanged = Math.Abs(gapOpt.CurrentValue - cfg.Gap) > 1e-12;
                bool combChanged = combineOpt.CurrentValue != cfg.Combine;
                cfg.Combine = combineOpt.CurrentValue; cfg.Delete = deleteOpt.CurrentValue; cfg.Gap = gapOpt.CurrentValue; cfg.Save();
                // The automatic option ends the loop at once with the automatic result and drops
                // any picks.
                if (gp.OptionIndex() == optAuto) { picks.Clear(); res = auto; ok = true; break; }
                // A changed gap changes the extended curves and the clusters, so preparation and
                // the automatic solve must both be redone.
                if (gapChanged) { pp = ToEngine.Prepare(orig, cfg.Gap, tol); auto = ToEngine.Solve(pp, null, true, tol); }
                if (gapChanged || combChanged) {
                    // Only gap or combine changes lead to a new solve. The delete toggle is only
                    // read by Commit.
                    res = picks.Count == 0 ? auto : ToEngine.Solve(pp, picks, cfg.Combine, tol);
                    if (!res.Ok) RhinoApp.WriteLine("⚠ " + res.Error);
                }
                conduit.Result = res; doc.Views.Redraw(); continue;
            }
            if (gr == GetResult.Nothing) { ok = true; break; }
            // Cancel or any other result leaves ok false, so nothing is committed.
            if (gr != GetResult.Point) break;
            var pt = gp.Point();
            // 点在已选区域里 = 取消它, 否则 = 加入
            if (picks.Count > 0 && res.Ok) {
                int hi = ToEngine.RegionAt(res.Regions, pt, pp.Plane, tol);
                if (hi >= 0) {
                    var reg = res.Regions[hi];
                    // Every pick inside the clicked region is removed. In combine mode, several
                    // picks can share one merged region, and all of them go.
                    picks.RemoveAll(q => ToEngine.InRegion(reg, q, pp.Plane, tol));     // 去掉落在该区域里的所有点
                    res = picks.Count == 0 ? auto : ToEngine.Solve(pp, picks, cfg.Combine, tol);
                    conduit.Result = res; conduit.Picks = picks; doc.Views.Redraw(); continue;
                }
            }
            // Each pick is added first and checked by solving. If solving fails, or the new point
            // lies in no resulting region, it is removed again and the previous result stays.
            picks.Add(pt);
            var rr = ToEngine.Solve(pp, picks, cfg.Combine, tol);
            if (!rr.Ok || ToEngine.RegionAt(rr.Regions, pt, pp.Plane, tol) < 0) {
                picks.RemoveAt(picks.Count - 1);
                RhinoApp.WriteLine("❌ " + (rr.Ok ? "这里没有围成封闭区域。" : rr.Error));
            } else { res = rr; conduit.Result = res; conduit.Picks = picks; doc.Views.Redraw(); }
        }} finally { conduit.Enabled = false; doc.Views.Redraw(); }

        if (!ok) return;
        // Pressing Enter while the current result failed, for example when the automatic boundary
        // could not be built, only reports the error.
        if (!res.Ok) { RhinoApp.WriteLine("❌ " + res.Error); ToLog.Write("失败: " + res.Error); return; }
        Commit(doc, ids, res, cfg.Delete);
    }

    // 建新线(沿用参与原线的属性, Name 清空, 不入组) -> 同一条 undo 记录 -> (可选)删掉参与的原线
    static void Commit(RhinoDoc doc, List<Guid> ids, ToResult r, bool delete) {
        // The new curves and the deletions share one undo record, so a single undo restores the
        // original curves.
        uint recId = doc.BeginUndoRecord("轮廓修剪");
        var added = new List<Guid>(); int deleted = 0;
        try {
            ObjectAttributes attr = null;
            // Attributes such as layer and colour come from the first consumed curve that still
            // exists. Otherwise the document defaults are used.
            foreach (var i in r.Consumed) {                 // 用任一被消耗线的属性当模板
                var ro = doc.Objects.FindId(ids[i]);
                if (ro != null) { attr = ro.Attributes.Duplicate(); break; }
            }
            if (attr == null) attr = doc.CreateDefaultAttributes();
            attr.Name = null;                               // 名字别重复一份
            attr.RemoveFromAllGroups();                     // 不套原件所在的组
            foreach (var reg in r.Regions)
                foreach (var c in reg) {
                    var g = doc.Objects.AddCurve(c, attr);
                    if (g != Guid.Empty) added.Add(g);
                }
            // Originals are deleted only when at least one new curve was added, so a failed add
            // never leaves the user with nothing.
            if (delete && added.Count > 0)
                foreach (var i in r.Consumed) if (doc.Objects.Delete(ids[i], true)) deleted++;
            doc.Objects.UnselectAll(); foreach (var g in added) doc.Objects.Select(g);
        } finally { doc.EndUndoRecord(recId); doc.Views.Redraw(); }
        string msg = "✅ 轮廓修剪(" + (r.Auto ? "自动外轮廓" : "点选区域") + "): 生成 " + added.Count + " 条封闭线(" + r.Regions.Count
            + " 个区域)" + (delete ? ", 删掉原线 " + deleted + " 条" : ", 原线保留") + (r.Kept.Count > 0 ? ", " + r.Kept.Count + " 条没参与(单独的封闭线/没碰到的线)原样留着" : "") + "。";
        RhinoApp.WriteLine(msg); ToLog.Write(msg);
    }
}
}
