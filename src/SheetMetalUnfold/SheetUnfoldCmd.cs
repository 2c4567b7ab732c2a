/*
 * Opens the native flattening panel and then serves it from Rhino's idle loop. Run loads the
 * engine and opens the panel with the saved settings. It pushes the layer list and preset names,
 * and subscribes to Idle and to layer and document-open events once. Each idle tick refreshes
 * layers when they are flagged dirty, polls the batch-marking panel while it is open, then polls
 * the main panel and dispatches the pressed action, with a busy flag blocking overlap. When the
 * panel reports closed, every handler is removed. SheetUtil holds the layer names, fonts, keys,
 * geometry and text helpers the actions share.
 */
using Acute.Cmd._AcuteGeom;
using Acute.Cmd._AcuteIni;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Acute.Cmd.SheetMetalUnfold
{
    public static class SheetUnfoldCmd
    {
        const string Title = "钣金展开";

        static bool _hooked;              // 成功打开监听后，置 true
        static bool _busy;                // 某个动作执行中，不受理面板请求
        static bool _markOpen;            // 打标面板已经打开着
        static bool _layersDirty;         // 图层集合换了，下一次空闲推一次给面板

        // 主入口，总控模块调用
        public static void Run()
        {
            string err;
            // Without the engine loaded, the native panel calls below would fail, so stop here
            // with a dialog.
            if (!SheetNative.EnsureLoaded(out err)) { Dialogs.ShowMessage(err, Title); return; }
            // Opening with the saved settings means the panel shows what the user last had.
            SheetNative.SheetUnfoldIO io = SheetCfg.LoadUnfold();
            int opened;
            try { opened = SheetNative.ShowSheetUnfoldPanel(ref io); }
            catch (Exception ex) { Dialogs.ShowMessage("调用面板异常：" + ex.Message, Title); return; }
            // Both 0 and 1 count as an open panel (1 is the already-open case). The lists are
            // refilled either way, so a reopened panel sees the current document. Any other value
            // is a failure.
            if (opened == 0 || opened == 1)
            {
                if (opened == 1) { RhinoApp.WriteLine("钣金展开：面板已在打开状态。"); }
                PushLayers();                           // 先按当前文档灌一遍图层
                PushPresets(io.presetName);             // 灌配置方案下拉
                // Run can be called again while the panel is open, and without this guard the
                // handlers would be added twice. Unhook clears the flag again.
                if (!_hooked)
                {
                    RhinoApp.Idle += OnIdle;            // 面板那两个按钮要有人来取
                    RhinoDoc.LayerTableEvent += OnLayersChanged;
                    RhinoDoc.EndOpenDocument += OnDocOpened;
                    _hooked = true;
                }
                return;
            }
            RhinoApp.WriteLine("钣金展开：面板打开失败。");

        }

        /// <summary>
        /// These handlers only raise a flag; the push waits for the next idle tick, so a burst of
        /// layer edits costs one push.
        /// </summary>
        static void OnLayersChanged(object s, LayerTableEventArgs e) { _layersDirty = true; }
        static void OnDocOpened(object s, DocumentOpenEventArgs e) { _layersDirty = true; }

        /// <summary>
        /// 把当前文档的图层全路径列表灌给面板。文档没图层也要灌一次空串（面板不会自己去清）。
        /// </summary>
        static void PushLayers()
        {
            // The flag is cleared first, even when there is no document, so a dirty state never
            // repeats every tick.
            _layersDirty = false;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            var paths = new List<string>();
            foreach (Layer l in doc.Layers)
            {
                // Deleted and reference layers are not offered to the panel.
                if (l == null || l.IsDeleted || l.IsReference) continue;
                paths.Add(l.FullPath);
            }
            // Full paths are joined with tabs; for example, layers "A" and "A::B" go over as
            // "A\tA::B". A native failure is ignored.
            try { SheetNative.SheetUnfoldPanelSetLayers(string.Join("\t", paths)); }
            catch { }
        }

        /// <summary>
        /// 灌配置方案下拉。current 是眼下已经套用的方案名，不在列表里就留空。
        /// </summary>
        static void PushPresets(string current)
        {
            // Names are tab-joined like the layers; a null current becomes an empty selection.
            try { SheetNative.SheetUnfoldPanelSetPresets(string.Join("\t", SheetCfg.PresetNames()), current ?? ""); }
            catch { }
        }

        /// <summary>
        /// Called when the main panel closes or its poll throws; it drops every subscription,
        /// closes the marking panel if open and ends the marking session.
        /// </summary>
        static void Unhook()
        {
            RhinoApp.Idle -= OnIdle;
            _hooked = false;

            RhinoDoc.LayerTableEvent -= OnLayersChanged;
            RhinoDoc.EndOpenDocument -= OnDocOpened;
            if (_markOpen) { try { SheetNative.SheetMarkPanelClose(); } catch { } }
            _markOpen = false;
            MarkSession.Clear();   // 会话跟面板一起死
        }

        /// <summary>
        /// 白名单：面板（native）主动下达的任务，只有这里能调用，其他地方都不行。
        /// </summary>
        static void OnIdle(object sender, EventArgs e)
        {
            // While an action runs, later ticks return at once and poll nothing.
            if (_busy) return;
            SheetPerf.IdleReached();

            // The deferred layer push happens here, before any action, so the panel's layer lists
            // are current.
            if (_layersDirty) PushLayers();

            // 打标面板开着就先看它那边有没有任务。
            if (_markOpen)
            {
                SheetNative.SheetMarkIO mio; mio = default(SheetNative.SheetMarkIO);
                int mact = 0;
                int mr;
                // A throwing poll is turned into -2 and handled like a closed panel.
                try { mr = SheetNative.SheetMarkPanelPoll(ref mio, ref mact); }
                catch { mr = -2; }
                // Any negative result means the marking panel is gone. Only -1 also saves its last
                // settings; other values, including the -2 above, just end the session.
                if (mr < 0)
                {
                    if (mr == -1) SheetCfg.SaveMark(mio);
                    _markOpen = false;
                    MarkSession.Clear();
                }
                else if (mr == 1)
                {
                    // Settings are saved before the action, so they survive even if it throws.
                    SheetCfg.SaveMark(mio);
                    _busy = true;
                    try { MarkSession.Handle(mact, mio); }
                    catch (Exception ex) { RhinoApp.WriteLine("批量打标异常：" + ex.Message); }
                    finally { _busy = false; }
                    // After a marking action, the main panel is not polled this tick and waits for
                    // the next idle.
                    return;
                }
            }

            SheetNative.SheetUnfoldIO io; io = default(SheetNative.SheetUnfoldIO);
            int pollResult; int pact = 0;
            // If the main poll throws, everything is unhooked, and the panel is not served again
            // until Run is called.
            try { pollResult = SheetNative.SheetUnfoldPanelPoll(ref io, ref pact); }
            catch { Unhook(); return; }
            if (pollResult == 0) return;                    // 没客户端在收，或这次没动静
            // -1 saves the panel's last settings before unhooking; other negatives unhook without
            // saving.
            if (pollResult < 0)
            {
                if (pollResult == -1) SheetCfg.SaveUnfold(io);
                Unhook();
                return;
            }
            // Only 1 means a button was pressed; larger values are ignored.
            if (pollResult != 1) return;

            // Saved before dispatch, so the next Run opens with these values even if the action
            // fails.
            SheetCfg.SaveUnfold(io);

            // A blank mark-layer field falls back to SheetUtil.LayerMark; this is set before any
            // action runs.
            MarkSession.MarkLayerName = SheetUtil.Name(io.layerMark, SheetUtil.LayerMark);

            _busy = true;
            // Codes not listed do nothing. The finally clears _busy even when an action throws;
            // otherwise every later tick would return early and the panel would never be served
            // again.
            try
            {
                if (pact == SheetNative.ActUnfold) SheetUnfolder.Run(io, false);            // 先展开(含标注)
                else if (pact == SheetNative.ActUnfoldSpread) SheetUnfolder.Run(io, true);  // 切刀(不标注)
                else if (pact == SheetNative.ActManualMark) ManualMark.Run(io);             // 人工打标
                else if (pact == SheetNative.ActBatchMark) OpenMarkPanel(io);               // 批量打标：开板子
                else if (pact == SheetNative.ActConvert) MarkConvert.Run(io);               // 标记转注释
                else if (pact == SheetNative.ActPresetSave) PresetSave(io);                 // 配置方案：保存
                else if (pact == SheetNative.ActPresetDelete) PresetDelete(io);             // 删除配置方案
                else if (pact == SheetNative.ActPresetLoad) PresetLoad(io);                 // 载入配置方案
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("钣金展开异常：" + ex.Message);
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// 把面板上眼下的一整套参数保存成一个方案，名字就是下拉框里敲的那个。
        /// </summary>
        static void PresetSave(SheetNative.SheetUnfoldIO io)
        {
            // The name is trimmed, so leading and trailing spaces never make a separate preset.
            string name = (io.presetName ?? "").Trim();
            if (name.Length == 0) { RhinoApp.WriteLine("配置方案：先在下拉框里敲一个方案名，再点保存。"); return; }
            // Checked before saving and matched case-insensitively in the current culture; it only
            // picks the wording of the message.
            bool existed = Enumerable.Any(SheetCfg.PresetNames(), n => string.Equals(n, name, StringComparison.CurrentCultureIgnoreCase));
            // A null result means the save worked; otherwise it is the reason shown to the user.
            string err = SheetCfg.SavePreset(name, io);
            if (err != null) { RhinoApp.WriteLine("配置方案：保存「" + name + "」失败 —— " + err); return; }
            // The dropdown is refilled with the new name selected.
            PushPresets(name);
            RhinoApp.WriteLine("配置方案：" + (existed ? "已覆盖「" : "已保存「") + name + "」(当前全部设置)。");
        }

        /// <summary>
        /// 删下拉框里选中的那个方案。
        /// </summary>
        static void PresetDelete(SheetNative.SheetUnfoldIO io)
        {
            string name = (io.presetName ?? "").Trim();
            if (name.Length == 0) { RhinoApp.WriteLine("配置方案：下拉框里没有选中方案。"); return; }
            string err = SheetCfg.DeletePreset(name);
            if (err != null) { RhinoApp.WriteLine("配置方案：删除「" + name + "」失败 —— " + err); return; }
            // The dropdown is refilled with nothing selected; the panel's current values stay as
            // they were.
            PushPresets("");
            RhinoApp.WriteLine("配置方案：已删除「" + name + "」。面板上的设置没动。");
        }

        /// <summary>
        /// 把选中的方案套回面板。只换设置，起始编号留着。
        /// </summary>
        static void PresetLoad(SheetNative.SheetUnfoldIO io)
        {
            string name = (io.presetName ?? "").Trim();
            // An empty name does nothing and prints no message.
            if (name.Length == 0) return;
            // The struct is copied, so io keeps the panel values and supplies startNo afterwards.
            SheetNative.SheetUnfoldIO cfg = io;     // 先拿当前值墊底，方案里没写的字段不会丢
            if (!SheetCfg.LoadPreset(name, ref cfg))
            { RhinoApp.WriteLine("配置方案：读不到「" + name + "」。"); return; }
            cfg.startNo = io.startNo;               // 编号不是方案的活儿
            // The loaded set is saved as the current settings and then written back into the
            // panel; a native failure there is ignored.
            SheetCfg.SaveUnfold(cfg);
            try { SheetNative.SheetUnfoldPanelSetValues(ref cfg); } catch { }
            RhinoApp.WriteLine("配置方案：已套用「" + name + "」。");
        }

        /// <summary>
        /// 打开批量打标面板。前缀、起始编号、字高、单线字以主面板上这会儿显示的为准。
        /// </summary>
        static void OpenMarkPanel(SheetNative.SheetUnfoldIO main)
        {
            // The marking panel starts from its own saved settings; the four fields below are then
            // taken from the main panel.
            SheetNative.SheetMarkIO pio = SheetCfg.LoadMark();
            pio.prefix = main.prefix ?? "";
            pio.startNo = main.startNo;
            pio.size = main.textHeight;
            pio.singleLine = main.singleLine;

            int opened;
            try { opened = SheetNative.ShowSheetMarkPanel(ref pio, RhinoApp.MainWindowHandle()); }
            catch (Exception ex) { RhinoApp.WriteLine("批量打标面板打不开：" + ex.Message); return; }
            // Both 0 and 1 mean the panel is up; from here on, OnIdle polls it each tick.
            if (opened == 0 || opened == 1) _markOpen = true;
        }
    }
    /// <summary>
    /// Shared constants and helpers for the flattening and marking actions.
    /// </summary>
    public static class SheetUtil
    {
        // ── 标记 ──
        public const string MarkKey = "AcuteSheetMark";      // 值 "-" 正 / "+" 反
        public const string MarkPlaneKey = "AcuteSheetMarkPlane";

        // 两个字段原本是 AcuteGeom 的私钥，名字必须保持一致
        // （AcuteBodyExtract 存的也是同一个 key，读写要能配上）
        public const string PartNoKey = "AcutePartNo";
        public const string PartMarkKey = "AcutePartMark";

        public const string SingleLineFont = "SLF-RHN Architect";
        public const string CjkFont = "Microsoft YaHei";

        /// <summary>
        /// 标记从底面往下收一点。Z 共面不怕卡边界（落边界上的那条算谁），
        /// 但板子没有第二层台阶时，就是往 Z>0 里面刻，墨比外轮廓细。
        /// </summary>
        public const double MarkLift = 0.05;

        // ── 折弯图层 ──
        public const string LayerCut = "0";
        public const string LayerInner = "开槽图层";
        public const string LayerMark = "打标图层";
        public const string LayerDot = "注释点";
        public const string LayerBendDown = "折弯线-下折";
        public const string LayerBendUp = "折弯线-上折";
        public const string LayerDim = "展开标注";
        public const string LayerSketch = "折弯示意";
        public const string LayerInfo = "图纸说明";
        /// <summary>
        /// Entries offered as material names; the first is a heading entry.
        /// </summary>
        public static readonly string[] Materials = new string[]
            { "加工材料", "镀锌板", "201#不锈钢", "304#不锈钢", "冷轧板", "铝单板", "自定义" };

        public const string LayerFrame = "图框";   // 跳过，不当本体轮廓

        /// <summary>
        /// Delegates to AcuteGeom, passing SheetPerf.Note as the message sink.
        /// </summary>
        public static List<Curve> NakedLoops(Brep b, double tol)
            => AcuteGeom.NakedLoops(b, tol, msg => SheetPerf.Note(msg));

        // 单线字取 SLF-RHN Architect，否则用 CJK 字体
        public static string MarkFont(bool singleLine) => singleLine ? SingleLineFont : CjkFont;

        // ════════════════════════════════════════════════
        //  图层
        // ════════════════════════════════════════════════

        /// <summary>
        /// 颜色的固定值
        /// </summary>
        /// <param name="v">控件取回的原值，负数表示没选颜色</param>
        /// <param name="def">取不到就用这个兜底</param>
        public static Color Rgb(int v, Color def)
        {
            // Reads v as 0xRRGGBB and gives an opaque color; for example, 16744448 (0xFF8000)
            // gives (255,128,0). Any negative value returns def.
            return v < 0 ? def : Color.FromArgb((v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF);
        }

        public static string Name(string v, string def)
        {
            // Blank or null falls back to def; otherwise the name is trimmed.
            return string.IsNullOrWhiteSpace(v) ? def : v.Trim();   // 控件里多半带尾巴空格
        }

        /// <summary>
        /// 只增，不删不改既有图层的颜色与线宽。
        /// </summary>
        /// <param name="name">图层全路径（子层用 "父::子"）</param>
        /// <param name="color">仅在图层不存在时生效</param>
        /// <returns>图层索引</returns>
        public static int Layer(RhinoDoc doc, string name, Color color)
        {
            // An existing layer is returned as is, so its color is never touched. Only a missing
            // layer is added, with the given color.
            int idx = doc.Layers.FindByFullPath(name, -1);
            if (idx >= 0) { return idx; }
            return doc.Layers.AddPath(name, color);
        }

        // ════════════════════════════════════════════════
        //  几何
        // ════════════════════════════════════════════════

        /// <summary>轴线线型，取代带小数点的自定义线型</summary>
        public static int DashDot(RhinoDoc doc)
        {
            // The first of these three that exists wins. If none is found, the defaults are loaded
            // and DashDot is tried once more, and -1 comes back if it is still missing, so callers
            // must handle -1.
            foreach (string name in new[] { "DashDot", "Center", "Dashed" })
            {
                Linetype lt = doc.Linetypes.FindName(name);
                if (lt != null) { return lt.Index; }
            }
            try { doc.Linetypes.LoadDefaultLinetypes(true); } catch { }
            Linetype dd = doc.Linetypes.FindName("DashDot");
            return dd == null ? -1 : dd.Index;
        }

        public static Brep CoerceBrep(ObjRef r)
        {
            // Brep, then extrusion, then surface are tried in turn; a brep result is a duplicate,
            // and null means none applied.
            Brep b = r.Brep();
            if (b != null) { return b.DuplicateBrep(); }
            if (r.Geometry() is Extrusion ex) { return ex.ToBrep(); }
            Surface s = r.Surface();
            return s == null ? null : s.ToBrep();
        }

        public static Vector3d OutNormal(Brep b, int fi, double u, double v)
        {
            Vector3d n = b.Faces[fi].NormalAt(u, v);
            // A reversed face's surface normal points the other way, so it is flipped to match the
            // face's orientation in the brep.
            if (b.Faces[fi].OrientationIsReversed) { n = -n; }
            n.Unitize();
            return n;
        }

        /// <summary>
        /// 底面中心（不要面范围盒中心——L 形面上会落到缺口里）。
        /// 平面原点为面中心，局部 +X=开槽边展开方向、+Y=开槽走向
        /// —— 批量打标依赖此约定把 "01" 文字顺开槽边摆放。
        /// </summary>
        public static Plane LabelPlane(Brep b, int fi, Point3d near, RhinoViewport vp)
        {
            double u, v;
            BrepFace f = b.Faces[fi];
            // If projecting near onto the face fails, the middle of the face's parameter domain is
            // used instead.
            if (!f.ClosestPoint(near, out u, out v)) { u = f.Domain(0).Mid; v = f.Domain(1).Mid; }
            Point3d c = f.PointAt(u, v);
            Vector3d n = OutNormal(b, fi, u, v);
            if (vp != null)
            {
                // Parallel views use the reverse of the camera direction; perspective views use
                // the vector from the point to the camera.
                Vector3d toCam = vp.IsParallelProjection ? -vp.CameraDirection : vp.CameraLocation - c;
                if (toCam * n < 0) { n = -n; }     // 文字面朝观察者，底面/顶面各取各
            }
            // World X is projected onto the face. If it is nearly lost (face close to facing X),
            // world Y is used. Example: n = (1,0,0) gives x = (0,1,0) and y = (0,0,1).
            Vector3d x = Vector3d.XAxis - n * (Vector3d.XAxis * n);
            if (x.Length < 0.2) { x = Vector3d.YAxis - n * (Vector3d.YAxis * n); }
            x.Unitize();
            Vector3d y = Vector3d.CrossProduct(n, x);
            // Flipping x and y together keeps x × y equal to n, so only the in-plane rotation
            // changes and y points up (Z, or Y when y lies flat).
            if ((Math.Abs(y.Z) > 1e-6 ? y.Z : y.Y) < 0) { x = -x; y = -y; }   // 左上朝向
            return new Plane(c, x, y);
        }

        /// <summary>点到面距离（含面内验证）</summary>
        public static int ClosestFace(Brep b, Point3d pt, out double dist)
        {
            int best = -1;
            dist = double.MaxValue;
            for (int i = 0; i < b.Faces.Count; i++)
            {
                double u, v;
                // Faces where projection fails are skipped. Points exterior to the trimmed face
                // are skipped too, while boundary points still count.
                if (!b.Faces[i].ClosestPoint(pt, out u, out v)) { continue; }
                if (b.Faces[i].IsPointOnFace(u, v) == PointFaceRelation.Exterior) { continue; }
                double d = b.Faces[i].PointAt(u, v).DistanceTo(pt);
                if (d < dist) { dist = d; best = i; }
            }
            // If no face qualifies, the result is -1 and dist stays at double.MaxValue.
            return best;
        }

        // ════════════════════════════════════════════════
        //  注释（统一走 MakeText）
        // ════════════════════════════════════════════════

        /// <summary>
        /// 造一个文字注释。
        /// — 尺寸样式用当前文档的；
        /// — 文字贴着自己的平面放是硬要求，不是偏好：打标文字歪了就辨不清 +/−。
        /// </summary>
        public static TextEntity MakeText(RhinoDoc doc, string s, Plane plane, double h,
            TextJustification j, string fontName)
        {
            var te = new TextEntity { PlainText = s, Plane = plane, Justification = j };
            // Each styling step sits in its own try, so a failing step leaves that property at its
            // default and the text is still built.
            try { te.DimensionStyleId = doc.DimStyles.Current.Id; } catch { }
            try
            {
                DimensionStyle ds = doc.DimStyles.Current;
                // A copy forced to in-plane orientation is set as an override, so the document's
                // shared style is left unchanged.
                if (ds != null && ds.TextOrientation != TextOrientation.InPlane)
                {
                    var d = ds.Duplicate(); d.TextOrientation = TextOrientation.InPlane;
                    te.SetOverrideDimStyle(d);
                }
            }
            catch { }
            // An empty font name falls back to the CJK font.
            try { te.Font = new Rhino.DocObjects.Font(string.IsNullOrEmpty(fontName) ? CjkFont : fontName); } catch { }
            // Pinned last, after the style and font are set.
            Pin(te, h);
            return te;
        }

        /// <summary>
        /// 把一条文字钉死。
        ///
        /// 必须钉两个：DimensionStyleId（上面）与 DimensionScale——它们不在同一层。
        /// 尺寸样式没钉死时 rhinocommon 默认传 0 = 跟文档当前标注比例走；
        /// 这批零件是 mm 图（1 单位 = 1 mm），文档若用了别的标注比例，字高就会被缩放，
        /// 打出来的字会小得塞不下那个“01-”。
        /// </summary>
        public static void Pin(TextEntity te, double h)
        {
            try { te.DimensionScale = 1.0; te.TextHeight = h; } catch { }
        }

        /// <summary>
        /// 把文字造好并加进文档，完了再核对一遍——万一倍率或字高被改了，
        /// 就负责把它掰正。
        /// </summary>
        public static Guid AddText(RhinoDoc doc, TextEntity te, ObjectAttributes attr, double h)
        {
            Guid id = doc.Objects.AddText(te, attr);
            // An empty id means the add failed, and it is returned without the check below.
            if (id == Guid.Empty) { return id; }
            try
            {
                var to = doc.Objects.FindId(id) as TextObject;
                var g = to == null ? null : to.TextGeometry;
                if (g != null)
                {
                    // Geometry is re-pinned and committed only when the stored scale or height has
                    // drifted past 1e-9; errors in the check are swallowed, and the id is returned
                    // either way.
                    if (Math.Abs(g.DimensionScale - 1.0) > 1e-9 || Math.Abs(g.TextHeight - h) > 1e-9)
                    {
                        Pin(g, h); to.CommitChanges();
                    }
                }
            }
            catch { }
            return id;
        }

        /// <summary>
        /// 文字脚印的横向跨度量级（em 数）。CJK 约 1，半角 ASCII 约 0.6 —— 不是精排版值，
        /// 量级对即可。
        /// </summary>
        public static double TextWidth(string s, double h)
        {
            double x = 0;
            string q = s ?? "";
            for (int i = 0; i < q.Length; i++)
            {
                char c = q[i];
                // Characters above 0x2E80 count as full width. Example at h = 5: "01-" gives 3 ×
                // 0.6 × 5 = 9, and two CJK characters give 10. A null string gives 0.
                x += c > 0x2E80 ? 1.0 : 0.6;
            }
            return x * h;
        }

        public static string SafeFileName(string s)
        {
            // Each character invalid in a file name becomes '_', so "A/B" gives "A_B". A name that
            // ends up blank becomes "part".
            foreach (char c in Path.GetInvalidFileNameChars()) { s = s.Replace(c, '_'); }
            return string.IsNullOrWhiteSpace(s) ? "part" : s;
        }
    }
}
