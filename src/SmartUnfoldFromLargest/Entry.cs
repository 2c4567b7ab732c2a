/*
 * Flattens each selected surface or brep into outline and bend curves and adds them to the
 * document as a group on two layers named in a config file. A single non-planar face goes to
 * Rhino's Unroller. Other objects are unfolded by a breadth-first walk over shared edges, starting
 * at the largest planar face and building one rotation per bend, so every reached face lands in
 * the base face's plane before being mapped to world XY. Both paths end in EmitFlat, which moves
 * the curves to the origin, lets the user place them with a preview, and adds them as one group.
 * The local functions capture doc, tol and the layer indexes, and those declared inside the loop
 * also capture the current object's face arrays.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Acute.Cmd._AcuteGeom;
using Acute.Cmd._AcuteIni;

namespace Acute.Cmd.SmartUnfoldFromLargest
{
    internal static class Entry
    {
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            double tol = doc.ModelAbsoluteTolerance;

            var iniPath = AcuteIni.PathOf("RhinoSmartUnrollConfig.txt");
            
            // These defaults apply when the config file is missing or has fewer than two lines;
            // otherwise only the first two lines are used, trimmed, and an empty line later
            // becomes "Default" in GetOrCreateLayer.
            string outerLayer = "0";
            string innerLayer = "临时切割";
            if (System.IO.File.Exists(iniPath))
            {
                var lines = System.IO.File.ReadAllLines(iniPath);
                if (lines.Length >= 2)
                {
                    outerLayer = lines[0].Trim();
                    innerLayer = lines[1].Trim();
                }
            }

            var go = new GetObject();
            go.SetCommandPrompt($"选择要展开的盒体/钣金件 (外框:{outerLayer} | 折弯线:{innerLayer})");
            go.GeometryFilter = ObjectType.Surface | ObjectType.Brep;
            go.SubObjectSelect = false;
            // At least one object is required and there is no upper limit; a cancelled selection
            // ends the command before any layer is created.
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success) return;

            // The colours only take effect when a layer is created; an existing layer with that
            // name keeps its own colour.
            int outerIdx = GetOrCreateLayer(outerLayer, System.Drawing.Color.Black);
            int innerIdx = GetOrCreateLayer(innerLayer, System.Drawing.Color.Red);

            int GetOrCreateLayer(string name, System.Drawing.Color color)
            {
                if (string.IsNullOrWhiteSpace(name)) name = "Default";
                var idx = doc.Layers.FindByFullPath(name, -1);
                if (idx >= 0) return idx;
                return doc.Layers.AddPath(name, color);
            }

            // Returns null on any exception, on empty output, or when no output piece is valid;
            // otherwise it returns the joined pieces, or the unjoined valid pieces if joining
            // gives nothing. The curve, point and dot outputs of PerformUnroll are discarded.
            Brep[] UnrollOne(Brep one)
            {
                try
                {
                    var unroller = new Unroller(one)
                    {
                        AbsoluteTolerance = tol,
                        RelativeTolerance = 0.01,
                        ExplodeOutput = false,
                    };
                    var breps = unroller.PerformUnroll(out _, out _, out _);
                    if (breps == null || breps.Length == 0) return null;

                    var valid = new List<Brep>();
                    foreach (var b in breps)
                        if (b != null && b.IsValid) valid.Add(b);
                    if (valid.Count == 0) return null;

                    var joined = Brep.JoinBreps(valid, tol);
                    return (joined != null && joined.Length > 0) ? joined : valid.ToArray();
                }
                catch
                {
                    return null;
                }
            }

            // 不强制封口：原物不封闭就生成不封闭的展开图；折弯线要真实的孤立曲线。
            bool EmitFlat(IEnumerable<Brep> joinedBreps)
            {
                var outerFlat = new List<Curve>();
                var innerFlat = new List<Curve>();

                foreach (var scan in joinedBreps)
                {
                    if (scan == null || !scan.IsValid) continue;

                    // 外框：展开面所有裸边 = 展开轮廓。
                    outerFlat.AddRange(AcuteGeom.NakedLoops(scan, tol));

                    var innerRaw = new List<Curve>();
                    foreach (var edge in scan.Edges)
                    {
                        // Only edges shared by two faces become bend lines; naked edges are
                        // already part of the outline, and curves that AcuteGeom.Heal rejects with
                        // null are dropped.
                        if (edge.Valence != EdgeAdjacency.Interior) continue;
                        var ic = edge.DuplicateCurve();
                        var iFix = AcuteGeom.Heal(ic, tol);
                        if (iFix != null) innerRaw.Add(iFix);
                    }
                    // Joining merges edge segments that meet within tol, so a bend split across
                    // several edges comes out as fewer curves.
                    var joinedInner = Curve.JoinCurves(innerRaw, tol);
                    foreach (var crv in AcuteGeom.HealAll(joinedInner, tol))
                        innerFlat.Add(crv);
                }

                // Returning false here skips the placement prompt, and the caller does not count
                // the object.
                if (outerFlat.Count == 0 && innerFlat.Count == 0) return false;

                // 归零到左下角原点，让展开件自身为一件。
                var overall = BoundingBox.Empty;
                foreach (var c in outerFlat) overall.Union(c.GetBoundingBox(true));
                foreach (var c in innerFlat) overall.Union(c.GetBoundingBox(true));
                if (!overall.IsValid) return false;

                // Example: a bounding box minimum of (-30, 12, 0) gives a translation of (30, -12,
                // 0). The lower-left corner then sits at the origin, so the picked point becomes
                // that corner.
                var toOrigin = Transform.Translation(Point3d.Origin - overall.Min);
                foreach (var c in outerFlat) c.Transform(toOrigin);
                foreach (var c in innerFlat) c.Transform(toOrigin);

                var sx = overall.Max.X - overall.Min.X;
                // Both sizes are only shown in the prompt, to one decimal place.
                var sy = overall.Max.Y - overall.Min.Y;

                // 交互摆放：预览跟随鼠标放置展开图（基准点 = 左下角），Esc=取消。
                var gp = new GetPoint();
                gp.SetCommandPrompt(string.Format("点击放置展开图（基准点=左下角，{0:0.#} × {1:0.#}）", sx, sy));
                // Each redraw draws translated duplicates, so the stored curves stay at the origin
                // until the final placement transform.
                gp.DynamicDraw += (sender, ea) =>
                {
                    var pv = Transform.Translation(ea.CurrentPoint - Point3d.Origin);
                    var pvOuter = System.Drawing.Color.FromArgb(0, 160, 255);
                    var pvInner = System.Drawing.Color.FromArgb(255, 140, 0);
                    foreach (var c in outerFlat)
                    {
                        var pc = c.DuplicateCurve();
                        pc.Transform(pv);
                        ea.Display.DrawCurve(pc, pvOuter, 2);
                    }
                    foreach (var c in innerFlat)
                    {
                        var pc = c.DuplicateCurve();
                        pc.Transform(pv);
                        ea.Display.DrawCurve(pc, pvInner, 1);
                    }
                };
                // Any result other than a point, including Esc, adds nothing for this object.
                if (gp.Get() != GetResult.Point)
                {
                    RhinoApp.WriteLine("已取消放置，该件未展开。");
                    return false;
                }
                var placement = Transform.Translation(gp.Point() - Point3d.Origin);

                // Each flattened object gets its own group. Bend lines are forced to take their
                // layer's colour, while outlines keep the default colour source.
                int gid = doc.Groups.Add();
                foreach (var c in outerFlat)
                {
                    c.Transform(placement);
                    var attr = doc.CreateDefaultAttributes();
                    attr.LayerIndex = outerIdx;
                    attr.AddToGroup(gid);
                    doc.Objects.AddCurve(c, attr);
                }
                foreach (var c in innerFlat)
                {
                    c.Transform(placement);
                    var attr = doc.CreateDefaultAttributes();
                    attr.LayerIndex = innerIdx;
                    attr.ColorSource = ObjectColorSource.ColorFromLayer;
                    attr.AddToGroup(gid);
                    doc.Objects.AddCurve(c, attr);
                }
                doc.Views.Redraw();
                return true;
            }

            int built = 0;

            // 逐个选取物体（钣金件可能是孤立面/曲面/挤出，也可能是实体）。
            foreach (var objRef in go.Objects())
            {
                var brep = objRef.Brep();

                // When the reference yields no brep, an extrusion is tried next and then a plain
                // surface; an object giving none of these is skipped.
                if (brep == null)
                {
                    var ext = objRef.Geometry() as Extrusion;
                    if (ext != null)
                        brep = ext.ToBrep();
                    else
                    {
                        var surf = objRef.Surface();
                        if (surf != null)
                            brep = surf.ToBrep();
                    }
                }

                if (brep == null) continue;
                // 复制后再拉直，绝不修改用户原物体。
                brep = brep.DuplicateBrep();

                // ① 没有平面面可作基准（球面/双曲面）→ 整体参数化展开。
                int faceCount = brep.Faces.Count;
                if (faceCount == 0) continue;
                var planes = new Plane[faceCount];
                var centroids = new Point3d[faceCount];
                var areas = new double[faceCount];
                var hasPlane = new bool[faceCount];
                // A face that fails the plane fit within tol has hasPlane false. If the area
                // computation returns null, the centroid stays at the origin and the area stays 0.
                for (int i = 0; i < faceCount; i++)
                {
                    hasPlane[i] = brep.Faces[i].TryGetPlane(out planes[i], tol);
                    var faceCopy = brep.Faces[i].DuplicateFace(false);
                    var amp = AreaMassProperties.Compute(faceCopy);
                    if (amp != null) { centroids[i] = amp.Centroid; areas[i] = amp.Area; }
                }

                // Only a lone curved face goes to the Unroller. A lone planar face takes the path
                // below and comes out as just the base face with an identity transform.
                if (faceCount == 1 && !hasPlane[0])
                {
                    var unrolled = UnrollOne(brep);
                    if (unrolled == null)
                        RhinoApp.WriteLine("❌ 这个面展不开：不是可展开曲面(如球面/双曲面)。");
                    else if (EmitFlat(unrolled)) built++;
                    continue;
                }

                // ② 平面多面物件：以最大平面为基准拉直（折弯钣金的正确算法）。
                int baseFace = -1;
                double maxArea = -1;
                // The strict comparison keeps the earlier face when two planar faces have equal
                // area.
                for (int i = 0; i < faceCount; i++)
                    if (hasPlane[i] && areas[i] > maxArea) { maxArea = areas[i]; baseFace = i; }
                if (baseFace < 0)
                {
                    RhinoApp.WriteLine($"❌ 未找到可作基准的平面面（该物体 {faceCount} 个面全是曲面），请改用 SmartUnrollLayout。");
                    continue;
                }

                // Each entry is {neighbour face, edge index}. Naked edges and seam edges, whose
                // two adjacent faces are the same, are left out. Two faces sharing several edges
                // get several entries, but the visited check uses only the first one reached.
                var adjLists = new List<int[]>[faceCount];
                for (int i = 0; i < faceCount; i++) adjLists[i] = new List<int[]>();
                for (int ei = 0; ei < brep.Edges.Count; ei++)
                {
                    var adj = brep.Edges[ei].AdjacentFaces();
                    if (adj.Length == 2 && adj[0] != adj[1])
                    {
                        adjLists[adj[0]].Add(new[] { adj[1], ei });
                        adjLists[adj[1]].Add(new[] { adj[0], ei });
                    }
                }

                // The floor of 0.0001 radians keeps the parallel test from requiring exact
                // equality when the document's angle tolerance is zero.
                var angTol = Math.Max(doc.ModelAngleToleranceRadians, 0.0001);

                // Normals may be parallel or opposite within angTol, and a's centroid must also
                // lie within tol of b's plane, so parallel but offset faces are not merged.
                bool Coplanar(int a, int b)
                {
                    if (!hasPlane[a] || !hasPlane[b]) return false;
                    var na = planes[a].Normal; var nb = planes[b].Normal;
                    if (!na.Unitize() || !nb.Unitize()) return false;
                    double an = Vector3d.VectorAngle(na, nb);
                    if (an > angTol && Math.Abs(Math.PI - an) > angTol) return false;
                    return Math.Abs(planes[b].DistanceTo(centroids[a])) <= tol;
                }

                // The projected point must lie within 20·tol of pt, and points on the trim
                // boundary count as on the face.
                bool OnFace(int fi, Point3d pt)
                {
                    var face = brep.Faces[fi];
                    if (!face.ClosestPoint(pt, out double u, out double v)) return false;
                    if (face.PointAt(u, v).DistanceTo(pt) > tol * 20) return false;
                    return face.IsPointOnFace(u, v) != PointFaceRelation.Exterior;
                }

                // 折门类型二：副面与基准面同平面，但副面被折过翻盖覆盖。
                // 这种副面不能被视为基准面共面并跳过，否则折盖部分会完全丢失。
                bool FoldedFlatOnTop(int a, int b, BrepEdge edge)
                {
                    double edgeT = edge.Domain.Mid;
                    var samplePt = edge.PointAt(edgeT);
                    var edgeTangent = edge.TangentAt(edgeT);
                    var planeN = planes[a].Normal;
                    if (!planeN.Unitize()) return false;
                    var offsetDir = Vector3d.CrossProduct(planeN, edgeTangent);
                    if (!offsetDir.Unitize()) return false;
                    double offsetDist = Math.Max(tol * 10, 0.0001);
                    bool hasUpOffset = OnFace(a, samplePt + offsetDir * offsetDist) && OnFace(b, samplePt + offsetDir * offsetDist);
                    bool hasDownOffset = OnFace(a, samplePt - offsetDir * offsetDist) && OnFace(b, samplePt - offsetDir * offsetDist);
                    return hasUpOffset || hasDownOffset;
                }

                // Maps each reached face index to the transform that carries it from its model
                // position into the base face's plane; a merged coplanar face reuses its
                // neighbour's transform.
                var visited = new Dictionary<int, Transform>();
                visited[baseFace] = Transform.Identity;
                // Maps each reached face to the face that starts its coplanar group.
                var groupOf = new Dictionary<int, int>();
                groupOf[baseFace] = baseFace;

                var queue = new Queue<int>();
                queue.Enqueue(baseFace);

                while (queue.Count > 0)
                {
                    var currIdx = queue.Dequeue();
                    // Curved faces are never entered or expanded, so they stay out of visited and
                    // are counted in the warning below.
                    if (!hasPlane[currIdx]) continue;

                    foreach (var item in adjLists[currIdx])
                    {
                        var adjIdx = item[0];
                        var edgeIdx = item[1];
                        if (visited.ContainsKey(adjIdx) || !hasPlane[adjIdx]) continue;
                        var edge = brep.Edges[edgeIdx];

                        // 共面片合并为同一候选；
                        // 但副面被折过翻盖覆盖时需要继续拉直，否则会完全丢失。
                        if (Coplanar(currIdx, adjIdx) && !FoldedFlatOnTop(currIdx, adjIdx, edge))
                        {
                            visited[adjIdx] = visited[currIdx];
                            groupOf[adjIdx] = groupOf[currIdx];
                            queue.Enqueue(adjIdx);
                            continue;
                        }

                        // The hinge axis is the chord from the edge's start to its end; an edge
                        // whose ends coincide cannot give an axis and is skipped.
                        var hingeStart = edge.PointAtStart;
                        var axis = edge.PointAtEnd - hingeStart;
                        if (!axis.Unitize()) continue;

                        // 算面 B 质心绕折痕轴到 A 面所在平面的“真实翻折角”。
                        var n = planes[currIdx].Normal; n.Unitize();   // 已展开区域的当前平面
                        var m = planes[adjIdx].Normal;  m.Unitize();   // 待展开面
                        // Example: n = (0,0,1), m = (0,1,0) and axis = (1,0,0) give m×n = (1,0,0),
                        // so sinA = 1, cosA = 0 and angle = π/2. Rotating m by π/2 about x yields
                        // n.
                        double sinA = Vector3d.CrossProduct(m, n) * axis;   // 有向面积 sinθ
                        double cosA = m * n;                                // 共面度 cosθ
                        double angle = Math.Atan2(sinA, cosA);
                        if (double.IsNaN(angle)) continue;

                        var rot = Transform.Rotation(angle, axis, hingeStart);

                        // 判断旋转方向是否正确：旋转后 B 质心仍与 A 同侧时再转半圈。
                        var testPt = centroids[adjIdx];
                        testPt.Transform(rot);
                        var d0 = Vector3d.CrossProduct(axis, centroids[currIdx] - hingeStart) * n;
                        var d1 = Vector3d.CrossProduct(axis, testPt - hingeStart) * n;
                        if (Math.Abs(d1) > tol && Math.Sign(d1) == Math.Sign(d0))
                            rot = Transform.Rotation(angle + Math.PI, axis, hingeStart);

                        // rot works on model positions and brings the face into the current face's
                        // original plane; composing with the current face's transform then carries
                        // it on into the base plane.
                        visited[adjIdx] = visited[currIdx] * rot;
                        groupOf[adjIdx] = adjIdx;
                        queue.Enqueue(adjIdx);
                    }
                }

                // Negating the Y axis reverses the plane's normal, so the mapping to XY follows
                // the face's orientation rather than that of its underlying surface.
                var basePlane = planes[baseFace];
                if (brep.Faces[baseFace].OrientationIsReversed)
                    basePlane = new Plane(basePlane.Origin, basePlane.XAxis, -basePlane.YAxis);

                // 把基准面平移到其质心，让基准面自身就是一块展开区域。
                basePlane.Origin = centroids[baseFace];

                // toWorld * visited[i] applies the unfold first and then the base-plane-to-XY
                // mapping, so the base face's centroid lands on the world origin.
                var toWorld = Transform.PlaneToPlane(basePlane, Plane.WorldXY);

                var flatFaces = new List<Brep>();
                var groupFaces = new Dictionary<int, List<Brep>>();
                int unfoldedCount = 0;
                for (int i = 0; i < faceCount; i++)
                {
                    if (!visited.ContainsKey(i)) continue;
                    unfoldedCount++;
                    var face = brep.Faces[i].DuplicateFace(false);
                    face.Transform(toWorld * visited[i]);
                    if (!groupFaces.ContainsKey(groupOf[i])) groupFaces[groupOf[i]] = new List<Brep>();
                    groupFaces[groupOf[i]].Add(face);
                }
                // Faces merged as coplanar become one face, so their shared edges are not bends.
                foreach (var g in groupFaces.Values)
                {
                    var gj = Brep.JoinBreps(g, tol);
                    if (gj == null || gj.Length == 0) { flatFaces.AddRange(g); continue; }
                    foreach (var gb in gj) { gb.MergeCoplanarFaces(tol); flatFaces.Add(gb); }
                }
                // Faces left out of visited are curved faces or faces not reached through shared
                // planar edges.
                if (unfoldedCount < faceCount)
                    RhinoApp.WriteLine($"⚠ 有 {faceCount - unfoldedCount} 个面未展开（可能非平面或与主体未连通）。");

                if (flatFaces.Count == 0) continue;

                // If the flattened faces cannot be joined, the object is skipped without output;
                // unjoined pieces are returned as separate breps and all go to EmitFlat.
                var joined = Brep.JoinBreps(flatFaces, tol);
                if (joined == null || joined.Length == 0)
                {
                    RhinoApp.WriteLine("❌ 展开面合并失败。");
                    continue;
                }
                if (EmitFlat(joined)) built++;
            }

            // built counts only objects whose curves were placed, not those cancelled or failed.
            doc.Views.Redraw();
            RhinoApp.WriteLine($"✅ 展开完成：{built} 个物体，以最大面为基准向四周摊平。");
        }
    }
}
