/*
 * Drives the ObjectTools command through ToolRun and checks the geometry it leaves in a fresh
 * document: frames around selected shapes, a circle moved onto a target's centre, a weld that
 * grows the target, and stepped moves and deletes that touch only placed copies. Each test writes
 * a settings file and draws shapes with host commands. It keeps the ids captured right after
 * drawing, selects by those ids, and then runs one panel action string per Run call.
 */
using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Xunit;
using Xunit.Abstractions;

namespace Acute.Tests
{
    public class OutputTests
    {
        readonly ITestOutputHelper _out;
        public OutputTests(ITestOutputHelper o) { _out = o; }

        string Run(string name, Action entry, string actions, params string[] answers) => ToolRun.Run(_out, name, entry, actions, answers);
        static Curve[] Curves(RhinoDoc d) => d.Objects.Select(o => o.Geometry).OfType<Curve>().ToArray();

        [Fact]
        public void ObjectTools_FramesShapeCentredWeldAndDelete()
        {
            var doc = Host.NewDoc();
            ToolRun.Settings("RhinoObjectToolsConfig.txt", "5");
            Host.Type("_Rectangle 0,0 100,50"); Host.Type("_Rectangle 200,0 300,50"); Host.Type("_Circle 500,0 30"); Host.Type("_SelNone");
            var ids = doc.Objects.Select(x => x.Id).ToArray();
            doc.Objects.Select(ids[0]); doc.Objects.Select(ids[1]);
            var o = Run("ObjectTools", Acute.Cmd.ObjectTools.Entry.Run, "1");
            // Each frame is the 100×50 rectangle grown by 5 on every side, so 2 × (110 + 60) =
            // 340; Skip(3) passes over the three drawn curves.
            Assert.Equal(new[] { 340.0, 340 }, Curves(doc).Skip(3).Select(c => Math.Round(c.GetLength(), 6)));   // frames 5 outside
            o = Run("ObjectTools", Acute.Cmd.ObjectTools.Entry.Run, "2");
            // The count is back to the three drawn shapes, so action 2 took both frames away
            // again.
            Assert.Equal(3, doc.Objects.Count());
            Host.Type("_SelNone"); doc.Objects.Select(ids[2]);
            o = Run("ObjectTools", Acute.Cmd.ObjectTools.Entry.Run, "3");
            Host.Type("_SelNone"); doc.Objects.Select(ids[0]);
            o = Run("ObjectTools", Acute.Cmd.ObjectTools.Entry.Run, "4");
            // The 100×50 target's centre is (50,25).
            Assert.Equal(new Point3d(50, 25, 0), ((ArcCurve)Curves(doc).Last()).Arc.Center, new Host.PointTol());   // centred on the target
            o = Run("ObjectTools", Acute.Cmd.ObjectTools.Entry.Run, "7");
            Assert.Equal(3, doc.Objects.Count());
            var welded = doc.Objects.FindId(ids[0]).Geometry.GetBoundingBox(true);
            // The welded rectangle keeps its id, and its box grows only in y, from 50 high to 60.
            Assert.Equal(new Point3d(0, -5, 0), welded.Min, new Host.PointTol()); Assert.Equal(new Point3d(100, 55, 0), welded.Max, new Host.PointTol());
        }
    
        [Fact]
        public void ObjectTools_StepMovesPlacedCopiesAndDeleteTakesOnlyThem()
        {
            var doc = Host.NewDoc();
            ToolRun.Settings("RhinoObjectToolsConfig.txt", "0", "0", "4", "0", "0", "0", "0", "100", "0", "2");
            Host.Type("_Rectangle 0,0 100,50"); Host.Type("_Circle 500,0 10"); Host.Type("_SelNone");
            var ids = doc.Objects.Select(x => x.Id).ToArray();
            doc.Objects.Select(ids[1]);
            Run("ObjectTools", Acute.Cmd.ObjectTools.Entry.Run, "3");
            Host.Type("_SelNone"); doc.Objects.Select(ids[0]);
            Run("ObjectTools", Acute.Cmd.ObjectTools.Entry.Run, "4");
            Host.Type("_SelNone");
            Run("ObjectTools", Acute.Cmd.ObjectTools.Entry.Run, "11,11,9");   // right, right, up by the step of 2
            // From the target centre (50,25), two steps right and one up at a step of 2 give
            // (54,27).
            Assert.Equal(new Point3d(54, 27, 0), ((ArcCurve)Curves(doc).Last()).Arc.Center, new Host.PointTol());
            Run("ObjectTools", Acute.Cmd.ObjectTools.Entry.Run, "6");
            Assert.Equal(ids, doc.Objects.Select(x => x.Id));   // only the placed copy is deleted
        }
    }
}
