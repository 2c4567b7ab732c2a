/*
 * Holds the surface punch command's entry point, which forwards directly to
 * SurfacePunchEngine.Run.
 */
using Acute.Cmd;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.SurfacePunch
{
    internal static class Entry
    {
        public static void Run()
        {
            SurfacePunchEngine.Run();
        }
    }
}
