/*
 * Groups selected objects by whether they sit inside closed, planar frame curves. Run either
 * executes at once with default options or, in by-layer mode, loads saved options, opens the
 * native modeless panel and polls it on each Idle event until the user confirms or cancels, saving
 * the options before Execute runs. Execute captures the selection as Item records, turns
 * qualifying curves into Frame candidates, sorts them by descending area and lets each frame claim
 * the unclaimed items that Inside accepts, writing each claim as a new document group. All group
 * changes happen inside one undo record with redraw off, and the claimed set keeps an object in at
 * most one of the groups made by a run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.SmartGroup
{
    /// <summary>
    /// 智能群组：按闭合外框自动把落在框内的对象编成 Rhino 组。
    ///
    /// 实现思路
    /// --------
    ///   1. 收集选中的对象及其包围盒；
    ///   2. 闭合、平面、有面积的曲线作为候选外框；按图层划分时只认指定图层（可含子图层）上的曲线，
    ///      并可把开放曲线用一条首尾连线闭合后参与判定（只动内存副本，原对象不改）；
    ///   3. 外框按面积从大到小排序，逐个认领框内尚未被认领的对象，认领过的跳过；
    ///      自相交的外框直接跳过；
    ///   4. 曲线按均匀采样点判定，网格按顶点（抽稀）判定，实体沿边采样判定，
    ///      注释可按包围盒中心判定，其余对象用包围盒角点判定；
    ///   5. 可选把没落进任何外框的对象单独收成一组，整个操作一步可撤。
    ///
    /// 参数面板来自原生 dll 的非模态对话框，设置保存在本地配置文件里。
    /// </summary>
    public static class SmartGroupEngine
    {
        /// <summary>
        /// Options passed between Execute, the config file and the native panel struct; LoadCfg,
        /// SaveCfg, ToIO and FromIO convert between these forms, and FromIO always sets ByLayer, so
        /// options coming back from the panel always run in by-layer mode.
        /// </summary>
        public class Opt
        {
            public bool ByLayer;       // 按指定图层划分（菜单版用这个，而不是拖框）
            public bool GroupLeftover; // 把没落进任何外框内的对象单独收成一组
            public string LayerName = "裁剪线";
            public bool IncludeSublayers = true;
            /// <summary>开启后，开放的曲线框会先被首尾连线闭合一下再参与编组判定（线框模式）。</summary>
            public bool CloseOpenFrames = true;
            public double Tol = 0.01;             // 毫米：包含容差
            /// <summary>
            /// CurveIn uses at least 3 points and BrepIn 3 to 5 per edge whatever this holds;
            /// LoadCfg and FromIO replace values below 3 with 5.
            /// </summary>
            public int Sample = 5;                // 曲线采样点数
            public bool TextByPoint = true;       // 文字/注释按包围盒中心判定，贴边文字不会被误判
            public bool SelectAfter = true;       // 组好之后把这些对象重新选上
        }

        /// <summary>
        /// One selected object captured once: its id, a reference to its geometry, its tight
        /// bounding box used for the quick reject in Box2dIn, and its layer index for the by-layer
        /// frame filter.
        /// </summary>
        class Item
        {
            public Guid Id;
            public GeometryBase Geo;
            public BoundingBox BBox;
            public int LayerIndex;
        }

        /// <summary>
        /// A candidate frame: Owner is the item whose id gets grouped and claimed, Crv may be a
        /// closed in-memory copy rather than the owner's own geometry, and Area is the sort key.
        /// </summary>
        class Frame
        {
            public Item Owner;
            public Curve Crv;
            public BoundingBox BBox;
            public double Area;
        }

        /// <summary>
        /// With byLayer false, Execute runs at once on a default Opt whose ByLayer is false, so
        /// neither the panel nor the saved config is used; with byLayer true this method returns as
        /// soon as the panel is open and the grouping happens later from the Idle handler.
        /// </summary>
        public static void Run(bool byLayer)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }

            if (!byLayer)
            {
                Execute(doc, new Opt());
                return;
            }

            // The config file does not store ByLayer, so it is forced here after loading.
            var o = LoadCfg();
            o.ByLayer = true;
            if (string.IsNullOrEmpty(o.LayerName)) o.LayerName = "裁剪线";

            string err;
            if (!SmartGroupNative.EnsureLoaded(out err))
            {
                Rhino.UI.Dialogs.ShowMessage(err, "智能群组");
                return;
            }

            var io = ToIO(o);
            // The panel gets every non-deleted layer's full path joined by tabs, e.g. layers A and
            // A::B become "A\tA::B".
            string tsv = string.Join("\t", LayerNames(doc));

            int open = 0;
            try { open = SmartGroupNative.ShowSmartGroupDialogModeless(ref io, tsv); }
            catch (Exception ex)
            {
                Rhino.UI.Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "智能群组");
                return;
            }
            // The open call returns 0 when the panel opened and 1 when one is already showing; any
            // other value is a failure.
            if (open == 1) { RhinoApp.WriteLine("智能群组：面板已在打开状态。"); return; }
            if (open != 0) { RhinoApp.WriteLine("智能群组：面板打开失败。"); return; }

            // The handler unsubscribes itself once the poll reports a final result or throws, so
            // it acts once per panel session; doc is captured here, so Execute later works on the
            // document that was active when the panel opened.
            EventHandler onIdle = null;
            onIdle = (sender, ev) =>
            {
                var res = new SmartGroupNative.SmartGroupIO { layerName = "" };
                // outcome starts at 1, so unless the poll writes 0 the result counts as a cancel.
                int outcome = 1;
                int r;
                try { r = SmartGroupNative.SmartGroupDialogPoll(ref res, ref outcome); }
                catch { RhinoApp.Idle -= onIdle; return; }
                // 0 means the panel is still open; the handler stays subscribed and polls again on
                // the next Idle.
                if (r == 0) return;

                RhinoApp.Idle -= onIdle;

                // With r 1 and outcome 1 the user's edits are still saved for next time, even
                // though nothing gets grouped.
                if (r == 1 && outcome == 1) SaveCfg(FromIO(res));

                // Only r 1 with outcome 0 goes on to grouping; any other final r is treated as a
                // cancel.
                if (r != 1 || outcome != 0) { RhinoApp.WriteLine("智能群组：已取消。"); return; }

                var opt = FromIO(res);
                SaveCfg(opt);
                // Exceptions are caught here because they would otherwise escape from the Idle
                // event.
                try { Execute(doc, opt); }
                catch (Exception e) { RhinoApp.WriteLine("智能群组异常：" + e.Message); }
            };
            RhinoApp.Idle += onIdle;
        }

        /// <summary>
        /// The target layer is resolved before prompting, so a missing layer aborts without asking
        /// for a selection.
        /// </summary>
        static void Execute(RhinoDoc doc, Opt o)
        {
            // ---------- 1. 确定目标图层 ----------
            int targetIdx = -1;
            string targetPath = null;
            if (o.ByLayer)
            {
                // The name is tried first as a full path; FindName below covers a short name such
                // as a top-level layer typed without parents.
                targetIdx = doc.Layers.FindByFullPath(o.LayerName, -1);
                if (targetIdx < 0)
                {
                    // 兼容直接写短名：按图层名再找一次。
                    var lay = doc.Layers.FindName(o.LayerName);
                    if (lay != null && !lay.IsDeleted) targetIdx = lay.Index;
                }
                if (targetIdx < 0)
                {
                    RhinoApp.WriteLine("智能群组：当前文档没有图层「" + o.LayerName + "」，无法按图层编组。");
                    return;
                }
                // targetPath is the resolved full path, so sublayer matching in IsTargetLayer
                // works even when the user typed a short name.
                targetPath = doc.Layers[targetIdx].FullPath;
            }

            var go = new GetObject();
            go.SetCommandPrompt(o.ByLayer
                ? ("选择要编组的对象（外框取自「" + o.LayerName + "」图层）")
                : "选择要编组的对象（自动识别闭合外框）");
            go.GeometryFilter = ObjectType.AnyObject;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            // Preselected objects are accepted and stay selected, GroupSelect picks up whole
            // existing groups, and GetMultiple(1, 0) needs at least one object with no upper
            // limit.
            go.EnablePreSelect(true, true);
            go.EnableClearObjectsOnEntry(false);
            go.EnableUnselectObjectsOnExit(false);
            go.DeselectAllBeforePostSelect = false;
            if (go.GetMultiple(1, 0) != GetResult.Object || go.ObjectCount == 0)
                return;

            RhinoApp.WriteLine("智能群组：正在分析包含关系…");

            // ---------- 2. 逐个对象求包围盒与几何，再收集候选外框 ----------
            var items = new List<Item>();
            // Objects without geometry or with an invalid bounding box are dropped here, so they
            // are neither frames nor members.
            for (int i = 0; i < go.ObjectCount; i++)
            {
                var ro = go.Object(i).Object();
                if (ro == null) continue;
                var g = ro.Geometry;
                if (g == null) continue;
                var bb = g.GetBoundingBox(true);
                if (!bb.IsValid) continue;
                items.Add(new Item
                {
                    Id = ro.Id,
                    Geo = g,
                    BBox = bb,
                    LayerIndex = ro.Attributes.LayerIndex
                });
            }

            if (items.Count == 0) { RhinoApp.WriteLine("智能群组：选中的对象都取不到几何。"); return; }
            // Model tolerance, floored at 1e-6 so a zero setting still gives a positive value; it
            // governs closing, planarity and self-intersection, while o.Tol governs the
            // containment tests.
            double tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-6);

            // 候选外框 = 图层过滤 + 闭合 + 平面 + 有面积的曲线。
            var cands = new List<Frame>();
            int opened = 0, badPlanar = 0;
            // Every selected curve can be a frame and also a member of a larger frame.
            for (int a = 0; a < items.Count; a++)
            {
                var crv = items[a].Geo as Curve;
                if (crv == null) continue;

                // 按图层划分时，只有指定图层（开「包含子图层」时连同子图层）上的曲线才当外框。
                if (o.ByLayer && !IsTargetLayer(doc, items[a].LayerIndex, targetIdx, targetPath, o.IncludeSublayers))
                    continue;

                // 线框模式：开放的外框曲线先闭合一份副本再参与判定，原对象一律不动。
                Curve frameCrv = crv;
                // Open curves become frames only in by-layer mode with CloseOpenFrames on; the
                // default run never treats an open curve as a frame.
                if (!crv.IsClosed)
                {
                    if (!o.ByLayer || !o.CloseOpenFrames) continue; // 编组面板关了：回到只认闭合曲线
                    frameCrv = CloseCopy(crv, tol);
                    if (frameCrv == null) continue;
                    opened++;
                }

                // 非平面外框无法做平面包含判定，跳过。
                if (!frameCrv.IsPlanar(tol)) { badPlanar++; continue; }

                // AreaOf returns 0 when the area cannot be computed, so such curves fall below the
                // tiny threshold on the next line and are dropped.
                double area = AreaOf(frameCrv);
                if (area <= RhinoMath.ZeroTolerance) continue;
                cands.Add(new Frame { Owner = items[a], Crv = frameCrv, BBox = frameCrv.GetBoundingBox(true), Area = area });
            }

            if (cands.Count == 0)
            {
                RhinoApp.WriteLine(o.ByLayer
                    ? ("智能群组：「" + o.LayerName + "」图层上没有可用作外框的闭合曲线。")
                    : "智能群组：选中的对象里没有闭合的平面曲线，找不到外框。");
                return;
            }

            // 从大到小排：大外框先认领，认领过的对象不再参与后面的外框。
            cands.Sort((p, q) => q.Area.CompareTo(p.Area));

            // ---------- 3. 关掉刷新 + 开一个撤销记录，让整个操作一步可撤 ----------
            uint undo = doc.BeginUndoRecord("智能群组");
            // Ids placed in a group during this run; e.g. with frame A (area 100) around frame B
            // (area 20) and B's contents, A claims B and everything inside it, so B is skipped
            // later and forms no group of its own.
            var claimed = new HashSet<Guid>();
            int made = 0, selfIntersect = 0;

            try
            {
                // Restored in the finally block even when grouping throws.
                doc.Views.RedrawEnabled = false;

                foreach (var f in cands)
                {
                    if (claimed.Contains(f.Owner.Id)) continue;   // 已认领过（别的外框已编进组）

                    // 自相交的外框（蝴蝶结等）面积不可信，跳过。
                    try
                    {
                        // Uses the model tolerance, not o.Tol; any returned intersection event
                        // disqualifies the frame.
                        var si = Intersection.CurveSelf(f.Crv, tol);
                        if (si != null && si.Count > 0) { selfIntersect++; continue; }
                    }
                    catch { /* 算不出就当没自交，别因为多判一步丢掉一个能用的外框 */ }

                    var members = new List<Guid> { f.Owner.Id };   // 外框自己总是收进来

                    foreach (var it in items)
                    {
                        if (it.Id == f.Owner.Id) continue;
                        if (claimed.Contains(it.Id)) continue;     // 已被别的框认领
                        if (Inside(f, it, o)) members.Add(it.Id);
                    }

                    // A frame with nothing inside leaves members at 1 and makes no group; ids are
                    // claimed only when AddGroup succeeds, so objects of a failed group stay free
                    // for smaller frames.
                    if (members.Count > 1 && AddGroup(doc, members))
                    {
                        foreach (var id in members) claimed.Add(id);
                        made++;
                    }
                }

                // 没落进任何外框的对象：勾选时单独收成一组。
                int left = 0;
                if (o.GroupLeftover)
                {
                    // rest holds objects outside every frame plus frame curves that formed no
                    // group; at least two are needed for a leftover group.
                    var rest = items.Where(x => !claimed.Contains(x.Id)).Select(x => x.Id).ToList();
                    if (rest.Count > 1 && AddGroup(doc, rest))
                    {
                        foreach (var id in rest) claimed.Add(id);
                        left = rest.Count;
                        made++;
                    }
                }

                // claimed includes the leftover group, so those objects are reselected too.
                if (o.SelectAfter)
                {
                    doc.Objects.UnselectAll();
                    foreach (var id in claimed) doc.Objects.Select(id);
                }

                RhinoApp.WriteLine(string.Format("智能群组完成：{0} 组，共 {1} 个对象", made, claimed.Count)
                    + string.Format("（外框 {0} 个", cands.Count)
                    + (opened > 0 ? string.Format("，其中 {0} 个开放线按闭合判定", opened) : "")
                    + (selfIntersect > 0 ? string.Format("，跳过自交框 {0} 个", selfIntersect) : "")
                    + (badPlanar > 0 ? string.Format("，跳过非平面框 {0} 个", badPlanar) : "")
                    + "）"
                    + (left > 0 ? string.Format("；另有 {0} 个对象没落在任何外框内，已单独收成一组", left) : ""));
            }
            finally
            {
                // Redraw is re-enabled and the undo record closed even after an exception; a
                // BeginUndoRecord result of 0 means no record to close.
                doc.Views.RedrawEnabled = true;
                if (undo != 0) doc.EndUndoRecord(undo);
                doc.Views.Redraw();
            }
        }

        // ============ 编组核心：新建组并把对象加进去，少于两个对象就撤掉这个组 ============
        static bool AddGroup(RhinoDoc doc, List<Guid> ids)
        {
            // A negative index means no group was created.
            int gi = doc.Groups.Add();
            if (gi < 0) return false;

            int n = 0;
            foreach (Guid id in ids)
            {
                // Ids no longer found in the document are skipped; attributes are duplicated,
                // given the group and written back, and n counts only objects actually updated.
                var ro = doc.Objects.FindId(id);
                if (ro == null) continue;
                var att = ro.Attributes.Duplicate();
                att.AddToGroup(gi);
                if (doc.Objects.ModifyAttributes(id, att, quiet: true)) n++;
            }

            // Fewer than two updated objects deletes the group and returns false, so the caller
            // does not claim the ids.
            if (n < 2) { doc.Groups.Delete(gi); return false; }
            return true;
        }

        /// <summary>
        /// 给开放的曲线框补一条直线段让它闭合——只动内存副本，原对象不动。
        /// 端点几乎重合时直接按闭合处理；间隙在容差内时用 MakeClosed 捏合；
        /// 否则追加一条首尾连接线组成 PolyCurve。成功返回闭合副本，失败返回 null。
        /// </summary>
        static Curve CloseCopy(Curve crv, double tol)
        {
            var c = crv.DuplicateCurve();
            if (c == null) return null;

            // Ends that coincide within the tiny threshold yet do not form a closed curve are
            // rejected rather than patched.
            double gap = c.PointAtStart.DistanceTo(c.PointAtEnd);
            if (gap <= RhinoMath.ZeroTolerance) return c.IsClosed ? c : null;
            // If MakeClosed fails the code falls through to the joining line.
            if (gap <= tol && c.MakeClosed(tol)) return c;

            // 首尾之间隔了一段空缺：连一条直线，拼成 PolyCurve
            var pl = new PolyCurve();
            if (!pl.Append(c)) return null;
            if (!pl.Append(new Line(c.PointAtEnd, c.PointAtStart))) return null;
            return pl.IsClosed ? pl : null;
        }

        /// <summary>
        /// Enclosed area of a closed planar curve taken as an absolute value; null or any exception
        /// gives 0, which Execute's threshold rejects.
        /// </summary>
        static double AreaOf(Curve c)
        {
            try
            {
                var amp = AreaMassProperties.Compute(c);
                return amp != null ? Math.Abs(amp.Area) : 0;
            }
            catch { return 0; }
        }

        /// <summary>对象所在图层是不是目标图层（开「包含子图层」时，子图层全路径必须以目标路径开头）。</summary>
        static bool IsTargetLayer(RhinoDoc doc, int layerIndex, int targetIdx, string targetPath, bool includeSub)
        {
            // Appending "::" keeps a sibling such as "Frames2" from matching target "Frames" while
            // "Frames::Sub" matches; case is ignored.
            if (layerIndex == targetIdx) return true;
            if (!includeSub || string.IsNullOrEmpty(targetPath)) return false;
            if (layerIndex < 0 || layerIndex >= doc.Layers.Count) return false;
            var layer = doc.Layers[layerIndex];
            if (layer == null || layer.IsDeleted) return false;
            return layer.FullPath.StartsWith(targetPath + "::", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any result other than Inside or Coincident, including Outside and Unset, counts as
        /// outside.
        /// </summary>
        static bool PtIn(Curve frame, Point3d p, double tol)
        {
            // 点落在边界上算在内，避免贴边的底板/文字被判成外面。
            var pc = frame.Contains(p, Plane.WorldXY, tol);
            return pc == PointContainment.Inside || pc == PointContainment.Coincident;
        }

        /// <summary>对象是否全部落在外框内部。框此时一定是闭合的平面曲线。</summary>
        static bool Inside(Frame f, Item it, Opt o)
        {
            // 先用框的包围盒挡掉明显的外面对象，省掉大部分精确判定。
            if (!Box2dIn(f.BBox, it.BBox, o.Tol)) return false;

            var g = it.Geo;

            if (g is Point p) return PtIn(f.Crv, p.Location, o.Tol);

            if (g is PointCloud pc)
            {
                if (pc.Count == 0) return false;
                foreach (var q in pc.GetPoints())
                    if (!PtIn(f.Crv, q, o.Tol)) return false;
                return true;
            }

            if (g is Curve crv) return CurveIn(crv, f.Crv, o.Tol, o.Sample);

            if (g is Mesh me) return MeshIn(me, f.Crv, o.Tol);

            if (g is Brep br) return BrepIn(br, f.Crv, o.Tol, o.Sample);

            if (g is Extrusion ex)
            {
                var b = ex.ToBrep();
                return b != null ? BrepIn(b, f.Crv, o.Tol, o.Sample) : CornersIn(it.BBox, f.Crv, o.Tol);
            }

            if (g is AnnotationBase)
            {
                // Testing only the box centre means text whose box crosses the frame edge still
                // counts when its centre is inside.
                return o.TextByPoint
                    ? PtIn(f.Crv, it.BBox.Center, o.Tol)
                    : CornersIn(it.BBox, f.Crv, o.Tol);
            }

            // Any other geometry type is judged by its eight bounding-box corners.
            return CornersIn(it.BBox, f.Crv, o.Tol);
        }

        /// <summary>曲线：均匀采样点全部落在框内。</summary>
        static bool CurveIn(Curve c, Curve frame, double tol, int sample)
        {
            // Points sit at normalized parameters k/(n-1), so both ends are always tested; e.g.
            // sample 5 checks 0, 0.25, 0.5, 0.75 and 1 of the domain, spaced evenly in parameter
            // rather than arc length.
            int n = Math.Max(3, sample);
            var dom = c.Domain;
            if (!dom.IsValid) return false;

            for (int k = 0; k < n; k++)
                if (!PtIn(frame, c.PointAt(dom.ParameterAt(k / (double)(n - 1))), tol))
                    return false;
            return true;
        }

        /// <summary>网格：只验顶点，顶点很多时按步长抽稀采样。</summary>
        static bool MeshIn(Mesh m, Curve frame, double tol)
        {
            int n = m.Vertices.Count;
            if (n == 0) return false;
            // Integer division sets the stride, e.g. 10,000 vertices give step 5 and 2,000 tested
            // vertices; only vertices are checked, not faces or edges between them.
            int step = Math.Max(1, n / kMaxMeshSample);
            for (int i = 0; i < n; i += step)
                if (!PtIn(frame, new Point3d(m.Vertices[i]), tol)) return false;
            return true;
        }

        // 网格/实体采样次数上限，避免精细几何让判定耗时飞涨。
        const int kMaxMeshSample = 2000;
        const int kMaxBrepSample = 600;

        /// <summary>实体：没有边就退回角点，有边就沿每条边采样（每边最多 5 点，总采样预算封顶）。</summary>
        static bool BrepIn(Brep b, Curve frame, double tol, int sample)
        {
            if (b.Edges.Count == 0) return CornersIn(b.GetBoundingBox(true), frame, tol);

            // Each edge costs per points from the budget, so with per 5 at most 120 edges are
            // checked and any further edges are not tested before true is returned.
            int per = Math.Min(Math.Max(3, sample), 5), budget = kMaxBrepSample;
            foreach (var e in b.Edges)
            {
                if (budget <= 0) break;
                if (!CurveIn(e, frame, tol, per)) return false;
                budget -= per;
            }
            return true;
        }

        /// <summary>只有包围盒可用的对象：用它的角点判定。</summary>
        static bool CornersIn(BoundingBox bb, Curve frame, double tol)
        {
            // All eight corners must pass, so an object whose box pokes past the frame is rejected
            // even if its shape fits.
            if (!bb.IsValid) return false;
            foreach (var p in bb.GetCorners())
                if (!PtIn(frame, p, tol)) return false;
            return true;
        }

        /// <summary>框的包围盒是否完全包住对象的包围盒（轴对齐先筛一遍）。</summary>
        static bool Box2dIn(BoundingBox outer, BoundingBox inner, double tol)
        {
            // Only X and Y are compared, each with o.Tol slack; Z is ignored, matching the
            // XY-plane test in PtIn.
            return inner.Min.X >= outer.Min.X - tol && inner.Max.X <= outer.Max.X + tol
                && inner.Min.Y >= outer.Min.Y - tol && inner.Max.Y <= outer.Max.Y + tol;
        }

        // ============ 参数面板 / 配置 ============

        static List<string> LayerNames(RhinoDoc doc)
        {
            // Full paths of non-deleted layers in table order, sent to the panel as its layer
            // list.
            var names = new List<string>();
            foreach (var layer in doc.Layers)
            {
                if (layer == null || layer.IsDeleted) continue;
                names.Add(layer.FullPath);
            }
            return names;
        }

        static string CfgPath => Acute.Cmd._AcuteIni.AcuteIni.PathOf("RhinoSmartGroupConfig.txt", null, null);

        /// <summary>
        /// Reads the lines in SaveCfg's order; a failed TryParse writes false or 0 rather than
        /// keeping the default, and the checks below turn a 0 tolerance or sample back into 0.01
        /// and 5.
        /// </summary>
        static Opt LoadCfg()
        {
            var o = new Opt();
            try
            {
                if (!File.Exists(CfgPath)) return o;
                var lines = File.ReadAllLines(CfgPath);
                if (lines.Length > 0 && !string.IsNullOrWhiteSpace(lines[0])) o.LayerName = lines[0];
                if (lines.Length > 1) bool.TryParse(lines[1], out o.IncludeSublayers);
                if (lines.Length > 2) bool.TryParse(lines[2], out o.CloseOpenFrames);
                if (lines.Length > 3) double.TryParse(lines[3], out o.Tol);
                if (lines.Length > 4) int.TryParse(lines[4], out o.Sample);
                if (lines.Length > 5) bool.TryParse(lines[5], out o.TextByPoint);
                if (lines.Length > 6) bool.TryParse(lines[6], out o.GroupLeftover);
                if (lines.Length > 7) bool.TryParse(lines[7], out o.SelectAfter);
            }
            catch { }
            // Same fallbacks as FromIO, so both sources yield a positive tolerance and at least 3
            // samples.
            if (o.Tol <= 0) o.Tol = 0.01;
            if (o.Sample < 3) o.Sample = 5;
            return o;
        }

        /// <summary>
        /// Write errors are swallowed, so the settings are simply not remembered.
        /// </summary>
        static void SaveCfg(Opt o)
        {
            try
            {
                File.WriteAllLines(CfgPath, new[]
                {
                    o.LayerName ?? "",
                    o.IncludeSublayers.ToString(),
                    o.CloseOpenFrames.ToString(),
                    o.Tol.ToString(),
                    o.Sample.ToString(),
                    o.TextByPoint.ToString(),
                    o.GroupLeftover.ToString(),
                    o.SelectAfter.ToString()
                });
            }
            catch { }
        }

        static SmartGroupNative.SmartGroupIO ToIO(Opt o)
        {
            return new SmartGroupNative.SmartGroupIO
            {
                tolMm = o.Tol,
                includeSublayers = o.IncludeSublayers ? 1 : 0,
                closeOpen = o.CloseOpenFrames ? 1 : 0,
                sampleCount = o.Sample,
                textByPoint = o.TextByPoint ? 1 : 0,
                groupLeftover = o.GroupLeftover ? 1 : 0,
                selectAfter = o.SelectAfter ? 1 : 0,
                layerName = o.LayerName ?? "裁剪线"
            };
        }

        /// <summary>
        /// Any nonzero int reads as true; a blank layer name, non-positive tolerance or sample
        /// below 3 revert to the same defaults as LoadCfg.
        /// </summary>
        static Opt FromIO(SmartGroupNative.SmartGroupIO io)
        {
            return new Opt
            {
                ByLayer = true,
                LayerName = string.IsNullOrWhiteSpace(io.layerName) ? "裁剪线" : io.layerName,
                IncludeSublayers = io.includeSublayers != 0,
                CloseOpenFrames = io.closeOpen != 0,
                Tol = io.tolMm > 0 ? io.tolMm : 0.01,
                Sample = io.sampleCount >= 3 ? io.sampleCount : 5,
                TextByPoint = io.textByPoint != 0,
                GroupLeftover = io.groupLeftover != 0,
                SelectAfter = io.selectAfter != 0
            };
        }
    }
}
