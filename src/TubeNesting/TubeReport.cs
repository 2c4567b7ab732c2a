/*
 * Formats packing results as command-line text, with lengths printed to at most one decimal in
 * invariant culture.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Acute.Cmd.TubeNesting {
    public static class TubeReport {
        static string F(double v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }

        public static string Summary(TubeResult r, TubeNestSettings s) {
            // Utilisation divides piece length by whole stock bars, tail included: 3 bars of 6000
            // holding 16200 gives 90.0%.
            double stock = r.Bars.Count * s.StockLen;
            double rate = stock > 0 ? r.PieceTotal / stock * 100 : 0;
            return "零件 " + r.PieceCount + " 段, 总长 " + F(r.PieceTotal) + " | 用料 " + r.Bars.Count + " 根(理论最少 " + r.LowerBound + ") | 利用率 " + rate.ToString("0.0", CultureInfo.InvariantCulture) + "%";
        }

        public static string PatternLine(TubePattern p, int idx) {
            // Patterns are numbered from 1.
            return "方案" + (idx + 1) + " ×" + p.Count + ": " + p.Bar.Key.Replace("+", " + ") + "  余料 " + F(p.Bar.Remnant);
        }

        public static void Print(TubeResult r, TubeNestSettings s, int bad) {
            Rhino.RhinoApp.WriteLine("—— 方通排版 —— 单根料长 " + F(s.StockLen) + "  切割间隙 " + F(s.Kerf) + "  尾部限制 " + F(s.TailLimit));
            if (r.Bars.Count > 0) {
                Rhino.RhinoApp.WriteLine(Summary(r, s));
                for (int i = 0; i < r.Patterns.Count; i++) Rhino.RhinoApp.WriteLine("  " + PatternLine(r.Patterns[i], i));
            }
            // The usable length shown is the stock length minus the tail limit.
            if (r.Oversize.Count > 0)
                Rhino.RhinoApp.WriteLine("⚠ 有 " + r.Oversize.Count + " 段比可用长度(" + F(s.StockLen - s.TailLimit) + ")还长, 没排: " + string.Join(", ", r.Oversize.Select(p => F(p.Len))));
            if (bad > 0) Rhino.RhinoApp.WriteLine("跳过 " + bad + " 个量不出长度的物件。");
        }
    }
}
