// SCAFFOLD ONLY (to be removed): placeholder declarations so the whole build reaches the binding phase.
namespace Acute.Cmd.SplitObject { public class SoRing {} public class SoSession {} public class SoCut {} public class SoStrip {} public class SoHit {}
  public static class SplitObjNative { public struct SplitObjIO {} } }
