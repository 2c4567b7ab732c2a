/*
 * Exposes each sheet-part tool as its own Rhino command, and every command class is a thin wrapper
 * around the same three steps. First, AcuteAliases.Gate decides whether the command may run. Next,
 * the run mode is written into the shared AcuteRun.Scripted flag. Last, the matching
 * Acute.Cmd.<Tool>.Entry.Run() is called. Because the flag is written before Run, the tool reads
 * the mode of the command that started it. Any exception from a tool is caught here, printed to
 * the command line with an "Acute: " prefix, and turned into Result.Failure so Rhino is not left
 * with an unhandled exception.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Geometry.Intersect;
using Rhino.UI;

namespace Acute.Compiled {
    /// <summary>
    /// Rhino takes the command's Id from this Guid attribute, so every class in this file needs its
    /// own value; copying a class to add a tool must include a new Guid.
    /// </summary>
    [System.Runtime.InteropServices.Guid("97d2e36e-cae0-459c-af14-7bc5c82af79b")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_FilterSelectedCurvesByLength : Rhino.Commands.Command { public override string EnglishName {
        // EnglishName is the name typed at the Rhino prompt and used in macros, so it must be
        // unique across the plug-in; renaming it breaks any saved macro that calls the old name.
        get { return "FilterSelectedCurvesByLength"; } }
			/// <summary>
			/// Rhino supplies the active document and the run mode; doc is not passed on, so the
			/// tool behind Entry.Run has to locate its own document.
			/// </summary>
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				// Gate runs before anything else, so a refused command returns Cancel without
				// writing the Scripted flag or starting the tool; no message is printed here on
				// refusal.
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				// The flag is set outside the try block and before Run. A run started from a
				// script gives RunMode.Scripted and stores true, while one typed at the prompt
				// gives RunMode.Interactive and stores false.
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					// Only the tool call sits inside the try, so exceptions from Gate or the flag
					// assignment are not turned into Result.Failure here.
					Acute.Cmd.FilterSelectedCurvesByLength.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				// Success is reached whenever Run returns without throwing, so a tool that ends
				// early on its own still reports Success to Rhino.
				return Result.Success;
			} }
    /// <summary>
    /// Same wrapper shape as the class above; only the Guid, EnglishName and the Entry type differ,
    /// and all three must change together when a command is added.
    /// </summary>
    [System.Runtime.InteropServices.Guid("adb21122-35b2-4cc3-8429-864905cfcd4c")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_FindCoincidentLinesToLayer : Rhino.Commands.Command { public override string EnglishName {
        get { return "FindCoincidentLinesToLayer"; } }
			/// <summary>
			/// Entry.Run takes no arguments, so a tool gets the run mode only through
			/// AcuteRun.Scripted, which this method sets just before calling it.
			/// </summary>
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.FindCoincidentLinesToLayer.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    /// <summary>
    /// The digits in this name are part of the command name and are matched exactly when typed or
    /// scripted.
    /// </summary>
    [System.Runtime.InteropServices.Guid("59372ceb-3e1c-4905-a12e-86fc0cd8ba45")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_FindOpenCurveIn91 : Rhino.Commands.Command { public override string EnglishName {
        get { return "FindOpenCurveIn91"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				// A false result from Gate stops here with Cancel rather than Failure, so macros
				// can tell a refused command from one whose tool threw.
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.FindOpenCurveIn91.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    /// <summary>
    /// Each wrapper sets the shared flag anew, so a flag value left by an earlier command never
    /// reaches this tool.
    /// </summary>
    [System.Runtime.InteropServices.Guid("4cef03ec-393f-45b2-bc2a-74d7a17cc137")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_FindShortOverlappingLines : Rhino.Commands.Command { public override string EnglishName {
        get { return "FindShortOverlappingLines"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				// Scripted is a single shared value, not one per command instance; whichever
				// command ran last decides what it holds until the next command writes it.
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.FindShortOverlappingLines.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    /// <summary>
    /// Gate receives this command instance, so it can tell which of the wrappers is asking to run.
    /// </summary>
    [System.Runtime.InteropServices.Guid("ffeaaa6d-052c-498d-82c6-a3ef238afa4d")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_GapDistribute : Rhino.Commands.Command { public override string EnglishName {
        get { return "GapDistribute"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					// Entry here resolves to the GapDistribute tool's own Entry type, matched by
					// namespace to the class name.
					Acute.Cmd.GapDistribute.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    /// <summary>
    /// The wrapper does not touch doc or layers itself; any layer work is done inside
    /// InnerHoleLayer.Entry.Run.
    /// </summary>
    [System.Runtime.InteropServices.Guid("f90363a7-8eb8-4144-89a1-cb5083646b3a")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_InnerHoleLayer : Rhino.Commands.Command { public override string EnglishName {
        get { return "InnerHoleLayer"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.InnerHoleLayer.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    /// <summary>
    /// A command name that matches a built-in Rhino command needs its prefix to be reached from the
    /// prompt; here the EnglishName is kept as is.
    /// </summary>
    [System.Runtime.InteropServices.Guid("9bab4a20-e12c-4134-8e8b-7210e0b8c918")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_JointMaker : Rhino.Commands.Command { public override string EnglishName {
        get { return "JointMaker"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					// Whatever the joint tool throws, including errors from geometry calls, ends
					// in the catch below and yields Failure instead of reaching Rhino.
					Acute.Cmd.JointMaker.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    /// <summary>
    /// Two separate commands share the KeyholeCutSimple prefix, one for the cut and one for its
    /// settings, each with its own Guid and Entry type.
    /// </summary>
    [System.Runtime.InteropServices.Guid("28731c15-286a-40d7-8809-51d6bb557d85")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_KeyholeCutSimple : Rhino.Commands.Command { public override string EnglishName {
        get { return "KeyholeCutSimple"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.KeyholeCutSimple.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    [System.Runtime.InteropServices.Guid("8c33b47f-bb06-4638-870e-01d2496de4ef")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_KeyholeCutSimpleSettings : Rhino.Commands.Command { public override string EnglishName {
        get { return "KeyholeCutSimpleSettings"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					// Starting the settings command from a script sets the flag to true as well,
					// so the settings tool can skip interactive prompts if it checks the flag.
					Acute.Cmd.KeyholeCutSimpleSettings.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    /// <summary>
    /// This EnglishName is the same as a built-in Rhino command name, so typing it at the prompt
    /// may reach Rhino's own command rather than this one.
    /// </summary>
    [System.Runtime.InteropServices.Guid("876b6cb7-b7c1-40e9-8140-28160cf0cc0e")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_LayerManager : Rhino.Commands.Command { public override string EnglishName {
        get { return "LayerManager"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.LayerManager.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    /// <summary>
    /// Each punch tool has its own command, Guid and Entry; LinePunch and PointPunch share nothing
    /// in this file apart from Gate and the flag.
    /// </summary>
    [System.Runtime.InteropServices.Guid("179a60a8-d970-4151-b506-a3fb6423f26f")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_LinePunch : Rhino.Commands.Command { public override string EnglishName {
        get { return "LinePunch"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.LinePunch.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    /// <summary>
    /// Like the others, this command adds no options of its own; any prompts it shows come from the
    /// tool.
    /// </summary>
    [System.Runtime.InteropServices.Guid("883497af-08cd-4ff5-aac0-ae6a36e0849f")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_MakeDashedCurves : Rhino.Commands.Command { public override string EnglishName {
        get { return "MakeDashedCurves"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.MakeDashedCurves.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    /// <summary>
    /// The tool reads its two input curves itself through its own prompts; the wrapper passes no
    /// geometry.
    /// </summary>
    [System.Runtime.InteropServices.Guid("c3facd0c-f3fd-4067-862f-033afa4af8aa")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_MidCurveBetweenTwoCurves : Rhino.Commands.Command { public override string EnglishName {
        get { return "MidCurveBetweenTwoCurves"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.MidCurveBetweenTwoCurves.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    /// <summary>
    /// ObjectTools, QuickOps and similar multi-tool commands still go through the single Run entry,
    /// so option selection happens inside the tool.
    /// </summary>
    [System.Runtime.InteropServices.Guid("34d41e73-9e99-47f5-82e8-c81af058b7c5")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_ObjectTools : Rhino.Commands.Command { public override string EnglishName {
        get { return "ObjectTools"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.ObjectTools.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    /// <summary>
    /// PartInfo, PartQuote, PartSizeList and PartSizeTable are four separate commands; each is
    /// gated and flagged on its own, even if their tools share data.
    /// </summary>
    [System.Runtime.InteropServices.Guid("4b1464f4-f7a5-40a3-b30c-cf6856f43696")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_PartInfo : Rhino.Commands.Command { public override string EnglishName {
        get { return "PartInfo"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.PartInfo.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    [System.Runtime.InteropServices.Guid("649f3cf6-1985-4f39-aae9-3086b1b254e2")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_PartQuote : Rhino.Commands.Command { public override string EnglishName {
        get { return "PartQuote"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					// An exception inside the quote tool leaves no partial result handling here;
					// the wrapper only reports the message and returns Failure.
					Acute.Cmd.PartQuote.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    [System.Runtime.InteropServices.Guid("12e8d325-a6df-4241-a9b4-735f4fa90dc1")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_PartSizeList : Rhino.Commands.Command { public override string EnglishName {
        get { return "PartSizeList"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.PartSizeList.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    [System.Runtime.InteropServices.Guid("ebfbd784-03da-4f88-be2e-98b8606c70c8")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_PartSizeTable : Rhino.Commands.Command { public override string EnglishName {
        get { return "PartSizeTable"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.PartSizeTable.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    /// <summary>
    /// The name PinTu is used exactly as it stands, both as the command name and as the namespace
    /// of its Entry type.
    /// </summary>
    [System.Runtime.InteropServices.Guid("9c97dcc8-bfb4-4571-9acf-c692d4e82b09")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_PinTu : Rhino.Commands.Command { public override string EnglishName {
        get { return "PinTu"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.PinTu.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    [System.Runtime.InteropServices.Guid("f3772b1e-2e97-458c-839a-779f0c0b7baf")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_PointPunch : Rhino.Commands.Command { public override string EnglishName {
        get { return "PointPunch"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.PointPunch.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    /// <summary>
    /// The catch covers file output errors thrown by the export tool as well, so a failed export
    /// shows up as an "Acute: " line and Failure.
    /// </summary>
    [System.Runtime.InteropServices.Guid("b1499cc9-10cb-40f1-ae7e-146ce7e6cd5c")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_QuickExportSTP : Rhino.Commands.Command { public override string EnglishName {
        get { return "QuickExportSTP"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.QuickExportSTP.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    [System.Runtime.InteropServices.Guid("8b4719ce-8955-4857-86c0-fa86e7ca8a46")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_QuickFlange : Rhino.Commands.Command { public override string EnglishName {
        get { return "QuickFlange"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.QuickFlange.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    /// <summary>
    /// Returning Failure from RunCommand lets a calling script or macro see that the tool threw,
    /// while the command line shows only the message.
    /// </summary>
    [System.Runtime.InteropServices.Guid("583133fb-316a-43ee-8bd3-1ba436d5676f")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_QuickOps : Rhino.Commands.Command { public override string EnglishName {
        get { return "QuickOps"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.QuickOps.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    [System.Runtime.InteropServices.Guid("3451ad51-d3cd-4010-a92e-cfabf4cabfa2")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_RedrawArcCorner : Rhino.Commands.Command { public override string EnglishName {
        get { return "RedrawArcCorner"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.RedrawArcCorner.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    /// <summary>
    /// RemnantCreate and RemnantLibrary are separate commands; whatever remnant data they share is
    /// handled inside their tools, not in these wrappers.
    /// </summary>
    [System.Runtime.InteropServices.Guid("60001f47-c615-4084-b5d7-0067dc961b27")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_RemnantCreate : Rhino.Commands.Command { public override string EnglishName {
        get { return "RemnantCreate"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.RemnantCreate.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    [System.Runtime.InteropServices.Guid("d5de1ebf-4ecd-4588-8bfb-e5017597182a")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_RemnantLibrary : Rhino.Commands.Command { public override string EnglishName {
        get { return "RemnantLibrary"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.RemnantLibrary.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    [System.Runtime.InteropServices.Guid("f28b421a-8946-4210-8dbc-2b5cece9ceba")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_RoundCap : Rhino.Commands.Command { public override string EnglishName {
        get { return "RoundCap"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.RoundCap.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    /// <summary>
    /// Selection changes made by the tool belong to the document the tool finds, not to the doc
    /// argument, which this wrapper leaves unused.
    /// </summary>
    [System.Runtime.InteropServices.Guid("e1147091-c4b1-4ffb-86de-18cb96fb070e")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_SelectSame : Rhino.Commands.Command { public override string EnglishName {
        get { return "SelectSame"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.SelectSame.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
    /// <summary>
    /// The last wrapper follows the same order as all the others: Gate, then the flag, then the
    /// guarded Run, so a new command added below should keep that order.
    /// </summary>
    [System.Runtime.InteropServices.Guid("9501ce0e-5511-4723-a6e5-0c7a2ed01cd4")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmd_ShareModel : Rhino.Commands.Command { public override string EnglishName {
        get { return "ShareModel"; } }
			protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
				if (!AcuteAliases.Gate(this)) return Result.Cancel;
				Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == RunMode.Scripted;
				try {
					Acute.Cmd.ShareModel.Entry.Run();
				} catch (Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Result.Failure; }
				return Result.Success;
			} }
}
