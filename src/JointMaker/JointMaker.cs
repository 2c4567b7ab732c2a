/*
 * Holds the settings, the working records and the result record for the joint-splitting command,
 * along with its settings file and a diagnostic log. JmConfig.Load builds a JmParams from
 * key=value lines and clamps out-of-range values. Only when that file is absent does it migrate
 * two older files whose values sit at fixed line positions. Save writes every field back in the
 * same key=value form, so saving and loading round-trip. The group, follower, cut and result
 * classes hold data only, apart from JmCutGeom.ZigAt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Acute.Cmd._AcuteIni;

namespace Acute.Cmd.JointMaker
{
    /// <summary>内部入口。</summary>
    internal static class Entry
    {
        /// <summary>
        /// Passes RhinoDoc.ActiveDoc on as is, even when it is null.
        /// </summary>
        public static void Run() { JmCommand.Open(RhinoDoc.ActiveDoc, -1); }
    }
    /// <summary>
    /// The field initialisers are the defaults used when no file or key supplies a value. Shape,
    /// Mode, AutoDir and AutoBy start at 0.
    /// </summary>
    public class JmParams
    {
        /// <summary>接头外形：0 = 长方形 / 1 = 圆弧状</summary>
        public int Shape;
        /// <summary>模式（0 / 1 / 2）</summary>
        public int Mode;

        /// <summary>自动切割：最短长度（≥ 0）</summary>
        public double AutoMinLen = 0;
        /// <summary>自动切割：最大长度（≥ 1），默认 2400。</summary>
        public double AutoMaxLen = 2400;
        /// <summary>自动切割：清出距离（≥ 0）。</summary>
        public double AutoClear = 10;
        /// <summary>自动切割：方向（0 / 1 / 2）</summary>
        public int AutoDir;

        /// <summary>自动切割：刀数（≥ 2）</summary>
        public int AutoCount = 2;

        /// <summary>自动切割：分割方式（0 / 1）</summary>
        public int AutoBy;

        public string Layer = "";            // 接头线所在图层
        public double MoveDist = 500;        // 接头移位距离
        public bool ConfirmDir = true;       // 自动模式检出方向后确认

        public double TabWidth = 30;         // 接头长 L
        public double GapSize = 4;           // 缝宽
        public double Spacing = 600;         // 相邻接头之间的距离

        public double AmpMin = 0.12;         // 幅度最小值
        public double AmpMax = 0.25;         // 幅度最大值
        public double Jitter = 0.15;         // 抖动
        public int Teeth = 1;                // 齿数
        public int StartNo = 1;              // 编号起始号

        public bool Number = false;          // 编号开关
        public int NumStyle = 0;             // 编号样式（0 / 1）
        public bool NumCurve = false;        // 编号沿曲线
        public bool NumAccum = false;        // 编号累加
        public bool NumPartNo = true;        // 前缀用零件编号
        public string NumPartSep = "-";      // 零件编号的分隔符
        public double NumSize = 0;           // 编号字号（0 = 自动）
        public string NumPrefix = "";
        public string NumSuffix = "";
        public string NumFont = "";
        public string NumLayer = "";

        public JmParams Clone()
        {
            // A shallow copy is fully independent here, because every field is a value type or an
            // immutable string.
            return (JmParams)MemberwiseClone();
        }
    }

    /// <summary>
    /// 参数持久化：RhinoJointSplitConfig.txt。
    /// </summary>
    public static class JmConfig
    {
        /// <summary>
        /// Recomputed on every access, so Load and Save always use the current result of
        /// AcuteIni.PathOf.
        /// </summary>
        static string FilePath => AcuteIni.PathOf("RhinoJointSplitConfig.txt");
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Tries the invariant culture first, so values written by Save parse the same under any
        /// locale. Only then does it try the current culture, which accepts "2,5" under a
        /// comma-decimal locale. Otherwise it returns def.
        /// </summary>
        static double D(string s, double def)
        {
            double v;
            if (double.TryParse(s, NumberStyles.Float, Inv, out v)) return v;
            return double.TryParse(s, out v) ? v : def;
        }
        /// <summary>
        /// Null becomes empty and the text is trimmed, so " 3 " reads as 3. Text that isn't an
        /// integer, such as "1.0", gives def.
        /// </summary>
        static int I(string s, int def)
        {
            int v;
            return int.TryParse((s ?? "").Trim(), out v) ? v : def;
        }

        /// <summary>
        /// Starts from the defaults, so keys missing from the file keep their initial values. Any
        /// exception is swallowed and the fields filled so far are returned.
        /// </summary>
        public static JmParams Load()
        {
            var p = new JmParams();
            try
            {
                string f = FilePath;
                if (System.IO.File.Exists(f))
                {
                    foreach (string raw in System.IO.File.ReadAllLines(f))
                    {
                        // Splits at the first '=', so a value may itself contain '='. Lines with
                        // no '=' or starting with one are skipped, unknown keys are ignored, and a
                        // repeated key takes its last value.
                        int eq = raw.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = raw.Substring(0, eq).Trim();
                        // The value is not trimmed, so text fields such as layer or numPrefix keep
                        // their spaces exactly as stored.
                        string v = raw.Substring(eq + 1);
                        switch (k)
                        {
                            case "shape":      p.Shape = I(v, 0) == 1 ? 1 : 0; break;
                            // Only 1 and 2 are kept; mode=5 or mode=-1 both fall back to 0.
                            case "mode":       int m = I(v, 0); p.Mode = (m >= 1 && m <= 2) ? m : 0; break;
                            // Raised to at least 1, so autoMaxLen=0.5 becomes 1, while text that
                            // doesn't parse keeps the current 2400.
                            case "autoMaxLen": p.AutoMaxLen = Math.Max(1, D(v, p.AutoMaxLen)); break;
                            case "autoClear":  p.AutoClear = Math.Max(0, D(v, p.AutoClear)); break;
                            case "autoDir":    int ad = I(v, 0); p.AutoDir = (ad >= 1 && ad <= 2) ? ad : 0; break;
                            case "autoBy":     p.AutoBy = I(v, 0) == 1 ? 1 : 0; break;
                            // Both autoCount=1 and text that doesn't parse end up as 2.
                            case "autoCount":  p.AutoCount = Math.Max(2, I(v, 2)); break;
                            case "autoMinLen": p.AutoMinLen = Math.Max(0, D(v, 0)); break;
                            case "layer":      p.Layer = v; break;
                            case "moveDist":   p.MoveDist = D(v, p.MoveDist); break;
                            // Any non-zero integer means true, and a value that doesn't parse
                            // reads as 1, which is true.
                            case "confirmDir": p.ConfirmDir = I(v, 1) != 0; break;
                            case "tabWidth":   p.TabWidth = D(v, p.TabWidth); break;
                            case "gapSize":    p.GapSize = D(v, p.GapSize); break;
                            case "spacing":    p.Spacing = D(v, p.Spacing); break;
                            case "ampMin":     p.AmpMin = D(v, p.AmpMin); break;
                            case "ampMax":     p.AmpMax = D(v, p.AmpMax); break;
                            case "jitter":     p.Jitter = D(v, p.Jitter); break;
                            case "teeth":      p.Teeth = Math.Max(1, I(v, 1)); break;
                            case "number":     p.Number = I(v, 0) != 0; break;
                            case "numStyle":   p.NumStyle = I(v, 0) == 1 ? 1 : 0; break;
                            case "numCurve":   p.NumCurve = I(v, 0) != 0; break;
                            case "startNo":    p.StartNo = Math.Max(0, I(v, 1)); break;
                            case "numAccum":   p.NumAccum = I(v, 0) != 0; break;
                            case "numPartNo":  p.NumPartNo = I(v, 1) != 0; break;
                            case "numPartSep": p.NumPartSep = v; break;
                            case "numSize":    p.NumSize = Math.Max(0, D(v, 0)); break;
                            case "numPrefix":  p.NumPrefix = v; break;
                            case "numSuffix":  p.NumSuffix = v; break;
                            case "numFont":    p.NumFont = v; break;
                            case "numLayer":   p.NumLayer = v; break;
                        }
                    }
                    // Returning here means the legacy files are read only when the new file does
                    // not exist.
                    return p;
                }
                LoadLegacy(p);
            }
            catch { }
            return p;
        }

        /// <summary>首次升级：从老配置文件迁移。</summary>
        static void LoadLegacy(JmParams p)
        {
            // 老 JointMaker 配置
            try
            {
                string f = AcuteIni.PathOf("RhinoJointMakerConfig.txt");
                if (System.IO.File.Exists(f))
                {
                    var l = System.IO.File.ReadAllLines(f);
                    if (l.Length >= 4)
                    {
                        p.TabWidth = D(l[0], p.TabWidth);
                        p.GapSize = D(l[1], p.GapSize);
                        p.Spacing = D(l[2], p.Spacing);
                        p.MoveDist = D(l[3], p.MoveDist);
                    }
                    if (l.Length >= 5) p.Mode = I(l[4], 0) == 1 ? 1 : 0;
                    if (l.Length >= 6) p.Layer = l[5];
                }
            }
            catch { }
            // 老 AutoSplit
            try
            {
                string f = AcuteIni.PathOf("RhinoAutoSplitConfig.txt");
                if (System.IO.File.Exists(f))
                {
                    var l = System.IO.File.ReadAllLines(f);
                    if (l.Length >= 5)
                    {
                        bool c;
                        if (bool.TryParse(l[1], out c)) p.ConfirmDir = c;
                        p.AmpMin = D(l[2], p.AmpMin);
                        p.AmpMax = D(l[3], p.AmpMax);
                        p.Jitter = D(l[4], p.Jitter);
                    }
                    if (l.Length >= 7) p.Teeth = Math.Max(1, I(l[6], 1));
                }
            }
            catch { }
        }

        /// <summary>
        /// Numbers are written in the invariant round-trip "R" format and booleans as 1 or 0, which
        /// is what Load parses. Text goes in as is after '='. Write errors are not caught and reach
        /// the caller.
        /// </summary>
        public static void Save(JmParams p)
        {
            Func<double, string> S = x => x.ToString("R", Inv);
            System.IO.File.WriteAllLines(FilePath, new[]
            {
                "shape=" + p.Shape,
                "mode=" + p.Mode,
                "autoMaxLen=" + S(p.AutoMaxLen),
                "autoClear=" + S(p.AutoClear),
                "autoDir=" + p.AutoDir,
                "autoBy=" + p.AutoBy,
                "autoCount=" + p.AutoCount,
                "autoMinLen=" + S(p.AutoMinLen),
                "layer=" + p.Layer,
                "moveDist=" + S(p.MoveDist),
                "confirmDir=" + (p.ConfirmDir ? 1 : 0),
                "tabWidth=" + S(p.TabWidth),
                "gapSize=" + S(p.GapSize),
                "spacing=" + S(p.Spacing),
                "ampMin=" + S(p.AmpMin),
                "ampMax=" + S(p.AmpMax),
                "jitter=" + S(p.Jitter),
                "teeth=" + p.Teeth,
                "number=" + (p.Number ? 1 : 0),
                "numStyle=" + p.NumStyle,
                "numCurve=" + (p.NumCurve ? 1 : 0),
                "startNo=" + p.StartNo,
                "numAccum=" + (p.NumAccum ? 1 : 0),
                "numPartNo=" + (p.NumPartNo ? 1 : 0),
                "numPartSep=" + p.NumPartSep,
                "numSize=" + S(p.NumSize),
                "numPrefix=" + p.NumPrefix,
                "numSuffix=" + p.NumSuffix,
                "numFont=" + p.NumFont,
                "numLayer=" + p.NumLayer,
            });
        }
    }

    /// <summary>一个零件组：外轮廓母体 + 跟随对象。</summary>
    public class JmGroup
    {
        public RhinoObject OuterObj;
        public Curve Outer;
        public List<RhinoObject> Sources = new List<RhinoObject>();
        public List<Curve> Loops = new List<Curve>();
        public List<JmFollower> Followers = new List<JmFollower>();
    }

    /// <summary>跟随对象。</summary>
    public class JmFollower
    {
        public RhinoObject Src;
        public bool WasSplit;
        public List<Tuple<Curve, Vector3d>> Parts = new List<Tuple<Curve, Vector3d>>();
    }

    /// <summary>一条切口的几何。</summary>
    public class JmCut
    {
        public Point3d O;
        public Vector3d D;       // 方向
        public Vector3d N;        // 平面法线
        public bool Finite;       // true = 只在 [S0,S1] 区间内切
        public double S0, S1;
    }

    /// <summary>切口完整几何</summary>
    public class JmCutGeom
    {
        public bool Valid;
        public int Shape;                  // 0 直 / 1 圆弧

        // ---- 两种外形共用 ----
        public Point3d PA;                 // 局部原点
        public Vector3d D, N;              // 局部轴
        public double L;                   // 接头长
        public double Gap;                // 缝宽
        public double T0, T1;              // 有效区间
        // ---- 直缝 ----
        public List<double[]> Tabs;         // 接头区间
        public List<double[]> Zig;          // 圆弧接头折线 {s, 偏移}
        // ---- 布尔体 ----
        public Brep StraightBrep;           // 直缝布尔体
        public Brep ZigBrep;                // 圆弧布尔体
        public bool DidSplit;
        public int Plain;
        public bool Finite;
        public double Lo, Hi;
        public double Band;
        /// <summary>
        /// Linear interpolation over Zig's {s, offset} points, using the first segment whose [s0,
        /// s1] range contains t. For example, {0,0} and {10,2} give 1 at t = 5. Returns 0 when Zig
        /// has fewer than two points or t lies in no segment. Segments shorter than 1e-12 are
        /// skipped to avoid dividing by zero.
        /// </summary>
        public double ZigAt(double t)
        {
            if (Zig == null || Zig.Count < 2) return 0;
            for (int i = 0; i + 1 < Zig.Count; i++)
            {
                double s0 = Zig[i][0], s1 = Zig[i + 1][0];
                if (t < s0 || t > s1 || s1 - s0 < 1e-12) continue;
                return Zig[i][1] + (Zig[i + 1][1] - Zig[i][1]) * (t - s0) / (s1 - s0);
            }
            return 0;
        }
        public List<double[]> Spans = new List<double[]>();   // {s0,s1} …
    }

    public class JmResult
    {
        public int Shapes;     // 形状组数
        public int Cuts;       // 切出的接头数
        public int Pieces;     // 切出的碎片数
        public int Followers;  // 跟随对象数
        public int Ungrouped;  // 组外跟随对象数
        public int Outside;    // 落在形状外被跳过的跟随对象数
        public int Labels;     // 纳入切割的文字标注数
        public int Numbers;    // 添加的编号文字数
        public int Mouths;
        public int Plain;
        public int NoSeparate;
        public int NextNo;     // 下一个可用的编号。
        public int Skipped;    // 自动切割：被跳过的零件数
        public int Missed;
        public int AutoNoNeed; // 自动切割：没切的零件数
        public string Error;      // 非空 = 出错
        public List<string> Notes = new List<string>();
        public List<Guid> Ids = new List<Guid>();   // 新对象（选中之用）
    }

    public static class JmLog
    {
        // 诊断日志：受诊断开关控制
        public static void Write(string line)
        {
            // Returns at once unless diagnostics are enabled.
            if (!Acute.Cmd._AcuteDiag.AcuteDiag.Enabled) return;
            try
            {
                // Each call adds one line, stamped with local time, to a log in a "ri" folder
                // beside the add-in assembly; the folder is created if needed. Any failure is
                // swallowed, so logging never interrupts the caller.
                string dir = Path.GetDirectoryName(typeof(JmLog).Assembly.Location);
                if (string.IsNullOrEmpty(dir)) return;
                dir = Path.Combine(dir, "ri");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "jointsplit.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch { }
        }
    }
}
