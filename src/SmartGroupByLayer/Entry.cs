/*
 * Runs the shared SmartGroupEngine with byLayer set to true; all grouping work happens in that
 * engine.
 */
using Acute.Cmd.SmartGroup;
namespace Acute.Cmd.SmartGroupByLayer
{
    internal static class Entry
    {
        /// <summary>
        /// 【按当前图层创建智能组】
        /// </summary>
        public static void Run()
        {
            SmartGroupEngine.Run(byLayer: true);
        }
    }
}
