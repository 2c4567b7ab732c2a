/*
 * Gathers annotation objects from a Rhino document and runs one numbered action on them. Collect
 * picks the objects: hidden ones for action 22, every selectable one for scope 0, and otherwise
 * the preselection or an interactive pick, filtered through Kind and the type switches in the IO
 * record. Execute then widens that list with the rest of each smart-mark group and splits it into
 * native annotations (kinds 1 to 3) and grouped MarkUnits. It dispatches on the action inside one
 * undo record. Geometry edits all pass through Edit, and the scale actions measure with SizeScale
 * and MarkScale and apply a factor with ScaleSizes and ScaleMark.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Acute.Cmd.DimManager
{
    /// <summary>
    /// 标注管理的引擎：收集、统计、缩放与修改标注。
    /// 种类：1 尺寸标注，2 引线，3 文字，4 注释点，5 智能标注。
    /// </summary>
    public static class DmEngine
    {
        /// <summary>
        /// The smart-mark user strings are checked before the geometry type. A text or curve that
        /// belongs to a smart mark therefore counts as kind 5, never as 3. Null or unrecognised
        /// objects get 0, which Want rejects.
        /// </summary>
        public static int Kind(RhinoObject o)
        {
            if (o == null) return 0;
            if (IsMark(o)) return 5;
            var g = o.Geometry;
            if (g is Dimension) return 1;
            if (g is Leader) return 2;
            if (g is TextEntity) return 3;
            if (g is TextDot) return 4;
            return 0;
        }

        /// <summary>
        /// Maps a kind code to the matching type switch in the IO record. Kind 0 and any unknown
        /// code are always rejected, so objects that are not annotations drop out of every
        /// collection.
        /// </summary>
        static bool Want(DimManNative.DimManIO io, int kind)
        {
            switch (kind)
            {
                case 1: return io.tDim != 0;
                case 2: return io.tLeader != 0;
                case 3: return io.tText != 0;
                case 4: return io.tDot != 0;
                case 5: return io.tMark != 0;
            }
            return false;
        }

        /// <summary>
        /// 选中的 / 全部的标注(只拣标注类对象,选集里混了别的 Rhino 对象没关系 ——
        /// 「文字」类型尤其会框进非标注的文字,不能当成整个选集的类型校验)。
        /// 「显示隐藏的标注」(动作 22)单独列出隐藏的对象,不受标注范围影响。
        /// </summary>
        public static List<RhinoObject> Collect(RhinoDoc doc, int action, DimManNative.DimManIO io)
        {
            // Action 22 ignores scope. It enumerates only hidden objects, including those on
            // locked layers, and keeps the wanted kinds.
            if (action == DmAct.ShowHidden)
            {
                var es = new ObjectEnumeratorSettings
                {
                    NormalObjects = false,
                    HiddenObjects = true,
                    LockedObjects = true,
                    DeletedObjects = false,
                    IncludeLights = false,
                    IncludeGrips = false
                };
                return doc.Objects.GetObjectList(es).Where(o => o.IsHidden && Want(io, Kind(o))).ToList();
            }
            // Scope 0 means the whole document; any other value goes to the selection branch
            // below.
            if (io.scope == 0)
            {
                // 「全部的标注」= 可见层上能选的(IsSelectable),锁定图层与「显示隐藏的标注」的内容都跳过
                var es = new ObjectEnumeratorSettings
                {
                    NormalObjects = true,
                    LockedObjects = false,
                    HiddenObjects = false,
                    DeletedObjects = false,
                    IncludeLights = false,
                    IncludeGrips = false
                };
                // With these flags IsSelectable lets already selected objects count. It still
                // rejects objects on locked or hidden layers, which the enumerator settings alone
                // do not exclude.
                return doc.Objects.GetObjectList(es)
                          .Where(o => Want(io, Kind(o)) && o.IsSelectable(true, false, false, false))
                          .ToList();
            }
            // 选中的范围:预选里一个都不剩再问
            var pre = doc.Objects.GetSelectedObjects(false, false)
                         .Where(o => o != null && !o.IsDeleted && Want(io, Kind(o))).ToList();
            // If any wanted object survives in the preselection, collection ends without
            // prompting. The user is asked only when none survive the filter.
            if (pre.Count > 0) return pre;

            var go = new Rhino.Input.Custom.GetObject();
            // The prompt names the action through DmAct.Names, indexed by the action code.
            go.SetCommandPrompt("选择要" + DmAct.Names[action] + "的标注(混了别的对象没关系, 只动标注)");
            // Curves are allowed because smart-mark arrows are closed polylines. Plain curves
            // picked along with them are dropped by Want afterwards.
            go.GeometryFilter = ObjectType.Annotation | ObjectType.TextDot | ObjectType.Curve;
            go.SubObjectSelect = false;
            // GroupSelect picks a whole group from one click, which brings in every member of a
            // smart mark.
            go.GroupSelect = true;
            // GetMultiple(1, 0) needs at least one object and sets no upper limit. Cancelling, or
            // any other result, returns null rather than an empty list, so callers must check for
            // null.
            if (go.GetMultiple(1, 0) != Rhino.Input.GetResult.Object) return null;
            // Distinct drops an object picked twice. The kind filter runs again because the
            // geometry filter lets through curves and texts of every sort.
            return go.Objects().Select(r => r.Object()).Where(o => o != null && Want(io, Kind(o))).Distinct().ToList();
        }

        /// <summary>
        /// 修改一条标注的几何并提交;提交失败时记日志。
        /// </summary>
        public static bool Edit(RhinoObject o, Func<AnnotationBase, bool> f)
        {
            // Only annotation objects qualify. For a text dot or a curve the cast gives null, and
            // Edit returns false without calling f. A lambda that returns false means nothing
            // changed, so nothing is committed, and callers can count only real edits.
            var ao = o as AnnotationObjectBase;
            var g = ao != null ? ao.AnnotationGeometry : null;
            if (g == null) return false;
            if (!f(g)) return false;
            // CommitChanges writes the edited geometry back to the document object; without it the
            // changes made by f would not reach the document.
            bool ok = ao.CommitChanges();
            if (!ok) DmLog.Write("  CommitChanges 失败: " + o.Id + " " + o.GetType().Name);
            return ok;
        }

        /// <summary>
        /// Formats with at most four decimals in the invariant culture, so 1.25 prints as 1.25 and
        /// 2.0 as 2 whatever the user's locale.
        /// </summary>
        static string Num(double v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }

        /// <summary>取最接近 raw 的常用比例(按对数距离);raw 不大于 0 时为 1。</summary>
        public static double NiceScale(double raw)
        {
            // Accepted scales in ascending order; the result is always one of these entries.
            double[] nice = { 0.5, 1, 1.25, 1.5, 2, 2.5, 3, 4, 5, 6, 8, 10, 12.5, 15, 20, 25, 30, 40, 50, 60, 80, 100, 125, 150, 200 };
            // The negated test also catches NaN, which a plain raw <= 0 check would let through.
            if (!(raw > 0)) return 1.0;
            double best = 1.0, bestDist = 1e300;
            foreach (double s in nice)
            {
                // Log distance weighs ratios evenly. For raw 3.5, the entry 3 scores about 0.154
                // and 4 scores about 0.134, so 4 wins. The strict less-than keeps the smaller
                // entry on an exact tie.
                double dist = Math.Abs(Math.Log(s / raw));
                if (dist < bestDist) { bestDist = dist; best = s; }
            }
            return best;
        }

        /// <summary>用得最多的那一档比例(一样多时取大的);没有正值时为 1。</summary>
        public static double ModeScale(List<double> v, double tol)
        {
            // Each positive value counts how many entries lie within tol of it. A larger count
            // wins, and on equal counts the larger value wins. Example: for [1, 2, 2, 4, 4], both
            // 2 and 4 get two hits, so 4 is chosen. Non-positive and NaN values are never chosen.
            double best = 1.0;
            int bestCount = 0;
            foreach (double s in v)
            {
                if (!(s > 0)) continue;
                int cnt = v.Count(t => Math.Abs(t - s) <= tol);
                if (cnt > bestCount || (cnt == bestCount && s > best)) { bestCount = cnt; best = s; }
            }
            // If no value was positive, bestCount stays 0 and the default 1 is returned.
            return bestCount > 0 ? best : 1.0;
        }

        /// <summary>取字符串里打头的第一个数字(允许带符号或小数点开头)。</summary>
        public static bool LeadingNumber(string s, out double v)
        {
            // Scans left to right for the first place a number can start: a digit, or a sign or
            // dot directly followed by a digit. For "R12.5mm" the scan starts at '1', takes "12.5"
            // and returns 12.5. Null or empty text returns false with v at 0.
            v = 0;
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                bool start = char.IsDigit(ch)
                          || ((ch == '-' || ch == '+' || ch == '.') && i + 1 < s.Length && char.IsDigit(s[i + 1]));
                if (!start) continue;
                int j = i + 1;
                while (j < s.Length && (char.IsDigit(s[j]) || s[j] == '.')) j++;
                // The run after the start takes only digits and dots. If that run does not parse,
                // scanning continues from the next character rather than giving up.
                if (double.TryParse(s.Substring(i, j - i), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return true;
            }
            return false;
        }

        /// <summary>文字被写死、且和 实测值 × 长度系数 对不上(或根本没有数字)即算手改。</summary>
        public static bool IsHandEdited(string userText, double meas, double lfac, double tol)
        {
            // Empty user text means the dimension shows its measured value. Text containing the <>
            // placeholder still embeds that value. Neither case counts as hand edited.
            if (string.IsNullOrEmpty(userText) || userText.Contains("<>")) return false;
            double n;
            // Text with no number at all, such as a pure label, counts as hand edited.
            if (!LeadingNumber(userText, out n)) return true;
            // A length factor of 0 is read as 1. Example: text "100", measured 50 and factor 2
            // give |100 - 100| = 0, so it is not edited. With factor 1 the difference is 50, which
            // counts as edited.
            return Math.Abs(n - meas * (lfac != 0 ? lfac : 1)) > tol;
        }

        // ---------- 去重用的关键点 / 关键文字 ----------
        static List<Point3d> KeyPoints(GeometryBase g)
        {
            // Returns the defining points used by the duplicate check. These are the two extension
            // points of a linear dimension, the centre and two definition points of an angle, or
            // the centre and radius point of a radial. An ordinate gives its definition point, a
            // leader all its points, and text or other annotations their plane origin. Angular,
            // radial and ordinate points are stored as 2D plane coordinates, so they are mapped to
            // world space through the plane.
            var r = new List<Point3d>();
            var ld = g as LinearDimension;
            if (ld != null)
            {
                Point3d e1, e2, a1, a2, dl, tp;
                // If Get3dPoints fails the list stays empty, and the caller then never treats this
                // dimension as a duplicate.
                if (ld.Get3dPoints(out e1, out e2, out a1, out a2, out dl, out tp)) { r.Add(e1); r.Add(e2); }
                return r;
            }
            var ad = g as AngularDimension;
            if (ad != null)
            {
                var pl = ad.Plane;
                r.Add(pl.PointAt(ad.CenterPoint.X, ad.CenterPoint.Y));
                r.Add(pl.PointAt(ad.DefPoint1.X, ad.DefPoint1.Y));
                r.Add(pl.PointAt(ad.DefPoint2.X, ad.DefPoint2.Y));
                return r;
            }
            var rd = g as RadialDimension;
            if (rd != null)
            {
                var pl = rd.Plane;
                r.Add(pl.PointAt(rd.CenterPoint.X, rd.CenterPoint.Y));
                r.Add(pl.PointAt(rd.RadiusPoint.X, rd.RadiusPoint.Y));
                return r;
            }
            var od = g as OrdinateDimension;
            if (od != null)
            {
                r.Add(od.Plane.PointAt(od.DefPoint.X, od.DefPoint.Y));
                return r;
            }
            var le = g as Leader;
            if (le != null) { r.AddRange(le.Points3D); return r; }
            var te = g as TextEntity;
            if (te != null) { r.Add(te.Plane.Origin); return r; }
            var dot = g as TextDot;
            if (dot != null) { r.Add(dot.Point); return r; }
            var ab = g as AnnotationBase;
            if (ab != null) r.Add(ab.Plane.Origin);
            return r;
        }

        /// <summary>
        /// The type name prefix keeps different annotation types with the same text from matching.
        /// Dimensions use their user-typed text, which is empty when the measured value shows. Two
        /// plain dimensions of the same type therefore share a key, and only their points decide.
        /// </summary>
        static string KeyText(GeometryBase g)
        {
            var d = g as Dimension;
            if (d != null) return g.GetType().Name + "|" + d.PlainUserText;
            var ab = g as AnnotationBase;
            if (ab != null) return g.GetType().Name + "|" + ab.PlainText;
            var dot = g as TextDot;
            if (dot != null) return "dot|" + dot.Text;
            return g.GetType().Name;
        }

        /// <summary>关键点一一重合(两点的可以反向、三点的角度两条边可以对调)。</summary>
        static bool SamePoints(List<Point3d> a, List<Point3d> b, double tol)
        {
            // Empty lists never match, so annotations without key points are never deleted as
            // duplicates. Two-point keys also match when reversed, so A-to-B equals B-to-A.
            // Three-point keys also match with the last two points swapped, as for an angle whose
            // legs were picked in the other order. Otherwise points must match pairwise within
            // tol.
            if (a.Count != b.Count || a.Count == 0) return false;
            if (a.Count == 2 && a[0].DistanceTo(b[1]) <= tol && a[1].DistanceTo(b[0]) <= tol) return true;
            if (a.Count == 3 && a[0].DistanceTo(b[0]) <= tol && a[1].DistanceTo(b[2]) <= tol && a[2].DistanceTo(b[1]) <= tol) return true;
            for (int i = 0; i < a.Count; i++)
                if (a[i].DistanceTo(b[i]) > tol) return false;
            return true;
        }

        /// <summary>按全路径或名字找图层;找不到且不是子层路径就新建一个。</summary>
        static int LayerIndex(RhinoDoc doc, string name)
        {
            // A null or blank name gives -1, which the caller reports as a bad layer name.
            name = (name ?? "").Trim();
            if (name.Length == 0) return -1;
            // Full-path lookup runs first, so "Parent::Child" resolves. A plain name falls back to
            // FindName, ignoring deleted layers.
            int li = doc.Layers.FindByFullPath(name, -1);
            if (li < 0)
            {
                var l = doc.Layers.FindName(name);
                if (l != null && !l.IsDeleted) li = l.Index;
            }
            // A missing plain name creates a new black layer. A missing name containing '::' is
            // not created, and -1 is returned.
            if (li < 0 && !name.Contains("::")) li = doc.Layers.Add(name, System.Drawing.Color.Black);
            return li;
        }

        // ===================== 等效比例 =====================
        // 图上看到的大小 = 标注自己的尺寸(相对样式) × 注释缩放(开了模型空间注释缩放时的 DimensionScale)。

        static double EffScale(RhinoDoc doc, AnnotationBase g)
        {
            // The annotation's DimensionScale is used only when model-space annotation scaling is
            // on and the scale is positive. Otherwise the annotation is drawn at its own size, so
            // 1 is returned.
            if (!doc.ModelSpaceAnnotationScalingEnabled || !(g.DimensionScale > 0)) return 1.0;
            return g.DimensionScale;
        }

        static DimensionStyle ParentStyle(RhinoDoc doc, AnnotationBase g)
        {
            // Falls back to the current style when the annotation's style id is not in the table.
            return doc.DimStyles.FindId(g.DimensionStyleId) ?? doc.DimStyles.Current;
        }

        /// <summary>等效比例 = 注释缩放 × (字高 ÷ 样式字高)。</summary>
        public static double SizeScale(RhinoDoc doc, AnnotationBase g)
        {
            // Example: style text height 2.5, annotation text height 5, and DimensionScale 10 with
            // model scaling on give 10 × 5 / 2.5 = 20. Only text height enters the ratio;
            // ScaleSizes keeps the other sizes in step with it.
            var st = ParentStyle(doc, g);
            double rel = st != null && st.TextHeight > 1e-12 ? g.TextHeight / st.TextHeight : 1.0;
            return EffScale(doc, g) * rel;
        }

        /// <summary>字高、箭头、间距等尺寸一起乘 f(写成单独设置)。</summary>
        public static bool ScaleSizes(RhinoDoc doc, AnnotationBase g, double f)
        {
            // A factor that is not positive, or is 1, returns false, so Edit commits nothing and
            // the object is not counted.
            if (!(f > 0) || Math.Abs(f - 1.0) < 1e-12) return false;
            // GetDimensionStyle gives the effective style with this annotation's overrides
            // applied. The multiplication starts from what is drawn now, so repeated calls
            // compound.
            var cur = g.GetDimensionStyle(ParentStyle(doc, g));
            if (cur == null) return false;
            // Working on a duplicate leaves the shared style in the table untouched. The scaled
            // copy is stored only as this annotation's override.
            var s = cur.Duplicate();
            s.TextHeight *= f;
            s.TextGap *= f;
            s.ArrowLength *= f;
            s.LeaderArrowLength *= f;
            s.LeaderLandingLength *= f;
            s.ExtensionLineExtension *= f;
            s.ExtensionLineOffset *= f;
            s.DimensionLineExtension *= f;
            s.BaselineSpacing *= f;
            s.CentermarkSize *= f;
            s.FixedExtensionLength *= f;
            s.MaskOffset *= f;
            g.SetOverrideDimStyle(s);
            return true;
        }

        /// <summary>智能标注的成员带用户字符串 SmartMark=1 或 SmartMarkOrtho=1。</summary>
        public static bool IsMark(RhinoObject o)
        {
            // Either user string must hold exactly "1". Any other value, or missing strings, mean
            // the object is not a smart-mark member.
            if (o == null) return false;
            var a = o.Attributes;
            return a.GetUserString("SmartMark") == "1" || a.GetUserString("SmartMarkOrtho") == "1";
        }

        /// <summary>箭头 = 封闭的三角形多段线(4 个顶点)。</summary>
        static bool IsArrow(Curve c)
        {
            // A closed triangle polyline has four vertices because the last repeats the first. Any
            // closed curve that converts to such a polyline counts.
            Polyline pl;
            return c != null && c.IsClosed && c.TryGetPolyline(out pl) && pl.Count == 4;
        }

        /// <summary>
        /// 一条智能标注:同组的文字(TextEntity)、箭头和其它成员。
        /// Ortho = 智能标注正交模式。
        /// </summary>
        public class MarkUnit
        {
            public List<RhinoObject> Members = new List<RhinoObject>();
            /// <summary>
            /// The text member of the group. If a group holds several texts, the last one seen
            /// wins; the field stays null when there is none.
            /// </summary>
            public RhinoObject Text;
            public List<RhinoObject> Arrows = new List<RhinoObject>();
            /// <summary>
            /// Taken from the first object of the group that MarkUnits meets. It decides which
            /// settings MarkBaseH reads.
            /// </summary>
            public bool Ortho;
        }

        /// <summary>
        /// 智能标注按组重建成一个整体:取成员所在的第一个组里的全部智能标注成员,
        /// 正交模式看 SmartMarkOrtho=1。
        /// </summary>
        public static List<MarkUnit> MarkUnits(RhinoDoc doc, IEnumerable<RhinoObject> objs)
        {
            // The used set puts each object in at most one unit, so passing every member of one
            // group yields a single unit. Members come only from the first group in the object's
            // group list. An ungrouped mark object becomes a unit by itself. Objects in that group
            // that are not marks are left out of the unit.
            var units = new List<MarkUnit>();
            var used = new HashSet<Guid>();
            foreach (var o in objs)
            {
                if (o == null || o.IsDeleted || !IsMark(o) || used.Contains(o.Id)) continue;
                int[] groups = o.Attributes.GetGroupList();
                IEnumerable<RhinoObject> members = new[] { o };
                if (groups != null && groups.Length > 0)
                {
                    var gm = doc.Groups.GroupMembers(groups[0]);
                    // Group members may lie outside the input list; this is what lets ExpandMarks
                    // pull in the rest of a group.
                    if (gm != null && gm.Length > 0) members = gm.Where(m => m != null && !m.IsDeleted && IsMark(m));
                }
                var u = new MarkUnit { Ortho = o.Attributes.GetUserString("SmartMarkOrtho") == "1" };
                foreach (var m in members)
                {
                    // An object already claimed by an earlier unit is skipped, so overlapping
                    // groups never count it twice.
                    if (!used.Add(m.Id)) continue;
                    u.Members.Add(m);
                    if (m.Geometry is TextEntity) u.Text = m;
                    else if (IsArrow(m.Geometry as Curve)) u.Arrows.Add(m);
                }
                if (u.Members.Count > 0) units.Add(u);
            }
            return units;
        }

        // 读不到智能标注设置时用的基础字高
        const double MARK_BASE_H = 3.5;

        /// <summary>
        /// 智能标注的基础字高(正交与否各读各的设置)。
        /// </summary>
        static double MarkBaseH(bool ortho)
        {
            // Any exception while loading the settings, or a stored height of 1e-9 or less, falls
            // back to MARK_BASE_H.
            try
            {
                double b = ortho
                    ? SmartMarkOrtho.SmartMarkOrthoSettings.Load().TextHeight
                    : SmartMark.SmartMarkSettings.Load().TextHeight;
                return b > 1e-9 ? b : MARK_BASE_H;
            }
            catch { return MARK_BASE_H; }
        }

        /// <summary>智能标注的等效比例 = 标注文字高度 ÷ 基础字高。</summary>
        public static double MarkScale(MarkUnit u)
        {
            // A unit without a text member reports scale 1. Example: text height 7 over base
            // height 3.5 gives 2.
            var te = u.Text != null ? u.Text.Geometry as TextEntity : null;
            if (te == null) return 1.0;
            return te.TextHeight / MarkBaseH(u.Ortho);
        }

        /// <summary>智能标注几何里的箭头尖(封闭平箭头的头一个顶点)。</summary>
        static List<Point3d> ArrowTips(MarkUnit u)
        {
            // The first polyline vertex of each arrow is taken as its tip. Arrows that do not
            // convert to a polyline add no tip.
            var tips = new List<Point3d>();
            foreach (var a in u.Arrows)
            {
                Polyline pl;
                var c = a.Geometry as Curve;
                if (c != null && c.TryGetPolyline(out pl) && pl.Count > 0) tips.Add(pl[0]);
            }
            return tips;
        }

        /// <summary>文字锚点在两个箭头尖连线上的垂足;不足两个箭头时就是锚点本身。</summary>
        static Point3d MarkFoot(List<Point3d> tips, Point3d c)
        {
            // The foot lies on the infinite line through the first two tips, so text beyond the
            // arrow ends still gets a perpendicular foot. Coinciding tips, or fewer than two,
            // return the anchor itself, so scaling about the foot leaves the anchor in place.
            if (tips.Count >= 2 && tips[0].DistanceTo(tips[1]) > 1e-9)
                return new Line(tips[0], tips[1]).ClosestPoint(c, false);
            return c;
        }

        /// <summary>智能标注一条缩放 f 倍;什么都没改时返回 false。箭头尖留原地,文字相对垂足缩放。</summary>
        public static bool ScaleMark(RhinoDoc doc, MarkUnit u, double f)
        {
            // Each arrow is scaled about its own tip, so the tips stay on the measured points
            // while the heads grow or shrink. The text anchor moves along the line from its foot.
            // With the foot at 0, the anchor at 4 and f 2, the anchor ends at 8 and the text
            // height doubles.
            if (!(f > 0) || Math.Abs(f - 1.0) < 1e-12) return false;
            var tips = ArrowTips(u);
            bool ok = false;
            for (int i = 0; i < u.Arrows.Count && i < tips.Count; i++)
                if (doc.Objects.Transform(u.Arrows[i].Id, Transform.Scale(tips[i], f), true) != Guid.Empty) ok = true;
            if (u.Text != null)
                ok |= Edit(u.Text, g =>
                {
                    var pl = g.Plane;
                    var ff = MarkFoot(tips, pl.Origin);
                    pl.Origin = ff + (pl.Origin - ff) * f;
                    g.Plane = pl;
                    g.TextHeight *= f;
                    return true;
                });
            return ok;
        }

        /// <summary>智能标注一条字高统一改成 h:文字边缘到箭头连线的距离不变,锚点随半个字高挪动。</summary>
        static bool SetMarkTextHeight(RhinoDoc doc, MarkUnit u, double h)
        {
            // Keeps the gap between the text edge and the arrow line. With the anchor 5 from the
            // foot and old height 4, the edge sits 5 - 2 = 3 away. For new height 6 the anchor
            // moves to 3 + 3 = 6 from the foot.
            if (u.Text == null) return false;
            var tips = ArrowTips(u);
            return Edit(u.Text, g =>
            {
                var pl = g.Plane;
                var c = MarkFoot(tips, pl.Origin);
                var dir = pl.Origin - c;
                double d = dir.Length;
                // When the anchor lies on the arrow line, or there are not two tips, the direction
                // is zero and only the height changes.
                if (d > 1e-9 && dir.Unitize())
                {
                    double ha = g.TextHeight / 2.0;
                    double nd = d - ha;           // 文字边缘到箭头连线的现有距离
                    pl.Origin = c + dir * (h / 2.0 + nd);
                    g.Plane = pl;
                }
                g.TextHeight = h;
                return true;
            });
        }

        /// <summary>
        /// Kinds 1 to 3 have AnnotationBase geometry and are edited directly. Smart-mark members
        /// are kind 5 and go through MarkUnits instead.
        /// </summary>
        static bool IsNative(RhinoObject o)
        {
            int k = Kind(o);
            return k >= 1 && k <= 3;   // 注释点是屏幕固定大小,不缩放
        }

        /// <summary>等效比例一律设为 <paramref name="k"/>(字高一起按相对值缩放);返回成功条数。</summary>
        public static int ScaleTo(RhinoDoc doc, IEnumerable<RhinoObject> objs, double k)
        {
            // Each native annotation gets k divided by its current effective scale, so it lands on
            // k whatever its start: current 20 and target 50 give 2.5. One already at k gets
            // factor 1, which ScaleSizes refuses, so it is not counted. Smart marks use the same
            // ratio with MarkScale and skip units at 0 or already within a relative 1e-9 of k.
            var list = objs.ToList();
            int n = 0;
            foreach (var o in list.Where(IsNative))
                if (Edit(o, g => ScaleSizes(doc, g, k / Math.Max(1e-12, SizeScale(doc, g))))) n++;
            foreach (var u in MarkUnits(doc, list))
            {
                double eff = MarkScale(u);
                if (eff > 1e-12 && Math.Abs(eff - k) > 1e-9 * Math.Max(1.0, k) && ScaleMark(doc, u, k / eff)) n++;
            }
            return n;
        }

        /// <summary>整体放大 f 倍(各条本来的大小 × f);返回成功条数。</summary>
        public static int ScaleBy(RhinoDoc doc, IEnumerable<RhinoObject> objs, double f)
        {
            // Every item gets the same factor on top of its own size, so different scales stay
            // different. The count relies on ScaleSizes and ScaleMark returning false for a factor
            // of 1.
            var list = objs.ToList();
            int n = 0;
            foreach (var o in list.Where(IsNative))
                if (Edit(o, g => ScaleSizes(doc, g, f))) n++;
            foreach (var u in MarkUnits(doc, list))
                if (ScaleMark(doc, u, f)) n++;
            return n;
        }

        /// <summary>这些标注当前的比例。</summary>
        public static List<double> CurrentScales(RhinoDoc doc, IEnumerable<RhinoObject> objs)
        {
            var list = objs.ToList();
            // The cast holds because IsNative admits only kinds 1 to 3, all annotation geometry.
            // Each smart-mark unit adds one entry.
            var r = list.Where(IsNative).Select(x => SizeScale(doc, (AnnotationBase)x.Geometry)).ToList();
            r.AddRange(MarkUnits(doc, list).Select(MarkScale));
            return r;
        }

        /// <summary>标注条数(智能标注按组算一条)。</summary>
        public static int CountItems(RhinoDoc doc, IEnumerable<RhinoObject> objs)
        {
            // Kinds 1 to 4 count one per object. Kind 5 objects are counted through MarkUnits, one
            // per group.
            var list = objs.ToList();
            return list.Count(o => { int k = Kind(o); return k >= 1 && k <= 4; })
                 + MarkUnits(doc, list).Count;
        }

        /// <summary>选中的东西里混着智能标注的成员时,带上它们那一组的其余几何。</summary>
        static List<RhinoObject> ExpandMarks(RhinoDoc doc, List<RhinoObject> objs)
        {
            // The set is seeded with the input ids so no original object is added twice. Input
            // order is kept, and extra group members follow.
            var seen = new HashSet<Guid>(objs.Select(o => o.Id));
            var r = new List<RhinoObject>(objs);
            foreach (var u in MarkUnits(doc, objs))
                foreach (var m in u.Members)
                    if (seen.Add(m.Id)) r.Add(m);
            return r;
        }

        /// <summary>
        /// Builds the per-type breakdown used in messages, smart marks first. Types with zero count
        /// are left out, and empty input yields an empty string.
        /// </summary>
        static string KindText(RhinoDoc doc, List<RhinoObject> objs)
        {
            int nd = objs.Count(o => Kind(o) == 1);
            int nl = objs.Count(o => Kind(o) == 2);
            int nt = objs.Count(o => Kind(o) == 3);
            int nx = objs.Count(o => Kind(o) == 4);
            int nm = MarkUnits(doc, objs).Count;
            var ps = new List<string>();
            if (nm > 0) ps.Add("智能标注 " + nm);
            if (nd > 0) ps.Add("尺寸标注 " + nd);
            if (nl > 0) ps.Add("引线 " + nl);
            if (nt > 0) ps.Add("文字 " + nt);
            if (nx > 0) ps.Add("注释点 " + nx);
            return string.Join("，", ps);
        }

        // ===================== 执行 =====================
        public static DmResult Execute(RhinoDoc doc, int action, DimManNative.DimManIO io, List<RhinoObject> objs0)
        {
            var r = new DmResult();
            var objs = ExpandMarks(doc, objs0);                    // 顺带带上智能标注成员的同组来
            var native = objs.Where(IsNative).ToList();
            var marks = MarkUnits(doc, objs);
            int n = native.Count + objs.Count(o => Kind(o) == 4) + marks.Count;
            string what = io.scope == 1 ? "选中的" : "全部";
            // With nothing collected, action 22 reports no hidden annotations as a normal result;
            // for every other action this is an error.
            if (objs.Count == 0)
            {
                r.Message = action == DmAct.ShowHidden ? "没有隐藏的标注。" : what + "标注里没有勾选类型的标注。";
                r.Error = action != DmAct.ShowHidden;
                return r;
            }

            // The document tolerance is bounded below by 1e-6, so duplicate matching still works
            // when the tolerance is zero.
            double tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-6);
            // 只看或只选中的动作(统计、检查手改、选中)不建撤销记录
            uint undo = (action == DmAct.Stat || action == DmAct.Check || action == DmAct.Select) ? 0
                      : doc.BeginUndoRecord("标注管理 · " + DmAct.Names[action]);
            try
            {
                switch (action)
                {
                    case DmAct.Stat:     // 统计
                    {
                        // Scales are rounded to three decimals before grouping, so 2.0004 and 2
                        // share a bucket. The six most common buckets are listed as value×count.
                        var scales = native.Select(o => Math.Round(SizeScale(doc, (AnnotationBase)o.Geometry), 3))
                                           .Concat(marks.Select(u => Math.Round(MarkScale(u), 3)))
                                           .GroupBy(x => x).OrderByDescending(x => x.Count()).Take(6)
                                           .Select(x => Num(x.Key) + "×" + x.Count()).ToList();
                        var ds = objs.Where(o => Kind(o) == 1)
                                     .Select(o => (Dimension)o.Geometry).ToList();
                        // Dimensions are broken down by SubKind into linear, aligned, angular and
                        // so on, with a count for each.
                        var subs = ds.GroupBy(d => SubKind(d)).Select(x => x.Key + " " + x.Count()).ToList();
                        // Angular dimensions are left out of the hand-edit count. A fixed
                        // tolerance of 0.01 is used here, unlike the resolution-based tolerance of
                        // action 17.
                        int nEdited = ds.Count(d => !(d is AngularDimension)
                                                 && IsHandEdited(d.PlainUserText, d.NumericValue, d.LengthFactor, 0.01));
                        r.Message = string.Format("{0}标注 {1} 条：{2}{3}。{4}{5}",
                            what, n, KindText(doc, objs),
                            subs.Count > 0 ? "(" + string.Join("、", subs) + ")" : "",
                            scales.Count > 0 ? "比例：" + string.Join("，", scales) + "。" : "",
                            nEdited > 0 ? " ★其中 " + nEdited + " 条尺寸标注的文字是手改的、和实测对不上(点「检查手改标注」看是哪几条)。" : "");
                        break;
                    }
                    case DmAct.Delete:     // 删除
                    {
                        // The breakdown is built before deleting, while the objects are still
                        // intact.
                        int d = 0; string kt = KindText(doc, objs);
                        foreach (var o in objs)
                            if (doc.Objects.Delete(o.Id, true)) d++;
                        // A zero delete count, for example when every object sits on a locked
                        // layer, is reported as an error.
                        r.Message = d > 0 ? string.Format("删除了{0}标注 {1} 条({2})。", what, n, kt)
                                          : "一个都没删掉(可能在锁定的图层上)。";
                        r.Error = d == 0;
                        break;
                    }
                    case DmAct.Dedupe:     // 去重
                    {
                        // The first annotation with a given key text and point set is kept in list
                        // order, and later matches are deleted. Only native annotations take part,
                        // so dots and smart marks are never removed here.
                        var keys = new List<Tuple<string, List<Point3d>>>();
                        int d = 0;
                        foreach (var o in native)
                        {
                            string key = KeyText(o.Geometry);
                            List<Point3d> kp = KeyPoints(o.Geometry);
                            // Example: two plain linear dimensions, one from A to B and one from B
                            // to A within tolerance, match by reversed points, and the second is
                            // deleted. An object with no key points is kept and recorded without
                            // being matched.
                            if (kp.Count > 0 && keys.Any(k => k.Item1 == key && SamePoints(k.Item2, kp, tol)))
                            { if (doc.Objects.Delete(o.Id, true)) d++; }
                            else keys.Add(Tuple.Create(key, kp));
                        }
                        r.Message = d > 0 ? string.Format("删了 {0} 条重复标注(同一段标了两遍的只留一条)。", d)
                                          : "没有重复的标注。";
                        break;
                    }
                    case DmAct.ScaleSet:     // 比例设为指定值
                    case DmAct.ScaleAuto:     // 按图幅定比例
                    {
                        // Action 4 takes the target straight from io.scale; action 6 replaces it
                        // with an estimate.
                        double k = io.scale; string pre = "";
                        if (action == DmAct.ScaleAuto)
                        {
                            // 按图幅估比例:整个标注的包围盒对角线 ÷ (150 × 当前样式字高),再取最近的常用比例
                            var bb = BoundingBox.Empty;
                            foreach (var o in objs) bb.Union(o.Geometry.GetBoundingBox(true));
                            double diag = bb.IsValid ? bb.Diagonal.Length : 0;
                            if (diag <= 1e-6)
                            { r.Message = "这些标注挤在一个点上，算不出图幅。"; r.Error = true; return r; }
                            var sty = doc.DimStyles.Current;
                            // Falls back to a text height of 2.5 when there is no current style or
                            // its height is not positive.
                            double th = sty != null && sty.TextHeight > 0 ? sty.TextHeight : 2.5;
                            // Example: diagonal 9000 and text height 2.5 give 9000 / 375 = 24,
                            // which NiceScale turns into 25.
                            k = NiceScale(diag / (150.0 * th));
                            pre = string.Format("按图幅(对角线 {0:0})算出比例 {1}，", diag, Num(k));
                        }
                        if (!(k > 0))
                        { r.Message = "比例要大于 0。"; r.Error = true; return r; }
                        int done = ScaleTo(doc, objs, k);
                        // Items ScaleTo did not count, because they were already at k or did not
                        // change, are reported as already at that scale.
                        int n2 = native.Count + marks.Count - done;
                        r.Message = string.Format("{0}{1}标注 {2} 条的比例改成了 {3}(字高、箭头、间距一起变){4}。",
                            pre, what, done, Num(k), n2 > 0 ? "，另 " + n2 + " 条本来就是这个比例" : "");
                        // Text dots have no scale and are left alone by ScaleTo; the note tells
                        // the user they were skipped.
                        if (objs.Any(o => Kind(o) == 4)) r.Message += "(注释点是屏幕上的固定大小，没有比例，跳过)";
                        break;
                    }
                    case DmAct.ScaleMul:     // 按倍数缩放
                    {
                        double f = io.factor;
                        // The message for a non-positive factor is given here, before any change
                        // is made.
                        if (!(f > 0))
                        { r.Message = "倍数要大于 0。"; r.Error = true; return r; }
                        int done = ScaleBy(doc, objs, f);
                        r.Message = string.Format("{0}标注 {1} 条在各自的大小上乘了 {2}(字高、箭头、间距一起变)。", what, done, Num(f));
                        break;
                    }
                    case DmAct.ScaleNorm:     // 比例归一
                    {
                        // Values are rounded to six decimals so tiny floating differences do not
                        // split the mode.
                        var cur = native.Select(o => Math.Round(SizeScale(doc, (AnnotationBase)o.Geometry), 6))
                                        .Concat(marks.Select(u => Math.Round(MarkScale(u), 6))).ToList();
                        if (cur.Count == 0)
                        { r.Message = "没有能调比例的标注。"; r.Error = true; return r; }
                        double k = ModeScale(cur, 1e-6);          // 用得最多的那一档
                        int done = 0, lfFix = 0;
                        // Smart marks are rescaled first. Each native annotation then gets both
                        // the size correction and any length factor reset in one commit.
                        foreach (var u in marks)
                        {
                            double m = MarkScale(u);
                            if (m > 1e-12 && Math.Abs(m - k) > 1e-6 * Math.Max(1.0, k) && ScaleMark(doc, u, k / m)) done++;
                        }
                        foreach (var o in native)
                        {
                            bool fixedLf = false;
                            if (Edit(o, g => {
                                bool c = false;
                                double e = SizeScale(doc, g);
                                // The annotation is rescaled only when it is off from k by more
                                // than a relative 1e-6. Items already at the mode are touched only
                                // if their length factor needs resetting.
                                if (Math.Abs(e - k) > 1e-6 * Math.Max(1.0, k)) c |= ScaleSizes(doc, g, k / e);
                                // 残留的长度系数会让文字数值和实测对不上 —— 顺手归 1
                                var d = g as Dimension;
                                // fixedLf is set inside the lambda but counted only when Edit
                                // returns true, so it reflects committed resets.
                                if (d != null && Math.Abs(d.LengthFactor - 1.0) > 1e-9) { d.LengthFactor = 1.0; c = true; fixedLf = true; }
                                return c;
                            }))
                            {
                                done++;
                                if (fixedLf) lfFix++;
                            }
                        }
                        r.Message = string.Format("比例归一到 {0}(用得最多的那一档)：改了 {1} 条{2}。",
                            Num(k), done, lfFix > 0 ? "，其中 " + lfFix + " 条的长度系数归了 1" : "");
                        break;
                    }
                    case DmAct.TextH:     // 统一字高
                    {
                        double h = io.textH;
                        if (!(h > 0))
                        { r.Message = "字高要大于 0。"; r.Error = true; return r; }
                        int done = 0;
                        foreach (var o in native)
                            if (Edit(o, g => { g.TextHeight = h / EffScale(doc, g); return true; })) done++;
                        foreach (var u in marks)
                            if (SetMarkTextHeight(doc, u, h)) done++;
                        r.Message = string.Format("{0}标注 {1} 条的字高统一成 {2}(图上看到的高度)。", what, done, Num(h));
                        break;
                    }
                    case DmAct.Decimals:     // 小数位数
                    {
                        // Clamped to 0..6, so 9 becomes 6 and -1 becomes 0.
                        int dec = Math.Max(0, Math.Min(6, io.decimals));
                        int done = 0;
                        foreach (var o in native)
                            if (Edit(o, g =>
                            {
                                var d = g as Dimension;
                                if (d == null) return false;
                                var da = g as AngularDimension;
                                // Angular dimensions take the angle resolution and all others the
                                // length resolution. Leaders and texts return false and are not
                                // counted.
                                if (da != null) da.AngleResolution = dec; else d.LengthResolution = dec;
                                return true;
                            })) done++;
                        r.Message = done > 0 ? string.Format("{0} 条尺寸标注改成显示 {1} 位小数。", done, dec)
                                             : "范围里没有尺寸标注。";
                        break;
                    }
                    case DmAct.Affix:    // 自定义前后缀
                    case DmAct.AddT:    // 后缀 T
                    case DmAct.AddTT:    // 后缀 TT
                    case DmAct.AddPhi:    // 前缀 Φ
                    case DmAct.AddParen:    // 加括号
                    case DmAct.ClearAffix:    // 去掉前后缀
                    {
                        // Action 15 leaves both strings empty and clears instead of adding.
                        string pre = "", suf = "";
                        switch (action)
                        {
                            case DmAct.Affix: pre = io.prefix ?? ""; suf = io.suffix ?? ""; break;
                            case DmAct.AddT: suf = "T"; break;
                            case DmAct.AddTT: suf = "TT"; break;
                            case DmAct.AddPhi: pre = "Φ"; break;
                            case DmAct.AddParen: pre = "("; suf = ")"; break;
                        }
                        // Only the custom action can end up with nothing to add; the fixed actions
                        // always set at least one string.
                        if (action == DmAct.Affix && pre.Length == 0 && suf.Length == 0)
                        { r.Message = "前缀和后缀都是空的。"; r.Error = true; return r; }
                        int done = 0;
                        foreach (var o in native)
                            if (Edit(o, g =>
                            {
                                var d = g as Dimension;
                                if (d == null) return false;
                                string p = d.Prefix ?? "", s = d.Suffix ?? "";
                                string np, ns;
                                if (action == DmAct.ClearAffix) { np = ""; ns = ""; }
                                else
                                {
                                    // Adding is idempotent: a prefix already at the start or a
                                    // suffix already at the end is left alone. With the TT action,
                                    // an existing suffix "T" becomes "TT" rather than "TTT".
                                    np = pre.Length == 0 || p.StartsWith(pre, StringComparison.Ordinal) ? p : pre + p;
                                    if (suf.Length == 0 || s.EndsWith(suf, StringComparison.Ordinal)) ns = s;
                                    else if (suf == "TT" && s.EndsWith("T", StringComparison.Ordinal)) ns = s + "T";   // 已经有 T 就别再加一个
                                    else ns = s + suf;
                                }
                                // Unchanged text returns false, so Edit skips the commit and done
                                // counts only real changes.
                                if (np == p && ns == s) return false;
                                d.Prefix = np; d.Suffix = ns;
                                return true;
                            })) done++;
                        // 智能标注的文字是 TextEntity,前后缀直接拼在文字里,另行处理
                        foreach (var u in marks)
                            if (u.Text != null && Edit(u.Text, g =>
                            {
                                string t = g.PlainText ?? "";
                                string nt = t;
                                if (action == DmAct.ClearAffix)
                                {
                                    // Removal strips Φ and then ( from the front. At the end it
                                    // strips only the first match among ), TT and T. So "(12)"
                                    // becomes "12" and "Φ8TT" becomes "8". Custom strings added by
                                    // action 10 are not recognised here.
                                    foreach (var pp in new[] { "Φ", "(" })
                                        if (nt.StartsWith(pp, StringComparison.Ordinal)) nt = nt.Substring(pp.Length);
                                    foreach (var ps in new[] { ")", "TT", "T" })
                                        if (nt.EndsWith(ps, StringComparison.Ordinal)) { nt = nt.Substring(0, nt.Length - ps.Length); break; }
                                }
                                else
                                {
                                    if (pre.Length > 0 && !nt.StartsWith(pre, StringComparison.Ordinal)) nt = pre + nt;
                                    if (suf.Length > 0 && !nt.EndsWith(suf, StringComparison.Ordinal))
                                        nt = suf == "TT" && nt.EndsWith("T", StringComparison.Ordinal) ? nt + "T" : nt + suf;   // 已经有 T 就别再加一个
                                }
                                if (nt == t) return false;
                                g.PlainText = nt;
                                return true;
                            })) done++;
                        // The total counts dimensions and smart-mark units, the items this action
                        // can change.
                        int nTotal = native.Count(o => Kind(o) == 1) + marks.Count;
                        r.Message = nTotal > 0
                            ? string.Format("{0} 条尺寸标注{1}{2}。", done,
                                action == DmAct.ClearAffix ? "去掉了前后缀" : "加上了 " + pre + "数字" + suf,
                                done < nTotal ? "(另 " + (nTotal - done) + " 条本来就是这样，没动)" : "")
                            : "前后缀只对尺寸标注(和智能标注)有效，范围里没有。";
                        break;
                    }
                    case DmAct.Restore:    // 还原实测值
                    {
                        int done = 0;
                        foreach (var o in native)
                            if (Edit(o, g =>
                            {
                                var d = g as Dimension;
                                if (d == null) return false;
                                bool c = false;
                                // User text that is empty or exactly <> already shows the measured
                                // value. Otherwise clearing RichText drops the typed text. Prefix
                                // and suffix are separate properties and stay.
                                if (!string.IsNullOrEmpty(d.PlainUserText) && d.PlainUserText != "<>")
                                { d.RichText = ""; c = true; }
                                if (Math.Abs(d.LengthFactor - 1.0) > 1e-9) { d.LengthFactor = 1.0; c = true; }
                                return c;
                            })) done++;
                        r.Message = done > 0 ? string.Format("{0} 条尺寸标注还原成实测值(去掉手改文字、长度系数归 1；前后缀保留)。", done)
                                             : "范围里的尺寸标注本来就是实测值。";
                        break;
                    }
                    case DmAct.Check:    // 检查手改标注
                    {
                        // 文字被写死、和「数值 × 长度系数」对不上的尺寸标注:选中并列到命令行,
                        // 改回实测值点「还原实测值」(清手改文字、系数归 1)即可。
                        var edited = new List<RhinoObject>();
                        var report = new List<string>();
                        foreach (var o in native)
                        {
                            var d = o.Geometry as Dimension;
                            if (d == null || (d is AngularDimension)) continue;     // 角度标注不查
                            // The tolerance follows display precision. With LengthResolution 2,
                            // half a unit in the last place is 0.005, so the 0.01 floor applies;
                            // with 0 decimals it is 0.5.
                            double eps = Math.Max(0.01, 0.5 * Math.Pow(10.0, -d.LengthResolution));   // 显示舍入误差容忍
                            if (!IsHandEdited(d.PlainUserText, d.NumericValue, d.LengthFactor, eps)) continue;
                            edited.Add(o);
                            // Only the first twelve cases are listed on the command line and the
                            // rest are summarised by count. Each line shows the first eight
                            // characters of the object id.
                            if (report.Count < 12)
                                report.Add(string.Format("  写的是 \"{0}\"，实测 {1}  ({2})",
                                    d.PlainUserText, Num(d.NumericValue * (d.LengthFactor != 0 ? d.LengthFactor : 1)),
                                    o.Id.ToString().Substring(0, 8)));
                        }
                        int nDim = native.Count(o => o.Geometry is Dimension && !(o.Geometry is AngularDimension));
                        if (edited.Count == 0)
                        { r.Message = string.Format("查了 {0} 条尺寸标注，没有手改过的。", nDim); break; }
                        RhinoApp.WriteLine("标注管理：以下标注的文字被写死了，与实测对不上：");
                        foreach (var line in report) RhinoApp.WriteLine(line);
                        if (edited.Count > report.Count)
                            RhinoApp.WriteLine("  …… 另有 " + (edited.Count - report.Count) + " 条");
                        // Leaves exactly the flagged dimensions selected.
                        doc.Objects.UnselectAll();
                        doc.Objects.Select(edited.Select(o => o.Id));
                        r.Message = string.Format("查了 {0} 条，发现 {1} 条手改过、和实测对不上的(已选中，详情见命令行；要改回实测值点「还原实测值」)。",
                            nDim, edited.Count);
                        r.Error = true;                 // 染红:这是检查结果,不是「全都正常」
                        break;
                    }
                    case DmAct.ToLayer:    // 移到图层
                    {
                        // May create a new layer, which then falls inside this action's undo
                        // record.
                        int li = LayerIndex(doc, io.layer);
                        if (li < 0)
                        { r.Message = "图层名不对。"; r.Error = true; return r; }
                        int done = 0;
                        foreach (var o in objs)
                            if (o.Attributes.LayerIndex != li)
                            {
                                var a = o.Attributes.Duplicate();
                                a.LayerIndex = li;
                                if (doc.Objects.ModifyAttributes(o, a, true)) done++;
                            }
                        r.Message = string.Format("{0}标注 {1} 条移到了图层「{2}」。", what, done, doc.Layers[li].FullPath);
                        break;
                    }
                    case DmAct.ApplyStyle:    // 改用样式
                    {
                        // Looks the style up by exact name; a null name is looked up as an empty
                        // string.
                        var st = doc.DimStyles.FindName(io.style ?? "");
                        if (st == null)
                        { r.Message = "找不到标注样式「" + io.style + "」。"; r.Error = true; return r; }
                        int done = 0;
                        foreach (var o in native)
                            if (Edit(o, g => { g.DimensionStyleId = st.Id; g.ClearPropertyOverrides(); return true; })) done++;
                        r.Message = string.Format("{0}标注 {1} 条改用样式「{2}」，单独设置已清掉。", what, done, st.Name);
                        break;
                    }
                    // Selecting opens no undo record, since it changes no geometry or attributes.
                    case DmAct.Select:    // 选中
                        doc.Objects.UnselectAll();
                        doc.Objects.Select(objs.Select(o => o.Id));
                        r.Message = string.Format("选中了{0}标注 {1} 条({2})。", what, n, KindText(doc, objs));
                        break;
                    case DmAct.Hide:    // 隐藏
                    {
                        int done = 0;
                        // Hidden objects come back only through action 22, whose collection
                        // enumerates hidden objects.
                        foreach (var o in objs)
                            if (doc.Objects.Hide(o.Id, true)) done++;
                        r.Message = string.Format("隐藏了{0}标注 {1} 条(点「显示隐藏的标注」能显示回来)。", what, n);
                        break;
                    }
                    case DmAct.ShowHidden:    // 显示隐藏的标注
                    {
                        int done = 0;
                        // Shows the hidden annotations that Collect gathered for action 22.
                        foreach (var o in objs)
                            if (doc.Objects.Show(o.Id, true)) done++;
                        r.Message = string.Format("显示了 {0} 条隐藏的标注。", n);
                        break;
                    }
                    default:
                        // Unknown action codes are reported as an error; the undo record opened
                        // for them is still closed in finally.
                        r.Message = "不认识的动作 " + action; r.Error = true; return r;
                }
            }
            finally
            { if (undo > 0) doc.EndUndoRecord(undo); }

            return r;
        }

        // ---------- 标注的口语分类 ----------
        static string SubKind(Dimension d)
        {
            // Linear dimensions split on the Aligned flag and radial ones on whether their
            // annotation type is Diameter. Any type not listed falls into the last bucket.
            if (d is LinearDimension) return ((LinearDimension)d).Aligned ? "对齐" : "线性";
            if (d is AngularDimension) return "角度";
            if (d is RadialDimension) return ((RadialDimension)d).AnnotationType == AnnotationType.Diameter ? "直径" : "半径";
            if (d is OrdinateDimension) return "坐标";
            if (d is Centermark) return "中心标记";
            return "其它";
        }

        // ---------- 列表 ----------
        public static List<string> LayerNames(RhinoDoc doc)
        {
            // Full paths of live, non-reference layers in table order, so each entry resolves
            // through LayerIndex's full-path lookup.
            var r = new List<string>();
            foreach (var l in doc.Layers)
                if (l != null && !l.IsDeleted && !l.IsReference) r.Add(l.FullPath);
            return r;
        }
        public static List<string> StyleNames(RhinoDoc doc)
        {
            // The current style comes first, then the rest in table order. The Contains check
            // keeps the current style from appearing twice, and deleted or reference styles are
            // left out.
            var r = new List<string>();
            var cur = doc.DimStyles.Current;
            if (cur != null) r.Add(cur.Name);
            foreach (var s in doc.DimStyles)
                if (s != null && !s.IsDeleted && !s.IsReference && !r.Contains(s.Name)) r.Add(s.Name);
            return r;
        }
    }
}
