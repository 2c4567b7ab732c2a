/*
 * Keeps the mark settings in an eleven-entry plain-text file. Save writes one property per line in
 * a fixed order, and Load reads them back by position. Load keeps the default for any entry that
 * is missing, unparsable or out of range. Both methods swallow every exception, so a missing or
 * unreadable file yields defaults and a failed save is silent.
 */
using System.IO;

namespace Acute.Cmd.SmartMark
{
    public class SmartMarkSettings
    {
        /// <summary>
        /// Resolved once when the type is first used; Load and Save share this path.
        /// </summary>
        private static readonly string SettingsPath = Acute.Cmd._AcuteIni.AcuteIni.PathOf("RhinoSmartMarkSettings.txt");

        /// <summary>
        /// These initial values are what Load keeps for any entry it cannot use.
        /// </summary>
        public bool AutoScale        { get; set; } = true;
        public double AutoScaleRatio { get; set; } = 1.0;
        public string FontName       { get; set; } = "Arial";
        public double TextHeight     { get; set; } = 3.5;
        public bool ShowUnit         { get; set; } = true;

        // 小数点位数，默认为 0（保留整数）
        public int DecimalPlaces { get; set; } = 0;

        // 支持用户自定义标注的细节数值
        public double TickLength      { get; set; } = 6.0;
        public double ArrowLength     { get; set; } = 4.0;
        public double ArrowWidth      { get; set; } = 2.0;
        public double TextGap         { get; set; } = 4.0;
        public double ExtensionLength { get; set; } = 10.0;

        public SmartMarkSettings() { }

        /// <summary>
        /// Entry position is the contract with Save: index 0 is AutoScale, 1 AutoScaleRatio, 2
        /// FontName, and so on in declaration order. Adding a property means placing it at the same
        /// index in both methods.
        /// </summary>
        public static SmartMarkSettings Load()
        {
            var s = new SmartMarkSettings();
            try
            {
                if (!File.Exists(SettingsPath)) return s;
                var lines = File.ReadAllLines(SettingsPath);

                if (lines.Length > 0 && bool.TryParse(lines[0], out bool auto)) s.AutoScale = auto;
                // Numeric entries must be positive. For example, a "0" or "-2" entry for the ratio
                // leaves it at 1.0.
                if (lines.Length > 1 && double.TryParse(lines[1], out double ratio) && ratio > 0) s.AutoScaleRatio = ratio;
                // A blank entry keeps the default font.
                if (lines.Length > 2 && !string.IsNullOrWhiteSpace(lines[2])) s.FontName = lines[2];
                if (lines.Length > 3 && double.TryParse(lines[3], out double th) && th > 0) s.TextHeight = th;
                if (lines.Length > 4 && bool.TryParse(lines[4], out bool unit)) s.ShowUnit = unit;

                // 读取小数点位数 (不小于 0)
                if (lines.Length > 5 && int.TryParse(lines[5], out int dp) && dp >= 0) s.DecimalPlaces = dp;

                // 读取自定义细节数值
                if (lines.Length > 6 && double.TryParse(lines[6], out double tl) && tl > 0) s.TickLength = tl;
                // Each detail size is taken only when it parses and is greater than zero;
                // otherwise its default stands.
                if (lines.Length > 7 && double.TryParse(lines[7], out double al) && al > 0) s.ArrowLength = al;
                if (lines.Length > 8 && double.TryParse(lines[8], out double aw) && aw > 0) s.ArrowWidth = aw;
                if (lines.Length > 9 && double.TryParse(lines[9], out double tg) && tg > 0) s.TextGap = tg;
                if (lines.Length > 10 && double.TryParse(lines[10], out double el) && el > 0) s.ExtensionLength = el;
            }
            catch
            {
            }
            return s;
        }

        public void Save()
        {
            try
            {
                 // ToString and TryParse both use the current culture, so the file round-trips
                 // when it is written and read under the same culture. A null FontName is written
                 // as Arial, so the font entry is never empty.
                 File.WriteAllLines(SettingsPath, new[] {
                     AutoScale.ToString(), 
                     AutoScaleRatio.ToString(), 
                     FontName ?? "Arial", 
                     TextHeight.ToString(), 
                     ShowUnit.ToString(),
                     DecimalPlaces.ToString(),
                     TickLength.ToString(),
                     ArrowLength.ToString(),
                     ArrowWidth.ToString(),
                     TextGap.ToString(),
                     ExtensionLength.ToString()
                 });
            }
            catch
            {
            }
        }
    }
}
