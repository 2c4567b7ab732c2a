/*
 * Reads and changes a Rhino document's layer table and the objects on its layers, and reports each
 * change as an LmResult message. The read-only helpers (Valid, All, Parent, Ancestors,
 * WithDescendants) look at the live table on every call. The mutating methods use them to build
 * the set of layer indices a change touches, including descendants and sometimes ancestors. Before
 * a change would hide, lock or delete the current layer, MoveCurrentAway switches the current
 * layer to another one. Deletions run deepest-first, so a child is removed before its parent is
 * checked for children. LayerData writes TreeOrder's rows as tab-separated text with a flag
 * bitmask for the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Drawing;

namespace Acute.Cmd.LayerManager
{
    /// <summary>
    /// 图层管理的引擎：所有图层表/对象层改动的纯函数，不碰窗口。
    ///
    /// 分三块：
    ///   ① 图层树的只读查询(存在吗/父子关系/祖先链/后代/有哪些对象)
    ///   ② 改动(设当前/显示/锁定/快速建层/合并/删除/按层改属性...)
    ///   ③ 表格要的数据(LayerData，行的顺序是 TreeOrder 的树顺序)
    ///
    /// ParentLayerId 可能指向当前文件里已经没有的层：Parent() 这时返回 null，TreeOrder 把这种层当根层。
    /// </summary>
    public static class LmEngine
    {
        // ==================== ① 图层树的只读查询 ====================

        /// <summary>图层路径里的层级分隔符。</summary>
        public const string Sep = "::";

        /// <summary>层不为空且没被删除。</summary>
        public static bool Alive(Layer l) => l != null && !l.IsDeleted;

        /// <summary>idx 落在当前这份层表里、且层还活着。层表会变，所以每次用前现查。</summary>
        public static bool Valid(RhinoDoc doc, int i)
            => i >= 0 && i < doc.Layers.Count && Alive(doc.Layers[i]);

        /// <summary>当前文档里所有活着的层。</summary>
        public static List<Layer> All(RhinoDoc doc)
        {
            var r = new List<Layer>();
            // Walks by table index because deleted layers stay in the table. Alive filters them
            // out, so the list is in table order, not tree order.
            for (int i = 0; i < doc.Layers.Count; i++)
            {
                var l = doc.Layers[i];
                if (Alive(l)) r.Add(l);
            }
            return r;
        }

        /// <summary>
        /// 父层对象。Guid.Empty 就是没有上级。
        /// 返回 null 有两种情况：没有父级；或者父级的 Guid 指向一个当前文件里已经没有的层。
        /// </summary>
        public static Layer Parent(RhinoDoc doc, Layer l)
        {
            // A Guid.Empty parent id means a top-level layer.
            if (l == null || l.ParentLayerId == Guid.Empty) return null;
            var p = doc.Layers.FindId(l.ParentLayerId);
            // A parent id that finds no layer, or finds a deleted one, yields null, so callers
            // climbing the chain treat the layer as a root.
            return Alive(p) ? p : null;
        }

        /// <summary>从 idx 往上爬的祖先层表索引。顺序「最近 → 最顶」，不含自己。无效索引返回空。</summary>
        public static List<int> Ancestors(RhinoDoc doc, int idx)
        {
            var r = new List<int>();
            if (!Valid(doc, idx)) return r;
            var p = Parent(doc, doc.Layers[idx]);
            // Caps the climb at 64 parents, so a cycle of parent ids still ends the loop; deeper
            // chains come back cut short.
            int guard = 0;
            while (p != null && guard++ < 64)
            { r.Add(p.Index); p = Parent(doc, p); }
            return r;
        }

        /// <summary>深度 = 祖先个数。顶层是 0。</summary>
        public static int Depth(RhinoDoc doc, int idx) => Ancestors(doc, idx).Count;

        /// <summary>idx 有没有子层。</summary>
        public static bool HasChildren(RhinoDoc doc, int idx)
        {
            if (!Valid(doc, idx)) return false;
            var pid = doc.Layers[idx].Id;
            foreach (var l in All(doc))
                if (l.ParentLayerId == pid) return true;
            return false;
        }

        /// <summary>给一组图层索引，再把它们的全部后代一层层带上。</summary>
        public static HashSet<int> WithDescendants(RhinoDoc doc, IEnumerable<int> idxs)
        {
            // Invalid or deleted indices are dropped here, so an input with none valid returns an
            // empty set.
            var set = new HashSet<int>(idxs.Where(i => Valid(doc, i)));
            var all = All(doc);
            // Repeats until a pass adds nothing. Each pass adds the direct children of every
            // member, so for A, A::B and A::B::C starting from A, the first pass adds B, the
            // second adds C and the third stops.
            bool grew = true;
            while (grew)
            {
                grew = false;
                // Parent ids are rebuilt each pass because the set grew in the previous one.
                var parents = new HashSet<Guid>(set.Select(i => doc.Layers[i].Id));
                foreach (var l in all)
                    if (!set.Contains(l.Index) && parents.Contains(l.ParentLayerId))
                    { set.Add(l.Index); grew = true; }
            }
            return set;
        }

        /// <summary>
        /// 层实际看不看得见/实际锁没锁：从自己往上爬到根，
        /// 有一层关着就看不见，有一层锁着就算锁着。
        /// </summary>
        public static bool EffVisible(RhinoDoc doc, Layer l)
        {
            // Same 64-step cap as Ancestors. For example, if A is off and A::B is on, B reports
            // not visible because the climb reaches A.
            int guard = 0;
            while (l != null && guard++ < 64)
            {
                if (!l.IsVisible) return false;
                l = Parent(doc, l);
            }
            return true;
        }
        /// <summary>
        /// Mirror of EffVisible: any locked layer from here up to the root makes the result true,
        /// and reaching the root without one gives false.
        /// </summary>
        public static bool EffLocked(RhinoDoc doc, Layer l)
        {
            int guard = 0;
            while (l != null && guard++ < 64)
            {
                if (l.IsLocked) return true;
                l = Parent(doc, l);
            }
            return false;
        }

        /// <summary>开/关层。开的时候顺带设持久可见。</summary>
        static void SetVis(RhinoDoc doc, Layer l, bool on)
        {
            // Skips the write when the state already matches, so callers can count only real
            // changes.
            if (l.IsVisible == on) return;
            l.IsVisible = on;
            // Only turning on also sets persistent visibility; any exception from that call is
            // swallowed and the IsVisible change stays.
            if (on) { try { l.SetPersistentVisibility(true); } catch { } }
        }

        static void SetLock(RhinoDoc doc, Layer l, bool on)
        {
            // Same early return as SetVis, so UnlockAll and Lock count only layers whose state
            // actually flips.
            if (l.IsLocked == on) return;
            l.IsLocked = on;
        }

        // ==================== ②-1 层的排列顺序 ====================

        /// <summary>
        /// 按树的顺序排出所有层：根层在前，子层紧跟在父层后面，
        /// 同级之间按 SortIndex，相同再按索引。父层已经不在的层当作根层。
        /// </summary>
        public static List<Layer> TreeOrder(RhinoDoc doc)
        {
            // Groups layers by parent id. A parent id that is not among the live layers is filed
            // under Guid.Empty, which makes orphans roots.
            var all = All(doc);
            var ids = new HashSet<Guid>(all.Select(l => l.Id));
            var kids = new Dictionary<Guid, List<Layer>>();
            foreach (var l in all)
            {
                var k = ids.Contains(l.ParentLayerId) ? l.ParentLayerId : Guid.Empty;
                if (!kids.TryGetValue(k, out var v)) kids[k] = v = new List<Layer>();
                v.Add(l);
            }
            foreach (var v in kids.Values)
                v.Sort((a, b) => a.SortIndex == b.SortIndex
                    ? a.Index.CompareTo(b.Index) : a.SortIndex.CompareTo(b.SortIndex));
            var res = new List<Layer>();
            // The seen set keeps any layer from being emitted twice.
            var seen = new HashSet<Guid>();
            Action<Guid> walk = null;
            walk = pid =>
            {
                if (!kids.TryGetValue(pid, out var ls)) return;
                foreach (var l in ls)
                    if (seen.Add(l.Id)) { res.Add(l); walk(l.Id); }
            };
            // Depth-first from the root bucket, so each layer comes right after its parent and
            // before that parent's next sibling.
            walk(Guid.Empty);
            return res;
        }

        // ==================== ② 找层 / 建层 / 设当前 ====================

        /// <summary>
        /// 按完整路径(含 ::)找图层。找不到且名字里没有 :: 时再按单名找，顶层的同名优先。
        /// </summary>
        public static int Find(RhinoDoc doc, string name)
        {
            // Blank or null input returns -1 without touching the table.
            if (string.IsNullOrWhiteSpace(name)) return -1;
            name = Normalize(name);

            int i = -1;
            // -1 is passed as the not-found value; an exception is treated as not found too.
            try { i = doc.Layers.FindByFullPath(name, -1); } catch { }
            if (Valid(doc, i)) return i;

            // Falls back to a case-insensitive scan of full paths in case the library lookup
            // missed a match.
            var all = All(doc);
            foreach (var l in all)
                if (string.Equals(l.FullPath, name, StringComparison.OrdinalIgnoreCase))
                    return l.Index;

            // A path with a separator that matched nothing is not retried by its last name.
            if (name.Contains(Sep)) return -1;

            // Name-only fallback. For "Walls", a top-level "Walls" wins at once; otherwise the
            // first "x::Walls" in table order is used.
            Layer first = null;
            foreach (var l in all)
                if (string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    if (l.ParentLayerId == Guid.Empty) return l.Index;     // 顶层的同名优先
                    if (first == null) first = l;
                }
            return first != null ? first.Index : -1;
        }

        /// <summary>把路径每一段前后的空白去掉。</summary>
        public static string Normalize(string path)
        {
            if (path == null) return "";
            // Split keeps empty segments, so " A :: B " becomes "A::B" while "A::::B" keeps its
            // empty middle part for ValidPath to reject.
            var parts = path.Trim().Split(new[] { Sep }, StringSplitOptions.None).Select(p => p.Trim());
            return string.Join(Sep, parts);
        }

        /// <summary>路径里的每一段都得是合法的图层名。</summary>
        public static bool ValidPath(string path, out string why)
        {
            why = null;
            path = Normalize(path);
            // Null input becomes empty through Normalize and is rejected here with a reason.
            if (path.Length == 0) { why = "图层名是空的"; return false; }
            foreach (var part in path.Split(new[] { Sep }, StringSplitOptions.None))
            {
                bool ok = false;
                // An empty segment, a name the library rejects, or an exception from the check all
                // count as invalid, and the bad segment is named in why.
                try { ok = part.Length > 0 && ModelComponent.IsValidComponentName(part); } catch { }
                if (!ok)
                {
                    why = "「" + part + "」不能当图层名(不能是空的, 不能以括号/空格开头等)";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 不存在则用 doc.Layers.AddPath 建出来(中间的父层一并建好)。
        /// created 为 false 表示原来就在。
        /// </summary>
        public static int Ensure(RhinoDoc doc, string path, Color color, out bool created, out string why)
        {
            created = false; why = null;
            // Any existing match is reused, including Find's single-name fallback, so a bare name
            // can return a layer at some other path with created left false.
            int i = Find(doc, path);
            if (i >= 0) return i;

            if (!ValidPath(path, out why)) return -1;

            int newIdx = -1;
            // AddPath builds any missing parents along the way. Its return value is used as the
            // new index, and an exception message becomes the reason.
            try { newIdx = doc.Layers.AddPath(Normalize(path), color); }
            catch (Exception e) { why = e.Message; }
            // An index that does not point at a live layer counts as a failure; a generic reason
            // is used when the call gave none.
            if (!Valid(doc, newIdx))
            {
                if (why == null) why = "图层表写不进";
                return -1;
            }
            created = true;
            return newIdx;
        }

        /// <summary>
        /// 设为当前图层：先把本层和它的祖先链打开、解锁，再设当前。返回是否成功。
        /// </summary>
        public static bool SetCurrent(RhinoDoc doc, int idx)
        {
            if (!Valid(doc, idx)) return false;

            // Forcing visibility first turns on the chain above the layer; exceptions are ignored
            // because the loop below sets each link explicitly anyway.
            try { doc.Layers.ForceLayerVisible(idx); } catch { }

            // The chain is the layer itself plus every ancestor, each turned on and unlocked.
            var chain = new List<int> { idx };
            chain.AddRange(Ancestors(doc, idx));
            foreach (var i in chain)
            {
                var l = doc.Layers[i];
                SetVis(doc, l, true);
                SetLock(doc, l, false);
            }
            // Success is whatever the table reports when switching the current index.
            return doc.Layers.SetCurrentLayerIndex(idx, true);
        }

        public static string CurName(RhinoDoc doc)
        {
            int i = doc.Layers.CurrentLayerIndex;
            // Returns "?" when the current index does not point at a live layer.
            return Valid(doc, i) ? doc.Layers[i].FullPath : "?";
        }

        /// <summary>切换当前图层。路径不存在就现建。</summary>
        public static LmResult SwitchTo(RhinoDoc doc, string path, Color color)
        {
            bool made; string why;
            // Ensure may create the layer with the given color. created only changes the wording
            // of the success message.
            int i = Ensure(doc, path, color, out made, out why);
            if (i < 0)
                return LmResult.Err("图层「" + path + "」建不出来：" + why);
            if (!SetCurrent(doc, i))
                return LmResult.Err("没能把「" + doc.Layers[i].FullPath + "」设为当前图层。");
            return LmResult.Ok("当前图层 → 「" + doc.Layers[i].FullPath + "」" + (made ? "(原来没有, 新建的)" : ""));
        }

        // ==================== ② 显示 / 锁定 ====================

        /// <summary>
        /// 当前层在受影响的集合里就先换到别的层(按树顺序找第一个能设的)。
        /// usable 为 true 时只换到实际看得见又没锁的层。换不走返回 false。
        /// </summary>
        static bool MoveCurrentAway(RhinoDoc doc, HashSet<int> affected, bool usable, out string note)
        {
            note = null;
            int cur = doc.Layers.CurrentLayerIndex;
            // When the current layer is not affected, this succeeds with a null note.
            if (!affected.Contains(cur)) return true;

            // Candidates are tried in tree order, so the first eligible layer nearest the top of
            // the panel wins.
            foreach (var l in TreeOrder(doc))
            {
                if (affected.Contains(l.Index)) continue;
                // With usable set, only layers that are effectively visible and effectively
                // unlocked qualify. DeleteLayers passes false, so any layer outside the set
                // qualifies.
                if (usable && !(EffVisible(doc, l) && !EffLocked(doc, l))) continue;
                // SetCurrent itself turns on and unlocks the chosen layer and its ancestors, so
                // even a hidden candidate becomes usable.
                if (SetCurrent(doc, l.Index))
                { note = "当前图层换成了「" + l.FullPath + "」"; return true; }
            }
            return false;
        }

        static string Names(RhinoDoc doc, IEnumerable<int> idxs, int max = 5)
        {
            // Invalid indices are skipped before counting, so the total reflects live layers only.
            var list = idxs.Where(i => Valid(doc, i)).Select(i => doc.Layers[i].FullPath).ToList();
            var r = string.Join("、", list.Take(max));
            // For example, seven layers with max 5 list the first five paths followed by a total
            // of seven.
            if (list.Count > max) r += " 等 " + list.Count + " 个";
            return r;
        }

        /// <summary>
        /// Drops null and empty parts, so optional notes such as mv or anc vanish from the joined
        /// message when not set.
        /// </summary>
        static string Join(params string[] parts) => string.Join("；", parts.Where(p => !string.IsNullOrEmpty(p)));

        /// <summary>
        /// 显示/隐藏选中的层及其全部后代。
        /// - 显示：选中层用 ForceLayerVisible 打开(连同祖先链)，再把后代一层层打开。
        /// - 隐藏：当前层在里面就先换走；换不走就留下当前层和它的上级不关。
        /// </summary>
        public static LmResult Show(RhinoDoc doc, IEnumerable<int> idxs, bool on)
        {
            // Duplicates and invalid indices are removed; an empty result is reported as an error
            // without changing anything.
            var list = idxs.Where(i => Valid(doc, i)).Distinct().ToList();
            if (list.Count == 0) return LmResult.Err("没有选图层。");

            // The set holds the selected layers plus all their descendants.
            var set = WithDescendants(doc, list);
            int n = 0;

            if (on)
            {
                foreach (var i in list)
                {
                    // A selected layer is counted once, here, if it was not effectively visible
                    // before being forced on. The loop below then skips counting it again.
                    if (!EffVisible(doc, doc.Layers[i])) n++;
                    try { doc.Layers.ForceLayerVisible(i); } catch { }
                }

                // Descendants are turned on one by one because forcing a layer visible is not
                // relied on to open layers beneath it.
                foreach (var i in set)
                {
                    var l = doc.Layers[i];
                    if (!l.IsVisible)
                    {
                        SetVis(doc, l, true);
                        // For example, selecting a hidden A with hidden children A::B and A::C
                        // gives n = 1 + 2 = 3.
                        if (!list.Contains(i)) n++;
                    }
                }
                return LmResult.Ok("显示：" + Names(doc, list) + "(打开了 " + n + " 个层)");
            }

            string mv, anc = null;
            // Hiding needs the current layer out of the set first, and the replacement must be
            // usable so the new current layer is visible and unlocked.
            if (!MoveCurrentAway(doc, set, true, out mv))
            {
                // 没有别的层可切：当前层和它的祖先链都不关
                int cur = doc.Layers.CurrentLayerIndex;
                // When no switch is possible, the current layer and its ancestors are pulled out
                // of the set, and the anc note explains why they stayed on.
                set.Remove(cur);
                foreach (var i in Ancestors(doc, cur)) set.Remove(i);
                anc = "当前图层「" + CurName(doc) + "」不能关(Rhino 不许), 也没有别的开着的层能切过去, 它和它的上级没关";
            }

            // Only layers whose own flag was on are counted, so already hidden descendants do not
            // raise n.
            foreach (var i in set)
            {
                var l = doc.Layers[i];
                if (l.IsVisible) { SetVis(doc, l, false); n++; }
            }
            return LmResult.Ok(Join("隐藏：" + Names(doc, list) + "(关了 " + n + " 个层)", mv, anc));
        }

        /// <summary>
        /// 锁定/解锁选中的层及其全部后代。
        /// - 锁定：当前层在里面就先换走；换不走就留下当前层和它的上级不锁。
        /// - 解锁：把祖先链也一起解开。
        /// </summary>
        public static LmResult Lock(RhinoDoc doc, IEnumerable<int> idxs, bool on)
        {
            // Same validation and descendant expansion as Show.
            var list = idxs.Where(i => Valid(doc, i)).Distinct().ToList();
            if (list.Count == 0) return LmResult.Err("没有选图层。");

            var set = WithDescendants(doc, list);
            int n = 0;

            if (!on)
            {
                // Unlocking also clears locks on ancestors, since an ancestor's lock would
                // otherwise keep the selection effectively locked.
                foreach (var i in list)
                    foreach (var a in Ancestors(doc, i)) set.Add(a);
                foreach (var i in set)
                {
                    var l = doc.Layers[i];
                    if (l.IsLocked) { SetLock(doc, l, false); n++; }
                }
                return LmResult.Ok("解锁：" + Names(doc, list) + "(解开了 " + n + " 个层)");
            }

            string mv, anc = null;
            // Same current-layer handling as hiding: switch to a usable layer, or else leave the
            // current layer and its ancestors unlocked.
            if (!MoveCurrentAway(doc, set, true, out mv))
            {
                int cur = doc.Layers.CurrentLayerIndex;
                set.Remove(cur);
                foreach (var i in Ancestors(doc, cur)) set.Remove(i);
                anc = "当前图层「" + CurName(doc) + "」不能锁(Rhino 不许), 也没有别的层能切过去, 它和它的上级没锁";
            }

            foreach (var i in set)
            {
                var l = doc.Layers[i];
                if (!l.IsLocked) { SetLock(doc, l, true); n++; }
            }
            return LmResult.Ok(Join("锁定：" + Names(doc, list) + "(锁了 " + n + " 个层)", mv, anc));
        }

        /// <summary>「只显示」= 只留 keep(可带全部后代)及它们的全部祖先，其余一律隐藏。</summary>
        public static LmResult Isolate(RhinoDoc doc, IEnumerable<int> keep, bool withChildren)
        {
            var list = keep.Where(i => Valid(doc, i)).Distinct().ToList();
            if (list.Count == 0) return LmResult.Err("没有要保留的图层。");

            // Without withChildren, only the listed layers themselves are kept; their children are
            // hidden like any other layer.
            var set = withChildren ? WithDescendants(doc, list) : new HashSet<int>(list);
            var anc = new HashSet<int>();
            // Ancestors of every kept layer stay on, since a hidden parent would hide the kept
            // layer anyway.
            foreach (var i in set) anc.UnionWith(Ancestors(doc, i));

            string mv = null;
            // When the current layer is not in the kept set, the first listed layer becomes
            // current, even if the current layer is one of the kept ancestors.
            if (!set.Contains(doc.Layers.CurrentLayerIndex))
            {
                SetCurrent(doc, list[0]);
                mv = "当前图层换成了「" + doc.Layers[list[0]].FullPath + "」";
            }

            int n = 0;
            // Kept layers and their ancestors are turned on without being counted; every other
            // layer that is on is turned off and counted.
            foreach (var l in All(doc))
            {
                if (set.Contains(l.Index) || anc.Contains(l.Index))
                {
                    if (!l.IsVisible) SetVis(doc, l, true);
                }
                else if (l.IsVisible)
                {
                    SetVis(doc, l, false);
                    n++;
                }
            }
            return LmResult.Ok(Join("只显示：" + Names(doc, list) + "(关了另外 " + n + " 个层, 要恢复点「全部显示」)", mv));
        }

        public static LmResult ShowAll(RhinoDoc doc)
        {
            int n = 0;
            // Every live layer with its own flag off is turned on; n counts only those changes.
            foreach (var l in TreeOrder(doc))
                if (!l.IsVisible) { SetVis(doc, l, true); n++; }
            return LmResult.Ok(n > 0 ? "全部显示：打开了 " + n + " 个层。" : "全部显示：图层本来就全开着。");
        }

        public static LmResult UnlockAll(RhinoDoc doc)
        {
            int n = 0;
            // Clears each layer's own lock; the count covers layers that were locked.
            foreach (var l in All(doc))
                if (l.IsLocked) { SetLock(doc, l, false); n++; }
            return LmResult.Ok(n > 0 ? "全部解锁：解开了 " + n + " 个层。" : "全部解锁：本来就没有锁着的层。");
        }

        // ==================== ②-2 按层处理对象（查询/选/删/移/改属性） ====================

        /// <summary>
        /// 枚举文档里的对象：含普通/锁定/隐藏对象、灯光和参考对象，
        /// 不含夹点、幻影对象、已删除的和块定义里的对象。
        /// </summary>
        public static ObjectEnumeratorSettings Everything() => new ObjectEnumeratorSettings
        {
            NormalObjects = true, LockedObjects = true, HiddenObjects = true,
            IncludeLights = true, IncludeGrips = false, IncludePhantoms = false,
            ActiveObjects = true, ReferenceObjects = true,
            DeletedObjects = false, IdefObjects = false,
        };

        /// <summary>这些图层上的所有对象。</summary>
        public static List<RhinoObject> ObjectsOn(RhinoDoc doc, HashSet<int> layers)
        {
            var r = new List<RhinoObject>();
            // Uses the Everything settings, so locked, hidden, light and reference objects are
            // included.
            foreach (var o in doc.Objects.GetObjectList(Everything()))
                if (o != null && layers.Contains(o.Attributes.LayerIndex)) r.Add(o);
            return r;
        }

        /// <summary>当前文档每个图层索引对应的对象数。</summary>
        public static Dictionary<int, int> Counts(RhinoDoc doc)
        {
            var c = new Dictionary<int, int>();
            foreach (var o in doc.Objects.GetObjectList(Everything()))
                if (o != null)
                {
                    int i = o.Attributes.LayerIndex;
                    // A missing key leaves n at 0, so the first object on a layer stores 1.
                    c.TryGetValue(i, out int n);
                    c[i] = n + 1;
                }
            return c;
        }

        /// <summary>块定义里的对象所在的图层集合，这些层删不得。</summary>
        public static HashSet<int> IdefLayers(RhinoDoc doc)
        {
            var set = new HashSet<int>();
            try
            {
                // Skips null or deleted block definitions. Any exception ends the scan early and
                // returns whatever was gathered up to that point.
                foreach (var d in doc.InstanceDefinitions)
                {
                    if (d == null || d.IsDeleted) continue;
                    // Layers collected here are the layers named in the attributes of each block
                    // definition's objects.
                    foreach (var o in d.GetObjects())
                        if (o != null) set.Add(o.Attributes.LayerIndex);
                }
            }
            catch { }
            return set;
        }

        /// <summary>
        /// Gives the distinct layer indices used by the objects, ignoring nulls.
        /// </summary>
        public static HashSet<int> LayersOf(IEnumerable<RhinoObject> objs)
            => new HashSet<int>(objs.Where(o => o != null).Select(o => o.Attributes.LayerIndex));

        /// <summary>先清空选择，再选中这些层上的对象。选不上的单独计数。</summary>
        public static LmResult SelectOn(RhinoDoc doc, HashSet<int> layers)
        {
            if (layers.Count == 0) return LmResult.Err("没有选图层。");
            // Clears the previous selection, so only these layers' objects end up selected.
            doc.Objects.UnselectAll();
            int n = 0, left = 0;
            foreach (var o in ObjectsOn(doc, layers))
            {
                // Objects that cannot be selected, such as those on hidden or locked layers, count
                // toward left instead of n.
                if (doc.Objects.Select(o.Id, true, true)) n++;
                else left++;
            }
            var msg = "选中了 " + n + " 个对象(图层：" + Names(doc, layers) + ")";
            if (left > 0) msg += "；另有 " + left + " 个在关着/锁着的层上或被隐藏、锁定了, 选不上";
            // Returns an error when nothing was selected, even if matching objects exist but were
            // all unselectable.
            return n > 0 ? LmResult.Ok(msg) : LmResult.Err(msg);
        }

        /// <summary>
        /// 删掉这些层上的对象(层本身不动)。
        /// 对象锁着或在锁着的层上的跳过不删。
        /// </summary>
        public static LmResult DeleteOn(RhinoDoc doc, HashSet<int> layers)
        {
            if (layers.Count == 0) return LmResult.Err("没有选图层。");
            int n = 0, readonlyN = 0, bad = 0;
            foreach (var o in ObjectsOn(doc, layers))
            {
                // An object is skipped when it is itself locked, or when its layer or any ancestor
                // of that layer is locked.
                if (o.IsLocked || (Valid(doc, o.Attributes.LayerIndex) && EffLocked(doc, doc.Layers[o.Attributes.LayerIndex]))) { readonlyN++; continue; }
                bool ok = false;
                // A failed delete or an exception counts as bad rather than aborting the loop.
                try { ok = doc.Objects.Delete(o, true, true); } catch { }
                if (ok) n++; else bad++;
            }
            var msg = "删掉了 " + n + " 个对象(图层：" + Names(doc, layers) + ")";
            if (readonlyN > 0) msg += "；" + readonlyN + " 个锁着(对象锁定或在锁着的层上)没删";
            if (bad > 0) msg += "；" + bad + " 个删不掉(多半是参考进来的)";
            if (n > 0) msg += "。Ctrl+Z 能撤回";
            // Always returns Ok, even when nothing was deleted; the counts in the message tell the
            // cases apart.
            return LmResult.Ok(msg);
        }

        /// <summary>
        /// 只把对象的图层归属改到层表索引 idx。
        /// 返回 [0]=实际移走的对象数 [1]=本来就已经在目标层的数 [2]=没能改的数。
        /// </summary>
        public static int[] MoveTo(RhinoDoc doc, IEnumerable<RhinoObject> objs, int idx)
        {
            int moved = 0, same = 0, bad = 0;
            foreach (var o in objs)
            {
                // Null or deleted objects are skipped without being counted in any slot.
                if (o == null || o.IsDeleted) continue;
                // An object already on the target layer counts as same.
                if (o.Attributes.LayerIndex == idx) { same++; continue; }   // 同层不改
                // The attributes are copied and only the layer index changes, so color, linetype
                // and other settings stay as they were.
                var a = o.Attributes.Duplicate();
                a.LayerIndex = idx;
                bool ok = false;
                try { ok = doc.Objects.ModifyAttributes(o, a, true); } catch { }
                if (ok) moved++; else bad++;
            }
            // For example, five objects where three move, one was already there and one failed
            // give {3, 1, 1}.
            return new[] { moved, same, bad };
        }

        public static LmResult MoveToLayer(RhinoDoc doc, List<RhinoObject> objs, string path, Color color)
        {
            if (objs == null || objs.Count == 0) return LmResult.Err("没有选对象。");
            bool made; string why;
            // The target is found or created by path before any object moves.
            int i = Ensure(doc, path, color, out made, out why);
            if (i < 0) return LmResult.Err("图层「" + path + "」建不出来：" + why);
            return MoveToIndex(doc, objs, i, made);
        }

        public static LmResult MoveToIndex(RhinoDoc doc, List<RhinoObject> objs, int idx, bool created)
        {
            if (objs == null || objs.Count == 0) return LmResult.Err("没有选对象。");
            // idx is not checked here; callers pass an index from Ensure or the table.
            var r = MoveTo(doc, objs, idx);
            var L = doc.Layers[idx];
            var msg = "移到「" + L.FullPath + "」" + (created ? "(新建的)" : "")
                    + "：移了 " + r[0] + " 个";
            if (r[1] > 0) msg += "，另有 " + r[1] + " 个本来就在这层";
            if (r[2] > 0) msg += "；" + r[2] + " 个没能改(多半锁着)";
            // Warnings appear only when something moved. A hidden target is reported in preference
            // to a locked one.
            if (r[0] > 0 && !EffVisible(doc, L)) msg += "；★这个层关着, 移过去的看不见了";
            else if (r[0] > 0 && EffLocked(doc, L)) msg += "；★这个层锁着, 移过去的选不上了";
            // Returns an error only when nothing moved and at least one change failed; objects
            // that were all already on the layer give Ok.
            return r[2] > 0 && r[0] == 0 ? LmResult.Err(msg) : LmResult.Ok(msg);
        }

        /// <summary>
        /// 「属性随层」: 把选中对象的颜色/线型/打印颜色/打印线宽来源都改回随层。
        /// 已经全是随层的对象直接跳过。
        /// </summary>
        public static LmResult ByLayer(RhinoDoc doc, List<RhinoObject> objs)
        {
            if (objs == null || objs.Count == 0) return LmResult.Err("没有选对象。");
            int done = 0, skipped = 0, bad = 0;
            foreach (var o in objs)
            {
                var a = o.Attributes;
                // An object needs changing if any of the four sources is not taken from the layer.
                bool any = a.ColorSource != ObjectColorSource.ColorFromLayer
                        || a.LinetypeSource != ObjectLinetypeSource.LinetypeFromLayer
                        || a.PlotColorSource != ObjectPlotColorSource.PlotColorFromLayer
                        || a.PlotWeightSource != ObjectPlotWeightSource.PlotWeightFromLayer;
                if (!any) { skipped++; continue; }
                // The copy is modified, so nothing changes on the object unless ModifyAttributes
                // succeeds.
                a = a.Duplicate();
                a.ColorSource = ObjectColorSource.ColorFromLayer;
                a.LinetypeSource = ObjectLinetypeSource.LinetypeFromLayer;
                a.PlotColorSource = ObjectPlotColorSource.PlotColorFromLayer;
                a.PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromLayer;
                bool ok = false;
                try { ok = doc.Objects.ModifyAttributes(o, a, true); } catch { }
                if (ok) done++; else bad++;
            }
            var msg = "属性随层：改了 " + done + " 个对象(颜色/线型/打印颜色/打印线宽 都改成随层)";
            if (skipped > 0) msg += "，" + skipped + " 个本来就是随层";
            if (bad > 0) msg += "；" + bad + " 个没能改";
            return LmResult.Ok(msg);
        }

        // ==================== ②-3 改颜色 / 重命名 ====================

        public static LmResult SetColor(RhinoDoc doc, IEnumerable<int> idxs, Color c)
        {
            var list = idxs.Where(i => Valid(doc, i)).Distinct().ToList();
            if (list.Count == 0) return LmResult.Err("没有选图层。");
            foreach (var i in list)
            {
                var L = doc.Layers[i];
                // Sets each layer's color directly without comparing it to the old one; the
                // message reports the color without alpha.
                L.Color = c;
            }
            return LmResult.Ok("改颜色：" + Names(doc, list) + " → " + Hex(c));
        }

        /// <summary>颜色写成 #RRGGBB，不含透明度。</summary>
        public static string Hex(Color c) => "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");

        public static LmResult Rename(RhinoDoc doc, int idx, string newName)
        {
            if (!Valid(doc, idx)) return LmResult.Err("没有选图层。");
            // A null name is treated as empty and surrounding spaces are trimmed.
            newName = (newName ?? "").Trim();
            bool ok = false;
            // Rename changes a single name, so names containing the separator are rejected along
            // with empty or library-rejected names.
            try { ok = newName.Length > 0 && !newName.Contains(Sep) && ModelComponent.IsValidComponentName(newName); } catch { }
            if (!ok) return LmResult.Err("「" + newName + "」不能当图层名。");
            var L = doc.Layers[idx];
            var old = L.FullPath;
            // The comparison is case-sensitive, so a case-only change such as wall to Wall still
            // goes ahead.
            if (string.Equals(L.Name, newName, StringComparison.Ordinal)) return LmResult.Ok("名字没变。");
            // Siblings are layers with the same parent id; the clash test ignores case and
            // excludes the layer itself.
            foreach (var o in All(doc))
                if (o.Index != idx && o.ParentLayerId == L.ParentLayerId &&
                    string.Equals(o.Name, newName, StringComparison.OrdinalIgnoreCase))
                    return LmResult.Err("同一级已经有叫「" + newName + "」的图层了。");
            L.Name = newName;
            // Re-reads the layer after the assignment and reports failure if the stored name
            // differs from the requested one.
            if (!string.Equals(doc.Layers[idx].Name, newName, StringComparison.Ordinal)) return LmResult.Err("重命名没成功。");
            return LmResult.Ok("重命名：「" + old + "」→「" + doc.Layers[idx].FullPath + "」");
        }

        // ==================== ④ 快速建层 ====================

        /// <summary>
        /// 线型名 → 线型表里的索引。名字找不到就载入默认线型再找一次，
        /// 仍找不到就回退 Continuous。返回 -1 = Continuous。
        /// </summary>
        public static int LinetypeIndex(RhinoDoc doc, string name, out string note)
        {
            note = null;
            name = (name ?? "").Trim();
            // Blank names and Continuous map to -1 without searching.
            if (name.Length == 0 || name.Equals("Continuous", StringComparison.OrdinalIgnoreCase)) return -1;

            // 先在线型表里找，找不到载入默认线型后再找一遍。
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < doc.Linetypes.Count; i++)
                {
                    var lt = doc.Linetypes[i];
                    if (lt == null || lt.IsDeleted) continue;
                    if (string.Equals(lt.Name, name, StringComparison.OrdinalIgnoreCase))
                        return lt.LinetypeIndex;
                }
                // Defaults are loaded only between the first and second pass, so an existing
                // linetype is found without loading anything.
                if (pass == 0)
                    try { doc.Linetypes.LoadDefaultLinetypes(); } catch { }
            }
            note = "线型「" + name + "」找不到, 用了 Continuous";
            return -1;
        }

        /// <summary>标准线型名。</summary>
        public static readonly string[] StdLinetypes =
            { "Dashed", "Hidden", "Center", "Dots", "DashDot", "Border" };

        /// <summary>
        /// 线型下拉的名字：Continuous 排头，再是线型表里已有的，最后补上标准线型。
        /// </summary>
        public static List<string> LinetypeNames(RhinoDoc doc)
        {
            // Continuous always comes first even though it may not be in the table.
            var r = new List<string> { "Continuous" };
            for (int i = 0; i < doc.Linetypes.Count; i++)
            {
                var lt = doc.Linetypes[i];
                if (lt == null || lt.IsDeleted) continue;
                if (string.IsNullOrEmpty(lt.Name)) continue;
                // Names are deduplicated case-insensitively, so a table entry of "dashed" keeps
                // the standard "Dashed" from being added again.
                if (r.Contains(lt.Name, StringComparer.OrdinalIgnoreCase)) continue;
                r.Add(lt.Name);
            }
            // Standard names are appended after the table's names when they are missing, so they
            // can be picked before they are loaded.
            foreach (var n in StdLinetypes)
                if (!r.Contains(n, StringComparer.OrdinalIgnoreCase)) r.Add(n);
            return r;
        }

        static string LinetypeName(RhinoDoc doc, int idx)
        {
            // -1 from LinetypeIndex, or any index outside the table, reads back as Continuous.
            if (idx < 0 || idx >= doc.Linetypes.Count) return "Continuous";
            var lt = doc.Linetypes[idx];
            return lt == null || lt.IsDeleted ? "Continuous" : lt.Name;
        }

        /// <summary>
        /// 快速建图层。name 可以直接写 :: 路径(中间缺的父层一并建好)，已有就沿用。
        /// 设好颜色和线型；可选设为当前，可选把对象移进去。
        /// </summary>
        public static LmResult MakeLayer(RhinoDoc doc, string name, Color color, string linetype,
                                         bool setCurrent, List<RhinoObject> moveObjs)
        {
            bool made; string why;
            // Ensure reuses an existing layer, in which case its color and linetype are
            // overwritten below.
            int i = Ensure(doc, name, color, out made, out why);
            if (i < 0) return LmResult.Err("图层「" + name + "」建不出来：" + why);

            string ltMsg;
            // ltMsg is set only when the requested linetype could not be found.
            int ltIdx = LinetypeIndex(doc, linetype, out ltMsg);

            var L = doc.Layers[i];
            L.Color = color;
            L.LinetypeIndex = ltIdx;

            string curMsg = null;
            // The set-current outcome becomes part of the message but does not turn the result
            // into an error.
            if (setCurrent)
                curMsg = SetCurrent(doc, i) ? "已设为当前图层" : "★没能设为当前图层";

            string moveMsg = null;
            if (moveObjs != null && moveObjs.Count > 0)
            {
                // Only the moved and failed counts from MoveTo are reported; objects already on
                // the layer are not mentioned.
                var r = MoveTo(doc, moveObjs, i);
                moveMsg = "选中的移进去 " + r[0] + " 个" + (r[2] > 0 ? "(" + r[2] + " 个没能改)" : "");
            }

            // Re-reads the layer so the message shows its stored color and linetype after all the
            // changes.
            L = doc.Layers[i];
            return LmResult.Ok(Join("快速建层：图层「" + L.FullPath + "」" + (made ? "已建好" : "已存在, 已改成")
                + " 颜色 " + Hex(L.Color) + "、线型 " + LinetypeName(doc, L.LinetypeIndex), curMsg, moveMsg, ltMsg));
        }

        // ==================== ⑤ 合并 / 删除图层 / 清理空层 ====================

        /// <summary>
        /// 把 sources 上的对象搬到目标层(不存在就建)，再从深到浅删掉空出来的源层。
        /// 是目标的上级、还有子层、还有对象或块里用到的源层留着。
        /// </summary>
        public static LmResult Merge(RhinoDoc doc, IEnumerable<int> sources, string targetPath)
        {
            bool made; string why;
            // A missing target is created with black as its color.
            int t = Ensure(doc, targetPath, Color.Black, out made, out why);
            if (t < 0) return LmResult.Err("目标图层「" + targetPath + "」建不出来：" + why);

            // The target is removed from the sources, so selecting only the target leaves nothing
            // to merge.
            var list = sources.Where(i => Valid(doc, i) && i != t).Distinct().ToList();
            if (list.Count == 0) return LmResult.Err("选中的就是目标图层, 没有可合并的。");

            // Ancestors of the target are noted so a source that is the target's parent is never
            // deleted.
            var anc = new HashSet<int>(Ancestors(doc, t));
            // Block-definition layers are gathered before any objects move.
            var refIdef = IdefLayers(doc);
            int moved = 0, bad = 0;
            foreach (var i in list)
            {
                // Each source is unlocked before its objects move, and it stays unlocked if it
                // survives.
                SetLock(doc, doc.Layers[i], false);
                var r = MoveTo(doc, ObjectsOn(doc, new HashSet<int> { i }), t);
                moved += r[0];
                bad += r[2];
            }

            string mv = null;
            // A source that was current hands the current layer to the target before the source
            // deletion pass.
            if (list.Contains(doc.Layers.CurrentLayerIndex))
            {
                SetCurrent(doc, t);
                mv = "当前图层换成了「" + doc.Layers[t].FullPath + "」";
            }

            // Counts are taken after the moves, so any object that failed to move keeps its layer
            // from being deleted.
            var counts = Counts(doc);
            int deleted = 0;
            var kept = new List<string>();
            // Deepest sources go first. Merging A and A::B deletes A::B, and then A no longer has
            // children and can go too.
            foreach (var i in list.OrderByDescending(x => Depth(doc, x)))
            {
                if (!Valid(doc, i)) continue;
                var p = doc.Layers[i].FullPath;
                // Keep reasons are checked in a fixed order, so a layer reports only the first
                // that applies.
                if (anc.Contains(i)) kept.Add(p + "(是目标的上级)");
                else if (HasChildren(doc, i)) kept.Add(p + "(下面还有子层)");
                else if (counts.TryGetValue(i, out int left) && left > 0) kept.Add(p + "(还有 " + left + " 个对象没搬走)");
                else if (refIdef.Contains(i)) kept.Add(p + "(块里用到)");
                else if (doc.Layers.Delete(i, true)) deleted++;
                else kept.Add(p);
            }

            var msg = "合并到「" + doc.Layers[t].FullPath + "」" + (made ? "(新建的)" : "")
                    + "：搬了 " + moved + " 个对象, 删了 " + deleted + " 个空出来的层";
            if (bad > 0) msg += "；" + bad + " 个对象没搬动";
            if (kept.Count > 0) msg += "；留着的层：" + string.Join("、", kept.Take(5)) + (kept.Count > 5 ? " 等" : "");
            return LmResult.Ok(Join(msg, mv));
        }

        /// <summary>
        /// 删掉选中的图层及其全部后代(连同上面的对象)，从深到浅删。
        /// 当前层在里面就先换走；块里用到的或还有子层的留着。
        /// </summary>
        public static LmResult DeleteLayers(RhinoDoc doc, IEnumerable<int> idxs)
        {
            var list = idxs.Where(i => Valid(doc, i)).Distinct().ToList();
            if (list.Count == 0) return LmResult.Err("没有选图层。");

            // Deletion covers the selected layers and all their descendants.
            var set = WithDescendants(doc, list);
            string mv;
            // Any layer outside the set can become current. If none exists, nothing is deleted.
            if (!MoveCurrentAway(doc, set, false, out mv))
                return LmResult.Err("当前图层在要删的里面, 又没有别的图层能切过去, 没删。");

            // Block usage and object counts are read once, before anything is purged.
            var refIdef = IdefLayers(doc);
            var counts = Counts(doc);
            int n = 0, objN = 0;
            var kept = new List<string>();
            // The sorted order is copied into a list before purging so the depth ordering stays
            // fixed while layers are removed.
            foreach (var i in set.OrderByDescending(x => Depth(doc, x)).ToList())
            {
                if (!Valid(doc, i)) continue;
                var p = doc.Layers[i].FullPath;
                if (refIdef.Contains(i)) kept.Add(p + "(块里用到)");
                else if (HasChildren(doc, i)) kept.Add(p + "(子层留着)");
                else
                {
                    // The count read before purging is the number of objects reported as removed
                    // with the layer.
                    counts.TryGetValue(i, out int c);
                    // Purge removes the layer together with its objects; a false result keeps the
                    // layer and lists it as not deleted.
                    if (doc.Layers.Purge(i, true)) { n++; objN += c; }
                    else kept.Add(p);
                }
            }

            var msg = "删除图层：删了 " + n + " 个层(连同上面 " + objN + " 个对象)";
            if (kept.Count > 0) msg += "；没删：" + string.Join("、", kept.Take(5)) + (kept.Count > 5 ? " 等" : "");
            if (n > 0) msg += "。Ctrl+Z 能撤回";
            return LmResult.Ok(Join(msg, mv));
        }

        /// <summary>
        /// 从深到浅删掉空层：没有对象、没有子层、块里没用到的才删。
        /// 当前层和它的上级不删，顶层的 "0" 和 "Defpoints" 不删。
        /// </summary>
        public static LmResult PurgeEmpty(RhinoDoc doc)
        {
            // Counts and block layers are read once up front, so objects that appear during the
            // loop are not seen.
            var counts = Counts(doc);
            var refIdef = IdefLayers(doc);
            int cur = doc.Layers.CurrentLayerIndex;
            // The current layer and its whole ancestor chain are protected from deletion.
            var protectAnc = new HashSet<int>(Ancestors(doc, cur)) { cur };

            var deleted = new List<string>();
            var shallow = All(doc);
            // Deepest first, so an empty child deleted here lets its empty parent pass the
            // HasChildren check later in the same loop.
            foreach (var l in shallow.OrderByDescending(x => Depth(doc, x.Index)).ToList())
            {
                int i = l.Index;
                if (!Valid(doc, i)) continue;
                if (protectAnc.Contains(i)) continue;                       // 当前层和它的上级不删
                if (counts.TryGetValue(i, out int c) && c > 0) continue;     // 上面还有对象
                if (refIdef.Contains(i)) continue;                           // 块里用着
                // Only top-level layers named "0" or "Defpoints" are skipped; the same names
                // deeper in the tree can be deleted.
                if (l.ParentLayerId == Guid.Empty && (l.Name == "0" || string.Equals(l.Name, "Defpoints", StringComparison.OrdinalIgnoreCase))) continue; // 不用删
                // Checked live rather than from a snapshot, so it reflects children deleted
                // earlier in this loop.
                if (HasChildren(doc, i)) continue;                           // 还有子层
                var old = l.FullPath;
                if (doc.Layers.Delete(i, true))
                    deleted.Add(old);
            }
            if (deleted.Count == 0) return LmResult.Ok("删除空图层：没有空图层。");
            return LmResult.Ok($"删除空图层：删了 {deleted.Count} 个({string.Join("、", deleted.Take(8))}{(deleted.Count > 8 ? " 等" : "")})。Ctrl+Z 能撤回");
        }

        // ==================== ③ 表格要的数据 ====================

        /// <summary>
        /// 按树顺序每层一行，制表符分隔：
        ///   层表索引 \t 完整路径 \t 名字 \t 深度 \t 颜色ARGB \t 对象数 \t flags
        /// flags:
        ///   1  自己开着(IsVisible)
        ///   2  实际看得见(自己+祖先链全开)
        ///   4  自己锁着(IsLocked)
        ///   8  实际锁着(自己或任一祖先锁着)
        ///   16 当前层
        ///   32 有子层
        /// </summary>
        public static string LayerData(RhinoDoc doc)
        {
            // Layers with no objects get no key, and TryGetValue then leaves cnt at 0.
            var counts = Counts(doc);
            int curIdx = doc.Layers.CurrentLayerIndex;
            var tree = TreeOrder(doc);
            // Every parent id in use is collected, so a layer has children exactly when its own id
            // appears in this set.
            var ids = new HashSet<Guid>(tree.Select(l => l.ParentLayerId));
            var sb = new StringBuilder();
            foreach (var l in tree)
            {
                counts.TryGetValue(l.Index, out int cnt);
                // For example, a current layer that is on, effectively visible, unlocked and has
                // children gets 1 + 2 + 16 + 32 = 51.
                int flags = (l.IsVisible ? 1 : 0)                // 自己开着
                          | (EffVisible(doc, l) ? 2 : 0)         // 实际看得见
                          | (l.IsLocked    ? 4 : 0)              // 自己锁着
                          | (EffLocked(doc, l)    ? 8 : 0)       // 实际锁着
                          | (l.Index == curIdx        ? 16 : 0)  // 当前层
                          | (ids.Contains(l.Id)      ? 32 : 0);  // 有子层
                // Each row has seven fields ending with a newline; Depth re-climbs the ancestor
                // chain for each row.
                sb.Append(l.Index).Append('\t')
                  .Append(Clean(l.FullPath)).Append('\t')
                  .Append(Clean(l.Name)).Append('\t')
                  .Append(Depth(doc, l.Index)).Append('\t')
                  .Append(l.Color.ToArgb()).Append('\t')
                  .Append(cnt).Append('\t')
                  .Append(flags).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Tabs and line breaks in names become spaces so they cannot break the field and row
        /// separators; null becomes empty.
        /// </summary>
        public static string Clean(string s) => (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
    }
}
