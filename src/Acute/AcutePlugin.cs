/*
 * Rhino plug-in entry point, loaded at startup. OnLoad first logs how it was loaded: version, Id,
 * process age, account, load protection and registry state. It then runs the alias, layer-command
 * and toolbox setup and dumps the registry again to show what setup changed. Finally it starts a
 * background log mirror. OnShutdown logs once more and mirrors with a bounded wait. Instance holds
 * the single plug-in object so other code can reach it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.PlugIns;

namespace Acute
{
    /// <summary>
    /// Acute 的 Rhino 插件入口。
    ///
    /// 启动时记录诊断日志，安装快捷键、补登记图层快捷命令、注册工具箱；
    /// 退出时再记一次日志并镜像到远端目录。
    /// </summary>
    [System.Runtime.InteropServices.Guid("4e2f55cf-fa80-4f50-887f-8e7247fa1e27")]
    public class AcutePlugin : PlugIn
    {
        public AcutePlugin()
        {
            // Rhino constructs the plug-in object, so the static reference is set here, at
            // construction.
            Instance = this;
        }

        public static AcutePlugin Instance { get; private set; }

        /// <summary>
        /// 启动时加载。开机自动加载依赖此项。
        /// </summary>
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // 先记下自己是怎么被加载的。这一段必须在所有业务调用之前，成败都要留痕。
            try
            {
                var asm = GetType().Assembly;
                AcuteLog.Write("---- OnLoad ----");
                AcuteLog.Write("  版本      " + asm.GetName().Version);
                AcuteLog.Write("  程序集    " + asm.Location);
                AcuteLog.Write("  plugin.Id " + Id.ToString("D") + (Id == Guid.Empty ? "   ← 全零! 程序集缺 [assembly: Guid]" : ""));
                try { AcuteLog.Write("  Rhino     " + RhinoApp.ExeVersion + " / " + RhinoApp.Version); } catch { }
                // Each probe has its own try, so one failing probe does not drop the remaining
                // diagnostic lines.
                try
                {
                    // 进程起了多久，能把「开机自动加载」和「手动拖进来」分开。
                    var up = DateTime.Now - Process.GetCurrentProcess().StartTime;
                    // Example: a process started 12 seconds ago is labelled as auto-loaded at
                    // startup, and one started 300 seconds ago as dragged in by hand. The
                    // 25-second line is only a heuristic.
                    AcuteLog.Write("  进程已运行 " + (int)up.TotalSeconds + " 秒"
                        + (up.TotalSeconds < 25 ? "   -> 像是开机自动加载" : "   -> 像是手动拖进来的, 不是自动加载"));
                }
                catch { }
                try
                {
                    // 记下运行账户以及是否以管理员身份运行。
                    bool admin = false;
                    try { admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } catch { }
                    AcuteLog.Write("  账户      " + Environment.UserName + "@" + Environment.MachineName + (admin ? "   (提权运行)" : ""));
                }
                catch { }
                try { AcuteLog.Write("  运行期    " + RuntimeInformation.FrameworkDescription); } catch { }
                try
                {
                    // Rhino 为本插件记录的加载保护设置。
                    bool silent;
                    // False means Rhino holds no load-protection record for this Id.
                    bool has = PlugIn.GetLoadProtection(Id, out silent);
                    AcuteLog.Write("  加载保护  " + (has ? ("有记录, 静默加载=" + silent) : "没有记录(正常)"));
                }
                catch (Exception ex) { AcuteLog.Write("  加载保护  读不到 " + ex.Message); }
                // Taken before any setup call so it can be compared with the dump made after
                // setup.
                AcuteLog.DumpRegistry("OnLoad 时, 我们改之前");

                var mirror = AcuteLog.MirrorDir();
                AcuteLog.Write("  日志位置  " + (mirror == null ? ("(未设置, 只写本地 " + AcuteLog.LocalDir + ")") : mirror));
            }
            catch { }

            try
            {
                // Registration comes before installing aliases, and the toolbar and toolbox are
                // opened only after aliases and layer commands exist. A throw anywhere in this
                // block skips every remaining step.
                AcuteAliases.EnsureRegistered(this);
                int n = AcuteAliases.Install();
                if (n > 0) RhinoApp.WriteLine("Acute: 已安装/更新 " + n + " 个快捷键");
                try
                {
                    // Has its own try so that a failed layer-command restore does not stop the
                    // toolbar and toolbox setup.
                    int r = Acute.Cmd.LayerManager.LqStore.Restore();
                    if (r > 0) RhinoApp.WriteLine("Acute: 补登记了 " + r + " 个图层快捷命令");
                }
                catch (Exception ex) { AcuteLog.Write("  图层快捷命令补登记失败 " + ex.Message); }
                AcuteAliases.OpenToolbar(this);
                AcuteToolbox.Register(this);
                AcuteToolbox.AutoOpenAfterInstall(GetType().Assembly.GetName().Version.ToString());
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Acute: 初始化失败 " + ex.Message);
                AcuteLog.Write("  初始化失败 " + ex);
            }

            // Runs even when setup threw, so the log always shows the registry state after setup.
            AcuteLog.DumpRegistry("OnLoad 时, 我们改之后");

            AcuteAds.RefreshDetached();
            // Started last, so the first mirror copy already holds this load's diagnostic lines.
            AcuteLog.MirrorAsync("启动");
            // Success is returned even when setup threw; the failure is reported only on the
            // command line and in the log.
            return LoadReturnCode.Success;
        }

        protected override void OnShutdown()
        {
            AcuteLog.Write("---- OnShutdown ----");
            AcuteLog.DumpRegistry("OnShutdown 时");
            // 退出时再镜像一次，最多等 5 秒，不拖住 Rhino 退出。
            try
            {
                // The copy runs on its own background thread and is waited on for at most 5
                // seconds. If it is still stuck after that, it is abandoned and cannot hold the
                // process open.
                var t = new Thread(() => AcuteLog.MirrorNow("退出")) { IsBackground = true };
                t.Start();
                if (!t.Join(5000)) AcuteLog.Write("  镜像超时(5 秒), 放弃, 不拖住 Rhino 退出");
            }
            catch { }

            // Base shutdown runs last, after logging and mirroring.
            base.OnShutdown();
        }

    }
}
