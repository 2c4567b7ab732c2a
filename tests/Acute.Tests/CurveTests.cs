/*
 * Tests of the plug-in's curve commands. Each test starts a new document, draws its input with
 * typed Rhino commands, runs one command with a scripted list of answers to its prompts, and then
 * checks the document's curves, groups or marks. The command output is written to the test output
 * so that a failed assertion can be traced. Curves, OnLayer and OpenCheckKinds read results back
 * from the document. The gate test instead runs the plug-in's own compiled command classes to
 * check that each listed command refuses to run before activation.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Xunit;
using Xunit.Abstractions;

namespace Acute.Tests
{
    public class CurveTests
    {
        /// <summary>
        /// Receives each command's printed output so a failing run can be read from the test log.
        /// </summary>
        readonly ITestOutputHelper _out;
        public CurveTests(ITestOutputHelper o) { _out = o; }


        /// <summary>
        /// Curves of every object in the document, in the order the document enumerates them;
        /// several tests use Skip to step past the curves they drew themselves.
        /// </summary>
        static Curve[] Curves(RhinoDoc d) => d.Objects.Select(o => o.Geometry).OfType<Curve>().ToArray();

        [Fact]
        public void BreakAtIntersections_TwoCrossingLinesGiveFour()
        {
            var doc = Host.NewDoc();
            Host.Type("_Line 0,0 10,10"); Host.Type("_Line 0,10 10,0");
            Host.Behind("BreakAtIntersections", Acute.Cmd.BreakAtIntersections.Entry.Run);
            var o = Host.Type("BreakAtIntersections", "1,2", ""); _out.WriteLine(o);
            // The two diagonals of a 10 by 10 square cross at 5,5, so each of the four pieces runs
            // from a corner to the centre: √(5²+5²) = √50 long.
            var c = Curves(doc);
            Assert.Equal(4, c.Length);
            Assert.All(c, x => Assert.Equal(Math.Sqrt(50), x.GetLength(), 6));
        }

        [Fact]
        public void EveryCurveCommandTypedReachesTheGate()
        {
            var doc = Host.NewDoc();
            // Loads the plug-in before its command classes are registered below.
            PlugInOnce.Load();
            var names = new[] { "BreakAtIntersections", "BreakCurveAtPickedPoint", "ConnectClosestPoints", "ConnectEnhanced",
                "ExtendToLine", "FilletThroughPoint", "RoundCap", "RedrawArcCorner", "MakeDashedCurves", "MidCurveBetweenTwoCurves",
                "FindOpenCurveIn91", "CurveOpenCheck", "pianyi", "BatchOffset", "kaiyuankong", "xiugaikuangao", "bianzhi", "qunzi", "TrimOutline" };
            // The plug-in's own command classes, in place of any Host.Behind of other tests.
            foreach (var t in typeof(Acute.AcutePlugin).Assembly.GetTypes().Where(t => t.Namespace == "Acute.Compiled" && typeof(Rhino.Commands.Command).IsAssignableFrom(t)))
            {
                // Only classes in Acute.Compiled whose EnglishName is in the list are registered,
                // so commands outside the list are not affected.
                var c = (Rhino.Commands.Command)Activator.CreateInstance(t);
                if (names.Contains(c.EnglishName)) Rhino.Runtime.HostCommandLine.Register(c);
            }
            Host.Type("_Line 0,0 10,10");
            foreach (var n in names)
            {
                // Each command gets the answers "1", "", "" and must still cancel with the
                // activation message, so the gate is reached before any prompt is used.
                Assert.Equal(Rhino.Commands.Result.Cancel, PlugInOnce.Exec(n, out var output, "1", "", ""));
                Assert.Contains("Acute: 未激活，请输入激活码后使用。", output);
            }
            // The one line drawn above is still the only object, so no command added or removed
            // anything while gated.
            Assert.Single(doc.Objects);
        }

        /// <summary>
        /// Runs a command through Host.Tool with no first argument, feeding the answers in order.
        /// </summary>
        static string Run(string name, Action entry, params string[] answers) => Host.Tool(null, name, entry, answers);
        static Curve[] OnLayer(RhinoDoc d, string layer)
        {
            // The layer index looked up by full path; its curves are the marks a command placed on
            // it.
            int i = d.Layers.FindByFullPath(layer, -1);
            return d.Objects.Where(o => o.Attributes.LayerIndex == i).Select(o => o.Geometry).OfType<Curve>().ToArray();
        }

        [Fact]
        public void BreakCurveAtPickedPoint_SplitsALineInTwo()
        {
            var doc = Host.NewDoc();
            Host.Type("_Line 0,0 10,0");
            // The pick at 4,0.3 lies 0.3 off the line, yet the line is still split at x = 4,
            // giving pieces 4 and 6 long.
            var o = Run("BreakCurveAtPickedPoint", Acute.Cmd.BreakCurveAtPickedPoint.Entry.Run, "1", "4,0.3"); _out.WriteLine(o);
            Assert.Equal(new[] { 4.0, 6.0 }, Curves(doc).Select(c => Math.Round(c.GetLength(), 6)).OrderBy(x => x));
        }

        [Fact]
        public void ExtendToLine_LineReachesTheBoundary()
        {
            var doc = Host.NewDoc();
            Host.Type("_Line 20,-10 20,10"); Host.Type("_Line 0,0 10,0");
            var o = Run("ExtendToLine", Acute.Cmd.ExtendToLine.Entry.Run, "1", "2", "", ""); _out.WriteLine(o);
            // The horizontal line keeps its start at the origin and its end reaches the vertical
            // boundary at x = 20.
            Assert.Contains(Curves(doc), c => c.PointAtStart.DistanceTo(new Point3d(0, 0, 0)) < 1e-9 && c.PointAtEnd.DistanceTo(new Point3d(20, 0, 0)) < 1e-6);
        }

        [Fact]
        public void FilletThroughPoint_ArcThroughPointAndBothLinesTrimmed()
        {
            var doc = Host.NewDoc();
            Host.Type("_Line 0,0 100,0"); Host.Type("_Line 0,0 0,100");
            var o = Run("FilletThroughPoint", Acute.Cmd.FilletThroughPoint.Entry.Run, "1", "2", "5,5", "", ""); _out.WriteLine(o);
            var arc = Curves(doc).OfType<ArcCurve>().Single();
            // The arc is tangent to both axes, so its centre is at r,r, and its midpoint is to
            // pass through 5,5: (r−5)√2 = r gives r = 5/(1−√0.5) ≈ 17.07.
            double r = 5 / (1 - Math.Sqrt(0.5));
            Assert.Equal(r, arc.Radius, 6);
            // Each line is trimmed back to its tangent point at distance r from the corner,
            // leaving 100 − r ≈ 82.93 of the original 100.
            Assert.All(Curves(doc).Where(c => c.IsLinear()), c => Assert.Equal(100 - r, c.GetLength(), 6));
            Assert.Equal(3, Curves(doc).Length);
            Assert.Equal(new Point3d(5, 5, 0), arc.PointAt(arc.Domain.Mid), new Host.PointTol());
        }

        [Fact]
        public void Pianyi_OffsetsAClosedRectangleBy5()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 100,50");
            var o = Run("pianyi", Acute.Cmd.pianyi.Entry.Run, "1", "5"); _out.WriteLine(o);
            var box = Curves(doc).Single(c => c.IsClosed).GetBoundingBox(true);
            // An outward offset of 5 on the 100 by 50 rectangle moves its box from 0,0–100,50 to
            // −5,−5–105,55.
            Assert.Equal(new Point3d(-5, -5, 0), box.Min); Assert.Equal(new Point3d(105, 55, 0), box.Max);
            // An offset that fails leaves the picked curve in place.
            Host.NewDoc();
            Host.Type("_Rectangle 0,0 100,50");
            // An inward offset of 30 is more than half the height of 50, so it fails.
            Run("pianyi", Acute.Cmd.pianyi.Entry.Run, "1", "-30");
            // Perimeter of the untouched rectangle: 2 × (100 + 50) = 300.
            Assert.Equal(300, Curves(doc).Single().GetLength(), 6);
        }

        [Fact]
        public void TrimOutline_ThreeOverlappingRectanglesGiveOneOutline()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 100,50"); Host.Type("_Rectangle 50,20 150,80"); Host.Type("_Rectangle 120,-30 200,40");
            var o = Run("TrimOutline", Acute.Cmd.TrimOutline.Entry.Run, "1,2,3", "", "自动外轮廓", "", ""); _out.WriteLine(o);
            var c = Curves(doc);
            Assert.Single(c);
            // The areas are 5000 + 6000 + 5600; rectangles 1 and 2 overlap in 50 × 30 and
            // rectangles 2 and 3 in 30 × 20, while 1 and 3 never meet, so the single outline
            // encloses 14000.
            Assert.Equal(100 * 50 + 100 * 60 + 80 * 70 - 50 * 30 - 30 * 20, AreaMassProperties.Compute(c[0]).Area, 6);
        }

        [Fact]
        public void CurveOpenCheck_MarksTheGapOfAnOpenPolyline()
        {
            var doc = Host.NewDoc();
            // The polyline stops at 0,2 and leaves a gap of 2 to its start at 0,0, which the check
            // is expected to mark on the 开口检查 layer.
            Host.Type("_Polyline 0,0 100,0 100,50 0,50 0,2 ");
            var o = Run("CurveOpenCheck", Acute.Cmd.CurveOpenCheck.Entry.Run, "1", ""); _out.WriteLine(o);
            Assert.NotEmpty(OnLayer(doc, "开口检查"));
            // A short last segment does not make its end a T joint on its own polyline.
            Host.NewDoc();
            // Here the last segment runs only from 0,50 to 0,49; the marks must still be of the
            // gap kind only.
            Host.Type("_Polyline 0,0 100,0 100,50 0,50 0,49 ");
            Run("CurveOpenCheck", Acute.Cmd.CurveOpenCheck.Entry.Run, "1", "");
            Assert.Equal(new[] { "缺口" }, OpenCheckKinds(doc));
        }

        [Fact]
        public void ConnectClosestPoints_PairsEndsOfDifferentCurves()
        {
            var doc = Host.NewDoc();
            Host.Type("_Line 0,0 5,0"); Host.Type("_Line 6,0 20,0");
            var o = Run("ConnectClosestPoints", Acute.Cmd.ConnectClosestPoints.Entry.Run, "Mode=Pairwise", "1,2", "", ""); _out.WriteLine(o);
            // The curves after the two drawn lines are the connectors the command added.
            var added = Curves(doc).Skip(2).Select(c => (c.PointAtStart, c.PointAtEnd)).ToArray();
            // In Pairwise mode the two lines are joined end to end in two ways: 0,0 to 6,0 and 5,0
            // to 20,0.
            Assert.Equal(new[] { (new Point3d(0, 0, 0), new Point3d(6, 0, 0)), (new Point3d(5, 0, 0), new Point3d(20, 0, 0)) }, added);
        }

        [Fact]
        public void ConnectClosestPoints_LoneLineGetsNoDuplicate()
        {
            var doc = Host.NewDoc();
            Host.Type("_Line 0,0 5,0");
            var o = Run("ConnectClosestPoints", Acute.Cmd.ConnectClosestPoints.Entry.Run, "Mode=Pairwise", "1", "", ""); _out.WriteLine(o);
            // With one line there is no other curve to pair with, so nothing is added.
            Assert.Single(Curves(doc));
        }

        [Fact]
        public void ConnectEnhanced_TwoLinesExtendedToMeet()
        {
            var doc = Host.NewDoc();
            Host.Type("_Line 0,0 30,0"); Host.Type("_Line 20,5 20,30");
            var o = Run("ConnectEnhanced", Acute.Cmd.ConnectEnhanced.Entry.Run, "1,2"); _out.WriteLine(o);
            var c = Curves(doc);
            Assert.Equal(2, c.Length);
            // The vertical line is extended from y = 5 down to y = 0 (length 30), and the
            // horizontal line is cut at x = 20 (length 20).
            Assert.Equal(new[] { 20.0, 30.0 }, c.Select(x => Math.Round(x.GetLength(), 6)).OrderBy(x => x));
        }

        [Fact]
        public void RoundCap_HalfRoundOnTwoParallelLines()
        {
            var doc = Host.NewDoc();
            Host.Type("_Line 0,0 100,0"); Host.Type("_Line 0,20 100,20");
            var o = Run("RoundCap", Acute.Cmd.RoundCap.Entry.Run, "1", "2", "", ""); _out.WriteLine(o);
            var arc = Curves(doc).OfType<ArcCurve>().Single();
            Assert.Equal(10, arc.Radius, 6);
        }

        [Fact]
        public void RedrawArcCorner_PointRunCornerBecomesATangentArc()
        {
            var doc = Host.NewDoc();
            var pts = new System.Collections.Generic.List<string> { "0,0" };
            // Nine points on a circle of radius 10 centred at 50,10, from angle −π/2 to 0 in steps
            // of π/16: they run from 50,0 to 60,10, between the straight runs from 0,0 and to
            // 60,60.
            for (int i = 0; i <= 8; i++) { double a = -Math.PI / 2 + i * Math.PI / 16; pts.Add(FormattableString.Invariant($"{50 + 10 * Math.Cos(a)},{10 + 10 * Math.Sin(a)}")); }
            pts.Add("60,60");
            Host.Type("_Polyline " + string.Join(" ", pts) + " ");
            var o = Run("RedrawArcCorner", Acute.Cmd.RedrawArcCorner.Entry.Run, "1", "", "", ""); _out.WriteLine(o);
            // A PolyCurve result is broken into its segments so that an arc of radius 10, within
            // 0.05, can be found among them.
            Assert.Contains(Curves(doc).SelectMany(c => c is PolyCurve p ? p.Explode() : new[] { c }), c => c is ArcCurve a && Math.Abs(a.Radius - 10) < 0.05);
        }

        [Fact]
        public void MakeDashedCurves_LineCutIntoDashes()
        {
            var doc = Host.NewDoc();
            Host.Type("_Line 0,0 100,0");
            var o = Run("MakeDashedCurves", Acute.Cmd.MakeDashedCurves.Entry.Run, "SolidLength=8", "GapLength=2", "1", "", ""); _out.WriteLine(o);
            var c = Curves(doc);
            // Dashes of 8 with gaps of 2 give a period of 10, so the 100-long line yields 10
            // dashes of 8.
            Assert.Equal(10, c.Length);
            Assert.All(c, x => Assert.Equal(8, x.GetLength(), 6));
        }

        [Fact]
        public void MidCurveBetweenTwoCurves_MidlineOfTwoLines()
        {
            var doc = Host.NewDoc();
            Host.Type("_Line 0,0 100,0"); Host.Type("_Line 0,20 100,20");
            var o = Run("MidCurveBetweenTwoCurves", Acute.Cmd.MidCurveBetweenTwoCurves.Entry.Run, "1,2", "", ""); _out.WriteLine(o);
            var m = Curves(doc).Skip(2).Single();
            // Lines at y = 0 and y = 20 give a midline at y = 10 running the same 100 length.
            Assert.Equal(new Point3d(0, 10, 0), m.PointAtStart, new Host.PointTol()); Assert.Equal(new Point3d(100, 10, 0), m.PointAtEnd, new Host.PointTol());
        }

        [Fact]
        public void FindOpenCurveIn91_AddsTheOpenJoinedCurveOnly()
        {
            var doc = Host.NewDoc();
            Host.Type("_Line 0,0 10,0"); Host.Type("_Line 10,0 10,10"); Host.Type("_Rectangle 50,0 60,10");
            var o = Run("FindOpenCurveIn91", Acute.Cmd.FindOpenCurveIn91.Entry.Run, "all", "", ""); _out.WriteLine(o);
            // The two lines meet at 10,0 and form an open L 20 long; the closed rectangle adds
            // nothing, so exactly one curve follows the three drawn objects.
            var added = Curves(doc).Skip(3).Single();
            Assert.False(added.IsClosed); Assert.Equal(20, added.GetLength(), 6);
        }

        [Fact]
        public void BatchOffset_OffsetsTheLoopsOfABox()
        {
            var doc = Host.NewDoc();
            Host.Type("_Box 0,0 100,50 10");
            var o = Run("BatchOffset", Acute.Cmd.BatchOffset.Entry.Run, "5", "1", "", ""); _out.WriteLine(o);
            var c = Curves(doc);
            Assert.NotEmpty(c);
            // At least one result must have its box start at −5,−5,0, the 5 offset of the box's
            // 100 by 50 footprint.
            Assert.Contains(c, x => x.GetBoundingBox(true).Min.DistanceTo(new Point3d(-5, -5, 0)) < 1e-6);
        }

        [Fact]
        public void Kaiyuankong_HolesAndSlotsGroupedOnEachRun()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 200,100"); Host.Type("_Rectangle 300,0 500,100");
            var o = Run("kaiyuankong", Acute.Cmd.kaiyuankong.Entry.Run, "1", "10", "100,50", "5", "", "", ""); _out.WriteLine(o);
            Host.Type("_SelNone");
            o = Run("kaiyuankong", Acute.Cmd.kaiyuankong.Entry.Run, "2", "10", "400,50", "5", "", "", ""); _out.WriteLine(o);
            // The two runs, on two rectangles, must give four distinct group indices between them;
            // objects in no group add nothing through the empty array.
            Assert.Equal(4, doc.Objects.SelectMany(x => x.Attributes.GetGroupList() ?? new int[0]).Distinct().Count());
        }

        [Fact]
        public void Xiugaikuangao_WidthGrowsAboutTheCentre()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 200,100 300,150");
            // An upright outline has no height on the top plane: it stays as it was.
            doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(400, 0, 0), new Point3d(410, 0, 0), new Point3d(410, 0, 10), new Point3d(400, 0, 10), new Point3d(400, 0, 0) }));
            // The answer 10 widens the 100-wide rectangle about its centre at x = 250, from
            // 200–300 to 195–305, while its height of 50 is unchanged.
            var o = Run("xiugaikuangao", Acute.Cmd.xiugaikuangao.Entry.Run, "1,2", "", "10", ""); _out.WriteLine(o);
            var c = Curves(doc);
            Assert.Equal(2, c.Length);
            var b = c.Single(x => x.GetBoundingBox(true).Min.X < 300).GetBoundingBox(true);
            Assert.Equal(new Point3d(195, 100, 0), b.Min, new Host.PointTol()); Assert.Equal(new Point3d(305, 150, 0), b.Max, new Host.PointTol());
            // The upright outline in the XZ plane keeps its top corner at 410,0,10.
            Assert.Equal(new Point3d(410, 0, 10), c.Single(x => x.GetBoundingBox(true).Min.X >= 300).GetBoundingBox(true).Max, new Host.PointTol());
        }

        [Fact]
        public void Bianzhi_MergesSegmentsIntoOneLine()
        {
            var doc = Host.NewDoc();
            // The second segment rises only 0.001 over 7 units, so both are merged into one line
            // about 12 long.
            Host.Type("_Line 0,0 5,0"); Host.Type("_Line 5,0 12,0.001");
            var o = Run("bianzhi", Acute.Cmd.bianzhi.Entry.Run, "1,2", ""); _out.WriteLine(o);
            var c = Curves(doc).Single();
            Assert.Equal(new Point3d(0, 0, 0), c.PointAtStart, new Host.PointTol()); Assert.Equal(12, c.GetLength(), 3);
        }

        [Fact]
        public void Qunzi_GroupsCurvesByDistance()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 10,10"); Host.Type("_Rectangle 12,0 22,10"); Host.Type("_Rectangle 100,0 110,10");
            // With distance 5, the first two rectangles (2 apart) share one group and the third
            // (88 away) gets another.
            var o = Run("qunzi", Acute.Cmd.qunzi.Entry.Run, "all", "5", ""); _out.WriteLine(o);
            var g = doc.Objects.Select(x => x.Attributes.GetGroupList() ?? new int[0]).ToArray();
            Assert.Single(g[0]); Assert.Equal(g[0], g[1]);
            Assert.DoesNotContain(g[0][0], g[2]);
        }

        static string[] OpenCheckKinds(RhinoDoc d)
        {
            int i = d.Layers.FindByFullPath("开口检查", -1);
            // The kind of each mark is the second space-separated word of a text dot on the 开口检查
            // layer.
            return d.Objects.Where(o => o.Attributes.LayerIndex == i).Select(o => o.Geometry).OfType<TextDot>().Select(t => t.Text.Split(' ')[1]).ToArray();
        }

        [Theory]
        [InlineData("_Polyline 0,0 100,0 100,50 0,50 0,2 ", null, "缺口")]
        [InlineData("_Polyline 0,0 100,0 100,50 0,50 0,0 ", "_Line 50,0 50,30", "T接")]
        [InlineData("_Polyline 0,0 100,0 100,50 0,50 0,0 ", "_Line 20,0 60,0", "重叠")]
        public void CurveOpenCheck_NamesGapTJointAndOverlap(string first, string second, string kind)
        {
            var doc = Host.NewDoc();
            Host.Type(first); if (second != null) Host.Type(second);
            var o = Run("CurveOpenCheck", Acute.Cmd.CurveOpenCheck.Entry.Run, "all", ""); _out.WriteLine(o);
            Assert.Contains(kind, OpenCheckKinds(doc));
        }

        [Fact]
        public void CurveOpenCheck_ClosedRectangleHasNoMarks()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 100,50");
            var o = Run("CurveOpenCheck", Acute.Cmd.CurveOpenCheck.Entry.Run, "all", ""); _out.WriteLine(o);
            Assert.Empty(OpenCheckKinds(doc));
        }

        [Fact]
        public void TrimOutline_LoneClosedCurveIsKeptAsItIs()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 100,50"); Host.Type("_Rectangle 50,20 150,80"); Host.Type("_Rectangle 300,0 310,10");
            var o = Run("TrimOutline", Acute.Cmd.TrimOutline.Entry.Run, "all", "", "自动外轮廓", "", ""); _out.WriteLine(o);
            var areas = Curves(doc).Select(c => Math.Round(AreaMassProperties.Compute(c).Area, 6)).OrderBy(a => a).ToArray();
            // The lone 10 by 10 rectangle keeps its area of 100, and the two overlapping ones
            // merge to 5000 + 6000 − 1500 = 9500.
            Assert.Equal(new[] { 100.0, 100 * 50 + 100 * 60 - 50 * 30 }, areas);
        }

        [Fact]
        public void TrimOutline_PickedPointKeepsOnlyItsRegion()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 100,50"); Host.Type("_Rectangle 50,20 150,80");
            // The point 75,35 lies in the overlap of both rectangles, whose box is 50,20–100,50.
            var o = Run("TrimOutline", Acute.Cmd.TrimOutline.Entry.Run, "all", "75,35", "", ""); _out.WriteLine(o);
            var c = Curves(doc).Where(x => x.IsClosed).Select(x => x.GetBoundingBox(true)).ToArray();
            Assert.Contains(c, b => b.Min.DistanceTo(new Point3d(50, 20, 0)) < 1e-6 && b.Max.DistanceTo(new Point3d(100, 50, 0)) < 1e-6);
        }

        [Fact]
        public void ConnectClosestPoints_SealClosesAChainWithOneLine()
        {
            var doc = Host.NewDoc();
            Host.Type("_Line 0,0 10,0"); Host.Type("_Line 10,0 10,10");
            // In Seal mode, the chain from 0,0 to 10,0 to 10,10 is closed by one line from 10,10
            // back to 0,0, √200 long.
            var o = Run("ConnectClosestPoints", Acute.Cmd.ConnectClosestPoints.Entry.Run, "Mode=Seal", "1,2", "", ""); _out.WriteLine(o);
            var added = Curves(doc).Skip(2).Single();
            Assert.Equal(Math.Sqrt(200), added.GetLength(), 6);
        }
    }
}
