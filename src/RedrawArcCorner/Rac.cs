/*
 * Rebuilds a planar curve as straight segments joined by tangent arcs or sharp corners. Redraw
 * samples the curve densely, splits the samples into maximal straight runs with Greedy, decides in
 * Classify which runs count as lines, and merges collinear neighbours in BuildLines. For a closed
 * curve, the samples are first rotated so that the seam falls inside the longest run. Each line
 * then gets an anchor point and a fitted direction, Corner fits a vertex and radius between each
 * pair of neighbouring lines, and the tangent points are stitched into one polyline or polycurve.
 * Every failure is returned as an error message in RacResult rather than thrown.
 */
namespace Acute.Cmd.RedrawArcCorner
{
    using System;
    using System.Collections.Generic;
    using Rhino.Geometry;

    public static class Rac
    {
        /// <summary>
        /// RacResult is filled in as the work proceeds; Ok is set true only on the single-line
        /// exits and after the final curve validates.
        /// </summary>
        public static RacResult Redraw(Curve c, RacOptions o, double absTol)
        {
            RacResult R = new RacResult();
            if(c == null || !c.IsValid){R.Error="曲线无效"; return R;}
            // The floor keeps later divisions by tol, and the squared tolerances, away from zero.
            double tol = Math.Max(o.Tol, 1e-9);
            double len = c.GetLength();
            if(len <= tol*4){R.Error="曲线太短"; return R;}
            bool closed = c.IsClosed;
            if(!closed && c.IsLinear(tol)){R.Ok=true; R.Lines=1; R.Curve=new LineCurve(c.PointAtStart,c.PointAtEnd); return R;}
            Plane pl; if(!c.TryGetPlane(out pl, Math.Max(absTol,tol))){R.Error="曲线不在一个平面上"; return R;}
            // This aims for one sample about every 2·tol along the curve, clamped to 400–20000;
            // e.g. length 100 with tol 0.01 gives 5000 samples, while length 1 gives 50, which is
            // raised to 400.
            int n = (int)Math.Ceiling(len/(tol*2));
            n = Math.Max(400, Math.Min(20000, n));
            List<double> ts;
            List<Point3d> pts = Sample(c, n, closed, out ts);
            if(pts==null || pts.Count<3){R.Error="采样失败"; return R;}
            List<Point3d> seq; List<int[]> raw; List<bool> isL;
            if(!closed)
            {
                seq = pts;
                raw = Greedy(seq, tol);
                isL = Classify(seq, raw, o, false);
            }
            else
            {
                // The samples are treated as a loop by appending the first point. The longest
                // straight run found decides where the loop is cut, so the seam lies in the middle
                // of a straight line instead of inside a corner.
                int m0 = pts.Count;
                List<Point3d> d2 = new List<Point3d>(pts); d2.Add(pts[0]);
                List<int[]> raw2 = Greedy(d2, tol);
                int best=-1; double bestLen=0;
                for(int i=0;i<raw2.Count;i++){ double d=d2[raw2[i][0]].DistanceTo(d2[raw2[i][1]]); if(d>bestLen){bestLen=d;best=i;} }
                if(best<0 || bestLen<o.MinLine){R.Error="没找到直线段(全是弯的)"; return R;}
                // This is the midpoint index of the longest run, wrapped by m0 because index m0 of
                // d2 is the same point as index 0.
                int mid=(raw2[best][0]+raw2[best][1])/2%m0;
                seq = new List<Point3d>(m0+1);
                List<double> ts2 = new List<double>(m0+1);
                // seq gets m0+1 points that start and end on the same sample, and ts is rotated in
                // step so that parameters still match points when Corner trims the curve.
                for(int k=0;k<=m0;k++){ int idx=(mid+k)%m0; seq.Add(pts[idx]); ts2.Add(ts[idx]); }
                ts = ts2;
                raw = Greedy(seq, tol);
                isL = Classify(seq, raw, o, true);
            }
            List<RacLine> lines = BuildLines(seq, raw, isL, closed);
            // Lists each line's index range and chord length; as a static field it holds only the
            // last call's result.
            Debug = string.Join(" | ", System.Linq.Enumerable.Select(lines, L2 => L2.I0+"-"+L2.I1+":"+F(seq[L2.I0].DistanceTo(seq[L2.I1]))));
            if(lines.Count==0){R.Error="没找到直线段(全是弯的)"; return R;}
            int last = seq.Count-1;
            if(!closed)
            {
                // An open curve must begin and end on a straight line, because its first and last
                // lines are anchored at the curve's endpoints.
                if(lines[0].I0!=0){R.Error="线的开头一截是弯的, 不是直线"; return R;}
                if(lines[lines.Count-1].I1!=last){R.Error="线的结尾一截是弯的, 不是直线"; return R;}
            }
            else
            {
                // The first and last lines touch the seam from either side. The last line's sample
                // range is moved into J0/J1 of the first line so both pieces feed a single line,
                // and the last line is then removed from the list.
                if(lines.Count<2 || lines[0].I0!=0 || lines[lines.Count-1].I1!=last){R.Error="闭合线没拆出直线段"; return R;}
                RacLine end = lines[lines.Count-1];
                lines[0].J0 = end.I0; lines[0].J1 = end.I1;
                lines.RemoveAt(lines.Count-1);
                if(lines.Count<2){R.Error="闭合线只有一条直线, 没有角可倒"; return R;}
            }
            for(int L = 0; L < lines.Count; L++)
            {
                RacLine Ln = lines[L];
                // Direction samples include the wrapped piece when J0 is set, and the hint runs
                // from that piece's start to the line's end, so the fitted direction follows the
                // drawing order.
                List<Point3d> dir = new List<Point3d>();
                for(int i=Ln.I0;i<=Ln.I1;i++) dir.Add(seq[i]);
                if(Ln.J0>=0) for(int i=Ln.J0;i<=Ln.J1;i++) dir.Add(seq[i]);
                Vector3d hint = Ln.J0>=0 ? seq[Ln.I1]-seq[Ln.J0] : seq[Ln.I1]-seq[Ln.I0];
                // With a single line on an open curve there is no corner; this check sits inside
                // the loop but fires on its first pass.
                if(!closed && lines.Count==1)
                {
                    R.Ok=true; R.Lines=1; R.Curve=new LineCurve(seq[0], seq[last]); return R;
                }
                bool isFirst = !closed && L==0;
                bool isLast = !closed && L==lines.Count-1;
                Point3d end;
                // The end lines of an open curve are anchored at the curve's endpoints so the
                // redrawn curve keeps its ends; every other line passes through the centroid of
                // its samples.
                if(isFirst) end = seq[0];
                else if(isLast) end = seq[last];
                else
                {
                    double sx=0,sy=0,sz=0; foreach(Point3d q in dir){sx+=q.X;sy+=q.Y;sz+=q.Z;}
                    end = new Point3d(sx/dir.Count,sy/dir.Count,sz/dir.Count);
                }
                Ln.P = end;
                Ln.D = Principal(dir, end, hint);
            }
            // An open curve with k lines has k−1 corners, while a closed one has k, the last
            // joining lines[k−1] back to lines[0].
            int cnt = closed ? lines.Count : lines.Count-1;
            Point3d[] T0 = new Point3d[cnt], T1 = new Point3d[cnt];
            Arc?[] Arcs = new Arc?[cnt];
            for(int L=0;L<cnt;L++)
            {
                RacLine A = lines[L];
                RacLine B = lines[(L+1)%lines.Count];
                int aHi = A.J0>=0 && L==0 ? A.I1 : A.I1;
                int aLo = A.I0;
                int bLo, bHi;
                // The gap of the closing corner lies at the end of seq, inside the J0..J1 range of
                // lines[0].
                if(closed && L==cnt-1){ bLo=B.J0; bHi=B.J1; }
                else { bLo=B.I0; bHi=B.I1; }
                if(closed && L==0){ aLo = A.I0; }
                double dev; string why;
                // Corner receives A's end index and B's start index as the gap bounds, plus A.I0
                // and B's far end as limits for collecting nearby samples.
                if(!Corner(c, ts, seq, A, B, aLo, aHi, bLo, bHi, o, len, out T0[L], out T1[L], out Arcs[L], out dev, out why))
                {
                    R.Error = "第 "+(L+1)+" 个角: "+why; return R;
                }
                R.MaxDev = Math.Max(R.MaxDev, dev);
                // A corner without an arc is sharp, with both tangent points on the vertex.
                if(Arcs[L].HasValue){ R.Arcs++; R.Radii.Add(Arcs[L].Value.Radius); } else R.Sharp++;
            }
            List<Curve> parts = new List<Curve>();
            for(int L=0;L<lines.Count;L++)
            {
                Point3d a, b;
                if(closed){ a = T1[(L-1+cnt)%cnt]; b = T0[L]; }
                else { a = L==0 ? seq[0] : T1[L-1]; b = L==lines.Count-1 ? seq[last] : T0[L]; }
                // If the end point lies more than tol behind the start along the line's direction,
                // the arcs at the line's two ends overlap.
                if((b-a)*lines[L].D < -tol){R.Error="第 "+(L+1)+" 段直线不够长, 放不下两头的圆角(半径太大?)"; return R;}
                // Zero-length pieces are skipped, as happens when two arcs meet exactly or the
                // tangent points of a sharp corner coincide.
                if(a.DistanceTo(b) > Math.Max(absTol,1e-9)){ parts.Add(new LineCurve(a,b)); R.Lines++; }
                // The arc of corner L follows line L, so on a closed curve the last line is
                // followed by the closing arc.
                if(L<cnt && Arcs[L].HasValue){ parts.Add(new ArcCurve(Arcs[L].Value)); }
            }
            if(parts.Count==0){R.Error="重绘结果为空"; return R;}
            Curve outc;
            // Without arcs, the parts are chained by their endpoints into a polyline, and a closed
            // result has its last vertex set onto its first.
            if(R.Arcs==0)
            {
                Polyline pl2 = new Polyline();
                pl2.Add(parts[0].PointAtStart);
                for(int k=0;k<parts.Count;k++) pl2.Add(parts[k].PointAtEnd);
                if(closed) pl2[pl2.Count-1] = pl2[0];
                outc = new PolylineCurve(pl2);
            }
            else
            {
                PolyCurve pc = new PolyCurve();
                for(int k=0;k<parts.Count;k++) pc.Append(parts[k]);
                if(closed && !pc.IsClosed) pc.MakeClosed(Math.Max(absTol,tol));
                outc = pc;
            }
            if(outc==null || !outc.IsValid){R.Error="接成的曲线无效"; return R;}
            R.Curve = outc; R.Ok = true;
            return R;
        }
        /// <summary>
        /// Returns points at n equal-length divisions with their parameters in ts, in the same
        /// order. Open curves are made to include both endpoints, and closed ones drop the repeated
        /// closing point. Returns null when the division fails.
        /// </summary>
        static List<Point3d> Sample(Curve c, int n, bool closed, out List<double> ts)
        {
            ts = null;
            double[] p = c.DivideByCount(n, true);
            if(p==null) return null;
            ts = new List<double>(p);
            List<Point3d> q = new List<Point3d>(p.Length+1);
            foreach(double t in p) q.Add(c.PointAt(t));
            if(!closed)
            {
                if(q[0].DistanceTo(c.PointAtStart)>1e-9){ q.Insert(0,c.PointAtStart); ts.Insert(0,c.Domain.T0); }
                if(q[q.Count-1].DistanceTo(c.PointAtEnd)>1e-9){ q.Add(c.PointAtEnd); ts.Add(c.Domain.T1); }
            }
            else if(q.Count>1 && q[q.Count-1].DistanceTo(q[0])<1e-9){ q.RemoveAt(q.Count-1); ts.RemoveAt(ts.Count-1); }
            return q;
        }
        /// <summary>
        /// Splits the chain into consecutive runs that share end indices, each as long as Grow
        /// allows, so the runs cover 0 to Count−1 without gaps; e.g. [0,37],[37,40],[40,399].
        /// </summary>
        public static List<int[]> Greedy(List<Point3d> s, double tol)
        {
            List<int[]> runs = new List<int[]>();
            int n = s.Count-1;
            int i=0;
            while(i<n)
            {
                int j = Grow(s,i,tol);
                runs.Add(new int[]{i,j});
                i=j;
            }
            return runs;
        }
        /// <summary>
        /// Tests i+2, i+4, i+8… until a test fails or the end is reached, then binary-searches
        /// between the last index that fits and the first that fails. Index i+1 is accepted without
        /// a test, so every run advances at least one sample. A fitting index beyond the first
        /// failing one is never reached.
        /// </summary>
        static int Grow(List<Point3d> s, int i, double tol)
        {
            int n = s.Count-1;
            int lo = i+1;
            if(lo>=n) return n;
            int step=2;
            int hi;
            while(true)
            {
                int cand = i+step;
                if(cand>=n)
                {
                    if(Fits(s,i,n,tol)) return n;
                    hi=n; break;
                }
                if(Fits(s,i,cand,tol)){ lo=cand; step*=2; } else { hi=cand; break; }
            }
            while(hi-lo>1)
            {
                int mid=(lo+hi)/2;
                if(Fits(s,i,mid,tol)) lo=mid; else hi=mid;
            }
            return lo;
        }
        /// <summary>
        /// Every sample strictly between i and j must lie within tol of the chord s[i]–s[j] and
        /// project onto it no more than tol past either end, which rejects runs that double back.
        /// </summary>
        static bool Fits(List<Point3d> s, int i, int j, double tol)
        {
            Point3d a = s[i];
            Vector3d d = s[j]-a;
            double len = d.Length;
            // A near-zero chord has no direction, so it fits only when there are no interior
            // points.
            if(len<1e-12) return j-i<=1;
            d/=len;
            double tt = tol*tol;
            for(int k=i+1;k<j;k++)
            {
                Vector3d w = s[k]-a;
                double along = w*d;
                if(along<-tol || along>len+tol) return false;
                Point3d pl = a+d*along;
                if((s[k]-pl).SquareLength > tt) return false;
            }
            return true;
        }
        /// <summary>
        /// Returns one flag per run: flagged runs become RacLines, and the unflagged runs between
        /// them form the corner gaps.
        /// </summary>
        static List<bool> Classify(List<Point3d> s, List<int[]> raw, RacOptions o, bool closed)
        {
            int n = raw.Count;
            List<bool> isL = new List<bool>(n);
            for(int i=0;i<n;i++)
                isL.Add(s[raw[i][0]].DistanceTo(s[raw[i][1]]) >= o.MinLine);
            // On a closed curve, the first and last runs touch the seam that was placed inside the
            // longest run, so they are always kept as lines.
            if(closed && n>0){ isL[0]=true; isL[n-1]=true; }
            List<bool> result = new List<bool>(isL);
            double spacing = s.Count>1 ? s[0].DistanceTo(s[1]) : 0;
            // A short run flanked by lines is promoted to a line when it spans at least two sample
            // steps and its chord exceeds cap, the larger of 4·Tol and 2.5 sample spacings. A
            // missing neighbour counts as a line only on an open curve.
            double cap = Math.Max(o.Tol*4, spacing*2.5);
            for(int i=0;i<n;i++)
            {
                if(isL[i]) continue;
                bool prevLine = i==0 ? !closed : isL[i-1];
                bool nextLine = i==n-1 ? !closed : isL[i+1];
                if(!prevLine || !nextLine) continue;
                if(raw[i][1]-raw[i][0] < 2) continue;
                if(s[raw[i][0]].DistanceTo(s[raw[i][1]]) <= cap) continue;
                result[i]=true;
            }
            // This repeats until nothing changes. Where two adjacent line runs bend by between
            // 0.3° and 20°, the shorter one is turned back into a gap run, unless it is a seam run
            // or its other neighbour is already a line.
            double oa = Math.Cos(0.3*Math.PI/180.0);
            double tillAngle = Math.Cos(20.0*Math.PI/180.0);
            bool removed=true;
            while(removed)
            {
                removed=false;
                for(int i=0;i+1<n;i++)
                {
                    if(!result[i] || !result[i+1]) continue;
                    Vector3d a = s[raw[i][1]]-s[raw[i][0]];
                    Vector3d b = s[raw[i+1][1]]-s[raw[i+1][0]];
                    double la = a.Length, lb = b.Length;
                    if(!a.Unitize() || !b.Unitize()) continue;
                    double cos = a*b;
                    if(cos >= oa || cos <= tillAngle) continue;
                    int drop = la<lb?i:i+1;
                    if(closed && (drop==0 || drop==n-1)) continue;
                    int keep = drop==i ? i-1 : i+2;
                    if(keep<0 || keep>=n || result[keep]) continue;
                    result[drop]=false;
                    removed=true;
                }
            }
            return result;
        }
        /// <summary>
        /// Extends the previous line instead of starting a new one when a run continues from its
        /// end index and turns less than 0.3°; runs separated by a gap always start a new line.
        /// </summary>
        static List<RacLine> BuildLines(List<Point3d> s, List<int[]> raw, List<bool> isLine, bool closed)
        {
            List<RacLine> res = new List<RacLine>();
            double oa = Math.Cos(0.3*Math.PI/180.0);
            for(int i=0;i<raw.Count;i++)
            {
                if(!isLine[i]) continue;
                int a = raw[i][0], b = raw[i][1];
                if(res.Count>0)
                {
                    RacLine last = res[res.Count-1];
                    if(last.I1==a)
                    {
                        Vector3d u1 = s[last.I1]-s[last.I0];
                        Vector3d u2 = s[b]-s[a];
                        u1.Unitize(); u2.Unitize();
                        if(u1*u2 > oa){ last.I1=b; continue; }
                    }
                }
                res.Add(new RacLine{I0=a, I1=b});
            }
            return res;
        }
        /// <summary>
        /// Runs power iteration on the 3×3 second-moment matrix of the points about b, starting
        /// from the hint, so 60 multiplications settle on the dominant direction. The result is
        /// flipped to agree with the hint, and the unit hint is returned if the matrix maps it to
        /// zero.
        /// </summary>
        static Vector3d Principal(List<Point3d> ps, Point3d b, Vector3d hint)
        {
            double sxx=0,sxy=0,sxz=0,syy=0,syz=0,szz=0;
            foreach(Point3d p in ps)
            {
                double x=p.X-b.X, y=p.Y-b.Y, z=p.Z-b.Z;
                sxx+=x*x; sxy+=x*y; sxz+=x*z;
                syy+=y*y; syz+=y*z; szz+=z*z;
            }
            Vector3d v = hint; if(!v.Unitize()) v = Vector3d.XAxis;
            for(int it=0; it<60; it++)
            {
                Vector3d nv = new Vector3d(sxx*v.X+sxy*v.Y+sxz*v.Z, sxy*v.X+syy*v.Y+syz*v.Z, sxz*v.X+syz*v.Y+szz*v.Z);
                if(!nv.Unitize()) break;
                v = nv;
            }
            Vector3d h2 = hint; h2.Unitize();
            if(v*h2 < 0) v = -v;
            return v;
        }
        /// <summary>
        /// Measures the distance to the line arriving at ta along ua, the line leaving tb along ub,
        /// and the arc if any; far exceeds twice the curve length, so both segments act as rays.
        /// </summary>
        static double DistComposite(Point3d p, Point3d ta, Vector3d ua, Point3d tb, Vector3d ub, Arc? arc, double far)
        {
            double d = new Line(ta - ua*far, ta).DistanceTo(p, true);
            d = Math.Min(d, new Line(tb, tb + ub*far).DistanceTo(p, true));
            if(arc.HasValue) d = Math.Min(d, arc.Value.ClosestPoint(p).DistanceTo(p));
            return d;
        }
        /// <summary>
        /// The tangent points sit d = r/tan(ang/2) from V, where ang is the opening angle between
        /// the lines; e.g. a 90° corner with r = 5 gives d = 5. A non-positive r gives a sharp
        /// corner with no arc.
        /// </summary>
        static bool Geom(Point3d V, Vector3d ua, Vector3d ub, double r, out Point3d ta, out Point3d tb, out Arc? arc)
        {
            arc = null;
            if(r<=0){ ta=V; tb=V; return true; }
            double ang = Vector3d.VectorAngle(-ua, ub);
            double d = r / Math.Tan(ang/2);
            ta = V - ua*d; tb = V + ub*d;
            Arc aa = new Arc(ta, ua, tb);
            if(!aa.IsValid) return false;
            arc = aa;
            return true;
        }
        /// <summary>
        /// g0..g1 is the gap between A and B, and aLo and bHi bound how far along the two lines
        /// samples are used. On success, ta and tb are the tangent points, arc is null for a sharp
        /// corner, and dev is the largest distance of a gap sample from the fitted shape.
        /// </summary>
        static bool Corner(Curve crv, List<double> tp, List<Point3d> s, RacLine A, RacLine B, int aLo, int g0, int g1, int bHi, RacOptions o, double curveLen, out Point3d ta, out Point3d tb, out Arc? arc, out double dev, out string why)
        {
            ta=tb=Point3d.Unset; arc=null; dev=0; why=null;
            double tol = Math.Max(o.Tol,1e-9);
            Vector3d ua = A.D, ub = B.D;
            double cr = ua*ub;
            double far = curveLen*2+1;
            if(cr > Math.Cos(0.3*Math.PI/180.0))
            {
                why = "两边的直线几乎同向, 中间那截不像圆角(可能中间夹着一条比「最短直线」还短的直线)"; return false;
            }
            // Directions within 1° of opposite form a U-turn end, which is fitted as a half circle
            // whose diameter is the perpendicular spacing of the two lines.
            if(cr < -Math.Cos(1.0*Math.PI/180.0))
            {
                Vector3d ch = B.P - A.P;
                Vector3d perp = ch - ua*(ch*ua);
                double sep = perp.Length;
                if(sep < tol*2){ why="两条直线反向重叠, 不是 U 形头"; return false; }
                perp /= sep;
                double rr = sep/2;
                if(o.Round>0)
                {
                    // The radius is already fixed by the spacing, so it snaps to Round only within
                    // 2·tol; e.g. spacing 10.01 with Round 0.5 and tol 0.01 gives rr 5.005, which
                    // snaps to 5.
                    double r2 = Math.Max(o.Round, Math.Round(rr/o.Round)*o.Round);
                    if(Math.Abs(r2-rr) <= tol*2){ rr=r2; sep=rr*2; }
                }
                double lim = double.MinValue;
                // The half circle's tip is placed at the gap sample that reaches farthest along
                // A's direction.
                for(int i=g0;i<=g1;i++) lim = Math.Max(lim, (s[i]-A.P)*ua);
                Point3d c = A.P + ua*(lim-rr) + perp*rr;
                ta = c - perp*rr; tb = c + perp*rr;
                // B is rewritten to run exactly opposite A at the half circle's spacing, so its
                // segment check in Redraw and its next corner both use that reversed line.
                B.D = -ua; B.P = A.P + perp*sep;
                Arc a2 = new Arc(ta, ua, tb);
                if(!a2.IsValid){ why="半圆做不出来"; return false; }
                arc=a2;
                for(int i=g0;i<=g1;i++) dev = Math.Max(dev, DistComposite(s[i], ta, ua, tb, -ua, arc, far));
                if(dev > Limit(rr,tol)){ why="U 形头不像半圆(偏差 "+F(dev)+")"; return false; }
                return true;
            }
            double ta1,tb1;
            if(!Rhino.Geometry.Intersect.Intersection.LineLine(A.Inf, B.Inf, out ta1, out tb1, 0, false))
            { why="两条直线求不出交点"; return false; }
            // The vertex is the midpoint of the two infinite lines' closest points, so it stays
            // defined when the lines miss each other slightly.
            Point3d V = (A.Inf.PointAt(ta1) + B.Inf.PointAt(tb1))/2;
            double ang = Vector3d.VectorAngle(-ua, ub);
            double sh = Math.Sin(ang/2), tg = Math.Tan(ang/2);
            // sh is the sine of half the opening angle; near 0 or 1, the radius formulas below
            // divide by almost zero.
            if(sh<=1e-6 || sh>=0.999999999){ why="两条直线的夹角不对"; return false; }
            // gapDist becomes the smallest distance from V to the sampled polyline near the gap,
            // then is refined by the closest point on the source curve between the same
            // parameters.
            double gapDist = double.MaxValue;
            int fromIdx = Math.Max(aLo, g0-2);
            int toIdx = Math.Min(bHi, g1+2);
            for(int i=fromIdx;i<toIdx;i++) gapDist = Math.Min(gapDist, new Line(s[i],s[i+1]).DistanceTo(V, true));
            if(fromIdx>=toIdx){ gapDist = s[g0].DistanceTo(V); }
            if(fromIdx<toIdx && tp[fromIdx] < tp[toIdx])
            {
                Curve sub = crv.Trim(tp[fromIdx], tp[toIdx]);
                double ct;
                if(sub!=null && sub.ClosestPoint(V, out ct))
                {
                    gapDist = Math.Min(gapDist, sub.PointAt(ct).DistanceTo(V));
                }
            }
            double R;
            if(o.FixedR>0) R=o.FixedR;
            else if(gapDist <= tol*3) R=0;
            else
            {
                // A circle of radius r tangent to both lines comes within r(1−sh)/sh of V, and
                // inverting that gives t; e.g. at 90° a gap 2.071 from V gives sh ≈ 0.7071 and t ≈
                // 5.
                double t = gapDist*sh/(1-sh);
                double d0 = t/tg;
                List<Point3d> cand = new List<Point3d>();
                // The fitting points are the gap samples plus line samples on each side while they
                // stay within lim of V.
                double lim = Math.Max(d0*1.5, gapDist*2);
                for(int i=g0;i>=aLo;i--){ Point3d p=s[i]; if(p.DistanceTo(V)<=lim) cand.Add(p); else break; }
                for(int i=g0+1;i<g1;i++) cand.Add(s[i]);
                for(int i=g1;i<=bHi;i++){ Point3d p=s[i]; if(p.DistanceTo(V)<=lim) cand.Add(p); else break; }
                Func<double,double> f = delegate(double r) {
                    Point3d a1,b1; Arc? arc1;
                    if(!Geom(V, ua, ub, r, out a1, out b1, out arc1)) return double.MaxValue;
                    double sum=0;
                    foreach(Point3d p in cand){ double d=DistComposite(p, a1, ua, b1, ub, arc1, far); sum += d*d; }
                    return sum;
                };
                // A golden-section search within ±40% of t finds the radius with the least squared
                // distance sum; each of the 50 steps shrinks the interval by about 0.618.
                double lo=t*0.6, hi=t*1.4;
                double ph=(Math.Sqrt(5)-1)/2;
                double x1=hi-ph*(hi-lo), x2=lo+ph*(hi-lo);
                double f1=f(x1), f2=f(x2);
                for(int it=0;it<50;it++)
                {
                    if(f1<f2){ hi=x2; x2=x1; f2=f1; x1=hi-ph*(hi-lo); f1=f(x1); }
                    else { lo=x1; x1=x2; f1=f2; x2=lo+ph*(hi-lo); f2=f(x2); }
                }
                R=(lo+hi)/2;
                // Rounding enforces at least one Round unit, so a fitted corner is never made
                // sharp here.
                if(o.Round>0) R = Math.Max(o.Round, Math.Round(R/o.Round)*o.Round);
            }
            if(!Geom(V, ua, ub, R, out ta, out tb, out arc)){ why="圆弧做不出来"; return false; }
            for(int i=g0;i<=g1;i++) dev = Math.Max(dev, DistComposite(s[i], ta, ua, tb, ub, arc, far));
            // A fixed radius skips this check; otherwise, e.g., R = 5 with tol 0.01 allows up to
            // 0.55.
            if(o.FixedR<=0 && dev > Limit(R,tol))
            { why="这个角不像一个圆弧(偏差 "+F(dev)+"), 可能中间夹着一条比「最短直线」还短的直线"; return false; }
            return true;
        }
        /// <summary>
        /// The allowed deviation is 10% of the radius plus 5·tol, and never below 10·tol.
        /// </summary>
        static double Limit(double r, double tol){ return Math.Max(tol*10, r*0.10+tol*5); }
        /// <summary>
        /// Formats with at most three decimals and a period separator, for messages and Debug.
        /// </summary>
        public static string F(double v){ return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }
        public static string Debug = "";
    }
}
