/*
 * Stand-in for the host API's curve/plane against Brep operations (Curve.PullToBrepFace,
 * Intersection.CurveBrep, CurveBrepFace, BrepPlane). Real for planar faces: a curve crossing a
 * face's plane meets it where the crossing lies on the face; a curve lying in the plane overlaps it
 * in the pieces between its crossings with the loops whose middles are on the face; a plane cuts a
 * planar face in the stretches of their common line inside the loops. Curved faces are taken by
 * their sampled surface points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Intersect;

namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        /// <summary>The curve pulled onto the face: projected to a planar face's plane and kept where it lies on the face.</summary>
        public static Curve[] PullToBrepFace(Curve curve, BrepFace face, double tolerance)
        {
            if (curve == null || face == null) return new Curve[0];
            double tol = Math.Max(tolerance, 1e-6);
            if (face.TryGetPlane(out Plane pl, 1e-6)) return Intersection.PiecesOnFace(OntoPlane(curve, pl), face, pl, tol).ToArray();
            var d = curve.Domain;
            var pts = Enumerable.Range(0, 65).Select(i => { var p = curve.PointAt(d.ParameterAt(i / 64.0)); face.ClosestPoint(p, out double u, out double v); return face.PointAt(u, v); });
            return new Curve[] { new PolylineCurve(pts) };
        }
        /// <summary>The curve dropped onto the plane (a copy as it is when it lies there already).</summary>
        internal static Curve OntoPlane(Curve c, Plane pl) =>
            c.Sample().All(p => Math.Abs(pl.DistanceTo(p)) <= 1e-9) ? c.DuplicateCurve() : ProjectToPlane(c, pl);
    }
}

namespace Rhino.Geometry.Intersect
{
    public static partial class Intersection
    {
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            overlapCurves = new Curve[0]; intersectionPoints = new Point3d[0];
            if (curve == null || brep == null) return false;
            var oc = new List<Curve>(); var ip = new List<Point3d>();
            foreach (var f in brep.F)
            {
                if (!CurveBrepFace(curve, f, tolerance, out Curve[] o, out Point3d[] p)) continue;
                oc.AddRange(o);
                foreach (var q in p) if (!ip.Any(x => x.DistanceTo(q) <= Math.Max(tolerance, 1e-9))) ip.Add(q);
            }
            overlapCurves = oc.ToArray(); intersectionPoints = ip.ToArray(); return true;
        }

        public static bool CurveBrepFace(Curve curve, BrepFace face, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            overlapCurves = new Curve[0]; intersectionPoints = new Point3d[0];
            if (curve == null || face == null) return false;
            double tol = Math.Max(tolerance, 1e-9);
            var pts = new List<Point3d>();
            if (face.TryGetPlane(out Plane pl, 1e-6))
            {
                var s = curve.Sample();
                if (s.All(p => Math.Abs(pl.DistanceTo(p)) <= tol)) { overlapCurves = PiecesOnFace(curve, face, pl, tol).ToArray(); return true; }
                for (int i = 0; i + 1 < s.Count; i++)
                {
                    double d0 = pl.DistanceTo(s[i]), d1 = pl.DistanceTo(s[i + 1]);
                    if ((d0 > tol && d1 > tol) || (d0 < -tol && d1 < -tol)) continue;
                    var x = Math.Abs(d0 - d1) < 1e-300 ? s[i] : s[i] + (s[i + 1] - s[i]) * (d0 / (d0 - d1));
                    // Refine onto the true curve: alternate closest points of curve and plane.
                    for (int k = 0; k < 30; k++) { curve.ClosestPoint(pl.ClosestPoint(x), out double t); var y = curve.PointAt(t); if (y.DistanceTo(x) < 1e-13) { x = y; break; } x = y; }
                    if (Math.Abs(pl.DistanceTo(x)) > tol) continue;
                    if (face.Relation(x, pl) == PointFaceRelation.Exterior) continue;
                    if (!pts.Any(q => q.DistanceTo(x) <= tol)) pts.Add(x);
                }
            }
            else
            {
                var s = curve.Sample();
                for (int i = 0; i < s.Count; i++)
                {
                    face.ClosestPoint(s[i], out double u, out double v);
                    if (face.PointAt(u, v).DistanceTo(s[i]) <= tol && !pts.Any(q => q.DistanceTo(s[i]) <= tol)) pts.Add(s[i]);
                }
            }
            intersectionPoints = pts.ToArray(); return true;
        }

        /// <summary>Pieces of a curve in the face's plane that lie on the face, split where it crosses the loops.</summary>
        internal static List<Curve> PiecesOnFace(Curve curve, BrepFace face, Plane pl, double tol)
        {
            var ts = new List<double>();
            foreach (var seg in face.Lp.SelectMany(l => l))
            {
                var ev = CurveCurve(curve, seg, tol, tol);
                if (ev == null) continue;
                foreach (var e in ev) { ts.Add(e.ParameterA); if (e.IsOverlap) ts.Add(e.OverlapA.T1); }
            }
            var d = curve.Domain;
            ts = ts.Where(t => t > d.Min + 1e-9 && t < d.Max - 1e-9).Distinct().OrderBy(t => t).ToList();
            var pieces = ts.Count == 0 ? new[] { curve.DuplicateCurve() } : curve.Split(ts);
            var r = new List<Curve>();
            foreach (var p in pieces ?? new Curve[0])
            {
                if (p == null || p.GetLength() <= tol) continue;
                var m = p.PointAt(p.Domain.Mid);
                if (face.Relation(m, pl) != PointFaceRelation.Exterior) r.Add(p);
            }
            var j = Curve.JoinCurves(r, tol);
            return j == null ? r : j.ToList();
        }

        /// <summary>The common line of two planes as a segment reaching past both boxes; null when parallel.</summary>
        internal static Curve PlanesLine(Plane a, Plane b, BoundingBox boxA, BoundingBox boxB)
        {
            var dir = Vector3d.CrossProduct(a.ZAxis, b.ZAxis);
            if (dir.Length < 1e-9) return null;
            dir.Unitize();
            var inA = Vector3d.CrossProduct(dir, a.ZAxis);
            double den = inA * b.ZAxis; if (Math.Abs(den) < 1e-300) return null;
            var p0 = a.Origin + inA * (-b.DistanceTo(a.Origin) / den);
            var bb = BoundingBox.Union(boxA, boxB);
            double size = bb.Diagonal.Length + p0.DistanceTo(bb.Center) + 1;
            return new LineCurve(p0 - dir * size, p0 + dir * size);
        }

        /// <summary>Where the plane cuts the Brep: per planar face, the stretches of the common line inside the loops, joined.</summary>
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            intersectionCurves = new Curve[0]; intersectionPoints = new Point3d[0];
            if (brep == null) return false;
            double tol = Math.Max(tolerance, 1e-9);
            var segs = new List<Curve>();
            foreach (var f in brep.F)
            {
                if (f.TryGetPlane(out Plane fp, 1e-6))
                {
                    var line = PlanesLine(fp, plane, f.GetBoundingBox(true), f.GetBoundingBox(true));
                    if (line == null) continue; // parallel or in the plane: no crossing line
                    segs.AddRange(PiecesOnFace(line, f, fp, tol).Where(c => c.GetLength() > tol));
                }
                else
                {
                    var iso = Enumerable.Range(0, 33).Select(i => f.IsoCurve(1, f.Domain(0).ParameterAt(i / 32.0)));
                    var pts = new List<Point3d>();
                    foreach (var c in iso)
                    {
                        Point3d a = c.PointAtStart, b = c.PointAtEnd; double da = plane.DistanceTo(a), db = plane.DistanceTo(b);
                        if (da * db <= 0 && Math.Abs(da - db) > 1e-300) pts.Add(a + (b - a) * (da / (da - db)));
                    }
                    if (pts.Count > 1) segs.Add(new PolylineCurve(pts));
                }
            }
            if (segs.Count == 0) return true;
            intersectionCurves = Curve.JoinCurves(segs, tol) ?? segs.ToArray();
            return true;
        }
    }
}
