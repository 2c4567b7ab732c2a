/*
 * The san alias: the tenon-split panel of JointMaker, opened with the triangle (saw-tooth) blade
 * preselected (blade shape 1) instead of the one used last time.
 */
using Rhino;

namespace Acute.Cmd.san
{
    internal static class Entry
    {
        public static void Run() { Acute.Cmd.JointMaker.JmCommand.Open(RhinoDoc.ActiveDoc, 1); }
    }
}
