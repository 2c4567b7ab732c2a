/*
 * Appends timestamped diagnostic lines to a log file in a folder beside the plug-in assembly, and
 * can ask a logger found by reflection to mirror its output. Both methods return at once unless
 * diagnostics are enabled, and they ignore every exception.
 */
using System;
using System.IO;

namespace Acute.Cmd.LayerManager
{
	public static class LmLog
	{
		public static void Write(string line)
		{
			if (!Acute.Cmd._AcuteDiag.AcuteDiag.Enabled) return;
			try
			{
				string dir = Path.GetDirectoryName(typeof(LmLog).Assembly.Location);
				if (string.IsNullOrEmpty(dir)) return;
				string log = Path.Combine(dir, "ri");
				Directory.CreateDirectory(log);
				File.AppendAllText(Path.Combine(log, "layermanager.log"),
					DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
			}
			catch { }
		}

		public static void Mirror()
		{
			if (!Acute.Cmd._AcuteDiag.AcuteDiag.Enabled) return;
			try
			{
				// The type and method are looked up by name at run time, so if either is absent
				// the mirror is silently skipped.
				Type t = typeof(LmLog).Assembly.GetType("Acute.AcuteLog");
				System.Reflection.MethodInfo m = t == null ? null
					: t.GetMethod("MirrorAsync", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
				if (m != null) m.Invoke(null, new object[] { "图层管理" });
			}
			catch { }
		}
	}
}
