/*
 * Plain data for one sheet-frame candidate: its curves, a box given by minimum corner and size,
 * and a tag.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace Acute.Cmd.SuperNesting
{
    /// <summary>
    /// 一块版面图框候选：图框线段 + 包围盒占位 + 供 ComboBox 展示的唯一短标签。
    /// </summary>
    public class SheetFrameSrc
    {
        public List<Curve> Crvs;
        public double MinX, MinY, W, H;
        public string Tag;
    }
}
