/*
 * Stand-in for the host API's boundary representations (Rhino.Geometry.Brep): planar-faced solids
 * and surfaces, each face a closed polygon (outer loop). Edges shared by two faces are interior;
 * edges of one face are naked. Area, volume and boxes are real for such shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class Brep : GeometryBase
    {
        internal readonly List<Polyline> FaceLoops = new List<Polyline>();
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Brep;

        /// <summary>A closed box from its eight corners (as BoundingBox.GetCorners orders them).</summary>
        public static Brep CreateFromBox(IEnumerable<Point3d> corners)
        {
            var c = corners.ToArray(); if (c.Length != 8) return null;
            var b = new Brep();
            int[][] f = { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
            foreach (var q in f) b.FaceLoops.Add(new Polyline(q.Select(i => c[i]).Concat(new[] { c[q[0]] })));
            return b;
        }
        public static Brep CreateFromBox(BoundingBox box) => CreateFromBox(box.GetCorners());

        public int FaceCount => FaceLoops.Count;
        public bool IsSolid => FaceLoops.Count > 0 && NakedEdges().Count == 0;
        public override bool IsValid => FaceLoops.Count > 0;

        List<Line> NakedEdges()
        {
            var all = FaceLoops.SelectMany(l => l.GetSegments()).ToList();
            return all.Where(e => all.Count(o => Same(o, e)) == 1).ToList();
        }
        static bool Same(Line a, Line b) =>
            (a.From.DistanceTo(b.From) < 1e-9 && a.To.DistanceTo(b.To) < 1e-9) || (a.From.DistanceTo(b.To) < 1e-9 && a.To.DistanceTo(b.From) < 1e-9);

        public Curve[] DuplicateNakedEdgeCurves(bool nakedOuter, bool nakedInner) => NakedEdges().Select(e => (Curve)new LineCurve(e)).ToArray();
        public Curve[] DuplicateEdgeCurves() => DuplicateEdgeCurves(false);
        public Curve[] DuplicateEdgeCurves(bool nakedOnly)
        {
            if (nakedOnly) return DuplicateNakedEdgeCurves(true, true);
            var r = new List<Line>();
            foreach (var e in FaceLoops.SelectMany(l => l.GetSegments())) if (!r.Any(o => Same(o, e))) r.Add(e);
            return r.Select(e => (Curve)new LineCurve(e)).ToArray();
        }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(FaceLoops.SelectMany(l => l));
        public override bool Transform(Transform x) { foreach (var l in FaceLoops) l.Transform(x); return true; }
        protected override GeometryBase DuplicateCore() { var b = new Brep(); foreach (var l in FaceLoops) b.FaceLoops.Add(l.Duplicate()); return b; }
        public Brep DuplicateBrep() => (Brep)Duplicate();
        /// <summary>One planar face per face loop; each face has its one outer loop.</summary>
        public IList<BrepFace> Faces => FaceLoops.Select(l => new BrepFace(l)).ToList();
        public IList<BrepLoop> Loops => FaceLoops.Select(l => new BrepLoop(l)).ToList();
    }

    public enum BrepLoopType { Unknown = 0, Outer = 1, Inner = 2, Slit = 3, CurveOnSurface = 4, PointOnSurface = 5 }

    public class BrepLoop
    {
        readonly Polyline _pl;
        internal BrepLoop(Polyline pl) { _pl = pl; }
        public BrepLoopType LoopType => BrepLoopType.Outer;
        public Curve To3dCurve() => new PolylineCurve(_pl);
    }

    /// <summary>A planar face: u, v are coordinates in the plane of its loop.</summary>
    public class BrepFace
    {
        readonly Plane _plane;
        internal BrepFace(Polyline pl)
        {
            var n = Vector3d.Zero; // Newell normal: follows the loop's winding
            for (int i = 0; i + 1 < pl.Count; i++) n += Vector3d.CrossProduct(pl[i] - pl[0], pl[i + 1] - pl[0]);
            _plane = new Plane(pl[0], n);
        }
        public bool ClosestPoint(Point3d p, out double u, out double v) => _plane.ClosestParameter(p, out u, out v);
        public Vector3d NormalAt(double u, double v) => _plane.ZAxis;
    }
}
