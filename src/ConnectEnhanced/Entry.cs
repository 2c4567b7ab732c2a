/*
 * Command entry that only forwards to ConnectEnhanced.Run.
 */
namespace Acute.Cmd.ConnectEnhanced
{
    internal static class Entry
    {
        public static void Run()
        {
            ConnectEnhanced.Run();
        }
    }
}
