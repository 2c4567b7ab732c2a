/*
 * Gets the packing parameters through a native dialog and collects the objects to measure, using
 * the current selection before asking the user to pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.TubeNesting {
    public static class TubeNestUi {
        const ObjectType kTypes = ObjectType.Curve | ObjectType.Brep | ObjectType.Mesh | ObjectType.Extrusion | ObjectType.SubD;

        public static bool ShowDialog(TubeNestSettings s) {
            string err;
            // The native library must be in the process before the P/Invoke call below.
            if (!TubeNestNative.EnsureLoaded(out err)) { Dialogs.ShowMessage(err, "方通排版"); return false; }
            var io = new TubeNestNative.TubeNestIO { stockLen = s.StockLen, kerf = s.Kerf, tailLimit = s.TailLimit };
            int rc;
            try { rc = TubeNestNative.ShowTubeNestDialog(ref io); }
            catch (Exception ex) { Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "方通排版"); return false; }
            // A non-zero return counts as cancel and leaves the settings untouched; only a zero
            // return copies the values back and saves them.
            if (rc != 0) return false;
            s.StockLen = io.stockLen; s.Kerf = io.kerf; s.TailLimit = io.tailLimit;
            s.Save();
            return true;
        }

        // 先用已选，没有就点。
        public static List<RhinoObject> GetTargets(RhinoDoc doc) {
            // Only objects of the accepted kinds count, and Distinct drops repeats.
            var sel = doc.Objects.GetSelectedObjects(false, false).Where(o => o != null && !o.IsDeleted && (o.ObjectType & kTypes) != 0).Distinct().ToList();
            if (sel.Count > 0) return sel;
            var go = new GetObject();
            go.SetCommandPrompt("选择要排版的方通(实体)或代表长度的曲线");
            go.GeometryFilter = kTypes;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            // The user must pick at least one object and there is no upper limit; cancel or any
            // other result gives an empty list.
            if (go.GetMultiple(1, 0) != GetResult.Object) return new List<RhinoObject>();
            return go.Objects().Select(x => x.Object()).Where(x => x != null && !x.IsDeleted).Distinct().ToList();
        }
    }
}
