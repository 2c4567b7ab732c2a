/*
 * Loads and saves the redraw tolerances as key=value lines in a text file at the path from
 * AcuteIni.PathOf. Defaults are set in millimetres and scaled to the document's units, while
 * values read from the file replace them as they stand. Read and write errors are swallowed.
 */
namespace Acute.Cmd.RedrawArcCorner
{
    using System;
    using System.Globalization;
    using System.IO;
    using Rhino;

    public static class RacConfig
    {
        static string FilePath { get { return _AcuteIni.AcuteIni.PathOf("RhinoRedrawArcCorner.txt"); } }
        public static RacOptions Load(RhinoDoc doc)
        {
            // A model in metres gives 0.001 here, so Tol defaults to 0.00001; a non-positive or
            // NaN factor falls back to 1.
            double ups = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            if(!(ups>0)) ups=1;
            RacOptions o = new RacOptions{ Tol=0.01*ups, MinLine=10*ups, Round=0.5*ups, FixedR=0 };
            try
            {
                if(File.Exists(FilePath))
                {
                    foreach(string ln in File.ReadAllLines(FilePath))
                    {
                        int eq = ln.IndexOf('=');
                        // Lines without a key, with an unparseable number or with an unknown key
                        // are skipped; Tol and MinLine must be positive, while Round and FixedR
                        // may be zero.
                        if(eq<=0) continue;
                        double v;
                        if(!double.TryParse(ln.Substring(eq+1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) continue;
                        switch(ln.Substring(0,eq).Trim())
                        {
                            case "Tol": if(v>0) o.Tol=v; break;
                            case "MinLine": if(v>0) o.MinLine=v; break;
                            case "Round": if(v>=0) o.Round=v; break;
                            case "FixedR": if(v>=0) o.FixedR=v; break;
                        }
                    }
                }
            }
            catch {}
            return o;
        }
        public static void Save(RacOptions o)
        {
            try
            {
                CultureInfo ci = CultureInfo.InvariantCulture;
                // The "R" format writes each value so that it parses back to the same double.
                File.WriteAllLines(FilePath, new[]{
                    "Tol="+o.Tol.ToString("R", ci),
                    "MinLine="+o.MinLine.ToString("R", ci),
                    "Round="+o.Round.ToString("R", ci),
                    "FixedR="+o.FixedR.ToString("R", ci)
                });
            }
            catch {}
        }
    }
}
