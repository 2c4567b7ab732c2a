/*
 * Persists the steel-plate hole parameters as one value per line in a file under the user profile,
 * so each value's meaning comes from its position alone. Load starts from built-in defaults and
 * overwrites a field only when its line exists and passes the checks. A short, empty or partly bad
 * file therefore still gives a complete set. Save writes positions 0 to 20 in the same order Load
 * reads them.
 */
using System.IO;

namespace Acute.Cmd.dl
{
    /// <summary>钢板孔组合跨次运行持久化：用户目录下按行顺序存放的参数文件。</summary>
    public static class SteelHoleSettings
    {
        public const string SlotGroupName = "钢板_长孔组";
        public const string CircleGroupName = "钢板_圆孔组";
        public const string DefaultLayer = "编号";

        static readonly string Path_ = Acute.Cmd._AcuteIni.AcuteIni.FromUserProfile(".rhino_dl_settings.txt");

        public static SteelHoleNative.SteelHoleIO Load()
        {
            // plateW, plateH and plateCount are not persisted and start at zero on every Load.
            // circleOffX and circleOffY start as NaN to mark them as not stored.
            var io = new SteelHoleNative.SteelHoleIO
            {
                offsetDist = 10.0, holeDia = 12.0, slotExtra = 4.0, slotLenMul = 2.0, moveDist = -200.0,
                slotDirX = 0, deleteSource = 1, createGroups = 1, selectCreated = 1,
                circleOffX = double.NaN, circleOffY = double.NaN,
                doOffset = 1, centerHoleMode = 1, centerHoleDia = 60.0, markHeight = 20.0,
                markText = "", frameLayer = DefaultLayer, markLayer = DefaultLayer, layerList = "",
                markToCurves = 1, holeCountX = 2, holeCountY = 2
            };
            try
            {
                if (File.Exists(Path_))
                {
                    var l = File.ReadAllLines(Path_);
                    double d;
                    int n;
                    if (Dbl(l, 0, out d)) io.offsetDist = d;
                    if (Dbl(l, 1, out d)) io.holeDia = d;
                    if (Dbl(l, 2, out d)) io.slotExtra = d;
                    if (Dbl(l, 3, out d)) io.slotLenMul = d;
                    if (Dbl(l, 4, out d)) io.moveDist = d;
                    // Flags are normalized to 0 or 1, so a stored 5 reads as 1.
                    if (Int(l, 5, out n)) io.slotDirX = n != 0 ? 1 : 0;
                    if (Int(l, 6, out n)) io.deleteSource = n != 0 ? 1 : 0;
                    if (Int(l, 7, out n)) io.createGroups = n != 0 ? 1 : 0;
                    if (Int(l, 8, out n)) io.selectCreated = n != 0 ? 1 : 0;
                    if (Dbl(l, 9, out d)) io.circleOffX = d;
                    if (Dbl(l, 10, out d)) io.circleOffY = d;
                    if (Int(l, 11, out n)) io.doOffset = n != 0 ? 1 : 0;
                    // Out-of-range modes and non-positive sizes keep the defaults; a stored mode
                    // of 4, for example, leaves mode 1.
                    if (Int(l, 12, out n) && n >= 0 && n <= 3) io.centerHoleMode = n;
                    if (Dbl(l, 13, out d) && d > 0) io.centerHoleDia = d;
                    if (Dbl(l, 14, out d) && d > 0) io.markHeight = d;
                    // The mark text is taken raw. The layer names are trimmed, and an empty stored
                    // layer stays empty rather than reverting to DefaultLayer.
                    if (l.Length > 15) io.markText = l[15];
                    if (l.Length > 16) io.frameLayer = l[16].Trim();
                    if (l.Length > 17) io.markLayer = l[17].Trim();
                    if (Int(l, 18, out n)) io.markToCurves = n != 0 ? 1 : 0;
                    if (Int(l, 19, out n)) io.holeCountX = SteelHoleRunner.ClampHoleCount(n);
                    if (Int(l, 20, out n)) io.holeCountY = SteelHoleRunner.ClampHoleCount(n);
                }
            }
            catch { }
            // 圆孔偏移未存过时取偏移距离的一半
            if (double.IsNaN(io.circleOffX)) io.circleOffX = io.offsetDist / 2.0;
            // Runs after the catch, so it also applies when reading fails: with offsetDist 10,
            // both offsets become 5.
            if (double.IsNaN(io.circleOffY)) io.circleOffY = io.offsetDist / 2.0;
            return io;
        }

        public static void Save(SteelHoleNative.SteelHoleIO io)
        {
            try
            {
                // Values are written with the current culture, as Dbl and Int parse them. Line
                // breaks in markText become spaces, because an extra line would shift every later
                // value by one position.
                File.WriteAllLines(Path_, new[] {
                    io.offsetDist.ToString(), io.holeDia.ToString(), io.slotExtra.ToString(), io.slotLenMul.ToString(), io.moveDist.ToString(),
                    io.slotDirX.ToString(), io.deleteSource.ToString(), io.createGroups.ToString(), io.selectCreated.ToString(),
                    io.circleOffX.ToString(), io.circleOffY.ToString(), io.doOffset.ToString(), io.centerHoleMode.ToString(),
                    io.centerHoleDia.ToString(), io.markHeight.ToString(),
                    (io.markText ?? "").Replace("\r", " ").Replace("\n", " "),
                    (io.frameLayer ?? "").Trim(), (io.markLayer ?? "").Trim(),
                    io.markToCurves.ToString(), io.holeCountX.ToString(), io.holeCountY.ToString()
                });
            }
            catch { }
        }

        /// <summary>
        /// A missing index or unparsable text returns false, and the caller keeps its default.
        /// </summary>
        static bool Dbl(string[] l, int i, out double v) { v = 0; return l.Length > i && double.TryParse(l[i], out v); }
        static bool Int(string[] l, int i, out int v) { v = 0; return l.Length > i && int.TryParse(l[i], out v); }
    }
}
