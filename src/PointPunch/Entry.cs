/*
 * Command entry that passes straight to PointPunchEngine.Run and does nothing else.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Acute.Cmd._AcuteIni;

namespace Acute.Cmd.PointPunch
{
    internal static class Entry
    {
        public static void Run()
        {
            PointPunchEngine.Run();
        }
    }
}
