/*
 * Runs the annotate commands (marks, part labels, arc helper lines, bend marks, dashed fills and
 * display attributes) against a new document in each test and checks what they leave behind. Each
 * test builds geometry with typed commands, sometimes writes or deletes a tool's saved settings
 * file first, then runs the tool through Run with its prompt answers in order. The answers pick
 * objects by runtime serial number, which follows creation order in a new document. The checks
 * read back text entities, curve end points and layer paths through the small static helpers.
 */
using System;
using System.Linq;
using Acute.Cmd._AcuteIni;
using Rhino;
using Rhino.Geometry;
using Xunit;
using Xunit.Abstractions;

namespace Acute.Tests
{
    /// <summary>The annotate group: marks, part labels, helper lines, fills and display.</summary>
    public class AnnotateTests
    {
        /// <summary>
        /// Output helper handed to Host.Tool on every run.
        /// </summary>
        readonly ITestOutputHelper _out;
        public AnnotateTests(ITestOutputHelper o) { _out = o; }

        /// <summary>
        /// Passes the name, the entry point and the prompt answers, in order, to Host.Tool with
        /// this test's output helper, and returns the tool's printed output for Assert.Contains
        /// checks.
        /// </summary>
        string Run(string name, Action entry, params string[] answers) => Host.Tool(_out, name, entry, answers);
        /// <summary>SmartMarkOrtho with its default settings (the mark text is the length, then the unit).</summary>
        string MarkOrtho(params string[] answers)
        {
            // Removing the saved settings file makes every call start from the defaults, so an
            // earlier test's mode cannot leak in. File.Delete is a no-op when the file is absent.
            System.IO.File.Delete(AcuteIni.PathOf("RhinoSmartMarkOrthoSettings.txt", null, null));
            return Run("SmartMarkOrtho", Acute.Cmd.SmartMarkOrtho.Entry.Run, answers);
        }
        /// <summary>
        /// Plain text of every text entity, in document order.
        /// </summary>
        static string[] Texts(RhinoDoc d) => d.Objects.Select(o => o.Geometry).OfType<TextEntity>().Select(t => t.PlainText).ToArray();

        [Fact]
        public void DeleteSelectedAnnotations_OnlyThePickedTextGoes()
        {
            var doc = Host.NewDoc();
            Host.Type("_Text 0,0 5 A"); Host.Type("_Text 0,20 5 B"); Host.Type("_Line 0,40 10,40");
            // Picking only object 3, the line, is refused with the tool's message, and nothing is
            // deleted.
            Assert.Contains("所选对象中没有标注", Run("DeleteSelectedAnnotations", Acute.Cmd.DeleteSelectedAnnotations.Entry.Run, "3", ""));
            // Clears any selection left by the first run, so the second run's pick is exactly
            // objects 1 and 3.
            Host.Type("_SelNone");
            Run("DeleteSelectedAnnotations", Acute.Cmd.DeleteSelectedAnnotations.Entry.Run, "1,3", "");
            // Of text A and the line, only the text goes; text B and the line stay, so two objects
            // remain.
            Assert.Equal(new[] { "B" }, Texts(doc));
            Assert.Equal(2, doc.Objects.Count());
        }

        [Fact]
        public void DeleteSelectedAnnotations_PickedMarkTextTakesTheWholeMark()
        {
            var doc = Host.NewDoc();
            Host.Type("_Line 0,40 10,40");
            // The line at y 40 is unrelated to the mark and must survive. The mark spans 0,0 to
            // 100,0 and is placed at 50,-10, and "!" ends the tool.
            MarkOrtho("0,0", "100,0", "50,-10", "!");
            var text = doc.Objects.Single(o => o.Geometry is TextEntity);
            Host.Type("_SelNone");
            Run("DeleteSelectedAnnotations", Acute.Cmd.DeleteSelectedAnnotations.Entry.Run, "" + text.RuntimeSerialNumber, "");
            // Deleting by the text's serial number removes every part of the mark, so only the
            // unrelated line remains.
            Assert.Single(doc.Objects);   // lines and arrows of the mark go with its text
        }

        [Theory]
        [InlineData(null, "100")]
        [InlineData("Aligned", "104")]
        public void SmartMarkOrtho_OrthoAndAlignedLengths(string mode, string text)
        {
            var doc = Host.NewDoc();
            // A null mode is dropped, so the default ortho run gets no mode answer. For 0,0 to
            // 100,30, ortho gives the X span, 100. Aligned gives the true length, √(100² + 30²) ≈
            // 104.4, shown as "104".
            MarkOrtho(new[] { mode, "0,0", "100,30", "50,-10", "!" }.Where(a => a != null).ToArray());
            var t = doc.Objects.Select(o => o.Geometry).OfType<TextEntity>().Single();
            Assert.Equal(text, t.PlainText.Split(' ')[0]);   // then the unit
            // The mark text lies flat in the world XY plane.
            Assert.Equal(Vector3d.ZAxis, t.Plane.ZAxis);
        }

        /// <summary>
        /// Each label's first line, tagged with its origin X rounded to 3 places and sorted, so
        /// "编号：1@50" means label 1 sits at x 50, the centre of the 0..100 rectangle.
        /// </summary>
        static string[] Labels(RhinoDoc d) => d.Objects.Select(o => o.Geometry).OfType<TextEntity>()
            .Select(t => t.PlainText.Split('\n')[0] + "@" + Math.Round(t.Plane.Origin.X, 3)).OrderBy(x => x).ToArray();

        [Fact]
        public void SmartMarkOrtho_SteepSpanMarksItsHeight()
        {
            var doc = Host.NewDoc();
            // The span is 30 wide and 100 tall, and the mark placed to its left at -10,50 shows
            // the height, 100.
            MarkOrtho("0,0", "30,100", "-10,50", "!");
            Assert.Equal("100", Texts(doc).Single().Split(' ')[0]);
        }

        [Fact]
        public void PartInfo_NumbersEachPartAndASecondRunReplaces()
        {
            var doc = Host.NewDoc();
            // Deleting the saved config restarts numbering from its default.
            System.IO.File.Delete(AcuteIni.PathOf("RhinoPartInfoConfig.txt"));
            Host.Type("_Rectangle 0,0 100,50"); Host.Type("_Rectangle 200,0 300,50");
            Host.Actions("0");
            Run("PartInfo", Acute.Cmd.PartInfo.Entry.Run, "1,2", "");
            // Labels sit at x 50 and 250, the horizontal centres of the two rectangles.
            Assert.Equal(new[] { "编号：1@50", "编号：2@250" }, Labels(doc));   // under each part, by rows
            Host.Actions("0");
            Host.Type("_SelNone");
            Run("PartInfo", Acute.Cmd.PartInfo.Entry.Run, "1,2", "");
            // Labels still returns exactly two entries, so the first run's labels were replaced
            // rather than kept, while the counter carried on from 2 to 3 and 4.
            Assert.Equal(new[] { "编号：3@50", "编号：4@250" }, Labels(doc));   // the numbers go on; the old labels are gone
        }

        /// <summary>
        /// Curves whose layer full path equals the name exactly; a nested layer with the same last
        /// name does not match.
        /// </summary>
        static Curve[] On(RhinoDoc d, string layer) => d.Objects.Where(o => d.Layers.FindIndex(o.Attributes.LayerIndex).FullPath == layer)
            .Select(o => o.Geometry).OfType<Curve>().ToArray();
        /// <summary>
        /// Rounding to 6 places in the invariant culture turns floating noise such as 9.9999999
        /// into "10" and keeps the comma as the only separator.
        /// </summary>
        static string P(Point3d p) => FormattableString.Invariant($"{Math.Round(p.X, 6)},{Math.Round(p.Y, 6)}");

        [Fact]
        public void Yuanhuhuaxian_RoundedRectangleGetsLinesFromArcEndsToCentres()
        {
            var doc = Host.NewDoc();
            System.IO.File.Delete(AcuteIni.FromUserProfile(".rhino_arc_helper_settings.txt"));
            // A 100 × 50 outline with r10 corners: four straight sides stopping 10 short of each
            // corner.
            Host.Type("_Line 10,0 90,0"); Host.Type("_Line 100,10 100,40"); Host.Type("_Line 90,50 10,50"); Host.Type("_Line 0,40 0,10");
            // Each arc is given as centre, start, end. The first has its centre at 90,10 and joins
            // the bottom side to the right side.
            Host.Type("_Arc 90,10 90,0 100,10"); Host.Type("_Arc 90,40 100,40 90,50"); Host.Type("_Arc 10,40 10,50 0,40"); Host.Type("_Arc 10,10 0,10 10,0");
            Run("yuanhuhuaxian", Acute.Cmd.yuanhuhuaxian.Entry.Run);
            var lines = On(doc, "10mm_Lines");
            // Two lines per arc, one from each arc end, makes 4 × 2 = 8. Each is as long as the
            // radius, 10, and all of them end at the four arc centres.
            Assert.Equal(8, lines.Length);
            Assert.All(lines, c => Assert.Equal(10, c.GetLength(), 6));
            Assert.Equal(new[] { "10,10", "10,40", "90,10", "90,40" }, lines.Select(c => P(c.PointAtEnd)).Distinct().OrderBy(x => x));
        }

        [Fact]
        public void Yuanhuhuaxian_ConcaveCornerLinesPointIntoThePart()
        {
            var doc = Host.NewDoc();
            System.IO.File.Delete(AcuteIni.FromUserProfile(".rhino_arc_helper_settings.txt"));
            // The polyline leaves a gap between 50,50 and 60,40, which the r10 arc centred at
            // 60,50 closes as a rounded inner corner.
            Host.Type("_Polyline 50,50 50,100 0,100 0,0 100,0 100,40 60,40 ");   // an L whose inner corner is rounded r10
            Host.Type("_Arc 60,50 50,50 60,40");
            Run("yuanhuhuaxian", Acute.Cmd.yuanhuhuaxian.Entry.Run);
            // At a concave corner the lines run from each arc end 10 away from the centre instead
            // of toward it: 50,50 goes to 40,50, and 60,40 goes to 60,30.
            Assert.Equal(new[] { "40,50", "60,30" }, On(doc, "10mm_Lines").Select(c => P(c.PointAtEnd)).OrderBy(x => x));   // away from the centre 60,50
        }

        [Fact]
        public void Zehwanxiandabiao_BendLinesGetEndMarksShortAndOtherLayersStay()
        {
            var doc = Host.NewDoc();
            // the bend layer as saved from the dialog: offset 0, marks 3, lines from 10, originals deleted
            System.IO.File.WriteAllLines(AcuteIni.FromUserProfile(".rhino_eeg_001_settings.txt"), new[] { "折弯", "0", "3", "10", "False", "", "True" });
            // The 5-long line on the bend layer is shorter than the 10 threshold, so it is
            // ignored.
            Host.Type("_Layer 折弯"); Host.Type("_Line 0,0 100,0"); Host.Type("_Line 0,10 5,10");
            Host.Type("_Layer Default"); Host.Type("_Line 0,20 100,20");
            var o = Run("zehwanxiandabiao", Acute.Cmd.zehwanxiandabiao.Entry.Run, "all");
            Assert.Contains("忽略了 1 条过短线段", o);
            // The 100-long line is replaced by 3-long marks at each end, 0..3 and 97..100, because
            // originals are deleted. The short line is left as it was.
            Assert.Equal(new[] { "0,0-3,0", "0,10-5,10", "97,0-100,0" }, On(doc, "折弯").Select(c => P(c.PointAtStart) + "-" + P(c.PointAtEnd)).OrderBy(x => x));
            // The line on Default is untouched, because only the bend layer is processed.
            Assert.Single(On(doc, "Default"));
        }

        [Fact]
        public void Zehwanxiandabiao_OffsetMarksGoToTheOutputLayer()
        {
            var doc = Host.NewDoc();
            // offset 2, marks 3, lines from 10, output layer MARK, originals kept
            System.IO.File.WriteAllLines(AcuteIni.FromUserProfile(".rhino_eeg_001_settings.txt"), new[] { "折弯", "2", "3", "10", "True", "MARK", "False" });
            Host.Type("_Layer 折弯"); Host.Type("_Line 0,0 100,0");
            Run("zehwanxiandabiao", Acute.Cmd.zehwanxiandabiao.Entry.Run, "all");
            // An offset of 2 moves each 3-long mark in from its end: 2..5 and 95..98.
            Assert.Equal(new[] { "2,0-5,0", "95,0-98,0" }, On(doc, "MARK").Select(c => P(c.PointAtStart) + "-" + P(c.PointAtEnd)).OrderBy(x => x));
            // With originals kept, the source line stays on the bend layer.
            Assert.Single(On(doc, "折弯"));
        }

        [Fact]
        public void BetweenLinesDashedFill_TwoStaggeredDashRowsBetweenTheLines()
        {
            var doc = Host.NewDoc();
            System.IO.File.Delete(AcuteIni.PathOf("RhinoBetweenLinesDashedFillSettings.txt", null, null));
            // The second line runs backwards, 30,5 to 0,5. The dash rows still come out left to
            // right, as the expected starts show.
            Host.Type("_Line 0,0 30,0"); Host.Type("_Line 30,5 0,5");
            Run("BetweenLinesDashedFill", Acute.Cmd.BetweenLinesDashedFill.Entry.Run, "1,2", "");
            // dash 10, gap 5; the first row starts half a period on, so its dashes face the other's gaps
            Assert.Equal(new[] { "0,2-2.5,2", "7.5,2-17.5,2", "22.5,2-30,2", "0,4-10,4", "15,4-25,4" },
                On(doc, "Default").Skip(2).Select(c => P(c.PointAtStart) + "-" + P(c.PointAtEnd)));
        }

        [Fact]
        public void Xianshixuxin_SurfacesAndColouredObjectsFollowTheLayerOnce()
        {
            var doc = Host.NewDoc();
            // Loading the plug-in makes the typed AcuteColor command available.
            PlugInOnce.Load();
            Host.Type("_Box 0,0 10,10 5"); Host.Type("_Rectangle 20,0 30,10"); Host.Type("_Line 40,0 50,0");
            // Gives object 2, the rectangle, its own colour, so the box and the rectangle both
            // differ from their layer, while the line already follows it.
            Host.Type("AcuteColor 255,0,0 2");
            // Two objects change, the box and the coloured rectangle.
            Assert.Contains("已更新 2 个对象", Run("xianshixuxin", Acute.Cmd.xianshixuxin.Entry.Run));
            var a = doc.Objects.Select(o => o.Attributes).ToArray();
            // The box, created first, has its wire density set to -1.
            Assert.Equal(-1, a[0].WireDensity);
            Assert.All(a, x => Assert.Equal(Rhino.DocObjects.ObjectColorSource.ColorFromLayer, x.ColorSource));
            // A second run finds nothing left to change.
            Assert.Contains("无需更新", Run("xianshixuxin", Acute.Cmd.xianshixuxin.Entry.Run));
        }

        [Fact]
        public void PartInfo_PartsAreNumberedRowByRowFromTheTop()
        {
            var doc = Host.NewDoc();
            System.IO.File.Delete(AcuteIni.PathOf("RhinoPartInfoConfig.txt"));
            // Created in the order bottom-left, bottom-right, top-right, top-left, so numbering
            // cannot simply follow creation order.
            Host.Type("_Rectangle 0,0 100,50"); Host.Type("_Rectangle 200,0 300,50"); Host.Type("_Rectangle 200,200 300,250"); Host.Type("_Rectangle 0,200 100,250");
            Host.Actions("0");
            Run("PartInfo", Acute.Cmd.PartInfo.Entry.Run, "1,2,3,4", "");
            // Sorts labels top row first (descending rounded Y), then left to right. The expected
            // order 1..4 therefore means top-left 1, top-right 2, bottom-left 3 and bottom-right
            // 4.
            var byPlace = doc.Objects.Select(o => o.Geometry).OfType<TextEntity>().OrderBy(t => -Math.Round(t.Plane.Origin.Y)).ThenBy(t => t.Plane.Origin.X);
            Assert.Equal(new[] { "编号：1", "编号：2", "编号：3", "编号：4" }, byPlace.Select(t => t.PlainText.Split('\n')[0]));
        }

        [Fact]
        public void PartInfo_NumbersGoOnKeepingWidthAndLetters()
        {
            string Inc(string s, long d) => Acute.Cmd.PartInfo.PartInfoEngine.Increment(s, d);
            // Only the last run of digits changes: in "J1-1" the final 1 becomes 5 and "J1-" is
            // kept.
            Assert.Equal("J1-5", Inc("J1-1", 4));   // the last run of digits
            // The width of the digit run is kept with leading zeros: 007 + 5 gives 012.
            Assert.Equal("J012", Inc("J007", 5));
            // A carry past the width adds a digit: 99 + 1 gives 100.
            Assert.Equal("100", Inc("99", 1));
            // A step below zero stops at 0.
            Assert.Equal("0", Inc("3", -5));
            // Text with no digits is returned unchanged.
            Assert.Equal("无", Inc("无", 2));
        }
    }
}
