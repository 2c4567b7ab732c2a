/*
 * Splits picked curves into solid dash pieces of a set length separated by gaps, keeps each
 * curve's pieces in a new group, and deletes the original. The two lengths are read from a
 * two-line text file, changed through command options, and written back whenever an option
 * changes, so the next run starts from them. Each curve is walked by arc length, and one piece is
 * trimmed per solid-plus-gap period.
 */
using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;

#pragma warning disable CS8618
#pragma warning disable CS8600
#pragma warning disable CS8602
#pragma warning disable CS0169

namespace Acute.Cmd.MakeDashedCurves
{
    internal static class Entry
    {
        public static void Run()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            
            string cfgPath = _AcuteIni.AcuteIni.PathOf("RhinoPhysicalDashedConfig.txt", null);
            double solidLen = 10.0;
            double gapLen = 5.0;

            // A missing file or one with fewer than two lines keeps the defaults 10 and 5, and a
            // line that fails to parse keeps only its own default.
            if (System.IO.File.Exists(cfgPath))
            {
                var lines = System.IO.File.ReadAllLines(cfgPath);
                if (lines.Length >= 2)
                {
                    if (double.TryParse(lines[0].Trim(), out double s)) solidLen = s;
                    if (double.TryParse(lines[1].Trim(), out double g)) gapLen = g;
                }
            }

            GetObject go = new GetObject();
            go.SetCommandPrompt($"请选择要物理打断为虚线的线条 (实线:{solidLen}mm, 断线:{gapLen}mm)");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.GroupSelect = true;

            // Both options are bounded below at 0.01 when they are set through the prompt.
            OptionDouble optSolid = new OptionDouble(solidLen, true, 0.01);
            OptionDouble optGap = new OptionDouble(gapLen, true, 0.01);
            go.AddOptionDouble("SolidLength", ref optSolid);
            go.AddOptionDouble("GapLength", ref optGap);

            // Changing an option returns Option instead of objects, so the loop saves the new
            // values, refreshes the prompt and asks again, while any result other than objects
            // ends the command.
            while (true)
            {
                GetResult res = go.GetMultiple(1, 0);
                if (res == GetResult.Option)
                {
                    solidLen = optSolid.CurrentValue;
                    gapLen = optGap.CurrentValue;
                    System.IO.File.WriteAllLines(cfgPath, new string[] { solidLen.ToString(), gapLen.ToString() });
                    go.SetCommandPrompt($"请选择要物理打断为虚线的线条 (实线:{solidLen}mm, 断线:{gapLen}mm)");
                    continue;
                }
                else if (res != GetResult.Object)
                {
                    return;
                }
                break;
            }

            // Cleared so that only the new pieces end up selected.
            doc.Objects.UnselectAll();
            int brokenCurvesCount = 0;
            int totalPieces = 0;

            RhinoApp.WriteLine("正在计算切断并生成物理短线...");

            foreach (ObjRef objRef in go.Objects())
            {
                RhinoObject rhObj = objRef.Object();
                Curve curve = objRef.Curve();
                
                if (rhObj == null || curve == null) continue;
                
                double length = curve.GetLength();
                // A curve no longer than one solid piece plus 0.001 is left whole and gets no
                // group.
                if (length <= solidLen + 0.001) continue; // Too short to break

                // One group is created per source curve, and the copied attributes carry that
                // group onto every piece.
                int groupIndex = doc.Groups.Add();
                ObjectAttributes attr = rhObj.Attributes.Duplicate();
                attr.AddToGroup(groupIndex);

                double currentDist = 0.0;
                bool hasBroken = false;

                // Example: with length 32, solid 10 and gap 5, the pieces cover 0 to 10, 15 to 25
                // and 30 to 32, and the last one is cut short at the curve end.
                while (currentDist < length)
                {
                    double startDist = currentDist;
                    double endDist = currentDist + solidLen;
                    if (endDist > length) endDist = length;

                    double startParam, endParam;
                    if (curve.LengthParameter(startDist, out startParam) && curve.LengthParameter(endDist, out endParam))
                    {
                        // A piece whose start and end map to the same parameter is skipped.
                        if (startParam < endParam)
                        {
                            Curve seg = curve.Trim(startParam, endParam);
                            if (seg != null && seg.IsValid)
                            {
                                Guid segId = doc.Objects.AddCurve(seg, attr);
                                doc.Objects.Select(segId); // Keep them selected
                                totalPieces++;
                                hasBroken = true;
                            }
                        }
                    }

                    currentDist += solidLen + gapLen;
                }

                // The original is deleted only if at least one piece was added.
                if (hasBroken)
                {
                    doc.Objects.Delete(rhObj.Id, true); // Delete original
                    brokenCurvesCount++;
                }
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine($"✅ 物理打断完成！成功打断了 {brokenCurvesCount} 根曲线，共生成 {totalPieces} 段实体短线！(群组已保留)");
        }
    }
}
