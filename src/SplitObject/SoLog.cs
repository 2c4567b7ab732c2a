/*
 * Diagnostic log of the split-object command: timestamped lines appended to ri\splitobject.log
 * beside the plug-in assembly, and a request to the plug-in's logger (found by reflection) to
 * mirror its logs. Both return at once unless diagnostics are enabled, and swallow every error.
 */
using System;
using System.IO;

namespace Acute.Cmd.SplitObject
{
    public static class SoLog
    {
        public static void Write(string line)
        {
            if (!Acute.Cmd._AcuteDiag.AcuteDiag.Enabled) return;
            try
            {
                string dir = Path.GetDirectoryName(typeof(SoLog).Assembly.Location);
                if (string.IsNullOrEmpty(dir)) return;
                dir = Path.Combine(dir, "ri");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "splitobject.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch { }
        }

        public static void Mirror()
        {
            if (!Acute.Cmd._AcuteDiag.AcuteDiag.Enabled) return;
            try
            {
                Type t = typeof(SoLog).Assembly.GetType("Acute.AcuteLog");
                System.Reflection.MethodInfo m = t == null ? null
                    : t.GetMethod("MirrorAsync", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (m != null) m.Invoke(null, new object[] { "分割对象" });
            }
            catch { }
        }
    }
}
