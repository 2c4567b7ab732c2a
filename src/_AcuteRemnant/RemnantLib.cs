/*
 * Keeps the remnant library as a UTF-8 text file with one tab-separated record per line plus a
 * #next= line holding the next number. Load parses the records and raises next above the highest
 * trailing number found. Save rewrites the whole list through a temporary file. FromPiece turns a
 * computed piece into a record whose outline starts at the origin, NoOf and NumOf build and read
 * the numbers, and FillLabel expands a placeholder template into label lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Rhino.Geometry;

namespace Acute.Cmd._AcuteRemnant
{
    /// <summary>余料库一条记录(纯数据)。</summary>
    public class RemnantItem
    {
        public string No = "";
        public string Material = "";
        public string Thick = "";
        public double W;
        public double H;
        public double Area;
        public string Note = "";
        public string Source = "";
        public string Date = "";
        public List<Point2d> Poly = new List<Point2d>();   // 相对外接矩形左下角(0,0)

        /// <summary>
        /// Rounded to whole units. For example, W 1219.6 and H 600.4 give "1220×600".
        /// </summary>
        public string SizeText { get { return Math.Round(W).ToString(CultureInfo.InvariantCulture) + "×" + Math.Round(H).ToString(CultureInfo.InvariantCulture); } }
        /// <summary>
        /// Divides by 1e6 and keeps three decimals. For example, 732000 gives "0.732".
        /// </summary>
        public string AreaM2 { get { return (Area / 1.0e6).ToString("0.000", CultureInfo.InvariantCulture); } }
        /// <summary>厚度:纯数字自动带 mm(3→"3mm"),已带单位原样。</summary>
        public string ThickText
        {
            get
            {
                double d;
                // Any value that parses as a number gets "mm", so "2.5" becomes "2.5mm", while
                // "3mm" fails to parse and stays as it is.
                if (double.TryParse(Thick, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return Thick + "mm";
                return Thick;
            }
        }
    }

    /// <summary>余料库(RhinoRemnantLib.txt;# 开头为注释、tab 分隔;编号 4 位补零自动递增)。</summary>
    public static class RemnantLib
    {
        public const string FileName = "RhinoRemnantLib.txt";
        public const string DefaultTemplate = "{编号}  {材质}  {厚度}|{尺寸}  {日期}";
        public static string DefaultPath { get { return _AcuteIni.AcuteIni.PathOf(FileName); } }

        /// <summary>
        /// Tabs and line breaks would break a record apart, so they become spaces before writing.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim(); }

        /// <summary>从档读取(文件不存在/读失败 → 空表、next=1)。</summary>
        public static List<RemnantItem> Load(string path, out int next)
        {
            next = 1;
            var res = new List<RemnantItem>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return res;
            string[] lines;
            try { lines = File.ReadAllLines(path, Encoding.UTF8); }
            catch { return res; }
            int maxNum = 0;
            foreach (var ln0 in lines)
            {
                var l = ln0.TrimEnd('\r');
                if (l.Length == 0) continue;
                if (l.StartsWith("#"))
                {
                    int n;
                    // #next= sets the counter only when it parses as a positive integer. Any other
                    // # line is ignored.
                    if (l.StartsWith("#next=") && int.TryParse(l.Substring(6).Trim(), out n) && n > 0) next = n;
                    continue;
                }
                var f = l.Split('\t');
                // Lines with fewer than ten fields are skipped. A failed number parse leaves W, H
                // or Area at 0.
                if (f.Length < 10) continue;
                var it = new RemnantItem { No = f[0], Material = f[1], Thick = f[2], Date = f[6], Note = f[7], Source = f[8] };
                double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out it.W);
                double.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out it.H);
                double.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out it.Area);
                // Outline points are stored as "x,y;x,y;…", and malformed pairs are skipped.
                foreach (var pt in f[9].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var c = pt.Split(',');
                    double x, y;
                    if (c.Length == 2 && double.TryParse(c[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                        double.TryParse(c[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) it.Poly.Add(new Point2d(x, y));
                }
                // Records with fewer than three valid points are dropped and do not affect
                // numbering.
                if (it.Poly.Count < 3) continue;
                res.Add(it);
                maxNum = Math.Max(maxNum, NumOf(it.No));
            }
            // next is raised past the largest number found. For example, #next=5 with a record
            // numbered R0012 gives 13, so a stale counter never reissues a number.
            if (next <= maxNum) next = maxNum + 1;
            return res;
        }

        /// <summary>写档(原子,tmp + Replace;失败返回 false 并经 err 给原因)。</summary>
        public static bool Save(string path, IList<RemnantItem> items, int next, out string err)
        {
            err = null;
            try
            {
                var sb = new StringBuilder();
                sb.Append("# Acute 余料库 v1 —— 一行一块(tab 分隔): 编号 材质 厚度 宽 高 面积mm² 日期 备注 来源 轮廓(x,y;… 相对左下角)\n");
                sb.Append("#next=").Append(next.ToString(CultureInfo.InvariantCulture)).Append('\n');
                foreach (var it in items)
                {
                    sb.Append(Clean(it.No)).Append('\t').Append(Clean(it.Material)).Append('\t').Append(Clean(it.Thick)).Append('\t')
                      .Append(RemnantCore.Num(it.W)).Append('\t').Append(RemnantCore.Num(it.H)).Append('\t')
                      .Append(it.Area.ToString("0.##", CultureInfo.InvariantCulture)).Append('\t').Append(Clean(it.Date)).Append('\t')
                      .Append(Clean(it.Note)).Append('\t').Append(Clean(it.Source)).Append('\t');
                    for (int k = 0; k < it.Poly.Count; k++)
                    {
                        if (k > 0) sb.Append(';');
                        sb.Append(RemnantCore.Num(it.Poly[k].X)).Append(',').Append(RemnantCore.Num(it.Poly[k].Y));
                    }
                    sb.Append('\n');
                }
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var tmp = path + ".tmp";
                // Written without a BOM. File.Replace swaps the temporary file into place when the
                // target exists, otherwise it is moved, so a failed write leaves the old file
                // untouched.
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
                return true;
            }
            catch (Exception e) { err = e.Message; return false; }
        }

        /// <summary>编号字符串:前缀 + n 补零 ≥4 位(超出位数原样)。</summary>
        public static string NoOf(string prefix, int n) { return prefix + n.ToString("D4", CultureInfo.InvariantCulture); }
        /// <summary>编号末尾数字(无 → 0;超长截断防溢出)。</summary>
        public static int NumOf(string no)
        {
            if (string.IsNullOrEmpty(no)) return 0;
            int end = no.Length, i = end;
            while (i > 0 && char.IsDigit(no[i - 1])) i--;
            int v;
            // At most the first 9 of the trailing digits are parsed, which keeps the value within
            // int. For example, "R0012" gives 12 and "A" gives 0.
            return (i < end && int.TryParse(no.Substring(i, Math.Min(9, end - i)), out v)) ? v : 0;
        }

        /// <summary>余料 → 库记录(轮廓平移到左下角 (0,0),mm 取整到 0.001)。</summary>
        public static RemnantItem FromPiece(RemnantPiece p)
        {
            var it = new RemnantItem { W = p.Box.W, H = p.Box.H, Area = p.Area };
            // Points are shifted so that Box's lower-left corner becomes (0,0) and are rounded to
            // 3 decimals. W, H and Area are copied without rounding.
            foreach (var q in p.Outline) it.Poly.Add(new Point2d(Math.Round(q.X - p.Box.X0, 3), Math.Round(q.Y - p.Box.Y0, 3)));
            return it;
        }

        /// <summary>模板填充(丢掉空行,3 个以上空格压成 2 个)。字面 \n 或 | 换行。</summary>
        public static string FillLabel(string tpl, RemnantItem it)
        {
            if (string.IsNullOrWhiteSpace(tpl)) tpl = DefaultTemplate;
            // Placeholders are replaced literally. A literal backslash-n becomes |, and | splits
            // the lines. Runs of three or more spaces left by empty fields shrink to two. For
            // example, with the default template and an empty material, "0012  3mm" results.
            var lines = tpl.Replace("{编号}", it.No).Replace("{材质}", it.Material).Replace("{厚度}", it.ThickText)
                .Replace("{尺寸}", it.SizeText).Replace("{面积}", it.AreaM2 + "m²").Replace("{日期}", it.Date).Replace("{备注}", it.Note)
                .Replace("\\n", "|").Split('|')
                .Select(l => Regex.Replace(l, " {3,}", "  ").Trim()).Where(l => l.Length > 0);
            // Lines that end up empty after trimming are left out of the joined result.
            return string.Join("\n", lines);
        }
    }
}
