/*
 * Passes the EarTab command straight to EarTabEngine.Run, adding nothing of its own.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.EarTab
{
    internal static class Entry
    {
        public static void Run() => EarTabEngine.Run();
    }
}
