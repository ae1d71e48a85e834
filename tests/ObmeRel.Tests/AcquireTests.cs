/*
 * Exercises acquisition, the point and frame tools and the image extractors by driving a
 * TestEngine: each test draws or loads an image, creates tools on it, runs them and checks the
 * camera image, the command replies, the tool results or the TCP monitoring stream. Images are
 * drawn with GDI, whose rows count down from the top, while tool positions and results use pixel
 * coordinates with y up. On the 480-row image, bitmap row r is therefore y = 479 - r. Helpers at
 * the end read camera images back as bitmaps, so results can be checked row by row.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using ObmeRel.Camera;
using ObmeRel.Camera.Extraction;
using ObmeRel.Tools.Wrappers;
using OpenCvSharp;
using Xunit;

namespace ObmeRelTests
{
    /// <summary>Acquire (Emulation and DirectShow stand-in cameras), the DirectShow provider, ComputedLine, FixedFrame and the image extractors.</summary>
    public class AcquireTests
    {
        [Fact]
        public void AcquirePlaysAnImageFileIntoTheCameraAndTheMonitoringStreamAndClearsIt()
        {
            // Each test gets its own engine, disposed at the end, so projects, files and ports do
            // not leak between tests.
            using (var engine = new TestEngine())
            {
                // The black 40 by 40 square covers columns 200–239 and rows 100–139; the file is
                // played from disk later on.
                var file = engine.LoadImage(g => g.FillRectangle(Brushes.Black, 200, 100, 40, 40));
                var image = engine.System.CameraManager.GetCamera(1).PrimaryImage;
                var acquire = engine.CreateTool<Acquire>();
                // CLEAR_BUFFER blanks the camera image, so the later white and black pixels can
                // only come from the played file.
                acquire.AcquireMode = Acquire.AcquireModeEnum.CLEAR_BUFFER;
                engine.Run(acquire);
                Assert.Equal(0, Gray(image, 400, 300));

                var images = Path.Combine(engine.System.GetProjectDirectory(), "Images");
                Directory.CreateDirectory(images);
                // The file is copied under the project's Images folder with a numbered name, the
                // location PLAY_FROM_DISK reads from with the BMP extension set below.
                File.Copy(file, Path.Combine(images, "demoimage_00001.bmp"));
                acquire.AcquireExtension = Acquire.AcquireExt.BMP;
                acquire.AcquireMode = Acquire.AcquireModeEnum.PLAY_FROM_DISK;
                // The monitoring port is 5300 plus the engine instance, so parallel engines do not
                // collide; the 10 s receive timeout makes a missing frame fail the test instead of
                // hanging it.
                using (var monitor = new TcpClient("127.0.0.1", 5300 + engine.Instance) { ReceiveTimeout = 10000 })
                {
                    // Waiting for the client to register before running ensures the acquired frame
                    // is actually sent to it.
                    engine.WaitForDataClient();
                    engine.Run(acquire);

                    var (name, jpeg) = TestEngine.ReadBlob(monitor.GetStream());
                    // The stream carries other named blobs as well, so reading continues until the
                    // camera 1 primary image arrives.
                    while (name != "Primary Image [1]")
                    {
                        (name, jpeg) = TestEngine.ReadBlob(monitor.GetStream());
                    }

                    using (var sent = Cv2.ImDecode(jpeg, ImreadModes.Grayscale))
                    {
                        // OpenCV's At takes the row first, so (120, 220) is inside the square and
                        // (300, 400) is background; ranges allow for JPEG loss.
                        Assert.InRange(sent.At<byte>(120, 220), 0, 30);
                        Assert.InRange(sent.At<byte>(300, 400), 225, 255);
                    }
                }

                // Gray takes column then bitmap row, so these are the same two points as above,
                // now read exactly from the camera buffer.
                Assert.Equal(0, Gray(image, 220, 120));
                Assert.Equal(255, Gray(image, 400, 300));
            }
        }

        [Fact]
        public void AcquireGrabsANewStandInFrameOnEachRun()
        {
            using (var engine = TestEngine.WithStandInCamera())
            {
                var acquire = engine.CreateTool<Acquire>(2);
                var image = engine.System.CameraManager.GetCamera(2).PrimaryImage;
                var before = Frame(image);
                engine.Run(acquire);
                var first = Frame(image);
                engine.Run(acquire);
                // Frames are compared as whole BMP byte arrays, so any change in a pixel makes
                // them differ.
                Assert.NotEqual(before, first);
                Assert.NotEqual(first, Frame(image));
            }
        }

        [Fact]
        public void AcquireReadsAndSetsTheStandInCameraProperties()
        {
            using (var engine = TestEngine.WithStandInCamera())
            {
                var camera = engine.System.CameraManager.GetCamera(2);
                var acquire = engine.CreateTool<Acquire>(2, "Grab");
                Assert.Equal("0 Success 128", engine.Send("GET Grab.brightness"));
                // Values beyond the device's range are clamped.
                engine.Send("SET Grab.brightness 300");
                engine.Send("SET Grab.exposure auto");
                engine.Send("SET Grab.hue -500");
                // 300 is clamped to the top of the brightness range, 255, and -500 to the bottom
                // of the hue range, -180.
                Assert.Equal(new[] { "255", "Auto", "-180" }, new[] { "brightness", "exposure", "hue" }.Select(p => engine.Query("Grab." + p).Value));
                var properties = engine.Send("GET system.toolproperties Grab").Split(' ');
                Assert.Contains("brightness", properties);
                Assert.DoesNotContain("focus", properties);
                Assert.Contains("MinValue[0] MaxValue[15] CanAutoSet[True]", engine.Send("GET system.toolpropertyinfo Grab Exposure"));

                // The camera's own values are checked only after a run, which is when the tool's
                // settings are seen on the device.
                engine.Run(acquire);
                Assert.Equal(255, camera.Brightness.Value);
                Assert.Equal(-180, camera.Hue.Value);
                Assert.True(camera.Exposure.IsAuto);
            }
        }

        [Fact]
        public void ComputedLineRunsThroughTheResultsOfTwoTools()
        {
            using (var engine = new TestEngine())
            {
                // Squares centred at world (149.5, 99.5) and (349.5, 299.5).
                engine.LoadImage(g =>
                {
                    // Rows 370–389 centre at row 379.5, so y = 479 - 379.5 = 99.5; columns 140–159
                    // centre at x = 149.5.
                    g.FillRectangle(Brushes.Black, 140, 370, 20, 20);
                    g.FillRectangle(Brushes.Black, 340, 170, 20, 20);
                });
                // Each blob's 60 by 60 region is centred near one square, so each finds exactly
                // one point.
                Blob(engine, "A", 150, 100);
                Blob(engine, "B", 350, 300);
                var line = engine.CreateTool<ComputedLine>();
                line.SourcePoint1Name = "A";
                line.SourcePoint2Name = "B";
                // From A (149.5, 99.5) to B (349.5, 299.5) dx = dy = 200, so the angle is
                // atan2(200, 200) = 45°, inside 40–50.
                line.InspectType = ComputedLine.CLInspectType.RESULT_ANGLE;
                line.InspectMin = 40;
                line.InspectMax = 50;
                engine.Run(line);

                var result = Assert.Single(TestEngine.Results(line));
                // The line's result sits at its first point with the line's angle as Theta; sData
                // carries both end points.
                Assert.Equal(new[] { 149.5, 99.5, 45 }, new[] { result.Xpos, result.Ypos, result.Theta }.Select(v => System.Math.Round(v, 1)));
                Assert.Equal(new[] { 149.5f, 99.5f, 349.5f, 299.5f }, result.sData.Select(v => (float)System.Math.Round(v, 1)));
                Assert.Equal(45, result.InspectActual, 1);
                Assert.Equal("Pass", line.InspectPassed);
            }
        }

        [Fact]
        public void ComputedLineWithoutTwoPointsGivesNoLine()
        {
            using (var engine = new TestEngine())
            {
                engine.LoadImage(g => g.FillRectangle(Brushes.Black, 140, 370, 20, 20));
                Blob(engine, "A", 150, 100);
                Blob(engine, "Empty", 400, 300);
                // Named so that the loop can offer the line as its own source.
                var line = engine.CreateTool<ComputedLine>(name: "Line");
                // An unknown name and the line itself are not taken as sources.
                foreach (var source in new[] { "NoSuchTool", "Line", "Empty" })
                {
                    line.SourcePoint1Name = "A";
                    line.SourcePoint2Name = source;
                    engine.Run(line);
                    // Unknown names and the line itself are cleared to empty, while a real tool
                    // name is kept even though that blob found nothing.
                    Assert.Equal(source == "Empty" ? "Empty" : string.Empty, line.SourcePoint2Name);
                    // Whichever case applies, a missing second point gives no result at all.
                    Assert.Empty(line.Result.Results);
                }
            }
        }

        [Fact]
        public void FixedFrameGridPlacesTheToolsRelativeToIt()
        {
            using (var engine = new TestEngine())
            {
                // Squares centred at world (199.5, 199.5) and (199.5, 349.5).
                engine.LoadImage(g =>
                {
                    // Rows 270–289 centre at y = 479 - 279.5 = 199.5, and rows 120–139 at y =
                    // 349.5, both at x = 199.5.
                    g.FillRectangle(Brushes.Black, 190, 270, 20, 20);
                    g.FillRectangle(Brushes.Black, 190, 120, 20, 20);
                });
                var frame = engine.CreateTool<FixedFrame>(name: "Frame");
                frame.XPos = 200;
                frame.YPos = 150;
                frame.Angle = 90;
                frame.FramePatternXIndex = 2;
                // Two grid positions 150 apart along the frame's x axis; at 90° that axis points
                // along +y, so the origins are (200, 150) and (200, 300).
                frame.FramePatternXPitch = 150;
                // 50 along the frame's x axis, which points up the image.
                var blob = Blob(engine, "Blob", 50, 0);
                blob.RelativeToolName = "Frame";
                // The blob runs once per frame position: 50 along +y from each origin gives (200,
                // 200) and (200, 350), each within reach of one square.
                engine.Run(blob);

                Assert.Equal(new[] { 200.0, 150, 200, 300 }, TestEngine.Results(frame).SelectMany(r => new[] { r.Xpos, r.Ypos }).Select(v => System.Math.Round(v, 1)));
                Assert.Equal(new[] { 199.5, 199.5, 199.5, 349.5 }, TestEngine.Results(blob).SelectMany(r => new[] { r.Xpos, r.Ypos }).Select(v => System.Math.Round(v, 1)));
            }
        }

        [Fact]
        public void FixedFrameDoesNotFollowItself()
        {
            using (var engine = new TestEngine())
            {
                var frame = engine.CreateTool<FixedFrame>(name: "Frame");
                frame.XPos = 100;
                frame.YPos = 50;
                frame.RelativeToolName = "Frame";
                engine.Run(frame);

                // A frame named as its own reference has the name cleared and is placed at its
                // absolute position.
                Assert.Equal(string.Empty, frame.RelativeToolName);
                var result = Assert.Single(TestEngine.Results(frame));
                Assert.Equal(new[] { 100.0, 50 }, new[] { result.Xpos, result.Ypos });
            }
        }

        [Fact]
        public void ImageExtractorsGiveTheBitmapsOfTheImageAFileAndAnEdgePreview()
        {
            using (var engine = new TestEngine())
            {
                // The extractors as the image operations and commands hand them to the monitoring clients.
                var handed = new List<IImageExtractor>();
                // The hook collects each extractor in the order the commands hand them out.
                engine.System.ExecutionManager.CameraImageUpdated = handed.Add;
                var file = engine.LoadImage(g => g.FillRectangle(Brushes.Red, 200, 100, 40, 40));
                engine.CreateTool<PointFinder>(name: "Points");
                Assert.StartsWith("0 Success", engine.Send("SET system.loadimage 1 " + file));
                Assert.StartsWith("0 Success", engine.Send("SET objectfinderengine.addimage Part"));
                Assert.StartsWith("0 Success", engine.Send("SET objectfinderengine.showtrainingimage Part"));
                Assert.StartsWith("0 Success", engine.Send("SET camcal.threshimage 1 100 false Points"));
                // The four commands yield three extractors in this order; adding the training
                // image hands none.
                Assert.Equal(new[] { typeof(ImageExtractorDefault), typeof(ImageExtractorFile), typeof(ImageExtractorMat) }, handed.Select(e => e.GetType()));
                // A grayscale extractor is added by hand so that all four kinds are checked in one
                // pass.
                handed.Add(new ImageExtractorGrayscale(engine.System.CameraManager.GetCamera(1).PrimaryImage));

                var bitmaps = handed.Select(e => e.GetBitmap()).ToArray();
                // The training sample is a JPEG, so its colours are near the drawn ones.
                foreach (var colour in bitmaps.Take(2))
                {
                    var (square, background) = (colour.GetPixel(220, 120), colour.GetPixel(220, 300));
                    // Red square means R near 255 and G, B near 0; white background means G and B
                    // near 255, each within 8.
                    Assert.All(new[] { 255 - square.R, square.G, square.B, 255 - background.G, 255 - background.B }, d => Assert.InRange(d, 0, 8));
                }

                // The preview leaves out a margin of 2 pixels: the square's left edge, column 199, is 197 there.
                Assert.Equal(new byte[] { 255, 0, 0 }, new[] { bitmaps[2].GetPixel(197, 118).R, bitmaps[2].GetPixel(217, 118).R, bitmaps[2].GetPixel(300, 300).R });
                // The red square turns to grey 76, about 0.299 × 255 as in the usual luma
                // weighting of red, and white stays 255.
                Assert.Equal(new byte[] { 76, 255 }, new[] { bitmaps[3].GetPixel(220, 120).R, bitmaps[3].GetPixel(220, 300).R });
                // The bitmaps are new objects the test owns, so it disposes them.
                foreach (var bitmap in bitmaps)
                {
                    bitmap.Dispose();
                }
            }
        }

        /// <summary>
        /// Adds a named FindBlob with a 60 by 60 region at world (x, y), using y-up pixel
        /// coordinates.
        /// </summary>
        private static FindBlob Blob(TestEngine engine, string name, float x, float y)
        {
            var blob = engine.CreateTool<FindBlob>(name: name);
            TestEngine.SetRegion(blob, x, y, 60, 60);
            return blob;
        }

        /// <summary>
        /// Reads one bitmap pixel by column and top-down row; the image is grey, so R alone is the
        /// grey level.
        /// </summary>
        private static int Gray(VisionCameraImage image, int x, int row)
        {
            using (var bitmap = new ImageExtractorDefault(image, true).GetBitmap())
            {
                return bitmap.GetPixel(x, row).R;
            }
        }

        /// <summary>The camera image as a bitmap file.</summary>
        private static byte[] Frame(VisionCameraImage image)
        {
            // Saving as BMP turns the whole image into bytes that Assert can compare element by
            // element.
            using (var bitmap = new ImageExtractorDefault(image).GetBitmap())
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Bmp);
                return stream.ToArray();
            }
        }
    }
}
