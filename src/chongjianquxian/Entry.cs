/*
 * Hands the whole command to AutoJoinRebuild.Run and adds no logic of its own.
 */

namespace Acute.Cmd.chongjianquxian
{
    /// <summary>
    /// 重建曲线：交给 AutoJoinRebuild 处理。
    /// </summary>
    internal static class Entry
    {
        public static void Run()
        {
            AutoJoinRebuild.Run();
        }
    }
}
