/*
 * Same alignment values as the SmartUnrollLayout enum, but a separate type needing a cast.
 */
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Collections;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.FileIO;
using Rhino.UI;
using Rhino.UI.Controls;

namespace Acute.Cmd.SmartUnrollLayoutT
{
    public enum TextAlignMode { Left, Center, Right }
}
