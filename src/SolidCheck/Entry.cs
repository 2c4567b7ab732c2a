/*
 * Checks whether solids are closed. The objects come from the preselection or a prompt; Enter at
 * the prompt checks every visible polysurface and extrusion. Each one is sorted as a closed solid,
 * an open one (it has naked edges) or a non-manifold one (an edge shared by more than two faces).
 * Inside one undo record the marks of the last run are cleared; then the naked edges of every
 * solid that is not closed are traced in red and the object gets a dot "开口 N 条边", all on layer
 * 实体检查 and tagged with a user string so the next run can find them. The counts are printed,
 * and the option 选中 can leave the open ones or the closed ones selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.SolidCheck
{
    /// <summary>查看封闭实体：报封闭 / 不封闭 / 非流形各几个，不封闭的外露边描红并标注。</summary>
    internal static class Entry
    {
        public const string LayerName = "实体检查";
        const string Key = "AcuteSolidCheck";
        static readonly string[] SelModes = { "不变", "不封闭的", "封闭的" };
        /// <summary>The 选中 option of the last run, kept as the next run's default.</summary>
        static int s_sel;

        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }

            var go = new GetObject();
            go.SetCommandPrompt("选择要检查的实体（回车 = 查全部可见的）");
            go.GeometryFilter = ObjectType.Brep | ObjectType.Extrusion;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.AcceptNothing(true);
            int optSel = go.AddOptionList("选中", SelModes, s_sel);

            var objs = new List<RhinoObject>();
            while (true)
            {
                var res = go.GetMultiple(1, 0);
                if (res == GetResult.Option)
                {
                    if (go.OptionIndex() == optSel) s_sel = go.Option().CurrentListOptionIndex;
                    continue;
                }
                if (res == GetResult.Nothing)
                {
                    // Enter: every visible, not deleted polysurface or extrusion, marks excluded.
                    var en = new ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = true, HiddenObjects = false };
                    foreach (var o in doc.Objects.GetObjectList(en))
                    {
                        if (o == null || o.IsDeleted || IsMark(o) || !(o.Geometry is Brep || o.Geometry is Extrusion)) continue;
                        var lay = doc.Layers.FindIndex(o.Attributes.LayerIndex);
                        if (lay != null && !lay.IsVisible) continue;
                        objs.Add(o);
                    }
                    break;
                }
                if (res != GetResult.Object) { RhinoApp.WriteLine("查封闭实体：已取消。"); return; }
                foreach (var r in go.Objects())
                {
                    var o = r.Object();
                    if (o != null && !IsMark(o) && !objs.Any(x => x.Id == o.Id)) objs.Add(o);
                }
                break;
            }
            if (objs.Count == 0) { RhinoApp.WriteLine("查封闭实体：没有可检查的实体。"); return; }

            var closed = new List<Guid>();
            var open = new List<Guid>();
            int nonManifold = 0, nakedTotal = 0, cleared = 0;
            uint undo = doc.BeginUndoRecord("查封闭实体");
            try
            {
                cleared = ClearOld(doc);
                int li = MarkLayer(doc);
                foreach (var o in objs)
                {
                    Brep b = o.Geometry as Brep;
                    if (b == null && o.Geometry is Extrusion ex) b = ex.ToBrep();
                    if (b == null) continue;

                    bool nm = b.Edges.Any(e => e.Valence == EdgeAdjacency.NonManifold);
                    if (!nm && b.IsSolid) { closed.Add(o.Id); continue; }
                    open.Add(o.Id);
                    if (nm) nonManifold++;

                    var naked = b.DuplicateNakedEdgeCurves(true, true) ?? new Curve[0];
                    nakedTotal += naked.Length;
                    foreach (var c in naked) doc.Objects.AddCurve(c, MarkAttr(doc, li, Color.Red));
                    string text = (nm ? "非流形" : "") + (nm && naked.Length > 0 ? "，" : "")
                        + (naked.Length > 0 || !nm ? "开口 " + naked.Length + " 条边" : "");
                    doc.Objects.AddTextDot(new TextDot(text, b.GetBoundingBox(true).Center), MarkAttr(doc, li, Color.Red));
                }

                if (s_sel > 0)
                {
                    doc.Objects.UnselectAll();
                    doc.Objects.Select(s_sel == 1 ? open : closed);
                }
            }
            finally { doc.EndUndoRecord(undo); }
            doc.Views.Redraw();

            RhinoApp.WriteLine(string.Format("查封闭实体：共 {0} 个 —— 封闭实体 {1} 个，不封闭 {2} 个，非流形 {3} 个{4}。",
                closed.Count + open.Count, closed.Count, open.Count - nonManifold, nonManifold,
                cleared > 0 ? "(已清掉上次的标记)" : ""));
            if (open.Count > 0)
                RhinoApp.WriteLine(string.Format("  外露边 {0} 条已描红，标在图层「{1}」。", nakedTotal, LayerName));
            if (s_sel > 0)
                RhinoApp.WriteLine("  已选中" + SelModes[s_sel] + " " + (s_sel == 1 ? open.Count : closed.Count) + " 个。");
        }

        static bool IsMark(RhinoObject o) => o != null && o.Attributes.GetUserString(Key) != null;

        /// <summary>Deletes every mark left by an earlier run, hidden and locked ones included.</summary>
        static int ClearOld(RhinoDoc doc)
        {
            var en = new ObjectEnumeratorSettings { HiddenObjects = true, LockedObjects = true };
            var old = doc.Objects.GetObjectList(en).Where(IsMark).ToList();
            foreach (var o in old) doc.Objects.Delete(o, true, true);
            return old.Count;
        }

        /// <summary>The mark layer, made when missing, and set visible and unlocked.</summary>
        static int MarkLayer(RhinoDoc doc)
        {
            int li = doc.Layers.FindByFullPath(LayerName, -1);
            if (li < 0) li = doc.Layers.Add(new Layer { Name = LayerName, Color = Color.Red });
            var lay = doc.Layers[li];
            if (!lay.IsVisible) lay.IsVisible = true;
            if (lay.IsLocked) lay.IsLocked = false;
            return li;
        }

        static ObjectAttributes MarkAttr(RhinoDoc doc, int li, Color color)
        {
            var a = doc.CreateDefaultAttributes();
            a.LayerIndex = li;
            a.ColorSource = ObjectColorSource.ColorFromObject;
            a.ObjectColor = color;
            a.SetUserString(Key, "1");
            a.Name = "查封闭实体";
            return a;
        }
    }
}
