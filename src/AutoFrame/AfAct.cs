/*
 * Action codes for the AutoFrame panel, numbered 1 to 10 with no gaps.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.UI;
using Rhino.UI.Controls;

namespace Acute.Cmd.AutoFrame
{
    public static class AfAct {
        public const int AddGroups = 1, RePickAll = 2, MoveUp = 3, MoveDown = 4, DeleteRow = 5,
            ClearList = 6, ZoomRow = 7, SelectRow = 8, ParamsChanged = 9, Execute = 10;

        /// <summary>
        /// Equals the highest code, so valid codes are 1 through Max.
        /// </summary>
        public const int Max = 10;
    }
}
