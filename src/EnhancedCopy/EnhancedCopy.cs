/*
 * Copies picked objects by a typed distance. The command collects unique objects and takes two
 * points only to fix a direction. It then opens a modal dialog whose every edit calls back into
 * the command, which turns the choice into an offset and hands it to a display conduit for a live
 * preview. After OK the same offset copies every object inside one undo record, the copies move
 * into fresh groups that mirror the originals' groups, and the copies end up selected. The chosen
 * direction mode is kept in a static field as the next run's default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using RC = Rhino.Commands;

namespace Acute.Cmd.EnhancedCopy
{
    /// <summary>复制预览: 按当前位移画出选中的对象</summary>
    public class EnhancedCopyPreview : DisplayConduit
    {
        /// <summary>
        /// Objects drawn each frame; the command passes at most the first 800 of the selection
        /// here.
        /// </summary>
        public List<RhinoObject> Objs = new List<RhinoObject>();
        /// <summary>
        /// Translation applied when drawing; the dialog callback replaces it whenever the input is
        /// valid.
        /// </summary>
        public Transform Xf = Transform.Identity;

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // Valid is false while the typed distance is unparsable or zero, so nothing is drawn
            // rather than drawing at a stale offset.
            if (!Valid) return;
            foreach (var o in Objs)
                e.Display.DrawObject(o, Xf);
        }

        public bool Valid;
    }

    /// <summary>
    /// 填距离的窗口: 一边填一边预览
    /// 沿 (Z) 这种方向是从两点算出来的,不用自己猜
    /// </summary>
    public class EnhancedCopyDialog : Dialog<bool>
    {
        /// <summary>
        /// Read by the caller after ShowModal; only set once OK passes validation, so it stays 0
        /// after Cancel.
        /// </summary>
        public double Distance;
        /// <summary>
        /// Starts as the caller's remembered mode and follows the dropdown, so it is current even
        /// after Cancel.
        /// </summary>
        public bool AlongLine;

        private readonly TextBox _tb;
        private readonly DropDown _dir;
        private readonly Label _err;

        private readonly Vector3d _d;
        private readonly Action<bool, double, bool> _onChange;
        private bool _edited;   // 你自己改过数,就不再跟着方向变了
        /// <summary>
        /// True only inside SetText, so TextChanged events raised by code are not taken as the
        /// user's own edit.
        /// </summary>
        private bool _setting;

        public EnhancedCopyDialog(Vector3d d, bool alongLine, string unit,
            Action<bool, double, bool> onChange)
        {
            _d = d;
            _onChange = onChange;
            AlongLine = alongLine;

            Title = "增强复制";
            Resizable = false;
            Padding = new Padding(14);

            // The index of the largest displacement component both highlights its row and labels
            // the first dropdown entry.
            int big = EnhancedCopy.MaxAxis(d);
            var p = new DynamicLayout { Spacing = new Size(8, 6) };

            p.AddRow(new Label
            {
                Text = "起点 → 终点 的位移" + (string.IsNullOrEmpty(unit) ? "" : "（" + unit + "）") + "："
            });
            for (int i = 0; i < 3; i++)
            {
                var v = EnhancedCopy.Comp(d, i);
                var nm = new Label { Text = "    " + EnhancedCopy.AxisName(i) + "：" };
                // Shown with up to three decimals, e.g. 12.34567 appears as 12.346.
                var vl = new Label { Text = v.ToString("0.###") + (i == big ? "    ← 最大" : "") };
                if (i == big)
                {
                    var bold = SystemFonts.Bold();
                    nm.Font = vl.Font = bold;
                    nm.TextColor = vl.TextColor = Color.FromArgb(0, 120, 215, 255);
                }
                p.AddRow(nm, vl);
            }
            p.AddRow(new Label { Text = "    两点距离：" },
                     new Label { Text = d.Length.ToString("0.###") });
            p.AddRow(null);

            _dir = new DropDown();
            _dir.Items.Add("沿 " + EnhancedCopy.AxisName(big) + " 轴（位移最大的方向）");
            _dir.Items.Add("沿两点连线");
            _dir.SelectedIndex = alongLine ? 1 : 0;
            p.AddRow(new Label { Text = "复制方向：" }, _dir);

            _tb = new TextBox { Width = 160 };
            p.AddRow(new Label { Text = "复制距离：" }, _tb);
            p.AddRow(null, new Label { Text = "负数 = 反方向", TextColor = Colors.Gray });
            _err = new Label { Text = "", TextColor = Colors.Red };
            p.AddRow(null, _err);

            var ok = new Button { Text = "确定" };
            var no = new Button { Text = "取消" };
            ok.Click += (s, e) =>
            {
                double v;
                if (!TryNum(out v))
                {
                    _err.Text = "请输入一个数字";
                    _tb.Focus();
                    return;
                }
                // Anything closer to zero than 1e-12 is refused, because the copy would land on
                // the original.
                if (Math.Abs(v) < 1e-12)
                {
                    _err.Text = "距离不能为 0";
                    _tb.Focus();
                    return;
                }
                Distance = v;
                AlongLine = _dir.SelectedIndex == 1;
                Close(true);
            };
            no.Click += (s, e) => Close(false);
            DefaultButton = ok;
            AbortButton = no;
            p.AddSeparateRow(null, ok, no);
            Content = p;

            // The default is filled before the TextChanged handler is attached, so this first
            // value never counts as an edit.
            SetText(EnhancedCopy.DefaultDist(d, alongLine));

            // Every change refreshes the preview; only text that was not set through SetText marks
            // the value as user-edited.
            _tb.TextChanged += (s, e) => { if (!_setting) _edited = true; Fire(); };
            _dir.SelectedIndexChanged += (s, e) =>
            {
                AlongLine = _dir.SelectedIndex == 1;
                // Switching direction replaces the distance with the new default only while the
                // user has not typed a value.
                if (!_edited) SetText(EnhancedCopy.DefaultDist(_d, AlongLine));
                Fire();
            };
            // Firing on Shown draws the preview for the default distance before any typing.
            Shown += (s, e) => { _tb.Focus(); _tb.SelectAll(); Fire(); };
        }

        private void SetText(double v)
        {
            _setting = true;
            _tb.Text = Math.Round(v, 3).ToString("0.###");
            _setting = false;
        }

        private bool TryNum(out double v)
        {
            // Invariant culture is tried first so "1.5" always parses; the current-culture attempt
            // then accepts forms such as a comma decimal where the system uses one.
            var t = (_tb.Text ?? "").Trim();
            return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                || double.TryParse(t, out v);
        }

        private void Fire()
        {
            double v;
            // Same rules as the OK button: a non-number or a near-zero value is passed on as
            // invalid with distance 0.
            bool ok = TryNum(out v) && Math.Abs(v) >= 1e-12;
            // Any message left by a rejected OK is cleared as soon as the input changes.
            _err.Text = "";
            _onChange?.Invoke(_dir.SelectedIndex == 1, ok ? v : 0, ok);
        }
    }

    public static class EnhancedCopyCommand
    {
        // 默认方向,切过一次就记住,省得每次都点
        private static bool _lastAlongLine;

        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // 选整个组就是整个组进来
            var g = new GetObject();
            g.SetCommandPrompt("选择要复制的对象，回车确认");
            g.SubObjectSelect = false;
            g.GroupSelect = true;
            g.EnablePreSelect(true, true);
            g.DeselectAllBeforePostSelect = false;   // 选完别把它们全取消了, 后面还要复制
            // At least one object is required, with no upper limit.
            g.GetMultiple(1, 0);
            if (g.CommandResult() != Rhino.Commands.Result.Success) return;

            var ids = new List<Guid>();
            var objs = new List<RhinoObject>();
            for (int i = 0; i < g.ObjectCount; i++)
            {
                var o = g.Object(i).Object();
                // The Id check keeps each object once, even if the selection returns it more than
                // once.
                if (o != null && !ids.Contains(o.Id)) { ids.Add(o.Id); objs.Add(o); }
            }
            if (ids.Count == 0) return;

            // 预览只画前800个, 全拿拖着就卡
            var preview = objs.Count > 800 ? objs.GetRange(0, 800) : objs;

            // 起点终点, 它只定方向
            var p0point = new GetPoint();
            p0point.SetCommandPrompt("点起点");
            // Cancelling either point pick ends the command with nothing changed.
            if (p0point.Get() != Rhino.Input.GetResult.Point) return;
            var p0 = p0point.Point();

            var p1point = new GetPoint();
            p1point.SetCommandPrompt("点终点(大概方向即可, 精确距离在弹窗里填)");
            p1point.SetBasePoint(p0, true);
            p1point.DrawLineFromPoint(p0, true);
            p1point.DynamicDraw += (s, e) =>
            {
                // The drag preview follows the cursor offset from the start point; the final
                // distance comes from the dialog.
                var xf = Transform.Translation(e.CurrentPoint - p0);
                foreach (var o in preview) e.Display.DrawObject(o, xf);
            };
            if (p1point.Get() != Rhino.Input.GetResult.Point) return;

            var d = p1point.Point() - p0;
            // Points closer than the model tolerance (never below 1e-9) give no usable direction.
            if (d.Length < Math.Max(doc.ModelAbsoluteTolerance, 1e-9))
            {
                RhinoApp.WriteLine("❌ 起点和终点重合，分不出复制方向。");
                return;
            }

            RhinoApp.WriteLine("位移 X " + d.X.ToString("0.###")
                + "  Y " + d.Y.ToString("0.###") + "  Z " + d.Z.ToString("0.###")
                + "，最大在 " + EnhancedCopy.AxisName(EnhancedCopy.MaxAxis(d)) + " 方向。");

            // 预览对象 + 预览距离, 一边填一边看
            var conduit = new EnhancedCopyPreview { Objs = preview };

            string unit = "";
            // If the unit name cannot be read, unit stays empty and the dialog heading omits it.
            try { unit = doc.GetUnitSystemName(true, false, false, true); } catch { }

            bool ok;
            double dist;
            bool alongLine;
            try
            {
                conduit.Enabled = true;
                var dlg = new EnhancedCopyDialog(d, _lastAlongLine, unit, (al, v, valid) =>
                {
                    // Invalid input maps to Vector3d.Unset, whose IsValid is false, which hides
                    // the preview.
                    var off = valid ? EnhancedCopy.Offset(d, al, v) : Vector3d.Unset;
                    conduit.Valid = off.IsValid;
                    if (conduit.Valid) conduit.Xf = Transform.Translation(off);
                    doc.Views.Redraw();
                });
                ok = dlg.ShowModal(RhinoEtoApp.MainWindow);
                dist = dlg.Distance;
                alongLine = dlg.AlongLine;
            }
            finally
            {
                // Runs even if the dialog throws, so the preview never stays on screen after the
                // command.
                conduit.Enabled = false;
                doc.Views.Redraw();
            }

            if (!ok) { RhinoApp.WriteLine("已取消。"); return; }

            // Remembered only after OK, so a cancelled run leaves the next default unchanged.
            _lastAlongLine = alongLine;

            var offset = EnhancedCopy.Offset(d, alongLine, dist);
            if (!offset.IsValid) { RhinoApp.WriteLine("❌ 算不出复制方向。"); return; }

            var xform = Transform.Translation(offset);

            // 一次复制,不动原件, 算一次撤销
            var news = new List<Guid>();
            // Copies and group changes share this record, so a single undo removes all of them.
            uint rec = doc.BeginUndoRecord("增强复制");
            try
            {
                foreach (var id in ids)
                {
                    // false keeps the original and adds a transformed copy; an empty Guid is
                    // skipped, so later steps see only real copies.
                    var nid = doc.Objects.Transform(id, xform, false);
                    if (nid != Guid.Empty) news.Add(nid);
                }
                RemapGroups(doc, news);
                // Selection moves from the originals to the copies, so the next command acts on
                // the new objects.
                doc.Objects.UnselectAll();
                foreach (var id in news) doc.Objects.Select(id, true);
            }
            finally
            {
                doc.EndUndoRecord(rec);
                doc.Views.Redraw();
            }

            var how = alongLine ? "沿两点连线"
                : "沿 " + EnhancedCopy.AxisName(EnhancedCopy.MaxAxis(d)) + " 轴";
            RhinoApp.WriteLine("✅ 增强复制：" + news.Count + " 个对象，" + how + " 复制 "
                + dist.ToString("0.###") + "。");
        }

        /// <summary>
        /// 拷贝原来在哪些组,就给每个旧组建一个对应的新组,
        /// 拷贝归到新组里,不跟原件混在一起。
        /// </summary>
        private static void RemapGroups(RhinoDoc doc, List<Guid> news)
        {
            // Shared across all copies, so objects that were together in one old group stay
            // together: if A and B were both in old group 3, both copies go into the one group
            // added for 3.
            var map = new Dictionary<int, int>();   // 旧组序号 → 新组序号

            foreach (var id in news)
            {
                var o = doc.Objects.FindId(id);
                if (o == null) continue;

                var had = o.Attributes.GetGroupList();
                // Copies that belong to no group keep their attributes untouched.
                if (had == null || had.Length == 0) continue;

                // Works on a duplicate of the attributes, strips every old membership, then writes
                // it back with ModifyAttributes.
                var at = o.Attributes.Duplicate();
                at.RemoveFromAllGroups();
                foreach (int oldG in had)
                {
                    if (!map.TryGetValue(oldG, out int ng))
                    {
                        ng = doc.Groups.Add();   // 一组 = 一个,原文件几个组还是几个组
                        map[oldG] = ng;
                    }
                    // A negative index from Groups.Add is not assigned.
                    if (ng >= 0) at.AddToGroup(ng);
                }
                doc.Objects.ModifyAttributes(id, at, true);
            }
        }
    }
}
