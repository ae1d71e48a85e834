/*
 * Checks the camcal, correlation, camerascan and remote LOAD commands through replies of the form
 * status and value. The camcal tests compare conversions before and after a target calibration and
 * threshold a two-tone image. The correlation tests fit a known vision-to-robot affine map from
 * point pairs, then check its persistence across camera configuration and an engine restarted on
 * the same root. The remaining tests cover camera scanning and reordering, and the exact replies
 * of remote LOAD. Numbers are written with Text, so replies parse back exactly.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using ObmeRel.Tools.Wrappers;
using Xunit;

namespace ObmeRelTests
{
    public class CalibrationCommandTests
    {
        [Fact]
        public void CamcalConvertsOnTheIdentityAndOnATargetCalibration()
        {
            using (var engine = new TestEngine())
            {
                // Before any calibration the pixel and mm conversions are the identity, and
                // matrices are listed row-major.
                Assert.Equal((0, "10 20"), engine.Query("camcal.mmtopixel 1 10 20"));
                Assert.Equal((0, "10 20"), engine.Query("camcal.pixeltomm 1 10 20"));
                Assert.Equal((0, "1, 0, 0, 0, 1, 0, 0, 0, 1"), engine.Query("camcal.mmtopixeltrans 1"));
                Assert.Equal((0, "1, 0, 0, 0, 1, 0, 0, 0, 1"), engine.Query("camcal.pixeltommtrans 1"));

                // A 5 x 5 grid of 10-pixel squares at a 20-pixel pitch, calibrated as 5 mm squares at
                // a 10 mm pitch: 0.5 mm a pixel.
                engine.LoadImage(g =>
                {
                    // Squares of 10 pixels at a 20-pixel pitch, declared below as 5 mm at a 10 mm
                    // pitch, give 10 mm / 20 px = 0.5 mm per pixel.
                    for (int i = 0; i < 5; i++)
                        for (int j = 0; j < 5; j++)
                            g.FillRectangle(Brushes.Black, 275 + 20 * i, 195 + 20 * j, 10, 10);
                });
                var target = engine.CreateTool<CalibrationTargetFinder>();
                target.SquareSize = 5;
                target.SquarePitch = 10;
                target.SquarePixelArea = 50;
                engine.Run(target);

                // A pixel is taken to mm and back; a round trip to within 0.001 shows the two
                // matrices are inverses.
                var (status, value) = engine.Query("camcal.pixeltomm 1 300 260");
                Assert.Equal(0, status);
                var a = TestEngine.Numbers(value);
                var back = TestEngine.Numbers(engine.Query("camcal.mmtopixel 1 " + Text(a[0]) + " " + Text(a[1])).Value);
                Assert.Equal(300, back[0], 3);
                Assert.Equal(260, back[1], 3);

                var toMM = TestEngine.Numbers(engine.Query("camcal.pixeltommtrans 1").Value);
                var toPixel = TestEngine.Numbers(engine.Query("camcal.mmtopixeltrans 1").Value);
                // The listed matrix applied by hand to (300, 260) must give the same mm point as
                // the command, which checks its row-major order.
                Assert.Equal(a[0], toMM[0] * 300 + toMM[1] * 260 + toMM[2], 3);
                Assert.Equal(a[1], toMM[3] * 300 + toMM[4] * 260 + toMM[5], 3);
                Assert.Equal(300, toPixel[0] * a[0] + toPixel[1] * a[1] + toPixel[2], 3);
                // The length of the first column, as in ImageStore's XPixelSize, is the mm size of
                // one pixel step along x: 0.5.
                Assert.Equal(0.5, Math.Sqrt(toMM[0] * toMM[0] + toMM[3] * toMM[3]), 2);

                // The camera number comes first; without coordinates the conversion cannot decode.
                Assert.Equal(-12, engine.Query("camcal.mmtopixel 1").Status);
            }
        }

        [Fact]
        public void CamcalThresholdsALoadedImage()
        {
            using (var engine = new TestEngine())
            {
                // Left half grey 50, right half grey 200.
                engine.LoadImage(g =>
                {
                    g.FillRectangle(new SolidBrush(Color.FromArgb(50, 50, 50)), 0, 0, 320, 480);
                    g.FillRectangle(new SolidBrush(Color.FromArgb(200, 200, 200)), 320, 0, 320, 480);
                });

                // A threshold is computed automatically over a region of camera 1.
                Assert.Equal(0, engine.Query("camcal.autothresh", "1 320 240 0 200 100").Status);
                // 51 separates the two halves, grey 50 and grey 200.
                Assert.Equal((0, "51"), engine.Query("camcal.thresh 1"));

                var image = engine.System.CameraManager.GetCamera(1).PrimaryImage;
                Func<int, int> thresholdAt = x =>
                {
                    // Extracting the whole 640 by 480 image about its centre (319.5, 239.5) keeps
                    // bitmap columns aligned with image columns.
                    using (var bitmap = image.ExtractGrayscaleThresholdImage(319.5, 239.5, 640, 480, out _, out _))
                        return bitmap.GetPixel(x, 240).R;
                };

                Assert.Equal(0, engine.Query("camcal.threshimage", "1 128 false").Status);
                // Without inversion pixels above 128 turn white, so the dark half is 0 and the
                // light half 255; true swaps them.
                Assert.Equal(new[] { 0, 255 }, new[] { thresholdAt(100), thresholdAt(500) });
                Assert.Equal(0, engine.Query("camcal.threshimage", "1 128 true").Status);
                Assert.Equal(new[] { 255, 0 }, new[] { thresholdAt(100), thresholdAt(500) });
                Assert.Equal(0, engine.Query("camcal.edgethreshimage", "1 100").Status);
                // The edge image marks only the step between columns 319 and 320 and leaves both
                // flat halves black.
                Assert.Equal(new[] { 0, 255, 0 }, new[] { thresholdAt(100), Math.Max(thresholdAt(319), thresholdAt(320)), thresholdAt(500) });

                // thresh is read-only.
                Assert.Equal(-2, engine.Query("camcal.thresh", "1 100").Status);
            }
        }

        [Fact]
        public void CorrelationCalibratesVisionToRobotFromPointPairs()
        {
            using (var engine = new TestEngine())
            {
                // robot = (0.5 vx - 0.2 vy + 10, 0.2 vx + 0.5 vy - 5)
                Func<double, double, string> pair = (x, y) => "1 " + Text(x) + " " + Text(y) + " " + Text(0.5 * x - 0.2 * y + 10) + " " + Text(0.2 * x + 0.5 * y - 5);
                // addpoint replies with the number of pairs now stored.
                Assert.Equal((0, "1"), engine.Query("correlation.addpoint", pair(100, 100)));
                Assert.Equal((0, "2"), engine.Query("correlation.addpoint", pair(500, 120)));
                Assert.Equal((0, "3"), engine.Query("correlation.addpoint", pair(300, 400)));
                Assert.Equal((0, "4"), engine.Query("correlation.addpoint", pair(80, 350)));
                Assert.Equal(0, engine.Query("correlation.calibrate", "1").Status);

                // Four non-collinear pairs fit the map exactly, so a new point matches the formula
                // to 6 decimals.
                var robot = TestEngine.Numbers(engine.Query("correlation.visiontorobot 1 200 50").Value);
                Assert.Equal(0.5 * 200 - 0.2 * 50 + 10, robot[0], 6);
                Assert.Equal(0.2 * 200 + 0.5 * 50 - 5, robot[1], 6);
                var matrix = TestEngine.Numbers(engine.Query("correlation.transform 1").Value);
                // The transform is row-major with bottom row 0, 0, 1: the map's coefficients and
                // offsets.
                Assert.Equal(new[] { 0.5, -0.2, 10, 0.2, 0.5, -5, 0, 0, 1 }, matrix.Select(m => Math.Round(m, 6)));

                var file = engine.System.CameraManager.GetCamera(1).DefaultVisionToRobotCalibrationFile;
                Assert.Equal(engine.System.CalibrationsDirectory, Path.GetDirectoryName(file));
                Assert.True(File.Exists(file));

                // Results get x, y through the matrix and its rotation added to the angle, also after a restart.
                Action<TestEngine> results = e =>
                {
                    e.LoadImage(g => g.FillRectangle(Brushes.Black, 260, 200, 40, 40));
                    var blob = e.CreateTool<FindBlob>();
                    e.Run(blob);
                    var r = Assert.Single(TestEngine.Results(blob));
                    Assert.Equal(0.5 * r.Xpos - 0.2 * r.Ypos + 10, r.RobXPos, 6);
                    Assert.Equal(0.2 * r.Xpos + 0.5 * r.Ypos - 5, r.RobYPos, 6);
                    // The map's rotation is atan2(0.2, 0.5), about 21.8°, added to the tool angle.
                    Assert.Equal(r.Theta + Math.Atan2(0.2, 0.5) * 180 / Math.PI, r.RobRollPos, 6);
                };
                // A camera configuration, like a restart, gives the camera its saved transform back.
                Assert.Equal(0, engine.Query("camerascan.configure", "1 1 0 0").Status);
                // Reconfiguring camera 1 reloads the same matrix, number for number.
                Assert.Equal(matrix, TestEngine.Numbers(engine.Query("correlation.transform 1").Value));
                results(engine);
                // The second engine shares the first one's root, so it sees the saved calibration
                // file.
                using (var restarted = new TestEngine(root: engine.Root))
                {
                    Assert.Equal(engine.Query("correlation.transform 1"), restarted.Query("correlation.transform 1"));
                    results(restarted);
                }
            }
        }

        [Fact]
        public void CorrelationRefusesTooFewOrCollinearPairsAndAnUncalibratedCamera()
        {
            using (var engine = new TestEngine())
            {
                // -15: no calibration exists yet for camera 1.
                Assert.Equal(-15, engine.Query("correlation.visiontorobot 1 10 10").Status);
                engine.Query("correlation.addpoint", "1 0 0 0 0");
                engine.Query("correlation.addpoint", "1 10 0 20 0");
                // Two pairs are too few for a fit, giving -4.
                Assert.Equal(-4, engine.Query("correlation.calibrate", "1").Status);
                engine.Query("correlation.addpoint", "1 20 0 40 0");
                // Three pairs all on y = 0 are collinear, which leaves the fit undetermined and
                // also gives -4.
                Assert.Equal(-4, engine.Query("correlation.calibrate", "1").Status);
                Assert.Equal(0, engine.Query("correlation.clearpoints", "1").Status);
                // After clearpoints the count starts again at 1.
                Assert.Equal((0, "1"), engine.Query("correlation.addpoint", "1 0 0 0 0"));
                // Refused calibrations write no file.
                Assert.False(Directory.Exists(engine.System.CalibrationsDirectory) && Directory.GetFiles(engine.System.CalibrationsDirectory).Any());
            }
        }

        [Fact]
        public void CamerascanListsTheScannedCamerasAndConfiguresThem()
        {
            using (var engine = new TestEngine(cameraCount: 2))
            {
                Assert.Equal((0, "2"), engine.Query("camerascan.count"));
                // Emulation cameras are named by their number.
                Assert.Equal((0, "Emulation Camera 2"), engine.Query("camerascan.name 2"));
                Assert.Equal((0, "Emulation"), engine.Query("camerascan.type 1"));
                Assert.Equal((0, "640x480"), engine.Query("camerascan.resolutions 1"));
                Assert.Equal((0, "0"), engine.Query("camerascan.resolution 1"));
                Assert.Equal((0, "2"), engine.Query("camerascan.cameranumber 2"));

                // Swap the two cameras: camera 1 is scan entry 1 (zero-based), camera 2 entry 0.
                Assert.Equal(0, engine.Query("camerascan.configure", "2 1 1 0 2 0 0").Status);
                Assert.Equal("Emulation Camera 2", engine.System.CameraManager.GetCamera(1).Information.FriendlyName);
                Assert.Equal((0, "1"), engine.Query("camerascan.cameranumber 2"));
                using (var restarted = new TestEngine(cameraCount: 2, root: engine.Root))
                {
                    Assert.Equal("Emulation Camera 2", restarted.System.CameraManager.GetCamera(1).Information.FriendlyName);
                }

                // There is no third scan entry, so -19.
                Assert.Equal(-19, engine.Query("camerascan.name 3").Status);
                // Scan entry 5 does not exist, so -18.
                Assert.Equal(-18, engine.Query("camerascan.configure", "1 1 5 0").Status);
                // Following the layout above, this maps camera 1 twice and camera 2 not at all,
                // and it is also refused with -18.
                Assert.Equal(-18, engine.Query("camerascan.configure", "2 1 0 0 1 1 0").Status);
                // Refused configurations leave the earlier swap in place.
                Assert.Equal("Emulation Camera 2", engine.System.CameraManager.GetCamera(1).Information.FriendlyName);
            }
        }

        [Fact]
        public void RemoteLoadCommandsAnswerAsWritten()
        {
            using (var engine = new TestEngine())
            {
                var file = engine.LoadImage(g => g.FillEllipse(Brushes.Black, 100, 100, 50, 50));
                // Remote LOAD answers 1 - when it is given a kind and a file.
                Assert.Equal("1 -", engine.Send("LOAD image " + file, remote: true));
                Assert.Equal("1 -", engine.Send("LOAD importproject " + file, remote: true));
                Assert.Equal("1 -", engine.Send("LOAD IMPORT " + file, remote: true));
                // A missing file or an unknown kind is UNKNOWN_COMMAND.
                Assert.Equal("-36 UNKNOWN_COMMAND", engine.Send("LOAD image", remote: true));
                Assert.Equal("-36 UNKNOWN_COMMAND", engine.Send("LOAD picture " + file, remote: true));
                // Without the remote flag the same line is not recognised as a command.
                Assert.Equal("-36 UNKNOWN_COMMAND", engine.Send("LOAD image " + file));
            }
        }

        /// <summary>
        /// The round-trip format in invariant culture writes doubles that parse back to the same
        /// value on any locale.
        /// </summary>
        private static string Text(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    }
}
