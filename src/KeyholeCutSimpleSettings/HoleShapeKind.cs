/*
 * Same names and values as the KeyholeCutSimple enum, but a distinct type that needs a cast to
 * convert.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.UI;
using Rhino.UI.Controls;
using Microsoft.Win32;

namespace Acute.Cmd.KeyholeCutSimpleSettings
{
    public enum HoleShapeKind { Keyhole, Circle, Rectangle }
}
