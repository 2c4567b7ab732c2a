using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.JointMaker
{
    /// <summary>
    /// 榫卯分割命令入口。面板是无模式的：打开后在 RhinoApp.Idle 里轮询，
    /// 面板提交后按所选模式单刀 / 多线切割、生成切割线或按切割线切开。
    /// </summary>
    public static class JmCommand
    {
        /// <summary>
        /// Caption used for the message boxes shown by Open.
        /// </summary>
        const string kTitle = "榫卯分割";
        /// <summary>
        /// True while OnIdle is subscribed to RhinoApp.Idle. Open checks it so a second Open does
        /// not add a second handler, which would poll twice per idle cycle. OnIdle clears it when
        /// it unsubscribes.
        /// </summary>
        static bool s_hooked;

        // ---- 切割线图层 + 线上存的用户字符串键 ----
        public const string CutLayer = "榫卯分割切割线";
        /// <summary>
        /// User string on a cut line holding the outer outline's Id as text. Lines without it are
        /// treated as hand-drawn and are assigned to an outline by intersection in CutByLines.
        /// </summary>
        public const string KeyCut = "AcuteJmCut";
        /// <summary>
        /// KeyShape holds the comma-separated Ids of all source curves of the outline group.
        /// KeyFollow holds the Ids of its follower curves in the same format.
        /// </summary>
        public const string KeyShape = "AcuteJmShape";
        public const string KeyFollow = "AcuteJmFollow";

        // =======================================================================
        // 打开面板
        // =======================================================================
        /// <summary>forceShape：0 或 1 = 指定刀口形状；其它值 = 用上次的刀口。</summary>
        public static void Open(RhinoDoc doc, int forceShape)
        {
            if (doc == null) return;

            // Only the blade shape can be forced from the caller; every other value comes from the
            // saved configuration.
            JmParams p = JmConfig.Load();
            if (forceShape == 0 || forceShape == 1) p.Shape = forceShape;

            string err;
            // The native library must be loaded before the dialog call below; on failure its error
            // text is shown and nothing is hooked.
            if (!JointNative.EnsureLoaded(out err))
            {
                Dialogs.ShowMessage(err, kTitle);
                return;
            }

            JointNative.JointSplitIO io = ToIO(p);
            int rc;
            try
            {
                // Layer and font names are passed to the native panel as single tab-separated
                // strings.
                rc = JointNative.ShowJointSplitDialogModeless(ref io,
                    string.Join("\t", SplitObject.SoEngine.LayerNames(doc)),
                    string.Join("\t", SplitObject.SoEngine.FontNames()));
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("调用参数面板异常：" + e.Message, kTitle);
                return;
            }

            JmLog.Write("==== 打开面板 rc=" + rc + " 刀口预选=" + forceShape
                + " 文档图层 " + doc.Layers.Count + " 个");

            // 0 = 已打开，1 = 面板本来就开着
            if (rc != 0 && rc != 1)
            {
                RhinoApp.WriteLine("榫卯分割：面板打开失败(" + rc + ")。");
                return;
            }

            if (rc == 1)
                RhinoApp.WriteLine("榫卯分割：面板已在打开状态。");

            // Subscribes only once, even when the panel was already open (rc == 1).
            if (!s_hooked)
            {
                s_hooked = true;
                RhinoApp.Idle += OnIdle;
            }
        }

        static void OnIdle(object sender, EventArgs e)
        {
            // io is filled by the poll call. oc starts at 1, which the dispatch below treats as
            // cancel.
            JointNative.JointSplitIO io = default;
            int oc = 1;
            int r;
            // An exception becomes r = -2, so the handler unsubscribes instead of throwing again
            // on every idle tick.
            try { r = JointNative.JointSplitDialogPoll(ref io, ref oc); }
            catch (Exception ex) { r = -2; JmLog.Write("轮询异常: " + ex.Message); }

            // 0 = 面板还开着
            if (r == 0) return;

            // Any non-zero result, including the exception code, ends polling. The next Open
            // subscribes again.
            RhinoApp.Idle -= OnIdle;
            s_hooked = false;

            // Only r == 1 carries submitted panel values; any other code just ends polling.
            if (r != 1)
            {
                JmLog.Write("轮询结束 r=" + r + " (没有窗口)");
                return;
            }

            // FromIO normalizes the values. They are saved before the cancel check, so edits made
            // in the panel persist even when the user cancels. Save failures are ignored.
            JmParams p = FromIO(io);
            try { JmConfig.Save(p); } catch { }

            JmLog.Write(string.Format(CultureInfo.InvariantCulture,
                "面板返回 oc={0}: 刀口={1} 模式={2} 图层=[{3}] 平移={4} 确认方向={5} | " +
                "榫卯 宽{6} 深{7} 距{8} | 三角 {9}~{10} 偏{11} 齿{12} | 编号={13} 样式{14} 起始{15} 累计={16} 字号{17}",
                oc, p.Shape, p.Mode, p.Layer, p.MoveDist, p.ConfirmDir,
                p.TabWidth, p.GapSize, p.Spacing, p.AmpMin, p.AmpMax, p.Jitter, p.Teeth,
                p.Number, p.NumStyle, p.StartNo, p.NumAccum, p.NumSize)
                + " 展开编号=" + p.NumPartNo + "[" + p.NumPartSep + "]");

            // oc：0 = 执行，1 = 取消，2 = 按切割线切开
            if (oc == 1)
            {
                RhinoApp.WriteLine("榫卯分割：已取消。");
                return;
            }

            // The active document is read at this point rather than the one passed to Open,
            // because the panel may have been open across a document switch.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            try
            {
                // Auto mode with "execute" only draws cut lines. oc == 2 always cuts along the
                // stored lines, whatever the mode.
                if (p.Mode == 2 && oc == 0)
                {
                    DoAutoLines(doc, p);
                    return;
                }

                JmResult res = oc == 2 ? CutByLines(doc, p)
                    : (p.Mode == 1 ? DoMulti(doc, p) : DoSingle(doc, p));
                // A null result means the user cancelled a prompt or picked nothing usable; the
                // reason was already printed.
                if (res == null)
                {
                    JmLog.Write("没有执行切割(选择被取消 / 没选到东西, 见命令行)");
                    return;
                }
                Report(res);

                // 累计编号：下次接着从刚生成的最后一个数之后编
                if (p.Number && p.NumAccum && res.Numbers > 0)
                {
                    p.StartNo = res.NextNo;
                    try { JmConfig.Save(p); } catch { }
                    RhinoApp.WriteLine("榫卯分割：累计编号，下一次从 " + p.StartNo + " 开始。");
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("榫卯分割异常：" + ex.Message);
                JmLog.Write("✗ 异常: " + ex);
            }
        }

        // ---- 参数 ↔ 面板的传参块 ----

        static JointNative.JointSplitIO ToIO(JmParams p)
        {
            // Booleans travel as 0/1 ints, and null strings become empty strings. A blank font
            // name is replaced by a fixed default font name.
            return new JointNative.JointSplitIO
            {
                tabWidth = p.TabWidth, gapSize = p.GapSize, spacing = p.Spacing, moveDist = p.MoveDist,
                ampMin = p.AmpMin, ampMax = p.AmpMax, jitter = p.Jitter, numSize = p.NumSize,
                mode = p.Mode, shape = p.Shape, autoMaxLen = p.AutoMaxLen, autoClear = p.AutoClear,
                autoDir = p.AutoDir, autoMinLen = p.AutoMinLen, autoBy = p.AutoBy, autoCount = p.AutoCount,
                teeth = p.Teeth, confirmDir = p.ConfirmDir ? 1 : 0, number = p.Number ? 1 : 0,
                numStyle = p.NumStyle, numCurve = p.NumCurve ? 1 : 0, startNo = p.StartNo,
                numAccum = p.NumAccum ? 1 : 0, numPartNo = p.NumPartNo ? 1 : 0,
                numPartSep = p.NumPartSep ?? "", layerName = p.Layer ?? "",
                numPrefix = p.NumPrefix ?? "", numSuffix = p.NumSuffix ?? "",
                numFont = string.IsNullOrWhiteSpace(p.NumFont) ? "SLF-RHN Architect" : p.NumFont,
                numLayer = p.NumLayer ?? ""
            };
        }

        /// <summary>
        /// Normalizes the panel values. An amplitude range entered as 30 and 10 is stored as min 10
        /// and max 30. Mode and AutoDir fall back to 0 outside 1–2, AutoMaxLen falls back to 2400
        /// when not positive, AutoCount is at least 2, and Teeth falls back to 1 when not positive.
        /// AutoClear, AutoMinLen and StartNo are clamped at 0.
        /// </summary>
        static JmParams FromIO(JointNative.JointSplitIO io)
        {
            return new JmParams
            {
                TabWidth = io.tabWidth, GapSize = io.gapSize, Spacing = io.spacing, MoveDist = io.moveDist,
                AmpMin = Math.Min(io.ampMin, io.ampMax), AmpMax = Math.Max(io.ampMin, io.ampMax),
                Jitter = io.jitter, NumSize = io.numSize,
                Mode = (io.mode == 1 || io.mode == 2) ? io.mode : 0,
                AutoMaxLen = io.autoMaxLen > 0 ? io.autoMaxLen : 2400,
                AutoClear = Math.Max(0, io.autoClear),
                AutoDir = (io.autoDir == 1 || io.autoDir == 2) ? io.autoDir : 0,
                AutoMinLen = Math.Max(0, io.autoMinLen),
                AutoBy = io.autoBy == 1 ? 1 : 0,
                AutoCount = Math.Max(2, io.autoCount),
                Shape = io.shape == 1 ? 1 : 0,
                Teeth = io.teeth > 0 ? io.teeth : 1,
                ConfirmDir = io.confirmDir != 0, Number = io.number != 0,
                NumStyle = io.numStyle == 1 ? 1 : 0, NumCurve = io.numCurve != 0,
                StartNo = Math.Max(0, io.startNo), NumAccum = io.numAccum != 0,
                NumPartNo = io.numPartNo != 0, NumPartSep = io.numPartSep ?? "",
                Layer = io.layerName ?? "",
                NumPrefix = io.numPrefix ?? "", NumSuffix = io.numSuffix ?? "",
                NumFont = io.numFont ?? "", NumLayer = io.numLayer ?? ""
            };
        }

        // =======================================================================
        // 单刀（无模式）
        // =======================================================================
        static JmResult DoSingle(RhinoDoc doc, JmParams p)
        {
            // With direction confirmation on, a fourth prompt is added; N is the total step count
            // shown in each prompt.
            bool askSide = p.ConfirmDir;
            string N = askSide ? "4" : "3";

            List<RhinoObject> shapeObjs, innerObjs;
            if (!PickBatch(doc, p,
                "1/" + N + ": 框选要处理的线（外形、内孔、编号/开槽等一起框）",
                out shapeObjs, out innerObjs))
                return null;

            // All picked points are projected onto this plane, which is derived from the outlines.
            Plane plane = JmEngine.PlaneOf(shapeObjs, doc);

            var gp1 = new GetPoint();
            gp1.SetCommandPrompt("2/" + N + ": 点切割线的【第一点】(图形外面)");
            gp1.Get();
            if (gp1.CommandResult() != Result.Success) return null;
            Point3d P1 = gp1.Point();

            var gp2 = new GetPoint();
            gp2.SetCommandPrompt("3/" + N + ": 点切割线的【第二点】(穿过要切的料, 点到图形外面; 线不延长, 只切这一段)");
            gp2.SetBasePoint(P1, true);
            gp2.DrawLineFromPoint(P1, true);
            gp2.Get();
            if (gp2.CommandResult() != Result.Success) return null;
            Point3d P2 = gp2.Point();

            // Both clicks are projected onto the outline plane before the length check. Clicks
            // less than 0.1 apart are rejected, because the direction could not be unitized
            // reliably.
            P1 = plane.ClosestPoint(P1);
            P2 = plane.ClosestPoint(P2);
            if (P1.DistanceTo(P2) < 0.1)
            {
                RhinoApp.WriteLine("❌ 两个点太近了，无法生成切割线。");
                return null;
            }

            // N0 is the in-plane normal Z × D. On the world XY plane with D = (1,0,0), N0 =
            // (0,1,0), which is the left side of the drawn direction.
            Vector3d D = P2 - P1; D.Unitize();
            Vector3d N0 = Vector3d.CrossProduct(plane.ZAxis, D); N0.Unitize();

            if (askSide)
            {
                var gpSide = new GetPoint();
                gpSide.SetCommandPrompt("4/4: 在要移走的那一半上【点一下】");
                gpSide.Get();
                if (gpSide.CommandResult() != Result.Success) return null;
                // A negative dot product means the clicked point lies on the other side of the
                // line, so N0 is flipped to point toward the half the user wants moved.
                if (Vector3d.Multiply(N0, gpSide.Point() - P1) < 0) N0 = -N0;
            }

            JmLog.Write(string.Format(CultureInfo.InvariantCulture,
                "单刀: 两点 ({0:0.##},{1:0.##},{2:0.##}) → ({3:0.##},{4:0.##},{5:0.##})",
                P1.X, P1.Y, P1.Z, P2.X, P2.Y, P2.Z));

            // A finite cut runs from P1 (S0 = 0) to the second point (S1 = its distance), so only
            // the drawn segment cuts and the line is never extended.
            var cut = new JmCut { O = P1, D = D, N = N0, Finite = true,
                S0 = 0, S1 = P1.DistanceTo(P2) };
            return JmEngine.Run(doc, shapeObjs, innerObjs, new List<JmCut> { cut },
                plane, p, null, null, true, false);
        }

        // =======================================================================
        // 多线（无模式）
        // =======================================================================
        static JmResult DoMulti(RhinoDoc doc, JmParams p)
        {
            List<RhinoObject> shapeObjs, innerObjs;
            if (!PickBatch(doc, p,
                "1/2: 框选要处理的线（外形、内孔、编号/开槽等一起框）",
                out shapeObjs, out innerObjs))
                return null;

            // Outline Ids are kept so an outline that gets picked again is never used as a cut
            // line.
            var shapeIds = new HashSet<Guid>(shapeObjs.Select(o => o.Id));

            GetObject go = new GetObject();
            go.SetCommandPrompt("2/2: 选择【多根切割线】(可框选，按位置先后依次切割)");
            go.GeometryFilter = ObjectType.Curve;
            // Preselection is switched off, so objects still selected from step 1 are not taken as
            // cut lines.
            go.EnablePreSelect(false, true);
            go.DisablePreSelect();
            // At least one curve is required, with no upper limit.
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success || go.ObjectCount == 0) return null;

            var lines = new List<RhinoObject>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                RhinoObject o = go.Object(i).Object();
                if (o != null && !shapeIds.Contains(o.Id) && o.Geometry is Curve)
                    lines.Add(o);
            }
            if (lines.Count == 0)
            {
                RhinoApp.WriteLine("❌ 没有选到有效的切割线。");
                return null;
            }

            // Cut lines that were also boxed in step 1 are removed from the inner lines, so they
            // are not cut again as followers.
            var lineIds = new HashSet<Guid>(lines.Select(o => o.Id));
            innerObjs = innerObjs.Where(o => !lineIds.Contains(o.Id)).ToList();

            Plane plane = JmEngine.PlaneOf(shapeObjs, doc);
            // CutsFromLines projects the lines onto the plane and orders them across the outlines.
            List<JmCut> cuts = CutsFromLines(lines.Select(o => (Curve)o.Geometry), shapeObjs, plane);
            if (cuts.Count == 0)
            {
                RhinoApp.WriteLine("❌ 没有一根切割线可用。");
                return null;
            }

            JmLog.Write("多线: 切割线 " + lines.Count + " 根 → 可用 " + cuts.Count + " 刀");
            return JmEngine.Run(doc, shapeObjs, innerObjs, cuts,
                plane, p, lineIds, null, true, false);
        }

        // =======================================================================
        // 自动出线
        //
        // 只做一件事：读图，把每个图形自己排好切割线（图层「榫卯分割切割线」，
        // 线上带图形 Id）。不切、不生成榫卯——用户可以删几刀、微调位置、
        // 改长短、自己补几笔，改完再点按钮、选「按切割线切开」。
        // =======================================================================
        static void DoAutoLines(RhinoDoc doc, JmParams p)
        {
            List<RhinoObject> shapeObjs, innerObjs;
            // AutoCount is shown clamped to at least 2, the same floor FromIO applies.
            string how = p.AutoBy == 1
                ? "每个图形均分 " + Math.Max(2, p.AutoCount) + " 块"
                : "每个图形按最大块长 " + p.AutoMaxLen.ToString("0.##", CultureInfo.InvariantCulture);
            if (!PickBatch(doc, p,
                "框选要处理的线（外形、内孔、编号/开槽等一起框；" + how + " 自动排切割线，先不切）",
                out shapeObjs, out innerObjs))
                return;

            LinesResult lr = PreviewLines(doc, shapeObjs, innerObjs, p);

            // Several outlines can report the same note; each is printed once.
            foreach (string note in lr.Notes.Distinct())
                RhinoApp.WriteLine("⚠ 自动排刀：" + note + "。");

            string msg = lr.Lines == 0
                ? "自动：" + lr.Shapes + " 个图形都不用切(不超过最大块长)，没有生成切割线。"
                : "✅ 已生成 " + lr.Lines + " 条切割线(图层「" + CutLayer + "」，" + lr.Shapes + " 个图形"
                  + (lr.NoNeed > 0 ? "，其中 " + lr.NoNeed + " 个不用切" : "")
                  + ")。可以删掉、挪动、改长短，也可以自己补画线；改好后再点按钮，选「按切割线切开」。";
            RhinoApp.WriteLine(msg);
            JmLog.Write("自动出线: " + msg);
        }

        /// <summary>分析并把切割线画出来（图层「榫卯分割切割线」，线上带图形 Id、不切）。
        /// 这批图形已有的切割线先清掉再画——以最后一次为准。</summary>
        public static LinesResult PreviewLines(RhinoDoc doc, List<RhinoObject> shapeObjs,
                                               List<RhinoObject> innerObjs, JmParams p)
        {
            LinesResult lr = new LinesResult();

            Plane batchPlane = JmEngine.PlaneOf(shapeObjs, doc);
            int skippedShapes;
            // Returns one plan per outline group, holding the line segments to draw and an
            // optional note.
            List<JmEngine.JmPlan> plans = JmEngine.AutoPlan(doc, shapeObjs, innerObjs,
                                                             batchPlane, p, out skippedShapes);

            // The cut layer is created on demand, so PreviewLines works even on a fresh document.
            int layerIdx = doc.Layers.FindByFullPath(CutLayer, -1);
            if (layerIdx < 0)
            {
                var cutL = new Layer { Name = CutLayer, Color = Color.Red };
                layerIdx = doc.Layers.Add(cutL);
            }

            // Deleting the old lines and adding the new ones share one undo record, so one undo
            // restores the previous lines. The finally block always closes the record and redraws.
            uint urs = doc.BeginUndoRecord("榫卯分割-生成切割线");
            try
            {
                // Clearing the selection first leaves only the newly added lines selected at the
                // end.
                doc.Objects.UnselectAll();

                // 重生成时按切割线自身的引用清：属于这次批次里任一图形的都清掉
                // （不是清整个图层——其它图形的切割线不动）
                var shapeIds = new HashSet<string>(
                    plans.Select(pl => pl.Group.OuterObj.Id.ToString()));
                // Only lines owned by outlines in this batch are deleted, so a regeneration
                // replaces earlier lines for these outlines and leaves those of other outlines
                // alone.
                foreach (RhinoObject o in doc.Objects.FindByLayer(doc.Layers[layerIdx]) ?? new RhinoObject[0])
                    if (shapeIds.Contains(o.Attributes.GetUserString(KeyCut) ?? ""))
                        doc.Objects.Delete(o.Id, true);

                foreach (JmEngine.JmPlan pl in plans)
                {
                    lr.Shapes++;
                    if (!string.IsNullOrEmpty(pl.Note)) lr.Notes.Add(pl.Note);

                    // An outline with no planned lines counts as NoNeed. Any of its old lines were
                    // already removed above.
                    if (pl.Lines.Count == 0) { lr.NoNeed++; continue; }

                    // Every line of a plan carries the same source and follower lists, so
                    // whichever line CutByLines sees first can rebuild the whole group.
                    string shapeStr = string.Join(",", pl.Group.Sources.Select(o => o.Id.ToString()));
                    string followStr = string.Join(",", pl.Group.Followers.Select(f => f.Src.Id.ToString()));

                    foreach (Line ln in pl.Lines)
                    {
                        var attr = new ObjectAttributes { LayerIndex = layerIdx };
                        // Id 存成字符串，切的时候再 TryParse
                        attr.SetUserString(KeyCut, pl.Group.OuterObj.Id.ToString());
                        attr.SetUserString(KeyShape, shapeStr);
                        attr.SetUserString(KeyFollow, followStr);

                        // Only lines the document actually accepted are counted, recorded and
                        // selected.
                        Guid id = doc.Objects.AddLine(ln, attr);
                        if (id != Guid.Empty)
                        {
                            lr.Ids.Add(id);
                            lr.Lines++;
                            doc.Objects.Select(id);
                        }
                    }

                    JmLog.Write("  出线: 图形 " + pl.Group.OuterObj.Id + " " + pl.Lines.Count
                        + " 条" + (string.IsNullOrEmpty(pl.Note) ? "" : " —— " + pl.Note));
                }
            }
            finally
            {
                doc.EndUndoRecord(urs);
                doc.Views.Redraw();
            }

            return lr;
        }

        /// <summary>按当前图里的切割线切开图形（图层「榫卯分割切割线」）。
        /// 带图形 Id 的线归它的图形；没带 Id 的线（自己补画的）从哪个图形里穿过去就归哪个。</summary>
        public static JmResult CutByLines(RhinoDoc doc, JmParams p)
        {
            int layerIdx = doc.Layers.FindByFullPath(CutLayer, -1);
            // Every non-deleted curve on the cut layer is used, whether it was generated or
            // hand-drawn.
            List<RhinoObject> lines = layerIdx < 0 ? new List<RhinoObject>() :
                (doc.Objects.FindByLayer(doc.Layers[layerIdx]) ?? new RhinoObject[0])
                .Where(o => o.Geometry is Curve && !o.IsDeleted).ToList();
            if (lines.Count == 0)
            {
                RhinoApp.WriteLine("❌ 图里没有切割线(图层「" + CutLayer + "」)。先选自动模式点「生成切割线」。");
                return null;
            }

            // 线上只存了 Id 字符串，查表才有图形
            Func<string, List<RhinoObject>> objsOf = csv => (csv ?? "").Split(',')
                .Select(x => { Guid g; return Guid.TryParse(x, out g) ? doc.Objects.FindId(g) : null; })
                .Where(o => o != null && !o.IsDeleted).ToList();

            var byShape = new Dictionary<string, List<RhinoObject>>();
            var shapeOf = new Dictionary<string, List<RhinoObject>>();
            var followOf = new Dictionary<string, List<RhinoObject>>();
            var loose = new List<RhinoObject>();
            // Tagged lines are grouped by outline Id. The source and follower lists are read from
            // the first line seen for each outline; later lines of that outline are assumed to
            // carry the same lists.
            foreach (RhinoObject l in lines)
            {
                string key = l.Attributes.GetUserString(KeyCut);
                if (string.IsNullOrEmpty(key)) { loose.Add(l); continue; }
                if (!byShape.ContainsKey(key))
                {
                    byShape[key] = new List<RhinoObject>();
                    shapeOf[key] = objsOf(l.Attributes.GetUserString(KeyShape));
                    followOf[key] = objsOf(l.Attributes.GetUserString(KeyFollow));
                }
                byShape[key].Add(l);
            }

            // 没带图形 Id 的线：看它从哪个图形里穿过去
            int noShape = 0;
            // A hand-drawn line is claimed by the first outline its projected segment crosses.
            // Only outlines that already own at least one tagged line are candidates.
            foreach (RhinoObject l in loose)
            {
                Curve cur = (Curve)l.Geometry;
                string hit = null;
                foreach (KeyValuePair<string, List<RhinoObject>> kv in shapeOf)
                {
                    Guid sg;
                    RhinoObject so = Guid.TryParse(kv.Key, out sg) ? doc.Objects.FindId(sg) : null;
                    Curve sc = so == null || so.IsDeleted ? null : so.Geometry as Curve;
                    if (sc == null) continue;
                    Plane pl = JmEngine.PlaneOf(new List<RhinoObject> { so }, doc);
                    // 投影到图形所在平面；线不延长，所以只用线段那一截
                    Point3d A = pl.ClosestPoint(cur.PointAtStart);
                    Point3d B = pl.ClosestPoint(cur.PointAtEnd);
                    // The outline is projected onto its own plane, falling back to the unprojected
                    // curve if projection returns null. The endpoints are projected as well, so a
                    // line drawn slightly off-plane still intersects.
                    CurveIntersections ix = Intersection.CurveCurve(
                        Curve.ProjectToPlane(sc, pl) ?? sc,
                        new LineCurve(A, B), doc.ModelAbsoluteTolerance, doc.ModelAbsoluteTolerance);
                    if (ix != null && ix.Count > 0) { hit = kv.Key; break; }
                }
                if (hit == null) noShape++;   // 没穿过任何图形（留在图里不动）
                else byShape[hit].Add(l);
            }

            var res = new JmResult();
            uint urs = doc.BeginUndoRecord("榫卯分割-按切割线切开");
            // Works on a copy, so forcing multi-line mode and advancing StartNo per outline do not
            // change the caller's parameters. The caller reads the final number from res.NextNo.
            var q = p.Clone();
            q.Mode = 1;                  // 按多线模式切
            try
            {
                foreach (KeyValuePair<string, List<RhinoObject>> kv in byShape)
                {
                    List<RhinoObject> shapeObjs = shapeOf[kv.Key];
                    // If the outer outline is no longer among the live objects (deleted, or
                    // replaced by an earlier cut), its lines are skipped and a note is added.
                    if (!shapeObjs.Any(o => o.Id.ToString() == kv.Key))
                    {
                        res.Notes.Add("有 " + kv.Value.Count + " 条切割线对应的图形已经不在了(被删/被切过)，这几条没用上");
                        continue;
                    }
                    Plane plane = JmEngine.PlaneOf(shapeObjs, doc);
                    // Tagged lines are sorted ahead of hand-drawn ones. CutsFromLines takes its
                    // reference normal from the first line, so a generated line sets the side
                    // orientation for the whole group.
                    List<JmCut> cuts = CutsFromLines(kv.Value.OrderBy(o => string.IsNullOrEmpty(o.Attributes.GetUserString(KeyCut)) ? 1 : 0)
                        .Select(o => (Curve)o.Geometry), shapeObjs, plane);
                    if (cuts.Count == 0) continue;
                    JmResult shapeRes = JmEngine.Run(doc, shapeObjs, followOf[kv.Key],
                        cuts, plane, q, new HashSet<Guid>(kv.Value.Select(o => o.Id)), null, false, true);
                    Merge(res, shapeRes);
                    // Numbering continues across outlines. If the first outline's result reports
                    // NextNo 5, the next outline starts at 5.
                    if (shapeRes.Numbers > 0) q.StartNo = shapeRes.NextNo;   // 一次点下去的编号连着续
                }
            }
            finally { doc.EndUndoRecord(urs); }

            // Set from the running start value, so it stays correct even when the last outline
            // numbered nothing.
            res.NextNo = q.StartNo;
            if (noShape > 0) res.Notes.Add(noShape + " 条切割线没穿过任何图形，没用上(留在图里)");
            if (res.Missed > 0) res.Notes.Add(res.Missed + " 条切割线没碰到它的图形(挪出去了?)，跳过了");
            JmLog.Write("按线切: 线 " + lines.Count + " 条, 图形 " + byShape.Count + " 个, 没认领 " + noShape + ", 没碰到 " + res.Missed);
            return res;
        }

        // 把一个图形的结果并进总结果（ids/notes 都攒齐，编号 NextNo 在外面接）
        static void Merge(JmResult a, JmResult b)
        {
            // Counts are summed and lists concatenated. If several results carry an error, the
            // last non-empty one wins.
            if (b == null) return;
            a.Shapes += b.Shapes; a.Cuts += b.Cuts; a.Mouths += b.Mouths; a.Pieces += b.Pieces;
            a.Followers += b.Followers; a.Ungrouped += b.Ungrouped; a.Outside += b.Outside;
            a.Labels += b.Labels; a.Numbers += b.Numbers; a.Plain += b.Plain; a.Skipped += b.Skipped;
            a.Missed += b.Missed; a.AutoNoNeed += b.AutoNoNeed; a.NoSeparate += b.NoSeparate;
            a.Notes.AddRange(b.Notes); a.Ids.AddRange(b.Ids);
            if (!string.IsNullOrEmpty(b.Error)) a.Error = b.Error;
        }

        /// <summary>切割线 → JmCut（投影到平面上的线段）。
        /// N 统一朝第一条线的法向，一组线切出来的夹头朝向才一致。</summary>
        public static List<JmCut> CutsFromLines(IEnumerable<Curve> lines, List<RhinoObject> shapeObjs, Plane plane)
        {
            List<JmCut> raw = new List<JmCut>();
            Vector3d refN = Vector3d.Unset;

            foreach (Curve c in lines)
            {
                if (c == null) continue;
                // Only the endpoints are projected, so a curved or polyline cut line is treated as
                // the straight chord between its ends.
                Point3d A = plane.ClosestPoint(c.PointAtStart);
                Point3d B = plane.ClosestPoint(c.PointAtEnd);
                Vector3d D = B - A;
                double len = D.Length;
                // Lines whose projected ends coincide, such as one drawn along the plane's Z axis,
                // give no direction and are skipped.
                if (len < 1e-6) continue;

                D.Unitize();
                Vector3d N = Vector3d.CrossProduct(plane.ZAxis, D);
                N.Unitize();

                // The first valid line fixes refN, and later normals are flipped to agree with it.
                // Two parallel lines drawn in opposite directions give (0,1,0) and (0,-1,0), so
                // the second is flipped to (0,1,0).
                if (refN == Vector3d.Unset) refN = N;
                else if (Vector3d.Multiply(N, refN) < 0) N = -N;

                // The cut is centred on the segment. With A = (0,0) and B = (10,0), O = (5,0) and
                // the cut spans S = −5 to 5.
                raw.Add(new JmCut
                {
                    O = A + (B - A) * 0.5, D = D, N = N, Finite = true,
                    S0 = -len * 0.5, S1 = len * 0.5
                });
            }
            if (raw.Count == 0) return raw;

            // 按沿法向的位置排序，从一边起依次切
            BoundingBox bb = BoundingBox.Empty;
            foreach (RhinoObject o in shapeObjs) bb.Union(o.Geometry.GetBoundingBox(true));
            Point3d centre = bb.Center;
            return raw.OrderBy(c => Vector3d.Multiply(c.O - centre, refN)).ToList();
        }

        // =======================================================================
        // 选集 → (图形, 内部线)
        // =======================================================================
        /// <summary>选一批线，交给 Classify 分出图形轮廓和内部线。</summary>
        static bool PickBatch(RhinoDoc doc, JmParams p, string prompt,
            out List<RhinoObject> shapeObjs, out List<RhinoObject> innerObjs)
        {
            // Both outputs are null on every early return; callers check only the returned bool.
            shapeObjs = innerObjs = null;

            GetObject go = new GetObject();
            go.SetCommandPrompt(prompt);
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;     // 框选整根曲线（不分段）
            go.GroupSelect = true;          // 点一下就把一整组整体选中
            // Unlike DoMulti, preselected curves are accepted here, so the user can select first
            // and then run the command.
            go.EnablePreSelect(true, true);
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success || go.ObjectCount == 0) return false;

            var batch = new List<RhinoObject>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                RhinoObject o = go.Object(i).Object();
                if (o != null && !o.IsDeleted && o.Geometry is Curve) batch.Add(o);
            }
            if (batch.Count == 0) return false;

            // Classify can succeed and still leave a note, for example when the requested layer
            // was not found; the note is printed either way.
            bool ok = Classify(doc, batch, p.Layer, out shapeObjs, out innerObjs, out string note);
            if (!string.IsNullOrEmpty(note)) RhinoApp.WriteLine(note);
            JmLog.Write("选了 " + batch.Count + " 条线(闭合 " + batch.Count(o => ((Curve)o.Geometry).IsClosed)
                + "), 图层: " + string.Join(" / ", batch.GroupBy(o => o.Attributes.LayerIndex)
                    .Select(g => doc.Layers[g.Key].FullPath + "×" + g.Count()))
                + " → " + (ok ? "" : "✗ ") + (note ?? "").Replace("\n", " | "));
            return ok;
        }

        /// <summary>指定图层上有闭合线 → 当轮廓；没有就按包围盒最大的那条闭合线所在图层挑。
        /// 这里只挑线。</summary>
        public static bool Classify(RhinoDoc doc, List<RhinoObject> batch, string layer,
            out List<RhinoObject> shapeObjs, out List<RhinoObject> innerObjs, out string note)
        {
            shapeObjs = new List<RhinoObject>();
            innerObjs = new List<RhinoObject>();
            note = "";

            // Layers are compared by full path, so a nested layer is matched only by its full
            // path.
            Func<RhinoObject, string> layOf = o =>
            {
                Layer l = doc.Layers[o.Attributes.LayerIndex];
                return l != null ? l.FullPath : "";
            };

            // At least one closed curve is required, because only closed curves can become
            // outlines.
            List<RhinoObject> closedAll = batch.Where(o => o.Geometry is Curve c && c.IsClosed).ToList();
            if (closedAll.Count == 0)
            {
                note = "❌ 选中的线里没有闭合的线，没法当作要切开的图形（先把外形接成闭合线）。";
                return false;
            }

            string want = (layer ?? "").Trim();
            string useLayer = want;
            if (want.Length == 0 || !closedAll.Any(o => layOf(o) == want))
            {
                // Without a usable requested layer, the layer of the closed curve with the largest
                // bounding-box diagonal is used; ties go to the earliest picked curve.
                RhinoObject biggest = closedAll
                    .OrderByDescending(o => o.Geometry.GetBoundingBox(true).Diagonal.Length).First();
                useLayer = layOf(biggest);
                // The fallback is reported only when a layer was actually requested; with a blank
                // setting it happens silently.
                if (want.Length > 0)
                    note = "提示：选中的线里没有图层「" + want + "」上的闭合线，这次按最大那条闭合线所在的图层「" + useLayer + "」当轮廓图层。";
            }

            int openOnLayer = 0;
            // An outline must be both on the chosen layer and closed. Every other picked curve,
            // including open curves on that layer, becomes an inner line.
            foreach (RhinoObject o in batch)
            {
                bool onShape = layOf(o) == useLayer;
                bool isClosed = o.Geometry is Curve c && c.IsClosed;

                if (onShape && isClosed) { shapeObjs.Add(o); continue; }
                if (onShape) openOnLayer++;          // 在轮廓图层但不闭合
                innerObjs.Add(o);
            }

            string info = "轮廓图层「" + useLayer + "」：" + shapeObjs.Count + " 条闭合线作为图形轮廓，另有 "
                        + innerObjs.Count + " 条线跟随处理" + (openOnLayer > 0 ? "（其中 " + openOnLayer + " 条在轮廓图层上但没闭合）" : "") + "。";
            // A layer-fallback hint and the summary are joined by a newline; PickBatch replaces it
            // when logging.
            note = note.Length > 0 ? note + "\n" + info : info;
            return true;
        }

        // =======================================================================
        // 输出
        // =======================================================================
        static void Report(JmResult r)
        {
            if (r == null) return;

            // An error suppresses every other line of the report.
            if (!string.IsNullOrEmpty(r.Error))
            {
                RhinoApp.WriteLine("❌ " + r.Error);
                return;
            }

            if (r.Outside > 0)
                RhinoApp.WriteLine("提示：有 " + r.Outside + " 条线不在任何图形轮廓里面，保持原样不动。");

            if (r.Plain > 0)
                RhinoApp.WriteLine("⚠ 有 " + r.Plain + " 处刀口太窄，放不下一个接头(不到 2 个接头宽度)，那几处按平缝切开。");

            string msg = r.Shapes + " 个图形 / " + r.Cuts + " 刀(" + r.Mouths + " 个刀口) → "
                       + r.Pieces + " 块"
                       + (r.Followers > 0 ? "，连带处理 " + r.Followers + " 条内部线" : "")
                       + (r.Ungrouped > 0 ? "(其中 " + r.Ungrouped + " 条已自动解组)" : "")
                       + (r.Numbers > 0 ? "，编号 " + r.Numbers + " 个(两侧共 " + r.Labels + " 处)" : "");

            foreach (string n in r.Notes.Distinct())
                RhinoApp.WriteLine("⚠ 自动排刀：" + n + "。");

            if (r.NoSeparate > 0)
                RhinoApp.WriteLine("⚠ 有 " + r.NoSeparate + " 刀切到了料但没把它分开"
                    + "(切割线不延长：围边这类中间空的图形只切一条边还是一整块，线要画过两条边)，这几刀没切。");

            // The summary has three outcomes: nothing cut because auto mode found no outline over
            // length, nothing cut because no line crossed an outline, or success with the counts
            // built above.
            if (r.Mouths == 0 && r.AutoNoNeed > 0 && r.Cuts == 0)
                msg = "自动：" + r.AutoNoNeed + " 个图形都不超过最大块长，不用切，原样没动。";
            else if (r.Mouths == 0)
                msg = "❌ 没有切开：切割线没有穿过选中的图形(" + r.Shapes + " 个图形, " + r.Cuts + " 刀都没碰到)。"
                    + (r.Skipped > 0 ? " 另有 " + r.Skipped + " 个图形生成不了面(线未闭合/不共面/自相交)。" : "")
                    + "请确认切割线横穿图形(线不延长, 两头都要画到料的外面)、并且和图形在同一个平面上。";
            else
                msg = "✅ 分割完成：" + msg
                    + (r.AutoNoNeed > 0 ? "(另有 " + r.AutoNoNeed + " 个图形不超过最大块长，没动)" : "")
                    + "，图层保持原图层，原图形已删除。";

            RhinoApp.WriteLine(msg);
            JmLog.Write("结果: " + msg);
        }

        // =======================================================================
        // 自动出线结果
        // =======================================================================
        public class LinesResult
        {
            /// <summary>
            /// Shapes counts every planned outline, NoNeed the ones that needed no line, and Lines
            /// only the lines actually added, whose Ids are kept in Ids.
            /// </summary>
            public int Shapes, NoNeed, Lines;
            public List<string> Notes = new List<string>();
            public List<Guid> Ids = new List<Guid>();
        }
    }
}
