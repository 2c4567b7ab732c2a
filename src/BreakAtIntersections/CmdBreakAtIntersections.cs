/*
 * Breaks each selected curve wherever it meets another selected curve or itself, and replaces it
 * with the resulting segments in one undo step. Run collects pairwise and self-intersection
 * parameters for each curve. CleanParams sorts them and drops those near the curve's ends or near
 * the previous kept split. Each curve with at least one remaining parameter is split, its parts
 * are added with the original's attributes, and the original is deleted; curves with no split left
 * are untouched.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.BreakAtIntersections
{
    internal static class Entry
    {
        public static void Run()
        {
            Acute.Cmd.BreakAtIntersections.BreakAtIntersections.Run();
        }
    }
}

namespace Acute.Cmd.BreakAtIntersections
{
    public static class BreakAtIntersections
    {
        public static void Run()
        {
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null) return;

            double tol = doc.ModelAbsoluteTolerance;

            // 选择曲线（线框）
            GetObject go = new GetObject();
            go.SetCommandPrompt("选择要在交点打断的曲线（多选）");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            // At least two curves must be picked, with no upper limit.
            if (go.GetMultiple(2, 0) != Rhino.Input.GetResult.Object)
                return;

            int count = go.ObjectCount;

            // 收集曲线及其参照
            List<Rhino.DocObjects.ObjRef> objRefs = new List<Rhino.DocObjects.ObjRef>();
            List<Curve> curves = new List<Curve>();
            for (int i = 0; i < count; i++)
            {
                var oRef = go.Object(i);
                var c = oRef?.Curve();
                if (c != null)
                {
                    objRefs.Add(oRef);
                    // The work is done on duplicates, with objRefs[i] and curves[i] kept paired,
                    // so nothing in the document changes until the parts are added.
                    curves.Add(c.DuplicateCurve());
                }
            }

            if (curves.Count < 2)
            {
                RhinoApp.WriteLine("至少需要 2 条曲线。");
                return;
            }

            // 计算所有交点参数
            List<double>[] paramsList = new List<double>[curves.Count];
            for (int i = 0; i < curves.Count; i++)
            {
                paramsList[i] = new List<double>();
            }

            // Each unordered pair is intersected once, and the results are written to both curves'
            // lists.
            for (int i = 0; i < curves.Count; i++)
            {
                for (int j = i + 1; j < curves.Count; j++)
                {
                    var events = Intersection.CurveCurve(curves[i], curves[j], tol, tol);
                    if (events != null)
                    {
                        foreach (var ev in events)
                        {
                            // An overlap adds both ends of its interval on each curve, so the
                            // shared stretch becomes a segment of its own.
                            if (ev.IsOverlap)
                            {
                                paramsList[i].Add(ev.OverlapA.T0);
                                paramsList[i].Add(ev.OverlapA.T1);
                                paramsList[j].Add(ev.OverlapB.T0);
                                paramsList[j].Add(ev.OverlapB.T1);
                            }
                            else
                            {
                                paramsList[i].Add(ev.ParameterA);
                                paramsList[j].Add(ev.ParameterB);
                            }
                        }
                    }
                }
            }

            // 曲线自交参数也打断
            for (int i = 0; i < curves.Count; i++)
            {
                // A self-crossing yields two parameters on the same curve, and both become splits.
                var selfEvents = Intersection.CurveSelf(curves[i], tol);
                if (selfEvents != null)
                {
                    foreach (var ev in selfEvents)
                    {
                        paramsList[i].Add(ev.ParameterA);
                        paramsList[i].Add(ev.ParameterB);
                    }
                }
            }

            uint undo = doc.BeginUndoRecord("交点打断");
            int brokenCurveCount = 0;
            int totalPieces = 0;

            try
            {
                for (int i = 0; i < curves.Count; i++)
                {
                    // Near-duplicate and near-end parameters are filtered per curve, so a crossing
                    // that lies on a curve's endpoint adds no split.
                    var ts = CleanParams(curves[i], paramsList[i], tol);
                    if (ts.Count == 0) continue;

                    // Fewer than two parts means the split did nothing, so the original stays.
                    var parts = curves[i].Split(ts);
                    if (parts == null || parts.Length < 2) continue;

                    // 删除原曲线，添加新段
                    var attr = objRefs[i].Object()?.Attributes?.Duplicate();
                    foreach (var part in parts)
                    {
                        if (part == null) continue;
                        Guid newGuid = doc.Objects.AddCurve(part, attr);
                        if (newGuid != Guid.Empty) totalPieces++;
                    }
                    // The original is deleted after its parts are added; brokenCurveCount counts
                    // originals and totalPieces counts parts actually added.
                    doc.Objects.Delete(objRefs[i].ObjectId, true);
                    brokenCurveCount++;
                }
            }
            finally
            {
                // The undo record is closed and the view redrawn even if something throws.
                if (undo != 0) doc.EndUndoRecord(undo);
                doc.Views.Redraw();
            }

            RhinoApp.WriteLine($"交点打断：{brokenCurveCount} 条曲线打断成 {totalPieces} 段。");
        }

        private static List<double> CleanParams(Curve c, List<double> ts, double tol)
        {
            // Sorts the caller's list in place, so the filter walks the splits in curve order.
            ts.Sort();
            List<double> clean = new List<double>();
            Point3d start = c.PointAtStart;
            Point3d end = c.PointAtEnd;
            Point3d lastKept = Point3d.Unset;

            foreach (double t in ts)
            {
                Point3d pt = c.PointAt(t);
                // Distances are measured between points in model space, so with tol 0.01 two
                // parameters whose points lie 0.004 apart keep only the first, and any point
                // within tol of the start or end is dropped.
                if (pt.DistanceTo(start) <= tol) continue;
                if (pt.DistanceTo(end) <= tol) continue;
                if (lastKept != Point3d.Unset && pt.DistanceTo(lastKept) <= tol) continue;
                clean.Add(t);
                lastKept = pt;
            }
            return clean;
        }
    }
}
