/*
 * Exports the objects the user picks to a DXF file by selecting exactly those objects and running
 * the scripted Export command with a fixed scheme. The save dialog defaults to the document's name
 * and folder, and cancelling either the pick or the dialog ends the command with nothing exported.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.UI;

namespace Acute.Cmd.cundxf
{
    /// <summary>
    /// Entry point that forwards to cundxf.Run.
    /// </summary>
    internal static class Entry
    {
        public static void Run()
        {
            cundxf.Run();
        }
    }

    public static class cundxf
    {
        public static void Run()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            var go = new GetObject();
            go.SetCommandPrompt("选择要导出的物体");
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;

            GetResult res = go.GetMultiple(1, 0);
            if (res != GetResult.Object)
            {
                RhinoApp.WriteLine("未选择任何物体。");
                return;
            }

            string docPath = doc.Path;
            // A saved document named part.3dm suggests part.dxf, and an unsaved one suggests
            // Export.dxf with no starting folder.
            string defaultName = string.IsNullOrEmpty(docPath) ? "Export.dxf" : Path.GetFileNameWithoutExtension(docPath) + ".dxf";
            string defaultDir = string.IsNullOrEmpty(docPath) ? "" : Path.GetDirectoryName(docPath);

            var dlg = new SaveFileDialog
            {
                Title = "保存 DXF 文件",
                Filter = "DXF Files (*.dxf)|*.dxf",
                DefaultExt = "dxf",
                FileName = defaultName
            };
            if (!string.IsNullOrEmpty(defaultDir))
                dlg.InitialDirectory = defaultDir;

            if (!dlg.ShowSaveDialog()) return;

            string filePath = dlg.FileName;
            if (string.IsNullOrEmpty(filePath)) return;

            // Export works on the current selection, so the selection is reset to only the picked
            // objects first.
            doc.Objects.UnselectAll();
            for (int i = 0; i < go.ObjectCount; i++)
                doc.Objects.Select(go.Object(i).ObjectId);

            // The quoted path allows spaces, and the two Enter tokens close the scripted prompts.
            RhinoApp.RunScript($"_-Export \"{filePath}\" _Scheme \"R12 Generic\" _Enter _Enter", true);
            RhinoApp.WriteLine($"导出成功: {filePath}");
        }
    }
}
