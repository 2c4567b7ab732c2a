/*
 * Fills the strip between two picked straight lines with rows of staggered dashes. Run loads the
 * saved settings. It either opens the settings dialog only, or gets a curve pair, validates it and
 * pairs up the endpoints. It then turns the spacing into fractional row positions, builds each row
 * by interpolating between the lines, and cuts the row into dashes. Every dash is added inside one
 * undo record, on the chosen layer and optionally in one new group. Settings persist to a text
 * file. The dialog lives in a native library that must be loaded before its entry point is called.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Acute.Cmd.BetweenLinesDashedFill
{
    internal static class Entry
    {
        public static void Run()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                RhinoApp.WriteLine("未找到当前 Rhino 文档。");
                return;
            }

            // Settings are loaded on every run, so edits saved by the dialog in an earlier run
            // take effect here.
            BetweenLinesDashedFillSettings settings = BetweenLinesDashedFillSettings.Load();

            // Input typed or scripted right after the command name, such as Setting, opens only
            // the dialog and skips geometry creation.
            if (TryReadRunModeFromCommandLine(out string mode) &&
                string.Equals(mode, "setting", StringComparison.OrdinalIgnoreCase))
            {
                if (ShowSettingsDialog(doc, settings))
                {
                    settings.Save();
                }
                return;
            }

            RhinoApp.WriteLine("开始生成两线之间的错位虚实线；选择两根线，输入 Setting 可打开设置。");

            CurvePairSelection input = PickCurvePairWithSettings(doc, settings);
            if (input == null)
            {
                return;
            }

            Curve curveA = input.CurveA;
            Curve curveB = input.CurveB;
            if (curveA == null || curveB == null || !curveA.IsValid || !curveB.IsValid)
            {
                RhinoApp.WriteLine("选中的线无效。");
                return;
            }

            if (!curveA.IsLinear() || !curveB.IsLinear())
            {
                RhinoApp.WriteLine("当前版本只支持两根直线。");
                return;
            }

            if (curveA.IsClosed || curveB.IsClosed)
            {
                RhinoApp.WriteLine("不支持闭合曲线。");
                return;
            }

            // Spacing and dash length are compared against the model tolerance rather than zero,
            // so values too small to draw are rejected before any row is built.
            if (settings.LineSpacing <= doc.ModelAbsoluteTolerance)
            {
                RhinoApp.WriteLine("线间距必须大于 0。");
                return;
            }

            if (settings.SolidLength <= doc.ModelAbsoluteTolerance || settings.GapLength < 0.0)
            {
                RhinoApp.WriteLine("虚线参数无效。");
                return;
            }

            if (!curveA.IsLinear() || !curveB.IsLinear())
            {
                RhinoApp.WriteLine("选中的对象无法识别为直线。");
                return;
            }

            // Both curves are known to be linear here, so their endpoints fully define them.
            Line lineA = new Line(curveA.PointAtStart, curveA.PointAtEnd);
            Line lineB = new Line(curveB.PointAtStart, curveB.PointAtEnd);
            // Flipping B when crossed pairings are shorter makes A.From pair with B.From, so
            // interpolated rows do not cross over each other.
            if (ShouldReverseLines(lineA, lineB))
            {
                lineB.Flip();
            }

            // The separation is the mean of the two paired endpoint distances; for lines that are
            // not parallel this is an average width of the strip.
            double totalGap = (lineA.From.DistanceTo(lineB.From) + lineA.To.DistanceTo(lineB.To)) * 0.5;
            if (totalGap <= doc.ModelAbsoluteTolerance)
            {
                RhinoApp.WriteLine("两根线距离过小，无法生成结果。");
                return;
            }

            // Each ratio is a fraction from line A (0) toward line B (1); rows are never placed on
            // the two picked lines themselves.
            List<RatioItem> ratios = BuildRatiosBySpacing(settings.LineSpacing, totalGap, doc.ModelAbsoluteTolerance);
            if (ratios.Count == 0)
            {
                RhinoApp.WriteLine("按当前 2 线距离和设定间距，没有可生成的中间线。");
                return;
            }

            // New dashes inherit the first picked curve's attributes, or document defaults if none
            // were available, and then get the output layer.
            ObjectAttributes targetAttributes = input.SourceAttributes ?? doc.CreateDefaultAttributes();
            int layerIndex = GetOrCreateLayer(doc, settings.OutputLayerName);
            if (layerIndex >= 0)
            {
                targetAttributes.LayerIndex = layerIndex;
            }

            // One group is created up front so that every dash of this run can join it; -1 means
            // no grouping.
            int groupIndex = settings.GroupOutput ? doc.Groups.Add() : -1;
            int addedRows = 0;
            int addedCurveCount = 0;

            // A zero return from BeginUndoRecord means no record was opened, so EndUndoRecord is
            // called only for a nonzero id.
            uint undoRecord = doc.BeginUndoRecord("两线之间错位虚实线");
            try
            {
                foreach (RatioItem ratio in ratios)
                {
                    Line middleLine = BuildIntermediateLine(lineA, lineB, ratio.Ratio);
                    if (!middleLine.IsValid || middleLine.Length <= doc.ModelAbsoluteTolerance)
                    {
                        continue;
                    }

                    // Row indices start at 1, so the first row and every other one after it is
                    // shifted by half a period. With solid 10 and gap 5, odd rows start 7.5
                    // earlier, which places their dashes opposite the gaps of even rows.
                    double phaseOffset = (ratio.Index % 2 == 0)
                        ? 0.0
                        : (settings.SolidLength + settings.GapLength) * 0.5;

                    List<Curve> dashSegments = BuildDashedLineSegments(
                        middleLine,
                        settings.SolidLength,
                        settings.GapLength,
                        phaseOffset,
                        doc.ModelAbsoluteTolerance);
                    if (dashSegments.Count == 0)
                    {
                        continue;
                    }

                    foreach (Curve dashSegment in dashSegments)
                    {
                        if (dashSegment == null || !dashSegment.IsValid)
                        {
                            continue;
                        }

                        // Attributes are duplicated per dash because AddToGroup changes the
                        // object, and the shared template must stay unchanged.
                        ObjectAttributes lineAttributes = targetAttributes.Duplicate();
                        lineAttributes.LayerIndex = layerIndex >= 0 ? layerIndex : lineAttributes.LayerIndex;
                        if (groupIndex >= 0)
                        {
                            lineAttributes.AddToGroup(groupIndex);
                        }

                        if (doc.Objects.AddCurve(dashSegment, lineAttributes) != Guid.Empty)
                        {
                            addedCurveCount++;
                        }
                    }

                    // The row counts as generated even if some of its dashes failed to be added.
                    addedRows++;
                }
            }
            finally
            {
                if (undoRecord != 0)
                {
                    doc.EndUndoRecord(undoRecord);
                }
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine("完成：自动生成 " + addedRows + " 排错位虚实线，共写入 " + addedCurveCount + " 条线段。");
        }

        /// <summary>
        /// Two curves already selected when the command starts are used at once, with no prompt.
        /// Otherwise it prompts until two curves are picked or the user cancels, which returns
        /// null. Opening the settings, by option or by typed word, loops back to a fresh prompt
        /// that shows the updated values.
        /// </summary>
        private static CurvePairSelection PickCurvePairWithSettings(
            RhinoDoc doc,
            BetweenLinesDashedFillSettings settings)
        {
            // Distinct drops repeated entries, so a curve listed twice is not counted as both
            // members of the pair.
            List<RhinoObject> preSelected = doc.Objects
                .GetSelectedObjects(false, false)
                .Where(rhinoObject => rhinoObject != null && !rhinoObject.IsDeleted && rhinoObject.Geometry is Curve)
                .Distinct()
                .ToList();

            if (preSelected.Count == 2)
            {
                return new CurvePairSelection(
                    preSelected[0].Geometry as Curve,
                    preSelected[1].Geometry as Curve,
                    preSelected[0].Attributes.Duplicate());
            }

            while (true)
            {
                GetObject gs = new GetObject();
                gs.SetCommandPrompt(string.Format(
                    "选择两根线 (间距:{0} 实线:{1} 断线:{2})",
                    settings.LineSpacing,
                    settings.SolidLength,
                    settings.GapLength));
                gs.GeometryFilter = ObjectType.Curve;
                gs.EnablePreSelect(true, true);
                gs.SubObjectSelect = false;
                gs.GroupSelect = true;
                gs.AcceptString(true);
                int settingOption = gs.AddOption("Setting");

                // GetMultiple(2, 2) asks for exactly two objects. The count is checked again
                // below, after null references are removed.
                GetResult get = gs.GetMultiple(2, 2);
                if (get == GetResult.Option && gs.OptionIndex() == settingOption)
                {
                    if (ShowSettingsDialog(doc, settings))
                    {
                        settings.Save();
                    }
                    continue;
                }

                if (get == GetResult.String)
                {
                    string command = (gs.StringResult() ?? string.Empty).Trim();
                    if (string.Equals(command, "setting", StringComparison.OrdinalIgnoreCase))
                    {
                        if (ShowSettingsDialog(doc, settings))
                        {
                            settings.Save();
                        }
                        continue;
                    }

                    // Any other typed text is reported and the prompt repeats instead of ending
                    // the command.
                    RhinoApp.WriteLine("未知指令: " + command);
                    continue;
                }

                if (get != GetResult.Object)
                {
                    return null;
                }

                List<ObjRef> objRefs = gs.Objects().Where(objRef => objRef != null).ToList();
                if (objRefs.Count != 2)
                {
                    RhinoApp.WriteLine("必须且只能选择两根线。");
                    continue;
                }

                // The pair keeps copies of the curves, so the document objects are never changed.
                // Attributes come from the first picked object only.
                return new CurvePairSelection(
                    objRefs[0].Curve(),
                    objRefs[1].Curve(),
                    objRefs[0].Object() == null ? null : objRefs[0].Object().Attributes.Duplicate());
            }
        }

        /// <summary>
        /// Edits go into local copies. Return codes 0, 1 and 2 copy back all fields from the native
        /// struct. Code 2 then lets the user pick an object, takes its layer, and reopens the
        /// dialog with that layer. Codes 0 and 1 clamp the values into the settings object. Code 1
        /// saves here and returns false; code 0 returns true so the caller saves. Any other code,
        /// or a failure, leaves the settings untouched.
        /// </summary>
        private static bool ShowSettingsDialog(RhinoDoc doc, BetweenLinesDashedFillSettings settings)
        {
            if (doc == null || settings == null)
            {
                return false;
            }

            if (!DashedFillNative.EnsureLoaded(out string err))
            {
                Dialogs.ShowMessage(err, "两线间错位虚实线");
                return false;
            }

            string curLayer = string.IsNullOrWhiteSpace(settings.OutputLayerName) ? "Default" : settings.OutputLayerName;
            double lineSpacingValue = settings.LineSpacing;
            double solidLengthValue = settings.SolidLength;
            double gapLengthValue = settings.GapLength;
            bool groupValue = settings.GroupOutput;

            while (true)
            {
                // The layer list is rebuilt on each pass, so a pass through code 2 sees current
                // layers. A layer name not in the list falls back to the first path, or to Default
                // when there are none.
                var layerPaths = doc.Layers
                    .Where(layer => layer != null && !layer.IsDeleted)
                    .Select(layer => layer.FullPath)
                    .Distinct()
                    .ToList();
                if (!layerPaths.Contains(curLayer))
                {
                    curLayer = layerPaths.Count > 0 ? layerPaths[0] : "Default";
                }

                var io = new DashedFillNative.DashedFillIO
                {
                    lineSpacingMm = lineSpacingValue,
                    solidLengthMm = solidLengthValue,
                    gapLengthMm = gapLengthValue,
                    groupOutput = groupValue ? 1 : 0,
                    layerName = curLayer
                };

                int rc;
                try
                {
                    // Layer full paths reach the native side as one tab-separated string; the
                    // chosen layer travels in the struct's fixed 256-character buffer.
                    rc = DashedFillNative.ShowDashedFillDialog(ref io, string.Join("\t", layerPaths));
                }
                catch (Exception e)
                {
                    Dialogs.ShowMessage("调用参数面板异常：" + e.Message, "两线间错位虚实线");
                    return false;
                }

                if (rc == 0 || rc == 1 || rc == 2)
                {
                    curLayer = string.IsNullOrWhiteSpace(io.layerName) ? "Default" : io.layerName.Trim();
                    lineSpacingValue = io.lineSpacingMm;
                    solidLengthValue = io.solidLengthMm;
                    gapLengthValue = io.gapLengthMm;
                    groupValue = (io.groupOutput != 0);
                }

                if (rc == 2)
                {
                    var gp = new GetObject();
                    gp.SetCommandPrompt("请点选一个对象提取图层");
                    if (gp.Get() == GetResult.Object)
                    {
                        var ob = gp.Object(0).Object();
                        if (ob != null)
                        {
                            curLayer = doc.Layers[ob.Attributes.LayerIndex].FullPath;
                        }
                    }
                    continue;
                }

                if (rc == 0 || rc == 1)
                {
                    settings.OutputLayerName = string.IsNullOrWhiteSpace(curLayer) ? "Default" : curLayer;
                    // Spacing and dash length are clamped to at least 0.1 and the gap to at least
                    // 0, so a saved value always passes the checks in Run when the model tolerance
                    // is below 0.1.
                    settings.LineSpacing = Math.Max(0.1, lineSpacingValue);
                    settings.SolidLength = Math.Max(0.1, solidLengthValue);
                    settings.GapLength = Math.Max(0.0, gapLengthValue);
                    settings.GroupOutput = groupValue;

                    if (rc == 1)
                    {
                        settings.Save();
                        return false;
                    }

                    RhinoApp.WriteLine("两线间错位虚实线设置已保存。");
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// A very short-wait string prompt picks up text queued on the command line, such as a
        /// macro argument. If nothing arrives it returns false and the command goes on to curve
        /// selection.
        /// </summary>
        internal static bool TryReadRunModeFromCommandLine(out string mode)
        {
            mode = null;
            GetString gs = new GetString();
            gs.SetCommandPrompt(" ");
            gs.AcceptNothing(true);
            gs.SetWaitDuration(1);
            if (gs.Get() != GetResult.String)
            {
                return false;
            }

            mode = (gs.StringResult() ?? string.Empty).Trim();
            return mode.Length > 0;
        }

        /// <summary>
        /// Compares the summed endpoint distances for straight and crossed pairings. With A from
        /// (0,0) to (10,0) and B from (10,5) to (0,5), straight gives about 22.4 and crossed gives
        /// 10, so B gets flipped.
        /// </summary>
        private static bool ShouldReverseLines(Line lineA, Line lineB)
        {
            double sameDir = lineA.From.DistanceTo(lineB.From) + lineA.To.DistanceTo(lineB.To);
            double revDir = lineA.From.DistanceTo(lineB.To) + lineA.To.DistanceTo(lineB.From);
            return revDir < sameDir;
        }

        /// <summary>
        /// Rows go at whole multiples of spacing while they stay more than tolerance short of line
        /// B, then each distance is divided by the total gap. With spacing 2, gap 7 and tolerance
        /// 0.001, this gives distances 2, 4 and 6, which are ratios 2/7, 4/7 and 6/7. Zero or tiny
        /// spacing or gap returns an empty list.
        /// </summary>
        private static List<RatioItem> BuildRatiosBySpacing(double spacing, double totalGap, double tolerance)
        {
            List<RatioItem> items = new List<RatioItem>();
            if (spacing <= tolerance || totalGap <= tolerance)
            {
                return items;
            }

            int index = 1;
            double distance = spacing;
            while (distance < totalGap - tolerance)
            {
                items.Add(new RatioItem(index, distance / totalGap));
                distance += spacing;
                index++;
            }

            // The last row is dropped when it lies closer than 1.0 minus tolerance to line B. With
            // gap 6.5 and spacing 2, the row at 6 is only 0.5 from B and is removed. With gap 7 it
            // is 1.0 away and stays.
            if (items.Count > 0)
            {
                double lastDistance = items[items.Count - 1].Ratio * totalGap;
                if ((totalGap - lastDistance) < (1.0 - tolerance))
                {
                    items.RemoveAt(items.Count - 1);
                }
            }

            return items;
        }

        /// <summary>
        /// Interpolates the paired start points and the paired end points, so each row runs from
        /// one end of the strip to the other. The ratio is clamped to 0..1 so the row never goes
        /// past either picked line.
        /// </summary>
        private static Line BuildIntermediateLine(Line lineA, Line lineB, double ratio)
        {
            ratio = Math.Max(0.0, Math.Min(1.0, ratio));
            Point3d start = Lerp(lineA.From, lineB.From, ratio);
            Point3d end = Lerp(lineA.To, lineB.To, ratio);
            return new Line(start, end);
        }

        private static Point3d Lerp(Point3d a, Point3d b, double t)
        {
            return new Point3d(
                a.X + (b.X - a.X) * t,
                a.Y + (b.Y - a.Y) * t,
                a.Z + (b.Z - a.Z) * t);
        }

        /// <summary>
        /// Dashes start at -offset and repeat every solid+gap, clipped to the line. With length 25,
        /// solid 10, gap 5 and offset 7.5, this gives [0,2.5], [7.5,17.5] and [22.5,25]; with
        /// offset 0 it gives [0,10] and [15,25]. Clipped pieces no longer than tolerance are
        /// dropped. A period within tolerance gives a single solid line.
        /// </summary>
        private static List<Curve> BuildDashedLineSegments(
            Line line,
            double solidLength,
            double gapLength,
            double offset,
            double tolerance)
        {
            List<Curve> segments = new List<Curve>();
            if (!line.IsValid || line.Length <= tolerance)
            {
                return segments;
            }

            double period = solidLength + gapLength;
            if (period <= tolerance)
            {
                segments.Add(new LineCurve(line));
                return segments;
            }

            double start = -offset;
            while (start < line.Length)
            {
                double segStart = Math.Max(0.0, start);
                double segEnd = Math.Min(line.Length, start + solidLength);
                if (segEnd - segStart > tolerance)
                {
                    // Distances are converted to Line.PointAt parameters, which run from 0 at From
                    // to 1 at To.
                    double t0 = segStart / line.Length;
                    double t1 = segEnd / line.Length;
                    Point3d p0 = line.PointAt(t0);
                    Point3d p1 = line.PointAt(t1);
                    segments.Add(new LineCurve(p0, p1));
                }

                start += period;
            }

            return segments;
        }

        /// <summary>
        /// Returns the layer's index, creating missing levels of a :: separated path one at a time.
        /// Each new level goes under the previous one, so for A::B with A present only B is added
        /// under A. Empty or blank parts are skipped; a blank path means Default.
        /// </summary>
        private static int GetOrCreateLayer(RhinoDoc doc, string fullPath)
        {
            if (doc == null)
            {
                return -1;
            }

            if (string.IsNullOrWhiteSpace(fullPath))
            {
                fullPath = "Default";
            }

            int existing = doc.Layers.FindByFullPath(fullPath, -1);
            if (existing >= 0)
            {
                return existing;
            }

            string[] parts = fullPath.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
            int parent = -1;
            string assembled = string.Empty;
            for (int i = 0; i < parts.Length; i++)
            {
                string name = parts[i].Trim();
                if (name.Length == 0)
                {
                    continue;
                }

                assembled = assembled.Length == 0 ? name : assembled + "::" + name;
                int found = doc.Layers.FindByFullPath(assembled, -1);
                if (found >= 0)
                {
                    parent = found;
                    continue;
                }

                Layer layer = new Layer
                {
                    Name = name,
                    ParentLayerId = parent >= 0 ? doc.Layers[parent].Id : Guid.Empty
                };

                found = doc.Layers.Add(layer);
                parent = found;
            }

            // The final lookup uses the full path as given, so the caller gets -1 if it does not
            // resolve.
            return doc.Layers.FindByFullPath(fullPath, -1);
        }
    }

    /// <summary>
    /// Holds copies of the two picked curves, plus attributes that become the template for the
    /// output dashes.
    /// </summary>
    public class CurvePairSelection
    {
        public CurvePairSelection(Curve curveA, Curve curveB, ObjectAttributes sourceAttributes)
        {
            CurveA = curveA == null ? null : curveA.DuplicateCurve();
            CurveB = curveB == null ? null : curveB.DuplicateCurve();
            SourceAttributes = sourceAttributes;
        }

        public Curve CurveA { get; }

        public Curve CurveB { get; }

        public ObjectAttributes SourceAttributes { get; }
    }

    /// <summary>
    /// Index is the 1-based row number, which sets the stagger phase. Ratio is the row's fractional
    /// position from line A toward line B.
    /// </summary>
    public class RatioItem
    {
        public RatioItem(int index, double ratio)
        {
            Index = index;
            Ratio = ratio;
        }

        public int Index { get; }

        public double Ratio { get; }
    }

    /// <summary>
    /// Values are stored one per line in the order spacing, solid length, gap, grouping flag and
    /// layer. Defaults apply to a missing file, missing lines or lines that fail to parse.
    /// </summary>
    public class BetweenLinesDashedFillSettings
    {
        private static readonly string SettingsPath = Acute.Cmd._AcuteIni.AcuteIni.PathOf(
            "RhinoBetweenLinesDashedFillSettings.txt", null, null);

        public BetweenLinesDashedFillSettings()
        {
        }

        public double LineSpacing { get; set; } = 2.0;

        public double SolidLength { get; set; } = 10.0;

        public double GapLength { get; set; } = 5.0;

        public bool GroupOutput { get; set; } = true;

        public string OutputLayerName { get; set; } = "Default";

        /// <summary>
        /// Each line is checked on its own: spacing and solid length must be positive and the gap
        /// non-negative, otherwise the default stays. Read errors are swallowed, so defaults are
        /// always returned.
        /// </summary>
        public static BetweenLinesDashedFillSettings Load()
        {
            BetweenLinesDashedFillSettings settings = new BetweenLinesDashedFillSettings();
            try
            {
                if (!File.Exists(SettingsPath))
                {
                    return settings;
                }

                string[] lines = File.ReadAllLines(SettingsPath);
                if (lines.Length > 0 &&
                    double.TryParse(lines[0], out double spacing) &&
                    spacing > 0.0)
                {
                    settings.LineSpacing = spacing;
                }

                if (lines.Length > 1 &&
                    double.TryParse(lines[1], out double solid) &&
                    solid > 0.0)
                {
                    settings.SolidLength = solid;
                }

                if (lines.Length > 2 &&
                    double.TryParse(lines[2], out double gap) &&
                    gap >= 0.0)
                {
                    settings.GapLength = gap;
                }

                if (lines.Length > 3 &&
                    bool.TryParse(lines[3], out bool grouped))
                {
                    settings.GroupOutput = grouped;
                }

                if (lines.Length > 4 && !string.IsNullOrWhiteSpace(lines[4]))
                {
                    settings.OutputLayerName = lines[4];
                }
            }
            catch
            {
            }

            return settings;
        }

        /// <summary>
        /// Write errors are swallowed, so a failed save leaves the previous file in place without
        /// telling the user.
        /// </summary>
        public void Save()
        {
            try
            {
                File.WriteAllLines(
                    SettingsPath,
                    new[]
                    {
                        LineSpacing.ToString(),
                        SolidLength.ToString(),
                        GapLength.ToString(),
                        GroupOutput.ToString(),
                        OutputLayerName ?? "Default"
                    });
            }
            catch
            {
            }
        }
    }

    public static class DashedFillNative
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string p);

        /// <summary>
        /// Sequential layout with Unicode text must match the native struct's field order and
        /// sizes, because the dialog reads and writes it by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DashedFillIO
        {
            public double lineSpacingMm;
            public double solidLengthMm;
            public double gapLengthMm;
            public int groupOutput;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string layerName;
        }

        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowDashedFillDialog(ref DashedFillIO io, string layerNamesTsv);

        /// <summary>
        /// Set after the first successful load, so later calls return at once.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// Tries an environment variable directory, then the assembly's folder and a subfolder of
        /// it, then several fixed directories. The first file that exists and loads wins. Once
        /// the library is loaded by full path, the DllImport entry point resolves to that module,
        /// which is why this must run before ShowDashedFillDialog.
        /// </summary>
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded)
            {
                return true;
            }

            var candidates = new List<string>();
            string envDir = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(envDir))
            {
                candidates.Add(envDir);
            }
            try
            {
                string asmDir = Path.GetDirectoryName(typeof(DashedFillNative).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir))
                {
                    candidates.Add(asmDir);
                    candidates.Add(Path.Combine(asmDir, "AcuteRH"));
                }
            }
            catch { }
            candidates.Add("E:\\AcuteRH\\bin");
            candidates.Add("C:\\Acute\\Rhino\\bin");
            candidates.Add("D:\\AcuteRH\\bin");
            candidates.Add("E:\\Scripts\\AcuteRH\\bin");

            foreach (var dir in candidates)
            {
                try
                {
                    string dll = Path.Combine(dir, "AcuteRHEngine.dll");
                    if (File.Exists(dll) && LoadLibraryW(dll) != IntPtr.Zero)
                    {
                        _loaded = true;
                        return true;
                    }
                }
                catch
                {
                }
            }

            err = "找不到 AcuteRHEngine.dll，无法打开参数面板。";
            return false;
        }
    }
}
