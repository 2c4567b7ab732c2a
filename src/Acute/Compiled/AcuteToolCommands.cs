/*
 * Registers the commands of the alias table and the toolbox that had no command class yet, from
 * AutoRebuild to FilterLayerHVLines, in the same shape as the others: AcuteAliases.Gate decides
 * whether the command may run (Cancel if not), the run mode goes into AcuteRun.Scripted, then
 * Acute.Cmd.<Tool>.Entry.Run() is called; an exception becomes a one-line message and Failure.
 * The panels of BatchPrint and DimManager start their command again through RunScript, so these
 * names must stay as they are.
 */
using System;
using Rhino;
using Rhino.Commands;

namespace Acute.Compiled {

/// <summary>
/// Twenty-one Rhino commands share one wrapper shape, and Rhino creates each public Command
/// subclass itself when the plug-in loads, so nothing else registers them. The order within each
/// run matters. The gate is checked first, so a refused command changes no shared state. The static
/// AcuteRun.Scripted flag is then set so the tool can see it. Only then does Entry.Run do the real
/// work. The tools take no arguments from here, not even the document, and every result reaching
/// Rhino is Cancel, Failure or Success.
/// </summary>
[System.Runtime.InteropServices.Guid("d8036bd8-2bfb-4e22-b7e2-957c2e73e068")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_AutoRebuild : Rhino.Commands.Command {
    /// <summary>
    /// This is the name typed at the command line, and also the text any macro or panel must send
    /// to start the command.
    /// </summary>
    public override string EnglishName { get { return "AutoRebuild"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        // True only for RunMode.Scripted; RunMode.Interactive stores false.
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            Acute.Cmd.AutoRebuild.Entry.Run();
        } catch (Exception ex) {
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        // Reached only when Entry.Run returned normally.
        return Result.Success;
    }
}  // class AcuteCmd_AutoRebuild

/// <summary>
/// Rhino identifies the command by this GUID, so it has to differ from every other command's GUID
/// in the plug-in.
/// </summary>
[System.Runtime.InteropServices.Guid("9c4d6618-1b6f-4f3d-8022-1d6d5e1bbbf5")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_BatchPrint : Rhino.Commands.Command {
    public override string EnglishName { get { return "BatchPrint"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        // Gate is handed this command object. When it returns false, the run ends as Cancel and
        // Entry.Run is never called.
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            // When the panel sends this command again through RunScript, this call starts the tool
            // again under the mode of that new run.
            Acute.Cmd.BatchPrint.Entry.Run();
        } catch (Exception ex) {
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_BatchPrint

[System.Runtime.InteropServices.Guid("fee3b01b-7b7d-4d78-a632-cddec42c739a")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_BatchSetXYZ : Rhino.Commands.Command {
    public override string EnglishName { get { return "BatchSetXYZ"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        // Nothing before this check touches the document or shared state, so a cancelled run
        // leaves no trace.
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            Acute.Cmd.BatchSetXYZ.Entry.Run();
        } catch (Exception ex) {
            // Only ex.Message is printed, prefixed with "Acute: " to mark the source; the
            // exception type and stack trace are dropped.
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_BatchSetXYZ

[System.Runtime.InteropServices.Guid("64421139-a360-4529-b68c-3e735b817f17")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_BatchSmartDim : Rhino.Commands.Command {
    /// <summary>
    /// Changing this string changes what users and scripts must type, while the GUID above stays
    /// the command's identity either way.
    /// </summary>
    public override string EnglishName { get { return "BatchSmartDim"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        // This is set on every run that passes the gate, so the tool does not see the mode of an
        // earlier command.
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            Acute.Cmd.BatchSmartDim.Entry.Run();
        } catch (Exception ex) {
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_BatchSmartDim

/// <summary>
/// Every class in this file has the same pair of attributes, a GUID and the ScriptRunner style;
/// only the GUID value differs.
/// </summary>
[System.Runtime.InteropServices.Guid("2d57bb9a-7787-4893-9cfe-d1938c334c87")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_BendFlange : Rhino.Commands.Command {
    public override string EnglishName { get { return "BendFlange"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        // Returning Cancel here, rather than Failure, tells Rhino the command was stopped, not
        // that it failed.
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            Acute.Cmd.BendFlange.Entry.Run();
        } catch (Exception ex) {
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        // A tool that prints its own message and returns early still ends here as Success.
        return Result.Success;
    }
}  // class AcuteCmd_BendFlange

[System.Runtime.InteropServices.Guid("4a86edec-555d-4a29-8c34-35d68357640c")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_BetweenLinesDashedFill : Rhino.Commands.Command {
    public override string EnglishName { get { return "BetweenLinesDashedFill"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        // AcuteRun.Scripted is static and shared by every Acute command. It is written but never
        // reset, so after this run it keeps this run's mode.
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            Acute.Cmd.BetweenLinesDashedFill.Entry.Run();
        } catch (Exception ex) {
            RhinoApp.WriteLine("Acute: " + ex.Message);
            // Failure tells Rhino the command did not complete; the printed message is the only
            // detail the user gets.
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_BetweenLinesDashedFill

[System.Runtime.InteropServices.Guid("6c6c3820-c7c9-4e0d-96cb-6d0621e78d95")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_BoxGenerate : Rhino.Commands.Command {
    public override string EnglishName { get { return "BoxGenerate"; } }
    /// <summary>
    /// doc is the document Rhino hands the command, but it is not passed to the tool; each tool
    /// finds its document itself.
    /// </summary>
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            Acute.Cmd.BoxGenerate.Entry.Run();
        } catch (Exception ex) {
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_BoxGenerate

/// <summary>
/// This is separate from the curve command ConnectClosestPoints, which has its own class, GUID and
/// name.
/// </summary>
[System.Runtime.InteropServices.Guid("bbcda5b0-6ebe-4202-879e-f314c7127f03")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_ConnectClosest : Rhino.Commands.Command {
    public override string EnglishName { get { return "ConnectClosest"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            // Calls Acute.Cmd.ConnectClosest.Entry, not the ConnectClosestPoints tool.
            Acute.Cmd.ConnectClosest.Entry.Run();
        } catch (Exception ex) {
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_ConnectClosest

[System.Runtime.InteropServices.Guid("a8b32272-2c7f-4779-b645-7a7ddac9f8e6")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_CornerSplit : Rhino.Commands.Command {
    public override string EnglishName { get { return "CornerSplit"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        // The flag is written after the gate and before the try block, so it is already in place
        // even if the tool throws immediately.
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            Acute.Cmd.CornerSplit.Entry.Run();
        } catch (Exception ex) {
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_CornerSplit

[System.Runtime.InteropServices.Guid("549ac9a3-5aaf-43c4-afc7-03bbf3d6a33f")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_CurveEdit : Rhino.Commands.Command {
    public override string EnglishName { get { return "CurveEdit"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            Acute.Cmd.CurveEdit.Entry.Run();
        } catch (Exception ex) {
            // RhinoApp.WriteLine goes to the command-line history, where the user sees the
            // failure.
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_CurveEdit

[System.Runtime.InteropServices.Guid("a8011bbe-6cb5-4532-b669-2097e5097162")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_DeleteSelectedAnnotations : Rhino.Commands.Command {
    public override string EnglishName { get { return "DeleteSelectedAnnotations"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            // Anything the tool changed before throwing is left as it is; this wrapper only
            // reports the exception.
            Acute.Cmd.DeleteSelectedAnnotations.Entry.Run();
        } catch (Exception ex) {
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_DeleteSelectedAnnotations

[System.Runtime.InteropServices.Guid("db7a9951-638a-492a-a413-791b73eedae6")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_DimManager : Rhino.Commands.Command {
    public override string EnglishName { get { return "DimManager"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            // Each restart from the DimManager panel comes through RunCommand again, so the gate
            // and the Scripted flag are evaluated anew every time.
            Acute.Cmd.DimManager.Entry.Run();
        } catch (Exception ex) {
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_DimManager

[System.Runtime.InteropServices.Guid("b8389053-d264-4302-8d30-b0ae1674deb3")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_DimScaleSel : Rhino.Commands.Command {
    /// <summary>
    /// Name and GUID must stay unique among the plug-in's commands; two classes with the same name
    /// would clash when Rhino registers them.
    /// </summary>
    public override string EnglishName { get { return "DimScaleSel"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            Acute.Cmd.DimScaleSel.Entry.Run();
        } catch (Exception ex) {
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_DimScaleSel

[System.Runtime.InteropServices.Guid("0de57099-296a-4406-978d-b9d43451b32a")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_DualSectionUnfold : Rhino.Commands.Command {
    public override string EnglishName { get { return "DualSectionUnfold"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            Acute.Cmd.DualSectionUnfold.Entry.Run();
        } catch (Exception ex) {
            RhinoApp.WriteLine("Acute: " + ex.Message);
            // Returning inside catch skips the Success line below, so exactly one Result leaves
            // the method on every path.
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_DualSectionUnfold

[System.Runtime.InteropServices.Guid("9ce9806e-0112-42d5-bd55-12826055eb1e")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_EarTab : Rhino.Commands.Command {
    public override string EnglishName { get { return "EarTab"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        // Every command in this file calls the same AcuteAliases.Gate, so a change to it affects
        // all of them.
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            Acute.Cmd.EarTab.Entry.Run();
        } catch (Exception ex) {
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_EarTab

[System.Runtime.InteropServices.Guid("687fec9a-0845-4e3f-8a3b-84f895bdbfcf")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_EmbedAnchor : Rhino.Commands.Command {
    public override string EnglishName { get { return "EmbedAnchor"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            Acute.Cmd.EmbedAnchor.Entry.Run();
        } catch (Exception ex) {
            // Nothing is rethrown, so Rhino never sees the exception itself.
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_EmbedAnchor

[System.Runtime.InteropServices.Guid("e92662e0-49b7-49e4-9879-fe6aadbd9239")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_EnhancedCopy : Rhino.Commands.Command {
    public override string EnglishName { get { return "EnhancedCopy"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            // This Entry.Run only forwards to EnhancedCopyCommand.Run, so exceptions from that
            // method reach this catch as they were thrown.
            Acute.Cmd.EnhancedCopy.Entry.Run();
        } catch (Exception ex) {
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_EnhancedCopy

/// <summary>
/// The ScriptRunner style matters here: the tool writes the DXF by calling RhinoApp.RunScript with
/// a scripted _-Export, which needs this style on the running command.
/// </summary>
[System.Runtime.InteropServices.Guid("4565b97f-9c6a-4d1b-b051-75523c28c119")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_ExportSelectedDXFByDate : Rhino.Commands.Command {
    public override string EnglishName { get { return "ExportSelectedDXFByDate"; } }
    /// <summary>
    /// The tool prints its own error or returns quietly when the model is unsaved, the pick is
    /// cancelled or no non-empty file appears, so each of those runs still returns Success.
    /// </summary>
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            // The tool reads RhinoDoc.ActiveDoc itself rather than using the doc passed to
            // RunCommand.
            Acute.Cmd.ExportSelectedDXFByDate.Entry.Run();
        } catch (Exception ex) {
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_ExportSelectedDXFByDate

[System.Runtime.InteropServices.Guid("84d8a302-4b94-4e00-bd6e-d3133a133ef4")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_ExportToCDR : Rhino.Commands.Command {
    public override string EnglishName { get { return "ExportToCDR"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            Acute.Cmd.ExportToCDR.Entry.Run();
        } catch (Exception ex) {
            // Only the message text is kept, so an exception with an empty message prints just the
            // "Acute: " prefix.
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_ExportToCDR

/// <summary>
/// These GUIDs are fixed strings; giving an existing class a new one would make Rhino treat it as a
/// different command.
/// </summary>
[System.Runtime.InteropServices.Guid("7f5d9aed-277f-458d-bf28-aba9c0e4eda8")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_FastGroupByXGap : Rhino.Commands.Command {
    public override string EnglishName { get { return "FastGroupByXGap"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            Acute.Cmd.FastGroupByXGap.Entry.Run();
        } catch (Exception ex) {
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        return Result.Success;
    }
}  // class AcuteCmd_FastGroupByXGap

[System.Runtime.InteropServices.Guid("0cdfbb5e-6d14-4f91-beff-0074a61b156a")]
[Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
public class AcuteCmd_FilterLayerHVLines : Rhino.Commands.Command {
    public override string EnglishName { get { return "FilterLayerHVLines"; } }
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
        if (!AcuteAliases.Gate(this)) return Result.Cancel;
        Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
        try {
            Acute.Cmd.FilterLayerHVLines.Entry.Run();
        } catch (Exception ex) {
            RhinoApp.WriteLine("Acute: " + ex.Message);
            return Result.Failure;
        }
        // Like every class above, this one returns Success only on a normal return. Adding a
        // command means repeating this shape with a new GUID and name.
        return Result.Success;
    }
}  // class AcuteCmd_FilterLayerHVLines
}  // namespace Acute.Compiled
