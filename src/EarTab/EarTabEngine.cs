/*
 * Runs an interactive command that attaches round tabs to the naked outer edges of selected
 * surfaces or polysurfaces. Run collects the picked objects and builds a per-face table plus one
 * combined probe Brep. It then shows the parameter dialog and hands a shared Ctx to PlaceEars.
 * Each round of PlaceEars rebuilds that table from the current document, takes a pick, computes a
 * tab frame with EarAt, builds the circles with MakeEar and merges them into the owning face with
 * Commit. Merging tries a planar curve union, then a union in the host surface's UV space followed
 * by a split, then a plain 3D split. Each committed tab records a Shot, so UndoOne can restore the
 * earlier geometry last in first out, and settings persist in a ten-line text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.EarTab
{
    /// <summary>
    /// 曲面手动加耳工具。
    ///
    /// 在板的自由边上放圆形耳（可在中心开工艺孔），并把耳的外圆合并进原面，
    /// 让板面仍是一张边界连续的面。
    ///   - 默认圆外径 Ø30、中心开孔 Ø12、外伸 15mm（1:2）
    ///   - 合并进面默认开
    ///   - 平面走平面布尔；曲面先在 UV 域里布尔再 Split，失败时退回 3D Split
    /// </summary>
    public static class EarTabEngine
    {
        /// <summary>
        /// Upper bound on tabs currently committed in one run; the placement loop stops once this
        /// many are in place, and undone tabs no longer count.
        /// </summary>
        const int kMaxEars = 500;

        /// <summary>
        /// Entry point. Every step returns early, leaving the document unchanged, if nothing usable
        /// is selected, the dialog cannot be loaded, or the dialog is cancelled.
        /// </summary>
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                RhinoApp.WriteLine("未找到当前 Rhino 文档。");
                return;
            }
            // Working tolerance for intersections, pulls and joins. It is floored at 1e-6 so a
            // zero document tolerance never reaches the geometry calls.
            double tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-6);

            // ---------------- 1. 选面 ----------------
            var go = new GetObject();
            go.SetCommandPrompt("选择要放耳的曲面或多重曲面（按住 Ctrl+Shift 可只点其中几个面）");
            // Surfaces, Breps and polysurfaces are accepted; anything AsBrep cannot turn into a
            // Brep is skipped later anyway.
            go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.PolysrfFilter;
            // With subobject selection a pick can name a single BrepFace, which step 2 records
            // through the component index.
            go.SubObjectSelect = true;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.EnableClearObjectsOnEntry(false);       // 不清掉进入命令前已选的对象
            go.EnableUnselectObjectsOnExit(false);     // 留下选择结果给后面看
            go.DeselectAllBeforePostSelect = false;    // 不在 select 时自动清空
            // GetMultiple(1, 0) requires at least one object and sets no upper limit; any result
            // other than an object ends the command.
            if (go.GetMultiple(1, 0) != Rhino.Input.GetResult.Object || go.ObjectCount == 0)
                return;

            // ---------------- 2. 收集选中的目标（整选 / 子选集） ----------------
            var targetsOrdered = new List<Target>();
            // byId keeps one Target per object even when several of its faces are picked
            // separately. targetsOrdered keeps first-seen order, and that position later becomes
            // each FaceInfo's TargetIdx.
            var byId = new Dictionary<Guid, Target>();
            // subIdx holds the picked face indices per object; a null entry means the object was
            // picked whole.
            var subIdx = new Dictionary<Guid, HashSet<int>>();
            var brepDict = new Dictionary<Guid, Brep>();

            for (int i = 0; i < go.ObjectCount; i++)
            {
                ObjRef oref = go.Object(i);
                RhinoObject ro = oref.Object();
                if (ro == null) continue;
                Brep sb = AsBrep(ro.Geometry);
                if (sb == null) continue;

                Target t;
                if (!byId.TryGetValue(ro.Id, out t))
                {
                    t = new Target { Id = ro.Id };
                    byId[ro.Id] = t;
                    targetsOrdered.Add(t);
                    // The Brep from the first pick of an object is kept here for sampling anchor
                    // points below.
                    brepDict[ro.Id] = sb;
                    subIdx[ro.Id] = new HashSet<int>();
                }

                ComponentIndex ci = oref.GeometryComponentIndex;
                // Only a BrepFace component with an in-range index counts as a subface pick; any
                // other component marks the whole object.
                if (ci.ComponentIndexType == ComponentIndexType.BrepFace
                    && ci.Index >= 0 && ci.Index < sb.Faces.Count)
                {
                    subIdx[ro.Id].Add(ci.Index);
                }
                else
                {
                    // 整选（不带子集）：这棵树整块放
                    subIdx[ro.Id] = null;
                }
            }

            if (targetsOrdered.Count == 0)
            {
                RhinoApp.WriteLine("手动放耳：选中的对象里没有曲面。");
                return;
            }

            // anchor：子集 → 每个子索引取 face 上一点；整选 → anchors = null
            foreach (var t in targetsOrdered)
            {
                // Subface picks are remembered as points rather than indices. Rebuild resolves
                // them again each round through FacesOf, after Commit may have replaced the object
                // with a newly joined Brep whose face order can differ.
                HashSet<int> ids = subIdx[t.Id];
                if (ids == null || ids.Count == 0)
                {
                    t.Anchors = null;   // 整选 → 所有自由边面都可挂
                    continue;
                }
                t.Anchors = new List<Point3d>();
                Brep sb = brepDict[t.Id];
                foreach (int fi in ids)
                {
                    if (fi < 0 || fi >= sb.Faces.Count) continue;
                    Point3d c;
                    // SamplePoint returns an interior point of the trimmed face; a face where no
                    // grid point lands inside contributes no anchor.
                    if (SamplePoint(sb.Faces[fi], out c))
                        t.Anchors.Add(c);
                }
                // If no anchor survives, the target falls back to whole-object behaviour.
                if (t.Anchors.Count == 0) t.Anchors = null;
            }

            // ---------------- 3. 构建探测几何 & 自由边面表 ----------------
            var ctx = new Ctx { Doc = doc, Targets = targetsOrdered, Opt = new Opt(), Tol = tol };
            // This first build only checks that at least one face has a naked outer edge;
            // PlaceEars rebuilds the table every round.
            Rebuild(ctx);
            if (ctx.Faces.Count == 0)
            {
                RhinoApp.WriteLine("手动放耳：选中的面一条自由边都没有（边全和别的面连着，是实体件）。");
                RhinoApp.WriteLine("   放耳只支持单层面/曲面的自由边 —— 请选那张【单面】的板，而不是整个实体。");
                return;
            }

            // ---------------- 4. 弹参数面板 ----------------
            int faceCount = ctx.Faces.Count;
            // The face and free-edge counts are only passed to the dialog.
            int freeEdges = ctx.Faces.Sum(fi => fi.FreeEdges.Count);

            string err;
            // The dialog is reached through EarTabNative. A failed load shows its error text and
            // ends the command before any geometry changes.
            if (!EarTabNative.EnsureLoaded(out err))
            {
                Dialogs.ShowMessage(err, "手动放耳");
                return;
            }

            // Stored settings, or defaults, seed the dialog fields; LoadCfg has already clamped
            // them through Sane.
            var frmIO = ToIO(LoadCfg());
            frmIO.faceCount = faceCount;
            frmIO.freeEdges = freeEdges;

            int formRet;
            try
            {
                // The dialog edits frmIO in place and returns a code: 0 continues to placement and
                // any other value cancels.
                formRet = EarTabNative.ShowEarTabDialog(ref frmIO);
            }
            catch (Exception ex)
            {
                Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "手动放耳");
                return;
            }

            // A return of 1 saves the edited values and then cancels; a return of 0 saves them
            // below and continues.
            if (formRet == 1) SaveCfg(FromIO(frmIO));
            if (formRet != 0) { RhinoApp.WriteLine("手动放耳：已取消。"); return; }

            var opt = FromIO(frmIO);
            SaveCfg(opt);
            ctx.Opt = opt;
            double rN = Math.Max(0.001, opt.OuterDia) / 2;
            // Need is how far BuildExt extends a host surface on each open side. It is the tab's
            // reach past the edge, plus its radius, plus a margin of half the radius but at least
            // 1. With Ø30 and stick-out 15: rN = 15, so Need = 15 + 15 + 7.5 = 37.5.
            ctx.Need = Math.Max(opt.StickOut, rN) + rN + Math.Max(1.0, rN * 0.5);

            // ---------------- 5. 进入放置循环 ----------------
            try
            {
                // Exceptions from placement are reported and not rethrown; tabs already committed
                // stay in the document.
                PlaceEars(ctx);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("手动放耳异常：" + ex.Message);
            }
        }

        /// <summary>
        /// 循环放置：点一下就生成一只耳。
        /// 想改哪只，按撤销退回去（键盘 U + 回车也行），从那里再点。
        /// </summary>
        static void PlaceEars(Ctx c)
        {
            RhinoDoc doc = c.Doc;
            // undo holds one Shot per committed tab. created collects every new object id, so that
            // UndoOne and the final selection stay in step.
            var undo = new List<Shot>();                 // 每放成一只 = 一步
            var created = new List<Guid>();              // 放成的所有新对象
            // Ids of original objects that received at least one tab; they are selected at the end
            // together with the created objects.
            var touched = new HashSet<Guid>();           // 动过的原对象（选中它们）
            // Preview colours: the first for the live circles, the second for the snapped edge
            // point.
            var liveColor = System.Drawing.Color.FromArgb(9, 105, 218);
            var edgeColor = System.Drawing.Color.FromArgb(191, 135, 0);
            // placed counts tabs currently committed; Undo decrements it, so both the kMaxEars
            // limit and the prompt follow undo.
            int placed = 0;

            RhinoApp.WriteLine("手动放耳：在板边附近点一下就【当场生成一只耳】（点哪条边附近就挂哪条边）。");
            RhinoApp.WriteLine("   放歪了敲「撤销」（或键盘 U + 回车）退掉上一只，连着敲就一只一只往回退；回车结束。");

            while (placed < kMaxEars)
            {
                // Rebuild must run each round because Commit replaces the object geometry.
                // Otherwise FaceInfo entries and the probe would still refer to copies of the old
                // Brep, with stale edges and face indices.
                Rebuild(c);   // 每轮都按现在的板面算一次，新加的边、挖好的孔都马上算进去
                if (c.Faces.Count == 0)
                {
                    RhinoApp.WriteLine("手动放耳：没有可以放耳的面了。");
                    break;
                }

                var gp = new GetPoint();
                gp.SetCommandPrompt(placed == 0
                    ? "点第一只耳的位置（靠近要挂的那条边；点一下就生成，回车结束）"
                    : string.Format("点下一只耳的位置（已生成 {0} 只，可撤销 {1} 只，回车结束）",
                        placed, undo.Count));
                // Picking is constrained to the probe Brep, so picked points lie on a candidate
                // face whose probe index matches c.Faces.
                gp.Constrain(c.Probe, -1, -1, false);
                // An empty Enter or a right-click returns Nothing, which ends the loop.
                gp.AcceptNothing(true);   // 回车 / 右键 = 结束

                // The Undo option is offered only when there is something to undo; otherwise
                // undoOpt stays -1 and no option index can match it.
                int undoOpt = undo.Count == 0
                    ? -1
                    : gp.AddOption(new Rhino.UI.LocalizeStringPair("Undo", "撤销"));

                // The preview runs the same EarAt and MakeEar path as a real click on every mouse
                // move, so it draws exactly what a click would try to commit. Any failure just
                // draws nothing.
                gp.DynamicDraw += delegate(object sender, GetPointDrawEventArgs e)
                {
                    int fk;
                    Point3d ep;
                    Plane fr;
                    string ignore;
                    if (!EarAt(c, e.CurrentPoint, out fk, out ep, out fr, out ignore))
                        return;
                    Ear o = MakeEar(c, fk, ep, fr, out ignore);
                    if (o == null) return;
                    e.Display.DrawCurve(o.Outer, liveColor, 2);
                    if (o.Inner != null)
                        e.Display.DrawCurve(o.Inner, liveColor, 2);
                    e.Display.DrawPoint(ep, PointStyle.RoundActivePoint, 5, edgeColor);
                };

                GetResult gr = gp.Get();

                if (gr == Rhino.Input.GetResult.Nothing) break;   // 回车

                // Choosing an option never places a tab. After Undo the loop restarts and rebuilds
                // from the restored geometry.
                if (gr == Rhino.Input.GetResult.Option)
                {
                    if (undoOpt >= 0 && gp.OptionIndex() == undoOpt && undo.Count > 0)
                    {
                        UndoOne(c, undo, created);
                        placed = Math.Max(0, placed - 1);
                    }
                    continue;
                }

                // Any other result, such as Cancel, ends the loop and keeps the tabs already
                // placed.
                if (gr != Rhino.Input.GetResult.Point)
                    break;

                int fkey;
                Point3d edgePt;
                Plane frame;
                string why;
                // The click is recomputed from gp.Point() instead of reusing the preview, so a
                // rejected spot prints its reason.
                if (!EarAt(c, gp.Point(), out fkey, out edgePt, out frame, out why))
                {
                    RhinoApp.WriteLine(why ?? "这个点用不了，换个地方点。");
                    continue;
                }
                Ear ear = MakeEar(c, fkey, edgePt, frame, out why);
                if (ear == null)
                {
                    RhinoApp.WriteLine("这个位置放不下：{0}", why ?? "");
                    continue;
                }

                string err;
                // On failure nothing is pushed to undo and placed stays unchanged.
                if (!Commit(c, ear, undo, created, out err))
                {
                    RhinoApp.WriteLine("这只耳没能合并上：{0}", err ?? "");
                    continue;
                }
                // fkey indexes this round's face table, so the target is resolved now, before the
                // next Rebuild replaces c.Faces.
                touched.Add(c.Targets[c.Faces[fkey].TargetIdx].Id);
                placed++;
                doc.Views.Redraw();
            }

            if (placed == 0)
            {
                RhinoApp.WriteLine("手动放耳：一只耳也没放。");
                return;
            }

            // Replaces the current selection with the touched originals plus every object still in
            // created; objects from undone tabs were already removed from created.
            if (c.Opt.SelectAfter)
            {
                doc.Objects.UnselectAll();
                foreach (Guid id in touched) doc.Objects.Select(id, true);
                foreach (Guid id in created) doc.Objects.Select(id, true);
            }
            doc.Views.Redraw();
            RhinoApp.WriteLine("手动放耳完成：{0} 个对象，共 {1} 只耳。", touched.Count, placed);
        }

        // ============================================================
        // 探测几何 & 面表
        // ============================================================

        static void Rebuild(Ctx c)
        {
            // Builds the face table and probe from the current document. Each object is copied
            // with DuplicateBrep, so FaceInfo.Face and Owner refer to a private copy, never to the
            // document object.
            c.Faces = new List<FaceInfo>();
            c.Probe = new Brep();
            for (int ti = 0; ti < c.Targets.Count; ti++)
            {
                var t = c.Targets[ti];
                RhinoObject ro = c.Doc.Objects.FindId(t.Id);
                if (ro == null) continue;
                Brep sb = AsBrep(ro.Geometry);
                if (sb == null) continue;
                sb = sb.DuplicateBrep();
                if (sb == null) continue;

                // FacesOf yields either every face or only the faces under the target's anchor
                // points.
                IEnumerable<int> idxs = FacesOf(sb, t);
                foreach (int fi in idxs)
                {
                    BrepFace bf = sb.Faces[fi];
                    if (bf == null) continue;
                    var info = new FaceInfo
                    {
                        TargetIdx = ti,
                        FaceIdx = fi,
                        Face = bf,
                        Owner = sb,
                    };
                    // Reading FreeEdges here also computes and caches it; faces with no naked
                    // outer edge are skipped.
                    if (info.FreeEdges.Count == 0) continue;   // 没有自由边，不能挂耳

                    // Each candidate face is appended to the probe as a one-face Brep, in the same
                    // order as c.Faces. A probe face index therefore equals a c.Faces index.
                    Brep pb = bf.DuplicateFace(false);
                    if (pb == null || pb.Faces.Count != 1) continue;
                    c.Probe.Append(pb);
                    c.Faces.Add(info);
                }
            }

            // If any append changed the expected face count, the index match that FindFace relies
            // on is lost. The table is then cleared, so callers see no usable faces.
            if (c.Probe.Faces.Count != c.Faces.Count)
            {
                c.Faces.Clear();
                c.Probe = new Brep();
            }
        }

        /// <summary>该按哪些面建目标 = 全部，或只取选中子集对应的面。</summary>
        static IEnumerable<int> FacesOf(Brep brep, Target t)
        {
            // Whole-object targets use every face index.
            if (t.Anchors == null || t.Anchors.Count == 0)
                return Enumerable.Range(0, brep.Faces.Count);
            var set = new HashSet<int>();
            // Each anchor picks the face whose trimmed interior contains the anchor's closest
            // point, choosing the nearest such face. Anchors that land only on edges or outside
            // trims match nothing.
            foreach (Point3d a in t.Anchors)
            {
                int bestFi = -1;
                double best = double.MaxValue;
                for (int fi = 0; fi < brep.Faces.Count; fi++)
                {
                    BrepFace f = brep.Faces[fi];
                    if (f == null) continue;
                    double u, v;
                    if (!f.ClosestPoint(a, out u, out v)) continue;
                    if (f.IsPointOnFace(u, v) != PointFaceRelation.Interior) continue;
                    double d = f.PointAt(u, v).DistanceTo(a);
                    if (d < best) { best = d; bestFi = fi; }
                }
                if (bestFi >= 0) set.Add(bestFi);
            }
            // If no anchor matches any face, all faces are used rather than none.
            return set.Count > 0 ? (IEnumerable<int>)set : Enumerable.Range(0, brep.Faces.Count);
        }

        // ============================================================
        // 提交一只耳：合并进板 + 定位曲线 + 成组
        // ============================================================

        static bool Commit(Ctx c, Ear ear, List<Shot> undo, List<Guid> created, out string why)
        {
            // Merges one tab into its face and writes the result back to the document. It can also
            // add locating curves and a group, then pushes a Shot for UndoOne. On failure it
            // returns false with a reason and leaves undo untouched.
            why = null;
            RhinoDoc doc = c.Doc;
            FaceInfo fi = c.Faces[ear.FaceKey];
            Target t = c.Targets[fi.TargetIdx];

            RhinoObject ro = doc.Objects.FindId(t.Id);
            if (ro == null) { why = "原对象不见了。"; return false; }
            Brep brep = AsBrep(ro.Geometry);
            if (brep == null) { why = "原对象已经不是曲面了。"; return false; }
            // The face index came from this round's copy; if the document object now has too few
            // faces, the index cannot be used.
            if (fi.FaceIdx < 0 || fi.FaceIdx >= brep.Faces.Count)
            {
                why = "原对象在这期间被改过了。";
                return false;
            }
            // The attributes are copied so extra Breps and curves get the same attributes as the
            // original object.
            ObjectAttributes attr = ro.Attributes.Duplicate();
            // The whole original Brep is copied before any change; UndoOne puts this copy back
            // with Replace.
            var shot = new Shot { TargetIdx = fi.TargetIdx, Old = brep.DuplicateBrep() };

            // All changes for this tab go into one document undo record. It is closed in finally,
            // so early returns inside the try still end the record.
            uint rec = doc.BeginUndoRecord("手动放耳");
            try
            {
                if (c.Opt.MergeFace)
                {
                    // repl holds the new piece or pieces that stand in for just the tabbed face.
                    List<Brep> repl = MergeOnFace(ear, fi, c.Tol);
                    if (repl == null || repl.Count == 0)
                    {
                        why = "曲面合并没成（面太碎或耳压在别的边界上），换个位置或改小一点再试。";
                        return false;
                    }

                    // 把新生成的板拼回这棵树：只替换原本被放耳的那一张面，
                    // 其它面保持不动。
                    var merged = new List<Brep>();
                    // The object is rebuilt face by face: the tabbed index is swapped for repl,
                    // every other face is duplicated unchanged, and the whole list is joined at
                    // tolerance.
                    for (int i = 0; i < brep.Faces.Count; i++)
                    {
                        if (i == fi.FaceIdx)
                        {
                            merged.AddRange(repl);
                        }
                        else
                        {
                            Brep f = brep.Faces[i].DuplicateFace(false);
                            if (f != null) merged.Add(f);
                        }
                    }
                    Brep[] joined = Brep.JoinBreps(merged, c.Tol);
                    // If joining yields nothing, the loose pieces are used as they are.
                    List<Brep> joinedList = (joined != null && joined.Length > 0)
                        ? joined.ToList()
                        : merged;
                    joinedList = joinedList.Where(b => b != null && b.IsValid).ToList();
                    if (joinedList.Count == 0) { why = "合并出来的曲面无效。"; return false; }
                    // Sorting by face count puts the largest piece first. That piece replaces the
                    // original id, and any other pieces become new objects recorded in the Shot.
                    joinedList.Sort((a, b) => b.Faces.Count.CompareTo(a.Faces.Count));

                    if (!doc.Objects.Replace(t.Id, joinedList[0])) { why = "替换原对象失败。"; return false; }
                    for (int i = 1; i < joinedList.Count; i++)
                    {
                        Guid id2 = doc.Objects.AddBrep(joinedList[i], attr);
                        // Pieces added here go into shot.Extra so UndoOne deletes them, and into
                        // created for the final selection.
                        if (id2 != Guid.Empty) { shot.Extra.Add(id2); created.Add(id2); }
                    }
                }

                // 焊接定位曲线
                if (c.Opt.KeepCurves)
                {
                    Guid co = doc.Objects.AddCurve(ear.Outer, attr);
                    if (co != Guid.Empty) { shot.Extra.Add(co); created.Add(co); }
                    if (ear.Inner != null)
                    {
                        Guid ci = doc.Objects.AddCurve(ear.Inner, attr);
                        if (ci != Guid.Empty) { shot.Extra.Add(ci); created.Add(ci); }
                    }
                }

                // A group is made only when at least two extra objects exist, such as the outer
                // and inner curves; a single object stays ungrouped.
                if (c.Opt.CreateGroup && shot.Extra.Count > 1)
                {
                    int gi = doc.Groups.Add();
                    if (gi >= 0) doc.Groups.AddToGroup(gi, shot.Extra);
                }

                // The Shot is pushed only after every step has succeeded.
                undo.Add(shot);
                return true;
            }
            finally
            {
                if (rec != 0) doc.EndUndoRecord(rec);
            }
        }

        static void UndoOne(Ctx c, List<Shot> undo, List<Guid> created)
        {
            // Undoes the most recent tab: pops its Shot, deletes every object it added and puts
            // the saved Brep back on the original id, all inside one undo record.
            if (undo.Count == 0) return;
            Shot shot = undo[undo.Count - 1];
            undo.RemoveAt(undo.Count - 1);
            RhinoDoc doc = c.Doc;
            uint rec = doc.BeginUndoRecord("手动放耳（撤销一只）");
            try
            {
                foreach (Guid id in shot.Extra)
                {
                    doc.Objects.Delete(id, true);
                    created.Remove(id);
                }
                Target t = c.Targets[shot.TargetIdx];
                // If the original object no longer exists, the restore is skipped; the extra
                // objects are still deleted.
                if (shot.Old != null && doc.Objects.FindId(t.Id) != null)
                    doc.Objects.Replace(t.Id, shot.Old);
                RhinoApp.WriteLine(undo.Count > 0
                    ? string.Format("已撤销上一只耳（还能再退 {0} 只）。", undo.Count)
                    : "已撤销上一只耳（放好的耳都退完了）。");
            }
            catch (Exception ex)
            {
                // The Shot was already popped, so a failed undo is reported and not retried.
                RhinoApp.WriteLine("撤销失败：" + ex.Message);
            }
            finally
            {
                if (rec != 0) doc.EndUndoRecord(rec);
            }
            doc.Views.Redraw();
        }

        // ============================================================
        // 交互式鼠标选面 + 选边
        // ============================================================
        //
        // 鼠标落到板面上时 → 锁定该面 + 离鼠标最近的那条自由边。
        // 自由边决定外伸方向（朝板外）。
        // 鼠标滑向哪条边，耳就实时朝哪条边挂。

        /// <summary>点到命中面上，返回面索引 + 面上的投影点。</summary>
        static bool FindFace(Ctx c, Point3d pt, out int faceKey, out Point3d onFace)
        {
            // Finds the candidate face nearest pt through the probe Brep. If the closest component
            // is not a face, such as an edge, it falls back to projecting onto every face.
            faceKey = -1;
            onFace = pt;

            Point3d cp;
            ComponentIndex ci;
            double u, v;
            Vector3d nr;
            if (!c.Probe.ClosestPoint(pt, out cp, out ci, out u, out v, 0, out nr))
                return false;

            // ci.Index is a probe face index, which equals a c.Faces index because Rebuild
            // appended the faces in order.
            int fi = (ci.ComponentIndexType == ComponentIndexType.BrepFace) ? ci.Index : -1;
            if (fi < 0 || fi >= c.Faces.Count)
            {
                // 退而求：找离 cp 最近的面
                double best = double.MaxValue;
                for (int i = 0; i < c.Faces.Count; i++)
                {
                    Point3d on;
                    if (!ProjectToFace(c.Faces[i].Face, cp, out on)) continue;
                    double d = on.DistanceTo(cp);
                    if (d < best) { best = d; fi = i; }
                }
                if (fi < 0) return false;
            }
            faceKey = fi;
            // The returned point is recomputed on the chosen FaceInfo face itself.
            return ProjectToFace(c.Faces[faceKey].Face, cp, out onFace);
        }

        /// <summary>把空间点投到 BrepFace 上的最近面点。</summary>
        static bool ProjectToFace(BrepFace face, Point3d p, out Point3d onFace)
        {
            // Uses the closest point on the face's surface without a trim test; callers that need
            // the trimmed region test it separately, as Inside does.
            onFace = p;
            double u, v;
            if (!face.ClosestPoint(p, out u, out v)) return false;
            onFace = face.PointAt(u, v);
            return true;
        }

        /// <summary>
        /// 实时算一只耳的位置：取鼠标在面上的投影点到所有自由边线的最近点作为锚点，
        /// 再算出朝板外的耳坐标系。
        /// </summary>
        static bool EarAt(Ctx c, Point3d pt, out int faceKey, out Point3d edgePt, out Plane frame, out string why)
        {
            // Outputs are preset so every failing return leaves defined values, with why holding a
            // user message.
            faceKey = -1;
            edgePt = pt;
            frame = Plane.WorldXY;
            why = null;

            Point3d onFace;
            if (!FindFace(c, pt, out faceKey, out onFace))
            {
                why = "这个点没落到选中的面上。";
                return false;
            }

            FaceInfo fi = c.Faces[faceKey];
            // Only naked edges of the outer loop are candidates, so a tab never hangs on an
            // existing hole.
            List<Curve> free = fi.FreeEdges;
            if (free.Count == 0)
            {
                why = "这个面没有自由边，挂不了耳。";
                return false;
            }

            // 取离面上投影点最近的自由边线 + 投影到该边线。
            Curve nearestE = null;
            double nearestT = 0;
            double nearestD = double.MaxValue;
            // The free edge nearest the projected point decides which edge the tab hangs on;
            // moving the cursor toward another edge switches it.
            foreach (Curve e in free)
            {
                double et;
                if (!e.ClosestPoint(onFace, out et)) continue;
                Point3d onEdge = e.PointAt(et);
                double d = onEdge.DistanceTo(onFace);
                if (d < nearestD) { nearestD = d; nearestE = e; nearestT = et; }
            }
            if (nearestE == null) { why = "没找到可以挂耳的自由边。"; return false; }
            edgePt = nearestE.PointAt(nearestT);

            // ① 板面在该点的法线 N
            fi.EnsureFrame(c.Tol);
            Vector3d N;
            if (fi.Planar)
            {
                N = fi.Pl.ZAxis;
            }
            else
            {
                double pu, pv;
                Plane pf;
                if (!fi.Face.ClosestPoint(edgePt, out pu, out pv)
                    || !fi.Face.FrameAt(pu, pv, out pf)
                    || !pf.IsValid)
                { why = "这一处取不到曲面方向，挪开一点再点。"; return false; }
                N = pf.ZAxis;
            }
            if (!N.Unitize()) { why = "这一处取不到面的法线。"; return false; }

            // ② 沿边线取切向，去掉沿 N 的分量
            Vector3d T = nearestE.TangentAt(nearestT);
            // Removes the part of the tangent along N, as T − (T·N)N. With N = (0,0,1) and T =
            // (1,0,0.2) this leaves (1,0,0) before unitizing.
            T = T - T * N * N;
            if (!T.Unitize()) { why = "这一处的边线方向算不出来，挪开一点再点。"; return false; }

            // ③ 朝板外的方向 = T × N
            Vector3d Xp = Vector3d.CrossProduct(T, N);     // = T × N
            if (!Xp.Unitize()) { why = "算不出朝板外的方向。"; return false; }

            // ④ 稳定性检查：往 +X 走 / 往 -X 走，应当一个落在板外、另一个落板内
            //    —— 否则这一处拿不到干净的板外方向（常见于边线拐角）。
            double probe = Math.Max(10.0 * c.Tol, Math.Max(0.0001, fi.Diag * 0.002));
            bool posInside = Inside(fi.Face, edgePt + Xp * probe);
            // Flipping whenever the positive step lands inside makes Xp point outward wherever the
            // edge is a clean boundary.
            if (posInside) Xp = -Xp;                       // +X 落板内则翻向，确保朝外
            // After the flip, the step along +Xp must be outside and the step along −Xp inside.
            // Near corners or in very narrow parts this fails and the click is rejected.
            if (Inside(fi.Face, edgePt + Xp * probe) || !Inside(fi.Face, edgePt - Xp * probe))
            {
                why = "这一处分不清哪边是板外（多半点到角上了），挪开一点再点。";
                return false;
            }

            // ⑤ 耳平面坐标系：偏转后，Origin 在 edgePt 沿 Xp 再走 (StickOut - outerDia/2) —— 这是耳盘中心；
            //    Z 轴用 N，保证与板面对齐
            if (Math.Abs(c.Opt.Tilt) > 1e-9)
                Xp.Rotate(RhinoMath.ToRadians(c.Opt.Tilt), N);

            // The disc centre sits StickOut − r along Xp from the edge point, so StickOut is how
            // far the disc reaches past the edge. With Ø30 and StickOut 15, r = 15 and the centre
            // is on the edge; StickOut 20 moves it 5 outward. Tilt has already swung Xp about N by
            // that many degrees.
            double r = Math.Max(0.001, c.Opt.OuterDia) / 2;
            // Only the origin and N matter here, because the tab is a circle in this plane.
            frame = new Plane(edgePt + Xp * (c.Opt.StickOut - r), N);
            if (!frame.IsValid) { why = "耳的坐标系算不出来。"; return false; }
            return true;
        }

        /// <summary>点投到面上后是否落在面的修剪区域内。</summary>
        static bool Inside(BrepFace f, Point3d p)
        {
            // Only Interior counts, so a point on a trim boundary, or whose closest point falls
            // outside the trimmed region, counts as outside.
            double u, v;
            if (!f.ClosestPoint(p, out u, out v)) return false;
            return f.IsPointOnFace(u, v) == PointFaceRelation.Interior;
        }

        /// <summary>给定耳的坐标系（中心在板面上、朝外），实际生成曲线。</summary>
        static Ear MakeEar(Ctx c, int faceKey, Point3d edgePt, Plane frame, out string why)
        {
            // Builds the tab circles in the given frame. Planar faces keep the flat circles.
            // Curved faces pull them onto the untrimmed base surface, or onto an extended copy if
            // that fails. Either way CrossesEdge must confirm that the outer circle straddles an
            // outer boundary.
            why = null;
            Opt o = c.Opt;
            FaceInfo fi = c.Faces[faceKey];
            fi.EnsureFrame(c.Tol);

            double r = Math.Max(0.001, o.OuterDia) / 2;
            // The hole radius is 0 when MakeHole is off, and an inner circle is built only when
            // its radius exceeds 1e-6.
            double rInner = o.MakeHole ? Math.Max(0, o.InnerDia) / 2 : 0;

            Curve outerC = new Circle(frame, r).ToNurbsCurve();
            Curve innerC = rInner > 1e-6 ? new Circle(frame, rInner).ToNurbsCurve() : null;
            if (outerC == null) { why = "外圆算不出来。"; return null; }

            if (fi.Planar)
            {
                // 平面直接交
                if (!CrossesEdge(fi, outerC, c.Tol, out why)) return null;
                return new Ear
                {
                    FaceKey = faceKey, Frame = frame, EdgePt = edgePt,
                    Outer = outerC, Inner = innerC, Planar = true,
                };
            }

            // 曲面：把外圆压到底层曲面上。
            // 压不到时才去接面 —— BuildExt 每只耳都走一遍太贵（要 extend 一张面）。
            BrepFace host = fi.BaseFace;
            // The base surface is tried first and is cached per FaceInfo; the pull must give
            // exactly one closed curve.
            Brep hostBrep = fi.BaseBrep;
            Curve[] pulled = host == null ? null : Curve.PullToBrepFace(outerC, host, c.Tol);
            if (pulled == null || pulled.Length != 1 || !pulled[0].IsClosed)
            {
                // The extension is built only on demand and then cached, so later tabs on the same
                // face in the same round reuse it.
                host = fi.ExtFace(c.Need);
                hostBrep = fi.ExtBrep;
                if (host == null) { why = "这张曲面接不出去（不能往外延伸），耳放不上。"; return null; }
                pulled = Curve.PullToBrepFace(outerC, host, c.Tol);
                if (pulled == null || pulled.Length != 1 || !pulled[0].IsClosed)
                { why = "耳贴不到这张曲面上（耳太大，或超出了曲面能接出去的范围）。"; return null; }
            }
            // Later merging splits this host surface, not the document Brep.
            Curve outerOnHost = pulled[0];   // 压到的是 base 或 ext 那张面的拷贝 —— 板身本体不动
            Curve innerOnHost = null;
            if (innerC != null)
            {
                // The hole is pulled onto the same host as the outer circle, so both share one
                // parameter space when merging.
                Curve[] ip = Curve.PullToBrepFace(innerC, host, c.Tol);
                if (ip == null || ip.Length != 1 || !ip[0].IsClosed)
                { why = "耳上的内孔贴不到曲面上。"; return null; }
                innerOnHost = ip[0];
            }

            // Curved faces are checked with the pulled curve, since the flat circle need not meet
            // the face's 3D loops.
            if (!CrossesEdge(fi, outerOnHost, c.Tol, out why)) return null;

            return new Ear
            {
                FaceKey = faceKey, Frame = frame, EdgePt = edgePt,
                Outer = outerOnHost, Inner = innerOnHost, Planar = false,
                Host = host, HostBrep = hostBrep,
            };
        }

        /// <summary>
        /// 耳的外圆必须**搭在**一条自由边上 —— 有一部分在板内、一部分在板外。
        ///
        /// 判「在板外还是在板内」不能用 BrepFace.IsPointOnFace：面的内环（板上本来就有的孔）
        /// 不是自由边。这里改用曲线关系：外圆与任一**外边界**有真实交点 = 搭在自由边上。
        ///
        /// 耳一旦压上已有的孔，圆会切到**内**边界，那时挖出来的是一个带缺口的月牙形，
        /// 所以碰到内边界直接判失败。
        /// </summary>
        static bool CrossesEdge(FaceInfo fi, Curve outer, double tol, out string why)
        {
            // Tests the outer circle against every loop of the face. Any intersection with an
            // inner loop fails at once, and at least one intersection with an outer loop is
            // required; the box test skips loops far from the circle.
            why = null;
            List<Curve> loops = fi.Loops;
            List<bool> outerFlag = fi.IsOuter;
            List<BoundingBox> boxes = fi.Boxes;
            BoundingBox gb = outer.GetBoundingBox(true);
            // The circle's box is grown by tol so that near-touching loops still get an exact
            // intersection test.
            gb.Inflate(tol);

            bool onOuter = false;
            for (int i = 0; i < loops.Count; i++)
            {
                if (!BoxOverlap(gb, boxes[i], tol)) continue;
                CurveIntersections x = Intersection.CurveCurve(outer, loops[i], tol, tol);
                if (x == null || x.Count == 0) continue;
                if (outerFlag[i]) onOuter = true;
                else { why = "耳压在板上已有的孔（内边界）上了，换个地方放。"; return false; }
            }
            if (!onOuter)
            {
                why = "耳没搭在板边上（整个在板外或整个缩在板里），合并不到板上 —— 检查「外露量」。";
                return false;
            }
            return true;
        }

        /// <summary>两个包围盒（带容差）是否重叠。</summary>
        static bool BoxOverlap(BoundingBox a, BoundingBox b, double t)
        {
            // The boxes must overlap on all three axes within t. For example, a.Max.X = 10 and
            // b.Min.X = 10.005 with t = 0.01 still overlap.
            return a.Min.X <= b.Max.X + t && b.Min.X <= a.Max.X + t
                && a.Min.Y <= b.Max.Y + t && b.Min.Y <= a.Max.Y + t
                && a.Min.Z <= b.Max.Z + t && b.Min.Z <= a.Max.Z + t;
        }

        // ============================================================
        // 耳圆盘合进一张面，得到**连续的板面**
        //
        // 把耳的外圆边界并进板面的外边界，板上原有的孔保留，
        // 耳自己的工艺孔挖掉。
        // ============================================================

        /// <summary>把新生成的耳并入 fi.Face 原本那张面 —— 成为一张连续的板面。</summary>
        static List<Brep> MergeOnFace(Ear ear, FaceInfo fi, double tol)
        {
            // Returns the replacement face pieces, or null. Planar tabs try MergePlanar first;
            // because planar tabs never set Host, a failed planar union then returns null instead
            // of reaching the curved routes.
            List<Brep> r;
            // ① 平面面：2D 布尔
            if (ear.Planar)
            {
                r = MergePlanar(fi.Face, ear, tol);
                if (r != null) return r;
            }
            if (ear.Host == null) return null;

            // ② UV 域 + BrepFace.Split —— 曲面主线
            r = MergeCurvedUv(ear, fi, tol);
            if (r != null) return r;

            // ③ 3D 直接 Split（UV 那条走不通时）
            return MergeCurvedSplit(ear, fi, tol);
        }

        /// <summary>平面面：原面外边框与耳的外圆求并，再加上所有内孔和耳的工艺孔做平面面。</summary>
        static List<Brep> MergePlanar(BrepFace face, Ear ear, double tol)
        {
            // Splits the face's loops into a single outer boundary and its inner holes; a face
            // with more than one outer loop is not handled.
            Curve oldOuter = null;
            var oldInner = new List<Curve>();
            foreach (BrepLoop loop in face.Loops)
            {
                if (loop == null) continue;
                Curve c3 = loop.To3dCurve();
                if (c3 == null) continue;
                if (loop.LoopType == BrepLoopType.Outer)
                {
                    if (oldOuter != null) return null;       // 多外环 → 放不开
                    oldOuter = c3;
                }
                else
                    oldInner.Add(c3);
            }
            if (oldOuter == null) return null;

            // 新外框 = 原外框 ∪ 耳外圆
            Curve[] u = null;
            try
            {
                // Boolean union of the old boundary and the tab circle in their shared plane; an
                // exception counts as failure.
                u = Curve.CreateBooleanUnion(new[] { oldOuter, ear.Outer }, tol);
            }
            catch { }
            if (u == null || u.Length == 0) return null;

            var all = new List<Curve>(u);
            // Original holes and the tab's own hole are passed as extra curves, and
            // CreatePlanarBreps nests curves inside the union outline as holes.
            all.AddRange(oldInner);                                 // 原板上的孔要保留
            if (ear.Inner != null) all.Add(ear.Inner);              // 耳自己的工艺孔

            Brep[] bs = null;
            try
            {
                bs = Brep.CreatePlanarBreps(all, tol);
            }
            catch { }
            if (bs == null || bs.Length == 0) return null;

            // 继承原面朝向
            Vector3d srcN = FaceNormal(face);
            var result = new List<Brep>();
            foreach (Brep b in bs)
            {
                if (b == null || !b.IsValid) continue;
                if (b.Faces.Count > 0)
                {
                    Vector3d bn = FaceNormal(b.Faces[0]);
                    if (bn.IsValid && srcN.IsValid && (bn * srcN < 0)) b.Flip();
                }
                result.Add(b);
            }
            return result.Count > 0 ? result : null;
        }

        /// <summary>取 BrepFace 在中心点的法线，考虑 OrientationIsReversed。</summary>
        static Vector3d FaceNormal(BrepFace f)
        {
            // Normal at the middle of the parameter domain, negated for reversed faces so that it
            // matches the face's orientation.
            Vector3d nr = f.NormalAt(f.Domain(0).Mid, f.Domain(1).Mid);
            if (f.OrientationIsReversed) nr = -nr;
            return nr;
        }

        // ============================================================
        // 曲面主线 1：UV 域内布尔 + BrepFace.Split
        //
        //   1. 把原面各环投到 UV 域 → 分外环内环
        //   2. CreateBooleanUnion 取原外环 ∪ 耳外圆，得到新外环
        //   3. 新外环 Pushup 回 3D，和内环、耳孔一起送进 BrepFace.Split
        //   4. 挑 Split 出来的面样本点落在「新外环内 且 不在任何内环/耳孔里」 → 组成新 Brep
        // ============================================================
        static List<Brep> MergeCurvedUv(Ear ear, FaceInfo fi, double tol)
        {
            // The host may be the base or an extended surface, with a domain different from the
            // original face's, so every loop is pulled back into host UV instead of being read
            // from the face's trims.
            BrepFace host = ear.Host;
            double uvTol = UvTol(host, tol);

            Curve oldOuter = null;
            var oldInners = new List<Curve>();
            var oldInner3d = new List<Curve>();
            foreach (BrepLoop loop in fi.Face.Loops)
            {
                if (loop == null) continue;
                Curve c3 = loop.To3dCurve();
                if (c3 == null) continue;
                // Any loop that cannot become a closed UV curve aborts this route, and MergeOnFace
                // falls back to the 3D split.
                Curve c2 = ToUv(host, c3, tol, uvTol);
                if (c2 == null) return null;

                if (loop.LoopType == BrepLoopType.Outer)
                {
                    if (oldOuter != null) return null;
                    oldOuter = c2;
                }
                else
                {
                    oldInners.Add(c2);
                    // Inner holes are also pulled onto the host in 3D, so they can serve as split
                    // curves.
                    Curve[] on = Curve.PullToBrepFace(c3, host, tol);
                    if (on == null || on.Length == 0) return null;
                    oldInner3d.AddRange(on);
                }
            }
            if (oldOuter == null) return null;

            Curve newOuterUv = ToUv(host, ear.Outer, tol, uvTol);
            if (newOuterUv == null) return null;
            Curve[] u = null;
            try
            {
                u = Curve.CreateBooleanUnion(new[] { oldOuter, newOuterUv }, uvTol);
            }
            catch { }
            if (u == null || u.Length == 0) return null;
            // More than one union piece means the tab and the face outline did not form one
            // region, so this route gives up.
            if (u.Length > 1) return null;                          // 并出来不连通就放弃

            // ---- Split：新外环 Pushup 回 3D + 原内环 + 耳孔
            var splitter = new List<Curve>();
            Curve outPush = null;
            // Pushup maps the union outline from UV back to 3D on the host, so Split can cut along
            // it.
            try { outPush = host.Pushup(u[0], tol); } catch { }
            if (outPush == null || !outPush.IsClosed) return null;
            splitter.Add(outPush);
            splitter.AddRange(oldInner3d);

            Curve innerUv = null;
            if (ear.Inner != null)
            {
                innerUv = ToUv(host, ear.Inner, tol, uvTol);
                if (innerUv == null) return null;
                // The 3D hole curve becomes a splitter; its UV copy is kept for the containment
                // test below.
                splitter.Add(ear.Inner);
            }

            Brep split = null;
            try { split = host.Split(splitter, tol); } catch { }
            if (split == null || split.Faces.Count == 0) return null;
            // ShrinkFaces trims each piece's surface to its used area; failures here are ignored.
            try { split.Faces.ShrinkFaces(); } catch { }

            var result = new List<Brep>();
            // 对每个 Split 出来的面，采样一点，在 UV 域里检查
            foreach (BrepFace nf in split.Faces)
            {
                Point3d mid;
                if (!SamplePoint(nf, out mid)) continue;
                double u3, v3;
                if (!host.ClosestPoint(mid, out u3, out v3)) continue;
                // Each split piece is classified by one interior sample point mapped into host UV.
                Point3d uv = new Point3d(u3, v3, 0);

                // 不落在新外环内 → 跳过；落在耳孔或任意原内环里 → 跳过
                if (Contains2d(u[0], uv, uvTol) != PointContainment.Inside) continue;
                bool inInner = innerUv != null && Contains2d(innerUv, uv, uvTol) == PointContainment.Inside;
                if (!inInner)
                {
                    foreach (Curve ic in oldInners)
                    {
                        if (Contains2d(ic, uv, uvTol) == PointContainment.Inside) { inInner = true; break; }
                    }
                }
                if (inInner) continue;

                Brep nb = nf.DuplicateFace(false);
                if (nb != null) result.Add(nb);
            }
            if (result.Count == 0) return null;

            // 继承原方向
            Vector3d srcN = FaceNormal(fi.Face);
            foreach (Brep b in result)
            {
                if (b.Faces.Count <= 0) continue;
                Vector3d bn = FaceNormal(b.Faces[0]);
                if (bn.IsValid && srcN.IsValid && (bn * srcN < 0)) b.Flip();
            }
            return result;
        }

        // ============================================================
        // 曲面主线 2：3D 直接 Split
        //   用原 loop 的 3D 曲线（已压到面上）+ 耳外圆 + 耳孔作为 Split 分界
        // ============================================================
        static List<Brep> MergeCurvedSplit(Ear ear, FaceInfo fi, double tol)
        {
            // Fallback without a UV union: splits the host with the pulled original loops, the tab
            // circle and the hole. It then keeps pieces that lie in the tab disc or inside the
            // original trimmed face, minus the hole.
            BrepFace host = ear.Host;

            var splitters = new List<Curve>();
            foreach (BrepLoop loop in fi.Face.Loops)
            {
                if (loop == null) continue;
                Curve c3 = loop.To3dCurve();
                if (c3 == null) continue;
                Curve[] d = Curve.PullToBrepFace(c3, host, tol);
                if (d == null || d.Length == 0) return null;
                splitters.AddRange(d);
            }
            splitters.Add(ear.Outer);
            if (ear.Inner != null) splitters.Add(ear.Inner);

            Brep split = null;
            try { split = host.Split(splitters, tol); } catch { }
            // Fewer than two pieces means the curves cut nothing, so the route fails.
            if (split == null || split.Faces.Count <= 1) return null;
            try { split.Faces.ShrinkFaces(); } catch { }

            double uvTol = UvTol(host, tol);
            Curve outUv = ToUv(host, ear.Outer, tol, uvTol);
            Curve inUv = ear.Inner == null ? null : ToUv(host, ear.Inner, tol, uvTol);

            var result = new List<Brep>();
            foreach (BrepFace f in split.Faces)
            {
                Point3d mid;
                if (!SamplePoint(f, out mid)) continue;
                double u, v;
                // haveUv records whether the UV lookup worked; when it did not, InRegion uses its
                // 3D test.
                bool haveUv = host.ClosestPoint(mid, out u, out v);
                var uv = new Point3d(u, v, 0);

                bool isInner = (inUv != null && InRegion(inUv, haveUv, uv, ear, mid, Radius(ear.Inner)));
                bool isNew = InRegion(outUv, haveUv, uv, ear, mid, Radius(ear.Outer));
                if (isInner) continue;
                // A piece outside the tab disc is kept only if its sample point lies inside the
                // original face's trimmed area. This drops the extended or trimmed-away parts of
                // the host.
                if (!isNew && !Inside(fi.Face, mid)) continue;
                Brep db = f.DuplicateFace(false);
                if (db != null) result.Add(db);
            }
            if (result.Count == 0) return null;

            Vector3d srcN2 = FaceNormal(fi.Face);
            foreach (Brep b in result)
            {
                if (b.Faces.Count <= 0) continue;
                Vector3d bn = FaceNormal(b.Faces[0]);
                if (bn.IsValid && srcN2.IsValid && (bn * srcN2 < 0)) b.Flip();
            }
            return result;
        }

        /// <summary>3D 曲线拉回到 BrepFace 的 UV 域。失败返回 null。</summary>
        static Curve ToUv(BrepFace f, Curve c3, double tol, double uvTol)
        {
            // Pullback may leave a tiny gap, which MakeClosed with uvTol closes. Anything still
            // open is rejected, because the containment tests need closed curves.
            Curve c2 = null;
            try { c2 = f.Pullback(c3, tol); }
            catch { }
            if (c2 == null) return null;
            if (!c2.IsClosed)
            {
                try { c2.MakeClosed(uvTol); } catch { }
            }
            if (!c2.IsClosed) return null;
            return c2;
        }

        /// <summary>从 BrepFace 的 UV 域尺度估算 UV tol（和面大小成比例）。</summary>
        static double UvTol(BrepFace f, double tol)
        {
            // Scales the 3D tolerance by the ratio of the UV diagonal to the 3D diagonal. With tol
            // 0.01, a 1 × 1 domain (ud ≈ 1.414) and a 100-unit box, uvTol ≈ 1.414e-4. Degenerate
            // sizes or exceptions give 1e-6.
            try
            {
                BoundingBox b = f.GetBoundingBox(true);
                double diag = b.IsValid ? b.Diagonal.Length : 0;
                double dw = f.Domain(0).Length, dh = f.Domain(1).Length;
                double ud = Math.Sqrt(dw * dw + dh * dh);
                if (diag > 1e-12 && ud > 1e-12)
                    return Math.Max(tol * ud / diag, 1e-12);
            }
            catch { }
            return 1e-6;
        }

        static PointContainment Contains2d(Curve c2, Point3d uv, double uvTol)
        {
            // Tests containment in the UV plane, treating the point as lying in WorldXY at z = 0.
            // Null or open curves and exceptions give Unset, which callers treat as undecided.
            if (c2 == null || !c2.IsClosed) return PointContainment.Unset;
            try { return c2.Contains(uv, Plane.WorldXY, uvTol); }
            catch { return PointContainment.Unset; }
        }

        static bool InRegion(Curve c2, bool haveUv, Point3d uv,
                             Ear e, Point3d p, double r)
        {
            // Exact UV containment is preferred; an Unset result falls through to the approximate
            // 3D test.
            if (haveUv && c2 != null && c2.IsClosed)
            {
                PointContainment pc = Contains2d(c2, uv, 1e-9);
                if (pc != PointContainment.Unset)
                    return pc == PointContainment.Inside;
            }
            // The fallback treats the region as a cylinder around the tab frame: the point must
            // lie within r along the frame normal and closer than r to the axis. With r = 15, an
            // offset of 3 along Z and 10 sideways is inside.
            if (r <= 0) return false;
            Vector3d d = p - e.Frame.Origin;
            double axial = d * e.Frame.ZAxis;
            if (Math.Abs(axial) > r) return false;
            Vector3d rad = d - axial * e.Frame.ZAxis;
            return rad.Length < r;
        }

        static double Radius(Curve c)
        {
            // Estimates a circle's radius from its length, so a pulled Ø30 circle about 94.25 long
            // gives 15. A zero length falls back to half the box diagonal.
            if (c == null) return 0;
            double len = c.GetLength();
            if (len > 0) return len / (2 * Math.PI);
            BoundingBox b = c.GetBoundingBox(true);
            return b.IsValid ? b.Diagonal.Length / 2 : 0;
        }

        static bool SamplePoint(BrepFace f, out Point3d p)
        {
            // A coarse grid is tried first, and a finer one only if no coarse point lands in the
            // trimmed interior, so narrow faces still get a sample.
            return SampleGrid(f, 13, out p) || SampleGrid(f, 41, out p);
        }

        static bool SampleGrid(BrepFace f, int n, out Point3d p)
        {
            // Samples parameters i/n and j/n for 1 to n−1 in each direction, skipping the domain
            // edges, and returns the middle interior candidate in list order. With n = 13 that is
            // up to 144 points between 1/13 and 12/13. The result is just one interior point, not
            // a centroid.
            p = Point3d.Origin;
            Interval su = f.Domain(0), sv = f.Domain(1);
            var cand = new List<Point2d>();
            for (int i = 1; i < n; i++)
            {
                for (int j = 1; j < n; j++)
                {
                    double u = su.ParameterAt(i / (double)n);
                    double v = sv.ParameterAt(j / (double)n);
                    if (f.IsPointOnFace(u, v) != PointFaceRelation.Interior) continue;
                    cand.Add(new Point2d(u, v));
                }
            }
            if (cand.Count == 0) return false;
            Point2d uv = cand[cand.Count / 2];
            p = f.PointAt(uv.X, uv.Y);
            return true;
        }

        /// <summary>把面底下的曲面往四个方向各接一截。</summary>
        static Brep BuildExt(BrepFace face, double need)
        {
            // Extends a copy of the face's untrimmed surface by need on each open side. West/East
            // run in the first parameter direction and South/North in the second, so IsClosed is
            // checked on the matching direction.
            try
            {
                Surface bse = face.UnderlyingSurface();
                if (bse == null) return null;
                Surface ext = bse.Duplicate() as Surface;
                if (ext == null) return null;

                foreach (IsoStatus s in new[] { IsoStatus.West, IsoStatus.East, IsoStatus.South, IsoStatus.North })
                {
                    // 闭合的方向接不出去，直接跳过。
                    bool vertical = (s == IsoStatus.North || s == IsoStatus.South);
                    try
                    {
                        if (ext.IsClosed(vertical ? 1 : 0)) continue;
                    }
                    catch { }

                    Surface e = null;
                    try { e = ext.Extend(s, need, false); }
                    catch { }
                    // Each successful extension replaces ext, so the next side grows the already
                    // extended surface; a failed or invalid extension leaves the previous surface.
                    if (e != null && e.IsValid) ext = e;
                }

                // Any exception yields null, which MakeEar reports as a surface that cannot be
                // extended.
                return Brep.CreateFromSurface(ext);
            }
            catch { return null; }
        }

        // ============================================================
        // Brep / 取 shape
        // ============================================================

        static Brep AsBrep(GeometryBase geo)
        {
            // A Brep is returned as the same instance; extrusions and plain surfaces are converted
            // to new Breps; any other geometry type gives null.
            Brep b = geo as Brep;
            if (b != null) return b;
            Extrusion e = geo as Extrusion;
            if (e != null) return e.ToBrep();
            Surface s = geo as Surface;
            if (s != null) return Brep.CreateFromSurface(s);
            return null;
        }

        // ============================================================
        // 参数持久化
        // 参数文件一行一个值：圆外径、内孔径、外伸、偏转、做孔、并面、保留曲线、
        // 保留位、建组、选出。
        // ============================================================

        static string CfgPath
        {
            // The file location comes from a path helper keyed by file name.
            get { return Acute.Cmd._AcuteIni.AcuteIni.PathOf("RhinoEarTabConfig.txt"); }
        }

        static Opt LoadCfg()
        {
            // Values are read by position. Each reader consumes the next line whether or not it
            // parses, so a bad line falls back to its default without shifting later values. A
            // missing file or missing lines keep the defaults, and an exception keeps whatever was
            // read so far.
            var o = new Opt();
            try
            {
                if (!File.Exists(CfgPath)) return o;
                string[] lines = File.ReadAllLines(CfgPath);
                int k = 0;
                Func<double, double> nd = def =>
                {
                    double v;
                    return (k < lines.Length && double.TryParse(lines[k++], out v)) ? v : def;
                };
                Func<int, int> ni = def =>
                {
                    int v;
                    return (k < lines.Length && int.TryParse(lines[k++], out v)) ? v : def;
                };

                o.OuterDia    = nd(o.OuterDia);
                o.InnerDia    = nd(o.InnerDia);
                o.StickOut    = nd(o.StickOut);
                o.Tilt        = nd(o.Tilt);
                o.MakeHole    = ni(o.MakeHole   ? 1 : 0) != 0;
                o.MergeFace   = ni(o.MergeFace  ? 1 : 0) != 0;
                o.KeepCurves  = ni(o.KeepCurves ? 1 : 0) != 0;
                // The eighth line is read and discarded to keep later positions aligned; SaveCfg
                // always writes 1 there.
                ni(1);   // 保留位
                o.CreateGroup = ni(o.CreateGroup ? 1 : 0) != 0;
                o.SelectAfter = ni(o.SelectAfter ? 1 : 0) != 0;
            }
            catch { }
            // Loaded values always pass through Sane.
            return Sane(o);
        }

        /// <summary>明显不合理的值 → 退回基准值（Ø30 / 内孔 ≤ 外径一半 / 外伸 1:2）。</summary>
        static Opt Sane(Opt o)
        {
            // Clamps in order: a non-positive outer diameter becomes 30, and a negative hole
            // becomes 0. A hole not smaller than the outer diameter becomes half of it, and a
            // stick-out outside (0, OuterDia) becomes half the outer diameter. So Ø30 with hole 40
            // and stick-out 40 becomes hole 15 and stick-out 15.
            if (o.OuterDia <= 0)     o.OuterDia = 30;
            if (o.InnerDia < 0)      o.InnerDia = 0;
            if (o.InnerDia >= o.OuterDia) o.InnerDia = o.OuterDia / 2;
            if (o.StickOut <= 0 || o.StickOut >= o.OuterDia) o.StickOut = o.OuterDia / 2;   // 1:2
            return o;
        }

        static void SaveCfg(Opt o)
        {
            try
            {
                // Writes the same ten positions that LoadCfg reads; write failures are ignored,
                // and the settings are then simply not stored.
                File.WriteAllLines(CfgPath, new[]
                {
                    o.OuterDia.ToString(),
                    o.InnerDia.ToString(),
                    o.StickOut.ToString(),
                    o.Tilt.ToString(),
                    (o.MakeHole    ? 1 : 0).ToString(),
                    (o.MergeFace   ? 1 : 0).ToString(),
                    (o.KeepCurves  ? 1 : 0).ToString(),
                    "1",
                    (o.CreateGroup ? 1 : 0).ToString(),
                    (o.SelectAfter ? 1 : 0).ToString(),
                });
            }
            catch { }
        }

        // ---- 参数面板数据区转换 --------------------------------
        static EarTabNative.EarTabIO ToIO(Opt o)
        {
            // Booleans cross into the dialog struct as 0/1 integers; the counts start at 0 and Run
            // fills them in.
            return new EarTabNative.EarTabIO
            {
                outerDia    = o.OuterDia,
                innerDia    = o.InnerDia,
                stickOut    = o.StickOut,
                tilt        = o.Tilt,
                faceCount   = 0, freeEdges = 0,
                makeHole    = o.MakeHole   ? 1 : 0,
                mergeFace   = o.MergeFace  ? 1 : 0,
                keepCurves  = o.KeepCurves ? 1 : 0,
                reserved    = 1,
                createGroup = o.CreateGroup ? 1 : 0,
                selectCreated = o.SelectAfter ? 1 : 0,
            };
        }

        static Opt FromIO(EarTabNative.EarTabIO io)
        {
            // Any non-zero flag reads as true. The hole diameter is floored at 0, and the whole
            // result is clamped by Sane.
            return Sane(new Opt
            {
                OuterDia   = io.outerDia,
                InnerDia   = Math.Max(0, io.innerDia),
                StickOut   = io.stickOut,
                Tilt       = io.tilt,
                MakeHole   = (io.makeHole != 0),
                MergeFace  = (io.mergeFace != 0),
                KeepCurves = (io.keepCurves != 0),
                CreateGroup= (io.createGroup != 0),
                SelectAfter= (io.selectCreated != 0),
            });
        }

        /// <summary>参数（全是放耳那一只的定义）。</summary>
        public class Opt
        {
            /// <summary>
            /// The default stick-out is half the outer diameter, which puts the disc centre on the
            /// edge.
            /// </summary>
            public double OuterDia  = 30.0;   // 圆外径
            public double InnerDia  = 12.0;   // 工艺孔直径
            public double StickOut  = 15.0;   // 外伸
            public double Tilt;               // 偏转角（度）
            public bool   MakeHole  = true;
            public bool   MergeFace = true;   // 默认开
            public bool   KeepCurves;         // 默认关 —— 开了就把外圆/内孔留作定位曲线
            public bool   CreateGroup = true;
            public bool   SelectAfter = true;
        }

        // ==================================================================
        // 数据结构
        // ==================================================================
        class Target
        {
            /// <summary>
            /// Every lookup of the document object goes through this id, because the object's
            /// geometry is replaced after each tab.
            /// </summary>
            public Guid Id;
            public List<Point3d> Anchors;   // 子选集面上的点（整选 = null → 所有面）
        }

        /// <summary>一个可挂耳的面。</summary>
        class FaceInfo
        {
            /// <summary>
            /// TargetIdx indexes Ctx.Targets. FaceIdx is the face index in the object's Brep as of
            /// the Rebuild that made this entry.
            /// </summary>
            public int TargetIdx;
            public int FaceIdx;
            public BrepFace Face;
            /// <summary>
            /// The private duplicate Brep that Face belongs to.
            /// </summary>
            public Brep Owner;

            // --- 按需计算 ---
            bool _framed;
            public bool Planar;
            public Plane Pl;

            List<Curve> _loops;
            List<bool> _outer;
            List<BoundingBox> _boxes;
            List<Curve> _free;

            /// <summary>
            /// Runs the plane test only once. Planar and Pl stay unset until it runs, so callers
            /// invoke EnsureFrame before reading them.
            /// </summary>
            public void EnsureFrame(double tol)
            {
                if (_framed) return;
                _framed = true;
                Plane pl;
                if (Face.TryGetPlane(out pl, tol)) { Planar = true; Pl = pl; }
            }

            public List<Curve> Loops
            {
                get { EnsureLoops(); return _loops; }
            }
            public List<bool> IsOuter
            {
                get { EnsureLoops(); return _outer; }
            }
            public List<BoundingBox> Boxes
            {
                get { EnsureLoops(); return _boxes; }
            }

            /// <summary>
            /// Fills three parallel lists together, so index i of Loops, IsOuter and Boxes
            /// describes the same loop. Loops whose 3D curve cannot be built are left out of all
            /// three.
            /// </summary>
            void EnsureLoops()
            {
                if (_loops != null) return;
                _loops = new List<Curve>();
                _outer = new List<bool>();
                foreach (BrepLoop bl in Face.Loops)
                {
                    if (bl == null) continue;
                    Curve c = bl.To3dCurve();
                    if (c == null) continue;
                    _loops.Add(c);
                    _outer.Add(bl.LoopType == BrepLoopType.Outer);
                }
                _boxes = _loops.Select(x => x.GetBoundingBox(true)).ToList();
            }

            /// <summary>
            /// Collects naked edges of outer loops only, so naked edges on inner loops are
            /// excluded; the list is cached on first read.
            /// </summary>
            public List<Curve> FreeEdges
            {
                get
                {
                    if (_free != null) return _free;
                    _free = new List<Curve>();
                    foreach (BrepLoop bl in Face.Loops)
                    {
                        if (bl == null || bl.LoopType != BrepLoopType.Outer) continue;
                        foreach (BrepTrim tr in bl.Trims)
                        {
                            if (tr == null) continue;
                            BrepEdge e = tr.Edge;
                            if (e == null || e.Valence != EdgeAdjacency.Naked) continue;
                            Curve c = e.DuplicateCurve();
                            if (c != null && c.IsValid) _free.Add(c);
                        }
                    }
                    return _free;
                }
            }

            /// <summary>
            /// -1 marks a value not yet computed; an invalid box caches 0.
            /// </summary>
            double _diag = -1;
            public double Diag
            {
                get
                {
                    if (_diag < 0)
                    {
                        BoundingBox b = Face.GetBoundingBox(true);
                        _diag = b.IsValid ? b.Diagonal.Length : 0;
                    }
                    return _diag;
                }
            }

            // ---- 面底下的曲面 / 延伸面（给算耳用，也是给合并用的） ----
            bool _baseTried, _extTried;
            Brep _base, _ext;

            /// <summary>
            /// Built once from the untrimmed underlying surface; a failure is remembered and not
            /// retried.
            /// </summary>
            public BrepFace BaseFace
            {
                get
                {
                    if (!_baseTried)
                    {
                        _baseTried = true;
                        try { _base = Brep.CreateFromSurface(Face.UnderlyingSurface()); }
                        catch { }
                    }
                    return (_base != null && _base.Faces.Count > 0) ? _base.Faces[0] : null;
                }
            }
            public Brep BaseBrep
            {
                get
                {
                    // Returns the Brep only when it has a usable face.
                    return (BaseFace != null) ? _base : null;
                }
            }

            /// <summary>按需计算延伸面 —— 只有贴不到原面时才来要。</summary>
            public BrepFace ExtFace(double need)
            {
                // need is used only on the first call; the result, even a null one, is cached for
                // this FaceInfo.
                if (!_extTried)
                {
                    _extTried = true;
                    _ext = BuildExt(Face, need);
                }
                return (_ext != null && _ext.Faces.Count > 0) ? _ext.Faces[0] : null;
            }
            public Brep ExtBrep
            {
                // Stays null until ExtFace has built an extension.
                get { return _ext; }
            }
        }

        class Ear
        {
            /// <summary>
            /// Indexes Ctx.Faces as built in the round in which the tab was computed.
            /// </summary>
            public int      FaceKey;
            public Plane    Frame;
            public Point3d  EdgePt;
            public Curve    Outer;       // 外圆（压到面上）
            public Curve    Inner;       // 工艺孔（压到面上）
            public bool     Planar;
            /// <summary>
            /// Host and HostBrep stay null for planar tabs.
            /// </summary>
            public BrepFace Host;        // 耳实际压到的面（底层曲面或延伸面）
            public Brep     HostBrep;    // 那张面所在的 Brep
        }

        class Ctx
        {
            public RhinoDoc Doc;
            public List<Target> Targets;
            /// <summary>
            /// Rebuild replaces Faces and Probe together, and they must keep matching indices.
            /// </summary>
            public List<FaceInfo> Faces;
            public Brep     Probe;       // 所有候选面拼成的 Brep，给取点约束和找面用
            public Opt      Opt;
            public double   Tol;
            /// <summary>
            /// Set once after the dialog and read by FaceInfo.ExtFace.
            /// </summary>
            public double   Need;        // 延伸面往外接的长度
        }

        /// <summary>撤销用：放耳前的原对象几何，和这只耳新加的对象。</summary>
        class Shot
        {
            /// <summary>
            /// Indexes Ctx.Targets, which stays fixed for the whole run, so it remains valid across
            /// rebuilds.
            /// </summary>
            public int      TargetIdx;
            public Brep     Old;
            /// <summary>
            /// Objects this tab added, such as extra joined pieces or locating curves; UndoOne
            /// deletes them.
            /// </summary>
            public List<Guid> Extra = new List<Guid>();
        }
    }
}
