/*
 * Adjusts the windows around the docked toolbox. Apply strips native scroll bars from the panel's
 * own window, then finds the WPF ScrollViewer wrapping the panel in Rhino's host and disables its
 * scroll bars, remembering the old settings. It locates that viewer by climbing Win32 parents to
 * an HwndSource, searching its visual tree for the HwndHost owning the panel handle, and walking
 * upward from there. Restore puts the saved visibility back and forgets the viewer. Each Apply
 * also logs a size report, skipped when it matches the previous one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Runtime.InteropServices;

namespace Acute
{
    /// <summary>
    /// 修正泊坞窗宿主：去掉我们窗口上的原生滚动条，关掉包着我们的 WPF ScrollViewer 的滚动条，
    /// 并把尺寸现场写进日志。Restore 把 ScrollViewer 原来的设置还回去。
    /// </summary>
    internal sealed class ToolboxHostFix
    {
        const int GWL_STYLE = -16;
        const int SB_BOTH = 3;

        [DllImport("user32.dll")]
        static extern IntPtr GetParent(IntPtr h);
        [DllImport("user32.dll")]
        static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")]
        static extern bool GetClientRect(IntPtr h, out RECT r);
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        static extern int GetWindowLong32(IntPtr h, int i);
        [DllImport("user32.dll")]
        static extern bool ShowScrollBar(IntPtr h, int bar, bool show);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetClassName(IntPtr h, StringBuilder sb, int n);

        struct RECT { public int Left, Top, Right, Bottom; }

        ScrollViewer _sv;
        ScrollBarVisibility _oldV, _oldH;
        string _lastLog;

        /// <summary>修宿主并记下现场：壳的尺寸、子窗的尺寸与右缘差、父窗的类名与尺寸。</summary>
        internal void Apply(IntPtr ours, IntPtr child)
        {
            var sb = new StringBuilder("  工具箱    尺寸");
            try
            {
                const int WS_VSCROLL = 0x00200000, WS_HSCROLL = 0x00100000;
                // The two style bits mean native bars are present; SB_BOTH hides both bars in one
                // call.
                if ((GetWindowLong32(ours, GWL_STYLE) & (WS_VSCROLL | WS_HSCROLL)) != 0)
                {
                    ShowScrollBar(ours, SB_BOTH, false);
                    sb.Append(" 去掉了我们窗口上的原生滚动条;");
                }
                sb.Append(' ').Append(FixScrollViewer(ours));
                RECT wr; GetWindowRect(ours, out wr);
                RECT cr; GetClientRect(ours, out cr);
                sb.Append(" | 我们 窗").Append(wr.Right - wr.Left).Append('x').Append(wr.Bottom - wr.Top)
                  .Append(" 客户区").Append(cr.Right).Append('x').Append(cr.Bottom);
                RECT qtRect;
                if (child != IntPtr.Zero && GetWindowRect(child, out qtRect))
                    sb.Append(" Qt").Append(qtRect.Right - qtRect.Left).Append('x').Append(qtRect.Bottom - qtRect.Top)
                      .Append(" Qt右缘差").Append(wr.Right - qtRect.Right);
                IntPtr p = GetParent(ours);
                RECT pr;
                if (p != IntPtr.Zero && GetWindowRect(p, out pr))
                {
                    var cls = new StringBuilder(64); GetClassName(p, cls, 64);
                    sb.Append(" | 父窗[").Append(cls).Append("] ").Append(pr.Right - pr.Left).Append('x')
                      .Append(pr.Bottom - pr.Top).Append(" 我们右缘离父窗右缘").Append(pr.Right - wr.Right);
                }
            }
            catch (Exception ex) { sb.Append(" 出错 ").Append(ex.Message); }
            var line = sb.ToString();
            // Identical reports from repeated layout passes are written once; Restore clears
            // _lastLog so the next Apply logs again.
            if (line != _lastLog) { _lastLog = line; AcuteLog.Write(line); }
        }

        string FixScrollViewer(IntPtr ours)
        {
            // 第 1 步：沿父窗找到 WPF 的 HwndSource，再在里面找装着我们的 HwndHost
            HwndSource src = null;
            // Climbs Win32 parents until one belongs to a WPF HwndSource, ending at the top if
            // none does.
            for (IntPtr p = GetParent(ours); p != IntPtr.Zero && src == null; p = GetParent(p))
                src = HwndSource.FromHwnd(p);
            if (src == null || src.RootVisual == null) return "没有 WPF 宿主;";
            HwndHost host = FindHost(src.RootVisual, ours);
            if (host == null) return "WPF 宿主里没找到我们;";

            // 第 2 步：沿 Visual 树往上找外层 ScrollViewer
            DependencyObject cur = host;
            // Looks at most 16 levels up from the host.
            for (int i = 0; i < 16; i++)
            {
                DependencyObject par = VisualTreeHelper.GetParent(cur);
                if (par == null) break;
                // The viewer may appear directly, or as the owner or templated parent of its
                // content presenter.
                var sv = par as ScrollViewer
                      ?? (par as ScrollContentPresenter)?.ScrollOwner
                      ?? ((par as ScrollContentPresenter)?.TemplatedParent as ScrollViewer);
                if (sv != null)
                {
                    if (ReferenceEquals(sv, _sv)) return "外层滚动条已关;"; // 已经改过这一个，别再把关掉的状态当成原值记下
                    // Any previously changed viewer is restored before a new one is taken over, so
                    // only one viewer is modified at a time.
                    Restore();
                    _sv = sv;
                    _oldV = sv.VerticalScrollBarVisibility;
                    _oldH = sv.HorizontalScrollBarVisibility;
                    sv.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    return "外层 ScrollViewer 滚动条 " + _oldV + "/" + _oldH + " -> 关;";
                }
                // A parent holding more than one child means the viewer would scroll other content
                // too, so the search stops without changing anything.
                if (VisualTreeHelper.GetChildrenCount(par) != 1)
                    return "外层容器不只装着我们(第" + i + "层), 不动;";
                if (par is Window) break;
                cur = par;
            }
            return "外面没有 ScrollViewer;";
        }

        /// <summary>BFS 找装着这颗 HWND 的 HwndHost（有上限）。</summary>
        static HwndHost FindHost(Visual root, IntPtr ours)
        {
            var q = new Queue<DependencyObject>();
            q.Enqueue(root);
            // The budget caps visited nodes at 20000 so a huge visual tree cannot stall the UI
            // thread.
            for (int budget = 0; q.Count > 0 && budget++ < 20000; )
            {
                var cur = q.Dequeue();
                var h = cur as HwndHost;
                // The match is by the Win32 handle that the HwndHost wraps.
                if (h != null && h.Handle == ours) return h;
                int n = VisualTreeHelper.GetChildrenCount(cur);
                for (int i = 0; i < n; i++) q.Enqueue(VisualTreeHelper.GetChild(cur, i));
            }
            return null;
        }

        internal void Restore()
        {
            try
            {
                if (_sv != null)
                {
                    _sv.VerticalScrollBarVisibility = _oldV;
                    _sv.HorizontalScrollBarVisibility = _oldH;
                }
            }
            catch { }
            // The viewer is forgotten even if restoring threw, so a later Apply records fresh
            // original values.
            _sv = null;
            _lastLog = null;
        }
    }
}
