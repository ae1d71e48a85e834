using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using ObmeRel.Processes;
using ObmeRel.System;
using ObmeRel.Tools;
using ObmeRel.Tools.Wrappers;
using Xunit;

namespace ObmeRelTests
{
    /// <summary>
    /// Tool properties, process runs and results over both command servers, the notifications on
    /// the data server, the network log server and the discovery server, as clients use them.
    /// </summary>
    public class ServerTests
    {
        [Fact]
        public void ToolPropertyGetAndSetOverBothServers()
        {
            using (var engine = new TestEngine())
            {
                engine.CreateTool<FindBlob>(name: "Blob1");

                // GET over either server reads back what a SET over the other put in, names in any case.
                Assert.Equal((0, "55"), engine.Query("Blob1.threshold", "55"));
                Assert.Equal((0, "55"), engine.Query("BLOB1.Threshold", remote: true));
                Assert.Equal((0, "sort_left_most"), engine.Query("Blob1.resultsort", "sort_left_most", remote: true));
                Assert.Equal((0, "SORT_LEFT_MOST"), engine.Query("Blob1.resultsort"));

                Assert.Equal((-36, string.Empty), engine.Query("Nope.threshold"));
                Assert.Equal((-37, string.Empty), engine.Query("Blob1.nope", remote: true));
                Assert.Equal("-19 InvalidParameter bogus", engine.Send("SET Blob1.resultsort bogus"));
                Assert.Equal((-27, string.Empty), engine.Query("Blob1"));
            }
        }

        [Fact]
        public void ProcessRunResultsAndCountsOverBothServers()
        {
            using (var engine = new TestEngine())
            {
                // A 40x40 square left of a 20x20 one, both inside the blob tool's default region.
                engine.LoadImage(g =>
                {
                    g.FillRectangle(Brushes.Black, 260, 200, 40, 40);
                    g.FillRectangle(Brushes.Black, 350, 230, 20, 20);
                });
                var blob = engine.CreateTool<FindBlob>(name: "Blob1");
                AddProcess(engine, "P1", blob);
                AddProcess(engine, "P2", blob, engine.CreateTool<Finder>(name: "Finder1"));

                Assert.StartsWith("0 Success index=0 ", engine.Send("RUN P1"));
                Assert.Equal("0 Success 2", engine.Send("COUNT P1", true));
                Assert.Equal("0 Success 2", engine.Send("COUNT P1.Blob1"));

                // Results are 1-based here; the fields are the robot coordinates and data of each result.
                var first = (VisionResult)blob.Result.Results[0];
                var second = (VisionResult)blob.Result.Results[1];
                Assert.Equal(Format(first, 0), engine.Send("RESULTS P1.Blob1 1"));
                Assert.Equal(Format(second, 1), engine.Send("RESULTS P1 2", true));
                Assert.Equal(new[] { "0 Success 2", Format(first, 0), Format(second, 1) }, SendAll(engine, "ALLRESULTS P1.Blob1"));
                Assert.Equal(279.5, first.RobXPos, 1);
                Assert.Equal(479 - 219.5, first.RobYPos, 1);

                Assert.StartsWith("-11 INVALID_LOCATION index=0 ", engine.Send("RESULTS P1 0"));
                Assert.StartsWith("-31 ResultIndexOutOfBounds index=0 ", engine.Send("RESULTS P1 3"));
                Assert.StartsWith("-34 ToolNameNotFound index=0 ", engine.Send("RESULTS P1.Nope 1", true));
                Assert.Equal("-34 ToolNameNotFound 0", engine.Send("COUNT P1.Nope"));
                Assert.Equal("-4 CommandParameterError", engine.Send("RESULTS P1 x"));

                // Unknown processes: NOT_FOUND, and a failed all-results answer with no entries.
                Assert.StartsWith("-25 NOT_FOUND index=0 ", engine.Send("RUN p1"));
                Assert.StartsWith("-25 NOT_FOUND index=0 ", engine.Send("RESULTS Nope.Blob1 1", true));
                Assert.Equal("-25 NOT_FOUND 0", engine.Send("COUNT Nope", true));
                Assert.Equal(new[] { "-27 OPERATION_FAILED 0" }, SendAll(engine, "ALLRESULTS Nope"));
                Assert.Equal("-36 UNKNOWN_COMMAND", engine.Send("ALLRESULTS P1"));

                // A tool that fails its pre-run check stops the whole process before any tool runs.
                engine.LoadImage(g => { });
                Assert.StartsWith("-43 VsNotTrained ", engine.Send("RUN P2", true));
                Assert.Equal(2, blob.Result.ResultCount);
            }
        }

        [Fact]
        public void DataServerStreamsImagesResultsPropertiesAndProjectLoads()
        {
            using (var engine = new TestEngine())
            {
                // A dark square in the top left part of the blob tool's default region.
                engine.LoadImage(g => g.FillRectangle(Brushes.Black, 250, 190, 40, 40));
                var acquire = engine.CreateTool<Acquire>(name: "Acquire1");
                var blob = engine.CreateTool<FindBlob>(name: "Blob1");
                engine.Run(blob);

                using (var client = new TcpClient("127.0.0.1", 5300 + engine.Instance))
                {
                    engine.WaitForDataClient();
                    var stream = client.GetStream();
                    stream.ReadTimeout = 10000;
                    Assert.Equal((0, "sort_left_most"), engine.Query("Blob1.resultsort", "sort_left_most", remote: true));
                    // Nothing was queued before a client came, so the property notice (the value read back) is the first blob.
                    Assert.Equal(new KeyValuePair<string, string>("PropertyUpdate", "Blob1.resultsort=SORT_LEFT_MOST"), ReadText(stream));

                    engine.Run(acquire);
                    engine.Run(blob);
                    engine.Send("SET system.closeproject 1");
                    var blobs = new Dictionary<string, byte[]>();
                    while (!blobs.ContainsKey("ProjectLoaded"))
                    {
                        var item = TestEngine.ReadBlob(stream);
                        blobs[item.Name] = item.Data;
                    }

                    using (var image = OpenCvSharp.Cv2.ImDecode(blobs["Primary Image [1]"], OpenCvSharp.ImreadModes.Grayscale))
                    {
                        Assert.Equal(new OpenCvSharp.Size(640, 480), image.Size());
                        Assert.True(image.At<byte>(210, 270) < 64);
                        Assert.True(image.At<byte>(479 - 210, 270) > 192);
                    }

                    var results = Encoding.UTF8.GetString(blobs["VisionResults[Blob1]"]);
                    Assert.StartsWith("ToolName Blob1\r\nExecutionTime ", results);
                    Assert.Contains("\r\nResultCount 1\r\nObjectID 0\r\nObjectIndex 1\r\nXPos 269.5\r\nYPos 269.5\r\n", results);
                    Assert.Contains("\r\nsDataCount 13\r\nsData_0 0\r\nsData_1 0\r\n", results);
                    Assert.Equal(string.Empty, Encoding.UTF8.GetString(blobs["ProjectLoaded"]));
                }
            }
        }

        /// <summary>Puts a process where the licence-checked AddProcess would.</summary>
        private static void AddProcess(TestEngine engine, string name, params IVisionTool[] tools)
        {
            var process = new VisionProcess { Name = name };
            process.VisionTools.AddRange(tools);
            engine.Processes.Add(process);
        }

        /// <summary>The reply line a results request gives for one result.</summary>
        private static string Format(VisionResult r, int index)
        {
            return FormattableString.Invariant($"0 Success index={index} x={(float)r.RobXPos} y={(float)r.RobYPos} z=0 yaw=0 pitch=0 roll={(float)r.RobRollPos} insactual={r.InspectActual} insstatus={(r.InspectStatus != 0 ? 1 : 0)} info={string.Join(",", r.sData.Select(f => f.ToString(global::System.Globalization.CultureInfo.InvariantCulture)))} statusstr= data=");
        }

        /// <summary>Sends an ALLRESULTS request to the remote command server: the count line, then as many entries as it counts.</summary>
        private static string[] SendAll(TestEngine engine, string line) => engine.Send(line, true, reply => int.Parse(reply.Split(' ')[2])).Split('\n');

        private static KeyValuePair<string, string> ReadText(Stream stream)
        {
            var blob = TestEngine.ReadBlob(stream);
            return new KeyValuePair<string, string>(blob.Name, Encoding.UTF8.GetString(blob.Data));
        }
    }
}
