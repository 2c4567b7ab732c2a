/*
 * Deletes custom marks as one undoable step and returns how many objects were removed. It takes
 * the live current selection or, when that is empty and the caller allows it, prompts for objects.
 * It then collects the ids of tagged objects, widening the set to every live member of any group
 * that holds at least one tagged member. Finally it deletes those ids inside one undo record with
 * redraw paused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute.Cmd.SmartMark
{
    public static class SmartMarkActions
    {
        /// <summary>
        /// An object counts as a mark only when its user string under this key equals TagValue
        /// exactly, compared ordinally.
        /// </summary>
        public const string TagKey   = "SmartMark";
        public const string TagValue = "1";

        /// <summary>
        /// Returns 0 for a null doc, an empty or cancelled selection, or when nothing tagged is
        /// found. With promptIfNoneSelected false it never prompts and uses only the existing
        /// selection.
        /// </summary>
        public static int DeleteSelectedSmartMarks(RhinoDoc doc, bool promptIfNoneSelected)
        {
            if (doc == null) return 0;

            // 先获取当前选中的所有对象
            var selectedObjs = doc.Objects.GetSelectedObjects(false, false)
                                  .Where(x => x != null && !x.IsDeleted)
                                  .ToList();

            // 如果没有选中任何对象，并且需要提示用户
            if (selectedObjs.Count == 0 && promptIfNoneSelected)
            {
                var go = new GetObject();
                go.SetCommandPrompt("选择要删除的自定义标注");
                go.SubObjectSelect = false;
                // GroupSelect lets one click pick a whole group, so grouped marks arrive together.
                go.GroupSelect = true;
                go.EnablePreSelect(true, true);
                // Asks for at least one object with no upper limit.
                go.GetMultiple(1, 0);

                if (go.CommandResult() == Result.Success && go.ObjectCount > 0)
                {
                    // Distinct drops an object picked more than once, so it is checked only once
                    // below.
                    selectedObjs = go.Objects()
                                     .Select(x => x.Object())
                                     .Where(x => x != null && !x.IsDeleted)
                                     .Distinct()
                                     .ToList();
                }
            }

            // 如果依然没有（对象）需要删除，直接退出
            if (selectedObjs.Count == 0) return 0;

            // 标注识别：带标记的对象，或包含带标记成员的整个组
            var targetIds = new HashSet<Guid>();

            foreach (var obj in selectedObjs)
            {
                bool hasTag = string.Equals(obj.Attributes.GetUserString(TagKey), TagValue, StringComparison.Ordinal);

                // For a grouped object its own tag is not tested directly; the group decides. A
                // tagged object still qualifies because it makes its own group match. An untagged
                // object whose groups hold no tagged member is skipped.
                var groupIndices = obj.Attributes.GetGroupList();
                if (groupIndices != null && groupIndices.Length > 0)
                {
                    foreach (var gi in groupIndices)
                    {
                        var members = doc.Groups.GroupMembers(gi).Where(x => x != null && !x.IsDeleted).ToList();
                        if (members.Count == 0) continue;

                        bool isSmartMarkGroup = members.Any(x => string.Equals(x.Attributes.GetUserString(TagKey), TagValue, StringComparison.Ordinal));
                        if (isSmartMarkGroup)
                        {
                            // The HashSet keeps each id once, even when several selected objects
                            // share the group.
                            foreach (var member in members) targetIds.Add(member.Id);
                        }
                    }
                }
                else if (hasTag)
                {
                    targetIds.Add(obj.Id);
                }
            }

            if (targetIds.Count == 0) return 0;

            // One record wraps every deletion, so a single undo restores them all; a serial of 0
            // means no record was opened, so End is only called for a real one.
            uint undoSn = doc.BeginUndoRecord("删除智能标注");
            int deleted = 0;

            try
            {
                // Redraw is switched back on in finally, so an exception during deletion cannot
                // leave the views frozen.
                doc.Views.RedrawEnabled = false;

                foreach (var id in targetIds)
                {
                    // A failed delete is not counted, so the result can be lower than
                    // targetIds.Count.
                    if (doc.Objects.Delete(id, true)) deleted++;
                }
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
                if (undoSn != 0) doc.EndUndoRecord(undoSn);
            }

            doc.Views.Redraw();
            return deleted;
        }
    }
}
