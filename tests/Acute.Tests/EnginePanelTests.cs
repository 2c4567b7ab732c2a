/*
 * Tests of the jobs done in the engine's panels (issue 11): layer manager, dimension manager,
 * batch print, auto frame, the XYZ panel's nudge and the share panel's status line, each through
 * its tool's Entry.Run() behind the licence check, driven by ACUTE_ENGINE_ACTIONS and
 * ACUTE_ENGINE_TEXT. The engine prints its status lines on the process's standard output, which
 * Type gathers with the host's output.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Acute.Tests
{
    /// <summary>
    /// Each test builds a fresh document with Host.NewDoc, registers one tool's Entry.Run under its
    /// command name with Host.Behind, and then types that name through Type. Type changes two
    /// process-wide environment variables, so each call replaces whatever codes and text an earlier
    /// call or test left there.
    /// </summary>
    public class EnginePanelTests
    {
        /// <summary>
        /// Sets the panel's codes and settings text, types the line as Host.Type does and returns
        /// what was printed: the host's output, then the engine's lines (file descriptor 1). The
        /// same codes again go on with their list, as for a window opened again.
        /// </summary>
        static string Type(string actions, string text, string line, params string[] more)
        {
            // Environment variables are shared by the whole process, so this overwrites the
            // previous call's codes. Passing null, as several tests do for text, removes the
            // variable.
            Environment.SetEnvironmentVariable("ACUTE_ENGINE_ACTIONS", actions);
            Environment.SetEnvironmentVariable("ACUTE_ENGINE_TEXT", text);
            // The extra strings go to Host.TypeAll with the line. AutoFrame's test uses them to
            // pass the part's serial number and then two empty answers.
            return Host.TypeAll(line, more);
        }

        /// <summary>
        /// FindByFullPath returns the -1 given here when no layer has that path. The tests rely on
        /// this and use "&lt; 0" to check that a layer was deleted and "&gt;= 0" to check that one
        /// exists.
        /// </summary>
        static int Layer(RhinoDoc doc, string name) => doc.Layers.FindByFullPath(name, -1);

        // ---- LayerManager ----

        [Fact]
        public void LayerManager_NewLayerSetCurrentAndSelectionMovedToNamedLayer()
        {
            var doc = Host.NewDoc();
            // The rectangle is drawn and selected before the panel opens, so the panel's move has
            // exactly one selected object to put on the target layer.
            Host.Type("_Rectangle 0,0 10,10");
            Host.Type("_SelAll");
            Host.Behind("LayerManager", Acute.Cmd.LayerManager.Entry.Run);
            // The settings text is a list of key=value pairs separated by semicolons. Here it
            // gives the new layer's name, asks for it to become current, and names the layer the
            // selection goes to.
            var o = Type("4,19,x", "name=Parts;setCurrent=1;target=Holes", "LayerManager");
            Assert.Equal(Layer(doc, "Parts"), doc.Layers.CurrentLayerIndex);
            // The printed output is the assertion's message, so a failure shows what the panel
            // reported.
            Assert.True(Layer(doc, "Holes") >= 0, o);
            Assert.Equal(Layer(doc, "Holes"), doc.Objects.Single().Attributes.LayerIndex);
        }

        [Fact]
        public void LayerManager_RowsHiddenLockedRenamedAndDeleted()
        {
            var doc = Host.NewDoc();
            // A is made current before the rectangle is drawn, so the rectangle lies on A.
            Host.Type("_Layer A"); Host.Type("_Rectangle 0,0 10,10");
            // A is typed again, then B and C are made, and layer 0 is made current last, so none
            // of A, B or C is current when the panel acts on them.
            foreach (var n in new[] { "A", "B", "C", "0" }) Host.Type("_Layer " + n);
            int a = Layer(doc, "A"), b = Layer(doc, "B"), c = Layer(doc, "C");
            Host.Behind("LayerManager", Acute.Cmd.LayerManager.Entry.Run);
            // The rows value lists layer indices separated by a tab. Here both A and B are picked.
            Type("7,8,x", "rows=" + a + "\t" + b, "LayerManager");
            Type("16,x", "rows=" + c + ";name=C2", "LayerManager");
            Type("15,x", "rows=" + b, "LayerManager");
            Assert.False(doc.Layers[a].IsVisible);
            Assert.True(doc.Layers[a].IsLocked);
            // The renamed layer keeps its index, so "C2" must be found at C's old index.
            Assert.Equal(c, Layer(doc, "C2"));
            Assert.True(Layer(doc, "B") < 0);
            // Deleting B leaves A's index unchanged, which is why the index saved before the runs
            // still names A.
            Assert.Equal(a, Layer(doc, "A"));
            var o = Type("6,11,x", "rows=" + a, "LayerManager");   // shown again, still locked: its rectangle can't be selected
            Assert.Contains("选中了 0 个对象", o); Assert.Contains("选不上", o);
            Assert.Empty(doc.Objects.GetSelectedObjects(false, false));
        }

        [Fact]
        public void LayerManager_EmptyLayersDeleted()
        {
            var doc = Host.NewDoc();
            // Empty is created and left without objects. Full then becomes current and gets the
            // rectangle, and 0 is made current afterwards.
            Host.Type("_Layer Empty");
            Host.Type("_Layer Full");
            Host.Type("_Rectangle 0,0 10,10");
            Host.Type("_Layer 0");
            Host.Behind("LayerManager", Acute.Cmd.LayerManager.Entry.Run);
            // With null text the engine gets no settings, and the run relies on the panel's
            // defaults.
            Type("28,x", null, "LayerManager");
            Assert.True(Layer(doc, "Empty") < 0);
            Assert.True(Layer(doc, "Full") >= 0);
        }

        // ---- DimManager: two texts and two dimensions ----

        static RhinoDoc TextsAndDims()
        {
            var doc = Host.NewDoc();
            var style = doc.DimStyles.Current;
            // Both texts use the current style's text height. They sit at y 20 and y 40, clear of
            // the dimensions below y 0.
            Host.Type("_Text 0,20 " + style.TextHeight + " A");
            Host.Type("_Text 0,40 " + style.TextHeight + " B");
            // Each dimension measures 100 along X. For x = 0 its points are (0,0) and (100,0) with
            // the line at (50,-10). For x = 200 they are (200,0) and (300,0) with the line at
            // (250,-10).
            foreach (var x in new[] { 0.0, 200.0 })
                doc.Objects.AddLinearDimension(LinearDimension.Create(AnnotationType.Aligned, style, Plane.WorldXY, Vector3d.XAxis,
                    new Point3d(x, 0, 0), new Point3d(x + 100, 0, 0), new Point3d(x + 50, -10, 0), 0));
            // The DimManager entry is registered before the document is returned, so each caller
            // can type "DimManager" straight away.
            Host.Behind("DimManager", Acute.Cmd.DimManager.Entry.Run);
            return doc;
        }

        /// <summary>
        /// TextEntity is not a Dimension, so these two filters never share an object. The tests use
        /// them to check that each type was handled on its own.
        /// </summary>
        static RhinoObject[] Texts(RhinoDoc doc) => doc.Objects.Where(o => o.Geometry is TextEntity).ToArray();
        static RhinoObject[] Dims(RhinoDoc doc) => doc.Objects.Where(o => o.Geometry is Dimension).ToArray();

        [Fact]
        public void DimManager_TickedTypesMovedToLayerAndCountedOnce()
        {
            var doc = TextsAndDims();
            // tText=0 unticks texts, so only dimensions move. The move code appears twice, so the
            // job runs twice in one session.
            var o = Type("18,18,x", "tText=0;layer=Dims", "DimManager");
            Assert.All(Dims(doc), d => Assert.Equal(Layer(doc, "Dims"), d.Attributes.LayerIndex));
            Assert.All(Texts(doc), t => Assert.NotEqual(Layer(doc, "Dims"), t.Attributes.LayerIndex));
            // The two dimensions are moved on the first run.
            Assert.Contains("全部标注 2 条移到了图层「Dims」", o);
            Assert.Contains("全部标注 0 条移到了图层「Dims」", o);   // the second run moves none
        }

        [Fact]
        public void DimManager_ScaleSetOnTickedTypesOnly()
        {
            var doc = TextsAndDims();
            // tDim=0 unticks dimensions, so only the two texts get scale 2. The dimensions must
            // stay at scale 1.
            Type("4,x", "tDim=0;scale=2", "DimManager");
            // SizeScale is compared to 6 decimal places, so tiny floating-point error in the
            // stored scale does not fail the test.
            Assert.All(Texts(doc), t => Assert.Equal(2, Acute.Cmd.DimManager.DmEngine.SizeScale(doc, (AnnotationBase)t.Geometry), 6));
            Assert.All(Dims(doc), d => Assert.Equal(1, Acute.Cmd.DimManager.DmEngine.SizeScale(doc, (AnnotationBase)d.Geometry), 6));
        }

        [Fact]
        public void DimManager_PrefixAndSuffixOnDimensions()
        {
            var doc = TextsAndDims();
            // Prefix and suffix apply only to dimensions, so the texts must keep their plain text
            // "A" and "B". They are sorted because the object order is not checked.
            Type("10,x", "prefix=Φ;suffix=T", "DimManager");
            Assert.All(Dims(doc), d => Assert.Equal(("Φ", "T"), (((Dimension)d.Geometry).Prefix, ((Dimension)d.Geometry).Suffix)));
            Assert.Equal(new[] { "A", "B" }, Texts(doc).Select(t => ((TextEntity)t.Geometry).PlainText).OrderBy(s => s));
        }

        [Fact]
        public void DimManager_DeleteRemovesOnlyTheTickedType()
        {
            var doc = TextsAndDims();
            // With dimensions unticked, the delete hits the two texts only, and both dimensions
            // remain.
            Type("2,x", "tDim=0", "DimManager");
            Assert.Empty(Texts(doc));
            Assert.Equal(2, Dims(doc).Length);
        }

        [Fact]
        public void DimManager_HiddenDimensionsStayOutOfSelectAllAndItsDelete()
        {
            var doc = TextsAndDims();
            Type("21,x", "tText=0", "DimManager");   // hide the dimensions
            // SelAll runs after the hide, so the hidden dimensions are left out of the selection.
            Host.Type("_SelAll");
            // With the delete limited to the selection, only the texts can go, which is why the
            // count of two dimensions must hold.
            Type("2,x", "scope=1", "DimManager");    // delete the selected annotations
            Assert.Empty(Texts(doc));
            Assert.Equal(2, Dims(doc).Length);
        }

        // ---- BatchPrint: two frames on the frame layer ----

        static RhinoDoc TwoFrames()
        {
            var doc = Host.NewDoc();
            // 图框 is made current, so both rectangles land on it.
            Host.Type("_Layer 图框");
            // The two frames are 420×297 each. The second starts at x 500, so the frames are 80
            // apart.
            Host.Type("_Rectangle 0,0 420,297");
            Host.Type("_Rectangle 500,0 920,297");
            Host.Behind("BatchPrint", Acute.Cmd.BatchPrint.Entry.Run);
            return doc;
        }

        [Fact]
        public void BatchPrint_OnePdfPerFrameFromTheListKeptOverAReopen()
        {
            TwoFrames();
            // The folder is resolved against the current directory and removed first, so the file
            // list holds only this run's PDFs.
            string dir = Path.GetFullPath("bp_each");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // The same codes and text are sent twice. The second run outputs only because the
            // frame list found by the first run is still there when the panel opens again.
            string codes = "1,x,13,x", text = "outMode=1;pdfPath=" + dir;
            Type(codes, text, "BatchPrint");            // detect, then close
            var o = Type(codes, text, "BatchPrint");    // opened again: output
            Assert.Contains("已保存 2 个单独 PDF", o);
            var files = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f).ToArray();
            // The two files take running numbers in frame order, and they are sorted so the
            // comparison does not depend on the order the files are listed.
            Assert.Equal(new[] { "未命名图纸-1.pdf", "未命名图纸-2.pdf" }, files);
            // The PDFs are read as plain text. No file may hold a "page 2:" marker, so each file
            // holds a single frame.
            Assert.All(files, f => Assert.DoesNotContain("page 2:", File.ReadAllText(Path.Combine(dir, f))));
        }

        [Fact]
        public void BatchPrint_MergedPdfOfAllFrames()
        {
            TwoFrames();
            string pdf = Path.GetFullPath("bp_all.pdf");
            // File.Delete does not throw when the file is missing, so a first run needs no
            // existence check.
            File.Delete(pdf);
            Type("1,13,x", "pdfPath=" + pdf, "BatchPrint");   // output mode: merged, as the window starts
            // A second-page marker in the single file shows that both frames went into one merged
            // PDF.
            Assert.Contains("page 2:", File.ReadAllText(pdf));
        }

        // ---- AutoFrame ----

        [Fact]
        public void AutoFrame_A4PortraitChoiceGivesA4PortraitFrames()
        {
            var doc = Host.NewDoc();
            // The part is a single 100×60 rectangle. Its serial number is later typed as the
            // answer to the tool's object prompt.
            Host.Type("_Rectangle 0,0 100,60");
            var part = doc.Objects.Single();
            Host.Behind("AutoFrame", Acute.Cmd.AutoFrame.Entry.Run);
            var o = Type("1,10,x", "paperKind=1;orientMode=2", "AutoFrame", "" + part.RuntimeSerialNumber, "", "");
            int frameLayer = Layer(doc, "图框");
            // Only curves on the frame layer count, so the part itself never enters the sizes
            // checked.
            var boxes = doc.Objects.Where(x => x.Attributes.LayerIndex == frameLayer && x.Geometry is Curve)
                .Select(x => x.Geometry.GetBoundingBox(true)).ToList();
            // At least one frame must measure 210×297, the A4 portrait size in millimetres, within
            // 1e-6.
            Assert.Contains(boxes, b => Math.Abs(b.Max.X - b.Min.X - 210) < 1e-6 && Math.Abs(b.Max.Y - b.Min.Y - 297) < 1e-6);
            // No frame may be wider than 210, which rules out any landscape or larger sheet.
            Assert.DoesNotContain(boxes, b => b.Max.X - b.Min.X > 210 + 1e-6);
        }

        // ---- BatchSetXYZ ----

        [Fact]
        public void BatchSetXYZ_NudgeOnYResizesTheSelectionByTheStep()
        {
            var doc = Host.NewDoc();
            string saved = Acute.Cmd._AcuteIni.AcuteIni.PathOf("RhinoBatchResizeXyz.json");
            if (File.Exists(saved)) File.Delete(saved);   // the default step, 10
            Host.Type("_Rectangle 0,0 100,50");
            Host.Type("_SelAll");
            Host.Behind("BatchSetXYZ", Acute.Cmd.BatchSetXYZ.Entry.Run);
            // With no saved settings, the "n1" code must grow the 100×50 rectangle to 100×60. Only
            // Y changes, by the default step of 10.
            Type("n1", null, "BatchSetXYZ");
            var bb = doc.Objects.Single().Geometry.GetBoundingBox(true);
            // Rounding to 9 decimals absorbs floating-point error from the scaling before the
            // exact comparison.
            Assert.Equal((100.0, 60.0), (Math.Round(bb.Max.X - bb.Min.X, 9), Math.Round(bb.Max.Y - bb.Min.Y, 9)));
        }

        // ---- ShareModel ----

        [Fact]
        public void ShareModel_FailureTextPrintedWhenNoServiceAnswers()
        {
            Host.NewDoc();
            Host.Type("_Rectangle 0,0 10,10");
            Host.Type("_SelAll");
            // Binding to port 0 makes the system pick a free port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            // The listener stops before the request, so nothing answers on that port and the
            // upload's connection is refused.
            l.Stop();
            Environment.SetEnvironmentVariable("ACUTE_SHARE_API", "http://127.0.0.1:" + port);
            try
            {
                Host.Behind("ShareModel", Acute.Cmd.ShareModel.Entry.Run);
                // Generate (2), then polls with nothing pressed while the upload fails in the background.
                string codes = "2," + string.Join(",", Enumerable.Repeat("0", 4000));
                // Several thousand "0" codes keep the panel polling while the upload fails in the
                // background.
                var o = Type(codes, null, "ShareModel");
                // The panel is typed again up to 90 times, 50 ms apart (about 4.5 s), adding each
                // output until the failure text appears. Without this the check could run before
                // the background upload has finished.
                for (int i = 0; i < 90 && !o.Contains("上传失败"); i++) { Thread.Sleep(50); o += Type(codes, null, ""); }
                Assert.Contains("上传失败：连不上分享服务", o);
            }
            finally { Environment.SetEnvironmentVariable("ACUTE_SHARE_API", null); Type("x", null, ""); }   // closes the panel
        }
    }
}
