/*
 * Stores the gap limit and marker size as two lines of invariant-culture text, written in
 * round-trip format and read back line by line.
 */
using System.Globalization;
using System.IO;
using Acute.Cmd._AcuteIni;

namespace Acute.Cmd.CurveOpenCheck
{
    public class OcConfig
    {
        static readonly string Path0 = AcuteIni.PathOf("RhinoCurveOpenCheck.txt");
        public double Gap, Size;

        public static OcConfig Load()
        {
            var c = new OcConfig();
            try
            {
                if (File.Exists(Path0))
                {
                    string[] l = File.ReadAllLines(Path0);
                    double v;
                    // A missing, unparsable or negative line leaves that field at zero. Any read
                    // or write exception is swallowed, so settings can never stop a run.
                    if (l.Length > 0 && double.TryParse(l[0], NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= 0) c.Gap = v;
                    if (l.Length > 1 && double.TryParse(l[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= 0) c.Size = v;
                }
            }
            catch { /* never block */ }
            return c;
        }

        public void Save()
        {
            try
            {
                File.WriteAllLines(Path0, new[]
                {
                    Gap.ToString("R", CultureInfo.InvariantCulture),
                    Size.ToString("R", CultureInfo.InvariantCulture),
                });
            }
            catch { /* never block */ }
        }
    }
}
