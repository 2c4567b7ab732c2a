/*
 * Offsets every picked curve by one typed distance in the active construction plane. Touching
 * pieces are joined first, so a broken-up outline offsets as one shape. Results are added as new
 * objects, and when the toggle is on the picked objects are deleted afterwards.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.pianyi
{
    static class Entry
    {
        public static void Run()
        {
            BatchOffsetScript.RunScript();
        }
    }

    public class BatchOffsetScript
    {
        public static void RunScript()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;

            // 1️⃣ 选择曲线（支持框选多个）
            GetObject go = new GetObject();
            go.SetCommandPrompt("选择要批量偏移的曲线");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            // At least one curve, with no upper limit.
            go.GetMultiple(1, 0);

            if (go.CommandResult() != Result.Success)
                return;

            // 2️⃣ 获取曲线列表
            List<Curve> crvs = new List<Curve>();
            foreach (ObjRef objRef in go.Objects())
                crvs.Add(objRef.Curve());

            // 如果这些线之前是一整个图形打散的，先尝试把它们“粘合”起来
            Curve[] joined = Curve.JoinCurves(crvs, doc.ModelAbsoluteTolerance);
            // When joining returns nothing, the unjoined curves are offset one by one.
            if (joined == null || joined.Length == 0) joined = crvs.ToArray();

            // 3️⃣ 输入偏移距离
            GetNumber gn = new GetNumber();
            gn.SetCommandPrompt("输入偏移距离 (正数向外，负数向内)");
            gn.SetDefaultNumber(2.0);

            // 添加选项开关（是否偏移后删除原线）
            OptionToggle delOpt = new OptionToggle(true, "否", "是");
            gn.AddOptionToggle("删除原线", ref delOpt);

            // 使用 do-while 循环，点击选项后重新获取输入
            GetResult res;
            // Clicking the toggle makes Get return Option instead of a number, so the prompt
            // repeats until a number or a cancel arrives.
            do
            {
                res = gn.Get();
            } while (res == GetResult.Option); // 如果是因为点击了 ON 开关导致的 Option 弹回，自动再次 Get()

            // 只接受得到数字的结果 (Number)
            if (res != GetResult.Number)
                return;

            double dist = gn.Number();

            // A zero distance ends the command without adding anything.
            if (Math.Abs(dist) < 1e-6)
                return;

            bool deleteOriginal = delOpt.CurrentValue;

            // 4️⃣ 使用当前视口构建平面
            Plane plane = doc.Views.ActiveView.ActiveViewport.ConstructionPlane();

            bool anyFailed = false;
            foreach (Curve crv in joined)
            {
                // 先判断曲线方向
                double actualDist = dist;
                // Clockwise closed curves get the sign flipped, so the typed sign means the same
                // side for both windings; open curves keep the distance as typed.
                if (crv.IsClosed)
                {
                    var orientation = crv.ClosedCurveOrientation(plane);
                    // 如果它是按顺时针排布的 (CW)，强行把传入的距离反转！
                    if (orientation == CurveOrientation.Clockwise)
                        actualDist = -dist;
                }

                // Offset may return several curves or none; a failed curve is reported and the
                // rest still go ahead.
                Curve[] offset = crv.Offset(
                    plane,
                    actualDist,
                    doc.ModelAbsoluteTolerance,
                    CurveOffsetCornerStyle.Sharp
                );

                if (offset != null && offset.Length > 0)
                {
                    foreach (Curve c in offset)
                        doc.Objects.AddCurve(c);
                }
                else
                {
                    RhinoApp.WriteLine("⚠️ 某条曲线偏移失败 (可能是向内偏移距离超过了图形自身宽度)。");
                    anyFailed = true;
                }
            }

            // 6️⃣ 如需删除原曲线
            if (deleteOriginal && !anyFailed)
            {
                // Deletes the picked objects, not the joined curves, which were never added to the
                // document.
                foreach (ObjRef objRef in go.Objects())
                    doc.Objects.Delete(objRef, true);
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine("✅ 批量偏移完成。");
        }
    }
}
