/*
 * Stand-in for the host program's command line (no RhinoCommon counterpart): loads plug-ins,
 * registers their commands, and runs lines read from standard input. A line holds a command name
 * or alias (with "_" and "-" prefixes; "-" runs it scripted) and the words that answer its prompts;
 * further prompts read further lines; inside a RunScript script "_Enter" is Enter and "_Pause" takes
 * the user's next word, and a cancelled command drops the rest of the script. Also holds the host's own commands that make input and list the document
 * (_Line, _Polyline, _Rectangle, _Circle, _Arc, _Text, _Box, _Layer, _SelAll, _SelNone, _List,
 * _Exit), those the plug-in scripts (_-Explode, _-Export, _-Dim) and _-SaveAs; and keeps the
 * command aliases in a file of the working folder from one start to the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;

namespace Rhino.Runtime
{
    public static class HostCommandLine
    {
        static readonly Dictionary<string, Command> s_commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Func<RhinoDoc, Result>> s_host = new Dictionary<string, Func<RhinoDoc, Result>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Words not yet used: the innermost script's first; stdin lines refill the bottom.</summary>
        static readonly List<Queue<string>> s_frames = new List<Queue<string>> { new Queue<string>() };
        internal static readonly List<PlugIn> PlugIns = new List<PlugIn>();
        public static bool ExitRequested { get; private set; }
        /// <summary>Idle ticks raised after each command line.</summary>
        public const int IdleTicks = 40;

        static HostCommandLine()
        {
            s_host["Line"] = HostLine; s_host["Polyline"] = HostPolyline; s_host["Rectangle"] = HostRectangle;
            s_host["Circle"] = HostCircle; s_host["Arc"] = HostArc; s_host["Text"] = HostText; s_host["Box"] = HostBox;
            s_host["Layer"] = HostLayer; s_host["SelAll"] = d => { foreach (var o in d.Objects) o.Select(true); return Result.Success; };
            s_host["SelNone"] = d => { d.Objects.UnselectAll(); return Result.Success; };
            s_host["List"] = HostList; s_host["Exit"] = d => { ExitRequested = true; return Result.Success; };
            s_host["Explode"] = HostExplode; s_host["Export"] = HostExport; s_host["Dim"] = HostDim; s_host["SaveAs"] = HostSaveAs;
        }

        /// <summary>Splits a line into words: spaces separate, double quotes group, two spaces leave an empty word (Enter).</summary>
        public static List<string> Tokenize(string line)
        {
            var r = new List<string>();
            line = (line ?? "").TrimEnd('\r', '\n', ' ', '\t');
            if (line.Length == 0) { r.Add(""); return r; }
            var sb = new StringBuilder(); bool quoted = false, any = false;
            foreach (char ch in line)
            {
                if (ch == '"') { quoted = !quoted; any = true; continue; }
                if (ch == ' ' && !quoted) { r.Add(sb.ToString()); sb.Clear(); any = false; continue; }
                sb.Append(ch); any = true;
            }
            if (any || sb.Length > 0) r.Add(sb.ToString());
            return r;
        }

        /// <summary>The next answer word: from the running script (its _Enter is Enter, its _Pause the user's word) or line, else a new line of standard input; null at its end.</summary>
        public static string NextWord()
        {
            for (int i = s_frames.Count - 1; i > 0; i--)
                if (s_frames[i].Count > 0)
                {
                    var w = s_frames[i].Dequeue();
                    return Is(w, "_Enter") ? "" : Is(w, "_Pause") ? UserWord() : w;
                }
            return UserWord();
        }
        static bool Is(string w, string name) => string.Equals(w, name, StringComparison.OrdinalIgnoreCase);
        /// <summary>The next word of the typed line, else of a new line of standard input.</summary>
        static string UserWord()
        {
            if (s_frames[0].Count > 0) return s_frames[0].Dequeue();
            var line = Console.In.ReadLine();
            if (line == null) return null;
            foreach (var w in Tokenize(line)) s_frames[0].Enqueue(w);
            return s_frames[0].Dequeue();
        }

        /// <summary>True when a word of the running script or typed line is still unused (no new line is read).</summary>
        public static bool HasPendingWord => s_frames.Any(f => f.Count > 0);

        /// <summary>Drops the unused words of the current line.</summary>
        public static void DiscardPending() { s_frames[0].Clear(); }

        public static Command FindCommand(string name) => s_commands.TryGetValue(Strip(name, out _), out var c) ? c : null;
        public static IEnumerable<Command> Commands => s_commands.Values;
        static string Strip(string name, out bool scripted)
        {
            scripted = false; int i = 0;
            while (i < name.Length && (name[i] == '_' || name[i] == '-' || name[i] == '\'')) { if (name[i] == '-') scripted = true; i++; }
            return name.Substring(i);
        }

        public static void Register(Command c) { s_commands[c.EnglishName] = c; }

        /// <summary>Loads the plug-in assembly like the host: constructs its PlugIn, runs its load, registers its public commands.</summary>
        public static PlugIn LoadPlugIn(string assemblyPath)
        {
            var asm = Assembly.LoadFrom(assemblyPath);
            var t = asm.GetTypes().FirstOrDefault(x => typeof(PlugIn).IsAssignableFrom(x) && !x.IsAbstract);
            if (t == null) throw new InvalidOperationException("no PlugIn class in " + assemblyPath);
            var p = (PlugIn)Activator.CreateInstance(t);
            PlugIns.Add(p);
            string err = "";
            var rc = p.Load(ref err);
            if (rc != LoadReturnCode.Success) RhinoApp.WriteLine("Plug-in load failed: " + err);
            foreach (var ct in asm.GetTypes().Where(x => x.IsPublic && !x.IsAbstract && typeof(Command).IsAssignableFrom(x)))
            {
                var c = (Command)Activator.CreateInstance(ct);
                c.PlugIn = p; Register(c);
            }
            return p;
        }

        public static void Shutdown() { foreach (var p in PlugIns) p.Shutdown(); }

        /// <summary>Where the host keeps the command aliases between starts: a file in the working folder.</summary>
        public const string AliasFile = "command-aliases.txt";
        /// <summary>Reads the kept aliases (one "alias TAB macro" a line), as the host does when it starts.</summary>
        public static void LoadAliases()
        {
            if (!File.Exists(AliasFile)) return;
            foreach (var l in File.ReadAllLines(AliasFile))
                if (l.IndexOf('\t') > 0) ApplicationSettings.CommandAliasList.Add(l.Substring(0, l.IndexOf('\t')), l.Substring(l.IndexOf('\t') + 1));
        }
        /// <summary>Keeps the aliases for the next start, as the host does when it closes.</summary>
        public static void SaveAliases() =>
            File.WriteAllLines(AliasFile, ApplicationSettings.CommandAliasList.ToDictionary().Select(kv => kv.Key + "\t" + kv.Value.Replace("\r", "").Replace('\n', ' ')));

        /// <summary>Raises Idle a bounded number of times.</summary>
        public static void Tick(int n = IdleTicks) { for (int i = 0; i < n && RhinoApp.HasIdleHandlers; i++) RhinoApp.RaiseIdle(); }

        /// <summary>Runs one typed line (its first word is the command) and then the Idle ticks.</summary>
        public static Result ExecuteLine(string line)
        {
            DiscardPending();
            foreach (var w in Tokenize(line)) s_frames[0].Enqueue(w);
            var r = Result.Nothing;
            if (s_frames[0].Count > 0)
            {
                var name = s_frames[0].Dequeue();
                if (name.Length > 0) r = RunNamed(name);
            }
            DiscardPending();
            Tick();
            return r;
        }

        /// <summary>RhinoApp.RunScript: runs each command of the script in turn; false if one is unknown or fails; a cancelled one drops the rest.</summary>
        public static bool RunScript(string script, bool echo)
        {
            var q = new Queue<string>();
            foreach (var l in (script ?? "").Split('\n')) foreach (var w in Tokenize(l)) if (w.Length > 0 || q.Count > 0) q.Enqueue(w);
            s_frames.Add(q);
            bool ok = true;
            try
            {
                while (q.Count > 0)
                {
                    var name = q.Dequeue();
                    if (name.Length == 0 || name == "!" || Is(name, "_Enter")) continue;
                    if (echo) RhinoApp.WriteLine("Command: " + name);
                    var r = RunNamed(name);
                    if (r == Result.UnknownCommand || r == Result.Failure) ok = false;
                    if (r == Result.Cancel) { ok = false; break; }
                }
            }
            finally { s_frames.Remove(q); }
            return ok;
        }

        static Result RunNamed(string name)
        {
            var bare = Strip(name, out bool scripted);
            var doc = RhinoDoc.ActiveDoc;
            if (s_commands.TryGetValue(bare, out var cmd))
            {
                try { return cmd.Run(doc, scripted ? RunMode.Scripted : RunMode.Interactive); }
                catch (Exception ex) { RhinoApp.WriteLine("Command " + bare + " threw: " + ex); return Result.Failure; }
            }
            if (s_host.TryGetValue(bare, out var host)) return host(doc);
            var macro = ApplicationSettings.CommandAliasList.GetMacro(bare);
            if (macro != null && name == bare)
            {
                // The macro's words go before what is left of the line, so the typed words answer the macro's prompts.
                var frame = s_frames.LastOrDefault(f => f.Count > 0) ?? s_frames[0];
                var rest = frame.ToArray(); frame.Clear();
                var words = new List<string>();
                foreach (var l in macro.Split('\n')) words.AddRange(Tokenize(l).Where(w => w.Length > 0));
                words.RemoveAll(w => w == "!");
                foreach (var w in words.Skip(1).Concat(rest)) frame.Enqueue(w);
                return words.Count == 0 ? Result.Nothing : RunNamed(words[0]);
            }
            RhinoApp.WriteLine("Unknown command: " + name);
            return Result.UnknownCommand;
        }

        // ---- the host's own commands ----

        static bool GetPt(string prompt, out Point3d p, bool acceptNothing = false)
        {
            var g = new GetPoint(); g.SetCommandPrompt(prompt); g.AcceptNothing(acceptNothing);
            var r = g.Get(); p = g.Point(); return r == GetResult.Point;
        }
        static bool GetNum(string prompt, out double v)
        {
            var g = new GetNumber(); g.SetCommandPrompt(prompt);
            var r = g.Get(); v = g.Number(); return r == GetResult.Number;
        }
        static Result Added(Guid id) => id == Guid.Empty ? Result.Failure : Result.Success;

        static Result HostLine(RhinoDoc d)
        {
            if (!GetPt("Start of line", out var a) || !GetPt("End of line", out var b)) return Result.Cancel;
            return Added(d.Objects.AddLine(a, b));
        }
        static Result HostPolyline(RhinoDoc d)
        {
            var pts = new Polyline();
            while (true)
            {
                var g = new GetPoint(); g.SetCommandPrompt(pts.Count == 0 ? "Start of polyline" : "Next point of polyline");
                g.AcceptNothing(true); int close = pts.Count >= 3 ? g.AddOption("Close") : -1;
                var r = g.Get();
                if (r == GetResult.Point) { pts.Add(g.Point()); continue; }
                if (r == GetResult.Option && g.OptionIndex() == close) { pts.Add(pts[0]); break; }
                if (r == GetResult.Nothing) break;
                return Result.Cancel;
            }
            return pts.Count < 2 ? Result.Cancel : Added(d.Objects.AddPolyline(pts));
        }
        static Result HostRectangle(RhinoDoc d)
        {
            if (!GetPt("First corner of rectangle", out var a) || !GetPt("Other corner", out var b)) return Result.Cancel;
            return Added(d.Objects.AddPolyline(new[] { a, new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z), a }));
        }
        static Result HostCircle(RhinoDoc d)
        {
            if (!GetPt("Center of circle", out var c) || !GetNum("Radius", out var r)) return Result.Cancel;
            return Added(d.Objects.AddCircle(new Circle(c, r)));
        }
        static Result HostArc(RhinoDoc d)
        {
            if (!GetPt("Center of arc", out var c) || !GetPt("Start of arc", out var s) || !GetPt("End point", out var e)) return Result.Cancel;
            var pl = new Plane(c, s - c, Vector3d.CrossProduct(Vector3d.ZAxis, s - c));
            pl.ClosestParameter(e, out double u, out double v);
            double ang = Math.Atan2(v, u); if (ang <= 0) ang += 2 * Math.PI;
            return Added(d.Objects.AddArc(new Arc(pl, c.DistanceTo(s), ang)));
        }
        static Result HostText(RhinoDoc d)
        {
            if (!GetPt("Point", out var p) || !GetNum("Height", out var h)) return Result.Cancel;
            var g = new GetString(); g.SetCommandPrompt("Text");
            if (g.Get() != GetResult.String) return Result.Cancel;
            var pl = Plane.WorldXY; pl.Origin = p;
            return Added(d.Objects.AddText(new TextEntity { Plane = pl, PlainText = g.StringResult(), TextHeight = h, DimensionStyleId = d.DimStyles.Current.Id }));
        }
        static Result HostBox(RhinoDoc d)
        {
            if (!GetPt("First corner of base", out var a) || !GetPt("Other corner of base", out var b) || !GetNum("Height", out var h)) return Result.Cancel;
            var box = new BoundingBox(new[] { a, b, new Point3d(b.X, b.Y, a.Z + h) });
            return Added(d.Objects.AddBrep(Brep.CreateFromBox(box)));
        }
        static Result HostLayer(RhinoDoc d)
        {
            var g = new GetString(); g.SetCommandPrompt("Layer to make current");
            if (g.Get() != GetResult.String) return Result.Cancel;
            int i = d.Layers.AddPath(g.StringResult(), System.Drawing.Color.Black);
            return i >= 0 && d.Layers.SetCurrentLayerIndex(i, true) ? Result.Success : Result.Failure;
        }

        /// <summary>_-Explode: each selected text becomes its outline curves, polycurve or polyline its segments, polysurface its faces; the pieces replace it with its attributes and are selected.</summary>
        static Result HostExplode(RhinoDoc d)
        {
            var objs = d.Objects.GetSelectedObjects(false, false).ToList();
            if (objs.Count == 0)
            {
                var g = new GetObject(); g.SetCommandPrompt("Select objects to explode");
                if (g.GetMultiple(1, 0) != GetResult.Object) return Result.Cancel;
                objs = g.Objects().Select(r => r.Object()).ToList();
            }
            int n = 0;
            foreach (var o in objs)
            {
                var g = o.Geometry;
                var pieces = g is TextEntity t ? t.Explode() : g is PolyCurve pc ? pc.Explode()
                    : g is PolylineCurve pl && pl.PointCount > 2 ? pl.DuplicateSegments()
                    : g is Brep b && b.Faces.Count > 1 ? b.Faces.Select(f => (GeometryBase)f.DuplicateFace(false)).ToArray() : null;
                if (pieces == null || pieces.Length == 0) continue;
                foreach (var p in pieces) d.Objects.Select(d.Objects.Add(p, o.Attributes), true);
                d.Objects.Delete(o, true); n++;
            }
            RhinoApp.WriteLine(n + " object(s) exploded.");
            return Result.Success;
        }

        /// <summary>_-Export PATH [Scheme NAME] Enter: the selected objects, as DXF R12 for a .dxf name, else in the stand-in's text form.</summary>
        static Result HostExport(RhinoDoc d)
        {
            var g = new GetString(); g.SetCommandPrompt("Name of the file to export");
            if (g.Get() != GetResult.String) return Result.Cancel;
            string path = g.StringResult();
            while (true)
            {
                var o = new GetString(); o.SetCommandPrompt("Export options (Scheme)"); o.AcceptNothing(true);
                var r = o.Get();
                if (r == GetResult.Nothing) break;
                if (r != GetResult.String) return Result.Cancel;
                if (!Is(o.StringResult().TrimStart('_'), "Scheme")) { RhinoApp.WriteLine("Unknown option: " + o.StringResult()); continue; }
                var s = new GetString(); s.SetCommandPrompt("Scheme");
                if (s.Get() != GetResult.String) return Result.Cancel;
            }
            var objs = d.Objects.GetSelectedObjects(false, false).ToList();
            if (objs.Count == 0) { RhinoApp.WriteLine("No objects selected: nothing exported."); return Result.Failure; }
            bool ok = Is(Path.GetExtension(path), ".dxf") ? FileIO.DxfR12.Write(path, objs, d) : d.ExportSelected(path, null);
            RhinoApp.WriteLine(ok ? "Exported " + objs.Count + " object(s) to " + path : "Could not write " + path);
            return ok ? Result.Success : Result.Failure;
        }

        /// <summary>_-Dim: a linear dimension between two points, horizontal or vertical by their larger spread, its line through the third.</summary>
        static Result HostDim(RhinoDoc d)
        {
            if (!GetPt("First dimension point", out var a) || !GetPt("Second dimension point", out var b) || !GetPt("Dimension location", out var c)) return Result.Cancel;
            var h = Math.Abs(b.Y - a.Y) > Math.Abs(b.X - a.X) ? Vector3d.YAxis : Vector3d.XAxis;
            var dim = LinearDimension.Create(AnnotationType.Rotated, d.DimStyles.Current, new Plane(a, Vector3d.ZAxis), h, a, b, c, 0);
            return dim == null ? Result.Failure : Added(d.Objects.AddLinearDimension(dim));
        }

        /// <summary>_-SaveAs PATH: writes the model file (the stand-in's text form) and gives the document that path and name.</summary>
        static Result HostSaveAs(RhinoDoc d)
        {
            var g = new GetString(); g.SetCommandPrompt("File to save");
            if (g.Get() != GetResult.String) return Result.Cancel;
            var path = Path.GetFullPath(Path.HasExtension(g.StringResult()) ? g.StringResult() : g.StringResult() + ".3dm");
            if (!d.WriteFile(path, null)) { RhinoApp.WriteLine("Could not write " + path); return Result.Failure; }
            d.Path = path; d.Modified = false;
            RhinoApp.WriteLine("Saved " + path);
            return Result.Success;
        }

        /// <summary>One line per object: number, type, layer, group, box, length or area, text.</summary>
        public static string Describe(RhinoObject o, RhinoDoc d)
        {
            string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
            string P(Point3d p) => F(p.X) + "," + F(p.Y) + "," + F(p.Z);
            var g = o.Geometry; var bb = g.GetBoundingBox(true);
            var sb = new StringBuilder();
            sb.Append(o.RuntimeSerialNumber).Append(' ').Append(g.GetType().Name);
            sb.Append(" layer=").Append(d.Layers.FindIndex(o.Attributes.LayerIndex)?.FullPath ?? "?");
            var groups = o.Attributes.GetGroupList();
            sb.Append(" group=").Append(groups == null ? "-" : string.Join("+", groups.Select(x => d.Groups.GroupName(x))));
            sb.Append(" box=").Append(P(bb.Min)).Append("..").Append(P(bb.Max));
            if (g is Curve c)
            {
                sb.Append(" length=").Append(F(c.GetLength()));
                if (c.IsClosed) sb.Append(" closed");
            }
            if (g is AnnotationBase a) sb.Append(" height=").Append(F(a.TextHeight)).Append(" text=\"").Append(a.PlainText).Append('"');
            return sb.ToString();
        }
        static Result HostList(RhinoDoc d)
        {
            foreach (var o in d.Objects) RhinoApp.WriteLine(Describe(o, d));
            return Result.Success;
        }
    }
}
