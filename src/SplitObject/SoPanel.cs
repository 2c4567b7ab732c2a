/*
 * The split-object panel: preview on the left, settings on the right, drawn by the native engine.
 * Open loads the engine, hands it the remembered settings, the layer and font names and the path
 * of the preview data file SoEngine writes, then polls it on RhinoApp.Idle. Each button press
 * (1 pick, 2 auto split, 3 apply) saves the panel's values and goes to SoEngine.Handle with them;
 * the panel stays open for the next press. Closing the panel ends the polling and drops the
 * session. Status writes the panel's status line; Splits reads back the cut set the preview
 * holds. The settings are remembered as KEY=VALUE lines in the Acute settings folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Rhino;
using Rhino.UI;
using Acute.Cmd._AcuteIni;

namespace Acute.Cmd.SplitObject
{
    public static class SoPanel
    {
        const string kTitle = "分割对象";
        /// <summary>True while OnIdle is subscribed, so a second Open does not poll twice.</summary>
        static bool s_hooked;

        public static void Open(RhinoDoc doc)
        {
            if (doc == null) return;
            string err;
            if (!SplitObjNative.EnsureLoaded(out err)) { Dialogs.ShowMessage(err, kTitle); return; }

            SplitObjNative.SplitObjIO io = Load();
            int rc;
            try
            {
                rc = SplitObjNative.ShowSplitObjectPanel(ref io,
                    string.Join("\t", SoEngine.LayerNames(doc)),
                    string.Join("\t", SoEngine.FontNames()),
                    SoEngine.DataPath);
            }
            catch (Exception ex)
            {
                Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, kTitle);
                return;
            }
            SoLog.Write("==== 打开面板 rc=" + rc);
            // 0 = opened, 1 = it was already open; anything else failed.
            if (rc != 0 && rc != 1)
            {
                RhinoApp.WriteLine("分割对象：面板打开失败(" + rc + ")。");
                return;
            }
            if (rc == 1) RhinoApp.WriteLine("分割对象：面板已在打开状态。");
            // A freshly opened panel starts without a pick: an older session would show outlines
            // the user no longer means.
            else SoEngine.ClearSession();
            if (!s_hooked) { s_hooked = true; RhinoApp.Idle += OnIdle; }
        }

        static void OnIdle(object sender, EventArgs e)
        {
            SplitObjNative.SplitObjIO io = new SplitObjNative.SplitObjIO
            {
                splitLayer = "", numPrefix = "", numSuffix = "", numFont = "", numLayer = "", numPartSep = ""
            };
            int action = 0, r;
            // A throwing poll counts as a closed panel, so the handler does not throw on every tick.
            try { r = SplitObjNative.SplitObjectPanelPoll(ref io, ref action); }
            catch (Exception ex) { r = -2; SoLog.Write("轮询异常: " + ex.Message); }
            if (r == 0) return;
            if (r < 0)
            {
                RhinoApp.Idle -= OnIdle;
                s_hooked = false;
                SoEngine.ClearSession();
                SoLog.Write("面板关了 r=" + r);
                return;
            }
            // The values are kept before acting, so they are remembered even when the action fails.
            try { Save(io); } catch { }
            if (action < 1 || action > 3) return;
            // The active document at the time of the press: the panel may outlive a document switch.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            SoLog.Write("面板动作 " + action);
            try { SoEngine.Handle(doc, action, io); }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("分割对象异常：" + ex.Message);
                Status("出错：" + ex.Message, true);
                SoLog.Write("✗ 异常: " + ex);
            }
        }

        /// <summary>The status line under the preview.</summary>
        public static void Status(string text, bool error)
        {
            try { SplitObjNative.SplitObjectPanelStatus(text ?? "", error ? 1 : 0); } catch { }
        }

        /// <summary>The cut set the preview holds, in SoGeom.ParseSplits form; "" when it can't be read.</summary>
        public static string Splits()
        {
            try
            {
                StringBuilder sb = new StringBuilder(8192);
                int n = SplitObjNative.SplitObjectPanelGetSplits(sb, sb.Capacity);
                if (n < 0) return "";
                // The text did not fit (terminator included): once more with room for all of it.
                if (n >= sb.Capacity)
                {
                    sb = new StringBuilder(n + 16);
                    n = SplitObjNative.SplitObjectPanelGetSplits(sb, sb.Capacity);
                    if (n < 0) return "";
                }
                return sb.ToString();
            }
            catch { return ""; }
        }

        // ---- remembered settings ----

        static string CfgPath { get { return AcuteIni.PathOf("RhinoSplitObject.txt"); } }

        /// <summary>The saved settings; a missing key or file gives its default.</summary>
        static SplitObjNative.SplitObjIO Load()
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            try
            {
                if (File.Exists(CfgPath))
                    foreach (string line in File.ReadAllLines(CfgPath))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0) d[line.Substring(0, eq)] = line.Substring(eq + 1);
                    }
            }
            catch { }
            Func<string, int, int> I = (k, def) => { string s; int v; return d.TryGetValue(k, out s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def; };
            Func<string, double, double> D = (k, def) => { string s; double v; return d.TryGetValue(k, out s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def; };
            Func<string, string, string> S = (k, def) => { string s; return d.TryGetValue(k, out s) ? s : def; };
            return new SplitObjNative.SplitObjIO
            {
                sheetLen = D("sheetLen", 2440), sheetWid = D("sheetWid", 1220), margin = D("margin", 0),
                tenonH = D("tenonH", 0), numSize = D("numSize", 0), explodeGap = D("explodeGap", 0),
                splitMode = I("splitMode", 0), splitCount = I("splitCount", 2),
                tenon = I("tenon", 0), tenonCount = I("tenonCount", 1), tenonStyle = I("tenonStyle", 0), tenonDir = I("tenonDir", 2),
                number = I("number", 1), numStyle = I("numStyle", 0), numCurve = I("numCurve", 0),
                numOrder = I("numOrder", 0), startNo = I("startNo", 1),
                numPartNo = I("numPartNo", 1), delPartNo = I("delPartNo", 0), deleteSource = I("deleteSource", 1),
                explode = I("explode", 0),
                splitLayer = S("splitLayer", ""), numPrefix = S("numPrefix", ""), numSuffix = S("numSuffix", ""),
                numFont = S("numFont", SoEngine.kDefaultFont), numLayer = S("numLayer", ""), numPartSep = S("numPartSep", "-"),
            };
        }

        static void Save(SplitObjNative.SplitObjIO o)
        {
            Func<double, string> F = v => v.ToString("R", CultureInfo.InvariantCulture);
            File.WriteAllLines(CfgPath, new[]
            {
                "sheetLen=" + F(o.sheetLen), "sheetWid=" + F(o.sheetWid), "margin=" + F(o.margin),
                "tenonH=" + F(o.tenonH), "numSize=" + F(o.numSize), "explodeGap=" + F(o.explodeGap),
                "splitMode=" + o.splitMode, "splitCount=" + o.splitCount,
                "tenon=" + o.tenon, "tenonCount=" + o.tenonCount, "tenonStyle=" + o.tenonStyle, "tenonDir=" + o.tenonDir,
                "number=" + o.number, "numStyle=" + o.numStyle, "numCurve=" + o.numCurve,
                "numOrder=" + o.numOrder, "startNo=" + o.startNo,
                "numPartNo=" + o.numPartNo, "delPartNo=" + o.delPartNo, "deleteSource=" + o.deleteSource,
                "explode=" + o.explode,
                "splitLayer=" + (o.splitLayer ?? ""), "numPrefix=" + (o.numPrefix ?? ""), "numSuffix=" + (o.numSuffix ?? ""),
                "numFont=" + (o.numFont ?? ""), "numLayer=" + (o.numLayer ?? ""), "numPartSep=" + (o.numPartSep ?? ""),
            });
        }
    }
}
