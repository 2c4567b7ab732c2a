/*
 * Converts hole shapes to and from the names stored in the settings file. Keyhole is the fallback
 * both ways: any unlisted shape is written as "Keyhole", and any unmatched or null text parses as
 * Keyhole.
 */
using System;

namespace Acute.Cmd.KeyholeCutSimpleSettings
{
	public static class HoleShapeKindExtensions
	{
		/// <summary>The value written to the settings file. Not a translation target.</summary>
		public static string ToStorageValue(HoleShapeKind shape)
		{
			switch (shape)
			{
				case HoleShapeKind.Circle: return "Circle";
				case HoleShapeKind.Rectangle: return "Rectangle";
				default: return "Keyhole";
			}
		}

		/// <summary>
		/// Storage names are matched ignoring case; anything else reads as the keyhole.
		/// </summary>
		public static HoleShapeKind Parse(string value)
		{
			if (string.Equals(value, "Circle", StringComparison.OrdinalIgnoreCase)) return HoleShapeKind.Circle;
			if (string.Equals(value, "Rectangle", StringComparison.OrdinalIgnoreCase)) return HoleShapeKind.Rectangle;
			return HoleShapeKind.Keyhole;
		}
	}
}
