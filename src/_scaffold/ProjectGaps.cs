// SCAFFOLD ONLY (to be removed): placeholder declarations so the whole build reaches the binding phase.
namespace Acute.Cmd.SelectSame { public static class SelectSameNative { public struct SelectSameIO {} } }
