/*
 * Entry.Run hands control to TextToolsRunner. TextToolsNative declares the dialog functions
 * exported by the native engine library and preloads that library. Callers should call
 * EnsureLoaded first: once LoadLibraryW has loaded the file from a found folder, later calls into
 * the same module name resolve to that loaded copy.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Acute.Cmd.TextTools
{
    internal static class Entry
    {
        public static void Run()
        {
            TextToolsRunner.Run();
        }
    }
    public static class TextToolsNative
    {
        static bool _loaded;

        /// <summary>
        /// Layout must match the native struct field for field. The struct is passed by ref so the
        /// dialogs can write edited values back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct TextSerialIO
        {
            /// <summary>
            /// ByValTStr stores fixed inline buffers of 128, 128 and 256 characters. Longer strings
            /// are cut to fit, including the terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string startText;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string fontName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string layerName;
            public double height;
            public uint color;
            public int step;
            public int numbering;
            public int toCurves;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryW(string p);

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowTextToolsHub();

        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowTextSerialDialog(ref TextSerialIO io, string layerNamesTsv);

        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowQuickTextDialog(ref TextSerialIO io, string layerNamesTsv);

        public static bool EnsureLoaded(out string err)
        {
            err = null;
            // Set only after a successful load, so a failed search is tried again on the next
            // call.
            if (_loaded) return true;
            var dirs = new List<string>();
            // Folders are tried in order: the environment-variable folder first, then the
            // assembly's folder and its AcuteRH subfolder, then the fixed folders.
            string env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) dirs.Add(env);
            try
            {
                string me = Path.GetDirectoryName(typeof(TextToolsNative).Assembly.Location);
                if (!string.IsNullOrEmpty(me)) { dirs.Add(me); dirs.Add(Path.Combine(me, "AcuteRH")); }
            }
            catch { }
            dirs.Add(@"E:\AcuteRH\bin");
            dirs.Add(@"C:\Acute\Rhino\bin");
            dirs.Add(@"D:\AcuteRH\bin");
            dirs.Add(@"E:\Scripts\AcuteRH\bin");
            foreach (var d in dirs)
            {
                try
                {
                    var p = Path.Combine(d, "AcuteRHEngine.dll");
                    if (!File.Exists(p)) continue;
                    // A zero handle means loading failed, and the search moves on to the next
                    // folder.
                    if (LoadLibraryW(p) != IntPtr.Zero) { _loaded = true; return true; }
                }
                catch { }
            }
            // Reached only when no folder held a loadable copy. The message is returned to the
            // caller.
            err = "找不到 AcuteRHEngine.dll。请确认 C:\\Acute\\Rhino\\bin 下有它，然后重启 Rhino。";
            return false;
        }
    }
}
