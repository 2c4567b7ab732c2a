using System;
using System.Linq;
using Rhino;
using Xunit;

namespace Acute.Tests
{
    public class AutoFrameTests
    {
        [Fact]
        public void TwoPickedGroupsGetFramesOnTheFrameLayer()
        {
            var doc = Host.NewDoc();
            Host.Type("_Rectangle 0,0 1000,500");
            Host.Type("_Rectangle 3000,0 3300,200");
            Host.Behind("AutoFrame", Acute.Cmd.AutoFrame.Entry.Run);
            Environment.SetEnvironmentVariable("ACUTE_ENGINE_ACTIONS", "1,10");
            var output = Host.Type("AutoFrame", "1", "2", "", "");
            Console.WriteLine(output);
            int frameLayer = doc.Layers.FindByFullPath("图框", -1);
            Assert.True(frameLayer >= 0, output);
            Assert.True(doc.Objects.Count(o => o.Attributes.LayerIndex == frameLayer) > 2, output);
        }
    }
}
