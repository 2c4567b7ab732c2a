/*
 * Loads and saves the dual-section unfold parameters as key=value lines, so the dialog reopens
 * with the last values. Numbers use invariant culture, and doubles use the round-trip format, so a
 * saved value reads back unchanged. Any missing or unparsable key falls back to its default. File
 * errors are swallowed: Load then yields all defaults and Save writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Acute.Cmd.DualSectionUnfold
{
    /// <summary>双截面展开跨次运行持久化：<c>RhinoDualSectionUnfold.txt</c> 键值文件。</summary>
    public static class DsSettings
    {
        static readonly string FilePath = Acute.Cmd._AcuteIni.AcuteIni.PathOf("RhinoDualSectionUnfold.txt");

        public static DualSectionNative.DualSectionIO Load()
        {
            var kv = new Dictionary<string, string>();
            try
            {
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        int i = line.IndexOf('=');
                        // Splits at the first '='. Lines without one, or with an empty key, are
                        // skipped, and a repeated key keeps its last value. Values are not
                        // trimmed.
                        if (i > 0) kv[line.Substring(0, i)] = line.Substring(i + 1);
                    }
            }
            catch { }
            return new DualSectionNative.DualSectionIO
            {
                thickness = D(kv, "thickness", 1.0),
                deductVal = D(kv, "deductVal", 0.0),
                grooveDepth = D(kv, "grooveDepth", 0.0),
                cornerGap = D(kv, "cornerGap", 0.0),
                textHeight = D(kv, "textHeight", 0.0),
                material = I(kv, "material", 0),
                deductOn = I(kv, "deductOn", 0),
                grooveOn = I(kv, "grooveOn", 0),
                grooveSide = I(kv, "grooveSide", 0),
                bendLineType = I(kv, "bendLineType", 0),
                dimOn = I(kv, "dimOn", 1),
                infoText = I(kv, "infoText", 1),
                materialCustom = S(kv, "materialCustom", ""),
                presetName = S(kv, "presetName", "")
            };
        }

        public static void Save(DualSectionNative.DualSectionIO o)
        {
            try
            {
                // Every field except reserved is written, each on its own line, so reserved reads
                // back as zero.
                File.WriteAllLines(FilePath, new[] {
                    "thickness=" + F(o.thickness), "deductVal=" + F(o.deductVal), "grooveDepth=" + F(o.grooveDepth),
                    "cornerGap=" + F(o.cornerGap), "textHeight=" + F(o.textHeight),
                    "material=" + o.material, "deductOn=" + o.deductOn, "grooveOn=" + o.grooveOn, "grooveSide=" + o.grooveSide,
                    "bendLineType=" + o.bendLineType, "dimOn=" + o.dimOn, "infoText=" + o.infoText,
                    "materialCustom=" + o.materialCustom, "presetName=" + o.presetName
                });
            }
            catch { }
        }

        /// <summary>
        /// Text that is not a plain integer, such as "1.0", falls back to def.
        /// </summary>
        static int I(Dictionary<string, string> d, string k, int def) { string v; int r; return d.TryGetValue(k, out v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out r) ? r : def; }
        static double D(Dictionary<string, string> d, string k, double def) { string v; double r; return d.TryGetValue(k, out v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out r) ? r : def; }
        static string S(Dictionary<string, string> d, string k, string def) { string v; return d.TryGetValue(k, out v) ? v : def; }
        static string F(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }
    }
}
