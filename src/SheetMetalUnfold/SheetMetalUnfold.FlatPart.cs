/*
 * Holds one flattened sheet part, plus what is needed to place, transform and group it. Signature
 * turns a part into a rounded text key so parts of one plate type can be merged, with Qty and
 * Same. TransformAll moves all flat geometry together and keeps RootToFlat in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using RhinoApplication = Rhino.RhinoApp;

namespace Acute.Cmd.SheetMetalUnfold
{
    // ------------------- 展开得到的一块板材 -------------------
    public class BendLine
    {
        public Curve Crv;
        public bool Up;
        public double AngleDeg;
    }

    /// <summary>
    /// `_SheetUnfold` 展开的一块板材：<see cref="Cut"/>（切割轮廓）、
    /// <see cref="Inner"/>、<see cref="Bends"/>（折弯线）、
    /// <see cref="Marks"/>（文字标注）。<see cref="RootToFlat"/> 累积了
    /// 经 <see cref="TransformAll"/> 施加到展开几何上的变换。
    /// </summary>
    public class FlatPart
    {
        public Guid SourceId = Guid.Empty;
        public Brep Source;
        public bool Planar;
        public Curve Outer;
        public List<Curve> Cut = new List<Curve>();
        public List<Curve> Inner = new List<Curve>();
        public List<BendLine> Bends = new List<BendLine>();
        public List<TextEntity> Marks = new List<TextEntity>();
        public Point3d RootCentroid3d;
        public Vector3d BendAxis3d = Vector3d.Unset;
        public Vector3d RootNormal3d = Vector3d.Unset;
        public List<Point3d> SrcCand = new List<Point3d>();
        public List<Point3d> FlatCand = new List<Point3d>();
        public Transform RootToFlat = Transform.Identity;
        public string Label = "";
        public int Qty = 1;
        /// <summary>
        /// Covers the Cut curves only; with none it stays BoundingBox.Empty.
        /// </summary>
        public Rhino.Geometry.BoundingBox Box()
        {
            var bb = Rhino.Geometry.BoundingBox.Empty;
            foreach (Curve c in Cut) bb.Union(c.GetBoundingBox(true));
            return bb;
        }

        /// <summary>两块零件的大小/面积/切割长度/切割数/折弯数/折弯线总长一致 = 同一种板型</summary>
        public string Signature()
        {
            var bb = Box();
            // Min and max are used so a rotated part matches: 300×120 and 120×300 both give
            // "120.0|300.0|...".
            double L = bb.Max.X - bb.Min.X;
            double W = bb.Max.Y - bb.Min.Y;
            // Area stays 0 when Outer is null or has no computable area.
            double area = 0; if (Outer != null) { var a = Rhino.Geometry.AreaMassProperties.Compute(Outer); if (a != null) area = a.Area; }
            double cutLen = 0; foreach (Curve c in Cut) cutLen += c.GetLength();
            double bendLen = Bends.Sum(b => b.Crv.GetLength());
            // Rounding keeps tiny numeric differences from splitting identical parts; the
            // invariant culture fixes the decimal point.
            return string.Format(CultureInfo.InvariantCulture, "{0:F1}|{1:F1}|{2:F0}|{3:F1}|{4}|{5}|{6:F1}",
                Math.Min(L, W), Math.Max(L, W), area, cutLen, Cut.Count, Bends.Count, bendLen);
        }

        /// <summary>分组出来的零件列表：按相同性合并，Qty 是数量，Same 是这组里的所有件（第一件做代表）</summary>
        public List<FlatPart> Same = new List<FlatPart>();

        /// <summary>展开时留下的提示信息</summary>
        public string Warn = "";

        /// <summary>把这块板的展开几何整体变换（Cut/Inner/Bends/Marks/FlatCand），并把变换累积到 <see cref="RootToFlat"/></summary>
        public void TransformAll(Transform xf)
        {
            foreach (Curve c in Cut) c.Transform(xf);
            foreach (Curve c in Inner) c.Transform(xf);
            foreach (BendLine b in Bends) b.Crv.Transform(xf);
            foreach (TextEntity mk in Marks) mk.Transform(xf);
            // Point3d is a value type, so each point is transformed as a copy and written back.
            for (int i = 0; i < FlatCand.Count; i++) { var pt = FlatCand[i]; pt.Transform(xf); FlatCand[i] = pt; }
            // Left-multiplying applies xf after the stored transforms, so the latest call is
            // outermost.
            RootToFlat = xf * RootToFlat;
        }
    }
}
