/*
 * Tests the vision system's lifecycle and image paths through TestEngine. A second engine on the
 * same root reopens the last loaded project, with its tools, their relative link and the camera
 * alias, and disposing it closes its three server ports. A camera image's mat buffer is built on
 * the first tool run from pixels written only into the imaging-library buffer. A threshold preview
 * is delivered to ExecutionManager.CameraImageUpdated as an ImageExtractorMat.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using ObmeRel.Camera.Extraction;
using ObmeRel.System;
using ObmeRel.Tools;
using ObmeRel.Tools.Wrappers;
using Xunit;

namespace ObmeRelTests
{
    public class VisionSystemTests
    {
        [Fact]
        public void RestartLoadsTheDefaultProjectAndSettingsAndDisposeStopsTheServers()
        {
            using (var first = new TestEngine())
            {
                // A fresh root is expected to hold these four folders and the camera.config file.
                Assert.All(new[] { "Project Data", "Temp", "Cache", "Calibrations", "camera.config" },
                    name => Assert.True(Directory.Exists(Path.Combine(first.Root, name)) || File.Exists(Path.Combine(first.Root, name)), name));
                // The value "1 Left" gives camera 1 the alias "Left".
                Assert.Equal(0, first.Query("system.cameraalias", "1 Left").Status);
                first.CreateTool<FindBlob>(name: "Blob").Threshold = 77;
                first.CreateTool<PixelWindowColor>(name: "Window").RelativeToolName = "Blob";
                var helper = new ProjectHelper(first.LogService, first.System);
                // Loading a project records it as the one to reopen.
                first.System.ExecutionManager.Invoke(() =>
                {
                    helper.SaveActiveProjectAs("Line");
                    helper.LoadProject("Line");
                });

                // The second engine is not in a using block because it is disposed explicitly
                // below, where its closed ports are checked.
                var second = new TestEngine(root: first.Root);
                using (new TcpClient("127.0.0.1", 5300 + second.Instance))
                {
                    Assert.Equal("Line", second.System.ActiveProject);
                    var tools = second.System.VisionTools.OrderBy(t => t.Name).ToArray();
                    Assert.Equal(new[] { "Blob", "Window" }, tools.Select(t => t.Name));
                    Assert.Equal(77, Assert.IsType<FindBlob>(tools[0]).Threshold);
                    // Window's relative list holds the same Blob instance that the restored
                    // project contains.
                    Assert.Same(tools[0], Assert.Single(tools[1].RelativeToolList.Cast<IVisionTool>()));
                    // Reopening the project at startup is expected to leave it unmodified.
                    Assert.False(second.System.IsProjectModified);
                    Assert.Equal((0, "Left"), second.Query("system.cameraalias 1"));
                    Assert.Equal((0, "Left"), second.Query("system.cameraalias 1", remote: true));
                }

                second.Dispose();
                foreach (var port in new[] { 5100, 5200, 5300 })
                {
                    // After dispose, connecting to each of 5100, 5200 and 5300 plus the instance
                    // is expected to fail with SocketException.
                    Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port + second.Instance).Dispose());
                }
            }
        }

        [Fact]
        public void FirstRunBuildsTheMatBufferFromTheImagingBuffer()
        {
            using (var engine = new TestEngine())
            {
                var image = engine.System.CameraManager.GetCamera(1).PrimaryImage;
                Assert.False(image.IsMatBufferPopulated);
                // What a provider's acquisition does: new pixels in the imaging-library buffer only.
                image.ImageHandle.FillColor(image.ImageHandle.oRedImage, 200);
                var window = engine.CreateTool<PixelWindowColor>();
                engine.Run(window);
                Assert.True(image.IsMatBufferPopulated);
                // The first three result values are expected to read 200, 0, 0, which shows that
                // the mat was built from the filled buffer.
                Assert.Equal(new[] { 200f, 0f, 0f }, Assert.Single(TestEngine.Results(window)).sData.Take(3));
            }
        }

        [Fact]
        public void ThresholdPreviewsShowTheLoadedImage()
        {
            using (var engine = new TestEngine())
            {
                // A 40x40 dark square in the middle of the 640x480 frame (pixels 300..339, 220..259).
                engine.LoadImage(g => g.FillRectangle(Brushes.Black, 300, 220, 40, 40));
                IImageExtractor preview = null;
                // The callback captures the extractor that the threshold call hands on.
                engine.System.ExecutionManager.CameraImageUpdated = extractor => preview = extractor;

                // A registered tool's own generator: PixelWindowColor's binary preview ignores invert.
                engine.System.CameraManager.GetCamera(1).ThresholdImage(128, true, engine.CreateTool<PixelWindowColor>());
                Assert.IsType<ImageExtractorMat>(preview);
                using (var bitmap = preview.GetBitmap())
                {
                    // (317, 237) lies inside the square and (10, 10) is background. Because invert
                    // is ignored, they are expected to read 0 and 255.
                    Assert.Equal(new byte[] { 0, 255 }, new[] { bitmap.GetPixel(317, 237).R, bitmap.GetPixel(10, 10).R });
                }
            }
        }
    }
}
