/*
 * Deletes SmartMarkOrtho dimensions as whole groups. It works on the current selection, or, when
 * that is empty and the caller allows it, on an interactive multi-object pick. Every live member
 * of any group that holds at least one object tagged with TagKey/TagValue is collected into one
 * set. An ungrouped object is taken only when it carries the tag itself. All deletions run inside
 * one undo record with viewport redraw switched off, and the method returns how many objects were
 * actually deleted.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Input.Custom;

namespace Acute.Cmd.SmartMarkOrtho
{
    public static class SmartMarkOrthoActions
    {
        /// <summary>
        /// User-string key and value that mark an object as part of an orthogonal dimension;
        /// matching is ordinal, so it is case-sensitive.
        /// </summary>
        public const string TagKey = "SmartMarkOrtho";
        public const string TagValue = "1";

        public static int DeleteSelectedSmartMarks(RhinoDoc doc, bool promptIfNoneSelected)
        {
            if (doc == null)
                return 0;

            // Uses only pre-selected objects, leaving out lights and grips, and drops any that are
            // already deleted.
            var selected = doc.Objects.GetSelectedObjects(false, false)
                .Where(x => x != null && !x.IsDeleted)
                .ToList();

            if (selected.Count == 0 && promptIfNoneSelected)
            {
                var go = new GetObject();
                go.SetCommandPrompt("选择要删除的正交标注");
                go.SubObjectSelect = false;
                // Group select lets one click pick a whole dimension group.
                go.GroupSelect = true;
                go.EnablePreSelect(true, true);
                go.GetMultiple(1, 0);
                if (go.CommandResult() == Rhino.Commands.Result.Success && go.ObjectCount > 0)
                {
                    // Distinct drops repeated entries before the objects are examined.
                    selected = go.Objects()
                        .Select(x => x.Object())
                        .Where(x => x != null && !x.IsDeleted)
                        .Distinct()
                        .ToList();
                }
            }

            if (selected.Count == 0)
                return 0;

            // A set, so the members of a group reached through several selected objects are queued
            // only once.
            var idsToDelete = new HashSet<System.Guid>();
            foreach (var obj in selected)
            {
                bool isSelfTag = string.Equals(
                    obj.Attributes.GetUserString(TagKey),
                    TagValue,
                    System.StringComparison.Ordinal);

                int[] groups = obj.Attributes.GetGroupList();
                // A grouped object never qualifies on its own tag; its groups decide, and one
                // tagged member makes the whole group go, untagged members included.
                if (groups != null && groups.Length > 0)
                {
                    foreach (int groupId in groups)
                    {
                        var members = doc.Groups.GroupMembers(groupId)
                            .Where(x => x != null && !x.IsDeleted)
                            .ToList();
                        if (members.Count == 0)
                            continue;

                        if (!members.Any(x =>
                            string.Equals(x.Attributes.GetUserString(TagKey), TagValue, System.StringComparison.Ordinal)))
                        {
                            continue;
                        }

                        foreach (var member in members)
                            idsToDelete.Add(member.Id);
                    }
                }
                else if (isSelfTag)
                {
                    // Only ungrouped objects reach here, and only when they carry the tag
                    // themselves.
                    idsToDelete.Add(obj.Id);
                }
            }

            if (idsToDelete.Count == 0)
                return 0;

            // A zero record id means no undo record was opened, so EndUndoRecord is skipped for it
            // in the finally block.
            uint undoRecord = doc.BeginUndoRecord("删除正交标注");
            int deleted = 0;
            try
            {
                doc.Views.RedrawEnabled = false;
                foreach (var id in idsToDelete)
                {
                    // Counts only deletions that succeed, so the result can be smaller than the
                    // set.
                    if (doc.Objects.Delete(id, true))
                        deleted++;
                }
            }
            finally
            {
                // Restored in finally, so a failing delete cannot leave redraw switched off.
                doc.Views.RedrawEnabled = true;
                if (undoRecord != 0U)
                    doc.EndUndoRecord(undoRecord);
            }

            doc.Views.Redraw();
            return deleted;
        }
    }
}
