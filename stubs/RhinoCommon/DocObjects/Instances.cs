/*
 * Stand-in for the host API's blocks (Rhino.DocObjects.InstanceDefinition, InstanceObject and
 * Rhino.Geometry.InstanceReferenceGeometry): a definition keeps its own objects (placed relative
 * to its base point, outside the object table); an instance is a reference to a definition with
 * a transform. The plug-in makes no blocks, so the stand-in has no call that adds one.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class InstanceDefinition : ModelComponent
    {
        internal List<RhinoObject> Objects = new List<RhinoObject>();
        public string Description { get; set; } = "";
        public RhinoObject[] GetObjects() => Objects.ToArray();
        public int ObjectCount => Objects.Count;
    }

    /// <summary>A block instance: its definition's objects seen through InstanceXform.</summary>
    public class InstanceObject : RhinoObject
    {
        InstanceReferenceGeometry Ref => (InstanceReferenceGeometry)Geometry;
        public Transform InstanceXform => Ref?.Xform ?? Transform.Identity;
        public InstanceDefinition InstanceDefinition => Ref == null ? null : Doc?.InstanceDefinitions.FindId(Ref.ParentIdefId);
    }
}

namespace Rhino.Geometry
{
    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform) { ParentIdefId = instanceDefinitionId; Xform = transform; }
        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.InstanceReference;
        /// <summary>The box of the definition's objects through the transform (of the active document's definition).</summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var d = RhinoDoc.ActiveDoc?.InstanceDefinitions.FindId(ParentIdefId);
            var box = BoundingBox.Empty;
            if (d != null) foreach (var o in d.Objects) box.Union(o.Geometry.GetBoundingBox(Xform));
            return box;
        }
        public override bool Transform(Transform x) { Xform = x * Xform; return true; }
        protected override GeometryBase DuplicateCore() => new InstanceReferenceGeometry(ParentIdefId, Xform);
    }
}
