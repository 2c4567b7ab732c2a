// 合并为直线：选中的曲线端点钉合成一条真直线（放在第一条曲线的图层上），原曲线删除。
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.bianzhi
{
    /// <summary>菜单/快捷键入口。</summary>
    static class Entry
    {
        /// <summary>
        /// Forwards to bianzhi.Run.
        /// </summary>
        public static void Run() { bianzhi.Run(); }
    }

    public static class bianzhi
    {
        public static void Run()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            var go = new GetObject();
            go.SetCommandPrompt("选择要合并的曲线");
            go.GeometryFilter = ObjectType.Curve;
            // Curves selected before the command are accepted as the selection.
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            // At least one curve is required, with no upper limit.
            if (go.GetMultiple(1, 0) != GetResult.Object) return;

            // The new line goes on the layer of the first selected curve whose object resolves; -1
            // means none was found.
            int layer = -1;
            var pts = new List<Point3d>();
            var ids = new List<Guid>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                ObjRef oref = go.Object(i);
                Curve c = oref.Curve();
                if (c == null) continue;
                if (layer < 0)
                {
                    RhinoObject obj = oref.Object();
                    if (obj != null) layer = obj.Attributes.LayerIndex;
                }
                // Only endpoints are kept, so a curve's interior shape is ignored; an arc
                // contributes just its chord ends.
                pts.Add(c.PointAtStart);
                pts.Add(c.PointAtEnd);
                ids.Add(oref.ObjectId);
            }
            if (pts.Count < 2) return;

            // 端点列表里距离最远的一对，就是合并后整条线的两端。
            Point3d a = pts[0], b = pts[1];
            // Checks every pair of endpoints. For segments (0,0)-(5,0) and (5,0)-(12,0) the
            // farthest pair is (0,0) and (12,0), giving a line of length 12.
            double best = 0.0;
            for (int i = 0; i < pts.Count; i++)
                for (int j = i + 1; j < pts.Count; j++)
                {
                    double d = pts[i].DistanceTo(pts[j]);
                    if (d > best) { best = d; a = pts[i]; b = pts[j]; }
                }
            // When all endpoints coincide, e.g. a single closed curve, nothing is added or
            // deleted.
            if (best <= RhinoMath.ZeroTolerance) return;

            uint rec = doc.BeginUndoRecord("编织(合并为直线)");
            try
            {
                var attr = new ObjectAttributes();
                // Without a found layer the line gets default attributes.
                if (layer >= 0) attr.LayerIndex = layer;
                Guid line = doc.Objects.AddLine(a, b, attr);
                foreach (Guid id in ids)
                    doc.Objects.Delete(id, true);
                if (line != Guid.Empty)
                {
                    doc.Objects.UnselectAll();
                    doc.Objects.Select(line);
                }
            }
            finally
            {
                // EndUndoRecord runs only when BeginUndoRecord returned a nonzero record id; the
                // view is redrawn either way.
                if (rec != 0) doc.EndUndoRecord(rec);
                doc.Views.Redraw();
            }
        }
    }
}
