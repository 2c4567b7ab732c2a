/*
 * Runs the edit commands (quick edits, gap spacing, arranging, same-shape selection, length
 * filters, moving coincident or short overlapping lines, small holes and joining close ends) on
 * geometry typed into a new document. Tools read saved settings from files, so each test deletes
 * them with Fresh or writes them first to fix its options. Answers go to the prompts in order,
 * with objects picked by serial number, and Host.Actions supplies panel choices before a run.
 * Checks compare rounded spans, lengths, selection state and layer paths through the helpers.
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
    /// <summary>The edit group: quick edits, spacing, arranging, selections and layer moves.</summary>
    public class EditTests
    {
        readonly ITestOutputHelper _out;
        public EditTests(ITestOutputHelper o) { _out = o; }

        string Run(string name, Action entry, params string[] answers) => Host.Tool(_out, name, entry, answers);
        /// <summary>
        /// Curves in document order, which tests index as creation order.
        /// </summary>
        static Curve[] Curves(RhinoDoc d) => d.Objects.Select(o => o.Geometry).OfType<Curve>().ToArray();
        /// <summary>
        /// The bounding-box extent along X, or along Y when x is false, rounded to 6 places so
        /// exact tuples can be compared.
        /// </summary>
        static (double, double) Span(GeometryBase g, bool x = true)
        {
            var b = g.GetBoundingBox(true);
            return x ? (Math.Round(b.Min.X, 6), Math.Round(b.Max.X, 6)) : (Math.Round(b.Min.Y, 6), Math.Round(b.Max.Y, 6));
        }
        /// <summary>
        /// Every selected object must be a curve, or the cast throws.
        /// </summary>
        static double[] SelectedLengths(RhinoDoc d) =>
            d.Objects.Where(o => o.IsSelected(false)).Select(o => Math.Round(((Curve)o.Geometry).GetLength(), 3)).OrderBy(x => x).ToArray();
        /// <summary>Forgets a tool's saved settings, so its defaults apply.</summary>
        static void Fresh(string path) => System.IO.File.Delete(path);
        static string Home(string file) => AcuteIni.FromUserProfile(file);
        static string LayerOf(RhinoDoc d, Rhino.DocObjects.RhinoObject o) => d.Layers.FindIndex(o.Attributes.LayerIndex).FullPath;
        /// <summary>The lengths of the curves whose layer path ends with the name.</summary>
        static double[] LengthsOn(RhinoDoc d, string layerEnd) => d.Objects.Where(o => LayerOf(d, o).EndsWith(layerEnd))
            .Select(o => Math.Round(((Curve)o.Geometry).GetLength(), 3)).OrderBy(x => x).ToArray();

        [Fact]
        public void QuickOps_LengthThenExtendAndZeroRefused()
        {
            var doc = Host.NewDoc();
            Host.Type("_Line 0,0 100,0");
            // L150 sets the picked line to 0..150, and E10 then lengthens each end by 10 to
            // -10..160. L0 is refused with a message, and the empty answer leaves the tool.
            var o = Run("QuickOps", Acute.Cmd.QuickOps.Entry.Run, "L150", "1", "E10", "L0", "");
            Assert.Equal((-10.0, 160.0), Span(Curves(doc).Single()));   // 0..150, then 10 more at each end
            Assert.Contains("长度：数值要大于 0", o);
        }

        [Fact]
        public void QuickOps_DiameterThenSizeAndMoveOfARectangle()
        {
            var doc = Host.NewDoc();
            Host.Type("_Circle 0,0 10"); Host.Type("_Rectangle 100,0 200,50");
            // D40 sets the circle's diameter to 40, so its length becomes 40π.
            Run("QuickOps", Acute.Cmd.QuickOps.Entry.Run, "D40", "1", "");
            Host.Type("_SelNone");
            Run("QuickOps", Acute.Cmd.QuickOps.Entry.Run, "WH300*200", "2", "M50", "150,500", "");
            var c = Curves(doc);
            Assert.Equal(40 * Math.PI, c[0].GetLength(), 6);
            // 300 × 200 about the centre 150,25, then 50 toward the picked side (+Y)
            Assert.Equal(((0.0, 300.0), (-25.0, 175.0)), (Span(c[1]), Span(c[1], false)));
        }

        [Fact]
        public void QuickOps_TypedEntriesAreParsedAndChecked()
        {
            var k = Acute.Cmd.QuickOps.QuickOpsCore.DefaultLetters();
            string Say(string typed)
            {
                var op = Acute.Cmd.QuickOps.QuickOpsCore.Parse(typed, k, out var v1, out var v2);
                // Formats the result as "operation:error message", or as "operation:v1/v2" when
                // the check passes. An absent second value shows as NaN.
                return op + ":" + (Acute.Cmd.QuickOps.QuickOpsCore.Check(op, v1, v2) ?? v1 + "/" + v2);
            }
            Assert.Equal("Extend:-10/NaN", Say("e-10"));                      // letters in any case; negative lengthening shortens
            Assert.Equal("GapX:0/NaN", Say("GX0"));                           // the gap letter followed by X; 0 = touching
            Assert.Equal("Offset:250/3", Say("Q250x3"));
            Assert.Equal("Size:改宽高要两个数, 用 * 隔开", Say("WH300"));
            Assert.Equal("Length:长度只要一个数", Say("L250*3"));
            Assert.Equal("Divide:等分要 2 以上的整数", Say("N2.5"));
            Assert.Equal("Rotate:数值不能是 0", Say("T0"));
            // A chain of axis letters yields one value per axis, in X, Y, Z order.
            var axes = Acute.Cmd.QuickOps.QuickOpsCore.ParseAxes("X2000Y1000Z200", k);
            Assert.Equal(new[] { 2000.0, 1000, 200 }, new[] { axes[0], axes[1], axes[2] });
            Assert.Null(Acute.Cmd.QuickOps.QuickOpsCore.ParseAxes("X10X20", k));   // one axis twice is no chain
        }

        [Fact]
        public void QuickOps_ALetterMovedTakesEffectAtOnceAndClashesAreRefused()
        {
            var doc = Host.NewDoc();
            var saved = AcuteIni.PathOf("RhinoQuickOps.txt");
            try
            {
                Fresh(saved);
                Host.Type("_Line 0,0 100,0");
                // "L=E" is refused because E is already taken, "L=F" is accepted, and F150 then
                // sets the line's length to 150 in the same run.
                var o = Run("QuickOps", Acute.Cmd.QuickOps.Entry.Run, "字母设置", "L=E", "L=F", "", "F150", "1", "");
                Assert.Contains("字母「E」用了两次", o);
                Assert.Equal(150, Curves(doc).Single().GetLength(), 6);
                // In a new run the old letter L is no longer recognised, because the moved letter
                // was saved.
                Assert.Contains("认不出「L20」", Run("QuickOps", Acute.Cmd.QuickOps.Entry.Run, "L20", ""));   // kept for the next run
            }
            finally { Fresh(saved); }
        }

        [Fact]
        public void GapDistribute_ThreePiecesGap5AlongX()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 20,10"); Host.Type("_Rectangle 50,0 60,10"); Host.Type("_Rectangle 100,0 130,10");
            Run("GapDistribute", Acute.Cmd.GapDistribute.Entry.Run, "5", "all", "");
            // The first piece stays at 0..20, and each following piece starts 5 after the previous
            // one ends: widths 10 and 30 land at 25..35 and 40..70.
            Assert.Equal(new[] { (0.0, 20.0), (25.0, 35.0), (40.0, 70.0) }, Curves(doc).Select(c => Span(c)).OrderBy(s => s.Item1));
            Host.Type("_SelNone");
            // Picking a single piece is refused, because at least two are needed.
            Assert.Contains("至少要两件", Run("GapDistribute", Acute.Cmd.GapDistribute.Entry.Run, "5", "1", ""));
        }

        [Fact]
        public void GapDistribute_AlongYFromTheLowest()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,100 10,120"); Host.Type("_Rectangle 50,0 60,10"); Host.Type("_Rectangle 0,300 10,310");
            Run("GapDistribute", Acute.Cmd.GapDistribute.Entry.Run, "Y", "5", "all", "");
            // Pieces are taken from the lowest: 0..10 stays, the 20-tall piece goes to 15..35 and
            // the 10-tall one to 40..50. X is unchanged.
            Assert.Equal(new[] { (0.0, 10.0), (15.0, 35.0), (40.0, 50.0) }, Curves(doc).Select(c => Span(c, false)).OrderBy(s => s.Item1));
        }

        [Fact]
        public void SmartArrange_PanelArrangesAlongXWithSpacing10()
        {
            var doc = Host.NewDoc();
            Fresh(Acute.Cmd.SmartArrange.BatchArrangeOps.ConfigPath);   // spacing 10
            Host.Type("_Rectangle 0,0 20,10"); Host.Type("_Rectangle 100,0 110,10"); Host.Type("_Rectangle 200,5 230,10");
            Host.Actions("1");
            Run("SmartArrange", Acute.Cmd.SmartArrange.Entry.Run, "all", "");
            // With the default spacing of 10 the widths 20, 10 and 30 land at 0..20, 30..40 and
            // 50..80. The third piece's different Y does not affect the X layout.
            Assert.Equal(new[] { (0.0, 20.0), (30.0, 40.0), (50.0, 80.0) }, Curves(doc).Select(c => Span(c)).OrderBy(s => s.Item1));
        }

        [Fact]
        public void SelectSame_QuickFindsTurnedAndOtherLayerCopiesNotACircle()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 20,10"); Host.Type("_Rectangle 100,0 120,10"); Host.Type("_Rectangle 200,0 210,20");
            Host.Type("_Layer B"); Host.Type("_Rectangle 300,0 320,10"); Host.Type("_Circle 400,0 10"); Host.Type("_Rectangle 500,0 530,10");
            Host.Type("_SelNone");
            Fresh(AcuteIni.PathOf("RhinoSelectSame.txt"));
            Host.Actions("2");
            Run("SelectSame", Acute.Cmd.SelectSame.Entry.Run, "1", "");
            var sel = doc.Objects.Where(o => o.IsSelected(false)).Select(o => Math.Round(o.Geometry.GetBoundingBox(true).Min.X)).OrderBy(x => x);
            // With object 1 as the reference, the turned 10 × 20 and the copy on layer B are
            // selected. The circle (Min.X 390) and the 30 × 10 at 500 are not.
            Assert.Equal(new[] { 0.0, 100, 200, 300 }, sel);
        }

        [Fact]
        public void SelectSame_TickedLayerLeavesTheOtherLayersCopyOut()
        {
            var doc = Host.NewDoc();
            // tolerance, then scope, %, group, append, shape, size, length, area, radius, closed, layer, … , any direction
            System.IO.File.WriteAllLines(AcuteIni.PathOf("RhinoSelectSame.txt"), "0.1 0 0 0 0 1 0 0 0 0 0 1 0 0 0 0 0 0 0 0 0 1".Split(' '));
            Host.Type("_Rectangle 0,0 20,10"); Host.Type("_Rectangle 200,0 210,20"); Host.Type("_Layer B"); Host.Type("_Rectangle 300,0 320,10");
            Host.Type("_SelNone");
            Host.Actions("1");
            Run("SelectSame", Acute.Cmd.SelectSame.Entry.Run, "1", "");
            // With the layer ticked, only the Default copies are selected, including the turned
            // one; the B copy at 300 is left out.
            Assert.Equal(new[] { 0.0, 200 }, doc.Objects.Where(o => o.IsSelected(false)).Select(o => o.Geometry.GetBoundingBox(true).Min.X));
        }

        [Fact]
        public void FilterSelectedCurvesByLength_Keeps100WithinTolerance()
        {
            var doc = Host.NewDoc();
            // Target length 100, tolerance 0.01.
            System.IO.File.WriteAllLines(Home(".rhino_filter_selected_curves_by_length.txt"), new[] { "100", "0.01" });
            // The circle's radius 50/π gives a circumference of 100. The "R" format types the
            // radius without losing digits.
            Host.Type("_Line 0,10 100,10"); Host.Type("_Line 0,20 100.005,20"); Host.Type("_Circle 0,0 " + (50 / Math.PI).ToString("R"));
            Host.Type("_Line 0,30 100.02,30"); Host.Type("_Line 0,40 50,40");
            Run("FilterSelectedCurvesByLength", Acute.Cmd.FilterSelectedCurvesByLength.Entry.Run, "all", "");
            // 100, 100.005 and the circle fall within 0.01. 100.02 and 50 do not.
            Assert.Equal(new[] { 100.0, 100, 100.005 }, SelectedLengths(doc));
        }

        [Fact]
        public void FindCoincidentLinesToLayer_DuplicatesMoveTheRestStay()
        {
            var doc = Host.NewDoc();
            Fresh(Home(".rhino_find_coincident_lines_settings.txt"));
            Host.Type("_Line 0,0 100,0"); Host.Type("_Line 100,0 0,0"); Host.Type("_Line 0,0 100,0"); Host.Type("_Line 0,0 60,0"); Host.Type("_Line 0,10 40,10");
            Run("FindCoincidentLinesToLayer", Acute.Cmd.FindCoincidentLinesToLayer.Entry.Run, "all", "");
            // The three 0..100 lines coincide, including the reversed one, and all move. The
            // partial 0..60 line and the separate 40 line stay.
            Assert.Equal(new[] { 100.0, 100, 100 }, LengthsOn(doc, "重合线"));
            // Lines are moved to the layer, not deleted, so there are still five objects.
            Assert.Equal(5, doc.Objects.Count());
            // Lines that coincide within the tolerance are found even when their directions differ slightly.
            Host.NewDoc();
            Host.Type("_Line 0,0 100,0"); Host.Type("_Line 0,0 100,0.0005");
            Run("FindCoincidentLinesToLayer", Acute.Cmd.FindCoincidentLinesToLayer.Entry.Run, "all", "");
            // An end point 0.0005 off still counts as coinciding under the default tolerance.
            Assert.Equal(2, LengthsOn(doc, "重合线").Length);
        }

        [Fact]
        public void FindCoincidentLinesToLayer_ExtraOnlyLeavesOneOfEachSet()
        {
            var doc = Host.NewDoc();
            System.IO.File.WriteAllLines(Home(".rhino_find_coincident_lines_settings.txt"), new[] { "重合线", "0.001", "1" });   // move mode 1: the extras only
            Host.Type("_Line 0,0 100,0"); Host.Type("_Line 100,0 0,0"); Host.Type("_Line 0,0 100,0"); Host.Type("_Line 0,10 40,10"); Host.Type("_Line 0,10 40,10");
            Run("FindCoincidentLinesToLayer", Acute.Cmd.FindCoincidentLinesToLayer.Entry.Run, "all", "");
            // In mode 1, each set keeps one member on its layer: two of the three 100s and one of
            // the two 40s move.
            Assert.Equal(new[] { 40.0, 100, 100 }, LengthsOn(doc, "重合线"));
            Assert.Equal(new[] { 40.0, 100 }, LengthsOn(doc, "Default"));
        }

        [Fact]
        public void FindShortOverlappingLines_CoveredShortLinesMove()
        {
            var doc = Host.NewDoc();
            Fresh(Home(".rhino_find_short_overlapping_lines_settings.txt"));
            Host.Type("_Line 0,0 100,0"); Host.Type("_Line 20,0 50,0"); Host.Type("_Line 90,0 120,0"); Host.Type("_Line 0,10 30,10");
            Run("FindShortOverlappingLines", Acute.Cmd.FindShortOverlappingLines.Entry.Run, "all", "");
            // Only 20..50 lies wholly on the 0..100 line and moves. 90..120 overhangs its end and
            // 0,10..30,10 is off it, so both stay.
            Assert.Equal(new[] { 30.0 }, LengthsOn(doc, "短重叠线"));
            // Moved, not deleted: all four objects remain.
            Assert.Equal(4, doc.Objects.Count());
        }

        [Fact]
        public void FindShortOverlappingLines_EqualAndSlantedLinesStay()
        {
            var doc = Host.NewDoc();
            Fresh(Home(".rhino_find_short_overlapping_lines_settings.txt"));
            Host.Type("_Line 0,0 100,0"); Host.Type("_Line 0,0 100,0"); Host.Type("_Line 10,0 60,1"); Host.Type("_Line 20,0 60,0");
            Run("FindShortOverlappingLines", Acute.Cmd.FindShortOverlappingLines.Entry.Run, "all", "");
            // Equal lines do not count as shorter, and the line tilted to 60,1 is off the long
            // line, so only 20..60 moves.
            Assert.Equal(new[] { 40.0 }, LengthsOn(doc, "短重叠线"));
        }

        [Fact]
        public void InnerHoleLayer_HolesUnderTheSizeMoveOutlineAndBigHoleStay()
        {
            var doc = Host.NewDoc();
            Fresh(AcuteIni.PathOf("RhinoInnerHoleLayer.txt"));
            Host.Type("_Rectangle 0,0 200,100"); Host.Type("_Rectangle 10,10 30,30"); Host.Type("_Rectangle 50,10 110,70"); Host.Type("_Circle 150,50 5");
            // "40*-1" is refused with a message and asked again; "40*40" is then used.
            var o = Run("InnerHoleLayer", Acute.Cmd.InnerHoleLayer.Entry.Run, "all", "40*-1", "40*40");
            Assert.Contains("尺寸看不懂", o);
            // The r5 circle (10π) and the 20 × 20 hole (perimeter 80) move. The 60 × 60 hole is
            // over 40 and stays, and so does the outline.
            Assert.Equal(new[] { Math.Round(10 * Math.PI, 3), 80 }, LengthsOn(doc, "内孔"));
            Assert.Equal(4, doc.Objects.Count());
            // A saved nested layer path is made with its parent layer.
            System.IO.File.WriteAllLines(AcuteIni.PathOf("RhinoInnerHoleLayer.txt"), new[] { "layer=孔::小孔" });
            Host.NewDoc();
            Host.Type("_Rectangle 0,0 200,100"); Host.Type("_Rectangle 10,10 30,30");
            Run("InnerHoleLayer", Acute.Cmd.InnerHoleLayer.Entry.Run, "all", "40*40");
            int nested = doc.Layers.FindByFullPath("孔::小孔", -1);
            // The one small hole lands on the nested layer, which exists only if its parent was
            // made too.
            Assert.Single(doc.Objects, o => nested >= 0 && o.Attributes.LayerIndex == nested);
        }

        [Fact]
        public void InnerHoleLayer_TurnedLooseAndExactHolesFitALargerOneStays()
        {
            var doc = Host.NewDoc();
            Fresh(AcuteIni.PathOf("RhinoInnerHoleLayer.txt"));
            Host.Type("_Rectangle 0,0 500,400");
            Host.Type("_Rectangle 10,10 50,160");                                    // 40 × 150, upright
            Host.Type("_Line 200,10 260,10"); Host.Type("_Line 260,10 260,70"); Host.Type("_Line 260,70 200,70"); Host.Type("_Line 200,70 200,10");   // loose lines
            Host.Type("_Rectangle 300,10 400,170");                                  // exactly 100 × 160
            Host.Type("_Rectangle 100,200 201,301");                                 // 101 × 101: too wide either way
            Run("InnerHoleLayer", Acute.Cmd.InnerHoleLayer.Entry.Run, "all", "160*100");
            // Within 160 × 100 in either direction: the 40 × 150 fits turned (perimeter 380), each
            // loose side of the 60 × 60 moves (60 each), and the exact 100 × 160 fits (520). The
            // 101 × 101 exceeds 100 both ways and stays, and so does the outline.
            Assert.Equal(new[] { 60.0, 60, 60, 60, 380, 520 }, LengthsOn(doc, "内孔"));
        }

        [Fact]
        public void ConnectClosest_FourLinesWithGapsJoinIntoOneClosedCurve()
        {
            var doc = Host.NewDoc();
            Fresh(AcuteIni.PathOf("RhinoConnectClosestConfig.txt"));
            Host.Type("_Line 0,0 99,0"); Host.Type("_Line 100,1 100,49"); Host.Type("_Line 99,50 1,50"); Host.Type("_Line 0,49 0,1");
            Host.Actions("0");
            Run("ConnectClosest", Acute.Cmd.ConnectClosest.Entry.Run, "all", "");
            // Each corner gap is about 1.4, so all four lines join into one closed curve.
            Assert.True(Curves(doc).Single().IsClosed);
            // The joined curve keeps its first line's layer, and a curve that joins nothing stays as it was.
            Host.NewDoc();
            Host.Type("_Layer Parts"); Host.Type("_Line 0,0 99,0"); Host.Type("_Line 100,1 100,49"); Host.Type("_Circle 300,0 5");
            var circle = doc.Objects.Last().Id;
            Host.Type("_Layer Default");
            Host.Actions("0");
            Run("ConnectClosest", Acute.Cmd.ConnectClosest.Entry.Run, "all", "");
            // Both remaining objects are on Parts: the joined curve takes its first line's layer
            // rather than the current Default, and the circle was drawn on Parts.
            Assert.Equal(new[] { "Parts", "Parts" }, doc.Objects.Select(o => LayerOf(doc, o)));
            Assert.Contains(circle, doc.Objects.Select(o => o.Id));
        }

        [Fact]
        public void ConnectClosest_EndsFartherThanTheLimitStayOpen()
        {
            var doc = Host.NewDoc();
            Fresh(AcuteIni.PathOf("RhinoConnectClosestConfig.txt"));   // limit 50
            Host.Type("_Line 0,0 10,0"); Host.Type("_Line 12,0 100,0"); Host.Type("_Line 160,0 170,0");
            Host.Actions("0");
            // The 2 gap joins 0..10 and 12..100 into one curve of length 100. That curve's ends (0
            // and 100) and 160..170's ends (160 and 170) have no partner within 50 (100 to 160 is
            // 60), which makes four.
            Assert.Contains("4 个端点没找到 50mm 内的配对", Run("ConnectClosest", Acute.Cmd.ConnectClosest.Entry.Run, "all", ""));
            Assert.Equal(new[] { 10.0, 100 }, Curves(doc).Select(c => Math.Round(c.GetLength(), 6)).OrderBy(x => x));
        }
    }
}
