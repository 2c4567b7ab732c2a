/*
 * Checks the AutoFrame tool end to end, then the paper-and-scale rules in AfGeom directly. The
 * end-to-end test routes the typed AutoFrame command to its entry through Host.Behind, picks panel
 * actions and two groups, and measures the frame curves and title texts left on the frame layer.
 * The rule tests call PickStandardScale, FormatScaleText, PaperMm and FrameLayoutSpec with plain
 * numbers and compare exact results.
 */
using System;
using System.Linq;
using Acute.Cmd.AutoFrame;
using Rhino;
using Rhino.Geometry;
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
            var (first, second) = (doc.Objects.First(), doc.Objects.Last());
            // Lets the typed AutoFrame below reach Entry.Run; CoreTests registers the gated
            // command again to undo this.
            Host.Behind("AutoFrame", Acute.Cmd.AutoFrame.Entry.Run);
            // Panel: add groups (1), then generate (10); the defaults are A3, automatic orientation, frame scaled.
            Host.Actions("1,10");
            // Each group is picked by its serial number, and the two empty answers end the
            // picking.
            var output = Host.Type("AutoFrame", "" + first.RuntimeSerialNumber, "" + second.RuntimeSerialNumber, "", "");
            int frameLayer = doc.Layers.FindByFullPath("图框", -1);
            Assert.True(frameLayer >= 0, output);
            var onFrame = doc.Objects.Where(o => o.Attributes.LayerIndex == frameLayer).ToList();
            var texts = onFrame.Select(o => o.Geometry).OfType<TextEntity>().Select(t => t.PlainText).ToList();
            Assert.Contains("比例：1 : 3", texts);   // 1000 × 500 on A3 (384 × 235 inside) needs 1 : 3
            Assert.Contains("比例：1 : 1", texts);
            Assert.Contains("页码：2 / 2", texts);
            var boxes = onFrame.Where(o => o.Geometry is Curve).Select(o => o.Geometry.GetBoundingBox(true)).ToList();
            // The 1 : 3 frame is A3 scaled by 3: 420 × 3 = 1260 and 297 × 3 = 891. The 300 × 200
            // group fits A3 at 1 : 1.
            var big = boxes.Single(b => Math.Abs(b.Max.X - b.Min.X - 1260) < 1e-6 && Math.Abs(b.Max.Y - b.Min.Y - 891) < 1e-6);
            Assert.Single(boxes, b => Math.Abs(b.Max.X - b.Min.X - 420) < 1e-6 && Math.Abs(b.Max.Y - b.Min.Y - 297) < 1e-6);
            Assert.True(big.Contains(first.Geometry.GetBoundingBox(true)), output);
        }

        // ---- rules: paper and scale ----

        [Fact]
        public void ScaleIsTheFirstStandardOneThatFits()
        {
            // 1000 / 380 ≈ 2.63 and 600 / 250 = 2.4, so the first standard scale of at least 2.63
            // is 3.
            Assert.Equal(3.0, AfGeom.PickStandardScale(1000, 600, 380, 250, false));
            Assert.Equal(1.0, AfGeom.PickStandardScale(100, 100, 380, 250, false));   // fits: never enlarged
            Assert.Equal(0.2, AfGeom.PickStandardScale(40, 40, 380, 250, true));      // enlarged when allowed
            // 12345000 / 1000 = 12345, beyond the standard table, gives 13000.
            Assert.Equal(13000.0, AfGeom.PickStandardScale(12345000, 1, 1000, 1000, false));   // past the table
            Assert.Equal("1 : 3", AfGeom.FormatScaleText(3));
            Assert.Equal("5 : 1", AfGeom.FormatScaleText(0.2));
        }

        [Fact]
        public void PaperFollowsKindOrientationAndContent()
        {
            AfGeom.PaperMm(5, 0, 250, 180, out var w, out var h);
            Assert.Equal((297.0, 210.0), (w, h));        // automatic: fits 270 × 185 → A4, wide → landscape
            AfGeom.PaperMm(5, 0, 300, 100, out w, out h);
            Assert.Equal((420.0, 297.0), (w, h));        // otherwise A3
            AfGeom.PaperMm(4, 2, 10, 1, out w, out h);
            Assert.Equal((841.0, 1189.0), (w, h));       // A0 forced portrait
            // A3 landscape loses the same 36 across as down after the 26 title height: 420 − 36 =
            // 384, and 297 − 26 − 36 = 235.
            AfGeom.FrameLayoutSpec(420, 297, 0, out var margin, out var titleH, out _, out _, out var availW, out var availH);
            Assert.Equal((8.0, 26.0, 384.0, 235.0), (margin, titleH, availW, availH));
        }
    }
}
