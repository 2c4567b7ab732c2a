/*
 * Provides Entry.Run, which only forwards to SteelHoleRunner.Run.
 */
namespace Acute.Cmd.dl
{
    static class Entry
    {
        public static void Run() { SteelHoleRunner.Run(); }
    }
}
