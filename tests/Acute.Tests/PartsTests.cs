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

        string Run(string name, Action entry, params string[] answers)
        {
            Host.Behind(name, entry);
            var o = Host.Type(name, answers); _out.WriteLine(o); return o;
        }

        /// <summary>Two frames on layer 裁剪线 with parts inside; a line crossing the first frame and a stray circle.</summary>
        static RhinoDoc FramesScene()
        {
            var doc = Host.NewDoc();
            Host.Type("_Layer 裁剪线"); Host.Type("_Rectangle 0,0 100,100"); Host.Type("_Rectangle 200,0 300,100");
            Host.Type("_Layer Default"); Host.Type("_Circle 50,50 10"); Host.Type("_Line 10,10 20,20"); Host.Type("_Circle 250,50 10");
            Host.Type("_Line 90,50 150,50"); Host.Type("_Circle 500,500 5");
            return doc;
        }
        /// <summary>Each object's group as a letter in order of first use, "-" for none.</summary>
        static string Groups(RhinoDoc d)
        {
            var seen = new List<int>();
            return string.Concat(d.Objects.Select(o =>
            {
                var g = o.Attributes.GetGroupList();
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
            Assert.Equal("ABAAB--", Groups(doc));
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
            System.IO.File.Delete(AcuteIni.PathOf("RhinoSmartGroupConfig.txt", null, null));
            Engine.Actions("0");
            Run("SmartGroupByLayer", Acute.Cmd.SmartGroupByLayer.Entry.Run, "all");
            Assert.Equal("ABAAB--", Groups(doc));
            Host.NewDoc();
            Host.Type("_Layer 裁剪线"); Host.Type("_Layer Default"); Host.Type("_Circle 0,0 50"); Host.Type("_Line 0,0 10,0");
            Engine.Actions("0");
            // a closed curve on another layer is no frame here
            Assert.Contains("「裁剪线」图层上没有可用作外框的闭合曲线", Run("SmartGroupByLayer", Acute.Cmd.SmartGroupByLayer.Entry.Run, "all"));
        }
    
        static string[] Texts(RhinoDoc d) => d.Objects.Select(o => o.Geometry).OfType<TextEntity>().Select(t => t.PlainText).ToArray();
        /// <summary>An empty folder in the temp folder, which the model's file is given to (as a save would).</summary>
        static string SavedIn(RhinoDoc d, string dir)
        {
            dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), dir);
            if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
            System.IO.Directory.CreateDirectory(dir);
            d.Path = System.IO.Path.Combine(dir, "parts.3dm");
            return dir;
        }

        [Fact]
        public void FastGroupByXGap_ThreeClustersLabelledCopiedAndWritten()
        {
            var doc = Host.NewDoc();
            System.IO.File.Delete(AcuteIni.FromUserProfile(".rhino_fast_group_by_x_gap_settings.txt"));
            Host.Type("_Rectangle 0,0 50,100"); Host.Type("_Rectangle 500,0 550,200"); Host.Type("_Line 600,0 600,50"); Host.Type("_Rectangle 1000,0 1100,300");
            var dir = SavedIn(doc, "acute-xgap");
            Engine.Actions("0");
            Run("FastGroupByXGap", Acute.Cmd.FastGroupByXGap.Entry.Run, "all");
            Assert.Equal(new[] { "100+20=120", "200+20=220", "300+20=320", "总数=660  成本=0" }, Texts(doc).Take(4));   // the line 50 off joins the second
            // copies 6000 down in a row, highest first
            var copies = doc.Objects.Where(o => o.Geometry is TextEntity t && t.Plane.Origin.Y < -5000 && !t.PlainText.StartsWith("总数"))
                .OrderBy(o => o.Geometry.GetBoundingBox(true).Min.X).Select(o => ((TextEntity)o.Geometry).PlainText);
            Assert.Equal(new[] { "320", "220", "120" }, copies.Select(t => t.Split('=')[1]));
            var txt = System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "parts_高度统计.txt"));
            Assert.Contains("第 1 组\t300+20=320", txt); Assert.Contains("总数=660  成本=0", txt);
        }
    }
}
