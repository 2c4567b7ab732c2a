/*
 * Rescales the chosen annotations in the active document, either setting one scale on all of them
 * or multiplying each one's current scale. Run takes the preselected objects, or asks for a
 * selection when none pass the filter. DimScaleBatch then reads the remembered defaults from
 * DssConfig, shows the current scale range and asks for a number with a set/multiply toggle. It
 * saves that choice back and applies it inside one undo record. The IsDim filter decides what
 * counts in both selection paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Acute.Cmd._AcuteIni;
using Acute.Cmd.DimManager;

namespace Acute.Cmd.DimScaleSel
{
    // 选中的标注单独改比例：
    //   · 设为        把比例改成输入的值（1 = 样式原尺寸）
    //   · 乘以        在各自现在的比例上再乘输入的倍数
    internal static class Entry
    {
        public static void Run()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }

            // 先看有没有提前选中的。提前选中两步并一步；没选中再让用户框。
            Func<RhinoObject, bool> pick = IsDim;
            // Preselected objects that fail IsDim are dropped, and if none remain the user is
            // asked to pick.
            List<RhinoObject> sel = doc.Objects.GetSelectedObjects(false, false).Where(pick).ToList();

            if (sel.Count == 0)
            {
                GetObject go = new GetObject();
                go.SetCommandPrompt("选择要改比例的标注");
                // The picker accepts curves as well as annotations, and IsDim filters what was
                // picked afterwards.
                go.GeometryFilter = ObjectType.Annotation | ObjectType.Curve;
                go.SubObjectSelect = false;
                go.GroupSelect = true;
                // The user must pick at least one object, with no upper limit. Cancelling, or any
                // other result, ends the command with nothing changed.
                if (go.GetMultiple(1, 0) != GetResult.Object) return;
                // Distinct drops an object returned more than once, so the batch never handles it
                // twice.
                sel = go.Objects().Select(r => r.Object()).Where(pick).Distinct().ToList();
            }

            DimScaleBatch(doc, sel);
        }

        // 一整批标注按同一种方式改比例。
        static void DimScaleBatch(RhinoDoc doc, List<RhinoObject> sel)
        {
            if (sel.Count == 0) { RhinoApp.WriteLine("改标注比例：选中的对象里没有标注。"); return; }

            DssConfig cfg = DssConfig.Load();
            List<double> scales = DmEngine.CurrentScales(doc, sel);
            int items = DmEngine.CountItems(doc, sel);
            // An empty scale list ends here before any prompt, so the config is neither changed
            // nor saved.
            if (scales.Count == 0)
            {
                RhinoApp.WriteLine("改标注比例：选中的标注都没有比例(注释点)。");
                return;
            }

            // 选中的比例不一样时显示成「最小~最大」。
            double minS = scales.Min();
            double maxS = scales.Max();
            // For example, scales 1 and 2.5 show as "1~2.5". Values within 1e-6 of each other show
            // only the first one.
            string shown = (maxS - minS) < 1e-6
                ? scales[0].ToString("0.###", CultureInfo.InvariantCulture)
                : minS.ToString("0.###", CultureInfo.InvariantCulture) + "~"
                    + maxS.ToString("0.###", CultureInfo.InvariantCulture);

            // 用关键字开关切换「设为 / 乘以」，再问倍数；按 Enter 用上次的值。
            GetNumber gn = new GetNumber();
            gn.AcceptNothing(true);
            // Input must be at least 0.0001, so the prompt rejects zero and negative values.
            gn.SetLowerLimit(0.0001, false);
            OptionToggle method = new OptionToggle(cfg.Multiply, "设为", "乘以");

            for (;;)
            {
                gn.ClearCommandOptions();
                gn.AddOptionToggle("方式", ref method);
                // Each mode keeps its own default: Enter in set mode reuses the last scale, and in
                // multiply mode the last factor.
                double def = method.CurrentValue ? cfg.Factor : cfg.Scale;
                gn.SetDefaultNumber(def);

                gn.SetCommandPrompt(method.CurrentValue
                    ? string.Format("在现在的大小上乘以(选中 {0} 条，现在的比例 {1})", items, shown)
                    : string.Format("标注比例(选中 {0} 条，现在 {1}；1 = 样式原尺寸)", items, shown));
                GetResult gres = gn.Get();

                // Toggling the mode loops back to rebuild the options, default and prompt for the
                // new mode.
                if (gres == GetResult.Option) continue; // 切了一种方式，重问一遍倍数
                // Cancel or any other result still stores the mode shown, but leaves both numbers
                // and the annotations untouched.
                if (gres != GetResult.Number && gres != GetResult.Nothing) { cfg.Multiply = method.CurrentValue; cfg.Save(); return; }

                double val = gres == GetResult.Number ? gn.Number() : def;
                cfg.Multiply = method.CurrentValue;
                if (cfg.Multiply) cfg.Factor = val; else cfg.Scale = val;
                cfg.Save();

                // One undo record wraps the whole batch. The finally block closes it even if
                // scaling throws, and only a nonzero record number is ended.
                uint undo = doc.BeginUndoRecord("改标注比例");
                int n;
                try { n = cfg.Multiply ? DmEngine.ScaleBy(doc, sel, cfg.Factor) : DmEngine.ScaleTo(doc, sel, cfg.Scale); }
                finally { if (undo > 0u) doc.EndUndoRecord(undo); }
                doc.Views.Redraw();
                // In set mode n can be below items, and the rest are reported as already at that
                // scale. For example, 5 selected with 3 changed reports 2 more.
                string txt = cfg.Multiply
                    ? string.Format(CultureInfo.InvariantCulture, "改标注比例：{0} 条标注在各自的大小上乘了 {1:0.###}。", n, cfg.Factor)
                    : string.Format(CultureInfo.InvariantCulture, "改标注比例：{0} 条标注的比例改成了 {1:0.###}{2}。", n, cfg.Scale,
                        n < items ? "(另 " + (items - n) + " 条本来就是这个比例)" : "");
                RhinoApp.WriteLine(txt);
                DmLog.Write(txt + " 选中对象 " + sel.Count + " 个, 文档注释缩放=" + doc.ModelSpaceAnnotationScalingEnabled);
                DmLog.Mirror("改标注比例");
                return;
            }
        }

        // 选出该处理的对象：标注（尺寸、点、引线、文字）都算。
        static Func<RhinoObject, bool> IsDim =
            o => o != null && !o.IsDeleted &&
                (DmEngine.IsMark(o) || o is AnnotationObjectBase);
    }
}
