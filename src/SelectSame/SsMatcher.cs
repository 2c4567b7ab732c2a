/*
 * Turns one sample item into a snapshot of the ticked criteria, then tests candidate items against
 * it. The constructor computes the absolute tolerance and copies the mask. It switches off, and
 * records in Dropped, every criterion the sample lacks, caching the sample's area, radius, text
 * and block values along the way. Match runs the attribute comparisons first and the geometric
 * ones last, returning false at the first failing active criterion. A candidate missing a property
 * the sample has never matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Acute.Cmd.SelectSame
{
    /// <summary>
    /// 把样本的各项条件收成「能用」的快照，再逐候选物件比对。
    /// 不杜撰值：样本自己没有的条件会被忽略并报告；候选缺该项就不匹配。
    /// </summary>
    public class SsMatcher
    {
        readonly RhinoDoc _doc;
        readonly SsItem _s;             // 样本条目(代表物件 + 同一组里的其余成员)；单物件时只有它自己
        readonly bool _pct, _mirror, _anyDir;
        readonly double _tolIn, _tol;   // _tol 是绝对值(% 模式由大小换算出来的)
        bool _sClosed;
        string _sText, _sFont;
        /// <summary>
        /// -1 means not computed. A negative value from SsFeat is treated as the property being
        /// absent.
        /// </summary>
        double _sArea = -1;
        double _sRadius = -1;
        double _sTextH = -1;
        int _sBlock = -1;
        /// <summary>
        /// Indexed like Names. It starts as a copy of want.
        /// </summary>
        readonly bool[] _on = new bool[15];   // 实际参与比较的维度(样本有才算)
        public List<string> Dropped = new List<string>();
        public bool AnyActive => _on.Any(x => x);

        static readonly string[] Names = { "形状", "外形大小", "长度", "面积", "半径", "开放/闭合", "图层", "颜色", "线型", "类型", "名称", "文字内容", "字高", "字体", "同一个块" };

        public SsMatcher(RhinoDoc doc, SsItem sample, SelectSameNative.SelectSameIO io, bool[] want)
        {
            _doc = doc; _s = sample;
            // _tolIn is at least 1e-9, so a zero entry still allows tiny floating-point
            // differences.
            _pct = io.tolPercent != 0; _tolIn = Math.Max(io.tol, 1e-9); _mirror = io.cMirror != 0; _anyDir = io.cSizeAnyDir != 0;
            // 公差换算用「这一簇物件合起来的大小」。
            double dim = sample.Box.IsValid ? sample.Box.Diagonal.Length : 1;
            // Example: percent mode, tol 1 and a box diagonal of 200 give _tol 2. An invalid box
            // uses a diagonal of 1.
            _tol = _pct ? Math.Max(1e-6, dim * _tolIn / 100.0) : _tolIn;   // % 模式下绝对公差至少取 1e-6
            Array.Copy(want, _on, 15);      // 先按 UI 勾选复制，再删掉样本自己没有的
            // drop only records a name while the criterion is still on, so each name is added at
            // most once.
            Action<int> drop = i => { if (_on[i]) { _on[i] = false; Dropped.Add(Names[i]); } };

            if (_on[0])
            {
                // Shape features depend on _tol, so they are computed per matcher. A null Shape
                // means the criterion is dropped.
                SsFeat.EnsureShape(sample, _tol);   // 按本次公差算形状特征
                if (sample.Shape == null) drop(0);
            }
            if (_on[2] && sample.Curves.Count == 0) drop(2);       // 长度：样本不是曲线物件 → 忽略
            if (_on[3]) { _sArea = SsFeat.Area(sample); if (_sArea < 0) drop(3); }
            if (_on[4]) { _sRadius = SsFeat.Radius(sample, _tol); if (_sRadius < 0) drop(4); }
            if (_on[5])
            {
                if (sample.Curves.Count == 0) drop(5);             // 开放/闭合：不是曲线物件 → 忽略
                else _sClosed = sample.Curves.All(c => c.IsClosed);
            }
            if (_on[11] || _on[12] || _on[13])
            {
                // Text content, height and font come from one lookup on the representative. If
                // that lookup finds no text, all three criteria are dropped together.
                if (!SsFeat.TextOf(sample.Rep, out _sText, out _sTextH, out _sFont)) { drop(11); drop(12); drop(13); }
            }
            if (_on[14]) { _sBlock = SsFeat.BlockDef(sample.Rep); if (_sBlock < 0) drop(14); }
        }

        bool Near(double a, double b)
        {
            // 绝对公差模式直接用输入的公差，公差 0 时近似于精确相等。
            if (!_pct) return Math.Abs(a - b) <= _tolIn;
            // Percent mode scales the band by the larger magnitude. Example: a=100, b=101 and 1%
            // give a band of 1.01, so they match.
            return Math.Abs(a - b) <= Math.Max(Math.Abs(a), Math.Abs(b)) * _tolIn / 100.0 + 1e-12;
        }

        public bool Match(SsItem c)
        {
            // All of these attribute checks compare representatives only, not every member of an
            // item.
            if (_on[9] && c.Rep.ObjectType != _s.Rep.ObjectType) return false;
            if (_on[6] && c.Rep.Attributes.LayerIndex != _s.Rep.Attributes.LayerIndex) return false;
            if (_on[7])
            {
                // Compares the resolved display colour, so two objects drawn in the same colour
                // match whatever their colour source.
                if (c.Rep.Attributes.DrawColor(_doc).ToArgb() != _s.Rep.Attributes.DrawColor(_doc).ToArgb()) return false;
            }
            if (_on[8] && SsFeat.Linetype(_doc, c.Rep) != SsFeat.Linetype(_doc, _s.Rep)) return false;
            // A null name counts as empty, so an unnamed object matches one whose name is empty.
            if (_on[10] && !string.Equals(c.Rep.Attributes.Name ?? "", _s.Rep.Attributes.Name ?? "", StringComparison.Ordinal)) return false;
            if (_on[14] && SsFeat.BlockDef(c.Rep) != _sBlock) return false;
            if (_on[11] || _on[12] || _on[13])
            {
                // A candidate without text fails whenever any text criterion is active.
                if (!SsFeat.TextOf(c.Rep, out string t, out double h, out string f)) return false;
                if (_on[11] && !string.Equals(t, _sText, StringComparison.Ordinal)) return false;
                if (_on[12] && !Near(h, _sTextH)) return false;
                if (_on[13] && !string.Equals(f, _sFont, StringComparison.OrdinalIgnoreCase)) return false;
            }
            // An item counts as closed only when all of its curves are closed, the same rule used
            // for the sample.
            if (_on[5]) { if (c.Curves.Count == 0) return false; if (c.Curves.All(x => x.IsClosed) != _sClosed) return false; }
            if (_on[2]) { if (c.Curves.Count == 0 || !Near(c.Length, _s.Length)) return false; }
            if (_on[1])
            {
                // Compares the X, Y and Z extents of the items' boxes axis by axis. With _anyDir
                // both are sorted first, so a 10×20×0 box matches a 20×10×0 box.
                double[] a = Dims(_s.Box), b = Dims(c.Box);
                if (_anyDir) { Array.Sort(a); Array.Sort(b); }
                for (int i = 0; i < 3; i++) if (!Near(a[i], b[i])) return false;
            }
            // The candidate radius is measured with the sample-derived _tol. A negative result
            // means there is no radius, and the candidate fails.
            if (_on[4]) { double r = SsFeat.Radius(c, _tol); if (r < 0 || !Near(r, _sRadius)) return false; }
            if (_on[3])
            {
                double a = SsFeat.Area(c);
                if (a < 0) return false;
                // 面积的公差用「线性」维度的公差而不是面积本身的公差(面积=长²，同一根线性公差在面积上要放大)。
                // 公差 0 时只吃相等(面积是 mm² 量级，绝对值 1e-9 不会误吞)。
                double aBand = _pct ? Math.Max(a, _sArea) * _tolIn / 100.0 : (_tolIn * 4 * Math.Sqrt(Math.Max(a, _sArea)) + 1e-9);
                if (Math.Abs(a - _sArea) > aBand) return false;
            }
            // The shape comparison runs only after every other active criterion has passed.
            // _mirror lets mirrored shapes count as the same.
            if (_on[0] && !SsFeat.SameShape(_s, c, _tol, _mirror)) return false;
            return true;
        }

        /// <summary>
        /// Box extents along the world axes, in X, Y, Z order.
        /// </summary>
        static double[] Dims(BoundingBox b) => new[] { b.Max.X - b.Min.X, b.Max.Y - b.Min.Y, b.Max.Z - b.Min.Z };
    }
}
