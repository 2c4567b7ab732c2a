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
        readonly ITestOutputHelper _out;
        public AnnotateTests(ITestOutputHelper o) { _out = o; }

        string Run(string name, Action entry, params string[] answers)
        {
            Host.Behind(name, entry);
            var o = Host.Type(name, answers); _out.WriteLine(o); return o;
        }
        static string[] Texts(RhinoDoc d) => d.Objects.Select(o => o.Geometry).OfType<TextEntity>().Select(t => t.PlainText).ToArray();

        [Fact]
        public void DeleteSelectedAnnotations_OnlyThePickedTextGoes()
        {
            var doc = Host.NewDoc();
            Host.Type("_Text 0,0 5 A"); Host.Type("_Text 0,20 5 B"); Host.Type("_Line 0,40 10,40");
            Assert.Contains("所选对象中没有标注", Run("DeleteSelectedAnnotations", Acute.Cmd.DeleteSelectedAnnotations.Entry.Run, "3", ""));
            Host.Type("_SelNone");
            Run("DeleteSelectedAnnotations", Acute.Cmd.DeleteSelectedAnnotations.Entry.Run, "1,3", "");
            Assert.Equal(new[] { "B" }, Texts(doc));
            Assert.Equal(2, doc.Objects.Count());
        }

        [Theory]
        [InlineData(null, "100")]
        [InlineData("Aligned", "104")]
        public void SmartMarkOrtho_OrthoAndAlignedLengths(string mode, string text)
        {
            var doc = Host.NewDoc();
            Run("SmartMarkOrtho", Acute.Cmd.SmartMarkOrtho.Entry.Run, new[] { mode, "0,0", "100,30", "50,-10", "!" }.Where(a => a != null).ToArray());
            var t = doc.Objects.Select(o => o.Geometry).OfType<TextEntity>().Single();
            Assert.Equal(text, t.PlainText.Split(' ')[0]);   // then the unit
            Assert.Equal(Vector3d.ZAxis, t.Plane.ZAxis);
        }
    }
}
