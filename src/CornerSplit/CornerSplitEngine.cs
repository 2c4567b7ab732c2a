/*
 * Splits selected closed outlines, planar faces and solid boards at their corners into separate
 * pieces, then can move the pieces apart and label each one with a number. Run opens a native
 * modeless settings panel and polls it from Rhino's Idle event. When the user confirms, Execute
 * collects the selection and joins loose curves into closed loops. Inside/outside loop pairs
 * (frames) go to AutoSplitFrame; every other shape enters a loop of two corner picks that
 * SplitBrepPiece or SplitCurvePiece cut, and both of those finish in Commit. One Numbering
 * instance hands out label numbers for the whole run, and Opt round-trips through a nine-line text
 * file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Acute.Cmd._AcuteDiag;
using Acute.Cmd._AcuteIni;
using Acute.Cmd.SplitObject;

namespace Acute.Cmd.CornerSplit
{
    /// <summary>
    /// 拐角分割 —— 把线框 / 面 / 实体板在拐角处分成件，可按间距拉开，并给每件放编号标注。
    ///
    /// 两种用法：
    ///   1) 自动：内外成对的双线框(或带一个洞的平面)按内外圈配对的拐角切成边条，每根沿外侧方向拉开
    ///   2) 手动：其余图形点两个拐角点，沿两点连线切成两件，向两侧拉开
    ///
    /// 编号：件有件号时为 <件号>-<号>，同一件号接着往下编；没有件号则用全局流水号。
    /// 标注的字体、图层、最大字高在参数面板里设；字高没设时取"拆分物件"的文字高度(SoUnfoldCfg.Get)。
    /// </summary>
    public static class CornerSplitEngine
    {
        /// <summary>
        /// User-string key set on every label object this command adds, holding the label text.
        /// AdoptExistingDots, NextNumber and FirstFree find earlier labels only through this key,
        /// so renaming it would leave labels already in documents unrecognised.
        /// </summary>
        private const string kDotKey = "AcuteCornerSplit";
        /// <summary>
        /// Smallest angle, in degrees, between the tangents on either side of a parameter for Kinks
        /// to count it as a corner; a bend of 3° or less is treated as smooth.
        /// </summary>
        private const double kKinkDeg = 3.0;
        /// <summary>
        /// Fraction used twice: the automatic spread gap is this share of the outline's
        /// bounding-box diagonal (diagonal 500 → gap 50), and DepthCutter overshoots each thickness
        /// edge by this share of its length.
        /// </summary>
        private const double kAutoGap = 0.1;
        /// <summary>
        /// Font used when no font name is set; FontNames also puts it first in the panel's font
        /// list.
        /// </summary>
        private const string kDefaultFont = "SLF-RHN Architect";
        /// <summary>
        /// Share of the available room that the text height may take; room 10 gives height 6 before
        /// the maximum height is applied.
        /// </summary>
        private const double kTextFill = 0.6;
        /// <summary>
        /// Joins a part number and a running number in label text, and FirstFree relies on the same
        /// separator to read numbers back from earlier labels: part "A12" with number 3 gives
        /// "A12-3".
        /// </summary>
        public const string kPartSep = "-";
        /// <summary>
        /// User-string key that stores the part number on every piece this command writes; PartOf
        /// reads it first, so later runs keep the part number without recognising labels again.
        /// </summary>
        private const string kPartNoKey = "AcutePartNo";

        /// <summary>
        /// Rebuilds SplitObject's session and strip description of this outline, and of its hole if
        /// one is given. SoEngine.PartNoObjects then returns the document objects it links to part
        /// number pn, and callers delete those after a successful split. A blank pn, a null
        /// outline, an outline that cannot be made into a ring, or any exception each give an empty
        /// list; exceptions are also logged.
        /// </summary>
        private static List<Guid> OldPartNoObjects(RhinoDoc doc, Guid outerId, Curve outer, Guid innerId, Curve inner, string pn, double tol)
        {
            List<Guid> result = new List<Guid>();
            if (string.IsNullOrWhiteSpace(pn) || outer == null)
                return result;
            try
            {
                // A non-planar outline falls back to the world XY plane, so the ring is then built
                // from the outline's plain X and Y.
                Plane plane;
                if (!outer.TryGetPlane(out plane, Math.Max(tol, 0.001)))
                    plane = Plane.WorldXY;
                SplitObject.SoSession sess = new SplitObject.SoSession { DocSerial = doc.RuntimeSerialNumber, Plane = plane, Tol = tol };
                // ToLocal maps the outline's plane onto world XY so that RingOf can drop Z and
                // work in 2D; ToWorld is the inverse, kept on the session for SoEngine.
                sess.ToLocal = Transform.PlaneToPlane(plane, Plane.WorldXY);
                sess.ToWorld = Transform.PlaneToPlane(Plane.WorldXY, plane);
                SplitObject.SoRing outRing = RingOf(outer, outerId, sess.ToLocal, tol);
                if (outRing == null)
                    return result;
                SplitObject.SoStrip strip = new SplitObject.SoStrip { Outer = outRing };
                // The hole is optional: if the inner loop cannot be made into a ring, the strip is
                // still matched on its outer ring alone.
                if (inner != null)
                {
                    SplitObject.SoRing inRing = RingOf(inner, innerId, sess.ToLocal, tol);
                    if (inRing != null)
                        strip.Inner.Add(inRing);
                }
                List<string> diag;
                List<Guid> found = SplitObject.SoEngine.PartNoObjects(doc, sess, strip, pn, tol, out diag);
                // Only the first 20 diagnostic lines are written, so that a long list stays
                // readable in the log.
                Log(string.Format("原件号 {0}: 认出 {1} 个", pn, found.Count) + (diag.Count > 0 ? " —— " + string.Join(" | ", diag.Take(20)) : ""));
                return found;
            }
            catch (Exception ex)
            {
                Log("认原件号失败: " + ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Copies the curve into the local plane and reads it as a polyline. An existing polyline
        /// is taken as is; any other curve is approximated first. Only X and Y are kept,
        /// consecutive points closer than 1e-6 are merged, and the repeated closing point is
        /// removed. Fewer than three distinct points returns null. Build runs only after the point
        /// list is final.
        /// </summary>
        private static SplitObject.SoRing RingOf(Curve c, Guid id, Transform toLocal, double tol)
        {
            Curve loc = c.DuplicateCurve();
            loc.Transform(toLocal);
            Polyline poly;
            if (!loc.TryGetPolyline(out poly))
            {
                // Approximation with an angle limit of 4° and a tolerance of the larger of 10×tol
                // and 0.02; with tol 0.001 that is 0.02.
                PolylineCurve pl = loc.ToPolyline(0, 0, RhinoMath.ToRadians(4), 0, 0, Math.Max(tol * 10, 0.02), 0, 0, true);
                if (pl == null || !pl.TryGetPolyline(out poly))
                    return null;
            }
            SplitObject.SoRing ring = new SplitObject.SoRing { Src = loc, SrcId = id };
            foreach (Point3d p in poly)
            {
                Point2d q = new Point2d(p.X, p.Y);
                if (ring.Pts.Count > 0 && ring.Pts[ring.Pts.Count - 1].DistanceTo(q) < 1e-6)
                    continue;
                ring.Pts.Add(q);
            }
            // A closed polyline repeats its first point at the end; removing it leaves each vertex
            // in the ring exactly once.
            if (ring.Pts.Count > 1 && ring.Pts[0].DistanceTo(ring.Pts[ring.Pts.Count - 1]) < 1e-6)
                ring.Pts.RemoveAt(ring.Pts.Count - 1);
            if (ring.Pts.Count < 3)
                return null;
            ring.Build();
            return ring;
        }

        /// <summary>
        /// Counts only deletes that succeed, so an id that is already gone, such as a source that
        /// was deleted earlier, adds nothing to Numbering.OldDeleted.
        /// </summary>
        private static int DeleteObjects(RhinoDoc doc, List<Guid> ids)
        {
            int n = 0;
            foreach (Guid id in ids)
                if (doc.Objects.Delete(id, true))
                    n++;
            return n;
        }

        /// <summary>
        /// Outline used for part-number lookup. A curve piece returns its own curve. A brep returns
        /// the closed outer loop of its largest-area face, so a board's broad face wins over its
        /// thin sides. Faces whose loop cannot be extracted or measured are skipped, and null means
        /// none was usable.
        /// </summary>
        private static Curve OuterOf(Piece pc)
        {
            if (pc.C != null)
                return pc.C;
            if (pc.B == null)
                return null;
            Curve best = null;
            double bestArea = -1;
            foreach (BrepFace f in pc.B.Faces)
            {
                try
                {
                    BrepLoop lp = f.OuterLoop;
                    Curve cv = lp == null ? null : lp.To3dCurve();
                    if (cv == null || !cv.IsClosed)
                        continue;
                    AreaMassProperties amp = AreaMassProperties.Compute(cv);
                    double a = amp == null ? 0 : amp.Area;
                    if (a > bestArea)
                    {
                        bestArea = a;
                        best = cv;
                    }
                }
                catch { }
            }
            return best;
        }

        /// <summary>
        /// Command entry point. It only opens the panel and installs the idle poller; the splitting
        /// itself runs later, in the idle callback, once the panel reports OK.
        /// </summary>
        public static void Run()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                RhinoApp.WriteLine("未找到当前 Rhino 文档。");
                return;
            }

            // Settings are loaded before the panel opens, so the panel starts from the last saved
            // values.
            Opt o = LoadCfg();

            string nativeErr;
            // The panel lives in a native library; if it cannot be loaded, its error text is shown
            // and nothing else runs.
            if (!CornerSplitNative.EnsureLoaded(out nativeErr))
            {
                Dialogs.ShowMessage(nativeErr, "拐角分割");
                return;
            }

            CornerSplitNative.CornerSplitIO io = ToIO(o);
            // Layer and font names are passed as single tab-separated strings.
            string layerList = string.Join("\t", LayerNames(doc));
            string fontList = string.Join("\t", FontNames());
            int mret;
            try
            {
                // The call returns at once without waiting for the user: 1 means a panel is
                // already open, 0 means it opened, and any other value is treated as failure.
                mret = CornerSplitNative.ShowCornerSplitDialogModeless(ref io, layerList, fontList);
            }
            catch (Exception ex)
            {
                Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "拐角分割");
                return;
            }
            if (mret == 1)
            {
                RhinoApp.WriteLine("拐角分割：面板已在打开状态。");
                return;
            }
            if (mret != 0)
            {
                RhinoApp.WriteLine("拐角分割：面板打开失败。");
                return;
            }
            // Runs on every idle tick while the panel is open. A poll result of 0 means the user
            // has not finished, so it returns and waits. Any other result, or an exception from
            // the poll, removes the handler first, so Execute runs at most once per Run. Only state
            // 1 with result 0 splits. State 1 with result 1 saves the panel's settings without
            // splitting, and every other outcome is reported as cancelled. The document captured
            // at Run time is the one split.
            EventHandler onIdle = null;
            onIdle = delegate {
                // The font and layer strings start out empty, not null, before the struct is
                // handed to the poll by reference.
                CornerSplitNative.CornerSplitIO bio = new CornerSplitNative.CornerSplitIO { font = "", layer = "" };
                int result = 1;
                int state;
                try
                {
                    state = CornerSplitNative.CornerSplitDialogPoll(ref bio, ref result);
                }
                catch
                {
                    RhinoApp.Idle -= onIdle;
                    return;
                }
                if (state == 0)
                    return;
                RhinoApp.Idle -= onIdle;
                if (state == 1 && result == 1)
                    SaveCfg(FromIO(bio));
                if (state != 1 || result != 0)
                {
                    RhinoApp.WriteLine("拐角分割：已取消。");
                    return;
                }
                // Settings are saved before Execute, so they are kept even if the split throws.
                Opt oo = FromIO(bio);
                SaveCfg(oo);
                // Exceptions from Execute are caught here, so none escapes from the idle event;
                // the full exception text goes to the log.
                try
                {
                    Execute(doc, oo);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("拐角分割异常：" + ex.Message);
                    Log("异常: " + ex);
                }
            };
            RhinoApp.Idle += onIdle;
        }

        /// <summary>
        /// Does one confirmed run. It collects and copies the selected geometry, joins loose
        /// curves, splits every frame automatically, then lets the user cut the remaining pieces by
        /// picking corner pairs until Enter or nothing is left. All changes go into one undo
        /// record.
        /// </summary>
        private static void Execute(RhinoDoc doc, Opt o)
        {
            // tol falls back to 0.001 when the model tolerance is not positive. eps is 10×tol but
            // at least 0.0001, so tol 0.01 gives eps 0.1. Corners closer than eps count as one
            // point throughout.
            double tol = doc.ModelAbsoluteTolerance > 0 ? doc.ModelAbsoluteTolerance : 0.001;
            double eps = Math.Max(tol * 10, 0.0001);

            GetObject go = new GetObject();
            go.SetCommandPrompt("选择要分割的图形(双线框自动分; 单条闭合线 / 面 / 实体板手动点拐角)");
            go.GeometryFilter = ObjectType.Curve | ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Extrusion;
            go.SubObjectSelect = false;
            go.GroupSelect = false;
            go.EnablePreSelect(true, true);
            // At least one object and no upper limit; pre-selected objects are accepted.
            if (go.GetMultiple(1, 0) != GetResult.Object || go.ObjectCount == 0)
                return;

            List<Piece> raw = new List<Piece>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                ObjRef objRef = go.Object(i);
                RhinoObject ro = objRef.Object();
                if (ro == null)
                    continue;
                // The attributes are copied, so later edits such as removing groups or setting the
                // part number never touch the source object's attributes.
                Piece pc = new Piece { Id = ro.Id, Attr = ro.Attributes.Duplicate() };
                Curve cv = objRef.Curve();
                // Only objects that really are curves become curve pieces. Surfaces, polysurfaces
                // and extrusions are copied as breps, and anything that yields neither is skipped.
                if (cv != null && ro.ObjectType == ObjectType.Curve)
                    pc.C = cv.DuplicateCurve();
                else
                {
                    Brep b = objRef.Brep();
                    if (b == null)
                        continue;
                    pc.B = b.DuplicateBrep();
                }
                // Labels an earlier run grouped with this object are recorded on the piece, so
                // Commit can move them with the new pieces and regroup them.
                AdoptExistingDots(doc, ro, pc);
                raw.Add(pc);
            }
            // Clears the selection before the interactive part, so the picking that follows starts
            // with nothing selected.
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            int stray;
            // Closed curves and breps pass straight through; open curves are joined into closed
            // loops where possible, and stray counts those that could not be joined.
            List<Piece> parents = JoinLoose(raw, tol, out stray);
            Log(string.Format("选中 {0} 个对象 → 闭合线 {1} 条, 面/体 {2} 个, 接不成闭合的散线 {3} 条",
                go.ObjectCount,
                parents.Count(p => p.C != null),
                parents.Count(p => p.B != null),
                stray));
            if (stray > 0)
                RhinoApp.WriteLine(string.Format("拐角分割：有 {0} 条线接不成闭合轮廓，已忽略。", stray));

            // Frames are found first. Every object they consume, including the extra curves joined
            // into their loops, is kept out of the manual list.
            List<Frame> frames = FindFrames(parents, tol);
            HashSet<Guid> inFrame = new HashSet<Guid>(frames.SelectMany(f => f.SrcIds));
            foreach (Frame f in frames)
                Log(string.Format("  框: 外圈拐角 {0} 内圈拐角 {1} 源对象 {2} 面={3}",
                    Kinks(f.Outer, eps).Count, Kinks(f.Inner, eps).Count, f.SrcIds.Count, f.AsBrep));

            List<Piece> manual = new List<Piece>();
            foreach (Piece p in parents)
            {
                if (inFrame.Contains(p.Id))
                    continue;
                ComputeCorners(p, tol, eps);
                // A piece needs at least two corners to be cut between two of them; a piece with
                // fewer is dropped without a message.
                if (p.Corners.Count >= 2)
                    manual.Add(p);
            }

            Log(string.Format("双线框 {0} 个, 转手动 {1} 件; 选项 分散={2} 距离={3} 编号={4}/{5}",
                frames.Count, manual.Count, o.Spread, o.Dist, o.Label, o.NumberMode));

            if (frames.Count == 0 && manual.Count == 0)
            {
                RhinoApp.WriteLine("拐角分割：选中的图形上没找到两个以上的拐角点。");
                return;
            }

            // One numbering state for the whole run, so numbers keep counting across frames and
            // manual cuts instead of starting again.
            Numbering nb = new Numbering(doc);
            int done = 0;
            // BeginUndoRecord gives 0 when no record was started, and the finally block only
            // closes a record that exists. It runs on normal exit, on Enter and on exceptions
            // alike.
            uint ur = doc.BeginUndoRecord("拐角分割");
            try
            {
                int madeFrames = 0;
                int failFrames = 0;
                foreach (Frame fr in frames)
                {
                    string why;
                    // done counts each frame that produced at least one strip as one split,
                    // whatever number of strips it gave.
                    int n = AutoSplitFrame(doc, fr, o, tol, eps, nb, out why);
                    if (n > 0)
                    {
                        madeFrames += n;
                        done++;
                    }
                    else
                    {
                        failFrames++;
                        RhinoApp.WriteLine("拐角分割：有一个双线框没分成 —— " + why);
                    }
                    Log(n > 0 ? string.Format("双线框 → {0} 根边条", n) : "双线框失败: " + why);
                }
                if (frames.Count > 0)
                {
                    RhinoApp.WriteLine(string.Format("拐角分割：自动识别 {0} 个双线框，分成 {1} 根边条", frames.Count, madeFrames)
                        + (failFrames > 0 ? string.Format("，{0} 个没分成。", failFrames) : "。"));
                    doc.Views.Redraw();
                    if (manual.Count > 0)
                        RhinoApp.WriteLine(string.Format("拐角分割：另有 {0} 件不是内外成对的双线框，请手动点两个拐角来分(回车跳过)。", manual.Count));
                }

                // Manual loop. The first pick offers every corner of every remaining piece. The
                // second pick offers only corners of pieces that contain the first point, and
                // never that point itself. Enter at either prompt ends the loop. After a cut the
                // piece is replaced by those of its children that still have two or more corners,
                // so the user can keep cutting the new pieces in the same run.
                while (manual.Count > 0)
                {
                    Point3d p1;
                    if (!PickCorner(Dedupe(manual.SelectMany(p => p.Corners), eps), null, "点第一个拐角点(回车结束)", out p1))
                        break;
                    Point3d p2;
                    if (!PickCorner(Dedupe(manual.Where(p => HasCorner(p, p1, eps)).SelectMany(p => p.Corners), eps)
                            .Where(q => q.DistanceTo(p1) > eps).ToList(), p1, "点第二个拐角点", out p2))
                        break;
                    // If more than one remaining piece holds both points, the one earliest in the
                    // list is cut.
                    Piece pc = manual.FirstOrDefault(p => HasCorner(p, p1, eps) && HasCorner(p, p2, eps));
                    if (pc == null)
                    {
                        RhinoApp.WriteLine("拐角分割：这两个拐角点不在同一件图形上。");
                        continue;
                    }
                    string why;
                    List<Piece> kids;
                    // A brep piece is split with a cutting surface; a curve piece is cut along the
                    // straight line between the two points.
                    if (!(pc.B != null
                        ? SplitBrepPiece(doc, pc, p1, p2, o, tol, eps, nb, out kids, out why)
                        : SplitCurvePiece(doc, pc, p1, p2, o, tol, eps, nb, out kids, out why)))
                    {
                        RhinoApp.WriteLine("拐角分割：" + why);
                        Log("手动分割失败: " + why);
                        continue;
                    }
                    // The parent leaves the list even when none of its children has enough corners
                    // to stay.
                    manual.Remove(pc);
                    foreach (Piece k in kids)
                    {
                        ComputeCorners(k, tol, eps);
                        if (k.Corners.Count >= 2)
                            manual.Add(k);
                    }
                    done++;
                    doc.Views.Redraw();
                    if (manual.Count == 0)
                        break;
                }
            }
            finally
            {
                if (ur != 0)
                    doc.EndUndoRecord(ur);
                doc.Views.Redraw();
            }

            RhinoApp.WriteLine(done > 0
                ? string.Format("拐角分割：完成，共分割 {0} 次", done)
                  + (nb.OldDeleted > 0 ? string.Format("，件上原来的件号删了 {0} 个(新号带着件号)。", nb.OldDeleted) : "。")
                : "拐角分割：未分割。");
        }

        /// <summary>
        /// Lets the user click anywhere and snaps the result to a candidate. The candidate nearest
        /// on screen in the clicked view is used; without a view, the nearest in 3D is used. Object
        /// snaps are turned off, so only the candidate list decides the result. Returns false on
        /// Enter, Esc or an empty candidate list.
        /// </summary>
        private static bool PickCorner(List<Point3d> cands, Point3d? from, string prompt, out Point3d picked)
        {
            picked = Point3d.Unset;
            if (cands == null || cands.Count == 0)
                return false;
            GetPoint gp = new GetPoint();
            gp.SetCommandPrompt(prompt);
            gp.AcceptNothing(true);
            gp.PermitObjectSnap(false);
            // Live preview: the candidate nearest the cursor on screen is drawn large in green and
            // the others small in orange-red. On the second pick the first point is shown in
            // green, with a line to the current candidate.
            gp.DynamicDraw += delegate (object s, GetPointDrawEventArgs e) {
                int near = NearestOnScreen(e.Viewport, cands, e.CurrentPoint);
                for (int i = 0; i < cands.Count; i++)
                    if (i != near)
                        e.Display.DrawPoint(cands[i], PointStyle.RoundControlPoint, 5, System.Drawing.Color.OrangeRed);
                if (from != null)
                {
                    e.Display.DrawPoint(from.Value, PointStyle.RoundControlPoint, 8, System.Drawing.Color.Lime);
                }
                if (near >= 0)
                {
                    e.Display.DrawPoint(cands[near], PointStyle.RoundControlPoint, 8, System.Drawing.Color.Lime);
                    if (from != null)
                        e.Display.DrawLine(from.Value, cands[near], System.Drawing.Color.Lime, 2);
                }
            };
            if (gp.Get() != GetResult.Point)
                return false;
            // The nearest candidate is measured in the view where the click happened, so that it
            // matches the preview the user saw.
            RhinoView view = gp.View();
            RhinoViewport vp = view == null ? null : view.ActiveViewport;
            int best = vp == null ? -1 : NearestOnScreen(vp, cands, gp.Point());
            if (best < 0)
            {
                // Fallback when no viewport is known: plain 3D distance to the clicked point.
                double bd = double.MaxValue;
                for (int i = 0; i < cands.Count; i++)
                {
                    double d = cands[i].DistanceTo(gp.Point());
                    if (d < bd)
                    {
                        bd = d;
                        best = i;
                    }
                }
            }
            if (best < 0)
                return false;
            picked = cands[best];
            return true;
        }

        /// <summary>
        /// Compares squared pixel distances in the viewport's client coordinates, so a corner that
        /// lies far away in depth but right under the cursor still wins. Returns -1 for a null
        /// viewport or an empty list, and the first minimum on ties.
        /// </summary>
        private static int NearestOnScreen(RhinoViewport vp, List<Point3d> pts, Point3d cursorWorld)
        {
            if (vp == null)
                return -1;
            Point2d c = vp.WorldToClient(cursorWorld);
            int best = -1;
            double bd = double.MaxValue;
            for (int i = 0; i < pts.Count; i++)
            {
                Point2d s = vp.WorldToClient(pts[i]);
                double d = (s.X - c.X) * (s.X - c.X) + (s.Y - c.Y) * (s.Y - c.Y);
                if (d < bd)
                {
                    bd = d;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Corners of a brep come from all of its loops, filtered by BrepCorners; a curve piece
        /// uses its own kinks.
        /// </summary>
        private static void ComputeCorners(Piece pc, double tol, double eps)
        {
            pc.Corners = pc.B != null ? BrepCorners(pc.B, tol, eps) : Kinks(pc.C, eps);
        }

        /// <summary>
        /// Collects candidate parameters at every G1 discontinuity and at the start of every
        /// segment, then keeps those where the tangents on the two sides differ by more than
        /// kKinkDeg. Parameters within 1e-9 of the domain length from either end are skipped. For a
        /// closed curve the seam is tested on its own by comparing the tangent arriving at the end
        /// with the one leaving the start. The ends of an open curve never count. Points are merged
        /// within eps.
        /// </summary>
        private static List<Point3d> Kinks(Curve c, double eps)
        {
            List<Point3d> res = new List<Point3d>();
            if (c == null)
                return res;
            Interval dom = c.Domain;
            double len = dom.Length;
            if (len <= 0)
                return res;
            List<double> ts = new List<double>();
            double t = dom.Min;
            double dt;
            int guard = 0;
            // At most 20000 steps, and the loop stops if the next discontinuity does not advance
            // past t, so it always ends.
            while (guard++ < 20000 && c.GetNextDiscontinuity(Continuity.G1_continuous, t, dom.Max, out dt))
            {
                if (dt <= t)
                    break;
                ts.Add(dt);
                t = dt;
            }
            // 两段光滑曲线端点相交但并不连续地相接，GetNextDiscontinuity 看不出来
            try
            {
                // Each segment start is projected onto the whole curve to get its parameter there.
                // Duplicates of discontinuities found above do no harm, because Dedupe merges the
                // resulting points.
                Curve[] segs = c.DuplicateSegments();
                if (segs != null && segs.Length > 1)
                    foreach (Curve sg in segs)
                    {
                        double ts2;
                        if (sg != null && c.ClosestPoint(sg.PointAtStart, out ts2))
                            ts.Add(ts2);
                    }
            }
            catch { }
            double minAng = RhinoMath.ToRadians(kKinkDeg);
            double guardLen = len * 1e-9;
            foreach (double tt in ts)
            {
                // Ends are handled by the seam test below, or ignored on open curves, so a corner
                // at the seam is not added twice.
                if (tt - dom.Min <= guardLen || dom.Max - tt <= guardLen)
                    continue;
                if (IsKink(c, tt, tt, minAng))
                    res.Add(c.PointAt(tt));
            }
            // Compares the tangent arriving at the end with the tangent leaving the start, which
            // is the only test that sees a corner on the seam of a closed curve.
            if (c.IsClosed && IsKink(c, dom.Max, dom.Min, minAng))
                res.Add(c.PointAtStart);
            return Dedupe(res, eps);
        }

        /// <summary>
        /// Unitizes the first derivatives taken from below tBelow and above tAbove and compares the
        /// angle between them in radians. A square corner gives π/2, well above 3° (about 0.052). A
        /// zero-length tangent or a failed evaluation counts as no kink.
        /// </summary>
        private static bool IsKink(Curve c, double tBelow, double tAbove, double minAng)
        {
            try
            {
                Vector3d[] da = c.DerivativeAt(tBelow, 1, CurveEvaluationSide.Below);
                Vector3d[] db = c.DerivativeAt(tAbove, 1, CurveEvaluationSide.Above);
                if (da == null || db == null || da.Length < 2 || db.Length < 2)
                    return false;
                Vector3d u = da[1];
                Vector3d v = db[1];
                if (!u.Unitize() || !v.Unitize())
                    return false;
                return Vector3d.VectorAngle(u, v) > minAng;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gathers the kinks of every loop of every face and keeps a point only if each loop
        /// passing within eps of it also has a kink there. A point that is a corner on one face's
        /// loop but lies on a straight run of a neighbouring face's loop is therefore dropped. The
        /// eps-inflated bounding boxes skip far-away loops before the closest-point test.
        /// </summary>
        private static List<Point3d> BrepCorners(Brep b, double tol, double eps)
        {
            List<Curve> cv = new List<Curve>();
            List<BoundingBox> bb = new List<BoundingBox>();
            List<List<Point3d>> ks = new List<List<Point3d>>();
            foreach (BrepLoop lp in b.Loops)
            {
                Curve c = null;
                try { c = lp.To3dCurve(); } catch { }
                if (c == null)
                    continue;
                BoundingBox box = c.GetBoundingBox(false);
                box.Inflate(eps);
                cv.Add(c);
                bb.Add(box);
                ks.Add(Kinks(c, eps));
            }
            List<Point3d> res = new List<Point3d>();
            // The merged list keeps the first occurrence of each point, so the order of the loops
            // decides which copy of a shared corner survives.
            foreach (Point3d p in Dedupe(ks.SelectMany(k => k), eps))
            {
                bool keep = true;
                for (int i = 0; i < cv.Count && keep; i++)
                {
                    if (!bb[i].Contains(p))
                        continue;
                    double t;
                    if (!cv[i].ClosestPoint(p, out t, eps))
                        continue;
                    if (!ks[i].Any(k => k.DistanceTo(p) <= eps))
                        keep = false;
                }
                if (keep)
                    res.Add(p);
            }
            return res;
        }

        /// <summary>
        /// Keeps a point only if no point already kept lies within eps, and preserves the input
        /// order. Merging is not chained: with a–b and b–c within eps but a–c not, a and c both
        /// stay. The cost is quadratic in the number of points.
        /// </summary>
        private static List<Point3d> Dedupe(IEnumerable<Point3d> pts, double eps)
        {
            List<Point3d> res = new List<Point3d>();
            foreach (Point3d p in pts)
                if (!res.Any(q => q.DistanceTo(p) <= eps))
                    res.Add(p);
            return res;
        }

        private static bool HasCorner(Piece p, Point3d pt, double eps)
        {
            return p.Corners.Any(q => q.DistanceTo(pt) <= eps);
        }

        /// <summary>
        /// Adds one label and returns every object id it created, so the caller can group them with
        /// the piece. Each object gets the label text under kDotKey, so later runs can find and
        /// number from it. LabelStyle 1 gives a text dot only. Otherwise real text is built and,
        /// when ToCurves is set, added as curves; if no curve was added the text entity itself is
        /// used. If no text could be made at all, a dot is used instead.
        /// </summary>
        private static List<Guid> AddLabel(RhinoDoc doc, Opt o, string text, Point3d at, Vector3d xdir, Vector3d normal, double room, int pieceLayer)
        {
            List<Guid> res = new List<Guid>();
            // 放进标注图层(没指定就是件所在的图层)
            ObjectAttributes attr = new ObjectAttributes { LayerIndex = LabelLayer(doc, o, pieceLayer) };
            attr.SetUserString(kDotKey, text);
            // 默认放真实文字(可炸成曲线)，放不出来再退回注释点
            if (o.LabelStyle != 1)
            {
                // Any exception while building or adding text is logged and leads to the dot
                // fallback below.
                try
                {
                    TextEntity te = MakeText(doc, o, text, at, xdir, normal, room);
                    if (te != null)
                    {
                        // Explode is tried first; if it gives nothing, the outlines are generated
                        // from the text's style or the current style.
                        if (o.ToCurves)
                        {
                            Curve[] segs = null;
                            try { segs = te.Explode(); } catch { }
                            if (segs == null || segs.Length == 0)
                                try { segs = te.CreateCurves(te.DimensionStyle ?? doc.DimStyles.Current, false, 1.0, 0); } catch { }
                            if (segs != null)
                                foreach (Curve cv in segs)
                                    if (cv != null)
                                    {
                                        Guid cg = doc.Objects.AddCurve(cv, attr.Duplicate());
                                        if (cg != Guid.Empty)
                                            res.Add(cg);
                                    }
                        }
                        // Reached with nothing added either when ToCurves is off or when curve
                        // conversion gave no usable curves.
                        if (res.Count == 0)
                        {
                            Guid gid = doc.Objects.AddText(te, attr.Duplicate());
                            if (gid != Guid.Empty)
                                res.Add(gid);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("放文字失败, 退回注释点: " + ex.Message);
                }
                if (res.Count > 0)
                    return res;
            }
            // Reached for dot style, or when text could not be placed.
            Guid did = doc.Objects.AddTextDot(new TextDot(text, at), attr);
            if (did != Guid.Empty)
                res.Add(did);
            return res;
        }

        // 字高没设或是 0 → 取"拆分物件"里的文字高度；还没设过就取它的默认 15
        private static double AutoCap()
        {
            // Any exception while reading that setting also gives 15, so a missing or broken
            // setting never leaves a label without height.
            try
            {
                double h = SoUnfoldCfg.Get().TextHeight;
                return h > 0 ? h : 15.0;
            }
            catch
            {
                return 15.0;
            }
        }

        // 真实文字。沿 xdir 排字，字高按 room 定，不超过最大字高
        private static TextEntity MakeText(RhinoDoc doc, Opt o, string text, Point3d at, Vector3d xdir, Vector3d normal, double room)
        {
            // A zero normal falls back to world Z. The normal is then flipped so its first nonzero
            // component among Z, Y, X is positive: (0,0,-1) becomes (0,0,1). Faces pointing
            // opposite ways thus get the same text plane.
            if (!normal.Unitize())
                normal = Vector3d.ZAxis;
            // 法线归一个方向，字不会因为法线朝向不同而翻面
            if (normal.Z < -1e-9 || (Math.Abs(normal.Z) <= 1e-9 && (normal.Y < -1e-9 || (Math.Abs(normal.Y) <= 1e-9 && normal.X < 0))))
                normal = -normal;
            // Removes the normal component from xdir so the reading direction lies in the face. If
            // nothing is left, the fallback is world Y × normal, and world X after that.
            xdir = xdir - xdir * normal * normal;
            if (!xdir.Unitize())
                xdir = Vector3d.CrossProduct(Vector3d.YAxis, normal);
            if (!xdir.Unitize())
                xdir = Vector3d.XAxis;
            Vector3d v = Vector3d.CrossProduct(normal, xdir);
            // 基准跟面走，字就跟着面转
            Vector3d by = Vector3d.CrossProduct(Vector3d.YAxis, normal);
            if (!by.Unitize())
                by = Vector3d.XAxis;           // Y 向上和面法线重合的情况
            // Reference axes for the face. For a face in the XY plane with normal Z, by = Y×Z = X
            // and bx = Z×by = Y.
            Vector3d bx = Vector3d.CrossProduct(normal, by);
            // 排字方向与基准反向时翻过来，免得字倒着
            double cx = xdir * by;
            // When xdir points against by, or is square to it and points against bx, both xdir and
            // v are negated. This turns the text around so it does not read upside down, and the
            // plane normal xdir×v stays the same. In the XY plane, xdir = -X gives cx = -1 and
            // becomes +X.
            double cz = xdir * bx;
            if (cx < -1e-6 || (Math.Abs(cx) <= 1e-6 && cz < 0))
            {
                xdir = -xdir;
                v = -v;
            }
            Plane plane = new Plane(at, xdir, v);
            // Height is room × kTextFill, capped at MaxHeight, or at AutoCap when no maximum is
            // set. Room 40 with the automatic cap of 15 gives 24, cut to 15; room 10 gives 6.
            // Without room the cap itself is used.
            double cap = room > 0 ? room * kTextFill : 0;
            double top = o.MaxHeight > 0 ? o.MaxHeight : AutoCap();
            if (top > 0)
                cap = (cap <= 0 || cap > top) ? top : cap;
            if (cap <= 0)
                cap = 1.0;
            // 直接引用文档里的当前标注样式，不新建
            DimensionStyle style = doc.DimStyles.Current;
            // Built with the document's current dimension style as its base.
            TextEntity te = TextEntity.Create(text, plane, style, false, 0, 0);
            if (te == null)
                return null;
            try
            {
                // An empty font name means the default font; if the face cannot be created, the
                // style's font stays.
                Font f = Font.FromQuartetProperties(string.IsNullOrWhiteSpace(o.FontName) ? kDefaultFont : o.FontName, false, false);
                if (f != null)
                    te.Font = f;
            }
            catch { }
            // 标注缩放归 1
            te.DimensionScale = 1.0;
            te.TextHeight = cap;
            // 文字以标注点为中心
            te.Justification = TextJustification.MiddleCenter;
            te.Plane = plane;
            return te;
        }

        // 用户指定了图层就放那里(没有就新建)，没指定就放件自己的图层
        private static int LabelLayer(RhinoDoc doc, Opt o, int pieceLayer)
        {
            // A blank name keeps the label on the piece's layer. Otherwise the name is looked up
            // as a full path, then as a plain name. A new black layer is created only for names
            // without "::", and if nothing is found or created the piece's layer is used.
            string name = (o.LayerName ?? "").Trim();
            if (name.Length == 0)
                return pieceLayer;
            int li = doc.Layers.FindByFullPath(name, -1);
            if (li < 0)
            {
                Layer lay = doc.Layers.FindName(name);
                if (lay != null && !lay.IsDeleted)
                    li = lay.Index;
            }
            if (li < 0 && !name.Contains("::"))
                li = doc.Layers.Add(name, System.Drawing.Color.Black);
            return li < 0 ? pieceLayer : li;
        }

        private static Point3d LabelPoint(RhinoObject obj)
        {
            // A dot's label point is its anchor; text, curves and any other label object use the
            // centre of their bounding box.
            TextDot d = obj.Geometry as TextDot;
            if (d != null)
                return d.Point;
            return obj.Geometry.GetBoundingBox(true).Center;
        }

        // 跳过已删除和参照的图层
        private static List<string> LayerNames(RhinoDoc doc)
        {
            List<string> ns = new List<string>();
            foreach (Layer lay in doc.Layers)
            {
                if (lay == null || lay.IsDeleted || lay.IsReference)
                    continue;
                // Full paths keep nested layers that share a short name apart in the panel's list.
                ns.Add(lay.FullPath);
            }
            return ns;
        }

        private static List<string> FontNames()
        {
            // The default font always comes first; the rest are sorted and de-duplicated, and
            // names beginning with "@" are left out. If enumeration fails, the list holds only the
            // default font.
            List<string> ns = new List<string> { kDefaultFont };
            try
            {
                string[] all = Font.AvailableFontFaceNames();
                if (all != null)
                    foreach (string n in all.Where(s => !string.IsNullOrWhiteSpace(s) && !s.StartsWith("@")).Distinct().OrderBy(s => s))
                        if (!ns.Contains(n))
                            ns.Add(n);
            }
            catch { }
            return ns;
        }

        private static List<Piece> JoinLoose(List<Piece> raw, double tol, out int left)
        {
            // Closed curves and all breps pass through unchanged. Open curves are joined with a
            // tolerance of the larger of 2.1×tol and 0.01 (tol 0.001 gives 0.01), and a joined
            // curve whose ends are that close is closed. Each closed result claims every open
            // curve not yet taken whose midpoint lies within twice that distance of it. The first
            // claimed curve supplies the loop's id and attributes, and the others go to ExtraIds
            // so they are deleted with it. left is the number of open curves no loop claimed.
            left = 0;
            List<Piece> res = raw.Where(p => p.C == null || p.C.IsClosed).ToList();
            List<Piece> loose = raw.Where(p => p.C != null && !p.C.IsClosed).ToList();
            if (loose.Count == 0)
                return res;
            double join = Math.Max(tol * 2.1, 0.01);
            Curve[] joined = null;
            try { joined = Curve.JoinCurves(loose.Select(p => p.C), join); } catch { }
            HashSet<Guid> taken = new HashSet<Guid>();
            if (joined != null)
                foreach (Curve jc in joined)
                {
                    if (jc == null)
                        continue;
                    // Nearly closed results are closed here so they are not discarded by the
                    // IsClosed check that follows.
                    if (!jc.IsClosed && jc.PointAtStart.DistanceTo(jc.PointAtEnd) <= join)
                        jc.MakeClosed(join);
                    if (!jc.IsClosed)
                        continue;
                    // Membership is decided geometrically, by each curve's midpoint, because
                    // JoinCurves returns only geometry and no link back to its inputs.
                    List<Piece> comp = new List<Piece>();
                    foreach (Piece p in loose)
                    {
                        if (taken.Contains(p.Id))
                            continue;
                        double t;
                        if (jc.ClosestPoint(p.C.PointAtNormalizedLength(0.5), out t, join * 2))
                            comp.Add(p);
                    }
                    if (comp.Count == 0)
                        continue;
                    foreach (Piece p in comp)
                        taken.Add(p.Id);
                    Piece made = new Piece { Id = comp[0].Id, C = jc, Attr = comp[0].Attr };
                    made.ExtraIds.AddRange(comp.Skip(1).Select(p => p.Id));
                    res.Add(made);
                }
            left = loose.Count(p => !taken.Contains(p.Id));
            return res;
        }

        private static void Log(string line)
        {
            // Writes only when diagnostics are enabled. Lines are appended with a timestamp to
            // ri/cornersplit.log beside the plug-in assembly, and any I/O error is swallowed so
            // logging never stops the command.
            if (!AcuteDiag.Enabled)
                return;
            try
            {
                string dir = System.IO.Path.GetDirectoryName(typeof(CornerSplitEngine).Assembly.Location);
                if (string.IsNullOrEmpty(dir))
                    return;
                string ri = System.IO.Path.Combine(dir, "ri");
                System.IO.Directory.CreateDirectory(ri);
                System.IO.File.AppendAllText(System.IO.Path.Combine(ri, "cornersplit.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch { }
        }

        // 双线框：带一个洞的单平面，或一条闭合线里正好套着一条闭合线
        private static List<Frame> FindFrames(List<Piece> raw, double tol)
        {
            // Brep frames: exactly one planar face with exactly two loops, one of type Outer and
            // one of type Inner; any other shape stays a manual piece.
            List<Frame> res = new List<Frame>();
            foreach (Piece p in raw.Where(x => x.B != null))
            {
                if (p.B.Faces.Count != 1)
                    continue;
                BrepFace face = p.B.Faces[0];
                if (!face.IsPlanar(Math.Max(tol, 0.001)) || face.Loops.Count != 2)
                    continue;
                Curve outer = null;
                Curve inner = null;
                foreach (BrepLoop lp in face.Loops)
                {
                    Curve c = null;
                    try { c = lp.To3dCurve(); } catch { }
                    if (c == null)
                        continue;
                    if (lp.LoopType == BrepLoopType.Outer)
                        outer = c;
                    else if (lp.LoopType == BrepLoopType.Inner)
                        inner = c;
                }
                if (outer == null || inner == null || !outer.IsClosed || !inner.IsClosed)
                    continue;
                Frame fb = new Frame { Outer = outer, Inner = inner, Attr = p.Attr, AsBrep = true };
                fb.SrcIds.Add(p.Id);
                res.Add(fb);
            }

            // Curve frames come from nesting. For each closed loop, around lists the other loops
            // that contain its start point. A loop at even depth that has exactly one loop one
            // level deeper inside it is an outer loop paired with that child. A rectangle with one
            // inner rectangle gives depths 0 and 1 and one frame. An outline with two holes has
            // two children and gives no frame. An island inside a hole has depth 2 and can start a
            // new frame.
            List<Piece> loops = raw.Where(p => p.C != null && p.C.IsClosed).ToList();
            List<Plane> planes = new List<Plane>();
            foreach (Piece p in loops)
            {
                Plane pl;
                // Each loop's own plane is used for its containment test, with world XY when the
                // loop is not planar.
                planes.Add(p.C.TryGetPlane(out pl, Math.Max(tol, 0.001)) ? pl : Plane.WorldXY);
            }
            // 每条线被哪些线包着
            List<List<int>> around = new List<List<int>>();
            for (int i = 0; i < loops.Count; i++)
            {
                List<int> hold = new List<int>();
                // Containment is judged from a single point, the loop's start, so loops are
                // assumed to lie wholly inside or outside one another.
                Point3d start = loops[i].C.PointAtStart;
                for (int j = 0; j < loops.Count; j++)
                {
                    if (i == j)
                        continue;
                    try
                    {
                        if (loops[j].C.Contains(start, planes[j], tol) == PointContainment.Inside)
                            hold.Add(j);
                    }
                    catch { }
                }
                around.Add(hold);
            }
            for (int i = 0; i < loops.Count; i++)
            {
                if (around[i].Count % 2 != 0)
                    continue;
                List<int> kids = new List<int>();
                for (int j = 0; j < loops.Count; j++)
                    if (around[j].Count == around[i].Count + 1 && around[j].Contains(i))
                        kids.Add(j);
                if (kids.Count != 1)
                    continue;
                Piece inPc = loops[kids[0]];
                Frame fc = new Frame { Outer = loops[i].C, Inner = inPc.C, Attr = loops[i].Attr, AsBrep = false };
                fc.SrcIds.Add(loops[i].Id);
                fc.SrcIds.AddRange(loops[i].ExtraIds);
                fc.SrcIds.Add(inPc.Id);
                fc.SrcIds.AddRange(inPc.ExtraIds);
                res.Add(fc);
            }
            return res;
        }

        private static bool SplitAtCorners(Curve closed, List<Point3d> corners, out List<Curve> segs)
        {
            // Moves the seam to the first corner so that corner becomes both ends of the domain.
            // The other corners are projected to parameters; those within 1e-9 of the domain
            // length from the ends are skipped, and the rest are sorted and merged within that
            // same distance. Consecutive parameters bound the segments, so a rectangle with 4
            // corners gives 4 segments starting at corner 0. Fails if a corner cannot be
            // projected, no interior cut remains, a trim fails, or fewer than two segments result.
            // Requires a non-empty corner list.
            segs = new List<Curve>();
            Curve c = closed.DuplicateCurve();
            double t0;
            if (!c.ClosestPoint(corners[0], out t0))
                return false;
            c.ChangeClosedCurveSeam(t0);
            List<double> ts = new List<double>();
            double guardLen = c.Domain.Length * 1e-9;
            for (int i = 1; i < corners.Count; i++)
            {
                double t;
                if (!c.ClosestPoint(corners[i], out t))
                    return false;
                if (t - c.Domain.Min <= guardLen || c.Domain.Max - t <= guardLen)
                    continue;
                ts.Add(t);
            }
            if (ts.Count == 0)
                return false;
            ts.Sort();
            List<double> cuts = new List<double> { c.Domain.Min };
            foreach (double t in ts)
                if (t - cuts[cuts.Count - 1] > guardLen)
                    cuts.Add(t);
            cuts.Add(c.Domain.Max);
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                Curve sg = c.Trim(cuts[i], cuts[i + 1]);
                if (sg == null)
                    return false;
                segs.Add(sg);
            }
            return segs.Count >= 2;
        }

        private static int CornerIndex(List<Point3d> corners, Point3d p, double eps)
        {
            // Index of the nearest corner, accepted only within 10×eps (eps 0.01 allows 0.1);
            // otherwise -1.
            int i = Nearest(corners, p);
            if (i < 0 || !(corners[i].DistanceTo(p) <= eps * 10))
                return -1;
            return i;
        }

        /// <summary>
        /// Turns one frame into edge strips. Outer and inner corners are paired and both loops are
        /// cut at the pairs. Each outer segment is matched with the inner segment between the same
        /// pair and closed into a strip. Strips are moved outward, numbered, labelled and grouped.
        /// Returns the number of strips written; 0 means failure, and then why says why and nothing
        /// in the document has changed. The frame's sources are deleted only after at least one
        /// strip is written.
        /// </summary>
        private static int AutoSplitFrame(RhinoDoc doc, Frame f, Opt o, double tol, double eps, Numbering nb, out string why)
        {
            why = null;
            List<Point3d> outerK = Kinks(f.Outer, eps);
            List<Point3d> innerK = Kinks(f.Inner, eps);
            if (outerK.Count < 2 || innerK.Count < 2)
            {
                why = "外圈或内圈上的拐角不足两个。";
                return 0;
            }
            // 内外圈的拐角互为最近才算一对
            List<Point3d> outC = new List<Point3d>();
            List<Point3d> inC = new List<Point3d>();
            // Pair k is outC[k] with inC[k]. An outer corner without a mutual partner is ignored,
            // so it never becomes a cut, and a strip can then span a corner that was not paired.
            for (int i = 0; i < outerK.Count; i++)
            {
                int j = Nearest(innerK, outerK[i]);
                if (j >= 0 && Nearest(outerK, innerK[j]) == i)
                {
                    outC.Add(outerK[i]);
                    inC.Add(innerK[j]);
                }
            }
            if (outC.Count < 2)
            {
                why = "内外圈的拐角配不上对。";
                return 0;
            }
            List<Curve> outSegs;
            List<Curve> inSegs;
            // Both loops must split; segment i of each is not assumed to line up, and the match is
            // done below by corner indices.
            if (!SplitAtCorners(f.Outer, outC, out outSegs) || !SplitAtCorners(f.Inner, inC, out inSegs))
            {
                why = "在拐角处断不开。";
                return 0;
            }
            Plane plane;
            if (!f.Outer.TryGetPlane(out plane, Math.Max(tol, 0.001)))
                plane = Plane.WorldXY;
            // The gap is measured from the outer loop's diagonal, so every strip of one frame
            // moves the same distance.
            double diag = f.Outer.GetBoundingBox(true).Diagonal.Length;
            double gap = GapOf(o, diag);

            List<Curve> strips = new List<Curve>();
            List<Vector3d> dirs = new List<Vector3d>();
            List<Point3d[]> labelAt = new List<Point3d[]>();
            List<int[]> ends = new List<int[]>();
            List<Vector3d[]> tangents = new List<Vector3d[]>();
            List<double[]> rooms = new List<double[]>();
            // Working copy of the inner segments; each is removed once matched, so no inner edge
            // is used by two strips.
            List<Curve> innerLeft = new List<Curve>(inSegs);
            foreach (Curve os in outSegs)
            {
                // Both ends of an outer segment must map to pair indices. The inner partner must
                // join the same two pairs, in either direction, and if several do, the one whose
                // midpoint lies nearest wins.
                int ia = CornerIndex(outC, os.PointAtStart, eps);
                int ib = CornerIndex(outC, os.PointAtEnd, eps);
                if (ia < 0 || ib < 0)
                {
                    why = "外圈分段对不上拐角。";
                    return 0;
                }
                Curve match = null;
                double bestD = double.MaxValue;
                Point3d mid = os.PointAtNormalizedLength(0.5);
                foreach (Curve cand in innerLeft)
                {
                    int ja = CornerIndex(inC, cand.PointAtStart, eps);
                    int jb = CornerIndex(inC, cand.PointAtEnd, eps);
                    if (!((ja == ia && jb == ib) || (ja == ib && jb == ia)))
                        continue;
                    double d = cand.PointAtNormalizedLength(0.5).DistanceTo(mid);
                    if (d < bestD)
                    {
                        bestD = d;
                        match = cand;
                    }
                }
                if (match == null)
                {
                    why = "有一段外边找不到对应的内边。";
                    return 0;
                }
                innerLeft.Remove(match);
                Curve ins = match.DuplicateCurve();
                // The inner edge is oriented to start at the inner corner of pair ia, like the
                // outer edge. The two connecting lines then join matching corners: end to end and
                // start to start.
                if (ins.PointAtStart.DistanceTo(inC[ia]) > ins.PointAtEnd.DistanceTo(inC[ia]))
                    ins.Reverse();
                // Outer edge, end connector, inner edge and start connector must join into exactly
                // one closed curve, or the whole frame fails before anything is written.
                Curve[] joined = Curve.JoinCurves(new Curve[]
                {
                    os.DuplicateCurve(),
                    new LineCurve(os.PointAtEnd, ins.PointAtEnd),
                    ins.DuplicateCurve(),
                    new LineCurve(ins.PointAtStart, os.PointAtStart)
                }, Math.Max(tol, eps));
                if (joined == null || joined.Length != 1 || !joined[0].IsClosed)
                {
                    why = "有一根边条合并后闭合不上。";
                    return 0;
                }
                // 拉开方向：垂直于外边、朝外
                Vector3d chord = os.PointAtEnd - os.PointAtStart;
                // plane normal × chord is square to the outer edge within the plane, and it is
                // flipped to agree with the vector from the inner midpoint to the outer midpoint.
                // A chord of zero length uses that vector directly.
                Vector3d dir = Vector3d.CrossProduct(plane.Normal, chord);
                Vector3d toOut = mid - ins.PointAtNormalizedLength(0.5);
                if (!dir.Unitize())
                {
                    dir = toOut;
                    dir.Unitize();
                }
                else if (dir * toOut < 0)
                    dir = -dir;
                // 标注放在两端往里收一点、内外边之间
                double lenO = os.GetLength();
                double lenI = ins.GetLength();
                // inset = min(1.5 × the wider of the two end widths, 0.3 × the shorter edge
                // length). End widths of 20 and lengths of 500 and 460 give min(30, 138) = 30, so
                // the labels sit 30 in from each end.
                double inset = Math.Min(Math.Max(os.PointAtStart.DistanceTo(ins.PointAtStart), os.PointAtEnd.DistanceTo(ins.PointAtEnd)) * 1.5, Math.Min(lenO, lenI) * 0.3);
                Point3d o0 = os.PointAtLength(inset);
                Point3d i0 = ins.PointAtLength(inset);
                Point3d o1 = os.PointAtLength(lenO - inset);
                Point3d i1 = ins.PointAtLength(lenI - inset);
                double t;
                // The inner label point is moved to the point on the inner edge nearest the outer
                // one, so each label sits straight across the strip and the room is the strip's
                // true width there.
                if (ins.ClosestPoint(o0, out t))
                    i0 = ins.PointAt(t);
                if (ins.ClosestPoint(o1, out t))
                    i1 = ins.PointAt(t);
                // The outer edge's tangent at each label point is the text direction, with the
                // chord as fallback; MakeText may still turn it around to keep the text readable.
                Vector3d tan0 = chord;
                Vector3d tan1 = chord;
                if (os.ClosestPoint(o0, out t))
                    tan0 = os.TangentAt(t);
                if (os.ClosestPoint(o1, out t))
                    tan1 = os.TangentAt(t);
                strips.Add(joined[0]);
                dirs.Add(dir);
                labelAt.Add(new Point3d[] { Mid(o0, i0), Mid(o1, i1) });
                ends.Add(new int[] { ia, ib });
                tangents.Add(new Vector3d[] { tan0, tan1 });
                rooms.Add(new double[] { o0.DistanceTo(i0), o1.DistanceTo(i1) });
            }

            // The first source id is the outer loop's object, or the face, and it decides the part
            // number.
            Guid srcId = f.SrcIds.Count > 0 ? f.SrcIds[0] : Guid.Empty;
            string pn = nb.PartOf(srcId, f.Outer, tol);
            // Old part-number objects are searched for only when a part number is known.
            List<Guid> old = pn == null
                ? new List<Guid>()
                : OldPartNoObjects(doc, srcId, f.Outer, f.SrcIds.Count > 1 ? f.SrcIds[1] : Guid.Empty, f.Inner, pn, tol);
            // Reserves one number per corner pair, two in NumberMode 1, and none when labelling is
            // off; 4 pairs in mode 1 reserve first to first+7.
            int first = nb.Reserve(pn, o.Label ? (o.NumberMode == 1 ? outC.Count * 2 : outC.Count) : 0);
            ObjectAttributes attr = f.Attr.Duplicate();
            // The strips are taken out of the source's groups; those groups are not reused for the
            // new pieces.
            attr.RemoveFromAllGroups();
            // The part number is stored on each strip so later runs read it straight from the
            // attribute.
            if (pn != null)
                attr.SetUserString(kPartNoKey, pn);

            int made = 0;
            for (int i = 0; i < strips.Count; i++)
            {
                // Each strip moves the full gap along its own outward direction; the label points
                // get the same move below.
                Transform move = Transform.Translation(dirs[i] * gap);
                Curve strip = strips[i];
                if (gap > 0)
                    strip.Transform(move);
                Guid id = Guid.Empty;
                if (f.AsBrep)
                {
                    // A face-based frame gets planar breps; if one cannot be made, or a
                    // curve-based frame is being split, the strip is added as a curve.
                    Brep[] bs = Brep.CreatePlanarBreps(strip, Math.Max(tol, 0.001));
                    if (bs != null && bs.Length != 0)
                        id = doc.Objects.AddBrep(bs[0], attr.Duplicate());
                }
                if (id == Guid.Empty)
                    id = doc.Objects.AddCurve(strip, attr.Duplicate());
                if (id == Guid.Empty)
                    continue;
                made++;
                if (!o.Label)
                    continue;
                List<Guid> members = new List<Guid> { id };
                for (int e = 0; e < 2; e++)
                {
                    int corner = ends[i][e];
                    // Mode 0: the end at pair k gets first+k, so two strips meeting at a corner
                    // show the same number. Mode 1: the start end gets first+2k+1 and the finish
                    // end first+2k, so the two strips at a corner get consecutive numbers. With
                    // first=5, a strip from pair 1 to pair 2 shows 6 and 7 in mode 0, and 8 and 9
                    // in mode 1.
                    int no = o.NumberMode == 1 ? first + corner * 2 + (e == 0 ? 1 : 0) : first + corner;
                    Point3d at = labelAt[i][e];
                    if (gap > 0)
                        at.Transform(move);
                    members.AddRange(AddLabel(doc, o, Numbering.Text(pn, no), at, tangents[i][e], plane.Normal, rooms[i][e], attr.LayerIndex));
                }
                // Each strip forms a new group with its labels, so they move together.
                if (members.Count > 1)
                {
                    int gi = doc.Groups.Add();
                    if (gi >= 0)
                        doc.Groups.AddToGroup(gi, members);
                }
            }
            // Nothing was written, so the reserved numbers are handed back and the sources stay.
            if (made == 0)
            {
                why = "边条写不进文档。";
                nb.Release(pn, first);
                return 0;
            }
            // Old part-number objects that are also sources were already deleted above, so they
            // are left out and not counted twice.
            foreach (Guid id in f.SrcIds)
                doc.Objects.Delete(id, true);
            nb.OldDeleted += DeleteObjects(doc, old.Where(x => !f.SrcIds.Contains(x)).ToList());
            return made;
        }

        private static Point3d Mid(Point3d a, Point3d b)
        {
            return a + (b - a) * 0.5;
        }

        private static int Nearest(List<Point3d> pts, Point3d p)
        {
            int best = -1;
            double bd = double.MaxValue;
            for (int i = 0; i < pts.Count; i++)
            {
                double d = pts[i].DistanceTo(p);
                if (d < bd)
                {
                    bd = d;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Cuts a brep piece along the line p1→p2. It picks the largest face whose boundary holds
        /// both points, gets the face normal at the midpoint, builds a cutting surface and splits.
        /// Solid parts are capped, then numbers are reserved and Commit writes the parts. On
        /// failure why is set, false is returned, and the document is unchanged.
        /// </summary>
        private static bool SplitBrepPiece(RhinoDoc doc, Piece pc, Point3d p1, Point3d p2, Opt o, double tol, double eps, Numbering nb, out List<Piece> kids, out string why)
        {
            kids = null;
            why = null;
            Brep brep = pc.B;
            Vector3d along = p2 - p1;
            double span = along.Length;
            if (span <= eps || !along.Unitize())
            {
                why = "两个拐角点重合。";
                return false;
            }
            // 两点都在边界上的面里取最大的
            BrepFace face = null;
            double faceArea = -1;
            // Area comes from a one-face copy; a face whose area cannot be computed counts as 0,
            // but it can still be chosen if it is the only candidate.
            foreach (BrepFace bf in brep.Faces)
            {
                if (!OnFaceBoundary(bf, p1, eps) || !OnFaceBoundary(bf, p2, eps))
                    continue;
                double area = 0;
                try
                {
                    using (Brep one = bf.DuplicateFace(false))
                    {
                        AreaMassProperties amp = AreaMassProperties.Compute(one);
                        if (amp != null)
                            area = amp.Area;
                    }
                }
                catch { }
                if (area > faceArea)
                {
                    faceArea = area;
                    face = bf;
                }
            }
            if (face == null)
            {
                why = "这两个拐角点不在同一个面上。";
                return false;
            }
            // onFace is the point on the face nearest the midpoint. The normal is flipped on
            // reversed faces so it points the way the face does in the brep.
            Point3d mid = p1 + (p2 - p1) * 0.5;
            Point3d onFace = mid;
            Vector3d normal = Vector3d.ZAxis;
            double u, v;
            if (face.ClosestPoint(mid, out u, out v))
            {
                onFace = face.PointAt(u, v);
                normal = face.NormalAt(u, v);
                if (face.OrientationIsReversed)
                    normal = -normal;
            }
            // Removes the part of the normal along the cut line, so normal, along and side form a
            // right-handed frame. side = normal × along lies in the face, square to the cut.
            normal -= normal * along * along;
            if (!normal.Unitize())
            {
                why = "算不出分割方向(面法线与两点连线平行)。";
                return false;
            }
            Vector3d side = Vector3d.CrossProduct(normal, along);
            if (!side.Unitize())
            {
                why = "算不出分割方向。";
                return false;
            }
            // The bounding-box diagonal sizes the normal cutter, the automatic gap and the label
            // offset, with span as fallback.
            double size = brep.GetBoundingBox(true).Diagonal.Length;
            if (size <= 0)
                size = span;

            Brep[] parts = null;
            Vector3d depth1;
            Vector3d depth2 = Vector3d.Zero;
            // A cutter that follows the board's thickness edges is preferred when both corners
            // have exactly one straight thickness edge, so a slanted edge is cut along its own
            // slope. The extension beyond the corners is 1% of span, then 5%, at least 2×eps; span
            // 200 gives 2, then 10. At each extension the thickness cutter is tried first and then
            // the normal cutter.
            bool hasDepth = DepthEdge(brep, face, p1, eps, tol, out depth1) && DepthEdge(brep, face, p2, eps, tol, out depth2);
            foreach (double frac in new double[] { 0.01, 0.05 })
            {
                double ext = Math.Max(span * frac, eps * 2);
                if (hasDepth)
                {
                    parts = TrySplit(brep, DepthCutter(p1, p2, along, depth1, depth2, ext, eps, tol), tol);
                    if (parts != null)
                        break;
                }
                parts = TrySplit(brep, NormalCutter(p1, p2, along, normal, ext, size, tol), tol);
                if (parts != null)
                    break;
            }
            if (parts == null)
            {
                why = "沿这两点切不开(两点之间可能本来就是一条边，或连线不在图形里)。";
                return false;
            }
            // Only a solid input is capped, so its parts stay closed; if capping fails, the open
            // part is kept.
            if (brep.IsSolid)
            {
                for (int i = 0; i < parts.Length; i++)
                {
                    try
                    {
                        Brep capped = parts[i].CapPlanarHoles(tol);
                        if (capped != null)
                            parts[i] = capped;
                    }
                    catch { }
                }
            }
            double gap = GapOf(o, size);
            // Labels sit this far from the cut line on each side: the larger of 5×eps and the
            // smaller of 6% of span and 4% of size. Span 200 and size 300 give 12.
            double offset = Math.Max(Math.Min(span * 0.06, size * 0.04), eps * 5);
            List<Guid> old = new List<Guid>();
            // The part number is looked up once per original piece. Children inherit PartKnown, so
            // cutting a child again neither looks it up nor deletes old objects a second time.
            if (!pc.PartKnown)
            {
                pc.PartNo = nb.PartOf(pc.Id, OuterOf(pc), tol);
                pc.PartKnown = true;
                if (pc.PartNo != null)
                    old = OldPartNoObjects(doc, pc.Id, OuterOf(pc), Guid.Empty, null, pc.PartNo, tol);
            }
            // Mode 1 takes two consecutive numbers and the part on the negative side gets the
            // lower one; mode 0 takes one number that both parts share.
            int noMinus = nb.Reserve(pc.PartNo, o.NumberMode == 1 ? 2 : 1);
            int noPlus = o.NumberMode == 1 ? noMinus + 1 : noMinus;
            List<GeometryBase> geos = new List<GeometryBase>();
            List<int> signs = new List<int>();
            List<Point3d> dotAt = new List<Point3d>();
            foreach (Brep part in parts)
            {
                Point3d center = part.GetBoundingBox(true).Center;
                try
                {
                    AreaMassProperties amp = AreaMassProperties.Compute(part);
                    if (amp != null)
                        center = amp.Centroid;
                }
                catch { }
                // A part's side is the sign of its centroid's offset from onFace along side, with
                // the bounding-box centre if mass properties fail. The label point is pulled onto
                // the part, or left at the offset point if that fails.
                int sign = (center - onFace) * side >= 0 ? 1 : -1;
                Point3d want = onFace + side * (offset * sign);
                Point3d at = part.ClosestPoint(want);
                if (!at.IsValid)
                    at = want;
                geos.Add(part);
                signs.Add(sign);
                dotAt.Add(at);
            }
            kids = Commit(doc, pc, geos, signs, dotAt, side, gap, noMinus, noPlus, o, along, normal, offset * 2);
            // The source objects are left out here because Commit has already deleted them.
            nb.OldDeleted += DeleteObjects(doc, old.Where(x => x != pc.Id && !pc.ExtraIds.Contains(x)).ToList());
            return true;
        }

        /// <summary>
        /// A split counts only if it gives two or more parts; null, an exception or a single part
        /// return null, so the caller tries the next cutter.
        /// </summary>
        private static Brep[] TrySplit(Brep brep, Brep cutter, double tol)
        {
            if (cutter == null)
                return null;
            try
            {
                Brep[] parts = brep.Split(cutter, tol);
                if (parts != null && parts.Length >= 2)
                    return parts;
            }
            catch { }
            return null;
        }

        // 沿法线立起来的一块切割面
        private static Brep NormalCutter(Point3d p1, Point3d p2, Vector3d d, Vector3d n, double ext, double h, double tol)
        {
            // Rectangle along the chord extended by ext at both ends, reaching h along the normal
            // on each side; with h the brep's diagonal it passes through the whole piece.
            Point3d a = p1 - d * ext;
            Point3d b = p2 + d * ext;
            return Brep.CreateFromCornerPoints(a - n * h, b - n * h, b + n * h, a + n * h, tol);
        }

        // 沿两个拐角处的厚度边立起来的切割面
        private static Brep DepthCutter(Point3d p1, Point3d p2, Vector3d d, Vector3d v1, Vector3d v2, double ext, double eps, double tol)
        {
            // Four-corner surface from the extended chord to the far ends of the two thickness
            // edges, overshot at both sides by 10% of each edge's length, at least 2×eps. An
            // 18-thick board overshoots by 1.8. If the edges differ, the surface is twisted.
            Vector3d u1 = v1;
            Vector3d u2 = v2;
            if (!u1.Unitize() || !u2.Unitize())
                return null;
            double over1 = Math.Max(v1.Length * kAutoGap, eps * 2);
            double over2 = Math.Max(v2.Length * kAutoGap, eps * 2);
            Point3d a = p1 - d * ext;
            Point3d b = p2 + d * ext;
            return Brep.CreateFromCornerPoints(a - u1 * over1, b - u2 * over2, b + v2 + u2 * over2, a + v1 + u1 * over1, tol);
        }

        // 拐角顶点上不在该面的那条边，只有一条且是直线时才算厚度边
        private static bool DepthEdge(Brep brep, BrepFace face, Point3d p, double eps, double tol, out Vector3d vec)
        {
            // Finds the brep vertex within eps of p and looks at its edges that do not belong to
            // the chosen face. There must be exactly one such edge, and it must be straight; a
            // curved one fails at once. vec runs from p to that edge's other end and must be
            // longer than eps.
            vec = Vector3d.Zero;
            BrepVertex vertex = null;
            foreach (BrepVertex vx in brep.Vertices)
            {
                if (vx.Location.DistanceTo(p) <= eps)
                {
                    vertex = vx;
                    break;
                }
            }
            if (vertex == null)
                return false;
            // Edges bounding the chosen face lie in the face and cannot be thickness edges.
            HashSet<int> faceEdges = new HashSet<int>(face.AdjacentEdges());
            int count = 0;
            foreach (int ei in vertex.EdgeIndices())
            {
                if (faceEdges.Contains(ei))
                    continue;
                BrepEdge edge = brep.Edges[ei];
                if (edge == null || !edge.IsLinear(tol))
                    return false;
                Point3d other = edge.PointAtStart.DistanceTo(p) <= eps ? edge.PointAtEnd : edge.PointAtStart;
                vec = other - p;
                count++;
            }
            return count == 1 && vec.Length > eps;
        }

        /// <summary>
        /// True when the point lies within eps of any loop of the face, outer or inner; loops that
        /// cannot be extracted are skipped.
        /// </summary>
        private static bool OnFaceBoundary(BrepFace f, Point3d p, double eps)
        {
            foreach (BrepLoop lp in f.Loops)
            {
                Curve c = null;
                try { c = lp.To3dCurve(); } catch { }
                double t;
                if (c != null && c.ClosestPoint(p, out t, eps))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Cuts a closed curve piece along the straight line p1→p2. Moving the seam to p1 makes the
        /// domain run from p1 all the way round to p1, so trimming at p2 gives one half p1→p2 and
        /// the other p2→p1. Each half is closed with a straight chord. The result is refused when
        /// either half already is that straight line, since then there is nothing to cut.
        /// </summary>
        private static bool SplitCurvePiece(RhinoDoc doc, Piece pc, Point3d p1, Point3d p2, Opt o, double tol, double eps, Numbering nb, out List<Piece> kids, out string why)
        {
            kids = null;
            why = null;
            Vector3d along = p2 - p1;
            double span = along.Length;
            if (span <= eps || !along.Unitize())
            {
                why = "两个拐角点重合。";
                return false;
            }
            Curve c = pc.C.DuplicateCurve();
            double t1;
            if (!c.ClosestPoint(p1, out t1))
            {
                why = "第一个点不在曲线上。";
                return false;
            }
            // The seam must move before p2 is projected, because the parameter t2 has to be read
            // on the re-seamed curve.
            c.ChangeClosedCurveSeam(t1);
            double t2;
            if (!c.ClosestPoint(p2, out t2))
            {
                why = "第二个点不在曲线上。";
                return false;
            }
            Curve[] halves = new Curve[2];
            halves[0] = c.Trim(c.Domain.Min, t2);
            halves[1] = c.Trim(t2, c.Domain.Max);
            if (halves[0] == null || halves[1] == null)
            {
                why = "曲线在这两点处断不开。";
                return false;
            }
            foreach (Curve half in halves)
            {
                // A half that is a straight line as long as span means the two points are the ends
                // of an existing edge.
                if (half.IsLinear(tol) && Math.Abs(half.GetLength() - span) <= eps)
                {
                    why = "两点之间本来就是一条直边，没什么可分的。";
                    return false;
                }
            }
            Plane pl;
            // The normal of the curve's plane, or world Z when the curve is not planar; side is
            // built from it as in SplitBrepPiece.
            Vector3d normal = pc.C.TryGetPlane(out pl, Math.Max(tol, 0.001)) ? pl.Normal : Vector3d.ZAxis;
            normal -= normal * along * along;
            if (!normal.Unitize())
            {
                why = "算不出分割方向。";
                return false;
            }
            Vector3d side = Vector3d.CrossProduct(normal, along);
            if (!side.Unitize())
            {
                why = "算不出分割方向。";
                return false;
            }
            Point3d mid = p1 + (p2 - p1) * 0.5;
            double size = pc.C.GetBoundingBox(true).Diagonal.Length;
            if (size <= 0)
                size = span;
            double gap = GapOf(o, size);
            double offset = Math.Max(Math.Min(span * 0.06, size * 0.04), eps * 5);
            List<Guid> old = new List<Guid>();
            if (!pc.PartKnown)
            {
                pc.PartNo = nb.PartOf(pc.Id, OuterOf(pc), tol);
                pc.PartKnown = true;
                if (pc.PartNo != null)
                    old = OldPartNoObjects(doc, pc.Id, OuterOf(pc), Guid.Empty, null, pc.PartNo, tol);
            }
            int noMinus = nb.Reserve(pc.PartNo, o.NumberMode == 1 ? 2 : 1);
            int noPlus = o.NumberMode == 1 ? noMinus + 1 : noMinus;
            List<GeometryBase> geos = new List<GeometryBase>();
            List<int> signs = new List<int>();
            List<Point3d> dotAt = new List<Point3d>();
            foreach (Curve half in halves)
            {
                // The chord closes each half into its own loop; both halves must close, or nothing
                // is written.
                Curve[] closed = Curve.JoinCurves(new Curve[] { half, new LineCurve(half.PointAtEnd, half.PointAtStart) }, tol);
                if (closed == null || closed.Length != 1 || !closed[0].IsClosed)
                {
                    why = "分出来的轮廓闭合不上。";
                    return false;
                }
                Point3d center = half.PointAtNormalizedLength(0.5);
                try
                {
                    AreaMassProperties amp = AreaMassProperties.Compute(closed[0]);
                    if (amp != null)
                        center = amp.Centroid;
                }
                catch { }
                // The side is taken from the area centroid of the closed half, with the half's
                // midpoint as fallback. The label point is offset from the cut's midpoint and is
                // not pulled onto the piece.
                int sign = (center - mid) * side >= 0 ? 1 : -1;
                geos.Add(closed[0]);
                signs.Add(sign);
                dotAt.Add(mid + side * (offset * sign));
            }
            kids = Commit(doc, pc, geos, signs, dotAt, side, gap, noMinus, noPlus, o, along, normal, offset * 2);
            nb.OldDeleted += DeleteObjects(doc, old.Where(x => x != pc.Id && !pc.ExtraIds.Contains(x)).ToList());
            return true;
        }

        /// <summary>
        /// 0 when spreading is off; otherwise Dist if it is positive, else 10% of the diagonal, so
        /// Dist 0 with diagonal 800 gives 80.
        /// </summary>
        private static double GapOf(Opt o, double diag)
        {
            if (!o.Spread)
                return 0;
            return o.Dist > 0 ? o.Dist : diag * kAutoGap;
        }

        // 把分出的件写进文档：原有标注按远近分给各件，拉开，加新编号，各自成组，删掉原件
        private static List<Piece> Commit(RhinoDoc doc, Piece parent, List<GeometryBase> geos, List<int> signs, List<Point3d> dotAt, Vector3d side, double gap, int noMinus, int noPlus, Opt o, Vector3d along, Vector3d normal, double room)
        {
            // Each old label goes to the part nearest its label point, where being inside a closed
            // planar curve counts as distance 0. Ties go to the lower index.
            List<Guid>[] dotsOf = new List<Guid>[geos.Count];
            for (int i = 0; i < geos.Count; i++)
                dotsOf[i] = new List<Guid>();
            foreach (Guid id in parent.Dots)
            {
                RhinoObject ro = doc.Objects.FindId(id);
                if (ro == null)
                    continue;
                Point3d at = LabelPoint(ro);
                int best = 0;
                double bd = double.MaxValue;
                for (int k = 0; k < geos.Count; k++)
                {
                    double d = DistTo(geos[k], at);
                    if (d < bd)
                    {
                        bd = d;
                        best = k;
                    }
                }
                dotsOf[best].Add(id);
            }
            // The new pieces are taken out of the parent's label group, which is deleted at the
            // end, and they carry the part number forward.
            ObjectAttributes attr = parent.Attr.Duplicate();
            if (parent.GroupIdx >= 0)
                attr.RemoveFromGroup(parent.GroupIdx);
            if (parent.PartNo != null)
                attr.SetUserString(kPartNoKey, parent.PartNo);

            List<Piece> kids = new List<Piece>();
            for (int m = 0; m < geos.Count; m++)
            {
                // Each part moves half the gap on its own side, so the two parts end up one full
                // gap apart: gap 80 moves each by 40.
                Transform move = Transform.Translation(side * (gap * 0.5 * signs[m]));
                bool moved = gap > 0;
                if (moved)
                    geos[m].Transform(move);
                Guid id = Guid.Empty;
                Brep b = geos[m] as Brep;
                Curve c = geos[m] as Curve;
                if (b != null)
                    id = doc.Objects.AddBrep(b, attr.Duplicate());
                else if (c != null)
                    id = doc.Objects.AddCurve(c, attr.Duplicate());
                if (id == Guid.Empty)
                    continue;
                // Exactly one of B or C is set, matching the geometry just added; the child
                // inherits the part number, and whether it was already looked up, from its parent.
                Piece kid = new Piece { Id = id, B = b, C = c, Attr = attr.Duplicate(), PartNo = parent.PartNo, PartKnown = parent.PartKnown };
                foreach (Guid dot in dotsOf[m])
                {
                    RhinoObject ro = doc.Objects.FindId(dot);
                    if (ro == null)
                        continue;
                    // Moved labels leave the parent's group before joining the child's new group.
                    if (parent.GroupIdx >= 0)
                    {
                        ObjectAttributes da = ro.Attributes.Duplicate();
                        da.RemoveFromGroup(parent.GroupIdx);
                        doc.Objects.ModifyAttributes(ro, da, true);
                    }
                    if (moved)
                        doc.Objects.Transform(dot, move, true);
                    kid.Dots.Add(dot);
                }
                Point3d at = dotAt[m];
                if (moved)
                    at.Transform(move);
                // The number is chosen by side: the positive side gets noPlus and the negative
                // side noMinus, which are equal in mode 0.
                if (o.Label)
                    kid.Dots.AddRange(AddLabel(doc, o, Numbering.Text(parent.PartNo, signs[m] >= 0 ? noPlus : noMinus), at, along, normal, room, attr.LayerIndex));
                // The child gets a fresh group with its labels. It is recorded in GroupIdx and
                // Attr so a later cut of this child removes and deletes it in the same way.
                if (kid.Dots.Count > 0)
                {
                    int gi = doc.Groups.Add();
                    if (gi >= 0)
                    {
                        List<Guid> members = new List<Guid> { id };
                        members.AddRange(kid.Dots);
                        doc.Groups.AddToGroup(gi, members);
                        kid.GroupIdx = gi;
                        kid.Attr.AddToGroup(gi);
                    }
                }
                kids.Add(kid);
            }
            // The parent and every curve joined into it are deleted, along with its label group if
            // it had one.
            doc.Objects.Delete(parent.Id, true);
            foreach (Guid id in parent.ExtraIds)
                doc.Objects.Delete(id, true);
            if (parent.GroupIdx >= 0)
            {
                try { doc.Groups.Delete(parent.GroupIdx); } catch { }
            }
            return kids;
        }

        /// <summary>
        /// Distance from a point to a brep or curve. A point inside a closed planar curve gives 0,
        /// so a label inside an outline goes to that outline rather than to a nearer edge of
        /// another piece. Failures give double.MaxValue.
        /// </summary>
        private static double DistTo(GeometryBase g, Point3d p)
        {
            Brep b = g as Brep;
            if (b != null)
            {
                Point3d q = b.ClosestPoint(p);
                return q.IsValid ? q.DistanceTo(p) : double.MaxValue;
            }
            Curve c = g as Curve;
            if (c != null)
            {
                Plane pl;
                if (c.IsClosed && c.TryGetPlane(out pl, 0.001) && c.Contains(p, pl, 1e-6) == PointContainment.Inside)
                    return 0;
                double t;
                if (!c.ClosestPoint(p, out t))
                    return double.MaxValue;
                return c.PointAt(t).DistanceTo(p);
            }
            return double.MaxValue;
        }

        // 件若已和本命令放的标注成组，记下组号和那些标注
        private static void AdoptExistingDots(RhinoDoc doc, RhinoObject obj, Piece pc)
        {
            // Checks the object's groups in order. The first group with any member that carries
            // kDotKey becomes the piece's label group, and only those marked members count as its
            // labels, so the piece itself and other members are left out.
            int[] groups = obj.Attributes.GetGroupList();
            if (groups == null)
                return;
            foreach (int gi in groups)
            {
                RhinoObject[] members = doc.Objects.FindByGroup(gi);
                if (members == null)
                    continue;
                List<Guid> dots = members
                    .Where(m => !string.IsNullOrEmpty(m.Attributes.GetUserString(kDotKey)))
                    .Select(m => m.Id)
                    .ToList();
                if (dots.Count == 0)
                    continue;
                pc.GroupIdx = gi;
                pc.Dots = dots;
                return;
            }
        }

        // 文档里纯数字标注的最大号 + 1
        private static int NextNumber(RhinoDoc doc)
        {
            int max = 0;
            try
            {
                foreach (RhinoObject ro in doc.Objects.FindByUserString(kDotKey, "*", true))
                {
                    int v;
                    // Labels with a part number, such as "A-3", fail to parse and are ignored;
                    // with no numeric labels the counter starts at 1.
                    if (int.TryParse(ro.Attributes.GetUserString(kDotKey), out v) && v > max)
                        max = v;
                }
            }
            catch { }
            return max + 1;
        }

        private static string CfgPath
        {
            // The file name is resolved to a full path by AcuteIni.PathOf.
            get { return AcuteIni.PathOf("RhinoCornerSplitConfig.txt", null, null); }
        }

        /// <summary>
        /// Reads one value per line in a fixed order: spread, distance, number mode, label on/off,
        /// label style, font, max height, to-curves, layer. A missing file or missing trailing
        /// lines leave the defaults, and any exception while reading is swallowed. Afterwards
        /// negative distance and height become 0, and any mode or style other than 1 becomes 0.
        /// </summary>
        private static Opt LoadCfg()
        {
            Opt cfg = new Opt();
            try
            {
                if (!System.IO.File.Exists(CfgPath))
                    return cfg;
                string[] lines = System.IO.File.ReadAllLines(CfgPath);
                if (lines.Length > 0)
                    bool.TryParse(lines[0], out cfg.Spread);
                if (lines.Length > 1)
                    double.TryParse(lines[1], NumberStyles.Float, CultureInfo.InvariantCulture, out cfg.Dist);
                if (lines.Length > 2)
                    int.TryParse(lines[2], out cfg.NumberMode);
                if (lines.Length > 3)
                    bool.TryParse(lines[3], out cfg.Label);
                if (lines.Length > 4)
                    int.TryParse(lines[4], out cfg.LabelStyle);
                if (lines.Length > 5 && !string.IsNullOrWhiteSpace(lines[5]))
                    cfg.FontName = lines[5];
                if (lines.Length > 6)
                    double.TryParse(lines[6], NumberStyles.Float, CultureInfo.InvariantCulture, out cfg.MaxHeight);
                if (lines.Length > 7)
                    bool.TryParse(lines[7], out cfg.ToCurves);
                if (lines.Length > 8)
                    cfg.LayerName = lines[8] ?? "";
            }
            catch { }
            if (cfg.Dist < 0)
                cfg.Dist = 0;
            if (cfg.NumberMode != 1)
                cfg.NumberMode = 0;
            if (cfg.LabelStyle != 1)
                cfg.LabelStyle = 0;
            if (cfg.MaxHeight < 0)
                cfg.MaxHeight = 0;
            return cfg;
        }

        private static void SaveCfg(Opt o)
        {
            try
            {
                // Writes the same order LoadCfg reads. Numbers use the invariant culture so the
                // file reads back the same under any regional settings. Write errors are ignored.
                System.IO.File.WriteAllLines(CfgPath, new string[]
                {
                    o.Spread.ToString(),
                    o.Dist.ToString(CultureInfo.InvariantCulture),
                    o.NumberMode.ToString(),
                    o.Label.ToString(),
                    o.LabelStyle.ToString(),
                    o.FontName ?? kDefaultFont,
                    o.MaxHeight.ToString(CultureInfo.InvariantCulture),
                    o.ToCurves.ToString(),
                    o.LayerName ?? ""
                });
            }
            catch { }
        }

        /// <summary>
        /// Booleans become 0/1 for the native struct, and an empty font name becomes the default
        /// font.
        /// </summary>
        private static CornerSplitNative.CornerSplitIO ToIO(Opt o)
        {
            return new CornerSplitNative.CornerSplitIO
            {
                spreadDist = o.Dist,
                spread = o.Spread ? 1 : 0,
                numberMode = o.NumberMode,
                label = o.Label ? 1 : 0,
                labelStyle = o.LabelStyle,
                toCurves = o.ToCurves ? 1 : 0,
                maxHeight = o.MaxHeight,
                font = string.IsNullOrWhiteSpace(o.FontName) ? kDefaultFont : o.FontName,
                layer = o.LayerName ?? ""
            };
        }

        /// <summary>
        /// Normalises panel values the way LoadCfg does: non-positive distance and height become 0,
        /// and any value other than 1 for mode or style becomes 0.
        /// </summary>
        private static Opt FromIO(CornerSplitNative.CornerSplitIO io)
        {
            return new Opt
            {
                Spread = io.spread != 0,
                Dist = io.spreadDist > 0 ? io.spreadDist : 0,
                NumberMode = io.numberMode == 1 ? 1 : 0,
                Label = io.label != 0,
                LabelStyle = io.labelStyle == 1 ? 1 : 0,
                ToCurves = io.toCurves != 0,
                MaxHeight = io.maxHeight > 0 ? io.maxHeight : 0,
                FontName = string.IsNullOrWhiteSpace(io.font) ? kDefaultFont : io.font,
                LayerName = io.layer ?? ""
            };
        }

        /// <summary>
        /// One inside/outside loop pair. SrcIds lists every document object deleted when the frame
        /// splits, and AsBrep decides whether strips are written as planar breps or as curves.
        /// </summary>
        private class Frame
        {
            public Curve Outer, Inner;
            /// <summary>
            /// The outer loop's ids come first, so SrcIds[0] is the object whose part number is
            /// used.
            /// </summary>
            public List<Guid> SrcIds = new List<Guid>();
            public ObjectAttributes Attr;
            public bool AsBrep;
        }

        private class Piece
        {
            /// <summary>
            /// Document object the piece was read from, or that Commit wrote; for a joined loop,
            /// the first of its curves.
            /// </summary>
            public Guid Id;
            public Brep B;
            public Curve C;
            public ObjectAttributes Attr;
            public string PartNo;
            /// <summary>
            /// Separates "looked up, no part number" from "not looked up yet", because PartNo is
            /// null in both cases.
            /// </summary>
            public bool PartKnown;
            /// <summary>
            /// Corner points offered for manual picking; ComputeCorners fills it.
            /// </summary>
            public List<Point3d> Corners = new List<Point3d>();
            /// <summary>
            /// Label objects that move and regroup with this piece.
            /// </summary>
            public List<Guid> Dots = new List<Guid>();
            /// <summary>
            /// Group shared by the piece and its labels, or -1; Commit removes it from the new
            /// pieces and deletes it.
            /// </summary>
            public int GroupIdx = -1;
            /// <summary>
            /// Other curves joined into this loop; they are deleted with the piece and never count
            /// as old part-number objects.
            /// </summary>
            public List<Guid> ExtraIds = new List<Guid>();
        }

        /// <summary>
        /// 分割编号。有件号的件按件号各自接着往下编，没件号的件走全局流水号。
        /// </summary>
        public class Numbering
        {
            /// <summary>
            /// Next free number for each part number, created on first use from FirstFree.
            /// </summary>
            private readonly Dictionary<string, int> _part = new Dictionary<string, int>();
            private readonly RhinoDoc _doc;
            public int Common;              // 没件号的件
            /// <summary>
            /// Total old part-number objects deleted during the run, shown in the final message.
            /// </summary>
            public int OldDeleted;
            /// <summary>
            /// Part marks and texts are read from the document once, on first need, and cached for
            /// the rest of the run.
            /// </summary>
            private List<SoEngine.SoPartMark> _marks;
            private List<string> _texts;

            /// <summary>
            /// common is the first running number to give to pieces without a part number.
            /// </summary>
            public Numbering(RhinoDoc doc, int common)
            {
                _doc = doc;
                Common = common;
            }

            /// <summary>
            /// Running numbers continue after the highest plain numeric label already in the
            /// document.
            /// </summary>
            public Numbering(RhinoDoc doc)
                : this(doc, NextNumber(doc))
            {
            }

            // 件的件号：先看件上记的属性，没有再由 SplitObject 按文档里的件号标注认
            public string PartOf(Guid id, Curve outer, double tol)
            {
                // A missing object gives null. Part numbers from the attribute or from recognition
                // are trimmed, and a blank result is null.
                try
                {
                    RhinoObject ro = _doc.Objects.FindId(id);
                    if (ro == null)
                        return null;
                    string s = ro.Attributes.GetUserString(kPartNoKey);
                    if (!string.IsNullOrWhiteSpace(s))
                        return s.Trim();
                    if (outer == null)
                        return null;
                    if (_marks == null)
                        _marks = SoEngine.PartMarks(_doc);
                    Plane pl;
                    if (!outer.TryGetPlane(out pl, Math.Max(tol, 0.001)))
                        pl = Plane.WorldXY;
                    string pn = SoEngine.PartNoOf(ro, outer, _marks, pl, tol);
                    return string.IsNullOrWhiteSpace(pn) ? null : pn.Trim();
                }
                catch (Exception ex)
                {
                    Log("认件号失败: " + ex.Message);
                    return null;
                }
            }

            // 取 count 个连续号，返回第一个
            public int Reserve(string pn, int count)
            {
                // Returns the first of count consecutive numbers and advances the counter: Common
                // 7 with count 2 returns 7 and leaves 9. A part number used for the first time
                // starts from FirstFree.
                if (string.IsNullOrEmpty(pn))
                {
                    int f0 = Common;
                    Common += count;
                    return f0;
                }
                int f;
                if (!_part.TryGetValue(pn, out f))
                    f = FirstFree(pn);
                _part[pn] = f + count;
                return f;
            }

            // 上一次取的这些号用不上了（该件最后还是没分成）—— 退回去
            public void Release(string pn, int first)
            {
                // Sets the counter back to first, which undoes cleanly only when that was the
                // latest reservation for the key, as in AutoSplitFrame's failure path.
                if (string.IsNullOrEmpty(pn))
                    Common = first;
                else
                    _part[pn] = first;
            }

            // 这个件号此前最大编到了几 —— 接着往下编，不和已有的同号件撞上
            private int FirstFree(string pn)
            {
                // Scans this command's labels for text starting with pn plus the separator, then
                // the document's texts through SoEngine.MaxNumbered, and returns the highest
                // number + 1. Labels "A-1" and "A-4" give 5; errors are swallowed, and no match
                // gives 1.
                int max = 0;
                string pre = pn + kPartSep;
                try
                {
                    foreach (RhinoObject ro in _doc.Objects.FindByUserString(kDotKey, "*", true))
                    {
                        string s = ro.Attributes.GetUserString(kDotKey);
                        int v;
                        if (s == null || !s.StartsWith(pre, StringComparison.Ordinal))
                            continue;
                        if (int.TryParse(s.Substring(pre.Length), out v) && v > max)
                            max = v;
                    }
                    if (_texts == null)
                        _texts = SoEngine.AllTexts(_doc);
                    max = Math.Max(max, SoEngine.MaxNumbered(_texts, pre, ""));
                }
                catch { }
                return max + 1;
            }

            // 有件号为 <件号>-<号>，否则只有号
            public static string Text(string pn, int no)
            {
                return string.IsNullOrEmpty(pn) ? no.ToString() : pn + kPartSep + no;
            }
        }

        /// <summary>
        /// Settings for one run, saved and loaded in the order of the config file.
        /// </summary>
        public class Opt
        {
            public bool Spread;
            /// <summary>
            /// Spread distance; 0 means automatic, 10% of the diagonal.
            /// </summary>
            public double Dist;
            /// <summary>
            /// 0 gives one number per corner or cut; 1 gives two consecutive numbers, one for each
            /// side.
            /// </summary>
            public int NumberMode;
            /// <summary>
            /// 0 gives real text (with dots only as fallback); 1 gives text dots.
            /// </summary>
            public int LabelStyle;
            /// <summary>
            /// Maximum text height; 0 means the text height from the "拆分物件" settings, else 15.
            /// </summary>
            public double MaxHeight;
            public bool ToCurves;
            public bool Label = true;
            public string FontName = CornerSplitEngine.kDefaultFont;
            /// <summary>
            /// Label layer, by full path or plain name; empty means each piece's own layer.
            /// </summary>
            public string LayerName = "";
        }
    }
}
