/*
 * Holds the remnant settings in public fields with built-in defaults, reads them from
 * RhinoRemnant.txt as key=value lines and writes them back in the same shape. Load starts from a
 * default instance and overwrites only the keys it knows whose value passes a check. A missing
 * file, a bad number or an unknown key therefore leaves the default in place. Save always writes
 * every key, so after a save the file lists all fields. Opt copies the three numeric fields used
 * for the calculation into a fresh RemnantOpt on each read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Acute.Cmd._AcuteIni;

namespace Acute.Cmd._AcuteRemnant
{
    //       RhinoRemnant.txt —— 余料功能的参数文件
    //       一行一个 "键=值" , 缺的键保持默认 :
    //             size=3000x1500        整板宽高(毫米) , 也认 3000*1500 / 3000,1500
    //             inset=5               板边留边(毫米)
    //             minWidth=100          最小有效宽度(毫米)
    //             minStep=10            窗口滑动步长(毫米)
    //             material=             材质(可空)
    //             thick=                厚度(可空)
    //             note=                 备注(可空)
    //             template=             框内标签文字模板(可空)
    //             textH=30              标签字高(毫米)
    //             prefix=YL             编号前缀, 编号 = 前缀 + 四位序号
    //             font=SLF-RHN Architect   西文用的字体
    //             cjkFont=SimHei        标签里有中文时换这个字体
    //             layer=余料             余料图层名
    //             markLayer=余料打标     标签图层名
    //       标签文字模板的占位符 :
    //             {编号} {材质} {厚度} {尺寸} {面积} {日期}
    //       读出来的值不对就用默认值, 绝不崩
    public class RemnantConfig
    {
        /// <summary>整板宽度(毫米)</summary>
        public double W = 3000;
        /// <summary>整板高度(毫米)</summary>
        public double H = 1500;
        /// <summary>板边留边(毫米) , 原板四周退这一圈才是能用的余料区</summary>
        public double Inset = 5;
        /// <summary>最小有效宽度(毫米) : 留下的矩形比这个窄就当废料</summary>
        public double MinWidth = 100;
        /// <summary>窗口滑动步长(毫米) : 切割线从这边挪到那边的粒度</summary>
        public double MinStep = 10;
        /// <summary>材质(可空) : 标签里会带上它</summary>
        public string Material = "";
        /// <summary>厚度(可空)</summary>
        public string Thick = "";
        /// <summary>备注(可空)</summary>
        public string Note = "";
        /// <summary>框内标签文字模板 : 不填就不放文字</summary>
        public string Template = "{编号}  {材质}  {厚度}|{尺寸}  {日期}";
        /// <summary>标签字高(毫米)</summary>
        public double TextH = 30;
        /// <summary>编号前缀 : 编号 = 前缀 + 四位序号 , 例如 YL0001</summary>
        public string Prefix = "YL";
        /// <summary>西文用的字体</summary>
        public string Font = "SLF-RHN Architect";
        /// <summary>标签里有中文时用的字体</summary>
        public string CjkFont = "SimHei";
        /// <summary>余料图层名</summary>
        public string Layer = "余料";
        /// <summary>标签图层名</summary>
        public string MarkLayer = "余料打标";

        /// <summary>真正拿去算的参数</summary>
        public RemnantOpt Opt
        {
            // A new object on every get, so editing it does not change this config; read Opt again
            // after changing Inset, MinWidth or MinStep.
            get { return new RemnantOpt { Inset = Inset, MinWidth = MinWidth, MinStep = MinStep }; }
        }

        private static string FilePath
        {
            // Resolved on every access, so Load and Save each ask AcuteIni.PathOf for the
            // location.
            get { return AcuteIni.PathOf("RhinoRemnant.txt", null, null); }
        }

        /// <summary>从 RhinoRemnant.txt 读 ; 读不到或读坏了就是默认值</summary>
        public static RemnantConfig Load()
        {
            var c = new RemnantConfig();
            try
            {
                // A missing file is not an error: the defaults are returned as they are.
                if (!File.Exists(FilePath)) { return c; }
                foreach (string raw in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int eq = raw.IndexOf('=');
                    // eq <= 0 skips lines with no '=' and lines that start with '=' (an empty
                    // key). Only the first '=' splits the line, so a value may itself contain '='.
                    if (eq <= 0) { continue; }
                    string k = raw.Substring(0, eq).Trim();
                    string v = raw.Substring(eq + 1).Trim();
                    double d; double w2, h2;
                    // num gives NaN when parsing fails, and every comparison with NaN is false. So
                    // the >= 0 and > 0 checks below reject unreadable numbers as well as negative
                    // ones. Example: inset=abc gives NaN, NaN >= 0 is false, and Inset stays 5.
                    Func<double> num = () => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : double.NaN;
                    switch (k)
                    {
                        case "size":
                            // Width and height are taken together only when ParseSize succeeds; a
                            // bad size keeps both 3000 and 1500.
                            if (RemnantCore.ParseSize(v, out w2, out h2)) { c.W = w2; c.H = h2; }
                            break;
                        // Zero is accepted for inset, minWidth and minStep, while textH below must
                        // be strictly positive.
                        case "inset": if (num() >= 0) { c.Inset = num(); } break;
                        case "minWidth": if (num() >= 0) { c.MinWidth = num(); } break;
                        case "minStep": if (num() >= 0) { c.MinStep = num(); } break;
                        // material, thick, note and prefix take the value as given, including an
                        // empty one, so an empty value clears them. template, the fonts and the
                        // layers ignore empty values and keep their defaults.
                        case "material": c.Material = v; break;
                        case "thick": c.Thick = v; break;
                        case "note": c.Note = v; break;
                        case "template": if (v.Length > 0) { c.Template = v; } break;
                        case "textH": if (num() > 0) { c.TextH = num(); } break;
                        case "prefix": c.Prefix = v; break;
                        case "font": if (v.Length > 0) { c.Font = v; } break;
                        case "cjkFont": if (v.Length > 0) { c.CjkFont = v; } break;
                        case "layer": if (v.Length > 0) { c.Layer = v; } break;
                        case "markLayer": if (v.Length > 0) { c.MarkLayer = v; } break;
                    }
                }
            }
            catch { }
            // Any read error ends the loop here and returns whatever was parsed before it.
            return c;
        }

        /// <summary>存回 RhinoRemnant.txt</summary>
        public void Save()
        {
            try
            {
                // Writes all fourteen keys as UTF-8 without a byte-order mark. Numbers go through
                // RemnantCore.Num and the size through RemnantCore.SizeText. Any write error is
                // caught and ignored, so Save never throws.
                File.WriteAllLines(FilePath, new[]
                {
                    "size=" + RemnantCore.SizeText(W, H),
                    "inset=" + RemnantCore.Num(Inset),
                    "minWidth=" + RemnantCore.Num(MinWidth),
                    "minStep=" + RemnantCore.Num(MinStep),
                    "material=" + Material,
                    "thick=" + Thick,
                    "note=" + Note,
                    "template=" + Template,
                    "textH=" + RemnantCore.Num(TextH),
                    "prefix=" + Prefix,
                    "font=" + Font,
                    "cjkFont=" + CjkFont,
                    "layer=" + Layer,
                    "markLayer=" + MarkLayer
                }, new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
