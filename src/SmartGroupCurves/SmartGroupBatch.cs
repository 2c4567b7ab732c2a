/*
 * Groups each closed outline with the selected curves that lie inside it. It records each picked
 * curve's bounding box and, for closed curves, their area, then walks the closed curves from
 * largest area to smallest. Each outline collects every ungrouped curve whose box fits its
 * slightly inflated box and whose start, middle and end points fall inside or on it in the world
 * XY plane. An outline that gathers at least one other curve becomes a new group, and its members
 * are marked as used. The grouped curves end up selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.SmartGroupCurves
{
    internal static class Entry
    {
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;

            // 允许用户框选所有需要处理的图形
            var go = new GetObject();
            go.SetCommandPrompt("请框选要批量智能打组的所有线段 (脚本会自动识别每个零件的外框并打组)");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.GetMultiple(1, 0);
            // Cancel or any other non-success result ends the command with no change.
            if (go.CommandResult() != Rhino.Commands.Result.Success) return;

            RhinoApp.WriteLine("正在分析几何图形与包含关系，请稍候...");

            // curveList holds every curve, open or closed, as a candidate member; closedCurveList
            // holds only the closed ones, as candidate outlines.
            var curveList = new List<CurveData>();
            var closedCurveList = new List<CurveData>();

            foreach (var objRef in go.Objects())
            {
                var crv = objRef.Curve();
                if (crv == null) continue;

                // Passing true asks for an accurate bounding box, so the containment pre-check is
                // not loosened by a rough estimate.
                var data = new CurveData
                {
                    Id = objRef.ObjectId,
                    Crv = crv,
                    BBox = crv.GetBoundingBox(true),
                    IsClosed = crv.IsClosed
                };

                if (data.IsClosed)
                {
                    // 闭合曲线计算面积，用于排序
                    var amp = AreaMassProperties.Compute(crv);
                    // Area falls back to 0 when it cannot be computed, which sorts the curve last
                    // and makes the threshold check below skip it as an outline.
                    data.Area = (amp != null) ? amp.Area : 0;
                    closedCurveList.Add(data);
                }
                curveList.Add(data);
            }

            // 1. 按面积从大到小排序，确保大件优先识别，避免出现错位吸附
            closedCurveList = closedCurveList.OrderByDescending(x => x.Area).ToList();

            int creatGroupCount = 0;
            // Shared across all outlines: once a curve joins a group, no later, smaller outline
            // can use it as an outline or a member. For example, a 100x50 panel holding a 20x20
            // square with a circle inside takes both, so the square never forms its own group.
            var groupedIds = new HashSet<System.Guid>();

            // 2. 遍历每个闭合图形作为“外框”
            foreach (var outerRect in closedCurveList)
            {
                // 如果这个线已经被打过组，跳过
                if (groupedIds.Contains(outerRect.Id)) continue;
                // Outlines whose area is at or below this tiny threshold are skipped.
                if (outerRect.Area <= RhinoMath.ZeroTolerance) continue; // 防呆阈值，跳过面积几乎为零的外框

                var groupMemberIds = new List<System.Guid>();
                groupMemberIds.Add(outerRect.Id); // 加入外框本身

                // 为了显示体贴的容差，将外框 BoundingBox 膨胀 0.01
                // (有的时候 Contains 在临界点会失败，因此给包容框增加一层保险)
                var expandedBBox = outerRect.BBox;
                // Inflate grows the box by 0.01 on every side, so a curve touching the outline's
                // edge still passes the corner test.
                expandedBBox.Inflate(0.01);

                // 3. 在所有 curveList 中寻找内部的图形
                foreach (var inner in curveList)
                {
                    // The outline is already the first member, so it is not tested against itself.
                    if (inner.Id == outerRect.Id) continue;
                    if (groupedIds.Contains(inner.Id)) continue;

                    // 包围盒快速排查
                    if (expandedBBox.Contains(inner.BBox.Min) && expandedBBox.Contains(inner.BBox.Max))
                    {
                        // 几何求交判定
                        var startP = inner.Crv.PointAtStart;
                        // Containment is judged from three sample points only: the start, the
                        // point at half the arc length, and the end.
                        var midP = inner.Crv.PointAtNormalizedLength(0.5);
                        var endP = inner.Crv.PointAtEnd;

                        // 容差 0.01，抵御几乎完全重合的长方形（其坐标可能互相差极小）
                        double tolerance = 0.01;

                        // Each point is tested against the outline in the world XY plane; a point
                        // within 0.01 of the outline reports Coincident.
                        var startIn = outerRect.Crv.Contains(startP, Plane.WorldXY, tolerance);
                        var midIn = outerRect.Crv.Contains(midP, Plane.WorldXY, tolerance);
                        var endIn = outerRect.Crv.Contains(endP, Plane.WorldXY, tolerance);

                        // 判定边界：起点、中点、终点都落在内部或者边上（允许内包、交界或者共线重合）
                        bool isContained =
                            (startIn == PointContainment.Inside || startIn == PointContainment.Coincident) &&
                            (midIn == PointContainment.Inside || midIn == PointContainment.Coincident) &&
                            (endIn == PointContainment.Inside || endIn == PointContainment.Coincident);

                        if (isContained)
                        {
                            groupMemberIds.Add(inner.Id);
                        }
                    }
                }

                // 4. 如果这框线下面包含了至少1根以上的线（要求大于1根，因为只有它本身不成群组），将其加入 RhinoGroup 中
                if (groupMemberIds.Count > 1)
                {
                    // Groups.Add returns the new group's index. Each member gets a copy of its
                    // attributes with that index added, and ModifyAttributes writes it back, so
                    // groups the curve already belonged to are kept.
                    int newRhinoGroupIndex = doc.Groups.Add();
                    foreach (var id in groupMemberIds)
                    {
                        // An id whose object is no longer found is skipped here but is still
                        // recorded as grouped below.
                        var hit = doc.Objects.FindId(id);
                        if (hit != null)
                        {
                            var att = hit.Attributes.Duplicate();
                            att.AddToGroup(newRhinoGroupIndex);
                            doc.Objects.ModifyAttributes(id, att, true);
                        }
                    }

                    // 登记已用掉的曲线，避免重复识别（母子框结构）
                    groupedIds.UnionWith(groupMemberIds);
                    // Counts only groups actually created, which is the number reported at the
                    // end.
                    creatGroupCount++;
                }
            }

            // Leaves only the newly grouped curves selected; every other curve ends up unselected.
            doc.Objects.UnselectAll();
            foreach (var id in groupedIds) doc.Objects.Select(id);
            doc.Views.Redraw();

            RhinoApp.WriteLine($"✅ 批量智能打组完成！共识别并生成了 {creatGroupCount} 个独立零件群组。");
        }
    }

    /// <summary>
    /// Per-curve record built once during selection, so boxes and areas are not recomputed in the
    /// nested loop; Area stays 0 for open curves.
    /// </summary>
    public class CurveData
    {
        public System.Guid Id;
        public Curve Crv;
        public BoundingBox BBox;
        public double Area;
        public bool IsClosed;
    }
}
