/*
 * Finds open outlines among groups of touching curves. It takes preselected curves or prompts for
 * them, duplicates their geometry, and groups curves whose endpoints meet within tolerance using
 * union-find. Each group is then joined, and every open result is added as a new selected object.
 * The original curves are left as they are, and all additions share one undo record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace Acute.Cmd.FindOpenCurveIn91
{
    internal static class Entry
    {
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }

            var source = new List<SourceCurve>();
            var selected = doc.Objects.GetSelectedObjects(false, false)
                .Where(o => o != null && !o.IsDeleted && o.ObjectType == ObjectType.Curve)
                .ToList();

            if (selected.Count > 0)
            {
                foreach (var obj in selected)
                {
                    var curve = obj.Geometry as Curve;
                    // Geometry is duplicated so joining never works on the document's own curves.
                    if (curve != null) source.Add(new SourceCurve { Id = obj.Id, Curve = curve.DuplicateCurve() });
                }
            }
            else
            {
                var go = new GetObject();
                go.SetCommandPrompt("选择要分析的曲线");
                go.GeometryFilter = ObjectType.Curve;
                go.SubObjectSelect = false;
                go.GroupSelect = true;
                go.EnablePreSelect(true, true);
                go.GetMultiple(1, 0);
                // Cancelling, or choosing nothing, exits before any change is made.
                if (go.CommandResult() != Result.Success) return;
                foreach (var objRef in go.Objects())
                {
                    var curve = objRef.Curve();
                    if (curve != null) source.Add(new SourceCurve { Id = objRef.ObjectId, Curve = curve.DuplicateCurve() });
                }
            }

            if (source.Count == 0) { RhinoApp.WriteLine("没有找到有效曲线。"); return; }

            // The tolerance has a floor of 0.01, so a model tolerance of 0.001 becomes 0.01. It is
            // used for both grouping and joining.
            var tol = Math.Max(doc.ModelAbsoluteTolerance, 0.01);
            var clusters = BuildConnectedClusters(source, tol);
            if (clusters.Count == 0) { RhinoApp.WriteLine("没有识别到可分析的曲线簇。"); return; }

            var undo = doc.BeginUndoRecord("查找开放曲线");
            var clusterCount = 0;
            var openCount = 0;
            try
            {
                doc.Views.RedrawEnabled = false;
                // Clearing the selection first leaves only the newly added open curves selected.
                doc.Objects.UnselectAll();

                for (int i = 0; i < clusters.Count; i++)
                {
                    var cluster = clusters[i];
                    // Direction is not preserved, so curves may be reversed to join. One group can
                    // still give several results, for example three curves meeting at one point.
                    // Closed results are discarded.
                    var joined = Curve.JoinCurves(cluster.Select(x => x.Curve).ToArray(), tol, false);
                    if (joined == null || joined.Length == 0) continue;

                    var openCurves = joined.Where(x => x != null && !x.IsClosed).ToList();
                    if (openCurves.Count == 0) continue;

                    // Only groups that yield at least one open curve are counted, so the log
                    // numbers them consecutively.
                    clusterCount++;
                    for (int j = 0; j < openCurves.Count; j++)
                    {
                        var curve = openCurves[j];
                        var att = doc.CreateDefaultAttributes();
                        var id = doc.Objects.AddCurve(curve, att);
                        // An add that fails returns Guid.Empty and is neither selected nor
                        // counted.
                        if (id != Guid.Empty)
                        {
                            doc.Objects.Select(id);
                            openCount++;
                        }
                    }

                    RhinoApp.WriteLine("簇 " + clusterCount + "：原始曲线 " + cluster.Count + " 条，合并后找到开放曲线 " + openCurves.Count + " 条。");
                }
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
                if (undo != 0) doc.EndUndoRecord(undo);
            }

            doc.Views.Redraw();
            if (openCount == 0) { RhinoApp.WriteLine("没有找到开放曲线。"); return; }
            RhinoApp.WriteLine("完成：共选中 " + openCount + " 条开放曲线，来自 " + clusterCount + " 个簇。");
        }

        /// <summary>
        /// Every pair among the 2n endpoints is compared, so work grows with the square of the
        /// curve count. Endpoints from different curves within tol union those curves, and the
        /// grouping is transitive: if A's end touches B's start and B's end touches C, all three
        /// form one group. A curve whose own ends meet is not linked to itself, and an isolated
        /// curve forms a group of one.
        /// </summary>
        private static List<List<SourceCurve>> BuildConnectedClusters(List<SourceCurve> source, double tol)
        {
            var uf = new UnionFind(source.Count);
            var endpoints = new List<EndPointInfo>();

            for (int i = 0; i < source.Count; i++)
            {
                var curve = source[i].Curve;
                endpoints.Add(new EndPointInfo { CurveIndex = i, Point = curve.PointAtStart });
                endpoints.Add(new EndPointInfo { CurveIndex = i, Point = curve.PointAtEnd });
            }

            for (int i = 0; i < endpoints.Count; i++)
            {
                for (int j = i + 1; j < endpoints.Count; j++)
                {
                    if (endpoints[i].CurveIndex == endpoints[j].CurveIndex) continue;
                    if (endpoints[i].Point.DistanceTo(endpoints[j].Point) > tol) continue;
                    uf.Union(endpoints[i].CurveIndex, endpoints[j].CurveIndex);
                }
            }

            var groups = new Dictionary<int, List<SourceCurve>>();
            for (int i = 0; i < source.Count; i++)
            {
                var root = uf.Find(i);
                if (!groups.TryGetValue(root, out var list)) { list = new List<SourceCurve>(); groups[root] = list; }
                list.Add(source[i]);
            }
            return groups.Values.Where(x => x.Count > 0).ToList();
        }
    }

    public class SourceCurve
    {
        public Guid Id;
        public Curve Curve;
    }

    public class EndPointInfo
    {
        public int CurveIndex;
        public Point3d Point;
    }

    /// <summary>
    /// Each index starts as its own root. Find compresses paths recursively, and Union hangs b's
    /// root under a's without balancing, so chains stay deep until Find flattens them.
    /// </summary>
    public class UnionFind
    {
        private readonly int[] _parent;
        public UnionFind(int count)
        {
            _parent = new int[count];
            for (int i = 0; i < count; i++) _parent[i] = i;
        }
        public int Find(int x)
        {
            if (_parent[x] != x) _parent[x] = Find(_parent[x]);
            return _parent[x];
        }
        public void Union(int a, int b)
        {
            int ra = Find(a), rb = Find(b);
            if (ra != rb) _parent[rb] = ra;
        }
    }
}
