/*
 * Unrolls selected surfaces, polysurfaces and extrusions flat, lines them up in a row and labels
 * each part with a serial number. Run opens a modeless native panel and polls it on Rhino's idle
 * event. Once the panel is confirmed, RunScript selects objects, samples candidate label points
 * and sorts the parts into families. It then optionally pushes the originals apart and unrolls
 * each part, carrying the points along. The flat parts are placed along +X, drawn as outline and
 * seam curves, and labelled at the roomiest spot where the text fits, with a matching dot on the
 * original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Acute.Cmd._AcuteGeom;


namespace Acute.Cmd.SmartUnrollLayout
{
    /// <summary>
    /// Holds the whole command as static methods with no fields. Data moves between steps only
    /// through arguments, the SourcePart and UnrolledItem objects, settings loaded and saved
    /// through SmartUnrollLayoutSettings, and the shared desktop log.
    /// </summary>
    internal static class Entry
    {
        /// <summary>
        /// Prepares the panel fields from saved settings and makes sure the native unroll library
        /// is loaded. It opens the panel without blocking Rhino and returns at once; the real work
        /// happens later in the idle handler. An open code of 0 means the panel opened, 1 means it
        /// was already open, and anything else is a failure.
        /// </summary>
        public static void Run()
        {
            Log("==================================================");
            Log("脚本启动");

            // Saved settings seed the panel fields, so the panel shows the last values that were
            // saved.
            var io = SmartUnrollLayoutSettings.Load().ToIO();

            string err;
            // Every UnrollNative call below depends on this load. On failure the message it
            // returns is shown and nothing else runs.
            if (!UnrollNative.EnsureLoaded(out err))
            {
                Rhino.UI.Dialogs.ShowMessage(err, "智能展开+布局");
                return;
            }

            int openRc;
            try { openRc = UnrollNative.ShowUnrollLayoutDialogModeless(ref io); }
            catch (Exception e)
            {
                Rhino.UI.Dialogs.ShowMessage("调用参数面板异常：" + e.Message, "智能展开+布局");
                return;
            }
            if (openRc == 1)
            {
                RhinoApp.WriteLine("智能展开+布局：面板已在打开状态。");
                return;
            }
            if (openRc != 0)
            {
                RhinoApp.WriteLine("智能展开+布局：面板打开失败。");
                return;
            }

            // Declared as null first so the lambda can refer to its own variable and unsubscribe
            // itself from RhinoApp.Idle.
            EventHandler onUnrollIdle = null;
            onUnrollIdle = (sender, ev) =>
            {
                UnrollNative.UnrollIO curIO = new UnrollNative.UnrollIO();
                int outcome = 1;
                int st;
                // Polled once per idle tick. A status of 0 keeps the handler subscribed. Any other
                // status, or an exception from the call, unsubscribes it, so polling stops for
                // good.
                try { st = UnrollNative.UnrollLayoutDialogPoll(ref curIO, ref outcome); }
                catch (Exception)
                {
                    RhinoApp.Idle -= onUnrollIdle;
                    return;
                }
                if (st == 0) return;
                RhinoApp.Idle -= onUnrollIdle;

                // Status 1 with outcome 1 saves the panel values but still ends as cancelled just
                // below. Status 1 with outcome 0 is the only combination that reaches RunScript.
                if (st == 1 && outcome == 1)
                {
                    try
                    {
                        var cancelSettings = SmartUnrollLayoutSettings.Load();
                        cancelSettings.ApplyIO(curIO);
                        cancelSettings.Save();
                    }
                    catch (Exception ex) { Log("取消时存参数失败: " + ex); }
                }

                if (st != 1 || outcome != 0)
                {
                    RhinoApp.WriteLine("智能展开+布局：已取消。");
                    return;
                }

                // RunScript already catches its own errors; this catch is a last guard, since
                // nothing else handles exceptions raised inside the idle event.
                try { RunScript(curIO); }
                catch (Exception e)
                {
                    RhinoApp.WriteLine("智能展开+布局运行失败：" + e.Message);
                    Log("异常: " + e);
                }
            };
            RhinoApp.Idle += onUnrollIdle;
        }

        /// <summary>
        /// Performs one full run from the confirmed panel values. Everything after selection is
        /// wrapped in one undo record. Any exception is only written to the command line and the
        /// log, never rethrown.
        /// </summary>
        internal static void RunScript(UnrollNative.UnrollIO io)
        {
            try
            {
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    RhinoApp.WriteLine("未找到当前 Rhino 文档。");
                    Log("未找到当前 Rhino 文档");
                    return;
                }

                // Settings are reloaded, the panel values are applied and saved before anything
                // else. The values are therefore kept even if the user cancels the object
                // selection that follows.
                var settings = SmartUnrollLayoutSettings.Load();
                settings.ApplyIO(io);
                settings.Save();
                Log(string.Format("设置已加载: Spacing={0}, StartNumber={1}, Prefix={2}, Font={3}, 字高={4}, 离边={5}×字高, 离内孔={6}×字高",
                    settings.Spacing, settings.StartNumber, settings.SerialPrefix,
                    settings.TextFont, settings.TextHeight, settings.EdgeClearance, settings.HoleClearance));

                GetObject go = new GetObject();
                go.SetCommandPrompt("请选择要展开并自动排版编号的曲面或实体");
                // Subobject selection is off and at least one object is required; a maximum of 0
                // means no upper limit. Any result other than an object ends the run with only a
                // log line.
                go.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Extrusion;
                go.SubObjectSelect = false;
                GetResult getRes = go.GetMultiple(1, 0);
                if (getRes != GetResult.Object)
                {
                    Log("用户取消或未选择对象");
                    return;
                }

                // ids only feeds the count log and the empty check; the parts themselves are built
                // from go.Objects() below.
                var ids = go.Objects().Select(x => x.ObjectId).Distinct().ToList();
                Log("选择对象数量: " + ids.Count);
                if (ids.Count == 0) return;

                // 原件列表(取得到的全部——面符合要求先不挑；"能展开"要等展开真正跑完才判断)
                var raws = new List<SourcePart>();
                // Each selected object becomes a Brep copy, and invalid ones are skipped and
                // logged. Candidate points (target 300) and each point's face index are computed
                // here in source coordinates, before any moving, so later transforms can carry
                // them along.
                foreach (ObjRef objRef in go.Objects())
                {
                    Brep brep = TryGetBrep(objRef);
                    if (brep == null || !brep.IsValid)
                    {
                        Log("跳过无效对象: " + objRef.ObjectId);
                        continue;
                    }
                    RhinoObject rh = objRef.Object();
                    Log(string.Format("选中对象: Id={0}, Type={1}, IsSolid={2}, FaceCount={3}",
                        objRef.ObjectId, rh == null ? "Unknown" : rh.ObjectType.ToString(),
                        brep.IsSolid, brep.Faces == null ? 0 : brep.Faces.Count));

                    var sp = new SourcePart(brep);
                    sp.SourceId = objRef.ObjectId;
                    sp.Candidates = ComputeCandidates(brep, objRef.ObjectId, 300, sp.CandidateFaces);
                    raws.Add(sp);
                }
                Log("有效 Brep 数量: " + raws.Count);
                if (raws.Count == 0)
                {
                    RhinoApp.WriteLine("没有可处理的有效曲面或实体。");
                    Log("没有可处理的有效曲面或实体");
                    return;
                }

                // 排序(先左右后上下)
                // 排序只是为了"左→右上→下"这个编号顺序,有没有展开都能排(ColumnKey/CenterY/CenterX 原本就在);
                raws.Sort((a, b) =>
                {
                    // Order is ascending ColumnKey, then CenterY descending (higher first), then
                    // CenterX ascending. This order decides both the left-to-right layout along X
                    // and the order in which serial numbers are handed out.
                    int c = a.ColumnKey.CompareTo(b.ColumnKey); if (c != 0) return c;
                    c = b.CenterY.CompareTo(a.CenterY); if (c != 0) return c;
                    return a.CenterX.CompareTo(b.CenterX);
                });
                Log("按左→右排序后的顺序: " + string.Join(", ", raws.Select(x => string.Format("({0:F1},{1:F1})", x.CenterX, x.CenterY))));

                // 分族
                int familyCount = AssignFamilies(raws, settings.FamilyPlane, settings.FamilyGap);
                // Families are always assigned, because FamilyIndex is copied onto every item
                // later. They only appear in ids and messages when FamilyPrefix is on.
                if (settings.FamilyPrefix)
                {
                    Log(string.Format("分族(参照面={0}, 同族间距≤{1}): 共 {2} 族 —— {3}",
                        PlaneName(settings.FamilyPlane), settings.FamilyGap, familyCount,
                        string.Join(", ", raws.Select(x => FamilyLetters(x.FamilyIndex)))));
                    RhinoApp.WriteLine(string.Format("按 {0} 分出 {1} 个族(同族间距 ≤{2}mm)，各族独立编号。",
                        PlaneName(settings.FamilyPlane), familyCount, settings.FamilyGap));
                }

                // Everything added or moved from here on forms one undo step. The finally block
                // closes the record on every path, including the early returns below.
                uint undoRecord = doc.BeginUndoRecord("展开排版编号");
                try
                {
                    // 炸开图形: 把"展开前的原件"一个一个搬开——每件搬多远由它自己的包围盒定.
                    // 必须在展开之前做: 原件一动,候选点和 brep 都跟着动,否则会错位.
                    Log(settings.ExplodeSources
                        ? "炸开图形: 开 —— 会搬动展开前的原件, 间距 " + settings.ExplodeSpacing
                        : "炸开图形: 关 —— 展开前的原件保持不动");
                    // This runs before unrolling because it moves each part's Brep and candidate
                    // points. Both the flat output and the dot positions are taken from these
                    // moved copies.
                    if (settings.ExplodeSources)
                        ExplodeSourceGrid(doc, raws, settings.ExplodeSpacing);

                    RhinoApp.WriteLine("正在展开，请稍候...");
                    Log("开始展开");
                    var items = new List<UnrolledItem>();
                    // Parts that fail to unroll are skipped with a warning, so items can be
                    // shorter than raws; the 1-based number in the message counts raws. SourceId
                    // and FamilyIndex are copied because TryUnrollItem builds a fresh item without
                    // them.
                    for (int i = 0; i < raws.Count; i++)
                    {
                        UnrolledItem item;
                        if (!TryUnrollItem(raws[i], doc.ModelAbsoluteTolerance, out item) || item == null)
                        {
                            RhinoApp.WriteLine("⚠ 第 " + (i + 1) + " 件展不开(可能不是可展开曲面)，已跳过。");
                            Log("展开失败, Index=" + i);
                            continue;
                        }
                        item.SourceId = raws[i].SourceId;
                        item.FamilyIndex = raws[i].FamilyIndex;
                        Log(string.Format("展开成功: Index={0}, Breps={1}, UnrolledPoint=({2},{3},{4})",
                            i, item.Breps.Count, item.UnrolledPoint.X, item.UnrolledPoint.Y, item.UnrolledPoint.Z));
                        items.Add(item);
                    }
                    Log("成功展开对象数: " + items.Count);
                    if (items.Count == 0)
                    {
                        RhinoApp.WriteLine("没有获取到展开结果。");
                        Log("没有获取到展开结果");
                        return;
                    }

                    // 排版
                    var placed = ArrangeUnrolledItems(items, settings.Spacing);
                    // ArrangeUnrolledItems drops items without valid geometry, so placed can be
                    // shorter than items.
                    Log("排版结果数量: " + placed.Count);
                    if (placed.Count == 0)
                    {
                        RhinoApp.WriteLine("排版失败，没有得到有效结果。");
                        Log("排版失败，没有得到有效结果");
                        return;
                    }

                    // Counts parts whose label only fitted after the clearances were relaxed; it drives
                    // the closing warning.
                    int relaxedCount = 0;
                    // Layers are found or created by full path; a blank name falls back to a layer
                    // called Default. The colours are applied only when a leaf layer is newly
                    // created.
                    int outlineLayerIndex = EnsureLayerIndex(doc, settings.OutlineLayerName, System.Drawing.Color.Black);
                    int innerLayerIndex = EnsureLayerIndex(doc, settings.InnerLayerName, System.Drawing.Color.Red);
                    int markLayerIndex = EnsureLayerIndex(doc, settings.MarkLayerName, System.Drawing.Color.Blue);
                    int dotLayerIndex = EnsureLayerIndex(doc, settings.DotLayerName, System.Drawing.Color.DarkOrange);
                    Log(string.Format("图层索引: Outline={0}, Inner={1}, Mark={2}, Dot={3}",
                        outlineLayerIndex, innerLayerIndex, markLayerIndex, dotLayerIndex));

                    // 每族独立一套流水号,让号码组成 A-01、A-02 … B-01、B-02 …
                    // 关掉"分族编号"时退回 前缀 + 纯数字流水
                    var familyCounters = new Dictionary<int, int>();

                    // In family mode each family keeps its own counter in placed order:
                    // StartNumber 1 with families A, B, A gives A-01, B-01, A-02. Without families
                    // the serial is StartNumber plus the index in placed, so numbers follow
                    // positions in that list.
                    for (int narrowIdx = 0; narrowIdx < placed.Count; narrowIdx++)
                    {
                        UnrolledItem item = placed[narrowIdx];
                        if (item == null || item.Breps == null || item.Breps.Count == 0)
                        {
                            Log("跳过无效排版对象, Index=" + narrowIdx);
                            continue;
                        }

                        string id;
                        if (settings.FamilyPrefix)
                        {
                            int f = item.FamilyIndex;
                            int seq;
                            // TryGetValue leaves seq at 0 for a family not yet seen, so the first
                            // item of each family gets exactly StartNumber.
                            familyCounters.TryGetValue(f, out seq);
                            familyCounters[f] = seq + 1;
                            id = FamilyCounterId(f, settings.StartNumber + seq);
                        }
                        else
                        {
                            id = unifiedId(settings.SerialPrefix, settings.StartNumber + narrowIdx);
                        }
                        Log("开始输出编号: " + id);

                        // Curves are drawn for each output Brep separately, and each set goes into
                        // its own new group.
                        foreach (Brep outBrep in item.Breps)
                        {
                            AddBrepContoursToGroup(doc, outBrep, outlineLayerIndex, innerLayerIndex);
                        }

                        // 位置策略:候选点 = 主组件曲面上的若干随机点;从最宽敞的起挨个试,谁先"摆得下"就用谁;
                        // 都摆不下(件真的太小)才用最宽敞的那个(避免整个编号机制失效)
                        bool relaxed;
                        // A result of -1 (no candidates, no outer loop, or no candidate inside the
                        // usable area) places the text at UnrolledPoint and the dot at SourcePoint
                        // instead.
                        int anchorIdx = ChooseAnchorIndex(item, id, settings, doc.ModelAbsoluteTolerance, out relaxed);
                        if (relaxed) relaxedCount++;
                        // Flat and source candidate lists are index-paired, so one index gives
                        // both the text point on the flat piece and the dot point on the original.
                        Point3d picked = anchorIdx >= 0 ? item.FlatCandidates[anchorIdx] : item.UnrolledPoint;
                        Point3d srcPicked = anchorIdx >= 0 ? item.SourceCandidates[anchorIdx] : item.SourcePoint;
                        Log(string.Format("编号 {0}: 展开点=({1:F2},{2:F2}) ← 原始点=({3:F2},{4:F2},{5:F2})",
                            id, picked.X, picked.Y, srcPicked.X, srcPicked.Y, srcPicked.Z));

                        // Text goes at the flat point and the dot at the matching point on the
                        // possibly moved original.
                        Guid dotId = AddTextAndDot(doc, id, picked, srcPicked, markLayerIndex, dotLayerIndex, settings);

                        // 原件 + 编号点 → 同一个 Rhino 组 (目的: 删编号时能一键删掉该件所有线/点,避免漏删留下残骸)
                        List<Guid> siblings = new List<Guid>();
                        // An empty id means no dot was added; LinkSourceAndSiblings then sees only
                        // the source and does nothing.
                        if (dotId != Guid.Empty) siblings.Add(dotId);
                        // Only the dot joins the original in a group; the flat curves keep the
                        // groups made by AddBrepContoursToGroup.
                        if (settings.GroupDotWithSource) LinkSourceAndSiblings(doc, item.SourceId, siblings);
                    }

                    doc.Views.Redraw();
                    RhinoApp.WriteLine("完成：已展开排版 " + placed.Count + " 个对象，并生成编号。");
                    if (relaxedCount > 0)
                    {
                        RhinoApp.WriteLine("注意：有 " + relaxedCount + " 个零件放不下设定的安全距离，已自动放宽，请检查这些编号。");
                    }
                    Log("脚本完成, 放宽距离的零件数=" + relaxedCount);
                }
                finally
                {
                    // A zero record number means BeginUndoRecord started no record, so there is
                    // nothing to end.
                    if (undoRecord != 0) doc.EndUndoRecord(undoRecord);
                }
            }
            catch (Exception ex)
            {
                // The log file named here is the one Log writes on the desktop.
                RhinoApp.WriteLine("SmartUnrollLayout 运行失败，日志已写到桌面: SmartUnrollLayout.log");
                Log("异常: " + ex);
            }
        }

        // ---------------- 候选点过滤 ----------------

        /// <summary>
        /// 从候选点里挑"摆得下"的那个。
        /// 按距外形边/孔的距离从远到近排好候选点,然后拿整块文本框(包括离边的安全距离)去挨个试:
        ///   谁能放下(在外形内 + 没压到任何曲线),就用谁。
        /// 某一档安全距离下一个都放不下就放宽一档(比例 1.0→0.6→0.3→0);
        /// 连"字贴着边"都摆不下(件真的太小)才退回最宽敞的点(relaxed=true),以免编号丢掉。
        /// </summary>
        internal static int ChooseAnchorIndex(UnrolledItem item, string text, SmartUnrollLayoutSettings settings,
                                              double tol, out bool relaxed)
        {
            // Returns -1 when there are no candidates or no outer loop. It also returns -1 when no
            // candidate lies inside the outer loop and outside every closed obstacle; callers then
            // use the item's fallback points.
            relaxed = false;
            if (item.FlatCandidates.Count == 0) return -1;

            // 外形(面积最大的 loop)+ 障碍(其他 loop 和内部缝)
            Curve outer;
            List<Curve> obstacles;
            // Outline and obstacles come from the flat Breps in flat coordinates, which is why
            // every test here uses FlatCandidates.
            ExtractOuterAndObstacles(item.Breps, tol, out outer, out obstacles);
            if (outer == null) return -1;

            // 字近似成一个矩形块: 半宽 = 字数 × 字高 × 0.62 / 2,半高 = 字高 / 2
            double textH = Math.Max(0.1, settings.TextHeight);
            double blockW = Math.Max(1, (text ?? string.Empty).Length) * textH * 0.62 * 0.5;
            double blockH = textH * 0.5;
            double edgeMargin0 = textH * Math.Max(0.0, settings.EdgeClearance);
            double holeMargin0 = textH * Math.Max(0.0, settings.HoleClearance);

            // 每个候选点到外形和所有障碍曲线的最近距离,越大越宽敞
            var scored = new List<KeyValuePair<double, int>>();
            // Invalid points and points outside the usable area are dropped. Each remaining index
            // is scored by its distance to the nearest outline or obstacle curve.
            for (int i = 0; i < item.FlatCandidates.Count; i++)
            {
                Point3d pt = item.FlatCandidates[i];
                if (!pt.IsValid) continue;
                if (!PointInAnyFace(pt, outer, obstacles, tol)) continue;
                double d = MinDistToAnyCurve(pt, outer, obstacles);
                scored.Add(new KeyValuePair<double, int>(d, i));
            }
            if (scored.Count == 0) return -1; // 候选点都不在主组件内(罕见)

            // 仅用最宽敞的前 150 个候选点来优化,速度和质量的折中
            scored.Sort((a, b) => b.Key.CompareTo(a.Key));
            // After sorting by distance descending, only the 150 roomiest candidates are kept.
            // This caps the work at 600 FitsBounds calls over the four passes.
            if (scored.Count > 150) scored = scored.GetRange(0, 150);

            // 分四档找:安全距离从满额到零,每档内部按宽敞程度挨个试 —— 命中就用
            double[] factors = { 1.0, 0.6, 0.3, 0.0 };
            // Clearances shrink per pass to 100%, 60%, 30% and 0%, and within a pass candidates
            // are tried roomiest first. A fit at a larger clearance therefore always wins over a
            // roomier spot at a smaller one.
            for (int f = 0; f < factors.Length; f++)
            {
                double em = edgeMargin0 * factors[f];
                double hm = holeMargin0 * factors[f];
                foreach (var kv in scored)
                {
                    int idx = kv.Value;
                    if (FitsBounds(item.FlatCandidates[idx], blockW, blockH,
                                   em, hm, settings, outer, obstacles, tol))
                    {
                        relaxed = f > 0;
                        if (relaxed) Log(string.Format("编号 {0}: 安全距离放宽到 {1:P0} 才放得下", text, factors[f]));
                        return idx;
                    }
                }
            }
            // Nothing fits even with zero clearance, so the roomiest candidate is returned anyway
            // and flagged relaxed. The part still gets a label.
            relaxed = true;
            Log("编号 " + text + ": 没有找到满足安全距离的落点，使用最宽敞处");
            return scored[0].Value;
        }

        /// <summary>
        /// Collects the loops from AcuteGeom.NakedLoops over every valid Brep, plus the healed
        /// interior edges. The loop with the largest Area becomes outer, and every other loop joins
        /// the seams as an obstacle. Seams never compete for outer, and outer stays null when no
        /// loop is found.
        /// </summary>
        internal static void ExtractOuterAndObstacles(
            List<Brep> breps, double tol,
            out Curve outer, out List<Curve> obstacles)
        {
            outer = null;
            obstacles = new List<Curve>();
            var all = new List<Curve>();
            if (breps != null)
            {
                foreach (Brep brep in breps)
                {
                    if (brep == null || !brep.IsValid) continue;
                    // 用全部 naked loop,不只"最大一片邻接面"
                    var loops = AcuteGeom.NakedLoops(brep, tol, null);
                    all.AddRange(loops);
                    // 两个相邻面之间的内部缝(Valence==Interior)也算障碍物
                    foreach (BrepEdge edge in brep.Edges)
                    {
                        if (edge.Valence != EdgeAdjacency.Interior) continue;
                        Curve clean = AcuteGeom.Heal(edge.DuplicateCurve(), tol);
                        if (clean != null) obstacles.Add(clean);
                    }
                }
            }
            if (all.Count == 0) return;

            // 面积最大的 loop 当外形,其余 loop 都当障碍物
            var areas = new double[all.Count];
            double bestArea = -1; int idxOut = -1;
            for (int i = 0; i < all.Count; i++)
            {
                areas[i] = Area(all[i]);
                if (areas[i] > bestArea) { bestArea = areas[i]; idxOut = i; }
            }
            if (idxOut < 0) return;

            outer = all[idxOut];
            for (int i = 0; i < all.Count; i++)
            {
                if (i == idxOut) continue;
                obstacles.Add(all[i]);
            }
        }

        /// <summary>
        /// Used only to rank loops. Closed curves get their absolute area; open curves or a failed
        /// computation fall back to the XY bounding-box area. An invalid curve gets -1, so it never
        /// wins.
        /// </summary>
        internal static double Area(Curve c)
        {
            if (c == null || !c.IsValid) return -1;
            BoundingBox b;
            try
            {
                if (c.IsClosed)
                {
                    AreaMassProperties amp = AreaMassProperties.Compute(c);
                    if (amp != null) return Math.Abs(amp.Area);
                }
            }
            catch { }
            b = c.GetBoundingBox(true);
            if (!b.IsValid) return -1;
            return (b.Max.X - b.Min.X) * (b.Max.Y - b.Min.Y);
        }

        /// <summary>
        /// A point is usable when it is inside the outer loop and not inside any closed obstacle.
        /// Open obstacles such as seams cannot contain a point and are skipped. Each obstacle's
        /// bounding box is checked first to avoid the costlier containment test.
        /// </summary>
        internal static bool PointInAnyFace(Point3d pt, Curve outer, List<Curve> obstacles, double tol)
        {
            if (!PointInsideClosed(pt, outer, tol)) return false;
            foreach (Curve o in obstacles)
            {
                if (!o.IsClosed) continue;
                // 先用包围盒粗筛,再判点是否落在这个闭合障碍里
                BoundingBox bb = o.GetBoundingBox(true);
                if (!bb.IsValid) continue;
                if (pt.X < bb.Min.X || pt.X > bb.Max.X || pt.Y < bb.Min.Y || pt.Y > bb.Max.Y) continue;
                if (PointInsideClosed(pt, o, tol)) return false;
            }
            return true;
        }
        /// <summary>
        /// Containment is tested in the world XY plane, matching the flat layout. Points lying on
        /// the curve, open curves and errors all count as not inside.
        /// </summary>
        internal static bool PointInsideClosed(Point3d pt, Curve c, double tol)
        {
            if (c == null || !c.IsClosed) return false;
            try { return c.Contains(pt, Plane.WorldXY, tol) == PointContainment.Inside; }
            catch { return false; }
        }

        /// <summary>
        /// Returns double.MaxValue when no curve yields a distance.
        /// </summary>
        internal static double MinDistToAnyCurve(Point3d pt, Curve outer, List<Curve> obstacles)
        {
            double d = double.MaxValue;
            d = Math.Min(d, MinDistToCurve(pt, outer));
            foreach (Curve o in obstacles)
                d = Math.Min(d, MinDistToCurve(pt, o));
            return d;
        }

        /// <summary>
        /// Distance from pt to its closest point on c. An invalid curve or a failed projection
        /// gives double.MaxValue, so that curve never becomes the minimum.
        /// </summary>
        internal static double MinDistToCurve(Point3d pt, Curve c)
        {
            if (c == null || !c.IsValid) return double.MaxValue;
            double t;
            if (!c.ClosestPoint(pt, out t)) return double.MaxValue;
            Point3d cp = c.PointAt(t);
            if (!cp.IsValid) return double.MaxValue;
            return pt.DistanceTo(cp);
        }

        /// <summary>
        /// 这个锚点摆得下 (halfW × halfH 的字块 + 离边/离孔的安全距离) 吗:
        /// 字块加离边距离后的外框不得碰外形;字块加离孔距离后的外框不得碰任何障碍,也不得把闭合障碍整个包进去。
        /// </summary>
        internal static bool FitsBounds(Point3d pt, double halfW, double halfH,
                                        double edgeMargin, double holeMargin,
                                        SmartUnrollLayoutSettings settings,
                                        Curve outer, List<Curve> obstacles, double tol)
        {
            // 离边:字块外扩离边距离后与外形无交点 → 离边 ≥ 安全距离
            Curve textAtEdge = BuildAxisRect(pt, halfW + edgeMargin, halfH + edgeMargin, settings);
            if (textAtEdge == null) return false;
            // The anchor must lie inside the outline. A rectangle lying wholly outside would never
            // intersect the outline and would otherwise pass.
            if (!PointInsideClosed(pt, outer, tol)) return false;
            if (CurvesIntersect(textAtEdge, outer, tol)) return false;

            // 离孔:字块外扩离孔距离后碰到任何障碍都不行
            Curve textAtHole = BuildAxisRect(pt, halfW + holeMargin, halfH + holeMargin, settings);
            if (textAtHole == null) return false;
            // The rectangle's bounding box is used to skip obstacles that cannot touch it before
            // the exact intersection test.
            BoundingBox bb = textAtHole.GetBoundingBox(true);
            foreach (Curve obs in obstacles)
            {
                BoundingBox obsBB = obs.GetBoundingBox(true);
                if (!obsBB.IsValid || obsBB.Min.X > bb.Max.X || obsBB.Max.X < bb.Min.X
                                   || obsBB.Min.Y > bb.Max.Y || obsBB.Max.Y < bb.Min.Y) continue;
                if (CurvesIntersect(textAtHole, obs, tol)) return false;
                // 闭合障碍整个落在字块里 → 也不合
                if (obs.IsClosed && PointInsideClosed(obs.PointAtStart, textAtHole, tol)) return false;
            }
            return true;
        }

        // 字近似为矩形: 宽/高跟"字近似宽度 / 字高"走,对齐方式决定字块中心相对锚点的偏移,
        // 再按文字角度绕锚点旋转
        internal static Curve BuildAxisRect(Point3d anchor, double halfW, double halfH, SmartUnrollLayoutSettings settings)
        {
            // These offsets move the rectangle's centre off the anchor to match the justification.
            // Left puts the anchor at the bottom-left corner, Right at the bottom-right, and any
            // other mode centres it.
            double dx = 0, dy = 0;
            if (settings.TextJustification == TextAlignMode.Left)      // 左下对齐 → 中心向右上偏 (halfW, halfH)
            {
                dx = halfW; dy = halfH;
            }
            else if (settings.TextJustification == TextAlignMode.Right) // 右下对齐 → 中心向左上偏 (-halfW, halfH)
            {
                dx = -halfW; dy = halfH;
            }
            // 其他对齐方式中心落在点上,dx/dy 保持 0

            double theta = Rhino.RhinoMath.ToRadians(settings.TextAngle);
            double co = Math.Cos(theta), si = Math.Sin(theta);

            // 4 个角先按中心=(anchor+(dx,dy)) 算,再按文本角度绕锚点转(和 TextEntity.Plane.Rotate 逻辑一致)
            double[][] local = new double[][]
            {
                new[] { dx - halfW, dy - halfH },
                new[] { dx + halfW, dy - halfH },
                new[] { dx + halfW, dy + halfH },
                new[] { dx - halfW, dy + halfH },
            };
            var pl = new Polyline();
            foreach (double[] l in local)
            {
                double x = anchor.X + l[0] * co - l[1] * si;
                double y = anchor.Y + l[0] * si + l[1] * co;
                pl.Add(new Point3d(x, y, anchor.Z));
            }
            // FitsBounds needs a closed rectangle, both for the containment test and for an
            // obstacle being enclosed by it.
            pl.Add(pl[0]); // close

            NurbsCurve nc = pl.ToNurbsCurve();
            if (nc == null || !nc.IsValid) return null;
            return nc;
        }

        // 只要有交点就算碰到
        internal static bool CurvesIntersect(Curve a, Curve b, double tol)
        {
            // Null curves never count as intersecting. tol serves as both intersection and overlap
            // tolerance, so curves that touch within tol already count as a hit.
            if (a == null || b == null) return false;
            try
            {
                CurveIntersections xsects = Intersection.CurveCurve(a, b, tol, tol);
                return xsects != null && xsects.Count > 0;
            }
            catch { return true; } // 出错保守: 当撞了,避免摆进去
        }

        // ---------------- 排版 ----------------

        internal static void ArrangeRect(List<Brep> surfaces, List<Point3d> points, double spacing, List<Point3d> outPoints, List<Brep> outSurfaces)
        {
            outPoints.Clear();
            outSurfaces.Clear();

            double offsetX = 0;
            int count = Math.Min(surfaces.Count, points.Count);
            for (int i = 0; i < count; i++)
            {
                Brep srcSurface = surfaces[i];
                Point3d srcPoint = points[i];
                if (srcSurface == null || !srcSurface.IsValid) continue;

                // 宽大于高时转 90°
                BoundingBox bbox0 = srcSurface.GetBoundingBox(Plane.WorldXY);
                double w0 = bbox0.Max.X - bbox0.Min.X;
                double h0 = bbox0.Max.Y - bbox0.Min.Y;
                double r = 0;
                if (w0 > h0) r = Math.PI / 2.0;

                AreaMassProperties areaMass = null;
                try { areaMass = AreaMassProperties.Compute(srcSurface); } catch { }
                Point3d center = areaMass != null ? areaMass.Centroid : bbox0.Center;
                Transform xformRot = Transform.Rotation(r, Vector3d.ZAxis, center);

                Brep rotatedSurface = srcSurface.DuplicateBrep();
                rotatedSurface.Transform(xformRot);

                Point3d rotatedPoint = srcPoint;
                rotatedPoint.Transform(xformRot);

                // 旋转后再重新取包围盒（非常关键）
                BoundingBox rotBBox = rotatedSurface.GetBoundingBox(Plane.WorldXY);

                // 再对齐到左下角并横向排列
                double moveX = offsetX - rotBBox.Min.X;
                double moveY = -rotBBox.Min.Y;
                Transform xformMove = Transform.Translation(new Vector3d(moveX, moveY, 0));

                Transform xformAll = xformMove * xformRot;

                Brep finalSurface = srcSurface.DuplicateBrep();
                finalSurface.Transform(xformAll);
                outSurfaces.Add(finalSurface);

                Point3d finalPoint = srcPoint;
                finalPoint.Transform(xformAll);
                outPoints.Add(finalPoint);

                double pw = rotBBox.Max.X - rotBBox.Min.X;
                offsetX += pw + spacing;
            }
        }
        // ---------------- 展开 ----------------

        /// <summary>
        /// 以面积最大的平面为基准,沿公共边把相邻平面逐个转平。
        /// 只处理全部由平面组成的件;有非平面(或单个非平面曲面)时返回 false,由调用方退回 Rhino 原生 Unroller。
        /// </summary>
        internal static bool TryUnrollItemByLargestFace(Brep source, List<Point3d> seeds, List<int> seedFaces,
                                                        double tol, out List<Brep> flatBreps, out List<Point3d> flatSeeds)
        {
            // seedFaces[i] = 候选点 i 所在的面片索引,展开时按它所在面片的变换带着走
            flatBreps = null;
            flatSeeds = new List<Point3d>();
            if (source == null || !source.IsValid) return false;
            // Works on a copy, so the caller's Brep is never transformed.
            Brep brep = source.DuplicateBrep();
            int n = brep.Faces.Count;
            if (n == 0) return false;

            var planes = new Plane[n];
            var hasPlane = new bool[n];
            var centroids = new Point3d[n];
            double[] areas = new double[n];
            int planarCount = 0;
            // Each face gets a plane test, a centroid and an area. Areas pick the base face;
            // centroids decide rotation sides and the coplanarity test.
            for (int i = 0; i < n; i++)
            {
                hasPlane[i] = brep.Faces[i].TryGetPlane(out planes[i], tol);
                if (hasPlane[i]) planarCount++;
                AreaMassProperties amp = AreaMassProperties.Compute(brep.Faces[i].DuplicateFace(false));
                if (amp != null) { centroids[i] = amp.Centroid; areas[i] = amp.Area; }
            }
            // Only all-planar Breps continue; returning false sends TryUnrollItem to the native
            // Unroller.
            if (n == 1 && !hasPlane[0]) return false; // 非平面单一曲面不展开
            if (planarCount < n) return false;         // 有非平面 → 回退 Unroller

            int baseIndex = -1;
            double bestArea = -1;
            for (int i = 0; i < n; i++)
            {
                if (!hasPlane[i]) continue;
                if (areas[i] > bestArea) { bestArea = areas[i]; baseIndex = i; }
            }
            if (baseIndex < 0) return false;

            // 邻面关系
            var adjacency = new List<int[]>[n];
            // Only edges with two distinct faces link faces. Each link stores the neighbour and
            // the edge index, so the search knows which edge to hinge on.
            for (int i = 0; i < n; i++) adjacency[i] = new List<int[]>();
            for (int ei = 0; ei < brep.Edges.Count; ei++)
            {
                int[] adj = brep.Edges[ei].AdjacentFaces();
                if (adj.Length == 2 && adj[0] != adj[1])
                {
                    adjacency[adj[0]].Add(new[] { adj[1], ei });
                    adjacency[adj[1]].Add(new[] { adj[0], ei });
                }
            }

            // 角度容差取文档角度容差,至少 0.0001 弧度
            RhinoDoc doc0 = RhinoDoc.ActiveDoc;
            // The angle tolerance comes from the active document when there is one, with a floor
            // of 0.0001 radians. It is used only for the parallel-normal test.
            double angTol = Math.Max(doc0 != null ? doc0.ModelAngleToleranceRadians : 0.0, 0.0001);
            // Maps a face to the motion that lays it into the base face's plane. A face without an
            // entry was never reached and is left out of the output.
            var transforms = new Dictionary<int, Transform>();
            transforms[baseIndex] = Transform.Identity;
            var bq = new Queue<int>();
            bq.Enqueue(baseIndex);

            // Breadth-first from the base face: each face is settled once, by whichever already
            // placed neighbour reaches it first.
            while (bq.Count > 0)
            {
                int cur = bq.Dequeue();
                if (!hasPlane[cur]) continue;
                foreach (int[] adj in adjacency[cur])
                {
                    int nb = adj[0]; int ei = adj[1];
                    if (transforms.ContainsKey(nb) || !hasPlane[nb]) continue;

                    BrepEdge edge = brep.Edges[ei];
                    // 同一平面上 → 直接继承(不旋转)
                    if (CoplanarByPlane(cur, nb))
                    {
                        // 边两侧两面互相重叠时不能直接继承,照样转
                        if (!FacesOverlapAtEdge(cur, nb, edge))
                        {
                            transforms[nb] = transforms[cur];
                            bq.Enqueue(nb);
                            continue;
                        }
                    }
                    // 绕公共边把相邻面转到当前面所在平面
                    Point3d edgeStart = edge.PointAtStart;
                    // The hinge is the straight line from the edge's start point to its end point.
                    // A zero-length edge is skipped, leaving that neighbour to another edge or
                    // unplaced.
                    Vector3d edgeAxis = edge.PointAtEnd - edgeStart;
                    if (!edgeAxis.Unitize()) continue;

                    Vector3d nCur = planes[cur].Normal; nCur.Unitize();
                    Vector3d nNb = planes[nb].Normal; nNb.Unitize();
                    // contribution is the signed angle that turns the neighbour's normal onto the
                    // current face's normal around the hinge. The sine comes from the cross
                    // product along the axis, the cosine from the dot product; faces at a right
                    // angle give ±π/2.
                    double crossX = Vector3d.CrossProduct(nNb, nCur) * edgeAxis;
                    double dotN = (nNb * nCur);
                    double contribution = Math.Atan2(crossX, dotN);
                    if (double.IsNaN(contribution)) continue;
                    Transform rotAroundEdge = Transform.Rotation(contribution, edgeAxis, edgeStart);
                    Point3d pNb = centroids[nb];
                    pNb.Transform(rotAroundEdge);
                    // 转完落在当前面同一侧 → 多转半圈,让它摊到边的另一侧
                    double sideCur = Vector3d.CrossProduct(edgeAxis, centroids[cur] - edgeStart) * nCur;
                    double sideNb = Vector3d.CrossProduct(edgeAxis, pNb - edgeStart) * nCur;
                    if (Math.Abs(sideNb) > tol && Math.Sign(sideNb) == Math.Sign(sideCur))
                        rotAroundEdge = Transform.Rotation(contribution + Math.PI, edgeAxis, edgeStart);

                    // The hinge rotation is applied first, in source space, followed by the
                    // current face's own motion. Transforms therefore accumulate along the search
                    // path from the base face.
                    transforms[nb] = transforms[cur] * rotAroundEdge;
                    bq.Enqueue(nb);
                }
            }

            // The base plane's Y axis is flipped when the face is reversed, so the normal follows
            // the face orientation. The plane is then moved to the face centroid and mapped onto
            // world XY, laying the base face flat around the origin.
            Plane basePlane = planes[baseIndex];
            if (brep.Faces[baseIndex].OrientationIsReversed)
                basePlane = new Plane(basePlane.Origin, basePlane.XAxis, -basePlane.YAxis);
            basePlane.Origin = centroids[baseIndex];
            Transform toFlat = Transform.PlaneToPlane(basePlane, Plane.WorldXY);

            var flatList = new List<Brep>();
            for (int fi = 0; fi < n; fi++)
            {
                if (!transforms.ContainsKey(fi)) continue;
                Brep fb = brep.Faces[fi].DuplicateFace(false);
                fb.Transform(toFlat * transforms[fi]);
                flatList.Add(fb);
            }
            if (flatList.Count == 0) return false;

            // The joined result replaces the face list only if at least one valid Brep comes out;
            // otherwise the separate flat faces are returned.
            var joined = Brep.JoinBreps(flatList, tol); // 可能合成多个 Brep
            flatBreps = joined != null && joined.Length > 0
                ? joined.Where(x => x != null && x.IsValid).ToList()
                : flatList;
            if (flatBreps.Count == 0) flatBreps = flatList;

            // 每个候选点带着它所在的面片(seedFaces[i]),用同一个 toFlat*transforms[fi] 变换 → 和对应的展平 Brep 严格一致
            for (int i = 0; i < seeds.Count; i++)
            {
                Point3d pt = seeds[i];
                // A seed uses its recorded face when that index is in range and placed. Otherwise
                // it uses the nearest placed face by closest point, starting from baseIndex. Every
                // seed adds exactly one entry, so flatSeeds stays index-aligned with seeds.
                int faceIdx = seedFaces != null && i < seedFaces.Count && seedFaces[i] >= 0 && seedFaces[i] < n
                              ? seedFaces[i] : -1;
                if (faceIdx < 0 || !transforms.ContainsKey(faceIdx))
                {
                    // 找不到则挑一个最近且可用的面片
                    faceIdx = baseIndex;
                    double bestDist = double.MaxValue;
                    for (int fi = 0; fi < n; fi++)
                    {
                        if (!transforms.ContainsKey(fi)) continue;
                        double pu, pv;
                        if (!brep.Faces[fi].ClosestPoint(pt, out pu, out pv)) continue;
                        double d = pt.DistanceTo(brep.Faces[fi].PointAt(pu, pv));
                        if (d < bestDist) { bestDist = d; faceIdx = fi; }
                    }
                }
                if (!transforms.ContainsKey(faceIdx)) { flatSeeds.Add(Point3d.Unset); continue; }
                Point3d p = pt;
                p.Transform(toFlat * transforms[faceIdx]);
                flatSeeds.Add(p);
            }
            return true;

            // 两面法向平行(同向或反向)且 b 的平面经过 a 的重心 → 同一平面
            bool CoplanarByPlane(int a, int b)
            {
                // True when the normals are parallel or antiparallel within angTol and b's plane
                // passes within tol of a's centroid. Such a neighbour shares the current transform
                // instead of being rotated.
                if (!hasPlane[a] || !hasPlane[b]) return false;
                Vector3d na = planes[a].Normal;
                Vector3d nb2 = planes[b].Normal;
                if (!na.Unitize() || !nb2.Unitize()) return false;
                double ang = Vector3d.VectorAngle(na, nb2);
                if (ang > angTol && Math.Abs(Math.PI - ang) > angTol) return false;
                return Math.Abs(planes[b].DistanceTo(centroids[a])) <= tol;
            }

            // 点到面片的最近点足够近且不在面片外 → 在面片上
            bool PointOnFace(int faceIndex, Point3d pt)
            {
                // Accepts a point whose closest face point is within 20×tol and is not exterior to
                // the trimmed face. Points on the face boundary count as on the face.
                double u, v;
                BrepFace face = brep.Faces[faceIndex];
                if (!face.ClosestPoint(pt, out u, out v)) return false;
                if (face.PointAt(u, v).DistanceTo(pt) > tol * 20.0) return false;
                return face.IsPointOnFace(u, v) != PointFaceRelation.Exterior;
            }

            // 在边中点两侧各取一点,若某一侧的点同时落在两个面上 → 两面在这条边处互相重叠
            bool FacesOverlapAtEdge(int a, int b, BrepEdge edge)
            {
                // Probes one step (10×tol, at least 0.0001) to each side of the edge midpoint,
                // within plane a. Coplanar faces that meet normally lie on opposite sides, so a
                // probe inside both faces means they overlap and must be rotated rather than
                // inherited.
                double mid = edge.Domain.Mid;
                Point3d mp = edge.PointAt(mid);
                Vector3d tangent = edge.TangentAt(mid);
                Vector3d normal = planes[a].Normal;
                if (!normal.Unitize()) return false;
                Vector3d side = Vector3d.CrossProduct(normal, tangent);
                if (!side.Unitize()) return false;
                double step = Math.Max(tol * 10.0, 0.0001);
                return (PointOnFace(a, mp + side * step) && PointOnFace(b, mp + side * step))
                    || (PointOnFace(a, mp - side * step) && PointOnFace(b, mp - side * step));
            }
        }

        // ---------------- Unroller 备用(非全平面实体) ----------------

        internal static bool TryUnrollItem(SourcePart part, double tolerance, out UnrolledItem item)
        {
            // Fills item and returns true when either route succeeds, and false when both fail.
            // The planar route is tried first; a false result or any exception in it falls through
            // to the Unroller.
            item = null;
            if (part == null || part.Brep == null || !part.Brep.IsValid) return false;
            Brep source = part.Brep;
            List<Point3d> candidates = part.Candidates;
            // srcRepr is the first candidate, or the area centroid when there are none. It becomes
            // the dot fallback when no candidate survives pairing.
            Point3d srcRepr = candidates.Count > 0 ? candidates[0] : ComputeRepresentativePoint(source);

            // 优先:最大面为基准
            try
            {
                List<Brep> flatBreps;
                List<Point3d> flatSeeds;
                if (TryUnrollItemByLargestFace(source, candidates, part.CandidateFaces, tolerance, out flatBreps, out flatSeeds)
                    && flatBreps != null && flatBreps.Count > 0)
                {
                    Log("使用[最大面为基准]展开, 面片数=" + flatBreps.Count);
                    // 候选点和展平后的点按下标配对,去掉任一边无效的
                    var pairing = PairPointsWithFlats(candidates, flatSeeds);
                    List<Point3d> pairedSeeds = pairing.Item1, pairedFlats = pairing.Item2;
                    // UnrolledPoint defaults to the first paired flat point, else the centre of
                    // the flat pieces' bounding box.
                    item = new UnrolledItem(flatBreps,
                                            pairedSeeds.Count > 0 ? pairedSeeds[0] : srcRepr,
                                            pairedFlats.Count > 0 ? pairedFlats[0] : BoundingBoxOf(flatBreps).Center,
                                            pairedSeeds, pairedFlats);
                    return true;
                }
                Log("非全平面(或单个曲面), 回退原生 Unroller");
            }
            catch (Exception ex) { Log("最大面展开异常, 回退 Unroller: " + ex.Message); }

            // 备:Rhino 原生 Unroller —— 非全平面实体(圆柱实体等)的最后兜底
            try
            {
                // ExplodeOutput false asks for connected output. Candidates are passed as
                // following geometry so that the Unroller returns their flattened positions.
                Unroller unroller = new Unroller(source)
                {
                    AbsoluteTolerance = tolerance,
                    RelativeTolerance = 0.01,
                    ExplodeOutput = false,
                };
                // 候选点作为跟随几何一起展开
                foreach (Point3d pt in candidates)
                    unroller.AddFollowingGeometry(pt);

                Curve[] uCurves;
                Point3d[] uPoints;
                TextDot[] uDots;
                Brep[] outBreps = unroller.PerformUnroll(out uCurves, out uPoints, out uDots);
                if (outBreps == null || outBreps.Length == 0) return false;

                var pieces = outBreps.Where(x => x != null && x.IsValid).Select(x => x.DuplicateBrep()).ToList();
                if (pieces.Count == 0) return false;

                // 尝试合并成整件
                Brep[] joinedBreps = null;
                // Joining may throw; in that case, or when it returns nothing, the separate pieces
                // are kept.
                try { joinedBreps = Brep.JoinBreps(pieces, tolerance); } catch { }

                var breps = new List<Brep>();
                if (joinedBreps != null && joinedBreps.Length > 0)
                    breps.AddRange(joinedBreps.Where(x => x != null && x.IsValid).Select(x => x.DuplicateBrep()));
                else
                    breps.AddRange(pieces);
                if (breps.Count == 0) breps = pieces;

                // Unroller 返回的点数与传入的点数一般一一对应;
                // 点数不匹配时只取前面能配上的, 都配不上则落点采用展开件包围盒中心
                var flatCandidates = new List<Point3d>();
                // Returned points are matched with candidates purely by index. For example, 300
                // candidates and 298 returned points use only the first 298, and the mismatch is
                // logged.
                if (uPoints != null)
                {
                    int cnt = Math.Min(uPoints.Length, candidates.Count);
                    if (uPoints.Length != candidates.Count)
                        Log(string.Format("⚠ Unroller 返回点数 {0} ≠ 候选点数 {1}，只取前 {2} 个配对", uPoints.Length, candidates.Count, cnt));
                    for (int i = 0; i < cnt; i++) flatCandidates.Add(uPoints[i]);
                }

                var pairing = PairPointsWithFlats(candidates, flatCandidates);
                List<Point3d> pairedSeeds = pairing.Item1, pairedFlats = pairing.Item2;
                Point3d flatRepPaired = pairedFlats.Count > 0 ? pairedFlats[0] : BoundingBoxOf(breps).Center;

                item = new UnrolledItem(
                    breps,
                    pairedSeeds.Count > 0 ? pairedSeeds[0] : srcRepr,
                    flatRepPaired,
                    pairedSeeds,
                    pairedFlats
                );
                return true;
            }
            catch (Exception ex) { Log("TryUnrollItem 异常: " + ex.Message); return false; }
        }

        /// <summary>
        /// 把候选点和展平后的点逐个配对(按下标,过滤掉两边任一个无效的坐标)。
        /// </summary>
        internal static Tuple<List<Point3d>, List<Point3d>> PairPointsWithFlats(List<Point3d> source, List<Point3d> flat)
        {
            // Keeps both lists index-aligned: a pair is dropped when either point is invalid, and
            // entries beyond the shorter list are ignored. Example: source [a, b, c] with flat
            // [a', Unset] gives ([a], [a']). Null lists count as empty.
            var s = new List<Point3d>();
            var f = new List<Point3d>();
            int cnt = Math.Min(source == null ? 0 : source.Count, flat == null ? 0 : flat.Count);
            for (int i = 0; i < cnt; i++)
            {
                if (!source[i].IsValid) continue;
                if (!flat[i].IsValid) continue;
                s.Add(source[i]);
                f.Add(flat[i]);
            }
            return Tuple.Create(s, f);
        }

        /// <summary>
        /// Lays items left to right along +X from x=0, each turned 90° about its box centre when
        /// wider than tall. Each is then moved so its box sits on y=0 at the running offset; a
        /// 200×100 piece becomes 100×200, so the next starts at 100 + spacing. Flat points get the
        /// same transforms, and source points are passed on unchanged.
        /// </summary>
        internal static List<UnrolledItem> ArrangeUnrolledItems(List<UnrolledItem> items, double spacing)
        {
            var outItems = new List<UnrolledItem>();
            if (items == null || items.Count == 0) return outItems;

            double offsetX = 0;
            foreach (UnrolledItem item in items)
            {
                if (item == null || item.Breps == null || item.Breps.Count == 0) continue;

                BoundingBox localBox = BoundingBoxOf(item.Breps);
                if (!localBox.IsValid) continue;

                double w0 = localBox.Max.X - localBox.Min.X;
                double h0 = localBox.Max.Y - localBox.Min.Y;
                double r = 0;
                if (w0 > h0) r = Math.PI / 2.0;

                Transform xformRot = Transform.Rotation(r, Vector3d.ZAxis, localBox.Center);
                // Breps are duplicated before transforming, so the input items are left untouched.
                var rotatedBreps = item.Breps.Select(x => { Brep b = x.DuplicateBrep(); b.Transform(xformRot); return b; }).ToList();

                Point3d rotatedUnrolled = item.UnrolledPoint;
                rotatedUnrolled.Transform(xformRot);
                var rotatedCandidates = new List<Point3d>(item.FlatCandidates.Count);
                foreach (Point3d p0 in item.FlatCandidates) { Point3d q2 = p0; q2.Transform(xformRot); rotatedCandidates.Add(q2); }
                BoundingBox rotBox = BoundingBoxOf(rotatedBreps);
                double moveX = offsetX - rotBox.Min.X;
                double moveY = -rotBox.Min.Y;
                Transform xformMove = Transform.Translation(new Vector3d(moveX, moveY, 0));

                var finalBreps = rotatedBreps.Select(x => { Brep b = x.DuplicateBrep(); b.Transform(xformMove); return b; }).ToList();

                Point3d finalUnrolled = rotatedUnrolled;
                finalUnrolled.Transform(xformMove);
                var finalCandidates = new List<Point3d>(rotatedCandidates.Count);
                foreach (Point3d p1 in rotatedCandidates) { Point3d q2 = p1; q2.Transform(xformMove); finalCandidates.Add(q2); }

                UnrolledItem pi = new UnrolledItem(finalBreps, item.SourcePoint, finalUnrolled, item.SourceCandidates, finalCandidates);
                pi.SourceId = item.SourceId; pi.FamilyIndex = item.FamilyIndex;
                outItems.Add(pi);

                double rw = rotBox.Max.X - rotBox.Min.X;
                offsetX += rw + spacing;
            }

            return outItems;
        }

        // ---------------- 获取 Brep ----------------

        internal static BoundingBox BoundingBoxOf(IEnumerable<Brep> breps)
        {
            // Starts empty and unions only valid Breps, measured in world XY. An empty or
            // all-invalid input returns BoundingBox.Empty.
            BoundingBox bb = BoundingBox.Empty;
            if (breps == null) return bb;
            foreach (Brep b in breps)
            {
                if (b == null || !b.IsValid) continue;
                bb.Union(b.GetBoundingBox(Plane.WorldXY));
            }
            return bb;
        }

        /// <summary>
        /// Always returns a new Brep: a copy of the referenced Brep, or one converted from an
        /// extrusion or surface. Later transforms therefore act on that Brep and not on the
        /// document object. Returns null when none of the three applies.
        /// </summary>
        internal static Brep TryGetBrep(ObjRef objRef)
        {
            if (objRef == null) return null;
            Brep brep = objRef.Brep();
            if (brep != null)
                return brep.DuplicateBrep();

            Extrusion ext = objRef.Geometry() as Extrusion;
            if (ext != null)
                return ext.ToBrep();

            Surface srf = objRef.Surface();
            if (srf != null)
                return srf.ToBrep();

            return null;
        }
        /// <summary>
        /// Area centroid of the Brep, or its bounding-box centre when that fails; a null Brep gives
        /// the origin.
        /// </summary>
        internal static Point3d ComputeRepresentativePoint(Brep brep)
        {
            if (brep == null) return Point3d.Origin;

            AreaMassProperties amp = null;
            try
            {
                amp = AreaMassProperties.Compute(brep);
            }
            catch
            {
            }

            if (amp != null) return amp.Centroid;

            BoundingBox bb = brep.GetBoundingBox(true);
            return bb.Center;
        }

        /// <summary>
        /// 按各面片面积比例在面片内部"均匀撒点",给编号候选用:候选点分散到各面片,
        /// 挨个试哪个位置摆得下编号是最稳的办法。
        /// </summary>
        internal static List<Point3d> ComputeCandidates(Brep brep, Guid objectId, int target, List<int> outFaces)
        {
            var outList = new List<Point3d>();
            // outFaces is filled in step with the returned list: entry i is the face index of
            // point i, or -1 for a fallback point.
            outFaces.Clear();
            if (brep == null || !brep.IsValid || brep.Faces.Count == 0)
            {
                outList.Add(ComputeRepresentativePoint(brep)); outFaces.Add(-1); return outList;
            }

            double[] areas = new double[brep.Faces.Count];
            double total = 0;
            for (int i = 0; i < brep.Faces.Count; i++)
            {
                double a = 0;
                try
                {
                    AreaMassProperties amp = AreaMassProperties.Compute((Surface)brep.Faces[i]);
                    a = amp == null ? 0 : amp.Area;
                }
                catch { }
                // Faces with no measurable area count as area 1, so every face still gets samples
                // and total stays positive.
                if (a <= RhinoMath.ZeroTolerance) a = 1;
                areas[i] = a;
                total += a;
            }

            // 各面片候选数 = max(4, round(target × 面积占比)) —— 总数实际会比 target 多一点
            Random rnd = new Random(objectId.GetHashCode());
            // The generator is seeded from the object id, so the same object yields the same
            // sample points on every run.
            for (int fi = 0; fi < brep.Faces.Count; fi++)
            {
                // Example: target 300 and a face with 25% of the area want 75 points, so grid =
                // ceil(sqrt(150)) = 13 and there are 169 cells. A tiny face still wants 4 points,
                // on a 3×3 grid. Because of the minimum of 4, the total can exceed target.
                int want = Math.Max(4, (int)Math.Round(target * areas[fi] / total));
                BrepFace bf = brep.Faces[fi];
                Interval ui = bf.Domain(0);
                Interval vj = bf.Domain(1);
                int grid = Math.Max(2, (int)Math.Ceiling(Math.Sqrt(want * 2.0)));

                int found = 0;
                for (int gi = 0; gi < grid && found < want; gi++)
                {
                    for (int gj = 0; gj < grid && found < want; gj++)
                    {
                        // Each sample falls at a random spot within the middle 70% of its grid
                        // cell in the face's parameter domain. Only points strictly interior to
                        // the trimmed face are kept, so trimmed areas and borders yield nothing
                        // and a face may end with fewer points than it wants.
                        double u = ui.T0 + (ui.T1 - ui.T0) * ((gi + 0.15 + 0.7 * rnd.NextDouble()) / grid);
                        double v = vj.T0 + (vj.T1 - vj.T0) * ((gj + 0.15 + 0.7 * rnd.NextDouble()) / grid);
                        if (bf.IsPointOnFace(u, v) != PointFaceRelation.Interior) continue;
                        Point3d pt = bf.PointAt(u, v);
                        if (!pt.IsValid) continue;
                        outList.Add(pt);
                        outFaces.Add(fi);
                        found++;
                    }
                }
            }

            if (outList.Count == 0) { outList.Add(ComputeRepresentativePoint(brep)); outFaces.Add(-1); }
            Log(string.Format("候选落点: {0} 个 (面数 {1})", outList.Count, brep.Faces.Count));
            return outList;
        }

        /// <summary>
        /// Returns the index of the layer at fullPath, creating missing ancestors along the way.
        /// For example, "Parts::Outline" creates "Parts" in black if needed, then "Outline" beneath
        /// it in the given colour. Empty segments are skipped, and a null document gives -1.
        /// </summary>
        internal static int EnsureLayerIndex(RhinoDoc doc, string fullPath, System.Drawing.Color color)
        {
            if (doc == null) return -1;
            if (string.IsNullOrWhiteSpace(fullPath)) fullPath = "Default";

            int existing = doc.Layers.FindByFullPath(fullPath, -1);
            if (existing >= 0) return existing;

            // 逐级确保父子层存在(允许任意层级,如 "外框::内圈"; 纯层名 → 顶层)
            var parts = fullPath.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
            int parentIdx = -1;
            string curPath = string.Empty;
            for (int p = 0; p < parts.Length; p++)
            {
                string part = parts[p].Trim();
                if (part.Length == 0) continue;
                curPath = curPath.Length == 0 ? part : (curPath + "::" + part);
                int idx = doc.Layers.FindByFullPath(curPath, -1);
                if (idx >= 0) { parentIdx = idx; continue; }
                var newLayer = new Layer
                {
                    Name = part,
                    // 只把叶子层涂成指定颜色,中间的父层统一黑色
                    Color = p == parts.Length - 1 ? color : System.Drawing.Color.Black,
                    ParentLayerId = parentIdx >= 0 ? doc.Layers[parentIdx].Id : Guid.Empty
                };
                parentIdx = doc.Layers.Add(newLayer);
            }

            return doc.Layers.FindByFullPath(fullPath, -1);
        }

        /// <summary>
        /// 把展平后的件画成线放进层: naked loop → 外轮廓层, 内部缝(拼接并清理后) → 内孔层; 全部放进同一个 Rhino 组.
        /// </summary>
        internal static void AddBrepContoursToGroup(RhinoDoc doc, Brep brep, int outlineLayerIndex, int innerLayerIndex)
        {
            // A new group is made on every call. If Groups.Add returns a negative index the curves
            // are still added, just without a group.
            if (doc == null || brep == null || !brep.IsValid) return;

            int groupIndex = doc.Groups.Add();

            // 外 loop = naked loop
            var outlineLoop = AcuteGeom.NakedLoops(brep, doc.ModelAbsoluteTolerance, null);
            if (outlineLoop.Count > 0)
            {
                foreach (Curve outline in outlineLoop)
                {
                    var attrs = doc.CreateDefaultAttributes();
                    attrs.LayerIndex = outlineLayerIndex;
                    if (groupIndex >= 0) attrs.AddToGroup(groupIndex);
                    doc.Objects.AddCurve(outline, attrs);
                }
            }

            // 仅两个面共用的缝 (Valence == Interior) → 内孔线
            var cleanEdges = new List<Curve>();
            foreach (BrepEdge edge in brep.Edges)
            {
                if (edge.Valence != EdgeAdjacency.Interior) continue;
                Curve clean = AcuteGeom.Heal(edge.DuplicateCurve(), doc.ModelAbsoluteTolerance);
                if (clean != null) cleanEdges.Add(clean);
            }
            if (cleanEdges.Count > 0)
            {
                // 把拆开的线段拼接起来, 再清理一遍
                Curve[] joined = Curve.JoinCurves(cleanEdges, doc.ModelAbsoluteTolerance);
                foreach (Curve crv in AcuteGeom.HealAll(joined, doc.ModelAbsoluteTolerance))
                {
                    var attrs = doc.CreateDefaultAttributes();
                    attrs.LayerIndex = innerLayerIndex;
                    if (groupIndex >= 0) attrs.AddToGroup(groupIndex);
                    doc.Objects.AddCurve(crv, attrs);
                }
            }
        }

        /// <summary>
        /// 在 textPoint 放编号文字(按文字角度绕 Z 轴转,按设定的字体和字高),放进文档后炸成曲线;
        /// 在 dotPoint 放编号点。返回编号点 id
        /// </summary>
        internal static Guid AddTextAndDot(RhinoDoc doc, string text, Point3d textPoint, Point3d dotPoint,
                                                          int markLayerIndex, int dotLayerIndex, SmartUnrollLayoutSettings settings)
        {
            // Nothing is added for blank text; the caller then gets Guid.Empty and skips grouping.
            if (doc == null || string.IsNullOrWhiteSpace(text)) return Guid.Empty;

            Plane textPlane = Plane.WorldXY;
            textPlane.Origin = textPoint;
            // The plane rotates about its own origin, so the anchor stays fixed. BuildAxisRect
            // follows the same rule, so the tested rectangle and the real text line up.
            textPlane.Rotate(Rhino.RhinoMath.ToRadians(settings.TextAngle), textPlane.ZAxis, textPlane.Origin);

            var textEntity = new TextEntity
            {
                PlainText = text,
                Plane = textPlane,
                TextHeight = Math.Max(0.1, settings.TextHeight),
                Justification = TextAlignModeExtensions.ToRhinoJustification(settings.TextJustification)
            };
            // 按指定的字体建字,再把 DimensionScale / TextHeight 锁定为字高(免得被注释样式放大)
            AssignTextFont(doc, textEntity, settings.TextFont);
            PinTextExtents(textEntity, Math.Max(0.1, settings.TextHeight));
            var textAtts = doc.CreateDefaultAttributes();
            textAtts.LayerIndex = markLayerIndex;
            Guid textId = doc.Objects.AddText(textEntity, textAtts);
            Log("AddText: " + text + ", Id=" + textId);
            // The added object is read back and corrected if its dimension scale or text height
            // differs from the intended values.
            PinTextClampPostPlacement(doc, textId, Math.Max(0.1, settings.TextHeight));

            // 用 Explode 把文字炸成曲线
            if (textId != Guid.Empty)
            {
                // Explode acts on the current selection. The selection is cleared, only the text
                // is selected, the command is run without echo, and the selection is cleared
                // again.
                doc.Objects.UnselectAll();
                doc.Objects.Select(textId);
                RhinoApp.RunScript("_-Explode _Enter", false);
                doc.Objects.UnselectAll();
            }

            var dot = new TextDot(text, dotPoint);
            // 编号点字号 = DotTextHeight × DotScale, 至少 6
            dot.FontHeight = (int)Math.Max(6, settings.DotTextHeight * settings.DotScale);
            var dotAtts = doc.CreateDefaultAttributes();
            dotAtts.LayerIndex = dotLayerIndex;
            Guid dotId = doc.Objects.AddTextDot(dot, dotAtts);
            Log("AddTextDot: " + text + ", Id=" + dotId);

            return dotId;
        }

        /// <summary>把原件和它对应的编号点放到同一个 Rhino 组里(源 Id 为空或无同级对象时不做事).</summary>
        internal static void LinkSourceAndSiblings(RhinoDoc doc, Guid sourceId, List<Guid> dotIds)
        {
            // Needs the source plus at least one non-empty dot id. With fewer, the group would
            // hold a single object, so nothing is done.
            if (doc == null || sourceId == Guid.Empty) return;
            var ids = new List<Guid> { sourceId };
            foreach (Guid d in dotIds ?? new List<Guid>())
            {
                if (d != Guid.Empty) ids.Add(d);
            }
            if (ids.Count < 2) return;
            try
            {
                int groupIndex = doc.Groups.Add();
                if (groupIndex < 0) return;
                foreach (Guid id in ids) doc.Groups.AddToGroup(groupIndex, id);
                Log("群组: 原件 " + sourceId + " + 注释点 " + (ids.Count - 1) + " 个");
            }
            catch (Exception ex) { Log("群组失败: " + ex.Message); }
        }

        /// <summary>
        /// "炸开图形" —— 把每件原件按它偏离整体中心最多的轴向(±X / ±Y / ±Z)搬到整体包围盒之外,
        /// 同一方向上的件沿另一根轴依次排开,间距 = spacing。
        /// 只搬展开前的原件(brep + 候选点 + 文档里的对象),展开和编号照常跟随。</summary>
        internal static void ExplodeSourceGrid(RhinoDoc doc, List<SourcePart> parts, double spacing)
        {
            // A negative spacing is treated as 0.
            if (doc == null || parts == null || parts.Count == 0) return;
            if (spacing < 0) spacing = 0;

            // ---- 统计一遍包围盒和整体中心 ----
            int n = parts.Count;
            var bboxes = new BoundingBox[n];
            bool anyValid = false;
            Point3d globalMinC = Point3d.Origin, globalMaxC = Point3d.Origin;
            // Builds the union of all valid part boxes by hand. Parts with invalid geometry get
            // BoundingBox.Empty and are skipped in every later step.
            for (int i = 0; i < n; i++)
            {
                bboxes[i] = (parts[i] != null && parts[i].Brep != null && parts[i].Brep.IsValid)
                            ? parts[i].Brep.GetBoundingBox(true)
                            : BoundingBox.Empty;
                if (!bboxes[i].IsValid) continue;
                if (!anyValid)
                {
                    globalMinC = bboxes[i].Min;
                    globalMaxC = bboxes[i].Max;
                    anyValid = true;
                }
                else
                {
                    globalMinC = new Point3d(Math.Min(globalMinC.X, bboxes[i].Min.X),
                                             Math.Min(globalMinC.Y, bboxes[i].Min.Y),
                                             Math.Min(globalMinC.Z, bboxes[i].Min.Z));
                    globalMaxC = new Point3d(Math.Max(globalMaxC.X, bboxes[i].Max.X),
                                             Math.Max(globalMaxC.Y, bboxes[i].Max.Y),
                                             Math.Max(globalMaxC.Z, bboxes[i].Max.Z));
                }
            }
            if (!anyValid) return;

            var globalBox = new BoundingBox(globalMinC, globalMaxC);
            var globalCenter = globalBox.Center;
            var diag = globalBox.Diagonal; // 全部原件合并后的包围盒尺寸

            // ---- 给每件按"偏离整体中心最多的轴向"分配方向(0=+X 1=-X 2=+Y 3=-Y 4=+Z 5=-Z, -1=不动) ----
            var assigned = new int[n];
            for (int i = 0; i < n; i++)
            {
                assigned[i] = -1;
                if (!bboxes[i].IsValid) continue;
                var c = bboxes[i].Center;
                var dv = c - globalCenter;
                // Each offset is divided by the overall box size on that axis, with a tiny floor
                // against zero. Example: overall X 0..100 and Y 0..20 with centre (50,10), part
                // centre (90,12): dx = 0.4 and dy = 0.1, so the part goes +X.
                double dx = Math.Abs(dv.X) / Math.Max(diag.X, RhinoMath.ZeroTolerance);
                double dy = Math.Abs(dv.Y) / Math.Max(diag.Y, RhinoMath.ZeroTolerance);
                double dz = Math.Abs(dv.Z) / Math.Max(diag.Z, RhinoMath.ZeroTolerance);
                // 按包围盒尺寸归一化后取最大的轴; 平局优先 X, 再 Y
                double maxD = Math.Max(dx, Math.Max(dy, dz));
                // A part centred on the overall centre is not moved.
                if (maxD <= 1e-9) continue;
                // Ties resolve X before Y before Z because of the comparison order. A zero offset
                // on the winning axis counts as the positive direction.
                if (maxD == dx) assigned[i] = dv.X >= 0 ? 0 : 1;
                else if (maxD == dy) assigned[i] = dv.Y >= 0 ? 2 : 3;
                else assigned[i] = dv.Z >= 0 ? 4 : 5;
            }

            // ---- 每个方向一个游标: ±X 方向沿 Y 排开, 其余沿 X 排开 ----
            var cursor = new double[6];
            // Parts sent along ±X are stacked along Y from the overall minimum Y; all others are
            // stacked along X from the overall minimum X. Each of the six directions keeps its own
            // cursor.
            for (int si = 0; si < 6; si++)
                cursor[si] = (si == 0 || si == 1) ? globalBox.Min.Y : globalBox.Min.X;

            int movedCount = 0;
            var usedDirs = new int[6];
            for (int i = 0; i < n; i++)
            {
                SourcePart part = parts[i];
                if (part == null || part.Brep == null || !part.Brep.IsValid) continue;

                int dir = assigned[i];
                if (dir < 0) continue;

                BoundingBox bb = bboxes[i];
                if (!bb.IsValid) continue;

                // ---- 把原件往 dir 方向搬到整体包围盒之外 ----
                double off_x = 0, off_y = 0, off_z = 0;
                // Each case moves the part just past the overall box on its axis, plus spacing,
                // and aligns its minimum on the stacking axis to that direction's cursor. The
                // cursor then advances by the part's size plus spacing, even when the shift turns
                // out to be near zero.
                switch (dir)
                {
                    case 0: // +X
                        // Example: overall max X 100, spacing 20, part box X 80..100 gives off_x =
                        // 100 + 20 − 80 = 40, so the part's minimum X lands at 120.
                        off_x = globalBox.Max.X + spacing - bb.Min.X;
                        off_y = cursor[0] - bb.Min.Y;
                        break;
                    case 1: // -X
                        off_x = globalBox.Min.X - spacing - bb.Max.X;
                        off_y = cursor[1] - bb.Min.Y;
                        break;
                    case 2: // +Y
                        off_y = globalBox.Max.Y + spacing - bb.Min.Y;
                        off_x = cursor[2] - bb.Min.X;
                        break;
                    case 3: // -Y
                        off_y = globalBox.Min.Y - spacing - bb.Max.Y;
                        off_x = cursor[3] - bb.Min.X;
                        break;
                    case 4: // +Z
                        off_z = globalBox.Max.Z + spacing - bb.Min.Z;
                        off_x = cursor[4] - bb.Min.X;
                        break;
                    default: // 5 -Z
                        off_z = globalBox.Min.Z - spacing - bb.Max.Z;
                        off_x = cursor[5] - bb.Min.X;
                        break;
                }

                // 游标前进这件的宽度再加间距
                cursor[dir] += ((dir == 0 || dir == 1) ? (bb.Max.Y - bb.Min.Y) : (bb.Max.X - bb.Min.X)) + spacing;
                usedDirs[dir]++;

                // 位移几乎为零就不动
                if (Math.Abs(off_x) <= RhinoMath.ZeroTolerance && Math.Abs(off_y) <= RhinoMath.ZeroTolerance && Math.Abs(off_z) <= RhinoMath.ZeroTolerance) continue;

                // One translation is applied to the working Brep, its candidate points and the
                // document object, keeping them in step. Candidate face indices are unaffected by
                // a translation.
                Transform xform = Transform.Translation(new Vector3d(off_x, off_y, off_z));

                // 实际搬动主组件 brep
                part.Brep.Transform(xform);

                // 候选点同时搬动(展开时要用这些新坐标,不能搬错位了)
                for (int ci = 0; ci < part.Candidates.Count; ci++)
                {
                    Point3d p = part.Candidates[ci];
                    p.Transform(xform);
                    part.Candidates[ci] = p;
                }

                // 展开前的原件在文档里也一起搬
                if (part.SourceId != Guid.Empty)
                {
                    try
                    {
                        // With deleteOriginal true the document object is replaced. The returned
                        // id is stored so later grouping refers to the moved object.
                        Guid movedId = doc.Objects.Transform(part.SourceId, xform, true);
                        if (movedId != Guid.Empty) part.SourceId = movedId;
                    }
                    catch (Exception ex)
                    {
                        Log("摊开原件失败 " + part.SourceId + ": " + ex.Message);
                    }
                }
                movedCount++;
            }
            Log(string.Format("炸开图形(六方向): 搬动 {0}/{1} 件，间距 {2} —— +X:{3} -X:{4} +Y:{5} -Y:{6} +Z:{7} -Z:{8}",
                              movedCount, n, spacing,
                              usedDirs[0], usedDirs[1], usedDirs[2], usedDirs[3], usedDirs[4], usedDirs[5]));
        }

        // ---------------- 分族(A/B/C…编号) ----------------

        /// <summary>
        /// 按"参照面"把件分族(返回族数):
        ///   取每件沿参照面法向的坐标范围 [lo, hi],按 lo 从小到大依次合并成段——
        ///   下一件的 lo ≤ 当前段的 hi + familyGap 就并进当前段,否则另起一段;
        ///   每段是一族,族号按件在列表里的先后顺序分配。
        /// familyPlane: 0=XY 参照面(沿 Z)、1=YZ(沿 X)、其他=ZX(沿 Y)。
        /// </summary>
        internal static int AssignFamilies(List<SourcePart> parts, int familyPlane, double familyGap)
        {
            if (parts == null || parts.Count == 0) return 0;
            // The gap is floored at 1e-6, so even a zero gap still merges ranges that touch.
            double g = Math.Max(familyGap, 1e-6);
            int n = parts.Count;
            // 沿参照面法向的坐标范围 min..max
            var vlo = new double[n];
            var vhi = new double[n];
            // Takes each part's range along the chosen axis; parts without a valid box count as
            // [0,0].
            for (int i = 0; i < n; i++)
            {
                BoundingBox bb = parts[i].Brep == null ? BoundingBox.Empty : parts[i].Brep.GetBoundingBox(true);
                if (!bb.IsValid) { vlo[i] = 0; vhi[i] = 0; continue; }
                if (familyPlane == 0)      { vlo[i] = bb.Min.Z; vhi[i] = bb.Max.Z; }      // XY 参照面 → 沿 Z
                else if (familyPlane == 1) { vlo[i] = bb.Min.X; vhi[i] = bb.Max.X; }      // YZ 参照面 → 沿 X
                else                       { vlo[i] = bb.Min.Y; vhi[i] = bb.Max.Y; }      // ZX 参照面 → 沿 Y
            }
            // 按 lo 排序后合并成段
            var order = Enumerable.Range(0, n).OrderBy(i => vlo[i]).ToList();
            // Sweeping ranges by ascending lo merges overlapping or close ranges into bands.
            // Example with gap 10: Z ranges [0,5], [12,20] and [40,50] give bands [0,20] and
            // [40,50], since 12 ≤ 5+10 but 40 > 20+10.
            var bandLo = new List<double>();
            var bandHi = new List<double>();
            foreach (int i in order)
            {
                int last = bandLo.Count - 1;
                if (last >= 0 && vlo[i] <= bandHi[last] + g)
                {
                    if (vhi[i] > bandHi[last]) bandHi[last] = vhi[i];
                }
                else
                {
                    bandLo.Add(vlo[i]);
                    bandHi.Add(vhi[i]);
                }
            }
            // 按件的先后顺序给各段分配族号
            var familyOfBand = new Dictionary<int, int>();
            int familyCount = 0;
            // Family numbers follow list order, not band order: the first part in the sorted list
            // gets family 0, and a band first met later gets the next number. Each part is matched
            // to the first band whose range, widened by the gap on both sides, holds its lo.
            for (int i = 0; i < n; i++)
            {
                int band = 0;
                for (int b = 0; b < bandLo.Count; b++)
                {
                    if (vlo[i] >= bandLo[b] - g && vlo[i] <= bandHi[b] + g) { band = b; break; }
                }
                int fam;
                if (!familyOfBand.TryGetValue(band, out fam))
                {
                    fam = familyCount;
                    familyCount++;
                    familyOfBand[band] = fam;
                }
                parts[i].FamilyIndex = fam;
            }
            return familyCount;
        }

        /// <summary>
        /// Letters run A to Z, then AA, AB and so on: 0 → A, 25 → Z, 26 → AA, 27 → AB, and negative
        /// indices map to A. Trace for 26: v = 27 gives r = 0 ('A'), then v = 1 gives r = 0 again,
        /// so the result is AA.
        /// </summary>
        internal static string FamilyLetters(int index)
        {
            if (index < 0) index = 0;
            string s = string.Empty;
            for (int v = index + 1; v > 0; v = (v - 1) / 26)
            {
                int r = (v - 1) % 26;
                s = ((char)(65 + r)) + s;
            }
            return s;
        }

        /// <summary>
        /// Labels match the axis mapping in AssignFamilies: 0 → Z, 1 → X, anything else → Y.
        /// </summary>
        internal static string PlaneName(int familyPlane)
        {
            if (familyPlane == 0) return "XY 面(Z 坐标)";
            if (familyPlane == 1) return "YZ 面(X 坐标)";
            return "ZX 面(Y 坐标)";
        }

        /// <summary>编号规则: 族字母 + "-" + 流水号(至少两位补零),如 A-01、B-01、A-100。</summary>
        internal static string FamilyCounterId(int familyIndex, int serial)
        {
            return FamilyLetters(familyIndex) + "-" + serial.ToString("00");
        }


        /// <summary>
        /// 把文字的 DimensionScale 锁成 1、TextHeight 锁成字高,免得注释样式的比例把字放大。
        /// </summary>
        internal static void PinTextExtents(TextEntity text, double height)
        {
            // Errors from either setter are swallowed, leaving whatever was set up to that point.
            if (text == null) return;
            try
            {
                text.DimensionScale = 1.0;   // 注释样式的"模型空间比例"锁到 1
                text.TextHeight = height;
            }
            catch
            {
            }
        }

        /// <summary>
        /// 文字放进文档后再查一次: 若模型空间比例或字高被改了,就锁回字高并提交。
        /// </summary>
        internal static void PinTextClampPostPlacement(RhinoDoc doc, Guid textId, double height)
        {
            if (doc == null || textId == Guid.Empty) return;
            try
            {
                var obj = doc.Objects.FindId(textId) as TextObject;
                if (obj == null) return;
                TextEntity te = obj.TextGeometry;
                if (te == null) return;
                // 没被改过就不动
                if (Math.Abs(te.DimensionScale - 1.0) < 1e-9 && Math.Abs(te.TextHeight - height) < 1e-9) return;
                Log(string.Format("注释样式把字放大了(模型空间比例={0}, 字高={1})，已锁回字高 {2}", te.DimensionScale, te.TextHeight, height));
                PinTextExtents(te, height);
                // CommitChanges writes the edited text geometry back to the document object, so
                // the corrected scale and height take effect in the model.
                obj.CommitChanges();
            }
            catch
            {
            }
        }

        /// <summary>按指定字体名设置文字字体(FontIndex);拿不到字体就不改。</summary>
        internal static void AssignTextFont(RhinoDoc doc, TextEntity text, string fontName)
        {
            if (doc == null || text == null || string.IsNullOrWhiteSpace(fontName)) return;
            try
            {
                // 用反射取 doc.Fonts.FindOrCreate, 找不到就不改字体
                var fontsProp = doc.GetType().GetProperty("Fonts");
                object fontsObj = fontsProp == null ? null : fontsProp.GetValue(doc, null);
                if (fontsObj == null) return;
                var findInfo = fontsObj.GetType().GetMethod("FindOrCreate", new[] { typeof(string), typeof(bool), typeof(bool) });
                if (findInfo == null) return;
                // FindOrCreate is called with both flags false. A non-int or negative result
                // leaves the font unchanged, and FontIndex is set only when that property exists
                // and is writable.
                object idxObj = findInfo.Invoke(fontsObj, new object[] { fontName, false, false });
                if (!(idxObj is int idx) || idx < 0) return;
                var fontIdxProp = text.GetType().GetProperty("FontIndex");
                if (fontIdxProp != null && fontIdxProp.CanWrite) fontIdxProp.SetValue(text, idx, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unlike family ids, there is no zero padding here: prefix P with serial 7 gives P7. A
        /// null prefix counts as empty.
        /// </summary>
        internal static string unifiedId(string prefix, int serial)
        {
            prefix = prefix ?? string.Empty;
            return prefix + serial.ToString(); // "前缀12 / 前缀103" 或纯数字(前缀留空时)
        }

        /// <summary>
        /// Appends one timestamped line to SmartUnrollLayout.log on the desktop, opening the file
        /// on each call. Any file error is ignored, so logging never stops a run.
        /// </summary>
        internal static void Log(string message)
        {
            try
            {
                string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SmartUnrollLayout.log");
                File.AppendAllText(logPath, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "] " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
