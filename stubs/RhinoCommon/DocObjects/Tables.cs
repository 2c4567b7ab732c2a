/*
 * Stand-in for the host API's document tables (Rhino.DocObjects.Tables): objects, layers, groups,
 * dimension styles, linetypes, fonts, block definitions and views of one document.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    /// <summary>
    /// Holds a document's objects, layers, groups, dimension styles, linetypes, fonts, block
    /// definitions and views in in-memory lists. Deleting an entry sets its deleted flag and leaves
    /// it in the list, so indices stay fixed and most lookups skip flagged entries. Adding,
    /// deleting, replacing and modifying report through the owning document's Raise methods, and
    /// object and layer lookups cross between tables through that document.
    /// </summary>
    public enum LayerTableEventType { Added = 0, Deleted = 1, Undeleted = 2, Modified = 3, Sorted = 4, Current = 5 }

    public class LayerTableEventArgs : EventArgs
    {
        internal LayerTableEventArgs(RhinoDoc doc, LayerTableEventType t, int index) { Document = doc; EventType = t; LayerIndex = index; }
        public RhinoDoc Document { get; }
        public LayerTableEventType EventType { get; }
        public int LayerIndex { get; }
    }

    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoObject> _objs = new List<RhinoObject>();
        uint _serial;
        internal ObjectTable(RhinoDoc doc) { _doc = doc; }
        internal IEnumerable<RhinoObject> Live => _objs.Where(o => !o.IsDeleted);
        internal void Clear() { _objs.Clear(); _serial = 0; } // a new document numbers its objects from 1 again
        public int Count => Live.Count();

        internal static RhinoObject Wrap(GeometryBase g)
        {
            switch (g)
            {
                case InstanceReferenceGeometry _: return new InstanceObject();
                case Curve _: return new CurveObject();
                case Brep _: return new BrepObject();
                case Geometry.Point _: return new PointObject();
                case TextEntity _: return new TextObject();
                case Dimension _: return new DimensionObject();
                case Leader _: return new LeaderObject();
                case AnnotationBase _: return new AnnotationObjectBase();
                default: return new RhinoObject();
            }
        }

        public Guid Add(GeometryBase geometry) => Add(geometry, null);
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null || !geometry.IsValid) return Guid.Empty;
            var o = Wrap(geometry);
            o.Doc = _doc; o._geometry = geometry.Duplicate();
            o._attributes = attributes?.Duplicate() ?? _doc.CreateDefaultAttributes();
            if (_doc.Layers.FindIndex(o._attributes.LayerIndex) == null) o._attributes.LayerIndex = _doc.Layers.CurrentLayerIndex;
            o.RuntimeSerialNumber = ++_serial;
            _objs.Add(o);
            _doc.RaiseAdd(o);
            return o.Id;
        }
        public Guid AddLine(Point3d a, Point3d b) => Add(new LineCurve(a, b));
        public Guid AddLine(Point3d a, Point3d b, ObjectAttributes attr) => Add(new LineCurve(a, b), attr);
        public Guid AddLine(Line l) => Add(new LineCurve(l));
        public Guid AddLine(Line l, ObjectAttributes attr) => Add(new LineCurve(l), attr);
        public Guid AddPolyline(IEnumerable<Point3d> pts) => Add(new PolylineCurve(pts));
        public Guid AddPolyline(IEnumerable<Point3d> pts, ObjectAttributes attr) => Add(new PolylineCurve(pts), attr);
        public Guid AddCurve(Curve c) => Add(c);
        public Guid AddCurve(Curve c, ObjectAttributes attr) => Add(c, attr);
        public Guid AddCircle(Circle c) => Add(new ArcCurve(c));
        public Guid AddCircle(Circle c, ObjectAttributes attr) => Add(new ArcCurve(c), attr);
        public Guid AddArc(Arc a) => Add(new ArcCurve(a));
        public Guid AddArc(Arc a, ObjectAttributes attr) => Add(new ArcCurve(a), attr);
        public Guid AddPoint(Point3d p) => Add(new Geometry.Point(p));
        public Guid AddTextDot(TextDot dot, ObjectAttributes attr) => Add(dot, attr);
        public Guid AddPoint(Point3d p, ObjectAttributes attr) => Add(new Geometry.Point(p), attr);
        public Guid AddBrep(Brep b) => Add(b);
        public Guid AddBrep(Brep b, ObjectAttributes attr) => Add(b, attr);
        public Guid AddText(TextEntity t) => Add(t);
        public Guid AddText(TextEntity t, ObjectAttributes attr) => Add(t, attr);
        public Guid AddText(string text, Plane plane, double height, string font, bool bold, bool italic) => AddText(text, plane, height, font, bold, italic, null);
        public Guid AddText(string text, Plane plane, double height, string font, bool bold, bool italic, ObjectAttributes attr)
        {
            if (string.IsNullOrEmpty(text) || height <= 0) return Guid.Empty;
            return Add(new TextEntity { PlainText = text, Plane = plane, TextHeight = height, DimensionStyleId = _doc.DimStyles.Current.Id, Font = Font.FromQuartetProperties(font, bold, italic) ?? _doc.DimStyles.Current.Font }, attr);
        }
        public Guid AddLinearDimension(LinearDimension d) => Add(d);
        public Guid AddLinearDimension(LinearDimension d, ObjectAttributes attr) => Add(d, attr);
        /// <summary>A block instance of the definition at the given index.</summary>
        public RhinoObject FindId(Guid id) => id == Guid.Empty ? null : _objs.FirstOrDefault(o => o.Id == id && !o.IsDeleted);
        public RhinoObject Find(uint serial) => _objs.FirstOrDefault(o => o.RuntimeSerialNumber == serial && !o.IsDeleted);
        public RhinoObject Find(Guid id) => FindId(id);
        public RhinoObject[] FindByGroup(int groupIndex) => _doc.Groups.GroupMembers(groupIndex);
        /// <summary>Objects whose attributes or geometry hold the key with a value matching the pattern ('*' and '?' wildcards).</summary>
        public RhinoObject[] FindByUserString(string key, string value, bool caseSensitive)
        {
            var rx = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(value ?? "*").Replace("\\*", ".*").Replace("\\?", ".") + "$",
                caseSensitive ? System.Text.RegularExpressions.RegexOptions.Singleline : System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return Live.Where(o => new[] { o._attributes.GetUserString(key), o._geometry?.GetUserString(key) }.Any(v => v != null && rx.IsMatch(v))).ToArray();
        }
        public RhinoObject[] FindByLayer(Layer l) => Live.Where(o => o._attributes.LayerIndex == l.Index).ToArray();
        public RhinoObject[] FindByLayer(string name)
        {
            var l = _doc.Layers.FindName(name); return l == null ? new RhinoObject[0] : FindByLayer(l);
        }

        public bool Delete(Guid id, bool quiet) => Delete(FindId(id), quiet);
        public bool Delete(RhinoObject o, bool quiet)
        {
            if (o == null || o.IsDeleted) return false;
            o.IsDeleted = true; o.Selected = false; _doc.RaiseDelete(o); return true;
        }
        public bool Delete(RhinoObject o, bool quiet, bool ignoreModes) => (ignoreModes || o?.Attributes.Mode == ObjectMode.Normal) && Delete(o, quiet);
        public bool Delete(ObjRef r, bool quiet) => Delete(r?.Object(), quiet);
        public int Delete(IEnumerable<Guid> ids, bool quiet) => ids.Count(id => Delete(id, quiet));

        /// <summary>Replaces the geometry of the object, keeping its id and attributes.</summary>
        public bool Replace(Guid id, GeometryBase g)
        {
            var o = FindId(id); if (o == null || g == null) return false;
            if (Wrap(g).GetType() != o.GetType())
            {
                var n = Wrap(g); n.Doc = _doc; n.Id = o.Id; n._attributes = o._attributes; n.RuntimeSerialNumber = o.RuntimeSerialNumber;
                n._geometry = g.Duplicate(); n.Selected = o.Selected; _objs[_objs.IndexOf(o)] = n; _doc.RaiseReplace(n); return true;
            }
            o._geometry = g.Duplicate(); _doc.RaiseReplace(o); return true;
        }
        public bool Replace(ObjRef r, GeometryBase g) => Replace(r.ObjectId, g);
        public bool Replace(Guid id, Curve c) => Replace(id, (GeometryBase)c);
        public bool Replace(Guid id, TextEntity t) => Replace(id, (GeometryBase)t);
        public bool Replace(Guid id, Brep b) => Replace(id, (GeometryBase)b);
        public bool Replace(Guid id, Line l) => Replace(id, new LineCurve(l));
        public bool Replace(Guid id, Polyline p) => Replace(id, new PolylineCurve(p));
        public bool Replace(Guid id, Circle c) => Replace(id, new ArcCurve(c));
        public bool Replace(Guid id, Arc a) => Replace(id, new ArcCurve(a));

        /// <summary>Transforms the object in place (deleteOriginal) or as a copy; returns the resulting object's id.</summary>
        public Guid Transform(Guid id, Transform xform, bool deleteOriginal)
        {
            var o = FindId(id); if (o == null) return Guid.Empty;
            var g = o._geometry.Duplicate(); if (!g.Transform(xform)) return Guid.Empty;
            if (deleteOriginal) { o._geometry = g; _doc.RaiseReplace(o); return o.Id; }
            return Add(g, o._attributes);
        }
        public Guid Transform(RhinoObject o, Transform xform, bool deleteOriginal) => o == null ? Guid.Empty : Transform(o.Id, xform, deleteOriginal);
        public Guid Transform(ObjRef r, Transform xform, bool deleteOriginal) => Transform(r.ObjectId, xform, deleteOriginal);
        public Guid Duplicate(Guid id) { var o = FindId(id); return o == null ? Guid.Empty : Add(o._geometry, o._attributes); }

        public bool ModifyAttributes(Guid id, ObjectAttributes attrs, bool quiet) => ModifyAttributes(FindId(id), attrs, quiet);
        public bool ModifyAttributes(ObjRef r, ObjectAttributes attrs, bool quiet) => ModifyAttributes(r?.Object(), attrs, quiet);
        public bool ModifyAttributes(RhinoObject o, ObjectAttributes attrs, bool quiet)
        {
            if (o == null || attrs == null) return false;
            var old = o._attributes; o._attributes = attrs.Duplicate();
            _doc.RaiseModifyAttributes(o, old, o._attributes); return true;
        }
        internal void RaiseModified(RhinoObject o) => _doc.RaiseReplace(o);

        public bool Select(Guid id) => Select(id, true);
        public bool Select(Guid id, bool select) { var o = FindId(id); return o != null && (o.Select(select) == 1 || !select); }
        /// <summary>
        /// The syncHighlight and persistentSelect arguments are ignored in this stub, whereas in
        /// Rhino they control highlight syncing and persistent selection.
        /// </summary>
        public bool Select(Guid id, bool select, bool syncHighlight) => Select(id, select);
        public bool Select(Guid id, bool select, bool syncHighlight, bool persistentSelect) => Select(id, select);
        public int Select(IEnumerable<Guid> ids) => ids.Count(i => Select(i, true));
        public int Select(IEnumerable<Guid> ids, bool select) => ids.Count(i => Select(i, select));
        public bool Select(ObjRef r) => Select(r.ObjectId, true);
        public int UnselectAll() => UnselectAll(false);
        public int UnselectAll(bool ignorePersistentSelections) { int n = 0; foreach (var o in Live.Where(o => o.Selected)) { o.Selected = false; n++; } return n; }
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => Live.Where(o => o.Selected).ToList();
        public bool Hide(Guid id, bool ignoreLayerMode) { var o = FindId(id); if (o == null) return false; o._attributes.Mode = ObjectMode.Hidden; o.Selected = false; return true; }
        public bool Show(Guid id, bool ignoreLayerMode) { var o = FindId(id); if (o == null) return false; o._attributes.Mode = ObjectMode.Normal; return true; }
        public bool Lock(Guid id, bool ignoreLayerMode) { var o = FindId(id); if (o == null) return false; o._attributes.Mode = ObjectMode.Locked; o.Selected = false; return true; }

        public IEnumerable<RhinoObject> GetObjectList(ObjectType filter) => Live.Where(o => (o.ObjectType & filter) != 0).ToList();
        public IEnumerable<RhinoObject> GetObjectList(Type t) => Live.Where(t.IsInstanceOfType).ToList();
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings s)
        {
            var r = new List<RhinoObject>();
            foreach (var o in _objs)
            {
                if (o.IsDeleted && !s.DeletedObjects) continue;
                var mode = o._attributes.Mode;
                if (mode == ObjectMode.Normal && !s.NormalObjects) continue;
                if (mode == ObjectMode.Locked && !s.LockedObjects) continue;
                if (mode == ObjectMode.Hidden && !s.HiddenObjects) continue;
                if ((o.ObjectType & s.ObjectTypeFilter) == 0) continue;
                if (s.SelectedObjectsFilter && !o.Selected) continue;
                if (s.LayerIndexFilter >= 0 && o._attributes.LayerIndex != s.LayerIndexFilter) continue;
                if (s.VisibleFilter && !(_doc.Layers.FindIndex(o._attributes.LayerIndex)?.IsVisible ?? true)) continue;
                if (s.NameFilter != null && o._attributes.Name != s.NameFilter) continue;
                r.Add(o);
            }
            return r;
        }
        public IEnumerator<RhinoObject> GetEnumerator() => Live.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable : IEnumerable<Layer>
    {
        readonly RhinoDoc _doc;
        readonly List<Layer> _layers = new List<Layer>();
        int _current;
        internal LayerTable(RhinoDoc doc) { _doc = doc; }
        internal void Reset() { _layers.Clear(); _current = 0; Add("Default", Color.Black); }
        public int Count => _layers.Count;
        public Layer this[int i] => _layers[i];
        public int CurrentLayerIndex { get => _current; set => SetCurrentLayerIndex(value, true); }
        public Layer CurrentLayer => _layers[_current];
        public bool SetCurrentLayerIndex(int i, bool quiet)
        {
            if (i < 0 || i >= _layers.Count || _layers[i].IsDeleted) return false;
            _current = i; var l = _layers[i]; l.IsVisible = true; l.IsLocked = false;
            _doc.RaiseLayer(LayerTableEventType.Current, i); return true;
        }
        public int Add(string name, Color color) => Add(new Layer { Name = name, Color = color });
        public int Add(Layer l)
        {
            if (l == null || string.IsNullOrEmpty(l.Name) || l.Name.Contains("::")) return -1;
            if (_layers.Any(x => !x.IsDeleted && x.ParentLayerId == l.ParentLayerId && string.Equals(x.Name, l.Name, StringComparison.OrdinalIgnoreCase))) return -1;
            var n = l.Duplicate(); n.Id = Guid.NewGuid(); n.Index = _layers.Count; n.Doc = _doc; n.IsDeleted = false;
            _layers.Add(n); _doc.RaiseLayer(LayerTableEventType.Added, n.Index); return n.Index;
        }
        public int Add() => Add(new Layer { Name = UnusedName() });
        string UnusedName() { int i = 1; while (FindName("Layer " + i.ToString("00")) != null) i++; return "Layer " + i.ToString("00"); }
        /// <summary>Makes every missing layer of a "A::B::C" path; returns the last one's index.</summary>
        public int AddPath(string path) => AddPath(path, Color.Black);
        public int AddPath(string path, Color color)
        {
            if (string.IsNullOrEmpty(path)) return -1;
            int idx = -1; Guid parent = Guid.Empty; string sofar = null;
            foreach (var part in path.Split(new[] { "::" }, StringSplitOptions.None))
            {
                if (part.Length == 0) return -1;
                sofar = sofar == null ? part : sofar + "::" + part;
                idx = FindByFullPath(sofar, -1);
                if (idx < 0) idx = Add(new Layer { Name = part, Color = color, ParentLayerId = parent });
                if (idx < 0) return -1;
                parent = _layers[idx].Id;
            }
            return idx;
        }
        public int FindByFullPath(string path, int notFound)
        {
            var l = _layers.FirstOrDefault(x => !x.IsDeleted && string.Equals(x.FullPath, path, StringComparison.OrdinalIgnoreCase));
            return l?.Index ?? notFound;
        }
        public Layer FindName(string name) => _layers.FirstOrDefault(x => !x.IsDeleted && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// In this stub startIndex is ignored and the search always starts at the first layer,
        /// whereas Rhino begins its search at the given index.
        /// </summary>
        public Layer FindName(string name, int startIndex) => FindName(name);
        public Layer FindIndex(int i) => i >= 0 && i < _layers.Count && !_layers[i].IsDeleted ? _layers[i] : null;
        public Layer FindId(Guid id) => id == Guid.Empty ? null : _layers.FirstOrDefault(x => x.Id == id && !x.IsDeleted);
        public int Find(string name, bool ignoreDeleted) => FindName(name)?.Index ?? -1;
        public bool Modify(Layer l, int index, bool quiet)
        {
            var t = FindIndex(index); if (t == null) return false;
            t.Name = l.Name; t.Color = l.Color; t.IsVisible = l.IsVisible; t.IsLocked = l.IsLocked; t.ParentLayerId = l.ParentLayerId; t.LinetypeIndex = l.LinetypeIndex;
            t.PlotColor = l.PlotColor; t.PlotWeight = l.PlotWeight; t.IsExpanded = l.IsExpanded;
            _doc.RaiseLayer(LayerTableEventType.Modified, index); return true;
        }
        /// <summary>Deletes an empty layer that is not current and has no sub-layers.</summary>
        public bool Delete(int index, bool quiet)
        {
            var l = FindIndex(index);
            if (l == null || index == _current) return false;
            if (_layers.Any(x => !x.IsDeleted && x.ParentLayerId == l.Id)) return false;
            if (_doc.Objects.Live.Any(o => o._attributes.LayerIndex == index)) return false;
            l.IsDeleted = true; _doc.RaiseLayer(LayerTableEventType.Deleted, index); return true;
        }
        public bool Delete(Layer l, bool quiet) => l != null && Delete(l.Index, quiet);
        /// <summary>Deletes the layer, its sub-layers and every object on them.</summary>
        public bool Purge(int index, bool quiet)
        {
            var l = FindIndex(index);
            if (l == null || index == _current) return false;
            foreach (var k in _layers.Where(x => !x.IsDeleted && x.ParentLayerId == l.Id).ToList()) if (!Purge(k.Index, quiet)) return false;
            foreach (var o in _doc.Objects.Live.Where(o => o._attributes.LayerIndex == index).ToList()) _doc.Objects.Delete(o, true);
            l.IsDeleted = true; _doc.RaiseLayer(LayerTableEventType.Deleted, index); return true;
        }
        public bool ForceLayerVisible(int index)
        {
            var l = FindIndex(index); if (l == null) return false;
            for (var p = l; p != null; p = FindId(p.ParentLayerId)) p.IsVisible = true;
            return true;
        }
        public bool ForceLayerVisible(Guid id) => FindId(id) is Layer l && ForceLayerVisible(l.Index);
        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GroupTable
    {
        readonly RhinoDoc _doc;
        readonly List<Group> _groups = new List<Group>();
        internal GroupTable(RhinoDoc doc) { _doc = doc; }
        internal void Clear() => _groups.Clear();
        public int Count => _groups.Count;
        /// <summary>A new group; -1 when a live group already has the name.</summary>
        public int Add(string name)
        {
            if (!string.IsNullOrEmpty(name) && Find(name) >= 0) return -1;
            _groups.Add(new Group { Name = string.IsNullOrEmpty(name) ? "Group" + (_groups.Count + 1).ToString("00") : name, Index = _groups.Count });
            return _groups.Count - 1;
        }
        public int Add() => Add((string)null);
        public int Add(IEnumerable<Guid> ids) => Add(null, ids);
        public int Add(string name, IEnumerable<Guid> ids)
        {
            int g = Add(name); if (g < 0) return g;
            AddToGroup(g, ids); return g;
        }
        public bool AddToGroup(int g, IEnumerable<Guid> ids)
        {
            if (g < 0 || g >= _groups.Count) return false;
            bool any = false;
            foreach (var id in ids) { var o = _doc.Objects.FindId(id); if (o == null) continue; o._attributes.AddToGroup(g); any = true; }
            return any;
        }
        public bool AddToGroup(int g, Guid id) => AddToGroup(g, new[] { id });
        public int Find(string name) => FindName(name)?.Index ?? -1;
        public Group FindName(string name) => _groups.FirstOrDefault(x => !x.IsDeleted && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        public Group FindIndex(int g) => g >= 0 && g < _groups.Count && !_groups[g].IsDeleted ? _groups[g] : null;
        public string GroupName(int i) => i >= 0 && i < _groups.Count ? _groups[i].Name : null;
        public RhinoObject[] GroupMembers(int g) => _doc.Objects.Live.Where(o => (o._attributes.GetGroupList() ?? new int[0]).Contains(g)).ToArray();
        public bool Delete(int g)
        {
            if (FindIndex(g) == null) return false;
            foreach (var o in GroupMembers(g)) o._attributes.RemoveFromGroup(g);
            _groups[g].IsDeleted = true; return true;
        }
        public bool IsDeleted(int g) => FindIndex(g) == null;
    }

    public class DimStyleTable : IEnumerable<DimensionStyle>
    {
        readonly List<DimensionStyle> _styles = new List<DimensionStyle>();
        internal DimStyleTable() { Reset(); }
        internal void Reset() { _styles.Clear(); _styles.Add(new DimensionStyle { Name = "Millimeters Small", Index = 0 }); CurrentIndex = 0; }
        public int Count => _styles.Count;
        public DimensionStyle this[int i] => _styles[i];
        public int CurrentIndex { get; private set; }
        public DimensionStyle Current => _styles[CurrentIndex];
        public bool SetCurrent(int i, bool quiet) { if (i < 0 || i >= _styles.Count) return false; CurrentIndex = i; return true; }
        public DimensionStyle FindId(Guid id) => _styles.FirstOrDefault(s => s.Id == id && !s.IsDeleted);
        public DimensionStyle FindName(string name) => _styles.FirstOrDefault(s => s.Name == name && !s.IsDeleted);
        public DimensionStyle FindIndex(int i) => i >= 0 && i < _styles.Count ? _styles[i] : null;
        public int Add(DimensionStyle s, bool reference)
        {
            if (s == null || string.IsNullOrEmpty(s.Name) || FindName(s.Name) != null) return -1;
            var d = s.Duplicate(); d.Id = Guid.NewGuid(); d.Index = _styles.Count; _styles.Add(d); return d.Index;
        }
        public bool Modify(DimensionStyle s, int index, bool quiet)
        {
            if (index < 0 || index >= _styles.Count) return false;
            var d = s.Duplicate(); d.Id = _styles[index].Id; d.Index = index; _styles[index] = d; return true;
        }
        public IEnumerator<DimensionStyle> GetEnumerator() => _styles.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LinetypeTable : IEnumerable<Linetype>
    {
        readonly List<Linetype> _types = new List<Linetype>();
        internal LinetypeTable() { Reset(); }
        internal void Reset() { _types.Clear(); _types.Add(new Linetype { Name = "Continuous", Index = 0 }); }
        public int Count => _types.Count;
        public Linetype this[int i] => _types[i];
        public Linetype FindName(string name) => _types.FirstOrDefault(t => !t.IsDeleted && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        public int Find(string name) => FindName(name)?.Index ?? -1;
        public int Add(string name, double[] segments)
        {
            if (FindName(name) != null) return -1;
            var t = new Linetype { Name = name, Index = _types.Count, PatternLength = segments?.Sum(Math.Abs) ?? 0 };
            _types.Add(t); return t.Index;
        }
        /// <summary>Adds the host's usual named linetypes that are missing; returns true when any was added.</summary>
        public bool LoadDefaultLinetypes(bool quiet) => LoadDefaultLinetypes();
        public bool LoadDefaultLinetypes()
        {
            bool any = false;
            // All six names get the same two-segment pattern in this stub, unlike Rhino, where
            // each default linetype has its own dash pattern.
            foreach (var n in new[] { "Border", "Center", "DashDot", "Dashed", "Dots", "Hidden" }) any |= Add(n, new[] { 2.0, -1.0 }) >= 0;
            return any;
        }
        public IEnumerator<Linetype> GetEnumerator() => _types.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        readonly RhinoDoc _doc;
        readonly List<InstanceDefinition> _defs = new List<InstanceDefinition>();
        internal InstanceDefinitionTable(RhinoDoc doc) { _doc = doc; }
        internal void Clear() => _defs.Clear();
        public int Count => _defs.Count;
        public InstanceDefinition this[int i] => _defs[i];
        public InstanceDefinition FindId(Guid id) => _defs.FirstOrDefault(d => d.Id == id && !d.IsDeleted);
        public InstanceDefinition FindIndex(int i) => i >= 0 && i < _defs.Count && !_defs[i].IsDeleted ? _defs[i] : null;
        public InstanceDefinition Find(string name) => _defs.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<InstanceDefinition> GetEnumerator() => _defs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The document's fonts: one entry per family, weight and slant asked for.</summary>
    public class FontTable : IEnumerable<Font>
    {
        readonly List<Font> _fonts = new List<Font>();
        internal void Clear() => _fonts.Clear();
        public int Count => _fonts.Count;
        public Font this[int i] => _fonts[i];
        public Font FindIndex(int i) => i >= 0 && i < _fonts.Count ? _fonts[i] : null;
        public int FindOrCreate(string face, bool bold, bool italic)
        {
            if (string.IsNullOrWhiteSpace(face)) return -1;
            int i = _fonts.FindIndex(f => string.Equals(f.FamilyName, face, StringComparison.OrdinalIgnoreCase) && f.Bold == bold && f.Italic == italic);
            if (i >= 0) return i;
            _fonts.Add(Font.FromQuartetProperties(face, bold, italic)); return _fonts.Count - 1;
        }
        public IEnumerator<Font> GetEnumerator() => _fonts.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ViewTable : IEnumerable<RhinoView>
    {
        readonly List<RhinoView> _views = new List<RhinoView>();
        internal ViewTable() { _views.Add(new RhinoView("Top")); }
        /// <summary>
        /// In this stub the getter returns the first view and setting the property does nothing,
        /// whereas in Rhino setting it makes the given view active.
        /// </summary>
        public RhinoView ActiveView { get => _views.FirstOrDefault(); set { } }
        /// <summary>The stand-in draws nothing.</summary>
        public void Redraw() { }
        public bool RedrawEnabled { get; set; } = true;
        /// <summary>
        /// In this stub both flags are ignored and every view is returned, whereas Rhino uses them
        /// to include or leave out standard and page views.
        /// </summary>
        public RhinoView[] GetViewList(bool includeStandard, bool includePage) => _views.ToArray();
        /// <summary>
        /// In this stub compareCase is ignored and the match on the viewport name is always
        /// case-sensitive, whereas in Rhino the flag chooses between case-sensitive and
        /// case-insensitive matching.
        /// </summary>
        public RhinoView Find(string name, bool compareCase) => _views.FirstOrDefault(v => v.MainViewport.Name == name);
        public IEnumerator<RhinoView> GetEnumerator() => _views.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
