/*
 * Plans cut lines for flat outlines, each held as a strip with an outer ring, hole rings and pin
 * rings, and writes the results out. AutoSplit chooses between count mode (AutoCount) and sheet
 * mode (AutoFit). For strips with exactly one hole, both modes first try a chain of cross cuts
 * from the outer ring to the hole (ChainCount or Chain); otherwise they fall back to straight grid
 * lines, which are appended to the shared free list. Chain cuts come from ray samples (FirstHit)
 * and corner links (CornerCuts via CornerSlots), all checked against the pins from PinsToAvoid.
 * Grid lines come from the MinRect orientation, clipped by Spans. ParseSplits reads the same cut
 * data back from text, and ToJson writes strips, cuts and free segments.
 */
namespace Acute.Cmd.SplitObject
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Linq;
  using System.Text;

  using Rhino.Geometry;
  using Rhino.Geometry.Collections;

  using static SplitObjNative;

  /// <summary>所有几何运算：射线求交、图形内测试、角点检测、自动切分方案、JSON 输出。</summary>
  public static class SoGeom
  {
    /// <summary>
    /// Half of minSize clamped to the range 15 to 40: minSize 50 gives 25, minSize 20 gives 15 and
    /// minSize 100 gives 40.
    /// </summary>
    public static double PinLimit(double minSize) => Math.Max(15.0, Math.Min(minSize * 0.5, 40.0));

    /// <summary>从环 fromR 的参数 t 出发、往图形内部打一条射线，取最近的首次命中。</summary>
    public static SoHit FirstHit(SoStrip s, int fromR, double t)
    {
      // Ok starts unset, and only a candidate closer than the current hit.Dist replaces it, so the
      // result is the nearest ring crossing over all rings.
      SoHit hit = new SoHit();
      Point2d P = s.Pt(fromR, t);

      Vector2d T = s.Ring(fromR).Tangent(t);
      Vector2d D = new Vector2d(-T.Y, T.X);               // 与环的切向垂直
      // The perpendicular may point out of the shape. A probe 0.6 units along it decides the side,
      // and the direction is flipped when the probe falls outside material.
      if (!s.InMaterial(new Point2d(P.X + D.X * 0.6, P.Y + D.Y * 0.6)))
        D = -D;

      for (int rr = 0; rr < s.RingCount; rr++)
      {
        double u;
        // The starting ring gets a larger value (0.4) than the other rings (0.01), since the ray
        // begins on that ring itself.
        if (!s.Ring(rr).RayHit(P, D, rr == fromR ? 0.4 : 0.01, out u))
          continue;
        Point2d C = s.Ring(rr).PointAt(u);
        double d = C.DistanceTo(P);
        if (d < hit.Dist)
        {
          hit.Ok = true;
          hit.R = rr;
          hit.T = u;
          hit.Q = C;
          hit.Dist = d;
        }
      }

      return hit;
    }

    /// <summary>点 p 到线段 ab 的最短距离。</summary>
    public static double PtSegDist(Point2d p, Point2d a, Point2d b)
    {
      double dx = b.X - a.X, dy = b.Y - a.Y;
      double len2 = dx * dx + dy * dy;
      // Projects p onto the line through a and b, then clamps the parameter to [0,1] so the
      // nearest point stays on the segment. A zero-length segment uses u = 0, which gives the
      // distance to a. Example: p(1,1), a(0,0), b(2,0) gives u 0.5 and distance 1.
      double u = len2 > 1e-12 ? ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2 : 0.0;
      u = Math.Max(0.0, Math.Min(1.0, u));
      double ex = a.X + dx * u - p.X, ey = a.Y + dy * u - p.Y;
      return Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>二维凸包（Andrew 单调链），CCW。</summary>
    public static List<Point2d> Hull(List<Point2d> pts)
    {
      // Points are sorted by X, then Y; with fewer than three points the sorted list is returned
      // as is.
      List<Point2d> P = pts.OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
      if (P.Count < 3)
        return P;
      Func<Point2d, Point2d, Point2d, double> cross = (o, a, b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
      List<Point2d> h = new List<Point2d>();
      foreach (Point2d q in P)
      {
        // Lower hull: any non-left turn (cross ≤ 0) pops the last point, so collinear and
        // duplicate points are dropped and the chain turns counter-clockwise.
        while (h.Count >= 2 && cross(h[h.Count - 2], h[h.Count - 1], q) <= 0)
          h.RemoveAt(h.Count - 1);
        h.Add(q);
      }

      // t is the size the upper-hull pass may not shrink below, so it never pops points from the
      // finished lower hull.
      int t = h.Count + 1;
      for (int i = P.Count - 2; i >= 0; i--)
      {
        while (h.Count >= t && cross(h[h.Count - 2], h[h.Count - 1], P[i]) <= 0)
          h.RemoveAt(h.Count - 1);
        h.Add(P[i]);
      }

      // The last point added repeats the first sorted point, so it is removed to leave each hull
      // vertex once.
      h.RemoveAt(h.Count - 1);
      return h;
    }

    private static void Extent(List<Point2d> h, double ux, double uy, out double lu, out double lv)
    {
      // Projects every point onto the unit direction (ux, uy) and onto its left perpendicular
      // (-uy, ux). lu and lv are the box sides in that orientation; a direction that is not unit
      // length would scale them.
      double u0 = 1e18, u1 = -1e18, v0 = 1e18, v1 = -1e18;
      foreach (Point2d q in h)
      {
        double u = q.X * ux + q.Y * uy, v = -q.X * uy + q.Y * ux;
        if (u < u0)
          u0 = u;
        if (u > u1)
          u1 = u;
        if (v < v0)
          v0 = v;
        if (v > v1)
          v1 = v;
      }

      lu = u1 - u0;
      lv = v1 - v0;
    }

    /// <summary>
    /// 图形有没有可能放进 a × b 的板里：以凸包的边为方向逐个试外接矩形（边多时隔几条取一条），最后再试一次坐标轴方向。
    /// </summary>
    public static bool FitsSheet(List<Point2d> pts, double a, double b)
    {
      // a is compared with the longer box side and b with the shorter, so callers pass a ≥ b. An
      // empty or single-point hull counts as fitting.
      if (pts.Count == 0)
        return true;
      List<Point2d> h = Hull(pts);
      if (h.Count < 2)
        return true;
      // Hulls with more than 72 vertices test only every stride-th edge direction: 300 vertices
      // gives stride 4, about 75 directions.
      int stride = Math.Max(1, h.Count / 72);
      for (int i = 0; i < h.Count; i += stride)
      {
        Point2d P = h[i], Q = h[(i + 1) % h.Count];
        double dx = Q.X - P.X, dy = Q.Y - P.Y, len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 1e-9)
          continue;
        double lu, lv;
        Extent(h, dx / len, dy / len, out lu, out lv);
        // One fitting orientation is enough; the 1e-6 tolerance lets an exact fit pass despite
        // rounding.
        if (Math.Max(lu, lv) <= a + 1e-6 && Math.Min(lu, lv) <= b + 1e-6)
          return true;
      }

      {
        double lu, lv;
        // The axis-aligned box is tried last as one more orientation, which also covers a hull
        // whose edges were all skipped.
        Extent(h, 1, 0, out lu, out lv);
        return Math.Max(lu, lv) <= a + 1e-6 && Math.Min(lu, lv) <= b + 1e-6;
      }
    }

    /// <summary>求凸包最小外接矩形；返回长边方向与范围。</summary>
    private static void MinRect(
      List<Point2d> pts, out double ux, out double uy,
      out double u0, out double u1, out double v0, out double v1)
    {
      // Each non-degenerate hull edge sets a box direction, and the direction with the smallest
      // area lu·lv wins. If every edge is degenerate, the X axis is kept.
      List<Point2d> h = Hull(pts);
      ux = 1;
      uy = 0;
      double best = 1e300;
      for (int i = 0; i < h.Count; i++)
      {
        Point2d P = h[i], Q = h[(i + 1) % h.Count];
        double dx = Q.X - P.X, dy = Q.Y - P.Y, len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 1e-9)
          continue;
        double lu, lv;
        Extent(h, dx / len, dy / len, out lu, out lv);
        if (lu * lv < best - 1e-9)
        {
          best = lu * lv;
          ux = dx / len;
          uy = dy / len;
        }
      }

      {
        double lu, lv;
        Extent(h, ux, uy, out lu, out lv);
        // Turns the direction by 90° when the box is taller than wide, so u is the long side.
        if (lv > lu)
        {
          double t0 = ux;
          ux = -uy;
          uy = t0;
        }
      }

      // Flips the direction toward +X (or toward +Y when vertical), so the same shape gives the
      // same u orientation whichever edge won.
      if (ux < -1e-9 || (Math.Abs(ux) <= 1e-9 && uy < 0))
      {
        ux = -ux;
        uy = -uy;
      }

      // Final extents of the hull in the chosen frame; callers use u0..u1 along the long side and
      // v0..v1 across it.
      u0 = 1e18;
      u1 = -1e18;
      v0 = 1e18;
      v1 = -1e18;

      foreach (Point2d q in h)
      {
        double u = q.X * ux + q.Y * uy, v = -q.X * uy + q.Y * ux;
        if (u < u0)
          u0 = u;
        if (u > u1)
          u1 = u;
        if (v < v0)
          v0 = v;
        if (v > v1)
          v1 = v;
      }
    }

    /// <summary>环上转角不小于 35° 的角点（弧长参数）；相距太近的只留转角最大的那个。</summary>
    public static List<double> Corners(SoRing r)
    {
      int n = r.Pts.Count;
      List<double> res = new List<double>();
      // Returns an empty list for rings with fewer than three points or no length.
      if (n < 3 || r.Perim < 1e-6)
        return res;
      // Chord length for measuring the turn: perim/400 clamped to [0.5, 4]. A 1000-long ring gives
      // 2.5 and a 100-long ring gives 0.5.
      double h = Math.Max(0.5, Math.Min(4.0, r.Perim / 400.0));
      List<Tuple<double, double>> raw = new List<Tuple<double, double>>();
      for (int i = 0; i < n; i++)
      {
        double t = r.Prefix[i];
        Point2d P = r.Pts[i];
        Point2d A = r.PointAt(t - h);
        Point2d B = r.PointAt(t + h);
        double ax = P.X - A.X, ay = P.Y - A.Y;
        double bx = B.X - P.X, by = B.Y - P.Y;
        double la = Math.Sqrt(ax * ax + ay * ay), lb = Math.Sqrt(bx * bx + by * by);
        if (la < 1e-9 || lb < 1e-9)
          continue;
        // Angle between the incoming chord (A to P) and the outgoing chord (P to B): 0° on a
        // straight run, 90° at a square corner.
        double ang = Math.Acos(Math.Max(-1.0, Math.Min(1.0, (ax * bx + ay * by) / (la * lb)))) * 180.0 / Math.PI;
        if (ang >= 35.0)
          raw.Add(Tuple.Create(t, ang));
      }

      List<Tuple<double, double>> merged = new List<Tuple<double, double>>();
      foreach (Tuple<double, double> c in raw)
      {
        // Candidates closer than 2h along the ring merge into one corner, and only the larger
        // angle stays. This relies on raw following vertex order.
        if (merged.Count > 0 && c.Item1 - merged[merged.Count - 1].Item1 < 2 * h)
        {
          if (c.Item2 > merged[merged.Count - 1].Item2)
            merged[merged.Count - 1] = c;
        }
        else
          merged.Add(c);
      }

      // 首尾跨过起点时也算相邻
      if (merged.Count > 1 && merged[0].Item1 + r.Perim - merged[merged.Count - 1].Item1 < 2 * h)
      {
        // On a tie the first entry is kept.
        if (merged[0].Item2 >= merged[merged.Count - 1].Item2)
          merged.RemoveAt(merged.Count - 1);
        else
          merged.RemoveAt(0);
      }

      foreach (Tuple<double, double> c in merged)
        res.Add(c.Item1);
      return res;
    }

    /// <summary>线段 ab 上的 9 个内分点都在材料里。</summary>
    private static bool SegInMaterial(SoStrip s, Point2d a, Point2d b)
    {
      // Only interior points at k/10 for k = 1..9 are tested, because both cut ends sit on ring
      // boundaries.
      for (int k = 1; k < 10; k++)
      {
        double f = k / 10.0;
        if (!s.InMaterial(new Point2d(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f)))
          return false;
      }

      return true;
    }

    /// <summary>从环 fromR 的参数 t 出发、沿角平分线往材料里打射线，取其它环上最近的命中。</summary>
    private static SoHit BisectorHit(SoStrip s, int fromR, double t)
    {
      SoHit hit = new SoHit();
      SoRing r = s.Ring(fromR);
      // Uses the same chord length as Corners, so the bisector is measured the way the corner was
      // found.
      double h = Math.Max(0.5, Math.Min(4.0, r.Perim / 400.0));
      Point2d P = r.PointAt(t);
      Point2d A = r.PointAt(t - h), B = r.PointAt(t + h);
      Vector2d va = new Vector2d(A.X - P.X, A.Y - P.Y);
      Vector2d vb = new Vector2d(B.X - P.X, B.Y - P.Y);
      if (!va.Unitize() || !vb.Unitize())
        return hit;
      // va and vb point back and forward along the ring from P, so their sum bisects the angle at
      // P. On a straight stretch they cancel and the sum cannot be unitized.
      Vector2d D = va + vb;
      if (!D.Unitize())
      {
        Vector2d T = r.Tangent(t);
        D = new Vector2d(-T.Y, T.X);               // 直线处退回法向
      }

      // Flips the bisector into material, judged by a probe 0.6 units out.
      if (!s.InMaterial(new Point2d(P.X + D.X * 0.6, P.Y + D.Y * 0.6)))
        D = -D;

      for (int rr = 0; rr < s.RingCount; rr++)
      {
        double u;
        // Unlike FirstHit, the starting ring is skipped entirely, so the ray can only land on
        // another ring.
        if (rr == fromR || !s.Ring(rr).RayHit(P, D, 0.01, out u))
          continue;
        Point2d C = s.Ring(rr).PointAt(u);
        double d = C.DistanceTo(P);
        if (d < hit.Dist)
        {
          hit.Ok = true;
          hit.R = rr;
          hit.T = u;
          hit.Q = C;
          hit.Dist = d;
        }
      }

      return hit;
    }

    /// <summary>
    /// 单孔图形的角点切线：外圈角点先连到最近的孔角点，连不上就沿角平分线打到孔上；
    /// 没被连上的孔角点再沿角平分线打回外圈。切线必须整段在材料里、不碰螺钉，长度不超过 maxLen。
    /// </summary>
    public static List<SoCut> CornerCuts(SoStrip s, double maxLen, List<Tuple<Point2d, double>> avoid)
    {
      List<SoCut> cuts = new List<SoCut>();
      // Works only with exactly one hole; the code treats ring 0 as the outer ring and ring 1 as
      // that hole.
      if (s.Holes.Count != 1)
        return cuts;
      SoRing hole = s.Holes[0];
      List<double> outerC = Corners(s.Outer);
      List<double> holeC = Corners(hole);
      HashSet<int> used = new HashSet<int>();
      // A cut is clear when its interior samples lie in material and no pin centre is within pin
      // radius + 3 of the segment.
      Func<Point2d, Point2d, bool> clear = (a, b) =>
      {
        if (!SegInMaterial(s, a, b))
          return false;
        if (avoid != null)
          foreach (Tuple<Point2d, double> av in avoid)
            if (PtSegDist(av.Item1, a, b) < av.Item2 + 3.0)
              return false;
        return true;
      };

      foreach (double t in outerC)
      {
        Point2d A = s.Outer.PointAt(t);
        int bestK = -1;
        // Because bestD starts at maxLen, only hole corners strictly closer than maxLen count, and
        // the nearest clear one wins. Several outer corners may link to the same hole corner.
        double bestD = maxLen;
        for (int k = 0; k < holeC.Count; k++)
        {
          Point2d B = hole.PointAt(holeC[k]);
          double d = A.DistanceTo(B);
          if (d < bestD && clear(A, B))
          {
            bestD = d;
            bestK = k;
          }
        }

        if (bestK >= 0)
        {
          cuts.Add(new SoCut { aR = 0, aT = t, bR = 1, bT = holeC[bestK] });
          used.Add(bestK);
        }
        else
        {
          // With no hole corner in reach, the bisector ray is used instead. It is kept only if it
          // lands on the hole within maxLen and is clear.
          SoHit h = BisectorHit(s, 0, t);
          if (h.Ok && h.R == 1 && h.Dist <= maxLen && clear(A, h.Q))
            cuts.Add(new SoCut { aR = 0, aT = t, bR = 1, bT = h.T });
        }
      }

      // Hole corners not linked in the first pass shoot their own bisector back to the outer ring.
      // The cut is still stored outer end first (aR = 0).
      for (int k = 0; k < holeC.Count; k++)
      {
        if (used.Contains(k))
          continue;
        SoHit h = BisectorHit(s, 1, holeC[k]);
        if (h.Ok && h.R == 0 && h.Dist <= maxLen && clear(hole.PointAt(holeC[k]), h.Q))
          cuts.Add(new SoCut { aR = 0, aT = h.T, bR = 1, bT = holeC[k] });
      }

      return cuts;
    }

    /// <summary>把角点切线放到外圈上最近的采样格里，并改写该格的命中数据。</summary>
    private static SoCut[] CornerSlots(SoStrip s, int M, double maxLen, List<Tuple<Point2d, double>> avoid,
      Point2d[] Q, double[] hitT, double[] D, bool[] onHole, bool[] ok)
    {
      SoCut[] slots = new SoCut[M];
      double P = s.Outer.Perim;
      foreach (SoCut c in CornerCuts(s, maxLen, avoid))
      {
        // Maps each corner cut's outer end to the nearest of M equal arc-length slots: perimeter
        // 1000, M 240 and aT 502 give round(120.48) = 120. The modulo wraps a cut near the end
        // back to slot 0.
        int k = (int)Math.Round(s.Outer.Norm(c.aT) / P * M) % M;
        if (k < 0)
          k += M;
        // Overwrites the slot's sample data so the selection code treats the corner cut as an
        // ordinary valid hit. A later corner cut in the same slot replaces an earlier one, and
        // slots without a corner stay null.
        slots[k] = c;
        Q[k] = s.Holes[0].PointAt(c.bT);
        hitT[k] = c.bT;
        D[k] = s.Outer.PointAt(c.aT).DistanceTo(Q[k]);
        onHole[k] = true;
        ok[k] = true;
      }

      return slots;
    }

    /// <summary>多边形在 u&lt;=c 一侧的面积（用于等面积切分）。</summary>
    private static double AreaBelow(List<Point2d> poly, double ux, double uy, double c)
    {
      // 把多边形夹在半平面 u<=c 内，求夹出来那部分的面积。
      List<Point2d> res = new List<Point2d>();
      int n = poly.Count;
      for (int i = 0; i < n; i++)
      {
        Point2d P = poly[i], Q = poly[(i + 1) % n];
        double a = P.X * ux + P.Y * uy - c, b = Q.X * ux + Q.Y * uy - c;
        // One clipping step: a vertex on the kept side (signed distance a ≤ 0) stays, and an edge
        // crossing the line adds its crossing point at fraction a/(a−b).
        if (a <= 0)
          res.Add(P);
        if (a < 0 && b > 0 || a > 0 && b < 0)
        {
          double t = a / (a - b);
          res.Add(new Point2d(P.X + (Q.X - P.X) * t, P.Y + (Q.Y - P.Y) * t));
        }
      }

      // Shoelace formula on the clipped polygon; the absolute value makes winding irrelevant.
      // Example: a unit square with u = x and c = 0.5 gives 0.5.
      double s = 0;
      for (int i = 0; i < res.Count; i++)
      {
        Point2d p = res[i], q = res[(i + 1) % res.Count];
        s += p.X * q.Y - q.X * p.Y;
      }

      return Math.Abs(s) / 2;
    }

    /// <summary>u&lt;=c 一侧的材料面积：外圈减去内圈。</summary>
    private static double MaterialBelow(SoStrip s, double ux, double uy, double c)
    {
      // Outer area minus every ring in s.Inner, each clipped to the same half-plane.
      double m = AreaBelow(s.Outer.Pts, ux, uy, c);
      foreach (SoRing rr in s.Inner)
        m -= AreaBelow(rr.Pts, ux, uy, c);
      return m;
    }

    /// <summary>沿板材长边方向切 n-1 条平行线，使各块面积尽量相等。</summary>
    private static List<double> EqualAreaCuts(SoStrip s, double ux, double uy, double u0, double u1, int n)
    {
      List<double> cuts = new List<double>();
      // c = u1 + 1 lies beyond the whole outer hull, so this is the total material area.
      double total = MaterialBelow(s, ux, uy, u1 + 1);
      // With no measurable area, cuts fall back to even spacing between u0 and u1.
      if (total <= 1e-6)
      {
        for (int k = 1; k < n; k++)
          cuts.Add(u0 + (u1 - u0) * k / n);
        return cuts;
      }

      for (int k = 1; k < n; k++)
      {
        // Material below c grows with c, so bisection finds the position holding the k-th share.
        // 50 halvings of u0..u1 leave a negligible error; with n = 3 the targets are one third and
        // two thirds of total.
        double target = total * k / n;
        double lo = u0, hi = u1;
        for (int it = 0; it < 50; it++)
        {
          double mid = (lo + hi) / 2;
          if (MaterialBelow(s, ux, uy, mid) < target)
            lo = mid;
          else
            hi = mid;
        }

        double c = (lo + hi) / 2;
        cuts.Add(c);
      }

      return cuts;
    }

    /// <summary>按设置选择按切块数或按板材尺寸自动切分。</summary>
    /// <param name="free">收集自由切线段</param>
    public static List<List<SoCut>> AutoSplit(List<SoStrip> strips, SplitObjIO io, List<Tuple<Point2d, Point2d>> free, out string note)
    {
      // splitMode 1 is count mode with at least 2 pieces; any other value uses sheet size.
      if (io.splitMode == 1)
        return AutoCount(strips, Math.Max(2, io.splitCount), free, out note);
      return AutoFit(strips, io.sheetLen, io.sheetWid, io.margin, free, out note);
    }

    private static List<Tuple<Point2d, double>> PinsToAvoid(List<SoStrip> strips)
    {
      List<Tuple<Point2d, double>> list = new List<Tuple<Point2d, double>>();
      foreach (SoStrip st in strips)
      {
        foreach (SoRing pin in st.Pins)
        {
          double x0, y0, x1, y1;
          pin.BBox(out x0, out y0, out x1, out y1);
          // Each pin becomes a circle at its bounding-box centre, with radius half the larger
          // side: a 10 × 6 box gives radius 5. Pins of all strips are pooled, so every strip is
          // checked against every pin.
          list.Add(Tuple.Create(new Point2d((x0 + x1) / 2, (y0 + y1) / 2), Math.Max(x1 - x0, y1 - y0) / 2));
        }
      }

      return list;
    }

    /// <summary>自动：每个图形切 n 块；单孔条带沿外轮廓等分，其余顺长边按面积等分。</summary>
    public static List<List<SoCut>> AutoCount(List<SoStrip> strips, int n, List<Tuple<Point2d, Point2d>> free, out string note)
    {
      n = Math.Max(2, n);
      List<List<SoCut>> cuts = new List<List<SoCut>>();
      List<Tuple<Point2d, double>> avoid = PinsToAvoid(strips);
      int nCh = 0, nGr = 0;
      foreach (SoStrip s in strips)
      {
        List<SoCut> list = new List<SoCut>();
        cuts.Add(list);
        // A chain is used only when it yields exactly n cuts, which gives n pieces on a closed
        // strip. Otherwise the strip gets n−1 equal-area lines across its long side.
        List<SoCut> best = s.Holes.Count == 1 ? ChainCount(s, n, avoid) : null;
        if (best != null && best.Count == n)
        {
          list.AddRange(best);
          nCh++;
          continue;
        }

        double ux, uy, u0, u1, v0, v1;
        MinRect(s.Outer.Pts, out ux, out uy, out u0, out u1, out v0, out v1);
        List<double> cc = EqualAreaCuts(s, ux, uy, u0, u1, n);
        // Grid cuts go into the shared free list as segments, so this strip's own list stays
        // empty.
        GridLines(s, ux, uy, u0, u1, v0, v1, cc, new List<double>(), avoid, free);
        nGr++;
      }

      List<string> sb = new List<string>();
      if (nCh > 0)
        sb.Add(nCh + " 个围边沿条带等分");
      if (nGr > 0)
        sb.Add(nGr + " 个顺长边按面积等分");
      note = "每个图形切 " + n + " 块：" + string.Join("，", sb);
      return cuts;
    }

    private static List<SoCut> ChainCount(SoStrip s, int n,
      List<Tuple<Point2d, double>> avoid)
    {
      double P = s.Outer.Perim;
      // Slot count grows with perimeter and with n, with at least 240 slots and 12 per piece.
      // Perimeter 3000 and n 4 give max(240, 48, 600) = 600.
      int M = Math.Max(Math.Max(240, n * 12), Math.Min(1440, (int)(P / 5)));
      double[] hitT = new double[M], D = new double[M];
      bool[] ok = new bool[M];
      int hits = 0;
      for (int i = 0; i < M; i++)
      {
        double t = P * i / M;
        Point2d A = s.Outer.PointAt(t);
        SoHit h = FirstHit(s, 0, t);
        // A slot counts only when its ray reaches ring 1 at a positive distance. It is then
        // disqualified if the cut passes within pin radius + 3 of any pin.
        if (h.Ok && h.R == 1 && h.Dist > 1e-6)
        {
          hits++;
          hitT[i] = h.T;
          D[i] = h.Dist;
          ok[i] = true;
          foreach (Tuple<Point2d, double> av in avoid)

            if (PtSegDist(av.Item1, A, h.Q) < av.Item2 + 3.0)
            {
              ok[i] = false;
              break;
            }
        }
      }

      // If fewer than 60% of slots reach the hole, the shape is not a band around one hole, and
      // chain cutting gives up.
      if (hits < M * 0.6)
        return null;
      // 去掉比中位数长太多的切线。
      List<double> dHit = Enumerable.Range(0, M).Where(k => ok[k]).Select(k => D[k]).OrderBy(d => d).ToList();
      // At least two usable candidates per piece are needed before the median is trusted.
      if (dHit.Count < n * 2)
        return null;
      double medDir = dHit[dHit.Count / 2];
      for (int i = 0; i < M; i++)
        if (ok[i] && D[i] > medDir * 2.5)
          ok[i] = false;
      // 角点切线更长，上限放宽到中位数的 4 倍。
      SoCut[] corner = CornerSlots(s, M, medDir * 4.0, avoid, new Point2d[M], hitT, D, new bool[M], ok);
      // span is the number of slots per piece. win, a quarter of span, limits how far an ordinary
      // pick may drift from its target slot.
      double span = (double)M / n;
      double step = P / M;
      int win = Math.Max(1, (int)(span / 4));

      // 多个起始偏移各试一遍：每块的目标格附近先找角点，没有就挑切线最短的候选；切线总长加上块长不均的罚分最小者胜出。
      List<int> best = null;
      double bestScore = 1e300;
      // Up to 16 start offsets spread across one span; with a span of 10 slots there are 10
      // offsets, each shifting all targets by one slot.
      int offsets = Math.Max(1, Math.Min(16, (int)span));
      for (int w = 0; w < offsets; w++)
      {
        double start = span * w / offsets;
        List<int> picks = new List<int>();
        double score = 0;
        bool fail = false;
        for (int k = 0; k < n && !fail; k++)
        {
          int target = (int)Math.Round(start + span * k);
          int pick = -1;
          double bestD = 1e300;
          // A corner cut within 0.3 span of the target is preferred, nearest slot first. It adds
          // only half its length to the score, so corners beat shorter plain cuts.
          int cornerWin = Math.Max(1, (int)(span * 0.3));
          for (int dk = -cornerWin; dk <= cornerWin; dk++)
          {
            int m = ((target + dk) % M + M) % M;
            if (corner[m] != null && Math.Abs(dk) < bestD)
            {
              bestD = Math.Abs(dk);
              pick = m;
            }
          }

          if (pick >= 0)
          {
            // A repeated slot would give fewer than n distinct cuts, so the offset is rejected.
            if (picks.Contains(pick))
              fail = true;
            else
            {
              picks.Add(pick);
              score += D[pick] * 0.5;
            }
          }
          else
          {
            bestD = 1e300;
            for (int dk = -win; dk <= win; dk++)
            {
              int m = ((target + dk) % M + M) % M;
              if (ok[m])
              {
                // A plain candidate scores its cut length plus 0.1 per unit of arc away from the
                // target.
                double sco = D[m] + 0.1 * Math.Abs(dk) * step;
                if (sco < bestD)
                {
                  bestD = sco;
                  pick = m;
                }
              }
            }

            if (pick < 0 || picks.Contains(pick))
              fail = true;
            else
            {
              picks.Add(pick);
              score += D[pick];
            }
          }
        }

        if (fail)
          continue;
        List<int> sorted = picks.OrderBy(x => x).ToList();
        double maxGap = 0, minGap = 1e300;
        for (int k = 0; k < sorted.Count; k++)
        {
          // Gaps are measured between consecutive cut slots around the ring, wrapping through slot
          // 0, and converted to arc length.
          double gap = ((sorted[(k + 1) % sorted.Count] - sorted[k]) % M + M) % M * step;
          if (sorted.Count == 1)
            gap = P;
          maxGap = Math.Max(maxGap, gap);
          minGap = Math.Min(minGap, gap);
        }

        // Uneven pieces are penalised by the spread between the longest and shortest gap, relative
        // to the ideal P/n, times twice the median cut length. Example: P 1200, n 4, gaps 250 and
        // 350, median 40 adds 100/300·80 ≈ 26.7.
        double total = score + (maxGap - minGap) / (P / n) * medDir * 2;
        if (total < bestScore)
        {
          bestScore = total;
          best = picks;
        }
      }

      if (best == null)
        return null;
      // A corner slot returns its stored corner cut; any other slot builds a cut from the slot's
      // arc position to its hole hit.
      return best.Select(k => corner[k] ?? new SoCut { aR = 0, aT = s.Outer.Norm(P * k / M), bR = 1, bT = hitT[k] }).ToList();
    }

    /// <summary>自动：按板材尺寸切；本来放得进的不切，单孔条带沿条带分段，其余按板材打格子。</summary>
    public static List<List<SoCut>> AutoFit(
      List<SoStrip> strips, double sheetLen, double sheetWid, double margin,
      List<Tuple<Point2d, Point2d>> free, out string note)
    {
      note = null;
      List<List<SoCut>> cuts = new List<List<SoCut>>();
      // a and b are the longer and shorter usable sheet sides after a margin on both edges; a
      // negative margin counts as 0. A 2440 × 1220 sheet with margin 10 gives a = 2420 and b =
      // 1200.
      double a = Math.Max(sheetLen, sheetWid) - 2 * Math.Max(0.0, margin);
      double b = Math.Min(sheetLen, sheetWid) - 2 * Math.Max(0.0, margin);
      // If the usable width is 1 or less, every strip gets an empty cut list and the note gives
      // the reason.
      if (b <= 1)
      {
        foreach (SoStrip st in strips)
          cuts.Add(new List<SoCut>());
        note = "板材尺寸减去留边之后太小，没法分割。";
        return cuts;
      }

      List<Tuple<Point2d, double>> avoid = PinsToAvoid(strips);
      int nOk = 0, nChain = 0, nGrid = 0;
      foreach (SoStrip s in strips)
      {
        List<SoCut> list = new List<SoCut>();
        cuts.Add(list);

        // 本来就放得进板子就不切。
        if (FitsSheet(s.Outer.Pts, a, b))
        {
          nOk++;
          continue;
        }

        // A chain needs at least two cuts to split a closed strip; with fewer, the strip falls
        // through to the grid.
        List<SoCut> chain = s.Holes.Count == 1 ? Chain(s, a, b, avoid) : null;
        if (chain != null && chain.Count >= 2)
        {
          list.AddRange(chain);
          nChain++;
          continue;
        }

        Grid(s, a, b, avoid, free);
        nGrid++;
      }

      List<string> sb2 = new List<string>();
      if (nOk > 0)
        sb2.Add(nOk + " 个本来就放得进板，不用切");
      if (nChain > 0)
        sb2.Add(nChain + " 个沿条带分段");
      if (nGrid > 0)
        sb2.Add(nGrid + " 个按板材打格子");
      note = string.Join("，", sb2);
      return cuts;
    }

    private static List<SoCut> Chain(SoStrip s, double a, double b,
      List<Tuple<Point2d, double>> avoid)
    {
      double P = s.Outer.Perim;
      // One slot per 10 units of perimeter, kept between 240 and 720: perimeter 5000 gives 500.
      int M = Math.Max(240, Math.Min(720, (int)(P / 10)));
      double stepLen = P / M;
      Point2d[] A = new Point2d[M], Q = new Point2d[M];
      double[] hitT = new double[M], D = new double[M];
      bool[] onHole = new bool[M], ok = new bool[M];
      for (int i = 0; i < M; i++)
      {
        double t = P * i / M;
        A[i] = s.Outer.PointAt(t);
        SoHit h = FirstHit(s, 0, t);
        // onHole stays set even when pins disqualify the cut, because the fit test still uses the
        // hit point to outline the piece.
        onHole[i] = h.Ok && h.R == 1 && h.Dist > 1e-6;
        if (onHole[i])
        {
          Q[i] = h.Q;
          hitT[i] = h.T;
          D[i] = h.Dist;
          ok[i] = true;
          foreach (Tuple<Point2d, double> av in avoid)

            if (PtSegDist(av.Item1, A[i], h.Q) < av.Item2 + 3.0)
            {
              ok[i] = false;
              break;
            }
        }
      }

      // Needs 60% of slots reaching the hole, and at least 8 usable cuts, before the median filter
      // runs.
      if (onHole.Count(x => x) < M * 0.6)
        return null;
      List<double> dl = Enumerable.Range(0, M).Where(k => ok[k]).Select(k => D[k]).OrderBy(d => d).ToList();
      if (dl.Count < 8)
        return null;
      double med = dl[dl.Count / 2];
      for (int v = 0; v < M; v++)
        if (ok[v] && D[v] > med * 2.5)
          ok[v] = false;
      // 角点切线更长，上限放宽到中位数的 4 倍。
      SoCut[] corner = CornerSlots(s, M, med * 4.0, avoid, Q, hitT, D, onHole, ok);

      // Approximates the piece between slots i and j by its outer samples plus their hole hits,
      // wrapping indices past M. The sheet is scaled by sc so later passes can demand slack.
      Func<int, int, double, bool> fits = (i, j, sc) =>
      {
        List<Point2d> pts = new List<Point2d>((j - i + 1) * 2);
        for (int k = i; k <= j; k++)
        {
          int m = k % M;
          pts.Add(A[m]);
          if (onHole[m])
            pts.Add(Q[m]);
        }

        return FitsSheet(pts, a * sc, b * sc);
      };
      // 从 i0 起贪心：尽量多走，但每一段都得放得进板；返回采样序列（含 i0）。
      Func<int, double, List<int>> grow = (i0, sc) =>
      {
        List<int> res = new List<int> { i0 };
        // ni, one full turn past i0, is where the chain closes; indices are wrapped only when they
        // are used.
        int cur = i0, ni = i0 + M;
        for (int g = 0; g < M; g++)
        {
          // Once there are two cuts and the rest of the ring back to the start fits, the chain is
          // complete.
          if (res.Count >= 2 && fits(cur, ni, sc))
            return res;
          // If even one slot step does not fit, no chain exists from this start.
          if (!fits(cur, cur + 1, sc))
            return null;
          int lo = cur + 1, hi = ni;
          // If the whole remainder fits but only the start cut exists, the reach is set halfway
          // round to force a second cut. Otherwise bisection finds the farthest slot lo that still
          // fits.
          if (fits(cur, ni, sc))
          {
            lo = cur + M / 2;
          }
          else
            while (hi - lo > 1)
            {
              int mid = (lo + hi) / 2;
              if (fits(cur, mid, sc))
                lo = mid;
              else
                hi = mid;
            }

          // step, a fifth of the reach, bounds the window near lo in which a short cut is sought.
          int step = Math.Max(1, (lo - cur) / 5);

          // 优先用后半段里的角点切线；没有的话在末端附近挑切线短、又离末端近的候选，再不行就往回找任一候选。
          int next = -1;
          for (int k = lo; k > cur && k >= cur + (lo - cur) / 2; k--)
            if (k < ni && corner[k % M] != null)
            {
              next = k;
              break;
            }

          if (next < 0)
          {
            double best = 1e300;
            for (int k = lo; k > cur && k >= lo - step; k--)
              if (k < ni && ok[k % M])
              {
                // Each candidate near lo scores its cut length plus 0.25 per unit of arc given up,
                // trading a shorter piece for a shorter cut.
                double sco = D[k % M] + 0.25 * (lo - k) * stepLen;
                if (sco < best)
                {
                  best = sco;
                  next = k;
                }
              }

            // Falls back to any usable slot further back before giving up.
            if (next < 0)
              for (int k = lo - step - 1; k > cur; k--)
                if (k < ni && ok[k % M])
                {
                  next = k;
                  break;
                }

            if (next < 0)
              return null;
          }

          res.Add(next);
          cur = next;
        }

        // Reached only if M steps pass without closing the chain.
        return null;
      };

      // 多个起点各试一遍，取段数最少的；再把系数往下压，段数不变时各段留出更多余量。
      List<int> cand = Enumerable.Range(0, M).Where(k => ok[k]).ToList();
      if (cand.Count == 0)
        return null;
      List<int> best2 = null;
      int bestW = -1;
      int tries = Math.Min(8, cand.Count);
      for (int t = 0; t < tries; t++)
      {
        // Up to eight start slots, spread evenly through the usable candidates; the chain with the
        // fewest cuts wins, and ties keep the earliest.
        int i0 = cand[cand.Count * t / tries];
        List<int> ch = grow(i0, 1);
        if (ch != null && (best2 == null || ch.Count < best2.Count))
        {
          best2 = ch;
          bestW = i0;
        }
      }

      if (best2 == null)
        return null;
      // Bisects the sheet scale between 0.2 and 1 over 12 rounds, keeping any scale that still
      // gives the same cut count. The final chain therefore fits a smaller sheet, leaving each
      // piece more room.
      double lo3 = 0.2, hi3 = 1.0;
      for (int it = 0; it < 12; it++)
      {
        double sc = (lo3 + hi3) / 2;
        List<int> c = grow(bestW, sc);
        if (c != null && c.Count == best2.Count)
        {
          hi3 = sc;
          best2 = c;
        }
        else
          lo3 = sc;
      }

      // k can exceed M after wrapping, so every lookup uses k % M.
      return best2.Select(k => corner[k % M] ?? new SoCut { aR = 0, aT = s.Outer.Norm(P * (k % M) / M), bR = 1, bT = hitT[k % M] }).ToList();
    }

    /// <summary>
    /// 沿 u、v 两组平行线在图形里切出自由段；线会尽量避开螺钉。
    /// </summary>
    private static void GridLines(SoStrip s, double ux, double uy, double u0, double u1, double v0, double v1,
      List<double> usIn, List<double> vsIn, List<Tuple<Point2d, double>> avoid, List<Tuple<Point2d, Point2d>> free)
    {
      double L = u1 - u0, W = v1 - v0;
      // Turns frame coordinates (u along (ux, uy), v along (-uy, ux)) back into world points,
      // inverting the projection used in MinRect.
      Func<double, double, Point2d> W2p = (u, v) => new Point2d(u * ux - v * uy, u * uy + v * ux);
      // 线碰到螺钉就往两边挪，挪到不碰为止；都不行就留在原位。
      Func<double, bool, double> dodge = (c, alongU) =>
      {
        // margin is the largest pin radius + 5 among pins within radius + 3 of the line. Offsets
        // 0, +margin, −margin, +2·margin and −2·margin are tried in order, and the first clear
        // position is used; with no pin nearby, offset 0 is clear at once.
        foreach (double dd in new double[] { 0, 1, -1, 2, -2 })
        {
          bool bad = false;
          double margin = 0;
          foreach (Tuple<Point2d, double> av in avoid)
          {
            double avCoord = alongU ? av.Item1.X * ux + av.Item1.Y * uy : -av.Item1.X * uy + av.Item1.Y * ux;
            if (Math.Abs(avCoord - c) < av.Item2 + 3)
              margin = Math.Max(margin, av.Item2 + 5);
          }

          double c2 = c + dd * margin;
          foreach (Tuple<Point2d, double> av in avoid)
          {
            double avCoord = alongU ? av.Item1.X * ux + av.Item1.Y * uy : -av.Item1.X * uy + av.Item1.Y * ux;
            if (Math.Abs(avCoord - c2) < av.Item2 + 3)
            {
              bad = true;
              break;
            }
          }

          if (!bad)
            return c2;
        }

        return c;
      };
      List<double> us = usIn.Select(c => dodge(c, true)).ToList();
      List<double> vs = vsIn.Select(c => dodge(c, false)).ToList();
      double ext = 1.0; // 两头各伸出 1mm
      foreach (double u in us)
      {
        // Each u line starts ext before v0 and runs W + 2·ext along v, so it begins outside the
        // shape and Spans sees every boundary crossing.
        Point2d O = W2p(u, v0 - ext);
        Vector2d d = new Vector2d(-uy, ux);
        foreach (Tuple<double, double> sp in Spans(s, O, d, W + 2 * ext))
        {
          List<double> bs = new List<double> { sp.Item1 };
          foreach (double v in vs)
          {
            // Since d is a unit vector, a crossing v line sits at parameter v − (v0 − ext).
            // Crossings strictly inside a span split it, so free segments break at grid nodes.
            double c = v - (v0 - ext);
            if (c > sp.Item1 + 1e-6 && c < sp.Item2 - 1e-6)
              bs.Add(c);
          }

          bs.Add(sp.Item2);
          bs.Sort();
          for (int i = 0; i + 1 < bs.Count; i++)
            free.Add(Tuple.Create(
              new Point2d(O.X + d.X * bs[i], O.Y + d.Y * bs[i]),
              new Point2d(O.X + d.X * bs[i + 1], O.Y + d.Y * bs[i + 1])));
        }
      }

      // v lines run along u the same way and are split at the u lines.
      foreach (double v in vs)
      {
        Point2d O = W2p(u0 - ext, v);
        Vector2d d = new Vector2d(ux, uy);
        foreach (Tuple<double, double> sp in Spans(s, O, d, L + 2 * ext))
        {
          List<double> bs = new List<double> { sp.Item1 };
          foreach (double u in us)
          {
            double c = u - (u0 - ext);
            if (c > sp.Item1 + 1e-6 && c < sp.Item2 - 1e-6)
              bs.Add(c);
          }

          bs.Add(sp.Item2);
          bs.Sort();
          for (int i = 0; i + 1 < bs.Count; i++)
            free.Add(Tuple.Create(
              new Point2d(O.X + d.X * bs[i], O.Y + d.Y * bs[i]),
              new Point2d(O.X + d.X * bs[i + 1], O.Y + d.Y * bs[i + 1])));
        }
      }
    }

    /// <summary>直线 O+t·d（0≤t≤len）上位于材料内的所有区间：相邻两交点之间、中点在材料里的那些。</summary>
    private static List<Tuple<double, double>> Spans(SoStrip s, Point2d O, Vector2d d, double len)
    {
      List<double> hits = new List<double>();
      Action<SoRing> one = r =>
      {
        int c = r.Pts.Count;
        for (int k = 0; k < c; k++)
        {
          Point2d P = r.Pts[k], Q = r.Pts[(k + 1) % c];
          double ex = Q.X - P.X, ey = Q.Y - P.Y;
          // Intersects the line with each edge using 2D cross products: t is the distance along
          // the line (d is unit in the callers), and f is the fraction along the edge. A den near
          // zero means the two are parallel, so the edge is skipped.
          double den = d.X * ey - d.Y * ex;
          if (Math.Abs(den) < 1e-12)
            continue;
          double wx = P.X - O.X, wy = P.Y - O.Y;
          double t = (wx * ey - wy * ex) / den;
          double f = (wx * d.Y - wy * d.X) / den;
          // Accepting f in [0, 1) counts a shared vertex once, for the edge that starts there.
          if (f < 0 || f >= 1)
            continue;
          if (t < -1e-9 || t > len + 1e-9)
            continue;
          hits.Add(t);
        }
      };
      one(s.Outer);
      foreach (SoRing h in s.Holes)
        one(h);
      hits.Sort();
      List<Tuple<double, double>> list = new List<Tuple<double, double>>();
      // Consecutive crossings pair into intervals, and near-zero intervals are skipped. An
      // interval is kept only when its midpoint lies inside the outer ring and outside every hole.
      for (int i = 0; i + 1 < hits.Count; i++)
      {
        if (hits[i + 1] - hits[i] < 1e-6)
          continue;
        double mid = (hits[i] + hits[i + 1]) / 2;
        Point2d m = new Point2d(O.X + d.X * mid, O.Y + d.Y * mid);
        if (!s.Outer.Contains(m))
          continue;
        bool inHole = false;
        foreach (SoRing h in s.Holes)
          if (h.Contains(m))
          {
            inHole = true;
            break;
          }

        if (inHole)
          continue;
        list.Add(Tuple.Create(hits[i], hits[i + 1]));
      }

      return list;
    }

    private static void Grid(SoStrip s, double a, double b,
      List<Tuple<Point2d, double>> avoid, List<Tuple<Point2d, Point2d>> free)
    {
      double ux, uy, u0, u1, v0, v1;
      MinRect(s.Outer.Pts, out ux, out uy, out u0, out u1, out v0, out v1);
      double L = u1 - u0, W = v1 - v0;

      // 两种摆法：块子的长边沿 u(p 块 × q 排) 或沿 v(p 排 × q 块)，谁块数少用谁。
      int p = (int)Math.Ceiling(L / a - 1e-9), q = (int)Math.Ceiling(W / b - 1e-9);
      int p2 = (int)Math.Ceiling(L / b - 1e-9), q2 = (int)Math.Ceiling(W / a - 1e-9);
      int usN = p, vsN = q;
      // Example: L 5000, W 1500, a 2420, b 1200 gives 3 × 2 = 6 pieces against 5 × 1 = 5. The
      // second layout wins: 5 pieces along u and no v lines.
      if (p2 * q2 < p * q)
      {
        usN = p2;
        vsN = q2;
      }

      usN = Math.Max(1, usN);
      vsN = Math.Max(1, vsN);
      List<double> us = new List<double>();
      List<double> vs = new List<double>();
      // usN − 1 evenly spaced lines strictly inside u0..u1 (none when usN is 1), and likewise
      // across v.
      for (int i = 1; i < usN; i++)
        us.Add(u0 + L * i / usN);
      for (int i = 1; i < vsN; i++)
        vs.Add(v0 + W * i / vsN);
      GridLines(s, ux, uy, u0, u1, v0, v1, us, vs, avoid, free);
    }

    /// <summary>
    /// 解析 "图形序号:aR,aT,bR,bT|...;F:x1,y1,x2,y2|..."；F 段是自由段，序号越界或数值不足 4 个的项跳过。
    /// </summary>
    public static List<List<SoCut>> ParseSplits(string s, int nStrips, List<Tuple<Point2d, Point2d>> free)
    {
      // Every strip gets a list, so indices stay aligned even when the text is null or empty.
      List<List<SoCut>> cuts = new List<List<SoCut>>();
      for (int i = 0; i < nStrips; i++)
        cuts.Add(new List<SoCut>());
      foreach (string part in (s ?? "").Split(';'))
      {
        int colon = part.IndexOf(':');
        // Parts without a key before a colon are skipped.
        if (colon <= 0)
          continue;
        string key = part.Substring(0, colon).Trim();
        foreach (string item in part.Substring(colon + 1).Split('|'))
        {
          List<double> v = new List<double>();
          foreach (string tok in item.Split(','))
          {
            double x;
            // Tokens are parsed with invariant culture. Unparseable tokens are dropped, which
            // shifts later values: 1,x,2,3,4 reads as 1, 2, 3, 4.
            if (double.TryParse(tok.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x))
              v.Add(x);
          }

          // Items with fewer than four numbers are skipped; values after the fourth are ignored.
          if (v.Count < 4)
            continue;
          int idx;
          // Key F or f adds a free segment (x1, y1, x2, y2) when a free list is given; any other
          // key must be an in-range strip index. Ring numbers are rounded by adding 0.5 and
          // truncating, so 0.7 becomes 1.
          if (key == "F" || key == "f")
          {
            if (free != null)
              free.Add(Tuple.Create(new Point2d(v[0], v[1]), new Point2d(v[2], v[3])));
          }
          else if (int.TryParse(key, out idx) && idx >= 0 && idx < nStrips)
            cuts[idx].Add(new SoCut { aR = (int)(v[0] + 0.5), aT = v[1], bR = (int)(v[2] + 0.5), bT = v[3] });
        }
      }

      return cuts;
    }

    /// <summary>
    /// JSON：{"strips":[{"outer":[[x,y],...],"holes":[[[x,y],...],...],"pins":[...],"cuts":[[aR,aT,bR,bT],...]},...],"free":[[x1,y1,x2,y2],...]}
    /// </summary>
    public static string ToJson(List<SoStrip> strips, List<List<SoCut>> cuts,
      List<Tuple<Point2d, Point2d>> free = null)
    {
      // Every value written is a number, formatted with invariant culture and 0.###: 12.3456
      // becomes 12.346 and 5.0 becomes 5.
      StringBuilder sb = new StringBuilder("{\"strips\":[");
      // Writes one ring as an array of [x, y] pairs.
      Action<SoRing> O = r =>
      {
        sb.Append('[');
        for (int k = 0; k < r.Pts.Count; k++)
          sb.Append(k > 0 ? "," : "").Append('[')
            .Append(r.Pts[k].X.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
            .Append(r.Pts[k].Y.ToString("0.###", CultureInfo.InvariantCulture)).Append(']');
        sb.Append(']');
      };
      for (int i = 0; i < strips.Count; i++)
      {
        sb.Append(i > 0 ? ",{" : "{").Append("\"outer\":");
        SoStrip s = strips[i];
        O(s.Outer);
        sb.Append(",\"holes\":[");
        for (int j = 0; j < s.Holes.Count; j++)
        {
          if (j > 0)
            sb.Append(',');
          O(s.Holes[j]);
        }

        sb.Append("],\"pins\":[");
        for (int j = 0; j < s.Pins.Count; j++)
        {
          if (j > 0)
            sb.Append(',');
          O(s.Pins[j]);
        }

        sb.Append("],\"cuts\":[");
        // A strip with no matching cut list gets an empty cuts array.
        if (cuts != null && i < cuts.Count)
          for (int j = 0; j < cuts[i].Count; j++)
          {
            SoCut c = cuts[i][j];
            sb.Append(j > 0 ? "," : "").Append('[').Append(c.aR).Append(',')
              .Append(c.aT.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
              .Append(c.bR).Append(',')
              .Append(c.bT.ToString("0.###", CultureInfo.InvariantCulture)).Append(']');
          }

        sb.Append("]}");
      }

      sb.Append("],\"free\":[");
      // A null free list is written as an empty array.
      if (free != null)
        for (int i = 0; i < free.Count; i++)
          sb.Append(i > 0 ? "," : "").Append('[')
            .Append(free[i].Item1.X.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
            .Append(free[i].Item1.Y.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
            .Append(free[i].Item2.X.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
            .Append(free[i].Item2.Y.ToString("0.###", CultureInfo.InvariantCulture)).Append(']');
      sb.Append("]}");
      return sb.ToString();
    }
  }
}
