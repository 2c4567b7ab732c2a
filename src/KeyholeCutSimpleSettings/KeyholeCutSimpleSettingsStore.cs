/*
 * Keeps the hole parameters in a text file in the user profile, one value per line. Load starts
 * from the defaults and overrides only values that parse and are positive. A missing file, a bad
 * line or a read error therefore leaves the defaults in place. Save writes the shape name, then
 * six numbers in a fixed order, and ignores write errors.
 */
using System.IO;

namespace Acute.Cmd.KeyholeCutSimpleSettings
{
	/// <summary>Keyhole hole parameters remembered between sessions.</summary>
	public class KeyholeCutSimpleSettingsStore
	{
		static readonly string SettingsPath = Acute.Cmd._AcuteIni.AcuteIni.FromUserProfile(".rhino_keyhole_cut_simple_settings.txt");

		public HoleShapeKind Shape { get; set; }
		public double TopRadius { get; set; } = 2.0;
		public double BottomRadius { get; set; } = 5.0;
		public double CenterDistance { get; set; } = 10.0;
		public double CircleRadius { get; set; } = 5.0;
		public double RectWidth { get; set; } = 10.0;
		public double RectHeight { get; set; } = 4.0;

		public static KeyholeCutSimpleSettingsStore Load()
		{
			KeyholeCutSimpleSettingsStore store = new KeyholeCutSimpleSettingsStore();
			try
			{
				if (!File.Exists(SettingsPath)) return store;
				string[] lines = File.ReadAllLines(SettingsPath);

				// 旧格式只有钥匙孔三个参数，第一行是数字：原样读出来，形状取钥匙孔。
				// 新格式第一行是形状名。
				double legacyTop;
				// A first line of 0 or a negative number is not treated as legacy; it falls
				// through to Parse, which reads it as keyhole. For example, lines "3", "6" and
				// "12" load top 3, bottom 6 and distance 12, with circle and rectangle defaults.
				if (lines.Length > 0 && double.TryParse(lines[0], out legacyTop) && legacyTop > 0)
				{
					store.Shape = HoleShapeKind.Keyhole;
					store.TopRadius = legacyTop;
					double bottom;
					if (lines.Length > 1 && double.TryParse(lines[1], out bottom) && bottom > 0) store.BottomRadius = bottom;
					double distance;
					if (lines.Length > 2 && double.TryParse(lines[2], out distance) && distance > 0) store.CenterDistance = distance;
					return store;
				}

				if (lines.Length > 0) store.Shape = HoleShapeKindExtensions.Parse(lines[0]);
				double topRadius;
				// Each index is one past the legacy layout, because index 0 holds the shape.
				if (lines.Length > 1 && double.TryParse(lines[1], out topRadius) && topRadius > 0) store.TopRadius = topRadius;
				double bottomRadius;
				if (lines.Length > 2 && double.TryParse(lines[2], out bottomRadius) && bottomRadius > 0) store.BottomRadius = bottomRadius;
				double centerDistance;
				if (lines.Length > 3 && double.TryParse(lines[3], out centerDistance) && centerDistance > 0) store.CenterDistance = centerDistance;
				double circleRadius;
				if (lines.Length > 4 && double.TryParse(lines[4], out circleRadius) && circleRadius > 0) store.CircleRadius = circleRadius;
				double width;
				if (lines.Length > 5 && double.TryParse(lines[5], out width) && width > 0) store.RectWidth = width;
				double height;
				if (lines.Length > 6 && double.TryParse(lines[6], out height) && height > 0) store.RectHeight = height;
			}
			catch { }
			return store;
		}

		public void Save()
		{
			try
			{
				// The order must match the indexes Load reads: shape, top, bottom, distance,
				// circle, width, height.
				string[] v = new string[]
				{
					HoleShapeKindExtensions.ToStorageValue(Shape),
					TopRadius.ToString(),
					BottomRadius.ToString(),
					CenterDistance.ToString(),
					CircleRadius.ToString(),
					RectWidth.ToString(),
					RectHeight.ToString()
				};
				// WriteAllLines replaces the whole file each time.
				File.WriteAllLines(SettingsPath, v);
			}
			catch { }
		}
	}
}
