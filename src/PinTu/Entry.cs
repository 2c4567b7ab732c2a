/*
 * Builds irregular jigsaw cut lines inside a picked closed outline and adds them, with a copy of
 * the outline, as one selected group. A length unit comes from the outline area and the target
 * piece count. Spaced seed points are scattered inside and crowded ones nudged apart. Nearby seeds
 * are linked by degree-limited edges, and each edge becomes a wavy curve with a knob. Each curve
 * is cut at the outline and only pieces lying mostly inside are kept; one unseeded Random drives
 * every choice, so each run differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.PinTu
{
    static class Entry
    {
        public static void Run()
        {
            // Squared distance in the XY plane, ignoring Z, used to rank neighbour candidates
            // without square roots.
            Func<Point3d, Point3d, double> Dist2 = (a, b) =>
            {
                double dx = a.X - b.X;
                double dy = a.Y - b.Y;
                return dx * dx + dy * dy;
            };
            var doc = RhinoDoc.ActiveDoc;
            var selection = new GetObject();
            selection.SetCommandPrompt("请选择一个闭合曲线作为拼图外框");
            selection.GeometryFilter = ObjectType.Curve;
            selection.Get();

            if (selection.CommandResult() != Result.Success)
            {
                return;
            }

            // Only the first picked object is used, and an open curve ends the command before the
            // number prompts.
            var outerBoundary = selection.Object(0).Curve();
            if (!outerBoundary.IsClosed)
            {
                RhinoApp.WriteLine("错误：拼图外框必须是闭合曲线！");
                return;
            }

            var blockCount = new GetNumber();
            blockCount.SetCommandPrompt("请输入拼图密度/目标块数，建议 80~130");
            blockCount.SetDefaultNumber(105);
            blockCount.SetLowerLimit(20, false);
            blockCount.Get();

            if (blockCount.CommandResult() != Result.Success)
            {
                return;
            }

            var chaosInput = new GetNumber();
            chaosInput.SetCommandPrompt("自然随机度，建议 0.75~1.0");
            chaosInput.SetDefaultNumber(0.9);
            chaosInput.SetLowerLimit(0.0, true);
            chaosInput.SetUpperLimit(1.0, true);
            chaosInput.Get();

            if (chaosInput.CommandResult() != Result.Success)
            {
                return;
            }

            double chaos = chaosInput.Number();
            var areaProps = AreaMassProperties.Compute(outerBoundary);
            // If area properties cannot be computed, an area of 10000 is assumed.
            double area = areaProps != null ? areaProps.Area : 10000.0;
            // One unit is the side of a square holding the outline area divided by the piece
            // count: an area of 10000 and 100 pieces gives 10, and every threshold below is a
            // multiple of it.
            double unit = Math.Sqrt(area / blockCount.Number());
            double tol = doc.ModelAbsoluteTolerance > 0 ? doc.ModelAbsoluteTolerance : 0.01;
            var box = outerBoundary.GetBoundingBox(true);
            var rnd = new Random();

            // -------- 基础工具 ----------
            Func<Point3d, bool> Inside = p =>
                outerBoundary.Contains(p, Plane.WorldXY, tol) == PointContainment.Inside;

            // Rejection sampling in the bounding box at Z = 0; after 5000 misses it returns the
            // box centre, which is not tested against the outline.
            Func<Point3d> RandomPointInBoundary = () =>
            {
                for (int attempt = 0; attempt < 5000; attempt++)
                {
                    double x = box.Min.X + rnd.NextDouble() * (box.Max.X - box.Min.X);
                    double y = box.Min.Y + rnd.NextDouble() * (box.Max.Y - box.Min.Y);
                    var p = new Point3d(x, y, 0.0);
                    if (Inside(p))
                    {
                        return p;
                    }
                }

                return box.Center;
            };

            Func<Point3d, Point3d, Curve> MakeSoftJigsawEdge = (a, b) =>
            {
                var axis = b - a;
                double len = axis.Length;
                // Pairs shorter than 0.35 unit get no curve, and the caller skips the null.
                if (len < unit * 0.35)
                {
                    return null;
                }

                axis.Unitize();
                // The normal is the axis turned 90 degrees in the XY plane, giving the side the
                // knob bulges toward; dir picks that side at random.
                var normal = new Vector3d(-axis.Y, axis.X, 0.0);

                // 不用固定凸包，不用固定 1/4、1/2、3/4 锚点。
                // 用较平滑的链节曲线，变化幅度由整体 chaos 控制。
                int dir = rnd.Next(2) == 0 ? 1 : -1;
                double center = 0.36 + rnd.NextDouble() * 0.28;          // 36% ~ 64%
                double neck = 0.09 + rnd.NextDouble() * 0.06;            // 窄颈，但不是硬锐角
                double knob = neck + 0.11 + rnd.NextDouble() * 0.08;     // 下方小环半宽
                double depth = (0.20 + rnd.NextDouble() * 0.13) * dir;   // 正负方向真正随机
                double bendA = (rnd.NextDouble() - 0.5) * 0.18 * chaos;  // 主控制点方向可轻微左右弧
                double bendB = (rnd.NextDouble() - 0.5) * 0.18 * chaos;
                double skew = (rnd.NextDouble() - 0.5) * 0.12 * chaos;   // 小环中心略微前后偏移
                // Caps the knob so len times depth stays within 0.48 unit: with unit 10 and len 15
                // the limit is 0.32, so a drawn 0.33 becomes 0.32 and the peak point, at 1.08
                // times depth, sits about 5.2 off the axis.
                depth = Math.Max(-unit * 0.48 / len, Math.Min(unit * 0.48 / len, depth));

                // Thirteen control points run from a to b: two lightly bent approach points, a
                // narrow neck widening into the knob around the centre fraction, and the same on
                // the far side, with skew shifting the knob along the axis.
                var pts = new List<Point3d>
                {
                    a,
                    a + axis * (len * Math.Max(0.10, center * 0.42)) + normal * (len * bendA * 0.35),
                    a + axis * (len * (center - knob * 0.75)) + normal * (len * bendA * 0.55),
                    a + axis * (len * (center - knob * 0.45)) + normal * (len * depth * 0.12),
                    a + axis * (len * (center - knob * 0.55 - skew)) + normal * (len * depth * 0.52),
                    a + axis * (len * (center - knob * 0.36 - skew * 0.5)) + normal * (len * depth * 0.93),
                    a + axis * (len * (center - skew * 0.25)) + normal * (len * depth * 1.08),
                    a + axis * (len * (center + knob * 0.36 - skew * 0.5)) + normal * (len * depth * 0.93),
                    a + axis * (len * (center + knob * 0.55 - skew)) + normal * (len * depth * 0.52),
                    a + axis * (len * (center + knob * 0.45)) + normal * (len * depth * 0.12),
                    a + axis * (len * (center + knob * 0.75)) + normal * (len * bendB * 0.55),
                    a + axis * (len * Math.Min(0.90, center + (1.0 - center) * 0.58)) + normal * (len * bendB * 0.35),
                    b
                };

                // The degree 3 control-point curve passes through a and b only; if it cannot be
                // built, a straight line keeps the pair as an edge.
                var c = Curve.CreateControlPointCurve(pts, 3);
                return c ?? (Curve)new LineCurve(a, b);
            };

            // -------- 1. 生成种子点 ----------
            var seeds = new List<Point3d>();
            // Aims for at least 45 seeds, or about 12 percent more than requested; 105 gives 117.
            int seedTarget = Math.Max(45, (int)(blockCount.Number() * 1.12));
            // Spacing shrinks as randomness rises: chaos 0.9 gives 0.518 unit.
            double minDist = unit * (0.68 - chaos * 0.18);

            for (int tryCount = 0; tryCount < seedTarget * 300 && seeds.Count < seedTarget; tryCount++)
            {
                var p = RandomPointInBoundary();
                bool far = true;
                foreach (var q in seeds)
                {
                    if (p.DistanceTo(q) < minDist)
                    {
                        far = false;
                        break;
                    }
                }

                if (far)
                {
                    seeds.Add(p);
                }
            }

            // 兜底：只在点数不够时少量补
            while (seeds.Count < seedTarget)
            {
                // Top-up points ignore the spacing rule, so the seed count always reaches seedTarget.
                seeds.Add(RandomPointInBoundary());
            }

            // -------- 2. 温和的距离松弛 ----------
            // 只做轻微排斥，防止太近；不要做强力均匀化。
            for (int r = 0; r < 2; r++)
            {
                for (int i = 0; i < seeds.Count; i++)
                {
                    var p = seeds[i];

                    var force = Vector3d.Zero;
                    int count = 0;
                    for (int j = 0; j < seeds.Count; j++)
                    {
                        if (i == j)
                        {
                            continue;
                        }

                        double d = p.DistanceTo(seeds[j]);
                        // Only neighbours closer than 0.9 unit push, harder as they get closer;
                        // coincident points are skipped because a zero vector cannot be unitized.
                        if (d > 1e-6 && d < unit * 0.90)
                        {
                            var v = p - seeds[j];
                            v.Unitize();
                            force += v * ((unit * 0.90 - d) / unit);
                            count++;
                        }
                    }

                    if (count > 0)
                    {
                        // The push is scaled by 0.12 unit, and a move that would leave the outline
                        // is dropped, so the point stays put.
                        var candidate = p + force * (unit * 0.12);
                        if (Inside(candidate))
                        {
                            seeds[i] = candidate;
                        }
                    }
                }
            }

            // -------- 3. 构建局部邻接，而不是全部点互相连 ----------
            var allPairs = new List<Tuple<int, int, double>>();
            for (int i = 0; i < seeds.Count; i++)
            {
                var nearest = new List<Tuple<int, double>>();
                for (int j = 0; j < seeds.Count; j++)
                {
                    if (i == j)
                    {
                        continue;
                    }

                    double d2 = Dist2(seeds[i], seeds[j]);
                    // 4.2 squared units is a radius of about 2.05 units.
                    if (d2 < unit * unit * 4.2)   // 只考虑局部
                    {
                        nearest.Add(Tuple.Create(j, d2));
                    }
                }

                foreach (var near in nearest.OrderBy(x => x.Item2).Take(6)) // 每点最多 6 个候选邻居
                {
                    // Ordering the indices gives a pair found from both ends one key, so the
                    // repeat is skipped below.
                    int a = Math.Min(i, near.Item1);
                    int b = Math.Max(i, near.Item1);
                    allPairs.Add(Tuple.Create(a, b, near.Item2));
                }
            }

            var pairSet = new HashSet<string>();
            int[] degree = new int[seeds.Count];
            var selected = new List<Tuple<int, int>>();

            // Greedy pass from the shortest pair up: an edge is kept only if neither end has 5
            // edges yet, its length lies between 0.55 and 1.95 plus 0.25 times chaos units, and
            // its midpoint is inside. With chaos 0.9 the upper bound is 2.175, but the 2.05
            // candidate radius is reached first.
            foreach (var pair in allPairs.OrderBy(x => x.Item3))
            {
                int a = pair.Item1;
                int b = pair.Item2;
                string key = a + "_" + b;

                if (pairSet.Contains(key))
                {
                    continue;
                }

                if (degree[a] >= 5 || degree[b] >= 5)
                {
                    continue;
                }

                double d = Math.Sqrt(pair.Item3);

                // 距离太近或太远都不要
                if (d < unit * 0.55 || d > unit * (1.95 + chaos * 0.25))
                {
                    continue;
                }

                // 中点必须在边界内
                var mid = (seeds[a] + seeds[b]) / 2.0;
                if (!Inside(mid))
                {
                    continue;
                }

                pairSet.Add(key);
                degree[a]++;
                degree[b]++;
                selected.Add(Tuple.Create(a, b));
            }

            // -------- 4. 生成平滑嵌手曲线，并切到只内部部分 ----------
            var allLines = new List<Curve>();

            foreach (var pair in selected)
            {
                var soft = MakeSoftJigsawEdge(seeds[pair.Item1], seeds[pair.Item2]);
                if (soft == null)
                {
                    continue;
                }

                var cuts = new List<double>();
                // ParameterA lies on the jigsaw curve, so the cuts split it where it crosses the
                // outline; overlap events are ignored.
                var ci = Rhino.Geometry.Intersect.Intersection.CurveCurve(soft, outerBoundary, tol, tol);
                if (ci != null)
                {
                    foreach (var ev in ci)
                    {
                        if (ev.IsPoint)
                        {
                            cuts.Add(ev.ParameterA);
                        }
                    }
                }

                cuts.Sort();
                for (int i = cuts.Count - 1; i > 0; i--)
                {
                    if (Math.Abs(cuts[i] - cuts[i - 1]) < 1e-5)
                    {
                        cuts.RemoveAt(i);
                    }
                }

                Curve[] parts = cuts.Count > 0 ? soft.Split(cuts) : new[] { soft };
                if (parts == null)
                {
                    continue;
                }

                foreach (var part in parts)
                {
                    // Pieces shorter than 0.22 unit are dropped as slivers.
                    if (part == null || part.GetLength() < unit * 0.22)
                    {
                        continue;
                    }

                    var mid = part.PointAtNormalizedLength(0.5);
                    var t25 = part.PointAtNormalizedLength(0.25);
                    var t75 = part.PointAtNormalizedLength(0.75);
                    int inHits = 0;
                    if (Inside(mid)) inHits++;
                    if (Inside(t25)) inHits++;
                    if (Inside(t75)) inHits++;

                    // A piece is kept when at least two of its quarter, half and three-quarter
                    // points lie inside, which discards pieces running outside the outline.
                    if (inHits >= 2)
                    {
                        allLines.Add(part);
                    }
                }
            }

            // -------- 5. 分组创建 ----------
            int groupIndex = doc.Groups.Add();
            doc.Objects.UnselectAll();

            var attr = doc.CreateDefaultAttributes();
            attr.AddToGroup(groupIndex);

            foreach (var line in allLines)
            {
                doc.Objects.AddCurve(line, attr);
            }

            // The outline is added again as a new grouped object; the picked original stays in the
            // document.
            doc.Objects.AddCurve(outerBoundary, attr);

            // Everything was unselected first, so only the new group ends up selected.
            foreach (var objRec in doc.Objects.FindByGroup(groupIndex))
            {
                doc.Objects.Select(objRec.Id, true, true, true);
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine("完成：生成 {0} 条自然不规则拼图线。建议参数：块数100~120，自然随机度0.9。", allLines.Count);
        }
    }
}
