/*
 * Launches a helper executable once per session, hidden and without waiting for it, to refresh
 * promotional text, and logs the outcome. CandidateDirs builds an ordered search list, FindExe
 * returns the first match, and RefreshDetached runs the launch behind a static flag. Errors are
 * logged, never thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Acute
{
    public static class AcuteAds
    {
        private const string kExeName = "Acute.exe";
        private const string kLegacyName = "AcuteAuth.exe";
        /// <summary>
        /// Set before the search, so a missing helper or a failed launch is not retried later in
        /// the session.
        /// </summary>
        private static bool _sent;

        /// <summary>
        /// Order sets priority: the environment override first, then fixed folders, then the
        /// assembly's folder and its bin subfolder.
        /// </summary>
        private static List<string> CandidateDirs()
        {
            var dirs = new List<string>();
            string envDir = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(envDir)) dirs.Add(envDir);
            dirs.Add(@"C:\Acute\Rhino\bin");
            dirs.Add(@"E:\AcuteRH\bin");
            dirs.Add(@"D:\AcuteRH\bin");
            dirs.Add(@"E:\Scripts\AcuteRH\bin");
            try
            {
                string here = Path.GetDirectoryName(typeof(AcuteAds).Assembly.Location);
                if (!string.IsNullOrEmpty(here))
                {
                    dirs.Add(here);
                    dirs.Add(Path.Combine(here, "bin"));
                }
            }
            catch { }
            return dirs;
        }

        internal static string FindExe(bool allowLegacy = true)
        {
            var dirs = CandidateDirs();
            // File name is the outer loop, so Acute.exe in any folder wins over AcuteAuth.exe,
            // even in an earlier folder.
            foreach (string name in allowLegacy ? new[] { kExeName, kLegacyName } : new[] { kExeName })
            {
                foreach (string dir in dirs)
                {
                    // A malformed folder, such as one from the environment variable, skips only
                    // that entry.
                    try
                    {
                        string p = Path.Combine(dir, name);
                        if (File.Exists(p)) return p;
                    }
                    catch { }
                }
            }
            return null;
        }

        public static void RefreshDetached()
        {
            if (_sent) return;
            _sent = true;
            try
            {
                string exe = FindExe();
                if (exe == null)
                {
                    AcuteLog.Write("  广告刷新  没找到 Acute.exe, 跳过(照旧用票据里的文案)");
                    return;
                }
                // The returned Process is discarded, and the helper runs in its own folder.
                var psi = new System.Diagnostics.ProcessStartInfo(exe)
                {
                    Arguments = "--product RHINO --ad-refresh",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(exe),
                };
                System.Diagnostics.Process.Start(psi);
                AcuteLog.Write("  广告刷新  已拉起 " + exe + " --product RHINO --ad-refresh");
            }
            catch (Exception e)
            {
                AcuteLog.Write("  广告刷新  拉起失败 " + e.Message);
            }
        }
    }
}
