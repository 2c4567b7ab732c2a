/*
 * Turns picked faces, edges, curves or hollow planar frames into flange surfaces, then writes them
 * back into the Rhino document. Run picks a mode from a pending panel choice, the native panel, a
 * popup menu or the command line, loads the saved Opt and dispatches to one of three flows. The
 * face and edge flows capture their picks in a compute closure. Interactive re-runs that closure
 * after every option change, shows the result through a Preview conduit, and finally hands it to
 * Commit. The geometry path is the same in both: curves are split at corners, each piece becomes a
 * Strip (base curve C and far curve I), and strips are chained. BuildChain then makes planar runs,
 * split along corner seams, or ruled surfaces. The static fields s_pending and s_hooked carry a
 * panel choice from the idle poll into the next run of the command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.QuickFlange
{
    public static class QuickFlangeEngine
    {
        /// <summary>
        /// Tangent-angle threshold for Kinks: a discontinuity counts as a corner only when the two
        /// side tangents differ by more than this, so a 90° turn splits a curve while a 2° bend
        /// does not.
        /// </summary>
        const double kKinkDeg = 3.0; // 比这大的折角才算拐角
        /// <summary>
        /// Corner style codes kept in Opt.Corner and written to the config file. They also index
        /// kCornerName, so the order must match, and BuildPlanarRun compares against kMiter
        /// and kLongWrap.
        /// </summary>
        const int kMiter = 0;
        const int kLongWrap = 1;
        const int kShortWrap = 2;

        /// <summary>
        /// Indexed by Opt.Corner in the prompts; LoadCfg clamps Corner to 0..2, which keeps this
        /// lookup in range.
        /// </summary>
        static readonly string[] kCornerName = { "斜角分割", "长包短", "短包长" };
        /// <summary>
        /// Mode picked in the native panel (0 face, 1 edge, 2 auto), held until OnIdle re-runs the
        /// command; -1 means nothing is pending.
        /// </summary>
        static int s_pending = -1;
        /// <summary>
        /// True while OnIdle is subscribed to RhinoApp.Idle, so the handler is never added twice;
        /// OnIdle clears it when the panel poll reports the panel gone.
        /// </summary>
        static bool s_hooked;

        /// <summary>
        /// Win32 menu calls used only by PickMode; any exception there falls back to the
        /// command-line prompt.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "CreatePopupMenu")]
        static extern IntPtr CreatePopupMenu();
        [DllImport("user32.dll", EntryPoint = "DestroyMenu")]
        static extern bool DestroyMenu(IntPtr hMenu);
        [DllImport("user32.dll", EntryPoint = "AppendMenuW", CharSet = CharSet.Unicode)]
        static extern bool AppendMenuW(IntPtr hMenu, uint flags, UIntPtr id, string text);
        [DllImport("user32.dll", EntryPoint = "TrackPopupMenuEx")]
        static extern int TrackPopupMenuEx(IntPtr hMenu, uint flags, int x, int y, IntPtr hwnd, IntPtr tpm);
        [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
        static extern bool GetCursorPos(out QfPoint pt);
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "PostMessageW")]
        static extern bool PostMessageW(IntPtr hwnd, uint msg, IntPtr w, IntPtr l);

        /// <summary>
        /// Same layout as the Win32 POINT (two 32-bit ints) that GetCursorPos fills, in screen
        /// coordinates.
        /// </summary>
        public struct QfPoint { public int X; public int Y; }

        // ---------------- 折边设置(存盘) ----------------
        public class Opt
        {
            /// <summary>
            /// Flange width in model units; LoadCfg resets zero, negative or NaN values to 10.
            /// </summary>
            public double Width = 10.0;
            public int Corner; // 0 斜角分割  1 长包短  2 短包长
            /// <summary>
            /// Reverses the computed flange direction in every mode.
            /// </summary>
            public bool Flip;
            /// <summary>
            /// Face mode: true offsets the flange within the face plane, false translates the
            /// outline along the face normal.
            /// </summary>
            public bool FaceH = true; // 水平
            /// <summary>
            /// Edge mode: for brep edges true pushes opposite the face normal and false pushes
            /// sideways off the face; for free curves true offsets in the curve plane and false
            /// translates along its normal.
            /// </summary>
            public bool EdgeH = true; // 边: 水平/垂直
        }

        // ---------------- 入口 ----------------
        public static void Run()
        {
            // Works only on the active document; nothing runs without one.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }

            // 面板里点选的模式在下一次运行时取用
            int act = s_pending;
            // Cleared before use so a later manual run does not reuse a stale panel choice.
            s_pending = -1;
            if (act < 0)
            {
                // When the native panel opens, this run ends here; the mode arrives later through
                // OnIdle, which sets s_pending and starts the command again.
                if (OpenPanel()) return;
                act = PickMode();
                if (act < 0) { RhinoApp.WriteLine("快速折边：已取消。"); return; }
            }

            // Settings are read fresh on every run, and each mode writes them back through
            // SaveCfg, including when the user cancels.
            var o = LoadCfg();
            // Geometry exceptions are printed and logged instead of propagating, so the redraw
            // below still runs.
            try
            {
                if (act == 0) FaceFlange(doc, o);
                else if (act == 1) EdgeFlange(doc, o);
                else AutoFlange(doc, o);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("快速折边异常：" + ex.Message);
                Log("异常: " + ex);
            }
            doc.Views.Redraw();
        }

        // ---------------- 面折边 ----------------
        static void FaceFlange(RhinoDoc doc, Opt o)
        {
            double tol = Tol(doc);
            var go = new GetObject();
            go.SetCommandPrompt("正再拆图：请选择要添加折边的面");
            // SubObjectSelect lets the user pick one face of a polysurface, which objRef.Face()
            // then returns.
            go.GeometryFilter = ObjectType.Surface;
            go.SubObjectSelect = true;
            go.EnablePreSelect(true, true);
            if (go.Get() != GetResult.Object) { RhinoApp.WriteLine("快速折边：已取消。"); return; }

            var objRef = go.Object(0);
            var face = objRef.Face();
            var obj = objRef.Object();
            // A surface picked as a whole object yields no sub-face, so the first face of its brep
            // is used instead.
            if (face == null)
            {
                var brep = objRef.Brep();
                if (brep != null && brep.Faces.Count > 0) face = brep.Faces[0];
            }
            if (face == null) { RhinoApp.WriteLine("没有拿到面。"); return; }

            Plane pl;
            // The plane fit uses at least 0.001 even when the model tolerance is tighter.
            if (!face.TryGetPlane(out pl, Math.Max(tol, 0.001)))
            {
                RhinoApp.WriteLine("面折边只支持平面(选中的面是曲面)。曲面请用「线折边」点它的边。");
                return;
            }
            // Points the plane normal the same way as the face's outward normal; FaceNormal
            // already accounts for a reversed face orientation.
            if (pl.Normal * FaceNormal(face, pl.Origin) < 0) pl.Flip();

            Curve loop = null;
            // To3dCurve can throw on odd trims; a throw is treated the same as a missing loop.
            try { loop = face.OuterLoop.To3dCurve(); } catch { }
            if (loop == null || !loop.IsClosed) { RhinoApp.WriteLine("取不到这个面的外边界。"); return; }
            // Making the loop counter-clockwise about pl means n × tangent points into the face.
            // For example, with n = +Z and the bottom edge running +X, the offset goes +Y, onto
            // the face.
            if (loop.ClosedCurveOrientation(pl) == CurveOrientation.Clockwise) loop.Reverse();

            // One attribute entry only: FaceCompute tags every strip with Src 0, so all results
            // map to this entry and to targets[0].
            var attrs = new List<ObjectAttributes> { obj != null ? obj.Attributes : doc.CreateDefaultAttributes() };
            // The closure captures loop, pl and tol, so each recompute only varies Opt.
            Func<Opt, Result> compute = op => FaceCompute(loop, pl, op, tol);

            var src = objRef.Brep();
            var targets = new List<JoinTarget>();
            // The target names the source object and the face to drop, so Commit can replace that
            // face with the flange and rejoin. A null target sends the results to new objects
            // instead.
            targets.Add(obj == null || src == null || face.FaceIndex < 0 || face.FaceIndex >= src.Faces.Count
                ? null
                : new JoinTarget { Id = obj.Id, Src = src, RemoveFace = face.FaceIndex });

            // faceMode true makes the mode toggle edit FaceH rather than EdgeH.
            Interactive(doc, o, compute, attrs, targets, true);
        }

        static Result FaceCompute(Curve loop, Plane pl, Opt o, double tol)
        {
            var res = new Result();
            double W = o.Width;
            // SplitLoop keeps the loop whole when fewer than two corners are found.
            var segs = SplitLoop(loop, tol);
            var strips = new List<Strip>();
            foreach (var seg in segs)
            {
                Strip s;
                // In-plane strip by default; otherwise the outline is translated along -normal
                // (behind the face), or along +normal when Flip is set.
                if (o.FaceH) s = InPlaneStrip(seg, pl.Normal, W, !o.Flip, tol);
                else
                {
                    Vector3d d = o.Flip ? pl.Normal : -pl.Normal;
                    s = TranslateStrip(seg, d, W, tol);
                }
                // A segment that fails makes strips.Count smaller than segs.Count, so the chain
                // below is then built as open rather than closed.
                if (s == null) { res.Warn.Add("有一段边做不出折边"); continue; }
                s.Src = 0;
                strips.Add(s);
            }
            if (strips.Count == 0) return res;
            BuildChain(strips, strips.Count == segs.Count, o.Corner, tol, res, null, false);
            return res;
        }

        // ---------------- 线折边 ----------------
        static void EdgeFlange(RhinoDoc doc, Opt o)
        {
            double tol = Tol(doc);
            var go = new GetObject();
            go.SetCommandPrompt("正再拆图：请选择要添加折边的边，按 Enter 完成");
            // Accepts brep edges and free curves; GroupSelect off keeps a grouped object from
            // pulling in its whole group.
            go.GeometryFilter = ObjectType.EdgeFilter | ObjectType.Curve;
            go.SubObjectSelect = true;
            go.GroupSelect = false;
            go.EnablePreSelect(true, true);
            go.AcceptNothing(true);
            // GetMultiple(1, 0) means at least one pick and no upper limit; pressing Enter with
            // nothing picked counts as a cancel.
            if (go.GetMultiple(1, 0) != GetResult.Object || go.ObjectCount == 0)
            { RhinoApp.WriteLine("快速折边：已取消。"); return; }

            var picks = new List<EdgePick>();
            var attrs = new List<ObjectAttributes>();
            var targets = new List<JoinTarget>();
            // The construction plane is read once and used to orient free curves.
            Plane cp = CPlane(doc);
            for (int i = 0; i < go.ObjectCount; i++)
            {
                var objRef = go.Object(i);
                var obj = objRef.Object();
                // Src indexes attrs and targets. Both lists get exactly one entry per picked
                // object, in pick order, even when the pick is dropped later, so the indices stay
                // aligned.
                var pick = new EdgePick { Src = attrs.Count };
                attrs.Add(obj != null ? obj.Attributes : doc.CreateDefaultAttributes());
                var edge = objRef.Edge();
                // Edges target their owning brep so Commit can join the flange onto it; RemoveFace
                // stays -1, so no face is removed. Free curves get null and become new objects.
                targets.Add(edge == null || obj == null ? null : new JoinTarget { Id = obj.Id, Src = edge.Brep });
                if (edge != null)
                {
                    int[] adj = edge.AdjacentFaces();
                    // Edges with no adjacent face are skipped, but their attrs and targets entries
                    // remain in place.
                    if (adj == null || adj.Length == 0) continue;
                    // Only the first adjacent face decides the direction, even for an edge shared
                    // by two faces.
                    pick.Face = edge.Brep.Faces[adj[0]];
                    pick.Curve = edge.DuplicateCurve();
                }
                else
                {
                    // The curve is duplicated so later trimming and reversing never touch document
                    // geometry.
                    pick.Curve = objRef.Curve() != null ? objRef.Curve().DuplicateCurve() : null;
                    pick.CPlane = cp;
                }
                if (pick.Curve != null) picks.Add(pick);
            }
            if (picks.Count == 0) { RhinoApp.WriteLine("没有可用的边/线。"); return; }

            RhinoApp.WriteLine("已选 {0} 条。", picks.Count);

            Func<Opt, Result> compute = op => EdgeCompute(picks, op, tol);
            Interactive(doc, o, compute, attrs, targets, false);
        }

        static Result EdgeCompute(List<EdgePick> picks, Opt o, double tol)
        {
            var res = new Result();
            double D = o.Width;
            var strips = new List<Strip>();
            foreach (var pick in picks)
            {
                if (pick.Face != null)
                {
                    var face = pick.Face;
                    // Returns the flange direction at a point with a given tangent; DirStrip
                    // samples it and may hand it to SampledOffset. Vector3d.Unset signals failure.
                    Func<Point3d, Vector3d, Vector3d> dirAt = (pt, tan) =>
                    {
                        Vector3d nv = FaceNormal(face, pt);
                        Vector3d d;
                        // This direction points straight to the back side of the face.
                        if (o.EdgeH) d = -nv;
                        else
                        {
                            // This direction lies in the face and is perpendicular to the edge. It
                            // is flipped when a small step along it lands on the face, so it
                            // points away from the face.
                            d = Vector3d.CrossProduct(nv, tan);
                            if (!d.Unitize()) return Vector3d.Unset;
                            // Probe step is 5% of the width, but at least 20 tolerances. For
                            // example, D = 10 and tol = 0.001 give max(0.5, 0.02) = 0.5.
                            if (PointIntoFace(face, pt, d, Math.Max(D * 0.05, tol * 20))) d = -d;
                        }
                        if (o.Flip) d = -d;
                        return d;
                    };
                    // Edges are split at corners so each smooth run gets its own strip and its own
                    // direction samples.
                    foreach (var seg in SplitAtKinks(pick.Curve, tol))
                    {
                        var s = DirStrip(seg, dirAt, D, tol);
                        if (s == null) { res.Warn.Add("有一条边做不出折边"); continue; }
                        s.Src = pick.Src;
                        strips.Add(s);
                    }
                    // Skips the free-curve handling below.
                    continue;
                }

                Curve crv = pick.Curve;
                Plane pl;
                // A planar curve uses its own plane; a curve with no plane falls back to the
                // branches below.
                if (!crv.TryGetPlane(out pl, Math.Max(tol, 0.001)))
                {
                    Vector3d dir = crv.PointAtEnd - crv.PointAtStart;
                    Vector3d up = pick.CPlane.Normal;
                    // For a straight curve the plane contains the line, and its normal is the
                    // CPlane normal made perpendicular to the line. The CPlane X axis is used
                    // instead when the line runs almost along that normal (|cos| > 0.99).
                    if (crv.IsLinear(Math.Max(tol, 0.001)) && dir.Unitize())
                    {
                        if (Math.Abs(dir * up) > 0.99) up = pick.CPlane.XAxis;
                        pl = new Plane(crv.PointAtStart, dir, Vector3d.CrossProduct(up, dir));
                    }
                    else pl = new Plane(crv.PointAtStart, up);
                }
                // Orients the plane normal toward the CPlane normal, so "left" and "+normal" mean
                // the same thing however the curve was drawn; a curve in world XY on the Top
                // CPlane gets +Z.
                if (pl.Normal * pick.CPlane.Normal < 0) pl.Flip();
                // The copy is reversed, not pick.Curve itself, so the stored pick keeps its
                // direction across recomputes instead of flipping each time.
                if (crv.IsClosed && crv.ClosedCurveOrientation(pl) == CurveOrientation.Clockwise)
                {
                    crv = crv.DuplicateCurve();
                    crv.Reverse();
                }
                foreach (var seg in SplitAtKinks(crv, tol))
                {
                    // Left in-plane offset unless Flip, or translation along +normal (-normal when
                    // Flip); the default side differs from face mode's translation.
                    var s = o.EdgeH ? InPlaneStrip(seg, pl.Normal, D, !o.Flip, tol)
                                    : TranslateStrip(seg, o.Flip ? -pl.Normal : pl.Normal, D, tol);
                    if (s == null) { res.Warn.Add("有一条线做不出折边"); continue; }
                    s.Src = pick.Src;
                    strips.Add(s);
                }
            }
            // Strips whose ends meet within max(10·tol, 0.001) are chained, even across separate
            // picks, so the corners between them get trimmed.
            foreach (var ch in Chains(strips, Math.Max(tol * 10, 0.001)))
                BuildChain(ch.Item1, ch.Item2, o.Corner, tol, res, null, false);
            return res;
        }

        // 把首尾相接的条带串成链, 连成一圈的标记为闭合
        static List<System.Tuple<List<Strip>, bool>> Chains(List<Strip> all, double eps)
        {
            // Each result entry is a chain of strips, all running head to tail, plus a flag
            // telling whether the chain closes on itself.
            var result = new List<System.Tuple<List<Strip>, bool>>();
            var used = new bool[all.Count];

            // Returns the open strips, other than self, that have an end within eps of p; closed
            // strips never link.
            Func<Point3d, int, List<int>> linked = (p, self) =>
            {
                var idx = new List<int>();
                for (int k = 0; k < all.Count; k++)
                {
                    if (k == self || all[k].C.IsClosed) continue;
                    if (all[k].C.PointAtStart.DistanceTo(p) <= eps || all[k].C.PointAtEnd.DistanceTo(p) <= eps)
                        idx.Add(k);
                }
                return idx;
            };

            for (int s = 0; s < all.Count; s++)
            {
                if (used[s]) continue;
                used[s] = true;
                var run = new List<Strip> { all[s] };
                var runI = new List<int> { s };
                // A closed strip forms its own closed chain.
                if (all[s].C.IsClosed) { result.Add(Tuple.Create(run, true)); continue; }
                bool closed = false;

                // Walks forward while exactly one strip touches the current end; zero neighbours
                // or a branch of two or more stops the walk.
                for (;;)
                {
                    var end = run.Last().C.PointAtEnd;
                    var nx = linked(end, runI[runI.Count - 1]);
                    if (nx.Count != 1) break;
                    int k = nx[0];
                    // Meeting the first strip again after at least two strips closes the loop.
                    if (k == runI[0] && run.Count >= 2) { closed = true; break; }
                    if (used[k]) break;
                    used[k] = true;
                    // The neighbour is reversed when its end, not its start, meets ours, so every
                    // strip runs in chain order; Reversed flips both C and I.
                    var s2 = all[k].C.PointAtStart.DistanceTo(end) <= eps ? all[k] : all[k].Reversed();
                    run.Add(s2); runI.Add(k);
                }
                if (!closed)
                {
                    // For an open chain, walks backward from the front the same way, prepending
                    // strips and reversing any strip whose start touches.
                    for (;;)
                    {
                        var start = run[0].C.PointAtStart;
                        var nx = linked(start, runI[0]);
                        if (nx.Count != 1) break;
                        int k = nx[0];
                        if (used[k]) break;
                        used[k] = true;
                        var s2 = all[k].C.PointAtEnd.DistanceTo(start) <= eps ? all[k] : all[k].Reversed();
                        run.Insert(0, s2); runI.Insert(0, k);
                    }
                }
                result.Add(Tuple.Create(run, closed));
            }
            return result;
        }

        // ---------------- 自动转折边(挖空的平面框) ----------------
        static void AutoFlange(RhinoDoc doc, Opt o)
        {
            double tol = Tol(doc);
            var go = new GetObject();
            go.SetCommandPrompt("正再拆图：请选择要转成折边的面(中间挖空的平面框)");
            // Polysurfaces and surfaces only; GroupSelect on, so picking one member takes the
            // whole group.
            go.GeometryFilter = ObjectType.PolysrfFilter | ObjectType.Surface;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            if (go.GetMultiple(1, 0) != GetResult.Object) { RhinoApp.WriteLine("快速折边：已取消。"); return; }

            var items = new List<AutoItem>();
            var skipped = new List<string>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                var obj = go.Object(i).Object();
                var brep = go.Object(i).Brep();
                if (obj == null || brep == null) continue;
                // PrepareAuto works on a copy and appends skip reasons; repeated reasons are
                // printed once.
                var item = PrepareAuto(obj.Id, brep, tol, skipped);
                if (item != null) items.Add(item);
            }
            foreach (var w in skipped.Distinct()) RhinoApp.WriteLine("  " + w);
            if (items.Count == 0)
            {
                RhinoApp.WriteLine("没有找到可以转折边的框(要中间挖空的平面，内外圈拐角一一对上)。");
                return;
            }

            var preview = new Preview();
            // Preview only draws seam lines (seamsOnly), no breps, using the current corner style;
            // it is rebuilt after each corner option.
            Func<Result> seamsOf = () =>
            {
                var r = new Result();
                foreach (var it in items)
                    foreach (var ch in it.FrameStrips)
                        BuildChain(ch, true, o.Corner, tol, r, null, true);
                return r;
            };
            try
            {
                var cur = seamsOf();
                preview.Seams = cur.Seams;
                preview.Breps = null;
                preview.Enabled = true;
                doc.Views.Redraw();
                // Enter or space accepts; a corner option updates the preview; anything else saves
                // the settings and cancels without touching any object.
                while (true)
                {
                    var gopt = new GetOption();
                    gopt.SetCommandPrompt("按 Enter或空格 确认切割，按 Esc 取消 [当前: " + kCornerName[o.Corner] + "]");
                    gopt.AcceptNothing(true);
                    int iMiter = gopt.AddOption(new LocalizeStringPair("XMiter", "斜角分割"));
                    int iLong = gopt.AddOption(new LocalizeStringPair("LongWrap", "长包短"));
                    int iShort = gopt.AddOption(new LocalizeStringPair("ShortWrap", "短包长"));
                    var got = gopt.Get();
                    if (got == GetResult.Nothing) break;
                    if (got != GetResult.Option)
                    {
                        SaveCfg(o);
                        RhinoApp.WriteLine("快速折边：已取消。");
                        return;
                    }
                    int idx = gopt.OptionIndex();
                    if (idx == iMiter) o.Corner = kMiter;
                    else if (idx == iLong) o.Corner = kLongWrap;
                    else if (idx == iShort) o.Corner = kShortWrap;
                    cur = seamsOf();
                    preview.Seams = cur.Seams;
                    doc.Views.Redraw();
                }
            }
            finally { preview.Enabled = false; }

            // Rebuilds each object face by face. Faces that are not frames are copied unchanged.
            // Frame faces are split along their seams, with the face itself as the region
            // (existing parameter), and all pieces are joined again.
            SaveCfg(o);
            int made = 0, done = 0;
            foreach (var it in items)
            {
                var pieces = new List<Brep>();
                for (int fi = 0; fi < it.Brep.Faces.Count; fi++)
                {
                    // FrameFaces maps a face index to its position in FrameStrips; -1 means the
                    // face is not a frame.
                    int k = it.FrameFaces.IndexOf(fi);
                    var face = it.Brep.Faces[fi];
                    if (k < 0) { pieces.Add(face.DuplicateFace(false)); continue; }
                    var res = new Result();
                    BuildChain(it.FrameStrips[k], true, o.Corner, tol, res, face, false);
                    // When splitting yields nothing, the original face is kept so the object keeps
                    // all of its faces.
                    if (res.Breps.Count == 0) { pieces.Add(face.DuplicateFace(false)); continue; }
                    // made counts faces in the pieces; this is the flange count reported at the
                    // end.
                    foreach (var b in res.Breps) { pieces.Add(b); made += b.Faces.Count; }
                    foreach (var w in res.Warn) RhinoApp.WriteLine("  " + w);
                }
                var joined = Brep.JoinBreps(pieces, Math.Max(tol, 0.001));
                if (joined == null || joined.Length == 0) continue;
                var ro = doc.Objects.FindId(it.Id);
                var att = ro != null ? ro.Attributes.Duplicate() : doc.CreateDefaultAttributes();
                // A single joined brep replaces the object and keeps its id. Several pieces are
                // added with the object's attributes, and then the object is deleted.
                if (joined.Length == 1) doc.Objects.Replace(it.Id, joined[0]);
                else
                {
                    foreach (var b in joined) doc.Objects.AddBrep(b, att);
                    doc.Objects.Delete(it.Id, true);
                }
                done++;
            }
            RhinoApp.WriteLine("快速折边：{0} 件已切成 {1} 条折边。", done, made);
        }

        // 找出件上所有"外圈 + 一个内圈"的平面, 内外圈拐角一一配对后按拐角切成条带
        static AutoItem PrepareAuto(Guid id, Brep src, double tol, List<string> skipped)
        {
            // Works on a copy, so merging faces never changes the document object before commit.
            var brep = src.DuplicateBrep();
            if (brep.Faces.Count > 1)
            {
                // Merging coplanar faces turns a frame built from several faces into one face with
                // an outer loop and a hole; a merge failure is ignored.
                try { brep.MergeCoplanarFaces(Math.Max(tol, 0.001)); } catch { }
            }
            var item = new AutoItem { Id = id, Brep = brep };
            double eps = Math.Max(tol * 10, 0.001);
            for (int fi = 0; fi < brep.Faces.Count; fi++)
            {
                var face = brep.Faces[fi];
                Plane pl;
                // Only planar faces with exactly two loops, one outer boundary and one hole,
                // qualify.
                if (face.Loops.Count != 2 || !face.TryGetPlane(out pl, Math.Max(tol, 0.001))) continue;

                Curve oc = null, ic = null;
                foreach (var lp in face.Loops)
                {
                    Curve c = null;
                    try { c = lp.To3dCurve(); } catch { }
                    if (c == null) continue;
                    if (lp.LoopType == BrepLoopType.Outer) oc = c;
                    else if (lp.LoopType == BrepLoopType.Inner) ic = c;
                }
                if (oc == null || ic == null || !oc.IsClosed || !ic.IsClosed) continue;
                // Both loops are made counter-clockwise so matching outer and inner segments run
                // the same way, which the corner pairing below relies on.
                if (oc.ClosedCurveOrientation(pl) == CurveOrientation.Clockwise) oc.Reverse();
                if (ic.ClosedCurveOrientation(pl) == CurveOrientation.Clockwise) ic.Reverse();

                var ko = Kinks(oc, eps);
                var ki = Kinks(ic, eps);
                var co = new List<Point3d>();
                var cin = new List<Point3d>();
                // Pairs corners only when each is the other's nearest point; corners without a
                // partner are dropped. In a 100-wide square frame with a 10-wide border, outer
                // (0,0) and inner (10,10) pick each other.
                for (int s = 0; s < ko.Count; s++)
                {
                    int t = Nearest(ki, ko[s]);
                    if (t >= 0 && Nearest(ko, ki[t]) == s) { co.Add(ko[s]); cin.Add(ki[t]); }
                }
                // At least two corner pairs are needed to cut the loops into pieces.
                if (co.Count < 2) { skipped.Add("有一个框的内外圈拐角配不上对，跳过。"); continue; }

                // Orders the pairs by parameter along the outer loop, and reorders the inner list
                // in step, so index k names the same corner on both loops.
                var order = Enumerable.Range(0, co.Count).OrderBy(k =>
                {
                    double t;
                    oc.ClosestPoint(co[k], out t);
                    return t;
                }).ToList();
                co = order.Select(k => co[k]).ToList();
                cin = order.Select(k => cin[k]).ToList();

                List<Curve> outs, ins;
                // Both loops must split into the same number of segments for them to pair up.
                if (!SplitAtCorners(oc, co, out outs) || !SplitAtCorners(ic, cin, out ins) || outs.Count != ins.Count)
                { skipped.Add("有一个框在拐角处断不开，跳过。"); continue; }

                var strips = new List<Strip>();
                bool matched = true;
                foreach (var so in outs)
                {
                    // An outer segment is matched to the inner segment whose ends sit on the same
                    // corner indices, in the same order.
                    int a0 = CornerIndex(co, so.PointAtStart, eps);
                    int a1 = CornerIndex(co, so.PointAtEnd, eps);
                    Curve si = null;
                    foreach (var cand in ins)
                    {
                        int b0 = CornerIndex(cin, cand.PointAtStart, eps);
                        int b1 = CornerIndex(cin, cand.PointAtEnd, eps);
                        if (b0 == a0 && b1 == a1) { si = cand; break; }
                        // With only two corners, an inner segment running the opposite way is
                        // taken reversed, while the search continues for a direct match.
                        if (b0 == a1 && b1 == a0 && co.Count == 2) { si = cand.DuplicateCurve(); si.Reverse(); }
                    }
                    if (a0 < 0 || a1 < 0 || si == null) { matched = false; break; }
                    // The outer segment is the base edge and the inner segment the far edge, both
                    // in the face plane.
                    strips.Add(new Strip { C = so, I = si, Planar = true, Pl = pl });
                }
                if (!matched) { skipped.Add("有一个框的内外边对不上，跳过。"); continue; }
                item.FrameFaces.Add(fi);
                item.FrameStrips.Add(strips);
            }
            // Returns null when no face of the object qualifies.
            return item.FrameFaces.Count > 0 ? item : null;
        }

        // ---------------- 重算 + 交互 ----------------
        class Strip
        {
            public Curve C, I;
            public bool Planar;
            public Plane Pl;
            /// <summary>
            /// Index into the attrs and targets lists; -1 means no source.
            /// </summary>
            public int Src = -1;

            public Strip Reversed()
            {
                // Copies both curves, so reversing never changes curves shared with other strips.
                var c = C.DuplicateCurve();
                c.Reverse();
                var i = I.DuplicateCurve();
                i.Reverse();
                return new Strip { C = c, I = i, Planar = Planar, Pl = Pl, Src = Src };
            }
        }
        /// <summary>
        /// Breps and Srcs run in parallel: Srcs[k] is the pick index of Breps[k], and every add
        /// pushes to both lists.
        /// </summary>
        class Result { public List<Brep> Breps = new List<Brep>(); public List<int> Srcs = new List<int>();
                       /// <summary>
                       /// Corner cut lines, drawn in the preview and used to split the planar
                       /// regions.
                       /// </summary>
                       public List<Line> Seams = new List<Line>();
                       public List<string> Warn = new List<string>(); }

        /// <summary>
        /// Face is set only for brep edges and CPlane only for free curves; EdgeCompute branches on
        /// which one is present.
        /// </summary>
        class EdgePick { public Curve Curve; public BrepFace Face; public Plane CPlane; public int Src; }

        // 自动转折边里选中的一个件: 要转成折边的面和它们各自的条带
        class AutoItem
        {
            public Guid Id;
            public Brep Brep;
            /// <summary>
            /// FrameFaces and FrameStrips run in parallel, and the face indices refer to the merged
            /// Brep copy, not to the document object.
            /// </summary>
            public List<int> FrameFaces = new List<int>();
            public List<List<Strip>> FrameStrips = new List<List<Strip>>();
        }
        /// <summary>
        /// RemoveFace -1 means the source keeps all of its faces.
        /// </summary>
        class JoinTarget { public Guid Id; public Brep Src; public int RemoveFace = -1; }

        // 预览显示，随选项更新
        class Preview : DisplayConduit
        {
            /// <summary>
            /// Drawn shaded with black wires, with seams as thick red lines. The caller swaps these
            /// lists and then redraws.
            /// </summary>
            public List<Brep> Breps;
            public List<Line> Seams;
            static readonly DisplayMaterial Mat = new DisplayMaterial(System.Drawing.Color.FromArgb(140, 225, 140), 0.15);

            /// <summary>
            /// Adding the preview extents keeps the view from clipping geometry that lies outside
            /// the scene objects.
            /// </summary>
            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                if (Breps != null) foreach (var b in Breps) e.IncludeBoundingBox(b.GetBoundingBox(false));
                if (Seams != null) foreach (var l in Seams) e.IncludeBoundingBox(l.BoundingBox);
            }
            protected override void PostDrawObjects(DrawEventArgs e)
            {
                if (Breps != null) foreach (var b in Breps)
                    { e.Display.DrawBrepShaded(b, Mat); e.Display.DrawBrepWires(b, System.Drawing.Color.Black, 0); }
                if (Seams != null) foreach (var l in Seams)
                    e.Display.DrawLine(l, System.Drawing.Color.Red, 3);
            }
        }

        static void Interactive(RhinoDoc doc, Opt o, Func<Opt, Result> compute,
                                List<ObjectAttributes> attrs, List<JoinTarget> targets, bool faceMode)
        {
            // Computes the result, shows it, and prompts for a number with options. Each option
            // updates Opt and recomputes; Enter accepts the current result, a typed number sets
            // the width and accepts, and Esc cancels.
            var preview = new Preview();
            Result cur = null;
            bool ok = false;
            try
            {
                RhinoApp.WriteLine("正在建立网格... 按 Esc 取消");
                cur = compute(o);
                preview.Breps = cur.Breps;
                preview.Seams = cur.Seams;
                preview.Enabled = true;
                doc.Views.Redraw();
                while (true)
                {
                    var gn = new GetNumber();
                    gn.SetCommandPrompt("正再拆图请设置折边距离 [当前: " + kCornerName[o.Corner] + "]");
                    gn.SetDefaultNumber(o.Width);
                    // Zero is accepted by the prompt, but the code only applies widths greater
                    // than 0.
                    gn.SetLowerLimit(0.0, true);
                    gn.AcceptNothing(true);
                    // The width option is limited to the range 0.0001 to 1e7.
                    var optWidth = new OptionDouble(o.Width, 0.0001, 1e7);
                    // The toggle shows FaceH in face mode and EdgeH otherwise; false reads
                    // "Vertical" and true reads "Horizontal".
                    var optMode = new OptionToggle(faceMode ? o.FaceH : o.EdgeH,
                        new LocalizeStringPair("Vertical", "垂直"), new LocalizeStringPair("Horizontal", "水平"));
                    var optFlip = new OptionToggle(o.Flip,
                        new LocalizeStringPair("No", "否"), new LocalizeStringPair("Yes", "反转"));
                    gn.AddOptionDouble(new LocalizeStringPair("Distance", "折边宽度"), ref optWidth);
                    int iMiter = gn.AddOption(new LocalizeStringPair("XMiter", "斜角分割"));
                    int iLong = gn.AddOption(new LocalizeStringPair("LongWrap", "长包短"));
                    int iShort = gn.AddOption(new LocalizeStringPair("ShortWrap", "短包长"));
                    gn.AddOptionToggle(new LocalizeStringPair("EdgeMode", "边生成"), ref optMode);
                    gn.AddOptionToggle(new LocalizeStringPair("Reverse", "反转方向"), ref optFlip);

                    var got = gn.Get();
                    // Nothing means Enter: commit the result currently shown.
                    if (got == GetResult.Nothing) { ok = true; break; }
                    if (got == GetResult.Number)
                    {
                        double w = gn.Number();
                        if (w > 0) o.Width = w;
                        // The typed width needs a fresh result before committing; the preview is
                        // not updated because the loop ends here.
                        cur = compute(o);
                        ok = true;
                        break;
                    }
                    if (got != GetResult.Option) break;

                    int idx = gn.OptionIndex();
                    // Every option value is read back after any option click, because the option
                    // objects hold their current values; then the clicked corner button, if any,
                    // is applied.
                    o.Width = optWidth.CurrentValue;
                    o.Flip = optFlip.CurrentValue;
                    if (faceMode) o.FaceH = optMode.CurrentValue;
                    else o.EdgeH = optMode.CurrentValue;
                    if (idx == iMiter) o.Corner = kMiter;
                    else if (idx == iLong) o.Corner = kLongWrap;
                    else if (idx == iShort) o.Corner = kShortWrap;

                    cur = compute(o);
                    preview.Breps = cur.Breps;
                    preview.Seams = cur.Seams;
                    doc.Views.Redraw();
                }
            }
            finally
            {
                // The conduit is switched off even when compute throws.
                preview.Enabled = false;
                doc.Views.Redraw();
            }

            // Settings are saved whether the command was accepted or cancelled.
            SaveCfg(o);
            if (!ok) { RhinoApp.WriteLine("快速折边：已取消。"); return; }

            foreach (var w in cur.Warn.Distinct()) RhinoApp.WriteLine("  " + w);
            if (cur.Breps.Count == 0) { RhinoApp.WriteLine("快速折边：没有生成折边。"); return; }

            List<Guid> made = Commit(doc, cur, attrs, targets, Tol(doc));
            // Leaves exactly the created objects selected.
            doc.Objects.UnselectAll();
            foreach (var g in made) doc.Objects.Select(g, true);
            RhinoApp.WriteLine("已将 {0} 个开放的多重曲面加入至选集。", made.Count);
        }

        // 把折边件加回文档。能和原物件合上的就 Replace，其余的单独 Add。
        static List<Guid> Commit(RhinoDoc doc, Result cur, List<ObjectAttributes> attrs,
                                 List<JoinTarget> targets, double tol)
        {
            var ids = new List<Guid>();
            double th = Math.Max(tol, 0.001);

            var groups = new List<Guid>();
            var bySrc = new Dictionary<Guid, List<Brep>>();
            var fresh = new List<int>();
            // Sorts the breps into two sets: those whose source maps to a live target are grouped
            // by target object id, in first-seen order, and the rest are added as new objects.
            for (int k = 0; k < cur.Breps.Count; k++)
            {
                int s = cur.Srcs[k];
                var t = targets != null && s >= 0 && s < targets.Count ? targets[s] : null;
                // A target whose object no longer exists in the document is treated like no target
                // at all.
                if (t == null || t.Id == Guid.Empty || t.Src == null || doc.Objects.FindId(t.Id) == null)
                { fresh.Add(k); continue; }
                if (!bySrc.ContainsKey(t.Id)) { bySrc[t.Id] = new List<Brep>(); groups.Add(t.Id); }
                bySrc[t.Id].Add(cur.Breps[k]);
            }
            foreach (var gid in groups)
            {
                // Several picked edges of one object produce several targets, which are gathered
                // here so all of their face removals apply.
                var group = targets.Where(x => x != null && x.Id == gid).ToList();

                // 另取一份再改，不动原来的引用
                var src = group[0].Src.DuplicateBrep();

                // Faces are removed from the highest index down, so earlier removals never shift
                // the indices still to come; Distinct avoids removing a face twice.
                foreach (var r in group.Select(x => x.RemoveFace).Where(f => f >= 0 && f < src.Faces.Count).Distinct()
                    .OrderByDescending(f => f)) src.Faces.RemoveAt(r);
                src.Compact();
                var baked = new List<Brep>();
                if (src.Faces.Count > 0) { baked.Add(src); }   // 挖掉后剩下的那部分
                baked.AddRange(bySrc[gid]);
                // When the join fails, the pieces are kept separate rather than dropped.
                var joined = Brep.JoinBreps(baked, th);
                if (joined == null || joined.Length == 0) joined = baked.ToArray();

                var ro = doc.Objects.FindId(gid);
                // Replace keeps the object id. Otherwise every piece is added with the original
                // attributes and the original object is deleted.
                if (joined.Length == 1 && doc.Objects.Replace(gid, joined[0])) ids.Add(gid);
                else
                {
                    if (joined.Length > 1)
                        RhinoApp.WriteLine("  有 {0} 片没能和原物件合上(边没对齐)，已单独放置。", joined.Length - 1);
                    var att = ro.Attributes.Duplicate();
                    foreach (var b in joined) { var id = doc.Objects.AddBrep(b, att); if (id != Guid.Empty) ids.Add(id); }
                    doc.Objects.Delete(gid, true);
                }
            }
            foreach (int k in fresh)
            {
                int s = cur.Srcs[k];
                // New flanges copy the picked object's attributes but leave all groups, so they
                // don't join the source's group.
                var att = (s >= 0 && s < attrs.Count ? attrs[s] : doc.CreateDefaultAttributes()).Duplicate();
                att.RemoveFromAllGroups();
                var id = doc.Objects.AddBrep(cur.Breps[k], att);
                if (id != Guid.Empty) ids.Add(id);
            }
            return ids;
        }

        // ---------------- 平面折边 ----------------
        static Strip InPlaneStrip(Curve seg, Vector3d n, double D, bool left, double tol)
        {
            // Side from the midpoint tangent: d = n × T. With n = +Z and T = +X, d = +Y, and left
            // = false gives -Y.
            Point3d m = seg.PointAtNormalizedLength(0.5);
            double t;
            seg.ClosestPoint(m, out t);
            Vector3d d = Vector3d.CrossProduct(n, seg.TangentAt(t));
            // Unitize fails when the tangent is parallel to n, and no strip is made.
            if (!d.Unitize()) return null;
            if (!left) d = -d;

            Curve inner = null;
            var pl = new Plane(seg.PointAtStart, n);
            // A straight segment is simply translated by D along d.
            if (seg.IsLinear(Math.Max(tol, 0.0001)))
            {
                inner = seg.DuplicateCurve();
                inner.Translate(d * D);
            }
            else
            {
                try
                {
                    // Offset needs a point on the wanted side, so it gets the midpoint pushed by
                    // min(D, 1% of the length); a segment 200 long with D = 10 gets a step of 2.
                    double step = Math.Min(D, seg.GetLength() * 0.01);
                    var offs = seg.Offset(m + d * step, n, D, Math.Max(tol, 0.0001),
                        CurveOffsetCornerStyle.Sharp);
                    if (offs != null && offs.Length > 0)
                    {
                        // Several offset pieces are joined, and only a single resulting curve is
                        // accepted.
                        var j = offs.Length == 1 ? offs : Curve.JoinCurves(offs, Math.Max(tol, 0.001));
                        if (j != null && j.Length == 1) inner = j[0];
                    }
                }
                catch { }
                // 偏移拿不到就按线上各点往偏移方向推
                if (inner == null)
                    inner = SampledOffset(seg, (p, t2) =>
                    {
                        Vector3d edir = Vector3d.CrossProduct(n, t2);
                        edir.Unitize();
                        return left ? edir : -edir;
                    }, D);
            }
            if (inner == null) return null;
            if (!seg.IsClosed) Align(seg, inner);
            return new Strip { C = seg.DuplicateCurve(), I = inner, Planar = true, Pl = pl };
        }

        // 沿一个固定方向平移生成折边
        static Strip TranslateStrip(Curve seg, Vector3d d, double D, double tol)
        {
            // A zero direction yields no strip.
            if (!d.Unitize()) return null;
            var inner = seg.DuplicateCurve();
            inner.Translate(d * D);
            var s = new Strip { C = seg.DuplicateCurve(), I = inner };
            // 直线段: 平移方向不和线平行时, 记下线和平移方向张成的平面
            if (seg.IsLinear(Math.Max(tol, 0.0001)))
            {
                Vector3d e = seg.PointAtEnd - seg.PointAtStart;
                // A direction almost along the line (|cos| ≥ 0.999) gives no plane, so the strip
                // stays non-planar and becomes a ruled surface; curved segments are never marked
                // planar here.
                if (e.Unitize() && Math.Abs(e * d) < 0.999)
                { s.Planar = true; s.Pl = new Plane(seg.PointAtStart, e, d); }
            }
            return s;
        }

        // 按给定的方向做折边: 各处方向一样就平移, 方向都在曲线平面内就面内偏移, 否则逐点推
        static Strip DirStrip(Curve seg, Func<Point3d, Vector3d, Vector3d> dirAt, double D, double tol)
        {
            // Samples at 2% and 98% instead of at the exact ends, where a tangent can sit on a
            // corner.
            double[] ts = { 0.02, 0.25, 0.5, 0.75, 0.98 };
            var ds = new List<Vector3d>();
            foreach (var nt in ts)
            {
                Point3d pt = seg.PointAtNormalizedLength(nt);
                double tt;
                seg.ClosestPoint(pt, out tt);
                Vector3d d = dirAt(pt, seg.TangentAt(tt));
                // Any sample without a usable direction makes the whole segment fail.
                if (!d.IsValid || d == Vector3d.Unset || d.IsTiny()) return null;
                d.Unitize();
                ds.Add(d);
            }
            // When all samples lie within 0.5° of the middle one, the direction is treated as
            // constant and the segment is translated.
            if (ds.All(d => Vector3d.VectorAngle(d, ds[2]) < RhinoMath.ToRadians(.5)))
                return TranslateStrip(seg, ds[2], D, tol);
            // 方向都在曲线所在平面内
            Plane pl;
            // When every direction lies within the curve's plane (|d·n| < 1e-3), an in-plane
            // offset is used; the side comes from the middle sample's sign against n × tangent at
            // the midpoint.
            if (seg.TryGetPlane(out pl, Math.Max(tol, 0.001)) &&
                ds.All(d => Math.Abs(d * pl.Normal) < 1e-3))
            {
                Point3d m = seg.PointAtNormalizedLength(0.5);
                double t;
                seg.ClosestPoint(m, out t);
                Vector3d edir = Vector3d.CrossProduct(pl.Normal, seg.TangentAt(t));
                return InPlaneStrip(seg, pl.Normal, D, edir * ds[2] > 0, tol);
            }
            // Otherwise a point-by-point push gives a non-planar strip.
            var inner = SampledOffset(seg, dirAt, D);
            return inner == null ? null : new Strip { C = seg.DuplicateCurve(), I = inner };
        }

        static Curve SampledOffset(Curve seg, Func<Point3d, Vector3d, Vector3d> dirAt, double D)
        {
            // A straight line uses three samples joined by a straight line from first to last;
            // other curves use 33 samples interpolated at degree 3. Samples are spaced by
            // parameter, not by arc length.
            int ns = seg.IsLinear() ? 2 : 32;
            var pts = new List<Point3d>();
            for (int i = 0; i <= ns; i++)
            {
                double t = seg.Domain.ParameterAt(i / (double)ns);
                Point3d p = seg.PointAt(t);
                Vector3d d = dirAt(p, seg.TangentAt(t));
                // One bad direction aborts the whole offset with null.
                if (!d.IsValid || !d.Unitize()) return null;
                pts.Add(p + d * D);
            }
            return ns == 2 ? (Curve)new LineCurve(pts[0], pts[2]) : Curve.CreateInterpolatedCurve(pts, 3);
        }

        static void Align(Curve c, Curve i)
        {
            // Reverses i when its end lies nearer to c's start than its own start does.
            if (i.PointAtStart.DistanceTo(c.PointAtStart) > i.PointAtEnd.DistanceTo(c.PointAtStart))
                i.Reverse();
        }

        // ---------------- 连起来的一段折边 ----------------
        static void BuildChain(List<Strip> ch, bool closed, int corner, double tol, Result res,
                               BrepFace existing, bool seamsOnly = false)
        {
            // A given face, or seamsOnly, sends the whole list through as one planar run; auto
            // mode relies on this.
            int n = ch.Count; if (n == 0) return;
            if (existing != null || seamsOnly) { BuildPlanarRun(ch, closed, corner, tol, res, existing, seamsOnly); return; }
            // A single closed strip becomes one planar ring with no seams, or a single ruled
            // surface.
            if (closed && n == 1)
            {
                if (ch[0].Planar) BuildPlanarRun(ch, true, corner, tol, res, null, false);
                else AddRuled(ch[0], res);
                return;
            }

            // cop[i] tells whether strip i and the next are coplanar; for an open chain the last
            // strip has no next.
            var cop = new bool[n];
            for (int i = 0; i < n; i++)
            {
                if (!closed && i == n - 1) break;
                cop[i] = Coplanar(ch[i], ch[(i + 1) % n], tol);
            }
            if (closed && cop.All(x => x)) { BuildPlanarRun(ch, true, corner, tol, res, null, false); return; }

            // 从不共面的地方断开(闭合折边连成一圈时先从这里起)
            var order = new List<Strip>(ch); var cop2 = new List<bool>(cop);
            if (closed)
            {
                // Rotates a closed loop to start right after its first non-coplanar joint. With
                // cop = {T,F,T,T}, br = 1, order = 2,3,0,1, and one open run covers them all, with
                // the break between 1 and 2.
                int br = Array.IndexOf(cop, false);
                order = Enumerable.Range(0, n).Select(k => ch[(br + 1 + k) % n]).ToList();
                cop2 = Enumerable.Range(0, n).Select(k => cop[(br + 1 + k) % n]).ToList();
            }
            var rup = new List<Strip>();
            var rst = new Result();
            for (int i = 0; i < n; i++)
            {
                rup.Add(order[i]);
                if (i < n - 1 && cop2[i]) continue;   // 下一段还在同一平面上
                // A run is trimmed at its corners only when every strip in it is planar; otherwise
                // each strip becomes its own ruled surface.
                if (rup.All(s => s.Planar)) BuildPlanarRun(rup, false, corner, tol, rst, null, false);
                else
                    foreach (var s in rup) AddRuled(s, rst);
                rup = new List<Strip>();
            }
            // Runs are collected apart so their breps can be joined before they are added; the
            // joined result is credited to the first strip's source.
            res.Seams.AddRange(rst.Seams);
            res.Warn.AddRange(rst.Warn);
            if (rst.Breps.Count == 0) return;

            var joined = Brep.JoinBreps(rst.Breps, Math.Max(tol, 0.001));
            foreach (var b in joined ?? rst.Breps.ToArray()) { res.Breps.Add(b); res.Srcs.Add(ch[0].Src); }
        }

        static void AddRuled(Strip s, Result res)
        {
            try
            {
                var srf = NurbsSurface.CreateRuledSurface(s.C, s.I);
                var b = srf == null ? null : Brep.CreateFromSurface(srf);
                if (b != null) { res.Breps.Add(b); res.Srcs.Add(s.Src); return; }
            }
            catch { }
            res.Warn.Add("有一片折边生成失败");
        }

        static bool Coplanar(Strip a, Strip b, double tol)
        {
            if (!a.Planar || !b.Planar) return false;
            if (Math.Abs(a.Pl.Normal * b.Pl.Normal) < Math.Cos(RhinoMath.ToRadians(0.1))) return false;
            double th = Math.Max(tol * 10, 0.001);
            return Math.Abs(a.Pl.DistanceTo(b.C.PointAtStart)) <= th &&
                   Math.Abs(a.Pl.DistanceTo(b.I.PointAtEnd)) <= th;
        }

        // 平面折边条带(单条或一段): 相邻两段的交线做成倒角线
        static void BuildPlanarRun(List<Strip> ch, bool closed, int corner, double tol, Result res, BrepFace existing, bool seamsOnly)
        {
            int n = ch.Count;
            double th = Math.Max(tol, 0.001);
            double W = 0;
            // W is the largest gap between matching ends of C and I, so it stands for the flange
            // width.
            foreach (var s in ch) W = Math.Max(W, Math.Max(s.C.PointAtStart.DistanceTo(s.I.PointAtStart),
                                                           s.C.PointAtEnd.DistanceTo(s.I.PointAtEnd)));
            // Inner curves are extended by max(20W, 1) so that neighbouring ones reach their
            // intersection; W = 10 gives 200.
            double L = Math.Max(W * 20, 1.0);
            var ec = ch.Select(s => Ext(s.C, L)).ToList();
            var ei = ch.Select(s => Ext(s.I, L)).ToList();

            // The number of joints: n for a closed chain, none for a single closed strip, and n -
            // 1 for an open chain.
            int ng = closed ? (n == 1 ? 0 : n) : n - 1;
            var corners = new Point3d[n];
            var seams = new List<Line>();
            for (int i = 0; i < ng; i++)
            {
                int j = (i + 1) % n;
                var pe = ch[i].C.PointAtEnd;
                var tA = ch[i].C.TangentAtEnd; var tB = ch[j].C.TangentAtStart;
                // Tangents within 0.5° mean a smooth joint: the midpoint of the two inner ends is
                // used, with a straight seam and no wrap.
                bool smooth = Vector3d.VectorAngle(tA, tB) < RhinoMath.ToRadians(0.5);
                Point3d qc;
                // Square corner at (100,0), inward width 10: the inner lines y=10 and x=90 meet at
                // (90,10), and the miter seam runs from (100,0) to (90,10).
                if (smooth || !Hit(ei[i], ei[j], pe, W, tol, out qc)) qc = Mid(ch[i].I.PointAtEnd, ch[j].I.PointAtStart);
                corners[i] = qc;
                var seam = new Line(pe, qc);
                // Long-wrap lets the longer strip run through the corner and short-wrap the
                // shorter one. In the same square, with the bottom strip winning, the seam becomes
                // (100,10)→(90,10), which gives the corner square to the bottom strip.
                if (!smooth && corner != kMiter)
                {
                    double li = ch[i].C.GetLength();
                    double lj = ch[j].C.GetLength();
                    if (corner == kLongWrap ? li >= lj : li <= lj)
                    {
                        // When the winner's inner line lies ahead of the corner along the other
                        // strip's tangent (an inward flange), the seam starts where that line
                        // meets the other outer edge; otherwise it runs from the corner to the
                        // point where the outer line meets the other inner edge.
                        if (Along(ei[i], pe, tB) > 0) { Point3d q; if (Hit(ei[i], ec[j], pe, W, tol, out q)) seam = new Line(q, qc); }
                        else                          { Point3d q; if (Hit(ec[i], ei[j], pe, W, tol, out q)) seam = new Line(pe, q); }
                    }
                    else
                    {
                        if (Along(ei[j], pe, -tA) > 0) { Point3d q; if (Hit(ei[j], ec[i], pe, W, tol, out q)) seam = new Line(q, qc); }
                        else                           { Point3d q; if (Hit(ec[j], ei[i], pe, W, tol, out q)) seam = new Line(pe, q); }
                    }
                }
                // Seams no longer than max(tol, 0.001) are dropped.
                if (seam.Length > th) seams.Add(seam);
            }
            res.Seams.AddRange(seams);
            // Auto mode's preview needs only the seams.
            if (seamsOnly) return;

            Brep region = null;
            // Auto mode's commit splits the existing face itself instead of building a new region.
            if (existing != null) region = existing.DuplicateFace(false);
            else
            {
                var inners = new List<Curve>();
                for (int i = 0; i < n; i++)
                {
                    // At joints the inner edge ends at the corner points; at open ends it keeps
                    // the strip's own inner ends.
                    Point3d se = i > 0 || closed && ng > 0 ? corners[(i - 1 + n) % n] : ch[i].I.PointAtStart;
                    Point3d ee = i < n - 1 || closed && ng > 0 ? corners[i] : ch[i].I.PointAtEnd;
                    if (closed && n == 1) { inners.Add(ch[i].I.DuplicateCurve()); break; }
                    double t0, t1;
                    ei[i].ClosestPoint(se, out t0);
                    ei[i].ClosestPoint(ee, out t1);
                    // Corner points that meet or cross mean the width has eaten the inner edge,
                    // and the whole run is abandoned. A square of side 15 with an inward width of
                    // 10 does this.
                    if (t1 - t0 <= ei[i].Domain.Length * 1e-6)
                    { res.Warn.Add("折边宽度太大，内侧收成一点了(把宽度改小)"); return; }
                    var seg = ei[i].Trim(t0, t1);
                    if (seg == null) { res.Warn.Add("内侧线剪不齐"); return; }
                    inners.Add(seg);
                }
                Brep[] bs;
                if (closed)
                {
                    // Closed run: planar brep from the outer loop with the trimmed inner loop as
                    // its hole.
                    var outer = Curve.JoinCurves(ch.Select(s => s.C), th);
                    var innerO = Curve.JoinCurves(inners, th);
                    if (outer == null || innerO == null || outer.Length != 1 || innerO.Length != 1)
                    { res.Warn.Add("折边框合不上"); return; }
                    bs = Brep.CreatePlanarBreps(new[] { outer[0], innerO[0] }, th);
                }
                else
                {
                    // Open run: the outline goes along the C curves, across an end cap, back along
                    // the inner curves and across a start cap.
                    var loop = new List<Curve>(ch.Select(s => s.C.DuplicateCurve()));
                    loop.Add(new LineCurve(ch[n - 1].C.PointAtEnd, inners[n - 1].PointAtEnd));
                    loop.AddRange(inners);
                    loop.Add(new LineCurve(inners[0].PointAtStart, ch[0].C.PointAtStart));
                    var closedLoop = Curve.JoinCurves(loop, th);
                    if (closedLoop == null || closedLoop.Length != 1 || !closedLoop[0].IsClosed)
                    { res.Warn.Add("折边轮廓合不上"); return; }
                    bs = Brep.CreatePlanarBreps(closedLoop[0], th);
                }
                if (bs == null || bs.Length == 0) { res.Warn.Add("折边面生成失败(可能宽度太大自交了)"); return; }
                region = bs[0];
            }
            // Splits the single region along the seams, giving one brep with one face per flange
            // piece.
            var baked = SplitBy(region, seams, ch[0].Pl.Normal, W, tol);
            res.Breps.Add(baked);
            res.Srcs.Add(ch[0].Src);
        }

        // o 到 c 上最近点的向量在 tan 方向上的投影(c 在 tan 方向的前边为正)
        static double Along(Curve c, Point3d o, Vector3d tan)
        {
            // Signed distance: positive when c's closest point lies ahead of o along tan; 0 when
            // no closest point is found.
            double t;
            if (!c.ClosestPoint(o, out t)) return 0;
            return (c.PointAt(t) - o) * tan;
        }

        static Curve Ext(Curve c, double L)
        {
            // Closed curves are never extended; open ones get straight extensions of L at both
            // ends, or an unchanged copy when extending fails.
            if (c.IsClosed) return c.DuplicateCurve();
            try { var e = c.Extend(CurveEnd.Both, L, CurveExtensionStyle.Line); if (e != null) return e; }
            catch { }
            return c.DuplicateCurve();
        }

        static bool Hit(Curve a, Curve b, Point3d near, double width, double tol, out Point3d p)
        {
            p = Point3d.Unset;
            // Of all crossings, the one nearest near wins, and it counts only within max(20·width,
            // 0.001) + tol; W = 10 allows 200.
            var x = Intersection.CurveCurve(a, b, Math.Max(tol, 1e-4), Math.Max(tol, 1e-4));
            if (x == null || x.Count == 0) return false;
            double best = double.MaxValue;
            foreach (var ev in x)
            {
                double d = ev.PointA.DistanceTo(near);
                if (d < best) { best = d; p = ev.PointA; }
            }
            return best <= Math.Max(width * 20, 0.001) + tol;
        }

        static Brep SplitBy(Brep region, List<Line> seps, Vector3d n, double width, double tol)
        {
            if (seps.Count == 0) return region;
            // Each seam is lengthened at both ends by max(2% of the width, 20·tol) so it crosses
            // the region edges; W = 10 adds 0.2.
            double off = Math.Max(width * 0.02, tol * 20);
            var tools = new List<Curve>();
            foreach (var s in seps)
            {
                Vector3d dd = s.Direction;
                dd.Unitize();
                tools.Add(new LineCurve(s.From - dd * off, s.To + dd * off));
            }
            try
            {
                // Accepted only when the face split produced at least one more face.
                var sp = region.Faces[0].Split(tools, Math.Max(tol, 1e-4));
                if (sp != null && sp.Faces.Count >= region.Faces.Count + 1) return sp;
            }
            catch { }
            // Fallback: each seam is extruded into a wall reaching ext on both sides of the plane,
            // and every current piece is split by it in turn.
            var pieces = new List<Brep> { region };
            double ext = Math.Max(width, 1.0);
            foreach (var t in tools)
            {
                var tt = t.DuplicateCurve();
                tt.Translate(-n * ext);
                var ext2 = Surface.CreateExtrusion(tt, n * (2 * ext));
                if (ext2 == null) continue;
                var cut = Brep.CreateFromSurface(ext2);
                var next = new List<Brep>();
                foreach (var p in pieces)
                {
                    Brep[] a = null;
                    try { a = p.Split(cut, Math.Max(tol, 1e-4)); } catch { }
                    if (a != null && a.Length > 1) next.AddRange(a); else next.Add(p);
                }
                pieces = next;
            }
            if (pieces.Count == 1) return pieces[0];
            // The pieces must join back into one brep; otherwise the unsplit region is returned.
            var j = Brep.JoinBreps(pieces, Math.Max(tol, 0.001));
            return j != null && j.Length == 1 ? j[0] : region;
        }

        // ---------------- 杂项 ----------------
        static double Tol(RhinoDoc doc)
        {
            // Falls back to 0.001 when the document tolerance is not positive.
            double t = doc.ModelAbsoluteTolerance;
            return t > 0 ? t : 0.001;
        }

        static Plane CPlane(RhinoDoc doc)
        {
            // No active view, or any error, gives world XY.
            try
            {
                var vp = doc.Views.ActiveView;
                if (vp != null) return vp.ActiveViewport.ConstructionPlane();
            }
            catch { }
            return Plane.WorldXY;
        }

        static Vector3d FaceNormal(BrepFace f, Point3d p)
        {
            double u, v;
            // Normal at the closest point, negated when the face is reversed, so it matches the
            // face's side within the brep.
            f.ClosestPoint(p, out u, out v);
            var nv = f.NormalAt(u, v);
            if (f.OrientationIsReversed) nv = -nv;
            nv.Unitize();
            return nv;
        }

        // 点 p + d*step 是否落在面上
        static bool PointIntoFace(BrepFace f, Point3d p, Vector3d d, double step)
        {
            // The probe fails when its projection lies more than half a step away, off the
            // surface, or when it falls outside the trims; points on the boundary count as on the
            // face.
            var q = p + d * step;
            double u, v;
            if (!f.ClosestPoint(q, out u, out v)) return false;
            if (f.PointAt(u, v).DistanceTo(q) > step * 0.5) return false;
            return f.IsPointOnFace(u, v) != PointFaceRelation.Exterior;
        }

        static Point3d Mid(Point3d a, Point3d b) { return a + (b - a) * 0.5; }

        // 在拐角(折角大于几度)处切开
        static List<Curve> SplitLoop(Curve loop, double tol)
        {
            // At least two corners are needed before a closed loop is cut into segments.
            var corners = Kinks(loop, Math.Max(tol * 10, 0.001));
            List<Curve> segs;
            if (corners.Count >= 2 && SplitAtCorners(loop, corners, out segs)) return segs;
            return new List<Curve> { loop.DuplicateCurve() };
        }

        // 开放曲线在拐角处切开, 闭合曲线交给 SplitLoop
        static List<Curve> SplitAtKinks(Curve c, double tol)
        {
            // Closed curves go through SplitLoop, which makes the seam itself a cut point.
            if (c.IsClosed) return SplitLoop(c, tol);
            var corners = Kinks(c, Math.Max(tol * 10, 0.001));
            if (corners.Count == 0) return new List<Curve> { c.DuplicateCurve() };
            var ts = new List<double>();
            foreach (var p in corners)
            {
                double t;
                if (c.ClosestPoint(p, out t)) ts.Add(t);
            }
            ts.Sort();
            var prms = new List<double> { c.Domain.Min };
            // Cut parameters within 1e-9 of the domain length of the previous cut or of the end
            // are skipped, which avoids zero-length pieces.
            double tolP = c.Domain.Length * 1e-9;
            foreach (var t in ts)
                if (t - prms[prms.Count - 1] > tolP && c.Domain.Max - t > tolP) prms.Add(t);
            prms.Add(c.Domain.Max);
            var segs = new List<Curve>();
            for (int i = 0; i + 1 < prms.Count; i++)
            {
                var seg = c.Trim(prms[i], prms[i + 1]);
                if (seg != null) segs.Add(seg);
            }
            return segs.Count > 0 ? segs : new List<Curve> { c.DuplicateCurve() };
        }

        // 曲线上切线方向不连续的点(拐角): 两侧切线夹角大于 kKinkDeg
        static List<Point3d> Kinks(Curve c, double eps)
        {
            var pts = new List<Point3d>();
            if (c == null) return pts;
            var dom = c.Domain;
            double ll = dom.Length;
            if (ll <= 0) return pts;

            var cand = new List<double>();
            // Steps through G1 breaks, stopping after 20000 steps or when a parameter does not
            // advance.
            int guard = 0;
            for (double cur = dom.Min, nxt;
                 guard++ < 20000 && c.GetNextDiscontinuity(Continuity.G1_continuous, cur, dom.Max, out nxt);
                 cur = nxt)
            {
                if (nxt <= cur) break;
                cand.Add(nxt);
            }
            try
            {
                // Segment start points of polycurves are added as extra candidates.
                var segs = c.DuplicateSegments();
                if (segs != null && segs.Length > 1)
                    foreach (var seg in segs)
                    {
                        double t;
                        if (seg != null && c.ClosestPoint(seg.PointAtStart, out t)) cand.Add(t);
                    }
            }
            catch { }

            double minAng = RhinoMath.ToRadians(kKinkDeg);
            double tl = ll * 1e-9;
            foreach (double t in cand)
            {
                // Curve ends are never corners here; the seam of a closed curve is tested
                // separately by comparing the end tangent with the start tangent.
                if (t - dom.Min <= tl || dom.Max - t <= tl) continue; // 两端不算拐角
                if (IsKink(c, t, t, minAng)) pts.Add(c.PointAt(t));
            }
            if (c.IsClosed && IsKink(c, dom.Max, dom.Min, minAng)) pts.Add(c.PointAtStart);
            // Both candidate sources often find the same corner, so points within eps are merged,
            // keeping the first.
            return Dedupe(pts, eps);
        }

        static bool IsKink(Curve c, double tBelow, double tAbove, double minAng)
        {
            try
            {
                // First derivatives taken from each side of t; at a square corner these differ by
                // 90°, well above the threshold.
                var below = c.DerivativeAt(tBelow, 1, CurveEvaluationSide.Below);
                var above = c.DerivativeAt(tAbove, 1, CurveEvaluationSide.Above);
                if (below == null || above == null || below.Length < 2 || above.Length < 2) return false;
                Vector3d dB = below[1], dA = above[1];
                if (!dB.Unitize() || !dA.Unitize()) return false;
                return Vector3d.VectorAngle(dB, dA) > minAng;
            }
            catch { return false; }
        }

        static List<Point3d> Dedupe(IEnumerable<Point3d> pts, double eps)
        {
            var keep = new List<Point3d>();
            foreach (var p in pts)
                if (!keep.Any(q => q.DistanceTo(p) <= eps)) keep.Add(p);
            return keep;
        }

        // 按拐角把闭合曲线切成几段
        static bool SplitAtCorners(Curve closed, List<Point3d> corners, out List<Curve> segs)
        {
            segs = new List<Curve>();
            var loop = closed.DuplicateCurve();
            double seam;
            // Moving the seam to the first corner makes every segment start and end on a corner; a
            // four-corner square gives four segments in curve direction.
            if (!loop.ClosestPoint(corners[0], out seam)) return false;
            loop.ChangeClosedCurveSeam(seam);
            double tolP = loop.Domain.Length * 1e-9;
            var ts = new List<double>();
            for (int i = 1; i < corners.Count; i++)
            {
                double t;
                if (!loop.ClosestPoint(corners[i], out t)) return false;
                // Corners at the seam are ignored; at least one other corner is required.
                if (t - loop.Domain.Min > tolP && loop.Domain.Max - t > tolP) ts.Add(t);
            }
            if (ts.Count == 0) return false;
            ts.Sort();
            var prms = new List<double> { loop.Domain.Min };
            foreach (var t in ts)
                if (t - prms.Last() > tolP) prms.Add(t);
            prms.Add(loop.Domain.Max);
            for (int i = 0; i + 1 < prms.Count; i++)
            {
                var seg = loop.Trim(prms[i], prms[i + 1]);
                if (seg == null) return false;
                segs.Add(seg);
            }
            return segs.Count >= 2;
        }

        // 把线上的点按谁最近归到拐角编号上, 不在任何拐角上就返回 -1
        static int CornerIndex(List<Point3d> corners, Point3d p, double eps)
        {
            int i = Nearest(corners, p);
            // A point must lie within 10·eps of its nearest corner. With tol 0.001, eps in
            // PrepareAuto is 0.01, so the limit is 0.1.
            return i >= 0 && corners[i].DistanceTo(p) <= eps * 10 ? i : -1;
        }

        static int Nearest(List<Point3d> pts, Point3d p)
        {
            // Returns -1 for an empty list; on ties the first point wins.
            int best = -1; double bd = double.MaxValue;
            for (int i = 0; i < pts.Count; i++)
            {
                double d = pts[i].DistanceTo(p);
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        // ---------------- 选择模式 ----------------
        // 先试原生面板; 面板打开后在空闲时轮询, 点了模式就记下来再运行一次命令
        static bool OpenPanel()
        {
            string why;
            // When the native library cannot load, the reason is printed and the popup menu is
            // used instead.
            if (!QuickFlangeNative.EnsureLoaded(out why))
            {
                RhinoApp.WriteLine("快速折边：" + why + " 改用弹出菜单。");
                return false;
            }
            int shown;
            try
            {
                shown = QuickFlangeNative.ShowQuickFlangePanel();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("快速折边：打开窗口异常 " + ex.Message);
                return false;
            }
            // Any result other than 0 or 1 falls back to the popup menu; for 0 or 1 the idle poll
            // is subscribed once and the command ends.
            if (shown != 0 && shown != 1) return false;
            if (shown == 1 && s_hooked) return true;
            if (!s_hooked)
            {
                s_hooked = true;
                RhinoApp.Idle += OnIdle;
            }
            return true;
        }

        static void OnIdle(object sender, EventArgs e)
        {
            // Skips polling while any command runs, so the command is never started inside another
            // one.
            if (Rhino.Commands.Command.InCommand()) return;
            int mode = 0;
            int state;
            try
            {
                state = QuickFlangeNative.QuickFlangePanelPoll(ref mode);
            }
            catch { state = -2; }
            // A negative state, including a failed poll call, unsubscribes the handler and clears
            // s_hooked.
            if (state < 0)
            {
                RhinoApp.Idle -= OnIdle;
                s_hooked = false;
                return;
            }
            if (state == 0 || mode < 1 || mode > 3) return;
            // Modes 1..3 become 0..2 for Run, which reads s_pending when the script starts the
            // command.
            s_pending = mode - 1;
            RhinoApp.RunScript("_QuickFlange", false);
        }

        // 在鼠标处弹出菜单, 不行就改用命令行选项
        static int PickMode()
        {
            IntPtr menu = IntPtr.Zero;
            try
            {
                menu = CreatePopupMenu();
                if (menu == IntPtr.Zero) return PickModeCmdLine();
                // Menu ids 1..3 map to modes 0..2; id 0 means nothing was chosen.
                AppendMenuW(menu, 0u, (UIntPtr)1u, "面折边");
                AppendMenuW(menu, 0u, (UIntPtr)2u, "线折边");
                AppendMenuW(menu, 0u, (UIntPtr)3u, "自动转折边");
                QfPoint pt;
                // Falls back to screen point (200,200) when the cursor position cannot be read.
                if (!GetCursorPos(out pt)) { pt.X = 200; pt.Y = 200; }
                IntPtr hwnd = RhinoApp.MainWindowHandle();
                // The window is brought to the foreground before the menu opens, and a message 0
                // is posted after tracking, the usual Win32 pair around a popup menu.
                SetForegroundWindow(hwnd);
                // TPM_RETURNCMD | TPM_RIGHTBUTTON
                int picked = TrackPopupMenuEx(menu, 0x0102u, pt.X, pt.Y, hwnd, IntPtr.Zero);
                PostMessageW(hwnd, 0u, IntPtr.Zero, IntPtr.Zero);
                // With TPM_RETURNCMD the call returns the chosen id, so a dismissed menu returns 0
                // and becomes -1.
                return picked >= 1 && picked <= 3 ? picked - 1 : -1;
            }
            catch
            {
                return PickModeCmdLine();
            }
            finally
            {
                // The menu is destroyed on every path, including when the command-line prompt is
                // used as a fallback.
                if (menu != IntPtr.Zero) DestroyMenu(menu);
            }
        }

        static int PickModeCmdLine()
        {
            var go = new GetOption();
            go.SetCommandPrompt("快速折边");
            int iFace = go.AddOption(new LocalizeStringPair("Face", "面折边"));
            int iEdge = go.AddOption(new LocalizeStringPair("Edge", "线折边"));
            int iAuto = go.AddOption(new LocalizeStringPair("Auto", "自动转折边"));
            // Esc or any non-option result gives -1, which Run treats as a cancel.
            if (go.Get() != GetResult.Option) return -1;
            int idx = go.OptionIndex();
            if (idx == iFace) return 0;
            if (idx == iEdge) return 1;
            if (idx == iAuto) return 2;
            return -1;
        }

        // ---------------- 设置存档 ----------------
        static string CfgPath { get { return Acute.Cmd._AcuteIni.AcuteIni.PathOf("RhinoQuickFlangeConfig.txt", null, null); } }

        static Opt LoadCfg()
        {
            var o = new Opt();
            try
            {
                if (!File.Exists(CfgPath)) return o;
                var lines = File.ReadAllLines(CfgPath);
                var ci = CultureInfo.InvariantCulture;
                // Line order matches SaveCfg: width, corner, flip, FaceH, EdgeH. Missing lines
                // keep the defaults, and a line that fails to parse leaves the TryParse result (0
                // or false).
                if (lines.Length > 0) double.TryParse(lines[0], NumberStyles.Float, ci, out o.Width);
                if (lines.Length > 1) int.TryParse(lines[1], out o.Corner);
                if (lines.Length > 2) bool.TryParse(lines[2], out o.Flip);
                if (lines.Length > 3) bool.TryParse(lines[3], out o.FaceH);
                if (lines.Length > 4) bool.TryParse(lines[4], out o.EdgeH);
            }
            catch { }
            // The negated test also catches NaN.
            if (!(o.Width > 0)) o.Width = 10.0;
            if (o.Corner < 0 || o.Corner > 2) o.Corner = kMiter;
            return o;
        }

        static void SaveCfg(Opt o)
        {
            try
            {
                // Width is written with the invariant culture so LoadCfg reads it back the same
                // way under any locale; write errors are ignored.
                File.WriteAllLines(CfgPath, new[]
                {
                    o.Width.ToString(CultureInfo.InvariantCulture),
                    o.Corner.ToString(),
                    o.Flip.ToString(),
                    o.FaceH.ToString(),
                    o.EdgeH.ToString()
                });
            }
            catch { }
        }

        static void Log(string line)
        {
            // Writes only when diagnostics are enabled; lines go to a "ri" folder beside the
            // assembly, each with a timestamp, and failures are ignored.
            if (!Acute.Cmd._AcuteDiag.AcuteDiag.Enabled) return;
            try
            {
                string dir = Path.GetDirectoryName(typeof(QuickFlangeEngine).Assembly.Location);
                if (string.IsNullOrEmpty(dir)) return;
                string logDir = Path.Combine(dir, "ri");
                Directory.CreateDirectory(logDir);
                File.AppendAllText(Path.Combine(logDir, "quickflange.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch { }
        }
    }
}
