/*
 * Punches through-holes into chosen faces of surfaces, polysurfaces and extrusions, from clicked
 * points or from the two ends of picked curves. Run selects the faces, and BuildCtx puts every
 * face into a shared Ctx and copies the pickable ones into one probe Brep that the point picker
 * snaps to. Options come from a line-based settings file and a native dialog, and they must be
 * stored in Ctx.Opt before any hole is placed. PlaceHole builds a frame at each hole centre,
 * FitHole draws and checks the outline, and RayHits finds faces behind it for the "through" option
 * while counters for ReportThrough fill up. Execute then regroups the holes by object and face,
 * cuts each face, joins the pieces and adds them inside one undo record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

using drawCol = System.Drawing.Color;

namespace Acute.Cmd.PointPunch
{
    /// <summary>
    /// 指定点开孔：在单层/多重曲面的某一面（或几个面）上点孔心，给每个孔开出指定形状的透孔。
    /// 孔的方向跟随所开曲面，孔心投影落在曲面上，可选打穿背后/内部的几个面。
    /// </summary>
    public static class PointPunchEngine
    {
        /// <summary>
        /// Upper limit on the holes gathered in one run; both the click loop and the line loop stop
        /// once the list reaches it.
        /// </summary>
        private const int kMaxHoles   = 5000;
        /// <summary>
        /// Number of divisions used to sample a planar face's outer loop when PlanarFrame looks for
        /// its minimum bounding rectangle.
        /// </summary>
        private const int kOutlineSamples = 240;

        /// <summary>
        /// Shape codes shared with Opt.Shape, the settings file and the dialog's shape field;
        /// LoadCfg and FromIO clamp any other value into 0..3.
        /// </summary>
        private const int kCircle  = 0;
        private const int kSquare  = 1;
        private const int kSlot    = 2;
        private const int kKeyhole = 3;

        /// <summary>
        /// Entry point of the command: select faces, build the context, show the dialog, gather
        /// holes, then cut. Each early return leaves the document unchanged.
        /// </summary>
        public static void Run()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }

            // The tolerance is floored at 1e-6, so a zero model tolerance still gives the later
            // intersection, join and offset steps a positive value.
            double tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-6);

            // ---------- 选面 ---------- //
            GetObject go = new GetObject();
            go.SetCommandPrompt("选择要开孔的曲面或多重曲面（按住 Ctrl+Shift 可只点其中几个面）");
            // Sub-object selection lets the user pick single faces of a polysurface; preselected
            // objects are kept and not cleared or unselected.
            go.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Extrusion;
            go.SubObjectSelect = true;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.EnableClearObjectsOnEntry(false);
            go.EnableUnselectObjectsOnExit(false);
            go.DeselectAllBeforePostSelect = false;

            // At least one object is required and there is no upper bound; any result other than
            // Object, such as cancel, ends the command quietly.
            if (go.GetMultiple(1, 0) != GetResult.Object || go.ObjectCount == 0) return;

            List<Target> targets = new List<Target>();
            Dictionary<Guid, Target> byId = new Dictionary<Guid, Target>();
            // One object can come back several times, once per sub-selected face, so the Id
            // dictionary merges those picks into a single Target. Picking the whole object sets
            // AllFaces instead of adding a face index.
            for (int i = 0; i < go.ObjectCount; i++)
            {
                ObjRef obj = go.Object(i);
                RhinoObject ro = obj.Object();
                if (ro == null) continue;
                Brep brep = AsBrep(ro.Geometry);
                if (brep == null) continue;

                Target t;
                if (!byId.TryGetValue(ro.Id, out t))
                {
                    // The Brep is duplicated here for probing; Execute later fetches the object
                    // from the document again and cuts its current geometry.
                    t = new Target { Id = ro.Id, Brep = brep.DuplicateBrep() };
                    byId[ro.Id] = t;
                    targets.Add(t);
                }
                ComponentIndex ci = obj.GeometryComponentIndex;
                // Only a valid face component index counts as a face pick; any other component
                // type, or an index out of range, means the whole object.
                if (ci.ComponentIndexType == ComponentIndexType.BrepFace && ci.Index >= 0 && ci.Index < brep.Faces.Count)
                    t.FaceIdx.Add(ci.Index);
                else
                    t.AllFaces = true;
            }
            if (targets.Count == 0) { RhinoApp.WriteLine("指定点开孔：选中的对象里没有曲面。"); return; }

            string err;
            // A null Ctx means no selected face could be copied into the probe; err then holds the
            // reason.
            Ctx ctx = BuildCtx(doc, targets, tol, out err);
            if (ctx == null) { RhinoApp.WriteLine("指定点开孔：" + err); PpLog.Write("选面后放弃: " + err); PpLog.Mirror(); return; }

            // ---------- 参数面板 ---------- //
            if (!PointPunchNative.EnsureLoaded(out string nativeErr))
            { Dialogs.ShowMessage(nativeErr, "指定点开孔"); return; }
            // Saved settings seed the dialog. faceCount and multiFace are filled in here because
            // ToIO always leaves them zero.
            var fio = ToIO(LoadCfg());
            fio.faceCount = ctx.Pickable.Count;
            fio.multiFace = (ctx.MultiFace || targets.Count > 1) ? 1 : 0;
            int res;
            // The dialog edits fio in place. A result of 0 means go ahead; 1 still saves the
            // edited settings but cancels, and any other value cancels without saving.
            try { res = PointPunchNative.ShowPointPunchDialog(ref fio); }
            catch (Exception ex) { Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "指定点开孔"); return; }
            if (res == 1) SaveCfg(FromIO(fio));
            if (res != 0) { RhinoApp.WriteLine("指定点开孔：已取消。"); return; }
            var o = FromIO(fio);
            // The chosen settings are saved before the single-face override below changes Through,
            // so the stored value is the one the user picked.
            SaveCfg(o);
            // With one single-face object there are no other faces for RayHits to find, so the
            // through option is switched off.
            if (!ctx.MultiFace && targets.Count < 2) o.Through = 0;   // 单面：打穿没用

            // 选线：孔心取线的两端。
            if (o.PickMode == 1)
            {
                // In line mode only a slot turns, by LineAngle relative to the line; other shapes
                // get no extra angle, so they follow the line frame directly.
                o.HoleAngle = (o.Shape == kSlot) ? o.LineAngle : 0;       // 腰孔转到所选的线上（不用再填孔角度）
            }
            ctx.Opt = o;

            PpLog.Begin(ctx);

            // ---------- 收集要开的孔 ---------- //
            List<Hole> holes = o.PickMode == 1 ? HolesFromLines(ctx) : PickHoles(ctx);
            // The through and behind counters are filled while holes are placed, so the summary
            // can only be printed after collecting.
            ReportThrough(ctx);
            if (holes.Count == 0)
            {
                RhinoApp.WriteLine(o.PickMode == 1 ? "指定点开孔：一条线也没用上，什么也没做。" : "指定点开孔：一个孔位也没点，什么也没做。");
                PpLog.Write("  一个孔也没有, 结束"); PpLog.Mirror(); return;
            }

            // Exceptions from cutting are reported and written to the log instead of escaping the
            // command; Execute's own finally still closes the undo record.
            try { Execute(ctx, holes); }
            catch (Exception ex) { RhinoApp.WriteLine("指定点开孔异常：" + ex.Message); PpLog.Write("  异常: " + ex); }
            PpLog.Mirror();
        }

        // =============================================================== //
        //  准备
        // =============================================================== //

        private static Ctx BuildCtx(RhinoDoc doc, List<Target> targets, double tol, out string err)
        {
            err = null;
            List<FaceInfo> faces = new List<FaceInfo>();
            // Maps the packed (target, face) key from FaceKey to a position in faces; these
            // positions are the "faceKey" values used everywhere else.
            Dictionary<long, int> keyOf = new Dictionary<long, int>();     // (target,faceIdx) -> faces 下标
            List<int> pickable = new List<int>();
            Brep probe = new Brep();

            bool multi = false;
            BoundingBox allBox = BoundingBox.Empty;

            for (int ti = 0; ti < targets.Count; ti++)
            {
                Target t = targets[ti];
                if (t.Brep.Faces.Count > 1) multi = true;
                allBox.Union(t.Brep.GetBoundingBox(false));

                for (int fi = 0; fi < t.Brep.Faces.Count; fi++)
                {
                    BrepFace f = t.Brep.Faces[fi];
                    if (f == null) continue;
                    // Null faces are skipped, so a position in faces can differ from the face
                    // index; FaceInfo keeps both.
                    keyOf[FaceKey(ti, fi)] = faces.Count;
                    faces.Add(new FaceInfo { TargetIdx = ti, FaceIdx = fi, Face = f });
                }

                foreach (int fi in FaceIndices(t.Brep, t))
                {
                    if (!keyOf.TryGetValue(FaceKey(ti, fi), out int k)) continue;
                    // DuplicateFace returns a one-face Brep; anything else is skipped so each
                    // appended copy adds exactly one probe face.
                    Brep copy = faces[k].Face.DuplicateFace(false);
                    if (copy == null || copy.Faces.Count != 1) continue;
                    // Appending in the same order as pickable.Add is what makes probe face N match
                    // Faces[Pickable[N]], which FindFace relies on.
                    probe.Append(copy);       // 不合并共边：参考面可以由多张拼成
                    pickable.Add(k);
                }
            }
            if (pickable.Count == 0) { err = "选中的面都不可用。"; return null; }
            // If Append produced a different face count, the probe-to-Pickable mapping would be
            // off, so the context is refused instead of used.
            if (probe.Faces.Count != pickable.Count) { err = $"拼接拾取用的曲面失败（{probe.Faces.Count} 面 vs {pickable.Count} 面）。"; return null; }

            return new Ctx
            {
                Doc = doc, Targets = targets, Faces = faces, KeyOf = keyOf,
                Pickable = pickable, Probe = probe, Tol = tol, MultiFace = multi, AllBox = allBox
            };
        }

        /// <summary>
        /// Takes an object and casts it to Ctx, so it must be given a Ctx whose Opt is already set.
        /// It writes one line of options and one line per target with its face count, selection
        /// kind and Z range.
        /// </summary>
        internal static void LogBegin(object ctxObj)
        {
            Ctx c = (Ctx)ctxObj; Opt o = c.Opt;
            // Indexed by Opt.Shape; an out-of-range shape is printed as "?" rather than indexing
            // past the array.
            string[] shapes = { "圆孔", "方孔", "腰孔", "锁眼孔" };
            PpLog.Write($"---- 开始: {c.Targets.Count} 个对象, 可拾取 {c.Pickable.Count} 个面; " +
                        $"孔={(o.Shape >= 0 && o.Shape < 4 ? shapes[o.Shape] : "?")} 径/宽={o.HoleDia} 腰长={o.SlotLen} 方式={(o.PickMode == 1 ? "选线" : "逐点")} " +
                        $"打穿={o.Through} 边距={o.Margin} 开孔={o.CutSurface} 删原={o.DeleteSource}");
            for (int i = 0; i < c.Targets.Count; i++)
            {
                Target t = c.Targets[i];
                BoundingBox bb = t.Brep.GetBoundingBox(false);
                // Only the first 8 characters of the object Id are printed, to keep log lines
                // short.
                PpLog.Write($"  对象#{i + 1} {t.Id.ToString().Substring(0, 8)}: {t.Brep.Faces.Count} 个面, {(t.AllFaces ? "整个选中" : "只点了 " + t.FaceIdx.Count + " 个面")}, Z {bb.Min.Z:0.##}~{bb.Max.Z:0.##}");
            }
        }

        /// <summary>打穿汇报（点击 / 测试接口共用）</summary>
        private static void ReportThrough(Ctx c)
        {
            Opt o = c.Opt;
            // The through line is printed only when through is on and something was made or
            // skipped, and the skip reason is appended only when there were skips.
            if (o.Through != 0 && (c.ThroughMade > 0 || c.ThroughSkip > 0))
                RhinoApp.WriteLine($"  打穿：背后/下面几层又开了 {c.ThroughMade} 个孔{(c.ThroughSkip > 0 ? $"；{c.ThroughSkip} 处那一层放不下、没开（{c.ThroughWhy ?? ""}）" : "")}。");

            // When through is off, Behind counts holes whose normal line still crossed another
            // selected face, prompting the user to turn through on.
            if (o.Through == 0 && c.Behind > 0)
            {
                bool other = c.BehindOther > 0;
                RhinoApp.WriteLine($"  ★{c.Behind} 个孔的正后方还有选中的面没开孔{(other ? $"（其中 {c.BehindOther} 处是另外选中的对象/另一层板）" : "")} —— 「打穿」现在是「不打穿」，只开在离线(点)最近的那一层。");
                RhinoApp.WriteLine("    要每一层都开：面板上把「打穿」选成「有几层穿几层」。");
            }
            PpLog.Write($"  打穿统计: 档位={o.Through} 背后开了={c.ThroughMade} 背后放不下={c.ThroughSkip}({c.ThroughWhy}) 不打穿时背后还有面={c.Behind}(其中别的对象 {c.BehindOther})");
        }

        /// <summary>测试接口：指定面 + 指定线集 → 不出对话框、不删线，返回落下来的孔数（-1 = 面选不上）</summary>
        public static int TestLines(RhinoDoc doc, IList<Guid> targetIds, IList<Curve> lines, Opt o)
        {
            List<Target> ts = new List<Target>();
            foreach (Guid id in targetIds)
            {
                RhinoObject ro = doc.Objects.FindId(id);
                Brep b = ro == null ? null : AsBrep(ro.Geometry);
                if (b != null) ts.Add(new Target { Id = id, Brep = b.DuplicateBrep(), AllFaces = true });
            }
            string err;
            Ctx c = BuildCtx(doc, ts, Math.Max(doc.ModelAbsoluteTolerance, 1e-6), out err);
            // -1 means none of the Ids gave a usable face; 0 means faces were found but no line
            // gave a hole.
            if (c == null) return -1;
            if (!c.MultiFace && ts.Count < 2) o.Through = 0;
            if (o.PickMode == 1) o.HoleAngle = (o.Shape == kSlot) ? o.LineAngle : 0;
            c.Opt = o;
            PpLog.Begin(c);
            var holes = HolesFromCurves(c, lines.Select(l => new KeyValuePair<Guid, Curve>(Guid.Empty, l)).ToList());
            ReportThrough(c);
            // Execute runs only when there are holes, so a zero result leaves the document
            // untouched.
            if (holes.Count > 0) Execute(c, holes);
            return holes.Count;
        }

        /// <summary>
        /// Packs the target index into the upper bits and the face index into the lower 20. For
        /// example, target 2 face 5 gives 2·1048576 + 5 = 2097157. Keys stay distinct only while a
        /// face index is below 1,048,576.
        /// </summary>
        private static long FaceKey(int targetIdx, int faceIdx) => ((long)targetIdx << 20) | (uint)faceIdx;

        // =============================================================== //
        //  收集孔位：连续点击
        // =============================================================== //

        private static List<Hole> PickHoles(Ctx c)
        {
            Opt o = c.Opt;
            List<Hole> holes = new List<Hole>();
            // The construction plane is read once and used both in the preview and for the clicked
            // hole when AlignMode is 1.
            Plane cplane = CPlane(c.Doc);
            drawCol okColor   = drawCol.FromArgb(0x1F, 0x88, 0x3D);
            drawCol liveColor = drawCol.FromArgb(0x09, 0x69, 0xDA);

            RhinoApp.WriteLine("指定点开孔：在曲面上点孔心，回车结束（Esc 放弃）。");
            while (holes.Count < kMaxHoles)
            {
                GetPoint gp = new GetPoint();
                gp.SetCommandPrompt(holes.Count == 0 ? "点第一个孔心（回车结束）"
                                                     : $"点下一个孔心（已放 {holes.Count} 个，回车结束）");
                // Restricts picked points to the probe Brep, so gp.Point() is always on one of the
                // pickable face copies.
                gp.Constrain(c.Probe, -1, -1, false);
                gp.AcceptNothing(true);
                // The undo option is only offered once a hole exists; -1 keeps it from matching
                // any option index.
                int undoOpt = holes.Count > 0 ? gp.AddOption("撤销") : -1;

                // The preview redraws all accepted outlines and, when the cursor maps to a face,
                // the outline the next click would make, at full size and without the fit check.
                gp.DynamicDraw += (sender, e) =>
                {
                    foreach (Hole hh in holes) e.Display.DrawCurve(hh.Cutter, okColor, 2);
                    if (SpotAt(c, e.CurrentPoint, cplane, out int fi, out Plane hp))
                    {
                        Curve live = MakeHoleCurve(hp, o, o.SlotLen, o.CenterDist, 0, c.Tol);
                        if (live != null) e.Display.DrawCurve(live, liveColor, 2);
                    }
                };

                GetResult res = gp.Get();
                if (res == GetResult.Nothing) break;
                if (res == GetResult.Option)
                {
                    if (undoOpt >= 0 && gp.OptionIndex() == undoOpt && holes.Count > 0)
                    {
                        Hole lastUndo = holes[holes.Count - 1];
                        int removedU = 0;
                        // A batch holds one clicked hole plus its through-holes, which share one
                        // Batch object, so undo removes them together.
                        while (holes.Count > 0 && holes[holes.Count - 1].Batch == lastUndo.Batch)
                        { holes.RemoveAt(holes.Count - 1); removedU++; }
                        RhinoApp.WriteLine($"已撤销上一个孔位（退掉 {removedU} 个孔，还剩 {holes.Count} 个）。");
                        c.Doc.Views.Redraw();
                    }
                    continue;
                }
                // Any result other than a point, nothing or option, such as Esc, clears the list
                // so Run reports that nothing was placed.
                if (res != GetResult.Point) { holes.Clear(); break; }

                Point3d pt = gp.Point();
                if (!SpotAt(c, pt, cplane, out int faceKey, out Plane spot))
                { RhinoApp.WriteLine("这个点没能落到选中的面上，换个地方点。"); continue; }

                // Uses the dialog's SlotLen and CenterDist as they are; MakeHoleCurve reads only
                // the one that matters for the chosen shape.
                var placed = PlaceHole(c, faceKey, spot, o.SlotLen, o.CenterDist, Guid.Empty, out string why);
                // An empty list means the main hole did not fit; why holds FitHole's reason and
                // the user just clicks again.
                if (placed.Count == 0)
                {
                    RhinoApp.WriteLine($"这个位置放不下：{why ?? ""} 换个地方点。");
                    continue;
                }
                holes.AddRange(placed);
                PpLog.Write($"  点 {P(spot.Origin)}: 对象#{c.Faces[faceKey].TargetIdx + 1} 面#{c.Faces[faceKey].FaceIdx}, 开了 {placed.Count} 个孔");
                c.Doc.Views.Redraw();
            }
            return holes;
        }

        // =============================================================== //
        //  收集孔位：选线
        // =============================================================== //

        private static List<Hole> HolesFromLines(Ctx c)
        {
            Opt o = c.Opt;
            List<Hole> holes = new List<Hole>();

            GetObject go = new GetObject();
            go.SetCommandPrompt(o.Shape == kKeyhole ? "选择定位线（线的两个端点＝两个圆心）" : "选择定位线（每条线的两个端点各开一个孔）");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.EnablePreSelect(false, true);
            go.EnableClearObjectsOnEntry(false);
            go.DeselectAllBeforePostSelect = false;
            // Preselected curves are ignored; the user must pick the lines in this prompt.
            if (go.GetMultiple(1, 0) != GetResult.Object || go.ObjectCount == 0) return holes;

            List<KeyValuePair<Guid, Curve>> lines = new List<KeyValuePair<Guid, Curve>>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                ObjRef or = go.Object(i);
                lines.Add(new KeyValuePair<Guid, Curve>(or.ObjectId, or.Curve()));
            }
            return HolesFromCurves(c, lines);
        }

        /// <summary>
        /// Turns each open curve into holes on the face under its midpoint. Non-keyhole shapes get
        /// one hole at each end; a keyhole gets one outline whose two circle centres are the ends.
        /// Counters sort skipped lines by cause for the summary, and at most five detailed failure
        /// reasons are kept.
        /// </summary>
        private static List<Hole> HolesFromCurves(Ctx c, List<KeyValuePair<Guid, Curve>> lines)
        {
            Opt o = c.Opt;
            List<Hole> holes = new List<Hole>();
            int usedLines = 0, skipClosed = 0, skipZero = 0, skipMiss = 0, skipFull = 0, nonLinear = 0;
            bool keyhole = o.Shape == kKeyhole;
            // Only a slot uses a slot length here; a round or square hole at each end passes 0.
            double slotLen = (o.Shape == kSlot) ? o.SlotLen : 0;
            bool twoEnds = !keyhole;
            List<string> fullWhys = new List<string>();

            for (int li = 0; li < lines.Count && holes.Count < kMaxHoles; li++)
            {
                Guid lineId = lines[li].Key;
                Curve top = lines[li].Value;
                if (top == null) continue;
                // A closed curve's start and end coincide, so there is no pair of ends to use.
                if (top.IsClosed) { skipClosed++; continue; }
                Point3d ps = top.PointAtStart, pe = top.PointAtEnd;
                if (ps.DistanceTo(pe) <= c.Tol) { skipZero++; continue; }
                // A curve that is not straight is still used, but only through its two end points;
                // the count only feeds a notice.
                if (!top.IsLinear(c.Tol)) nonLinear++;

                // 线投到面上只做一次 → 两个端点共用
                if (!LineFrame(c, ps, pe, out int k, out Plane frame, out double dist))
                { skipMiss++; PpLog.Write($"  线 #{li + 1} {P(ps)} → {P(pe)}: 投不到选中的面上"); continue; }

                // mark is the hole count before this line, so holes.Count - mark is what this line
                // added, including through-holes.
                int mark = holes.Count; string lineWhy = null;
                if (twoEnds)
                {
                    // 孔心 = 线的两个端点
                    foreach (double t in new double[] { -1, 1 })
                    {
                        Plane pl = frame;
                        pl.Origin = frame.PointAt(t * dist / 2, 0);   // 沿线方向从中点移到端点
                        // On a curved face the tangent-plane offset leaves the surface, so the
                        // point is projected back; if that fails the offset point is used as it
                        // is.
                        if (ProjectToFace(c.Faces[k].Face, pl.Origin, out Point3d onFace)) pl.Origin = onFace;   // 再贴回面上
                        holes.AddRange(PlaceHole(c, k, pl, slotLen, 0, lineId, out string why));
                        // Only the first end's failure reason is kept for the log and summary.
                        if (lineWhy == null) lineWhy = why;
                    }
                }
                else
                {
                    Plane pl = frame;
                    // Negating both X and Y turns the frame 180° about the unchanged normal, which
                    // swaps which line end gets the big circle.
                    if (o.FlipKeyhole) pl = new Plane(frame.Origin, -frame.XAxis, -frame.YAxis);   // 锁眼：线指的是孔槽方向还是反方向
                    // The projected line length becomes the keyhole centre distance. With frame X
                    // pointing from start to end, KeyholeCurve puts the HoleDia circle at the
                    // start end and the Dia2 circle at the far end.
                    holes.AddRange(PlaceHole(c, k, pl, 0, dist, lineId, out string why));
                    lineWhy = why;
                }
                var faceInfo = c.Faces[k];
                PpLog.Write($"  线 #{li + 1} {P(ps)} → {P(pe)}: 落在 对象#{faceInfo.TargetIdx + 1} 面#{faceInfo.FaceIdx}, " +
                            $"开了 {holes.Count - mark} 个孔{(holes.Count > mark ? "(含打穿: " + string.Join(",", holes.Skip(mark).Select(h => "对象#" + (c.Faces[h.FaceKey].TargetIdx + 1) + "面#" + c.Faces[h.FaceKey].FaceIdx)) + ")" : "; " + (lineWhy ?? "放不下"))}");
                // A line counts as used if it added any hole, even when only one end fit.
                if (holes.Count > mark) usedLines++;
                else { skipFull++; if (fullWhys.Count < 5) fullWhys.Add($"      线 #{li + 1}: {lineWhy ?? "放不下"}"); }
            }

            string what = o.Shape == kSlot ? "个腰孔" : (keyhole ? "个锁眼孔" : "个孔");
            RhinoApp.WriteLine($"选线开孔：{usedLines} 条线可用，共 {holes.Count} {what}。");
            if (nonLinear > 0) RhinoApp.WriteLine($"  · {nonLinear} 条不是直线，按两端点连线做的。");
            if (skipClosed > 0) RhinoApp.WriteLine($"  · {skipClosed} 条是闭合线，没有两个端点，已跳过。");
            if (skipZero > 0) RhinoApp.WriteLine($"  · {skipZero} 条两端点重合，已跳过。");
            if (skipMiss > 0) RhinoApp.WriteLine($"  · {skipMiss} 条没能投到选中的面上（离得太远或与面垂直），已跳过。");
            if (skipFull > 0)
            {
                RhinoApp.WriteLine($"  · {skipFull} 条放不下，已跳过：");
                foreach (string fw in fullWhys) RhinoApp.WriteLine(fw);
                if (skipFull > fullWhys.Count) RhinoApp.WriteLine($"      （还有 {skipFull - fullWhys.Count} 条，原因类似）");
                // The slot hint only appears when the shape is a slot, and it repeats the numbers
                // that decide whether the end point is too near an edge.
                if (o.Shape == kSlot) RhinoApp.WriteLine($"      提示：腰孔的孔心在线的端点上，长 {o.SlotLen}mm × 宽 {o.HoleDia}mm，转 {o.LineAngle}°(0°=顺着线)。端点离板边不够半个孔就放不下。");
                if (o.Margin > 0) RhinoApp.WriteLine($"      另外「边距」填的是 {o.Margin}mm，孔边离面边界不够这么远也会被跳过。");
            }
            return holes;
        }

        /// <summary>选线：一条线（两个端点）→ 同一面上共用的定位架</summary>
        private static bool LineFrame(Ctx c, Point3d a, Point3d b, out int faceKey, out Plane frame, out double dist)
        {
            faceKey = -1; frame = Plane.WorldXY; dist = 0;
            // 选面：用整根线的中点 —— 端点贴近面边界时单独用端点容易选成旁边的面
            if (!FindFace(c, 0.5 * (a + b), out faceKey, out _, out _, out _)) return false;
            BrepFace face = c.Faces[faceKey].Face;

            // Both ends are projected onto the face chosen from the midpoint, even if an end lies
            // nearer another face.
            if (!ProjectToFace(face, a, out Point3d p0)) return false;
            if (!ProjectToFace(face, b, out Point3d p1)) return false;
            dist = p0.DistanceTo(p1);
            // Ends that project onto the same spot, within tolerance, give no direction and no
            // usable distance.
            if (dist <= c.Tol) return false;

            Point3d mid = 0.5 * (p0 + p1);
            if (!ProjectToFace(face, mid, out Point3d mid2, out double u, out double v)) return false;
            if (!face.FrameAt(u, v, out Plane f2) || !f2.IsValid) return false;

            Vector3d n = f2.ZAxis;
            Vector3d xv = p1 - p0;
            // Removes the normal part of the line direction so X lies in the tangent plane. For
            // example, a line along Z over a horizontal face leaves nothing, and Unitize fails.
            xv -= (xv * n) * n;
            if (!xv.Unitize()) return false;                              // 线与法向平行
            // Y = normal × X keeps the frame right-handed with Z equal to the face normal.
            Plane pl = new Plane(mid2, xv, Vector3d.CrossProduct(n, xv));
            if (!pl.IsValid) return false;
            frame = pl; return true;
        }

        // =============================================================== //
        //  孔位 → 孔 + 对应的打穿孔
        // =============================================================== //

        /// <summary>在 spot 点按 frame 定好的方向开一个孔；打穿时顺着法向往背后/内部的各层再开</summary>
        private static List<Hole> PlaceHole(Ctx c, int faceKey, Plane frame, double slotLen, double centerDist, Guid guideId)
            => PlaceHole(c, faceKey, frame, slotLen, centerDist, guideId, out _);

        /// <summary>
        /// Always tries the hole on the given face first; if that fails, nothing is placed, even on
        /// layers behind. On success it adds through-holes on faces hit along the normal, all
        /// tagged with the same batch and guide Id.
        /// </summary>
        private static List<Hole> PlaceHole(Ctx c, int faceKey, Plane frame, double slotLen, double centerDist, Guid guideId, out string why)
        {
            List<Hole> list = new List<Hole>();
            Opt o = c.Opt;

            Curve cutter = FitHole(c, faceKey, frame, slotLen, centerDist, out why);
            if (cutter == null) return list;
            // A new object per call; its identity is all that matters, and PickHoles compares it
            // to undo a whole placement.
            object batch = new object();
            list.Add(new Hole { FaceKey = faceKey, Cutter = cutter, Center = frame.Origin, Frame = frame, GuideId = guideId, Batch = batch });

            // Hits on both sides of the face come back together, sorted by distance, so "next
            // layer" means the nearest hit on either side.
            List<KeyValuePair<double, KeyValuePair<int, Point3d>>> hits = RayHits(c, faceKey, frame);
            if (hits.Count == 0) return list;

            // 不打穿：只记下背后还有选中的面
            if (o.Through == 0)
            {
                c.Behind++;
                // BehindOther is raised when any hit belongs to a different target than the hole's
                // own face.
                if (hits.Any(h => c.Faces[h.Value.Key].TargetIdx != c.Faces[faceKey].TargetIdx)) c.BehindOther++;
                return list;
            }

            // Through 1 tries every hit; through 2 stops after the first hit that takes a hole, so
            // hits that fail are passed over on the way.
            for (int hi = 0; hi < hits.Count; hi++)
            {
                var kv = hits[hi];
                int k = kv.Value.Key;
                Point3d hitPt = kv.Value.Value;
                FaceInfo fi2 = c.Faces[k];
                Point3d onFace; double u2, v2;
                // Each hit point is projected onto its face to get the surface parameters where
                // the frame is evaluated.
                if (!ProjectToFace(fi2.Face, hitPt, out onFace, out u2, out v2)) continue;
                if (!fi2.Face.FrameAt(u2, v2, out Plane raw2) || !raw2.IsValid) continue;

                Vector3d n2 = raw2.ZAxis;
                // The other face's normal is flipped to point the same way as the first hole's, so
                // both holes face the same direction.
                if ((n2 * frame.ZAxis) < 0) n2 = -n2;
                // The first frame's X is projected into the new face's tangent plane, so slots and
                // squares keep the same turn through every layer.
                Vector3d xv = frame.XAxis; xv = xv - (xv * n2) * n2;
                if (!xv.Unitize()) continue;
                Plane pl = new Plane(onFace, xv, Vector3d.CrossProduct(n2, xv));
                if (!pl.IsValid) continue;

                // Through-holes are checked against their own face with the same size, margin and
                // shape as the first hole.
                Curve cutter2 = FitHole(c, k, pl, slotLen, centerDist, out string whyT);
                if (cutter2 == null)
                {
                    c.ThroughSkip++;                                  // 这一层放不下就跳过，不影响其它层
                    if (c.ThroughWhy == null) c.ThroughWhy = $"对象#{c.Faces[k].TargetIdx + 1}: " + (whyT ?? "");
                    continue;
                }
                list.Add(new Hole { FaceKey = k, Cutter = cutter2, Center = pl.Origin, Frame = pl, GuideId = guideId, Batch = batch });
                c.ThroughMade++;

                if (o.Through == 2) break;                            // 只穿到下一层
            }
            return list;
        }

        /// <summary>沿 frame 的法向向两边找，返回除孔所在面以外的所有交点（按距离排序）</summary>
        private static List<KeyValuePair<double, KeyValuePair<int, Point3d>>> RayHits(Ctx c, int faceKey, Plane frame)
        {
            List<KeyValuePair<double, KeyValuePair<int, Point3d>>> raw = new List<KeyValuePair<double, KeyValuePair<int, Point3d>>>();
            BoundingBox bb = c.AllBox;
            if (!bb.IsValid) return raw;
            // The line reaches one bounding-box diagonal plus 1 each way from the origin, so it
            // crosses every target wherever on them the hole lies.
            double len = bb.Diagonal.Length + 1.0;
            // The line is centred on the hole origin and runs along its normal in both directions.
            Line line = new Line(frame.Origin - frame.ZAxis * len, frame.Origin + frame.ZAxis * len);
            NurbsCurve lc = line.ToNurbsCurve();

            for (int i = 0; i < c.Faces.Count; i++)
            {
                // faceKey is a position in c.Faces, the same index used here, so only the hole's
                // own face is skipped.
                if (i == faceKey) continue;                          // 跳过孔所在的面自己
                FaceInfo fi = c.Faces[i];
                BoundingBox box = fi.Box;
                // The cached, slightly enlarged face box rejects faces the line cannot reach
                // before the more costly curve-face intersection.
                if (box.IsValid && !Intersection.LineBox(line, box, c.Tol, out _)) continue;

                // Overlap curves are ignored; only point hits are used.
                if (!Intersection.CurveBrepFace(lc, fi.Face, c.Tol, out Curve[] overlaps, out Point3d[] pts) || pts == null) continue;
                foreach (Point3d p in pts)
                {
                    double d = p.DistanceTo(frame.Origin);
                    // Hits within tolerance of the origin are the hole's own position on a
                    // touching face and are dropped.
                    if (d <= c.Tol) continue;                        // 就是起点那个交点
                    raw.Add(new KeyValuePair<double, KeyValuePair<int, Point3d>>(d, new KeyValuePair<int, Point3d>(i, p)));
                }
            }
            // Sorting by distance only makes the nearest layer come first, whichever side it is
            // on.
            raw.Sort((x, y) => x.Key.CompareTo(y.Key));
            return raw;
        }

        /// <summary>
        /// Formats a point to at most two decimals for log lines.
        /// </summary>
        private static string P(Point3d p) => $"({p.X:0.##},{p.Y:0.##},{p.Z:0.##})";

        // =============================================================== //
        //  鼠标点找面、找孔心
        // =============================================================== //

        private static bool FindFace(Ctx c, Point3d pt, out int faceKey, out Point3d onFace, out double u, out double v)
        {
            faceKey = -1; onFace = pt; u = v = 0;
            // A maximum distance of 0 puts no limit on the closest-point search; the component
            // index tells which probe face was nearest.
            if (!c.Probe.ClosestPoint(pt, out Point3d near, out ComponentIndex ci, out _, out _, 0, out _)) return false;

            // Probe face N corresponds to Pickable[N], so a face component index can be used
            // directly as a position.
            int pos = ci.ComponentIndexType == ComponentIndexType.BrepFace ? ci.Index : -1;
            // Without a usable face index, each pickable face is tried by projection and the
            // nearest projection wins.
            if (pos < 0 || pos >= c.Pickable.Count)
            {
                double best = double.MaxValue;
                for (int i = 0; i < c.Pickable.Count; i++)
                {
                    if (!ProjectToFace(c.Faces[c.Pickable[i]].Face, near, out Point3d onfp)) continue;
                    double d = onfp.DistanceTo(near);
                    if (d < best) { best = d; pos = i; }
                }
                if (pos < 0) return false;
            }
            faceKey = c.Pickable[pos];
            // The final point and uv come from projecting onto the document face's own surface
            // rather than the probe copy.
            return ProjectToFace(c.Faces[faceKey].Face, near, out onFace, out u, out v);
        }

        /// <summary>
        /// Builds the hole frame at a point. Planar faces use the cached face frame axes, so every
        /// hole on that face shares one orientation; curved faces use the surface frame at the
        /// point. AlignMode 1 then swaps X for the construction-plane X laid into the tangent
        /// plane.
        /// </summary>
        private static bool SpotAt(Ctx c, Point3d pt, Plane cplane, out int faceKey, out Plane hp)
        {
            hp = Plane.WorldXY;
            if (!FindFace(c, pt, out faceKey, out Point3d onFace, out double u, out double v)) return false;
            FaceInfo fi = c.Faces[faceKey];
            // Must run before Planar or Frame are read; it computes them once per face.
            fi.EnsureFrame(c.Tol);

            Plane f;
            if (fi.Planar)
            {
                // Axes come from the face's minimum-rectangle frame, so X runs along the face's
                // long side and only the origin moves to the click.
                f = new Plane(onFace, fi.Frame.XAxis, fi.Frame.YAxis);
            }
            else
            {
                if (!fi.Face.FrameAt(u, v, out Plane raw) || !raw.IsValid) return false;
                f = new Plane(onFace, raw.XAxis, raw.YAxis);   // 曲面：孔垂直曲面
            }
            if (!f.IsValid) return false;

            // If the construction-plane X is parallel to the normal it projects to zero; the
            // construction-plane Y is tried next and then the face's own X. For example, with a
            // world XY plane and a wall whose normal is X, the hole X follows world Y.
            if (c.Opt.AlignMode == 1)
            {                       // 随工作平面：X 取工作平面 X 投到面内，Z 仍是曲面法向
                Vector3d n = f.ZAxis;
                Vector3d ref1 = cplane.XAxis - (cplane.XAxis * n) * n;
                if (!ref1.Unitize()) { ref1 = cplane.YAxis - (cplane.YAxis * n) * n; if (!ref1.Unitize()) ref1 = f.XAxis; }
                Plane outp = new Plane(f.Origin, ref1, Vector3d.CrossProduct(n, ref1));
                if (outp.IsValid) f = outp;
            }
            hp = f;
            return true;
        }

        /// <summary>
        /// Overload that discards the uv parameters.
        /// </summary>
        private static bool ProjectToFace(BrepFace face, Point3d p, out Point3d onFace)
            => ProjectToFace(face, p, out onFace, out _, out _);

        /// <summary>
        /// Returns the closest point on the face's surface and its uv. Whether that point is inside
        /// the face's trims is tested later, in FitsPlanar.
        /// </summary>
        private static bool ProjectToFace(BrepFace face, Point3d p, out Point3d onFace, out double u, out double v)
        {
            onFace = p;
            // On failure onFace still holds the input point, and callers test the return value.
            if (!face.ClosestPoint(p, out u, out v)) return false;
            onFace = face.PointAt(u, v);
            return true;
        }

        // =============================================================== //
        //  孔的形状 → 孔轮廓
        // =============================================================== //

        private static Curve FitHole(Ctx c, int faceKey, Plane frame, double slotLen, double centerDist)
            => FitHole(c, faceKey, frame, slotLen, centerDist, out _);

        /// <summary>把孔按孔心放到面上并拉到上面，校验并返回装配好的孔；校验失败的原因放到 why</summary>
        private static Curve FitHole(Ctx c, int faceKey, Plane frame, double slotLen, double centerDist, out string why)
        {
            // Gets the outline twice: an enlarged or reduced test copy for checking and a
            // true-size copy for cutting. On a planar face the true-size curve is returned as it
            // is; on a curved face it is pulled onto the surface.
            why = null; var o = c.Opt;
            FaceInfo fi = c.Faces[faceKey];
            fi.EnsureFrame(c.Tol);

            // slack loosens the test a little so a hole that exactly touches an edge is not
            // rejected by projection noise.
            double slack = Math.Max(10.0 * c.Tol, 1e-4);                 // 投影松动量
            // shrink = Margin − slack, but never below −HoleDia/4. For example, tol 0.001 and
            // HoleDia 8: margin 0 gives −0.01, so the test outline is 0.02 smaller across; margin
            // 2 gives 1.99, so the test diameter becomes 11.98.
            double shrink = Math.Max(o.Margin - slack, -Math.Max(1e-3, o.HoleDia) / 4.0);
            Curve test = MakeHoleCurve(frame, o, slotLen, centerDist, shrink, c.Tol);     // 校验用：加上边距、减去松动量
            Curve cut  = MakeHoleCurve(frame, o, slotLen, centerDist, 0, c.Tol);          // 裁剪用：原尺寸
            if (test == null || cut == null) { why = "孔的尺寸算不出来"; return null; }

            if (fi.Planar)
            {
                // The planar test only looks at the centre and edge crossings; the size hint is
                // added so the message names both the hole size and the face size.
                if (FitsPlanar(fi, test, frame.Origin, c.Tol, out why)) return cut;
                why += "  " + SizeHint(fi, cut);
                return null;
            }

            // On curved faces the test outline must still pull onto the face as one closed curve;
            // a trim edge that splits it makes it fail.
            if (!PullsWhole(fi.Face, test, c.Tol)) { why = "孔贴到曲面上以后被面的边界裁断了(=孔有一部分在面外)。 " + SizeHint(fi, cut); return null; }
            Curve[] pulled = Curve.PullToBrepFace(cut, fi.Face, c.Tol);
            // The true-size outline is pulled again, because the test copy was a different size;
            // the pulled result is what gets cut.
            if (pulled == null || pulled.Length != 1 || !pulled[0].IsClosed) { why = "孔贴不到这个曲面上(面弯得太厉害或孔太大)。 " + SizeHint(fi, cut); return null; }
            return pulled[0];
        }

        /// <summary>构件尺寸与孔大小一起说 —— 只报孔大小完全没法改</summary>
        private static string SizeHint(FaceInfo fi, Curve hole)
        {
            try
            {
                BoundingBox hb = hole.GetBoundingBox(true);
                BoundingBox fb = fi.Face.GetBoundingBox(true);
                Vector3d dh = hb.Diagonal, df = fb.Diagonal;     // 取包围盒最大的两个边长
                // Takes absolute bounding-box extents, sorts them and prints the two largest. For
                // example, an 8 mm hole on a 100×50 plate reads "孔 8×8mm，这个面 100×50mm".
                Func<Vector3d, string> three = d => { var v = new[] { Math.Abs(d.X), Math.Abs(d.Y), Math.Abs(d.Z) }; Array.Sort(v); return $"{v[2]:0.#}×{v[1]:0.#}"; };
                return $"(孔 {three(dh)}mm，这个面 {three(df)}mm)";
            }
            catch { return ""; }
        }

        /// <summary>
        /// The active viewport's construction plane, or world XY when there is no active view or
        /// the plane is invalid.
        /// </summary>
        private static Plane CPlane(RhinoDoc doc)
        {
            try
            {
                var vp = doc.Views.ActiveView != null ? doc.Views.ActiveView.ActiveViewport : null;
                if (vp != null) { Plane cp = vp.ConstructionPlane(); if (cp.IsValid) return cp; }
            }
            catch { }
            return Plane.WorldXY;
        }

        // =============================================================== //
        //  开孔：把孔轮廓裁进面
        // =============================================================== //

        private static void Execute(Ctx c, List<Hole> holes)
        {
            Opt o = c.Opt;
            // With both outputs off there is nothing to add, so the document is left alone.
            if (!o.CutSurface && !o.KeepCurves) { RhinoApp.WriteLine("指定点开孔：没勾任何输出，什么也没做。"); return; }

            // First groups holes by face position, then groups those faces by target, so each
            // object is rebuilt only once.
            Dictionary<int, List<Hole>> byFace = new Dictionary<int, List<Hole>>();
            foreach (Hole h in holes)
            {
                if (!byFace.TryGetValue(h.FaceKey, out List<Hole> l)) byFace[h.FaceKey] = l = new List<Hole>();
                l.Add(h);
            }
            Dictionary<int, List<int>> groups = new Dictionary<int, List<int>>();    // target -> 命中的 face 下标
            foreach (int fk in byFace.Keys)
            {
                int ti = c.Faces[fk].TargetIdx;
                if (!groups.TryGetValue(ti, out List<int> l)) groups[ti] = l = new List<int>();
                l.Add(fk);
            }

            RhinoDoc doc = c.Doc;
            // A zero record id means no undo record was opened; EndUndoRecord is called only for a
            // non-zero id.
            uint undo = doc.BeginUndoRecord("指定点开孔");
            List<Guid> newIds = new List<Guid>();
            HashSet<Guid> guideIds = new HashSet<Guid>();

            int cutFaces = 0, cutFail = 0, holeCount = 0;
            try
            {
                // Redraw stays off during the edits and is turned back on in the finally block,
                // even if a step throws.
                doc.Views.RedrawEnabled = false;

                foreach (var kv in groups)
                {
                    Target t = c.Targets[kv.Key];
                    // The object is looked up again because the user may have changed or deleted
                    // it since selection; a missing object is passed over.
                    RhinoObject ro = doc.Objects.FindId(t.Id);
                    if (ro == null) continue;
                    Brep brep = AsBrep(ro.Geometry);
                    if (brep == null) continue;
                    // The source's attributes, such as layer and color, are copied onto the new
                    // Breps and curves.
                    ObjectAttributes attr = ro.Attributes.Duplicate();

                    Dictionary<int, List<Hole>> localMap = new Dictionary<int, List<Hole>>();
                    foreach (int gfk in kv.Value)
                    {
                        int fi = c.Faces[gfk].FaceIdx;
                        // Face positions are turned back into face indexes on the current Brep;
                        // indexes beyond its face count are dropped.
                        if (fi >= 0 && fi < brep.Faces.Count) localMap[fi] = byFace[gfk];
                    }
                    if (localMap.Count == 0) continue;

                    List<Brep> keepers = new List<Brep>();
                    List<Curve> guideOut = new List<Curve>();
                    int nHolesHere = 0; bool anyCut = false;

                    // Every face of the object is visited so untouched faces go into keepers and
                    // the rebuilt object stays whole.
                    for (int fi = 0; fi < brep.Faces.Count; fi++)
                    {
                        BrepFace face = brep.Faces[fi];
                        if (!localMap.TryGetValue(fi, out List<Hole> hl))
                        {
                            // Untouched faces are copied only when cutting, since keepers is only
                            // used to rebuild the Brep.
                            AddFace(keepers, face, o.CutSurface);
                            continue;
                        }

                        List<Curve> cutters = hl.Select(h => h.Cutter).ToList();
                        List<Point3d> centers = hl.Select(h => h.Center).ToList();
                        nHolesHere += cutters.Count;
                        // Guide Ids are collected from every hit face whether or not its cut
                        // succeeds.
                        foreach (Hole h in hl) { if (h.GuideId != Guid.Empty) guideIds.Add(h.GuideId); }

                        // The kept outlines are copies, so the cutters passed to CutFace are not
                        // added to the document themselves.
                        if (o.KeepCurves)
                            guideOut.AddRange(cutters.Select(x => x.DuplicateCurve()));

                        if (o.CutSurface)
                        {
                            List<Brep> cut = CutFace(face, cutters, centers, c.Tol);
                            // A failed cut keeps the face as it was, so the rebuilt object has no
                            // gap, and the failure is counted for the summary.
                            if (cut == null || cut.Count == 0)
                            {
                                AddFace(keepers, face, true);
                                cutFail++;
                            }
                            else
                            {
                                keepers.AddRange(cut);
                                anyCut = true;
                            }
                        }
                    }

                    holeCount += nHolesHere;
                    // An object counts as cut, and gets its kept curves, once any hole landed on
                    // it, even if every face cut failed.
                    if (nHolesHere == 0) continue;
                    cutFaces++;

                    foreach (Curve gc in guideOut) { Guid gid = doc.Objects.AddCurve(gc, attr); if (gid != Guid.Empty) newIds.Add(gid); }

                    if (o.CutSurface && anyCut)
                    {
                        // The pieces are joined back within tolerance; if the join returns nothing
                        // the loose pieces are added one by one.
                        Brep[] joined = Brep.JoinBreps(keepers, c.Tol);
                        List<Brep> finalBreps = (joined != null && joined.Length > 0) ? joined.ToList() : keepers;
                        foreach (Brep nb in finalBreps)
                        {
                            if (nb == null || !nb.IsValid) continue;
                            Guid nid = doc.Objects.AddBrep(nb, attr);
                            if (nid != Guid.Empty) newIds.Add(nid);
                        }
                        // The source is deleted only after at least one face was really cut and
                        // the new geometry was added.
                        if (o.DeleteSource) doc.Objects.Delete(t.Id, true);
                    }
                }

                int deletedGuides = 0;
                // Guide curves are deleted only in line mode; clicked holes have empty guide Ids.
                if (o.DeleteGuides && o.PickMode == 1)
                {
                    foreach (Guid gid in guideIds) { if (doc.Objects.Delete(gid, true)) deletedGuides++; }
                }

                if (newIds.Count > 0)
                {
                    // A group is made only when more than one new object exists.
                    if (o.CreateGroup && newIds.Count > 1)
                    {
                        int grp = doc.Groups.Add();
                        if (grp >= 0) doc.Groups.AddToGroup(grp, newIds);
                    }
                    if (o.SelectAfter)
                    {
                        doc.Objects.UnselectAll();
                        foreach (Guid nid in newIds) doc.Objects.Select(nid, true);
                    }
                }

                PpLog.Write($"  下刀: {cutFaces} 个对象开了孔, 共 {holeCount} 个孔, 裁剪失败的面 {cutFail}, 新对象 {newIds.Count} 个");
                // A zero hole count here means the re-read objects no longer had the picked faces.
                RhinoApp.WriteLine(holeCount > 0
                    ? $"指定点开孔完成：{cutFaces} 个对象，共 {holeCount} 个孔{(cutFail > 0 ? $"（{cutFail} 个面裁剪失败，已按原样保留）" : "")}{(deletedGuides > 0 ? $"，删掉 {deletedGuides} 条定位线" : "")}。"
                    : "指定点开孔：没有可用的孔位（原对象可能在选完之后被改过）。");
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
                // Closing the undo record in finally keeps a half-finished run undoable as one
                // step.
                if (undo != 0) doc.EndUndoRecord(undo);
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Copies a face into keepers only when cutting is on; with cutting off nothing is rebuilt.
        /// </summary>
        private static void AddFace(List<Brep> keepers, BrepFace face, bool cutting)
        {
            if (!cutting) return;
            Brep one = face.DuplicateFace(false);
            if (one != null) keepers.Add(one);
        }

        // =============================================================== //
        //  算平面的局部 X：最小外接矩形的长边方向
        // =============================================================== //

        private static Plane? PlanarFrame(BrepFace face, Plane pl)
        {
            // ↓ 用最小外接矩形的长边方向作 X 轴; 矩形中心作新 Origin
            List<Point3d> outline = OutlinePoints(face, kOutlineSamples);
            // Fewer than three sample points cannot enclose a rectangle, so the caller falls back
            // to the plain face plane.
            if (outline.Count < 3) return null;

            // Outline points are mapped into plane coordinates, so the search works in 2D.
            List<Point2d> uv = new List<Point2d>(outline.Count);
            foreach (Point3d p in outline)
            {
                if (pl.RemapToPlaneSpace(p, out Point3d q))
                    uv.Add(new Point2d(q.X, q.Y));
            }
            if (uv.Count < 3) return null;

            double bestArea = double.MaxValue;
            double bestA = 0, bestW = 0, bestH = 0, bestCu = 0, bestCv = 0;
            // Tries each sampled edge direction: rotates all points by minus that angle, takes
            // their axis-aligned box, and keeps the smallest area. For example, a 100×40 plate
            // turned 30° is smallest at the 30° edge, with w 100 and h 40.
            for (int i = 0; i < uv.Count; i++)
            {
                Point2d a = uv[i], b = uv[(i + 1) % uv.Count];
                double ex = b.X - a.X, ey = b.Y - a.Y;
                Double L2 = (ex * ex + ey * ey);
                // Edges of near-zero length have no direction and are skipped.
                if (L2 < 1e-18) continue;
                double ang = Math.Atan2(ey, ex);
                double cA = Math.Cos(-ang), sA = Math.Sin(-ang);
                double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
                foreach (Point2d p in uv)
                {
                    double pu = p.X * cA - p.Y * sA;
                    double pv = p.X * sA + p.Y * cA;
                    if (pu < minU) minU = pu;
                    if (pu > maxU) maxU = pu;
                    if (pv < minV) minV = pv;
                    if (pv > maxV) maxV = pv;
                }
                double w = maxU - minU, h = maxV - minV;
                double area = w * h;
                // A new best must beat the old by more than 1e-9, so among near-equal areas the
                // first edge found wins.
                if (area < bestArea - 1e-9)
                {
                    bestArea = area;
                    bestA = ang; bestW = w; bestH = h;
                    double cu = (minU + maxU) / 2, cv = (minV + maxV) / 2;
                    double cA2 = Math.Cos(ang), sA2 = Math.Sin(ang);
                    // The box centre is rotated back by +ang into plane coordinates, so the frame
                    // origin is the rectangle centre.
                    bestCu = cu * cA2 - cv * sA2;
                    bestCv = cu * sA2 + cv * cA2;
                }
            }
            if (bestArea >= double.MaxValue || bestW <= 0 || bestH <= 0) return null;
            // ↑ bestA 是面积最小的矩形对应的边方向
            if (bestH > bestW) bestA += Math.PI / 2;             // X 取长边方向

            Vector3d xv = pl.XAxis * Math.Cos(bestA) + pl.YAxis * Math.Sin(bestA);
            Vector3d yv = Vector3d.CrossProduct(pl.ZAxis, xv);
            Plane result = new Plane(pl.PointAt(bestCu, bestCv), xv, yv);
            return result.IsValid ? result : (Plane?)null;
        }

        /// <summary>
        /// Samples the face's outer loop at n even divisions, ends included. If division fails,
        /// only the start point is returned, so PlanarFrame then gives up.
        /// </summary>
        private static List<Point3d> OutlinePoints(BrepFace face, int n)
        {
            List<Point3d> pts = new List<Point3d>();
            BrepLoop loop = face.OuterLoop;
            if (loop == null) return pts;
            Curve ec = loop.To3dCurve();
            if (ec == null) return pts;
            double[] div = ec.DivideByCount(n, true);
            if (div == null || div.Length == 0) { pts.Add(ec.PointAtStart); return pts; }
            foreach (double t in div) pts.Add(ec.PointAt(t));
            return pts;
        }

        // =============================================================== //
        //  孔形 → 孔轮廓曲线
        // =============================================================== //

        /// <summary>
        /// inflate = 孔轮廓向外扩的量（负值为向内缩）；
        /// 校验时传入「边距 − 松动量」，裁剪时传 0。
        /// </summary>
        private static Curve MakeHoleCurve(Plane frame, Opt o, double slotLen, double centerDist, double inflate, double tol)
        {
            Plane pl = frame;
            // Circles turn the same at any angle, so only other shapes turn by HoleAngle about the
            // frame normal.
            if (o.Shape != kCircle && Math.Abs(o.HoleAngle) > 1e-9)
                pl.Rotate(RhinoMath.ToRadians(o.HoleAngle), frame.ZAxis, frame.Origin);

            // inflate is added on both sides, so the width grows by 2·inflate; a negative inflate
            // that reaches zero width gives null.
            double dia = Math.Max(1e-3, o.HoleDia) + 2.0 * inflate;
            if (dia <= 0) return null;

            switch (o.Shape)
            {
                case kCircle:
                    {
                        double extra = o.RoundLen + 2.0 * inflate;
                        // RoundLen longer than the diameter turns the round hole into a stadium of
                        // that overall length. For example, HoleDia 8 and RoundLen 20 give a 20×8
                        // slot, while RoundLen 0 gives a plain circle.
                        if (extra > dia + RhinoMath.ZeroTolerance)
                        {
                            Curve stadium = SlotCurve(pl, extra, dia, tol);    // 圆孔总长大于孔径 → 长圆孔
                            return stadium;
                        }
                        return new Circle(pl, dia / 2.0).ToNurbsCurve();
                    }
                case kSquare:
                    {
                        double hs = dia / 2.0;
                        // A square of side dia centred on the frame origin, its sides along the
                        // turned X and Y.
                        return new Rectangle3d(pl, new Interval(-hs, hs), new Interval(-hs, hs)).ToNurbsCurve();
                    }
                case kSlot:
                    {
                        // The slot length is never less than its width, so too short a slot comes
                        // out as a circle from SlotCurve.
                        double len = Math.Max(dia, slotLen + 2.0 * inflate);
                        return SlotCurve(pl, len, dia, tol);
                    }
                case kKeyhole:
                default:
                    {
                        // The large circle is HoleDia across and the small one Dia2 across, each
                        // grown by inflate; the centre distance comes from the caller.
                        double br = Math.Max(1e-3, o.Dia2) / 2.0 + inflate;
                        if (br <= 0) return null;
                        return KeyholeCurve(pl, dia / 2.0, br, Math.Max(0, centerDist), tol);
                    }
            }
        }

        /// <summary>长度方向 = pl.XAxis，宽度方向 = pl.YAxis，中心在 pl 的原点</summary>
        private static Curve SlotCurve(Plane pl, double len, double wid, double tol)
        {
            double r = wid / 2.0;
            double s = Math.Max(0, (len - wid) / 2.0);
            // When the straight part is almost zero the stadium is just a circle of the width.
            if (s <= RhinoMath.ZeroTolerance) return new Circle(pl, r).ToNurbsCurve();

            Point3d c1 = new Point3d(s, r, 0), c2 = new Point3d(-s, r, 0);
            Point3d c3 = new Point3d(-s, -r, 0), c4 = new Point3d(s, -r, 0);
            // Four pieces are joined in order: right arc, bottom line, left arc, top line; each
            // arc runs through the extreme point on X.
            Curve[] joined = Curve.JoinCurves(new List<Curve>
            {
                new Arc(c1, new Point3d(s + r, 0, 0), c4).ToNurbsCurve(),
                new Line(c4, c3).ToNurbsCurve(),
                new Arc(c3, new Point3d(-s - r, 0, 0), c2).ToNurbsCurve(),
                new Line(c2, c1).ToNurbsCurve(),
            }, tol);
            if (joined == null || joined.Length == 0) return null;
            Curve nc = joined[0];
            nc.Transform(Transform.PlaneToPlane(Plane.WorldXY, pl));
            return nc;
        }

        /// <summary>
        /// 锁眼孔：两个圆（半径 r1 在左、r2 在右，圆心距 cd）加两条外公切线。
        /// 一个圆包住另一个时只剩较大的那个圆。
        /// </summary>
        private static Curve KeyholeCurve(Plane pl, double r1, double r2, double cd, double tol)
        {
            r1 = Math.Max(1e-4, r1); r2 = Math.Max(1e-4, r2);
            double x1 = -cd / 2.0, x2 = cd / 2.0;

            // cd <= |r1-r2|：小圆在大圆里面，只剩大圆
            if (cd <= Math.Abs(r1 - r2) + 1e-9)
            {
                double rr = Math.Max(r1, r2);
                NurbsCurve rc = new Circle(new Plane(new Point3d(r1 >= r2 ? x1 : x2, 0, 0), Vector3d.XAxis, Vector3d.YAxis), rr).ToNurbsCurve();
                rc.Transform(Transform.PlaneToPlane(Plane.WorldXY, pl));
                return rc;
            }

            // The external tangents touch both circles at angle A from +X, where cos A = (r1 −
            // r2)/cd. For example, r1 4, r2 2 and cd 10 give cos A 0.2 and sin A ≈ 0.98, so the
            // upper tangent runs from (−4.2, 3.92) to (5.4, 1.96).
            double cosA = (r1 - r2) / cd;
            double sinA = Math.Sqrt(Math.Max(0, 1.0 - cosA * cosA));
            Point3d t1p = new Point3d(x1 + r1 * cosA, r1 * sinA, 0);
            Point3d t1n = new Point3d(x1 + r1 * cosA, -r1 * sinA, 0);
            Point3d t2p = new Point3d(x2 + r2 * cosA, r2 * sinA, 0);
            Point3d t2n = new Point3d(x2 + r2 * cosA, -r2 * sinA, 0);

            Curve[] joined = Curve.JoinCurves(new List<Curve>
            {
                new Arc(t2n, new Point3d(x2 + r2, 0, 0), t2p).ToNurbsCurve(),   // 右圆外侧弧
                new Line(t2p, t1p).ToNurbsCurve(),                              // 上外切线
                new Arc(t1p, new Point3d(x1 - r1, 0, 0), t1n).ToNurbsCurve(),   // 左圆外侧弧
                new Line(t1n, t2n).ToNurbsCurve(),                              // 下外切线
            }, tol);
            // A join that does not close would not cut a hole, so null is returned and FitHole
            // reports the size as uncomputable.
            if (joined == null || joined.Length == 0 || !joined[0].IsClosed) return null;

            Curve nc = joined[0];
            nc.Transform(Transform.PlaneToPlane(Plane.WorldXY, pl));
            return nc;
        }

        // =============================================================== //
        //  各孔形放得下不放得下的校验
        // =============================================================== //

        private static List<Curve> LoopCurves(BrepFace face)
        {
            List<Curve> list = new List<Curve>();
            foreach (BrepLoop loop in face.Loops)
            {
                if (loop == null) continue;
                Curve lc = loop.To3dCurve();
                if (lc != null) list.Add(lc);
            }
            return list;
        }

        /// <summary>平面上的一个面：校验孔是否放得下，失败原因放到 why</summary>
        private static bool FitsPlanar(FaceInfo fi, Curve test, Point3d center, double tol, out string why)
        {
            why = null;
            // 孔心在面里
            if (!fi.Face.ClosestPoint(center, out double kU, out double kV)) { why = "孔心投不到这个面上。"; return false; }
            // IsPointOnFace respects the trims, unlike the closest-point step before it, so a
            // centre over a cut-out or past the edge fails here.
            if (fi.Face.IsPointOnFace(kU, kV) != PointFaceRelation.Interior) { why = "孔心不在这个面里面 —— 定位线多半画到面外去了。"; return false; }

            var loops = fi.Loops; var loopBoxes = fi.Boxes;
            BoundingBox tb = test.GetBoundingBox(true);
            // The test box is enlarged by tolerance, so a loop that only just touches it is still
            // checked.
            tb.Inflate(tol);
            for (int li = 0; li < loops.Count; li++)
            {
                // Loops whose boxes are clear of the hole cannot cross it and are skipped.
                if (!BoxOverlap(tb, loopBoxes[li], tol)) continue;
                CurveIntersections x = Intersection.CurveCurve(test, loops[li], tol, tol);
                if (x != null && x.Count > 0) { why = li == 0 ? "孔有一部分伸到面的外边去了。" : "孔压在面上已有的一个洞/内边界上了。"; return false; }
            }
            return true;
        }

        /// <summary>
        /// Axis-aligned box overlap on all three axes with slack t.
        /// </summary>
        private static bool BoxOverlap(BoundingBox a, BoundingBox b, double t)
        {
            return a.Min.X <= b.Max.X + t && b.Min.X <= a.Max.X + t &&
                   a.Min.Y <= b.Max.Y + t && b.Min.Y <= a.Max.Y + t &&
                   a.Min.Z <= b.Max.Z + t && b.Min.Z <= a.Max.Z + t;
        }

        /// <summary>曲面上的一个面：整条孔线拉到面上后仍是一条闭合线才算放得下</summary>
        private static bool PullsWhole(BrepFace face, Curve test, double tol)
        {
            Curve[] p = Curve.PullToBrepFace(test, face, tol);
            return p != null && p.Length == 1 && p[0].IsClosed;
        }

        // =============================================================== //
        //  裁剪
        // =============================================================== //

        private static List<Brep> CutFace(BrepFace face, List<Curve> cutters, List<Point3d> centers, double tol)
        {
            if (!face.TryGetPlane(out Plane plane, tol)) return CutCurved(face, cutters, centers, tol);
            return CutPlanar(face, cutters, tol) ?? CutCurved(face, cutters, centers, tol);
        }

        /// <summary>
        /// Rebuilds a planar face from all its loops plus the hole outlines; CreatePlanarBreps
        /// treats closed curves nested in another as holes. Returns null when nothing valid comes
        /// out, so CutFace can try splitting.
        /// </summary>
        private static List<Brep> CutPlanar(BrepFace face, List<Curve> cutters, double tol)
        {
            List<Curve> all = LoopCurves(face);
            if (all.Count == 0) return null;
            all.AddRange(cutters);

            Brep[] r = Brep.CreatePlanarBreps(all, tol);
            if (r == null || r.Length == 0) return null;

            Vector3d target = FaceNormal(face);
            List<Brep> list = new List<Brep>();
            foreach (Brep nb in r)
            {
                if (nb == null || !nb.IsValid) continue;
                if (nb.Faces.Count > 0)
                {
                    Vector3d fn = FaceNormal(nb.Faces[0]);
                    // New planar Breps may face either way, so any whose normal is opposite to the
                    // original face is flipped to keep the joined object facing one way.
                    if (fn.IsValid && target.IsValid && fn * target < 0) nb.Flip();
                }
                list.Add(nb);
            }
            return list.Count > 0 ? list : null;
        }

        /// <summary>
        /// The normal at the middle of the surface domain, reversed when the face is reversed
        /// against its surface, so it matches the face as used in the Brep.
        /// </summary>
        private static Vector3d FaceNormal(BrepFace f)
        {
            Vector3d n = f.NormalAt(f.Domain(0).Mid, f.Domain(1).Mid);
            if (f.OrientationIsReversed) n = -n;
            return n;
        }

        /// <summary>曲面裁剪：Split 后去掉含孔心的小片（孔片），其余保留</summary>
        private static List<Brep> CutCurved(BrepFace face, List<Curve> cutters, List<Point3d> centers, double tol)
        {
            Brep splitb = face.Split(cutters, tol);
            // A split that gives one face or less means the outlines did not cut, so null lets
            // Execute keep the face.
            if (splitb == null || splitb.Faces.Count <= 1) return null;

            double maxD = 0;
            foreach (Curve c in cutters) { BoundingBox b = c.GetBoundingBox(true); if (b.IsValid) maxD = Math.Max(maxD, b.Diagonal.Length); }
            if (maxD <= 0) return null;

            List<Brep> kept = new List<Brep>();
            int removed = 0;
            foreach (BrepFace nf in splitb.Faces)
            {
                BoundingBox fb = nf.GetBoundingBox(true);
                bool isHole = false;
                // The size test stops a large remaining piece from being dropped just because a
                // hole centre projects into it.
                if (fb.IsValid && fb.Diagonal.Length <= maxD * 1.6)
                {
                    Point3d mid = fb.Center;
                    foreach (Point3d cp in centers)
                    {
                        // Centres farther than the largest outline's diagonal from the piece's box
                        // centre cannot be inside it and are skipped.
                        if (cp.DistanceTo(mid) > maxD) continue;
                        if (nf.ClosestPoint(cp, out double u, out double v) && nf.IsPointOnFace(u, v) == PointFaceRelation.Interior) { isHole = true; break; }
                    }
                }
                if (isHole) { removed++; continue; }
                Brep one = nf.DuplicateFace(false);
                if (one != null) kept.Add(one);
            }
            // If no piece was removed, no hole was actually made, so null is returned instead of a
            // copy of the whole face.
            if (removed == 0 || kept.Count == 0) return null;
            return kept;
        }

        // =============================================================== //
        //  工具
        // =============================================================== //

        private static Brep AsBrep(GeometryBase geo)
        {
            if (!(geo is Brep b))
            {
                if (geo is Extrusion e) b = e.ToBrep();
                else if (geo is Surface s0) b = Brep.CreateFromSurface(s0);
                else return null;
            }
            return b;
        }

        /// <summary>
        /// Whole-object picks, or targets without face picks, use every face; otherwise only the
        /// picked indexes that exist.
        /// </summary>
        private static IEnumerable<int> FaceIndices(Brep brep, Target t)
        {
            if (t.AllFaces || t.FaceIdx.Count == 0) return Enumerable.Range(0, brep.Faces.Count);
            return t.FaceIdx.Where(i => i >= 0 && i < brep.Faces.Count);
        }

        // =============================================================== //
        //  参数保存与上次设置（RhinoPointPunchConfig.txt，逐行；新增项写在尾部）
        // =============================================================== //

        private static string CfgPath => Acute.Cmd._AcuteIni.AcuteIni.PathOf("RhinoPointPunchConfig.txt", null, null);

        /// <summary>
        /// Reads the settings one line per field in a fixed order that must match SaveCfg; new
        /// fields go at the end so an older, shorter file still loads. Missing or unparsable lines
        /// keep the defaults, and any exception leaves the values read so far.
        /// </summary>
        private static Opt LoadCfg()
        {
            Opt o = new Opt();
            try
            {
                if (!File.Exists(CfgPath)) return o;
                string[] ln = File.ReadAllLines(CfgPath);
                int i = 0;
                // i is shared by both readers and advances even when a line fails to parse, so one
                // bad line does not shift the fields after it.
                Func<double, double> d = (double def) => { if (i < ln.Length && double.TryParse(ln[i++], out double x)) return x; return def; };
                Func<int, int> n = (int def) => { if (i < ln.Length && int.TryParse(ln[i++], out int x)) return x; return def; };
                o.Shape    = n(o.Shape);
                o.HoleDia  = d(o.HoleDia);
                o.SlotLen  = d(o.SlotLen);
                o.HoleAngle= d(o.HoleAngle);
                o.AlignMode= n(o.AlignMode);
                o.Margin   = d(o.Margin);
                o.CutSurface = n(o.CutSurface ? 1 : 0) != 0;
                o.KeepCurves = n(o.KeepCurves ? 1 : 0) != 0;
                o.DeleteSource = n(o.DeleteSource ? 1 : 0) != 0;
                o.CreateGroup  = n(o.CreateGroup ? 1 : 0) != 0;
                o.SelectAfter  = n(o.SelectAfter ? 1 : 0) != 0;
                o.PickMode     = n(o.PickMode);
                o.DeleteGuides = n(o.DeleteGuides ? 1 : 0) != 0;
                o.Dia2         = d(o.Dia2);
                o.CenterDist   = d(o.CenterDist);
                o.FlipKeyhole  = n(o.FlipKeyhole ? 1 : 0) != 0;
                o.Through      = n(o.Through);
                o.RoundLen     = d(o.RoundLen);
                o.LineAngle    = d(o.LineAngle);
            }
            catch { }
            // Values that are zero, negative or out of range are replaced by the defaults, the
            // same limits FromIO applies to dialog values.
            if (o.HoleDia <= 0) o.HoleDia = 8;
            if (o.Dia2 <= 0) o.Dia2 = 4;
            if (o.SlotLen <= 0) o.SlotLen = 20;
            if (o.CenterDist <= 0) o.CenterDist = 10;
            if (o.Margin < 0) o.Margin = 0;
            if (o.Shape < 0 || o.Shape > 3) o.Shape = 0;
            if (o.AlignMode < 0 || o.AlignMode > 1) o.AlignMode = 0;
            if (o.PickMode < 0 || o.PickMode > 1) o.PickMode = 0;
            if (o.Through < 0 || o.Through > 2) o.Through = 0;
            if (o.RoundLen < 0) o.RoundLen = 0;
            return o;
        }

        private static void SaveCfg(Opt o)
        {
            try
            {
                // Writes 19 lines in LoadCfg's read order; both sides use the current culture's
                // number format, and write errors are ignored.
                File.WriteAllLines(CfgPath, new[]
                {
                    o.Shape.ToString(), o.HoleDia.ToString(), o.SlotLen.ToString(), o.HoleAngle.ToString(), o.AlignMode.ToString(),
                    o.Margin.ToString(), (o.CutSurface?1:0).ToString(), (o.KeepCurves?1:0).ToString(), (o.DeleteSource?1:0).ToString(),
                    (o.CreateGroup?1:0).ToString(), (o.SelectAfter?1:0).ToString(), o.PickMode.ToString(), (o.DeleteGuides ? 1 : 0).ToString(),
                    o.Dia2.ToString(), o.CenterDist.ToString(), (o.FlipKeyhole ? 1 : 0).ToString(),
                    o.Through.ToString(), o.RoundLen.ToString(), o.LineAngle.ToString()
                });
            }
            catch { }
        }

        // =============================================================== //
        //  参数转换（对话框只认这个 IO 结构，不认 Opt）
        // =============================================================== //

        private static PointPunchNative.PointPunchIO ToIO(Opt o)
        {
            // Copies settings into the dialog structure; faceCount and multiFace are left 0 here
            // and set by Run.
            return new PointPunchNative.PointPunchIO
            {
                holeDia = o.HoleDia, dia2 = o.Dia2, slotLen = o.SlotLen,
                roundLen = o.RoundLen, centerDist = o.CenterDist, holeAngle = o.HoleAngle, lineAngle = o.LineAngle,
                margin = o.Margin, shape = o.Shape, pickMode = o.PickMode, alignMode = o.AlignMode,
                flipKeyhole = o.FlipKeyhole ? 1 : 0, through = o.Through, faceCount = 0, multiFace = 0,
                cutSurface = o.CutSurface ? 1 : 0, keepCurves = o.KeepCurves ? 1 : 0, deleteSource = o.DeleteSource ? 1 : 0,
                deleteGuides = o.DeleteGuides ? 1 : 0, createGroup = o.CreateGroup ? 1 : 0, selectCreated = o.SelectAfter ? 1 : 0
            };
        }

        private static Opt FromIO(PointPunchNative.PointPunchIO io)
        {
            // Reads the dialog result back, clamping codes into range and replacing non-positive
            // sizes with the same defaults LoadCfg uses; angles pass through unclamped.
            return new Opt
            {
                Shape = Math.Min(3, Math.Max(0, io.shape)), PickMode = Math.Min(1, Math.Max(0, io.pickMode)),
                HoleDia = io.holeDia > 0 ? io.holeDia : 8, Dia2 = io.dia2 > 0 ? io.dia2 : 4,
                SlotLen = io.slotLen > 0 ? io.slotLen : 20, RoundLen = Math.Max(0, io.roundLen),
                CenterDist = io.centerDist > 0 ? io.centerDist : 10,
                HoleAngle = io.holeAngle, LineAngle = io.lineAngle,
                AlignMode = Math.Min(1, Math.Max(0, io.alignMode)), FlipKeyhole = io.flipKeyhole != 0,
                Through = Math.Min(2, Math.Max(0, io.through)), Margin = Math.Max(0, io.margin),
                CutSurface = io.cutSurface != 0, KeepCurves = io.keepCurves != 0,
                DeleteSource = io.deleteSource != 0, DeleteGuides = io.deleteGuides != 0,
                CreateGroup = io.createGroup != 0, SelectAfter = io.selectCreated != 0
            };
        }

        // =============================================================== //
        //  参数
        // =============================================================== //

        public class Opt
        {
            public int Shape = kCircle;                 // 0 圆 / 1 方 / 2 腰孔 / 3 锁眼孔
            public double HoleDia = 8;                  // 圆孔径 / 方孔边长 / 腰孔宽 / 锁眼大头直径
            public double Dia2 = 4;                     // 锁眼孔小头直径
            public double SlotLen = 20;                 // 腰孔长度（必须 > 孔宽才是腰孔，否则就是个圆孔）
            public int PickMode = 0;                    // 0 = 逐点 / 1 = 选线
            public double RoundLen = 0;                 // 圆孔总长：大于孔径时拉成长圆孔
            public double CenterDist = 10;              // 锁眼孔两个圆心的距离
            public double HoleAngle = 0;                // 非圆孔绕孔心转的角度（度）
            public double LineAngle = 0;                // 选线腰孔相对线的转角（0=顺线）
            public int AlignMode = 0;                   // 孔的 X 方向：0 随面 / 1 随工作平面
            public bool FlipKeyhole = false;            // 锁眼：线指的是孔槽方向还是反方向
            public int Through = 0;                     // 打穿：0 不打穿 / 1 有几层穿几层 / 2 只穿到下一层
            public double Margin = 0;                   // 孔边到面边界的净距（0 = 贴边）
            /// <summary>
            /// CutSurface rebuilds the hit objects with holes; KeepCurves adds the hole outlines as
            /// curves. Execute does nothing if both are off.
            /// </summary>
            public bool CutSurface = true;
            /// <summary>
            /// DeleteSource removes the original only after a cut succeeded; DeleteGuides removes
            /// picked lines only in line mode.
            /// </summary>
            public bool DeleteSource = true;
            public bool KeepCurves = false;
            public bool DeleteGuides = false;
            public bool CreateGroup = true;
            public bool SelectAfter = true;
        }

        /// <summary>
        /// One selected object: a private duplicate of its Brep plus which faces were picked.
        /// </summary>
        private class Target
        {
            public Guid Id;
            public Brep Brep;
            public bool AllFaces;          // 整个对象都点了
            public HashSet<int> FaceIdx = new HashSet<int>();
        }

        /// <summary>
        /// One face of one target, with its position in the target and lazily cached data: planar
        /// frame, bounding box, loop curves and loop boxes.
        /// </summary>
        private class FaceInfo
        {
            public int TargetIdx;
            public int FaceIdx;
            public BrepFace Face;

            private bool _framed;
            public bool Planar;
            public Plane Frame;

            /// <summary>
            /// Runs once per face. Planar and Frame keep their defaults on a curved face; on a
            /// planar face Frame is the minimum-rectangle frame, or the plain face plane if that
            /// fails.
            /// </summary>
            public void EnsureFrame(double tol)
            {
                if (_framed) return;
                _framed = true;
                if (!Face.TryGetPlane(out Plane pl, tol)) return;
                Planar = true;
                Plane? fr = PlanarFrame(Face, pl);
                Frame = fr.HasValue ? fr.Value : pl;
            }

            private List<Curve> _loops;
            private List<BoundingBox> _boxes;

            /// <summary>
            /// Face box enlarged by 1e-3 and cached on first use; RayHits uses it to skip faces
            /// quickly.
            /// </summary>
            public BoundingBox Box
            {
                get
                {
                    if (!_boxed) { _boxed = true; _box = Face.GetBoundingBox(false); if (_box.IsValid) _box.Inflate(1e-3); }
                    return _box;
                }
            }

            /// <summary>
            /// Loops and Boxes are built together, so Boxes[i] is always the box of Loops[i].
            /// </summary>
            public List<Curve> Loops { get { EnsureLoops(); return _loops; } }
            public List<BoundingBox> Boxes { get { EnsureLoops(); return _boxes; } }

            private void EnsureLoops()
            {
                if (_loops != null) return;
                _loops = PointPunchEngine.LoopCurves(Face);
                _boxes = _loops.Select(c => c.GetBoundingBox(true)).ToList();
            }
            private bool _boxed;
            private BoundingBox _box;
        }

        /// <summary>
        /// One hole outline to cut into one face, with its centre for telling hole pieces apart
        /// after a split.
        /// </summary>
        private class Hole
        {
            public int FaceKey;
            public Curve Cutter;            // 孔轮廓
            public Point3d Center;
            public Plane Frame;
            public Guid GuideId = Guid.Empty;     // 选线来的孔，记一下线 Id，开孔时才能删
            public object Batch;                  // 同一次放下的孔（含打穿孔）共用一个，撤销时一起退
        }

        /// <summary>
        /// State shared by one run: the targets, the flat face list and pickable map built by
        /// BuildCtx, the options set by the caller, and counters PlaceHole fills for ReportThrough.
        /// </summary>
        private class Ctx
        {
            public RhinoDoc Doc;
            public List<Target> Targets;
            public List<FaceInfo> Faces;
            /// <summary>
            /// Packed key from FaceKey to a position in Faces.
            /// </summary>
            public Dictionary<long, int> KeyOf;
            public List<int> Pickable;       // Probe 里第 N 张面 = Faces[Pickable[N]]
            public Brep Probe;
            public Opt Opt;
            public double Tol;
            public bool MultiFace;
            public BoundingBox AllBox;
            public int ThroughMade;          // 打穿时背后/内部共开了多少个孔
            public int ThroughSkip;          // 打穿时某一层放不下、跳过的次数
            public int Behind;               // 不打穿时背后还有选中面的孔数
            public int BehindOther;          // 其中背后是选中的别的对象（另一层板）的孔数
            public string ThroughWhy;        // 第一次某层放不下的原因
        }
    }
}
