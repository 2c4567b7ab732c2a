/*
 * Projects every selected curve onto the world XY plane and replaces the original with the
 * flattened copy under the same object id. Only those curves are left selected. The user then
 * picks a path in a save dialog, and the curves are exported by running Rhino's scripted -Export
 * command, which acts on the current selection.
 */
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.UI;

namespace Acute.Cmd.daochudxf
{
    internal static class Entry
    {
        public static void Run()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;

            // Only objects whose type is Curve are kept; any other selected objects are ignored
            // and end up deselected.
            var selectedCurves = doc.Objects.GetSelectedObjects(false, false)
                                    .Where(o => o.ObjectType == ObjectType.Curve)
                                    .ToList();

            if (selectedCurves.Count == 0)
            {
                RhinoApp.WriteLine("未找到选中的曲线，请先在Rhino中选中要导出的线。");
                return;
            }

            // 创建平面投影矩阵（投影到 XY 平面）
            var projection = Transform.PlanarProjection(Plane.WorldXY);

            // 取消之前的选择，仅选中导出的对象，方便后续 -Export 默认识别
            doc.Objects.UnselectAll();

            int count = 0;
            foreach (var obj in selectedCurves)
            {
                if (obj.Geometry is Curve crv)
                {
                    // The projection is applied to a copy. Replace then puts the copy in the
                    // document under the original id, which is why Select on that same id works on
                    // the next line.
                    var newCrv = crv.DuplicateCurve();
                    // 将曲线的 Z 轴坐标强制抹平
                    newCrv.Transform(projection);
                    
                    // 替换掉场景中的原线段
                    doc.Objects.Replace(obj.Id, newCrv);
                    doc.Objects.Select(obj.Id); // 重新选中替换后的对象
                    count++;
                }
            }
            
            doc.Views.Redraw();

            // 弹出系统保存窗口选择路径
            SaveFileDialog dlg = new SaveFileDialog
            {
                Title = "选择导出DXF的保存位置",
                Filter = "DXF Files (*.dxf)|*.dxf",
                DefaultExt = "dxf",
                FileName = "OutputCurves.dxf"
            };

            // The flattening has already been applied at this point. Cancelling the dialog skips
            // only the export and leaves the projected curves in the document.
            if (dlg.ShowSaveDialog())
            {
                // The chosen path is placed in quotes inside the script string, so a path
                // containing spaces stays a single argument.
                string filePath = dlg.FileName;
                // 执行 Rhino 的 Export 命令导出 DXF (静默执行避免弹窗打断，Enter为确认格式，再Enter确认默认参数)
                RhinoApp.RunScript($"_-Export \"{filePath}\" _Enter _Enter", false);
                RhinoApp.WriteLine($"成功将 {count} 条线拍平到XY面，并已导出至: {filePath}");
            }
            else
            {
                RhinoApp.WriteLine("已取消导出。");
            }
        }
    }
}
