/*
 * Flattens the selected surfaces, polysurfaces and extrusions, lays the flat pieces out left to
 * right, draws their outlines and inner seams, and labels each piece with a number plus a matching
 * dot on the original part. Run opens a parameter dialog and polls it on Rhino's Idle event. Only
 * a confirmed result reaches RunLayout, which makes all document changes under one undo record.
 * Unrolling first tries hinging all-planar parts flat about their largest face, and otherwise
 * falls back to Rhino's Unroller. Candidate label points on the source and on the flat piece stay
 * index-aligned throughout, so one chosen index places both the text and the dot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.SmartUnrollLayoutT
{
    /// <summary>
    /// Static command host with no fields besides the log name, so each run carries its data
    /// through parameters and locals only.
    /// </summary>
    internal static class Entry
    {
        /// <summary>
        /// File name that WriteLog appends to in the user's desktop folder.
        /// </summary>
        internal const string LOG_NAME = "SmartUnrollLayoutT.log";

        /// <summary>
        /// Loads the saved settings, makes sure ThickNative is loaded and opens the dialog without
        /// blocking. It then returns at once and leaves the rest to an Idle handler, so nothing in
        /// this method runs the layout directly.
        /// </summary>
        public static void Run()
        {
            WriteLog("==================================================");
            WriteLog("脚本启动(扣板厚版)");

            var cfg = UnrollTSettings.Load();
            // The converted settings are passed by ref into the dialog call below.
            var io = cfg.ToIO();

            string err;
            // On failure, err carries the message shown to the user, and the command stops before
            // any dialog appears.
            if (!ThickNative.EnsureLoaded(out err))
            {
                Dialogs.ShowMessage(err, "智能展开+布局(扣板厚)");
                return;
            }

            int openResult;
            try
            {
                // Return code 0 means the dialog opened and 1 means it is already open. Any other
                // value is a failure. Only 0 goes on to register the poller.
                openResult = ThickNative.ShowThicknessDialogModeless(ref io);
            }
            catch (Exception ex)
            {
                Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "智能展开+布局(扣板厚)");
                return;
            }
            if (openResult == 1)
            {
                RhinoApp.WriteLine("智能展开+布局(扣板厚)：面板已在打开状态。");
                return;
            }
            if (openResult != 0)
            {
                RhinoApp.WriteLine("智能展开+布局(扣板厚)：面板打开失败。");
                return;
            }

            // idle 轮询: OK 后把 io 带回来
            EventHandler onUnrollIdle = null;
            // Polls the dialog on every Idle tick. The delegate is declared as null first so the
            // lambda can refer to itself and unsubscribe when the dialog closes or the poll
            // throws.
            onUnrollIdle = delegate
            {
                ThickNative.UnrollIO ioOut = default(ThickNative.UnrollIO);
                // outcome starts at 1, so a poll that leaves it untouched does not count as confirmed.
                int outcome = 1;
                int state;
                try
                {
                    // State 0 means the dialog is still open. State 1 means it has closed and
                    // ioOut and outcome are filled. Any other value ends like a cancel below.
                    state = ThickNative.ThicknessDialogPoll(ref ioOut, ref outcome);
                }
                catch
                {
                    RhinoApp.Idle -= onUnrollIdle;
                    return;
                }
                if (state == 0) return;                 // 还在开，下次再查

                RhinoApp.Idle -= onUnrollIdle;          // 要么确定、要么取消，都摘牌

                // State 1 with outcome 1 stores the dialog values and then falls through to the cancel
                // message below, so edits are kept even though the layout does not run.
                if (state == 1 && outcome == 1)
                {
                    try
                    {
                        var saved = UnrollTSettings.Load();
                        saved.ApplyIO(ioOut);
                        saved.Save();
                    }
                    catch (Exception ex)
                    {
                        WriteLog("取消时存参数失败: " + ex);
                    }
                }

                // Only state 1 with outcome 0 passes, and that is the one case that runs the layout
                // with the returned values.
                if (state != 1 || outcome != 0)
                {
                    RhinoApp.WriteLine("智能展开+布局(扣板厚)：已取消。");
                    return;
                }

                // Any exception from the layout is reported on the command line and logged with
                // its stack trace.
                try { RunLayout(ioOut); }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("智能展开+布局(扣板厚)运行失败：" + ex.Message);
                    WriteLog("异常: " + ex);
                }
            };
            // Subscribed only after the delegate is complete. From here on the handler stays
            // registered until it removes itself.
            RhinoApp.Idle += onUnrollIdle;
        }

        /// <summary>
        /// Runs the whole pipeline for one confirmed dialog result: settings, selection, candidate
        /// points, sorting, families, optional moving of the originals, unrolling, layout, drawing
        /// and labelling. Everything after the undo record starts sits inside try/finally so the
        /// record is always closed, even on the early returns. Any exception ends in a log entry
        /// and a short command-line message.
        /// </summary>
        internal static void RunLayout(ThickNative.UnrollIO io)
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    RhinoApp.WriteLine("未找到当前 Rhino 文档。");
                    WriteLog("未找到当前 Rhino 文档");
                    return;
                }

                // Settings are reloaded, overlaid with the dialog values and saved again, so the
                // values used below are exactly the ones that get persisted.
                var settings = UnrollTSettings.Load();
                settings.ApplyIO(io);
                settings.Save();

                WriteLog(string.Format(
                    "设置已加载: Spacing={0}, StartNumber={1}, Prefix={2}, Font={3}, 字高={4}, 离边={5}×字高, 离内孔={6}×字高",
                    settings.Spacing,
                    settings.StartNumber,
                    settings.SerialPrefix,
                    settings.TextFont,
                    settings.TextHeight,
                    settings.EdgeClearance,
                    settings.HoleClearance));

                // Whole objects only. Sub-object picking is off, and GetMultiple(1, 0) requires at
                // least one object with no upper limit.
                var getObject = new GetObject();
                getObject.SetCommandPrompt("请选择要展开并自动排版编号的曲面或实体");
                getObject.GeometryFilter =
                    ObjectType.Surface |
                    ObjectType.PolysrfFilter |
                    ObjectType.Extrusion;
                getObject.SubObjectSelect = false;

                var getRes = getObject.GetMultiple(1, 0);
                if (getRes != GetResult.Object)
                {
                    WriteLog("用户取消或未选择对象");
                    return;
                }

                // The distinct id count only feeds the log and the empty check. The loop below
                // walks getObject.Objects() itself.
                var selectedIds = getObject.Objects()
                    .Select(x => x.ObjectId)
                    .Distinct()
                    .ToList();

                WriteLog("选择对象数量: " + selectedIds.Count);

                if (selectedIds.Count == 0)
                {
                    return;
                }

                var sources = new List<SourcePart>();

                // Each valid selected object becomes a SourcePart holding a copy of its brep, the
                // original object id and about 300 candidate label points with their face indices.
                foreach (var objRef in getObject.Objects())
                {
                    var allBrep = GetBrepFromObject(objRef);
                    if (allBrep == null || !allBrep.IsValid)
                    {
                        WriteLog("跳过无效对象: " + objRef.ObjectId);
                        continue;
                    }

                    var obj = objRef.Object();
                    WriteLog(string.Format(
                        "选中对象: Id={0}, Type={1}, IsSolid={2}, FaceCount={3}",
                        objRef.ObjectId,
                        obj != null ? obj.ObjectType.ToString() : "Unknown",
                        allBrep.IsSolid,
                        allBrep.Faces != null ? allBrep.Faces.Count : 0));

                    var part = new SourcePart(allBrep);
                    part.SourceId = objRef.ObjectId;   // 记下原件 id, 炸开/群组要用
                    // GetCandidatePoints fills CandidateFaces in step with the returned points:
                    // entry k is the face of point k, or -1 for the centroid fallback.
                    part.Candidates = GetCandidatePoints(allBrep, objRef.ObjectId, 300, part.CandidateFaces);
                    sources.Add(part);
                }

                WriteLog("有效 Brep 数量: " + sources.Count);

                if (sources.Count == 0)
                {
                    RhinoApp.WriteLine("没有可处理的有效曲面或实体。");
                    WriteLog("没有可处理的有效曲面或实体");
                    return;
                }

                // This order decides both the left-to-right layout and the serial numbers:
                // ColumnKey ascending, then higher CenterY first, then smaller CenterX first.
                sources.Sort((a, b) =>
                {
                    int cmp = a.ColumnKey.CompareTo(b.ColumnKey);
                    if (cmp != 0) return cmp;
                    cmp = b.CenterY.CompareTo(a.CenterY);
                    if (cmp != 0) return cmp;
                    return a.CenterX.CompareTo(b.CenterX);
                });

                WriteLog("按左→右排序后的顺序: " +
                    string.Join(", ", sources.Select(x => $"({x.CenterX:F1},{x.CenterY:F1})")));

                // Families are always assigned, but FamilyIndex only changes the label text when
                // FamilyPrefix is on.
                int familyCount = AssignFamilies(sources, settings.FamilyPlane, settings.FamilyGap);
                if (settings.FamilyPrefix)
                {
                    WriteLog($"分族(参照面={PlaneName(settings.FamilyPlane)}): 共 {familyCount} 族 —— " +
                        string.Join(", ", sources.Select(x => FamilyLetter(x.FamilyIndex))));
                    RhinoApp.WriteLine($"按 {PlaneName(settings.FamilyPlane)} 分出 {familyCount} 个族，各族独立编号。");
                }

                // All document changes from here to the finally block form one undo step,
                // including the moved originals.
                uint undoRecord = doc.BeginUndoRecord("展开排版编号");

                try
                {
                    WriteLog(settings.ExplodeSources
                        ? "炸开图形: 开 —— 会搬动展开前的原件, 间距 " + settings.ExplodeSpacing
                        : "炸开图形: 关 —— 展开前的原件保持不动");
                    // When enabled, the originals are moved before unrolling. The unroll then
                    // works on the moved brep and candidates, and the dots later land on the moved
                    // objects.
                    if (settings.ExplodeSources)
                    {
                        AlignSourcesLeftRight(doc, sources, settings.ExplodeSpacing);
                    }

                    RhinoApp.WriteLine("正在展开，请稍候...");
                    WriteLog("开始展开");

                    var unrolledItems = new List<UnrolledItem>();

                    // A part that fails both unroll methods is skipped with a warning. It gets no
                    // number, so serials run only over parts that unrolled.
                    for (int i = 0; i < sources.Count; i++)
                    {
                        UnrolledItem unrolledItem;
                        bool ok = TryUnrollItem(sources[i], doc.ModelAbsoluteTolerance, out unrolledItem);

                        if (!ok || unrolledItem == null)
                        {
                            RhinoApp.WriteLine("⚠ 第 " + (i + 1) + " 件展不开(可能不是可展开曲面)，已跳过。");
                            WriteLog("展开失败, Index=" + i);
                            continue;
                        }

                        unrolledItem.SourceId = sources[i].SourceId;   // 展开不改 id, 照抄即可
                        unrolledItem.FamilyIndex = sources[i].FamilyIndex;
                        WriteLog(string.Format(
                            "展开成功: Index={0}, Breps={1}, UnrolledPoint=({2},{3},{4})",
                            i,
                            unrolledItem.Breps.Count,
                            unrolledItem.UnrolledPoint.X,
                            unrolledItem.UnrolledPoint.Y,
                            unrolledItem.UnrolledPoint.Z));

                        unrolledItems.Add(unrolledItem);
                    }

                    WriteLog("成功展开对象数: " + unrolledItems.Count);

                    if (unrolledItems.Count == 0)
                    {
                        RhinoApp.WriteLine("没有获取到展开结果。");
                        WriteLog("没有获取到展开结果");
                        return;
                    }

                    // Layout copies each item, turns it upright if it is wider than tall and
                    // places it at the next X position. The returned list is what gets drawn and
                    // numbered.
                    var placed = LayoutItemsHorizontally(unrolledItems, settings.Spacing);
                    WriteLog("排版结果数量: " + placed.Count);

                    if (placed.Count == 0)
                    {
                        RhinoApp.WriteLine("排版失败，没有得到有效结果。");
                        WriteLog("排版失败，没有得到有效结果");
                        return;
                    }

                    int relaxedCount = 0;   // 本次有几个零件最终没能满足安全距离, 要向用户汇报
                    // Each layer is found or created by its full path. The colour only applies
                    // when the leaf layer is newly created.
                    int outlineLayerIndex = EnsureLayer(doc, settings.OutlineLayerName, Color.Black);
                    int innerLayerIndex = EnsureLayer(doc, settings.InnerLayerName, Color.Red);
                    int markLayerIndex = EnsureLayer(doc, settings.MarkLayerName, Color.Blue);
                    int dotLayerIndex = EnsureLayer(doc, settings.DotLayerName, Color.DarkOrange);
                    WriteLog(string.Format(
                        "图层索引: Outline={0}, Inner={1}, Mark={2}, Dot={3}",
                        outlineLayerIndex,
                        innerLayerIndex,
                        markLayerIndex,
                        dotLayerIndex));

                    // 各族独立编号: 族内计数器, 只在 FamilyPrefix 打开时使用
                    var familySerial = new Dictionary<int, int>();

                    for (int i = 0; i < placed.Count; i++)
                    {
                        var item = placed[i];
                        if (item == null || item.Breps == null || item.Breps.Count == 0)
                        {
                            WriteLog("跳过无效排版对象, Index=" + i);
                            continue;
                        }

                        string text;
                        // In family mode, TryGetValue yields 0 the first time a family is seen, so
                        // the first part of each family gets StartNumber. With StartNumber 1,
                        // families A, A, B in layout order give, B-01. Otherwise the
                        // number is StartNumber plus the position in the layout list.
                        if (settings.FamilyPrefix)
                        {
                            int s;
                            familySerial.TryGetValue(item.FamilyIndex, out s);
                            familySerial[item.FamilyIndex] = s + 1;
                            text = FamilyLabel(item.FamilyIndex, settings.StartNumber + s);
                        }
                        else
                        {
                            text = BuildSerialText(settings.SerialPrefix, settings.StartNumber + i);
                        }

                        WriteLog("开始输出编号: " + text);

                        // Each brep of a multi-piece result is drawn with its own group of outline
                        // and seam curves.
                        foreach (var brep in item.Breps)
                        {
                            AddUnrolledGeometry(doc, brep, outlineLayerIndex, innerLayerIndex, settings);
                        }

                        // 字和那个点都放在"字和点都装得下的地方"
                        bool relaxed;
                        // The chosen index is used on both candidate lists, which works because
                        // PairValidPoints and the layout keep them index-aligned. A result of -1
                        // falls back to the item's single flat and source points.
                        int pick = ChooseSpotIndex(item, text, settings, doc.ModelAbsoluteTolerance, out relaxed);
                        if (relaxed) relaxedCount++;

                        Point3d textPt = (pick >= 0 && pick < item.FlatCandidates.Count)
                            ? item.FlatCandidates[pick] : item.UnrolledPoint;
                        Point3d srcPt = (pick >= 0 && pick < item.SourceCandidates.Count)
                            ? item.SourceCandidates[pick] : item.SourcePoint;
                        WriteLog(string.Format(
                            "编号 {0}: 展开点=({1:F2},{2:F2}) ← 原始点=({3:F2},{4:F2},{5:F2})",
                            text,
                            textPt.X,
                            textPt.Y,
                            srcPt.X,
                            srcPt.Y,
                            srcPt.Z));

                        // The text goes on the flat piece at textPt and the dot on the original
                        // part at srcPt. The dot id comes back for grouping.
                        var dotId = AddSerialAnnotation(
                            doc,
                            text,
                            textPt,
                            srcPt,
                            markLayerIndex,
                            dotLayerIndex,
                            settings);

                        // 注释点和原件编成一组
                        if (settings.GroupDotWithSource)
                        {
                            GroupWithSource(doc, item.SourceId, new List<Guid> { dotId });
                        }
                    }

                    doc.Views.Redraw();
                    RhinoApp.WriteLine("完成：已展开排版 " + placed.Count + " 个对象，并生成编号。");
                    // relaxedCount counts parts whose label only fitted after the margins were
                    // reduced, or did not fit at all.
                    if (relaxedCount > 0)
                    {
                        RhinoApp.WriteLine("注意：有 " + relaxedCount + " 个零件放不下设定的安全距离，已自动放宽，请检查这些编号。");
                    }
                    WriteLog("脚本完成, 放宽距离的零件数=" + relaxedCount);
                }
                finally
                {
                    // Zero means no undo record was opened, so there is nothing to end.
                    if (undoRecord != 0)
                    {
                        doc.EndUndoRecord(undoRecord);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the pipeline ends here, and the stack trace goes only to the log.
                RhinoApp.WriteLine("SmartUnrollLayoutT 运行失败，日志已写到桌面: " + LOG_NAME);
                WriteLog("异常: " + ex);
            }
        }

        /// <summary>
        /// Picks which flat candidate gets the label, or returns -1 when none is usable. It builds
        /// the shrunk outer outline plus the grown hole and seam obstacles, keeps candidates inside
        /// the outline and outside closed holes, and ranks them by distance to the nearest
        /// boundary. It then tries the top 150, first with full margins and then with scaled-down
        /// ones. relaxed reports whether anything short of full margins was used.
        /// </summary>
        internal static int ChooseSpotIndex(
            UnrolledItem item,
            string text,
            UnrollTSettings settings,
            double tol,
            out bool relaxed)
        {
            relaxed = false;
            if (item.FlatCandidates.Count == 0) return -1;

            Curve outer;
            var obstacles = new List<Curve>();
            SplitRegionLoops(item.Breps, tol, settings, out outer, out obstacles);
            if (outer == null)
            {
                return -1;
            }

            double h = Math.Max(0.1, settings.TextHeight);
            // The text box size is estimated rather than measured, taking each character as 0.62
            // times the height wide. For height 2.5 and the label A-01, halfW is 4 × 2.5 × 0.62 ×
            // 0.5 = 3.1 and halfH is 1.25. Empty text counts as one character.
            double halfW = Math.Max(1, (text ?? string.Empty).Length) * h * 0.62 * 0.5;
            double halfH = h * 0.5;

            // Clearances are given in multiples of text height, and negative values become 0. With
            // height 2.5 and EdgeClearance 1, the box must stay 2.5 away from the outline.
            double edgeClear = h * Math.Max(0, settings.EdgeClearance);
            double holeClear = h * Math.Max(0, settings.HoleClearance);

            var scored = new List<KeyValuePair<double, int>>();
            for (int i = 0; i < item.FlatCandidates.Count; i++)
            {
                var pt = item.FlatCandidates[i];
                // Invalid points are skipped, as are points inside a closed hole or outside the
                // shrunk outline.
                if (!pt.IsValid || !InAnyRegion(pt, outer, obstacles, tol)) continue;
                scored.Add(new KeyValuePair<double, int>(Clearance(pt, outer, obstacles), i));
            }
            if (scored.Count == 0) return -1;
            // Roomiest candidates come first, and only the 150 best are tested, which bounds the
            // intersection work per part.
            scored.Sort((a, b) => b.Key.CompareTo(a.Key));
            if (scored.Count > 150) scored = scored.GetRange(0, 150);

            // 从规定的间距起逐级放宽, 直到放得下
            double[] scale = new double[] { 1.0, 0.6, 0.3, 0.0 };
            for (int s = 0; s < scale.Length; s++)
            {
                double eM = edgeClear * scale[s];
                double hM = holeClear * scale[s];

                foreach (var kv in scored)
                {
                    var pt = item.FlatCandidates[kv.Value];
                    if (!FitsAllMargins(pt, halfW, halfH, eM, hM, settings, outer, obstacles, tol)) continue;

                    relaxed = s > 0;
                    if (relaxed)
                    {
                        WriteLog(string.Format(
                            "编号 {0}: 安全距离放宽到 {1:P0} 才放得下", text, scale[s]));
                    }
                    return kv.Value;
                }
            }

            // 都放不下就用离边界最远的候选点
            relaxed = true;
            WriteLog("编号 " + text + ": 没有找到满足安全距离的落点，使用最宽敞处");
            return scored[0].Value;
        }

        /// <summary>
        /// Builds the regions used for label placement. outer is the largest loop scaled inward
        /// exactly as AddUnrolledGeometry draws it. obstacles holds every other loop scaled outward
        /// plus every interior seam edge. If no loop is found, outer stays null and the caller
        /// gives up on placement.
        /// </summary>
        internal static void SplitRegionLoops(
            List<Brep> breps,
            double tol,
            UnrollTSettings s,
            out Curve outer,
            out List<Curve> obstacles)
        {
            outer = null;
            obstacles = new List<Curve>();

            // 挑面积最大的环作外轮廓；其余闭合环一律视为内孔。
            var loops = new List<Curve>();
            if (breps != null)
            {
                foreach (var b in breps)
                {
                    if (b == null || !b.IsValid) continue;
                    // The loops returned by NakedLoops for each valid piece are the candidates for
                    // the outline and the holes.
                    loops.AddRange(_AcuteGeom.AcuteGeom.NakedLoops(b, tol, null));

                    // 零件内部的缝(共边)也要躲开
                    foreach (var edge in b.Edges)
                    {
                        // Interior edges are seams shared by two faces within the piece.
                        // InAnyRegion skips open curves, so a seam that stays open never excludes
                        // a point, but it still blocks the text box in FitsAllMargins.
                        if (edge.Valence != EdgeAdjacency.Interior) continue;
                        var c = _AcuteGeom.AcuteGeom.Heal(edge.DuplicateCurve(), tol);
                        if (c != null) obstacles.Add(c);
                    }
                }
            }

            // The largest area wins. RegionArea returns -1 for unusable loops, so a list of only
            // unusable loops leaves outerIdx at -1.
            double outerArea = -1;
            int outerIdx = -1;
            double[] area = new double[loops.Count];
            for (int i = 0; i < loops.Count; i++)
            {
                area[i] = RegionArea(loops[i]);
                if (area[i] > outerArea)
                {
                    outerArea = area[i];
                    outerIdx = i;
                }
            }
            if (outerIdx < 0) return;

            // 安全轮廓: 外轮廓向内收，使留白字落进去就保证离边够远
            outer = Offset(loops[outerIdx],
                -s.Thickness * s.KWidth, -s.Thickness * s.KHeight, s.HeightAxis);

            // 孔膨胀: 字落进孔膨胀后的区域就保证离孔够远
            for (int i = 0; i < loops.Count; i++)
            {
                if (i == outerIdx) continue;
                obstacles.Add(Offset(loops[i],
                    s.Thickness * s.KInner, s.Thickness * s.KInner, s.HeightAxis));
            }
        }

        /// <summary>
        /// Area used to choose the outer loop: the true enclosed area for a closed curve, otherwise
        /// the XY bounding-box area, and -1 for null or invalid curves. A failing area computation
        /// also falls back to the box.
        /// </summary>
        internal static double RegionArea(Curve c)
        {
            if (c == null || !c.IsValid) return -1;
            try
            {
                if (c.IsClosed)
                {
                    var amp = AreaMassProperties.Compute(c);
                    if (amp != null) return Math.Abs(amp.Area);
                }
            }
            catch { }
            var bb = c.GetBoundingBox(true);
            if (!bb.IsValid) return -1;
            return (bb.Max.X - bb.Min.X) * (bb.Max.Y - bb.Min.Y);
        }

        /// <summary>
        /// 点在外轮廓内, 且不落在任何闭合障碍(内孔)里。
        /// </summary>
        internal static bool InAnyRegion(Point3d pt, Curve outer, List<Curve> obstacles, double tol)
        {
            // The outer test is exact. For each closed obstacle a cheap bounding-box check comes
            // first, and only points inside that box get the full containment test.
            if (!InRegion(pt, outer, tol)) return false;
            foreach (var o in obstacles)
            {
                if (!o.IsClosed) continue;
                var r = o.GetBoundingBox(true);
                if (!r.IsValid) continue;
                if (pt.X < r.Min.X || pt.X > r.Max.X || pt.Y < r.Min.Y || pt.Y > r.Max.Y) continue;
                if (InRegion(pt, o, tol)) return false;
            }
            return true;
        }

        /// <summary>
        /// Containment is tested in the world XY plane, which matches the flat layout. Only a
        /// strict Inside counts: points on the curve, open curves and failures all give false.
        /// </summary>
        internal static bool InRegion(Point3d pt, Curve c, double tol)
        {
            if (c == null || !c.IsClosed) return false;
            try
            {
                return c.Contains(pt, Plane.WorldXY, tol)
                    == PointContainment.Inside;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the smallest distance from the point to the outer outline or any obstacle. It
        /// stays at double.MaxValue when no curve yields a distance, which ranks such a point
        /// first.
        /// </summary>
        internal static double Clearance(Point3d pt, Curve outer, List<Curve> obstacles)
        {
            double best = double.MaxValue;
            best = Math.Min(best, DistanceToCurve(pt, outer));
            foreach (var c in obstacles)
            {
                best = Math.Min(best, DistanceToCurve(pt, c));
            }
            return best;
        }

        /// <summary>
        /// MaxValue signals no result, so a failed curve never lowers the minimum in Clearance.
        /// </summary>
        internal static double DistanceToCurve(Point3d pt, Curve c)
        {
            if (c == null || !c.IsValid) return double.MaxValue;
            double t;
            if (!c.ClosestPoint(pt, out t)) return double.MaxValue;
            var cp = c.PointAt(t);
            if (!cp.IsValid) return double.MaxValue;
            return pt.DistanceTo(cp);
        }

        /// <summary>
        /// 字框(各加边距)既不碰外轮廓, 也不碰任何障碍, 且不把闭合障碍整个圈进去。
        /// </summary>
        internal static bool FitsAllMargins(
            Point3d pt,
            double halfW,
            double halfH,
            double edgeMargin,
            double holeMargin,
            UnrollTSettings settings,
            Curve outer,
            List<Curve> obstacles,
            double tol)
        {
            // Two boxes are needed because the edge and hole margins differ. The edge box must not
            // cross the outer outline, and its anchor must lie inside it. The hole box must not
            // cross any obstacle. A closed obstacle whose start point lies inside the box is a
            // hole enclosed whole, and that fails too.
            var edgeBox = TextBox(pt, halfW + edgeMargin, halfH + edgeMargin, settings);
            if (edgeBox == null) return false;
            if (!InRegion(pt, outer, tol)) return false;
            if (CurvesIntersect(edgeBox, outer, tol)) return false;

            var holeBox = TextBox(pt, halfW + holeMargin, halfH + holeMargin, settings);
            if (holeBox == null) return false;
            var hb = holeBox.GetBoundingBox(true);
            foreach (var o in obstacles)
            {
                var ob = o.GetBoundingBox(true);
                if (!ob.IsValid) continue;
                // Bounding boxes that cannot touch each other skip the curve intersection.
                if (ob.Min.X > hb.Max.X || ob.Max.X < hb.Min.X || ob.Min.Y > hb.Max.Y || ob.Max.Y < hb.Min.Y) continue;
                if (CurvesIntersect(holeBox, o, tol)) return false;
                if (o.IsClosed && InRegion(o.PointAtStart, holeBox, tol)) return false;
            }
            return true;
        }

        /// <summary>
        /// 按对齐方式和旋转角算出字的外框(闭合矩形)。
        /// </summary>
        internal static Curve TextBox(Point3d anchor, double halfW, double halfH, UnrollTSettings settings)
        {
            // Left justification puts the anchor at the box's lower-left corner, Right at its
            // lower-right, and any other mode at its centre. The corner offsets are then rotated
            // by TextAngle about the anchor. For Left with halfW 3.1, halfH 1.25 and angle 0, the
            // box spans from the anchor to anchor + (6.2, 2.5).
            double cx = 0;
            double cy = 0;
            if (settings.TextJustification == TextAlignMode.Left)
            {
                cx = halfW;
                cy = halfH;
            }
            else if (settings.TextJustification == TextAlignMode.Right)
            {
                cx = -halfW;
                cy = halfH;
            }

            double angle = RhinoMath.ToRadians(settings.TextAngle);
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            double[][] corners = new double[][]
            {
                new double[] { cx - halfW, cy - halfH },
                new double[] { cx + halfW, cy - halfH },
                new double[] { cx + halfW, cy + halfH },
                new double[] { cx - halfW, cy + halfH }
            };

            var poly = new Polyline();
            foreach (var k in corners)
            {
                poly.Add(new Point3d(
                    anchor.X + k[0] * cos - k[1] * sin,
                    anchor.Y + k[0] * sin + k[1] * cos,
                    anchor.Z));
            }
            // Repeating the first corner closes the polyline, so the box works in containment
            // tests.
            poly.Add(poly[0]);

            var nc = poly.ToNurbsCurve();
            if (nc == null || !nc.IsValid) return null;
            return nc;
        }

        /// <summary>
        /// Any curve-curve event counts as a hit, whether a crossing or an overlap. An exception is
        /// reported as a hit too, so the caller rejects that candidate.
        /// </summary>
        internal static bool CurvesIntersect(Curve a, Curve b, double tol)
        {
            if (a == null || b == null) return false;
            try
            {
                var hits = Intersection.CurveCurve(a, b, tol, tol);
                return hits != null && hits.Count > 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Places surfaces in a row starting at X = 0. Each one is turned 90 degrees about its area
        /// centroid when wider than tall, then moved so its box starts at the cursor with its
        /// bottom at Y = 0, and its paired point gets the same transform. Lists are paired by index
        /// up to the shorter one, and invalid surfaces are skipped without advancing the cursor.
        /// </summary>
        internal static void LayoutSurfacesHorizontally(
            List<Brep> surfaces,
            List<Point3d> points,
            double spacing,
            List<Point3d> outPoints,
            List<Brep> outSurfaces)
        {
            outPoints.Clear();
            outSurfaces.Clear();

            double cursorX = 0;
            int count = Math.Min(surfaces.Count, points.Count);
            for (int i = 0; i < count; i++)
            {
                Brep srf = surfaces[i];
                Point3d pt = points[i];
                if (srf == null || !srf.IsValid) continue;

                BoundingBox bb = srf.GetBoundingBox(Plane.WorldXY);
                double w = bb.Max.X - bb.Min.X;
                double h = bb.Max.Y - bb.Min.Y;
                double angle = 0;
                if (w > h)
                {
                    angle = Math.PI / 2;
                }

                AreaMassProperties amp = null;
                try
                {
                    amp = AreaMassProperties.Compute(srf);
                }
                catch { }
                Point3d center = amp != null ? amp.Centroid : bb.Center;

                Transform rot = Transform.Rotation(angle, Vector3d.ZAxis, center);
                Brep rotated = srf.DuplicateBrep();
                rotated.Transform(rot);

                BoundingBox rb = rotated.GetBoundingBox(Plane.WorldXY);
                // The translation is multiplied on the left, so the one transform rotates first
                // and then moves, for both the copy and the point.
                Transform xform = Transform.Translation(new Vector3d(cursorX - rb.Min.X, -rb.Min.Y, 0)) * rot;

                Brep placed = srf.DuplicateBrep();
                placed.Transform(xform);
                outSurfaces.Add(placed);

                Point3d movedPt = pt;
                movedPt.Transform(xform);
                outPoints.Add(movedPt);

                // The cursor advances by the rotated width plus spacing. For example, a 30 × 80
                // piece stays unrotated and advances the cursor by 30 + spacing.
                cursorX += rb.Max.X - rb.Min.X + spacing;
            }
        }

        /// <summary>
        /// 全平面零件: 以面积最大的面为基准, 沿共边逐面翻平。
        /// </summary>
        internal static bool TryUnrollByLargestFace(
            Brep source,
            List<Point3d> seeds,
            List<int> seedFaces,
            double tol,
            out List<Brep> flatBreps,
            out List<Point3d> flatSeeds)
        {
            // Only handles breps whose faces are all planar. The largest face stays put, and the
            // other faces are reached breadth-first over shared edges. Each one gets a hinge
            // rotation about the shared edge, composed onto its parent's transform. Finally the
            // base face is mapped onto world XY with its centroid at the origin, and candidate
            // points follow the face they lie on. Returning false lets the caller fall back to
            // Rhino's Unroller.
            flatBreps = null;
            flatSeeds = new List<Point3d>();
            if (source == null || !source.IsValid) return false;

            Brep brep = source.DuplicateBrep();
            int faceCount = brep.Faces.Count;
            if (faceCount == 0) return false;

            var planes = new Plane[faceCount];
            var centroids = new Point3d[faceCount];
            var areas = new double[faceCount];
            var hasPlane = new bool[faceCount];
            int planarCount = 0;

            for (int i = 0; i < faceCount; i++)
            {
                // Each face gets a plane fit, and its area and centroid come from a single-face
                // copy.
                hasPlane[i] = brep.Faces[i].TryGetPlane(out planes[i], tol);
                if (hasPlane[i]) planarCount++;
                var amp = AreaMassProperties.Compute(brep.Faces[i].DuplicateFace(false));
                if (amp != null)
                {
                    centroids[i] = amp.Centroid;
                    areas[i] = amp.Area;
                }
            }
            if (faceCount == 1 && !hasPlane[0]) return false;
            // Any non-planar face hands the part to the Unroller fallback.
            if (planarCount < faceCount) return false;

            int baseFace = -1;
            double baseArea = -1;
            for (int i = 0; i < faceCount; i++)
            {
                if (hasPlane[i] && areas[i] > baseArea)
                {
                    baseArea = areas[i];
                    baseFace = i;
                }
            }
            if (baseFace < 0) return false;

            // Adjacency lists, where each entry is {neighbour face, shared edge}. Edges with only
            // one face, or the same face on both sides, are not hinges.
            var neighbours = new List<int[]>[faceCount];
            for (int i = 0; i < faceCount; i++)
            {
                neighbours[i] = new List<int[]>();
            }
            for (int e = 0; e < brep.Edges.Count; e++)
            {
                int[] adj = brep.Edges[e].AdjacentFaces();
                if (adj.Length == 2 && adj[0] != adj[1])
                {
                    neighbours[adj[0]].Add(new int[] { adj[1], e });
                    neighbours[adj[1]].Add(new int[] { adj[0], e });
                }
            }

            var doc = RhinoDoc.ActiveDoc;
            // Angle tolerance for the coplanarity test, with a floor of 0.0001 radians that also
            // applies when no document is active.
            double angTol = Math.Max(doc != null ? doc.ModelAngleToleranceRadians : 0, 0.0001);

            // A face gets its transform the first time it is reached, so the result follows a
            // breadth-first spanning tree of the face graph. Faces not connected to the base face
            // get no transform and are left out.
            var xforms = new Dictionary<int, Transform>();
            xforms[baseFace] = Transform.Identity;
            var queue = new Queue<int>();
            queue.Enqueue(baseFace);
            while (queue.Count > 0)
            {
                int cur = queue.Dequeue();
                if (!hasPlane[cur]) continue;

                foreach (var link in neighbours[cur])
                {
                    int next = link[0];
                    int edgeIndex = link[1];
                    if (xforms.ContainsKey(next) || !hasPlane[next]) continue;

                    BrepEdge edge = brep.Edges[edgeIndex];
                    // Coplanar neighbours that do not lie on top of each other share the parent's
                    // transform and need no hinge.
                    if (IsCoplanar(cur, next) && !FacesOverlapAtEdge(cur, next, edge))
                    {
                        xforms[next] = xforms[cur];
                        queue.Enqueue(next);
                        continue;
                    }

                    // The hinge axis is the straight line from the edge's start point to its end
                    // point.
                    Point3d axisPt = edge.PointAtStart;
                    Vector3d axis = edge.PointAtEnd - axisPt;
                    if (!axis.Unitize()) continue;

                    Vector3d nCur = planes[cur].Normal;
                    nCur.Unitize();
                    Vector3d nNext = planes[next].Normal;
                    nNext.Unitize();
                    // Signed angle that turns the neighbour's normal onto the current face's
                    // normal about the hinge axis. It is atan2 of the cross product's component
                    // along the axis and the dot product of the normals.
                    double angle = Math.Atan2(Vector3d.CrossProduct(nNext, nCur) * axis, nNext * nCur);
                    if (double.IsNaN(angle)) continue;

                    Transform rot = Transform.Rotation(angle, axis, axisPt);
                    Point3d moved = centroids[next];
                    moved.Transform(rot);
                    // Side test in the current face's plane: the sign of (axis × (point − axisPt))
                    // · normal tells which side of the hinge a point lies on. A flattened
                    // neighbour must end up on the opposite side from the current face's centroid.
                    double sideCur = Vector3d.CrossProduct(axis, centroids[cur] - axisPt) * nCur;
                    double sideNext = Vector3d.CrossProduct(axis, moved - axisPt) * nCur;
                    // 翻过来后落在同一侧就是叠上去了, 改转另一边
                    if (Math.Abs(sideNext) > tol && Math.Sign(sideNext) == Math.Sign(sideCur))
                    {
                        rot = Transform.Rotation(angle + Math.PI, axis, axisPt);
                    }
                    // Composition order: the hinge rotation applies first, then the parent's
                    // accumulated transform.
                    xforms[next] = xforms[cur] * rot;
                    queue.Enqueue(next);
                }
            }

            Plane basePlane = planes[baseFace];
            // For a reversed face the plane normal points against the face's outward side.
            // Flipping the Y axis reverses the normal, so the base face lands in world XY facing
            // +Z.
            if (brep.Faces[baseFace].OrientationIsReversed)
            {
                basePlane = new Plane(basePlane.Origin, basePlane.XAxis, -basePlane.YAxis);
            }
            // Putting the origin at the centroid centres the flat piece on the world origin before
            // layout.
            basePlane.Origin = centroids[baseFace];
            Transform toWorld = Transform.PlaneToPlane(basePlane, Plane.WorldXY);

            var pieces = new List<Brep>();
            for (int i = 0; i < faceCount; i++)
            {
                if (!xforms.ContainsKey(i)) continue;
                Brep piece = brep.Faces[i].DuplicateFace(false);
                piece.Transform(toWorld * xforms[i]);
                pieces.Add(piece);
            }
            if (pieces.Count == 0) return false;

            // Uses the joined result when it yields valid breps, otherwise the loose faces.
            Brep[] joined = Brep.JoinBreps(pieces, tol);
            flatBreps = joined != null && joined.Length != 0
                ? joined.Where(x => x != null && x.IsValid).ToList()
                : pieces;
            if (flatBreps.Count == 0)
            {
                flatBreps = pieces;
            }

            // Each seed follows the transform of its recorded face. When that face is unknown or
            // was not flattened, the nearest flattened face is used instead. A seed whose face
            // still has no transform becomes Point3d.Unset, which PairValidPoints later drops
            // together with its source partner.
            for (int s = 0; s < seeds.Count; s++)
            {
                Point3d seed = seeds[s];
                int face = seedFaces != null && s < seedFaces.Count && seedFaces[s] >= 0 && seedFaces[s] < faceCount
                    ? seedFaces[s] : -1;
                if (face < 0 || !xforms.ContainsKey(face))
                {
                    face = baseFace;
                    double best = double.MaxValue;
                    for (int i = 0; i < faceCount; i++)
                    {
                        double u, v;
                        if (xforms.ContainsKey(i) && brep.Faces[i].ClosestPoint(seed, out u, out v))
                        {
                            double dist = seed.DistanceTo(brep.Faces[i].PointAt(u, v));
                            if (dist < best)
                            {
                                best = dist;
                                face = i;
                            }
                        }
                    }
                }

                if (!xforms.ContainsKey(face))
                {
                    flatSeeds.Add(Point3d.Unset);
                }
                else
                {
                    Point3d flat = seed;
                    flat.Transform(toWorld * xforms[face]);
                    flatSeeds.Add(flat);
                }
            }
            return true;

            // Normals must be parallel or opposite within angTol, and face A's centroid must lie
            // within tol of face B's plane.
            bool IsCoplanar(int faceA, int faceB)
            {
                if (!hasPlane[faceA] || !hasPlane[faceB]) return false;
                Vector3d na = planes[faceA].Normal;
                Vector3d nb = planes[faceB].Normal;
                if (!na.Unitize() || !nb.Unitize()) return false;
                double between = Vector3d.VectorAngle(na, nb);
                if (between > angTol && Math.Abs(Math.PI - between) > angTol) return false;
                return Math.Abs(planes[faceB].DistanceTo(centroids[faceA])) <= tol;
            }

            // The point must project onto the face within 20 times tol and land inside the trim or
            // on its boundary.
            bool PointOnFace(int faceIndex, Point3d pt)
            {
                BrepFace bf = brep.Faces[faceIndex];
                double pu, pv;
                if (!bf.ClosestPoint(pt, out pu, out pv)) return false;
                if (bf.PointAt(pu, pv).DistanceTo(pt) > tol * 20) return false;
                return bf.IsPointOnFace(pu, pv) != PointFaceRelation.Exterior;
            }

            // Steps a short distance off the edge midpoint to each side within face A's plane. If
            // both faces contain the point on the same side, they overlap there, like a sheet
            // folded flat back onto itself. That case needs a hinge rotation instead of sharing
            // the transform.
            bool FacesOverlapAtEdge(int faceA, int faceB, BrepEdge sharedEdge)
            {
                double mid = sharedEdge.Domain.Mid;
                Point3d midPt = sharedEdge.PointAt(mid);
                Vector3d tangent = sharedEdge.TangentAt(mid);
                Vector3d normal = planes[faceA].Normal;
                if (!normal.Unitize()) return false;
                Vector3d side = Vector3d.CrossProduct(normal, tangent);
                if (!side.Unitize()) return false;
                double step = Math.Max(tol * 10, 0.0001);
                return (PointOnFace(faceA, midPt + side * step) && PointOnFace(faceB, midPt + side * step))
                    || (PointOnFace(faceA, midPt - side * step) && PointOnFace(faceB, midPt - side * step));
            }
        }

        /// <summary>
        /// Unrolls one source, trying the largest-face method first and then Rhino's Unroller with
        /// the candidate points as following geometry. Either way the result keeps only candidate
        /// pairs that are valid on both sides. The first pair gives the item's default source and
        /// flat points.
        /// </summary>
        internal static bool TryUnrollItem(SourcePart part, double tolerance, out UnrolledItem item)
        {
            item = null;
            if (part == null || part.Brep == null || !part.Brep.IsValid) return false;

            Brep brep = part.Brep;
            List<Point3d> seeds = part.Candidates;
            // fallback is the source point used when no pair survives: the first candidate, or the
            // brep centroid when there are no candidates.
            Point3d fallback = seeds.Count > 0 ? seeds[0] : GetCentroid(brep);

            try
            {
                List<Brep> flat;
                List<Point3d> flatSeeds;
                if (TryUnrollByLargestFace(brep, seeds, part.CandidateFaces, tolerance, out flat, out flatSeeds)
                    && flat != null && flat.Count > 0)
                {
                    WriteLog("使用[最大面为基准]展开, 面片数=" + flat.Count);
                    var pairs = PairValidPoints(seeds, flatSeeds);
                    item = new UnrolledItem(
                        flat,
                        pairs.Item1.Count > 0 ? pairs.Item1[0] : fallback,
                        pairs.Item2.Count > 0 ? pairs.Item2[0] : GetUnionBox(flat).Center,
                        pairs.Item1,
                        pairs.Item2);
                    return true;
                }
                WriteLog("非全平面(或单个曲面), 回退原生 Unroller");
            }
            catch (Exception ex)
            {
                WriteLog("最大面展开异常, 回退 Unroller: " + ex.Message);
            }

            try
            {
                // ExplodeOutput false asks the Unroller for connected pieces, and the relative
                // tolerance is fixed at 0.01.
                var unroller = new Unroller(brep)
                {
                    AbsoluteTolerance = tolerance,
                    RelativeTolerance = 0.01,
                    ExplodeOutput = false
                };
                foreach (var pt in seeds)
                {
                    // Following points come back in the order they were added, so the k-th output
                    // point belongs to the k-th seed.
                    unroller.AddFollowingGeometry(pt);
                }

                Curve[] curves;
                Point3d[] points;
                TextDot[] dots;
                Brep[] result = unroller.PerformUnroll(out curves, out points, out dots);
                if (result == null || result.Length == 0) return false;

                var pieces = result
                    .Where(x => x != null && x.IsValid)
                    .Select(x => x.DuplicateBrep())
                    .ToList();
                if (pieces.Count == 0) return false;

                Brep[] joined = null;
                try
                {
                    joined = Brep.JoinBreps(pieces, tolerance);
                }
                catch { }

                var breps = new List<Brep>();
                if (joined != null && joined.Length != 0)
                {
                    breps.AddRange(joined
                        .Where(x => x != null && x.IsValid)
                        .Select(x => x.DuplicateBrep()));
                }
                else
                {
                    breps.AddRange(pieces);
                }
                if (breps.Count == 0)
                {
                    breps = pieces;
                }

                var flatSeeds = new List<Point3d>();
                if (points != null)
                {
                    // Counts can differ. Pairing stops at the shorter list, which keeps the index
                    // alignment for the points that are kept.
                    int n = Math.Min(points.Length, seeds.Count);
                    if (points.Length != seeds.Count)
                    {
                        WriteLog(string.Format(
                            "⚠ Unroller 返回点数 {0} ≠ 候选点数 {1}，只取前 {2} 个配对",
                            points.Length, seeds.Count, n));
                    }
                    for (int i = 0; i < n; i++)
                    {
                        flatSeeds.Add(points[i]);
                    }
                }

                var pairs = PairValidPoints(seeds, flatSeeds);
                // When no pair survives, the flat point is the centre of the result's combined
                // box.
                Point3d unrolledPoint = pairs.Item2.Count > 0 ? pairs.Item2[0] : GetUnionBox(breps).Center;
                item = new UnrolledItem(
                    breps,
                    pairs.Item1.Count > 0 ? pairs.Item1[0] : fallback,
                    unrolledPoint,
                    pairs.Item1,
                    pairs.Item2);
                return true;
            }
            catch (Exception ex)
            {
                WriteLog("TryUnrollItem 异常: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds two lists of equal length from index-aligned inputs, dropping every pair where
        /// either point is invalid. Entry k of one result list still matches entry k of the other.
        /// Inputs of unequal length are cut to the shorter one.
        /// </summary>
        internal static Tuple<List<Point3d>, List<Point3d>> PairValidPoints(List<Point3d> source, List<Point3d> flat)
        {
            var src = new List<Point3d>();
            var dst = new List<Point3d>();
            int count = Math.Min(source == null ? 0 : source.Count, flat == null ? 0 : flat.Count);
            for (int i = 0; i < count; i++)
            {
                if (!source[i].IsValid || !flat[i].IsValid) continue;
                src.Add(source[i]);
                dst.Add(flat[i]);
            }
            return Tuple.Create(src, dst);
        }

        /// <summary>
        /// Lays out unrolled items left to right from X = 0, with bottom edges at Y = 0. A piece
        /// wider than tall is turned 90 degrees about its box centre, and its flat point and flat
        /// candidates get the same rotation and move. Source points are passed on unchanged because
        /// they refer to the original part. A 50 × 20 piece with spacing 10 becomes 20 × 50, sits
        /// at X 0 to 20, and the next piece starts at 30.
        /// </summary>
        internal static List<UnrolledItem> LayoutItemsHorizontally(List<UnrolledItem> items, double spacing)
        {
            var result = new List<UnrolledItem>();
            if (items == null || items.Count == 0) return result;

            double cursorX = 0;
            foreach (var item in items)
            {
                if (item == null || item.Breps == null || item.Breps.Count == 0) continue;

                BoundingBox bb = GetUnionBox(item.Breps);
                if (!bb.IsValid) continue;

                double w = bb.Max.X - bb.Min.X;
                double h = bb.Max.Y - bb.Min.Y;
                double angle = w > h ? Math.PI / 2 : 0;
                Transform xformRot = Transform.Rotation(angle, Vector3d.ZAxis, bb.Center);

                var rotated = item.Breps.Select(x =>
                {
                    var dup = x.DuplicateBrep();
                    dup.Transform(xformRot);
                    return dup;
                }).ToList();
                Point3d rotPt = item.UnrolledPoint;
                rotPt.Transform(xformRot);
                var rotCandidates = new List<Point3d>(item.FlatCandidates.Count);
                foreach (var c in item.FlatCandidates)
                {
                    var p = c;
                    p.Transform(xformRot);
                    rotCandidates.Add(p);
                }

                BoundingBox rb = GetUnionBox(rotated);
                Transform xformMove = Transform.Translation(new Vector3d(cursorX - rb.Min.X, -rb.Min.Y, 0));

                var moved = rotated.Select(x =>
                {
                    var dup = x.DuplicateBrep();
                    dup.Transform(xformMove);
                    return dup;
                }).ToList();
                Point3d movedPt = rotPt;
                movedPt.Transform(xformMove);
                var movedCandidates = new List<Point3d>(rotCandidates.Count);
                foreach (var c in rotCandidates)
                {
                    var p = c;
                    p.Transform(xformMove);
                    movedCandidates.Add(p);
                }

                // SourceId and FamilyIndex are not constructor arguments, so they are copied
                // explicitly.
                var placed = new UnrolledItem(moved, item.SourcePoint, movedPt, item.SourceCandidates, movedCandidates);
                placed.SourceId = item.SourceId;
                placed.FamilyIndex = item.FamilyIndex;
                result.Add(placed);

                cursorX += rb.Max.X - rb.Min.X + spacing;
            }
            return result;
        }

        /// <summary>
        /// Union of the world XY boxes of the valid breps. Empty or all-invalid input gives
        /// BoundingBox.Empty, which callers test with IsValid.
        /// </summary>
        internal static BoundingBox GetUnionBox(IEnumerable<Brep> breps)
        {
            BoundingBox box = BoundingBox.Empty;
            foreach (var b in breps ?? Enumerable.Empty<Brep>())
            {
                if (b == null || !b.IsValid) continue;
                box.Union(b.GetBoundingBox(Plane.WorldXY));
            }
            return box;
        }

        /// <summary>
        /// Tries a brep first, then an extrusion, then a single surface. The result is a new brep,
        /// so transforming it does not move the document object.
        /// </summary>
        internal static Brep GetBrepFromObject(ObjRef objRef)
        {
            if (objRef == null) return null;

            var brep = objRef.Brep();
            if (brep != null) return brep.DuplicateBrep();

            var extrusion = objRef.Geometry() as Extrusion;
            if (extrusion != null) return extrusion.ToBrep();

            var surface = objRef.Surface();
            if (surface != null) return surface.ToBrep();

            return null;
        }

        /// <summary>
        /// Returns the area centroid, falling back to the bounding-box centre. A null brep gives
        /// the world origin.
        /// </summary>
        internal static Point3d GetCentroid(Brep brep)
        {
            if (brep == null) return Point3d.Origin;
            try
            {
                var amp = AreaMassProperties.Compute(brep);
                if (amp != null) return amp.Centroid;
            }
            catch { }
            return brep.GetBoundingBox(true).Center;
        }

        /// <summary>
        /// 按面积比例在各面上撒候选落点(网格加抖动, 以对象 id 为种子, 每次结果一致)。
        /// </summary>
        internal static List<Point3d> GetCandidatePoints(Brep brep, Guid objectId, int target, List<int> outFaces)
        {
            // Spreads about target points over the faces in proportion to face area, with at least
            // 4 per face. Each face's parameter domain is split into a grid, and one jittered
            // point per cell, kept 15% in from the cell's sides, is tried until the face's quota
            // is met. Only points strictly inside the trimmed face count. Seeding the generator
            // from the object id makes the same object give the same points. outFaces receives
            // face indices in step with the points.
            var points = new List<Point3d>();
            outFaces.Clear();
            if (brep == null || !brep.IsValid || brep.Faces.Count == 0)
            {
                points.Add(GetCentroid(brep));
                outFaces.Add(-1);
                return points;
            }

            double[] faceArea = new double[brep.Faces.Count];
            double total = 0;
            for (int i = 0; i < brep.Faces.Count; i++)
            {
                double a = 0;
                try
                {
                    var amp = AreaMassProperties.Compute(brep.Faces[i]);
                    a = amp == null ? 0 : amp.Area;
                }
                catch { }
                // Zero or failed areas count as 1, so every face still gets points and the total
                // cannot be zero.
                if (a <= RhinoMath.ZeroTolerance) a = 1;
                faceArea[i] = a;
                total += a;
            }

            var rnd = new Random(objectId.GetHashCode());
            for (int i = 0; i < brep.Faces.Count; i++)
            {
                // A face with a quarter of the total area and target 300 wants 75 points. Its grid
                // is ceil(sqrt(150)) = 13, giving 169 cells, of which the first 75 usable ones are
                // taken. Twice the quota in cells leaves room for points that fall on trimmed-away
                // regions.
                int want = Math.Max(4, (int)Math.Round(target * faceArea[i] / total));
                BrepFace face = brep.Faces[i];
                Interval du = face.Domain(0);
                Interval dv = face.Domain(1);
                int grid = Math.Max(2, (int)Math.Ceiling(Math.Sqrt(want * 2.0)));

                int got = 0;
                for (int gu = 0; gu < grid && got < want; gu++)
                {
                    for (int gv = 0; gv < grid && got < want; gv++)
                    {
                        double u = du.T0 + (du.T1 - du.T0) * ((gu + 0.15 + 0.7 * rnd.NextDouble()) / grid);
                        double v = dv.T0 + (dv.T1 - dv.T0) * ((gv + 0.15 + 0.7 * rnd.NextDouble()) / grid);
                        if (face.IsPointOnFace(u, v) != PointFaceRelation.Interior) continue;
                        Point3d pt = face.PointAt(u, v);
                        if (!pt.IsValid) continue;
                        points.Add(pt);
                        outFaces.Add(i);
                        got++;
                    }
                }
            }

            // If no face yields a point, the centroid with face -1 is returned so callers always
            // get at least one candidate.
            if (points.Count == 0)
            {
                points.Add(GetCentroid(brep));
                outFaces.Add(-1);
            }
            WriteLog(string.Format("候选落点: {0} 个 (面数 {1})", points.Count, brep.Faces.Count));
            return points;
        }

        /// <summary>
        /// Returns the index of the layer at fullPath, creating any missing levels separated by ::.
        /// New intermediate layers are black, and only the leaf gets the given colour. An empty
        /// path means Default, and the result is -1 when there is no document.
        /// </summary>
        internal static int EnsureLayer(RhinoDoc doc, string fullPath, Color color)
        {
            if (doc == null) return -1;
            if (string.IsNullOrWhiteSpace(fullPath)) fullPath = "Default";

            int existing = doc.Layers.FindByFullPath(fullPath, -1);
            if (existing >= 0) return existing;

            string[] parts = fullPath.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
            int parentIndex = -1;
            string path = string.Empty;
            for (int i = 0; i < parts.Length; i++)
            {
                string name = parts[i].Trim();
                if (name.Length == 0) continue;

                // Builds the path one level at a time, so A::B::C checks A, then A::B, then
                // A::B::C, and reuses existing levels as parents.
                path = path.Length == 0 ? name : path + "::" + name;
                int index = doc.Layers.FindByFullPath(path, -1);
                if (index >= 0)
                {
                    parentIndex = index;
                    continue;
                }

                var layer = new Layer
                {
                    Name = name,
                    ParentLayerId = parentIndex >= 0 ? doc.Layers[parentIndex].Id : Guid.Empty,
                    Color = i == parts.Length - 1 ? color : Color.Black
                };
                index = doc.Layers.Add(layer);
                parentIndex = index;
            }
            return doc.Layers.FindByFullPath(fullPath, -1);
        }

        /// <summary>
        /// Draws one flat piece into the document. Every loop from NakedLoops goes on the outline
        /// layer, the largest shrunk and the rest grown exactly as in SplitRegionLoops, so the
        /// drawn outline matches the one used for placement. Interior seam edges are joined and
        /// added on the slot layer. All curves of the piece share one new group.
        /// </summary>
        internal static void AddUnrolledGeometry(RhinoDoc doc, Brep brep, int outlineLayerIndex, int slotLayerIndex, UnrollTSettings s)
        {
            if (doc == null || brep == null || !brep.IsValid) return;

            int groupIndex = doc.Groups.Add();
            double tol = doc.ModelAbsoluteTolerance;

            var loops = new List<Curve>();
            loops.AddRange(_AcuteGeom.AcuteGeom.NakedLoops(brep, tol, null));

            int outerIdx = -1;
            double outerArea = -1;
            double[] area = new double[loops.Count];
            for (int i = 0; i < loops.Count; i++)
            {
                area[i] = RegionArea(loops[i]);
                if (area[i] > outerArea)
                {
                    outerArea = area[i];
                    outerIdx = i;
                }
            }

            for (int i = 0; i < loops.Count; i++)
            {
                Curve loop = loops[i];
                Curve sized;
                if (i == outerIdx)
                {
                    sized = Offset(loop, -s.Thickness * s.KWidth, -s.Thickness * s.KHeight, s.HeightAxis);
                }
                else
                {
                    sized = Offset(loop, s.Thickness * s.KInner, s.Thickness * s.KInner, s.HeightAxis);
                }

                var attr = doc.CreateDefaultAttributes();
                attr.LayerIndex = outlineLayerIndex;
                if (groupIndex >= 0) attr.AddToGroup(groupIndex);
                // An Offset that returns null leaves the loop unscaled.
                doc.Objects.AddCurve(sized ?? loop, attr);
            }

            var seams = new List<Curve>();
            foreach (var edge in brep.Edges)
            {
                if (edge.Valence != EdgeAdjacency.Interior) continue;
                var c = _AcuteGeom.AcuteGeom.Heal(edge.DuplicateCurve(), tol);
                if (c != null) seams.Add(c);
            }

            if (seams.Count > 0)
            {
                // Seam edges are joined first, so a seam made of several edges becomes one curve
                // before HealAll.
                var healed = _AcuteGeom.AcuteGeom.HealAll(Curve.JoinCurves(seams, tol), tol);
                if (healed != null)
                {
                    foreach (var c in healed)
                    {
                        if (c == null) continue;
                        var attr = doc.CreateDefaultAttributes();
                        attr.LayerIndex = slotLayerIndex;
                        if (groupIndex >= 0) attr.AddToGroup(groupIndex);
                        doc.Objects.AddCurve(c, attr);
                    }
                }
            }
        }

        /// <summary>
        /// 以包围盒中心为基点, 沿长/高两个方向各按给定的增量缩放闭合环。
        /// </summary>
        internal static Curve Offset(Curve c, double dLong, double dHigh, int heightAxis)
        {
            // Scales about the box centre so the box grows by dLong along the long direction and
            // by dHigh along the other, each side moving half of that. heightAxis 1 takes Y as
            // long, 2 takes X, and anything else picks the longer side. A 100 × 40 loop with dLong
            // −2 and dHigh −1 scales by 0.98 and 0.975 and ends up 98 × 39. Zero deltas,
            // degenerate boxes, scales at or below 0.01 or a failed transform return the input
            // curve itself.
            if (c == null) return null;
            if (Math.Abs(dLong) < 1e-9 && Math.Abs(dHigh) < 1e-9) return c;

            var bb = c.GetBoundingBox(true);
            double w = bb.Max.X - bb.Min.X;
            double h = bb.Max.Y - bb.Min.Y;
            if (w < 1e-9 || h < 1e-9) return c;

            bool longIsX;
            if (heightAxis == 1)
            {
                longIsX = false;
            }
            else if (heightAxis == 2)
            {
                longIsX = true;
            }
            else
            {
                longIsX = h <= w;
            }

            double dx = longIsX ? dLong : dHigh;
            double dy = longIsX ? dHigh : dLong;
            double sx = (w + dx) / w;
            double sy = (h + dy) / h;
            if (sx <= 0.01 || sy <= 0.01) return c;

            var center = new Point3d(
                (bb.Min.X + bb.Max.X) / 2,
                (bb.Min.Y + bb.Max.Y) / 2,
                (bb.Min.Z + bb.Max.Z) / 2);
            var xform = Transform.Scale(new Plane(center, Vector3d.XAxis, Vector3d.YAxis), sx, sy, 1);
            var dup = c.DuplicateCurve();
            if (dup == null || !dup.Transform(xform)) return c;
            return dup;
        }

        /// <summary>
        /// Adds the label text on the flat piece and a text dot at the matching point on the
        /// original part. The text plane is world XY moved to textPoint and turned by TextAngle
        /// about Z, and the height is at least 0.1. The text is then selected alone and exploded
        /// through the Explode command, so textId may no longer name an object afterwards. Returns
        /// the dot's id, or Guid.Empty for blank text or no document.
        /// </summary>
        internal static Guid AddSerialAnnotation(
            RhinoDoc doc,
            string text,
            Point3d textPoint,
            Point3d dotPoint,
            int textLayerIndex,
            int dotLayerIndex,
            UnrollTSettings settings)
        {
            if (doc == null || string.IsNullOrWhiteSpace(text)) return Guid.Empty;

            var plane = Plane.WorldXY;
            plane.Origin = textPoint;
            plane.Rotate(RhinoMath.ToRadians(settings.TextAngle), plane.ZAxis, plane.Origin);

            var entity = new TextEntity
            {
                PlainText = text,
                Plane = plane,
                TextHeight = Math.Max(0.1, settings.TextHeight),
                Justification = TextAlignModeExtensions.ToRhinoJustification(settings.TextJustification)
            };
            ApplyFont(doc, entity, settings.TextFont);
            // The height is set before adding and checked again after, because the stored text
            // height can differ from the one set.
            LockTextHeight(entity, Math.Max(0.1, settings.TextHeight));

            var textAttr = doc.CreateDefaultAttributes();
            textAttr.LayerIndex = textLayerIndex;
            Guid textId = doc.Objects.AddText(entity, textAttr);
            WriteLog("AddText: " + text + ", Id=" + textId);
            EnforceTextHeight(doc, textId, Math.Max(0.1, settings.TextHeight));

            if (textId != Guid.Empty)
            {
                // Clearing the selection first makes the Explode script act on this text only.
                doc.Objects.UnselectAll();
                doc.Objects.Select(textId);
                RhinoApp.RunScript("_-Explode _Enter", false);
                doc.Objects.UnselectAll();
            }

            var dot = new TextDot(text, dotPoint);
            // The dot size is truncated to an int with a floor of 6. DotTextHeight 12 and DotScale
            // 0.8 give 9.
            dot.FontHeight = (int)Math.Max(6, settings.DotTextHeight * settings.DotScale);
            var dotAttr = doc.CreateDefaultAttributes();
            dotAttr.LayerIndex = dotLayerIndex;
            Guid dotId = doc.Objects.AddTextDot(dot, dotAttr);
            WriteLog("AddTextDot: " + text + ", Id=" + dotId);
            return dotId;
        }

        /// <summary>
        /// Puts the source object and the given non-empty dot ids into one new group. Does nothing
        /// when the source id is empty or no dot id remains. Failures are only logged.
        /// </summary>
        internal static void GroupWithSource(RhinoDoc doc, Guid sourceId, List<Guid> dotIds)
        {
            if (doc == null || sourceId == Guid.Empty) return;

            var ids = new List<Guid> { sourceId };
            foreach (var id in dotIds ?? new List<Guid>())
            {
                if (id != Guid.Empty) ids.Add(id);
            }
            if (ids.Count < 2) return;

            try
            {
                int groupIndex = doc.Groups.Add();
                if (groupIndex < 0) return;
                foreach (var id in ids)
                {
                    doc.Groups.AddToGroup(groupIndex, id);
                }
                WriteLog("群组: 原件 " + sourceId + " + 注释点 " + (ids.Count - 1) + " 个");
            }
            catch (Exception ex)
            {
                WriteLog("群组失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 把原件沿 X 方向从左到右依次摊开, 间距 spacing。
        /// </summary>
        internal static void AlignSourcesLeftRight(RhinoDoc doc, List<SourcePart> parts, double spacing)
        {
            // Walks the parts in list order, keeping the first valid part where it is and packing
            // each following one to its right by bounding-box width plus spacing. Only X changes.
            // With A spanning X 0 to 10, B spanning 50 to 70 and spacing 5, B moves by −35 to
            // start at 15. The working brep, its candidate points and the document object all get
            // the same move.
            if (doc == null || parts == null || parts.Count == 0) return;
            if (spacing < 0) spacing = 0;

            bool started = false;
            double cursorX = 0;
            int movedCount = 0;
            foreach (var part in parts)
            {
                if (part == null || part.Brep == null || !part.Brep.IsValid) continue;

                BoundingBox bb = part.Brep.GetBoundingBox(true);
                if (!bb.IsValid) continue;

                if (!started)
                {
                    cursorX = bb.Min.X;
                    started = true;
                }

                double dx = cursorX - bb.Min.X;
                if (Math.Abs(dx) > RhinoMath.ZeroTolerance)
                {
                    Transform move = Transform.Translation(new Vector3d(dx, 0, 0));
                    part.Brep.Transform(move);
                    for (int i = 0; i < part.Candidates.Count; i++)
                    {
                        Point3d p = part.Candidates[i];
                        p.Transform(move);
                        part.Candidates[i] = p;
                    }

                    if (part.SourceId != Guid.Empty)
                    {
                        try
                        {
                            // Transform with deleteOriginal true replaces the object and returns
                            // the new id. SourceId is updated so the later grouping with the dot
                            // targets the moved object.
                            Guid newId = doc.Objects.Transform(part.SourceId, move, true);
                            if (newId != Guid.Empty) part.SourceId = newId;
                        }
                        catch (Exception ex)
                        {
                            WriteLog("摊开原件失败 " + part.SourceId + ": " + ex.Message);
                        }
                    }
                    movedCount++;
                }

                cursorX += bb.Max.X - bb.Min.X + spacing;
            }
            WriteLog(string.Format("炸开图形: 摊开 {0}/{1} 件，间距 {2}", movedCount, parts.Count, spacing));
        }

        /// <summary>
        /// 按参照面方向的坐标区间把零件分族: 区间相连(含容差)的归为同一族。
        /// </summary>
        internal static int AssignFamilies(List<SourcePart> parts, int familyPlane, double familyGap)
        {
            // Groups parts whose extents along one axis touch or overlap: familyPlane 0 uses Z, 1
            // uses X, and anything else Y. Sorted by lower bound, ranges within gap of the running
            // band merge into it. Family numbers follow each band's first appearance in the parts
            // list, so the first part is always family 0. With familyGap 0.1, Z ranges 0–10,
            // 10.05–20 and 30–40 form two bands.
            if (parts == null || parts.Count == 0) return 0;

            double gap = Math.Max(familyGap, 1e-6);
            int n = parts.Count;
            double[] lo = new double[n];
            double[] hi = new double[n];
            for (int i = 0; i < n; i++)
            {
                BoundingBox bb = parts[i].Brep == null ? BoundingBox.Empty : parts[i].Brep.GetBoundingBox(true);
                if (!bb.IsValid)
                {
                    // A part without a valid box counts as the range 0 to 0.
                    lo[i] = 0;
                    hi[i] = 0;
                }
                else if (familyPlane == 0)
                {
                    lo[i] = bb.Min.Z;
                    hi[i] = bb.Max.Z;
                }
                else if (familyPlane == 1)
                {
                    lo[i] = bb.Min.X;
                    hi[i] = bb.Max.X;
                }
                else
                {
                    lo[i] = bb.Min.Y;
                    hi[i] = bb.Max.Y;
                }
            }

            var order = Enumerable.Range(0, n).OrderBy(k => lo[k]).ToList();
            var bandLo = new List<double>();
            var bandHi = new List<double>();
            foreach (int k in order)
            {
                int last = bandLo.Count - 1;
                if (last >= 0 && lo[k] <= bandHi[last] + gap)
                {
                    if (hi[k] > bandHi[last]) bandHi[last] = hi[k];
                }
                else
                {
                    bandLo.Add(lo[k]);
                    bandHi.Add(hi[k]);
                }
            }

            var bandToFamily = new Dictionary<int, int>();
            int familyCount = 0;
            for (int i = 0; i < n; i++)
            {
                int band = 0;
                for (int b = 0; b < bandLo.Count; b++)
                {
                    // Each part takes the first band whose range, widened by gap, contains its
                    // lower bound. Band 0 is the default.
                    if (lo[i] >= bandLo[b] - gap && lo[i] <= bandHi[b] + gap)
                    {
                        band = b;
                        break;
                    }
                }

                int family;
                if (!bandToFamily.TryGetValue(band, out family))
                {
                    family = familyCount;
                    familyCount++;
                    bandToFamily[band] = family;
                }
                parts[i].FamilyIndex = family;
            }
            return familyCount;
        }

        /// <summary>
        /// Bijective base-26 letters from a zero-based index: 0 is A, 25 is Z, 26 is AA and 27 is
        /// AB. Negative indices are treated as 0.
        /// </summary>
        internal static string FamilyLetter(int index)
        {
            if (index < 0) index = 0;
            string s = string.Empty;
            for (int n = index + 1; n > 0; n = (n - 1) / 26)
            {
                int r = (n - 1) % 26;
                s = ((char)('A' + r)).ToString() + s;
            }
            return s;
        }

        /// <summary>
        /// The names follow the axis choice in AssignFamilies.
        /// </summary>
        internal static string PlaneName(int familyPlane)
        {
            if (familyPlane == 0) return "XY 面(Z 坐标)";
            if (familyPlane == 1) return "YZ 面(X 坐标)";
            return "ZX 面(Y 坐标)";
        }

        /// <summary>
        /// Family letter, a dash, then the serial padded to at least two digits. Family 0 with
        /// serial 7 gives A-07, and serial 123 gives A-123.
        /// </summary>
        internal static string FamilyLabel(int familyIndex, int serial)
        {
            return FamilyLetter(familyIndex) + "-" + serial.ToString("00");
        }

        /// <summary>
        /// A DimensionScale of 1 keeps the stored height equal to TextHeight. Exceptions are
        /// ignored.
        /// </summary>
        internal static void LockTextHeight(TextEntity text, double height)
        {
            if (text == null) return;
            try
            {
                text.DimensionScale = 1.0;
                text.TextHeight = height;
            }
            catch { }
        }

        /// <summary>
        /// 注释样式可能把入库后的字放大, 发现时锁回指定字高。
        /// </summary>
        internal static void EnforceTextHeight(RhinoDoc doc, Guid textId, double height)
        {
            // Reads the stored text back, and only when its scale or height differs from the
            // wanted values by 1e-9 or more, resets both and commits the change. Any failure is
            // ignored.
            if (doc == null || textId == Guid.Empty) return;
            try
            {
                var obj = doc.Objects.FindId(textId) as TextObject;
                if (obj == null) return;
                TextEntity entity = obj.TextGeometry;
                if (entity == null) return;
                if (Math.Abs(entity.DimensionScale - 1.0) < 1e-9 && Math.Abs(entity.TextHeight - height) < 1e-9) return;

                WriteLog(string.Format(
                    "注释样式把字放大了(模型空间比例={0}, 字高={1})，已锁回字高 {2}",
                    entity.DimensionScale, entity.TextHeight, height));
                LockTextHeight(entity, height);
                obj.CommitChanges();
            }
            catch { }
        }

        /// <summary>
        /// Finds the document's Fonts table and its FindOrCreate(string, bool, bool) method by
        /// reflection, then writes the returned index into a writable FontIndex property if there
        /// is one. If a member is missing, the index is negative, or a call throws, the text keeps
        /// its default font.
        /// </summary>
        internal static void ApplyFont(RhinoDoc doc, TextEntity text, string fontName)
        {
            if (doc == null || text == null || string.IsNullOrWhiteSpace(fontName)) return;
            try
            {
                PropertyInfo fontsProp = doc.GetType().GetProperty("Fonts");
                object fonts = fontsProp == null ? null : fontsProp.GetValue(doc, null);
                if (fonts == null) return;

                MethodInfo findOrCreate = fonts.GetType().GetMethod(
                    "FindOrCreate", new Type[] { typeof(string), typeof(bool), typeof(bool) });
                if (findOrCreate == null) return;

                object result = findOrCreate.Invoke(fonts, new object[] { fontName, false, false });
                if (!(result is int) || (int)result < 0) return;
                int fontIndex = (int)result;

                PropertyInfo indexProp = text.GetType().GetProperty("FontIndex");
                if (indexProp != null && indexProp.CanWrite)
                {
                    indexProp.SetValue(text, fontIndex, null);
                }
            }
            catch { }
        }

        /// <summary>
        /// Plain concatenation with no padding, so prefix P and serial 7 give P7. A null prefix
        /// counts as empty.
        /// </summary>
        internal static string BuildSerialText(string prefix, int serial)
        {
            prefix = prefix ?? string.Empty;
            return prefix + serial;
        }

        /// <summary>
        /// Appends one time-stamped line to the log in the desktop folder. Write errors are
        /// swallowed, so logging never stops the command.
        /// </summary>
        internal static void WriteLog(string message)
        {
            try
            {
                File.AppendAllText(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), LOG_NAME),
                    "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "] " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
