/*
 * Registers one Rhino command per tool, and every class is a thin wrapper whose RunCommand follows
 * the same fixed sequence. It first calls AcuteAliases.Gate with the command instance and returns
 * Cancel when that gives false, before any other step. It then records in the shared static
 * AcuteRun.Scripted whether Rhino ran the command in Scripted mode. Next it calls the tool's
 * parameterless Entry.Run and turns the outcome into a Rhino result: Success on a normal return,
 * or Failure after printing the exception message. Neither doc nor mode is passed on; the only
 * trace of mode that reaches a tool is that shared flag.
 */
namespace Acute.Compiled {
    /// <summary>
    /// Rhino identifies a command by the Guid on its class, so each class here carries a different
    /// value, and keeping it unchanged keeps the command's identity. The ScriptRunner style on the
    /// next line lets the called tool run other commands through RhinoApp.RunScript.
    /// </summary>
    [System.Runtime.InteropServices.Guid("f0169fe7-0162-495c-8403-3ad40b286640")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_SheetMetalUnfold : Rhino.Commands.Command {
        /// <summary>
        /// Rhino uses only this string as the name typed at the prompt. It is kept equal to the
        /// class suffix and to the tool namespace called below, but nothing in the code links the
        /// three.
        /// </summary>
        public override string EnglishName => "SheetMetalUnfold";
        /// <summary>
        /// Rhino passes the active document and the run mode. The document goes no further than
        /// this method, so Entry.Run has to obtain any document it needs on its own.
        /// </summary>
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            // Gate gets this instance, so it can tell which command is asking. A false result ends
            // the run with Cancel before the Scripted flag is written, so the flag keeps the value
            // set by the last command that passed its gate.
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            // Worked case: a run in RunMode.Scripted stores true, and a run in RunMode.Interactive
            // stores false. The field is static and is not reset when the command ends, so it
            // keeps this value until the next command here passes its gate.
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            // Only Entry.Run sits inside the try. An exception from Gate or from the flag
            // assignment leaves RunCommand uncaught, so it never becomes a printed message with a
            // Failure result.
            try { Acute.Cmd.SheetMetalUnfold.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            // Success is returned whenever Entry.Run returns without throwing, whether or not the
            // tool changed anything.
            return Rhino.Commands.Result.Success;
        }
    }

    /// <summary>
    /// Like every class in this namespace, this one is public and derives from Command. RhinoCommon
    /// finds such classes in a plug-in assembly and registers them, so a new wrapper only needs its
    /// own Guid, name and tool call.
    /// </summary>
    [System.Runtime.InteropServices.Guid("4daeb0fa-de51-46d2-b1a7-027e71d8ddfe")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_SmartArrange : Rhino.Commands.Command {
        public override string EnglishName => "SmartArrange";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            // The gate is asked again on every run, and nothing here remembers an earlier answer.
            // A refusal after an earlier approval therefore still cancels.
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            // A thrown exception is reported only by its Message, behind a fixed prefix. No type
            // name or stack trace reaches the command line, and the command ends with Failure
            // instead of passing the exception on to Rhino.
            try { Acute.Cmd.SmartArrange.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    /// <summary>
    /// SmartDim gets its own Guid, so it stays a separate command from the others even though its
    /// body is the same.
    /// </summary>
    [System.Runtime.InteropServices.Guid("86807643-e1fd-49ab-ae26-2231f6bc8b4f")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_SmartDim : Rhino.Commands.Command {
        public override string EnglishName => "SmartDim";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            // The flag is written just before Entry.Run, so the tool reads the mode of this run
            // rather than that of the previous command.
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            try { Acute.Cmd.SmartDim.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("205a9d86-9bab-4045-9433-5b34f3f97859")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_SmartGroup : Rhino.Commands.Command {
        /// <summary>
        /// SmartGroup, SmartGroupByLayer and SmartGroupCurves are three separate commands, each
        /// calling its own tool's Entry.Run. Typing one never runs the others.
        /// </summary>
        public override string EnglishName => "SmartGroup";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            // The catch takes any System.Exception the tool lets escape, null dereferences and
            // argument errors included. Rhino sees a Failure result, not an exception.
            try { Acute.Cmd.SmartGroup.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("f195dc65-f8a4-41bd-9431-fc72df44c829")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_SmartGroupByLayer : Rhino.Commands.Command {
        public override string EnglishName => "SmartGroupByLayer";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            // Cancel here differs from Failure below. Cancel means the gate refused and no tool
            // code ran, while Failure means the tool started and then threw.
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            try { Acute.Cmd.SmartGroupByLayer.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("12cf5c99-77b5-49c2-a490-1a04679ad6fd")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_SmartGroupCurves : Rhino.Commands.Command {
        public override string EnglishName => "SmartGroupCurves";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            // If Entry.Run starts any command in this namespace through scripting, that nested
            // command overwrites the shared flag on entry. After it returns, the flag holds the
            // nested run's mode, not the mode of this one.
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            try { Acute.Cmd.SmartGroupCurves.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("12393a3d-05f9-4755-89e7-67ccc600299d")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_SmartMark : Rhino.Commands.Command {
        public override string EnglishName => "SmartMark";
        /// <summary>
        /// The returned Result is the only outcome Rhino gets from this method. Nothing is written
        /// to the command line on Success or on Cancel.
        /// </summary>
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            try { Acute.Cmd.SmartMark.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("294c59d6-24fc-4a06-bc35-dd3b2c7eca5d")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_SmartMarkOrtho : Rhino.Commands.Command {
        /// <summary>
        /// SmartMarkOrtho is a command in its own right beside SmartMark, with its own Guid and its
        /// own tool entry point.
        /// </summary>
        public override string EnglishName => "SmartMarkOrtho";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            try { Acute.Cmd.SmartMarkOrtho.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("10177299-c922-4ae3-b8a1-522ec680786d")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_SmartUnfoldFromLargest : Rhino.Commands.Command {
        public override string EnglishName => "SmartUnfoldFromLargest";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            // Entry.Run takes no arguments, and any value it might return is not used. The tool
            // has to gather all of its input outside this call.
            try { Acute.Cmd.SmartUnfoldFromLargest.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("1411f13e-d805-44b6-9d1b-69f20a2db298")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_SmartUnrollLayout : Rhino.Commands.Command {
        /// <summary>
        /// SmartUnrollLayout and the SmartUnrollLayoutT command below are registered separately and
        /// call different tools.
        /// </summary>
        public override string EnglishName => "SmartUnrollLayout";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            try { Acute.Cmd.SmartUnrollLayout.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("284021f6-dcf5-4fab-a8de-3e32f1a60a14")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_SmartUnrollLayoutT : Rhino.Commands.Command {
        /// <summary>
        /// The trailing T makes this a distinct prompt name and a distinct tool namespace, not an
        /// option of SmartUnrollLayout.
        /// </summary>
        public override string EnglishName => "SmartUnrollLayoutT";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            try { Acute.Cmd.SmartUnrollLayoutT.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("979b619b-ed5f-43c4-b845-8de4c88a0413")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_SolidCheck : Rhino.Commands.Command {
        public override string EnglishName => "SolidCheck";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            // The Result reflects only whether Entry.Run threw, not what the tool found or
            // reported.
            try { Acute.Cmd.SolidCheck.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("3c15f6ab-f34c-477f-988f-43436f9bb125")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_SplitObject : Rhino.Commands.Command {
        public override string EnglishName => "SplitObject";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            // Because Gate runs before the try, a refusal prints nothing from this method. Any
            // message about the refusal can only come from Gate itself.
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            try { Acute.Cmd.SplitObject.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("0f55cc44-ba07-473c-baa0-c007969de1f5")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_SuperNesting : Rhino.Commands.Command {
        /// <summary>
        /// SuperNesting and SuperNestingG below call separate tools, and each gets its own Guid and
        /// prompt name.
        /// </summary>
        public override string EnglishName => "SuperNesting";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            try { Acute.Cmd.SuperNesting.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("3a7e91c4-6d52-4b08-9f31-0c84ad2e7b16")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_SuperNestingG : Rhino.Commands.Command {
        /// <summary>
        /// Typing SuperNestingG runs only this wrapper and its own tool; it shares nothing with
        /// SuperNesting except the static Scripted flag and the gate.
        /// </summary>
        public override string EnglishName => "SuperNestingG";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            try { Acute.Cmd.SuperNestingG.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("fe09e0e3-002f-4e1c-8166-51b8b1d7f915")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_SurfacePunch : Rhino.Commands.Command {
        public override string EnglishName => "SurfacePunch";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            // If Entry.Run throws partway through, this method does not roll back changes the tool
            // has already made. The catch only reports the message and returns Failure.
            try { Acute.Cmd.SurfacePunch.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("16d46404-5d65-4143-88b4-55a3be9f337d")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_SurfaceQuickCut : Rhino.Commands.Command {
        public override string EnglishName => "SurfaceQuickCut";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            // The same three outcomes apply here: Cancel from the gate, Failure from a thrown
            // exception, or Success from a normal return.
            try { Acute.Cmd.SurfaceQuickCut.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("0588d3c9-20d4-401f-8f7f-8e178022c90c")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_TextTools : Rhino.Commands.Command {
        public override string EnglishName => "TextTools";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            // Scripted comes from a plain equality test, so every RunMode other than Scripted,
            // Interactive included, stores false.
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            try { Acute.Cmd.TextTools.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("0500140a-ee25-42d3-990d-98941bace725")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_TrimOutline : Rhino.Commands.Command {
        public override string EnglishName => "TrimOutline";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            // Each wrapper calls its tool by its full namespace. Moving or renaming the tool's
            // Entry class has to be matched by this call.
            try { Acute.Cmd.TrimOutline.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("1417f10b-4672-401b-9ee0-b13b37985cdc")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_TubeNesting : Rhino.Commands.Command {
        public override string EnglishName => "TubeNesting";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            // An exception message with line breaks is printed as it stands after the prefix. A
            // multi-line message therefore spreads over several command-line lines.
            try { Acute.Cmd.TubeNesting.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("620bf088-021d-46f4-a0d5-9e1540f89e9f")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_bianzhi : Rhino.Commands.Command {
        /// <summary>
        /// The lowercase prompt names from here on are used exactly as written. They pass through
        /// the same gate, flag and error handling as the commands above.
        /// </summary>
        public override string EnglishName => "bianzhi";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            try { Acute.Cmd.bianzhi.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("66b79460-9c87-4757-889b-c80502281da9")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_chongjianquxian : Rhino.Commands.Command {
        public override string EnglishName => "chongjianquxian";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            // The flag assignment is the same for every command, so a tool that runs after this
            // one cannot tell from the flag alone which command set it.
            try { Acute.Cmd.chongjianquxian.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("756fa32b-4544-440f-8739-dfd0555a3587")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_cundxf : Rhino.Commands.Command {
        /// <summary>
        /// cundxf and daochudxf below are distinct commands with distinct Guids and tools. Each one
        /// is reached only through its own prompt name.
        /// </summary>
        public override string EnglishName => "cundxf";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            try { Acute.Cmd.cundxf.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("74bc31c0-da25-4d18-aea9-0d2e4afb136d")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_daochudxf : Rhino.Commands.Command {
        public override string EnglishName => "daochudxf";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            // A failure in this tool is reported the same way as in every other command: with the
            // message text only and a Failure result.
            try { Acute.Cmd.daochudxf.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("a983bddb-af2b-4793-9782-6895e3ef007e")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_dl : Rhino.Commands.Command {
        /// <summary>
        /// This two-letter prompt name and its tool namespace are used as written. The wrapper
        /// treats it exactly like every other command here.
        /// </summary>
        public override string EnglishName => "dl";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            try { Acute.Cmd.dl.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("3253230f-4dea-4f16-a112-1befb3fe1e8c")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_kaiyuankong : Rhino.Commands.Command {
        public override string EnglishName => "kaiyuankong";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            // Entry.Run is called on the thread that Rhino uses to run RunCommand. Nothing here
            // starts other threads or waits on any.
            try { Acute.Cmd.kaiyuankong.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("508fc3c8-9268-4b8b-8cda-3b9305200e49")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_mianjitongji : Rhino.Commands.Command {
        public override string EnglishName => "mianjitongji";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            // A tool that throws after a Scripted run still leaves the flag set to true, because
            // nothing resets it in the catch or afterwards.
            try { Acute.Cmd.mianjitongji.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("f0755f98-7e52-4340-ac73-df4b9a1e9631")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_pianyi : Rhino.Commands.Command {
        public override string EnglishName => "pianyi";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            // Returning Failure instead of rethrowing keeps the exception inside this method. Any
            // code that started the command learns of the error only from the Result.
            try { Acute.Cmd.pianyi.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("26274a78-eb4e-4142-9752-83a59cc5a7d8")]
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    public class AcuteCmd_qunzi : Rhino.Commands.Command {
        public override string EnglishName => "qunzi";
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode) {
            if (!AcuteAliases.Gate(this)) return Rhino.Commands.Result.Cancel;
            Acute.Cmd._AcuteDiag.AcuteRun.Scripted = (mode == Rhino.Commands.RunMode.Scripted);
            // After the gate and the flag, the tool's Entry.Run does all of this command's work;
            // this wrapper adds only the result mapping around it.
            try { Acute.Cmd.qunzi.Entry.Run(); }
            catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("Acute: " + ex.Message); return Rhino.Commands.Result.Failure; }
            return Rhino.Commands.Result.Success;
        }
    }
}
