/*
 * Stand-in for the host API's commands and plug-ins (Rhino.Commands, Rhino.PlugIns): a command
 * has a name and an Id from its Guid attribute; the stand-in's command line
 * (Rhino.Runtime.HostCommandLine) registers and runs them, and loads plug-ins.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4, CancelModelessDialog = 5, ExitRhino = 0x0FFFFFFF }
    public enum RunMode { Interactive = 0, Scripted = 1 }
    [Flags] public enum Style { None = 0, Hidden = 1, ScriptRunner = 2, Transparent = 4, DoNotRepeat = 8, NotUndoable = 16 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles) { Styles = styles; }
        public Style Styles { get; }
    }

    public abstract class Command
    {
        static int s_depth;
        public abstract string EnglishName { get; }
        public virtual string LocalName => EnglishName;
        public Guid Id => GetType().GUID;
        public PlugIns.PlugIn PlugIn { get; internal set; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        /// <summary>True while any command runs.</summary>
        public static bool InCommand() => s_depth > 0;
        public static string LastCommandName { get; private set; }
        internal Result Run(RhinoDoc doc, RunMode mode)
        {
            s_depth++;
            LastCommandName = EnglishName;
            try { return RunCommand(doc, mode); }
            finally { s_depth--; }
        }
    }
}

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2, WhenNeededIgnoreDockingBars = 6, WhenNeededOrOptionsDialog = 10, WhenNeededOrTabbedDockBar = 18 }
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }

    public abstract class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        /// <summary>The plug-in's Id is its assembly's Guid attribute; all zero without one.</summary>
        public Guid Id
        {
            get
            {
                var a = GetType().Assembly.GetCustomAttribute<GuidAttribute>();
                return a == null ? Guid.Empty : new Guid(a.Value);
            }
        }
        public string Name => GetType().Assembly.GetName().Name;
        public string Version => GetType().Assembly.GetName().Version.ToString();
        public string Assembly => GetType().Assembly.Location;
        /// <summary>
        /// The settings live only in memory and this stub has no setter, so GetString always gives
        /// its default; RhinoCommon keeps plug-in settings between sessions.
        /// </summary>
        public Rhino.PersistentSettings Settings { get; } = new Rhino.PersistentSettings();
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }
        internal LoadReturnCode Load(ref string error) => OnLoad(ref error);
        internal void Shutdown() => OnShutdown();
        /// <summary>The stand-in host keeps no load-protection records.</summary>
        public static bool GetLoadProtection(Guid pluginId, out bool loadSilently) { loadSilently = false; return false; }
        public static PlugIn Find(Guid id) => Runtime.HostCommandLine.PlugIns.Find(p => p.Id == id);
    }
}

namespace Rhino
{
    public class PersistentSettings
    {
        readonly System.Collections.Generic.Dictionary<string, string> _v = new System.Collections.Generic.Dictionary<string, string>();
        public string GetString(string key, string def) => _v.TryGetValue(key, out var s) ? s : def;
    }
}
