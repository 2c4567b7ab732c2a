/*
 * Checks single outcomes of several tools, each through a full command run via Host.Tool, a direct
 * call into a tool's engine, or a private method reached by reflection. Settings files are written
 * or cleared first, so each run starts from known values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using Xunit.Abstractions;

namespace Acute.Tests
{
    /// <summary>Slips in the project's own code that gave wrong results, each through its job.</summary>
    public class SlipTests
    {
        readonly ITestOutputHelper _out;
        public SlipTests(ITestOutputHelper o) { _out = o; }

        /// <summary>
        /// No output helper is passed; tests print the returned text through _out themselves.
        /// </summary>
        static string Run(string name, Action entry, params string[] answers) => Host.Tool(null, name, entry, answers);

        [Fact]
        public void FilterLayerHVLines_BothDirectionsLeaveTheSlantedLine()
        {
            var doc = Host.NewDoc();
            Host.Type("_Line 0,0 10,0"); Host.Type("_Line 0,0 0,10"); Host.Type("_Line 0,0 10,10");
            File.WriteAllLines(Acute.Cmd._AcuteIni.AcuteIni.FromUserProfile(".rhino_filter_layer_hv_lines_settings.txt"),
                new[] { doc.Layers.CurrentLayer.FullPath, "横向+竖向", "2", "False", "False" });
            var o = Run("FilterLayerHVLines", Acute.Cmd.FilterLayerHVLines.Entry.Run); _out.WriteLine(o);
            var picked = doc.Objects.GetSelectedObjects(false, false).Select(x => (Curve)x.Geometry).ToArray();
            Assert.Equal(2, picked.Length);
            // The slanted line ends at (10,10) with equal coordinates, so neither picked curve may
            // be it.
            Assert.DoesNotContain(picked, c => Math.Abs(c.PointAtEnd.X - c.PointAtEnd.Y) < 1e-9);
        }

        [Fact]
        public void BatchSmartDim_EachAxisMeasuresItsOwnSpanOnThePickedLayer()
        {
            var doc = Host.NewDoc();
            ToolRun.Fresh("RhinoBatchDimConfig.txt");   // no layer kept from an earlier run
            Host.Type("_Layer Dims"); Host.Type("_Box 0,0 100,50 30"); Host.Type("_Layer Default");
            Host.Actions("3,1");   // pick the box's layer, then measure the box (still selected by the pick)
            var o = Run("BatchSmartDim", Acute.Cmd.BatchSmartDim.Entry.Run, "1"); _out.WriteLine(o);
            var dims = doc.Objects.Where(x => x.Geometry is LinearDimension).ToArray();
            // One dimension per axis of the 100×50×30 box, all placed on the picked layer Dims.
            Assert.Equal(new[] { 30.0, 50.0, 100.0 }, dims.Select(d => Math.Round(((LinearDimension)d.Geometry).NumericValue, 6)).OrderBy(v => v));
            Assert.All(dims, d => Assert.Equal(doc.Layers.FindByFullPath("Dims", -1), d.Attributes.LayerIndex));
            Assert.Equal("Dims", File.ReadAllLines(Acute.Cmd.BatchSmartDim.BatchDimOps.ConfigPath)[0]);   // kept for the next session
        }

        [Fact]
        public void SmartMark_TextBelowTheLineFacesUp()
        {
            var doc = Host.NewDoc();
            var o = Run("SmartMark", Acute.Cmd.SmartMark.Entry.Run, "0,0", "100,0", "50,-20", ""); _out.WriteLine(o);
            var t = doc.Objects.Select(x => x.Geometry).OfType<TextEntity>().Single();
            // A Z component of 1 on the plane's normal means the text faces straight up, not
            // flipped.
            Assert.Equal(1.0, t.Plane.ZAxis.Z, 9);
        }

        [Fact]
        public void TextTools_SecondTextOfTheSameTagIsGroupedToo()
        {
            var doc = Host.NewDoc();
            // TextToCurves is private and static, so it is reached by reflection; the call returns
            // the number of curves it made.
            var toCurves = typeof(Acute.Cmd.TextTools.TextToolsRunner).GetMethod("TextToCurves", BindingFlags.NonPublic | BindingFlags.Static);
            foreach (var x in new[] { 0.0, 100.0 })
            {
                var id = doc.Objects.AddText(new TextEntity { Plane = new Plane(new Point3d(x, 0, 0), Vector3d.ZAxis), PlainText = "A-01\nB-02", TextHeight = 10 });
                // Each two-line text gives 2 curves for the tag A-01.
                Assert.Equal(2, (int)toCurves.Invoke(null, new object[] { doc, id, "A-01", doc.CreateDefaultAttributes() }));
            }
            var curves = doc.Objects.Where(x => x.Geometry is Curve).ToArray();
            Assert.Equal(4, curves.Length);
            Assert.All(curves, c => Assert.Single(c.Attributes.GetGroupList()));
            // Two texts give two distinct groups, one per text.
            Assert.Equal(2, curves.Select(c => c.Attributes.GetGroupList()[0]).Distinct().Count());
        }

        [Fact]
        public void SmartUnrollLayoutT_BoxesWithinTheFamilyGapAreOneFamily()
        {
            var doc = Host.NewDoc();
            Host.Type("_Box 0,0 100,50 30"); Host.Type("_Box 0,100 100,150 30");
            Host.Actions("0");
            var o = Run("SmartUnrollLayoutT", Acute.Cmd.SmartUnrollLayoutT.Entry.Run, "1,2", "", "", "", ""); _out.WriteLine(o);
            // The boxes lie 50 apart in y, and the output must report a single family.
            Assert.Contains("分出 1 个族", o);
        }

        [Fact]
        public void FastGroupByXGap_MetreDrawingLabelsMillimetresAndKeepsTheCopyGap()
        {
            var doc = Host.NewDoc();
            // The finally block puts millimetres back, so later tests in the same host are not
            // affected.
            doc.ModelUnitSystem = UnitSystem.Meters;
            try
            {
                Host.Type("_Rectangle 0,0 0.5,1");
                Host.Actions("0");
                var o = Run("FastGroupByXGap", Acute.Cmd.FastGroupByXGap.Entry.Run, "1", ""); _out.WriteLine(o);
                var texts = doc.Objects.Where(x => x.Geometry is TextEntity).ToArray();
                // The 1 m rectangle is labelled in millimetres: 1000 + 20.
                Assert.Contains(texts, t => ((TextEntity)t.Geometry).PlainText == "1000+20=1020");
                // The total is copied three text heights (model units) above the copied row, whose
                // top is its copied label, the lowest text.
                var boxes = texts.Select(t => t.Geometry.GetBoundingBox(true)).OrderBy(b => b.Min.Y).ToArray();
                // The gap is 3 × 16, three text heights.
                Assert.Equal(16 * 3.0, boxes.Last().Min.Y - boxes.First().Max.Y, 6);
            }
            finally { doc.ModelUnitSystem = UnitSystem.Millimeters; }
        }

        [Fact]
        public void JointMaker_ShortStripKeepsBothEndTabs()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 500,65");
            // A cut across the 500-long strip at x = 250, running along +Y with its normal toward
            // -X.
            var cut = new Acute.Cmd.JointMaker.JmCut { O = new Point3d(250, -50, 0), D = Vector3d.YAxis, N = -Vector3d.XAxis };
            Acute.Cmd.JointMaker.JmEngine.Run(doc, doc.Objects.ToList(), new List<RhinoObject>(), new List<Acute.Cmd.JointMaker.JmCut> { cut },
                Plane.WorldXY, new Acute.Cmd.JointMaker.JmParams { MoveDist = 0 }, null, null);
            // Each tab steps the cut line out and back: four sides and two segments a tab.
            Assert.Equal(new[] { 4, 8 }, doc.Objects.Select(x => ((PolyCurve)x.Geometry).SegmentCount).OrderBy(n => n));
        }
    }
}
