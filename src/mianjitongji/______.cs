/*
 * Asks for one or more surfaces or polysurfaces, sums their areas, and prints the count together
 * with the total divided by one million to four decimals. Entry.Run only forwards to RunScript.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

#pragma warning disable CS8618
#pragma warning disable CS8600
#pragma warning disable CS8602
#pragma warning disable CS0169

namespace Acute.Cmd.mianjitongji
{
    internal static class Entry
    {
        public static void Run()
        {
            CalculateTotalAreaScript.RunScript();
        }
    }

    public class CalculateTotalAreaScript
    {
        public static void RunScript()
        {
            // 提示用户选择曲面或多重曲面
            GetObject go = new GetObject();
            // 中文：选择要计算总面积的曲面或多重曲面
            go.SetCommandPrompt("选择要计算总面积的曲面或多重曲面");
            go.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter;
            // A minimum of 1 with a maximum of 0 means there is no upper limit, and the outcome is
            // read through CommandResult below.
            go.GetMultiple(1, 0); // 允许多个选择

            // 检查是否取消
            if (go.CommandResult() != Result.Success)
                return;

            double totalArea = 0.0;
            int count = 0;

            // 遍历所有选中的对象
            foreach (ObjRef objRef in go.Objects())
            {
                // Brep() covers both single surfaces and polysurfaces, and objects with no Brep or
                // with a null area result are skipped and not counted.
                Brep brep = objRef.Brep();
                if (brep != null)
                {
                    AreaMassProperties amp = AreaMassProperties.Compute(brep);
                    if (amp != null)
                    {
                        totalArea += amp.Area;
                        count++;
                    }
                }
            }

            if (count > 0)
            {
                RhinoApp.WriteLine($"✅ 成功统计了 {count} 个对象的面积。");
                // 提示：1平方米 = 1,000,000平方毫米
                double areaInSquareMeters = totalArea / 1000000.0;
                RhinoApp.WriteLine($"📐 总面积为: {areaInSquareMeters:F4} 平方米");
            }
            else
            {
                RhinoApp.WriteLine("⚠️ 未找到有效的曲面用于计算。");
            }
        }
    }
}
