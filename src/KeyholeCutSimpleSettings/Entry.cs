/*
 * Shows the native hole-parameter dialog, seeded from the saved settings, and stores the values it
 * returns. The store is loaded before the engine is checked. Values are saved on both OK and
 * Cancel, but only OK prints a confirmation. An engine error or an exception saves nothing.
 */
using System;
using Rhino;
using Rhino.UI;
using Acute.Cmd.KeyholeCutSimple;

namespace Acute.Cmd.KeyholeCutSimpleSettings
{
	internal static class Entry
	{
		public static void Run()
		{
			KeyholeCutSimpleSettingsStore store = KeyholeCutSimpleSettingsStore.Load();
			string err;
			if (!KeyholeCutNative.EnsureLoaded(out err))
			{
				Dialogs.ShowMessage(err, "截图孔参数设置");
				return;
			}

			KeyholeCutNative.KeyholeCutIO io = new KeyholeCutNative.KeyholeCutIO();
			io.topRadius = store.TopRadius;
			io.bottomRadius = store.BottomRadius;
			io.centerDistance = store.CenterDistance;
			io.circleRadius = store.CircleRadius;
			io.rectWidth = store.RectWidth;
			io.rectHeight = store.RectHeight;
			io.shape = (int)store.Shape;
			io.mode = 0;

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

			// 0 = OK, 1 = Cancel; anything else is an engine error.
			if (rc != 0 && rc != 1) return;

			// Cancel also reaches this point, so whatever io holds after a cancel is written back.
			store.Shape = (HoleShapeKind)io.shape;
			store.TopRadius = io.topRadius;
			store.BottomRadius = io.bottomRadius;
			store.CenterDistance = io.centerDistance;
			store.CircleRadius = io.circleRadius;
			store.RectWidth = io.rectWidth;
			store.RectHeight = io.rectHeight;
			store.Save();

			if (rc == 0) RhinoApp.WriteLine("截图孔参数已保存。");
		}
	}
}
