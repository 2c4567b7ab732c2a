/*
 * Stand-in for the Eto.Forms platform that the host provides to plug-ins (its Eto.Wpf platform and
 * application): a headless platform with handlers for the controls the plug-in's dialogs use only
 * (Application, Dialog, Panel (DynamicLayout, StackLayout), TableLayout, Scrollable, Label, TextBox,
 * Button, CheckBox, DropDown, GridView with GridColumn and TextBoxCell, Drawable, Font, MessageBox,
 * Clipboard). Each handler is one property store behind the handler interface (a remoting proxy):
 * what the widget sets it keeps and hands back, and the members below do the control's work.
 * Controls fire their events as for a user (TextChanged, CheckedChanged, SelectedIndexChanged,
 * SelectionChanged, Click, Shown); a Drawable draws nothing; the clipboard keeps its text in memory.
 * A modal dialog prints its title, labels, numbered inputs with their values and its buttons, then
 * reads the command line (Rhino.Runtime.HostCommandLine): "N=text" sets the N-th input (a text
 * box's text, a check box's on/off, a drop-down's item by index or text, a grid's selected rows by
 * index, comma-separated), a button's text clicks it, Enter clicks the default button, "!" the abort
 * button. A message box prints and answers as Rhino.UI.Dialogs.ShowMessage does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Text.RegularExpressions;
using Eto.Forms;

namespace Rhino.UI
{
    static class EtoHeadless
    {
        class HeadlessPlatform : Eto.Platform
        {
            public override string ID => "Headless";
            public override bool IsDesktop => true;
        }

        /// <summary>Makes the platform and the application once, as the host does at its start.</summary>
        internal static void Start()
        {
            if (Eto.Platform.Instance != null) return;
            var p = new HeadlessPlatform();
            foreach (var t in new[] { typeof(Application.IHandler), typeof(Dialog.IHandler), typeof(Panel.IHandler),
                typeof(TableLayout.IHandler), typeof(Scrollable.IHandler), typeof(Label.IHandler), typeof(TextBox.IHandler),
                typeof(Button.IHandler), typeof(CheckBox.IHandler), typeof(DropDown.IHandler), typeof(GridView.IHandler),
                typeof(GridColumn.IHandler), typeof(TextBoxCell.IHandler), typeof(Drawable.IHandler), typeof(Eto.Drawing.Font.IHandler),
                typeof(MessageBox.IHandler), typeof(Clipboard.IHandler) })
                p.Add(t, () => new Handler(t).GetTransparentProxy());
            Eto.Platform.Initialize(p);
            new Application(p);
        }

        /// <summary>Text on the clipboard, shared by every Clipboard as the system's is.</summary>
        static string s_clipboard;

        /// <summary>Raises the widget's event through its On... method; a handler's exception reaches the caller as it is.</summary>
        static void Raise(object widget, string name)
        {
            try
            {
                widget.GetType().GetMethod("On" + name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(EventArgs) }, null)
                    ?.Invoke(widget, new object[] { EventArgs.Empty });
            }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        class Handler : RealProxy, System.Runtime.Remoting.IRemotingTypeInfo
        {
            readonly Type _type;
            readonly Dictionary<string, object> _p = new Dictionary<string, object>();
            bool _closed;

            public Handler(Type t) : base(t) { _type = t; }
            public string TypeName { get => _type.FullName; set { } }
            public bool CanCastTo(Type t, object o) => t.IsAssignableFrom(_type);

            object Widget => _p.TryGetValue("Widget", out var w) ? w : null;
            object Get(string name, Type type)
            {
                if (_p.TryGetValue(name, out var v)) return v;
                switch (name)
                {
                    case "Enabled": case "Visible": case "RecurseToChildren": return true;
                    case "SelectedIndex": return -1;
                    case "Text": return type == typeof(string) && Widget is TextBox ? "" : null;
                    case "SelectedRows": return new int[0];
                    case "VisualControls": return (Widget as Container)?.Controls ?? Enumerable.Empty<Control>();
                }
                // A property that was never set reads as its type's default here (false, 0 or
                // null), apart from the few names above; a real platform handler reports the
                // native control's state instead.
                return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
            }
            void Set(string name, object value, Type type)
            {
                var old = Get(name, type);
                bool changed = old is IEnumerable<int> x && value is IEnumerable<int> y ? !x.SequenceEqual(y) : !Equals(old, value);
                _p[name] = value;
                if (!changed || Widget == null) return;
                if (name == "Text" && Widget is TextControl) Raise(Widget, "TextChanged");
                else if (name == "Checked") Raise(Widget, "CheckedChanged");
                else if (name == "SelectedIndex") Raise(Widget, "SelectedIndexChanged");
                else if (name == "SelectedRows") Raise(Widget, "SelectionChanged");
                else if (name == "DataStore" && Widget is GridView) Set("SelectedRows", new int[0], typeof(int[]));
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var m = (MethodInfo)call.MethodBase;
                try { return new ReturnMessage(Call(m, call.Args), null, 0, call.LogicalCallContext, call); }
                catch (Exception e) { return new ReturnMessage(e, call); }
            }

            object Call(MethodInfo m, object[] a)
            {
                string name = m.Name; var ret = m.ReturnType;
                switch (name)
                {
                    case "ShowModal": ShowModal(); return null;
                    // Close only sets a flag here, and the command-line loop in ShowModal sees it
                    // once the current click handler returns, then raises Closed.
                    case "Close": _closed = true; return null;
                    case "ShowDialog": return ShowMessage();
                    case "get_SelectedItems":
                        var data = (Get("DataStore", ret) as IEnumerable<object>)?.ToList() ?? new List<object>();
                        return ((IEnumerable<int>)Get("SelectedRows", typeof(int[]))).Where(i => i < data.Count).Select(i => data[i]).ToList();
                    case "get_Text" when Widget is Clipboard: return s_clipboard;
                    case "set_Text" when Widget is Clipboard: s_clipboard = (string)a[0]; return null;
                }
                if (name.StartsWith("get_", StringComparison.Ordinal) && a.Length == 0) return Get(name.Substring(4), ret);
                if (name.StartsWith("set_", StringComparison.Ordinal) && a.Length == 1) { Set(name.Substring(4), a[0], m.GetParameters()[0].ParameterType); return null; }
                // Any other handler method (focus, scrolling, sizing and the like) does nothing
                // here and returns its return type's default, where a real platform acts on the
                // native control.
                return ret.IsValueType && ret != typeof(void) ? Activator.CreateInstance(ret) : null;
            }

            DialogResult ShowMessage()
            {
                var b = (MessageBoxButtons)Get("Buttons", typeof(MessageBoxButtons));
                var t = (MessageBoxType)Get("Type", typeof(MessageBoxType));
                var r = Dialogs.ShowMessage((string)Get("Text", typeof(string)) ?? "", (string)Get("Caption", typeof(string)) ?? "",
                    b == MessageBoxButtons.OKCancel ? ShowMessageButton.OKCancel : b == MessageBoxButtons.YesNo ? ShowMessageButton.YesNo
                        : b == MessageBoxButtons.YesNoCancel ? ShowMessageButton.YesNoCancel : ShowMessageButton.OK,
                    t == MessageBoxType.Error ? ShowMessageIcon.Error : t == MessageBoxType.Question ? ShowMessageIcon.Question
                        : t == MessageBoxType.Warning ? ShowMessageIcon.Warning : ShowMessageIcon.Information);
                return r == ShowMessageResult.OK ? DialogResult.Ok : r == ShowMessageResult.Yes ? DialogResult.Yes
                    : r == ShowMessageResult.No ? DialogResult.No : DialogResult.Cancel;
            }

            // ---- the modal dialog on the command line ----

            void ShowModal()
            {
                var dlg = (Dialog)Widget;
                _closed = false;
                Raise(dlg, "Shown");
                while (!_closed)
                {
                    var inputs = new List<Control>();
                    var buttons = new List<Button>();
                    RhinoApp.WriteLine(Print(dlg, inputs, buttons));
                    var w = Runtime.HostCommandLine.NextWord();
                    if (w == null || w == "!")
                    {
                        if (dlg.AbortButton != null) Raise(dlg.AbortButton, "Click");
                        // With the input used up (null), the dialog closes even when its abort
                        // button's handler left it open, so the run never waits; a real modal
                        // dialog waits for the user.
                        if (w == null || dlg.AbortButton == null) _closed = true;
                        continue;
                    }
                    var m = Regex.Match(w, @"^(\d+)=(.*)$", RegexOptions.Singleline);
                    if (m.Success)
                    {
                        int n = int.Parse(m.Groups[1].Value);
                        if (n < 1 || n > inputs.Count || !inputs[n - 1].Enabled) RhinoApp.WriteLine("No input " + n + ".");
                        else if (!SetInput(inputs[n - 1], m.Groups[2].Value.Trim())) RhinoApp.WriteLine("Input " + n + " does not take \"" + m.Groups[2].Value + "\".");
                        continue;
                    }
                    var b = w.Length == 0 ? dlg.DefaultButton : buttons.FirstOrDefault(x => string.Equals(x.Text, w, StringComparison.OrdinalIgnoreCase));
                    if (b == null || !buttons.Contains(b)) RhinoApp.WriteLine(w.Length == 0 ? "No default button." : "No button " + w + ".");
                    else if (!b.Enabled) RhinoApp.WriteLine("Button " + b.Text + " is disabled.");
                    else Raise(b, "Click");
                }
                Raise(dlg, "Closed");
            }

            static string ItemText(ListControl l, object o) => l.ItemTextBinding?.GetValue(o) ?? (o as IListItem)?.Text ?? o?.ToString() ?? "";

            static bool SetInput(Control c, string v)
            {
                switch (c)
                {
                    case TextBox t: t.Text = v; return true;
                    case CheckBox k:
                        bool on = Regex.IsMatch(v, "^(1|on|yes|true|y)$", RegexOptions.IgnoreCase);
                        if (!on && !Regex.IsMatch(v, "^(0|off|no|false|n)$", RegexOptions.IgnoreCase)) return false;
                        k.Checked = on; return true;
                    case DropDown d:
                        var items = d.DataStore?.ToList() ?? new List<object>();
                        int i = int.TryParse(v, out int n) ? n : items.FindIndex(o => ItemText(d, o) == v);
                        if (i < 0 || i >= items.Count) return false;
                        d.SelectedIndex = i; return true;
                    case GridView g:
                        int count = g.DataStore?.Count() ?? 0;
                        var rows = new List<int>();
                        foreach (var s in v.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                            if (int.TryParse(s, out int r) && r >= 0 && r < count) rows.Add(r); else return false;
                        if (rows.Count > 1 && !g.AllowMultipleSelection) return false;
                        g.SelectedRows = rows; return true;
                }
                return false;
            }

            /// <summary>The dialog as text: a line per layout row, inputs as [N] with their values, buttons as &lt;text&gt;.</summary>
            static string Print(Dialog dlg, List<Control> inputs, List<Button> buttons)
            {
                var sb = new StringBuilder("[" + dlg.Title + "]");
                var line = new List<string>();
                void Flush() { if (line.Count > 0) sb.Append("\n  " + string.Join(" ", line)); line.Clear(); }
                void Walk(Control c)
                {
                    if (c == null || !c.Visible) return;
                    string off = c.Enabled ? "" : " (disabled)";
                    switch (c)
                    {
                        case TableLayout t:
                            // A table of one filled row (a horizontal stack, a wrapped item) stays on its parent's line.
                            bool rows = t.Rows.Count(x => x.Cells.Any(y => y?.Control != null)) > 1;
                            foreach (var row in t.Rows) { foreach (var cell in row.Cells) Walk(cell?.Control); if (rows) Flush(); }
                            return;
                        case Container k: foreach (var x in k.VisualControls) Walk(x); return;
                        case Label l: if (!string.IsNullOrEmpty(l.Text)) line.Add(l.Text); return;
                        case Button b:
                            buttons.Add(b);
                            line.Add("<" + b.Text + ">" + (b == dlg.DefaultButton ? "(Enter)" : b == dlg.AbortButton ? "(!)" : "") + off);
                            return;
                        case TextBox t: inputs.Add(t); line.Add("[" + inputs.Count + "] \"" + t.Text + "\"" + off); return;
                        case CheckBox k: inputs.Add(k); line.Add("[" + inputs.Count + "] " + (k.Checked == true ? "on" : "off") + " " + k.Text + off); return;
                        case DropDown d:
                            inputs.Add(d);
                            var items = d.DataStore?.ToList() ?? new List<object>();
                            line.Add("[" + inputs.Count + "] " + (d.SelectedIndex >= 0 && d.SelectedIndex < items.Count ? ItemText(d, items[d.SelectedIndex]) : "")
                                + " (" + string.Join(" | ", items.Select((o, i) => i + ": " + ItemText(d, o))) + ")" + off);
                            return;
                        case GridView g:
                            Flush();
                            inputs.Add(g);
                            var cols = g.Columns.Where(x => x.Visible).ToList();
                            var sel = g.SelectedRows.ToList();
                            sb.Append("\n  [" + inputs.Count + "] rows (selected: " + string.Join(",", sel) + ")" + off + "\n      " + string.Join(" | ", cols.Select(x => x.HeaderText)));
                            int r = 0;
                            foreach (var item in g.DataStore ?? Enumerable.Empty<object>())
                                sb.Append("\n    " + (sel.Contains(r) ? "*" : " ") + (r++) + ": " + string.Join(" | ", cols.Select(x => (x.DataCell as TextBoxCell)?.Binding?.GetValue(item) ?? "")));
                            return;
                    }
                }
                Walk(dlg.Content);
                Flush();
                return sb.ToString();
            }
        }
    }
}
