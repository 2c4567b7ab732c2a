/*
 * P/Invoke bindings to the native batch-print panel DLL, plus a loader that finds and loads that
 * DLL. BatchPrintIO is the settings block the panel fills on each poll, and the show, poll,
 * status, frames and filter calls are the only way the managed side talks to the window.
 * EnsureLoaded must succeed before any extern call. Loading the DLL by full path first lets the
 * later DllImport calls, which give only the file name, bind to the module that is already loaded.
 */
using System;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace Acute.Cmd.BatchPrint
{
  /// <summary>批量打印原生面板接口。
  /// 打开前确保 AcuteRHEngine 已进进程（ACUTERH_DIR / 当前程序集目录 / C:\Acute\Rhino\bin）。</summary>
  public static class BatchPrintNative
  {
    /// <summary>
    /// Field order, types and string sizes form the binary contract with the native struct;
    /// inserting or reordering a field shifts every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct BatchPrintIO
    {
      public int outMode;
      public int frameMode;
      public int scope;
      public int orderMode;
      public int reverseOrder;
      public int paperKind;
      public int orientation;
      public int scaleMode;
      public int colorMode;
      public int rasterMode;
      public int dpi;
      public int copies;
      public int usePrintWidth;
      public int drawGrid;
      public int drawBg;
      public int openAfterPdf;
      public int overwritePdf;
      public int appendManual;
      /// <summary>
      /// The controller treats any value outside 0..Count-1 as no selection.
      /// </summary>
      public int selectedRow;
      public int reserved1;
      public double customW;
      public double customH;
      public double fixedScale;
      public double marginMm;
      public double minFrameSize;
      /// <summary>
      /// Each string is an inline character buffer of SizeConst characters including the
      /// terminator, so longer text is cut off when marshalled.
      /// </summary>
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
      public string filterText;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
      public string printerName;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
      public string pdfPath;
      /// <summary>
      /// Holds the delimited row indices that BpController.ParseRows reads for multi-row delete.
      /// </summary>
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4096)]
      public string rowOrder;
    }

    /// <summary>
    /// The result is used as a window handle; BpPanel treats a negative value as failure to open.
    /// </summary>
    [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    public static extern int ShowBatchPrintPanel(string printersTsv, string defaultPrinter, string defaultPdfPath, string framesTsv);

    [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    public static extern void BatchPrintPanelSetFrames(string framesTsv);

    [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    public static extern void BatchPrintPanelSetFilter(int frameMode, string filterText);

    /// <summary>
    /// BpPanel reads a negative result as the window being closed, and a result of 1 as a button
    /// press with its action code in action.
    /// </summary>
    [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    public static extern int BatchPrintPanelPoll(ref BatchPrintIO io, ref int action);

    [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    public static extern void BatchPrintPanelStatus(string text, int isError);

    /// <summary>
    /// Only success is cached, and it lasts for the process; a failed search is repeated on every
    /// open.
    /// </summary>
    static bool _loaded;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr LoadLibraryW(string p);

    public static bool EnsureLoaded(out string err)
    {
      err = null;
      if (_loaded) { return true; }
      // Search order: the environment variable first, then the assembly's own folder and its
      // subfolders, then fixed install folders. The first candidate that exists and loads wins.
      var dirs = new System.Collections.Generic.List<string>();
      string env = System.Environment.GetEnvironmentVariable("ACUTERH_DIR");
      if (!string.IsNullOrEmpty(env)) { dirs.Add(env); }
      try
      {
        string d = System.IO.Path.GetDirectoryName(typeof(BatchPrintNative).Assembly.Location);
        if (!string.IsNullOrEmpty(d))
        {
          dirs.Add(d);
          dirs.Add(System.IO.Path.Combine(d, "bin"));
          dirs.Add(System.IO.Path.Combine(d, "AcuteRH"));
          dirs.Add(System.IO.Path.Combine(d, "AcuteRH", "bin"));
        }
      }
      catch { /* ignore */ }
      dirs.Add(@"C:\Acute\Rhino\bin");
      dirs.Add(@"E:\AcuteVS\Acute-RC\hosts\rhino\AcuteRH\bin");
      foreach (string dir in dirs)
      {
        try
        {
          string p = System.IO.Path.Combine(dir, "AcuteRHEngine.dll");
          // Missing files are skipped without calling LoadLibraryW; a file that exists but fails
          // to load falls through to the next folder.
          if (!System.IO.File.Exists(p)) { continue; }
          if (LoadLibraryW(p) != IntPtr.Zero) { _loaded = true; return true; }
        }
        catch { /* try next */ }
      }
      err = "找不到 AcuteRHEngine.dll，无法打开批量打印面板。";
      return false;
    }
  }
}
