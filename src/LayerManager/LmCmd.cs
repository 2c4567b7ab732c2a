/*
 * Runs one panel action by handing it to the matching LmEngine operation. Rows arrive as
 * tab-separated layer-table indices, and the colour as ARGB, which is made opaque. The name field
 * feeds switching, making and renaming a layer; the target field feeds merging and moving objects.
 * Codes 17 to 25 stop with an error when nothing is selected. PickCurrent asks for one object on
 * the command line. QuickSave passes the panel's quick-command table to LqStore and sends the saved
 * table back to the panel.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;

namespace Acute.Cmd.LayerManager
{
    /// <summary>面板动作编号 → LmEngine 里对应的操作。</summary>
    public static class LmCmd
    {
        public static LmResult Execute(RhinoDoc doc, int act, LayerManNative.LayerManIO io)
        {
            var rows = Rows(io.rows);
            var color = Color.FromArgb(255, Color.FromArgb(io.color));
            string name = (io.name ?? "").Trim(), target = (io.target ?? "").Trim();
            var sel = doc.Objects.GetSelectedObjects(false, false).ToList();
            if (act >= LmAct.SelTo0 && act <= LmAct.SelByLayer && sel.Count == 0)
                return LmResult.Err("没有选对象。");
            var selLayers = LmEngine.LayersOf(sel);

            switch (act)
            {
                case LmAct.Refresh:       return LmResult.Ok("已刷新。");
                case LmAct.SetCurrent:    return LmEngine.SwitchTo(doc, name, color);
                case LmAct.PickCurrent:   return Pick(doc);
                case LmAct.MakeLayer:     return LmEngine.MakeLayer(doc, name, color, io.linetype, io.setCurrent != 0, io.moveSel != 0 ? sel : null);
                case LmAct.RowCurrent:    return rows.Count == 0 ? LmResult.Err("没有选图层。") : Current(doc, rows[0]);
                case LmAct.RowShow:       return LmEngine.Show(doc, rows, true);
                case LmAct.RowHide:       return LmEngine.Show(doc, rows, false);
                case LmAct.RowLock:       return LmEngine.Lock(doc, rows, true);
                case LmAct.RowUnlock:     return LmEngine.Lock(doc, rows, false);
                case LmAct.RowIsolate:    return LmEngine.Isolate(doc, rows, true);
                // Row actions take whole subtrees, like showing, locking and deleting layers do.
                case LmAct.RowSelect:     return LmEngine.SelectOn(doc, LmEngine.WithDescendants(doc, rows));
                case LmAct.RowDelObjs:    return LmEngine.DeleteOn(doc, LmEngine.WithDescendants(doc, rows));
                case LmAct.RowColor:      return LmEngine.SetColor(doc, rows, color);
                case LmAct.RowMerge:      return LmEngine.Merge(doc, rows, target);
                case LmAct.RowDelete:     return LmEngine.DeleteLayers(doc, rows);
                case LmAct.RowRename:     return rows.Count == 0 ? LmResult.Err("没有选图层。") : LmEngine.Rename(doc, rows[0], name);
                case LmAct.SelTo0:        return LmEngine.MoveToLayer(doc, sel, "0", Color.Black);
                case LmAct.SelToCurrent:  return LmEngine.MoveToIndex(doc, sel, doc.Layers.CurrentLayerIndex, false);
                case LmAct.SelToTarget:   return LmEngine.MoveToLayer(doc, sel, target, color);
                case LmAct.SelIsolate:    return LmEngine.Isolate(doc, selLayers, false);
                case LmAct.SelHide:       return LmEngine.Show(doc, selLayers, false);
                case LmAct.SelLock:       return LmEngine.Lock(doc, selLayers, true);
                case LmAct.SelSelectSame: return LmEngine.SelectOn(doc, selLayers);
                case LmAct.SelDeleteSame: return LmEngine.DeleteOn(doc, selLayers);
                case LmAct.SelByLayer:    return LmEngine.ByLayer(doc, sel);
                case LmAct.ShowAll:       return LmEngine.ShowAll(doc);
                case LmAct.UnlockAll:     return LmEngine.UnlockAll(doc);
                case LmAct.PurgeEmpty:    return LmEngine.PurgeEmpty(doc);
                case LmAct.QuickSave:     return QuickSave();
            }
            return LmResult.Err("不认识的动作 " + act + "。");
        }

        /// <summary>
        /// Tab-separated layer indices; parts that are not integers are dropped.
        /// </summary>
        static List<int> Rows(string s)
        {
            var r = new List<int>();
            foreach (var p in (s ?? "").Split('\t'))
                if (int.TryParse(p.Trim(), out int i)) r.Add(i);
            return r;
        }

        static LmResult Current(RhinoDoc doc, int idx)
        {
            if (!LmEngine.SetCurrent(doc, idx)) return LmResult.Err("没能设为当前图层。");
            return LmResult.Ok("当前图层 → 「" + doc.Layers[idx].FullPath + "」");
        }

        /// <summary>拾取一个对象，把它所在的图层设为当前。</summary>
        static LmResult Pick(RhinoDoc doc)
        {
            ObjRef r;
            if (RhinoGet.GetOneObject("点一个对象, 它所在的图层设为当前", false, ObjectType.AnyObject, out r) != Result.Success || r == null)
                return LmResult.Ok("没拾取对象。");
            var o = r.Object();
            return o == null ? LmResult.Err("拾取的对象找不到了。") : Current(doc, o.Attributes.LayerIndex);
        }

        /// <summary>把面板里的快捷命令表存下来并登记，再把实际存下的表推回面板。</summary>
        static LmResult QuickSave()
        {
            string data = LmPanel.GetQuick();
            if (data == null) return LmResult.Err("读不到面板里的快捷命令。");
            var r = LqStore.Save(data);
            LmPanel.SetQuick(LqStore.PanelData(), LqStore.Info());
            return r;
        }
    }
}
