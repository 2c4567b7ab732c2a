/*
 * Jobs that rest on the host's geometry (issue 10): arcs under non-uniform scales, annotation text
 * height overrides, coplanar faces, pipes, through-cuts and prompts that refuse preselection.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Xunit;
using Xunit.Abstractions;

namespace Acute.Tests
{
    /// <summary>
    /// Each test draws geometry in a fresh document, runs one tool with its answers through
    /// Host.Tool or Host.Type, and then measures the resulting objects.
    /// </summary>
    public class GeometryJobTests
    {
        readonly ITestOutputHelper _out;
        public GeometryJobTests(ITestOutputHelper o) { _out = o; }

        string Run(string name, Action entry, params string[] answers) => Host.Tool(_out, name, entry, answers);
        /// <summary>
        /// All&lt;T&gt; keeps only the document's geometry of type T, in the document's object
        /// order.
        /// </summary>
        static T[] All<T>(RhinoDoc d) => d.Objects.Select(o => o.Geometry).OfType<T>().ToArray();

        [Fact]
        public void BatchSetXYZ_CircleBecomesAnEllipse()
        {
            var doc = Host.NewDoc();
            // The default settings are saved first, so the run does not pick up values a previous
            // run stored.
            new Acute.Cmd.BatchSetXYZ.BatchResizeXyzSettings().Save(); // X only, 100, about the centre
            Host.Type("_Circle 0,0 5"); Host.Type("_SelAll");
            Host.Actions("0");
            Run("BatchSetXYZ", Acute.Cmd.BatchSetXYZ.Entry.Run);
            var c = All<Curve>(doc).Single(); var bb = c.GetBoundingBox(true);
            // The circle of radius 5 is 10×10. Setting X to 100 gives a 100×10 curve, which can no
            // longer be a circle.
            Assert.Equal(100, bb.Max.X - bb.Min.X, 3);
            Assert.Equal(10, bb.Max.Y - bb.Min.Y, 3);
            Assert.False(c.IsCircle());
        }

        [Fact]
        public void QuickOps_WHResizesACircleToAnEllipse()
        {
            var doc = Host.NewDoc();
            Host.Type("_Circle 0,0 5");
            // The circle is picked by its serial number, and "WH40*10" must turn its 10×10 extent
            // into 40×10.
            Run("QuickOps", Acute.Cmd.QuickOps.Entry.Run, "WH40*10", "" + doc.Objects.First().RuntimeSerialNumber, "", "!");
            var bb = All<Curve>(doc).Single().GetBoundingBox(true);
            Assert.Equal(40, bb.Max.X - bb.Min.X, 3);
            Assert.Equal(10, bb.Max.Y - bb.Min.Y, 3);
        }

        [Theory]
        [InlineData("方式=设为", 7, 7, 7)]
        [InlineData("方式=乘以", 10, 20, 7)]
        public void DimScaleSel_SetsOrMultipliesEachTextsScale(string mode, double a, double b, double c)
        {
            var doc = Host.NewDoc();
            Host.Type("_Text 0,0 5 A"); Host.Type("_Text 0,20 10 B"); Host.Type("_Text 0,50 3.5 C"); Host.Type("_SelAll");
            Run("DimScaleSel", Acute.Cmd.DimScaleSel.Entry.Run, mode, "2");
            // The expected heights follow the creation order A, B, C. Multiplying by 2 gives 5→10,
            // 10→20 and 3.5→7, and setting gives all three texts 7.
            Assert.Equal(new[] { a, b, c }, All<TextEntity>(doc).Select(t => Math.Round(t.TextHeight, 6)));
        }

        [Fact]
        public void RemnantCreate_LeavesAStraySelectedLineOut()
        {
            var doc = Host.NewDoc();
            // The only selected object is an open line, and the report must count 0 parts.
            Host.Type("_Line 10,10 200,10"); Host.Type("_SelAll");
            var o = Run("RemnantCreate", Acute.Cmd.RemnantCreate.Entry.Run, "", "0,0", "", "!");
            Assert.Contains("零件 0 个", o);
        }
        [Fact]
        public void QuickFlange_AutoModeCutsTheRingItsFaceModeMade()
        {
            var doc = Host.NewDoc();
            ToolRun.Fresh("RhinoQuickFlangeConfig.txt");
            // The face is a planar 100×60 rectangle, which face mode turns into a four-face ring.
            var rect = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 60, 0), new Point3d(0, 60, 0), new Point3d(0, 0, 0) });
            doc.Objects.AddBrep(Brep.CreatePlanarBreps(rect, 0.001)[0]);
            Host.Behind("QuickFlange", Acute.Cmd.QuickFlange.Entry.Run);
            Host.Actions("1"); // the panel's face mode
            _out.WriteLine(Host.Type("QuickFlange", "" + doc.Objects.First().RuntimeSerialNumber, ""));
            var ring = doc.Objects.Single();
            Assert.Equal(4, ((Brep)ring.Geometry).Faces.Count);
            Host.Actions("3"); // auto mode
            Host.Type("_SelNone");
            // The ring is picked by serial number with the LongWrap option in auto mode, after
            // _SelNone clears any preselection.
            var o = Host.Type("QuickFlange", "" + ring.RuntimeSerialNumber, "LongWrap", ""); _out.WriteLine(o);
            Assert.Contains("快速折边：1 件已切成 4 条折边", o);
            var b = (Brep)doc.Objects.Single().Geometry; // the four strips joined in the ring's place
            // The joined result's faces span 10, 10, 100 and 100 in X.
            Assert.Equal(new[] { 10.0, 10, 100, 100 }, b.Faces.Select(f => f.GetBoundingBox(true)).Select(x => Math.Round(x.Max.X - x.Min.X, 6)).OrderBy(x => x));
        }

        [Fact]
        public void EmbedAnchor_LShapedRodReachesItsHook()
        {
            var doc = Host.NewDoc();
            Host.Type("_Circle 0,0 10");
            Run("EmbedAnchor", Acute.Cmd.EmbedAnchor.Entry.Run, "1", "形状=L形", "");
            var rod = All<Brep>(doc).Single();
            // The expected rod is rebuilt from the loaded settings, with the bar diameter from
            // AutoBarDia(20). 20 is the diameter of the radius-10 circle.
            var p = new Acute.Cmd.EmbedAnchor.EaParams(); Acute.Cmd.EmbedAnchor.EaConfig.Load(p); p.D = Acute.Cmd.EmbedAnchor.EmbedAnchor.AutoBarDia(20);
            var path = Acute.Cmd.EmbedAnchor.EmbedAnchor.Build(new[] { new Circle(Point3d.Origin, 10) }, p, 0.001, 0.01, false)[0].Path;
            Assert.True(rod.IsSolid);
            // The rod's bounding box must contain the end of the path Build computes, showing that
            // the rod reaches its hook.
            Assert.True(rod.GetBoundingBox(true).Contains(path.PointAtEnd), "the rod stops short of its hook's end");
        }

        [Fact]
        public void KeyholeCutSimple_CutsThroughASolidBox()
        {
            var doc = Host.NewDoc();
            // The box spans x 200..300, y 0..50 and z 0..20.
            Host.Type("_Box 200,0 300,50 20");
            Host.Type("_Line 220,25,20 280,25,20"); // on the top: a keyhole at each end, the second cut past the first one's curved walls
            var o = Run("KeyholeCutSimple", Acute.Cmd.KeyholeCutSimple.Entry.Run, "1", "2", "");
            var b = All<Brep>(doc).Single();
            Assert.True(b.IsSolid, o);
            Assert.Single(doc.Objects); // the marking line is used up
            // A face with three loops has its outer edge plus two holes, and the test expects two
            // such faces.
            var holed = b.Faces.Where(f => f.Loops.Count == 3).ToList(); // the top and the bottom
            Assert.Equal(2, holed.Count);
            var holes = holed[0].Loops.Where(l => l.LoopType == BrepLoopType.Inner).Select(l => AreaMassProperties.Compute(l.To3dCurve()).Area).ToList();
            // Each inner loop of the top must enclose an area above 50.
            Assert.True(holes.All(a => a > 50), o);
            // The holes go through the 20 high box, so the volume is 100·50·20 = 100000 minus the
            // holes' area times 20, compared to 0 decimals.
            Assert.Equal(100 * 50 * 20 - holes.Sum() * 20, VolumeMassProperties.Compute(b).Volume, 0);
        }
    }
}
