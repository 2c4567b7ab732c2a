/*
 * Drives the split, joint, corner, remnant, box, section-unfold and sheet-metal tools end to end
 * inside a Rhino document, then checks the geometry, text and messages they leave. Each scenario
 * starts a new document through Host, writes or deletes the tool's remembered settings file, draws
 * input with typed commands, and runs the tool via ToolRun with scripted panel action codes and
 * command-line answers. Rule tests call engine helpers directly with chosen numbers. The static
 * helpers read curves, texts and widths back out of the document, and UnrollLabels reads the
 * layout tool's desktop log.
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
    /// <summary>
    /// Every fact here passes the xunit output helper to ToolRun, and most assert on the tool's
    /// returned command-line text.
    /// </summary>
    public class SplitUnfoldTests
    {
        readonly ITestOutputHelper _out;
        /// <summary>
        /// xunit supplies the output helper for each test instance.
        /// </summary>
        public SplitUnfoldTests(ITestOutputHelper o) { _out = o; }

        /// <summary>
        /// Collects every curve in the document, open or closed, in the order the document lists
        /// objects.
        /// </summary>
        static Curve[] Curves(RhinoDoc d) => d.Objects.Select(o => o.Geometry).OfType<Curve>().ToArray();
        static string[] Texts(RhinoDoc d) => d.Objects.Select(o => o.Geometry).OfType<TextEntity>().Select(t => t.PlainText).ToArray();
        /// <summary>
        /// Width along world X of the tight bounding box. For the 5000-long rectangle cut in three,
        /// this is 5000/3 ≈ 1666.67 per piece.
        /// </summary>
        static double W(GeometryBase g) { var b = g.GetBoundingBox(true); return b.Max.X - b.Min.X; }

        /// <summary>
        /// Action codes are a comma-separated string such as "1,3", or null when the tool opens no
        /// panel. Each answer string is one command-line reply.
        /// </summary>
        string Run(string name, Action entry, string actions, params string[] answers) => ToolRun.Run(_out, name, entry, actions, answers);

        /// <summary>Writes a tool's remembered settings file, as the panel would have left it.</summary>
        static void Settings(string file, params string[] lines) => ToolRun.Settings(file, lines);
        /// <summary>
        /// Deletes the settings file, so the tool starts from its built-in defaults.
        /// </summary>
        static void Fresh(string file) => ToolRun.Fresh(file);

        [Fact]
        public void SplitObject_LongRectangleCutIntoSheetSizedPieces()
        {
            var doc = Host.NewDoc();
            // With no lines, the settings file exists but is empty.
            Settings("RhinoSplitObject.txt");
            Host.Type("_Rectangle 0,0 5000,1000");
            // Two cuts on a 5000 length give three pieces of about 1666.67 each. The message
            // counts the cuts and the pieces.
            var o = Run("SplitObject", Acute.Cmd.SplitObject.Entry.Run, "1,3", "1", "");
            var c = Curves(doc).Where(x => x.IsClosed).ToArray();
            Assert.Equal(3, c.Length);
            Assert.All(c, x => Assert.Equal(5000 / 3.0, W(x), 2));
            Assert.Equal(4, Texts(doc).Length);   // each cut labelled on both sides
            Assert.Contains("已分割：2 刀，切出 3 块", o);
        }

        [Fact]
        public void SplitObject_CountModeSquareTenonsAndOpenLineRefused()
        {
            var doc = Host.NewDoc();
            // Count mode with three pieces, tenons on, tenon style 1, numbering off.
            Settings("RhinoSplitObject.txt", "splitMode=1", "splitCount=3", "tenon=1", "tenonStyle=1", "number=0");
            Host.Type("_Line 0,-100 600,-100");
            // The open line alone is refused with a message, and nothing is split.
            var o = Run("SplitObject", Acute.Cmd.SplitObject.Entry.Run, "1", "1");
            Assert.Contains("选中的线里没有闭合轮廓", o);
            Host.Type("_SelNone"); Host.Type("_Rectangle 0,0 3000,600"); Host.Type("_SelNone");
            o = Run("SplitObject", Acute.Cmd.SplitObject.Entry.Run, "1,3", "2");
            var w = Curves(doc).Where(x => x.IsClosed).Select(W).ToArray();
            Assert.Equal(3, w.Length);
            // 3000 / 3 = 1000 per piece. Two pieces grow by 25 where a square tenon sticks out
            // past the cut.
            Assert.Equal(new[] { 1000.0, 1025, 1025 }, w.Select(x => Math.Round(x, 3)).OrderBy(x => x));   // square tenons alternate
        }

        [Fact]
        public void San_TriangleTeethCutTwoRectangles()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoJointSplitConfig.txt");
            Host.Type("_Rectangle 0,0 1000,200"); Host.Type("_Rectangle 0,300 1000,500");
            // Two rectangles are picked, and the cut line runs from 500,-50 to 500,550, so it
            // crosses both of them.
            var o = Run("san", Acute.Cmd.san.Entry.Run, "0", "1,2", "500,-50", "500,550", "800,100");
            var c = Curves(doc).Where(x => x.IsClosed).OrderBy(x => x.GetBoundingBox(true).Min.Y).ThenBy(x => x.GetBoundingBox(true).Min.X).ToArray();
            Assert.Equal(4, c.Length);
            // Pieces are sorted by lowest Y, then by X. The left and right halves of each
            // rectangle have equal perimeter, because the teeth keep both sides the same length.
            Assert.Equal(c[0].GetLength(), c[1].GetLength(), 6); Assert.Equal(c[2].GetLength(), c[3].GetLength(), 6);
            // Flat halves would sum to exactly 1000. The interlocking teeth make each half reach
            // past x = 500.
            Assert.True(W(c[0]) + W(c[1]) > 1000 + 1, "teeth cross the cut line");
        }

        [Fact]
        public void CornerSplit_DoubleFrameGivesFourMitredStrips()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoCornerSplitConfig.txt");
            Host.Type("_Rectangle 0,0 1000,600"); Host.Type("_Rectangle 50,50 950,550");
            var o = Run("CornerSplit", Acute.Cmd.CornerSplit.Entry.Run, "0", "1,2", "");
            // The frame area is 1000·600 − 900·500 = 150000. Mitred strips 50 wide are trapezoids:
            // (1000+900)/2·50 = 47500 for the long sides and (600+500)/2·50 = 27500 for the short
            // sides.
            var areas = Curves(doc).Where(x => x.IsClosed).Select(x => Math.Round(AreaMassProperties.Compute(x).Area, 3)).OrderBy(a => a);
            Assert.Equal(new[] { 27500.0, 27500, 47500, 47500 }, areas);   // mitred: trapezoids
            // Each corner label text appears exactly twice, and there are four distinct labels.
            Assert.All(Texts(doc).GroupBy(t => t), g => Assert.Equal(2, g.Count()));   // each corner labelled on both strips
            Assert.Equal(4, Texts(doc).Distinct().Count());
        }

        [Fact]
        public void RemnantCreate_FrameWithPartsGivesOneStoredPiece()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoRemnant.txt"); Fresh("RhinoRemnantLib.txt");
            Host.Type("_Rectangle 0,0 3000,1500"); Host.Type("_Rectangle 0,0 1000,1500"); Host.Type("_Rectangle 1000,0 2000,700");
            var o = Run("RemnantCreate", Acute.Cmd.RemnantCreate.Entry.Run, null, "缩进=0", "1", "");
            // Takes the first closed curve after the first three document objects, so the three
            // typed rectangles must come first in the object order.
            var piece = Curves(doc).Skip(3).First(x => x.IsClosed);
            // The remnant is the 3000×1500 sheet minus the 1000×1500 and 1000×700 parts: 4500000 −
            // 1500000 − 700000 = 2300000.
            Assert.Equal(3000 * 1500 - 1000 * 1500 - 1000 * 700, AreaMassProperties.Compute(piece).Area, 3);
            Assert.Equal("YL0001", doc.Objects.First(x => x.Geometry == piece || x.Attributes.LayerIndex == doc.Layers.FindByFullPath("余料", -1)).Attributes.Name);
            Assert.NotEmpty(doc.Objects.Where(x => x.Attributes.LayerIndex == doc.Layers.FindByFullPath("余料打标", -1)));
            // The second run enters a 500*400 size by hand, places it at 5000,0, and gets the next
            // number.
            o = Run("RemnantCreate", Acute.Cmd.RemnantCreate.Entry.Run, null, "500*400", "5000,0", "", "");
            Assert.Contains(doc.Objects, x => x.Attributes.Name == "YL0002");
            // The library file must list both stored pieces after the two runs.
            var lib = File.ReadAllText(Acute.Cmd._AcuteIni.AcuteIni.PathOf("RhinoRemnantLib.txt"));
            Assert.Contains("YL0001", lib); Assert.Contains("YL0002", lib);
        }

        [Fact]
        public void BoxGenerate_EightGroupedStripsAndTooThinBottomRefused()
        {
            var doc = Host.NewDoc();
            // The bottom thickness of 20 is below the 30 minimum, so the tool refuses and adds
            // nothing.
            var o = Run("BoxGenerate", Acute.Cmd.BoxGenerate.Entry.Run, "2", "600", "800", "20", "30");
            Assert.Contains("底厚至少 30", o);
            Assert.Empty(doc.Objects);
            o = Run("BoxGenerate", Acute.Cmd.BoxGenerate.Entry.Run, "2", "600", "800", "40", "30", "");
            // GetGroupList returns null for an ungrouped object, hence the empty fallback. Eight
            // distinct group indices means eight grouped strips.
            Assert.Equal(8, doc.Objects.SelectMany(x => x.Attributes.GetGroupList() ?? new int[0]).Distinct().Count());
        }

        [Fact]
        public void DualSectionUnfold_TwoUSectionsGiveFlatWithFourBends()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoDualSectionUnfold.txt");
            // The first U section has sides 20 + 100 + 20 = 140, and the second has 20 + 60 + 20 =
            // 100. Their bases 100 and 60 cross.
            Host.Type("_Polyline 0,20 0,0 100,0 100,20 "); Host.Type("_Polyline 30,-30 50,-30 50,30 30,30 ");
            var o = Run("DualSectionUnfold", Acute.Cmd.DualSectionUnfold.Entry.Run, null, "1,2", "");
            Assert.Contains("展开料 140 × 100，底板 100 × 60，折弯 4 道", o);
            // Skips the two typed polylines. The four straight curves left are the bend lines.
            Assert.Equal(4, Curves(doc).Skip(2).Count(x => x.IsLinear()));
            Assert.Contains(Texts(doc), t => t.Contains("展开：140 × 100（折弯 4 道）"));
        }

        [Fact]
        public void SmartUnfoldFromLargest_BoxNetPlacedAtPoint()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoSmartUnrollConfig.txt");
            Host.Type("_Box 0,0 100,50 30");
            var o = Run("SmartUnfoldFromLargest", Acute.Cmd.SmartUnfoldFromLargest.Entry.Run, null, "1", "500,0");
            // The unfolded outline is expected to be the only object on layer "0".
            var outline = doc.Objects.Single(x => x.Attributes.LayerIndex == doc.Layers.FindByFullPath("0", -1)).Geometry.GetBoundingBox(true);
            // A 100×50×30 box net placed at 500,0 spans 110 along X (50 + 2·30) and 260 along Y
            // (2·100 + 2·30).
            Assert.Equal(new Point3d(500, 0, 0), outline.Min, new Host.PointTol()); Assert.Equal(new Point3d(610, 260, 0), outline.Max, new Host.PointTol());
            int bend = doc.Layers.FindByFullPath("临时切割", -1);
            // Bend lines total 350: two 100-long edges and three 50-long edges.
            Assert.Equal(2 * 100 + 3 * 50, doc.Objects.Where(x => x.Attributes.LayerIndex == bend).Sum(x => ((Curve)x.Geometry).GetLength()), 6);
            // A flat panel made of two faces side by side unfolds with its one real bend only.
            Host.NewDoc();
            // Builds one planar face from a closed polyline through the given corners.
            Brep Face(params Point3d[] p) => Brep.CreatePlanarBreps(new PolylineCurve(p.Concat(new[] { p[0] })), 0.001)[0];
            doc.Objects.AddBrep(Brep.JoinBreps(new[] {
                Face(new Point3d(0, 0, 0), new Point3d(50, 0, 0), new Point3d(50, 50, 0), new Point3d(0, 50, 0)),
                Face(new Point3d(50, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 50, 0), new Point3d(50, 50, 0)),
                Face(new Point3d(100, 0, 0), new Point3d(100, 50, 0), new Point3d(100, 50, 20), new Point3d(100, 0, 20)) }, 0.001).Single());
            // Two coplanar 50×50 faces plus one vertical face. Only the 50-long edge at x = 100
            // folds, so the shared seam at x = 50 must not count as a bend.
            Run("SmartUnfoldFromLargest", Acute.Cmd.SmartUnfoldFromLargest.Entry.Run, null, "1", "500,0");
            bend = doc.Layers.FindByFullPath("临时切割", -1);
            Assert.Equal(50, doc.Objects.Where(x => x.Attributes.LayerIndex == bend).Sum(x => ((Curve)x.Geometry).GetLength()), 6);
        }
    
        /// <summary>
        /// Returns the geometry of all objects on a layer, matched by full path. A missing layer
        /// gives -1, which no object's layer index matches, so the array is empty.
        /// </summary>
        static GeometryBase[] OnLayer(RhinoDoc d, string layer)
        {
            int i = d.Layers.FindByFullPath(layer, -1);
            return d.Objects.Where(o => o.Attributes.LayerIndex == i).Select(o => o.Geometry).ToArray();
        }
        /// <summary>
        /// The layout tool's log sits on the desktop. Tests delete it first, so it holds only the
        /// current run.
        /// </summary>
        static string UnrollLog => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SmartUnrollLayout.log");
        /// <summary>The labels SmartUnrollLayout drew since its log was emptied, as the log names them (the drawn ones end as curves).</summary>
        static string[] UnrollLabels() => File.ReadAllLines(UnrollLog).Where(l => l.Contains("开始输出编号: ")).Select(l => l.Substring(l.IndexOf("开始输出编号: ") + 8)).ToArray();
        /// <summary>
        /// Plain text of the text objects on one layer.
        /// </summary>
        static string[] TextsOn(RhinoDoc d, string layer) => OnLayer(d, layer).OfType<TextEntity>().Select(t => t.PlainText).ToArray();

        [Fact]
        public void SheetMetalUnfold_BoxFlatWithBendLinesAndNotes()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoSheetMetalUnfold.txt");
            Host.Type("_Box 0,0 100,50 30");
            // A closed box is unfolded anyway, with a warning that counts the closed solids.
            var o = Run("SheetMetalUnfold", Acute.Cmd.SheetMetalUnfold.Entry.Run, "1", "1", "500,0", "", "");
            Assert.Contains("选中的有 1 个是封闭实体", o);   // a closed solid is unfolded, with a warning
            var flat = OnLayer(doc, "0").OfType<Curve>().Single().GetBoundingBox(true);
            // The flat is 110 × 260, the same box net as in the unfold-from-largest test.
            Assert.Equal((110.0, 260.0), (Math.Round(flat.Max.X - flat.Min.X, 6), Math.Round(flat.Max.Y - flat.Min.Y, 6)));
            // Five downward bend lines join the six faces of the net.
            Assert.Equal(5, OnLayer(doc, "折弯线-下折").OfType<Curve>().Count());
            Assert.Contains("编号：A1", TextsOn(doc, "图纸说明")); Assert.Contains("数量：1", TextsOn(doc, "图纸说明"));
            // The leftmost frame's lower corner lands on the picked point 500,0.
            Assert.Equal(new Point3d(500, 0, 0), OnLayer(doc, "图框").OfType<Curve>().Select(c => c.GetBoundingBox(true).Min).OrderBy(p => p.X).First(), new Host.PointTol());
        }

        [Fact]
        public void SmartUnrollLayout_FlatsInARowLabelledByFamily()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoSmartUnrollLayoutSettings.txt");
            File.Delete(UnrollLog);
            // Two equal 100×50×30 boxes and one 100×80×30 box. Two distinct shapes give two
            // families.
            Host.Type("_Box 0,0 100,50 30"); Host.Type("_Box 200,0 300,50 30"); Host.Type("_Box 0,3000 100,3080 30");
            var o = Run("SmartUnrollLayout", Acute.Cmd.SmartUnrollLayout.Entry.Run, "0", "all", "", "");
            Assert.Contains("分出 2 个族", o);
            var labels = UnrollLabels();
            // Flats lie on layer "0", sorted left to right, with each bottom at Y = 0.
            var flats = OnLayer(doc, "0").Select(g => g.GetBoundingBox(true)).OrderBy(b => b.Min.X).ToArray();
            Assert.Equal(3, flats.Length);
            Assert.All(flats, b => Assert.Equal(0, b.Min.Y, 6));
            // Each flat must end before the next one begins, so they do not overlap.
            Assert.True(flats[0].Max.X < flats[1].Min.X && flats[1].Max.X < flats[2].Min.X, "in a row, apart");
            // the upper part is family A, the two lower ones family B, each numbered from 01
            Assert.Equal(new[] { "A-01", "B-01", "B-02" }, labels.OrderBy(t => t));
            // the labels end as closed curves on the mark layer
            Assert.Empty(Texts(doc));
            // The labels end as three closed curves on the mark layer, one per part, and no text
            // objects remain.
            Assert.Equal(3, OnLayer(doc, "打标图层").OfType<Curve>().Count(c => c.IsClosed));
        }
    
        // ---- rules ----

        [Fact]
        public void SplitObject_SplitLayerByPathOrNameAnyCaseAndMissingOneIsMarked()
        {
            var doc = Host.NewDoc();
            Host.Type("_Layer Parts::Cut");
            // Looks up the nested layer's index after the typed command creates it.
            int cut = doc.Layers.FindByFullPath("Parts::Cut", -1);
            // A blank name means any layer and returns -1.
            Assert.Equal(-1, Acute.Cmd.SplitObject.SoEngine.SplitLayerIndex(doc, " "));      // none named: any layer
            Assert.Equal(cut, Acute.Cmd.SplitObject.SoEngine.SplitLayerIndex(doc, "Parts::Cut"));
            // A lowercase leaf name finds the nested layer, so matching ignores case and the
            // parent path.
            Assert.Equal(cut, Acute.Cmd.SplitObject.SoEngine.SplitLayerIndex(doc, "cut"));
            // A named layer that is missing returns -2, which is distinct from the "any layer"
            // value.
            Assert.Equal(-2, Acute.Cmd.SplitObject.SoEngine.SplitLayerIndex(doc, "Nope"));  // named but missing: the pick stops
        }

        [Fact]
        public void Remnant_SizeTextAndNarrowOrInsetPieces()
        {
            double w, h;
            // Spaces around the text are trimmed, and "x" works as the separator.
            Assert.True(Acute.Cmd._AcuteRemnant.RemnantCore.ParseSize(" 2440x1220 ", out w, out h));
            Assert.Equal((2440.0, 1220.0), (w, h));
            // The "×" sign and decimals are accepted.
            Assert.True(Acute.Cmd._AcuteRemnant.RemnantCore.ParseSize("1.5×2", out w, out h));
            // A single number fails, and so does a zero side.
            Assert.False(Acute.Cmd._AcuteRemnant.RemnantCore.ParseSize("3000", out w, out h));
            Assert.False(Acute.Cmd._AcuteRemnant.RemnantCore.ParseSize("3000*0", out w, out h));
            // A 1000×500 board with a 600-wide part against its left edge leaves a 400×500 strip
            // on the right.
            var board = new Acute.Cmd._AcuteRemnant.RemRect(0, 0, 1000, 500);
            Func<double, double, Acute.Cmd._AcuteRemnant.RemnantOpt> opt = (inset, min) => new Acute.Cmd._AcuteRemnant.RemnantOpt { Inset = inset, MinWidth = min };
            var part = new[] { new Acute.Cmd._AcuteRemnant.RemRect(0, 0, 600, 500) };
            // Flattens each remnant box to X0, Y0, X1, Y1, rounded to six places.
            Func<double, double, double[]> box = (inset, min) => Acute.Cmd._AcuteRemnant.RemnantCore.Compute(board, part, opt(inset, min))
                .SelectMany(x => new[] { x.Box.X0, x.Box.Y0, x.Box.X1, x.Box.Y1 }).Select(v => Math.Round(v, 6)).ToArray();
            Assert.Equal(new[] { 600.0, 0, 1000, 500 }, box(0, 100));
            Assert.Equal(new[] { 610.0, 10, 990, 490 }, box(10, 100));   // inset from the part and the sheet's edges
            // The 400-wide strip is under the 500 minimum, so no remnant is returned.
            Assert.Empty(box(0, 500));                                   // narrower than the minimum width
        }

        [Fact]
        public void BoxGenerate_LimitsAreCheckedBottomLidWidthLength()
        {
            // Length 700, width 500, bottom 30 and lid 25 all pass, giving null.
            Assert.Null(Acute.Cmd.BoxGenerate.BoxFlat.Check(700, 500, 30, 25));
            // Bottom thickness is checked first: it is reported even though the lid of 0 and the
            // small sizes would also fail.
            Assert.StartsWith("底厚至少", Acute.Cmd.BoxGenerate.BoxFlat.Check(100, 100, 2001, 0));
            // A lid of 24 is one under its minimum of 25.
            Assert.StartsWith("盖厚至少 25", Acute.Cmd.BoxGenerate.BoxFlat.Check(100, 100, 30, 24));
            // Width is reported before length, even though length 100 is also below 700.
            Assert.Equal("宽至少 500", Acute.Cmd.BoxGenerate.BoxFlat.Check(100, 499, 30, 25));
            Assert.Equal("长至少 700", Acute.Cmd.BoxGenerate.BoxFlat.Check(20001, 500, 30, 25));
        }

        [Fact]
        public void SmartUnrollLayout_FamilyLettersRunPastZ()
        {
            // Index -1 maps to letter A like index 0. Counters pad to two digits.
            Assert.Equal("A-01", Acute.Cmd.SmartUnrollLayout.Entry.FamilyCounterId(-1, 1));
            // Index 25 is Z, and a counter of 100 keeps all three digits.
            Assert.Equal("Z-100", Acute.Cmd.SmartUnrollLayout.Entry.FamilyCounterId(25, 100));
            // Past Z, the letters continue as two-letter names: 26 → AA, 52 → BA.
            Assert.Equal("AA-02", Acute.Cmd.SmartUnrollLayout.Entry.FamilyCounterId(26, 2));
            Assert.Equal("BA-01", Acute.Cmd.SmartUnrollLayout.Entry.FamilyCounterId(52, 1));
        }

        [Fact]
        public void DualSectionUnfold_DeductionTakenOffAtEveryBend()
        {
            var doc = Host.NewDoc();
            // Deduct 2 at each bend. Two bends per direction give 140 − 4 = 136 and 100 − 4 = 96.
            Settings("RhinoDualSectionUnfold.txt", "deductOn=1", "deductVal=2");
            Host.Type("_Polyline 0,20 0,0 100,0 100,20 "); Host.Type("_Polyline 30,-30 50,-30 50,30 30,30 ");
            var o = Run("DualSectionUnfold", Acute.Cmd.DualSectionUnfold.Entry.Run, null, "1,2", "");
            Assert.Contains("展开料 136 × 96", o); Assert.Contains("(每折扣除 2)", o);
        }
    
        [Fact]
        public void CornerSplit_SingleOutlineCutBetweenTwoPickedCorners()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoCornerSplitConfig.txt");
            // An L outline: 100×50 plus 50×50 is 7500 in area.
            Host.Type("_Polyline 0,0 100,0 100,100 50,100 50,50 0,50 0,0 ");
            // Cutting between the corner at 50,50 and the corner at 100,0 halves it into two
            // pieces of 3750.
            var o = Run("CornerSplit", Acute.Cmd.CornerSplit.Entry.Run, "0", "1", "50,50", "100,0", "");
            var c = Curves(doc);
            Assert.Equal(2, c.Length);
            Assert.All(c, x => { Assert.True(x.IsClosed); Assert.Equal(3750, AreaMassProperties.Compute(x).Area, 3); });
        }
    
        [Fact]
        public void SmartUnrollLayout_WithoutFamiliesPrefixAndStartNumberAndSpacing()
        {
            var doc = Host.NewDoc();
            // Positional settings lines. The test expects labels P5 and P6 and a gap of 20, and
            // the first three lines hold 20, 5 and P.
            Settings("RhinoSmartUnrollLayoutSettings.txt", "20", "5", "P", "", "", "SLF-RHN Architect", "", "", "", "0", "开槽图层", "打标图层", "注释点", "", "", "", "0", "", "0", "2", "500", "v2");
            File.Delete(UnrollLog);
            Host.Type("_Box 0,0 100,50 30"); Host.Type("_Box 0,3000 100,3080 30");
            var o = Run("SmartUnrollLayout", Acute.Cmd.SmartUnrollLayout.Entry.Run, "0", "all", "", "");
            Assert.Equal(new[] { "P5", "P6" }, UnrollLabels().OrderBy(t => t));
            var b = OnLayer(doc, "0").Select(g => g.GetBoundingBox(true)).OrderBy(x => x.Min.X).ToArray();
            // The gap between the two flats along X is exactly the spacing.
            Assert.Equal(20, b[1].Min.X - b[0].Max.X, 6);
        }

        [Fact]
        public void SmartUnfoldFromLargest_EscAtPlacementAddsNothing()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoSmartUnrollConfig.txt");
            Host.Type("_Box 0,0 100,50 30");
            // The "!" answer cancels placement, so only the typed box remains.
            var o = Run("SmartUnfoldFromLargest", Acute.Cmd.SmartUnfoldFromLargest.Entry.Run, null, "1", "!");
            Assert.Contains("已取消放置，该件未展开。", o);
            Assert.Single(doc.Objects);
        }

        [Fact]
        public void BoxGenerate_SaveButtonOnlyKeepsTheValues()
        {
            var doc = Host.NewDoc();
            var cfg = Acute.Cmd._AcuteIni.AcuteIni.PathOf("RhinoBoxGenerate.txt");
            // Five comma-separated values are written before the run.
            File.WriteAllText(cfg, "700,500,30,25,99");
            var o = Run("BoxGenerate", Acute.Cmd.BoxGenerate.Entry.Run, "1");
            Assert.Empty(doc.Objects);
            // After the save action the file holds the first four values separated by spaces, and
            // no geometry is added.
            Assert.Equal("700 500 30 25", File.ReadAllText(cfg));
        }

        [Fact]
        public void SplitObject_SplitLayerEnterTakesItAndInnerObjectsFollow()
        {
            var doc = Host.NewDoc();
            // Only outlines on layer Cut are split.
            Settings("RhinoSplitObject.txt", "splitLayer=Cut");
            Host.Type("_Layer Cut"); Host.Type("_Rectangle 0,0 5000,1000");
            // The circle lies inside the Cut rectangle. The second rectangle is on another layer.
            Host.Type("_Layer Other"); Host.Type("_Rectangle 0,2000 5000,3000"); Host.Type("_Circle 500,500 100"); Host.Type("_SelNone");
            var o = Run("SplitObject", Acute.Cmd.SplitObject.Entry.Run, "1,3", "");
            // The message reports one inner object that moves along with its piece.
            Assert.Contains("1 个里面的对象跟着块走", o);
            int cut = doc.Layers.FindByFullPath("Cut", -1);
            // The Cut rectangle becomes three curves on that layer.
            Assert.Equal(3, doc.Objects.Count(x => x.Attributes.LayerIndex == cut && x.Geometry is Curve));
            // The 5000-wide rectangle at 0,2000 on the other layer stays whole.
            Assert.Contains(Curves(doc), c => c.GetBoundingBox(true).Min.DistanceTo(new Point3d(0, 2000, 0)) < 1e-6 && W(c) == 5000);   // other layer: not cut
        }

        [Fact]
        public void RemnantCreate_AbortKeepsNothing()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoRemnant.txt"); Fresh("RhinoRemnantLib.txt");
            Host.Type("_Rectangle 0,0 3000,1500"); Host.Type("_Rectangle 0,0 1000,1500");
            // The abort answer ends the run before any remnant is stored.
            var o = Run("RemnantCreate", Acute.Cmd.RemnantCreate.Entry.Run, null, "1", "放弃");
            Assert.Contains("放弃了, 什么都没留", o);
            Assert.Equal(2, doc.Objects.Count());
            // No library file is written when the run is aborted.
            Assert.False(File.Exists(Acute.Cmd._AcuteIni.AcuteIni.PathOf("RhinoRemnantLib.txt")));
        }
    
        [Fact]
        public void SheetMetalUnfold_PresetSavedOverwrittenLoadedAndDeleted()
        {
            var doc = Host.NewDoc();
            // The preset file lives in the presets folder under the preset's name.
            var file = Path.Combine(Acute.Cmd._AcuteIni.AcuteIni.FolderOf("AcuteSheetPresets"), "Thin.txt");
            File.Delete(file);
            Settings("RhinoSheetMetalUnfold.txt", "presetName=Thin");
            // Four action codes produce, in order, the save, overwrite, apply and delete messages
            // checked below.
            var o = Run("SheetMetalUnfold", Acute.Cmd.SheetMetalUnfold.Entry.Run, "6,6,8,7");
            foreach (var m in new[] { "已保存「Thin」", "已覆盖「Thin」", "已套用「Thin」", "已删除「Thin」" }) Assert.Contains(m, o);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void SheetMetalUnfold_SamePartsMergedIntoOneFlatOfTwo()
        {
            var doc = Host.NewDoc();
            Settings("RhinoSheetMetalUnfold.txt", "mergeSame=1");
            Host.Type("_Box 0,0 100,50 30"); Host.Type("_Box 300,0 400,50 30");
            // The two identical boxes are merged.
            var o = Run("SheetMetalUnfold", Acute.Cmd.SheetMetalUnfold.Entry.Run, "1", "1,2", "500,0", "", "");
            // One flat on layer "0" carries quantity 2 in its notes.
            Assert.Single(OnLayer(doc, "0"));
            Assert.Contains("数量：2", TextsOn(doc, "图纸说明"));
        }

        [Fact]
        public void SheetMetalUnfold_SpreadGivesOnlyCutLinesAndMarks()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoSheetMetalUnfold.txt");
            Host.Type("_Box 0,0 100,50 30");
            var o = Run("SheetMetalUnfold", Acute.Cmd.SheetMetalUnfold.Entry.Run, "5", "1", "500,0", "", "");
            // Skips the typed box and collects the distinct layer paths of everything the tool
            // added.
            var layers = doc.Objects.Skip(1).Select(x => doc.Layers[x.Attributes.LayerIndex].FullPath).Distinct().OrderBy(n => n);
            Assert.Equal(new[] { "0", "打标图层", "折弯线-下折", "注释点" }.OrderBy(n => n), layers);   // no dimensions, notes or frame
        }
    
        [Fact]
        public void SheetMetalUnfold_BatchMarksAreKeptByTheUnfold()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoSheetMetalUnfold.txt");
            Host.Type("_Box 0,0 100,50 30"); Host.Type("_Box 300,0 400,50 30"); Host.Type("_Box 0,300 100,350 30");
            // the main panel opens the marking panel (3), which selects the parts (1) and bakes (5)
            var o = Run("SheetMetalUnfold", Acute.Cmd.SheetMetalUnfold.Entry.Run, "3,1,5", "all");
            Assert.Contains("批量打标：已给 3 个零件打上编号。", o);
            Assert.Equal(new[] { "A1", "A2", "A3" }, TextsOn(doc, "打标图层").OrderBy(t => t));
            // Unfolding the three marked boxes must reuse their marks as the drawing numbers.
            o = Run("SheetMetalUnfold", Acute.Cmd.SheetMetalUnfold.Entry.Run, "1", "1,2,3", "2000,0", "", "");
            Assert.Equal(new[] { "编号：A1", "编号：A2", "编号：A3" }, TextsOn(doc, "图纸说明").Where(t => t.StartsWith("编号")).OrderBy(t => t));
        }
    
        [Fact]
        public void DualSectionUnfold_SectionsNotCrossingTakeTheirLongestLines()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoDualSectionUnfold.txt");
            // The second section is shifted 300 in X, so the two sections do not cross.
            Host.Type("_Polyline 0,20 0,0 100,0 100,20 "); Host.Type("_Polyline 330,-30 350,-30 350,30 330,30 ");
            var o = Run("DualSectionUnfold", Acute.Cmd.DualSectionUnfold.Entry.Run, null, "1,2", "");
            // Each section uses its longest straight segment, 100 and 60, as the base, which gives
            // the same 140 × 100 as the crossing case.
            Assert.Contains("两条线没有交叉，各取最长的直线段当底板", o);
            Assert.Contains("展开料 140 × 100", o);
        }
    }

    /// <summary>Shared by the split/unfold, solid/flange and output tests.</summary>
    static class ToolRun
    {
        /// <summary>Runs a tool behind the gate with the engine codes and command-line answers.</summary>
        public static string Run(ITestOutputHelper log, string name, Action entry, string actions, params string[] answers)
        {
            // The action codes are handed to Host before the tool starts. Host.Tool then runs the
            // entry with the answers and returns its output text.
            Host.Actions(actions);
            return Host.Tool(log, name, entry, answers);
        }

        /// <summary>Writes a tool's remembered settings file, as the panel would have left it.</summary>
        public static void Settings(string file, params string[] lines) => File.WriteAllLines(Acute.Cmd._AcuteIni.AcuteIni.PathOf(file), lines);
        /// <summary>
        /// Deletes the file at the resolved settings path.
        /// </summary>
        public static void Fresh(string file) => File.Delete(Acute.Cmd._AcuteIni.AcuteIni.PathOf(file));
    }
}
