/*
 * Declares the two move modes, MoveAll (0) and ExtraOnly (1). MoveAll is the default value.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.UI;
using Rhino.UI.Controls;
using Microsoft.Win32;

namespace Acute.Cmd.FindCoincidentLinesToLayer
{
    public enum CoincidentMoveMode { MoveAll, ExtraOnly }
}
