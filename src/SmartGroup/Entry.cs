/*
 * Runs the shared SmartGroupEngine with byLayer set to false, the counterpart of the entry that
 * passes true.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.SmartGroup
{
    internal static class Entry
    {
        public static void Run()
        {
            // 所有真正的算法逻辑以及 UI 流程，统一隔离封装到 Acute.Cmd.SmartGroup.SmartGroupEngine
            SmartGroupEngine.Run(byLayer: false);
        }
    }
}
