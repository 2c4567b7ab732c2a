/*
 * Runs the interactive length-dimension command. Entry.Run first checks for an immediately
 * supplied mode string, and for "setting" it only shows the native settings panel. Otherwise it
 * loops: it reads the active construction plane, picks two points and a text point projected onto
 * it, builds the geometry with BuildMark, and adds the curves and text as one tagged group inside
 * an undo record. Each prompt also offers Setting and Delete options, which end the loop after
 * they act. BuildMark derives the dimension line, extension lines, an optional overflow line,
 * arrows and a formatted text entity from the picks and from one SmartMarkSettings object shared
 * across the loop.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Rhino;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.SmartMark
{
    internal static class Entry
    {
        /// <summary>
        /// Each pass builds one dimension. The loop ends on a cancelled or empty pick, or on any
        /// typed text other than the two handled commands. A handled command returns at once,
        /// without the exit message.
        /// </summary>
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                RhinoApp.WriteLine("未找到当前 Rhino 文档。");
                return;
            }

            // Loaded once, and the same object is reused for every mark in this run.
            var settings = SmartMarkSettings.Load();
            if (TryGetInitialMode(out string initialMode))
            {
                if (string.Equals(initialMode, "setting", StringComparison.OrdinalIgnoreCase))
                {
                    // RunSettingsDialog returns null both on cancel and when the panel has already
                    // saved, so saving here happens only for the other accepted result.
                    var updatedSettings = RunSettingsDialog(settings);
                    if (updatedSettings != null)
                    {
                        settings = updatedSettings;
                        settings.Save();
                        RhinoApp.WriteLine("智能标注设置已保存。");
                    }
                    return;
                }
            }

            RhinoApp.WriteLine("开始智能标注：先点两点确定长度，再点文字位置，按 Esc 退出。");

            while (true)
            {
                // Read again on every pass, so a construction plane changed between marks applies
                // to the next one.
                Plane markPlane = GetActiveMarkPlane(doc);
                PointPickResult firstPick = GetPointInteractive("第一点：标注起点");
                if (HandlePointCommand(doc, settings, firstPick.Command))
                    return;

                if (firstPick.Point == null)
                    break;

                // All three picks are projected onto the plane, so the dimension stays flat even
                // when a point snaps off the plane.
                Point3d p1 = ProjectPointToPlane(firstPick.Point.Value, markPlane);

                PointPickResult secondPick = GetPointInteractive("第二点：标注终点", p1);
                if (HandlePointCommand(doc, settings, secondPick.Command))
                    return;

                if (secondPick.Point == null)
                    break;

                Point3d p2 = ProjectPointToPlane(secondPick.Point.Value, markPlane);

                // Coincident or nearly coincident points give no direction for the axis, so the
                // pass restarts from the first pick.
                if (p1.DistanceTo(p2) <= doc.ModelAbsoluteTolerance)
                {
                    RhinoApp.WriteLine("两点距离过小，无法生成标注。");
                    continue;
                }

                PointPickResult thirdPick = GetPointInteractive("第三点：文字放置位置", p2);
                if (HandlePointCommand(doc, settings, thirdPick.Command))
                    return;

                if (thirdPick.Point == null)
                    break;

                Point3d textPoint = ProjectPointToPlane(thirdPick.Point.Value, markPlane);
                var result = BuildMark(doc, p1, p2, textPoint, markPlane, settings);
                if (result == null)
                {
                    RhinoApp.WriteLine("标注生成失败。");
                    continue;
                }

                // One undo record per mark, so a single undo removes the whole dimension.
                uint undo = doc.BeginUndoRecord("智能标注");
                try
                {
                    var attributes = doc.CreateDefaultAttributes();
                    // The shared attributes carry both the tag and the new group, so every curve
                    // and the text share them.
                    attributes.SetUserString("SmartMark", "1");
                    int groupIndex = doc.Groups.Add();
                    // A negative index from Groups.Add leaves the objects ungrouped but still
                    // tagged.
                    if (groupIndex >= 0)
                        attributes.AddToGroup(groupIndex);

                    foreach (var curve in result.Curves)
                    {
                        // Null or invalid curves are skipped instead of aborting the mark.
                        if (curve == null || !curve.IsValid)
                            continue;
                        doc.Objects.AddCurve(curve, attributes);
                    }

                    if (result.Text != null)
                        doc.Objects.AddText(result.Text, attributes);
                }
                finally
                {
                    if (undo != 0U)
                        doc.EndUndoRecord(undo);
                }

                doc.Views.Redraw();
            }

            RhinoApp.WriteLine("已退出智能标注。");
        }

        /// <summary>
        /// Returns true when the command was consumed, which tells Run to stop. A null, blank or
        /// unrecognized command returns false, so Run falls back to the point result.
        /// </summary>
        private static bool HandlePointCommand(RhinoDoc doc, SmartMarkSettings settings, string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return false;

            if (string.Equals(command, "setting", StringComparison.OrdinalIgnoreCase))
            {
                ShowSettingsDialog(settings);
                return true;
            }

            if (string.Equals(command, "delete", StringComparison.OrdinalIgnoreCase))
            {
                int count = SmartMarkActions.DeleteSelectedSmartMarks(doc, true);
                RhinoApp.WriteLine("已删除 " + count + " 个标注对象。");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies each accepted value into the caller's object instead of replacing it, then saves;
        /// on a null result nothing changes.
        /// </summary>
        private static void ShowSettingsDialog(SmartMarkSettings settings)
        {
            var result = RunSettingsDialog(settings);
            if (result != null)
            {
                settings.AutoScale = result.AutoScale;
                settings.AutoScaleRatio = result.AutoScaleRatio;
                settings.FontName = result.FontName;
                settings.TextHeight = result.TextHeight;
                settings.ShowUnit = result.ShowUnit;
                settings.DecimalPlaces = result.DecimalPlaces;
                settings.TickLength = result.TickLength;
                settings.ArrowLength = result.ArrowLength;
                settings.ArrowWidth = result.ArrowWidth;
                settings.TextGap = result.TextGap;
                settings.ExtensionLength = result.ExtensionLength;
                settings.Save();
                RhinoApp.WriteLine("智能标注设置已保存。");
            }
        }

        /// <summary>
        /// Passes the current settings to the native panel in a SmartMarkIO struct by reference,
        /// then builds a new SmartMarkSettings from whatever the panel wrote back.
        /// </summary>
        private static SmartMarkSettings RunSettingsDialog(SmartMarkSettings settings)
        {
            // A null argument falls back to default settings.
            var s = settings ?? new SmartMarkSettings();
            // If the native side cannot be loaded, the error text is shown and null is returned.
            if (!SmartMarkNative.EnsureLoaded(out string loadError))
            {
                Dialogs.ShowMessage(loadError, "智能标注");
                return null;
            }

            // ortho, adaptiveRatio and minTextHeight are sent as fixed values and are not read
            // back; booleans travel as 0 or 1.
            var io = new SmartMarkNative.SmartMarkIO
            {
                ortho = 0,
                textHeight = s.TextHeight,
                autoScaleRatio = s.AutoScaleRatio,
                adaptiveRatio = 100.0,
                minTextHeight = 3.5,
                tickLength = s.TickLength,
                arrowLength = s.ArrowLength,
                arrowWidth = s.ArrowWidth,
                textGap = s.TextGap,
                extensionLength = s.ExtensionLength,
                autoScale = s.AutoScale ? 1 : 0,
                showUnit = s.ShowUnit ? 1 : 0,
                decimalPlaces = s.DecimalPlaces,
                fontName = string.IsNullOrWhiteSpace(s.FontName) ? "Arial" : s.FontName
            };

            int result;
            // Result 2 runs a deletion and reopens the panel with the same io, so edits made
            // before it are kept; any other result leaves the loop.
            while (true)
            {
                try
                {
                    result = SmartMarkNative.ShowSmartMarkDialog(ref io);
                }
                catch (Exception ex)
                {
                    // An exception from the native call shows its message and returns null.
                    Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "智能标注");
                    return null;
                }

                if (result != 2)
                    break;

                int count = SmartMarkActions.DeleteSelectedSmartMarks(RhinoDoc.ActiveDoc, true);
                RhinoApp.WriteLine("已删除 " + count + " 个标注对象。");
            }

            // Only results 0 and 1 are accepted; anything else is treated like a cancel.
            if (result != 0 && result != 1)
                return null;

            // Panel values are clamped: the ratio to at least 0.01, lengths and height to at least
            // 0.1, decimals to at least 0, and a blank font becomes Arial. For example, a text
            // height of 0 comes back as 0.1.
            var updatedSettings = new SmartMarkSettings
            {
                AutoScale = io.autoScale != 0,
                AutoScaleRatio = Math.Max(0.01, io.autoScaleRatio),
                FontName = string.IsNullOrWhiteSpace(io.fontName) ? "Arial" : io.fontName.Trim(),
                TextHeight = Math.Max(0.1, io.textHeight),
                ShowUnit = io.showUnit != 0,
                DecimalPlaces = Math.Max(0, io.decimalPlaces),
                TickLength = Math.Max(0.1, io.tickLength),
                ArrowLength = Math.Max(0.1, io.arrowLength),
                ArrowWidth = Math.Max(0.1, io.arrowWidth),
                TextGap = Math.Max(0.1, io.textGap),
                ExtensionLength = Math.Max(0.1, io.extensionLength)
            };
            // Result 1 saves at once and returns null, so callers neither copy nor save again.
            if (result == 1)
            {
                updatedSettings.Save();
                return null;
            }
            return updatedSettings;
        }

        /// <summary>
        /// Draws the dimension line through the text point, parallel to p1→p2, with extension lines
        /// from each pick to it; the shown value is the distance between the picks.
        /// </summary>
        private static MarkBuildResult BuildMark(RhinoDoc doc, Point3d p1, Point3d p2, Point3d textPoint, Plane markPlane, SmartMarkSettings settings)
        {
            Vector3d axis = p2 - p1;
            double length = axis.Length;
            // Unitize fails only on a zero vector; length is read before it, so the original
            // distance is kept.
            if (!axis.Unitize())
                return null;

            Vector3d side = BuildMarkSide(markPlane, axis);
            // Turns side toward the text point. Example: picks (0,0) and (10,0) with text at (4,5)
            // give side +Y and hint (-1,5); their dot product is 5, so there is no flip.
            Vector3d sideHint = textPoint - MidPoint(p1, p2);
            if (sideHint.SquareLength > RhinoMath.ZeroTolerance && Vector3d.Multiply(sideHint, side) < 0.0)
                side = -side;

            double textHeight = Math.Max(0.1, settings.TextHeight);
            double arrowLength = Math.Max(0.1, settings.ArrowLength);
            double arrowWidth = Math.Max(0.1, settings.ArrowWidth);
            double textGap = Math.Max(0.1, settings.TextGap);
            double extensionLength = Math.Max(0.1, settings.ExtensionLength);

            // In that example both picks project onto the line y=5: lineP1 is (0,5) and lineP2 is
            // (10,5).
            Point3d lineP1 = ProjectPointToAxisLine(p1, textPoint, axis);
            Point3d lineP2 = ProjectPointToAxisLine(p2, textPoint, axis);
            // Signed offsets along the axis from lineP1: the text is at 4 and the line end at 10,
            // and since 0 ≤ 4 ≤ 10 the text lies inside the span.
            double textOffset = Vector3d.Multiply(textPoint - lineP1, axis);
            double lineLength = Vector3d.Multiply(lineP2 - lineP1, axis);
            bool insideMeasurementRange = textOffset >= 0.0 && textOffset <= lineLength;
            // The text is lifted off the line by half its height plus a fixed 6.0. A text height
            // of 3.5 gives 7.75, which places the text at (4,12.75) in the example.
            Point3d textPlacement = textPoint + (side * (textHeight * 0.5 + 6.0));
            Point3d endExtensionEnd = lineP2 + (axis * extensionLength);

            // The dimension line comes first, then the two extension lines from the picked points.
            var curves = new List<Curve>
            {
                new LineCurve(lineP1, lineP2),
                new LineCurve(p1, lineP1),
                new LineCurve(p2, lineP2)
            };

            if (!insideMeasurementRange)
            {
                // Text outside the span gets one extra line from the nearer end toward it. That
                // line stops textGap short of the text but is never shorter than extensionLength.
                bool textBeyondEnd = Vector3d.Multiply(textPoint - lineP2, axis) > 0.0;
                bool textBeyondStart = Vector3d.Multiply(textPoint - lineP1, axis) < 0.0;
                if (textBeyondEnd)
                {
                    // Text at (15,5) with a gap of 4 gives (11,5). That is only 1 past lineP2,
                    // below an extension length of 10, so the end moves to (20,5).
                    endExtensionEnd = textPoint - (axis * textGap);
                    if (Vector3d.Multiply(endExtensionEnd - lineP2, axis) < extensionLength)
                        endExtensionEnd = lineP2 + (axis * extensionLength);
                    curves.Add(new LineCurve(lineP2, endExtensionEnd));
                }
                else if (textBeyondStart)
                {
                    // Mirror case before the start: the end is pushed back along -axis from
                    // lineP1.
                    endExtensionEnd = textPoint + (axis * textGap);
                    if (Vector3d.Multiply(lineP1 - endExtensionEnd, axis) < extensionLength)
                        endExtensionEnd = lineP1 - (axis * extensionLength);
                    curves.Add(new LineCurve(endExtensionEnd, lineP1));
                }
            }

            // Each arrow has its tip at one end of the dimension line and its base arrowLength
            // outside the span.
            AddArrow(curves, lineP1, -axis, side, arrowLength, arrowWidth);
            AddArrow(curves, lineP2, axis, side, arrowLength, arrowWidth);

            // The text x-axis follows the measured direction and its y-axis the side before it was
            // turned toward the text, so the value reads along the line and faces the plane normal.
            Plane textPlane = BuildTextPlane(textPlacement, axis, BuildMarkSide(markPlane, axis));
            var text = new TextEntity();
            text.Plane = textPlane;
            // Example: a distance of 10 with 0 decimals and millimetre units shows as "10 mm".
            text.PlainText = FormatValue(length, doc, settings);
            text.TextHeight = textHeight;
            text.Justification = TextJustification.MiddleCenter;
            // If the font lookup fails, the text keeps its current font.
            TryApplyFont(doc, text, settings.FontName);

            return new MarkBuildResult(curves, text);
        }

        /// <summary>
        /// Adds a closed triangle with its apex at tip and its base centred arrowLength along
        /// 'along', arrowWidth wide across side; the first point repeats to close it.
        /// </summary>
        private static void AddArrow(List<Curve> curves, Point3d tip, Vector3d along, Vector3d side, double arrowLength, double arrowWidth)
        {
            Point3d end = tip + (along * arrowLength);
            Point3d left = end + (side * (arrowWidth * 0.5));
            Point3d right = end - (side * (arrowWidth * 0.5));
            curves.Add(new PolylineCurve(new[] { tip, left, right, tip }));
        }

        /// <summary>
        /// Finds the document font table and the text's FontIndex by name through reflection at run
        /// time. A missing member, a result that is not an int, a negative index or any exception
        /// leaves the text's current font.
        /// </summary>
        private static void TryApplyFont(RhinoDoc doc, TextEntity text, string fontName)
        {
            if (doc == null || text == null || string.IsNullOrWhiteSpace(fontName))
                return;

            try
            {
                PropertyInfo pi = doc.GetType().GetProperty("Fonts");
                object fontTable = pi == null ? null : pi.GetValue(doc, null);
                if (fontTable == null)
                    return;

                MethodInfo mi = fontTable.GetType().GetMethod("FindOrCreate", new[] { typeof(string), typeof(bool), typeof(bool) });
                if (mi == null)
                    return;

                // The face name and two false flags are passed by position to FindOrCreate.
                object result = mi.Invoke(fontTable, new object[] { fontName, false, false });
                int fontIndex = result is int ? (int)result : -1;
                if (fontIndex < 0)
                    return;

                PropertyInfo fontIndexProp = text.GetType().GetProperty("FontIndex");
                if (fontIndexProp != null && fontIndexProp.CanWrite)
                    fontIndexProp.SetValue(text, fontIndex, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Expects axis to be a unit vector; d is then the signed distance along the axis from
        /// lineOrigin.
        /// </summary>
        private static Point3d ProjectPointToAxisLine(Point3d point, Point3d lineOrigin, Vector3d axis)
        {
            double d = Vector3d.Multiply(point - lineOrigin, axis);
            return lineOrigin + (axis * d);
        }

        /// <summary>
        /// Returns true only when the getter yields a non-blank string; nothing, a blank string, a
        /// cancel or a timeout give false.
        /// </summary>
        internal static bool TryGetInitialMode(out string mode)
        {
            mode = null;
            var gs = new GetString();
            gs.SetCommandPrompt(" ");
            gs.AcceptNothing(true);
            // The wait duration is set to 1, so the prompt returns almost at once unless input is
            // already available.
            gs.SetWaitDuration(1);
            if (gs.Get() != GetResult.String)
                return false;

            mode = (gs.StringResult() ?? "").Trim();
            return mode.Length > 0;
        }

        /// <summary>
        /// Same flow and result codes as RunSettingsDialog, including saving on result 1 and then
        /// returning null.
        /// </summary>
        internal static SmartMarkSettings RunSettingsDialogFrame(SmartMarkSettings settings)
        {
            var s = settings ?? new SmartMarkSettings();
            if (!SmartMarkNative.EnsureLoaded(out string loadError))
            {
                Dialogs.ShowMessage(loadError, "智能标注");
                return null;
            }
            var io = new SmartMarkNative.SmartMarkIO
            {
                ortho = 0,
                textHeight = s.TextHeight,
                autoScaleRatio = s.AutoScaleRatio,
                adaptiveRatio = 100.0,
                minTextHeight = 3.5,
                tickLength = s.TickLength,
                arrowLength = s.ArrowLength,
                arrowWidth = s.ArrowWidth,
                textGap = s.TextGap,
                extensionLength = s.ExtensionLength,
                autoScale = s.AutoScale ? 1 : 0,
                showUnit = s.ShowUnit ? 1 : 0,
                decimalPlaces = s.DecimalPlaces,
                fontName = string.IsNullOrWhiteSpace(s.FontName) ? "Arial" : s.FontName
            };

            int result;
            while (true)
            {
                try
                {
                    result = SmartMarkNative.ShowSmartMarkDialog(ref io);
                }
                catch (Exception ex)
                {
                    Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "智能标注");
                    return null;
                }
                if (result != 2)
                    break;

                int count = SmartMarkActions.DeleteSelectedSmartMarks(RhinoDoc.ActiveDoc, true);
                RhinoApp.WriteLine("已删除 " + count + " 个标注对象。");
            }

            if (result != 0 && result != 1)
                return null;

            var updated = new SmartMarkSettings
            {
                AutoScale = io.autoScale != 0,
                AutoScaleRatio = Math.Max(0.01, io.autoScaleRatio),
                FontName = string.IsNullOrWhiteSpace(io.fontName) ? "Arial" : io.fontName.Trim(),
                TextHeight = Math.Max(0.1, io.textHeight),
                ShowUnit = io.showUnit != 0,
                DecimalPlaces = Math.Max(0, io.decimalPlaces),
                TickLength = Math.Max(0.1, io.tickLength),
                ArrowLength = Math.Max(0.1, io.arrowLength),
                ArrowWidth = Math.Max(0.1, io.arrowWidth),
                TextGap = Math.Max(0.1, io.textGap),
                ExtensionLength = Math.Max(0.1, io.extensionLength)
            };
            if (result == 1)
            {
                updated.Save();
                return null;
            }
            return updated;
        }

        /// <summary>
        /// Adds the Setting and Delete options and accepts free text. The result carries either a
        /// point or a command string, never both, and both are null for a cancel or any other
        /// result.
        /// </summary>
        internal static PointPickResult GetPointInteractive(string prompt, Point3d? basePoint = null)
        {
            var gp = new GetPoint();
            gp.SetCommandPrompt(prompt);
            gp.AcceptString(true);
            int settingOption = gp.AddOption("Setting");
            int deleteOption = gp.AddOption("Delete");
            if (basePoint != null)
            {
                // With a base point, the prompt draws a rubber-band line from it.
                gp.SetBasePoint(basePoint.Value, true);
                gp.DrawLineFromPoint(basePoint.Value, true);
            }

            var result = gp.Get();
            if (result == GetResult.Option)
            {
                int optionIndex = gp.OptionIndex();
                if (optionIndex == settingOption)
                    return new PointPickResult(null, "setting");
                if (optionIndex == deleteOption)
                    return new PointPickResult(null, "delete");
            }

            // Typed text is returned unchanged. Run reacts only to "setting" or "delete" in any
            // letter case, and any other text ends its loop.
            if (result == GetResult.String)
                return new PointPickResult(null, gp.StringResult());

            if (result != GetResult.Point)
                return new PointPickResult(null, null);

            return new PointPickResult(gp.Point(), null);
        }

        /// <summary>
        /// Bounds are inclusive. min is checked first, so if min &gt; max a value below min returns
        /// min.
        /// </summary>
        internal static double Clamp(double value, double min, double max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

        /// <summary>
        /// Falls back to world XY when there is no active view, when the lookup throws, or when the
        /// construction plane is invalid.
        /// </summary>
        private static Plane GetActiveMarkPlane(RhinoDoc doc)
        {
            Plane markPlane = Plane.WorldXY;

            try
            {
                RhinoView activeView = doc == null ? null : doc.Views.ActiveView;
                RhinoViewport viewport = activeView == null ? null : activeView.ActiveViewport;
                if (viewport != null)
                    markPlane = viewport.ConstructionPlane();
            }
            catch
            {
            }

            if (!markPlane.IsValid)
                markPlane = Plane.WorldXY;

            return markPlane;
        }

        private static Point3d ProjectPointToPlane(Point3d point, Plane plane)
        {
            // The plane parameters of the closest point, turned back into a point, give the
            // orthogonal projection onto the plane.
            plane.ClosestParameter(point, out double u, out double v);
            return plane.PointAt(u, v);
        }

        private static Vector3d BuildMarkSide(Plane markPlane, Vector3d axis)
        {
            // Plane normal × axis gives the perpendicular within the plane. The later fallbacks
            // cover an unusable normal or an axis parallel to it, and they end at world Y.
            Vector3d normal = markPlane.Normal;
            if (!normal.Unitize())
                normal = Vector3d.ZAxis;

            Vector3d side = Vector3d.CrossProduct(normal, axis);
            if (!side.Unitize())
                side = Vector3d.CrossProduct(Vector3d.ZAxis, axis);
            if (!side.Unitize())
                side = Vector3d.CrossProduct(Vector3d.YAxis, axis);
            if (!side.Unitize())
                side = Vector3d.YAxis;

            return side;
        }

        private static Plane BuildTextPlane(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            // Unitize fails only on zero vectors, which are replaced by world X or world Y.
            if (!xAxis.Unitize())
                xAxis = Vector3d.XAxis;
            if (!yAxis.Unitize())
                yAxis = Vector3d.YAxis;
            return new Plane(origin, xAxis, yAxis);
        }

        private static Point3d MidPoint(Point3d a, Point3d b)
        {
            return new Point3d((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5);
        }

        private static string FormatValue(double value, RhinoDoc doc, SmartMarkSettings settings)
        {
            // With DecimalPlaces 2 the pattern is "0.##", so 12.50 prints as 12.5 and 12.00 as 12;
            // with 0 the value prints as a whole number.
            string decimalPattern = settings.DecimalPlaces <= 0
                ? "0"
                : "0." + new string('#', settings.DecimalPlaces);

            string number = Math.Round(value, settings.DecimalPlaces).ToString(decimalPattern);
            if (!settings.ShowUnit)
                return number;

            // The suffix follows the document's model units and is joined with a space, for
            // example 12.5 mm.
            string suffix = GetUnitSuffix(doc.ModelUnitSystem);
            if (!string.IsNullOrWhiteSpace(suffix))
                return number + " " + suffix;
            return number;
        }

        private static string GetUnitSuffix(UnitSystem unitSystem)
        {
            switch (unitSystem)
            {
                case UnitSystem.Millimeters: return "mm";
                case UnitSystem.Centimeters: return "cm";
                case UnitSystem.Meters: return "m";
                case UnitSystem.Inches: return "in";
                case UnitSystem.Feet: return "ft";
                // Other unit systems print their enum name; UnitSystem.None gives no suffix, so
                // only the number is shown.
                default: return unitSystem == UnitSystem.None ? string.Empty : unitSystem.ToString();
            }
        }
    }

    public class MarkBuildResult
    {
        public MarkBuildResult(List<Curve> curves, TextEntity text)
        {
            // Null curves become an empty list; Text may stay null, and Run checks it before
            // adding.
            Curves = curves ?? new List<Curve>();
            Text = text;
        }

        public List<Curve> Curves { get; }
        public TextEntity Text { get; }
    }

    /// <summary>
    /// Point is set for a picked location, and Command for an option or a typed string.
    /// </summary>
    public class PointPickResult
    {
        public PointPickResult(Point3d? point, string command)
        {
            Point = point;
            Command = command;
        }

        public Point3d? Point { get; }
        public string Command { get; }
    }
}
