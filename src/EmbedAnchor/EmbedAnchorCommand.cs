/*
 * Run lets the user pick closed curves that fit circles, turns each into a Circle, and sets the
 * bar diameter from the smallest hole. It then loops on a command-line option prompt that shares
 * one EaParams. Each pass dedupes the holes, builds rods with solids, shows them in the preview
 * conduit, and writes the one changed option back into the parameters. Enter ends the loop only
 * when no rod reports an error, and any other result cancels. After the loop, parameters are saved
 * whether the user accepted or cancelled, and accepted rods are rebuilt and added as breps inside
 * one undo record, followed by a summary and warnings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.EmbedAnchor
{
    /// <summary>
    /// 预埋件(锚筋): 选圆孔, 在每个孔上做一根锚筋(螺杆 + 可选弯钩)。
    /// 螺杆直径由最小孔径自动算, 要比孔细, 不然穿不过去。
    /// 只输出模型实体(图层"预埋件"), 不生成图。
    /// </summary>
    public static class EmbedAnchorCommand
    {
        private const string LayerName = "预埋件";

        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // The 1e-6 floor keeps tol positive even if the document's absolute tolerance is zero.
            double tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-6);
            double angTol = doc.ModelAngleToleranceRadians;
            // The circle-fit tolerance is ten times tol but never below 0.01, so tol 0.001 gives
            // 0.01 and tol 0.02 gives 0.2.
            double circTol = Math.Max(tol * 10.0, 0.01);

            // —— 选孔
            var go = new GetObject();
            go.SetCommandPrompt("预埋件: 选孔(圆, 也可以点实体上的圆孔边), 回车确定");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = true;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            // Only closed curves that fit a circle within circTol can be picked, so hole edges on
            // solids qualify through sub-object selection.
            go.SetCustomGeometryFilter((o, g, ci) =>
                g is Curve cv && cv.IsClosed && cv.TryGetCircle(out _, circTol));

            // At least one object is required, with no upper limit; cancelling or any other result
            // exits without changes.
            if (go.GetMultiple(1, 0) != GetResult.Object)
                return;

            var circles = new List<Circle>();
            foreach (ObjRef or in go.Objects())
            {
                Curve cv = or.Curve();
                // The circle is fitted again here because the filter accepted the pick but kept no
                // Circle.
                if (cv != null && cv.TryGetCircle(out Circle c, circTol))
                    circles.Add(c);
            }
            if (circles.Count == 0)
            {
                RhinoApp.WriteLine("预埋件: 没选到圆。");
                return;
            }
            // Clearing the selection here means that only the newly added rods end up selected.
            doc.Objects.UnselectAll();

            var p = new EaParams();
            EaConfig.Load(p);

            double diaMin = circles.Min(c => c.Diameter);
            double diaMax = circles.Max(c => c.Diameter);
            // This overrides any loaded diameter, so each run starts from the smallest hole rather
            // than the saved value.
            p.D = EmbedAnchor.AutoBarDia(diaMin);

            // —— 面板 + 实时预览
            var preview = new EaConduit();
            List<Circle> holes = null;
            int dups = 0;
            bool accepted = false;
            try
            {
                preview.Enabled = true;
                while (true)
                {
                    // Dedupe runs on every pass because its result depends on p.Flip, and dups
                    // keeps the count of circles it dropped.
                    holes = EmbedAnchor.Dedupe(circles, p.Flip, tol, out dups);
                    var rods = EmbedAnchor.Build(holes, p, tol, angTol, solids: true);
                    preview.Set(rods);
                    doc.Views.Redraw();

                    // Only the first failing rod is reported on each pass.
                    EaRod fail = rods.FirstOrDefault(r => r.Error != null);
                    if (fail != null)
                        RhinoApp.WriteLine("❌ 预埋件: " + fail.Error);

                    var go2 = new GetOption();
                    // AcceptNothing makes Enter return GetResult.Nothing, which is treated as
                    // accept.
                    go2.SetCommandPrompt(Summary(p, holes.Count, rods) + ", 回车生成");
                    go2.AcceptNothing(true);

                    var optD = new OptionDouble(p.D, 0.01, 100000.0);
                    var optL = new OptionDouble(p.Length, 0.01, 1000000.0);
                    go2.AddOptionDouble("螺杆直径", ref optD);
                    go2.AddOptionDouble("长度", ref optL);

                    // With shape 0 the hook options are not shown, so optH and optB stay null and
                    // iDir stays -1.
                    int iShape = go2.AddOptionList("形状", EmbedAnchor.ShapeNames, p.Shape);
                    int iDir = -1;
                    OptionDouble optH = null, optB = null;
                    if (p.Shape != 0)
                    {
                        optH = new OptionDouble(p.Hook, 0.0, 1000000.0);
                        optB = new OptionDouble(p.BendIn, 0.0, 1000000.0);
                        go2.AddOptionDouble("弯钩长", ref optH, "弯钩平直段, 0 = 自动");
                        go2.AddOptionDouble("弯弧内径", ref optB, "弯弧内直径, 0 = 自动");
                        iDir = go2.AddOptionList("弯钩朝向", EmbedAnchor.DirNames, p.Dir);
                    }

                    var optAbove = new OptionDouble(p.Above, 0.0, 1000000.0);
                    var optFlip = new OptionToggle(p.Flip, "否", "是");
                    go2.AddOptionDouble("外露", ref optAbove, "顶端高出孔面多少");
                    go2.AddOptionToggle("反向", ref optFlip);

                    GetResult res = go2.Get();
                    if (res == GetResult.Nothing)
                    {
                        // Enter is refused while any rod has an error, and the prompt is shown
                        // again.
                        if (fail != null)
                        {
                            RhinoApp.WriteLine("预埋件: 有锚筋生成不出来, 先改参数(或 Esc 取消)。");
                            continue;
                        }
                        accepted = true;
                        break;
                    }
                    // Escape or any other non-option result leaves the loop with accepted still
                    // false.
                    if (res != GetResult.Option)
                        break;

                    // Every value is copied back on each option pick, because the option objects
                    // are created fresh on every pass. The two list options are read only when
                    // they are the option that was picked.
                    p.D = optD.CurrentValue;
                    p.Length = optL.CurrentValue;
                    if (optH != null) p.Hook = optH.CurrentValue;
                    if (optB != null) p.BendIn = optB.CurrentValue;
                    p.Above = optAbove.CurrentValue;
                    p.Flip = optFlip.CurrentValue;
                    if (go2.OptionIndex() == iShape)
                        p.Shape = go2.Option().CurrentListOptionIndex;
                    else if (iDir >= 0)
                    {
                        if (go2.OptionIndex() == iDir)
                            p.Dir = go2.Option().CurrentListOptionIndex;
                    }
                }
            }
            finally
            {
                // This runs even if building throws, so the preview never stays on after the
                // command.
                preview.Enabled = false;
                doc.Views.Redraw();
            }
            EaConfig.Save(p);
            if (!accepted) return;

            // The rods are rebuilt from the final parameters. holes still matches p.Flip because
            // accepting does not change p.
            var finalRods = EmbedAnchor.Build(holes, p, tol, angTol, solids: true);

            // —— 图层 + 生成实体(没有实体的不往文档里放)
            int added = 0, skipped = 0;
            // All added breps share one undo record, so a single undo removes them together.
            var recordH = doc.BeginUndoRecord(LayerName);
            try
            {
                var attr = doc.CreateDefaultAttributes();
                // If the layer cannot be found or created, the default attributes' layer is kept.
                int li = LayerIndex(doc);
                if (li >= 0)
                    attr.LayerIndex = li;

                foreach (EaRod r in finalRods)
                {
                    // Rods without a solid are counted as skipped and never added to the document.
                    if (r.Solid == null) { skipped++; continue; }
                    Guid id = doc.Objects.AddBrep(r.Solid, attr);
                    if (id == Guid.Empty) { skipped++; continue; }
                    // 生成后保持选中。
                    doc.Objects.Select(id, true, true);
                    added++;
                }
            }
            finally
            {
                doc.EndUndoRecord(recordH);
                doc.Views.Redraw();
            }

            var lens = finalRods.Where(r => r.Solid != null).Select(r => r.CutLength).ToList();
            string msg = string.Format(CultureInfo.InvariantCulture,
                "✅ 预埋件: 生成 {0} 根 Φ{1:0.##} {2}, 竖向总长 {3:0.##}",
                added, p.D, EmbedAnchor.ShapeNames[p.Shape], p.Length);
            if (p.Shape != 0)
                msg += string.Format(CultureInfo.InvariantCulture,
                    ", 弯钩平直段 {0:0.##}、弯弧内径 {1:0.##}", EmbedAnchor.HookOf(p), EmbedAnchor.BendInOf(p));
            if (lens.Count > 0)
                msg += string.Format(CultureInfo.InvariantCulture, ", 下料长度(中心线) {0:0.#}", lens.Max());
            msg += ", 放在图层「预埋件」并已选中。";
            RhinoApp.WriteLine(msg);

            if (dups > 0)
                RhinoApp.WriteLine(string.Format("  同一个孔选了上下两圈的只算一根(去掉 {0} 圈)。", dups));
            // The 1e-9 slack makes a bar exactly as wide as the hole trigger the warning too.
            if (p.D >= diaMin - 1e-9)
                RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture,
                    "  ★螺杆 Φ{0:0.##} 不比孔 Φ{1:0.##} 细, 穿不过去, 看一下直径。", p.D, diaMin));
            // Holes that differ by more than ten times tol all got the same bar diameter, so this
            // notes the range.
            if (diaMax - diaMin > tol * 10)
                RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture,
                    "  孔径不一样(Φ{0:0.##} ~ Φ{1:0.##}), 都用同一个螺杆直径。", diaMin, diaMax));
            if (skipped > 0)
                RhinoApp.WriteLine(string.Format("  ★{0} 根没生成出来。", skipped));
        }

        // —— 参数面板 / 日志

        private static string Summary(EaParams p, int n, List<EaRod> rods)
        {
            // HookOf and BendInOf supply the effective values, and "自动" is shown when the stored
            // value is 0. The cut length is the maximum over rods that have a path, so it still
            // appears when a solid fails.
            var ci = CultureInfo.InvariantCulture;
            string s = string.Format(ci, "预埋件 {0} 根: Φ{1:0.##} 长 {2:0.##} {3}",
                n, p.D, p.Length, EmbedAnchor.ShapeNames[p.Shape]);
            if (p.Shape != 0)
                s += string.Format(ci, "(平直段 {0:0.##}{1} 内径 {2:0.##}{3} {4})",
                    EmbedAnchor.HookOf(p), p.Hook > 0 ? "" : "自动",
                    EmbedAnchor.BendInOf(p), p.BendIn > 0 ? "" : "自动",
                    EmbedAnchor.DirNames[p.Dir]);

            var lens = rods.Where(r => r.Path != null).Select(r => r.CutLength).ToList();
            if (lens.Count > 0)
                s += string.Format(ci, " 下料 {0:0.#}", lens.Max());
            return s;
        }

        /// <summary>“预埋件”层: 没有就建一个, 开着, 锁关掉。找不到返回 -1。</summary>
        private static int LayerIndex(RhinoDoc doc)
        {
            // The layer is looked up by full path at top level, and a grey layer is created only
            // if that lookup fails. It is then made visible and unlocked so the new rods can be
            // seen and selected.
            int idx = doc.Layers.FindByFullPath(LayerName, -1);
            if (idx < 0)
            {
                var layer = new Layer { Name = LayerName, Color = Color.FromArgb(90, 90, 90) };
                idx = doc.Layers.Add(layer);
                if (idx < 0) return -1;
            }
            var lay = doc.Layers[idx];
            if (!lay.IsVisible) lay.IsVisible = true;
            if (lay.IsLocked) lay.IsLocked = false;
            return idx;
        }
    }
}
