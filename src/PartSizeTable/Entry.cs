/*
 * Turns pasted text into a part-size table: each non-blank line is either a length x width = count
 * row or becomes the name for the rows after it. Parse builds the items, and Merge adds up the
 * counts of rows sharing a name and sizes. Cells lays them out with a header, row numbers and a
 * total row, which ColumnWidths sizes and Tsv exports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Globalization;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects.Tables;
using Rhino.Display;
using Rhino.UI.Controls;
using Rhino.UI;
using Eto.Forms;
using Eto.Drawing;

namespace Acute.Cmd.PartSizeTable
{
    static class Entry
    {
        public static void Run()
        {
            PartSizeTableCommand.Run();
        }
    }

    // 纯逻辑拆出来单独放着
    public static class PartSizeTableCore
    {
        // 行格式：名称一行（非匹配行）+ 长x宽=数量
        private static readonly Regex kRow = new Regex(@"^\s*(\d+(?:\.\d+)?)\s*[xX×*＊ＸｘX]\s*(\d+(?:\.\d+)?)\s*(?:[=＝:：]\s*)?(?:(\d+)\s*(?:件|个|pcs|PCS)?)?\s*$", RegexOptions.Compiled);

        /// <summary>
        /// A row is a length, an x, X, × or asterisk separator in plain or full-width form, a
        /// width, an optional equals sign or colon, and an optional integer count with a piece
        /// suffix: "1200x600=3" gives 1200, 600 and 3, while "500 x 300" gives count 1.
        /// </summary>
        public static List<Item> Parse(string text)
        {
            var list = new List<Item>();
            string title = "";
            // Line endings are normalised to \n before splitting, and null text gives an empty
            // list.
            foreach (var raw in (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                var m = kRow.Match(line);
                if (!m.Success) { title = line; continue; }
                double a, b;
                if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out a)) continue;
                if (!double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out b)) continue;
                int n = 1;
                // A count that does not fit in an int skips the row instead of falling back to 1.
                if (m.Groups[3].Success && !int.TryParse(m.Groups[3].Value, out n)) continue;
                list.Add(new Item { Title = title, L = a, W = b, N = n });
            }
            return list;
        }

        // 完全相同(名称+长+宽)的合并数量，保持首次出现顺序
        public static List<Item> Merge(IEnumerable<Item> items)
        {
            var list = new List<Item>();
            var map = new Dictionary<string, Item>();
            foreach (var it in items)
            {
                // The key joins the name and the two-place rounded sizes, so 600.001 and 600 merge
                // into one item.
                string k = it.Title + "\x1F" + Fmt(it.L) + "\x1F" + Fmt(it.W);
                Item e;
                // The first item for a key is a copy, so adding counts never changes the input
                // items.
                if (map.TryGetValue(k, out e)) e.N += it.N;
                else { var n = new Item { Title = it.Title, L = it.L, W = it.W, N = it.N }; map[k] = n; list.Add(n); }
            }
            return list;
        }

        // 数值格式：最多两位小数，去掉尾随零
        public static string Fmt(double v)
        {
            return Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);
        }

        public static List<string[]> Cells(List<Item> items)
        {
            var cells = new List<string[]> { Header };
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                cells.Add(new[] { (i + 1).ToString(), it.Title, Fmt(it.L), Fmt(it.W), it.N.ToString() });
            }
            cells.Add(new[] { "", "合计", "", "", items.Sum(x => x.N).ToString() });
            return cells;
        }

        public static double TextWidth(string s)
        {
            double w = 0; string t = s ?? "";
            // Characters at or above 0x2E80 count as one width unit and all others as 0.6.
            for (int i = 0; i < t.Length; i++) w += t[i] >= 0x2E80 ? 1.0 : 0.6;
            return w;
        }

        // 列宽取所有行(含表头)的最大文本宽度
        public static double[] ColumnWidths(List<string[]> cells, double h)
        {
            int cols = Header.Length;
            var w = new double[cols];
            // Each column is its widest cell plus 1.5, at least 3, times h: "1200" gives (2.4 +
            // 1.5)h = 3.9h. Every row must have as many cells as Header.
            for (int c = 0; c < cols; c++) w[c] = Math.Max(3, cells.Max(r => TextWidth(r[c])) + 1.5) * h;
            return w;
        }

        public static string Tsv(List<string[]> cells)
        {
            var sb = new StringBuilder();
            // Cells are tab-separated, and every row, the last included, ends with CRLF.
            foreach (var r in cells) sb.Append(string.Join("\t", r)).Append("\r\n");
            return sb.ToString();
        }

        public static readonly string[] Header = { "序号", "名称", "长", "宽", "数量" };

        public class Item
        {
            public string Title = "";
            public double L;
            public double W;
            public int N;
        }
    }
}
