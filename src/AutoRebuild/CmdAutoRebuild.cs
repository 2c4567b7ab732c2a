/*
 * Keeps the curve-rebuild settings in a key=value text file and lets the user edit them in a
 * dialog exported by a native library. ShowDialog first has ArNative.EnsureLoaded find and load
 * that library, copies the settings into a struct passed by reference to the native dialog, and on
 * return codes 0 or 1 copies the edited values back and saves them. Load and Save swallow every
 * I/O failure, so a missing or unreadable file gives defaults and a failed write goes unreported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Acute.Cmd._AcuteIni;

namespace Acute.Cmd.AutoRebuild
{
    /// <summary>
    /// per-machine config for RhinoAutoRebuild (incl. whether arc3 lines are treated as noise too).
    /// stored as RhinoAutoRebuild.txt
    /// (newline-separated key=value)
    /// </summary>
    public class ArConfig
    {
        /// <summary>
        /// Computed once, when the class is first used.
        /// </summary>
        static readonly string FilePath = AcuteIni.PathOf("RhinoAutoRebuild.txt");

        /// <summary>
        /// These defaults stay in effect whenever a key is absent or fails the checks in Load.
        /// </summary>
        public double Angle = 15.0;
        public double Tol = 0.05;
        public int MaxPts = 60;
        public bool JoinFirst = true;
        public bool Exact = true;
        public bool Replace = true;
        /// <summary>
        /// whether 3-point arc (LineArc3Point) members count as noise, too.
        /// </summary>
        public bool SkipArc3 = false;

        /// <summary>
        /// get config.
        /// </summary>
        public static ArConfig Load()
        {
            var c = new ArConfig();
            try
            {
                if (!System.IO.File.Exists(FilePath)) return c;
                var kv = new Dictionary<string, string>();
                foreach (var line in System.IO.File.ReadAllLines(FilePath))
                {
                    // Splits at the first '=', so a value may itself contain '='; lines without
                    // '=' or starting with it are skipped, a later duplicate key overwrites an
                    // earlier one, and keys are not trimmed, so " angle" would not match.
                    int i = line.IndexOf('=');
                    if (i > 0) kv[line.Substring(0, i)] = line.Substring(i + 1);
                }
                string v;
                double d;
                int n;
                // Parsed with the invariant culture to match Save; a non-positive angle or tol, or
                // maxPts below 4, keeps the default, e.g. "tol=0" leaves Tol at 0.05.
                if (kv.TryGetValue("angle", out v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d > 0) c.Angle = d;
                if (kv.TryGetValue("tol", out v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d > 0) c.Tol = d;
                if (kv.TryGetValue("maxPts", out v) && int.TryParse(v, out n) && n >= 4) c.MaxPts = n;
                // Only exactly "1" after trimming means true; any other present value, such as
                // "true", sets the flag to false.
                if (kv.TryGetValue("joinFirst", out v)) c.JoinFirst = v.Trim() == "1";
                if (kv.TryGetValue("exact", out v)) c.Exact = v.Trim() == "1";
                if (kv.TryGetValue("replace", out v)) c.Replace = v.Trim() == "1";
                if (kv.TryGetValue("skipArc3", out v)) c.SkipArc3 = v.Trim() == "1";
            }
            catch { }
            // If reading throws, whatever was parsed before the exception, or the plain defaults,
            // is returned.
            return c;
        }

        // save config
        public void Save()
        {
            try
            {
                // The "R" round-trip format lets Load read back the same double, and flags are
                // written as 1/0 to match Load's check.
                System.IO.File.WriteAllLines(FilePath, new[]
                {
                    "angle=" + Angle.ToString("R", CultureInfo.InvariantCulture),
                    "tol=" + Tol.ToString("R", CultureInfo.InvariantCulture),
                    "maxPts=" + MaxPts,
                    "joinFirst=" + (JoinFirst ? 1 : 0),
                    "exact=" + (Exact ? 1 : 0),
                    "replace=" + (Replace ? 1 : 0),
                    "skipArc3=" + (SkipArc3 ? 1 : 0)
                });
            }
            catch { }
        }
    }

    /// <summary>
    ///  param ui.
    /// </summary>
    public static class ArUi
    {
        /// <summary>
        /// try to show param dialog.
        /// </summary>
        /// <returns>true if user click run, false if cancelled.</returns>
        public static bool ShowDialog(ArConfig c)
        {
            string err;
            // Loading the library by full path first lets the later DllImport by bare file name
            // bind to the module already in the process instead of searching the default DLL path.
            if (!ArNative.EnsureLoaded(out err))
            {
                Dialogs.ShowMessage(err, "自动重建曲线");
                return false;
            }
            var io = new ArNative.AutoRebuildIO
            {
                angle = c.Angle,
                tol = c.Tol,
                maxPts = c.MaxPts,
                joinFirst = c.JoinFirst ? 1 : 0,
                exact = c.Exact ? 1 : 0,
                replace = c.Replace ? 1 : 0,
                skipArc3 = c.SkipArc3 ? 1 : 0
            };
            int r;
            // A failure of the native call, such as a missing entry point, is shown and treated
            // like a cancel.
            try { r = ArNative.ShowAutoRebuildDialog(ref io); }
            catch (Exception ex)
            {
                Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "自动重建曲线");
                return false;
            }
            // Codes 0 and 1 both take and save the edited values, but only 0 makes ShowDialog
            // return true; any other code leaves c untouched.
            if (r == 0 || r == 1)
            {
                c.Angle = io.angle;
                c.Tol = io.tol;
                c.MaxPts = io.maxPts;
                c.JoinFirst = io.joinFirst != 0;
                c.Exact = io.exact != 0;
                c.Replace = io.replace != 0;
                c.SkipArc3 = io.skipArc3 != 0;
                c.Save();
            }
            return r == 0;
        }
    }

    /// <summary>
    /// context for AcuteRHEngine, mostly for param ui.
    /// </summary>
    public static class ArNative
    {
        // using API
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryW(string p);
        /// <summary>
        /// Set only after a successful LoadLibraryW, so later calls skip probing.
        /// </summary>
        static bool _loaded = false;

        /// <summary>
        /// user param.
        /// </summary>
        public struct AutoRebuildIO
        {
            /// <summary>
            /// A C# struct has sequential layout by default, so field order and types define what
            /// the native side reads; reserved2 is left at 0 by the initializer in ShowDialog.
            /// </summary>
            public double angle, tol;
            public int maxPts, joinFirst, exact, replace, skipArc3;
            public int reserved2;               // reserved, keep 0
        }
        /// <summary>
        /// engine entrance, show param dialog.
        /// </summary>
        /// <returns>user action.</returns>
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowAutoRebuildDialog(ref AutoRebuildIO io);

        /// <summary>
        /// try load engine dll.
        /// </summary>
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;
            // in case env var missing, fall back to known installs
            var cands = new List<string>();
            // Probe order: the environment variable, then the add-in's own folder and its AcuteRH
            // subfolder, then fixed folders; the first folder holding a loadable file wins.
            var env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) cands.Add(env);
            try
            {
                // Location can be empty, e.g. for an assembly loaded from bytes, hence the empty
                // check and the try.
                var asm = typeof(ArNative).Assembly.Location;
                var dir = System.IO.Path.GetDirectoryName(asm);
                if (!string.IsNullOrEmpty(dir)) { cands.Add(dir); cands.Add(System.IO.Path.Combine(dir, "AcuteRH")); }
            }
            catch { }
            cands.Add(@"E:\AcuteRH\bin");
            cands.Add(@"C:\Acute\Rhino\bin");
            cands.Add(@"D:\AcuteRH\bin");
            cands.Add(@"E:\Scripts\AcuteRH\bin");
            foreach (var d in cands)
            {
                try
                {
                    var p = System.IO.Path.Combine(d, "AcuteRHEngine.dll");
                    // A zero handle, such as from a wrong-bitness file or a missing dependency,
                    // moves on to the next candidate.
                    if (System.IO.File.Exists(p) && LoadLibraryW(p) != IntPtr.Zero) { _loaded = true; return true; }
                }
                catch { }
            }
            err = "找不到 AcuteRHEngine.dll，打不开参数窗。";
            return false;
        }
    }
}
