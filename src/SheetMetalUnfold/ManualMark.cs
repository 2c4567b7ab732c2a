/*
 * Lets the user place running identification numbers on part faces interactively. Run collects
 * visible, unlocked Surfaces, Breps and Extrusions as Breps with cached bounding boxes, then loops
 * on a point prompt. Each mouse move casts the view ray, finds the nearest hit face and stores it
 * in a Hit; DynamicDraw previews that hit, and a click bakes the label through MarkSession. All
 * placements share one undo record, and the next number is handed back to the panel at the end.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.SheetMetalUnfold
{
    public static class ManualMark
    {
        public static void Run(SheetNative.SheetUnfoldIO io)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            double tol = doc.ModelAbsoluteTolerance;
            int layer = SheetUtil.Layer(doc, SheetUtil.Name(io.layerMark, "打标图层"),
                                        System.Drawing.Color.Blue);
            double h = Math.Max(0.1, io.textHeight);

            // 场景里所有曲面/多重曲面
            var objs = new List<RhinoObject>();
            var ers = new ObjectEnumeratorSettings
            {
                ObjectTypeFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Extrusion,
                DeletedObjects = false, HiddenObjects = false, LockedObjects = false,
                VisibleFilter = true,
            };
            var breps = new List<Brep>();
            var boxes = new List<BoundingBox>();
            foreach (var o in doc.Objects.GetObjectList(ers))
            {
                var b = o.Geometry as Brep;
                if (b == null) { var e = o.Geometry as Extrusion; if (e != null) b = e.ToBrep(); }
                if (b == null) { var s = o.Geometry as Surface; if (s != null) b = s.ToBrep(); }
                if (b == null || !b.IsValid) continue;
                // objs, breps and boxes are index-aligned, so a hit index i refers to the same
                // object in all three.
                objs.Add(o); breps.Add(b); boxes.Add(b.GetBoundingBox(true));
            }
            if (objs.Count == 0)
            {
                RhinoApp.WriteLine("手动打标：场景里没有可打标的曲面/多重曲面。");
                return;
            }

            // —— 交互：光标每移一步，沿光标方向找最近的面，面上出现随光标动的红字 ——
            var green = new DisplayMaterial(System.Drawing.Color.FromArgb(60, 200, 80), 0.35);
            int no = io.startNo, done = 0;
            // Every label baked in this session is undone as one step. The finally block closes
            // the record even if the loop throws.
            uint ur = doc.BeginUndoRecord("手动打标");
            try
            {
                while (true)
                {
                    string label = io.prefix + no.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    Hit hit = null;
                    // A fresh GetPoint each round carries the current label in its prompt and
                    // preview. hit is cleared on every mouse move.
                    var gp = new GetPoint();
                    gp.SetCommandPrompt("把编号 " + label + " 移到零件的面上，点击放置(回车结束)");
                    gp.AcceptNothing(true);  // 回车结束
                    gp.PermitObjectSnap(false);
                    gp.MouseMove += delegate(object sender, GetPointMouseEventArgs e)
                    {
                        hit = null;
                        Line fl;
                        // Without a viewport or frustum line, hit stays null and a click is
                        // rejected.
                        if (e.Viewport == null || !e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out fl))
                            return;
                        // 视线起点：平行视图用靠相机的一端，透视用相机位置
                        Point3d start = e.Viewport.IsParallelProjection
                            ? ((fl.From - fl.To) * e.Viewport.CameraDirection < 0 ? fl.From : fl.To)
                            : e.Viewport.CameraLocation;
                        var ln = new LineCurve(fl);
                        double best = double.MaxValue; int bi = -1; Point3d bpt = Point3d.Unset;
                        // The box test skips Breps the ray cannot reach. The intersection nearest
                        // the ray start across all Breps wins, so nearer parts hide parts behind
                        // them.
                        for (int i = 0; i < breps.Count; i++)
                        {
                            Interval iv;
                            if (!Intersection.LineBox(fl, boxes[i], tol, out iv)) continue;
                            Curve[] oc; Point3d[] ip;
                            if (!Intersection.CurveBrep(ln, breps[i], tol, out oc, out ip) || ip == null) continue;
                            foreach (var q in ip) { double d = q.DistanceTo(start); if (d < best) { best = d; bi = i; bpt = q; } }
                        }
                        if (bi < 0) return;
                        double td; int fi = SheetUtil.ClosestFace(breps[bi], bpt, out td);
                        // A negative face index from ClosestFace leaves hit null.
                        if (fi < 0) return;
                        hit = new Hit { Obj = objs[bi], Brep = breps[bi], Face = fi, Pt = bpt,
                                         Plane = SheetUtil.LabelPlane(breps[bi], fi, bpt, e.Viewport) };
                    };
                    gp.DynamicDraw += delegate(object sender, GetPointDrawEventArgs e)
                    {
                        // hit is copied to a local because the mouse-move handler may replace it
                        // between the check and its use.
                        var hh = hit; if (hh == null) return;
                        e.Display.DrawBrepShaded(hh.Brep, green);
                        e.Display.DrawBrepWires(hh.Brep, System.Drawing.Color.FromArgb(0, 140, 30), 2);
                        var td = new Text3d(label, hh.Plane, h);
                        td.HorizontalAlignment = Rhino.DocObjects.TextHorizontalAlignment.Center;
                        td.VerticalAlignment = Rhino.DocObjects.TextVerticalAlignment.Middle;
                        e.Display.Draw3dText(td, System.Drawing.Color.Red);
                        td.Dispose();
                    };
                    var res = gp.Get();
                    // Any result other than a point, such as Enter, ends the session.
                    if (res != GetResult.Point) break;
                    var hk = hit;
                    // Clicking off a part keeps the same number and prompts again.
                    if (hk == null)
                    { RhinoApp.WriteLine("没点在零件上 —— 把红字移到零件的面上再点。"); continue; }
                    MarkSession.Bake(doc, hk.Obj.Id, label, hk.Plane, h,
                        TextJustification.MiddleCenter, io.singleLine != 0, layer);
                    doc.Views.Redraw();
                    // The number advances only after a successful bake.
                    no++; done++;
                }
            }
            finally { doc.EndUndoRecord(ur); green.Dispose(); }

            if (done > 0)
            {
                // A failure to update the panel is ignored, and the summary line still prints.
                try { SheetNative.SheetUnfoldPanelSetStart(no); } catch { }
                RhinoApp.WriteLine("手动打标：放了 " + done + " 个编号，下一个从 " + no + " 开始。");
            }
        }

        /// <summary>
        /// Snapshot of the last ray hit: the source object, its Brep, the face index, the hit
        /// point, and the plane the label is drawn and baked on.
        /// </summary>
        class Hit
        {
            public RhinoObject Obj;
            public Brep Brep;
            public int Face;
            public Point3d Pt;
            public Plane Plane;
        }
    }
}
