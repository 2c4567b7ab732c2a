/*
 * Holds selection-time data for outline trimming: a plane, the curves, and per-curve isolation
 * flags and component numbers indexed like Curves, where -1 means no component.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.TrimOutline {
    // 修线挑选物件时算好的那一份数据, 拿去做就直接用, 不再为算同一件事重跑一遍。
    public class ToPrepared {
        public Plane Plane = Plane.WorldXY;
        public List<Curve> Curves = new List<Curve>();
        public bool[] Isolated;  // 第 i 条线有没有邻居挨着
        public int[] Comp;       // 第 i 条线属於哪个连通集合，-1 为不属於任何集合
        public int CompCount;
    }
}
