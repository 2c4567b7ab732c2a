/*
 * Draws an unfolded part into the document: the cut outline, bend or groove lines, two overall
 * dimensions and a multi-line note, each on its own layer. All geometry is built in local
 * coordinates, where the flat spans x 0..Width and y 0..Height. It is then moved by the transform
 * passed in, such as the one Place returns. The cut, bend and note layer names can be overridden
 * by keys in a separate sheet-metal settings file. Every object Emit adds is collected and grouped
 * together at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using TextJustification = Rhino.Geometry.TextJustification;

namespace Acute.Cmd.DualSectionUnfold
{
    /// <summary>双截面展开图纸绘制：原生曲线 / 线 / 标注，分层分色落在展开件旁。</summary>
    public static class DsDraw
    {
        public const string LayerCut = "0";
        public const string LayerBendDown = "折弯线-下折";
        public const string LayerBendUp = "折弯线-上折";
        public const string LayerDim = "展开标注";
        public const string LayerInfo = "图纸说明";

        /// <summary>
        /// Returns the first non-empty value for key from lines shaped key=value in the shared
        /// sheet-metal settings file, e.g. "layerCut=Cut" gives "Cut". A missing file, a missing
        /// key, only empty values or any read error all fall back to def. The file is read again on
        /// every call.
        /// </summary>
        static string SheetLayer(string key, string def){
            try{string p=Acute.Cmd._AcuteIni.AcuteIni.PathOf("RhinoSheetMetalUnfold.txt");
                if(System.IO.File.Exists(p)) foreach(var line in System.IO.File.ReadAllLines(p)){ if(!line.StartsWith(key+"=", StringComparison.Ordinal)) continue; var v=line.Substring(key.Length+1).Trim(); if(v.Length>0) return v;} }catch{}
            return def;
        }

        /// <summary>
        /// The last entry is the custom choice: Emit uses names from this table only for indexes 0
        /// to Length-2 and takes the user's custom text otherwise.
        /// </summary>
        public static readonly string[] Materials = { "加工材料", "镀锌板", "201#不锈钢", "304#不锈钢", "冷轧板", "铝单板", "自定义" };

        /// <summary>
        /// Maps world XY onto a plane at pt with frame's axes, so a drawing built around the world
        /// origin lands at pt in frame's orientation; frame's own origin is ignored.
        /// </summary>
        public static Transform Place(Plane frame, Point3d pt)
        {
            Plane target = new Plane(pt, frame.XAxis, frame.YAxis);
            return Transform.PlaneToPlane(Plane.WorldXY, target);
        }

        static int Layer(RhinoDoc doc, string name, Color color)
        {
            // An existing layer is reused as it is, so its color is never changed to match color.
            int i = doc.Layers.FindByFullPath(name, -1);
            if (i >= 0) return i;
            return doc.Layers.AddPath(name, color);
        }

        // 点划线：优先 DashDot，回退 Center / Dashed
        static int DashDot(RhinoDoc doc)
        {
            // The first of these names already in the document wins. Only if none is present are
            // the default linetypes loaded and DashDot looked up again. -1 means no match, and
            // Emit then leaves the bend lines with their layer's linetype.
            var names = new[] { "DashDot", "Center", "Dashed" };
            foreach (var n in names)
            {
                var lt = doc.Linetypes.FindName(n);
                if (lt != null) return lt.Index;
            }
            try { doc.Linetypes.LoadDefaultLinetypes(true); } catch { }
            var l = doc.Linetypes.FindName("DashDot");
            return l == null ? -1 : l.Index;
        }

        // ============ 原生文本 ============
        static TextEntity MakeText(RhinoDoc doc, string s, Point3d at, double h, TextJustification j)
        {
            // The text plane uses the world axes at the point at; Emit's transform later carries
            // it to the placement plane.
            var te = new TextEntity { PlainText = s, Plane = new Plane(at, Vector3d.XAxis, Vector3d.YAxis), Justification = j };
            try { te.DimensionStyleId = doc.DimStyles.Current.Id; } catch { }
            try
            {
                var ds0 = doc.DimStyles.Current;
                // A style whose text is not in-plane is overridden with an in-plane copy, so the
                // note lies flat in the drawing instead of turning to face the view.
                if (ds0 != null && ds0.TextOrientation != TextOrientation.InPlane)
                {
                    var ds = ds0.Duplicate();
                    ds.TextOrientation = TextOrientation.InPlane;
                    te.SetOverrideDimStyle(ds);
                }
            }
            catch { }
            try { te.Font = new Rhino.DocObjects.Font("Microsoft YaHei"); } catch { }
            // A dimension scale of 1 makes TextHeight the model height. Each setting sits in its
            // own try, so a failure keeps the entity's default for that property only.
            try { te.DimensionScale = 1.0; te.TextHeight = h; } catch { }
            return te;
        }

        // ============ 主入口 ============
        public static void Emit(RhinoDoc doc, DsFlat f, DualSectionNative.DualSectionIO io, Transform xf)
        {
            // Ids of every added object; failed adds, which come back as an empty Guid, are
            // dropped before grouping.
            var added = new List<Guid>();
            Func<int, ObjectAttributes> A = ly => { var bx = doc.CreateDefaultAttributes(); bx.LayerIndex = ly; return bx; };
            int laCut = Layer(doc, SheetLayer("layerCut", LayerCut), Color.Black);
            int laUp = Layer(doc, SheetLayer("layerBendUp", LayerBendUp), Color.Gray);
            int laDn = Layer(doc, SheetLayer("layerBendDown", LayerBendDown), Color.Magenta);

            // ---- 外轮廓切割线
            { var g = f.Outline.DuplicateCurve(); g.Transform(xf); added.Add(doc.Objects.AddCurve(g, A(laCut))); }

            // ---- 折弯线（开刨槽时改落刨槽层）
            if (io.bendLineType != 2)
            {
                // bendLineType 0 draws bends dash-dot, 1 uses the layer's linetype, and 2 skips
                // bend lines altogether.
                int lt = io.bendLineType == 0 ? DashDot(doc) : -1;
                foreach (var bd in f.Bends)
                {
                    int ly = bd.Up ? laUp : laDn;
                    // With grooving on, up and down bends all go to one groove layer chosen by
                    // grooveSide, and that layer name is not read from the settings file.
                    if (io.grooveOn != 0)
                        ly = Layer(doc, io.grooveSide == 1 ? "刨槽线-反面" : "刨槽线-正面", io.grooveSide == 1 ? Color.Orange : Color.Magenta);
                    var g = new LineCurve(bd.From, bd.To); g.Transform(xf);
                    var at = A(ly);
                    if (lt >= 0) { at.LinetypeSource = ObjectLinetypeSource.LinetypeFromObject; at.LinetypeIndex = lt; }
                    added.Add(doc.Objects.AddCurve(g, at));
                }
            }

            // ---- 原生双向展开尺寸（io.dimOn 可关）
            double th = f.TextH, fw = f.Width, fh = f.Height;
            if (io.dimOn != 0)
            {
                int laDim = Layer(doc, LayerDim, Color.Green);
                var ds = doc.DimStyles.Current;
                // Scales the current style so its text shows at th: a style height of 2.5 with th
                // 5 gives a scale of 2. The 1e-6 floor avoids dividing by zero.
                double dsRatio = th / Math.Max(1e-6, ds.TextHeight);
                double gap = th * 2.5;
                var dim1 = LinearDimension.Create(AnnotationType.Aligned, ds, Plane.WorldXY, Vector3d.XAxis, new Point3d(0, fh, 0), new Point3d(fw, fh, 0), new Point3d(fw / 2, fh + gap, 0), 0);
                // This plane's X axis is world Y, so the second dimension measures the left edge
                // from (0,0) to (0,fh), with its line gap to the left at x = -gap. The first
                // dimension runs along the top edge, gap above it.
                var plane = new Plane(Point3d.Origin, Vector3d.YAxis, -Vector3d.XAxis);
                var dim2 = LinearDimension.Create(AnnotationType.Aligned, ds, plane, plane.XAxis, new Point3d(0, 0, 0), new Point3d(0, fh, 0), new Point3d(-gap, fh / 2, 0), 0);
                foreach (var dd in new[] { dim1, dim2 })
                {
                    if (dd == null) continue;
                    try { dd.DimensionScale = dsRatio; } catch { }
                    dd.Transform(xf);
                    added.Add(doc.Objects.AddLinearDimension(dd, A(laDim)));
                }
            }

            // ---- 图纸说明文本：材料·展开·工艺；注意：(扣除·刨槽)
            if (io.infoText != 0)
            {
                int laTx = Layer(doc, SheetLayer("layerInfo", LayerInfo), Color.Black);
                // Index 6, or any index outside the table, takes materialCustom trimmed, or the
                // custom placeholder when materialCustom is blank.
                string mat = io.material >= 0 && io.material < Materials.Length - 1 ? Materials[io.material] : (string.IsNullOrWhiteSpace(io.materialCustom) ? "自定义" : io.materialCustom.Trim());
                var lines = new List<string> {
                    string.Format(CultureInfo.InvariantCulture, "材料：{0:0.00}mm.THK.{1}", io.thickness, mat),
                    string.Format(CultureInfo.InvariantCulture, "展开：{0:0.##} × {1:0.##}（折弯 {2} 道）", fw, fh, f.Bends.Count),
                    "工艺：" + (io.grooveOn != 0 ? "激光+刨槽" : "激光") + (f.Bends.Count > 0 ? "+折弯" : "")
                };
                var notes = new List<string>();
                if (io.deductOn != 0 && io.deductVal > 0)
                    notes.Add(string.Format(CultureInfo.InvariantCulture, "每折扣除{0:0.##}", io.deductVal));
                if (io.grooveOn != 0)
                    notes.Add(string.Format(CultureInfo.InvariantCulture, "{0}深{1:0.##}", io.grooveSide == 1 ? "反面刨槽" : "正面刨槽", io.grooveDepth));
                if (notes.Count > 0) lines.Add("注意：" + string.Join("；", notes));
                // Anchored top-left 1.5 text heights below the bottom edge, so th 5 puts the top
                // of the first line at y = -7.5.
                var txt = MakeText(doc, string.Join("\n", lines), new Point3d(0, -th * 1.5, 0), th, TextJustification.TopLeft);
                txt.Transform(xf);
                var txId = doc.Objects.AddText(txt, A(laTx));
                try
                {
                    // The text is read back after adding. If its stored height differs from th, it
                    // is reset with scale 1 and committed, so the note keeps height th; an error
                    // here leaves the text as added.
                    var rTo = doc.Objects.FindId(txId) as TextObject; var te = rTo == null ? null : rTo.TextGeometry;
                    if (te != null && Math.Abs(te.TextHeight - th) > 1e-9) { te.DimensionScale = 1.0; te.TextHeight = th; rTo.CommitChanges(); }
                }
                catch { }
                added.Add(txId);
            }

            added.RemoveAll(i => i == Guid.Empty);
            // A group is made only when at least two objects were added.
            if (added.Count > 1)
            {
                int grp = doc.Groups.Add();
                if (grp >= 0) doc.Groups.AddToGroup(grp, added);
            }
        }
    }
}
