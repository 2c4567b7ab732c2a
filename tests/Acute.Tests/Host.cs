/*
 * Test helpers: one host document shared by every test (tests run one at a time), command-line
 * answers fed through Console.SetIn, and the command line's output captured.
 */
using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Runtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Acute.Tests
{
    public static class Host
    {
        public static readonly string Root = FindRoot();

        /// <summary>The tests work in build/run, as the start does (build.sh prepares it).</summary>
        static Host() { Directory.SetCurrentDirectory(Path.Combine(Root, "build", "run")); }

        static string FindRoot()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (d != null && !File.Exists(Path.Combine(d.FullName, "Acute.slnx"))) d = d.Parent;
            return d?.FullName ?? throw new InvalidOperationException("repository root not found");
        }

        /// <summary>The active document, emptied; the engine stand-in's folder set as at the start.</summary>
        public static RhinoDoc NewDoc()
        {
            Environment.SetEnvironmentVariable("ACUTERH_DIR", Path.Combine(Root, "build", "engine"));
            Actions(null);
            Environment.SetEnvironmentVariable("ACUTE_ENGINE_TEXT", null);
            var doc = RhinoDoc.ActiveDoc ?? RhinoDoc.Create(null);
            doc.Clear();
            HostCommandLine.DiscardPending();
            return doc;
        }

        /// <summary>
        /// Sets the engine stand-in's codes for dialogs and polls (ACUTE_ENGINE_ACTIONS). The engine
        /// starts its list again only on a changed value, so one engine call first sees the list
        /// emptied: the codes start afresh even when they equal the last ones.
        /// </summary>
        public static void Actions(string codes)
        {
            Environment.SetEnvironmentVariable("ACUTE_ENGINE_ACTIONS", null);
            Acute.Cmd.TextTools.TextToolsNative.ShowTextToolsHub();
            Environment.SetEnvironmentVariable("ACUTE_ENGINE_ACTIONS", codes);
        }

        /// <summary>Runs the action with the given command-line lines as input; returns what it printed.</summary>
        public static string Run(Action action, params string[] lines)
        {
            var oldIn = Console.In; var oldOut = Console.Out;
            var output = new StringWriter();
            Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
            Console.SetOut(output);
            try { HostCommandLine.DiscardPending(); action(); }
            finally { Console.SetIn(oldIn); Console.SetOut(oldOut); HostCommandLine.DiscardPending(); }
            return output.ToString();
        }

        /// <summary>
        /// Registers a command that runs a tool's Entry.Run() behind the licence gate, as the tests
        /// begin there: panels re-run their command through RunScript, which then reaches the tool.
        /// </summary>
        public static void Behind(string name, Action entry) => HostCommandLine.Register(new EntryCommand(name, entry));

        class EntryCommand : Rhino.Commands.Command
        {
            readonly string _name; readonly Action _entry;
            public EntryCommand(string name, Action entry) { _name = name; _entry = entry; }
            public override string EnglishName => _name;
            protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
            {
                Acute.Cmd._AcuteDiag.AcuteRun.Scripted = mode == Rhino.Commands.RunMode.Scripted;
                _entry();
                return Rhino.Commands.Result.Success;
            }
        }

        /// <summary>Runs a tool's Entry.Run() behind the licence gate with the command-line answers; logs and returns what it printed.</summary>
        public static string Tool(Xunit.Abstractions.ITestOutputHelper log, string name, Action entry, params string[] answers)
        {
            Behind(name, entry);
            var o = Type(name, answers); log?.WriteLine(o); return o;
        }

        /// <summary>Points equal within 1e-6.</summary>
        public sealed class PointTol : System.Collections.Generic.IEqualityComparer<Rhino.Geometry.Point3d>
        {
            public bool Equals(Rhino.Geometry.Point3d a, Rhino.Geometry.Point3d b) => a.DistanceTo(b) < 1e-6;
            public int GetHashCode(Rhino.Geometry.Point3d p) => 0;
        }

        /// <summary>Types one command line at the host, as the start does.</summary>
        public static string Type(string line, params string[] more) => Run(() => HostCommandLine.ExecuteLine(line), more);

        [System.Runtime.InteropServices.DllImport("libc")] static extern int dup(int fd);
        [System.Runtime.InteropServices.DllImport("libc")] static extern int dup2(int fd, int to);
        [System.Runtime.InteropServices.DllImport("libc")] static extern int close(int fd);
        [System.Runtime.InteropServices.DllImport("libc")] static extern int open(string path, int flags, int mode);

        /// <summary>
        /// Types a line as Type does and returns all that was printed: the host's output, then the
        /// engine's lines (its status texts), which go to the process's standard output, descriptor 1.
        /// </summary>
        public static string TypeAll(string line, params string[] more)
        {
            string file = Path.GetTempFileName(), output;
            int saved = dup(1), fd = open(file, 1 | 0x200, 0);   // O_WRONLY | O_TRUNC
            dup2(fd, 1);
            close(fd);
            try { output = Type(line, more); }
            finally { dup2(saved, 1); close(saved); }
            output += File.ReadAllText(file);
            File.Delete(file);
            return output;
        }
    }
}
