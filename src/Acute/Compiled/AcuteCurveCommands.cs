/*
 * Command classes of the curve tools that had none: each gives the typed name, asks
 * AcuteAliases.Gate, records the run mode in AcuteRun.Scripted and calls the tool's Entry.Run(),
 * in the same shape as the classes of Compiled/Acute.cs.
 */
using System;
using Rhino;
using Rhino.Commands;

namespace Acute.Compiled {
    /// <summary>
    /// Eight Rhino commands, each a thin wrapper around one curve tool. Rhino calls RunCommand,
    /// which first asks AcuteAliases.Gate for permission, then stores whether Rhino ran the command
    /// scripted in the static AcuteRun.Scripted, and only then calls the matching Acute.Cmd tool's
    /// Entry.Run. The tool does all prompting and document work itself. This layer only turns the
    /// outcome into a Result: Cancel for a refused gate, Failure with a one-line message for an
    /// exception, and Success otherwise.
    /// </summary>
    [System.Runtime.InteropServices.Guid("fa7b6314-f347-42b9-a317-ed7c7136c634")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_BreakAtIntersections : Rhino.Commands.Command { public override string EnglishName {
        // This is the typed command name. Rhino matches it against what the user enters, so
        // renaming it changes how the command is started.
        get { return "BreakAtIntersections"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				// A refused gate returns Cancel before the Scripted flag is written, so the flag
				// still holds whatever the previous Acute command set.
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				// Only RunMode.Scripted gives true; an interactive run stores false.
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					// Any exception from the tool is caught here, so Rhino gets Failure and a
					// message prefixed with "Acute: " instead of an unhandled error. The exception
					// type and stack trace are not printed.
					Acute.Cmd.BreakAtIntersections.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				// Success is returned whenever Entry.Run comes back without throwing, even if the
				// tool stopped early after printing its own message.
				return Result.Success;
			} }
    /// <summary>
    /// Each command class carries its own GUID, which Rhino uses as the command's identity. It must
    /// stay unique across the plug-in and unchanged between builds.
    /// </summary>
    [System.Runtime.InteropServices.Guid("a377d373-e8ee-41a4-818c-df16c86f5b7c")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_BreakCurveAtPickedPoint : Rhino.Commands.Command { public override string EnglishName {
        get { return "BreakCurveAtPickedPoint"; } }
			/// <summary>
			/// The doc argument is not passed on; each tool works out its document on its own.
			/// </summary>
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				// The flag is not reset after the run, so it keeps this command's mode until the
				// next Acute command overwrites it.
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.BreakCurveAtPickedPoint.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    /// <summary>
    /// The ScriptRunner style on this class lets code running inside the command call
    /// RhinoApp.RunScript, which Rhino does not run from a command without that style.
    /// </summary>
    [System.Runtime.InteropServices.Guid("e811072c-60c8-4a67-8b1f-6fe6844747ed")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_ConnectClosestPoints : Rhino.Commands.Command { public override string EnglishName {
        get { return "ConnectClosestPoints"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.ConnectClosestPoints.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    [System.Runtime.InteropServices.Guid("2d6e8b43-9f3d-470b-a9ea-e630402a1149")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_ConnectEnhanced : Rhino.Commands.Command { public override string EnglishName {
        get { return "ConnectEnhanced"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.ConnectEnhanced.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    [System.Runtime.InteropServices.Guid("31c130a0-023c-4ff6-944a-0292b67aace4")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_ExtendToLine : Rhino.Commands.Command { public override string EnglishName {
        get { return "ExtendToLine"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.ExtendToLine.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    [System.Runtime.InteropServices.Guid("bf1fd8c8-e5f4-48b6-a716-95f78075c171")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_FilletThroughPoint : Rhino.Commands.Command { public override string EnglishName {
        get { return "FilletThroughPoint"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.FilletThroughPoint.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    [System.Runtime.InteropServices.Guid("a2105dfd-30e0-44ec-8936-45fdec762f33")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_BatchOffset : Rhino.Commands.Command { public override string EnglishName {
        get { return "BatchOffset"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.BatchOffset.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    [System.Runtime.InteropServices.Guid("488afeeb-38fa-45e7-975c-4891e6ed6ceb")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_CurveOpenCheck : Rhino.Commands.Command { public override string EnglishName {
        get { return "CurveOpenCheck"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.CurveOpenCheck.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
}
