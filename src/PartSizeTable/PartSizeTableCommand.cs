/*
 * Rebuilds selected size-list text as a drawn table. The selected text entities are sorted into
 * reading order by position. Their lines are parsed and merged by PartSizeTableCore, and the
 * resulting cells are laid out as a grid of lines plus one centered text per cell at a picked
 * top-left point. The whole table is drawn inside one undo record and grouped, and the cells are
 * also copied to the clipboard as tab-separated text. The static _height carries the chosen text
 * height from one run to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.PartSizeTable
{
    // 把「尺寸清单」那种文字(「长X宽  N件」的多行)重新排成正规的表格。
    // 不改原来的单元格数据：表格另外放一份，原文字一个不动。
    //
    // 为什么要弄这个：尺寸清单是一整块文字，找线、排版、改字都麻烦，而表格
    // 直接能看出几种规格、各几件，还能粘进 Excel。
    public static class PartSizeTableCommand
    {
        private const string kFont = "Microsoft YaHei";

        // 草稿箱：上一次用的字高，下一次的默认值跟着走。
        private static double _height;

        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }

            // ===== 选文字 =====
            var get = new GetObject();
            get.SetCommandPrompt("选择尺寸清单文字（可多段、可框选），回车确认");
            get.GeometryFilter = ObjectType.Annotation;
            get.GroupSelect = true;
            get.SubObjectSelect = false;
            get.EnablePreSelect(true, true);
            get.GetMultiple(1, 0);
            if (get.CommandResult() != Result.Success || get.ObjectCount == 0)
            {
                RhinoApp.WriteLine("清单成表：没有选择文字。");
                return;
            }

            // 取出每句的内容和位置。
            var src = new List<Src>();
            for (var k = 0; k < get.ObjectCount; k++)
            {
                var t = get.Object(k).Geometry() as TextEntity;
                if (t == null) continue;

                // A non-positive DimensionScale counts as 1, so H is the displayed height: height
                // 2.5 at scale 10 gives 25.
                var ds = t.DimensionScale > 0 ? t.DimensionScale : 1.0;
                src.Add(new Src
                {
                    Text = t.PlainText ?? "",
                    X = t.Plane.Origin.X,
                    Y = t.Plane.Origin.Y,
                    H = t.TextHeight * ds,
                });
            }
            if (src.Count == 0)
            {
                RhinoApp.WriteLine("清单成表：选中的不是文字。");
                return;
            }

            // ===== 把文字按位置排成「逐行、从左到右」 =====
            // 同一行 = 纵向位置差在 3 倍字高(中位数)以内；行按从上到下，行里按从左到右。
            var band = 3.0 * src.Select(s => s.H).OrderBy(x => x).ElementAt(src.Count / 2);

            var lines = new List<Src>();
            // Each pass takes the highest remaining text as the top of a line. It gathers every
            // text less than band below it, left to right, and then removes them.
            var rest = src.OrderByDescending(s => s.Y).ToList();
            while (rest.Count > 0)
            {
                var top = rest[0].Y;
                var line = rest.Where(s => (top - s.Y) < band).OrderBy(s => s.X).ToList();
                lines.AddRange(line);
                // Src is a class, so Contains compares references and identical texts at the same
                // spot stay separate entries.
                rest.RemoveAll(s => line.Contains(s));
            }

            // ===== 把「长X宽  N件」拆出来并合并 =====
            var items = PartSizeTableCore.Merge(PartSizeTableCore.Parse(string.Join("\n", lines.Select(s => s.Text))));
            if (items.Count == 0)
            {
                RhinoApp.WriteLine("清单成表：选中的文字里没有「长X宽  N件」这样的行。");
                return;
            }

            // 字高：默认跟原来的文字走(取中位数)。
            var defH = src.Select(s => s.H).OrderBy(x => x).ElementAt(src.Count / 2);
            if (defH <= 0) defH = 1.0;

            // ===== 问放哪 =====
            var gp = new GetPoint();
            gp.SetCommandPrompt("表格放在哪（左上角）");
            var optH = new OptionDouble(_height, 0.0, 1e6);
            Point3d pt;
            while (true)
            {
                gp.ClearCommandOptions();
                gp.AddOptionDouble("字高", ref optH, "字高，0 = 跟选中的文字一样");
                var res = gp.Get();
                // Changing the option saves it and loops to re-prompt. ClearCommandOptions runs
                // first so the option is not added twice.
                if (res == GetResult.Option) { _height = optH.CurrentValue; continue; }
                if (res != GetResult.Point) { RhinoApp.WriteLine("清单成表：已取消。"); return; }
                pt = gp.Point();
                break;
            }
            _height = optH.CurrentValue;

            // 表格里每格文字的字高。
            var cellH = _height > 0 ? _height : defH;
            var cells = PartSizeTableCore.Cells(items);
            var widths = PartSizeTableCore.ColumnWidths(cells, cellH);
            // Each row is twice the text height, so cellH 3 gives rows 6 tall.
            var rowH = 2.0 * cellH;
            var totalW = widths.Sum();
            var totalH = rowH * cells.Count;
            var z = pt.Z;

            var ids = new List<Guid>();
            var attr = new ObjectAttributes { LayerIndex = doc.Layers.CurrentLayerIndex };

            Rhino.DocObjects.Font font = null;
            try { font = Rhino.DocObjects.Font.FromQuartetProperties(kFont, false, false); }
            catch { }

            var undo = doc.BeginUndoRecord("清单成表");
            try
            {
                // 横线 / 竖线。
                for (var r = 0; r <= cells.Count; r++)
                {
                    var y = pt.Y - r * rowH;
                    ids.Add(doc.Objects.AddLine(new Point3d(pt.X, y, z), new Point3d(pt.X + totalW, y, z), attr));
                }
                var x = pt.X;
                for (var c = 0; c <= widths.Length; c++)
                {
                    ids.Add(doc.Objects.AddLine(new Point3d(x, pt.Y, z), new Point3d(x, pt.Y - totalH, z), attr));
                    // x only moves between columns, so the last vertical line lands at pt.X +
                    // totalW.
                    if (c < widths.Length) x += widths[c];
                }

                // 文字：每格单独放一个居中对齐的 TextEntity，表格就能用选择来改。
                for (var r = 0; r < cells.Count; r++)
                {
                    var colX = pt.X;
                    // This is the vertical middle of row r: with rowH 6, row 0 is centered 3 below
                    // the top.
                    var cy = pt.Y - (r + 0.5) * rowH;
                    for (var c = 0; c < widths.Length; c++)
                    {
                        var s = cells[r][c];
                        // Empty cells get no text, but colX below still advances so later columns
                        // stay aligned.
                        if (!string.IsNullOrEmpty(s))
                        {
                            var origin = new Point3d(colX + widths[c] * 0.5, cy, z);
                            var plane = new Plane(origin, Vector3d.XAxis, Vector3d.YAxis);
                            var te = TextEntity.Create(s, plane, doc.DimStyles.Current, false, 0, 0);
                            if (te != null)
                            {
                                // If the font cannot be loaded or set, the text keeps the current
                                // dimension style's font.
                                if (font != null) { try { te.Font = font; } catch { } }
                                // With scale 1, TextHeight is the model-space height, matching the
                                // rowH spacing.
                                te.DimensionScale = 1.0;
                                te.TextHeight = cellH;
                                te.Justification = TextJustification.Middle | TextJustification.Center;
                                te.Plane = plane;
                                ids.Add(doc.Objects.AddText(te, attr));
                            }
                        }
                        colX += widths[c];
                    }
                }

                // 整个表格编成一组，点一下就全选中。
                ids.RemoveAll(id => id == Guid.Empty);
                if (ids.Count > 1) doc.Groups.Add(ids);
            }
            finally
            {
                // Ending the record in finally closes the undo step even if drawing throws.
                doc.EndUndoRecord(undo);
            }
            doc.Views.Redraw();

            // 表格文字也放一份到剪贴板，直接粘进 Excel。
            var copied = false;
            // Any clipboard failure only leaves copied false, which removes the clipboard note
            // from the message.
            try { Eto.Forms.Clipboard.Instance.Text = PartSizeTableCore.Tsv(cells); copied = true; }
            catch { }

            // Counts distinct titles across the merged items for the summary line.
            var distinct = items.Select(i => i.Title).Distinct().Count();
            RhinoApp.WriteLine(string.Format(
                "清单成表：{0} 行、{1} 个名称，合计 {2} 件(字高 {3:0.##})。{4}",
                items.Count, distinct, items.Sum(i => i.N), cellH,
                copied ? "表格也放上了剪贴板，可以直接粘进 Excel。" : ""));
        }

        /// <summary>
        /// One selected text: its plain content, its origin, and its height after dimension scale.
        /// </summary>
        private class Src
        {
            public string Text;
            public double X, Y, H;
        }
    }
}
