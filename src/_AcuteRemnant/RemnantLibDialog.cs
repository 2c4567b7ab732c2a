/*
 * Shows the remnant library in a modal Eto dialog whose integer result tells the caller what to do
 * next. The result is RcPick or RcPlace with the chosen items in Picked, or RcClose. The
 * constructor builds a filter box, a multi-select grid, a preview canvas and buttons; the pick
 * flag decides whether the pick button or the place button appears. Reload reads the library file
 * into _all sorted by number, and Refill narrows _all by the filter text into the grid, then
 * redraws the status line and the preview. Delete reads the file again, removes the selected
 * numbers, saves with the marker from that read, and reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace Acute.Cmd._AcuteRemnant
{
    //       余料库小表格(Eto) : 浏览 / 筛选 / 删除余料 ;
    //       pick 模式勾选余料当异形板 , 否则挑出来放到图上 ; 各按钮的返回码由外头接
    public class RemnantLibDialog : Dialog<int>
    {
        /// <summary>"调用这块余料当异形板"</summary>
        public const int RcPick = 1;

        /// <summary>"把选中的余料都放到图上"</summary>
        public const int RcPlace = 2;

        /// <summary>"取消"</summary>
        public const int RcClose = 0;

        private readonly bool _pick;
        private readonly string _path;
        /// <summary>
        /// Every item from the last load; the grid shows a filtered list built from it.
        /// </summary>
        private List<RemnantItem> _all = new List<RemnantItem>();
        private readonly GridView _grid;
        private readonly TextBox _filter;
        private readonly Drawable _view;
        private readonly Label _stat;
        private readonly Button _btnPick;
        private readonly Button _btnPlace;
        private readonly Button _btnDel;

        /// <summary>返回的时候 : 被选中的余料</summary>
        public List<RemnantItem> Picked = new List<RemnantItem>();

        public RemnantLibDialog(bool pick)
        {
            _pick = pick;
            _path = RemnantLib.DefaultPath;
            Title = pick ? "余料库 —— 勾选要当异形板的余料" : "余料库";
            Resizable = true;
            MinimumSize = new Size(820, 480);
            Padding = new Padding(10);

            _filter = new TextBox { PlaceholderText = "筛选: 编号 / 材质 / 厚度 / 备注 里含这几个字的", Width = 320 };
            // Every keystroke filters _all again; the file is not re-read.
            _filter.TextChanged += (s, e) => Refill();
            _grid = new GridView { AllowMultipleSelection = true, ShowHeader = true };
            AddCol("编号", it => it.No, 80);
            AddCol("材质", it => it.Material, 80);
            AddCol("厚度", it => it.ThickText, 60);
            AddCol("尺寸", it => it.SizeText, 100);
            AddCol("面积m²", it => it.AreaM2, 70);
            AddCol("日期", it => it.Date, 90);
            AddCol("备注", it => it.Note, 120);
            AddCol("来源", it => it.Source, 140);
            // The preview draws the first selected item, so any change of selection repaints it
            // along with the status line.
            _grid.SelectionChanged += (s, e) => { _view.Invalidate(); UpdateStat(); };
            // Double-click picks only in pick mode; in place mode it does nothing.
            _grid.CellDoubleClick += (s, e) => { if (_pick) { DoPick(); } };
            _view = new Drawable { Size = new Size(260, 260), BackgroundColor = Colors.White };
            _view.Paint += PaintView;
            _stat = new Label { Text = "" };
            _btnPick = new Button { Text = "调用选中的余料", Visible = pick };
            _btnPick.Click += (s, e) => DoPick();
            _btnPlace = new Button { Text = "放到图上…", Visible = !pick };
            // Closes only when something is selected, and UpdateStat keeps the button disabled
            // otherwise.
            _btnPlace.Click += (s, e) => { Picked = Sel(); if (Picked.Count > 0) { Close(RcPlace); } };
            _btnDel = new Button { Text = "删除选中" };
            _btnDel.Click += (s, e) => DoDelete();
            Button abort = new Button { Text = pick ? "取消" : "关闭" };
            abort.Click += (s, e) => Close(RcClose);
            // AbortButton makes Escape end the dialog the same way, with RcClose.
            AbortButton = abort;
            if (pick) { DefaultButton = _btnPick; }

            var top = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center };
            top.Items.Add(new Label { Text = "库文件: " + _path, TextColor = Colors.Gray });
            // An empty item that stretches pushes the filter box to the right edge.
            top.Items.Add(new StackLayoutItem(null, true));
            top.Items.Add(_filter);

            var mid = new TableLayout { Spacing = new Size(8, 0) };
            mid.Rows.Add(new TableRow(
                new TableCell(_grid, true),
                new TableCell(_view, false)) { ScaleHeight = true });

            var bot = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center };
            bot.Items.Add(new StackLayoutItem(_stat, true));
            bot.Items.Add(_btnDel);
            if (pick) { bot.Items.Add(_btnPick); } else { bot.Items.Add(_btnPlace); }
            bot.Items.Add(abort);

            var root = new TableLayout { Spacing = new Size(0, 8) };
            root.Rows.Add(new TableRow(new TableCell(top)));
            root.Rows.Add(new TableRow(new TableCell(mid)) { ScaleHeight = true });
            if (pick)
            {
                root.Rows.Add(new TableRow(new TableCell(new Label
                {
                    Text = "选中的余料按异形板(数量 1)进锐角智排的板材表; 可按住 Ctrl / Shift 多选。用掉的余料请回这里手工删。",
                    TextColor = Colors.Gray
                })));
            }
            root.Rows.Add(new TableRow(new TableCell(bot)));
            Content = root;
            // Loads at construction, so the grid is filled before the dialog is shown.
            Reload();
        }

        private void AddCol(string head, Func<RemnantItem, string> get, int w)
        {
            _grid.Columns.Add(new GridColumn
            {
                HeaderText = head, Width = w, Editable = false, Sortable = false,
                DataCell = new TextBoxCell { Binding = Binding.Delegate(get) }
            });
        }

        private void Reload()
        {
            int next;
            _all = RemnantLib.Load(_path, out next);
            // Sorted by RemnantLib.NumOf of each number rather than by the number text.
            _all.Sort((a, b) => RemnantLib.NumOf(a.No).CompareTo(RemnantLib.NumOf(b.No)));
            Refill();
        }

        private void Refill()
        {
            string f = (_filter.Text ?? "").Trim();
            // Every space-separated word must appear, ignoring case, in the joined No, Material,
            // Thick, ThickText and Note; Source is not searched. An empty filter gives no words,
            // and All over none is true, so every item shows. Example: "A 10" keeps items whose
            // text contains both "A" and "10".
            string[] keys = f.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var rows = _all.Where(it =>
                keys.All(k => (it.No + " " + it.Material + " " + it.Thick + " " + it.ThickText + " " + it.Note)
                    .IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            // UpdateStat reads this list back to get the count shown.
            _grid.DataStore = rows;
            UpdateStat();
            _view.Invalidate();
        }

        private List<RemnantItem> Sel()
        {
            var l = new List<RemnantItem>();
            if (_grid.SelectedItems != null)
            {
                foreach (object o in _grid.SelectedItems)
                {
                    RemnantItem it = o as RemnantItem;
                    if (it != null) { l.Add(it); }
                }
            }
            return l;
        }

        private void UpdateStat()
        {
            var now = _grid.DataStore as List<RemnantItem>;
            int show = now == null ? 0 : now.Count;
            var sel = Sel();
            // Sum of Area divided by 1e6 gives the m² figure; a total Area of 4 500 000 reads
            // 4.500.
            double s = sel.Sum(it => it.Area) / 1.0e6;
            _stat.Text = string.Format("共 {0} 块(显示 {1} 块), 选中 {2} 块 {3:0.000} m²",
                _all.Count, show, sel.Count, s);
            // All three action buttons need a selection, so they are greyed out while nothing is
            // selected.
            _btnPick.Enabled = sel.Count > 0;
            _btnPlace.Enabled = sel.Count > 0;
            _btnDel.Enabled = sel.Count > 0;
        }

        private void DoPick()
        {
            Picked = Sel();
            if (Picked.Count == 0) { return; }
            Close(RcPick);
        }

        private void DoDelete()
        {
            var sel = Sel();
            if (sel.Count == 0) { return; }
            // Lists at most eight numbers, then adds " 等" when there are more.
            string names = string.Join("、", sel.Take(8).Select(it => it.No)) + (sel.Count > 8 ? " 等" : "");
            DialogResult a = MessageBox.Show(this, string.Format(
                "从余料库删掉 {0} 块余料: {1}?\n删了不能撤回(图上画的框和标签不动)。", sel.Count, names),
                "余料库", MessageBoxButtons.YesNo, MessageBoxType.Question);
            if (a != DialogResult.Yes) { return; }
            int next;
            // Works on a fresh read of the file, not on _all, so the saved list starts from the
            // file as it is now; the next value from this read is handed to Save.
            var lib = RemnantLib.Load(_path, out next);
            // Matched by number, so every entry with a selected number is removed, duplicates
            // included.
            var del = new HashSet<string>(sel.Select(it => it.No));
            lib.RemoveAll(it => del.Contains(it.No));
            string err;
            if (!RemnantLib.Save(_path, lib, next, out err))
            {
                MessageBox.Show(this, "余料库存不进去: " + err, "余料库", MessageBoxType.Error);
            }
            // Runs even after a failed save, so the grid shows the file's current state.
            Reload();
        }

        private void PaintView(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Size cl = _view.Size;
            var sel = Sel();
            RemnantItem it = sel.Count > 0 ? sel[0] : null;
            // Needs a polygon of at least three points and positive W and H; otherwise a hint is
            // drawn instead.
            if (it == null || it.Poly.Count < 3 || it.W <= 0 || it.H <= 0)
            {
                g.DrawText(SystemFonts.Default(), Colors.Gray, 10, 10, "选一块余料看形状");
                return;
            }
            float m = 16;
            // Fits W by H inside the canvas with a 16-pixel margin on each side and 20 pixels kept
            // at the top for the heading. Example: a 260 canvas with W 3000 and H 1500 gives
            // min(228/3000, 208/1500) = 0.076.
            float sc = (float)Math.Min((cl.Width - 2 * m) / it.W, (cl.Height - 2 * m - 20) / it.H);
            // The offsets centre the shape; with 0.076 the 3000 width becomes 228, so ox = 16 and
            // oy = 20 + (240 - 114)/2 = 83.
            float ox = (float)((cl.Width - it.W * sc) / 2);
            float oy = (float)(20 + (cl.Height - 20 - it.H * sc) / 2);
            // Y is flipped through H - p.Y because screen y grows downward, so 0..W and 0..H map
            // into the fitted box.
            var pf = it.Poly.Select(p => new PointF(ox + (float)p.X * sc, oy + (float)(it.H - p.Y) * sc)).ToArray();
            g.FillPolygon(Color.FromArgb(255, 236, 214, 255), pf);
            g.DrawPolygon(new Pen(Color.FromArgb(230, 110, 0, 255), 2), pf);
            string head = it.No + "  " + it.SizeText +
                (sel.Count > 1 ? string.Format("  (共选 {0} 块)", sel.Count) : "");
            g.DrawText(SystemFonts.Default(), Colors.Black, 6, 4, head);
        }
    }
}
