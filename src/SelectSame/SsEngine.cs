/*
 * Runs the select-same command from start to finish. It turns the UI flags into a 15-entry
 * criteria mask, takes samples from the current selection or from a click, builds a candidate pool
 * for the chosen scope, and groups both sides into comparison items. Each sample item gets its own
 * SsMatcher, and every pool item is tested against it. The ids of all matching items, plus the
 * samples themselves, go into one set, which replaces or extends the selection at the end. Names
 * shares its order with the mask, because the report maps mask indices back to these labels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.SelectSame
{
    /// <summary>
    /// 选相同：执行引擎。分组/样本 → 各代表物件的特征 → 找范围里所有与样本匹配的物件。
    /// </summary>
    public static class SsEngine
    {
        /// <summary>
        /// Criterion labels, indexed like the want mask. SsMatcher keeps an identical copy and
        /// reports dropped criteria by these strings, so both arrays must keep the same order and
        /// wording.
        /// </summary>
        static readonly string[] Names = { "形状", "外形大小", "长度", "面积", "半径", "开放/闭合", "图层", "颜色", "线型", "类型", "名称", "文字内容", "字高", "字体", "同一个块" };

        public static void Execute(RhinoDoc doc, SelectSameNative.SelectSameIO io, bool quick)
        {
            // Quick mode tests shape only. Otherwise each flag is on when its io field is
            // non-zero, in the same order as Names.
            bool[] want = quick
                ? new[] { true, false, false, false, false, false, false, false, false, false, false, false, false, false, false }
                : new[] { io.cShape != 0, io.cSize != 0, io.cLength != 0, io.cArea != 0, io.cRadius != 0, io.cClosed != 0, io.cLayer != 0, io.cColor != 0, io.cLinetype != 0, io.cType != 0, io.cName != 0, io.cText != 0, io.cTextHeight != 0, io.cFont != 0, io.cBlock != 0 };
            if (!want.Any(w => w)) { RhinoApp.WriteLine("选相同：一个条件都没勾。"); return; }
            bool group = io.groupAsOne != 0;

            // Captured before anything is unselected, so it can serve as the samples, as the pool
            // in scope 2, or as the selection Reselect restores when the command ends early.
            List<RhinoObject> preSel = doc.Objects.GetSelectedObjects(false, false).Where(o => o != null && !o.IsDeleted).ToList();
            List<RhinoObject> samples;
            List<RhinoObject> pool = null;    // null → 后面按 scope 重拉一遍
            // 可组合行为：样本另点，并把命中追加到当前选择上。
            bool append = io.append != 0 && io.scope != 2;

            // Scope 2 only filters within the prior selection, so append is forced off and the
            // sample is always picked after clearing the selection. If the pick is cancelled, the
            // prior selection is restored.
            if (io.scope == 2)
            {
                if (preSel.Count == 0) { RhinoApp.WriteLine("选相同：范围是「只在已选物件里筛」，请先选中一批物件再点按钮。"); return; }
                pool = preSel;
                RhinoObject s = PickSample(doc, true);
                if (s == null) { Reselect(doc, preSel); return; }
                samples = new List<RhinoObject> { s };
            }
            else if (preSel.Count > 0 && !append && preSel.Count <= 50)
            {
                // 自定义快捷键：选中物件后直接按 → 把选中的当样本。
                samples = preSel;
                // When not appending, up to 50 selected objects become the samples directly. Each
                // becomes its own sample item, or one item per group when grouping.
                RhinoApp.WriteLine("选相同：用已选中的 " + preSel.Count + " 个物件当样本。");
            }
            else
            {
                // More than 50 selected objects are never used as samples. With append on, the
                // pick must keep the existing selection, hence PickSample(doc, !append).
                if (preSel.Count > 50 && !append) RhinoApp.WriteLine("选相同：已选中的物件太多(" + preSel.Count + " 个)，不拿它们当样本，请点一个样本。");
                // GroupSelect=false：样本就是点到的那个对象，不会把整组连锁选中。
                RhinoObject s = PickSample(doc, !append);   // 可组合：样本已在屏幕上，此时再点只拾取，不能清掉现有选择
                if (s == null)
                {
                    if (!append) Reselect(doc, preSel);
                    return;
                }
                samples = new List<RhinoObject> { s };
            }

            // For scopes other than 2, the pool is drawn from the whole document: normal,
            // unlocked, visible, non-deleted, selectable objects, excluding lights and grips.
            if (pool == null)
            {
                var settings = new Rhino.DocObjects.ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = false, HiddenObjects = false, DeletedObjects = false, IncludeLights = false, IncludeGrips = false };
                pool = doc.Objects.GetObjectList(settings).Where(o => o.IsSelectable(true, false, false, false)).ToList();
                if (io.scope == 1 && doc.Views.ActiveView != null)
                {
                    // 屏幕上可见：包围盒和当前视口不相交的不参与比较（性能优化）。
                    var vp = doc.Views.ActiveView.ActiveViewport;
                    // Scope 1 keeps only objects whose bounding box is valid and at least partly
                    // inside the active viewport. With no active view, the full pool is used.
                    pool = pool.Where(o => { var b = o.Geometry.GetBoundingBox(false); return b.IsValid && vp.IsVisible(b); }).ToList();
                }
            }

            // Pool items are grouped without expansion, so a group contributes only its members
            // that are in the pool. Sample items are expanded to the whole group.
            List<SsItem> poolItems = MakeItems(doc, pool, group);
            var sWork = MakeItems(doc, samples, group, expandGroup: true);
            var sw = Stopwatch.StartNew();
            // A single id set across all samples, so a candidate matching several samples is
            // selected once.
            var hit = new HashSet<Guid>();
            var dropped = new HashSet<string>();
            for (int si = 0; si < sWork.Count; si++)
            {
                var S = sWork[si];
                var matcher = new SsMatcher(doc, S, io, want);
                foreach (var d in matcher.Dropped) dropped.Add(d);
                // If every ticked criterion was dropped for this sample, the sample is skipped
                // without even adding it to hit. If that happens for every sample, hit stays empty
                // and the message below is printed.
                if (!matcher.AnyActive) continue;
                for (int ci = 0; ci < poolItems.Count; ci++)
                {
                    var C = poolItems[ci];
                    // 跳过成员已全部命中的条目(加速)
                    if (C.Objs.All(o => hit.Contains(o.Id))) continue;
                    // A match adds every member of the item, so with grouping the whole group is
                    // selected when its representative-based comparison passes.
                    if (!matcher.Match(C)) continue;
                    foreach (var o in C.Objs) hit.Add(o.Id);
                }
                // Samples are always added to the result, whatever the comparisons returned for
                // them.
                foreach (var o in S.Objs) hit.Add(o.Id);
            }
            // This can only happen when every matcher was inactive, because active matchers always
            // add their own samples.
            if (hit.Count == 0)
            {
                RhinoApp.WriteLine("选相同：勾的条件样本身上都没有(" + string.Join("、", dropped) + ")，没法比。");
                if (!append) Reselect(doc, preSel);
                return;
            }
            // Without append, the old selection is replaced. With append, the hits are added to
            // it.
            if (!append) doc.Objects.UnselectAll();
            int n = doc.Objects.Select(hit);
            doc.Views.Redraw();

            // Lists the ticked criteria minus those dropped by any sample. Because dropped is
            // pooled across samples, a criterion dropped for one sample is omitted even if other
            // samples used it.
            var usedNames = Enumerable.Range(0, Names.Length).Where(i => want[i] && !dropped.Contains(Names[i])).Select(i => Names[i]).ToList();
            int k = usedNames.IndexOf("形状");
            if (k >= 0 && io.cMirror != 0) usedNames[k] = "形状(含镜像)";
            // The tolerance unit is shown as % or mm according to tolPercent. InvariantCulture
            // keeps the number format fixed.
            RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "选相同：条件[{0}]，样本 {1} 个，在 {2} 个物件里找到相同的 {3} 个(含样本){4}，公差 {5:0.####}{6}，用时 {7:0.00}s。",
                string.Join("+", usedNames), sWork.Count, poolItems.Count, n, append ? "，已追加到当前选择" : "",
                io.tol, io.tolPercent != 0 ? "%" : "mm", sw.Elapsed.TotalSeconds));
            if (dropped.Count > 0) RhinoApp.WriteLine("  样本身上没有、已忽略的条件：" + string.Join("、", dropped));
        }

        static void Reselect(RhinoDoc doc, List<RhinoObject> pre)
        {
            // Selects the given objects without unselecting others first, so it adds to whatever
            // is currently selected.
            if (pre.Count > 0) doc.Objects.Select(pre.Select(o => o.Id));
            doc.Views.Redraw();
        }

        /// <summary>
        /// Prompts for a single object click. clearSelection decides whether the current selection
        /// is dropped before picking.
        /// </summary>
        static RhinoObject PickSample(RhinoDoc doc, bool clearSelection)
        {
            if (clearSelection) doc.Objects.UnselectAll();
            var gp = new GetObject();
            gp.SetCommandPrompt("点一个样本物件");
            gp.SubObjectSelect = false;      // 不拾取子物件。
            gp.GroupSelect = false;          // 不连带选中整组：样本就是点到的那个对象。
            // Preselection is disabled, so the user must click even when objects are already
            // selected.
            gp.EnablePreSelect(false, true);
            // Keeps the existing selection during the pick, which the append path relies on.
            gp.DeselectAllBeforePostSelect = false;
            if (gp.Get() != GetResult.Object) return null;
            // 点到组里的零件也照常当「样本物件」返回。
            // 要整组的用户先自己选组再按，主流程走自选优先那条；组内比较由「分组(按组件)」统一管。
            return gp.Object(0).Object();
        }

        /// <summary>把物件按「比较单元」收成条目：不分组=一个物件一条；分组=按 GroupId 合并，物件没有组就当它自己一条。
        /// expandGroup 时条目的 Objs 包含 <b>整组成员</b>，样本是组时按整组比较。</summary>
        public static List<SsItem> MakeItems(RhinoDoc doc, List<RhinoObject> objs, bool group, bool expandGroup = false)
        {
            var items = new List<SsItem>();
            if (!group)
            {
                // Rep is set here, so the representative loop at the end leaves these items alone.
                foreach (var o in objs) items.Add(new SsItem { Objs = { o }, Rep = o });
                return items;
            }
            // Keyed by the first group id only, so an object in several groups joins the item of
            // its first group. Example: objects A and B in group 3 plus an ungrouped C give two
            // items, {A,B} and {C}.
            var byGroupId = new Dictionary<int, SsItem>();
            foreach (var o in objs)
            {
                int[] gl = o.Attributes.GetGroupList();
                if (gl == null || gl.Length == 0) { items.Add(new SsItem { Objs = { o }, Rep = o }); continue; }
                if (!byGroupId.TryGetValue(gl[0], out var item))
                {
                    item = new SsItem();
                    byGroupId[gl[0]] = item;
                    items.Add(item);
                    // 把整组成员都拉进来一起比(包括还没收进来的成员)。
                    if (expandGroup && doc != null)
                    {
                        // With expandGroup, the first time a group is seen all its live members
                        // are added, even those not in objs. The duplicate check below then keeps
                        // the triggering object from being added twice.
                        var groupMembers = doc.Groups.GroupMembers(gl[0]);
                        if (groupMembers != null) item.Objs.AddRange(groupMembers.Where(m => m != null && !m.IsDeleted));
                    }
                }
                if (!item.Objs.Any(x => x.Id == o.Id)) item.Objs.Add(o);    // 同一物件只收一次
            }
            foreach (var item in items)
            {
                if (item.Rep == null)    // 组里最长的曲线成员当代表，没有曲线就取第一个成员
                    item.Rep = item.Objs.Where(o => o.Geometry is Curve).OrderByDescending(o => ((Curve)o.Geometry).GetLength()).FirstOrDefault() ?? item.Objs[0];
            }
            return items;
        }
    }
}
