/*
 * Declares the text alignments Left, Center and Right as 0 to 2, with Left as the default.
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

namespace Acute.Cmd.SmartUnrollLayout
{
    public enum TextAlignMode { Left, Center, Right }
}
