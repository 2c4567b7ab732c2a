/*
 * Enlarges selected closed outlines by a fixed amount in width, height or both and replaces the
 * originals. RunScript joins the picked curves and splits the results into closed and open. It
 * then asks for the amount and mode, and scales a copy of each closed curve about its box centre
 * along the active construction plane's axes. Finally it deletes every picked object and adds the
 * scaled closed curves, the closed curves it could not scale and the open leftovers back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input.Custom;

namespace Acute.Cmd.xiugaikuangao {
  static class Entry {
    public static void Run() {
      BatchResizeScript.RunScript();
    }
  }

  public class BatchResizeScript {
    public static void RunScript() {
      RhinoDoc doc = RhinoDoc.ActiveDoc;

      // 1. 自动合并模式：连续选建构线线条/任意开放线条/已经封闭的图形
      GetObject go = new GetObject();
      go.SetCommandPrompt("选择要合并并调整尺寸的曲线");
      go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
      go.GetMultiple(1, 0);

      if (go.CommandResult() != Rhino.Commands.Result.Success) return;

      List<Curve> selectedCurves = new List<Curve>();
      foreach (var objRef in go.Objects()) {
        selectedCurves.Add(objRef.Curve());
      }

      // Joining lets separate segments form one closed outline; if joining returns nothing, the
      // original curves are used unchanged.
      Curve[] joinedCurves = Curve.JoinCurves(selectedCurves, doc.ModelAbsoluteTolerance);

      if (joinedCurves == null || joinedCurves.Length == 0) {
        joinedCurves = selectedCurves.ToArray();
      }

      // 2. 区分封闭和非封闭曲线
      List<Curve> closedCurves = new List<Curve>();
      List<Curve> openCurves = new List<Curve>();

      foreach (var curve in joinedCurves) {
        if (curve.IsClosed) {
          closedCurves.Add(curve);
        } else {
          openCurves.Add(curve);
        }
      }

      if (closedCurves.Count == 0) {
        Rhino.RhinoApp.WriteLine("没有找到或生成任何封闭的曲线。");
        return;
      }

      // 3. 输入增加的数值与模式选择
      GetNumber gn = new GetNumber();
      gn.SetCommandPrompt("输入增加的数值");
      gn.SetDefaultNumber(10.0);
      string[] options = new string[] { "宽度", "高度", "宽高同时" };
      int currentOptionIndex = 0;
      gn.AddOptionList("模式", options, currentOptionIndex);

      // Choosing a mode option prompts again for the number; any other result, such as cancel,
      // ends the command before anything changes.
      while (true) {
        var res = gn.Get();
        if (res == Rhino.Input.GetResult.Option) {
          currentOptionIndex = gn.Option().CurrentListOptionIndex;
          continue;
        }
        if (res != Rhino.Input.GetResult.Number) return;
        break;
      }

      double addedValue = gn.Number();
      string modeString = options[currentOptionIndex];

      // 4. 执行变换 (仅改变纯封闭的曲线)
      List<Curve> newCurves = new List<Curve>();
      List<Curve> keptCurves = new List<Curve>();

      foreach (var curve in closedCurves) {
        Plane currentPlane = doc.Views.ActiveView.ActiveViewport.ConstructionPlane();
        BoundingBox bbox = curve.GetBoundingBox(currentPlane);

        // Width and height of the curve's box along the construction plane's X and Y axes; a curve
        // with no extent in either direction is kept unchanged.
        double width = bbox.Max.X - bbox.Min.X;
        double height = bbox.Max.Y - bbox.Min.Y;

        if (width < RhinoMath.ZeroTolerance || height < RhinoMath.ZeroTolerance) {
          keptCurves.Add(curve);
          continue;
        }

        double ratioX = 1.0;
        double ratioY = 1.0;

        if (modeString == "宽度" || modeString == "宽高同时") {
          // The factor makes the width grow by exactly the entered amount: a width of 100 plus 10
          // gives 110 / 100 = 1.1.
          ratioX = (width + addedValue) / width;
        }

        if (modeString == "高度" || modeString == "宽高同时") {
          ratioY = (height + addedValue) / height;
        }

        // 提取曲线的本地边界框中心点(工作平面坐标), 换回世界坐标作为变换锚点
        Point3d centerPt = currentPlane.PointAt(bbox.Center.X, bbox.Center.Y, bbox.Center.Z);
        Plane scalePlane = currentPlane;
        scalePlane.Origin = centerPt;

        // Non-uniform scale along the plane's axes with Z kept at 1, anchored at the box centre so
        // the outline grows equally on both sides.
        Transform scaleTransform = Transform.Scale(scalePlane, ratioX, ratioY, 1.0);

        Curve duplicatedCurve = curve.DuplicateCurve();
        duplicatedCurve.Transform(scaleTransform);

        // 保存变换后的曲线到新列表
        newCurves.Add(duplicatedCurve);
      }

      // 5. 覆盖原图形，删除参与过数值增加的源图形
      foreach (var objRef in go.Objects()) {
        doc.Objects.Delete(objRef, true);
      }

      // 添加修改后的新封闭曲线
      foreach (var crv in newCurves.Concat(keptCurves)) {
        doc.Objects.AddCurve(crv);
      }

      // 保留剩余的未封闭/未合并曲线
      foreach (var crv in openCurves) {
        doc.Objects.AddCurve(crv);
      }

      doc.Views.Redraw();
      Rhino.RhinoApp.WriteLine(string.Format("处理完成：调整了 {0} 个闭合图形，保留了 {1} 个未闭合图形。", newCurves.Count, openCurves.Count));
    }
  }
}
