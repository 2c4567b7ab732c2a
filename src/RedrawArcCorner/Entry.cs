/*
 * Command entry that hands straight to RacCommand.Run.
 */
namespace Acute.Cmd.RedrawArcCorner
{
    internal static class Entry
    {
        /// <summary>命令入口。</summary>
        public static void Run() => RacCommand.Run();
    }
}
