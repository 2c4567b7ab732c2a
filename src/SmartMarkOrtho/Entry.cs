/*
 * Runs an interactive distance-dimension command. It reads an optional leading keyword, then loops
 * asking for a start point, an end point and a text point. Each point is projected onto the active
 * construction plane, and one dimension is built and added per pass until the user cancels. In
 * ortho mode the end point is snapped so the span follows one plane axis; in aligned mode the
 * slanted direction is kept. BuildMark turns the three points into witness lines, a dimension
 * line, an optional leader, two triangle arrows and a text entity sized from the settings and the
 * span length. One settings object, loaded at the start, is passed down and may be replaced or
 * updated in place by the dialog paths.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Acute.Cmd.SmartMarkOrtho
{
    internal static partial class Entry
    {
        /// <summary>
        /// Each pass of the loop makes one dimension. A mode toggle or a too-short span restarts at
        /// the first point, while cancelling any prompt leaves the loop.
        /// </summary>
        public static void Run()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                RhinoApp.WriteLine("未找到当前 Rhino 文档。");
                return;
            }

            // Settings are loaded once per run. Later dialog edits either replace this reference
            // or copy into the same object, so BuildMark always reads the latest values.
            var settings = SmartMarkOrthoSettings.Load();
            string modeCommand;
            bool aligned;
            // A keyword typed right after the command picks the mode. "aligned" starts aligned
            // mode, "setting" only opens the dialog and then ends, and anything else or nothing
            // starts ortho mode.
            bool hasModeCommand = TryGetLeadingCommand(out modeCommand);
            if (hasModeCommand && string.Equals(modeCommand, "aligned", StringComparison.OrdinalIgnoreCase))
            {
                aligned = true;
            }
            else if (hasModeCommand && string.Equals(modeCommand, "setting", StringComparison.OrdinalIgnoreCase))
            {
                var updated = RunSettingsDialog(settings);
                // A null result means the dialog was cancelled or already saved its values itself,
                // so nothing is saved here.
                if (updated != null)
                {
                    settings = updated;
                    settings.Save();
                    RhinoApp.WriteLine("正交标注设置已保存。");
                }
                return;
            }
            else
            {
                aligned = false;
            }

            RhinoApp.WriteLine(aligned
                ? "开始对齐标注：先点两点确定距离，再点文字位置。标注线顺着两点的连线(斜的也行)。"
                : "开始正交标注：先点两点确定距离，再点文字位置。结果只会是水平或垂直。");

            while (true)
            {
                // The plane is read again on every pass, so switching the active view between
                // dimensions changes where the next one lies.
                var markPlane = GetActiveMarkPlane(doc);
                string modeLabel = aligned ? "对齐" : "正交";
                var first = PickPoint(
                    "第一点：标注起点(" + modeLabel + ")",
                    aligned);
                // A toggle flips the mode and restarts from the first point, and the prompt label
                // follows the new mode on the next pass.
                if (first.Command == "toggle")
                {
                    aligned = !aligned;
                    RhinoApp.WriteLine("已切换为" + (aligned ? "对齐" : "正交") + "标注。");
                    continue;
                }
                // Setting and Delete end the whole command after they run. Any other typed text is
                // not handled, carries no point, and so ends the loop just below.
                if (HandlePointCommand(doc, settings, first.Command))
                {
                    return;
                }
                if (!first.Point.HasValue)
                {
                    break;
                }

                // Projecting every pick onto the plane keeps all the generated geometry coplanar,
                // even when an object snap lands on a point off the plane.
                Point3d start = ProjectPointToPlane(first.Point.Value, markPlane);
                // Passing start as the base point makes the prompt draw a rubber-band line from
                // it.
                var second = PickPoint("第二点：标注终点(" + modeLabel + ")", aligned, start);
                if (second.Command == "toggle")
                {
                    aligned = !aligned;
                    RhinoApp.WriteLine("已切换为" + (aligned ? "对齐" : "正交") + "标注，请重新点第一点。");
                    continue;
                }
                if (HandlePointCommand(doc, settings, second.Command))
                {
                    return;
                }
                if (!second.Point.HasValue)
                {
                    break;
                }

                Point3d projectedEnd = ProjectPointToPlane(second.Point.Value, markPlane);
                Point3d end = aligned ? projectedEnd : SnapOrthogonalPoint(markPlane, start, projectedEnd);
                // Spans within model tolerance, such as two coincident picks, are rejected and the
                // pass restarts instead of building degenerate geometry.
                if (start.DistanceTo(end) <= doc.ModelAbsoluteTolerance)
                {
                    RhinoApp.WriteLine("两点距离过小，无法生成标注。");
                    continue;
                }

                var third = PickPoint("第三点：文字放置位置", aligned, end);
                if (third.Command == "toggle")
                {
                    aligned = !aligned;
                    RhinoApp.WriteLine("已切换为" + (aligned ? "对齐" : "正交") + "标注，请重新点第一点。");
                    continue;
                }
                if (HandlePointCommand(doc, settings, third.Command))
                {
                    return;
                }
                if (!third.Point.HasValue)
                {
                    break;
                }

                var textPoint = ProjectPointToPlane(third.Point.Value, markPlane);

                // BuildMark returns null only when the two points coincide exactly, so the span
                // has no direction.
                var mark = BuildMark(doc, start, end, textPoint, markPlane, settings);
                if (mark == null)
                {
                    RhinoApp.WriteLine("标注生成失败。");
                    continue;
                }

                // All parts of one dimension share one undo record, so a single undo removes the
                // lines, arrows and text together.
                uint undoRecord = doc.BeginUndoRecord(aligned ? "对齐标注" : "正交标注");
                try
                {
                    ObjectAttributes attr = doc.CreateDefaultAttributes();
                    // Every part carries the same user string and, when a group can be made, the
                    // same group. If the group index is negative, the parts are still added, only
                    // ungrouped.
                    attr.SetUserString("SmartMarkOrtho", "1");
                    int groupIndex = doc.Groups.Add();
                    if (groupIndex >= 0)
                    {
                        attr.AddToGroup(groupIndex);
                    }

                    foreach (var curve in mark.Curves)
                    {
                        // Null or invalid curves are skipped rather than added to the document.
                        if (curve != null && curve.IsValid)
                        {
                            doc.Objects.AddCurve(curve, attr);
                        }
                    }

                    if (mark.Text != null)
                    {
                        doc.Objects.AddText(mark.Text, attr);
                    }
                }
                finally
                {
                    // The record is ended only if one was actually begun (a nonzero serial). The
                    // finally block closes it even when adding an object throws.
                    if (undoRecord != 0)
                    {
                        doc.EndUndoRecord(undoRecord);
                    }
                }

                doc.Views.Redraw();
            }

            RhinoApp.WriteLine(aligned ? "已退出对齐标注。" : "已退出正交标注。");
        }

        /// <summary>
        /// Returns true when a Setting or Delete command was carried out and the caller should end.
        /// Null, blank or unknown text returns false.
        /// </summary>
        private static bool HandlePointCommand(RhinoDoc doc, SmartMarkOrthoSettings settings, string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return false;
            }

            if (string.Equals(command, "setting", StringComparison.OrdinalIgnoreCase))
            {
                ShowSettingsDialog(settings);
                return true;
            }

            if (string.Equals(command, "delete", StringComparison.OrdinalIgnoreCase))
            {
                // Deletion runs on the document at once, and the number of removed objects is
                // reported.
                int deleted = SmartMarkOrthoActions.DeleteSelectedSmartMarks(doc, true);
                RhinoApp.WriteLine("已删除 " + deleted + " 个标注对象。");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the dialog values field by field into the existing object instead of returning a
        /// new one. The still-running loop in Run keeps using this same reference, so later
        /// dimensions pick up the edits.
        /// </summary>
        private static void ShowSettingsDialog(SmartMarkOrthoSettings settings)
        {
            var updated = RunSettingsDialog(settings);
            if (updated != null)
            {
                settings.AdaptiveRatio = updated.AdaptiveRatio;
                settings.MinTextHeight = updated.MinTextHeight;
                settings.FontName = updated.FontName;
                settings.TextHeight = updated.TextHeight;
                settings.ShowUnit = updated.ShowUnit;
                settings.DecimalPlaces = updated.DecimalPlaces;
                settings.TickLength = updated.TickLength;
                settings.ArrowLength = updated.ArrowLength;
                settings.ArrowWidth = updated.ArrowWidth;
                settings.TextGap = updated.TextGap;
                settings.ExtensionLength = updated.ExtensionLength;
                settings.Save();
                RhinoApp.WriteLine("正交标注设置已保存。");
            }
        }

        /// <summary>
        /// The axis runs from p1 to p2. The dimension line is laid through the text point, parallel
        /// to that axis, and witness lines join each picked point to it. Arrows and text go on the
        /// side where the text point was picked. Returns null when p1 equals p2.
        /// </summary>
        private static MarkBuildResult BuildMark(
            RhinoDoc doc,
            Point3d p1,
            Point3d p2,
            Point3d textPoint,
            Plane markPlane,
            SmartMarkOrthoSettings settings)
        {
            Vector3d axis = p2 - p1;
            // The length is read before Unitize overwrites the axis with its unit direction. This
            // raw length is the value shown in the text.
            double length = axis.Length;
            if (!axis.Unitize())
            {
                return null;
            }

            Vector3d side = BuildMarkSide(markPlane, axis);
            Vector3d offsetToText = textPoint - MidPoint(p1, p2);
            // Side is turned toward the text point. The tiny squared-length threshold skips this
            // when the text point sits on the midpoint, where the sign of the dot product is
            // meaningless.
            if (offsetToText.SquareLength > RhinoMath.ZeroTolerance && Vector3d.Multiply(offsetToText, side) < 0)
            {
                side = -side;
            }

            double textHeight = Math.Max(0.1, settings.TextHeight);
            double adaptiveRatio = Math.Max(0.01, settings.AdaptiveRatio);
            double minTextHeight = Math.Max(0.1, settings.MinTextHeight);
            // The scale is the larger of what MinTextHeight needs and length/AdaptiveRatio. For
            // example, with TextHeight 2.5, MinTextHeight 1 and AdaptiveRatio 100, a 500 span
            // gives max(0.4, 5) = 5, so the text is 12.5 high and the arrows grow fivefold. A 20
            // span gives max(0.4, 0.2) = 0.4, so the text is 1 high.
            double autoScaleRatio = Math.Max(minTextHeight / textHeight, length / adaptiveRatio);
            double autoTextHeight = textHeight * autoScaleRatio;
            double arrowLength = Math.Max(0.1, settings.ArrowLength * autoScaleRatio);
            double arrowWidth = Math.Max(0.1, settings.ArrowWidth * autoScaleRatio);
            // Gap and extension are clamped but not scaled, unlike the text and arrow sizes.
            double textGap = Math.Max(0.1, settings.TextGap);
            double extensionLength = Math.Max(0.1, settings.ExtensionLength);

            // Both feet land on the line through textPoint parallel to the axis, so the dimension
            // line passes through the picked text point.
            Point3d q1 = ProjectPointToAxisLine(p1, textPoint, axis);
            Point3d q2 = ProjectPointToAxisLine(p2, textPoint, axis);

            // Both values are measured along the axis from q1, and axisParam equals the span
            // length. The text is inside when it projects between the two feet.
            double textParam = Vector3d.Multiply(textPoint - q1, axis);
            double axisParam = Vector3d.Multiply(q2 - q1, axis);
            bool textInsideSpan = textParam >= 0.0 && textParam <= axisParam;

            // The text centre is lifted off the dimension line along side by half the text height
            // plus a fixed 6 model units, so the text does not overlap the line.
            Point3d textAnchor = textPoint + side * (autoTextHeight * 0.5 + 6.0);
            Point3d leaderEnd = q2 + axis * extensionLength;
            List<Curve> curves = new List<Curve>
            {
                new LineCurve(q1, q2),
                new LineCurve(p1, q1),
                new LineCurve(p2, q2),
            };

            // When the text lies beyond one end, a leader extends the dimension line toward it,
            // stopping textGap short of the text but never shorter than extensionLength. For
            // example, with q2 at 100, text at 103, gap 1 and extension 5, the end at 102 is only
            // 2 past q2, so it is pushed out to 105.
            if (!textInsideSpan)
            {
                bool textPastRight = Vector3d.Multiply(textPoint - q2, axis) > 0.0;
                bool textPastLeft = Vector3d.Multiply(textPoint - q1, axis) < 0.0;

                if (textPastRight)
                {
                    leaderEnd = textPoint - axis * textGap;
                    if (Vector3d.Multiply(leaderEnd - q2, axis) < extensionLength)
                    {
                        leaderEnd = q2 + axis * extensionLength;
                    }
                    curves.Add(new LineCurve(q2, leaderEnd));
                }
                else if (textPastLeft)
                {
                    leaderEnd = textPoint + axis * textGap;
                    if (Vector3d.Multiply(q1 - leaderEnd, axis) < extensionLength)
                    {
                        leaderEnd = q1 - axis * extensionLength;
                    }
                    curves.Add(new LineCurve(leaderEnd, q1));
                }
            }

            // Each arrow's tip sits on a foot and its base lies outside the span, so both
            // triangles sit beyond the ends of the dimension line and point inward.
            AddArrow(curves, q1, -axis, side, arrowLength, arrowWidth);
            AddArrow(curves, q2, axis, side, arrowLength, arrowWidth);

            // The text's second axis is normal × x, which lies in the mark plane at right angles
            // to the span. The text therefore lies flat in the construction plane with its
            // baseline along the span.
            var xAxis = ReadableAxis(markPlane, axis);
            var normal = markPlane.Normal;
            if (!normal.Unitize())
            {
                normal = Vector3d.ZAxis;
            }
            var yAxis = Vector3d.CrossProduct(normal, xAxis);
            var plane = BuildTextPlane(textAnchor, xAxis, yAxis);
            var text = new TextEntity
            {
                Plane = plane,
                PlainText = FormatValue(length, doc, settings),
                TextHeight = autoTextHeight,
                Justification = TextJustification.MiddleCenter,
            };
            // The font is applied on a best-effort basis; on any failure the text keeps its
            // default font.
            TryApplyFont(doc, text, settings.FontName);

            return new MarkBuildResult(curves, text);
        }

        /// <summary>
        /// Flips the span direction when needed so it points toward the plane's +X, or toward +Y
        /// when it is perpendicular to X, which keeps the text from reading upside down. For
        /// example, (-1,0) becomes (1,0) and (0,-1) becomes (0,1). A zero axis falls back to plane
        /// X.
        /// </summary>
        private static Vector3d ReadableAxis(Plane plane, Vector3d axis)
        {
            var readable = axis;
            if (!readable.Unitize())
            {
                return plane.XAxis;
            }

            double alongX = Vector3d.Multiply(readable, plane.XAxis);
            double alongY = Vector3d.Multiply(readable, plane.YAxis);
            // The 1e-9 band treats a nearly vertical span as exactly vertical, so its orientation
            // is decided by the Y component.
            if (alongX < -1e-9 || (Math.Abs(alongX) <= 1e-9 && alongY < 0.0))
            {
                readable = -readable;
            }

            return readable;
        }

        /// <summary>
        /// Keeps whichever plane coordinate changed more and takes the other from origin; ties
        /// count as horizontal. For example, with origin at (0,0) and target at (10,3), |10| ≥ |3|,
        /// so the result is (10,0).
        /// </summary>
        private static Point3d SnapOrthogonalPoint(Plane plane, Point3d origin, Point3d target)
        {
            plane.ClosestParameter(origin, out double u0, out double v0);
            plane.ClosestParameter(target, out double u1, out double v1);

            bool horizontal = Math.Abs(u1 - u0) >= Math.Abs(v1 - v0);
            return horizontal
                ? plane.PointAt(u1, v0)
                : plane.PointAt(u0, v1);
        }

        /// <summary>
        /// Builds a closed triangle from the tip to one base corner, then the other, then back to
        /// the tip. The width is split evenly on both sides of the axis.
        /// </summary>
        private static void AddArrow(List<Curve> curves, Point3d tip, Vector3d along, Vector3d side, double arrowLength, double arrowWidth)
        {
            Point3d baseCenter = tip + along * arrowLength;
            Point3d p0 = baseCenter + side * (arrowWidth * 0.5);
            Point3d p1 = baseCenter - side * (arrowWidth * 0.5);
            curves.Add(new PolylineCurve(new[] { tip, p0, p1, tip }));
        }

        /// <summary>
        /// Finds the document's font table and the text's FontIndex by reflection, calls
        /// FindOrCreate with the name and two false flags, and sets the index only when a
        /// non-negative int comes back. Any missing member or exception returns silently and leaves
        /// the font unchanged.
        /// </summary>
        private static void TryApplyFont(RhinoDoc doc, TextEntity text, string fontName)
        {
            if (doc == null || text == null || string.IsNullOrWhiteSpace(fontName))
            {
                return;
            }

            try
            {
                var fontsProperty = doc.GetType().GetProperty("Fonts");
                object fontTable = fontsProperty == null ? null : fontsProperty.GetValue(doc, null);
                if (fontTable == null)
                {
                    return;
                }

                var findOrCreate = fontTable.GetType().GetMethod(
                    "FindOrCreate",
                    new[] { typeof(string), typeof(bool), typeof(bool) });
                if (findOrCreate == null)
                {
                    return;
                }

                object fontIndexObject = findOrCreate.Invoke(fontTable, new object[] { fontName, false, false });
                if (!(fontIndexObject is int) || (int)fontIndexObject < 0)
                {
                    return;
                }

                var textFontIndex = text.GetType().GetProperty("FontIndex");
                if (textFontIndex != null && textFontIndex.CanWrite)
                {
                    textFontIndex.SetValue(text, (int)fontIndexObject, null);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The axis must be unit length for the dot product to be a distance; BuildMark unitizes it
        /// before calling.
        /// </summary>
        private static Point3d ProjectPointToAxisLine(Point3d point, Point3d lineOrigin, Vector3d axis)
        {
            double distance = Vector3d.Multiply(point - lineOrigin, axis);
            return lineOrigin + axis * distance;
        }

        /// <summary>
        /// Uses the active viewport's construction plane. It falls back to world XY when there is
        /// no document or view, when reading it throws, or when the plane is invalid.
        /// </summary>
        private static Plane GetActiveMarkPlane(RhinoDoc doc)
        {
            Plane plane = Plane.WorldXY;
            try
            {
                RhinoView view = doc == null ? null : doc.Views.ActiveView;
                RhinoViewport viewport = view == null ? null : view.ActiveViewport;
                if (viewport != null)
                {
                    plane = viewport.ConstructionPlane();
                }
            }
            catch
            {
            }

            if (!plane.IsValid)
            {
                plane = Plane.WorldXY;
            }
            return plane;
        }

        /// <summary>
        /// Gives the orthogonal projection onto the plane by mapping the point to plane parameters
        /// and back.
        /// </summary>
        private static Point3d ProjectPointToPlane(Point3d point, Plane plane)
        {
            plane.ClosestParameter(point, out double u, out double v);
            return plane.PointAt(u, v);
        }

        /// <summary>
        /// Returns a unit vector in the mark plane perpendicular to the span. If the cross product
        /// with the normal vanishes, it tries world Z, then world Y, and finally uses world Y
        /// itself.
        /// </summary>
        private static Vector3d BuildMarkSide(Plane markPlane, Vector3d axis)
        {
            var normal = markPlane.Normal;
            if (!normal.Unitize())
            {
                normal = Vector3d.ZAxis;
            }

            var side = Vector3d.CrossProduct(normal, axis);
            if (!side.Unitize())
            {
                side = Vector3d.CrossProduct(Vector3d.ZAxis, axis);
            }
            if (!side.Unitize())
            {
                side = Vector3d.CrossProduct(Vector3d.YAxis, axis);
            }
            if (!side.Unitize())
            {
                side = Vector3d.YAxis;
            }

            return side;
        }

        /// <summary>
        /// A zero axis is replaced by world X or Y, so the Plane constructor always gets non-zero
        /// directions.
        /// </summary>
        private static Plane BuildTextPlane(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            if (!xAxis.Unitize())
            {
                xAxis = Vector3d.XAxis;
            }
            if (!yAxis.Unitize())
            {
                yAxis = Vector3d.YAxis;
            }
            return new Plane(origin, xAxis, yAxis);
        }

        private static Point3d MidPoint(Point3d a, Point3d b)
        {
            return new Point3d(
                (a.X + b.X) * 0.5,
                (a.Y + b.Y) * 0.5,
                (a.Z + b.Z) * 0.5);
        }

        /// <summary>
        /// The '#' digits drop trailing zeros. With two places, 12.5 prints as "12.5" and 12 prints
        /// as "12"; zero places gives a whole number. ToString uses the current culture's decimal
        /// separator.
        /// </summary>
        private static string FormatValue(double value, RhinoDoc doc, SmartMarkOrthoSettings settings)
        {
            string number = settings.DecimalPlaces <= 0
                ? "0"
                : "0." + new string('#', settings.DecimalPlaces);

            string text = Math.Round(value, settings.DecimalPlaces).ToString(number);
            if (!settings.ShowUnit)
            {
                return text;
            }

            string unit = GetUnitSuffix(doc.ModelUnitSystem);
            return string.IsNullOrWhiteSpace(unit) ? text : text + " " + unit;
        }

        /// <summary>
        /// Five common units map to short suffixes. None returns empty, which makes FormatValue
        /// drop the space. Any other unit prints its enum name.
        /// </summary>
        private static string GetUnitSuffix(UnitSystem unitSystem)
        {
            switch (unitSystem)
            {
                case UnitSystem.Millimeters:
                    return "mm";
                case UnitSystem.Centimeters:
                    return "cm";
                case UnitSystem.Meters:
                    return "m";
                case UnitSystem.Inches:
                    return "in";
                case UnitSystem.Feet:
                    return "ft";
                default:
                    return unitSystem == UnitSystem.None ? string.Empty : unitSystem.ToString();
            }
        }
    }
}
