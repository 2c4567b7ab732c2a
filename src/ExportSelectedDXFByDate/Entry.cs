/*
 * Exports the picked (or preselected) objects to a DXF file in the saved model's folder, named by
 * today's date: yyyyMMdd, a three-digit sequence one above the highest of today's files in that
 * folder, then "_" and the model name, e.g. 20260315002_part.dxf. The objects become the selection
 * and a scripted _-Export writes them; success is judged by a non-empty file appearing.
 */
using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.ExportSelectedDXFByDate
{
    internal static class Entry
    {
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }
            string modelPath = doc.Path;
            if (string.IsNullOrEmpty(modelPath))
            {
                RhinoApp.WriteLine("❌ 当前文件尚未保存！请先保存，DXF 会导出到它所在的目录。");
                return;
            }

            var go = new GetObject();
            go.SetCommandPrompt("选择要按日期导出为 DXF 的物件");
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            if (go.GetMultiple(1, 0) != GetResult.Object) return;

            // Export writes the selection, so the selection becomes exactly the picked objects.
            doc.Objects.UnselectAll();
            foreach (var r in go.Objects()) doc.Objects.Select(r.ObjectId, true);
            doc.Views.Redraw();

            string dir = Path.GetDirectoryName(modelPath);
            string day = DateTime.Now.ToString("yyyyMMdd");
            int maxSeq = 0;
            try
            {
                foreach (var f in Directory.GetFiles(dir, day + "*.*"))
                {
                    string digits = new string(Path.GetFileNameWithoutExtension(f).Substring(day.Length).TakeWhile(char.IsDigit).ToArray());
                    int v;
                    if (digits.Length > 0 && int.TryParse(digits, out v) && v > maxSeq) maxSeq = v;
                }
            }
            catch { }
            string target = Path.Combine(dir, day + (maxSeq + 1).ToString("D3") + "_" + Path.GetFileNameWithoutExtension(modelPath) + ".dxf");

            bool accepted = RhinoApp.RunScript("_-Export \"" + target + "\" _Enter", false);
            long size = -1;
            try { if (File.Exists(target)) size = new FileInfo(target).Length; } catch { }
            if (size > 0)
            {
                RhinoApp.WriteLine("✅ 已导出 " + go.ObjectCount + " 个物件为 DXF: " + target);
                return;
            }
            RhinoApp.WriteLine("❌ 导出没有生成文件。目标: " + target + (accepted ? "（宏执行了，检查目录是否可写）" : "（宏没被接受）"));
        }
    }
}
