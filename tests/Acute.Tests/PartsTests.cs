/*
 * Exercises the parts commands through Host.Tool with scripted prompt answers: grouping parts by
 * the closed frames around them, height labels per X-gap cluster, part size lists, summed box
 * areas, the jigsaw cut and tube nesting. Helpers build scenes, read back texts and group
 * membership, and point the document's path at an empty temp folder so written reports can be
 * found. Settings files are deleted or written before a run, so values from an earlier session
 * cannot change the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Acute.Cmd._AcuteIni;
using Rhino;
using Rhino.Geometry;
using Xunit;
using Xunit.Abstractions;

namespace Acute.Tests
{
    /// <summary>The parts group: grouping by frames, size lists, areas, jigsaw and tube cutting.</summary>
    public class PartsTests
    {
        readonly ITestOutputHelper _out;
        public PartsTests(ITestOutputHelper o) { _out = o; }

        string Run(string name, Action entry, params string[] answers) => Host.Tool(_out, name, entry, answers);

        /// <summary>
        /// Plain text of every text object, in document order.
        /// </summary>
        static string[] Texts(RhinoDoc d) => d.Objects.Select(o => o.Geometry).OfType<TextEntity>().Select(t => t.PlainText).ToArray();
        /// <summary>An empty folder in the temp folder, which the model's file is given to (as a save would).</summary>
        static string SavedIn(RhinoDoc d, string dir)
        {
            dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), dir);
            // Any folder left by an earlier run is removed first, so an old report cannot satisfy
            // the asserts; only Path is set and nothing is written here.
            if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
            System.IO.Directory.CreateDirectory(dir);
            d.Path = System.IO.Path.Combine(dir, "parts.3dm");
            return dir;
        }
        /// <summary>Two frames on layer 裁剪线 with parts inside; a line crossing the first frame and a stray circle.</summary>
        static RhinoDoc FramesScene()
        {
            var doc = Host.NewDoc();
            // The objects end up in this order: frame 1, frame 2, the circle and short line in
            // frame 1, the circle in frame 2, the line crossing frame 1 and the stray circle; the
            // group strings in the tests index this order.
            Host.Type("_Layer 裁剪线"); Host.Type("_Rectangle 0,0 100,100"); Host.Type("_Rectangle 200,0 300,100");
            Host.Type("_Layer Default"); Host.Type("_Circle 50,50 10"); Host.Type("_Line 10,10 20,20"); Host.Type("_Circle 250,50 10");
            Host.Type("_Line 90,50 150,50"); Host.Type("_Circle 500,500 5");
            return doc;
        }
        /// <summary>Each object's group as a letter in order of first use, "-" for none.</summary>
        static string Groups(RhinoDoc d)
        {
            // Group indices are turned into letters by order of first appearance, so the string
            // does not depend on which index numbers the document hands out.
            var seen = new List<int>();
            return string.Concat(d.Objects.Select(o =>
            {
                var g = o.Attributes.GetGroupList();
                // Only the first group of each object is read.
                if (g == null || g.Length == 0) return '-';
                if (!seen.Contains(g[0])) seen.Add(g[0]);
                return (char)('A' + seen.IndexOf(g[0]));
            }));
        }

        [Fact]
        public void SmartGroup_EachFrameGroupsWhatLiesInside()
        {
            var doc = FramesScene();
            Run("SmartGroup", Acute.Cmd.SmartGroup.Entry.Run, "all");
            // Frame 1 with its circle and short line is A, and frame 2 with its circle is B; the
            // line crossing frame 1 and the far circle stay ungrouped.
            Assert.Equal("ABAAB--", Groups(doc));
        }

        [Fact]
        public void SmartGroup_TheLargerFrameTakesANestedFrameWithItsParts()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 300,300"); Host.Type("_Rectangle 50,50 150,150"); Host.Type("_Circle 100,100 10"); Host.Type("_Line 200,200 250,250");
            Run("SmartGroup", Acute.Cmd.SmartGroup.Entry.Run, "all");
            // The inner frame and its circle lie inside the outer frame, so they join the outer
            // frame's group along with the line, giving one group for all four.
            Assert.Equal("AAAA", Groups(doc));
        }

        [Fact]
        public void SmartGroupCurves_EachFrameGroupsWhatLiesInside()
        {
            var doc = FramesScene();
            Run("SmartGroupCurves", Acute.Cmd.SmartGroupCurves.Entry.Run, "all");
            Assert.Equal("ABAAB--", Groups(doc));
        }

        [Fact]
        public void SmartGroupByLayer_FramesFromTheLayerOnlyAndNoneWithoutIt()
        {
            var doc = FramesScene();
            // Deleting the config makes the command start from its defaults; "0" is the panel
            // action it reads.
            System.IO.File.Delete(AcuteIni.PathOf("RhinoSmartGroupConfig.txt", null, null));
            Host.Actions("0");
            Run("SmartGroupByLayer", Acute.Cmd.SmartGroupByLayer.Entry.Run, "all");
            Assert.Equal("ABAAB--", Groups(doc));
            Host.NewDoc();
            // The layer 裁剪线 exists but is empty, and the closed circle sits on Default, so the
            // command must report that there is no frame.
            Host.Type("_Layer 裁剪线"); Host.Type("_Layer Default"); Host.Type("_Circle 0,0 50"); Host.Type("_Line 0,0 10,0");
            Host.Actions("0");
            // a closed curve on another layer is no frame here
            Assert.Contains("「裁剪线」图层上没有可用作外框的闭合曲线", Run("SmartGroupByLayer", Acute.Cmd.SmartGroupByLayer.Entry.Run, "all"));
        }

        [Fact]
        public void FastGroupByXGap_ThreeClustersLabelledCopiedAndWritten()
        {
            var doc = Host.NewDoc();
            System.IO.File.Delete(AcuteIni.FromUserProfile(".rhino_fast_group_by_x_gap_settings.txt"));
            // Clusters by X: 0–50 is 100 high; 500–550 is 200 high, with the line at 600 joining
            // it; 1000–1100 is 300 high. Each label adds 20, so 120 + 220 + 320 = 660.
            Host.Type("_Rectangle 0,0 50,100"); Host.Type("_Rectangle 500,0 550,200"); Host.Type("_Line 600,0 600,50"); Host.Type("_Rectangle 1000,0 1100,300");
            var dir = SavedIn(doc, "acute-xgap");
            Host.Actions("0");
            Run("FastGroupByXGap", Acute.Cmd.FastGroupByXGap.Entry.Run, "all");
            Assert.Equal(new[] { "100+20=120", "200+20=220", "300+20=320", "总数=660  成本=0" }, Texts(doc).Take(4));   // the line 50 off joins the second
            // copies 6000 down in a row, highest first
            var copies = doc.Objects.Where(o => o.Geometry is TextEntity t && t.Plane.Origin.Y < -5000 && !t.PlainText.StartsWith("总数"))
                .OrderBy(o => o.Geometry.GetBoundingBox(true).Min.X).Select(o => ((TextEntity)o.Geometry).PlainText);
            Assert.Equal(new[] { "320", "220", "120" }, copies.Select(t => t.Split('=')[1]));
            // The report is named after the model file parts.3dm and sits in the folder SavedIn
            // returned.
            var txt = System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "parts_高度统计.txt"));
            Assert.Contains("第 1 组\t300+20=320", txt); Assert.Contains("总数=660  成本=0", txt);
        }

        [Fact]
        public void FastGroupByXGap_DeleteTakesTheLabelsAway()
        {
            var doc = Host.NewDoc();
            System.IO.File.Delete(AcuteIni.FromUserProfile(".rhino_fast_group_by_x_gap_settings.txt"));
            Host.Type("_Rectangle 0,0 50,100"); Host.Type("_Text 0,-50 5 note");
            SavedIn(doc, "acute-xgap");
            Host.Actions("0");
            Run("FastGroupByXGap", Acute.Cmd.FastGroupByXGap.Entry.Run, "1");
            Assert.Equal(5, Texts(doc).Length);   // the note, the label, the total and their copies
            Host.Actions("2");
            Run("FastGroupByXGap", Acute.Cmd.FastGroupByXGap.Entry.Run);
            // Action 2 removes the labels, the total and their copies, but leaves the unrelated
            // note.
            Assert.Equal(new[] { "note" }, Texts(doc));
        }

        [Fact]
        public void PartSizeList_TitleAndRowsTurnedCopiesCountedTogether()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 700,121"); Host.Type("_Rectangle 800,0 921,700"); Host.Type("_Rectangle 0,200 800,500");
            Run("PartSizeList", Acute.Cmd.PartSizeList.Entry.Run, "all", "清单", "0,-100");
            // The rectangle at 800–921 by 0–700 is 121×700, the first part turned, so the two
            // count as one 700X121 row of 2; the 800X300 row comes first here.
            Assert.Equal("清单\r\n800X300  1件\r\n700X121  2件", Texts(doc).Single());
        }

        [Fact]
        public void PartSizeList_LooseLinesJoinIntoAPart()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 300,100");
            // These four lines close a 300×100 outline that is counted together with the drawn
            // rectangle.
            Host.Type("_Line 400,0 700,0"); Host.Type("_Line 700,0 700,100"); Host.Type("_Line 700,100 400,100"); Host.Type("_Line 400,100 400,0");
            Run("PartSizeList", Acute.Cmd.PartSizeList.Entry.Run, "all", "", "0,-100");
            Assert.Equal("300X100  2件", Texts(doc).Single());
        }

        [Fact]
        public void Mianjitongji_SumsTheAreasOfTwoBoxesInSquareMetres()
        {
            Host.NewDoc();
            Host.Type("_Box 0,0 1000,500 10"); Host.Type("_Box 2000,0 2100,100 100");
            var o = Run("mianjitongji", Acute.Cmd.mianjitongji.Entry.Run, "all", "");
            Assert.Contains("总面积为: 1.0900 平方米", o);   // 2 × (500000 + 10000 + 5000) + 6 × 10000 mm²
        }

        [Fact]
        public void PinTu_CutLinesInsideTheRectangleGroupedAndAnOpenOutlineRefused()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 400,300"); Host.Type("_Line 0,400 100,400");
            // The open line is picked with answer 2 and refused, because the outline must be
            // closed.
            Assert.Contains("拼图外框必须是闭合曲线", Run("PinTu", Acute.Cmd.PinTu.Entry.Run, "2"));
            Host.Type("_SelNone");
            // With the rectangle as outline, answer 20 is given, and the last prompt is accepted
            // with Enter.
            Run("PinTu", Acute.Cmd.PinTu.Entry.Run, "1", "20", "");
            var added = doc.Objects.Skip(2).ToArray();
            Assert.True(added.Length > 10, "" + added.Length);
            // The frame is widened by 0.01 so that cut lines lying on the outline still count as
            // inside.
            var frame = new BoundingBox(-0.01, -0.01, -0.01, 400.01, 300.01, 0.01);
            Assert.All(added.Select(o => o.Geometry.GetBoundingBox(true)), b => Assert.True(frame.Contains(b.Min) && frame.Contains(b.Max)));
            // All added pieces share a single group.
            Assert.Single(added.Select(o => o.Attributes.GetGroupList().Single()).Distinct());
        }

        [Fact]
        public void TubeNesting_LengthsPackedIntoBarsWithTheCutWidth()
        {
            var doc = Host.NewDoc();
            // The three lines are stock length, cut width, and the value the next test uses as a
            // tail limit.
            System.IO.File.WriteAllLines(AcuteIni.PathOf("RhinoTubeNesting.txt"), new[] { "1000", "5", "0" });   // stock 1000, cut 5
            Host.Type("_Line 0,0 700,0"); Host.Type("_Line 0,10 600,10"); Host.Type("_Line 0,20 400,20"); Host.Type("_Line 0,30 395,30"); Host.Type("_Line 0,40 1200,40");
            var o = Run("TubeNesting", Acute.Cmd.TubeNesting.Entry.Run, "all", "");
            Assert.Contains("用料 3 根", o);
            Assert.Contains("方案1 ×1: 600 + 395  余料 0", o);   // 600 + 5 + 395 fills a bar
            Assert.Contains("没排: 1200", o);
            // X extent of the curves on one sub-layer of 方通排版, rounded to 3 places and sorted.
            double[] Widths(string layer) => doc.Objects.Where(x => doc.Layers.FindIndex(x.Attributes.LayerIndex).FullPath == "方通排版::" + layer && x.Geometry is Curve)
                .Select(x => { var b = x.Geometry.GetBoundingBox(true); return Math.Round(b.Max.X - b.Min.X, 3); }).OrderBy(w => w).ToArray();
            Assert.Equal(new[] { 1000.0, 1000, 1000 }, Widths("原料"));
            Assert.Equal(new[] { 395.0, 400, 600, 700 }, Widths("零件"));
            // The bars are 700 alone (300 left), 600 + 5 + 395 (0 left) and 400 alone (600 left);
            // 700 + 5 + 400 would need 1105. The 1200 line is longer than the stock and is not
            // placed.
            Assert.Equal(new[] { 300.0, 600 }, Widths("余料"));
        }

        [Fact]
        public void TubeNesting_TailLimitShortensTheBarAndAlikeBarsMakeOnePattern()
        {
            Host.NewDoc();
            // 1000 minus the tail of 100 leaves 900 usable.
            System.IO.File.WriteAllLines(AcuteIni.PathOf("RhinoTubeNesting.txt"), new[] { "1000", "5", "100" });   // 900 usable
            Host.Type("_Line 0,0 500,0"); Host.Type("_Line 0,10 495,10"); Host.Type("_Line 0,20 500,20"); Host.Type("_Line 0,30 495,30");
            var o = Run("TubeNesting", Acute.Cmd.TubeNesting.Entry.Run, "all", "");
            Assert.Contains("用料 4 根", o);   // 500 + 5 + 495 would fill 1000, not 900
            // Four bars fall into two patterns of two alike bars each.
            Assert.Contains("方案1 ×2: 500", o); Assert.Contains("方案2 ×2: 495", o);
        }
    }
}
