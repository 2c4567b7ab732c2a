/*
 * The sheet-metal unfold settings as far as splitting needs them: the text height of unfold
 * labels, the mark layer (part numbers converted to curves sit there) and the layers of the other
 * unfold roles (cut, slots, bend lines, dots, drawing notes). They are read through SheetCfg from
 * the unfold settings file and kept until that file changes, so the many lookups of one split
 * read it once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Acute.Cmd._AcuteIni;
using Acute.Cmd.SheetMetalUnfold;

namespace Acute.Cmd.SplitObject
{
    public class SoUnfoldCfg
    {
        /// <summary>Unfold label text height; 15 when never set.</summary>
        public double TextHeight = 15.0;
        /// <summary>Mark layer names (name or full path, as configured).</summary>
        public HashSet<string> MarkLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Layers of the other unfold roles.</summary>
        public HashSet<string> OtherLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static SoUnfoldCfg s_cfg;
        static DateTime s_stamp;

        /// <summary>The current settings; read again only when the settings file's time changes.
        /// A read failure gives the defaults.</summary>
        public static SoUnfoldCfg Get()
        {
            DateTime stamp = DateTime.MinValue;
            try
            {
                string path = AcuteIni.PathOf("RhinoSheetMetalUnfold.txt");
                if (File.Exists(path)) stamp = File.GetLastWriteTimeUtc(path);
            }
            catch { }
            if (s_cfg != null && stamp == s_stamp) return s_cfg;
            SoUnfoldCfg c = new SoUnfoldCfg();
            try
            {
                SheetNative.SheetUnfoldIO u = SheetCfg.LoadUnfold();
                if (u.textHeight > 0) c.TextHeight = u.textHeight;
                Add(c.MarkLayers, u.layerMark);
                foreach (string l in new[] { u.layerCut, u.layerInner, u.layerBendDown, u.layerBendUp, u.layerDot, u.layerInfo })
                    Add(c.OtherLayers, l);
                // A layer given both roles counts as a mark layer only.
                c.OtherLayers.ExceptWith(c.MarkLayers);
            }
            catch { }
            s_cfg = c;
            s_stamp = stamp;
            return c;
        }

        static void Add(HashSet<string> set, string name)
        {
            name = (name ?? "").Trim();
            if (name.Length > 0) set.Add(name);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "字高 {0:0.##}，打标图层 [{1}]，其它图层 [{2}]",
                TextHeight, string.Join(",", MarkLayers), string.Join(",", OtherLayers));
        }
    }
}
