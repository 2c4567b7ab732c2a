/*
 * Runs one annotation management action chosen in a panel. When DmPanel.Take reports no pending
 * action, the panel is opened instead. Otherwise Run logs the action number and options, collects
 * the target objects and executes the action. It then reports the result to the command line, the
 * log and the panel status. DmAct maps action numbers to display names, and DmResult carries the
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Rhino;
using Rhino.DocObjects;

namespace Acute.Cmd.DimManager
{
    // 标注管理：执行面板上选定的动作。
    internal static class Entry
    {
        // 没有待执行的动作时打开面板，否则执行面板交来的动作。
        public static void Run()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }

            DimManNative.DimManIO io;
            int a = DmPanel.Take(out io);
            // Action number 0 means nothing is pending.
            if (a == 0) { DmPanel.Open(doc); return; }   // 没有待执行的动作，打开面板

            // The name lookup falls back to "?" for a number past the end of Names, so an unknown
            // action is still logged.
            DmLog.Write(string.Format(
                "动作 {0}({1}) 范围={2} 类型=尺寸{3}/引线{4}/文字{5}/点{6}/智能{11} 比例={7} 倍数={8} 字高={9} 文档注释缩放={10} 已选中={12}",
                a, a < DmAct.Names.Length ? DmAct.Names[a] : "?", io.scope == 1 ? "选中" : "全部",
                io.tDim, io.tLeader, io.tText, io.tDot, io.scale, io.factor, io.textH,
                doc.ModelSpaceAnnotationScalingEnabled, io.tMark,
                doc.Objects.GetSelectedObjects(false, false).Count()));
            try
            {
                List<RhinoObject> sel = DmEngine.Collect(doc, a, io);
                // A null list means the user picked nothing, and it is reported to the panel as an
                // error. An empty list still goes on to Execute.
                if (sel == null) { DmLog.Write("  用户没选"); DmPanel.Status("没有选标注。", true); return; }
                DmLog.Write("  对象 " + sel.Count + " 个");

                DmResult r = DmEngine.Execute(doc, a, io, sel);

                // Redraw, logging and the status update run only after Execute returns. An
                // exception skips them and goes to the catch.
                doc.Views.Redraw();
                DmLog.Write("  结果: " + r.Message);
                DmLog.Mirror("标注管理");
                RhinoApp.WriteLine("标注管理：" + r.Message);
                DmPanel.Status(r.Message, r.Error);
            }
            catch (Exception ex)
            {
                // Any exception from collecting or executing is logged with its full text, while
                // the command line and the panel get only the message.
                DmLog.Write("  异常: " + ex);
                RhinoApp.WriteLine("标注管理：出错了 " + ex.Message);
                DmPanel.Status("出错了：" + ex.Message, true);
            }
        }
    }

    // 动作号和对应的名称。
    public static class DmAct
    {
        public const int Stat = 1, Delete = 2, Dedupe = 3, ScaleSet = 4, ScaleMul = 5,
            ScaleAuto = 6, ScaleNorm = 7, TextH = 8, Decimals = 9, Affix = 10,
            AddT = 11, AddTT = 12, AddPhi = 13, AddParen = 14, ClearAffix = 15,
            Restore = 16, Check = 17, ToLayer = 18, ApplyStyle = 19,
            Select = 20, Hide = 21, ShowHidden = 22;

        /// <summary>
        /// Index 0 is blank so that each DmAct constant indexes its own name. For example, ScaleSet
        /// = 4 picks the fourth entry after the blank.
        /// </summary>
        public static readonly string[] Names = { "", "统计", "删除标注", "删除重复标注", "设标注比例", "乘倍数", "按图幅自动比例", "比例归一",
            "统一字高", "设置小数位", "加前后缀", "后加T", "后加TT", "前加Φ", "加括号", "清除前后缀",
            "还原实测值", "检查手改标注", "移到图层", "套用样式",
            "选中标注", "隐藏标注", "显示隐藏的标注" };
    }

    // 一次动作的结果。
    public class DmResult
    {
        public string Message = "";
        /// <summary>
        /// Passed to DmPanel.Status as its flag. Run's own failure paths always pass true.
        /// </summary>
        public bool Error;
    }
}
