/*
 * Joins curve ends with straight lines in one of two modes, remembered in a small text file. Run
 * gathers curves and offers the mode while picking and again for preselected curves. Pairwise mode
 * greedily links each remaining endpoint to its nearest other endpoint. Seal groups curves whose
 * ends touch and draws one closing line across each chain's two loose ends. Each mode adds its
 * lines inside one undo record and then redraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Acute.Cmd._AcuteIni;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.ConnectClosestPoints
{
    public static class ConnectClosestPoints
    {
        private static string CfgPath
        {
            get { return AcuteIni.PathOf("RhinoConnectClosestPointsConfig.txt"); }
        }

        /// <summary>
        /// Returns 1 only when the file exists and its trimmed text parses as 1; a missing,
        /// unreadable or other value gives 0, the pairwise mode.
        /// </summary>
        private static int LoadMode()
        {
            try
            {
                int v;
                if (System.IO.File.Exists(CfgPath)
                    && int.TryParse(System.IO.File.ReadAllText(CfgPath).Trim(), out v)
                    && v == 1)
                    return 1;
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Write failures are ignored, so the next run reads whatever the file held before.
        /// </summary>
        private static void SaveMode(int m)
        {
            try
            {
                System.IO.File.WriteAllText(CfgPath, m.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Index 0 is pairwise and index 1 is seal, matching the integer mode used throughout.
        /// </summary>
        private static readonly Rhino.UI.LocalizeStringPair[] ModeNames = new[]
        {
            new Rhino.UI.LocalizeStringPair("Pairwise", "两两相连"),
            new Rhino.UI.LocalizeStringPair("Seal", "封口"),
        };

        private static readonly Rhino.UI.LocalizeStringPair ModeLabel = new Rhino.UI.LocalizeStringPair("Mode", "模式");

        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
                return;

            int mode = LoadMode();

            var go = new GetObject();
            go.SetCommandPrompt("选择线段进行最近点配对连接");
            go.GeometryFilter = ObjectType.Curve;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            // Both settings keep preselected curves selected while the prompt repeats.
            go.EnableClearObjectsOnEntry(false);
            go.DeselectAllBeforePostSelect = false;

            GetResult gr;
            // Options are rebuilt each pass so the list shows the current mode; picking one saves
            // it and asks again, and any other result leaves the loop.
            while (true)
            {
                go.ClearCommandOptions();
                var modeIndex = go.AddOptionList(ModeLabel, ModeNames, mode);
                // At least one curve, with no upper limit.
                gr = go.GetMultiple(1, 0);
                if (gr == GetResult.Option)
                {
                    if (go.OptionIndex() == modeIndex)
                    {
                        mode = go.Option()!.CurrentListOptionIndex == 1 ? 1 : 0;
                        SaveMode(mode);
                    }

                    continue;
                }

                break;
            }

            if (gr != GetResult.Object)
                return;

            // Enter (Nothing) runs the current mode, while cancel or any other result ends the
            // command with no changes.
            if (go.ObjectsWerePreselected)
            {
                // 预选完成后进入可点击「两两相连」的选项提示：回车执行当前模式，
                // 点开选项则可改模式，执行后下次默认即为选中模式。
                var go2 = new GetOption();
                go2.AcceptNothing(true);
                while (true)
                {
                    go2.ClearCommandOptions();
                    go2.SetCommandPrompt(string.Format("已选 {0} 条线，回车按「{1}」执行", go.ObjectCount, ModeNames[mode].Local));
                    var modeIndex = go2.AddOptionList(ModeLabel, ModeNames, mode);
                    var gr2 = go2.Get();
                    if (gr2 == GetResult.Option)
                    {
                        if (go2.OptionIndex() == modeIndex)
                        {
                            mode = go2.Option()!.CurrentListOptionIndex == 1 ? 1 : 0;
                            SaveMode(mode);
                        }

                        continue;
                    }

                    if (gr2 != GetResult.Nothing)
                        return;

                    break;
                }
            }

            var curves = new List<Curve>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                var c = go.Object(i).Curve();
                if (c is not null)
                    curves.Add(c);
            }

            if (mode == 1)
            {
                Seal(doc, curves);
                return;
            }

            // Every curve adds both its ends, so the list length is always even and each pass
            // below removes two points.
            var endpoints = new List<Point3d>();
            var owners = new List<int>();
            foreach (var c in curves)
            {
                endpoints.Add(c.PointAtStart); owners.Add(owners.Count / 2);
                endpoints.Add(c.PointAtEnd); owners.Add(owners.Count / 2);
            }

            if (endpoints.Count < 2)
                return;

            uint undo = doc.BeginUndoRecord("连接最近点");
            try
            {
                // Each pass takes the first remaining point and links it to its nearest remaining
                // end of another curve, with ties going to the earliest; a curve's own two ends
                // pair only where they coincide (a closed curve), which draws nothing. E.g. ends
                // (0,0),(5,0) and (6,0),(20,0): (0,0) takes (6,0), then (5,0) takes (20,0); a
                // lone line gets nothing.
                while (endpoints.Count > 1)
                {
                    var a = endpoints[0]; int owner = owners[0];
                    endpoints.RemoveAt(0); owners.RemoveAt(0);

                    int closestIndex = -1;
                    double closestDist = double.MaxValue;
                    for (int j = 0; j < endpoints.Count; j++)
                    {
                        double d = a.DistanceTo(endpoints[j]);
                        if (owners[j] == owner && d > RhinoMath.ZeroTolerance) continue;
                        if (d < closestDist)
                        {
                            closestDist = d;
                            closestIndex = j;
                        }
                    }

                    if (closestIndex < 0)
                        continue;

                    var b = endpoints[closestIndex];
                    endpoints.RemoveAt(closestIndex); owners.RemoveAt(closestIndex);

                    // Coincident ends are still consumed as a pair but get no zero-length line.
                    if (a.DistanceTo(b) > RhinoMath.ZeroTolerance)
                        doc.Objects.AddLine(a, b);
                }
            }
            finally
            {
                if (undo != 0)
                    doc.EndUndoRecord(undo);
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// 封口模式：闭合曲线不参与；敞口曲线的端点在容差内重合即视为相连。
        /// 每组相连的曲线若恰好剩下两个敞口端点，就在两者之间补一条直线封口
        /// （整组曲线都落在这条直线上时跳过）；剩余端点数不为 2 的组视为分叉或多口，不处理。
        /// </summary>
        private static void Seal(RhinoDoc doc, List<Curve> curves)
        {
            // The tolerance never drops below 0.001, even when the model tolerance is smaller.
            double tol = Math.Max(doc.ModelAbsoluteTolerance, 0.001);
            var uf = new UnionFind(curves.Count);

            var ends = new List<Point3d>();
            var owner = new List<int>();
            // Closed curves add no ends, so they never join any group.
            for (int c = 0; c < curves.Count; c++)
            {
                if (curves[c].IsClosed) continue;
                ends.Add(curves[c].PointAtStart); owner.Add(c);
                ends.Add(curves[c].PointAtEnd); owner.Add(c);
            }

            var taken = new bool[ends.Count];
            // Each end matches at most once, with the first unmatched end of another curve within
            // tol, and the two owning curves are merged. E.g. A (0,0)-(10,0) and B (10,0)-(10,10):
            // A's end meets B's start, leaving (0,0) and (10,10) loose in one group.
            for (int a = 0; a < ends.Count; a++)
            {
                if (taken[a]) continue;
                for (int b = a + 1; b < ends.Count; b++)
                {
                    if (taken[b] || owner[a] == owner[b]) continue;
                    if (ends[a].DistanceTo(ends[b]) > tol) continue;
                    taken[a] = taken[b] = true;
                    int ra = uf.Find(owner[a]);
                    int rb = uf.Find(owner[b]);
                    if (ra != rb)
                        uf.Union(ra, rb);
                    break;
                }
            }

            // Only unmatched ends are grouped, keyed by their curve's root, so a chain whose ends
            // all meet forms no group and is neither sealed nor counted.
            var groups = new Dictionary<int, List<int>>();
            for (int i = 0; i < ends.Count; i++)
            {
                if (taken[i]) continue;
                int root = uf.Find(owner[i]);
                if (!groups.TryGetValue(root, out var members))
                    groups[root] = members = new List<int>();
                members.Add(i);
            }

            var sealedCnt = 0;
            var chainSkipped = 0;
            var ambiguous = 0;

            var undo = doc.BeginUndoRecord("封口");
            try
            {
                foreach (var group in groups)
                {
                    var members = group.Value;
                    // One loose end, or three or more as at a branch, counts as ambiguous.
                    if (members.Count != 2)
                    {
                        ambiguous++;
                        continue;
                    }

                    var p0 = ends[members[0]];
                    var p1 = ends[members[1]];
                    // Both loose ends lying within tol, as when one open curve's two ends nearly
                    // meet, adds no line.
                    if (p0.DistanceTo(p1) <= tol)
                        continue;
                    // E.g. A (0,0)-(5,0) and B (5,0)-(10,0) leave loose ends (0,0) and (10,0), and
                    // every sample lies on that line, so nothing is drawn over them.
                    if (ChainIsLinear(curves, group.Key, uf.Find, p0, p1, tol))
                    {
                        chainSkipped++;
                        continue;
                    }
                    if (doc.Objects.AddLine(p0, p1) != Guid.Empty)
                    {
                        sealedCnt++;
                    }
                }
            }
            finally
            {
                if (undo != 0)
                    doc.EndUndoRecord(undo);
                doc.Views.Redraw();
            }

            RhinoApp.WriteLine(string.Format("封口完成：{0} 处已封口", sealedCnt)
                + (chainSkipped > 0 ? string.Format("，{0} 条直线不封", chainSkipped) : "")
                + (ambiguous > 0 ? string.Format("，{0} 组有分叉或多个口，未处理", ambiguous) : ""));
        }

        /// <summary>
        /// 判断该组每条曲线的采样点是否都在两端点所在直线（无限延长）的容差范围内。
        /// </summary>
        private static bool ChainIsLinear(List<Curve> curves, int root, Func<int, int> rootOf, Point3d p0, Point3d p1, double tol)
        {
            // Each curve in the group is sampled at nine normalised parameters, 0, 1/8, ..., 1,
            // against the unbounded line through p0 and p1; a single sample beyond tol returns
            // false.
            var line = new Line(p0, p1);
            const int samples = 8;

            for (int i = 0; i < curves.Count; i++)
            {
                if (rootOf(i) != root)
                    continue;

                var c = curves[i];
                for (int s = 0; s <= samples; s++)
                {
                    if (line.DistanceTo(c.PointAt(c.Domain.ParameterAt(s / (double)samples)), false) > tol)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Disjoint set over curve indices. Find halves the path as it walks, and Union expects
        /// both arguments to be roots already, which Seal ensures by calling Find first.
        /// </summary>
        private sealed class UnionFind
        {
            private readonly int[] _parent;

            internal UnionFind(int n)
            {
                _parent = new int[n];
                for (int i = 0; i < n; i++) _parent[i] = i;
            }

            internal int Find(int x)
            {
                while (_parent[x] != x) { _parent[x] = _parent[_parent[x]]; x = _parent[x]; }
                return x;
            }

            internal void Union(int rootFrom, int rootTo)
            {
                _parent[rootFrom] = rootTo;
            }
        }
    }
}
