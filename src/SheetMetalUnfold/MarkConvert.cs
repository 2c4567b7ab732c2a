/*
 * Converts part-number labels between text objects and text dots in place. Run gathers the labels
 * with MarksOf, which takes labels picked directly plus flagged labels in the groups of a picked
 * object, and hands each one to Convert. Going to a dot, Convert stores the text's axes, height
 * and font flag in a user string built by PlaneString. Going back, DotToText reads that string. If
 * the string is missing or unusable, it orients the text from the nearest face of a part around
 * the dot, or else uses WorldXY. All conversions of one run share a single undo record.
 */
namespace Acute.Cmd.SheetMetalUnfold {

using System;
using System.Collections.Generic;
using System.Linq;

using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

// 文字 ⇄ 注释点 互转（两种编号形式之间来回切）。
// 文字物件和注释点都很好用，但有时候就是想换一种形式：要印到板面上、要继续秒编号
// 这种操作最适合用文字；要在出图里当普通注释删改、要跟点打组搬走它，注释点又方便些。
// 不该要求用户先记住原来的编号放在哪一侧、换一个形式重打一遍（打错了白工）。
//
// 注释点是点、没有方向，转过去记一份它原来文字要站的平面(朝向+字高)；转回来时没有
// 记过平面就找点所在的零件取朝向，找不到零件就按 WorldXY 摆。属性整个照搬，
// 图层、组都跟着走。
public static class MarkConvert {
    // 平面编进字符串：原点用注释点本来就有，这里只记方向、字高和是否单线字。
    static string PlaneString(Plane pl, double h, bool single) => string.Format(
        System.Globalization.CultureInfo.InvariantCulture,
        "{0:R},{1:R},{2:R},{3:R},{4:R},{5:R},{6:R},{7}",
        pl.XAxis.X, pl.XAxis.Y, pl.XAxis.Z,
        pl.YAxis.X, pl.YAxis.Y, pl.YAxis.Z,
        h, single ? 1 : 0);
        // 注释点 → 文字物件。没记过平面的（别的工具或手动点出来的）兜底：点落在哪个零件上
        // 就按那个零件最近的面定朝向；做不到就按 XY。字号没记过就用传进来的默认字高。
        public static Rhino.Geometry.TextEntity DotToText(RhinoDoc doc, RhinoObject dotObj, double fallbackHeight) {
            var td = dotObj.Geometry as Rhino.Geometry.TextDot;
            if (td == null || string.IsNullOrEmpty(td.Text)) return null;
            // 平面记在点上（AcuteSheetMarkPlane）；没有就退回猜：找包住它的零件、取最近的面定朝向
            // （包盒外扩 max(1, 100×模型公差)：编号可能摆在板件外一点），找不到就 WorldXY。记过的不用猜。
            Plane pl = Plane.WorldXY;
            double h = fallbackHeight;
            bool mirror = false, havePlane = false;
            string ups = dotObj.Attributes.GetUserString("AcuteSheetMarkPlane");
            if (!string.IsNullOrEmpty(ups)) {
                var st = ups.Split(',');
                var nv = new double[7];
                // At least eight fields are needed: the first seven are parsed as numbers and the
                // eighth is the flag. A short string or any failed parse leaves havePlane false,
                // so the search below runs instead.
                bool ok = st.Length >= 8;
                for (int i = 0; ok && i < 7; i++) ok = double.TryParse(st[i],
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out nv[i]);
                if (ok) {
                    pl = new Plane(td.Point, new Vector3d(nv[0], nv[1], nv[2]), new Vector3d(nv[3], nv[4], nv[5]));
                    // A stored height of zero or less keeps the fallback height.
                    if (nv[6] > 0) h = nv[6];
                    mirror = st[7] == "1";
                    // Parallel or zero axes give an invalid plane, which also falls through to the
                    // search.
                    havePlane = pl.IsValid;
                }
            }
            if (!havePlane) {
                pl = Plane.WorldXY;
                var os = new ObjectEnumeratorSettings { ObjectTypeFilter = ObjectType.Brep | ObjectType.Surface | ObjectType.Extrusion, DeletedObjects = false };
                // best starts as the search margin, for example max(1, 0.001×100) = 1. After each
                // accepted face it shrinks to that face's distance, so both the box inflation and
                // the distance limit tighten as closer parts are found.
                double best = Math.Max(1.0, doc.ModelAbsoluteTolerance * 100);
                foreach (var o in doc.Objects.GetObjectList(os)) {
                    BoundingBox bb = o.Geometry.GetBoundingBox(true); bb.Inflate(best);
                    if (!bb.Contains(td.Point)) continue;
                    var b = o.Geometry as Brep;
                    if (b == null && o.Geometry is Rhino.Geometry.Extrusion ex) b = ex.ToBrep();
                    if (b == null) continue;
                    double d2; int fi = SheetUtil.ClosestFace(b, td.Point, out d2);
                    // Only a strictly closer face replaces the current plane, so the final plane
                    // comes from the nearest face across all candidate parts.
                    if (fi < 0 || d2 > best) continue;
                    best = d2;
                    pl = SheetUtil.LabelPlane(b, fi, td.Point, doc.Views.ActiveView?.ActiveViewport);
                }
            }
            // The origin is reset to the dot so the text stays centred on the dot's position
            // whatever plane was chosen above.
            pl.Origin = td.Point;
            return SheetUtil.MakeText(doc, td.Text, pl, h, TextJustification.MiddleCenter, SheetUtil.MarkFont(mirror));
        }


        // 选中的物件(没选就点一个零件/编号)，点一下转一下：先选零件上的编号，全部转换后再选下一件；
        // 什么都不选、回车结束。只转编号物件（文字/注释点）本身和零件所在组里打了编号标记的
        // 文字/注释点；组里的其它零件不碰。
        public static void Run(SheetNative.SheetUnfoldIO io) {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            int toDot = 0, toText = 0;
            // The finally block always closes the undo record, even if a conversion throws, so
            // both modes undo as one step.
            uint undo = doc.BeginUndoRecord("文字⇄注释点");
            try {
                var sel = doc.Objects.GetSelectedObjects(false, false).ToList();
                List<RhinoObject> marks;
                if (sel.Count > 0) {
                    foreach (var o in MarksOf(doc, sel)) Convert(doc, o, io, ref toDot, ref toText);
                    doc.Objects.UnselectAll();
                } else {
                    while (true) {
                        var go = new GetObject();
                        go.SetCommandPrompt("点编号(文字/注释点)或零件，点一下转一下；回车结束");
                        go.GeometryFilter = ObjectType.Annotation | ObjectType.Extrusion | ObjectType.PolysrfFilter | ObjectType.Surface | ObjectType.TextDot;
                        go.SubObjectSelect = false; go.GroupSelect = false; go.EnablePreSelect(false, true);
                        go.DeselectAllBeforePostSelect = true;
                        go.AcceptNothing(true);
                        // Enter with nothing picked, or a cancel, ends the loop.
                        if (go.Get() != GetResult.Object) break;
                        RhinoObject hit = go.Object(0).Object();
                        // The selection is cleared after each pick so that the next prompt starts
                        // empty.
                        doc.Objects.UnselectAll();
                        if (hit == null) continue;
                        marks = MarksOf(doc, new List<RhinoObject> { hit });
                        if (marks.Count == 0) { RhinoApp.WriteLine("这个零件上没有编号。"); continue; }
                        foreach (var o in marks) Convert(doc, o, io, ref toDot, ref toText);
                        doc.Views.Redraw();
                    }
                }
            } finally { doc.EndUndoRecord(undo); }
            doc.Views.Redraw();
            if (toDot + toText == 0)
                RhinoApp.WriteLine("文字⇄注释点：没有转换任何编号。");
            else
                RhinoApp.WriteLine($"文字⇄注释点：{toDot} 个文字转成了注释点，{toText} 个注释点转回了文字。");
        }
        // 选中的物件里有哪些编号：直接选到的编号物件，以及选到物件所在组里
        // 打了"这是编号"标记的编号物件。
        static List<RhinoObject> MarksOf(RhinoDoc doc, List<RhinoObject> objs) {
            var res = new List<RhinoObject>();
            var seen = new HashSet<Guid>();
            // The Id set means a label reached both directly and through a group is converted only
            // once.
            Action<RhinoObject> Add = o => { if (o != null && seen.Add(o.Id)) res.Add(o); };
            foreach (var o in objs) {
                // A label picked directly is taken even without the AcuteSheetMark flag. Labels
                // found through a group need the flag, so unflagged text in the group is left
                // alone.
                if (o is TextObject || o.Geometry is TextDot) { Add(o); continue; }
                int[] gl = o.Attributes.GetGroupList();
                if (gl == null) continue;
                foreach (int gi in gl)
                    foreach (var m in doc.Objects.FindByGroup(gi))
                        if ((m is TextObject || m.Geometry is TextDot)
                            && !string.IsNullOrEmpty(m.Attributes.GetUserString("AcuteSheetMark"))) Add(m);
            }
            return res;
        }
        // 单个物件转换；换不成就原样留着（①没有文字 ②新物件加不进文档 ③原物件删不掉）。
        // 属性整个照搬（字色、图层、组、自定义标记都跟着走）。
        static void Convert(RhinoDoc doc, RhinoObject obj, SheetNative.SheetUnfoldIO io, ref int toDot, ref int toText) {
            var attr = obj.Attributes.Duplicate();
            // Setting the flag makes the new object findable later through its part's group, even
            // if the original label had no flag.
            attr.SetUserString("AcuteSheetMark", "1");
            Guid newId = Guid.Empty;
            var to = obj as TextObject;
            if (to != null && to.TextGeometry != null) {
                var te = to.TextGeometry;
                if (string.IsNullOrEmpty(te.PlainText)) return;
                bool single = false;
                try { single = te.Font != null && te.Font.QuartetName == "SLF-RHN Architect"; } catch {}
                BoundingBox tbb = te.GetBoundingBox(true);
                // If the text has no valid bounding box, the plane origin is used as the anchor.
                Point3d anchor = tbb.IsValid ? te.Plane.ClosestPoint(tbb.Center) : te.Plane.Origin;
                attr.SetUserString("AcuteSheetMarkPlane",
                    PlaneString(te.Plane, te.TextHeight, single));
                // 注释点放在文字包盒中心投到文字平面上的位置，字号固定。
                var td = new Rhino.Geometry.TextDot(te.PlainText, anchor);
                // The dot gets a fixed height of 14, and the text height lives only in the stored
                // plane string.
                td.FontHeight = 14;
                newId = doc.Objects.AddTextDot(td, attr);
                if (newId != Guid.Empty) toDot++;
            } else if (obj.Geometry is Rhino.Geometry.TextDot) {
                var te = DotToText(doc, obj,
                    Math.Max(0.1, io.textHeight));
                if (te == null) return;
                // The plane string is dropped from the text's attributes. It is written again on
                // the next conversion to a dot.
                attr.DeleteUserString("AcuteSheetMarkPlane");
                newId = SheetUtil.AddText(doc, te, attr, te.TextHeight);
                if (newId != Guid.Empty) toText++;
            }
            if (newId == Guid.Empty) { RhinoApp.WriteLine("⚠ 编号转换失败(新物件加不进文档)。"); return; }
            // If the original cannot be deleted, the new object is removed and the count is taken
            // back, so no label is duplicated.
            if (!doc.Objects.Delete(obj, true, true)) {     // (obj, 静默, 忽略锁定/隐藏)
                doc.Objects.Delete(newId, true);
                RhinoApp.WriteLine("⚠ 原编号删不掉(锁定了？)，这一个没转。");
                if (obj is TextObject) toDot--; else toText--;
            }
        }
    }
}
