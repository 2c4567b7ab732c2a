// SCAFFOLD ONLY: to be filled as the stand-in for the host API's surfaces, extrusions, meshes and Brep parts.
namespace Rhino.Geometry {
  public abstract class Surface : GeometryBase {} public abstract class NurbsSurface : Surface {} public abstract class Extrusion : Surface {}
  public abstract class Mesh : GeometryBase {} public abstract class SubD : GeometryBase {} public abstract class PointCloud : GeometryBase {}
  public class BrepEdge {} public class BrepTrim {} public class BrepVertex {}
}
