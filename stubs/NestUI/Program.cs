/*
 * Stand-in for the nesting panel AcuteNestUI.exe that SuperNesting and SuperNestingG start as
 * "AcuteNestUI.exe --nest REQ RES [--owner HWND]" (src/SuperNestingG/RhSuperNestingG.cs,
 * RunNestPanel). No window: it reads the request (ANQ1), nests and writes the result (ANR1) in the
 * layouts RunNestPanel writes and reads, then exits 0. A request it cannot read exits 3 without a
 * result, bad arguments exit 2, so the caller gives its own messages.
 *
 * Nesting: each part is its outer ring's box, taken as many times as its quantity (the optional
 * per-part arrays; 1 without them) times "sets"; parts on layers whose role is not 0 (cut) are left
 * out. Copies go tallest first onto sheets shelf by shelf (left to right along a shelf, shelves
 * upward), first sheet that takes them, never rotated. The sheets are the acquired sheet polygons of
 * the request (holes already cut into them by keyhole slits), each used once, then plain sheets of
 * the set size as many as needed. A box, grown by the margin, must lie inside the sheet polygon and
 * cross none of its edges. Consecutive plain sheets with the same layout are written once with a
 * repeat count. The roles text is the layer roles it was given.
 *
 * Settings, as a user would set them in the panel's window: lines "key=value" in AcuteNestUI.ini in
 * the working folder, then ';'-separated "key=value" pairs in ACUTE_NEST_SETTINGS (these win).
 *   sheet=2440x1220  plain sheet width x height     margin=10  sheet edge to part
 *   gap=5            between parts                  sheetgap=100  between sheets in the drawing
 *   cols=3 order=0   sheet grid columns, row order  sets=1  copies of the whole list of parts
 *   copy=0 (move the originals; 1 = copy)  frame=1  legend=1  (draw sheet frames / legends)
 *   ask=             "sheets": answer "acquire sheets" when the request has no sheet polygons, once:
 *                    the same request back (no sheet picked) nests on plain sheets (the request
 *                    asked about is kept in AcuteNestUI.asked meanwhile); "cancel": close without applying
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

static class AcuteNestUI
{
    const int ReqMagic = 0x31514E41, ResMagic = 0x31524E41, Ver = 2;
    static readonly Dictionary<string, string> Set = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    static double Num(string k, double def)
    {
        string v; double d;
        return Set.TryGetValue(k, out v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : def;
    }

    class Sheet
    {
        public double[] P; public double MinX, MinY, MaxX, MaxY; public int Src;
        public double Sy, Sh, Cx;   // current shelf: bottom, height, next x
        public List<double[]> Places = new List<double[]>();   // shape, x, y, w, h (x, y from the box corner)
    }

    static int Main(string[] args)
    {
        int i = Array.IndexOf(args, "--nest");
        if (i < 0 || i + 2 >= args.Length) { Console.Error.WriteLine("usage: AcuteNestUI.exe --nest REQ RES"); return 2; }
        if (File.Exists("AcuteNestUI.ini"))
            foreach (var line in File.ReadAllLines("AcuteNestUI.ini")) AddSetting(line);
        foreach (var pair in (Environment.GetEnvironmentVariable("ACUTE_NEST_SETTINGS") ?? "").Split(';')) AddSetting(pair);
        try { return Nest(args[i + 1], args[i + 2]); }
        catch (Exception ex) { Console.Error.WriteLine("AcuteNestUI (stand-in): " + ex.Message); return 3; }
    }

    static void AddSetting(string s)
    {
        int eq = s.IndexOf('=');
        if (eq > 0 && !s.TrimStart().StartsWith(";")) Set[s.Substring(0, eq).Trim()] = s.Substring(eq + 1).Trim();
    }

    static int Nest(string reqPath, string resPath)
    {
        double[] xy, polyXy; int[] ringSizes, ringsPer, partLayer, roles, polyCounts, qty = null;
        int rolesCap;
        using (var r = new BinaryReader(File.OpenRead(reqPath)))
        {
            if (r.ReadInt32() != ReqMagic || r.ReadInt32() != Ver) throw new InvalidDataException("not an ANQ1 version 2 request");
            xy = Doubles(r); ringSizes = Ints(r); ringsPer = Ints(r); partLayer = Ints(r);
            r.ReadInt32();   // nLayers
            roles = Ints(r);
            var names = r.ReadInt32(); r.ReadBytes(names * 2);
            polyXy = Doubles(r); polyCounts = Ints(r);
            r.ReadInt32();   // placement capacity
            rolesCap = r.ReadInt32();
            if (r.BaseStream.Position < r.BaseStream.Length) qty = Ints(r);   // then rotation, batch, sequence: not used
        }
        string ask;
        Set.TryGetValue("ask", out ask);
        // A user asks for sheets once: when the same request comes back, it nests on plain sheets.
        string asked = "AcuteNestUI.asked", key = Convert.ToBase64String(System.Security.Cryptography.SHA1.Create().ComputeHash(File.ReadAllBytes(reqPath)));
        bool acquire = ask == "sheets" && polyCounts.Length == 0 && !(File.Exists(asked) && File.ReadAllText(asked) == key);
        if (acquire) File.WriteAllText(asked, key); else File.Delete(asked);
        var sheets = new List<Sheet>();
        if (!acquire && ask != "cancel")
            sheets = Pack(xy, ringSizes, ringsPer, partLayer, roles, qty, polyXy, polyCounts);

        // Consecutive plain sheets with the same layout become one layout with a repeat count.
        var repeat = new List<int>();
        for (int k = 0; k < sheets.Count; k++)
        {
            if (k > 0 && sheets[k].Src < 0 && sheets[k - 1].Src < 0 && Same(sheets[k], sheets[k - 1]))
            { repeat[repeat.Count - 1]++; sheets.RemoveAt(k--); continue; }
            repeat.Add(1);
        }

        string rolesText = string.Join("\t", roles);
        if (rolesText.Length > rolesCap) rolesText = rolesText.Substring(0, Math.Max(0, rolesCap));
        using (var w = new BinaryWriter(File.Create(resPath)))
        {
            w.Write(ResMagic); w.Write(Ver);
            w.Write(acquire || ask == "cancel" ? 0 : 1);   // applied
            w.Write(0);                                    // reacquire parts
            w.Write(acquire ? 1 : 0);                      // acquire sheets
            w.Write((int)Num("copy", 0)); w.Write((int)Num("frame", 1)); w.Write((int)Num("legend", 1));
            w.Write(sheets.Count); w.Write(1); w.Write((int)Num("cols", 3)); w.Write((int)Num("order", 0));
            w.Write(255u); w.Write(0u);                    // frame colour (red), repeated-frame colour (caller's own)
            double[] size = SheetSize();
            w.Write(size[0]); w.Write(size[1]); w.Write(Num("margin", 10)); w.Write(Num("sheetgap", 100)); w.Write(0.0);
            var places = sheets.SelectMany((s, k) => s.Places.Select(p => new { p, k })).ToList();
            w.Write(places.Count);
            foreach (var pk in places)
            {
                w.Write((int)pk.p[0]); w.Write(pk.k);
                w.Write(pk.p[1]); w.Write(pk.p[2]); w.Write(0.0); w.Write(pk.p[3]); w.Write(pk.p[4]);
            }
            w.Write(sheets.Count * 2);
            foreach (var s in sheets) { w.Write(s.MaxX - s.MinX); w.Write(s.MaxY - s.MinY); }
            w.Write(repeat.Count); foreach (int n in repeat) w.Write(n);
            w.Write(rolesText.Length); foreach (char c in rolesText) w.Write((ushort)c);
            w.Write(0);                                    // no manual placement point
            w.Write(0);                                    // no parts used as sheets
            w.Write(sheets.Count); foreach (var s in sheets) w.Write(s.Src);
        }
        return 0;
    }

    static double[] SheetSize()
    {
        string v; double w, h;
        var p = (Set.TryGetValue("sheet", out v) ? v : "").ToLowerInvariant().Split('x');
        return p.Length == 2 && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out w)
            && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out h) && w > 0 && h > 0
            ? new[] { w, h } : new[] { 2440.0, 1220.0 };
    }

    static List<Sheet> Pack(double[] xy, int[] ringSizes, int[] ringsPer, int[] partLayer, int[] roles, int[] qty, double[] polyXy, int[] polyCounts)
    {
        // Each shape's outer ring is its first ring; its box is what gets placed.
        var copies = new List<double[]>();   // shape, w, h
        int ring = 0, at = 0, sets = Math.Max(1, (int)Num("sets", 1));
        for (int s = 0; s < ringsPer.Length; s++)
        {
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int v = 0; v < ringSizes[ring]; v++)
            {
                minX = Math.Min(minX, xy[(at + v) * 2]); maxX = Math.Max(maxX, xy[(at + v) * 2]);
                minY = Math.Min(minY, xy[(at + v) * 2 + 1]); maxY = Math.Max(maxY, xy[(at + v) * 2 + 1]);
            }
            for (int k = 0; k < ringsPer[s]; k++) at += ringSizes[ring++];
            int layer = s < partLayer.Length ? partLayer[s] : 0;
            if (layer >= 0 && layer < roles.Length && roles[layer] != 0) continue;
            int n = (qty != null && s < qty.Length ? Math.Max(1, qty[s]) : 1) * sets;
            for (int k = 0; k < n; k++) copies.Add(new[] { s, maxX - minX, maxY - minY });
        }
        copies = copies.OrderByDescending(c => c[2]).ThenByDescending(c => c[1]).ThenBy(c => c[0]).ToList();

        double[] size = SheetSize();
        var sheets = new List<Sheet>();
        for (int k = 0, o = 0; k < polyCounts.Length; o += polyCounts[k++])
            sheets.Add(MakeSheet(polyXy.Skip(o * 2).Take(polyCounts[k] * 2).ToArray(), k));
        foreach (var c in copies)
        {
            if (sheets.Any(sh => Place(sh, (int)c[0], c[1], c[2]))) continue;
            var fresh = MakeSheet(new[] { 0, 0, size[0], 0, size[0], size[1], 0, size[1] }, -1);
            if (Place(fresh, (int)c[0], c[1], c[2])) sheets.Add(fresh);
            else Console.Error.WriteLine(string.Format("AcuteNestUI (stand-in): part {0} ({1:F1} x {2:F1}) fits no sheet.", (int)c[0], c[1], c[2]));
        }
        return sheets;
    }

    static Sheet MakeSheet(double[] p, int src)
    {
        var s = new Sheet { P = p, Src = src, MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue };
        for (int v = 0; v + 1 < p.Length; v += 2)
        {
            s.MinX = Math.Min(s.MinX, p[v]); s.MaxX = Math.Max(s.MaxX, p[v]);
            s.MinY = Math.Min(s.MinY, p[v + 1]); s.MaxY = Math.Max(s.MaxY, p[v + 1]);
        }
        s.Sy = s.MinY + Num("margin", 10);
        return s;
    }

    /// <summary>On the current shelf from its next x; else on a new shelf above it, moving up until the box fits.</summary>
    static bool Place(Sheet s, int shape, double w, double h)
    {
        double m = Num("margin", 10), gap = Num("gap", 5), x;
        if (s.Sh > 0 && h <= s.Sh + 1e-9 && Along(s, s.Sy, s.Cx, w, h, out x)) { Put(s, shape, x, s.Sy, w, h); return true; }
        for (double y = s.Sh > 0 ? s.Sy + s.Sh + gap : s.Sy; y + h + m <= s.MaxY + 1e-9; y = Next(s, y, h, 1))
        {
            if (!Along(s, y, s.MinX + m, w, h, out x)) continue;
            s.Sy = y; s.Sh = h;
            Put(s, shape, x, y, w, h);
            return true;
        }
        return false;
    }

    static void Put(Sheet s, int shape, double x, double y, double w, double h)
    {
        s.Cx = x + w + Num("gap", 5);
        s.Sh = Math.Max(s.Sh, h);
        s.Places.Add(new double[] { shape, x - s.MinX, y - s.MinY, w, h });
    }

    static bool Along(Sheet s, double y, double x0, double w, double h, out double x)
    {
        double m = Num("margin", 10);
        for (x = x0; x + w + m <= s.MaxX + 1e-9; x = Next(s, x, w, 0))
            if (Fits(s.P, x - m, y - m, x + w + m, y + h + m)) return true;
        return false;
    }

    /// <summary>The next position to try: the nearest sheet corner past it (plus the margin), or a quarter of the box on.</summary>
    static double Next(Sheet s, double at, double len, int axis)
    {
        double next = at + Math.Max(len / 4, 1), m = Num("margin", 10);
        for (int v = axis; v < s.P.Length; v += 2)
            if (s.P[v] + m > at + 1e-6 && s.P[v] + m < next) next = s.P[v] + m;
        return next;
    }

    /// <summary>The box lies inside the polygon: its corners inside (even-odd) and no polygon edge through it.</summary>
    static bool Fits(double[] p, double x0, double y0, double x1, double y1)
    {
        const double e = 1e-6;
        x0 += e; y0 += e; x1 -= e; y1 -= e;
        if (!Inside(p, x0, y0) || !Inside(p, x1, y0) || !Inside(p, x1, y1) || !Inside(p, x0, y1)) return false;
        int n = p.Length / 2;
        for (int a = 0; a < n; a++)
        {
            int b = (a + 1) % n;
            if (Crosses(p[a * 2], p[a * 2 + 1], p[b * 2], p[b * 2 + 1], x0, y0, x1, y1)) return false;
        }
        return true;
    }

    static bool Inside(double[] p, double x, double y)
    {
        bool inside = false;
        for (int a = 0, n = p.Length / 2, b = n - 1; a < n; b = a++)
            if ((p[a * 2 + 1] > y) != (p[b * 2 + 1] > y)
                && x < (p[b * 2] - p[a * 2]) * (y - p[a * 2 + 1]) / (p[b * 2 + 1] - p[a * 2 + 1]) + p[a * 2]) inside = !inside;
        return inside;
    }

    /// <summary>Liang-Barsky: some length of the segment lies inside the box.</summary>
    static bool Crosses(double ax, double ay, double bx, double by, double x0, double y0, double x1, double y1)
    {
        double t0 = 0, t1 = 1, dx = bx - ax, dy = by - ay;
        double[] pp = { -dx, dx, -dy, dy }, qq = { ax - x0, x1 - ax, ay - y0, y1 - ay };
        for (int k = 0; k < 4; k++)
        {
            if (pp[k] == 0) { if (qq[k] <= 0) return false; continue; }
            double t = qq[k] / pp[k];
            if (pp[k] < 0) t0 = Math.Max(t0, t); else t1 = Math.Min(t1, t);
            if (t0 >= t1) return false;
        }
        return true;
    }

    static bool Same(Sheet a, Sheet b)
    {
        return a.Places.Count == b.Places.Count && a.MaxX - a.MinX == b.MaxX - b.MinX && a.MaxY - a.MinY == b.MaxY - b.MinY
            && a.Places.Zip(b.Places, (p, q) => p.SequenceEqual(q)).All(t => t);
    }

    static double[] Doubles(BinaryReader r) { var a = new double[r.ReadInt32()]; for (int k = 0; k < a.Length; k++) a[k] = r.ReadDouble(); return a; }
    static int[] Ints(BinaryReader r) { var a = new int[r.ReadInt32()]; for (int k = 0; k < a.Length; k++) a[k] = r.ReadInt32(); return a; }
}
