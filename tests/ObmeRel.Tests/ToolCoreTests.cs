/*
 * Exercises the tool base through a fresh TestEngine in each test: text GET and SET of properties
 * through PropertyQuery, linking a tool to a relative tool, running a tool at its own region or at
 * each result of that tool, and writing a tool entry as text and rebuilding a tool from it. Each
 * engine sits in a using block, so its system and temporary folder are released when the test
 * ends. Tools come from CreateTool, which adds them without a licence check. Set and RoundTrip are
 * the shared helpers.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using ObmeRel.Tools;
using ObmeRel.Tools.Wrappers;
using ObmeRel.Tools.Wrappers.Serialization;
using Ralvenia.Common.Communication.Protocols.PVComm;
using Xunit;

namespace ObmeRelTests
{
    /// <summary>The tool base's jobs: property text access, relative tools and their locations, tool serialization.</summary>
    public class ToolCoreTests
    {
        [Fact]
        public void PropertyQueryGetsAndSetsPropertiesAsInvariantText()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // German culture writes decimals with a comma, so reading "12.5" back unchanged shows
            // that the text is converted invariantly in both directions; the finally block
            // restores the thread's culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var engine = new TestEngine())
                {
                    var blob = engine.CreateTool<FindBlob>();
                    // The lower-case "threshold" still succeeds, so property names match
                    // regardless of case.
                    Assert.Equal("77", Set(blob, "threshold", "77"));
                    Assert.Equal("12.5", Set(blob, "Width", "12.5"));
                    // Enum text is matched regardless of case and read back in its declared
                    // spelling; the numeric text "255" is accepted as well and reads back as
                    // DARK_OBJECT.
                    Assert.Equal("LIGHT_OBJECT", Set(blob, "ObjectColor", "light_object"));
                    Assert.Equal("DARK_OBJECT", Set(blob, "ObjectColor", "255"));
                    Assert.Equal("True", Set(blob, "IgnoreClipped", "true"));
                    Assert.Equal(77, blob.Threshold);
                    Assert.Equal(12.5f, blob.Width);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void PropertyQueryRefusesUnknownHiddenAndUnconvertibleProperties()
        {
            using (var engine = new TestEngine())
            {
                var blob = engine.CreateTool<FindBlob>();
                // These values are taken now so that the final assert can show the refused SETs
                // changed nothing.
                var (background, color, threshold) = (blob.Background, blob.ObjectColor, blob.Threshold);
                // Unknown, read-only, Browsable(false) and SerializationVisibility(false) names.
                foreach (var name in new[] { "NoSuchProperty", "ResultOnNotFound", "Background", "AutoThresh" })
                {
                    string value = null;
                    // A GET starts from a null value; the same name is then tried as a SET with
                    // some text.
                    Assert.Equal(ErrorCodes.UnknownCommandOrProperty, blob.PropertyQuery(PropertyAccess.GET, name, ref value));
                    value = "5";
                    Assert.Equal(ErrorCodes.UnknownCommandOrProperty, blob.PropertyQuery(PropertyAccess.SET, name, ref value));
                }

                string grey = "GREY_OBJECT", abc = "abc";
                // A known name with an unacceptable value gives InvalidParameter, not
                // UnknownCommandOrProperty.
                Assert.Equal(ErrorCodes.InvalidParameter, blob.PropertyQuery(PropertyAccess.SET, "ObjectColor", ref grey));
                // Text that is no number, for a number and for a bool.
                Assert.Equal(ErrorCodes.InvalidParameter, blob.PropertyQuery(PropertyAccess.SET, "Threshold", ref abc));
                Assert.Equal(ErrorCodes.InvalidParameter, blob.PropertyQuery(PropertyAccess.SET, "IgnoreClipped", ref abc));
                Assert.Equal((background, color, threshold), (blob.Background, blob.ObjectColor, blob.Threshold));
            }
        }

        [Fact]
        public void RelativeToolNameLinksProjectToolsButNoCircle()
        {
            using (var engine = new TestEngine())
            {
                var blob = engine.CreateTool<FindBlob>();
                var window = engine.CreateTool<PixelWindowColor>();
                window.RelativeToolName = blob.Name;
                Assert.Equal(blob.Name, window.RelativeToolName);
                // The link is resolved to the tool object itself, and the list holds just that one
                // tool.
                Assert.Same(blob, Assert.Single(window.RelativeToolList.Cast<IVisionTool>()));

                // Linking blob back to window would close a circle, so the name ends up empty. A
                // tool naming itself is handled the same way, and so is a name no tool has; that
                // last case also drops window's earlier valid link instead of keeping it.
                blob.RelativeToolName = window.Name;
                Assert.Equal(string.Empty, blob.RelativeToolName);
                blob.RelativeToolName = blob.Name;
                Assert.Equal(string.Empty, blob.RelativeToolName);
                window.RelativeToolName = "NoSuchTool";
                Assert.Equal(string.Empty, window.RelativeToolName);
            }
        }

        [Fact]
        public void ToolRunsAtItsOwnPositionOrAtEachResultOfItsRelativeTool()
        {
            using (var engine = new TestEngine())
            {
                engine.LoadImage(g =>
                {
                    // Two black 40×40 squares, both away from the frame centre, give FindBlob
                    // exactly two objects.
                    g.FillRectangle(Brushes.Black, 100, 100, 40, 40);
                    g.FillRectangle(Brushes.Black, 400, 300, 40, 40);
                });
                var blob = engine.CreateTool<FindBlob>();
                // The search region covers the whole 640×480 frame, so both squares fall inside
                // it.
                blob.Width = 640;
                blob.Height = 480;
                var window = engine.CreateTool<PixelWindowColor>();
                window.Width = window.Height = 6;
                engine.Run(window);
                var own = Assert.Single(TestEngine.Results(window));
                // With no relative tool, the 6×6 window stays at its own position (320, 240) and
                // reads white, 255.
                Assert.Equal(new[] { 320d, 240d, 255d }, new[] { own.Xpos, own.Ypos, own.sData[0] });

                // As a relative tool's offset, (10, 0) is turned by each blob's angle.
                window.RelativeToolName = blob.Name;
                // XPos and YPos now act as an offset from each blob, not as an absolute position.
                window.XPos = 10;
                window.YPos = 0;
                engine.Run(window);
                var blobs = TestEngine.Results(blob);
                var results = TestEngine.Results(window);
                Assert.Equal(2, blobs.Length);
                Assert.Equal(2, results.Length);
                for (int i = 0; i < 2; i++)
                {
                    // Theta is in degrees. At 0 the window lands 10 right of the blob's centre; at
                    // 90 it lands 10 above it with the same x.
                    double radians = blobs[i].Theta * Math.PI / 180;
                    Assert.Equal(blobs[i].Xpos + 10 * Math.Cos(radians), results[i].Xpos, 3);
                    Assert.Equal(blobs[i].Ypos + 10 * Math.Sin(radians), results[i].Ypos, 3);
                    Assert.Equal(blobs[i].Theta, results[i].Theta, 3);
                    // There is one result per blob, in blob order, and each one lies on a black
                    // square, so it reads 0.
                    Assert.Equal(i, results[i].ObjectIndex);
                    Assert.Equal(0f, results[i].sData[0]);
                }
            }
        }

        [Fact]
        public void FinderWritesAndReadsItsOwnToolEntry()
        {
            using (var engine = new TestEngine())
            {
                // Templates included; a text that is not a tool entry is refused.
                var finder = engine.CreateTool<Finder>(name: "Finder");
                // Values that differ from the defaults show that the copy really read them back.
                finder.MaxFinds = 3;
                finder.MinResultScore = 0.8;
                var finderCopy = (Finder)RoundTrip(engine, finder, out var text);
                // Swapping the leading "VisionTool" for "Other" makes FromString refuse the text.
                Assert.False(VisionToolSerializationEntry.FromString("Other" + text.Substring("VisionTool".Length), out _));
                Assert.Equal(new object[] { "Finder", 3, 0.8, 1, finder.Templates[0].Name },
                    new object[] { finderCopy.Name, finderCopy.MaxFinds, finderCopy.MinResultScore, finderCopy.Templates.Length, finderCopy.Templates[0].Name });
            }
        }

        private static string Set(IVisionTool tool, string name, string value)
        {
            // The value is reset to null before the GET, so the returned text is what the tool
            // reports, not the input echoed back.
            Assert.Equal(ErrorCodes.Success, tool.PropertyQuery(PropertyAccess.SET, name, ref value));
            value = null;
            Assert.Equal(ErrorCodes.Success, tool.PropertyQuery(PropertyAccess.GET, name, ref value));
            return value;
        }

        /// <summary>Writes the tool's entry as text and creates a tool from that text, as a project load does.</summary>
        private static IVisionTool RoundTrip(TestEngine engine, IVisionTool tool, out string text)
        {
            text = VisionToolSerializer.SerializeTool(tool).ToString();
            Assert.True(VisionToolSerializationEntry.FromString(text, out var entry));
            IVisionTool copy = null;
            // As in TestEngine.CreateTool, creation and property loading run inside
            // ExecutionManager.Invoke. The copy is never added to the system.
            engine.System.ExecutionManager.Invoke(() =>
            {
                copy = VisionToolSerializer.CreateTool(engine.LogService, engine.System, entry);
                VisionToolSerializer.DeserializeProperties(copy, entry);
            });
            return copy;
        }
    }
}
