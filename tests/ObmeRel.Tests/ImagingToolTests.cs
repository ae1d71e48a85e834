/*
 * Tests each imaging tool by drawing a synthetic 640x480 picture with GDI+, loading it into a
 * fresh TestEngine, creating and configuring a tool, running it and checking its results. Every
 * test follows the same order: LoadImage, CreateTool, set the region and properties, Run, then
 * read TestEngine.Results, and most then move the region off the image or blank the picture to
 * check the empty case. The helpers turn y-up pixel coordinates into drawing points, read a grey
 * level back from the camera image, draw an asymmetric mark, and place line fitters relative to
 * another tool. Each engine is disposed when its test ends.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using ObmeRel.Tools;
using ObmeRel.Tools.Wrappers;
using Xunit;
using ZXing;
using ZXing.Common;

namespace ObmeRelTests
{
    /// <summary>
    /// The tools built on the imaging library, each run through VisionExecutionManager.Execute on a
    /// drawn 640x480 image. Positions are world = pixel units with y up: drawing row r is y = 479 - r.
    /// </summary>
    public class ImagingToolTests
    {
        /// <summary>
        /// With SORT_MAX_AREA the results come largest first: the square outline (60x60 = 3600
        /// minus the 400-pixel hole = 3200), then the disk, then the hole.
        /// </summary>
        [Fact]
        public void FindBlobMeasuresBlobsAndHolesSortsThemAndFiltersByArea()
        {
            using (var engine = new TestEngine())
            {
                engine.LoadImage(g =>
                {
                    g.FillRectangle(Brushes.Black, 100, 100, 60, 60); // 3200 pixels around a 20x20 hole, centre (129.5, 349.5)
                    g.FillRectangle(Brushes.White, 120, 120, 20, 20);
                    g.FillEllipse(Brushes.Black, 370, 270, 60, 60); // radius 30, centre (399.5, 179.5)
                    g.FillRectangle(Brushes.Black, 500, 100, 8, 8); // 64 pixels: below MinArea (100)
                    g.FillRectangle(Brushes.Black, 100, 380, 200, 60); // 12000 pixels: above MaxArea
                });
                var blob = engine.CreateTool<FindBlob>();
                // Centred on (320, 240) and 640x480 in size, the region spans the whole image.
                TestEngine.SetRegion(blob, 320, 240, 640, 480);
                blob.MaxArea = 10000;
                blob.BlobFindMode = FindBlob.ReturnType.BLOBS_AND_HOLES;
                blob.ResultSort = FindBlob.ResultSortType.SORT_MAX_AREA;
                engine.Run(blob);

                var r = TestEngine.Results(blob);
                // Five regions are drawn or left behind (outline, hole, disk, small square, wide
                // bar); the 64-pixel square and the 12000-pixel bar fall outside 100..10000, which
                // leaves three.
                Assert.Equal(3, r.Length);
                AssertAt(r[0], 129.5, 349.5);
                Assert.Equal(3200, r[0].sData[(int)FindBlob.ResultIndex.iBlobArea]);
                AssertAt(r[1], 399.5, 179.5);
                // The disk's area should be about π·30² ≈ 2827; the ranges allow for its
                // pixel-stepped rim.
                Assert.InRange(r[1].sData[(int)FindBlob.ResultIndex.iBlobArea], 2700, 2900);
                Assert.InRange(r[1].sData[(int)FindBlob.ResultIndex.iMaxRadiusLength], 29, 31);
                Assert.InRange(r[1].sData[(int)FindBlob.ResultIndex.iMinRadiusLength], 28, 30);
                // The hole is its own result at the same centre as its outline, because
                // BLOBS_AND_HOLES returns both.
                AssertAt(r[2], 129.5, 349.5);
                Assert.Equal(400, r[2].sData[(int)FindBlob.ResultIndex.iBlobArea]);
                Assert.Equal(new[] { 0, 1, 2 }, r.Select(x => x.ObjectIndex));

                blob.XPos = 2000; // a region outside the image finds nothing
                engine.Run(blob);
                Assert.Empty(TestEngine.Results(blob));

                // Every area is above the inspection's maximum, so the tool fails, and a search
                // that then finds nothing gives one failing result.
                blob.XPos = 320;
                blob.InspectType = FindBlob.ToolInspectType.BLOB_AREA;
                blob.InspectMax = 100;
                engine.Run(blob);
                Assert.Equal("Fail", blob.InspectPassed);
                // The inspection settings from the previous run stay in place, so only the region
                // moves.
                blob.XPos = 2000;
                engine.Run(blob);
                Assert.Equal(-1, Assert.Single(TestEngine.Results(blob)).InspectStatus);
            }
        }

        [Fact]
        public void LineFitterFindsADrawnEdgeAndItsAngle()
        {
            using (var engine = new TestEngine())
            {
                // Dark above a line through (320, 240) rising at 10 degrees.
                var slope = Math.Tan(10 * Math.PI / 180);
                // The polygon's lower side is the edge: with tan 10° ≈ 0.1763 it runs from y
                // 183.58 at x 0 to y 296.25 at x 639, through (320, 240).
                engine.LoadImage(g => g.FillPolygon(Brushes.Black, new[] { At(0, 479), At(639, 479), At(639, 240 + 319 * slope), At(0, 240 - 320 * slope) }));
                var line = engine.CreateTool<ObmeRel.Tools.Wrappers.LineFitter>();
                engine.Run(line);

                var r = Assert.Single(TestEngine.Results(line));
                AssertAt(r, 320, 240);
                // Precision 0 rounds both values to whole degrees, so any angle from about 9.5 to
                // 10.5 passes.
                Assert.Equal(10, r.Theta, 0);
                Assert.True(r.sData[(int)ObmeRel.Tools.Wrappers.LineFitter.ResultIndex.iNumEdgesUsed] > 100);

                line.YPos = 100; // no edge in the region
                engine.Run(line);
                Assert.Empty(TestEngine.Results(line));
            }
        }

        [Fact]
        public void FindMidFindsTheMiddleBetweenTwoEdges()
        {
            using (var engine = new TestEngine())
            {
                engine.LoadImage(g => g.FillRectangle(Brushes.Black, 300, 0, 40, 480)); // a bar from x 300 to 339
                var mid = engine.CreateTool<FindMid>();
                mid.EdgeMode = ObmeRel.LineFitter.UseWhichEdges.LIGHT;
                engine.Run(mid);

                var r = Assert.Single(TestEngine.Results(mid));
                AssertAt(r, 319.5, 240);
                // C# % keeps the sign, so the extra +180 and % 180 map any direction into 0..180.
                // For example, -90 becomes -90 + 180 = 90, the same vertical line.
                Assert.Equal(90, (r.Theta % 180 + 180) % 180, 0);
                // Columns 300..339 give a bar 40 pixels wide, so the two edges lie 40 apart.
                Assert.Equal(40, r.sData[(int)FindMid.ResultIndex.sLineThickness], 0);

                mid.XPos = 500; // no edges in the region
                engine.Run(mid);
                Assert.Empty(TestEngine.Results(mid));
            }
        }

        [Fact]
        public void ArcFitterFindsADrawnCircle()
        {
            using (var engine = new TestEngine())
            {
                engine.LoadImage(g => g.FillEllipse(Brushes.Black, 200, 150, 100, 100)); // centre (249.5, 279.5), radius 50
                var arc = engine.CreateTool<ObmeRel.Tools.Wrappers.ArcFitter>();
                // The search starts 5.5 left of and 4.5 above the true centre, so the fit must
                // move to it.
                arc.XPos = 255;
                arc.YPos = 275;
                arc.Radius = 50;
                engine.Run(arc);

                var r = Assert.Single(TestEngine.Results(arc));
                AssertAt(r, 249.5, 279.5);
                Assert.Equal(50, r.sData[(int)ObmeRel.Tools.Wrappers.ArcFitter.ResultIndex.sRadiusFound], 0);

                arc.XPos = 500; // nothing round there
                engine.Run(arc);
                Assert.Empty(TestEngine.Results(arc));
            }
        }

        [Fact]
        public void FinderTeachesItsTemplateAndFindsItMovedAndRotated()
        {
            using (var engine = new TestEngine())
            {
                engine.LoadImage(g => DrawPattern(g, 150, 150, 0)); // taught at (149.5, 329.5)
                var finder = engine.CreateTool<ObmeRel.Tools.Wrappers.Finder>();
                var template = finder.Templates.Single();
                // Template and training region are centred on the mark; the 80-pixel template
                // holds the whole 60-pixel mark with a margin.
                template.XPos = finder.TrainingXPos = 149.5f;
                template.YPos = finder.TrainingYPos = 329.5f;
                template.Width = template.Height = 80;
                finder.TrainingWidth = finder.TrainingHeight = 140;
                // The test expects status 0 from the ".train" query.
                Assert.Equal(0, engine.Query(finder.Name + ".train", "1").Status);
                Assert.False(finder.TrainingRequired);
                // The template takes up the planned speed, so a saved project reloads unmodified.
                Assert.Equal(template.VisionTemplate.iSpeed, template.Speed);

                engine.LoadImage(g =>
                {
                    DrawPattern(g, 450, 120, 0); // moved to (449.5, 359.5)
                    // A drawing point (x, y) lands at pixel (x - 0.5, 479.5 - y). For example,
                    // (300, 350) becomes (299.5, 129.5).
                    DrawPattern(g, 300, 350, 30); // moved to (299.5, 129.5) and turned 30 degrees
                });
                TestEngine.SetRegion(finder, 320, 240, 640, 480);
                engine.Run(finder);

                // Sorting by Theta puts the unturned copy first and the 30-degree copy second.
                var r = TestEngine.Results(finder).OrderBy(x => x.Theta).ToArray();
                Assert.Equal(2, r.Length);
                AssertAt(r[0], 449.5, 359.5);
                Assert.Equal(0, r[0].Theta, 0);
                AssertAt(r[1], 299.5, 129.5);
                Assert.Equal(30, r[1].Theta, 0);
                // Both copies must score between 0.8 and 1, the rotated one included despite its
                // anti-aliased edges.
                Assert.All(r, x => Assert.InRange(x.sData[(int)ObmeRel.Tools.Wrappers.Finder.ResultIndex.iResultScore], 0.8, 1));

                engine.LoadImage(g => { }); // nothing to find
                engine.Run(finder);
                Assert.Empty(TestEngine.Results(finder));
            }
        }

        /// <summary>
        /// Each row gives the grey expected inside the left half away from the step, just left of x
        /// 320 and just right of it. For CONV_FILTER_SHARP the flat area stays 100 while the step
        /// is pushed apart to 67 and 233.
        /// </summary>
        [Theory]
        [InlineData(ImageProcess.OperateMode.CONV_FILTER_SHARP, 100, 67, 233)]
        [InlineData(ImageProcess.OperateMode.BINARY_THRESH, 0, 0, 255)]
        [InlineData(ImageProcess.OperateMode.BINARY_ERODE, 0, 0, 0)]
        [InlineData(ImageProcess.OperateMode.BINARY_DILATE, 0, 255, 255)]
        [InlineData(ImageProcess.OperateMode.EDGE_THRESH, 0, 255, 0)]
        public void ImageProcessFiltersItsRegion(ImageProcess.OperateMode mode, int far, int left, int right)
        {
            using (var engine = new TestEngine())
            {
                // Grey 100 left of x = 320, 200 from there on; the tool's region is x 240..399, y 180..299.
                engine.LoadImage(g =>
                {
                    g.Clear(Color.FromArgb(100, 100, 100));
                    g.FillRectangle(new SolidBrush(Color.FromArgb(200, 200, 200)), 320, 0, 320, 480);
                });
                var process = engine.CreateTool<ImageProcess>();
                process.ProcessMode = mode;
                engine.Run(process);

                // The first three pixels lie inside the region; the fourth, at y 100, lies below
                // its y range 180..299, so it keeps its grey of 100 in every mode.
                Assert.Equal(new[] { far, left, right, 100 }, new[] { Pixel(engine, 260, 240), Pixel(engine, 319, 240), Pixel(engine, 320, 240), Pixel(engine, 319, 100) });
            }
        }

        [Fact]
        public void LightRecorderRecordsMinimumMaximumAndMeanGrey()
        {
            using (var engine = new TestEngine())
            {
                // The tool's region, x 240..399, holds 80 columns of grey 50 and 80 of grey 150.
                engine.LoadImage(g =>
                {
                    g.Clear(Color.FromArgb(50, 50, 50));
                    g.FillRectangle(new SolidBrush(Color.FromArgb(150, 150, 150)), 320, 0, 320, 480);
                });
                var recorder = engine.CreateTool<LightRecorder>();
                recorder.RecordTime = 0.05f;
                foreach (var (mode, grey) in new[] { (LightRecorder.oprMode.MIN, 50f), (LightRecorder.oprMode.MAX, 150f), (LightRecorder.oprMode.MEAN, 100f) })
                {
                    recorder.GrayMode = mode;
                    engine.Run(recorder);
                    var r = Assert.Single(TestEngine.Results(recorder));
                    // The tuple compares the error code and the first data value together, so a
                    // wrong grey and a non-zero code are both caught.
                    Assert.Equal((0, grey), (r.ObjectErrorCode, r.sData[0]));
                    Assert.Equal(0, r.sData.Length % 2); // value and duration pairs, the last duration kept
                }

                recorder.XPos = 2000; // a region outside the image
                engine.Run(recorder);
                Assert.Equal(-4015, Assert.Single(TestEngine.Results(recorder)).ObjectErrorCode);

                // Relative to a blob finder, each square is recorded where it lies (a recording entry, then the position entry).
                engine.LoadImage(g =>
                {
                    g.FillRectangle(Brushes.Black, 100, 100, 40, 40);
                    g.FillRectangle(Brushes.Black, 400, 300, 40, 40);
                });
                var blob = engine.CreateTool<FindBlob>();
                TestEngine.SetRegion(blob, 320, 240, 640, 480);
                // Once relative, the recorder's region is placed in the frame of each blob result,
                // so a 10x10 region at offset (0, 0) sits inside each 40x40 square.
                recorder.RelativeToolName = blob.Name;
                TestEngine.SetRegion(recorder, 0, 0, 10, 10);
                engine.Run(recorder);
                var blobs = TestEngine.Results(blob);
                // Entries alternate between recording and position, so the even indices hold the
                // recordings.
                var recordings = TestEngine.Results(recorder).Where((x, i) => i % 2 == 0).ToArray();
                Assert.Equal(2, recordings.Length);
                for (int i = 0; i < 2; i++)
                {
                    AssertAt(recordings[i], blobs[i].Xpos, blobs[i].Ypos);
                    // GrayMode is still MEAN from the loop's last pass, and a region wholly inside
                    // a black square averages 0.
                    Assert.Equal((0, 0f), (recordings[i].ObjectErrorCode, recordings[i].sData[0]));
                }

                // Offset off the image, each recording fails and no position entry follows it.
                recorder.XPos = 2000;
                engine.Run(recorder);
                Assert.Equal(new[] { -4015, -4015 }, TestEngine.Results(recorder).Select(r => r.ObjectErrorCode));
            }
        }

        [Fact]
        public void CalibrationTargetFinderCalibratesTheImageFromASquareGrid()
        {
            using (var engine = new TestEngine())
            {
                // 5x5 squares of 20 pixels, 40 apart, the middle one centred on pixel (319.5, 239.5).
                engine.LoadImage(g =>
                {
                    // The grid spans drawing columns 230..409 and rows 150..329, 180 pixels each
                    // way, inside the tool's 240-pixel region.
                    for (int i = -2; i <= 2; i++)
                        for (int j = -2; j <= 2; j++)
                            g.FillRectangle(Brushes.Black, 310 + 40 * i, 230 + 40 * j, 20, 20);
                });
                var finder = engine.CreateTool<CalibrationTargetFinder>();
                finder.Width = finder.Height = 240;
                finder.SquareSize = 10;
                // A pitch of 20 across 40 pixels sets a scale of 0.5 per pixel.
                finder.SquarePitch = 20;
                engine.Run(finder);

                var r = Assert.Single(TestEngine.Results(finder));
                Assert.Equal(0, r.ObjectErrorCode);
                Assert.Equal(100, r.sData[2]);
                var image = engine.System.CameraManager.GetCamera(1).PrimaryImage;
                // A point 40 pixels right of and 40 above the middle square's centre converts to
                // (20, 20). This places that centre at the origin.
                image.ConvertToMM(359.5, 279.5, out var x, out var y); // one square right of and above the middle one
                Assert.Equal(20, x, 1);
                Assert.Equal(20, y, 1);

                engine.LoadImage(g => { }); // no target
                engine.Run(finder);
                // The test expects error code -4024 when the image holds no target.
                Assert.Equal(-4024, Assert.Single(TestEngine.Results(finder)).ObjectErrorCode);
            }
        }

        [Fact]
        public void IntersectionAndPointOnLineComeFromLineFittersPlacedOnEachBlob()
        {
            using (var engine = new TestEngine())
            {
                // Two 60x60 squares; their top left corners are at (99.5, 379.5) and (399.5, 199.5).
                engine.LoadImage(g =>
                {
                    g.FillRectangle(Brushes.Black, 100, 100, 60, 60);
                    g.FillRectangle(Brushes.Black, 400, 280, 60, 60);
                });
                var blob = engine.CreateTool<FindBlob>();
                TestEngine.SetRegion(blob, 320, 240, 640, 480);
                blob.ResultMode = FindBlob.ResultModeType.RESULT_BLOB_CENTER;
                // SORT_LEFT_MOST makes result 0 the left square, so the expected corners and feet
                // follow that order.
                blob.ResultSort = FindBlob.ResultSortType.SORT_LEFT_MOST;
                // The first square's centre is (129.5, 349.5); 30 above it lies its top edge at y
                // 379.5.
                var top = RelativeLine(engine, blob, 0, 30, 0);
                // Turned 90 degrees and 30 to the left, this fitter lies across the left edge at x
                // 99.5.
                var left = RelativeLine(engine, blob, -30, 0, 90);
                var cross = engine.CreateTool<ComputeIntersection>();
                cross.SourceLine1Name = top.Name;
                cross.SourceLine2Name = left.Name;
                var foot = engine.CreateTool<ComputePointOnLine>();
                foot.SourceLineName = top.Name;
                foot.SourcePointName = blob.Name;
                engine.Run(cross);
                engine.Run(foot);

                var corners = TestEngine.Results(cross);
                Assert.Equal(2, corners.Length);
                AssertAt(corners[0], 99.5, 379.5);
                AssertAt(corners[1], 399.5, 199.5);
                var feet = TestEngine.Results(foot);
                Assert.Equal(2, feet.Length);
                // The foot of each blob centre on its top line lies straight above the centre at
                // the top edge's y.
                AssertAt(feet[0], 129.5, 379.5);
                AssertAt(feet[1], 429.5, 199.5);

                cross.SourceLine2Name = "missing"; // no second line
                engine.Run(cross);
                Assert.Empty(TestEngine.Results(cross));
            }
        }

        [Fact]
        public void BarcodeReadReadsBarcodesDrawnByZXing()
        {
            using (var engine = new TestEngine())
            {
                // The writer draws a CODE_128 bitmap requested at 200x60 with a 10-pixel margin.
                var writer = new BarcodeWriter { Format = BarcodeFormat.CODE_128, Options = new EncodingOptions { Width = 200, Height = 60, Margin = 10 } };
                engine.LoadImage(g =>
                {
                    // Each code is drawn at its own bitmap size, so no scaling changes the bar
                    // widths.
                    foreach (var (text, x, y) in new[] { ("ABC-123", 60, 80), ("XYZ-789", 360, 300) })
                        using (var code = writer.Write(text))
                            g.DrawImage(code, new Rectangle(x, y, code.Width, code.Height));
                });
                var reader = engine.CreateTool<BarcodeRead>();
                TestEngine.SetRegion(reader, 320, 240, 640, 480);
                reader.FindAll = true;
                engine.Run(reader);

                var r = TestEngine.Results(reader);
                Assert.Equal(new[] { "ABC-123", "XYZ-789" }, r.Select(x => x.vsStringData));
                // The first code spans columns 60..259 and rows 80..139, a centre near (159.5,
                // 369.5); the ranges allow for how the reader places its point.
                Assert.InRange(r[0].Xpos, 153, 166);
                Assert.InRange(r[0].Ypos, 339, 399);
                Assert.InRange(r[1].Xpos, 453, 466);
                Assert.InRange(r[1].Ypos, 119, 179);

                engine.LoadImage(g => { }); // nothing to read
                engine.Run(reader);
                Assert.Empty(TestEngine.Results(reader));
            }
        }

        [Fact]
        public void LightControlWithoutAControllerRunsAndGivesNoResults()
        {
            using (var engine = new TestEngine())
            {
                var light = engine.CreateTool<ObmeRel.Tools.Wrappers.LightControl>();
                light.Brightness = 50;
                // The tool is run through the "system.runtool" query by name, and the test expects
                // status 0 even with no light controller present.
                Assert.Equal(0, engine.Query("system.runtool", light.Name).Status);
                Assert.True(light.IsComplete);
                Assert.Empty(TestEngine.Results(light));
            }
        }

        private static void AssertAt(VisionResult result, double x, double y)
        {
            // A tolerance of 0.6 on each axis lets a result fall just over half a pixel from the
            // expected pixel centre.
            Assert.InRange(result.Xpos, x - 0.6, x + 0.6);
            Assert.InRange(result.Ypos, y - 0.6, y + 0.6);
        }

        /// <summary>The drawing point at the centre of pixel (x, y), y up.</summary>
        private static PointF At(double x, double y) => new PointF((float)(x + 0.5), (float)(479.5 - y));

        /// <summary>The grey of pixel (x, y), y up, in the camera image.</summary>
        private static int Pixel(TestEngine engine, int x, int y)
        {
            var buffer = new byte[2];
            var pixel = new ObmeRel.vbVsToolRect { dCenter = new double[] { x, y }, dWidth = 1, dHeight = 1 };
            // A 1x1 rectangle centred on (x, y) reads a single pixel, whose grey comes back in the
            // buffer's first byte.
            engine.System.CameraManager.GetCamera(1).PrimaryImage.ImageHandle.ReadRect(pixel, 1, ref buffer);
            return buffer[0];
        }

        /// <summary>An asymmetric 60x60 mark centred on drawing point (x, y), turned counter-clockwise (y up) by angle.</summary>
        private static void DrawPattern(Graphics g, float x, float y, float angle)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Translating first and then rotating turns the mark about its own centre. The angle
            // is negated because drawing y points down, so a positive angle appears
            // counter-clockwise with y up.
            g.TranslateTransform(x, y);
            g.RotateTransform(-angle);
            // A top bar, a left bar and a disk in the lower right give the mark no rotational
            // symmetry, so the finder can report only one angle.
            g.FillRectangle(Brushes.Black, -30, -30, 60, 15);
            g.FillRectangle(Brushes.Black, -30, -15, 15, 45);
            g.FillEllipse(Brushes.Black, 5, 5, 15, 15);
            // Resetting keeps the transform from shifting a second mark drawn on the same
            // Graphics.
            g.ResetTransform();
        }

        /// <summary>A line fitter for a dark-inside edge, placed at (x, y, angle) in the frame of each result of relative.</summary>
        private static ObmeRel.Tools.Wrappers.LineFitter RelativeLine(TestEngine engine, IVisionTool relative, float x, float y, float angle)
        {
            // The fitter's 40x20 region is positioned relative to each result of the given tool,
            // so one fitter yields a line for every blob.
            var line = engine.CreateTool<ObmeRel.Tools.Wrappers.LineFitter>();
            line.RelativeToolName = relative.Name;
            line.XPos = x;
            line.YPos = y;
            line.Angle = angle;
            line.Width = 40;
            line.Height = 20;
            line.EdgeMode = ObmeRel.LineFitter.UseWhichEdges.LIGHT;
            return line;
        }
    }
}
