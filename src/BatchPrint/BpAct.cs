/*
 * Action codes for the BatchPrint panel, numbered 1 to 13 with no gaps.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.UI;
using Rhino.UI.Controls;
using System.Windows.Forms;

namespace Acute.Cmd.BatchPrint
{
    public static class BpAct {
        public const int AutoDetect = 1, AutoDetectAppend = 2, ManualReplace = 3, ManualAppend = 4, PickSample = 5,
            SortList = 6, MoveUp = 7, MoveDown = 8, DeleteRow = 9, ClearList = 10,
            ZoomRow = 11, SelectRow = 12, Execute = 13;

        /// <summary>
        /// Equals the highest code, which is Execute, so valid codes are 1 through Max.
        /// </summary>
        public const int Max = 13;
    }
}
