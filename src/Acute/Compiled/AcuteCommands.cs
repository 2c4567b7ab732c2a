/*
 * Registers three Rhino commands, AcuteKeys, AcuteLicense and AutoFrame, which differ only in
 * name, GUID and the Entry.Run they call. Each run first asks AcuteAliases.Gate whether the
 * command may proceed and returns Cancel if not, before touching any state. It then stores on a
 * shared static flag whether Rhino ran it in scripted mode, and calls the entry point. Any
 * exception becomes a one-line message and a Failure result.
 */
using System;
using Rhino;
using Rhino.Commands;

namespace Acute.Compiled {
/// <summary>
/// The fixed GUID is the command's identity in Rhino. ScriptRunner style lets the command run Rhino
/// scripts while it is active.
/// </summary>
[System.Runtime.InteropServices.Guid("8d3f5f2b-6ef3-419f-9d67-d60aab88172f")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_AcuteKeys : Rhino.Commands.Command {
    public override string EnglishName { get { return "AcuteKeys"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        // The flag is written on every run, false when interactive, so a value left by an earlier
        // scripted run is overwritten.
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            Acute.Cmd.AcuteKeys.Entry.Run();
        } catch (Exception ex) {
            // Only the message is shown. The exception's type and stack trace are dropped.
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_AcuteKeys

[System.Runtime.InteropServices.Guid("cba8758d-9d4e-40da-9cc8-e223020f9e4e")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_AcuteLicense : Rhino.Commands.Command {
    public override string EnglishName { get { return "AcuteLicense"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            Acute.Cmd.AcuteLicense.Entry.Run();
        } catch (Exception ex) {
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_AcuteLicense

[System.Runtime.InteropServices.Guid("e6f77a84-9ec2-408f-a73a-de1cf5da4a4a")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_AutoFrame : Rhino.Commands.Command {
    public override string EnglishName { get { return "AutoFrame"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            Acute.Cmd.AutoFrame.Entry.Run();
        } catch (Exception ex) {
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_AutoFrame
}  // namespace Acute.Compiled
