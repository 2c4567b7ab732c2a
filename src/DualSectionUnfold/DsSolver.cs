/*
 * Turns two crossing section curves into a flat sheet-metal pattern. Solve fits a common plane and
 * moves both curves into world XY, then splits each curve into straight and arc segments. It picks
 * the crossing straight segment of each curve as the base plate and orients the two profiles. It
 * then unfolds each profile along one flat axis and builds the outline from the base rectangle
 * plus up to four flanges separated by corner gaps. Each DsProfile passes through the helpers in a
 * fixed order: Explode, FindBase, Reverse, then Unfold. Reverse must come before Unfold because it
 * mirrors Base while Bends is still empty.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Acute.Cmd.DualSectionUnfold
{
    /// <summary>一段（拆成折弯段的单元）。直线段: P0→P1 及其单位方向；圆弧段: Turn = 拐向（叉积 z），仅记录信息不展开成线性段。</summary>
    public class DsSeg { public bool Arc; public double Len; public Point3d P0, P1; public Vector3d T0, T1; public double Turn; }

    /// <summary>一道折弯: 位置(展开长度上的坐标)、折角、转向、从 From 到 To 的平面线。</summary>
    public class DsBend { public double Pos, Angle; public int Turn; public bool Up; public Point3d From, To; }

    /// <summary>
    /// Holds one section during unfolding. Every length is measured from the profile's start along
    /// the unfolded strip, so Base0 and Base1 are also the base plate's edges along that profile's
    /// flat axis.
    /// </summary>
    public class DsProfile
    {
        public List<DsSeg> Segs = new List<DsSeg>();
        public int Base = -1;       // 底板线（直线段）下标
        public double Total;       // 带折弯扣除的展开总长
        public double Base0, Base1;   // 底板线的左出口 / 右出口（含折弯扣除后）
        public List<DsBend> Bends = new List<DsBend>();
    }

    public class DsFlat
    {
        public Plane Frame;            // 展开料平面：X 沿横向截面底板方向
        public Curve Outline;          // 料面外形轮廓
        public double Width;           // 整体宽度（X 向）
        public double Height;          // 整体高度（Y 向）
        public double BaseW, BaseH;    // 底板的宽与高
        public double TextH;           // 文字高度（未填时按尺寸估算）
        public double DimPad;          // 尺寸标注预留的间隔（未开标注时为 0）
        public string Warn;
        public List<DsBend> Bends = new List<DsBend>();
    }

    /// <summary>两条截面线 → 展开料。横向截面展开为底板所在的横轴，纵向截面展开为纵轴，
    /// 几何运算用 RhinoCommon。</summary>
    public static class DsSolver
    {
        /// <summary>
        /// Returns the eight corners of the curve's tight bounding box, or none when the box is
        /// invalid, so extent checks see the curve's extremes without sampling it.
        /// </summary>
        public static IEnumerable<Point3d> SamplePoints(Curve c)
        {
            BoundingBox bb = c.GetBoundingBox(true);
            if (!bb.IsValid) return new Point3d[0];
            return bb.GetCorners();
        }

        public static DsFlat Solve(Curve a, Curve b, DualSectionNative.DualSectionIO io, double tol, out string err)
        {
            err = null;
            var fl = new DsFlat();
            tol = Math.Max(tol, 1e-6);

            // 两条线的端点与控制点拟合平面；不共面时投影到 XY 平面。
            Plane pl;
            var pts = new List<Point3d>();
            foreach (var ccp in new[] { a, b })
            {
                pts.Add(ccp.PointAtStart); pts.Add(ccp.PointAtEnd);
                NurbsCurve nc = ccp.ToNurbsCurve();
                if (nc != null) foreach (ControlPoint cp in nc.Points) pts.Add(cp.Location);
            }
            bool planar = Plane.FitPlaneToPoints(pts, out pl, out double dev) == PlaneFitResult.Success && dev <= tol * 10;
            if (planar && Math.Abs(pl.Normal.Z) <= .999)
            {
                // 平面不水平时按法向重建 X/Y 轴。
                Vector3d nrm = pl.Normal;
                Vector3d xAxis = Vector3d.CrossProduct(Vector3d.ZAxis, nrm); xAxis.Unitize();
                // X is the horizontal direction within the plane, flipped to point toward +X (or
                // toward +Y when it lies along Y), and Y is then flipped to point upward. This
                // gives the same sketch the same axes whichever way the fitted normal points.
                if (xAxis.X < -1e-9 || (Math.Abs(xAxis.X) <= 1e-9 && xAxis.Y < 0)) xAxis = -xAxis;
                Vector3d yAxis = Vector3d.CrossProduct(nrm, xAxis);
                if (yAxis.Z < 0) yAxis = -yAxis;
                pl = new Plane(pl.Origin, xAxis, yAxis);
            }
            else
            {
                if (!planar) fl.Warn = "两条截面线不在同一平面里，按投影到 XY 平面展开";
                pl = Plane.WorldXY;
                if (!planar) { a = Curve.ProjectToPlane(a, pl) ?? a; b = Curve.ProjectToPlane(b, pl) ?? b; }
            }
            // 原点取第一条线的起点。
            pl.Origin = pts[0];

            // From here both curves lie in 2D with Z as the plane normal, so later cross products
            // use only their Z component as the turn direction.
            Transform toWorldXY = Transform.PlaneToPlane(pl, Plane.WorldXY);
            a.Transform(toWorldXY);
            b.Transform(toWorldXY);

            var prA = new DsProfile();
            var prB = new DsProfile();
            if (!Explode(a, prA.Segs, tol, out err)) { err = "第一条线：" + err; return null; }
            if (!Explode(b, prB.Segs, tol, out err)) { err = "第二条线：" + err; return null; }

            int ia, ib;
            FindBase(a, b, prA.Segs, prB.Segs, tol, out ia, out ib, ref fl.Warn);
            if (ia < 0 || ib < 0) { err = "两条线里找不到可当底板的直线段"; return null; }
            prA.Base = ia; prB.Base = ib;

            // 底段 X 分量较大的那条当横向截面，统一朝 +X；纵向截面朝底板左法向。
            Vector3d da = prA.Segs[ia].P1 - prA.Segs[ia].P0; da.Unitize();
            Vector3d db = prB.Segs[ib].P1 - prB.Segs[ib].P0; db.Unitize();
            // The profile whose base runs more along X becomes prA, the transverse section. For
            // example, base directions (0.2, 0.98) and (0.95, -0.3) are swapped.
            if (Math.Abs(db.X) > Math.Abs(da.X))
            {
                DsProfile tmp = prA; prA = prB; prB = tmp;
                Vector3d td = da; da = db; db = td;
            }
            if (da.X < 0) { Reverse(prA); da = -da; }

            Vector3d baseDir = da;
            Vector3d up = Vector3d.CrossProduct(Vector3d.ZAxis, baseDir);
            // up is the left normal of the base direction. The longitudinal profile is reversed so
            // that its base runs along up, which makes both flat axes increase together.
            if (db * up < 0) Reverse(prB);
            // 0.26 is close to cos 75°, so this warning appears when the two bases are more than
            // about 15° from square. The solve still continues as if they were perpendicular.
            if (Math.Abs(da * db) > .26)
                fl.Warn = (string.IsNullOrEmpty(fl.Warn) ? "" : fl.Warn + "；") + "两条截面线的底段不垂直，按垂直处理";

            // 每折扣除：折角越接近 90° 扣除越接近满额。
            double deduct = io.deductOn != 0 ? Math.Max(0, io.deductVal) : 0;
            Unfold(prA, deduct);
            Unfold(prB, deduct);

            // 料面框架：X 沿横向截面底板方向映回模型空间。
            Vector3d flatX = baseDir;
            Transform toModel = Transform.PlaneToPlane(Plane.WorldXY, pl);
            flatX.Transform(toModel);
            // Frame X is the base direction mapped back to model space, and frame Y lies in the
            // section plane at right angles to it. Flat X therefore follows prA's unfolded length
            // and flat Y follows prB's.
            Plane fr = new Plane(pl.Origin, flatX, Vector3d.CrossProduct(pl.Normal, flatX));
            fl.Frame = fr;

            double base0 = prA.Base0, base1 = prA.Base1;
            double total = prA.Total, tall = prB.Total;
            double bz0 = prB.Base0, bz1 = prB.Base1;

            double cg = Math.Max(0, io.cornerGap);
            // The gap is capped at 45% of the shorter base side so that opposite notches never
            // meet. For example, a 100 × 60 base with cornerGap 40 gets 27.
            cg = Math.Min(cg, Math.Min(base1 - base0, bz1 - bz0) * .45);
            // 底板居中，四边按需要伸出翻边，翻边之间留 cornerGap 的缺口。
            var poly = new List<Point3d>();          // 料面坐标，Z=0
            Action<double, double> add = (x, yy) => poly.Add(new Point3d(x, yy, 0.0));
            // A flange exists on a side only when the unfolded length beyond the base on that side
            // exceeds tol; otherwise that side stays a plain base edge.
            bool hasZ0 = bz0 > tol;
            bool hasL = total - base1 > tol;
            bool hasZt = tall - bz1 > tol;
            bool hasX0 = base0 > tol;
            // Vertices run counterclockwise from the base's lower-left corner. The bottom flange
            // reaches Y=0, the right flange reaches Total, the top flange reaches prB's Total and
            // the left flange reaches X=0. Each flange is inset by cg from the base corners, which
            // leaves the corners open.
            add(base0, bz0);
            if (hasZ0) { add(base0 + cg, bz0); add(base0 + cg, 0.0); add(base1 - cg, 0.0); add(base1 - cg, bz0); }
            add(base1, bz0); if (hasL) { add(base1, bz0 + cg); add(total, bz0 + cg); add(total, bz1 - cg); add(base1, bz1 - cg); } add(base1, bz1);
            if (hasZt) { add(base1 - cg, bz1); add(base1 - cg, tall); add(base0 + cg, tall); add(base0 + cg, bz1); }
            add(base0, bz1); if (hasX0) { add(base0, bz1 - cg); add(0.0, bz1 - cg); add(0.0, bz0 + cg); add(base0, bz0 + cg); } add(base0, bz0);
            var polyline = new Polyline(poly);
            // Deleting short segments drops repeated points, for example when cg is zero, and
            // merging collinear runs removes the remaining in-line vertices. If the merge fails,
            // the polyline only keeps extra vertices.
            polyline.DeleteShortSegments(tol);
            try { polyline.MergeColinearSegments(RhinoMath.ToRadians(.1), true); } catch { }
            if (!polyline.IsClosed) polyline.Add(polyline[0]);
            fl.Outline = new PolylineCurve(polyline);

            // 折弯线在料面坐标里：横向截面的折弯沿 Y 方向，纵向截面的折弯沿 X 方向。
            foreach (var bn in prA.Bends) { bn.From = new Point3d(bn.Pos, bz0 + cg, 0.0); bn.To = new Point3d(bn.Pos, bz1 - cg, 0.0); fl.Bends.Add(bn); }
            foreach (var bn in prB.Bends) { bn.From = new Point3d(base0 + cg, bn.Pos, 0.0); bn.To = new Point3d(base1 - cg, bn.Pos, 0.0); fl.Bends.Add(bn); }

            fl.Width = total;
            fl.Height = tall;
            fl.BaseW = base1 - base0;
            fl.BaseH = bz1 - bz0;
            // The automatic text height is max(Width, Height)/40, rounded to a half unit and kept
            // within 2.5 to 50. For example, a pattern 300 long gets 7.5.
            fl.TextH = io.textHeight > 0 ? io.textHeight : Math.Max(2.5, Math.Min(50, Math.Round(Math.Max(total, tall) / 40.0 * 2.0) / 2.0));
            fl.DimPad = io.dimOn != 0 ? fl.TextH * 5 : 0;
            return fl;
        }

        // 多段线按段拆开，圆弧保留为弧段，其他曲线转成折线；相邻共线直线段合并。
        static bool Explode(Curve c, List<DsSeg> segs, double tol, out string err)
        {
            err = null;
            var parts = new List<Curve>();
            Polyline pl;
            if (c.TryGetPolyline(out pl))
                foreach (Line ln in pl.GetSegments()) parts.Add(new LineCurve(ln));
            else
            {
                Curve[] ds = c.DuplicateSegments();
                if (ds == null || ds.Length == 0) ds = new[] { c };
                parts.AddRange(ds);
            }
            foreach (Curve cc in parts)
            {
                if (cc == null || cc.GetLength() <= tol) continue;
                var s = new DsSeg { Len = cc.GetLength(), P0 = cc.PointAtStart, P1 = cc.PointAtEnd };
                if (cc.IsLinear(tol)) { s.T0 = s.P1 - s.P0; s.T0.Unitize(); s.T1 = s.T0; }
                else
                {
                    Arc ar;
                    if (!cc.TryGetArc(out ar, tol * 10))
                    {
                        // 自由曲线：按 3° 角度公差拆成折线段
                        PolylineCurve pcc = cc.ToPolyline(0, 0, RhinoMath.ToRadians(3.0), 0, 0, tol, 0, 0, true);
                        Polyline pline;
                        if (pcc == null || !pcc.TryGetPolyline(out pline)) { err = "有一段既不是直线也不是圆弧，拆不开"; return false; }
                        // These chords are added directly and skip the collinear merge below. Each
                        // chord keeps its own small corner, which Unfold counts as a bend when it
                        // exceeds 0.5°.
                        foreach (Line ln in pline.GetSegments())
                        {
                            if (ln.Length <= tol) continue;
                            Vector3d td = ln.Direction; td.Unitize();
                            segs.Add(new DsSeg { Len = ln.Length, P0 = ln.From, P1 = ln.To, T0 = td, T1 = td });
                        }
                        continue;
                    }
                    s.Arc = true;
                    s.T0 = cc.TangentAtStart; s.T1 = cc.TangentAtEnd;
                    double mid = cc.Domain.Mid;
                    Vector3d tm = cc.TangentAt(mid);
                    // Turn is the Z of the start tangent × the middle tangent. It is positive when
                    // the arc bends left (counterclockwise) and negative when it bends right.
                    s.Turn = Vector3d.CrossProduct(s.T0, tm).Z;
                }
                if (segs.Count > 0 && !s.Arc && !segs[segs.Count - 1].Arc)
                {
                    var prev = segs[segs.Count - 1];
                    // Adjacent straight pieces within 0.5° of each other are joined. The previous
                    // segment is stretched to the new end, its length becomes the chord, and its
                    // direction is kept.
                    if (s.T0 * prev.T1 > Math.Cos(RhinoMath.ToRadians(.5)))
                    {
                        prev.P1 = s.P1;
                        prev.Len = prev.P0.DistanceTo(prev.P1);
                        continue;
                    }
                }
                segs.Add(s);
            }
            if (segs.Count == 0) { err = "线太短"; return false; }
            return true;
        }

        /// <summary>
        /// Returns the straight segment nearest to p, or -1 when none lies within 20·tol; arcs are
        /// never chosen.
        /// </summary>
        static int SegAt(List<DsSeg> segs, Point3d p, double tol)
        {
            int best = -1; double bd = double.MaxValue;
            for (int i = 0; i < segs.Count; i++)
            {
                if (segs[i].Arc) continue;
                Line ln = new Line(segs[i].P0, segs[i].P1);
                double d = ln.DistanceTo(p, true);
                double cp = ln.ClosestParameter(p);
                if (cp < 1e-6 || cp > .999999) d += tol;     // 落在端点上时加罚，优先取段内
                if (d < bd) { bd = d; best = i; }
            }
            return bd <= tol * 20 ? best : -1;
        }

        // 优先取两线交点所在的直线段（按叉积 × 两段长度挑最佳一对），没交叉时各取最长的直线段
        static void FindBase(Curve a, Curve b, List<DsSeg> sa, List<DsSeg> sb, double tol, out int ia, out int ib, ref string warn)
        {
            ia = ib = -1;
            double best = -1;
            CurveIntersections ci = Intersection.CurveCurve(a, b, tol, tol);
            if (ci != null)
                foreach (IntersectionEvent ev in ci)
                {
                    int i = SegAt(sa, ev.PointA, tol), j = SegAt(sb, ev.PointB, tol);
                    if (i < 0 || j < 0) continue;
                    // The score is the |sin| of the angle between the two segments times both
                    // lengths, so long, near-perpendicular pairs win. For example, lengths 100 and
                    // 60 score 6000 when crossing at 90° but only 3000 at 30°.
                    double s = Math.Abs(Vector3d.CrossProduct(sa[i].T0, sb[j].T0).Z) * sa[i].Len * sb[j].Len;
                    if (s > best) { best = s; ia = i; ib = j; }
                }
            if (ia >= 0) return;
            warn = (string.IsNullOrEmpty(warn) ? "" : warn + "；") + "两条线没有交叉，各取最长的直线段当底板";
            // The fallback still leaves an index at -1 when a curve has only arcs, and Solve
            // reports that as an error.
            for (int i = 0; i < sa.Count; i++) if (!sa[i].Arc && (ia < 0 || sa[i].Len > sa[ia].Len)) ia = i;
            for (int j = 0; j < sb.Count; j++) if (!sb[j].Arc && (ib < 0 || sb[j].Len > sb[ib].Len)) ib = j;
        }

        /// <summary>
        /// Flips a profile's direction by reversing segment order, endpoints and turn signs.
        /// Tangents are swapped and negated so that T0 still points along travel, and Base is
        /// mirrored so it keeps the same segment. Bends are left untouched.
        /// </summary>
        static void Reverse(DsProfile p)
        {
            p.Segs.Reverse();
            foreach (var s in p.Segs)
            {
                Point3d tp = s.P0; s.P0 = s.P1; s.P1 = tp;
                Vector3d t = s.T0; s.T0 = -s.T1; s.T1 = -t;
                s.Turn = -s.Turn;
            }
            p.Base = p.Segs.Count - 1 - p.Base;
        }

        /// <summary>
        /// Walks the segments while accumulating unfolded length. Each arc adds a bend at its
        /// midpoint with no deduction. Each corner over 0.5° between neighbours adds a sharp bend,
        /// stored in kbn under the segment it follows.
        /// </summary>
        static void Unfold(DsProfile p, double deduct)
        {
            var segs = p.Segs;
            double cur = 0;
            var off = new double[segs.Count];
            var endOff = new double[segs.Count];
            var kbn = new DsBend[segs.Count];
            for (int i = 0; i < segs.Count; i++)
            {
                off[i] = cur;
                if (segs[i].Arc)
                {
                    var bn = new DsBend { Pos = cur + segs[i].Len / 2.0, Turn = segs[i].Turn >= 0 ? +1 : -1,
                                          Angle = RhinoMath.ToDegrees(Vector3d.VectorAngle(segs[i].T0, segs[i].T1)) };
                    p.Bends.Add(bn);
                }
                cur += segs[i].Len;
                endOff[i] = cur;
                if (i + 1 < segs.Count)
                {
                    double ang = RhinoMath.ToDegrees(Vector3d.VectorAngle(segs[i].T1, segs[i + 1].T0));
                    if (ang > .5)
                    {
                        // The deduction scales with the corner angle up to 90°. For example,
                        // deduct 2 at a 45° corner gives dd = 1: with the segment ending at 50,
                        // the bend sits at 49.5 and the next segment starts at 49.
                        double dd = deduct * Math.Min(1, ang / 90.0);
                        DsBend bn = kbn[i] = new DsBend { Pos = cur - dd / 2.0, Angle = ang };
                        Vector3d tr = Vector3d.CrossProduct(segs[i].T1, segs[i + 1].T0);
                        bn.Turn = tr.Z >= 0 ? +1 : -1;
                        p.Bends.Add(bn);
                        cur -= dd;
                    }
                }
            }
            p.Total = cur;
            int b = p.Base;
            // The base edges are the neighbouring sharp bends when they exist. Otherwise they are
            // the base segment's own ends, which for an adjacent arc is where the arc meets the
            // base.
            p.Base0 = (b > 0 && kbn[b - 1] != null) ? kbn[b - 1].Pos : off[b];
            p.Base1 = kbn[b] != null ? kbn[b].Pos : endOff[b];
            // 底边两端抬到哪一侧：左端（前一个折弯）+ 右端（后一个折弯）
            int t = 0;
            // For an arc neighbour its Turn sign is used. A straight neighbour with no recorded
            // bend has Turn 0 and counts as +1.
            if (b > 0) t += kbn[b - 1] != null ? kbn[b - 1].Turn : (segs[b - 1].Turn >= 0 ? +1 : -1);
            if (b + 1 < segs.Count) t += kbn[b] != null ? kbn[b].Turn : (segs[b + 1].Turn >= 0 ? +1 : -1);
            // Opposite turns at the two ends cancel to 0, which defaults to +1. Every bend that
            // turns the same way as t is marked Up.
            if (t == 0) t = +1;
            foreach (var bn in p.Bends) bn.Up = Math.Sign(bn.Turn) == Math.Sign(t);
        }
    }
}
