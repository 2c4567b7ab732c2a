/*
 * Writes the picked objects to a file on the desktop, or the temp folder, and puts that file on
 * the clipboard as a file drop. The export only takes the current selection, so the selection is
 * reset to exactly the picked objects first. A perspective view is swapped for a parallel one
 * during the export and put back in finally. Success is checked on the file itself before the
 * clipboard is touched.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Acute.Cmd.ExportToCDR
{
    internal static class Entry
    {
        public static void Run() { ExportToCdrEngine.Run(); }
    }

    public static class ExportToCdrEngine
    {
        /// <summary>
        /// A fixed name, so each run overwrites the last export.
        /// </summary>
        private const string kFileName = "AcuteExportCDR.ai";

        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }

            var go = new GetObject();
            go.SetCommandPrompt("选择要导出到 CorelDRAW 的物件");
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            if (go.GetMultiple(1, 0) != GetResult.Object || go.ObjectCount == 0) return;

            // 只让选中的物件处于选中状态, 供 ExportSelected 导出
            var ids = new List<Guid>();
            for (int i = 0; i < go.ObjectCount; i++) ids.Add(go.Object(i).ObjectId);
            doc.Objects.UnselectAll();
            // ExportSelected writes whatever is selected, so anything selected beforehand must be
            // cleared first.
            foreach (var id in ids) doc.Objects.Select(id, true, true, true);

            // 输出路径: 放到桌面, 桌面不存在就用临时目录
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir)) dir = System.IO.Path.GetTempPath();
            string path = System.IO.Path.Combine(dir, kFileName);
            try
            {
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            }
            catch (Exception ex)
            {
                // 还被 CorelDRAW 开着就删不掉, 换个带时间戳的名字
                RhinoApp.WriteLine("导出到CDR：旧文件删不掉(可能正被 CorelDRAW 占着)：" + ex.Message);
                // When the old file cannot be deleted, an HHmmss suffix gives a new name, e.g. a
                // timestamp of 14:03:27 gives "AcuteExportCDR_140327.ai".
                path = System.IO.Path.Combine(dir, System.IO.Path.GetFileNameWithoutExtension(kFileName) + "_" + DateTime.Now.ToString("HHmmss") + ".ai");
            }

            // 当前是透视视图就先切到平行视图再导出, 导完切回去
            var views = doc.Views;
            var orig = views.ActiveView;
            RhinoView parallel = null;
            if (orig != null && !orig.ActiveViewport.IsParallelProjection)
            {
                // Tries the view named "Top" first, then the first parallel view in the list.
                parallel = views.Find("Top", false)
                           ?? System.Linq.Enumerable.FirstOrDefault(views.GetViewList(true, false), v => v.ActiveViewport.IsParallelProjection);
                if (parallel != null) views.ActiveView = parallel;
                else RhinoApp.WriteLine("导出到CDR：当前是透视视图且找不到平行视图，导出的比例可能不是 1:1。");
            }
            bool ok = false;
            try
            {
                var opt = new FileAiWriteOptions
                {
                    PreserveModelScale = true,
                    RhinoScale = 1.0,
                    AIScale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters),
                    ExportViewBoundary = false,
                    ExportHatchesAsSolidFills = true,
                    OrderLayers = false,
                    UseCMYK = false,
                };
                // Runs after the initializer, so it may override the file unit only where the
                // property exists.
                TrySetMillimeters(opt);
                // The options go to the exporter as a dictionary.
                ok = doc.ExportSelected(path, opt.ToDictionary());
            }
            catch (Exception ex) { RhinoApp.WriteLine("导出到CDR：导出异常 " + ex.Message); }
            finally { if (parallel != null && orig != null) views.ActiveView = orig; }

            // Export counts as failed unless the call returned true and a non-empty file exists.
            if (!ok || !System.IO.File.Exists(path) || new System.IO.FileInfo(path).Length == 0)
            {
                RhinoApp.WriteLine("❌ 导出到CDR：AI 文件没有生成。");
                return;
            }
            RhinoApp.WriteLine("文件成功保存为 " + path + "。");

            // 把文件放进剪贴板的文件列表, 在 CorelDRAW 里 Ctrl+V 即可
            try
            {
                var files = new StringCollection { path };
                var data = new DataObject();
                data.SetFileDropList(files);
                data.SetData("Preferred DropEffect", new System.IO.MemoryStream(new byte[] { 0x05, 0x00, 0x00, 0x00 }));  // Copy|Link
                // The clipboard gets a file-list entry, not the drawing contents.
                Clipboard.SetDataObject(data, true);      // true = 程序退出后剪贴板里还在
                RhinoApp.WriteLine($"✓ 已复制 {ids.Count} 个物件，请直接到 CorelDRAW 里粘贴(Ctrl+V)。");
            }
            catch (Exception ex)
            {
                // Clipboard failure is not fatal, because the file is already on disk.
                RhinoApp.WriteLine("导出到CDR：放剪贴板失败(" + ex.Message + ")，请在 CorelDRAW 里用 文件-导入 打开上面那个文件。");
            }
        }

        /// <summary>
        /// 把 AI 文件单位设成毫米: 用反射找 AiUnits 属性, 没有就什么都不做。
        /// </summary>
        private static void TrySetMillimeters(FileAiWriteOptions opt)
        {
            try
            {
                // Looked up by name through reflection, so nothing breaks when the property or
                // enum value is absent.
                var p = typeof(FileAiWriteOptions).GetProperty("AiUnits");
                if (p == null || !p.PropertyType.IsEnum) return;
                // Takes the first enum name that starts with "Millimeter" or equals "mm", ignoring
                // case.
                foreach (var n in Enum.GetNames(p.PropertyType))
                    if (n.StartsWith("Millimeter", StringComparison.OrdinalIgnoreCase) || n.Equals("mm", StringComparison.OrdinalIgnoreCase))
                    {
                        p.SetValue(opt, Enum.Parse(p.PropertyType, n));
                        return;
                    }
            }
            catch { }
        }
    }
}
