/*
 * Holds the short-overlap options, with defaults taken from the document, and keeps them in a
 * nine-line text file in the user profile. The lines are: target layer, tolerance, angle, three
 * flags, then red, green and blue. Load starts from the defaults and overrides each line that
 * parses. Save writes the same order. Read and write errors are swallowed, so a damaged file just
 * leaves its unparsed values at their defaults.
 */
using System;
using System.Drawing;
using System.IO;
using Rhino;
using Acute.Cmd._AcuteIni;

namespace Acute.Cmd.FindShortOverlappingLines
{
    public class ShortOverlapSettings
    {
        public string TargetLayer { get; set; }
        public double Tolerance { get; set; }
        public double AngleToleranceDegrees { get; set; }
        public bool IncludeEqualLength { get; set; }
        public bool MoveToLayer { get; set; }
        public bool SelectResult { get; set; }
        public Color LayerColor { get; set; }

        private static readonly string SettingsPath =
            AcuteIni.FromUserProfile(".rhino_find_short_overlapping_lines_settings.txt");

        public static ShortOverlapSettings Load(RhinoDoc doc)
        {
            var layer = doc?.Layers?.CurrentLayer;
            // Default target is a child layer of the current layer. Default tolerance is the
            // document tolerance with a floor of 0.001, or 0.01 when there is no document.
            var s = new ShortOverlapSettings
            {
                TargetLayer = layer == null ? "短重叠线" : layer.FullPath + "::短重叠线",
                Tolerance = Math.Max(doc?.ModelAbsoluteTolerance ?? 0.01, 0.001),
                AngleToleranceDegrees = 0.5,
                IncludeEqualLength = false,
                MoveToLayer = true,
                SelectResult = true,
                LayerColor = Color.Red,
            };
            if (!File.Exists(SettingsPath)) return s;
            try
            {
                var lines = File.ReadAllLines(SettingsPath);
                // A blank first line keeps the default target.
                if (lines.Length > 0 && !string.IsNullOrWhiteSpace(lines[0])) s.TargetLayer = lines[0].Trim();
                double d;
                if (lines.Length > 1 && double.TryParse(lines[1], out d)) s.Tolerance = d;
                double angle;
                if (lines.Length > 2 && double.TryParse(lines[2], out angle)) s.AngleToleranceDegrees = angle;
                bool includeEqual;
                if (lines.Length > 3 && bool.TryParse(lines[3], out includeEqual)) s.IncludeEqualLength = includeEqual;
                bool move;
                if (lines.Length > 4 && bool.TryParse(lines[4], out move)) s.MoveToLayer = move;
                bool select;
                if (lines.Length > 5 && bool.TryParse(lines[5], out select)) s.SelectResult = select;
                // Each channel has its own default, so a file with only seven lines keeps green
                // and blue at 0. Out-of-range values are clamped: 300 becomes 255 and -5 becomes
                // 0.
                int r = 255, g = 0, b = 0, val;
                if (lines.Length > 6 && int.TryParse(lines[6], out val)) r = ClampColor(val);
                if (lines.Length > 7 && int.TryParse(lines[7], out val)) g = ClampColor(val);
                if (lines.Length > 8 && int.TryParse(lines[8], out val)) b = ClampColor(val);
                s.LayerColor = System.Drawing.Color.FromArgb(r, g, b);
            }
            catch { }
            return s;
        }

        public void Save()
        {
            try
            {
                // Numbers are written and read with the current culture, so values round-trip only
                // while the culture stays the same.
                File.WriteAllLines(SettingsPath, new[]
                {
                    TargetLayer ?? "",
                    Tolerance.ToString(),
                    AngleToleranceDegrees.ToString(),
                    IncludeEqualLength.ToString(),
                    MoveToLayer.ToString(),
                    SelectResult.ToString(),
                    LayerColor.R.ToString(),
                    LayerColor.G.ToString(),
                    LayerColor.B.ToString(),
                });
            }
            catch { }
        }

        private static int ClampColor(int c)
        {
            return Math.Max(0, Math.Min(255, c));
        }
    }
}
