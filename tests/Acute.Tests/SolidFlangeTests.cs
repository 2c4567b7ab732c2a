using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Xunit;
using Xunit.Abstractions;

namespace Acute.Tests
{
    public class SolidFlangeTests
    {
        readonly ITestOutputHelper _out;
        public SolidFlangeTests(ITestOutputHelper o) { _out = o; }

        string Run(string name, Action entry, string actions, params string[] answers) => ToolRun.Run(_out, name, entry, actions, answers);
        static void Fresh(string file) => ToolRun.Fresh(file);

        /// <summary>A flat plate (one planar face): the host's command line draws no surfaces.</summary>
        static void Plate(RhinoDoc doc, double x0, double y0, double x1, double y1)
        {
            // The first corner is repeated to close the outline; the first planar brep from a
            // tolerance of 0.001 is one face.
            var pl = new Polyline(new[] { new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0), new Point3d(x0, y0, 0) });
            doc.Objects.AddBrep(Brep.CreatePlanarBreps(new PolylineCurve(pl), 0.001)[0]);
        }
        /// <summary>
        /// Each inner trim loop's box centre, sorted by X then Y, so comparisons do not depend on
        /// the order of the loops.
        /// </summary>
        static Point3d[] Holes(Brep b) => b.Loops.Where(l => l.LoopType == BrepLoopType.Inner).Select(l => l.To3dCurve().GetBoundingBox(true).Center).OrderBy(p => p.X).ThenBy(p => p.Y).ToArray();
        /// <summary>
        /// Geometry of every curve object, in document order.
        /// </summary>
        static Curve[] Curves(RhinoDoc d) => d.Objects.Select(o => o.Geometry).OfType<Curve>().ToArray();
        static Brep[] Breps(RhinoDoc d) => d.Objects.Select(o => o.Geometry).OfType<Brep>().ToArray();

        [Fact]
        public void SurfacePunch_GridOfHolesInAPlate()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoSurfacePunchConfig.txt");
            Plate(doc, 0, 0, 100, 60);
            // Panel action "0", then the plate is picked as 1 and Enter ends the run.
            var o = Run("SurfacePunch", Acute.Cmd.SurfacePunch.Entry.Run, "0", "1", "");
            // pitch 20 from a margin of 10 beyond the hole: centres 20..80 by 20..40
            var want = new[] { 20, 40, 60, 80 }.SelectMany(x => new[] { new Point3d(x, 20, 0), new Point3d(x, 40, 0) });
            // 8 holes: 4 columns by 2 rows.
            Assert.Equal(want, Holes(Breps(doc).Single()), new Host.PointTol());
            Assert.Contains("共 8 个孔", o);
        }

        [Fact]
        public void PointPunch_HolesAtTheClicks()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoPointPunchConfig.txt");
            Plate(doc, 0, 0, 100, 60);
            // The click at 500,500 lies off the plate and is refused with a message, and the run
            // goes on, so only the two clicks on the plate become holes.
            var o = Run("PointPunch", Acute.Cmd.PointPunch.Entry.Run, "0", "1", "30,30", "500,500", "70,30", "");
            Assert.Contains("这个位置放不下：孔心不在这个面里面", o);
            Assert.Equal(new[] { new Point3d(30, 30, 0), new Point3d(70, 30, 0) }, Holes(Breps(doc).Single()), new Host.PointTol());
        }

        [Fact]
        public void SurfaceQuickCut_BoxCutInTwo()
        {
            var doc = Host.NewDoc();
            Host.Type("_Box 0,0 100,50 30"); Host.Type("_SelNone");
            // No panel actions: the box is picked and cut along the line from 50,-10 to 50,60,
            // which crosses its middle.
            var o = Run("SurfaceQuickCut", Acute.Cmd.SurfaceQuickCut.Entry.Run, null, "1", "50,-10", "50,60", "");
            var b = Breps(doc).OrderBy(x => x.GetBoundingBox(true).Min.X).ToArray();
            Assert.Equal(2, b.Length);
            Assert.All(b, x => Assert.True(x.IsSolid));
            // The two solid halves meet at x = 50.
            Assert.Equal(50, b[0].GetBoundingBox(true).Max.X, 6); Assert.Equal(50, b[1].GetBoundingBox(true).Min.X, 6);
        }

        [Fact]
        public void KeyholeCutSimple_TwoKeyholesAtTheLineEnds()
        {
            var doc = Host.NewDoc();
            Plate(doc, 0, 0, 200, 100); Host.Type("_Line 50,50 150,50");
            // The plate is 1 and the marking line is 2.
            var o = Run("KeyholeCutSimple", Acute.Cmd.KeyholeCutSimple.Entry.Run, null, "1", "2", "");
            // One keyhole is centred at each end of the line, at x = 50 and x = 150.
            Assert.Equal(new[] { 50.0, 150 }, Holes(Breps(doc).Single()).Select(p => Math.Round(p.X, 6)));
            Assert.Single(doc.Objects);   // the marking line is used up
        }

        [Fact]
        public void KeyholeCutSimpleSettings_WritesTheSettingsFile()
        {
            var doc = Host.NewDoc();
            var path = Acute.Cmd._AcuteIni.AcuteIni.FromUserProfile(".rhino_keyhole_cut_simple_settings.txt");
            // The old file form holds three numbers.
            File.WriteAllLines(path, new[] { "3", "6", "12" });
            var o = Run("KeyholeCutSimpleSettings", Acute.Cmd.KeyholeCutSimpleSettings.Entry.Run, null);
            Assert.Contains("截图孔参数已保存。", o);
            // an old three-number file comes back in the current form: shape, then six sizes
            Assert.Equal(new[] { "Keyhole", "3", "6", "12", "5", "10", "4" }, File.ReadAllLines(path));
        }

        [Fact]
        public void EarTab_EarOnAFreeEdgeAndClosedBoxRefused()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoEarTabConfig.txt");
            Host.Type("_Box 500,0 600,50 30");
            // A closed box has no free edge, so the command refuses it with a message.
            var o = Run("EarTab", Acute.Cmd.EarTab.Entry.Run, "0", "1", "");
            Assert.Contains("一条自由边都没有", o);
            Plate(doc, 0, 0, 200, 100); Host.Type("_SelNone");
            // The pick at 100,1 lies just above the plate's bottom edge at y = 0.
            o = Run("EarTab", Acute.Cmd.EarTab.Entry.Run, "0", "2", "100,1", "");
            Assert.Contains("共 1 只耳", o);
            var plate = Breps(doc).Single(x => !x.IsSolid);
            Assert.True(plate.GetBoundingBox(true).Min.Y < -1, "the ear hangs below the picked edge");
            // An area above the plate's 200 × 100 = 20000 shows the ear added material.
            Assert.True(AreaMassProperties.Compute(plate).Area > 20000);
        }

        [Fact]
        public void SolidCheck_CountsClosedAndOpenAndReplacesMarks()
        {
            var doc = Host.NewDoc();
            // One closed box and two open plates.
            Host.Type("_Box 0,0 100,50 30"); Plate(doc, 200, 0, 300, 50); Plate(doc, 400, 0, 500, 50);
            var o = Run("SolidCheck", Acute.Cmd.SolidCheck.Entry.Run, null, "");
            Assert.Contains("封闭实体 1 个，不封闭 2 个", o);
            int layer = doc.Layers.FindByFullPath("实体检查", -1);
            Func<int> marks = () => doc.Objects.Count(x => x.Attributes.LayerIndex == layer);
            // Each open plate gives four naked edges plus one dot: 2 × 4 + 2 = 10.
            Assert.Equal(2 * 4 + 2, marks());   // naked edges and a dot per open one
            o = Run("SolidCheck", Acute.Cmd.SolidCheck.Entry.Run, null, "");
            Assert.Contains("(已清掉上次的标记)", o);
            // The second run clears the earlier marks first, so the count stays at 10 instead of
            // doubling.
            Assert.Equal(10, marks());
        }
    
        [Fact]
        public void QuickFlange_EdgeModeOnAnLAndFaceModeRing()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoQuickFlangeConfig.txt");
            // An open L with legs of 100 and 60; the trailing space ends the polyline input.
            Host.Type("_Polyline 0,0 100,0 100,60 ");
            var o = Run("QuickFlange", Acute.Cmd.QuickFlange.Entry.Run, "2", "1", "15");
            var edge = Breps(doc).Single();
            Assert.Equal(2, edge.Faces.Count);
            // Strips 15 wide along both legs overlap in a 15×15 corner square that is counted
            // once: 2400 - 225 = 2175.
            Assert.Equal(15 * (100 + 60) - 15 * 15, AreaMassProperties.Compute(edge).Area, 3);   // mitred at the bend
            Plate(doc, 300, 0, 400, 50); Host.Type("_SelNone");
            o = Run("QuickFlange", Acute.Cmd.QuickFlange.Entry.Run, "1", "3", "10");
            var ring = Breps(doc).Last();
            Assert.Equal(4, ring.Faces.Count);
            // A 10-wide ring inside the 100×50 plate: 5000 - 2400 = 2600, in four faces.
            Assert.Equal(100 * 50 - 80 * 30, AreaMassProperties.Compute(ring).Area, 3);
        }

        [Fact]
        public void BendFlange_RectangleGetsFourMitredFlanges()
        {
            var doc = Host.NewDoc();
            // The settings are key=value lines; only the height is given here.
            File.WriteAllLines(Acute.Cmd._AcuteIni.AcuteIni.FromUserProfile(".acute_bendflange.txt"), new[] { "height=25" });
            Host.Type("_Rectangle 0,0 100,50");
            var o = Run("BendFlange", Acute.Cmd.BendFlange.Entry.Run, null, "1", "");
            Assert.Contains("4 条折边、4 处拐角45°斜接, 高度 25.00mm", o);
            var f = Breps(doc);
            Assert.Equal(4, f.Length);
            // Every flange rises 25 in Z.
            Assert.All(f, b => Assert.Equal(25, b.GetBoundingBox(true).Max.Z - b.GetBoundingBox(true).Min.Z, 6));
        }

        [Fact]
        public void LinePunch_FiveHolesAlongLineAndCircle()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoLinePunchConfig.txt");
            Host.Type("_Line 0,0 200,0"); Host.Type("_Circle 0,100 50");
            // Answers 1,2 pick both the line and the circle.
            var o = Run("LinePunch", Acute.Cmd.LinePunch.Entry.Run, "0", "1,2", "");
            var holes = doc.Objects.Skip(2).Select(x => (Curve)x.Geometry).ToArray();
            Assert.Equal(10, holes.Length);
            // A circumference of 8π is a hole of diameter 8.
            Assert.All(holes, h => Assert.Equal(8 * Math.PI, h.GetLength(), 6));
            // The first five holes lie on the 200-long line, 50 apart from end to end.
            Assert.Equal(new[] { 0.0, 50, 100, 150, 200 }, holes.Take(5).Select(h => Math.Round(h.GetBoundingBox(true).Center.X, 6)));
            // The other five lie on the circle of radius 50.
            Assert.All(holes.Skip(5), h => Assert.Equal(50, h.GetBoundingBox(true).Center.DistanceTo(new Point3d(0, 100, 0)), 3));
            // A line only 3 long, too short for any hole.
            Host.Type("_SelNone"); Host.Type("_Line 0,-100 3,-100"); Host.Type("_SelNone");
            int n = doc.Objects.Count();
            // The short line is picked by its runtime serial number.
            o = Run("LinePunch", Acute.Cmd.LinePunch.Entry.Run, "0", "" + doc.Objects.Last().RuntimeSerialNumber, "");
            Assert.Contains("按线排孔：一个孔也没生成。", o);
            // Nothing was added when no hole fits.
            Assert.Equal(n, doc.Objects.Count());
        }

        [Fact]
        public void Dl_HolesSlotsAndFramesPerPlate()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 400,300"); Host.Type("_Rectangle 600,0 1000,300"); Host.Type("_SelNone");
            // Answer -20 gets the not-licensed message and adds nothing.
            var o = Run("dl", Acute.Cmd.dl.Entry.Run, "-20");
            Assert.Contains("钢板孔位：未授权，功能不可用。", o);
            Assert.Equal(2, doc.Objects.Count());
            o = Run("dl", Acute.Cmd.dl.Entry.Run, "0", "1,2", "");
            foreach (var x0 in new[] { 0.0, 600 })
            {
                // Curves within 30 of each plate's X range belong to that plate.
                var c = Curves(doc).Where(x => { var b = x.GetBoundingBox(true); return b.Min.X >= x0 - 30 && b.Max.X <= x0 + 430; }).ToArray();
                Assert.Equal(4, c.Count(x => x is ArcCurve a && Math.Abs(a.Radius - 6) < 1e-6));    // round holes Ø12
                Assert.Equal(4, c.Count(x => x is PolyCurve));                                      // slots
                Assert.Single(c, x => x is ArcCurve a && Math.Abs(a.Radius - 30) < 1e-6);           // centre hole Ø60
                // 2 × (420 + 320) = 1480: a 400×300 plate grown by 10 on each side.
                Assert.Equal(2, c.Count(x => Math.Abs(x.GetLength() - 1480) < 1e-6));               // frames 10 outside
            }
        }
    
        [Fact]
        public void CurveEdit_UnifyExtendAndSplitAtNodes()
        {
            var doc = Host.NewDoc();
            // Length 80, mode 0, extend by 10, and two flags.
            ToolRun.Settings("RhinoCurveEditConfig.txt", "80", "0", "10", "True", "True");
            Host.Type("_Line 0,0 100,0"); Host.Type("_Line 0,20 50,20"); Host.Type("_Polyline 0,100 50,100 50,150 "); Host.Type("_SelNone");
            // unify to 80 from the start, extend every end by 10; split finds the lines still selected single
            var o = Run("CurveEdit", Acute.Cmd.CurveEdit.Entry.Run, "1,2,3", "1,2");
            Assert.Contains("曲线编辑：没有可拆分的节点", o);
            // Kept from the start, the 100 line becomes 0–80, and extending by 10 at both ends
            // gives -10 to 90; the 50 line also becomes 80 and so ends the same.
            Assert.All(Curves(doc).Take(2), c => { Assert.Equal(-10, c.PointAtStart.X, 6); Assert.Equal(90, c.PointAtEnd.X, 6); });
            Host.Type("_SelNone");
            // Action 3 splits the polyline at its corner node into two pieces of 50.
            o = Run("CurveEdit", Acute.Cmd.CurveEdit.Entry.Run, "3", "3");
            Assert.Equal(new[] { 50.0, 50 }, Curves(doc).Skip(2).Select(c => Math.Round(c.GetLength(), 6)));
        }

        [Fact]
        public void AutoRebuild_StraightRunsBecomeLines()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoAutoRebuild.txt");
            // Six nodes on two straight runs, 30 along x and then 25 up, collapse to three nodes.
            Host.Type("_Polyline 0,0 10,0 20,0 30,0 30,10 30,25 ");
            var o = Run("AutoRebuild", Acute.Cmd.AutoRebuild.Entry.Run, null, "1", "");
            Assert.Contains("1 条线里改了 1 条，节点 6 → 3", o);
            var segs = ((PolyCurve)Curves(doc).Single()).Explode();
            Assert.All(segs, c => Assert.IsType<LineCurve>(c));
            // The rebuilt segments are 30 and 25 long.
            Assert.Equal(new[] { 30.0, 25 }, segs.Select(c => Math.Round(c.GetLength(), 6)));
        }

        [Fact]
        public void Chongjianquxian_PanelWritesProfilesAndGapIsBridged()
        {
            var doc = Host.NewDoc();
            Fresh("Rhino8_AutoJoinRebuildSettings_Profile1.txt");
            // The lines are 1 apart at x = 100 and x = 101.
            Host.Type("_Line 0,0 100,0"); Host.Type("_Line 101,0 200,0"); Host.Type("_SelNone");
            // Enter opens the profile panel; choosing profile 1 there runs the join with it
            var o = Run("chongjianquxian", Acute.Cmd.chongjianquxian.Entry.Run, "1", "", "1,2", "");
            Assert.True(File.Exists(Acute.Cmd._AcuteIni.AcuteIni.PathOf("Rhino8_AutoJoinRebuildSettings_Profile1.txt")));
            var c = Curves(doc).Single();
            // A single curve from 0 to 200 shows that the gap was bridged.
            Assert.Equal(new Point3d(0, 0, 0), c.PointAtStart, new Host.PointTol()); Assert.Equal(new Point3d(200, 0, 0), c.PointAtEnd, new Host.PointTol());
        }
    
        // ---- rules ----

        [Fact]
        public void LinePunch_PlanByPitchEndFitLoopAndLimits()
        {
            // O builds the options with Count fixed at 5; S rounds the planned positions to 6
            // places.
            Func<bool, double, int, int, Acute.Cmd.LinePunch.LinePunchEngine.Opt> O = (byCount, pitch, fit, margin) =>
                new Acute.Cmd.LinePunch.LinePunchEngine.Opt { ByCount = byCount, Pitch = pitch, Count = 5, EndFit = fit, EndMargin = margin };
            Func<Acute.Cmd.LinePunch.LinePunchEngine.Opt, double, bool, double[]> S = (o, len, closed) =>
                Acute.Cmd.LinePunch.LinePunchEngine.MakePlan(o, len, closed).S.Select(x => Math.Round(x, 6)).ToArray();
            // By count with margin 10: 5 holes over 10–90, 20 apart.
            Assert.Equal(new[] { 10.0, 30, 50, 70, 90 }, S(O(true, 0, 0, 10), 100, false));
            Assert.Equal(new[] { 0.0, 20, 40, 60, 80 }, S(O(true, 0, 0, 0), 100, true));           // a loop: the last does not meet the first
            // 80 of usable length at pitch 30 is 2.67 gaps, rounded to 3, so 4 holes 26.667 apart.
            Assert.Equal(new[] { 10.0, 36.666667, 63.333333, 90 }, S(O(false, 30, 0, 10), 100, false));   // nearest count, spread
            Assert.Equal(new[] { 10.0, 40, 70 }, S(O(false, 30, 1, 10), 100, false));              // exact pitch, rest left
            Assert.Equal(new[] { 10.0, 40, 70, 90 }, S(O(false, 30, 2, 10), 100, false));          // exact pitch, one more at the end
            // Margins of 60 at both ends exceed the 100 length.
            Assert.Equal("两端留边太大，这条线上放不下孔", Acute.Cmd.LinePunch.LinePunchEngine.MakePlan(O(true, 0, 0, 60), 100, false).Err);
            // A pitch of 0.001 over 100 asks for about 100000 holes, which is refused.
            Assert.StartsWith("孔数超过", Acute.Cmd.LinePunch.LinePunchEngine.MakePlan(O(false, 0.001, 1, 0), 100, false).Err);
        }

        [Fact]
        public void SurfacePunch_StaggeredRowsSitBetweenColumns()
        {
            var doc = Host.NewDoc();
            ToolRun.Settings("RhinoSurfacePunchConfig.txt", "0", "8", "20", "0", "0", "0", "20", "20", "5", "5", "1", "10");
            Plate(doc, 0, 0, 100, 60);
            var o = Run("SurfacePunch", Acute.Cmd.SurfacePunch.Entry.Run, "0", "1", "");
            // The second row is shifted half a pitch, so 30, 50 and 70 sit between the columns of
            // the first row.
            var want = new[] { 20, 40, 60, 80 }.Select(x => new Point3d(x, 20, 0)).Concat(new[] { 30, 50, 70 }.Select(x => new Point3d(x, 40, 0)));
            Assert.Equal(want.OrderBy(p => p.X).ThenBy(p => p.Y), Holes(Breps(doc).Single()), new Host.PointTol());
        }

        [Fact]
        public void CurveEdit_UnifyKeepsTheCentreOrTheEnd()
        {
            var doc = Host.NewDoc();
            // Mode 1 keeps the centre: 100 becomes 80 around 50, which is 10–90.
            ToolRun.Settings("RhinoCurveEditConfig.txt", "80", "1");
            Host.Type("_Line 0,0 100,0"); Host.Type("_SelNone");
            Run("CurveEdit", Acute.Cmd.CurveEdit.Entry.Run, "1", "1");
            Assert.Equal(new[] { 10.0, 90 }, new[] { Curves(doc)[0].PointAtStart.X, Curves(doc)[0].PointAtEnd.X }.Select(x => Math.Round(x, 6)));
            // Mode 2 keeps the end: the 10–90 line becomes 50 long ending at 90, which is 40–90.
            ToolRun.Settings("RhinoCurveEditConfig.txt", "50", "2");
            Host.Type("_SelNone");
            Run("CurveEdit", Acute.Cmd.CurveEdit.Entry.Run, "1", "1");
            Assert.Equal(new[] { 40.0, 90 }, new[] { Curves(doc)[0].PointAtStart.X, Curves(doc)[0].PointAtEnd.X }.Select(x => Math.Round(x, 6)));
        }

        [Fact]
        public void BendFlange_HeightBaseAddsOrTakesOffThePlate()
        {
            var doc = Host.NewDoc();
            var cfg = Acute.Cmd._AcuteIni.AcuteIni.FromUserProfile(".acute_bendflange.txt");
            // heightBase=1 adds the thickness: 20 + 2 = 22 overall.
            File.WriteAllLines(cfg, new[] { "height=20", "heightBase=1", "thickness=2" });
            Host.Type("_Rectangle 0,0 100,50"); Host.Type("_SelNone");
            var o = Run("BendFlange", Acute.Cmd.BendFlange.Entry.Run, null, "1", "");
            Assert.All(Breps(doc), b => Assert.Equal(22, b.GetBoundingBox(true).Max.Z - b.GetBoundingBox(true).Min.Z, 6));   // inner height 20 + plate
            // heightBase=2 takes the thickness off: 1 - 2 leaves no height.
            File.WriteAllLines(cfg, new[] { "height=1", "heightBase=2", "thickness=2" });
            Host.Type("_Rectangle 0,100 100,150"); Host.Type("_SelNone");
            int n = doc.Objects.Count();
            // The new rectangle is picked by its serial number.
            o = Run("BendFlange", Acute.Cmd.BendFlange.Entry.Run, null, "" + doc.Objects.Last().RuntimeSerialNumber, "");
            Assert.Contains("折不出东西", o);
            // No flange is added.
            Assert.Equal(n, doc.Objects.Count());
        }
    
        [Fact]
        public void AutoRebuild_CurveWithNoFewerNodesIsLeftAlone()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoAutoRebuild.txt");
            Host.Type("_Line 0,0 30,0"); var id = doc.Objects.Single().Id;
            var o = Run("AutoRebuild", Acute.Cmd.AutoRebuild.Entry.Run, null, "1", "");
            Assert.Contains("1 条线里改了 0 条", o);
            // The same id shows that the line was not replaced.
            Assert.Equal(id, doc.Objects.Single().Id);
        }

        [Fact]
        public void Chongjianquxian_OneCurveRebuiltWithPointsRaisedAboveDegree()
        {
            var doc = Host.NewDoc();
            ToolRun.Settings("Rhino8_AutoJoinRebuildSettings_Profile7.txt", "2", "3", "2", "True");
            Host.Type("_Polyline 0,0 10,0 20,5 30,0 "); Host.Type("_SelNone");
            var o = Run("chongjianquxian", Acute.Cmd.chongjianquxian.Entry.Run, null, "7", "1", "");
            // Degree 3 needs at least degree + 1 = 4 control points, so the count is raised to 4.
            Assert.Contains("已自动调整重建点数为: 4", o);
            var c = (NurbsCurve)Curves(doc).Single();   // the original is deleted
            Assert.Equal((3, 4), (c.Degree, c.Points.Count));
        }

        [Fact]
        public void SolidCheck_SelectOptionSelectsTheOpenOnes()
        {
            var doc = Host.NewDoc();
            Host.Type("_Box 0,0 100,50 30"); Plate(doc, 200, 0, 300, 50);
            try
            {
                // With the option 选中=1, only the open plate ends up selected.
                Run("SolidCheck", Acute.Cmd.SolidCheck.Entry.Run, null, "选中=1", "");
                var sel = doc.Objects.GetSelectedObjects(false, false).Single();
                Assert.False(((Brep)sel.Geometry).IsSolid);
            }
            finally { Host.Type("_SelNone"); Assert.DoesNotContain("已选中", Run("SolidCheck", Acute.Cmd.SolidCheck.Entry.Run, null, "选中=不变", "")); }
        }

        [Fact]
        public void PointPunch_UndoTakesBackTheLastHole()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoPointPunchConfig.txt");
            Plate(doc, 0, 0, 100, 60);
            // 撤销 takes back the hole at 70,30.
            var o = Run("PointPunch", Acute.Cmd.PointPunch.Entry.Run, "0", "1", "30,30", "70,30", "撤销", "");
            Assert.Equal(new[] { new Point3d(30, 30, 0) }, Holes(Breps(doc).Single()), new Host.PointTol());
        }

        [Fact]
        public void EarTab_UndoTakesBackTheLastEar()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoEarTabConfig.txt");
            Plate(doc, 0, 0, 200, 100); Host.Type("_SelNone");
            // Ears go on the bottom edge (100,1) and the left edge (1,50); Undo removes the left
            // one, so Min.X is back at 0.
            var o = Run("EarTab", Acute.Cmd.EarTab.Entry.Run, "0", "1", "100,1", "1,50", "Undo", "");
            var b = Breps(doc).Single().GetBoundingBox(true);
            Assert.Equal(0, b.Min.X, 6); Assert.True(b.Min.Y < -1);   // the left ear is gone, the bottom one stays
        }

        [Fact]
        public void QuickFlange_LongWrapRunsTheLongSideThrough()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoQuickFlangeConfig.txt");
            Host.Type("_Polyline 0,0 100,0 100,60 ");
            var o = Run("QuickFlange", Acute.Cmd.QuickFlange.Entry.Run, "2", "1", "LongWrap", "15");
            Assert.Single(Breps(doc));   // the short flange's end lies along the long one's edge: they join
            var b = Breps(doc).Single().Faces.Select(x => x.GetBoundingBox(true)).OrderBy(x => x.Min.Y).ToArray();
            Assert.Equal(2, b.Length);
            Assert.Equal((0.0, 100.0), (b[0].Min.X, b[0].Max.X));   // the long side keeps its full length
            Assert.Equal((15.0, 60.0), (b[1].Min.Y, b[1].Max.Y));   // the short one starts at its edge
        }
    
        [Fact]
        public void PointPunch_LinesModeHolesAtEndsOnTheFace()
        {
            var doc = Host.NewDoc();
            ToolRun.Settings("RhinoPointPunchConfig.txt", "0", "8", "20", "0", "0", "0", "1", "0", "1", "1", "1", "1");
            // The second line's upper end at y = 90 lies off the 60-high plate.
            Plate(doc, 0, 0, 100, 60); Host.Type("_Line 20,30 80,30"); Host.Type("_Line 50,50 50,90"); Host.Type("_SelNone");
            var o = Run("PointPunch", Acute.Cmd.PointPunch.Entry.Run, "0", "1", "2,3", "");
            Assert.Contains("选线开孔：2 条线可用，共 3 个孔。", o);   // the end off the face gets none
            var want = new[] { new Point3d(20, 30, 0), new Point3d(50, 50, 0), new Point3d(80, 30, 0) };
            Assert.Equal(want, Holes(Breps(doc).Single()), new Host.PointTol());
        }

        [Fact]
        public void QuickFlange_AutoCutsAHollowFrameIntoFourStrips()
        {
            var doc = Host.NewDoc();
            Fresh("RhinoQuickFlangeConfig.txt");
            // R builds a closed rectangle with the first corner repeated.
            Func<double, double, double, double, Curve> R = (x0, y0, x1, y1) => new PolylineCurve(new Polyline(new[] { new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0), new Point3d(x0, y0, 0) }));
            // The outer and inner rectangles make one face with a hole: a frame 10 wide.
            doc.Objects.AddBrep(Brep.CreatePlanarBreps(new[] { R(0, 0, 100, 60), R(10, 10, 90, 50) }, 0.001)[0]);
            var o = Run("QuickFlange", Acute.Cmd.QuickFlange.Entry.Run, "3", "1", "");
            Assert.Contains("快速折边：1 件已切成 4 条折边。", o);
            var b = Breps(doc).Single();
            Assert.Equal(4, b.Faces.Count);
            // 6000 - 3200 = 2800.
            Assert.Equal(100 * 60 - 80 * 40, AreaMassProperties.Compute(b).Area, 3);
        }
    
        [Fact]
        public void SurfacePunch_AlongAGuideAtItsOffsetAndPitch()
        {
            var doc = Host.NewDoc();
            // along the curve on; offset 15 from it, 20 kept clear at each end, pitch 40
            ToolRun.Settings("RhinoSurfacePunchConfig.txt", "0", "8", "20", "0", "1", "0", "20", "20", "5", "5", "0", "10", "15", "20", "40", "6");
            Plate(doc, 0, 0, 200, 60); Host.Type("_Line 0,0 200,0"); Host.Type("_SelNone");
            var o = Run("SurfacePunch", Acute.Cmd.SurfacePunch.Entry.Run, "0", "1", "2");
            // Holes are 40 apart in x at 15 above the guide line at y = 0.
            Assert.Equal(new[] { 40, 80, 120, 160 }.Select(x => new Point3d(x, 15, 0)), Holes(Breps(doc).Single()), new Host.PointTol());
        }
    }
}
