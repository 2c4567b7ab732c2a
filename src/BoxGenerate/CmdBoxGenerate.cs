/*
 * Provides an entry point that forwards to BoxGenerateCommand.Run, and defines BoxPart, a plain
 * record of one computed board holding its lid flag, width and length along with its cut, groove
 * and skipped lists.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace Acute.Cmd.BoxGenerate
{
    internal static class Entry
    {
        public static void Run()
        {
            BoxGenerateCommand.Run();
        }
    }

    /// <summary>计算出的每块板：名称，开槽切口、划线凹槽、跳过项。</summary>
    public class BoxPart
    {
        public string Name;
        public bool Lid;
        public double Width;
        public double Length;
        public List<Curve> Cuts = new List<Curve>();
        public List<Line> Grooves = new List<Line>();
        public List<string> Skipped = new List<string>();
    }
}
