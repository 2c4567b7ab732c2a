/*
 * Counts selected parts by outline size and writes the result as one text object. Selected objects
 * are reduced to one bounding box per part by Boxes, and PartSizeCore tallies those boxes into
 * size rows. The user is asked for a title prefix, which defaults to the document file name, and
 * for a top-left point. PartSizeCore.BuildText then formats the text, which is added in one undo
 * record and tagged with kTag. The static _height remembers the last height, and zero means
 * PartSizeCore.AutoHeight picks one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.PartSizeList
{
    // 选一批零件，统计每种尺寸「长X宽」是几件，写成一行行文字，放到指定位置。
    //
    // 为什么要弄这个：发料/下料单要写「700X121  4件 800X300   2件」这样的尺寸清单，
    // 之前都是手工数线、手工算外包框。零件一多就容易数错，
    // 而且改完零件还得把字重打。
    public static class PartSizeListCommand
    {
        // 写进清单文字属性里的标记。
        public const string kTag = "AcutePartSizeList";

        private const string kFont = "Microsoft YaHei";

        // 草稿箱：上一次输的字高，下一次的默认值跟着走。
        private static double _height;

        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }

            // A non-positive document tolerance falls back to 0.001; this value drives curve
            // joining and containment tests.
            var tol = doc.ModelAbsoluteTolerance > 0 ? doc.ModelAbsoluteTolerance : 0.001;

            // ===== 选零件 =====
            // 散线段框出来也行，能首尾接上的会合成一个零件。
            // 已经是外轮廓的就当成一个整体，里面的孔洞线不算（孔洞不是外包框）。
            var get = new GetObject();
            get.SetCommandPrompt("选择零件（闭合线 / 散线 / 块 / 群组，可框选），回车确认");
            get.GeometryFilter = ObjectType.Curve | ObjectType.Brep | ObjectType.Mesh
                               | ObjectType.Extrusion | ObjectType.InstanceReference
                               | ObjectType.Surface;
            get.GroupSelect = true;
            get.SubObjectSelect = false;
            get.EnablePreSelect(true, true);
            get.GetMultiple(1, 0);
            if (get.CommandResult() != Result.Success || get.ObjectCount == 0)
            {
                RhinoApp.WriteLine("尺寸清单：没有选择零件。");
                return;
            }

            var selected = new List<RhinoObject>();
            for (var k = 0; k < get.ObjectCount; k++)
            {
                // Entries whose object cannot be resolved are skipped rather than failing the run.
                var o = get.Object(k).Object();
                if (o != null) selected.Add(o);
            }

            // ===== 算外包框并合并 =====
            var boxes = Boxes(selected, tol);
            if (boxes.Count == 0)
            {
                RhinoApp.WriteLine("尺寸清单：选区里没有找到零件(闭合线、块、群组、面)。开放线要能首尾接成闭合线才算。");
                return;
            }

            // The rows come back sorted by length and then width, both descending.
            var rows = PartSizeCore.Tally(boxes);

            // ===== 标题 =====
            var title = DocTitle(doc);
            var gs = new GetString();
            gs.SetCommandPrompt(title.Length > 0 ? "标题（前缀），回车用文件名，敲 - 不写标题" : "标题（前缀），回车不写标题");
            if (title.Length > 0) gs.SetDefaultString(title);
            // Pressing Enter returns Nothing, which leaves prefix as the file name, or empty when
            // there is none.
            gs.AcceptNothing(true);
            var gr = gs.GetLiteralString();
            if (gr == GetResult.Cancel) { RhinoApp.WriteLine("尺寸清单：已取消。"); return; }

            var prefix = title;
            if (gr == GetResult.String)
            {
                var v = (gs.StringResult() ?? "").Trim();
                // Typed " A1 " gives "A1", and "-" writes no title line. Input that is blank after
                // trimming falls back to the file name.
                prefix = v == "-" ? "" : (v.Length > 0 ? v : title);
            }

            var numText = PartSizeCore.BuildText(prefix, rows);

            // ===== 问放哪 =====
            var gp = new GetPoint();
            gp.SetCommandPrompt("文字放在哪（左上角）");
            var optH = new OptionDouble(_height, 0.0, 1e6);
            Point3d pt = Point3d.Unset;
            while (true)
            {
                gp.ClearCommandOptions();
                gp.AddOptionDouble("字高", ref optH, "字高，0 = 自动");
                var r = gp.Get();
                // The new height is saved at once and the prompt is shown again with the option
                // refreshed.
                if (r == GetResult.Option) { _height = optH.CurrentValue; continue; }
                if (r != GetResult.Point) { RhinoApp.WriteLine("尺寸清单：已取消。"); return; }
                pt = gp.Point();
                break;
            }
            _height = optH.CurrentValue;

            // Zero means the height comes from the median part size; see AutoHeight.
            var h = _height > 0 ? _height : PartSizeCore.AutoHeight(boxes);

            var undo = doc.BeginUndoRecord("尺寸清单");
            var added = Guid.Empty;
            try
            {
                var plane = new Plane(pt, Vector3d.XAxis, Vector3d.YAxis);
                // If creation fails, added stays Guid.Empty and the check after the undo block
                // reports it.
                var te = TextEntity.Create(numText, plane, doc.DimStyles.Current, false, 0, 0);
                if (te != null)
                {
                    try { te.Font = Rhino.DocObjects.Font.FromQuartetProperties(kFont, false, false); }
                    catch { }
                    te.DimensionScale = 1.0;
                    te.TextHeight = h;
                    // Top-left justification makes the picked point the top-left corner of the
                    // text block.
                    te.Justification = TextJustification.Top | TextJustification.Left;
                    te.Plane = plane;
                    var attr = new ObjectAttributes { LayerIndex = doc.Layers.CurrentLayerIndex };
                    attr.SetUserString(kTag, "1");
                    added = doc.Objects.AddText(te, attr);
                }
            }
            finally
            {
                doc.EndUndoRecord(undo);
            }
            doc.Views.Redraw();

            if (added == Guid.Empty)
            {
                RhinoApp.WriteLine("尺寸清单：文字没写进去。");
                return;
            }

            // The total is the sum of counts across all size rows, that is, the number of parts.
            var total = rows.Sum(r => r.N);
            RhinoApp.WriteLine(string.Format(
                "尺寸清单：{0} 个零件，{1} 种尺寸(字高 {2:0.##})：", total, rows.Count, h));
            // Splitting on "\r\n" matches the separator BuildText joins with, so each list line
            // echoes separately.
            foreach (var line in numText.Split(new[] { "\r\n" }, StringSplitOptions.None))
                RhinoApp.WriteLine("    " + line);
        }

        /// <summary>
        /// Tries the file path first, then the document name, both without extension. An empty
        /// result makes the title prompt offer no default.
        /// </summary>
        private static string DocTitle(RhinoDoc doc)
        {
            try
            {
                if (!string.IsNullOrEmpty(doc.Path))
                    return Path.GetFileNameWithoutExtension(doc.Path);
                if (!string.IsNullOrEmpty(doc.Name))
                    return Path.GetFileNameWithoutExtension(doc.Name);
            }
            catch { }
            return "";
        }

        // 每个零件一个外包框：
        // 同一个组里的对象合成一个外包框；不在组里的曲线先收起来，交给 OuterBoxes
        // 首尾连起来找外轮廓；其余对象(块、面、网格…)各自一个外包框。
        private static List<BoundingBox> Boxes(List<RhinoObject> selected, double tol)
        {
            var boxes = new List<BoundingBox>();
            // Maps a group index to the position of that group's merged box in boxes.
            var byGroup = new Dictionary<int, int>();
            var loose = new List<Curve>();

            foreach (var o in selected)
            {
                var g = o.Geometry;
                if (g == null) continue;
                if (g is AnnotationBase) continue;                             // 文字不算零件
                if (g is TextDot || g is Point) continue;
                if (!(g is Curve || o is InstanceObject
                      || g is Brep || g is Extrusion || g is Mesh || g is Surface)) continue;

                // True asks for the accurate box instead of the quicker, looser estimate.
                var box = g.GetBoundingBox(true);   // 精确外包框
                if (!box.IsValid) continue;

                int[] groups = null;
                try { groups = o.Attributes.GetGroupList(); } catch { }

                if (groups != null && groups.Length > 0)
                {
                    int idx;
                    // Only the first group in the list is used, so an object in several groups
                    // merges by its first one.
                    if (byGroup.TryGetValue(groups[0], out idx))
                    {
                        var u = boxes[idx];
                        // BoundingBox is a struct, so the union is made on a copy and written
                        // back.
                        u.Union(box);
                        boxes[idx] = u;
                    }
                    else
                    {
                        byGroup[groups[0]] = boxes.Count;
                        boxes.Add(box);
                    }
                }
                else if (g is Curve)
                {
                    // Curves outside any group are held back so that pieces of one outline can be
                    // joined first.
                    loose.Add((Curve)g);
                }
                else
                {
                    boxes.Add(box);
                }
            }

            // New outlines are checked only against the group and object boxes, never against each
            // other.
            var whole = new List<BoundingBox>(boxes);

            // 散线连出来的外轮廓：中心已经落在别的外包框里的不再算一个零件，免得重复。
            foreach (var b in PartSizeCore.OuterBoxes(loose, tol))
            {
                var c = b.Center;
                // The test is in XY only and strict. An outline centered at (50,20) inside a box
                // spanning 0..100 by 0..40 is dropped.
                var dup = boxes.Any(s => c.X > s.Min.X && c.X < s.Max.X && c.Y > s.Min.Y && c.Y < s.Max.Y);
                if (!dup) whole.Add(b);
            }
            return whole;
        }
    }
}
