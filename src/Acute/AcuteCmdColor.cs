/*
 * Implements AcuteColor: asks for a colour as R,G,B text or the word pick, then lets the user
 * select objects and gives each one that colour as its own object colour. The chosen colour is
 * remembered in a static field across runs and used as the start value of the colour dialog.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Acute
{
    /// <summary>
    /// 改色命令 AcuteColor：
    /// 输入颜色(R,G,B 或 pick 弹色盘) → 选择（可预选）要改色的物件 → 批量设置为「按物件颜色」并赋新色。
    /// 色盘的初始颜色是上次用的颜色。
    /// </summary>
    [Guid("b7d3e1a4-5c2f-4f8e-9a61-3d0c7e2b9f15")]
    public class AcuteCmdColor : Command
    {
        public override string EnglishName { get { return "AcuteColor"; } }
        /// <summary>
        /// Static, so it lasts for the whole session and is shared by every run of the command.
        /// </summary>
        static Color s_last = Color.Red; // 上次用的颜色，pick 时作色盘初值

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string input = "";
            var gr = RhinoGet.GetString("颜色(R,G,B 或 pick)", false, ref input);
            if (gr != Result.Success) return gr;
            // Trim lets pick be typed with surrounding spaces; a null from the getter becomes
            // empty and then fails the R,G,B parse.
            input = (input ?? "").Trim();

            Color color;
            if (string.Equals(input, "pick", StringComparison.OrdinalIgnoreCase))
            {
                Color c = s_last;
                if (!Dialogs.ShowColorDialog(ref c)) return Result.Cancel;
                color = c;
            }
            else
            {
                string[] parts = input.Split(new char[] { ',' });
                int r, g, b;
                // Exactly three comma parts are required; int.TryParse accepts spaces around each
                // number, so 255, 0, 0 parses while 255,0 or a,b,c fails.
                if (parts.Length != 3 || !int.TryParse(parts[0], out r) || !int.TryParse(parts[1], out g) || !int.TryParse(parts[2], out b))
                {
                    RhinoApp.WriteLine("❌ 颜色要写成 R,G,B(如 255,0,0)或 pick。");
                    return Result.Failure;
                }
                // Out-of-range values are clamped rather than rejected, so 300,-5,128 becomes
                // 255,0,128.
                color = Color.FromArgb(Math.Max(0, Math.Min(255, r)), Math.Max(0, Math.Min(255, g)), Math.Max(0, Math.Min(255, b)));
            }
            // Stored before selection, so even a cancelled selection remembers this colour.
            s_last = color;

            GetObject gobj = new GetObject();
            gobj.SetCommandPrompt("选择要改成这个颜色的物件(回车确认)");
            gobj.EnablePreSelect(true, true);
            gobj.GroupSelect = true;
            gobj.SubObjectSelect = false;
            // Keeps preselected objects selected, so they count toward the selection.
            gobj.DeselectAllBeforePostSelect = false;
            // At least one object with no upper limit; any result other than a finished object
            // pick returns Cancel.
            if (gobj.GetMultiple(1, 0) != GetResult.Object) return Result.Cancel;

            int changed = 0;
            foreach (ObjRef objref in gobj.Objects())
            {
                RhinoObject ro = objref.Object();
                if (ro == null) continue;
                ObjectAttributes attr = ro.Attributes.Duplicate();
                // Switching the source to the object is what makes ObjectColor show instead of the
                // colour from another source such as the layer.
                attr.ColorSource = ObjectColorSource.ColorFromObject;
                attr.ObjectColor = color;
                // Only successful modifications are counted in the final message.
                if (doc.Objects.ModifyAttributes(ro, attr, true)) changed++;
            }
            doc.Views.Redraw();
            RhinoApp.WriteLine("✅ 改颜色：" + changed + " 个物件改成 RGB " + color.R + "," + color.G + "," + color.B + "。");
            return Result.Success;
        }
    }
}
