/*
 * Deletes annotations from the objects the user has preselected, or from objects picked at a
 * prompt if nothing is preselected. An object counts as an annotation when its geometry or object
 * type is an annotation or a text dot. Every member of the mark units that DmEngine.MarkUnits
 * returns for the selection is added to the deletion list as well. All deletions happen inside one
 * undo record with redraw switched off.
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

namespace Acute.Cmd.DeleteSelectedAnnotations
{
    internal static class Entry
    {
        public static void Run()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                RhinoApp.WriteLine("未找到当前 Rhino 文档。");
                return;
            }

            // The two false arguments leave lights and grips out of the selection, and objects
            // that are already deleted are filtered away.
            var selected = doc.Objects.GetSelectedObjects(false, false)
                .Where(o => o != null && !o.IsDeleted)
                .Distinct()
                .ToList();

            // Nothing preselected: ask the user to pick objects.
            if (selected.Count == 0)
            {
                var go = new GetObject();
                go.SetCommandPrompt("请选择对象，脚本只会删除其中的标注");
                go.SubObjectSelect = false;
                go.GroupSelect = true;
                go.EnablePreSelect(true, true);
                // GetMultiple(1, 0) requires at least one object and sets no upper limit.
                go.GetMultiple(1, 0);
                if (go.CommandResult() != Result.Success || go.ObjectCount == 0) return;
                selected = go.Objects().Select(x => x.Object()).Where(x => x != null && !x.IsDeleted).Distinct().ToList();
            }

            if (selected.Count == 0)
            {
                RhinoApp.WriteLine("没有找到可处理的对象。");
                return;
            }

            // Both the geometry type and the ObjectType are checked, so either test alone is
            // enough to mark an object as an annotation.
            bool IsAnnotationObject(RhinoObject obj)
            {
                if (obj == null || obj.IsDeleted) return false;
                if (obj.Geometry is AnnotationBase) return true;
                if (obj.Geometry is TextDot) return true;
                return obj.ObjectType == ObjectType.Annotation ||
                       obj.ObjectType == ObjectType.TextDot;
            }

            // An id can be added twice, for example an annotation that is also a unit member. The
            // Distinct call in the deletion loop removes such duplicates, so each object is
            // deleted only once.
            var roots = new List<Guid>();
            foreach (var obj in selected) if (IsAnnotationObject(obj)) roots.Add(obj.Id);

            // Every member of the mark units found among the selection is deleted too.
            foreach (var unit in Acute.Cmd.DimManager.DmEngine.MarkUnits(doc, selected))
                foreach (var member in unit.Members) roots.Add(member.Id);

            if (roots.Count == 0)
            {
                RhinoApp.WriteLine("所选对象中没有标注。");
                return;
            }

            // One undo record around the whole deletion.
            uint undo = doc.BeginUndoRecord("批量删除所选标注");
            int deleted = 0;
            try
            {
                // Redraw stays off while the deletions run, and the finally block turns it back on
                // even if a deletion throws.
                doc.Views.RedrawEnabled = false;
                // Only deletions that return true are counted, so objects that Rhino refuses to
                // delete are left out of the reported total.
                foreach (Guid id in roots.Distinct())
                    if (doc.Objects.Delete(id, true))
                        deleted++;
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
                // A serial number of 0 means no undo record was opened, so EndUndoRecord is called
                // only when there is a real record to close.
                if (undo != 0) doc.EndUndoRecord(undo);
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine("完成：共删除 " + deleted + " 个标注。");
        }
    }
}
