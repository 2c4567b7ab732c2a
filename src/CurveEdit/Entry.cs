/*
 * Opens the curve-editing panel with defaults from the last saved settings, replacing the length
 * with that of the first selected open curve when one can be measured. If the panel is already
 * open, only that measured length is pushed to it. Otherwise a handler on RhinoApp.Idle polls the
 * panel, saves its values and runs the requested operation, unsubscribing when the panel reports
 * closing or a poll throws.
 */
using System;
using System.IO;
using Rhino;
using Rhino.UI;
// ---------------- 曲线编辑 ----------------
namespace Acute.Cmd.CurveEdit
{
    internal static class Entry
    {
        /// <summary>打开曲线编辑面板；已打开就把量到的长度同步过去。</summary>
        public static void Run()
        {
            // These defaults stay whenever the settings file lacks a line or a value fails its
            // check.
            double defLen = 100.0;
            int defAnchor = 0;   // 0=保留长度,1=保留端部
            double defExt = 5.0;
            bool defCurveVert = true, defCurveHorz = true;   // 两向默认开

            // 读取上次参数。
            if (File.Exists(CurveEditOps.ConfigPath))
            {
                string[] s = File.ReadAllLines(CurveEditOps.ConfigPath);
                double l;
                // Parsing here uses the current culture. Length must be positive and anchor
                // between 0 and 2; the extension accepts any parsed number.
                if (s.Length >= 1 && double.TryParse(s[0].Trim(), out l) && l > 0) defLen = l;
                int an;
                if (s.Length >= 2 && int.TryParse(s[1].Trim(), out an) && an >= 0 && an <= 2) defAnchor = an;
                double ex;
                if (s.Length >= 3 && double.TryParse(s[2].Trim(), out ex)) defExt = ex;
                bool cv;
                if (s.Length >= 4 && bool.TryParse(s[3].Trim(), out cv)) defCurveVert = cv;
                bool ch;
                if (s.Length >= 5 && bool.TryParse(s[4].Trim(), out ch)) defCurveHorz = ch;
            }

            // 统一长度：打开面板前量一下选中的开口线，把左侧长度填成当前长。
            // 量不到才退回上次保存的值。
            double curLen = CurveEditOps.MeasureFirstOpenSelected();
            // A zero or negative measurement means nothing usable was measured, so the saved
            // length stays.
            if (curLen > 0) defLen = curLen;

            string eMsg;
            if (!CurveEditNative.EnsureLoaded(out eMsg)) { Dialogs.ShowMessage(eMsg, "曲线编辑"); return; }

            var io = new CurveEditNative.CurveEditIO
            {
                len = defLen,
                anchor = defAnchor,
                ext = defExt,
                vert = defCurveVert ? 1 : 0,
                horz = defCurveHorz ? 1 : 0,
            };

            int r;
            try { r = CurveEditNative.ShowCurveEditPanel(ref io); }
            catch (Exception e) { Dialogs.ShowMessage("调用面板异常：" + e.Message, "曲线编辑"); return; }

            // A result of 1 means the panel was already open and 0 means it has just opened;
            // anything else is treated as failure.
            if (r == 1)
            {
                // 已打开：把读到的长度同步回面板
                if (curLen > 0)
                {
                    try { CurveEditNative.CurveEditPanelSetLength(curLen); } catch { }
                }
                RhinoApp.WriteLine("曲线编辑：面板已在打开状态。");
                return;
            }
            if (r != 0) { RhinoApp.WriteLine("曲线编辑：面板打开失败。"); return; }

            // 面板轮询放在主线程 Idle 上，面板关闭后取消订阅。
            bool ceBusy = false;
            // Declared as null first so the lambda can refer to itself when unsubscribing.
            EventHandler onCurveEditIdle = null;
            onCurveEditIdle = (sender, ev) =>
            {
                // While an operation is still running, the handler returns without polling.
                if (ceBusy) { return; }
                var pio = new CurveEditNative.CurveEditIO();
                int op = 0;
                int p;
                try { p = CurveEditNative.CurveEditPanelPoll(ref pio, ref op); }
                catch { RhinoApp.Idle -= onCurveEditIdle; return; }

                // 0 means nothing new. Negative values end polling, and only -1 saves settings
                // first. A result of 1 carries an operation in op, and other positive values are
                // ignored.
                if (p == 0) { return; }
                if (p < 0)
                {
                    if (p == -1) CurveEditOps.SaveConfig(pio);
                    RhinoApp.Idle -= onCurveEditIdle;
                    return;
                }
                if (p != 1) { return; }
                // Settings are saved before the operation runs, so they persist even if it throws;
                // op 1 unifies length, 2 extends and 3 splits at nodes.
                CurveEditOps.SaveConfig(pio);
                ceBusy = true;
                try
                {
                    if (op == CurveEditNative.ActionUnify) CurveEditOps.UnifyLength(pio.len, pio.anchor);
                    else if (op == CurveEditNative.ActionExtend) CurveEditOps.Extend(pio.ext, pio.vert != 0, pio.horz != 0);
                    else if (op == CurveEditNative.ActionNodeSplit) CurveEditOps.NodeSplit();
                }
                catch (Exception e) { RhinoApp.WriteLine("曲线编辑异常：" + e.Message); }
                finally { ceBusy = false; }
            };
            // The subscription outlives Run and stays until the handler removes itself.
            RhinoApp.Idle += onCurveEditIdle;
        }
    }
}
