/*
 * Stores the sheet-metal unfold options and the single-point marking options as KEY=VALUE lines,
 * and keeps named option sets as one file each in their own folder. Every load splits the lines
 * into a string dictionary and then reads it through typed readers. A reader falls back to a
 * default when a key is missing or won't parse, so a missing or damaged file gives the built-in
 * defaults. Saving reads the current main file, overwrites only its own keys and writes everything
 * back, so unfold keys and the m.-prefixed marking keys share one file without erasing each other.
 * Named sets reuse the same Fill and FromDict mapping, so a preset holds exactly the unfold
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Acute.Cmd._AcuteIni;

namespace Acute.Cmd.SheetMetalUnfold
{
    /// <summary>
    /// 钣金的选项记忆和命名方案。数值类选项存 AcuteIni 的主文件（RhinoSheetMetalUnfold.txt），命名方案单独
    /// 存成一个文件一个方案（AcuteSheetPresets 里）。用的同一份 KEY=VALUE 格式。
    /// </summary>
    public static class SheetCfg
    {
        /// <summary>
        /// Both locations are worked out once, when the class is first used.
        /// </summary>
        static readonly string FilePath = AcuteIni.PathOf("RhinoSheetMetalUnfold.txt");
        static readonly string PresetDir = AcuteIni.FolderOf("AcuteSheetPresets");

        // ---------- 命名方案（展UV） ----------

        public static List<string> PresetNames()
        {
            var names = new List<string>();
            // Any IO failure is swallowed and returns whatever names were collected so far,
            // possibly none. Names come from file names, so they are the form PresetPath produced,
            // which may differ from what was typed.
            try { if (Directory.Exists(PresetDir)) foreach (var f in Directory.GetFiles(PresetDir, "*.txt")) names.Add(Path.GetFileNameWithoutExtension(f)); } catch { }
            // Case-insensitive, culture-aware order for the dropdown; "b", "A", "c" comes out as
            // "A", "b", "c".
            names.Sort(StringComparer.CurrentCultureIgnoreCase);
            return names;
        }

        /// <summary>
        /// Returns null for a null, empty or whitespace-only name, and callers turn that into an
        /// error text or false. Characters not allowed in file names become underscores, so "a:b"
        /// maps to a_b.txt, and names that differ only in such characters share one file.
        /// </summary>
        static string PresetPath(string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) return null;
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return Path.Combine(PresetDir, name + ".txt");
        }

        /// <summary>把现在这套选项存成一个命名方案。返回 null 表示好了，否则返回出错描述。</summary>
        public static string SavePreset(string name, SheetNative.SheetUnfoldIO o)
        {
            string path = PresetPath(name);
            if (path == null) return "方案名是空的";
            try
            {
                // CreateDirectory does nothing when the folder already exists, so only the first
                // save creates it.
                Directory.CreateDirectory(PresetDir);
                var d = new Dictionary<string, string>();
                Fill(d, o);
                // Replaces the presetName that Fill copied from o with the trimmed name being
                // saved under, so the file records the typed name even when PresetPath changed
                // characters in the file name.
                d["presetName"] = (name ?? "").Trim();
                // WriteAllLines replaces an existing file, so saving under a name that already
                // exists overwrites that set.
                File.WriteAllLines(path, d.Select(kv => kv.Key + "=" + kv.Value));
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>读出一个方案，填进 io（方案名也会换成它）。读不到就返回 false。</summary>
        public static bool LoadPreset(string name, ref SheetNative.SheetUnfoldIO io)
        {
            string path = PresetPath(name);
            if (path == null || !File.Exists(path)) return false;
            var d = new Dictionary<string, string>();
            try
            {
                foreach (var line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    // Each line is split at its first '=', so a value may itself contain '='.
                    // Lines with no '=' or starting with '=' are skipped, and a repeated key keeps
                    // its last value.
                    if (eq > 0) d[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            }
            catch { return false; }
            // Keys missing from the file take FromDict defaults; they do not keep io's current
            // values.
            io = FromDict(d);
            // The name passed in wins over any presetName stored in the file.
            io.presetName = (name ?? "").Trim();
            return true;
        }

        /// <summary>
        /// Uses SavePreset's convention: null on success, otherwise a message.
        /// </summary>
        public static string DeletePreset(string name)
        {
            string path = PresetPath(name);
            if (path == null) return "方案名是空的";
            if (!File.Exists(path)) return "没有这个方案";
            try { File.Delete(path); return null; }
            catch (Exception ex) { return ex.Message; }
        }
        /// <summary>
        /// Gives an empty dictionary when the main file is missing or unreadable, so every loader
        /// falls back to its defaults. It parses lines the same way LoadPreset does.
        /// </summary>
        static Dictionary<string, string> Read()
        {
            var d = new Dictionary<string, string>();
            try
            {
                if (!File.Exists(FilePath)) return d;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) d[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            }
            catch { }
            return d;
        }

        static void Write(Dictionary<string, string> d)
        {
            // Write errors are swallowed, so SaveUnfold and SaveMark never throw from here.
            try { File.WriteAllLines(FilePath, d.Select(kv => kv.Key + "=" + kv.Value)); } catch { }
        }

        static int I(Dictionary<string, string> d, string k, int def) { int v; return d.TryGetValue(k, out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def; }
        static double D(Dictionary<string, string> d, string k, double def) { double v; return d.TryGetValue(k, out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def; }
        static string S(Dictionary<string, string> d, string k, string def) { return d.TryGetValue(k, out var v) ? v : def; }
        /// <summary>
        /// The "R" round-trip format keeps every bit, so a saved 0.1 reads back as exactly the same
        /// double.
        /// </summary>
        static string F(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }

        // ---------- 展UV ----------

        public static SheetNative.SheetUnfoldIO LoadUnfold()
        {
            return FromDict(Read());
        }

        /// <summary>
        /// Fills each field from the dictionary or its default. bendLineToMark, markColor and
        /// infoColor are set to fixed values and not read, and the reserved fields stay zero.
        /// bendLineType carries older files forward: when the key is absent it becomes 3 if the old
        /// bendLineToMark value is nonzero, else 0. A file holding only bendLineToMark=1 therefore
        /// loads as bendLineType 3.
        /// </summary>
        static SheetNative.SheetUnfoldIO FromDict(Dictionary<string, string> d)
        {
            return new SheetNative.SheetUnfoldIO
            {
                autoMark = I(d, "autoMark", 1),
                singleLine = I(d, "singleLine", 1),
                startNo = I(d, "startNo", 1),
                material = I(d, "material", 0),
                deductOn = I(d, "deductOn", 0),
                grooveOn = I(d, "grooveOn", 0),
                grooveSide = I(d, "grooveSide", 0),
                bendSketch = I(d, "bendSketch", 1),
                infoText = I(d, "infoText", 1),
                outputFrame = I(d, "outputFrame", 1),
                mergeSame = I(d, "mergeSame", 0),
                bendAngleOut = I(d, "bendAngleOut", 0),
                dimOuter = I(d, "dimOuter", 1),
                sortFiles = I(d, "sortFiles", 0),
                sortSplitBend = I(d, "sortSplitBend", 0),
                bendLineToMark = 0,   // 已并入"折线单位换行"
                textHeight = D(d, "textHeight", 15.0),
                thickness = D(d, "thickness", 1.0),
                deductVal = D(d, "deductVal", 0.0),
                grooveDepth = D(d, "grooveDepth", 0.0),
                markLineLen = D(d, "markLineLen", 3.0),
                sheetW = D(d, "sheetW", 2440.0),
                sheetH = D(d, "sheetH", 1220.0),
                autoCorner = I(d, "autoCorner", 1),
                prefix = S(d, "prefix", "A"),
                materialCustom = S(d, "materialCustom", ""),
                textToCurves = I(d, "textToCurves", 1),
                sketchType = I(d, "sketchType", 0),
                checkOverWidth = I(d, "checkOverWidth", 0),
                sharedFrame = I(d, "sharedFrame", 0),
                sectionSolve = I(d, "sectionSolve", 1),
                markColor = -1,   // 已废，固定 -1
                infoColor = -1,
                maxCols = I(d, "maxCols", 10),
                layerCut = S(d, "layerCut", "0"),
                layerInner = S(d, "layerInner", "开槽图层"),
                layerBendDown = S(d, "layerBendDown", "折弯线-下折"),
                layerBendUp = S(d, "layerBendUp", "折弯线-上折"),
                layerMark = S(d, "layerMark", "打标图层"),
                layerDot = S(d, "layerDot", "注释点"),
                layerInfo = S(d, "layerInfo", "图纸说明"),
                spacing = D(d, "spacing", 14.0),
                presetName = S(d, "presetName", ""),
                bendLineType = I(d, "bendLineType", I(d, "bendLineToMark", 0) != 0 ? 3 : 0),   // 旧版那开关开着就等于"使用折线单位时换行"
                dashLen = D(d, "dashLen", 10.0),
                dashGap = D(d, "dashGap", 5.0),
            };
        }

        public static void SaveUnfold(SheetNative.SheetUnfoldIO o)
        {
            // Reading first keeps the m.* marking keys and any other keys already in the file.
            var d = Read();
            Fill(d, o);
            Write(d);
        }

        /// <summary>
        /// A null string is written as an empty value. S returns an empty value as it stands, so a
        /// null layerCut reads back as "" and not as the default "0".
        /// </summary>
        static void Fill(Dictionary<string, string> d, SheetNative.SheetUnfoldIO o)
        {
            d["autoMark"] = o.autoMark.ToString();
            d["singleLine"] = o.singleLine.ToString();
            d["startNo"] = o.startNo.ToString();
            d["material"] = o.material.ToString();
            d["deductOn"] = o.deductOn.ToString();
            d["grooveOn"] = o.grooveOn.ToString();
            d["grooveSide"] = o.grooveSide.ToString();
            d["bendSketch"] = o.bendSketch.ToString();
            d["infoText"] = o.infoText.ToString();
            d["outputFrame"] = o.outputFrame.ToString();
            d["mergeSame"] = o.mergeSame.ToString();
            d["bendAngleOut"] = o.bendAngleOut.ToString();
            d["dimOuter"] = o.dimOuter.ToString();
            d["sortFiles"] = o.sortFiles.ToString();
            d["sortSplitBend"] = o.sortSplitBend.ToString();
            d.Remove("bendLineToMark");   // 已并入"折线单位换行"（bendLineType==3），不再单独存一份
            d["autoCorner"] = o.autoCorner.ToString();
            d["textToCurves"] = o.textToCurves.ToString();
            d["sketchType"] = o.sketchType.ToString();
            d["checkOverWidth"] = o.checkOverWidth.ToString();
            d["sharedFrame"] = o.sharedFrame.ToString();
            d["sectionSolve"] = o.sectionSolve.ToString();
            d["maxCols"] = o.maxCols.ToString();
            d["textHeight"] = F(o.textHeight);
            d["thickness"] = F(o.thickness);
            d["deductVal"] = F(o.deductVal);
            d["grooveDepth"] = F(o.grooveDepth);
            d["markLineLen"] = F(o.markLineLen);
            d["sheetW"] = F(o.sheetW);
            d["sheetH"] = F(o.sheetH);
            d["prefix"] = o.prefix ?? "";
            d["materialCustom"] = o.materialCustom ?? "";
            d["layerInfo"] = o.layerInfo ?? "";
            d["spacing"] = F(o.spacing);
            d["presetName"] = o.presetName ?? "";
            d["bendLineType"] = o.bendLineType.ToString();
            d["dashLen"] = F(o.dashLen);
            d["dashGap"] = F(o.dashGap);
            d["layerCut"] = o.layerCut ?? "";
            d["layerInner"] = o.layerInner ?? "";
            d["layerBendDown"] = o.layerBendDown ?? "";
            d["layerBendUp"] = o.layerBendUp ?? "";
            d["layerMark"] = o.layerMark ?? "";
            d["layerDot"] = o.layerDot ?? "";
        }

        // ---------- 单点打标 ----------

        public static SheetNative.SheetMarkIO LoadMark()
        {
            // The m. prefix keeps these apart from unfold keys with the same base names, such as
            // singleLine, startNo and prefix, in the shared file.
            var d = Read();
            return new SheetNative.SheetMarkIO
            {
                singleLine = I(d, "m.singleLine", 1),
                mergeSame = I(d, "m.mergeSame", 0),
                colorSame = I(d, "m.colorSame", 0),
                startNo = I(d, "m.startNo", 1),
                showQty = I(d, "m.showQty", 1),
                noSerial = I(d, "m.noSerial", 0),
                sortMode = I(d, "m.sortMode", 0),
                alignMode = I(d, "m.alignMode", 0),
                size = D(d, "m.size", 50.0),
                rotation = D(d, "m.rotation", 0.0),
                prefix = S(d, "m.prefix", "A"),
                suffix = S(d, "m.suffix", ""),
            };
        }

        public static void SaveMark(SheetNative.SheetMarkIO o)
        {
            // Like SaveUnfold, this writes over the current contents, so unfold keys survive.
            var d = Read();
            d["m.singleLine"] = o.singleLine.ToString();
            d["m.mergeSame"] = o.mergeSame.ToString();
            d["m.colorSame"] = o.colorSame.ToString();
            d["m.startNo"] = o.startNo.ToString();
            d["m.showQty"] = o.showQty.ToString();
            d["m.noSerial"] = o.noSerial.ToString();
            d["m.sortMode"] = o.sortMode.ToString();
            d["m.alignMode"] = o.alignMode.ToString();
            d["m.size"] = F(o.size);
            d["m.rotation"] = F(o.rotation);
            d["m.prefix"] = o.prefix ?? "";
            d["m.suffix"] = o.suffix ?? "";
            Write(d);
        }
    }
}
