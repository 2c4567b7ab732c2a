/*
 * Runs the short-overlap search. It first loads the native panel library, then shows the parameter
 * dialog in a loop until the user confirms, cancels or picks a layer from an object, saving the
 * settings after each round. It then gathers the curve objects, ranks them by length, and for each
 * curve looks for the first longer curve that covers it at nine sampled points within the distance
 * and angle tolerances. Matched short curves can be moved onto a target layer that is created on
 * demand with the chosen colour, and can be selected, all inside one undo record with redraw
 * suspended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.FindShortOverlappingLines
{
    internal static class Entry
    {
        /// <summary>
        /// Settings are loaded once before the loop, and each dialog pass writes its edits back
        /// into that same object, so what the search uses is the last state the dialog returned.
        /// </summary>
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }

            string err;
            if (!ShortOverlapNative.EnsureLoaded(out err))
            {
                Dialogs.ShowMessage(err, "查找短重叠线");
                return;
            }

            var settings = ShortOverlapSettings.Load(doc);

            while (true)
            {
                // The layer list is rebuilt on every pass, so the dialog always sees current
                // layers. It skips deleted layers, sorts full paths case-insensitively and joins
                // them with tabs.
                var layerTsv = string.Join("\t",
                    doc.Layers.Where(l => l != null && !l.IsDeleted).Select(l => l.FullPath).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase));
                var curLayer = doc.Layers.CurrentLayer;

                ShortOverlapNative.ShortOverlapIO io = ShortOverlapNative.ToIO(settings);
                int r;
                try { r = ShortOverlapNative.ShowShortOverlapDialog(ref io, layerTsv, curLayer == null ? "" : curLayer.FullPath); }
                catch (Exception x) { Dialogs.ShowMessage("调用参数面板异常：" + x.Message, "查找短重叠线"); return; }
                // Dialog result codes: 0 saves and goes on to the search, 1 saves and exits, and 2
                // saves, lets the user pick a layer from an object, then reopens the dialog. Any
                // other value exits without saving.
                if (r != 0 && r != 1 && r != 2) return;

                ShortOverlapNative.FromIO(settings, io);
                settings.Save();

                if (r == 1) return;
                if (r == 2)
                {
                    var layer = PickLayerFromObject(doc);
                    // A cancelled or blank pick keeps the previous target. The picked layer is
                    // stored only in memory here and reaches the file on the next pass through
                    // Save.
                    if (!string.IsNullOrWhiteSpace(layer)) settings.TargetLayer = layer;
                    continue;
                }
                break;
            }

            var selected = PickTargetCurves(doc);
            if (selected.Count == 0) { RhinoApp.WriteLine("没有选中可处理的曲线。"); return; }

            // Document tolerance has a floor of 0.001, so a model tolerance of 0.0001 gives 0.001.
            // A saved tolerance at or below ZeroTolerance falls back to it. A negative angle
            // clamps to 0. The angle becomes a sine so it can be compared with cross products of
            // unit tangents: 0.5° gives about 0.00873.
            double docTol = Math.Max(doc.ModelAbsoluteTolerance, 0.001);
            double tol = settings.Tolerance > RhinoMath.ZeroTolerance ? settings.Tolerance : docTol;
            double angleSinTol = Math.Sin(RhinoMath.ToRadians(Math.Max(0, settings.AngleToleranceDegrees)));

            var curves = new List<OverlapCurveItem>();
            var skippedInvalid = 0;
            for (int i = 0; i < selected.Count; i++)
            {
                var obj = selected[i];
                if (obj == null || obj.IsDeleted) continue;
                var c = obj.Geometry as Curve;
                if (c == null || !c.IsValid) { skippedInvalid++; continue; }
                double len;
                try { len = c.GetLength(); }
                catch { skippedInvalid++; continue; }
                // Curves no longer than the tolerance are dropped without being counted as
                // invalid. With tol 0.001, a 0.0005 curve is simply ignored.
                if (len <= tol) continue;
                // The loop index records selection order, which is used only to break ties between
                // equal lengths when ranking.
                curves.Add(new OverlapCurveItem(obj, c, len, i));
            }

            if (curves.Count < 2)
            {
                RhinoApp.WriteLine("可用曲线不足 2 条，无法比较。");
                return;
            }

            var matchedIds = new HashSet<Guid>();
            var pairs = new List<ShortOverlapMatch>();

            // Ascending length means any candidate cover sits at a later index. A curve can be
            // matched as short against one curve and still act as the cover for an even shorter
            // curve.
            var ranked = curves.OrderBy(x => x.Length).ThenBy(x => x.SelectionOrder).ToList();
            for (int i = 0; i < ranked.Count; i++)
            {
                OverlapCurveItem shortItem = ranked[i];
                for (int j = i + 1; j < ranked.Count; j++)
                {
                    OverlapCurveItem longItem = ranked[j];
                    // Without IncludeEqualLength the cover must be longer by more than tol. With
                    // tol 0.001, lengths 10 and 10.0005 are skipped. With it on, of two equal
                    // curves only the later-ranked one can cover the earlier.
                    if (!settings.IncludeEqualLength && longItem.Length <= shortItem.Length + tol) continue;
                    if (!IsCurveFullyCovered(shortItem.Curve, shortItem.Length, longItem.Curve, longItem.Length, tol, angleSinTol)) continue;
                    if (!matchedIds.Add(shortItem.Object.Id)) break;

                    pairs.Add(new ShortOverlapMatch(shortItem, longItem));
                    // Only the first covering curve found is recorded, so each short curve appears
                    // once.
                    break;
                }
            }

            if (matchedIds.Count == 0)
            {
                RhinoApp.WriteLine("没有找到被长曲线完全覆盖的短曲线。");
                return;
            }

            var moved = 0;
            // The undo stays 0 when nothing is moved, so a select-only run opens no undo record
            // and the finally block skips EndUndoRecord.
            uint undo = 0;
            try
            {
                if (settings.MoveToLayer) undo = doc.BeginUndoRecord("查找短重叠线并移到图层");
                // The finally block turns redraw back on even on the early return taken when the
                // target layer cannot be made.
                doc.Views.RedrawEnabled = false;

                var targetLayer = -1;
                if (settings.MoveToLayer)
                {
                    targetLayer = GetOrCreateLayer(doc, settings.TargetLayer, settings.LayerColor);
                    if (targetLayer < 0) { RhinoApp.WriteLine("无法创建或找到目标图层: " + settings.TargetLayer); return; }

                    foreach (var id in matchedIds)
                    {
                        var rhObj = doc.Objects.FindId(id);
                        if (rhObj == null || rhObj.IsDeleted) continue;
                        var att = rhObj.Attributes.Duplicate();
                        att.LayerIndex = targetLayer;
                        // Setting the colour source to the layer makes moved curves show the
                        // target layer's colour.
                        att.ColorSource = ObjectColorSource.ColorFromLayer;
                        // The moved count includes only successful attribute changes. Ids whose
                        // objects were deleted in the meantime are skipped.
                        if (doc.Objects.ModifyAttributes(id, att, true)) moved++;
                    }
                }

                if (settings.SelectResult)
                {
                    // The result replaces any existing selection instead of adding to it.
                    doc.Objects.UnselectAll();
                    foreach (var id in matchedIds) doc.Objects.Select(id);
                }
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
                if (undo != 0) doc.EndUndoRecord(undo);
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine("完成: 选中 " + selected.Count + " 个对象，参与比较曲线 " + curves.Count + " 条，找到被覆盖的短曲线 " + matchedIds.Count + " 条，移动 " + moved + " 条，跳过无效曲线 " + skippedInvalid + " 条。");
        }

        /// <summary>
        /// Preselected curves are used first. Otherwise the user is prompted for one or more
        /// curves, with group selection on. A cancel returns an empty list, and Distinct drops
        /// repeated objects.
        /// </summary>
        private static List<RhinoObject> PickTargetCurves(RhinoDoc doc)
        {
            var selected = doc.Objects.GetSelectedObjects(false, false)
                .Where(o => o != null && !o.IsDeleted && o.ObjectType == ObjectType.Curve)
                .Distinct()
                .ToList();
            if (selected.Count > 0) return selected;

            var go = new GetObject();
            go.SetCommandPrompt("选择要检查短重叠曲线的对象");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            if (go.GetMultiple(1, 0) != GetResult.Object) return new List<RhinoObject>();

            return go.Objects()
                .Select(x => x.Object())
                .Where(x => x != null && !x.IsDeleted && x.ObjectType == ObjectType.Curve)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// No geometry filter is set, so any object type can donate its layer. The result is the
        /// layer's full path, or null on cancel or when there is no layer.
        /// </summary>
        private static string PickLayerFromObject(RhinoDoc doc)
        {
            var go = new GetObject();
            go.SetCommandPrompt("点选一个对象，从它提取图层");
            go.SubObjectSelect = false;
            if (go.Get() != GetResult.Object) return null;
            var obj = go.Object(0).Object();
            if (obj == null) return null;
            var layer = doc.Layers[obj.Attributes.LayerIndex];
            return layer == null ? null : layer.FullPath;
        }

        /// <summary>
        /// Samples the shorter curve at nine equal arc-length fractions, 0 to 1 in steps of 0.125.
        /// Each sample must lie within tolerance of its closest point on the longer curve, and the
        /// unit tangents there must differ in angle by no more than the limit. Any evaluation that
        /// fails counts as not covered.
        /// </summary>
        private static bool IsCurveFullyCovered(Curve shorter, double shorterLength, Curve longer, double longerLength, double tolerance, double angleSinTolerance)
        {
            if (shorter == null || longer == null || !shorter.IsValid || !longer.IsValid) return false;
            // A quick length test rejects a pair before any sampling.
            if (shorterLength > longerLength + tolerance) return false;

            var sampleParams = new[] { 0.0, 0.125, 0.25, 0.375, 0.5, 0.625, 0.75, 0.875, 1.0 };
            var longerSampleValues = new List<double>();
            
            foreach (double normalized in sampleParams)
            {
                double shortParam;
                if (!shorter.NormalizedLengthParameter(normalized, out shortParam)) return false;

                Point3d p = shorter.PointAt(shortParam);
                double longParam;
                if (!longer.ClosestPoint(p, out longParam)) return false;
                Point3d lp = longer.PointAt(longParam);
                if (p.DistanceTo(lp) > tolerance) return false;

                Vector3d st = shorter.TangentAt(shortParam);
                Vector3d lt = longer.TangentAt(longParam);
                if (!st.Unitize() || !lt.Unitize()) return false;
                // The cross product's length is the sine of the angle between the tangents
                // whatever their direction, so a curve running the other way still matches.
                if (Vector3d.CrossProduct(st, lt).Length > angleSinTolerance) return false;
                
                longerSampleValues.Add(longParam);
            }
            
            // On an open longer curve, the closest-point parameters must run one way. For example,
            // 0.1, 0.3, 0.2 fails, which rejects short curves that fold back along the cover.
            // Closed curves skip this test because parameters may wrap at the seam.
            if (!longer.IsClosed && !IsMonotonic(longerSampleValues, tolerance)) return false;
            return true;
        }

        /// <summary>
        /// Returns true if the sequence never drops, or never rises, by more than the tolerance
        /// between neighbours. Fewer than two values count as monotonic.
        /// </summary>
        private static bool IsMonotonic(List<double> values, double tolerance)
        {
            if (values == null || values.Count < 2) return true;
            
            bool increasing = true;
            bool decreasing = true;
            
            for (int i = 1; i < values.Count; i++)
            {
                if (values[i] < values[i - 1] - tolerance) increasing = false;
                if (values[i] > values[i - 1] + tolerance) decreasing = false;
                if (!increasing && !decreasing) return false;
            }
            return true;
        }

        /// <summary>
        /// A blank path falls back to the default layer name, and an existing full path is returned
        /// at once. Otherwise the path is split on "::", trimmed and cleared of empty segments, and
        /// each missing level is created under the one before it. Only the last level gets the
        /// chosen colour; new intermediate levels are black. For "A::B::C" with only A existing, B
        /// is created black under A and C coloured under B. The result is the deepest index, or -1
        /// if an add fails.
        /// </summary>
        private static int GetOrCreateLayer(RhinoDoc doc, string fullPath, System.Drawing.Color color)
        {
            if (string.IsNullOrWhiteSpace(fullPath)) fullPath = "短重叠线";

            var existing = doc.Layers.FindByFullPath(fullPath, -1);
            if (existing >= 0) return existing;

            var parts = fullPath.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
            // A path made only of separators, such as "::", yields no segments.
            if (parts.Count == 0) return -1;

            var parentIndex = -1;
            var currentPath = "";
            for (int i = 0; i < parts.Count; i++)
            {
                currentPath = currentPath.Length == 0 ? parts[i] : currentPath + "::" + parts[i];
                var index = doc.Layers.FindByFullPath(currentPath, -1);
                if (index >= 0)
                {
                    parentIndex = index;
                    continue;
                }

                var layer = new Layer
                {
                    Name = parts[i],
                    ParentLayerId = parentIndex >= 0 ? doc.Layers[parentIndex].Id : Guid.Empty,
                    Color = i == parts.Count - 1 ? color : System.Drawing.Color.Black
                };
                index = doc.Layers.Add(layer);
                if (index < 0) return -1;
                parentIndex = index;
            }

            return parentIndex;
        }
    }
}
