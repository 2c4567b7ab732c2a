/*
 * Stand-in for host API namespaces the plug-in names in `using` lines but takes no member from
 * (Rhino.Collections, Rhino.Render, Rhino.Geometry.Collections, Rhino.Runtime.InteropServices,
 * Rhino.Runtime.InProcess): one internal marker type each, so the names exist.
 */
namespace Rhino.Collections { internal static class NamespaceHolder { } }
namespace Rhino.Render { internal static class NamespaceHolder { } }
namespace Rhino.Geometry.Collections { internal static class NamespaceHolder { } }
namespace Rhino.Runtime.InteropServices { internal static class NamespaceHolder { } }
namespace Rhino.Runtime.InProcess { internal static class NamespaceHolder { } }
