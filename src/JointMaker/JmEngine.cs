/*
 * Splits groups of closed planar outlines into pieces along straight cuts. Each cut becomes a tall
 * vertical blade, either a slot with tabs or a random zigzag, and the blade splits the group's
 * planar face. Run first sorts the outline curves into an outer loop plus its holes and hangs
 * inner curves on the smallest outline that holds them. It then flattens each group onto its own
 * plane. Each cut splits every current piece and adds its shift to the offset each piece and
 * follower fragment carries, so geometry never moves until the end. At the end pieces become
 * curves again, numbers can be placed along each cut span, and the consumed source curves are
 * deleted inside one undo record. AutoPlan and AutoCuts compute the automatic cut positions
 * without touching the model, so they can be previewed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Acute.Cmd.SplitObject;
using static Acute.Cmd.SplitObject.SplitObjNative;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Acute.Cmd.JointMaker
{
    /// <summary>
    /// 刀口切割引擎。用榫卯留缝或三角锯齿刀口把一组闭合轮廓切开, 切出的料片沿刀口法向平移,
    /// 内部线跟着切开、平移, 可顺便在刀口两侧编号。
    ///
    /// 处理的图形: 闭合曲线, 被外框包着的奇数层闭合线当孔。
    /// </summary>
    public static class JmEngine
    {
        /// <summary>把图形的平面定住: 取包围盒对角线最长的那个图形的平面。这样切出来每一块的平面都是同一个。</summary>
        public static Plane PlaneOf(List<RhinoObject> objs, RhinoDoc doc)
        {
            // The reference curve is the one with the longest bounding-box diagonal. Non-curve
            // objects are ignored, so with no curves at all best stays null and bd stays -1.
            Curve best = null; double bd = -1;
            foreach (RhinoObject r in objs)
            {
                Curve c = r.Geometry as Curve;
                if (c == null) continue;
                double dd = c.GetBoundingBox(true).Diagonal.Length;
                if (dd > bd) { bd = dd; best = c; }
            }
            // The tolerance is floored at 1e-6, so a zero model tolerance still lets a numerically
            // flat curve report its plane.
            double tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-6);
            Plane pl = Plane.WorldXY;
            bool ok = best != null && best.TryGetPlane(out pl, tol);
            // A curve that is not exactly planar, such as a slightly warped outline, falls back to
            // a least-squares plane through 64 samples.
            if (!ok && best != null) ok = Plane.FitPlaneToPoints(Samples(best), out pl) == PlaneFitResult.Success;
            if (!ok)
            {
                // With no usable curve, the active view's construction plane is used, or WorldXY
                // when there is no active view.
                RhinoView view = doc.Views.ActiveView;
                pl = view == null ? Plane.WorldXY : view.ActiveViewport.ConstructionPlane();
            }
            // A normal within about 0.8 degrees of world Z (|cos| > 0.9999) is replaced by an
            // axis-aligned XY plane at the average sample height. Local and world X/Y then match
            // and the normal is always +Z. For any other tilt, the origin is moved onto the plane
            // under the curve's box center.
            if (Math.Abs(pl.ZAxis * Vector3d.ZAxis) > 0.9999)
                pl = new Plane(new Point3d(0, 0, best == null ? pl.Origin.Z : Samples(best).Average(q => q.Z)),
                    Vector3d.XAxis, Vector3d.YAxis);
            else if (best != null) pl.Origin = pl.ClosestPoint(best.GetBoundingBox(true).Center);
            return pl;
        }

        /// <summary>
        /// Returns the points at DivideByCount's parameters, endpoints included. If division fails,
        /// for example on a very short curve, it falls back to the start and end points, so callers
        /// never get an empty list.
        /// </summary>
        static List<Point3d> Samples(Curve c, int n = 64)
        {
            List<Point3d> pts = new List<Point3d>();
            double[] ts = c.DivideByCount(n, true);
            if (ts != null) foreach (double t in ts) pts.Add(c.PointAt(t));
            if (pts.Count == 0) { pts.Add(c.PointAtStart); pts.Add(c.PointAtEnd); }
            return pts;
        }

        /// <summary>和总平面平行、过外轮廓各点平均高度的平面; dev 是各轮廓点离它最远的距离。</summary>
        static Plane GroupPlane(JmGroup grp, Plane plane, out double dev)
        {
            // The average signed height of the outer-loop samples above the shared plane, measured
            // along its normal. For example, samples at heights 2 and 4 give avg 3, so the group
            // plane sits 3 units up with the same axes.
            double avg = Samples(grp.Outer).Average(q => Vector3d.Multiply(q - plane.Origin, plane.ZAxis));
            Plane p = new Plane(plane.Origin + plane.ZAxis * avg, plane.XAxis, plane.YAxis);
            // dev is measured over every loop, holes included, so a hole lying off the plane also
            // makes the callers project the whole group.
            dev = 0;
            foreach (Curve l in grp.Loops)
                foreach (Point3d q in Samples(l))
                    dev = Math.Max(dev, Math.Abs(p.DistanceTo(q)));
            return p;
        }

        /// <summary>
        /// cuts are world-space cuts used by every group. In mode 2 they are ignored and AutoCuts
        /// makes new ones per group. When a non-finite cut misses a group and skipMissed is false,
        /// the group's pieces are still shifted. rnd may be null. Error is set only when no group
        /// could be formed. ownUndo false lets a caller wrap several runs in its own undo record.
        /// </summary>
        public static JmResult Run(RhinoDoc doc, List<RhinoObject> shapeObjs, List<RhinoObject> innerObjs,
            List<JmCut> cuts, Plane plane, JmParams p, HashSet<Guid> deleteAlso, Random rnd,
            bool ownUndo = true, bool skipMissed = false)
        {
            // Mode 2 is automatic cut placement; any other mode uses the given cuts.
            bool auto = p.Mode == 2;
            if (cuts == null) cuts = new List<JmCut>();
            // 自动排刀时 cuts 是空的, 刀数在各图形排完刀后累加
            JmResult res = new JmResult { Cuts = auto ? 0 : cuts.Count };
            double tol = doc.ModelAbsoluteTolerance;
            Vector3d N = plane.ZAxis;
            // For example, tol 0.001 gives matchTol 0.01, and tol 0.01 gives 0.1. This tolerance
            // is used to match piece outlines back to the loops they came from.
            double matchTol = Math.Max(tol * 10, 0.01);   // 料片轮廓线配回源线时的容差
            double move = p.MoveDist;
            Random rnd2 = rnd ?? new Random();
            // A blank or missing font name falls back to a fixed default font; other names are
            // trimmed.
            string font = string.IsNullOrWhiteSpace(p.NumFont) ? "SLF-RHN Architect" : p.NumFont.Trim();
            SplitObjIO pio = new SplitObjIO { numSize = p.NumSize, numStyle = p.NumStyle };
            // A negative start number is clamped to 0. NextNo tells the caller the next unused
            // plain number, even when nothing gets numbered.
            int no = Math.Max(0, p.StartNo);
            res.NextNo = no;
            CultureInfo ci = CultureInfo.InvariantCulture;
            JmLog.Write("引擎: 刀口=" + (p.Shape == 1 ? "三角" : "榫卯") +
                " 图形线 " + shapeObjs.Count + " 条, 内部线 " + (innerObjs == null ? 0 : innerObjs.Count) +
                " 条, " + cuts.Count + " 刀, 平移 " + p.MoveDist.ToString(ci) +
                ", 容差 " + tol.ToString(ci) +
                ", 平面 O=(" + plane.Origin.X.ToString("0.###", ci) + "," + plane.Origin.Y.ToString("0.###", ci) + "," + plane.Origin.Z.ToString("0.###", ci) + ")" +
                " Z=(" + N.X.ToString("0.###", ci) + "," + N.Y.ToString("0.###", ci) + "," + N.Z.ToString("0.###", ci) + ")");

            // 切割期间关掉重画, 结束时在 finally 里恢复并重画一次
            uint undo = ownUndo ? doc.BeginUndoRecord(p.Shape == 1 ? "三角分割(锯齿切开)" : "榫卯留缝切割") : 0;
            // Redraw is switched off inside the try, so the finally block always re-enables it and
            // closes the undo record, including on the early return for no groups and on
            // exceptions.
            try
            {
                doc.Views.RedrawEnabled = false;
                // 先取消选择, 免得切割中反复重画选中的对象
                doc.Objects.UnselectAll();
                // Groups reference the source curves' geometry directly. Later projection replaces
                // entries in the group's own lists and never edits document objects.
                List<JmGroup> groups = BuildGroups(shapeObjs, plane, tol);
                if (groups.Count == 0) { res.Error = "没有可处理的闭合图形。"; JmLog.Write("  ✗ " + res.Error); return res; }
                JmLog.Write("  分组: " + groups.Count + " 个图形 (" + string.Join(" / ", groups.Select(g => "外框+" + (g.Loops.Count - 1) + "孔")) + ")");
                // Followers are attached before any flattening. Outside counts inner curves whose
                // center is in no outline; those curves are never moved or deleted.
                res.Outside = CollectFollowers(groups, innerObjs ?? new List<RhinoObject>(), plane);

                // Ids to delete are only collected here and deleted after every group is done. A
                // group that is skipped or needs no cut keeps its source curves.
                List<Guid> consumed = new List<Guid>();
                // 读到件号的图形按件号分别续编; 累积编号时接着图纸里已有的最大号往后编。
                List<SoEngine.SoPartMark> marks = p.Number && p.NumPartNo ? SoEngine.PartMarks(doc) : null;
                // seq holds the next segment number for each part number. The document's texts are
                // read at most once, the first time an accumulating part number needs them.
                Dictionary<string, int> seq = new Dictionary<string, int>();
                List<string> texts = null;
                foreach (JmGroup grp in groups)
                {
                    double dev;
                    Plane pl = GroupPlane(grp, plane, out dev);
                    // Loops more than tol off the group plane are projected onto it; a projection
                    // that fails keeps the old loop. Outer is then re-pointed at Loops[0].
                    // BuildGroups always puts the outer loop first, and MakeCutGeom and InMaterial
                    // compare against Outer by reference.
                    if (dev > tol)
                    {
                        for (int li = 0; li < grp.Loops.Count; li++)
                        {
                            Curve c = Curve.ProjectToPlane(grp.Loops[li], pl);
                            if (c != null) grp.Loops[li] = c;
                        }
                        grp.Outer = grp.Loops[0];
                    }
                    // toLocal maps the group plane onto WorldXY for the 2-D flat pieces used in
                    // numbering; toWorld maps label geometry back.
                    Transform toLocal = Transform.PlaneToPlane(pl, Plane.WorldXY);
                    Transform toWorld = Transform.PlaneToPlane(Plane.WorldXY, pl);
                    List<JmCut> useCuts = cuts;
                    if (auto)
                    {
                        string mnote;
                        // Automatic cuts are computed per group on the already flattened loops. A
                        // group that needs no cut is counted in AutoNoNeed and skipped whole, so
                        // its curves stay in place and it does not add to Shapes.
                        useCuts = AutoCuts(grp, pl, p, tol, out mnote);
                        JmLog.Write("  自动排刀: " + useCuts.Count + " 刀" + (string.IsNullOrEmpty(mnote) ? "" : " —— " + mnote));
                        // A note is passed on to the caller only when cuts were actually placed; a
                        // note alone is only logged.
                        if (!string.IsNullOrEmpty(mnote) && useCuts.Count > 0) res.Notes.Add(mnote);
                        if (useCuts.Count == 0) { res.AutoNoNeed++; continue; }
                        res.Cuts += useCuts.Count;
                    }

                    // A part number is looked up only when part-number numbering is on; null means
                    // plain running numbers.
                    string pNo = marks == null ? null : SoEngine.PartNoOf(grp.OuterObj, grp.Outer, marks, plane, tol);
                    JmLog.Write("  图形: 高度 " + pl.Origin.Z.ToString("0.###", ci) + ", 线离平面最远 " + dev.ToString("0.####", ci)
                        + (dev > tol ? " → 已压平" : "") + (pNo == null ? "" : ", 展开编号 " + pNo));
                    // One planar face is built from all loops, and the holes become inner trims.
                    // If this fails, the group is skipped and its curves and followers stay as
                    // they are.
                    Brep[] gbrep = Brep.CreatePlanarBreps(grp.Loops, tol);
                    if (gbrep == null || gbrep.Length == 0)
                    {
                        RhinoApp.WriteLine("⚠ 跳过一个图形：无法生成面(线未闭合/不共面/自相交)。");
                        JmLog.Write("  ✗ 一个图形生成不了面(线未闭合/不共面/自相交), 跳过。外框包围盒 " + grp.Outer.GetBoundingBox(true));
                        res.Skipped++; continue;
                    }

                    // Each piece is a brep plus its accumulated offset, starting at zero. Breps
                    // are never moved while cutting, so every later cut splits pieces in their
                    // original position and only the offsets add up.
                    List<Tuple<Brep, Vector3d>> pieces = gbrep.Select(b => Tuple.Create(b, Vector3d.Zero)).ToList();
                    List<JmCutGeom> usedGeom = new List<JmCutGeom>();
                    foreach (JmCut ci0 in useCuts)
                    {
                        // A copy with the origin projected onto the group plane; the shared cut
                        // list is left unchanged for the next group.
                        JmCut cu = new JmCut { O = pl.ClosestPoint(ci0.O), D = ci0.D, N = ci0.N, Finite = ci0.Finite, S0 = ci0.S0, S1 = ci0.S1 };
                        JmCutGeom geom = MakeCutGeom(grp, cu, pl, p, tol, rnd2);
                        JmLog.Write("  刀 O=(" + cu.O.X.ToString("0.##", ci) + "," + cu.O.Y.ToString("0.##", ci) + ") D=(" +
                            cu.D.X.ToString("0.###", ci) + "," + cu.D.Y.ToString("0.###", ci) + ") → " +
                            (geom.Valid ? "跨度 " + geom.L.ToString("0.##", ci) + ", 料段 " + geom.Spans.Count + " 个 [" + string.Join(" ", geom.Spans.Select(sp => (sp[1] - sp[0]).ToString("0.#", ci))) + "]" : "没碰到这个图形"));
                        // Finite cuts, and every miss when skipMissed is set, only count as
                        // missed. A non-finite miss still shifts whatever lies on the positive-N
                        // side, just as a cut that crossed the group would.
                        if (!geom.Valid)
                        {
                            if (skipMissed || cu.Finite) { res.Missed++; continue; }
                            // 没碰到这个图形的普通刀: 不切, 但刀口一侧的料片和内部线照样平移
                            res.Missed++;
                            List<Tuple<Brep, Vector3d>> sn = new List<Tuple<Brep, Vector3d>>();
                            foreach (Tuple<Brep, Vector3d> pc in pieces)
                            {
                                AreaMassProperties pm = AreaMassProperties.Compute(pc.Item1);
                                // The side is decided from the piece centroid, or its box center
                                // when area properties fail, compared with the cut origin along N.
                                // Positive means beyond the cut.
                                bool sp = Vector3d.Multiply((pm != null ? pm.Centroid : pc.Item1.GetBoundingBox(true).Center) - cu.O, cu.N) > 0;
                                sn.Add(Tuple.Create(pc.Item1, sp ? pc.Item2 + cu.N * move : pc.Item2));
                            }
                            pieces = sn;
                            foreach (JmFollower f in grp.Followers)
                            {
                                List<Tuple<Curve, Vector3d>> fn = new List<Tuple<Curve, Vector3d>>();
                                foreach (Tuple<Curve, Vector3d> pc in f.Parts)
                                {
                                    // Follower parts are judged by their bounding-box center, not
                                    // a centroid.
                                    bool sp = Vector3d.Multiply(pc.Item1.GetBoundingBox(true).Center - cu.O, cu.N) > 0;
                                    fn.Add(Tuple.Create(pc.Item1, sp ? pc.Item2 + cu.N * move : pc.Item2));
                                }
                                f.Parts = fn;
                            }
                            continue;
                        }

                        // The two lists are filled in step. moving becomes the new piece list with
                        // full offsets. cutShift records, for the same bricks, only the shift this
                        // cut added; finite cuts use it to attach follower fragments.
                        List<Tuple<Brep, Vector3d>> moving = new List<Tuple<Brep, Vector3d>>();
                        List<Tuple<Brep, Vector3d>> cutShift = new List<Tuple<Brep, Vector3d>>();
                        foreach (Tuple<Brep, Vector3d> pc in pieces)
                        {
                            List<Brep> mv, sy;
                            // mv holds bricks beyond the cut and sy holds bricks on the near side.
                            // Slot material cut out by a tab blade appears in neither list.
                            SplitBrepByCut(pc.Item1, geom, tol, out mv, out sy);
                            List<Brep> mm = new List<Brep>(); // 有限刀切下、不跨刀口的块 —— 往反方向退
                            // A finite cut whose pieces all landed on the near side: if at least
                            // one brick straddles the cut, that brick stays and every brick that
                            // does not straddle it shifts by -N. If none straddles, everything
                            // stays.
                            if (geom.Finite && mv.Count == 0 && sy.Count > 1)
                            {
                                // 跨刀口的块原地不动, 其余的块往反方向退一格
                                if (sy.Any(b => Straddles(b, geom, tol))) { mm = sy.Where(b => !Straddles(b, geom, tol)).ToList(); sy = sy.Where(b => Straddles(b, geom, tol)).ToList(); }
                            }
                            // The cut counts as a split only when it left bricks on both sides,
                            // whether those bricks moved by +N or -N.
                            if (sy.Count + mm.Count > 0 && mv.Count + mm.Count > 0) geom.DidSplit = true;
                            // For example, with move 5 and N = (0,1,0), a piece already offset by
                            // (5,0,0) ends up at (5,5,0).
                            foreach (Brep b in mv) { moving.Add(Tuple.Create(b, pc.Item2 + cu.N * move)); cutShift.Add(Tuple.Create(b, cu.N * move)); }
                            foreach (Brep b in mm)
                            {
                                moving.Add(Tuple.Create(b, pc.Item2 - cu.N * move));
                                cutShift.Add(Tuple.Create(b, -cu.N * move));
                            }
                            foreach (Brep b in sy) { moving.Add(Tuple.Create(b, pc.Item2)); cutShift.Add(Tuple.Create(b, Vector3d.Zero)); }
                        }
                        JmLog.Write("    切前 " + pieces.Count + " 块 → 切后 " + moving.Count + " 块" + (geom.DidSplit ? "" : " (★没切开)"));
                        pieces = moving;
                        usedGeom.Add(geom);
                        // A finite cut that separated nothing adds no mouths, and numbering skips
                        // it because DidSplit is false. It is still kept in usedGeom.
                        if (geom.Finite && !geom.DidSplit) { res.NoSeparate++; JmLog.Write("    有限刀没把料分开(只切一条边的围边一类), 不算刀口"); }
                        else { res.Mouths += geom.Spans.Count; res.Plain += geom.Plain; }

                        foreach (JmFollower f in grp.Followers)
                        {
                            List<Tuple<Curve, Vector3d>> np = new List<Tuple<Curve, Vector3d>>();
                            foreach (Tuple<Curve, Vector3d> pc in f.Parts)
                            {
                                bool sp = false;
                                // Each follower part is split by both blades. Each fragment is
                                // tagged 1 if beyond the cut, 0 if before it, or -1 if it lies in
                                // the slot.
                                List<Tuple<Curve, int>> segs = SplitCurveByCut(pc.Item1, geom, tol, out sp);
                                if (sp) f.WasSplit = true;
                                foreach (Tuple<Curve, int> s in segs)
                                {
                                    // Fragments lying in the slot are dropped, and the follower is
                                    // marked split so it gets rebuilt from fragments instead of
                                    // moved whole.
                                    if (s.Item2 < 0) { f.WasSplit = true; continue; }
                                    // For a finite cut, a fragment takes this cut's shift from the
                                    // nearest brick, found by distance from its arc-length
                                    // midpoint. A brick that contains the point has distance 0.
                                    if (geom.Finite && cutShift.Count > 0)
                                    {
                                        // 有限刀: 内部线跟着离它最近的那块料走
                                        Point3d qm = MidOf(s.Item1);
                                        Tuple<Brep, Vector3d> best = cutShift.OrderBy(sp0 => DistTo(sp0.Item1, qm)).First();
                                        np.Add(Tuple.Create(s.Item1, pc.Item2 + best.Item2));
                                        continue;
                                    }
                                    // For a non-finite cut, only fragments tagged 1 gain the
                                    // shift.
                                    np.Add(Tuple.Create(s.Item1, s.Item2 == 1 ? pc.Item2 + cu.N * move : pc.Item2));
                                }
                            }
                            f.Parts = np;
                        }
                    }

                    // ---- 把切好的块收成料片: 面 → 平移 → 建曲线 → 盖字 → 编号 ----
                    List<Piece> pcs = new List<Piece>();
                    // A single-face piece is used as it is. Each face of a multi-face piece is
                    // duplicated into its own brep, and each keeps the piece's offset.
                    foreach (Tuple<Brep, Vector3d> pc in pieces)
                        foreach (BrepFace bf in pc.Item1.Faces)
                        {
                            Brep fb = pc.Item1.Faces.Count == 1 ? pc.Item1 : bf.DuplicateFace(false);
                            // Faces with no closed outer loop give no flat piece and are dropped,
                            // so they produce no curves either.
                            SoPiece flat = FlatPiece(fb, toLocal, tol);
                            if (flat != null) pcs.Add(new Piece { Face = fb, Move = pc.Item2, Flat = flat });
                        }
                    if (p.Number)
                    {
                        // 刀口盖字: 每刀每段各一组, 找不到落字位置的段跳过
                        List<SoPiece> flats = pcs.Select(q => q.Flat).ToList();
                        foreach (JmCutGeom g in usedGeom)
                        {
                            // Only cuts that really separated material get numbers; each span of
                            // such a cut gets its own number.
                            if (!g.DidSplit) continue;
                            foreach (double[] sp in g.Spans)
                            {
                                Point3d at;
                                // The anchor comes back in world coordinates, on the unmoved
                                // geometry. A span with no anchor is skipped and uses up no
                                // number.
                                if (!LabelAnchor(g, sp, flats, toLocal, tol, out at)) continue;
                                // With a part number, labels become part number + separator +
                                // prefix + n + suffix; without one, the key is empty.
                                string key = pNo == null ? "" : pNo + p.NumPartSep;
                                int n0;
                                if (pNo == null) n0 = no;
                                else if (!seq.TryGetValue(pNo, out n0))
                                {
                                    // 这个件号第一次出现: 从起始号编, 累积编号时接在图纸里已有的最大号后面
                                    n0 = Math.Max(0, p.StartNo);
                                    if (p.NumAccum)
                                    {
                                        if (texts == null) texts = SoEngine.AllTexts(doc);
                                        // For example, with StartNo 1 and an existing text
                                        // numbered 7 under the same key and prefix, n0 becomes 8.
                                        n0 = Math.Max(n0, SoEngine.MaxNumbered(texts, key + p.NumPrefix, p.NumSuffix ?? "") + 1);
                                    }
                                }
                                string label = key + p.NumPrefix + n0.ToString(CultureInfo.InvariantCulture) + p.NumSuffix;
                                // Span ends are measured from PA along the cut direction and then
                                // taken into the group's 2-D frame along with the anchor.
                                Point3d p0 = g.PA + g.D * sp[0], p1 = g.PA + g.D * sp[1];
                                p0.Transform(toLocal); p1.Transform(toLocal); at.Transform(toLocal);
                                int cn = SoEngine.PlaceCutLabels(doc, flats, new Point2d(p0.X, p0.Y), new Point2d(p1.X, p1.Y), new Point2d(at.X, at.Y), label, pio, font, tol);
                                // A number is used up only when at least one label was placed. The
                                // plain counter and the per-part counter advance independently.
                                if (cn > 0) { res.Labels += cn; res.Numbers++; if (pNo != null) seq[pNo] = n0 + 1; else no++; }
                            }
                        }
                        res.NextNo = no;
                    }

                    foreach (JmEngine.Piece pi in pcs)
                    {
                        List<Guid> made = new List<Guid>();
                        // The outer object's layer is the default label layer until a loop is
                        // matched below.
                        int outLayer = grp.OuterObj.Attributes.LayerIndex;
                        bool first = true;
                        // 料片轮廓线的属性取自它贴着的那条源线; 外环所在的层作为标签的默认层。
                        foreach (BrepLoop bl in pi.Face.Loops)
                        {
                            Curve lc = bl.To3dCurve();
                            if (lc == null) continue;
                            // Each loop of the face takes the attributes of the source loop it
                            // lies on most, so hole outlines keep their own layer and colour.
                            ObjectAttributes a = MatchAttr(lc, grp, matchTol);
                            // The first loop sets the label layer, and an outer loop found later
                            // overrides it.
                            if (first || bl.LoopType == BrepLoopType.Outer)
                            {
                                outLayer = a.LayerIndex;
                                first = false;
                            }
                            // The piece's offset is applied only now, when its curves are created.
                            lc.Translate(pi.Move);
                            Guid id = doc.Objects.AddCurve(lc, a);
                            if (id != Guid.Empty) made.Add(id);
                        }
                        // A piece that produced no curves is not counted and gets no labels.
                        if (made.Count == 0) continue;
                        res.Pieces++;
                        // 料片上的标签: 从平面坐标换回原平面、平移到料片上; 图层可选(留空跟料片)。
                        if (pi.Flat.Labels.Count > 0)
                        {
                            // Labels were made in the flat 2-D frame: toWorld puts them back on
                            // the group plane, then the piece offset is applied.
                            Transform lt = Transform.Translation(pi.Move) * toWorld;
                            ObjectAttributes la = new ObjectAttributes { LayerIndex = SoEngine.LabelLayerOf(doc, p.NumLayer, outLayer) };
                            foreach (GeometryBase lab in pi.Flat.Labels) AddLabel(doc, lab, lt, la, p.NumCurve, made);
                        }
                        // 三角分割件 / 带标签的料片成组
                        if (made.Count > 1 && (p.Shape == 1 || pi.Flat.Labels.Count > 0))
                        {
                            // Curves and labels of one piece are grouped only for zigzag cuts or
                            // labelled pieces. A group index below 0 means the group could not be
                            // created.
                            int gi = doc.Groups.Add();
                            if (gi >= 0) doc.Groups.AddToGroup(gi, made);
                        }
                        res.Ids.AddRange(made);
                    }

                    // 跟着图形走的内部线: 没被切的随料片一起平移
                    foreach (JmFollower f in grp.Followers)
                    {
                        // An unsplit follower has a single part, whose offset is the total shift
                        // for the whole curve. The document object is transformed in place with
                        // the original deleted, and the new id replaces the old one.
                        if (!f.WasSplit)
                        {
                            Vector3d mv = f.Parts.Count > 0 ? f.Parts[0].Item2 : Vector3d.Zero;
                            Guid id = f.Src.Id;
                            if (mv.Length > 1e-9)
                            {
                                Guid nid = doc.Objects.Transform(f.Src.Id, Transform.Translation(mv), true);
                                if (nid != Guid.Empty) id = nid;
                            }
                            if (id != Guid.Empty)
                            {
                                // 移出原来所在的组
                                if (Ungroup(id, doc)) res.Ungrouped++;
                                res.Ids.Add(id);
                            }
                        }
                        else
                        {
                            // 被切开了: 碎片按所属料片的平移量拼回去, 属性沿用原线
                            ObjectAttributes a = CloneAttr(f.Src);
                            // Fragments with the same offset were next to each other on the same
                            // piece, so they are joined again per bucket. If joining yields
                            // nothing, the fragments are added separately.
                            foreach (Tuple<Vector3d, List<Curve>> bk in BucketByMove(f.Parts))
                            {
                                Curve[] joined = Curve.JoinCurves(bk.Item2, tol);
                                List<Curve> outc = joined != null && joined.Length > 0 ? joined.ToList() : bk.Item2;
                                foreach (Curve oc in outc)
                                {
                                    // Fragments shorter than tol are not added.
                                    if (oc.GetLength() < tol) continue;
                                    Curve cc = oc.DuplicateCurve();
                                    cc.Translate(bk.Item1);
                                    Guid id = doc.Objects.AddCurve(cc, a);
                                    if (id != Guid.Empty) res.Ids.Add(id);
                                }
                            }
                            // The original follower curve is replaced by its fragments, so it is
                            // deleted with the sources at the end.
                            consumed.Add(f.Src.Id);
                        }
                        res.Followers++;
                    }

                    // 原图形线已变成料片, 记下待删
                    foreach (RhinoObject s in grp.Sources) consumed.Add(s.Id);
                    // Shapes counts only groups that were actually cut through; skipped and no-cut
                    // groups are excluded.
                    res.Shapes++;
                }

                // Deletion is quiet and happens after all groups, so group sources and split
                // followers are removed in one pass. deleteAlso lets callers remove extra objects,
                // such as preview helpers, in the same undo record.
                foreach (Guid id in consumed) doc.Objects.Delete(id, true);
                if (deleteAlso != null) foreach (Guid id in deleteAlso) doc.Objects.Delete(id, true);
                // The new pieces, labels and moved followers are left selected.
                doc.Objects.Select(res.Ids);
                return res;
            }
            finally
            {
                // The undo record is closed only if Run opened it.
                if (ownUndo) doc.EndUndoRecord(undo);
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// One finished face: its brep, its total offset, and the flat 2-D copy used to place and
        /// check labels.
        /// </summary>
        class Piece
        {
            public Brep Face;
            public Vector3d Move;
            public SoPiece Flat;
        }

        // ---------- 先算计划 (只读), 界面上看得到每个图形会排出几刀 ----------

        /// <summary>一个图形自动排出的刀和预览用的刀线。</summary>
        public class JmPlan
        {
            public JmGroup Group;          // 图形 (包括不需要排刀的)
            public Plane Plane;            // 图形自己的平面 —— 每块平面可能不一样
            public string Note;            // 排刀时的提示
            public List<JmCut> Cuts = new List<JmCut>();       // 世界坐标
            public List<Line> Lines = new List<Line>();        // 画出来看的刀 (世界坐标)
        }

        /// <summary>看一遍图形, 算出自动排刀会排哪些刀。不改动模型。</summary>
        public static List<JmPlan> AutoPlan(RhinoDoc doc, List<RhinoObject> shapeObjs,
            List<RhinoObject> innerObjs, Plane plane, JmParams p, out int outside)
        {
            // Repeats Run's grouping, follower collection and flattening on the in-memory curve
            // lists only, so nothing in the document changes. outside returns the count of inner
            // curves that fall in no outline.
            double tol = doc.ModelAbsoluteTolerance;
            List<JmPlan> plans = new List<JmPlan>();
            List<JmGroup> groups = BuildGroups(shapeObjs, plane, tol);
            outside = CollectFollowers(groups, innerObjs ?? new List<RhinoObject>(), plane);
            // A fixed seed keeps zigzag previews the same from call to call; only the cut span
            // matters for the preview lines.
            Random rnd = new Random(1);
            foreach (JmGroup grp in groups)
            {
                double dev;
                Plane pl = GroupPlane(grp, plane, out dev);
                if (dev > tol)
                {
                    for (int li = 0; li < grp.Loops.Count; li++)
                    {
                        Curve c = Curve.ProjectToPlane(grp.Loops[li], pl);
                        if (c != null) grp.Loops[li] = c;
                    }
                    grp.Outer = grp.Loops[0];
                }
                string mnote;
                JmPlan pl0 = new JmPlan { Group = grp, Plane = pl, Cuts = AutoCuts(grp, pl, p, tol, out mnote), Note = mnote };
                foreach (JmCut cu in pl0.Cuts)
                {
                    JmCutGeom g = MakeCutGeom(grp, cu, pl, p, tol, rnd);
                    if (!g.Valid) continue;
                    // The preview line overhangs both ends by max(10, 3% of L). For L = 500 that
                    // is 15, so the line runs from PA+515D back to PA-15D.
                    double excess = Math.Max(10, g.L * 0.03);
                    pl0.Lines.Add(new Line(g.PA + g.D * (g.L + excess), g.PA - g.D * excess));
                }
                plans.Add(pl0);
            }
            return plans;
        }

        // ---------- 料片处理 ----------

        static SoPiece FlatPiece(Brep face, Transform toLocal, double tol)
        {
            // Only the first face is read; Run always passes single-face breps.
            if (face == null || face.Faces.Count == 0) return null;
            BrepFace bf = face.Faces[0];
            Curve outer = bf.OuterLoop != null ? bf.OuterLoop.To3dCurve() : null;
            if (outer == null || !outer.IsClosed) return null;
            // Flat pieces live in the group's 2-D frame, in their unmoved position.
            outer.Transform(toLocal);
            SoPiece pce = new SoPiece { Outer = outer };
            foreach (BrepLoop li in bf.Loops)
            {
                if (li.LoopType != BrepLoopType.Inner) continue;
                Curve ic = li.To3dCurve();
                if (ic == null || !ic.IsClosed) continue;
                ic.Transform(toLocal);
                pce.Inner.Add(ic);
            }
            // 包围盒稍放大一点
            pce.Box = outer.GetBoundingBox(true);
            // The box grows by 10·tol in X and Y and by 1 in Z, so boundary points are not
            // rejected by the quick box test.
            pce.Box.Inflate(tol * 10, tol * 10, 1);
            return pce;
        }

        /// <summary>
        /// 段号字在这一段上的位置: 从料段中点往两边依次试, 取刀口两侧各离开一点都落在料片里的第一个点。
        /// 榫卯刀的附料处不放字。
        /// </summary>
        static bool LabelAnchor(JmCutGeom g, double[] sp, List<SoPiece> flats, Transform toLocal, double tol, out Point3d at)
        {
            // C is the distance kept from the blade on each side: half the gap plus max(0.5, 2% of
            // the span). For example, gap 2 and span 100 give 1 + 2 = 3.
            double len = sp[1] - sp[0];
            double C = g.Gap * 0.5 + Math.Max(0.5, len * 0.02);
            // Candidates start at the middle of the span and alternate outward toward the ends.
            foreach (double fr in new[] { 0.5, 0.4, 0.6, 0.3, 0.7, 0.2, 0.8, 0.12, 0.88, 0.06, 0.94 })
            {
                double mu = sp[0] + len * fr;
                // For tab cuts, positions within 1 unit of a tab are skipped.
                if (g.Shape == 0 && g.Tabs != null && g.Tabs.Any(tb => mu >= tb[0] - 1 && mu <= tb[1] + 1)) continue;
                // The anchor sits on the cut's centre line: on the zigzag at that position, or
                // halfway across the slot for tab cuts.
                Point3d q = g.PA + g.D * mu + g.N * (g.Shape == 1 ? g.ZigAt(mu) : g.Gap * 0.5);
                // Points C to each side must both fall inside some flat piece, so the number
                // straddles the cut inside material.
                if (!InAny(flats, q - g.N * C, toLocal, tol)) continue;
                if (!InAny(flats, q + g.N * C, toLocal, tol)) continue;
                at = q; return true;
            }
            at = Point3d.Unset; return false;
        }

        /// <summary>
        /// w is a struct copy, so transforming it leaves the caller's point unchanged.
        /// </summary>
        static bool InAny(List<SoPiece> flats, Point3d w, Transform toLocal, double tol)
        {
            w.Transform(toLocal);
            Point2d q2 = new Point2d(w.X, w.Y);
            return flats.Any(f => f.Contains(q2, tol));
        }

        /// <summary>
        /// Text is transformed in place and, when curves are wanted, exploded or turned into
        /// outline curves. If no curve gets added it is added as text. Text dots are added as dots,
        /// and other geometry is ignored. Each object gets its own copy of the attributes.
        /// </summary>
        static void AddLabel(RhinoDoc doc, GeometryBase g, Transform xf, ObjectAttributes lattr,
            bool toCurves, List<Guid> ids)
        {
            TextEntity te = g as TextEntity;
            if (te != null)
            {
                te.Transform(xf);
                bool done = false;
                if (toCurves)
                {
                    Curve[] cvs = null;
                    try { cvs = te.Explode(); } catch { }
                    if (cvs == null || cvs.Length == 0)
                        try { cvs = te.CreateCurves(te.DimensionStyle ?? doc.DimStyles.Current, false, 1.0, 0.0); } catch { }
                    if (cvs != null)
                        foreach (Curve cv in cvs)
                        {
                            if (cv == null) continue;
                            Guid id = doc.Objects.AddCurve(cv, lattr.Duplicate());
                            if (id != Guid.Empty) { ids.Add(id); done = true; }
                        }
                }
                if (!done)
                {
                    Guid id = doc.Objects.AddText(te, lattr.Duplicate());
                    if (id != Guid.Empty) ids.Add(id);
                }
            }
            else
            {
                TextDot td = g as TextDot;
                if (td != null)
                {
                    td.Transform(xf);
                    Guid id = doc.Objects.AddTextDot(td, lattr.Duplicate());
                    if (id != Guid.Empty) ids.Add(id);
                }
            }
        }

        /// <summary>
        /// Returns false for missing, deleted or ungrouped objects; otherwise removes the object
        /// from every group and reports whether the change was applied.
        /// </summary>
        static bool Ungroup(Guid id, RhinoDoc doc)
        {
            RhinoObject ro = doc.Objects.FindId(id);
            if (ro == null || ro.IsDeleted || ro.Attributes.GroupCount <= 0) return false;
            ObjectAttributes a = ro.Attributes.Duplicate();
            a.RemoveFromAllGroups();
            return doc.Objects.ModifyAttributes(id, a, true);
        }

        // ---------- 图形分组 ----------

        /// <summary>把图形线按外框/孔分组: 偶数层是外框, 奇数层是包着它的最小外框里的孔。</summary>
        static List<JmGroup> BuildGroups(List<RhinoObject> objs, Plane plane, double tol)
        {
            // Non-curve objects are ignored, but open curves still take part as members; only
            // closed curves can act as containers.
            List<Tuple<RhinoObject, Curve>> raw = new List<Tuple<RhinoObject, Curve>>();
            foreach (RhinoObject r in objs)
            {
                Curve c = r.Geometry as Curve;
                if (c != null) raw.Add(Tuple.Create(r, c));
            }
            int n = raw.Count;
            // depth counts the larger closed curves containing a curve's box center; parent is the
            // smallest of them.
            int[] depth = new int[n], parent = new int[n];
            for (int i = 0; i < n; i++)
            {
                parent[i] = -1;
                double best = double.MaxValue;
                BoundingBox bb = raw[i].Item2.GetBoundingBox(true);
                Point3d c0 = bb.Center;
                for (int j = 0; j < n; j++)
                {
                    if (i == j) continue;
                    Curve other = raw[j].Item2;
                    if (!other.IsClosed) continue;
                    BoundingBox bo = other.GetBoundingBox(true);
                    // Only curves with a strictly longer diagonal can contain this one, so two
                    // equal curves never count as containing each other.
                    if (bo.Diagonal.Length <= bb.Diagonal.Length) continue;
                    PointContainment pc;
                    // A containment test that throws just skips that candidate.
                    try { pc = other.Contains(c0, plane, tol); } catch { continue; }
                    if (pc != PointContainment.Inside) continue;
                    depth[i]++;
                    double d = other.GetBoundingBox(true).Diagonal.Length;
                    if (d < best) { best = d; parent[i] = j; }
                }
            }
            List<JmGroup> groups = new List<JmGroup>();
            Dictionary<int, JmGroup> outIdx = new Dictionary<int, JmGroup>();
            for (int i = 0; i < n; i++)
            {
                // Even depths are outlines. For example, a frame has depth 0, its hole depth 1,
                // and an island inside the hole depth 2, so the island becomes its own group.
                if (depth[i] % 2 != 0) continue;
                JmGroup g = new JmGroup { OuterObj = raw[i].Item1, Outer = raw[i].Item2 };
                g.Sources.Add(raw[i].Item1);
                g.Loops.Add(raw[i].Item2);
                outIdx[i] = g;
                groups.Add(g);
            }
            for (int i = 0; i < n; i++)
            {
                if (depth[i] % 2 == 0) continue;
                JmGroup g;
                // An odd-depth curve joins its parent only if the parent is an outline. Otherwise
                // it becomes a group of its own.
                if (parent[i] >= 0 && outIdx.TryGetValue(parent[i], out g))
                {
                    g.Sources.Add(raw[i].Item1);
                    g.Loops.Add(raw[i].Item2);
                }
                else
                {
                    // 找不到外框的奇数层线, 当成独立的图形
                    JmGroup g2 = new JmGroup { OuterObj = raw[i].Item1, Outer = raw[i].Item2 };
                    g2.Sources.Add(raw[i].Item1);
                    g2.Loops.Add(raw[i].Item2);
                    groups.Add(g2);
                }
            }
            return groups;
        }

        /// <summary>内部线按包围盒中心归到包住它的最小图形上, 跟着图形一起切、一起平移。返回没落在任何图形里的条数。</summary>
        static int CollectFollowers(List<JmGroup> groups, List<RhinoObject> innerObjs, Plane plane)
        {
            // Only the outer loop is tested, with a fixed 0.01 tolerance, using the curve's box
            // center. Holes are not checked, and the smallest containing outline wins.
            int skipped = 0;
            foreach (RhinoObject ro in innerObjs)
            {
                if (ro == null || ro.IsDeleted) continue;
                Curve c = ro.Geometry as Curve;
                if (c == null) continue;
                Point3d p = c.GetBoundingBox(true).Center;
                JmGroup host = null;
                double best = double.MaxValue;
                foreach (JmGroup g in groups)
                {
                    if (!g.Outer.IsClosed) continue;
                    PointContainment pc;
                    try { pc = g.Outer.Contains(p, plane, 0.01); } catch { continue; }
                    if (pc != PointContainment.Inside) continue;
                    double d = g.Outer.GetBoundingBox(true).Diagonal.Length;
                    if (d < best) { best = d; host = g; }
                }
                if (host == null) { skipped++; continue; }
                JmFollower f = new JmFollower { Src = ro };
                // A copy is used so splitting never touches the document object.
                f.Parts.Add(Tuple.Create(c.DuplicateCurve(), Vector3d.Zero));
                host.Followers.Add(f);
            }
            return skipped;
        }

        // ---------- 刀的几何 ----------

        /// <summary>
        /// 刀线和图形的交点: 外轮廓上最远两点定出刀的起点和跨度, 落在料里的区间是料段。
        /// 有限刀只留 S0..S1 之间的料段, 刀头刀尾各伸到相邻料段一半 (最多 20)。
        /// </summary>
        static JmCutGeom MakeCutGeom(JmGroup grp, JmCut cut, Plane plane, JmParams p, double tol, Random rnd)
        {
            // Any shape value other than 1 builds a tab cut. The result stays invalid unless every
            // step below succeeds.
            JmCutGeom geom = new JmCutGeom { Valid = false, Shape = p.Shape == 1 ? 1 : 0, D = cut.D, N = cut.N };
            Curve outer = grp.Outer;
            Vector3d zAxis = plane.ZAxis;
            BoundingBox bb = outer.GetBoundingBox(true);
            // The ray runs 2·reach each way from c0, so it crosses the whole outline at any angle.
            double reach = Math.Max(bb.Diagonal.Length, 1);
            // c0 is the box center projected onto the cut line; all t values are measured from it
            // along D.
            Point3d c0 = cut.O + cut.D * Vector3d.Multiply(bb.Center - cut.O, cut.D);
            LineCurve ray = new LineCurve(c0 - cut.D * (reach * 2), c0 + cut.D * (reach * 2));
            List<double> ts = new List<double>();
            double tmin = double.MaxValue, tmax = double.MinValue;
            foreach (Curve loop in grp.Loops)
            {
                // All loops are intersected. Overlaps add both ends, so a cut running along an
                // edge still records the extent of the edge.
                CurveIntersections xs = Intersection.CurveCurve(loop, ray, tol, tol);
                if (xs == null) continue;
                foreach (IntersectionEvent ev in xs)
                {
                    List<Point3d> hits = new List<Point3d> { ev.PointA };
                    if (ev.IsOverlap) hits.Add(ev.PointA2);
                    foreach (Point3d h in hits)
                    {
                        double v = Vector3d.Multiply(h - c0, cut.D);
                        ts.Add(v);
                        // Only the outer loop sets the span ends, and this reference check relies
                        // on Outer being the same instance as Loops[0].
                        if (ReferenceEquals(loop, outer)) { tmin = Math.Min(tmin, v); tmax = Math.Max(tmax, v); }
                    }
                }
            }
            // A span shorter than 1e-3 means the cut missed or only grazed the outline, so the
            // geometry stays invalid.
            if (tmax - tmin < 1e-3) return geom;
            geom.PA = c0 + cut.D * tmin;
            geom.L = tmax - tmin;
            // Hole hits outside the outer range are dropped, and the rest are sorted.
            ts = ts.Where(t => t >= tmin - 1e-9 && t <= tmax + 1e-9).OrderBy(t => t).ToList();

            List<double[]> spans = new List<double[]>();
            // Gaps between neighbouring hits whose midpoint lies in material become spans relative
            // to PA. For example, outer hits at -50 and 50 and hole hits at -10 and 10 give spans
            // [0,40] and [60,100].
            for (int k = 0; k + 1 < ts.Count; k++)
            {
                if (ts[k + 1] - ts[k] < Math.Max(tol * 2, 1e-6)) continue;
                Point3d mid = c0 + cut.D * ((ts[k] + ts[k + 1]) * 0.5);
                if (!InMaterial(grp, mid, plane, tol)) continue;
                if (spans.Count > 0 && Math.Abs(spans[spans.Count - 1][1] - (ts[k] - tmin)) < 1e-6)
                    spans[spans.Count - 1][1] = ts[k + 1] - tmin;
                else spans.Add(new[] { ts[k] - tmin, ts[k + 1] - tmin });
            }
            // If no midpoint tested as material, the whole length becomes one span.
            if (spans.Count == 0) spans.Add(new[] { 0.0, geom.L });

            if (cut.Finite)
            {
                // S0 and S1 are measured from cut.O. Subtracting off and tmin moves them into PA's
                // frame, and only spans lying fully between them, within eps, are kept.
                double off = Vector3d.Multiply(c0 - cut.O, cut.D);
                double sa = Math.Min(cut.S0, cut.S1) - off - tmin;
                double sb = Math.Max(cut.S0, cut.S1) - off - tmin;
                double eps = Math.Max(tol * 10, 0.01);
                List<double[]> all = spans;
                spans = all.Where(r => r[0] >= sa - eps && r[1] <= sb + eps).ToList();
                if (spans.Count == 0) return geom;
                double first = spans[0][0], last = spans[spans.Count - 1][1];
                double prevEnd = all.Where(r => r[1] < first - 1e-9).Select(r => r[1]).DefaultIfEmpty(double.NegativeInfinity).Max();
                double nextStart = all.Where(r => r[0] > last + 1e-9).Select(r => r[0]).DefaultIfEmpty(double.PositiveInfinity).Min();
                geom.Finite = true;
                // The finite blade ends halfway to the neighbouring spans, capped at 20. For
                // example, first = 30 and prevEnd = 20 give Lo = 25; with no neighbour, the cap of
                // 20 applies.
                geom.Lo = first - Math.Min(20, (first - prevEnd) * 0.5);
                geom.Hi = last + Math.Min(20, (nextStart - last) * 0.5);
            }

            // 间隔比两边料段的一半还窄的料段并成一段
            List<double[]> merged = new List<double[]> { spans[0] };
            // Spans are joined when the gap between them is less than half the shorter one. For
            // example, [0,40] and [45,100] have a gap of 5, which is below 20, so they become
            // [0,100]. The earlier array is extended in place.
            for (int k = 1; k < spans.Count; k++)
            {
                double[] prev = merged[merged.Count - 1];
                if (spans[k][0] - prev[1] < 0.5 * Math.Min(prev[1] - prev[0], spans[k][1] - spans[k][0])) prev[1] = spans[k][1];
                else merged.Add(spans[k]);
            }
            geom.Spans = merged;
            // Either builder fills the blades and the Band, T0 and T1 that ClassifyPoint and
            // Straddles read.
            if (geom.Shape == 1) BuildZigzag(geom, zAxis, p, rnd);
            else BuildTabs(geom, zAxis, p);
            geom.Valid = true;
            return geom;
        }

        // ---------- 自动排刀 ----------

        /// <summary>点集转到角度 a 后在 u、v 两向的尺寸。</summary>
        static void Extents(List<Point3d> pts, double a, out double eu, out double ev)
        {
            // a is in radians. u and v are the point coordinates rotated by -a, and the returned
            // values are their ranges.
            double cs = Math.Cos(a), sn = Math.Sin(a);
            double umin = double.MaxValue, umax = double.MinValue, vmin = double.MaxValue, vmax = double.MinValue;
            foreach (Point3d q in pts)
            {
                double u = q.X * cs + q.Y * sn, v = -q.X * sn + q.Y * cs;
                if (u < umin) umin = u; if (u > umax) umax = u;
                if (v < vmin) vmin = v; if (v > vmax) vmax = v;
            }
            eu = umax - umin; ev = vmax - vmin;
        }

        /// <summary>
        /// 自动排刀。排刀方向可指定 (0°/90°), 否则按最小外接矩形定; 沿 u 向按块长上限或块数分刀,
        /// 刀位尽量躲开比半块窄的孔, 躲不开就按等分位置排。返回世界坐标的刀。
        /// </summary>
        public static List<JmCut> AutoCuts(JmGroup grp, Plane gp, JmParams p, double tol, out string note)
        {
            note = "";
            List<JmCut> cuts = new List<JmCut>();
            // The maximum piece length is floored at 1; clearance and minimum length cannot be
            // negative.
            double maxLen = Math.Max(1, p.AutoMaxLen);
            double clear = Math.Max(0, p.AutoClear);
            double minLen = Math.Max(0, p.AutoMinLen);
            // AutoBy 1 splits into a given count; otherwise the piece length is limited.
            bool bycount = p.AutoBy == 1;

            Transform toLocal = Transform.PlaneToPlane(gp, Plane.WorldXY);
            Transform toWorld = Transform.PlaneToPlane(Plane.WorldXY, gp);
            List<Curve> loops = grp.Loops.Select(c =>
                {
                    Curve d = c.DuplicateCurve();
                    d.Transform(toLocal);
                    return d;
                })
                .ToList();
            // 只用外轮廓定方向、量尺寸
            List<Point3d> ext = Samples(loops[0], 360);
            double ang;
            // AutoDir 1 fixes u along local X and AutoDir 2 along local Y; any other value picks
            // the direction from the smallest bounding rectangle.
            if (p.AutoDir == 1) ang = 0;
            else if (p.AutoDir == 2) ang = Math.PI / 2;
            else
            {
                // 最小外接矩形: 半度一步转 180 度, 取面积最小的角度
                double bestA = 0, bestArea = double.MaxValue;
                // 360 half-degree steps cover 180 degrees, which is enough because a rectangle
                // repeats after half a turn.
                for (int k = 0; k < 360; k++)
                {
                    double a = Math.PI * k / 360;
                    double eu, ev;
                    Extents(ext, a, out eu, out ev);
                    if (eu * ev < bestArea - 1e-9) { bestArea = eu * ev; bestA = a; }
                }
                double bu, bv;
                Extents(ext, bestA, out bu, out bv);
                // u is turned onto the longer side of the best rectangle, so cuts go across the
                // length.
                ang = bv > bu ? bestA + Math.PI / 2 : bestA;
                // Angles within half a degree of an axis snap to it.
                foreach (double snap in new[] { 0.0, Math.PI / 2, Math.PI, Math.PI * 1.5 })
                    if (Math.Abs(ang - snap) < Math.PI / 360) ang = snap;
            }
            Vector3d U = new Vector3d(Math.Cos(ang), Math.Sin(ang), 0);
            Vector3d V = new Vector3d(-Math.Sin(ang), Math.Cos(ang), 0);
            Func<Point3d, double> fU = q => q.X * U.X + q.Y * U.Y;
            Func<Point3d, double> fV = q => q.X * V.X + q.Y * V.Y;
            // S is the outline's length along u, from the 360 outer samples.
            double uMin = ext.Min(fU), uMax = ext.Max(fU), S = uMax - uMin;
            double vMin = ext.Min(fV), vMax = ext.Max(fV);

            int count = 0;
            if (bycount)
            {
                // At least two pieces. For example, S = 1000, count 4 and minLen 300 give 250 <
                // 300, so m = floor(3.33) = 3 pieces.
                count = Math.Max(2, p.AutoCount);
                if (minLen > 0 && S / count < minLen)
                {
                    int m = (int)Math.Floor(S / minLen + 1e-9);
                    note = "长 " + S.ToString("0.#", CultureInfo.InvariantCulture) + " 均分 " + count +
                        " 块会短于最小块长 " + minLen.ToString("0.#", CultureInfo.InvariantCulture) + "，改成 " + Math.Max(1, m) + " 块";
                    count = m;
                }
                if (count <= 1) return cuts;       // 一块不用排刀
            }
            else
            {
                // An outline within 1e-6 of the maximum length needs no cut.
                if (S <= maxLen + 1e-6) return cuts;  // 一块就装得下
                // A minimum above the maximum is pulled down to it, so the solver's limits stay
                // consistent.
                if (minLen > maxLen) minLen = maxLen;
            }
            // pieceLen is the nominal piece length; holes this wide or more are not avoided.
            double pieceLen = bycount ? S / count : maxLen;

            // 孔在 u 向的范围; 比半块还宽的大孔不躲
            List<double[]> holes = new List<double[]>();
            int bigHoles = 0;
            // Hole loops start at index 1. Wide holes are counted for the note, and the rest are
            // kept as u ranges to avoid.
            for (int bi = 1; bi < loops.Count; bi++)
            {
                List<Point3d> co = Samples(loops[bi], 96);
                double hu0 = co.Min(fU), hu1 = co.Max(fU);
                if (hu1 - hu0 >= pieceLen * 0.5) { bigHoles++; continue; }
                holes.Add(new[] { hu0, hu1 });
            }
            bool tri = p.Shape == 1;
            // Worst-case zigzag height per unit of span length, the same amp/teeth factor
            // BuildZigzag uses, with teeth clamped to 1..12.
            double aMax = Math.Max(p.AmpMin, p.AmpMax) / Math.Max(1, Math.Min(12, p.Teeth));
            // Tab cuts add material GapSize + 1 beyond the cut line on the +u side, the same cl +
            // 1 step BuildTabs uses.
            double gaph = p.GapSize + 1;
            Plane flatPlane = Plane.WorldXY;
            // 刀线在 u 处穿过料的最长一段 (外轮廓内、孔外)
            Func<double, double> longestSpan = u =>
            {
                // The probe line runs 10 past the outline's v range at both ends.
                Point3d a = new Point3d(U.X * u + V.X * (vMin - 10), U.Y * u + V.Y * (vMin - 10), 0);
                Point3d b = new Point3d(U.X * u + V.X * (vMax + 10), U.Y * u + V.Y * (vMax + 10), 0);
                LineCurve seg = new LineCurve(a, b);
                List<double> vs = new List<double>();
                foreach (Curve cv in loops)
                {
                    CurveIntersections ii = Intersection.CurveCurve(cv, seg, tol, tol);
                    if (ii != null)
                        foreach (IntersectionEvent e in ii) vs.Add(fV(e.PointA));
                }
                vs.Sort();
                double longest = 0;
                for (int si = 0; si + 1 < vs.Count; si++)
                {
                    // Each interval between hits counts only if its midpoint is inside the outline
                    // and in no hole; a containment test that throws leaves it out.
                    double vm = (vs[si] + vs[si + 1]) * 0.5;
                    Point3d mid = new Point3d(U.X * u + V.X * vm, U.Y * u + V.Y * vm, 0);
                    bool inside = false;
                    try { inside = loops[0].Contains(mid, flatPlane, tol) == PointContainment.Inside
                        && !loops.Skip(1).Any(h => h.Contains(mid, flatPlane, tol) == PointContainment.Inside); } catch { }
                    if (inside) longest = Math.Max(longest, vs[si + 1] - vs[si]);
                }
                return longest;
            };

            // 刀位 u 两侧留够净距, 不压孔
            Func<double, bool> ok = u =>
            {
                // A cut too close to either end of the outline is rejected.
                if (u <= uMin + 1e-3 || u >= uMax - 1e-3) return false;
                if (holes.Count == 0) return true;
                // A cut must keep clear of holes by the clearance on both sides.
                double okmin = u - clear, okmax = u + clear;
                if (tri)
                {
                    // 三角刀的齿会伸出刀线: 先粗查, 碰到孔再按这一刀实际的齿幅收紧
                    double rough = aMax * (vMax - vMin);
                    if (!holes.Any(h => h[1] > okmin - rough && h[0] < okmax + rough)) return true;
                    double amp = aMax * longestSpan(u);
                    okmin -= amp; okmax += amp;
                }
                // 榫卯刀的附料在缝的那一侧
                else okmax += gaph;
                // A cut is allowed when no kept hole range overlaps the widened band around it.
                return !holes.Any(h => h[1] > okmin && h[0] < okmax);
            };

            // The search step is at least 0.5, or S/4000 on long outlines.
            double step = Math.Max(0.5, S / 4000);
            // 在 [a, b] 里离 x 最近的可排刀位置
            Func<double, double, double, double> nearest = (x, a, b) =>
            {
                // Searches outward from x, trying right before left at each distance. Returns NaN
                // when nothing in [a, b] passes.
                double range = Math.Max(x - a, b - x);
                for (double df = 0; df <= range; df += step)
                {
                    if (x + df <= b && x + df >= a && ok(x + df)) return x + df;
                    if (df > 0 && x - df >= a && x - df <= b && ok(x - df)) return x - df;
                }
                return double.NaN;
            };
            // 按块数 n 依次排刀, 每块不短于最小块长、不长于块长上限 (按块数分时不限上限)
            double lo0 = Math.Max(1, minLen);
            double maxGap = bycount ? double.MaxValue : maxLen;
            Func<int, List<double>> solve = n =>
            {
                // Places n-1 cuts left to right near the even positions, each between lo and hi.
                // For example, with u from 0 to 1000, n = 3, lo0 200 and maxGap 400, the first cut
                // must lie between 200 and min(400, 600), and want 333.3 already fits.
                List<double> xs = new List<double>();
                double a = uMin;
                for (int k = 1; k < n; k++)
                {
                    double lo = a + lo0;
                    // hi also leaves lo0 of room for each piece still to come.
                    double hi = Math.Min(maxGap == double.MaxValue ? double.MaxValue : a + maxGap, uMax - lo0 * (n - k));
                    if (hi < lo) return null;
                    double want = Math.Min(Math.Max(uMin + S * k / n, lo), hi);
                    double x = nearest(want, lo, hi);
                    if (double.IsNaN(x)) return null;
                    xs.Add(x); a = x;
                }
                double last = uMax - a;
                // The last piece must also meet both limits, or this n fails.
                if (last < lo0 - 1e-6 || last > maxGap + 1e-6) return null;
                return xs;
            };
            List<double> us = null;
            if (bycount) us = solve(count);
            else
            {
                // In length mode, piece counts from the minimum up to 30 more are tried until one
                // works.
                int nm = (int)Math.Ceiling(S / maxLen - 1e-9);
                for (int tries = 0; tries <= 30 && us == null; tries++) us = solve(nm + tries);
            }
            // If no count works, cuts go at even divisions regardless of holes, and the note says
            // so.
            if (us == null)
            {
                us = new List<double>();
                int n = bycount ? count : (int)Math.Ceiling(S / maxLen - 1e-9);
                for (int k = 1; k < n; k++) us.Add(uMin + S * k / n);
                note = (note.Length > 0 ? note + "；" : "") + "避开孔又要满足块长限制的位置排不出来，这个图形按等分位置排了刀(没躲孔)，请检查";
            }
            if (bigHoles > 0)
                note = (note.Length > 0 ? note + "；" : "") + "穿过 " + bigHoles + " 个大孔(比一块的一半还宽, 不躲)";

            // The cut direction D runs along v, across the outline, and the push direction N runs
            // along u, so pieces separate lengthwise.
            Vector3d au = U; au.Transform(toWorld); au.Unitize();
            Vector3d av = V; av.Transform(toWorld); av.Unitize();
            foreach (double u in us)
            {
                // The cut origin is placed on the outline's low-v edge at each u, then mapped to
                // world space.
                Point3d o = new Point3d(U.X * u + V.X * vMin, U.Y * u + V.Y * vMin, 0);
                o.Transform(toWorld);
                // Automatic cuts are always non-finite, since Finite keeps its default.
                cuts.Add(new JmCut { O = o, D = av, N = au });
            }
            return cuts;
        }

        // 点在外轮廓里且不在任何孔里
        static bool InMaterial(JmGroup grp, Point3d pt, Plane plane, double tol)
        {
            try
            {
                // Points on a boundary do not count as material.
                if (grp.Outer.Contains(pt, plane, tol) != PointContainment.Inside) return false;
                foreach (Curve h in grp.Loops)
                    if (!ReferenceEquals(h, grp.Outer) && h.IsClosed && h.Contains(pt, plane, tol) == PointContainment.Inside)
                        return false;
                return true;
            }
            catch { return true; }
        }

        /// <summary>榫卯刀: 沿刀留一条缝, 每个料段两端和每隔 Spacing 留一块附料连着。</summary>
        static void BuildTabs(JmCutGeom geom, Vector3d zAxis, JmParams p)
        {
            // tw is the tab width, cl the slot width, and sp the tab spacing (at least 1).
            double tw = p.TabWidth, cl = p.GapSize, sp = Math.Max(1, p.Spacing);
            double L = geom.L; geom.Gap = cl;
            List<double[]> tabs = new List<double[]>();
            for (int sg = 0; sg < geom.Spans.Count; sg++)
            {
                double t0 = geom.Spans[sg][0], t1 = geom.Spans[sg][1], len = t1 - t0;
                // A span shorter than two tabs gets no tabs and is counted as plain, so the slot
                // runs through it without bridges.
                if (len < tw * 2) { geom.Plain++; continue; }   // 放不下两块附料的料段不开缝
                // The first tab starts h0 before the span so it reaches past the outline. That is
                // 10, limited by Lo on finite cuts; between spans it is half the distance to the
                // previous span, capped at 10. h1 is the same at the far end.
                double h0 = sg == 0 ? (geom.Finite ? Math.Min(10, t0 - geom.Lo) : 10) : Math.Min(10, (t0 - geom.Spans[sg - 1][1]) * 0.5);
                double h1 = sg == geom.Spans.Count - 1 ? (geom.Finite ? Math.Min(10, geom.Hi - t1) : 10) : Math.Min(10, (geom.Spans[sg + 1][0] - t1) * 0.5);
                List<double[]> seg = new List<double[]> { new[] { t0 - h0, t0 + tw } };
                // Middle tabs go every sp from the span start while 1.5 tab widths still fit. For
                // example, len 100, tw 10 and sp 30 give [30,40] and [60,70], then the end tab
                // [90,100+h1].
                for (double u = sp; u < len - tw * 1.5; u += sp) seg.Add(new[] { t0 + u, t0 + u + tw });
                // A middle tab is dropped if it ends within tw + 10 of the span end, so it does
                // not crowd the end tab.
                if (seg.Count > 1 && seg[seg.Count - 1][1] > t1 - tw - 10) seg.RemoveAt(seg.Count - 1);
                seg.Add(new[] { t1 - tw, t1 + h1 });
                tabs.AddRange(seg);
            }
            geom.Tabs = tabs;
            // Non-finite blades run 20 past both ends of the span range.
            geom.T0 = geom.Finite ? geom.Lo : -20; geom.T1 = geom.Finite ? geom.Hi : L + 20;
            geom.Band = 1;
            // 缝的另一边: 平行于刀线, 离开一个缝宽
            LineCurve line = new LineCurve(geom.PA + geom.D * geom.T0 + geom.N * cl, geom.PA + geom.D * geom.T1 + geom.N * cl);
            // 刀口折线: 附料处凸出到缝外一格 (缝宽 + 1), 其余贴着刀线
            List<Point3d> pl = new List<Point3d>();
            // Between tabs the line runs on the cut line. At each tab it steps out to cl + 1, past
            // the far side of the slot, so the tab stretch of the slot strip is not cut off and
            // stays with the near side.
            double P = geom.T0; pl.Add(geom.PA + geom.D * P);
            double yout = 1;
            foreach (double[] w in tabs)
            {
                double d0 = w[0], d1 = w[1];
                if (d0 > P) pl.Add(geom.PA + geom.D * d0);
                pl.Add(geom.PA + geom.D * d0 + geom.N * (cl + yout));
                pl.Add(geom.PA + geom.D * d1 + geom.N * (cl + yout));
                pl.Add(geom.PA + geom.D * d1);
                P = d1;
            }
            if (P < geom.T1) pl.Add(geom.PA + geom.D * geom.T1);
            // The straight blade marks the slot's far side; material beyond it moves whole.
            geom.StraightBrep = Blade(line, zAxis);
            geom.ZigBrep = Blade(new PolylineCurve(pl), zAxis);
        }

        static void BuildZigzag(JmCutGeom geom, Vector3d zAxis, JmParams p, Random rnd)
        {
            double L = geom.L;
            // Each span gets 1 to 12 teeth, and amplitudes are taken in ascending order.
            int teeth = Math.Max(1, Math.Min(12, p.Teeth));
            double amin = Math.Min(p.AmpMin, p.AmpMax), amax = Math.Max(p.AmpMin, p.AmpMax), jit = p.Jitter;
            // Non-finite lines start 0.2·L + 10 before the span; finite ones start at Lo.
            List<double[]> pt = new List<double[]> { new[] { geom.Finite ? geom.Lo : -(L * 0.2 + 10), 0.0 } };
            foreach (double[] sp in geom.Spans)
            {
                double t0 = sp[0], c = sp[1] - sp[0];
                // A random sign per span decides which way its first tooth points; later teeth
                // alternate.
                double side = rnd.NextDouble() > 0.5 ? 1 : -1;
                if (t0 > pt[pt.Count - 1][0] + 1e-9) pt.Add(new[] { t0, 0.0 });
                for (int k = 0; k < teeth; k++)
                {
                    double a = (double)k / teeth, b = (double)(k + 1) / teeth;
                    // Each tooth peak moves around the tooth's middle by up to jit times half the
                    // tooth width, then is clamped to keep 5% of the width clear at each side.
                    double mid = a + (b - a) * (0.5 + (rnd.NextDouble() * 2 - 1) * jit);
                    mid = Math.Max(a + 0.05 / teeth, Math.Min(b - 0.05 / teeth, mid));
                    // The peak height is c·amp/teeth. For example, a span of 200 with amp 0.3 and
                    // 4 teeth gives 15.
                    double amp = amin + rnd.NextDouble() * Math.Max(0, amax - amin);
                    double sg = side * (k % 2 == 0 ? 1 : -1);
                    pt.Add(new[] { t0 + c * mid, c * amp / teeth * sg });
                    pt.Add(new[] { t0 + c * b, 0.0 });
                }
            }
            double te0 = geom.Finite ? geom.Hi : L * 1.2 + 10;
            if (te0 > pt[pt.Count - 1][0] + 1e-9) pt.Add(new[] { te0, 0.0 });
            // Zigzag cuts have no slot. Band is the largest tooth height, and T0/T1 are the
            // polyline ends.
            geom.Zig = pt; geom.Gap = 0;
            geom.Band = pt.Max(z => Math.Abs(z[1])); geom.T0 = pt[0][0]; geom.T1 = pt[pt.Count - 1][0];
            List<Point3d> pl = new List<Point3d>();
            foreach (double[] z in pt) pl.Add(geom.PA + geom.D * z[0] + geom.N * z[1]);
            geom.ZigBrep = Blade(new PolylineCurve(pl), zAxis);
        }

        static Brep Blade(Curve c, Vector3d zAxis)
        {
            // The extrusion runs 10000 along the normal and is moved down 5000, so the blade
            // crosses the plane from both sides.
            Brep b = Surface.CreateExtrusion(c, zAxis * 10000).ToBrep();
            b.Translate(-zAxis * 5000);
            return b;
        }

        static void SplitBrepByCut(Brep piece, JmCutGeom geom, double tol, out List<Brep> moving, out List<Brep> staying)
        {
            moving = new List<Brep>();
            staying = new List<Brep>();
            // A failed split keeps the piece whole. Fragments above the zigzag go to moving unless
            // they straddle a finite cut, and fragments without area properties are dropped.
            if (geom.Shape == 1)
            {
                Brep[] seg = null;
                try { seg = piece.Split(new[] { geom.ZigBrep }, tol); } catch { }
                if (seg == null || seg.Length == 0) seg = new[] { piece };
                foreach (Brep s in seg)
                {
                    AreaMassProperties mp = AreaMassProperties.Compute(s);
                    if (mp == null) continue;
                    int sd = ClassifyPoint(mp.Centroid, geom);
                    if (sd == 1 && !Straddles(s, geom, tol)) moving.Add(s); else staying.Add(s);
                }
                return;
            }
            // 榫卯刀: 先按缝的另一边切, 缝外的整块平移; 其余再按刀口折线切, 缝里的料丢掉
            double G = geom.Gap;
            List<Brep> segs = new List<Brep>();
            // Tab cuts first split along the slot's far side; if that split gives nothing, the
            // piece is used whole.
            Brep[] straight = piece.Split(new[] { geom.StraightBrep }, tol);
            if (straight != null && straight.Length > 0) segs.AddRange(straight);
            else segs.Add(piece);
            foreach (Brep s in segs)
            {
                AreaMassProperties mp = AreaMassProperties.Compute(s);
                if (mp == null) continue;
                // Only finite cuts can straddle. A straddling brick with no slot inside stays
                // where it is.
                if (Straddles(s, geom, tol))
                {
                    // 跨刀口的块: 不含缝就原地不动, 含缝就再按折线切
                    if (!HasGap(s, geom, tol)) { staying.Add(s); continue; }
                }
                else if (Vector3d.Multiply(mp.Centroid - geom.PA, geom.N) > G / 2) { moving.Add(s); continue; }
                // What remains is split by the tab line. Fragments whose centroid is below G/4,
                // and straddling ones, stay; the rest, such as slot strips with centroid near G/2,
                // are dropped. For example, with G = 2 a strip centred at v = 1 is dropped.
                Brep[] segs2 = s.Split(new[] { geom.ZigBrep }, tol);
                if (segs2 != null && segs2.Length > 0)
                    foreach (Brep z in segs2)
                    {
                        AreaMassProperties m2 = AreaMassProperties.Compute(z);
                        if (m2 == null) continue;
                        if (Vector3d.Multiply(m2.Centroid - geom.PA, geom.N) < G / 4 || Straddles(z, geom, tol)) staying.Add(z);
                    }
                else staying.Add(s);
            }
        }

        /// <summary>有限刀: 这块料横跨刀口两侧 (两边都伸出刀带外)。</summary>
        static bool Straddles(Brep b, JmCutGeom geom, double tol)
        {
            // The box is taken in cut coordinates, with Y along N. For example, band 1 and tol
            // 0.001 mean the brick must reach below -1.01 and above gap + 1.01.
            if (!geom.Finite || b == null) return false;
            Plane cp = new Plane(geom.PA, geom.D, geom.N);
            BoundingBox bb = b.GetBoundingBox(cp);
            if (!bb.IsValid) return false;
            double band = Math.Max(1, geom.Band) + tol * 10;
            return bb.Min.Y < -band && bb.Max.Y > geom.Gap + band;
        }

        static bool HasGap(Brep b, JmCutGeom geom, double tol)
        {
            // Checks the mid-slot point at the middle of each span.
            foreach (double[] sp in geom.Spans)
            {
                Point3d qm = geom.PA + geom.D * ((sp[0] + sp[1]) * 0.5) + geom.N * (geom.Gap * 0.5);
                if (InBrep(b, qm, tol)) return true;
            }
            return false;
        }

        static double DistTo(Brep b, Point3d p)
        {
            // Contained points give 0, and an invalid closest point gives MaxValue, so that brick
            // is never nearest.
            if (InBrep(b, p, 1e-3)) return 0;
            Point3d c = b.ClosestPoint(p);
            return c.IsValid ? c.DistanceTo(p) : double.MaxValue;
        }

        /// <summary>
        /// A point counts as in the brep if it is within max(10·tol, 1e-3) of some face and on or
        /// inside that face's trims.
        /// </summary>
        static bool InBrep(Brep b, Point3d p, double tol)
        {
            foreach (BrepFace bf in b.Faces)
            {
                double u, v;
                if (!bf.ClosestPoint(p, out u, out v)) continue;
                Point3d cp = bf.PointAt(u, v);
                if (cp.DistanceTo(p) > Math.Max(tol * 10, 1e-3)) continue;
                if (bf.IsPointOnFace(u, v) != PointFaceRelation.Exterior) return true;
            }
            return false;
        }

        // ---------- 跟着图形走的线 ----------

        static List<Tuple<Curve, int>> SplitCurveByCut(Curve c, JmCutGeom geom, double tol, out bool didSplit)
        {
            // Parameters come from both blades' point hits and from the ends of overlap curves.
            // Parameters within 1e-6 of the domain length of an end are ignored.
            didSplit = false;
            List<Tuple<Curve, int>> res = new List<Tuple<Curve, int>>();
            List<double> cuts = new List<double>();
            foreach (Brep blade in new[] { geom.StraightBrep, geom.ZigBrep })
            {
                if (blade == null) continue;
                Curve[] subCrv;
                Point3d[] subPts;
                try { if (!Intersection.CurveBrep(c, blade, tol, out subCrv, out subPts)) continue; } catch { continue; }
                double t;
                if (subPts != null) foreach (Point3d pt in subPts) if (c.ClosestPoint(pt, out t)) cuts.Add(t);
                if (subCrv != null) foreach (Curve sc in subCrv)
                    {
                        if (sc == null) continue;
                        if (c.ClosestPoint(sc.PointAtStart, out t)) cuts.Add(t);
                        if (c.ClosestPoint(sc.PointAtEnd, out t)) cuts.Add(t);
                    }
            }
            List<Curve> pieces = new List<Curve>();
            if (cuts.Count > 0)
            {
                Interval dom = c.Domain;
                double eps = dom.Length * 1e-6;
                List<double> cs = cuts.Where(x => x > dom.T0 + eps && x < dom.T1 - eps).OrderBy(x => x).ToList();
                if (cs.Count > 0)
                {
                    Curve[] subCrv = c.Split(cs);
                    // The curve counts as split only if the split really produced more than one
                    // piece.
                    if (subCrv != null && subCrv.Length > 1) { pieces.AddRange(subCrv); didSplit = true; }
                }
            }
            if (pieces.Count == 0) pieces.Add(c);
            foreach (Curve sc in pieces)
            {
                if (sc == null) continue;
                // Each piece is tagged by where its midpoint falls relative to the cut.
                res.Add(Tuple.Create(sc, ClassifyPoint(MidOf(sc), geom)));
            }
            return res;
        }

        static Point3d MidOf(Curve c)
        {
            double t;
            // The point halfway along the arc length, or the domain middle if that fails.
            if (c.LengthParameter(c.GetLength() * 0.5, out t)) return c.PointAt(t);
            return c.PointAt(c.Domain.Mid);
        }

        static int ClassifyPoint(Point3d p, JmCutGeom geom)
        {
            // t is the distance along the cut from PA, and v the offset toward N.
            double t = Vector3d.Multiply(p - geom.PA, geom.D);
            double v = Vector3d.Multiply(p - geom.PA, geom.N);
            if (geom.Shape == 1) return v > geom.ZigAt(t) ? 1 : 0;
            double G = geom.Gap;
            // Beyond the blade ends, points are split at half the gap, with no slot.
            if (t < geom.T0 || t > geom.T1) return v > G * 0.5 ? 1 : 0;  // 头尾外侧
            if (v > G) return 1;
            if (v < 0) return 0;
            // Slot points at a tab stay with the near side; other slot points return -1 and are
            // discarded.
            foreach (double[] w in geom.Tabs) if (t >= w[0] && t <= w[1]) return 0;
            return -1;  // 刀槽/缝宽
        }

        // ---------- 工具 ----------

        /// <summary>按平移量把碎片分桶, 平移量相同的放一起。</summary>
        static List<Tuple<Vector3d, List<Curve>>> BucketByMove(List<Tuple<Curve, Vector3d>> parts)
        {
            // Offsets closer than 1e-6 share a bucket, and buckets keep the order in which they
            // first appear.
            List<Tuple<Vector3d, List<Curve>>> buckets = new List<Tuple<Vector3d, List<Curve>>>();
            foreach (Tuple<Curve, Vector3d> pc in parts)
            {
                Tuple<Vector3d, List<Curve>> hit = null;
                foreach (Tuple<Vector3d, List<Curve>> bk in buckets)
                    if ((bk.Item1 - pc.Item2).Length < 1e-6) { hit = bk; break; }
                if (hit == null)
                {
                    hit = Tuple.Create(pc.Item2, new List<Curve>());
                    buckets.Add(hit);
                }
                hit.Item2.Add(pc.Item1);
            }
            return buckets;
        }

        /// <summary>轮廓线配回源线: 线上取点, 落在哪条源线上 (容差内) 的点最多就用哪条的属性; 都不沾就用外框的。</summary>
        static ObjectAttributes MatchAttr(Curve outCrv, JmGroup grp, double matchTol)
        {
            List<Point3d> pts = new List<Point3d>();
            // 12 divisions; if division fails, the two endpoints are used.
            double[] ts = outCrv.DivideByCount(12, true);
            if (ts != null && ts.Length > 0) foreach (double t in ts) pts.Add(outCrv.PointAt(t));
            else { pts.Add(outCrv.PointAtStart); pts.Add(outCrv.PointAtEnd); }
            RhinoObject best = null;
            int bestHits = 0;
            // Loops and Sources are filled together, so equal indices match. On equal hit counts
            // the earlier loop, the outer one, wins.
            for (int i = 0; i < grp.Loops.Count && i < grp.Sources.Count; i++)
            {
                Curve loop = grp.Loops[i];
                int hits = 0;
                foreach (Point3d q in pts)
                {
                    double t;
                    if (loop.ClosestPoint(q, out t) && loop.PointAt(t).DistanceTo(q) <= matchTol) hits++;
                }
                if (hits > bestHits) { bestHits = hits; best = grp.Sources[i]; }
            }
            return CloneAttr(best ?? grp.OuterObj);
        }

        /// <summary>复制属性, 去掉名字和组。</summary>
        static ObjectAttributes CloneAttr(RhinoObject o)
        {
            // A duplicate is used so the source object's attributes stay unchanged.
            ObjectAttributes a = o.Attributes.Duplicate();
            a.Name = null;
            a.RemoveFromAllGroups();
            return a;
        }
    }
}
