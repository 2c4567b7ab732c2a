/*
 * Turns drawing text into per-part quantities in three stages. CollectTexts walks the given
 * top-level objects, recursing into block definitions with their accumulated transforms, and
 * records each text with its layer, kind and world box. It then rewrites any \M+ double-byte
 * codes. CollectQtyLabels runs ParseQty on each record, keeping only texts with exactly one
 * keyword or unit hit. AttachQty scores every part/label pair with PairCost and assigns labels
 * one-to-one, starting from the cheapest pair. All state lives in arguments and read-only tables,
 * so each stage depends only on the previous stage's output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

using Rhino;
using Rhino.Geometry;
using Rhino.Collections;
using Rhino.DocObjects;

namespace Acute.Cmd.SuperNesting
{
    /// <summary>
    /// 超级拼版 · 按标签数量摆版的纯逻辑辅助层：
    /// ① 从文档/块定义里收集文字（含块内文字、引线、文本点、块属性、MIF 码控件字符反解）；
    /// ② 识别「数量…(值)」并抽出数量；
    /// ③ 几何耦合：为每个零件求其所属标签（零件与标签重叠，或标签紧邻零件下方/右方/上方）。
    /// </summary>
    public static class NestQty
    {
        #region 常量与词表
        /// <summary>
        /// Inclusive range a quantity must fall in; both the keyword path and the unit fallback
        /// reject values outside it, so 0 or 1000 never becomes a label.
        /// </summary>
        public const int QtyMin = 1;
        public const int QtyMax = 999;

        // 方向代价基数：标签在零件下方最优，其次右方，再次上方
        private const double kDirDown = 0d;
        /// <summary>
        /// Added to the normalized gap n = gap / maxGap: a label below costs n, one to the right
        /// 0.3 + n, one above 0.55 + n. Because kMaxCost is 0.85, a label above is accepted only
        /// while n is at most 0.3, and a label to the right only while n is at most 0.55.
        /// </summary>
        private const double kDirRight = 0.3;
        private const double kDirUp = 0.55;
        /// <summary>
        /// Upper bound on any accepted pair cost, used for both the overlap score and the
        /// directional scores.
        /// </summary>
        private const double kMaxCost = 0.85;
        /// <summary>
        /// Boxes wider or taller than kMaxSpan fail BoxSane, and maxGap is clamped to kMaxGapAbs,
        /// so the cost arithmetic stays in a finite range.
        /// </summary>
        private const double kMaxSpan = 1e+07;
        private const double kMaxGapAbs = 1e+06;
        /// <summary>零件面积超过标签面积的这个倍数时，不再按重叠判定归属。</summary>
        private const double kBigPartArea = 400d;

        /// <summary>三个关键词：简体/繁体/英文（英文大小写不敏感，按非英文字母边界匹配）。</summary>
        private static readonly string[] kLabels = { "数量", "數量", "QTY" };
        /// <summary>
        /// Parallel to kLabels. True selects case-insensitive matching checked against both
        /// neighbours; false selects exact matching that only checks the preceding character.
        /// </summary>
        private static readonly bool[]   kLabelAscii = { false, false, true };
        /// <summary>单位词表：「50块/50件/50张」等无「数量」关键词时的回退判据。</summary>
        private static readonly char[]   kUnits ={ '块', '件', '张', '片', '套' };
        #endregion

        #region 文字载体
        /// <summary>不可变轴对齐包围盒（mm）。</summary>
        public struct Box
        {
            /// <summary>
            /// The coordinates are meaningful only when Valid is true; a default Box has Valid
            /// false and zero extents, and BoxSane rejects it.
            /// </summary>
            public double MinX, MinY, MaxX, MaxY;
            public bool Valid;
            public double W { get { return MaxX - MinX; } }
            public double H { get { return MaxY - MinY; } }
            /// <summary>
            /// An invalid BoundingBox, such as BoundingBox.Empty from SafeBox, becomes a Box with
            /// Valid false, so failed boxes travel through the pipeline and drop out at pairing
            /// time.
            /// </summary>
            public static Box Of(BoundingBox b)
            {
                Box r = new Box();
                if (b.IsValid) { r.MinX = b.Min.X; r.MinY = b.Min.Y; r.MaxX = b.Max.X; r.MaxY = b.Max.Y; r.Valid = true; }
                return r;
            }
        }

        /// <summary>一条收集到的文字（已解码 MIF 控件字符）。</summary>
        public class TextRec
        {
            /// <summary>
            /// Layer holds the full path of the top-level object's layer and is reused for
            /// everything inside its blocks; Kind records which collection path produced the text.
            /// </summary>
            public string Layer = "";
            public string Kind = "";
            public string Text = "";
            public Box Box;
            public bool Mif;   // 是否经 MIF 解码产出
        }

        /// <summary>一个识别出的数量标签：包围盒、数量、来源文字序号。</summary>
        public struct Label
        {
            /// <summary>
            /// Src is the index into the TextRec list given to CollectQtyLabels, so each label can
            /// be traced back to its text.
            /// </summary>
            public Box Box;
            public int Qty;
            public int Src;
        }
        #endregion

        #region 收集（输入：文档，顶层 RhinoObject；输出：文字+包围盒）
        /// <summary>收集一组顶层对象里的全部文字（块内文字/引线/文本点/块属性 + MIF 解码）。</summary>
        public static List<TextRec> CollectTexts(RhinoDoc doc, IEnumerable<RhinoObject> objs)
        {
            var list = new List<TextRec>();
            // Each top-level object starts from the identity transform; block references go
            // through AddInstance so that nested members end up in world coordinates.
            foreach (RhinoObject obj in objs) {
                if (obj == null || obj.Geometry == null) continue;
                // Members inside blocks inherit this layer name instead of their own.
                string lyr = LayerName(doc, obj.Attributes.LayerIndex);
                var inst = obj as InstanceObject;
                if (inst != null) AddInstance(doc, inst, Transform.Identity, lyr, list, 0);
                else AddGeometry(obj.Geometry, Transform.Identity, lyr, false, list);
            }
            // Decoding runs after collection over every record, so ParseQty sees real characters
            // instead of \M+ escapes. Records with no converted code keep their text, and Mif
            // stays false.
            foreach (TextRec rec in list) {
                string decoded;
                if (DecodeMifCodes(rec.Text, out decoded) > 0) {
                    rec.Text = decoded;
                    rec.Mif = true;
                }
            }
            return list;
        }

        private static string LayerName(RhinoDoc doc, int idx)
        {
            // Returns "?" when no layer has the index or the lookup throws, so a bad layer index
            // never stops collection.
            try {
                Layer layer = doc.Layers.FindIndex(idx);
                return layer != null ? layer.FullPath : "?";
            }
            catch {
                return "?";
            }
        }

        /// <summary>把一段几何按类型加进文字表（尺寸标注跳过）。</summary>
        private static void AddGeometry(GeometryBase g, Transform xf, string lyr, bool nested, List<TextRec> list)
        {
            // Dimension is tested before the AnnotationBase cast because dimensions are
            // annotations too; their text is never collected.
            if (g is Dimension) return;
            var ann = g as AnnotationBase;
            if (ann != null) {
                string text = null;
                // A PlainText failure is treated like empty text, which drops the object.
                try { text = ann.PlainText; } catch { }
                if (string.IsNullOrEmpty(text)) return;
                // Kind separates block members from top-level text and leaders; the box is the
                // annotation's bounding box under the accumulated transform.
                list.Add(new TextRec {
                    Layer = lyr,
                    Text = text,
                    Kind = nested ? "块内文字" : (g is Leader ? "引线" : "文字"),
                    Box = Box.Of(SafeBox(g, xf))
                });
                return;
            }
            var dot = g as TextDot;
            // A text dot has only a point, so its box is that transformed point with zero width
            // and height. It can still pair by direction, because PairCost only requires the part,
            // not the label, to have extent.
            if (dot != null && !string.IsNullOrEmpty(dot.Text)) {
                Point3d p = dot.Point;
                p.Transform(xf);
                list.Add(new TextRec {
                    Layer = lyr,
                    Text = dot.Text,
                    Kind = nested ? "块内文本点" : "文本点",
                    Box = Box.Of(new BoundingBox(p, p))
                });
            }
        }

        private static BoundingBox SafeBox(GeometryBase g, Transform xf)
        {
            try {
                // The identity case takes the accurate box; otherwise the box of the transformed
                // geometry is used. Any exception yields BoundingBox.Empty, which Box.Of turns
                // into an invalid Box.
                return xf.IsIdentity ? g.GetBoundingBox(true) : g.GetBoundingBox(xf);
            }
            catch {
                return BoundingBox.Empty;
            }
        }

        /// <summary>块引用：先收块属性（用户字符串），再递归块定义内的对象（最多 4 层）。</summary>
        private static void AddInstance(RhinoDoc doc, InstanceObject inst, Transform parentXf, string lyr, List<TextRec> list, int depth)
        {
            // Parent times own transform: a member point is mapped by this instance's
            // InstanceXform first, then by the outer transforms.
            Transform xf = parentXf * inst.InstanceXform;
            try {
                // The instance's user strings become one text record with one "key：value" line per
                // non-empty key, so ParseQty treats each attribute as its own line.
                NameValueCollection attrs = inst.Attributes.GetUserStrings();
                if (attrs != null && attrs.Count > 0) {
                    var sb = new StringBuilder();
                    foreach (string key in attrs.AllKeys) {
                        if (string.IsNullOrEmpty(key)) continue;
                        if (sb.Length > 0) sb.Append('\n');
                        sb.Append(key).Append('：').Append(attrs[key] ?? "");
                    }
                    if (sb.Length > 0) {
                        // Uses parentXf rather than xf because the instance geometry already
                        // includes its own InstanceXform.
                        BoundingBox bb = SafeBox(inst.Geometry, parentXf);
                        list.Add(new TextRec { Layer = lyr, Text = sb.ToString(), Kind = "块属性", Box = Box.Of(bb) });
                    }
                }
            }
            catch { }

            // At depth 4 attributes are still collected but members are not; with depth starting
            // at 0, members of at most four nesting levels are read.
            if (depth >= 4) return;

            RhinoObject[] members = null;
            try {
                // Failing to get the definition or its objects ends this branch quietly.
                members = inst.InstanceDefinition != null ? inst.InstanceDefinition.GetObjects() : null;
            }
            catch { }
            if (members == null) return;

            foreach (RhinoObject m in members) {
                if (m == null || m.Geometry == null) continue;
                var sub = m as InstanceObject;
                // Nested references recurse with the composed xf and depth + 1; other members are
                // recorded with the nested kinds.
                if (sub != null) AddInstance(doc, sub, xf, lyr, list, depth + 1);
                else AddGeometry(m.Geometry, xf, lyr, true, list);
            }
        }
        #endregion

        #region MIF 解码
        /// <summary>
        /// 把 AutoCAD MIF 控件字符（\M+NXXXX）里的 Shift-JIS/Big5/KS/Johab/GBK 双字节反解回真实文字，
        /// 得先解码才能认出关键词。只解带 "\M+" 前缀的子串；独立的 \U+XXXX 是 Unicode 控件，保持不动。
        /// </summary>
        public static int DecodeMifCodes(string s, out string outs)
        {
            // Returns the number of converted codes, and outs stays the input unless at least one
            // code converted. A code is a backslash, M or m, '+', one hex digit from 1 to 5 that
            // picks the code page from kMifCp, and four hex digits forming two bytes, high byte
            // first: eight characters in all.
            outs = s;
            if (string.IsNullOrEmpty(s)) return 0;
            if (s.IndexOf("\\M+", StringComparison.OrdinalIgnoreCase) < 0) return 0; // 快路径：无 MIF 还原符
            var sb = new StringBuilder(s.Length);
            int conv = 0;
            int i = 0;
            while (i < s.Length) {
                // \\  → 原样保留并跳过（免得把「\\M+」里第二个 M 当成新的 MIF 起点而二次解码）
                if (s[i] == '\\' && i + 1 < s.Length && s[i + 1] == '\\') { sb.Append("\\\\"); i += 2; continue; }
                // The i + 8 check ensures the whole eight-character escape is present before any
                // index past i is read.
                if (s[i] == '\\' && i + 8 <= s.Length && (s[i + 1] == 'M' || s[i + 1] == 'm') && s[i + 2] == '+') {
                    int cp = HexVal(s[i + 3]);
                    // A page digit outside 1 to 5 leaves vOk false, and so does a non-hex
                    // character (HexVal gives -1); the backslash is then copied as plain text.
                    int code = 0; bool vOk = (cp >= 1 && cp <= 5);
                    for (int k = 0; k < 4 && vOk; k++) {
                        int v = HexVal(s[i + 4 + k]);
                        if (v < 0) { vOk = false; break; }
                        code = code * 16 + v;
                    }
                    if (vOk) {
                        // Example: \M+5ABCD gives cp 5 and code 0xABCD, so the bytes passed on are
                        // 0xAB then 0xCD.
                        byte[] b = { (byte)((code >> 8) & 0xFF), (byte)(code & 0xFF) };
                        char[] c = new char[2];
                        int got = 0;
                        // Flag 8 makes the call fail on invalid byte sequences instead of
                        // substituting a default character.
                        try { got = MultiByteToWideChar(kMifCp[cp], 8 /*MB_ERR_INVALID_CHARS*/, b, 2, c, 2); }
                        catch { } // P/Invoke 不可用也不能杀掉整次收集；走原文回退
                        // The code is accepted only if the two bytes yield exactly one non-null
                        // character. Otherwise the escape is copied one character at a time, and
                        // the remaining seven characters are handled on later passes.
                        if (got == 1 && c[0] != '\0') { sb.Append(c[0]); i += 8; conv++; continue; }
                    }
                }
                sb.Append(s[i]); i++;
            }
            if (conv > 0) outs = sb.ToString();
            return conv;
        }

        /// <summary>
        /// Windows API that converts bytes in a code page to UTF-16 and returns the number of
        /// characters written, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int MultiByteToWideChar(uint codePage, uint flags,
            byte[] mb, int cb, [Out] char[] wide, int cch);
        // 码页：\M+N 的 N=1..5 依次为 932(Shift-JIS)、950(Big5)、949(KS)、1361(Johab)、936(GBK)
        private static readonly uint[] kMifCp = { 0, 932, 950, 949, 1361, 936 };
        #endregion

        #region 字符分类
        private static bool IsAsciiDigit(char c) { return c >= '0' && c <= '9'; }
        /// <summary>
        /// Full-width digits count as digits everywhere, and DigitVal maps both forms to 0 to 9, so
        /// a full-width "12" parses as 12.
        /// </summary>
        private static bool IsWideDigit(char c) { return c >= '\uFF10' && c <= '\uFF19'; }
        private static bool IsDigitAny(char c) { return IsAsciiDigit(c) || IsWideDigit(c); }
        private static int DigitVal(char c) { return IsWideDigit(c) ? c - '\uFF10' : c - '0'; }

        private static bool IsAsciiAlpha(char c) { return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'); }
        /// <summary>
        /// Full-width A to Z and a to z count as letters for keyword boundaries and quantity tails.
        /// </summary>
        private static bool IsWideAlpha(char c) { return (c >= '\uFF21' && c <= '\uFF3A') || (c >= '\uFF41' && c <= '\uFF5A'); }
        private static bool IsAlphaAny(char c) { return IsAsciiAlpha(c) || IsWideAlpha(c); }

        /// <summary>
        /// Covers CJK Extension A, the unified ideographs and the compatibility ideographs; used
        /// for keyword boundaries and as an allowed quantity tail.
        /// </summary>
        private static bool IsCjk(char c)
        {
            return (c >= '\u3400' && c <= '\u4DBF')
                || (c >= '\u4E00' && c <= '\u9FFF')
                || (c >= '\uF900' && c <= '\uFAFF');
        }

        /// <summary>
        /// Includes the ideographic space, the no-break space and the U+2000 to U+200B range, so
        /// full-width and typographic spacing separate tokens like an ordinary space.
        /// </summary>
        private static bool IsSpaceChar(char c)
        {
            return c == ' ' || c == '\t' || c == '\u3000' || c == '\u00A0'
                || (c >= '\u2000' && c <= '\u200B')
                || c == '\u202F' || c == '\u205F' || c == '\uFEFF';
        }

        /// <summary>关键词与数值之间允许出现的分隔符。</summary>
        private static bool IsGapChar(char c)
        {
            // Any space counts as a gap, and so do the ASCII, full-width and math forms of dash,
            // colon and equals, the multiplication sign and 为.
            if (IsSpaceChar(c)) return true;
            switch (c) {
                case '-':
                case ':':
                case '=':
                case '×':
                case '\u2212':
                case '\u2236':
                case '为':
                case '\uFE55':
                case '－':
                case '：':
                case '＝':
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>数值之后允许的结尾：串尾、字母/汉字、括号、分号、句号；空白后紧跟数字则不算。</summary>
        private static bool IsQtyTailOk(string s, int i)
        {
            if (i >= s.Length) return true;
            char c = s[i];
            // Spaces end a number unless a digit follows them, so in "Qty 1 2" the 1 is rejected
            // instead of being read alone.
            if (IsSpaceChar(c)) {
                int j = i;
                while (j < s.Length && IsSpaceChar(s[j])) j++;
                return j >= s.Length || !IsDigitAny(s[j]);
            }
            // A letter or CJK character right after the digits is allowed, so "5pcs" and "5件" give
            // 5. Punctuation such as '.', ',' or '/' is rejected, so "Qty 2.5" and "Qty 3/4" give
            // no hit.
            if (IsAlphaAny(c) || IsCjk(c)) return true;
            switch (c) {
                case '(':
                case ')':
                case ';':
                case '[':
                case ']':
                case '。':
                case '【':
                case '】':
                case '（':
                case '）':
                case '；':
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only A to Z change; full-width and other letters compare as they are.
        /// </summary>
        private static char LowerAscii(char c)
        {
            if (c < 'A' || c > 'Z') return c;
            return (char)(c - 'A' + 'a');
        }

        /// <summary>
        /// Returns -1 for any non-hex character; callers use that to reject an escape.
        /// </summary>
        private static int HexVal(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        /// <summary>
        /// An ASCII letter, digit or underscore before "QTY" blocks the English keyword match.
        /// </summary>
        private static bool IsWordChar(char c) { return IsAsciiAlpha(c) || IsAsciiDigit(c) || c == '_'; }
        #endregion

        #region 数量识别
        /// <summary>在 at 处匹配第 k 个关键词；成功返回关键词长度，否则 0。</summary>
        private static int MatchLabelAt(string s, int at, int k)
        {
            // Chinese keywords compare exactly and fail if a CJK character, letter or digit comes
            // before them, so "总数量" is rejected. The English keyword compares case-insensitively
            // and fails if an ASCII word character comes before it or an ASCII letter follows it,
            // so "qty:" and "QTY5" match but "QTYS" does not.
            string label = kLabels[k];
            int len = label.Length;
            if (at + len > s.Length) return 0;
            if (!kLabelAscii[k]) {
                for (int i = 0; i < len; i++)
                    if (s[at + i] != label[i]) return 0;
                if (at > 0) {
                    char prev = s[at - 1];
                    if (IsCjk(prev) || IsAlphaAny(prev) || IsDigitAny(prev)) return 0;
                }
                return len;
            }
            for (int i = 0; i < len; i++)
                if (LowerAscii(s[at + i]) != LowerAscii(label[i])) return 0;
            if (at > 0 && IsWordChar(s[at - 1])) return 0;
            if (at + len < s.Length && IsAsciiAlpha(s[at + len])) return 0;
            return len;
        }

        private static int FindLabel(string s, int from, out int len)
        {
            // Scans positions left to right and tries the keywords in table order at each one,
            // returning the earliest match. If nothing matches, len is 0 and the result is -1.
            for (int i = from; i < s.Length; i++) {
                for (int k = 0; k < kLabels.Length; k++) {
                    int m = MatchLabelAt(s, i, k);
                    if (m > 0) { len = m; return i; }
                }
            }
            len = 0;
            return -1;
        }

        /// <summary>跳过分隔符与不含数字的短括注（如「数量(PCS)：」里的「(PCS)」）。</summary>
        private static int SkipGap(string s, int i)
        {
            // Skips single gap characters and bracketed notes. A bracket is skipped only if its
            // matching closer appears within the next 16 characters with no digit between. In
            // "数量(PCS)：5" the scan passes "(PCS)" and "：" and stops at 5. In "数量(2)" it stops at
            // "(" and no number is read.
            while (i < s.Length) {
                if (IsGapChar(s[i])) { i++; continue; }
                char close = '\0';
                switch (s[i]) {
                    case '(': close = ')'; break;
                    case '（': close = '）'; break;
                    case '[': close = ']'; break;
                    case '【': close = '】'; break;
                }
                if (close == '\0') break;
                int limit = Math.Min(i + 1 + 16, s.Length);
                int j = i + 1;
                bool hasDigit = false;
                for (; j < limit && s[j] != close; j++)
                    if (IsDigitAny(s[j])) hasDigit = true;
                // An unclosed, distant or digit-holding bracket leaves i on the bracket, so
                // ReadQtyAfterLabel finds no digit there and fails.
                if (j >= limit || s[j] != close || hasDigit) break;
                i = j + 1;
            }
            return i;
        }

        private static bool ReadQtyAfterLabel(string s, int at, out int val, out int end)
        {
            val = 0;
            int i = SkipGap(s, at);
            // end marks where scanning stopped, past the digits if any were read; ParseQty resumes
            // its keyword search from there.
            end = i;
            if (i >= s.Length || !IsDigitAny(s[i])) return false;
            long num = 0;
            int digits = 0;
            // Only the first nine digits accumulate, so num stays well inside a long. From the
            // tenth digit on, num is forced to 1000, above QtyMax, so any number of ten or more
            // digits is rejected.
            for (; i < s.Length && IsDigitAny(s[i]); i++) {
                if (digits < 9) num = num * 10 + DigitVal(s[i]);
                else num = 1000;
                digits++;
            }
            end = i;
            if (digits == 0) return false;
            if (!IsQtyTailOk(s, i)) return false;
            // Example: "QTY: 12件" reads 12 with a CJK tail and succeeds, while "QTY: 0" passes the
            // tail check and fails the range.
            if (num < QtyMin || num > QtyMax) return false;
            val = (int)num;
            return true;
        }

        /// <summary>去掉 MText 格式码与 %% 控制码，保留可读文字（\P、\X 转换行）。</summary>
        public static string StripMTextCodes(string text)
        {
            // Null or empty input gives the empty string.
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            int n = text.Length;
            int i = 0;
            while (i < n) {
                char ch = text[i];
                // %% codes use a third character: u, o and k are dropped, and d, c and p become °,
                // Φ and ±. "%%%" becomes one '%', and any other %% copies one '%' and rescans from
                // the next character.
                if (ch == '%' && i + 2 < n && text[i + 1] == '%') {
                    char fmt = LowerAscii(text[i + 2]);
                    if (fmt == 'u' || fmt == 'o' || fmt == 'k') { i += 3; }
                    else if (fmt == 'd') { sb.Append('°'); i += 3; }
                    else if (fmt == 'c') { sb.Append('Φ'); i += 3; }
                    else if (fmt == 'p') { sb.Append('±'); i += 3; }
                    else if (text[i + 2] == '%') { sb.Append('%'); i += 3; }
                    else { sb.Append(ch); i++; }
                    continue;
                }
                // Unescaped braces only group formatting and are dropped.
                if (ch == '{' || ch == '}') { i++; continue; }
                if (ch != '\\') { sb.Append(ch); i++; continue; }
                // A trailing lone backslash is dropped.
                if (i + 1 >= n) { i++; continue; }

                char e = text[i + 1];
                // \P and \X become newlines, which ParseQty splits into separate lines; the
                // toggles handled just after are removed without output.
                if (e == 'P' || e == 'X') { sb.Append('\n'); i += 2; continue; }
                if (e == '~') { sb.Append(' '); i += 2; continue; }
                if (e == '\\' || e == '{' || e == '}') { sb.Append(e); i += 2; continue; }
                if (e == 'L' || e == 'l' || e == 'O' || e == 'o' || e == 'K' || e == 'k') { i += 2; continue; }

                // \U+ takes four hex digits and \M+ five, keeping only the low 16 bits; the value
                // is appended as one char with no code-page conversion, and zero becomes a space.
                // Example: \M+5ABCD reads 0x5ABCD and appends char 0xABCD. Texts already converted
                // by DecodeMifCodes no longer contain these escapes.
                if ((e == 'U' || e == 'M') && i + 2 < n && text[i + 2] == '+') {
                    int hexLen = e == 'U' ? 4 : 5;
                    if (i + 3 + hexLen <= n) {
                        int cp = 0;
                        int k = 0;
                        for (; k < hexLen; k++) {
                            int v = HexVal(text[i + 3 + k]);
                            if (v < 0) break;
                            cp = cp * 16 + v;
                        }
                        if (k == hexLen) {
                            if (e == 'M') cp &= 0xFFFF;
                            sb.Append(cp == 0 ? ' ' : (char)(ushort)cp);
                            i += 3 + hexLen;
                            continue;
                        }
                    }
                    // An incomplete or non-hex escape drops the backslash, keeps the letter and
                    // resumes after it.
                    sb.Append(e); i += 2;
                    continue;
                }

                // A stacked fraction keeps its parts split by a space, so "\S1/2;" gives "1 2". If
                // no ';' appears within 64 characters, only the backslash is dropped.
                if (e == 'S') {
                    // 堆叠分数 \S上^下; → 「上 下」
                    int limit = Math.Min(i + 2 + 64, n);
                    int j = i + 2;
                    while (j < limit && text[j] != ';') j++;
                    if (j < limit && text[j] == ';') {
                        for (int m = i + 2; m < j; m++) {
                            char c = text[m];
                            sb.Append(c == '^' || c == '/' || c == '#' ? ' ' : c);
                        }
                        i = j + 1;
                    }
                    else { sb.Append(e); i += 2; }
                }
                else if (IsAsciiAlpha(e)) {
                    // 其余带参数的格式码（\f…; \H…; \C…; 等）整段丢弃
                    int limit = Math.Min(i + 2 + 64, n);
                    // Other lettered codes are dropped through the next ';' within 64 characters,
                    // so "\H2.5x;" leaves nothing; without a ';' in range only the backslash goes.
                    int j = i + 2;
                    while (j < limit && text[j] != ';') j++;
                    if (j < limit && text[j] == ';') i = j + 1;
                    else { sb.Append(e); i += 2; }
                }
                else { sb.Append(e); i += 2; }
            }
            return sb.ToString();
        }

        private static bool IsUnit(char c) { return Array.IndexOf(kUnits, c) >= 0; }

        /// <summary>数字前一个字符不能是编号/尺寸的一部分（数字、字母、连字符、斜杠、小数点等）。</summary>
        private static bool UnitPrevOk(char p)
        {
            // Rejecting these preceding characters stops parts of codes, sizes and lists from
            // counting: "A-3件" and "2*5件" give no hit.
            if (IsDigitAny(p) || IsAlphaAny(p)) return false;
            switch (p) {
                case '#':
                case '*':
                case ',':
                case '-':
                case '.':
                case '/':
                case '_':
                case '~':
                case '、':
                case '，':
                case '－':
                case '．':
                case '／':
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>按「数字(≤3 位)+单位词」回退扫描一行。</summary>
        private static void ScanUnitQty(string line, ref int hits, ref int firstVal)
        {
            // Each maximal digit run is examined once, because i jumps to the run's last digit, so
            // "120件" reads as 120 and never as 20 or 0. A run counts if the character before it
            // passes UnitPrevOk, it has at most three digits, a unit word follows after optional
            // spaces, and its value is 1 to 999. hits accumulates across all lines, and firstVal
            // keeps the first accepted value.
            for (int i = 0; i < line.Length; i++) {
                if (!IsDigitAny(line[i])) continue;
                bool prevOk = i == 0 || UnitPrevOk(line[i - 1]);
                int j = i;
                long num = 0;
                int digits = 0;
                for (; j < line.Length && IsDigitAny(line[j]); j++) {
                    if (digits < 9) num = num * 10 + DigitVal(line[j]);
                    digits++;
                }
                int u = j;
                while (u < line.Length && IsSpaceChar(line[u])) u++;
                if (prevOk && digits <= 3 && u < line.Length && IsUnit(line[u]) && num >= QtyMin && num <= QtyMax) {
                    if (hits == 0) firstVal = (int)num;
                    hits++;
                }
                i = j - 1;
            }
        }

        public static bool ParseQty(string text, out int qty, out int hitCount)
        {
            bool byUnit;
            // Overload that discards byUnit.
            return ParseQty(text, out qty, out hitCount, out byUnit);
        }

        /// <summary>
        /// 识别一段文字里的数量：先找关键词，找不到再按单位词回退。
        /// 恰好命中一处才算成功；多处命中视为歧义（hitCount &gt; 1）。
        /// </summary>
        public static bool ParseQty(string text, out int qty, out int hitCount, out bool byUnit)
        {
            qty = 0;
            hitCount = 0;
            byUnit = false;
            if (string.IsNullOrEmpty(text)) return false;
            // MText codes are stripped first so \P breaks become real line breaks. Each line is
            // searched on its own, so a keyword never pairs with a number on a later line.
            string[] lines = StripMTextCodes(text).Split(new[] { '\r', '\n' });
            int hits = 0;
            int first = 0;
            foreach (string line in lines) {
                int pos = 0;
                // After a successful read the search resumes past the digits, otherwise just past
                // the keyword. So "数量：5 数量：6" counts two hits, and "QTY QTY 3" counts one.
                while (pos < line.Length) {
                    int len;
                    int at = FindLabel(line, pos, out len);
                    if (at < 0) break;
                    int val, end;
                    if (ReadQtyAfterLabel(line, at + len, out val, out end)) {
                        if (hits == 0) first = val;
                        hits++;
                        pos = end > at + len ? end : at + len;
                    }
                    else {
                        pos = at + len;
                    }
                }
            }
            // Unit words are tried only when no keyword produced a value, so "数量：5 共3件" gives 5
            // with byUnit false.
            if (hits == 0) {
                foreach (string line in lines) ScanUnitQty(line, ref hits, ref first);
                byUnit = hits > 0;
            }
            hitCount = hits;
            // Only exactly one hit succeeds; with none or several, qty stays 0, and hitCount tells
            // the two cases apart. "5件 8件" gives hitCount 2 and no quantity.
            if (hits != 1) return false;
            qty = first;
            return true;
        }

        /// <summary>从文字表里挑出数量标签；ambiguous 返回多处命中而被放弃的文字条数。</summary>
        public static List<Label> CollectQtyLabels(List<TextRec> texts, out int ambiguous)
        {
            ambiguous = 0;
            var labels = new List<Label>();
            // A label keeps its text's box even when that box is invalid, and fails later in
            // PairCost. A text with no hit is neither a label nor counted as ambiguous.
            for (int i = 0; i < texts.Count; i++) {
                int qty, hits;
                if (ParseQty(texts[i].Text, out qty, out hits))
                    labels.Add(new Label { Box = texts[i].Box, Qty = qty, Src = i });
                else if (hits > 1)
                    ambiguous++;
            }
            return labels;
        }
        #endregion

        #region 包围盒工具
        private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        private static bool BoxSane(Box b)
        {
            // Rejects invalid, non-finite, inverted or oversized boxes; the negated >= tests also
            // catch NaN. Zero width or height passes, so point-sized text dots stay usable.
            if (!b.Valid) return false;
            if (!Finite(b.MinX) || !Finite(b.MinY) || !Finite(b.MaxX) || !Finite(b.MaxY)) return false;
            double w = b.W, h = b.H;
            if (!(w >= 0) || !(h >= 0)) return false;
            if (w > kMaxSpan || h > kMaxSpan) return false;
            return true;
        }

        /// <summary>
        /// 零件-标签配对代价（越小越好，上限 kMaxCost）：
        /// 标签与零件重叠（零件不过大）时按未覆盖比例计；否则按标签在零件下方/右方/上方的间距计。
        /// </summary>
        private static bool PairCost(Box part, Box lab, out double cost)
        {
            cost = 0;
            if (!BoxSane(part) || !BoxSane(lab)) return false;
            double pw = part.W, ph = part.H;
            // The part needs positive width or height; a part that is a single point never pairs.
            if (!(pw > 0) && !(ph > 0)) return false;

            // The gap allowance scales with the part's larger side and the label height. Example:
            // a 100 by 40 part with a 5-high label gives maxGap = max(60, 2.5) = 60.
            double maxGap = Math.Max(0.6 * Math.Max(pw, ph), 0.5 * lab.H);
            if (maxGap > kMaxGapAbs) maxGap = kMaxGapAbs;
            if (!(maxGap > 1e-9) || !Finite(maxGap)) return false;

            double ox = Math.Min(part.MaxX, lab.MaxX) - Math.Max(part.MinX, lab.MinX);
            double oy = Math.Min(part.MaxY, lab.MaxY) - Math.Max(part.MinY, lab.MinY);
            if (ox > 1e-9 && oy > 1e-9) {
                double labArea = lab.W * lab.H;
                // Overlap decides only while the part's area is at most 400 times the label's, and
                // the cost is the share of the label lying outside the part. Example: a 10 by 4
                // label with 10 by 3 inside costs 1 - 30/40 = 0.25. A part that is too big, or a
                // cost above kMaxCost, falls through to the directional tests.
                if (!(pw * ph > kBigPartArea * labArea)) {
                    double c = 1 - ox * oy / labArea;
                    if (c < 0) c = 0;
                    if (c > 1) c = 1;
                    if (Finite(c) && c <= kMaxCost) { cost = c; return true; }
                }
            }

            double pcx = (part.MinX + part.MaxX) * 0.5;
            double pcy = (part.MinY + part.MaxY) * 0.5;
            double lcx = (lab.MinX + lab.MaxX) * 0.5;
            double lcy = (lab.MinY + lab.MaxY) * 0.5;
            // Each flag holds when either box's centre lies inside the other's range on that axis.
            // alignX gates the below and above tests and alignY gates the right test, so a
            // diagonal label, or one to the left, never pairs by direction.
            bool alignX = (lcx >= part.MinX - 1e-9 && lcx <= part.MaxX + 1e-9) || (pcx >= lab.MinX - 1e-9 && pcx <= lab.MaxX + 1e-9);
            bool alignY = (lcy >= part.MinY - 1e-9 && lcy <= part.MaxY + 1e-9) || (pcy >= lab.MinY - 1e-9 && pcy <= lab.MaxY + 1e-9);

            bool found = false;
            double best = 0;
            Action<double> consider = c => {
                if (c <= kMaxCost && (!found || c < best)) { best = c; found = true; }
            };
            // Maps a gap to a fraction of maxGap, treating a slight overlap as zero.
            Func<double, double> norm = raw => (raw > 0 ? raw : 0) / maxGap;

            // Each direction needs the label wholly on that side, and the cheapest qualifying one
            // wins. With maxGap 60, a label 6 below costs 0.1, one 6 to the right costs 0.4, and
            // one 6 above costs 0.65.
            if (alignX && lab.MaxY <= part.MinY + 1e-9) {
                double gap = part.MinY - lab.MaxY;
                if (gap <= maxGap) consider(kDirDown + norm(gap));
            }
            if (alignY && lab.MinX >= part.MaxX - 1e-9) {
                double gap = lab.MinX - part.MaxX;
                if (gap <= maxGap) consider(kDirRight + norm(gap));
            }
            if (alignX && lab.MinY >= part.MaxY - 1e-9) {
                double gap = lab.MinY - part.MaxY;
                if (gap <= maxGap) consider(kDirUp + norm(gap));
            }

            // If no direction is in range, or the result is not finite, the pair is not a
            // candidate.
            if (!found || !Finite(best)) return false;
            cost = best;
            return true;
        }

        /// <summary>
        /// Non-finite values sort last instead of breaking the comparison.
        /// </summary>
        private static double SortKey(double v) { return Finite(v) ? v : 1e300; }
        #endregion

        #region 几何耦合
        public static int AttachQty(List<Box> partBoxes, List<Label> labels, out int[] qtyOut, Func<int, int, bool> inside = null)
        {
            int[] labelOfPart;
            // Overload that discards labelOfPart.
            return AttachQty(partBoxes, labels, out qtyOut, out labelOfPart, inside);
        }

        /// <summary>
        /// 按代价贪心一对一配对零件与标签（inside 判定为落入的直接代价 0）。
        /// 返回未被任何零件使用的标签数。
        /// </summary>
        public static int AttachQty(List<Box> partBoxes, List<Label> labels, out int[] qtyOut, out int[] labelOfPart, Func<int, int, bool> inside = null)
        {
            // Parts left without a label keep quantity 0 and label index -1. With no parts or no
            // labels, every label is reported unused.
            qtyOut = new int[partBoxes.Count];
            labelOfPart = Enumerable.Repeat(-1, partBoxes.Count).ToArray();
            if (partBoxes.Count == 0 || labels.Count == 0) return labels.Count;

            var pairs = new List<(double Cost, double Dist2, int Part, int Lab)>();
            for (int p = 0; p < partBoxes.Count; p++) {
                for (int l = 0; l < labels.Count; l++) {
                    double cost;
                    bool isInside = false;
                    // The callback gets part and label indices. True sets the cost to 0 even when
                    // PairCost would reject the pair, and an exception counts as false.
                    if (inside != null) {
                        try { isInside = inside(p, l); } catch { }
                    }
                    if (isInside) cost = 0;
                    else if (!PairCost(partBoxes[p], labels[l].Box, out cost)) continue;

                    Box pb = partBoxes[p];
                    Box lb = labels[l].Box;
                    // The squared centre distance breaks cost ties in favour of the closer label.
                    double dx = (pb.MinX + pb.MaxX) * 0.5 - (lb.MinX + lb.MaxX) * 0.5;
                    double dy = (pb.MinY + pb.MaxY) * 0.5 - (lb.MinY + lb.MaxY) * 0.5;
                    pairs.Add((cost, dx * dx + dy * dy, p, l));
                }
            }

            // Sorting by cost, then distance, then part index and label index makes the result
            // order-stable and deterministic.
            pairs.Sort((x, y) => {
                int r = SortKey(x.Cost).CompareTo(SortKey(y.Cost));
                if (r != 0) return r;
                r = SortKey(x.Dist2).CompareTo(SortKey(y.Dist2));
                if (r != 0) return r;
                r = x.Part.CompareTo(y.Part);
                if (r != 0) return r;
                return x.Lab.CompareTo(y.Lab);
            });

            bool[] partUsed = new bool[partBoxes.Count];
            bool[] labUsed = new bool[labels.Count];
            // The cheapest remaining pair with both sides free is fixed, so each part gets at most
            // one label and each label serves at most one part. Example: part A costs 0.1 with L;
            // part B costs 0.2 with L and 0.5 with M. A takes L, and B takes M.
            foreach (var pr in pairs) {
                if (partUsed[pr.Part] || labUsed[pr.Lab]) continue;
                partUsed[pr.Part] = true;
                labUsed[pr.Lab] = true;
                qtyOut[pr.Part] = labels[pr.Lab].Qty;
                labelOfPart[pr.Part] = pr.Lab;
            }

            // Counts labels no part took, including those with no acceptable pair at all.
            int unused = 0;
            for (int l = 0; l < labels.Count; l++)
                if (!labUsed[l]) unused++;
            return unused;
        }
        #endregion
    }
}
