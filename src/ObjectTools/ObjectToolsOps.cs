/*
 * Frames selected objects or groups with rectangles, stamps scaled copies of a picked shape at a
 * 3×3 anchor inside each one, and can later union those copies into closed planar curves, nudge
 * them, select them or delete them. Frames and copies are told apart from user objects by a user
 * string whose value is TagValue, and every computation runs in construction-plane coordinates.
 * Pick must run before AddShape, because it fills the static source lists that SourceParts reads.
 * AddShape records target/copy pairs in _pairs for Weld to use. Settings go through a 12-line text
 * file in a fixed field order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Acute.Cmd.ObjectTools
{
    // ===== 操作图形 =====
    //
    // 删除、选中只认本功能自己加出来的图形(BoxKey / TagKey 这两个用户字符串),
    // 绝不动用户原本的对象。
    // 加框、添加图形处理用户「现在选中的」对象；移动默认只动本功能添加的图形。
    //
    // 全部按当前视口的「构建平面」计算。
    public static class ObjectToolsOps
    {
        // 配置文件。
        public static readonly string ConfigPath = Acute.Cmd._AcuteIni.AcuteIni.PathOf("RhinoObjectToolsConfig.txt");

        /// <summary>
        /// User-string key on every frame made by AddBox; DeleteTagged with this key removes only
        /// frames.
        /// </summary>
        public const string BoxKey = "AcuteObjBox";
        /// <summary>
        /// User-string key on every placed copy; SelectTagged, Move, Weld pairing and delete action
        /// 6 look for it.
        /// </summary>
        public const string TagKey = "AcuteObjTag";
        /// <summary>
        /// The only value that counts as tagged, compared ordinally, so a key holding any other
        /// text is treated as untagged.
        /// </summary>
        public const string TagValue = "1";

        // 拾取对象：源图形。存文档 ID、几何复制和属性，不存 ObjRef。
        private static List<Guid> _srcIds = new List<Guid>();               // 源对象的文档 ID（用来查找）
        /// <summary>
        /// Geometry duplicates taken at pick time, in the same order as _srcIds; used only when
        /// some source id can no longer be found.
        /// </summary>
        private static List<GeometryBase> _srcCache = new List<GeometryBase>(); // 复制缓存（查不到时的兜底）
        /// <summary>
        /// Attributes parallel to _srcCache, already stripped of groups and tags by CopyAttrs.
        /// </summary>
        private static List<ObjectAttributes> _srcAttrs = new List<ObjectAttributes>(); // 源属性，放上去时原样带过去
        /// <summary>
        /// Stays empty until the first Pick, and PushPickedInfo sends nothing while it is empty.
        /// </summary>
        private static string _srcInfo = "";                                // 「已拾取」的描述(图形类型和尺寸)

        // 原对象 ↔ 放在它上面的图形，焊接时按这个配对。
        private class Pair
        {
            /// <summary>
            /// More than one id here means the copy sat on a group; Weld skips such pairs and
            /// counts them as failGroup.
            /// </summary>
            public List<Guid> TargetIds = new List<Guid>();   // 被焊的原对象
            /// <summary>
            /// Ids of the placed copies; Weld deletes only those that actually took part in the
            /// union.
            /// </summary>
            public List<Guid> CopyIds = new List<Guid>();     // 放上去的图形(焊接后删除)
        }
        /// <summary>
        /// Lives only for this session in static memory; action 6 clears it and Weld removes the
        /// pairs it handled.
        /// </summary>
        private static List<Pair> _pairs = new List<Pair>();

        // 一个单位：一个群组 + 它的总包围盒，或一个未成组对象。
        private class Unit
        {
            /// <summary>
            /// Box in construction-plane coordinates, the union of every member's box when the unit
            /// is a group.
            /// </summary>
            public BoundingBox Box;
            /// <summary>
            /// Layer of the first member seen; frames and copies for the unit go onto this layer.
            /// </summary>
            public int LayerIndex;
            /// <summary>
            /// Every selected member of the unit; AddShape uses them to exclude the source and to
            /// regroup and reselect targets.
            /// </summary>
            public List<Guid> Ids = new List<Guid>();
        }

        // 分发：action 1..11。
        // 按钮点了就做，不弹对话框。
        public static void Dispatch(int action, ObjectToolsNative.ObjectToolsIO io)
        {
            // Each action works on the document that is active when the button is pressed; an
            // action number outside 1–11 falls through the switch and does nothing.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                RhinoApp.WriteLine("操作图形：没有打开的文档。");
                return;
            }
            switch (action)
            {
                case ObjectToolsNative.ActionAddBox: AddBox(doc, io); break;
                case ObjectToolsNative.ActionDelBox: DeleteTagged(doc, BoxKey, "框"); break;
                case ObjectToolsNative.ActionPick: Pick(doc); break;
                case ObjectToolsNative.ActionAdd: AddShape(doc, io); break;
                case ObjectToolsNative.ActionSelect: SelectTagged(doc); break;
                // Removing the placed copies makes the remembered pairs useless, so they are
                // dropped together.
                case ObjectToolsNative.ActionDelete: DeleteTagged(doc, TagKey, "图形"); _pairs.Clear(); break;
                case ObjectToolsNative.ActionWeld: Weld(doc); break;
                // Direction signs: 8 moves left, 11 right, 9 up, 10 down along the
                // construction-plane axes.
                case ObjectToolsNative.ActionLeft: Move(doc, io, -1, 0); break;
                case ObjectToolsNative.ActionRight: Move(doc, io, 1, 0); break;
                case ObjectToolsNative.ActionUp: Move(doc, io, 0, 1); break;
                case ObjectToolsNative.ActionDown: Move(doc, io, 0, -1); break;
            }
        }

        // ---------- 工具 ----------

        // 当前视口的构建平面；没有就用 WorldXY。
        private static Plane CPlane(RhinoDoc doc)
        {
            var view = doc.Views.ActiveView;
            if (view == null) return Plane.WorldXY;
            // An invalid plane also falls back to WorldXY, so callers always get a usable frame.
            var p = view.ActiveViewport.ConstructionPlane();
            return p.IsValid ? p : Plane.WorldXY;
        }

        // 1 毫米折合文档单位的倍数（UnitSystem 之间的比例）。
        private static double Mm(RhinoDoc doc)
        {
            // Factor that turns millimetres into model units; in a centimetre document it is 0.1,
            // so a 5 mm setting becomes 0.5 units.
            return RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
        }

        private static bool HasTag(RhinoObject o, string key)
        {
            // A null object counts as untagged, which lets enumeration results be tested without
            // separate null checks.
            return o != null && string.Equals(o.Attributes.GetUserString(key), TagValue, StringComparison.Ordinal);
        }

        // 按用户字符串枚举（含锁定、隐藏的对象）。
        private static List<RhinoObject> FindTagged(RhinoDoc doc, string key)
        {
            // Locked and hidden objects are included so that deletion and selection also reach
            // tagged objects the user has hidden or locked.
            var set = new ObjectEnumeratorSettings
            {
                NormalObjects = true, LockedObjects = true, HiddenObjects = true,
                IncludeLights = false, IncludeGrips = false
            };
            var found = new List<RhinoObject>();
            foreach (var o in doc.Objects.GetObjectList(set))
                if (HasTag(o, key)) found.Add(o);
            return found;
        }

        // 当前选中的、可吃的对象 → 按 group → 每个单位的包围盒。
        // skipTagged：跳过本功能加的框和图形。
        private static List<Unit> SelectedUnits(RhinoDoc doc, Plane cp, bool skipTagged)
        {
            // Keyed by the first group index of each object only; an object that belongs to
            // several groups joins the unit of its first group.
            var map = new Dictionary<int, Unit>();
            var singles = new List<Unit>();
            foreach (var o in doc.Objects.GetSelectedObjects(false, false))
            {
                if (o == null || o.Geometry == null) continue;
                if (skipTagged && (HasTag(o, TagKey) || HasTag(o, BoxKey))) continue;
                // The box is measured in plane coordinates, so X and Y below are
                // construction-plane axes, not world axes.
                var box = o.Geometry.GetBoundingBox(cp);
                if (!box.IsValid) continue;
                var groups = o.Attributes.GetGroupList();
                if (groups != null && groups.Length > 0)
                {
                    int g = groups[0];
                    Unit u;
                    if (!map.TryGetValue(g, out u))
                    {
                        u = new Unit { Box = box, LayerIndex = o.Attributes.LayerIndex };
                        map[g] = u;
                    }
                    else u.Box.Union(box);
                    u.Ids.Add(o.Id);
                }
                else
                {
                    var u = new Unit { Box = box, LayerIndex = o.Attributes.LayerIndex };
                    u.Ids.Add(o.Id);
                    singles.Add(u);
                }
            }
            // Grouped units come first, in dictionary order, and ungrouped objects follow in
            // selection order.
            var list = new List<Unit>(map.Values);
            list.AddRange(singles);
            return list;
        }

        // 把对象加进指定群组。
        private static void AddToGroup(RhinoDoc doc, Guid id, int groupIndex)
        {
            // A negative index or a missing object is ignored without any message.
            if (doc.Objects.FindId(id) is RhinoObject o && groupIndex >= 0)
            {
                // The attributes are duplicated, changed and written back, because changes made
                // directly on o.Attributes would not reach the document.
                var att = o.Attributes.Duplicate();
                att.AddToGroup(groupIndex);
                doc.Objects.ModifyAttributes(id, att, true);
            }
        }

        // 拆掉「只剩一个成员」的薄群组：不用 Group.Count，直接读成员数。
        // 返回改动过的对象个数。
        private static int DissolveThinGroups(RhinoDoc doc, HashSet<int> groups)
        {
            int changed = 0;
            foreach (int g in groups)
            {
                RhinoObject[] members;
                // Any exception from the group lookup skips that group instead of aborting the
                // deletion.
                try { members = doc.Groups.GroupMembers(g); } catch { continue; }
                // Groups with two or more members survive, so user groups that still hold their
                // own objects are kept; only groups left with zero or one member are emptied.
                if (members == null || members.Length > 1) continue;
                foreach (var o in members)
                {
                    var att = o.Attributes.Duplicate();
                    att.RemoveFromGroup(g);
                    if (doc.Objects.ModifyAttributes(o.Id, att, true)) changed++;
                }
            }
            return changed;
        }

        // 3×3 锚点 → 放置图形在框内的中心坐标。
        // pos: 0 左上 1 上 2 右上 / 3 左 4 中 5 右 / 6 左下 7 下 8 右下（仿 Word）
        private static void AnchorCenter(int pos, BoundingBox t, double cw, double ch, double m,
            out double cx, out double cy)
        {
            // Any out-of-range value falls back to the centre anchor.
            if (pos < 0 || pos > 8) pos = 4;
            int col = pos % 3;     // 0 左 / 1 中 / 2 右
            int row = pos / 3;     // 0 上 / 1 中 / 2 下
            // The margin m pushes edge anchors inward; centre anchors ignore it. Example: pos 5
            // gives col 2, row 1, and with a box from X 0 to 100, width 20 and margin 5 the centre
            // is at X 100−5−10 = 85, with Y at the box midpoint.
            if (col == 0) cx = t.Min.X + m + cw / 2.0;
            else if (col == 1) cx = (t.Min.X + t.Max.X) / 2.0;
            else cx = t.Max.X - m - cw / 2.0;
            // Row 0 is the top, so it is measured down from Max.Y, because plane Y grows upward.
            if (row == 0) cy = t.Max.Y - m - ch / 2.0;
            else if (row == 1) cy = (t.Min.Y + t.Max.Y) / 2.0;
            else cy = t.Min.Y + m + ch / 2.0;
        }

        // ---------- 1 加框 ----------

        private static void AddBox(RhinoDoc doc, ObjectToolsNative.ObjectToolsIO io)
        {
            var cp = CPlane(doc);
            double m = Mm(doc);
            // Existing frames and copies are skipped, so pressing the button again does not frame
            // the frames.
            var units = SelectedUnits(doc, cp, skipTagged: true);
            if (units.Count == 0)
            {
                RhinoApp.WriteLine("操作图形：请先选中要加框的图形。");
                return;
            }
            // The expand setting is in millimetres; a negative value shrinks the frame inside the
            // box.
            double expand = io.expand * m;

            int made = 0, collapsed = 0, failed = 0;
            // The finally block closes the undo record even if adding throws, so every frame from
            // this press undoes as one step.
            uint undo = doc.BeginUndoRecord("加框");
            try
            {
                foreach (var u in units)
                {
                    double x0 = u.Box.Min.X - expand, x1 = u.Box.Max.X + expand;
                    double y0 = u.Box.Min.Y - expand, y1 = u.Box.Max.Y + expand;
                    // A negative expand can invert the rectangle; for example, a width of 4 with
                    // expand −3 gives x1−x0 = −2, and the unit is counted as collapsed.
                    if (x1 <= x0 || y1 <= y0) { collapsed++; continue; }
                    // The frame lies flat at the middle height of the unit's box, in plane
                    // coordinates.
                    double z = (u.Box.Min.Z + u.Box.Max.Z) / 2.0;
                    // The first point is repeated at the end so the polyline is closed, which Weld
                    // and later curve operations need.
                    var pts = new[]
                    {
                        cp.PointAt(x0, y0, z), cp.PointAt(x1, y0, z),
                        cp.PointAt(x1, y1, z), cp.PointAt(x0, y1, z), cp.PointAt(x0, y0, z)
                    };
                    var att = doc.CreateDefaultAttributes();
                    att.LayerIndex = u.LayerIndex;
                    att.SetUserString(BoxKey, TagValue);
                    Guid id = doc.Objects.AddPolyline(new Polyline(pts), att);
                    if (id == Guid.Empty) { failed++; continue; }
                    made++;
                    // When grouping is on, a new group holds the frame and every member of the
                    // unit, so they select and move together; objects already in a group also join
                    // this new one.
                    if (io.boxGroup == 0) continue;
                    int g = doc.Groups.Add();
                    if (g < 0) continue;
                    AddToGroup(doc, id, g);
                    foreach (var oid in u.Ids) AddToGroup(doc, oid, g);
                }
            }
            finally { doc.EndUndoRecord(undo); }
            doc.Views.Redraw();

            // The messages are checked in order: nothing made because of collapse, nothing made at
            // all, a partial result, then full success.
            if (made == 0 && collapsed > 0)
                RhinoApp.WriteLine("操作图形：没有加出框 —— {0} 个对象的「增加大小」是负值且收过了头。", collapsed);
            else if (made == 0)
                RhinoApp.WriteLine("操作图形：没有加出框(失败 {0} 个)，检查对象/图层是否被锁定。", failed);
            else if (collapsed > 0 || failed > 0)
                RhinoApp.WriteLine("操作图形：加框完成 {0} 个；跳过 {1} 个(收过头)，失败 {2} 个。", made, collapsed, failed);
            else
                RhinoApp.WriteLine("操作图形：加框完成，共 {0} 个。", made);
        }

        // ---------- 2 / 6 删除 ----------

        private static void DeleteTagged(RhinoDoc doc, string key, string what)
        {
            // Reaches hidden and locked tagged objects too; objects that cannot be deleted are
            // simply not counted in done.
            var objs = FindTagged(doc, key);
            if (objs.Count == 0)
            {
                RhinoApp.WriteLine("操作图形：没有找到本功能加的{0}。", what);
                return;
            }
            // 群组要手动收掉。只收掉「只剩一个成员」的薄群组，用户原本的群组不动。
            // 这里只记下群组索引,删完再查。
            var touched = new HashSet<int>();
            // Group indices are gathered before anything is deleted, because the deleted objects
            // can no longer be queried afterwards.
            foreach (var o in objs)
            {
                var gs = o.Attributes.GetGroupList();
                if (gs == null) continue;
                foreach (var g in gs) touched.Add(g);
            }
            int done = 0;
            uint undo = doc.BeginUndoRecord("删除" + what);
            try
            {
                foreach (var o in objs)
                    if (doc.Objects.Delete(o.Id, true)) done++;
                // Runs after the deletions so that member counts show the groups left behind.
                DissolveThinGroups(doc, touched);
            }
            finally { doc.EndUndoRecord(undo); }
            doc.Views.Redraw();
            RhinoApp.WriteLine("操作图形：已删除{0} {1} 个。", what, done);
        }

        // ---------- 3 拾取对象 ----------

        // 记下当前选中的那个图形，供「添加图形」复制。
        private static void Pick(RhinoDoc doc)
        {
            // The picked list replaces the previous pick completely; nothing is merged with it.
            var sel = new List<RhinoObject>(doc.Objects.GetSelectedObjects(false, false));
            if (sel.Count == 0)
            {
                RhinoApp.WriteLine("操作图形：请先选中要添加的那个图形，再点【拾取对象】。");
                return;
            }
            // A multi-object selection is accepted only when one group holds all the selected
            // objects, and it is then treated as a single grouped source.
            if (sel.Count > 1)
            {
                if (!SameGroup(sel))
                {
                    RhinoApp.WriteLine("操作图形：选中了 {0} 个图形。请只选一个（多个请先编组 Ctrl+G）。", sel.Count);
                    return;
                }
            }
            // Objects without geometry are dropped here, so _srcIds, _srcCache and _srcAttrs keep
            // the same length and order.
            var picked = sel.Where(o => o.Geometry != null).ToList();
            _srcIds = picked.Select(o => o.Id).ToList();
            _srcCache = picked.Select(o => o.Geometry.Duplicate()).ToList();
            _srcAttrs = picked.Select(o => CopyAttrs(o.Attributes)).ToList();

            var cp = CPlane(doc);
            double m = Mm(doc);
            var all = BoundingBox.Unset;
            foreach (var g in _srcCache) all.Union(g.GetBoundingBox(cp));
            // Width and height are converted back to millimetres for display; for example, 50
            // units in a centimetre document (m = 0.1) shows as 500.0 mm.
            double w = all.IsValid ? (all.Max.X - all.Min.X) / m : 0;
            double h = all.IsValid ? (all.Max.Y - all.Min.Y) / m : 0;
            // The type label comes from the full selection, so a group reads as a group even if
            // some members lacked geometry.
            _srcInfo = string.Format("已拾取：{0}\u3000{1:F1} × {2:F1} mm", TypeName(sel), w, h);
            PushPickedInfo();
            RhinoApp.WriteLine("操作图形：已拾取。再选中要添加图形的对象，然后点【添加图形】。");
        }

        // 选中的全是某个群组的成员 → 视作一个整体。
        private static bool SameGroup(List<RhinoObject> sel)
        {
            // Only groups of the first object are tried as candidates, since a group shared by all
            // objects must include the first one.
            var g0 = sel[0].Attributes.GetGroupList();
            if (g0 == null || g0.Length == 0) return false;
            foreach (int g in g0)
                if (sel.All(o => { var gs = o.Attributes.GetGroupList(); return gs != null && gs.Contains(g); }))
                    return true;
            return false;
        }

        private static string TypeName(List<RhinoObject> sel)
        {
            // Any multi-object pick reaching this point is a group, because Pick rejected
            // ungrouped multiple selections.
            if (sel.Count > 1) return "群组";
            switch (sel[0].ObjectType)
            {
                case ObjectType.Curve: return "曲线";
                case ObjectType.Brep: return "曲面/实体";
                case ObjectType.Extrusion: return "挤出体";
                case ObjectType.Mesh: return "网格";
                case ObjectType.Annotation: return "标注";
                case ObjectType.TextDot: return "文字点";
                case ObjectType.Point: return "点";
                case ObjectType.InstanceReference: return "块";
                case ObjectType.Hatch: return "填充";
                default: return "图形";
            }
        }

        // 把「已拾取」描述推给面板（本次会话）。
        public static void PushPickedInfo()
        {
            if (string.IsNullOrEmpty(_srcInfo)) return;
            // Panel update failures are swallowed so a missing panel cannot break picking.
            try { ObjectToolsNative.ObjectToolsPanelSetInfo(_srcInfo); } catch { }
        }

        // 复制属性：退出所有群组，去掉本功能的标记（源可能本身就是插件生成的）。
        private static ObjectAttributes CopyAttrs(ObjectAttributes a)
        {
            // Group membership is dropped so placed copies do not join the source's group, and
            // both tags are removed so a copy of a frame is not mistaken for a frame; AddShape
            // then sets TagKey again.
            var att = a.Duplicate();
            att.RemoveFromAllGroups();
            att.DeleteUserString(TagKey);
            att.DeleteUserString(BoxKey);
            return att;
        }

        // ---------- 4 添加图形 ----------

        // 源图形的「可放置部分」：只取几何和属性，不取引用。
        // 优先按 ID 重新查（拾取后用户可能移动过、旋转过、缩放过），
        // 查不到才用拾取那一刻缓存的复制。
        private static List<KeyValuePair<GeometryBase, ObjectAttributes>> SourceParts(RhinoDoc doc)
        {
            var list = new List<KeyValuePair<GeometryBase, ObjectAttributes>>();
            // Live geometry is preferred, so any move, rotation or scaling of the source after
            // picking appears in new copies.
            foreach (var id in _srcIds)
            {
                var o = doc.Objects.FindId(id);
                if (o == null || o.Geometry == null) continue;
                list.Add(new KeyValuePair<GeometryBase, ObjectAttributes>(
                    o.Geometry.Duplicate(), CopyAttrs(o.Attributes)));
            }
            // Live parts are used only when every picked id still resolves; a single missing one
            // switches the whole batch to the cache, which keeps all parts from the same moment.
            // With nothing picked, both lists are empty.
            if (list.Count == _srcIds.Count && list.Count > 0) return list;

            // 任一源找不到：整批退回拾取时的复制；缺属性时用默认属性。
            var fb = new List<KeyValuePair<GeometryBase, ObjectAttributes>>();
            for (int i = 0; i < _srcCache.Count; i++)
                fb.Add(new KeyValuePair<GeometryBase, ObjectAttributes>(
                    _srcCache[i].Duplicate(), i < _srcAttrs.Count ? _srcAttrs[i].Duplicate() : doc.CreateDefaultAttributes()));
            return fb;
        }

        private static void AddShape(RhinoDoc doc, ObjectToolsNative.ObjectToolsIO io)
        {
            var parts = SourceParts(doc);
            if (parts.Count == 0)
            {
                RhinoApp.WriteLine("操作图形：请先选中一个图形，点【拾取对象】。");
                return;
            }
            var cp = CPlane(doc);
            double m = Mm(doc);
            var all = BoundingBox.Unset;
            // The size used for scaling is the union box of all parts in plane coordinates.
            foreach (var g in parts) all.Union(g.Key.GetBoundingBox(cp));
            double sw = all.IsValid ? all.Max.X - all.Min.X : 0, sh = all.IsValid ? all.Max.Y - all.Min.Y : 0;
            if (sw <= 0 || sh <= 0)
            {
                RhinoApp.WriteLine("操作图形：拾取到的图形没有有效大小。");
                return;
            }
            // Units that contain any part of the source are removed, so the picked shape is never
            // stamped onto itself.
            var units = SelectedUnits(doc, cp, skipTagged: true)
                .Where(u => !u.Ids.Any(id => _srcIds.Contains(id))).ToList();
            if (units.Count == 0)
            {
                RhinoApp.WriteLine("操作图形：请先选中要添加图形的对象。");
                return;
            }

            // The source centre in plane coordinates is the pivot for scaling and the reference
            // for the shift.
            double cx = (all.Min.X + all.Max.X) / 2.0, cy = (all.Min.Y + all.Max.Y) / 2.0;
            double zc = (all.Min.Z + all.Max.Z) / 2.0;
            var origin = cp.PointAt(cx, cy, zc);

            int made = 0, failed = 0;
            var made_ids = new List<Guid>();
            uint undo = doc.BeginUndoRecord("添加图形");
            try
            {
                foreach (var u in units)
                {
                    double uw = u.Box.Max.X - u.Box.Min.X, uh = u.Box.Max.Y - u.Box.Min.Y;
                    if (uw <= 0 || uh <= 0) { failed++; continue; }

                    double scale = 1.0;
                    // Mode 1 sizes by percent of the unit width; for example, unit width 80, value
                    // 50 and source width 20 give scale 80·50/100/20 = 2, so the copy is 40 wide.
                    // Mode 2 sets the copy width to sizeVal millimetres. Any other mode, or a
                    // non-positive value, keeps scale 1.
                    if (io.sizeMode == 1 && io.sizeVal > 0) scale = uw * io.sizeVal / 100.0 / sw;
                    else if (io.sizeMode == 2 && io.sizeVal > 0) scale = io.sizeVal * m / sw;

                    // Height follows the same scale, so the aspect ratio of the source is kept.
                    double nw = sw * scale, nh = sh * scale;
                    double ax, ay;
                    AnchorCenter(io.pos, u.Box, nw, nh, io.margin * m, out ax, out ay);
                    // The dx/dy offsets in millimetres are added after anchoring, along plane X
                    // and Y.
                    ax += io.dx * m; ay += io.dy * m;

                    // 先围绕源图形中心缩放，再平移到目标中心。
                    var toTgt = Transform.Translation(cp.XAxis * (ax - cx) + cp.YAxis * (ay - cy));
                    // With RhinoCommon transforms, the right-hand factor applies first, so the
                    // copy is scaled about the source centre and then shifted by the plane-space
                    // difference; Z is left unchanged.
                    var xf = toTgt * Transform.Scale(origin, scale);

                    var ids = new List<Guid>();
                    foreach (var src in parts)
                    {
                        var g = src.Key.Duplicate();
                        // A part that fails to transform or add is counted as failed, but the
                        // other parts of the same unit are still placed.
                        if (g == null || !g.Transform(xf)) { failed++; continue; }
                        var att = src.Value.Duplicate();
                        att.LayerIndex = u.LayerIndex;
                        // The copy gets the target unit's layer and the TagKey marker while
                        // keeping the rest of the source attributes.
                        att.SetUserString(TagKey, TagValue);
                        Guid id = doc.Objects.Add(g, att);
                        if (id == Guid.Empty) failed++;
                        else ids.Add(id);
                    }
                    // A unit whose parts all failed gets no pair and is not counted as made.
                    if (ids.Count == 0) continue;
                    made++;

                    // When grouping is on, the copies and the target members share a new group,
                    // the same way as frames in AddBox.
                    if (io.grouped != 0)
                    {
                        int gidx = doc.Groups.Add();
                        if (gidx >= 0)
                        {
                            foreach (var id in ids) AddToGroup(doc, id, gidx);
                            foreach (var oid in u.Ids) AddToGroup(doc, oid, gidx);
                        }
                    }
                    // Pairs are remembered so Weld can later join the right target with its copies
                    // without guessing from geometry.
                    _pairs.Add(new Pair { TargetIds = new List<Guid>(u.Ids), CopyIds = ids });
                    made_ids.AddRange(u.Ids);
                }
            }
            finally { doc.EndUndoRecord(undo); }
            // 放完后重新选中被添加了图形的原对象。
            doc.Objects.UnselectAll();
            // Only targets that received copies are reselected, which leaves them ready for
            // another AddShape or a frame.
            foreach (var id in made_ids) doc.Objects.Select(id);
            doc.Views.Redraw();
            if (made == 0)
                RhinoApp.WriteLine("操作图形：没有放上去(失败 {0} 个)，检查对象/图层是否被锁定。", failed);
            else if (failed > 0)
                RhinoApp.WriteLine("操作图形：已添加 {0} 个；失败 {1} 个。", made, failed);
            else
                RhinoApp.WriteLine("操作图形：已添加，共 {0} 个。", made);
        }

        // ---------- 5 选中图形 ----------

        private static void SelectTagged(RhinoDoc doc)
        {
            // Hidden and locked copies are included here, but Select may refuse them, so n counts
            // only those actually selected.
            var objs = FindTagged(doc, TagKey);
            if (objs.Count == 0)
            {
                RhinoApp.WriteLine("操作图形：没有找到本功能添加的图形。");
                return;
            }
            // Clearing the selection first makes the result exactly the set of copies.
            doc.Objects.UnselectAll();
            int n = 0;
            foreach (var o in objs)
                if (doc.Objects.Select(o.Id)) n++;
            doc.Views.Redraw();
            RhinoApp.WriteLine("操作图形：已选中 {0} 个。", n);
        }

        // ---------- 7 焊接对象 ----------

        private static void Weld(RhinoDoc doc)
        {
            var cp = CPlane(doc);
            // The document's absolute tolerance is used both for the planarity tests and for the
            // boolean union.
            double tol = doc.ModelAbsoluteTolerance;
            // 优先用记住的配对；没有时再按几何配对。
            var pairs = _pairs.Where(p =>
                // 两边都还在才焊 —— 否则是「焊接已删除过的对象」
                p.TargetIds.Any(id => doc.Objects.FindId(id) != null) &&
                p.CopyIds.Any(id => doc.Objects.FindId(id) != null)).ToList();
            // Geometric pairing runs only when no remembered pair survives, for example in a new
            // session.
            if (pairs.Count == 0) pairs = PairByGeometry(doc, cp);
            if (pairs.Count == 0)
            {
                RhinoApp.WriteLine("操作图形：没有找到可焊接的图形(先用【添加图形】放上去)。");
                return;
            }

            int done = 0, failGroup = 0, failGeo = 0, failWeld = 0;
            var handled = new List<Pair>();
            uint undo = doc.BeginUndoRecord("焊接对象");
            try
            {
                foreach (var p in pairs)
                {
                    // Only pairs with exactly one target curve can be welded; copies placed on a
                    // group are skipped.
                    if (p.TargetIds.Count != 1) { failGroup++; continue; }
                    var obj = doc.Objects.FindId(p.TargetIds[0]);
                    if (obj == null) continue;
                    if (!(obj.Geometry is Curve tc) || !tc.IsClosed || !tc.IsPlanar(tol))
                    { failGeo++; continue; }

                    // The target comes first in the list, which is why boolRes[0] is used to
                    // replace it in place.
                    var curves = new List<Curve> { tc.DuplicateCurve() };
                    var usedIds = new List<Guid>();
                    foreach (var cid in p.CopyIds)
                    {
                        var og = doc.Objects.FindId(cid);
                        var c = og == null ? null : og.Geometry as Curve;
                        // Copies that are not closed planar curves, such as surfaces or text, are
                        // left in the document and kept out of the union.
                        if (c == null || !c.IsClosed || !c.IsPlanar(tol)) continue;
                        curves.Add(c.DuplicateCurve());
                        usedIds.Add(cid);
                    }
                    // With no usable copy there is nothing to union with, so the target is left
                    // untouched.
                    if (curves.Count < 2) { failGeo++; continue; }

                    var boolRes = Curve.CreateBooleanUnion(curves, tol);
                    if (boolRes == null || boolRes.Length == 0) { failWeld++; continue; }

                    // Attributes are taken before Replace so that extra result curves inherit the
                    // target's layer and other properties.
                    var att = obj.Attributes.Duplicate();
                    // The target id is kept for the first result curve; a failed replace leaves
                    // both the target and its copies unchanged.
                    if (!doc.Objects.Replace(p.TargetIds[0], boolRes[0])) { failWeld++; continue; }
                    // 并集可能得到多条曲线：第一条替换原对象，其余新建对象。
                    for (int i = 1; i < boolRes.Length; i++)
                        doc.Objects.Add(boolRes[i], att.Duplicate());
                    // Only copies that went into the union are deleted.
                    foreach (var id in usedIds) doc.Objects.Delete(id, true);
                    done++;
                    handled.Add(p);
                }
            }
            finally { doc.EndUndoRecord(undo); }
            doc.Views.Redraw();
            // Handled pairs are removed after the undo record is closed; pairs built by
            // PairByGeometry are not in _pairs, so removing them has no effect.
            foreach (var p in handled) _pairs.Remove(p);

            if (done == 0)
                RhinoApp.WriteLine("操作图形：没有焊接成功 —— 跳过群组原对象 {0} 个，非闭合共面曲线 {1} 个，失败 {2} 个。", failGroup, failGeo, failWeld);
            else
                RhinoApp.WriteLine(string.Format("操作图形：已焊接 {0} 组；跳过群组 {1} 个，非闭合共面曲线 {2} 个，失败 {3} 个。",
                    done, failGroup, failGeo, failWeld));
        }

        // 没有记住的配对（换过会话等）时：每个本功能添加的图形，
        // 配给离它中心最近（同距取包围盒面积最小）的未标记曲线。
        private static List<Pair> PairByGeometry(RhinoDoc doc, Plane cp)
        {
            var pairs = new List<Pair>();
            // Every placed copy is matched on its own; several copies can end up sharing one
            // target.
            var copies = FindTagged(doc, TagKey);
            if (copies.Count == 0) return pairs;

            var targets = new List<RhinoObject>();
            // Candidate targets are untagged curves among normal objects only, so hidden or locked
            // curves are never paired.
            var set = new ObjectEnumeratorSettings { NormalObjects = true, IncludeLights = false, IncludeGrips = false };
            foreach (var o in doc.Objects.GetObjectList(set))
                if (o != null && o.Geometry != null && !HasTag(o, TagKey) && !HasTag(o, BoxKey)
                    && o.Geometry is Curve) targets.Add(o);
            if (targets.Count == 0) return pairs;
            // Boxes are computed once, in the same order as targets, instead of again for every copy.
            var targetBoxes = targets.Select(o => o.Geometry.GetBoundingBox(cp)).ToList();

            var byTarget = new Dictionary<Guid, Pair>();
            foreach (var copy in copies)
            {
                var bb = copy.Geometry.GetBoundingBox(cp);
                if (!bb.IsValid) continue;
                double cx = (bb.Min.X + bb.Max.X) / 2, cy = (bb.Min.Y + bb.Max.Y) / 2;
                int best = -1; double bestD = double.MaxValue, bestA = double.MaxValue;
                for (int i = 0; i < targets.Count; i++)
                {
                    var tb = targetBoxes[i];
                    if (!tb.IsValid) continue;
                    // The distance is from the copy's centre to the nearest point of the curve's
                    // box, and it is zero when the centre is inside. For a centre at (5,5) and a
                    // box from 0 to 10 on both axes, d = 0.
                    double dx = cx < tb.Min.X ? tb.Min.X - cx : (cx > tb.Max.X ? cx - tb.Max.X : 0);
                    double dy = cy < tb.Min.Y ? tb.Min.Y - cy : (cy > tb.Max.Y ? cy - tb.Max.Y : 0);
                    double d = dx * dx + dy * dy;
                    double area = (tb.Max.X - tb.Min.X) * (tb.Max.Y - tb.Min.Y);
                    // Ties within 1e-12 go to the smaller box area, so a copy inside nested
                    // outlines pairs with the innermost one.
                    if (d < bestD - 1e-12 || (Math.Abs(d - bestD) <= 1e-12 && area < bestA))
                    { best = i; bestD = d; bestA = area; }
                }
                if (best < 0) continue;
                var tid = targets[best].Id;
                Pair p;
                if (!byTarget.TryGetValue(tid, out p))
                { p = new Pair(); p.TargetIds.Add(tid); byTarget[tid] = p; pairs.Add(p); }
                p.CopyIds.Add(copy.Id);
            }
            return pairs;
        }

        // ---------- 8 / 9 / 10 / 11 上下左右移动 ----------

        // sx/sy：水平/垂直方向上的符号(+1 右/上, -1 左/下)。默认只动本功能添加的图形。
        // 「只移动选中」：只动选中的那些添加图形；没选中任何对象时动全部添加图形。
        // 「也能移动非生成对象」：动用户当前选中的对象。
        // 移动按构建平面算。
        private static void Move(RhinoDoc doc, ObjectToolsNative.ObjectToolsIO io, int sx, int sy)
        {
            // Step is in millimetres; for example, step 2 in a centimetre document moves 0.2
            // units.
            double d = io.step * Mm(doc);
            if (d <= 0)
            {
                RhinoApp.WriteLine("操作图形：移动距离是 0，没什么可动的。");
                return;
            }
            var cp = CPlane(doc);
            // sx and sy pick the direction along plane X and Y; only one of them is non-zero for
            // each button.
            var t = cp.XAxis * (d * sx) + cp.YAxis * (d * sy);

            List<Guid> ids;
            // Moving non-generated objects overrides the tag filter and moves whatever is
            // selected, including frames and user objects.
            if (io.anyObj != 0)
            {
                // 「也能移动非生成对象」：动用户当前选中的对象。
                ids = doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).ToList();
                if (ids.Count == 0)
                { RhinoApp.WriteLine("操作图形：勾了「也能移动非生成对象」，请先选中要移动的对象。"); return; }
            }
            else
            {
                // 本功能添加的图形(不含框,不动用户原始对象)。
                IEnumerable<Guid> tagged = FindTagged(doc, TagKey).Select(o => o.Id);
                // The onlySel filter narrows the move to selected copies, but an empty selection
                // leaves all copies in play.
                if (io.onlySel != 0)
                {
                    var sel = new HashSet<Guid>(doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id));
                    // The query is lazy and runs at ToList below, after sel has been filled.
                    if (sel.Count > 0) tagged = tagged.Where(id => sel.Contains(id));
                }
                ids = tagged.ToList();
                if (ids.Count == 0)
                { RhinoApp.WriteLine("操作图形：没有找到本功能添加的图形。"); return; }
            }

            var xform = Transform.Translation(t);
            int done = 0;
            uint undo = doc.BeginUndoRecord("批量移动");
            try
            {
                // Each object moves in place (the third argument true), and objects that refuse to
                // move are not counted.
                foreach (var id in ids) if (doc.Objects.Transform(id, xform, true) != Guid.Empty) done++;
            }
            finally { doc.EndUndoRecord(undo); }
            doc.Views.Redraw();
            RhinoApp.WriteLine("操作图形：已移动 {0} 个。", done);
        }

        // ---------- 配置 ----------

        public static ObjectToolsNative.ObjectToolsIO LoadConfig()
        {
            // These defaults apply when the file is missing, and to any line that is missing or
            // fails to parse.
            var io = new ObjectToolsNative.ObjectToolsIO
            {
                expand = 0, boxGroup = 0, pos = 4, margin = 0, dx = 0, dy = 0,
                sizeMode = 0, sizeVal = 100, grouped = 0, step = 1, onlySel = 0, anyObj = 0
            };
            if (!File.Exists(ConfigPath)) return io;
            try
            {
                // Each line holds one value, and its index decides the field; this order must
                // match SaveConfig exactly.
                var s = File.ReadAllLines(ConfigPath);
                // Integer fields are read as double and truncated by the cast, so a stored 1.9
                // becomes 1.
                io.expand = Num(s, 0, io.expand); io.boxGroup = (int)Num(s, 1, io.boxGroup);
                io.pos = (int)Num(s, 2, io.pos); io.margin = Num(s, 3, io.margin);
                io.dx = Num(s, 4, io.dx); io.dy = Num(s, 5, io.dy);
                io.sizeMode = (int)Num(s, 6, io.sizeMode); io.sizeVal = Num(s, 7, io.sizeVal);
                io.grouped = (int)Num(s, 8, io.grouped); io.step = Num(s, 9, io.step);
                io.onlySel = (int)Num(s, 10, io.onlySel);
                io.anyObj = (int)Num(s, 11, io.anyObj);
            }
            catch { }
            return io;
        }

        /// <summary>
        /// Parsing uses the invariant culture, so a decimal point reads the same on every system
        /// locale.
        /// </summary>
        private static double Num(string[] lines, int i, double dflt)
        {
            double v;
            // An index past the end of the file returns the default, so shorter older files still
            // load.
            if (lines != null && i < lines.Length &&
                double.TryParse(lines[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return v;
            return dflt;
        }

        /// <summary>
        /// Writes the same twelve fields in the same order that LoadConfig reads them.
        /// </summary>
        public static void SaveConfig(ObjectToolsNative.ObjectToolsIO io)
        {
            try
            {
                // The invariant culture keeps the output readable by Num regardless of the user's
                // locale.
                var inv = CultureInfo.InvariantCulture;
                File.WriteAllLines(ConfigPath, new[]
                {
                    io.expand.ToString(inv), io.boxGroup.ToString(inv), io.pos.ToString(inv),
                    io.margin.ToString(inv), io.dx.ToString(inv), io.dy.ToString(inv),
                    io.sizeMode.ToString(inv), io.sizeVal.ToString(inv),
                    io.grouped.ToString(inv), io.step.ToString(inv),
                    io.onlySel.ToString(inv), io.anyObj.ToString(inv)
                });
            }
            catch { }
        }
    }
}
