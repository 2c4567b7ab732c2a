/*
 * The direction arithmetic of the enhanced copy: the displacement picked by two points is read per
 * world axis, the axis with the largest share is the default direction, and a typed distance turns
 * into the copy offset. Along an axis the offset points to the side the end point lies on, along
 * the line it follows the two points; a negative distance copies to the opposite side.
 */
using System;
using Rhino.Geometry;

namespace Acute.Cmd.EnhancedCopy
{
    public static class EnhancedCopy
    {
        /// <summary>Component i (0 = X, 1 = Y, 2 = Z) of the displacement, with its sign.</summary>
        public static double Comp(Vector3d d, int i)
        {
            return i == 0 ? d.X : i == 1 ? d.Y : d.Z;
        }

        public static string AxisName(int i)
        {
            return i == 0 ? "X" : i == 1 ? "Y" : "Z";
        }

        /// <summary>Index of the component with the largest magnitude; ties go to the earlier axis.</summary>
        public static int MaxAxis(Vector3d d)
        {
            int big = 0;
            for (int i = 1; i < 3; i++)
                if (Math.Abs(Comp(d, i)) > Math.Abs(Comp(d, big))) big = i;
            return big;
        }

        /// <summary>The distance the dialog starts with: the two points' distance along the line,
        /// otherwise the size of the largest component.</summary>
        public static double DefaultDist(Vector3d d, bool alongLine)
        {
            return alongLine ? d.Length : Math.Abs(Comp(d, MaxAxis(d)));
        }

        /// <summary>The copy offset for a distance; Vector3d.Unset when the points give no direction.</summary>
        public static Vector3d Offset(Vector3d d, bool alongLine, double dist)
        {
            if (!d.IsValid || d.IsTiny(1e-12)) return Vector3d.Unset;
            if (alongLine)
            {
                var u = d;
                if (!u.Unitize()) return Vector3d.Unset;
                return new Vector3d(u.X * dist, u.Y * dist, u.Z * dist);
            }
            int a = MaxAxis(d);
            double s = Comp(d, a) < 0 ? -dist : dist;
            return new Vector3d(a == 0 ? s : 0, a == 1 ? s : 0, a == 2 ? s : 0);
        }
    }
}
