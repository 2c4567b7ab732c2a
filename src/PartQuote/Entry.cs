/*
 * Thin entry point that forwards straight to the part quote command.
 */
namespace Acute.Cmd.PartQuote
{
    internal static class Entry
    {
        public static void Run()
        {
            PartQuoteCommand.Run();
        }
    }
}
