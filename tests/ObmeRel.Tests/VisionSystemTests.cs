using System.Drawing;
using System.Linq;
using ObmeRel.Tools.Wrappers;
using Xunit;

namespace ObmeRelTests
{
    public class VisionSystemTests
    {
        [Fact]
        public void ToolRunsOnAnImageLoadedIntoAnEmulationCamera()
        {
            using (var engine = new TestEngine())
            {
                // A 40x40 dark square in the middle of the 640x480 frame, inside the tool's default region.
                engine.LoadImage(g => g.FillRectangle(Brushes.Black, 300, 220, 40, 40));
                var blob = engine.CreateTool<FindBlob>();
                engine.Run(blob);

                var result = Assert.Single(blob.Result.Results.Cast<VisionResult>());
                Assert.Equal(319.5, result.Xpos, 1);
                Assert.Equal(239.5, result.Ypos, 1);
            }
        }
    }
}
