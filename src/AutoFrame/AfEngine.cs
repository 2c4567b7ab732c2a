/*
 * Plans drawing sheets for groups of document objects and places the objects on them. BuildPlans
 * projects each group's bounding box onto a working plane (usually from ResolvePlane), gets a
 * paper size, standard scale and frame layout from AfGeom, and arranges the frames in a grid.
 * ApplyPlans then works through those plans: it optionally copies the objects, scales them about
 * their projected box centre, rescales dimensions, text and smart marks through ScaleAnnotations,
 * moves them to the content-area centre and draws the frame with DrawFrame. The frame helpers
 * share a FrameCtx passed by ref, so every line and text lands on the frame layer, in one new
 * group, tagged as frame output. BuildPlans must run first, because ApplyPlans relies on the
 * LocalPos and scaled frame sizes it fills in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Acute.Cmd.AutoFrame
{
    public static class AfEngine
    {
        /// <summary>
        /// Plan for one group, built by BuildPlans and read by ApplyPlans and DrawFrame. Every
        /// frame length is already multiplied by FrameScale, while PaperW and PaperH keep the
        /// unscaled paper size.
        /// </summary>
        public class GroupPlan
        {
            /// <summary>
            /// Position of the group in the input list; DrawFrame shows Index + 1 as the page
            /// number.
            /// </summary>
            public int Index;
            public List<RhinoObject> Objs = new List<RhinoObject>();
            /// <summary>
            /// Projected bounding box in plane coordinates. Its centre is the pivot for object
            /// scaling and the start point of the final move.
            /// </summary>
            public AfGeom.Rect2d SrcBox;
            public double PaperW, PaperH;   // 选定的幅面 (mm)
            /// <summary>
            /// In ScaleMode 0 the frame is enlarged by this value; in other modes the objects are
            /// shrunk by 1 / ScaleK.
            /// </summary>
            public double ScaleK;          // 标准比例
            public double FrameScale;      // 图框放大倍数
            public double ObjScale;        // 物件本体缩放倍数
            public double FrameW, FrameH;  // 放大后的图纸页面尺寸 (mm)
            public double Margin;          // 放大后的装订边 (mm)
            public double TitleH;          // 放大后的信息块高 (mm)
            public double ContentMinX, ContentMinY, AvailW, AvailH; // 放大后的内容区
            /// <summary>
            /// Set from the grid layout in BuildPlans; ApplyPlans adds the caller's origin to it.
            /// </summary>
            public Point2d LocalPos;       // 相对图框原点的位置（由应用层计算）
        }

        public const string LayerFrameName = "图框";
        /// <summary>
        /// Holds a text's height from the first time it is scaled, so later runs scale from that
        /// value instead of compounding an already scaled height.
        /// </summary>
        const string KeyOrigTextH = "AcuteAutoFrameOrigH";
        /// <summary>
        /// Set to "1" on every object DrawFrame creates.
        /// </summary>
        const string KeyFrameTag = "AcuteAutoFrame";

        /// <summary>
        /// Takes the camera axes of a parallel-projection model view. A page view, perspective
        /// view, null document or view, or near-zero camera axes all give world XY. The origin is
        /// always the world origin.
        /// </summary>
        public static Plane ResolvePlane(RhinoDoc doc)
        {
            var v = doc?.Views?.ActiveView;
            if (v != null && !(v is RhinoPageView) && v.MainViewport.IsParallelProjection)
            {
                var vp = v.MainViewport;
                var cx = vp.CameraX; var cy = vp.CameraY;
                // The length check rejects degenerate camera vectors before they are unitized.
                if (cx.IsValid && cy.IsValid && cx.Length > 0.5 && cy.Length > 0.5)
                {
                    cx.Unitize(); cy.Unitize();
                    return new Plane(Point3d.Origin, cx, cy);
                }
            }
            return Plane.WorldXY;
        }

        /// <summary>
        /// Looks the layer up by full path, then by bare name (skipping deleted layers), and adds a
        /// layer with the given colour only when both lookups fail.
        /// </summary>
        public static int EnsureLayer(RhinoDoc doc, string name, Color color)
        {
            int idx = doc.Layers.FindByFullPath(name, -1);
            if (idx < 0)
            {
                var lay = doc.Layers.FindName(name);
                if (lay != null && !lay.IsDeleted) idx = lay.Index;
            }
            if (idx < 0) idx = doc.Layers.Add(name, color);
            return idx;
        }

        #region 智能标记处理
        /// <summary>
        /// True when either user string is exactly "1"; a missing key or any other value gives
        /// false.
        /// </summary>
        public static bool IsSmartMark(RhinoObject o)
        {
            if (o == null) return false;
            return o.Attributes.GetUserString("SmartMark") == "1"
                || o.Attributes.GetUserString("SmartMarkOrtho") == "1";
        }

        /// <summary>
        /// 若物件属于 SmartMark / SmartMarkOrtho 群组，则把同组的智能标记成员一并加入列表，
        /// 使"文字+箭头"成组一起布置。
        /// </summary>
        public static List<RhinoObject> ExpandSmartMarks(RhinoDoc doc, IEnumerable<RhinoObject> objs)
        {
            // Null and deleted inputs are dropped; the originals keep their order at the front of
            // the result.
            var outList = objs.Where(o => o != null && !o.IsDeleted).ToList();
            // The set stops a member that was already selected, or reached through another mark,
            // from being added twice.
            var added = new HashSet<Guid>(outList.Select(o => o.Id));
            var more = new List<RhinoObject>();
            foreach (var o in outList)
            {
                if (!IsSmartMark(o)) continue;
                int[] groups = o.Attributes.GetGroupList();
                if (groups == null || groups.Length == 0) continue;
                // Only the first group of each mark is followed, and only members that are smart
                // marks themselves are pulled in.
                RhinoObject[] mem = doc.Groups.GroupMembers(groups[0]);
                if (mem == null) continue;
                foreach (var m in mem)
                {
                    if (m == null || m.IsDeleted) continue;
                    if (!IsSmartMark(m)) continue;
                    if (!added.Add(m.Id)) continue;
                    more.Add(m);
                }
            }
            outList.AddRange(more);
            return outList;
        }

        /// <summary>
        /// A closed polyline with four points (three corners plus the repeated start) counts as an
        /// arrow triangle; closed curves that are not polylines fail.
        /// </summary>
        static bool IsArrowTri(Curve c)
        {
            if (c == null || !c.IsClosed) return false;
            return c.TryGetPolyline(out var pl) && pl.Count == 4;
        }

        /// <summary>
        /// Reads the settings type by name through reflection, calls its static Load and reads
        /// TextHeight. A missing type, method or property, a value ≤ 1e-9, or any exception all
        /// give 3.5. The ortho flag picks which settings type is used.
        /// </summary>
        static double SmartMarkBaseH(bool ortho)
        {
            try
            {
                var tn = ortho ? "Acute.Cmd.SmartMarkOrtho.SmartMarkOrthoSettings" : "Acute.Cmd.SmartMark.SmartMarkSettings";
                var t = typeof(AfEngine).Assembly.GetType(tn);
                var load = t?.GetMethod("Load", BindingFlags.Public | BindingFlags.Static);
                object s = load?.Invoke(null, null);
                var textH = s?.GetType().GetProperty("TextHeight");
                if (textH != null)
                {
                    double v = Convert.ToDouble(textH.GetValue(s, null), CultureInfo.InvariantCulture);
                    if (v > 1e-9) return v;
                }
            }
            catch { /* ignore */ }
            return 3.5;
        }

        /// <summary>
        /// 等比缩放物件上的标注/文字：
        /// 尺寸与引线标注按 DimStyle 中的长度属性统一缩放；TextEntity 按原始字高 × targetScale；
        /// 智能标记按组整体缩放。物件本体已缩放时，目标倍数为 1。
        /// </summary>
        private static void ScaleAnnotations(RhinoDoc doc, IList<RhinoObject> objs,
                                             double targetScale, double objTransformScale,
                                             bool adjustText, double paperTextH)
        {
            // The negated test also returns early for NaN, not only for zero or negative scales.
            if (!(targetScale > 0)) return;

            foreach (var o in objs)
            {
                // Smart marks are skipped here because the group pass below scales them.
                if (o == null || o.IsDeleted || IsSmartMark(o)) continue;
                if (o.Geometry is Dimension || o.Geometry is Leader)
                {
                    var ao = o as AnnotationObjectBase;
                    var ag = ao?.AnnotationGeometry;
                    if (ag == null) continue;
                    var dimStyle = doc.DimStyles.FindId(ag.DimensionStyleId) ?? doc.DimStyles.Current;
                    // Falls back to 3.5 when the style has no usable text height, so the ratio
                    // below never divides by zero.
                    double styleTH = dimStyle != null && dimStyle.TextHeight > 1e-12 ? dimStyle.TextHeight : 3.5;

                    // 当前有效视觉放大倍数 E = dimscale × (当前字高 / 样式字高)；
                    // 模型空间标注缩放关闭时 dimscale 按 1 计。
                    double dimScale = doc.ModelSpaceAnnotationScalingEnabled && ag.DimensionScale > 0.0 ? ag.DimensionScale : 1.0;
                    double currentTH = ag.TextHeight;
                    // E measures the enlargement already applied. Example: dimscale 2, current
                    // height 7, style height 3.5 gives E = 4. With target 50 and unscaled objects,
                    // ds = 50 / 4 = 12.5, and the new effective factor is 2 × 87.5 / 3.5 = 50.
                    // Running again gives ds = 1, so nothing changes.
                    double E = dimScale * (currentTH / styleTH);
                    if (E <= 1e-12) E = 1.0;

                    // Once the objects themselves were scaled, the visual target is 1, and ds only
                    // removes whatever enlargement E still holds.
                    double ds = (Math.Abs(objTransformScale - 1.0) > 1e-9 ? 1.0 : targetScale) / E;

                    bool changed = false;
                    if (Math.Abs(ds - 1.0) > 1e-6)
                    {
                        // The override starts from the annotation's effective style, so existing
                        // overrides stay as the base and every length is multiplied by the same
                        // ds.
                        var ds2 = ag.GetDimensionStyle(dimStyle);
                        if (ds2 != null)
                        {
                            var dup = ds2.Duplicate();
                            // 缩放 DimStyle 中所有 mm 长度类属性。
                            dup.TextHeight *= ds;
                            dup.TextGap *= ds;
                            dup.ArrowLength *= ds;
                            dup.LeaderArrowLength *= ds;
                            dup.LeaderLandingLength *= ds;
                            dup.ExtensionLineExtension *= ds;
                            dup.ExtensionLineOffset *= ds;
                            dup.DimensionLineExtension *= ds;
                            dup.BaselineSpacing *= ds;
                            dup.CentermarkSize *= ds;
                            dup.FixedExtensionLength *= ds;
                            dup.MaskOffset *= ds;
                            ag.SetOverrideDimStyle(dup);
                            changed = true;
                        }
                    }
                    if (Math.Abs(objTransformScale - 1.0) > 1e-9)
                    {
                        // Dividing LengthFactor by the object scale keeps the displayed values at
                        // the lengths before scaling. For example, scale 0.02 gives a factor of
                        // ×50. Angular dimensions are left out because uniform scaling does not
                        // change angles.
                        if (ag is Dimension dim && !(ag is AngularDimension))
                        {
                            dim.LengthFactor /= objTransformScale;
                            changed = true;
                        }
                    }
                    // One commit covers both the style override and the length factor.
                    if (changed) ao.CommitChanges();
                }
                else if (adjustText
                         && o.Geometry is TextEntity)
                {
                    var ao = o as AnnotationObjectBase;
                    var te = ao?.AnnotationGeometry as TextEntity;
                    if (te == null) continue;

                    // 文字高度：原始字高 × targetScale（物件本体已缩放时保持原始字高）
                    if (o.Attributes.GetUserString(KeyOrigTextH) is string origStr
                        && double.TryParse(origStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double origTH)
                        && origTH > 0.0)
                    {
                        // Example: original 3.5 and target 20 give 70. If the objects were scaled,
                        // the height goes back to 3.5.
                        double newTH = Math.Abs(objTransformScale - 1.0) > 1e-9 ? origTH : origTH * targetScale;
                        if (Math.Abs(te.TextHeight - newTH) > 1e-6)
                        {
                            te.TextHeight = newTH;
                            ao.CommitChanges();
                        }
                    }
                    else
                    {
                        double currentTH = te.TextHeight;
                        // Only heights in (0, 30] are recorded and scaled; other texts are left
                        // unchanged and get no stored height.
                        if (currentTH > 0.0 && currentTH <= 30.0)
                        {
                            origTH = Math.Abs(objTransformScale - 1.0) > 1e-9 ? currentTH / objTransformScale : currentTH;
                            var oa = o.Attributes.Duplicate();
                            oa.SetUserString(KeyOrigTextH, origTH.ToString("G17", CultureInfo.InvariantCulture));
                            // The key is stored before the height changes, so the next run takes
                            // the branch above.
                            doc.Objects.ModifyAttributes(o.Id, oa, true);

                            double newTH = Math.Abs(objTransformScale - 1.0) > 1e-9 ? origTH : origTH * targetScale;
                            if (Math.Abs(te.TextHeight - newTH) > 1e-6)
                            {
                                te.TextHeight = newTH;
                                ao.CommitChanges();
                            }
                        }
                    }
                }
            }

            // 智能标记：必须按组整体缩放，否则文字会与箭头几何错位。
            var processed = new HashSet<Guid>();
            foreach (var o in objs)
            {
                if (o == null || o.IsDeleted || !IsSmartMark(o) || processed.Contains(o.Id)) continue;
                int[] groups = o.Attributes.GetGroupList();
                // Uses just the object itself when it has no group or the group lookup returns
                // null.
                RhinoObject[] members = (groups != null && groups.Length > 0)
                    ? (doc.Groups.GroupMembers(groups[0]) ?? new[] { o })
                    : new[] { o };
                var smartMembers = members.Where(m => m != null && !m.IsDeleted && IsSmartMark(m));

                RhinoObject textObj = null;
                var arrows = new List<RhinoObject>();
                // The ortho flag of the first member reached decides which base height is used.
                bool ortho = o.Attributes.GetUserString("SmartMarkOrtho") == "1";
                foreach (var m in smartMembers)
                {
                    processed.Add(m.Id);
                    // If a group holds several texts, the last one wins; curves that are not arrow
                    // triangles are neither moved nor scaled.
                    if (m.Geometry is TextEntity) textObj = m;
                    else if (IsArrowTri(m.Geometry as Curve)) arrows.Add(m);
                }

                if (textObj?.Geometry is TextEntity textEntity)
                {
                    double baseH = SmartMarkBaseH(ortho);
                    double L = textEntity.TextHeight;
                    // rhSM is the current height relative to the base. Example: base 3.5 and text
                    // 7 give rhSM 2; target 50 then gives kSM 25, and the text becomes 175 = 50 ×
                    // 3.5.
                    double rhSM = L / Math.Max(1e-9, baseH);
                    // 目标倍数（物件本体已缩放时为 1，否则为 targetScale）÷ 当前相对基准字高的倍数
                    double kSM = (Math.Abs(objTransformScale - 1.0) > 1e-9 ? 1.0 : targetScale) / Math.Max(1e-9, rhSM);

                    // When the mark is already at its target size nothing moves, so running again
                    // is stable.
                    if (Math.Abs(kSM - 1.0) > 1e-6)
                    {
                        // Step 1 — 以各箭头首点为基点等比缩放组内箭头
                        var pivots = new List<Point3d>();
                        foreach (var a in arrows)
                        {
                            // The pivot is the polyline's first vertex, so each arrow is scaled
                            // about its own first point.
                            if (a.Geometry is Curve aCurve && aCurve.TryGetPolyline(out var aPoly) && aPoly.Count > 0)
                                pivots.Add(aPoly[0]);
                        }
                        for (int ai = 0; ai < arrows.Count && ai < pivots.Count; ai++)
                            doc.Objects.Transform(arrows[ai].Id, Transform.Scale(pivots[ai], kSM), true);

                        // Step 2 — 以文字原点在两箭头首点连线上的最近点为基点，等比缩放文字
                        Point3d qRot = textEntity.Plane.Origin;
                        // With two distinct pivots, the text scales about the foot of the
                        // perpendicular from its origin to the line through them, so its offset
                        // from that line grows by kSM. Otherwise qRot is the text origin and the
                        // origin stays put.
                        if (pivots.Count >= 2 && pivots[0].DistanceTo(pivots[1]) > 1e-9)
                            qRot = new Line(pivots[0], pivots[1]).ClosestPoint(textEntity.Plane.Origin, false);
                        var planeRot = textEntity.Plane;

                        // Example: origin 10 units from qRot with kSM 3 ends up 30 units away, in
                        // the same direction.
                        planeRot.Origin = qRot + (planeRot.Origin - qRot) * kSM;
                        var tExp = (TextEntity)textEntity.Duplicate();
                        tExp.Plane = planeRot;
                        tExp.TextHeight *= kSM;
                        // Only the origin and height change; the plane axes, and so the
                        // orientation, are kept.
                        doc.Objects.Replace(textObj.Id, tExp);
                    }
                }
            }
        }
        #endregion
        #region 智能布置
        /// <summary>
        /// 计算每组的幅面、标准比例、图框尺寸与栅格位置。
        /// 栅格间距保证两个图框不相交。
        /// </summary>
        public static List<GroupPlan> BuildPlans(IList<List<RhinoObject>> groups, Plane plane, AfOpt opt,
                                                 out double totalW, out double totalH)
        {
            var plans = new List<GroupPlan>(groups.Count);
            // One frame size per group, in the same order as plans; LayoutGrid returns positions
            // in this order.
            var cellSizes = new List<Point2d>(groups.Count);   // 每组图框占用的栅格单元（图纸）尺寸
            double sumMinCell = 0;

            for (int i = 0; i < groups.Count; i++)
            {
                var objs = groups[i];
                var bb = BoundingBox.Empty;
                foreach (var o in objs)
                    if (o != null && !o.IsDeleted) bb.Union(o.Geometry.GetBoundingBox(true));
                // An empty or invalid projection becomes a fixed 100 × 100 box at the plane
                // origin, so scale picking still has sizes to work with.
                var src = AfGeom.ProjectBox(bb, plane);
                if (!src.Valid) src = new AfGeom.Rect2d { MinX = 0, MinY = 0, MaxX = 100, MaxY = 100 };

                // 图纸幅面（mm）
                AfGeom.PaperMm(opt.PaperKind, opt.OrientMode, src.W, src.H, out double pw, out double ph);

                // 图框各部件尺寸（在原始幅面上计算）
                AfGeom.FrameLayoutSpec(pw, ph, opt.FrameStyle, out double margin, out double titleH,
                                       out double cMinX, out double cMinY, out double availW, out double availH);

                // 标准比例：按内容尺寸与内容区得出
                double kScale = AfGeom.PickStandardScale(src.W, src.H, availW, availH, opt.ScaleMode == 0);
                // 图框放大倍数与物件本体缩放倍数，由比例模式决定
                double frameScale = opt.ScaleMode == 0 ? kScale : 1.0;
                // ScaleMode 0 enlarges the frame and leaves the objects alone; other modes keep
                // the paper size and shrink the objects. Example: pw 420, ph 297, kScale 50 gives
                // a 21000 × 14850 frame in mode 0, or object scale 0.02 otherwise.
                double objScale   = opt.ScaleMode == 0 ? 1.0 : 1.0 / kScale;
                double frameW = pw * frameScale, frameH = ph * frameScale;

                cellSizes.Add(new Point2d(frameW, frameH));
                // The shorter frame side is summed here to size the grid gap below.
                sumMinCell += Math.Min(frameW, frameH);
                plans.Add(new GroupPlan
                {
                    Index = i,
                    Objs = objs,
                    SrcBox = src,
                    PaperW = pw,            // 参考：原始图纸宽
                    PaperH = ph,
                    ScaleK = kScale,        // 标准比例
                    FrameScale = frameScale,// 图框放大倍数
                    ObjScale = objScale,    // 物件本体缩放倍数
                    FrameW = frameW,        // 放大后的图纸页面尺寸
                    FrameH = frameH,
                    Margin = margin * frameScale,   // 放大后的装订边
                    TitleH = titleH * frameScale,   // 放大后的信息块高
                    ContentMinX = cMinX * frameScale, ContentMinY = cMinY * frameScale,
                    AvailW = availW * frameScale, AvailH = availH * frameScale
                });
            }

            // Average shorter frame side, or 297 when there are no groups.
            double refCell = cellSizes.Count > 0 ? sumMinCell / cellSizes.Count : 297.0;
            // The gap is at least 10 and at least 2% of refCell. Example: refCell 14850 with
            // GapRatio 0.05 gives 742.5.
            double gap = Math.Max(10.0, refCell * Math.Max(0.02, opt.GapRatio));
            var pos = AfGeom.LayoutGrid(cellSizes, opt.MaxCols, gap, out totalW, out totalH);
            for (int i = 0; i < plans.Count; i++) plans[i].LocalPos = pos[i];
            return plans;
        }

        /// <summary>收集可见物件的投影包围框作为障碍（非副本模式下跳过选中的物件）。</summary>
        public static List<AfGeom.Rect2d> CollectObstacles(RhinoDoc doc, Plane plane, HashSet<Guid> selectedIds, bool copySource)
        {
            // Returns projected boxes of visible, non-deleted objects, excluding lights and grips.
            var obs = new List<AfGeom.Rect2d>();
            var objs = doc.Objects;
            var settings = new ObjectEnumeratorSettings
            {
                VisibleFilter = true,
                DeletedObjects = false,
                IncludeLights = false,
                IncludeGrips = false
            };
            foreach (var o in objs.GetObjectList(settings))
            {
                if (o == null || o.IsDeleted) continue;
                // 副本模式下原物件保留在原位，需把它们当作障碍。
                if (!copySource && selectedIds.Contains(o.Id)) continue;
                var bb = o.Geometry.GetBoundingBox(true);
                var r = AfGeom.ProjectBox(bb, plane);
                // Boxes under 1e-4 on both sides are dropped; a line-like box with one real side
                // is kept.
                if (r.Valid && (r.W > 1e-4 || r.H > 1e-4)) obs.Add(r);
            }
            return obs;
        }
        #endregion
        #region 绘制图框
        /// <summary>
        /// Drawing state shared by AddPl, AddLn, AddTxt and MakeAttr: frame origin, plane, height,
        /// layer, group and the list of created ids.
        /// </summary>
        private struct FrameCtx
        {
            public RhinoDoc doc;
            public int frameLayer, grpIdx;
            public Plane plane;
            public double x0, y0, z;
            public List<Guid> created;
        }

        /// <summary>
        /// 以 (x0, y0) 为左下角在高度 z 处绘制图框几何与标题栏文字。
        /// 图框范围：x: [x0, x0 + p.FrameW]；y: [y0, y0 + p.FrameH]
        /// </summary>
        public static List<Guid> DrawFrame(RhinoDoc doc, Plane plane,
                                           double x0, double y0, double z,
                                           GroupPlan p, int totalCount, int frameLayer, AfOpt opt)
        {
            var ctx = new FrameCtx { doc = doc, frameLayer = frameLayer, plane = plane, x0 = x0, y0 = y0, z = z, created = new List<Guid>() };
            // Line-based size factor: short paper side 297 at FrameScale 1 gives 1, short side 210
            // gives about 0.707, and FrameScale enlarges it along with the frame.
            double lw = p.FrameScale * (Math.Min(p.PaperW, p.PaperH) / 297.0);

            // 把本组图框的所有几何/文字归组，便于一次性选中操作
            ctx.grpIdx = ctx.doc.Groups.Add();

            // All coordinates passed to the helpers are offsets from (x0, y0) along the plane
            // axes.
            double w = p.FrameW, h = p.FrameH, mg = p.Margin;
            // 外边框
            AddPl(0, 0, w, h, ref ctx);
            // 装订边（内框）
            AddPl(mg, mg, w - mg, h - mg, ref ctx);

            string scaleStr = AfGeom.FormatScaleText(p.ScaleK);
            // Title order: DocTitle, then the document file name without extension, then a fixed
            // default when the document has no path.
            string title = !string.IsNullOrWhiteSpace(opt.DocTitle) ? opt.DocTitle
                : (string.IsNullOrWhiteSpace(ctx.doc.Path) ? "图纸" : System.IO.Path.GetFileNameWithoutExtension(ctx.doc.Path));
            string subject = string.Format("{0} ({1}/{2})", title, p.Index + 1, totalCount);
            string paperName = AfOpt.PaperName(opt.PaperKind, p.PaperW, p.PaperH);

            // FrameStyle 0 draws the full title block; any other value draws a one-line caption.
            if (opt.FrameStyle == 0)
            {
                // 正规标题栏：装订边内对齐，高度 = TitleH
                double cellBot = mg;
                // The title block sits on the bottom of the inner border and is TitleH tall.
                double cellTop = mg + p.TitleH;
                double left = mg, right = w - mg, winW = right - left;
                // 横线：标题栏顶边
                AddLn(left, cellTop, right, cellTop, ref ctx);
                // 三条竖线：左 36% 用于"图名"，其后依次为"图幅+比例"、"单位+页码"、"日期+品牌"
                double x1 = left + winW * 0.36, x2 = left + winW * 0.56, x3 = left + winW * 0.74;
                // Column lines at 36%, 56% and 74% of the inner width; for example, winW 1000 puts
                // x1 at left + 360.
                AddLn(x1, cellBot, x1, cellTop, ref ctx);
                AddLn(x2, cellBot, x2, cellTop, ref ctx);
                AddLn(x3, cellBot, x3, cellTop, ref ctx);

                // 中线：右侧各栏分为上下两行
                double midY = (cellBot + cellTop) * 0.5;
                // The middle line starts at x1, so the title column stays a single tall cell.
                AddLn(x1, midY, right, midY, ref ctx);

                double th2 = 4.4 * lw, tsm = 3.0 * lw;
                double gap = 3.5 * lw;       // 文本水平内边距
                // 图名：横跨两行，按中线垂直居中
                AddTxt("图名：" + subject, left + gap, midY, th2, TextJustification.MiddleLeft, x1 - left - gap * 1.6, ref ctx);
                // 图幅 / 比例：上下各一行
                AddTxt("图幅：" + paperName, x1 + gap, (midY + cellTop) * 0.5, tsm, TextJustification.MiddleLeft, x2 - x1 - gap * 1.6, ref ctx);
                // Each text gets its cell width minus 1.6 padding as a maximum, which AddTxt
                // enforces by shrinking the height.
                AddTxt("比例：" + scaleStr,  x1 + gap, (cellBot + midY) * 0.5, tsm, TextJustification.MiddleLeft, x2 - x1 - gap * 1.6, ref ctx);
                // 单位 / 页码：上下各一行
                AddTxt("单位：mm", x2 + gap, (midY + cellTop) * 0.5, tsm, TextJustification.MiddleLeft, x3 - x2 - gap * 1.6, ref ctx);
                AddTxt("页码：" + (p.Index + 1) + " / " + totalCount, x2 + gap, (cellBot + midY) * 0.5, tsm, TextJustification.MiddleLeft, x3 - x2 - gap * 1.6, ref ctx);
                // 日期 / 品牌署名：上下各一行
                AddTxt("日期：" + DateTime.Now.ToString("yyyy-MM-dd"), x3 + gap, (midY + cellTop) * 0.5, tsm, TextJustification.MiddleLeft, right - x3 - gap * 1.6, ref ctx);
                AddTxt("ACUTE 锐角", x3 + gap, (cellBot + midY) * 0.5, tsm, TextJustification.MiddleLeft, right - x3 - gap * 1.6, ref ctx);
            }
            else
            {
                // 简洁模式：右下角一行 = 纸名 + 比例 + 页码
                double thSlim = 3.6 * lw;
                // Anchored bottom-right, 4 × lw inside the inner border, and limited to 80% of the
                // width between the margins.
                AddTxt(string.Format("{0}  比例 {1}  ({2}/{3})", paperName, scaleStr, p.Index + 1, totalCount),
                       w - mg - 4 * lw, mg + 4 * lw, thSlim, TextJustification.BottomRight, (w - 2 * mg) * 0.8, ref ctx);
            }
            return ctx.created;
        }
        #endregion
        #region 布置（锚点=原物件几何包围盒中心，原件带智能标记联动）
        /// <summary>
        /// 核心排版：对每组
        /// • 取要布置的物件（CopySource 时为新副本，原物件不动；否则为原物件）；
        /// • 以投影包围盒中心为基点按 ObjScale 缩放物件，并统一缩放标注/文字/智能标记；
        /// • 把包围盒中心平移到图框内容区中心；
        /// • 绘制图框。
        /// </summary>
        public static List<Guid> ApplyPlans(RhinoDoc doc, Plane plane, Point2d origin,
                                            IList<GroupPlan> plans, AfOpt opt)
        {
            var created = new List<Guid>();
            // The frame layer is resolved once for all plans.
            int frameLayer = EnsureLayer(doc, LayerFrameName, Color.Black);

            foreach (var p in plans)
            {
                // ① 取本组要布置的物件集合（副本模式=副本集合；原位模式=选中的原件）
                var grpObjs = new List<RhinoObject>(p.Objs.Count);
                // Copy mode adds new objects and leaves the originals in place; otherwise the
                // originals themselves are moved.
                if (opt.CopySource)
                {
                    // 逐个复制，并为副本重建对应的新群组
                    var oldToNewGroup = new Dictionary<int, int>();
                    foreach (var src in p.Objs)
                    {
                        if (src == null || src.IsDeleted) continue;
                        var attr = src.Attributes.Duplicate();
                        int[] oldGrps = attr.GetGroupList();
                        // Copies are taken out of their source groups and put into fresh groups.
                        // The mapping lasts for the whole plan, so objects that shared a group
                        // still share one new group.
                        attr.RemoveFromAllGroups();
                        if (oldGrps != null)
                        {
                            foreach (int oldG in oldGrps)
                            {
                                if (!oldToNewGroup.TryGetValue(oldG, out int newG))
                                {
                                    newG = doc.Groups.Add();
                                    oldToNewGroup[oldG] = newG;
                                }
                                attr.AddToGroup(newG);
                            }
                        }
                        // A failed add (empty id) is skipped, so that object has no copy.
                        var newId = doc.Objects.Add(src.Geometry, attr);
                        if (newId != Guid.Empty)
                        {
                            var dup = doc.Objects.FindId(newId);
                            if (dup != null) grpObjs.Add(dup);
                        }
                    }
                }
                else
                {
                    foreach (var src in p.Objs)
                        if (src != null && !src.IsDeleted) grpObjs.Add(src);
                }
                // An empty group gets no frame, but it still counts in totalCount for the page
                // numbers.
                if (grpObjs.Count == 0) continue;

                // ② 包围盒中心 = 布置锚点
                var grpBB = BoundingBox.Empty;
                foreach (var o in grpObjs) grpBB.Union(o.Geometry.GetBoundingBox(true));
                // zRef is the signed distance of the box centre from the plane. Pivots, targets
                // and the frame all use it, so the objects keep their height above the plane.
                double zRef = grpBB.IsValid ? plane.DistanceTo(grpBB.Center) : 0.0;
                // Lower-left corner of this group's frame in plane coordinates.
                double ox = origin.X + p.LocalPos.X, oy = origin.Y + p.LocalPos.Y;

                // ③ 先缩放物件（以投影包围盒中心为基点）
                if (Math.Abs(p.ObjScale - 1.0) > 1e-9)
                {
                    // Copies sit where the originals were, so SrcBox still describes them and its
                    // centre works as the pivot.
                    var xformO = Transform.Scale(plane.PointAt(p.SrcBox.Cx, p.SrcBox.Cy, zRef), p.ObjScale);
                    for (int k = 0; k < grpObjs.Count; k++)
                    {
                        var newId = doc.Objects.Transform(grpObjs[k].Id, xformO, true);
                        // Transforming with delete-original can return a new id, so the reference
                        // is refreshed for the later steps.
                        if (newId != Guid.Empty) grpObjs[k] = doc.Objects.FindId(newId) ?? grpObjs[k];
                    }
                }

                // ④ 统一标注/文字/智能标记的视觉缩放
                ScaleAnnotations(doc, grpObjs, p.ScaleK, p.ObjScale, opt.AdjustText, opt.PaperTextH);

                // ⑤ 再平移：把物件包围盒中心移到图纸内容区的中心
                double cox = ox + p.ContentMinX + p.AvailW * 0.5, coy = oy + p.ContentMinY + p.AvailH * 0.5;
                // Example: ox 0, ContentMinX 25, AvailW 370 gives cox = 0 + 25 + 185 = 210.
                var target = plane.PointAt(cox, coy, zRef);
                // Scaling about the SrcBox centre left that centre fixed, so it is still the
                // current anchor.
                var cur = plane.PointAt(p.SrcBox.Cx, p.SrcBox.Cy, zRef);
                var delta = target - cur;
                if (delta.Length > 1e-9)
                {
                    var xf = Transform.Translation(delta);
                    foreach (var o in grpObjs)
                        doc.Objects.Transform(o.Id, xf, true);
                }

                // ⑥ 绘制图框
                // Only frame object ids are returned, not the moved or copied objects.
                created.AddRange(DrawFrame(doc, plane, ox, oy, zRef, p, plans.Count, frameLayer, opt));
            }
            return created;
        }

        /// <summary>
        /// Every frame object goes on the frame layer, in this frame's group, with the frame tag.
        /// </summary>
        static ObjectAttributes MakeAttr(ref FrameCtx ctx)
        {
            var attr = ctx.doc.CreateDefaultAttributes();
            attr.LayerIndex = ctx.frameLayer;
            attr.AddToGroup(ctx.grpIdx);
            attr.SetUserString(KeyFrameTag, "1");
            return attr;
        }

        /// <summary>
        /// Maps local (u, v) to a world point on the plane at height z, offset by the frame corner.
        /// </summary>
        static Point3d PtW(double u, double v, ref FrameCtx ctx) { return ctx.plane.PointAt(ctx.x0 + u, ctx.y0 + v, ctx.z); }

        static void AddPl(double ux0, double uy0, double ux1, double uy1, ref FrameCtx ctx)
        {
            // Five points with the start repeated make a closed rectangle.
            var pl = new Polyline(new[] { PtW(ux0, uy0, ref ctx), PtW(ux1, uy0, ref ctx), PtW(ux1, uy1, ref ctx), PtW(ux0, uy1, ref ctx), PtW(ux0, uy0, ref ctx) });
            var id = ctx.doc.Objects.AddPolyline(pl, MakeAttr(ref ctx));
            if (id != Guid.Empty) ctx.created.Add(id);
        }

        static void AddLn(double ux0, double uy0, double ux1, double uy1, ref FrameCtx ctx)
        {
            var id = ctx.doc.Objects.AddLine(PtW(ux0, uy0, ref ctx), PtW(ux1, uy1, ref ctx), MakeAttr(ref ctx));
            if (id != Guid.Empty) ctx.created.Add(id);
        }

        static void AddTxt(string txt, double ux, double uy, double th, TextJustification just, double maxCellW, ref FrameCtx ctx)
        {
            // Empty text or a height ≤ 1e-6 adds nothing.
            if (string.IsNullOrEmpty(txt) || th <= 1e-6) return;
            var pl = new Plane(PtW(ux, uy, ref ctx), ctx.plane.XAxis, ctx.plane.YAxis);
            var te = new TextEntity { Plane = pl, PlainText = txt };
            var cur = ctx.doc.DimStyles.Current;
            var horizAlign = TextHorizontalAlignment.Left;
            var vertAlign = TextVerticalAlignment.Middle;
            // Only BottomRight and MiddleCenter change the alignment; every other justification
            // gets left/middle.
            if (just == TextJustification.BottomRight) { horizAlign = TextHorizontalAlignment.Right; vertAlign = TextVerticalAlignment.Bottom; }
            else if (just == TextJustification.MiddleCenter) { horizAlign = TextHorizontalAlignment.Center; vertAlign = TextVerticalAlignment.Middle; }
            if (cur != null)
            {
                te.DimensionStyleId = cur.Id;
                // The override copies the current style, forces in-plane orientation and sets the
                // alignment to match the justification.
                var ov = cur.Duplicate();
                ov.TextOrientation = TextOrientation.InPlane;
                ov.TextHorizontalAlignment = horizAlign;
                ov.TextVerticalAlignment = vertAlign;
                te.SetOverrideDimStyle(ov);
            }
            // 微软雅黑
            try { te.Font = new Rhino.DocObjects.Font("Microsoft YaHei"); } catch { }
            te.Justification = just;
            // DimensionScale 设为 1：页面已按 FrameScale 放大，字高即为最终尺寸。
            try
            {
                // A DimensionScale of 1 makes th the final height, since the frame is already
                // enlarged.
                te.DimensionScale = 1.0;
                te.TextHeight = th;
            }
            catch
            {
                te.TextHeight = th;
            }
            // 防溢出：若文本水平跨度超过分配的单元格宽度，等比缩小字高使其放入
            if (maxCellW > 1e-6)
            {
                // The width is measured in the text's own plane, so it matches the frame's
                // horizontal direction.
                var bbt = te.GetBoundingBox(pl);
                if (bbt.IsValid)
                {
                    double w = bbt.Max.X - bbt.Min.X;
                    if (w > maxCellW)
                    {
                        // Example: th 13.2, width 500, limit 400 gives 13.2 × 0.8 × 0.94 ≈ 9.93;
                        // the 0.94 factor leaves extra clearance.
                        double newTh = th * (maxCellW / w) * 0.94;
                        try { te.TextHeight = newTh; } catch { }
                    }
                }
            }
            // Only texts that were added successfully are recorded in the created list.
            var id = ctx.doc.Objects.AddText(te, MakeAttr(ref ctx));
            if (id != Guid.Empty) ctx.created.Add(id);
        }
        #endregion
    }
}
