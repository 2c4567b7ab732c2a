/*
 * Keeps the layer manager's quick commands: short names such as D1 that make a layer current
 * (D1 → layer 0). Each one is a command alias whose macro is _-LayerManager followed by the quoted
 * layer path, which LmQuickCmd reads from the command line. The list is also saved as code=layer
 * lines in layer_quick.ini in the config folder, so Restore can put missing aliases back at load.
 * The panel receives and returns the list as one "code<TAB>layer" row per line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.ApplicationSettings;
using Acute.Cmd._AcuteIni;

namespace Acute.Cmd.LayerManager
{
    /// <summary>
    /// 图层快捷命令(如 D1 → 0 层)：登记成命令别名，同时存进 layer_quick.ini。
    /// 面板那边的数据每行一条「快捷名 \t 图层路径」。
    /// </summary>
    public static class LqStore
    {
        const string Cmd = "_-LayerManager";

        static string StorePath => AcuteIni.PathOf("layer_quick.ini");

        /// <summary>别名的宏：D1 → _-LayerManager "0"。</summary>
        static string Macro(string layer) => Cmd + " \"" + layer + "\"";

        /// <summary>
        /// True for macros this class wrote. Aliases with any other macro are never changed or
        /// deleted here.
        /// </summary>
        static bool Ours(string macro) => macro != null && macro.StartsWith(Cmd + " ", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Reads code=layer lines in file order; the header and lines without a code are skipped.
        /// A missing or unreadable file gives what was read so far.
        /// </summary>
        static List<KeyValuePair<string, string>> Load()
        {
            var r = new List<KeyValuePair<string, string>>();
            try
            {
                if (!File.Exists(StorePath)) return r;
                foreach (var line in File.ReadAllLines(StorePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0 || line.StartsWith("[")) continue;
                    r.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
                }
            }
            catch { }
            return r;
        }

        /// <summary>
        /// 插件加载时调用：存着的快捷命令，别名没了就补登记。返回补了几个。
        /// An alias that exists under the same name is left alone, even if it now runs something
        /// else.
        /// </summary>
        public static int Restore()
        {
            int n = 0;
            foreach (var kv in Load())
                if (CommandAliasList.GetMacro(kv.Key) == null && CommandAliasList.Add(kv.Key, Macro(kv.Value))) n++;
            return n;
        }

        /// <summary>给面板的快捷命令表：每行「快捷名 \t 图层路径」。</summary>
        public static string PanelData()
            => string.Concat(Load().Select(kv => kv.Key + "\t" + kv.Value + "\n"));

        public static string Info()
            => "快捷命令 " + Load().Count + " 个：命令行敲快捷名(如 D1)就切到对应图层, 图层没有就新建。配置：" + StorePath;

        /// <summary>
        /// 把面板里的整张表存下来并登记成别名；表里没有了的旧快捷命令删掉它的别名。
        /// Rows with a bad name, a duplicate name, a bad layer path, or a name already used by
        /// another alias are skipped and listed in the message, which then is an error.
        /// </summary>
        public static LmResult Save(string data)
        {
            var keep = new List<KeyValuePair<string, string>>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var bad = new List<string>();
            int set = 0, del = 0;
            foreach (var line in (data ?? "").Split('\n'))
            {
                var f = line.Split('\t');
                string code = f[0].Trim(), layer = f.Length > 1 ? LmEngine.Normalize(f[1]) : "";
                if (code.Length == 0 && layer.Length == 0) continue;
                string why = null, m = null;
                if (code.Length == 0 || !code.All(char.IsLetterOrDigit)) why = "快捷名只能用字母和数字";
                else if (!seen.Add(code)) why = "重复了";
                else if (!LmEngine.ValidPath(layer, out why)) { }
                else if ((m = CommandAliasList.GetMacro(code)) != null && !Ours(m)) why = "已是别的命令的别名";
                if (why != null) { bad.Add((code.Length > 0 ? code : "?") + "(" + why + ")"); continue; }

                string want = Macro(layer);
                if (m == null ? CommandAliasList.Add(code, want) : m != want && CommandAliasList.SetMacro(code, want)) set++;
                keep.Add(new KeyValuePair<string, string>(code, layer));
            }

            // Old codes no longer kept lose their alias, but only while it still runs our macro.
            foreach (var kv in Load())
                if (!keep.Any(k => string.Equals(k.Key, kv.Key, StringComparison.OrdinalIgnoreCase))
                    && Ours(CommandAliasList.GetMacro(kv.Key)) && CommandAliasList.Delete(kv.Key)) del++;

            try { File.WriteAllLines(StorePath, new[] { "[LayerQuick]" }.Concat(keep.Select(k => k.Key + "=" + k.Value)), Encoding.UTF8); }
            catch (Exception ex) { return LmResult.Err("快捷命令写不进 " + StorePath + "：" + ex.Message); }

            var msg = "快捷命令：存了 " + keep.Count + " 个(新登记/改了 " + set + " 个, 删了 " + del + " 个)";
            if (bad.Count > 0) return LmResult.Err(msg + "；没存：" + string.Join("、", bad));
            return LmResult.Ok(msg);
        }
    }
}
