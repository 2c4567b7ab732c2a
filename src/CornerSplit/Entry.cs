/*
 * Forwards the command entry to CornerSplitEngine.Run.
 */
namespace Acute.Cmd.CornerSplit
{
    internal static class Entry
    {
        public static void Run()
        {
            CornerSplitEngine.Run();
        }
    }
}
