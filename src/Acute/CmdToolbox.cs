/*
 * Hosts a native toolbox window inside a Rhino dockable panel, or as a floating window when panel
 * registration failed, and feeds it a JSON spec built from AcuteToolboxTable in colours matching
 * the current Rhino theme. Button clicks arrive through a native callback that only queues the
 * command text. OnIdle later takes one string per idle pass and runs it with RhinoApp.RunScript;
 * in quiet passes it polls the panel colour and rebuilds the spec when the theme changes. The
 * panel shell calls Attach when its handle is created and Detach when it goes away, and _owner
 * records which shell holds the child so a stale shell cannot detach it. Register must run first,
 * because Open and AutoOpenAfterInstall only use the docked path once it has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.UI;

namespace Acute
{
    /// <summary>
    /// Acute 工具箱：一个停靠在 Rhino 里的 Panel，里面挂原生的工具箱子窗。
    /// 命令 AcuteBox 开/收，按钮来自 AcuteToolboxTable，点一下等于在命令行打对应的命令串。
    /// </summary>
    public static class AcuteToolbox
    {
        public const string Title = "Acute 工具箱";
        static bool _registered;
        static bool _idleHooked;
        static bool _busy;
        /// <summary>
        /// Shared between the native click callback and OnIdle under _lock; strings run in FIFO
        /// order, one per Idle event.
        /// </summary>
        static Queue<string> _pending = new Queue<string>(); // 按钮只入队, 下一帧 Idle 再派发
        static readonly object _lock = new object();
        /// <summary>
        /// Held in a static field so the delegate handed to native code stays reachable and is not
        /// collected while the toolbox can still call it.
        /// </summary>
        static readonly ToolboxNative.ClickFn _click = OnClick;

        // ---------------- 泊坞窗注册 ----------------
        #region PanelOwnership
        // 当前挂着子窗的宿主壳；旧壳退场时对不上就不动。
        static AcuteToolboxPanel _owner;

        /// <summary>插件在 OnLoad 里调一次。</summary>
        public static void Register(PlugIn plugin)
        {
            // Idempotent: a second call or a null plugin does nothing, and the crash hook is
            // installed only after this check passes.
            if (_registered || plugin == null) return;
            HookCrashLog();
            try
            {
                // If this throws, _registered stays false, so Open falls back to the floating
                // native window and AutoOpenAfterInstall does nothing.
                Panels.RegisterPanel(plugin, typeof(AcuteToolboxPanel), Title, PanelIcon());
                _registered = true;
                AcuteLog.Write("  工具箱    泊坞窗已注册 " + typeof(AcuteToolboxPanel).GUID.ToString("D"));
            }
            catch (Exception ex)
            {
                // 注册失败只单独降级，不影响插件其余部分。
                AcuteLog.Write("  工具箱    泊坞窗注册失败(改用浮窗) " + ex.Message);
            }
        }

        /// <summary>把托管侧的未处理异常写进日志。</summary>
        static void HookCrashLog()
        {
            // _crashHooked makes this run once, so repeated calls never stack duplicate handlers.
            if (_crashHooked) return;
            _crashHooked = true;
            try
            {
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    // Logging failures are swallowed inside the handlers so a broken log cannot
                    // raise a second exception while the first is being reported.
                    try { AcuteLog.Write("  ★托管未处理异常(进程要没了) " + e.ExceptionObject?.ToString()); } catch { }
                };
                Application.ThreadException += (s, e) =>
                {
                    try { AcuteLog.Write("  ★UI 线程未处理异常 " + e.Exception?.ToString()); } catch { }
                };
            }
            catch { }
        }
        static bool _crashHooked;

        /// <summary>读 DLL 目录下的 Acute2.ico 作面板图标。拿不到就返回 null = Rhino 的默认图标。</summary>
        static Icon PanelIcon()
        {
            try
            {
                string dir = ToolboxNative.DllDir;
                // DllDir is empty until the native library is loaded, so it is loaded here just to
                // learn the folder; a load error is ignored and ends in the null icon.
                if (string.IsNullOrEmpty(dir)) { string er; ToolboxNative.EnsureLoaded(out er); dir = ToolboxNative.DllDir; }
                if (!string.IsNullOrEmpty(dir))
                {
                    string p = System.IO.Path.Combine(dir, "Acute2.ico");
                    if (System.IO.File.Exists(p)) return new Icon(p, Panels.IconSizeInPixels);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// 装好/升级后首次启动：记下的版本和当前不同，就在下一次 Idle 自动打开一次泊坞窗并记下版本。
        /// 同一版本不再自动打开，日常开关仍归用户。
        /// </summary>
        public static void AutoOpenAfterInstall(string version)
        {
            // Needs a registered panel to open; an empty version never triggers the automatic
            // open.
            if (!_registered || string.IsNullOrEmpty(version)) return;
            try
            {
                string statePath = StatePath();
                string last = null;
                try { if (System.IO.File.Exists(statePath)) last = System.IO.File.ReadAllText(statePath).Trim(); } catch { }
                // Ordinal match against the stored text: stored 1.2 with current 1.2 returns here,
                // while 1.3 continues. A missing or unreadable file leaves last null, which never
                // matches.
                if (string.Equals(last, version, StringComparison.Ordinal)) return; // 同一版不重开，用户关了就是关了
                EventHandler once = null;
                // The handler removes itself before doing anything, so it fires on exactly one
                // Idle event after this call.
                once = (s, e) =>
                {
                    RhinoApp.Idle -= once;
                    // The version is recorded before opening, so a failed open is not retried on
                    // the next start.
                    try { System.IO.File.WriteAllText(statePath, version); } catch { }
                    try { Rhino.UI.Panels.OpenPanel(typeof(AcuteToolboxPanel).GUID); AcuteLog.Write("  工具箱    装完首启，自动打开一次(版本 " + version + ")"); }
                    catch (Exception ex) { AcuteLog.Write("  工具箱    首启自动打开失败 " + ex.Message); }
                };
                RhinoApp.Idle += once;
            }
            catch (Exception ex) { AcuteLog.Write("  工具箱    首启检查失败 " + ex.Message); }
        }

        static string StatePath()
        {
            // Creates the ini folder under AcuteLog.Root on demand; a failure here shows up later
            // as a failed read or write of the flag file, and both of those are caught.
            string d = System.IO.Path.Combine(AcuteLog.Root, "ini");
            try { System.IO.Directory.CreateDirectory(d); } catch { }
            return System.IO.Path.Combine(d, "toolbox_state.txt");
        }
        #endregion

        /// <summary>打开/收起停靠窗。</summary>
        public static bool Open()
        {
            string err;
            // The native library must load before either the docked or the floating path; its
            // error text goes to a message box.
            if (!ToolboxNative.EnsureLoaded(out err)) { Dialogs.ShowMessage(err, Title); return false; }

            // Docked mode only toggles visibility; the native child is created later by the panel
            // shell through Attach.
            if (_registered)
            {
                Guid id = typeof(AcuteToolboxPanel).GUID;
                bool shown = Panels.IsPanelVisible(id);
                AcuteLog.Write("  工具箱    AcuteBox -> " + (shown ? "收起" : "打开"));
                if (shown) Panels.ClosePanel(id); else Panels.OpenPanel(id);
                return true;
            }

            // Floating mode installs the Idle hook itself, since no panel shell will call Attach;
            // a native return of 0 means the window could not be opened.
            HookIdle();
            int ok = ToolboxNative.AcuteRunToolboxWindow(SpecUtf8(), _click, IntPtr.Zero, RhinoApp.MainWindowHandle());
            if (ok == 0) RhinoApp.WriteLine("Acute 工具箱：面板打开失败。");
            return ok != 0;
        }

        /// <summary>快速查询——敲字过滤工具，回车运行（命令 AcuteFind）。</summary>
        public static bool QuickSearch()
        {
            string err;
            if (!ToolboxNative.EnsureLoaded(out err)) { Dialogs.ShowMessage(err, Title); return false; }
            HookIdle();
            // Uses the same spec and click callback as the toolbox, so a chosen entry is queued
            // and run like a button click; nonzero means success.
            return ToolboxNative.AcuteRunQuickSearch(SpecUtf8(), _click, IntPtr.Zero, RhinoApp.MainWindowHandle()) != 0;
        }


        // ---------------- 泊坞窗的壳调用这里 ----------------

        internal static bool IsOwner(AcuteToolboxPanel p) { return ReferenceEquals(_owner, p); }

        /// <summary>泊坞窗的壳被建出来了。</summary>
        internal static IntPtr Attach(AcuteToolboxPanel host)
        {
            string err;
            if (!ToolboxNative.EnsureLoaded(out err))
            {
                RhinoApp.WriteLine("Acute 工具箱：" + err);
                AcuteLog.Write("  工具箱    挂载失败, " + err);
                return IntPtr.Zero;
            }
            // Hooked before the child exists so queued clicks are dispatched as soon as the panel
            // is live.
            HookIdle();
            try
            {
                IntPtr parent = host.Handle;
                AcuteLog.Write("  工具箱    准备挂载 parent=0x" + parent.ToString("X"));
                IntPtr child = ToolboxNative.AcuteToolboxAttach(parent, SpecUtf8(), _click, IntPtr.Zero);
                // Ownership is taken only when the native side returned a child; a zero handle
                // leaves no owner, so a later Detach from this shell does nothing.
                _owner = child == IntPtr.Zero ? null : host;
                AcuteLog.Write("  工具箱    挂载 parent=0x" + parent.ToString("X") + " child=0x" + child.ToString("X"));
                return child;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Acute 工具箱：面板挂载失败 " + ex.Message);
                AcuteLog.Write("  工具箱    挂载异常 " + ex);
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Rhino 的泊坞窗壳要没了，摘下子窗。
        /// <see cref="_owner"/> 对不上就什么都不做：面板已经挂到新壳里了。
        /// </summary>
        internal static void Detach(AcuteToolboxPanel host, string why)
        {
            // When Rhino moves the panel, the new shell's Attach has already replaced _owner, so
            // the old shell's teardown must not pull the child out of the new one.
            if (!IsOwner(host))
            {
                AcuteLog.Write("  工具箱    旧壳退场(" + why + "), 面板已经在新壳里了 -> 不动");
                return;
            }
            // Cleared before the native call so ownership is dropped even if detaching throws.
            _owner = null;
            AcuteLog.Write("  工具箱    准备摘下(" + why + ")");
            try { ToolboxNative.AcuteToolboxDetach(); AcuteLog.Write("  工具箱    摘下完成(留着下次用)"); }
            catch (Exception ex) { AcuteLog.Write("  工具箱    摘下异常 " + ex.Message); }
        }

        internal static void Destroy()
        {
            _owner = null;
            // Unlike Detach, this ignores ownership and tears the native panel down, swallowing
            // any error.
            try { ToolboxNative.AcuteDestroyToolboxPanel(); } catch { }
        }

        // ---------------- 配色：跟随 Rhino ----------------

        static int PanelColorRgb()
        {
            try
            {
                // 取停靠窗底色；暗色模式下它若仍是亮色，改用视口标题色，那也亮就用固定深灰。
                System.Drawing.Color c = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.PanelBackground, true);
                // A light panel colour is rejected only in dark mode; in light mode the panel
                // background is used as is.
                if (IsLight(c) && RhinoIsDark())
                {
                    System.Drawing.Color alt = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.ActiveViewportTitle, true);
                    c = (IsLight(alt) ? System.Drawing.Color.FromArgb(43, 43, 43) : alt);
                }
                // Packed as 0xRRGGBB, so (43,43,43) gives 0x2B2B2B; a packed colour is never
                // negative, which leaves -1 free to mean no colour.
                return (c.R << 16) | (c.G << 8) | c.B;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Weighted brightness out of 255 with weights summing to 1000: white gives 255 and counts
        /// as light, (43,43,43) gives 43 and counts as dark.
        /// </summary>
        static bool IsLight(System.Drawing.Color c) { return (299 * c.R + 587 * c.G + 114 * c.B) / 1000 >= 128; }

        /// <summary>
        /// 现在 Rhino 是不是处在暗色模式：先问 Rhino，问不出来就看文字色是不是亮的。
        /// </summary>
        static bool RhinoIsDark()
        {
            // Each probe catches its own exception, so the text-colour check still runs if the
            // first fails, and the last resort is false, meaning not dark.
            try { if (Rhino.Runtime.HostUtils.RunningInDarkMode) return true; } catch { }
            try { return IsLight(Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextEnabled, true)); }
            catch { return false; }
        }

        /// <summary>面板底色(取不到就用系统控件色)；壳自己的 BackColor 也用它。</summary>
        internal static System.Drawing.Color PanelColor()
        {
            int rgb = PanelColorRgb();
            // A negative value means PanelColorRgb failed; otherwise the packed value is split
            // back into its three bytes.
            return rgb < 0 ? System.Drawing.SystemColors.Control : System.Drawing.Color.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
        }

        // ---------------- 组装规格 ----------------

        static string J(string s) // JSON 串转义（中文原样出，工具箱那边按 UTF-8 读）
        {
            // Null and empty both yield an empty string, so missing fields become empty JSON
            // strings.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new System.Text.StringBuilder(s.Length + 8);
            foreach (char ch in s)
            {
                // Only quote and backslash are escaped, so a"b becomes a\"b; control characters
                // below 0x20 become a space, which keeps a tip containing a newline valid JSON.
                if (ch == '"' || ch == '\\') { sb.Append('\\').Append(ch); }
                else if (ch < 0x20) { sb.Append(' '); }
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        static string ShortOf(string cat) // 折叠行只放得下两个字
        {
            switch (cat)
            {
                case "线工具": return "线条";
                case "面工具": return "曲面";
                case "实体工具": return "实体";
                case "编辑工具": return "编辑";
                case "对齐分布": return "对齐";
                case "标注工具": return "标注";
                case "展开工具": return "展开";
                case "文字工具": return "文字";
                case "方通型材": return "型材";
                case "VIP功能": return "VIP";
                case "导出文件": return "导出";
                // Unmapped categories longer than two characters are cut to their first two;
                // shorter, empty or null names pass through unchanged.
                default: return (!string.IsNullOrEmpty(cat) && cat.Length > 2) ? cat.Substring(0, 2) : cat;
            }
        }

        static string Spec()
        {
            int rgb = PanelColorRgb();
            // Every rebuild updates _skin, so after one reload for a new colour OnIdle stops
            // reloading until the colour changes again.
            _skin = rgb; // 记下这次用的底色：Rhino 的外观变了，OnIdle 才知道要重载
            var sb = new System.Text.StringBuilder(8192);
            sb.Append("{\"lang\":\"zh\",\"title\":\"").Append(J(Title)).Append('"');
            // When the colour cannot be read, the skin key is left out of the spec entirely.
            if (rgb >= 0) sb.Append(",\"skin\":\"#").Append(rgb.ToString("x6")).Append('"');
            sb.Append(",\"compact\":1");
            sb.Append(",\"groups\":[");

            // 图标：插件目录下 icons 里的 PNG；取不到目录就只显示文字。
            string icons = "";
            // A failure leaves icons empty, and every item is then emitted without an icon path.
            try { icons = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(AcuteToolbox).Assembly.Location) ?? "", "icons"); } catch { }
            // 底色够暗且有 icons\dark 就换用那份图标(判暗用上面同款亮度公式, 阈值 128)。
            if (icons.Length > 0 && rgb >= 0)
            {
                // Same weights as IsLight: for 0x2B2B2B this is 43, below 128, so icons\dark is
                // used if that folder exists.
                int lum = (((rgb >> 16) & 255) * 299 + ((rgb >> 8) & 255) * 587 + (rgb & 255) * 114) / 1000;
                string alt = System.IO.Path.Combine(icons, "dark");
                if (lum < 128 && System.IO.Directory.Exists(alt)) icons = alt;
            }

            string cur = null;
            bool firstGroup = true, firstItem = true;
            var items = AcuteToolboxTable.Items;
            for (int i = 0; i < items.Length; i++)
            {
                var it = items[i];
                if (it.MenuOnly != 0) continue; // 菜单专属：不在工具箱里露面
                // 相邻两项同组同图标时并成一个按钮：前一项是 cmd，后一项作 rcmd。
                AcuteToolboxTable.Item? rit = null;
                // Pairing needs both items visible in the toolbox, in the same category, with the
                // same non-empty icon. The i++ consumes the partner, so three equal neighbours
                // give one pair and one single button.
                if (i + 1 < items.Length && items[i + 1].MenuOnly == 0
                    && items[i + 1].Cat == it.Cat && items[i + 1].Icon == it.Icon
                    && !string.IsNullOrEmpty(it.Icon)) { rit = items[i + 1]; i++; }
                // A group opens whenever the category differs from the previous emitted item, so a
                // category that reappears after another starts a second group with the same title.
                if (cur == null || it.Cat != cur)
                {
                    if (cur != null) sb.Append("]}"); // 收住前一组
                    if (!firstGroup) sb.Append(',');
                    sb.Append("{\"title\":\"").Append(J(it.Cat)).Append('"');
                    sb.Append(",\"short\":\"").Append(J(ShortOf(it.Cat))).Append('"');
                    if (it.Cat == "固定按钮") sb.Append(",\"pinned\":1");
                    sb.Append(",\"items\":[");
                    cur = it.Cat;
                    firstGroup = false;
                    firstItem = true;
                }
                if (!firstItem) sb.Append(',');
                firstItem = false;
                sb.Append("{\"cmd\":\"").Append(J(it.Script)).Append('"')
                  .Append(",\"label\":\"").Append(J(it.Label)).Append('"')
                  .Append(",\"tip\":\"").Append(J(it.Tip)).Append('"')
                  .Append(",\"tier\":\"normal\"");
                if (icons.Length > 0 && !string.IsNullOrEmpty(it.Icon))
                    sb.Append(",\"icon\":\"").Append(J(System.IO.Path.Combine(icons, it.Icon + ".png").Replace('\\', '/'))).Append('"');
                if (it.Primary != 0) sb.Append(",\"primary\":1");
                sb.Append(",\"iconOnly\":1");
                if (rit != null)
                    sb.Append(",\"rcmd\":\"").Append(J(rit.Value.Script)).Append('"')
                      .Append(",\"rlabel\":\"").Append(J(rit.Value.Label)).Append('"');
                sb.Append('}');
            }
            // The last group is closed only if at least one item was emitted; an empty table
            // yields an empty groups array.
            if (cur != null) sb.Append("]}");
            sb.Append("]}");
            return sb.ToString();
        }

        static byte[] SpecUtf8()
        {
            byte[] r = System.Text.Encoding.UTF8.GetBytes(Spec());
            // The new array is one byte longer than the text, and that untouched zero byte
            // terminates the string for the native reader.
            byte[] z = new byte[r.Length + 1];
            Buffer.BlockCopy(r, 0, z, 0, r.Length);
            return z;
        }

        // ---------------- 回调 ----------------

        internal static void Run(string script) // 等于在命令行敲这一串
        {
            // Shares the queue with button clicks, so scripts from code and from the toolbox run
            // in arrival order.
            if (string.IsNullOrEmpty(script)) return;
            lock (_lock) { _pending.Enqueue(script); }
            // This may run before any toolbox was opened, so it installs the Idle hook itself,
            // which OnClick does not.
            HookIdle();
        }

        static void OnClick(IntPtr ctx, string cmd)
        {
            // Empty commands are dropped so RunScript never receives an empty string.
            if (string.IsNullOrEmpty(cmd)) return;
            lock (_lock) { _pending.Enqueue(cmd); } // 按钮回调里不直接派发，排队等 Idle
        }

        static void HookIdle()
        {
            // _idleHooked keeps OnIdle subscribed exactly once; it is never unsubscribed.
            if (_idleHooked) return;
            RhinoApp.Idle += OnIdle;
            _idleHooked = true;
        }

        static int _skin = -1; // 上次组装规格时的底色（-1 = 还没拿到过）
        static int _skinCheckTick;

        static void OnIdle(object sender, EventArgs e)
        {
            // _busy blocks re-entry while RunScript is still running a previous command, so queued
            // commands never nest.
            if (_busy) return;
            string s = null;
            // Only one command is taken per Idle event; the rest stay queued for later passes.
            lock (_lock) { if (_pending.Count > 0) s = _pending.Dequeue(); }
            if (s == null)
            {
                // 没有待派发的命令时，每 2 秒看一次底色：Rhino 换了外观就重载工具箱。
                if (unchecked(Environment.TickCount - _skinCheckTick) >= 2000)
                {
                    _skinCheckTick = Environment.TickCount;
                    int now = PanelColorRgb();
                    // An unreadable colour (-1) never triggers a reload; SpecUtf8 rebuilds the
                    // spec and stores the new colour in _skin.
                    if (now >= 0 && now != _skin)
                    {
                        try { ToolboxNative.AcuteToolboxReload(SpecUtf8()); } catch { }
                    }
                }
                return;
            }
            _busy = true;
            // The false argument runs the script without echoing it to the command line.
            try { RhinoApp.RunScript(s, false); }
            catch (Exception ex) { RhinoApp.WriteLine("Acute 工具箱：" + ex.Message); }
            finally { _busy = false; }
        }
    }

    // ============================================================
    /// <summary>
    /// 泊坞窗的本体：一个空的 UserControl 壳，把原生的工具箱窗以子窗塞进去。
    /// 停靠、拖拽、关闭都归 Rhino 管。
    /// </summary>
    [Guid("2c38d7ab-e846-4cd2-9b24-04b357f4ac55")]
    public class AcuteToolboxPanel : UserControl, IPanel
    {
        /// <summary>
        /// Set by DetachOnce, so WM_DESTROY and OnHandleDestroyed, which both arrive during one
        /// teardown, detach only once.
        /// </summary>
        bool _detached;
        const int WM_DESTROY = 0x0002;
        const int WM_NCDESTROY = 0x0082;

        public AcuteToolboxPanel()
        {
            // 颜色跟着 Rhino，构造时就拿当前底色。
            try { BackColor = AcuteToolbox.PanelColor(); } catch { }
            // 整块自己画底，边缘不漏系统色。
            SetStyle(ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
        }

        /// <summary>
        /// True while one BeginInvoke host fix is pending, so repeated requests collapse into one.
        /// </summary>
        bool _fixQueued;
        /// <summary>
        /// Each of these two warnings in LayoutChild is logged at most once per panel instance.
        /// </summary>
        bool _warnedDead;
        bool _warnedMoved;

        protected override void WndProc(ref Message m)
        {
            // Detaching here happens before base processing, while the child window still exists
            // under this handle.
            if (m.Msg == WM_DESTROY)
            {
                AcuteLog.Write("  工具箱    收到 WM_DESTROY(壳要没了) hwnd=0x" + Handle.ToString("X"));
                DetachOnce("WM_DESTROY");
            }
            else if (m.Msg == WM_NCDESTROY)
            {
                AcuteLog.Write("  工具箱    收到 WM_NCDESTROY");
            }
            base.WndProc(ref m);
        }

        void DetachOnce(string why)
        {
            if (_detached) return;
            _detached = true;
            // Cleared first so LayoutChild and any pending host fix no longer touch the old child.
            _child = IntPtr.Zero;
            _hostFix.Restore(); // 把改过的 ScrollViewer 还原
            AcuteToolbox.Detach(this, why);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // A recreated handle resets the flag so the shell can detach again later, and Attach
            // hands the new handle to the native side as parent.
            _detached = false;
            _child = AcuteToolbox.Attach(this);
            LayoutChild();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            DetachOnce("OnHandleDestroyed");
            base.OnHandleDestroyed(e);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            LayoutChild();
        }

        IntPtr _child = IntPtr.Zero; // 子窗句柄；摘下时清零

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool MoveWindow(IntPtr hWnd, int x, int y, int w, int h, bool repaint);

        [DllImport("user32.dll")]
        static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern IntPtr GetParent(IntPtr hWnd);

        readonly ToolboxHostFix _hostFix = new ToolboxHostFix();

        void QueueHostFix()
        {
            // 排到消息队列里，等这一轮布局落定再修
            if (_fixQueued || !IsHandleCreated) return;
            _fixQueued = true;
            try
            {
                // The callback rechecks the handle and _detached because the panel may be torn
                // down before the queued call runs.
                BeginInvoke(new System.Action(() =>
                {
                    _fixQueued = false;
                    if (IsHandleCreated && !_detached) _hostFix.Apply(Handle, _child);
                }));
            }
            catch { _fixQueued = false; }
        }

        void LayoutChild()
        {
            if (_child == IntPtr.Zero) return;
            // A dead handle is never resized; the warning is logged only the first time.
            if (!IsWindow(_child))
            {
                if (!_warnedDead) { _warnedDead = true; AcuteLog.Write("  工具箱    ⚠子窗句柄已失效 child=0x" + _child.ToString("X")); }
                return;
            }
            IntPtr actualParent = GetParent(_child);
            // A changed parent is only logged; the child is still resized below.
            if (actualParent != Handle && !_warnedMoved)
            {
                _warnedMoved = true;
                AcuteLog.Write("  工具箱    ⚠子窗的爹变了: 现在是 0x" + actualParent.ToString("X") + ", 我们是 0x" + Handle.ToString("X"));
            }
            var sz = ClientSize;
            // Zero or negative size skips both the resize and the host fix.
            if (sz.Width <= 0 || sz.Height <= 0) return;
            // Fills the whole client area from origin 0,0.
            MoveWindow(_child, 0, 0, sz.Width, sz.Height, true);
            QueueHostFix(); // 尺寸变了，落定后修一次宿主
        }

        public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
        {
            // Every show reapplies the host fix once layout has settled.
            QueueHostFix();
        }

        public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
        {
            // Hiding or closing gives the outer ScrollViewer its original scroll bar settings
            // back.
            _hostFix.Restore();
        }

        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
        {
            _hostFix.Restore();
        }
    }

    /// <summary>命令 AcuteBox：打开/收起工具箱。</summary>
    [Guid("49a25993-9147-47e7-977f-74d350156f11")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmdToolbox : Command
    {
        public override string EnglishName { get { return "AcuteBox"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Success or failure follows Open, which already reported load and open errors to the
            // user.
            return AcuteToolbox.Open() ? Result.Success : Result.Failure;
        }
    }
}
