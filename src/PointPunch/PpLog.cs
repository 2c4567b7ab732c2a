/*
 * Writes optional timestamped diagnostic lines and finds the native engine library that shows the
 * point-punch parameter dialog. Every logging entry point checks the diagnostic flag first and
 * swallows all exceptions, so logging never changes how a command behaves. EnsureLoaded must
 * succeed before ShowPointPunchDialog is called. It loads the engine by full path from a list of
 * candidate folders, so the PInvoke then binds to that module. A successful load is remembered for
 * the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute.Cmd.PointPunch
{
    /// <summary>指定点开孔诊断日志：写入程序集目录下 ri/pointpunch.log。诊断关闭时不写。</summary>
    public static class PpLog
    {
        public static void Write(string line)
        {
            if (!_AcuteDiag.AcuteDiag.Enabled) return;
            try
            {
                // The log lives in a ri subfolder beside this assembly; if the assembly location
                // gives no directory, the line is dropped silently.
                string bin = Path.GetDirectoryName(typeof(PpLog).Assembly.Location);
                if (string.IsNullOrEmpty(bin)) return;
                string dir = Path.Combine(bin, "ri");
                // CreateDirectory does nothing when the folder already exists, so each call can
                // append without checking first.
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "pointpunch.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch { /* 纯诊断用，永不抬升 */ }
        }

        /// <summary>诊断开启时转交 PointPunchEngine.LogBegin 记录。</summary>
        internal static void Begin(object ctx) { if (!_AcuteDiag.AcuteDiag.Enabled) return; try { PointPunchEngine.LogBegin(ctx); } catch { } }

        /// <summary>通过反射调用 Acute.AcuteLog.MirrorAsync 镜像「指定点开孔」日志；诊断关闭时直接跳过反射。</summary>
        public static void Mirror()
        {
            if (!_AcuteDiag.AcuteDiag.Enabled) return;
            try
            {
                // The type and method are found by name through reflection, so a missing one means
                // no mirroring rather than a load error; the method must be static and take a
                // single string.
                var log = typeof(PpLog).Assembly.GetType("Acute.AcuteLog");
                var mi = log == null ? null : log.GetMethod("MirrorAsync", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (mi != null) mi.Invoke(null, new object[] { "指定点开孔" });
            }
            catch { }
        }
    }

    /// <summary>C++ 原生实现的 PInvoke 声明及引擎 dll 的加载。</summary>
    public static class PointPunchNative
    {
        private static bool _loaded;

        /// <summary>
        /// Field order and types must match the native struct exactly, because Sequential layout
        /// marshals fields in declaration order: the doubles, then the integer flags, then
        /// lineAngle last.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PointPunchIO
        {
            public double holeDia, dia2, slotLen, roundLen, centerDist, holeAngle, margin;
            public int shape, pickMode, alignMode, flipKeyhole, through;
            public int faceCount, multiFace, cutSurface, keepCurves, deleteSource, deleteGuides;
            public int createGroup, selectCreated;
            public double lineAngle;
        }

        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string p);

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowPointPunchDialog(ref PointPunchIO io);

        public static bool EnsureLoaded(out string err)
        {
            err = null;
            // Once a candidate has loaded, later calls return at once without searching again.
            if (_loaded) return true;
            var dirs = new List<string>();
            // Search order is the environment-variable folder, then this assembly's folder and its
            // AcuteRH subfolder, then fixed install folders; the first folder holding a
            // loadable dll wins.
            string env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) dirs.Add(env);
            try
            {
                string bin = Path.GetDirectoryName(typeof(PointPunchNative).Assembly.Location);
                if (!string.IsNullOrEmpty(bin))
                {
                    dirs.Add(bin);
                    dirs.Add(Path.Combine(bin, "AcuteRH"));
                }
            }
            catch { }
            dirs.Add(@"E:\AcuteRH\bin");
            dirs.Add(@"C:\Acute\Rhino\bin");
            dirs.Add(@"D:\AcuteRH\bin");
            dirs.Add(@"E:\Scripts\AcuteRH\bin");
            foreach (var dir in dirs)
            {
                try
                {
                    string path = Path.Combine(dir, "AcuteRHEngine.dll");
                    // LoadLibraryW returns a null handle on failure, so a file that exists but
                    // cannot load moves the search on to the next folder.
                    if (File.Exists(path) && LoadLibraryW(path) != IntPtr.Zero)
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
}
