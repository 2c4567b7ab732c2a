using System;
using System.Linq;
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

        string Run(string name, Action entry, params string[] answers)
        {
            Host.Behind(name, entry);
            var o = Host.Type(name, answers); _out.WriteLine(o); return o;
        }
        static Curve[] Curves(RhinoDoc d) => d.Objects.Select(o => o.Geometry).OfType<Curve>().ToArray();
        static (double, double) Span(GeometryBase g, bool x = true)
        {
            var b = g.GetBoundingBox(true);
            return x ? (Math.Round(b.Min.X, 6), Math.Round(b.Max.X, 6)) : (Math.Round(b.Min.Y, 6), Math.Round(b.Max.Y, 6));
        }

        [Fact]
        public void QuickOps_LengthThenExtendAndZeroRefused()
        {
            var doc = Host.NewDoc();
            Host.Type("_Line 0,0 100,0");
            var o = Run("QuickOps", Acute.Cmd.QuickOps.Entry.Run, "L150", "1", "E10", "L0", "");
            Assert.Equal((-10.0, 160.0), Span(Curves(doc).Single()));   // 0..150, then 10 more at each end
            Assert.Contains("长度：数值要大于 0", o);
        }

        [Fact]
        public void GapDistribute_ThreePiecesGap5AlongX()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 20,10"); Host.Type("_Rectangle 50,0 60,10"); Host.Type("_Rectangle 100,0 130,10");
            Run("GapDistribute", Acute.Cmd.GapDistribute.Entry.Run, "5", "all", "");
            Assert.Equal(new[] { (0.0, 20.0), (25.0, 35.0), (40.0, 70.0) }, Curves(doc).Select(c => Span(c)).OrderBy(s => s.Item1));
            Host.Type("_SelNone");
            Assert.Contains("至少要两件", Run("GapDistribute", Acute.Cmd.GapDistribute.Entry.Run, "5", "1", ""));
        }

        [Fact]
        public void SmartArrange_PanelArrangesAlongXWithSpacing10()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 20,10"); Host.Type("_Rectangle 100,0 110,10"); Host.Type("_Rectangle 200,5 230,10");
            Environment.SetEnvironmentVariable("ACUTE_ENGINE_ACTIONS", "1");
            Run("SmartArrange", Acute.Cmd.SmartArrange.Entry.Run, "all", "");
            Assert.Equal(new[] { (0.0, 20.0), (30.0, 40.0), (50.0, 80.0) }, Curves(doc).Select(c => Span(c)).OrderBy(s => s.Item1));
        }
    
        [Fact]
        public void SelectSame_QuickFindsTurnedAndOtherLayerCopiesNotACircle()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 20,10"); Host.Type("_Rectangle 100,0 120,10"); Host.Type("_Rectangle 200,0 210,20");
            Host.Type("_Layer B"); Host.Type("_Rectangle 300,0 320,10"); Host.Type("_Circle 400,0 10"); Host.Type("_Rectangle 500,0 530,10");
            Host.Type("_SelNone");
            Environment.SetEnvironmentVariable("ACUTE_ENGINE_ACTIONS", "2");
            Run("SelectSame", Acute.Cmd.SelectSame.Entry.Run, "1", "");
            var sel = doc.Objects.Where(o => o.IsSelected(false)).Select(o => Math.Round(o.Geometry.GetBoundingBox(true).Min.X)).OrderBy(x => x);
            Assert.Equal(new[] { 0.0, 100, 200, 300 }, sel);
        }
    
        static double[] SelectedLengths(RhinoDoc d) =>
            d.Objects.Where(o => o.IsSelected(false)).Select(o => Math.Round(((Curve)o.Geometry).GetLength(), 3)).OrderBy(x => x).ToArray();

        [Fact]
        public void FilterSelectedCurvesByLength_Keeps100WithinTolerance()
        {
            var doc = Host.NewDoc();
            System.IO.File.WriteAllLines(Acute.Cmd._AcuteIni.AcuteIni.FromUserProfile(".rhino_filter_selected_curves_by_length.txt"), new[] { "100", "0.01" });
            Host.Type("_Line 0,10 100,10"); Host.Type("_Line 0,20 100.005,20"); Host.Type("_Circle 0,0 " + (50 / Math.PI).ToString("R"));
            Host.Type("_Line 0,30 100.02,30"); Host.Type("_Line 0,40 50,40");
            Run("FilterSelectedCurvesByLength", Acute.Cmd.FilterSelectedCurvesByLength.Entry.Run, "all", "");
            Assert.Equal(new[] { 100.0, 100, 100.005 }, SelectedLengths(doc));
        }
    }
}
