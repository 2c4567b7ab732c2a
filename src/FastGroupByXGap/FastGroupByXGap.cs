/*
 * Runs a parameter panel through GroupHeightNative and then polls it on Rhino idle ticks. When the
 * panel closes with OK, the chosen curves are clustered by their X extents. Each cluster gets a
 * floor(height)+floor(allowance) label, and a total-and-cost label goes above all clusters.
 * Settings are loaded from a line-per-value text file before the panel opens and saved after it
 * closes, so values carry over between runs. Optionally the clusters are copied into a sorted row
 * below, and the labels are written to the clipboard and a UTF-8 text file. Another panel choice
 * deletes annotation objects on the label layer instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime.InProcess;
using Rhino.UI;
using Acute.Cmd._AcuteIni;

namespace Acute.Cmd.FastGroupByXGap
{
    internal static class Entry
    {
        /// <summary>
        /// Returns as soon as the idle handler is hooked. All selection and document edits happen
        /// later inside that handler, once the poll reports that the panel has closed.
        /// </summary>
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                RhinoApp.WriteLine("未找到当前 Rhino 文档。");
                return;
            }

            // Settings are loaded before the panel is built, so the panel starts from the last
            // saved values.
            var settings = FastGroupByXGapSettings.Load();
            var io = GroupHeightNative.FromSettings(settings);
            string err;
            // EnsureLoaded must succeed before any other GroupHeightNative call. Its error text is
            // shown unchanged.
            if (!GroupHeightNative.EnsureLoaded(out err))
            {
                Dialogs.ShowMessage(err, "自动测量高度并标注");
                return;
            }

            int rc;
            try
            {
                rc = GroupHeightNative.ShowGroupHeightDialogModeless(ref io);
            }
            catch (Exception ex)
            {
                Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "自动测量高度并标注");
                return;
            }
            // Only 0 lets the command continue. 1 ends with the already-open message, and any
            // other value ends with the failure message.
            if (rc == 1)
            {
                RhinoApp.WriteLine("自动测量高度并标注：面板已在打开状态。");
                return;
            }
            if (rc != 0)
            {
                RhinoApp.WriteLine("自动测量高度并标注：面板打开失败。");
                return;
            }

            // The handler variable is set to null first so the lambda can refer to itself and
            // unsubscribe by name.
            EventHandler onGhIdle = null;
            onGhIdle = (sender, ev) =>
            {
                var io2 = new GroupHeightNative.GroupHeightIO();
                int sel = 1;
                int state;
                // A poll result of 0 means nothing to do yet, so the handler returns and runs
                // again on the next idle. If the poll throws, the handler unsubscribes so it
                // cannot throw on every idle tick.
                try { state = GroupHeightNative.GroupHeightDialogPoll(ref io2, ref sel); }
                catch { RhinoApp.Idle -= onGhIdle; return; }
                if (state == 0) return;
                // Unsubscribing before any work makes one close of the panel lead to exactly one
                // run.
                RhinoApp.Idle -= onGhIdle;
                // Only 1 counts as confirmed. Any other nonzero value is treated as a cancel, and
                // the settings are then not saved.
                if (state != 1)
                {
                    RhinoApp.WriteLine("自动测量高度并标注：已取消。");
                    return;
                }

                // Panel values are written back and saved before the action is chosen, so they
                // persist even if deleting or measuring fails afterwards.
                GroupHeightNative.ToSettings(io2, settings);
                settings.Save();
                // sel picks the action: 2 deletes labels, 0 measures and labels, and anything else
                // cancels. sel starts at 1, so it lands in the cancel branch unless the poll
                // changes it.
                if (sel == 2)
                {
                    // 删除标注：清掉参数面板关闭瞬间运行的程序一样，放到 Idle 里做
                    try { DeleteHeightLabels(doc, settings); }
                    catch (Exception ex) { RhinoApp.WriteLine("删除标注异常：" + ex.Message); }
                    return;
                }
                if (sel != 0)
                {
                    RhinoApp.WriteLine("自动测量高度并标注：已取消。");
                    return;
                }

                try
                {
                    // Only whole curve objects can be picked. GroupSelect lets one click bring in
                    // every member of a group.
                    var go = new GetObject
                    {
                        GeometryFilter = Rhino.DocObjects.ObjectType.Curve,
                        SubObjectSelect = false,
                        GroupSelect = true,
                    };
                    go.SetCommandPrompt("选择要按X方向快速分组并标注的线条");
                    // Objects selected before the command are accepted as well.
                    go.EnablePreSelect(true, true);
                    // At least one object must be picked, and 0 as the maximum means there is no
                    // upper limit.
                    go.GetMultiple(1, 0);
                    if (go.CommandResult() != Rhino.Commands.Result.Success || go.ObjectCount == 0)
                        return;

                    var items = new List<CurveItem>();
                    foreach (var objref in go.Objects())
                    {
                        var curve = objref.Curve();
                        if (curve == null) continue;
                        var box = curve.GetBoundingBox(true);
                        if (!box.IsValid) continue;
                        // Curves whose bounding-box diagonal is at or below this tiny threshold
                        // are skipped, so degenerate curves cannot form clusters of their own.
                        if (box.Diagonal.Length <= RhinoMath.ZeroTolerance) continue;
                        // Attributes are duplicated so that the rearranged copies can reuse the
                        // source's layer and display settings without changing the picked objects.
                        items.Add(new CurveItem
                        {
                            Curve = curve,
                            Box = box,
                            Attr = objref.Object() != null ? objref.Object().Attributes.Duplicate() : null
                        });
                    }

                    if (items.Count == 0)
                    {
                        RhinoApp.WriteLine("没有找到可处理的线条。");
                        return;
                    }

                    // GapMm is in millimetres, and UnitScale converts it to model units. For
                    // example, 90 mm in a metre model becomes 0.09. A negative gap is clamped to
                    // 0, so only touching or overlapping X ranges merge.
                    double gapInModel = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem) * settings.GapMm;
                    if (gapInModel < 0) gapInModel = 0;

                    var groups = GroupByXGap(items, gapInModel);
                    if (groups.Count == 0)
                    {
                        RhinoApp.WriteLine("没有识别到分组结果。");
                        return;
                    }

                    // All labels share one undo record. The finally block closes it even if
                    // creating a text throws.
                    uint undo = doc.BeginUndoRecord("快速分组高度标注");
                    int created = 0;
                    // Both maps are keyed by position in groups. Skipped groups leave holes, and
                    // later steps look up each group by that same index.
                    var labelOfGroup = new Dictionary<int, Guid>();
                    var textOfGroup = new Dictionary<int, string>();
                    string totalText = null;
                    Guid totalId = Guid.Empty;
                    try
                    {
                        // The label layer is found or created once, and every label uses these
                        // attributes.
                        int layerIndex = EnsureLayer(doc, settings.LayerName);
                        var attr = doc.CreateDefaultAttributes();
                        attr.LayerIndex = layerIndex;

                        int total = 0;
                        var boxes = new List<BoundingBox>();
                        RhinoApp.WriteLine("识别到 " + groups.Count + " 组图形。");

                        for (int i = 0; i < groups.Count; i++)
                        {
                            // A cluster's box is the union of its members' boxes. A cluster with
                            // no valid box is skipped entirely.
                            var bbox = UnionBoxes(groups[i].Select(x => x.Box));
                            if (!bbox.IsValid) continue;
                            // The box is recorded before the height check, so flat clusters still
                            // widen the area used to place the total label.
                            boxes.Add(bbox);

                            double height = bbox.Max.Y - bbox.Min.Y;
                            // A flat cluster gets no label, adds nothing to the total, and has no
                            // entry in textOfGroup.
                            if (height <= RhinoMath.ZeroTolerance) continue;

                            // The height, in millimetres, and the allowance are floored separately before adding.
                            // For example, a height of 123.9 with an allowance of 20.5 gives the
                            // label 123+20=143, and 143 is added to total.
                            int heightInt = (int)Math.Floor(height * RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters));
                            int addInt = (int)Math.Floor(settings.AddHeight);
                            int calc = heightInt + addInt;
                            total += calc;

                            string t = heightInt + "+" + addInt + "=" + calc;
                            // A blank or whitespace prefix is dropped; otherwise it is placed
                            // before the sum text.
                            string text = string.IsNullOrWhiteSpace(settings.LabelPrefix) ? t : settings.LabelPrefix + t;

                            // The label sits above the cluster's top by the larger of twice the
                            // text height or 4% of the cluster height. With height 1000 and text
                            // height 16, dy = max(32, 40) = 40, centred on X at the box's lowest
                            // Z.
                            double dy = Math.Max(settings.TextHeight * 2.0, height * 0.04);
                            var p = new Point3d(
                                (bbox.Min.X + bbox.Max.X) * 0.5,
                                bbox.Max.Y + dy,
                                bbox.Min.Z);

                            // If adding the text fails, no id is stored for rearranging, but the
                            // text is still kept for the export.
                            var textId = AddOneText(doc, text, p, settings.TextHeight, attr);
                            if (textId != Guid.Empty)
                            {
                                created++;
                                labelOfGroup[i] = textId;
                            }
                            textOfGroup[i] = text;
                            RhinoApp.WriteLine("第 " + (i + 1) + " 组高度: " + FormatLength(doc, height) + "，显示: " + text);
                        }

                        if (boxes.Count > 0)
                        {
                            var total_box = UnionBoxes(boxes);
                            double spanH = Math.Max(total_box.Max.Y - total_box.Min.Y, 0.0);
                            // The total label clears the overall top by the larger of three text
                            // heights or 8% of the overall span. It also uses 1.2 times the text
                            // height.
                            double dy2 = Math.Max(settings.TextHeight * 3.0, spanH * 0.08);
                            var p2 = new Point3d(
                                (total_box.Min.X + total_box.Max.X) * 0.5,
                                total_box.Max.Y + dy2,
                                total_box.Min.Z);

                            string prefix2 = settings.TotalPrefix ?? "";
                            // The integer total is divided by 1000 before applying the per-metre
                            // rate. For example, a total of 2500 at a rate of 12 gives a cost of
                            // 30, and the format 0.## drops trailing zeros.
                            double cost = (total / 1000.0) * settings.CostPerMeter;
                            string totalTextLine = prefix2 + total + "  成本=" + cost.ToString("0.##");
                            var totalIdCandidate = AddOneText(doc, totalTextLine, p2, settings.TextHeight * 1.2, attr);
                            if (totalIdCandidate != Guid.Empty)
                            {
                                created++;
                                totalId = totalIdCandidate;
                            }
                            totalText = totalTextLine;
                            RhinoApp.WriteLine("总数: " + total);
                            RhinoApp.WriteLine("成本: " + cost.ToString("0.##"));
                        }
                    }
                    finally
                    {
                        // BeginUndoRecord returning 0 means no record was opened, so EndUndoRecord
                        // is only called for a real record.
                        if (undo != 0)
                            doc.EndUndoRecord(undo);
                    }

                    doc.Views.Redraw();
                    RhinoApp.WriteLine("完成: 已生成 " + created + " 个文字。");

                    // 标注之后自动把组按高度复制排好一行；文本描述用重排后的顺序。
                    List<int> picked = null;
                    // picked holds the rearranged order of group indices. It stays null when
                    // copying is off, and it is also null when no group had a valid box.
                    if (settings.CopyDown)
                        picked = RearrangeHeightGroupsNative(doc, settings, groups, labelOfGroup, totalId);

                    if (settings.ExportTxt && textOfGroup.Count > 0)
                    {
                        // The export follows the rearranged order when there is one, otherwise
                        // index order. Groups without text are skipped, and n counts only written
                        // lines, so the numbering stays consecutive.
                        IEnumerable<int> order = picked != null && picked.Count > 0 ? picked : Enumerable.Range(0, groups.Count);
                        var body = new List<string>();
                        int n = 0;
                        foreach (int gi in order)
                        {
                            if (textOfGroup.TryGetValue(gi, out var label))
                                body.Add("第 " + ++n + " 组\t" + label);
                        }
                        if (!string.IsNullOrEmpty(totalText))
                        {
                            body.Add("");
                            body.Add(totalText);
                        }
                        // The flag makes the export add a header line naming the sort order,
                        // matching the left-to-right order of the copied row.
                        ExportHeightResult(doc, settings, body, picked != null && picked.Count > 0);
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("自动测量高度并标注异常：" + ex.Message);
                }
            };
            // Nothing runs until Rhino goes idle after the panel is shown.
            RhinoApp.Idle += onGhIdle;
        }

        // 参数面板关掉之后才把结果整理好，复制到剪贴板，再另存一份 txt 并用记事本自动打开
        private static void ExportHeightResult(RhinoDoc doc, FastGroupByXGapSettings settings, List<string> body, bool rearranged)
        {
            // The header holds the drawing's file name or a placeholder, then a local timestamp,
            // the parameters, an optional order line and a divider, followed by the body. The
            // lines are joined with CRLF.
            var lines = new List<string>();
            string docName = string.IsNullOrEmpty(doc.Path) ? "(未保存的图纸)" : Path.GetFileName(doc.Path);
            lines.Add(docName);
            lines.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            lines.Add("分组间距阈值=" + settings.GapMm + "mm   高度加值=" + settings.AddHeight + "mm");
            if (rearranged)
            {
                string ord = settings.SortOrder == 0 ? "从高到低" : settings.SortOrder == 1 ? "从低到高" : "保持原顺序";
                lines.Add("顺序=重排后（" + ord + "，与下方复制出来那一批从左到右一致）");
            }
            lines.Add(new string('-', 32));
            lines.AddRange(body);

            string full = string.Join("\r\n", lines);
            try
            {
                // A clipboard failure is only reported, and writing the file still goes ahead.
                Clipboard.Instance.Text = full;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("复制到剪贴板失败：" + ex.Message);
            }

            // A saved drawing gets a sibling file named after it with a suffix. An unsaved drawing
            // falls back to the desktop with a fixed file name.
            string dir = null;
            string name = "高度统计";
            try
            {
                if (!string.IsNullOrEmpty(doc.Path))
                {
                    dir = Path.GetDirectoryName(doc.Path);
                    name = Path.GetFileNameWithoutExtension(doc.Path) + "_高度统计";
                }
            }
            catch { }
            if (string.IsNullOrEmpty(dir))
            {
                dir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                RhinoApp.WriteLine("⚠ 当前图纸还没保存过，结果先放到桌面。");
            }

            string path = Path.Combine(dir, name + ".txt");
            try
            {
                // UTF8Encoding(true) writes a byte-order mark, so text editors can detect the
                // encoding of the Chinese text.
                File.WriteAllText(path, full, new UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("写入 txt 失败：" + ex.Message);
                // If the write fails, the method returns before the editor step, and the success
                // message is not printed.
                return;
            }

            try
            {
                string fileName = Path.GetFileName(path);
                // Each notepad window whose title, after stripping leading '*' and spaces, starts
                // with this file name is asked to close and given up to 1.5 s. The reopened window
                // then shows the new content, and per-process errors are ignored.
                foreach (var proc in Process.GetProcessesByName("notepad"))
                {
                    try
                    {
                        var title = (proc.MainWindowTitle ?? "").TrimStart('*', ' ');
                        if (title.StartsWith(fileName, StringComparison.OrdinalIgnoreCase))
                        {
                            proc.CloseMainWindow();
                            proc.WaitForExit(1500);
                        }
                    }
                    catch { }
                }
                Process.Start("notepad.exe", "\"" + path + "\"");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("打开记事本失败：" + ex.Message);
            }

            RhinoApp.WriteLine("结果已复制到剪贴板，并保存到 " + path);
        }

        // 按设置的顺序把各组复制到下方排成一行；返回按新顺序排的组下标。
        private static List<int> RearrangeHeightGroupsNative(RhinoDoc doc, FastGroupByXGapSettings settings, List<List<CurveItem>> groups, Dictionary<int, Guid> labelOfGroup, Guid totalLabelId)
        {
            // boxes is index-aligned with groups, so an index from order reaches both a cluster
            // and its box.
            var boxes = new List<BoundingBox>();
            foreach (var group in groups)
                boxes.Add(UnionBoxes(group.Select(x => x.Box)));

            // Only clusters with a valid box take part. SortOrder 0 sorts by height descending, 1
            // sorts ascending, and any other value keeps the original left-to-right order. OrderBy
            // is stable, so equal heights keep their X order.
            var order = Enumerable.Range(0, groups.Count).Where(i => boxes[i].IsValid).ToList();
            if (order.Count == 0) return null;
            if (settings.SortOrder == 0)
                order = order.OrderByDescending(i => boxes[i].Max.Y - boxes[i].Min.Y).ToList();
            else if (settings.SortOrder == 1)
                order = order.OrderBy(i => boxes[i].Max.Y - boxes[i].Min.Y).ToList();

            // CopyDist and ArrangeGap are millimetres, converted to model units with the same
            // scale as the gap.
            double scale = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            double deltaInModel = settings.CopyDist * scale;
            double gapInModel = settings.ArrangeGap * scale;

            // The row starts at the overall left edge, and every cluster's bottom lands CopyDist
            // below the overall bottom.
            var overall = UnionBoxes(boxes.Where(b => b.IsValid));
            if (!overall.IsValid) return null;
            double startX = overall.Min.X;
            double yTarget = overall.Min.Y - deltaInModel;

            uint undo = doc.BeginUndoRecord("复制并按高度重排");
            var newIds = new List<Guid>();
            try
            {
                doc.Views.RedrawEnabled = false;
                foreach (int originalIndex in order)
                {
                    var box = boxes[originalIndex];
                    // This translation puts the cluster box's min corner at (startX, yTarget) and
                    // leaves Z unchanged.
                    var toRowSlot = Transform.Translation(new Vector3d(
                        startX - box.Min.X,
                        yTarget - box.Min.Y,
                        0.0));

                    var ids = new List<Guid>();
                    foreach (var item in groups[originalIndex])
                    {
                        var c = item.Curve.DuplicateCurve();
                        if (c == null) continue;
                        c.Transform(toRowSlot);

                        // Copies reuse the source attributes, or defaults if none were captured.
                        // Name and group membership are cleared so the copies do not join the
                        // originals' groups.
                        var a = item.Attr != null ? item.Attr.Duplicate() : doc.CreateDefaultAttributes();
                        a.Name = null;
                        a.RemoveFromAllGroups();

                        var newId = doc.Objects.AddCurve(c, a);
                        if (newId != Guid.Empty)
                        {
                            ids.Add(newId);
                            newIds.Add(newId);
                        }
                    }

                    // 高度文字往向下复制的那一份旁边挪一份（一起进组）
                    if (labelOfGroup != null && labelOfGroup.TryGetValue(originalIndex, out var originLabelId))
                    {
                        // The cluster's label is copied with the same translation, so it keeps its
                        // place relative to the copied curves.
                        var o = doc.Objects.Find(originLabelId);
                        var originText = o == null ? null : o.Geometry as TextEntity;
                        if (originText != null)
                        {
                            var nt = originText.Duplicate() as TextEntity;
                            if (nt != null)
                            {
                                nt.Transform(toRowSlot);
                                var attr = o.Attributes.Duplicate();
                                attr.Name = null;
                                attr.RemoveFromAllGroups();
                                var newTextId = doc.Objects.Add(nt, attr);
                                if (newTextId != Guid.Empty)
                                {
                                    ids.Add(newTextId);
                                    newIds.Add(newTextId);
                                }
                            }
                        }
                    }

                    // A named group is made only when the copy has more than one object. The name
                    // uses the running count of new objects as three digits, so each group gets a
                    // different name.
                    if (ids.Count > 1)
                    {
                        int gi = doc.Groups.Add(string.Format("重排组_{0:D3}", newIds.Count));
                        if (gi >= 0)
                            doc.Groups.AddToGroup(gi, ids);
                    }

                    // The next slot starts after this box's width plus the gap. For example, with
                    // widths 400 and 600 and a gap of 300 in a millimetre model, the second
                    // cluster starts 700 right of the first.
                    startX += (box.Max.X - box.Min.X) + gapInModel;
                }

                // 总数/成本说明文字放到整排上方
                if (totalLabelId != Guid.Empty && newIds.Count > 0)
                {
                    // The total label is duplicated rather than moved, so the original stays above
                    // the source clusters.
                    var obj = doc.Objects.Find(totalLabelId);
                    var t = obj == null ? null : obj.Geometry as TextEntity;
                    if (t != null)
                    {
                        // The row's extent is measured from the objects actually added, including
                        // the copied labels.
                        var newLayout = BoundingBox.Empty;
                        foreach (var id in newIds)
                        {
                            var o = doc.Objects.Find(id);
                            if (o != null) newLayout.Union(o.Geometry.GetBoundingBox(false));
                        }

                        var nt = t.Duplicate() as TextEntity;
                        if (nt != null && newLayout.IsValid)
                        {
                            var oldBox = obj.Geometry.GetBoundingBox(false);
                            // The copy is centred on the row in X, and its box bottom is placed dy
                            // above the row's top.
                            double dy = Math.Max(settings.TextHeight * 3.0, (newLayout.Max.Y - newLayout.Min.Y) * 0.08);
                            var move = Transform.Translation(new Vector3d(
                                (newLayout.Min.X + newLayout.Max.X) * 0.5 - (oldBox.Min.X + oldBox.Max.X) * 0.5,
                                newLayout.Max.Y + dy - oldBox.Min.Y,
                                0.0));
                            nt.Transform(move);

                            var attr = obj.Attributes.Duplicate();
                            attr.Name = null;
                            attr.RemoveFromAllGroups();
                            var newTotalId = doc.Objects.Add(nt, attr);
                            if (newTotalId != Guid.Empty)
                                newIds.Add(newTotalId);
                        }
                    }
                }

                // Only the new objects stay selected, so they can be moved or checked straight
                // away.
                doc.Objects.UnselectAll();
                foreach (var id in newIds)
                    doc.Objects.Select(id, true);
            }
            finally
            {
                // Redrawing is turned back on and the undo record closed even if copying throws.
                doc.Views.RedrawEnabled = true;
                if (undo != 0) doc.EndUndoRecord(undo);
                doc.Views.Redraw();
            }

            string orderStr = settings.SortOrder == 0 ? "从高到低" : settings.SortOrder == 1 ? "从低到高" : "原顺序";
            RhinoApp.WriteLine($"已向下 {settings.CopyDist:0.##}mm 复制 {order.Count} 组并按【{orderStr}】重排" +
                               $"（组间距 {settings.ArrangeGap:0.##}mm，共 {newIds.Count} 条）。");

            // Returns the order used, which the caller passes to the export.
            return order;
        }

        // 「删除标注」：删掉本插件打在图纸上的文字，不影响那些线
        private static void DeleteHeightLabels(RhinoDoc doc, FastGroupByXGapSettings settings)
        {
            // Full-path lookup is tried first. If it fails, the layers are scanned for a
            // case-insensitive match on name or full path, skipping deleted layers.
            int layerIndex = doc.Layers.FindByFullPath(settings.LayerName, -1);
            if (layerIndex < 0)
            {
                foreach (var l in (IEnumerable)doc.Layers)
                {
                    var layer = l as Layer;
                    if (layer == null || layer.IsDeleted) continue;
                    if (string.Equals(layer.Name, settings.LayerName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(layer.FullPath, settings.LayerName, StringComparison.OrdinalIgnoreCase))
                    {
                        layerIndex = layer.Index;
                        break;
                    }
                }
            }
            if (layerIndex < 0)
            {
                RhinoApp.WriteLine("没有找到图层「" + settings.LayerName + "」，没有可删除的标注。");
                return;
            }

            // Every annotation and text dot on that layer is removed, whatever created it, while
            // curves on the layer are kept. The ?. guards a null result from FindByLayer.
            var ids = doc.Objects.FindByLayer(doc.Layers[layerIndex])
                ?.Where(o => o != null && !o.IsDeleted && (o.ObjectType == ObjectType.Annotation || o.ObjectType == ObjectType.TextDot))
                .Select(o => o.Id)
                .ToList();
            if (ids == null || ids.Count == 0)
            {
                RhinoApp.WriteLine("图层「" + settings.LayerName + "」上没有标注文字。");
                return;
            }

            uint undo = doc.BeginUndoRecord("删除高度标注");
            int deleted = 0;
            try
            {
                doc.Views.RedrawEnabled = false;
                foreach (var id in ids)
                {
                    // Only deletions that report success are counted, and the count is printed
                    // afterwards.
                    if (doc.Objects.Delete(id, true)) deleted++;
                }
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
                if (undo != 0) doc.EndUndoRecord(undo);
                doc.Views.Redraw();
            }

            RhinoApp.WriteLine($"已删除图层「{settings.LayerName}」上的 {deleted} 个标注。");
        }

        /// <summary>
        /// Groups items by a sweep over boxes sorted by left edge, keeping the running maximum
        /// right edge. An item joins when its left edge is within gap of that maximum. With gap 90,
        /// [0,100], [150,200] and [400,500] give two groups, because 150 ≤ 190 but 400 &gt; 290.
        /// Chains of overlaps merge transitively, and non-empty input always yields at least one
        /// group.
        /// </summary>
        private static List<List<CurveItem>> GroupByXGap(List<CurveItem> items, double gap)
        {
            var sorted = items.OrderBy(x => x.Box.Min.X).ToList();
            if (sorted.Count == 0)
                return new List<List<CurveItem>>();

            var result = new List<List<CurveItem>>();
            var current = new List<CurveItem> { sorted[0] };
            double currentMaxX = sorted[0].Box.Max.X;

            for (int i = 1; i < sorted.Count; i++)
            {
                var item = sorted[i];
                if (item.Box.Min.X <= currentMaxX + gap)
                {
                    current.Add(item);
                    // The running edge only grows, so a short item inside a wide one cannot shrink
                    // the group's reach.
                    if (item.Box.Max.X > currentMaxX)
                        currentMaxX = item.Box.Max.X;
                }
                else
                {
                    result.Add(current);
                    current = new List<CurveItem> { item };
                    currentMaxX = item.Box.Max.X;
                }
            }
            result.Add(current);
            return result;
        }

        /// <summary>
        /// Invalid boxes are skipped, and the first valid box seeds the union. If no box is valid,
        /// BoundingBox.Empty comes back, so callers check IsValid.
        /// </summary>
        private static BoundingBox UnionBoxes(IEnumerable<BoundingBox> boxes)
        {
            var union = BoundingBox.Empty;
            foreach (var b in boxes)
            {
                if (!b.IsValid) continue;
                if (!union.IsValid) union = b;
                else union.Union(b);
            }
            return union;
        }

        /// <summary>
        /// A blank name falls back to the default layer name. An existing layer found by full path
        /// is reused; otherwise a new red layer is added and its index returned.
        /// </summary>
        private static int EnsureLayer(RhinoDoc doc, string layerName)
        {
            if (string.IsNullOrWhiteSpace(layerName)) layerName = "高度文字";
            int i = doc.Layers.FindByFullPath(layerName, -1);
            if (i >= 0) return i;

            return doc.Layers.AddPath(layerName, Color.Red);
        }

        /// <summary>
        /// A non-positive height becomes 16. The text is centred in both directions on a world-XY
        /// plane through the point, so the point marks the label's centre.
        /// </summary>
        private static Guid AddOneText(RhinoDoc doc, string text, Point3d point, double textHeight, ObjectAttributes attr)
        {
            if (textHeight <= 0) textHeight = 16.0;
            var plane = Plane.WorldXY;
            plane.Origin = point;

            var te = new TextEntity();
            te.Plane = plane;
            te.PlainText = text ?? "";
            te.TextHeight = textHeight;
            te.Justification = TextJustification.Middle | TextJustification.Center;
            return doc.Objects.AddText(te, attr);
        }

        private static string FormatLength(RhinoDoc doc, double value)
        {
            // Rounds to three decimals, trims trailing zeros and appends the model unit name.
            return Math.Round(value, 3).ToString("0.###") + " " + doc.ModelUnitSystem;
        }
    }

    /// <summary>
    /// Pairs a picked curve with its bounding box and a copy of its attributes. Attr is null when
    /// the object could not be read.
    /// </summary>
    public class CurveItem
    {
        public Curve Curve { get; set; }
        public BoundingBox Box { get; set; }
        public ObjectAttributes Attr { get; set; }
    }

    /// <summary>
    /// Holds the command's options, stored as one value per line in a file under the user profile.
    /// </summary>
    public class FastGroupByXGapSettings
    {
        private static readonly string SettingsPath = AcuteIni.FromUserProfile(".rhino_fast_group_by_x_gap_settings.txt");

        public double GapMm { get; set; } = 90.0;
        public double CostPerMeter { get; set; } = 0.0;
        public double AddHeight { get; set; } = 20.0;
        public double TextHeight { get; set; } = 16.0;
        public string LayerName { get; set; } = "高度文字";
        public string TotalPrefix { get; set; } = "总数=";
        public string LabelPrefix { get; set; } = "";
        // 标注算完之后把组重排复制到下面
        public bool CopyDown { get; set; } = true;
        public double CopyDist { get; set; } = 6000.0;
        // 重排顺序：0 从高到低、1 从低到高、2 保持原顺序
        public int SortOrder { get; set; } = 0;
        public double ArrangeGap { get; set; } = 300.0;
        // 结果额外写一份 txt（并自动打开记事本）
        public bool ExportTxt { get; set; } = true;

        /// <summary>
        /// Reads values by fixed line position in the same order Save writes them. Missing or
        /// unparsable lines keep their defaults. The text height must be positive, and a blank
        /// layer name keeps the default. Any I/O error returns the defaults.
        /// </summary>
        public static FastGroupByXGapSettings Load()
        {
            var s = new FastGroupByXGapSettings();
            try
            {
                if (!File.Exists(SettingsPath)) return s;
                var lines = File.ReadAllLines(SettingsPath);
                double val;
                if (lines.Length >= 1 && double.TryParse(lines[0], out val)) s.GapMm = val;
                if (lines.Length >= 2 && double.TryParse(lines[1], out val)) s.AddHeight = val;
                if (lines.Length >= 3 && double.TryParse(lines[2], out val) && val > 0) s.TextHeight = val;
                if (lines.Length >= 4 && double.TryParse(lines[3], out val)) s.CostPerMeter = val;
                if (lines.Length >= 5 && !string.IsNullOrWhiteSpace(lines[4])) s.LayerName = lines[4];
                if (lines.Length >= 6) s.TotalPrefix = lines[5] ?? "";
                if (lines.Length >= 7) s.LabelPrefix = lines[6] ?? "";
                bool bv;
                if (lines.Length >= 8 && bool.TryParse(lines[7], out bv)) s.CopyDown = bv;
                double dv;
                if (lines.Length >= 9 && double.TryParse(lines[8], out dv)) s.CopyDist = dv;
                int iv;
                if (lines.Length >= 10 && int.TryParse(lines[9], out iv)) s.SortOrder = iv;
                if (lines.Length >= 11 && double.TryParse(lines[10], out dv)) s.ArrangeGap = dv;
                if (lines.Length >= 12 && bool.TryParse(lines[11], out bv)) s.ExportTxt = bv;
            }
            catch { }
            return s;
        }

        /// <summary>
        /// The line order must match Load. Values are written and parsed with the current culture,
        /// and write errors are ignored.
        /// </summary>
        public void Save()
        {
            try
            {
                File.WriteAllLines(SettingsPath, new[]
                {
                    GapMm.ToString(),
                    AddHeight.ToString(),
                    TextHeight.ToString(),
                    CostPerMeter.ToString(),
                    LayerName ?? "高度文字",
                    TotalPrefix ?? "总数=",
                    LabelPrefix ?? "",
                    CopyDown.ToString(),
                    CopyDist.ToString(),
                    SortOrder.ToString(),
                    ArrangeGap.ToString(),
                    ExportTxt.ToString()
                });
            }
            catch { }
        }
    }
}
