/*
 * Simplifies a set of selected document curves, either one at a time or after first joining them
 * into chains. Each curve is cut into segments at its corners. Runs of segments whose seams turn
 * by no more than the configured angle are merged into a line, arc, circle or cubic NURBS. The
 * result is kept only if it has fewer nodes than the input. Run drives Process, which in turn uses
 * Segments, MergeSplit, Merge and Deviation. Counters accumulate in the shared ArStats, and every
 * step can be traced through ArLog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.AutoRebuild
{
    // 自动重建曲线。
    //
    // 把曲线拆成段，接缝转角不超过设定角度的连续段合并，
    // 重建成直线、圆弧或样条，使节点变少；节点数没减少的线不动。
    public static class ArEngine
    {
        public static void Run(RhinoDoc doc, List<RhinoObject> objs, ArConfig cfg, ArStats st)
        {
            // The floor of 1e-6 keeps later tolerances such as tol * 10 from becoming zero when
            // the model tolerance is zero.
            var tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-6);
            ArLog.Write(string.Format(CultureInfo.InvariantCulture, "---- 开始: 选中 {0} 条线, 角度 {1}° 精度 {2} 最多点数 {3} 先合并={4} 直线圆弧={5} 替换={6} 忽略3点2阶圆弧={7} 公差 {8}",
                objs.Count, cfg.Angle, cfg.Tol, cfg.MaxPts, cfg.JoinFirst, cfg.Exact, cfg.Replace, cfg.SkipArc3, tol));

            // 先把属于同一条链的线合起来。原线保持原有顺序。
            var work = new List<Tuple<Curve, List<RhinoObject>>>();   // 要重建的曲线, 它最后替换的那几条原线
            if (cfg.JoinFirst && objs.Count > 1)
            {
                // key[i] 是第 i 条原线进了哪条合并结果。
                var starts = objs.Select(o => ((Curve)o.Geometry).DuplicateCurve()).ToList();
                // A null join result becomes an empty array, so every original then falls through
                // to being handled alone.
                var joined = Curve.JoinCurves(starts, tol, false, out var key) ?? new Curve[0];
                var owners = joined.Select(_ => new List<RhinoObject>()).ToList();
                for (int i = 0; i < objs.Count; i++)
                {
                    // key[i] is the index of the joined curve that input i went into; a missing or
                    // out-of-range entry becomes -1.
                    int k = key != null && i < key.Length ? key[i] : -1;
                    if (k >= 0 && k < joined.Length) owners[k].Add(objs[i]);
                    else { work.Add(Tuple.Create(starts[i], new List<RhinoObject> { objs[i] })); ArLog.Write($"  第 {i} 条没进任何合并结果(key={k}), 单独处理"); }
                }
                // Joined curves that no original claimed are dropped, so every work item can
                // always name the objects it replaces.
                for (int i = 0; i < joined.Length; i++)
                    if (owners[i].Count > 0) work.Add(Tuple.Create(joined[i], owners[i]));
                ArLog.Write($"  合并: {objs.Count} 条 → {joined.Length} 条");
            }
            else
            {
                foreach (var o in objs)
                    work.Add(Tuple.Create(((Curve)o.Geometry).DuplicateCurve(), new List<RhinoObject> { o }));
            }

            // 逐条重建；没重建的线留到最后，检查是否和已重建的线重合
            var newCurves = new List<Curve>();
            var untouched = new List<Tuple<Curve, List<RhinoObject>>>();

            foreach (var w in work)
            {
                st.Curves++;
                int before, after;
                // This snapshot lets the log report only the failures added while this one curve
                // was processed.
                int fail0 = st.Fail;
                Curve rebuilt;
                try
                {
                    rebuilt = Process(w.Item1, cfg, tol, st, out before, out after);
                }
                catch (Exception ex)
                {
                    // An exception is handled the same way as "no improvement", and before = after
                    // = 0 leaves the node totals unchanged.
                    ArLog.Write("  异常: " + ex); rebuilt = null; before = after = 0;
                }
                st.NodesBefore += before;

                if (rebuilt == null)
                {
                    // The original node count is carried over to NodesAfter, so the totals still
                    // compare like with like.
                    st.NodesAfter += before;
                    ArLog.Write($"  [{w.Item2.Count} 条原线, {(w.Item1.IsClosed ? "闭合" : "开放")}] 节点 {before}: {(st.Fail > fail0 ? $"{st.Fail - fail0} 处(拆到两段一组也)达不到精度" : "没有转角小的节点")}, 不动");
                    // This list holds the untouched curves, which are checked later as possible
                    // duplicates.
                    untouched.Add(w);
                    continue;
                }

                // This stores the shape before the rebuild, because the duplicate test compares
                // untouched curves against the original geometry.
                newCurves.Add(w.Item1);
                st.NodesAfter += after;
                st.Changed++;

                var first = w.Item2[0];
                string via;
                // In add mode the new curve takes a copy of the first original's attributes, and
                // the originals stay.
                if (!cfg.Replace) via = doc.Objects.AddCurve(rebuilt, first.Attributes.Duplicate()) != Guid.Empty ? "另画了一条(不替换)" : "★另画失败";
                else if (w.Item2.Count == 1 && doc.Objects.Replace(first.Id, rebuilt)) via = "替换了原线";
                else
                {
                    // This branch handles several originals, or a single original whose in-place
                    // Replace failed. Originals are deleted only after the add has succeeded, so a
                    // failed add never loses geometry.
                    var id = doc.Objects.AddCurve(rebuilt, first.Attributes.Duplicate());
                    int deleted = 0, undeleted = 0;
                    if (id != Guid.Empty)
                        foreach (var f in w.Item2)
                            if (doc.Objects.Delete(f.Id, true)) deleted++;
                            else { undeleted++; ArLog.Write($"  ★删不掉原线 {f.Id} 图层={f.Attributes.LayerIndex} 锁定={f.IsLocked} 引用={f.IsReference}"); }
                    // Originals that could not be deleted, for example locked or reference
                    // objects, are counted so the summary can report them.
                    st.Undeleted += undeleted;
                    via = id == Guid.Empty ? "★新线没加进去, 原线没动" : $"新线另加, 删了原线 {deleted} 条" + (undeleted > 0 ? $", ★{undeleted} 条删不掉" : "");
                }
                ArLog.Write($"  [{w.Item2.Count} 条原线, {(rebuilt.IsClosed ? "闭合" : "开放")}] 节点 {before} → {after}: {via}{(st.Fail > fail0 ? $"; {st.Fail - fail0} 处(拆到两段一组也)达不到精度, 那几个节点留着" : "")}");
            }

            // 收尾：没重建的线如果整条压在某条已重建的线(重建前的形状)上，就是重复线，删掉。
            // 只有替换模式下才做：不替换时原线本来就都留着。
            if (cfg.Replace && newCurves.Count > 0)
                foreach (var c in untouched)
                    if (newCurves.Any(nc => LiesOn(c.Item1, nc, tol * 10)))
                        foreach (var o in c.Item2)
                            if (doc.Objects.Delete(o.Id, true)) { st.Dups++; ArLog.Write($"  重复线(和重建前的线重合)一起删了 {o.Id}"); }

            ArLog.Write($"  结果: {st.Message(cfg)}");
            ArLog.Mirror();
        }

        // a 上的采样点和两端都在 b 的 tol 以内。
        static bool LiesOn(Curve a, Curve b, double tol)
        {
            // A curve with an invalid bounding box is never treated as lying on another curve.
            if (!a.GetBoundingBox(true).IsValid) return false;
            // Dividing into 16 spans gives 17 sample points, and both ends are added again below.
            var ts = a.DivideByCount(16, true);
            if (ts == null) return false;
            foreach (var p in ts.Select(t => a.PointAt(t)).Concat(new[] { a.PointAtStart, a.PointAtEnd }))
                if (!(b.ClosestPoint(p, out double t) && b.PointAt(t).DistanceTo(p) <= tol)) return false;
            return true;
        }

        /// <summary>
        /// A closed loop of n segments has n nodes and an open one has n + 1; for example, three
        /// open segments give 4 nodes.
        /// </summary>
        static int Nodes(int segs, bool closed) => closed ? segs : segs + 1;

        // 把一条线按结构拆成段：
        //   * PolyCurve 去掉嵌套后拆开，每段递归再拆。
        //   * 多段线按顶点拆成直线段。
        //   * 其余曲线在 G1 不连续处切开。
        // 太短(长度几乎为 0)的段丢掉。
        public static List<Curve> Segments(Curve c, double tol)
        {
            var segs = new List<Curve>();
            AddSegments(c, tol, segs);
            // Null pieces and pieces of near-zero length are removed here, so callers can count
            // segments directly.
            return segs.Where(s => s != null && s.GetLength() > 1e-9).ToList();
        }

        static void AddSegments(Curve c, double tol, List<Curve> o)
        {
            if (c is PolyCurve pc)
            {
                // A duplicate is flattened so the caller's polycurve is not modified by
                // RemoveNesting.
                var flat = (PolyCurve)pc.Duplicate();
                flat.RemoveNesting();
                foreach (var s in flat.Explode()) AddSegments(s, tol, o);
            }
            else if (c is PolylineCurve && c.TryGetPolyline(out var pl))
            {
                foreach (var l in pl.GetSegments())
                    if (l.Length > 1e-9) o.Add(new LineCurve(l));
            }
            else
            {
                var jt = new List<double>();
                double t0 = c.Domain.T0, t1 = c.Domain.T1, t = t0;
                // Each call resumes from the previously found parameter, so the loop collects
                // every G1 break in order.
                while (c.GetNextDiscontinuity(Continuity.G1_locus_continuous, t, t1, out t))
                    jt.Add(t);
                if (jt.Count == 0) { o.Add(c.DuplicateCurve()); return; }
                var cuts = new List<double> { t0 };
                // Breaks at the domain ends are excluded so that no zero-length trims are
                // produced.
                cuts.AddRange(jt.Where(x => x > t0 + 1e-12 && x < t1 - 1e-12));
                cuts.Add(t1);
                for (int i = 0; i + 1 < cuts.Count; i++)
                {
                    var s = c.Trim(cuts[i], cuts[i + 1]);
                    if (s != null) o.Add(s);
                }
            }
        }

        // 3 点 2 阶 NURBS（通常是圆弧）
        public static bool IsArc3(Curve s)
        {
            if (s == null) return false;
            // A curve counts as Arc3 only if its NURBS form has degree 2 and exactly 3 control
            // points.
            var n = s as NurbsCurve ?? s.ToNurbsCurve();
            return n != null && n.Degree == 2 && n.Points.Count == 3;
        }

        // 两条线在共享顶点处的接缝转角（度）
        static double TurnDeg(Curve a, Curve b)
        {
            // A zero tangent makes VectorAngle return NaN, and that case is treated as 0°, that
            // is, straight.
            double ang = Vector3d.VectorAngle(a.TangentAtEnd, b.TangentAtStart);   // 弧度 [0, π]
            return double.IsNaN(ang) ? 0.0 : RhinoMath.ToDegrees(ang);
        }

        // 重建一条曲线。失败 / 节点数没有减少 就返回 null。
        // 做法：按接缝转角把段分组，转角不超过设定角度的连续段为一组，每组合并成一条线。
        public static Curve Process(Curve c, ArConfig cfg, double tol, ArStats st, out int nodesBefore, out int nodesAfter)
        {
            bool closed = c.IsClosed;
            var segs = Segments(c, tol);
            nodesBefore = Nodes(segs.Count, closed);
            nodesAfter = nodesBefore;
            // With fewer than two segments there is no seam to merge across.
            if (segs.Count < 2) return null;
            int n = segs.Count;
            // For example, with cfg.Tol = 0.01 and tol = 0.001 this gives max(0.02, max(0.01,
            // 0.01)) = 0.02.
            double tiny = Math.Max(cfg.Tol * 2, Math.Max(tol * 10, 0.01));
            // 3 点 2 阶 NURBS 两侧接缝都算不笔直，它自己原样保留。
            var keep = segs.Select(s => cfg.SkipArc3 && IsArc3(s)).ToArray();
            st.Arc3 += keep.Count(x => x);
            // 极短线不参与方向判断：跨过它，比较两侧最近的非极短段之间的转角。
            var tinyA = segs.Select((s, i) => !keep[i] && s.GetLength() < tiny).ToArray();
            // A closed curve has a seam between its last and first segments as well, so it has n
            // seams instead of n − 1.
            int contM = closed ? n : n - 1;     // 第 i 个接缝接的是 i 段和第 (i+1)%n 段
            var straight = new bool[contM];
            for (int i = 0; i < contM; i++)
            {
                int a = i, b = (i + 1) % n;
                if (keep[a] || keep[b]) straight[i] = false;
                else if (tinyA[a] || tinyA[b])
                {
                    // The walk moves outward past tiny segments, with g capping it at n steps. On
                    // open curves it stops at the ends. If it still lands on a tiny or kept
                    // segment, the seam counts as straight.
                    int pa = a, pb = b, g = 0;
                    while (tinyA[pa] && g++ < n) { if (!closed && pa == 0) break; pa = (pa - 1 + n) % n; }
                    g = 0;
                    while (tinyA[pb] && g++ < n) { if (!closed && pb == n - 1) break; pb = (pb + 1) % n; }
                    straight[i] = tinyA[pa] || tinyA[pb] || keep[pa] || keep[pb] || TurnDeg(segs[pa], segs[pb]) <= cfg.Angle;
                }
                else straight[i] = TurnDeg(segs[a], segs[b]) <= cfg.Angle;
            }

            // 按不笔直的接缝分组。
            // 闭合线从第一个不笔直的接缝之后接起，绕一圈回到那里。
            var runs = new List<List<Curve>>();
            if (closed)
            {
                // Starting just after the first bent seam guarantees that no run wraps across a
                // corner.
                int b0 = Array.IndexOf(straight, false);
                if (b0 < 0) runs.Add(segs.ToList());    // 全都笔直：重建成一整条
                else
                {
                    var run = new List<Curve>();
                    // For example, with n = 4 and straight = [T,F,T,T], b0 = 1 and the walk visits
                    // segments 2,3,0,1. The run closes at segment 1, which gives one run of four
                    // segments.
                    for (int k = 1; k <= n; k++)         // 从这个接缝开始绕一圈
                    {
                        int idx = (b0 + k) % n;
                        run.Add(segs[idx]);
                        if (!straight[idx]) { runs.Add(run); run = new List<Curve>(); }
                    }
                    if (run.Count > 0) runs.Add(run);
                }
            }
            else
            {
                // In an open curve, each bent seam i closes the current run before segment i + 1
                // starts a new one.
                var run = new List<Curve> { segs[0] };
                for (int i = 0; i < contM; i++)
                {
                    if (!straight[i]) { runs.Add(run); run = new List<Curve>(); }
                    run.Add(segs[i + 1]);
                }
                runs.Add(run);
            }
            // If every run is a single segment, no merge is possible and the curve stays
            // unchanged.
            if (runs.All(r => r.Count < 2)) return null;

            // 逐组接起来。
            var all = new List<Curve>();
            bool any = false;
            foreach (var run in runs)
            {
                if (run.Count < 2) { all.AddRange(run); continue; }
                // Only a closed curve that forms a single run is rebuilt as a whole closed loop.
                bool whole = closed && runs.Count == 1;
                var r = MergeSplit(run, cfg, tol, whole, st, 0);
                // A run counts as improved only if MergeSplit returned fewer curves than it was
                // given.
                if (r.Count < run.Count) any = true;
                all.AddRange(r);
            }
            if (!any) return null;          // 每一组都接不起来

            Curve outC;
            if (all.Count == 1) outC = all[0];
            else
            {
                // The pieces must rejoin into exactly one curve, otherwise the rebuild is
                // discarded.
                var joined = Curve.JoinCurves(all, tol * 10, false);
                if (joined == null || joined.Length != 1) return null;      // 该合在一起的没合上
                outC = joined[0];
            }
            // A closed input must yield a closed output, either directly or after MakeClosed
            // succeeds.
            if (closed && !outC.IsClosed && !outC.MakeClosed(tol * 10)) return null;
            // Nodes are recounted from the joined result, so corners created by merging are
            // counted too.
            nodesAfter = Nodes(Segments(outC, tol).Count, outC.IsClosed);
            // Equal node counts are rejected, so only a strict reduction is ever applied.
            if (nodesAfter >= nodesBefore) return null;
            return outC;
        }

        // ==================== 接起来 ====================

        // 接不起来就在转角最大的接缝处拆开、两半分别接，两段一组还接不起来就逐段保留。
        // depth 限制递归深度。
        static List<Curve> MergeSplit(List<Curve> run, ArConfig cfg, double tol, bool wholeLoop, ArStats st, int depth)
        {
            if (run.Count < 2) return run;
            var merged = Merge(run, cfg, tol, wholeLoop, st);
            if (merged != null) { st.Runs++; return new List<Curve> { merged }; }
            // A two-segment run cannot be split further, and depth > 16 caps the recursion. In
            // both cases the segments are returned unchanged and one failure is counted.
            if (run.Count == 2 || depth > 16) { st.Fail++; return run; }     // 两段拆不了；逐段保留就是原样

            double tiny = Math.Max(cfg.Tol * 2, Math.Max(tol * 10, 0.01));
            // The split is limited to the middle half of the run; for example, 8 segments give lo
            // = 2 and hi = min(7, 6) = 6.
            int lo = Math.Max(1, run.Count / 4), hi = Math.Min(run.Count - 1, run.Count - run.Count / 4);
            int pick = -1; double best = -1;
            // The second pass runs only if the first found no seam between two non-tiny segments.
            for (int pass = 0; pass < 2 && pick < 0; pass++)        // 第一遍只看真的线；没有才允许极短线
                for (int i = lo; i <= hi; i++)
                {
                    if (pass == 0 && (run[i - 1].GetLength() < tiny || run[i].GetLength() < tiny)) continue;
                    double tg = TurnDeg(run[i - 1], run[i]);
                    if (tg > best) { best = tg; pick = i; }
                }
            // If no seam was picked, the run is split at its midpoint.
            if (pick < 1) pick = run.Count / 2;
            var res = new List<Curve>();
            // The two halves are never whole loops, so they are always rebuilt as open curves.
            res.AddRange(MergeSplit(run.GetRange(0, pick), cfg, tol, false, st, depth + 1));
            res.AddRange(MergeSplit(run.GetRange(pick, run.Count - pick), cfg, tol, false, st, depth + 1));
            return res;
        }

        // 把一串连续的段拼成一条更少点数的曲线
        static Curve Merge(List<Curve> run, ArConfig cfg, double tol, bool wholeLoop, ArStats st)
        {
            // Joining with tol * 10 matches the tolerance that Process uses to rejoin the merged
            // pieces.
            var joined = Curve.JoinCurves(run, tol * 10, false);
            if (joined == null || joined.Length != 1) return null;
            var chain = joined[0];
            // acc is the larger of the user's accuracy and the model tolerance.
            double acc = Math.Max(cfg.Tol, tol);

            // ① 直线圆弧模式：开放线先认直线，整圈认圆，否则认圆弧
            if (cfg.Exact)
            {
                if (!wholeLoop && chain.IsLinear(acc))
                {
                    st.Lines++;
                    return new LineCurve(chain.PointAtStart, chain.PointAtEnd);
                }
                var nc = chain.ToNurbsCurve();
                if (wholeLoop && nc != null && nc.TryGetCircle(out var c0, acc))
                { st.Arcs++; return new ArcCurve(c0); }
                // Requiring an angle below 2π keeps closed circles out of the open-arc path.
                if (!wholeLoop && nc != null && nc.TryGetArc(out var arc, acc) && arc.Angle < Math.PI * 2 - 1e-6)
                {
                    var ac = new ArcCurve(arc);
                    // 起点/终点必须贴上原线：TryGetArc 有时返回更短的弧。
                    if (ac.PointAtStart.DistanceTo(chain.PointAtStart) <= acc && ac.PointAtEnd.DistanceTo(chain.PointAtEnd) <= acc)
                    { st.Arcs++; return ac; }
                }
            }

            // ② 重建成 3 阶 NURBS：先用 MaxPts(至少 4) 试，达到精度后再二分找最少的可用点数。
            int maxPts = Math.Max(4, cfg.MaxPts);
            Curve Rebuild(int pts)
            {
                // The third argument, preserveTangents, keeps the end tangents of open runs so
                // they meet their neighbours cleanly.
                var x = chain.Rebuild(pts, 3, !wholeLoop);
                if (x == null) return null;
                if (wholeLoop && !x.IsClosed && !x.MakeClosed(acc)) return null;
                // A candidate rebuild is accepted only if its two-way sampled deviation is within
                // acc.
                return Deviation(chain, x) <= acc ? x : null;
            }
            // 二分只试十来次，不用从 4 起一个个往上试。
            var result = Rebuild(maxPts);
            if (result != null)
            {
                var good = result;
                // This binary search returns the smallest point count in [4, maxPts] that passes.
                // It assumes that more points never fit worse. With maxPts = 20 it makes about
                // four or five extra tries.
                int lo = 4, hi = maxPts;
                while (lo < hi)
                {
                    int mid = (lo + hi) / 2;
                    var r = Rebuild(mid);
                    if (r != null) { good = r; hi = mid; }
                    else lo = mid + 1;
                }
                st.Splines++;
                return good;
            }

            // ③ 再试 Fit 拟合
            try
            {
                // Fit is the fallback used when even maxPts points cannot reach acc. Its fit
                // tolerance is half of acc.
                var fitted = chain.Fit(3, acc * 0.5, 0.0);
                // 整圈拟合后要能闭合
                if (fitted != null && wholeLoop && !fitted.IsClosed && !fitted.MakeClosed(acc)) fitted = null;
                // The fitted curve must have at most maxPts points, no internal kinks, and be
                // within acc of the original. An open fit must also keep both ends within tol *
                // 10.
                if (fitted != null && fitted.ToNurbsCurve() is NurbsCurve fittedNurbs && fittedNurbs.Points.Count <= maxPts
                    && Segments(fitted, tol).Count == 1 && Deviation(chain, fitted) <= acc
                    && (wholeLoop || fitted.PointAtStart.DistanceTo(chain.PointAtStart) <= tol * 10 && fitted.PointAtEnd.DistanceTo(chain.PointAtEnd) <= tol * 10))
                { st.Splines++; return fitted; }
            }
            catch { }

            // When Merge returns null, MergeSplit splits the run and tries again on each half.
            return null;
        }

        // 双向最近点采样的最大偏离
        public static double Deviation(Curve a, Curve b)
        {
            double worst = 0.0;
            foreach (var pair in new[] { Tuple.Create(a, b), Tuple.Create(b, a) })
            {
                var from = pair.Item1; var to = pair.Item2;
                // At least 64 samples are taken, or 16 per segment if that is more, so curves with
                // many pieces are sampled more densely.
                var ts = from.DivideByCount(Math.Max(64, Segments(from, 1e-6).Count * 16), true);
                var pts = ts == null ? new List<Point3d>() : ts.Select(t => from.PointAt(t)).ToList();
                pts.Add(from.PointAtStart); pts.Add(from.PointAtEnd);
                foreach (var p in pts)
                {
                    // If a closest point cannot be found, MaxValue is returned, which makes every
                    // accuracy check fail.
                    if (!to.ClosestPoint(p, out var t)) return double.MaxValue;
                    worst = Math.Max(worst, to.PointAt(t).DistanceTo(p));
                }
            }
            return worst;
        }
    }


    // 诊断 日 志
    public static class ArLog
    {
        public static void Write(string line)
        {
            // When diagnostics are disabled, every log call returns immediately with no file
            // access.
            if (!_AcuteDiag.AcuteDiag.Enabled) return;
            try
            {
                string dir = Path.GetDirectoryName(typeof(ArLog).Assembly.Location);
                if (string.IsNullOrEmpty(dir)) return;
                // The log is kept in a subfolder next to the assembly and is created on first use.
                string log = Path.Combine(dir, "ri", "autorebuild.log");
                Directory.CreateDirectory(Path.GetDirectoryName(log));
                // Each line gets a local timestamp and is appended, so the log grows across runs.
                File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch { }
        }

        public static void Mirror()
        {
            if (!_AcuteDiag.AcuteDiag.Enabled) return;
            try
            {
                // The method is found by reflection. If the type or method is absent, the call
                // quietly does nothing.
                var t = typeof(ArLog).Assembly.GetType("Acute.AcuteLog");
                var m = t?.GetMethod("MirrorAsync", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                m?.Invoke(null, new object[] { "自动重建曲线" });
            }
            catch { }
        }

    }
}
