/*
 * Asks for an edge-to-edge gap and an axis, then passes the picked objects and the active
 * construction plane to a shared distributing routine inside one undo record. The objects whose
 * ids that routine reports are then selected. The gap is remembered between runs in a one-number
 * text file; the axis always starts as X.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Acute.Cmd.QuickOps;

namespace Acute.Cmd.GapDistribute
{
    internal static class Entry
    {
        public static void Run() { GapDistributeCommand.Run(); }
    }

    /// <summary>Lays the selected objects out along X or Y with a fixed
    /// edge-to-edge gap; the last gap used is remembered.</summary>
    public static class GapDistributeCommand
    {
        static string ConfigPath
        {
            get { return Acute.Cmd._AcuteIni.AcuteIni.PathOf("RhinoGapDistribute.txt"); }
        }

        static double LoadGap()
        {
            // Returns the saved gap when the file holds a non-negative invariant-culture number.
            // Otherwise, including on read errors, it returns 10.
            try
            {
                double g;
                if (System.IO.File.Exists(ConfigPath)
                    && double.TryParse(System.IO.File.ReadAllText(ConfigPath).Trim(),
                        System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out g)
                    && g >= 0)
                    return g;
            }
            catch { }
            return 10.0;
        }

        static void SaveGap(double g)
        {
            // The round-trip format makes the reloaded gap equal to the saved value exactly.
            try { System.IO.File.WriteAllText(ConfigPath, g.ToString("R", CultureInfo.InvariantCulture)); }
            catch { }
        }

        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            double gap = LoadGap();
            bool alongX = true;
            GetNumber gn;
            while (true)
            {
                gn = new GetNumber();
                gn.SetCommandPrompt("沿 " + (alongX ? "X" : "Y") + " 排开的间距(边到边; 0 = 紧挨着)");
                gn.SetDefaultNumber(gap);
                // Zero is allowed, which matches LoadGap's g >= 0 check, so a saved gap always
                // passes this limit.
                gn.SetLowerLimit(0.0, false);
                gn.AcceptNothing(true);
                int iX = gn.AddOption("X");
                gn.AddOption("Y");
                GetResult res = gn.Get();
                if (res == GetResult.Option)
                {
                    // Any option other than X selects Y. The prompt is then rebuilt with the new
                    // axis in its text.
                    alongX = (gn.OptionIndex() == iX);
                    continue;
                }
                if (res == GetResult.Number) gap = gn.Number();
                else if (res != GetResult.Nothing) return;
                break;
            }
            SaveGap(gap);

            var go = new GetObject();
            go.SetCommandPrompt("选要沿 " + (alongX ? "X" : "Y") + " 按间距 " + gap.ToString("0.###")
                + " 排开的对象(回车确认)");
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            // Objects already selected stay selected when more are picked.
            go.DeselectAllBeforePostSelect = false;
            if (go.GetMultiple(1, 0) != GetResult.Object) return;

            Plane planeD;
            // World XY is used when there is no active view to read a construction plane from.
            try { planeD = doc.Views.ActiveView.ActiveViewport.ConstructionPlane(); }
            catch { planeD = Plane.WorldXY; }

            var newIds = new List<Guid>();
            uint undo = doc.BeginUndoRecord("按间距排开");
            int n;
            try
            {
                // The routine fills newIds. A negative return is reported as too few items: at
                // least two are needed, and a group counts as one.
                n = QuickOpsCommand.DistributeGap(doc, go.Objects(), planeD, alongX, gap, newIds);
            }
            finally
            {
                // The undo record is closed even if the distributing routine throws.
                doc.EndUndoRecord(undo);
            }
            if (n < 0)
            {
                RhinoApp.WriteLine("❌ 至少要两件才能排开(一个群组算一件)。");
                return;
            }

            doc.Objects.UnselectAll();
            // Only the ids the routine reported are selected after the move.
            foreach (var id in newIds) doc.Objects.Select(id);
            doc.Views.Redraw();
            RhinoApp.WriteLine("✅ 按间距排开：" + n + " 件沿 " + (alongX ? "X" : "Y") + " 排开，间距 " + gap.ToString("0.###") + "。");
        }
    }
}
