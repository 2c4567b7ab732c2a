/*
 * Holds stock length, kerf and tail limit. They are loaded from and saved to a three-line text
 * file in that order, with numbers in invariant culture.
 */
using System.Globalization;
using System.IO;
using Acute.Cmd._AcuteIni;

namespace Acute.Cmd.TubeNesting {
    public class TubeNestSettings {
        public double StockLen = 6000.0;   // 原料料长
        public double Kerf = 3.0;   // 切割间隙
        public double TailLimit = 0.0;   // 尾部限制

        /// <summary>
        /// The path is resolved once, when the type is first used.
        /// </summary>
        static readonly string SettingsPath = AcuteIni.PathOf("RhinoTubeNesting.txt");

        public static TubeNestSettings Load() {
            var s = new TubeNestSettings();
            try {
                if (!File.Exists(SettingsPath)) return s;
                var lines = File.ReadAllLines(SettingsPath);
                double v;
                // A missing file, a read error or a bad line keeps the defaults. Stock length must
                // be positive, and kerf and tail limit must not be negative.
                if (lines.Length > 0 && double.TryParse(lines[0], NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0) s.StockLen = v;
                if (lines.Length > 1 && double.TryParse(lines[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= 0) s.Kerf = v;
                if (lines.Length > 2 && double.TryParse(lines[2], NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= 0) s.TailLimit = v;
            } catch { }
            return s;
        }

        public void Save() {
            try {
                // Write errors are ignored, so the values may last only for this session.
                File.WriteAllLines(SettingsPath, new[] { StockLen.ToString(CultureInfo.InvariantCulture), Kerf.ToString(CultureInfo.InvariantCulture), TailLimit.ToString(CultureInfo.InvariantCulture) });
            } catch { }
        }
    }
}
