/*
 * Provides Entry.Run, which only forwards to EnhancedCopyCommand.Run.
 */
namespace Acute.Cmd.EnhancedCopy
{
    internal static class Entry
    {
        public static void Run() { EnhancedCopyCommand.Run(); }
    }
}
