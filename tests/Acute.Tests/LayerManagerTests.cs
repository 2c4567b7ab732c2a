/*
 * Checks the layer panel's actions through LmCmd.Execute with LayerManIO inputs, the typed
 * -LayerManager command, and LqStore, which saves and restores quick layer-switch aliases in the
 * host's CommandAliasList. Host.NewDoc does not reset the alias list, so each test deletes the
 * alias names it depends on before it saves.
 */
using System;
using System.Linq;
using Acute.Cmd.LayerManager;
using Rhino.ApplicationSettings;
using Xunit;

namespace Acute.Tests
{
    public class LayerManagerTests
    {
        /// <summary>
        /// Builds the panel input with only the fields an action reads; rows holds layer indexes
        /// written as text.
        /// </summary>
        static LayerManNative.LayerManIO Io(string name = null, string target = null, string rows = null, int setCurrent = 0)
            => new LayerManNative.LayerManIO { name = name, target = target, rows = rows, setCurrent = setCurrent };

        [Fact]
        public void PanelActionsMakeSwitchHideLockMoveAndPurgeLayers()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 10,10");
            // setCurrent 1 makes the newly made layer current as well.
            Assert.False(LmCmd.Execute(doc, LmAct.MakeLayer, Io("A", setCurrent: 1)).Error);
            int a = doc.Layers.FindByFullPath("A", -1);
            Assert.Equal(a, doc.Layers.CurrentLayerIndex);
            Host.Type("_SelAll");
            // Target B does not exist yet; the lookup that follows shows the action created it and
            // moved the selected rectangle onto it.
            Assert.False(LmCmd.Execute(doc, LmAct.SelToTarget, Io(target: "B")).Error);
            int b = doc.Layers.FindByFullPath("B", -1);
            Assert.Equal(b, doc.Objects.Single().Attributes.LayerIndex);
            LmCmd.Execute(doc, LmAct.RowHide, Io(rows: b.ToString()));
            LmCmd.Execute(doc, LmAct.RowLock, Io(rows: b.ToString()));
            Assert.False(doc.Layers[b].IsVisible);
            Assert.True(doc.Layers[b].IsLocked);
            // For SetCurrent the layer is passed in the name field.
            LmCmd.Execute(doc, LmAct.SetCurrent, Io("0"));
            Assert.Equal(doc.Layers.FindByFullPath("0", -1), doc.Layers.CurrentLayerIndex);
            // Purging removes A, which is left empty after the move, and keeps B, which holds the
            // rectangle; the message names A.
            Assert.Contains("A", LmCmd.Execute(doc, LmAct.PurgeEmpty, Io()).Message);
            Assert.True(doc.Layers.FindByFullPath("A", -1) < 0);
            Assert.Equal(b, doc.Layers.FindByFullPath("B", -1));
        }

        [Fact]
        public void QuickCommandTypedSwitchesToItsLayer()
        {
            var doc = Host.NewDoc();
            // Registered under LayerManager, so both the typed -LayerManager and the aliases'
            // macros reach the tool.
            Host.Behind("LayerManager", Acute.Cmd.LayerManager.Entry.Run);
            // A nested path; the current-index check shows the layer Parts::Cut was found or made
            // and then switched to.
            Host.Type("_-LayerManager Parts::Cut");
            Assert.Equal(doc.Layers.FindByFullPath("Parts::Cut", -1), doc.Layers.CurrentLayerIndex);
            CommandAliasList.Delete("D1");
            Assert.False(LqStore.Save("D1\t0\n").Error);
            // Typing the alias runs its macro and switches back to layer 0.
            Host.Type("D1");
            Assert.Equal(doc.Layers.FindByFullPath("0", -1), doc.Layers.CurrentLayerIndex);
        }

        // ---- rules: LqStore ----

        [Fact]
        public void SaveSkipsBadRowsAndDropsOnlyItsOwnOldAliases()
        {
            // D9 is first saved as one of the store's own aliases, and X1 is made an alias of
            // another command.
            CommandAliasList.Delete("D9");
            LqStore.Save("D9\tOld\n");
            CommandAliasList.Delete("X1");
            CommandAliasList.Add("X1", "_Line");
            // The rows are a valid D1, a malformed D-2, d1 differing from D1 only in case, X1
            // already taken, D3 with an empty layer, and a blank line.
            var r = LqStore.Save("D1\t0\nD-2\tA\nd1\tB\nX1\tC\nD3\t\n\n");
            // Error is true even though one row was saved: the message counts the saved rows and
            // lists each rejected row with its reason in parentheses.
            Assert.True(r.Error);
            Assert.Contains("存了 1 个", r.Message);
            foreach (var bad in new[] { "D-2(", "d1(重复了)", "X1(已是别的命令的别名)", "D3(" }) Assert.Contains(bad, r.Message);
            Assert.Equal("_-LayerManager \"0\"", CommandAliasList.GetMacro("D1"));
            Assert.Equal("_Line", CommandAliasList.GetMacro("X1"));
            // D9 from the earlier save is gone, because a save replaces the store's own aliases,
            // while X1 keeps its _Line macro.
            Assert.Null(CommandAliasList.GetMacro("D9"));
            Assert.Equal("D1\t0\n", LqStore.PanelData());
        }

        [Fact]
        public void RestoreAddsMissingAliasesAndLeavesTakenNamesAlone()
        {
            CommandAliasList.Delete("D2");
            LqStore.Save("D1\t0\nD2\tA\n");
            CommandAliasList.Delete("D1");
            CommandAliasList.SetMacro("D2", "_Circle");
            // Only D1 was missing, so Restore returns 1; D2 now holds another macro and is left as
            // it is.
            Assert.Equal(1, LqStore.Restore());
            Assert.Equal("_-LayerManager \"0\"", CommandAliasList.GetMacro("D1"));
            Assert.Equal("_Circle", CommandAliasList.GetMacro("D2"));
        }
    }
}
