/*
 * Holds one process-wide static flag, Scripted, which starts false until some code sets it.
 */
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd._AcuteDiag
{
    public static class AcuteRun
    {
        public static bool Scripted;
    }
}
