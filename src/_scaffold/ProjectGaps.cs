// SCAFFOLD ONLY (to be removed): placeholder declarations so the whole build reaches the binding phase.
namespace Acute.Cmd._AcuteString { class _P {} }
namespace Acute.Cmd.Common { class _P {} }
namespace Acute.Cmd._AutoJoinRebuild { class _P {} }
namespace Acute.Cmd.SelectSame { public static class SelectSameNative { public struct SelectSameIO {} } }
