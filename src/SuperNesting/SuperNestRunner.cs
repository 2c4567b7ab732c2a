/*
 * Turns the selected drawing curves into nestable parts, runs a native review page and nesting
 * panel over them, and then copies or moves the source objects to their placed positions. Run sets
 * a shared busy flag and calls RunCore. RunCore loops, rebuilding parts from the current selection
 * on every pass, until the panel applies a result or the user cancels. Across passes it keeps the
 * selection, the batch number of each object, the per-part choices from the review page, the
 * persisted layer roles and any acquired shaped sheets. Afterwards it draws sheet frames, legends
 * and repeat marks next to the placed copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Acute.Cmd._AcuteIni;
using Acute.Cmd._AcuteDiag;
using Acute.Cmd._AcuteRemnant;

namespace Acute.Cmd.SuperNesting
{
    /// <summary>
    /// Static entry point whose only state between runs is the native busy flag and the two
    /// layer-role files. Everything else lives in RunCore locals and is rebuilt on each call.
    /// </summary>
    public static class SuperNestRunner
    {
        /// <summary>
        /// Serves two purposes: it multiplies the document tolerance into looser tolerances (tol
        /// 0.01 gives 1.0), and it is the drawing-unit gap left between the originals and the
        /// default placement below them.
        /// </summary>
        const double SelectionGap = 100.0;

        /// <summary>获取图形诊断日志。</summary>
        const string AcqLogPath = @"C:\Acute\Rhino\ri\nest_acquire.log";

        /// <summary>一条多段线的点数上限(见 ToPolygon)。</summary>
        const int kMaxPolyPts = 600;

        /// <summary>
        /// The busy flag is set before the try and cleared in finally, so an exception inside
        /// RunCore still releases it. While the flag is set, a second call returns after printing a
        /// message and does nothing else.
        /// </summary>
        public static void Run(bool grouped = false)   // grouped = true 时是「修图后模式」
        {
            if (SuperNestNative.Busy)
            {
                RhinoApp.WriteLine("锐角智排：上一次还没结束(复核页或排版面板还开着)，先把它用完再跑。");
                return;
            }
            SuperNestNative.Busy = true;
            try { RunCore(grouped); }
            finally { SuperNestNative.Busy = false; }
        }

        /// <summary>
        /// Runs in three stages. First, a loop acquires parts, shows the review page and opens the
        /// nesting panel; any pass can restart the loop to re-acquire. Second, objects on non-cut
        /// layers are attached to placed parts. Third, copies are placed on a sheet grid and frames
        /// and legends are drawn. A cancel at any point returns without changing the document.
        /// </summary>
        static void RunCore(bool grouped)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            string why;
            if (!SuperNestNative.EnsureLoaded(out why))
            {
                Dialogs.ShowMessage(why, "锐角智排");
                return;
            }
            // A zero or negative model tolerance falls back to 0.01. Every derived tolerance below
            // scales from this value.
            double tol = doc.ModelAbsoluteTolerance > 0 ? doc.ModelAbsoluteTolerance : 0.01;
            if (grouped) RhinoApp.WriteLine("锐角智排 · 修图后模式：一个块实例 / 一个群组 = 一个件，只拿最外圈喂引擎，贴边的槽口不当孔。");

            // The preselected objects become the working set. Every one of them starts in batch 0,
            // the original drawing. Later appends add objects under higher batch numbers.
            var sel = doc.Objects.GetSelectedObjects(false, false).ToList();
            var savedRoles = LoadLayerRoles();
            var batchOf = new Dictionary<Guid, int>();
            foreach (var o in sel) if (o != null) batchOf[o.Id] = 0;
            int fileBatch = 1;                             // 已有批数(第 1 批 = 原图形)
            bool appendPending = false;                    // 复核页要追加一批零件，回来先弹一次挑选框

            // 复核页上每个件的勾选 / 数量 / 旋转, 按件的身份键记住, 重新识别后沿用
            var uiMemo = new Dictionary<string, NestPartUi>();

            // Set only after the user confirms the review page. Together with skipReview it lets a
            // later pass reapply the remembered choices without showing the review page again.
            bool reviewHasUse = false;
            // Filled from the panel result after each pass. The placement stage reads these arrays
            // once the loop ends.
            int[] sheetRepeat = new int[0], partsAsSheet = new int[0], sheetSource = new int[0];
            // Shaped sheets as flat XY arrays. The list lives outside the loop, so sheets acquired
            // in one pass are sent to the panel on the next one. sheetRings and sheetTags are
            // padded with nulls so that index i in all three lists refers to the same sheet.
            var sheetPolys = new List<double[]>();
            var sheetRings = new List<List<Curve>>();
            // Maps the panel's sheet index k to a sheetPolys index. Sheets with fewer than three
            // points are never sent, so the two indices can differ.
            var sheetSentIdx = new List<int>();
            var sheetTags = new List<string>();
            bool skipReview = false;                       // 直接回排版面板, 不再弹复核页
            bool autoClose = true;
            // This value is the auto-close limit. With tol 0.001 it is max(0.1, 0.5) = 0.5. The
            // review page can change it and autoClose by ref, and the next pass then uses the new
            // values.
            double gapTol = Math.Max(tol * SelectionGap, 0.5);

            List<(int idx, string name, int curves)> layers = null;
            List<NestPart> parts = null;
            Dictionary<int, int> slotOfLayer = null;
            int[] roles = null;
            double[] outSheetSizes = null;
            SuperNestNative.N210Placement[] places = null;
            SuperNestNative.SuperNestOut nestOut = default(SuperNestNative.SuperNestOut);
            int partCount = 0;

            // Each pass rebuilds layers, parts and open curves from sel. Every continue
            // re-acquires with the updated state. The only break is after an applied panel result
            // whose cut layers are unchanged; every other exit is a return.
            for (;;)
            {
                // Runs on the pass after the review page asked to append a batch. New objects get
                // the next batch number, and the part acquisition below then sees them together
                // with the earlier batches.
                if (appendPending)
                {
                    appendPending = false;
                    var addBoards = new GetObject();
                    addBoards.SetCommandPrompt(string.Format("选择要追加的零件图形（第 {0} 批）", fileBatch + 1));
                    addBoards.EnablePreSelect(false, true);
                    addBoards.SubObjectSelect = false;
                    addBoards.GetMultiple(1, 0);
                    int added = 0;
                    if (addBoards.CommandResult() == Result.Success && addBoards.ObjectCount > 0)
                    {
                        // The zero-based index of the new batch. The first append uses index 1 and
                        // then raises fileBatch to 2. Objects already in batchOf are skipped, so
                        // picking them again does not move them to another batch, and an empty
                        // pick leaves fileBatch unchanged.
                        int batch = fileBatch;
                        for (int i = 0; i < addBoards.ObjectCount; i++)
                        {
                            var ro = addBoards.Object(i).Object();
                            if (ro == null || batchOf.ContainsKey(ro.Id)) continue;
                            sel.Add(ro); batchOf[ro.Id] = batch; added++;
                        }
                        if (added > 0) fileBatch++;
                    }
                    RhinoApp.WriteLine(added > 0
                        ? string.Format("锐角智排：已追加第 {0} 批：{1} 个对象，回到复核页。", fileBatch, added)
                        : "锐角智排：没有追加任何零件，回到复核页。");
                }
                // A slot is a position in this list, which is sorted by curve count. Slots are
                // recomputed on every pass, so roles are stored by layer name rather than by slot.
                layers = sel.GroupBy(o => o.Attributes.LayerIndex)
                    .Select(grp => (idx: grp.Key, name: SafeLayerName(doc, grp.Key), curves: grp.Count(o => o.Geometry is Curve)))
                    .OrderByDescending(x => x.curves).ToList();   // 曲线多的图层排最前面
                slotOfLayer = new Dictionary<int, int>();
                for (int i = 0; i < layers.Count; i++) slotOfLayer[layers[i].idx] = i;

                // 取件: grouped=false 时按图层成环;
                // grouped=true 时一个块实例 / 一个群组 = 一个件, 只拿最外圈喂引擎, 贴边的槽口不当孔
                parts = new List<NestPart>();
                int bridged = 0, repaired = 0;                   // 自动连接缺口 / 修复自交的次数
                var openCurves = new List<(Curve c, int slot)>();
                var log = new List<string>();
                double joinTol2 = Math.Max(tol * 20, 0.1);       // 二次合并(首段未合成功时扩大公差再合)
                // A zero limit disables gap closing, because TryCloseGap returns false whenever
                // its limit is not positive.
                double closeTol = autoClose ? gapTol : 0;
                var bridgeXy = new List<double>();               // 自动连接的线段 (X0,Y0,X1,Y1) 平铺 —— 画给用户看
                log.Add(string.Format("文档公差={0:G4}  二次合并公差={1:G4}  ", tol, joinTol2)
                        + (autoClose ? string.Format("小缺口连接上限={0:G4}", closeTol) : "自动封闭=关(一段都不补)"));
                log.Add(string.Format("选中对象 {0} 个 · 批次 {1}", sel.Count, fileBatch) + (grouped ? " · 修图后模式" : ""));
                // poolUsed maps each slot to the first slot of its pool, so all Cut layers share
                // one pool. cutUsed records which slots were Cut at acquisition time. Later role
                // edits are compared against it to decide whether to re-acquire.
                int[] poolUsed = NestPools(layers, savedRoles);
                bool[] cutUsed = CutMask(layers, savedRoles);
                var slotById = new Dictionary<Guid, int>();
                // Objects on layers outside slotOfLayer get no entry, so slotOf returns -1 for
                // them.
                foreach (var o in sel) if (o != null && slotOfLayer.TryGetValue(o.Attributes.LayerIndex, out int s2)) slotById[o.Id] = s2;
                Func<Guid, int> slotOf = gid => slotById.TryGetValue(gid, out int sl) ? sl : -1;

                if (grouped)
                {
                    BuildGroupedParts(doc, sel, slotOfLayer, cutUsed, tol, joinTol2, closeTol,
                                      parts, openCurves, bridgeXy, log, ref bridged, ref repaired);
                }
                else
                {
                    // Layer-mode acquisition. Each pool is joined into rings once, on its first
                    // slot. Non-Cut pools only produce follower curves.
                    for (int slot = 0; slot < layers.Count; slot++)
                    {
                        if (poolUsed[slot] != slot) continue;      // 同池共享, 只成一次环 (成在池的第一个槽上)
                        int poolId = slot;
                        // Collects the curves of every layer in the pool. With Cut layers A and B,
                        // both are joined together, so a part drawn partly on A and partly on B
                        // can still close.
                        var raw = sel.Where(o => o != null && o.Geometry is Curve && slotById.TryGetValue(o.Id, out int si2) && poolUsed[si2] == poolId).ToList();
                        if (raw.Count == 0) continue;

                        var poolNames = new List<string>();
                        for (int li = 0; li < layers.Count; li++) if (poolUsed[li] == poolId) poolNames.Add(layers[li].name);
                        bool multiLayer = poolNames.Count > 1;
                        // The role is read from the pool's first layer. Non-Cut layers each form
                        // their own pool, so this is the role of every curve in raw.
                        int role = savedRoles.TryGetValue(layers[slot].name, out int r0) ? r0 : 0;
                        log.Add("");
                        if (role != 0)
                        {
                            log.Add(string.Format("[图层] {0}   角色={1}   曲线 {2} 条", layers[slot].name, RoleName(role), raw.Count)
                                    + " → 非排版层不成件，全部按跟随物处理（落图时挂到所在的排版件上）");
                            // Non-Cut curves keep their own slot, so the review page and the later
                            // follower step see their real layer.
                            foreach (var o in raw)
                                openCurves.Add(((Curve)o.Geometry, slotById.TryGetValue(o.Id, out int ms) ? ms : slot));
                            continue;
                        }

                        log.Add(multiLayer
                            ? string.Format("[成环池] {0}   角色={1}(同为排版, 不隔离)   曲线 {2} 条", string.Join(" + ", poolNames), RoleName(role), raw.Count)
                            : string.Format("[图层] {0}   角色={1}   曲线 {2} 条", layers[slot].name, RoleName(role), raw.Count));
                        // Boxes are needed only in a multi-layer pool, where an unclosed curve's
                        // owning layer is chosen by a vote over the raw curves inside its box.
                        BoundingBox[] rawBoxes = multiLayer ? raw.Select(o => o.Geometry.GetBoundingBox(true)).ToArray() : null;
                        var joined = (Curve.JoinCurves(raw.Select(o => (Curve)o.Geometry).ToArray(), tol) ?? new Curve[0]).ToList();
                        log.Add(string.Format("  ① JoinCurves(公差 {0:G4}) → {1} 条，其中闭合 {2} 条", tol, joined.Count, joined.Count(c => c != null && c.IsClosed)));
                        var open = joined.Where(c => c != null && !c.IsClosed).ToList();
                        // A second join with the looser tolerance runs only when at least two open
                        // pieces remain, because one open piece has nothing to join with.
                        if (open.Count > 1)
                        {
                            joined.RemoveAll(c => c != null && !c.IsClosed);
                            var rejoined = Curve.JoinCurves(open.ToArray(), joinTol2) ?? new Curve[0];
                            joined.AddRange(rejoined);
                            log.Add(string.Format("  ② 开放段 {0} 条按放大公差 {1:G4} 再合 → {2} 条，其中闭合 {3} 条",
                                open.Count, joinTol2, rejoined.Length, rejoined.Count(c => c != null && c.IsClosed)));
                        }
                        // A closed replacement overwrites the open curve in place. The gap
                        // endpoints go into bridgeXy, so the review page can show each added
                        // segment.
                        for (int ci = 0; ci < joined.Count; ci++)
                        {
                            var jc = joined[ci];
                            Curve closed; double gap; string how; Point3d ga, gb;
                            if (jc != null && !jc.IsClosed && TryCloseGap(jc, closeTol, out closed, out gap, out how, out ga, out gb))
                            {
                                if (ga.IsValid && gb.IsValid)
                                {
                                    bridgeXy.Add(ga.X); bridgeXy.Add(ga.Y);
                                    bridgeXy.Add(gb.X); bridgeXy.Add(gb.Y);
                                }
                                joined[ci] = closed;
                                bridged++;
                                log.Add(string.Format("  ③ 自动连接缺口 {0:G4}（{1}）→ 已闭合", gap, how));
                            }
                        }

                        var layerParts = new List<NestPart>();
                        foreach (var lj in joined)
                        {
                            if (lj == null) continue;
                            double dev;
                            // Curves that are still open, or too warped to treat as flat, are not
                            // fed to the engine. They are kept as open curves under the slot that
                            // most raw curves inside their box belong to.
                            if (!lj.IsClosed || !IsPlanarEnough(lj, tol, out dev))
                            {
                                int owner = multiLayer ? MajorityInside(lj, raw, rawBoxes, slotOf, slot, Math.Max(tol * SelectionGap, 1.0)) : slot;
                                openCurves.Add((lj, owner));
                                log.Add("  ❌ 未成环，不喂引擎：" + ExplainOpen(lj, closeTol, tol));
                                continue;
                            }
                            if (dev > 0) log.Add(string.Format("  ~ 轻微不共面(起伏 {0:G4})，已按最佳拟合平面接受", dev));
                            // SplitSelfIntersections returns the same reference when nothing was
                            // split, so any other result counts as a repair.
                            var loops = SplitSelfIntersections(lj, tol);
                            if (loops.Count > 1 || (loops.Count == 1 && !ReferenceEquals(loops[0], lj)))
                            {
                                repaired++;
                                log.Add(string.Format("  ⚠ 自交轮廓已修复 → 拆成 {0} 个闭环(图层里的额外线被连进了外轮廓)", loops.Count));
                            }
                            foreach (var lc in loops)
                            {
                                if (lc == null || !lc.IsClosed) continue;
                                // A ring needs at least three polygon points to become a part.
                                // Shorter rings are silently dropped.
                                var poly = ToPolygon(lc, tol);
                                if (poly != null && poly.Count >= 3)
                                    layerParts.Add(new NestPart { Outline = lc, Poly = poly, LayerSlot = slot, Pool = poolId });
                            }
                        }
                        log.Add(string.Format("  → 本层成件 {0} 个", layerParts.Count));
                        if (layerParts.Count == 0) continue;

                        // 源曲线归属: 先找装得下的件(离轮廓最近, 同距取小件), 再按包围盒重叠 ≥ 60% 归属
                        int fitCount = 0, overlapCount = 0, strayCount = 0;
                        // Source curves must be handed to a part, so they move with it when
                        // placed. A curve is first offered to every part whose box holds its box.
                        // The part whose outline passes closest to the curve's midpoint wins, and
                        // on equal distance the part with the smaller box wins. A hole circle lies
                        // at distance 0 from its own ring but far from the plate edge, so it goes
                        // to the circle's part; DetectHoles later moves it to the plate.
                        double fitEps = Math.Max(tol * SelectionGap, 1.0);
                        foreach (var o in raw)
                        {
                            var srcCrv = (Curve)o.Geometry;
                            Point3d mid = srcCrv.PointAtNormalizedLength(0.5);
                            BoundingBox box = srcCrv.GetBoundingBox(true);
                            NestPart best = null;
                            double bestDist = double.MaxValue, bestArea = double.MaxValue;
                            foreach (var lp in layerParts)
                            {
                                var pbox = lp.Outline.GetBoundingBox(true);
                                double cp;
                                if (BBoxContainsXY(pbox, box, fitEps) && lp.Outline.ClosestPoint(mid, out cp))
                                {
                                    double dist = mid.DistanceTo(lp.Outline.PointAt(cp));
                                    double area = (pbox.Max.X - pbox.Min.X) * (pbox.Max.Y - pbox.Min.Y);
                                    if (dist < bestDist - 1e-9 || (Math.Abs(dist - bestDist) <= 1e-9 && area < bestArea))
                                    {
                                        bestDist = dist; bestArea = area; best = lp;
                                    }
                                }
                            }
                            if (best != null)
                            {
                                best.CutIds.Add(o.Id);
                                fitCount++;
                                continue;
                            }
                            double bw = box.Max.X - box.Min.X, bh = box.Max.Y - box.Min.Y;
                            double boxArea = bw > 1e-9 && bh > 1e-9 ? bw * bh : Math.Max(bw, bh);
                            double maxOverlap = 0;
                            NestPart maxPart = null;
                            foreach (var lp in layerParts)
                            {
                                double ov = OverlapAreaXY(lp.Outline.GetBoundingBox(true), box);
                                if (ov > maxOverlap) { maxOverlap = ov; maxPart = lp; }
                            }
                            double ratio = boxArea > 1e-9 ? maxOverlap / boxArea : 0;
                            if (maxPart != null && ratio >= 0.6)
                            {
                                maxPart.CutIds.Add(o.Id);
                                overlapCount++;
                                var mb = maxPart.Outline.GetBoundingBox(true);
                                log.Add(string.Format("  ~ 无件装得下，按重叠 {0:F0}% 归给 盒{1:F1}×{2:F1} 的件：", ratio * 100, mb.Max.X - mb.Min.X, mb.Max.Y - mb.Min.Y)
                                        + string.Format("曲线中心({0:F1},{1:F1}) 尺寸({2:F1}×{3:F1})", box.Center.X, box.Center.Y, bw, bh));
                            }
                            else
                            {
                                strayCount++;
                                // Only the first five stray curves are logged, so the log stays
                                // short. All of them are counted.
                                if (strayCount <= 5)
                                    log.Add(string.Format("  ! 曲线不属于本层任何件(留在原地)：中心({0:F1},{1:F1}) 尺寸({2:F1}×{3:F1})", box.Center.X, box.Center.Y, bw, bh)
                                            + (maxPart != null ? string.Format("，最大重叠仅 {0:F0}%", ratio * 100) : "，与任何件都不重叠"));
                            }
                        }
                        log.Add(string.Format("  源曲线归属：装得下 {0} · 按重叠归属 {1} · 留在原地 {2}", fitCount, overlapCount, strayCount));
                        // In a pool that spans several layers, a part takes the layer that most of
                        // its member curves sit on. Ties go to the lower slot.
                        if (multiLayer)
                            foreach (var lp in layerParts) lp.LayerSlot = MajoritySlot(lp.CutIds, slotById, lp.LayerSlot);
                        parts.AddRange(layerParts);
                    }
                }

                log.Add("");
                // Counts only open curves on Cut slots. Followers on other layers are expected to
                // stay open.
                int openCut = openCurves.Count(t => t.slot >= 0 && t.slot < cutUsed.Length && cutUsed[t.slot]);
                log.Add(string.Format("== 汇总：成件 {0} 个 · 自动连接缺口 {1} 处 · 修复自交 {2} 个 · 排版层未成环 {3} 条 ==", parts.Count, bridged, repaired, openCut));
                // Starts a fresh log. Every later log call in this run appends to it.
                WriteAcquireLog(log);
                if (sel.Count > 0 && parts.Count == 0)
                {
                    if (!grouped && !cutUsed.Any(c => c))
                        RhinoApp.WriteLine("锐角智排：选中的图形所在图层全是【联动/删除】，没有排版层的零件。要排它们，请在复核页的【图层角色】里把所在图层改成【Cut 排版】。");
                    else
                        RhinoApp.WriteLine("锐角智排：选区里没有闭合件(开放线需首尾相接成闭合环)。可在面板点\"获取图形\"重选。");
                }
                if (bridged > 0) RhinoApp.WriteLine(string.Format("锐角智排：自动连接了 {0} 处小缺口(上限 {1:G4})。", bridged, closeTol));
                if (repaired > 0) RhinoApp.WriteLine(string.Format("锐角智排：修复了 {0} 个自交轮廓(图层里的额外线被连进了外轮廓)。", repaired));
                // Only layer mode needs this step. Grouped mode builds each part's holes itself
                // and never produces separate hole parts.
                if (!grouped)
                {
                    var holeLog = new List<string>();
                    DetectHoles(parts, tol, holeLog);
                    AppendAcquireLog(holeLog);
                }

                // 每个件的批号 = 它第一个带批号的成员; 批内顺序编号
                var seqOfBatch = new int[Math.Max(1, fileBatch)];
                foreach (var p in parts)
                {
                    int pb = 0;
                    foreach (var id in p.CutIds)
                        if (batchOf.TryGetValue(id, out int bt)) { pb = bt; break; }
                    if (pb < 0 || pb >= seqOfBatch.Length) pb = 0;
                    p.Batch = pb;
                    p.Seq = ++seqOfBatch[pb];
                }

                // Used after shaped sheets were acquired. Choices are restored from uiMemo by
                // PartKey. A part that has no memo entry is dropped rather than defaulted, and the
                // found counter detects that case.
                if (skipReview && reviewHasUse)
                {
                    var kept = new List<NestPart>();
                    int found = 0;
                    foreach (var p in parts)
                    {
                        NestPartUi ui;
                        if (!uiMemo.TryGetValue(PartKey(p), out ui)) continue;
                        found++;
                        if (ui.Use != 0)
                        {
                            p.Qty = Math.Max(1, ui.Qty);
                            p.RotMode = ui.Rot >= 0 && ui.Rot <= 3 ? ui.Rot : 0;
                            kept.Add(p);
                        }
                    }
                    if (found != parts.Count)
                        RhinoApp.WriteLine("锐角智排：注意 —— 追加板材后有零件被重新识别了，复核页里的勾选与数量没能全部保留，请在排版面板里核对件数。");
                    // Stops the command when every remembered part was unchecked, instead of
                    // opening the panel with nothing to nest.
                    if (kept.Count == 0 && parts.Count > 0)
                    {
                        RhinoApp.WriteLine("锐角智排：复核页里没有勾选任何零件。");
                        return;
                    }
                    parts = kept;
                }

                // Counts open curves whose layer has the Cut role, that is, curves meant to be
                // parts that failed to close.
                int openCutRole = openCurves.Count(t => (savedRoles.TryGetValue(layers[t.slot].name, out int rl) ? rl : 0) == 0);
                if (openCutRole > 0)
                {
                    RhinoApp.WriteLine(string.Format("锐角智排：排版层有 {0} 条曲线未能成环，不会喂给引擎(复核页左侧红色标记)。", openCutRole));
                    RhinoApp.WriteLine("   原因详见日志：" + AcqLogPath);
                }

                // The review page is skipped when there is neither a part nor an open curve to
                // show.
                if (!skipReview && (parts.Count > 0 || openCurves.Count > 0))
                {
                    // Rings are flattened for the native call. Each part contributes 1 + hole
                    // count rings, each ring contributes its point count, and the points go in as
                    // XY pairs. An outline with 4 points and one 3-point hole gives rings 2,
                    // counts [4,3] and 14 doubles.
                    var revPts = new List<double>();
                    var revCounts = new List<int>();
                    var revRings = new List<int>();
                    var revSlots = new int[parts.Count];
                    for (int pi = 0; pi < parts.Count; pi++)
                    {
                        var p = parts[pi];
                        revRings.Add(1 + p.Holes.Count);
                        revCounts.Add(p.Poly.Count);
                        foreach (var pt in p.Poly) { revPts.Add(pt.X); revPts.Add(pt.Y); }
                        foreach (var hole in p.Holes)
                        {
                            revCounts.Add(hole.Count);
                            foreach (var pt in hole) { revPts.Add(pt.X); revPts.Add(pt.Y); }
                        }
                        revSlots[pi] = p.LayerSlot;
                    }
                    string layerTsv = string.Join("\t", layers.Select(l => l.name));
                    var layerCut = new int[layers.Count];
                    for (int li = 0; li < layers.Count; li++)
                        layerCut[li] = savedRoles.TryGetValue(layers[li].name, out int rr) ? rr : 0;

                    // Batch data is computed only when appended batches exist. Otherwise every
                    // open curve is batch 0 and the arrays are sent as null.
                    List<RhinoObject> batchObjs = fileBatch > 1 ? sel.Where(o => o != null && o.Geometry is Curve).ToList() : null;
                    BoundingBox[] batchBoxes = fileBatch > 1 ? batchObjs.Select(o => o.Geometry.GetBoundingBox(true)).ToArray() : null;
                    Func<Guid, int> batchOfId = gid => batchOf.TryGetValue(gid, out int bix) ? bix : -1;

                    var openPts = new List<double>();
                    var openCounts = new List<int>();
                    var openSlots = new List<int>();
                    var openBatches = new List<int>();
                    foreach (var oc in openCurves)
                    {
                        var pl = ToPolygon(oc.c, tol);
                        if (pl == null || pl.Count < 2) continue;
                        // ToPolygon drops the closing duplicate point. It is put back here for
                        // closed curves, so the review page draws them closed.
                        if (oc.c.IsClosed && pl.Count >= 3) pl.Add(pl[0]);
                        openCounts.Add(pl.Count);
                        openSlots.Add(oc.slot);
                        openBatches.Add(fileBatch > 1 ? MajorityInside(oc.c, batchObjs, batchBoxes, batchOfId, 0, Math.Max(tol * SelectionGap, 1.0)) : 0);
                        foreach (var pt in pl) { openPts.Add(pt.X); openPts.Add(pt.Y); }
                    }

                    // 自动连接的线段归到离它最近的件的批次
                    int bridgeCount = bridgeXy.Count / 4;
                    // Each bridge takes the batch of the part whose box is nearest to the bridge's
                    // midpoint. The distance is 0 when the midpoint lies inside a box, and squared
                    // distances are compared. Entries stay 0 when there is only one batch.
                    var bridgeBatch = new int[bridgeCount];
                    if (fileBatch > 1 && parts.Count > 0)
                    {
                        var partBoxes = parts.Select(pp => pp.Outline.GetBoundingBox(true)).ToArray();
                        for (int bi = 0; bi < bridgeCount; bi++)
                        {
                            double mx = (bridgeXy[bi * 4] + bridgeXy[bi * 4 + 2]) * 0.5;
                            double my = (bridgeXy[bi * 4 + 1] + bridgeXy[bi * 4 + 3]) * 0.5;
                            double bestD = double.MaxValue;
                            for (int pi = 0; pi < partBoxes.Length; pi++)
                            {
                                var pbx = partBoxes[pi];
                                double dx = mx < pbx.Min.X ? pbx.Min.X - mx : (mx > pbx.Max.X ? mx - pbx.Max.X : 0);
                                double dy = my < pbx.Min.Y ? pbx.Min.Y - my : (my > pbx.Max.Y ? my - pbx.Max.Y : 0);
                                double d2 = dx * dx + dy * dy;
                                if (d2 < bestD)
                                {
                                    bestD = d2;
                                    bridgeBatch[bi] = parts[pi].Batch;
                                }
                            }
                        }
                    }

                    var allPts = new List<double>();
                    var allCounts = new List<int>();
                    var allSlots = new List<int>();
                    var allClosed = new List<int>();
                    var allBatches = new List<int>();
                    // Every selected curve is sent for the preview, with its slot, a closed flag
                    // and its batch, independent of whether it became a part.
                    foreach (var o in sel)
                    {
                        var crv = o == null ? null : o.Geometry as Curve;
                        if (crv == null) continue;
                        var pl = ToPolygon(crv, tol);
                        if (pl == null || pl.Count < 2) continue;
                        allSlots.Add(slotOfLayer.TryGetValue(o.Attributes.LayerIndex, out int asl) ? asl : 0);
                        allClosed.Add(crv.IsClosed ? 1 : 0);
                        allBatches.Add(batchOf.TryGetValue(o.Id, out int ab) ? ab : 0);
                        allCounts.Add(pl.Count);
                        foreach (var pt in pl) { allPts.Add(pt.X); allPts.Add(pt.Y); }
                    }

                    // The choice arrays get at least one element even when no parts were found.
                    // vUse, vQty and vRot are filled in by the review page.
                    int cap = Math.Max(1, parts.Count);
                    var vUse = new int[cap];
                    var vQty = new int[cap];
                    var vRot = new int[cap];
                    var initUse = new int[cap];
                    var initQty = new int[cap];
                    var initRot = new int[cap];
                    var partKeys = new string[parts.Count];
                    var partBatches = new int[parts.Count];
                    // The initial state comes from the memo when the part was seen before.
                    // Otherwise the part is checked, with quantity 1 and rotation mode 0. Rotation
                    // modes outside 0 to 3 are reset to 0.
                    for (int pi = 0; pi < parts.Count; pi++)
                    {
                        partKeys[pi] = PartKey(parts[pi]);
                        partBatches[pi] = parts[pi].Batch;
                        NestPartUi ui;
                        if (uiMemo.TryGetValue(partKeys[pi], out ui))
                        {
                            initUse[pi] = ui.Use != 0 ? 1 : 0;
                            initQty[pi] = Math.Max(1, ui.Qty);
                            initRot[pi] = ui.Rot >= 0 && ui.Rot <= 3 ? ui.Rot : 0;
                        }
                        else
                        {
                            initUse[pi] = 1;
                            initQty[pi] = 1;
                            initRot[pi] = 0;
                        }
                    }
                    int[] detectedQty = DetectPartQty(doc, sel, parts, cutUsed);
                    // The review page writes the edited roles into this builder as tab-separated
                    // integers, in layer order.
                    var vRoles = new StringBuilder(Math.Max(1, layers.Count) * 4 + 16);

                    int review;
                    try
                    {
                        // The return code drives the loop below: 1 confirms, 2 re-acquires with
                        // new roles or tolerance, 3 appends a batch, and anything else cancels. An
                        // exception is reported and treated as a cancel.
                        review = SuperNestNative.ShowReview(revPts.ToArray(), revCounts.ToArray(), revRings.ToArray(), parts.Count, revSlots,
                            layerTsv, layers.Count, layerCut,
                            openPts.ToArray(), openCounts.ToArray(), openSlots.ToArray(), openCounts.Count,
                            bridgeXy.ToArray(), bridgeXy.Count / 4,
                            vUse, vQty, parts.Count, vRoles, ref autoClose, ref gapTol, vRot,
                            allPts.Count > 0 ? allPts.ToArray() : null,
                            allCounts.Count > 0 ? allCounts.ToArray() : null,
                            allSlots.Count > 0 ? allSlots.ToArray() : null,
                            allClosed.Count > 0 ? allClosed.ToArray() : null,
                            allCounts.Count, partBatches, fileBatch,
                            openBatches.Count > 0 ? openBatches.ToArray() : null,
                            bridgeCount > 0 ? bridgeBatch : null,
                            allBatches.Count > 0 ? allBatches.ToArray() : null,
                            initUse, initQty, initRot, true, detectedQty);
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine("获取图形复核页异常：" + ex.Message);
                        review = 0;
                    }

                    // Stores each part's choices under its key, with quantity clamped to 1 to 999,
                    // so a re-acquired part with the same members and box gets them back.
                    Action saveUi = () =>
                    {
                        for (int ui = 0; ui < parts.Count; ui++)
                            uiMemo[partKeys[ui]] = new NestPartUi
                            {
                                Use = vUse[ui] != 0 ? 1 : 0,
                                Qty = Math.Min(999, Math.Max(1, vQty[ui])),
                                Rot = vRot[ui] >= 0 && vRot[ui] <= 3 ? vRot[ui] : 0
                            };
                    };
                    // Roles are matched to layers by position. An entry that does not parse keeps
                    // the layer's previous role. The result is persisted immediately.
                    Action applyRoles = () =>
                    {
                        var rs = vRoles.ToString().Split('\t');
                        for (int ri = 0; ri < layers.Count && ri < rs.Length; ri++)
                            if (int.TryParse(rs[ri].Trim(), out int rv)) savedRoles[layers[ri].name] = rv;
                        SaveLayerRoles(savedRoles);
                    };

                    // Append: remember the current choices and roles, and let the next pass ask
                    // for more objects.
                    if (review == 3)
                    {
                        saveUi();
                        applyRoles();
                        appendPending = true;
                        skipReview = false;
                        continue;
                    }
                    // Re-acquire. If the set of Cut layers changed, the memo is kept, since most
                    // parts keep their keys. If only the auto-close setting changed, outlines and
                    // keys may all change, so the memo is cleared.
                    if (review == 2)
                    {
                        applyRoles();
                        if (!CutMask(layers, savedRoles).SequenceEqual(cutUsed))
                        {
                            saveUi();
                            skipReview = false;
                            RhinoApp.WriteLine("锐角智排：图层角色已改变，正在按新的图层角色重新识别零件…");
                            continue;
                        }
                        RhinoApp.WriteLine(autoClose
                            ? string.Format("锐角智排：按新的自动封闭阈值 {0:G4} 重新识别…", gapTol)
                            : "锐角智排：已关闭自动封闭，重新识别（不再自动补线）…");
                        uiMemo.Clear();
                        reviewHasUse = false;
                        skipReview = false;
                        continue;
                    }
                    if (review != 1)
                    {
                        RhinoApp.WriteLine("锐角智排：已在复核页取消。");
                        return;
                    }
                    saveUi();
                    applyRoles();
                    reviewHasUse = true;
                    // In layer mode, a role change that alters which layers are Cut changes how
                    // parts are formed, so the review page has to be shown again before nesting.
                    if (!grouped && !CutMask(layers, savedRoles).SequenceEqual(cutUsed))
                    {
                        RhinoApp.WriteLine("锐角智排：图层角色已改变 —— 同为【排版】的图层之间不隔离，零件已按新的图层角色重新识别，请在复核页里再确认一遍。");
                        skipReview = false;
                        continue;
                    }
                    // Only checked parts go on. Quantity is clamped to 1 to 999 and rotation mode
                    // to 0 to 3.
                    var chosen = new List<NestPart>();
                    for (int pi = 0; pi < parts.Count; pi++)
                    {
                        if (vUse[pi] == 0) continue;
                        parts[pi].Qty = Math.Min(999, Math.Max(1, vQty[pi]));
                        parts[pi].RotMode = vRot[pi] >= 0 && vRot[pi] <= 3 ? vRot[pi] : 0;
                        chosen.Add(parts[pi]);
                    }
                    parts = chosen;
                }

                // 喂给排版面板
                var partPts = new List<double>();
                // Same ring layout as for the review page, but built only from the parts the user
                // kept.
                var partCounts = new List<int>();
                var partRings = new List<int>();
                var partSlots = new int[parts.Count];
                for (int pi = 0; pi < parts.Count; pi++)
                {
                    var p = parts[pi];
                    partRings.Add(1 + p.Holes.Count);
                    partCounts.Add(p.Poly.Count);
                    foreach (var pt in p.Poly) { partPts.Add(pt.X); partPts.Add(pt.Y); }
                    foreach (var hole in p.Holes)
                    {
                        partCounts.Add(hole.Count);
                        foreach (var pt in hole) { partPts.Add(pt.X); partPts.Add(pt.Y); }
                    }
                    partSlots[pi] = p.LayerSlot;
                }
                partCount = parts.Count;

                // The fill value is the outline area divided by its box area. A circle of diameter
                // 10 gives 78.5 / 100, about 78.5%.
                var feedLog = new List<string> { "", "== 喂给引擎的件(点数/包围盒/面积/孔) ==" };
                for (int pi = 0; pi < parts.Count; pi++)
                {
                    var p = parts[pi];
                    var pbox = p.Outline.GetBoundingBox(true);
                    var amp = AreaMassProperties.Compute(p.Outline);
                    double area = amp != null ? Math.Abs(amp.Area) : 0;
                    double w = pbox.Max.X - pbox.Min.X;
                    double h = pbox.Max.Y - pbox.Min.Y;
                    double fill = w * h > 0 ? area / (w * h) * 100 : 0;
                    feedLog.Add(string.Format("  件{0:D2} 图层[{1}] 点{2,4} ", pi, layers[p.LayerSlot].name, p.Poly.Count)
                                + string.Format("包围盒 {0:F1}×{1:F1} 面积 {2:F0} 填充率 {3:F1}% 孔{4} 数量{5}", w, h, area, fill, p.Holes.Count, p.Qty));
                }
                AppendAcquireLog(feedLog);

                string layerNames = string.Join("\t", layers.Select(l => l.name));
                var layerRoles = new int[layers.Count];
                for (int li = 0; li < layers.Count; li++)
                    layerRoles[li] = savedRoles.TryGetValue(layers[li].name, out int lr) ? lr : 0;
                // Output capacity grows with the part count. 30 parts give max(4096, 6000) = 6000.
                int outCap = Math.Max(4096, Math.Max(1, partCount) * 200);
                RhinoApp.WriteLine(string.Format("锐角智排：{0} 个件、{1} 个图层，打开排版面板…", parts.Count, layers.Count));

                // Sheets with fewer than three points (six doubles) are skipped. sheetSentIdx
                // records which sheetPolys entries were actually sent.
                var sheetPts = new List<double>();
                var sheetCounts = new List<int>();
                sheetSentIdx.Clear();
                for (int si = 0; si < sheetPolys.Count; si++)
                {
                    var sp = sheetPolys[si];
                    if (sp == null || sp.Length < 6) continue;
                    sheetCounts.Add(sp.Length / 2);
                    sheetPts.AddRange(sp);
                    sheetSentIdx.Add(si);
                }
                var partQty = new int[partCount];
                var partRot = new int[partCount];
                var partBatch = new int[partCount];
                var partSeq = new int[partCount];
                for (int pi = 0; pi < partCount; pi++)
                {
                    partQty[pi] = Math.Max(1, parts[pi].Qty);
                    partRot[pi] = parts[pi].RotMode;
                    partBatch[pi] = parts[pi].Batch;
                    partSeq[pi] = parts[pi].Seq;
                }

                string panelErr;
                var result = SuperNestNative.RunNestPanel(partPts.ToArray(), partCounts.ToArray(), partRings.ToArray(), partCount, partSlots,
                    layerNames, layers.Count, layerRoles,
                    sheetPts.Count > 0 ? sheetPts.ToArray() : null,
                    sheetCounts.Count > 0 ? sheetCounts.ToArray() : null,
                    sheetCounts.Count, outCap, out panelErr,
                    partQty, partRot, partBatch, partSeq, RhinoApp.MainWindowHandle());
                if (result == null)
                {
                    Dialogs.ShowMessage(panelErr, "锐角智排");
                    return;
                }
                // The result is applied only to the document that was active at the start.
                // Otherwise the command returns without placing anything.
                if (!ReferenceEquals(RhinoDoc.ActiveDoc, doc))
                {
                    RhinoApp.WriteLine("锐角智排：排版期间当前文档被切换了，本次结果不落图(避免搬错文档的对象)。");
                    return;
                }
                nestOut = result.Out;
                places = result.Places;
                outSheetSizes = result.SheetSizes;
                sheetRepeat = result.SheetRepeat;
                partsAsSheet = result.PartsAsSheet ?? new int[0];
                sheetSource = result.SheetSource ?? new int[0];

                // The array starts at 0, so a role value that is missing, does not parse or falls
                // outside 0 to 2 becomes Cut. The roles are saved by layer name at once.
                roles = new int[layers.Count];
                var roleTsv = result.RolesTsv.Split('\t');
                for (int li = 0; li < roles.Length && li < roleTsv.Length; li++)
                    if (int.TryParse(roleTsv[li].Trim(), out int rv) && rv >= 0 && rv <= 2) roles[li] = rv;
                for (int li = 0; li < layers.Count; li++) savedRoles[layers[li].name] = roles[li];
                SaveLayerRoles(savedRoles);

                // 面板里有图层从非排版改成了排版: 那一层取件时没成件, 要重新识别
                bool cutAdded = false;
                // Grouped mode builds parts regardless of roles, so only layer mode needs to
                // re-acquire when a layer becomes Cut in the panel.
                if (!grouped)
                {
                    for (int li = 0; li < layers.Count && li < cutUsed.Length; li++)
                        if (roles[li] == 0 && !cutUsed[li]) { cutAdded = true; break; }
                }

                // The panel asked for shaped sheets. They are collected here and sent to the panel
                // on the next pass.
                if (nestOut.acquireSheets == 1)
                {
                    var getSheets = new GetObject();
                    getSheets.SetCommandPrompt("选择要当【异形板材】的闭合曲线（可多选；选项「余料库」= 从余料库里勾选余料）");
                    getSheets.GeometryFilter = ObjectType.Curve;
                    getSheets.GeometryAttributeFilter = GeometryAttributeFilter.ClosedCurve;
                    getSheets.EnablePreSelect(false, true);
                    getSheets.SubObjectSelect = false;
                    int optRemnant = getSheets.AddOption("余料库");
                    // Choosing the option instead of picking curves takes sheets from the remnant
                    // store. Each remnant number is used at most once per run.
                    if (getSheets.GetMultiple(1, 0) == GetResult.Option && getSheets.OptionIndex() == optRemnant)
                    {
                        var picked = RemnantUi.PickForNesting();
                        var names = new List<string>();
                        int already = 0;
                        foreach (var item in picked)
                        {
                            // Remnants already used in this run are skipped and reported as
                            // already present.
                            if (sheetTags.Contains(item.No)) { already++; continue; }
                            double[] flat = RemnantUi.Flat(item);
                            if (flat.Length < 6) continue;
                            sheetPolys.Add(flat);
                            while (sheetTags.Count < sheetPolys.Count - 1) sheetTags.Add(null);
                            sheetTags.Add(item.No);
                            names.Add(item.No + " " + item.SizeText);
                        }
                        if (names.Count > 0 || already > 0)
                            RhinoApp.WriteLine(string.Format("锐角智排：从余料库调来 {0} 块余料当异形板（{1}）", names.Count, string.Join("、", names))
                                + (already > 0 ? string.Format("，{0} 块已经调过了没重复加", already) : "")
                                + string.Format("，共 {0} 块异形板材。", sheetPolys.Count));
                    }
                    else if (getSheets.CommandResult() == Result.Success && getSheets.ObjectCount > 0)
                    {
                        // Each picked closed curve is projected flat onto world XY and turned into
                        // a polygon with an area. A result of MaxValue marks a polygon with fewer
                        // than three points and is rejected.
                        var sheetCands = new List<(Curve crv, List<Point3d> pl, double area)>();
                        var proj = Transform.PlanarProjection(Plane.WorldXY);
                        for (int gi = 0; gi < getSheets.ObjectCount; gi++)
                        {
                            var gc = getSheets.Object(gi).Curve();
                            if (gc == null || !gc.IsClosed) continue;
                            var flatCrv = gc.DuplicateCurve();
                            if (flatCrv == null || !flatCrv.Transform(proj)) continue;
                            var spl = ToPolygon(flatCrv, tol);
                            if (spl.Count < 3) continue;
                            double sa = PolyAreaXY(spl);
                            if (sa > 1e-6 && sa != double.MaxValue) sheetCands.Add((flatCrv, spl, sa));
                        }
                        // 被奇数个环包住的是孔, 挂到包住它的最小环上
                        int nc = sheetCands.Count;
                        // containCount counts the larger rings that hold a ring, and parentIdx is
                        // the smallest of them. An even count makes the ring a sheet and an odd
                        // count makes it a hole. For a plate A holding hole B holding island C, A
                        // gets 0 and is a sheet, B gets 1 and is a hole of A, and C gets 2 and is
                        // its own sheet.
                        var containCount = new int[nc];
                        var parentIdx = new int[nc];
                        for (int ia = 0; ia < nc; ia++)
                        {
                            parentIdx[ia] = -1;
                            for (int ib = 0; ib < nc; ib++)
                            {
                                if (ib == ia || sheetCands[ib].area <= sheetCands[ia].area) continue;
                                if (!SheetRingInside(sheetCands[ia].crv, sheetCands[ia].pl, sheetCands[ib].crv, tol)) continue;
                                containCount[ia]++;
                                if (parentIdx[ia] < 0 || sheetCands[ib].area < sheetCands[parentIdx[ia]].area) parentIdx[ia] = ib;
                            }
                        }
                        int sheetsAdded = 0, holesCut = 0, holesKept = 0;
                        for (int ia = 0; ia < nc; ia++)
                        {
                            if (containCount[ia] % 2 != 0) continue;
                            double[] outerFlat = FlatXY(sheetCands[ia].pl);
                            var holeFlats = new List<double[]>();
                            var ringCrvs = new List<Curve> { sheetCands[ia].crv };
                            for (int ib = 0; ib < nc; ib++)
                            {
                                if (containCount[ib] % 2 != 0 && parentIdx[ib] == ia)
                                {
                                    holeFlats.Add(FlatXY(sheetCands[ib].pl));
                                    ringCrvs.Add(sheetCands[ib].crv);
                                }
                            }
                            double[] merged = outerFlat;
                            if (holeFlats.Count > 0)
                            {
                                int failedHoles, mergedHoles;
                                // Holes are merged into the outer polygon, so the sheet stays a
                                // single polygon. The two counts report which holes could and
                                // could not be merged.
                                merged = SheetKeyhole.KeyholeMerge(outerFlat, holeFlats, 0.05, out failedHoles, out mergedHoles);
                                holesCut += mergedHoles;
                                holesKept += failedHoles;
                            }
                            while (sheetRings.Count < sheetPolys.Count) sheetRings.Add(null);
                            sheetPolys.Add(merged);
                            sheetRings.Add(ringCrvs);
                            while (sheetTags.Count < sheetPolys.Count) sheetTags.Add(null);
                            sheetsAdded++;
                        }
                        RhinoApp.WriteLine(string.Format("锐角智排：已获取 {0} 块异形板材（共 {1} 块）。", sheetsAdded, sheetPolys.Count));
                        if (holesCut > 0)
                            RhinoApp.WriteLine(string.Format("锐角智排：异形板材上的 {0} 个孔已扣掉（零件不会排进孔里）。", holesCut));
                        if (holesKept > 0)
                            RhinoApp.WriteLine(string.Format("锐角智排：有 {0} 个孔没能扣掉，按实心料处理（零件可能排到孔上），请检查孔是否完整落在板材里面。", holesKept));
                    }
                    // The next pass skips the review page and reuses the remembered choices,
                    // unless a layer was changed to Cut, which needs a fresh review.
                    skipReview = !cutAdded;
                    if (cutAdded)
                        RhinoApp.WriteLine("锐角智排：排版面板里有图层改成了【排版】，零件按新的图层角色重新识别，请在复核页里确认。");
                }
                else if (nestOut.reacquire == 1)
                {
                    skipReview = false;
                    var getParts = new GetObject();
                    getParts.SetCommandPrompt("选择要排版的图形（含各图层）");
                    getParts.EnablePreSelect(false, true);
                    getParts.SubObjectSelect = false;
                    getParts.GetMultiple(1, 0);
                    if (getParts.CommandResult() == Result.Success && getParts.ObjectCount > 0)
                    {
                        sel = new List<RhinoObject>();
                        for (int gi = 0; gi < getParts.ObjectCount; gi++) sel.Add(getParts.Object(gi).Object());
                        batchOf.Clear();
                        foreach (var o in sel) if (o != null) batchOf[o.Id] = 0;
                        fileBatch = 1;
                        uiMemo.Clear();
                        reviewHasUse = false;
                    }
                }
                else
                {
                    // Neither sheets nor a reselect was requested. A result that was not applied
                    // cancels the command, and an applied one leaves the loop unless a layer was
                    // changed to Cut.
                    if (nestOut.applied == 0)
                    {
                        RhinoApp.WriteLine("锐角智排：已取消，未应用。");
                        return;
                    }
                    if (!cutAdded) break;
                    RhinoApp.WriteLine("锐角智排：排版面板里有图层从【联动/删除】改成了【排版】—— 那一层取件时没有成件，本次结果没有落图。已按新的图层角色重新识别，请在复核页确认后重新排版。");
                    skipReview = false;
                }
            }

            // Placement stage. Every index into places below is bounded by nestOut.placeCount.
            if (nestOut.placeCount <= 0)
            {
                RhinoApp.WriteLine("锐角智排：无落点可应用。");
                return;
            }

            // 非排版层的图形跟随所在的排版件
            var placedParts = parts.Where(p => roles[p.LayerSlot] == 0).ToList();
            // Only parts whose layer ended up Cut are placed. Their member ids are excluded from
            // the follower search below.
            var cutIdSet = new HashSet<Guid>(placedParts.SelectMany(p => p.CutIds));
            var followLog = new List<string> { "", "== 内部图形跟随归属 ==" };
            int nInside = 0, nFallback = 0, nOrphan = 0;
            foreach (var obj in sel)
            {
                // Each remaining selected object looks for a placed part to follow. It prefers the
                // tightest part whose outline holds its box center, then the smallest part whose
                // box holds its box, and last the part with the largest box overlap.
                if (obj == null || obj.Geometry == null || cutIdSet.Contains(obj.Id)) continue;
                int objSlot;
                int objRole = slotOfLayer.TryGetValue(obj.Attributes.LayerIndex, out objSlot) ? roles[objSlot] : 0;
                string objLayer = slotOfLayer.ContainsKey(obj.Attributes.LayerIndex) ? layers[objSlot].name : "?";
                string how = "";
                BoundingBox ob = obj.Geometry.GetBoundingBox(true);
                Point3d oc = ob.Center;
                int pick = -1;
                double fitEps = Math.Max(tol * SelectionGap, 1.0);
                int fitIdx = -1;
                double fitArea = double.MaxValue;
                int inIdx = -1;
                double inArea = double.MaxValue;
                double ow = ob.Max.X - ob.Min.X;
                double oh = ob.Max.Y - ob.Min.Y;
                double objArea = ow > 1e-9 && oh > 1e-9 ? ow * oh : Math.Max(ow, oh);
                for (int pi = 0; pi < placedParts.Count; pi++)
                {
                    var cand = placedParts[pi];
                    var cb = cand.Outline.GetBoundingBox(true);
                    bool fits = BBoxContainsXY(cb, ob, fitEps);
                    if (fits)
                    {
                        double a = (cb.Max.X - cb.Min.X) * (cb.Max.Y - cb.Min.Y);
                        if (a < fitArea) { fitArea = a; fitIdx = pi; }
                    }
                    // The center test runs only for parts whose box holds the object's center and
                    // which either hold its box or cover at least 60% of it.
                    if (oc.X < cb.Min.X || oc.X > cb.Max.X || oc.Y < cb.Min.Y || oc.Y > cb.Max.Y) continue;
                    if (!fits && (objArea <= 1e-9 || OverlapAreaXY(cb, ob) / objArea < 0.6)) continue;
                    Plane pl;
                    // A non-planar outline falls back to world XY for the containment test. A
                    // containment exception counts as not inside.
                    if (!cand.Outline.TryGetPlane(out pl, Math.Max(tol * SelectionGap, 0.5))) pl = Plane.WorldXY;
                    bool inside = false;
                    try { inside = cand.Outline.Contains(oc, pl, tol) == PointContainment.Inside; }
                    catch { }
                    if (inside)
                    {
                        double a = PolyAreaXY(cand.Poly);
                        if (a < inArea) { inArea = a; inIdx = pi; }
                    }
                }
                if (inIdx >= 0)
                {
                    pick = inIdx;
                    how = "中心在轮廓内(取最贴身的件)";
                    nInside++;
                }
                else if (fitIdx >= 0)
                {
                    pick = fitIdx;
                    how = "装得下(取最小件)";
                    nInside++;
                }
                else
                {
                    double maxOv = 0;
                    int maxIdx = -1;
                    for (int pi = 0; pi < placedParts.Count; pi++)
                    {
                        double ov = OverlapAreaXY(placedParts[pi].Outline.GetBoundingBox(true), ob);
                        if (ov > maxOv) { maxOv = ov; maxIdx = pi; }
                    }
                    if (maxIdx >= 0)
                    {
                        pick = maxIdx;
                        how = string.Format("回落·重叠最大 {0:F0}", maxOv);
                        nFallback++;
                    }
                }
                NestPart owner = pick >= 0 ? placedParts[pick] : null;
                if (owner != null)
                {
                    // Objects on Delete layers are recorded as parts to delete, and all other
                    // followers as riders. The index from parts is used only for the log line.
                    if (objRole == 2) owner.DelIds.Add(obj.Id);
                    else owner.RideIds.Add(obj.Id);
                    int partIdx = parts.IndexOf(owner);
                    var ownBox = owner.Outline.GetBoundingBox(true);
                    followLog.Add(string.Format("  ✓ 图层[{0}] 角色={1} 中心({2:F1},{3:F1}) 尺寸({4:F1}×{5:F1}) → 件{6:D2}(盒 {7:F1}×{8:F1})  [{9}]",
                        objLayer, RoleName(objRole), oc.X, oc.Y, ow, oh, partIdx,
                        ownBox.Max.X - ownBox.Min.X, ownBox.Max.Y - ownBox.Min.Y, how));
                }
                else
                {
                    nOrphan++;
                    followLog.Add(string.Format("  ❌ 无归属(留在原地)：图层[{0}] 角色={1} 中心({2:F1},{3:F1}) —— 没有包围盒相交的排版件", objLayer, RoleName(objRole), oc.X, oc.Y));
                }
            }
            followLog.Add(string.Format("  归属统计：轮廓内 {0} · 回落最近 {1} · 无归属 {2}", nInside, nFallback, nOrphan));
            AppendAcquireLog(followLog);
            MirrorLogsNow("锐角智排落图");
            if (nOrphan > 0)
                RhinoApp.WriteLine(string.Format("锐角智排：{0} 个内部图形找不到可跟随的件，留在原地(详见 nest_acquire.log)。", nOrphan));

            // The box of all parts fixes the default placement origin.
            var allBox = BoundingBox.Empty;
            foreach (var p in parts) allBox.Union(p.Outline.GetBoundingBox(true));
            // Per-sheet sizes come in [w0,h0,w1,h1,...] pairs. A missing or non-positive entry
            // falls back to the panel's default sheet size.
            Func<int, double> sheetW = s =>
            {
                double v = s * 2 + 1 < outSheetSizes.Length ? outSheetSizes[s * 2] : 0;
                return v > 0 ? v : nestOut.sheetW;
            };
            Func<int, double> sheetH = s =>
            {
                double v = s * 2 + 1 < outSheetSizes.Length ? outSheetSizes[s * 2 + 1] : 0;
                return v > 0 ? v : nestOut.sheetH;
            };
            int maxSheet = 0;
            // The count covers the panel's sheet total and the highest sheet index used by any
            // placement, and is never below 1.
            for (int pi = 0; pi < nestOut.placeCount; pi++) maxSheet = Math.Max(maxSheet, places[pi].sheet);
            int sheetCount = Math.Max(Math.Max(nestOut.sheetsUsed, maxSheet + 1), 1);
            double maxH = 0;
            for (int si = 0; si < sheetCount; si++) maxH = Math.Max(maxH, sheetH(si));
            double maxW = 0;
            for (int si = 0; si < sheetCount; si++) maxW = Math.Max(maxW, sheetW(si));

            // 默认落在原图形正下方
            double originX = allBox.Min.X;
            // By default the grid starts at the originals' left edge, and its tallest sheet ends
            // SelectionGap below them. With allBox.Min.Y = 0 and maxH = 1220, originY is -1320, so
            // that sheet spans -1320 to -100.
            double originY = allBox.Min.Y - SelectionGap - maxH;
            if (nestOut.manualPlace != 0)
            {
                var getPt = new GetPoint();
                getPt.SetCommandPrompt("指定排版结果放置点（回车用默认位置：原图形正下方）");
                getPt.AcceptNothing(true);
                if (getPt.Get() == GetResult.Point)
                {
                    Point3d at = getPt.Point();
                    originX = at.X;
                    originY = at.Y;
                    RhinoApp.WriteLine(string.Format("锐角智排：排版结果落在 ({0:F1}, {1:F1})。", at.X, at.Y));
                }
                else
                {
                    RhinoApp.WriteLine("锐角智排：未指定放置点，按默认位置（原图形正下方）落图。");
                }
            }

            // Sheets are laid out on a grid with cells of the largest sheet size plus the gap.
            // Order 0 fills rows first: with 3 columns, sheet 4 lands at column 1, row 1. Other
            // orders fill columns first. Rows go downward.
            var sheetX = new double[sheetCount];
            var sheetY = new double[sheetCount];
            int cols = Math.Max(1, nestOut.sheetCols);
            int rows = Math.Max(1, nestOut.sheetRows);
            double stepX = maxW + nestOut.sheetGap;
            double stepY = maxH + nestOut.sheetGap;
            for (int si = 0; si < sheetCount; si++)
            {
                int row, col;
                if (nestOut.sheetOrder == 0)
                {
                    col = si % cols;
                    row = si / cols;
                }
                else
                {
                    row = si % rows;
                    col = si / rows;
                }
                sheetX[si] = originX + col * stepX;
                sheetY[si] = originY - row * stepY;
            }

            doc.Objects.UnselectAll();
            var placedSet = new HashSet<NestPart>();
            var newIds = new List<Guid>();
            var extent = BoundingBox.Empty;
            int placedCount = 0;
            int vanished = 0;
            for (int pi = 0; pi < nestOut.placeCount; pi++)
            {
                var pl = places[pi];
                if (pl.shapeIndex < 0 || pl.shapeIndex >= partCount) continue;
                var part = parts[pl.shapeIndex];
                if (roles[part.LayerSlot] != 0) continue;
                // A negative bw marks a mirrored placement. The mirror negates Y, and the rotation
                // then turns the result about the origin, so the composed transform applies the
                // mirror first.
                bool mirrored = pl.bw < 0;
                double rad = pl.rotationDeg * Math.PI / 180.0;
                Transform mirror = mirrored ? Transform.Mirror(new Plane(Point3d.Origin, Vector3d.YAxis)) : Transform.Identity;
                Transform rotate = Transform.Rotation(rad, Vector3d.ZAxis, Point3d.Origin) * mirror;
                var moved = part.Outline.DuplicateCurve();
                moved.Transform(rotate);
                var mb = moved.GetBoundingBox(true);
                int sheet = pl.sheet >= 0 && pl.sheet < sheetCount ? pl.sheet : 0;
                double tx = sheetX[sheet] + pl.x;
                double ty = sheetY[sheet] + pl.y;
                // The translation moves the rotated outline's box corner to the sheet origin plus
                // (x, y), so the placement coordinates are box-corner offsets within the sheet.
                Transform xform = Transform.Translation(new Vector3d(tx - mb.Min.X, ty - mb.Min.Y, 0)) * rotate;
                bool anyMoved = false;
                var copies = new List<Guid>();
                foreach (var member in part.CopyMembers)
                {
                    // Transform is called without deleting the original, so it returns a new copy.
                    // Guid.Empty means no copy. A member that no longer exists in the document is
                    // counted as vanished.
                    Guid nid = doc.Objects.Transform(member, xform, false);
                    if (nid != Guid.Empty)
                    {
                        newIds.Add(nid);
                        copies.Add(nid);
                        anyMoved = true;
                        var nobj = doc.Objects.Find(nid);
                        if (nobj != null) extent.Union(nobj.Geometry.GetBoundingBox(false));
                    }
                    else if (doc.Objects.Find(member) == null)
                    {
                        vanished++;
                    }
                }
                // Several copies from one part are grouped, so they stay together when the user
                // moves them.
                if (copies.Count > 1)
                {
                    int gidx = doc.Groups.Add(string.Format("排版件_{0:D2}_板{1}_{2}", pl.shapeIndex, sheet + 1, doc.Groups.Count + 1));
                    if (gidx >= 0) doc.Groups.AddToGroup(gidx, copies);
                }
                if (anyMoved)
                {
                    placedSet.Add(part);
                    placedCount++;
                }
            }
            if (vanished > 0)
                RhinoApp.WriteLine(string.Format("锐角智排：有 {0} 个原图形在排版期间已从文档里消失(被删或被撤销)，这部分没能搬过去。", vanished));
            // In move mode only parts that produced at least one copy have their members deleted.
            // A part whose copies all failed keeps its originals.
            if (nestOut.copyMode != 0)
            {
                RhinoApp.WriteLine(string.Format("锐角智排：复制排版 —— 原来的 {0} 个图形留在原地未改动。", placedSet.Count));
            }
            else
            {
                foreach (var part in placedSet)
                    foreach (var member in part.AllMembers)
                        doc.Objects.Delete(member, true);
            }
            foreach (var nid in newIds) doc.Objects.Select(nid, true);

            if (nestOut.createFrame != 0)
            {
                // The color value is unpacked with red in the lowest byte, then green, then blue.
                // A positive frame width also sets the plot weight.
                Func<uint, ObjectAttributes> frameAttrOf = cref =>
                {
                    var fa = doc.CreateDefaultAttributes();
                    fa.ColorSource = ObjectColorSource.ColorFromObject;
                    fa.ObjectColor = System.Drawing.Color.FromArgb((int)(cref & 255), (int)((cref >> 8) & 255), (int)((cref >> 16) & 255));
                    if (nestOut.frameWidthMm > 0)
                    {
                        fa.PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject;
                        fa.PlotWeight = nestOut.frameWidthMm;
                    }
                    return fa;
                };
                var frameAttr = frameAttrOf(nestOut.frameColor);
                // A zero duplicate-frame color falls back to a fixed built-in value.
                var dupAttr = frameAttrOf(nestOut.dupFrameColor != 0u ? nestOut.dupFrameColor : 3973120u);

                // Measures a flat XY array and keeps the given ring curves. Without curves it
                // builds a closed polyline from the array. Arrays with fewer than three points
                // give null.
                Func<double[], List<Curve>, string, SheetFrameSrc> mkFrame = (sp, crvs, tag) =>
                {
                    if (sp == null || sp.Length < 6) return null;
                    double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                    for (int vi = 0; vi + 1 < sp.Length; vi += 2)
                    {
                        minX = Math.Min(minX, sp[vi]);
                        maxX = Math.Max(maxX, sp[vi]);
                        minY = Math.Min(minY, sp[vi + 1]);
                        maxY = Math.Max(maxY, sp[vi + 1]);
                    }
                    if (crvs == null || crvs.Count == 0)
                    {
                        var pts = new List<Point3d>(sp.Length / 2 + 1);
                        for (int vi = 0; vi + 1 < sp.Length; vi += 2) pts.Add(new Point3d(sp[vi], sp[vi + 1], 0));
                        pts.Add(pts[0]);
                        crvs = new List<Curve> { new PolylineCurve(pts) };
                    }
                    return new SheetFrameSrc { Crvs = crvs, MinX = minX, MinY = minY, W = maxX - minX, H = maxY - minY, Tag = tag };
                };
                Func<List<Point3d>, Curve> polyCrv = ring =>
                {
                    if (ring == null || ring.Count < 3) return null;
                    var pts = new List<Point3d>(ring.Count + 1);
                    foreach (var rp in ring) pts.Add(new Point3d(rp.X, rp.Y, 0));
                    if (pts[0].DistanceTo(pts[pts.Count - 1]) > 1e-6) pts.Add(pts[0]);
                    return new PolylineCurve(pts);
                };
                var acqFrame = new Dictionary<int, SheetFrameSrc>();
                // k is the panel's sheet index. It is mapped through sheetSentIdx to the source
                // sheet. Results, including null, are cached, so pool and frames share object
                // identities.
                Func<int, SheetFrameSrc> sheetFrameOf = k =>
                {
                    SheetFrameSrc fr;
                    if (acqFrame.TryGetValue(k, out fr)) return fr;
                    int src = k >= 0 && k < sheetSentIdx.Count ? sheetSentIdx[k] : -1;
                    fr = src >= 0 && src < sheetPolys.Count
                        ? mkFrame(sheetPolys[src], src < sheetRings.Count ? sheetRings[src] : null, src < sheetTags.Count ? sheetTags[src] : null)
                        : null;
                    acqFrame[k] = fr;
                    return fr;
                };
                var partFrame = new Dictionary<int, SheetFrameSrc>();
                // A part used as a sheet is drawn from its polygon and hole polygons. Cached by
                // part index like the sheet frames.
                Func<int, SheetFrameSrc> partFrameOf = k =>
                {
                    SheetFrameSrc fr;
                    if (partFrame.TryGetValue(k, out fr)) return fr;
                    fr = null;
                    if (k >= 0 && k < parts.Count && parts[k].Poly != null && parts[k].Poly.Count >= 3)
                    {
                        double[] flat = FlatXY(parts[k].Poly);
                        var crvs = new List<Curve>();
                        var oc = polyCrv(parts[k].Poly);
                        if (oc != null) crvs.Add(oc);
                        if (parts[k].Holes != null)
                        {
                            foreach (var hole in parts[k].Holes)
                            {
                                var hc = polyCrv(hole);
                                if (hc != null) crvs.Add(hc);
                            }
                        }
                        fr = mkFrame(flat, crvs, null);
                    }
                    partFrame[k] = fr;
                    return fr;
                };

                // Candidates for matching by size: every sent sheet, plus each part used as a
                // sheet that is not already in the pool.
                var pool = new List<SheetFrameSrc>();
                for (int k = 0; k < sheetSentIdx.Count; k++)
                {
                    var fr = sheetFrameOf(k);
                    if (fr != null) pool.Add(fr);
                }
                foreach (int k in partsAsSheet)
                {
                    var fr = partFrameOf(k);
                    if (fr != null && !pool.Contains(fr)) pool.Add(fr);
                }

                // 先按面板回传的料号认板, 认不出的再按尺寸认
                var frames = new SheetFrameSrc[sheetCount];
                // sheetSource -1 marks a plain rectangular sheet, values of 1000000 or more name
                // the part index plus 1000000, and smaller non-negative values name a sent sheet.
                // A missing entry becomes -2, so the sheet goes to size matching.
                var plainSheet = new bool[sheetCount];
                var usedFrames = new HashSet<SheetFrameSrc>();
                int byTag = 0, bySize = 0, sizeOff = 0;
                for (int si = 0; si < sheetCount; si++)
                {
                    int src = si < sheetSource.Length ? sheetSource[si] : -2;
                    if (src == -1)
                    {
                        plainSheet[si] = true;
                        byTag++;
                        continue;
                    }
                    SheetFrameSrc fr = null;
                    if (src >= 1000000) fr = partFrameOf(src - 1000000);
                    else if (src >= 0) fr = sheetFrameOf(src);
                    if (fr == null) continue;
                    frames[si] = fr;
                    usedFrames.Add(fr);
                    byTag++;
                    // The matched sheet is kept even when it differs from the panel's sheet size
                    // by 1 or more. Such sheets are only counted for the message.
                    if (Math.Abs(fr.W - sheetW(si)) >= 1 || Math.Abs(fr.H - sheetH(si)) >= 1) sizeOff++;
                }
                // Unmatched sheets take a pool frame within 1 unit in both width and height. An
                // unused frame is preferred. If every match is already used, the first one is
                // reused.
                for (int si = 0; si < sheetCount; si++)
                {
                    if (plainSheet[si] || frames[si] != null) continue;
                    double w = sheetW(si), h = sheetH(si);
                    SheetFrameSrc firstFit = null, freeFit = null;
                    foreach (var fr in pool)
                    {
                        if (Math.Abs(fr.W - w) >= 1 || Math.Abs(fr.H - h) >= 1) continue;
                        if (firstFit == null) firstFit = fr;
                        if (!usedFrames.Contains(fr)) { freeFit = fr; break; }
                    }
                    var chosenFrame = freeFit ?? firstFit;
                    if (chosenFrame != null)
                    {
                        frames[si] = chosenFrame;
                        usedFrames.Add(chosenFrame);
                        bySize++;
                    }
                }
                if (sheetPolys.Count > 0 || partsAsSheet.Length != 0)
                    RhinoApp.WriteLine(string.Format("锐角智排：板框认料 —— 按面板回传的料号 {0} 版，按尺寸认 {1} 版", byTag, bySize)
                        + (sizeOff > 0 ? string.Format("（有 {0} 版料号所指的料与板尺寸差 1mm 以上，照料号画）", sizeOff) : "") + "。");

                // Each sheet gets either its matched frame or a plain rectangle. Repeated layouts
                // use the duplicate color and get a repeat mark above the sheet.
                for (int si = 0; si < sheetCount; si++)
                {
                    double w = sheetW(si), h = sheetH(si);
                    int repeat = si < sheetRepeat.Length && sheetRepeat[si] > 0 ? sheetRepeat[si] : 1;
                    var attr = repeat > 1 ? dupAttr : frameAttr;
                    var fr = frames[si];
                    if (fr != null)
                    {
                        foreach (var fc in fr.Crvs)
                        {
                            if (fc == null) continue;
                            var dup = fc.DuplicateCurve();
                            // The frame is shifted so that its box corner lands on the sheet
                            // origin, matching how parts were placed.
                            if (dup != null && dup.Translate(sheetX[si] - fr.MinX, sheetY[si] - fr.MinY, 0) && doc.Objects.AddCurve(dup, attr) != Guid.Empty)
                                extent.Union(dup.GetBoundingBox(false));
                        }
                        string tag = fr.Tag;
                        if (!string.IsNullOrEmpty(tag))
                        {
                            doc.Objects.AddTextDot(new TextDot("余料 " + tag, new Point3d(sheetX[si], sheetY[si] + h + 20, 0)), attr);
                            RhinoApp.WriteLine(string.Format("锐角智排：第 {0} 版用的是余料 {1}（用完请到「余料库」里删掉）。", si + 1, tag));
                        }
                    }
                    else
                    {
                        var rect = new Rectangle3d(new Plane(new Point3d(sheetX[si], sheetY[si], 0), Vector3d.ZAxis), w, h);
                        var rc = rect.ToNurbsCurve();
                        if (rc != null)
                        {
                            doc.Objects.AddCurve(rc, attr);
                            extent.Union(rc.GetBoundingBox(false));
                        }
                    }
                    if (repeat > 1)
                    {
                        var dot = new TextDot(string.Format("×{0} 张", repeat), new Point3d(sheetX[si] + w * 0.5, sheetY[si] + h + 20, 0));
                        doc.Objects.AddTextDot(dot, dupAttr);
                    }
                }
            }

            if (nestOut.addLegend != 0)
            {
                // 每块板实际用到的高度
                var usedTop = new double[Math.Max(1, sheetCount)];
                // Tracks how far up each sheet placements reach, so the legend can report the
                // length actually used.
                for (int pi = 0; pi < nestOut.placeCount && pi < places.Length; pi++)
                {
                    var pl = places[pi];
                    if (pl.sheet < 0 || pl.sheet >= sheetCount) continue;
                    double top = pl.y + pl.bh;
                    if (top > usedTop[pl.sheet]) usedTop[pl.sheet] = top;
                }
                var legendAttr = doc.CreateDefaultAttributes();
                legendAttr.ColorSource = ObjectColorSource.ColorFromObject;
                legendAttr.ObjectColor = System.Drawing.Color.FromArgb((int)(nestOut.frameColor & 255), (int)((nestOut.frameColor >> 8) & 255), (int)((nestOut.frameColor >> 16) & 255));
                int legends = 0;
                for (int si = 0; si < sheetCount; si++)
                {
                    double w = sheetW(si), h = sheetH(si);
                    if (w <= 0 || h <= 0) continue;
                    int repeat = si < sheetRepeat.Length && sheetRepeat[si] > 0 ? sheetRepeat[si] : 1;
                    // A top of 0.5 or less counts as unused and reports the full height. Otherwise
                    // the margin is added and capped at the height: h 2440, top 1500 and margin 10
                    // give 1510.
                    double usedLen = usedTop[si] > 0.5 ? Math.Min(h, usedTop[si] + nestOut.margin) : h;
                    // The text height is h/300, kept between 0.8 and 8. A 1220 sheet gives about
                    // 4.07, and a 3000 sheet gives 8.
                    double textH = Math.Max(0.8, Math.Min(8.0, h / 300.0));
                    Plane tp = Plane.WorldXY;
                    tp.Origin = new Point3d(sheetX[si] + w * 0.5, sheetY[si] - textH * 0.5, 0);
                    var text = new TextEntity
                    {
                        PlainText = string.Format("{0:F0}mm × {1:F0}mm × {2}块", w, usedLen, repeat),
                        Plane = tp,
                        TextHeight = textH,
                        Justification = TextJustification.TopCenter
                    };
                    if (doc.Objects.AddText(text, legendAttr) != Guid.Empty)
                    {
                        legends++;
                        extent.Union(text.GetBoundingBox(true));
                    }
                }
                RhinoApp.WriteLine(string.Format("锐角智排：已在 {0} 块板下方标注图例（宽 × 用料长 × 块数）。", legends));
            }

            // Zooms to everything added, padded by 5% of the diagonal plus 1. A viewport error is
            // ignored, since it does not affect the result.
            if (extent.IsValid && doc.Views.ActiveView != null)
            {
                try
                {
                    RhinoViewport vp = doc.Views.ActiveView.ActiveViewport;
                    var zoomBox = extent;
                    zoomBox.Inflate(extent.Diagonal.Length * 0.05 + 1);
                    vp.ZoomBoundingBox(zoomBox);
                }
                catch { }
            }
            doc.Views.Redraw();

            // Each layout counts its repeat total, so repeated layouts raise the material count
            // above the layout count.
            long stock = 0;
            for (int si = 0; si < sheetCount; si++) stock += si < sheetRepeat.Length && sheetRepeat[si] > 0 ? sheetRepeat[si] : 1;
            if (stock > sheetCount)
            {
                RhinoApp.WriteLine(string.Format("锐角智排完成：排入 {0} 件（{1} 种），", placedCount, placedSet.Count)
                    + string.Format("{0} 个版面 → 实际要开 {1} 张料（重复的版已在图上标 ×N 张）。", sheetCount, stock));
                return;
            }
            RhinoApp.WriteLine(string.Format("锐角智排完成：排入 {0} 件（{1} 种），用板 {2} 张。", placedCount, placedSet.Count, sheetCount));
        }

        /// <summary>
        /// Falls back to a generated name when the index has no layer or the lookup throws, so
        /// grouping never fails on a layer index.
        /// </summary>
        static string SafeLayerName(RhinoDoc doc, int idx)
        {
            try
            {
                var layer = doc.Layers[idx];
                return layer != null ? layer.Name : "图层" + idx;
            }
            catch { return "图层" + idx; }
        }

        /// <summary>成环用的图层池: 排版层共用同一个池(同为排版的图层之间不隔离), 其余图层各自一池。</summary>
        static int[] NestPools(List<(int idx, string name, int curves)> layers, Dictionary<string, int> roles)
        {
            // Layers without a saved role count as Cut. With roles [Cut, Keep, Cut], the pools are
            // [0, 1, 0].
            var pool = new int[layers.Count];
            int primary = -1;
            for (int i = 0; i < layers.Count; i++)
            {
                pool[i] = i;
                if (!roles.TryGetValue(layers[i].name, out int r)) r = 0;
                if (r == 0) { if (primary < 0) primary = i; pool[i] = primary; }   // 所有排版层共用第一个排版层的池
            }
            return pool;
        }

        /// <summary>各图层是否是「排版」层。</summary>
        static bool[] CutMask(List<(int idx, string name, int curves)> layers, Dictionary<string, int> roles)
        {
            // A layer without a saved role counts as Cut, the same default NestPools uses.
            var cut = new bool[layers.Count];
            for (int i = 0; i < layers.Count; i++)
            {
                if (!roles.TryGetValue(layers[i].name, out int r)) r = 0;
                cut[i] = r == 0;
            }
            return cut;
        }

        /// <summary>件的稳定身份键: 成员图形 ID(排序) + 外轮廓包围盒。</summary>
        static string PartKey(NestPart p)
        {
            // Ids are sorted so that member order does not affect the key. The box is printed with
            // invariant culture at three decimals, so the key does not depend on the locale. Hole
            // members added by DetectHoles are part of the key as well.
            var ids = p.CutIds.Select(g => g.ToString("N")).ToList();
            ids.Sort(StringComparer.Ordinal);
            var bb = p.Outline.GetBoundingBox(true);
            var ci = CultureInfo.InvariantCulture;
            return string.Join(",", ids) + "|" + bb.Min.X.ToString("F3", ci) + "," + bb.Min.Y.ToString("F3", ci) + ","
                   + bb.Max.X.ToString("F3", ci) + "," + bb.Max.Y.ToString("F3", ci);
        }

        /// <summary>成员图形里最多的图层槽; 一个都查不到时用 fallback。</summary>
        static int MajoritySlot(IEnumerable<Guid> ids, Dictionary<Guid, int> slotById, int fallback)
        {
            // The sorted keys together with the strict comparison make ties go to the lowest slot.
            // With no known ids the fallback is returned.
            var votes = new SortedDictionary<int, int>();
            foreach (var id in ids)
            {
                if (!slotById.TryGetValue(id, out int s)) continue;
                votes[s] = (votes.TryGetValue(s, out int n) ? n : 0) + 1;
            }
            int best = fallback, bestVotes = 0;
            foreach (var kv in votes)
            {
                if (kv.Value > bestVotes) { bestVotes = kv.Value; best = kv.Key; }
            }
            return best;
        }

        /// <summary>被 joined 包围盒装下的候选对象里, keyOf 取值最多的那个。</summary>
        static int MajorityInside(Curve joined, IList<RhinoObject> cands, BoundingBox[] candBox, Func<Guid, int> keyOf, int fallback, double eps)
        {
            // Only candidates whose boxes lie within the joined curve's box, widened by eps, vote.
            // A key below 0 means unknown and is ignored. Ties go to the lowest key.
            if (joined == null || cands == null || cands.Count == 0) return fallback;
            var jb = joined.GetBoundingBox(true);
            var votes = new SortedDictionary<int, int>();
            for (int i = 0; i < cands.Count; i++)
            {
                if (!BBoxContainsXY(jb, candBox[i], eps)) continue;
                int key = keyOf(cands[i].Id);
                if (key < 0) continue;
                votes[key] = (votes.TryGetValue(key, out int n) ? n : 0) + 1;
            }
            int best = fallback, bestVotes = 0;
            foreach (var kv in votes)
            {
                if (kv.Value > bestVotes) { bestVotes = kv.Value; best = kv.Key; }
            }
            return best;
        }

        /// <summary>
        /// Any value other than 1 or 2 is reported as Cut, matching the default role 0.
        /// </summary>
        static string RoleName(int r)
        {
            switch (r)
            {
                case 2: return "删除";
                case 1: return "保留/Attach";
            }
            return "排版/Cut";
        }

        static bool BoundingBoxOverlapXY(BoundingBox a, BoundingBox b)
        {
            return a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y;
        }

        /// <summary>
        /// Inclusive test, so an inner box that reaches up to eps past the outer one on any side
        /// still counts as contained.
        /// </summary>
        static bool BBoxContainsXY(BoundingBox outer, BoundingBox inner, double eps)
        {
            return inner.Min.X >= outer.Min.X - eps && inner.Max.X <= outer.Max.X + eps
                && inner.Min.Y >= outer.Min.Y - eps && inner.Max.Y <= outer.Max.Y + eps;
        }

        /// <summary>两个包围盒在 XY 上的重叠面积; 退化成线段时返回重叠长度。</summary>
        static double OverlapAreaXY(BoundingBox a, BoundingBox b)
        {
            // Two 10×10 boxes offset by 5 in X overlap 5×10 = 50. Boxes that only touch along an
            // edge give that edge's length, and boxes that touch at a corner give 0.
            double w = Math.Min(a.Max.X, b.Max.X) - Math.Max(a.Min.X, b.Min.X);
            double h = Math.Min(a.Max.Y, b.Max.Y) - Math.Max(a.Min.Y, b.Min.Y);
            if (w < 0 || h < 0) return 0;
            if (w == 0 && h == 0) return 0;
            if (w == 0) return h;
            if (h == 0) return w;
            return w * h;
        }

        /// <summary>
        /// Points are laid out as X0, Y0, X1, Y1, with Z dropped.
        /// </summary>
        static double[] FlatXY(List<Point3d> pl)
        {
            var flat = new double[pl.Count * 2];
            for (int i = 0; i < pl.Count; i++)
            {
                flat[i * 2] = pl[i].X;
                flat[i * 2 + 1] = pl[i].Y;
            }
            return flat;
        }

        /// <summary>异形板的一个环是否完整落在另一个环里面(不相交, 抽样点在内)。</summary>
        static bool SheetRingInside(Curve inner, List<Point3d> innerPl, Curve outer, double tol)
        {
            // Uses a box check first, then rejects any crossing, and then samples about seven
            // polygon points. The first sample that is clearly inside or clearly outside decides.
            // Samples lying on the outer ring are skipped, and if every sample lies on it the
            // result is false.
            var ib = inner.GetBoundingBox(true);
            var ob = outer.GetBoundingBox(true);
            if (ib.Min.X < ob.Min.X - tol || ib.Min.Y < ob.Min.Y - tol || ib.Max.X > ob.Max.X + tol || ib.Max.Y > ob.Max.Y + tol)
                return false;
            try
            {
                var x = Intersection.CurveCurve(inner, outer, tol, tol);
                if (x != null && x.Count > 0) return false;
            }
            catch { return false; }
            int step = Math.Max(1, innerPl.Count / 7);
            for (int i = 0; i < innerPl.Count; i += step)
            {
                var pc = outer.Contains(new Point3d(innerPl[i].X, innerPl[i].Y, 0), Plane.WorldXY, tol);
                if (pc == PointContainment.Inside) return true;
                if (pc == PointContainment.Outside) return false;
            }
            return false;
        }

        /// <summary>
        /// Shoelace sum over the closed polygon, so a unit square gives 1 whatever its winding.
        /// Fewer than three points return MaxValue, which callers treat as invalid.
        /// </summary>
        static double PolyAreaXY(List<Point3d> poly)
        {
            if (poly == null || poly.Count < 3) return double.MaxValue;
            double sum = 0;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                sum += poly[j].X * poly[i].Y - poly[i].X * poly[j].Y;
            return Math.Abs(sum) * 0.5;
        }

        /// <summary>首尾间隙不超过 gapTol 时把开放曲线补成闭合(先 MakeClosed, 不行再补一段直线)。</summary>
        static bool TryCloseGap(Curve c, double gapTol, out Curve closed, out double gap, out string how, out Point3d bridgeA, out Point3d bridgeB)
        {
            // The bridge endpoints are set before either closing attempt. A 0.3 gap under a limit
            // of 1 first tries MakeClosed on a copy. If that fails, it appends a straight segment
            // from the end back to the start. Any exception returns false.
            closed = null;
            gap = 0;
            how = "";
            bridgeA = Point3d.Unset;
            bridgeB = Point3d.Unset;
            try
            {
                Point3d a = c.PointAtStart;
                Point3d b = c.PointAtEnd;
                gap = a.DistanceTo(b);
                if (gapTol <= 0) return false;
                if (gap > gapTol) return false;
                bridgeA = a;
                bridgeB = b;
                var dup = c.DuplicateCurve();
                if (dup != null && dup.MakeClosed(gapTol) && dup.IsClosed)
                {
                    closed = dup;
                    how = "MakeClosed";
                    return true;
                }
                var pc = new PolyCurve();
                pc.Append(c);
                pc.Append(new Line(b, a));
                if (pc.IsClosed)
                {
                    closed = pc;
                    how = "补直线段";
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>曲线是否平到可以当平面轮廓用: 到最佳拟合平面的起伏不超过 max(tol×100, 0.5)。</summary>
        static bool IsPlanarEnough(Curve c, double tol, out double dev)
        {
            // dev stays 0 when the curve passes the strict planarity test. Otherwise the deviation
            // is measured from a plane fitted to its polygon. Tol 0.001 allows 0.5 and tol 0.01
            // allows 1.0.
            dev = 0;
            try
            {
                if (c.IsPlanar(tol)) return true;
                var pts = ToPolygon(c, tol);
                if (pts == null || pts.Count < 3) return false;
                Plane fit;
                if (Plane.FitPlaneToPoints(pts, out fit) != PlaneFitResult.Success) return false;
                foreach (var pt in pts) dev = Math.Max(dev, Math.Abs(fit.DistanceTo(pt)));
                double limit = Math.Max(tol * SelectionGap, 0.5);
                return dev <= limit;
            }
            catch { return false; }
        }

        /// <summary>
        /// Non-planarity is reported before the gap, because IsPlanarEnough also turns curves away.
        /// The break point shown is the curve's start point.
        /// </summary>
        static string ExplainOpen(Curve c, double gapTol, double tol)
        {
            try
            {
                double len = c.GetLength();
                double dev;
                if (!IsPlanarEnough(c, tol, out dev))
                {
                    var bb = c.GetBoundingBox(true);
                    double dz = bb.Max.Z - bb.Min.Z;
                    return string.Format("曲线不共面：到最佳拟合平面起伏 {0:G4}，Z 向跨度 {1:G4}(长度 {2:G6})", dev, dz, len);
                }
                double gap = c.PointAtStart.DistanceTo(c.PointAtEnd);
                Point3d ps = c.PointAtStart;
                string where = string.Format("断口约在 ({0:F2}, {1:F2})", ps.X, ps.Y);
                if (gap > gapTol)
                    return string.Format("首尾间隙 {0:G4} 超过自动连接上限 {1:G4}(长度 {2:G6})，{3}", gap, gapTol, len, where);
                return string.Format("首尾间隙 {0:G4} 在上限内但闭合失败(长度 {1:G6})，{2}", gap, len, where);
            }
            catch { return "无法分析该曲线"; }
        }

        /// <summary>
        /// Does nothing unless diagnostics are on. Older copies are rotated first, then the file is
        /// rewritten with a timestamp header. Write errors are swallowed.
        /// </summary>
        static void WriteAcquireLog(List<string> lines)
        {
            if (!AcuteDiag.Enabled) return;
            try
            {
                Directory.CreateDirectory(@"C:\Acute\Rhino\ri");
                RotateAcquireLogs(5);
                var all = new List<string> { "===== 锐角智排 · 获取图形诊断 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " =====" };
                all.AddRange(lines);
                File.WriteAllLines(AcqLogPath, all, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>日志轮转: 最旧的一份删掉, 其余依次后移一位, 原文件 → .1。</summary>
        static void RotateAcquireLogs(int keep)
        {
            // With keep = 5, copy 5 is deleted, 4 moves to 5 and so on down to 1, and the current
            // file becomes copy 1. The numbered names are made by cutting the four-character
            // extension.
            try
            {
                Func<int, string> f = k => AcqLogPath.Substring(0, AcqLogPath.Length - 4) + "." + k + ".log";
                var old = f(keep); if (File.Exists(old)) File.Delete(old);
                for (int i = keep - 1; i >= 1; i--) { var a = f(i); if (File.Exists(a)) File.Move(a, f(i + 1)); }
                if (File.Exists(AcqLogPath)) File.Move(AcqLogPath, f(1));
            }
            catch { }
        }

        /// <summary>从选区里的文字识别每个件的数量(「数量：N」「N块」等), 没识别到的为 0。</summary>
        static int[] DetectPartQty(RhinoDoc doc, List<RhinoObject> selected, List<NestPart> parts, bool[] cutUsed)
        {
            // Returns one quantity per part, with 0 where nothing was found. Only Cut-layer parts
            // are offered labels, and parts on slots outside the mask are offered them too.
            var qty = new int[parts.Count];
            var log = new List<string> { "", "---- 识别数量 ----" };
            List<NestQty.TextRec> texts;
            try { texts = NestQty.CollectTexts(doc, selected); }
            catch (Exception ex)
            {
                texts = new List<NestQty.TextRec>();
                log.Add("  读文字异常：" + ex.Message);
            }
            var pick = new List<int>();
            for (int r = 0; r < parts.Count; r++)
            {
                int s = parts[r].LayerSlot;
                if (s < 0 || s >= cutUsed.Length || cutUsed[s]) pick.Add(r);
            }
            int multi;
            var labels = NestQty.CollectQtyLabels(texts, out multi);
            int unattached = labels.Count;
            int insideCount = 0;
            var srcNote = new string[parts.Count];
            if (labels.Count > 0 && pick.Count > 0)
            {
                var bbs = pick.Select(i => parts[i].Outline.GetBoundingBox(true)).ToList();
                var boxes = bbs.Select(b => NestQty.Box.Of(b)).ToList();
                // 包围盒里还装着更小件的件, 不认写在里面的文字
                var container = new bool[pick.Count];
                // A part whose box holds the center of a smaller part's box is marked as a
                // container and never takes a label that sits inside it. This keeps a plate's
                // label from being claimed by a hole, and the other way round.
                for (int y = 0; y < pick.Count; y++)
                {
                    double area = (bbs[y].Max.X - bbs[y].Min.X) * (bbs[y].Max.Y - bbs[y].Min.Y);
                    for (int o = 0; o < pick.Count && !container[y]; o++)
                    {
                        if (y == o) continue;
                        var oc = bbs[o].Center;
                        if ((bbs[o].Max.X - bbs[o].Min.X) * (bbs[o].Max.Y - bbs[o].Min.Y) < area
                            && oc.X > bbs[y].Min.X && oc.X < bbs[y].Max.X && oc.Y > bbs[y].Min.Y && oc.Y < bbs[y].Max.Y)
                            container[y] = true;
                    }
                }
                double tol = doc != null && doc.ModelAbsoluteTolerance > 0 ? doc.ModelAbsoluteTolerance : 0.01;
                // A label counts as inside a part only when its box lies within the part's box and
                // its center, raised to the outline plane's height, lies inside the outline.
                Func<int, int, bool> insidePart = (p, l) =>
                {
                    if (container[p]) return false;
                    var lb = labels[l].Box;
                    if (!lb.Valid) return false;
                    var pb = bbs[p];
                    if (lb.MinX < pb.Min.X || lb.MaxX > pb.Max.X || lb.MinY < pb.Min.Y || lb.MaxY > pb.Max.Y) return false;
                    var outline = parts[pick[p]].Outline;
                    Plane pl;
                    if (!outline.TryGetPlane(out pl, Math.Max(tol * SelectionGap, 0.5))) pl = Plane.WorldXY;
                    var center = new Point3d((lb.MinX + lb.MaxX) * 0.5, (lb.MinY + lb.MaxY) * 0.5, pl.Origin.Z);
                    return outline.Contains(center, pl, tol) == PointContainment.Inside;
                };
                int[] partQ, partLabel;
                // AttachQty fills a quantity and a label index per candidate, and returns how many
                // labels stayed unattached. The quantities are then copied back to their indices
                // in parts.
                unattached = NestQty.AttachQty(boxes, labels, out partQ, out partLabel, insidePart);
                for (int k = 0; k < pick.Count && k < partQ.Length; k++)
                {
                    qty[pick[k]] = partQ[k];
                    if (partLabel[k] < 0) continue;
                    bool inPart = insidePart(k, partLabel[k]);
                    if (inPart) insideCount++;
                    srcNote[pick[k]] = string.Format("← 文字[{0}]", labels[partLabel[k]].Src) + (inPart ? "(写在件里面)" : "");
                }
            }
            int withQty = qty.Count(q => q > 0);
            if (labels.Count > 0 || multi > 0)
            {
                string msg = string.Format("锐角智排·识别数量：识别到 {0} 段数量文字", labels.Count);
                if (unattached > 0)
                    msg += string.Format("，其中 {0} 段没能归属到零件（文字离零件太远、或不在零件里面/正下方/右侧/正上方）", unattached);
                if (multi > 0)
                    msg += string.Format("；另有 {0} 段里出现了多个数量（多半是整张明细表做成了一段文字），已按未识别处理", multi);
                msg = msg + string.Format("。共 {0} 个件识别到数量，{1} 个没有（按 1 件排）。", withQty, parts.Count - withQty)
                      + (withQty > 0 ? "在复核页勾【识别数量】填进数量列。" : "");
                RhinoApp.WriteLine(msg);
            }
            else if (texts.Count > 0)
            {
                RhinoApp.WriteLine(string.Format("锐角智排·识别数量：选中了 {0} 段文字，但里面都没找到「数量：N」或「N块/件/张/片/套」，所有零件按 1 件排。", texts.Count));
            }
            else
            {
                RhinoApp.WriteLine("锐角智排·识别数量：选区里没有文字。要按图纸上的「数量：N」「N块」排，把零件上/旁边的那段文字一起框选进来。");
            }

            var kinds = selected.Where(o => o != null && o.Geometry != null)
                .GroupBy(o => o.Geometry is Curve ? "曲线"
                             : o.Geometry is TextEntity ? "文字"
                             : o.Geometry is Leader ? "引线"
                             : o.Geometry is Dimension ? "尺寸标注"
                             : o.Geometry is TextDot ? "文本点"
                             : o is InstanceObject ? "块"
                             : o.Geometry.ObjectType.ToString())
                .Select(g => string.Format("{0} {1}", g.Key, g.Count()));
            log.Add("  选区对象: " + string.Join(" · ", kinds));
            log.Add(string.Format("  选中的文字 {0} 段(单行/多行文字、引线、文本点、块属性、块内文字)", texts.Count)
                    + (texts.Any(t => t.Mif) ? string.Format(", 其中 {0} 段含 \\M+ 大字体编码, 已按代码页解成汉字", texts.Count(t => t.Mif)) : ""));
            int parsed = 0;
            // Every text is parsed again so the log can explain each verdict. All texts are
            // counted, but only the first 200 are listed.
            for (int ti = 0; ti < texts.Count; ti++)
            {
                var tr = texts[ti];
                int value, hits;
                bool byUnit;
                bool ok = NestQty.ParseQty(tr.Text, out value, out hits, out byUnit);
                if (ok) parsed++;
                if (ti >= 200) continue;
                string shown = NestQty.StripMTextCodes(tr.Text).Replace("\r\n", "⏎").Replace('\r', '⏎').Replace('\n', '⏎');
                if (shown.Length > 90) shown = shown.Substring(0, 90) + "…";
                string verdict = ok ? string.Format("数量={0}", value) + (byUnit ? "(按「N块」写法)" : "")
                               : hits > 1 ? "多处数量(当明细表, 不认)" : "没找到「数量」或「N块」";
                string boxText = tr.Box.Valid ? string.Format("盒({0:F1},{1:F1})-({2:F1},{3:F1})", tr.Box.MinX, tr.Box.MinY, tr.Box.MaxX, tr.Box.MaxY) : "盒(无效)";
                log.Add(string.Format("  [{0,3}] 层={1} {2} {3}  {4}  原文: {5}", ti, tr.Layer, tr.Kind, boxText, verdict, shown));
            }
            if (texts.Count > 200) log.Add("  …(只列前 200 段)");
            log.Add(string.Format("  认出数量的文字 {0} 段; 多处数量(明细表) {1} 段; 认出了却挂不到任何零件上 {2} 段", parsed, multi, unattached));
            log.Add(string.Format("  候选零件(排版层) {0} 个, 拿到数量 {1} 个(其中文字写在件里面的 {2} 个):", pick.Count, withQty, insideCount));
            for (int k = 0; k < pick.Count && k < 200; k++)
            {
                var part = parts[pick[k]];
                var pb = part.Outline.GetBoundingBox(true);
                int q = qty[pick[k]];
                log.Add(string.Format("    件[{0,3}] {1}-{2} 盒({3:F1},{4:F1})-({5:F1},{6:F1})  ", pick[k], part.Batch + 1, part.Seq, pb.Min.X, pb.Min.Y, pb.Max.X, pb.Max.Y)
                        + (q > 0 ? string.Format("数量 {0}  {1}", q, srcNote[pick[k]]) : "—"));
            }
            AppendAcquireLog(log);
            MirrorLogsNow("锐角智排取图");
            return qty;
        }

        /// <summary>通知日志模块立即做一次镜像(没有该模块时什么都不做)。</summary>
        static void MirrorLogsNow(string why)
        {
            try
            {
                // The log module is found by name at run time. A missing type or method, or any
                // error it throws, is ignored.
                var t = typeof(SuperNestRunner).Assembly.GetType("Acute.AcuteLog");
                var m = t == null ? null : t.GetMethod("MirrorAsync", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (m != null) m.Invoke(null, new object[] { why });
            }
            catch { }
        }

        /// <summary>
        /// Adds lines to the file started by WriteAcquireLog. Does nothing when diagnostics are
        /// off.
        /// </summary>
        static void AppendAcquireLog(List<string> lines)
        {
            if (!AcuteDiag.Enabled) return;
            try
            {
                Directory.CreateDirectory(@"C:\Acute\Rhino\ri");
                File.AppendAllLines(AcqLogPath, lines, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>在自交点处拆开曲线, 重新合成若干闭环; 拆不出闭环时原样返回。</summary>
        static List<Curve> SplitSelfIntersections(Curve c, double tol)
        {
            // Intersection events at both domain ends are the seam of a closed curve and are
            // skipped. Every other event adds both of its parameters as cut points. A figure-eight
            // crossing itself at 0.25 and 0.75 splits into three pieces that rejoin into two
            // loops. Only closed, flat results are kept; if none remain, the original curve is
            // returned.
            var loops = new List<Curve>();
            try
            {
                var x = Intersection.CurveSelf(c, tol);
                if (x == null || x.Count == 0)
                {
                    loops.Add(c);
                    return loops;
                }
                double t0 = c.Domain.T0, t1 = c.Domain.T1;
                double eps = Math.Max(1e-9, (t1 - t0) * 1e-6);
                var cuts = new List<double>();
                foreach (var ev in x)
                {
                    bool aAtEnd = Math.Abs(ev.ParameterA - t0) < eps || Math.Abs(ev.ParameterA - t1) < eps;
                    bool bAtEnd = Math.Abs(ev.ParameterB - t0) < eps || Math.Abs(ev.ParameterB - t1) < eps;
                    if (aAtEnd && bAtEnd) continue;   // 闭合曲线首尾相接那一处不算
                    cuts.Add(ev.ParameterA);
                    cuts.Add(ev.ParameterB);
                }
                if (cuts.Count == 0)
                {
                    loops.Add(c);
                    return loops;
                }
                cuts.Sort();
                var pieces = c.Split(cuts);
                if (pieces == null || pieces.Length == 0)
                {
                    loops.Add(c);
                    return loops;
                }
                foreach (var jc in Curve.JoinCurves(pieces, tol) ?? new Curve[0])
                {
                    double dev;
                    if (jc != null && jc.IsClosed && IsPlanarEnough(jc, tol, out dev)) loops.Add(jc);
                }
                if (loops.Count == 0) loops.Add(c);
            }
            catch
            {
                loops.Clear();
                loops.Add(c);
            }
            return loops;
        }

        /// <summary>孔判定: 同池里被别的环包住的环是孔, 一律并到最外层的件上并从件表里删掉。</summary>
        static void DetectHoles(List<NestPart> parts, double tol, List<string> log = null)
        {
            int n = parts.Count;
            if (n < 2) return;
            var area = new double[n];
            var probe = new Point3d[n];
            var plane = new Plane[n];
            var moved = new bool[n];
            for (int j = 0; j < n; j++)
            {
                var amp = AreaMassProperties.Compute(parts[j].Outline);
                if (amp != null)
                {
                    area[j] = Math.Abs(amp.Area);
                    probe[j] = amp.Centroid;
                }
                else
                {
                    var bb = parts[j].Outline.GetBoundingBox(true);
                    area[j] = bb.Area;
                    probe[j] = bb.Center;
                }
                if (!parts[j].Outline.TryGetPlane(out plane[j])) plane[j] = Plane.WorldXY;
                Point3d ip;
                if (InteriorPoint(parts[j].Outline, plane[j], probe[j], tol, out ip))
                {
                    probe[j] = ip;
                    moved[j] = true;
                }
            }

            // 直接容器 = 包住它的最小环
            var parent = new int[n];
            for (int a = 0; a < n; a++)
            {
                parent[a] = -1;
                double best = double.MaxValue;
                for (int b = 0; b < n; b++)
                {
                    if (a == b || area[b] <= area[a]) continue;
                    // Grouped-mode parts leave Pool unset, so their layer slot acts as the pool.
                    int poolB = parts[b].Pool >= 0 ? parts[b].Pool : parts[b].LayerSlot;
                    int poolA = parts[a].Pool >= 0 ? parts[a].Pool : parts[a].LayerSlot;
                    if (poolB != poolA) continue;
                    bool inside;
                    try { inside = parts[b].Outline.Contains(probe[a], plane[b], tol) == PointContainment.Inside; }
                    catch { inside = false; }
                    if (inside && area[b] < best)
                    {
                        best = area[b];
                        parent[a] = b;
                    }
                }
            }
            var depth = new int[n];
            for (int a = 0; a < n; a++)
            {
                int d = 0;
                int up = parent[a];
                var seen = new HashSet<int>();
                // The seen set stops the walk if parent links ever form a cycle.
                while (up >= 0 && seen.Add(up))
                {
                    d++;
                    up = parent[up];
                }
                depth[a] = d;
            }
            var root = new int[n];
            for (int a = 0; a < n; a++)
            {
                int r = a;
                var seen = new HashSet<int>();
                while (parent[r] >= 0 && seen.Add(r)) r = parent[r];
                root[a] = r;
            }
            var isHole = new bool[n];
            for (int a = 0; a < n; a++)
            {
                if (depth[a] >= 1 && parent[a] >= 0 && root[a] != a)
                {
                    var outer = parts[root[a]];
                    outer.Holes.Add(parts[a].Poly);
                    outer.CutIds.AddRange(parts[a].CutIds);
                    isHole[a] = true;
                }
            }

            if (log != null)
            {
                int partsLeft = 0, nested = 0, probeMoved = 0;
                for (int a = 0; a < n; a++)
                {
                    if (!isHole[a]) partsLeft++;
                    if (depth[a] >= 2) nested++;
                    if (moved[a]) probeMoved++;
                }
                log.Add("");
                log.Add(string.Format("---- 孔判定(嵌套表) ----  环 {0} 个 → 零件 {1} 个 · 孔 {2} 个", n, partsLeft, n - partsLeft)
                        + (nested > 0 ? string.Format("(其中圈里套圈 {0} 个, 一律并到最外层的件)", nested) : "")
                        + (probeMoved > 0 ? string.Format(" · 形心不在自己环里、改用扫描线内部点的 {0} 个", probeMoved) : ""));
                int listedHoles = 0;
                for (int a = 0; a < n; a++)
                {
                    if (isHole[a] && ++listedHoles > 120) continue;
                    var bb = parts[a].Outline.GetBoundingBox(true);
                    string verdict = isHole[a] ? string.Format("孔 → 并到环{0}", root[a]) : "零件";
                    log.Add(string.Format("  环{0,-3} 盒({1:F1},{2:F1})-({3:F1},{4:F1}) {5:F1}×{6:F1}", a, bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y, bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y)
                            + string.Format("  面积 {0:F1}  直接容器={1}  深度 {2}", area[a], parent[a] >= 0 ? "环" + parent[a] : "无", depth[a])
                            + (moved[a] ? "  (形心在环外, 已改用内部点)" : "") + "  → " + verdict);
                }
                if (listedHoles > 120) log.Add(string.Format("  …另有 {0} 个孔没列出", listedHoles - 120));
            }
            // Holes are removed from the end so the indices of the remaining parts stay valid
            // during the loop.
            for (int a = n - 1; a >= 0; a--)
                if (isHole[a]) parts.RemoveAt(a);
        }

        /// <summary>形心不在环内时, 用水平扫描线找一个环内点。</summary>
        static bool InteriorPoint(Curve c, Plane pl, Point3d centroid, double tol, out Point3d ip)
        {
            // Returns false also when the centroid is already inside, and the caller then keeps
            // it. Horizontal scans at set heights sort their crossing Xs. The midpoint of each
            // pair of consecutive crossings more than 4×tol apart is tested, and the first inside
            // hit is used.
            ip = centroid;
            try
            {
                if (c.Contains(centroid, pl, tol) == PointContainment.Inside) return false;
            }
            catch { return false; }
            var bb = c.GetBoundingBox(true);
            double h = bb.Max.Y - bb.Min.Y;
            if (!(h > tol)) return false;
            foreach (double f in new[] { 0.5, 0.25, 0.75, 0.125, 0.375, 0.625, 0.875, 0.05, 0.95 })
            {
                double y = bb.Min.Y + h * f;
                var scan = new LineCurve(new Point3d(bb.Min.X - 1, y, centroid.Z), new Point3d(bb.Max.X + 1, y, centroid.Z));
                CurveIntersections x = null;
                try { x = Intersection.CurveCurve(c, scan, tol, tol); }
                catch { }
                if (x == null || x.Count < 2) continue;
                var xs = x.Select(e => e.PointA.X).OrderBy(v => v).ToList();
                for (int i = 0; i + 1 < xs.Count; i++)
                {
                    if (xs[i + 1] - xs[i] <= tol * 4) continue;
                    var cand = new Point3d((xs[i] + xs[i + 1]) * 0.5, y, centroid.Z);
                    try
                    {
                        if (c.Contains(cand, pl, tol) == PointContainment.Inside)
                        {
                            ip = cand;
                            return true;
                        }
                    }
                    catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// Older tab-separated role file. It is still written so that both files stay in step.
        /// </summary>
        static string RolesFile
        {
            get { return AcuteIni.PathOf("layer_roles.txt", null, "acute_rhino"); }
        }

        static string RolesIni
        {
            get { return AcuteIni.PathOf("layer_roles.ini", null, null); }
        }

        /// <summary>读图层角色(0=排版 1=保留 2=删除): 优先 ini, 没有再读旧的 tab 分隔文件。</summary>
        static Dictionary<string, int> LoadLayerRoles()
        {
            // The ini file takes priority. Section and ';' lines are skipped, and the last '='
            // splits name from value, so layer names containing '=' survive. Values outside 0 to 2
            // are ignored. Any read error gives an empty map, so every layer counts as Cut.
            var roles = new Dictionary<string, int>();
            try
            {
                if (File.Exists(RolesIni))
                {
                    foreach (var line in File.ReadAllLines(RolesIni))
                    {
                        string t = line.Trim();
                        if (t.Length == 0 || t[0] == '[' || t[0] == ';') continue;
                        int eq = t.LastIndexOf('=');
                        int v;
                        if (eq > 0 && int.TryParse(t.Substring(eq + 1).Trim(), out v) && v >= 0 && v <= 2)
                            roles[t.Substring(0, eq)] = v;
                    }
                }
                else if (File.Exists(RolesFile))
                {
                    foreach (var line in File.ReadAllLines(RolesFile))
                    {
                        int tab = line.LastIndexOf('\t');
                        int v;
                        if (tab > 0 && int.TryParse(line.Substring(tab + 1).Trim(), out v) && v >= 0 && v <= 2)
                            roles[line.Substring(0, tab)] = v;
                    }
                }
            }
            catch { }
            return roles;
        }

        /// <summary>
        /// Each file is written in its own try, so failing to write one does not stop the other.
        /// </summary>
        static void SaveLayerRoles(Dictionary<string, int> roles)
        {
            try
            {
                string dir = Path.GetDirectoryName(RolesFile);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllLines(RolesFile, roles.Select(kv => kv.Key + "\t" + kv.Value));
            }
            catch { }
            try
            {
                string dir = Path.GetDirectoryName(RolesIni);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                var lines = new List<string> { "[LayerRoles]" };
                lines.AddRange(roles.Select(kv => kv.Key + "=" + kv.Value));
                File.WriteAllLines(RolesIni, lines);
            }
            catch { }
        }

        /// <summary>修图后模式取件: 块实例 / 群组各算一个件, 散线按闭合轮廓或相连关系聚成件, 每件只拿最外圈喂引擎。</summary>
        static void BuildGroupedParts(RhinoDoc doc, List<RhinoObject> selected, Dictionary<int, int> slotOfLayer, bool[] cutMask,
                                      double tol, double joinTol2, double gapTol, List<NestPart> parts,
                                      List<(Curve c, int slot)> openCurves, List<double> bridgeXy, List<string> log,
                                      ref int bridged, ref int repaired)
        {
            // Builds units. A block instance contributes its definition curves, copied and moved
            // into place. Curves in a group share the unit of their first group. Ungrouped curves
            // start as single-curve units and are clustered below. Each unit is then joined into
            // rings, and the largest ring becomes the outline.
            var units = new List<NestUnit>();
            var byKey = new Dictionary<string, NestUnit>();
            foreach (var o in selected)
            {
                if (o == null) continue;
                int slot;
                if (!slotOfLayer.TryGetValue(o.Attributes.LayerIndex, out slot)) slot = 0;
                var inst = o as InstanceObject;
                if (inst != null)
                {
                    var bu = new NestUnit { Key = "B" + o.Id.ToString("N"), Slot = slot, IsBlock = true };
                    bu.Ids.Add(o.Id);
                    var xf = inst.InstanceXform;
                    var def = inst.InstanceDefinition;
                    if (def != null)
                    {
                        foreach (var member in def.GetObjects())
                        {
                            var mc = member == null ? null : member.Geometry as Curve;
                            if (mc == null) continue;
                            var dup = mc.DuplicateCurve();
                            dup.Transform(xf);
                            bu.Curves.Add(dup);
                        }
                    }
                    if (bu.Curves.Count > 0) units.Add(bu);
                    else log.Add("  ! 块实例里没有曲线, 跳过: " + (def != null ? def.Name : null));
                    continue;
                }
                var crv = o.Geometry as Curve;
                if (crv == null) continue;
                var groups = o.GetGroupList();
                // Only the first group index is used. A curve in several groups joins the unit of
                // its first one.
                string key = groups == null || groups.Length == 0 ? "O" + o.Id.ToString("N") : "G" + groups[0];
                NestUnit unit;
                if (!byKey.TryGetValue(key, out unit))
                {
                    unit = new NestUnit { Key = key, Slot = slot };
                    byKey[key] = unit;
                    units.Add(unit);
                }
                unit.Curves.Add(crv);
                unit.Ids.Add(o.Id);
                int votes;
                unit.SlotVotes.TryGetValue(slot, out votes);
                unit.SlotVotes[slot] = votes + 1;
            }
            foreach (var u in units)
            {
                // Block units never collect votes, so they keep their own slot. Grouped units take
                // their most common slot.
                int best = u.Slot, bestVotes = -1;
                foreach (var kv in u.SlotVotes)
                {
                    if (kv.Value > bestVotes) { bestVotes = kv.Value; best = kv.Key; }
                }
                u.Slot = best;
            }

            // 不在块 / 群组里的散线另行聚类
            var loose = units.Where(x => x.Key.StartsWith("O")).ToList();
            int looseCurves = loose.Sum(x => x.Curves.Count);
            int nContour = 0, nClump = 0, nFrag = 0, nDup = 0;
            if (loose.Count > 0)
            {
                units.RemoveAll(x => x.Key.StartsWith("O"));
                // A missing mask, or a slot outside it, counts as Cut, so curves are not silently
                // demoted to followers.
                Func<int, bool> isCutSlot = sl => cutMask == null || sl < 0 || sl >= cutMask.Length || cutMask[sl];
                var clustered = ClusterLoose(loose, isCutSlot, tol, joinTol2, gapTol, out nFrag, out nDup);
                nContour = clustered.Count(x => x.Key.StartsWith("C"));
                nClump = clustered.Count - nContour;
                units.AddRange(clustered);
            }
            log.Add("");
            log.Add(string.Format("[修图后模式] 划出 {0} 个单位(块 {1} 个 · 群组 {2} 个", units.Count, units.Count(x => x.IsBlock), units.Count(x => x.Key.StartsWith("G")))
                    + (looseCurves > 0
                        ? string.Format(" · 散线 {0} 条(去重 {1} · 碎片 {2} 条不参与成环, 落图时随件走)", looseCurves, nDup, nFrag)
                          + string.Format("按闭合轮廓聚成 {0} 个, 没被任何轮廓包住的按相连/交叉聚成 {1} 团", nContour, nClump)
                        : "")
                    + ")");

            int failed = 0;
            // Holes whose points come within this distance of the outline are treated as edge
            // notches and flattened into the outline instead of being cut as holes.
            double edgeTol = Math.Max(gapTol, tol * 50);
            foreach (var u in units)
            {
                int dupCount;
                var curves = DedupCurves(u.Curves, tol, out dupCount);
                var joined = (Curve.JoinCurves(curves.ToArray(), tol) ?? new Curve[0]).ToList();
                var open = joined.Where(c => c != null && !c.IsClosed).ToList();
                if (open.Count > 1)
                {
                    joined.RemoveAll(c => c != null && !c.IsClosed);
                    joined.AddRange(Curve.JoinCurves(open.ToArray(), joinTol2) ?? new Curve[0]);
                }
                for (int ji = 0; ji < joined.Count; ji++)
                {
                    var jc = joined[ji];
                    Curve closed; double gap; string how; Point3d ga, gb;
                    if (jc != null && !jc.IsClosed && TryCloseGap(jc, gapTol, out closed, out gap, out how, out ga, out gb))
                    {
                        if (ga.IsValid && gb.IsValid)
                        {
                            bridgeXy.Add(ga.X); bridgeXy.Add(ga.Y);
                            bridgeXy.Add(gb.X); bridgeXy.Add(gb.Y);
                        }
                        joined[ji] = closed;
                        bridged++;
                    }
                }
                var rings = new List<Curve>();
                int notClosed = 0;
                foreach (var rj in joined)
                {
                    if (rj == null) continue;
                    double dev;
                    if (!rj.IsClosed || !IsPlanarEnough(rj, tol, out dev))
                    {
                        notClosed++;
                        continue;
                    }
                    var loops = SplitSelfIntersections(rj, tol);
                    if (loops.Count > 1 || (loops.Count == 1 && !ReferenceEquals(loops[0], rj))) repaired++;
                    foreach (var lc in loops) if (lc != null && lc.IsClosed) rings.Add(lc);
                }
                bool traced = false;
                // A loop traced during clustering is added as a ring, so a clump of crossing lines
                // can still yield an outline.
                if (u.TracedOuter != null)
                {
                    rings.Add(u.TracedOuter);
                    traced = true;
                }
                // As a last resort, the outer boundary of the unit's curve regions is traced. When
                // even that fails, all of the unit's curves become open curves.
                if (rings.Count == 0)
                {
                    var outerLoop = TraceOuterLoop(curves, tol);
                    if (outerLoop != null)
                    {
                        rings.Add(outerLoop);
                        traced = true;
                    }
                }
                if (rings.Count == 0)
                {
                    if (++failed <= 60)
                    {
                        var hb = BoundingBox.Empty;
                        foreach (var c in u.Curves) hb.Union(c.GetBoundingBox(true));
                        log.Add(string.Format("  ❌ 单位 {0} 一个闭合环都没成(曲线 {1} 条, 去重 {2} 条", u.Key, u.Curves.Count, dupCount)
                                + (hb.IsValid ? string.Format(", 盒({0:F1},{1:F1})-({2:F1},{3:F1})", hb.Min.X, hb.Min.Y, hb.Max.X, hb.Max.Y) : "")
                                + "), 不喂引擎");
                    }
                    foreach (var c in curves) openCurves.Add((c, u.Slot));
                    continue;
                }

                // The ring with the largest area is taken as the outline. Rings not inside it are
                // dropped, and the rest are holes unless they touch the outline.
                Curve outer = null;
                double outerArea = -1;
                foreach (var rc in rings)
                {
                    double ra = RingArea(rc);
                    if (ra > outerArea) { outerArea = ra; outer = rc; }
                }
                var holes = new List<List<Point3d>>();
                int flattened = 0, dropped = 0;
                foreach (var rc in rings)
                {
                    if (ReferenceEquals(rc, outer)) continue;
                    if (Curve.PlanarClosedCurveRelationship(outer, rc, Plane.WorldXY, tol) != RegionContainment.BInsideA)
                    {
                        dropped++;
                        continue;
                    }
                    var hp = ToPolygon(rc, tol);
                    if (hp == null || hp.Count < 3) continue;
                    if (TouchesBoundary(outer, hp, edgeTol)) flattened++;   // 贴边的槽口不当孔
                    else holes.Add(hp);
                }
                var poly = ToPolygon(outer, tol);
                if (poly == null || poly.Count < 3)
                {
                    log.Add("  ❌ 单位 " + u.Key + " 外轮廓离散失败, 不喂引擎");
                    foreach (var c in curves) openCurves.Add((c, u.Slot));
                    continue;
                }
                var part = new NestPart { Outline = outer, Poly = poly, LayerSlot = u.Slot, Holes = holes };
                part.CutIds.AddRange(u.Ids);
                parts.Add(part);
                log.Add(string.Format("  · 单位 {0}{1}: 曲线 {2} 去重 {3} → ", u.Key, u.IsBlock ? "(块)" : "", u.Curves.Count, dupCount)
                        + string.Format("环 {0}{1} 孔 {2} ", rings.Count, traced ? "(最外圈追踪救回)" : "", holes.Count)
                        + string.Format("贴边抹平 {0} 环外丢弃 {1} 未成环 {2}", flattened, dropped, notClosed));
            }
            log.Add(string.Format("  → 修图后模式成件 {0} 个", parts.Count));
            if (units.Count > 0 && parts.Count == 0)
                RhinoApp.WriteLine("锐角智排 · 修图后模式：一个件都没成。块、群组各算一个件；散线按闭合轮廓自动归件，接不成闭合轮廓的线会在复核页左图标红。原因详见 nest_acquire.log 的【修图后模式】一段。");
        }

        /// <summary>
        /// 散线聚类: 去重、丢掉相对整体极小的碎片; 排版层曲线合成闭合轮廓, 被轮廓包住的线归到最小的那个轮廓;
        /// 剩下没被包住的按端点相连 / 相交聚成团, 团的最外圈把它包住的轮廓也并进来。
        /// </summary>
        static List<NestUnit> ClusterLoose(List<NestUnit> loose, Func<int, bool> isCutSlot, double tol, double joinTol2, double gapTol, out int nFrag, out int nDup)
        {
            // Loose curves are deduplicated and stripped of tiny fragments. Cut-layer curves are
            // joined into closed contours, and each curve is assigned to the smallest contour
            // around its midpoint. Cut curves left over are linked into clumps by touching ends or
            // crossings. A clump's traced outline absorbs any contours it encloses.
            nFrag = 0;
            nDup = 0;
            // Curves are paired with ids by index. A missing id becomes Guid.Empty.
            var src = new List<(Curve crv, Guid id, int slot, BoundingBox box)>();
            foreach (var lu in loose)
            {
                for (int r = 0; r < lu.Curves.Count; r++)
                {
                    if (lu.Curves[r] != null)
                        src.Add((lu.Curves[r], r < lu.Ids.Count ? lu.Ids[r] : Guid.Empty, lu.Slot, lu.Curves[r].GetBoundingBox(true)));
                }
            }
            var result = new List<NestUnit>();
            if (src.Count == 0) return result;
            double eps = Math.Max(tol * 10, 0.01);
            Func<BoundingBox, BoundingBox, bool> containsXY = (outer, inner) =>
                inner.Min.X >= outer.Min.X - eps && inner.Max.X <= outer.Max.X + eps
                && inner.Min.Y >= outer.Min.Y - eps && inner.Max.Y <= outer.Max.Y + eps;
            var alive = new bool[src.Count];

            // 去重: 端点 + 中点 + 长度 + 图层槽都一样的算重复
            var seen = new HashSet<string>();
            // Coordinates are snapped to a grid of ten tolerances: tol 0.01 gives steps of 0.1.
            // The signature holds both ends in sorted order, the midpoint, the length and the
            // slot, so a reversed copy on the same layer counts as a duplicate.
            double q = Math.Max(tol, 1e-6) * 10;
            Func<Point3d, string> key = pt => string.Format("{0}:{1}", Math.Round(pt.X / q), Math.Round(pt.Y / q));
            for (int v = 0; v < src.Count; v++)
            {
                var crv = src[v].crv;
                string ka = key(crv.PointAtStart), kb = key(crv.PointAtEnd);
                string ends = string.CompareOrdinal(ka, kb) <= 0 ? ka + "|" + kb : kb + "|" + ka;
                string sig = (crv.IsClosed ? "C" : "O") + "#" + ends + "#" + key(crv.PointAtNormalizedLength(0.5)) + "#"
                             + Math.Round(crv.GetLength() / q).ToString() + "#" + src[v].slot.ToString();
                alive[v] = seen.Add(sig);
                if (!alive[v]) nDup++;
            }

            // 碎片: 端点焊接成连通块, 连通块尺寸相对最大块极小的丢掉(有悬空端点的放宽)
            double weld = Math.Max(tol, 1e-9) * 2;
            var live = Enumerable.Range(0, src.Count).Where(i => alive[i]).ToList();
            var uf = new UnionFind(live.Count * 2);
            var grid = new Dictionary<(long, long), List<(int v, Point3d p)>>();
            var endV = new int[live.Count * 2];
            int nv = 0;
            Func<Point3d, int> vertexOf = p =>
            {
                long gx = (long)Math.Floor(p.X / weld);
                long gy = (long)Math.Floor(p.Y / weld);
                for (long dx = -1; dx <= 1; dx++)
                {
                    for (long dy = -1; dy <= 1; dy++)
                    {
                        List<(int v, Point3d p)> cell;
                        if (!grid.TryGetValue((gx + dx, gy + dy), out cell)) continue;
                        foreach (var e in cell)
                            if (Math.Abs(e.p.X - p.X) <= weld && Math.Abs(e.p.Y - p.Y) <= weld) return e.v;
                    }
                }
                int nid = nv++;
                List<(int v, Point3d p)> home;
                if (!grid.TryGetValue((gx, gy), out home))
                {
                    home = new List<(int v, Point3d p)>();
                    grid[(gx, gy)] = home;
                }
                home.Add((nid, p));
                return nid;
            };
            for (int li = 0; li < live.Count; li++)
            {
                var lc = src[live[li]].crv;
                endV[li * 2] = vertexOf(lc.PointAtStart);
                endV[li * 2 + 1] = vertexOf(lc.PointAtEnd);
            }
            uf.Resize(nv);
            var degree = new int[nv];
            // Each curve connects its two end vertices. The degree counts how many curve ends meet
            // at each vertex.
            for (int li = 0; li < live.Count; li++)
            {
                uf.Union(endV[li * 2], endV[li * 2 + 1]);
                degree[endV[li * 2]]++;
                degree[endV[li * 2 + 1]]++;
            }
            var compBox = new Dictionary<int, BoundingBox>();
            var openComp = new HashSet<int>();
            for (int li = 0; li < live.Count; li++)
            {
                int root = uf.Find(endV[li * 2]);
                BoundingBox cb;
                if (!compBox.TryGetValue(root, out cb)) cb = BoundingBox.Empty;
                cb.Union(src[live[li]].box);
                compBox[root] = cb;
            }
            // A component with a dangling end, where only one curve meets a vertex, counts as
            // open.
            for (int vi = 0; vi < nv; vi++)
                if (degree[vi] == 1) openComp.Add(uf.Find(vi));
            Func<BoundingBox, double> span = b => b.IsValid ? Math.Max(b.Max.X - b.Min.X, b.Max.Y - b.Min.Y) : 0;
            double maxSpan = compBox.Values.Select(span).DefaultIfEmpty(0).Max();
            if (maxSpan > 0)
            {
                for (int li = 0; li < live.Count; li++)
                {
                    int root = uf.Find(endV[li * 2]);
                    bool isOpen = openComp.Contains(root);
                    // With a largest span of 3000, open components under min(15, 10) = 10 and
                    // closed ones under min(3, 0.5) = 0.5 are dropped as fragments.
                    double limit = Math.Min(maxSpan * (isOpen ? 0.005 : 0.001), isOpen ? 10 : 0.5);
                    if (span(compBox[root]) < limit)
                    {
                        alive[live[li]] = false;
                        nFrag++;
                    }
                }
            }

            // 排版层的曲线合成闭合轮廓, 按面积从大到小
            var cutIdx = Enumerable.Range(0, src.Count).Where(i => alive[i] && isCutSlot(src[i].slot)).ToList();
            // Cut-layer survivors are joined in two passes, closed within gapTol where possible,
            // and kept if flat and of positive area. Sorting from largest area down lets bigger
            // contours claim smaller ones first.
            var rings = new List<(Curve crv, BoundingBox box, double area)>();
            if (cutIdx.Count > 0)
            {
                var joined = (Curve.JoinCurves(cutIdx.Select(i => src[i].crv).ToArray(), tol) ?? new Curve[0]).ToList();
                var open = joined.Where(c => c != null && !c.IsClosed).ToList();
                if (open.Count > 1)
                {
                    joined.RemoveAll(c => c == null || !c.IsClosed);
                    joined.AddRange(Curve.JoinCurves(open.ToArray(), joinTol2) ?? new Curve[0]);
                }
                foreach (var jc in joined)
                {
                    if (jc == null) continue;
                    var ring = jc;
                    if (!ring.IsClosed)
                    {
                        Curve closed; double gap; string how; Point3d pa, pb;
                        if (!TryCloseGap(ring, gapTol, out closed, out gap, out how, out pa, out pb)) continue;
                        ring = closed;
                    }
                    double dev;
                    if (!IsPlanarEnough(ring, tol, out dev)) continue;
                    double area = RingArea(ring);
                    if (area > 1e-9) rings.Add((ring, ring.GetBoundingBox(true), area));
                }
                rings.Sort((x, y) => y.area.CompareTo(x.area));
            }

            // 外轮廓: 不被更大的外轮廓包住的环; 与大环相交的小环记下它挂在哪个大环上
            var outers = new List<int>();
            // A ring whose box sits inside an earlier outer ring and which lies inside or crosses
            // it is nested. A small ring, under a quarter of the area, that crosses an outer ring
            // without fitting in its box is a sliver and is linked to that outer ring.
            var slivers = new Dictionary<int, int>();
            for (int ri = 0; ri < rings.Count; ri++)
            {
                bool nested = false;
                foreach (int oi in outers)
                {
                    var outerBox = rings[oi].box;
                    var ringBox = rings[ri].box;
                    if (ringBox.Min.X > outerBox.Max.X + eps || ringBox.Max.X < outerBox.Min.X - eps || ringBox.Min.Y > outerBox.Max.Y + eps || ringBox.Max.Y < outerBox.Min.Y - eps) continue;
                    bool boxInside = containsXY(outerBox, ringBox);
                    bool small = rings[ri].area < rings[oi].area * 0.25;
                    if (!boxInside && !small) continue;
                    RegionContainment rel;
                    try { rel = Curve.PlanarClosedCurveRelationship(rings[oi].crv, rings[ri].crv, Plane.WorldXY, tol); }
                    catch { rel = boxInside ? RegionContainment.BInsideA : RegionContainment.Disjoint; }
                    if (boxInside && (rel == RegionContainment.BInsideA || rel == RegionContainment.MutualIntersection))
                    {
                        nested = true;
                        break;
                    }
                    if (!boxInside && small && rel == RegionContainment.MutualIntersection)
                    {
                        nested = true;
                        slivers[ri] = oi;
                        break;
                    }
                }
                if (!nested) outers.Add(ri);
            }

            // 每条曲线归到包住它中点的最小外轮廓
            int[] owner = Enumerable.Repeat(-1, src.Count).ToArray();
            // Non-Cut curves are assigned too, so they travel with the contour as followers. A
            // curve that only fits a sliver falls back to the sliver's outer ring.
            for (int si = 0; si < src.Count; si++)
            {
                if (!alive[si]) continue;
                int best = -1;
                double bestArea = double.MaxValue;
                foreach (int oi in outers)
                {
                    if (rings[oi].area >= bestArea || !containsXY(rings[oi].box, src[si].box)) continue;
                    PointContainment pc;
                    try { pc = rings[oi].crv.Contains(src[si].crv.PointAtNormalizedLength(0.5), Plane.WorldXY, eps); }
                    catch { pc = PointContainment.Unset; }
                    if (pc == PointContainment.Inside || pc == PointContainment.Coincident)
                    {
                        best = oi;
                        bestArea = rings[oi].area;
                    }
                }
                if (best < 0)
                {
                    foreach (var kv in slivers)
                    {
                        if (!containsXY(rings[kv.Key].box, src[si].box)) continue;
                        PointContainment pc;
                        try { pc = rings[kv.Key].crv.Contains(src[si].crv.PointAtNormalizedLength(0.5), Plane.WorldXY, eps); }
                        catch { continue; }
                        if (pc == PointContainment.Coincident || pc == PointContainment.Inside)
                        {
                            best = kv.Value;
                            break;
                        }
                    }
                }
                owner[si] = best;
            }

            var unitOf = new Dictionary<int, NestUnit>();
            foreach (int oi in outers)
                unitOf[oi] = new NestUnit { Key = "C" + result.Count.ToString() + "_" + oi.ToString() };
            // Ids are always recorded. Curves and slot votes are kept only for Cut layers, so
            // followers never affect ring building or the unit's slot.
            Action<NestUnit, int> addCurve = (unit, i) =>
            {
                unit.Ids.Add(src[i].id);
                if (!isCutSlot(src[i].slot)) return;   // 非排版层只跟随, 不参与成环
                unit.Curves.Add(src[i].crv);
                int votes;
                unit.SlotVotes.TryGetValue(src[i].slot, out votes);
                unit.SlotVotes[src[i].slot] = votes + 1;
            };
            for (int si = 0; si < src.Count; si++)
                if (owner[si] >= 0) addCurve(unitOf[owner[si]], si);

            // 没被任何轮廓包住的排版层曲线: 端点相近或相交的聚成一团
            var stray = Enumerable.Range(0, src.Count).Where(i => alive[i] && owner[i] < 0 && isCutSlot(src[i].slot)).ToList();
            // Linking uses the loosest tolerance in play. Pairs whose boxes are too far apart are
            // skipped before the end-distance and crossing tests.
            var absorbed = new HashSet<int>();
            if (stray.Count > 0)
            {
                double linkTol = Math.Max(Math.Max(gapTol, joinTol2), tol * 10);
                var clumpUf = new UnionFind(stray.Count);
                for (int a = 0; a < stray.Count; a++)
                {
                    var ca = src[stray[a]].crv;
                    var boxA = src[stray[a]].box;
                    for (int b = a + 1; b < stray.Count; b++)
                    {
                        var boxB = src[stray[b]].box;
                        if (boxB.Min.X > boxA.Max.X + linkTol || boxB.Max.X < boxA.Min.X - linkTol
                            || boxB.Min.Y > boxA.Max.Y + linkTol || boxB.Max.Y < boxA.Min.Y - linkTol) continue;
                        var cb = src[stray[b]].crv;
                        bool linked = ca.PointAtStart.DistanceTo(cb.PointAtStart) <= linkTol
                                   || ca.PointAtStart.DistanceTo(cb.PointAtEnd) <= linkTol
                                   || ca.PointAtEnd.DistanceTo(cb.PointAtStart) <= linkTol
                                   || ca.PointAtEnd.DistanceTo(cb.PointAtEnd) <= linkTol;
                        if (!linked)
                        {
                            try
                            {
                                var x = Intersection.CurveCurve(ca, cb, tol, tol);
                                linked = x != null && x.Count > 0;
                            }
                            catch { }
                        }
                        if (linked) clumpUf.Union(a, b);
                    }
                }
                var clumps = new Dictionary<int, List<int>>();
                for (int a = 0; a < stray.Count; a++)
                {
                    int root = clumpUf.Find(a);
                    List<int> members;
                    if (!clumps.TryGetValue(root, out members))
                    {
                        members = new List<int>();
                        clumps[root] = members;
                    }
                    members.Add(stray[a]);
                }
                foreach (var members in clumps.Values)
                {
                    var clump = new NestUnit { Key = "L" + result.Count.ToString() + "_" + members[0].ToString() };
                    foreach (int mi in members) addCurve(clump, mi);
                    // Only clumps of two or more curves get a traced outline. Contours inside or
                    // crossing it are merged into the clump and no longer appear as separate
                    // units.
                    Curve traced = members.Count >= 2 ? TraceOuterLoop(members.Select(i => src[i].crv).ToList(), tol) : null;
                    if (traced != null)
                    {
                        clump.TracedOuter = traced;
                        var tb = traced.GetBoundingBox(true);
                        foreach (int oi in outers)
                        {
                            if (absorbed.Contains(oi) || !containsXY(tb, rings[oi].box)) continue;
                            RegionContainment rel;
                            try { rel = Curve.PlanarClosedCurveRelationship(traced, rings[oi].crv, Plane.WorldXY, tol); }
                            catch { continue; }
                            if (rel != RegionContainment.BInsideA && rel != RegionContainment.MutualIntersection) continue;
                            var inner = unitOf[oi];
                            clump.Curves.AddRange(inner.Curves);
                            clump.Ids.AddRange(inner.Ids);
                            foreach (var sv in inner.SlotVotes)
                            {
                                int votes;
                                clump.SlotVotes.TryGetValue(sv.Key, out votes);
                                clump.SlotVotes[sv.Key] = votes + sv.Value;
                            }
                            absorbed.Add(oi);
                        }
                    }
                    result.Add(clump);
                }
            }
            foreach (int oi in outers)
                if (!absorbed.Contains(oi)) result.Add(unitOf[oi]);
            // The slot is chosen by vote. A unit without votes gets slot 0.
            foreach (var unit in result)
            {
                int bestSlot = 0, bestVotes = -1;
                foreach (var sv in unit.SlotVotes)
                {
                    if (sv.Value > bestVotes) { bestVotes = sv.Value; bestSlot = sv.Key; }
                }
                unit.Slot = bestSlot;
            }
            // Units holding only follower curves are dropped, since they have nothing to join.
            // Their objects are still found later as followers of placed parts.
            result.RemoveAll(x => x.Curves.Count == 0);
            return result;
        }

        /// <summary>去掉重叠画了两遍的曲线(端点 + 中点 + 长度相同)。</summary>
        static List<Curve> DedupCurves(List<Curve> src, double tol, out int removed)
        {
            // Same signature as the one in ClusterLoose, but without the slot, so copies on
            // different layers also count as duplicates.
            removed = 0;
            var kept = new List<Curve>();
            var seen = new HashSet<string>();
            double q = Math.Max(tol, 1e-6) * 10;
            Func<Point3d, string> key = pt => string.Format("{0}:{1}", Math.Round(pt.X / q), Math.Round(pt.Y / q));
            foreach (var c in src)
            {
                if (c == null) continue;
                string ka = key(c.PointAtStart), kb = key(c.PointAtEnd);
                string ends = string.CompareOrdinal(ka, kb) <= 0 ? ka + "|" + kb : kb + "|" + ka;
                string sig = (c.IsClosed ? "C" : "O") + "#" + ends + "#" + key(c.PointAtNormalizedLength(0.5)) + "#" + Math.Round(c.GetLength() / q).ToString();
                if (!seen.Add(sig)) removed++;
                else kept.Add(c);
            }
            return kept;
        }

        /// <summary>
        /// Falls back to the box area when the area calculation fails or throws.
        /// </summary>
        static double RingArea(Curve c)
        {
            try
            {
                var amp = AreaMassProperties.Compute(c);
                if (amp != null) return Math.Abs(amp.Area);
            }
            catch { }
            var bb = c.GetBoundingBox(true);
            return Math.Max(0, (bb.Max.X - bb.Min.X) * (bb.Max.Y - bb.Min.Y));
        }

        /// <summary>
        /// Returns true as soon as any hole vertex lies within edgeTol of the outline.
        /// </summary>
        static bool TouchesBoundary(Curve outer, List<Point3d> holePts, double edgeTol)
        {
            foreach (var pt in holePts)
            {
                double t;
                if (outer.ClosestPoint(pt, out t) && outer.PointAt(t).DistanceTo(pt) < edgeTol) return true;
            }
            return false;
        }

        /// <summary>用布尔区域追踪一组曲线的最外圈(取面积最大的区域外环)。</summary>
        static Curve TraceOuterLoop(List<Curve> curves, double tol)
        {
            // Regions are built on world XY with adjacent regions combined. The first boundary
            // curve of each region is taken, and the largest closed one is returned. Any failure
            // returns null.
            try
            {
                var input = new List<Curve>();
                foreach (var c in curves) if (c != null) input.Add(c);
                if (input.Count == 0) return null;
                var regions = Curve.CreateBooleanRegions(input, Plane.WorldXY, true, tol);
                if (regions == null || regions.RegionCount == 0) return null;
                Curve best = null;
                double bestArea = -1;
                for (int r = 0; r < regions.RegionCount; r++)
                {
                    var rc = regions.RegionCurves(r);
                    if (rc == null || rc.Length == 0) continue;
                    var outer = rc[0];
                    if (outer == null || !outer.IsClosed) continue;
                    double area = RingArea(outer);
                    if (area > bestArea)
                    {
                        bestArea = area;
                        best = outer;
                    }
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>曲线离散成多边形; 点数超过 kMaxPolyPts 时逐次放大弦高公差重试。</summary>
        static List<Point3d> ToPolygon(Curve c, double tol)
        {
            // Chord height starts at max(tol, diagonal / 4000): a 2000 diagonal gives 0.5. The end
            // point is dropped when it repeats the start within 2×tol. The chord doubles on each
            // retry, and the eighth result is returned whatever its size. If no polyline can be
            // made at all, 64 evenly spaced parameter samples are returned.
            var bb = c.GetBoundingBox(true);
            double diag = Math.Max(bb.Diagonal.Length, 1.0);
            double chord = Math.Max(tol, diag / 4000.0);
            for (int attempt = 0; attempt < 8; attempt++)
            {
                Polyline pl;
                var plc = c.ToPolyline(chord, 0.09, 0, 0);
                if (plc == null || !plc.TryGetPolyline(out pl) || pl.Count < 2) break;
                var pts = pl.ToList();
                if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) < tol * 2) pts.RemoveAt(pts.Count - 1);
                if (pts.Count <= kMaxPolyPts || attempt == 7) return pts;
                chord *= 2;
            }
            var samples = new List<Point3d>();
            var dom = c.Domain;
            const int n = 64;
            for (int i = 0; i < n; i++) samples.Add(c.PointAt(dom.ParameterAt((double)i / n)));
            return samples;
        }

        /// <summary>
        /// Disjoint sets over integer indices. Find halves the path as it walks up. Union links the
        /// first root under the second without balancing. Resize only grows, and new entries start
        /// as their own roots.
        /// </summary>
        sealed class UnionFind
        {
            int[] _parent;

            public UnionFind(int n)
            {
                _parent = new int[Math.Max(0, n)];
                for (int i = 0; i < _parent.Length; i++) _parent[i] = i;
            }

            public void Resize(int n)
            {
                if (n <= _parent.Length) return;
                int old = _parent.Length;
                Array.Resize(ref _parent, n);
                for (int i = old; i < n; i++) _parent[i] = i;
            }

            public int Find(int x)
            {
                while (_parent[x] != x)
                {
                    _parent[x] = _parent[_parent[x]];
                    x = _parent[x];
                }
                return x;
            }

            public void Union(int a, int b)
            {
                a = Find(a);
                b = Find(b);
                if (a != b) _parent[a] = b;
            }
        }
    }
}
