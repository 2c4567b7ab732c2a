/*
 * Holds the dimension style values for the orthogonal variant and stores them in a plain text
 * file, one value per line in a fixed order: font, text height, show unit, decimal places, tick
 * length, arrow length, arrow width, text gap, extension length, adaptive ratio and minimum text
 * height. Load starts from the property defaults and overwrites each one only when its line
 * exists, parses and passes a range check, so a short or partly bad file still gives a usable
 * object. Save writes the same order back, so Load and Save must be changed together whenever a
 * value is added or moved.
 */
using System.IO;
using Acute.Cmd._AcuteIni;

namespace Acute.Cmd.SmartMarkOrtho
{
    public class SmartMarkOrthoSettings
    {
        /// <summary>
        /// Resolved once, when the type is initialized, and shared by Load and Save.
        /// </summary>
        private static readonly string SettingsPath = AcuteIni.PathOf("RhinoSmartMarkOrthoSettings.txt", null, null);

        public string FontName { get; set; } = "Arial";
        public double TextHeight { get; set; } = 3.5;
        public bool ShowUnit { get; set; } = true;
        public int DecimalPlaces { get; set; }
        public double TickLength { get; set; } = 6.0;
        public double ArrowLength { get; set; } = 4.0;
        public double ArrowWidth { get; set; } = 2.0;
        public double TextGap { get; set; } = 4.0;
        public double ExtensionLength { get; set; } = 10.0;
        public double AdaptiveRatio { get; set; } = 100.0;
        public double MinTextHeight { get; set; } = 3.5;

        public static SmartMarkOrthoSettings Load()
        {
            var settings = new SmartMarkOrthoSettings();
            try
            {
                // A missing file is not an error; the defaults are returned.
                if (!File.Exists(SettingsPath))
                    return settings;

                string[] lines = File.ReadAllLines(SettingsPath);
                // Line index n maps to one property. For example, a file holding only "Arial", "5"
                // and "False" sets text height 5 and hides the unit, while every later property
                // keeps its default.
                if (lines.Length > 0 && !string.IsNullOrWhiteSpace(lines[0]))
                    settings.FontName = lines[0];
                // Heights and lengths must be strictly positive and decimal places non-negative; a
                // rejected value leaves the default in place instead of failing the load.
                if (lines.Length > 1 &&
                    double.TryParse(lines[1], out double height) &&
                    height > 0)
                {
                    settings.TextHeight = height;
                }
                if (lines.Length > 2 &&
                    bool.TryParse(lines[2], out bool showUnit))
                {
                    settings.ShowUnit = showUnit;
                }
                if (lines.Length > 3 &&
                    int.TryParse(lines[3], out int decimalPlaces) &&
                    decimalPlaces >= 0)
                {
                    settings.DecimalPlaces = decimalPlaces;
                }
                if (lines.Length > 4 &&
                    double.TryParse(lines[4], out double tickLength) &&
                    tickLength > 0)
                {
                    settings.TickLength = tickLength;
                }
                if (lines.Length > 5 &&
                    double.TryParse(lines[5], out double arrowLength) &&
                    arrowLength > 0)
                {
                    settings.ArrowLength = arrowLength;
                }
                if (lines.Length > 6 &&
                    double.TryParse(lines[6], out double arrowWidth) &&
                    arrowWidth > 0)
                {
                    settings.ArrowWidth = arrowWidth;
                }
                if (lines.Length > 7 &&
                    double.TryParse(lines[7], out double textGap) &&
                    textGap > 0)
                {
                    settings.TextGap = textGap;
                }
                if (lines.Length > 8 &&
                    double.TryParse(lines[8], out double extensionLength) &&
                    extensionLength > 0)
                {
                    settings.ExtensionLength = extensionLength;
                }
                if (lines.Length > 9 &&
                    double.TryParse(lines[9], out double adaptiveRatio) &&
                    adaptiveRatio > 0)
                {
                    settings.AdaptiveRatio = adaptiveRatio;
                }
                if (lines.Length > 10 &&
                    double.TryParse(lines[10], out double minTextHeight) &&
                    minTextHeight > 0)
                {
                    settings.MinTextHeight = minTextHeight;
                }
            }
            catch
            {
            }

            // Any read error is swallowed, and the object is returned with whatever was applied
            // before the failure.
            return settings;
        }

        public void Save()
        {
            try
            {
                // The order must match the indices read in Load. Values are written without
                // checks, so an out-of-range value saved here falls back to its default on the
                // next Load.
                string[] lines =
                {
                    FontName ?? "Arial",
                    TextHeight.ToString(),
                    ShowUnit.ToString(),
                    DecimalPlaces.ToString(),
                    TickLength.ToString(),
                    ArrowLength.ToString(),
                    ArrowWidth.ToString(),
                    TextGap.ToString(),
                    ExtensionLength.ToString(),
                    AdaptiveRatio.ToString(),
                    MinTextHeight.ToString()
                };
                // Write failures are ignored; the in-memory settings stay in effect.
                File.WriteAllLines(SettingsPath, lines);
            }
            catch
            {
            }
        }
    }
}
