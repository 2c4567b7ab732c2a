/*
 * Turns drawn hole circles into anchor rods. Dedupe merges circles that describe the same hole.
 * Build then takes one centroid of the kept holes and, for each hole, derives the down direction,
 * the hook direction, the centerline and, optionally, a pipe solid, recording a per-hole error
 * instead of throwing. EaConduit draws the resulting rods without adding anything to the document.
 * EaConfig reads and writes the rod settings as key=value lines, and EaParams is the one settings
 * object passed through all of these steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime.InteropServices;

namespace Acute.Cmd.EmbedAnchor
{
    internal static class Entry
    {
        public static void Run()
        {
            // Forwards straight to EmbedAnchorCommand.Run.
            EmbedAnchorCommand.Run();
        }
    }


/// <summary>锚杆参数。指令用一份,面板也用一份,一个值改动两边跟着动。</summary>
public class EaParams
{
    public double D = 20;             // 螺杆直径
    public double Length = 450;       // 螺杆长度(不含板上出头)
    public int Shape = 1;             // 0=直杆 1=L形 2=伞把形
    public double Hook;               // 末端掉头那截的长度。<=0 按螺杆直径算
    public double BendIn;             // 弯弧内径。<=0 按螺杆直径算
    public int Dir;                   // 掉头方向,见 EmbedAnchor.DirNames
    public double Above = 0;          // 板上再出头的长度,沿板面法向
    public bool Flip;                 // 把朝下的方向反过来

    public EaParams Clone()
    {
        // Every field is a value type, so MemberwiseClone yields a fully independent copy.
        return (EaParams)MemberwiseClone();
    }
}

/// <summary>一根锚杆</summary>
public class EaRod
{
    public Circle Hole;
    public Curve Path;                // 中心线,管长=下料
    public Brep Solid;                // 杆体实体,只有要产图才有
    public double CutLength;          // 下料长度(中心线长)

    public string Error;              // 有值=这个孔出不来,说明是什么
}

public static class EmbedAnchor
{
    /// <summary>填0就按螺杆直径算: 伞把形 3 倍, 其余 12 倍</summary>
    public static double HookOf(EaParams p)
    {
        // Example with D = 20 and Hook not above 0: an L shape gets 240 and a hook shape 60.
        return p.Hook > 0 ? p.Hook : (p.Shape == 2 ? 3 : 12) * p.D;
    }

    public static double BendInOf(EaParams p)
    {
        // With D = 20 the default inner bend diameter is 80 for an L shape and 50 for a hook
        // shape.
        return p.BendIn > 0 ? p.BendIn : (p.Shape == 2 ? 2.5 : 4) * p.D;
    }

    /// <summary>
    /// 按孔径推螺杆直径: 孔径减 1 取整(钻孔径 20 → 19);
    /// 结果不大于 0 或不到孔径一半时,改取孔径的 0.9 倍。
    /// </summary>
    public static double AutoBarDia(double holeDia)
    {
        // Worked: hole 20 gives 19, kept because 19 is at least 10; hole 1 gives 0, so it falls
        // back to 0.9.
        double v = Math.Round(holeDia - 1, MidpointRounding.AwayFromZero);
        if (v <= 0 || v < holeDia * 0.5) v = Math.Round(holeDia * 0.9, 1);
        return v > 0 ? v : holeDia;
    }

    /// <summary>沿板面往下(背面)方向。flip 反过来。</summary>
    public static Vector3d DownOf(Circle c, bool flip)
    {
        var n = c.Normal; n.Unitize();
        // For a circle that is not vertical, both senses of its normal give the same down
        // direction; near-horizontal normals are simply negated.
        var d = n.Z < -1e-6 ? n : -n;   // 优先朝Z-,板大多水平
        return flip ? -d : d;
    }

    /// <summary>
    /// 同一个孔常常画了不止一个圆。
    /// 法向平行、圆心在同一根轴线上、半径相近的就当一个孔,
    /// 按沿朝下方向的位置排好后先到先得。
    /// </summary>
    public static List<Circle> Dedupe(IEnumerable<Circle> circles, bool flip, double tol, out int dropped)
    {
        // 不同来源的圆心本来就会差一丁点,容差放宽到 10 倍
        double tolArc = Math.Max(tol, 1e-6) * 10;

        // Sorting ascending along the down direction means the circle nearest the top of each hole
        // comes first and is the one kept.
        var sort = circles.OrderBy(c => (c.Center - Point3d.Origin) * DownOf(c, flip));
        var keep = new List<Circle>();
        int total = 0;
        foreach (var c in sort)
        {
            total++;
            bool dup = false;
            foreach (var k in keep)
            {
                var kn = k.Normal; kn.Unitize();
                var cn = c.Normal; cn.Unitize();
                if (Math.Abs(Math.Abs(kn * cn) - 1) > 1e-4) continue;   // 方向得是同一根
                var d = c.Center - k.Center;
                if ((d - kn * (d * kn)).Length > tolArc) continue;       // 偏离轴线太远就不是一个孔
                // Radii must agree within the widened tolerance or 2% of the kept radius,
                // whichever is larger; radius 10 allows 0.2.
                if (Math.Abs(c.Radius - k.Radius) > Math.Max(tolArc, k.Radius * 0.02)) continue;
                dup = true; break;
            }
            if (!dup) keep.Add(c);
        }
        // Counts how many circles were merged away, for reporting.
        dropped = total - keep.Count;
        return keep;
    }

    /// <summary>
    /// 掉头朝哪边: 0=背离所有孔的中心,1=朝向中心,
    /// 2/3=沿 X/Y 背离中心,4~7=固定朝 X正/X负/Y正/Y负。
    /// 结果压平到与朝下方向垂直的面上。
    /// </summary>
    public static Vector3d HookDirOf(Point3d center, Vector3d down, Point3d centroid, int dir)
    {
        // Vector from the centroid of all holes to this hole; it is zero when only one hole is
        // given.
        Vector3d to = center - centroid;
        Vector3d cand;
        switch (dir)
        {
        case 0: cand = to; break;
        case 1: cand = -to; break;
        // Zero or tiny offsets count as positive, so such holes point toward +X (or +Y below).
        case 2: cand = Vector3d.XAxis * (to.X < -1e-9 ? -1 : 1); break;
        case 3: cand = Vector3d.YAxis * (to.Y < -1e-9 ? -1 : 1); break;
        case 4: cand = Vector3d.XAxis; break;
        case 5: cand = -Vector3d.XAxis; break;
        case 6: cand = Vector3d.YAxis; break;
        default: cand = -Vector3d.YAxis; break;
        }
        // 扣掉法向,防掉头扎进背面构件
        cand = Flat(cand, down);
        // If the choice lies along down, or is zero, as for a lone hole in mode 0 or 1, the
        // flattened X and then Y axes are used instead.
        if (cand.Length < 1e-6) cand = Flat(Vector3d.XAxis, down);
        if (cand.Length < 1e-6) cand = Flat(Vector3d.YAxis, down);
        cand.Unitize();
        return cand;
    }

    private static Vector3d Flat(Vector3d v, Vector3d down)
    {
        // down arrives as a unit vector from DownOf, so this projects v onto the plane
        // perpendicular to it.
        return v - down * (v * down);
    }

    /// <summary>
    /// 这根杆的中心线。
    /// 从孔心沿板面法向往上退"出头长度"起头,再往下走"长度"。
    /// </summary>
    public static Curve CenterLine(Point3d hole, Vector3d down, Vector3d hd,
        EaParams p, out string err)
    {
        err = null;
        double d = p.D, len = p.Length;
        if (d <= 0) { err = "螺杆直径要大于 0。"; return null; }
        if (len <= 0) { err = "长度要大于 0。"; return null; }

        down.Unitize(); hd.Unitize();
        // The rod starts Above units against the down direction, so it projects past the plate.
        var start = hole - down * p.Above;

        if (p.Shape == 0)
            return new LineCurve(start, start + down * len);

        // 弯弧中心线半径 = 弯弧内半径 + 杆径/2,
        // 直线段长 = 长度 - 杆径/2 - 弯弧中心线半径。
        double bendR = BendInOf(p) / 2 + d / 2, hookL = HookOf(p);
        // Worked with D 20, Length 450, L-shape defaults: bendR = 40 + 10 = 50, straight = 450 −
        // 10 − 50 = 390, so the bend's outer edge lies 390 + 50 + 10 = 450 below start.
        double strait = len - d / 2 - bendR;
        if (strait < -1e-9)
        {
            err = string.Format(CultureInfo.InvariantCulture,
                "长度 {0:0.##} 太短: 光弯弧就要占 {1:0.##}(弯弧内半径 {2:0.##} + 螺杆直径 {3:0.##}), 改长一点或把弯弧内径改小。",
                len, bendR + d / 2, BendInOf(p) / 2, d);
            return null;
        }
        // Tiny negatives from rounding are clamped, and a zero straight part is then left out of
        // the curve.
        if (strait < 0) strait = 0;
        var xtP = start + down * strait;          // 直线段下端=弯起点
        // hd is perpendicular to down after flattening, so the arc center sits sideways from the
        // bend start by exactly bendR.
        var pc = xtP + hd * bendR;                 // 弯弧心,掉头方向上

        var pl = new PolyCurve();
        if (strait > 1e-9) pl.Append(new Line(start, xtP));

        if (p.Shape == 1)   // L形:弯过来,末端掉头(掉头方向=弧终点切线)
        {
            // 四分之一圆弧: 弯起点 → 45° 点 → 圆心正下方
            var pt = pc + down * bendR;                       // 弧终点(圆心正下方)
            // down and hd are perpendicular unit vectors, so down − hd has length √2 and this
            // point lies exactly bendR from pc.
            var pm = pc + (down - hd) * (bendR / Math.Sqrt(2)); // 弧中(45°)
            pl.Append(new Arc(xtP, pm, pt));                   // 弧走在 45° 那边,过中点
            if (hookL > 1e-9) pl.Append(new Line(pt, pt + hd * hookL));   // 自由段尾掉头
        }
        else                // 伞把形:转 180°
        {
            // Worked with D 20 hook defaults: bendR = 25 + 10 = 35, so pe lies 70 from the bend
            // start along hd, and the 60 tail then runs back up.
            var pe = pc + hd * bendR;          // 弧终点
            var pt = pc + down * bendR;        // 弧最低点
            pl.Append(new Arc(xtP, pt, pe));   // 弧中点=最低点,整个半圆
            if (hookL > 1e-9) pl.Append(new Line(pe, pe - down * hookL));   // 自由段尾往回折上去
        }
        return pl;
    }

    /// <summary>中心线铺管子,圆管状杆体。</summary>
    public static Brep Pipe(Curve path, double d, double tol, double angTol)
    {
        Brep[] pipe = null;
        try
        {
            // CreatePipe 出来要么 1 块,要么拐弯那处分成几块,几块的话拼回去
            pipe = Brep.CreatePipe(path, d / 2, false, PipeCapMode.Flat, true, tol, angTol);
        }
        catch { }
        // A failed or throwing CreatePipe yields null, which Build reports as an error.
        if (pipe == null || pipe.Length == 0) return null;
        if (pipe.Length == 1) return pipe[0];
        var joined = Brep.JoinBreps(pipe, tol);
        // If joining does not give a single piece, only the first piece is returned.
        return joined != null && joined.Length == 1 ? joined[0] : pipe[0];
    }

    /// <summary>多个孔一次出图,以所有孔的中心为参照定掉头方向</summary>
    public static List<EaRod> Build(IList<Circle> holes, EaParams p, double tol, double angTol, bool solids)
    {
        var rods = new List<EaRod>();
        if (holes == null || holes.Count == 0) return rods;

        // One centroid for all holes keeps the outward and inward modes consistent across the
        // whole set.
        var centroid = Point3d.Origin;
        foreach (var h in holes) centroid += h.Center;
        centroid /= holes.Count;

        foreach (var h in holes)
        {
            var r = new EaRod { Hole = h };
            var down = DownOf(h, p.Flip);
            var hd = HookDirOf(h.Center, down, centroid, p.Dir);
            string err;
            r.Path = CenterLine(h.Center, down, hd, p, out err);
            // A failed rod is still added, with no path, so the caller can report every hole that
            // did not work.
            if (r.Path == null) { r.Error = err; rods.Add(r); continue; }

            // The cut length is the full centerline, including the part above the plate, the bend
            // and the tail.
            r.CutLength = r.Path.GetLength();
            if (solids)
            {
                // Pipes are built only on request, so a centerline-only pass skips the costly
                // solid step.
                r.Solid = Pipe(r.Path, p.D, tol, angTol);
                if (r.Solid == null) r.Error = "生成实体失败。";
            }
            rods.Add(r);
        }
        return rods;
    }

    /// <summary>
    /// Indices match the Shape and Dir values, and the array lengths bound what EaConfig accepts.
    /// </summary>
    public static readonly string[] ShapeNames = { "直杆", "L形", "伞把形" };
    public static readonly string[] DirNames = { "朝外", "朝内", "X朝外", "Y朝外", "X正", "X负", "Y正", "Y负" };
}
public class EaConfig
{
    private static string FilePath
    {
        get { return Acute.Cmd._AcuteIni.AcuteIni.PathOf("RhinoEmbedAnchor.txt"); }
    }

    public static void Load(EaParams p)
    {
        try
        {
            // A missing file leaves p as it is; read errors are swallowed, so p keeps any values
            // applied before the failure.
            if (!File.Exists(FilePath)) return;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                int i = line.IndexOf('=');
                // Skips lines with no '=' and lines that start with it.
                if (i <= 0) continue;
                var k = line.Substring(0, i).Trim();
                var s = line.Substring(i + 1).Trim();
                double v;
                // Values that are not numbers in invariant form are skipped, leaving the current
                // setting.
                if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) continue;
                // Length must be positive and the other keys nonnegative; shape and dir must also
                // be below their table length, and the cast truncates, so 1.7 becomes 1.
                if (k == "length" && v > 0) p.Length = v;
                else if (k == "shape" && v >= 0 && v < EmbedAnchor.ShapeNames.Length) p.Shape = (int)v;
                else if (k == "hook" && v >= 0) p.Hook = v;
                else if (k == "bendin" && v >= 0) p.BendIn = v;
                else if (k == "dir" && v >= 0 && v < EmbedAnchor.DirNames.Length) p.Dir = (int)v;
                else if (k == "above" && v >= 0) p.Above = v;
            }
        }
        catch { }
    }

    public static void Save(EaParams p)
    {
        try
        {
            // The "R" format with invariant culture writes each double so that Load parses back
            // exactly the same value.
            var ci = CultureInfo.InvariantCulture;
            // The whole file is rewritten on every save, and any write failure is ignored.
            File.WriteAllLines(FilePath, new[]
            {
                "length=" + p.Length.ToString("R", ci),
                "shape=" + p.Shape.ToString(ci),
                "hook=" + p.Hook.ToString("R", ci),
                "bendin=" + p.BendIn.ToString("R", ci),
                "dir=" + p.Dir.ToString(ci),
                "above=" + p.Above.ToString("R", ci),
            });
        }
        catch { }
    }
}

/// <summary>
/// 出图用的预览层。全程 DisplayConduit,不往文档里加任何对象。
/// 杆体浅灰蓝着色、蓝色线框,中心线橙色。
/// </summary>
internal class EaConduit : DisplayConduit
{
    private static readonly System.Drawing.Color Wire = System.Drawing.Color.FromArgb(0, 120, 215);
    private static readonly System.Drawing.Color Axis = System.Drawing.Color.FromArgb(255, 120, 0);
    private readonly DisplayMaterial _mat = new DisplayMaterial(System.Drawing.Color.FromArgb(150, 170, 190));
    private List<EaRod> _rods = new List<EaRod>();
    private BoundingBox _box = BoundingBox.Empty;

    public void Set(List<EaRod> rods)
    {
        // Recomputes the box from each rod's solid or, lacking one, its centerline; call it
        // whenever the rods change.
        _rods = rods ?? new List<EaRod>();
        _box = BoundingBox.Empty;
        foreach (var r in _rods)
        {
            if (r.Solid != null) _box.Union(r.Solid.GetBoundingBox(false));
            else if (r.Path != null) _box.Union(r.Path.GetBoundingBox(false));
        }
    }

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        // 不报在场的话缩放全图时视口不包这几根
        if (_box.IsValid) e.IncludeBoundingBox(_box);
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        foreach (var r in _rods)
        {
            // A rod with an error may have neither a solid nor a path, and is then skipped.
            if (r.Solid != null)
            {
                e.Display.DrawBrepShaded(r.Solid, _mat);
                e.Display.DrawBrepWires(r.Solid, Wire, 0);
            }
            // The centerline is drawn after the solid so the path stays visible on top.
            if (r.Path != null)
                e.Display.DrawCurve(r.Path, Axis, 1);
        }
    }
}
}
