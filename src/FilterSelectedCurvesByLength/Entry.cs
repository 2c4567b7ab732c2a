/*
 * Selects, from the chosen curves, those whose length is within a tolerance of a target length.
 * Run loads LengthFilterSettings and shows a native dialog that edits and saves them. It then
 * takes curves from the selection or a prompt and replaces the selection with the matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Eto.Forms;
using Eto.Drawing;
using System.Runtime.InteropServices;
using Acute.Cmd._AcuteIni;

namespace Acute.Cmd.FilterSelectedCurvesByLength
{
	internal static class Entry
	{
		public static void Run()
		{
			var doc = RhinoDoc.ActiveDoc;
			if (doc == null)
			{
				RhinoApp.WriteLine("未找到当前 Rhino 文档。");
				return;
			}

			var settings = LengthFilterSettings.Load(doc);

			// 显示原生参数面板
			if (!ShowLengthFilterDialog(doc, settings))
			{
				return;
			}

			// 取目标曲线，仅处理曲线
			var targets = GetTargetCurves(doc);
			if (targets.Count == 0)
			{
				RhinoApp.WriteLine("没有选中可处理的曲线。");
				return;
			}

			// A tolerance that is not above a tiny positive threshold falls back to the model
			// tolerance, never below 0.01. For example, with target 50 and tolerance 0.01, a curve
			// of 50.008 matches and one of 50.02 does not.
			double tol = settings.Tolerance > RhinoMath.ZeroTolerance ? settings.Tolerance : Math.Max(doc.ModelAbsoluteTolerance, 0.01);
			var matchedIds = new List<Guid>();
			int invalidCount = 0;

			foreach (var obj in targets)
			{
				if (obj == null || obj.IsDeleted) continue;
				var crv = obj.Geometry as Curve;
				// Invalid geometry is counted here, while null or deleted objects are skipped
				// without counting.
				if (crv == null || !crv.IsValid)
				{
					invalidCount++;
					continue;
				}

				double len;
				try { len = crv.GetLength(); } catch { invalidCount++; continue; }

				if (Math.Abs(len - settings.TargetLength) <= tol)
					matchedIds.Add(obj.Id);
			}

			// The selection is cleared even when nothing matched, which leaves nothing selected.
			doc.Objects.UnselectAll();
			foreach (var id in matchedIds)
				doc.Objects.Select(id);

			doc.Views.Redraw();
			RhinoApp.WriteLine("完成: 参与比较 " + targets.Count + " 条曲线，目标长度 " + settings.TargetLength.ToString("0.###") + "，容差 " + tol.ToString("0.###") + "，匹配到 " + matchedIds.Count + " 条，跳过无效曲线 " + invalidCount + " 条。");
		}

		/// <summary>
		/// Prefers the existing curve selection and otherwise prompts; a cancelled prompt returns
		/// an empty list.
		/// </summary>
		private static List<RhinoObject> GetTargetCurves(RhinoDoc doc)
		{
			var preselected = doc.Objects.GetSelectedObjects(false, false).Where(o => o != null && !o.IsDeleted && o.ObjectType == ObjectType.Curve).Distinct().ToList();
			if (preselected.Count > 0) return preselected;

			var go = new GetObject();
			go.SetCommandPrompt("选择要按长度筛选的曲线");
			go.GeometryFilter = ObjectType.Curve;
			go.SubObjectSelect = false;
			go.GroupSelect = true;
			if (go.GetMultiple(1, 0) != GetResult.Object) return new List<RhinoObject>();
			return go.Objects().Select(x => x.Object()).Where(x => x != null && !x.IsDeleted && x.ObjectType == ObjectType.Curve).Distinct().ToList();
		}

		// 显示原生参数面板
		private static bool ShowLengthFilterDialog(RhinoDoc doc, LengthFilterSettings settings)
		{
			// Returns true only when the dialog returns 0. Result 1 still copies and saves the
			// edited values before returning false; any other result discards them.
			string err;
			if (!CurveLenFilterNative.EnsureLoaded(out err))
			{
				Rhino.UI.Dialogs.ShowMessage(err, "按长度筛选已选曲线");
				return false;
			}

			var io = new CurveLenFilterNative.CurveLenFilterIO
			{
				targetLen = settings.TargetLength,
				tolerance = settings.Tolerance
			};

			int r;
			try
			{
				r = CurveLenFilterNative.ShowCurveLenFilterDialog(ref io);
			}
			catch (Exception ex)
			{
				Rhino.UI.Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "按长度筛选已选曲线");
				return false;
			}

			if (r == 1)
			{
				settings.TargetLength = io.targetLen;
				settings.Tolerance = io.tolerance;
				settings.Save();
				return false;
			}
			if (r != 0) return false; // 取消

			settings.TargetLength = io.targetLen;
			settings.Tolerance = io.tolerance;
			settings.Save();
			return true;
		}
	}
}
