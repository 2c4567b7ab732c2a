/*
 * Stand-in for the host API's component index (Rhino.Geometry.ComponentIndex): which part of an
 * object (a Brep face, edge, ...) a pick or a closest-point query refers to. The whole object is
 * (InvalidType, -1).
 */
namespace Rhino.Geometry
{
    public enum ComponentIndexType
    {
        InvalidType = 0, BrepVertex = 1, BrepEdge = 2, BrepFace = 3, BrepTrim = 4, BrepLoop = 5,
        MeshVertex = 11, MeshTopologyVertex = 12, MeshTopologyEdge = 13, MeshFace = 14, MeshNgon = 15,
        InstanceDefinitionPart = 21, PolycurveSegment = 31, PointCloudPoint = 41, GroupMember = 51,
        ExtrusionBottomProfile = 61, ExtrusionTopProfile = 62, ExtrusionWallEdge = 63, ExtrusionWallSurface = 64, ExtrusionCapSurface = 65, ExtrusionPath = 66,
        DimLinearPoint = 100, DimRadialPoint = 101, DimAngularPoint = 102, DimOrdinatePoint = 103, DimTextPoint = 104,
        NoType = 268435455
    }

    public struct ComponentIndex
    {
        public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
        public ComponentIndexType ComponentIndexType { get; }
        public int Index { get; }
        public static ComponentIndex Unset => new ComponentIndex(ComponentIndexType.InvalidType, -1);
        public bool IsUnset() => ComponentIndexType == ComponentIndexType.InvalidType && Index == -1;
        public override string ToString() => ComponentIndexType + "(" + Index + ")";
    }
}
