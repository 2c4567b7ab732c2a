/*
 * Builds a quote settings form from a layer list, each layer's stored role number, and a string
 * dictionary of earlier entries; every field starts from its stored value or from a built-in
 * default. Numeric fields are registered in _num by their Values key as they are created, so
 * SyncEnabled and Collect can reach them by key. The three buttons either run Collect and close
 * with 1 or 2, or close with 0. Collect checks every number and writes all entries back into the
 * caller's dictionary.
 */
#nullable disable
using System;
using System.Collections.Generic;

using Eto.Drawing;
using Eto.Forms;

namespace Acute.Cmd.PartQuote
{
    // 报价的对话框。
    //
    // 填下的数收在 Values 里。结果 0 表示取消，
    // 其他按按钮算（1 报价并标注 2 生成报价表）。
    public class PartQuoteDialog : Dialog<int>
    {
        /// <summary>
        /// This is the caller's own dictionary, so reads during construction and writes in Collect
        /// both land in the caller's object. A failed Collect may already have written the numbers
        /// it checked before the bad one.
        /// </summary>
        public readonly Dictionary<string, string>     Values;

        /// <summary>
        /// Layer name paired with its dropdown, in the order of the layers list; Collect turns each
        /// pair into a role_ key.
        /// </summary>
        private readonly List<Tuple<string, DropDown>> _roles = new();
        /// <summary>
        /// Filled only by AddNum, so SyncEnabled and Collect rely on the keys density, tonPrice,
        /// thick, m2Price and tol having been added before they run.
        /// </summary>
        private readonly Dictionary<string, TextBox>   _num = new();
        private readonly Label      _err = new() { Text = "", TextColor = Colors.Red };
        private readonly TextBox    _matName, _font;
        private readonly DropDown   _matMode, _areaMode;
        private readonly CheckBox   _minRect, _merge;

        /// <summary>
        /// A layer's role number is its index in this array: 0, 1 or 2.
        /// </summary>
        private static readonly string[] kRoleNames = { "切割", "打标", "不计" };

        public PartQuoteDialog(List<string> layers, Dictionary<string, int> roleOf,
                               Dictionary<string, string> vals, string summary)
        {
            Values  = vals;
            Title    = "报价";
            Resizable = false;
            Padding  = new Padding(14);

            var main = new DynamicLayout { Spacing = new Size(8, 6) };
            main.AddRow(new Control[] { new Label { Text = summary, TextColor = Colors.Gray } });

            // ---------------- 图层角色 ----------------
            main.AddRow(new Control[] { Head("图层角色") });
            var roleLayout = new DynamicLayout { Spacing = new Size(8, 4) };
            foreach (var l in layers)
            {
                var dd = new DropDown { Width = 110 };
                foreach (var n in kRoleNames) dd.Items.Add(n);
                // A layer missing from roleOf starts at index 0, the first role.
                dd.SelectedIndex = roleOf.TryGetValue(l, out var r) ? r : 0;
                _roles.Add(Tuple.Create(l, dd));
                roleLayout.AddRow(new Control[] { new Label { Text = l, Width = 200 }, dd });
            }
            // With more than eight layers the rows go into a scroll area 230 high, which keeps the
            // dialog height bounded.
            if (layers.Count > 8)
            {
                // 图层多了就装进可滚动区
                main.AddRow(new Control[] { new Scrollable { Content = roleLayout, Height = 230,
                                                             Border = BorderType.Line } });
            }
            else main.AddRow(new Control[] { roleLayout });

            // ---------------- 材料 ----------------
            main.AddRow(new Control[] { Head("材料") });
            var mat = new DynamicLayout { Spacing = new Size(8, 4) };
            mat.AddRow(new Control[] { new Label { Text = "材料说明（写进报价表表头，可空）" },
                                       _matName = new TextBox { Text = Get("matName", ""), Width = 200 } });
            _matMode = new DropDown { Width = 200 };
            foreach (var n in new[] { "按重量（元/吨）", "按面积（元/平方米）", "不算材料费" })
                _matMode.Items.Add(n);
            // A stored value that is out of range or not an integer still gives a valid index: "5"
            // becomes 2, and "abc" falls back to 0.
            _matMode.SelectedIndex = Clamp(GetInt("matMode", 0), 0, 2);
            mat.AddRow(new Control[] { new Label { Text = "材料费" }, _matMode });
            AddNum(mat, "thick",    "板厚（mm）",                       "3");
            AddNum(mat, "density",  "密度（g/cm³，钢 7.85 / 不锈钢 7.93 / 铝 2.7）", "7.85");
            AddNum(mat, "tonPrice", "材料单价（元/吨）",                "3500");
            AddNum(mat, "m2Price",  "材料单价（元/平方米）",            "100");
            _areaMode = new DropDown { Width = 200 };
            foreach (var n in new[] { "外接矩形（整块料）", "零件实际面积（扣掉孔）" })
                _areaMode.Items.Add(n);
            _areaMode.SelectedIndex = Clamp(GetInt("areaMode", 0), 0, 1);
            mat.AddRow(new Control[] { new Label { Text = "材料面积按" }, _areaMode });
            _minRect = new CheckBox { Text = "斜放的零件按摆正后的最小外接矩形算尺寸",
                                      Checked = Get("minRect", "1") != "0" };
            mat.AddRow(new Control[] { _minRect });
            main.AddRow(new Control[] { mat });

            // ---------------- 加工费 ----------------
            main.AddRow(new Control[] { Head("加工费") });
            var proc = new DynamicLayout { Spacing = new Size(8, 4) };
            AddNum(proc, "cutPrice",   "切割单价（元/米）",            "2");
            AddNum(proc, "piercePrice","穿孔单价（元/个）",            "0.2");
            AddNum(proc, "markPrice",  "打标单价（元/米）",            "0.5");
            AddNum(proc, "minPrice",   "单件最低价（元，0 = 不限）",   "0");
            main.AddRow(new Control[] { proc });

            // ---------------- 标注 ----------------
            main.AddRow(new Control[] { Head("标注与表格") });
            var sty = new DynamicLayout { Spacing = new Size(8, 4) };
            AddNum(sty, "dec", "金额小数位（0~4）",               "2");
            AddNum(sty, "th",  "标注字高（0 = 按零件大小自动）",  "0");
            sty.AddRow(new Control[] { new Label { Text = "字体" },
                                       _font = new TextBox { Text = Get("font", "Microsoft YaHei"), Width = 200 } });
            AddNum(sty, "tol", "线头接上的容差（mm）",            "0.1");
            _merge = new CheckBox { Text = "报价表里一样的零件并成一行", Checked = Get("merge", "1") != "0" };
            sty.AddRow(new Control[] { _merge });
            AddNum(sty, "tth", "报价表字高（0 = 跟选中的标注一样）", "0");
            main.AddRow(new Control[] { sty });

            main.AddRow(new Control[] { _err });

            var bQuote = new Button { Text = "报价并标注" };
            var bTable = new Button { Text = "生成报价表" };
            var bCancel = new Button { Text = "取消" };
            // The dialog only closes if Collect succeeds; otherwise it stays open and shows the
            // error text.
            bQuote .Click += (s, e) => { if (Collect()) Close(1); };
            bTable .Click += (s, e) => { if (Collect()) Close(2); };
            bCancel.Click += (s, e) => Close(0);
            DefaultButton = bQuote;
            AbortButton   = bCancel;
            // The null slot takes the stretch, which pushes the three buttons to the right.
            main.AddSeparateRow(null, bQuote, bTable, bCancel);   // 拉伸那一列在最左，按钮贴右

            Content = main;

            // SyncEnabled is hooked after all fields exist and then run once, so the enabled
            // states match the stored mode from the start.
            _matMode.SelectedIndexChanged += (s, e) => SyncEnabled();
            SyncEnabled();
        }

        static Label Head(string s) => new Label
        {
            Text = s,
            Font = SystemFonts.Bold(),
            TextColor = Color.FromArgb(0x00, 0x78, 0xD7, 0xFF),
        };

        /// <summary>
        /// Bounds v to lo..hi, for example Clamp(7, 0, 2) = 2 and Clamp(-1, 0, 2) = 0.
        /// </summary>
        static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;

        string Get(string k, string def) => Values.TryGetValue(k, out var v) ? v : def;
        /// <summary>
        /// A missing key reads as "", which fails to parse and returns def.
        /// </summary>
        int    GetInt(string k, int def) => int.TryParse(Get(k, ""), out var v) ? v : def;

        /// <summary>
        /// Adds a labelled text box filled from Values or def, and registers it in _num under key.
        /// </summary>
        void AddNum(DynamicLayout l, string key, string label, string def)
        {
            var t = new TextBox { Text = Get(key, def), Width = 200 };
            _num[key] = t;
            l.AddRow(new Control[] { new Label { Text = label }, t });
        }

        void SyncEnabled()
        {
            // Weight mode enables thickness, density and the per-ton price. Area mode enables only
            // the per-square-metre price. The third mode also disables the area choice.
            int m = _matMode.SelectedIndex;          // 0 按重量 1 按面积 2 不算
            bool byT = m == 0, byA = m == 1;
            // Disabled boxes are still checked by Collect, so their text must remain a valid
            // number.
            _num["density"].Enabled  = _num["tonPrice"].Enabled = _num["thick"].Enabled = byT;
            _num["m2Price"].Enabled  = byA;
            _areaMode.Enabled        = m != 2;
        }

        // ---------------- 收集 ----------------

        // 全角逗号、全角句号都当小数点收
        public static bool TryNum(string s, out double v)
        {
            // Both full-width marks become '.', so "1，5" parses as 1.5. The invariant culture is
            // tried first, then the current culture.
            s = (s ?? "").Trim().Replace('，', '.').Replace('。', '.');
            return double.TryParse(s, System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out v)
                || double.TryParse(s, System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.CurrentCulture, out v);
        }

        bool Collect()
        {
            foreach (var kv in _num)
            {
                // The NaN and infinity checks catch text such as "NaN" or "Infinity", which
                // double.TryParse accepts.
                if (!TryNum(kv.Value.Text, out var v) || v < 0 || double.IsNaN(v) || double.IsInfinity(v))
                {
                    _err.Text = "请填一个不小于 0 的数。";
                    kv.Value.Focus();
                    kv.Value.SelectAll();
                    return false;
                }
                // The "R" format with the invariant culture stores a round-trip string that parses
                // back to the same value whatever the machine's culture.
                Values[kv.Key] = v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            }
            // The loop above has already rejected negatives, so this step only adds the rule that
            // the tolerance cannot be zero.
            TryNum(_num["tol"].Text, out var t);
            if (!(t > 0)) { _err.Text = "容差要大于 0。"; _num["tol"].Focus(); return false; }

            Values["matName"]  = (_matName.Text ?? "").Trim();
            Values["font"]     = (_font.Text ?? "").Trim();
            Values["matMode"]  = _matMode .SelectedIndex.ToString();
            Values["areaMode"] = _areaMode.SelectedIndex.ToString();
            Values["minRect"]  = _minRect .Checked == true ? "1" : "0";
            Values["merge"]    = _merge   .Checked == true ? "1" : "0";
            foreach (var rd in _roles)
                Values["role_" + rd.Item1] = Math.Max(0, rd.Item2.SelectedIndex).ToString();
            return true;
        }
    }
}
