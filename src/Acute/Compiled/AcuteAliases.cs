/*
 * Registers five host commands, each under its own typed-in name, that hand off to a matching
 * Entry.Run in the Acute.Cmd namespace. Every RunCommand follows the same order. Gate is asked
 * first, and a false answer cancels before anything else runs. The shared AcuteRun.Scripted flag
 * is then written from the run mode, so code reading it during Run sees this invocation's mode.
 * Run is called last, inside a try: a normal return reports Success, while any exception prints
 * its message with an "Acute: " prefix and returns Failure.
 */
using Rhino;
using Rhino.Commands;

namespace Acute.Compiled
{
    /// <summary>
    /// The Guid attribute fixes this command's identity to the host, so every alias class carries
    /// its own distinct value.
    /// </summary>
    [System.Runtime.InteropServices.Guid("04f0cd5d-acf6-4689-ac42-4adca957d2c1")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_san : Rhino.Commands.Command {
        /// <summary>
        /// EnglishName is what is typed at the host's command line to start this alias.
        /// </summary>
        public override string EnglishName { get { return "san"; } }
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            // Gate receives the command instance; a false result returns Cancel before the
            // Scripted flag is written or Run is called.
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            // Scripted is shared state overwritten by every alias run that passes Gate, including
            // runs that then fail, so it always holds the mode of the latest such run.
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            // Only the exception message reaches the command line; the stack trace is dropped and
            // the host just sees Failure.
            try { Acute.Cmd.san.Entry.Run(); return Rhino.Commands.Result.Success; }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
        }
    }

    [System.Runtime.InteropServices.Guid("51d0cbbb-8fed-4bfd-8121-4c778f3af3d8")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_xianshixuxin : Rhino.Commands.Command {
        public override string EnglishName { get { return "xianshixuxin"; } }
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            try { Acute.Cmd.xianshixuxin.Entry.Run(); return Rhino.Commands.Result.Success; }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
        }
    }

    [System.Runtime.InteropServices.Guid("6c905e33-4618-4dd4-97dc-ae1d308c0869")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_xiugaikuangao : Rhino.Commands.Command {
        public override string EnglishName { get { return "xiugaikuangao"; } }
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            // The same Gate, Scripted and Run order applies here; only the target Entry differs.
            try { Acute.Cmd.xiugaikuangao.Entry.Run(); return Rhino.Commands.Result.Success; }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
        }
    }

    [System.Runtime.InteropServices.Guid("e4d87ed7-d3fe-4eb6-a9f4-9ff0146e0db2")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_yuanhuhuaxian : Rhino.Commands.Command {
        public override string EnglishName { get { return "yuanhuhuaxian"; } }
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            try { Acute.Cmd.yuanhuhuaxian.Entry.Run(); return Rhino.Commands.Result.Success; }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
        }
    }

    [System.Runtime.InteropServices.Guid("3435aa1b-4528-4be5-9334-d0887580f109")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_zehwanxiandabiao : Rhino.Commands.Command {
        public override string EnglishName { get { return "zehwanxiandabiao"; } }
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            try { Acute.Cmd.zehwanxiandabiao.Entry.Run(); return Rhino.Commands.Result.Success; }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
        }
    }
}
