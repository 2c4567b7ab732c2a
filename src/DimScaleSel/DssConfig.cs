/*
 * Keeps the last set-mode scale, the multiply-mode factor and the mode between runs, in a
 * three-line text file with one value per line. Load falls back to the defaults for a missing
 * file, a failed read, or a line that does not parse or is not positive. Save overwrites the file
 * and ignores write failures.
 */
using System;
using System.Globalization;
using System.IO;
using Acute.Cmd._AcuteIni;

namespace Acute.Cmd.DimScaleSel
{
    // 上次输入的比例、倍数和方式，回车时当默认值带出来。
    public class DssConfig
    {
        //   Scale    方式「设为」上一次输入的比例(1 = 样式尺寸)，按 Enter 拿到它。
        //   Factor   方式「乘以」上一次乘的倍数，按 Enter 拿到它。
        //   Multiply 上次用的哪种方式。
        public double Scale = 1.0;
        public double Factor = 1.25;
        public bool Multiply;

        public static DssConfig Load()
        {
            DssConfig cfg = new DssConfig();
            try
            {
                if (!File.Exists(FilePath)) return cfg;
                string[] lines = File.ReadAllLines(FilePath);
                double d;
                if (lines.Length > 0 && double.TryParse(lines[0], NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d > 0) cfg.Scale = d;
                if (lines.Length > 1 && double.TryParse(lines[1], NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d > 0) cfg.Factor = d;
                // Only the text 1, after trimming, selects multiply. Any other third line selects
                // set.
                if (lines.Length > 2) cfg.Multiply = lines[2].Trim() == "1";
            }
            catch { }
            return cfg;
        }

        public void Save()
        {
            try
            {
                // The R format round-trips each double, so a saved value reloads unchanged.
                // Invariant culture keeps the decimal point the same whatever the system locale.
                File.WriteAllLines(FilePath, new string[]
                {
                    Scale.ToString("R", CultureInfo.InvariantCulture),
                    Factor.ToString("R", CultureInfo.InvariantCulture),
                    Multiply ? "1" : "0"
                });
            }
            catch { }
        }

        /// <summary>
        /// Resolved once, when the class is first used.
        /// </summary>
        static readonly string FilePath = AcuteIni.PathOf("RhinoDimScaleSel.txt", null, null);
    }
}
