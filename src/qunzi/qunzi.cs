/*
 * Groups selected curves that are near each other. Curves count as neighbours when their closest
 * points are within a distance the user enters. Neighbourhood is chained breadth-first, so if A is
 * near B and B is near C, all three join one cluster even when A and C are far apart. Only
 * clusters with two or more curves become document groups.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;

namespace Acute.Cmd.qunzi
{
    /// <summary>
    /// Forwards to qunzi.Run.
    /// </summary>
    internal static class Entry
    {
        public static void Run()
        {
            qunzi.Run();
        }
    }
    public static class qunzi
    {
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            GetObject go = new GetObject();
            go.SetCommandPrompt("选择要编组的曲线");
            go.GeometryFilter = ObjectType.Curve;
            go.EnablePreSelect(true, true);//先选中物体进来
            go.SubObjectSelect = false;//不可细化选取
            if (go.GetMultiple(1, 0) != GetResult.Object)
                return;

            int count = go.ObjectCount;
            var curvesArray = new Curve[count];
            var curveIds = new Guid[count];
            for (int i = 0; i < count; i++)
            {
                curvesArray[i] = go.Object(i).Curve();
                curveIds[i] = go.Object(i).ObjectId;
            }

            var getNum = new GetNumber();
            getNum.SetCommandPrompt("输入判定相邻的距离阈值");
            getNum.SetDefaultNumber(doc.ModelAbsoluteTolerance);
            // The false flag lets zero through, and a threshold of zero joins only curves whose
            // closest points coincide.
            getNum.SetLowerLimit(0, false);
            if (getNum.Get() != GetResult.Number)
                return;
            double gapTolerance = getNum.Number();

            // Index slots whose curve is null never enter the pool, so they are never clustered.
            var remaining = new HashSet<int>();
            for (int i = 0; i < count; i++)
            {
                if (curvesArray[i] != null) remaining.Add(i);
            }

            List<List<int>> clusters = new List<List<int>>();

            // 3. 遍历处理：从一根线出发，向周围蔓延找到整个簇
            while (remaining.Count > 0)
            {
                // Takes whichever index the HashSet yields first as the seed of a new cluster.
                int seed = -1;
                foreach (int idx in remaining)
                {
                    seed = idx;
                    break;
                }
                remaining.Remove(seed);

                // 当前正在处理的簇，加入种子线
                List<int> currentCluster = new List<int> { seed };
                Queue<int> toProcess = new Queue<int>();
                toProcess.Enqueue(seed);

                while (toProcess.Count > 0)
                {
                    int currIdx = toProcess.Dequeue();
                    var currentCrv = curvesArray[currIdx];

                    // Neighbours are collected first and removed afterwards, because removing from
                    // the HashSet while enumerating it throws.
                    var nearbyIndices = new List<int>();

                    // 在剩余池中寻找与当前线近距相交的线
                    foreach (int otherIdx in remaining)
                    {
                        var otherCrv = curvesArray[otherIdx];

                        // 计算最近距离。因为你只需要传递群组，不需要精确锚点，所以使用简单的最近点 API
                        if (currentCrv.ClosestPoints(otherCrv, out Point3d pt1, out Point3d pt2))
                        {
                            if (pt1.DistanceTo(pt2) <= gapTolerance)
                            {
                                nearbyIndices.Add(otherIdx);
                            }
                        }
                    }

                    // 收编邻居：从剩余池移除，加入当前簇，压入队列
                    foreach (int nbIdx in nearbyIndices)
                    {
                        remaining.Remove(nbIdx);
                        currentCluster.Add(nbIdx);
                        toProcess.Enqueue(nbIdx); // 立即把邻居压入队列，进行下一轮链式蔓延
                    }
                }

                // 当前簇全部蔓延完毕
                clusters.Add(currentCluster);
            }

            int groupedCount = 0;

            // 4. 物理实装编组
            foreach (var cluster in clusters)
            {
                // Single-curve clusters are counted in the total but get no group.
                if (cluster.Count > 1)
                {
                    // 创建一个空群组，并获取其索引
                    int groupIndex = doc.Groups.Add();

                    var idsToGroup = new List<Guid>();
                    foreach (int idx in cluster)
                        idsToGroup.Add(curveIds[idx]);

                    // 将这批 ID 分配给该索引的群组
                    doc.Groups.AddToGroup(groupIndex, idsToGroup);
                    groupedCount++;
                }
            }


            doc.Views.Redraw();
            RhinoApp.WriteLine($"处理完成！识别出 {clusters.Count} 个独立簇，成功创建 {groupedCount} 个群组。");
        }
    }
}
