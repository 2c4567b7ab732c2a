/*
 * Holds the outcome of an outline trim: regions of curves, kept and consumed indices, and error
 * text. OutCount adds up the curves of every region.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace Acute.Cmd.TrimOutline {
    // 修整的结果：这样被修剪过的多段线，在之后的预览和做正式修剪时都可以用，而不必被重新算
    public class ToResult {
        public bool Ok;
        public bool Auto;
        public List<Curve[]> Regions = new List<Curve[]>();
        public List<int> Kept = new List<int>();
        public List<int> Consumed = new List<int>();
        public string Error = "";
        public int OutCount { get { int n = 0; foreach (var r in Regions) n += r.Length; return n; } }
    }
}
