/*
 * Runs Rhino's interactive dimension command through a script, finds the annotation it added by
 * comparing object ids with a snapshot taken before, and swaps it for a copy whose DimensionScale
 * grows with the measured length, in one undo record.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Acute.Cmd.SmartDim
{
    internal static class Entry
    {
        public static void Run()
        {
            // Scale is value / target clamped to [minScale, maxScale]; e.g. a 35-unit dimension gives
            // 5, clamped to 3, and 0.035 gives 0.005, raised to 0.01.
            var minScale = 0.01;
            var maxScale = 3.0;
            var target = 7.0;
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }

            // Ids present before the command, so new objects are found by difference.
            var before = new HashSet<Guid>();
            foreach (var item in doc.Objects) before.Add(item.Id);

            RhinoApp.WriteLine("启动增强标注：调用 Rhino 原生标注，完成后自动调整标注比例。");
            // The three pauses hand the dimension's inputs to the user; a false result ends here.
            var ok = RhinoApp.RunScript("_-Dim _Pause _Pause _Pause", false);
            if (!ok) { RhinoApp.WriteLine("原生标注命令未完成。"); return; }

            RhinoObject created = null;
            // If several new annotations appear, the last one enumerated is used.
            foreach (var item in doc.Objects)
                if (!before.Contains(item.Id) && item != null && item.ObjectType == Rhino.DocObjects.ObjectType.Annotation)
                    created = item;
            if (created == null) { RhinoApp.WriteLine("没有找到新创建的标注对象。"); return; }

            var geometry = created.Geometry as LinearDimension;
            if (geometry == null) { RhinoApp.WriteLine("新标注不是线性标注，未调整比例。"); return; }

            var value = geometry.NumericValue;
            if (value <= RhinoMath.ZeroTolerance) { RhinoApp.WriteLine("标注长度无效，未调整比例。"); return; }

            var scale = value / target;
            scale = Math.Max(minScale, Math.Min(maxScale, scale));

            var replacement = (geometry.Duplicate() as LinearDimension);
            if (replacement == null) { RhinoApp.WriteLine("复制标注失败。"); return; }
            replacement.DimensionScale = scale;
            var attributes = created.Attributes.Duplicate();
            var oldId = created.Id;

            // Deleting the original and adding the rescaled copy with the same attributes inside
            // one record lets a single undo restore the original.
            var undo = doc.BeginUndoRecord("增强标注调整比例");
            try
            {
                doc.Objects.Delete(oldId, true);
                doc.Objects.AddLinearDimension(replacement, attributes);
            }
            finally
            {
                if (undo != 0) doc.EndUndoRecord(undo);
            }
            doc.Views.Redraw();
            RhinoApp.WriteLine("标注已创建，比例已自动调整。");
        }
    }
}
