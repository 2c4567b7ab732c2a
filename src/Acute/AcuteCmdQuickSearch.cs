/*
 * Registers AcuteFind as a command wrapper around AcuteToolbox.QuickSearch, so the search popup
 * can be started from the command line or a shortcut.
 */
using System;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;

namespace Acute
{
    /// <summary>
    /// 快速查询命令 AcuteFind：输入字符就过滤 Acute 工具箱里的工具，回车运行选中的一条。
    /// 做成命令，可以绑快捷键，随时调用、用完即关。
    /// </summary>
    [Guid("6f3a9d41-2f0e-4a8c-9f4b-1b7d2c5a83e1")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmdQuickSearch : Command
    {
        public override string EnglishName { get { return "AcuteFind"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Fails when the native library cannot load or the search window returns zero.
            return AcuteToolbox.QuickSearch() ? Result.Success : Result.Failure;
        }
    }
}
