/*
 * Drives the split-object command from its panel. Action 1 picks closed outlines and builds a
 * session of strips, each an outer ring plus the rings directly inside it, in a fitted local
 * plane. It then writes an automatic cut plan to a temp file for the preview. Action 2 plans
 * again, and action 3 applies the cuts the panel holds: cut paths, planar-brep cutting, numbering,
 * labels, followers and removal of old part numbers. The static session links these calls, so a
 * pick must come first, and a successful apply clears the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RhinoDrawing = System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.SplitObject
{
    /// <summary>
    /// Split object: pick closed outlines (material) with their inner outlines (holes), cut them into
    /// pieces small enough to fit a sheet (or into a set count), number the pieces
    /// "prefix + number + suffix" and leave every piece as real closed curves, grouped with its
    /// labels and the objects lying inside it.
    /// </summary>
    public static class SoEngine
    {
        // The default number font. Used when io.numFont is blank.
        public const string kDefaultFont = "SLF-RHN Architect";

        /// <summary>One cut's job: the cut endpoints, the label anchor, the strip it belongs to,
        /// its sequential number and its cut path.</summary>
        class Job
        {
            /// <summary>
            /// P and Q are cut endpoints in session local 2D space. Strip stays -1 until the job is
            /// tied to a strip. Num is filled by the numbering pass in Apply.
            /// </summary>
            public Point2d P, Q, Anchor; public int Strip = -1, Num;
            /// <summary>
            /// Set for cuts drawn by hand in the preview rather than planned on ring positions.
            /// Their ends are trimmed only where they land near a boundary.
            /// </summary>
            public bool FreeCut;
            /// <summary>
            /// Polyline from SoTenon.BuildCutPath, in local coordinates. Apply lifts it to Z = 0
            /// before cutting.
            /// </summary>
            public List<Point2d> Path;
        }

        /// <summary>
        /// Kept across Handle calls and tied to one document through its runtime serial number (see
        /// SessionAlive). Pick replaces it only when a new build succeeds.
        /// </summary>
        static SoSession s_session;        // the live source list + preview/pick session

        /// <summary>
        /// Passed by Pick into BuildSession, where Reclassify turns it into a hole limit through
        /// SoGeom.PinLimit.
        /// </summary>
        const double kMinSize = 50.0;      // size that decides the small-hole limit

        /// <summary>
        /// These keys connect to objects made by other tools. PartMarks reads kSheetMarkKey,
        /// PartNoOf and PartNoObjects read kPartNoKey, and objects carrying kPartMarkKey are never
        /// taken as material.
        /// </summary>
        const string kSheetMarkKey = "AcuteSheetMark"; // user-text key marking a sheet-code stamp
        const string kPartNoKey = "AcutePartNo";       // user-text key a part number is stored under
        const string kPartMarkKey = "AcutePartMark";   // user-text key of a drawn part-number mark

        /// <summary>
        /// File the source list and the planned cuts are written to for the preview.
        /// </summary>
        public static string DataPath
        {
            // The path is fixed, so each WriteData replaces the previous plan, and ClearSession
            // removes it.
            get { return Path.Combine(Path.GetTempPath(), "acute_rhino_split_data.json"); }
        }

        // ------------------------------------------------------------------
        // session

        public static bool SessionAlive(RhinoDoc doc)
        {
            // All three must hold: a session exists, it was built for this same document, and it
            // has at least one strip. After switching documents the panel asks for a new pick.
            return s_session != null && s_session.DocSerial == doc.RuntimeSerialNumber
                && s_session.Strips.Count > 0;
        }

        /// <summary>
        /// Drops the session and deletes the preview file. A delete failure is ignored, for example
        /// when the file was never written.
        /// </summary>
        public static void ClearSession()
        {
            s_session = null;
            try { File.Delete(DataPath); } catch { }
        }

        // ------------------------------------------------------------------
        // data for the preview + manual splitting

        static void WriteData(SoSession ss, List<List<SoCut>> cuts, List<Tuple<Point2d, Point2d>> free)
        {
            // Written as UTF-8 without a byte-order mark. Any write error is swallowed, so the
            // preview keeps whatever the file held before.
            try { File.WriteAllText(DataPath, SoGeom.ToJson(ss.Strips, cuts, free), new UTF8Encoding(false)); } catch { }
        }

        static string ModeText(SplitObjNative.SplitObjIO io)
        {
            // splitMode 1 is count mode and shows at least 2 pieces, so a splitCount of 0 or 1
            // still reads 2. Every other mode is shown as sheet mode.
            return io.splitMode == 1
                ? "数量(每个图形切 " + Math.Max(2, io.splitCount) + " 块)"
                : SheetText(io);
        }

        static string SheetText(SplitObjNative.SplitObjIO io)
        {
            // Invariant culture keeps a dot decimal with up to two decimals, e.g. 2440×1220. The
            // margin part appears only when the margin is positive.
            return string.Format(CultureInfo.InvariantCulture, "板材 {0:0.##}×{1:0.##}{2}",
                io.sheetLen, io.sheetWid, io.margin > 0 ? string.Format(CultureInfo.InvariantCulture, "(留边 {0:0.##})", io.margin) : "");
        }

        /// <summary>
        /// Actions from the panel: 1 picks, 2 plans again automatically, 3 applies. Any other value
        /// does nothing.
        /// </summary>
        public static void Handle(RhinoDoc doc, int action, SplitObjNative.SplitObjIO io)
        {
            switch (action)
            {
                case 1: Pick(doc, io); break;
                case 2:
                {
                    if (!SessionAlive(doc))
                    {
                        SoPanel.Status("请先点「获取图形」。", true);
                        break;
                    }
                    // AutoSplit fills `reason` with free cut segments beside the per-strip cuts.
                    // Both kinds go to the preview file and both count in the reported total.
                    List<Tuple<Point2d, Point2d>> reason = new List<Tuple<Point2d, Point2d>>(); string why;
                    List<List<SoCut>> plan = SoGeom.AutoSplit(s_session.Strips, io, reason, out why);
                    WriteData(s_session, plan, reason);
                    SoPanel.Status(string.Format("自动分割：按{0}，{1} 个图形排了 {2} 刀({3})。",
                        ModeText(io), s_session.Strips.Count, plan.Sum(c => c.Count) + reason.Count, why), false);
                    break;
                }
                case 3:
                {
                    if (!SessionAlive(doc))
                    {
                        SoPanel.Status("请先点「获取图形」。", true);
                        break;
                    }
                    // What gets applied is the cut set the panel holds now, the preview plus any
                    // manual edits, not a freshly computed plan. Apply parses it with
                    // SoGeom.ParseSplits.
                    string plans = SoPanel.Splits();
                    SoResult r;
                    // The whole apply is one undo step. The record is closed in finally, so an
                    // exception inside Apply still ends it, and the exception becomes an error
                    // result instead of leaving the command. A zero serial means no record was
                    // opened, so nothing is ended.
                    uint undo = doc.BeginUndoRecord("分割对象");
                    try { r = Apply(doc, s_session, plans, io); }
                    catch (Exception ex) { r = new SoResult { Error = "分割异常：" + ex.Message }; }
                    finally { if (undo > 0) doc.EndUndoRecord(undo); }
                    doc.Views.Redraw();
                    // On error the session is kept, so the user can change the cuts and apply
                    // again without picking.
                    if (r.Error != null) { SoPanel.Status(r.Error, true); RhinoApp.WriteLine("分割对象：" + r.Error); SoLog.Write("  出错: " + r.Error); SoLog.Mirror(); break; }
                    // Placeholder order differs from argument order: {5} (followers) and {6}
                    // (deleted part numbers) sit mid-sentence, and {4} (the sheet-fit summary)
                    // comes last. In count mode the fit summary is empty.
                    var msg = string.Format(
                        "已分割：{0} 刀，切出 {1} 块，编号 {2} 个{5}{3}{6}。{4}",
                        r.Cuts, r.Pieces, r.Labels,
                        r.Unsplit > 0 ? string.Format("；有 {0} 个图形没切开(环形至少要两刀落在同一个孔上)，原样保留", r.Unsplit) : "",
                        io.splitMode == 1 ? "" : (r.Oversize > 0 ? string.Format("★有 {0} 块放不进{1}，需要再补刀。", r.Oversize, SheetText(io)) : string.Format("每块都放得进{0}。", SheetText(io))),
                        r.Followed > 0 ? string.Format("，{0} 个里面的对象跟着块走", r.Followed) : "",
                        r.PartNoDeleted > 0 ? string.Format("，删了原件号 {0} 个", r.PartNoDeleted) : "");
                    RhinoApp.WriteLine("分割对象：" + msg);
                    SoLog.Write("  结果: " + msg); SoLog.Mirror();
                    // The sources may now be deleted or cut, so the session is dropped and further
                    // splitting needs a new pick.
                    ClearSession();
                    SoPanel.Status(msg + " 要继续切请重新「获取图形」。", false);
                    break;
                }
            }
        }

        // ------------------------------------------------------------------
        // picking

        public static int SplitLayerIndex(RhinoDoc doc, string name)
        {
            // Returns -1 when no layer is named, the layer index when one matches, and -2 when a
            // name was given but no live layer matches. Pick treats -1 and -2 differently.
            name = (name ?? "").Trim();
            if (name.Length == 0) return -1;
            int ix = -1;
            // Any exception from the full-path lookup is ignored. The result is range-checked and
            // the deleted-layer check still applies, with the scan below as the fallback.
            try { ix = doc.Layers.FindByFullPath(name, -1); } catch { }
            if (ix >= 0 && ix < doc.Layers.Count && !doc.Layers[ix].IsDeleted) return ix;
            for (int li = 0; li < doc.Layers.Count; li++) // by full path or plain name, first match
            {
                Layer l = doc.Layers[li];
                if (l == null || l.IsDeleted) continue;
                // Case-insensitive on full path or plain name. When several nested layers share a
                // plain name, the first one in table order wins.
                if (string.Equals(l.FullPath, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase))
                    return li;
            }
            return -2; // named but not found
        }

        static void Pick(RhinoDoc doc, SplitObjNative.SplitObjIO io)
        {
            // -2 stops the pick. -1 means closed curves on any layer qualify.
            int lay = SplitLayerIndex(doc, io.splitLayer);
            if (lay == -2) { SoPanel.Status("没有叫「" + io.splitLayer.Trim() + "」的图层(分割图层)。", true); return; }
            string layName = lay >= 0 ? doc.Layers[lay].FullPath : null;
            // A usable object is a closed curve, on the split layer when one is named. Other
            // picked objects still go to BuildSession and may become followers.
            Func<RhinoObject, bool> ok = o => o.Geometry is Curve && ((Curve)o.Geometry).IsClosed
                && (lay < 0 || o.Attributes.LayerIndex == lay);
            // A pre-selection is used as it is. The prompt appears only when no pre-selected
            // object is usable.
            List<RhinoObject> objs = doc.Objects.GetSelectedObjects(false, false).Where(o => o != null && !o.IsDeleted).ToList();
            if (!objs.Any(ok))
            {
                // No usable pre-selection: ask for the objects.
                GetObject go = new GetObject();
                go.SetCommandPrompt(lay >= 0
                    ? "选择要分割的图形(只有「" + layName + "」图层上的闭合线会被切，其它图层的跟着块走)；回车 = 取「" + layName + "」图层上的全部图形"
                    : "选择要分割的图形(围边选外圈和内圈；里面的孔、线、文字一起框选进来会跟着块走)");
                go.SubObjectSelect = false;
                go.GroupSelect = true;
                // With a split layer named, Enter takes the whole layer.
                go.AcceptNothing(lay >= 0);
                // At least one object, with no upper limit. With AcceptNothing on, Enter returns
                // Nothing, and then every selectable, unlocked, visible object on the split layer
                // is taken.
                GetResult gr = go.GetMultiple(1, 0);
                if (gr == GetResult.Nothing && lay >= 0)
                {
                    ObjectEnumeratorSettings es = new ObjectEnumeratorSettings
                    {
                        NormalObjects = true, LockedObjects = false, HiddenObjects = false,
                        DeletedObjects = false, IncludeLights = false, IncludeGrips = false,
                        LayerIndexFilter = lay,
                    };
                    // Only objects the user could select are kept. Locked and hidden objects are
                    // already excluded by the settings above.
                    objs = doc.Objects.GetObjectList(es).Where(o => o != null && o.IsSelectable(true, false, false, false)).ToList();
                }
                else if (gr != GetResult.Object)
                {
                    SoPanel.Status("没有选图形。", true);
                    return;
                }
                else objs = go.Objects().Select(r => r.Object()).Where(o => o != null).Distinct().ToList();
            }
            // Checked again after the prompt, because the user may have picked only objects from
            // other layers, or the split layer may hold no closed curve.
            if (lay >= 0 && !objs.Any(ok))
            {
                SoPanel.Status("选中的图形里没有「" + layName + "」图层(分割图层)上的闭合线。", true);
                return;
            }

            string note;
            // The small-hole size is the fixed kMinSize, not a panel setting.
            SoSession ss = BuildSession(doc, objs, kMinSize, out note, lay);
            if (ss == null)
            {
                // A failed build also drops any older session, so action 2 or 3 cannot run on
                // outlines the user no longer means.
                ClearSession();
                SoPanel.Status(note, true);
                RhinoApp.WriteLine("分割对象：" + note);
                return;
            }
            s_session = ss;

            // The preview shows what 自动分割 would do.
            List<Tuple<Point2d, Point2d>> reason = new List<Tuple<Point2d, Point2d>>(); string why;
            // The plan is made right away, so the preview shows cuts without pressing auto split.
            List<List<SoCut>> plan = SoGeom.AutoSplit(ss.Strips, io, reason, out why);
            WriteData(ss, plan, reason);

            // {8} (split layer) follows the count directly. {7} appends the note only when
            // BuildSession returned one.
            string msg = string.Format("已获取 {0} 个图形{8}(内孔 {1} 个，其中小孔 {2} 个{3})，按{4}自动排了 {5} 刀({6})。{7}",
                ss.Strips.Count, ss.Strips.Sum(s => s.Inner.Count), ss.Strips.Sum(s => s.Pins.Count),
                ss.Followers.Count > 0 ? string.Format("；跟随对象 {0} 个{1}", ss.Followers.Count,
                    ss.AutoFollowers > 0 ? "，其中 " + ss.AutoFollowers + " 个是图形里面没选的" : "") : "",
                ModeText(io), plan.Sum(c => c.Count) + reason.Count, why, string.IsNullOrEmpty(note) ? "" : note,
                layName != null ? "(分割图层「" + layName + "」)" : "");
            SoPanel.Status(msg, false);
            RhinoApp.WriteLine("分割对象：" + msg);

            SoLog.Write("---- 获取图形: " + msg);
            // Logs at most the first 30 strips, each with its outer source's layer and stored part
            // number.
            for (int pk = 0; pk < ss.Strips.Count && pk < 30; pk++)
            {
                RhinoObject so = doc.Objects.FindId(ss.Strips[pk].Outer.SrcId);
                SoLog.Write(string.Format("  图形 #{0}: 外圈图层={1} 件号字串={2} 内孔 {3}(小孔 {4})", pk,
                    so == null ? "?" : doc.Layers[so.Attributes.LayerIndex].FullPath,
                    so == null ? "" : (so.Attributes.GetUserString(kPartNoKey) ?? "(无)"),
                    ss.Strips[pk].Inner.Count, ss.Strips[pk].Pins.Count));
            }
            SoLog.Mirror();
        }

        static void Reclassify(SoSession ss, double minSize)
        {
            // Every strip gets the same limit. SoStrip.Classify fills the Pins and Holes that
            // follower and part-number checks use later.
            double pinLimit = SoGeom.PinLimit(minSize);
            foreach (var s in ss.Strips) s.Classify(pinLimit);
        }

        // ------------------------------------------------------------------
        // computing & applying

        /// <summary>Return the curve as is if it already lies in the XY plane at Z = 0 (its bounding
        /// box says so), else project it down to Z = 0 on a NEW curve.</summary>
        static Curve FlattenLocal(Curve c)
        {
            // The Z test is exact, so only a curve whose box lies precisely at Z = 0 is returned
            // unchanged. Anything else is projected.
            BoundingBox b = c.GetBoundingBox(false);
            if (b.IsValid && b.Min.Z == 0 && b.Max.Z == 0)
                return c;
            // A duplicate is tried first, then a NURBS copy. If neither gives a valid closed
            // curve, the input comes back unflattened.
            Transform flat = Transform.PlanarProjection(Plane.WorldXY);
            Curve q = c.DuplicateCurve();
            if (q.Transform(flat) && q.IsValid && q.IsClosed) return q;
            NurbsCurve nc = c.ToNurbsCurve();
            if (nc != null && nc.Transform(flat) && nc.IsValid && nc.IsClosed) return nc;
            return c;
        }

        static SoRing MakeRing(Curve c, Guid id, double tol)
        {
            Polyline poly;
            if (!c.TryGetPolyline(out poly))
            {
                // No segment counts are forced. The angle limit is 4 degrees and the tolerance is
                // max(10·tol, 0.02); e.g. tol 0.001 gives 0.02.
                PolylineCurve pc = c.ToPolyline(0, 0, Rhino.RhinoMath.ToRadians(4), 0, 0,
                    Math.Max(tol * 10, 0.02), 0, 0, true);
                if (pc == null || !pc.TryGetPolyline(out poly)) return null;
            }
            SoRing r = new SoRing { Src = c, SrcId = id };
            foreach (Point3d pt in poly)
            {
                // Coordinates are rounded to 3 decimals, and a point within 1e-6 of the previous
                // one is dropped, so repeated vertices never reach the ring.
                Point2d p = new Point2d(Math.Round(pt.X, 3), Math.Round(pt.Y, 3));
                if (r.Pts.Count > 0 && r.Pts[r.Pts.Count - 1].DistanceTo(p) < 1e-6) continue;
                r.Pts.Add(p);
            }
            // The closing point is removed, so each vertex is stored once. Fewer than 3 distinct
            // points, or a perimeter of 1 or less after Build, gives null, and BuildSession then
            // treats the source as a follower.
            if (r.Pts.Count > 1 && r.Pts[0].DistanceTo(r.Pts[r.Pts.Count - 1]) < 1e-6) r.Pts.RemoveAt(r.Pts.Count - 1);
            if (r.Pts.Count < 3) return null;
            r.Build();
            if (r.Perim <= 1.0) return null;
            return r;
        }

        public static SoSession BuildSession(RhinoDoc doc, List<RhinoObject> objs, double minSize, out string note, int splitLayer = -1)
        {
            note = null;
            // The document tolerance is floored at 1e-6, so the thresholds derived from it never
            // become zero.
            double tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-6);

            List<Tuple<Curve, Guid>> cs = new List<Tuple<Curve, Guid>>();
            List<RhinoObject> extra = new List<RhinoObject>();
            foreach (RhinoObject o in objs)
            {
                Curve c = o.Geometry as Curve;
                // A part-mark user text always marks an object. The mark-layer test applies only
                // when no split layer is named, so on a named split layer a closed curve on a mark
                // layer can still be material.
                bool isMark = !string.IsNullOrEmpty(o.Attributes.GetUserString(kPartMarkKey))
                              || (splitLayer < 0 && IsMarkLayer(doc, o.Attributes.LayerIndex));
                // Curves are duplicated because they are moved into local space below. The
                // document objects are not changed.
                if (c != null && c.IsClosed && !isMark && (splitLayer < 0 || o.Attributes.LayerIndex == splitLayer))
                    cs.Add(Tuple.Create(c.DuplicateCurve(), o.Id));
                else
                    extra.Add(o);                       // 文字/线 — 跟着图形块走 (with a layer named, 分割图层以外的线一律如此)
            }
            if (cs.Count == 0)
            {
                note = "选中的线里没有闭合轮廓。分割对象需要闭合的线(围边 = 外圈 + 内圈)。";
                return null;
            }

            // ---- plane ---------------------------------------------------------------
            List<Point3d> all = new List<Point3d>();
            foreach (var t in cs)
            {
                NurbsCurve nc = t.Item1.ToNurbsCurve();
                if (nc != null) foreach (ControlPoint cp in nc.Points) all.Add(cp.Location);
                // Control points plus the start point represent each curve for the flatness test
                // and the plane fit.
                all.Add(t.Item1.PointAtStart);
            }
            double zmin = all.Min(p => p.Z), zmax = all.Max(p => p.Z);
            Plane plane;
            // If all Z values lie within 10·tol, the plane is horizontal at the mid height with
            // world X and Y axes, and no fit is needed.
            if (zmax - zmin <= tol * 10) plane = new Plane(new Point3d(0, 0, (zmin + zmax) / 2), Vector3d.XAxis, Vector3d.YAxis);
            else
            {
                Plane fit; double stdev;
                // A failed fit, or a standard deviation above 10·tol, rejects the whole selection
                // as not coplanar.
                if (Plane.FitPlaneToPoints(all, out fit, out stdev) != PlaneFitResult.Success || stdev > tol * 10)
                { note = "选中的轮廓不在同一个平面里，没法分割。"; return null; }
                Vector3d nrm = fit.Normal;
                // Z × normal is a horizontal direction inside the fitted plane. When the normal is
                // parallel to Z the cross product is zero and world X is used instead.
                Vector3d xr = Vector3d.CrossProduct(Vector3d.ZAxis, nrm);
                if (!xr.Unitize()) xr = Vector3d.XAxis;
                // Axis signs are normalised so the same outlines always give the same frame: x
                // points toward +X (or +Y when its X is zero), and y never points down.
                if (xr.X < -1e-9 || (Math.Abs(xr.X) <= 1e-9 && xr.Y < 0)) xr = -xr;
                Vector3d yr = Vector3d.CrossProduct(nrm, xr);
                if (yr.Z < 0) yr = -yr;
                plane = new Plane(fit.Origin, xr, yr);
            }

            SoSession ss = new SoSession { DocSerial = doc.RuntimeSerialNumber, Plane = plane, Tol = tol };
            // ToLocal maps the plane onto world XY, so all later 2D work uses local X and Y.
            // ToWorld maps results back when pieces are added.
            ss.ToLocal = Transform.PlaneToPlane(plane, Plane.WorldXY);
            ss.ToWorld = Transform.PlaneToPlane(Plane.WorldXY, plane);

            // ---- rings ----------------------------------------------------------------
            List<SoRing> rings = new List<SoRing>();
            foreach (var t in cs)
            {
                // The duplicate is moved into local space in place. FlattenLocal then removes any
                // Z left over.
                t.Item1.Transform(ss.ToLocal);
                SoRing r = MakeRing(FlattenLocal(t.Item1), t.Item2, tol);
                // A source that gives no ring is kept as an extra object, so it can still follow a
                // piece.
                if (r != null) rings.Add(r); else { RhinoObject o = doc.Objects.FindId(t.Item2); if (o != null) extra.Add(o); }
            }
            if (rings.Count == 0) { note = "选中的轮廓太小或者有问题，取不出来。"; return null; }

            int n = rings.Count;
            int[] depth = new int[n];
            List<int>[] contains = new List<int>[n];
            // A ring's depth is how many other rings contain its first point. Example: plate A, a
            // hole B inside A, an island C inside B gives depths 0, 1 and 2, so A and C become
            // outers and B becomes a hole of A.
            for (int i = 0; i < n; i++)
            {
                contains[i] = new List<int>();
                Point2d probe = rings[i].Pts[0];
                for (int j = 0; j < n; j++)
                    if (j != i && rings[j].Contains(probe)) contains[i].Add(j);
                depth[i] = contains[i].Count;
            }
            for (int i = 0; i < n; i++)
            {
                if (depth[i] % 2 != 0) continue;                     // outer (depth 0, 2, 4, ...)
                SoStrip s = new SoStrip { Outer = rings[i] };
                for (int j = 0; j < n; j++)
                    if (depth[j] == depth[i] + 1 && contains[j].Contains(i)) s.Inner.Add(rings[j]);
                ss.Strips.Add(s);
            }
            Reclassify(ss, minSize);

            // ---- followers ------------------------------------------------------------
            // Texts/lines drawn on the board follow the cut part.
            HashSet<Guid> used = new HashSet<Guid>(rings.Select(r => r.SrcId));
            HashSet<Guid> taken = new HashSet<Guid>();
            foreach (RhinoObject o in extra)
            {
                Point2d rp;
                // Picked extras become followers wherever they lie. At apply time they attach only
                // if their reference point falls in some piece.
                if (used.Contains(o.Id) || taken.Contains(o.Id) || !RefPoint(ss, o, out rp)) continue;
                taken.Add(o.Id);
                ss.Followers.Add(Tuple.Create(o.Id, rp));
            }

            // Unselected objects lying wholly inside an outline's material follow too.
            try
            {
                ObjectEnumeratorSettings es = new ObjectEnumeratorSettings
                {
                    NormalObjects = true, LockedObjects = false, HiddenObjects = false,
                    DeletedObjects = false, IncludeLights = false, IncludeGrips = false,
                };
                foreach (RhinoObject o in doc.Objects.GetObjectList(es))
                {
                    if (o == null || used.Contains(o.Id) || taken.Contains(o.Id) || !o.IsSelectable(true, false, false, false)) continue;
                    BoundingBox bb = o.Geometry.GetBoundingBox(true);
                    if (!bb.IsValid) continue;
                    List<Point3d> corners = bb.GetCorners().Select(q => { Point3d w = q; w.Transform(ss.ToLocal); return w; }).ToList();
                    // Every box corner must lie within max(1, 100·tol) of the local plane, so
                    // objects above or below the board are skipped.
                    if (corners.Any(q => Math.Abs(q.Z) > Math.Max(1, tol * 100))) continue;
                    Point2d rp;
                    if (!RefPoint(ss, o, out rp)) continue;
                    foreach (SoStrip s in ss.Strips)
                    {
                        if (!s.Outer.Contains(rp)) continue;
                        // The reference point must be outside the strip's Holes, and all eight box
                        // corners must be inside the outer ring in XY. The first strip passing
                        // both takes the object.
                        if (s.Holes.Any(h => h.Contains(rp)) || !corners.All(q => s.Outer.Contains(new Point2d(q.X, q.Y)))) continue;
                        taken.Add(o.Id);
                        ss.Followers.Add(Tuple.Create(o.Id, rp));
                        // Counted separately, so the pick message can say how many followers were
                        // not selected by the user.
                        ss.AutoFollowers++;
                        break;
                    }
                }
            }
            catch { }

            return ss;
        }

        /// <summary>Reference point for object <paramref name="o"/> in session local space, for
        /// following decisions. False when it has no geometry extent.</summary>
        static bool RefPoint(SoSession ss, RhinoObject o, out Point2d rp)
        {
            rp = Point2d.Origin;
            Point3d wp;
            Curve curve = o.Geometry as Curve;
            // A curve uses its midpoint by arc length, so a long line is judged at its middle, not
            // its start.
            if (curve != null) wp = curve.PointAtNormalizedLength(0.5);
            else
            {
                TextDot td = o.Geometry as TextDot;
                Point pt = o.Geometry as Point;
                if (td != null) wp = td.Point;
                else if (pt != null) wp = pt.Location;
                else
                {
                    BoundingBox b = o.Geometry.GetBoundingBox(true);
                    if (!b.IsValid) return false;
                    // Any other geometry uses its box centre. Only an invalid box makes the point
                    // unavailable.
                    wp = b.Center;
                }
            }
            // Moved into local space and Z is dropped. Followers are stored in the same 2D
            // coordinates as the rings.
            wp.Transform(ss.ToLocal);
            rp = new Point2d(wp.X, wp.Y);
            return true;
        }

        public static SoResult Apply(RhinoDoc doc, SoSession ss, string splits, SplitObjNative.SplitObjIO io)
        {
            SoResult res = new SoResult();
            double tol = ss.Tol;

            // ---- jobs ------------------------------------------------------------------
            List<Tuple<Point2d, Point2d>> manual = new List<Tuple<Point2d, Point2d>>();
            // One cut list per strip is returned, and free segments from the preview go into
            // `manual`.
            List<List<SoCut>> plans = SoGeom.ParseSplits(splits, ss.Strips.Count, manual);
            List<Job> jobs = new List<Job>();
            for (int i = 0; i < ss.Strips.Count; i++)
                foreach (SoCut k in plans[i])
                {
                    SoStrip s = ss.Strips[i];
                    // Cuts naming a ring index this strip doesn't have are skipped.
                    if (k.aR < 0 || k.aR >= s.RingCount || k.bR < 0 || k.bR >= s.RingCount) continue;
                    // Both ends are snapped onto the real source curves, so the cut reaches the
                    // edge and not just the polyline approximation.
                    Job jb = new Job { P = OnSource(s.Ring(k.aR), s.Pt(k.aR, k.aT)), Q = OnSource(s.Ring(k.bR), s.Pt(k.bR, k.bT)), Strip = i };
                    // Cuts shorter than 0.001 after snapping are dropped.
                    if (jb.P.DistanceTo(jb.Q) < 1e-3) continue;
                    jobs.Add(jb);
                }
            foreach (var m in manual)
            {
                if (m.Item1.DistanceTo(m.Item2) < 1e-3) continue;
                Point2d a = m.Item1, b = m.Item2;
                // A free cut belongs to the first strip whose material holds its midpoint.
                // Example: a line across two plates with its midpoint in the gap between them
                // belongs to neither and is dropped.
                double cx = (a.X + b.X) / 2.0, cy = (a.Y + b.Y) / 2.0;
                Point2d mid = new Point2d(cx, cy);
                int hit = -1;
                for (int i = 0; i < ss.Strips.Count && hit < 0; i++)
                    if (ss.Strips[i].InMaterial(mid)) hit = i;
                if (hit < 0) continue;
                jobs.Add(new Job { P = m.Item1, Q = m.Item2, Strip = hit, FreeCut = true });
            }
            if (jobs.Count == 0) { res.Error = "没有可执行的分割位(预览里左键点边线加分割，Ctrl+左键画切割线)。"; return res; }

            // ---- number order ----------------------------------------------------------
            List<Point2d> mids = jobs.Select(j => new Point2d((j.P.X + j.Q.X) / 2.0, (j.P.Y + j.Q.Y) / 2.0)).ToList();
            List<int> order;
            // Ring order: each job is tagged with the index of its strip among the strips that
            // have jobs. That strip is represented by the centre of its outer ring's box.
            if (io.numOrder == 6) // 环形：板件 0..n-1
            {
                var used = jobs.Select(j => j.Strip).Distinct().ToList();
                var belongs = jobs.Select(j => used.IndexOf(j.Strip)).ToList();
                var boards = used.Select(si =>
                {
                    double x0, y0, x1, y1; ss.Strips[si].Outer.BBox(out x0, out y0, out x1, out y1);
                    return new Point2d((x0 + x1) / 2.0, (y0 + y1) / 2.0);
                }).ToList();
                order = SoOrder.OrderRing(mids, belongs, boards);
            }
            else order = SoOrder.Order(mids, io.numOrder);

            // ---- 编号：有件号的图形，序号按件号各自连续；没件号的用全局序号
            Dictionary<int, string> partNos = new Dictionary<int, string>(); // strip → 件号(图形自带的)
            // Part numbers are looked up only when both numbering and part-number prefixing are
            // on. PartMarks scans the document once for all strips.
            if (io.number != 0 && io.numPartNo != 0)
            {
                var marks = PartMarks(doc);
                foreach (int si in jobs.Select(jb => jb.Strip).Distinct())
                {
                    RhinoObject so = doc.Objects.FindId(ss.Strips[si].Outer.SrcId);
                    Curve outC = so == null ? null : so.Geometry as Curve;
                    string pn = outC == null ? null : PartNoOf(so, outC, marks, ss.Plane, tol);
                    if (pn != null) partNos[si] = pn;
                }
            }
            // Each part number keeps its own counter starting at gBase, and jobs without a part
            // number share globalCtr. Example with startNo 1 and order A, A, none, B: numbers 1,
            // 2, 1, 1.
            var ctr = new Dictionary<string, int>();
            // A negative start number is clamped to 0.
            int gBase = Math.Max(0, io.startNo);
            int globalCtr = gBase;
            for (int k = 0; k < order.Count; k++) // number in the chosen ORDER
            {
                Job jb = jobs[order[k]];
                string pn;
                if (partNos.TryGetValue(jb.Strip, out pn))
                {
                    int c; if (!ctr.TryGetValue(pn, out c)) c = gBase;
                    jb.Num = c; ctr[pn] = c + 1;                      // 有件号：件号 + [间隔符] + [前缀] + 序号 + [后缀]
                }
                else jb.Num = globalCtr++;                            // 没件号：只有 [前缀]+序号+[后缀]
            }

            // ---- cut paths (with the optional tenons on the cut line) ------------------
            int tCount = io.tenon != 0 ? Math.Max(1, io.tenonCount) : 0;
            foreach (Job jb in jobs)
            {
                double len = jb.P.DistanceTo(jb.Q);
                // Ends are trimmed by max(20·tol, min(1, 2% of length)). Example: tol 0.001,
                // length 300 gives 1; length 20 gives 0.4.
                double trim0 = Math.Max(tol * 20, Math.Min(1.0, len * 0.02));
                double trim1 = trim0;
                if (jb.FreeCut)
                {
                    // An end of a hand-drawn cut is trimmed only when it lies within 0.1 of a
                    // ring, so an end drawn inside the material keeps its full length.
                    if (!NearBoundary(ss.Strips[jb.Strip], jb.P)) trim0 = 0;
                    if (!NearBoundary(ss.Strips[jb.Strip], jb.Q)) trim1 = 0;
                }
                Point2d dp = jb.P, dq = jb.Q;
                // If either end is near a ring vertex, the whole cut moves sideways by
                // VertexShift, e.g. 0.01 for tol 0.001, so it doesn't pass exactly through a
                // corner.
                if (AtVertex(ss.Strips[jb.Strip], jb.P, tol) || AtVertex(ss.Strips[jb.Strip], jb.Q, tol))
                {
                    Vector2d ax = new Vector2d(jb.Q.X - jb.P.X, jb.Q.Y - jb.P.Y);
                    if (ax.Unitize())
                    {
                        Vector2d td = new Vector2d(-ax.Y, ax.X) * VertexShift(tol);
                        dp = jb.P + td; dq = jb.Q + td;
                    }
                }
                jb.Path = SoTenon.BuildCutPath(dp, dq, trim0, trim1, tCount, io.tenonStyle, io.tenonDir, io.tenonH);
                // The anchor is computed from the unshifted endpoints and the final path.
                jb.Anchor = SoTenon.LabelAnchor(jb.P, jb.Q, jb.Path);
            }
            res.Cuts = jobs.Count;

            // ---- cut each strip --------------------------------------------------------
            List<SoPiece> pieces = new List<SoPiece>();
            HashSet<int> splitStrips = new HashSet<int>();
            // All cuts of one strip are applied in a single CutStrip call.
            foreach (var grp in jobs.GroupBy(j => j.Strip))
            {
                int si = grp.Key;
                SoStrip s = ss.Strips[si];
                List<Curve> bounds = new List<Curve> { s.Outer.Src };
                bounds.AddRange(s.Inner.Select(h => h.Src));
                // Paths are lifted to Z = 0 in local space. The bounds are the flattened local
                // ring curves stored by MakeRing, so both are in the same space.
                List<Curve> cuts = grp.Select(j => (Curve)new PolylineCurve(j.Path.Select(p => new Point3d(p.X, p.Y, 0)))).ToList();

                List<SoPiece> made = CutStrip(bounds, cuts, tol);
                // A strip giving one piece or none counts as unsplit and contributes nothing. It
                // stays out of splitStrips, so it gets no labels and its sources are not deleted.
                if (made == null || made.Count <= 1) { res.Unsplit++; continue; } // engine couldn't cut it apart
                foreach (SoPiece pc in made) { pc.Strip = si; pieces.Add(pc); }
                splitStrips.Add(si);
            }
            if (pieces.Count == 0) { res.Error = "一刀都没切开。环形(中间是孔)的图形至少要两刀落在同一个孔上；刀口两端要落在边线上。"; return res; }
            res.Pieces = pieces.Count;

            // ---- oversize check ---------------------------------------------------------
            // After trimming by the board's edge margin, the piece must still fit inside the
            // board's inner size. Skip when the board size wasn't requested.
            double usableLong = Math.Max(io.sheetLen, io.sheetWid) - 2.0 * Math.Max(0, io.margin);
            double usableShort = Math.Min(io.sheetLen, io.sheetWid) - 2.0 * Math.Max(0, io.margin);
            if (usableShort > 1.0 && io.splitMode != 1)
                foreach (SoPiece pc in pieces)
                    if (!SoGeom.FitsSheet(OutlinePoints(pc.Outer), usableLong + 0.05, usableShort + 0.05))
                        res.Oversize++;

            // ---- numbers (labels sit with their own piece) -----------------------------
            // Blank font → kDefaultFont.
            string fontName = string.IsNullOrWhiteSpace(io.numFont) ? kDefaultFont : io.numFont.Trim();
            if (io.number != 0)
            {
                foreach (Job jb in jobs)
                {
                    // Labels go only to strips that were actually split. PlaceLabels looks for one
                    // piece on each side of the cut among that strip's pieces.
                    if (!splitStrips.Contains(jb.Strip)) continue;
                    string pn;
                    // Example: part number A12, separator "-", empty prefix and suffix, number 3
                    // gives "A12-3". Without a part number the label is just prefix + number +
                    // suffix.
                    string pre = (partNos.TryGetValue(jb.Strip, out pn) ? pn + io.numPartSep : "")
                               + io.numPrefix
                               + jb.Num.ToString(CultureInfo.InvariantCulture)
                               + io.numSuffix;
                    res.Labels += PlaceLabels(doc, pieces.Where(p => p.Strip == jb.Strip).ToList(), jb, pre, io, fontName, tol);
                }
            }

            // ---- old part numbers, followers, layout, final pieces ---------------------
            HashSet<Guid> pnRemoved = new HashSet<Guid>();   // 原件号对象 ids, skipped by the followers
            SoLog.Write(string.Format(
                "  应用: 刀 {0} 块 {1}; 打编号={2} 前缀加展开编号={3} 删除原编号={4} 删除原图形={5} 方式={6}; 认出件号的图形 {7} 个: {8}",
                jobs.Count, pieces.Count, io.number, io.numPartNo, io.delPartNo, io.deleteSource, io.splitMode == 1 ? "数量" + io.splitCount : "板材",
                partNos.Count, string.Join(",", partNos.Select(kv => "#" + kv.Key + "=" + kv.Value + (splitStrips.Contains(kv.Key) ? "" : "(没切开)")))));
            if (io.number != 0 && io.numPartNo != 0 && io.delPartNo != 0)
                SoLog.Write("    钣金展开图层配置: " + SoUnfoldCfg.Get());
            // Old part-number objects are searched only when numbering by part number with the
            // delete-part-number option, and only for strips that were split.
            if (io.number != 0 && io.numPartNo != 0 && io.delPartNo != 0)
                foreach (var kv in partNos)
                {
                    if (!splitStrips.Contains(kv.Key)) continue;
                    List<string> why;
                    List<Guid> pnIds = PartNoObjects(doc, ss, ss.Strips[kv.Key], kv.Value, tol, out why);
                    foreach (Guid pid in pnIds) pnRemoved.Add(pid);
                    SoLog.Write(string.Format("    图形 #{0} 件号 {1}: 认出原件号对象 {2} 个{3}",
                        kv.Key, kv.Value, pnIds.Count, why.Count > 0 ? " —— " + string.Join(" | ", why) : ""));
                }
            // Deletion also needs the delete-source option. Otherwise the recognised objects stay
            // where they are and are only excluded from the followers below.
            if (pnRemoved.Count > 0 && io.deleteSource != 0)
                foreach (Guid pid in pnRemoved)
                {
                    if (doc.Objects.Delete(pid, true)) res.PartNoDeleted++;
                }
            if (pnRemoved.Count > 0) SoLog.Write("    原件号: 认出 " + pnRemoved.Count + " 个, 删了 " + res.PartNoDeleted + (io.deleteSource != 0 ? "" : "(没勾删除原图形, 不删, 只是不跟块走)"));
            foreach (var f in ss.Followers)
            {
                // Recognised part-number objects never move with a piece, whether or not they were
                // deleted.
                if (pnRemoved.Contains(f.Item1)) continue;
                // Followers whose objects no longer exist are skipped, for example ones just
                // deleted as part numbers.
                if (doc.Objects.FindId(f.Item1) == null) continue;
                Point3d pt = new Point3d(f.Item2.X, f.Item2.Y, 0);
                // Primary: the object's reference point is inside the piece's material.
                // Fallback: inside the piece's bounding box and not outside its outline.
                SoPiece target = pieces.FirstOrDefault(q => q.Contains(f.Item2, tol))
                              ?? pieces.FirstOrDefault(q => q.Box.Contains(pt)
                                     && q.Outer.Contains(pt, Plane.WorldXY, tol) != PointContainment.Outside);
                // A follower attaches to at most one piece, the first that matches.
                if (target != null) { target.Followers.Add(f.Item1); res.Followed++; }
            }

            Dictionary<SoPiece, Vector3d> moves = new Dictionary<SoPiece, Vector3d>();
            // Moves exist only when spreading is on. Without them every piece stays in place.
            if (io.explode != 0) Layout(pieces, io.explodeGap, moves);

            foreach (SoPiece pc in pieces)
            {
                RhinoObject src = doc.Objects.FindId(ss.Strips[pc.Strip].Outer.SrcId);
                // New pieces take the outer source's attributes, or the document defaults when it
                // is gone. Group memberships are removed, so pieces don't join the source's
                // groups.
                ObjectAttributes attr = src != null ? src.Attributes.Duplicate() : doc.CreateDefaultAttributes();
                attr.RemoveFromAllGroups();
                Transform xf = ss.ToWorld;
                Vector3d mv;
                // Composite transforms apply right to left: the local translation runs first, then
                // the mapping back to world.
                if (moves.TryGetValue(pc, out mv)) xf = ss.ToWorld * Transform.Translation(mv);

                List<Guid> made = new List<Guid>();
                // The outer loop and each hole loop become separate closed curves with their own
                // attribute copies.
                foreach (Curve outerC in new[] { pc.Outer }.Concat(pc.Inner))
                {
                    Curve c = outerC.DuplicateCurve();
                    c.Transform(xf);
                    Guid cid = doc.Objects.AddCurve(c, attr.Duplicate());
                    if (cid != Guid.Empty) made.Add(cid);
                }

                // Labels get default attributes except for the layer chosen by LabelLayer. A blank
                // layer name falls back to the piece's layer.
                ObjectAttributes labelAttr = new ObjectAttributes { LayerIndex = LabelLayer(doc, io.numLayer, attr.LayerIndex) };
                foreach (GeometryBase g in pc.Labels)
                {
                    TextEntity te = g as TextEntity;
                    if (te != null)
                    {
                        te.Transform(xf);
                        bool done = false;
                        // Explode is tried first, then CreateCurves. If neither adds a curve, the
                        // text itself is added.
                        if (io.numCurve != 0) // 转成曲线，放在编号图层上
                        {
                            Curve[] crv = null;
                            try { crv = te.Explode(); } catch { }
                            if (crv == null || crv.Length == 0) try { crv = te.CreateCurves(te.DimensionStyle ?? doc.DimStyles.Current, false, 1, 0); } catch { }
                            if (crv != null)
                            {
                                foreach (Curve ce in crv)
                                {
                                    if (ce == null) continue;
                                    Guid cg = doc.Objects.AddCurve(ce, labelAttr.Duplicate());
                                    if (cg != Guid.Empty) { made.Add(cg); done = true; }
                                }
                            }
                        }
                        if (!done)
                        {
                            Guid tid = doc.Objects.AddText(te, labelAttr.Duplicate());
                            if (tid != Guid.Empty) made.Add(tid);
                        }
                        continue;
                    }
                    TextDot td = g as TextDot;
                    if (td != null)
                    {
                        td.Transform(xf);
                        Guid tid = doc.Objects.AddTextDot(td, labelAttr.Duplicate());
                        if (tid != Guid.Empty) made.Add(tid);
                    }
                }
                foreach (Guid id in pc.Followers)
                {
                    Guid nid = id;
                    // A follower is moved only when its piece has a non-zero move. Without a move
                    // its own id joins the group unchanged. The delete-source option decides
                    // whether the original is moved or a copy is made.
                    if (moves.TryGetValue(pc, out mv) && mv.Length > 1e-9)
                    {
                        Transform xff = ss.ToWorld * Transform.Translation(mv) * ss.ToLocal;
                        nid = doc.Objects.Transform(id, xff, io.deleteSource != 0);
                    }
                    if (nid != Guid.Empty) made.Add(nid);
                }
                // A group is made only when the piece has more than one object.
                if (made.Count > 1) doc.Groups.Add(made);
                res.Ids.AddRange(made);
            }
            res.NewObjects = res.Ids.Count;

            // ---- remove sources (after pieces are in the document) ----
            if (io.deleteSource != 0)
                foreach (int si in splitStrips)
                {
                    SoStrip s = ss.Strips[si];
                    doc.Objects.Delete(s.Outer.SrcId, true);
                    foreach (SoRing h in s.Inner) doc.Objects.Delete(h.SrcId, true);
                }

            // The new objects become the selection, so the user can act on the result directly.
            doc.Objects.UnselectAll();
            doc.Objects.Select(res.Ids);
            return res;
        }

        // ------------------------------------------------------------------
        // geometry helpers

        /// <summary>Perpendicular offset used to move a cut off a vertex or to retry a cut that
        /// did not separate the outline.</summary>
        public static double VertexShift(double tol)
        {
            // Example: tol 0.001 gives 0.01; tol 0.01 gives 0.1.
            return Math.Max(tol * 10, 0.01);
        }

        /// <summary>True when <paramref name="p"/> is near any ring vertex of the strip.</summary>
        static bool AtVertex(SoStrip s, Point2d p, double tol)
        {
            // Vertex radius is max(20·tol, 0.005); e.g. tol 0.001 gives 0.02. Every outer and
            // inner vertex is checked.
            double vtol = Math.Max(tol * 20, 0.005);
            foreach (SoRing r in new[] { s.Outer }.Concat(s.Inner))
                foreach (Point2d v in r.Pts)
                    if (v.DistanceTo(p) < vtol) return true;
            return false;
        }

        /// <summary>True when <paramref name="p"/> lies within 0.1 of the strip's outer or inner ring.</summary>
        static bool NearBoundary(SoStrip s, Point2d p)
        {
            // A fixed 0.1 in model units, not scaled by the tolerance.
            double near = 0.1;
            double dist;
            if (s.Outer.Nearest(p, out dist) < near) return true;
            foreach (SoRing h in s.Inner)
                if (h.Nearest(p, out dist) < near) return true;
            return false;
        }

        /// <summary>Polyline points of a piece outline for the oversize check; falls back
        /// to the bounding-box corners if the curve can't be converted to a polyline.</summary>
        static List<Point2d> OutlinePoints(Curve c)
        {
            List<Point2d> pts = new List<Point2d>();
            Polyline poly;
            if (!c.TryGetPolyline(out poly))
            {
                // Uses a 5-degree angle limit and a 0.05 tolerance. If conversion fails, the eight
                // box corners stand in, which is still enough for a size check.
                PolylineCurve pc = c.ToPolyline(0, 0, Rhino.RhinoMath.ToRadians(5), 0, 0, 0.05, 0, 0, true);
                if (pc == null || !pc.TryGetPolyline(out poly))
                {
                    BoundingBox b = c.GetBoundingBox(true);
                    foreach (Point3d corner in b.GetCorners()) pts.Add(new Point2d(corner.X, corner.Y));
                    return pts;
                }
            }
            foreach (Point3d pt in poly) pts.Add(new Point2d(pt.X, pt.Y));
            return pts;
        }

        /// <summary>Snap a cut endpoint back onto its source outline so the cut runs exactly
        /// edge-to-edge. Falls back to the raw position when the closest point is 1 or more away.</summary>
        static Point2d OnSource(SoRing r, Point2d p)
        {
            double t;
            Point3d w = new Point3d(p.X, p.Y, 0);
            // The snap is used only when the closest point is under 1 unit away, so a far-off
            // position is not dragged across the outline.
            if (r.Src != null && r.Src.ClosestPoint(w, out t))
            {
                Point3d cp = r.Src.PointAt(t);
                if (cp.DistanceTo(w) < 1.0) return new Point2d(cp.X, cp.Y);
            }
            return p;
        }

        /// <summary>
        /// Cut one material outline (outer + holes) by a list of cut paths and return the pieces.
        /// When a pass doesn't separate the outline, the cutters are shifted perpendicularly both
        /// ways and tried again; the first result is returned if neither shift helps.
        /// </summary>
        public static List<SoPiece> CutStrip(List<Curve> bounds, List<Curve> cutters, double tol)
        {
            // The first pass is returned when there is nothing to cut with or when it produced
            // more than one piece.
            List<SoPiece> res = CutStripOnce(bounds, cutters, tol);
            if (cutters.Count == 0 || (res != null && res.Count > 1))
                return res;
            double off = VertexShift(tol);
            foreach (double sgn in new[] { 1.0, -1.0 })
            {
                List<Curve> moved = new List<Curve>();
                foreach (Curve c0 in cutters)
                {
                    Vector3d dir = c0.PointAtEnd - c0.PointAtStart;
                    Curve cp = c0.DuplicateCurve();
                    // Each cutter moves perpendicular to its start-to-end chord, by +shift and
                    // then -shift. A cutter whose ends coincide is left in place.
                    if (dir.Unitize()) cp.Translate(new Vector3d(-dir.Y, dir.X, 0) * off * sgn);
                    moved.Add(cp);
                }
                List<SoPiece> alt = CutStripOnce(bounds, moved, tol);
                if (alt != null && alt.Count > 1) return alt;
            }
            return res;
        }

        /// <summary>
        /// Single-pass cut. Returns one element per resulting face (the whole outline as one
        /// element when the cutters don't separate it), or null when no planar face can be made.
        /// </summary>
        static List<SoPiece> CutStripOnce(List<Curve> bounds, List<Curve> cutters, double tol)
        {
            // All bounds go in together, so holes become inner loops of the face. No face gives
            // null, which Apply counts as unsplit.
            Brep[] breps = Brep.CreatePlanarBreps(bounds, tol);
            if (breps == null || breps.Length == 0) return null;

            List<SoPiece> res = new List<SoPiece>();
            foreach (Brep brep in breps)
            {
                foreach (BrepFace face in brep.Faces)
                {
                    Brep sp = null;
                    // If the split throws or returns nothing, the face is kept whole as one piece.
                    try { sp = face.Split(cutters, tol); } catch { }
                    if (sp == null) sp = face.DuplicateFace(false);
                    foreach (BrepFace f in sp.Faces)
                    {
                        Curve outer = LoopCurve(f.OuterLoop, tol);
                        // Faces without a closable outer loop are dropped.
                        if (outer == null) continue;
                        SoPiece pc = new SoPiece { Outer = outer };
                        foreach (BrepLoop lp in f.Loops)
                        {
                            if (lp.LoopType != BrepLoopType.Inner) continue;
                            Curve inner = LoopCurve(lp, tol);
                            if (inner != null) pc.Inner.Add(inner); // silently skip holes that aren't closed
                        }
                        pc.Box = outer.GetBoundingBox(true);
                        // The box grows by 10·tol in X and Y and by 1 in Z. Apply's follower
                        // fallback tests points at Z = 0 against it.
                        pc.Box.Inflate(tol * 10, tol * 10, 1);
                        res.Add(pc);
                    }
                }
            }
            return res;
        }

        static Curve LoopCurve(BrepLoop lp, double tol)
        {
            Curve c = lp == null ? null : lp.To3dCurve();
            if (c == null) return null;
            if (c.IsClosed) return c;
            // An open loop is accepted only if its ends are within max(tol, 1e-6), and then only
            // if MakeClosed succeeds.
            if (c.PointAtStart.DistanceTo(c.PointAtEnd) > Math.Max(tol, 1e-6)) return null;
            if (!c.MakeClosed(Math.Max(tol, 1e-6)) || !c.IsClosed) return null;
            return c;
        }

        static double TextWidth(string s, double h)
        {
            // Rough advance widths (CJK = 1 em, others 0.62 em) — a placement heuristic.
            double w = 0.0;
            string str = s ?? "";
            for (int i = 0; i < str.Length; i++)
            {
                char ch = str[i];
                // Characters above U+2E80 count as full width. Example: "A12-3" is 5 × 0.62 = 3.1
                // em, so 31 units at height 10.
                w += ch > 0x2e80 ? 1.0 : 0.62;
            }
            // At least 0.62 em wide, so an empty label still has a width.
            return Math.Max(0.62, w) * h;
        }

        static bool BoxFits(SoPiece pc, Point2d c, double w, double h, double ang, double clr, double tol)
        {
            // Tests nine points of the box rotated by ang about c: corners, edge midpoints and
            // centre. All must lie in the piece, and the four corners must also be at least clr
            // from the outline.
            double ca = Math.Cos(ang), sa = Math.Sin(ang);
            for (int xs = -1; xs <= 1; xs++)
                for (int ys = -1; ys <= 1; ys++)
                {
                    double dx = xs * w / 2.0, dy = ys * h / 2.0;
                    Point2d q = new Point2d(c.X + dx * ca - dy * sa, c.Y + dx * sa + dy * ca);
                    if (!pc.Contains(q, tol)) return false;
                    if (xs != 0 && ys != 0 && pc.Clearance(q) < clr) return false;
                }
            return true;
        }

        static double NormAng(double a)
        {
            while (a > Math.PI / 2.0 + 1e-9) a -= Math.PI; // text must not read upside-down
            while (a <= -Math.PI / 2.0 + 1e-9) a += Math.PI;
            return a;
        }

        static void EnsureRoomy(SoPiece pc, double tol)
        {
            // Computed once per piece and cached in Roomy and RoomyClear.
            if (pc.Roomy != null) return;
            double best = -1; Point2d bestPt = new Point2d(pc.Box.Center.X, pc.Box.Center.Y);
            // Searches a 17×17 inner grid of the piece box for the inside point farthest from the
            // outline. If no grid point is inside, the box centre is used with clearance 0.
            for (int yi = 1; yi < 18; yi++)
                for (int xi = 1; xi < 18; xi++)
                {
                    Point2d q = new Point2d(
                        pc.Box.Min.X + (pc.Box.Max.X - pc.Box.Min.X) * xi / 18.0,
                        pc.Box.Min.Y + (pc.Box.Max.Y - pc.Box.Min.Y) * yi / 18.0);
                    if (!pc.Contains(q, tol)) continue;
                    double c = pc.Clearance(q);
                    if (c > best) { best = c; bestPt = q; }
                }
            pc.Roomy = bestPt;
            pc.RoomyClear = Math.Max(0, best);
        }

        /// <summary>A part-number text found in the document: its text, position, whether it is a
        /// 标记 code object (user-text) and its groups.</summary>
        public class SoPartMark { public string Text; public Point3d At; public bool IsMark; public int[] Groups; }

        /// <summary>All part-number text objects in the doc: 标记 code objects
        /// (user-text <c>AcuteSheetMark</c>) plus texts starting with 「编号：」 (the prefix is stripped).</summary>
        public static List<SoPartMark> PartMarks(RhinoDoc doc)
        {
            // Locked and hidden texts are included, so a part number still counts when its layer
            // is locked or hidden.
            List<SoPartMark> outp = new List<SoPartMark>();
            ObjectEnumeratorSettings opt = new ObjectEnumeratorSettings
            {
                ObjectTypeFilter = ObjectType.TextDot | ObjectType.Annotation,
                NormalObjects = true, LockedObjects = true, HiddenObjects = true,
            };
            foreach (RhinoObject obj in doc.Objects.GetObjectList(opt))
            {
                if (obj == null || obj.IsDeleted) continue;
                string t = null; Point3d at;
                // Texts are placed at their box centre and dots at their point.
                if (obj.Geometry is TextEntity te) { t = te.PlainText; at = te.GetBoundingBox(true).Center; }
                else if (obj.Geometry is TextDot td) { t = td.Text; at = td.Point; }
                else continue;
                // Line breaks become spaces, so a two-line text compares as one line.
                t = (t ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                if (t.Length == 0) continue;
                bool isMark = !string.IsNullOrEmpty(obj.Attributes.GetUserString(kSheetMarkKey));
                if (!isMark)
                {
                    // Texts that aren't code objects must start with the prefix in either
                    // full-width or ASCII colon form. Both prefixes are 3 characters long, so
                    // Substring(3) removes either one.
                    if (!t.StartsWith("编号：") && !t.StartsWith("编号:")) continue;
                    t = t.Substring(3).Trim();
                    if (t.Length == 0) continue;
                }
                outp.Add(new SoPartMark { Text = t, At = at, IsMark = isMark, Groups = obj.Attributes.GetGroupList() ?? new int[0] });
            }
            return outp;
        }

        /// <summary>Every text string in the doc (texts and text dots, trimmed).</summary>
        public static List<string> AllTexts(RhinoDoc doc)
        {
            // Includes locked and hidden objects, and keeps empty strings.
            List<string> outp = new List<string>();
            ObjectEnumeratorSettings opt = new ObjectEnumeratorSettings
            {
                ObjectTypeFilter = ObjectType.TextDot | ObjectType.Annotation,
                NormalObjects = true, LockedObjects = true, HiddenObjects = true,
            };
            foreach (RhinoObject obj in doc.Objects.GetObjectList(opt))
            {
                TextEntity te = obj.Geometry as TextEntity; TextDot td = obj.Geometry as TextDot;
                if (te != null) outp.Add((te.PlainText ?? "").Trim());
                else if (td != null) outp.Add((td.Text ?? "").Trim());
            }
            return outp;
        }

        /// <summary>Largest N among all strings shaped <c>head + digits + tail</c>; -1
        /// when none.</summary>
        public static int MaxNumbered(List<string> texts, string head, string tail)
        {
            int best = -1;
            foreach (string s in texts)
            {
                // A string counts only if it has at least one character between head and tail.
                // NumberStyles.None allows digits only, with no sign or spaces. Example: head "P",
                // no tail, texts "P7", "P12", "Px" gives 12.
                if (s.Length <= head.Length + tail.Length || !s.StartsWith(head) || !s.EndsWith(tail)) continue;
                int n;
                if (int.TryParse(s.Substring(head.Length, s.Length - head.Length - tail.Length), NumberStyles.None,
                        CultureInfo.InvariantCulture, out n)) best = Math.Max(best, n);
            }
            return best;
        }

        /// <summary>Ids of the objects that carry part number <paramref name="partNo"/> for source
        /// outline <paramref name="s"/>; see the overload with diagnostics.</summary>
        public static List<Guid> PartNoObjects(RhinoDoc doc, SoSession ss, SoStrip s, string partNo, double tol)
        {
            // Same search with the diagnostics thrown away.
            List<string> why;
            return PartNoObjects(doc, ss, s, partNo, tol, out why);
        }

        /// <summary>
        /// Is this layer a part-number mark layer? Its name contains 「打标」, or its name or full path
        /// is listed among the mark layers of the unfold config.
        /// </summary>
        public static bool IsMarkLayer(RhinoDoc doc, int layerIndex)
        {
            if (layerIndex < 0 || layerIndex >= doc.Layers.Count) return false;
            Layer l = doc.Layers[layerIndex];
            if (l == null || l.IsDeleted) return false;
            string nm = l.Name ?? "";
            // The name test is a substring match, while the config lists must match a name or full
            // path exactly.
            if (nm.Contains("打标") || SoUnfoldCfg.Get().MarkLayers.Contains(nm)) return true;
            return SoUnfoldCfg.Get().MarkLayers.Contains(l.FullPath ?? "");
        }

        /// <summary>
        /// Is this layer listed (by name or full path) among the other-role layers of the unfold
        /// config? Curves on such layers are not taken as part numbers.
        /// </summary>
        static bool IsOtherRoleLayer(RhinoDoc doc, int layerIndex)
        {
            if (layerIndex < 0 || layerIndex >= doc.Layers.Count) return false;
            Layer l = doc.Layers[layerIndex];
            if (l == null || l.IsDeleted) return false;
            SoUnfoldCfg cfg = SoUnfoldCfg.Get();
            // Name or full path is checked against the config list, the same way as for mark
            // layers.
            if (cfg.OtherLayers.Contains(l.Name ?? "")) return true;
            return cfg.OtherLayers.Contains(l.FullPath ?? "");
        }

        /// <summary>Does the curve pass within <paramref name="dist"/> of the part's outer or inner ring?
        /// A 折弯标记 lies ON the part edge; a genuine part-number glyph lies INSIDE the material.
        /// End points for open curves, 16-point division for closed ones.</summary>
        static bool TouchesBoundary(SoSession ss, SoStrip s, Curve c, double dist)
        {
            // An open curve is tested only at its two ends. A closed curve is divided by count
            // into 16 and tested at those points.
            Curve lc = c.DuplicateCurve(); lc.Transform(ss.ToLocal); // session local space
            List<Point3d> samp = new List<Point3d>();
            if (!lc.IsClosed) { samp.Add(lc.PointAtStart); samp.Add(lc.PointAtEnd); }
            else
            {
                double[] prm = lc.DivideByCount(16, true);
                if (prm != null) foreach (double t in prm) samp.Add(lc.PointAt(t));
            }
            foreach (Point3d q in samp)
            {
                Point2d q2 = new Point2d(q.X, q.Y);
                double dd;
                if (s.Outer.Nearest(q2, out dd) < dist) return true;
                foreach (SoRing h in s.Inner) if (h.Nearest(q2, out dd) < dist) return true;
            }
            return false;
        }

        /// <summary>Ids + diagnostics of the objects that carry part number <paramref name="partNo"/> for
        /// source outline <paramref name="s"/>. Recognised:
        ///  · objects with a part-mark user-text whose 件号字串 equals the part number;
        ///  · texts / text dots whose text equals the part number;
        ///  · text-sized curves not touching the part edge, either on a mark layer (件号字串 empty or equal)
        ///    or carrying the part number on a layer other than the outline's; these are only accepted
        ///    when they cluster into something shaped like a string of characters.
        /// Every hit must share a group with the outline or lie inside its material.
        /// </summary>
        public static List<Guid> PartNoObjects(RhinoDoc doc, SoSession ss, SoStrip s, string partNo, double tol, out List<string> why)
        {
            why = new List<string>();
            List<Guid> ids = new List<Guid>();
            // A blank part number matches nothing.
            if (string.IsNullOrWhiteSpace(partNo)) return ids;
            partNo = partNo.Trim();
            RhinoObject outerObj = doc.Objects.FindId(s.Outer.SrcId);
            // The outline's groups: objects sharing any of them count as belonging to the part,
            // wherever they lie.
            HashSet<int> stripGroups = new HashSet<int>(outerObj != null ? (outerObj.Attributes.GetGroupList() ?? new int[0]) : new int[0]);
            HashSet<Guid> outerSet = new HashSet<Guid>(new[] { s.Outer.SrcId }.Concat(s.Inner.Select(h => h.SrcId)));
            double x0, y0, x1, y1;
            s.Outer.BBox(out x0, out y0, out x1, out y1);
            // Diagonal of the outer ring's local box, used to tell small glyph curves from large
            // shapes.
            double gDiag = Math.Sqrt((x1 - x0) * (x1 - x0) + (y0 - y1) * (y0 - y1));
            // Curves that look like converted glyphs are collected here and decided together.
            List<Tuple<Guid, BoundingBox, string>> deferred = new List<Tuple<Guid, BoundingBox, string>>();
            ObjectEnumeratorSettings oSet = new ObjectEnumeratorSettings
            {
                NormalObjects = true, LockedObjects = false, HiddenObjects = true, DeletedObjects = false,
                IncludeLights = false, IncludeGrips = false,
            };
            // Hidden objects are scanned but locked ones are not. The outline and hole sources are
            // skipped.
            foreach (RhinoObject o in doc.Objects.GetObjectList(oSet))
            {
                if (o == null || outerSet.Contains(o.Id)) continue;
                string stored = (o.Attributes.GetUserString(kPartNoKey) ?? "").Trim();
                string br = null, miss = null;
                // First rule: an object with a part-mark user text whose stored part number equals
                // this one exactly.
                if (!string.IsNullOrEmpty(o.Attributes.GetUserString(kPartMarkKey)) && string.Equals(stored, partNo, StringComparison.Ordinal)) br = "带件号标记";
                else
                {
                    string txt = null;
                    if (o.Geometry is TextEntity te) txt = te.PlainText;
                    else if (o.Geometry is TextDot td) txt = td.Text;
                    if (txt != null)
                    {
                        if (string.Equals(txt.Replace("\r", " ").Replace("\n", " ").Trim(), partNo, StringComparison.Ordinal))
                            br = "文字=件号";
                        else
                            miss = "文字「" + txt.Trim() + "」≠ 件号";
                    }
                    else if (o.Geometry is Curve c)
                    {
                        BoundingBox cb = c.GetBoundingBox(true);
                        // Glyph size limit is max(3 × configured text height, 30); e.g. height 5
                        // gives 30, height 20 gives 60.
                        double partTxtLim = Math.Max(SoUnfoldCfg.Get().TextHeight * 3.0, 30.0);
                        bool small = cb.IsValid && cb.Diagonal.Length < gDiag * 0.5;
                        string lname = (o.Attributes.LayerIndex >= 0 && o.Attributes.LayerIndex < doc.Layers.Count) ? doc.Layers[o.Attributes.LayerIndex].FullPath : "?";
                        // Mark-layer curves need an empty or equal stored number, a size under
                        // half the part diagonal and within the glyph limit, and no sample within
                        // max(0.5, 50·tol) of a ring edge.
                        if (IsMarkLayer(doc, o.Attributes.LayerIndex) && (stored.Length == 0 || stored == partNo))
                        {
                            bool isTxt = small && cb.Diagonal.Length <= partTxtLim;
                            if (isTxt && !TouchesBoundary(ss, s, c, Math.Max(0.5, tol * 50)))
                                br = "打标层上转曲的件号线(旧图)";
                            else
                                miss = "打标层(" + lname + ")上的线, 但" + (isTxt ? "碰着边(折弯标记)" : "比字大(" + cb.Diagonal.Length.ToString("0.#") + ")");
                        }
                        else if (stored == partNo && !IsOtherRoleLayer(doc, o.Attributes.LayerIndex)
                                 && o.Attributes.LayerIndex != (outerObj == null ? -1 : outerObj.Attributes.LayerIndex))
                        {
                            bool isTxt = cb.IsValid && cb.Diagonal.Length <= partTxtLim;
                            if (isTxt && !TouchesBoundary(ss, s, c, Math.Max(0.5, tol * 50)))
                                br = "记着件号的字形线(图层 " + lname + ")";
                            else
                                miss = "记着件号的线(图层 " + lname + "), 但" + (isTxt ? "碰着边" : "比字大(" + cb.Diagonal.Length.ToString("0.#") + ")");
                        }
                        else
                            miss = "线(图层 " + lname + ", 件号字串 " + (stored.Length == 0 ? "无" : stored) + ")不是打标层/不像件号";
                    }
                    else miss = o.ObjectType + "(内容不是件号)";
                }
                if (br == null)
                {
                    // Misses are logged only for objects that belong to the part, at most 60
                    // lines, so the log names what was nearly recognised.
                    if (miss != null && why.Count < 60)
                    {
                        bool inside = (o.Attributes.GetGroupList() ?? new int[0]).Any(stripGroups.Contains);
                        if (!inside)
                        {
                            BoundingBox bb0 = o.Geometry.GetBoundingBox(true);
                            if (bb0.IsValid)
                            { Point3d bc = bb0.Center; bc.Transform(ss.ToLocal);
                              inside = Math.Abs(bc.Z) <= Math.Max(1, tol * 100) && s.Outer.Contains(new Point2d(bc.X, bc.Y)); }
                        }
                        if (inside) why.Add("没认: " + miss);
                    }
                }
                else
                {
                    // A hit belongs to the part if it shares a group, or if its box centre lies on
                    // the plane, inside the outer ring and not inside any hole other than a pin.
                    bool inside = (o.Attributes.GetGroupList() ?? new int[0]).Any(stripGroups.Contains);
                    if (!inside)
                    {
                        BoundingBox bb0 = o.Geometry.GetBoundingBox(true);
                        if (!bb0.IsValid) continue;
                        Point3d c0 = bb0.Center; c0.Transform(ss.ToLocal);
                        if (Math.Abs(c0.Z) > Math.Max(1, tol * 100)) continue;
                        inside = s.Outer.Contains(new Point2d(c0.X, c0.Y))
                                 && !s.Inner.Any(h => h.Contains(new Point2d(c0.X, c0.Y)) && !s.Pins.Contains(h));
                    }
                    if (inside)
                    {
                        string desc = o.ObjectType + " 图层=" + (o.Attributes.LayerIndex >= 0 && o.Attributes.LayerIndex < doc.Layers.Count ? doc.Layers[o.Attributes.LayerIndex].FullPath : "?") + " " + br;
                        // Glyph curves are held back and decided together below. Texts and marked
                        // objects are accepted at once.
                        if (o.Geometry is Curve && (br.StartsWith("打标层") || br.StartsWith("记着件号")))
                        {
                            BoundingBox cb2 = o.Geometry.GetBoundingBox(true); cb2.Transform(ss.ToLocal);
                            deferred.Add(Tuple.Create(o.Id, cb2, desc));
                            continue;
                        }
                        ids.Add(o.Id);
                        if (why.Count < 60)
                            why.Add("认了: " + desc);
                    }
                }
            }
            // Accept the deferred glyph curves only as the largest cluster, and only when that cluster
            // is shaped like a string of characters.
            if (deferred.Count > 0)
            {
                double th = SoUnfoldCfg.Get().TextHeight;
                // Boxes closer than max(1.5 × text height, 8) are joined. Example: height 5 gives
                // 8.
                double maxOff = Math.Max(th * 1.5, 8.0);
                int n = deferred.Count;
                int[] comp = Enumerable.Range(0, n).ToArray();
                Func<int, int> root = null;
                // Union-find root lookup with path compression, so later lookups are short.
                root = i => comp[i] == i ? i : (comp[i] = root(comp[i]));
                for (int a = 0; a < n; a++) for (int b = a + 1; b < n; b++)
                {
                    BoundingBox A = deferred[a].Item2, B = deferred[b].Item2;
                    double dx = Math.Max(0, Math.Max(A.Min.X - B.Max.X, B.Min.X - A.Max.X));
                    double dy = Math.Max(0, Math.Max(A.Min.Y - B.Max.Y, B.Min.Y - A.Max.Y));
                    if (Math.Sqrt(dx * dx + dy * dy) <= maxOff) comp[root(a)] = root(b);
                }
                // Only the largest cluster is considered. On a tie, the cluster whose root first
                // appears in deferred order wins, because the sort is stable.
                var biggest = Enumerable.Range(0, n).Select(i => root(i)).GroupBy(r => r).OrderByDescending(g => g.Count()).First();
                var inside = biggest.ToList();
                BoundingBox BigBox = BoundingBox.Empty;
                foreach (int i in inside) BigBox.Union(deferred[i].Item2);
                double w = BigBox.Max.X - BigBox.Min.X, h = BigBox.Max.Y - BigBox.Min.Y;
                double longSide = Math.Max(w, h), shortSide = Math.Min(w, h);
                // The cluster must be at most text height × (characters + 2) long and 2.5 text
                // heights high. Example: height 5 and "A12" allow 25 by 12.5.
                bool accept = longSide <= th * (partNo.Length + 2) && shortSide <= th * 2.5;
                for (int i = 0; i < n; i++)
                {
                    // All other clusters, and the largest one when it fails the shape test, are
                    // rejected and only logged.
                    bool pick = accept && inside.Contains(i);
                    if (pick) ids.Add(deferred[i].Item1);
                    if (why.Count < 60)
                        why.Add((pick ? "认了: " : "没认: ") + deferred[i].Item3 + (pick ? "" : (accept ? " —— 不在件号那一簇里(像开槽孔)" : string.Format(CultureInfo.InvariantCulture, " —— 这一簇 {0:0.#}×{1:0.#} 不像一串字", longSide, shortSide))));
                }
            }
            return ids;
        }

        /// <summary>The part number of source outline <paramref name="outer"/>: the user-text key
        /// <see cref="kPartNoKey"/> on the outline object wins; otherwise the 标记 code object
        /// (user-text <see cref="kSheetMarkKey"/>) in the outline's groups or inside it, nearest to its
        /// centre; otherwise the first 「编号：」 text in the outline's groups.</summary>
        public static string PartNoOf(RhinoObject outerObj, Curve outer, List<SoPartMark> marks, Plane plane, double tol)
        {
            // A part number stored on the outline object itself wins over any text.
            string stored = outerObj.Attributes.GetUserString(kPartNoKey);
            if (!string.IsNullOrWhiteSpace(stored)) return stored.Trim();
            if (marks == null || marks.Count == 0) return null;
            HashSet<int> gs = new HashSet<int>(outerObj.Attributes.GetGroupList() ?? new int[0]);
            BoundingBox b = outer.GetBoundingBox(true);
            Point3d oc = b.Center;
            SoPartMark best = null; double bd = double.MaxValue;
            foreach (SoPartMark m in marks.Where(x => x.IsMark))
            {
                bool inGroup = m.Groups.Any(gs.Contains);
                if (!inGroup)
                {
                    // An XY box of the outline, unbounded in Z.
                    BoundingBox band = new BoundingBox(new Point3d(b.Min.X, b.Min.Y, double.MinValue),
                                                      new Point3d(b.Max.X, b.Max.Y, double.MaxValue));
                    // The XY pre-filter runs only when the plane is nearly horizontal (|normal·Z|
                    // > 0.9999). Otherwise only the containment test decides.
                    if (Math.Abs(plane.ZAxis * Vector3d.ZAxis) > 0.9999 && !band.Contains(m.At))
                        continue; // plane parallel to XY: quick XY box pre-filter
                    // A containment exception leaves the mark outside. Points on the curve do not
                    // count.
                    try { inGroup = outer.Contains(m.At, plane, tol) == PointContainment.Inside; } catch { }
                }
                if (!inGroup) continue;
                // Among the qualifying code objects, the one nearest the outline's box centre
                // wins.
                double d = m.At.DistanceTo(oc);
                if (d < bd) { bd = d; best = m; }
            }
            if (best != null) return best.Text;
            // The fallback takes the first prefixed text sharing a group with the outline. Its
            // position plays no part.
            var any = marks.FirstOrDefault(x => !x.IsMark && x.Groups.Any(gs.Contains));
            return any == null ? null : any.Text;
        }

        /// <summary>
        /// Place the number labels for one cut (endpoints <paramref name="p"/>, <paramref name="q"/>,
        /// label anchor <paramref name="anchor"/>) on the given pieces.
        /// </summary>
        public static int PlaceCutLabels(RhinoDoc doc, List<SoPiece> pcs, Point2d p, Point2d q, Point2d anchor, string label, SplitObjNative.SplitObjIO io, string fontName, double tol)
        {
            // The Job carries only the endpoints and anchor. Strip and Num keep their defaults,
            // which PlaceLabels does not read.
            return PlaceLabels(doc, pcs, new Job { P = p, Q = q, Anchor = anchor }, label, io, fontName, tol);
        }

        public static int LabelLayerOf(RhinoDoc doc, string layerName, int pieceLayer)
        {
            // Public access to LabelLayer, which may create the layer.
            return LabelLayer(doc, layerName, pieceLayer);
        }

        static int PlaceLabels(RhinoDoc doc, List<SoPiece> pcs, Job j, string label, SplitObjNative.SplitObjIO io, string fontName, double tol)
        {
            int placed = 0;
            double dx = j.Q.X - j.P.X, dy = j.Q.Y - j.P.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length cut places nothing.
            if (len < 1e-6) return 0;
            dx /= len; dy /= len;
            // Unit direction (dx, dy) along the cut and its left normal (px, py). Each side of the
            // cut is reached by stepping along ±normal.
            double px = -dy, py = dx; // perpendicular to the cut line

            // Default height is 0.45 × cut length, clamped to 1.5..60. Example: length 40 gives
            // 18, 200 gives 60, 2 gives 1.5.
            double h = io.numSize > 0 ? io.numSize : Math.Max(1.5, Math.Min(len * 0.45, 60.0));
            double[] factors = { 1.0, 0.85, 0.7, 0.55, 0.45, 0.35, 0.25 };
            // Candidate angles: horizontal, across the cut and along the cut, each turned to read
            // upright.
            double[] angles = { 0.0, NormAng(Math.Atan2(py, px)), NormAng(Math.Atan2(dy, dx)) };
            double[] shifts = { 0.0, 0.15, -0.15, 0.3, -0.3 };
            double[] muls = { 1.0, 1.6, 2.4, 3.4, 4.8 };

            HashSet<SoPiece> used = new HashSet<SoPiece>();
            foreach (double fs in new[] { 1.0, -1.0 })
            {
                // Find the piece on this side of the cut by probing outward from the anchor.
                SoPiece host = null;
                // Probes step out from the anchor by growing fractions of the cut length until one
                // lands inside a piece.
                foreach (double back in new[] { 0.02, 0.05, 0.1, 0.2, 0.35 })
                {
                    Point2d probe = new Point2d(j.Anchor.X + px * fs * len * back, j.Anchor.Y + py * fs * len * back);
                    host = pcs.FirstOrDefault(q => q.Contains(probe, tol));
                    if (host != null) break;
                }
                // If both sides find the same piece, it is labelled once.
                if (host == null || used.Contains(host)) continue;
                used.Add(host);

                if (io.numStyle == 1) // one text dot per piece
                {
                    // A dot steps max(0.8 × height, 12% of length) off the cut. If that point is
                    // outside the piece, the roomiest point is used instead.
                    double back = Math.Max(h * 0.8, len * 0.12);
                    Point2d q = new Point2d(j.Anchor.X + px * fs * back, j.Anchor.Y + py * fs * back);
                    if (!host.Contains(q, tol)) { EnsureRoomy(host, tol); q = host.Roomy.Value; }
                    host.Labels.Add(new TextDot(label, new Point3d(q.X, q.Y, 0)));
                    placed++;
                }
                else
                {
                // Place INSIDE the piece, next to the cut: try growing offsets, then the angles, then
                // shrinking heights, then shifts along the cut, until the whole text box fits with
                // clearance from the outline.
                bool done = false;
                Point2d pos = j.Anchor;
                double tH = h, ang = 0;
                foreach (double mul in muls)
                {
                    foreach (double a in angles)
                    {
                        foreach (double f in factors)
                        {
                            double hh = h * f;
                            // Shrinking stops once the height would fall below 1.2. The full
                            // height is always tried.
                            if (hh < 1.2 && f < 1.0) break;
                            double w = TextWidth(label, hh), m = Math.Max(0.35, hh * 0.12);
                            double ca = Math.Cos(a), sa = Math.Sin(a);
                            // Offset is half the rotated box's extent along the normal, plus two
                            // margins, scaled by mul. Example: cut along X, angle 0, w 31, hh 10,
                            // m 1.2 gives 5 + 2.4 = 7.4.
                            double off = ((Math.Abs(w * ca * px + w * sa * py) + Math.Abs(-hh * sa * px + hh * ca * py)) / 2.0 + m * 2.0) * mul;
                            foreach (double sh in shifts)
                            {
                                Point2d q = new Point2d(j.Anchor.X + px * fs * off + dx * len * sh,
                                                        j.Anchor.Y + py * fs * off + dy * len * sh);
                                // Search order is offset multiplier, then angle, then height, then
                                // shift along the cut. The first box that fits ends the whole
                                // search.
                                if (BoxFits(host, q, w, hh, a, m, tol))
                                {
                                    pos = q; tH = hh; ang = a; done = true;
                                    break;
                                }
                            }
                            if (done) break;
                        }
                        if (done) break;
                    }
                    if (done) break;
                }
                // Nothing fit near the cut, so the roomiest point is tried at full height downward
                // over all angles.
                if (!done)
                {
                    EnsureRoomy(host, tol);
                    pos = host.Roomy.Value;
                    ang = 0;
                    // Starting height if even that fails: min(h, 1.2 × clearance), at least 0.6,
                    // horizontal.
                    tH = Math.Max(0.6, Math.Min(h, host.RoomyClear * 1.2));
                    foreach (double a in angles)
                    {
                        foreach (double f in factors)
                        {
                            double th2 = h * f;
                            if (BoxFits(host, pos, TextWidth(label, th2), th2, a, Math.Max(0.2, th2 * 0.1), tol))
                            {
                                tH = th2; ang = a; done = true; break;
                            }
                        }
                        if (done) break;
                    }
                }

                TextEntity td = MakeText(doc, label, pos, ang, tH, fontName);
                if (td != null) { host.Labels.Add(td); placed++; }
                }
            }
            return placed;
        }

        static TextEntity MakeText(RhinoDoc doc, string text, Point2d at, double ang, double h, string fontName)
        {
            // The text plane's X axis points along ang, so the text is rotated about its own
            // centre.
            Plane pl = new Plane(new Point3d(at.X, at.Y, 0),
                                 new Vector3d(Math.Cos(ang), Math.Sin(ang), 0),
                                 new Vector3d(-Math.Sin(ang), Math.Cos(ang), 0));
            DimensionStyle ds = doc.DimStyles.Current;
            TextEntity te = TextEntity.Create(text, pl, ds, false, 0, 0);
            if (te == null) return null;
            try
            {
                // An override style is set only when the current style doesn't already keep text
                // in its plane. Errors leave the style as it is.
                if (ds != null && ds.TextOrientation != TextOrientation.InPlane)
                {
                    // Keep the text in its own plane so the rotation stays as placed.
                    DimensionStyle od = ds.Duplicate();
                    od.TextOrientation = TextOrientation.InPlane;
                    te.SetOverrideDimStyle(od);
                }
            }
            catch { }
            try
            {
                // If the font can't be resolved the style's font stays. The height still comes
                // from h.
                Font f = Font.FromQuartetProperties(fontName, false, false); // regular face
                if (f != null) te.Font = f;
            }
            catch { }
            te.DimensionScale = 1.0;       // take the height directly, not scaled by the style
            te.TextHeight = h;
            // Centred in both directions, so the placement point is the middle of the text box
            // that BoxFits tested.
            te.Justification = TextJustification.Middle | TextJustification.Center;
            te.Plane = pl;
            return te;
        }

        /// <summary>The layer for the number text: blank → the part's own layer; an exact full path
        /// wins; else a name match; else create it as a top-level layer, but never for a name
        /// containing "::".</summary>
        static int LabelLayer(RhinoDoc doc, string layerName, int pieceLayer)
        {
            string nm = (layerName ?? "").Trim();
            if (nm.Length == 0) return pieceLayer;
            int ix = doc.Layers.FindByFullPath(nm, -1);
            if (ix < 0)
            {
                Layer l = doc.Layers.FindName(nm);
                // A name match takes only a live layer.
                if (l != null && !l.IsDeleted) ix = l.Index;
            }
            if (ix < 0 && !nm.Contains("::"))
                ix = doc.Layers.Add(nm, RhinoDrawing.Color.Black);
            if (ix < 0) ix = pieceLayer; // a full path that didn't resolve — never crash the command
            return ix;
        }

        /// <summary>
        /// Move the pieces apart below the source: rows filled left to right in the ordering of
        /// their centres, wrapping at the wider of the set's width and twice the widest piece.
        /// </summary>
        static void Layout(List<SoPiece> pieces, double gap, Dictionary<SoPiece, Vector3d> moves)
        {
            BoundingBox src = BoundingBox.Empty;
            foreach (SoPiece pc in pieces) src.Union(pc.Outer.GetBoundingBox(true));
            // Widest piece and average piece diagonal, both from the pieces' own boxes.
            double biggestW = pieces.Max(p => p.Outer.GetBoundingBox(true).Diagonal.X);
            double avgSize = pieces.Average(p => p.Outer.GetBoundingBox(true).Diagonal.Length);
            // A gap of zero, below zero or NaN becomes max(5, 6% of the average diagonal); e.g.
            // average 200 gives 12.
            if (!(gap > 0)) gap = Math.Max(5.0, avgSize * 0.06);
            // Row width is the wider of the whole set and twice the widest piece, so at least two
            // of the widest pieces fit in a row.
            double width = Math.Max(src.Diagonal.X, biggestW * 2);

            List<Point2d> centers = pieces.Select(p =>
            {
                Point3d c = p.Outer.GetBoundingBox(true).Center;
                return new Point2d(c.X, c.Y);
            }).ToList();
            // Rows start two gaps below the bottom of the source pieces and grow downward.
            double x = src.Min.X, y = src.Min.Y - gap * 2, rowH = 0;
            foreach (int i in SoOrder.Order(centers, 0))
            {
                BoundingBox b = pieces[i].Outer.GetBoundingBox(true);
                double w = b.Diagonal.X, h = b.Diagonal.Y;
                // A piece wraps only when it isn't first in its row, so a piece wider than the row
                // still gets placed.
                if (x > src.Min.X && x + w > src.Min.X + width)
                {
                    x = src.Min.X;
                    y -= rowH + gap;
                    rowH = 0;
                }
                // Moves the piece so its box's left edge sits at x and its top edge at y.
                moves[pieces[i]] = new Vector3d(x - b.Min.X, y - h - b.Min.Y, 0);
                x += w + gap;
                rowH = Math.Max(rowH, h);
            }
        }

        public static List<string> LayerNames(RhinoDoc doc)
        {
            List<string> r = new List<string>();
            foreach (Layer l in doc.Layers)
            {
                // Deleted and reference layers are left out.
                if (l == null || l.IsDeleted || l.IsReference) continue;
                r.Add(l.FullPath);
            }
            return r;
        }

        public static List<string> FontNames()
        {
            // The default font always comes first. The rest are sorted, de-duplicated and skip
            // names starting with "@". A failure in the font list leaves only the default.
            List<string> r = new List<string> { kDefaultFont };
            try
            {
                string[] names = Font.AvailableFontFaceNames();
                if (names != null)
                    foreach (string n in names.Where(s => !string.IsNullOrWhiteSpace(s) && !s.StartsWith("@"))
                                               .Distinct().OrderBy(s => s))
                        if (!r.Contains(n)) r.Add(n);
            }
            catch { }
            return r;
        }
    }
}
