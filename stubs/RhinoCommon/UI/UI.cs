/*
 * Stand-in for the host API's UI services (Rhino.UI, Rhino.ApplicationSettings, Rhino.Runtime
 * host queries): messages print to the command line, panels are registered and opened by type
 * (their controls made on the virtual display), toolbar files are read as files, command aliases
 * live in memory, colours are the light theme.
 * Dialogs that ask (layer, colour, file name) print their title and read the answer from the
 * command line (Rhino.Runtime.HostCommandLine): Enter keeps the default, "!" cancels. The host
 * has no main window, so RhinoEtoApp.MainWindow is null (Eto dialogs show without an owner).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Rhino.UI
{
    public enum ShowMessageButton { OK = 0, OKCancel = 1, AbortRetryIgnore = 2, YesNoCancel = 3, YesNo = 4, RetryCancel = 5 }
    public enum ShowMessageIcon { None = 0, Error = 16, Hand = 16, Stop = 16, Question = 32, Exclamation = 48, Warning = 48, Information = 64, Asterisk = 64 }
    public enum ShowMessageResult { None = 0, OK = 1, Cancel = 2, Abort = 3, Retry = 4, Ignore = 5, Yes = 6, No = 7 }
    public enum ShowPanelReason { Show = 0, ShowOnDeactivate = 1, Hide = 2, HideOnDeactivate = 3 }

    /// <summary>An English option text with its local text; the command line shows the English one.</summary>
    public class LocalizeStringPair
    {
        public LocalizeStringPair(string english, string local) { English = english; Local = local; }
        public string English { get; }
        public string Local { get; }
    }

    public static class Dialogs
    {
        /// <summary>Prints the message; a question reads its answer (the button's name) from the command line, Enter for the first.</summary>
        public static ShowMessageResult ShowMessage(string message, string title) => ShowMessage(message, title, ShowMessageButton.OK, ShowMessageIcon.None);
        public static ShowMessageResult ShowMessage(object parent, string message, string title, ShowMessageButton buttons, ShowMessageIcon icon) => ShowMessage(message, title, buttons, icon);
        public static ShowMessageResult ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
        {
            RhinoApp.WriteLine("[" + title + "] " + message);
            if (buttons == ShowMessageButton.OK) return ShowMessageResult.OK;
            string[] names = buttons == ShowMessageButton.OKCancel ? new[] { "OK", "Cancel" }
                : buttons == ShowMessageButton.YesNo ? new[] { "Yes", "No" }
                : buttons == ShowMessageButton.YesNoCancel ? new[] { "Yes", "No", "Cancel" }
                : buttons == ShowMessageButton.RetryCancel ? new[] { "Retry", "Cancel" } : new[] { "Abort", "Retry", "Ignore" };
            RhinoApp.WriteLine("  (" + string.Join("/", names) + ")");
            var w = Runtime.HostCommandLine.NextWord();
            if (w == null || w == "!") return names.Contains("Cancel") ? ShowMessageResult.Cancel : ShowMessageResult.No;
            var pick = w.Length == 0 ? names[0] : names.FirstOrDefault(n => n.Equals(w, StringComparison.OrdinalIgnoreCase)) ?? names[0];
            return (ShowMessageResult)Enum.Parse(typeof(ShowMessageResult), pick);
        }
        /// <summary>Lists the layers, then reads a layer's number or full path; Enter keeps the layer given.</summary>
        public static bool ShowSelectLayerDialog(ref int layerIndex, string dialogTitle, bool showNewLayerButton, bool showSetCurrentButton, ref bool initialSetCurrentState)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return false;
            RhinoApp.WriteLine("[" + dialogTitle + "]");
            for (int i = 0; i < doc.Layers.Count; i++) if (!doc.Layers[i].IsDeleted) RhinoApp.WriteLine("  " + i + ": " + doc.Layers[i].FullPath);
            RhinoApp.WriteLine("图层 (number or full path) <" + (doc.Layers.FindIndex(layerIndex)?.FullPath ?? "") + ">");
            while (true)
            {
                var w = Runtime.HostCommandLine.NextWord();
                if (w == null || w == "!") return false;
                if (w.Length == 0) return true;
                int k = int.TryParse(w, out int n) && doc.Layers.FindIndex(n) != null ? n : doc.Layers.FindByFullPath(w, -1);
                if (k < 0) k = doc.Layers.FindName(w)?.Index ?? -1;
                if (k >= 0) { layerIndex = k; return true; }
                RhinoApp.WriteLine("No layer " + w + ".");
            }
        }
        /// <summary>Reads R,G,B from the command line; Enter keeps the colour, Escape cancels.</summary>
        public static bool ShowColorDialog(ref Color color)
        {
            RhinoApp.WriteLine("颜色 (R,G,B) <" + color.R + "," + color.G + "," + color.B + ">");
            var w = Runtime.HostCommandLine.NextWord();
            if (w == null || w == "!") return false;
            if (w.Length == 0) return true;
            var p = w.Split(',');
            if (p.Length != 3 || !int.TryParse(p[0], out int r) || !int.TryParse(p[1], out int g) || !int.TryParse(p[2], out int b)) return false;
            color = Color.FromArgb(RhinoMath.Clamp(r, 0, 255), RhinoMath.Clamp(g, 0, 255), RhinoMath.Clamp(b, 0, 255));
            return true;
        }
    }

    public static class RhinoEtoApp
    {
        /// <summary>The stand-in host has no main window.</summary>
        public static Eto.Forms.Window MainWindow => null;
    }

    /// <summary>The save dialog reads a path from the command line; Enter takes the suggested name.</summary>
    public class SaveFileDialog
    {
        public string Title { get; set; } = "";
        public string Filter { get; set; } = "";
        public string DefaultExt { get; set; } = "";
        public string FileName { get; set; } = "";
        public string InitialDirectory { get; set; } = "";
        public bool ShowSaveDialog()
        {
            string suggested = string.IsNullOrEmpty(FileName) ? "" : (string.IsNullOrEmpty(InitialDirectory) || Path.IsPathRooted(FileName) ? FileName : Path.Combine(InitialDirectory, FileName));
            RhinoApp.WriteLine(Title + " (" + Filter + ") <" + suggested + ">:");
            var w = Runtime.HostCommandLine.NextWord();
            if (w == null || w == "!") return false;
            string path = w.Length == 0 ? suggested : w;
            if (path.Length == 0) return false;
            if (!string.IsNullOrEmpty(DefaultExt) && !Path.HasExtension(path)) path += "." + DefaultExt.TrimStart('.');
            FileName = Path.GetFullPath(path);
            return true;
        }
    }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    /// <summary>
    /// Registered panels by type. Opening one creates its control as the host does (constructs the
    /// type and creates its window handle, on the virtual display); closing disposes it. The
    /// host's .NET has WPF, which Mono lacks: for the toolbox panel, whose fields name WPF's scroll
    /// viewer, those types are made at run time with only the members its teardown calls (its WPF
    /// code is not run).
    /// </summary>
    public static class Panels
    {
        static readonly Dictionary<Guid, Type> s_types = new Dictionary<Guid, Type>();
        static readonly Dictionary<Guid, System.Windows.Forms.Control> s_open = new Dictionary<Guid, System.Windows.Forms.Control>();
        static Panels() { AppDomain.CurrentDomain.AssemblyResolve += Wpf; }
        public static Size IconSizeInPixels => new Size(32, 32);
        public static void RegisterPanel(PlugIns.PlugIn plugin, Type panelType, string caption, Icon icon) => s_types[panelType.GUID] = panelType;
        public static bool IsPanelRegistered(Guid id) => s_types.ContainsKey(id);
        public static bool IsPanelVisible(Guid id) => s_open.ContainsKey(id);
        public static void OpenPanel(Guid id)
        {
            if (!s_types.TryGetValue(id, out var t) || s_open.ContainsKey(id)) return;
            var c = (System.Windows.Forms.Control)Activator.CreateInstance(t);
            s_open[id] = c;
            c.CreateControl();
        }
        public static void ClosePanel(Guid id)
        {
            if (s_open.TryGetValue(id, out var c)) { s_open.Remove(id); c.Dispose(); }
        }

        static System.Reflection.Assembly s_wpf;
        /// <summary>PresentationFramework: the ScrollBarVisibility enum and a ScrollViewer whose two scroll bar setters do nothing.</summary>
        static System.Reflection.Assembly Wpf(object sender, ResolveEventArgs e)
        {
            if (!e.Name.StartsWith("PresentationFramework,", StringComparison.Ordinal)) return null;
            if (s_wpf != null) return s_wpf;
            var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new System.Reflection.AssemblyName("PresentationFramework"), System.Reflection.Emit.AssemblyBuilderAccess.Run);
            var mb = ab.DefineDynamicModule("PresentationFramework");
            var vis = mb.DefineEnum("System.Windows.Controls.ScrollBarVisibility", System.Reflection.TypeAttributes.Public, typeof(int)).CreateType();
            var tb = mb.DefineType("System.Windows.Controls.ScrollViewer", System.Reflection.TypeAttributes.Public);
            foreach (var n in new[] { "set_VerticalScrollBarVisibility", "set_HorizontalScrollBarVisibility" })
                tb.DefineMethod(n, System.Reflection.MethodAttributes.Public | System.Reflection.MethodAttributes.SpecialName, null, new[] { vis })
                  .GetILGenerator().Emit(System.Reflection.Emit.OpCodes.Ret);
            tb.CreateType();
            return s_wpf = ab;
        }
    }

    public class ToolbarGroup
    {
        public ToolbarGroup(string name) { Name = name; }
        public string Name { get; }
        public bool Visible { get; set; }
    }

    /// <summary>A toolbar file read for its group names (the "name" attribute of each tool_bar_group).</summary>
    public class ToolbarFile
    {
        readonly List<ToolbarGroup> _groups = new List<ToolbarGroup>();
        internal ToolbarFile(string path)
        {
            Path = path;
            try
            {
                var x = System.Xml.Linq.XDocument.Load(path);
                foreach (var g in x.Descendants().Where(e => e.Name.LocalName == "tool_bar_group"))
                {
                    var n = g.Descendants().FirstOrDefault(e => e.Name.LocalName == "text")?.Value ?? (string)g.Attribute("name") ?? "";
                    _groups.Add(new ToolbarGroup(n.Trim()));
                }
            }
            catch { }
        }
        public string Path { get; }
        public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);
        public int GroupCount => _groups.Count;
        public ToolbarGroup GetGroup(int i) => i >= 0 && i < _groups.Count ? _groups[i] : null;
        public ToolbarGroup GetGroup(string name) => _groups.FirstOrDefault(g => g.Name == name);
        public bool Close(bool prompt) => RhinoApp.ToolbarFiles.Remove(this);
    }

    public class ToolbarFileCollection : IEnumerable<ToolbarFile>
    {
        readonly List<ToolbarFile> _files = new List<ToolbarFile>();
        public int Count => _files.Count;
        public ToolbarFile FindByPath(string path) => _files.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
        public ToolbarFile Open(string path)
        {
            if (!File.Exists(path)) return null;
            var f = FindByPath(path) ?? new ToolbarFile(path);
            if (!_files.Contains(f)) _files.Add(f);
            return f;
        }
        internal bool Remove(ToolbarFile f) => _files.Remove(f);
        public IEnumerator<ToolbarFile> GetEnumerator() => _files.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.ApplicationSettings
{
    public enum PaintColor { NormalStart = 0, NormalEnd = 1, NormalBorder = 2, HotStart = 3, HotEnd = 4, HotBorder = 5, PressedStart = 6, PressedEnd = 7, PressedBorder = 8, TextEnabled = 9, TextDisabled = 10, MouseOverControlStart = 11, MouseOverControlEnd = 12, MouseOverControlBorder = 13, ActiveCaption = 14, InactiveCaption = 15, PanelBackground = 16, ActiveViewportTitle = 17, InactiveViewportTitle = 18 }

    public static class AppearanceSettings
    {
        /// <summary>The light theme's colours.</summary>
        public static Color GetPaintColor(PaintColor which) => GetPaintColor(which, false);
        public static Color GetPaintColor(PaintColor which, bool compute)
        {
            switch (which)
            {
                case PaintColor.TextEnabled: return Color.FromArgb(0, 0, 0);
                case PaintColor.TextDisabled: return Color.FromArgb(141, 141, 141);
                case PaintColor.ActiveViewportTitle: return Color.FromArgb(60, 60, 60);
                default: return Color.FromArgb(240, 240, 240);
            }
        }
    }

    /// <summary>The host's command aliases (name → macro), kept in memory.</summary>
    public static class CommandAliasList
    {
        static readonly Dictionary<string, string> s_aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static int Count => s_aliases.Count;
        public static string[] GetNames() => s_aliases.Keys.ToArray();
        public static string GetMacro(string alias) => s_aliases.TryGetValue(alias ?? "", out var m) ? m : null;
        public static bool Add(string alias, string macro)
        {
            if (string.IsNullOrWhiteSpace(alias) || s_aliases.ContainsKey(alias)) return false;
            s_aliases[alias] = macro ?? ""; return true;
        }
        public static bool SetMacro(string alias, string macro)
        {
            if (!s_aliases.ContainsKey(alias ?? "")) return false;
            s_aliases[alias] = macro ?? ""; return true;
        }
        public static bool Delete(string alias) => s_aliases.Remove(alias ?? "");
        public static void Clear() => s_aliases.Clear();
        public static Dictionary<string, string> ToDictionary() => new Dictionary<string, string>(s_aliases, StringComparer.OrdinalIgnoreCase);
    }
}

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        public static bool RunningInDarkMode => false;
    }
}

namespace Rhino.UI.Controls
{
    /// <summary>Holds the namespace that plug-in files import; no control of it is called.</summary>
    internal static class NamespaceHolder { }
}
