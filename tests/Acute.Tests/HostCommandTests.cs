/*
 * Runs tools through Host.Tool with scripted command-line answers and checks what they leave
 * behind: the document's objects, DXF files read back by the nested Dxf parser, date-numbered
 * exports written next to a model saved by SavedModel, a file under build/run/home/Desktop
 * together with the clipboard's file-drop list, and key aliases that must survive across two
 * separate start.sh processes. Each test first calls Host.NewDoc, so it starts from the emptied
 * shared document. Folder gives each test a temp folder emptied afresh. Tests that touch the alias
 * file or the sheet-metal settings file save its bytes first and put them back, or delete the
 * file, in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Xunit;
using Xunit.Abstractions;

namespace Acute.Tests
{
    /// <summary>The jobs that run the host's own commands through RunScript, a saved model, kept aliases, the Desktop and the clipboard.</summary>
    public class HostCommandTests
    {
        readonly ITestOutputHelper _out;
        public HostCommandTests(ITestOutputHelper o) { _out = o; }

        /// <summary>
        /// Registers the tool under the same name that is then typed, so the typed command reaches
        /// that entry; the answers are fed as command-line lines in the order given.
        /// </summary>
        string Run(string name, Action entry, params string[] answers) => Host.Tool(_out, name, entry, answers);

        /// <summary>An empty folder of its own for the test's files.</summary>
        static string Folder(string name)
        {
            // The folder name is fixed for each test, so a rerun deletes the previous run's folder
            // and its contents instead of adding to them.
            var d = Path.Combine(Path.GetTempPath(), "acute-host-" + name);
            if (Directory.Exists(d)) Directory.Delete(d, true);
            return Directory.CreateDirectory(d).FullName;
        }

        /// <summary>A DXF file read back: the entities' names and their (code, value) pairs, and the header's extents.</summary>
        class Dxf
        {
            /// <summary>
            /// Entities are kept in file order, each with its group pairs in file order; a group
            /// code 0 inside the ENTITIES section starts a new entity.
            /// </summary>
            public readonly List<(string Name, List<(int Code, string Value)> Groups)> Entities = new List<(string, List<(int, string)>)>();
            /// <summary>
            /// Only X and Y are read from $EXTMIN and $EXTMAX, so Z stays 0; the tests' comparisons
            /// with Point3d values rely on that.
            /// </summary>
            public Point3d Min, Max;
            public Dxf(string path)
            {
                // The file is read as alternating lines, a group code and then its value, so i
                // steps by 2 and a trailing unpaired line is ignored.
                var l = File.ReadAllLines(path);
                string var = null; bool inEntities = false;
                for (int i = 0; i + 1 < l.Length; i += 2)
                {
                    // int.Parse throws on a code line that is not a number, so a file read out of
                    // step with its pairs fails the test here.
                    int code = int.Parse(l[i].Trim()); string v = l[i + 1].Trim();
                    // Parsed lazily, and with the invariant culture so the decimal point is read
                    // the same under any locale.
                    double D() => double.Parse(v, CultureInfo.InvariantCulture);
                    // Group 9 names a header variable and group 0 ends it; for example 9/$EXTMIN
                    // followed by 10/0.0 and 20/-7.5 sets Min to (0, -7.5).
                    if (code == 9) var = v; else if (code == 0) var = null;
                    else if (var == "$EXTMIN" && code == 10) Min.X = D(); else if (var == "$EXTMIN" && code == 20) Min.Y = D();
                    else if (var == "$EXTMAX" && code == 10) Max.X = D(); else if (var == "$EXTMAX" && code == 20) Max.Y = D();
                    // The pair 2/ENTITIES enters the section and 0/ENDSEC leaves it; groups that
                    // come before the first entity are dropped by the Count check.
                    if (code == 2 && v == "ENTITIES") inEntities = true;
                    else if (code == 0 && v == "ENDSEC") inEntities = false;
                    else if (inEntities && code == 0) Entities.Add((v, new List<(int, string)>()));
                    else if (inEntities && Entities.Count > 0) Entities[Entities.Count - 1].Groups.Add((code, v));
                }
            }
            /// <summary>
            /// The entity names in file order, so a sequence such as POLYLINE, VERTEX…, SEQEND can
            /// be compared exactly.
            /// </summary>
            public string[] Names => Entities.Select(e => e.Name).ToArray();
            /// <summary>
            /// Reads the first group with that code in the first entity with that name; First
            /// throws when either one is missing.
            /// </summary>
            public double Value(string name, int code) => double.Parse(Entities.First(e => e.Name == name).Groups.First(g => g.Code == code).Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void Cundxf_WritesThePickedCurvesAsR12()
        {
            var doc = Host.NewDoc();
            // A 40 × 20 rectangle and a circle of radius 7.5 at (100,0) give these extents: min
            // (0, -7.5) from the rectangle's corner and the circle's bottom, max (107.5, 20) from
            // the circle's right edge and the rectangle's top.
            Host.Type("_Rectangle 0,0 40,20"); Host.Type("_Circle 100,0 7.5");
            var dir = Folder("cundxf");
            var path = Path.Combine(dir, "picked.dxf");
            Run("cundxf", Acute.Cmd.cundxf.Entry.Run, "all", path);
            var dxf = new Dxf(path);
            // R12 writes the closed rectangle as a POLYLINE with one VERTEX per corner and a
            // closing SEQEND; group 40 of the CIRCLE is its radius.
            Assert.Equal(new[] { "POLYLINE", "VERTEX", "VERTEX", "VERTEX", "VERTEX", "SEQEND", "CIRCLE" }, dxf.Names);
            Assert.Equal(7.5, dxf.Value("CIRCLE", 40), 9);
            Assert.Equal(new Point3d(0, -7.5, 0), dxf.Min);
            Assert.Equal(new Point3d(107.5, 20, 0), dxf.Max);
        }

        [Fact]
        public void Daochudxf_FlattensThe3dCurvesAndWritesThem()
        {
            var doc = Host.NewDoc();
            // The line runs from z=5 to z=-8, so its true length is √(30²+40²+13²) ≈ 51.66, while
            // flattened it measures 50.
            Host.Type("_Line 0,0,5 30,40,-8"); Host.Type("_SelAll");
            var path = Path.Combine(Folder("daochudxf"), "flat.dxf");
            Run("daochudxf", Acute.Cmd.daochudxf.Entry.Run, path);
            // The model's own line is checked: a length of 50 shows that the curve in the document
            // was flattened too, not only the copy written to the file.
            var line = (Curve)doc.Objects.Single().Geometry;
            Assert.Equal(50, line.GetLength(), 9);
            var dxf = new Dxf(path);
            Assert.Equal(new[] { "LINE" }, dxf.Names);
            // Groups 30 and 31 are the line's start and end Z values, and both must be 0.
            Assert.Equal(new[] { 0.0, 0.0 }, new[] { dxf.Value("LINE", 30), dxf.Value("LINE", 31) });
            Assert.Equal(new Point3d(30, 40, 0), dxf.Max);
        }

        [Fact]
        public void SmartDim_ALine35LongGetsADimensionReading35()
        {
            var doc = Host.NewDoc();
            Host.Type("_Line 0,0 35,0");
            // The answers are two points on the line and then the location of the dimension line.
            var o = Run("SmartDim", Acute.Cmd.SmartDim.Entry.Run, "0,0", "35,0", "10,10");
            var dim = doc.Objects.Select(x => x.Geometry).OfType<LinearDimension>().Single();
            Assert.Equal(35, dim.NumericValue, 9);
            Assert.Equal(3, dim.DimensionScale, 9);
            Assert.Contains("标注已创建", o);
            o = Run("SmartDim", Acute.Cmd.SmartDim.Entry.Run, "!");   // cancelled at the first point: the rest of its script is dropped
            Assert.Contains("原生标注命令未完成", o);
            Assert.DoesNotContain("Unknown command", o);
        }

        /// <summary>The model saved as model.3dm in a fresh folder that already holds today's file numbered 4 of another model.</summary>
        static string SavedModel(string name, string ext)
        {
            // A decoy file numbered 004 with today's yyyyMMdd prefix is written first, so the tool
            // has to choose 005 as the next number.
            var dir = Folder(name);
            File.WriteAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + "004_old." + ext), "x");
            // Saved without an extension; the assertion checks that model.3dm became the active
            // document's path, the folder the exports are expected beside.
            Host.Type("_-SaveAs \"" + Path.Combine(dir, "model") + "\"");
            Assert.Equal(Path.Combine(dir, "model.3dm"), RhinoDoc.ActiveDoc.Path);
            // The expected name joins today's date, the next number and the model's name without
            // its extension.
            return Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + "005_model." + ext);
        }

        [Fact]
        public void QuickExportSTP_WritesTheNextNumberedFileBesideTheSavedModel()
        {
            Host.NewDoc();
            Host.Type("_Line 0,0 10,0");
            var target = SavedModel("stp", "stp");
            Run("QuickExportSTP", Acute.Cmd.QuickExportSTP.Entry.Run, "STP", "all");
            // Only the presence of LineCurve in the written text is checked.
            Assert.Contains("LineCurve", File.ReadAllText(target));
        }

        [Fact]
        public void ExportSelectedDXFByDate_WritesTheNextNumberedDxfBesideTheSavedModel()
        {
            Host.NewDoc();
            Host.Type("_Line 0,0 10,0"); Host.Type("_Line 0,5 10,5");
            var target = SavedModel("bydate", "dxf");
            // Two lines are drawn, but with the answer 1 the file holds a single LINE.
            Run("ExportSelectedDXFByDate", Acute.Cmd.ExportSelectedDXFByDate.Entry.Run, "1");
            Assert.Equal(new[] { "LINE" }, new Dxf(target).Names);
        }

        [Fact]
        public void ExportToCDR_WritesThePickedObjectsToTheDesktopAndPutsTheFileOnTheClipboard()
        {
            Host.NewDoc();
            Host.Type("_Circle 0,0 5"); Host.Type("_Line 0,0 10,0");
            var o = Run("ExportToCDR", Acute.Cmd.ExportToCDR.Entry.Run, "1");
            // The Desktop sits under build/run/home, below the working folder that Host sets, so
            // the file lands inside the build tree.
            var path = Path.Combine(Host.Root, "build", "run", "home", "Desktop", "AcuteExportCDR.ai");
            var lines = File.ReadAllLines(path);
            // Two lines are expected, and the second names the circle's ArcCurve, which matches
            // the one object the output reports as copied.
            Assert.Equal(2, lines.Length);
            Assert.Contains("ArcCurve", lines[1]);
            Assert.Contains("已复制 1 个物件", o);
            // The clipboard must hold exactly this one path as a file-drop list.
            Assert.Equal(new[] { path }, System.Windows.Forms.Clipboard.GetFileDropList().Cast<string>());
        }

        [Fact]
        public void AcuteKeys_ASecondKeySavedInOneStartRunsItsCommandAfterARestart()
        {
            var run = Path.Combine(Host.Root, "build", "run");
            var aliases = Path.Combine(run, Rhino.Runtime.HostCommandLine.AliasFile);
            // The alias file in build/run is shared by every start, so its bytes are kept here for
            // the finally block to restore.
            var kept = File.Exists(aliases) ? File.ReadAllBytes(aliases) : null;
            // Runs start.sh as its own process, writing all the input at once and closing stdin so
            // the host reads lines until end of input; ACUTE_ENGINE_TEXT sets the text the engine
            // hands back.
            string Start(string input, string keys)
            {
                var p = new ProcessStartInfo(Path.Combine(Host.Root, "start.sh")) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
                p.EnvironmentVariables["ACUTE_ENGINE_TEXT"] = keys;
                using (var proc = Process.Start(p))
                {
                    proc.StandardInput.Write(input); proc.StandardInput.Close();
                    // Output is read to the end before WaitForExit, so a full output pipe cannot
                    // block the child process.
                    var o = proc.StandardOutput.ReadToEnd(); proc.WaitForExit(); _out.WriteLine(o); return o;
                }
            }
            try
            {
                // Both files are deleted first, so the second key can only come from the save made
                // in this test.
                File.Delete(aliases);
                File.Delete(Path.Combine(run, "C:\\Acute\\Rhino\\ini", "second_keys.ini"));
                // The dialog hands back K7 for the first row of the table, ac001 BatchOffset.
                Assert.Contains("新增/更新 1 个", Start("AcuteKeys\n_Exit\n", "K7"));
                // A second process with no engine text: typing K7 has to reach the alias saved by
                // the first process. The licence message shows that a command ran, and the absence
                // of Unknown command shows that K7 was resolved.
                var o = Start("K7\n_Exit\n", null);
                Assert.Contains("Acute: 未激活，请输入激活码后使用。", o);
                Assert.DoesNotContain("Unknown command", o);
            }
            finally { if (kept != null) File.WriteAllBytes(aliases, kept); else File.Delete(aliases); }
        }

        /// <summary>A box unrolled and laid out through the panel's run (code 0): its label is a closed curve on the mark layer, no text left (SmartUnrollLayout's: SplitUnfoldTests).</summary>
        [Fact]
        public void SmartUnrollLayoutT_LabelsEndAsCurves()
        {
            var doc = Host.NewDoc();
            Host.Type("_Box 0,0 100,50 30");
            // Action code 0 is set before the tool runs, so the tool's first engine call sees it.
            Host.Actions("0");
            Run("SmartUnrollLayoutT", Acute.Cmd.SmartUnrollLayoutT.Entry.Run, "all");
            Assert.Empty(doc.Objects.Select(o => o.Geometry).OfType<TextEntity>());
            // The label's layer is looked up from the object's layer index and matched by name.
            Assert.Contains(doc.Objects, o => o.Geometry is Curve c && c.IsClosed && doc.Layers.FindIndex(o.Attributes.LayerIndex).Name == "打标图层");
        }

        [Fact]
        public void SheetMetalUnfold_MarksEndAsCurvesAndSortFilesWriteADxfPerPart()
        {
            var doc = Host.NewDoc();
            // An open box: the box without its top face.
            var box = Brep.CreateFromBox(new BoundingBox(0, 0, 0, 100, 50, 30));
            // Removes the one face whose bounding box starts above z=29, which is the top face at
            // z=30, leaving five faces; Single throws unless exactly one face matches.
            box.Faces.RemoveAt(box.Faces.Select((f, i) => (f, i)).Single(x => x.f.GetBoundingBox(true).Min.Z > 29).i);
            doc.Objects.AddBrep(box);
            var dir = Folder("sheet");
            // The model is saved into the test's folder; the DXF written for the part is searched
            // for below that folder.
            Host.Type("_-SaveAs \"" + Path.Combine(dir, "box") + "\"");
            var cfg = Acute.Cmd._AcuteIni.AcuteIni.PathOf("RhinoSheetMetalUnfold.txt");
            var kept = File.Exists(cfg) ? File.ReadAllBytes(cfg) : null;
            try
            {
                // These settings are written just before the run and undone in the finally block,
                // so they last only for this tool call.
                File.WriteAllText(cfg, "sortFiles=1\nsortSplitBend=1\n");
                Host.Actions("1");
                Run("SheetMetalUnfold", Acute.Cmd.SheetMetalUnfold.Entry.Run, "all", "0,0");
            }
            finally { if (kept != null) File.WriteAllBytes(cfg, kept); else File.Delete(cfg); }
            // FindByFullPath returns -1 when the layer is missing; then no object carries that
            // index and the Single assertion below fails.
            int mark = doc.Layers.FindByFullPath("打标图层", -1);
            Assert.Empty(doc.Objects.Where(o => o.Attributes.LayerIndex == mark && !(o.Geometry is Curve c && c.IsClosed)));
            Assert.Single(doc.Objects.Where(o => o.Attributes.LayerIndex == mark && o.Attributes.GetUserString("AcutePartMark") == "1"));
            // The 110 x 160 flat pattern and its mark, both polylines, in the bent parts' folder.
            var dxf = new Dxf(Directory.GetFiles(dir, "*.dxf", SearchOption.AllDirectories).Single(f => Path.GetFileName(Path.GetDirectoryName(f)) == "折弯件"));
            Assert.Equal(2, dxf.Names.Count(n => n == "POLYLINE"));
            // The flat size matches a 100 × 50 base with a 30-high side on each edge: 50 + 2·30 =
            // 110 and 100 + 2·30 = 160.
            Assert.Equal(110, dxf.Max.X - dxf.Min.X, 6);
            Assert.Equal(160, dxf.Max.Y - dxf.Min.Y, 6);
        }
    }
}
