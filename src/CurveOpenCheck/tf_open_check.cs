/*
 * Checks a batch of curves for openings and marks each problem on the drawing. The curves come
 * from the preselection or, if nothing is preselected, from a prompt that also offers the gap
 * search distance and the marker size. Both settings are kept in OcConfig between runs. A setting
 * of zero is replaced by a value scaled from the curves' combined bounding box. OcCheck.Run finds
 * the issues. Inside one undo record, the previous markers are cleared and new ones are drawn. The
 * issue count and the first 30 issues are then printed.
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

namespace Acute.Cmd.CurveOpenCheck
{
    /// <summary>查开口：批量查选中的曲线里哪几条、哪几处没封上，并在图上标记。</summary>
    internal static class Entry
    {
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }

            var cfg = OcConfig.Load();
            var curves = new List<Curve>();

            // On the preselection path no prompt is shown, so the stored Gap and Size are used
            // unchanged. Markers left by earlier runs are excluded so they are not checked as if
            // they were drawing lines.
            var selected = doc.Objects.GetSelectedObjects(false, false)
                .Where(o => o != null && !o.IsDeleted && o.ObjectType == ObjectType.Curve && !OcMark.IsMarker(o))
                .ToList();

            if (selected.Count > 0)
            {
                foreach (var obj in selected)
                    if (obj.Geometry is Curve crv) curves.Add(crv.DuplicateCurve());
            }
            else
            {
                var go = new GetObject();
                go.SetCommandPrompt("选择要检查的曲线(一条或一批)");
                go.GeometryFilter = ObjectType.Curve;
                go.SubObjectSelect = false;
                go.GroupSelect = true;
                go.EnablePreSelect(true, true);

                // 可选项：缺口搜索距离、标记大小；0 = 按图形大小自动。
                var optGap = new OptionDouble(cfg.Gap, 0, 1e9);
                var optSize = new OptionDouble(cfg.Size, 0, 1e9);
                go.AddOptionDouble("搜索距离", ref optGap, "0 = 按图形大小自动");
                go.AddOptionDouble("标记大小", ref optSize, "0 = 自动");

                GetResult res;
                // Choosing an option returns GetResult.Option, and the loop prompts again, so
                // option changes take effect before any objects are chosen.
                do
                {
                    res = go.GetMultiple(1, 0);
                } while (res == GetResult.Option);
                // Even when the prompt is cancelled, the option values the user changed are saved.
                if (res != GetResult.Object) { cfg.Gap = optGap.CurrentValue; cfg.Size = optSize.CurrentValue; cfg.Save(); return; }
                cfg.Gap = optGap.CurrentValue; cfg.Size = optSize.CurrentValue;

                foreach (var objref in go.Objects())
                {
                    var obj = objref.Object();              // 取对象本身，绝不 Select(true)——那会改用户的选中状态
                    if (OcMark.IsMarker(obj)) continue;     // 上一次的标记别再当线查
                    var crv = objref.Curve();
                    if (crv != null) curves.Add(crv.DuplicateCurve());
                }
            }
            cfg.Save();

            if (curves.Count == 0) { RhinoApp.WriteLine("查开口：没有选中曲线。"); return; }

            // The 1e-6 floor keeps the automatic sizes above zero even when the model tolerance is
            // zero.
            double baseTol = Math.Max(doc.ModelAbsoluteTolerance, 1e-6);
            var bbox = BoundingBox.Empty;
            foreach (var c in curves) bbox.Union(c.GetBoundingBox(true));
            // If the box is invalid, 1 is used as the diagonal. Example with tolerance 0.01 and a
            // diagonal of 1000: gap = max(0.2, 20) = 20 and size = max(0.1, 12) = 12.
            double diag = bbox.IsValid ? bbox.Diagonal.Length : 1;
            // 搜索距离按图形大小自动给（图越大缺口越该大），用户在命令的可选项里填了就用用户的
            double gap = cfg.Gap > 0 ? cfg.Gap : Math.Max(baseTol * 20, diag * 0.02);
            // 标记大小按图形大小自动给（小图不抢盖、大图看得见）
            double size = cfg.Size > 0 ? cfg.Size : Math.Max(baseTol * 10, diag * 0.012);

            // The check runs on duplicated curves, so it works on copies rather than the document
            // objects.
            var issues = OcCheck.Run(curves, baseTol, gap);

            uint undo = doc.BeginUndoRecord("查开口");
            int cleared = 0;
            try
            {
                // Old markers are cleared even when no issues are found, so a clean result also
                // removes stale marks. The number cleared decides whether the success message
                // mentions the cleanup.
                cleared = OcMark.ClearOld(doc);
                if (issues.Count > 0) OcMark.Draw(doc, issues, size);
            }
            finally { if (undo > 0) doc.EndUndoRecord(undo); }
            doc.Views.Redraw();

            if (issues.Count == 0)
            {
                RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture,
                    "查开口：{0} 条线全部封闭，没有问题{1}。", curves.Count, cleared > 0 ? "(已清掉上次的标记)" : ""));
                return;
            }
            // Issues are grouped by Kind into one clause per kind, for example "A 3 处，B 1 处", with
            // the clauses joined by a Chinese comma.
            string summary = string.Join("，", issues.GroupBy(i => i.Kind).Select(g => g.Key + " " + g.Count() + " 处"));
            RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "查开口：{0} 条线，问题 {1} 处 —— {2}。标记在图层「{3}」(缺口搜索距离 {4:0.###})。",
                curves.Count, issues.Count, summary, "开口检查", gap));
            // Only the first 30 issues are listed individually; the line after this loop gives the
            // full count and points to the markers.
            foreach (var i in issues.Take(30))
                RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture,
                    "  {0}  ({1:0.###}, {2:0.###}, {3:0.###})  {4}", i.Kind, i.At.X, i.At.Y, i.At.Z, i.Note ?? ""));
            if (issues.Count > 30) RhinoApp.WriteLine("  …… 共 " + issues.Count + " 处, 其余见图上标记");
        }
    }

    /// <summary>一处开口/自交问题。</summary>
    public class OcIssue
    {
        public string Kind;     // 问题类别
        public Point3d At;      // 标记位置
        /// <summary>
        /// Nullable, so an issue can carry a second point or none.
        /// </summary>
        public Point3d? To;
        public string Note;     // 补充说明
    }
}
