/*
 * Runs tools that show Eto dialogs or read Eto's clipboard, feeding their answers in order through
 * Host.Tool or Host.Run and writing each transcript to the xUnit output. The remnant tests share
 * the library file at RemnantLib.DefaultPath, which MakeRemnants empties and refills through
 * RemnantCreate before each check. The clipboard tests clear the shared Eto clipboard first, so
 * only the tool's own copy can pass. The PartQuote test behind the VIP check builds the dialog
 * directly and calls the command's private static steps by reflection, passing one step's result
 * on to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Acute.Cmd._AcuteRemnant;
using Acute.Cmd.PartQuote;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using Xunit.Abstractions;

namespace Acute.Tests
{
    /// <summary>The jobs that open Eto dialogs or use Eto's clipboard, on the host's headless Eto platform.</summary>
    public class EtoDialogTests
    {
        /// <summary>
        /// xUnit gives each test instance its own output helper, so each transcript goes to the
        /// test that produced it.
        /// </summary>
        readonly ITestOutputHelper _out;
        public EtoDialogTests(ITestOutputHelper o) { _out = o; }

        string Run(string name, Action entry, params string[] answers) => Host.Tool(_out, name, entry, answers);

        static RhinoObject[] OnLayer(RhinoDoc d, string layer)
        {
            int i = d.Layers.FindByFullPath(layer, -1);
            return d.Objects.Where(o => o.Attributes.LayerIndex == i).ToArray();
        }

        /// <summary>
        /// Eto keeps one clipboard instance for the process, so text left by another test stays
        /// until it is overwritten.
        /// </summary>
        static string Clip { get => Eto.Forms.Clipboard.Instance.Text; set => Eto.Forms.Clipboard.Instance.Text = value; }

        [Fact]
        public void EnhancedCopy_CopiesAtTheTypedDistanceAndRefusesZeroOrEmpty()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 10,10");
            // The distance is tried as 0, then as empty, then as 25. The first two must be refused
            // with their messages before 25 is taken.
            var o = Run("EnhancedCopy", Acute.Cmd.EnhancedCopy.Entry.Run, "1", "0,0", "30,5", "2=0", "", "2=", "", "2=25", "");
            Assert.Contains("距离不能为 0", o);
            Assert.Contains("请输入一个数字", o);
            // Sorting by Min.X puts the 0..10 original first, so boxes[1] is the copy.
            var boxes = doc.Objects.Select(x => x.Geometry.GetBoundingBox(true)).OrderBy(b => b.Min.X).ToArray();
            Assert.Equal(2, boxes.Length);
            // The 10×10 square copied 25 along X spans (25,0) to (35,10).
            Assert.Equal(new Point3d(25, 0, 0), boxes[1].Min);
            Assert.Equal(new Point3d(35, 10, 0), boxes[1].Max);
        }

        /// <summary>An empty library, then RemnantCreate stores one whole 1000*500 sheet per corner given (inset 5: 990×490 each).</summary>
        string MakeRemnants(params string[] corners)
        {
            // The library is emptied first, so each corner adds one numbered entry, starting at
            // YL0001.
            File.Delete(RemnantLib.DefaultPath);
            foreach (var c in corners) Run("RemnantCreate", Acute.Cmd.RemnantCreate.Entry.Run, "1000*500", c, "", "");
            return RemnantLib.DefaultPath;
        }

        [Fact]
        public void RemnantLibrary_PlacesThePickedRemnantsAtThePoint()
        {
            var doc = Host.NewDoc();
            MakeRemnants("0,0");
            // The first remnant is picked and placed at 2000,100.
            var o = Run("RemnantLibrary", Acute.Cmd.RemnantLibrary.Entry.Run, "2=0", "放到图上…", "2000,100");
            Assert.Contains("YL0001 |  |  | 990×490", o);
            // Min.X >= 2000 singles out the placed copy from the remnant created at 0,0 on the
            // same layer.
            var placed = OnLayer(doc, "余料").Select(x => x.Geometry.GetBoundingBox(true)).Single(b => b.Min.X >= 2000);
            // A 990×490 remnant placed with its corner at (2000,100) reaches (2990,590).
            Assert.Equal(new Point3d(2990, 590, 0), placed.Max);
            Assert.Equal(new Point3d(2000, 100, 0), placed.Min);
        }

        [Fact]
        public void RemnantLibrary_DeleteAsksThenRemovesFromTheFile()
        {
            Host.NewDoc();
            var lib = MakeRemnants("0,0", "0,1000");
            // The first delete is answered No and must leave the file unchanged. The second is
            // answered Yes and removes YL0001, while YL0002 must stay.
            var o = Run("RemnantLibrary", Acute.Cmd.RemnantLibrary.Entry.Run, "2=0", "删除选中", "No", "删除选中", "Yes", "!");
            Assert.Contains("从余料库删掉 1 块余料: YL0001?", o);
            var text = File.ReadAllText(lib);
            Assert.DoesNotContain("YL0001", text);
            Assert.Contains("YL0002", text);
        }

        [Fact]
        public void SuperNestingRemnantOption_PicksFromTheSameDialog()
        {
            Host.NewDoc();
            MakeRemnants("0,0");
            List<RemnantItem> picked = null;
            var o = Host.Run(() => picked = RemnantUi.PickForNesting(), "2=0", "");
            _out.WriteLine(o);
            Assert.Contains("[余料库 —— 勾选要当异形板的余料]", o);
            Assert.Equal("YL0001", picked.Single().No);
            // Flat gives the outline's corners as x,y pairs: (0,0), (990,0), (990,490), (0,490).
            Assert.Equal(new[] { 0.0, 0, 990, 0, 990, 490, 0, 490 }, RemnantUi.Flat(picked[0]));
        }

        [Fact]
        public void FastGroupByXGap_ClipboardHoldsTheReportedLabels()
        {
            var doc = Host.NewDoc();
            // The two vertical lines are 500 apart along X, with lengths 100 and 300.
            Host.Type("_Line 0,0 0,100"); Host.Type("_Line 500,0 500,300");
            // The clipboard is cleared first, so the labels can only come from this run.
            Clip = "";
            Host.Actions("0");
            Run("FastGroupByXGap", Acute.Cmd.FastGroupByXGap.Entry.Run, "1,2");
            var labels = doc.Objects.Select(x => x.Geometry).OfType<TextEntity>().Select(t => t.PlainText).Distinct().ToArray();
            // The test expects three distinct labels from the two lines, and each label must also
            // appear in the clipboard text.
            Assert.Equal(3, labels.Length);
            Assert.All(labels, l => Assert.Contains(l, Clip));
            Assert.Contains("第 2 组\t", Clip);
        }

        [Fact]
        public void PartSizeTable_ClipboardHoldsTheTable()
        {
            Host.NewDoc();
            // The text "1200x600=3" must give one row of 1200 by 600 with quantity 3.
            Host.Type("_Text 0,0 5 1200x600=3");
            Clip = "";
            Run("PartSizeTable", Acute.Cmd.PartSizeTable.Entry.Run, "1", "100,0");
            // The clipboard holds a tab-separated table with CRLF line ends: a header row, one row
            // per size, and a total row that sums the quantities.
            Assert.Equal("序号\t名称\t长\t宽\t数量\r\n1\t\t1200\t600\t3\r\n\t合计\t\t\t3\r\n", Clip);
            // A name in its own text above the rows names them, so equal sizes of two parts stay apart.
            Host.NewDoc();
            // Each name text sits above its size text (A at y 80 over y 60, B at y 40 over y 20).
            // The two equal 500×300 sizes therefore stay as separate rows, and the total is 1 + 2
            // = 3.
            Host.Type("_Text 0,80 5 A"); Host.Type("_Text 0,60 5 500x300=1"); Host.Type("_Text 0,40 5 B"); Host.Type("_Text 0,20 5 500x300=2");
            Clip = "";
            Run("PartSizeTable", Acute.Cmd.PartSizeTable.Entry.Run, "all", "100,0");
            Assert.Equal("序号\t名称\t长\t宽\t数量\r\n1\tA\t500\t300\t1\r\n2\tB\t500\t300\t2\r\n\t合计\t\t\t3\r\n", Clip);
        }

        [Fact]
        public void PartQuote_StopsAtTheVipCheck()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 100,50");
            // Without VIP the tool stops before its selection prompt, so the document still holds
            // only the rectangle.
            var o = Run("PartQuote", Acute.Cmd.PartQuote.Entry.Run, "1", "");
            Assert.Contains("当前授权没有开通 Rhino VIP", o);
            Assert.DoesNotContain("选择要报价的零件线", o);
            Assert.Single(doc.Objects);
        }

        /// <summary>
        /// Step finds a private static method of PartQuoteCommand by name and calls it. The
        /// arguments must match that method's parameters in order.
        /// </summary>
        static object Step(string name, params object[] args) =>
            typeof(PartQuoteCommand).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        /// <summary>Behind the VIP check: the dialog on the part's layer, then Run's steps Quote and MakeTable with its values.</summary>
        [Fact]
        public void PartQuote_BehindTheCheck_QuoteLabelsThenTableAndClipboard()
        {
            var doc = Host.NewDoc();
            Host.Type("_Layer 件"); Host.Type("_Rectangle 0,0 100,50");
            // The dialog is built directly with the single layer 件, bypassing the VIP check in
            // Run.
            var dlg = new PartQuoteDialog(new List<string> { "件" }, new Dictionary<string, int>(), new Dictionary<string, string>(), "选中 1 条线");
            int res = -1;
            _out.WriteLine(Host.Run(() => res = dlg.ShowModal(null), "3=2", "10=-1", "", "10=3", "2=Q235", ""));
            // ShowModal must return 1 after the answers, and the values are read back as strings.
            Assert.Equal(1, res);
            Assert.Equal("3", dlg.Values["cutPrice"]);
            Assert.Equal("2", dlg.Values["matMode"]);

            // GroupTexts over an empty array supplies the "no existing texts" argument that Quote
            // takes.
            var none = Step("GroupTexts", (object)new RhinoObject[0]);
            _out.WriteLine(Host.Run(() => Step("Quote", doc, doc.Objects.ToList(), none, dlg.Values, 0)));
            var labels = OnLayer(doc, "报价标注");
            Assert.NotEmpty(labels);
            // Every label must lie below y 0, which is under the 0..50 span of the part.
            Assert.All(labels, l => Assert.True(l.Geometry.GetBoundingBox(true).Max.Y < 0));

            Clip = "";
            // The box matches the rectangle's extent, 0..100 by 0..50.
            var box = new BoundingBox(0, 0, 0, 100, 50, 0);
            _out.WriteLine(Host.Run(() => Step("MakeTable", doc, Step("GroupTexts", (object)labels), dlg.Values, box), ""));
            Assert.NotEmpty(OnLayer(doc, "报价表"));
            // The table's title carries the material Q235 typed in the dialog, and the "1.10"
            // value must appear in the copied table.
            Assert.StartsWith("报价单（Q235）", Clip);
            Assert.Contains("1.10", Clip);
        }
    }
}
