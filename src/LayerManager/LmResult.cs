/*
 * Result of one layer action. Message is never null through Ok or Err, and Error marks a failure.
 */
namespace Acute.Cmd.LayerManager
{
    public class LmResult
    {
        public bool Error;
        public string Message = "";

        public static LmResult Ok(string m) { return new LmResult { Message = m ?? "" }; }
        public static LmResult Err(string m) { return new LmResult { Message = m ?? "", Error = true }; }
    }
}
