/*
 * Keeps the batch-print page list and its numbered viewport overlay for one document, and applies
 * panel actions to that list. RunAction handles the slow actions that need a running command (auto
 * detection, hand-drawn frames, detection from a picked sample, output) and passes every other
 * action number to HandleFastUiAction for list edits. Both first call EnsureConduit, which ties
 * the static list to the active document and aligns the overlay's reference plane with the print
 * view. Every change to s_frames is followed by BpPanel.PushFrames, which mirrors the list into
 * the native panel, and by a redraw so the viewport numbers match the table.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Drawing = System.Drawing;

namespace Acute.Cmd.BatchPrint
{
  /// <summary>批量打印：自动识别/手动框选图框 → 页标号 → 排序 → 输出 PDF 或逐页静默打印机。</summary>
  public static class BpController
  {
    /// <summary>
    /// The same list instance is handed to the conduit in EnsureConduit, so in-place edits (sort,
    /// swap, remove) show in the overlay without reassigning it.
    /// </summary>
    static readonly List<BpFrame> s_frames = new List<BpFrame>();
    static readonly BpConduit s_conduit = new BpConduit();
    static Plane s_plane = Plane.WorldXY;
    /// <summary>
    /// Zero means no document has been seen yet, so the first SyncDoc records the serial without
    /// clearing anything.
    /// </summary>
    static uint s_docSerial;

    public static List<BpFrame> Frames { get { return s_frames; } }
    public static BpConduit Conduit { get { return s_conduit; } }
    public static Plane RefPlane
    {
      get { return s_plane; }
      // The setter also updates the conduit, so the frames are always drawn in the same plane that
      // the page boxes were measured in.
      set { s_plane = value; s_conduit.RefPlane = value; }
    }

    /// <summary>
    /// Clears the pages and the highlight when the document's runtime serial differs from the last
    /// one seen. Frames hold references to that document's objects and must not be drawn or printed
    /// against another document.
    /// </summary>
    public static void SyncDoc(RhinoDoc doc)
    {
      if (doc == null) { return; }
      if (s_docSerial != 0 && s_docSerial != doc.RuntimeSerialNumber)
      {
        s_frames.Clear();
        s_conduit.SelectedIndex = -1;
      }
      s_docSerial = doc.RuntimeSerialNumber;
    }

    public static void EnsureConduit(RhinoDoc doc)
    {
      SyncDoc(doc);
      RhinoView printView = BpEngine.ResolvePrintView(doc, out var _);
      RefPlane = BpEngine.GetViewPlane(printView);
      s_conduit.Frames = s_frames;
      s_conduit.Enabled = true;
    }

    public static void CloseConduit(RhinoDoc doc)
    {
      s_conduit.Enabled = false;
      if (doc != null) { doc.Views.Redraw(); }
    }

    public static void RunAction(RhinoDoc doc, int action, BatchPrintNative.BatchPrintIO io)
    {
      EnsureConduit(doc);
      // The view is resolved again here, only to get the flag that says another parallel view was
      // substituted; the detect message uses it.
      RhinoView view = BpEngine.ResolvePrintView(doc, out bool autoRecovered);
      Plane pl = BpEngine.GetViewPlane(view);
      RefPlane = pl;

      if (action == (int)BpAction.Detect || action == (int)BpAction.Append)
      {
        bool cancelled;
        List<BpFrame> found = BpEngine.AutoDetect(doc, pl, io, out cancelled);
        if (cancelled) { BpPanel.Status("已取消识别。", false); return; }
        // Detect replaces the list while Append keeps the existing pages and adds the new ones
        // after them; a cancelled detection leaves the list untouched in both cases.
        if (action == (int)BpAction.Detect) { s_frames.Clear(); }
        s_frames.AddRange(found);
        s_conduit.SelectedIndex = s_frames.Count > 0 ? 0 : -1;
        doc.Views.Redraw();
        BpPanel.PushFrames(s_frames);
        if (found.Count == 0)
        {
          BpPanel.Status("未识别到符合条件的图框（可换识别方式、点选样本或直接手动多次画框）。", true);
          RhinoApp.WriteLine("批量打印：未识别到图框。");
        }
        else
        {
          string msg = string.Format("自动识别到 {0} 个图框，已在视口标号。", found.Count);
          if (autoRecovered) { msg += "（提示：已自动使用平行视图「" + view.MainViewport.Name + "」）"; }
          BpPanel.Status(msg, false);
          RhinoApp.WriteLine("批量打印：" + msg);
        }
        return;
      }

      if (action == (int)BpAction.ManualRect || action == (int)BpAction.ManualClosed)
      {
        bool append = (action == (int)BpAction.ManualClosed);
        // ManualDrawLoop adds straight into s_frames and returns only how many pages it added.
        int added = BpEngine.ManualDrawLoop(doc, pl, s_frames, append, s_conduit);
        BpPanel.PushFrames(s_frames);
        doc.Views.Redraw();
        string msg = added > 0 ? string.Format("已添加 {0} 个手动打印框（当前共 {1} 页）。", added, s_frames.Count)
                               : string.Format("画框结束（当前共 {0} 页）。", s_frames.Count);
        BpPanel.Status(msg, false);
        RhinoApp.WriteLine("批量打印：" + msg);
        return;
      }

      if (action == (int)BpAction.DetectPick)
      {
        var go = new GetObject();
        go.SetCommandPrompt("点选一个图框样本（图块或闭合矩形线）");
        go.GeometryFilter = ObjectType.InstanceReference | ObjectType.Curve;
        go.SubObjectSelect = false;
        go.EnablePreSelect(false, true);
        go.Get();
        if (go.CommandResult() != Result.Success || go.ObjectCount == 0)
        {
          BpPanel.Status("已取消点选样本。", false);
          return;
        }

        RhinoObject picked = go.Object(0).Object();
        if (picked == null) { return; }

        int mode = io.frameMode;
        string filterText = io.filterText ?? "";
        // A block instance switches detection to block-name mode with its definition name, and any
        // other curve switches to source-layer mode with its layer name. For example, picking a
        // rectangle on layer "Frames" finds every frame on that layer.
        if (picked is InstanceObject inst)
        {
          mode = (int)BpFrameMode.BlockName;
          filterText = inst.InstanceDefinition?.Name ?? "";
        }
        else
        {
          mode = (int)BpFrameMode.SourceLayer;
          var layer = doc.Layers[picked.Attributes.LayerIndex];
          filterText = layer != null ? (layer.Name ?? "") : "";
        }

        // Writes the derived mode and filter back into the panel so its controls show what this
        // detection used.
        BatchPrintNative.BatchPrintPanelSetFilter(mode, filterText);
        io.frameMode = mode;
        io.filterText = filterText;
        // Scope is forced to All, so every match in the document is found whatever scope the panel
        // had.
        io.scope = (int)BpScope.All;
        List<BpFrame> found = BpEngine.AutoDetect(doc, pl, io, out var _);
        s_frames.Clear();
        s_frames.AddRange(found);
        s_conduit.SelectedIndex = s_frames.Count > 0 ? 0 : -1;
        doc.Views.Redraw();
        BpPanel.PushFrames(s_frames);
        BpPanel.Status(string.Format("已按样本「{0}」识别到 {1} 个图框。", filterText, found.Count),
                       found.Count == 0);
        return;
      }

      if (action == (int)BpAction.Output)
      {
        bool failed;
        string msg = BpEngine.ExecuteOutput(doc, view, pl, s_frames, io, s_conduit, out failed);
        BpPanel.Status(msg, failed);
        RhinoApp.WriteLine("批量打印：" + msg);
        return;
      }

      // Any other action number ends up here; numbers that no branch there handles do nothing.
      HandleFastUiAction(doc, action, io);
    }

    public static void HandleFastUiAction(RhinoDoc doc, int action, BatchPrintNative.BatchPrintIO io)
    {
      EnsureConduit(doc);
      if (action == (int)BpAction.Select)
      {
        // An out-of-range row clears the highlight instead of throwing.
        s_conduit.SelectedIndex = io.selectedRow >= 0 && io.selectedRow < s_frames.Count ? io.selectedRow : -1;
        doc.Views.Redraw();
        return;
      }
      if (action == (int)BpAction.ZoomTo)
      {
        int idx = io.selectedRow;
        if (idx < 0 || idx >= s_frames.Count) { return; }
        s_conduit.SelectedIndex = idx;
        RhinoView view = BpEngine.ResolvePrintView(doc, out var _);
        if (view != null)
        {
          BpFrame f = s_frames[idx];
          // Adds a margin of 8% of the longer side on each edge. For a 420 × 297 frame the pad is
          // 33.6, so the zoom box is 487.2 × 364.2. The corners are mapped through the reference
          // plane at the frame's Z, so zooming also works in views that are not on the world
          // plane.
          double pad = Math.Max(f.Box.W, f.Box.H) * 0.08;
          BoundingBox zb = new BoundingBox(
            s_plane.PointAt(f.Box.MinX - pad, f.Box.MinY - pad, f.Z),
            s_plane.PointAt(f.Box.MaxX + pad, f.Box.MaxY + pad, f.Z));
          view.MainViewport.ZoomBoundingBox(zb);
          doc.Views.Redraw();
        }
        return;
      }
      if (action == (int)BpAction.Sort)
      {
        BpEngine.SortFrames(s_frames, io.orderMode, io.reverseOrder != 0);
        s_conduit.SelectedIndex = s_frames.Count > 0 ? 0 : -1;
        BpPanel.PushFrames(s_frames);
        doc.Views.Redraw();
        BpPanel.Status(string.Format("已重新排序（共 {0} 页）。", s_frames.Count), false);
        return;
      }
      if (action == (int)BpAction.MoveUp)
      {
        int idx = io.selectedRow;
        // Row 0 cannot move up; the highlight follows the moved page to its new row.
        if (idx > 0 && idx < s_frames.Count)
        {
          BpFrame tmp = s_frames[idx];
          s_frames[idx] = s_frames[idx - 1];
          s_frames[idx - 1] = tmp;
          s_conduit.SelectedIndex = idx - 1;
          BpPanel.PushFrames(s_frames);
          doc.Views.Redraw();
        }
        return;
      }
      if (action == (int)BpAction.MoveDown)
      {
        int idx = io.selectedRow;
        if (idx >= 0 && idx < s_frames.Count - 1)
        {
          BpFrame tmp = s_frames[idx];
          s_frames[idx] = s_frames[idx + 1];
          s_frames[idx + 1] = tmp;
          s_conduit.SelectedIndex = idx + 1;
          BpPanel.PushFrames(s_frames);
          doc.Views.Redraw();
        }
        return;
      }
      if (action == (int)BpAction.DeleteSelected)
      {
        // rowOrder holds a multi-row selection; when it is empty, the single selected row is
        // deleted instead.
        var rows = ParseRows(io.rowOrder);
        if (rows.Count == 0 && io.selectedRow >= 0 && io.selectedRow < s_frames.Count)
        {
          rows.Add(io.selectedRow);
        }
        // Removing from the highest index down keeps the lower indices valid. For example, rows 1
        // and 3 of 5 pages are removed as 3 and then 1.
        foreach (int row in rows.OrderByDescending(x => x))
        {
          if (row >= 0 && row < s_frames.Count) { s_frames.RemoveAt(row); }
        }
        // Clamps the highlight to the new last row. With selectedRow 4 and 3 pages left, row 2 is
        // highlighted.
        s_conduit.SelectedIndex = s_frames.Count > 0 ? Math.Min(io.selectedRow, s_frames.Count - 1) : -1;
        BpPanel.PushFrames(s_frames);
        doc.Views.Redraw();
        BpPanel.Status(string.Format("已删除选中页（剩余 {0} 页）。", s_frames.Count), false);
        return;
      }
      if (action == (int)BpAction.ClearFrames)
      {
        s_frames.Clear();
        s_conduit.SelectedIndex = -1;
        BpPanel.PushFrames(s_frames);
        doc.Views.Redraw();
        BpPanel.Status("已清空页表。", false);
        return;
      }
    }

    /// <summary>
    /// Accepts tab, comma or space as separators, skips any token that is not an integer and drops
    /// repeats. For example, "2\t2,x 5" gives [2, 5].
    /// </summary>
    static List<int> ParseRows(string tsv)
    {
      var list = new List<int>();
      if (string.IsNullOrWhiteSpace(tsv)) { return list; }
      foreach (var part in tsv.Split(new[] { '\t', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
      {
        if (int.TryParse(part, out int v)) { list.Add(v); }
      }
      return list.Distinct().ToList();
    }
  }
}
