using System;
using System.IO;
using Rhino.ApplicationSettings;
using Xunit;

namespace Acute.Tests
{
    public class AcuteKeysTests
    {
        /// <summary>Where AcuteKeys keeps its store, spelt as the code spells it.</summary>
        static readonly string Store = Path.Combine(@"C:\Acute\Rhino\ini", "second_keys.ini");

        [Fact]
        public void SavingSecondKeysAddsAndRepointsAliasesAndWritesTheStore()
        {
            Host.NewDoc();
            if (File.Exists(Store)) File.Delete(Store);
            CommandAliasList.Delete("K7");
            CommandAliasList.Delete("K8");
            CommandAliasList.Add("K8", "_Line");
            // The dialog hands back one key per row of AcuteAliases.Table: ac001 BatchOffset, ac002 BatchSetXYZ.
            Environment.SetEnvironmentVariable("ACUTE_ENGINE_TEXT", "K7\tK8");
            var output = Host.Run(Acute.Cmd.AcuteKeys.Entry.Run);
            Assert.Contains("新增/更新 2 个", output);
            Assert.Equal("_BatchOffset", CommandAliasList.GetMacro("K7"));
            Assert.Equal("_BatchSetXYZ", CommandAliasList.GetMacro("K8"));
            Assert.True(File.Exists(Store), "second_keys.ini not written; " + output);
            Assert.Equal(new[] { "[SecondKeys]", "BatchOffset=K7", "BatchSetXYZ=K8" }, File.ReadAllLines(Store));
            // Swapping the two keys leaves each command with the other's key.
            Environment.SetEnvironmentVariable("ACUTE_ENGINE_TEXT", "K8\tK7");
            Host.Run(Acute.Cmd.AcuteKeys.Entry.Run);
            Assert.Equal("_BatchSetXYZ", CommandAliasList.GetMacro("K7"));
            Assert.Equal("_BatchOffset", CommandAliasList.GetMacro("K8"));
        }

        [Fact]
        public void StoreParsingSkipsCommentsSectionsBlanksAndKeepsTheLastKey()
        {
            Host.NewDoc();
            File.WriteAllText(Store, "[SecondKeys]\n; SmartDim=Z1\n\n=Q9\nnoequals\n BatchOffset = K1 \nbatchoffset=K2\nSmartDim=\nAutoFrame=F5\nGone=G1\n");
            // No ACUTE_ENGINE_TEXT: the dialog hands back the keys it was given, so nothing changes.
            var output = Host.Run(Acute.Cmd.AcuteKeys.Entry.Run);
            Assert.Contains("新增/更新 0 个，移除 0 个，保持 2 个", output);
            Assert.Equal(new[] { "[SecondKeys]", "AutoFrame=F5", "BatchOffset=K2" }, File.ReadAllLines(Store));
        }
    }
}
