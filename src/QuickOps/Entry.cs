/*
 * Forwards the command entry point to QuickOpsCommand.Run.
 */
namespace Acute.Cmd.QuickOps
{
    internal static class Entry
    {
        public static void Run()
        {
            QuickOpsCommand.Run();
        }
    }
}
