/*
 * Holds the plug-in's non-UI logic as static methods: it picks a parallel-projection view and its
 * screen plane, finds frame candidates among document objects or collects them in a manual
 * rectangle loop, and turns each frame into a ViewCaptureSettings page for PDF or printer output.
 * Every frame is stored as a 2D box in the coordinates of one plane plus its offset Z from that
 * plane, so detection, drawing, the conduit and output must all use the same plane or the boxes
 * map back to the wrong place. AutoDetect returns a new list, while SortFrames and ManualDrawLoop
 * change the list they are given. ExecuteOutput switches the marker conduit off while capturing
 * and restores it afterward.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.BatchPrint
{
    /// <summary>业务引擎：视图/图框识别/手动画框循环/打印输出。不含任何 UI。</summary>
    public static class BpEngine
    {
        /// <summary>
        /// Fallback name rule that AutoDetect uses when the panel's filter text is blank or
        /// whitespace; it is handed to BpGeom.NameMatches as it stands.
        /// </summary>
        public const string DefaultPattern = "*TITLE*,*图框*,*FRAME*";

        // ==================== 视图 / 绘图平面 ====================

        /// <summary>取用于识别/画框的平行投影视图：优先当前激活视图，回退到顶视图/任一平行投影视图。</summary>
        public static RhinoView ResolvePrintView(RhinoDoc doc, out bool isFallback)
        {
            isFallback = false;
            RhinoView act = doc.Views.ActiveView;
            // Page (layout) views are excluded even when parallel; a usable active view is
            // returned with isFallback left false.
            if (act != null && !(act is RhinoPageView) && act.MainViewport.IsParallelProjection)
                return act;

            // GetViewList(true, false) asks for standard model views and no page views, so both
            // loops below only see model views.
            var views = doc.Views.GetViewList(true, false);
            foreach (var v in views)
            {
                if (v == null || !v.MainViewport.IsParallelProjection) continue;
                // A parallel view whose viewport name is Top, in any letter case, or contains the
                // character 顶 is preferred over other parallel views.
                if (v.MainViewport.Name.Equals("Top", StringComparison.OrdinalIgnoreCase) || v.MainViewport.Name.Contains("顶"))
                { isFallback = true; return v; }
            }
            // Second pass takes the first parallel view in list order when no top view exists.
            foreach (var v in views)
            {
                if (v == null || !v.MainViewport.IsParallelProjection) continue;
                { isFallback = true; return v; }
            }
            // May return null when there is no active view, or a perspective view; GetViewPlane
            // turns either into WorldXY.
            return act; // 无平行投影视图兜底：当前视图（后续会退化为 WorldXY）
        }

        /// <summary>取视图绘图平面：平行投影视图用屏幕平面，否则 WorldXY。</summary>
        public static Plane GetViewPlane(RhinoView view)
        {
            if (view != null && view.MainViewport.IsParallelProjection)
            {
                var vp = view.MainViewport;
                Vector3d x = vp.CameraX, y = vp.CameraY;
                // Camera axes are checked for validity and length before unitizing, so a
                // degenerate camera frame drops to WorldXY instead of producing a bad plane.
                if (x.IsValid && y.IsValid && x.Length > 0.5 && y.Length > 0.5)
                {
                    x.Unitize(); y.Unitize();
                    // The plane sits at the world origin with the camera's right and up
                    // directions, so box X/Y are screen-aligned and Z is the distance along the
                    // view direction.
                    return new Plane(Point3d.Origin, x, y);
                }
            }
            return Plane.WorldXY;
        }

        // ==================== 本质功能：图层/物件图框识别 ====================

        /// <summary>图层完整路径，图层无效时返回空串。</summary>
        public static string LayerFullName(RhinoDoc doc, int layerIndex)
        {
            // Out-of-range indices and a null document give an empty string instead of throwing.
            if (doc == null || layerIndex < 0 || layerIndex >= doc.Layers.Count) return "";
            var layer = doc.Layers[layerIndex];
            if (layer == null) return "";
            // Prefers the nested FullPath, then the short Name; never returns null.
            return layer.FullPath ?? layer.Name ?? "";
        }

        /// <summary>
        /// The short name lets a rule match a child layer by its own name even when the parent path
        /// does not match.
        /// </summary>
        private static string LayerShortName(RhinoDoc doc, int layerIndex)
        {
            if (doc == null || layerIndex < 0 || layerIndex >= doc.Layers.Count) return "";
            var layer = doc.Layers[layerIndex];
            return layer == null ? "" : (layer.Name ?? "");
        }

        /// <summary>
        /// 批量打印 · 自动识别图框：按名称规则（筛选文本为空时用内置规则）匹配图层/块名，
        /// 并自动检测图纸中的矩形/块图框。结果按面板选择的顺序排序。
        /// </summary>
        public static List<BpFrame> AutoDetect(RhinoDoc doc, Plane plane, BatchPrintNative.BatchPrintIO io, out bool cancelled)
        {
            cancelled = false;
            var list = new List<BpFrame>();
            // Tolerance for the rectangle test; a document tolerance of zero or less is replaced
            // by 0.01.
            double tol = doc.ModelAbsoluteTolerance > 0 ? doc.ModelAbsoluteTolerance : 0.01;
            string pattern = string.IsNullOrWhiteSpace(io.filterText) ? DefaultPattern : io.filterText.Trim();
            // Minimum width and height for size-based acceptance: an unset or non-positive value
            // becomes 50, and any value is raised to at least 1. Example: 0 gives 50, 0.3 gives 1,
            // 120 stays 120.
            double minSize = Math.Max(1.0, io.minFrameSize > 0 ? io.minFrameSize : 50.0);

            // 识别范围
            List<RhinoObject> objs;
            // Scope 1 asks the user to window-select; any other scope takes every visible,
            // non-deleted object that is not a light or grip.
            if (io.scope == (int)BpScope.Window)
            {
                var go = new GetObject();
                go.SetCommandPrompt("框选要识别图框的区域（整片框选即可），回车确认");
                go.GroupSelect = false;
                go.SubObjectSelect = false;
                // Preselection is switched off, so the user always picks the area anew for this
                // prompt.
                go.EnablePreSelect(false, true);
                go.GetMultiple(1, 0);
                // Esc or a failed pick sets cancelled and returns an empty list, so the caller can
                // tell a cancel from finding nothing.
                if (go.CommandResult() != Result.Success) { cancelled = true; return list; }
                objs = new List<RhinoObject>(go.ObjectCount);
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var o = go.Object(i).Object();
                    if (o != null && !o.IsDeleted) objs.Add(o);
                }
            }
            else
            {
                objs = doc.Objects.GetObjectList(new ObjectEnumeratorSettings
                {
                    VisibleFilter = true, DeletedObjects = false, IncludeLights = false, IncludeGrips = false
                }).Where(o => o != null).ToList();
            }

            // 预计算所有物件 2D 包围盒（用于包含判定，不限于矩形）
            var boxes = new List<(Guid id, BpBox2d box, bool isBlock)>(objs.Count);
            // The box list is filled only in automatic mode (0), the only mode whose containment
            // test reads it; in other modes it stays empty.
            if (io.frameMode == 0) // 自动：预计算
            {
                foreach (var o in objs)
                {
                    // GetBoundingBox(plane) gives the box in plane coordinates, which matches the
                    // coordinates of the rectangle boxes tested against it.
                    BoundingBox bb = o.Geometry.GetBoundingBox(plane);
                    var b = new BpBox2d { MinX = bb.Min.X, MinY = bb.Min.Y, MaxX = bb.Max.X, MaxY = bb.Max.Y };
                    if (!b.Valid) continue;
                    // Block instances and annotation objects count as drawing content; one of them
                    // inside a rectangle is enough to accept it in automatic mode.
                    bool isBlock = o is InstanceObject || o.Geometry is TextEntity || o.Geometry is Dimension || o.Geometry is Leader || o.Geometry is TextDot;
                    boxes.Add((o.Id, b, isBlock));
                }
            }

            var candidates = new List<BpFrame>();
            foreach (var o in objs)
            {
                string layerFull = LayerFullName(doc, o.Attributes.LayerIndex);
                string layerShort = LayerShortName(doc, o.Attributes.LayerIndex);
                // A rule hit on either the full path or the short name counts as a layer match.
                bool layerMatch = BpGeom.NameMatches(layerFull, pattern) || BpGeom.NameMatches(layerShort, pattern);

                // Block references are handled completely in this branch and never reach the curve
                // tests.
                if (o is InstanceObject blk)
                {
                    // 块参照图框：块定义名匹配规则时在选定模式下加入候选
                    string defName = blk.InstanceDefinition?.Name ?? "";
                    bool blockMatch = BpGeom.NameMatches(defName, pattern);
                    bool take = false;
                    // Modes 0 and 1 take a block whose definition name or layer matches; mode 3
                    // needs the definition name itself; modes 2 and 4 never take blocks.
                    if (io.frameMode == 0 || io.frameMode == 1) take = blockMatch || layerMatch;
                    else if (io.frameMode == 3) take = blockMatch;
                    if (take)
                    {
                        BoundingBox wbb = blk.Geometry.GetBoundingBox(plane);
                        // The 2D box comes from the plane-aligned box, while Z comes from the
                        // world box center measured against the plane.
                        BoundingBox wbbWorld = blk.Geometry.GetBoundingBox(true);
                        var b = new BpBox2d { MinX = wbb.Min.X, MinY = wbb.Min.Y, MaxX = wbb.Max.X, MaxY = wbb.Max.Y };
                        if (b.Valid)
                            candidates.Add(new BpFrame
                            {
                                Box = b, Z = plane.DistanceTo(wbbWorld.Center), Source = "自动", Detail = "块:" + defName, ObjectId = o.Id
                            });
                    }
                    continue;
                }

                // 曲线矩形
                var crv = o.Geometry as Curve;
                // Only curves go on; other geometry such as text or surfaces is never a frame in
                // this loop.
                if (crv == null) continue;
                if (io.frameMode == 3) continue; // 仅块
                // Only curves that BpGeom.TryGetRect2d turns into a 2D box r go on to the mode
                // rules.
                if (!BpGeom.TryGetRect2d(crv, plane, tol, out BpBox2d r)) continue;

                bool accepted = false;
                string detail = "层:" + layerShort;
                // Modes 1 and 2 accept a rectangle the same way, on layer name alone.
                if (io.frameMode == 1) // 仅指定图层
                {
                    accepted = layerMatch;
                }
                else if (io.frameMode == 2) // 手动多选图层
                {
                    accepted = layerMatch;
                }
                else if (io.frameMode == 4) // 仅框范围
                {
                    // Mode 4 ignores names and content and accepts any rectangle of at least
                    // minSize on both sides.
                    accepted = r.W >= minSize && r.H >= minSize;
                }
                else if (io.frameMode == 0) // 自动
                {
                    // A layer-name hit is accepted at once, without the size, aspect or content
                    // tests.
                    if (layerMatch) accepted = true; // 本质功能：图层名命中即候选
                    else
                    {
                        // 扩展：尺寸 + 包围 + 条带
                        if (r.W >= minSize && r.H >= minSize)
                        {
                            // Width over height must lie between 0.15 and 6.5. Example: 841 × 594
                            // gives about 1.42 and passes; a 1000 × 100 strip gives 10 and fails.
                            double aspect = r.W / r.H;
                            if (aspect >= 0.15 && aspect <= 6.5)
                            {
                                // Containment slack is 1% of the shorter side, e.g. 5.94 for an
                                // 841 × 594 rectangle, so content lying on the border still counts
                                // as inside.
                                double tol2 = Math.Min(r.W, r.H) * 0.01;
                                int touching = 0;
                                bool hasBlock = false;
                                foreach (var bb in boxes)
                                {
                                    if (bb.id == o.Id) continue;
                                    var q = bb.box;
                                    bool inside = q.MinX >= r.MinX - tol2 && q.MaxX <= r.MaxX + tol2 && q.MinY >= r.MinY - tol2 && q.MaxY <= r.MaxY + tol2;
                                    if (!inside) continue;
                                    // Objects covering at least 90% of the rectangle's area, such
                                    // as a coincident outline or a slightly inset border, are not
                                    // counted as content.
                                    if (q.Area >= r.Area * 0.9) continue; // 面积近似框自身，跳过
                                    touching++;
                                    if (bb.isBlock) hasBlock = true;
                                    // Scanning stops as soon as the acceptance condition below is
                                    // already met.
                                    if (touching >= 2 || hasBlock) break;
                                }
                                // Accepted when at least two smaller objects, or any block or
                                // annotation, sit inside; an empty rectangle or one holding a
                                // single line is rejected.
                                if (touching >= 2 || hasBlock) { accepted = true; detail = "矩形(" + layerShort + ")"; }
                            }
                        }
                    }
                }

                if (accepted)
                {
                    // Z is taken from the curve's start point, i.e. the rectangle's depth along
                    // the view direction.
                    double z = plane.DistanceTo(crv.PointAtStart);
                    candidates.Add(new BpFrame { Box = r, Z = z, Source = "自动", Detail = detail, ObjectId = o.Id });
                }
            }

            // No candidates means an empty list with cancelled still false.
            if (candidates.Count == 0) return list;

            // 去除内层框
            var kept = BpGeom.DropInnerFrames(candidates.Select(c => c.Box).ToList()).Select(i => candidates[i]).ToList();

            // 排序：左→右→上→下（按 orderMode / reverse）
            foreach (int i in BpGeom.OrderFrames(kept.Select(c => c.Box).ToList(), io.orderMode, io.reverseOrder != 0))
                list.Add(kept[i]);

            // Returned frames are outermost candidates only, in the order chosen on the panel.
            return list;
        }

        /// <summary>
        /// 批量打印 · 改了"排序/反序"后，对已有图框重新排序；不重新识别。
        /// </summary>
        public static void SortFrames(List<BpFrame> frames, int orderMode, bool reverse)
        {
            // Null or single-item lists have nothing to reorder.
            if (frames == null || frames.Count <= 1) return;
            // OrderFrames returns indices into the box list; the list is then rebuilt in place, so
            // any holder of this same list object sees the new order.
            var ordered = BpGeom.OrderFrames(frames.Select(f => f.Box).ToList(), orderMode, reverse).Select(i => frames[i]).ToList();
            frames.Clear();
            frames.AddRange(ordered);
        }

        // ==================== 本质功能：手动多次画框 ====================

        private class RectGetPoint : GetPoint
        {
            private readonly Point3d _p1;
            private readonly Plane _plane;
            private readonly int _no;
            private readonly double _u1, _v1, _z;
            public RectGetPoint(Point3d p1, Plane plane, int no)
            {
                _p1 = p1; _plane = plane; _no = no;
                // The first corner is kept as plane parameters plus its offset from the plane, so
                // the preview stays at the first click's depth wherever the cursor is.
                _plane.ClosestParameter(p1, out _u1, out _v1);
                _z = _plane.DistanceTo(p1);
            }
            protected override void OnDynamicDraw(GetPointDrawEventArgs e)
            {
                // Pt maps plane parameters back to a 3D point at the first corner's depth.
                Point3d Pt(double u, double v) => _plane.PointAt(u, v, _z);
                base.OnDynamicDraw(e);
                // The cursor is projected onto the plane each redraw and min/max taken, so
                // dragging in any direction gives a positive width and height.
                _plane.ClosestParameter(e.CurrentPoint, out double cu, out double cv);
                double minU = Math.Min(_u1, cu), maxU = Math.Max(_u1, cu), minV = Math.Min(_v1, cv), maxV = Math.Max(_v1, cv);
                var pts = new[] { Pt(minU, minV), Pt(maxU, minV), Pt(maxU, maxV), Pt(minU, maxV), Pt(minU, minV) };
                e.Display.DrawPolyline(pts, Color.FromArgb(9, 105, 218), 2);
                // A faint diagonal from the lower-left to the upper-right corner marks the
                // rectangle being drawn.
                e.Display.DrawLine(pts[0], pts[2], Color.FromArgb(120, 9, 105, 218), 1);
                double w = maxU - minU, h = maxV - minV;
                // Example: corners at (0,0) and (420,297) for frame 3 show "#3  420 × 297 (横)";
                // the tag is 横 when width is at least height, else 竖.
                string hint = $"#{_no}  {w:0.#} × {h:0.#} ({(w >= h ? "横" : "竖")})";
                // The size label is centered on the top edge of the preview.
                var mid = Pt((minU + maxU) * 0.5, maxV);
                e.Display.Draw2dText(hint, Color.FromArgb(9, 105, 218), mid, true, 14);
            }
        }

        /// <summary>
        /// 批量打印 · 手动多次画框：循环指定对角点，生成屏幕平面上的矩形。回车/右键/ESC 完成，返回生成数量。
        /// </summary>
        public static int ManualDrawLoop(RhinoDoc doc, Plane plane, List<BpFrame> frames, bool append, BpConduit conduit)
        {
            // When not appending, the list is emptied and handed to the conduit, so the viewport
            // shows exactly this list from then on.
            if (!append) { frames.Clear(); conduit.Frames = frames; conduit.SelectedIndex = -1; doc.Views.Redraw(); }
            int added = 0;
            while (true)
            {
                // next is the 1-based number of the frame being drawn, counting frames already in
                // the list, so appended frames continue the numbering.
                int next = frames.Count + 1;
                var gp = new GetPoint();
                gp.SetCommandPrompt($"手动多次画框：指定第 {next} 个打印框的第一角点（回车/右键完成画框）");
                // AcceptNothing lets Enter or right-click return Nothing, which ends the loop.
                gp.AcceptNothing(true);
                int optUndo = gp.AddOption("撤销上个"), optClear = gp.AddOption("清空全部"), optDone = gp.AddOption("完成");
                GetResult r = gp.Get();
                if (r == GetResult.Nothing) break;
                if (r == GetResult.Option)
                {
                    int opt = gp.OptionIndex();
                    if (opt == optDone) break;
                    // Undo removes the last frame in the list even if it came from detection;
                    // added only drops while positive, so the returned count never goes negative.
                    if (opt == optUndo && frames.Count > 0) { frames.RemoveAt(frames.Count - 1); if (added > 0) added--; conduit.SelectedIndex = frames.Count - 1; doc.Views.Redraw(); BpPanel.PushFrames(frames); }
                    else if (opt == optClear) { frames.Clear(); added = 0; conduit.SelectedIndex = -1; doc.Views.Redraw(); BpPanel.PushFrames(frames); }
                    // After any option the loop asks for a first corner again.
                    continue;
                }
                // Esc or any other result ends the loop, keeping the frames already added.
                if (r != GetResult.Point) break;
                Point3d p1 = gp.Point();
                var gp2 = new RectGetPoint(p1, plane, next);
                gp2.SetCommandPrompt($"指定第 {next} 个打印框的对角点（ESC 结束）");
                // Escaping the second corner ends the whole loop, not just this rectangle.
                if (gp2.Get() != GetResult.Point) break;
                Point3d p2 = gp2.Point();
                // Both corners are projected to plane parameters and the box takes their min/max.
                // Example: (100,200) and (40,260) give 40..100 by 200..260, with depth from the
                // first corner.
                plane.ClosestParameter(p1, out double u1, out double v1);
                plane.ClosestParameter(p2, out double u2, out double v2);
                var box = new BpBox2d { MinX = Math.Min(u1, u2), MinY = Math.Min(v1, v2), MaxX = Math.Max(u1, u2), MaxY = Math.Max(v1, v2) };
                // A box under 0.1 on either side, such as a double-click on one spot, is skipped
                // with a message and the loop goes on.
                if (!box.Valid || box.W < 0.1 || box.H < 0.1) { RhinoApp.WriteLine("批量打印：画框面积太小，已跳过。"); continue; }
                frames.Add(new BpFrame { Box = box, Z = plane.DistanceTo(p1), Source = "手动", Detail = "手动画框" });
                added++;
                // The new frame is highlighted, the views redrawn and the list pushed to the panel
                // after each rectangle, so the UI follows every step.
                conduit.SelectedIndex = frames.Count - 1;
                doc.Views.Redraw();
                BpPanel.PushFrames(frames);
            }
            return added;
        }

        // ==================== 本质功能：打印输出 ====================

        /// <summary>用当前面板 IO 参数构建单页 ViewCaptureSettings：纸张尺寸、DPI、页边距，以窗口方式截取图框范围。</summary>
        public static ViewCaptureSettings BuildPageSettings(RhinoDoc doc, RhinoView view, Plane plane, BpFrame frame, BatchPrintNative.BatchPrintIO io)
        {
            // Paper size in millimetres comes from BpGeom.ResolvePaperMm, which is also given the
            // frame's width and height.
            BpGeom.ResolvePaperMm(io.paperKind, io.orientation, io.customW, io.customH, frame.Box.W, frame.Box.H, out double pw, out double ph);
            // An unset or non-positive DPI falls back to 300.
            int dpi = io.dpi > 0 ? io.dpi : 300;
            Size size = BpGeom.MmToDots(pw, ph, dpi);
            var settings = new ViewCaptureSettings(view, size, dpi);
            settings.Document = doc;
            double margin = Math.Max(0.0, io.marginMm);
            // Margins are applied only if they leave room: margin × 2.2 must be under the shorter
            // paper side. Example: on 210 × 297 a 10 mm margin passes (22 < 210); 100 mm fails
            // (220 ≥ 210) and the page gets zero margins.
            if (margin > 0 && margin * 2.2 < Math.Min(pw, ph))
                settings.SetMargins(UnitSystem.Millimeters, margin, margin, margin, margin);
            else
                settings.SetMargins(UnitSystem.Millimeters, 0, 0, 0, 0);

            // 窗口：框的平面坐标转回三维点
            Point3d p1 = plane.PointAt(frame.Box.MinX, frame.Box.MinY, frame.Z);
            // The box corners go back to 3D points on the plane at the frame's depth and become
            // the capture window.
            Point3d p2 = plane.PointAt(frame.Box.MaxX, frame.Box.MaxY, frame.Z);
            settings.SetWindowRect(p1, p2);
            settings.ViewArea = ViewCaptureSettings.ViewAreaMapping.Window;

            // 比例：指定纸张且选固定比例时按 1:fixedScale 输出
            if (io.paperKind != 0 && io.scaleMode == 1 && io.fixedScale > 0)
            {
                // Fixed scale needs a chosen paper (paperKind not 0), scale mode 1 and a positive
                // scale; model scale is then 1/fixedScale, e.g. 100 gives 0.01. Scale-to-fit is
                // off on both branches.
                settings.SetModelScaleToFit(false);
                settings.SetModelScaleToValue(1.0 / io.fixedScale);
            }
            else
            {
                settings.SetModelScaleToFit(false);
            }

            // 输出
            settings.OffsetAnchor = ViewCaptureSettings.AnchorLocation.Center;
            // The window is centered on the page with no offset.
            settings.SetOffset(UnitSystem.Millimeters, true, 0, 0);
            settings.RasterMode = io.rasterMode != 0;
            // Color mode 1 keeps display colors, 2 gives black and white, and any other value
            // gives grayscale.
            settings.OutputColor = io.colorMode == 1 ? ViewCaptureSettings.ColorMode.DisplayColor
                : (io.colorMode == 2 ? ViewCaptureSettings.ColorMode.BlackAndWhite : ViewCaptureSettings.ColorMode.GrayScale);
            settings.UsePrintWidths = io.usePrintWidth != 0;
            // 网格/坐标轴/背景：作为 Rhino 视口设置传入截取设置，决定捕获时是否显示
            settings.DrawGrid = io.drawGrid != 0;
            // The axis flag follows the grid option; there is no separate axis setting.
            settings.DrawAxis = io.drawGrid != 0;
            settings.DrawBackground = io.drawBg != 0;
            settings.DrawMargins = false;
            settings.DrawLockedObjects = true;
            settings.DrawClippingPlanes = true;
            settings.MatchLinetypePatternDefinition = true;
            return settings;
        }

        /// <summary>
        /// Returns the path unchanged when overwriting or when it is free; otherwise tries name_2,
        /// name_3, and so on in the same folder. Example: with out.pdf and out_2.pdf present it
        /// gives out_3.pdf; if every number up to 99999 is taken the original path comes back.
        /// </summary>
        public static string UniqueFilePath(string path, bool overwrite)
        {
            if (overwrite || !File.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path) ?? "";
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            for (int i = 2; i < 100000; i++)
            {
                string cand = Path.Combine(dir, name + "_" + i + ext);
                if (!File.Exists(cand)) return cand;
            }
            return path;
        }

        /// <summary>
        /// Every character invalid in a file name becomes an underscore; null or blank input gives
        /// 未命名.
        /// </summary>
        public static string SafeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "未命名";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            // Trimming runs after replacement, so a name padded with spaces loses them but keeps
            // inner spaces.
            return name.Trim();
        }

        /// <summary>
        /// 批量打印 · 执行输出：按当前 IO 参数按页输出合并 PDF / 单独 PDF / 直接打印。返回状态信息字符串。
        /// </summary>
        public static string ExecuteOutput(RhinoDoc doc, RhinoView view, Plane plane, IList<BpFrame> frames, BatchPrintNative.BatchPrintIO io, BpConduit conduit, out bool isError)
        {
            isError = false;
            // Both checks happen before the conduit is touched, so these early returns leave the
            // viewport as it was.
            if (frames == null || frames.Count == 0) { isError = true; return "列表为空，请先「自动识别图框」或「手动多次画框」。"; }
            if (view == null) { isError = true; return "找不到可用的 Rhino 平行投影视图。"; }

            // 截图时隐藏画框标记 conduit，避免框画进输出
            bool prevConduit = conduit.Enabled;
            // The markers are switched off and the views redrawn before capture so frame outlines
            // and numbers stay out of the output; the outer finally restores the earlier state.
            conduit.Enabled = false;
            doc.Views.Redraw();
            try
            {
                // outMode 0 writes one merged PDF, 1 writes one PDF per frame, and any other value
                // sends to a printer.
                if (io.outMode == 0) // 合并 PDF（每框一页）
                {
                    string pdfParen = (io.pdfPath ?? "").Trim();
                    if (string.IsNullOrEmpty(pdfParen)) pdfParen = DefaultPdfPath(doc);
                    if (Directory.Exists(pdfParen))
                        pdfParen = Path.Combine(pdfParen, SafeFileName(DocBaseName(doc)) + "_批量打印.pdf");
                    if (!pdfParen.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) pdfParen += ".pdf";
                    string dir = Path.GetDirectoryName(pdfParen);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    // The final name goes through UniqueFilePath unless overwriting is chosen.
                    pdfParen = UniqueFilePath(pdfParen, io.overwritePdf != 0);

                    FilePdf pdf = FilePdf.Create();
                    // Every page's settings are kept in a list and disposed in finally after
                    // Write, including when a page or Write throws.
                    var settingsList = new List<ViewCaptureSettings>(frames.Count);
                    try
                    {
                        for (int i = 0; i < frames.Count; i++)
                        {
                            RhinoApp.SetCommandPrompt($"正在生成 PDF 第 {i + 1}/{frames.Count} 页...");
                            ViewCaptureSettings s = BuildPageSettings(doc, view, plane, frames[i], io);
                            settingsList.Add(s);
                            pdf.AddPage(s);
                        }
                        pdf.Write(pdfParen);
                    }
                    finally
                    {
                        // Errors while disposing are swallowed so one bad page does not hide the
                        // original failure.
                        foreach (var s in settingsList) { try { s.Dispose(); } catch { } }
                    }
                    if (io.openAfterPdf != 0 && File.Exists(pdfParen))
                    {
                        // The PDF is opened through the shell only if it exists; failures to open
                        // are ignored.
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pdfParen) { UseShellExecute = true }); } catch { }
                    }
                    return $"已生成合并 PDF（共 {frames.Count} 页）：{pdfParen}";
                }

                if (io.outMode == 1) // 单独 PDF（每框一个）
                {
                    string fol = (io.pdfPath ?? "").Trim();
                    // For separate files the path is treated as a folder; a .pdf path is cut back
                    // to its folder.
                    if (fol.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) fol = Path.GetDirectoryName(fol) ?? "";
                    // A blank folder falls back to the folder of DefaultPdfPath, and to the
                    // desktop only when that has no folder part.
                    if (string.IsNullOrEmpty(fol)) fol = Path.GetDirectoryName(DefaultPdfPath(doc)) ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    if (!Directory.Exists(fol)) Directory.CreateDirectory(fol);
                    string baseName = SafeFileName(DocBaseName(doc));
                    for (int i = 0; i < frames.Count; i++)
                    {
                        RhinoApp.SetCommandPrompt($"正在保存第 {i + 1}/{frames.Count} 个 PDF...");
                        string p = UniqueFilePath(Path.Combine(fol, $"{baseName}-{i + 1}.pdf"), io.overwritePdf != 0);
                        FilePdf pdf = FilePdf.Create();
                        // Each page's settings are disposed right after its file is written.
                        using (ViewCaptureSettings s = BuildPageSettings(doc, view, plane, frames[i], io))
                        {
                            pdf.AddPage(s);
                            pdf.Write(p);
                        }
                    }
                    // The output folder, not a file, is opened after saving.
                    if (io.openAfterPdf != 0 && Directory.Exists(fol))
                    {
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fol) { UseShellExecute = true }); } catch { }
                    }
                    return $"已保存 {frames.Count} 个单独 PDF 到：{fol}";
                }

                // 直接打印到打印机（所有页一次发送）
                string printer = (io.printerName ?? "").Trim();
                // A printer name is required; without one no pages are built.
                if (string.IsNullOrEmpty(printer)) { isError = true; return "请先选择一台打印机。"; }
                // Copies are clamped to 1..99, e.g. 0 gives 1 and 150 gives 99.
                int copies = Math.Max(1, Math.Min(99, io.copies));
                {
                    var settingsList = new List<ViewCaptureSettings>(frames.Count);
                    try
                    {
                        for (int i = 0; i < frames.Count; i++)
                        {
                            RhinoApp.SetCommandPrompt($"正在准备第 {i + 1}/{frames.Count} 页打印数据...");
                            settingsList.Add(BuildPageSettings(doc, view, plane, frames[i], io));
                        }
                        // All pages go to SendToPrinter as one array with the same copy count; a
                        // false return is reported as an error message.
                        if (!ViewCapture.SendToPrinter(printer, settingsList.ToArray(), copies))
                        {
                            isError = true;
                            return "发送到打印机失败（请检查打印机状态或纸张设置）。";
                        }
                        return $"已一次性发送 {frames.Count} 页（每页 {copies} 份）到打印机：{printer}";
                    }
                    finally
                    {
                        // Settings are disposed after sending on every path, including the error
                        // return.
                        foreach (var s in settingsList) { try { s.Dispose(); } catch { } }
                    }
                }
            }
            finally
            {
                // The conduit's earlier state is restored and the views redrawn on every exit
                // path, including exceptions.
                conduit.Enabled = prevConduit;
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Uses the saved file name without extension, then the document name, else 未命名图纸; a null
        /// document goes straight to the last fallback.
        /// </summary>
        public static string DocBaseName(RhinoDoc doc)
        {
            if (doc != null && !string.IsNullOrWhiteSpace(doc.Path)) return Path.GetFileNameWithoutExtension(doc.Path);
            if (!string.IsNullOrWhiteSpace(doc?.Name)) return Path.GetFileNameWithoutExtension(doc.Name);
            return "未命名图纸";
        }

        public static string DefaultPdfPath(RhinoDoc doc)
        {
            string folder = "";
            if (doc != null && !string.IsNullOrWhiteSpace(doc.Path)) folder = Path.GetDirectoryName(doc.Path) ?? "";
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                folder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string name = BpEngine.SafeFileName(BpEngine.DocBaseName(doc)) + "_批量打印.pdf";
            return Path.Combine(folder, name);
        }
    }
}
