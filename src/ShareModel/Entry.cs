/*
 * Opens the share panel for phone viewing. It stores the current selection in ShareOps.Ids, loads
 * the native engine and opens the panel with the saved settings. After that, Rhino's Idle event
 * drives the panel. Each tick first reports any finished background generation, then polls the
 * panel and re-picks, generates or clears history. The handler unhooks itself when the panel
 * closes or a poll throws.
 */
using System;
using System.IO;
using System.Linq;
using Acute.Cmd.ShareModel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.ShareModel
{
    /// <summary>
    /// 手机看图：选好要给客户看的零件，生成一张网页，扫码或把网址一发就在手机上看。
    /// </summary>
    static class Entry
    {
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            ShareOps.Ids.Clear();
            foreach (var o in doc.Objects.GetSelectedObjects(false, false)) ShareOps.Ids.Add(o.Id);
            bool nativeLoaded = ShareModelNative.EnsureLoaded(out string loadErr);
            if (!nativeLoaded) { Dialogs.ShowMessage(loadErr, "手机看图"); return; }
            var io = ShareOps.LoadConfig();
            // 名字留空或换了文档时，用文档名做默认
            if (string.IsNullOrWhiteSpace(io.fileName) || ShareOps.LastDocName != doc.Name)
                io.fileName = Path.GetFileNameWithoutExtension(doc.Name ?? "") ?? "";
            // Kept so the next run can tell whether the document changed.
            ShareOps.LastDocName = doc.Name;
            int rc;
            try { rc = ShareModelNative.ShowShareModelPanel(ref io, ShareOps.Ids.Count); }
            catch (Exception ex) { Dialogs.ShowMessage("调用面板异常：" + ex.Message, "手机看图"); return; }
            // On rc 1 only the selection count is pushed, and no Idle handler is attached.
            if (rc == 1) { try { ShareModelNative.ShareModelPanelSetSelection(ShareOps.Ids.Count); } catch {} return; }
            if (rc != 0) { RhinoApp.WriteLine("手机看图：面板打开失败。"); return; }
            try { ShareModelNative.ShareModelPanelSetHistory(ShareOps.HistoryTsv()); } catch {}
            // 在 Idle 里轮询面板
            bool shareBusy = false;
            EventHandler onShareIdle = null;
            onShareIdle = delegate(object sender, EventArgs ev) {
                // Skips a tick that starts while an earlier tick is still inside an action.
                if (shareBusy) return;
                // 异步生成有结果了：报成功并记历史，或报错
                var fin = ShareOps.TakeFinished();
                if (fin != null) { try {
                    if (fin.Error == null) {
                        ShareModelNative.ShareModelPanelSetStatus(ShareModelNative.StateOk, "已生成。有效期到 " + fin.ExpiresText + "，手机扫码或把网址发给客户即可。", fin.Url);
                        var h = ShareOps.AddHistory(fin.Name, fin.Url, fin.ExpiresText);
                        try { ShareModelNative.ShareModelPanelAddHistory(h.name, h.url, h.created, h.expires); } catch {}
                    }
                    else ShareModelNative.ShareModelPanelSetStatus(ShareModelNative.StateError, fin.Error, null);
                } catch {} }
                ShareModelNative.ShareModelIO pollIo = new ShareModelNative.ShareModelIO();
                int action = 0;
                int r;
                try { r = ShareModelNative.ShareModelPanelPoll(ref pollIo, ref action); }
                catch { RhinoApp.Idle -= onShareIdle; return; }
                if (r == 0) return;
                // Any negative result stops polling; only -1 saves the returned settings first.
                if (r < 0) { if (r == -1) ShareOps.SaveConfig(pollIo); RhinoApp.Idle -= onShareIdle; return; }
                if (r != 1) return;
                // Settings are saved before acting, so Generate and later runs see the values the
                // panel last returned.
                ShareOps.SaveConfig(pollIo);
                shareBusy = true;
                try
                {
                    if (action == ShareModelNative.ActionPick) { int n = ShareOps.Pick(); if (n >= 0) ShareModelNative.ShareModelPanelSetSelection(n); }
                    else if (action == ShareModelNative.ActionGenerate) ShareOps.Generate(pollIo);
                    else if (action == ShareModelNative.ActionClearHistory) ShareOps.ClearHistory();
                }
                catch (Exception ex) { RhinoApp.WriteLine("手机看图异常：" + ex.Message); try { ShareModelNative.ShareModelPanelSetStatus(ShareModelNative.StateError, "出错了：" + ex.Message, null); } catch {} }
                finally { shareBusy = false; }
            };
            RhinoApp.Idle += onShareIdle;
        }
    }
}
