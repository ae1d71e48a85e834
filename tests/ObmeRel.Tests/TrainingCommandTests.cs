/*
 * Checks the training commands of the object finder and classifier engines through a TestEngine.
 * Each test sets engine parameters with text queries, draws synthetic frames with the GDI+
 * helpers, and starts training. It then polls trainstatus until it leaves "1", and copies, lists,
 * deletes and loads the trained item. Finally it runs the matching vision tool on new frames and
 * checks positions, angles and detection flags. AssertPartAt holds the geometry that the offset
 * adds to every found part.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ObmeRel.Tools.Wrappers;
using OpenCvSharp;
using Xunit;

namespace ObmeRelTests
{
    public class TrainingCommandTests
    {
        [Fact]
        public void ObjectFinderEngineTrainsATemplateThatFindsMovedAndRotatedParts()
        {
            // The 1200x600 frame is wide enough to hold two 360x300 parts side by side later in
            // the test.
            using (var engine = new TestEngine(frameWidth: 1200, frameHeight: 600))
            {
                // A query with a value sets the parameter, and status 0 means it was accepted; a
                // query without a value reads it back as (status, text).
                Assert.Equal(0, engine.Query("objectfinderengine.cameranumber", "1").Status);
                Assert.Equal(0, engine.Query("objectfinderengine.coarse_image_reduction_ratio", "0.1").Status);
                Assert.Equal((0, "0.1"), engine.Query("objectfinderengine.coarse_image_reduction_ratio"));
                // One unrotated part centred at (600, 300) is drawn, so the trained template
                // origin is expected within 15 pixels of that point.
                engine.LoadImage(g => DrawPart(g, 600, 300, 0));
                // The name ".." is expected to be refused with status -14, while a plain name is
                // accepted.
                Assert.Equal(-14, engine.Query("objectfinderengine.addimage", "..").Status);
                Assert.Equal(0, engine.Query("objectfinderengine.addimage", "Part").Status);
                // The reply "1" is the same value that WaitForTraining treats as still running;
                // the final status "0" marks a finished training.
                Assert.Equal((0, "1"), engine.Query("objectfinderengine.trainstart Part"));
                Assert.Equal("0", WaitForTraining(engine, "objectfinderengine"));
                var origin = TestEngine.Numbers(engine.Query("objectfinderengine.template_origin").Value);
                Assert.InRange(origin[0], 585, 615);
                Assert.InRange(origin[1], 284, 314);

                Assert.Equal(0, engine.Query("objectfinderengine.copytemplate", "Part Copy").Status);
                // A destination that differs from the existing "Copy" only in letter case is
                // expected to clash and return -15.
                Assert.Equal(-15, engine.Query("objectfinderengine.copytemplate", "Part copy").Status);
                // The list comes back comma-separated, and it is sorted here so the check does not
                // depend on its order.
                Assert.Equal(new[] { "Copy", "Part" }, engine.Query("objectfinderengine.listtemplates").Value.Split(',').OrderBy(n => n));
                Assert.Equal(0, engine.Query("objectfinderengine.deletetemplate", "Copy").Status);
                Assert.Equal((0, "Part"), engine.Query("objectfinderengine.listtemplates"));

                // The offset is saved with the template (load reads it back) and moves the results.
                Assert.Equal(0, engine.Query("objectfinderengine.useoffset", "1").Status);
                // The six offset values are read by AssertPartAt as x = 40 and roll = 90.
                // Resetting the offset to zeros after saving proves that load restores the saved
                // values.
                Assert.Equal(0, engine.Query("objectfinderengine.offset", "40 0 0 0 0 90").Status);
                Assert.Equal(0, engine.Query("objectfinderengine.save", "Part").Status);
                Assert.Equal(0, engine.Query("objectfinderengine.offset", "0 0 0 0 0 0").Status);
                Assert.Equal(0, engine.Query("objectfinderengine.load", "Part").Status);
                Assert.Equal((0, "40 0 0 0 0 90"), engine.Query("objectfinderengine.offset"));
                // The reply is expected to be base64 text beginning with the encoded PNG
                // signature.
                Assert.StartsWith("iVBORw0KGgo", engine.Query("objectfinderengine.template_image").Value);
                // 5300 + Instance is one of the three server ports that the system tests expect to
                // close on dispose.
                using (var monitor = new TcpClient("127.0.0.1", 5300 + engine.Instance))
                {
                    // The client is registered before the image is pushed, so the blob from
                    // showtrainingimage reaches this connection.
                    engine.WaitForDataClient();
                    Assert.Equal(0, engine.Query("objectfinderengine.showtrainingimage", "Part").Status);

                    var (name, jpeg) = TestEngine.ReadBlob(monitor.GetStream());
                    Assert.Equal("Primary Image [1]", name);
                    // At<byte> takes (row, column): (300, 600) is the plate centre (grey 70) and
                    // (20, 20) is background (190). Rounding to the nearest ten absorbs JPEG
                    // noise, for example 73 → 78 / 10 * 10 = 70.
                    using (var shown = Cv2.ImDecode(jpeg, ImreadModes.Grayscale))
                        Assert.Equal(new[] { 70, 190 }, new int[] { shown.At<byte>(300, 600), shown.At<byte>(20, 20) }.Select(v => (v + 5) / 10 * 10));
                }

                // The second part is drawn with clear set to false, so both parts stay on the same
                // frame.
                engine.LoadImage(g => { DrawPart(g, 300, 300, 30); DrawPart(g, 880, 290, -60, false); });
                var tool = engine.CreateTool<ObjectFinder>();
                tool.Template1Name = "Part";
                // The region is sized to the whole frame so both parts can be found.
                tool.Width = 1200;
                tool.Height = 600;
                engine.Run(tool);
                // Sorting by Xpos makes found[0] the left part and found[1] the right part.
                var found = TestEngine.Results(tool).OrderBy(r => r.Xpos).ToArray();
                Assert.Equal(2, found.Length);
                // Results use an upward y axis, so drawing y 300 is expected at world y 599 - 300.
                AssertPartAt(found[0], 300, 599 - 300, 30);
                AssertPartAt(found[1], 880, 599 - 290, -60);

                // The region keeps the parts centred in it: one around the left part, none on the empty strip between them.
                tool.Width = 100;
                // The narrow region at world y 299 matches drawing y 300. At x 600 it spans
                // 550..650, the gap between the two parts.
                tool.Height = 200;
                tool.XPos = 300;
                tool.YPos = 299;
                engine.Run(tool);
                AssertPartAt(Assert.Single(TestEngine.Results(tool)), 300, 599 - 300, 30);
                tool.XPos = 600;
                engine.Run(tool);
                Assert.Empty(tool.Result.Results);
            }
        }

        [Fact]
        public void ClassifierEngineTrainsAModelThatTellsPositiveFromNegative()
        {
            // The default frame is 640x480, so world y is 479 minus drawing y: drawing (160, 119)
            // is world (160, 360).
            using (var engine = new TestEngine())
            {
                // The region is centred on world (160, 360), drawing (160, 119).
                foreach (var (name, value) in new[] { ("cameranumber", "1"), ("roi_x", "160"), ("roi_y", "360"), ("roi_width", "120"), ("roi_height", "120"), ("image_scale_percent", "50"), ("contextpercent", "5"), ("usecolor", "0") })
                {
                    Assert.Equal(0, engine.Query("classifierengine." + name, value).Status);
                }

                Assert.Equal((0, "50"), engine.Query("classifierengine.image_scale_percent"));
                for (int i = 0; i < 3; i++)
                {
                    // Each sample is shifted by (4i, -3i) around the region centre, up to (8, -6)
                    // for i = 2. The circle and cross are both centred at drawing (160, 119)
                    // before the shift.
                    engine.LoadImage(g => DrawCircle(g, 4 * i, -3 * i));
                    Assert.Equal(0, engine.Query("classifierengine.addpositiveimage", "M").Status);
                    engine.LoadImage(g => DrawCross(g, 4 * i, -3 * i));
                    Assert.Equal(0, engine.Query("classifierengine.addnegativeimage", "M").Status);
                }

                Assert.Equal((0, "1"), engine.Query("classifierengine.trainstart M"));
                Assert.Equal("0", WaitForTraining(engine, "classifierengine"));
                Assert.Equal(0, engine.Query("classifierengine.copymodel", "M M2").Status);
                // As with templates, a destination that differs from "M2" only in case is expected
                // to be refused, here with -4.
                Assert.Equal(-4, engine.Query("classifierengine.copymodel", "M m2").Status);
                Assert.Equal(new[] { "M", "M2" }, engine.Query("classifierengine.listmodels").Value.Split(',').OrderBy(n => n));
                Assert.Equal(0, engine.Query("classifierengine.deletemodel", "M").Status);
                Assert.Equal((0, "M2"), engine.Query("classifierengine.listmodels"));
                // roi_x is changed before loading so the reply of 160 shows that load restores the
                // region saved with the model.
                Assert.Equal(0, engine.Query("classifierengine.roi_x", "10").Status);
                Assert.Equal(0, engine.Query("classifierengine.load", "M2").Status);
                Assert.Equal((0, "160"), engine.Query("classifierengine.roi_x"));

                var tool = engine.CreateTool<Classifier>();
                tool.ModelName = "M2";
                tool.XPos = 160; // on the training region
                tool.YPos = 360;
                // The (2, 2) shift differs from every training shift, so the model is tested on
                // unseen positions.
                engine.LoadImage(g => DrawCircle(g, 2, 2));
                engine.Run(tool);
                var positive = Assert.Single(TestEngine.Results(tool));
                engine.LoadImage(g => DrawCross(g, 2, 2));
                engine.Run(tool);
                var negative = Assert.Single(TestEngine.Results(tool));
                // sData[0] carries the DetectionResult value cast to float.
                Assert.Equal((float)DetectionResult.Found, positive.sData[0]);
                Assert.Equal((float)DetectionResult.NotFound, negative.sData[0]);
                Assert.Equal(new[] { 160.0, 360.0 }, new[] { positive.Xpos, positive.Ypos });

                // Relative to a blob finder, each part is classified where it lies: the cross on the region, the circle at (460, 160).
                engine.LoadImage(g => { DrawCross(g, 0, 0); DrawCircle(g, 300, 200); });
                // The blob tool covers the whole frame. With XPos and YPos set to 0, the
                // classifier runs at each blob it reports.
                var blob = engine.CreateTool<FindBlob>();
                blob.Width = 640;
                blob.Height = 480;
                tool.RelativeToolName = blob.Name;
                tool.XPos = tool.YPos = 0;
                engine.Run(tool);
                var parts = TestEngine.Results(tool).OrderBy(r => r.Xpos).ToArray();
                // Sorted by x, the cross at world x 160 comes first. The circle is drawn at (460,
                // 319), which is world (460, 479 - 319 = 160).
                Assert.Equal(new[] { (float)DetectionResult.NotFound, (float)DetectionResult.Found }, parts.Select(r => r.sData[0]));
                Assert.InRange(parts[1].Xpos, 455, 465);
                Assert.InRange(parts[1].Ypos, 155, 165);
                tool.ModelName = "M";
                // Model "M" was deleted above, so running with it is expected to throw.
                Assert.Throws<ApplicationException>(() => engine.Run(tool));

                // Without its samples the model cannot be trained again.
                Assert.Equal(0, engine.Query("classifierengine.clear", "M2").Status);
                Assert.Equal((0, "1"), engine.Query("classifierengine.trainstart M2"));
                // trainstart still answers "1", and the failure shows only in the final status,
                // expected to be -37.
                Assert.Equal("-37", WaitForTraining(engine, "classifierengine"));
            }
        }

        /// <summary>A dark plate with a light hole and a mid-grey pad, centred at (x, y) and turned by angle (degrees, counterclockwise on screen).</summary>
        private static void DrawPart(Graphics g, float x, float y, float angle, bool clear = true)
        {
            // Passing clear as false lets a second part be drawn on a frame that already holds
            // one.
            if (clear)
            {
                g.Clear(Color.FromArgb(190, 190, 190));
            }

            // Saving and restoring the graphics state keeps this part's transform from affecting
            // later drawing on the same Graphics.
            var state = g.Save();
            g.TranslateTransform(x, y);
            // GDI+ turns clockwise on a y-down screen, so the angle is negated to make positive
            // angles turn counterclockwise.
            g.RotateTransform(-angle);
            g.FillRectangle(new SolidBrush(Color.FromArgb(70, 70, 70)), -180, -150, 360, 300);
            // The hole sits off-centre (centre at 110, -90 in part coordinates), which gives the
            // template a distinct orientation.
            g.FillEllipse(new SolidBrush(Color.FromArgb(220, 220, 220)), 70, -130, 80, 80);
            g.FillRectangle(new SolidBrush(Color.FromArgb(150, 150, 150)), -150, 60, 100, 50);
            g.Restore(state);
        }

        private static void DrawCircle(Graphics g, int dx, int dy) => g.FillEllipse(Brushes.Black, 120 + dx, 79 + dy, 80, 80);

        private static void DrawCross(Graphics g, int dx, int dy)
        {
            g.FillRectangle(Brushes.Black, 155 + dx, 64 + dy, 10, 110);
            g.FillRectangle(Brushes.Black, 105 + dx, 114 + dy, 110, 10);
        }

        /// <summary>The template's offset (40, 0, roll 90) turns with the part.</summary>
        private static void AssertPartAt(VisionResult result, double x, double y, double angle)
        {
            var radians = angle * Math.PI / 180;
            // The expected point is the centre plus the 40-pixel offset turned by the part angle,
            // within ±8. At 30° that adds (34.6, 20.0), and y is added because result y points up.
            Assert.InRange(result.Xpos, x + 40 * Math.Cos(radians) - 8, x + 40 * Math.Cos(radians) + 8);
            Assert.InRange(result.Ypos, y + 40 * Math.Sin(radians) - 8, y + 40 * Math.Sin(radians) + 8);
            // The expected Theta is angle + 90 for the roll. The double modulo wraps the
            // difference into -180..180, for example Theta 119 at angle 30 gives -1 and an error
            // of 1.
            Assert.InRange(Math.Abs(((result.Theta - angle - 90) % 360 + 540) % 360 - 180), 0, 3);
        }

        private static string WaitForTraining(TestEngine engine, string group)
        {
            var watch = Stopwatch.StartNew();
            string status;
            // The loop polls every 100 ms for up to two minutes. On timeout it returns the last
            // status, which may still be "1", so the caller's assertion fails rather than hangs.
            while ((status = engine.Query(group + ".trainstatus").Value) == "1" && watch.Elapsed < TimeSpan.FromMinutes(2))
            {
                Thread.Sleep(100);
            }

            return status;
        }
    }
}
