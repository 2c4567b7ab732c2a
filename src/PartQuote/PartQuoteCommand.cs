/*
 * Prices cut sheet-metal parts from selected curves and writes a grouped price label beside each
 * part, or turns selected price labels into a table. Run checks the engine's VIP state and
 * collects curves and label texts in one selection. It then shows the dialog, seeded with saved
 * settings and per-layer roles, saves the dialog values and branches to Quote or MakeTable on the
 * dialog result. Quote maps each curve's layer to a role, and SplitParts nests closed cut loops
 * into parts with holes, cuts and marks; old labels are then replaced inside one undo record.
 * MakeTable orders label groups into rows, parses them, draws the table and copies a tab-separated
 * grid to the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Eto.Forms;

namespace Acute.Cmd.PartQuote {
	// 零件报价：
	//   1. 选零件线，按图层定角色：切割 / 划线 / 不算
	//   2. 切成一个一个零件，面积用鞋带公式，周长 = 切割线总长
	//   3. 每个零件旁边标一组报价文字
	//
	//   选区里直接有上一轮写的「报价标注」（AcuteQuote 那组字），或新标注的位置压在旧的报价标注上，就把旧标注换掉。
	//   也可以选中一组「报价标注」文字，出个报价表放在图纸上。
	public static class PartQuoteCommand {
		// —— 报价设置存盘 ——
		private static string SettingsFile { get { return Acute.Cmd._AcuteIni.AcuteIni.PathOf("quote.ini"); } }

		/// <summary>
		/// Reads quote.ini into a key-value map. A missing file or any read error gives an empty or
		/// partial map, so every caller falls back to its default.
		/// </summary>
		private static Dictionary<string, string> LoadSettings() {
			var d = new Dictionary<string, string>();
			try {
				if (File.Exists(SettingsFile))
					foreach (var ln in File.ReadAllLines(SettingsFile, Encoding.UTF8)) {
						string l = ln.TrimEnd();
						// Section headers and ';' comment lines are skipped. Only trailing
						// whitespace is trimmed, so keys keep any leading spaces.
						if (l.Length == 0 || l[0] == '[' || l[0] == ';') continue;
						// Splitting on the last '=' lets a key contain '=' (role_ keys carry layer
						// names), while a value never can. A later duplicate key overwrites an
						// earlier one.
						int i = l.LastIndexOf('=');
						if (i > 0) d[l.Substring(0, i)] = l.Substring(i + 1);
					}
			} catch { }
			return d;
		}

		/// <summary>
		/// Rewrites the whole file under a single [Quote] header with keys in ordinal order, as
		/// UTF-8 without BOM, so the output is stable from run to run.
		/// </summary>
		private static void SaveSettings(Dictionary<string, string> d) {
			// 存盘失败不影响出单，但要让人知道没存上
			try {
				var lines = new List<string>();
				lines.Add("[Quote]");
				lines.AddRange(d.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value));
				File.WriteAllLines(SettingsFile, lines, new UTF8Encoding(false));
			} catch (Exception ex) { RhinoApp.WriteLine("报价：设置没存上（" + ex.Message + "）。"); }
		}

		// 「系统设置」里按图层收下的排料角色（layer_roles.ini，名=0/1/2）：报价选线时没存过角色的图层按这个预选
		private static Dictionary<string, int> NestRoles() {
			// Layer names match case-insensitively here, unlike quote.ini keys. Only values 0 to 2
			// are kept; any other line is ignored.
			var m = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			try {
				string fn = Acute.Cmd._AcuteIni.AcuteIni.PathOf("layer_roles.ini");
				if (!File.Exists(fn)) return m;
				foreach (var ln in File.ReadAllLines(fn)) {
					string l = ln.Trim();
					if (l.Length == 0 || l[0] == '[' || l[0] == ';') continue;
					int i = l.LastIndexOf('=');
					int v;
					if (i > 0 && int.TryParse(l.Substring(i + 1).Trim(), out v) && v >= 0 && v <= 2)
						m[l.Substring(0, i)] = v;
				}
			} catch { }
			return m;
		}

		/// <summary>
		/// Gives the stored value only when it is present, parses through PartQuoteDialog.TryNum
		/// and is not negative. Otherwise it gives def, so a negative entry counts as missing.
		/// </summary>
		private static double Num(Dictionary<string, string> v, string k, double def) {
			string s;
			double d;
			return v.TryGetValue(k, out s) && PartQuoteDialog.TryNum(s, out d) && d >= 0 ? d : def;
		}

		private static int Int(Dictionary<string, string> v, string k, int def, int lo, int hi) {
			// Rounds half up, then clamps to [lo, hi]. For example, a stored dec of 5.6 gives 6,
			// which is clamped to 4.
			int r = (int)Math.Floor(Num(v, k, def) + 0.5);
			return r < lo ? lo : r > hi ? hi : r;
		}

		/// <summary>
		/// Every rate has a fixed per-key default, so pricing still works when quote.ini is absent.
		/// </summary>
		private static PartQuoteCore.Rates RatesOf(Dictionary<string, string> v) {   // 对话框的数 → Rates
			return new PartQuoteCore.Rates {
				MatMode = Int(v, "matMode", 0, 0, 2), AreaMode = Int(v, "areaMode", 0, 0, 1),
				Thick = Num(v, "thick", 3), Density = Num(v, "density", 7.85),
				TonPrice = Num(v, "tonPrice", 3500), M2Price = Num(v, "m2Price", 100),
				CutPrice = Num(v, "cutPrice", 2), PiercePrice = Num(v, "piercePrice", 0.2),
				MarkPrice = Num(v, "markPrice", 0.5), MinPrice = Num(v, "minPrice", 0),
				Dec = Int(v, "dec", 2, 0, 4)
			};
		}

		// 报价是 VIP 功能，校验走引擎 DLL
		private static bool VipOk() {
			string err;
			// The engine DLL is loaded first so that the native state call below can resolve.
			if (!Acute.Cmd.SplitObject.SplitObjNative.EnsureLoaded(out err)) { Dialogs.ShowMessage(err, "报价"); return false; }   // DLL 连不上就别往下走
			int st;
			try { st = Acute.Cmd.SplitObject.SplitObjNative.AcuteAuthVipState(); }
			catch (System.EntryPointNotFoundException) {
				// 旧引擎 DLL 压在新壳上 —— 入口缺失，按失败处理
				Dialogs.ShowMessage("AcuteRHEngine.dll 版本太旧，没有 VIP 校验入口。请装最新的增量包(Acute.rhp 和 bin\\AcuteRHEngine.dll 要一起换)。", "报价");
				return false;
			}
			catch (Exception ex) { Dialogs.ShowMessage("VIP 校验异常：" + ex.Message, "报价"); return false; }
			// Only state 1 passes. States 2 and 0 get their own messages, and any other value gets
			// the generic one. The message goes to the command line with line breaks flattened and
			// is also shown in a box.
			if (st == 1) return true;
			string msg = st == 2 ? "【报价】是 VIP 功能，你的 Rhino VIP 已经到期。\n续期后在「授权管理」里重新校验即可使用。"
				: st == 0 ? "【报价】是 VIP 功能，当前授权没有开通 Rhino VIP。\n请联系供应商开通，开通后在「授权管理」里重新校验即可使用。"
				: "【报价】是 VIP 功能，但读不到有效的授权票据。\n请先在「授权管理」里完成激活/校验。";
			RhinoApp.WriteLine("报价：" + msg.Replace("\n", " "));
			Dialogs.ShowMessage(msg, "报价 · VIP 功能");
			return false;
		}

		// 同一份报价 = 同一组标注。先认报价组（AcuteQuote 那组字），没有就按组号，再没有就按文字自己的 id 归组。
		// 别的标注（尺寸 / 标题栏文字）不碰。
		private class QuoteGroup {
			public string Key;             // 分组键："q:‹报价批次›" / "g:‹组号›" / "o:‹文字 id›"
			/// <summary>
			/// True only for "q:" keys, i.e. texts carrying the AcuteQuote user string. Quote
			/// deletes only groups where this is true.
			/// </summary>
			public bool Tagged;
			public double TextH;           // 标注字高（最大那个）
			public List<RhinoObject> Objs = new List<RhinoObject>();
			/// <summary>
			/// Starts empty and grows by one union per text added to the group.
			/// </summary>
			public BoundingBox Box = BoundingBox.Empty;
			/// <summary>
			/// Every text line of the group in selection order; this is what PartQuoteCore.Parse
			/// reads.
			/// </summary>
			public List<string> Lines = new List<string>();
		}
		/// <summary>
		/// Priority is quote key, then group, then the object id. Only the first entry of the group
		/// list is used, so a text in several groups keys by that one.
		/// </summary>
		private static string GroupKey(RhinoObject o) {
			string t = o.Attributes.GetUserString("AcuteQuote");
			if (!string.IsNullOrEmpty(t)) return "q:" + t;
			int[] gs = o.Attributes.GetGroupList();
			return gs != null && gs.Length > 0 ? "g:" + gs[0] : "o:" + o.Id;
		}
		/// <summary>
		/// Non-text objects are skipped. The list alongside the dictionary keeps groups in
		/// first-seen order.
		/// </summary>
		private static List<QuoteGroup> GroupTexts(IEnumerable<RhinoObject> objs) {
			var d = new Dictionary<string, QuoteGroup>();
			var l = new List<QuoteGroup>();
			foreach (var o in objs) {
				var t = o.Geometry as TextEntity; if (t == null) continue;
				string key = GroupKey(o);
				QuoteGroup g;
				if (!d.TryGetValue(key, out g)) { g = new QuoteGroup { Key = key, Tagged = key.StartsWith("q:") }; d[key] = g; l.Add(g); }
				g.Objs.Add(o);
				g.Box.Union(o.Geometry.GetBoundingBox(true));
				// TextHeight times DimensionScale gives the height in model units; a non-positive
				// scale counts as 1.
				double s = t.DimensionScale > 0 ? t.DimensionScale : 1;
				g.TextH = Math.Max(g.TextH, t.TextHeight * s);
				// CRLF and a lone CR both become LF before the split, so each visible line is one
				// entry. Empty text yields a single empty line.
				g.Lines.AddRange((t.PlainText ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'));
			}
			return l;
		}

		// —— 曲线细分（切割层可能有弧线，取样做面积 / 包含判断）——
		private static List<Point2d> Sample(Curve c) {
			// The chord tolerance is one thousandth of the box diagonal; for example, a 200
			// diagonal gives 0.2. A degenerate curve uses 0.01.
			double d = c.GetBoundingBox(true).Diagonal.Length;
			double tol = d > 0 ? d / 1000.0 : 0.01;
			var pts = new List<Point2d>();
			try {
				var poly = c.ToPolyline(tol, 0.05, 0, 0);
				Polyline pl;
				if (poly != null && poly.TryGetPolyline(out pl))
					foreach (var p in pl) pts.Add(new Point2d(p.X, p.Y));
			} catch { }
			// With fewer than 3 polyline points, the curve falls back to 256 equal-length
			// segments, ends included.
			if (pts.Count < 3) {
				pts.Clear();
				double[] ts = c.DivideByCount(256, true);
				if (ts != null) foreach (var t in ts) { var p = c.PointAt(t); pts.Add(new Point2d(p.X, p.Y)); }
			}
			// Drops the repeated closing point so the polygon is not closed twice.
			if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-9) pts.RemoveAt(pts.Count - 1);
			return pts;
		}

		/// <summary>
		/// One joined curve of one role. Poly, Area and Box are filled only for paths judged
		/// closed.
		/// </summary>
		private class PathInfo {
			public Curve C;
			public PartQuoteCore.Role Role;
			public bool Closed;
			public double Len;
			public double Area;
			public List<Point2d> Poly;
			public BoundingBox Box;
		}

		// —— 把选中的线分成零件 ——：按角色分别连接，成了闭环就能算面积
		private static List<PartQuoteCore.Part> SplitParts(List<Tuple<Curve, PartQuoteCore.Role>> curves, double tol, bool minRect, out int orphanCut, out int orphanMark) {
			// Orphans count non-loop paths that fall inside no part; the caller reports them as
			// unpriced.
			orphanCut = orphanMark = 0;
			var paths = new List<PathInfo>();
			var cutsLabels = new[] { PartQuoteCore.Role.Cut, PartQuoteCore.Role.Mark };
			// Cut and mark curves are joined separately, so a mark can never close a cut loop.
			foreach (var role in cutsLabels) {
				var one = curves.Where(t => t.Item2 == role).Select(t => t.Item1).ToList();
				if (one.Count == 0) continue;
				Curve[] joined = null;
				try { joined = Curve.JoinCurves(one, tol); } catch { }
				// If joining throws or returns nothing, the original curves are used unjoined.
				if (joined == null || joined.Length == 0) joined = one.ToArray();
				foreach (var pc in joined) {
					var p = new PathInfo { C = pc, Role = role, Len = pc.GetLength() };
					// Ends within tol also count as closed, but only if the length exceeds 2·tol,
					// so a tiny stub whose ends touch stays open.
					p.Closed = pc.IsClosed || (pc.PointAtStart.DistanceTo(pc.PointAtEnd) <= tol && p.Len > 2 * tol);
					if (p.Closed) {
						p.Poly = Sample(pc);
						// Shoelace area of the samples is used first; a closed planar curve then
						// gets its exact area instead.
						p.Area = p.Poly.Count >= 3 ? PartQuoteCore.PolyArea(p.Poly) : 0;
						if (pc.IsClosed && pc.IsPlanar()) {
							try { var mp = AreaMassProperties.Compute(pc); if (mp != null && mp.Area > 0) p.Area = mp.Area; } catch { }
						}
						// A loop whose area is at most tol² is demoted to open. With tol 0.1,
						// anything up to 0.01 is then priced later as an open path.
						if (p.Area <= tol * tol) p.Closed = false;
						p.Box = pc.GetBoundingBox(true);
					}
					paths.Add(p);
				}
			}

			// 嵌套：闭环按包围盒包住它、且面积最小的那个算父级
			var loops = paths.Where(p => p.Role == PartQuoteCore.Role.Cut && p.Closed).ToList();
			// Each loop's parent is the smallest loop of larger area whose box contains its box
			// (with tol slack) and whose polygon contains at least 2 of 3 probe points.
			int n = loops.Count;
			var parent = new int[n];
			for (int i = 0; i < n; i++) {
				parent[i] = -1;
				var poly = loops[i].Poly;
				// Probes sit at the start and at one and two thirds of the samples. Needing two of
				// three tolerates one probe lying on a shared edge.
				var probes = new[] { poly[0], poly[poly.Count / 3], poly[2 * poly.Count / 3] };
				double best = double.MaxValue;
				for (int j = 0; j < n; j++) {
					// Candidates no smaller than the best so far are skipped, so the parent ends
					// up as the smallest container.
					if (j == i || loops[j].Area <= loops[i].Area || loops[j].Area >= best) continue;
					var outer = loops[j].Box; var inner = loops[i].Box;
					if (inner.Min.X < outer.Min.X - tol || inner.Max.X > outer.Max.X + tol || inner.Min.Y < outer.Min.Y - tol || inner.Max.Y > outer.Max.Y + tol) continue;
					if (probes.Count(q => PartQuoteCore.PointInPolygon(q.X, q.Y, loops[j].Poly)) >= 2) { parent[i] = j; best = loops[j].Area; }
				}
			}
			var depth = new int[n];
			// Depth is the length of the parent chain, capped at n steps. Plate = 0, its hole = 1,
			// an island inside the hole = 2, which becomes a part again.
			for (int i = 0; i < n; i++) { int d = 0, p = parent[i]; while (p >= 0 && d <= n) { d++; p = parent[p]; } depth[i] = d; }

			// 零件 = 偶数层闭环，奇数层里直接套在它下面的孔轮廓。多个孤立闭环就产出多个零件（批量）
			var partOf = Enumerable.Repeat(-1, n).ToArray();
			var parts = new List<PartQuoteCore.Part>();
			for (int i = 0; i < n; i++) {
				if (depth[i] % 2 != 0) continue;
				var L = loops[i];
				var x = new PartQuoteCore.Part {
					MinX = L.Box.Min.X, MinY = L.Box.Min.Y, MaxX = L.Box.Max.X, MaxY = L.Box.Max.Y,
					W = L.Box.Max.X - L.Box.Min.X, H = L.Box.Max.Y - L.Box.Min.Y, Z = L.Box.Min.Z,
					Area = L.Area, CutLen = L.Len, Pierces = 1
				};
				if (minRect) {              // 外轮廓的最小外接矩形
					double rl, rw;
					// The rectangle comes from the convex hull of the samples; W takes the longer
					// side and H the shorter.
					if (PartQuoteCore.MinAreaRect(PartQuoteCore.ConvexHull(L.Poly), out rl, out rw) && rl > 0 && rw > 0) {   // 没算出来就留着轴对齐包围盒
						x.W = Math.Max(rl, rw); x.H = Math.Min(rl, rw);
					}
				}
				partOf[i] = parts.Count;
				parts.Add(x);
			}
			// Odd-depth loops are holes. Each one subtracts its area from its parent's part and
			// adds its length, one pierce and one hole. Its parent has even depth, so that part
			// already exists.
			for (int i = 0; i < n; i++) {               // 孔
				if (depth[i] % 2 != 1) continue;
				int p = parent[i];
				if (p < 0) continue;
				partOf[i] = partOf[p];
				var part = parts[partOf[i]];
				part.Area -= loops[i].Area; part.CutLen += loops[i].Len; part.Pierces++; part.Holes++;
			}

			// 其余的线：落进零件里的钉上去，落在零件外面的别算钱
			foreach (var p in paths) {
				if (p.Role == PartQuoteCore.Role.Cut && p.Closed) continue;
				Point3d mid; try { mid = p.C.PointAtNormalizedLength(0.5); } catch { mid = p.C.PointAtStart; }
				int hostLoop = -1;
				for (int i = 0; i < n; i++) {
					// Loops no smaller than the current host are skipped, so the smallest
					// enclosing loop wins.
					if (hostLoop >= 0 && loops[i].Area >= loops[hostLoop].Area) continue;
					if (mid.X < loops[i].Box.Min.X || mid.X > loops[i].Box.Max.X || mid.Y < loops[i].Box.Min.Y || mid.Y > loops[i].Box.Max.Y) continue;
					if (PartQuoteCore.PointInPolygon(mid.X, mid.Y, loops[i].Poly)) hostLoop = i;
				}
				// A path inside a hole maps to the part that owns that hole, because holes inherit
				// their parent's part index.
				int host = hostLoop >= 0 ? partOf[hostLoop] : -1;
				if (host < 0) { if (p.Role == PartQuoteCore.Role.Cut) orphanCut++; else orphanMark++; continue; }
				if (p.Role == PartQuoteCore.Role.Cut) { parts[host].CutLen += p.Len; parts[host].Pierces++; }
				else { parts[host].MarkLen += p.Len; parts[host].MarkPaths++; }
			}
			// Subtracting holes from sampled areas can go below zero, so the area is floored at 0.
			foreach (var x in parts) if (x.Area < 0) x.Area = 0;
			// Parts are ordered left to right by MinX rounded to 6 decimals, so near-equal X
			// values tie and fall back to MinY.
			return parts.OrderBy(q => Math.Round(q.MinX, 6)).ThenBy(q => q.MinY).ToList();
		}

		// —— 标注文字的图层 ——
		private static int LayerIndex(RhinoDoc doc, string name, Color color) {
			// Looks the layer up by full path and adds a top-level layer with the given colour
			// only when it is missing, so later runs reuse it.
			int i = doc.Layers.FindByFullPath(name, -1);
			return i >= 0 ? i : doc.Layers.Add(new Layer { Name = name, Color = color });
		}
		// 字体：认不出（或没选）就用默认字体
		// 整段包着 catch：FromQuartetProperties 在非预期的输入上会抛出来
		private static Rhino.DocObjects.Font FontOf(string name) {
			// Null means the text keeps the current dimension style's font.
			if (string.IsNullOrWhiteSpace(name)) return null;
			try { return Rhino.DocObjects.Font.FromQuartetProperties(name, false, false); } catch { return null; }
		}
		private static Guid AddText(RhinoDoc doc, string s, Point3d at, double h, TextJustification just, Rhino.DocObjects.Font font, ObjectAttributes attr) {
			// 字正着画：平面取世界 XY 方向
			var plane = new Plane(at, Vector3d.XAxis, Vector3d.YAxis);
			// Built from the current dimension style, then overridden: scale 1 makes TextHeight
			// the height in model units.
			var te = TextEntity.Create(s, plane, doc.DimStyles.Current, false, 0, 0);   // 单行，不换行
			if (te == null) return Guid.Empty;
			if (font != null) { try { te.Font = font; } catch { } }
			te.DimensionScale = 1;
			te.TextHeight = h;
			te.Justification = just;
			te.Plane = plane;
			// Gives Guid.Empty when creation fails; callers drop those ids.
			return doc.Objects.AddText(te, attr);
		}

		public static void Run() {
			var doc = RhinoDoc.ActiveDoc;
			if (doc == null) { RhinoApp.WriteLine("未找到当前 Rhino 文档。"); return; }
			// The VIP gate runs before any selection prompt.
			if (!VipOk()) return;

			// 一次性选完：线和已经产生的「报价标注」文字
			var go = new GetObject();
			go.SetCommandPrompt("选择要报价的零件线（报价表：选已经标好的报价文字），回车确认");
			// Blocks are selectable only so they can be counted and reported as unpriced.
			go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve | Rhino.DocObjects.ObjectType.Annotation | Rhino.DocObjects.ObjectType.InstanceReference;
			go.GroupSelect = true; go.SubObjectSelect = false;   // 线通常成组
			go.EnablePreSelect(true, true);
			// At least one object, no upper limit.
			go.GetMultiple(1, 0);
			if (go.CommandResult() != Result.Success || go.ObjectCount == 0) { RhinoApp.WriteLine("报价：没有选择对象。"); return; }

			var crvObjs = new List<RhinoObject>();
			var allTexts = new List<RhinoObject>();
			int blocks = 0;
			var box = BoundingBox.Empty;
			for (int i = 0; i < go.ObjectCount; i++) {
				var o = go.Object(i).Object();
				if (o == null) continue;
				// The box spans everything selected; MakeTable uses it for the default table
				// position.
				box.Union(o.Geometry.GetBoundingBox(true));
				if (o.Geometry is Curve) crvObjs.Add(o);
				else if (o.Geometry is TextEntity) allTexts.Add(o);
				else if (o.ObjectType == Rhino.DocObjects.ObjectType.InstanceReference) blocks++;
			}
			// 已经出过的报价也能一起选（出报价表用）：只收真有报价字段的
			var quoteSel = GroupTexts(allTexts).Where(g => PartQuoteCore.Parse(g.Lines).Ok).ToList();

			// 界面
			var layerNames = crvObjs.Select(o => doc.Layers[o.Attributes.LayerIndex]?.Name ?? "图层" + o.Attributes.LayerIndex).Distinct().ToList();
			layerNames = layerNames.OrderBy(s => s, StringComparer.CurrentCulture).ToList();
			var settings = LoadSettings();
			// 图层默认角色：先看这次对话里记住的（role_*），没有再看「系统设置 → 按图层的排料角色」（layer_roles.ini 名=0/1/2 → 切割/划线/跳过）
			var nestRoles = NestRoles();
			var roles = new Dictionary<string, int>();
			foreach (var ln in layerNames) {
				// A role_ value saved from the dialog wins, then the layer_roles.ini role, then 0
				// (cut).
				if (settings.TryGetValue("role_" + ln, out var rv) && int.TryParse(rv, out var rn) && rn >= 0 && rn <= 2) { roles[ln] = rn; continue; }
				if (nestRoles.TryGetValue(ln, out int nr)) { roles[ln] = nr == 1 ? 1 : nr == 2 ? 2 : 0; continue; }   // 排料角色原样带过来（在界面里还能改）
				roles[ln] = 0;
			}

			string info = string.Format("选中 {0} 条线（{1} 个图层），已报价的标注 {2} 个", crvObjs.Count, layerNames.Count, quoteSel.Count) +
			              (blocks > 0 ? string.Format("；块 {0} 个不算（要先炸开）", blocks) : "");
			var dlg = new PartQuoteDialog(layerNames, roles, settings, info);
			// Result 0 cancels, 2 makes a table, and any other value quotes.
			int res = dlg.ShowModal(RhinoEtoApp.MainWindow);
			if (res == 0) { RhinoApp.WriteLine("报价：已取消。"); return; }
			// Saved before branching, so a table run also keeps the dialog's values.
			SaveSettings(dlg.Values);

			if (res == 2) { MakeTable(doc, quoteSel, dlg.Values, box); return; }   // 出报价表
			Quote(doc, crvObjs, quoteSel, dlg.Values, blocks);
		}

		private static void Quote(RhinoDoc doc, List<RhinoObject> crvObjs, List<QuoteGroup> quoteSel, Dictionary<string, string> v, int blocks) {
			if (crvObjs.Count == 0) { RhinoApp.WriteLine("报价：选中的对象里没有线。"); return; }
			var r = RatesOf(v);
			// Tolerance used for joining, closure and nesting; it defaults to 0.1.
			double tol = Num(v, "tol", 0.1); if (tol <= 0) tol = 0.1;

			var curves = new List<Tuple<Curve, PartQuoteCore.Role>>();
			foreach (var o in crvObjs) {
				string ln = doc.Layers[o.Attributes.LayerIndex]?.Name ?? "图层" + o.Attributes.LayerIndex;
				// Roles are read back from the dialog values, so edits made in the dialog apply.
				// Skip layers drop out here.
				var role = (PartQuoteCore.Role)Int(v, "role_" + ln, 0, 0, 2);
				if (role == PartQuoteCore.Role.Skip) continue;
				var c = o.Geometry as Curve; if (c != null) curves.Add(Tuple.Create(c, role));
			}
			int orphanCut, orphanMark;
			var parts = SplitParts(curves, tol, Num(v, "minRect", 1) != 0, out orphanCut, out orphanMark);
			if (parts.Count == 0) { RhinoApp.WriteLine("报价：切割层上没有认出闭合的零件外轮廓（看看图层角色设对没有、线头接上没有）。"); return; }

			double textH = Num(v, "th", 0);                     // 0 = 跟零件走
			Rhino.DocObjects.Font font = FontOf(v.TryGetValue("font", out var fontName) ? fontName : "");
			int layer = LayerIndex(doc, "报价标注", Color.FromArgb(0, 128, 255));

			// 先把每个零件的字和包围盒算出来，再清旧标注 + 写新的（一个撤销步里完成）
			var labels = new List<Tuple<PartQuoteCore.Part, List<string>, double, Point3d, BoundingBox>>();
			double sum = 0;
			foreach (var x in parts) {
				var pr = PartQuoteCore.QuoteOf(x, r);
				sum += pr.Total;
				var lns = PartQuoteCore.Lines(x, pr, r);
				// With no fixed height, the label height comes from the part's width.
				double ht = textH > 0 ? textH : PartQuoteCore.LabelHeight(x.MaxX - x.MinX);
				var at = new Point3d(x.MinX, x.MinY - 2 * ht, x.Z);   // 起点 = 零件包围盒左下角再往下两个字高
				double w = lns.Max(s => PartQuoteCore.TextWidth(s)) * ht;
				// Predicted label area: lines sit 1.6 heights apart going down, with 0.3 height
				// below the last baseline and one height above the first. With 3 lines at height
				// 10, Y spans from at.Y−35 to at.Y+10.
				var box = new BoundingBox(at.X, at.Y - 1.6 * ht * (lns.Count - 1) - 0.3 * ht, at.Z, at.X + w, at.Y + ht, at.Z);
				labels.Add(Tuple.Create(x, lns, ht, at, box));
			}

			// 要替换的旧标注：选中的报价组，加上跟新标注位置重叠的报价组
			var del = new HashSet<Guid>();
			var tagged = new HashSet<string>();
			foreach (var g in quoteSel) { if (!g.Tagged) continue; tagged.Add(g.Key); foreach (var o in g.Objs) del.Add(o.Id); }
			// Scans visible, unlocked annotations carrying AcuteQuote; a group is replaced when
			// its box touches or overlaps any new label's box.
			foreach (var g in GroupTexts(doc.Objects.GetObjectList(new ObjectEnumeratorSettings { ObjectTypeFilter = Rhino.DocObjects.ObjectType.Annotation, HiddenObjects = false, LockedObjects = false }).Where(o => !string.IsNullOrEmpty(o.Attributes.GetUserString("AcuteQuote"))))) {
				if (!g.Tagged || !labels.Any(label => label.Item5.Min.X <= g.Box.Max.X && label.Item5.Max.X >= g.Box.Min.X && label.Item5.Min.Y <= g.Box.Max.Y && label.Item5.Max.Y >= g.Box.Min.Y)) continue;
				tagged.Add(g.Key); foreach (var o in g.Objs) del.Add(o.Id);
			}

			// Deleting and writing share one undo step, and the finally block closes the record
			// even if adding throws.
			uint rec = doc.BeginUndoRecord("报价");
			var made = new List<Guid>();
			try {
				foreach (var id in del) doc.Objects.Delete(id, true);
				foreach (var label in labels) {
					// All lines of one label share a fresh key, so a later run groups them back
					// together as one "q:" group.
					string key = Guid.NewGuid().ToString("N");
					var oa = new ObjectAttributes { LayerIndex = layer };
					oa.SetUserString("AcuteQuote", key);
					var grp = new List<Guid>();
					for (int i = 0; i < label.Item2.Count; i++) {
						var at = new Point3d(label.Item4.X, label.Item4.Y - 1.6 * label.Item3 * i, label.Item4.Z);   // 往下排，各行左对齐
						var id = AddText(doc, label.Item2[i], at, label.Item3, TextJustification.Left | TextJustification.Bottom, font, oa);
						if (id != Guid.Empty) grp.Add(id);
					}
					// A one-line label is not grouped.
					if (grp.Count > 1) doc.Groups.Add(grp);
					made.AddRange(grp);
				}
			} finally { doc.EndUndoRecord(rec); }
			doc.Objects.UnselectAll();
			// The new labels are left selected, ready for a table run.
			doc.Objects.Select(made, true);
			doc.Views.Redraw();

			int dec = r.Dec;
			string msg = string.Format("报价：认出 {0} 个零件，合计 {1} 元；标注在「{2}」图层，已选中。", parts.Count, PartQuoteCore.Fixed(sum, dec), "报价标注");
			if (tagged.Count > 0) msg += string.Format(" 旧的报价标注 {0} 处已换掉。", tagged.Count);
			if (orphanCut + orphanMark > 0) msg += string.Format(" 不在任何零件里的线 {0} 串没算钱。", orphanCut + orphanMark);
			if (blocks > 0) msg += string.Format(" 块 {0} 个没算（要先炸开）。", blocks);
			RhinoApp.WriteLine(msg);
		}

		// 选中一组报价标注，出个报价表（默认摆在所选对象右侧；也可以自己点个放的地方）
		private static void MakeTable(RhinoDoc doc, List<QuoteGroup> quoteSel, Dictionary<string, string> v, BoundingBox selBox) {
			if (quoteSel.Count == 0) { RhinoApp.WriteLine("报价表：选中的对象里没有报价标注（先【报价并标注】，再选中标出来的报价文字）。"); return; }

			// Band is the median group height (the upper middle one for an even count). Heights 8,
			// 10, 12, 40 give 12.
			double band = quoteSel.Select(g => g.Box.Max.Y - g.Box.Min.Y).OrderBy(x => x).ElementAt(quoteSel.Count / 2);   // 组高 → 判这组字是不是一排
			// The negated test also catches NaN.
			if (!(band > 0)) band = 1;
			// 按「排 → 排内从左到右」排
			var byTop = quoteSel.OrderByDescending(g => g.Box.Max.Y).ToList();
			var ordered = new List<QuoteGroup>();
			while (byTop.Count > 0) {
				double top = byTop[0].Box.Max.Y;
				// Groups whose top lies within half a band of the highest remaining top form a
				// row, ordered left to right. Each pass removes at least the first group, so the
				// loop ends.
				var row = byTop.Where(g => top - g.Box.Max.Y < band * 0.5).OrderBy(g => g.Box.Min.X).ToList();
				ordered.AddRange(row); byTop.RemoveAll(row.Contains);
			}

			var recs = ordered.Select(g => PartQuoteCore.Parse(g.Lines)).ToList();
			double th = Num(v, "tth", 0);
			// Text height is tth if set, else the median label text height, else 5.
			if (th <= 0) th = quoteSel.Select(g => g.TextH).OrderBy(x => x).ElementAt(quoteSel.Count / 2);
			if (th <= 0) th = 5;

			string matName = null; v.TryGetValue("matName", out matName);
			string title = "报价单" + (string.IsNullOrWhiteSpace(matName) ? "" : "（" + matName.Trim() + "）");

			// 摆在哪儿：默认贴在所选对象右侧，也可以点个位置
			var go = new GetPoint();
			go.SetCommandPrompt("报价表放在哪（左上角，回车 = 放在所选对象右边）");
			go.AcceptNothing(true);
			var res = go.Get();
			Point3d origin;
			// The point is the table's top-left corner. Enter places it 5 text heights right of
			// the selection's top edge.
			if (res == GetResult.Point) origin = go.Point();
			else if (res == GetResult.Nothing && selBox.IsValid) origin = new Point3d(selBox.Max.X + 5 * th, selBox.Max.Y, selBox.Min.Z);
			else { RhinoApp.WriteLine("报价表：已取消。"); return; }

			bool merge = Num(v, "merge", 1) != 0;
			// dec is read with the same default and clamp as in RatesOf.
			int dec = Int(v, "dec", 2, 0, 4);
			var t = PartQuoteCore.Layout(recs, merge, title, dec, th, origin);

			var font = FontOf(v.TryGetValue("font", out var fontName) ? fontName : "");
			var oa = new ObjectAttributes { LayerIndex = LayerIndex(doc, "报价表", Color.FromArgb(0, 160, 0)) };
			var made = new List<Guid>();
			uint rec = doc.BeginUndoRecord("报价表");
			try {
				foreach (var ln in t.Lines) made.Add(doc.Objects.AddLine(ln, oa));
				// Each cell's text is centred on its point.
				foreach (var c in t.Cells) made.Add(AddText(doc, c.Item2, c.Item1, c.Item3, TextJustification.Center | TextJustification.Middle, font, oa));
				// Failed texts are dropped before grouping.
				made.RemoveAll(id => id == Guid.Empty);
				if (made.Count > 1) doc.Groups.Add(made);
			} finally { doc.EndUndoRecord(rec); }
			doc.Views.Redraw();

			// 顺手放一份剪贴板：可以直接粘进 Excel
			bool copied = false;
			try {
				var tsv = new StringBuilder();
				// Tab-separated rows ending in CRLF paste into a spreadsheet as rows and columns.
				// A clipboard failure only drops the note in the summary.
				foreach (var row in t.Grid) tsv.Append(string.Join("\t", row)).Append("\r\n");
				Clipboard.Instance.Text = tsv.ToString(); copied = true;
			} catch { }
			RhinoApp.WriteLine(string.Format("报价表：{0} 件、{1} 行，合计 {2} 元；在「{3}」图层。", recs.Count, t.Rows, PartQuoteCore.Fixed(t.Sum, dec), "报价表") + (copied ? "表格也放上了剪贴板，可以直接粘进 Excel。" : ""));
		}
	}
}
