/*
 * Checks how the plug-in loads and what its own commands do: the load log, command aliases, the
 * toolbox panel, the activation gate, launching the external licence and settings programs,
 * colouring and the menu. PlugInOnce loads the plug-in at most once per test process and remembers
 * the load log. Its Exec runs a typed command line with prompt answers. FakeProgram puts a
 * recording shell script where ACUTERH_DIR points, and WaitFor polls for the file that script
 * writes. The rule tests at the end call AcuteAliases.Install and Gate directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Acute.Compiled;
using Rhino.ApplicationSettings;
using Rhino.Commands;
using Rhino.Runtime;
using Xunit;

namespace Acute.Tests
{
    /// <summary>The plug-in loaded once in the test process, as the host loads it at start-up.</summary>
    static class PlugInOnce
    {
        /// <summary>ri/plugin.log as this process's load left it (the log is removed before loading).</summary>
        public static string LogOfLoad;
        /// <summary>
        /// Resolves ri/plugin.log next to the assembly that defines the AcuteKeys command, so it
        /// only works once the plug-in is loaded.
        /// </summary>
        public static string LogPath => Path.Combine(Path.GetDirectoryName(HostCommandLine.FindCommand("AcuteKeys").GetType().Assembly.Location), "ri", "plugin.log");

        public static void Load()
        {
            // AcuteKeys being found means the plug-in is already in, so later calls return at
            // once. LogOfLoad then stays as the first load left it, or null if something else
            // loaded the plug-in.
            if (HostCommandLine.FindCommand("AcuteKeys") != null) return;
            var dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Acute.dll");
            var logs = new[] { dll, typeof(AcutePlugin).Assembly.Location }.Select(p => Path.Combine(Path.GetDirectoryName(p), "ri", "plugin.log"));
            // Old logs next to both candidate assemblies are removed, so the log read afterwards
            // holds this load only.
            foreach (var l in logs) if (File.Exists(l)) File.Delete(l);
            Host.Run(() => HostCommandLine.LoadPlugIn(dll));
            LogOfLoad = File.ReadAllText(LogPath);
        }

        /// <summary>Types a line and returns the command's result with its output.</summary>
        public static Result Exec(string line, out string output, params string[] more)
        {
            // Starts as Nothing and is set inside the delegate that Host.Run executes. The extra
            // strings are passed on as prompt answers.
            var r = Result.Nothing;
            output = Host.Run(() => r = HostCommandLine.ExecuteLine(line), more);
            return r;
        }

        /// <summary>A folder holding an Acute.exe that records its working folder and arguments; ACUTERH_DIR points at it.</summary>
        public static string FakeProgram()
        {
            // A fixed temp folder is reused across runs, so the previous run's started.txt is
            // deleted first, or WaitFor would read a stale record.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "acute-tests-exe")).FullName;
            File.Delete(Path.Combine(dir, "started.txt"));
            var exe = Path.Combine(dir, "Acute.exe");
            // The script writes "working folder|arguments" to a temp file and then renames it, so
            // started.txt only appears once it is complete. It is a sh script made executable with
            // chmod, so this helper needs a Unix-like system.
            File.WriteAllText(exe, "#!/bin/sh\necho \"$PWD|$*\" > started.tmp && mv started.tmp started.txt\n");
            Process.Start("chmod", "+x " + exe).WaitForExit();
            Environment.SetEnvironmentVariable("ACUTERH_DIR", dir);
            return Path.Combine(dir, "started.txt");
        }

        public static string WaitFor(string file)
        {
            // Polls up to 100 × 100 ms, about 10 seconds, and returns "(not started)" if the
            // program never wrote its record.
            for (int i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(100);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : "(not started)";
        }
    }

    public class CoreTests
    {
        [Fact]
        public void StartLogsInstallsAliasesAndRegistersToolbox()
        {
            Host.NewDoc();
            PlugInOnce.Load();
            // LogOfLoad is null when the plug-in was loaded before this class could capture the
            // log, so the log file is read instead.
            var log = PlugInOnce.LogOfLoad ?? File.ReadAllText(PlugInOnce.LogPath);
            Assert.Contains("---- OnLoad ----", log);
            Assert.Contains("plugin.Id 4e2f55cf-fa80-4f50-887f-8e7247fa1e27", log);
            Assert.Contains("[注册表 OnLoad 时, 我们改之后]", log);
            // Every alias from ac001 to ac098 must exist after loading.
            for (int i = 1; i <= 98; i++) Assert.NotNull(CommandAliasList.GetMacro("ac" + i.ToString("000")));
            Assert.Equal("_SmartMarkOrtho", CommandAliasList.GetMacro("BZX"));
            Assert.Equal("_SmartMarkOrtho aligned", CommandAliasList.GetMacro("BXX"));
            Assert.True(Rhino.UI.Panels.IsPanelRegistered(typeof(AcuteToolboxPanel).GUID));
        }

        [Fact]
        public void GatedCommandTypedIsRefusedAndChangesNothing()
        {
            var doc = Host.NewDoc();
            PlugInOnce.Load();
            // Replaces any ungated AutoFrame left registered by another test, so the typed command
            // goes through the activation gate.
            HostCommandLine.Register(new AcuteCmd_AutoFrame());   // undo any Host.Behind("AutoFrame") of other tests
            Host.Type("_Rectangle 0,0 100,50");
            Assert.Equal(Result.Cancel, PlugInOnce.Exec("AutoFrame", out var output, "1", "", ""));
            Assert.Contains("Acute: 未激活，请输入激活码后使用。", output);
            // A refused command leaves the one rectangle alone and creates no frame layer.
            Assert.Single(doc.Objects);
            Assert.True(doc.Layers.FindByFullPath("图框", -1) < 0);
        }

        [Fact]
        public void AcuteLicenseStartsTheLicenceProgram()
        {
            Host.NewDoc();
            PlugInOnce.Load();
            var started = PlugInOnce.FakeProgram();
            Assert.Equal(Result.Success, PlugInOnce.Exec("AcuteLicense", out var output));
            // The program runs with its own folder as the working folder and receives the product,
            // info and owner flags.
            Assert.Equal(Path.GetDirectoryName(started) + "|--product RHINO --info --owner 0", PlugInOnce.WaitFor(started));
        }

        [Fact]
        public void AcuteLicenseListsThePathsTriedWhenNoProgramIsFound()
        {
            Host.NewDoc();
            // ACUTERH_DIR points at an empty folder, so no program is found and the message lists
            // each path it tried.
            var empty = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "acute-tests-empty")).FullName;
            Environment.SetEnvironmentVariable("ACUTERH_DIR", empty);
            var output = Host.Run(Acute.Cmd.AcuteLicense.Entry.Run);
            Assert.Contains("找不到设置程序 Acute.exe", output);
            Assert.Contains(Path.Combine(empty, "Acute.exe"), output);
            Assert.Contains(Path.Combine(empty, "AcuteAuth.exe"), output);
        }

        [Fact]
        public void AcuteSettingsStartsTheSettingsProgram()
        {
            Host.NewDoc();
            PlugInOnce.Load();
            var started = PlugInOnce.FakeProgram();
            Assert.Equal(Result.Success, PlugInOnce.Exec("AcuteSettings", out _));
            // The settings program gets the same flags without --info.
            Assert.Equal(Path.GetDirectoryName(started) + "|--product RHINO --owner 0", PlugInOnce.WaitFor(started));
        }

        [Fact]
        public void AcuteMenuOffersEveryMenuAndRunsNothingWithoutAMenuWindow()
        {
            var doc = Host.NewDoc();
            PlugInOnce.Load();
            // No id picked (ACUTE_ENGINE_ACTIONS empty): the menu is dismissed and nothing runs.
            Assert.Equal(Result.Success, PlugInOnce.Exec("AcuteMenu", out var output, ""));
            // The prompt lists every menu key joined by "/", followed by the note that Enter means
            // all.
            Assert.Contains("(" + string.Join("/", AcuteToolboxTable.Menus.Select(m => m.Key)) + "，回车=全部)", output);
            Assert.Empty(doc.Objects);
        }

        [Fact]
        public void AcuteColorPutsTheColourOnThePickedObjects()
        {
            var doc = Host.NewDoc();
            PlugInOnce.Load();
            Host.Type("_Rectangle 0,0 10,10");
            var rect = doc.Objects.Last();
            Host.Type("_Circle 50,0 5");
            // Only the rectangle is picked, by its serial number, so only it takes the object
            // colour; the circle keeps its previous colour source.
            Host.Type("AcuteColor 0,128,255 " + rect.RuntimeSerialNumber);
            var a = rect.Attributes;
            Assert.Equal(Rhino.DocObjects.ObjectColorSource.ColorFromObject, a.ColorSource);
            Assert.Equal(System.Drawing.Color.FromArgb(0, 128, 255).ToArgb(), a.ObjectColor.ToArgb());
            Assert.NotEqual(Rhino.DocObjects.ObjectColorSource.ColorFromObject, doc.Objects.Last().Attributes.ColorSource);
        }

        [Fact]
        public void AcuteFindOpensTheQuickSearch()
        {
            Host.NewDoc();
            PlugInOnce.Load();
            Assert.Equal(Result.Success, PlugInOnce.Exec("AcuteFind", out var output));
            Assert.DoesNotContain("AcuteRHEngine", output);
        }

        [Fact]
        public void AcuteBoxTogglesTheToolboxPanel()
        {
            Host.NewDoc();
            PlugInOnce.Load();
            var id = typeof(AcuteToolboxPanel).GUID;
            // Toggling twice from whatever state the panel starts in shows that each AcuteBox
            // flips visibility.
            bool before = Rhino.UI.Panels.IsPanelVisible(id);
            Host.Type("AcuteBox");
            Assert.Equal(!before, Rhino.UI.Panels.IsPanelVisible(id));
            Host.Type("AcuteBox");
            Assert.Equal(before, Rhino.UI.Panels.IsPanelVisible(id));
        }

        // ---- rules ----

        [Fact]
        public void InstallRestoresTheTableAndDeletesStaleCodes()
        {
            // The first Install brings the table to a known state before the edits below.
            AcuteAliases.Install();
            CommandAliasList.Add("ac999", "_Stale");
            CommandAliasList.Add("AC1000", "_Kept");
            CommandAliasList.SetMacro("ac001", "_Wrong");
            CommandAliasList.Delete("ac002");
            CommandAliasList.Delete("BZX");
            CommandAliasList.SetMacro("BXX", "_Mine");
            // Four changes: the stray ac999 is removed, and ac001, ac002 and BZX are restored.
            // AC1000 and the user's BXX are left alone.
            Assert.Equal(4, AcuteAliases.Install());
            Assert.Null(CommandAliasList.GetMacro("ac999"));
            Assert.Equal("_Kept", CommandAliasList.GetMacro("AC1000"));
            Assert.Equal("_BatchOffset", CommandAliasList.GetMacro("ac001"));
            Assert.Equal("_BatchSetXYZ", CommandAliasList.GetMacro("ac002"));
            Assert.Equal("_SmartMarkOrtho", CommandAliasList.GetMacro("BZX"));
            Assert.Equal("_Mine", CommandAliasList.GetMacro("BXX"));   // extra aliases never overwrite
            // Puts BXX back, so the load test's alias check still holds whatever order the tests
            // run in.
            CommandAliasList.SetMacro("BXX", "_SmartMarkOrtho aligned");
        }

        [Fact]
        public void GateLetsOnlyLicenceKeysAndSettingsPass()
        {
            Host.NewDoc();
            // The licence, keys and settings commands pass the gate without printing anything.
            foreach (Command c in new Command[] { new AcuteCmd_AcuteLicense(), new AcuteCmd_AcuteKeys(), new AcuteCmdSettings() })
                Assert.Equal("", Host.Run(() => Assert.True(AcuteAliases.Gate(c))));
            // Other commands are refused by the gate, which prints the activation message.
            foreach (Command c in new Command[] { new AcuteCmd_AutoFrame(), new AcuteCmdColor() })
                Assert.Contains("Acute: 未激活", Host.Run(() => Assert.False(AcuteAliases.Gate(c))));
        }
    }
}
