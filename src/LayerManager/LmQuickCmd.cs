/*
 * Command-line form of the layer manager, used when the command runs scripted: -LayerManager typed
 * by hand, or a quick-command alias whose macro is _-LayerManager "layer" (see LqStore). It reads
 * one layer path, makes the layer if it is missing and sets it current, then reports the result,
 * redraws and refreshes the panel if it is open.
 */
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.Input;

namespace Acute.Cmd.LayerManager
{
    /// <summary>
    /// 命令行版 / 快捷命令：读一个图层名，设为当前图层(没有就新建)。
    /// 例如快捷命令 D1 的宏是 _-LayerManager "0"，一敲就切到 0 层。
    /// </summary>
    public static class LmQuickCmd
    {
        public static void Run(RhinoDoc doc)
        {
            string name = "";
            if (RhinoGet.GetString("设为当前的图层(没有就新建)", false, ref name) != Result.Success) return;
            // Quotes are trimmed in case a macro's quoted name arrives with them.
            name = (name ?? "").Trim().Trim('"');
            // A missing layer is made black.
            var r = LmEngine.SwitchTo(doc, name, Color.Black);
            LmLog.Write("命令行 " + name + " → " + r.Message);
            doc.Views.Redraw();
            RhinoApp.WriteLine("图层管理：" + r.Message);
            LmPanel.Push(doc);
        }
    }
}
