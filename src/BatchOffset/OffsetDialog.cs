/*
 * Asks for a distance and a set of surfaces, then offsets every boundary loop of each surface and
 * adds the results as new curves. Each surface is offset in one plane, through its bounding-box
 * centre and normal to its first face at the closest point. A trial offset of 0.01 per loop tells
 * which sign grows the loop, so a positive distance always enlarges the outer boundary and shrinks
 * the holes.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Drawing = System.Drawing;
using Gfx = Eto.Drawing;

namespace Acute.Cmd.BatchOffset
{
  internal static class Entry
  {
    public static void Run()
    {
      Script.Run();
    }
  }

  public class Script
  {
    public static void Run()
    {
      RhinoDoc doc = RhinoDoc.ActiveDoc;
      double tol = doc.ModelAbsoluteTolerance;
      double offset = 5.0;
      if (RhinoGet.GetNumber("偏移距离 (正数向外, 负数向内)", true, ref offset) != Result.Success)
        return;

      ObjRef[] picks;
      if (RhinoGet.GetMultipleObjects("选择要批量偏移的曲面", false, ObjectType.Brep, out picks) != Result.Success || picks == null)
        return;

      foreach (var pick in picks)
      {
        var b = pick.Brep();
        if (b == null) continue;

        var bb = b.GetBoundingBox(true);
        double u, v;
        b.Faces[0].ClosestPoint(bb.Center, out u, out v);
        var normal = b.Faces[0].NormalAt(u, v);
        var plane = new Plane(bb.Center, normal);

        foreach (var loop in b.Loops)
        {
          var crv = loop.To3dCurve();
          if (crv == null) continue;

          // 偏移曲线轻微外扩, 用于判定正向偏移是放大还是缩小
          var plines = crv.Offset(plane, 0.01, tol, CurveOffsetCornerStyle.Sharp);
          if (plines == null || plines.Length == 0) continue;

          var origAmp = AreaMassProperties.Compute(crv);
          var offAmp = AreaMassProperties.Compute(plines[0]);
          if (origAmp == null || offAmp == null) continue;
          double origArea = origAmp.Area;
          double offArea = offAmp.Area;
          bool expand = offArea > origArea;

          double dist;
          // For example, if +0.01 shrinks an outer loop, expand is false and dist becomes -offset,
          // so an offset of 5 still pushes that boundary outward. Inner loops get the opposite
          // sign.
          if (loop.LoopType == BrepLoopType.Outer)
            dist = expand ? offset : -offset;
          else
            dist = expand ? -offset : offset;

          var final = crv.Offset(plane, dist, tol, CurveOffsetCornerStyle.Sharp);
          if (final == null || final.Length == 0) continue;
          // Only the first curve of each offset result is added.
          doc.Objects.AddCurve(final[0]);
        }
      }
      doc.Views.Redraw();
    }
  }
}
