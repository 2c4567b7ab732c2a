/*
 * Accumulates Stopwatch time per named phase for one unfold run and reports it. Begin resets all
 * the shared static state and decides whether recording is on. Callers then chain Lap calls
 * through one running tick and add Note and Part entries. End writes the summary to the log and
 * the command line, and a later IdleReached logs the gap until Rhino goes idle. Phases named with
 * the Wait prefix are summed apart and kept out of the program total.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Acute.Cmd._AcuteDiag;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using RhinoApplication = Rhino.RhinoApp;

namespace Acute.Cmd.SheetMetalUnfold
{
    /// <summary>
    /// `_SheetPerf`：`_SheetUnfold` 内部的耗时统计。
    ///
    /// 各阶段用 Stopwatch 计时并累加。结束时把明细写进 ri\sheetunfold.log，
    /// 并在命令行报出最费时的几个阶段。
    ///
    /// 以 <see cref="Wait"/> 开头的阶段是"等用户"的时间，不算在程序耗时里。
    /// </summary>
    public static class SheetPerf
    {
        /// <summary>
        /// 拼法叫"等用户"的阶段话的前缀：它整段时间都在等人在图纸上点东西，
        /// 不是程序在干活，不算进程序耗时。
        /// </summary>
        public const string Wait = "〔等用户〕";

        /// <summary>
        /// When true, Begin turns recording on even if AcuteDiag.Enabled is false.
        /// </summary>
        public static bool Force;
        private static bool _on;
        private static string _title;
        private static long _t0;
        /// <summary>
        /// Timestamp taken at the end of End; zero means IdleReached has nothing to report.
        /// </summary>
        private static long _endTick;
        /// <summary>
        /// Phase names in first-seen order; _ticks and _calls hold each phase's summed raw ticks
        /// and its call count under the same key.
        /// </summary>
        private static readonly List<string> _order = new List<string>();
        private static readonly Dictionary<string, long> _ticks = new Dictionary<string, long>();
        private static readonly Dictionary<string, int> _calls = new Dictionary<string, int>();
        private static readonly List<string> _notes = new List<string>();
        // 展开最慢的几件也记在这里，报告里单独列出。
        private static readonly List<KeyValuePair<double, string>> _parts = new List<KeyValuePair<double, string>>();

        public static bool On { get { return _on; } }
        public static string LastReport;

        public static long Tick() { return Stopwatch.GetTimestamp(); }
        /// <summary>
        /// Converts raw ticks to milliseconds: with a Frequency of 10,000,000, a gap of 25,000
        /// ticks gives 2.5 ms.
        /// </summary>
        public static double Ms(long from) { return (Tick() - from) * 1000.0 / Stopwatch.Frequency; }

        public static void Begin(string title)
        {
            // Decided once per run; Lap, Note and Part all check this flag.
            _on = Force || AcuteDiag.Enabled;
            _title = title;
            _t0 = Tick();
            _endTick = 0;
            _order.Clear();
            _ticks.Clear();
            _calls.Clear();
            _notes.Clear();
            _parts.Clear();
        }

        /// <summary>
        /// 展开返回、Rhino 重新空闲时调用：把 <see cref="End"/> 到此刻的这段时间
        /// （主要是重绘）记进日志；超过 0.5s 时也在命令行提示。
        /// 没有待收的结束时刻时什么也不做。
        /// </summary>
        public static void IdleReached()
        {
            // Only the first call after an End reports, because clearing _endTick turns later
            // calls into no-ops.
            if (_endTick == 0) return;
            double d = Ms(_endTick);
            _endTick = 0;
            Write(string.Format(CultureInfo.InvariantCulture,
                "  收尾(展开返回 → Rhino 重新空闲，主要是重绘)  {0:0.0} ms", d) + Environment.NewLine);
            if (d >= 500)
            {
                try
                {
                    RhinoApplication.WriteLine(string.Format(CultureInfo.InvariantCulture,
                        "[耗时] 展开后重绘用了 {0:0.00}s", d / 1000));
                }
                catch { }
            }
        }

        /// <summary>
        /// Charges the time since tk to the named phase, then moves tk to now so the caller's next
        /// Lap measures from here. Example: tk=100, Lap("A") at 160 adds 60 ticks; Lap("A") at 200
        /// adds 40, giving A 100 ticks over 2 calls. tk advances even when recording is off.
        /// </summary>
        public static void Lap(string name, ref long tk)
        {
            long now = Tick();
            if (_on)
            {
                long acc;
                // A name not yet seen leaves acc at zero and is appended to _order once.
                if (!_ticks.TryGetValue(name, out acc)) _order.Add(name);
                int c;
                _calls.TryGetValue(name, out c);
                _ticks[name] = acc + (now - tk);
                _calls[name] = c + 1;
            }
            tk = now;
        }

        public static void Note(string s) { if (_on) _notes.Add(s); }

        public static void Part(double ms, string desc)
        {
            if (_on) _parts.Add(new KeyValuePair<double, string>(ms, desc));
        }

        /// <summary>
        /// 结束统计：汇总各阶段的耗时、占比和次数，以及单件展开最慢的几件，
        /// 写进日志；再在命令行报出程序耗时和最费时的三个阶段。
        /// 记下结束时刻，留给 <see cref="IdleReached"/> 统计收尾时间。
        /// </summary>
        public static void End()
        {
            if (!_on) return;
            // Cleared first so laps after End are ignored and a second End returns at once.
            _on = false;
            double f = 1000.0 / Stopwatch.Frequency;
            double prog = 0, wait = 0;
            // Wait phases go to wait, all others to prog, which is the base for the percentages.
            foreach (string k in _order)
            {
                if (k.StartsWith(Wait)) { wait += _ticks[k] * f; continue; }
                prog += _ticks[k] * f;
            }
            var sb = new StringBuilder();
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "{0}  ==== {1}  程序耗时 {2:0.00}s  (另：等用户 {3:0.0}s，不算在内) ====",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), _title, prog / 1000, wait / 1000));
            foreach (string s in _notes) sb.AppendLine("  " + s);
            sb.AppendLine("  阶段                              耗时ms    占比   次数");
            // Wait phases get key -1, which puts them after every program phase; the rest sort by
            // time, largest first.
            foreach (string k in _order.OrderByDescending(x => x.StartsWith(Wait) ? -1 : _ticks[x]))
            {
                double ms = _ticks[k] * f;
                bool w = k.StartsWith(Wait);
                // The share column shows "-" for Wait phases, and for every phase when prog is
                // zero, so there is no division by zero.
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "  {0}{1,9:0.0}  {2,6}  {3,5}",
                    Pad(k, 32), ms, w ? "-" : (prog > 0 ? (ms * 100.0 / prog).ToString("0.0", CultureInfo.InvariantCulture) + "%" : "-"),
                    _calls[k]));
            }
            // Printed only when more than one part was recorded, and showing at most the five
            // slowest.
            if (_parts.Count > 1)
            {
                sb.AppendLine("  单件展开最慢的几件：");
                foreach (KeyValuePair<double, string> p in _parts.OrderByDescending(p => p.Key).Take(5))
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "    {0,8:0.0} ms  {1}", p.Key, p.Value));
            }
            LastReport = sb.ToString();
            Write(LastReport);
            var top = _order.Where(x => !x.StartsWith(Wait)).OrderByDescending(x => _ticks[x]).Take(3)
                            .Select(x => string.Format(CultureInfo.InvariantCulture, "{0} {1:0.0}s", x, _ticks[x] * f / 1000.0));
            try
            {
                RhinoApplication.WriteLine(string.Format(CultureInfo.InvariantCulture,
                    "[耗时] {0} 程序用了 {1:0.00}s；最费时：{2}。明细见 ri\\sheetunfold.log",
                    _title, prog / 1000.0, string.Join("，", top)));
            }
            catch { }
            _endTick = Tick();
        }

        private static string Pad(string s, int width)
        {
            // Counts display columns, with each char above 0x2E80 taking two, so mixed-script
            // names line up. A name already at or past the width gets a single trailing space.
            int w = 0; foreach (char ch in s) w += ch > 0x2E80 ? 2 : 1;
            return w >= width ? s + " " : s + new string(' ', width - w);
        }

        private static void Write(string text)
        {
            try
            {
                string dir = null;
                try { dir = Path.GetDirectoryName(typeof(SheetPerf).Assembly.Location); } catch { }
                // The log goes to an ri folder next to this assembly; an unknown location or any
                // IO error drops the text silently.
                if (string.IsNullOrEmpty(dir)) return;
                string logDir = Path.Combine(dir, "ri"); Directory.CreateDirectory(logDir);
                File.AppendAllText(Path.Combine(logDir, "sheetunfold.log"), text);
            }
            catch { }
        }
    }
}
