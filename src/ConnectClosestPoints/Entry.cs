/*
 * Command entry that only forwards to ConnectClosestPoints.Run.
 */
namespace Acute.Cmd.ConnectClosestPoints
{
    internal static class Entry
    {
        public static void Run()
        {
            ConnectClosestPoints.Run();
        }
    }
}
