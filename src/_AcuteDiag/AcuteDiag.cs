/*
 * Reports whether diagnostics are on. The first read checks for ri\diagnostic.enable next to the
 * plugin assembly, or under the fixed fallback folder, and caches the answer for the rest of the
 * process.
 */
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd._AcuteDiag
{
    // 诊断开关所在的命令壳，本身什么也不做。
    internal static class Entry
    {
        public static void Run()
        {
        }
    }

    /// <summary>诊断的总开关：默认关闭。插件目录(取不到就用 C:\Acute\Rhino)下的
    /// ri\diagnostic.enable 存在才算打开。</summary>
    public static class AcuteDiag
    {
        // 缓存结果：程序内查一次就够。
        private static int _cached = -1;   // -1=还没查 0=关 1=开
        public static bool Enabled
        {
            get
            {
                if (_cached < 0)
                {
                    bool on = false;
                    try
                    {
                        string dir = null;
                        try { dir = Path.GetDirectoryName(typeof(AcuteDiag).Assembly.Location); } catch { }
                        if (string.IsNullOrEmpty(dir)) dir = @"C:\Acute\Rhino";
                        // Any exception during the lookup counts as off, so diagnostics turn on
                        // only when the file is found; creating or deleting the file later has no
                        // effect until restart.
                        on = File.Exists(Path.Combine(Path.Combine(dir, "ri"), "diagnostic.enable"));
                    }
                    catch { }
                    _cached = on ? 1 : 0;
                }
                return _cached != 0;
            }
        }
    }

}
