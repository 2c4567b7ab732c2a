/*
 * Writes remnant geometry into the Rhino document. Each piece gets a closed polyline outline on
 * the remnant layer and a text label turned into curves on the marking layer, both tagged with the
 * piece number under UserKey. AddPiece is the entry point: it makes sure both layers exist and are
 * usable through LayerOf, draws the outline, then hands the label to AddLabel. AddLabel builds
 * text through MakeText, shrinks it to fit the label box and explodes it to curves. ObjectsInBoard
 * is a separate query that returns visible objects whose bounding box touches a board rectangle,
 * leaving out the frame and anything on the two remnant layers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Acute.Cmd._AcuteRemnant
{
    //       往图纸里画余料的活都在这儿 : 图层、异形板范围线、框内文字
    //       范围线和文字都带 UserString "AcuteRemnant"=编号 ;
    //       "输入余料" 靠它把一件余料的几何整个摘出来
    public static class RemnantDraw
    {
        /// <summary>UserString 的键 : 值是余料编号</summary>
        public const string UserKey = "AcuteRemnant";

        /// <summary>按全路径找图层 ; 没有就按名字也试一把 ; 都没有就新建 ; 
        /// 没锁 / 没被隐藏</summary>
        public static int LayerOf(RhinoDoc doc, string name, Color color)
        {
            // Full path is tried first, so a nested path names the exact layer; a plain name then
            // falls back to FindName, and deleted layers are ignored.
            int ix = doc.Layers.FindByFullPath(name, -1);
            if (ix < 0)
            {
                Layer ex = doc.Layers.FindName(name);
                if (ex != null && !ex.IsDeleted) { ix = ex.Index; }
            }
            if (ix < 0)
            {
                // A new layer goes in with the given colour; if Add returns a negative index, the
                // unlock step is skipped and that index is returned as it is.
                ix = doc.Layers.Add(new Layer { Name = name, Color = color });
            }
            if (ix >= 0)
            {
                Layer ly = doc.Layers[ix];
                // Objects are about to be added here, so the layer is shown and unlocked on every
                // call, even if the user hid or locked it.
                if (!ly.IsVisible) { ly.IsVisible = true; }
                if (ly.IsLocked) { ly.IsLocked = false; }
            }
            return ix;
        }

        /// <summary>包围盒和板子范围有交的可见物件(板框自己、标签图层和余料图层上的
        /// 不算)</summary>
        public static List<RhinoObject> ObjectsInBoard(RhinoDoc doc, RemRect board, Guid frameId,
            RemnantConfig cfg)
        {
            var list = new List<RhinoObject>();
            // Indices of the two remnant layers, or -1 when missing, in which case the matching
            // check below is skipped. Unlike LayerOf, this does not create the layers.
            int lyOutline = doc.Layers.FindByFullPath(cfg.Layer, -1);
            int lyMark = doc.Layers.FindByFullPath(cfg.MarkLayer, -1);
            // Locked objects are counted; hidden and deleted ones are not.
            var filter = new ObjectEnumeratorSettings
            {
                NormalObjects = true, LockedObjects = true, HiddenObjects = false,
                VisibleFilter = true, DeletedObjects = false
            };
            foreach (RhinoObject obj in doc.Objects.GetObjectList(filter))
            {
                if (obj == null || obj.Id == frameId) { continue; }
                if (lyOutline >= 0 && obj.Attributes.LayerIndex == lyOutline) { continue; }
                if (lyMark >= 0 && obj.Attributes.LayerIndex == lyMark) { continue; }
                // Only the XY extent of the box is compared, so Z is ignored.
                BoundingBox bb = obj.Geometry.GetBoundingBox(true);
                if (!bb.IsValid) { continue; }
                var r = new RemRect(bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y);
                // Only the box is tested, so a diagonal curve can be counted even where the curve
                // itself never crosses the board.
                if (r.Overlaps(board, 0.001)) { list.Add(obj); }
            }
            return list;
        }

        /// <summary>一件余料的几何 :&#13;
        /// (1) 异形板范围线落 cfg.Layer 图层 , UserString "AcuteRemnant"=编号 ,
        ///     "输入余料" 就按这块认;&#13;
        /// (2) 框内居中一段标签落 cfg.MarkLayer , 文字曲线化 ,
        ///     (里面有非西文字符就用 CjkFont , 全是西文才用 Font) ,
        ///     先量包围盒一点点缩到能放进框 , 名字绝对不换行;&#13;
        /// 回写这块余料加出来的物件 id 表</summary>
        public static List<Guid> AddPiece(RhinoDoc doc, IList<Point2d> outline, RemRect labelBox,
            string no, string label, RemnantConfig cfg)
        {
            var outIds = new List<Guid>();
            int outLy = LayerOf(doc, cfg.Layer, Color.FromArgb(255, 128, 0));
            int tagLy = LayerOf(doc, cfg.MarkLayer, Color.FromArgb(200, 0, 200));
            var pts = outline.Select(p => new Point3d(p.X, p.Y, 0)).ToList();
            // outline must hold at least one point; the first point is appended again so the
            // polyline closes.
            pts.Add(pts[0]);
            // Both the object name and the UserString carry the number.
            var attr = new ObjectAttributes { LayerIndex = outLy, Name = no };
            attr.SetUserString(UserKey, no);
            Guid id = doc.Objects.AddPolyline(pts, attr);
            if (id != Guid.Empty) { outIds.Add(id); }
            // The label is skipped for blank text or when labelBox fails Valid(0.001); the outline
            // id is still returned.
            if (!string.IsNullOrWhiteSpace(label) && labelBox.Valid(0.001))
            {
                outIds.AddRange(AddLabel(doc, labelBox, no, label, cfg, tagLy));
            }
            return outIds;
        }

        /// <summary>框内文字 : 把一段文字做成曲线放进模型 , 落在 tagLy 图层 ;
        /// 名字绝对不换行 , 会撑出框就等比缩</summary>
        private static List<Guid> AddLabel(RhinoDoc doc, RemRect box, string no, string label,
            RemnantConfig cfg, int tagLy)
        {
            var ids = new List<Guid>();
            var attr = new ObjectAttributes { LayerIndex = tagLy };
            attr.SetUserString(UserKey, no);
            // 里面只要有非西文字符就换成 cfg.CjkFont , 全是西文才用 cfg.Font
            bool cjk = label.Any(ch => ch > 127);
            string font = cjk ? cfg.CjkFont : cfg.Font;
            var plane = new Plane(new Point3d((box.X0 + box.X1) * 0.5, (box.Y0 + box.Y1) * 0.5, 0),
                Vector3d.XAxis, Vector3d.YAxis);
            // A non-positive TextH falls back to 30 here.
            double h = cfg.TextH > 0 ? cfg.TextH : 30;
            // 缩到能放进框 , 名字绝对不换行 ; 缩 3 轮还放不下就凑合放
            TextEntity te = null;
            // Each pass rebuilds the text at height h and measures it. f is the shrink needed to
            // keep the width within 90% of the box and the height within 80%. Example: a box 400
            // wide and text 500 wide give f = 360/500 = 0.72, so h goes from 30 to 21.6. After
            // three passes te is the last one built, even if it is still too large.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                te = MakeText(doc, label, plane, h, font);
                if (te == null) { return ids; }
                BoundingBox bb = te.GetBoundingBox(true);
                double w = bb.Max.X - bb.Min.X, v = bb.Max.Y - bb.Min.Y;
                double f = 1.0;
                if (w > box.W * 0.9) { f = Math.Min(f, box.W * 0.9 / w); }
                if (v > box.H * 0.8) { f = Math.Min(f, box.H * 0.8 / v); }
                // An f within 0.1% of 1 means the text already fits.
                if (f >= 0.999) { break; }
                h *= f;
            }
            // 曲线化 : 先 Explode , 拿不到再 CreateCurves
            Curve[] curves = null;
            // Explode failures are caught so that CreateCurves can be tried next.
            try { curves = te.Explode(); } catch { }
            if (curves == null || curves.Length == 0)
            {
                // Uses the document's current dimension style when te has none.
                try { curves = te.CreateCurves(te.DimensionStyle ?? doc.DimStyles.Current, true, 1, 0); }
                catch { }
            }
            if (curves != null && curves.Length > 0)
            {
                foreach (Curve c in curves)
                {
                    if (c == null) { continue; }
                    // Each curve gets its own copy of the attributes, carrying the tag layer and
                    // the UserKey number.
                    Guid gid = doc.Objects.AddCurve(c, attr.Duplicate());
                    if (gid != Guid.Empty) { ids.Add(gid); }
                }
            }
            // 连曲线都拿不到 : 放一段文字对象
            if (ids.Count == 0)
            {
                // When no curve was added, the text object itself goes in with the same tag.
                Guid gid = doc.Objects.AddText(te, attr);
                if (gid != Guid.Empty) { ids.Add(gid); }
            }
            return ids;
        }

        /// <summary>落一段文字 : 对齐到平面原点的正中 ; 能找到 font 这个字体名就换上它</summary>
        private static TextEntity MakeText(RhinoDoc doc, string text, Plane plane, double h, string font)
        {
            // Built on the current dimension style; font, height, justification and plane are then
            // set on it.
            TextEntity te = TextEntity.Create(text, plane, doc.DimStyles.Current, false, 0, 0);
            if (te == null) { return null; }
            // 换成指定字体 ; 找不到就留当前尺寸样式的字体
            try
            {
                // Asks for the regular face (not bold, not italic) of the named font; any failure
                // keeps the style's font.
                Rhino.DocObjects.Font f = Rhino.DocObjects.Font.FromQuartetProperties(font, false, false);
                if (f != null) { te.Font = f; }
            }
            catch { }
            // Scale is fixed at 1, so the size measured in AddLabel follows h directly.
            te.DimensionScale = 1.0;
            te.TextHeight = h;
            // MiddleCenter puts the centre of the text on the plane origin, which AddLabel sets to
            // the centre of the box.
            te.Justification = TextJustification.MiddleCenter;
            te.Plane = plane;
            return te;
        }
    }
}
