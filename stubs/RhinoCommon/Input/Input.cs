/*
 * Stand-in for the host API's command-line input (Rhino.Input, Rhino.Input.Custom). Every prompt
 * prints its text and reads the next word of the stand-in's command line
 * (Rhino.Runtime.HostCommandLine): Enter (empty word) is the default, "!" is Escape, an option's
 * name picks it, Name=value sets a number/toggle/list option. GetObject takes object numbers as
 * _List shows them (comma-separated), "all", or Enter for the selected objects. A typed point is
 * where the mouse goes: GetPoint raises MouseMove (at the point's pixel in the active viewport)
 * and DynamicDraw for it before it returns. A getter with a wait duration takes only a word
 * already on the command line; with none pending it times out without reading a new line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Color = 5, Undo = 6, Miss = 7, Point = 8, Point2d = 9, Line2d = 10, Rectangle2d = 11, Object = 12, String = 13, CustomMessage = 14, Timeout = 15, Circle = 16, Plane = 17, Cylinder = 18, Sphere = 19, Angle = 20, Distance = 21, Direction = 22, Frame = 23, User1 = 0xFFFFFFF }

    public static class RhinoGet
    {
        static Commands.Result ToResult(GetResult r) => r == GetResult.Cancel ? Commands.Result.Cancel : r == GetResult.Nothing ? Commands.Result.Nothing : Commands.Result.Success;
        public static Commands.Result GetString(string prompt, bool acceptNothing, ref string value)
        {
            var g = new Custom.GetString(); g.SetCommandPrompt(prompt); g.SetDefaultString(value); g.AcceptNothing(acceptNothing);
            var r = g.Get();
            if (r == GetResult.String) value = g.StringResult();
            return ToResult(r);
        }
        public static Commands.Result GetNumber(string prompt, bool acceptNothing, ref double value) => GetNumber(prompt, acceptNothing, ref value, double.MinValue, double.MaxValue);
        public static Commands.Result GetNumber(string prompt, bool acceptNothing, ref double value, double lower, double upper)
        {
            var g = new Custom.GetNumber(); g.SetCommandPrompt(prompt); g.SetDefaultNumber(value); g.AcceptNothing(acceptNothing);
            if (lower > double.MinValue) g.SetLowerLimit(lower, false);
            if (upper < double.MaxValue) g.SetUpperLimit(upper, false);
            var r = g.Get();
            if (r == GetResult.Number) value = g.Number();
            return ToResult(r);
        }
        public static Commands.Result GetInteger(string prompt, bool acceptNothing, ref int value) => GetInteger(prompt, acceptNothing, ref value, int.MinValue, int.MaxValue);
        public static Commands.Result GetInteger(string prompt, bool acceptNothing, ref int value, int lower, int upper)
        {
            var g = new Custom.GetInteger(); g.SetCommandPrompt(prompt); g.SetDefaultInteger(value); g.AcceptNothing(acceptNothing);
            if (lower > int.MinValue) g.SetLowerLimit(lower, false);
            if (upper < int.MaxValue) g.SetUpperLimit(upper, false);
            var r = g.Get();
            if (r == GetResult.Number) value = g.Number();
            return ToResult(r);
        }
        public static Commands.Result GetPoint(string prompt, bool acceptNothing, out Point3d point)
        {
            var g = new Custom.GetPoint(); g.SetCommandPrompt(prompt); g.AcceptNothing(acceptNothing);
            var r = g.Get(); point = r == GetResult.Point ? g.Point() : Point3d.Unset;
            return ToResult(r);
        }
        public static Commands.Result GetOneObject(string prompt, bool acceptNothing, ObjectType filter, out ObjRef rhObject)
        {
            var g = new Custom.GetObject(); g.SetCommandPrompt(prompt); g.GeometryFilter = filter; g.AcceptNothing(acceptNothing);
            var r = g.Get(); rhObject = r == GetResult.Object ? g.Object(0) : null;
            return ToResult(r);
        }
        public static Commands.Result GetMultipleObjects(string prompt, bool acceptNothing, ObjectType filter, out ObjRef[] rhObjects)
        {
            var g = new Custom.GetObject(); g.SetCommandPrompt(prompt); g.GeometryFilter = filter; g.AcceptNothing(acceptNothing);
            var r = g.GetMultiple(1, 0); rhObjects = r == GetResult.Object ? g.Objects() : null;
            return ToResult(r);
        }
    }
}

namespace Rhino.Input.Custom
{
    public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    /// <summary>Attributes an object must have once it passes the type filter; none set passes all.</summary>
    [Flags] public enum GeometryAttributeFilter { ClosedCurve = 4, OpenCurve = 8 }

    public class CommandLineOption
    {
        internal CommandLineOption(int index, string name) { Index = index; EnglishName = name; }
        public int Index { get; }
        public string EnglishName { get; }
        /// <summary>
        /// The localized name here is always the English name, while RhinoCommon gives the option's
        /// name in the current language.
        /// </summary>
        public string LocalName => EnglishName;
        internal OptionToggle Toggle; internal OptionDouble Double; internal OptionInteger Integer;
        internal string[] ListValues; internal int ListIndex = -1;
        public int CurrentListOptionIndex => ListIndex;
    }

    public class OptionToggle
    {
        public OptionToggle(bool initial, string offValue, string onValue) { CurrentValue = initial; OffValue = offValue; OnValue = onValue; }
        public OptionToggle(bool initial, UI.LocalizeStringPair offValue, UI.LocalizeStringPair onValue) : this(initial, offValue.English, onValue.English) { }
        public bool CurrentValue { get; set; }
        internal string OffValue, OnValue;
    }
    public class OptionDouble
    {
        public OptionDouble(double initial) { CurrentValue = initial; }
        public OptionDouble(double initial, double lower, double upper) { CurrentValue = initial; Lower = lower; Upper = upper; }
        /// <summary>
        /// When setLowerLimit is false this stub sets no limit at all, while RhinoCommon then takes
        /// limit as the upper bound.
        /// </summary>
        public OptionDouble(double initial, bool setLowerLimit, double limit) { CurrentValue = initial; if (setLowerLimit) Lower = limit; }
        public double CurrentValue { get; set; }
        internal double Lower = double.MinValue, Upper = double.MaxValue;
    }
    public class OptionInteger
    {
        public OptionInteger(int initial) { CurrentValue = initial; }
        public OptionInteger(int initial, int lower, int upper) { CurrentValue = initial; Lower = lower; Upper = upper; }
        /// <summary>
        /// When setLowerLimit is false this stub sets no limit at all, while RhinoCommon then takes
        /// limit as the upper bound.
        /// </summary>
        public OptionInteger(int initial, bool setLowerLimit, int limit) { CurrentValue = initial; if (setLowerLimit) Lower = limit; }
        public int CurrentValue { get; set; }
        internal int Lower = int.MinValue, Upper = int.MaxValue;
    }

    public class GetPointDrawEventArgs : EventArgs
    {
        internal GetPointDrawEventArgs(Point3d p) { CurrentPoint = p; }
        public Point3d CurrentPoint { get; }
        public Display.DisplayPipeline Display { get; } = new Display.DisplayPipeline();
        public Display.RhinoViewport Viewport { get; } = RhinoDoc.ActiveDoc?.Views.ActiveView?.MainViewport;
    }
    public class GetPointMouseEventArgs : EventArgs
    {
        internal GetPointMouseEventArgs(Point3d p, Display.RhinoViewport vp)
        {
            Point = p; Viewport = vp;
            if (vp != null) { var c = vp.WorldToClient(p); WindowPoint = new System.Drawing.Point((int)Math.Round(c.X), (int)Math.Round(c.Y)); }
        }
        public Point3d Point { get; }
        public Display.RhinoViewport Viewport { get; }
        public System.Drawing.Point WindowPoint { get; }
    }

    /// <summary>Shared prompt, options and answer parsing of every getter.</summary>
    public abstract class GetBaseClass : IDisposable
    {
        protected string Prompt = "";
        protected string DefaultText;
        protected bool AcceptNothingFlag, AcceptStringFlag;
        readonly List<CommandLineOption> _options = new List<CommandLineOption>();
        CommandLineOption _option;
        protected double NumberValue; protected string StringValue; protected Point3d PointValue = Point3d.Unset;
        /// <summary>
        /// Dispose does nothing in this stub, while RhinoCommon's getters release their native
        /// getter here.
        /// </summary>
        public void Dispose() { }
        public void SetCommandPrompt(string prompt) { Prompt = prompt ?? ""; }
        public void AcceptNothing(bool enable) { AcceptNothingFlag = enable; }
        public void AcceptString(bool enable) { AcceptStringFlag = enable; }
        public object Tag { get; set; }
        public void ClearCommandOptions() => _options.Clear();
        public int OptionIndex() => _option?.Index ?? -1;
        public CommandLineOption Option() => _option;
        public GetResult Result() => LastResult;
        protected GetResult LastResult;
        public double Number() => NumberValue;
        public string StringResult() => StringValue;
        public Point3d Point() => PointValue;
        public Commands.Result CommandResult() => LastResult == GetResult.Cancel ? Commands.Result.Cancel : LastResult == GetResult.Nothing ? Commands.Result.Nothing : Commands.Result.Success;

        static string OptName(string n) => new string((n ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        CommandLineOption NewOption(string name) { var o = new CommandLineOption(_options.Count + 1, OptName(name)); _options.Add(o); return o; }
        public int AddOption(string englishOption) => NewOption(englishOption).Index;
        public int AddOption(UI.LocalizeStringPair optionName) => AddOption(optionName.English);
        /// <summary>
        /// The value text is dropped, so the prompt shows only the option's name, while RhinoCommon
        /// shows the value after the name on the command line.
        /// </summary>
        public int AddOption(string englishOption, string englishValue) => NewOption(englishOption).Index;
        /// <summary>
        /// hiddenOnCommandLine is ignored and the option is still listed in the prompt, while
        /// RhinoCommon leaves a hidden option off the command line.
        /// </summary>
        public int AddOption(string englishOption, string englishValue, bool hiddenOnCommandLine) => NewOption(englishOption).Index;
        public int AddOptionToggle(string englishName, ref OptionToggle toggle) { var o = NewOption(englishName); o.Toggle = toggle; return o.Index; }
        public int AddOptionDouble(string englishName, ref OptionDouble d) { var o = NewOption(englishName); o.Double = d; return o.Index; }
        /// <summary>
        /// The prompt argument is ignored in this stub, while RhinoCommon shows it when the option
        /// is picked and its value is asked for.
        /// </summary>
        public int AddOptionDouble(string englishName, ref OptionDouble d, string prompt) => AddOptionDouble(englishName, ref d);
        public int AddOptionDouble(UI.LocalizeStringPair optionName, ref OptionDouble d) => AddOptionDouble(optionName.English, ref d);
        public int AddOptionToggle(UI.LocalizeStringPair optionName, ref OptionToggle toggle) => AddOptionToggle(optionName.English, ref toggle);
        public int AddOptionInteger(string englishName, ref OptionInteger i) { var o = NewOption(englishName); o.Integer = i; return o.Index; }
        /// <summary>
        /// The prompt argument is ignored in this stub, while RhinoCommon shows it when the option
        /// is picked and its value is asked for.
        /// </summary>
        public int AddOptionInteger(string englishName, ref OptionInteger i, string prompt) => AddOptionInteger(englishName, ref i);
        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex)
        {
            var o = NewOption(englishOptionName); o.ListValues = listValues.Select(OptName).ToArray(); o.ListIndex = listCurrentIndex; return o.Index;
        }

        public int AddOptionList(UI.LocalizeStringPair optionName, IEnumerable<UI.LocalizeStringPair> listValues, int listCurrentIndex) =>
            AddOptionList(optionName.English, listValues.Select(v => v.English), listCurrentIndex);

        string OptionsText()
        {
            if (_options.Count == 0) return "";
            return " ( " + string.Join("  ", _options.Select(o =>
                o.Toggle != null ? o.EnglishName + "=" + (o.Toggle.CurrentValue ? o.Toggle.OnValue : o.Toggle.OffValue)
                : o.Double != null ? o.EnglishName + "=" + o.Double.CurrentValue.ToString(CultureInfo.InvariantCulture)
                : o.Integer != null ? o.EnglishName + "=" + o.Integer.CurrentValue
                : o.ListValues != null ? o.EnglishName + "=" + (o.ListIndex >= 0 && o.ListIndex < o.ListValues.Length ? o.ListValues[o.ListIndex] : "")
                : o.EnglishName)) + " )";
        }

        /// <summary>Prints the prompt and reads one word; null at the end of input.</summary>
        protected string Ask()
        {
            string def = DefaultText != null ? " <" + DefaultText + ">" : "";
            RhinoApp.WriteLine(Prompt + def + OptionsText() + ":");
            return HostCommandLine.NextWord();
        }

        /// <summary>An option picked by the word (name, or Name=value); true when the word named one.</summary>
        protected bool TryOption(string word)
        {
            if (string.IsNullOrEmpty(word) || _options.Count == 0) return false;
            string name = word, value = null;
            int eq = word.IndexOf('=');
            if (eq > 0) { name = word.Substring(0, eq); value = word.Substring(eq + 1); }
            var o = _options.FirstOrDefault(x => string.Equals(x.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            if (o == null) return false;
            if (value == null && (o.Toggle != null || o.Double != null || o.Integer != null || o.ListValues != null))
            {
                RhinoApp.WriteLine(o.EnglishName + ":");
                value = HostCommandLine.NextWord() ?? "";
            }
            if (o.Toggle != null)
            {
                if (string.Equals(value, o.Toggle.OnValue, StringComparison.OrdinalIgnoreCase) || value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)) o.Toggle.CurrentValue = true;
                else if (string.Equals(value, o.Toggle.OffValue, StringComparison.OrdinalIgnoreCase) || value == "0" || string.Equals(value, "false", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "no", StringComparison.OrdinalIgnoreCase)) o.Toggle.CurrentValue = false;
                else if (value.Length == 0) o.Toggle.CurrentValue = !o.Toggle.CurrentValue;
            }
            else if (o.Double != null && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) o.Double.CurrentValue = RhinoMath.Clamp(d, o.Double.Lower, o.Double.Upper);
            else if (o.Integer != null && int.TryParse(value, out int n)) o.Integer.CurrentValue = RhinoMath.Clamp(n, o.Integer.Lower, o.Integer.Upper);
            else if (o.ListValues != null)
            {
                int k = Array.FindIndex(o.ListValues, v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
                if (k < 0 && int.TryParse(value, out int ki) && ki >= 0 && ki < o.ListValues.Length) k = ki;
                if (k >= 0) o.ListIndex = k;
            }
            _option = o;
            return true;
        }

        internal static bool ParseNumber(string w, out double v) => double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        internal static bool ParsePoint(string w, out Point3d p)
        {
            p = Point3d.Unset;
            var parts = w.Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++) if (!ParseNumber(parts[i].Trim(), out v[i])) return false;
            p = new Point3d(v[0], v[1], v[2]); return true;
        }

        /// <summary>The common answers: end of input or "!" cancel, Enter is Nothing, an option's name is Option; else null.</summary>
        protected GetResult? Common(string w)
        {
            if (w == null || w == "!") return LastResult = GetResult.Cancel;
            if (w.Length == 0) return LastResult = GetResult.Nothing;
            if (TryOption(w)) return LastResult = GetResult.Option;
            return null;
        }
    }

    public class GetString : GetBaseClass
    {
        int _waitMs;
        public void SetDefaultString(string s) { DefaultText = string.IsNullOrEmpty(s) ? null : s; }
        /// <summary>With a wait, only a word already on the command line answers; else Timeout.</summary>
        public void SetWaitDuration(int milliseconds) { _waitMs = milliseconds; }
        public GetResult Get() => GetLiteralString();
        public GetResult GetLiteralString()
        {
            if (_waitMs > 0 && !HostCommandLine.HasPendingWord) return LastResult = GetResult.Timeout;
            var w = Ask();
            var c = Common(w);
            if (c == GetResult.Nothing && !AcceptNothingFlag)
            {
                if (DefaultText != null) { StringValue = DefaultText; return LastResult = GetResult.String; }
                return LastResult = GetResult.Cancel;
            }
            if (c != null) return c.Value;
            StringValue = w; return LastResult = GetResult.String;
        }
    }

    public class GetOption : GetBaseClass
    {
        public GetResult Get()
        {
            while (true)
            {
                var w = Ask(); var c = Common(w);
                if (c != null) return c.Value;
                if (AcceptStringFlag) { StringValue = w; return LastResult = GetResult.String; }
                RhinoApp.WriteLine("Unknown option: " + w);
            }
        }
    }

    public class GetNumber : GetBaseClass
    {
        double _lo = double.MinValue, _hi = double.MaxValue; bool _hasDefault; double _def;
        public void SetDefaultNumber(double v) { _hasDefault = true; _def = v; DefaultText = v.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// strictlyGreaterThan is ignored, so the bound is always inclusive and Get rejects only
        /// values below it, while RhinoCommon with true also rejects the limit itself.
        /// </summary>
        public void SetLowerLimit(double v, bool strictlyGreaterThan) { _lo = v; }
        /// <summary>
        /// strictlyLessThan is ignored, so the bound is always inclusive and Get rejects only
        /// values above it, while RhinoCommon with true also rejects the limit itself.
        /// </summary>
        public void SetUpperLimit(double v, bool strictlyLessThan) { _hi = v; }
        public GetResult Get()
        {
            while (true)
            {
                var w = Ask(); var c = Common(w);
                if (c == GetResult.Nothing && !AcceptNothingFlag && _hasDefault) { NumberValue = _def; return LastResult = GetResult.Number; }
                if (c != null) return c.Value;
                if (ParseNumber(w, out double d))
                {
                    if (d < _lo || d > _hi) { RhinoApp.WriteLine("Number out of range."); continue; }
                    NumberValue = d; return LastResult = GetResult.Number;
                }
                if (AcceptStringFlag) { StringValue = w; return LastResult = GetResult.String; }
                RhinoApp.WriteLine("Number required.");
            }
        }
    }

    public class GetInteger : GetBaseClass
    {
        int _lo = int.MinValue, _hi = int.MaxValue; bool _hasDefault; int _def;
        public void SetDefaultInteger(int v) { _hasDefault = true; _def = v; DefaultText = v.ToString(); }
        /// <summary>
        /// strictlyGreaterThan is ignored, so the bound is always inclusive and Get rejects only
        /// values below it, while RhinoCommon with true also rejects the limit itself.
        /// </summary>
        public void SetLowerLimit(int v, bool strictlyGreaterThan) { _lo = v; }
        /// <summary>
        /// strictlyLessThan is ignored, so the bound is always inclusive and Get rejects only
        /// values above it, while RhinoCommon with true also rejects the limit itself.
        /// </summary>
        public void SetUpperLimit(int v, bool strictlyLessThan) { _hi = v; }
        public new int Number() => (int)NumberValue;
        public GetResult Get()
        {
            while (true)
            {
                var w = Ask(); var c = Common(w);
                if (c == GetResult.Nothing && !AcceptNothingFlag && _hasDefault) { NumberValue = _def; return LastResult = GetResult.Number; }
                if (c != null) return c.Value;
                if (int.TryParse(w, out int d))
                {
                    if (d < _lo || d > _hi) { RhinoApp.WriteLine("Number out of range."); continue; }
                    NumberValue = d; return LastResult = GetResult.Number;
                }
                RhinoApp.WriteLine("Integer required.");
            }
        }
    }

    public class GetPoint : GetBaseClass
    {
        protected virtual void OnDynamicDraw(GetPointDrawEventArgs e) => DynamicDraw?.Invoke(this, e);
        protected virtual void OnMouseMove(GetPointMouseEventArgs e) => MouseMove?.Invoke(this, e);
        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;
        public event EventHandler<GetPointMouseEventArgs> MouseMove;
        Point3d _base = Point3d.Unset;
        /// <summary>
        /// The point is only stored, and nothing is drawn or measured from it, while RhinoCommon
        /// shows the distance from this base point during picking when showDistance is true.
        /// </summary>
        public void SetBasePoint(Point3d p, bool showDistance) { _base = p; }
        /// <summary>
        /// The point is only stored and no line is drawn, while RhinoCommon draws a dynamic line
        /// from it to the cursor during picking.
        /// </summary>
        public void DrawLineFromPoint(Point3d p, bool showDistance) { _base = p; }
        /// <summary>
        /// Empty body: typed points are not moved onto the plane, while RhinoCommon restricts
        /// picked points to it.
        /// </summary>
        public void Constrain(Plane plane, bool allowElevator) { }
        /// <summary>
        /// Empty body: typed points are not moved onto the line, while RhinoCommon restricts picked
        /// points to it.
        /// </summary>
        public void Constrain(Line line) { }
        Curve _onCurve;
        /// <summary>Typed points are moved onto the curve, as a picked point snaps to it.</summary>
        public bool Constrain(Curve curve, bool allowPickingPointOffObject) { _onCurve = curve; return curve != null; }
        /// <summary>Typed points are taken as typed: the one answering types a point on the Brep.</summary>
        public bool Constrain(Brep brep, int wireDensity, int faceIndex, bool allowPickingPointOffObject) => brep != null;
        /// <summary>The picked point's pixel in the active viewport.</summary>
        public System.Drawing.Point Point2d()
        {
            var vp = View()?.ActiveViewport;
            if (vp == null || !PointValue.IsValid) return System.Drawing.Point.Empty;
            var c = vp.WorldToClient(PointValue);
            return new System.Drawing.Point((int)Math.Round(c.X), (int)Math.Round(c.Y));
        }
        public Display.RhinoView View() => RhinoDoc.ActiveDoc?.Views.ActiveView;
        /// <summary>
        /// This stub has no object snaps, so the call changes nothing, while RhinoCommon turns
        /// snapping on or off for this getter.
        /// </summary>
        public void PermitObjectSnap(bool permit) { }
        public GetResult Get() => Get(false);
        public GetResult Get(bool onMouseUp)
        {
            while (true)
            {
                var w = Ask(); var c = Common(w);
                if (c != null) return c.Value;
                if (ParsePoint(w, out var p))
                {
                    if (_onCurve != null && _onCurve.ClosestPoint(p, out double ct)) p = _onCurve.PointAt(ct);
                    PointValue = p;
                    OnMouseMove(new GetPointMouseEventArgs(p, View()?.ActiveViewport));
                    OnDynamicDraw(new GetPointDrawEventArgs(p));
                    return LastResult = GetResult.Point;
                }
                if (AcceptStringFlag) { StringValue = w; return LastResult = GetResult.String; }
                RhinoApp.WriteLine("Point required (x,y or x,y,z).");
            }
        }
    }

    public class GetObject : GetBaseClass
    {
        readonly List<ObjRef> _picked = new List<ObjRef>();
        GetObjectGeometryFilter _custom;
        bool _preselect = true;
        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        public GeometryAttributeFilter GeometryAttributeFilter { get; set; }
        public bool GroupSelect { get; set; }
        public bool SubObjectSelect { get; set; } = true;
        public bool DeselectAllBeforePostSelect { get; set; } = true;
        public bool AlreadySelectedObjectSelect { get; set; }
        public bool ObjectsWerePreselected { get; private set; }
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { _preselect = enable; }
        /// <summary>
        /// This has no effect in the stub, while RhinoCommon uses it to decide whether the current
        /// selection is cleared when the getter starts.
        /// </summary>
        public void EnableClearObjectsOnEntry(bool enable) { }
        /// <summary>
        /// This has no effect in the stub, where objects taken by GetMultiple stay selected, while
        /// RhinoCommon uses it to decide whether picked objects are unselected when the getter
        /// ends.
        /// </summary>
        public void EnableUnselectObjectsOnExit(bool enable) { }
        public void DisablePreSelect() { _preselect = false; }
        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) { _custom = filter; }
        public int ObjectCount => _picked.Count;
        public ObjRef Object(int i) => _picked[i];
        public ObjRef[] Objects() => _picked.ToArray();
        public virtual bool CustomGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex) => true;

        bool Accept(RhinoObject o) =>
            o != null && !o.IsDeleted && o.IsSelectable(true, false, false, false) && (PickTypes(o) & GeometryFilter) != 0 && AttributesPass(o.Geometry)
            && (_custom == null || _custom(o, o.Geometry, default)) && CustomGeometryFilter(o, o.Geometry, default);

        /// <summary>A one-face Brep is also picked as a surface, a Brep of more faces as a polysurface.</summary>
        static ObjectType PickTypes(RhinoObject o) =>
            o.Geometry is Brep b ? ObjectType.Brep | (b.Faces.Count == 1 ? ObjectType.Surface : ObjectType.PolysrfFilter) : o.ObjectType;

        bool AttributesPass(GeometryBase g)
        {
            bool closed = (GeometryAttributeFilter & GeometryAttributeFilter.ClosedCurve) != 0, open = (GeometryAttributeFilter & GeometryAttributeFilter.OpenCurve) != 0;
            if (closed == open || !(g is Curve c)) return true;
            return c.IsClosed == closed;
        }

        /// <summary>With grouping on, a picked object brings the other members of its groups.</summary>
        List<RhinoObject> Expand(IEnumerable<RhinoObject> objs, RhinoDoc doc)
        {
            var r = new List<RhinoObject>();
            foreach (var o in objs)
            {
                if (!r.Contains(o)) r.Add(o);
                if (!GroupSelect) continue;
                foreach (int g in o.Attributes.GetGroupList() ?? new int[0])
                    foreach (var m in doc.Groups.GroupMembers(g)) if (Accept(m) && !r.Contains(m)) r.Add(m);
            }
            return r;
        }

        public GetResult Get() => GetMultiple(1, 1);
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            _picked.Clear();
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return LastResult = GetResult.Cancel;
            ObjectsWerePreselected = false;
            var pre = doc.Objects.GetSelectedObjects(false, false).Where(Accept).ToList();
            if (_preselect && pre.Count >= Math.Max(1, minimumNumber))
            {
                Take(pre, maximumNumber); ObjectsWerePreselected = true;
                return LastResult = GetResult.Object;
            }
            while (true)
            {
                var w = Ask();
                if (_preselect && w != null && w.Length == 0 && pre.Count >= Math.Max(1, minimumNumber)) { Take(pre, maximumNumber); return LastResult = GetResult.Object; }
                var c = Common(w);
                if (c == GetResult.Nothing && !AcceptNothingFlag) return LastResult = GetResult.Cancel;
                if (c != null) return c.Value;
                List<RhinoObject> objs;
                if (string.Equals(w, "all", StringComparison.OrdinalIgnoreCase)) objs = doc.Objects.Where(Accept).ToList();
                else
                {
                    objs = new List<RhinoObject>();
                    bool ok = true;
                    foreach (var part in w.Split(','))
                    {
                        if (!uint.TryParse(part.Trim(), out uint n)) { ok = false; break; }
                        var o = doc.Objects.Find(n);
                        if (o != null && Accept(o)) objs.Add(o);
                    }
                    if (!ok)
                    {
                        if (AcceptStringFlag) { StringValue = w; return LastResult = GetResult.String; }
                        RhinoApp.WriteLine("Object numbers, all, or Enter.");
                        continue;
                    }
                }
                objs = Expand(objs, doc);
                if (objs.Count < Math.Max(1, minimumNumber)) { RhinoApp.WriteLine("No acceptable objects."); continue; }
                if (DeselectAllBeforePostSelect) doc.Objects.UnselectAll();
                Take(objs, maximumNumber);
                return LastResult = GetResult.Object;
            }
        }

        void Take(List<RhinoObject> objs, int max)
        {
            foreach (var o in objs)
            {
                if (max > 0 && _picked.Count >= max) break;
                _picked.Add(new ObjRef(o)); o.Select(true);
            }
        }
    }
}
