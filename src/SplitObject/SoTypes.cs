/*
 * Holds the data a split produces: each piece keeps its outline, holes, labels and group index,
 * and answers point-in-piece and distance-to-edge queries; SoResult gathers the counts and created
 * object ids for reporting.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Acute.Cmd.SplitObject
{
    /// <summary>One result piece.</summary>
    public class SoPiece
    {
        public Curve Outer;                                // outer ring
        public List<Curve> Inner = new List<Curve>();     // holes inside the ring
        public List<GeometryBase> Labels = new List<GeometryBase>(); // piece labels
        public int Strip;                                  // strip/group index
        public BoundingBox Box;
        // Anchor for the measurement label (point with the most clearance on the piece).
        public Point2d? Roomy;
        public double RoomyClear;
        public List<Guid> Followers = new List<Guid>();
        /// <summary>
        /// A point counts only if it lies in Box, strictly inside Outer and outside every hole; a
        /// point on a hole edge within tol is rejected.
        /// </summary>
        public bool Contains(Point2d p, double tol)
        {
            var q = new Point3d(p.X, p.Y, 0);
            if (!Box.Contains(q)) return false;
            if (Outer.Contains(q, Plane.WorldXY, tol) != PointContainment.Inside) return false;
            foreach (var h in Inner)
                if (h.Contains(q, Plane.WorldXY, tol) != PointContainment.Outside) return false;
            return true;
        }
        /// <summary>
        /// Returns the smallest distance from p to Outer or any hole curve, or 1e18 if no closest
        /// point is found.
        /// </summary>
        public double Clearance(Point2d p)
        {
            var q = new Point3d(p.X, p.Y, 0); double best = 1e18; double t;
            if (Outer.ClosestPoint(q, out t)) best = Math.Min(best, Outer.PointAt(t).DistanceTo(q));
            foreach (var h in Inner) if (h.ClosestPoint(q, out t)) best = Math.Min(best, h.PointAt(t).DistanceTo(q));
            return best;
        }
    }

    /// <summary>Counts for the status line.</summary>
    public class SoResult
    {
        public int Cuts, Pieces, Labels, Unsplit, NewObjects, Oversize, Followed, PartNoDeleted;
        public List<Guid> Ids = new List<Guid>();
        public string Error;
    }
}
