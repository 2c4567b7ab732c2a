/*
 * Internal entry point that starts sheet-metal flattening by handing straight off to
 * SheetUnfoldCmd.Run.
 */

namespace Acute.Cmd.SheetMetalUnfold
{
    /// <summary>
    /// 内部入口
    /// </summary>
    internal static class Entry
    {
        /// <summary>
        /// 运行钣金展开
        /// </summary>
        public static void Run()
        {
            SheetUnfoldCmd.Run();
        }
    }
}
