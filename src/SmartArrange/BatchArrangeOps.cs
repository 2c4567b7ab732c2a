/*
 * Lines up picked objects side by side along the construction-plane X axis, or stacks them down
 * its Y axis, with a fixed gap, all as one undoable step. Execute measures each picked object in
 * the active view's construction plane. When group recognition is on, objects that share their
 * first group are merged into one unit whose boxes are unioned. Units are then sorted and packed
 * from the first unit's edge, and every id in a unit is moved by the same translation. SaveConfig
 * writes the spacing and the group flag as two lines.
 */
using Acute.Cmd._AcuteIni;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Acute.Cmd.SmartArrange
{
    /// <summary>
    /// 批量智能排列 公共函数
    /// </summary>
    public static class BatchArrangeOps
    {
        /// <summary>配置文件：间距 &#92;&#92; 按群组</summary>
        public static readonly string ConfigPath = AcuteIni.PathOf("RhinoSmartArrangeConfig.txt");

        public static void SaveConfig(double spacing, bool recognizeGroup)
        {
            // Spacing goes on the first line and the group flag on the second; any write error is
            // swallowed, so a failed save never stops the caller.
            try { System.IO.File.WriteAllLines(ConfigPath, new string[] { spacing.ToString(), recognizeGroup.ToString() }); }
            catch { }
        }

        /// <summary>
        /// 批量排列工件元素
        /// </summary>
        /// <param name="isHorizontal">分配方向 true横向 false纵向</param>
        /// <param name="spacing">物件间距</param>
        /// <param name="recGroup">是否按群组</param>
        public static void Execute(bool isHorizontal, double spacing, bool recGroup)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            Rhino.Input.Custom.GetObject getObject = new Rhino.Input.Custom.GetObject();
            getObject.SetCommandPrompt("请框选要排列的所有物件");
            getObject.SubObjectSelect = false;
            getObject.GroupSelect = true;
            // The user must pick at least two objects, with no upper limit (0); group select picks
            // whole groups at once.
            getObject.GetMultiple(2, 0);
            if (getObject.CommandResult() != Rhino.Commands.Result.Success) return;
            Rhino.Display.RhinoView view = doc.Views.ActiveView; if (view == null) return;
            // Boxes are measured in this plane, so the Min/Max X and Y below are plane
            // coordinates, and the moves use the plane's own axes.
            Plane constPlane = view.ActiveViewport.ConstructionPlane();
            // Every move below lands in this one undo step; the finally block closes it even on
            // the early return when there are too few units.
            uint record = doc.BeginUndoRecord("批量智能间距排列");
            try
            {
                Dictionary<int, ArrangeItem> groupDict = new Dictionary<int, ArrangeItem>();
                List<ArrangeItem> singleList = new List<ArrangeItem>();
                foreach (Rhino.DocObjects.ObjRef objRef in getObject.Objects())
                {
                    var rhObj = objRef.Object();
                    if (rhObj == null) continue;
                    BoundingBox bbox = rhObj.Geometry.GetBoundingBox(constPlane); if (!bbox.IsValid) continue;
                    bool inGroup = false;
                    if (recGroup)
                    {
                        int[] groups = rhObj.Attributes.GetGroupList();
                        if (groups != null && groups.Length > 0)
                        {
                            // Only the first group in the object's list is used, so an object in
                            // several groups joins just that one.
                            int gid = groups[0];
                            // Box is a field of a class instance, so Union grows the stored box in
                            // place; were Box a property, Union would change only a returned copy.
                            if (!groupDict.ContainsKey(gid)) groupDict[gid] = new ArrangeItem { Box = bbox };
                            else groupDict[gid].Box.Union(bbox);
                            groupDict[gid].Ids.Add(rhObj.Id);
                            inGroup = true;
                        }
                    }
                    if (!inGroup) { ArrangeItem s = new ArrangeItem { Box = bbox }; s.Ids.Add(rhObj.Id); singleList.Add(s); }
                }
                List<ArrangeItem> arrangeItems = new List<ArrangeItem>(); arrangeItems.AddRange(groupDict.Values); arrangeItems.AddRange(singleList);
                // Example: all picked objects are in one group, which gives one unit, so there is
                // nothing to space out.
                if (arrangeItems.Count < 2) { RhinoApp.WriteLine("⚠ 排列单元少于2个，无法执行排列 (可能所有选中物件都属于同一个群组)。"); return; }
                int movedCount = 0;
                if (isHorizontal) { 
                    // The leftmost unit stays put, and a cursor places each next unit's left edge.
                    // Example with spacing 5: A spans X 0..10 and B spans 30..50. A is not moved
                    // and the cursor goes to 15. B moves by -15 to 15..35, and the cursor ends at
                    // 40.
                    arrangeItems = arrangeItems.OrderBy(i => i.Box.Min.X).ToList(); 
                    double currentMinX = arrangeItems[0].Box.Min.X;
                    foreach (var item in arrangeItems) 
                    { 
                        double dx = currentMinX - item.Box.Min.X; 
                        // Shifts under this tolerance are skipped and not counted as moves.
                        if (Math.Abs(dx) > 0.00001) { 
                            var offsetX = constPlane.XAxis * dx; 
                            Transform xform = Transform.Translation(offsetX); 
                            // The unit's ids all get the same translation, so a group keeps its
                            // inner layout.
                            foreach (var id in item.Ids) doc.Objects.Transform(id, xform, true); 
                            movedCount++; 
                        } 
                        currentMinX += (item.Box.Max.X - item.Box.Min.X + spacing); 
                    } 
                }
                else { 
                    // Same scheme from the top down. The highest unit stays, and the cursor drops
                    // by each unit's height plus spacing. Example with spacing 5: A spans Y 40..50
                    // and B spans 0..20. The cursor goes to 35, so B moves up 15 to 15..35.
                    arrangeItems = arrangeItems.OrderByDescending(i => i.Box.Max.Y).ToList(); 
                    double currentMaxY = arrangeItems[0].Box.Max.Y;
                    foreach (var item in arrangeItems) { 
                        double dy = currentMaxY - item.Box.Max.Y; 
                        if (Math.Abs(dy) > 0.00001) { 
                            var offsetY = constPlane.YAxis * dy;
                            Transform xform = Transform.Translation(offsetY); 
                            foreach (var id in item.Ids) doc.Objects.Transform(id, xform, true); 
                            movedCount++; 
                        } 
                        currentMaxY -= (item.Box.Max.Y - item.Box.Min.Y + spacing); 
                    } 
                }
                // The unit count and the picked-object count differ when groups were merged.
                RhinoApp.WriteLine($"✅ 排列完成！共排列了 {arrangeItems.Count} 个单元 (包含 {getObject.ObjectCount} 个物件)。(可按 Ctrl+Z 撤销)");
            }
            finally { doc.EndUndoRecord(record); } doc.Views.Redraw();
        }
    }
}
