/*
 * Declares the hole shapes Keyhole, Circle and Rectangle as 0 to 2. Keyhole is the default value.
 */
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Collections;
using Rhino.UI;
using Rhino.UI.Controls;
using System.Windows.Forms;

namespace Acute.Cmd.KeyholeCutSimple
{
    public enum HoleShapeKind { Keyhole, Circle, Rectangle }
}
