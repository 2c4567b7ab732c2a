/*
 * Loads the plug-in through PlugInOnce and runs its menu, search and toolbox commands with
 * PlugInOnce.Exec, after Engine has set the action codes and the text the engine returns. Before
 * each run the test registers the tool command it expects, replacing any Host.Behind registration
 * under that name; the licence message or the key manager's cancel message then shows which tool
 * ran.
 */
using System;
using System.IO;
using System.Linq;
using Acute.Compiled;
using Rhino.Commands;
using Rhino.Runtime;
using Rhino.UI;
using Xunit;

namespace Acute.Tests
{
    /// <summary>The plug-in's ways to every tool from the start: the popup menu, the quick search and the toolbox.</summary>
    public class MenuToolboxTests
    {
        /// <summary>
        /// Sets the action codes and the engine text together; Actions restarts the code list even
        /// when the value is unchanged.
        /// </summary>
        static void Engine(string actions, string text)
        {
            Host.Actions(actions);
            Environment.SetEnvironmentVariable("ACUTE_ENGINE_TEXT", text);
        }

        [Fact]
        public void AcuteMenuRunsThePickedItemOfACategory()
        {
            Host.NewDoc();
            PlugInOnce.Load();
            HostCommandLine.Register(new AcuteCmd_SelectSame());   // undo any Host.Behind("SelectSame")
            // An item's id is its 1-based place among its category's items.
            int id = AcuteToolboxTable.Items.Where(i => i.Cat == "编辑工具").ToList().FindIndex(i => i.Label == "选相同") + 1;
            // FindIndex is 0-based, hence the +1; the item's id is the action code the menu reads.
            Engine(id.ToString(), null);
            Assert.Equal(Result.Success, PlugInOnce.Exec("AcuteMenu edit", out var output));
            // The licence message shows that the picked tool itself was reached.
            Assert.Contains("Acute: 未激活，请输入激活码后使用。", output);
        }

        [Fact]
        public void AcuteFindRunsTheFirstMatchingTool()
        {
            Host.NewDoc();
            PlugInOnce.Load();
            HostCommandLine.Register(new AcuteCmd_AcuteKeys());
            // "acute" matches the commands _AcuteKeys and then _AcuteLicense; the key manager cancels (0).
            Engine("0", "acute");
            Assert.Equal(Result.Success, PlugInOnce.Exec("AcuteFind", out var output));
            Assert.Contains("快捷键管理：已取消。", output);
        }

        [Fact]
        public void AcuteFindWithNoMatchRunsNothing()
        {
            Host.NewDoc();
            PlugInOnce.Load();
            // The text matches no tool, so neither the key manager's message nor a gated tool's
            // licence message may appear.
            Engine("0", "没有这个工具");
            Assert.Equal(Result.Success, PlugInOnce.Exec("AcuteFind", out var output));
            Assert.DoesNotContain("快捷键管理", output);
            Assert.DoesNotContain("未激活", output);
        }

        [Fact]
        public void AcuteBoxOpensTheToolboxAClickRunsItsToolAndAgainClosesIt()
        {
            Host.NewDoc();
            PlugInOnce.Load();
            HostCommandLine.Tick();   // the toolbox's first-start opening, when due, happens here
            var panel = typeof(AcuteToolboxPanel).GUID;
            // Closed first, so the test begins with the panel hidden whatever Tick did.
            if (Panels.IsPanelVisible(panel)) Panels.ClosePanel(panel);
            HostCommandLine.Register(new AcuteCmd_AcuteKeys());
            // Only log text written after this length is checked, which ignores entries from
            // earlier tests.
            int logStart = File.ReadAllText(PlugInOnce.LogPath).Length;
            Engine("0", "快捷键");
            Assert.Equal(Result.Success, PlugInOnce.Exec("AcuteBox", out var output));
            Assert.True(Panels.IsPanelVisible(panel));
            // The child handle's first hex digit must be 1–9 or A–F, so it cannot be zero.
            Assert.Matches(@"工具箱    挂载 parent=0x[0-9A-F]+ child=0x[1-9A-F]", File.ReadAllText(PlugInOnce.LogPath).Substring(logStart));
            Assert.Contains("快捷键管理：已取消。", output);
            // A second AcuteBox toggles the panel closed.
            Assert.Equal(Result.Success, PlugInOnce.Exec("AcuteBox", out _));
            Assert.False(Panels.IsPanelVisible(panel));
            Assert.Contains("工具箱    摘下完成", File.ReadAllText(PlugInOnce.LogPath).Substring(logStart));
        }
    }
}
