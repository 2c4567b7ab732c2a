/*
 * Places hole outlines along each selected curve. Run collects the distinct valid curves, opens
 * the native settings panel and then polls it on Rhino's idle event. When the panel returns an
 * accepted result, Execute runs. For each curve, MakePlan turns the settings into arc-length
 * positions. HoleFrame builds a local plane at each position, and MakeHoleCurve draws the outline
 * in that plane. Settings move between the Opt class, a plain-text file (LoadCfg/SaveCfg) and the
 * native struct (ToIO/FromIO), and all of these paths keep the same field set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.LinePunch
{
    // 【按线排孔】：沿【线】（多条）按给定间距排孔 —— 孔可沿线 / 横着 / 任意角度。
    //
    // 孔可以是圆孔、方形孔或长圆孔，可以「不跟曲线、始终横着」，还可以转到任意角度。
    //
    // 思路：每生成一个孔，就按它在【曲线上的位置】算一个坐标系 —— 原点落在曲线上，
    // X 轴是曲线切向（「不跟曲线」时改成取基准平面的 X 轴）。孔轮廓在这个坐标系里直接
    // 画出来（圆 / 矩形 / 长圆）。摆孔角度只对方形 / 长圆孔有效。
    //
    // 因为孔直接摆在曲线所在的平面里，所以「孔朝哪」完全由活动视窗的工作平面 ConstructionPlane()
    // 决定 —— 这是用户对「视角」的意思。
    public static class LinePunchEngine
    {
        /// <summary>
        /// Settings bag for one run. Lengths are in model units and HoleAngle is in degrees.
        /// LoadCfg, SaveCfg, ToIO and FromIO all depend on this exact field set.
        /// </summary>
        public class Opt
        {
            public int Shape = 0;        // 0 圆孔 | 1 方形孔 | 2 长圆孔
            public double HoleDia = 8;   // 孔直径（圆孔）/ 孔宽（方形孔 / 长圆孔）
            public double SlotLen = 20;  // 长圆孔：总长
            public double HoleAngle = 0; // 方形孔 / 长圆孔在平面内的摆角（绕孔法线；0 即沿曲线切向）
            public bool ByCount = true;  // true = 按数量均分；false = 按间距等分
            public double Pitch = 50;    // 孔中心距
            public int Count = 5;        // 等分模式下的孔数
            public int EndFit = 0;       // 首尾落孔：0 按间距去凑 | 1 丢弃剩余 | 2 末端补一个孔
            public double EndMargin = 0; // 从每条线两端各留出来的长度
            public bool FollowCurve = true; // true = 孔沿曲线走向；false = 孔始终横着（基准框 X 轴）
            public bool DeleteSource = false;
            public bool CreateGroup = true;
            public bool SelectAfter = true;
        }

        /// <summary>
        /// Checked in MakePlan before positions are generated. Going over the limit sets
        /// HolePlan.Err, so that whole curve is skipped rather than truncated.
        /// </summary>
        private const int kMaxHoles = 20000; // 单条曲线上限，防止间距填 0 卡死

        /// <summary>
        /// The command returns as soon as the panel is shown. The holes are made later, inside the
        /// idle handler, once the panel reports that it has closed.
        /// </summary>
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }
            // Floors the tolerance at 1e-6, so the zero-length checks and the curve joining never
            // run with a zero tolerance.
            double tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-6);

            var go = new GetObject();
            go.SetCommandPrompt("选择孔要排在上面的线（可多选，每条各排一排）");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            // Preselected curves are accepted, and the selection is neither cleared on entry nor
            // dropped on exit.
            go.EnablePreSelect(true, true);
            go.EnableClearObjectsOnEntry(false);
            go.EnableUnselectObjectsOnExit(false);
            go.DeselectAllBeforePostSelect = false;

            // GetMultiple(1, 0) asks for at least one object with no upper limit.
            if (go.GetMultiple(1, 0) != GetResult.Object || go.ObjectCount == 0)
                return; // 取消 / Enter：静默退出

            // 收集可用的线，记下最长那条的长度和是否闭合，给面板预览用。
            var crvs = new List<Guid>();
            double longest = 0; bool longestClosed = false;
            for (int i = 0; i < go.ObjectCount; i++)
            {
                var ro = go.Object(i).Object();
                if (ro == null) continue;
                var crv = ro.Geometry as Curve;
                if (crv == null || !crv.IsValid) continue;
                var L = crv.GetLength();
                if (L <= tol) continue;
                // A curve picked both directly and through its group would otherwise be punched
                // twice.
                if (crvs.Contains(ro.Id)) continue; // 重复选中去重
                crvs.Add(ro.Id);
                // longestClosed is reassigned together with longest, so it holds the closed state of
                // the longest curve only.
                if (L > longest) { longest = L; longestClosed = crv.IsClosed; }
            }
            if (crvs.Count == 0) { RhinoApp.WriteLine("按线排孔：选中的对象里没有可用的线。"); return; }

            // —— 弹窗 ——
            if (!LinePunchNative.EnsureLoaded(out string lerr))
            { Dialogs.ShowMessage(lerr, "按线排孔"); return; }

            // ToIO zeroes the three preview fields, so they must be filled in after it.
            var io = ToIO(LoadCfg());
            io.guideLen = longest;
            io.curveCount = crvs.Count;
            io.closed = longestClosed ? 1 : 0;

            int rc;
            try { rc = LinePunchNative.ShowLinePunchDialogModeless(ref io); }
            catch (Exception ex) { Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "按线排孔"); return; }
            // A return of 1 means a panel is already open; any value other than 0 or 1 is a
            // failure to open.
            if (rc == 1) { RhinoApp.WriteLine("按线排孔：面板已在打开状态。"); return; }
            if (rc != 0) { RhinoApp.WriteLine("按线排孔：面板打开失败。"); return; }

            // The handler is declared as null first, so the lambda can refer to itself and
            // unsubscribe.
            EventHandler onIdle = null;
            onIdle = (sender, ev) =>
            {
                LinePunchNative.LinePunchIO res = default(LinePunchNative.LinePunchIO);
                // Preset to 1, so the run counts as cancelled unless the panel writes 0.
                int outcome = 1;
                int st;
                // If the poll throws, the handler unsubscribes quietly, which ends the command
                // without a message.
                try { st = LinePunchNative.LinePunchDialogPoll(ref res, ref outcome); }
                catch { RhinoApp.Idle -= onIdle; return; }
                // A status of 0 means the panel is still open; polling resumes on the next idle
                // tick.
                if (st == 0) return;
                RhinoApp.Idle -= onIdle;
                if (st != 1) { RhinoApp.WriteLine("按线排孔：已取消。"); return; }

                var o = FromIO(res);
                // Saving happens before the outcome check, so settings are kept even when the user
                // closes the panel without applying.
                SaveCfg(o);
                if (outcome != 0) { RhinoApp.WriteLine("按线排孔：已取消。"); return; }

                // doc and crvs are the ones captured when the command started. Execute looks each
                // id up again, so curves deleted in the meantime are skipped.
                try { Execute(doc, crvs, o); }
                catch (Exception ex) { RhinoApp.WriteLine("按线排孔异常：" + ex.Message); }
            };
            RhinoApp.Idle += onIdle;
        }

        // ---------------------------------------------------------------
        // 执行：每条线 → 算孔位 → 画孔
        // ---------------------------------------------------------------
        private static void Execute(RhinoDoc doc, List<Guid> crvs, Opt o)
        {
            double tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-6);
            // Read once for the whole run. Every hole frame uses this plane for fallback axes, and
            // for the X direction when FollowCurve is false.
            Plane cpl = ActiveCPlane(doc); // 活动视窗的工作平面 = 「孔朝哪」

            // All added holes and deleted sources fall under one undo step; the finally block
            // closes it even if an exception is thrown.
            uint undo = doc.BeginUndoRecord("按线排孔");
            var created = new List<Guid>();
            int nLines = 0, nSkip = 0;
            string lastErr = null;

            try
            {
                // Redrawing stays off while holes are added and is turned back on in the finally
                // block.
                doc.Views.RedrawEnabled = false;
                foreach (var cid in crvs)
                {
                    var obj = doc.Objects.FindId(cid);
                    if (obj == null) { nSkip++; continue; }
                    var crv = obj.Geometry as Curve;
                    if (crv == null || !crv.IsValid) { nSkip++; continue; }
                    double len = crv.GetLength();
                    if (len <= tol) { nSkip++; continue; }

                    var plan = MakePlan(o, len, crv.IsClosed);
                    // A plan with an error skips the whole curve. Its message is shown only if no
                    // hole at all is made across every curve.
                    if (!string.IsNullOrEmpty(plan.Err)) { nSkip++; lastErr = plan.Err; continue; }
                    if (plan.S.Count == 0) { nSkip++; continue; }

                    // Holes copy the source curve's attributes but leave all of its groups, so
                    // they can form their own group below.
                    var attr0 = obj.Attributes.Duplicate();
                    attr0.RemoveFromAllGroups();

                    // 孔平面的参考法线：平面曲线取其平面法线，否则取工作平面法线；
                    // 与工作平面法线反向时翻过来。
                    Vector3d nrm = RefNormal(crv, cpl, tol);

                    // Counts the holes made before this curve, so the later checks can tell
                    // whether this curve produced any.
                    int mBefore = created.Count;
                    foreach (double s in plan.S)
                    {
                        double t;
                        // LengthParameter maps an arc length to a curve parameter. Positions it
                        // cannot map are dropped without a message.
                        if (!crv.LengthParameter(s, out t)) continue;
                        if (!HoleFrame(crv, t, nrm, cpl, o, out Plane pl)) continue;
                        var hc = MakeHoleCurve(pl, o, tol);
                        if (hc == null || !hc.IsValid) continue;
                        Guid newId = doc.Objects.AddCurve(hc, attr0);
                        if (newId != Guid.Empty) created.Add(newId);
                    }
                    if (created.Count > mBefore) nLines++; else nSkip++;

                    // The source curve is deleted only when at least one hole was made from it.
                    if (o.DeleteSource && created.Count > mBefore) doc.Objects.Delete(cid, true);
                }

                if (created.Count > 0)
                {
                    // Groups are made only for two or more holes; a single hole stays ungrouped.
                    if (o.CreateGroup && created.Count > 1)
                    {
                        int gi = doc.Groups.Add();
                        if (gi >= 0) doc.Groups.AddToGroup(gi, created);
                    }
                    if (o.SelectAfter)
                    {
                        doc.Objects.UnselectAll();
                        foreach (var id in created) doc.Objects.Select(id, true);
                    }
                }

                if (created.Count > 0)
                    RhinoApp.WriteLine(string.Format("按线排孔完成：{0} 条线，共 {1} 个孔{2}。",
                        nLines, created.Count, nSkip > 0 ? "（" + nSkip + " 条线跳过）" : ""));
                else
                    RhinoApp.WriteLine("按线排孔：一个孔也没生成。" +
                        (lastErr != null ? lastErr : "（线太短 / 两端留边太大 / 间距太大）"));
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
                if (undo != 0) doc.EndUndoRecord(undo);
                doc.Views.Redraw();
            }
        }

        // 孔外形的半尺寸：hx 沿孔坐标系 X（曲线切向），hy 沿 Y；圆孔两者都是半径。
        private static void HoleHalfSize(Opt o, out double hx, out double hy)
        {
            double w = Math.Max(1e-3, o.HoleDia);
            if (o.Shape == 0) { hx = hy = w / 2.0; return; }
            // 长圆孔的「长」= 总长（不小于孔宽）；方形孔就是边长
            double len = (o.Shape == 2) ? Math.Max(w, o.SlotLen) : w;
            // 转了角度：按长/短边的投影算
            double a = RhinoMath.ToRadians(o.HoleAngle);
            double ca = Math.Abs(Math.Cos(a)), sa = Math.Abs(Math.Sin(a));
            // Half-extents of the rotated box that bounds the hole. Example: a slot of width 8 and
            // total length 20 gives hx=10, hy=4 at 0°, and hx=4, hy=10 at 90°.
            hx = len / 2.0 * ca + w / 2.0 * sa;
            hy = len / 2.0 * sa + w / 2.0 * ca;
        }

        private static double HoleHalfAlong(Opt o)
        {
            HoleHalfSize(o, out double hx, out double hy);
            // When holes don't follow the curve, their angle to the tangent varies along it, so
            // the larger half-extent is used as a safe bound.
            if (!o.FollowCurve) return Math.Max(hx, hy);
            return hx;
        }

        // 孔中心落点（线上的长度位置）。Err 非空表示不合法。
        public class HolePlan { public List<double> S = new List<double>(); public double Step; public string Err; }
        /// <summary>
        /// Positions are arc lengths measured from the curve start. Both ends are trimmed by the
        /// margin, and the count and pitch are chosen by mode, as the worked numbers below show.
        /// </summary>
        public static HolePlan MakePlan(Opt o, double len, bool closed)
        {
            var r = new HolePlan();
            double pad = Math.Max(0, o.EndMargin);
            double avail = len - 2.0 * pad;
            if (avail < -1e-9) { r.Err = "两端留边太大，这条线上放不下孔"; return r; }
            // Values between -1e-9 and 0 count as rounding noise and are clamped to zero, so they
            // don't raise an error.
            if (avail < 0) avail = 0;
            // A closed curve with no margin is treated as a loop. Count mode then divides by count
            // instead of count-1, because the last interval wraps back to the start.
            bool wrap = closed && pad <= 1e-9;

            double eps = 1e-9 + Math.Abs(len) * 1e-12;
            int count; double pitch;
            if (o.ByCount)
            {
                count = Math.Max(1, o.Count);
                // Example for count mode: len=100, margin=10, so avail=80. With Count=5 on an open
                // curve, pitch=20 and the positions are 10, 30, 50, 70, 90. With Count=1, there is
                // one hole at the margin.
                pitch = wrap ? avail / count : (count > 1 ? avail / (count - 1) : 0);
            }
            else
            {
                if (avail <= 1e-9) { count = 1; pitch = 0; }
                else if (o.EndFit == 0)
                {
                    // 按间距去凑：总长整除不尽时，选跟预设最接近的那个数量铺开
                    double p0 = Math.Max(1e-6, o.Pitch);
                    // Rounds to the count nearest the requested pitch, then spreads the holes
                    // evenly. Example: avail=80, Pitch=30 gives floor(2.67+0.5)+1=4 holes at a
                    // pitch of 26.67. The minimum is 2, so both ends always get a hole.
                    count = (int)Math.Floor(avail / p0 + 0.5) + 1;
                    if (count < 2) count = 2;
                    pitch = avail / (count - 1);
                }
                else
                {
                    pitch = Math.Max(1e-6, o.Pitch);
                    // Keeps the exact pitch. Example: avail=80, Pitch=30 gives 3 holes at 0, 30
                    // and 60 past the margin. The remaining 20 is left empty, or, with EndFit=2,
                    // gets one extra hole at 80.
                    count = (int)Math.Floor(avail / pitch + 1e-9) + 1;
                    if (count < 1) count = 1;
                }
            }

            if (count > kMaxHoles)
            { r.Err = string.Format("孔数超过 {0} 个，请加大间距或减少数量", kMaxHoles); return r; }

            // On a loop, a wrapped last hole that lands on the first is removed next. Example: a
            // closed curve with len=100, margin 0 and EndFit 0 at Pitch 50 gives 0, 50, 100, and
            // 100 is dropped, leaving 0 and 50.
            for (int i = 0; i < count; i++) r.S.Add(pad + i * pitch);

            if (!o.ByCount && o.EndFit == 2 && avail > 1e-9 && (count - 1) * pitch < avail - eps)
                r.S.Add(pad + avail);

            // 闭合且没留边：最后一孔别跟第一孔叠在一起
            if (wrap && r.S.Count > 1 && r.S[r.S.Count - 1] >= len - eps) r.S.RemoveAt(r.S.Count - 1);

            r.Step = pitch;

            // 防呆：孔与孔会「连在一起」时拦住（>= 整个孔沿曲线方向的长度）
            double hhalf = HoleHalfAlong(o); // 跟曲线时 = 沿切向的半长；不跟曲线时取两向半长的较大者
            if (r.S.Count > 1)
            {
                // The required gap is strictly more than the full along-curve extent. For a round
                // hole of diameter 8, centre gaps of 8 or less are rejected.
                double g = MinGap(r.S, wrap ? len : 0);
                if (g <= 2.0 * hhalf + 1e-9) r.Err = "孔中心距必须大于孔沿线方向的长度，否则孔会连在一起";
            }
            return r;
        }

        // 相邻孔中心的最小间距（闭合线算第一孔和最后一孔的回绕间距）
        public static double MinGap(List<double> s, double wrapLen)
        {
            // Starts at MaxValue, so a list with fewer than two entries returns MaxValue.
            double g = double.MaxValue;
            for (int i = 1; i < s.Count; i++) g = Math.Min(g, s[i] - s[i - 1]);
            // Adds the wrap-around gap from the last hole to the first. Example: positions 0 and
            // 50 on a loop of 100 give 100-50+0=50.
            if (wrapLen > 0 && s.Count > 1) g = Math.Min(g, wrapLen - s[s.Count - 1] + s[0]);
            return g;
        }

        // 活动视窗的工作平面；取不到时用 WorldXY。
        private static Plane ActiveCPlane(RhinoDoc doc)
        {
            // Any failure, or an invalid plane, falls back to WorldXY.
            try
            {
                var vp = doc.Views.ActiveView != null ? doc.Views.ActiveView.ActiveViewport : null;
                if (vp != null)
                {
                    Plane p = vp.ConstructionPlane();
                    if (p.IsValid) return p;
                }
            }
            catch { }
            return Plane.WorldXY;
        }

        // ---------------------------------------------------------------
        // 孔的坐标系：原点在线上，X 轴 = 摆向（跟曲线 / 横着）。
        // 孔平面的法线取参考法线（平面曲线取其平面法线，其余取工作平面法线），
        // 再校正成垂直于线切向。
        // ---------------------------------------------------------------

        private static Vector3d RefNormal(Curve c, Plane cpl, double tol)
        {
            // A straight line has no single plane, so it keeps the construction-plane normal.
            var n = cpl.Normal; // 退路：视角工作面的法线
            Plane pl;
            // 只有非直线且是平面曲线时才取它的平面
            if (!c.IsLinear(tol) && c.TryGetPlane(out pl, Math.Max(tol, 1e-6)) && pl.IsValid)
                n = pl.ZAxis;
            // The normal is made to point to the same side as the construction plane, so holes on
            // every curve face the same way.
            if (n * cpl.Normal < 0) n = -n; // 翻一下，别让孔「绕到背面去」
            n.Unitize();
            return n;
        }

        private static bool HoleFrame(Curve c, double t, Vector3d nrm, Plane cpl, Opt o, out Plane frame)
        {
            frame = Plane.Unset;
            Point3d p = c.PointAt(t);
            if (!p.IsValid) return false;
            Vector3d tg = c.TangentAt(t);
            // A zero tangent falls back to the construction plane's X axis.
            if (!tg.Unitize()) tg = cpl.XAxis;

            // 孔的 Z（平面法线）取线的法线，校正成垂直于线切向
            Vector3d z = nrm;
            double dot = z * tg;
            if (Math.Abs(dot) > 0.999999)
            {
                // 和切向几乎平行，改用另一根参考
                Vector3d alt = (Math.Abs(tg * Vector3d.ZAxis) < 0.9) ? Vector3d.ZAxis : Vector3d.XAxis;
                z = Vector3d.CrossProduct(tg, alt);
            }
            else if (Math.Abs(dot) > 1e-12) z -= dot * tg;
            if (!z.Unitize()) return false;

            // 摆向：跟曲线 = 切向；横着 = 基准框 X 轴再正交化
            Vector3d xd;
            if (o.FollowCurve) xd = tg;
            else
            {
                // Projects the construction-plane X axis into the hole plane. If that vanishes, Z
                // crossed with the construction-plane Y axis is used instead.
                xd = cpl.XAxis - (cpl.XAxis * z) * z;
                if (xd.Length < 1e-9) xd = Vector3d.CrossProduct(z, cpl.YAxis);
            }
            if (!xd.Unitize()) return false;
            // Z × X gives a right-handed Y, so the frame's normal stays equal to z.
            var yd = Vector3d.CrossProduct(z, xd);
            if (!yd.Unitize()) return false;

            frame = new Plane(p, xd, yd);
            return frame.IsValid;
        }

        // 在孔坐标系里生成孔轮廓（圆 / 矩形 / 长圆）
        private static Curve MakeHoleCurve(Plane frame, Opt o, double tol)
        {
            var pl = frame;
            // Round holes ignore the angle. Other shapes turn about the frame normal at the hole
            // centre.
            if (o.Shape != 0 && Math.Abs(o.HoleAngle) > 1e-9)
                pl.Rotate(RhinoMath.ToRadians(o.HoleAngle), frame.ZAxis, frame.Origin);

            double w = Math.Max(1e-3, o.HoleDia);
            switch (o.Shape)
            {
                case 0: return new Circle(pl, w / 2.0).ToNurbsCurve();
                // A square of side w centred on the frame origin.
                case 1: return new Rectangle3d(pl, new Interval(-w / 2.0, w / 2.0), new Interval(-w / 2.0, w / 2.0)).ToNurbsCurve();
                default: return SlotCurve(pl, Math.Max(w, o.SlotLen), w, tol);
            }
        }

        // 长圆孔：在长度方向 = 两端半圆 + 中间直线（总长不足一个宽时退化成圆）
        private static Curve SlotCurve(Plane pl, double len, double wid, double tol)
        {
            double r = wid / 2.0;
            double straight = Math.Max(0, (len - wid) / 2.0);
            // When the length doesn't exceed the width, there is no straight part and the slot
            // becomes a circle of radius wid/2.
            if (straight <= RhinoMath.ZeroTolerance) return new Circle(pl, r).ToNurbsCurve();

            // 圆弧 + 直线 + 圆弧 + 直线，再 JoinCurves。
            var c1 = new Point3d(straight, r, 0);   // 右端的顶点
            // Points are built in WorldXY around the origin. Example: len=20, wid=8 gives r=4 and
            // straight=6, so the arc tips reach x=±10, which is half the total length.
            var c2 = new Point3d(-straight, r, 0);  // 左端的顶点
            var p1 = new Point3d(straight, -r, 0);  // 右端的底点
            var p2 = new Point3d(-straight, -r, 0); // 左端的底点
            var parts = new List<Curve>
            {
                new Arc(c1, new Point3d(straight + r, 0, 0), p1).ToNurbsCurve(),  // 右端半圆（顶 → 底）
                new Line(p1, p2).ToNurbsCurve(),                                  // 下直线
                new Arc(p2, new Point3d(-straight - r, 0, 0), c2).ToNurbsCurve(), // 左端半圆（底 → 顶）
                new Line(c2, c1).ToNurbsCurve()                                   // 上直线（从左端顶回右端顶）
            };
            // Returns null when joining fails. Otherwise only the first joined curve is used.
            var joined = Curve.JoinCurves(parts, tol);
            if (joined == null || joined.Length == 0) return null;
            var r0 = joined[0];
            r0.Transform(Transform.PlaneToPlane(Plane.WorldXY, pl)); // 底面是 WorldXY → 换到孔坐标系
            return r0;
        }

        // ---------------------------------------------------------------
        // 设置的保存 / 转换
        // ---------------------------------------------------------------
        private static string CfgPath => Acute.Cmd._AcuteIni.AcuteIni.PathOf("RhinoLinePunchConfig.txt", null, null);

        /// <summary>
        /// Reads one value per line, in the same order SaveCfg writes them. Missing or unparsable
        /// lines keep the field's default.
        /// </summary>
        private static Opt LoadCfg()
        {
            var o = new Opt();
            try
            {
                if (!File.Exists(CfgPath)) return o;
                var lines = File.ReadAllLines(CfgPath);
                int k = 0;
                // k is shared by both readers and advances whenever a line exists, even if parsing
                // fails, so later fields stay aligned with their lines.
                Func<double, double> RD = def => { return (k < lines.Length && double.TryParse(lines[k++], out var v)) ? v : def; };
                Func<int, int> RI = def => { return (k < lines.Length && int.TryParse(lines[k++], out var v)) ? v : def; };
                o.Shape = RI(o.Shape);
                o.HoleDia = RD(o.HoleDia);
                o.SlotLen = RD(o.SlotLen);
                o.HoleAngle = RD(o.HoleAngle);
                o.ByCount = RI(o.ByCount ? 1 : 0) != 0;
                o.Pitch = RD(o.Pitch);
                o.Count = RI(o.Count);
                o.EndFit = RI(o.EndFit);
                o.EndMargin = RD(o.EndMargin);
                o.FollowCurve = RI(o.FollowCurve ? 1 : 0) != 0;
                o.DeleteSource = RI(o.DeleteSource ? 1 : 0) != 0;
                o.CreateGroup = RI(o.CreateGroup ? 1 : 0) != 0;
                o.SelectAfter = RI(o.SelectAfter ? 1 : 0) != 0;
            }
            catch { }
            // Applied after reading, including when the file is missing or reading throws.
            // HoleAngle is not range-checked.
            if (o.HoleDia <= 0) o.HoleDia = 8;
            if (o.SlotLen <= 0) o.SlotLen = 20;
            if (o.Pitch <= 0) o.Pitch = 50;
            if (o.Count <= 0) o.Count = 5;
            if (o.EndMargin < 0) o.EndMargin = 0;
            if (o.Shape < 0 || o.Shape > 2) o.Shape = 0;
            if (o.EndFit < 0 || o.EndFit > 2) o.EndFit = 0;
            return o;
        }

        private static void SaveCfg(Opt o)
        {
            try
            {
                // The line order here is the format that LoadCfg reads; changing one means
                // changing the other. Write errors are ignored.
                File.WriteAllLines(CfgPath, new[]
                {
                    o.Shape.ToString(), o.HoleDia.ToString(), o.SlotLen.ToString(), o.HoleAngle.ToString(),
                    (o.ByCount ? 1 : 0).ToString(), o.Pitch.ToString(), o.Count.ToString(), o.EndFit.ToString(),
                    o.EndMargin.ToString(), (o.FollowCurve ? 1 : 0).ToString(),
                    (o.DeleteSource ? 1 : 0).ToString(), (o.CreateGroup ? 1 : 0).ToString(), (o.SelectAfter ? 1 : 0).ToString()
                });
            }
            catch { }
        }

        private static LinePunchNative.LinePunchIO ToIO(Opt o)
        {
            // guideLen, curveCount and closed are placeholders here; Run fills them from the
            // selection.
            return new LinePunchNative.LinePunchIO
            {
                guideLen = 0, holeDia = o.HoleDia, slotLen = o.SlotLen, holeAngle = o.HoleAngle,
                pitch = o.Pitch, endMargin = o.EndMargin, curveCount = 0, closed = 0,
                shape = o.Shape, byCount = o.ByCount ? 1 : 0, count = o.Count, endFit = o.EndFit,
                followCurve = o.FollowCurve ? 1 : 0, deleteSource = o.DeleteSource ? 1 : 0,
                createGroup = o.CreateGroup ? 1 : 0, selectCreated = o.SelectAfter ? 1 : 0
            };
        }

        private static Opt FromIO(LinePunchNative.LinePunchIO io)
        {
            // Clamps panel values into the ranges that MakePlan and HoleFrame expect. Non-positive
            // sizes fall back to the same defaults LoadCfg uses.
            return new Opt
            {
                Shape = Math.Min(2, Math.Max(0, io.shape)),
                HoleDia = io.holeDia > 0 ? io.holeDia : 8,
                SlotLen = io.slotLen > 0 ? io.slotLen : 20,
                HoleAngle = io.holeAngle,
                ByCount = io.byCount != 0,
                Pitch = io.pitch > 0 ? io.pitch : 50,
                Count = Math.Max(1, io.count),
                EndFit = Math.Min(2, Math.Max(0, io.endFit)),
                EndMargin = Math.Max(0, io.endMargin),
                FollowCurve = io.followCurve != 0,
                DeleteSource = io.deleteSource != 0,
                CreateGroup = io.createGroup != 0,
                SelectAfter = io.selectCreated != 0
            };
        }
    }
}
