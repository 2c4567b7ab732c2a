/*
 * Runs SuperNesting and SuperNestingG on small drawn parts and checks where the results land.
 * Start empties the document, sets ACUTE_NEST_SETTINGS and deletes the saved layer-role files, so
 * each test supplies its own sheet size, copy count or sheet prompt. Objects are then found by
 * curve length, for example 600 for the 200 × 100 plate. Grouping is checked through shared group
 * indexes.
 */
using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using Xunit.Abstractions;

namespace Acute.Tests
{
    public class NestingTests
    {
        readonly ITestOutputHelper _out;
        public NestingTests(ITestOutputHelper o) { _out = o; }

        /// <summary>An empty document, no saved layer roles, the nesting panel's settings given.</summary>
        static RhinoDoc Start(string nestSettings)
        {
            var doc = Host.NewDoc();
            Environment.SetEnvironmentVariable("ACUTE_NEST_SETTINGS", nestSettings);
            // Both role files are deleted, so roles saved by an earlier test or run cannot
            // classify these curves.
            foreach (var f in new[] { Acute.Cmd._AcuteIni.AcuteIni.PathOf("layer_roles.ini"), Acute.Cmd._AcuteIni.AcuteIni.PathOf("layer_roles.txt", null, "acute_rhino") })
                if (File.Exists(f)) File.Delete(f);
            return doc;
        }

        /// <summary>
        /// An object in no group yields an empty array, so Intersect works without a null check.
        /// </summary>
        static int[] Groups(RhinoObject o) => o.Attributes.GetGroupList() ?? new int[0];
        /// <summary>
        /// Finds the single curve with that length within 0.01: 600 is the plate, 360 the 100 × 80
        /// part, 240 the 60 × 60 part and 3000 the 1000 × 500 frame. Single throws when there is
        /// none or more than one.
        /// </summary>
        static RhinoObject Curve(RhinoDoc doc, double length) => doc.Objects.Single(o => o.Geometry is Curve c && Math.Abs(c.GetLength() - length) < 0.01);
        static BoundingBox Box(RhinoObject o) => o.Geometry.GetBoundingBox(true);

        /// <summary>A 200 × 100 plate with a hole, a 100 × 80 part with a quantity label in it, a 60 × 60 part; all selected.</summary>
        static void DrawThreeParts()
        {
            Host.Type("_Rectangle 0,0 200,100"); Host.Type("_Circle 50,50 20");
            // The label's text is fed as the answer to _Text.
            Host.Type("_Rectangle 300,0 400,80"); Host.Type("_Text 320,30 5", "数量：2");
            Host.Type("_Rectangle 500,0 560,60");
            Host.Type("_SelAll");
        }

        /// <summary>The parts moved onto the one 1000 × 500 frame drawn, each grouped with its hole or label (the labelled part as many times as asked), the legend under it.</summary>
        static void AssertNested(RhinoDoc doc, string output, int labelledCopies = 1)
        {
            Assert.Contains("共 1 个件识别到数量", output);
            // The placed count is 2 + copies: the plate and the small part once each, plus the
            // labelled part once per copy, three kinds in all.
            Assert.Contains("锐角智排完成：排入 " + (2 + labelledCopies) + " 件（3 种），用板 1 张。", output);
            // The frame is the curve of length 2·(1000 + 500) = 3000.
            var frame = Box(Curve(doc, 3000));
            Assert.Equal((1000.0, 500.0), (frame.Max.X - frame.Min.X, frame.Max.Y - frame.Min.Y));
            // The hole's length is 2π·20 ≈ 125.66.
            var plate = Curve(doc, 600); var hole = Curve(doc, 2 * Math.PI * 20);
            var labelled = doc.Objects.Where(o => o.Geometry is Curve c && Math.Abs(c.GetLength() - 360) < 0.01).ToArray();
            var labels = doc.Objects.Where(o => o.Geometry is TextEntity t && t.PlainText == "数量：2").ToArray();
            Assert.Equal(labelledCopies, labelled.Length);
            foreach (var part in new[] { plate, hole, Curve(doc, 240) }.Concat(labelled).Concat(labels))
                Assert.True(frame.Contains(Box(part)), output);
            // The plate and its hole must share exactly one group.
            Assert.Single(Groups(plate).Intersect(Groups(hole)));
            // Each labelled copy must share a group with exactly one label.
            Assert.All(labelled, l => Assert.Single(labels, t => Groups(l).Intersect(Groups(t)).Any()));
            Assert.True(Box(plate).Contains(Box(hole)));
            // The legend text must sit at or below the frame's bottom edge.
            Assert.Contains(doc.Objects, o => o.Geometry is TextEntity t && t.PlainText == "1000mm × 120mm × 1块" && Box(o).Max.Y <= frame.Min.Y);
        }

        [Fact]
        public void SuperNesting_PartsLandOnTheSheetFrame()
        {
            var doc = Start("sheet=1000x500;ask=sheets");
            DrawThreeParts();
            Host.Behind("SuperNesting", Acute.Cmd.SuperNesting.Entry.Run);
            // The empty answer replies to the sheet prompt that ask=sheets turns on.
            var output = Host.Type("SuperNesting", ""); _out.WriteLine(output);   // no shaped sheet picked: plain sheets
            AssertNested(doc, output);
        }

        [Fact]
        public void SuperNestingG_PartsLandOnTheSheetFrame()
        {
            var doc = Start("sheet=1000x500");
            Environment.SetEnvironmentVariable("ACUTE_ENGINE_TEXT", "outDetectQtyOn=1");   // the review page's quantity tick
            DrawThreeParts();
            Host.Behind("SuperNestingG", Acute.Cmd.SuperNestingG.Entry.Run);
            var output = Host.Type("SuperNestingG"); _out.WriteLine(output);
            // With the quantity tick on, the labelled part is placed twice, so 4 parts are
            // expected.
            AssertNested(doc, output, 2);
        }

        [Fact]
        public void SuperNesting_ShapedSheetsKeepPartsOffTheirHoles()
        {
            var doc = Start("ask=sheets");
            DrawThreeParts();
            int before = doc.Objects.Count();
            // Each sheet is 400 × 300; the square hole is 100 × 100 and the round hole has radius
            // 50.
            Host.Type("_Rectangle 0,-1000 400,-700"); Host.Type("_Rectangle 150,-900 250,-800");   // sheet with a square hole
            Host.Type("_Rectangle 500,-1000 900,-700"); Host.Type("_Circle 700,-850 50");          // sheet with a round hole
            // Only the four sheet objects drawn after the parts are taken; their serial numbers
            // joined by commas answer the sheet pick.
            var sheets = doc.Objects.Skip(before).Select(o => "" + o.RuntimeSerialNumber).ToArray();
            // Objects added from here on are the tool's output.
            int drawnFrom = doc.Objects.Count();
            Host.Behind("SuperNesting", Acute.Cmd.SuperNesting.Entry.Run);
            var output = Host.Type("SuperNesting", string.Join(",", sheets), ""); _out.WriteLine(output);
            Assert.Contains("已获取 2 块异形板材", output);
            Assert.Contains("2 个孔已扣掉", output);
            // The sheets are drawn again, each hole with them; the parts lie inside a sheet and off both holes.
            var drawn = doc.Objects.Skip(drawnFrom).Where(o => o.Geometry is Curve).ToList();
            // Length 400 and a width of 100 pick out the square hole; the 100 × 80 part has a
            // length of 360 and cannot match.
            var squareHole = Box(drawn.Single(o => Math.Abs(((Curve)o.Geometry).GetLength() - 400) < 0.01 && Box(o).Max.X - Box(o).Min.X == 100));
            var roundHole = Box(drawn.Single(o => o.Geometry is ArcCurve a && Math.Abs(a.Radius - 50) < 1e-6));
            // The redrawn sheets are the 400 × 300 boxes.
            var sheetBoxes = drawn.Select(Box).Where(b => b.Max.X - b.Min.X == 400 && b.Max.Y - b.Min.Y == 300).ToList();
            Assert.Contains(sheetBoxes, b => b.Contains(squareHole));
            var parts = new[] { 600, 360, 240 }.Select(l => Box(Curve(doc, l))).ToList();
            Assert.Contains(parts, b => sheetBoxes.Any(s => s.Contains(b)));
            // A strict test of box overlap, where boxes that only touch pass; for example, a part
            // ending at x=150 beside a hole that starts at 150 does not count as overlapping.
            foreach (var hole in new[] { squareHole, roundHole })
                Assert.All(parts, b => Assert.False(b.Min.X < hole.Max.X && hole.Min.X < b.Max.X && b.Min.Y < hole.Max.Y && hole.Min.Y < b.Max.Y, output));
        }

        // ---- slips ----

        [Fact]
        public void SuperNesting_DeleteRoleSurvivesTheReviewPage()
        {
            var doc = Start("sheet=1000x500");
            string ini = Acute.Cmd._AcuteIni.AcuteIni.PathOf("layer_roles.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            // Marks is given role 2 before the run; the check after the run shows the review page
            // left that line in the file.
            File.WriteAllText(ini, "[LayerRoles]\nMarks=2\n");
            Host.Type("_Rectangle 0,0 200,100"); Host.Type("_Layer Marks"); Host.Type("_Line 20,20 80,20"); Host.Type("_SelAll");
            Host.Behind("SuperNesting", Acute.Cmd.SuperNesting.Entry.Run);
            var output = Host.Type("SuperNesting"); _out.WriteLine(output);
            Assert.Contains("Marks=2", File.ReadAllLines(ini));
            // Exact equality works here because the line runs along one axis from 20 to 80.
            Assert.DoesNotContain(doc.Objects, o => o.Geometry is Curve c && c.GetLength() == 60);   // deleted with its part, not carried along
            Assert.Single(doc.Objects, o => o.Geometry is Curve c && c.GetLength() == 600);
        }

        [Fact]
        public void SuperNesting_TwoCopiesOnOneSheetAreGroupedEach()
        {
            // sets=2 asks for two copies of the one plate-and-hole part.
            var doc = Start("sheet=1000x500;sets=2");
            Host.Type("_Rectangle 0,0 200,100"); Host.Type("_Circle 50,50 20"); Host.Type("_SelAll");
            Host.Behind("SuperNesting", Acute.Cmd.SuperNesting.Entry.Run);
            var output = Host.Type("SuperNesting"); _out.WriteLine(output);
            Assert.Contains("排入 2 件（1 种），用板 1 张", output);
            var plates = doc.Objects.Where(o => o.Geometry is Curve c && Math.Abs(c.GetLength() - 600) < 0.01).ToList();
            var holes = doc.Objects.Where(o => o.Geometry is ArcCurve).ToList();
            Assert.Equal(2, plates.Count);
            // Each plate must hold exactly one hole that shares its group and lies inside its box,
            // so the copies are not grouped across each other.
            Assert.All(plates, p => Assert.Single(holes, h => Groups(h).Intersect(Groups(p)).Any() && Box(p).Contains(Box(h))));
        }
    }
}
