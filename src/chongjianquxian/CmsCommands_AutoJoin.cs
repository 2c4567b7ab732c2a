/*
 * Joins selected curves across small gaps and rebuilds the results with one of up to twelve
 * numbered settings profiles, or opens a native profile panel when no profile is given. Run loads
 * the chosen profile from its own file, bridges nearby open ends with straight lines, joins at
 * model tolerance and rebuilds each joined curve, interpolating sampled points when rebuilding
 * fails. OpenPanel hands the stored profiles and shortcut names to a modeless native dialog and
 * polls it on Idle. When the dialog closes, it saves each profile, stages the count and lets
 * ApplyKeys rewrite the command aliases and the shortcut file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;

namespace Acute.Cmd.chongjianquxian
{
    /// <summary>
    /// All persistent state lives in files, except _pendingCount, which the panel's Idle handler
    /// sets before ApplyKeys reads it.
    /// </summary>
    public static class AutoJoinRebuild
    {
        /// <summary>
        /// Upper bound on profiles: it is the capacity of the arrays passed to the native panel and
        /// the ceiling applied to the stored count.
        /// </summary>
        private const int kMaxProfiles = 12;

        #region 主逻辑 (命令入口)

        /// <summary>命令入口：档位号 0 或回车打开档位管理面板；1 起的档位号直接按该档配置合并并重建。</summary>
        public static void Run()
        {
            Rhino.RhinoDoc doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null) return;

            Rhino.Input.Custom.GetInteger getProfile = new Rhino.Input.Custom.GetInteger();
            getProfile.SetCommandPrompt("档位号(0 或回车 = 打开档位管理面板)");
            getProfile.SetDefaultInteger(0);
            // Zero is allowed so that typing 0 opens the panel; negative numbers are refused by
            // the prompt itself.
            getProfile.SetLowerLimit(0, false);
            getProfile.AcceptNothing(true);
            Rhino.Input.GetResult pr = getProfile.Get();
            if (pr == Rhino.Input.GetResult.Cancel) return;

            // Any result other than a typed number, such as Enter accepted through AcceptNothing,
            // maps to 0 and so to the panel.
            int profileId = (pr == Rhino.Input.GetResult.Number) ? getProfile.Number() : 0;
            if (profileId <= 0)
            {
                OpenPanel();
                return;
            }

            // 加载选定档位的配置
            ScriptSettings settings = ScriptSettings.Load(profileId);

            // 选择对象 - 只能选择曲线
            Rhino.Input.Custom.GetObject getObject = new Rhino.Input.Custom.GetObject();
            getObject.SetCommandPrompt(string.Format("[第 {0} 档] 请选择要合并并重建的曲线", profileId));
            getObject.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            getObject.EnablePreSelect(true, true);

            // At least one curve is required; a maximum of 0 means there is no upper limit.
            if (getObject.GetMultiple(1, 0) != Rhino.Input.GetResult.Object) return;

            Rhino.DocObjects.ObjRef[] objs = getObject.Objects();
            List<Rhino.Geometry.Curve> crvList = new List<Rhino.Geometry.Curve>();
            List<Guid> objIds = new List<Guid>();

            // A null from ObjRef.Curve is skipped in both lists together, so crvList[i] and
            // objIds[i] stay paired.
            foreach (var oRef in objs)
            {
                var c = oRef.Curve();
                if (c != null) { crvList.Add(c); objIds.Add(oRef.ObjectId); }
            }

            if (crvList.Count == 0)
            {
                Rhino.RhinoApp.WriteLine("未选中任何有效曲线。");
                return;
            }

            // Rebuild needs more control points than the degree, so degree 3 with 3 points becomes
            // 4 points; the change stays in memory and is not saved to the profile.
            if (settings.PointCount <= settings.Degree)
            {
                settings.PointCount = settings.Degree + 1;
                Rhino.RhinoApp.WriteLine(string.Format("注意: 点数必须大于阶数，已自动调整重建点数为: {0}", settings.PointCount));
            }

            // === 仅选中 1 条曲线时直接重建 ===
            if (crvList.Count == 1)
            {
                Curve baseCrv = crvList[0];
                // A single curve skips gap bridging and joining and uses the settings as loaded,
                // without the degree clamp that BuildSingleOutputCurve applies.
                NurbsCurve rebuiltCrv = baseCrv.Rebuild(settings.PointCount, settings.Degree, true);

                if (rebuiltCrv != null)
                {
                    doc.Objects.AddCurve(rebuiltCrv);
                    // The original is removed only after the rebuilt curve has been added.
                    if (settings.DeleteOriginal) doc.Objects.Delete(objIds[0], true);
                    doc.Views.Redraw();
                    Rhino.RhinoApp.WriteLine(string.Format("操作完成：只选中了 1 条曲线，已使用配置 {0} 成功重建。", profileId));
                }
                else
                {
                    Rhino.RhinoApp.WriteLine("曲线重建失败。");
                }
                return;
            }

            // === 多曲线对象处理逻辑 (选中数量 >= 2) ===
            List<Curve> gapCurves = new List<Curve>();
            // Model tolerance decides both which gaps need a bridging line and the join tolerance;
            // the profile's Tolerance is the wider radius used to search for gaps.
            double absTol = doc.ModelAbsoluteTolerance;

            // 收集所有曲线的端点及其所属曲线索引
            List<EndPointData> endPoints = new List<EndPointData>();
            for (int i = 0; i < crvList.Count; i++)
            {
                var crv = crvList[i];
                // Closed curves add no endpoints, so nothing is ever bridged to them, but they
                // still go into the join.
                if (!crv.IsClosed)
                {
                    endPoints.Add(new EndPointData { Pt = crv.PointAtStart, CrvIndex = i });
                    endPoints.Add(new EndPointData { Pt = crv.PointAtEnd, CrvIndex = i });
                }
            }

            // 收集所有候选点对（距离 <= tolerance）
            var candidatePairs = new List<PointPair>();
            // Every pair of endpoints is compared, including the two ends of the same curve, so an
            // open curve whose own ends lie within Tolerance can be closed by a gap line; the cost
            // grows with the square of the endpoint count.
            for (int k = 0; k < endPoints.Count; k++)
            {
                for (int l = k + 1; l < endPoints.Count; l++)
                {
                    double dist = endPoints[k].Pt.DistanceTo(endPoints[l].Pt);
                    if (dist <= settings.Tolerance)
                    {
                        candidatePairs.Add(new PointPair { I = k, J = l, Dist = dist });
                    }
                }
            }

            // 按距离升序排序，优先匹配最近点对
            candidatePairs = candidatePairs.OrderBy(p => p.Dist).ToList();

            // 遍历排序后的点对，构建补线（跳过已用点或间距极小的点对）
            foreach (var pair in candidatePairs)
            {
                // Greedy matching takes pairs shortest first and uses each endpoint at most once,
                // so an end lying near two others is linked only to the closer one.
                if (endPoints[pair.I].Used || endPoints[pair.J].Used) continue;
                // Ends already within model tolerance need no line because JoinCurves closes that
                // gap itself, yet they are still marked used so no longer line starts from them;
                // with Tolerance 2.0 and model tolerance 0.01, a 1.5 gap gets a line and a 0.005
                // gap does not.
                if (pair.Dist > absTol)
                {
                    gapCurves.Add(new LineCurve(endPoints[pair.I].Pt, endPoints[pair.J].Pt));
                }
                endPoints[pair.I].Used = true;
                endPoints[pair.J].Used = true;
            }

            // 合并所有原始曲线和补线
            List<Curve> allCurvesToJoin = new List<Curve>(crvList);
            allCurvesToJoin.AddRange(gapCurves);

            // Gap lines end exactly on curve ends, so they join at model tolerance; false lets
            // JoinCurves reverse pieces as needed, and curves touching nothing come back as
            // separate results.
            Curve[] joinedCurves = Curve.JoinCurves(allCurvesToJoin, absTol, false);

            if (joinedCurves == null || joinedCurves.Length == 0)
            {
                Rhino.RhinoApp.WriteLine("合并失败，请检查曲线是否共面或满足条件。");
                return;
            }

            // 重建拟合输出：按档位保存的 阶数/点数 重建
            int successCount = 0;
            int failCount = 0;

            // Each joined result is rebuilt separately, and a null from BuildSingleOutputCurve is
            // only counted.
            foreach (var joinedCrv in joinedCurves)
            {
                Curve outputCurve = BuildSingleOutputCurve(joinedCrv, settings);
                if (outputCurve != null)
                {
                    doc.Objects.AddCurve(outputCurve);
                    successCount++;
                }
                else
                {
                    failCount++;
                }
            }

            if (settings.DeleteOriginal && failCount == 0)
            {
                foreach (var id in objIds) doc.Objects.Delete(id, true);
            }

            doc.Views.Redraw();
            Rhino.RhinoApp.WriteLine($"操作完成：成功合并并使用配置 {profileId} 输出了 {successCount} 条单段曲线。");

            if (failCount > 0)
            {
                Rhino.RhinoApp.WriteLine($"注意：有 {failCount} 条曲线无法转换为单段曲线，已跳过。");
            }
        }

        // ---------- 多档位管理面板 + 快捷键桥接 ----------
        // 打开时：把各档位已存的快捷键(若有)传进去 → 可直接修改/新设快捷键名，保存时撤换快捷键
        private static void OpenPanel()
        {
            string err;
            // The native library has to be loaded by full path before any DllImport call into it
            // can succeed.
            if (!RebuildNative.EnsureLoaded(out err))
            {
                Rhino.UI.Dialogs.ShowMessage(err, "合并并重建曲线");
                return;
            }
            int maxCap = kMaxProfiles;
            // The stored count is clamped to 1..12; with no key file, LoadCount supplies 8.
            int nIni = System.Math.Max(1, System.Math.Min(maxCap, LoadCount()));
            // The array always has full capacity so the panel can add profiles; slots past nIni
            // keep default values (zeros and a null key).
            var arr = new RebuildNative.RebuildProfile[maxCap];
            var keysMap = LoadKeys();
            for (int i = 0; i < nIni; i++)
            {
                var s = ScriptSettings.Load(i + 1);
                // TryGetValue leaves k null when a profile has no shortcut, which the ?? below
                // turns into an empty string.
                string k; keysMap.TryGetValue(i + 1, out k);
                arr[i] = new RebuildNative.RebuildProfile
                {
                    tol = s.Tolerance,
                    degree = s.Degree,
                    points = s.PointCount,
                    delOrig = s.DeleteOriginal ? 1 : 0,
                    key = k ?? "",
                };
            }

            int rc;
            // The dialog is modeless, so this call returns at once and results are fetched later
            // by polling; 1 means a panel is already open and 0 means it opened.
            try { rc = RebuildNative.ShowRebuildDialogModeless(arr, nIni); }
            catch (Exception pe) { Rhino.UI.Dialogs.ShowMessage("调用档位面板异常：" + pe.Message, "合并并重建曲线"); return; }
            if (rc == 1) { Rhino.RhinoApp.WriteLine("合并并重建曲线：面板已在打开状态。"); return; }
            if (rc != 0) { Rhino.RhinoApp.WriteLine("合并并重建曲线：面板打开失败。"); return; }

            // 面板靠轮询拿结果：Idle 事件里取回配置 + 选中档位 + 结果
            EventHandler onIdle = null;
            // onIdle is declared before it is assigned so that the lambda can unhook itself by
            // reference.
            onIdle = (sender, ev) =>
            {
                // A fresh array on each poll receives the panel's edited profiles, up to maxCap of
                // them.
                var profiles = new RebuildNative.RebuildProfile[maxCap];
                int outCount = 0, outSelected = 0, outcome = 0;
                int rc2;
                // An exception while polling unhooks the handler, so a failing panel is not polled
                // on every idle.
                try { rc2 = RebuildNative.RebuildDialogPoll(profiles, maxCap, ref outCount, ref outSelected, ref outcome); }
                catch { Rhino.RhinoApp.Idle -= onIdle; return; }
                if (rc2 == 0) return;                 // 面板未结束 → 下一次 idle 继续轮询
                Rhino.RhinoApp.Idle -= onIdle;        // 已结束 → 摘钩

                if (rc2 != 1) return;                 // 非正常结束 → 放弃
                int n = outCount;
                // outCount is the number of profiles the panel reports; zero or less saves nothing
                // and leaves the aliases untouched.
                if (n <= 0) return;

                // 落盘 + 收集各档快捷键 + 记住档位数
                var newKeys = new Dictionary<int, string>();
                for (int i = 0; i < n; i++)
                {
                    var d = profiles[i];
                    // Panel slot i is written to profile i+1, each profile to its own file.
                    new ScriptSettings
                    {
                        ProfileId = i + 1,
                        Tolerance = d.tol,
                        Degree = d.degree,
                        PointCount = d.points,
                        DeleteOriginal = d.delOrig != 0
                    }.Save();
                    // Blank shortcuts are left out of newKeys, which makes ApplyKeys remove any
                    // alias that profile had before.
                    string kk = (d.key ?? "").Trim();
                    if (kk.Length > 0) newKeys[i + 1] = kk;
                }
                // SaveCount must run before ApplyKeys, because ApplyKeys is where the count is
                // actually written to the key file.
                SaveCount(n);
                ApplyKeys(newKeys);

                // Settings were saved above whatever the outcome, so even a cancel keeps the
                // edits; outcome 1 also runs the command with the chosen profile through
                // RunScript.
                if (outcome == 1)
                {
                    int chosen = outSelected + 1;     // 面板 0 起 → 档位号 1 起
                    Rhino.RhinoApp.WriteLine(string.Format("合并并重建曲线：使用第 {0} 档。", chosen));
                    Rhino.RhinoApp.RunScript(string.Format("_chongjianquxian {0}", chosen), false);
                }
                else if (outcome == 2)
                    Rhino.RhinoApp.WriteLine("合并并重建曲线：档位设置已保存。");
                else
                    Rhino.RhinoApp.WriteLine("合并并重建曲线：已取消(档位设置已记住)。");
            };
            Rhino.RhinoApp.Idle += onIdle;
        }

        // ---------- 档位数与快捷键存储 ----------
        // C:\Acute\Rhino\ini\rebuild_profile_keys.ini：Count=档位数，其余行为 档位号=快捷键名。
        private static string KeyStore
        {
            // This is recomputed and the folder recreated on every access; a failure to create the
            // folder is ignored and shows up later as a failed read or write.
            get
            {
                string dir = "C:\\Acute\\Rhino\\ini";
                try { Directory.CreateDirectory(dir); } catch { }
                return Path.Combine(dir, "rebuild_profile_keys.ini");
            }
        }

        private static int LoadCount()
        {
            try
            {
                // Returns 8 when the file is missing or unreadable, or when it has no positive
                // Count line; the first valid Count line wins.
                if (!File.Exists(KeyStore)) return 8;
                foreach (var raw in File.ReadAllLines(KeyStore))
                {
                    string ln = raw.Trim();
                    int c;
                    if (ln.StartsWith("Count=", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(ln.Substring(6).Trim(), out c) && c > 0) return c;
                }
            }
            catch { }
            return 8;
        }

        /// <summary>
        /// Only stages the count; ApplyKeys writes it on its next rewrite of the key file.
        /// </summary>
        private static void SaveCount(int n)
        {
            _pendingCount = n;
        }

        // ---------- 快捷键读写 ----------

        private static Dictionary<int, string> LoadKeys()
        {
            // Parses profile=shortcut lines and skips blank lines, section headers, lines starting
            // with ';' and the Count line, so "3=rb" maps profile 3 to "rb"; a later line for the
            // same profile overwrites an earlier one, and a missing or unreadable file yields an
            // empty map.
            var map = new Dictionary<int, string>();
            try
            {
                if (!File.Exists(KeyStore)) return map;
                foreach (var raw in File.ReadAllLines(KeyStore))
                {
                    string ln = raw.Trim();
                    if (ln.Length == 0) continue;
                    if (ln[0] == '[' || ln[0] == ';') continue;
                    if (ln.StartsWith("Count=", StringComparison.OrdinalIgnoreCase)) continue;
                    int eq = ln.IndexOf('=');
                    if (eq <= 0) continue;
                    int pid;
                    string k = ln.Substring(eq + 1).Trim();
                    if (int.TryParse(ln.Substring(0, eq).Trim(), out pid) && k.Length > 0)
                        map[pid] = k;
                }
            }
            catch { }
            return map;
        }

        // 改键即换映射：删旧快捷键映射，建新快捷键映射；随后写回快捷键存储文件
        private static void ApplyKeys(Dictionary<int, string> newKeys)
        {
            // The old mapping is read from the file as it stands before this call rewrites it.
            var oldKeys = LoadKeys();

            int added = 0, removed = 0;

            // ① 删除档位不存在/已改名的旧快捷键映射
            foreach (var kv in oldKeys)
            {
                string nk;
                // Shortcut names compare case-insensitively; a shortcut moved from profile 1 to
                // profile 2 is deleted here and then added again in the next loop.
                bool same = newKeys.TryGetValue(kv.Key, out nk) &&
                            string.Equals(nk, kv.Value, StringComparison.OrdinalIgnoreCase);
                if (!same)
                {
                    try {
                        if (Rhino.ApplicationSettings.CommandAliasList.Delete(kv.Value))
                            removed++;
                    } catch { }
                }
            }

            // ② 安装/刷新当前档位快捷键映射
            foreach (var kv in newKeys)
            {
                // Each shortcut becomes a command alias whose macro runs the command with its
                // profile number, for example "_chongjianquxian 3".
                string macro = "_chongjianquxian " + kv.Key;
                try
                {
                    string existing = Rhino.ApplicationSettings.CommandAliasList.GetMacro(kv.Value);
                    // An alias that already points at the right macro is left alone and not
                    // counted; an alias with a different macro is updated and counted as added.
                    if (existing == null)
                    {
                        if (Rhino.ApplicationSettings.CommandAliasList.Add(kv.Value, macro)) added++;
                    }
                    else if (existing != macro)
                    {
                        if (Rhino.ApplicationSettings.CommandAliasList.SetMacro(kv.Value, macro)) added++;
                    }
                }
                catch { }
            }

            // ③ 写回快捷键存储文件
            try
            {
                // The whole file is replaced: a header, then Count only if one was staged (the
                // initial -1 means none), then one line per shortcut.
                var lines = new List<string>();
                lines.Add("[ProfileKeys]");
                if (_pendingCount > 0) lines.Add("Count=" + _pendingCount.ToString());
                foreach (var kv in newKeys)
                    lines.Add(kv.Key.ToString() + "=" + kv.Value);
                File.WriteAllLines(KeyStore, lines, System.Text.Encoding.UTF8);
            }
            catch { }

            if (added > 0 || removed > 0)
                Rhino.RhinoApp.WriteLine(string.Format("档位快捷键：新增/更新 {0} 个，移除 {1} 个。", added, removed));
        }

        #endregion

        #region 辅助数据结构和方法 (简化版)

        // 辅助类：表示曲线端点
        private class EndPointData
        {
            /// <summary>
            /// EndPointData is a class, not a struct, so that assigning Used through endPoints[i]
            /// changes the stored entry.
            /// </summary>
            public Point3d Pt;
            public int CrvIndex;
            public bool Used;
        }

        // 辅助类：表示一对候选点对
        private class PointPair
        {
            public int I;
            public int J;
            public double Dist;
        }

        #endregion

        /// <summary>
        /// Holds -1 until the panel reports a count; SaveCount sets it and ApplyKeys reads it.
        /// </summary>
        private static int _pendingCount = -1;

        // 输出构建：保持严格单条曲线，直接按保存的阶数和点数重建
        private static Curve BuildSingleOutputCurve(Curve curve, ScriptSettings settings)
        {
            if (curve == null) return null;

            // Degree is clamped to at least 1 and the point count to at least degree+1, so degree
            // 0 with 1 point becomes degree 1 with 2 points.
            int degree = Math.Max(1, settings.Degree);
            int pointCount = Math.Max(settings.PointCount, degree + 1);

            NurbsCurve rebuilt = curve.Rebuild(pointCount, degree, true);
            if (rebuilt != null)
            {
                NurbsCurve single = rebuilt.ToNurbsCurve();
                if (single != null) return single;
            }

            // When Rebuild fails, pointCount samples are taken and a curve of the same degree is
            // interpolated through them; the count check ensures there are enough points for that
            // degree.
            List<Point3d> sampledPoints = SampleCurvePoints(curve, pointCount);
            if (sampledPoints.Count >= degree + 1)
            {
                Curve interpolated = Curve.CreateInterpolatedCurve(sampledPoints, degree);
                if (interpolated != null)
                {
                    NurbsCurve interpolatedNurbs = interpolated.ToNurbsCurve();
                    if (interpolatedNurbs != null) return interpolatedNurbs;
                }
            }

            // A null here is counted by Run as a failure.
            return null;
        }

        private static List<Point3d> SampleCurvePoints(Curve curve, int pointCount)
        {
            List<Point3d> pts = new List<Point3d>();
            // Fewer than two points, or a domain that does not increase, gives an empty list,
            // which the caller's count check then rejects.
            if (curve == null || pointCount < 2) return pts;

            Interval dom = curve.Domain;
            if (!dom.IsIncreasing) return pts;

            // Samples are evenly spaced in normalized parameter, not in arc length: 5 points on
            // domain [0,10] land at t = 0, 2.5, 5, 7.5 and 10.
            for (int i = 0; i < pointCount; i++)
            {
                double t = (pointCount == 1)
                    ? dom.T0
                    : dom.ParameterAt(i / (double)(pointCount - 1));
                pts.Add(curve.PointAt(t));
            }

            return pts;
        }
    }

    /// <summary>
    /// Holds one profile's settings, stored as four lines in this order: tolerance, degree, point
    /// count, delete flag.
    /// </summary>
    public class ScriptSettings
    {
        // 第 N 档的配置文件路径
        private static string GetFilePath(int profileId)
        {
            // Each profile number gets its own file name, resolved through AcuteIni.PathOf.
            return Acute.Cmd._AcuteIni.AcuteIni.PathOf(string.Format("Rhino8_AutoJoinRebuildSettings_Profile{0}.txt", profileId), null, null);
        }

        public static ScriptSettings Load(int profileId)
        {
            ScriptSettings s = new ScriptSettings { ProfileId = profileId };
            string path = GetFilePath(profileId);
            // A missing file, fewer than four lines or a read error leaves every default in place;
            // otherwise each line is parsed on its own, and a bad line keeps only its own default.
            if (File.Exists(path))
            {
                try
                {
                    string[] lines = File.ReadAllLines(path);
                    if (lines.Length >= 4)
                    {
                        double t;
                        if (double.TryParse(lines[0], out t)) s.Tolerance = t;
                        int d;
                        if (int.TryParse(lines[1], out d)) s.Degree = d;
                        int p;
                        if (int.TryParse(lines[2], out p)) s.PointCount = p;
                        bool del;
                        if (bool.TryParse(lines[3], out del)) s.DeleteOriginal = del;
                    }
                }
                catch { }
            }
            return s;
        }

        public void Save()
        {
            try
            {
                // The line order must match the order in which Load reads the values.
                string[] lines = {
                    Tolerance.ToString(),
                    Degree.ToString(),
                    PointCount.ToString(),
                    DeleteOriginal.ToString()
                };
                // Write errors are swallowed, so a failed save produces no message.
                File.WriteAllLines(GetFilePath(ProfileId), lines);
            }
            catch { }
        }

        // 档位号（从 1 起）
        public int ProfileId { get; set; } = 1;

        /// <summary>
        /// These are the values Load keeps when a file or a line is missing.
        /// </summary>
        public double Tolerance { get; set; } = 2.0;
        public int Degree { get; set; } = 2;
        public int PointCount { get; set; } = 6;
        public bool DeleteOriginal { get; set; } = true;
    }

    // ---------- 连接 AcuteRHEngine.dll 的管理面板 ----------
    public static class RebuildNative
    {
        /// <summary>
        /// Used only to load the native library by full path.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string p);

        /// <summary>
        /// Shows the profile panel without blocking; profiles is marshaled in both directions and n
        /// is the number of valid entries.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("AcuteRHEngine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int ShowRebuildDialogModeless([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] RebuildProfile[] profiles, int n);

        /// <summary>
        /// Checks the panel without blocking: the caller treats 0 as still open and 1 as a normal
        /// close, which fills profiles up to cap along with the profile count, the 0-based selected
        /// index and the outcome code.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("AcuteRHEngine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int RebuildDialogPoll(
            [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] RebuildProfile[] profiles, int cap,
            ref int outCount, ref int outSelected, ref int outcome);

        // 定位 AcuteRHEngine.dll 并 LoadLibrary(依次尝试环境变量 ACUTERH_DIR、程序集目录和固定目录)。
        private static bool _loaded = false;
        /// <summary>
        /// After a successful load, _loaded makes later calls return at once; a failed search is
        /// repeated on every call.
        /// </summary>
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;

            var cands = new System.Collections.Generic.List<string>();
            string env = System.Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) cands.Add(env);
            try
            {
                string asmDir = System.IO.Path.GetDirectoryName(typeof(RebuildNative).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir))
                {
                    cands.Add(asmDir);
                    cands.Add(System.IO.Path.Combine(asmDir, "AcuteRH"));
                }
            }
            catch { }
            cands.Add("E:\\AcuteRH\\bin");
            cands.Add("C:\\Acute\\Rhino\\bin");
            cands.Add("D:\\AcuteRH\\bin");
            cands.Add("E:\\Scripts\\AcuteRH\\bin");

            // The first candidate folder whose file loads wins; loading it by full path means the
            // DllImport declarations, which name the library without a path, find the module
            // already in the process.
            foreach (var d in cands)
            {
                try
                {
                    string full = System.IO.Path.Combine(d, "AcuteRHEngine.dll");
                    if (System.IO.File.Exists(full) && LoadLibraryW(full) != IntPtr.Zero) { _loaded = true; return true; }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll。请确认 C:\\Acute\\Rhino\\bin 下有它，然后重启 Rhino。";
            return false;
        }

        /// <summary>
        /// This layout must match the native struct field for field: sequential, UTF-16, the delete
        /// flag as an int 0/1 and the shortcut as an inline buffer of 32 characters.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public struct RebuildProfile
        {
            public double tol;
            public int degree;
            public int points;
            public int delOrig;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)]
            public string key;
        }
    }
}
