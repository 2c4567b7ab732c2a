/*
 * Opens the native select-same panel and connects its buttons to the _SelectSame command. Open
 * loads the native library, hands the panel the saved options and hooks OnIdle to RhinoApp.Idle
 * once. OnIdle polls the panel only while no command runs; a button (1 = select by the ticked
 * criteria, 2 = quick: same shape only) saves the options, stores them with the code and starts
 * "_SelectSame", whose run takes them back through Take, once. A closed panel unhooks the poll.
 * The options are kept one value a line, in field order, in RhinoSelectSame.txt under AcuteIni.
 */
using System;
using System.Globalization;
using System.IO;
using Acute.Cmd._AcuteIni;
using Rhino;

namespace Acute.Cmd.SelectSame
{
    /// <summary>选相同 · 顶层面板。</summary>
    public static class SsPanel
    {
        static int s_action;
        static SelectSameNative.SelectSameIO s_io;
        static bool s_hooked;

        static string ConfigPath { get { return AcuteIni.PathOf("RhinoSelectSame.txt"); } }

        /// <summary>面板发起的一次执行：返回动作码(1 按条件 / 2 只比形状)和面板的选项，取走后清零。没有则 0。</summary>
        public static int Take(out SelectSameNative.SelectSameIO io)
        {
            io = s_io;
            int a = s_action;
            s_action = 0;
            return a;
        }

        /// <summary>开面板。打开了(或本来就开着)返回 true；库或窗口打不开返回 false，调用方就用默认选项直接执行。</summary>
        public static bool Open()
        {
            string err;
            if (!SelectSameNative.EnsureLoaded(out err)) { RhinoApp.WriteLine("选相同：" + err); return false; }
            var io = Defaults();
            int rc;
            try { rc = SelectSameNative.ShowSelectSamePanel(ref io); }
            catch (Exception ex) { RhinoApp.WriteLine("选相同：打开面板异常 " + ex.Message); return false; }
            if (rc != 0 && rc != 1) { RhinoApp.WriteLine("选相同：面板没能打开(" + rc + ")。"); return false; }
            if (!s_hooked) { s_hooked = true; RhinoApp.Idle += OnIdle; }
            return true;
        }

        /// <summary>上次保存的选项；没有保存过(或读不出)的项取内置默认：全部范围、公差 0.1mm、只勾形状、大小不分方向。</summary>
        public static SelectSameNative.SelectSameIO Defaults()
        {
            var io = new SelectSameNative.SelectSameIO { tol = 0.1, cShape = 1, cSizeAnyDir = 1 };
            try
            {
                if (!File.Exists(ConfigPath)) return io;
                var s = File.ReadAllLines(ConfigPath);
                io.tol = Num(s, 0, io.tol);
                int i = 1;
                io.scope = Flag(s, i++, io.scope); io.tolPercent = Flag(s, i++, io.tolPercent);
                io.groupAsOne = Flag(s, i++, io.groupAsOne); io.append = Flag(s, i++, io.append);
                io.cShape = Flag(s, i++, io.cShape); io.cSize = Flag(s, i++, io.cSize); io.cLength = Flag(s, i++, io.cLength);
                io.cArea = Flag(s, i++, io.cArea); io.cRadius = Flag(s, i++, io.cRadius); io.cClosed = Flag(s, i++, io.cClosed);
                io.cLayer = Flag(s, i++, io.cLayer); io.cColor = Flag(s, i++, io.cColor); io.cLinetype = Flag(s, i++, io.cLinetype);
                io.cType = Flag(s, i++, io.cType); io.cName = Flag(s, i++, io.cName); io.cText = Flag(s, i++, io.cText);
                io.cTextHeight = Flag(s, i++, io.cTextHeight); io.cFont = Flag(s, i++, io.cFont); io.cBlock = Flag(s, i++, io.cBlock);
                io.cMirror = Flag(s, i++, io.cMirror); io.cSizeAnyDir = Flag(s, i++, io.cSizeAnyDir);
                if (io.tol < 0) io.tol = 0;
                if (io.scope < 0 || io.scope > 2) io.scope = 0;
            }
            catch { }
            return io;
        }

        static void Save(SelectSameNative.SelectSameIO io)
        {
            try
            {
                var inv = CultureInfo.InvariantCulture;
                int[] f = { io.scope, io.tolPercent, io.groupAsOne, io.append,
                    io.cShape, io.cSize, io.cLength, io.cArea, io.cRadius, io.cClosed, io.cLayer, io.cColor, io.cLinetype,
                    io.cType, io.cName, io.cText, io.cTextHeight, io.cFont, io.cBlock, io.cMirror, io.cSizeAnyDir };
                var lines = new string[f.Length + 1];
                lines[0] = io.tol.ToString("R", inv);
                for (int i = 0; i < f.Length; i++) lines[i + 1] = f[i].ToString(inv);
                File.WriteAllLines(ConfigPath, lines);
            }
            catch { }
        }

        /// <summary>A missing or unparsable line keeps the default; parsing uses the invariant culture.</summary>
        static double Num(string[] lines, int i, double dflt)
        {
            double v;
            if (lines != null && i < lines.Length && double.TryParse(lines[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            return dflt;
        }

        static int Flag(string[] lines, int i, int dflt) { return (int)Num(lines, i, dflt); }

        static void OnIdle(object sender, EventArgs e)
        {
            if (Rhino.Commands.Command.InCommand()) return;       // 命令跑着别插话
            var io = new SelectSameNative.SelectSameIO();
            int action = 0;
            int rc;
            try { rc = SelectSameNative.SelectSamePanelPoll(ref io, ref action); }
            catch { rc = -2; }
            if (rc < 0) { RhinoApp.Idle -= OnIdle; s_hooked = false; return; }   // 面板关了，摘钩
            if (rc == 0 || action < 1 || action > 2) return;
            Save(io);
            // Both must be set before RunScript, because the command it starts reads them back
            // through Take.
            s_io = io;
            s_action = action;
            if (!RhinoApp.RunScript("_SelectSame", false))
            {
                // A later, unrelated run must not pick up this stale press.
                s_action = 0;
                RhinoApp.WriteLine("选相同：命令没跑起来(Rhino 正忙？)，再点一次试试。");
            }
        }
    }
}
