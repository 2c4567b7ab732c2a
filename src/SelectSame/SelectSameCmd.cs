/*
 * Runs the select-similar command and holds the data its matching works on. Run asks SsPanel.Take
 * for a pending action; with none it opens the panel and returns, and only when Open fails does it
 * run once with default options. SsItem caches a group's curves, total length and bounding box on
 * first use, and SsShape stores the comparable features.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Acute.Cmd._AcuteIni;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace Acute.Cmd.SelectSame
{
    internal static class Entry
    {
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc; if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }
            SelectSameNative.SelectSameIO io; var act = SsPanel.Take(out io);
            if (act == 0) { if (SsPanel.Open()) return; io = SsPanel.Defaults(); act = 2; }   // 面板打不开：用默认选项直接执行一次
            // The last argument is true only for action 2, which is also what the fallback path
            // forces.
            SsEngine.Execute(doc, io, act == 2);
        }
    }

    // ── 候选目标：一组物体和它的代表。
    public class SsItem
    {
        public List<RhinoObject> Objs = new List<RhinoObject>();      // 同组全部物体
        public RhinoObject Rep;                                      // 代表
        /// <summary>
        /// A value below 0 means not yet computed.
        /// </summary>
        private double _len = -1;
        /// <summary>
        /// Unset is invalid, so Box computes on first read; an item with no objects gives an Empty
        /// box, which is also invalid and is rebuilt on each read.
        /// </summary>
        private BoundingBox _box = BoundingBox.Unset;
        /// <summary>
        /// _curvesDone tells "not computed" apart from a computed list that may be empty.
        /// </summary>
        private List<Curve> _curves; private bool _curvesDone;
        public SsShape Shape; public bool ShapeDone;

        public List<Curve> Curves                                    // 取曲线只做一次
        {
            get { if (_curvesDone) return _curves; _curvesDone = true;
                _curves = Objs.Select(o => o.Geometry as Curve).Where(c => c != null && c.IsValid).ToList(); return _curves; }
        }
        public bool IsCurveItem { get { return Curves.Count > 0 && (Objs.Count > 1 || Rep.Geometry is Curve); } }  // 多物体，或本身是曲线
        /// <summary>
        /// Sums the lengths of the valid curves once; two lines of 3 and 4 units give 7.
        /// </summary>
        public double Length { get { if (_len < 0) _len = Curves.Sum(c => c.GetLength()); return _len; } }
        public BoundingBox Box { get { if (_box.IsValid) return _box; var b = BoundingBox.Empty; foreach (var o in Objs) b.Union(o.Geometry.GetBoundingBox(true)); _box = b; return _box; } }
    }

    // ── 形体：几何整理成可比的特征
    public class SsShape
    {
        public int Kind;                          // 形体种类
        // 曲线
        public int NCurves; public bool AllClosed; public double Len; public double Radius;
        public List<Curve> Flat;
        public List<Point3d> Samples;             // 采样点
        public bool HasAnchor; public Point3d Anchor;
        public double[] Radial;                   // 径向长度序列
        // 体积表面
        public double Area, Volume; public int NF, NE, NV;
        public int BlockDef;                      // 块定义编号
        public double[] Scale;                    // 块缩放
        public bool Mirrored;                     // 块是否镜像
        // 文字
        public string Text, Font; public double TextH;
        public ObjectType Type;
        public double[] Dims;
    }

}
