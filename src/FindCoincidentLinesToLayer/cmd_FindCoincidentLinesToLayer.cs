/*
 * Finds curves in the selection that trace the same path and moves them to a target layer.
 * Entry.Run shows the native parameter dialog in a loop until it returns OK, storing each round's
 * values in CoincidentLineSettings. A result of 2 lets the user pick a layer from an object and
 * then reopens the dialog. Valid curves are bucketed by quantized length and endpoint midpoint,
 * and only curves that share a bucket are compared point by point. Groups of two or
 * more curves are moved inside one undo record with redraw off. EnsureLoaded must succeed before
 * the dialog is called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Acute.Cmd._AcuteIni;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.FindCoincidentLinesToLayer
{
	internal static class Entry
	{
		/// <summary>
		/// Apart from the settings saved from the dialog, nothing in the document changes until the
		/// target layer is resolved, so every earlier return leaves the model untouched.
		/// </summary>
		public static void Run()
		{
			var doc = RhinoDoc.ActiveDoc;
			if (doc == null)
			{
				RhinoApp.WriteLine("未找到当前 Rhino 文档。");
				return;
			}

			// Loaded first so the dialog opens with the last saved values, or with defaults taken
			// from the document.
			var settings = CoincidentLineSettings.Load(doc);

			string err;
			// The dialog lives in a native library, so without it the command stops before any
			// selection is made.
			if (!CoincidentLineNative.EnsureLoaded(out err))
			{
				Dialogs.ShowMessage(err, "查找重合线");
				return;
			}

			// Repeats while the dialog returns 2, so a layer picked from an object appears in the
			// reopened dialog.
			while (true)
			{
				// Non-deleted layer full paths, sorted case-insensitively and joined with tabs,
				// form the dialog's layer list.
				var layerNames = string.Join("\t", doc.Layers
					.Where(l => l != null && !l.IsDeleted)
					.Select(l => l.FullPath)
					.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase));

				var curLayer = doc.Layers.CurrentLayer;

				// 构建 IO
				var io = new CoincidentLineNative.CoincidentLineIO
				{
					tolerance      = settings.Tolerance,
					moveMode       = settings.MoveMode == CoincidentMoveMode.ExtraOnly ? 1 : 0,
					updateLayerColor = settings.UpdateLayerColor ? 1 : 0,
					selectResult   = settings.SelectResult ? 1 : 0,
					colorR         = CoincidentLineHelpers.ClampColor(settings.ColorR),
					colorG         = CoincidentLineHelpers.ClampColor(settings.ColorG),
					colorB         = CoincidentLineHelpers.ClampColor(settings.ColorB),
					targetLayer    = settings.TargetLayer ?? "",
				};

				int result;
				try
				{
					// io is passed by ref so the dialog writes the edited values back into it; any
					// exception from the call ends the command.
					result = CoincidentLineNative.ShowCoincidentLineDialog(
						ref io, layerNames, curLayer == null ? "" : curLayer.FullPath);
				}
				catch (Exception ex)
				{
					Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "查找重合线");
					return;
				}

				// 0 = OK, 1 = Cancel, 2 = Pick layer from object
				if (result != 0 && result != 1 && result != 2)
					return;

				// 从 io 映射回 settings
				settings.TargetLayer        = (io.targetLayer ?? "").Trim();
				settings.Tolerance          = io.tolerance;
				settings.MoveMode           = io.moveMode == 1 ? CoincidentMoveMode.ExtraOnly : CoincidentMoveMode.MoveAll;
				settings.UpdateLayerColor   = io.updateLayerColor != 0;
				settings.SelectResult       = io.selectResult != 0;
				settings.ColorR             = CoincidentLineHelpers.ClampColor(io.colorR);
				settings.ColorG             = CoincidentLineHelpers.ClampColor(io.colorG);
				settings.ColorB             = CoincidentLineHelpers.ClampColor(io.colorB);
				// Saving happens before the result is checked, so a cancelled dialog still keeps
				// whatever the user entered.
				settings.Save();

				if (result == 1)
					return;

				if (result == 2)
				{
					// A picked path overrides TargetLayer for the next round; a cancelled pick
					// keeps the value from the dialog.
					var pickedLayer = PickLayerFromObject(doc);
					if (!string.IsNullOrWhiteSpace(pickedLayer))
					{
						settings.TargetLayer = pickedLayer;
					}
					continue;
				}

				// result == 0: OK
				break;
			}

			var selected = PickTargetCurves(doc);
			if (selected.Count == 0)
			{
				RhinoApp.WriteLine("没有选中可处理的线。");
				return;
			}

			// A tolerance that is not above a tiny positive threshold, including zero or a
			// negative value, falls back to the model tolerance, never below 0.001. For example,
			// tolerance 0 in a document at 0.0001 gives 0.001.
			var tol = settings.Tolerance > RhinoMath.ZeroTolerance ? settings.Tolerance : Math.Max(doc.ModelAbsoluteTolerance, 0.001);
			var items = new List<CurveItem>();
			int invalidCount = 0;

			// Index i becomes SelectionOrder, so each group can later put the earliest-selected
			// curve first.
			for (int i = 0; i < selected.Count; i++)
			{
				var obj = selected[i];
				if (obj == null || obj.IsDeleted)
					continue;

				var curve = obj.Geometry as Curve;
				if (curve == null || !curve.IsValid)
					continue;

				double length;
				try
				{
					length = curve.GetLength();
				}
				catch
				{
					invalidCount++;
					continue;
				}

				// Curves whose length is at or below the tolerance are counted as invalid and are
				// not compared.
				if (length <= tol)
				{
					invalidCount++;
					continue;
				}

				items.Add(new CurveItem(obj, curve, length, i));
			}

			if (items.Count == 0)
			{
				RhinoApp.WriteLine("选中对象里没有可用于比较的有效曲线。");
				return;
			}

			// Only curves with an identical key are compared exactly, which avoids testing every
			// pair in the selection.
			var buckets = new Dictionary<string, List<CurveItem>>(StringComparer.Ordinal);
			foreach (var item in items)
			{
				var key = BuildBucketKey(item.Curve, item.Length, tol);
				List<CurveItem> bucket;
				if (!buckets.TryGetValue(key, out bucket))
				{
					bucket = new List<CurveItem>();
					buckets[key] = bucket;
				}
				bucket.Add(item);
			}

			var groups = new List<List<CurveItem>>();
			foreach (var bucket in buckets.Values)
			{
				// A bucket holding one curve cannot contain a coincident pair.
				if (bucket.Count < 2)
					continue;

				foreach (var group in BuildCoincidentGroups(bucket, tol))
				{
					if (group.Count <= 1)
						continue;

					// Sorting by selection order makes group[0] the curve selected earliest, which
					// ExtraOnly mode leaves where it is.
					groups.Add(group.OrderBy(x => x.SelectionOrder).ToList());
				}
			}

			if (groups.Count == 0)
			{
				RhinoApp.WriteLine("没有找到完全重合的线。");
				return;
			}

			// The layer is resolved only after a group has been found, so no layer is created when
			// nothing coincides.
			var targetLayerIndex = GetOrCreateLayer(doc, settings);
			if (targetLayerIndex < 0)
			{
				RhinoApp.WriteLine("无法创建或找到目标图层: " + settings.TargetLayer);
				return;
			}

			var moveIds = new HashSet<Guid>();
			foreach (var group in groups)
			{
				// ExtraOnly skips index 0 and MoveAll takes every member. For a group of three,
				// ExtraOnly moves two curves and MoveAll moves three.
				if (settings.MoveMode == CoincidentMoveMode.ExtraOnly)
				{
					for (int i = 1; i < group.Count; i++)
						moveIds.Add(group[i].Object.Id);
				}
				else
				{
					foreach (var item in group)
						moveIds.Add(item.Object.Id);
				}
			}

			if (moveIds.Count == 0)
			{
				RhinoApp.WriteLine("检测到了重合组，但按当前模式没有需要移动的对象。");
				return;
			}

			// All attribute edits share one undo record; the finally block turns redraw back on
			// and closes the record even if an edit throws.
			uint undoRecord = doc.BeginUndoRecord("查找重合线并移到图层");
			int movedCount = 0;
			try
			{
				doc.Views.RedrawEnabled = false;
				foreach (var id in moveIds)
				{
					var rhinoObj = doc.Objects.FindId(id);
					if (rhinoObj == null || rhinoObj.IsDeleted)
						continue;

					// The attributes are duplicated, edited and written back. ColorFromLayer makes
					// each moved curve take the target layer's colour.
					var attr = rhinoObj.Attributes.Duplicate();
					attr.LayerIndex = targetLayerIndex;
					attr.ColorSource = ObjectColorSource.ColorFromLayer;

					if (doc.Objects.ModifyAttributes(id, attr, true))
						movedCount++;
				}

				// The new selection is every id in moveIds, including any whose modification
				// failed.
				if (settings.SelectResult)
				{
					doc.Objects.UnselectAll();
					foreach (var id in moveIds)
						doc.Objects.Select(id);
				}
			}
			finally
			{
				doc.Views.RedrawEnabled = true;
				if (undoRecord != 0)
					doc.EndUndoRecord(undoRecord);
			}

			doc.Views.Redraw();

			// The total counts every member of every group, including members that ExtraOnly
			// leaves in place.
			int totalMatched = groups.Sum(g => g.Count);
			RhinoApp.WriteLine("完成: 选中 " + selected.Count + " 个对象，参与比较曲线 " + items.Count + " 条，重合组 " + groups.Count + " 组，重合曲线总数 " + totalMatched + " 条，移动到图层 '" + settings.TargetLayer + "' 的对象 " + movedCount + " 条，跳过无效曲线 " + invalidCount + " 条。");
		}

		/// <summary>
		/// Uses the current curve selection when there is one; otherwise it prompts for one or more
		/// curves with group selection on. An aborted prompt returns an empty list, which Run
		/// reports.
		/// </summary>
		private static List<RhinoObject> PickTargetCurves(RhinoDoc doc)
		{
			var preselected = doc.Objects.GetSelectedObjects(false, false)
				.Where(o => o != null && !o.IsDeleted && o.ObjectType == ObjectType.Curve)
				.Distinct()
				.ToList();

			if (preselected.Count > 0)
				return preselected;

			var go = new GetObject();
			go.SetCommandPrompt("选择要检查重合关系的线");
			go.GeometryFilter = ObjectType.Curve;
			go.SubObjectSelect = false;
			go.GroupSelect = true;

			if (go.GetMultiple(1, 0) != GetResult.Object)
				return new List<RhinoObject>();

			return go.Objects()
				.Select(x => x.Object())
				.Where(x => x != null && !x.IsDeleted && x.ObjectType == ObjectType.Curve)
				.Distinct()
				.ToList();
		}

		/// <summary>
		/// Returns the full path of the picked object's layer, or null when the pick is cancelled
		/// or the layer cannot be resolved.
		/// </summary>
		private static string PickLayerFromObject(RhinoDoc doc)
		{
			var go = new GetObject();
			go.SetCommandPrompt("点选一个对象，从它提取图层");
			go.SubObjectSelect = false;
			if (go.Get() != GetResult.Object)
				return null;

			var obj = go.Object(0).Object();
			if (obj == null)
				return null;

			var layer = doc.Layers[obj.Attributes.LayerIndex];
			return layer == null ? null : layer.FullPath;
		}

		/// <summary>
		/// Each unused item seeds a group and claims every later unused item that is coincident
		/// with the seed itself, not with other members. With A~B and B~C but A not ~C, the result
		/// is {A,B} and {C}. Singleton groups are returned too, and the caller drops them.
		/// </summary>
		private static List<List<CurveItem>> BuildCoincidentGroups(List<CurveItem> items, double tolerance)
		{
			var groups = new List<List<CurveItem>>();
			var used = new bool[items.Count];

			for (int i = 0; i < items.Count; i++)
			{
				if (used[i])
					continue;

				var a = items[i];
				var group = new List<CurveItem> { a };
				used[i] = true;

				for (int j = i + 1; j < items.Count; j++)
				{
					if (used[j])
						continue;

					var b = items[j];
					if (AreCoincident(a.Curve, a.Length, b.Curve, b.Length, tolerance))
					{
						group.Add(b);
						used[j] = true;
					}
				}

				groups.Add(group);
			}

			return groups;
		}

		/// <summary>
		/// The cheap tests run first: length difference, then bounding boxes, then sampled points.
		/// </summary>
		private static bool AreCoincident(Curve a, double lengthA, Curve b, double lengthB, double tolerance)
		{
			if (a == null || b == null || !a.IsValid || !b.IsValid)
				return false;

			if (Math.Abs(lengthA - lengthB) > tolerance)
				return false;

			var boxA = a.GetBoundingBox(true);
			var boxB = b.GetBoundingBox(true);
			if (!boxA.IsValid || !boxB.IsValid)
				return false;

			// The boxes pass if their corners match either directly or crosswise (min against
			// max); the pair is rejected only when both pairings fail.
			if (boxA.Min.DistanceTo(boxB.Min) > tolerance || boxA.Max.DistanceTo(boxB.Max) > tolerance)
			{
				if (boxA.Min.DistanceTo(boxB.Max) > tolerance || boxA.Max.DistanceTo(boxB.Min) > tolerance)
					return false;
			}

			// Five points at equal fractions of arc length on a are compared with b at the same
			// fraction and at the mirrored fraction, so a curve drawn in the opposite direction
			// still matches. The loop stops once both flags are false.
			double[] sampleParams = { 0.0, 0.25, 0.5, 0.75, 1.0 };
			bool sameDirection = true;
			bool reverseDirection = true;

			foreach (var t in sampleParams)
			{
				var p1 = a.PointAtNormalizedLength(t);
				var p2 = b.PointAtNormalizedLength(t);
				var p3 = b.PointAtNormalizedLength(1.0 - t);

				if (p1.DistanceTo(p2) > tolerance)
					sameDirection = false;

				if (p1.DistanceTo(p3) > tolerance)
					reverseDirection = false;

				if (!sameDirection && !reverseDirection)
					return false;
			}

			return sameDirection || reverseDirection;
		}

		/// <summary>
		/// The key joins the quantized length and the midpoint between the endpoints. Length and
		/// midpoint use a grid of twice the tolerance, at least 1e-6.
		/// For example, with tolerance 0.01 the step is 0.02, so a length of 10.005 gives 500.25
		/// and quantizes to 500.
		/// </summary>
		private static string BuildBucketKey(Curve curve, double length, double tolerance)
		{
			var start = curve.PointAtStart;
			var end = curve.PointAtEnd;
			var mid = new Point3d((start.X + end.X) * 0.5, (start.Y + end.Y) * 0.5, (start.Z + end.Z) * 0.5);

			var gridStep = Math.Max(tolerance * 2.0, 1e-6);
			return Quantize(length, gridStep) + "|" + Quantize(mid.X, gridStep) + "," + Quantize(mid.Y, gridStep) + "," + Quantize(mid.Z, gridStep);
		}

		/// <summary>
		/// Rounds value/step to the nearest integer, with midpoints rounded away from zero. For
		/// example, 0.03 with step 0.02 gives 1.5, which rounds to 2. A step that is not above the
		/// tiny threshold is replaced by 1e-6.
		/// </summary>
		private static long Quantize(double value, double step)
		{
			if (step <= RhinoMath.ZeroTolerance)
				step = 1e-6;
			return (long)Math.Round(value / step, MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// An empty target falls back to the default layer name; the colour comes from the clamped
		/// RGB settings.
		/// </summary>
		private static int GetOrCreateLayer(RhinoDoc doc, CoincidentLineSettings settings)
		{
			var fullPath = string.IsNullOrWhiteSpace(settings.TargetLayer) ? "重合线" : settings.TargetLayer.Trim();
			var color = System.Drawing.Color.FromArgb(CoincidentLineHelpers.ClampColor(settings.ColorR), CoincidentLineHelpers.ClampColor(settings.ColorG), CoincidentLineHelpers.ClampColor(settings.ColorB));
			return EnsureLayerPath(doc, fullPath, color, settings.UpdateLayerColor);
		}

		/// <summary>
		/// Returns an existing layer at the full path, recoloured if requested. Otherwise it walks
		/// the '::' parts, reusing existing ancestors and adding missing layers under the previous
		/// level; only the last part gets the chosen colour, and new intermediate layers are black.
		/// For 'A::B::C' with only A present, B is added in black and C in the chosen colour.
		/// Returns -1 if the path has no parts or an add fails.
		/// </summary>
		private static int EnsureLayerPath(RhinoDoc doc, string fullPath, System.Drawing.Color color, bool updateExistingColor)
		{
			if (string.IsNullOrWhiteSpace(fullPath))
				fullPath = "重合线";

			var existing = doc.Layers.FindByFullPath(fullPath, -1);
			if (existing >= 0)
			{
				if (updateExistingColor)
				{
					var existingLayer = doc.Layers[existing];
					if (existingLayer != null)
					{
						existingLayer.Color = color;
						existingLayer.CommitChanges();
					}
				}
				return existing;
			}

			var parts = fullPath.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries)
				.Select(x => x.Trim())
				.Where(x => !string.IsNullOrWhiteSpace(x))
				.ToList();

			if (parts.Count == 0)
				return -1;

			int parentIndex = -1;
			string currentPath = "";
			for (int i = 0; i < parts.Count; i++)
			{
				currentPath = currentPath.Length == 0 ? parts[i] : currentPath + "::" + parts[i];
				int idx = doc.Layers.FindByFullPath(currentPath, -1);
				if (idx >= 0)
				{
					parentIndex = idx;
					continue;
				}

				var layer = new Layer
				{
					Name = parts[i],
					ParentLayerId = parentIndex >= 0 ? doc.Layers[parentIndex].Id : Guid.Empty,
					Color = i == parts.Count - 1 ? color : System.Drawing.Color.Black
				};

				idx = doc.Layers.Add(layer);
				if (idx < 0)
					return -1;
				parentIndex = idx;
			}

			// At this point parentIndex is the layer for the last path part, whether it was found
			// or newly added.
			if (updateExistingColor && parentIndex >= 0)
			{
				var existingLayer = doc.Layers[parentIndex];
				if (existingLayer != null)
				{
					existingLayer.Color = color;
					existingLayer.CommitChanges();
				}
			}

			return parentIndex;
		}

	}

	/// <summary>
	/// Settings are stored as eight plain-text lines in the user profile, in the order Save writes
	/// them.
	/// </summary>
	public class CoincidentLineSettings
	{
		private static readonly string SettingsPath = AcuteIni.FromUserProfile(".rhino_find_coincident_lines_settings.txt");

		public string TargetLayer { get; set; }
		public double Tolerance { get; set; }
		public CoincidentMoveMode MoveMode { get; set; }
		public bool UpdateLayerColor { get; set; }
		public bool SelectResult { get; set; }
		public int ColorR { get; set; }
		public int ColorG { get; set; }
		public int ColorB { get; set; }

		/// <summary>
		/// Starts from defaults built from the document: a layer under the current layer, tolerance
		/// of at least 0.001, and red. Each field is overridden only when its line exists and
		/// parses, with move mode clamped to 0 or 1 and colours to 0..255. A read error keeps the
		/// fields already applied.
		/// </summary>
		public static CoincidentLineSettings Load(RhinoDoc doc)
		{
			var currentLayer = doc?.Layers?.CurrentLayer;
			var defaults = new CoincidentLineSettings
			{
				TargetLayer = currentLayer == null ? "重合线" : currentLayer.FullPath + "::重合线",
				Tolerance = Math.Max(doc?.ModelAbsoluteTolerance ?? 0.01, 0.001),
				MoveMode = CoincidentMoveMode.MoveAll,
				UpdateLayerColor = false,
				SelectResult = true,
				ColorR = 255,
				ColorG = 0,
				ColorB = 0
			};

			if (!File.Exists(SettingsPath))
				return defaults;

			try
			{
				var lines = File.ReadAllLines(SettingsPath);
				if (lines.Length >= 1 && !string.IsNullOrWhiteSpace(lines[0]))
					defaults.TargetLayer = lines[0].Trim();
				if (lines.Length >= 2 && double.TryParse(lines[1], out var tolerance))
					defaults.Tolerance = tolerance;
				if (lines.Length >= 3 && int.TryParse(lines[2], out var moveMode))
					defaults.MoveMode = (CoincidentMoveMode)Math.Max(0, Math.Min(1, moveMode));
				if (lines.Length >= 4 && bool.TryParse(lines[3], out var updateColor))
					defaults.UpdateLayerColor = updateColor;
				if (lines.Length >= 5 && bool.TryParse(lines[4], out var selectResult))
					defaults.SelectResult = selectResult;
				if (lines.Length >= 6 && int.TryParse(lines[5], out var colorR))
					defaults.ColorR = CoincidentLineHelpers.ClampColor(colorR);
				if (lines.Length >= 7 && int.TryParse(lines[6], out var colorG))
					defaults.ColorG = CoincidentLineHelpers.ClampColor(colorG);
				if (lines.Length >= 8 && int.TryParse(lines[7], out var colorB))
					defaults.ColorB = CoincidentLineHelpers.ClampColor(colorB);
			}
			catch
			{
			}

			return defaults;
		}

		/// <summary>
		/// Values are written in the current culture, which Load's TryParse also uses. Write errors
		/// are ignored, so the settings may not persist.
		/// </summary>
		public void Save()
		{
			try
			{
				File.WriteAllLines(SettingsPath, new[]
				{
					TargetLayer ?? "",
					Tolerance.ToString(),
					((int)MoveMode).ToString(),
					UpdateLayerColor.ToString(),
					SelectResult.ToString(),
					ColorR.ToString(),
					ColorG.ToString(),
					ColorB.ToString()
				});
			}
			catch
			{
			}
		}
	}

	public static class CoincidentLineNative
	{
		/// <summary>
		/// Field order and types must match the native side's layout. targetLayer is an inline
		/// 512-character buffer, so it holds at most 511 characters plus the terminator.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct CoincidentLineIO
		{
			public double tolerance;
			public int moveMode;
			public int updateLayerColor;
			public int selectResult;
			public int colorR;
			public int colorG;
			public int colorB;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
			public string targetLayer;
		}

		[DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
		public static extern int ShowCoincidentLineDialog(
			ref CoincidentLineIO io,
			string layerNamesTsv,
			string currentLayer);

		// LoadLibraryW: returns IntPtr.Zero on failure
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern IntPtr LoadLibraryW([MarshalAs(UnmanagedType.LPWStr)] string lpLibFileName);

		/// <summary>
		/// Set once a load succeeds; every later call returns at once.
		/// </summary>
		private static bool _loaded = false;

		/// <summary>
		/// Tries the ACUTERH_DIR environment variable first, then this assembly's folder and its
		/// AcuteRH subfolder, then fixed folders. The first AcuteRHEngine.dll that exists and
		/// loads wins. Loading it before the DllImport call lets that call bind to the module
		/// already in memory.
		/// </summary>
		public static bool EnsureLoaded(out string err)
		{
			err = null;
			if (_loaded) return true;

			var candidates = new System.Collections.Generic.List<string>();
			var env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
			if (!string.IsNullOrEmpty(env)) candidates.Add(env);
			try
			{
				var here = System.IO.Path.GetDirectoryName(typeof(CoincidentLineNative).Assembly.Location);
				if (!string.IsNullOrEmpty(here))
				{
					candidates.Add(here);
					candidates.Add(System.IO.Path.Combine(here, "AcuteRH"));
				}
			}
			catch { }
			candidates.Add(@"E:\AcuteRH\bin");
			candidates.Add(@"C:\Acute\Rhino\bin");
			candidates.Add(@"D:\AcuteRH\bin");
			candidates.Add(@"E:\Scripts\AcuteRH\bin");

			foreach (var dir in candidates)
			{
				try
				{
					var path = System.IO.Path.Combine(dir, "AcuteRHEngine.dll");
					if (!System.IO.File.Exists(path)) continue;
					if (LoadLibraryW(path) != IntPtr.Zero)
					{
						_loaded = true;
						return true;
					}
				}
				catch { }
			}

			err = "找不到 AcuteRHEngine.dll，无法打开参数面板。";
			return false;
		}
	}

	/// <summary>
	/// Holds an object together with its curve, its precomputed length and its index in the
	/// selection list.
	/// </summary>
	public class CurveItem
	{
		public CurveItem(RhinoObject obj, Curve curve, double length, int selectionOrder)
		{
			Object = obj;
			Curve = curve;
			Length = length;
			SelectionOrder = selectionOrder;
		}

		public RhinoObject Object { get; }
		public Curve Curve { get; }
		public double Length { get; }
		public int SelectionOrder { get; }
	}

	public static class CoincidentLineHelpers
	{
		/// <summary>
		/// For example, 300 becomes 255 and -5 becomes 0.
		/// </summary>
		public static int ClampColor(int value)
		{
			return Math.Max(0, Math.Min(255, value));
		}
	}
}
