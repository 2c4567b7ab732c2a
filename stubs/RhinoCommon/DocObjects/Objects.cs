/*
 * Stand-in for the host API's document objects (Rhino.DocObjects): objects with attributes,
 * layers, linetypes, dimension styles, fonts, groups and object references. Picks in the stand-in
 * are whole objects, so an object reference names no sub-object (edge, face) unless it was made
 * with one. Render meshes are not made (no rendering).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Light = 0x100,
        Annotation = 0x200, InstanceDefinition = 0x800, InstanceReference = 0x1000, TextDot = 0x2000, Grip = 0x4000,
        Detail = 0x8000, Hatch = 0x10000, MorphControl = 0x20000, SubD = 0x40000, BrepLoop = 0x80000, BrepVertex = 0x100000,
        PolysrfFilter = 0x200000, EdgeFilter = 0x400000, PolyedgeFilter = 0x800000, MeshVertex = 0x01000000,
        MeshEdge = 0x02000000, MeshFace = 0x04000000, Cage = 0x08000000, Phantom = 0x10000000, ClipPlane = 0x20000000,
        Extrusion = 0x40000000, AnyObject = 0xFFFFFFFF
    }
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
    public enum ObjectLinetypeSource { LinetypeFromLayer = 0, LinetypeFromObject = 1, LinetypeFromParent = 3 }
    public enum ObjectPlotColorSource { PlotColorFromLayer = 0, PlotColorFromObject = 1, PlotColorFromDisplay = 2, PlotColorFromParent = 3 }
    public enum ObjectPlotWeightSource { PlotWeightFromLayer = 0, PlotWeightFromObject = 1, PlotWeightFromParent = 3 }
    public enum ObjectMode { Normal = 0, Hidden = 1, Locked = 2 }

    public class ObjectAttributes
    {
        Dictionary<string, string> _user = new Dictionary<string, string>();
        List<int> _groups = new List<int>();
        public int LayerIndex { get; set; }
        public string Name { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectColorSource ColorSource { get; set; }
        public int LinetypeIndex { get; set; } = -1;
        public ObjectLinetypeSource LinetypeSource { get; set; }
        public Color PlotColor { get; set; } = Color.Black;
        public ObjectPlotColorSource PlotColorSource { get; set; }
        public double PlotWeight { get; set; }
        public ObjectPlotWeightSource PlotWeightSource { get; set; }
        public ObjectMode Mode { get; set; }
        public bool Visible { get; set; } = true;
        /// <summary>Isocurve density of surfaces: -1 none, 0 edges only, 1 the default.</summary>
        public int WireDensity { get; set; } = 1;
        public int GroupCount => _groups.Count;
        /// <summary>The colour the object is drawn in, resolved from its colour source (the layer's for layer, material and parent).</summary>
        public Color DrawColor(RhinoDoc document)
        {
            if (ColorSource == ObjectColorSource.ColorFromObject) return ObjectColor;
            return document?.Layers.FindIndex(LayerIndex)?.Color ?? ObjectColor;
        }
        /// <summary>
        /// The viewport id is not read, so this always gives the same colour as the one-argument
        /// overload; RhinoCommon can apply per-viewport layer colours here.
        /// </summary>
        public Color DrawColor(RhinoDoc document, Guid viewportId) => DrawColor(document);
        public ObjectAttributes Duplicate()
        {
            var a = (ObjectAttributes)MemberwiseClone();
            a._groups = new List<int>(_groups);
            a._user = new Dictionary<string, string>(_user);
            return a;
        }
        public int[] GetGroupList() => _groups.Count == 0 ? null : _groups.ToArray();
        public void AddToGroup(int groupIndex) { if (!_groups.Contains(groupIndex)) _groups.Add(groupIndex); }
        public void RemoveFromGroup(int groupIndex) => _groups.Remove(groupIndex);
        public void RemoveFromAllGroups() => _groups.Clear();
        public bool SetUserString(string key, string value) { if (value == null) _user.Remove(key); else _user[key] = value; return true; }
        public string GetUserString(string key) => _user.TryGetValue(key, out var v) ? v : null;
        public bool DeleteUserString(string key) => _user.Remove(key);
        public int UserStringCount => _user.Count;
        public System.Collections.Specialized.NameValueCollection GetUserStrings()
        {
            var c = new System.Collections.Specialized.NameValueCollection();
            foreach (var kv in _user) c[kv.Key] = kv.Value;
            return c;
        }
    }

    public abstract class ModelComponent
    {
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public bool IsDeleted { get; internal set; }
        /// <summary>Components of worksession reference files; the stand-in has none.</summary>
        public bool IsReference => false;
        public virtual string Name { get; set; }
        /// <summary>Names may not be empty, start or end with a space, or hold control characters or brackets.</summary>
        public static bool IsValidComponentName(string name) =>
            !string.IsNullOrEmpty(name) && name.Trim() == name && !name.Any(c => char.IsControl(c) || c == '[' || c == ']' || c == '{' || c == '}' || c == '"');
    }

    public class Layer : ModelComponent
    {
        public Layer() { }
        public Guid ParentLayerId { get; set; }
        public Color Color { get; set; } = Color.Black;
        public int LinetypeIndex { get; set; } = -1;
        public Color PlotColor { get; set; } = Color.Black;
        public double PlotWeight { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public bool IsExpanded { get; set; } = true;
        public int SortIndex { get; set; }
        internal RhinoDoc Doc;
        public string FullPath
        {
            get
            {
                var p = Doc?.Layers.FindId(ParentLayerId);
                return p != null && p != this ? p.FullPath + "::" + Name : Name;
            }
        }
        /// <summary>
        /// Does nothing in this stub; in RhinoCommon it sets the visibility the layer takes again
        /// when its parent layer is turned back on.
        /// </summary>
        public void SetPersistentVisibility(bool v) { }
        public Layer Duplicate() { var l = (Layer)MemberwiseClone(); return l; }
        /// <summary>Writes this layer's settings back to its document's layer table.</summary>
        public bool CommitChanges() => Doc != null && Doc.Layers.Modify(this, Index, true);
        public override string ToString() => FullPath;
    }

    public class Linetype : ModelComponent
    {
        public int LinetypeIndex => Index;
        public double PatternLength { get; set; }
    }

    public class Font
    {
        public Font(string familyName) { FamilyName = familyName; QuartetName = familyName; }
        /// <summary>The font of a family (quartet) name with the given weight and slant; null for an empty name.</summary>
        public static Font FromQuartetProperties(string quartetName, bool bold, bool italic) =>
            string.IsNullOrWhiteSpace(quartetName) ? null : new Font(quartetName) { Bold = bold, Italic = italic };
        /// <summary>The installed font families (System.Drawing); empty when none can be listed.</summary>
        public static string[] AvailableFontFaceNames()
        {
            try { using (var c = new System.Drawing.Text.InstalledFontCollection()) return c.Families.Select(f => f.Name).ToArray(); }
            catch { return new string[0]; }
        }
        public string FamilyName { get; }
        public string QuartetName { get; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
    }

    public class DimensionStyle : ModelComponent
    {
        public double TextHeight { get; set; } = 3.5;
        public double TextGap { get; set; } = 1.0;
        public double ArrowLength { get; set; } = 3.5;
        public double LeaderArrowLength { get; set; } = 3.5;
        public double LeaderLandingLength { get; set; } = 1.0;
        public double ExtensionLineExtension { get; set; } = 1.5;
        public double ExtensionLineOffset { get; set; } = 1.5;
        public double DimensionLineExtension { get; set; }
        public double BaselineSpacing { get; set; } = 10.0;
        public double CentermarkSize { get; set; } = 2.5;
        public double FixedExtensionLength { get; set; } = 1.0;
        public double MaskOffset { get; set; }
        public double DimensionScale { get; set; } = 1.0;
        public double LengthFactor { get; set; } = 1.0;
        public int LengthResolution { get; set; } = 2;
        public Font Font { get; set; } = new Font("Arial");
        public TextOrientation TextOrientation { get; set; }
        public TextHorizontalAlignment TextHorizontalAlignment { get; set; }
        public TextVerticalAlignment TextVerticalAlignment { get; set; }
        public DimensionStyle Duplicate() => (DimensionStyle)MemberwiseClone();
    }

    public class RhinoObject
    {
        internal RhinoDoc Doc;
        internal GeometryBase _geometry;
        internal ObjectAttributes _attributes = new ObjectAttributes();
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public uint RuntimeSerialNumber { get; internal set; }
        public bool IsDeleted { get; internal set; }
        public GeometryBase Geometry => _geometry;
        public ObjectAttributes Attributes { get => _attributes; set => _attributes = value.Duplicate(); }
        public ObjectType ObjectType => _geometry?.ObjectType ?? ObjectType.None;
        public string Name => _attributes.Name;
        /// <summary>Objects of worksession reference files; the stand-in has none.</summary>
        public bool IsReference => false;
        public int[] GetGroupList() => _attributes.GetGroupList();
        /// <summary>The stand-in makes no render meshes (no rendering): no mesh references come back.</summary>
        public static ObjRef[] GetRenderMeshes(IEnumerable<RhinoObject> rhinoObjects, bool okToCreate, bool returnAllObjects) => new ObjRef[0];
        /// <summary>
        /// Gives a bool here; in RhinoCommon this method gives an int that is 0 when the object is
        /// not selected and larger values for the kinds of selection.
        /// </summary>
        public bool IsSelected(bool checkSubObjects) => Selected;
        internal bool Selected;
        public int Select(bool on) => Select(on, true);
        /// <summary>Hidden or locked objects, and objects on hidden or locked layers, are not selectable: selecting them gives 0.</summary>
        public int Select(bool on, bool syncHighlight) { if (IsDeleted || on && !IsSelectable()) return 0; Selected = on; return on ? 1 : 0; }
        public bool IsSelectable() => IsSelectable(true, false, false, false);
        /// <summary>
        /// The ignoreSelectionState and ignoreGripsState arguments are not read, so an object that
        /// is already selected still counts as selectable; in RhinoCommon, selected objects are not
        /// selectable when ignoreSelectionState is false.
        /// </summary>
        public bool IsSelectable(bool ignoreSelectionState, bool ignoreGripsState, bool ignoreLayerLocking, bool ignoreLayerVisibility)
        {
            if (IsDeleted || Doc == null || IsHidden || IsLocked) return false;
            var l = Doc.Layers.FindIndex(_attributes.LayerIndex);
            return l == null || ((ignoreLayerVisibility || l.IsVisible) && (ignoreLayerLocking || !l.IsLocked));
        }
        public bool IsHidden => _attributes.Mode == ObjectMode.Hidden;
        public bool IsLocked => _attributes.Mode == ObjectMode.Locked;
        /// <summary>Writes this object's geometry and attributes back to the document.</summary>
        public bool CommitChanges() { Doc?.Objects.RaiseModified(this); return true; }
        public bool IsValid => _geometry != null && _geometry.IsValid;
        public override string ToString() => ObjectType + " " + Id;
    }

    public class CurveObject : RhinoObject { }
    public class BrepObject : RhinoObject { }
    public class PointObject : RhinoObject { }
    public class AnnotationObjectBase : RhinoObject { public AnnotationBase AnnotationGeometry => (AnnotationBase)Geometry; }
    public class TextObject : AnnotationObjectBase { public TextEntity TextGeometry => (TextEntity)Geometry; }
    public class DimensionObject : AnnotationObjectBase { }
    public class LeaderObject : AnnotationObjectBase { }

    public class ObjRef
    {
        readonly RhinoObject _obj;
        public ObjRef(RhinoObject obj) { _obj = obj; }
        public ObjRef(RhinoDoc doc, Guid id) { _obj = doc?.Objects.FindId(id); }
        internal ObjRef(RhinoObject obj, ComponentIndex ci) { _obj = obj; GeometryComponentIndex = ci; }
        public Guid ObjectId => _obj?.Id ?? Guid.Empty;
        /// <summary>The picked part of the object; (InvalidType, -1) for the whole object.</summary>
        public ComponentIndex GeometryComponentIndex { get; } = ComponentIndex.Unset;
        public RhinoObject Object() => _obj;
        public GeometryBase Geometry() => _obj?.Geometry;
        public Curve Curve() => _obj?.Geometry as Curve;
        public Brep Brep() => _obj?.Geometry as Brep;
        /// <summary>The surface; for a face or a one-face Brep, the face when faces are surfaces.</summary>
        public Surface Surface() => _obj?.Geometry as Surface ?? (object)Face() as Surface;
        /// <summary>The picked face; for a whole one-face Brep, its face.</summary>
        public BrepFace Face()
        {
            var b = Brep(); if (b == null) return null;
            var ci = GeometryComponentIndex;
            if (ci.ComponentIndexType == ComponentIndexType.BrepFace) return ci.Index >= 0 && ci.Index < b.Faces.Count ? b.Faces[ci.Index] : null;
            return ci.IsUnset() && b.Faces.Count == 1 ? b.Faces[0] : null;
        }
        /// <summary>The picked edge; picks in the stand-in are whole objects, so none.</summary>
        public BrepEdge Edge() => null;
        public TextEntity TextEntity() => _obj?.Geometry as TextEntity;
        public Geometry.Point Point() => _obj?.Geometry as Geometry.Point;
        /// <summary>
        /// Gives the centre of the object's accurate bounding box; in RhinoCommon this is the point
        /// where the pick hit the object, and unset when the reference did not come from an
        /// interactive pick.
        /// </summary>
        public Point3d SelectionPoint() => _obj == null ? Point3d.Unset : _obj.Geometry.GetBoundingBox(true).Center;
    }

    public class ObjectEnumeratorSettings
    {
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool DeletedObjects { get; set; }
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
        public bool IncludePhantoms { get; set; }
        public bool ReferenceObjects { get; set; } = true;
        public bool ActiveObjects { get; set; } = true;
        public bool IdefObjects { get; set; }
        public bool SelectedObjectsFilter { get; set; }
        public bool VisibleFilter { get; set; }
        public int LayerIndexFilter { get; set; } = -1;
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
        public string NameFilter { get; set; }
    }

    public class Group : ModelComponent { }

    public class RhinoObjectEventArgs : EventArgs
    {
        public RhinoObjectEventArgs(RhinoObject o) { TheObject = o; }
        public RhinoObject TheObject { get; }
        public Guid ObjectId => TheObject.Id;
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        public RhinoModifyObjectAttributesEventArgs(RhinoDoc doc, RhinoObject o, ObjectAttributes oldA, ObjectAttributes newA) { Document = doc; RhinoObject = o; OldAttributes = oldA; NewAttributes = newA; }
        public RhinoDoc Document { get; }
        public RhinoObject RhinoObject { get; }
        public ObjectAttributes OldAttributes { get; }
        public ObjectAttributes NewAttributes { get; }
    }
}
