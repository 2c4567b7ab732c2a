/*
 * Collects the open curves the user picks, pairs their free ends by distance, and then either
 * draws lines between the nearest free ends or closes chains that have exactly two free ends.
 * Afterwards it can join everything into curves. Run loads the saved settings, opens the native
 * panel and registers an Idle handler. That handler polls the panel and, once the panel closes
 * with a run result, calls doConnect. doConnect and the union-find helpers share the static fields
 * ends, go, uf, nSel and doc, so these hold valid data only after doConnect has filled them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Acute.Cmd._AcuteIni;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.ConnectClosest
{
    /// <summary>
    /// 连接最近端点 —— 把选中曲线敞开的端点两两配对连成直线，或把链条封口。
    ///   · 距离门槛为 0 时自动不限距离；重合端点(不超过焊接容差)只并入同一链条，不画线
    ///     候选对是所有端点两两比较，N 个端点总共 N·(N-1)/2 次距离计算
    /// </summary>
    internal static class Entry
    {
        static string cfgPath;                 // 配置文件路径

        /// <summary>
        /// Returns as soon as the panel is open, so the connecting always happens later on an Idle
        /// tick.
        /// </summary>
        public static void Run()
        {
            doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }

            // 上次用的参数
            cfgPath = AcuteIni.PathOf("RhinoConnectClosestConfig.txt");
            // Defaults are set first, then each line the file has overwrites one value in this
            // order: distance, weld tolerance, allowSelf, joinAfter, selectNew, mode. A failed
            // TryParse still writes 0 or false, not the default, so a bad first line gives maxDist
            // 0, which later means no distance limit.
            maxDist = 50.0;
            weldTol = 0.01;
            allowSelf = false;
            joinAfter = true;
            selectNew = true;
            connMode = 0;   // 0 两两相连(画线) 1 封口
            if (File.Exists(cfgPath))
            {
                try
                {
                    var lines = File.ReadAllLines(cfgPath);
                    if (lines.Length > 0) double.TryParse(lines[0], out maxDist);
                    if (lines.Length > 1) double.TryParse(lines[1], out weldTol);
                    if (lines.Length > 2) bool.TryParse(lines[2], out allowSelf);
                    if (lines.Length > 3) bool.TryParse(lines[3], out joinAfter);
                    if (lines.Length > 4) bool.TryParse(lines[4], out selectNew);
                    if (lines.Length > 5) int.TryParse(lines[5], out connMode);
                    if (connMode != 1) connMode = 0;   // 只认 0/1，其它按默认画线
                }
                catch { }
            }
            // layerName is reset on every run and persist never writes it, so a layer picked in
            // the panel lasts for one run only.
            layerName = "";   // 新曲线的图层(完整路径，空=当前图层)

            // 非模态面板：面板先开，关闭后在 Idle 里读参数、选线。
            var io = new ConnectNative.ConnectIO
            {
                maxDist = maxDist,
                weldTol = weldTol,
                allowSelf = allowSelf ? 1 : 0,
                joinAfter = joinAfter ? 1 : 0,
                selectNew = selectNew ? 1 : 0,
                layerName = "",
            };
            // 图层表送去面板做图层下拉
            var layerPaths = new List<string>();
            foreach (var layer in doc.Layers)
            {
                if (layer != null && !layer.IsDeleted) layerPaths.Add(layer.FullPath);
            }
            string tsv = string.Join("\t", layerPaths);
            // The native library must be loaded before any imported function is called, or the
            // command stops here with a message.
            if (!ConnectNative.EnsureLoaded(out string err))
            {
                Dialogs.ShowMessage(err, "连接最近端点");
                return;
            }
            int st;
            // Status 0 means the panel opened and 1 means it was already open. connMode is not
            // part of the exchange and changes only through the command-line option.
            try { st = ConnectNative.ShowConnectDialogModeless(ref io, tsv); }
            catch (Exception ex) { Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "连接最近端点"); return; }
            if (st == 1) { RhinoApp.WriteLine("连接最近端点：面板已在打开状态。"); return; }
            if (st != 0) { RhinoApp.WriteLine("连接最近端点：面板打开失败。"); return; }

            // 面板打开成功。每个 Idle 轮问一次状态，关闭后再分派：
            //   读参数 → 落盘 → 选线 → 连接；取消则直接退出。
            onConnIdle = delegate {
                // outcome starts at 1, so nothing runs unless the poll sets it to 0.
                var ioP = new ConnectNative.ConnectIO { layerName = "" };
                int outcome = 1;
                int st2;
                try { st2 = ConnectNative.ConnectDialogPoll(ref ioP, ref outcome); }
                catch { RhinoApp.Idle -= onConnIdle; return; }   // 读崩了也得摘回调，不然每Idle异常到死
                if (st2 == 0) return;                            // 还开着，下一Idle再看
                RhinoApp.Idle -= onConnIdle;                     // 这一次就是最后一次
                if (st2 == 1)                                    // 面板已关闭
                {
                    // Outcomes 0 and 1 both save the panel values, but only outcome 0 goes on to
                    // connect. Any other outcome or poll status is reported as a cancel.
                    if (outcome == 0 || outcome == 1)
                    {
                        maxDist = ioP.maxDist;
                        weldTol = ioP.weldTol;
                        allowSelf = ioP.allowSelf != 0;
                        joinAfter = ioP.joinAfter != 0;
                        selectNew = ioP.selectNew != 0;
                        layerName = ioP.layerName ?? "";
                        persist();
                    }
                }
                if (st2 != 1 || outcome != 0) { RhinoApp.WriteLine("连接最近端点：已取消。"); return; }
                // By this point the handler has already removed itself, so the prompts in
                // doConnect cannot trigger this callback again.
                try { doConnect(); }
                catch (Exception ex) { RhinoApp.WriteLine("连接最近端点异常：" + ex.Message); }
            };
            RhinoApp.Idle += onConnIdle;
        }

        static System.EventHandler onConnIdle;

        // 参数落盘：写回 RhinoConnectClosestConfig.txt
        static void persist()
        {
            try
            {
                File.WriteAllLines(cfgPath, new[] { maxDist.ToString(), weldTol.ToString(), allowSelf.ToString(),
                                        joinAfter.ToString(), selectNew.ToString(), connMode.ToString() });
            }
            catch { }
        }

        // 本次命令的参数与文档
        static double maxDist, weldTol; static bool allowSelf, joinAfter, selectNew; static int connMode;
        static string layerName;
        static RhinoDoc doc;

        // ---------- 选线并连接：面板关闭后在 Idle 里做 ----------
        static void doConnect()
        {
            // go is kept in a static field because sealPairing reads the selected curves back
            // through it by selection index.
            go = new GetObject();
            go.SetCommandPrompt("选择要连接端点的曲线");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);    // 允许预选
            go.EnableClearObjectsOnEntry(false); // 别清掉预选的选择
            go.DeselectAllBeforePostSelect = false;   // 后选(回车后点的)别把预选的那批取消选中

            var modes = new LocalizeStringPair[] { new LocalizeStringPair("Pairwise", "两两相连"),
                                                   new LocalizeStringPair("Seal", "封口") };
            // 连接方式当选项：先选模式，回车才执行
            GetResult res;
            while (true)
            {
                go.ClearCommandOptions();
                int mIdx = go.AddOptionList(new LocalizeStringPair("Mode", "模式"), modes, connMode);
                // GetMultiple(1, 0) needs at least one curve and sets no upper limit. Picking the
                // Mode option saves the new mode and prompts again, and any other result leaves
                // the loop.
                res = go.GetMultiple(1, 0);
                if (res != GetResult.Option) break;
                if (go.OptionIndex() == mIdx)
                {
                    connMode = go.Option().CurrentListOptionIndex == 1 ? 1 : 0;
                    persist();
                }
            }
            if (res != GetResult.Object) return;   // 取消，不往下真开始
            if (go.ObjectCount == 0) return;

            // ---------- 预选的情况：再确认一次模式，回车执行 ----------
            if (go.ObjectsWerePreselected)
            {
                // Preselected curves skip the pick, so this prompt lets the user change the mode
                // first. AcceptNothing makes Enter return Nothing, and only that result proceeds.
                var refresh = new GetOption();
                refresh.AcceptNothing(true);
                GetResult r;
                while (true)
                {
                    refresh.ClearCommandOptions();
                    refresh.SetCommandPrompt(string.Format("已选 {0} 条线，回车按「{1}」执行", go.ObjectCount, modes[connMode].Local));
                    int mIdx = refresh.AddOptionList(new LocalizeStringPair("Mode", "模式"), modes, connMode);
                    r = refresh.Get();
                    if (r != GetResult.Option) break;
                    if (refresh.OptionIndex() == mIdx)
                    {
                        connMode = refresh.Option().CurrentListOptionIndex == 1 ? 1 : 0;
                        persist();
                    }
                }
                if (r != GetResult.Nothing) return;
            }

            // ---------- 端点表：每根开口线取两端做配对候选 ----------
            ends = new List<EndPt>();              // 选中曲线开口的两端
            nSel = 0; int nClosed = 0;             // 原选多少条、其中几条已闭合(闭合的被滤掉不参与配对)
            for (int i = 0; i < go.ObjectCount; i++)
            {
                var r = go.Object(i);
                var crv = r.Curve();
                if (crv == null) continue;
                nSel++;
                if (crv.IsClosed) { nClosed++; continue; }
                // Each open curve adds its start and then its end, both tagged with selection
                // index i. Closed curves still use up an index, so CurveIdx always matches
                // go.Object(i).
                ends.Add(new EndPt { Pt = crv.PointAtStart, CurveIdx = i, Id = r.ObjectId });
                ends.Add(new EndPt { Pt = crv.PointAtEnd,   CurveIdx = i, Id = r.ObjectId });
            }
            if (ends.Count < 2)
            {
                RhinoApp.WriteLine(string.Format("没有可连接的端点（选中 {0} 条，其中 {1} 条已闭合）。", nSel, nClosed));
                return;
            }

            // Example: five open curves give 10 endpoints and 45 pairs, or 40 when the 5
            // same-curve pairs are skipped. A pair is kept if it is within cap or within weldTol,
            // and sorting nearest first lets the later loops stop early or claim ends greedily.
            var pairs = new List<Pair>();
            double cap = maxDist > 0.0 ? maxDist : double.MaxValue;   // 0 = 不限
            for (int i = 0; i < ends.Count; i++) for (int j = i + 1; j < ends.Count; j++)
            {
                if (!allowSelf && ends[i].CurveIdx == ends[j].CurveIdx) continue;   // 默认不连同一根线的两端
                double d = ends[i].Pt.DistanceTo(ends[j].Pt);
                if (d > cap && d > weldTol) continue;
                pairs.Add(new Pair { A = i, B = j, D = d });
            }
            pairs.Sort((x, y) => x.D.CompareTo(y.D));

            // 并查集：端点重合的线归为同一链条(一棵树)
            nSel = go.ObjectCount;              // 并查集按原始对象索引，跟 ends.CurveIdx 对齐
            uf = new int[nSel];
            for (int i = 0; i < nSel; i++) uf[i] = i;

            // All additions and deletions go into one undo record. The finally block turns redraw
            // back on and closes the record even if a step throws.
            var undo = doc.BeginUndoRecord("连接最近端点");
            var created = new List<Guid>();
            int made = 0, welded = 0;
            try
            {
                doc.Views.RedrawEnabled = false;
                // used marks endpoints already taken, whether welded or given a line, so no
                // endpoint takes part in two joins.
                var used = new bool[ends.Count];
                var attr = doc.CreateDefaultAttributes();

                // 指定图层：新线放进去(找不到则落当前图层并提示——用户可能删了图层)
                if (!string.IsNullOrEmpty(layerName))
                {
                    int li = doc.Layers.FindByFullPath(layerName, -1);
                    if (li >= 0) attr.LayerIndex = li;
                    else RhinoApp.WriteLine("图层「" + layerName + "」已不存在，新线放在当前图层。");
                }

                // 重合端点(距离不超过焊接容差)先并查集：它们同链条
                foreach (var p in pairs)
                {
                    // Coincident ends are merged in the union-find but get no line. Each end is
                    // welded at most once, so when three ends share a point only the first pair in
                    // sorted order is welded.
                    if (p.D > weldTol) break;   // 已排序，后面都更远
                    if (used[p.A] || used[p.B]) continue;
                    used[p.A] = true; used[p.B] = true;
                    welded++;
                    treeUnion(ends[p.A].CurveIdx, ends[p.B].CurveIdx);
                }

                int leftover = 0;
                if (connMode == 0)   // 两两相连：按距离从近到远配对，每个端点只用一次
                {
                    // Greedy nearest-first matching. With distances a–b 2, b–c 3 and c–d 4, lines
                    // go to a–b and c–d, and b–c is skipped because b is already used.
                    foreach (var p in pairs)
                    {
                        if (p.D <= weldTol || p.D > cap) continue;   // 重合的已在上面处理
                        if (used[p.A] || used[p.B]) continue;
                        used[p.A] = true; used[p.B] = true;
                        var guid = doc.Objects.AddLine(ends[p.A].Pt, ends[p.B].Pt, attr);
                        if (guid != Guid.Empty) { created.Add(guid); made++; }
                    }
                }
                else                 // 封口：同链条恰好剩 2 个端点的，补一段直线把链条封成闭合
                {
                    // Free ends are grouped by the chain root of their curve, and only a group of
                    // exactly two gets a closing line. Curves A, B and C welded end to end leave
                    // A's start and C's end, and those two are joined. A lone unwelded open curve
                    // is also closed between its own ends, whatever allowSelf says.
                    foreach (var g in treeGroups(used))
                    {
                        if (g.Value.Count != 2) continue;
                        int a = g.Value[0], b = g.Value[1];
                        var pa = ends[a].Pt; var pb = ends[b].Pt;
                        if (pa.DistanceTo(pb) <= weldTol) continue;   // 这两个端点已经对齐了
                        if (sealPairing(g.Key, pa, pb)) continue;      // 整条链都在这条直线上，封口会重叠
                        used[a] = true; used[b] = true;
                        var guid = doc.Objects.AddLine(pa, pb, attr);
                        if (guid != Guid.Empty) { created.Add(guid); made++; }
                    }
                }
                for (int i = 0; i < used.Length; i++) if (!used[i]) leftover++;   // 没用上的端点

                if (connMode == 1) RhinoApp.WriteLine(string.Format("封口完成：{0} 处已封口", made) + (welded > 0 ? string.Format("，{0} 处端点本就重合", welded) : "") + (leftover > 0 ? string.Format("，{0} 个端点不属于单口的链(直线/分叉/多个口)，未处理", leftover) : ""));
                else RhinoApp.WriteLine(string.Format("连接完成：{0} 条新线", made) + (welded > 0 ? string.Format("，{0} 处端点本就重合(未画线)", welded) : "") + (leftover > 0 ? string.Format("，{0} 个端点没找到 {1}配对", leftover, maxDist > 0 ? maxDist.ToString("0.##") + "mm 内的" : "") : ""));

                // ---------- 合并：原线和新线接成曲线 ----------
                if (joinAfter && created.Count > 0)
                {
                    // The join uses copies of every selected curve, closed ones included, plus the
                    // new lines. Its tolerance is the larger of weldTol and the model's absolute
                    // tolerance.
                    var chain = new List<Curve>();          // 原线及新线
                    var chainId = new List<Guid>();         // 原线及新线的 Id，与 chain 对齐
                    for (int i = 0; i < go.ObjectCount; i++)
                    {
                        var r = go.Object(i);
                        var crv = r.Curve();
                        if (crv == null) continue;
                        chain.Add(crv.DuplicateCurve());
                        chainId.Add(r.ObjectId);
                    }
                    int nOrig = chainId.Count;
                    foreach (var g in created)
                    {
                        var rhObj = doc.Objects.Find(g);
                        if (rhObj == null) continue;
                        var c = rhObj.Geometry as Curve;
                        if (c != null) { chain.Add(c.DuplicateCurve()); chainId.Add(g); }
                    }
                    int[] key;
                    var joined = Curve.JoinCurves(chain, Math.Max(weldTol, doc.ModelAbsoluteTolerance), false, out key);
                    // The inputs are replaced only when joining lowered the curve count. Curves
                    // that joined with nothing stay as they are; each joined curve replaces its
                    // first original (keeping its attributes) and the other inputs are deleted,
                    // so created now lists the resulting curves.
                    if (joined != null && joined.Length > 0 && joined.Length < chain.Count)
                    {
                        var result = new List<Guid>();
                        int closedN = 0;
                        for (int j = 0; j < joined.Length; j++)
                        {
                            var c = joined[j];
                            if (c.IsClosed) closedN++;
                            var parts = new List<int>();
                            for (int k = 0; k < key.Length; k++) if (key[k] == j) parts.Add(k);
                            if (parts.Count == 1) { result.Add(chainId[parts[0]]); continue; }
                            int first = parts.Count > 0 && parts[0] < nOrig ? parts[0] : -1;
                            Guid g;
                            if (first >= 0 && doc.Objects.Replace(chainId[first], c)) g = chainId[first];
                            else { first = -1; g = doc.Objects.AddCurve(c, attr); }
                            foreach (var k in parts) if (k != first) doc.Objects.Delete(chainId[k], quiet: true);
                            if (g != Guid.Empty) result.Add(g);
                        }
                        created.Clear();
                        created.AddRange(result);
                        RhinoApp.WriteLine(string.Format("已合并成 {0} 条曲线，其中 {1} 条闭合。", joined.Length, closedN));
                    }
                    else RhinoApp.WriteLine("合并没有减少曲线条数，保持原样(原曲线和新线都在)。");
                }

                if (selectNew)
                {
                    doc.Objects.UnselectAll();
                    foreach (var g in created) doc.Objects.Select(g, true);
                }
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
                if (undo != 0) doc.EndUndoRecord(undo);
                doc.Views.Redraw();
            }
        }

        // 选线结果与并查集(线头树)
        static int[] uf;
        static List<EndPt> ends;
        static GetObject go;
        static int nSel;

        /// <summary>
        /// Uses path halving: each step points a node at its grandparent, which shortens later
        /// lookups.
        /// </summary>
        static int treeFind(int x)
        {
            while (uf[x] != x) { uf[x] = uf[uf[x]]; x = uf[x]; }
            return x;
        }
        static void treeUnion(int x, int y)
        {
            x = treeFind(x); y = treeFind(y);
            if (x != y) uf[x] = y;
        }

        // 未用上的端点按所在树分组
        static Dictionary<int, List<int>> treeGroups(bool[] usedNow)
        {
            // Maps each chain root to the indices in ends of its unused endpoints, listed in
            // endpoint order.
            var groups = new Dictionary<int, List<int>>();
            for (int i = 0; i < ends.Count; i++)
            {
                if (usedNow[i]) continue;
                int root = treeFind(ends[i].CurveIdx);
                List<int> list;
                if (!groups.TryGetValue(root, out list)) groups[root] = list = new List<int>();
                list.Add(i);
            }
            return groups;
        }

        // 该树里所有线的采样点都落在 p0-p1 所在直线上(容差内)时返回 true
        static bool sealPairing(int root, Point3d p0, Point3d p1)
        {
            // Samples nine points at 0, 1/8, …, 1 of each curve's domain and measures their
            // distance to the infinite line through p0 and p1. Any point beyond the tolerance
            // returns false.
            var line = new Line(p0, p1);
            double tol = Math.Max(weldTol, doc.ModelAbsoluteTolerance);

            for (int i = 0; i < nSel; i++)
            {
                if (treeFind(i) != root) continue;
                var crv = go.Object(i).Curve();
                if (crv == null) continue;
                for (int k = 0; k <= 8; k++)
                {
                    var p = crv.PointAt(crv.Domain.ParameterAt(k / 8.0));
                    if (line.DistanceTo(p, limitToFiniteSegment: false) > tol) return false;
                }
            }
            return true;
        }
    }
}
