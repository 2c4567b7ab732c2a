/*
 * Runs a typing loop that turns short strings into edits on selected geometry. Each entry is first
 * tried as a multi-axis resize through ParseAxes, then as a single operation through Parse. A bare
 * letter reuses the numbers last stored for that operation in s_last, and QuickOpsCore.Check
 * validates the values. Axis sizes go to DoAxes and every other operation goes to Do. Both pick
 * objects, apply changes inside one undo record, then reselect the results so the next entry can
 * act on them. Letters are loaded once per Run from a text file and can be edited and saved back
 * from an option.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Geometry;

using Acute.Cmd._AcuteIni;

namespace Acute.Cmd.QuickOps
{
    ///----------<<<<<<<<<<< 快速操作 <<<<<<<<<<<<<
    // 敲一串字符, 改选中物体的一项几何参数 (偏移 / 长度 / 直径 / 倒角 / 放图形 /
    // 移动 / 复制 / 阵列 / 缩放 / 旋转 / 改宽高 / 等分 / 改字高 / 按距离排开)。
    public static class QuickOpsCommand
    {
        /// <summary>
        /// The path is resolved through AcuteIni.PathOf on every access, so loading and saving both
        /// use whatever that call returns at the time.
        /// </summary>
        private static string ConfigPath => AcuteIni.PathOf("RhinoQuickOps.txt");

        // 字母存在 TXT 里, 一行一个 功能=字母。
        private static Dictionary<QuickOp, string> LoadLetters()
        {
            // Starting from the defaults means any operation the file omits, or any line that
            // fails to parse, keeps its default letter.
            Dictionary<QuickOp, string> d = QuickOpsCore.DefaultLetters();
            try
            {
                // A missing file is not an error: the defaults simply pass through FixLetters
                // unchanged by the file.
                if (File.Exists(ConfigPath))
                    foreach (string raw in File.ReadAllLines(ConfigPath))
                    {
                        string ln = raw.Trim();
                        // Blank lines and lines starting with '#' are skipped, which is how the
                        // header line written by SaveLetters is ignored on reload.
                        if (ln.Length == 0 || ln.StartsWith("#")) continue;
                        int i = ln.IndexOf('=');
                        // A result of -1 (no '=') or 0 (nothing before '=') skips the line, so
                        // every accepted line has a non-empty key.
                        if (i <= 0) continue;
                        string k = ln.Substring(0, i).Trim();
                        // The letter is trimmed and upper-cased, so a line such as "K = r" gives
                        // key "K" and letter "R". The key match below is case-sensitive, and a
                        // later line for the same key overwrites an earlier one.
                        string v = ln.Substring(i + 1).Trim().ToUpperInvariant();
                        foreach (QuickOp op in QuickOpsCore.All)
                            if (QuickOpsCore.Key(op) == k) d[op] = v;
                    }
            }
            catch { }
            // Whatever was read passes through QuickOpsCore.FixLetters before use. This includes
            // entries kept before an exception that the empty catch swallowed.
            return QuickOpsCore.FixLetters(d);
        }

        /// <summary>
        /// Writes a '#' header followed by one key=letter line per operation, in QuickOpsCore.All
        /// order. Every operation must therefore have an entry in d.
        /// </summary>
        private static void SaveLetters(Dictionary<QuickOp, string> d)
        {
            List<string> lines = new List<string> { "# Acute 快速操作(QuickOps)的字母: 功能=字母。命令里「字母设置」改, 也可以手改。" };
            foreach (QuickOp op in QuickOpsCore.All) lines.Add(QuickOpsCore.Key(op) + "=" + d[op]);
            // A failed write only prints the error; the in-memory letters already changed by
            // EditLetters stay in effect for this run.
            try { File.WriteAllLines(ConfigPath, lines); }
            catch (Exception ex) { RhinoApp.WriteLine("❌ 字母设置没存上：" + ex.Message); }
        }

        private static void PrintUsage(Dictionary<QuickOp, string> d)
        {
            // Each operation's usage line is built from its current letter, so the help always
            // reflects reassigned letters.
            RhinoApp.WriteLine("—— 快速操作：敲 字母+数字，两个数用 * 隔开；只敲字母 = 沿用上次的数；回车结束 ——");
            foreach (QuickOp op in QuickOpsCore.All) RhinoApp.WriteLine("  " + QuickOpsCore.Usage(op, d[op]));
            RhinoApp.WriteLine("  先选好的对象直接用；做完结果保持选中，可以接着敲。字母在「字母设置」里改。");
        }

        // 一口气连着敲, 回车结束
        public static void Run()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // With no active document the command ends silently.
            if (doc == null) return;
            Dictionary<QuickOp, string> letters = LoadLetters();
            // The long example prompt is shown only until the first string is accepted; choosing
            // an option leaves it in place.
            bool first = true;
            for (;;)
            {
                GetString gs = new GetString();
                // The example prompt is built from the live letters, so it changes when letters
                // are reassigned.
                gs.SetCommandPrompt(first
                    ? "快速操作(敲 字母+数字, 如 " + letters[QuickOp.Offset] + "250 / " + letters[QuickOp.Rect]
                      + "300*200 / " + letters[QuickOp.SizeX] + "2000" + letters[QuickOp.SizeZ]
                      + "200; 「说明」看全部; 回车结束)"
                    : "接着敲(回车结束)");
                // Accepting nothing lets a plain Enter return something other than a string, which
                // ends the loop below.
                gs.AcceptNothing(true);
                int oUsage = gs.AddOption("说明");
                int oLetters = gs.AddOption("字母设置");
                GetResult res = gs.Get();
                if (res == GetResult.Option)
                {
                    // Options rebuild nothing themselves: a fresh GetString is made on the next
                    // pass, so edited letters take effect immediately.
                    if (gs.OptionIndex() == oUsage) PrintUsage(letters);
                    else if (gs.OptionIndex() == oLetters) EditLetters(letters);
                    continue;
                }
                // Enter, Escape or any other non-string result ends the whole command.
                if (res != GetResult.String) break;
                first = false;
                string input = gs.StringResult();

                // 改宽高长 (一次可以敲好几个方向)
                Dictionary<int, double> axes = QuickOpsCore.ParseAxes(input, letters);
                if (axes != null)
                {
                    bool posAx = true;
                    // Written as !(v > 0) so that NaN is rejected along with zero and negatives,
                    // since any comparison with NaN is false.
                    foreach (KeyValuePair<int, double> kv in axes) if (!(kv.Value > 0)) posAx = false;
                    if (!posAx) { RhinoApp.WriteLine("❌ 尺寸要大于 0。"); continue; }
                    // Each axis size is remembered under its SizeX/SizeY/SizeZ operation with NaN
                    // as the second value. This happens before DoAxes runs, so a later bare letter
                    // reuses it even if the pick is cancelled.
                    foreach (KeyValuePair<int, double> kv in axes) s_last[AxisOp(kv.Key)] = new[] { kv.Value, double.NaN };
                    try { DoAxes(doc, axes); }
                    catch (Exception ex) { RhinoApp.WriteLine("❌ 改尺寸出错：" + ex.Message); }
                    continue;
                }

                double v1, v2;
                QuickOp op = QuickOpsCore.Parse(input, letters, out v1, out v2);
                // QuickOp.None is the parser's sign that the text matched no letter.
                if (op == QuickOp.None) { RhinoApp.WriteLine("❌ 认不出「" + input + "」。点「说明」看全部敲法。"); continue; }
                // A NaN first value means only the letter was typed. Without a stored pair, the
                // NaN goes on to Check.
                if (double.IsNaN(v1) && s_last.TryGetValue(op, out double[] prev)) { v1 = prev[0]; v2 = prev[1]; } // 只敲字母 = 沿用上次
                string bad = QuickOpsCore.Check(op, v1, v2);
                // The error message ends with that operation's usage line, built with the current
                // letter.
                if (bad != null) { RhinoApp.WriteLine("❌ " + QuickOpsCore.Name(op) + "：" + bad + "。例：" + QuickOpsCore.Usage(op, letters[op])); continue; }
                // Values are stored only after Check accepts them, so s_last never holds a
                // rejected pair.
                s_last[op] = new[] { v1, v2 };

                if (QuickOpsCore.IsAxis(op))
                {
                    // Maps the single-axis operation to its index (SizeX 0, SizeY 1, SizeZ 2), the
                    // reverse of AxisOp. This lets one code path serve both typed forms.
                    try { DoAxes(doc, new Dictionary<int, double> { { op == QuickOp.SizeY ? 1 : (op == QuickOp.SizeX ? 0 : 2), v1 } }); }
                    catch (Exception ex) { RhinoApp.WriteLine("❌ 改尺寸出错：" + ex.Message); }
                    continue;
                }
                // Exceptions are caught per entry, so one failed edit prints a message and the
                // loop keeps running.
                try { Do(doc, op, v1, v2); }
                catch (Exception ex) { RhinoApp.WriteLine("❌ " + QuickOpsCore.Name(op) + "出错：" + ex.Message); }
            }
        }

        // 字母设置: 列出当前字母, 敲 旧=新 改, 回车存盘
        private static void EditLetters(Dictionary<QuickOp, string> letters)
        {
            // Edits go to a copy, so nothing reaches the caller's dictionary until the loop ends
            // with at least one accepted change.
            Dictionary<QuickOp, string> temp = new Dictionary<QuickOp, string>(letters);
            List<string> cur = new List<string>();
            foreach (QuickOp op in QuickOpsCore.All) cur.Add(QuickOpsCore.Name(op) + "=" + temp[op]);
            RhinoApp.WriteLine("现在的字母：" + string.Join("  ", cur));
            bool changed = false;
            for (;;)
            {
                GetString gs = new GetString();
                gs.SetCommandPrompt("敲 旧字母=新字母(如 R=F), 回车结束");
                gs.AcceptNothing(true);
                if (gs.Get() != GetResult.String) break;
                // Accepts letters only, in any case, with optional spaces around the '=', for
                // example "r = f".
                Match m = System.Text.RegularExpressions.Regex.Match(gs.StringResult() ?? "", @"^\s*([A-Za-z]+)\s*=\s*([A-Za-z]+)\s*$");
                if (!m.Success) { RhinoApp.WriteLine("❌ 格式是 旧字母=新字母, 如 R=F。"); continue; }
                QuickOp op = QuickOp.None;
                // Finds the operation whose current letter equals the old letters, ignoring case.
                // If several matched, the last one enumerated would win.
                foreach (KeyValuePair<QuickOp, string> kv in temp)
                    if (string.Equals(kv.Value, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) op = kv.Key;
                if (op == QuickOp.None) { RhinoApp.WriteLine("❌ 没有用字母「" + m.Groups[1].Value.ToUpperInvariant() + "」的功能。"); continue; }
                // Each change is tried on a further copy, and QuickOpsCore.CheckLetters returns a
                // reason string when the whole set is unacceptable. A rejected change leaves temp
                // untouched.
                Dictionary<QuickOp, string> test = new Dictionary<QuickOp, string>(temp);
                test[op] = m.Groups[2].Value.ToUpperInvariant();
                string bad = QuickOpsCore.CheckLetters(test);
                if (bad != null) { RhinoApp.WriteLine("❌ 没改：" + bad + "。"); continue; }
                temp = test;
                changed = true;
                RhinoApp.WriteLine("  " + QuickOpsCore.Name(op) + " 改成 " + temp[op]);
            }
            // If no change was accepted, there is nothing to save and the file is not rewritten.
            if (!changed) return;
            // The caller's dictionary is updated in place, so Run's letters variable sees the new
            // letters without reloading the file.
            foreach (QuickOp op in QuickOpsCore.All) letters[op] = temp[op];
            SaveLetters(letters);
            RhinoApp.WriteLine("✅ 字母已保存。");
        }

        // ---------------- 选取 ----------------

        private static ObjRef[] Pick(string prompt, ObjectType filter)
        {
            // Multi-pick used by the batch operations. Preselected objects are accepted, whole
            // groups are picked together, and existing selection is kept while adding more.
            GetObject go = new GetObject();
            go.SetCommandPrompt(prompt);
            go.GeometryFilter = filter;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.DeselectAllBeforePostSelect = false;
            // Needs at least one object and has no upper limit. Any other result, such as Escape,
            // returns null, which every caller treats as cancel.
            if (go.GetMultiple(1, 0) != GetResult.Object) return null;
            return go.Objects();
        }

        // 先选好了的直接用, 不再点
        private static ObjRef[] PickOne(string prompt, ObjectType filter)
        {
            // Objects already selected and matching the filter are returned without any prompt.
            // The ObjectType flags are tested bitwise, so a combined filter accepts any of its
            // types.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                List<ObjRef> pre = new List<ObjRef>();
                foreach (RhinoObject o in doc.Objects.GetSelectedObjects(false, false))
                    if (o != null && (o.ObjectType & filter) != 0) pre.Add(new ObjRef(o));
                if (pre.Count > 0) return pre.ToArray();
            }
            GetObject go = new GetObject();
            go.SetCommandPrompt(prompt);
            go.GeometryFilter = filter;
            go.SubObjectSelect = false;
            // Preselection is disabled here because an empty preselection was already handled
            // above. The pick takes a single object.
            go.EnablePreSelect(false, true);
            if (go.Get() != GetResult.Object) return null;
            return go.Objects();
        }

        // 当前视图的工作平面, 取不到就用世界 XY
        private static Plane CPlane(RhinoDoc doc)
        {
            // Any failure reading the active viewport, such as no active view, falls back to the
            // world XY plane.
            try { return doc.Views.ActiveView.ActiveViewport.ConstructionPlane(); }
            catch { return Plane.WorldXY; }
        }

        /// <summary>
        /// Formats with at most three decimals and no trailing zeros: 2.5 gives "2.5" and 1.23456
        /// gives "1.235".
        /// </summary>
        private static string F(double v)
        { return v.ToString("0.###"); }

        // 原物体的属性 (图层 / 颜色), 去掉群组
        private static ObjectAttributes AttrOf(RhinoDoc doc, Guid id)
        {
            RhinoObject src = doc.Objects.FindId(id);
            // The attributes are duplicated so later changes never touch the source object. A
            // missing source falls back to the document's default attributes.
            ObjectAttributes a = src == null ? doc.CreateDefaultAttributes() : src.Attributes.Duplicate();
            // Group membership is removed so that new curves made from a grouped object do not
            // join its group.
            a.RemoveFromAllGroups();
            return a;
        }

        // 基点已定, 再点一下出方向; 边走边预览
        private static Vector3d PickDir(string prompt, Point3d basePt, Action<GetPointDrawEventArgs, Vector3d> preview)
        {
            GetPoint gp = new GetPoint();
            gp.SetCommandPrompt(prompt);
            // The base point is fixed before picking, so only the direction from it matters; the
            // caller supplies the distance.
            gp.SetBasePoint(basePt, true);
            gp.DrawLineFromPoint(basePt, true);
            if (preview != null)
                gp.DynamicDraw += (s, e) =>
                {
                    Vector3d d = e.CurrentPoint - basePt;
                    // The preview is skipped while the cursor sits exactly on the base point,
                    // because a zero vector cannot be unitized.
                    if (d.Unitize()) preview(e, d);
                };
            // A click on the base point is refused and asked again. Any non-point result returns
            // Vector3d.Unset, which callers detect with IsValid.
            while (gp.Get() == GetResult.Point)
            {
                Vector3d d = gp.Point() - basePt;
                if (d.Unitize()) return d;
                RhinoApp.WriteLine("❌ 点在中心上了，分不出方向，再点一下。");
            }
            return Vector3d.Unset;
        }

        /// <summary>
        /// Unions the world-aligned accurate boxes of all picked objects and skips refs whose
        /// object is gone. With nothing usable the box stays Empty, which is not valid.
        /// </summary>
        private static BoundingBox BoxOf(ObjRef[] refs)
        {
            BoundingBox bb = BoundingBox.Empty;
            foreach (ObjRef r in refs)
            {
                RhinoObject o = r.Object();
                if (o != null) bb.Union(o.Geometry.GetBoundingBox(true));
            }
            return bb;
        }

        #region ---- 按间距排开 ----

        // 按工作平面上的包围盒排开, 每件之间隔 gap。
        // 一组(同一群组, 或单个物体)当一件。结果加进 result; 返回件数, 不到两件返回 -1
        public static int DistributeGap(RhinoDoc doc, ObjRef[] refs, Plane cp, bool alongX, double gap, List<Guid> result)
        {
            // Each piece is keyed by its first group index with a "g" prefix, or by its own id
            // with an "o" prefix. The prefixes keep the two kinds of key from colliding, and an
            // object in several groups is placed by its first group only.
            Dictionary<string, List<Guid>> groups = new Dictionary<string, List<Guid>>();
            Dictionary<string, BoundingBox> boxes = new Dictionary<string, BoundingBox>();
            foreach (ObjRef r in refs)
            {
                RhinoObject obj = r.Object();
                if (obj == null) continue;
                int[] gl = obj.Attributes.GetGroupList();
                string key = gl != null && gl.Length > 0 ? "g" + gl[0] : "o" + obj.Id;
                List<Guid> list;
                if (!groups.TryGetValue(key, out list)) { groups[key] = list = new List<Guid>(); boxes[key] = BoundingBox.Empty; }
                list.Add(obj.Id);
                // Boxes are taken in the construction plane's coordinates, so Min.X and Max.X are
                // extents along cp.XAxis rather than world X.
                BoundingBox bb = boxes[key]; bb.Union(obj.Geometry.GetBoundingBox(cp)); boxes[key] = bb;
            }
            // Fewer than two pieces returns -1 before anything is moved.
            if (groups.Count < 2) return -1;

            // 各件在轴向上的起止, 算出每件要挪的距离
            List<string> keys = new List<string>(groups.Keys);
            // mins and maxs share their index with keys, so shifts[n] returned by GapShifts
            // belongs to the piece keys[n].
            List<double> mins = new List<double>();
            List<double> maxs = new List<double>();
            foreach (string k in keys) { BoundingBox bb = boxes[k]; mins.Add(alongX ? bb.Min.X : bb.Min.Y); maxs.Add(alongX ? bb.Max.X : bb.Max.Y); }
            double[] shifts = QuickOpsCore.GapShifts(mins, maxs, gap);

            Vector3d dir = alongX ? cp.XAxis : cp.YAxis;
            for (int n = 0; n < keys.Count; n++)
            {
                // The shift is a signed distance along the plane axis, turned into one translation
                // shared by every object of that piece.
                Transform xf = Transform.Translation(dir * shifts[n]);
                foreach (Guid id in groups[keys[n]])
                {
                    // 不用挪的直接算进结果
                    if (Math.Abs(shifts[n]) < 1e-12) { result.Add(id); continue; }
                    // Transforming with deletion of the original returns a new id, which replaces
                    // the old one in the result.
                    Guid nid = doc.Objects.Transform(id, xf, true);
                    if (nid != Guid.Empty) result.Add(nid);
                }
            }
            return keys.Count;
        }
        #endregion

        // 轴号 → 对应的改尺寸操作
        private static QuickOp AxisOp(int axis)
        {
            // Only 0 and 1 are tested explicitly; any other index, 2 included, maps to SizeZ.
            return axis == 1 ? QuickOp.SizeY : (axis == 0 ? QuickOp.SizeX : QuickOp.SizeZ);
        }

        #region ---- 改宽高长 ----

        // axes: 0 = X / 1 = Y / 2 = Z.
        private static void DoAxes(RhinoDoc doc, Dictionary<int, double> axes)
        {
            List<string> tags = new List<string>();
            // Indexing "XYZ" by the axis gives its letter, so a map of {0: 2000, 2: 200} produces
            // the tag "改尺寸 X2000 Z200". Axis keys outside 0 to 2 would throw here.
            foreach (KeyValuePair<int, double> kv in axes) tags.Add("XYZ"[kv.Key] + F(kv.Value));
            string tag = "改尺寸 " + string.Join(" ", tags);
            ObjRef[] refs = Pick("选要" + tag + " 的模型(回车确认)", ObjectType.AnyObject);
            if (refs == null) return;
            Plane cp = CPlane(doc);
            BoundingBox box = BoundingBox.Empty;
            // The box is measured in construction-plane coordinates so the sizes being set are
            // along the plane's axes.
            foreach (ObjRef r in refs) { RhinoObject o = r.Object(); if (o != null) box.Union(o.Geometry.GetBoundingBox(cp)); }
            // One transform built from the combined box is applied to every object, so the
            // selection resizes as a whole rather than piece by piece.
            Transform xf = QuickOpsCore.FitAxes(cp, box, axes);
            // An invalid transform is FitAxes' sign that the selection has no extent along a
            // requested axis. Nothing is changed, and no undo record has been opened yet.
            if (!xf.IsValid)
            {
                RhinoApp.WriteLine("❌ 选中的东西在要改的方向上没有尺寸(比如平面图形改 Z)，改不了。");
                return;
            }
            List<Guid> result = new List<Guid>();
            // The finally block closes the undo record even if a transform throws, so one undo
            // reverses the whole resize.
            uint undo = doc.BeginUndoRecord("快速操作 " + tag);
            try
            {
                foreach (ObjRef r in refs)
                {
                    // Replacing the originals gives new ids, which are collected so the results
                    // can be reselected.
                    Guid nid = doc.Objects.Transform(r.ObjectId, xf, true);
                    if (nid != Guid.Empty) result.Add(nid);
                }
            }
            finally { doc.EndUndoRecord(undo); }
            doc.Objects.UnselectAll();
            foreach (Guid id in result) doc.Objects.Select(id);
            doc.Views.Redraw();
            // The reported original size is the pre-change box in construction-plane coordinates.
            RhinoApp.WriteLine("✅ " + tag + "：改了 " + result.Count + " 个(原来 "
                + F(box.Max.X - box.Min.X) + " × " + F(box.Max.Y - box.Min.Y) + " × " + F(box.Max.Z - box.Min.Z) + ")。");
        }
        #endregion

        #region ---- 偏移 / 改长度 / 改直径 / 倒角 ----

        private static void Do(RhinoDoc doc, QuickOp op, double v1, double v2)
        {
            // One tolerance and one construction plane are read up front and shared by every
            // branch below.
            double tol = doc.ModelAbsoluteTolerance;
            Plane cp = CPlane(doc);
            // The second value appears only when it is a number, so Rect with 300 and 200 gives
            // the name followed by " 300*200".
            string tag = QuickOpsCore.Name(op) + " " + F(v1) + (double.IsNaN(v2) ? "" : "*" + F(v2));
            List<Guid> result = new List<Guid>();
            string note = null;
            bool keepSel = false; // 点着倒角时, 结果不再选中
            // Zero means no undo record has been opened. The begin action opens one only when a
            // change is about to happen, so a cancelled pick leaves no empty undo entry, and the
            // finally block closes it only if it was opened.
            uint undo = 0;
            Action begin = () => undo = doc.BeginUndoRecord("快速操作 " + tag);
            try
            {
                switch (op)
                {
                    case QuickOp.Offset:
                    {
                        // 偏移 × N: 每根各偏 N 份
                        int times = double.IsNaN(v2) ? 1 : (int)v2;
                        ObjRef[] refs = PickOne("点要偏移 " + F(v1) + (times > 1 ? " ×" + times + " 次" : "") + " 的线", ObjectType.Curve);
                        if (refs == null) return;
                        List<Tuple<Guid, Curve>> cvs = new List<Tuple<Guid, Curve>>();
                        foreach (ObjRef r in refs) { Curve c = r.Curve(); if (c != null) cvs.Add(Tuple.Create(r.ObjectId, c)); }
                        // Shared by preview and commit so both produce the same offset. The
                        // curve's own plane normal is used unless the curve is straight or not
                        // planar, in which case the construction-plane normal is used.
                        Func<Curve, Point3d, double, Curve[]> off = (c, p, dist) =>
                        {
                            Plane pl;
                            Vector3d n = !c.IsLinear(tol) && c.TryGetPlane(out pl, tol) ? pl.Normal : cp.Normal;
                            // The normal is flipped to the construction plane's side so that the
                            // clicked side point is read the same way for every curve.
                            if (Vector3d.Multiply(n, cp.Normal) < 0) n = -n; // 法向朝工作平面这一侧
                            try { return c.Offset(p, n, dist, tol, CurveOffsetCornerStyle.Sharp); }
                            catch { return null; }
                        };
                        GetPoint gpp = new GetPoint();
                        gpp.SetCommandPrompt("点一下偏移到哪一侧");
                        // The live preview recomputes every offset copy on each mouse move, so it
                        // is drawn only for 30 curves or fewer.
                        if (cvs.Count <= 30) gpp.DynamicDraw += (s, e) =>
                        {
                            foreach (Tuple<Guid, Curve> t in cvs)
                                for (int n = 1; n <= times; n++)
                                {
                                    // Copy n sits at v1 times n from the source, so 250 with 3
                                    // copies gives offsets of 250, 500 and 750.
                                    Curve[] cs = off(t.Item2, e.CurrentPoint, v1 * n);
                                    if (cs != null) foreach (Curve c in cs) e.Display.DrawCurve(c, Preview, 2);
                                }
                        };
                        if (gpp.Get() != GetResult.Point) return;
                        Point3d pt = gpp.Point();
                        int fail = 0;
                        // The undo record opens only after the side point is picked, so cancelling
                        // at that prompt changes nothing.
                        begin();
                        foreach (Tuple<Guid, Curve> t in cvs)
                        {
                            // Attributes are fetched once per source curve and reused for all of
                            // its copies.
                            ObjectAttributes a = AttrOf(doc, t.Item1); // 偏出来的线 = 原图层 / 色
                            for (int n = 1; n <= times; n++)
                            {
                                Curve[] cs = off(t.Item2, pt, v1 * n);
                                // The fail count is per curve, not per copy; copies already added
                                // before the failure stay in the document.
                                if (cs == null || cs.Length == 0) { fail++; break; } // 偏不出来, 这根后面的也不偏了
                                foreach (Curve c in cs)
                                {
                                    Guid g = doc.Objects.AddCurve(c, a);
                                    if (g != Guid.Empty) result.Add(g);
                                }
                            }
                        }
                        note = "偏移了 " + cvs.Count + " 根" + (times > 1 ? "，每根 " + times + " 次" : "") + (fail > 0 ? "，" + fail + " 根偏不出来(距离太大?)" : "");
                        break;
                    }
                    case QuickOp.Length:
                    case QuickOp.Extend:
                    {
                        // Extend adds v1 to each end, with a negative value shortening. Length
                        // sets the total length to v1.
                        bool both = op == QuickOp.Extend; // 两头各加, 还是改总长
                        ObjRef[] refs = Pick(both ? "选要两头" + (v1 > 0 ? "加长 " : "缩短 ") + F(Math.Abs(v1)) + " 的直线(回车确认)" : "选要改成 " + F(v1) + " 长的直线(回车确认)", ObjectType.Curve);
                        if (refs == null) return;
                        int skip = 0, tooShort = 0;
                        begin();
                        foreach (ObjRef r in refs)
                        {
                            Curve cv = r.Curve();
                            Line ln;
                            LineCurve lc = cv as LineCurve;
                            // A LineCurve gives its line directly. Other open curves that are
                            // straight within tolerance are replaced by one line between their
                            // endpoints, so a straight polyline becomes a single line.
                            if (lc != null) ln = lc.Line;
                            else if (cv != null && !cv.IsClosed && cv.IsLinear(tol))
                                ln = new Line(cv.PointAtStart, cv.PointAtEnd);
                            else { skip++; continue; }
                            Line nl = both ? QuickOpsCore.ExtendBoth(ln, v1) : QuickOpsCore.SetLength(ln, v1);
                            // An invalid line from the core helpers is counted as shortened to
                            // nothing and leaves that curve unchanged.
                            if (!nl.IsValid) { tooShort++; continue; }
                            // Replace keeps the object's id, so the same id is added to the result
                            // for reselection.
                            if (doc.Objects.Replace(r.ObjectId, new LineCurve(nl))) result.Add(r.ObjectId);
                        }
                        note = "改了 " + result.Count + " 根" + (skip > 0 ? "，" + skip + " 根不是直线没改" : "") + (tooShort > 0 ? "，" + tooShort + " 根缩短后没有长度了，没改" : "");
                        break;
                    }
                    case QuickOp.Diameter:
                    {
                        ObjRef[] refs = Pick("选要改成直径 " + F(v1) + " 的圆 / 圆弧(回车确认)", ObjectType.Curve);
                        if (refs == null) return;
                        int skip = 0;
                        begin();
                        foreach (ObjRef r in refs)
                        {
                            // A null from SetDiameter is reported as not a circle or arc and
                            // skipped. The curve read from the ref is passed as is, even when
                            // null.
                            Curve nc = QuickOpsCore.SetDiameter(r.Curve(), v1, tol);
                            if (nc == null) { skip++; continue; }
                            if (doc.Objects.Replace(r.ObjectId, nc)) result.Add(r.ObjectId);
                        }
                        note = "改了 " + result.Count + " 个" + (skip > 0 ? "，" + skip + " 个不是圆 / 圆弧没改" : "");
                        break;
                    }
                    case QuickOp.Fillet:
                    case QuickOp.Chamfer:
                    {
                        bool fil = op == QuickOp.Fillet;
                        // With no preselected curve, corners are made by clicking. Otherwise the
                        // preselected curves are handled in batch through Pick, which picks them
                        // up.
                        if (!HasSelected(doc, ObjectType.Curve))
                        {
                            // 没先选线 → 就地点着倒; 先选了的照旧走批处理(下面)
                            keepSel = true;
                            note = ClickCorner(doc, fil, v1, tol, result, begin);
                        }
                        else
                        {
                            ObjRef[] refs = Pick("选要" + (fil ? "倒 R" : "倒斜角 ") + F(v1) + " 的多段线 / 矩形, 或两根线(回车确认)", ObjectType.Curve);
                            if (refs == null) return;
                            // Exactly two single-segment open curves get one corner between them;
                            // anything else has every corner of each curve treated.
                            if (refs.Length == 2 && IsSimpleOpen(refs[0].Curve(), tol) && IsSimpleOpen(refs[1].Curve(), tol))
                                note = PairCorner(doc, refs, fil, v1, tol, result, begin);
                            else
                                note = AllCorners(doc, refs, fil, v1, tol, result, begin);
                        }
                        break;
                    }
                    case QuickOp.Circle:
                    case QuickOp.Rect:
                    {
                        // 可以一口气放好几个: 点一下放一个, 接着点, 回车结束
                        bool rect = op == QuickOp.Rect;
                        // Placed shapes use the document's default attributes, not those of any
                        // selected object.
                        ObjectAttributes attr = doc.CreateDefaultAttributes();
                        for (;;)
                        {
                            GetPoint gp = new GetPoint();
                            gp.SetCommandPrompt((rect ? "点矩形" + (s_rectCorner ? "左下角" : "中心") + "的位置(" + F(v1) + "×" + F(v2) + ", 回车结束)" : "点圆心(直径 " + F(v1) + ", 回车结束)"));
                            gp.AcceptNothing(true);
                            // The toggle starts from the remembered base-point choice, which stays
                            // in s_rectCorner across entries and runs.
                            OptionToggle cornerOpt = new OptionToggle(s_rectCorner, "中心", "左下角");
                            if (rect) gp.AddOptionToggle("基点", ref cornerOpt);
                            gp.DynamicDraw += (s, e) =>
                            {
                                // The preview reads the live toggle value, so switching the base
                                // point updates the drawn rectangle before the next click.
                                if (rect) e.Display.DrawPolyline(QuickOpsCore.RectAt(cp, e.CurrentPoint, v1, v2, cornerOpt.CurrentValue), Preview, 2);
                                else e.Display.DrawCircle(new Circle(new Plane(e.CurrentPoint, cp.Normal), v1 / 2), Preview, 2);
                            };
                            GetResult radioRes = gp.Get();
                            // Choosing the option stores the new base point and restarts the
                            // prompt; any non-point result ends placement.
                            if (radioRes == GetResult.Option) { s_rectCorner = cornerOpt.CurrentValue; continue; }
                            if (radioRes != GetResult.Point) break;
                            // The undo record opens on the first placement only, so every shape
                            // placed in one entry is undone together.
                            if (undo == 0) begin();
                            Point3d p = gp.Point();
                            Guid g = rect ? doc.Objects.AddPolyline(QuickOpsCore.RectAt(cp, p, v1, v2, s_rectCorner), attr)
                                          : doc.Objects.AddCircle(new Circle(new Plane(p, cp.Normal), v1 / 2), attr);
                            if (g != Guid.Empty) result.Add(g);
                            // Redrawing after each placement shows the new shape before the next
                            // click.
                            doc.Views.Redraw();
                        }
                        note = "放了 " + result.Count + " 个" + (rect ? "矩形" : "圆");
                        break;
                    }
                    case QuickOp.Move:
                    case QuickOp.Copy:
                    case QuickOp.Array:
                    {
                        // 移动 / 复制 / 阵列: 点一下方向, 按间距走
                        bool copy = op != QuickOp.Move;
                        // For Array the first value is the count, with its fraction dropped, and
                        // the second is the spacing. Move and Copy make one step of v1.
                        int count = op == QuickOp.Array ? (int)v1 : 1;
                        double step = op == QuickOp.Array ? v2 : v1;
                        ObjRef[] refs = Pick("选要" + QuickOpsCore.Name(op) + "的对象(回车确认)", ObjectType.AnyObject);
                        if (refs == null) return;
                        BoundingBox bb = BoxOf(refs);
                        if (!bb.IsValid) return;
                        // The box center is only the start of the direction pick; the distance
                        // always comes from step.
                        Point3d bp = bb.Center;
                        Vector3d dir = PickDir("点一下" + QuickOpsCore.Name(op) + "的方向(" + (count > 1 ? count + " 份、" : "") + "间距 " + F(step) + ")",
                            bp, (e, d) =>
                            {
                                // The preview draws at most 50 moved boxes however large the count
                                // is.
                                for (int n = 1; n <= Math.Min(count, 50); n++)
                                {
                                    BoundingBox bm = bb;
                                    bm.Transform(Transform.Translation(d * step * n));
                                    e.Display.DrawBox(bm, Preview, 1);
                                }
                            });
                        if (!dir.IsValid) return;
                        begin();
                        for (int n = 1; n <= count; n++)
                        {
                            // Step n is measured from the original position, so Array 5 by 200
                            // places copies at 200, 400, 600, 800 and 1000.
                            Transform xf = Transform.Translation(dir * step * n);
                            foreach (ObjRef r in refs)
                            {
                                // Only Move deletes the originals. Copy and Array keep them and
                                // add new objects.
                                Guid nid = doc.Objects.Transform(r.ObjectId, xf, !copy);
                                if (nid != Guid.Empty) result.Add(nid);
                            }
                        }
                        note = copy ? "复制出 " + result.Count + " 个" : "移动了 " + result.Count + " 个";
                        break;
                    }
                    case QuickOp.Scale:
                    case QuickOp.Rotate:
                    case QuickOp.Width:
                    case QuickOp.Height:
                    case QuickOp.Size:
                    {
                        // 原地改 (选中的物体直接变)
                        // 大小 = 宽 × 高 同时改
                        ObjRef[] refs = Pick("选要" + QuickOpsCore.Name(op) + "的对象(回车确认)", ObjectType.AnyObject);
                        if (refs == null) return;
                        Transform xf;
                        if (op == QuickOp.Scale || op == QuickOp.Rotate)
                        {
                            // Scale and rotation both pivot on the world box center of the picked
                            // objects.
                            Point3d pivot = BoxOf(refs).Center;
                            xf = op == QuickOp.Scale
                                ? Transform.Scale(pivot, v1)
                                : Transform.Rotation(RhinoMath.ToRadians(v1), cp.Normal, pivot);
                        }
                        else
                        {
                            BoundingBox box = BoundingBox.Empty;
                            foreach (ObjRef r in refs) { RhinoObject o = r.Object(); if (o != null) box.Union(o.Geometry.GetBoundingBox(cp)); }
                            // NaN marks a dimension to leave alone: Width sets only w, Height sets
                            // only h from v1, and Size sets w from v1 and h from v2.
                            double w = op == QuickOp.Height ? double.NaN : v1;
                            double h = op == QuickOp.Width ? double.NaN : (op == QuickOp.Height ? v1 : v2);
                            xf = QuickOpsCore.FitSize(cp, box, w, h);
                            // An invalid transform from FitSize means the selection has no extent
                            // in a requested direction. Nothing has been changed or opened for
                            // undo at this point.
                            if (!xf.IsValid) { RhinoApp.WriteLine("❌ 选中的东西在这个方向上没有尺寸(是一根竖线 / 横线?)，改不了。"); return; }
                        }
                        begin();
                        foreach (ObjRef r in refs)
                        {
                            Guid nid = doc.Objects.Transform(r.ObjectId, xf, true);
                            if (nid != Guid.Empty) result.Add(nid);
                        }
                        note = "改了 " + result.Count + " 个";
                        break;
                    }
                    case QuickOp.GapX:
                    case QuickOp.GapY:
                    {
                        // 按间距沿 X / Y 排开, 群组当一件
                        bool alongX = op == QuickOp.GapX;
                        ObjRef[] refs = Pick("选要沿 " + (alongX ? "X" : "Y") + " 按间距 " + F(v1) + " 排开的对象(回车确认)", ObjectType.AnyObject);
                        if (refs == null) return;
                        // The undo record opens before the piece count is known; the finally block
                        // closes it in both outcomes.
                        begin();
                        int gn = DistributeGap(doc, refs, cp, alongX, v1, result);
                        // Returning here leaves note null, so no reselection or summary line
                        // follows this message.
                        if (gn < 0) { RhinoApp.WriteLine("❌ 至少要两件才能排开(一个群组算一件)。"); return; }
                        note = gn + " 件沿 " + (alongX ? "X" : "Y") + " 排开, 间距 " + F(v1);
                        break;
                    }
                    case QuickOp.Divide:
                    {
                        // 线等分: 断成几段, 原线删掉
                        int segs = (int)v1;
                        ObjRef[] refs = Pick("选要等分成 " + segs + " 段的线(回车确认)", ObjectType.Curve);
                        if (refs == null) return;
                        int skip = 0, split = 0;
                        begin();
                        foreach (ObjRef r in refs)
                        {
                            Curve cv = r.Curve();
                            // The end parameters are included. An open curve divided into 4 gives
                            // 5 parameters, and the two ends are removed below, leaving 3 cut
                            // points and 4 pieces.
                            double[] prm = cv == null ? null : cv.DivideByCount(segs, true);
                            if (prm == null || prm.Length < 2) { skip++; continue; }
                            List<double> cut = new List<double>(prm);
                            // A closed curve keeps every parameter as a cut, since it has no free
                            // ends to drop.
                            if (!cv.IsClosed) { cut.RemoveAt(cut.Count - 1); cut.RemoveAt(0); }
                            Curve[] pieces = cv.Split(cut);
                            // Curves that cannot be divided or split into at least two pieces are
                            // skipped and left untouched.
                            if (pieces == null || pieces.Length < 2) { skip++; continue; }
                            ObjectAttributes a = AttrOf(doc, r.ObjectId); // 断出来的几段 = 原图层 / 色
                            foreach (Curve p in pieces)
                            {
                                Guid g = doc.Objects.AddCurve(p, a);
                                if (g != Guid.Empty) result.Add(g);
                            }
                            // The original is deleted only after its pieces have been added.
                            doc.Objects.Delete(r.ObjectId, true);
                            split++;
                        }
                        note = split + " 根各断成 " + segs + " 段" + (skip > 0 ? "，" + skip + " 根断不开(太短?)" : "");
                        break;
                    }
                    case QuickOp.TextHeight:
                    {
                        // 文字字高; 标注不改
                        ObjRef[] refs = Pick("选要把字高改成 " + F(v1) + " 的文字(回车确认)", ObjectType.Annotation);
                        if (refs == null) return;
                        int skip = 0;
                        begin();
                        foreach (ObjRef r in refs)
                        {
                            // Only TextEntity objects are changed; other annotations passed by the
                            // filter, such as dimensions, are counted as skipped.
                            TextEntity te = r.Geometry() as TextEntity;
                            if (te == null) { skip++; continue; }
                            // The height is set on a duplicate, and Replace keeps the object's id.
                            TextEntity t2 = (TextEntity)te.Duplicate();
                            t2.TextHeight = v1;
                            if (doc.Objects.Replace(r.ObjectId, t2)) result.Add(r.ObjectId);
                        }
                        note = "改了 " + result.Count + " 个" + (skip > 0 ? "，" + skip + " 个不是文字(标注请用「改标注比例」)" : "");
                        break;
                    }
                }
            }
            finally
            {
                // This runs even when a branch returns early or throws, so an opened undo record
                // is always closed.
                if (undo != 0) doc.EndUndoRecord(undo);
            }
            // A null note means the operation was cancelled or produced no summary, so the
            // selection and view are left as they were.
            if (note == null) return;
            doc.Objects.UnselectAll();
            // Results are reselected so the next typed entry can act on them without picking
            // again.
            if (!keepSel) foreach (Guid id in result) doc.Objects.Select(id);
            doc.Views.Redraw();
            // The line is marked as failed when nothing was produced, even if the note explains
            // why.
            RhinoApp.WriteLine((result.Count > 0 ? "✅ " : "❌ ") + tag + "：" + note + "。");
        }

        // 开放的单根线 (不是三点以上的多段线)
        private static bool IsSimpleOpen(Curve c, double tol)
        {
            // Null or closed curves are rejected.
            if (c == null || c.IsClosed) return false;
            // A curve that is not a polyline, such as an arc or spline, counts as simple. A
            // polyline counts only with two points, which is a single segment.
            Polyline pl; return !c.TryGetPolyline(out pl) || pl.Count <= 2;
        }

        // 这根线要保留的一侧: 有选取点就用选取点; 没有就取离另一根线较远的那一端附近
        private static Point3d KeepPoint(ObjRef r, Curve c, Curve other)
        {
            // A curve picked by clicking has a valid selection point, and that point is used as
            // is.
            Point3d sp = r.SelectionPoint();
            if (sp.IsValid) return sp;
            double t0, t1;
            other.ClosestPoint(c.PointAtStart, out t0); other.ClosestPoint(c.PointAtEnd, out t1);
            // Keeps the end that lies farther from the other curve. If the start is 10 away and
            // the end 1 away, the point at 10% along the domain, near the start, is returned.
            bool keepStart = c.PointAtStart.DistanceTo(other.PointAt(t0)) >= c.PointAtEnd.DistanceTo(other.PointAt(t1));
            return c.PointAt(c.Domain.ParameterAt(keepStart ? 0.1 : 0.9));
        }

        private static bool HasSelected(RhinoDoc doc, ObjectType filter)
        {
            // Uses the same bitwise type test as PickOne, so the decision in Do matches what
            // PickOne would pick up.
            foreach (RhinoObject o in doc.Objects.GetSelectedObjects(false, false))
                if (o != null && (o.ObjectType & filter) != 0) return true;
            return false;
        }

        // 整条多段线的拐角都倒; 逐个 Replace
        private static string AllCorners(RhinoDoc doc, ObjRef[] refs, bool fil, double v, double tol, List<Guid> result, Action begin)
        {
            int skip = 0, skippedCorners = 0;
            // The undo record opens before the loop, and begin is expected to run only once per Do
            // call.
            begin();
            foreach (ObjRef r in refs)
            {
                Curve c = r.Curve();
                Curve nc = null; Polyline pl;
                if (fil)
                {
                    // Polylines go through FilletPolyline, which adds its count of skipped
                    // corners; any other curve goes through FilletCorners.
                    if (c != null && c.TryGetPolyline(out pl)) { int d, s; nc = QuickOpsCore.FilletPolyline(pl, v, out d, out s); skippedCorners += s; }
                    else nc = QuickOpsCore.FilletCorners(c, v, tol);
                }
                else
                {
                    // Chamfer only handles polylines, and its result is used only when the out
                    // count d is above zero. Any other curve is counted as skipped.
                    if (c != null && c.TryGetPolyline(out pl)) { int d, s; Polyline p2 = QuickOpsCore.ChamferPolyline(pl, v, out d, out s); skippedCorners += s; if (d > 0) nc = new PolylineCurve(p2); }
                }
                if (nc == null) { skip++; continue; }
                // Replace keeps the id, so a curve counts as done only when the replacement
                // succeeds.
                if (doc.Objects.Replace(r.ObjectId, nc)) result.Add(r.ObjectId);
            }
            return "改了 " + result.Count + " 个" + (skip > 0 ? "，" + skip + " 个倒不了(没有拐角 / 不是多段线 / 边太短)" : "") + (skippedCorners > 0 ? "，" + skippedCorners + " 个角边太短没倒" : "");
        }

        // 点着来: 先点一根线, 再点第二根线 (两根之间倒一个角), 或同一条拐角另一边的段 (倒那个角); 回车 = 刚点那条的所有拐角都倒
        private static string ClickCorner(RhinoDoc doc, bool fil, double v, double tol, List<Guid> result, Action begin)
        {
            string verb = fil ? "倒 R" + F(v) : "倒 " + F(v) + " 斜角";
            GetObject g1 = new GetObject();
            g1.SetCommandPrompt("点要" + verb + "的第一根线(多段线 / 矩形就点拐角一边的那段)");
            g1.GeometryFilter = ObjectType.Curve;
            g1.SubObjectSelect = false;
            // Preselection is off so the first curve comes from a click and carries a selection
            // point for the corner tests below.
            g1.EnablePreSelect(false, true);
            if (g1.Get() != GetResult.Object) return null;
            ObjRef a = g1.Object(0);
            GetObject g2 = new GetObject();
            g2.SetCommandPrompt("点第二根线, 或同一条拐角另一边那段(回车 = 刚点的这条所有拐角都倒)");
            g2.GeometryFilter = ObjectType.Curve;
            g2.SubObjectSelect = false;
            g2.EnablePreSelect(false, true);
            // Picking the same curve again is how a single corner of one polyline is chosen.
            g2.AlreadySelectedObjectSelect = true; // 刚点了的线可以再点一次
            // Keeping the first pick selected lets the second click land on it again.
            g2.DeselectAllBeforePostSelect = false;
            g2.AcceptNothing(true);
            GetResult res = g2.Get();
            // Enter at the second prompt treats every corner of the first curve.
            if (res == GetResult.Nothing) return AllCorners(doc, new[] { a }, fil, v, tol, result, begin);
            if (res != GetResult.Object) return null;
            ObjRef b = g2.Object(0);
            // Two different curves get one corner made between them, with the clicked points
            // deciding which sides are kept.
            if (a.ObjectId != b.ObjectId) return PairCorner(doc, new[] { a, b }, fil, v, tol, result, begin);

            // 同一条但点在拐角两边的段上 = 倒那个角; 没有选取点时分不出哪边, 不倒
            Point3d p1 = a.SelectionPoint(), p2 = b.SelectionPoint();
            // Without both selection points there is no way to tell which corner was meant, so
            // nothing is changed.
            if (!p1.IsValid || !p2.IsValid) return "同一条上倒一个角要点选: 两下分别点在拐角两边的段上";
            string bad;
            Curve c1 = QuickOpsCore.CornerOnCurve(a.Curve(), p1, p2, fil, v, tol, out bad);
            // A null curve from CornerOnCurve comes with a reason in bad, which becomes the note.
            if (c1 == null) return bad;
            // The undo record opens only once the new curve exists, so a refused corner leaves no
            // undo entry.
            begin();
            if (doc.Objects.Replace(a.ObjectId, c1)) result.Add(a.ObjectId);
            return "倒了 1 个角(" + (fil ? "R" + F(v) + " 圆角" : F(v) + "×" + F(v) + " 斜角") + ")";
        }

        // 两根线之间倒一个角: 两根线改好, 倒出的圆角 / 斜角线另加, 用第一根的图层 / 色
        private static string PairCorner(RhinoDoc doc, ObjRef[] refs, bool fil, double v, double tol, List<Guid> result, Action begin)
        {
            Curve ca = refs[0].Curve(), cb = refs[1].Curve();
            if (ca == null || cb == null) return "没取到线";
            // Each keep point marks the part of its curve to keep, taken from the click or, for
            // preselected curves, from the end farther from the other curve.
            Point3d keepA = KeepPoint(refs[0], ca, cb), keepB = KeepPoint(refs[1], cb, ca);
            Curve na, nb, nl; string bad;
            // On failure CornerBetween gives a reason in bad, and nothing has been changed yet.
            if (!QuickOpsCore.CornerBetween(ca, keepA, cb, keepB, fil, v, tol, out na, out nb, out nl, out bad))
                return bad;
            begin();
            if (doc.Objects.Replace(refs[0].ObjectId, na)) result.Add(refs[0].ObjectId);
            if (doc.Objects.Replace(refs[1].ObjectId, nb)) result.Add(refs[1].ObjectId);
            // The corner curve takes the first curve's layer and colour, with groups removed by
            // AttrOf.
            Guid lid = doc.Objects.AddCurve(nl, AttrOf(doc, refs[0].ObjectId));
            if (lid != Guid.Empty) result.Add(lid);
            return "两根线之间倒了 " + (fil ? "R" + F(v) + " 圆角" : F(v) + "×" + F(v) + " 斜角");
        }
        #endregion

        /// <summary>
        /// Remembers the last accepted pair of values per operation for the bare-letter shortcut.
        /// It is static, so it lasts across runs in the same session, and unused second values are
        /// stored as NaN.
        /// </summary>
        private static readonly Dictionary<QuickOp, double[]> s_last = new Dictionary<QuickOp, double[]>();

        // 放矩形的基点: true = 点的是左下角, false = 点的是中心
        private static bool s_rectCorner = false;

        /// <summary>
        /// One colour is used by every dynamic preview in the command.
        /// </summary>
        private static readonly System.Drawing.Color Preview = System.Drawing.Color.FromArgb(255, 120, 0);
    }
}
