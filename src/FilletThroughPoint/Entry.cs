/*
 * Forwards the fillet-through-point command to FilletPtCommand.Run and defines FilletPtResult,
 * which holds the arc, center, radius, the T1 and T2 points, new lines, kept curves, keep flags
 * and error text for a clicked position.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace Acute.Cmd.FilletThroughPoint
{
  internal static class Entry
  {
    public static void Run() { FilletPtCommand.Run(); }
  }

  /// <summary>点击位置计算出的圆角结果。</summary>
  public class FilletPtResult
  {
    public bool Ok;
    public string Error;
    public Arc Arc;
    public Point3d Center;
    public double Radius;
    public Point3d T1, T2;
    public Line New1, New2;
    public Curve Kept1, Kept2;
    public string TrimError;
    public bool Keep1 = true, Keep2 = true;
  }
}
