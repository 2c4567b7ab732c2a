/*
 * Defines the records that pair each source Brep with its unrolled copy, and the settings that
 * drive numbering, text, layers, clearances and grouping. UnrollTSettings.Load reads a plain text
 * file with one value per line, and Save writes them back in the same order. A tag on the last
 * line marks files written in the current format. ToIO copies the settings into a fixed-layout
 * struct for the native dialog, clipping strings to fit, and ApplyIO copies the struct back while
 * clamping values into range. ThickNative.EnsureLoaded has to succeed before the native entry
 * points are called, because they are bound only by the library's file name.
 */
using System;
using System.Text.Json;
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

namespace Acute.Cmd.SmartUnrollLayoutT
{
    /// <summary>
    /// Pairs an unrolled result with a point on its source part and the matching point on the flat
    /// copy, plus candidate points on each side.
    /// </summary>
    public class UnrolledItem
    {
        /// <summary>
        /// Stays Guid.Empty until a caller assigns the source object's id.
        /// </summary>
        public Guid SourceId { get; set; } = Guid.Empty;

        /// <summary>
        /// Null lists are replaced by new empty lists, so Breps, SourceCandidates and
        /// FlatCandidates are never null after construction; the two points are stored as given.
        /// </summary>
        public UnrolledItem(
            List<Brep> breps,
            Point3d sourcePoint,
            Point3d unrolledPoint,
            List<Point3d> sourceCandidates,
            List<Point3d> flatCandidates)
        {
            Breps = breps ?? new List<Brep>();
            SourcePoint = sourcePoint;
            UnrolledPoint = unrolledPoint;
            SourceCandidates = sourceCandidates ?? new List<Point3d>();
            FlatCandidates = flatCandidates ?? new List<Point3d>();
        }

        public List<Brep> Breps { get; }
        public Point3d SourcePoint { get; }
        public Point3d UnrolledPoint { get; }
        public List<Point3d> SourceCandidates { get; }
        public List<Point3d> FlatCandidates { get; }
        /// <summary>
        /// Defaults to 0 until a caller sets it.
        /// </summary>
        public int FamilyIndex { get; set; }                                          // 组号
    }

    /// <summary>
    /// Wraps one source Brep with plan-position keys taken from its bounding box.
    /// </summary>
    public class SourcePart
    {
        public SourcePart(Brep brep)
        {
            Brep = brep;
            // Passing true asks for an accurate box rather than a quick estimate.
            BoundingBox bbox = brep.GetBoundingBox(true);
            // If the box is invalid, for example for an empty Brep, both centre values fall back
            // to 0.0 instead of reading an undefined centre.
            CenterX = bbox.IsValid ? bbox.Center.X : 0.0;
            CenterY = bbox.IsValid ? bbox.Center.Y : 0.0;
            // Rounds the X centre to a whole unit so centres that differ by a fraction share a
            // key; Math.Round rounds halves to even, so 12.5 gives 12 and 13.5 gives 14.
            ColumnKey = Math.Round(CenterX);
        }

        public Brep Brep { get; }
        /// <summary>
        /// Settable so a caller can swap in a whole list, whereas CandidateFaces is get-only and
        /// can only be changed in place.
        /// </summary>
        public List<Point3d> Candidates { get; set; } = new List<Point3d>();
        public List<int> CandidateFaces { get; } = new List<int>();
        public double CenterX { get; }
        public double CenterY { get; }
        public double ColumnKey { get; }
        public Guid SourceId { get; set; } = Guid.Empty;
        public int FamilyIndex { get; set; }                           // 源件组号
    }

    public class UnrollTSettings
    {
        /// <summary>
        /// The path is resolved once, when the type is first used.
        /// </summary>
        private static readonly string SettingsPath = Acute.Cmd._AcuteIni.AcuteIni.PathOf("RhinoUnrollTSettings.txt");

        /// <summary>
        /// Save writes this as the last line, and Load compares against it to decide whether the
        /// stored ExplodeSources value is kept.
        /// </summary>
        private const string SettingsTag = "v2";   // 文件第 27 行：新版设置标记

        public double Spacing { get; set; } = 14.0;
        public int StartNumber { get; set; } = 1;
        public string SerialPrefix { get; set; } = "B";
        public double TextHeight { get; set; } = 14.0;
        public double TextAngle { get; set; } = 90.0;
        public string TextFont { get; set; } = "SLF-RHN Architect";
        public TextAlignMode TextJustification { get; set; } = TextAlignMode.Center;
        public double DotTextHeight { get; set; } = 10.0;
        public double DotScale { get; set; } = 0.7;
        public string OutlineLayerName { get; set; } = "0";
        public string InnerLayerName { get; set; } = "开槽图层";
        public string MarkLayerName { get; set; } = "打标图层";
        public string DotLayerName { get; set; } = "注释点";
        public double EdgeClearance { get; set; } = 1.0;
        public double HoleClearance { get; set; } = 1.0;
        public bool GroupDotWithSource { get; set; } = true;

        public double ExplodeSpacing { get; set; } = 20.0;
        public bool ExplodeSources { get; set; } = false;   // 默认关
        /// <summary>
        /// ApplyIO accepts 0 to 2 and turns any other value into 0.
        /// </summary>
        public int HeightAxis { get; set; } = 0;
        public bool FamilyPrefix { get; set; } = true;
        public int FamilyPlane { get; set; } = 2;            // 0=XY 1=XZ 2=YZ
        public double FamilyGap { get; set; } = 500.0;        // 组间距
        public double Thickness { get; set; } = 18.0;
        public double KWidth { get; set; } = 1.0;
        public double KHeight { get; set; } = 2.0;
        public double KInner { get; set; } = 1.0;

        /// <summary>
        /// Strings are clipped to 31 or 63 characters because the ByValTStr buffers hold 32 and 64
        /// characters, and one slot goes to the terminating null. Null layer names fall back to
        /// their defaults before clipping. The booleans become 1 or 0 because the struct stores
        /// flags as ints.
        /// </summary>
        public ThickNative.UnrollIO ToIO()
        {
            return new ThickNative.UnrollIO
            {
                spacing = Spacing,
                startNumber = StartNumber,
                prefix = Clip(SerialPrefix, 31),
                textHeight = TextHeight,
                textAngle = TextAngle,
                textAlign = (int)TextJustification,
                edgeClearance = EdgeClearance,
                holeClearance = HoleClearance,
                dotTextHeight = DotTextHeight,
                dotScale = DotScale,
                font = Clip(TextFont, 63),
                layerOutline = Clip(OutlineLayerName ?? "0", 63),
                layerInner = Clip(InnerLayerName ?? "开槽图层", 63),
                layerMark = Clip(MarkLayerName ?? "打标图层", 63),
                layerDot = Clip(DotLayerName ?? "注释点", 63),
                thickness = Thickness,
                kWidth = KWidth,
                kHeight = KHeight,
                kInner = KInner,

                heightAxis = HeightAxis,
                explodeSpacing = ExplodeSpacing,
                groupDotWithSource = GroupDotWithSource ? 1 : 0,
                explodeSources = ExplodeSources ? 1 : 0,

                familyPrefix = FamilyPrefix ? 1 : 0,
                familyPlane = FamilyPlane,
                familyGap = FamilyGap
            };
        }

        /// <summary>
        /// Null becomes an empty string; a 70-character value with max 63 keeps its first 63
        /// characters.
        /// </summary>
        private static string Clip(string value, int max)
        {
            value = value ?? "";
            return value.Length > max ? value.Substring(0, max) : value;
        }

        /// <summary>
        /// Negative distances become 0, and text height, dot height and dot scale have a floor of
        /// 0.1, so 0.0 becomes 0.1. A blank font or layer name restores its default. An axis
        /// outside 0 to 2 becomes 0, and a plane outside that range becomes 2.
        /// </summary>
        public void ApplyIO(ThickNative.UnrollIO io)
        {
            Spacing = Math.Max(0.0, io.spacing);
            StartNumber = io.startNumber;
            SerialPrefix = io.prefix ?? "";
            TextHeight = Math.Max(0.1, io.textHeight);
            TextAngle = io.textAngle;
            // 0 maps to Left, 2 to Right, and every other value, including 1, maps to Center.
            TextJustification = io.textAlign == 0 ? TextAlignMode.Left : io.textAlign == 2 ? TextAlignMode.Right : TextAlignMode.Center;
            EdgeClearance = Math.Max(0.0, io.edgeClearance);
            HoleClearance = Math.Max(0.0, io.holeClearance);
            DotTextHeight = Math.Max(0.1, io.dotTextHeight);
            DotScale = Math.Max(0.1, io.dotScale);
            TextFont = string.IsNullOrWhiteSpace(io.font) ? "SLF-RHN Architect" : io.font;
            OutlineLayerName = Normalize(io.layerOutline, "0");
            InnerLayerName = Normalize(io.layerInner, "开槽图层");
            MarkLayerName = Normalize(io.layerMark, "打标图层");
            DotLayerName = Normalize(io.layerDot, "注释点");
            Thickness = Math.Max(0.0, io.thickness);
            KWidth = Math.Max(0.0, io.kWidth);
            KHeight = Math.Max(0.0, io.kHeight);
            KInner = Math.Max(0.0, io.kInner);

            HeightAxis = (io.heightAxis >= 0 && io.heightAxis <= 2) ? io.heightAxis : 0;
            GroupDotWithSource = io.groupDotWithSource != 0;
            ExplodeSources = io.explodeSources != 0;
            ExplodeSpacing = Math.Max(0.0, io.explodeSpacing);

            FamilyPrefix = io.familyPrefix != 0;
            FamilyPlane = (io.familyPlane >= 0 && io.familyPlane <= 2) ? io.familyPlane : 2;
            FamilyGap = Math.Max(0.0, io.familyGap);
        }

        /// <summary>
        /// Trims the value first; null or whitespace-only input returns the fallback, so "  " gives
        /// the fallback and " Cut " gives "Cut".
        /// </summary>
        private static string Normalize(string value, string fallback)
        {
            value = (value ?? "").Trim();
            return value.Length == 0 ? fallback : value;
        }

        /// <summary>
        /// Starts from defaults and overrides a setting only when its line exists, parses and
        /// passes its range check, so a short or damaged file keeps defaults for the rest. For
        /// example, a five-line file sets spacing through text angle only. Any exception is
        /// swallowed, and whatever was read before it is returned.
        /// </summary>
        public static UnrollTSettings Load()
        {
            var settings = new UnrollTSettings();

            try
            {
                if (!File.Exists(SettingsPath))
                {
                    return settings;
                }

                string[] lines = File.ReadAllLines(SettingsPath);
                // Index 0 holds spacing; negative or non-numeric text is ignored, leaving 14.0.
                if (lines.Length > 0 && double.TryParse(lines[0], out double spacing) && spacing >= 0.0)
                {
                    settings.Spacing = spacing;
                }
                if (lines.Length > 1 && int.TryParse(lines[1], out int start)) settings.StartNumber = start;
                // Text lines are taken as they are, so an empty line stores an empty prefix.
                if (lines.Length > 2) settings.SerialPrefix = lines[2] ?? "B";
                if (lines.Length > 3 && double.TryParse(lines[3], out double th) && th > 0.0) settings.TextHeight = th;
                if (lines.Length > 4 && double.TryParse(lines[4], out double ang)) settings.TextAngle = ang;
                if (lines.Length > 5) settings.TextFont = lines[5] ?? "SLF-RHN Architect";
                // Unrecognized text maps to Center through Parse.
                if (lines.Length > 6) settings.TextJustification = TextAlignModeExtensions.Parse(lines[6]);
                if (lines.Length > 7 && double.TryParse(lines[7], out double dth) && dth > 0.0) settings.DotTextHeight = dth;
                if (lines.Length > 8 && double.TryParse(lines[8], out double dsc) && dsc > 0.0) settings.DotScale = dsc;
                if (lines.Length > 9) settings.OutlineLayerName = lines[9] ?? "0";
                if (lines.Length > 10) settings.InnerLayerName = lines[10] ?? "开槽图层";
                if (lines.Length > 11) settings.MarkLayerName = lines[11] ?? "打标图层";
                if (lines.Length > 12) settings.DotLayerName = lines[12] ?? "注释点";
                if (lines.Length > 13 && double.TryParse(lines[13], out double edge) && edge >= 0.0) settings.EdgeClearance = edge;
                if (lines.Length > 14 && double.TryParse(lines[14], out double hole) && hole >= 0.0) settings.HoleClearance = hole;

                if (lines.Length > 15 && double.TryParse(lines[15], out double thk) && thk >= 0.0) settings.Thickness = thk;
                if (lines.Length > 16 && double.TryParse(lines[16], out double kw) && kw >= 0.0) settings.KWidth = kw;
                if (lines.Length > 17 && double.TryParse(lines[17], out double kh) && kh >= 0.0) settings.KHeight = kh;
                if (lines.Length > 18 && double.TryParse(lines[18], out double ki) && ki >= 0.0) settings.KInner = ki;

                if (lines.Length > 19 && int.TryParse(lines[19], out int axis)) settings.HeightAxis = axis;
                // Any nonzero integer turns a flag on, so "2" counts as true.
                if (lines.Length > 20 && int.TryParse(lines[20], out int groupDot)) settings.GroupDotWithSource = groupDot != 0;
                if (lines.Length > 21 && int.TryParse(lines[21], out int explode)) settings.ExplodeSources = explode != 0;
                if (lines.Length > 22 && double.TryParse(lines[22], out double gap) && gap >= 0.0) settings.ExplodeSpacing = gap;

                if (lines.Length > 23 && int.TryParse(lines[23], out int prefix)) settings.FamilyPrefix = prefix != 0;
                // Only 0 to 2 is accepted; anything else keeps the default of 2.
                if (lines.Length > 24 && int.TryParse(lines[24], out int fp) && fp >= 0 && fp <= 2) settings.FamilyPlane = fp;
                if (lines.Length > 25 && double.TryParse(lines[25], out double fgap) && fgap >= 0.0) settings.FamilyGap = fgap;  // 组间距

                // 第 27 行不是新版标记：旧文件里的 ExplodeSources 不沿用
                if (lines.Length <= 26 || !string.Equals((lines[26] ?? "").Trim(), SettingsTag, StringComparison.Ordinal))
                {
                    // For example, a 26-line file with "1" at index 21 still loads ExplodeSources
                    // as false.
                    settings.ExplodeSources = false;
                }

            }
            catch
            {
            }

            return settings;
        }

        /// <summary>
        /// Writes one value per line in exactly the index order Load reads, so moving an entry
        /// shifts every later value when the file is read back. Write failures are swallowed, so an
        /// unwritable path leaves the old file as it was.
        /// </summary>
        public void Save()
        {
            try
            {
                File.WriteAllLines(SettingsPath,
                    new[]{
                        Spacing.ToString(),
                        StartNumber.ToString(),
                        SerialPrefix ?? string.Empty,
                        TextHeight.ToString(),
                        TextAngle.ToString(),
                        TextFont ?? string.Empty,
                        TextAlignModeExtensions.ToStorageValue(TextJustification),
                        DotTextHeight.ToString(),
                        DotScale.ToString(),
                        OutlineLayerName ?? string.Empty,
                        InnerLayerName ?? string.Empty,
                        MarkLayerName ?? string.Empty,
                        DotLayerName ?? string.Empty,
                        EdgeClearance.ToString(),
                        HoleClearance.ToString(),
                        Thickness.ToString(),
                        KWidth.ToString(),
                        KHeight.ToString(),
                        KInner.ToString(),
                        HeightAxis.ToString(),
                        GroupDotWithSource ? "1" : "0",
                        ExplodeSources ? "1" : "0",
                        ExplodeSpacing.ToString(),
                        FamilyPrefix ? "1" : "0",
                        FamilyPlane.ToString(),
                        FamilyGap.ToString(),
                        SettingsTag   // 第27行：新版标记
                    });
            }
            catch
            {
            }
        }

    }

    /// <summary>
    /// Converts alignment between its stored text form and Rhino's text justification.
    /// </summary>
    public static class TextAlignModeExtensions
    {
        public static string ToStorageValue(TextAlignMode mode)
        {
            switch (mode)
            {
                case TextAlignMode.Left:
                    return "Left";
                case TextAlignMode.Right:
                    return "Right";
                default:
                    return "Center";
            }
        }

        /// <summary>
        /// Matching ignores case; null or unknown text returns Center.
        /// </summary>
        public static TextAlignMode Parse(string value)
        {
            if (string.Equals(value, "Left", StringComparison.OrdinalIgnoreCase))
            {
                return TextAlignMode.Left;
            }
            if (string.Equals(value, "Right", StringComparison.OrdinalIgnoreCase))
            {
                return TextAlignMode.Right;
            }
            return TextAlignMode.Center;
        }

        /// <summary>
        /// Left and Right anchor at the bottom, while Center anchors at the middle.
        /// </summary>
        public static Rhino.Geometry.TextJustification ToRhinoJustification(TextAlignMode mode)
        {
            switch (mode)
            {
                case TextAlignMode.Left:
                    return Rhino.Geometry.TextJustification.BottomLeft;
                case TextAlignMode.Right:
                    return Rhino.Geometry.TextJustification.BottomRight;
                default:
                    return Rhino.Geometry.TextJustification.MiddleCenter;
            }
        }
    }

    /// <summary>
    /// Platform-invoke bindings for the native settings dialog, plus the loader that finds its
    /// library.
    /// </summary>
    public static class ThickNative
    {
        // 只加载一次
        private static bool _loaded;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string p);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct UnrollIO
        {
            public double spacing; public int startNumber;
            /// <summary>
            /// A 32-character inline buffer including the terminating null, which is why ToIO clips
            /// the prefix to 31.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string prefix;
            public double textHeight; public double textAngle; public int textAlign;
            public double edgeClearance; public double holeClearance;
            public double dotTextHeight; public double dotScale;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string font;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string layerOutline;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string layerInner;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string layerMark;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string layerDot;
            public double thickness, kWidth, kHeight, kInner;

            public int heightAxis;
            public double explodeSpacing;
            public int groupDotWithSource;
            public int explodeSources;

            public int familyPrefix;      // 0/1
            public int familyPlane;       // 0=XY, 1=XZ, 2=YZ
            public double familyGap;
        }

        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowThicknessDialogModeless(ref UnrollIO io);

        /// <summary>
        /// Tries each candidate folder in turn and stops at the first one where the library exists
        /// and loads. The order is the environment variable, then this assembly's folder and its
        /// subfolder, then the fixed install folders. Once the module is loaded into the process,
        /// the DllImport declarations that use the same file name resolve to it.
        /// </summary>
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded)
            {
                return true;
            }

            var paths = new List<string>();
            string env = System.Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env))
            {
                paths.Add(env);
            }

            try
            {
                // The try block and the empty check keep an unavailable assembly location from
                // stopping the search; the other folders still count.
                string here = System.IO.Path.GetDirectoryName(typeof(ThickNative).Assembly.Location);
                if (!string.IsNullOrEmpty(here))
                {
                    paths.Add(here);
                    paths.Add(System.IO.Path.Combine(here, "AcuteRH"));
                }
            }
            catch
            {
            }

            paths.Add(@"E:\AcuteRH\bin");
            paths.Add(@"C:\Acute\Rhino\bin");
            paths.Add(@"D:\AcuteRH\bin");
            paths.Add(@"E:\Scripts\AcuteRH\bin");

            foreach (string dir in paths)
            {
                try
                {
                    string dll = System.IO.Path.Combine(dir, "AcuteRHEngine.dll");
                    // Exceptions for one folder are swallowed so that a bad entry does not end the
                    // search.
                    if (System.IO.File.Exists(dll) && LoadLibraryW(dll) != IntPtr.Zero)
                    {
                        _loaded = true;
                        return true;
                    }
                }
                catch
                {
                }
            }

            // Reached only after every folder has failed; the message names one install folder.
            err = "找不到 AcuteRHEngine.dll。请确认 C:\\Acute\\Rhino\\bin 下有它，然后重启 Rhino。";
            return false;
        }

        [DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ThicknessDialogPoll(ref UnrollIO io, ref int outcome);
    }
}
