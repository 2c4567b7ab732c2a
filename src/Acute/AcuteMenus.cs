/*
 * Builds a Win32 popup menu from the toolbox table at the cursor, runs the chosen entry's script,
 * and launches the companion settings program. Fill appends one item per table entry of a category
 * and adds its script to a shared list. The script's 1-based position in that list becomes the
 * menu command id, so Show can map TrackPopupMenuEx's return value straight back to a script. Show
 * either fills a single menu or builds a cascade with one submenu per table menu, and it always
 * destroys the handles it created. The two command classes are thin prompts that call Show and
 * OpenSettings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Acute
{
    /// <summary>
    /// 在鼠标处弹出一个跟随光标的级联菜单。
    ///
    /// 用 TrackPopupMenuEx：它是操作系统自己的菜单，不依赖 Rhino 的弹出菜单。
    ///
    /// 选中项后执行对应的脚本。
    /// </summary>
    internal static class AcuteMenus
    {
        private const uint MF_STRING = 0x0000, MF_POPUP = 0x0010, MF_SEPARATOR = 0x0800;
        private const uint TPM_LEFTALIGN = 0x0000, TPM_TOPALIGN = 0x0000, TPM_RIGHTBUTTON = 0x0002,
                           TPM_RETURNCMD = 0x0100, WM_NULL = 0x0000;

        [DllImport("user32.dll")] private static extern IntPtr CreatePopupMenu();
        [DllImport("user32.dll")] private static extern bool DestroyMenu(IntPtr hMenu);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool AppendMenuW(IntPtr hMenu, uint flags, UIntPtr idOrSubMenu, string text);
        [DllImport("user32.dll")] private static extern int TrackPopupMenuEx(IntPtr hMenu, uint flags, int x, int y, IntPtr hwnd, IntPtr tpm);
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT pt);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool PostMessageW(IntPtr hwnd, uint msg, IntPtr w, IntPtr l);

        /// <summary>
        /// Matches the Win32 POINT layout that GetCursorPos fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }

        /// <summary>脚本首段对应的快捷键代码；显示在菜单条目右侧提示区。</summary>
        private static string CodeOf(string script)
        {
            // Example: "! _Line 3" loses its leading "!", space and underscore, and is cut at the
            // first space to "Line". The result is the Item1 of the first alias entry whose Item2
            // equals Line, ignoring case; with no match the result is null and no hint is shown.
            var s = (script ?? "").TrimStart('!', ' ', '_', '-');
            int sp = s.IndexOf(' ');
            if (sp > 0) s = s.Substring(0, sp);
            foreach (var a in AcuteAliases.Table)
                if (string.Equals(a.Item2, s, StringComparison.OrdinalIgnoreCase)) return a.Item1;
            return null;
        }

        private static void Fill(IntPtr hMenu, string cat, List<string> scripts)
        {
            foreach (var it in AcuteToolboxTable.Items)
            {
                if (it.Cat != cat) continue;
                // An entry with a nonzero MenuOnly gets a separator placed before it.
                if (it.MenuOnly != 0) AppendMenuW(hMenu, MF_SEPARATOR, UIntPtr.Zero, null);
                scripts.Add(it.Script);
                var code = CodeOf(it.Script);
                // "&" is doubled so Windows shows it literally instead of reading it as a mnemonic
                // marker. The tab moves the alias code to the right-aligned accelerator column.
                string label = it.Label.Replace("&", "&&") + (code != null ? "\t" + code : "");
                // The id is the script's 1-based position in the shared list. This keeps ids
                // unique across all submenus and keeps any id from being 0, which TrackPopupMenuEx
                // returns when the menu is dismissed.
                AppendMenuW(hMenu, MF_STRING, (UIntPtr)(uint)scripts.Count, label);
            }
        }

        /// <summary>弹出 key（菜单标题或键）对应的菜单；key 不匹配则弹出全部菜单的级联菜单。</summary>
        public static bool Show(string key)
        {
            // A key that matches a menu's Key or Title, ignoring case, narrows the menu to that
            // one category. An empty or unknown key leaves only null, and every menu is shown.
            string only = null;
            foreach (var m in AcuteToolboxTable.Menus)
                if (string.Equals(m.Key, key, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(m.Title, key, StringComparison.OrdinalIgnoreCase)) { only = m.Title; break; }

            var scripts = new List<string>();
            var unattachedSubmenus = new List<IntPtr>();
            var hMenu = CreatePopupMenu();
            if (hMenu == IntPtr.Zero) return false;
            try
            {
                if (only != null) Fill(hMenu, only, scripts);
                else
                    foreach (var m in AcuteToolboxTable.Menus)
                    {
                        var sub = CreatePopupMenu();
                        if (sub == IntPtr.Zero) continue;
                        Fill(sub, m.Title, scripts);
                        // Once appended, a submenu belongs to the parent and is destroyed with it.
                        // Only submenus that failed to attach are kept, so finally can destroy
                        // them separately.
                        if (AppendMenuW(hMenu, MF_POPUP, (UIntPtr)(ulong)(long)sub, m.Title)) { }
                        else unattachedSubmenus.Add(sub);
                    }

                // With no items there is nothing to show; the finally block still frees the
                // handles.
                if (scripts.Count == 0) return false;

                // If the cursor position cannot be read, the menu opens at screen point (200,
                // 200).
                POINT pt; if (!GetCursorPos(out pt)) { pt.X = 200; pt.Y = 200; }
                var owner = RhinoApp.MainWindowHandle();
                // The owner is brought to the foreground before tracking and sent WM_NULL
                // afterwards. This is the documented Win32 pattern that lets the menu close when
                // the user clicks outside it.
                SetForegroundWindow(owner);
                // TPM_RETURNCMD makes the call return the chosen id instead of posting WM_COMMAND,
                // so the script runs here after the menu has closed.
                int cmd = TrackPopupMenuEx(hMenu, TPM_LEFTALIGN | TPM_TOPALIGN | TPM_RIGHTBUTTON | TPM_RETURNCMD,
                                           pt.X, pt.Y, owner, IntPtr.Zero);
                PostMessageW(owner, WM_NULL, IntPtr.Zero, IntPtr.Zero);
                if (cmd >= 1 && cmd <= scripts.Count) AcuteToolbox.Run(scripts[cmd - 1]);
                // True is returned even when the user dismissed the menu without choosing
                // anything.
                return true;
            }
            finally
            {
                foreach (var s in unattachedSubmenus) DestroyMenu(s);
                DestroyMenu(hMenu);
            }
        }

        /// <summary>打开 Acute 设置程序。</summary>
        public static bool OpenSettings()
        {
            string exe = AcuteAds.FindExe(false);
            if (exe == null)
            {
                Rhino.UI.Dialogs.ShowMessage("找不到设置程序 Acute.exe。\n正常应装在插件目录下(C:\\Acute\\Rhino\\bin)。", "Acute 设置");
                return false;
            }
            try
            {
                var owner = RhinoApp.MainWindowHandle();
                // The main window handle is passed as an unsigned decimal after --owner, and the
                // program runs with its own folder as the working directory.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
                {
                    Arguments = "--product RHINO --owner " + ((ulong)owner.ToInt64()),
                    UseShellExecute = false,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(exe)
                });
                return true;
            }
            catch (Exception ex) { Rhino.UI.Dialogs.ShowMessage("打开设置失败：" + ex.Message, "Acute 设置"); return false; }
        }
    }

    /// <summary>
    /// 询问要弹出哪个菜单（回车 = 全部），然后在鼠标处弹出。
    /// </summary>
    [System.Runtime.InteropServices.Guid("b0e6c1d4-7a35-4f0e-9c58-3d2a6e91f7a2")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmdMenu : Command
    {
        public override string EnglishName => "AcuteMenu";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var names = new List<string>();
            foreach (var m in AcuteToolboxTable.Menus) names.Add(m.Key);
            var opt = new GetString();
            opt.SetCommandPrompt("菜单 (" + string.Join("/", names.ToArray()) + "，回车=全部)");
            // Pressing Enter gives GetResult.Nothing, which leaves which empty, so Show opens
            // every menu.
            opt.AcceptNothing(true);
            var res = opt.Get();
            if (res == GetResult.Cancel) return Result.Cancel;
            string which = res == GetResult.String ? (opt.StringResult() ?? "").Trim() : "";
            // Failure means Show had no items to display or could not create the menu.
            if (!AcuteMenus.Show(which)) return Result.Failure;
            return Result.Success;
        }
    }

    /// <summary>打开 Acute 设置应用。</summary>
    [System.Runtime.InteropServices.Guid("5c9d27e8-41b6-4e3a-8f70-a6d1c4b95e13")]
    [CommandStyle(Style.ScriptRunner)]
    public class AcuteCmdSettings : Command
    {
        public override string EnglishName => "AcuteSettings";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Failure covers both a settings program that was not found and a launch that failed;
            // the user has already seen a message in either case.
            if (!AcuteMenus.OpenSettings()) return Result.Failure;
            return Result.Success;
        }
    }
}
