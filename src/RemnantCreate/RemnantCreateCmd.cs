/*
 * Runs the offcut command from start to finish. A first prompt loop settles the stock sheet,
 * either picked as a frame (its bounding box) or typed as a size and then placed with a point. It
 * collects the nested parts, either picked by window or gathered inside the picked frame, and
 * turns their bounding boxes into obstacles for RemnantCore.Compute. A second loop previews the
 * resulting pieces and toggles which to keep, recomputing only when inset or minimum width change.
 * The kept pieces are numbered from the library's sequence, drawn inside one undo record, and
 * appended to the library; every exit path turns the RemnantPreview off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Acute.Cmd._AcuteRemnant;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.RemnantCreate
{
    public static class RemnantCreateCmd
    {
        /// <summary>
        /// Builds a closed axis-aligned rectangle at z = 0, repeating the first corner as a fifth
        /// point.
        /// </summary>
        static Polyline RectPl(double x0, double y0, double w, double h)
        {
            return new Polyline(new[] {
            new Point3d(x0,     y0,     0), new Point3d(x0+w, y0,     0),
            new Point3d(x0 + w, y0+h,   0), new Point3d(x0,   y0 + h, 0),
            new Point3d(x0,     y0,     0)
        });
        }

        /// <summary>
        /// Flattens a piece outline to z = 0 and closes it by appending the first vertex.
        /// </summary>
        static Polyline PiecePl(RemnantPiece p)
        {
            var pl = new Polyline(p.Outline.Select(q => new Point3d(q.X, q.Y, 0)));
            pl.Add(pl[0]);   // 闭合
            return pl;
        }

        /// <summary>提示敲一串字,回车 = 不变;敲 - = 清空。</summary>
        static string Ask(string prompt, string def)
        {
            var gs = new GetString();
            gs.SetCommandPrompt(prompt + "(回车 = 不变, 敲 - = 清空)");
            if (!string.IsNullOrEmpty(def)) gs.SetDefaultString(def);
            gs.AcceptNothing(true);
            gs.GetLiteralString();
            // Cancel or any non-success result keeps the previous value.
            if (gs.CommandResult() != Rhino.Commands.Result.Success) return def;
            var s = gs.StringResult();
            if (s == null) return def;
            s = s.Trim();
            // A typed "-" is the only way to clear a value, because an empty Enter keeps the
            // default.
            return s == "-" ? "" : s;
        }

        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            var cfg = RemnantConfig.Load();

            // Placeholder only; it is replaced either from the picked frame or from the placed
            // corner point.
            var rect = new RemRect();
            // Guid.Empty means no frame was picked, which later selects the "place a corner and
            // window-select parts" branch.
            Guid boardId = Guid.Empty;

            // ─── 先点选原料框 ───
            while (true)
            {
                var gb = new GetObject();
                gb.SetCommandPrompt(string.Format(
                    "生成余料: 点选原料框, 或敲原料尺寸 宽*高(回车 = {0}) [材质 {1} / 厚度 {2} / 标签 {3}]",
                    RemnantCore.SizeText(cfg.W, cfg.H),
                    cfg.Material.Length > 0 ? cfg.Material : "未填",
                    cfg.Thick.Length > 0 ? cfg.Thick : "未填",
                    cfg.Template.Replace("|", " / ")));
                gb.GeometryFilter = ObjectType.Curve;
                gb.SubObjectSelect = false;
                // Preselected objects are not taken, so the user must pick the frame inside this
                // prompt.
                gb.EnablePreSelect(false, true);
                gb.AcceptString(true);
                gb.AcceptNothing(true);

                // 整个过程里经常要调的数:一并放在这行选项里,不用退出命令
                var odIn = new OptionDouble(cfg.Inset, 0, 10000);
                var odMin = new OptionDouble(cfg.MinWidth, 0, 100000);
                var odH = new OptionDouble(cfg.TextH, 0.1, 10000);
                gb.AddOptionDouble("缩进", ref odIn);
                gb.AddOptionDouble("最小宽度", ref odMin);
                // 材质/厚度/备注也放在这行选项里
                int opMat = gb.AddOption("材质"), opThick = gb.AddOption("厚度"), opNote = gb.AddOption("备注");
                gb.AddOptionDouble("字高", ref odH);
                int opTpl = gb.AddOption("标签格式");

                // The option values are copied back after every result, including cancel, so
                // edited settings are still saved at the cancel exit.
                var r = gb.Get();
                cfg.Inset = odIn.CurrentValue;
                cfg.MinWidth = odMin.CurrentValue;
                cfg.TextH = odH.CurrentValue;
                if (r == GetResult.Option)
                {
                    int oi = gb.OptionIndex();
                    if (oi == opMat) cfg.Material = Ask("材质(如 Q235 / 304 / 铝)", cfg.Material);
                    else if (oi == opThick) cfg.Thick = Ask("厚度(数字 = mm, 如 3 / 1.5)", cfg.Thick);
                    else if (oi == opNote) cfg.Note = Ask("备注(标签格式里有 {备注} 才打出来)", cfg.Note);
                    else if (oi == opTpl)
                    {
                        RhinoApp.WriteLine("标签格式: 可用 {编号} {材质} {厚度} {尺寸} {面积} {日期} {备注}, "
                            + "竖线 | 换行。默认: {编号}  {材质}  {厚度}|{尺寸}  {日期}");
                        cfg.Template = Ask("标签格式", cfg.Template);
                        if (string.IsNullOrWhiteSpace(cfg.Template)) cfg.Template = "{编号}  {材质}  {厚度}|{尺寸}  {日期}";
                    }
                    // The loop restarts with rect, boardId, cfg.W and cfg.H unchanged, so a frame
                    // picked earlier is not lost.
                    continue;   // 参数改了,重开这一轮(原有的尺寸保留)
                }

                if (r == GetResult.Object)
                {
                    var obj = gb.Object(0).Object();
                    var bb = obj != null ? obj.Geometry.GetBoundingBox(true) : BoundingBox.Empty;
                    // Rejects picks whose box is under 1 unit wide or tall, such as a point or an
                    // axis-parallel line.
                    if (!bb.IsValid || bb.Max.X - bb.Min.X < 1 || bb.Max.Y - bb.Min.Y < 1)
                    {
                        RhinoApp.WriteLine("点到的不是一个框(要点板材外框那条线), 再点一次或敲尺寸。");
                        continue;
                    }
                    // 板框的包围盒当原料矩形
                    rect = new RemRect(bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y);
                    boardId = obj.Id;
                    // Stores the rounded frame size as the default shown for the next run.
                    cfg.W = Math.Round(rect.W, 3);
                    cfg.H = Math.Round(rect.H, 3);
                }
                else if (r == GetResult.String)
                {
                    double w, h;
                    if (!RemnantCore.ParseSize(gb.StringResult(), out w, out h))
                    {
                        RhinoApp.WriteLine("尺寸看不懂: 「" + gb.StringResult() + "」, 请输入 3000*1500 这样的, 或者点原料框。");
                        continue;
                    }
                    // A typed size leaves boardId empty, so the sheet is placed by a point later.
                    cfg.W = w; cfg.H = h;
                }
                else if (r != GetResult.Nothing) { cfg.Save(); return; }   // Cancel
                // Object, String and Nothing all fall through to here; Nothing uses the size
                // already in cfg.
                break;
            }
            cfg.Save();

            var prev = new RemnantPreview();
            try
            {
                // When a frame was picked, W and H are its rounded size, and they serve the 98%
                // frame test below.
                double W = cfg.W, H = cfg.H;

                // ─── 原料的位置和板上已排的零件 ───
                int lyrPart = doc.Layers.FindByFullPath(cfg.Layer, -1);
                int lyrMark = doc.Layers.FindByFullPath(cfg.MarkLayer, -1);
                List<RhinoObject> objs;
                if (boardId == Guid.Empty)
                {
                    var gp = new GetPoint();
                    gp.SetCommandPrompt(string.Format("点原料 {0} 的左下角(原点)", RemnantCore.SizeText(W, H)));
                    // 跟鼠标时就把原料框画出来,点在哪儿角上就对得上
                    gp.DynamicDraw += (s, e) =>
                        e.Display.DrawPolyline(RectPl(e.CurrentPoint.X, e.CurrentPoint.Y, W, H),
                            Color.FromArgb(255, 128, 0), 2);
                    // Returning inside the try still runs the finally, which turns the preview
                    // off.
                    if (gp.Get() != GetResult.Point) return;
                    var pt = gp.Point();
                    rect = new RemRect(pt.X, pt.Y, pt.X + W, pt.Y + H);

                    prev.Board = RectPl(pt.X, pt.Y, W, H);
                    prev.Enabled = true;
                    doc.Views.Redraw();
                    var gz = new GetObject();
                    gz.SetCommandPrompt("框选这张板上已经排好的零件(回车确定; 一个都不选 = 整张板都是余料)");
                    gz.GroupSelect = true;
                    gz.SubObjectSelect = false;
                    gz.EnablePreSelect(false, true);
                    gz.AcceptNothing(true);
                    // Objects on the output part or label layers are rejected, so earlier offcuts
                    // and their labels are never counted as nested parts.
                    gz.SetCustomGeometryFilter((ro, g, ci) => ro == null
                        || (ro.Attributes.LayerIndex != lyrPart && ro.Attributes.LayerIndex != lyrMark));
                    // Minimum 1 with maximum 0 allows any number of objects, and AcceptNothing
                    // turns a bare Enter into "no parts", so the whole sheet counts as offcut.
                    var rz = gz.GetMultiple(1, 0);
                    if (rz != GetResult.Object && rz != GetResult.Nothing) return;   // Cancel = 放弃操作
                    // Distinct drops repeated entries so a part is not counted twice.
                    objs = rz == GetResult.Object
                        ? gz.Objects().Select(rr => rr.Object()).Where(x => x != null).Distinct().ToList()
                        : new List<RhinoObject>();
                }
                else
                {
                    prev.Board = RectPl(rect.X0, rect.Y0, rect.W, rect.H);
                    prev.Enabled = true;
                    objs = RemnantDraw.ObjectsInBoard(doc, rect, boardId, cfg);
                    RhinoApp.WriteLine(string.Format("生成余料: 原料框 {0}, 框里取到 {1} 个对象当已排零件。",
                        RemnantCore.SizeText(Math.Round(rect.W, 1), Math.Round(rect.H, 1)), objs.Count));
                }

                // ─── 只读图上已有的图元:零件 = 没贴住板框的 ───
                var pcs = new List<RemRect>();
                // These counters feed only the status text in the prompt.
                int skBig = 0, skOut = 0;
                foreach (var o in objs)
                {
                    var obb = o.Geometry.GetBoundingBox(true);
                    if (!obb.IsValid) continue;
                    var r = new RemRect(obb.Min.X, obb.Min.Y, obb.Max.X, obb.Max.Y);
                    // An object with positive width and height that does not overlap the sheet is
                    // skipped as lying off the board.
                    if (!r.Overlaps(rect, 0) && r.W > 0 && r.H > 0) { skOut++; continue; }
                    // For example, with a 3000×1500 sheet an object of 2950×1480 passes both 2940
                    // and 1470 and is skipped as the frame itself.
                    if (r.W >= W * 0.98 && r.H >= H * 0.98) { skBig++; continue; }   // 板框自己
                    pcs.Add(r);
                }

                // 留下与输出
                var libPath = RemnantLib.DefaultPath;
                int seq;
                // The library is read here only for the next sequence number, so the preview can
                // show real numbers.
                RemnantLib.Load(libPath, out seq);

                List<RemnantPiece> pieces = null;
                var keep = new List<bool>();
                // Recompute runs only on the first pass and after inset or minimum width change;
                // toggling pieces keeps the current keep list.
                bool recompute = true;
                while (true)
                {
                    if (recompute)
                    {
                        pieces = RemnantCore.Compute(rect, pcs, cfg.Opt);
                        // keep is parallel to pieces; only index 0 starts selected, the same index
                        // the "只留最大" option keeps.
                        keep = pieces.Select((p, k) => k == 0).ToList();        // ★默认只留最大的 1 块
                        recompute = false;
                    }

                    // 编号预览
                    var noOf = new string[pieces.Count];
                    // Numbers go only to kept pieces, in order. For example, with seq 7 and keep
                    // [true, false, true], the pieces get NoOf(prefix,7), none and NoOf(prefix,8),
                    // matching the numbering done when drawing.
                    int seq2 = 0;
                    for (int k = 0; k < pieces.Count; k++)
                        if (keep[k]) noOf[k] = RemnantLib.NoOf(cfg.Prefix, seq + seq2++);

                    prev.Pieces = pieces.Select(PiecePl).ToList();
                    // A fresh copy is assigned, so toggles show only after the next pass reassigns
                    // it.
                    prev.Keep = keep.ToList();
                    // Each dot sits at the centre of the piece's LabelBox and shows its number, or
                    // "不要" if unkept, plus the rounded size.
                    prev.Dots = pieces.Select((p, k) => (
                        new Point3d((p.LabelBox.X0 + p.LabelBox.X1) / 2, (p.LabelBox.Y0 + p.LabelBox.Y1) / 2, 0),
                        (keep[k] ? noOf[k] : "不要") + "  " + Math.Round(p.Box.W) + "×" + Math.Round(p.Box.H))).ToList();
                    doc.Views.Redraw();

                    // ─── 确认 ───
                    string stat = string.Format("零件 {0} 个{1}{2}",
                        pcs.Count,
                        skBig > 0 ? string.Format(", 板框 {0} 个不算", skBig) : "",
                        skOut > 0 ? string.Format(", 板外 {0} 个不算", skOut) : "");
                    string matTag = string.Format("[厚度 {0} / 材质 {1}]",
                        cfg.Thick.Length > 0 ? cfg.Thick : "未填",
                        cfg.Material.Length > 0 ? cfg.Material : "未填");
                    int nKeep = keep.Count(b => b);
                    var gp = new GetPoint();
                    if (pieces.Count == 0)
                        gp.SetCommandPrompt(stat + ": 没有剩下够大的余料(可以把缩进 / 最小宽度改小), 回车退出");
                    else if (pieces.Count == 1)
                        gp.SetCommandPrompt(string.Format("{0}: 余料 1 块 {1:0.000}m² {2}, 回车 = 画出来并存进余料库",
                            stat, pieces[0].Area / 1e6, matTag));
                    else
                        gp.SetCommandPrompt(string.Format("{0}: 余料 {1} 块, 已选 {2} 块 {3:0.000}m² {4}, "
                            + "点余料 = 选上/去掉, 回车 = 存选中的",
                            stat, pieces.Count, nKeep, pieces.Where((p, k) => keep[k]).Sum(p => p.Area) / 1e6, matTag));
                    gp.AcceptNothing(true);
                    // 全选/只留最大;放弃(Esc)= 整个放弃
                    int opAll = -1, opBig = -1;
                    // With only one piece these options are not added, and their -1 indexes never
                    // match OptionIndex.
                    if (pieces.Count > 1) { opAll = gp.AddOption("全选"); opBig = gp.AddOption("只留最大"); }
                    int opThick = gp.AddOption("厚度"), opMat = gp.AddOption("材质"), opNote = gp.AddOption("备注");
                    var odInset = new OptionDouble(cfg.Inset, 0, 10000);
                    var odMin = new OptionDouble(cfg.MinWidth, 0, 100000);
                    gp.AddOptionDouble("缩进", ref odInset);
                    gp.AddOptionDouble("最小宽度", ref odMin);
                    int opAbort = gp.AddOption("放弃");
                    var r2 = gp.Get();

                    if (r2 == GetResult.Option)
                    {
                        int oi = gp.OptionIndex();
                        if (oi == opAbort) { RhinoApp.WriteLine("生成余料: 放弃了, 什么都没留。"); return; }
                        if (oi == opAll) { for (int k = 0; k < keep.Count; k++) keep[k] = true; }
                        else if (oi == opBig) { for (int k = 0; k < keep.Count; k++) keep[k] = k == 0; }
                        else if (oi == opThick) { cfg.Thick = Ask("厚度(数字 = mm, 如 3 / 1.5)", cfg.Thick); cfg.Save(); }
                        else if (oi == opMat) { cfg.Material = Ask("材质(如 Q235 / 304 / 铝)", cfg.Material); cfg.Save(); }
                        else if (oi == opNote) { cfg.Note = Ask("备注(标签格式里有 {备注} 才打出来)", cfg.Note); cfg.Save(); }
                        else if (odInset.CurrentValue != cfg.Inset || odMin.CurrentValue != cfg.MinWidth)
                        {
                            cfg.Inset = odInset.CurrentValue; cfg.MinWidth = odMin.CurrentValue;
                            cfg.Save();
                            recompute = true;
                        }
                    }
                    else if (r2 == GetResult.Point)
                    {
                        var pt = gp.Point();
                        // A negative index means the point lies in no piece; otherwise that
                        // piece's keep flag flips.
                        int hit = RemnantCore.PieceAt(pieces, pt.X, pt.Y);
                        if (hit < 0) RhinoApp.WriteLine("生成余料: 点到的地方不在哪块余料里, 点余料框里面。");
                        else keep[hit] = !keep[hit];
                    }
                    else if (r2 == GetResult.Nothing)
                    {
                        // Enter exits with zero pieces, or with at least one kept; with pieces but
                        // none kept it stays in the loop.
                        if (pieces.Count == 0) break;
                        if (keep.Any(b => b)) break;
                        RhinoApp.WriteLine("生成余料: 一块都没选 —— 点余料选上, 或者选项「放弃」。");
                    }
                    else return;   // Cancel
                }
                prev.Enabled = false;
                // With zero pieces nothing is drawn or saved.
                if (pieces.Count == 0) return;
                // Filtering keeps the original order, so the numbers assigned below match the
                // preview.
                pieces = pieces.Where((p, k) => keep[k]).ToList();

                // ─── 生成 + 入库 ───
                var lib = RemnantLib.Load(libPath, out seq);
                // The source name is the file name if saved, else the document name, else a fixed
                // placeholder.
                string source = string.IsNullOrEmpty(doc.Path)
                    ? (string.IsNullOrEmpty(doc.Name) ? "未保存的图" : doc.Name)
                    : System.IO.Path.GetFileName(doc.Path);
                // The invariant culture keeps the date digits fixed regardless of system locale.
                string date = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

                var made = new List<RemnantItem>();
                int added = 0;
                // All pieces and labels go into one undo record, which is closed only if it was
                // opened (non-zero).
                var undo = doc.BeginUndoRecord("生成余料");
                try
                {
                    foreach (var p in pieces)
                    {
                        var it = RemnantLib.FromPiece(p);
                        // seq advances once per kept piece, and the advanced value is what gets
                        // saved.
                        it.No = RemnantLib.NoOf(cfg.Prefix, seq++);
                        it.Material = cfg.Material; it.Thick = cfg.Thick; it.Note = cfg.Note;
                        it.Date = date; it.Source = source;
                        var label = RemnantLib.FillLabel(cfg.Template, it);
                        added += RemnantDraw.AddPiece(doc, p.Outline, p.LabelBox, it.No, label, cfg).Count;
                        made.Add(it);
                    }
                }
                finally { if (undo > 0) doc.EndUndoRecord(undo); }
                lib.AddRange(made);
                string msg;
                // A save failure is only reported; the drawn pieces stay in the document.
                bool saved = RemnantLib.Save(libPath, lib, seq, out msg);
                doc.Views.Redraw();
                RhinoApp.WriteLine(string.Format("生成余料: {0} 块 {1}(图层「{2}」, 标签在「{3}」){4}",
                    made.Count, string.Join("、", made.Select(a => a.No + " " + a.SizeText)), cfg.Layer, cfg.MarkLayer,
                    saved ? ", 已存进余料库 " + libPath : "。★余料库存不进去: " + msg));
            }
            finally
            {
                prev.Enabled = false;   // 任何出口都把预览关掉
                doc.Views.Redraw();
            }
        }
    }
}
