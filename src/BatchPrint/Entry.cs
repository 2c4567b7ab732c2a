/*
 * With no active Rhino document it only prints a message. Otherwise a nonzero code from
 * BpPanel.Take, along with the parameters Take fills in, goes to BpController.RunAction, and any
 * exception there is echoed to the command line and posted to the panel as an error status.
 */
using Rhino;

namespace Acute.Cmd.BatchPrint
{
    /// <summary>
    /// 批量打印入口：无待处理动作时打开面板，否则执行面板提交的动作。
    /// </summary>
    internal static class Entry
    {
        public static void Run()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                RhinoApp.WriteLine("未找到当前 Rhino 文档。");
                return;
            }

            BatchPrintNative.BatchPrintIO io;
            int action = BpPanel.Take(out io);
            if (action == 0)
            {
                BpPanel.Open(doc);
                return;
            }

            try
            {
                BpController.RunAction(doc, action, io);
            }
            catch (System.Exception ex)
            {
                RhinoApp.WriteLine("批量打印出错：" + ex.Message);
                BpPanel.Status("出错了：" + ex.Message, true);
            }
        }
    }
}
