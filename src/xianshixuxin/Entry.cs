/*
 * Walks every live object in the active document and sets its colour to follow its layer. For
 * surfaces and polysurfaces it also sets wire density to -1 to hide isocurves, then redraws and
 * reports how many objects changed.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Input.Custom;
namespace Acute.Cmd.xianshixuxin {
  static class Entry {
    public static void Run() {
      CleanDisplayPropertiesScript.RunScript();
    }
  }

  public static class CleanDisplayPropertiesScript {
    public static void RunScript() {
      RhinoDoc doc = RhinoDoc.ActiveDoc;
      if (doc == null) {
        return;
      }

      int modifiedCount = 0;

      foreach (var obj in doc.Objects) {
        if (obj == null || obj.IsDeleted) continue;

        // 复制对象属性进行修改
        ObjectAttributes attr = obj.Attributes.Duplicate();

        // 关闭曲面结构线（仅针对曲面或多重曲面）
        bool isModified = false;
        if (obj.ObjectType == ObjectType.Surface || obj.ObjectType == ObjectType.Brep) {
          if (attr.WireDensity != -1) {
            attr.WireDensity = -1;
            isModified = true;
          }
        }

        // 将颜色设置为按图层显示
        if (attr.ColorSource != ObjectColorSource.ColorFromLayer) {
          attr.ColorSource = ObjectColorSource.ColorFromLayer;
          isModified = true;
        }

        // 如果属性有变化，则更新对象
        if (isModified) {
          // Only objects whose change the object table accepted are counted.
          if (doc.Objects.ModifyAttributes(obj, attr, true)) {
            modifiedCount++;
          }
        }
      }

      doc.Views.Redraw();
      
      RhinoApp.WriteLine(modifiedCount > 0
        ? $"已更新 {modifiedCount} 个对象：关闭曲面结构线并改为按图层显示颜色。"
        : "所有对象已经是目标状态，无需更新。");
    }
  }
}
