/*
 * Declares the native toolbox host's entry points and loads its library from a list of candidate
 * folders. The externs bind to AcuteRHEngine.dll by name and are resolved on first call, so
 * EnsureLoaded has to succeed before any of them is used. Once the library is loaded from a full
 * path, the by-name lookup finds the module already in the process. Scripts chosen in the native
 * UI come back through the ClickFn callback together with the caller's ctx pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace Acute
{
    /// <summary>
    /// Acute 工具箱原生宿主的接口。实现位于 AcuteRHEngine.dll，
    /// 由 EnsureLoaded 按候选目录显式加载。
    /// </summary>
    internal static class ToolboxNative
    {
        /// <summary>
        /// Set only after a successful load, so later calls return at once. A failed attempt is
        /// retried in full on the next call.
        /// </summary>
        private static bool _loaded;

        // 嵌入工具箱面板。onClick(ctx,cmd) 里 cmd 是要执行的脚本。
        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr AcuteEmbedToolboxPanel(
            IntPtr parentHwnd, byte[] specJsonUtf8, ClickFn onClick, IntPtr ctx);

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void AcuteDestroyToolboxPanel();

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr AcuteToolboxAttach(
            IntPtr parentHwnd, byte[] specJsonUtf8, ClickFn onClick, IntPtr ctx);

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void AcuteToolboxDetach();

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int AcuteToolboxReload(byte[] specJsonUtf8);

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int AcuteRunToolboxWindow(
            byte[] specJsonUtf8, ClickFn onClick, IntPtr ctx, IntPtr ownerHwnd);

        [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int AcuteRunQuickSearch(
            byte[] specJsonUtf8, ClickFn onClick, IntPtr ctx, IntPtr ownerHwnd);

        /// <summary>
        /// Given a full path, this loads the library together with its dependencies. It returns
        /// zero on failure, for example when a dependency cannot be found.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string lpFileName);

        /// <summary>
        /// The folder the library was actually loaded from; null until EnsureLoaded succeeds.
        /// </summary>
        internal static string DllDir { get; private set; }

        /// <summary>
        /// 显式加载 AcuteRHEngine.dll，成功后其 P/Invoke 即可使用。
        /// 依次尝试候选目录，找到即返回 true 并记下所在目录；都失败则返回 false(err 给用户提示)。
        /// </summary>
        internal static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;
            var candidates = new System.Collections.Generic.List<string>();
            // ACUTERH_DIR 环境变量覆盖
            var env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            // An ACUTERH_DIR value is tried before every fixed folder, so it wins whenever the
            // library exists there.
            if (!string.IsNullOrEmpty(env)) candidates.Add(env);
            // 插件自身所在目录
            try {
                // The plug-in's own folder and its AcuteRH and bin subfolders come before the fixed
                // folders.
                var dir = System.IO.Path.GetDirectoryName(typeof(ToolboxNative).Assembly.Location);
                if (!string.IsNullOrEmpty(dir)) {
                    candidates.Add(dir);
                    candidates.Add(System.IO.Path.Combine(dir, "AcuteRH"));
                    candidates.Add(System.IO.Path.Combine(dir, "bin"));
                }
            } catch { }
            // 固定的安装/开发路径
            candidates.Add(@"E:\AcuteRH\bin");
            candidates.Add(@"C:\Acute\Rhino\bin");
            candidates.Add(@"D:\AcuteRH\bin");
            candidates.Add(@"E:\Scripts\AcuteRH\bin");
            foreach (var c in candidates) {
                try {
                    var p = System.IO.Path.Combine(c, "AcuteRHEngine.dll");
                    // Folders without the file are skipped before LoadLibraryW is called. A file
                    // that exists but fails to load moves the search on to the next candidate.
                    if (!System.IO.File.Exists(p)) continue;
                    if (LoadLibraryW(p) != IntPtr.Zero) { _loaded = true; DllDir = c; return true; }
                } catch { }
            }
            // err is set only after every candidate has failed.
            err = "找不到 AcuteRHEngine.dll。请确认 C:\\Acute\\Rhino\\bin 下有它，然后重启 Rhino。";
            return false;
        }

        /// <summary>
        /// Cdecl, with the command marshalled as a UTF-16 string. A delegate passed to native code
        /// must stay referenced for as long as native code may call it; otherwise the garbage
        /// collector can collect it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal delegate void ClickFn(
            IntPtr ctx, [MarshalAs(UnmanagedType.LPWStr)] string cmd);
    }
}
