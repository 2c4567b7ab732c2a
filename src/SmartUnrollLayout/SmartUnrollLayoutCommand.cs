/*
 * Holds the data for source and unrolled parts and the unroll layout settings. The settings are
 * stored as one value per line in a text file and sent to a native dialog as a fixed-layout
 * struct. Load reads the lines in the same order Save writes them, and keeps the default for any
 * line that is missing or fails its check. ToIO copies settings into UnrollIO, clipping strings to
 * fit their buffers, and ApplyIO copies a returned struct back, clamping values into range.
 * EnsureLoaded loads the engine library by full path so that the dialog entry points, imported by
 * bare file name, resolve to that loaded module.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Eto.Forms;

namespace Acute.Cmd.SmartUnrollLayout
{
    /// <summary>
    /// One unrolled result: its flat breps plus a point on the source and the matching point on the
    /// flat layout. The constructor turns null lists into empty ones, so Breps, SourceCandidates
    /// and FlatCandidates are never null. SourceId and FamilyIndex start as empty and zero and are
    /// set after construction.
    /// </summary>
    public class UnrolledItem
    {
        public UnrolledItem(List<Brep> breps, Point3d sourcePoint, Point3d unrolledPoint, List<Point3d> sourceCandidates, List<Point3d> flatCandidates)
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
        public Guid SourceId { get; set; } = Guid.Empty;
        public int FamilyIndex { get; set; } = 0;
    }

    /// <summary>
    /// A part to unroll, keyed by the horizontal centre of its bounding box so that parts can be
    /// sorted and grouped by position.
    /// </summary>
    public class SourcePart
    {
        public SourcePart(Brep brep)
        {
            Brep = brep;
            // Uses the accurate bounding box. An invalid box puts the centre at 0,0, and a null
            // brep throws here.
            var bb = brep.GetBoundingBox(true);
            CenterX = bb.IsValid ? bb.Center.X : 0.0;
            CenterY = bb.IsValid ? bb.Center.Y : 0.0;
            // Math.Round uses banker's rounding, so a CenterX of 12.5 gives 12 and 13.5 gives 14.
            // Parts whose centres round to the same whole number share a column key.
            ColumnKey = Math.Round(CenterX);
        }

        public Brep Brep { get; }
        public double CenterX { get; }
        public double CenterY { get; }
        public double ColumnKey { get; }
        public List<Point3d> Candidates { get; set; } = new List<Point3d>();
        public List<int> CandidateFaces { get; } = new List<int>();
        public Guid SourceId { get; set; } = Guid.Empty;
        public int FamilyIndex { get; set; } = 0;
    }

    /// <summary>
    /// The property initializers are the defaults. They are used when no file exists, when a line
    /// is absent, or when a line fails its parse or range check.
    /// </summary>
    public class SmartUnrollLayoutSettings
    {
        /// <summary>
        /// Load and Save share this path, and both swallow any file error.
        /// </summary>
        private static readonly string SettingsPath = _AcuteIni.AcuteIni.PathOf("RhinoSmartUnrollLayoutSettings.txt");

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
        public bool ExplodeSources { get; set; } = false;
        public double ExplodeSpacing { get; set; } = 20.0;
        public bool FamilyPrefix { get; set; } = true;
        /// <summary>
        /// Only 0, 1 and 2 are accepted. Load and ApplyIO both fall back to 2 for anything else.
        /// </summary>
        public int FamilyPlane { get; set; } = 2;
        public double FamilyGap { get; set; } = 500.0;

        /// <summary>
        /// Fields of UnrollIO that have no matching setting (thickness, kWidth, kHeight, kInner,
        /// heightAxis) are never assigned, so they stay zero.
        /// </summary>
        public Acute.Cmd.SmartUnrollLayout.UnrollNative.UnrollIO ToIO()
        {
            Acute.Cmd.SmartUnrollLayout.UnrollNative.UnrollIO io = new Acute.Cmd.SmartUnrollLayout.UnrollNative.UnrollIO();
            io.spacing = Spacing;
            io.startNumber = StartNumber;
            // Each limit is one less than the field's ByValTStr SizeConst, which leaves room for
            // the terminating null. The prefix buffer holds 32 characters, so at most 31 are sent.
            io.prefix = Clip(SerialPrefix, 31);
            io.textHeight = TextHeight;
            io.textAngle = TextAngle;
            io.textAlign = (int)TextJustification;
            io.edgeClearance = EdgeClearance;
            io.holeClearance = HoleClearance;
            io.dotTextHeight = DotTextHeight;
            io.dotScale = DotScale;
            io.font = Clip(TextFont, 63);
            // A null layer name is sent as its default name instead of the empty string Clip would
            // otherwise produce.
            io.layerOutline = Clip(OutlineLayerName ?? "0", 63);
            io.layerInner = Clip(InnerLayerName ?? "开槽图层", 63);
            io.layerMark = Clip(MarkLayerName ?? "打标图层", 63);
            io.layerDot = Clip(DotLayerName ?? "注释点", 63);
            io.explodeSpacing = ExplodeSpacing;
            // The struct carries flags as ints, so true becomes 1 and false becomes 0.
            io.groupDotWithSource = GroupDotWithSource ? 1 : 0;
            io.explodeSources = ExplodeSources ? 1 : 0;
            io.familyPrefix = FamilyPrefix ? 1 : 0;
            io.familyPlane = FamilyPlane;
            io.familyGap = FamilyGap;
            return io;
        }

        /// <summary>
        /// Null becomes empty. A 70-character string with max 63 keeps its first 63 characters, and
        /// a shorter string is returned unchanged.
        /// </summary>
        private static string Clip(string s, int max)
        {
            s = s ?? string.Empty;
            return s.Length <= max ? s : s.Substring(0, max);
        }

        /// <summary>
        /// Reads back values the native side may have changed, clamping them into range. For
        /// example, a negative spacing becomes 0 and a text height of 0 becomes 0.1.
        /// </summary>
        public void ApplyIO(Acute.Cmd.SmartUnrollLayout.UnrollNative.UnrollIO io)
        {
            Spacing = Math.Max(0.0, io.spacing);
            StartNumber = io.startNumber;
            SerialPrefix = io.prefix ?? "";
            TextHeight = Math.Max(0.1, io.textHeight);
            TextAngle = io.textAngle;
            // Only 0 maps to Left and 2 to Right. Any other int becomes Center.
            TextJustification = io.textAlign == 0 ? TextAlignMode.Left : (io.textAlign == 2 ? TextAlignMode.Right : TextAlignMode.Center);
            EdgeClearance = Math.Max(0.0, io.edgeClearance);
            HoleClearance = Math.Max(0.0, io.holeClearance);
            DotTextHeight = Math.Max(0.1, io.dotTextHeight);
            DotScale = Math.Max(0.1, io.dotScale);
            // A blank font is replaced by the default but is not trimmed, whereas layer names go
            // through Normalize, which trims them.
            TextFont = string.IsNullOrWhiteSpace(io.font) ? "SLF-RHN Architect" : io.font;
            OutlineLayerName = Normalize(io.layerOutline, "0");
            InnerLayerName = Normalize(io.layerInner, "开槽图层");
            MarkLayerName = Normalize(io.layerMark, "打标图层");
            DotLayerName = Normalize(io.layerDot, "注释点");
            GroupDotWithSource = io.groupDotWithSource != 0;
            ExplodeSources = io.explodeSources != 0;
            ExplodeSpacing = Math.Max(0.0, io.explodeSpacing);
            FamilyPrefix = io.familyPrefix != 0;
            // An out-of-range plane, such as 5 or -1, becomes 2.
            FamilyPlane = (io.familyPlane >= 0 && io.familyPlane <= 2) ? io.familyPlane : 2;
            FamilyGap = Math.Max(0.0, io.familyGap);
        }

        /// <summary>
        /// Trims the value and uses the fallback when nothing remains. "  A " gives "A", and "   "
        /// gives the fallback.
        /// </summary>
        private static string Normalize(string value, string fallback)
        {
            value = (value ?? string.Empty).Trim();
            return value.Length == 0 ? fallback : value;
        }

        /// <summary>
        /// Every read is index-guarded, so a shorter file from fewer settings still loads, and the
        /// missing values keep their defaults.
        /// </summary>
        public static SmartUnrollLayoutSettings Load()
        {
            var settings = new SmartUnrollLayoutSettings();
            try
            {
                // With no file present, the defaults are returned without touching the disk
                // further.
                if (!File.Exists(SettingsPath)) return settings;
                string[] lines = File.ReadAllLines(SettingsPath);
                double spacing;
                // TryParse uses the current culture, the same culture Save's ToString writes with.
                // A negative or unparsable value leaves the default in place.
                if (lines.Length > 0 && double.TryParse(lines[0], out spacing) && spacing >= 0) settings.Spacing = spacing;
                int start;
                if (lines.Length > 1 && int.TryParse(lines[1], out start)) settings.StartNumber = start;
                // The prefix is taken exactly as written, so an empty line gives an empty prefix.
                if (lines.Length > 2) settings.SerialPrefix = lines[2] ?? "B";
                double textHeight;
                if (lines.Length > 3 && double.TryParse(lines[3], out textHeight) && textHeight > 0) settings.TextHeight = textHeight;
                double textAngle;
                if (lines.Length > 4 && double.TryParse(lines[4], out textAngle)) settings.TextAngle = textAngle;
                if (lines.Length > 5) settings.TextFont = lines[5] ?? "SLF-RHN Architect";
                // Any text other than Left or Right, in any letter case, gives Center.
                if (lines.Length > 6) settings.TextJustification = TextAlignModeExtensions.Parse(lines[6]);
                double dotHeight;
                if (lines.Length > 7 && double.TryParse(lines[7], out dotHeight) && dotHeight > 0) settings.DotTextHeight = dotHeight;
                double dotScale;
                if (lines.Length > 8 && double.TryParse(lines[8], out dotScale) && dotScale > 0) settings.DotScale = dotScale;
                // Layer names are taken as written. Unlike ApplyIO, a blank line is kept blank
                // rather than replaced by the default.
                if (lines.Length > 9) settings.OutlineLayerName = lines[9] ?? "0";
                if (lines.Length > 10) settings.InnerLayerName = lines[10] ?? "开槽图层";
                if (lines.Length > 11) settings.MarkLayerName = lines[11] ?? "打标图层";
                if (lines.Length > 12) settings.DotLayerName = lines[12] ?? "注释点";
                double edgeClearance;
                if (lines.Length > 13 && double.TryParse(lines[13], out edgeClearance) && edgeClearance >= 0) settings.EdgeClearance = edgeClearance;
                double holeClearance;
                if (lines.Length > 14 && double.TryParse(lines[14], out holeClearance) && holeClearance >= 0) settings.HoleClearance = holeClearance;
                int groupDot;
                // Any nonzero integer means true, and text that is not an integer leaves the
                // default.
                if (lines.Length > 15 && int.TryParse(lines[15], out groupDot)) settings.GroupDotWithSource = groupDot != 0;
                int explode;
                if (lines.Length > 16 && int.TryParse(lines[16], out explode)) settings.ExplodeSources = explode != 0;
                double explodeSpacing;
                if (lines.Length > 17 && double.TryParse(lines[17], out explodeSpacing) && explodeSpacing >= 0) settings.ExplodeSpacing = explodeSpacing;
                int famPrefix;
                if (lines.Length > 18 && int.TryParse(lines[18], out famPrefix)) settings.FamilyPrefix = famPrefix != 0;
                int famPlane;
                // A value outside 0 to 2 keeps the default of 2.
                if (lines.Length > 19 && int.TryParse(lines[19], out famPlane) && famPlane >= 0 && famPlane <= 2) settings.FamilyPlane = famPlane;
                double famGap;
                if (lines.Length > 20 && double.TryParse(lines[20], out famGap) && famGap >= 0) settings.FamilyGap = famGap;
                // 行21 必须是格式标记 "v2"；无标记（旧版本格式）时强制 ExplodeSources = false
                if (lines.Length <= 21 || !string.Equals((lines[21] ?? "").Trim(), SettingsTag, StringComparison.Ordinal))
                    settings.ExplodeSources = false;
            }
            catch { }
            // If an exception occurs partway through, the settings are returned with the lines
            // read up to that point and defaults for the rest.
            return settings;
        }

        /// <summary>
        /// Save always writes this as the final line, and Load compares it ordinally after
        /// trimming.
        /// </summary>
        private const string SettingsTag = "v2";

        /// <summary>
        /// The array order is the file format. Each entry's position must match the index Load
        /// reads it from, so inserting a line shifts every later index. The tag stays last.
        /// </summary>
        public void Save()
        {
            try
            {
                File.WriteAllLines(SettingsPath, new[]
                {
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
                    GroupDotWithSource ? "1" : "0",
                    ExplodeSources ? "1" : "0",
                    ExplodeSpacing.ToString(),
                    FamilyPrefix ? "1" : "0",
                    FamilyPlane.ToString(),
                    FamilyGap.ToString(),
                    SettingsTag
                });
            }
            catch { }
        }
    }

    /// <summary>
    /// Converts alignment between its storage text and Rhino's justification.
    /// </summary>
    public static class TextAlignModeExtensions
    {
        /// <summary>
        /// Produces exactly the strings Parse recognises, so Save followed by Load preserves the
        /// alignment.
        /// </summary>
        public static string ToStorageValue(TextAlignMode mode)
        {
            switch (mode)
            {
                case TextAlignMode.Left: return "Left";
                case TextAlignMode.Right: return "Right";
                default: return "Center";
            }
        }
        public static TextAlignMode Parse(string value)
        {
            if (string.Equals(value, "Left", StringComparison.OrdinalIgnoreCase)) return TextAlignMode.Left;
            if (string.Equals(value, "Right", StringComparison.OrdinalIgnoreCase)) return TextAlignMode.Right;
            return TextAlignMode.Center;
        }
        /// <summary>
        /// Left and Right anchor the text at its bottom edge, while Center anchors it at the
        /// middle.
        /// </summary>
        public static Rhino.Geometry.TextJustification ToRhinoJustification(TextAlignMode mode)
        {
            switch (mode)
            {
                case TextAlignMode.Left: return Rhino.Geometry.TextJustification.BottomLeft;
                case TextAlignMode.Right: return Rhino.Geometry.TextJustification.BottomRight;
                default: return Rhino.Geometry.TextJustification.MiddleCenter;
            }
        }
    }

    /// <summary>
    /// Loads the native engine and declares its dialog entry points.
    /// </summary>
    public static class UnrollNative
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryW(string p);
        /// <summary>
        /// Static for the process lifetime. Once a load succeeds, later calls return immediately
        /// without searching again.
        /// </summary>
        static bool _loaded = false;

        /// <summary>
        /// Sequential Unicode layout. Field order, types and buffer sizes must match what the
        /// native side expects, because adding, moving or resizing a field shifts every offset
        /// after it.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(
            System.Runtime.InteropServices.LayoutKind.Sequential,
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public struct UnrollIO
        {
            public double spacing;
            public int startNumber;
            /// <summary>
            /// ByValTStr embeds a fixed character buffer inside the struct instead of a pointer.
            /// Longer text is truncated when marshalled, which is why ToIO clips strings first.
            /// </summary>
            [System.Runtime.InteropServices.MarshalAs(
                System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)]
            public string prefix;
            public double textHeight;
            public double textAngle;
            public int textAlign;
            public double edgeClearance;
            public double holeClearance;
            public double dotTextHeight;
            public double dotScale;
            [System.Runtime.InteropServices.MarshalAs(
                System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 64)]
            public string font;
            [System.Runtime.InteropServices.MarshalAs(
                System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 64)]
            public string layerOutline;
            [System.Runtime.InteropServices.MarshalAs(
                System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 64)]
            public string layerInner;
            [System.Runtime.InteropServices.MarshalAs(
                System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 64)]
            public string layerMark;
            [System.Runtime.InteropServices.MarshalAs(
                System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 64)]
            public string layerDot;
            public double thickness;
            public double kWidth;
            public double kHeight;
            public double kInner;
            public int heightAxis;
            public double explodeSpacing;
            public int groupDotWithSource;
            public int explodeSources;
            public int familyPrefix;
            public int familyPlane;
            public double familyGap;
        }

        /// <summary>
        /// The struct is passed by ref, so it is marshalled in and copied back after the call.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("AcuteRHEngine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "ShowUnrollLayoutDialogModeless")]
        public static extern int ShowUnrollLayoutDialogModeless(ref UnrollIO io);
        /// <summary>
        /// Takes both the struct and the outcome by ref, so either can be updated by the native
        /// call.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("AcuteRHEngine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "UnrollLayoutDialogPoll")]
        public static extern int UnrollLayoutDialogPoll(ref UnrollIO io, ref int outcome);

        /// <summary>
        /// Returns true once the engine library is in the process. On failure it returns false with
        /// a message in err, and err stays null on success.
        /// </summary>
        public static bool EnsureLoaded(out string err)
        {
            err = null;
            if (_loaded) return true;
            var cands = new System.Collections.Generic.List<string>();
            // A folder named by the environment variable is tried first, then the assembly's
            // folders, ahead of the fixed folders.
            string env = System.Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(env)) cands.Add(env);
            try
            {
                // Reading the assembly location can fail or give an empty string, so these two
                // candidates are added only when it yields a directory.
                string asmDir = System.IO.Path.GetDirectoryName(
                    typeof(Acute.Cmd.SmartUnrollLayout.UnrollNative).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir)) { cands.Add(asmDir); cands.Add(System.IO.Path.Combine(asmDir, "AcuteRH")); }
            }
            catch { }
            cands.Add(@"E:\AcuteRH\bin");
            cands.Add(@"C:\Acute\Rhino\bin");
            cands.Add(@"D:\AcuteRH\bin");
            cands.Add(@"E:\Scripts\AcuteRH\bin");
            foreach (string d in cands)
            {
                try
                {
                    string f = System.IO.Path.Combine(d, "AcuteRHEngine.dll");
                    // The first folder where the file exists and loads successfully wins. A file
                    // that exists but fails to load moves the search on to the next folder.
                    if (System.IO.File.Exists(f) && LoadLibraryW(f) != IntPtr.Zero) { _loaded = true; return true; }
                }
                catch { }
            }
            // Reached only after every candidate folder fails. _loaded stays false, so the next
            // call searches again.
            err = "找不到 AcuteRHEngine.dll。请确认 C:\\Acute\\Rhino\\bin 下有它，然后重启 Rhino。";
            return false;
        }
    }

}
