/*
 * Gathers the command's input in three ways: a brief read of a leading keyword, a point prompt
 * with Setting, Delete and mode-toggle options, and a settings dialog hosted by SmartMarkNative.
 * PickPoint reduces every prompt outcome to a PointPickResult holding either a point or a command
 * word, which Run then interprets. RunSettingsDialog copies the settings into an interop struct
 * and shows the dialog repeatedly while it returns the delete code. It then clamps the edited
 * values into a new settings object.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using System;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Acute.Cmd.SmartMarkOrtho
{
    internal static partial class Entry
    {
        /// <summary>
        /// Any result other than a string, including nothing or a wait timeout, returns false.
        /// Trimmed blank text also returns false with an empty mode.
        /// </summary>
        internal static bool TryGetLeadingCommand(out string mode)
        {
            mode = null;
            var gs = new GetString();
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

        internal static SmartMarkOrthoSettings RunSettingsDialog(SmartMarkOrthoSettings settings)
        {
            // Null settings fall back to a fresh default object.
            SmartMarkOrthoSettings active = settings ?? new SmartMarkOrthoSettings();
            string error;
            if (!Acute.Cmd.SmartMark.SmartMarkNative.EnsureLoaded(out error))
            {
                Rhino.UI.Dialogs.ShowMessage(error, "正交标注");
                return null;
            }

            // The ortho and autoScale flags are fixed at 1 and autoScaleRatio at 1.0. A blank font
            // name is sent as Arial.
            Acute.Cmd.SmartMark.SmartMarkNative.SmartMarkIO io = new Acute.Cmd.SmartMark.SmartMarkNative.SmartMarkIO
            {
                ortho = 1,
                textHeight = active.TextHeight,
                autoScaleRatio = 1.0,
                adaptiveRatio = active.AdaptiveRatio,
                minTextHeight = active.MinTextHeight,
                tickLength = active.TickLength,
                arrowLength = active.ArrowLength,
                arrowWidth = active.ArrowWidth,
                textGap = active.TextGap,
                extensionLength = active.ExtensionLength,
                autoScale = 1,
                showUnit = active.ShowUnit ? 1 : 0,
                decimalPlaces = active.DecimalPlaces,
                fontName = string.IsNullOrWhiteSpace(active.FontName) ? "Arial" : active.FontName,
            };

            int result;
            // Code 2 deletes the selected dimensions and reopens the dialog with the same io, so
            // edits made so far survive. A thrown exception shows a message and returns null.
            while (true)
            {
                try
                {
                    result = Acute.Cmd.SmartMark.SmartMarkNative.ShowSmartMarkDialog(ref io);
                }
                catch (Exception exception)
                {
                    Rhino.UI.Dialogs.ShowMessage("调用参数面板异常：" + exception.Message, "正交标注");
                    return null;
                }

                if (result != 2)
                {
                    break;
                }

                int deleted = SmartMarkOrthoActions.DeleteSelectedSmartMarks(RhinoDoc.ActiveDoc, true);
                RhinoApp.WriteLine("已删除 " + deleted + " 个标注对象。");
            }

            // Only codes 0 and 1 are accepted. Any other code returns null, which callers treat as
            // no change.
            if (result != 0 && result != 1)
            {
                return null;
            }

            // These lower bounds match the ones BuildMark applies, so saved values are already in
            // range.
            var updated = new SmartMarkOrthoSettings
            {
                AdaptiveRatio = Math.Max(0.01, io.adaptiveRatio),
                MinTextHeight = Math.Max(0.1, io.minTextHeight),
                FontName = string.IsNullOrWhiteSpace(io.fontName) ? "Arial" : io.fontName.Trim(),
                TextHeight = Math.Max(0.1, io.textHeight),
                ShowUnit = io.showUnit != 0,
                DecimalPlaces = Math.Max(0, io.decimalPlaces),
                TickLength = Math.Max(0.1, io.tickLength),
                ArrowLength = Math.Max(0.1, io.arrowLength),
                ArrowWidth = Math.Max(0.1, io.arrowWidth),
                TextGap = Math.Max(0.1, io.textGap),
                ExtensionLength = Math.Max(0.1, io.extensionLength),
            };

            // Code 1 saves here and returns null, so callers neither save again nor copy values.
            // Code 0 hands the settings back for the caller to apply and save.
            if (result == 1)
            {
                updated.Save();
                return null;
            }

            return updated;
        }

        /// <summary>
        /// Offers three options, and the last one is labelled with the mode that a toggle would
        /// switch to. A base point also draws a rubber-band line from it.
        /// </summary>
        internal static PointPickResult PickPoint(string prompt, bool aligned, Point3d? basePoint = null)
        {
            var gp = new GetPoint();
            gp.SetCommandPrompt(prompt);
            gp.AcceptString(true);
            int settingIndex = gp.AddOption("Setting");
            int deleteIndex = gp.AddOption("Delete");
            int toggleIndex = gp.AddOption(aligned ? "Ortho" : "Aligned");
            if (basePoint.HasValue)
            {
                gp.SetBasePoint(basePoint.Value, true);
                gp.DrawLineFromPoint(basePoint.Value, true);
            }

            var result = gp.Get();
            if (result == GetResult.Option)
            {
                int optionIndex = gp.OptionIndex();
                if (optionIndex == settingIndex)
                {
                    return new PointPickResult(null, "setting");
                }
                if (optionIndex == deleteIndex)
                {
                    return new PointPickResult(null, "delete");
                }
                if (optionIndex == toggleIndex)
                {
                    return new PointPickResult(null, "toggle");
                }
            }

            if (result == GetResult.String)
            {
                // Four aliases become a toggle. Any other text is returned as typed for
                // HandlePointCommand to check.
                string commandText = (gp.StringResult() ?? string.Empty).Trim();
                if (commandText.Equals("dq", StringComparison.OrdinalIgnoreCase) ||
                    commandText.Equals("zj", StringComparison.OrdinalIgnoreCase) ||
                    commandText.Equals("aligned", StringComparison.OrdinalIgnoreCase) ||
                    commandText.Equals("ortho", StringComparison.OrdinalIgnoreCase))
                {
                    return new PointPickResult(null, "toggle");
                }

                return new PointPickResult(null, commandText);
            }

            // Cancel or empty input returns neither a point nor a command, which makes Run leave
            // its loop.
            if (result != GetResult.Point)
            {
                return new PointPickResult(null, null);
            }

            return new PointPickResult(gp.Point(), null);
        }
    }
}
