using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using ObmeRel.Tools;
using ObmeRel.Tools.Wrappers;
using Xunit;

namespace ObmeRelTests
{
    /// <summary>
    /// The tools built on OpenCV, each created as VisionSystem creates tools and run through
    /// VisionExecutionManager.Execute on a drawn 640x480 image (engine y = 480 - drawing row).
    /// </summary>
    public class OpenCvToolTests
    {
        private static VisionResult RunSingle(TestEngine engine, IVisionTool tool)
        {
            engine.Run(tool);
            return Assert.Single(TestEngine.Results(tool));
        }

        [Fact]
        public void FiducialLocatorFindsTheCornersCentreAndIntensitiesOfADrawnMarker()
        {
            using (var engine = new TestEngine())
            using (var marker = new OpenCvSharp.Mat())
            using (var dictionary = OpenCvSharp.Aruco.CvAruco.GetPredefinedDictionary(OpenCvSharp.Aruco.PredefinedDictionaryType.Dict6X6_250))
            {
                // Marker 23 of the tool's default dictionary, 160 pixels square at drawing
                // columns 240..399 and rows 160..319 (engine y 161..320).
                dictionary.GenerateImageMarker(23, 160, marker, 1);
                using (var bitmap = new Bitmap(new MemoryStream(marker.ImEncode(".bmp"))))
                {
                    engine.LoadImage(g => g.DrawImageUnscaled(bitmap, 240, 160));
                }

                var locator = engine.CreateTool<FiducialLocator>();
                locator.Width = 300;
                locator.Height = 300;
                locator.CalculateIntensity = true;
                var result = RunSingle(engine, locator);

                Assert.Equal(23, result.sData[0]);
                Assert.InRange(result.Xpos, 319, 321);
                Assert.InRange(result.Ypos, 239, 241);
                // Corners clockwise from the top-left one, at slots 1..8.
                var corners = new[] { 240, 320, 400, 320, 400, 160, 240, 160 };
                for (int i = 0; i < 8; i++)
                {
                    Assert.InRange(result.sData[i + 1], corners[i] - 1, corners[i] + 1);
                }

                Assert.InRange(result.sData[FiducialLocator.specialData_WhiteIntensity], 200, 255);
                Assert.InRange(result.sData[FiducialLocator.specialData_BlackIntensity], 0, 50);

                // The same marker turned by 135 degrees (counterclockwise on screen) about its centre.
                using (var bitmap = new Bitmap(new MemoryStream(marker.ImEncode(".bmp"))))
                {
                    engine.LoadImage(g => { g.TranslateTransform(320, 240); g.RotateTransform(-135); g.DrawImageUnscaled(bitmap, -80, -80); });
                }

                Assert.InRange(RunSingle(engine, locator).Theta, 134, 136);

                // A region placed off the image is skipped without a result.
                locator.XPos = -200;
                engine.Run(locator);
                Assert.Empty(TestEngine.Results(locator));
            }
        }

        [Fact]
        public void EdgeFinderReportsBothEdgesOfADrawnBarOnItsLine()
        {
            using (var engine = new TestEngine())
            {
                // A black bar at drawing columns 280..359, rows 40..139 (engine y 341..440): the
                // line at y 390 crosses it, its mirror row at y 90 does not.
                engine.LoadImage(g => g.FillRectangle(Brushes.Black, 280, 40, 80, 100));
                var edges = engine.CreateTool<EdgeFinder>();
                edges.XPos = 320;
                edges.YPos = 390;
                edges.Length = 240;
                edges.DesiredAlg = EdgeFinder.DesiredAlgorithms.EDGE_SUBPIX;
                // Pass-through without a source tool is a mistake the tool turns into edge points.
                edges.ResultMode = EdgeFinder.ResultModeType.RESULT_PASSTHRU_SOURCE;
                engine.Run(edges);

                var points = TestEngine.Results(edges);
                Assert.Equal(2, points.Length);
                // Threshold 20 is crossed 0.92 of the way from column 279 (255) to 280 (0), and
                // 0.08 of the way from column 359 (0) to 360 (255).
                Assert.Equal(279.92, points[0].Xpos, 2);
                Assert.Equal(359.08, points[1].Xpos, 2);
                Assert.All(points, p => Assert.Equal(390, p.Ypos, 3));

                // The first-to-last distance, 79.16, is inspected and shown on the tool.
                edges.InspectType = EdgeFinder.EFInspectType.DISTANCE_FROM_FIRST_TO_LAST;
                edges.InspectMax = 75;
                engine.Run(edges);
                Assert.Equal(79.16, TestEngine.Results(edges)[0].InspectActual, 2);
                Assert.Equal("Fail", edges.InspectPassed);
                Assert.Equal(79.16, double.Parse(edges.InspectActual, CultureInfo.InvariantCulture), 2);
                edges.InspectType = EdgeFinder.EFInspectType.NONE;

                // Along Y (Angle 90) the line from y 310 to 470 crosses the bar's lower and upper edges.
                edges.Angle = 90;
                edges.Length = 160;
                engine.Run(edges);
                points = TestEngine.Results(edges);
                Assert.Equal(2, points.Length);
                Assert.All(points, p => Assert.Equal(320, p.Xpos, 3));
                Assert.InRange(points[0].Ypos, 340, 341);
                Assert.InRange(points[1].Ypos, 439, 441);
            }
        }

        [Fact]
        public void PointFinderReportsAPointOnADrawnEdge()
        {
            using (var engine = new TestEngine())
            {
                engine.LoadImage(g => g.FillRectangle(Brushes.Black, 280, 40, 80, 100));
                var finder = engine.CreateTool<PointFinder>();
                TestEngine.SetRegion(finder, 320, 390, 200, 60);
                var point = RunSingle(engine, finder);

                // The leftmost edge point: on the bar's left edge, inside the region.
                Assert.InRange(point.Xpos, 278.5, 280.5);
                Assert.InRange(point.Ypos, 360, 420);

                // A region without edges gives no point.
                finder.YPos = 200;
                engine.Run(finder);
                Assert.Empty(TestEngine.Results(finder));
            }
        }

        [Fact]
        public void PixelWindowColorMeasuresADrawnColourAgainstItsNominals()
        {
            using (var engine = new TestEngine())
            {
                engine.LoadImage(g => g.FillRectangle(new SolidBrush(Color.FromArgb(200, 100, 50)), 220, 340, 200, 100));
                var window = engine.CreateTool<PixelWindowColor>();
                TestEngine.SetRegion(window, 320, 90, 100, 60);

                // All-zero nominals (nothing taught) fail without scoring.
                var result = RunSingle(engine, window);
                Assert.Equal(new float[] { 200, 100, 50 }, result.sData.Take(3));
                Assert.Equal(new float[] { 20, 75, 200 }, result.sData.Skip(6).Take(3));
                Assert.Equal(-1, result.InspectStatus);

                // Nominals half as bright pass once scaled to the brightest channel.
                window.InspectNominalRed = 100;
                window.InspectNominalGreen = 50;
                window.InspectNominalBlue = 25;
                result = RunSingle(engine, window);
                Assert.Equal(0, result.InspectStatus);
                Assert.Equal(new float[] { 100, 100, 100 }, result.sData.Skip(3).Take(3));

                // A bluer nominal colour, scaled to the measured red, fails on green and blue.
                window.InspectNominalRed = 50;
                window.InspectNominalBlue = 200;
                result = RunSingle(engine, window);
                Assert.Equal(-1, result.InspectStatus);
                Assert.Equal(new float[] { 100, 50, 6.25f }, result.sData.Skip(3).Take(3));

                // A black region has no brightest channel to scale by, and fails.
                engine.LoadImage(g => g.FillRectangle(Brushes.Black, 220, 340, 200, 100));
                Assert.Equal(-1, RunSingle(engine, window).InspectStatus);
            }
        }

        [Fact]
        public void SensorWindowPassesAStillImageAndTimesOutWaitingForMotion()
        {
            using (var engine = new TestEngine())
            {
                engine.LoadImage(g => g.FillRectangle(Brushes.Black, 300, 220, 40, 40));
                var sensor = engine.CreateTool<SensorWindow>();
                Assert.Equal(0, RunSingle(engine, sensor).sData[0]);

                sensor.SenseMode = SensorWindow.iSenseMode.WAIT_MOTION_START;
                sensor.MaximumTimeout = 0.2f;
                var error = Assert.Throws<ApplicationException>(() => engine.Run(sensor));
                Assert.Contains("-4019", error.Message);
            }
        }

        [Fact]
        public void SharpnessDetectorScoresASharpImageAboveTheSameImageBlurred()
        {
            using (var engine = new TestEngine())
            using (var small = new Bitmap(80, 60))
            {
                using (var g = Graphics.FromImage(small))
                {
                    g.Clear(Color.White);
                    g.FillRectangle(Brushes.Black, 35, 25, 10, 10);
                }

                var detector = engine.CreateTool<SharpnessDetector>();
                Func<InterpolationMode, float> score = mode =>
                {
                    // Scaled up eightfold: nearest neighbour keeps the edges sharp, bilinear
                    // spreads them over eight pixels.
                    engine.LoadImage(g =>
                    {
                        g.InterpolationMode = mode;
                        g.PixelOffsetMode = PixelOffsetMode.Half;
                        g.DrawImage(small, 0, 0, 640, 480);
                    });
                    return RunSingle(engine, detector).sData[SharpnessDetector.specialData_Sharpness];
                };

                float sharp = score(InterpolationMode.NearestNeighbor);
                float blurred = score(InterpolationMode.Bilinear);
                Assert.True(sharp > 2 * blurred && blurred > 0, $"sharp {sharp}, blurred {blurred}");

                // A region without edges scores 0 rather than dividing by no comparisons.
                detector.XPos = 80;
                Assert.Equal(0, RunSingle(engine, detector).sData[0]);

                // Relative to a blob finder: one score at each square, turned by the square's angle.
                engine.LoadImage(g =>
                {
                    g.FillRectangle(Brushes.Black, 100, 100, 40, 40);
                    g.FillRectangle(Brushes.Black, 400, 300, 40, 40);
                });
                var blob = engine.CreateTool<FindBlob>();
                blob.Width = 640;
                blob.Height = 480;
                blob.OffsetAngle = 30;
                detector.RelativeToolName = blob.Name;
                detector.XPos = detector.YPos = 0;
                engine.Run(detector);
                var blobs = TestEngine.Results(blob);
                var scores = TestEngine.Results(detector);
                Assert.Equal(2, scores.Length);
                for (int i = 0; i < 2; i++)
                {
                    Assert.Equal(blobs[i].Xpos, scores[i].Xpos, 3);
                    Assert.Equal(blobs[i].Theta, scores[i].vsToolAngle, 3);
                    Assert.True(scores[i].sData[0] > 0);
                }
            }
        }

        [Fact]
        public void ClearGripFindsAFreeAndABlockedGripperAreaAroundADrawnPart()
        {
            using (var engine = new TestEngine())
            {
                // A 200x200 part at drawing columns 220..419.
                engine.LoadImage(g => g.FillRectangle(Brushes.Black, 220, 140, 200, 200));
                var grip = engine.CreateTool<ClearGrip>();
                grip.YPos = 240;
                grip.Width = 40;
                grip.Height = 150;

                grip.XPos = 180;
                var free = RunSingle(engine, grip);
                Assert.Equal(new float[] { 0, 40 * 150 }, free.sData);
                Assert.Equal(0, free.InspectStatus);

                // Over the part's left edge: 150 edge pixels, above the default maximum of 100.
                grip.XPos = 220;
                var blocked = RunSingle(engine, grip);
                Assert.InRange(blocked.sData[0], 150, 300);
                Assert.Equal(-1, blocked.InspectStatus);

                // A region reaching past the image is cut to it.
                grip.XPos = 630;
                Assert.Equal(30 * 150, RunSingle(engine, grip).sData[1]);
            }
        }
    }
}
