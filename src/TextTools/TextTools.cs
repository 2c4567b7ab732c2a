/*
 * Places text in the active Rhino document through native dialogs, then turns each placed text
 * into curves. TextToolsRunner.Run first checks that TextToolsNative loads. It then loops on a hub
 * dialog: mode 0 runs serial placement, mode 2 runs quick text, and any other value ends the loop.
 * Each mode's dialog edits a TextSerialIO record, which TextToolsSettings and QuickTextSettings
 * load from and save to separate plain-text files in the user profile, one field per line. Placed
 * text is exploded into joined curves, grouped when there is more than one curve, and the original
 * text is deleted. NextSerial advances the trailing number between placements.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Acute.Cmd._AcuteIni;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.TextTools
{
    #region 工具集设置（递增/文字共用，落 AcuteIni）

    /// <summary>
    /// Stores the serial-mode fields as six lines in order: start text, font, layer, height, color,
    /// step. Load always returns a fully filled record, so callers never see a missing field.
    /// </summary>
    public static class TextToolsSettings
    {
        private static readonly string Path_ = AcuteIni.FromUserProfile(".rhino_texttools_settings.txt");

        /// <summary>
        /// Starts from defaults and overrides a field only when its line exists and is non-empty or
        /// parses. A short, blank or unreadable file therefore yields defaults for the missing
        /// fields, and an IO exception keeps whatever was already filled.
        /// </summary>
        public static TextToolsNative.TextSerialIO Load(RhinoDoc doc)
        {
            var io = new TextToolsNative.TextSerialIO
            {
                startText = "A-01",
                fontName = "Microsoft YaHei",
                layerName = doc != null && doc.Layers.CurrentLayer != null ? doc.Layers.CurrentLayer.FullPath : "Default",
                height = 10.0,
                color = 0u, // AARRGGBB，全透明=跟物件
                step = 1,
            };
            try
            {
                if (File.Exists(Path_))
                {
                    var s = File.ReadAllLines(Path_);
                    if (s.Length > 0 && s[0].Length > 0) io.startText = s[0];
                    if (s.Length > 1 && s[1].Length > 0) io.fontName = s[1];
                    if (s.Length > 2 && s[2].Length > 0) io.layerName = s[2];
                    // double.TryParse uses the current culture, the same culture ToString uses in
                    // Save; a value that fails to parse keeps 10.0.
                    if (s.Length > 3 && double.TryParse(s[3], out double h)) io.height = h;
                    if (s.Length > 4 && uint.TryParse(s[4], out uint c)) io.color = c;
                    if (s.Length > 5 && int.TryParse(s[5], out int st)) io.step = st;
                }
            }
            catch { }
            return io;
        }

        /// <summary>
        /// Writes all six lines every time, writing null strings as empty lines so that Load falls
        /// back to defaults for them; write failures are ignored.
        /// </summary>
        public static void Save(TextToolsNative.TextSerialIO io)
        {
            try
            {
                File.WriteAllLines(Path_, new[]
                {
                    io.startText ?? "", io.fontName ?? "", io.layerName ?? "",
                    io.height.ToString(), io.color.ToString(), io.step.ToString()
                });
            }
            catch { }
        }
    }

    public static class QuickTextSettings
    {
        private static readonly string Path_ = AcuteIni.FromUserProfile(".rhino_quicktext_settings.txt");

        public static TextToolsNative.TextSerialIO Load(RhinoDoc doc)
        {
            var io = new TextToolsNative.TextSerialIO
            {
                startText = "A-01",
                fontName = "SLF-RHN Architect",          // 图纸常用字体
                layerName = doc != null && doc.Layers.CurrentLayer != null ? doc.Layers.CurrentLayer.FullPath : "Default",
                height = 10.0,
                color = 0u,
                step = 1,
                numbering = 0,   // 默认关：真标注不该顺手自增
                toCurves = 1,    // 默认开：落字就是转曲后的填充曲，文件拿走不缺字体
            };
            try
            {
                if (File.Exists(Path_))
                {
                    var s = File.ReadAllLines(Path_);
                    if (s.Length > 0 && s[0].Length > 0) io.startText = s[0];
                    if (s.Length > 1 && s[1].Length > 0) io.fontName = s[1];
                    if (s.Length > 2 && s[2].Length > 0) io.layerName = s[2];
                    if (s.Length > 3 && double.TryParse(s[3], out double h)) io.height = h;
                    // The same out variable n is reused for both flags; a non-numeric line keeps
                    // the default, which is numbering off and curves on.
                    if (s.Length > 4 && int.TryParse(s[4], out int n)) io.numbering = n;
                    if (s.Length > 5 && int.TryParse(s[5], out n)) io.toCurves = n;
                }
            }
            catch { }
            return io;
        }

        public static void Save(TextToolsNative.TextSerialIO io)
        {
            try
            {
                File.WriteAllLines(Path_, new[]
                {
                    io.startText ?? "", io.fontName ?? "", io.layerName ?? "",
                    io.height.ToString(), io.numbering.ToString(), io.toCurves.ToString()
                });
            }
            catch { }
        }
    }

    #endregion

    #region 入口（托盘调这个）

    public static class TextToolsRunner
    {
        /// <summary>跑一次文字处理（递增生成 / 快速文字）。从托盘菜单调。</summary>
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }

            // Stops before any dialog opens when the native side reports it cannot load, and shows
            // its error text.
            if (!TextToolsNative.EnsureLoaded(out var err))
            {
                Dialogs.ShowMessage(err, "文字处理");
                return;
            }

            // Serial settings are read once, and the same io is passed by ref to every serial
            // dialog in the loop, so edits survive mode switches within one run.
            var io = TextToolsSettings.Load(doc);
            while (true)  // 工具框「换模式」切回来用
            {
                int mode;
                try { mode = TextToolsNative.ShowTextToolsHub(); }
                catch (Exception ex) { Dialogs.ShowMessage("调用工具框异常：" + ex.Message, "文字处理"); break; }
                if (mode != 0 && mode != 2)   // 0 = 递增生成，2 = 快速文字
                    break;                                       // 取消/关闭 = 真结束

                // 让 C# 把图层栈拍平成完整路径递给 C++（C++ 是独立模型，访问
                // ActiveDoc 的图层会让 Rhino 宿主崩）。
                var layerTsv = string.Join("\t", doc.Layers
                    .Where(l => l != null && !l.IsDeleted)
                    .Select(l => l.FullPath)
                    .Where(n => !string.IsNullOrEmpty(n)));
                // Serial dialog results: 1 saves and returns to the hub, 0 saves and places, and
                // any other value returns to the hub without saving.
                if (mode == 0)
                {
                    int r;
                    try { r = TextToolsNative.ShowTextSerialDialog(ref io, layerTsv); }
                    catch (Exception ex) { Dialogs.ShowMessage("调用参数窗异常：" + ex.Message, "文字处理"); break; }
                    if (r == 1) { TextToolsSettings.Save(io); continue; }   // 换模式
                    if (r != 0) continue;
                    TextToolsSettings.Save(io);
                    PlaceSerial(doc, io);
                }
                else  // 快速文字
                {
                    // Quick settings are reloaded from file on every pass, so the dialog opens on
                    // the last saved quick text, including a number advanced by the previous
                    // placement.
                    var io2 = QuickTextSettings.Load(doc);
                    var before = io2.startText;  // 顺序编号关着时，文字框里没被改动，别把输入框清空
                    int r2;
                    try { r2 = TextToolsNative.ShowQuickTextDialog(ref io2, layerTsv); }
                    catch (Exception ex) { Dialogs.ShowMessage("调用快速文字异常：" + ex.Message, "文字处理"); break; }
                    if (r2 == 1)
                    {
                        // On a mode switch, a blank text is replaced by the text the dialog opened
                        // with, so the saved start text is never wiped.
                        if (string.IsNullOrWhiteSpace(io2.startText)) io2.startText = before;
                        QuickTextSettings.Save(io2);
                        continue;  // 换模式
                    }
                    if (r2 != 0) continue;
                    // Saving after placement stores the start text that PlaceQuick advanced
                    // through ref when numbering is on.
                    PlaceQuick(doc, ref io2);
                    QuickTextSettings.Save(io2);
                }
            }
        }

        // ---------- 递增：逐个放置 ----------
        private static void PlaceSerial(RhinoDoc doc, TextToolsNative.TextSerialIO io)
        {
            // Every object placed in one run shares this single attribute set: the resolved layer,
            // with color taken from that layer.
            int layerIndex = EnsureLayer(doc, io.layerName);
            var attr = doc.CreateDefaultAttributes();
            attr.LayerIndex = layerIndex;
            attr.ColorSource = ObjectColorSource.ColorFromLayer;

            string cur = io.startText;
            int placed = 0;
            // One undo record spans every placement in the run, so a single undo removes them all;
            // a record id of 0 means none was opened, and End is skipped.
            var undoRecord = doc.BeginUndoRecord("递增生成文字");
            try
            {
                while (true)
                {
                    var gp = new GetPoint();
                    gp.SetCommandPrompt($"放置文字 [{cur}]（Esc/回车 结束）");
                    gp.AcceptNothing(true);  // 回车 = 结束
                    // Enter and Esc both leave the loop; cur then holds the next unplaced value,
                    // which the final message reports.
                    if (gp.Get() != GetResult.Point) break;

                    // The text lies in the active viewport's construction plane, with the plane's
                    // origin moved to the picked point.
                    var plane = doc.Views.ActiveView.ActiveViewport.ConstructionPlane();
                    plane.Origin = gp.Point();
                    var id = doc.Objects.AddText(cur, plane, io.height, io.fontName, false, false, attr);
                    if (id == Guid.Empty)
                    {
                        RhinoApp.WriteLine("文字创建失败，已停止。");
                        break;
                    }

                    // 把刚落下的那行文字直接打散成曲线
                    int curvesMade = 0;
                    var obj = doc.Objects.Find(id);
                    if (obj?.Geometry is TextEntity te)
                    {
                        Curve[] pieces = null;
                        // An exception from CreateCurves is treated the same as getting no curves.
                        try { pieces = te.CreateCurves(te.DimensionStyle, false, 0.0, 0.0); }
                        catch { pieces = null; }
                        if (pieces != null && pieces.Length > 0)
                        {
                            var joined = Curve.JoinCurves(pieces, doc.ModelAbsoluteTolerance);
                            // When joining returns null, the unjoined pieces are added instead.
                            if (joined == null) joined = pieces;
                            var made = new List<Guid>();
                            foreach (var c in joined)
                            {
                                if (c == null) continue;
                                var cid = doc.Objects.AddCurve(c, attr);
                                if (cid != Guid.Empty) { made.Add(cid); curvesMade++; }
                            }
                            if (made.Count > 1)
                            {
                                // 一行字 = 一个组
                                var gi = doc.Groups.Add("文字_" + cur);
                                if (gi < 0) gi = doc.Groups.Add();  // 同名组已有：另开一个无名组
                                if (gi >= 0) doc.Groups.AddToGroup(gi, made);
                            }
                            doc.Objects.Delete(id, true);  // 转完删掉原文本
                        }
                    }
                    if (curvesMade == 0)
                        RhinoApp.WriteLine($"「{cur}」转曲线失败，已保留为文字物件。");

                    placed++;
                    doc.Views.Redraw();
                    // The next value is computed even when conversion failed, so numbering
                    // advances once per placement; for example, "A-01" with step 1 becomes "A-02".
                    cur = NextSerial(cur, io.step);
                }
            }
            finally
            {
                if (undoRecord != 0) doc.EndUndoRecord(undoRecord);
                doc.Views.Redraw();
            }
            RhinoApp.WriteLine($"递增生成：共放置 {placed} 个文字，下一个为 {cur}。");
        }

        // ---------- 快速文字 ----------
        private static void PlaceQuick(RhinoDoc doc, ref TextToolsNative.TextSerialIO io)
        {
            var text = io.startText;
            // An empty start text cancels before any layer is created or any undo record is
            // opened.
            if (string.IsNullOrEmpty(text))
            {
                RhinoApp.WriteLine("文字为空，已取消。");
                return;
            }

            int layerIndex = EnsureLayer(doc, io.layerName);
            var attr = doc.CreateDefaultAttributes();
            attr.LayerIndex = layerIndex;
            attr.ColorSource = ObjectColorSource.ColorFromLayer;

            var undoRecord = doc.BeginUndoRecord("快速文字");
            try
            {
                var gp = new GetPoint();
                gp.SetCommandPrompt($"放置文字 [{text}]（点一下放置）");
                // A single pick is taken; any result other than a point cancels, and the finally
                // block still closes the undo record.
                if (gp.Get() != GetResult.Point)
                {
                    RhinoApp.WriteLine("已取消。");
                    return;
                }

                var plane = doc.Views.ActiveView.ActiveViewport.ConstructionPlane();
                plane.Origin = gp.Point();
                var id = doc.Objects.AddText(text, plane, io.height, io.fontName, false, false, attr);
                if (id == Guid.Empty)
                {
                    RhinoApp.WriteLine("文字创建失败。");
                    return;
                }

                // Conversion runs only when toCurves is on; a count of zero curves triggers the
                // message that the text was kept.
                if (io.toCurves != 0 && TextToCurves(doc, id, text, attr) == 0)
                    RhinoApp.WriteLine($"「{text}」转曲线失败，已保留为文字物件。");

                // The number advances into io.startText through the ref parameter so Run can save
                // it; a step of 0 is treated as 1.
                if (io.numbering != 0)
                    io.startText = NextSerial(text, io.step != 0 ? io.step : 1);

                doc.Views.Redraw();
                if (io.numbering != 0)
                    RhinoApp.WriteLine($"已放置「{text}」，下一个为 {io.startText}。");
                else
                    RhinoApp.WriteLine($"已放置「{text}」。");
            }
            finally
            {
                if (undoRecord != 0) doc.EndUndoRecord(undoRecord);
                doc.Views.Redraw();
            }
        }

        /// <summary>把已放置的文字物件打散成曲线，多于一条时按 tag 成组，再删掉原文字。
        /// 返回加进文档的曲线数。</summary>
        private static int TextToCurves(RhinoDoc doc, Guid textId, string groupTag, ObjectAttributes attr)
        {
            // Returns 0 without touching the document when the id no longer resolves to a text
            // entity.
            var obj = doc.Objects.Find(textId);
            if (!(obj?.Geometry is TextEntity te) || te == null) return 0;

            Curve[] pieces = null;
            try { pieces = te.CreateCurves(te.DimensionStyle, false, 0.0, 0.0); }
            catch { pieces = null; }
            if (pieces == null || pieces.Length == 0) return 0;

            var joined = Curve.JoinCurves(pieces, doc.ModelAbsoluteTolerance);
            if (joined == null) joined = pieces;

            var made = new List<Guid>();
            foreach (var c in joined)
            {
                if (c == null) continue;
                var cid = doc.Objects.AddCurve(c, attr);
                if (cid != Guid.Empty) made.Add(cid);
            }
            // Only results with more than one curve are grouped, under a name built from the tag;
            // a single curve stays ungrouped.
            if (made.Count > 1)
            {
                int gi = doc.Groups.Add("文字_" + groupTag);
                if (gi < 0) gi = doc.Groups.Add();
                if (gi >= 0) doc.Groups.AddToGroup(gi, made);
            }
            doc.Objects.Delete(textId, true);
            // Returns the count of curves actually added, which PlaceQuick treats as a failure
            // when it is zero.
            return made.Count;
        }

        /// <summary>顺序编号：把字符串末尾的数字加 step，保留位宽。
        /// 例 "A-026" + 1 → "A-027"；"3001" + 5 → "3006"；"AB" → 原样。</summary>
        public static string NextSerial(string s, int step)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(s)) return s;

            // 末尾数字段
            int len = s.Length;
            // Scans back past trailing non-digits to find where the last digit run ends, then back
            // to where it starts. For example, "Z12a" gives start 1, end 3 and numStr "12", so
            // step 1 returns "Z13a".
            int end = len;
            while (end > 0 && !char.IsDigit(s[end - 1])) end--;
            // A string with no digits at all is returned unchanged.
            if (end == 0) return s;
            int start = end;
            while (start > 0 && char.IsDigit(s[start - 1])) start--;

            string numStr = s.Substring(start, end - start);
            // A digit run too long for a long fails to parse, and the string is returned
            // unchanged.
            if (!long.TryParse(numStr, out long num)) return s;

            num += step;
            string numOut = num.ToString();
            // Padding keeps the original width: "007" plus 1 gives "8", padded to "008". A carry
            // past the width widens the number instead: "A-99" plus 1 gives "A-100".
            if (numOut.Length < numStr.Length) numOut = numOut.PadLeft(numStr.Length, '0');
            return s.Substring(0, start) + numOut + s.Substring(end);
        }

        private static int EnsureLayer(RhinoDoc doc, string name)
        {
            // An empty name falls back to the current layer.
            if (string.IsNullOrEmpty(name)) return doc.Layers.CurrentLayerIndex;

            // 图层名是完整路径，先按完整路径找，找不到再新建。
            int idx = doc.Layers.FindByFullPath(name, -1);
            // The name is looked up as a full layer path, which is the form Run sends to the
            // dialogs.
            if (idx >= 0) return idx;

            // A missing layer is created in black; if creation fails, the current layer is used so
            // that placement still goes ahead.
            idx = doc.Layers.Add(name, Color.Black);
            if (idx < 0) return doc.Layers.CurrentLayerIndex;
            return idx;
        }
    }

    #endregion
}
