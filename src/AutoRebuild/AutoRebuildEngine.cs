/*
 * The auto-rebuild command entry loads the saved settings and shows the dialog, then collects the
 * curves to work on. It runs ArEngine inside a single undo record and prints a summary from
 * ArStats. Nothing is rebuilt unless the dialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Rhino.Runtime.InteropServices;

namespace Acute.Cmd.AutoRebuild
{
  internal static class Entry
  {
    public static void Run()
    {
      RhinoDoc doc = RhinoDoc.ActiveDoc;
      if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }

      ArConfig cfg = ArConfig.Load();
      if (!ArUi.ShowDialog(cfg)) { return; }   // 确定才开始, 取消直接退出

      // Curves that are already selected are used first; the user is prompted only when none are
      // selected.
      List<RhinoObject> targets =
        doc.Objects.GetSelectedObjects(false, false).Where(o => o != null && !o.IsDeleted && o.Geometry is Curve).ToList();
      if (targets.Count == 0)
      {
        GetObject go = new GetObject();
        go.SetCommandPrompt("选择要自动重建的曲线");
        go.GeometryFilter = ObjectType.Curve;
        go.SubObjectSelect = false;
        go.GroupSelect = true;
        if (go.GetMultiple(1, 0) != GetResult.Object) { return; }
        // Distinct drops the same object picked twice, for example through group selection.
        targets = go.Objects().Select(r => r.Object()).Where(o => o != null && o.Geometry is Curve).Distinct().ToList();
      }
      if (targets.Count == 0) { return; }

      ArStats stats = new ArStats();
      // A serial of 0 means no undo record was started. The finally block closes the record even
      // if the engine throws, so no record is left open.
      uint undo = doc.BeginUndoRecord("自动重建曲线");
      try { ArEngine.Run(doc, targets, cfg, stats); }
      finally { if (undo > 0) { doc.EndUndoRecord(undo); } }
      doc.Views.Redraw();
      RhinoApp.WriteLine(stats.Message(cfg));
    }
  }

  public class ArStats
  {
    public int Curves, Changed, NodesBefore, NodesAfter, Runs, Lines, Arcs, Splines, Kept, Fail;
    public int Undeleted, Dups, Arc3;

    /// <summary>
    /// Builds the summary with optional clauses that appear only when their counts are non-zero;
    /// the 3-point arc clause also requires SkipArc3. For example, 4 curves with 2 changed gives
    /// "…4 条线里改了 2 条…".
    /// </summary>
    public string Message(ArConfig c)
    {
      if (Curves == 0) { return "自动重建曲线：没有可处理的曲线。"; }
      string s = string.Format(CultureInfo.InvariantCulture,
        "自动重建曲线：{0} 条线里改了 {1} 条，节点 {2} → {3}；合并重建了 {4} 处(转角 ≤ {5:0.#}°{6})",
        Curves, Changed, NodesBefore, NodesAfter, Runs, c.Angle,
        (Lines + Arcs) > 0 ? string.Format("，其中并成直线 {0}、圆弧 {1}", Lines, Arcs) : "");
      if (Fail > 0) { s += string.Format(CultureInfo.InvariantCulture, "；有 {0} 处用到 {1} 个点还达不到精度 {2:0.####}，保持原样", Fail, c.MaxPts, c.Tol); }
      if (c.SkipArc3 && Arc3 > 0) { s += string.Format(CultureInfo.InvariantCulture, "；3 点 2 阶圆弧 {0} 段原样保留", Arc3); }
      if (Dups > 0) { s += string.Format(CultureInfo.InvariantCulture, "；叠在原线上的重复线 {0} 条一起删了", Dups); }
      if (Undeleted > 0) { s += string.Format(CultureInfo.InvariantCulture, "；★有 {0} 条原线删不掉(可能在锁定的图层上)，请手动删", Undeleted); }
      return s + "。";
    }
  }
}
