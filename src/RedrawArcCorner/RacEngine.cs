/*
 * Plain data types for redrawing arc corners: options with their default tolerances, a result
 * holding counts, maximum deviation and radii, and a line record whose J0 and J1 start at -1 and
 * whose Inf spans P to P+D.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace Acute.Cmd.RedrawArcCorner
{
    // ─── 公共类型 ───
    public class RacOptions
    {
        public double FixedR;
        public double Tol = 0.01;
        public double MinLine = 10.0;
        public double Round = 0.5;
    }

    public class RacResult
    {
        public bool Ok;
        public string Error;
        public Curve Curve;
        public int Lines, Arcs, Sharp;
        public double MaxDev;
        public List<double> Radii = new List<double>();
    }

    public class RacLine
    {
        public int I0, I1;
        public int J0 = -1, J1 = -1;
        public Point3d P;
        public Vector3d D;
        public Line Inf { get { return new Line(P, P + D); } }
    }
}
