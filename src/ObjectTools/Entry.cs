/*
 * Opens the native object-tools panel filled with saved settings, then hooks Rhino's Idle event to
 * poll it. Each poll fills a fresh struct and an outcome code. A result of 0 means nothing
 * happened. A result of 1 means a button was clicked: the settings are saved and the action chosen
 * by the outcome is run. A negative result means the panel closed: the handler unhooks itself and
 * saves settings only on -1. Run returns at once, and the work goes on in the Idle handler.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.ObjectTools
{
    /// <summary>操作图形：打开本机面板，空闲时轮询面板上的按钮点击，保存配置后分派对应操作；面板关闭时停止轮询。</summary>
    internal static class Entry
    {
        public static void Run()
        {
        var io = ObjectToolsOps.LoadConfig();
            // The saved config is read first, but nothing reaches the panel if the engine library
            // cannot be found.
            if (!ObjectToolsNative.EnsureLoaded(out string loadErr))
            {
                Dialogs.ShowMessage(loadErr, "操作图形");
                return;
            }

            int ret;
            try
            {
                ret = ObjectToolsNative.ShowObjectToolsPanel(ref io);
            }
            catch (Exception ex)
            {
                Dialogs.ShowMessage("调用面板异常：" + ex.Message, "操作图形");
                return;
            }
            // A panel that is already open returns early, so no second Idle handler is attached.
            if (ret == 1)
            {
                RhinoApp.WriteLine("操作图形：面板已在打开状态。");
                return;
            }
            if (ret != 0)
            {
                RhinoApp.WriteLine("操作图形：面板打开失败。");
                return;
            }

            ObjectToolsOps.PushPickedInfo();

            // Stops a poll from starting if Idle fires again while Dispatch is still running.
            bool objToolsBusy = false;
            // The handler is set to null first so the lambda can refer to itself when
            // unsubscribing.
            EventHandler onObjToolsIdle = null;
            onObjToolsIdle = (sender, ev) =>
            {
                if (objToolsBusy) return;
                var curIo = new ObjectToolsNative.ObjectToolsIO();
                int outcome = 0;
                int oret;
                try
                {
                    oret = ObjectToolsNative.ObjectToolsPanelPoll(ref curIo, ref outcome);
                }
                catch
                {
                    // Any exception from polling stops polling for good; the panel is not asked
                    // again.
                    RhinoApp.Idle -= onObjToolsIdle;
                    return;
                }
                if (oret == 0) return;
                if (oret < 0)
                {
                    // 面板已关闭：返回 -1 时保存一次配置。
                    if (oret == -1) ObjectToolsOps.SaveConfig(curIo);
                    RhinoApp.Idle -= onObjToolsIdle;
                    return;
                }
                // Other positive results are ignored, and polling goes on at the next Idle.
                if (oret != 1) return;
                // 点了某个按钮：保存当前配置后分派对应操作。
                ObjectToolsOps.SaveConfig(curIo);
                objToolsBusy = true;
                try
                {
                    ObjectToolsOps.Dispatch(outcome, curIo);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("操作图形异常：" + ex.Message);
                }
                finally
                {
                    objToolsBusy = false;
                }
            };
            RhinoApp.Idle += onObjToolsIdle;
        }
    }
}
