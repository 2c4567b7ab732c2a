/*
 * Numbers a batch of picked parts. MarkSession keeps a static list of targets, and Handle
 * dispatches panel actions that select parts, move or rotate labels, or confirm. After every
 * action except confirm, Refresh re-sorts the list if the sort mode changed, re-places default
 * labels if alignment changed, assigns numbers and texts, and hands a copy of the list to
 * MarkConduit for red preview text. Confirm bakes each label as text on the mark layer, groups it
 * with its part, optionally recolours parts, then clears the session. Panel settings come only
 * through the SheetMarkIO passed to Handle, so Handle must run before the helpers that read _io.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.SheetMetalUnfold
{
    // ============================================================
    //  批量打标
    //  给一批零件各贴一个编号，面板里改参数在视图里实时预览，确认后写进文档。
    // ============================================================
    public static class MarkSession
    {
        /// <summary>
        /// Targets in numbering order; their position in this list is the order numbers are handed
        /// out.
        /// </summary>
        private static readonly List<MarkTarget> _targets = new List<MarkTarget>();
        private static MarkConduit _conduit;
        /// <summary>
        /// Set to -1 after a new selection so the next Refresh treats both modes as changed and
        /// sorts and places afresh.
        /// </summary>
        private static int _lastSort = -1, _lastAlign = -1;
        /// <summary>
        /// Panel settings from the latest Handle call; every helper below reads them.
        /// </summary>
        private static SheetNative.SheetMarkIO _io;
        /// <summary>
        /// Colours for parts when colouring is on; the index is the absolute part number modulo 12,
        /// so numbers 1 and 13 share a colour.
        /// </summary>
        private static readonly Color[] Palette = new Color[]
        {
            Color.FromArgb(230, 25, 75), Color.FromArgb(60, 180, 75), Color.FromArgb(0, 130, 200),
            Color.FromArgb(245, 130, 48), Color.FromArgb(145, 30, 180), Color.FromArgb(70, 240, 240),
            Color.FromArgb(240, 50, 230), Color.FromArgb(210, 245, 60), Color.FromArgb(0, 128, 128),
            Color.FromArgb(170, 110, 40), Color.FromArgb(128, 0, 0), Color.FromArgb(0, 0, 128)
        };
        public static string MarkLayerName = "打标图层";

        /// <summary>
        /// Disabling and dropping the conduit removes the preview on the redraw; a later Refresh
        /// creates a new one.
        /// </summary>
        public static void Clear()
        {
            _targets.Clear();
            _lastSort = _lastAlign = -1;
            if (_conduit != null) { _conduit.Enabled = false; _conduit = null; }
            var doc = RhinoDoc.ActiveDoc;
            if (doc != null) doc.Views.Redraw();
        }

        /// <summary>
        /// Action 1 selects, 2 moves all labels, 3 moves one, 4 rotates one, 5 bakes. Confirm
        /// returns at once because it clears the session itself; every other code, unknown ones
        /// included, ends in Refresh.
        /// </summary>
        public static void Handle(int action, SheetNative.SheetMarkIO io)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            _io = io;
            switch (action)
            {
                case SheetNative.MarkSelect: Select(doc); break;
                case SheetNative.MarkMoveAll: MoveAll(doc); break;
                case SheetNative.MarkMoveOne: MoveOne(doc); break;
                case SheetNative.MarkRotateOne: RotateOne(doc); break;
                case SheetNative.MarkConfirm: Confirm(doc); return;
            }
            Refresh(doc);
        }

        /// <summary>
        /// Alignment mode 0 and any unlisted value centre the text; the same mode numbers pick the
        /// corner in PlaceDefault.
        /// </summary>
        private static TextJustification Just()
        {
            switch (_io.alignMode)
            {
                case 1: return TextJustification.BottomLeft;
                case 2: return TextJustification.TopLeft;
                case 3: return TextJustification.BottomRight;
                case 4: return TextJustification.TopRight;
                default: return TextJustification.MiddleCenter;
            }
        }

        /// <summary>
        /// Turns a copy of the base plane about its own normal by the global angle plus the label's
        /// extra angle, so 30 and 15 give 45 degrees; Base itself is unchanged because Plane is a
        /// struct.
        /// </summary>
        public static Plane FinalPlane(MarkTarget t, double rotationDeg)
        {
            Plane p = t.Base;
            p.Rotate(RhinoMath.ToRadians(rotationDeg + t.ExtraAngle), p.ZAxis, p.Origin);
            return p;
        }

        // ---------------- 选零件 ----------------
        private static void Select(RhinoDoc doc)
        {
            // In pick-order mode the selection order and click points later set both numbering
            // order and label position.
            var go = new GetObject();
            go.SetCommandPrompt(_io.sortMode == 5
                ? "按编号顺序逐个点选零件(点在哪字就放哪)，回车结束" : "选择需要编号的零件");
            go.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Extrusion;
            go.SubObjectSelect = false;
            // A cancel or anything other than objects leaves the previous targets untouched.
            if (go.GetMultiple(1, 0) != Rhino.Input.GetResult.Object) return;

            _targets.Clear();
            var view = doc.Views.ActiveView;
            RhinoViewport vp = view == null ? null : view.ActiveViewport;
            foreach (var objRef in go.Objects())
            {
                // Objects without a valid Brep are skipped, so there can be fewer targets than
                // selected objects.
                Brep b = SheetUtil.CoerceBrep(objRef);
                if (b == null || !b.IsValid) continue;
                var t = new MarkTarget { Id = objRef.ObjectId, Brep = b };
                BoundingBox bb = b.GetBoundingBox(true);
                t.Center = bb.Center;
                t.Pick = objRef.SelectionPoint();

                // 指纹：面数|面积|周长，用来认出相同的零件
                double area = 0, perim = 0;
                AreaMassProperties amp = AreaMassProperties.Compute(b);
                if (amp != null) area = amp.Area;
                foreach (BrepEdge e in b.Edges) perim += e.GetLength();
                // Invariant culture keeps the decimal separator fixed; a part with 6 faces, area
                // 1200 and edge total 280 gives 6|1200.0|280.0, and parts equal to one decimal
                // match.
                t.Sig = string.Format(CultureInfo.InvariantCulture, "{0}|{1:F1}|{2:F1}", b.Faces.Count, area, perim);
                _targets.Add(t);
            }
            doc.Objects.UnselectAll();

            // 沿引导曲线走向编号：曲线上取参数，参数小的排前
            if (_io.sortMode == 3 && _targets.Count > 1)
            {
                var gc = new GetObject();
                gc.SetCommandPrompt("选择引导曲线(沿它的走向编号)");
                gc.GeometryFilter = ObjectType.Curve;
                gc.EnablePreSelect(false, true);
                if (gc.Get() == Rhino.Input.GetResult.Object && gc.Object(0).Curve() != null)
                {
                    Curve guide = gc.Object(0).Curve();
                    Dictionary<MarkTarget, double> ts = new Dictionary<MarkTarget, double>();
                    foreach (var t in _targets)
                    {
                        // The closest-point parameter on the guide is the sort key; if no curve is
                        // picked the selection order stays.
                        guide.ClosestPoint(t.Center, out double gt);
                        ts[t] = gt;
                    }
                    _targets.Sort((a, b) => ts[a].CompareTo(ts[b]));
                }
                doc.Objects.UnselectAll();
            }

            // Reset so the Refresh that follows sorts and places the new targets with the current
            // modes.
            _lastSort = -1; _lastAlign = -1;
            foreach (var t in _targets) PlaceDefault(t, vp);
            // The panel count update is best-effort; any exception from it is swallowed so
            // selection still completes.
            try { SheetNative.SheetMarkPanelSetCount(_targets.Count); } catch { }
        }

        // 图面位置：顺着捡点好的地方（包括背面/侧面）；没点就换到最大的面
        private static void PlaceDefault(MarkTarget t, RhinoViewport vp)
        {
            Brep b = t.Brep;
            // Click positions are used only in pick-order mode and only when the click gave a
            // valid point.
            bool trust = _io.sortMode == 5 && t.Pick.IsValid;
            int fi = -1;
            double dd = -1;
            Point3d pt = t.Center;
            if (trust)
            {
                // The click is snapped onto the part; a negative face index falls through to the
                // largest-face search.
                pt = b.ClosestPoint(t.Pick);
                fi = SheetUtil.ClosestFace(b, pt, out _);
            }
            if (fi < 0)
            {
                // Takes the face with the largest computed area and puts the label at its
                // centroid; if no area can be computed, face 0 and the part's box centre are used.
                for (int i = 0; i < b.Faces.Count; i++)
                {
                    AreaMassProperties amp = AreaMassProperties.Compute(b.Faces[i]);
                    if (amp != null && amp.Area > dd) { dd = amp.Area; fi = i; pt = amp.Centroid; }
                }
            }
            if (fi < 0) fi = 0;
            t.Face = fi;
            t.Base = SheetUtil.LabelPlane(b, fi, pt, vp);
            // Default placement clears Custom so later alignment changes may move this label
            // again.
            t.Custom = false;

            // 四个角：把编号挪到角落
            if (trust || _io.alignMode == 0) return;
            Curve outer = b.Faces[fi].OuterLoop == null ? null : b.Faces[fi].OuterLoop.To3dCurve();
            if (outer == null) return;
            // The outer loop is measured in the label plane's own coordinates, so box X and Y run
            // along the plane axes.
            BoundingBox box = outer.GetBoundingBox(t.Base);
            double half = Math.Max(0.1, _io.size) * 0.5;
            // Origin goes half a text height inside the corner: modes 1 and 2 use the left edge, 3
            // and 4 the right, 1 and 3 the bottom, 2 and 4 the top; size 10 with box X from 0 to
            // 100 in mode 3 gives x = 95.
            double x = (_io.alignMode == 1 || _io.alignMode == 2) ? box.Min.X + half : box.Max.X - half;
            double y = (_io.alignMode == 1 || _io.alignMode == 3) ? box.Min.Y + half : box.Max.Y - half;
            Plane pl = t.Base;
            pl.Origin = t.Base.PointAt(x, y);
            t.Base = pl;
        }

        /// <summary>
        /// Reorders the list in place for modes 0 to 2 (centre X, Y or Z), 4 and 6; other modes
        /// leave it alone. The list must not be empty, since modes 4 and 6 index its first element.
        /// </summary>
        private static void Sort()
        {
            List<MarkTarget> l = _targets;
            switch (_io.sortMode)
            {
                // List.Sort is not stable, so parts with equal coordinates may come out in either
                // order.
                case 0: l.Sort((a, b) => a.Center.X.CompareTo(b.Center.X)); break;
                case 1: l.Sort((a, b) => a.Center.Y.CompareTo(b.Center.Y)); break;
                case 2: l.Sort((a, b) => a.Center.Z.CompareTo(b.Center.Z)); break;
                case 6:
                {
                    // 蛇形：从最左边的零件起，每次接最近的一个
                    List<MarkTarget> rest = l.OrderBy(t => t.Center.X).ToList();
                    List<MarkTarget> path = new List<MarkTarget>();
                    // Each step appends the closest remaining centre; centres at x = 0, 10 and 3
                    // on a line give 0, 3, 10.
                    MarkTarget cur = rest[0];
                    rest.RemoveAt(0);
                    path.Add(cur);
                    while (rest.Count > 0)
                    {
                        MarkTarget nx = rest.OrderBy(t => t.Center.DistanceTo(cur.Center)).First();
                        rest.Remove(nx);
                        path.Add(nx);
                        cur = nx;
                    }
                    l.Clear(); l.AddRange(path);
                    break;
                }
                case 4:
                {
                    // 阵列逐行
                    List<double> hs = l.Select(t => { BoundingBox bb = t.Brep.GetBoundingBox(true); return bb.Max.Y - bb.Min.Y; })
                        .OrderBy(v => v).ToList();
                    // Row tolerance is half the median part height along Y; heights 20, 40 and 60
                    // give a band of 20.
                    double band = Math.Max(1e-6, hs[hs.Count / 2] * 0.5);
                    List<MarkTarget> rough = l.OrderByDescending(t => t.Center.Y).ToList();
                    List<MarkTarget> line = new List<MarkTarget>();
                    List<MarkTarget> done = new List<MarkTarget>();
                    foreach (var t in rough)
                    {
                        // Parts are walked top to bottom; one more than band below the row's first
                        // part starts a new row, so Y values 100, 95 and 70 with band 20 form rows
                        // {100, 95} and {70}, each then ordered by X.
                        if (line.Count > 0 && line[0].Center.Y - t.Center.Y > band)
                        {
                            done.AddRange(line.OrderBy(q => q.Center.X)); line.Clear();
                        }
                        line.Add(t);
                    }
                    done.AddRange(line.OrderBy(q => q.Center.X));
                    l.Clear(); l.AddRange(done);
                    break;
                }
                // 模式5的顺序是点选顺序，不用动
            }
        }

        // ---------------- 刷新 ----------------
        private static void Refresh(RhinoDoc doc)
        {
            // An empty list ends the session instead of drawing an empty preview.
            if (_targets.Count == 0) { Clear(); return; }

            // 点选驱动的编号(模式5)只在进来时按点的顺序排一次，不能被这里重新排掉
            if (_io.sortMode != _lastSort && _io.sortMode != 3 && _io.sortMode != 5) Sort();
            // Entering or leaving pick-order mode also re-places labels, because that mode decides
            // whether click points are used; labels moved by hand keep their position.
            if (_io.alignMode != _lastAlign || ((_io.sortMode == 5) != (_lastSort == 5)))
            {
                var view = doc.Views.ActiveView;
                RhinoViewport vp = view == null ? null : view.ActiveViewport;
                foreach (var t in _targets) if (!t.Custom) PlaceDefault(t, vp);
            }
            _lastSort = _io.sortMode; _lastAlign = _io.alignMode;

            // Counts targets per fingerprint for the optional quantity suffix.
            Dictionary<string, int> qty = new Dictionary<string, int>();
            foreach (var t in _targets)
            {
                qty.TryGetValue(t.Sig, out int q); qty[t.Sig] = q + 1;
            }
            Dictionary<string, int> mapped = new Dictionary<string, int>();
            // With merging, the first target of each fingerprint takes the next number and later
            // matches reuse it, so fingerprints A, B, A from 1 give 1, 2, 1; without merging they
            // give 1, 2, 3.
            int next = _io.startNo;
            foreach (var t in _targets)
            {
                int n;
                if (_io.mergeSame != 0)
                {
                    if (!mapped.TryGetValue(t.Sig, out n)) { n = next++; mapped[t.Sig] = n; }
                }
                else n = next++;
                t.Number = n;
                // noSerial drops the number from the text, yet Number is still set and used for
                // colours.
                t.Text = _io.prefix + (_io.noSerial != 0 ? "" : n.ToString(CultureInfo.InvariantCulture)) + _io.suffix;
                // Prefix P, number 2 and three matching parts give P2=3; single parts get no
                // suffix.
                if (_io.mergeSame != 0 && _io.showQty != 0 && qty[t.Sig] > 1) t.Text += "=" + qty[t.Sig];
            }

            // The conduit is created once and kept until Clear.
            if (_conduit == null) { _conduit = new MarkConduit(); _conduit.Enabled = true; }
            _conduit.Set(_targets, _io.size, _io.rotation, Just());
            doc.Views.Redraw();
        }

        // ---------------- 整体移动编号 ----------------
        private static void MoveAll(RhinoDoc doc)
        {
            if (_targets.Count == 0) return;
            var gp1 = new GetPoint();
            gp1.SetCommandPrompt("整体移动编号：起点");
            if (gp1.Get() != Rhino.Input.GetResult.Point) return;
            var gp2 = new GetPoint();
            gp2.SetCommandPrompt("整体移动编号：终点");
            gp2.SetBasePoint(gp1.Point(), true);
            gp2.DrawLineFromPoint(gp1.Point(), true);
            if (gp2.Get() != Rhino.Input.GetResult.Point) return;
            Vector3d mv = gp2.Point() - gp1.Point();
            foreach (var t in _targets)
            {
                // The move's component along the label normal is removed, so a move of (3,0,4) on
                // a plane with normal Z shifts the label by (3,0,0); Custom then protects it from
                // alignment changes.
                Plane p = t.Base;
                Vector3d n = p.ZAxis;
                p.Origin += (mv - n * (mv * n));       // 只沿面内移
                t.Base = p; t.Custom = true;
            }
        }

        private static MarkTarget PickLabel(string prompt)
        {
            var gp = new GetPoint();
            gp.SetCommandPrompt(prompt);
            if (gp.Get() != Rhino.Input.GetResult.Point) return null;
            Line fl = Line.Unset;
            MarkTarget best = null;
            double bd = double.MaxValue;
            // Picks the label whose origin is nearest the view ray through the clicked screen
            // point, so depth does not matter; without a view, distance to the picked 3D point
            // decides.
            bool ok = gp.View() != null && gp.View().ActiveViewport.GetFrustumLine(gp.Point2d().X, gp.Point2d().Y, out fl);
            if (!ok) fl = new Line(gp.Point(), gp.Point() + Vector3d.ZAxis);
            foreach (var t in _targets)
            {
                double d = ok ? fl.DistanceTo(t.Base.Origin, false) : t.Base.Origin.DistanceTo(gp.Point());
                if (d < bd) { bd = d; best = t; }
            }
            // Null on cancel and when there are no targets.
            return best;
        }

        private static void MoveOne(RhinoDoc doc)
        {
            MarkTarget t = PickLabel("点一下要移动的编号");
            if (t == null) return;
            var gp = new GetPoint();
            gp.SetCommandPrompt("编号 " + t.Text + " 的新位置(限制在零件表面)");
            // The point is held on the part's surfaces, and the label plane is rebuilt on the face
            // nearest it.
            gp.Constrain(t.Brep, -1, -1, false);
            if (gp.Get() != Rhino.Input.GetResult.Point) return;
            int fi = SheetUtil.ClosestFace(t.Brep, gp.Point(), out _);
            if (fi < 0) return;
            t.Face = fi;
            t.Base = SheetUtil.LabelPlane(t.Brep, fi, gp.Point(), gp.View() == null ? null : gp.View().ActiveViewport);
            t.Custom = true;
        }

        private static void RotateOne(RhinoDoc doc)
        {
            MarkTarget t = PickLabel("点一下要单独转角度的编号");
            if (t == null) return;
            var gn = new GetNumber();
            gn.SetCommandPrompt("编号 " + t.Text + " 的单独旋转角度(度，叠加在整体旋转上)");
            // A cancel leaves the extra angle unchanged; it adds to the global rotation in
            // FinalPlane.
            gn.SetDefaultNumber(t.ExtraAngle);
            if (gn.Get() == Rhino.Input.GetResult.Number) t.ExtraAngle = gn.Number();
        }

        // ---------------- 确认：真正写进文档 ----------------
        private static void Confirm(RhinoDoc doc)
        {
            if (_targets.Count == 0) return;
            // Refreshing first makes the baked numbers and text match the current panel settings.
            Refresh(doc);
            int layer = SheetUtil.Layer(doc, MarkLayerName, Color.Blue);
            // All baking and recolouring share one undo record, closed in finally even if an
            // exception escapes.
            uint rec = doc.BeginUndoRecord("批量打标");
            // Tracks the highest number baked so the next start continues after it.
            int lastNo = _io.startNo - 1;
            try
            {
                foreach (var t in _targets)
                {
                    Bake(doc, t.Id, t.Text, FinalPlane(t, _io.rotation),
                        Math.Max(0.1, _io.size), Just(), _io.singleLine != 0, layer);
                    lastNo = Math.Max(lastNo, t.Number);
                    if (_io.mergeSame != 0 && _io.colorSame != 0)
                    {
                        RhinoObject ro = doc.Objects.FindId(t.Id);
                        if (ro != null)
                        {
                            ro.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
                            // Math.Abs keeps the index non-negative when numbers are negative.
                            ro.Attributes.ObjectColor = Palette[Math.Abs(t.Number) % Palette.Length];
                            ro.CommitChanges();
                        }
                    }
                }
            }
            finally { doc.EndUndoRecord(rec); }

            // Taken before Clear empties the list.
            int done = _targets.Count;
            Clear();
            try { SheetNative.SheetMarkPanelSetCount(0); } catch { }
            // The next start number is sent back to the panel only when numbers appear in the
            // text.
            if (_io.noSerial == 0)
            {
                try { SheetNative.SheetUnfoldPanelSetStart(lastNo + 1); } catch { }
            }
            RhinoApp.WriteLine("批量打标：已给 " + done + " 个零件打上编号。");
        }

        // 打标文字带用户字符串标记，并入原件所在的组(原件没有组就新建一个)
        public static void Bake(RhinoDoc doc, Guid partId, string text, Plane plane, double h,
            TextJustification j, bool singleLine, int layer)
        {
            // Empty text bakes nothing and leaves the part ungrouped.
            if (string.IsNullOrEmpty(text)) return;
            ObjectAttributes a = doc.CreateDefaultAttributes();
            a.LayerIndex = layer;
            a.SetUserString("AcuteSheetMark", "1");
            // The text is offset 0.05 units along the label normal; plane is a copy, so the
            // caller's plane is unchanged.
            plane.Origin = plane.Origin + plane.ZAxis * 0.05;
            Guid id = SheetUtil.AddText(doc, SheetUtil.MakeText(doc, text, plane, h, j, SheetUtil.MarkFont(singleLine)), a, h);
            if (id == Guid.Empty) return;

            RhinoObject part = doc.Objects.FindId(partId);
            if (part == null) return;
            // The text joins the part's first group; a part in no group gets a new group holding
            // both.
            int[] gl = part.Attributes.GetGroupList();
            int gi = (gl != null && gl.Length > 0) ? gl[0] : -1;
            if (gi < 0) { gi = doc.Groups.Add(); doc.Groups.AddToGroup(gi, partId); }
            doc.Groups.AddToGroup(gi, id);
        }
    }

    // 打标预览：在视图里画出还没写进文档的编号
    public class MarkConduit : DisplayConduit
    {
        private List<MarkTarget> _list = new List<MarkTarget>();
        private double _size = 10, _rot = 0;
        private TextJustification _just;

        /// <summary>
        /// Copies the list so the preview only changes on the next Set; the 0.1 size floor matches
        /// Bake's.
        /// </summary>
        public void Set(List<MarkTarget> list, double size, double rot, TextJustification just)
        {
            _list = new List<MarkTarget>(list);
            _size = Math.Max(0.1, size);
            _rot = rot; _just = just;
        }

        /// <summary>
        /// Each label adds a cube reaching four text heights out from its origin so its text is not
        /// clipped; size 10 gives a cube 80 units wide.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            foreach (var t in _list)
                e.IncludeBoundingBox(new BoundingBox(t.Base.Origin - new Vector3d(_size, _size, _size) * 4,
                                                     t.Base.Origin + new Vector3d(_size, _size, _size) * 4));
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            foreach (var t in _list)
            {
                // Uses the same FinalPlane as Bake, so preview and baked text share position and
                // rotation.
                var td = new Text3d(t.Text, MarkSession.FinalPlane(t, _rot), _size);
                // Splits the justification back into horizontal and vertical alignment;
                // MiddleCenter centres both.
                td.HorizontalAlignment = _just == TextJustification.TopLeft || _just == TextJustification.BottomLeft
                    ? TextHorizontalAlignment.Left
                    : (_just == TextJustification.MiddleCenter ? TextHorizontalAlignment.Center : TextHorizontalAlignment.Right);
                td.VerticalAlignment = _just == TextJustification.TopLeft || _just == TextJustification.TopRight
                    ? TextVerticalAlignment.Top
                    : (_just == TextJustification.MiddleCenter ? TextVerticalAlignment.Middle : TextVerticalAlignment.Bottom);
                e.Display.Draw3dText(td, Color.Red);
                // One Text3d is created per label on every redraw, so each is disposed right after
                // drawing.
                td.Dispose();
            }
        }
    }
}
