/*
 * Shows a native spacing and alignment panel seeded from the saved settings and keeps it serviced
 * from the Idle event. A poll result of 1 saves the spacing and group flag and runs one
 * arrangement while the panel stays open, so repeated requests each run; a negative result stops
 * polling, saving the settings only for -1.
 */
using System;
using System.IO;
using Rhino;
using Rhino.UI;

namespace Acute.Cmd.SmartArrange
{
    /// <summary>
    /// 入口：先从本地配置读上次的值作为面板初始参数，再弹出原生排列面板。
    /// 面板交由 Idle 轮询取用户选择，据此执行水平/垂直排列并把当前间距和组识别模式写回配置。
    /// </summary>
    internal static class Entry
    {
        public static void Run()
        {
            // Defaults used when the config file is missing or a line does not parse.
            var initSpacing = 10.0;
            var initRecognizeGroup = true;

            if (File.Exists(BatchArrangeOps.ConfigPath))
            {
                var lines = File.ReadAllLines(BatchArrangeOps.ConfigPath);
                if (lines.Length >= 1 && double.TryParse(lines[0].Trim(), out var spacing)) initSpacing = spacing;
                if (lines.Length >= 2 && bool.TryParse(lines[1].Trim(), out var recognizeGroup)) initRecognizeGroup = recognizeGroup;
            }

            if (!BatchArrangeNative.EnsureLoaded(out var loadError))
            {
                Rhino.UI.Dialogs.ShowMessage(loadError, "智能视图间距排列");
                return;
            }

            var io = new BatchArrangeNative.BatchArrangeIO { spacing = initSpacing, recognizeGroup = initRecognizeGroup ? 1 : 0 };
            int open;
            try { open = BatchArrangeNative.ShowBatchArrangePanel(ref io); }
            catch (Exception ex) { Rhino.UI.Dialogs.ShowMessage("调用面板异常：" + ex.Message, "智能视图间距排列"); return; }
            if (open == 1) { RhinoApp.WriteLine("智能视图间距排列：面板已在打开状态。"); return; }
            if (open != 0) { RhinoApp.WriteLine("智能视图间距排列：面板打开失败。"); return; }

            // While an arrangement runs the handler returns at once, so no further poll is taken
            // until it finishes.
            var arrangeBusy = false;
            EventHandler onArrangeIdle = null;
            onArrangeIdle = (sender, ev) =>
            {
                if (arrangeBusy) return;
                BatchArrangeNative.BatchArrangeIO r = default;
                int direction = 0;
                int result;
                try { result = BatchArrangeNative.BatchArrangePanelPoll(ref r, ref direction); }
                catch { RhinoApp.Idle -= onArrangeIdle; return; }
                // 0 means nothing new; polling continues on the next Idle.
                if (result == 0) return;
                if (result < 0)
                {
                    if (result == -1) BatchArrangeOps.SaveConfig(r.spacing, r.recognizeGroup != 0);
                    RhinoApp.Idle -= onArrangeIdle;
                    return;
                }
                // Positive results other than 1 are ignored and polling continues.
                if (result != 1) return;

                BatchArrangeOps.SaveConfig(r.spacing, r.recognizeGroup != 0);
                arrangeBusy = true;
                try
                {
                    // Direction 1 passes true and 2 passes false to Execute; any other value only
                    // saves the settings.
                    if (direction == BatchArrangeNative.ActionArrangeX) BatchArrangeOps.Execute(true, r.spacing, r.recognizeGroup != 0);
                    else if (direction == BatchArrangeNative.ActionArrangeY) BatchArrangeOps.Execute(false, r.spacing, r.recognizeGroup != 0);
                }
                catch (Exception e) { RhinoApp.WriteLine("智能视图间距排列异常：" + e.Message); }
                finally { arrangeBusy = false; }
            };
            RhinoApp.Idle += onArrangeIdle;
        }
    }
}
