/*
 * Draws OcIssue records into the document as tagged marker objects and deletes earlier ones. Each
 * marker carries a user string under Key holding its kind, and that tag alone is how IsMarker and
 * ClearOld find markers, whatever layer they sit on. Draw places a circle at each issue point,
 * adds a second circle and a joining line when the issue has a To point, and writes a numbered
 * text dot. It then puts all new objects into one group.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Acute.Cmd.CurveOpenCheck
{
    public static class OcMark
    {
        public const string LayerName = "开口检查";
        const string Key = "AcuteOpenCheck";

        public static bool IsMarker(RhinoObject o)
        {
            return o != null && o.Attributes.GetUserString(Key) != null;
        }

        public static int ClearOld(RhinoDoc doc)
        {
            // Hidden and locked objects are enumerated too, so markers in those states are still
            // removed.
            var en = new ObjectEnumeratorSettings { HiddenObjects = true, LockedObjects = true };
            var old = doc.Objects.GetObjectList(en)
                .Where(IsMarker).ToList();
            foreach (RhinoObject o in old) doc.Objects.Delete(o, true, true);
            // Returns how many markers were found, whether or not each delete succeeded.
            return old.Count;
        }

        static Color ColorOf(string kind)
        {
            switch (kind)
            {
                case "缺口": return Color.Red;
                case "T接": return Color.OrangeRed;
                case "分叉": return Color.Magenta;
                case "重叠": return Color.Blue;
                case "自交": return Color.DarkViolet;
                // Any kind not listed, including "断头", gets this colour.
                default: return Color.DarkOrange;   // 断头
            }
        }

        public static void Draw(RhinoDoc doc, List<OcIssue> issues, double r)
        {
            // Finds or creates the marker layer by full path, then sets it visible and unlocked.
            int li = doc.Layers.FindByFullPath(LayerName, -1);
            if (li < 0)
            {
                li = doc.Layers.Add(new Layer { Name = LayerName, Color = Color.Red });
            }
            var lay = doc.Layers[li];
            if (!lay.IsVisible) { lay.IsVisible = true; }
            if (lay.IsLocked) { lay.IsLocked = false; }

            var ids = new List<Guid>();
            Func<string, ObjectAttributes> mkAttr = kind =>
            {
                var a = doc.CreateDefaultAttributes();
                a.LayerIndex = li;
                // Colour comes from the object, so each kind keeps its own colour regardless of
                // the layer colour.
                a.ColorSource = ObjectColorSource.ColorFromObject;
                a.ObjectColor = ColorOf(kind);
                a.SetUserString(Key, kind);
                a.Name = "查开口-" + kind;
                return a;
            };

            // Circles and label offsets use the active view's construction-plane axes moved to
            // each point; with no active view the world XY plane is used.
            var plane = doc.Views.ActiveView != null
                ? doc.Views.ActiveView.ActiveViewport.ConstructionPlane()
                : Plane.WorldXY;
            int idx = 0;
            foreach (var iss in issues)
            {
                // Numbering starts at 1 and follows list order, so each label's number matches the
                // issue's position.
                idx++;
                var a = mkAttr(iss.Kind);
                var gp = new Plane(iss.At, plane.XAxis, plane.YAxis);
                ids.Add(doc.Objects.AddCircle(new Circle(gp, r), a));
                if (iss.To.HasValue)
                {
                    // The line is skipped when both points coincide within 1e-9, but the second
                    // circle is still added.
                    if (iss.At.DistanceTo(iss.To.Value) > 1e-9)
                        ids.Add(doc.Objects.AddLine(iss.At, iss.To.Value, a));
                    ids.Add(doc.Objects.AddCircle(new Circle(new Plane(iss.To.Value, plane.XAxis, plane.YAxis), r), a));
                }
                // 编号 + 说明，跟旁边的环对上
                var txt = idx + " " + iss.Kind + (string.IsNullOrEmpty(iss.Note) ? "" : " " + iss.Note);
                // The dot sits 1.2·r along both plane axes: for r = 2 that is 2.4 each way, about
                // 3.4 from the centre, just outside the circle.
                ids.Add(doc.Objects.AddTextDot(new TextDot(txt, iss.At + plane.XAxis * r * 1.2 + plane.YAxis * r * 1.2), a));
            }

            // Failed additions return Guid.Empty and are dropped; a group is created only for two
            // or more objects.
            ids.RemoveAll(id => id == Guid.Empty);
            if (ids.Count > 1)
            {
                int gi = doc.Groups.Add();
                if (gi >= 0) doc.Groups.AddToGroup(gi, ids);
            }
        }
    }
}
