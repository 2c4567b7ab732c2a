/*
 * Labels selected sheet-metal parts with text built from a field table. Run loads settings from a
 * config file, opens a modeless native panel and polls it on each Rhino idle tick. Once the panel
 * is confirmed, Execute collects the selection, BuildUnits turns it into parts (groups, single
 * objects, and loose curves joined into closed outlines), SortUnits orders them, and one
 * TextEntity per part is added under a single undo record. Each label carries a UserString holding
 * its part's XY box, which IsInfoText and BelongsTo use later to find and replace old labels.
 * After writing, incrementing fields are advanced past the numbers used and saved, so the next run
 * continues the sequence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Acute.Cmd._AcuteIni;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.PartInfo
{
    /// <summary>
    /// 零件信息。
    /// 选中零件（闭合线 / 块 / 群组 / 面，可框选），在每个零件的包围盒旁，按「字段表」写一行/几行文字。
    /// 字段表可加字段：有名字就写「名字：值」（比如 材料：1.00mm.THK.加工材料），没名字就只写值。
    /// 带数字的值会自动编号（每个零件加一个步长）：1,2,3… 也能写 J1-1,J1-2,…
    /// 参数面板是原生窗口。
    /// </summary>
    public static class PartInfoEngine
    {
        /// <summary>
        /// Its value is the part box as "minX,minY,maxX,maxY"; Execute writes it and BelongsTo
        /// reads it back.
        /// </summary>
        const string kTag = "AcutePartInfo"; // 看是否留过标注用的 UserString
        const string kDefaultFont = "Microsoft YaHei";
        /// <summary>
        /// Same format ParseFields reads: one field per line, with show flag, increment flag, name
        /// and value separated by tabs. Only the first row increments, so default labels count 1,
        /// 2, 3 per part.
        /// </summary>
        const string kDefaultFields = "1\t1\t编号\t1\n1\t0\t材料\t1.00mm.THK.加工材料\n1\t0\t数量\t1\n1\t0\t工艺\t激光+折弯\n1\t0\t注意\t无";

        /// <summary>
        /// One row of the label: Show hides the row without deleting it, and Inc makes the last
        /// digit run of Value count up per part.
        /// </summary>
        public class Field
        {
            public bool Show = true, Inc;
            public string Name = "", Value = "";
        }

        /// <summary>
        /// Settings shared by the panel, the config file and Execute. LoadCfg and FromIO clamp them
        /// to the ranges noted on each field.
        /// </summary>
        public class Opt
        {
            /// <summary>
            /// 0 lets Execute derive the height from the median part size.
            /// </summary>
            public double TextHeight;
            /// <summary>
            /// Distance from the part's bottom edge to the label top; 0 means use the text height.
            /// </summary>
            public double Gap;
            public int Place;   // 0 零件外下方 / 1 零件内
            public int Align;   // 0 居中 / 1 左对齐
            public int Order;   // 0 自动（按行）/ 1 按列 / 2 选择顺序
            public bool Group;
            /// <summary>
            /// Amount added per part to incrementing fields; kept at least 1.
            /// </summary>
            public int Step = 1;
            public bool Replace = true;
            public string FontName = kDefaultFont;
            public string LayerName = ""; // 标注所在图层
            /// <summary>
            /// Each new Opt parses its own copy of the defaults, so editing one instance's fields
            /// never changes another's.
            /// </summary>
            public List<Field> Fields = ParseFields(kDefaultFields);
        }

        /// <summary>
        /// One part found in the selection: the XY box its label is placed against and matched by,
        /// and the object ids that grouping ties to the label.
        /// </summary>
        class Unit
        {
            public BoundingBox Box;
            public int Layer;    // 零件自身图层
            /// <summary>
            /// Smallest selection index among the part's objects; only used when Order is 2.
            /// </summary>
            public int SelOrder; // 选择顺序
            public bool Loose;   // 由散线接成的零件
            /// <summary>
            /// Grouping is skipped when this list is empty.
            /// </summary>
            public List<Guid> Ids = new List<Guid>();
        }

        /// <summary>
        /// Shows the panel and returns at once; the real work runs later from the Idle handler
        /// after the panel closes, so the command never blocks Rhino while the panel is open.
        /// </summary>
        public static void Run()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }
            // Loaded first so the panel opens with the last used values.
            Opt o = LoadCfg();

            string err;
            if (!PartInfoNative.EnsureLoaded(out err))
            { Rhino.UI.Dialogs.ShowMessage(err, "零件信息"); return; }

            PartInfoNative.PartInfoIO io = ToIO(o);
            // Layer full paths and font names are passed tab-joined to fill the panel's lists.
            string layers = string.Join("\t", LayerNames(doc));
            string fonts = string.Join("\t", FontNames());
            int r;
            try { r = PartInfoNative.ShowPartInfoDialogModeless(ref io, layers, fonts); }
            catch (Exception ex)
            { Rhino.UI.Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "零件信息"); return; }
            // A result of 1 is reported as the panel already being open, and no second poller is
            // attached.
            if (r == 1) { RhinoApp.WriteLine("零件信息：面板已在打开状态。"); return; }
            if (r != 0) { RhinoApp.WriteLine("零件信息：面板打开失败。"); return; }

            // Declared as null first so the lambda can refer to itself when unsubscribing.
            EventHandler onIdle = null;
            onIdle = (sender, ev) =>
            {
                // Strings start empty so the structure passed by ref has no null members.
                PartInfoNative.PartInfoIO cur = new PartInfoNative.PartInfoIO { font = "", layer = "", fields = "" };
                int outcome = 1;
                int state;
                // Polled once per idle tick; 0 means still open, so the handler returns and waits
                // for the next tick. An exception detaches the handler so a failing panel is not
                // polled forever.
                try { state = PartInfoNative.PartInfoDialogPoll(ref cur, ref outcome); }
                catch { RhinoApp.Idle -= onIdle; return; }
                if (state == 0) return;
                // The panel is finished from here on, so polling stops before any work that could
                // throw.
                RhinoApp.Idle -= onIdle;
                // state=1 with outcome=1 keeps the edited settings but still ends as cancelled; only state=1
                // with outcome=0 goes on to label parts.
                if (state == 1 && outcome == 1) SaveCfg(FromIO(cur));
                if (state != 1 || outcome != 0) { RhinoApp.WriteLine("零件信息：已取消。"); return; }
                Opt done = FromIO(cur);
                SaveCfg(done);
                // Uses the document captured when Run started, not whichever document is active at
                // idle time.
                try { Execute(doc, done); }
                catch (Exception ex) { RhinoApp.WriteLine("零件信息异常：" + ex.Message); }
            };
            RhinoApp.Idle += onIdle;
        }

        static void Execute(RhinoDoc doc, Opt o)
        {
            // Falls back to 0.001 when the model tolerance is not positive, because curve joining
            // and box comparisons below need a positive value.
            double tol = doc.ModelAbsoluteTolerance > 0 ? doc.ModelAbsoluteTolerance : 0.001;
            // A row counts only if shown and it has a name or a value; BuildText and visibleCount
            // use the same rule.
            bool anyShown = o.Fields.Any(f => f.Show && (f.Name.Length > 0 || f.Value.Length > 0));
            if (!anyShown)
            { RhinoApp.WriteLine("零件信息：字段表里没有要显示的行。"); return; }

            // ---- 选择零件（先选后运行） ----
            List<RhinoObject> selected = doc.Objects.GetSelectedObjects(false, false).Where(x => x != null).ToList();
            // With nothing preselected, ask for one or more objects with no upper limit; groups
            // pick as a whole and subobjects are not allowed.
            if (selected.Count == 0)
            {
                var go = new GetObject();
                go.SetCommandPrompt("选择零件（闭合线 / 散线 / 块 / 群组，可框选），回车确认");
                go.GeometryFilter = ObjectType.Curve | ObjectType.Surface | ObjectType.Brep | ObjectType.Extrusion
                                  | ObjectType.Mesh | ObjectType.Annotation | ObjectType.InstanceReference;
                go.GroupSelect = true;
                go.SubObjectSelect = false;
                go.EnablePreSelect(false, true);
                go.GetMultiple(1, 0);
                if (go.CommandResult() != Result.Success || go.ObjectCount == 0)
                { RhinoApp.WriteLine("零件信息：没有选择零件。"); return; }
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    RhinoObject x = go.Object(i).Object();
                    if (x != null) selected.Add(x);
                }
            }

            // 把自己写的零件信息文字摘出来（那不算零件）
            List<RhinoObject> infoText = selected.Where(IsInfoText).ToList();
            List<Unit> units = BuildUnits(doc, selected, tol);
            if (units.Count == 0)
            { RhinoApp.WriteLine("零件信息：选区里没有找到零件(闭合线、块、群组、面)。开放线要能首尾接成闭合线才算。"); return; }

            // 零件排序（决定「第几个零件」）：针对矩阵排列
            //   0 按行（从上到下，每行从左到右）/ 1 按列（从左到右，每列从上到下）/ 2 选择顺序
            SortUnits(units, o.Order);

            // ---- 字高 ----
            double height = o.TextHeight;
            // Auto height: median of each part's larger XY side, times 0.035, rounded to the
            // nearest 0.5, at least 1. Parts 200, 300 and 1000 wide give median 300, 300 × 0.035 =
            // 10.5, kept as 10.5; with an even count the upper middle value is used.
            if (height <= 0)
            {
                List<double> spans = units
                    .Select(u => Math.Max(u.Box.Max.X - u.Box.Min.X, u.Box.Max.Y - u.Box.Min.Y))
                    .OrderBy(x => x).ToList();
                double median = spans[spans.Count / 2];
                height = Math.Max(1.0, Math.Round(median * 0.035 * 2) / 2.0);
            }
            double gap = o.Gap > 0 ? o.Gap : height;

            // Number of label lines; BelongsTo uses it to size the search band below a part.
            int visibleCount = o.Fields.Count(f => f.Show && (f.Name.Length > 0 || f.Value.Length > 0));
            // Every delete and add below sits in one undo record, closed in finally even if
            // something throws.
            uint undo = doc.BeginUndoRecord("零件信息");
            int removed = 0, created = 0;
            try
            {
                // ---- 替换：先把自己留过的、属于这些零件的旧标注删掉 ----
                if (o.Replace)
                {
                    // Selected labels are deleted wherever they are; others only when BelongsTo
                    // matches them to one of the parts.
                    var willDelete = new HashSet<Guid>(infoText.Select(x => x.Id));
                    // Locked and hidden annotations are included so old labels on such layers are
                    // still found.
                    IEnumerable<RhinoObject> all = doc.Objects.GetObjectList(new ObjectEnumeratorSettings
                    {
                        ObjectTypeFilter = ObjectType.Annotation,
                        NormalObjects = true, LockedObjects = true, HiddenObjects = true,
                        DeletedObjects = false, IncludeLights = false, IncludeGrips = false,
                    });
                    List<RhinoObject> oldInfo = all.Where(IsInfoText).ToList();
                    foreach (Unit u in units)
                        foreach (RhinoObject t in oldInfo)
                            if (!willDelete.Contains(t.Id) && BelongsTo(t, u, height, gap, visibleCount, tol))
                                willDelete.Add(t.Id);
                    foreach (Guid id in willDelete)
                        if (doc.Objects.Delete(doc.Objects.FindId(id), true, true)) removed++;
                }

                DimensionStyle dimStyle = doc.DimStyles.Current;
                Font quartetFont = null;
                // If the font cannot be made, quartetFont stays null and the text keeps the
                // dimension style's font.
                try { quartetFont = Font.FromQuartetProperties(string.IsNullOrWhiteSpace(o.FontName) ? kDefaultFont : o.FontName, false, false); } catch { }

                // i is the part's position after sorting, so numbering follows the chosen order.
                for (int i = 0; i < units.Count; i++)
                {
                    Unit u = units[i];
                    string txt = BuildText(o, i);

                    BoundingBox b = u.Box;
                    double cx = (b.Min.X + b.Max.X) * 0.5;
                    double cy = (b.Min.Y + b.Max.Y) * 0.5;
                    double baseZ = b.Min.Z;

                    Point3d origin;
                    TextJustification just;
                    // Inside: centred on the box, or with Align 1 starting one text height in from
                    // the left edge; vertically middle in both cases.
                    if (o.Place == 1) // 零件内 居中（左对齐时靠左）
                    {
                        origin = o.Align == 1 ? new Point3d(b.Min.X + height, cy, baseZ) : new Point3d(cx, cy, baseZ);
                        just = o.Align == 1
                            ? (TextJustification.Left | TextJustification.Middle)
                            : (TextJustification.Center | TextJustification.Middle);
                    }
                    else // 零件外 下方
                    {
                        // Below: the text top sits gap below the box bottom, centred or flush with
                        // the left edge. A box spanning Y 0 to 100 with gap 5 puts the text top at
                        // Y = -5.
                        origin = o.Align == 1 ? new Point3d(b.Min.X, b.Min.Y - gap, baseZ) : new Point3d(cx, b.Min.Y - gap, baseZ);
                        just = o.Align == 1
                            ? (TextJustification.Left | TextJustification.Top)
                            : (TextJustification.Center | TextJustification.Top);
                    }

                    // The text plane is parallel to world XY at the box's lowest Z.
                    Plane p = new Plane(origin, Vector3d.XAxis, Vector3d.YAxis);
                    TextEntity te = TextEntity.Create(txt, p, dimStyle, false, 0, 0);
                    if (te == null) continue;
                    if (quartetFont != null) try { te.Font = quartetFont; } catch { }
                    // Scale, height, justification and plane are set explicitly after Create so
                    // the label does not take these from the current dimension style.
                    te.DimensionScale = 1;
                    te.TextHeight = height;
                    te.Justification = just;
                    te.Plane = p;

                    ObjectAttributes attr = new ObjectAttributes();
                    // Layer comes from LabelLayer. The tag written next stores the box with up to
                    // three decimals in invariant culture, so BelongsTo can parse it in any locale
                    // and compare it within its tolerance.
                    attr.LayerIndex = LabelLayer(doc, o, u.Layer);
                    // 记住零件范围：同一块板换字体/换字号重算时，只替换「这一块板」原来的那段，不误伤紧邻零件的标注
                    attr.SetUserString(kTag, string.Format(CultureInfo.InvariantCulture,
                        "{0:0.###},{1:0.###},{2:0.###},{3:0.###}", b.Min.X, b.Min.Y, b.Max.X, b.Max.Y));

                    Guid newId = doc.Objects.AddText(te, attr);
                    if (newId != Guid.Empty)
                    {
                        created++;
                        // Grouping ties the new label to the part's own objects, so they move
                        // together.
                        if (o.Group && u.Ids.Count > 0)
                        {
                            var ids = new List<Guid>(u.Ids) { newId };
                            doc.Groups.Add(ids);
                        }
                    }
                }
            }
            finally { doc.EndUndoRecord(undo); }

            doc.Views.Redraw();

            // ---- 字段表里带数字的字段：自动改成下一段编号（保留前导 0，带 J 这种字母也行） ----
            string firstNo = FirstIncValue(o, 0);
            // First and last part numbers, taken before the fields are advanced below.
            string lastNo = FirstIncValue(o, units.Count - 1);
            // Advances each incrementing field by parts × step. With value J1-1, four parts and
            // step 1, the stored value becomes J1-5, the start of the next run.
            foreach (Field f in o.Fields)
                if (f.Inc) f.Value = Increment(f.Value, (long)units.Count * Math.Max(1, o.Step));
            // Saves again, overwriting what the Idle handler saved, so the advanced numbers
            // persist.
            SaveCfg(o);

            string msg = string.Format("零件信息：给 {0} 个零件写了信息(字高 {1:0.##})", created, height);
            // firstNo is null when no shown row increments, and the range is then left out.
            if (firstNo != null && units.Count > 0) msg += "，编号 " + firstNo + " ~ " + lastNo;
            if (removed > 0) msg += string.Format("，替换了 {0} 段旧的", removed);
            RhinoApp.WriteLine(msg + "。");
        }

        // ================= 标注识别 =================
        static bool IsInfoText(RhinoObject x)
        {
            // Only text carrying a non-empty tag counts, so text not written by this command is
            // never treated as a label.
            return x != null && x.Geometry is TextEntity && !string.IsNullOrEmpty(x.Attributes.GetUserString(kTag));
        }

        // ================= 零件识别 =================
        // 算出每个零件（闭合线 / 块 / 群组 / 面）的包围盒
        static List<Unit> BuildUnits(RhinoDoc doc, List<RhinoObject> selected, double tol)
        {
            // Grouped objects merge into one part per first group id, ungrouped non-curves are
            // parts on their own, and ungrouped curves are joined so that only their outermost
            // closed loops become parts. The order of the returned list is not final; SortUnits
            // sets it.
            var units = new List<Unit>();
            var byGroup = new Dictionary<int, Unit>();
            var loose = new List<(RhinoObject obj, int order)>(); // 散落的线（可能是开放的）

            for (int n = 0; n < selected.Count; n++)
            {
                RhinoObject x = selected[n];
                GeometryBase g = x.Geometry;
                // Annotations, text dots and points never become parts, which also keeps old
                // labels out.
                if (g == null || g is AnnotationBase || g is TextDot || g is Point) continue;
                bool isWall = g is Curve || x is InstanceObject || g is Brep || g is Extrusion || g is Mesh || g is Surface;
                if (!isWall) continue;
                BoundingBox box = g.GetBoundingBox(true);
                if (!box.IsValid) continue;

                int[] grps = null;
                try { grps = x.Attributes.GetGroupList(); } catch { }
                if (grps != null && grps.Length > 0)
                {
                    Unit u;
                    // Only the first group id is used, so an object in nested groups joins one
                    // part; that part takes the layer and selection index of its first object.
                    if (!byGroup.TryGetValue(grps[0], out u))
                    {
                        u = new Unit { Box = BoundingBox.Empty, Layer = x.Attributes.LayerIndex, SelOrder = n };
                        byGroup[grps[0]] = u;
                        units.Add(u);
                    }
                    // Box is a field, so Union changes the stored struct in place; starting from
                    // Empty, it grows to cover every member.
                    u.Box.Union(box);
                    u.Ids.Add(x.Id);
                }
                else if (g is Curve)
                {
                    loose.Add((x, n));
                }
                else
                {
                    Unit u = new Unit { Box = box, Layer = x.Attributes.LayerIndex, SelOrder = n };
                    u.Ids.Add(x.Id);
                    units.Add(u);
                }
            }

            // 散落的线：先接成曲线，能首尾接成闭合线的就当闭合线
            if (loose.Count > 0)
            {
                // Joins copies so document curves are untouched; the first pass uses the model
                // tolerance.
                List<Curve> joined = (Curve.JoinCurves(loose.Select(l => ((Curve)l.obj.Geometry).DuplicateCurve()).ToArray(), tol) ?? new Curve[0]).ToList();
                Curve[] openPieces = joined.Where(c => c != null && !c.IsClosed).ToArray();
                // If two or more pieces are still open, they are joined again with a looser
                // tolerance, 20 × tol but at least 0.1, to close small gaps; open pieces from the
                // first pass are dropped from the list.
                if (openPieces.Length > 1)
                {
                    joined.RemoveAll(c => c == null || !c.IsClosed);
                    joined.AddRange(Curve.JoinCurves(openPieces, Math.Max(tol * 20, 0.1)) ?? new Curve[0]);
                }
                // Sorted by XY box area, largest first, so any loop that could contain another is
                // checked before it.
                var closedC = joined.Where(c => c != null && c.IsClosed)
                                    .Select(c => new { C = c, B = c.GetBoundingBox(true) })
                                    .OrderByDescending(x => (x.B.Max.X - x.B.Min.X) * (x.B.Max.Y - x.B.Min.Y))
                                    .ToList();
                var outers = new List<Curve>();
                // A loop is an outer only if no earlier, larger loop whose box covers its box
                // within tol contains its start point. Inner cut-outs are dropped this way, and a
                // containment test that throws counts as inside.
                for (int i = 0; i < closedC.Count; i++)
                {
                    bool inside = false;
                    for (int j = 0; j < i; j++)
                    {
                        var bigBox = closedC[j].B; var smallBox = closedC[i].B;
                        if (smallBox.Min.X < bigBox.Min.X - tol || smallBox.Max.X > bigBox.Max.X + tol || smallBox.Min.Y < bigBox.Min.Y - tol || smallBox.Max.Y > bigBox.Max.Y + tol) continue;
                        Plane pl;
                        // Loops that are not planar within max(100 × tol, 0.5) are tested in world
                        // XY.
                        if (!closedC[j].C.TryGetPlane(out pl, Math.Max(tol * 100, 0.5))) pl = Plane.WorldXY;
                        try { inside = closedC[j].C.Contains(closedC[i].C.PointAtStart, pl, tol) != PointContainment.Outside; }
                        catch { inside = true; }
                        if (inside) break;
                    }
                    if (!inside) outers.Add(closedC[i].C);
                }

                foreach (Curve c in outers)
                {
                    // Loose source curves whose boxes fit inside this outline's box, with slack
                    // max(10 × tol, 0.01), become its ids. The first one sets the layer and the
                    // smallest selection index wins; if none fits, the part keeps the current
                    // layer and SelOrder becomes 0.
                    BoundingBox cb = c.GetBoundingBox(true);
                    double useTol = Math.Max(tol * 10, 0.01);
                    var u = new Unit { Box = cb, Loose = true, SelOrder = int.MaxValue, Layer = doc.Layers.CurrentLayerIndex };
                    foreach (var l in loose)
                    {
                        BoundingBox lb = l.obj.Geometry.GetBoundingBox(true);
                        if (lb.Min.X < cb.Min.X - useTol || lb.Max.X > cb.Max.X + useTol) continue;
                        if (lb.Min.Y < cb.Min.Y - useTol || lb.Max.Y > cb.Max.Y + useTol) continue;
                        if (u.Ids.Count == 0) u.Layer = l.obj.Attributes.LayerIndex;
                        u.Ids.Add(l.obj.Id);
                        u.SelOrder = Math.Min(u.SelOrder, l.order);
                    }
                    if (u.SelOrder == int.MaxValue) u.SelOrder = 0;
                    units.Add(u);
                }
            }

            // Loose parts whose box centre lies strictly inside a solid part's box are removed, so
            // outlines drawn on a block or grouped part do not get a second label.
            var solid = units.Where(u => !u.Loose).ToList();
            units.RemoveAll(u => u.Loose && solid.Any(s =>
            {
                Point3d c = u.Box.Center;
                return c.X > s.Box.Min.X && c.X < s.Box.Max.X && c.Y > s.Box.Min.Y && c.Y < s.Box.Max.Y;
            }));
            return units;
        }

        // ================= 排序 =================
        static void SortUnits(List<Unit> units, int order)
        {
            // Order 2 sorts by selection index; List.Sort is not stable, so equal indexes may
            // swap.
            if (order == 2) { units.Sort((a, b) => a.SelOrder.CompareTo(b.SelOrder)); return; }

            bool rows = (order != 1);
            // The band tolerance is half the median part height for rows or width for columns, at
            // least 1e-6.
            List<double> spans = units.Select(u => rows ? u.Box.Max.Y - u.Box.Min.Y : u.Box.Max.X - u.Box.Min.X).OrderBy(x => x).ToList();
            double tol = Math.Max(spans[spans.Count / 2] * 0.5, 1e-6);

            // Rows use negated centre Y, so the top row comes first, and order parts within a row
            // by left X. Columns use centre X and, within a column, negated top Y.
            Func<Unit, double> band = u => rows ? -(u.Box.Min.Y + u.Box.Max.Y) * 0.5 : (u.Box.Min.X + u.Box.Max.X) * 0.5;
            Func<Unit, double> along = u => rows ? u.Box.Min.X : -u.Box.Max.Y;

            List<Unit> byBand = units.OrderBy(band).ToList();
            var res = new List<Unit>();
            int i = 0;
            // A band starts at the first remaining part and takes each next part whose key is
            // within tol of that first part, not of the previous one. Centres at Y 100, 98 and 60
            // with heights 10 give tol 5 and keys -100, -98, -60, so the first two form a row
            // sorted left to right and 60 starts the next.
            while (i < byBand.Count)
            {
                double b0 = band(byBand[i]);
                var row = new List<Unit>();
                while (i < byBand.Count && band(byBand[i]) - b0 <= tol) row.Add(byBand[i++]);
                res.AddRange(row.OrderBy(along));
            }
            units.Clear();
            units.AddRange(res);
        }

        // ================= 谁属于一个零件 =================
        static bool BelongsTo(RhinoObject t, Unit u, double h, double gap, int nLines, double tol)
        {
            // A label belongs to a part if its stored box matches the part box within max(10 ×
            // tol, 0.01) on all four values. Otherwise its position decides: its centre must lie
            // within 10% of the width beyond either side, and between the part's top and span
            // below its bottom.
            BoundingBox b = u.Box;
            double w = b.Max.X - b.Min.X, hh = b.Max.Y - b.Min.Y;
            string m = t.Attributes.GetUserString(kTag);
            if (!string.IsNullOrEmpty(m))
            {
                string[] p = m.Split(',');
                double x0, y0, x1, y1;
                var inv = CultureInfo.InvariantCulture;
                var st = NumberStyles.Float;
                if (p.Length == 4 &&
                    double.TryParse(p[0], st, inv, out x0) && double.TryParse(p[1], st, inv, out y0) &&
                    double.TryParse(p[2], st, inv, out x1) && double.TryParse(p[3], st, inv, out y1) &&
                    Math.Abs(x0 - b.Min.X) < Math.Max(tol * 10, 0.01) && Math.Abs(y0 - b.Min.Y) < Math.Max(tol * 10, 0.01) &&
                    Math.Abs(x1 - b.Max.X) < Math.Max(tol * 10, 0.01) && Math.Abs(y1 - b.Max.Y) < Math.Max(tol * 10, 0.01))
                    return true;
            }

            Point3d c = t.Geometry.GetBoundingBox(true).Center;
            // span is the larger of 60% of the part's bigger side and gap plus two line heights
            // per row. A 100×50 part with height 5, gap 5 and 5 rows gives max(60, 55) = 60.
            double span = Math.Max(0.6 * Math.Max(w, hh), gap + nLines * h * 2);
            return c.X >= b.Min.X - w * 0.1 && c.X <= b.Max.X + w * 0.1
                && c.Y >= b.Min.Y - span && c.Y <= b.Max.Y;
        }

        // ================= 字段表 → 文字 =================
        static string BuildText(Opt o, int index)
        {
            // One line per shown, non-empty row. Incrementing values move by index × step, so part
            // 0 shows the stored value. Rows with a name read "name：value" with a full-width
            // colon.
            var lines = new List<string>();
            foreach (Field f in o.Fields)
            {
                if (!f.Show || (f.Name.Length == 0 && f.Value.Length == 0)) continue;
                string v = f.Inc ? Increment(f.Value, (long)index * Math.Max(1, o.Step)) : f.Value;
                lines.Add(f.Name.Length == 0 ? v : f.Name + "：" + v);
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Number shown for the given part by the first shown incrementing row, or null if there is
        /// none; only the summary message uses it.
        /// </summary>
        static string FirstIncValue(Opt o, int index)
        {
            Field f = o.Fields.FirstOrDefault(x => x.Inc && x.Show);
            return f == null ? null : Increment(f.Value, (long)index * Math.Max(1, o.Step));
        }

        // 字符串里最后一串数字加 delta；保留前导 0；前缀(比如 J)照原样留着。
        // 没数字就不变
        public static string Increment(string s, long delta)
        {
            // A null s gives an empty string; an empty s or zero delta returns s as is.
            if (string.IsNullOrEmpty(s) || delta == 0) return s ?? "";
            int end = -1;
            // Only ASCII 0–9 count, since char.IsDigit alone also accepts other Unicode digits.
            for (int i = s.Length - 1; i >= 0; i--)
                if (char.IsDigit(s[i]) && s[i] < 128) { end = i; break; }
            if (end < 0) return s;
            int start = end;
            while (start > 0 && char.IsDigit(s[start - 1]) && s[start - 1] < 128) start--;
            string digits = s.Substring(start, end - start + 1);
            // Runs longer than 17 digits are left alone so the parse and the addition stay within
            // long range.
            if (digits.Length > 17) return s;
            long n;
            if (!long.TryParse(digits, out n)) return s;
            long v = n + delta;
            // Negative results clamp to 0. Width is kept by left-padding: "J007" + 5 gives "J012".
            // A carry grows the run, so "99" + 1 gives "100".
            if (v < 0) v = 0;
            string num = v.ToString().PadLeft(digits.Length, '0');
            return s.Substring(0, start) + num + s.Substring(end + 1);
        }

        // 标注进哪个图层（名字匹配不到就建一个黑色的）
        static int LabelLayer(RhinoDoc doc, Opt o, int partLayer)
        {
            // With no name set, the part's own layer is used, or the current layer if the part has
            // none. Otherwise the name is tried as a full path, then as a plain name. A black
            // layer is created only for a name without "::", and the part layer is the last
            // fallback.
            string want = (o.LayerName ?? "").Trim();
            if (want.Length == 0) return partLayer >= 0 ? partLayer : doc.Layers.CurrentLayerIndex;
            int idx = doc.Layers.FindByFullPath(want, -1);
            if (idx < 0) { Layer l = doc.Layers.FindName(want); if (l != null && !l.IsDeleted) idx = l.Index; }
            if (idx < 0 && !want.Contains("::")) idx = doc.Layers.Add(want, System.Drawing.Color.Black);
            return idx >= 0 ? idx : partLayer;
        }

        // ================= 图层 / 字体 =================
        static List<string> LayerNames(RhinoDoc doc)
        {
            // Deleted and reference layers are left out; full paths let FindByFullPath resolve the
            // choice later.
            var names = new List<string>();
            foreach (Layer l in doc.Layers)
                if (l != null && !l.IsDeleted && !l.IsReference) names.Add(l.FullPath);
            return names;
        }

        /// <summary>
        /// The default font is always first. The others are deduplicated, sorted, and names
        /// starting with "@" are dropped; any error leaves just the default.
        /// </summary>
        static List<string> FontNames()
        {
            var names = new List<string>();
            names.Add(kDefaultFont);
            try
            {
                string[] all = Font.AvailableFontFaceNames();
                if (all != null)
                    foreach (string s in all.Where(s => !string.IsNullOrWhiteSpace(s) && !s.StartsWith("@")).Distinct().OrderBy(s => s))
                        if (!names.Contains(s)) names.Add(s);
            }
            catch { }
            return names;
        }

        // ================= 字段表的文本格式 =================
        // 一行一个字段，格式：显示(1/0) + Tab + 增加(1/0) + Tab + 名字 + Tab + 值
        public static List<Field> ParseFields(string s)
        {
            // Lines with fewer than four tab parts are skipped and extra parts are ignored. Show
            // is true unless its flag is "0" and Inc only when its flag is "1", so an odd show
            // flag still shows the row.
            var list = new List<Field>();
            foreach (string raw in (s ?? "").Split('\n'))
            {
                string ln = raw.TrimEnd('\r');
                string[] p = ln.Split('\t');
                if (p.Length < 4) continue;
                list.Add(new Field { Show = p[0].Trim() != "0", Inc = p[1].Trim() == "1", Name = p[2].Trim(), Value = p[3].Trim() });
            }
            return list;
        }

        /// <summary>
        /// Inverse of ParseFields; Clean replaces tabs and line breaks in names and values so one
        /// field never breaks the line format.
        /// </summary>
        static string FieldsToString(List<Field> fs)
        {
            return string.Join("\n", fs.Select(f => (f.Show ? "1" : "0") + "\t" + (f.Inc ? "1" : "0") + "\t" + Clean(f.Name) + "\t" + Clean(f.Value)));
        }

        static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim(); }

        // ================= 设置 =================
        static string CfgPath
        {
            get { return AcuteIni.PathOf("RhinoPartInfoConfig.txt"); }
        }

        /// <summary>
        /// Reads key=value lines. Unknown keys and lines without "=" after the first character are
        /// ignored, and a missing file keeps every default.
        /// </summary>
        static Opt LoadCfg()
        {
            var o = new Opt();
            try
            {
                if (!File.Exists(CfgPath)) return o;
                var inv = CultureInfo.InvariantCulture;
                var st = NumberStyles.Float;
                var fs = new List<Field>();
                bool got = false;
                foreach (var ln in File.ReadAllLines(CfgPath, Encoding.UTF8))
                {
                    int i = ln.IndexOf('=');
                    if (i <= 0) continue;
                    string key = ln.Substring(0, i).Trim();
                    string val = ln.Substring(i + 1);
                    switch (key)
                    {
                        // A failed TryParse still writes 0 or false, so a bad step becomes 0 and
                        // is raised to 1 below, while a bad replace value turns Replace off.
                        case "textHeight": double.TryParse(val, st, inv, out o.TextHeight); break;
                        case "gap": double.TryParse(val, st, inv, out o.Gap); break;
                        case "place": int.TryParse(val, out o.Place); break;
                        case "align": int.TryParse(val, out o.Align); break;
                        case "order": int.TryParse(val, out o.Order); break;
                        case "step": int.TryParse(val, out o.Step); break;
                        case "replace": bool.TryParse(val, out o.Replace); break;
                        case "group": bool.TryParse(val, out o.Group); break;
                        case "font": if (!string.IsNullOrWhiteSpace(val)) o.FontName = val.Trim(); break;
                        case "layer": o.LayerName = val.Trim(); break;
                        // Each field line adds fields. Field lines replace the defaults only if at
                        // least one exists, and a lone empty "field=" yields an empty table.
                        case "field": got = true; fs.AddRange(ParseFields(val)); break;
                    }
                }
                if (got) o.Fields = fs;
            }
            catch { }

            // Clamping runs even after a read error, to the same ranges FromIO uses.
            if (o.TextHeight < 0) o.TextHeight = 0;
            if (o.Gap < 0) o.Gap = 0;
            if (o.Place != 1) o.Place = 0;
            if (o.Align != 1) o.Align = 0;
            if (o.Order < 0 || o.Order > 2) o.Order = 0;
            if (o.Step < 1) o.Step = 1;
            return o;
        }

        static void SaveCfg(Opt o)
        {
            try
            {
                var inv = CultureInfo.InvariantCulture;
                var lines = new List<string>();
                lines.Add("textHeight=" + o.TextHeight.ToString(inv));
                lines.Add("gap=" + o.Gap.ToString(inv));
                lines.Add("place=" + o.Place);
                lines.Add("align=" + o.Align);
                lines.Add("order=" + o.Order);
                lines.Add("step=" + o.Step);
                // Booleans are written as True or False, which bool.TryParse reads back.
                lines.Add("replace=" + o.Replace);
                lines.Add("group=" + o.Group);
                lines.Add("font=" + (o.FontName ?? kDefaultFont));
                lines.Add("layer=" + o.LayerName);
                // An empty table is written as one empty field line, so LoadCfg restores an empty
                // table instead of the defaults.
                if (o.Fields.Count == 0) lines.Add("field=");
                foreach (Field f in o.Fields) lines.Add("field=" + FieldsToString(new List<Field> { f }));
                // Written as UTF-8 without a byte order mark; write errors are swallowed and the
                // old file stays.
                File.WriteAllLines(CfgPath, lines, new UTF8Encoding(false));
            }
            catch { }
        }

        // ================= 和原生窗口交换 =================
        static PartInfoNative.PartInfoIO ToIO(Opt o)
        {
            // The font falls back to the default, and fields are sent in the same tab-separated
            // text format.
            return new PartInfoNative.PartInfoIO
            {
                textHeight = o.TextHeight, gap = o.Gap, place = o.Place, align = o.Align,
                order = o.Order, step = o.Step, replace = o.Replace ? 1 : 0, group = o.Group ? 1 : 0,
                font = string.IsNullOrWhiteSpace(o.FontName) ? kDefaultFont : o.FontName,
                layer = o.LayerName ?? "", fields = FieldsToString(o.Fields),
            };
        }

        static Opt FromIO(PartInfoNative.PartInfoIO io)
        {
            // Panel values are clamped as in LoadCfg; a height or gap that is not positive becomes
            // 0, meaning automatic.
            return new Opt
            {
                TextHeight = io.textHeight > 0 ? io.textHeight : 0,
                Gap = io.gap > 0 ? io.gap : 0,
                Place = io.place == 1 ? 1 : 0,
                Align = io.align == 1 ? 1 : 0,
                Order = (io.order >= 0 && io.order <= 2) ? io.order : 0,
                Step = io.step >= 1 ? io.step : 1,
                Replace = io.replace != 0,
                Group = io.group != 0,
                FontName = string.IsNullOrWhiteSpace(io.font) ? kDefaultFont : io.font,
                LayerName = io.layer ?? "",
                Fields = ParseFields(io.fields ?? ""),
            };
        }
    }
}
