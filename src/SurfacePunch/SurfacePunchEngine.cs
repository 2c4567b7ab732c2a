/*
 * Punches round, square or slot holes into picked Brep faces, laid out either as an even grid over
 * each face or as a row along a picked edge or curve. Run collects the targets and an optional
 * guide, measures the largest selected face to size the panel preview, then opens the settings
 * panel without blocking. An Idle handler polls the panel until it closes and then hands the
 * settings to Execute. Execute builds each face's size grid, plans hole frames, keeps only holes
 * that fit, trims or splits the face, and rejoins the kept faces. The same Opt values are also
 * read from and written to a text file so the next run starts from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

using Eto.Forms;

using Acute.Cmd._AcuteIni;
namespace Acute.Cmd.SurfacePunch
{
    /// <summary>
    /// 曲面开孔：圆 / 方 / 长圆孔。
    ///
    ///   · 按「份数」或间距排孔。给份数时按整个面（或整条切线）均分；
    ///     面是弧形的一样用，边长按等参线量实际的曲面长度。
    ///   · 沿切线开孔。选一条边或曲线，孔顺着它走，可让孔的长边转向切线。
    ///   · 可以选多个面，也可以只选多重曲面里的某几个面。
    ///   · 裁切、保留孔线、删除原物件、成组、选中结果都能勾上 / 关掉。
    /// </summary>
    public static class SurfacePunchEngine
    {
        /// <summary>
        /// Caps the holes planned along one axis and the holes kept per face, so a tiny pitch on a
        /// large face cannot produce an unbounded number of curves.
        /// </summary>
        private const int kMaxHoles = 20000;
        /// <summary>
        /// Number of points sampled on a planar face's outer loop when searching for its minimum
        /// bounding rectangle.
        /// </summary>
        private const int kOutlineSamples = 240;

        // ================================================================
        private class Target
        {
            /// <summary>
            /// Document id of the picked object; Execute looks it up again, so the object must
            /// still exist when the panel closes.
            /// </summary>
            public Guid Id;
            /// <summary>
            /// Set when the whole object was picked rather than a single face; FaceIndices then
            /// treats every face as selected.
            /// </summary>
            public bool AllFaces;
            /// <summary>
            /// Brep face indices picked as sub-objects; several picks on the same object add to the
            /// same set.
            /// </summary>
            public HashSet<int> FaceIdx = new HashSet<int>();
        }

        /// <summary>一个面开孔所需的尺寸网格。
        /// Planar＝在平面上按 (X,Y) 均分；Planar==false 的面用等参线量边长。</summary>
        private class FaceGrid
        {
            public bool Planar;
            public Plane Frame;     // 平面网格：原点在面上，XY 沿孔的排布方向
            public Surface Srf;     // 曲面网格
            public Curve IsoU;      // 沿 u 走的等参线，量 U 向长度
            public Curve IsoV;      // 沿 v 走的等参线，量 V 向长度
            /// <summary>
            /// Measured size of the face along the grid X (or U) direction: the long side of the
            /// bounding rectangle for planar faces, the length of IsoU for curved ones.
            /// </summary>
            public double W;
            /// <summary>
            /// Measured size along the grid Y (or V) direction, so W &gt;= H always holds for
            /// planar grids.
            /// </summary>
            public double H;
        }

        /// <summary>
        /// All panel settings in one object; the field order here matches the line order of the
        /// config file and the fields of the panel IO struct.
        /// </summary>
        public class Opt
        {
            /// <summary>
            /// 0 is a circle, 1 a square, anything else a slot; values outside 0..2 are clamped on
            /// load and on return from the panel.
            /// </summary>
            public int Shape;
            public double HoleDia = 8;
            public double SlotLen = 20;
            /// <summary>
            /// Rotation in degrees about the hole normal; circles ignore it.
            /// </summary>
            public double HoleAngle;
            /// <summary>
            /// Only honoured when a guide curve was picked; Run clears it otherwise.
            /// </summary>
            public bool AlongCurve;
            /// <summary>
            /// When true the Count fields split the available span evenly; when false the Pitch
            /// fields step across it.
            /// </summary>
            public bool ByCount;

            public double PitchX = 20, PitchY = 20;
            public int CountX = 5, CountY = 5;
            /// <summary>
            /// Shifts every odd row by half a pitch, which also drops one hole from that row.
            /// </summary>
            public bool Stagger;
            public double Margin = 10;

            /// <summary>
            /// Distance by which a hole centre is pushed sideways off the guide curve across the
            /// face.
            /// </summary>
            public double EdgeOffset = 15;

            /// <summary>
            /// Clear length kept at each end of the guide curve, measured beyond half a hole.
            /// </summary>
            public double EndMargin = 20;
            public double PitchL = 40;
            public int CountL = 6;
            /// <summary>
            /// Moves the holes to the other side of the guide curve.
            /// </summary>
            public bool FlipSide;
            /// <summary>
            /// Turns each hole so its local X axis follows the projected guide tangent.
            /// </summary>
            public bool FollowCurve = true;

            /// <summary>
            /// CutSurface and KeepCurves are the two outputs; with both off Execute does nothing.
            /// </summary>
            public bool CutSurface = true;
            public bool KeepCurves;
            public bool DeleteSource = true;
            public bool CreateGroup = true;
            public bool SelectAfter = true;
        }

        // ================================================================
        public static void Run()
        {
            // Everything below works on the active document; the Idle handler captures this same
            // doc.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                RhinoApp.WriteLine("未找到当前 Rhino 文档。");
                return;
            }
            // Floored so a zero model tolerance never reaches the geometry calls.
            double tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-6);

            // 选面
            var go = new GetObject();
            // Sub-object selection lets the user pick a single face of a polysurface, which later
            // arrives as a BrepFace component index.
            go.SetCommandPrompt("选择要开孔的曲面或合并的多重曲面（按住 Ctrl+Shift 可只点其中一个面）");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Extrusion;
            go.SubObjectSelect = true;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.EnableClearObjectsOnEntry(false);
            go.EnableUnselectObjectsOnExit(false);
            go.DeselectAllBeforePostSelect = false;
            if (go.GetMultiple(1, 0) != GetResult.Object || go.ObjectCount == 0) return;

            // targets keeps pick order while map merges several face picks on one object into one
            // Target.
            var targets = new List<Target>();
            var map = new Dictionary<Guid, Target>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                ObjRef objRef = go.Object(i);
                RhinoObject rhinoObj = objRef.Object();
                if (rhinoObj == null) continue;
                // Extrusions and surfaces are converted so face indices are always Brep face
                // indices.
                Brep brep = AsBrep(rhinoObj.Geometry);
                if (brep == null) continue;

                Target t;
                if (!map.TryGetValue(rhinoObj.Id, out t))
                {
                    t = new Target { Id = rhinoObj.Id };
                    map[rhinoObj.Id] = t;
                    targets.Add(t);
                }
                ComponentIndex ci = objRef.GeometryComponentIndex;
                // A face pick with an index inside the Brep's face range selects that face; any
                // other pick (the whole object, or an out-of-range index) selects all faces.
                if (ci.ComponentIndexType == ComponentIndexType.BrepFace
                    && ci.Index >= 0 && ci.Index < brep.Faces.Count)
                    t.FaceIdx.Add(ci.Index);
                else
                    t.AllFaces = true;
            }
            if (targets.Count == 0)
            {
                RhinoApp.WriteLine("曲面开孔：选中的对象里没有曲面。");
                return;
            }

            // 沿着选的边 / 曲线开孔 —— 可选
            Curve guide3d = null;
            // Second, optional pick: pressing Enter leaves guide3d null and the command falls back
            // to grid layout.
            var go2 = new GetObject();
            go2.SetCommandPrompt("选择孔要沿着的边或曲线（直接回车＝不沿边，做阵列开孔）");
            go2.GeometryFilter = Rhino.DocObjects.ObjectType.Curve | Rhino.DocObjects.ObjectType.EdgeFilter;
            go2.AcceptNothing(true);
            go2.EnablePreSelect(false, true);
            go2.DeselectAllBeforePostSelect = false;
            if (go2.Get() == GetResult.Object && go2.ObjectCount > 0)
            {
                ObjRef cr = go2.Object(0);
                guide3d = cr.Curve();
                // The curve is duplicated because it is held by the Idle closure until the panel
                // closes.
                if (guide3d != null) guide3d = guide3d.DuplicateCurve();
            }

            // 量尺寸供面板预览用：取选面里最大的一个
            double sizeW = 0, sizeH = 0, guideLen = 0;
            int measured = 0;
            // Measures every selected face only to feed the panel preview; the real layout is
            // recomputed per face in Execute.
            foreach (var t in targets)
            {
                Brep brep = BrepOf(doc, t);
                if (brep == null) continue;
                foreach (int fi in FaceIndices(brep, t))
                {
                    BrepFace face = brep.Faces[fi];
                    FaceGrid gg = BuildGrid(face, tol);
                    if (gg == null) continue;
                    measured++;
                    // Keeps the W and H of the face with the largest W×H product, e.g. faces of
                    // 100×50 and 80×80 give 80×80.
                    if (gg.W * gg.H > sizeW * sizeH) { sizeW = gg.W; sizeH = gg.H; }
                    // Reports the longest piece of the guide pulled onto any selected face, so the
                    // preview can size the row.
                    if (guide3d != null)
                    {
                        Curve gof = PullGuideToFace(guide3d, face, tol);
                        if (gof != null) guideLen = Math.Max(guideLen, gof.GetLength());
                    }
                }
            }
            // No selected face could be measured, so there is nothing to lay holes on.
            if (measured == 0)
            {
                RhinoApp.WriteLine("曲面开孔：选中的面都量不出尺寸(可能是退化面)。");
                return;
            }
            if (sizeW <= 0 || sizeH <= 0)
            {
                RhinoApp.WriteLine("曲面开孔：量不出可用的面尺寸。");
                return;
            }

            // The settings panel is provided by SurfacePunchNative; when it cannot be loaded its
            // message is shown and the command stops.
            string nativeMsg;
            if (!SurfacePunchNative.EnsureLoaded(out nativeMsg)) { Dialogs.ShowMessage(nativeMsg, "曲面开孔"); return; }

            var opt = LoadCfg();
            // Without a guide the along-curve mode would have nothing to follow, so it is forced
            // off before the panel sees it.
            if (guide3d == null) opt.AlongCurve = false;
            // Copies the remembered settings into the panel struct and adds the measured sizes
            // used by the preview.
            var io = ToIO(opt);
            io.sizeW = sizeW;
            io.sizeH = sizeH;
            io.guideLen = guideLen;

            // 无窗口模式打开面板 + 空闲时轮询，不堵 Rhino 主线程。
            int open;
            // Any exception from opening the panel is caught and shown as a message, and the
            // command stops.
            try { open = SurfacePunchNative.ShowSurfacePunchDialogModeless(ref io); }
            catch (Exception ex) { Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "曲面开孔"); return; }
            // Status 1 means a panel is already showing; any status except 0 or 1 is treated as a
            // failure.
            if (open == 1) { RhinoApp.WriteLine("曲面开孔：面板已在打开状态。"); return; }
            if (open != 0) { RhinoApp.WriteLine("曲面开孔：面板打开失败。"); return; }

            // Declared before assignment so the lambda can remove itself from RhinoApp.Idle.
            EventHandler onIdle = null;
            onIdle = (sender, ev) =>
            {
                // Filled by the poll with the panel's current values once it has closed.
                SurfacePunchNative.SurfacePunchIO o = default(SurfacePunchNative.SurfacePunchIO);
                int outcome = 1, st;
                // An exception while polling unhooks the handler so it does not fire on every idle
                // tick.
                try { st = SurfacePunchNative.SurfacePunchDialogPoll(ref o, ref outcome); }
                catch { RhinoApp.Idle -= onIdle; return; }
                if (st == 0) return;                                  // 还没按确定 / 取消
                // Unhooked before any work so Execute runs at most once for this panel.
                RhinoApp.Idle -= onIdle;
                // With status 1 and outcome 1 the panel values are saved and the command then reports
                // cancelled.
                if (st == 1 && outcome == 1) SaveCfg(FromIO(o));
                // Execution goes on only when st is 1 and outcome is 0; every other finished status
                // reports cancelled.
                if (st != 1 || outcome != 0) { RhinoApp.WriteLine("曲面开孔：已取消。"); return; }

                // FromIO clamps the panel values, so Execute gets a positive diameter, pitches and
                // counts.
                Opt opt2 = FromIO(o);
                SaveCfg(opt2);
                // Exceptions are reported to the command line because nothing above this handler
                // would catch them.
                try { Execute(doc, targets, guide3d, opt2); }
                catch (Exception ex) { RhinoApp.WriteLine("曲面开孔异常：" + ex.Message); }
            };
            RhinoApp.Idle += onIdle;
        }

        /// <summary>
        /// Processes each target in turn inside one undo record, collects new object ids, then
        /// groups and selects them.
        /// </summary>
        private static void Execute(RhinoDoc doc, List<Target> targets, Curve guide3d, Opt o)
        {
            double tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-6);
            if (!o.CutSurface && !o.KeepCurves)
            {
                RhinoApp.WriteLine("曲面开孔：没勾任何输出，什么也没做。");
                return;
            }
            // The along-curve mode needs both the setting and a picked guide.
            bool alongCurve = o.AlongCurve && guide3d != null;

            // One undo record covers every added and deleted object, so a single undo reverts the
            // whole command.
            uint undo = doc.BeginUndoRecord("曲面开孔");
            var created = new List<Guid>();
            int totalHoles = 0, failed = 0, touched = 0, objOk = 0;
            try
            {
                // Redraw is turned off while objects are added and turned back on in finally, even
                // after an exception.
                doc.Views.RedrawEnabled = false;

                foreach (var t in targets)
                {
                    // The object is looked up again because it may have been deleted while the
                    // panel was open.
                    RhinoObject rhinoObj = doc.Objects.FindId(t.Id);
                    if (rhinoObj == null) continue;
                    Brep brep = AsBrep(rhinoObj.Geometry);
                    if (brep == null) continue;
                    // Copied so the new curves and Breps keep the source object's layer and other
                    // attributes.
                    ObjectAttributes attrs = rhinoObj.Attributes.Duplicate();

                    var sel = new HashSet<int>(FaceIndices(brep, t));
                    var keepers = new List<Brep>();
                    var newCurves = new List<Curve>();
                    int nHole = 0; bool cutDone = false;

                    // Loops over all faces, not just the selected ones, because unselected faces
                    // must go into keepers for the rejoined result to stay whole.
                    for (int fi = 0; fi < brep.Faces.Count; fi++)
                    {
                        BrepFace face = brep.Faces[fi];
                        // Faces that are not selected, cannot be measured, or have no guide on
                        // them are passed through unchanged.
                        if (!sel.Contains(fi)) { AddFace(keepers, face, o.CutSurface); continue; }

                        FaceGrid g = BuildGrid(face, tol);
                        if (g == null) { AddFace(keepers, face, o.CutSurface); continue; }
                        List<Plane> planes;
                        if (alongCurve)
                        {
                            Curve gof = PullGuideToFace(guide3d, face, tol);
                            if (gof == null) { AddFace(keepers, face, o.CutSurface); continue; }
                            planes = PlanAlongPlanes(face, gof, o, tol);
                        }
                        else
                        {
                            planes = PlanGridPlanes(g, o);
                        }
                        List<Point3d> cCentres;
                        // BuildHoles returns the hole curves that fit together with their centres
                        // in the same order; CutCurved uses the centres to find the plugs to
                        // discard.
                        List<Curve> cutters = BuildHoles(face, g, planes, o, tol, out cCentres);
                        // touched counts faces that reached hole building, including faces where
                        // no hole fitted.
                        touched++;

                        if (cutters.Count == 0) { AddFace(keepers, face, o.CutSurface); continue; }
                        nHole += cutters.Count;
                        // Duplicates are kept so later trimming cannot change the curves that are
                        // added to the document.
                        if (o.KeepCurves) newCurves.AddRange(cutters.Select(c => c.DuplicateCurve()));

                        if (o.CutSurface)
                        {
                            List<Brep> halves = CutFace(face, g, cutters, cCentres, o, tol);
                            if (halves == null || halves.Count == 0)
                            {
                                // A face that could not be trimmed is kept uncut and counted in
                                // the failure message.
                                AddFace(keepers, face, true);   // 裁不开就保留原面
                                failed++;
                            }
                            else { keepers.AddRange(halves); cutDone = true; }
                        }
                    }

                    totalHoles += nHole;
                    // Objects with no hole on any face are left unchanged: no curves, no Breps, no
                    // deletion.
                    if (nHole == 0) continue;
                    objOk++;

                    foreach (Curve cv in newCurves)
                    {
                        Guid cid = doc.Objects.AddCurve(cv, attrs);
                        if (cid != Guid.Empty) created.Add(cid);
                    }

                    // New Breps are added only if at least one face was actually cut; otherwise
                    // the source stays as it was.
                    if (o.CutSurface && cutDone)
                    {
                        // Joins the cut faces and the untouched faces back into polysurfaces; if
                        // joining returns nothing the loose faces are added instead.
                        Brep[] joined = Brep.JoinBreps(keepers, tol);
                        List<Brep> finalBreps = (joined != null && joined.Length > 0)
                            ? joined.ToList() : keepers;
                        foreach (Brep res in finalBreps)
                        {
                            if (res == null || !res.IsValid) continue;
                            Guid rid = doc.Objects.AddBrep(res, attrs);
                            if (rid != Guid.Empty) created.Add(rid);
                        }
                        // The source object is deleted only after its replacement Breps have been
                        // added.
                        if (o.DeleteSource) doc.Objects.Delete(t.Id, true);
                    }
                }

                if (created.Count > 0)
                {
                    // A group needs at least two objects; one new object is left ungrouped.
                    if (o.CreateGroup && created.Count > 1)
                    {
                        int gi = doc.Groups.Add();
                        if (gi >= 0) doc.Groups.AddToGroup(gi, created);
                    }
                    if (o.SelectAfter)
                    {
                        doc.Objects.UnselectAll();
                        foreach (Guid id in created) doc.Objects.Select(id, true);
                    }
                }

                // Counts are reported only when some hole was placed; otherwise the message points
                // at the size, margin or pitch.
                RhinoApp.WriteLine(totalHoles > 0
                    ? string.Format("曲面开孔完成：{0} 个对象、{1} 个面，共 {2} 个孔{3}。",
                        objOk, touched, totalHoles,
                        failed > 0 ? string.Format("（{0} 个面裁剪失败，已按原样保留）", failed) : "")
                    : "曲面开孔：按当前参数一个孔也放不下（孔太大 / 边距太大 / 间距太大）。");
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
                // A zero serial means no undo record was started, so there is nothing to close.
                if (undo != 0u) doc.EndUndoRecord(undo);
                doc.Views.Redraw();
            }
        }

        // ==================== 面的保留体 ====================
        private static void AddFace(List<Brep> keepers, BrepFace face, bool cutting)
        {
            // 不裁切时只出孔线，不收集面。
            if (!cutting) return;
            // Copies the single face as its own Brep; the false argument keeps its original trims.
            Brep single = face.DuplicateFace(false);
            if (single != null) keepers.Add(single);
        }

        // ==================== 量面尺寸 / 定网格方向 ====================
        private static FaceGrid BuildGrid(BrepFace face, double tol)
        {
            // Planar faces get a min-area rectangle frame; anything else is measured along its iso
            // curves.
            if (face == null) return null;
            Plane pl;
            if (face.TryGetPlane(out pl, tol)) return PlanarGrid(face, pl);
            return CurvedGrid(face, tol);
        }

        /// <summary>平面面：最小外接矩形法。网格原点取外接矩形的中心，
        /// X 轴沿矩形的长边。</summary>
        private static FaceGrid PlanarGrid(BrepFace face, Plane pl)
        {
            // A planar face is measured from points sampled on its outer loop, so inner holes do
            // not change the rectangle.
            List<Point3d> outline = OutlinePoints(face, kOutlineSamples);
            if (outline.Count < 3) return null;

            var pts2 = new List<Point2d>(outline.Count);
            foreach (Point3d p in outline)
            {
                Point3d l;
                // Points are mapped into the face plane's 2D coordinates; any point that fails to
                // map is skipped.
                if (pl.RemapToPlaneSpace(p, out l)) pts2.Add(new Point2d(l.X, l.Y));
            }
            if (pts2.Count < 3) return null;

            // 每条边的方向试一遍，取外接矩形面积最小的那个
            double bestAr = double.MaxValue, bestAng = 0, bestLen = 0, bestWid = 0;
            double bcx = 0, bcy = 0;
            for (int i = 0; i < pts2.Count; i++)
            {
                Point2d a = pts2[i], b = pts2[(i + 1) % pts2.Count];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                // Skips repeated sample points that would give an undefined direction.
                if (dx * dx + dy * dy < 1e-18) continue;
                double ang = Math.Atan2(dy, dx);
                // Rotates every point by −ang so this segment lies along X, then takes the
                // axis-aligned extents.
                double cs = Math.Cos(-ang), sn = Math.Sin(-ang);
                double mnx = double.MaxValue, mxx = double.MinValue;
                double mny = double.MaxValue, mxy = double.MinValue;
                foreach (Point2d q in pts2)
                {
                    double rx = q.X * cs - q.Y * sn;
                    double ry = q.X * sn + q.Y * cs;
                    if (rx < mnx) mnx = rx; if (rx > mxx) mxx = rx;
                    if (ry < mny) mny = ry; if (ry > mxy) mxy = ry;
                }
                double len = mxx - mnx, wid = mxy - mny;
                double ar = len * wid;
                // A tiny tolerance keeps the first of several nearly equal areas, so near-equal
                // rectangles do not flip the choice.
                if (ar < bestAr - 1e-9)
                {
                    bestAr = ar; bestAng = ang; bestLen = len; bestWid = wid;
                    // The rectangle centre is found in rotated coordinates and rotated back by
                    // +ang into plane coordinates.
                    double ccx = (mnx + mxx) / 2, ccy = (mny + mxy) / 2;
                    double cc = Math.Cos(ang), ss = Math.Sin(ang);
                    bcx = ccx * cc - ccy * ss;
                    bcy = ccx * ss + ccy * cc;
                }
            }
            // A degenerate outline (all points collinear or coincident) gives no usable rectangle.
            if (bestAr >= double.MaxValue || bestLen <= 0 || bestWid <= 0) return null;

            // 让 X 轴始终沿外接矩形的长边：宽比长大时转 90 度并交换长宽。
            if (bestWid > bestLen)
            {
                bestAng += Math.PI / 2;
                double t = bestLen; bestLen = bestWid; bestWid = t;
            }

            // Builds the grid X axis in 3D from the chosen angle in the plane's XY; Y completes a
            // right-handed frame with the plane normal.
            Vector3d xl = pl.XAxis * Math.Cos(bestAng) + pl.YAxis * Math.Sin(bestAng);
            Vector3d yl = Vector3d.CrossProduct(pl.ZAxis, xl);
            // The frame origin is the rectangle centre, so grid offsets of ±W/2 and ±H/2 reach the
            // rectangle's sides.
            var frame = new Plane(pl.PointAt(bcx, bcy), xl, yl);
            if (!frame.IsValid) return null;

            return new FaceGrid { Planar = true, Frame = frame, W = bestLen, H = bestWid };
        }

        /// <summary>非平面面：直接拿曲面自带的 u、v 等参线量长度。</summary>
        private static FaceGrid CurvedGrid(BrepFace face, double tol)
        {
            // Works on the untrimmed underlying surface, so the measured lengths span the full
            // parameter domain and not just the trimmed face.
            Surface srf = face.UnderlyingSurface();
            if (srf == null) return null;
            Interval du = srf.Domain(0), dv = srf.Domain(1);
            Curve isoU = srf.IsoCurve(0, dv.Mid);   // 沿 u 走一整条，量 U 向长度
            Curve isoV = srf.IsoCurve(1, du.Mid);   // 沿 v 走一整条，量 V 向长度
            if (isoU == null || isoV == null) return null;
            double lu = isoU.GetLength(), lv = isoV.GetLength();
            // Rejects faces whose iso curves are no longer than the tolerance, e.g. a collapsed or
            // sliver surface.
            if (lu <= tol || lv <= tol) return null;
            return new FaceGrid { Planar = false, Srf = srf, IsoU = isoU, IsoV = isoV, W = lu, H = lv };
        }

        private static List<Point3d> OutlinePoints(BrepFace face, int n)
        {
            var pts = new List<Point3d>();
            BrepLoop outer = face.OuterLoop;
            if (outer == null) return pts;
            Curve oc = outer.To3dCurve();
            if (oc == null) return pts;

            // Divides the loop into n equal-length spans, including the end point; if division
            // fails only the start point is returned, which PlanarGrid then rejects.
            double[] prms = oc.DivideByCount(n, true);
            if (prms == null || prms.Length == 0) { pts.Add(oc.PointAtStart); return pts; }

            foreach (double t in prms) pts.Add(oc.PointAt(t));
            return pts;
        }

        // ==================== 排孔位置 ====================
        /// <summary>孔在排布 X / Y 方向上的半宽（按孔的转角投影）。</summary>
        private static void HoleHalfSize(Opt o, out double hx, out double hy)
        {
            // The diameter is floored at 0.001 so zero or negative input still yields a real hole.
            double dia = Math.Max(0.001, o.HoleDia);
            if (o.Shape == 0) { hx = hy = dia / 2; return; }
            // For a slot the long side is the slot length, but never less than the diameter.
            double along = o.Shape == 2 ? Math.Max(dia, o.SlotLen) : dia;
            double rad = RhinoMath.ToRadians(o.HoleAngle);
            double cs = Math.Abs(Math.Cos(rad)), sn = Math.Abs(Math.Sin(rad));
            // Half-extents of the rotated hole along the grid axes; e.g. an 8×20 slot at 90° gives
            // hx = 4 and hy = 10.
            hx = along / 2 * cs + dia / 2 * sn;
            hy = along / 2 * sn + dia / 2 * cs;
        }

        /// <summary>沿切线方向孔的半长；孔不随切线转时取两向中较大的那个。</summary>
        private static double HoleHalfAlong(Opt o)
        {
            double hx, hy;
            HoleHalfSize(o, out hx, out hy);
            // When holes keep a fixed angle the larger half-extent is used, so a hole in any
            // direction still clears the end margin.
            return o.FollowCurve ? hx : Math.Max(hx, hy);
        }

        /// <summary>给「总长」和「每行个数 / 间距」返回一串坐标位置(相对于中心点的偏移)。</summary>
        private static List<double> PlanAxis(double span, bool byCount, double pitch, int count)
        {
            var vs = new List<double>();
            int n; double p;
            // By count: count 5 over a span of 72 gives pitch 18 and offsets −36, −18, 0, 18, 36;
            // a single hole sits at offset 0.
            if (byCount) { n = Math.Max(1, count); p = n > 1 ? span / (n - 1) : 0; }
            else
            {
                // By pitch: span 72 with pitch 20 gives floor(3.6) + 1 = 4 holes, centred as −30,
                // −10, 10, 30.
                p = Math.Max(1e-6, pitch);
                n = (int)Math.Floor(span / p + 1e-9) + 1;
                if (n < 1) n = 1;
                if (n > kMaxHoles) n = kMaxHoles;
            }
            double full = (n - 1) * p;
            // Offsets are symmetric about zero, i.e. the centre of the face or of the guide curve.
            for (int k = 0; k < n; k++) vs.Add(-full / 2 + k * p);
            return vs;
        }

        /// <summary>平齐孔在面上的位置。两个方向各留了避开边缘的边距,边距放不下就返回空表 ⇒
        /// 这面收不到孔。</summary>
        private static List<Plane> PlanGridPlanes(FaceGrid g, Opt o)
        {
            var planes = new List<Plane>();
            double hx, hy;
            HoleHalfSize(o, out hx, out hy);
            // A negative margin is treated as zero.
            double bx = Math.Max(0, o.Margin);

            // 各方向能放开的总范围 = 面长 − 两边各让出边距 + 半个孔
            double spanX = g.W - 2 * (bx + hx);
            double spanY = g.H - 2 * (bx + hy);
            // Slightly negative spans from rounding are allowed and set to zero, which gives one
            // centred hole; clearly negative spans give no holes.
            if (spanX < -1e-9 || spanY < -1e-9) return planes;
            spanX = Math.Max(0, spanX); spanY = Math.Max(0, spanY);

            List<double> xs = PlanAxis(spanX, o.ByCount, o.PitchX, o.CountX);
            List<double> ys = PlanAxis(spanY, o.ByCount, o.PitchY, o.CountY);
            // Staggering needs at least two columns, since odd rows use the midpoints between
            // columns.
            bool stag = o.Stagger && xs.Count >= 2;

            for (int iy = 0; iy < ys.Count; iy++)
            {
                var row = new List<double>();
                if (stag && (iy % 2) == 1)
                    for (int k = 0; k + 1 < xs.Count; k++) row.Add((xs[k] + xs[k + 1]) / 2);
                else
                    row.AddRange(xs);

                foreach (double x in row)
                {
                    Plane pl;
                    // Positions that cannot be mapped onto the surface are skipped without
                    // stopping the row.
                    if (SpotPlane(g, x, ys[iy], out pl)) planes.Add(pl);
                }
                // Checked once per row, so the plan can exceed kMaxHoles by up to one row;
                // BuildHoles caps what is kept.
                if (planes.Count > kMaxHoles) break;
            }
            return planes;
        }

        /// <summary>沿切线排孔位置。两端各留端距 + 半个孔，孔心从切线沿面偏出 EdgeOffset。</summary>
        private static List<Plane> PlanAlongPlanes(BrepFace face, Curve gof, Opt o, double tol)
        {
            var planes = new List<Plane>();
            // The row is centred on the middle of the pulled guide, so offset al maps to arc
            // length total/2 + al.
            double total = gof.GetLength();
            double halfHole = HoleHalfAlong(o);
            // E.g. guide 300, end margin 20, half hole 4 gives span 252; pitch 40 then places 7
            // holes.
            double span = total - 2 * (Math.Max(0, o.EndMargin) + halfHole);
            if (span < -1e-9) return planes;
            span = Math.Max(0, span);
            List<double> along = PlanAxis(span, o.ByCount, o.PitchL, o.CountL);
            double side = o.FlipSide ? -1 : 1;

            foreach (double al in along)
            {
                double len = total / 2 + al;
                double t;
                // Arc length is converted to a curve parameter so holes are spaced evenly by
                // length, not by parameter.
                if (!gof.LengthParameter(len, out t)) continue;
                Point3d cp = gof.PointAt(t);
                Vector3d tanv = gof.TangentAt(t);
                if (!tanv.Unitize()) continue;
                double u, v;
                // The face normal is taken at the guide point, not at the shifted centre.
                if (!face.ClosestPoint(cp, out u, out v)) continue;

                // 在面上找一条＝法向 × 切线 的方向 ⇒ 孔心离切线出去 side × EdgeOffset，
                // 孔不骑在边线上。FlipSide 换到另一侧。
                Vector3d ng = FaceNormal(face, u, v);
                Vector3d outDir = Vector3d.CrossProduct(ng, tanv);
                if (!outDir.Unitize()) continue;
                // The centre is pushed EdgeOffset along the direction across the face, then pulled
                // back onto the face by ClosestPoint.
                Point3d sc = cp + outDir * (side * o.EdgeOffset);
                double su, sv;
                if (!face.ClosestPoint(sc, out su, out sv)) continue;
                Plane pl;
                // The hole frame comes from the face at the shifted point, so its Z axis follows
                // the face normal there.
                if (!face.FrameAt(su, sv, out pl) || !pl.IsValid) continue;

                // 孔的长边转到切线方向。
                if (o.FollowCurve)
                {
                    Vector3d zAx = pl.ZAxis;
                    Vector3d d2 = tanv - tanv * zAx * zAx;   // 把沿着孔轴向的分量去掉，切线在面上的投影
                    if (d2.Unitize())
                    {
                        Vector3d y2 = Vector3d.CrossProduct(zAx, d2);
                        // Rebuilds the frame with the projected tangent as X, keeping the face
                        // normal as Z; if the tangent is parallel to Z the original frame is kept.
                        Plane q = new Plane(pl.Origin, d2, y2);
                        if (q.IsValid) pl = q;
                    }
                }
                planes.Add(pl);
                // Stops once kMaxHoles frames are collected for this face.
                if (planes.Count >= kMaxHoles) break;
            }
            return planes;
        }

        /// <summary>在一个面上造好所有孔的截面线，放不下（出界或碰到边界）的孔不要。</summary>
        private static List<Curve> BuildHoles(BrepFace face, FaceGrid g, List<Plane> planes,
            Opt o, double tol, out List<Point3d> centers)
        {
            var closed = new List<Curve>();
            centers = new List<Point3d>();
            // Returns empty lists of curves and centres when there is nothing to place.
            if (planes == null || planes.Count == 0) return closed;

            List<Curve> boundaryCrvs;
            List<BoundingBox> boundaryBoxes;
            // Boundary curves and their boxes are built once per face and reused for every hole;
            // curved faces use pulling instead of intersection.
            if (g.Planar)
            {
                boundaryCrvs = LoopCurves(face);
                boundaryBoxes = boundaryCrvs.Select(c => c.GetBoundingBox(true)).ToList();
            }
            else { boundaryCrvs = null; boundaryBoxes = null; }

            // 用「比你要孔边距略小一点」的测试孔去问一遍 ⇒ 这样落在边距正好这个边界上的
            // 孔不会因为浮点误差被判成出界，也就不会被整个剪掉。
            double fit = Math.Max(10 * tol, 1e-4);
            // The test hole is grown by the margin less a small fit amount; e.g. margin 10, tol
            // 0.001 gives inflate 9.99, and the shrink is limited to a quarter of the diameter.
            double inflate = Math.Max(o.Margin - fit, -Math.Max(0.001, o.HoleDia) / 4);

            foreach (Plane pl in planes)
            {
                // Built with the same frame and rotation as the real hole, so the two are
                // concentric.
                Curve test = MakeHoleCurve(pl, o, inflate, tol);   // 边距判定用的，比真孔大一圈边距
                Curve hole = MakeHoleCurve(pl, o, 0, tol);         // 实际剪上去的那个
                if (test == null || hole == null) continue;

                if (g.Planar)
                {
                    // A planar hole is kept only if its centre is inside the face and its grown
                    // test outline touches no loop.
                    if (!FitsPlanar(face, test, boundaryCrvs, boundaryBoxes, pl.Origin, tol))
                        continue;                       // 被切 / 碰着内圈 ⇒ 这个孔不要
                    // 平面面上的孔就在面所在的平面里，截面线就是它自己，不用再拉到面上。
                    closed.Add(hole);
                    centers.Add(pl.Origin);
                }
                else
                {
                    // 曲面上：测试孔拉到面上后仍是一整条闭合线，才算整个落在面上。
                    if (!PullsWhole(face, test, tol)) continue;
                    // The real hole is pulled onto the face and used as the split curve; it must
                    // come back as one closed curve.
                    Curve[] pulled = Curve.PullToBrepFace(hole, face, tol);
                    if (pulled == null || pulled.Length != 1 || !pulled[0].IsClosed) continue;
                    closed.Add(pulled[0]);
                    // The centre stays the frame origin, which is on the face because the frame
                    // was built from face parameters.
                    centers.Add(pl.Origin);
                }
                // Stops once kMaxHoles holes are kept on this face.
                if (closed.Count >= kMaxHoles) break;
            }
            return closed;
        }

        /// <summary>按网格坐标 (x, y)（相对面中心的偏移）求孔位的坐标系。</summary>
        private static bool SpotPlane(FaceGrid g, double x, double y, out Plane hp)
        {
            if (g.Planar)
            {
                // Planar holes all share the grid frame's axes, offset by (x, y) from the
                // rectangle centre.
                hp = new Plane(g.Frame.PointAt(x, y), g.Frame.XAxis, g.Frame.YAxis);
                return hp.IsValid;
            }

            // 根据面上的等参线，让孔的中心均分排布 -->  面的坐标系
            hp = Plane.WorldXY;
            double lu;
            // Curved faces map offsets by arc length: x runs along IsoU from its start at W/2 + x,
            // so x = 0 lands at mid-length.
            if (!g.IsoU.LengthParameter(g.W / 2 + x, out lu)) return false;   // U 方向，找 U
            double lv;
            if (!g.IsoV.LengthParameter(g.H / 2 + y, out lv)) return false;   // V 方向，找 V
            // Uses u from IsoU and v from IsoV together; both iso curves pass through the middle
            // of the domain, so this is an approximation away from the centre lines.
            return g.Srf.FrameAt(lu, lv, out hp) && hp.IsValid;
        }

        /// <summary>把引导线拉到面上，取最长的那条当「切线」。</summary>
        private static Curve PullGuideToFace(Curve guide, BrepFace face, double tol)
        {
            try
            {
                // Pulling can split the guide where it leaves the face; only the longest piece is
                // used.
                Curve[] pulled = Curve.PullToBrepFace(guide, face, tol);
                if (pulled == null || pulled.Length == 0) return null;
                Curve take = null; double best = 0;
                foreach (Curve c in pulled)
                {
                    if (c == null) continue;
                    double len = c.GetLength();
                    if (len > best) { best = len; take = c; }
                }
                // Pieces no longer than the tolerance are treated as no guide on this face.
                return (take != null && best > tol) ? take : null;
            }
            catch { return null; }
        }

        private static Curve MakeHoleCurve(Plane frame, Opt o, double inflate, double tol)
        {
            Plane p = frame;
            // Rotation applies only to square and slot holes; for circles it would make no
            // difference.
            if (o.Shape != 0 && Math.Abs(o.HoleAngle) > 1e-9)
                p.Rotate(RhinoMath.ToRadians(o.HoleAngle), frame.ZAxis, frame.Origin);
            // inflate grows the hole on every side, so the diameter grows by twice that amount.
            double dia = Math.Max(0.001, o.HoleDia) + 2 * inflate;

            // Square holes use the diameter as the side length.
            if (o.Shape == 0) return new Circle(p, dia / 2).ToNurbsCurve();
            if (o.Shape == 1) return new Rectangle3d(p, new Interval(-dia / 2, dia / 2),
                new Interval(-dia / 2, dia / 2)).ToNurbsCurve();

            // 长圆孔的长度与直径都要让两边各放大 inflate
            double len = Math.Max(dia, o.SlotLen + 2 * inflate);
            return SlotCurve(p, len, dia, tol);
        }

        /// <summary>长圆孔＝两端半圆 + 中间直线段。直线段长是「总长 − 直径」，不能是负的。</summary>
        private static Curve SlotCurve(Plane pl, double len, double wid, double tol)
        {
            // Builds the slot on WorldXY with X as the long axis, then moves it onto the hole
            // frame.
            double rad = wid / 2;
            double half = Math.Max(0, (len - wid) / 2);
            // Below this threshold the straight sides are too short to matter, so a circle of the
            // same width is returned.
            if (half <= RhinoMath.ZeroTolerance) return new Circle(pl, rad).ToNurbsCurve();   // 总长没撑开直径 ⇒ 就是圆

            // 四段首尾相接：右半圆、下直边、左半圆、上直边
            var topRight = new Point3d(half, rad, 0);       // +X 方向的直线端点（上面一条）
            var topLeft = new Point3d(-half, rad, 0);       // -X 方向的直线端点（上面一条）
            var bottomLeft = new Point3d(-half, -rad, 0);   // -X 方向的直线端点（下面一条）
            var bottomRight = new Point3d(half, -rad, 0);   // +X 方向的直线端点（下面一条）

            // The four pieces meet end to end, so the join is expected to give one closed curve;
            // failure returns null and the hole is skipped.
            Curve[] crvs = Curve.JoinCurves(new List<Curve>
            {
                new Arc(topRight, new Point3d(half + rad, 0, 0), bottomRight).ToNurbsCurve(),
                new Line(bottomRight, bottomLeft).ToNurbsCurve(),
                new Arc(bottomLeft, new Point3d(-half - rad, 0, 0), topLeft).ToNurbsCurve(),
                new Line(topLeft, topRight).ToNurbsCurve(),
            }, tol);
            if (crvs == null || crvs.Length == 0) return null;

            Curve res = crvs[0];
            // Plane-to-plane mapping places the slot centre at the frame origin and its long axis
            // along the frame's rotated X axis.
            res.Transform(Transform.PlaneToPlane(Plane.WorldXY, pl));
            return res;
        }

        /// <summary>面上原始的内环 + 外环（孔若碰到其中任何一条就是出界或穿了面内侧）。</summary>
        private static List<Curve> LoopCurves(BrepFace face)
        {
            var crvs = new List<Curve>();
            // Both outer and inner loops are collected, so holes near existing openings are
            // rejected too.
            foreach (BrepLoop lp in face.Loops)
            {
                if (lp == null) continue;
                Curve c = lp.To3dCurve();
                if (c != null) crvs.Add(c);
            }
            return crvs;
        }

        /// <summary>平面面：孔心得在面上、且测试孔和环不相交（不被切）。</summary>
        private static bool FitsPlanar(BrepFace face, Curve test, List<Curve> bounds,
            List<BoundingBox> boxes, Point3d center, double tol)
        {
            double u, v;
            if (!face.ClosestPoint(center, out u, out v)) return false;
            // Points on the boundary or outside the trimmed region fail.
            if (face.IsPointOnFace(u, v) != PointFaceRelation.Interior) return false;

            BoundingBox tb = test.GetBoundingBox(true);
            // The test box is grown by the tolerance so curves that only touch are not skipped by
            // the cheap box test.
            tb.Inflate(tol);
            for (int i = 0; i < bounds.Count; i++)
            {
                BoundingBox bb = boxes[i];
                if (!BoxOverlap(tb, bb, tol)) continue;           // 两个包围盒分开 ⇒ 孔不可能碰到
                // The exact intersection runs only for loops whose boxes overlap the test hole.
                CurveIntersections ci = Intersection.CurveCurve(test, bounds[i], tol, tol);
                if (ci != null && ci.Count > 0) return false;       // 测试孔和面的内 / 外环相交了
            }
            return true;
        }

        private static bool BoxOverlap(BoundingBox a, BoundingBox b, double t)
        {
            // Axis-aligned boxes overlap when their ranges overlap on all three axes, with t of
            // slack on each.
            return a.Min.X <= b.Max.X + t && b.Min.X <= a.Max.X + t
                && a.Min.Y <= b.Max.Y + t && b.Min.Y <= a.Max.Y + t
                && a.Min.Z <= b.Max.Z + t && b.Min.Z <= a.Max.Z + t;
        }

        /// <summary>曲面上「孔是否整个落在面上」：拉到面上后仍是唯一一条闭合线才算。</summary>
        private static bool PullsWhole(BrepFace face, Curve test, double tol)
        {
            Curve[] r = Curve.PullToBrepFace(test, face, tol);
            // A test hole that crosses the face edge pulls back in several pieces or as an open
            // curve.
            return r != null && r.Length == 1 && r[0].IsClosed;
        }

        // ==================== 裁切：平面面先试 CreatePlanarBreps，不行再用 Split ====================
        private static List<Brep> CutFace(BrepFace face, FaceGrid g, List<Curve> cutters,
            List<Point3d> centers, Opt o, double tol)
        {
            // Curved faces always split; planar faces try rebuilding first and split only if that
            // returns null.
            if (!g.Planar) return CutCurved(face, cutters, centers, o, tol);
            return CutPlanar(face, cutters, tol) ?? CutCurved(face, cutters, centers, o, tol);
        }

        /// <summary>平面面：拿原面的外环 + 内环 + 孔一起重建平面 Brep，法向翻成和原面一致。
        /// CreatePlanarBreps 失败就返回 null ⇒ 退回 Split 法。</summary>
        private static List<Brep> CutPlanar(BrepFace face, List<Curve> cutters, double tol)
        {
            List<Curve> lc = LoopCurves(face);
            // No loops means no outer boundary to rebuild from.
            if (lc.Count == 0) return null;
            lc.AddRange(cutters);

            // The outer loop, the inner loops and the new hole curves together define the trimmed
            // planar region.
            Brep[] res = Brep.CreatePlanarBreps(lc, tol);
            if (res == null || res.Length == 0) return null;

            Vector3d nFace = FaceNormal(face);
            var rst = new List<Brep>();
            foreach (Brep b in res)
            {
                if (b == null || !b.IsValid) continue;
                if (b.Faces.Count > 0)
                {
                    Vector3d nB = FaceNormal(b.Faces[0]);
                    // CreatePlanarBreps may orient the result either way, so it is flipped when
                    // its normal points against the source face's normal.
                    if (nB.IsValid && nFace.IsValid && (nB * nFace) < 0) b.Flip();
                }
                rst.Add(b);
            }
            return rst.Count > 0 ? rst : null;
        }

        private static Vector3d FaceNormal(BrepFace f)
        {
            // Sampled at the domain middle; for a planar face the normal is the same everywhere.
            Interval du = f.Domain(0), dv = f.Domain(1);
            Vector3d n = f.NormalAt(du.Mid, dv.Mid);
            // NormalAt follows the underlying surface, so reversed faces are negated to get the
            // face's own outward side.
            if (f.OrientationIsReversed) n = -n;
            return n;
        }

        private static Vector3d FaceNormal(BrepFace f, double u, double v)
        {
            Vector3d n = f.NormalAt(u, v);
            if (f.OrientationIsReversed) n = -n;
            return n;
        }

        /// <summary>曲面：原面按孔的截面线 Split。分出的小块里若含某个孔心，
        /// 就是孔里切下来的那块 ⇒ 丢掉，其余的面保留。一块也没丢掉就算失败。</summary>
        private static List<Brep> CutCurved(BrepFace face, List<Curve> cutters, List<Point3d> centers,
            Opt o, double tol)
        {
            // A split that produces one face or fewer means no hole cut through.
            Brep cut = face.Split(cutters, tol);
            if (cut == null || cut.Faces.Count <= 1) return null;

            double hx, hy;
            HoleHalfSize(o, out hx, out hy);
            // Pieces with a bounding diagonal up to 1.6 times the hole's diagonal are treated as
            // possible plugs; e.g. hx = hy = 4 gives diam ≈ 11.3 and a limit ≈ 18.1.
            double diam = 2 * Math.Sqrt(hx * hx + hy * hy);
            // Centres are sorted by X once so each small piece only checks centres within ±diam in
            // X.
            List<int> order = Enumerable.Range(0, centers.Count).OrderBy(i => centers[i].X).ToList();
            double[] centX = order.Select(i => centers[i].X).ToArray();

            var keep = new List<Brep>();
            int drop = 0;
            foreach (BrepFace f in cut.Faces)
            {
                BoundingBox bb = f.GetBoundingBox(true);
                bool localized = false;
                if (bb.IsValid && bb.Diagonal.Length <= diam * 1.6)
                {
                    // 只查 X 坐标在包围盒中心 ±diam 范围内的孔心。
                    Point3d bc = bb.Center;
                    // Binary search finds the first centre at or beyond bc.X − diam, and the loop
                    // stops past bc.X + diam.
                    for (int i = LowerBound(centX, bc.X - diam); i < centX.Length &&
                                     centX[i] <= bc.X + diam; i++)
                    {
                        double u, v;
                        if (!f.ClosestPoint(centers[order[i]], out u, out v)) continue;
                        if (f.IsPointOnFace(u, v) == PointFaceRelation.Interior)
                        { localized = true; break; }
                    }
                }
                // A small piece that contains a hole centre is the cut-out disc and is dropped.
                if (localized) { drop++; continue; }
                Brep solo = f.DuplicateFace(false);
                if (solo != null) keep.Add(solo);
            }
            // Returns null when nothing was dropped or nothing is left, so the caller keeps the
            // original face and counts a failure.
            if (drop == 0 || keep.Count == 0) return null;
            return keep;
        }

        private static int LowerBound(double[] a, double v)
        {
            int lo = 0, hi = a.Length;
            // Returns the first index whose value is >= v, or a.Length if every value is smaller.
            while (lo < hi) { int mid = (lo + hi) / 2; if (a[mid] < v) lo = mid + 1; else hi = mid; }
            return lo;
        }

        // ==================== 对象转换 ====================
        /// <summary>几何一律折成 Brep 再动 ⇒ 要开孔的面永远能是一整块 Brep 里的一个面，
        /// 不会因为输入是挤出 / 单面而没有「其他面」可选。</summary>
        private static Brep AsBrep(GeometryBase geo)
        {
            Brep b = geo as Brep;
            // A Brep is returned as it is; extrusions and surfaces are converted.
            if (b != null) return b;
            Extrusion ex = geo as Extrusion;
            if (ex != null) return ex.ToBrep();
            Surface s = geo as Surface;
            if (s != null) return Brep.CreateFromSurface(s);
            return null;
        }

        private static Brep BrepOf(RhinoDoc doc, Target t)
        {
            RhinoObject obj = doc.Objects.FindId(t.Id);
            return obj == null ? null : AsBrep(obj.Geometry);
        }

        private static IEnumerable<int> FaceIndices(Brep brep, Target t)
        {
            // Without a face pick every face is used; picked indices outside the current face
            // count are ignored.
            if (t.AllFaces || t.FaceIdx.Count == 0) return Enumerable.Range(0, brep.Faces.Count);
            return t.FaceIdx.Where(i => i >= 0 && i < brep.Faces.Count);
        }

        // ==================== 参数面板 ====================
        private static string CfgPath { get { return AcuteIni.PathOf("RhinoSurfacePunchConfig.txt"); } }

        private static Opt LoadCfg()
        {
            var o = new Opt();
            try
            {
                if (!File.Exists(CfgPath)) return o;
                // One value per line in the same order SaveCfg writes; a missing or unreadable
                // line falls back to that field's default.
                string[] L = File.ReadAllLines(CfgPath);
                int i = 0;
                // Both readers advance the shared line index i even when parsing fails, so one bad
                // line does not shift the fields after it.
                Func<double, double> f = (def) =>
                {
                    double v; return (i < L.Length && double.TryParse(L[i++], out v)) ? v : def;
                };
                Func<int, int> g = (def) =>
                {
                    int v; return (i < L.Length && int.TryParse(L[i++], out v)) ? v : def;
                };

                o.Shape = g(o.Shape); o.HoleDia = f(o.HoleDia); o.SlotLen = f(o.SlotLen);
                o.HoleAngle = f(o.HoleAngle);
                o.AlongCurve = g(o.AlongCurve ? 1 : 0) != 0; o.ByCount = g(o.ByCount ? 1 : 0) != 0;
                o.PitchX = f(o.PitchX); o.PitchY = f(o.PitchY);
                o.CountX = g(o.CountX); o.CountY = g(o.CountY);
                o.Stagger = g(o.Stagger ? 1 : 0) != 0;
                o.Margin = f(o.Margin); o.EdgeOffset = f(o.EdgeOffset); o.EndMargin = f(o.EndMargin);
                o.PitchL = f(o.PitchL); o.CountL = g(o.CountL);
                o.FlipSide = g(o.FlipSide ? 1 : 0) != 0; o.FollowCurve = g(o.FollowCurve ? 1 : 0) != 0;
                o.CutSurface = g(o.CutSurface ? 1 : 0) != 0; o.KeepCurves = g(o.KeepCurves ? 1 : 0) != 0;
                o.DeleteSource = g(o.DeleteSource ? 1 : 0) != 0;
                o.CreateGroup = g(o.CreateGroup ? 1 : 0) != 0; o.SelectAfter = g(o.SelectAfter ? 1 : 0) != 0;
            }
            catch { }
            // Out-of-range values from the file are reset to the class defaults, so an edited file
            // cannot give zero pitch or negative counts.
            if (o.HoleDia <= 0) o.HoleDia = 8;
            if (o.SlotLen <= 0) o.SlotLen = 20;
            if (o.PitchX <= 0) o.PitchX = 20;
            if (o.PitchY <= 0) o.PitchY = 20;
            if (o.CountX <= 0) o.CountX = 5;
            if (o.CountY <= 0) o.CountY = 5;
            if (o.Margin < 0) o.Margin = 10;
            if (o.EdgeOffset < 0) o.EdgeOffset = 15;
            if (o.EndMargin < 0) o.EndMargin = 20;
            if (o.PitchL <= 0) o.PitchL = 40;
            if (o.CountL <= 0) o.CountL = 6;
            if (o.Shape < 0 || o.Shape > 2) o.Shape = 0;
            return o;
        }

        private static void SaveCfg(Opt o)
        {
            try
            {
                // Booleans are written as 1 or 0 and numbers with ToString, which LoadCfg reads
                // back with TryParse.
                File.WriteAllLines(CfgPath, new[]
                {
                    o.Shape.ToString(), o.HoleDia.ToString(), o.SlotLen.ToString(), o.HoleAngle.ToString(),
                    (o.AlongCurve ? 1 : 0).ToString(), (o.ByCount ? 1 : 0).ToString(),
                    o.PitchX.ToString(), o.PitchY.ToString(), o.CountX.ToString(), o.CountY.ToString(),
                    (o.Stagger ? 1 : 0).ToString(), o.Margin.ToString(), o.EdgeOffset.ToString(),
                    o.EndMargin.ToString(), o.PitchL.ToString(), o.CountL.ToString(),
                    (o.FlipSide ? 1 : 0).ToString(), (o.FollowCurve ? 1 : 0).ToString(),
                    (o.CutSurface ? 1 : 0).ToString(), (o.KeepCurves ? 1 : 0).ToString(),
                    (o.DeleteSource ? 1 : 0).ToString(), (o.CreateGroup ? 1 : 0).ToString(),
                    (o.SelectAfter ? 1 : 0).ToString()
                });
            }
            catch { }
        }

        private static SurfacePunchNative.SurfacePunchIO ToIO(Opt o)
        {
            // Booleans become 0 or 1 ints for the panel struct; the measured sizes are filled in
            // by Run afterwards.
            return new SurfacePunchNative.SurfacePunchIO
            {
                holeDia = o.HoleDia, slotLen = o.SlotLen, holeAngle = o.HoleAngle,
                pitchX = o.PitchX, pitchY = o.PitchY, margin = o.Margin, edgeOffset = o.EdgeOffset,
                endMargin = o.EndMargin, pitchL = o.PitchL, shape = o.Shape,
                alongCurve = o.AlongCurve ? 1 : 0, byCount = o.ByCount ? 1 : 0,
                countX = o.CountX, countY = o.CountY, countL = o.CountL,
                stagger = o.Stagger ? 1 : 0, flipSide = o.FlipSide ? 1 : 0,
                followCurve = o.FollowCurve ? 1 : 0, cutSurface = o.CutSurface ? 1 : 0,
                keepCurves = o.KeepCurves ? 1 : 0, deleteSource = o.DeleteSource ? 1 : 0,
                createGroup = o.CreateGroup ? 1 : 0, selectCreated = o.SelectAfter ? 1 : 0
            };
        }

        private static Opt FromIO(SurfacePunchNative.SurfacePunchIO io)
        {
            // Rejects non-positive sizes and pitches and non-positive counts, and clamps negative
            // margins to zero, so Execute never sees them.
            return new Opt
            {
                Shape = Math.Min(2, Math.Max(0, io.shape)),
                HoleDia = io.holeDia > 0 ? io.holeDia : 8,
                SlotLen = io.slotLen > 0 ? io.slotLen : 20,
                HoleAngle = io.holeAngle,
                AlongCurve = io.alongCurve != 0, ByCount = io.byCount != 0,
                PitchX = io.pitchX > 0 ? io.pitchX : 20, PitchY = io.pitchY > 0 ? io.pitchY : 20,
                CountX = Math.Max(1, io.countX), CountY = Math.Max(1, io.countY),
                Stagger = io.stagger != 0,
                Margin = Math.Max(0, io.margin), EdgeOffset = Math.Max(0, io.edgeOffset),
                EndMargin = Math.Max(0, io.endMargin),
                PitchL = io.pitchL > 0 ? io.pitchL : 40, CountL = Math.Max(1, io.countL),
                FlipSide = io.flipSide != 0, FollowCurve = io.followCurve != 0,
                CutSurface = io.cutSurface != 0, KeepCurves = io.keepCurves != 0,
                DeleteSource = io.deleteSource != 0,
                CreateGroup = io.createGroup != 0, SelectAfter = io.selectCreated != 0
            };
        }
    }
}
