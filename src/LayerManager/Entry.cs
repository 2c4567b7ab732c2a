/*
 * Single entry point for the layer manager. When run from a script it hands off to LmQuickCmd.
 * Otherwise it takes any pending panel action; if there is none, it opens the panel. If there is
 * one, it logs the action, runs it through LmCmd, redraws, reports the result, and pushes the
 * fresh state back to the panel.
 */
using System.Linq;
using Rhino;
using Rhino.DocObjects;

namespace Acute.Cmd.LayerManager
{
    /// <summary>
    /// 图层管理器的总入口。
    ///
    /// ① 脚本调用时：走快捷命令；
    /// ② 否则：面板有待处理的动作就执行它、记日志、重画并刷新面板；
    ///    没有动作就打开【非模态】的原生图层管理面板。
    /// </summary>
    internal static class Entry
    {
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }

            if (_AcuteDiag.AcuteRun.Scripted) { LmQuickCmd.Run(doc); return; }

            LayerManNative.LayerManIO io;
            // An action code of 0 means nothing is pending.
            int act = LmPanel.Take(out io);
            if (act == 0)
            {
                LmPanel.Open(doc);
                return;
            }

            // Rows arrive tab-separated and are logged with commas. The colour is logged as eight
            // hex digits, along with the number of currently selected objects.
            LmLog.Write(string.Format("动作 {0}({1}) 行=[{2}] 名字={3} 目标={4} 颜色={5:X8} 线型={6} 设当前={7} 移选中={8} 已选中={9}",
                act, LmAct.Name(act), (io.rows ?? "").Replace('\t', ','),
                io.name, io.target, io.color, io.linetype, io.setCurrent, io.moveSel,
                doc.Objects.GetSelectedObjects(false, false).Count()));
            LmResult r;
            // An exception becomes an error result, so the status, the logging and the panel
            // refresh below still run.
            try { r = LmCmd.Execute(doc, act, io); }
            catch (System.Exception ex) { LmLog.Write("  异常: " + ex); r = LmResult.Err("出错了：" + ex.Message); }
            doc.Views.Redraw();
            LmLog.Write("  结果: " + r.Message);
            LmLog.Mirror();
            if (!string.IsNullOrEmpty(r.Message)) RhinoApp.WriteLine("图层管理：" + r.Message);
            LmPanel.Status(r.Message, r.Error);
            LmPanel.Push(doc);
        }
    }
}
