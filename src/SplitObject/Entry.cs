/*
 * Forwards the command entry to the split-object panel, opened on the active document; its
 * buttons are handled by SoEngine.Handle from the panel's Idle poll.
 */
using Rhino;

namespace Acute.Cmd.SplitObject
{
    internal static class Entry
    {
        public static void Run()
        {
            SoPanel.Open(RhinoDoc.ActiveDoc);
        }
    }
}
