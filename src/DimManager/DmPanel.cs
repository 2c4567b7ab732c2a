/*
 * Opens the native dimension panel and connects its button presses to a Rhino command. Open loads
 * the native library and passes it the document's layer and style names as tab-separated strings.
 * It then attaches OnIdle to RhinoApp.Idle once. OnIdle polls the panel only while no command is
 * running. When a valid button code arrives, it stores the code and the panel's parameter block in
 * static fields and starts "_DimManager" through RunScript. Take reads the code and clears it, so
 * each press is handled once. DmLog appends timestamped diagnostic lines only while the
 * diagnostics switch is on.
 */
using System;
using System.Reflection;
using Eto.Forms;
using Rhino;

namespace Acute.Cmd.DimManager
{
    /// <summary>标注管理 · 顶层面板。</summary>
    public static class DmPanel
    {
        // 面板点按钮后，下一次命令要执行哪项。
        static int s_action;
        /// <summary>
        /// Holds the parameters from the last poll that reported a valid action. Take never resets
        /// this field, so it keeps its old contents until the next valid poll overwrites it.
        /// </summary>
        static DimManNative.DimManIO s_io;

        /// <summary>面板发起的一次调用：返回动作码（1..22）和面板填的参数，动作码取走后清零。没有则 0。</summary>
        public static int Take(out DimManNative.DimManIO io)
        {
            io = s_io;
            int a = s_action;
            // Clearing the code here makes each action one-shot: a second Take returns 0 until
            // OnIdle stores a new action.
            s_action = 0;
            return a;
        }

        // 开面板。C++ 侧自己建窗口、不阻塞（ShowDimManagerPanel 立刻返回）；
        // 这里只负责：补上 C++ 没有的参数（图层/标注样式名）→ 挂 Idle 轮询，取"面板按下了哪个按钮"。
        public static void Open(RhinoDoc doc)
        {
            string err;
            if (!DimManNative.EnsureLoaded(out err)) { Rhino.UI.Dialogs.ShowMessage(err, "标注管理"); return; }
            int rc;
            try
            {
                // Each name list goes to the native side as one string, with names separated by
                // tab characters.
                rc = DimManNative.ShowDimManagerPanel(
                    string.Join("\t", DmEngine.LayerNames(doc)),
                    string.Join("\t", DmEngine.StyleNames(doc)));
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("标注管理：打开窗口异常 " + ex.Message);
                return;
            }
            DmLog.Write("打开面板 rc=" + rc);
            // Return codes 0 and 1 both mean the panel is open. Any other code returns here
            // without hooking Idle, so nothing will be polled.
            if (rc != 0 && rc != 1)
            {
                RhinoApp.WriteLine("标注管理：窗口没能打开(" + rc + ")。");
                return;
            }
            // The flag stops repeated Open calls from subscribing OnIdle more than once.
            // Subscribing twice would poll twice, and could start the command twice, per idle
            // pass.
            if (!_hooked) { _hooked = true; RhinoApp.Idle += OnIdle; }
        }

        /// <summary>往面板状态栏写一句话。</summary>
        public static void Status(string text, bool error)
        {
            try { DimManNative.DimManagerPanelStatus(text ?? "", error ? 1 : 0); } catch { }
        }

        static bool _hooked;

        static void OnIdle(object sender, EventArgs e)
        {
            if (Rhino.Commands.Command.InCommand()) return;       // 命令跑着别插话
            int action = 0;
            int rc;
            DimManNative.DimManIO io = new DimManNative.DimManIO();
            // A throwing native call is mapped to -2, so it is handled the same way as a closed
            // panel and the hook is removed.
            try { rc = DimManNative.DimManagerPanelPoll(ref io, ref action); }
            catch { rc = -2; }
            if (rc < 0) { RhinoApp.Idle -= OnIdle; _hooked = false; return; }   // 面板关了，摘钩
            // A return of 0 means no button was pressed. Action codes outside 1..22 are dropped
            // without storing anything.
            if (rc == 0 || action < 1 || action > 22) return;
            // Both fields must be set before RunScript, because the command that the script starts
            // reads them back through Take.
            s_io = io;
            s_action = action;
            // 窗口函数里 RunScript 不一定排得上队，所以挂到真正的 Idle。
            if (!RhinoApp.RunScript("_DimManager", false))
            {
                DmLog.Write("面板动作 " + action + " → RunScript 没跑起来");
                // Clearing the action stops a later, unrelated run of the command from picking up
                // this stale press.
                s_action = 0;
                Status("命令没跑起来(Rhino 正忙？)，再点一次试试。", true);
            }
        }
    }

    /// <summary>标注管理的诊断日志：诊断开关打开时，写到程序所在目录下的 ri\dimmanager.log。</summary>
    public static class DmLog
    {
        /// <summary>落一行到 ri\dimmanager.log。</summary>
        public static void Write(string line)
        {
            if (!Acute.Cmd._AcuteDiag.AcuteDiag.Enabled) return;   // 诊断开关，默认关
            try
            {
                // The log goes into an "ri" folder beside this assembly. CreateDirectory does
                // nothing if the folder already exists, and the catch swallows any I/O failure so
                // that logging can never break the caller.
                string dir = System.IO.Path.GetDirectoryName(typeof(DmLog).Assembly.Location);
                if (string.IsNullOrEmpty(dir)) return;                  // 自定位不到就不落
                string ri = System.IO.Path.Combine(dir, "ri");
                System.IO.Directory.CreateDirectory(ri);
                System.IO.File.AppendAllText(System.IO.Path.Combine(ri, "dimmanager.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>通过反射调用 Acute.AcuteLog.MirrorAsync，不引用其类型；只在诊断开关开时调。</summary>
        public static void Mirror(string why)
        {
            if (!Acute.Cmd._AcuteDiag.AcuteDiag.Enabled) return;
            try
            {
                // The type and the method are looked up by name in this same assembly. If either
                // is missing, the call is skipped silently; otherwise the static method is invoked
                // with the single string argument.
                var log = typeof(Acute.Cmd.DimManager.DmLog).Assembly.GetType("Acute.AcuteLog");
                var m = log == null ? null : log.GetMethod("MirrorAsync", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (m != null) m.Invoke(null, new object[] { why });
            }
            catch { }
        }
    }
}
