/*
 * Shared curve repair for the plugin. Heal turns an invalid curve into a valid NURBS copy when it
 * can, and closes a curve whose ends almost meet. HealAll maps Heal over a sequence and drops
 * nulls. NakedLoops heals a Brep's naked edges, joins them, heals the joined loops again and warns
 * about any that stay open or invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;

namespace Acute.Cmd._AcuteGeom
{
    // 插件共用的几何函数。
    internal static class Entry
    {
        public static void Run()
        {
        }
    }

    public static class AcuteGeom
    {
        /// <summary>曲线「修好」的入口：IsValid 是 false 就转成 NurbsCurve 再查；
        /// 修不好就返回原曲线，调用方可以看 IsValid/IsClosed 给诊断信息。</summary>
        public static Curve Heal(Curve c, double tol)
        {
            if (c == null) return null;
            // The closing gap is ten times the tolerance, with a floor of 1e-6: tol 0.01 gives
            // 0.1, so ends within 0.1 are closed only if the curve is longer than 0.4.
            double gap = Math.Max(tol * 10.0, 1e-6);
            if (!c.IsValid)
            {
                NurbsCurve nc = c.ToNurbsCurve();
                if (nc != null && nc.IsValid) c = nc;
            }
            // 「自己闭合」判定：曲线首尾差一小段没对上缝时 IsClosed=False。
            // 修法：如果首尾距离 ≤ 容差且曲线不短，显式 MakeClosed 一下；
            // 失败也没关系，返回原曲线，由 caller 决定。
            if (!c.IsClosed)
            {
                double endGap = c.PointAtStart.DistanceTo(c.PointAtEnd);
                if (endGap <= gap && c.GetLength() > gap * 4.0)
                {
                    // Closing works on a copy so that a failed attempt leaves the input untouched;
                    // a NURBS conversion is then tried as a second route.
                    Curve dup = c.DuplicateCurve();
                    if (dup.MakeClosed(gap) && dup.IsClosed && dup.IsValid)
                    {
                        c = dup;
                    }
                    else
                    {
                        NurbsCurve nn = c.ToNurbsCurve();
                        if (nn != null && nn.MakeClosed(gap) && nn.IsValid) c = nn;
                    }
                }
            }
            return c;
        }

        /// <summary>批量「修好」：一律过 Heal。</summary>
        public static List<Curve> HealAll(IEnumerable<Curve> cs, double tol)
        {
            List<Curve> o = new List<Curve>();
            if (cs == null) return o;
            foreach (Curve c in cs)
            {
                Curve h = Heal(c, tol);
                if (h != null) o.Add(h);
            }
            return o;
        }

        /// <summary>Brep 的全部裸边(开口)轮廓，拼接闭合 + Heal。</summary>
        public static List<Curve> NakedLoops(Brep b, double tol, Action<string> warn = null)
        {
            List<Curve> o = new List<Curve>();
            if (b == null) return o;
            Curve[] raw = b.DuplicateNakedEdgeCurves(true, true);      // 外环+内环
            if (raw == null || raw.Length == 0) return o;
            // Edges are healed before joining so that repaired pieces can join, and null entries
            // are filtered out before JoinCurves.
            for (int i = 0; i < raw.Length; i++) raw[i] = Heal(raw[i], tol);
            Curve[] joined = Curve.JoinCurves(
                raw.Where(c => c != null).ToArray(), tol);
            if (joined == null) return o;
            foreach (Curve c in joined)
            {
                Curve h = Heal(c, tol);
                if (h == null) continue;
                if (!h.IsValid || !h.IsClosed)
                    if (warn != null) warn(string.Format(
                        "⚠ 轮廓线修不好(有效={0} 闭合={1} 长{2:0.##})，照样输出，请检查",
                        h.IsValid, h.IsClosed, h.GetLength()));
                // Loops that are still open or invalid stay in the output, and the warning is the
                // only signal to the caller.
                o.Add(h);
            }
            return o;
        }
    }

}
