/*
 * Opens the persistent native side panel and bridges its button presses into the host through the
 * Idle event. On each idle tick the panel is polled. Actions that only touch the list and
 * viewports run at once through AfController.HandleFastUiAction. Pick and Generate are stored in
 * static fields and run through the _AutoFrame script command, which reads them back with Take. A
 * failed or negative poll removes the Idle handler and hides the conduit.
 */
using System;
using System.IO;
using Rhino;
using Rhino.UI;

namespace Acute.Cmd.AutoFrame
{
    /// <summary>
    /// 自动图框的常驻面板：原生 MFC COM 面板，开着时用户在 Rhino 里照样能框选、导航、撤销。
    ///
    /// 面板按钮的动作经 Idle 轮询取回：纯面板+视口操作直接处理；
    /// 框选与生成经 RunScript(_AutoFrame) 跑真正干活的命令。
    /// </summary>
    public static class AfPanel
    {
        /// <summary>
        /// The numeric values are exchanged with the native panel, so they must match its codes.
        /// OnIdle accepts only codes 1 to 10.
        /// </summary>
        public enum PanelAction
        {
            None = 0,
            PickOne = 1,        // 在现有列表后继续框选
            PickRestart = 2,    // 清空列表后重新框选
            MoveUp = 3, MoveDown = 4, RemoveSelected = 5, ClearList = 6,
            ZoomRow = 7, SelectRow = 8, Refresh = 9,
            Generate = 10,
        }

        // RunScript 不传结构体：AutoFrameNative.AutoFramePanelPoll 填好后暂存这里，供命令经 Take 取出。
        static AutoFrameNative.AutoFrameIO s_io;
        /// <summary>
        /// Zero means no action is pending.
        /// </summary>
        static int s_action;
        static bool s_hooked;

        /// <summary>_AutoFrame 脚本命令里调用：取出面板选项与动作。返回动作码，0=无动作。</summary>
        public static int Take(out AutoFrameNative.AutoFrameIO io)
        {
            io = s_io;
            int m = s_action;
            // Resetting the action means each stored action is run at most once.
            s_action = 0;
            return m;
        }

        public static void Status(string msg, bool err)
        {
            // Errors from the native call are swallowed, so a status message never interrupts the
            // caller.
            try { AutoFrameNative.AutoFramePanelStatus(msg ?? "", err ? 1 : 0); } catch { }
        }

        /// <summary>把当前「待生成截图」同步进面板表格（含纸张/比例预览）。</summary>
        public static void PushGroups(RhinoDoc doc, AfOpt opt)
        {
            try { AutoFrameNative.AutoFramePanelSetGroups(AfController.BuildGroupsTsv(doc, opt)); } catch { }
        }

        /// <summary>打开常驻面板。面板常驻以承载选项与操作；按钮动作经 Idle 轮询处理。</summary>
        public static void Open(RhinoDoc doc)
        {
            string err;
            if (!AutoFrameNative.EnsureLoaded(out err))
            {
                Dialogs.ShowMessage(err, "自动图框");
                return;
            }

            AfController.EnsureConduit(doc);

            // The preselection is ingested before the table text is built, so it already appears
            // as row 1 when the panel opens.
            bool ingested = AfController.TryIngestPreselected(doc);

            string docTitle = string.IsNullOrWhiteSpace(doc.Path) ? "图纸" : Path.GetFileNameWithoutExtension(doc.Path);
            // Default options are used because no panel values have been read yet.
            string groupsTsv = AfController.BuildGroupsTsv(doc, new AfOpt());
            doc.Views.Redraw();

            if (AutoFrameNative.ShowAutoFramePanel(docTitle, groupsTsv) < 0)
            {
                RhinoApp.WriteLine("自动图框：面板打开失败。");
                return;
            }
            if (ingested) Status("已将预选对象加入第 1 组，可继续添加更多组或直接生成。", false);

            Hook();
        }

        // ============ Idle 桥接 ============

        static void Hook()
        {
            // s_hooked stops OnIdle from being subscribed twice when Open is called again.
            if (s_hooked) return;
            s_hooked = true;
            RhinoApp.Idle += OnIdle;
        }

        static void Unhook()
        {
            if (!s_hooked) return;
            s_hooked = false;
            RhinoApp.Idle -= OnIdle;
            AfController.CloseConduit(RhinoDoc.ActiveDoc);
        }

        static void OnIdle(object sender, EventArgs e)
        {
            AutoFrameNative.AutoFrameIO io = default(AutoFrameNative.AutoFrameIO);
            int action = 0;
            int st;
            try { st = AutoFrameNative.AutoFramePanelPoll(ref io, ref action); }
            catch { Unhook(); return; }
            if (st < 0) { Unhook(); return; }
            // A status of 1 means an action is available. Other non-negative statuses and
            // out-of-range codes are ignored until the next tick.
            if (st != 1 || action < (int)PanelAction.PickOne || action > (int)PanelAction.Generate) return;

            // 排序/删除/清空/聚焦/刷新是纯面板+视口操作（不改模型几何）：直接在这里处理，不过 RunScript 命令。
            if (action == (int)PanelAction.MoveUp || action == (int)PanelAction.MoveDown
                || action == (int)PanelAction.ZoomRow || action == (int)PanelAction.ClearList
                || action == (int)PanelAction.RemoveSelected || action == (int)PanelAction.SelectRow
                || action == (int)PanelAction.Refresh)
            {
                // The Idle event has no document, so the active one is used.
                var fastDoc = RhinoDoc.ActiveDoc;
                if (fastDoc != null)
                {
                    try { AfController.HandleFastUiAction(fastDoc, action, io); }
                    catch (Exception ex) { Status("操作出错：" + ex.Message, true); }
                }
                return;
            }

            s_io = io;
            s_action = action;
            // If the command cannot start, the stored action is cleared so a later unrelated
            // _AutoFrame run does not pick it up.
            if (!RhinoApp.RunScript("_AutoFrame", false))
            {
                s_action = 0;
                Status("命令没跑起来（Rhino 正在忙或有其它命令未结束），请按 ESC 结束后再试。", true);
            }
        }
    }
}
