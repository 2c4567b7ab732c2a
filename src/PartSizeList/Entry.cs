/*
 * Thin entry point that simply runs the part size list command.
 */
namespace Acute.Cmd.PartSizeList
{
    internal static class Entry
    {
        public static void Run()
        {
            PartSizeListCommand.Run();
        }
    }
}
