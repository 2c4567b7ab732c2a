/*
 * Measures the length of a selected object. Curves use their arc length. Solids and meshes use
 * their bounding-box extent along their longest straight edge, and fall back to the largest side
 * of their world bounding box. Any exception or unsupported type gives 0.
 */
using Rhino.Geometry;

namespace Acute.Cmd.TubeNesting {
    // 量每个挑选物件真正的长度, 线、方通(实体/网格/细分)都可以测。
    public static class TubeMeasure {
        public static double LengthOf(Rhino.Geometry.GeometryBase g) {
            try {
                if (g is Curve c) return c.GetLength();
                if (g is Rhino.Geometry.Extrusion ex) {
                    var eb = ex.ToBrep();
                    return eb != null ? BrepLength(eb) : ex.PathStart.DistanceTo(ex.PathEnd);
                }
                if (g is Brep b) return BrepLength(b);
                if (g is SubD sd) { var sb = sd.ToBrep(); if (sb != null) return BrepLength(sb); }
                // A mesh with no topology edges passes Unset and goes straight to the fallback.
                if (g is Mesh m) return LongestAxisLength(g, m.TopologyEdges.Count > 0 ? MeshLongestEdge(m) : Vector3d.Unset);
            } catch { }
            return 0;
        }

        static double BrepLength(Brep b) {
            var dir = Vector3d.Unset; double best = 0;
            foreach (var e in b.Edges) {
                // Only edges straight within the tolerance give a direction; if none qualify, dir
                // stays Unset.
                if (e.IsLinear(1.490116119385e-07)) {
                    double l = e.PointAtStart.DistanceTo(e.PointAtEnd);
                    if (l > best) { best = l; dir = e.PointAtEnd - e.PointAtStart; }
                }
            }
            return LongestAxisLength(b, dir);
        }

        static Vector3d MeshLongestEdge(Mesh m) {
            var dir = Vector3d.Unset; double best = 0;
            for (int i = 0; i < m.TopologyEdges.Count; i++) {
                var ln = m.TopologyEdges.EdgeLine(i);
                if (ln.Length > best) { best = ln.Length; dir = ln.Direction; }
            }
            return dir;
        }

        // 沿指定方向量包围盒长度。
        static double LongestAxisLength(Rhino.Geometry.GeometryBase g, Vector3d dir) {
            // Unset is not valid, so a missing direction skips to the world box.
            if (dir.IsValid && dir.Unitize()) {
                var xAxis = Vector3d.CrossProduct(Vector3d.ZAxis, dir);
                if (!xAxis.Unitize()) xAxis = Vector3d.CrossProduct(Vector3d.XAxis, dir);
                xAxis.Unitize();
                // The plane's X axis is the tube direction, so the X extent of the box is the
                // length. When the direction is vertical, the Z cross product fails and the X axis
                // is used instead.
                var plane = new Plane(Point3d.Origin, dir, xAxis);
                var bb = g.GetBoundingBox(plane);
                if (bb.IsValid) return bb.Max.X - bb.Min.X;
            }
            // A 3000 tube lying at 45° in XY has world box sides of about 2121, which is why the
            // axis box is tried first.
            var tight = g.GetBoundingBox(true);
            if (!tight.IsValid) return 0;
            var diag = tight.Diagonal;
            return System.Math.Max(diag.X, System.Math.Max(diag.Y, diag.Z));
        }
    }
}
