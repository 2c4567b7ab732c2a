/*
 * Stand-in for the host's application object (RhinoCommon's Rhino.RhinoApp and friends): the
 * command line is standard input/output, RunScript runs commands through the stand-in's command
 * line (Rhino.Runtime.HostCommandLine), Idle is raised by the host after each command.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Rhino
{
    public enum UnitSystem { None = 0, Millimeters = 2, Centimeters = 3, Meters = 4, Inches = 8, Feet = 9 }

    public static class RhinoMath
    {
        public const double ZeroTolerance = 2.3283064365386963e-10;
        public const double UnsetValue = -1.23432101234321e+308;
        public const double SqrtEpsilon = 1.490116119385000000e-8;
        public static double ToRadians(double d) => d * Math.PI / 180.0;
        public static double ToDegrees(double r) => r * 180.0 / Math.PI;
        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
        public static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
        /// <summary>How many units of 'to' make one unit of 'from'.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => MetersPer(from) / MetersPer(to);
        static double MetersPer(UnitSystem u) => u == UnitSystem.Millimeters ? 0.001 : u == UnitSystem.Centimeters ? 0.01 : u == UnitSystem.Inches ? 0.0254 : u == UnitSystem.Feet ? 0.3048 : 1.0;
    }

    public static class RhinoApp
    {
        public static event EventHandler Idle;
        public static event EventHandler Closing;
        public static int ExeVersion => 8;
        public static Version Version => new Version(8, 0, 0, 0);
        public static string Name => "Rhinoceros";
        public static UI.ToolbarFileCollection ToolbarFiles { get; } = new UI.ToolbarFileCollection();

        public static void WriteLine(string s) { Console.Out.WriteLine(s); Console.Out.Flush(); }
        public static void WriteLine(string format, params object[] args) => WriteLine(string.Format(format, args));
        public static void WriteLine() => WriteLine("");
        public static void Write(string s) { Console.Out.Write(s); Console.Out.Flush(); }
        public static void Write(string format, params object[] args) => Write(string.Format(format, args));
        /// <summary>The command line shows the prompt: the stand-in prints it.</summary>
        public static void SetCommandPrompt(string prompt) => WriteLine(prompt);
        public static IntPtr MainWindowHandle() => IntPtr.Zero;
        public static void Wait() { }

        /// <summary>Runs the script through the stand-in's command line; false when a command is unknown or fails.</summary>
        public static bool RunScript(string script, bool echo) => Runtime.HostCommandLine.RunScript(script, echo);
        public static bool RunScript(uint documentSerialNumber, string script, bool echo) => RunScript(script, echo);

        /// <summary>The host raises Idle; handlers that throw are reported, not propagated.</summary>
        public static void RaiseIdle()
        {
            var h = Idle;
            if (h == null) return;
            foreach (EventHandler d in h.GetInvocationList())
            {
                try { d(null, EventArgs.Empty); }
                catch (Exception ex) { WriteLine("Idle: " + ex.Message); }
            }
        }

        public static bool HasIdleHandlers => Idle != null;
        public static void RaiseClosing() => Closing?.Invoke(null, EventArgs.Empty);
    }
}
