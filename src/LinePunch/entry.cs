/*
 * Command entry that only forwards to LinePunchEngine.Run, with no arguments or checks of its own.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

#pragma warning disable CS8618
#pragma warning disable CS8600
#pragma warning disable CS8602
#pragma warning disable CS0169

namespace Acute.Cmd.LinePunch
{
    internal static class Entry
    {
        public static void Run()
        {
           LinePunchEngine.Run();
        }
    }
}
