/*
 * Builds the shop drawing for a list of unfolded parts and adds it to the Rhino document. Emit
 * first collects each part's cut, groove, bend and mark curves, its texts and dimensions as
 * DrawItems in part-local coordinates, and records a bounding box for each part. It then arranges
 * the parts on a grid, wraps them in frames when asked, and moves the layout so its lower-left
 * corner is at the origin. The user places the layout with a dragged preview, or PlaceAt supplies
 * the point. Each item is then added to one group per part and tagged with user strings. DXF
 * export reads the per-part id lists built during that pass.
 */
namespace Acute.Cmd.SheetMetalUnfold;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

public static class SheetDrawing
{
    // 放置基准点。运行宏用:宏录的是【点击之前】的屏幕画面,
    // 屏幕动了之后这个点就不对了,所以宏直接给绝对位置。
    public static Point3d? PlaceAt;

    /// <summary>
    /// Every stage ends with SheetPerf.Lap on the same tick variable T, so each lap times only the
    /// work done since the previous lap.
    /// </summary>
    public static void Emit(RhinoDoc doc, List<FlatPart> parts, SheetNative.SheetUnfoldIO io, bool spread)
    {
        var T = SheetPerf.Tick();
        int dashCnt = 0;
        // Text height has a floor of 0.1, and every text size, offset and gap below is a multiple
        // of h.
        double h = Math.Max(0.1, io.textHeight);
        // 分布展开:只出加工线和编号,长边横着的件转成竖放。
        if (spread)
        {
            io.dimOuter = 0;
            io.bendSketch = 0;
            io.infoText = 0;
            io.outputFrame = 0;
            io.bendAngleOut = 0;
            // A part whose box is wider than it is tall is turned 90° about the origin and then
            // moved back, so its box again starts at the origin. The loop below depends on that,
            // because it reads width and height straight from box.Max.
            foreach (var fp in parts)
            {
                var pb = fp.Box();
                if (pb.Max.X - pb.Min.X > pb.Max.Y - pb.Min.Y)
                {
                    fp.TransformAll(Transform.Rotation(Math.PI / 2, Vector3d.ZAxis, Point3d.Origin));
                    var rb = fp.Box();
                    fp.TransformAll(Transform.Translation(Point3d.Origin - rb.Min));
                }
            }
        }
        int L_cut = SheetUtil.Layer(doc, SheetUtil.Name(io.layerCut, "0"), System.Drawing.Color.Black);
        int L_inner = SheetUtil.Layer(doc, SheetUtil.Name(io.layerInner, "开槽图层"), System.Drawing.Color.Red);
        int L_mark = SheetUtil.Layer(doc, SheetUtil.Name(io.layerMark, "打标图层"), System.Drawing.Color.Blue);
        int L_down = SheetUtil.Layer(doc, SheetUtil.Name(io.layerBendDown, "折弯线-下折"), System.Drawing.Color.Magenta);
        int L_up = SheetUtil.Layer(doc, SheetUtil.Name(io.layerBendUp, "折弯线-上折"), System.Drawing.Color.Gray);
        int L_dim = SheetUtil.Layer(doc, "展开标注", System.Drawing.Color.Green);
        int L_name = SheetUtil.Layer(doc, "折弯示意", System.Drawing.Color.Black);
        int L_txt = SheetUtil.Layer(doc, SheetUtil.Name(io.layerInfo, "图纸说明"), System.Drawing.Color.Black);
        int L_frame = SheetUtil.Layer(doc, "图框", System.Drawing.Color.Black);
        int ltDash = SheetUtil.DashDot(doc);
        SheetPerf.Lap("出图-准备(转向/建图层)", ref T);

        // Indexes 0 to 5 pick a built-in material name. Any other index uses the trimmed custom
        // text, or the default name when that text is blank.
        string material = io.material >= 0 && io.material < 6
            ? SheetUtil.Materials[io.material]
            : (string.IsNullOrWhiteSpace(io.materialCustom) ? "自定义" : io.materialCustom.Trim());

        // boxes and partItems run in parallel, one entry per part index, and the layout and frame
        // code pairs them by that index.
        var all = new List<DrawItem>();
        var boxes = new List<BoundingBox>();          // 每件的包络(展开+标注)
        var partItems = new List<List<DrawItem>>();
        for (int i = 0; i < parts.Count; i++)
        {
            var P = parts[i];
            var items = new List<DrawItem>();
            var box = P.Box();
            // drawn starts as the flat outline and grows as dimensions, sketches and notes are
            // added. This grown box is what the grid lays out.
            double w = box.Max.X, hh = box.Max.Y;
            BoundingBox drawn = new BoundingBox(new Point3d(0, 0, 0), new Point3d(w, hh, 0));

            foreach (var c in P.Cut) items.Add(new DrawItem { Geo = c, Layer = L_cut, Part = i, Machining = true });
            foreach (var c in P.Inner) items.Add(new DrawItem { Geo = c, Layer = L_inner, Part = i, Machining = true });
            foreach (var b in P.Bends)
            {
                int lay = b.Up ? L_up : L_down;
                // When grooving is on, the groove-side layer replaces the up or down bend layer
                // for every bend line.
                if (io.grooveOn != 0) lay = SheetUtil.Layer(doc, io.grooveSide == 1 ? "刨槽线-反面" : "刨槽线-正面",
                    io.grooveSide == 1 ? System.Drawing.Color.Orange : System.Drawing.Color.Magenta);
                int lt = io.bendLineType;
                // Line type 4 draws no bend line, though the angle label below can still be added.
                // Type 2 breaks the curve into solid segments, type 3 draws only end marks, and
                // any other value draws the whole curve.
                if (lt != 4)
                {
                    if (lt == 2)
                    {
                        var segs = DashSegments(b.Crv, io.dashLen, io.dashGap);
                        foreach (var s in segs) { items.Add(new DrawItem { Geo = s, Layer = lay, Part = i, Machining = true }); dashCnt++; }
                    }
                    else if (lt == 3)
                    {
                        // Each end mark is capped at half the bend length so the two pieces cannot
                        // overlap. With L=200 and markLineLen=10, pieces 0–10 and 190–200 go to
                        // the mark layer.
                        double L = b.Crv.GetLength(), seg = Math.Min(Math.Max(0.1, io.markLineLen), L * 0.5);
                        if (b.Crv.LengthParameter(seg, out double t0) && b.Crv.LengthParameter(L - seg, out double t1))
                        {
                            var a = b.Crv.Trim(b.Crv.Domain.T0, t0); var c2 = b.Crv.Trim(t1, b.Crv.Domain.T1);
                            if (a != null) items.Add(new DrawItem { Geo = a, Layer = L_mark, Part = i, Machining = true });
                            if (c2 != null) items.Add(new DrawItem { Geo = c2, Layer = L_mark, Part = i, Machining = true });
                        }
                    }
                    else
                        items.Add(new DrawItem { Geo = b.Crv, Layer = lay, Linetype = lt == 1 ? -1 : ltDash, Part = i, Machining = true });
                }
                if (io.bendAngleOut != 0 && b.AngleDeg > 0.5)
                {
                    var mid = b.Crv.PointAtNormalizedLength(0.5);
                    var tan = b.Crv.PointAtEnd - b.Crv.PointAtStart;
                    double ang = Math.Atan2(tan.Y, tan.X);
                    // The label angle is kept within (-90°, 90°] so the text never reads upside
                    // down. A bend running along -X gives π, which becomes 2π, and one pointing
                    // straight down gives -π/2, which becomes π/2.
                    if (ang > Math.PI / 2 + 1e-6 || ang <= -Math.PI / 2 + 1e-6) ang += Math.PI;
                    var pln = Plane.WorldXY; pln.Origin = mid; pln.Rotate(ang, Vector3d.ZAxis, mid);
                    // The label sits a quarter text height off the line, on the text plane's Y
                    // side.
                    pln.Origin = mid + pln.YAxis * (h * 0.25);
                    string txt = (b.Up ? "上折 " : "下折 ") + b.AngleDeg.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "°";
                    items.Add(new DrawItem { Geo = SheetUtil.MakeText(doc, txt, pln, h * 0.5, TextJustification.BottomCenter, "Microsoft YaHei"), Layer = L_dim, Part = i, TextH = h * 0.5 });
                }
            }
            foreach (var m in P.Marks)
                items.Add(new DrawItem { Geo = m, Layer = L_mark, Part = i, Machining = true, MarkText = true, TextH = m.TextHeight });
            SheetPerf.Lap("出图-外形/折弯线/编号", ref T);

            if (io.dimOuter != 0)
            {
                var style = doc.DimStyles.Current;
                // This scale makes the dimension text come out at h whatever the current style
                // uses. For example, h=5 with a style height of 2.5 gives a scale of 2.
                double s = h / Math.Max(1e-6, style.TextHeight);
                double off = h * 2.5;
                var d1 = LinearDimension.Create(AnnotationType.Aligned, style, Plane.WorldXY, Vector3d.XAxis,
                    new Point3d(0, hh, 0), new Point3d(w, hh, 0), new Point3d(w / 2, hh + off, 0), 0);
                // This plane's X axis points along world +Y, so the second dimension measures the
                // height along the left edge, offset to -X.
                var twp = new Plane(Point3d.Origin, Vector3d.YAxis, -Vector3d.XAxis);
                var d2 = LinearDimension.Create(AnnotationType.Aligned, style, twp, twp.XAxis,
                    new Point3d(0, 0, 0), new Point3d(0, hh, 0), new Point3d(-off, hh / 2, 0), 0);
                foreach (var d in new[] { d1, d2 }) if (d != null) { d.DimensionScale = s; items.Add(new DrawItem { Geo = d, Layer = L_dim, Part = i }); }
                // The drawn box is extended to the left and upward so it covers both dimension
                // lines and their text.
                drawn.Union(new Point3d(-off - h * 2.5, hh + off + h * 2.5, 0));
            }
            SheetPerf.Lap("出图-外尺标注", ref T);

            // 折弯示意
            double cursorStart = w + h * 4;
            // The bend sketch and optional views are only built for planar parts that have bends.
            // They are lined up to the right of the flat pattern, starting 4h past its right edge.
            if (io.bendSketch != 0 && P.Planar && P.Bends.Count > 0)
            {
                cursorStart = Place(BendSketch.Build(doc, P, io, h, L_name), items, ref drawn, cursorStart, hh, h, i);
                bool isoView = io.sketchType == 1 || io.sketchType == 4;
                bool threeView = io.sketchType == 2 || io.sketchType == 5;
                if (isoView) cursorStart = Place(BendSketch.Views(P, L_name, false), items, ref drawn, cursorStart, hh, h, i);
                if (threeView) cursorStart = Place(BendSketch.Views(P, L_name, true), items, ref drawn, cursorStart, hh, h, i);
            }
            SheetPerf.Lap("出图-折弯示意(切截面/视图)", ref T);

            string warn = "无";
            if (io.checkOverWidth != 0)
            {
                double bigS = Math.Min(io.sheetW, io.sheetH), bigL = Math.Max(io.sheetW, io.sheetH);
                // Short side is compared with short side and long side with long side, so a part
                // that only fits when rotated still passes. On a 1250×2500 sheet, a 1300×2400 part
                // is flagged because 1300 > 1250.
                if (Math.Min(w, hh) > bigS + 1e-6 || Math.Max(w, hh) > bigL + 1e-6)
                {
                    warn = $"超出板材 {io.sheetW:0}×{io.sheetH:0}";
                    RhinoApp.WriteLine($"⚠ {(string.IsNullOrEmpty(P.Label)?("第 "+(i+1)+" 件"):P.Label)} 展开 {w:0.#}×{hh:0.#} 超出板材 {io.sheetW:0}×{io.sheetH:0}");
                }
            }
            // The placeholder is dropped when the first real note is appended, and later notes are
            // joined with a full-width semicolon.
            if (io.grooveOn != 0) warn = (warn == "无" ? "" : warn + "；") + $"{(io.grooveSide == 1 ? "反面刨槽" : "正面刨槽")}深{io.grooveDepth:0.##}";
            if (!string.IsNullOrEmpty(P.Warn)) { warn = (warn == "无" ? "" : warn + "；") + P.Warn; RhinoApp.WriteLine("⚠ " + P.Warn); }
            if (io.infoText != 0)
            {
                double th = h * 2.5, line = th * 1.45;
                // The notes start below the outline, leaving an extra h when the outer dimensions
                // are present. For h=5 with dimensions, baseY = -10 - 12.5 = -22.5, and the lines
                // are 18.125 apart.
                double baseY = -(io.dimOuter != 0 ? h * 2 : h) - th;          // 尺寸线下面这一格,避免压到标注
                var lines = new string[] {
                    string.IsNullOrEmpty(P.Label)?"":"编号："+P.Label,
                    string.Format(System.Globalization.CultureInfo.InvariantCulture, "材料：{0:0.00}mm.THK.{1}", io.thickness, material),
                    "数量："+P.Qty,
                    "工艺：激光" + (io.grooveOn!=0?"+刨槽":"") + (P.Bends.Count>0?"+折弯":""),
                    "注意："+warn
                };
                int li = 0;
                foreach (var line2 in lines)
                {
                    // An empty label line is skipped without advancing li, so the remaining lines
                    // close up with no gap.
                    if (line2.Length == 0) { continue; }
                    var pln = Plane.WorldXY; pln.Origin = new Point3d(0, baseY - li * line, 0);
                    items.Add(new DrawItem { Geo = SheetUtil.MakeText(doc, line2, pln, th, TextJustification.BottomLeft, "Microsoft YaHei"), Layer = L_txt, Part = i, TextH = th });
                    drawn.Union(new Point3d(SheetUtil.TextWidth(line2, th), baseY - li * line - th * 0.3, 0));
                    li++;
                }
            }
            boxes.Add(drawn);
            partItems.Add(items);
            SheetPerf.Lap("出图-材料说明文字", ref T);
        }

        // 图框
        bool outFrame = io.outputFrame != 0;
        bool shared = io.sharedFrame != 0;
        // Per-part frames wrap each part's box before layout. A shared frame wraps the combined
        // layout afterwards.
        if (outFrame && !shared)
            for (int i = 0; i < boxes.Count; i++)
                boxes[i] = TitleFrame.Wrap(doc, boxes[i], partItems[i], L_frame, i < parts.Count ? parts[i].Label : "", i);

        // 按件排格子;间距=出图间距。
        int cols = spread ? int.MaxValue : Math.Max(1, io.maxCols);
        double padX = Math.Max(0, io.spacing);
        double x = 0, y = 0, rowH = 0;
        BoundingBox union = BoundingBox.Empty;
        for (int i = 0; i < boxes.Count; i++)
        {
            // A new row starts every cols parts and moves down by the tallest box in the finished
            // row plus the spacing. With cols=3, part 3 starts row two.
            if (i > 0 && i % cols == 0) { x = 0; y -= rowH + padX; rowH = 0; }
            var bb = boxes[i];
            double hgt = bb.Max.Y - bb.Min.Y;
            // In spread mode every box sits on y=0. Otherwise it hangs downward from the row's top
            // edge y.
            double ty = spread ? 0 : (y - hgt);
            var t = Transform.Translation(x - bb.Min.X, ty - bb.Min.Y, 0);
            foreach (var it in partItems[i]) it.Geo.Transform(t);
            var nb = new BoundingBox(new Point3d(x, ty, 0), new Point3d(x + (bb.Max.X - bb.Min.X), ty + hgt, 0));
            union.Union(nb);
            x += (bb.Max.X - bb.Min.X) + padX;
            rowH = Math.Max(rowH, bb.Max.Y - bb.Min.Y);
            all.AddRange(partItems[i]);
        }
        if (outFrame && shared) union = TitleFrame.Wrap(doc, union, all, L_frame, parts.Count == 1 ? parts[0].Label : "", -1);

        // The whole layout is shifted so the union's lower-left corner lands at the origin, which
        // makes the picked point the drawing's lower-left corner.
        var tUnion = Transform.Translation(Point3d.Origin - union.Min);
        foreach (var it in all) it.Geo.Transform(tUnion);
        double bw = union.Max.X - union.Min.X, bh = union.Max.Y - union.Min.Y;
        // 当前各件的展开件线(拖动预览用)
        var preview = all.Select(i => i.Geo as Curve).Where(c => c != null).ToList();
        SheetPerf.Lap("出图-图框+排格子", ref T);
        SheetPerf.Note($"出图物件 {all.Count} 个(曲线 {preview.Count}，其中虚线打断出来的小段 {dashCnt}；文字/标注 {all.Count - preview.Count})；拖动预览每帧画 {preview.Count} 条线");
        // 让用户点一个位置摆放
        var gp = new GetPoint();
        gp.SetCommandPrompt($"点击放置展开图(基准点=左下角，{bw:0.#} × {bh:0.#})");
        long dynTicks = 0; int dynFrames = 0;
        // The preview is moved with a display model transform, so the geometry itself is not
        // changed while dragging.
        gp.DynamicDraw += (s, e) => {
            long t0 = SheetPerf.Tick();
            var mv = Transform.Translation(e.CurrentPoint - Point3d.Origin);
            e.Display.PushModelTransform(mv);
            foreach (var c in preview) e.Display.DrawCurve(c, System.Drawing.Color.FromArgb(0, 160, 255), 1);
            e.Display.PopModelTransform();
            dynTicks += SheetPerf.Tick() - t0; dynFrames++;
        };
        Point3d at;
        // A preset PlaceAt skips the prompt entirely. Cancelling the prompt returns before
        // anything has been added to the document.
        if (PlaceAt != null) at = PlaceAt.Value;
        else { if (gp.Get() != GetResult.Point) { SheetPerf.Lap("〔等用户〕点放置位置(取消了)", ref T); RhinoApp.WriteLine("已取消放置，未生成展开图。"); return; } at = gp.Point(); }
        if (dynFrames > 0) SheetPerf.Note(FormattableString.Invariant($"拖动预览: 画了 {dynFrames} 帧，每帧平均 {dynTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency / dynFrames:0.0} ms(只算我们提交画线的时间，显卡真正画出来的不在内)"));
        SheetPerf.Lap("〔等用户〕点放置位置", ref T);
        var t2 = Transform.Translation(at - Point3d.Origin);
        var groupOf = new Dictionary<int, int>();
        var loopIds = new Dictionary<int, List<Guid>>();
        var markIds = new Dictionary<int, List<Guid>>();
        foreach (var it in all)
        {
            it.Geo.Transform(t2);
            var attr = doc.CreateDefaultAttributes();
            attr.LayerIndex = it.Layer;
            if (it.Color != null) { attr.ColorSource = ObjectColorSource.ColorFromObject; attr.ObjectColor = it.Color.Value; }
            if (it.Linetype >= 0) { attr.LinetypeSource = ObjectLinetypeSource.LinetypeFromObject; attr.LinetypeIndex = it.Linetype; }
            // Each part index gets its own group, created the first time one of its items is
            // added.
            if (!groupOf.ContainsKey(it.Part)) groupOf[it.Part] = doc.Groups.Add();
            attr.AddToGroup(groupOf[it.Part]);
            // 图上记下本件编号,将来整张图相关操作能分件。
            if (it.Part >= 0 && it.Part < parts.Count && !string.IsNullOrEmpty(parts[it.Part].Label))
                attr.SetUserString("AcutePartNo", parts[it.Part].Label);
            if (it.MarkText) attr.SetUserString("AcutePartMark", "1");
            Guid id;
            if (it.Geo is TextEntity te)
                id = SheetUtil.AddText(doc, te, attr, it.TextH > 0 ? it.TextH : te.TextHeight);
            else id = doc.Objects.Add(it.Geo, attr);
            if (id != Guid.Empty)
            {
                // Machining curves other than mark text are collected per part for export. Mark
                // items are kept apart so they can be converted to curves first.
                if (it.Machining && !it.MarkText) { if (!loopIds.ContainsKey(it.Part)) loopIds[it.Part] = new List<Guid>(); loopIds[it.Part].Add(id); }
                if (it.MarkText) { if (!markIds.ContainsKey(it.Part)) markIds[it.Part] = new List<Guid>(); markIds[it.Part].Add(id); }
            }
        }
        SheetPerf.Lap("落文档(逐个加物件+编组)", ref T);
        // 打标文本并入加工线;需要转曲时按件逐个 Explode
        foreach (var g in markIds)
        {
            var exIds = g.Value;
            if (io.textToCurves != 0)
            {
                doc.Objects.UnselectAll();
                foreach (var id in exIds) doc.Objects.Select(id);
                // Explode runs on the current selection. The ids read back from the selection
                // afterwards replace the text ids in the export list.
                Rhino.RhinoApp.RunScript("_-Explode _Enter", false);
                exIds = doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).ToList();
                doc.Objects.UnselectAll();
                // Explode 出来的曲线须重新打标记,否则导出 DXF 丢标记
                var partNo = g.Key >= 0 && g.Key < parts.Count ? parts[g.Key].Label : null;
                foreach (var id in exIds)
                {
                    var exObj = doc.Objects.FindId(id);
                    if (exObj == null) continue;
                    var na = exObj.Attributes.Duplicate();
                    bool chg = false;
                    // Attributes are only rewritten when a tag was actually missing.
                    if (string.IsNullOrEmpty(na.GetUserString("AcutePartMark"))) { na.SetUserString("AcutePartMark", "1"); chg = true; }
                    if (!string.IsNullOrEmpty(partNo) && string.IsNullOrEmpty(na.GetUserString("AcutePartNo"))) { na.SetUserString("AcutePartNo", partNo); chg = true; }
                    if (chg) doc.Objects.ModifyAttributes(exObj, na, true);
                }
            }
            // An entry is created even when a part has no other machining items, so a part with
            // only marks is still exported.
            if (!loopIds.ContainsKey(g.Key)) loopIds[g.Key] = new List<Guid>();
            loopIds[g.Key].AddRange(exIds);
        }

        if (io.textToCurves != 0 && markIds.Count > 0)
        {
            SheetPerf.Lap("打标文字转曲(逐件跑一次Explode命令 ×" + markIds.Count + ")", ref T);
        }
        // 分拣:按件逐个选中导出。
        if (io.sortFiles != 0) { ExportDxf(doc, parts, loopIds, io); SheetPerf.Lap("分拣DXF(逐件跑一次Export命令)", ref T); }
        RhinoApp.WriteLine($"✅ 钣金展开完成：{parts.Count} 张展开图{(parts.Sum(p => p.Qty)==parts.Count?"":"(共 "+parts.Sum(p=>p.Qty)+" 件)")}。" + (spread ? "(分布展开：只出加工线和编号)" : ""));
    }

    // 把一段 Curve 切成 满分段实线+空隙 的多段(dash=实线长,gap=空隙长)。
    static List<Curve> DashSegments(Curve c, double dash, double gap)
    {
        var res = new List<Curve>();
        double len = c.GetLength();
        // Degenerate lengths or dash settings return the original curve unchanged.
        if (dash <= 0 || gap < 0 || len <= 0 || (dash + gap) <= 0) { res.Add(c); return res; }
        // 小段太多就原样一根。
        if (len / (dash + gap) > 20000) { res.Add(c); return res; }
        // For len=100, dash=10 and gap=5, segments start at 0, 15, …, 90, and the last one is
        // clipped to 90–100, giving seven segments.
        for (double p = 0; p < len - 1e-6; p += dash + gap)
        {
            double p1 = Math.Min(len, p + dash);
            if (!c.LengthParameter(p, out double t0) || !c.LengthParameter(p1, out double t1)) continue;
            if (t1 - t0 <= 1e-9) continue;
            var seg = c.Trim(t0, t1);
            if (seg != null) res.Add(seg);
        }
        // If every trim failed, the whole curve is used instead so the bend line does not
        // disappear.
        if (res.Count == 0) res.Add(c);
        return res;
    }

    // 把一块图(视图/示意图)平移到 cursorX 处,竖向中心对齐 flatH/2 高度,返回下一块的起点。
    static double Place(List<DrawItem> src, List<DrawItem> dst, ref BoundingBox box, double cursorX, double flatH, double h, int part)
    {
        if (src == null || src.Count == 0) return cursorX;
        var sb = BoundingBox.Empty;
        foreach (var it in src)
        {
            // Text is bounded by a square of half-width equal to its estimated width around the
            // text plane origin, rather than by its geometric box.
            if (it.Geo is TextEntity te)
            {
                double w = SheetUtil.TextWidth(te.PlainText, it.TextH);
                sb.Union(te.Plane.Origin + new Vector3d(-w, -w, 0));
                sb.Union(te.Plane.Origin + new Vector3d(w, w, 0));
            }
            else sb.Union(it.Geo.GetBoundingBox(true));
        }
        if (!sb.IsValid) return cursorX;
        // The block is moved so its left edge is at cursorX and its vertical centre is at half the
        // flat height.
        var t = Transform.Translation(cursorX - sb.Min.X, flatH / 2 - (sb.Min.Y + sb.Max.Y) / 2, 0);
        // Each item is reassigned to this part so it lands in the part's group and export list.
        foreach (var it in src) { it.Geo.Transform(t); it.Part = part; dst.Add(it); }
        sb.Transform(t);
        box.Union(sb);
        // The next block starts 3h to the right of this one.
        return sb.Max.X + h * 3;
    }

    // 按件逐个导出 DXF(逐个选中+_-Export+2个_Enter)
    static void ExportDxf(RhinoDoc doc, List<FlatPart> parts, Dictionary<int, List<Guid>> idsByPart, SheetNative.SheetUnfoldIO io)
    {
        // Output goes to a folder named with a timestamp, placed next to the saved document or on
        // the desktop when the document has no path.
        string dir = Path.Combine(string.IsNullOrEmpty(doc.Path) ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : Path.GetDirectoryName(doc.Path),
            ("钣金展开DXF_" + DateTime.Now.ToString("yyyyMMdd_HHmmss")));
        int n = 0;
        for (int i = 0; i < parts.Count; i++)
        {
            if (!idsByPart.TryGetValue(i, out var ids) || ids.Count == 0) continue;
            string subDir = dir;
            // With the split option on, parts that have bends and flat parts go into separate
            // subfolders.
            if (io.sortSplitBend != 0)
                subDir = Path.Combine(dir, parts[i].Bends.Count > 0 ? "折弯件" : "平板件");
            Directory.CreateDirectory(subDir);
            string baseName = string.IsNullOrEmpty(parts[i].Label) ? ("件" + (i + 1)) : parts[i].Label;
            // The file name is the label, or the part number when there is no label, followed by
            // thickness and quantity. For example, label A1 at 1.5 mm with quantity 4 gives
            // A1_1.5mm_x4 before unsafe characters are handled.
            baseName = SheetUtil.SafeFileName(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}_{1:0.##}mm_x{2}", baseName, io.thickness, parts[i].Qty));
            string path = Path.Combine(subDir, baseName + ".dxf");
            doc.Objects.UnselectAll();
            foreach (var id in ids) doc.Objects.Select(id);
            // Export writes only the selected objects, so each part's ids are selected alone just
            // before the command runs.
            Rhino.RhinoApp.RunScript($"_-Export \"{path}\" _Scheme \"R12 Generic\" _Enter _Enter", false);
            n++;
        }
        doc.Objects.UnselectAll();
        Rhino.RhinoApp.WriteLine("分拣加工文件：已导出 " + n + " 个 DXF → " + dir);
    }
}
