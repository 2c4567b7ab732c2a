/*
 * Cuts holes into a picked solid or single planar surface at the locations of picked point objects
 * or curve ends, then replaces the target and deletes the markers that produced a hole. Run drives
 * the flow. It loads the saved sizes and classifies the target. For each location it orients a
 * hole plane against the active construction plane's Y axis and builds a closed profile for the
 * chosen shape. It then either subtracts extruded cutters from the solid or rebuilds the planar
 * face with the profiles as extra inner loops, and every document edit after the profiles are
 * built sits inside one undo record. KeyholeCutSettings keeps the sizes as lines of text, and
 * RunSettingsDialog edits them through a native dialog before saving.
 */
using System;
using System.Collections.Generic;
using Acute.Cmd._AcuteIni;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.KeyholeCutSimple
{
    /// <summary>
    /// Stateless helpers that work only on their arguments. Only Run, RunSettingsDialog and the
    /// settings class reach the document, the settings file or the UI.
    /// </summary>
    internal static class Entry
    {
        /// <summary>
        /// Fixed absolute threshold for rejecting degenerate radii, widths and arc offsets, and the
        /// join and close tolerance for keyhole segments. It does not depend on the model
        /// tolerance, which ValidateSettings uses instead.
        /// </summary>
        private const double ZeroTolerance = RhinoMath.ZeroTolerance;

        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                RhinoApp.WriteLine("未找到当前 Rhino 文档。");
                return;
            }

            // Loaded before any picking. A missing or unreadable file gives the defaults, so
            // settings is never null here.
            var settings = KeyholeCutSettings.Load();

            // Any failure or cancel at this prompt ends the command with nothing changed.
            if (RhinoGet.GetOneObject(
                    "先选择要开孔的曲面或实体",
                    false,
                    ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Extrusion,
                    out ObjRef targetRef) != Result.Success || targetRef == null)
            {
                return;
            }

            var targetObject = targetRef.Object();
            // CoerceBrep returns a duplicate or a converted Brep, so later steps read the geometry
            // without editing the document object.
            var targetBrep = CoerceBrep(targetRef);
            if (targetObject == null || targetBrep == null || !targetBrep.IsValid)
            {
                RhinoApp.WriteLine("选择的对象不是有效的曲面或实体。");
                return;
            }

            // Leaves only the target highlighted while the markers are picked at the next prompt.
            doc.Objects.UnselectAll();
            doc.Objects.Select(targetObject.Id);
            doc.Views.Redraw();

            // Each hole plane takes its Y axis from this construction plane's Y, projected onto
            // the face. Every keyhole's slot therefore runs toward that plane's −Y.
            var verticalDirection = GetVerticalDirectionOnPlane(GetActiveViewPlane(doc));
            Plane facePlane = Plane.Unset;
            Curve outerBoundary = null;
            var innerBoundaries = new List<Curve>();

            // A closed solid is cut by Boolean difference. An open Brep is accepted only if it is
            // one planar face, whose plane and trimmed loops are kept for rebuilding. A multi-face
            // open polysurface fails both tests and is refused.
            var isSolid = targetBrep.IsSolid;
            var isSinglePlanarFace =
                !isSolid &&
                TryGetSinglePlanarFaceLoops(targetBrep, doc.ModelAbsoluteTolerance, out facePlane, out outerBoundary, out innerBoundaries);

            if (!isSolid && !isSinglePlanarFace)
            {
                RhinoApp.WriteLine("当前仅支持实体或平面曲面。");
                return;
            }

            var pointGetter = new GetObject();
            pointGetter.SetCommandPrompt("再选择开孔点或线，回车执行");
            pointGetter.GeometryFilter = ObjectType.Point | ObjectType.Curve;
            pointGetter.SubObjectSelect = false;
            pointGetter.GroupSelect = true;
            pointGetter.EnablePreSelect(false, true);
            // Needs at least one object and has no upper limit; Enter finishes the selection.
            pointGetter.GetMultiple(1, 0);

            if (pointGetter.CommandResult() != Result.Success || pointGetter.ObjectCount == 0)
            {
                return;
            }

            // A point object gives one location. A curve gives its start and also its end unless
            // it is closed within model tolerance, and both carry the curve's Id. Other geometry
            // is ignored.
            var points = new List<PointItem>();
            foreach (var objRef in pointGetter.Objects())
            {
                var point = objRef.Point();
                if (point != null)
                {
                    points.Add(new PointItem { Id = objRef.ObjectId, Point = point.Location });
                    continue;
                }

                var curve = objRef.Curve();
                if (curve != null && curve.IsValid)
                {
                    var start = curve.PointAtStart;
                    var end = curve.PointAtEnd;
                    points.Add(new PointItem { Id = objRef.ObjectId, Point = start });
                    if (start.DistanceTo(end) > doc.ModelAbsoluteTolerance)
                    {
                        points.Add(new PointItem { Id = objRef.ObjectId, Point = end });
                    }
                }
            }

            if (points.Count == 0)
            {
                RhinoApp.WriteLine("没有选到有效点或线对象。");
                return;
            }

            // Sizes are checked against model tolerance only after both picks. A bad size still
            // stops the command before anything is changed.
            if (!ValidateSettings(settings, doc.ModelAbsoluteTolerance))
            {
                RhinoApp.WriteLine("开孔参数无效。");
                return;
            }

            var holeCurves = new List<Curve>();
            var cutters = new List<Brep>();
            var targetIds = new List<Guid>();
            // Cutter reach is the bounding-box diagonal plus four times the largest hole extent.
            // Example: a 100 unit diagonal with the default keyhole sizes (extent 2*5+10 = 20)
            // gives 180, so each cutter spans 360 along its normal, longer than the whole part.
            var cutterDepth = targetBrep.GetBoundingBox(true).Diagonal.Length + GetHoleMaxSize(settings) * 4.0;

            foreach (var pointItem in points)
            {
                Plane holePlane;
                Point3d boundaryPoint;
                if (isSolid)
                {
                    // For a solid, the location snaps to the nearest face point. Locations with no
                    // usable face or normal are skipped without a message.
                    if (!TryGetSolidFacePlane(targetBrep, pointItem.Point, verticalDirection, out holePlane, out boundaryPoint))
                    {
                        continue;
                    }
                }
                else
                {
                    // For a planar face, the location is dropped onto the face plane. It must fall
                    // inside or on the outer loop and outside every existing inner loop.
                    boundaryPoint = ProjectPointToPlane(pointItem.Point, facePlane);
                    if (!IsPointAcceptedOnPlanarFace(outerBoundary, innerBoundaries, boundaryPoint, facePlane, doc.ModelAbsoluteTolerance))
                    {
                        continue;
                    }

                    holePlane = CreateKeyholePlane(facePlane.Normal, boundaryPoint, verticalDirection);
                }

                // The profile is placed in the hole plane, whose origin is boundaryPoint; for a
                // keyhole that point is the small circle's centre.
                var holeCurve = BuildHoleProfile(holePlane, boundaryPoint, settings);
                if (holeCurve == null || !holeCurve.IsValid || !holeCurve.IsClosed)
                {
                    continue;
                }

                holeCurves.Add(holeCurve);
                // A marker's Id is recorded only when its profile is valid, so markers for skipped
                // locations stay in the document. A curve whose two ends both succeed is recorded
                // twice.
                targetIds.Add(pointItem.Id);

                if (isSolid)
                {
                    // Cutters are built only for solids; the planar path uses the profiles
                    // directly as loops. If a cutter fails, it is dropped, but its profile still
                    // counts toward the reported total.
                    var cutter = BuildCutterBrep(holeCurve, holePlane.Normal, cutterDepth);
                    if (cutter != null && cutter.IsValid)
                    {
                        cutters.Add(cutter);
                    }
                }
            }

            if (holeCurves.Count == 0)
            {
                RhinoApp.WriteLine("没有生成有效孔轮廓。");
                return;
            }

            // Copied before the target is deleted, so the new Breps keep the target's attributes.
            var originalAttributes = targetObject.Attributes.Duplicate();
            // A result of zero means no record was started, which the finally block checks before
            // closing one.
            var undoRecord = doc.BeginUndoRecord("开截图孔");
            // The finally block ends the undo record on every exit, including the early return
            // below and any exception thrown by the reflected Boolean call.
            try
            {
                bool replaced = false;
                if (isSolid)
                {
                    // All cutters are subtracted in one call. The target is deleted only once a
                    // non-empty result exists, so a failed Boolean leaves the part untouched.
                    var resultBreps = CreateSolidDifference(targetBrep, cutters, doc.ModelAbsoluteTolerance);
                    if (resultBreps != null && resultBreps.Length > 0)
                    {
                        doc.Objects.Delete(targetObject.Id, true);
                        foreach (var resultBrep in resultBreps)
                        {
                            if (resultBrep != null && resultBrep.IsValid)
                            {
                                doc.Objects.AddBrep(resultBrep, originalAttributes);
                            }
                        }
                        replaced = true;
                    }
                }
                else
                {
                    // The face is rebuilt from its outer loop, its existing holes and the new
                    // profiles, with no Boolean involved.
                    var resultBreps = CreatePlanarSurfaceDifference(outerBoundary, innerBoundaries, holeCurves, facePlane, doc.ModelAbsoluteTolerance);
                    if (resultBreps != null && resultBreps.Length > 0)
                    {
                        doc.Objects.Delete(targetObject.Id, true);
                        foreach (var resultBrep in resultBreps)
                        {
                            if (resultBrep != null && resultBrep.IsValid)
                            {
                                doc.Objects.AddBrep(resultBrep, originalAttributes);
                            }
                        }
                        replaced = true;
                    }
                }

                // When neither path produced geometry, the target and all markers stay as they
                // were.
                if (!replaced)
                {
                    RhinoApp.WriteLine("开孔失败：未生成结果。");
                    return;
                }

                // Distinct collapses the duplicate Ids added for both ends of one curve, so each
                // marker is deleted once.
                foreach (var id in targetIds.Distinct())
                {
                    doc.Objects.Delete(id, true);
                }
            }
            finally
            {
                if (undoRecord != 0)
                {
                    doc.EndUndoRecord(undoRecord);
                }
            }

            doc.Views.Redraw();
            // The count is of profiles built, not of cutters that took part in the Boolean.
            RhinoApp.WriteLine($"完成：成功开孔 {holeCurves.Count} 处，并删除对应点对象。");
        }

        /// <summary>
        /// Tries a Brep view of the reference first and duplicates it. Otherwise it converts an
        /// extrusion or a bare surface, and it returns null when none of these applies.
        /// </summary>
        private static Brep CoerceBrep(ObjRef objRef)
        {
            if (objRef == null)
            {
                return null;
            }

            var brep = objRef.Brep();
            if (brep != null)
            {
                return brep.DuplicateBrep();
            }

            if (objRef.Geometry() is Extrusion extrusion)
            {
                return extrusion.ToBrep();
            }

            var surface = objRef.Surface();
            if (surface != null)
            {
                return surface.ToBrep();
            }

            return null;
        }

        /// <summary>
        /// Falls back to world XY when there is no active viewport, when reading the viewport
        /// throws, or when the plane it returns is invalid.
        /// </summary>
        private static Plane GetActiveViewPlane(RhinoDoc doc)
        {
            var plane = Plane.WorldXY;
            try
            {
                var view = doc?.Views.ActiveView;
                var viewport = view?.ActiveViewport;
                if (viewport != null)
                {
                    plane = viewport.ConstructionPlane();
                }
            }
            catch
            {
            }

            if (!plane.IsValid)
            {
                plane = Plane.WorldXY;
            }

            return plane;
        }

        /// <summary>
        /// Returns the plane's Y axis as a unit vector, or world Y if that axis has zero length.
        /// </summary>
        private static Vector3d GetVerticalDirectionOnPlane(Plane plane)
        {
            var direction = plane.YAxis;
            if (!direction.Unitize())
            {
                direction = Vector3d.YAxis;
            }

            return direction;
        }

        /// <summary>
        /// Orthogonal projection: takes the closest plane parameters and maps them back to a point
        /// on the plane.
        /// </summary>
        private static Point3d ProjectPointToPlane(Point3d point, Plane plane)
        {
            plane.ClosestParameter(point, out double s, out double t);
            return plane.PointAt(s, t);
        }

        /// <summary>
        /// A point lying on the curve within tolerance counts as inside. A null curve gives false.
        /// </summary>
        private static bool IsPointInsideOrOnCurve(Curve curve, Point3d point, Plane plane, double tolerance)
        {
            if (curve == null)
            {
                return false;
            }

            var containment = curve.Contains(point, plane, tolerance);
            return containment == PointContainment.Inside || containment == PointContainment.Coincident;
        }

        /// <summary>
        /// Example: a point inside an existing hole tests inside that inner loop and is rejected. A
        /// point on the outer edge is coincident with it and is accepted.
        /// </summary>
        private static bool IsPointAcceptedOnPlanarFace(Curve outerBoundary, IEnumerable<Curve> innerBoundaries, Point3d point, Plane plane, double tolerance)
        {
            if (!IsPointInsideOrOnCurve(outerBoundary, point, plane, tolerance))
            {
                return false;
            }

            foreach (var innerBoundary in innerBoundaries ?? Enumerable.Empty<Curve>())
            {
                if (IsPointInsideOrOnCurve(innerBoundary, point, plane, tolerance))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Circle and rectangle sizes must exceed the model tolerance. The default branch, which
        /// covers the keyhole and any other value, also needs the bottom radius to be at least the
        /// top radius, and the centre distance to exceed their difference plus tolerance. The
        /// defaults 2, 5 and 10 pass because 10 &gt; 3 + tolerance. Equal radii pass here, but
        /// BuildKeyholeProfile then returns null at every location.
        /// </summary>
        private static bool ValidateSettings(KeyholeCutSettings settings, double tolerance)
        {
            if (settings == null)
            {
                return false;
            }

            switch (settings.Shape)
            {
                case HoleShapeKind.Circle:
                    return settings.CircleRadius > tolerance;
                case HoleShapeKind.Rectangle:
                    return settings.RectWidth > tolerance && settings.RectHeight > tolerance;
                default:
                    return settings.TopRadius > tolerance
                        && settings.BottomRadius > tolerance
                        && settings.CenterDistance > tolerance
                        && settings.BottomRadius >= settings.TopRadius
                        && settings.CenterDistance > Math.Abs(settings.BottomRadius - settings.TopRadius) + tolerance;
            }
        }

        /// <summary>
        /// Gives the largest linear extent of the hole and is used only to pad the cutter depth.
        /// For a keyhole it equals 2*bottomRadius + centerDistance whenever the distance is
        /// positive.
        /// </summary>
        private static double GetHoleMaxSize(KeyholeCutSettings settings)
        {
            if (settings == null)
            {
                return 10.0;
            }

            switch (settings.Shape)
            {
                case HoleShapeKind.Circle:
                    return settings.CircleRadius * 2.0;
                case HoleShapeKind.Rectangle:
                    return Math.Max(settings.RectWidth, settings.RectHeight);
                default:
                    return Math.Max(settings.BottomRadius * 2.0 + settings.CenterDistance, settings.BottomRadius * 2.0);
            }
        }

        /// <summary>
        /// Chooses the builder by Shape. Any value other than Circle or Rectangle builds a keyhole.
        /// </summary>
        private static Curve BuildHoleProfile(Plane plane, Point3d center, KeyholeCutSettings settings)
        {
            switch (settings.Shape)
            {
                case HoleShapeKind.Circle:
                    return BuildCircleProfile(plane, center, settings.CircleRadius);
                case HoleShapeKind.Rectangle:
                    return BuildRectangleProfile(plane, center, settings.RectWidth, settings.RectHeight);
                default:
                    return BuildKeyholeProfile(plane, center, settings.TopRadius, settings.BottomRadius, settings.CenterDistance);
            }
        }

        private static Curve BuildCircleProfile(Plane plane, Point3d center, double radius)
        {
            if (radius <= ZeroTolerance)
            {
                return null;
            }

            // The circle lies in a plane through center that keeps the hole plane's X and Y axes.
            return new ArcCurve(new Circle(new Plane(center, plane.XAxis, plane.YAxis), radius));
        }

        private static Curve BuildRectangleProfile(Plane plane, Point3d center, double width, double height)
        {
            if (width <= ZeroTolerance || height <= ZeroTolerance)
            {
                return null;
            }

            var rectPlane = new Plane(center, plane.XAxis, plane.YAxis);
            double halfWidth = width * 0.5;
            double halfHeight = height * 0.5;
            // Width runs along X and height along Y. The corners go counter-clockwise about the
            // plane normal, and the first is repeated so the polyline is closed.
            return new PolylineCurve(new[]
            {
                rectPlane.PointAt(-halfWidth, -halfHeight),
                rectPlane.PointAt(halfWidth, -halfHeight),
                rectPlane.PointAt(halfWidth, halfHeight),
                rectPlane.PointAt(-halfWidth, halfHeight),
                rectPlane.PointAt(-halfWidth, -halfHeight)
            });
        }

        /// <summary>
        /// The top circle is centred on the plane's origin with radius topRadius. A straight slot
        /// of the same half-width runs down −Y until it meets the bottom circle, whose centre is
        /// centerDistance below. Example with topRadius 2, bottomRadius 5 and centerDistance 10:
        /// the slot ends at y = −10 + √(25 − 4) ≈ −5.42, and the lowest point is y = −15.
        /// </summary>
        private static Curve BuildKeyholeProfile(Plane plane, Point3d topCenter, double topRadius, double bottomRadius, double centerDistance)
        {
            if (bottomRadius < topRadius)
            {
                return null;
            }

            if (topRadius <= ZeroTolerance || bottomRadius <= ZeroTolerance)
            {
                return null;
            }

            // The slot's half-width equals the top radius, so the top arc is a half circle and the
            // slot sides are tangent to it.
            double halfSlot = topRadius;
            // This is the square of the vertical offset from the bottom centre to where x =
            // ±topRadius crosses the bottom circle. A value of zero or less means the slot sides
            // never cut into that circle, which is why equal radii are rejected.
            double squaredOffset = bottomRadius * bottomRadius - halfSlot * halfSlot;
            if (squaredOffset <= ZeroTolerance)
            {
                return null;
            }

            double slotEndY = -centerDistance + Math.Sqrt(squaredOffset);
            var topLeft = plane.PointAt(-topRadius, 0.0, 0.0);
            var topRight = plane.PointAt(topRadius, 0.0, 0.0);
            var slotLeft = plane.PointAt(-topRadius, slotEndY, 0.0);
            var slotRight = plane.PointAt(topRadius, slotEndY, 0.0);
            var topMost = plane.PointAt(0.0, topRadius, 0.0);
            var bottomMost = plane.PointAt(0.0, -centerDistance - bottomRadius, 0.0);

            // Four segments in order: the top arc from left to right over the top, the right slot
            // side going down, the bottom arc from right to left through the lowest point, then
            // the left slot side going up. Their shared endpoints let them join into one closed
            // curve.
            var joined = Curve.JoinCurves(new List<Curve>
            {
                new ArcCurve(new Arc(topLeft, topMost, topRight)),
                new LineCurve(topRight, slotRight),
                new ArcCurve(new Arc(slotRight, bottomMost, slotLeft)),
                new LineCurve(slotLeft, topLeft)
            }, ZeroTolerance);

            if (joined == null || joined.Length == 0)
            {
                return null;
            }

            var profile = joined[0];
            // Closes any small gap the join left between the ends.
            if (!profile.IsClosed)
            {
                profile.MakeClosed(ZeroTolerance);
            }

            if (!profile.IsValid || !profile.IsClosed)
            {
                return null;
            }

            return profile;
        }

        /// <summary>
        /// Moves a copy of the profile back by depth along the normal, then extrudes it 2*depth
        /// with caps. The fallback surface therefore spans from −depth to +depth about the hole
        /// plane.
        /// </summary>
        private static Brep BuildCutterBrep(Curve holeCurve, Vector3d normal, double depth)
        {
            if (holeCurve == null || !holeCurve.IsValid || depth <= ZeroTolerance)
            {
                return null;
            }

            var profile = holeCurve.DuplicateCurve();
            profile.Transform(Transform.Translation(-normal * depth));

            var extrusion = Extrusion.Create(profile, depth * 2.0, true);
            if (extrusion != null)
            {
                return extrusion.ToBrep();
            }

            // The fallback needs a unit normal, and the Brep it makes from the surface has no end
            // caps.
            if (!normal.Unitize())
            {
                return null;
            }

            var surface = Surface.CreateExtrusion(profile, normal * depth * 2.0);
            if (surface != null)
            {
                return Brep.CreateFromSurface(surface);
            }

            return null;
        }

        /// <summary>
        /// Finds every public static Brep.CreateBooleanDifference overload by reflection. It calls
        /// each one that takes two Brep collections and a double, and returns the first non-empty
        /// result, or an empty array. An exception from an invoked overload reaches Run wrapped in
        /// TargetInvocationException.
        /// </summary>
        private static Brep[] CreateSolidDifference(Brep target, IEnumerable<Brep> cutters, double tolerance)
        {
            var validCutters = (cutters ?? Enumerable.Empty<Brep>())
                .Where(cutter => cutter != null && cutter.IsValid)
                .ToArray();

            if (target == null || validCutters.Length == 0)
            {
                return Array.Empty<Brep>();
            }

            var methods = typeof(Brep)
                .GetMethods(BindingFlags.Static | BindingFlags.Public)
                .Where(method => method.Name == "CreateBooleanDifference")
                .ToList();

            foreach (var method in methods)
            {
                var parameters = method.GetParameters();
                if (parameters.Length == 3
                    && typeof(IEnumerable<Brep>).IsAssignableFrom(parameters[0].ParameterType)
                    && typeof(IEnumerable<Brep>).IsAssignableFrom(parameters[1].ParameterType)
                    && parameters[2].ParameterType == typeof(double))
                {
                    var result = method.Invoke(null, new object[] { new[] { target }, validCutters, tolerance }) as Brep[];
                    if (result != null && result.Length != 0)
                    {
                        return result;
                    }
                }
            }

            return Array.Empty<Brep>();
        }

        /// <summary>
        /// Builds the boundary list in this order: outer loop, existing inner loops, then new
        /// holes. Each is duplicated and oriented so the outer runs counter-clockwise about the
        /// plane and the rest run clockwise. With only the outer loop left, the method returns
        /// empty and the face is kept.
        /// </summary>
        private static Brep[] CreatePlanarSurfaceDifference(Curve outerBoundary, IEnumerable<Curve> existingInnerBoundaries, IEnumerable<Curve> newHoleCurves, Plane plane, double tolerance)
        {
            if (outerBoundary == null || !outerBoundary.IsValid)
            {
                return Array.Empty<Brep>();
            }

            var boundaries = new List<Curve>();
            var outer = outerBoundary.DuplicateCurve();
            OrientClosedCurve(outer, plane, true);
            boundaries.Add(outer);

            foreach (var inner in existingInnerBoundaries ?? Enumerable.Empty<Curve>())
            {
                if (inner != null && inner.IsValid && inner.IsClosed)
                {
                    var innerCopy = inner.DuplicateCurve();
                    OrientClosedCurve(innerCopy, plane, false);
                    boundaries.Add(innerCopy);
                }
            }

            foreach (var hole in newHoleCurves ?? Enumerable.Empty<Curve>())
            {
                if (hole != null && hole.IsValid && hole.IsClosed)
                {
                    var holeCopy = hole.DuplicateCurve();
                    OrientClosedCurve(holeCopy, plane, false);
                    boundaries.Add(holeCopy);
                }
            }

            if (boundaries.Count <= 1)
            {
                return Array.Empty<Brep>();
            }

            return Brep.CreatePlanarBreps(boundaries, tolerance) ?? Array.Empty<Brep>();
        }

        /// <summary>
        /// Reverses the curve only when its orientation is wrong for its role. Curves whose
        /// orientation is undefined are left unchanged.
        /// </summary>
        private static void OrientClosedCurve(Curve curve, Plane plane, bool isOuter)
        {
            if (curve == null || !curve.IsClosed)
            {
                return;
            }

            var orientation = curve.ClosedCurveOrientation(plane);
            if ((isOuter && orientation == CurveOrientation.Clockwise) ||
                (!isOuter && orientation == CurveOrientation.CounterClockwise))
            {
                curve.Reverse();
            }
        }

        /// <summary>
        /// Copies the current sizes into the native IO struct and shows the dialog. On result 0 or
        /// 1 it copies back only the top radius, bottom radius and centre distance before saving,
        /// so Shape and the circle and rectangle values are written unchanged. A load failure, an
        /// exception or any other result leaves the file untouched.
        /// </summary>
        internal static void RunSettingsDialog(KeyholeCutSettings settings)
        {
            if (!KeyholeCutNative.EnsureLoaded(out var err))
            {
                Dialogs.ShowMessage(err, "截图孔参数设置");
                return;
            }

            var io = new KeyholeCutNative.KeyholeCutIO
            {
                topRadius = settings.TopRadius,
                bottomRadius = settings.BottomRadius,
                centerDistance = settings.CenterDistance,
                circleRadius = settings.CircleRadius,
                rectWidth = settings.RectWidth,
                rectHeight = settings.RectHeight,
                shape = (int)settings.Shape,
                mode = 1
            };

            int rc;
            try
            {
                rc = KeyholeCutNative.ShowKeyholeCutDialog(ref io);
            }
            catch (Exception ex)
            {
                Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "截图孔参数设置");
                return;
            }

            if (rc != 0 && rc != 1) return;

            settings.TopRadius = io.topRadius;
            settings.BottomRadius = io.bottomRadius;
            settings.CenterDistance = io.centerDistance;
            settings.Save();

            // Only result 0 reports the save.
            if (rc == 0)
                RhinoApp.WriteLine("截图孔参数已保存。");
        }
        /// <summary>
        /// Succeeds only for a Brep with exactly one face that is planar within tolerance and has a
        /// valid closed Outer loop curve; only the first such loop is kept. Inner loops with valid
        /// closed curves are collected, and other loop types are ignored. The plane is set from the
        /// face even when the method then returns false.
        /// </summary>
        internal static bool TryGetSinglePlanarFaceLoops(Brep brep, double tolerance, out Plane plane, out Curve outerBoundary, out List<Curve> innerBoundaries)
        {
            plane = Plane.Unset;
            outerBoundary = null;
            innerBoundaries = new List<Curve>();

            if (brep == null || brep.Faces.Count != 1)
            {
                return false;
            }

            var face = brep.Faces[0];
            if (!face.TryGetPlane(out plane, tolerance))
            {
                return false;
            }

            foreach (var loop in face.Loops)
            {
                if (loop == null)
                {
                    continue;
                }

                var loopCurve = loop.To3dCurve();
                if (loopCurve == null || !loopCurve.IsValid || !loopCurve.IsClosed)
                {
                    continue;
                }

                if (loop.LoopType == BrepLoopType.Outer && outerBoundary == null)
                {
                    outerBoundary = loopCurve;
                }
                else if (loop.LoopType == BrepLoopType.Inner)
                {
                    innerBoundaries.Add(loopCurve);
                }
            }

            return outerBoundary != null && outerBoundary.IsValid && outerBoundary.IsClosed;
        }

        /// <summary>
        /// Checks every face for the point closest to the pick and keeps the first face at the
        /// smallest distance. It returns that point and a keyhole plane built from the face normal
        /// there. It is false when no face yields a closest point or the normal has zero length.
        /// </summary>
        internal static bool TryGetSolidFacePlane(Brep brep, Point3d point, Vector3d preferredUp, out Plane plane, out Point3d projectedPoint)
        {
            plane = Plane.Unset;
            projectedPoint = Point3d.Unset;

            if (brep == null || brep.Faces.Count == 0)
            {
                return false;
            }

            double closestDistance = double.MaxValue;
            BrepFace closestFace = null;
            double closestU = 0;
            double closestV = 0;

            foreach (var face in brep.Faces)
            {
                if (face.ClosestPoint(point, out double u, out double v))
                {
                    var surfacePoint = face.PointAt(u, v);
                    double distance = surfacePoint.DistanceTo(point);
                    if (distance < closestDistance)
                    {
                        closestDistance = distance;
                        closestFace = face;
                        closestU = u;
                        closestV = v;
                        projectedPoint = surfacePoint;
                    }
                }
            }

            if (closestFace == null)
            {
                return false;
            }

            var normal = closestFace.NormalAt(closestU, closestV);
            if (!normal.Unitize())
            {
                return false;
            }

            plane = CreateKeyholePlane(normal, projectedPoint, preferredUp);
            return plane.IsValid;
        }

        /// <summary>
        /// Projects preferredUp onto the face by removing its component along normal; normal must
        /// be unit length for this to be exact. If the result has zero length, it tries world X,
        /// then normal × Z, then world Y in turn. X is yAxis × normal, so the plane's own normal
        /// matches the given normal. Example: with normal = world Z and preferredUp = world Y, the
        /// Y axis is world Y and the X axis is world X.
        /// </summary>
        internal static Plane CreateKeyholePlane(Vector3d normal, Point3d origin, Vector3d preferredUp)
        {
            var yAxis = preferredUp;
            yAxis -= normal * (yAxis * normal);
            if (!yAxis.Unitize())
            {
                yAxis = Vector3d.XAxis;
                yAxis -= normal * (yAxis * normal);
            }

            if (!yAxis.Unitize())
            {
                yAxis = Vector3d.CrossProduct(normal, Vector3d.ZAxis);
            }

            if (!yAxis.Unitize())
            {
                yAxis = Vector3d.YAxis;
            }

            var xAxis = Vector3d.CrossProduct(yAxis, normal);
            if (!xAxis.Unitize())
            {
                xAxis = Vector3d.XAxis;
            }

            return new Plane(origin, xAxis, yAxis);
        }
    }

    /// <summary>
    /// Holds one marker location and the Id of the document object it came from. One curve yields
    /// two items that share an Id.
    /// </summary>
    public class PointItem
    {
        public Guid Id { get; set; }
        public Point3d Point { get; set; }
        public PointItem() { }
    }

    /// <summary>
    /// Holds the hole sizes for all three shapes, one value per line in a text file. Any value that
    /// is missing, not positive or unparseable keeps its default.
    /// </summary>
    public class KeyholeCutSettings
    {
        /// <summary>
        /// Path built by AcuteIni.FromUserProfile from the file name and fixed once per process.
        /// </summary>
        private static readonly string SettingsPath = AcuteIni.FromUserProfile(".rhino_keyhole_cut_simple_settings.txt");

        public HoleShapeKind Shape { get; set; } = HoleShapeKind.Keyhole;
        public double TopRadius { get; set; } = 2.0;
        public double BottomRadius { get; set; } = 5.0;
        public double CenterDistance { get; set; } = 10.0;
        public double CircleRadius { get; set; } = 5.0;
        public double RectWidth { get; set; } = 10.0;
        public double RectHeight { get; set; } = 4.0;

        public static KeyholeCutSettings Load()
        {
            var settings = new KeyholeCutSettings();
            try
            {
                if (!File.Exists(SettingsPath))
                {
                    return settings;
                }

                var lines = File.ReadAllLines(SettingsPath);
                if (lines.Length == 0)
                {
                    return settings;
                }

                // A positive number on the first line marks the three-value layout: top radius,
                // bottom radius and centre distance, always read as a keyhole.
                if (double.TryParse(lines[0], out double legacyTopRadius) && legacyTopRadius > 0)
                {
                    settings.Shape = HoleShapeKind.Keyhole;
                    settings.TopRadius = legacyTopRadius;
                    if (lines.Length > 1 && double.TryParse(lines[1], out var legacyBottomRadius) && legacyBottomRadius > 0)
                        settings.BottomRadius = legacyBottomRadius;
                    if (lines.Length > 2 && double.TryParse(lines[2], out var legacyDistance) && legacyDistance > 0)
                        settings.CenterDistance = legacyDistance;
                    return settings;
                }

                // Otherwise the first line names the shape and the next six hold the values in
                // Save's order. An unknown name reads as Keyhole, and a non-positive first number
                // also lands here.
                if (lines.Length > 0)
                    settings.Shape = HoleShapeKindExtensions.Parse(lines[0]);
                if (lines.Length > 1 && double.TryParse(lines[1], out var topRadius) && topRadius > 0)
                    settings.TopRadius = topRadius;
                if (lines.Length > 2 && double.TryParse(lines[2], out var bottomRadius) && bottomRadius > 0)
                    settings.BottomRadius = bottomRadius;
                if (lines.Length > 3 && double.TryParse(lines[3], out var centerDistance) && centerDistance > 0)
                    settings.CenterDistance = centerDistance;
                if (lines.Length > 4 && double.TryParse(lines[4], out var circleRadius) && circleRadius > 0)
                    settings.CircleRadius = circleRadius;
                if (lines.Length > 5 && double.TryParse(lines[5], out var rectWidth) && rectWidth > 0)
                    settings.RectWidth = rectWidth;
                if (lines.Length > 6 && double.TryParse(lines[6], out var rectHeight) && rectHeight > 0)
                    settings.RectHeight = rectHeight;
            }
            catch
            {
                // ignore malformed settings and use defaults
            }

            return settings;
        }

        public void Save()
        {
            try
            {
                // Writes in the order Load reads. Numbers are formatted with the current culture,
                // which matches double.TryParse in Load on the same machine.
                File.WriteAllLines(SettingsPath, new[]
                {
                    HoleShapeKindExtensions.ToStorageValue(Shape),
                    TopRadius.ToString(),
                    BottomRadius.ToString(),
                    CenterDistance.ToString(),
                    CircleRadius.ToString(),
                    RectWidth.ToString(),
                    RectHeight.ToString()
                });
            }
            catch
            {
                // ignore save failures
            }
        }
    }

    /// <summary>
    /// Converts HoleShapeKind to and from the shape name stored in the settings file.
    /// </summary>
    public static class HoleShapeKindExtensions
    {
        public static string ToStorageValue(HoleShapeKind shape)
        {
            switch (shape)
            {
                case HoleShapeKind.Circle:
                    return "Circle";
                case HoleShapeKind.Rectangle:
                    return "Rectangle";
                default:
                    return "Keyhole";
            }
        }

        /// <summary>
        /// Comparison ignores case. Null or unknown text yields Keyhole, which matches
        /// ToStorageValue's default.
        /// </summary>
        public static HoleShapeKind Parse(string value)
        {
            if (string.Equals(value, "Circle", StringComparison.OrdinalIgnoreCase))
            {
                return HoleShapeKind.Circle;
            }

            if (string.Equals(value, "Rectangle", StringComparison.OrdinalIgnoreCase))
            {
                return HoleShapeKind.Rectangle;
            }

            return HoleShapeKind.Keyhole;
        }
    }
}
