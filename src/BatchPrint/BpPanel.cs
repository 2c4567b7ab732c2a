/*
 * Runs the native settings window without blocking Rhino. Open loads the DLL, turns on the
 * overlay, gathers printers and shows the window, then hooks RhinoApp.Idle. Each idle tick polls
 * the window: list edits run at once, and the other actions are stashed in s_io and s_action and
 * run through the _BatchPrint command, which collects them with Take. When the window reports it
 * is closed, or polling throws, the Idle handler is removed and the overlay is switched off.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.UI;

namespace Acute.Cmd.BatchPrint
{
  /// <summary>批量打印原生配置窗口：标头按钮动作（数值 = C# BpAction）。</summary>
  public static class BpPanel
  {
    static BatchPrintNative.BatchPrintIO s_io;
    static int s_action;
    static bool s_hooked;

    /// <summary>由 _BatchPrint 命令调用：取本次动作（使用本轮保存的配置）。</summary>
    public static int Take(out BatchPrintNative.BatchPrintIO io)
    {
      // Clears the stored action, so each button press is carried out once and a second call
      // returns 0.
      io = s_io;
      int a = s_action;
      s_action = 0;
      return a;
    }

    /// <summary>_BatchPrint 把结果回写到窗口。</summary>
    public static void Status(string msg, bool err)
    {
      // Exceptions are swallowed, so a panel that is gone never breaks the command that reports to
      // it.
      try { BatchPrintNative.BatchPrintPanelStatus(msg ?? "", err ? 1 : 0); }
      catch { /* ignore */ }
    }

    /// <summary>把 _BatchPrint 的最新页表同步到原生窗口列表。</summary>
    public static void PushFrames(System.Collections.Generic.IList<BpFrame> frames)
    {
      try { BatchPrintNative.BatchPrintPanelSetFrames(SerializeFrames(frames)); }
      catch { /* ignore */ }
    }

    /// <summary>页表序列化：无表头，每行 序号 \t 内容 \t 尺寸 \t 朝向 \t 明细。</summary>
    public static string SerializeFrames(System.Collections.Generic.IList<BpFrame> frames)
    {
      // An empty string empties the panel's list.
      if (frames == null || frames.Count == 0) { return ""; }
      var sb = new System.Text.StringBuilder();
      for (int i = 0; i < frames.Count; i++)
      {
        BpFrame f = frames[i];
        // A square frame counts as landscape because of the >= test.
        string bo = f.Box.W >= f.Box.H ? "横向" : "纵向";
        // Uses invariant culture with at most one decimal. For example, 297.0 × 210 gives "297 ×
        // 210" and 420.26 gives "420.3".
        string sz = string.Format(System.Globalization.CultureInfo.InvariantCulture,
          "{0:0.#} × {1:0.#}", f.Box.W, f.Box.H);
        sb.Append(i + 1).Append('\t')           // 序号 1
          .Append(f.Source).Append('\t')         // 内容名称 2
          .Append(sz).Append('\t')               // 图框尺寸 3（300 × 210）
          .Append(bo).Append('\t')               // 图框朝向 4（横向/纵向）
          .Append(f.Detail ?? "").Append('\n');
      }
      return sb.ToString();
    }

    /// <summary>打开原生配置窗口（不阻塞 Rhino），配置与当前文档图框由窗口展示。</summary>
    public static void Open(RhinoDoc doc)
    {
      string err;
      if (!BatchPrintNative.EnsureLoaded(out err))
      {
        Rhino.UI.Dialogs.ShowMessage(err, "批量打印");
        return;
      }

      BpController.EnsureConduit(doc);
      doc.Views.Redraw();

      var printers = new List<string>();
      try
      {
        foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
        {
          if (!string.IsNullOrWhiteSpace(p)) { printers.Add(p); }
        }
      }
      catch { /* empty */ }

      string defaultPrinter = "";
      try
      {
        using (var pd = new System.Drawing.Printing.PrintDocument())
        {
          defaultPrinter = pd.PrinterSettings.PrinterName ?? "";
        }
      }
      catch { /* empty */ }
      // Falls back to the first installed printer when the default cannot be read or is empty.
      if (string.IsNullOrEmpty(defaultPrinter) && printers.Count > 0) { defaultPrinter = printers[0]; }

      string printersTsv = string.Join("\t", printers);
      string framesTsv = SerializeFrames(BpController.Frames);

      int hwnd = BatchPrintNative.ShowBatchPrintPanel(
        printersTsv,
        defaultPrinter,
        BpEngine.DefaultPdfPath(doc),
        framesTsv);
      if (hwnd < 0)
      {
        RhinoApp.WriteLine("批量打印：面板打开失败。");
        return;
      }
      Hook();
    }

    /// <summary>挂 Idle 事件：原生窗口按钮点下 → 拿动作号 + 配置 → 调度执行并回写状态。</summary>
    static void Hook()
    {
      // The flag stops a second Open from subscribing the Idle handler twice.
      if (s_hooked) { return; }
      s_hooked = true;
      Rhino.RhinoApp.Idle += OnIdle;
    }

    /// <summary>关窗：去 Idle、关导演（原生窗口自己已关）。</summary>
    static void Unhook()
    {
      if (!s_hooked) { return; }
      s_hooked = false;
      Rhino.RhinoApp.Idle -= OnIdle;
      BpController.CloseConduit(Rhino.RhinoDoc.ActiveDoc);
    }

    static void OnIdle(object sender, EventArgs e)
    {
      BatchPrintNative.BatchPrintIO io = default(BatchPrintNative.BatchPrintIO);
      int action = 0;
      int r;
      try { r = BatchPrintNative.BatchPrintPanelPoll(ref io, ref action); }
      catch { Unhook(); return; }
      if (r < 0) { Unhook(); return; }
      // Any other return value or action code is ignored for this tick.
      if (r == 1 && action >= 1 && action <= BpAct.Max)
      {
        // These edits need no user input from Rhino, so they run right away in the Idle handler
        // instead of through a command.
        if (action == (int)BpAction.Select || action == (int)BpAction.ZoomTo || action == (int)BpAction.MoveUp ||
            action == (int)BpAction.MoveDown || action == (int)BpAction.DeleteSelected || action == (int)BpAction.ClearFrames ||
            action == (int)BpAction.Sort)
        {
          RhinoDoc doc = RhinoDoc.ActiveDoc;
          if (doc != null)
          {
            try { BpController.HandleFastUiAction(doc, action, io); }
            catch (Exception ex) { Status("操作出错：" + ex.Message, true); }
          }
          return;
        }
        // These are stored before RunScript because the command reads them back through Take.
        s_io = io;
        s_action = action;
        if (!RhinoApp.RunScript("_BatchPrint", false))
        {
          // Clears the action so a later, unrelated _BatchPrint run cannot pick up this stale
          // press.
          s_action = 0;
          Status("命令没跑起来（Rhino 正在忙或有其它命令未结束），请先按 ESC 结束当前命令再试。", true);
        }
      }
    }
  }
}
