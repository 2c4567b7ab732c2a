/*
 * Turns a box's length, width and two wall band widths into eight flat cutting strips at Z=0 and
 * places them in the active Rhino document. Run loads remembered values, lets the user edit them
 * in the native dialog or on the command line, and validates them with Check. Build then fills one
 * BoxPart per strip through the nested PB builder, and Layout gives each part an offset. Run
 * copies the translated geometry onto two layers, with one group per part, inside a single undo
 * record. Holes that do not fit are recorded in Skipped and reported instead of drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.BoxGenerate
{
    /// <summary>平的电子箱：8 块展开条全在 XY 平面上，Z=0。
    /// 只放用户给的宽度：长边 = 外轮廓 Y 最大值。每块一个群组，孔做成圆弧曲线。</summary>
    public static class BoxFlat
    {
        /// <summary>
        /// Reference sizes the hard-coded coordinates below were drawn for; Build measures the
        /// requested bottom and lid band widths against T0 and G0 and shifts X coordinates by the
        /// difference.
        /// </summary>
        public const double L0 = 1980, W0 = 1180, T0 = 100, G0 = 50;
        public const double DefaultLid = 50;   // 盖厚
        public const double GapX = 500;        // 底列与盖列之间的横向间距
        public const double GapY = 150;        // 纵向错开
        // 孔避让：放不下就不打、留白（记入 Skipped），别当成 bug。
        public const double MinT = 30;         // 底厚下限（中间那条带上要打梅花孔、腰形槽）
        public const double MinG = 25;         // 盖厚下限（Φ18.9 孔落在这条带上）
        public const double MinL = 700;        // 长下限
        public const double MinW = 500;        // 宽下限
        /// <summary>
        /// Upper bound for L and W in Check; the two band widths are capped at 2000 there instead.
        /// </summary>
        public const double MaxSize = 20000;

        const double BA = 83.28;               // 底：中间那条带的起点 X
        const double LA = 131.68;              // 盖：中间那条带的起点 X
        /// <summary>
        /// Radius of a slot's round ends, so every slot is 15 wide; SlotStraight is its straight
        /// length and is also reused as the tick length of the two outermost bottom folds.
        /// </summary>
        const double SlotR = 7.5;
        const double SlotStraight = 10;
        /// <summary>
        /// Radii are half the labelled diameters: 4 for "Φ8", 9.45 for "Φ18.9".
        /// </summary>
        const double HoleR8 = 4;
        const double HoleR19 = 9.45;

        /// <summary>
        /// Returns null when all four values are in range, otherwise the message of the first
        /// failing check, in the order bottom band, lid band, width, length; e.g. Check(1980, 1180,
        /// 20, 50) returns the bottom-band message.
        /// </summary>
        public static string Check(double L, double W, double T, double G)
        {
            if (T < MinT || T > 2000) return "底厚至少 " + MinT + "(中间那条带上要打梅花孔、腰形槽)";
            if (G < MinG || G > 2000) return "盖厚至少 " + MinG + "(盖长边的 Φ18.9 孔要落在这条带上)";
            if (W < MinW || W > MaxSize) return "宽至少 " + MinW;
            if (L < MinL || L > MaxSize) return "长至少 " + MinL;
            return null;
        }

        /// <summary>
        /// Parts are added as bottom then lid for each side, so Layout can pair index i (bottom)
        /// with i+1 (lid). Each strip's length is L or W minus a small allowance; with W=1180 the
        /// first strip is 1179.56 long. Y values are written either from the start or through E
        /// from the far end, so features keep their distance to the nearer end for any size.
        /// </summary>
        public static List<BoxPart> Build(double L, double W, double T, double G)
        {
            // With T=120, dT=20: bottom X coordinates past the band move 20 and those inside it
            // move 10; T=100 leaves the drawing unchanged.
            double dT = T - T0, dG = G - G0;
            var list = new List<BoxPart>();

            // ===== 短边(W 向)展开条 =====
            PB bw = new PB("短边A 底", false, W - 0.44, dT);
            // Arguments are x,y pairs; Outline must run before folds and holes because Span and
            // Fits read the polygon it stores.
            bw.Outline(
                bw.X(BA), 0,
                bw.X(183.28), 0, bw.X(183.28), 90.4, bw.X(305.56), 90.4,
                bw.X(305.56), bw.E(90.16),
                bw.X(183.28), bw.E(90.16), bw.X(183.28), bw.E(0),
                bw.X(BA), bw.E(0), bw.X(BA), bw.E(60.16),
                0, bw.E(60.16), 0, 60.4, bw.X(BA), 60.4);
            bw.BottomFolds();
            // XMid keeps the slot centred in the widened band; its straight part runs from 195 to
            // 205.
            bw.Slot(bw.XMid(133.28), 195, 195 + SlotStraight);
            // The same slot measured from the far end, so the pair stays symmetric for any W.
            bw.Slot(bw.XMid(133.28), bw.E(204.76), bw.E(194.76));
            // x=13.96 lies before the band, so it is not shifted.
            bw.Hole(13.96, bw.E(849.66), HoleR8, "Φ8");
            list.Add(bw.P);
            // Lid strips use the lid delta dG and a different allowance; their band starts at LA
            // instead of BA.
            PB cw = new PB("短边A 盖", true, W - 0.74, dG);
            cw.Outline(
                cw.X(LA), 0, cw.X(LA), 89.4, 0, 89.4, 0, cw.E(88.86),
                cw.X(LA), cw.E(88.86), cw.X(LA), cw.E(0),
                cw.X(181.68), cw.E(0), cw.X(181.68), cw.E(37.86),
                cw.X(224.3), cw.E(37.86), cw.X(224.3), 36.4,
                cw.X(181.68), 36.4, cw.X(181.68), 0);
            // The last fold position differs between lid strips, so it is passed in; the other
            // four are shared.
            cw.LidFolds(201.32);
            // XFar shifts by the full dG because this hole sits past the lid band.
            cw.Hole(cw.XFar(212.3), cw.E(399.36), HoleR8, "Φ8");
            list.Add(cw.P);

            // ===== 长(L 向)展开条 =====
            bw = new PB("长边 底", false, L - 3.4, dT);
            bw.Outline(
                23.62, 0, bw.X(272.94), 0, bw.X(272.94), 91,
                bw.X(305.56), 91, bw.X(305.56), bw.E(91),
                bw.X(272.94), bw.E(91), bw.X(272.94), bw.E(0),
                23.62, bw.E(0), 23.62, bw.E(61.3),
                0, bw.E(61.3), 0, 61, 23.62, 61);
            bw.BottomFolds();
            // This long bottom strip gets folds only, no slots or holes.
            list.Add(bw.P);
            cw = new PB("长边 盖", true, L - 2.8, dG);
            cw.Outline(
                43.32, 0, 43.32, 90, 0, 90,
                0, cw.E(89.6), 43.32, cw.E(89.6),
                43.32, cw.E(0), cw.X(218.94), cw.E(0), cw.X(218.94), cw.E(20.5),
                cw.X(242.3), cw.E(20.5), cw.X(242.3), 20.5, cw.X(218.94), 20.5, cw.X(218.94), 0);
            cw.LidFolds(219.32);
            list.Add(cw.P);

            // ===== 剩余的 4 块：底 / 盖 各 2 块 =====
            bw = new PB("短边B 底", false, W - 0.68, dT);
            bw.Outline(
                bw.X(BA), 0, bw.X(BA), 60.16,
                0, 60.16, 0, bw.E(60.16), bw.X(BA), bw.E(60.16),
                bw.X(BA), bw.E(0),
                bw.X(183.28), bw.E(0), bw.X(183.28), bw.E(90.16),
                bw.X(305.56), bw.E(90.16), bw.X(305.56), 90.16,
                bw.X(183.28), 90.16,
                bw.X(183.28), 0);
            bw.BottomFolds();
            bw.Slot(bw.XMid(133.28), 194.76, 204.76);
            bw.Slot(bw.XMid(133.28), bw.E(204.76), bw.E(194.76));
            // At a fixed 849.66 from the start the hole may not fit a short strip: with W=500 the
            // strip is 499.32 long, the hole's top exceeds the outline's top minus 2, and Fits
            // records "Φ8" as skipped.
            bw.Hole(13.96, 849.66, HoleR8, "Φ8");
            list.Add(bw.P);
            cw = new PB("短边B 盖", true, W - 1.28, dG);
            cw.Outline(
                cw.X(LA), 0, cw.X(LA), 88.86, 0, 88.86,
                0, cw.E(88.86), cw.X(LA), cw.E(88.86),
                cw.X(LA), cw.E(0),
                cw.X(181.68), cw.E(0), cw.X(181.68), cw.E(35.86),
                cw.X(224.3), cw.E(35.86), cw.X(224.3), 37.86,
                cw.X(181.68), 37.86, cw.X(181.68), 0);
            cw.LidFolds(201.32);
            cw.Hole(cw.XFar(212.3), 399.36, HoleR8, "Φ8");
            list.Add(cw.P);

            // 长边 锁扣面 底
            bw = new PB("长边(锁扣面) 底", false, L - 3.2, dT);
            bw.Outline(
                23.62, 0, bw.X(272.94), 0, bw.X(272.94), 90.9,
                bw.X(305.56), 90.9, bw.X(305.56), bw.E(91),
                bw.X(272.94), bw.E(91), bw.X(272.94), bw.E(0),
                23.62, bw.E(0), 23.62, bw.E(63),
                0, bw.E(63), 0, 61.3, 23.62, 61.3);
            bw.BottomFolds();
            // These slots sit at a fixed x=13.26, before the band, so they do not move with T.
            bw.Slot(13.26, 193.3, 203.3);
            bw.Slot(13.26, bw.E(205), bw.E(195));
            // Star holes centred in the band, 298.3 from each end.
            bw.Star(bw.XMid(133.28), 298.3);
            bw.Star(bw.XMid(133.28), bw.E(298.3));
            list.Add(bw.P);
            // 长边 盖（锁扣面）
            cw = new PB("长边(锁扣面) 盖", true, L - 2.9, dG);
            cw.Outline(
                43.32, 0, 43.32, 89.6,
                0, 89.6, 0, cw.E(89.5), 43.32, cw.E(89.5),
                43.32, cw.E(0), cw.X(217.04), cw.E(0), cw.X(217.04), cw.E(20.4),
                cw.X(240.4), cw.E(20.4), cw.X(240.4), 20.5,
                cw.X(217.04), 20.5, cw.X(217.04), 0);
            cw.LidFolds(217.42);
            // 锁扣孔：两端各一对 Φ18.9。
            foreach (double h in new[] { 200, cw.E(199.9) })
            {
                cw.Hole(cw.XFar(171.08), h, HoleR19, "Φ18.9");
                cw.Hole(cw.XFar(228.4), h, HoleR19, "Φ18.9");
            }
            list.Add(cw.P);
            // Always eight parts, alternating bottom and lid.
            return list;
        }

        /// 摆放：底列在左、盖列在右，展开图竖放（宽=x，长=y）。
        /// 盖列起点 = 底列最宽展开条的宽 + GapX；一对一行，行距 = 这一对中较长者 + GapY。
        public static List<Point3d> Layout(List<BoxPart> parts, Point3d origin)
        {
            // wB is the widest bottom strip, so the lid column clears every bottom strip no matter
            // which row it is in.
            double wB = 0;
            foreach (BoxPart p in parts)
                if (!p.Lid) wB = Math.Max(wB, p.Width);
            var pos = new List<Point3d>();
            double y = origin.Y;
            // Steps two parts at a time; pos gets one entry per part of a complete pair, bottom
            // first.
            for (int i = 0; i + 1 < parts.Count; i += 2)
            {
                pos.Add(new Point3d(origin.X, y, origin.Z));
                pos.Add(new Point3d(origin.X + wB + GapX, y, origin.Z));
                // E.g. a pair 1179.56 and 1179.26 long moves the next row up by 1179.56 + 150 =
                // 1329.56.
                y += Math.Max(parts[i].Length, parts[i + 1].Length) + GapY;
            }
            return pos;
        }

        /// 单块展开条的构造器：X 落在中间那条带之后的整体移 d，带内移 d/2；E 从长端量起。
        class PB
        {
            /// <summary>
            /// The part being filled; callers add it to the list after all features are drawn.
            /// </summary>
            public BoxPart P;
            /// <summary>
            /// len feeds E; d is this strip's band delta; band0 and band1 are the band's start and
            /// end in reference coordinates.
            /// </summary>
            readonly double len, d, band0, band1;
            /// <summary>
            /// Closed outline vertices, kept so Span can find the outline's extent for folds and
            /// hole fitting.
            /// </summary>
            readonly List<Point3d> poly = new List<Point3d>();
            /// <summary>
            /// Bounding boxes of accepted holes and slots, used by Fits to reject overlaps.
            /// </summary>
            readonly List<BoundingBox> placed = new List<BoundingBox>();

            /// <summary>
            /// For a bottom strip the band is [83.28, 183.28]; for a lid strip it is [131.68,
            /// 181.68].
            /// </summary>
            public PB(string name, bool lid, double length, double delta)
            {
                P = new BoxPart { Name = name, Lid = lid, Length = length };
                len = length;
                d = delta;
                band0 = lid ? LA : BA;
                band1 = band0 + (lid ? G0 : T0);
            }

            /// <summary>
            /// Piecewise shift with a bottom d=20: x=50 stays 50, x=133.28 becomes 143.28, x=305.56
            /// becomes 325.56. The 1e-9 tolerance keeps band0 itself unshifted and moves band1 by
            /// the full d.
            /// </summary>
            public double X(double x)
            {
                if (x <= band0 + 1e-9) return x;
                if (x >= band1 - 1e-9) return x + d;
                return x + d / 2;
            }
            /// <summary>
            /// XMid and XFar force the band-interior or after-band shift regardless of where x
            /// lies.
            /// </summary>
            public double XMid(double x) { return x + d / 2; }
            public double XFar(double x) { return x + d; }
            /// <summary>
            /// Distance from the far end; with len=1179.56, E(90.16)=1089.4.
            /// </summary>
            public double E(double fromEnd) { return len - fromEnd; }

            /// <summary>
            /// A trailing odd value is ignored. The first point is repeated to close the polygon,
            /// and the curve is inserted at index 0 so the outline is always the first cut. Width
            /// is the largest X, with coordinates starting at 0.
            /// </summary>
            public void Outline(params double[] xy)
            {
                poly.Clear();
                for (int i = 0; i + 1 < xy.Length; i += 2)
                    poly.Add(new Point3d(xy[i], xy[i + 1], 0));
                poly.Add(poly[0]);
                P.Cuts.Insert(0, new PolylineCurve(poly));
                double w = 0;
                foreach (Point3d p in poly) w = Math.Max(w, p.X);
                P.Width = w;
            }

            // 轮廓在竖线 x 上的 Y 范围（只看跨过 x 的水平边）。
            bool Span(double x, out double lo, out double hi)
            {
                lo = double.MaxValue; hi = double.MinValue;
                for (int i = 0; i + 1 < poly.Count; i++)
                {
                    Point3d p0 = poly[i], p1 = poly[i + 1];
                    if (Math.Abs(p0.Y - p1.Y) > 1e-9) continue;
                    // Strict comparisons skip edges that only end at x, so a vertical line through
                    // a corner does not count that edge.
                    if (x <= Math.Min(p0.X, p1.X) || x >= Math.Max(p0.X, p1.X)) continue;
                    lo = Math.Min(lo, p0.Y);
                    hi = Math.Max(hi, p0.Y);
                }
                return hi > lo;
            }

            // 折弯线：两端各一段短线。
            void Fold(double x, double tick)
            {
                double lo, hi;
                if (!Span(x, out lo, out hi)) return;
                P.Grooves.Add(new Line(new Point3d(x, lo + 1, 0), new Point3d(x, lo + 1 + tick, 0)));
                P.Grooves.Add(new Line(new Point3d(x, hi - 1, 0), new Point3d(x, hi - 1 - tick, 0)));
            }

            public void BottomFolds()
            {
                // The two outer folds lie before the band and are not shifted; the rest go through
                // X and get 12-long ticks.
                Fold(4.98, SlotStraight);
                Fold(22.94, SlotStraight);
                foreach (double x in new[] { 82.6, 183.96, 273.62, 286.58 })
                    Fold(X(x), 12);
            }

            public void LidFolds(double last)
            {
                foreach (double x in new[] { 28.98, 42.94, 131.3, 182.06, last })
                    Fold(X(x), 12);
            }

            // 孔要整个落在轮廓内（留 2 的边），且不和已打的孔重叠；放不下就记下、不打。
            bool Fits(BoundingBox bb, string what)
            {
                double lo0, hi0, lo1, hi1;
                bool ok = Span(bb.Min.X + 1e-6, out lo0, out hi0) && Span(bb.Max.X - 1e-6, out lo1, out hi1)
                    && bb.Min.Y >= Math.Max(lo0, lo1) + 2 && bb.Max.Y <= Math.Min(hi0, hi1) - 2;
                if (ok)
                {
                    foreach (BoundingBox o in placed)
                    {
                        if (bb.Min.X < o.Max.X && bb.Max.X > o.Min.X && bb.Min.Y < o.Max.Y && bb.Max.Y > o.Min.Y)
                        {
                            ok = false;
                            break;
                        }
                    }
                }
                if (!ok)
                {
                    P.Skipped.Add(what);
                    return false;
                }
                placed.Add(bb);
                return true;
            }

            public void Hole(double x, double y, double r, string what)
            {
                // Fitting uses the circle's square bounding box.
                var bb = new BoundingBox(x - r, y - r, 0, x + r, y + r, 0);
                if (!Fits(bb, what)) return;
                P.Cuts.Add(new ArcCurve(new Circle(new Point3d(x, y, 0), r)));
            }

            public void Slot(double x, double y1, double y2)
            {
                // The box spans the straight part from y1 to y2 plus the round ends.
                var bb = new BoundingBox(x - SlotR, y1 - SlotR, 0, x + SlotR, y2 + SlotR, 0);
                if (!Fits(bb, "腰形槽")) return;
                // Closed loop drawn in order: right side up, top cap through (x, y2+SlotR), left
                // side down, bottom cap through (x, y1-SlotR).
                var pc = new PolyCurve();
                pc.Append(new Line(new Point3d(x + SlotR, y1, 0), new Point3d(x + SlotR, y2, 0)));
                pc.Append(new Arc(new Point3d(x + SlotR, y2, 0), new Point3d(x, y2 + SlotR, 0), new Point3d(x - SlotR, y2, 0)));
                pc.Append(new Line(new Point3d(x - SlotR, y2, 0), new Point3d(x - SlotR, y1, 0)));
                pc.Append(new Arc(new Point3d(x - SlotR, y1, 0), new Point3d(x, y1 - SlotR, 0), new Point3d(x + SlotR, y1, 0)));
                P.Cuts.Add(pc);
            }

            // 梅花孔：中心小圆 + 8 片花瓣。
            public void Star(double x, double y)
            {
                var c = new Point3d(x, y, 0);
                // 13.4 is the petal tip radius used below, so the box encloses the whole star.
                var bb = new BoundingBox(x - 13.4, y - 13.4, 0, x + 13.4, y + 13.4, 0);
                if (!Fits(bb, "梅花孔")) return;
                P.Cuts.Add(new ArcCurve(new Circle(c, 2)));
                for (int k = 0; k < 8; k++)
                {
                    // Eight petals 45° apart; u points outward and v across the petal.
                    double ang = k * Math.PI / 4;
                    var u = new Vector3d(Math.Cos(ang), Math.Sin(ang), 0);
                    var v = new Vector3d(-Math.Sin(ang), Math.Cos(ang), 0);
                    // Each petal is 1.1 wide at radius 2.967 and 2.8 wide at radius 12. It is
                    // closed by an outer arc through the tip at 13.4 and an inner arc through
                    // radius 3.018.
                    Point3d in0 = c + 2.967 * u - 0.55 * v;
                    Point3d in1 = c + 2.967 * u + 0.55 * v;
                    Point3d out0 = c + 12 * u - 1.4 * v;
                    Point3d out1 = c + 12 * u + 1.4 * v;
                    var petal = new PolyCurve();
                    petal.Append(new Line(in0, out0));
                    petal.Append(new Arc(out0, c + 13.4 * u, out1));
                    petal.Append(new Line(out1, in1));
                    petal.Append(new Arc(in1, c + 3.018 * u, in0));
                    P.Cuts.Add(petal);
                }
            }
        }
    }

    public static class BoxGenerateCommand
    {
        /// 记住上次的参数（RhinoBoxGenerate.txt）。
        static string ConfigPath { get { return _AcuteIni.AcuteIni.PathOf("RhinoBoxGenerate.txt"); } }
        /// 读存档：空格/逗号分开的 长 宽 底厚 盖厚；缺的或不合法的用默认值。
        static double[] Load()
        {
            // Defaults in order length, width, bottom band, lid band.
            var v = new[] { 1980.0, 1180, 100, 50 };
            try
            {
                if (File.Exists(ConfigPath))
                {
                    // Values may be split by whitespace or commas; only the first four count.
                    // Unparsable or non-positive entries keep their default, and a read error
                    // leaves all defaults.
                    string[] f = File.ReadAllText(ConfigPath).Split(new[] { ' ', '\t', '\r', '\n', ',' },
                        StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < 4 && i < f.Length; i++)
                    {
                        double x;
                        if (double.TryParse(f[i], NumberStyles.Float, Inv, out x) && x > 0) v[i] = x;
                    }
                }
            }
            catch { }
            return v;
        }
        static void Save(double[] v)
        {
            // "R" with the invariant culture writes values that Load parses back exactly; write
            // errors are ignored.
            try { File.WriteAllText(ConfigPath, string.Join(" ", Array.ConvertAll(v, x => x.ToString("R", Inv)))); } catch { }
        }
        /// <summary>
        /// Returns true for a typed number or for Enter, which keeps val; any other result, such as
        /// cancel, returns false. The strict lower limit rejects 0.
        /// </summary>
        static bool Ask(string prompt, ref double val)
        {
            var gn = new GetNumber(); gn.SetCommandPrompt(prompt); gn.SetDefaultNumber(val);
            gn.SetLowerLimit(0, true); gn.AcceptNothing(true);
            GetResult r = gn.Get();
            if (r == GetResult.Number) { val = gn.Number(); return true; }
            return r == GetResult.Nothing;
        }
        /// <summary>
        /// Returns the index of the existing layer with that full path, or adds a new top-level
        /// layer with the given colour.
        /// </summary>
        static int Layer(RhinoDoc doc, string name, Color color)
        {
            int i = doc.Layers.FindByFullPath(name, -1);
            if (i >= 0) return i;
            return doc.Layers.Add(new Layer { Name = name, Color = color });
        }

        public static void Run()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            double[] vals = Load();
            // r stays -2 unless the dialog runs. Dialog result 0 generates with the edited values,
            // 1 only saves them and exits, and anything else falls through to the command-line
            // prompts.
            string err; int r = -2;
            if (BoxGenNative.EnsureLoaded(out err))
            {
                var io = new BoxGenNative.BoxGenIO { length = vals[0], width = vals[1], bottomH = vals[2], lidH = vals[3] };
                try { r = BoxGenNative.ShowBoxGenDialog(ref io); } catch (Exception e) { err = e.Message; r = -2; }
                // A -2 from the dialog with no load error still gets a message for the fallback
                // notice.
                if (r == -2 && err == null) err = "Qt 初始化失败";
                if (r == 0 || r == 1) { vals = new[] { io.length, io.width, io.bottomH, io.lidH }; if (r == 1) { Save(vals); return; } }
            }
            if (r != 0)
            {
                if (err != null) RhinoApp.WriteLine("生成箱体：参数窗打不开(" + err + ")，改在命令行输入。");
                if (!Ask("箱体长(外形, mm)", ref vals[0])) return;
                if (!Ask("箱体宽(外形, mm)", ref vals[1])) return;
                if (!Ask("底厚(底那段墙中间那条带的宽, mm)", ref vals[2])) return;
                if (!Ask("盖厚(盖那段墙中间那条带的宽, mm)", ref vals[3])) return;
            }
            // Swaps the values so length is never smaller than width before validation.
            if (vals[0] < vals[1]) { (vals[0], vals[1]) = (vals[1], vals[0]); RhinoApp.WriteLine("生成箱体：长比宽小, 已对调(长 " + vals[0].ToString("0.##") + " × 宽 " + vals[1].ToString("0.##") + ")。"); }
            string why = BoxFlat.Check(vals[0], vals[1], vals[2], vals[3]);
            if (why != null) { RhinoApp.WriteLine("❌ 生成箱体：" + why + "。"); return; }
            // Saving happens before the placement prompt, so validated values are remembered even
            // if placement is cancelled.
            Save(vals);
            var gp = new GetPoint(); gp.SetCommandPrompt("放置位置(左下角, 回车 = 原点)"); gp.AcceptNothing(true);
            GetResult gr = gp.Get();
            Point3d origin;
            // Enter places at the world origin; cancelling here aborts without adding anything.
            if (gr == GetResult.Point) origin = gp.Point();
            else if (gr == GetResult.Nothing) origin = Point3d.Origin; else return;

            var parts = BoxFlat.Build(vals[0], vals[1], vals[2], vals[3]);
            var pos = BoxFlat.Layout(parts, origin);
            // Outlines and holes go on layer "0"; fold ticks go on the magenta slot layer.
            int layerC = Layer(doc, "0", Color.Black);
            int layerS = Layer(doc, "开槽图层", Color.Magenta);
            var skipped = new List<string>(); int nObj = 0;
            // One undo record covers all eight parts; finally closes it and redraws even if adding
            // an object throws.
            uint urec = doc.BeginUndoRecord("生成箱体");
            try
            {
                doc.Objects.UnselectAll();
                for (int i = 0; i < parts.Count; i++)
                {
                    BoxPart P = parts[i];
                    // Parts are built at the world origin, so each is moved by its layout
                    // position.
                    var xf = Transform.Translation(pos[i] - Point3d.Origin);
                    int gid = doc.Groups.Add();
                    var ids = new List<Guid>();
                    foreach (Curve cu in P.Cuts)
                    {
                        // Transforming a duplicate leaves the part's own curves untouched; Line is
                        // a value type, so g2 below is already a copy.
                        var c2 = cu.DuplicateCurve(); c2.Transform(xf);
                        ids.Add(doc.Objects.AddCurve(c2, new ObjectAttributes { LayerIndex = layerC }));
                    }
                    foreach (Line g in P.Grooves)
                    {
                        var g2 = g; g2.Transform(xf);
                        ids.Add(doc.Objects.AddLine(g2, new ObjectAttributes { LayerIndex = layerS }));
                    }
                    // Objects whose add returned Guid.Empty are not grouped, selected or counted.
                    foreach (Guid id in ids)
                        if (id != Guid.Empty)
                        {
                            doc.Groups.AddToGroup(gid, id);
                            doc.Objects.Select(id);
                            nObj++;
                        }
                    // Skipped labels are prefixed with the part name for the final report.
                    foreach (string s in P.Skipped) skipped.Add(P.Name + " " + s);
                }
            }
            finally { doc.EndUndoRecord(urec); doc.Views.Redraw(); }
            RhinoApp.WriteLine("✅ 生成箱体：长 " + vals[0].ToString("0.##") + " × 宽 " + vals[1].ToString("0.##") + "，底厚 " + vals[2].ToString("0.##") + "，盖厚 " + vals[3].ToString("0.##") + " → 8 块展开条(左列底、右列盖)，共 " + nObj + " 个对象，每块一个群组。");
            // Lists each hole or slot that Fits rejected.
            if (skipped.Count > 0) RhinoApp.WriteLine("   箱子太窄打不下、没打的孔：" + string.Join("；", skipped) + "。");
        }

        /// <summary>
        /// Used by Load and Save so the stored text never depends on the user's locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
