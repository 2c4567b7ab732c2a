/*
 * Turns selected sheet-metal breps into flat 2D patterns and passes them on to drawing output. Run
 * copies the selection into breps and hands them to Process. Process gathers existing number marks
 * from the document and unfolds each part: all-planar parts are rotated flat face by face from a
 * root face, and anything else goes through the Unroller. It then sorts the parts, optionally
 * merges identical ones, numbers the unlabelled ones and calls SheetDrawing.Emit inside one undo
 * record. Each FlatPart carries index-aligned candidate points, SrcCand on the 3D part and
 * FlatCand on the pattern, so a label spot chosen in 2D can be matched by a dot on the model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.SheetMetalUnfold
{
    /// <summary>
    /// Holds no state apart from LastUnrollPath, which the Unroller path writes and Process reads
    /// back for its timing notes.
    /// </summary>
    public static class SheetUnfolder
    {
        /// <summary>
        /// spread only changes the prompt and timing label here and is passed through to drawing
        /// output. GetMultiple(1, 0) asks for at least one object with no upper limit, and
        /// cancelling returns before a timing session is begun.
        /// </summary>
        public static void Run(SheetNative.SheetUnfoldIO io, bool spread)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            double tol = doc.ModelAbsoluteTolerance;

            GetObject go = new GetObject();
            go.SetCommandPrompt(spread ? "分布展开：选择要展开的钣金件(单层面/多重曲面)" : "图框展开：选择要展开的钣金件(单层面/多重曲面)");
            go.GeometryFilter = ObjectType.PolysrfFilter | ObjectType.Surface | ObjectType.Extrusion;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            long tk = SheetPerf.Tick();
            if (go.GetMultiple(1, 0) != Rhino.Input.GetResult.Object) return;
            SheetPerf.Begin(spread ? "分布展开" : "图框展开");
            SheetPerf.Lap("〔等用户〕选件", ref tk);

            // 先把选中的件拷出来，再动文档 —— 否则取几何的耗时会被认到「展开」头上
            List<KeyValuePair<Guid, Brep>> picked = new List<KeyValuePair<Guid, Brep>>();
            // Only valid breps are kept, and picks that cannot be coerced are dropped silently, so
            // picked may be empty; Process then reports that there is no result.
            foreach (ObjRef r in go.Objects())
            {
                Brep b = SheetUtil.CoerceBrep(r);
                if (b != null && b.IsValid) picked.Add(new KeyValuePair<Guid, Brep>(r.ObjectId, b));
            }
            SheetPerf.Lap("取几何(选中物件→Brep)", ref tk);
            // The redraw and SheetPerf.End sit in finally, so the timing session is closed even
            // when Process throws.
            try { Process(doc, picked, io, spread); }
            finally { long rtk = SheetPerf.Tick(); doc.Views.Redraw(); SheetPerf.Lap("请求重绘", ref rtk); SheetPerf.End(); }
        }

        /// <summary>选中件 ⇒ 展开 ⇒ 打标 ⇒ 出图</summary>
        public static void Process(RhinoDoc doc, List<KeyValuePair<Guid, Brep>> picked, SheetNative.SheetUnfoldIO io, bool spread)
        {
            // Works in stages: unfold every part, drop failures, sort, merge duplicates, number
            // and emit; only the last two stages change the document.
            double tol = doc.ModelAbsoluteTolerance;
            long tk = SheetPerf.Tick();
            SheetPerf.Note(string.Format(CultureInfo.InvariantCulture,
                "设置: 自动打标={0} 合并相同={1} 扣除={2} 自动倒角简化={3} 折弯线类型={4}(实{5:0.##}/空{6:0.##}) 外尺={7} 折弯示意={8}(类型{9},试{10}刀) 说明={11} 图框={12}(共用{13}) 折弯角={14} 文字转曲={15} 分拣DXF={16}",
                io.autoMark, io.mergeSame, io.deductOn, io.autoCorner, io.bendLineType, io.dashLen, io.dashGap,
                io.dimOuter, io.bendSketch, io.sketchType, io.sectionSolve, io.infoText, io.outputFrame, io.sharedFrame,
                io.bendAngleOut, io.textToCurves, io.sortFiles));

            // Marks are collected once for the whole run, and the same list is offered to every
            // part's Unfold, which claims the marks lying on that part. The height is floored at
            // 0.1, so dot-to-text conversion never gets zero height.
            List<TextEntity> existing = CollectMarks(doc, Math.Max(0.1, io.textHeight));
            SheetPerf.Lap("收集文档里已有的编号", ref tk);
            List<FlatPart> ok = new List<FlatPart>();
            int solidCount = 0, failN = 0, totalFace = 0, unrollN = 0;
            RhinoApp.WriteLine("正在展开，请稍候...");
            foreach (KeyValuePair<Guid, Brep> item in picked)
            {
                Brep b = item.Value;
                // Closed solids are still unfolded, but they are counted for a warning because the
                // faces on both sides get laid out.
                if (b.IsSolid) solidCount++;
                totalFace += b.Faces.Count;
                FlatPart fp = null;
                long ft = SheetPerf.Tick();
                // An exception from one part is logged and leaves fp null, so that part counts as
                // failed and the loop moves on to the next one.
                try { fp = Unfold(doc, b, item.Key, io, existing); }
                catch (Exception ex) { RhinoApp.WriteLine("展开异常：" + ex.Message); }
                // The per-part line reads LastUnrollPath, which Unfold has just set, but only when
                // the Unroller path ran; planar parts do not show it.
                if (SheetPerf.On)
                {
                    SheetPerf.Part(SheetPerf.Ms(ft), string.Format(CultureInfo.InvariantCulture,
                        "{0} 面{1} 边{2} {3}", item.Key.ToString().Substring(0, 8), b.Faces.Count, b.Edges.Count,
                        fp != null ? ((fp.Planar ? "平面展开" : "原生Unroller[" + LastUnrollPath + "]")
                            + " 折弯" + fp.Bends.Count + " 切割线" + fp.Cut.Count) : "失败"));
                }
                // A result without any cut curve is treated as a failure, just like null.
                if (fp == null || fp.Cut.Count == 0) { failN++; continue; }
                if (!fp.Planar) unrollN++;
                ok.Add(fp);
            }
            tk = SheetPerf.Tick();
            SheetPerf.Note(string.Format(CultureInfo.InvariantCulture,
                "规模: 选中 {0} 件 共 {1} 个面；展开成功 {2}(其中走原生Unroller {3})，失败 {4}；文档里已有编号 {5} 个",
                picked.Count, totalFace, ok.Count, unrollN, failN, existing.Count));
            doc.Objects.UnselectAll();
            if (solidCount > 0)
                RhinoApp.WriteLine("⚠ 选中的有 " + solidCount + " 个是封闭实体。钣金展开按【单层面=外皮】处理，实体会连背面一起摊开，结果多半不对 —— 请抽出外表面再展。");
            if (failN > 0) RhinoApp.WriteLine("⚠ 有 " + failN + " 件展不开(不是可展开曲面?)，已跳过。");
            if (ok.Count == 0) { RhinoApp.WriteLine("没有得到展开结果。"); return; }

            // Parts are ordered left to right by the bounding-box centre X rounded to a whole
            // unit, then top to bottom. For example, centres at X 10.4 and 9.6 both round to 10
            // and are then ordered by descending Y. This order decides which copy represents a
            // merged group and the numbering sequence.
            ok = ok.OrderBy(p => Math.Round(p.Source.GetBoundingBox(true).Center.X))
                   .ThenByDescending(p => p.Source.GetBoundingBox(true).Center.Y).ToList();
            List<FlatPart> outs = new List<FlatPart>();
            // Merging keys on Signature(). The first part with a given signature goes into outs as
            // the representative, and later ones only raise its Qty and join its Same list, where
            // their candidates are used just to place dots.
            if (io.mergeSame != 0)
            {
                Dictionary<string, FlatPart> seen = new Dictionary<string, FlatPart>();
                foreach (FlatPart p in ok)
                {
                    string sig = p.Signature();
                    FlatPart rep;
                    if (seen.TryGetValue(sig, out rep)) { rep.Qty++; rep.Same.Add(p); }
                    else { seen[sig] = p; outs.Add(p); }
                }
            }
            else outs = ok;
            SheetPerf.Lap("排序+合并相同件", ref tk);
            SheetPerf.Note("合并后出图 " + outs.Count + " 张");

            // All document changes from numbering and drawing output happen inside one undo
            // record, and EndUndoRecord in finally closes it even when an exception is thrown.
            uint ur = doc.BeginUndoRecord("钣金展开");
            try
            {
                // maxNumber is the next number to hand out. With startNo 5 and three unlabelled
                // parts, the labels are prefix+5, +6 and +7, and 8 is left to be written back to
                // the panel as the new start.
                int maxNumber = io.startNo;
                foreach (FlatPart p in outs)
                {
                    // A part that has claimed an existing mark takes its first mark's text as its
                    // label and gets no new number, so numbers survive re-unfolding.
                    if (p.Marks.Count > 0) { p.Label = p.Marks[0].PlainText; continue; }
                    if (io.autoMark != 0)
                    {
                        p.Label = io.prefix + maxNumber.ToString(CultureInfo.InvariantCulture);
                        maxNumber++;
                        AutoMark(doc, p, io, tol);
                    }
                }
                SheetPerf.Lap("自动打标(挑位置+放注释点)", ref tk);
                if (maxNumber != io.startNo)
                {
                    // A failure to update the panel is swallowed, and the numbers already given
                    // are kept.
                    try { SheetNative.SheetUnfoldPanelSetStart(maxNumber); } catch { }
                }
                SheetPerf.Lap("回写面板起始号", ref tk);
                // Only the representatives are passed on; merged copies reach Emit through each
                // representative's Qty and Same.
                SheetDrawing.Emit(doc, outs, io, spread);
            }
            finally { doc.EndUndoRecord(ur); }
        }

        // ------------------------------------------------------------ 收集已有标号

        /// <summary>钣金展开放在文档里的编号字，换件展开时要把它们搬到新件的展开图上</summary>
        static List<TextEntity> CollectMarks(RhinoDoc doc, double fallbackHeight)
        {
            // An object counts only when its attributes carry a non-empty value under the mark
            // user-string key checked below. Deleted and hidden objects are never enumerated.
            List<TextEntity> r = new List<TextEntity>();
            // 只挑我们自己标的编号，否则连图纸上别的文字也会被搬过来
            foreach (RhinoObject ro in doc.Objects.GetObjectList(new ObjectEnumeratorSettings
            {
                ObjectTypeFilter = ObjectType.Annotation, DeletedObjects = false, HiddenObjects = false
            }))
            {
                if (string.IsNullOrEmpty(ro.Attributes.GetUserString("AcuteSheetMark"))) continue;
                // Text objects contribute their TextGeometry directly, and text objects without
                // geometry are skipped.
                if (ro is TextObject tx && tx.TextGeometry != null) r.Add(tx.TextGeometry);
            }
            foreach (RhinoObject ro in doc.Objects.GetObjectList(new ObjectEnumeratorSettings
            {
                ObjectTypeFilter = ObjectType.TextDot, DeletedObjects = false, HiddenObjects = false
            }))
            {
                if (string.IsNullOrEmpty(ro.Attributes.GetUserString("AcuteSheetMark"))) continue;
                // Marked dots are turned into text entities, using fallbackHeight; a null result
                // is skipped.
                TextEntity t = MarkConvert.DotToText(doc, ro, fallbackHeight);
                if (t != null) r.Add(t);
            }
            return r;
        }

        // ------------------------------------------------------------ 展开

        /// <summary>
        /// 单件 Brep ⇒ 2D 展开图。先试平面件的逐面翻平，不行再交给 Unroller。
        /// </summary>
        static FlatPart Unfold(RhinoDoc doc, Brep brep, Guid id, SheetNative.SheetUnfoldIO io, List<TextEntity> allMarks)
        {
            // Builds one FlatPart in several steps: claim marks, sample candidates, flatten by the
            // planar or Unroller path, then clean the curves, find the outline and move everything
            // to the origin. Returns null when the Unroller fails or the final box is invalid.
            double tol = doc.ModelAbsoluteTolerance;
            FlatPart fp = new FlatPart { SourceId = id, Source = brep };

            // 件上已有的编号
            List<TextEntity> mark = new List<TextEntity>();
            // 件的包围盒四周放大 2，落在其中且贴着件的编号归这个件
            long tk = SheetPerf.Tick();
            // Claim rule: with tol 0.01 the distance limit is max(1, 1) = 1, so a mark must lie
            // inside the part's box grown by 2 and within 1 unit of the brep.
            BoundingBox wb = brep.GetBoundingBox(true);
            wb.Inflate(2.0);
            foreach (TextEntity t in allMarks)
            {
                Point3d cen = t.Plane.Origin;
                if (!wb.Contains(cen)) continue;
                if (brep.ClosestPoint(cen).DistanceTo(cen) > Math.Max(1.0, tol * 100)) continue;
                mark.Add(t);
            }
            SheetPerf.Lap("认领件上的编号", ref tk);

            // 文字位置候选点，按面积撒
            List<int> candFaces = new List<int>();
            // Candidates are sampled on the 3D part before unfolding. candFaces records each
            // point's face index in the same order, which UnfoldPlanar needs to move every point
            // with its own face's transform.
            fp.SrcCand = Candidates(brep, id, 300, candFaces);
            SheetPerf.Lap("撒编号候选点(每件300)", ref tk);

            // 平面件：从主板出发逐面翻平；不是平面件再交给 Unroller
            if (!UnfoldPlanar(doc, brep, io, fp, mark, candFaces))
            {
                tk = SheetPerf.Tick();
                // 换个干净的件重来，候选点沿用
                fp = new FlatPart { SourceId = id, Source = brep, SrcCand = fp.SrcCand };
                bool okRoll = UnfoldByUnroller(brep, tol, fp, mark);
                SheetPerf.Lap("原生展开Unroller-" + LastUnrollPath, ref tk);
                // If the Unroller fails, the whole part fails.
                if (!okRoll) return null;
            }

            tk = SheetPerf.Tick();
            // 自动倒角简化：切割线按公差简化
            if (io.autoCorner != 0)
            {
                // The angle tolerance is floored at 0.001 rad, and a simplification that fails or
                // is invalid leaves the curve unchanged.
                double at = Math.Max(doc.ModelAngleToleranceRadians, 0.001);
                for (int i = 0; i < fp.Cut.Count; i++)
                {
                    Curve s = fp.Cut[i].Simplify(CurveSimplifyOptions.All, tol, at);
                    if (s != null && s.IsValid) fp.Cut[i] = s;
                }
            }
            // 修补切割线、内部线和折弯线
            for (int i = 0; i < fp.Cut.Count; i++)
                fp.Cut[i] = Acute.Cmd._AcuteGeom.AcuteGeom.Heal(fp.Cut[i], tol) ?? fp.Cut[i];
            fp.Inner = Acute.Cmd._AcuteGeom.AcuteGeom.HealAll(fp.Inner, tol);
            foreach (BendLine bl in fp.Bends)
                bl.Crv = Acute.Cmd._AcuteGeom.AcuteGeom.Heal(bl.Crv, tol) ?? bl.Crv;

            // 外框 = 面积最大的那条闭合轮廓
            double best = -1;
            // Open curves count as area 0, so when no cut curve is closed the first one becomes
            // Outer; PickSpot later refuses it because it is open.
            foreach (Curve v in fp.Cut)
            {
                double area = 0;
                if (v.IsClosed)
                {
                    AreaMassProperties amp = AreaMassProperties.Compute(v);
                    if (amp != null) area = amp.Area;
                }
                if (area > best) { best = area; fp.Outer = v; }
            }

            // 归到 (0,0)
            Rhino.Geometry.BoundingBox box = fp.Box();
            if (!box.IsValid) return null;
            // Moves everything so the pattern's bounding-box minimum lands at the origin. For
            // example, a box minimum of (120, -30) is moved by (-120, 30).
            fp.TransformAll(Transform.Translation(Point3d.Origin - box.Min));
            foreach (TextEntity t in fp.Marks)
            {
                // Marks are laid flat: the origin is dropped to Z=0 and the X axis is projected
                // onto XY. If that axis was vertical and cannot be unitised, world X is used. Y is
                // always Z×X, so the text reads from above.
                Plane op = t.Plane;
                Vector3d ta = op.XAxis; ta.Z = 0; if (!ta.Unitize()) ta = Vector3d.XAxis;
                Point3d o2 = op.Origin; o2.Z = 0;
                t.Plane = new Plane(o2, ta, Vector3d.CrossProduct(Vector3d.ZAxis, ta));
            }
            SheetPerf.Lap("外形简化+找外框+归零", ref tk);
            return fp;
        }

        /// <summary>
        /// 平面件的展开：各面都须是平面，从主板出发沿共边逐面翻平。
        /// 开了扣除时，翻起的面按折弯角朝主板方向平移扣除量，外形改用各面轮廓的布尔并集。
        /// 任一面不是平面就返回 false，交给 Unroller。
        /// </summary>
        static bool UnfoldPlanar(RhinoDoc doc, Brep brep, SheetNative.SheetUnfoldIO io, FlatPart fp, List<TextEntity> marks, List<int> candFaces)
        {
            // Flattens in steps: per-face planes, outward normals, areas and centroids; a face
            // adjacency graph; a breadth-first walk from a root face that builds one transform per
            // face; a final rotation into world XY; then outline, inner lines, candidates and
            // marks are moved with those transforms.
            double tol = doc.ModelAbsoluteTolerance;
            int nf = brep.Faces.Count;
            if (nf == 0) return false;

            long tk = SheetPerf.Tick();
            Plane[] planes = new Plane[nf];
            Point3d[] cen = new Point3d[nf];
            double[] fa = new double[nf];
            Vector3d[] nOut = new Vector3d[nf];
            for (int i = 0; i < nf; i++)
            {
                // Any non-planar face aborts before fp is touched, which leaves the part to the
                // Unroller.
                if (!brep.Faces[i].TryGetPlane(out planes[i], tol)) { SheetPerf.Lap("平面展开-判平面未过(转Unroller前白算的)", ref tk); return false; }
                // If the mass computation returns null, the face keeps area 0 and a centroid at
                // the origin.
                AreaMassProperties amp = AreaMassProperties.Compute(brep.Faces[i].DuplicateFace(false));
                if (amp != null) { cen[i] = amp.Centroid; fa[i] = amp.Area; }
                // 面的外侧单位法向
                nOut[i] = planes[i].Normal;
                nOut[i].Unitize();
                if (brep.Faces[i].OrientationIsReversed) nOut[i] = -nOut[i];
            }
            SheetPerf.Lap("平面展开-各面面积/重心", ref tk);
            // adj[i] holds {neighbour face, edge index} pairs. Only edges between two different
            // faces count, so naked edges and seams within one face never link faces.
            List<int[]>[] adj = new List<int[]>[nf];
            for (int i = 0; i < nf; i++) adj[i] = new List<int[]>();
            for (int e = 0; e < brep.Edges.Count; e++)
            {
                int[] af = brep.Edges[e].AdjacentFaces();
                if (af.Length == 2 && af[0] != af[1])
                {
                    adj[af[0]].Add(new[] { af[1], e });
                    adj[af[1]].Add(new[] { af[0], e });
                }
            }
            // 根面：面积最大者；面积相近时取邻面多的 —— 板状件的主板作为展开的起点
            int root = 0;
            // Example: areas 100 and 100.5 differ by 0.5, which is within 1% of 100.5, so the face
            // with more neighbours wins. Areas 100 and 120 differ by more than that, so 120 wins
            // regardless of neighbours.
            for (int i = 1; i < nf; i++)
            {
                double mx = Math.Max(fa[i], fa[root]);
                if (Math.Abs(fa[i] - fa[root]) <= mx * 0.01)
                {
                    if (adj[i].Count > adj[root].Count) root = i;
                }
                else if (fa[i] > fa[root]) root = i;
            }
            double angTol = Math.Max(doc.ModelAngleToleranceRadians, 1e-4);

            // 判定两个相邻面是否共面
            System.Func<int, int, bool> coplanar = delegate (int a, int b)
            {
                // The normals must be parallel or opposite within angTol, and face a's centroid
                // must lie within tol of face b's plane.
                double ang = Vector3d.VectorAngle(nOut[a], nOut[b]);
                if (ang > angTol && Math.Abs(Math.PI - ang) > angTol) return false;
                return Math.Abs(planes[b].DistanceTo(cen[a])) <= tol;
            };
            // 点是否在面的有界范围内
            System.Func<int, Point3d, bool> onFace = delegate (int fi, Point3d pt)
            {
                double u, v;
                if (!brep.Faces[fi].ClosestPoint(pt, out u, out v)) return false;
                // The pulled-back point must land within 20·tol of pt, or pt is not on this face's
                // surface at all.
                if (brep.Faces[fi].PointAt(u, v).DistanceTo(pt) > tol * 20) return false;
                return brep.Faces[fi].IsPointOnFace(u, v) != PointFaceRelation.Exterior;
            };
            // 共边两侧是否同时落在两个面上：是则两面重叠，这条共边不当作拼合缝
            System.Func<int, int, BrepEdge, bool> bendJudge = delegate (int a, int b, BrepEdge e)
            {
                // 取边的中点，沿面内垂直于边的方向两侧各试一点
                double t = e.Domain.Mid;
                Point3d pt = e.PointAt(t);
                // tan lies in face a, square to the edge, and the test points sit max(10·tol,
                // 1e-4) from the edge midpoint. If both faces contain a point on the same side,
                // they overlap, as with a flange folded flat back onto itself, and the edge is
                // treated as a fold.
                Vector3d tan = Vector3d.CrossProduct(nOut[a], e.TangentAt(t));
                if (!tan.Unitize()) return false;
                double off = Math.Max(tol * 10, 1e-4);
                return (onFace(a, pt + tan * off) && onFace(b, pt + tan * off))
                    || (onFace(a, pt - tan * off) && onFace(b, pt - tan * off));
            };

            // Negative deduction values are clamped to 0. deducted records whether any shift
            // really happened, which later decides how the outline is built.
            double deduct = io.deductOn != 0 ? Math.Max(0, io.deductVal) : 0;
            bool deducted = false;
            // 各面的展开变换、翻平时经过的折弯线
            Dictionary<int, Transform> map = new Dictionary<int, Transform>();
            map[root] = Transform.Identity;
            // Each tuple holds the bend curve in root-plane coordinates, the parent face index,
            // the up flag, the turn in degrees and the hinge axis in 3D.
            List<Tuple<Curve, int, bool, double, Vector3d>> flatBends = new List<Tuple<Curve, int, bool, double, Vector3d>>();
            Queue<int> q = new Queue<int>();
            q.Enqueue(root);
            // Breadth-first walk: each face takes its transform from the first placed neighbour
            // that reaches it, in adj order. A face reachable only through skipped edges stays
            // unmapped.
            while (q.Count > 0)
            {
                int i = q.Dequeue();
                foreach (int[] na in adj[i])
                {
                    int j = na[0];                                            // 邻面
                    BrepEdge edge = brep.Edges[na[1]];                        // 共边
                    if (map.ContainsKey(j)) continue;                         // 已经翻平过
                    // 共面且不重叠：直接沿用同一个变换
                    if (coplanar(i, j) && !bendJudge(i, j, edge)) { map[j] = map[i]; q.Enqueue(j); continue; }
                    // 绕共边转过两面法向之间的夹角
                    Point3d hinge = edge.PointAtStart;
                    Vector3d axis = edge.PointAtEnd - hinge;
                    // A closed or degenerate edge gives no axis; the neighbour is not placed
                    // through this edge but may still be reached through another one.
                    if (!axis.Unitize()) continue;
                    Vector3d n1 = planes[i].Normal, n2 = planes[j].Normal;
                    n1.Unitize(); n2.Unitize();
                    // This is the signed angle about axis from n2 to n1; rotating by it about the
                    // hinge turns face j's plane into face i's plane.
                    double ang = Math.Atan2(Vector3d.CrossProduct(n2, n1) * axis, n2 * n1);
                    if (double.IsNaN(ang)) continue;
                    Transform r = Transform.Rotation(ang, axis, hinge);
                    // 翻平后面 j 必须落在折弯线远离面 i 的一侧
                    Point3d chk = cen[j]; chk.Transform(r);
                    // The rotation can lay face j beside face i or fold it back over it. Which
                    // side of the hinge a point lies on is the sign of cross(axis, v)·n1. If both
                    // sOut and sNew are positive, j landed on i's side, so π is added.
                    double sOut = Vector3d.CrossProduct(axis, cen[i] - hinge) * n1;        // 面 i 在折弯线哪一侧
                    double sNew = Vector3d.CrossProduct(axis, chk - hinge) * n1;           // 翻平后的面 j 在哪一侧
                    // 同侧 ⇒ 反转
                    if (Math.Abs(sNew) > tol && Math.Sign(sNew) == Math.Sign(sOut))
                        r = Transform.Rotation(ang + Math.PI, axis, hinge);
                    // turn is the angle between outward normals, for example 90 for a right-angle
                    // flange.
                    double turn = Rhino.RhinoMath.ToDegrees(Vector3d.VectorAngle(nOut[i], nOut[j]));
                    bool up = (cen[j] - hinge) * nOut[i] > 0;                 // 面 j 在面 i 外侧 ⇒ 向上折
                    // 扣除量按折弯角线性插值，90° 及以上取满值，方向朝向面 i
                    Vector3d shiftDir = Vector3d.Zero;
                    if (deduct > 0)
                    {
                        // fold lies in face i's plane, square to the hinge, and is turned to point
                        // toward face i's centroid. The shift is deduct × min(1, turn/90): with
                        // deduct 2, a 45° bend moves by 1 and a 120° bend by the full 2.
                        Vector3d fold = Vector3d.CrossProduct(axis, n1);
                        if (fold.Unitize())
                        {
                            if ((cen[i] - hinge) * fold < 0) fold = -fold;
                            shiftDir = fold * (deduct * Math.Min(1.0, turn / 90));
                            if (shiftDir.Length > 1e-9) deducted = true;
                        }
                    }
                    // The order matters: r flattens j about the hinge in the parent's unflattened
                    // coordinates, the shift pulls it toward the parent, and map[i] then carries
                    // both into the root plane.
                    map[j] = map[i] * Transform.Translation(shiftDir) * r;
                    Curve bAxis = edge.DuplicateCurve();
                    // The shared edge is moved with the parent transform plus half the shift. With
                    // deduct 2 at 90°, it sits 1 unit inward, in the middle of the gap or overlap.
                    bAxis.Transform(map[i] * Transform.Translation(shiftDir * .5));  // 折弯线放在扣除缝隙的中间
                    flatBends.Add(new Tuple<Curve, int, bool, double, Vector3d>(bAxis, i, up, turn, axis));
                    q.Enqueue(j);
                }
            }
            // Unreached faces are left out of every later output, and the count only goes into
            // Warn.
            if (map.Count < nf) fp.Warn = "有 " + (nf - map.Count) + " 个面没连上主体，未展开";

            // 整体再转一下：让折弯线尽量竖着，图摆得好看
            Plane start = planes[root];
            // For a reversed root face, flipping Y makes the plane normal equal the outward
            // normal. After toXY, the outside of the root faces +Z and its centroid sits at the
            // origin.
            if (brep.Faces[root].OrientationIsReversed) start = new Plane(start.Origin, start.XAxis, -start.YAxis);
            start.Origin = cen[root];
            Transform toXY = Transform.PlaneToPlane(start, Plane.WorldXY);
            double rotRad = 0;
            int pick = -1;
            {
                List<double[]> dirs = new List<double[]>();
                for (int k = 0; k < flatBends.Count; k++)
                {
                    Curve c = flatBends[k].Item1.DuplicateCurve();
                    c.Transform(toXY);
                    Vector3d d = c.PointAtEnd - c.PointAtStart;
                    // The direction is folded into [0, π) so that opposite directions match; a
                    // value within 1e-6 of π wraps to 0.
                    double a = Math.Atan2(d.Y, d.X);
                    if (a < 0) a += Math.PI;
                    if (a >= Math.PI - 1e-6) a = 0;
                    // Directions within 0.02 rad share a group {angle, total bend length,
                    // representative bend index}.
                    double[] g = dirs.FirstOrDefault(delegate (double[] b) { return Math.Abs(b[0] - a) < 0.02; });
                    if (g == null) { g = new double[] { a, 0, k }; dirs.Add(g); }
                    g[1] += c.GetLength();
                    // 同一方向里优先记下从主板直接翻出的那条
                    if (flatBends[k].Item2 == root && flatBends[(int)g[2]].Item2 != root) g[2] = k;
                }
                if (dirs.Count > 0)
                {
                    // 取折弯总长最长的方向
                    double[] w = dirs.OrderByDescending(delegate (double[] b) { return b[1]; }).First();
                    // Example: a winning group at angle 0, with bends along X, gives π/2 and turns
                    // those bends vertical; a group at π/2 gives 0. The value is passed to
                    // Rotation as an angle in radians.
                    rotRad = Math.PI / 2 - w[0];
                    pick = (int)w[2];
                }
            }
            // Every flattened piece of geometry below is placed with t * map[face], meaning the
            // face's own transform first, then toXY, then this turn.
            Transform t = Transform.Rotation(rotRad, Vector3d.ZAxis, Point3d.Origin) * toXY;

            fp.Planar = true;
            fp.RootToFlat = t;
            fp.RootNormal3d = nOut[root];
            fp.RootCentroid3d = cen[root];
            // BendAxis3d is the 3D hinge direction of the representative bend in the winning
            // direction.
            if (pick >= 0) fp.BendAxis3d = flatBends[pick].Item5;
            foreach (Tuple<Curve, int, bool, double, Vector3d> u in flatBends)
            {
                u.Item1.Transform(t);
                fp.Bends.Add(new BendLine { Crv = u.Item1, Up = u.Item3, AngleDeg = u.Item4 });
            }
            SheetPerf.Lap("平面展开-邻接+逐面翻平", ref tk);

            // 外形：没有扣除时各面拼起来取外露边
            if (!deducted)
            {
                // 翻平后的各面拼成一块，拼不上就逐面取
                List<Brep> parts = new List<Brep>();
                // Without deduction, neighbouring faces meet exactly along their shared edges.
                // Joining them turns those edges interior and leaves only the outline and holes as
                // naked loops; if the join returns nothing, each face's loops are taken
                // separately.
                for (int i = 0; i < nf; i++)
                {
                    if (!map.ContainsKey(i)) continue;
                    Brep fc = brep.Faces[i].DuplicateFace(false);
                    fc.Transform(t * map[i]);
                    parts.Add(fc);
                }
                Brep[] joined = Brep.JoinBreps(parts, tol);
                foreach (Brep piece in joined != null && joined.Length > 0 ? joined : parts.ToArray())
                    fp.Cut.AddRange(SheetUtil.NakedLoops(piece, tol));
            }
            else
            {
                // 扣除后各面之间有缝隙或重叠，拼不起来：各面外轮廓做布尔并集，外露的孔直接当切割线
                List<Curve> probes = new List<Curve>();
                // Outer loops go to the union. Inner loops whose first trim edge is naked are
                // holes, and they go straight into Cut because a union of outer loops would not
                // keep them.
                for (int i = 0; i < nf; i++)
                {
                    if (!map.ContainsKey(i)) continue;
                    foreach (BrepLoop lp in brep.Faces[i].Loops)
                    {
                        Curve crv = lp.To3dCurve();
                        if (crv == null) continue;
                        if (lp.LoopType == BrepLoopType.Outer)
                        {
                            crv.Transform(t * map[i]);
                            probes.Add(crv);
                        }
                        else if (lp.LoopType == BrepLoopType.Inner && lp.Trims.Count > 0
                                 && lp.Trims[0].Edge != null && lp.Trims[0].Edge.Valence == EdgeAdjacency.Naked)
                        {
                            crv.Transform(t * map[i]);
                            fp.Cut.Add(crv);
                        }
                    }
                }
                Curve[] joined = null;
                // An exception from the union is handled like an empty result: the raw outlines
                // are used and a warning is set.
                try { joined = Curve.CreateBooleanUnion(probes, tol); } catch { }
                if (joined != null && joined.Length > 0) fp.Cut.AddRange(joined);
                else { fp.Cut.AddRange(probes); fp.Warn = "扣除后外形合并失败，输出的是各面各自的轮廓，请手工修剪"; }
            }
            SheetPerf.Lap(deducted ? "平面展开-外形合并(扣除:布尔并集)" : "平面展开-外形合并(拼面取边)", ref tk);

            // 共面且不重叠的共边画成内部线
            for (int e = 0; e < brep.Edges.Count; e++)
            {
                // Edges that pass the same coplanar test as the walk, without overlap, are seams
                // inside one flat area. They are drawn with the first face's transform.
                int[] af = brep.Edges[e].AdjacentFaces();
                if (af.Length != 2 || af[0] == af[1]) continue;
                if (!map.ContainsKey(af[0]) || !map.ContainsKey(af[1])) continue;
                if (!coplanar(af[0], af[1])) continue;
                if (bendJudge(af[0], af[1], brep.Edges[e])) continue;
                Curve ic = brep.Edges[e].DuplicateCurve();
                ic.Transform(t * map[af[0]]);
                fp.Inner.Add(ic);
            }

            // 候选点 / 编号搬到展开图上
            List<Point3d> keep = new List<Point3d>();
            // SrcCand and FlatCand must stay index-aligned. A candidate on an unreached face is
            // dropped from both lists, and keep holds the surviving 3D points in step with
            // FlatCand.
            for (int c = 0; c < fp.SrcCand.Count; c++)
            {
                int fi = candFaces[c];
                if (fi < 0 || !map.ContainsKey(fi)) continue;
                Point3d pt = fp.SrcCand[c];
                pt.Transform(t * map[fi]);
                keep.Add(fp.SrcCand[c]);
                fp.FlatCand.Add(pt);
            }
            fp.SrcCand = keep;
            foreach (TextEntity src in marks)
            {
                double ds;
                // Each mark follows the transform of the face nearest to its origin, and a mark
                // nearest to an unreached face is dropped.
                int fi = SheetUtil.ClosestFace(brep, src.Plane.Origin, out ds);
                if (fi < 0 || !map.ContainsKey(fi)) continue;
                TextEntity m2 = src.Duplicate() as TextEntity;
                if (m2 == null) continue;
                m2.Transform(t * map[fi]);
                fp.Marks.Add(m2);
            }
            SheetPerf.Lap("平面展开-内部线+搬候选点/编号", ref tk);
            return true;
        }

        /// <summary>交给 Unroller 展开。曲面上有孔时先试摘孔快路，不成再走原路</summary>
        static bool UnfoldByUnroller(Brep brep, double tol, FlatPart fp, List<TextEntity> marks)
        {
            // 快路失败时要恢复候选点
            List<Point3d> candBackup = fp.SrcCand;
            // The fast path is tried only when some inner loop lies on a non-planar face; holes on
            // planar faces are left to the Unroller.
            bool hasSurf = brep.Loops.Any(delegate (BrepLoop l) { return l.LoopType == BrepLoopType.Inner && !l.Face.IsPlanar(tol); });
            if (hasSurf)
            {
                bool ok = false;
                // An exception in the fast path counts as a failure and falls through to the
                // ordinary path.
                try { ok = UnrollCore(brep, tol, fp, marks, true); }
                catch { ok = false; }
                if (ok) { LastUnrollPath = "摘孔快路"; return true; }
                // Partial output is cleared and Warn is reset, so the ordinary path starts from
                // the same state; candBackup restores SrcCand in case it was replaced.
                fp.Cut.Clear(); fp.Bends.Clear(); fp.FlatCand.Clear(); fp.Marks.Clear();
                fp.SrcCand = candBackup; fp.Warn = "";
            }
            // The path is recorded before the ordinary unroll runs, so it is set even when that
            // unroll fails.
            LastUnrollPath = hasSurf ? "原路(摘孔快路没走成)" : "原路(曲面上没有孔)";
            return UnrollCore(brep, tol, fp, marks, false);
        }

        /// <summary>对非平面上的每个孔逐段采样，记下孔的环号供 RemoveHoles 使用；有孔不是外露边或无法采样时返回 false</summary>
        static bool SampleHoles(Brep brep, double tol, List<List<HoleSeg>> holes, List<Point3d> pts, List<ComponentIndex> strip)
        {
            // Samples each hole's boundary so it can be rebuilt on the pattern after RemoveHoles.
            // holes, pts and strip are filled in step, one entry per hole, and HoleSeg.First
            // indexes into pts.
            foreach (BrepLoop lp in brep.Loops)
            {
                if (lp.LoopType != BrepLoopType.Inner || lp.Face.IsPlanar(tol)) continue;
                // Every edge of the hole must be naked. A hole edge shared with another face fails
                // the whole fast path.
                foreach (BrepTrim tr in lp.Trims) { if (tr.Edge == null || tr.Edge.Valence != EdgeAdjacency.Naked) return false; }
                Curve whole = lp.To3dCurve();
                if (whole == null || !whole.IsValid || !whole.IsClosed) return false;
                Curve[] divs = whole.DuplicateSegments();
                if (divs == null || divs.Length == 0) divs = new[] { whole };
                List<HoleSeg> segs = new List<HoleSeg>();
                foreach (Curve seg in divs)
                {
                    if (seg == null) return false;
                    HoleSeg hs = new HoleSeg { First = pts.Count };
                    // 开口的直线段只取两端点
                    if (!seg.IsClosed && seg.IsLinear(tol))
                    {
                        hs.Linear = true;
                        pts.Add(seg.PointAtStart);
                        pts.Add(seg.PointAtEnd);
                    }
                    else
                    {
                        // 按长度取 9～33 个点
                        int nn = Math.Max(9, Math.Min(33, (int)Math.Ceiling(seg.GetLength() / 4.0) + 1));
                        // nn-1 spans with both ends included return nn parameters; fewer than 3
                        // counts as a sampling failure.
                        double[] pm = seg.DivideByCount(nn - 1, true);
                        if (pm == null || pm.Length < 3) return false;
                        foreach (double pa in pm) pts.Add(seg.PointAt(pa));
                        if (seg.IsClosed) pts.Add(seg.PointAtEnd);   // 闭合段补上终点
                    }
                    hs.Count = pts.Count - hs.First;
                    segs.Add(hs);
                }
                holes.Add(segs);
                // strip receives loop component indices in the same order as holes, for
                // RemoveHoles.
                strip.Add(lp.ComponentIndex());
            }
            return holes.Count > 0;
        }

        /// <summary>把一个孔展开后的采样点拼回闭合曲线：全是曲线段且能拟成圆 ⇒ 整圆；否则逐段拼成直线/圆弧/插值曲线</summary>
        static Curve RebuildHole(List<HoleSeg> segs, Point3d[] ps, int off, double tol)
        {
            // fit = max(10·tol, 0.001) is the allowed deviation for circle and arc recognition and
            // for joining the legs. Indices are shifted by off because hole samples follow the
            // candidates and marks in ps.
            double fit = Math.Max(tol * 10, 0.001);
            if (!segs.Any(delegate (HoleSeg sg) { return sg.Linear; }))
            {
                List<Point3d> all = new List<Point3d>();
                foreach (HoleSeg sg in segs) for (int k = 0; k < sg.Count; k++) all.Add(ps[off + sg.First + k]);
                Circle cir;
                // A whole circle is accepted only with at least 6 points, a radius above fit and
                // every point within fit of the circle. For example, a round hole sampled at 33
                // points comes back as an exact ArcCurve.
                if (all.Count >= 6 && Circle.TryFitCircleToPoints(all, out cir) && cir.IsValid && cir.Radius > fit
                    && all.All(delegate (Point3d p) { return Math.Abs(p.DistanceTo(cir.Center) - cir.Radius) <= fit; }))
                    return new ArcCurve(cir);
            }
            List<Curve> legs = new List<Curve>();
            foreach (HoleSeg sg in segs)
            {
                List<Point3d> ps3 = new List<Point3d>();
                for (int k = 0; k < sg.Count; k++) ps3.Add(ps[off + sg.First + k]);
                if (ps3.Count < 2) return null;
                Curve leg;
                if (sg.Linear || ps3.Count == 2)
                {
                    // A straight leg that has shrunk to a point is skipped instead of failing the
                    // hole.
                    if (ps3[0].DistanceTo(ps3[ps3.Count - 1]) <= tol) continue;   // 缩成一点，跳过
                    leg = new LineCurve(ps3[0], ps3[ps3.Count - 1]);
                }
                else if (ps3[0].DistanceTo(ps3[ps3.Count - 1]) <= fit)
                {
                    // The last point is snapped onto the first, and the seam tangent comes from
                    // the chord between the second and second-to-last points, which gives a smooth
                    // closed interpolation.
                    ps3[ps3.Count - 1] = ps3[0];                                  // 首尾重合，按闭合曲线插值
                    Vector3d t0 = ps3[1] - ps3[ps3.Count - 2];
                    leg = t0.Unitize() ? Curve.CreateInterpolatedCurve(ps3, 3, CurveKnotStyle.Chord, t0, t0)
                                       : Curve.CreateInterpolatedCurve(ps3, 3);
                }
                else
                {
                    // The arc goes through the first, middle and last samples, and is kept only if
                    // every sample lies within fit of it; otherwise a cubic interpolation is used.
                    Arc arc = new Arc(ps3[0], ps3[ps3.Count / 2], ps3[ps3.Count - 1]);   // 三点拟圆弧，点都在弧上才用
                    if (arc.IsValid && ps3.All(delegate (Point3d p) { return Math.Abs(p.DistanceTo(arc.Center) - arc.Radius) <= fit; }))
                        leg = new ArcCurve(arc);
                    else
                        leg = Curve.CreateInterpolatedCurve(ps3, 3);
                }
                if (leg == null || !leg.IsValid) return null;
                legs.Add(leg);
            }
            if (legs.Count == 0) return null;
            // The legs must join into exactly one curve, closed or closable within fit. Otherwise
            // null makes the fast path fail.
            Curve[] ch = Curve.JoinCurves(legs, fit);
            if (ch == null || ch.Length != 1) return null;
            if (!ch[0].IsClosed && !ch[0].MakeClosed(fit)) return null;
            return ch[0];
        }

        /// <summary>
        /// 用 Unroller 展开。stripHoles 时先摘掉曲面上的孔，孔的采样点随候选点、编号一起作为 TextDot 跟随展开，
        /// 再用 RebuildHole 拼回孔。跟随点每 1500 个分一批。
        /// </summary>
        static bool UnrollCore(Brep brep, double tol, FlatPart fp, List<TextEntity> marks, bool stripHoles)
        {
            // The points to follow are sent as TextDots whose text is their global index, so each
            // returned dot maps back to outp[index] whatever order the Unroller returns them in.
            Brep un = brep;
            List<List<HoleSeg>> holes = new List<List<HoleSeg>>();
            List<Point3d> h3 = new List<Point3d>();
            if (stripHoles)
            {
                List<ComponentIndex> strip = new List<ComponentIndex>();
                if (!SampleHoles(brep, tol, holes, h3, strip)) return false;
                int innerN = brep.Loops.Count(delegate (BrepLoop l) { return l.LoopType == BrepLoopType.Inner; });
                un = brep.RemoveHoles(strip, tol);
                if (un == null || !un.IsValid) return false;
                // The removal is accepted only if exactly strip.Count inner loops disappeared.
                if (un.Loops.Count(delegate (BrepLoop l) { return l.LoopType == BrepLoopType.Inner; }) != innerN - strip.Count) return false;
            }
            int nc = fp.SrcCand.Count, nm = marks.Count;
            // Index layout: [0, nc) are candidates, [nc, nc+nm) are mark origins and [nc+nm,
            // total) are hole samples.
            int total = nc + nm + h3.Count;
            Point3d[] outp = new Point3d[total];
            bool[] got = new bool[total];
            Brep[] flats = null;
            // Example: total 3200 gives three unrolls over 0–1499, 1500–2999 and 3000–3199. Each
            // batch unrolls the same brep again, and only the first batch's flat breps are kept.
            const int BATCH = 1500;
            int beg = 0;
            // do-while runs at least once, so the brep is unrolled even when there is nothing to
            // follow.
            do
            {
                int end = Math.Min(total, beg + BATCH);
                Unroller ur = new Unroller(un) { AbsoluteTolerance = tol, RelativeTolerance = 0.01, ExplodeOutput = false };
                for (int k = beg; k < end; k++)
                {
                    Point3d cp;
                    if (k < nc) cp = fp.SrcCand[k];
                    else if (k < nc + nm) cp = marks[k - nc].Plane.Origin;
                    else cp = h3[k - nc - nm];
                    ur.AddFollowingGeometry(new TextDot(k.ToString(CultureInfo.InvariantCulture), cp));
                }
                Curve[] curves; Point3d[] points; TextDot[] dots;
                Brep[] fl = ur.PerformUnroll(out curves, out points, out dots);
                if (fl == null || fl.Length == 0) return false;
                if (flats == null) flats = fl;
                if (dots != null) foreach (TextDot d in dots)
                {
                    int id;
                    // Dots with unparsable, out-of-range or already-seen indices are ignored, and
                    // got[] records which indices came back.
                    if (d != null && int.TryParse(d.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id >= 0 && id < total && !got[id])
                    { outp[id] = d.Point; got[id] = true; }
                }
                beg = end;
            } while (beg < total);
            if (flats == null || flats.Length == 0) return false;
            List<Brep> flat = flats.Where(delegate (Brep b) { return b != null && b.IsValid; }).ToList();
            if (flat.Count == 0) return false;
            Brep[] parts = Brep.JoinBreps(flat, tol);
            foreach (Brep piece in parts != null && parts.Length > 0 ? parts : flat.ToArray())
            {
                fp.Cut.AddRange(SheetUtil.NakedLoops(piece, tol));
                // Interior edges of the joined flat pieces become bend lines with no known
                // direction or angle.
                foreach (BrepEdge e in piece.Edges) if (e.Valence == EdgeAdjacency.Interior)
                    fp.Bends.Add(new BendLine { Crv = e.DuplicateCurve(), Up = false, AngleDeg = 0 });
            }
            if (stripHoles)
            {
                // Every hole sample must come back, or the fast path fails as a whole.
                for (int h = nc + nm; h < total; h++) if (!got[h]) return false;
                foreach (List<HoleSeg> segs in holes)
                {
                    Curve c = RebuildHole(segs, outp, nc + nm, tol);
                    if (c == null) return false;
                    fp.Cut.Add(c);
                }
            }
            List<Point3d> kept = new List<Point3d>();
            // Candidates that did not come back are dropped from SrcCand as well, which keeps it
            // aligned with FlatCand.
            for (int c = 0; c < nc; c++)
            {
                if (!got[c]) continue;
                kept.Add(fp.SrcCand[c]);
                fp.FlatCand.Add(outp[c]);
            }
            fp.SrcCand = kept;
            for (int i = 0; i < nm; i++)
            {
                if (!got[nc + i]) continue;
                TextEntity m2 = marks[i].Duplicate() as TextEntity;
                if (m2 == null) continue;
                // A mark is placed on world XY at its unrolled origin; its original rotation is
                // not carried over.
                Plane pl = Plane.WorldXY;
                pl.Origin = outp[nc + i];
                m2.Plane = pl;
                fp.Marks.Add(m2);
            }
            fp.Warn = "含曲面，按原生展开处理：折弯方向/角度未知，未做扣除";
            return true;
        }

        /// <summary>在各面上按面积分配、按网格抖动撒点，返回点并在 outFaces 里记下各点所在的面</summary>
        static List<Point3d> Candidates(Brep brep, Guid id, int target, List<int> outFaces)
        {
            // Returns points and fills outFaces in step; both lists always have the same length
            // and order.
            List<Point3d> outPts = new List<Point3d>();
            outFaces.Clear();
            int fn = brep.Faces.Count;
            // 按面积分发抽样点数
            double[] arr = new double[fn];
            double totalArea = 0.0;
            for (int i = 0; i < fn; i++)
            {
                double fa = 0;
                // With a single face, the area is not computed; that face gets weight 1 and with
                // it the whole target.
                if (fn > 1)
                {
                    try { AreaMassProperties amp = AreaMassProperties.Compute(brep.Faces[i]); fa = amp == null ? 0 : amp.Area; }
                    catch { }
                }
                // A zero, tiny or failed area still gets weight 1, so every face is sampled.
                if (fa <= RhinoMath.ZeroTolerance) fa = 1;
                arr[i] = fa; totalArea += fa;
            }
            // 按 Guid 定种子，同一件每次撒的点一样
            Random rnd = new Random(id.GetHashCode());
            for (int fi = 0; fi < fn; fi++)
            {
                // Example: target 300 and a face holding a quarter of the total area gives 75
                // points. Every face gets at least 4, so the total can exceed target.
                int n = Math.Max(4, (int)Math.Round(target * arr[fi] / totalArea));
                BrepFace f = brep.Faces[fi];
                Interval u = f.Domain(0), v = f.Domain(1);
                // 网格格数按两倍点数取，落在修剪区外的格子会被跳过
                int grid = Math.Max(2, (int)Math.Ceiling(Math.Sqrt(n * 2.0)));
                for (int kept = 0, gi = 0; gi < grid && kept < n; gi++)
                {
                    for (int gj = 0; gj < grid && kept < n; gj++)
                    {
                        double pu = u.T0 + (u.T1 - u.T0) * ((gi + 0.15 + rnd.NextDouble() * 0.7) / grid);
                        double pv = v.T0 + (v.T1 - v.T0) * ((gj + 0.15 + rnd.NextDouble() * 0.7) / grid);
                        // Points on the trim boundary are rejected too; only Interior counts.
                        if (f.IsPointOnFace(pu, pv) != PointFaceRelation.Interior) continue;
                        Point3d p = f.PointAt(pu, pv);
                        if (!p.IsValid) continue;
                        outPts.Add(p);
                        outFaces.Add(fi);
                        kept++;
                    }
                }
            }
            return outPts;
        }

        /// <summary>在展开图上放编号文字，并在原件及相同件上放同号的注释点，与原件编成一组</summary>
        static void AutoMark(RhinoDoc doc, FlatPart p, SheetNative.SheetUnfoldIO io, double tol)
        {
            // The text height is floored at 0.1. When PickSpot finds nothing, the text goes to the
            // pattern box centre and the dot goes to the source bounding-box centre.
            double th = Math.Max(0.1, io.textHeight);
            int hit = PickSpot(p, p.Label, th, tol);
            Point3d pt = hit >= 0 ? p.FlatCand[hit] : p.Box().Center;
            Plane pl = Plane.WorldXY;
            pl.Origin = new Point3d(pt.X, pt.Y, 0);
            p.Marks.Add(SheetUtil.MakeText(doc, p.Label, pl, th,
                TextJustification.MiddleCenter,
                SheetUtil.MarkFont(io.singleLine != 0)));

            // 注释点放在选中候选点对应的原件位置上；相同件取同一序号的候选点
            int lay = SheetUtil.Layer(doc, SheetUtil.Name(io.layerDot, "注释点"), System.Drawing.Color.DarkOrange);
            List<Tuple<FlatPart, Point3d>> dots = new List<Tuple<FlatPart, Point3d>>();
            dots.Add(new Tuple<FlatPart, Point3d>(p, hit >= 0 ? p.SrcCand[hit] : p.Source.GetBoundingBox(true).Center));
            foreach (FlatPart d in p.Same)
                dots.Add(new Tuple<FlatPart, Point3d>(d, d.SrcCand.Count > 0 ? d.SrcCand[Math.Min(Math.Max(hit, 0), d.SrcCand.Count - 1)] : d.Source.GetBoundingBox(true).Center));
            foreach (Tuple<FlatPart, Point3d> d in dots)
            {
                Rhino.DocObjects.ObjectAttributes attr = doc.CreateDefaultAttributes();
                attr.LayerIndex = lay;
                // Each dot gets its own new group together with its source object. A failed add or
                // an empty source id leaves the dot ungrouped.
                Guid dot = doc.Objects.AddTextDot(new TextDot(p.Label, d.Item2), attr);
                // 注释点和原件编成一组
                if (dot == Guid.Empty || d.Item1.SourceId == Guid.Empty) continue;
                int grp = doc.Groups.Add();
                doc.Groups.AddToGroup(grp, d.Item1.SourceId);
                doc.Groups.AddToGroup(grp, dot);
            }
        }

        /// <summary>
        /// Returns an index valid in both FlatCand and SrcCand, or -1 when there are no candidates
        /// or Outer is missing or open. Candidates are ranked by clearance from every line, and the
        /// first text box that fits without crossing a line wins.
        /// </summary>
        static int PickSpot(FlatPart p, string text, double th, double tol)
        {
            if (p.FlatCand.Count == 0 || p.Outer == null || !p.Outer.IsClosed) return -1;
            List<Curve> obs = new List<Curve>();                   // 要避让的线
            foreach (Curve v in p.Cut) { if (v != p.Outer) obs.Add(v); }
            obs.AddRange(p.Inner);
            foreach (BendLine bl in p.Bends) obs.Add(bl.Crv);
            // The text box is estimated at 0.62 × height per character. For example, "A12" at
            // height 5 gives a half width of 4.65 and a half height of 2.5.
            double halfW = Math.Max(1, (text ?? "").Length) * th * 0.62 * .5;   // 文字宽度的一半
            double halfH = th * .5;
            List<KeyValuePair<double, int>> idx = new List<KeyValuePair<double, int>>();   // (离线距离, 候选索引)
            for (int c = 0; c < p.FlatCand.Count; c++)
            {
                Point3d q = p.FlatCand[c];
                // Only candidates strictly inside the outline are scored, and the score is the
                // distance to the nearest outline or obstacle.
                if (!q.IsValid || p.Outer.Contains(q, Plane.WorldXY, tol) != PointContainment.Inside) continue;
                double d = Dist(q, p.Outer);
                foreach (Curve o in obs) d = Math.Min(d, Dist(q, o));
                idx.Add(new KeyValuePair<double, int>(d, c));
            }
            if (idx.Count == 0) return -1;
            idx.Sort(delegate (KeyValuePair<double, int> a, KeyValuePair<double, int> b) { return b.Key.CompareTo(a.Key); });
            if (idx.Count > 150) idx = idx.GetRange(0, 150);        // 只试离线最远的 150 个点
            // The margins are 1, 0.6, 0.3 and 0 times the height, so at height 5 they are 5, 3,
            // 1.5 and 0. All ranked candidates are tried at one margin before it shrinks.
            foreach (double shrink in new[] { 1.0, .6, .3, 0.0 })   // 放不下就缩小留白
            {
                double g = th * shrink;
                foreach (KeyValuePair<double, int> kv in idx)
                {
                    Point3d q = p.FlatCand[kv.Value];
                    Rectangle3d rc = new Rectangle3d(Plane.WorldXY,
                        new Interval(q.X - halfW - g, q.X + halfW + g),
                        new Interval(q.Y - halfH - g, q.Y + halfH + g));
                    NurbsCurve box = rc.ToNurbsCurve();
                    if (Hits(box, p.Outer, tol)) continue;
                    bool bad = false;
                    foreach (Curve o in obs)
                    {
                        // A box is rejected if it crosses the outline or an obstacle, or if it
                        // fully encloses a closed obstacle such as a small hole, which is caught
                        // by the hole's start point lying inside.
                        if (Hits(box, o, tol) || (o.IsClosed && box.Contains(o.PointAtStart, Plane.WorldXY, tol) == PointContainment.Inside))
                        { bad = true; break; }
                    }
                    if (!bad) return kv.Value;
                }
            }
            // idx is sorted by descending distance, so its first entry is the candidate farthest
            // from every line.
            return idx[0].Value;       // 都放不下就取离线最远的那个
        }

        static double Dist(Point3d pt, Curve c)
        {
            // A failed projection returns MaxValue, so it never lowers the minimum distance.
            double tt; if (!c.ClosestPoint(pt, out tt)) return double.MaxValue;
            return pt.DistanceTo(c.PointAt(tt));
        }
        static bool Hits(Curve a, Curve b, double tol)
        {
            try
            {
                // Any intersection point or overlap counts as a hit.
                CurveIntersections xl = Intersection.CurveCurve(a, b, tol, tol);
                return xl != null && xl.Count > 0;
            }
            catch { return true; }      // 算不动就当它相交
        }

        /// <summary>上一次原生展开走的路径，用于耗时日志</summary>
        public static string LastUnrollPath = "";
        /// <summary>
        /// One segment of a sampled hole: First is where its points start in the shared point list,
        /// Count is how many there are, and Linear marks a straight segment stored as its two end
        /// points.
        /// </summary>
        class HoleSeg { public bool Linear; public int First, Count; }
    }
}
