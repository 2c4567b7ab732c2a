/*
 * Stand-in for the host program: makes the application and an empty document (mm, tolerance
 * 0.001), reads the command aliases kept by the last start, loads the plug-in assembly given as
 * the first argument (its PlugIn subclass is constructed and loaded, its public commands
 * registered), then runs each line of standard input as a command line until _Exit or the end of
 * input, shuts the plug-in down and keeps the aliases for the next start.
 */
using System;
using Rhino;
using Rhino.Runtime;

namespace RhinoHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1) { Console.Error.WriteLine("usage: Rhino.exe PATH/Acute.dll"); return 2; }
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            RhinoDoc.Create(null);
            HostCommandLine.LoadAliases();
            HostCommandLine.LoadPlugIn(System.IO.Path.GetFullPath(args[0]));
            HostCommandLine.Tick();
            while (!HostCommandLine.ExitRequested)
            {
                Console.Out.Write("Command: ");
                var line = Console.In.ReadLine();
                if (line == null) break;
                Console.Out.WriteLine(line);
                HostCommandLine.ExecuteLine(line);
            }
            RhinoApp.RaiseClosing();
            HostCommandLine.Shutdown();
            HostCommandLine.SaveAliases();
            return 0;
        }
    }
}
