/*
 * Exposes a parameterless static Run that only forwards to PartInfoEngine.Run.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.Geometry;

namespace Acute.Cmd.PartInfo
{
    internal static class Entry
    {
        public static void Run()
        {
            PartInfoEngine.Run();
        }
    }
}
