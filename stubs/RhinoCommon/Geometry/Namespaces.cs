/*
 * Stand-in for host API namespaces the plug-in names in `using` lines but takes no member from
 * (Rhino.Collections, Rhino.Render, Rhino.FileIO): one internal marker type each, so the names exist.
 */
namespace Rhino.Collections { internal static class NamespaceHolder { } }
namespace Rhino.Render { internal static class NamespaceHolder { } }
namespace Rhino.FileIO { internal static class NamespaceHolder { } }
