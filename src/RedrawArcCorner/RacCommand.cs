/*
 * Runs the corner-redraw command on curves: it takes the preselected curves, or else prompts for
 * curves with four numeric options, and saves the settings back through RacConfig. Each curve goes
 * through Rac.Redraw and the result replaces the document object, all inside one undo record.
 * Per-curve counts, the largest deviation and a radius histogram are gathered along the way. The
 * command ends with a single summary line that lists failures separately from curves that could
 * not be replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.RedrawArcCorner
{
    public static class RacCommand
    {
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            var opt = RacConfig.Load(doc);

            // 先吃预选(选中的曲线): 非曲线/已删除的线不要, 没有就在命令行里选
            var sel = doc.Objects.GetSelectedObjects(false, false)
                .Where(x => x != null && !x.IsDeleted && x.Geometry is Curve).ToList();
            // Preselected curves skip the prompt entirely, so the options can only be changed when
            // nothing is selected.
            if (sel.Count > 0)
            {
                // A fixed radius of zero or less means the radius is chosen automatically, and the
                // message says so.
                string rs = opt.FixedR > 0 ? Rac.F(opt.FixedR) : "自动";
                RhinoApp.WriteLine($"重绘圆弧角: 用预选的 {sel.Count} 条线(参数: 直线容差 {Rac.F(opt.Tol)} / 最短直线 {Rac.F(opt.MinLine)} / 半径取整 {Rac.F(opt.Round)} / 固定半径 {rs})");
            }
            else
            {
                GetObject go;
                GetResult res;
                // A fresh GetObject is built on every pass, so each new prompt starts from the
                // values the user just set.
                do
                {
                    go = new GetObject();
                    go.SetCommandPrompt("选要重绘圆弧角的曲线(点一条或框选一批, 回车确定)");
                    go.GeometryFilter = ObjectType.Curve;
                    go.GroupSelect = true;
                    go.SubObjectSelect = false;
                    // Preselection is switched off here because it was already handled above.
                    go.EnablePreSelect(false, true);

                    var odTol = new OptionDouble(opt.Tol, 1e-6, 1e6);
                    var odMin = new OptionDouble(opt.MinLine, 1e-6, 1e9);
                    var odRound = new OptionDouble(opt.Round, 0, 1e6);
                    var odFix = new OptionDouble(opt.FixedR, 0, 1e9);
                    go.AddOptionDouble("直线容差", ref odTol);
                    go.AddOptionDouble("最短直线", ref odMin);
                    go.AddOptionDouble("半径取整", ref odRound);
                    go.AddOptionDouble("固定半径", ref odFix);

                    // Asks for at least one curve with no upper limit. Clicking an option returns
                    // Option, which loops back to prompt again.
                    res = go.GetMultiple(1, 0);
                    opt.Tol = odTol.CurrentValue;
                    opt.MinLine = odMin.CurrentValue;
                    opt.Round = odRound.CurrentValue;
                    opt.FixedR = odFix.CurrentValue;
                } while (res == GetResult.Option);

                RacConfig.Save(opt);      // 调了参数, 交互里存一份
                if (res != GetResult.Object) return;

                // Distinct keeps a curve that was picked twice from being redrawn and replaced
                // twice.
                sel = go.Objects().Select(r => r.Object()).Where(x => x != null && x.Geometry is Curve)
                               .Distinct().ToList();
            }
            RacConfig.Save(opt);

            if (sel.Count == 0) return;

            int ok = 0, lines = 0, arcs = 0, sharp = 0, locked = 0;
            double maxDev = 0;
            var hist = new SortedDictionary<double, int>();
            var fail = new List<string>();

            // The finally block closes the undo record even if Redraw throws, and only when a
            // record was actually opened (nonzero id).
            uint us = doc.BeginUndoRecord("重绘圆弧角");
            try
            {
                foreach (var ro in sel)
                {
                    var res = Rac.Redraw(ro.Geometry as Curve, opt, doc.ModelAbsoluteTolerance);
                    if (!res.Ok) { fail.Add(res.Error); continue; }

                    // 锁图层 / 已删除对象上 Replace 会返回 false, 单独算出来单独提示
                    if (!doc.Objects.Replace(ro.Id, res.Curve)) { locked++; continue; }
                    ok++;
                    lines += res.Lines;
                    arcs += res.Arcs;
                    sharp += res.Sharp;
                    maxDev = Math.Max(maxDev, res.MaxDev);
                    foreach (var t in res.Radii)
                    {
                        // For example, 12.0000001 and 11.9999999 both become the key 12.0, so they
                        // count as one radius.
                        var k = Math.Round(t, 3);   // 取整後會有浮點誤差, 同半徑要歸在一起
                        hist.TryGetValue(k, out int c);
                        hist[k] = c + 1;
                    }
                }
            }
            finally { if (us > 0) doc.EndUndoRecord(us); }

            doc.Views.Redraw();

            string msg = $"重绘圆弧角: 改好 {ok} 条(直线 {lines} 段、圆弧 {arcs} 个、尖角 {sharp} 个";
            // The SortedDictionary lists radii in ascending order. Only the first eight are shown,
            // each with a ×count when it occurs more than once, and "…" marks that more were left
            // out.
            if (hist.Count > 0)
                msg += "; 半径 " + string.Join(" ",
                    hist.Take(8).Select(kv => "R" + Rac.F(kv.Key) + (kv.Value > 1 ? "×" + kv.Value : ""))) +
                    (hist.Count > 8 ? " …" : "");
            if (ok > 0) msg += $"; 和原线最大偏差 {Rac.F(maxDev)}";
            msg += ")";

            if (fail.Count > 0)
            {
                // Failure texts are de-duplicated, and at most three are shown.
                msg += $"; 没改 {fail.Count} 条: " + string.Join(" / ", fail.Distinct().Take(3));
                if (fail.Any(f => f.Contains("最短直线") || f.Contains("弯的")))
                    msg += "  (可以调小「最短直线」或调大「直线容差」再试)";
            }
            if (locked > 0) msg += $"; ★{locked} 条换不了(可能在锁定的图层上)";

            RhinoApp.WriteLine(msg + "。");
        }
    }
}
