/*
 * Resolves the plugin's config folder and pulls older config files into it. Dir is chosen once per
 * process by a write probe on the preferred folder, falls back to a folder under the roaming
 * application data path, and is then cached. PathOf, FromUserProfile and FolderOf all build paths
 * under Dir. The first time each path is seen, they copy the old file or folder contents across if
 * the new copy is missing, and they leave the old files in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rhino;
using Rhino.Commands;

namespace Acute.Cmd._AcuteIni
{
    // 读写 Acute 插件配置。
    internal static class Entry
    {
        public static void Run()
        {
        }
    }

    public static class AcuteIni
    {
        /// <summary>首选写这里——C:\Acute 比 %AppData% 醒目、好找，配置也方便跟图一起拷走。
        /// 写不进去(权限/策略)就退到 %AppData%\Acute\Rhino\ini，见 Dir。</summary>
        public const string PreferredDir = @"C:\Acute\Rhino\ini";

        private static string LegacyRoot  // 老版本的存放处，升级时顺带搬过来
        {
            get { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData); }
        }

        private static string _dir;

        /// <summary>配置目录。优先 C:\Acute\Rhino\ini；那里写不进去就退到 %AppData%\Acute\Rhino\ini。
        /// 退出来要告诉你——不然修图的人怎么都找不到哪个文件被改了。</summary>
        public static string Dir
        {
            get
            {
                if (_dir != null) return _dir;
                // Assigning inside the return caches the choice, so the probe and the fallback
                // message happen at most once per process.
                if (CanWrite(PreferredDir)) return _dir = PreferredDir;
                string fb = Path.Combine(LegacyRoot, "Acute", "Rhino", "ini");
                // Creation errors are swallowed, and the fallback path is returned even if it
                // could not be created.
                try { Directory.CreateDirectory(fb); } catch { }
                try { RhinoApp.WriteLine("Acute: " + PreferredDir + " 写不进去(权限?)，这次配置先存到 " + fb); } catch { }
                return _dir = fb;
            }
        }

        private static bool CanWrite(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                // Creating the directory does not prove write access, so a throwaway file is
                // written and removed; an exception at any step reports the folder as not
                // writable.
                string probe = Path.Combine(dir, ".write_probe");
                File.WriteAllText(probe, "1"); File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        /// <summary>新位置的文件不存在、而老位置有 → 搬过去。老文件不删。</summary>
        private static readonly HashSet<string> _migrated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>配置目录里的文件；老位置有就搬过来。</summary>
        public static string PathOf(string name, string legacyName = null, string legacySub = null)
        {
            // Old files sat directly under the application data folder or a given subfolder;
            // legacyName covers a renamed file, otherwise the same name is looked for.
            string legacyDir = string.IsNullOrEmpty(legacySub) ? LegacyRoot : Path.Combine(LegacyRoot, legacySub);
            return Migrate(Path.Combine(Dir, name), Path.Combine(legacyDir, legacyName ?? name));
        }

        /// <summary>原本放在 %USERPROFILE% 下的配置 (.rhino_*) 也归拢到这里。</summary>
        public static string FromUserProfile(string dotName)
        {
            string home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            // The leading dots are stripped for the new name: ".rhino_x" in the profile folder
            // becomes "rhino_x" in Dir.
            return Migrate(Path.Combine(Dir, dotName.TrimStart('.')), Path.Combine(home, dotName));
        }

        private static string Migrate(string p, string old)
        {
            if (_migrated.Add(p))                      // 一次进程只搬一次
            {
                // The copy never overwrites, so an existing new file always wins, and a failed
                // copy still returns the new path.
                try { if (!File.Exists(p) && File.Exists(old)) File.Copy(old, p, false); } catch { }
            }
            return p;
        }

        /// <summary>配置「子目录」。顺带把老目录里的文件搬过去。</summary>
        public static string FolderOf(string name)
        {
            string d = Path.Combine(Dir, name);
            try { Directory.CreateDirectory(d); } catch { }
            // Only the top level of the old folder is copied, file by file, skipping names already
            // present.
            if (_migrated.Add(d))
            {
                try
                {
                    string old = Path.Combine(LegacyRoot, name);
                    if (Directory.Exists(old))
                        foreach (var f in Directory.GetFiles(old))
                        {
                            string dst = Path.Combine(d, Path.GetFileName(f));
                            if (!File.Exists(dst)) File.Copy(f, dst, false);
                        }
                }
                catch { }
            }
            return d;
        }
    }

}
