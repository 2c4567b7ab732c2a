/*
 * Provides Entry.Run, which only forwards to QuickFlangeEngine.Run.
 */
namespace Acute.Cmd.QuickFlange
{
    internal static class Entry
    {
        public static void Run() { QuickFlangeEngine.Run(); }
    }
}
