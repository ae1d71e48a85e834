using System;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using ObmeRel.Camera.Providers;
using ObmeRel.Camera.Providers.Empty;
using ObmeRel.Camera.Providers.Emulation;
using ObmeRel.Processes;
using ObmeRel.Tools;
using ObmeRel.Tools.Wrappers;
using Ralvenia.Common.Core.License;
using Ralvenia.Common.Core.License.Encoding;
using Ralvenia.Common.Core.License.Network;
using Ralvenia.Common.Core.License.Storage;
using Ralvenia.Common.Core.Logging;

namespace ObmeRelTests
{
    /// <summary>
    /// A vision system joined as the service joins it (licence service that refuses, empty provider
    /// for missing cameras, Emulation cameras, Initialize), in its own root folder and on its own
    /// instance number so that its servers get their own ports.
    /// </summary>
    internal sealed class TestEngine : IDisposable
    {
        // Instance numbers (and so server ports 5100/5200/5300 + n) are taken in turn from
        // OBMEREL_TEST_INSTANCE_BASE .. + OBMEREL_TEST_INSTANCE_SPAN - 1 (10..99 by default).
        private static readonly int InstanceBase = int.TryParse(Environment.GetEnvironmentVariable("OBMEREL_TEST_INSTANCE_BASE"), out var b) ? b : 10;
        private static readonly int InstanceSpan = int.TryParse(Environment.GetEnvironmentVariable("OBMEREL_TEST_INSTANCE_SPAN"), out var s) ? s : 90;
        private static int counter = -1;

        public TestEngine(int cameraCount = 1, int frameWidth = 640, int frameHeight = 480, Action<ObmeRel.System.VisionSystem, Vis4Handles> addProviders = null, string root = null)
        {
            Instance = InstanceBase + Interlocked.Increment(ref counter) % InstanceSpan;
            Root = root ?? Path.Combine(Path.GetTempPath(), "obmerel-test-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Root);
            LogService = new LogService();
            var storage = new LicenseStorageServiceWindows();
            var network = new LicensingNetworkSource(LogService);
            var license = new LicenseService(LogService, storage, new LicenseEncodingService(LogService, storage, network), network);
            System = new ObmeRel.System.VisionSystem(LogService, license, Root, Instance);
            var handles = new Vis4Handles();
            System.CameraManager.MissingCameraProvider = new EmptyCameraProvider(handles, System);
            System.CameraManager.AddProvider(new EmulationCameraProvider(handles, System, cameraCount, frameWidth, frameHeight));

            addProviders?.Invoke(System, handles);
            System.Initialize();
        }

        public int Instance { get; }

        public string Root { get; }

        public LogService LogService { get; }

        public ObmeRel.System.VisionSystem System { get; }

        /// <summary>Creates a tool the way AddVisionTool does after its licence check, then adds it unchecked.</summary>
        public T CreateTool<T>(int cameraNumber = 1, string name = null) where T : IVisionTool
        {
            T tool = default(T);
            System.ExecutionManager.Invoke(() =>
            {
                tool = Activator.CreateInstance<T>();
                tool.InitializeHandles(System, LogService, cameraNumber);
                tool.InitToolProperties();
                tool.Name = name ?? typeof(T).Name + "_" + (System.VisionTools.Length + 1);
            });
            System.AddVisionTool(tool);
            return tool;
        }

        /// <summary>
        /// Draws a picture on a white background and loads it into the camera's image. The drawing
        /// has y down from the top row; the engine's pixel and world coordinates have y up, so
        /// drawing row r is world y = FrameHeight - 1 - r (identity calibration).
        /// </summary>
        public string LoadImage(Action<Graphics> draw, int cameraNumber = 1)
        {
            var camera = System.CameraManager.GetCamera(cameraNumber);
            var file = Path.Combine(Root, "image" + Guid.NewGuid().ToString("N") + ".bmp");
            using (var bitmap = new Bitmap(camera.Information.FrameWidth, camera.Information.FrameHeight, PixelFormat.Format24bppRgb))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    draw(graphics);
                }

                bitmap.Save(file, ImageFormat.Bmp);
            }

            System.ExecutionManager.Invoke(() => camera.PrimaryImage.LoadFromFile(file));
            return file;
        }

        public void Run(IVisionTool tool) => System.ExecutionManager.Execute(tool);

        /// <summary>Sends one request line to a command server (5200 + n, or the remote one at 5100 + n) and returns the reply line.</summary>
        public string Send(string line, bool remote = false, Func<string, int> more = null) => Send((remote ? 5100 : 5200) + Instance, line, more);

        /// <summary>Sends one request line to a port on this machine and returns the reply line, then as many more lines as more counts from it, one a line.</summary>
        public static string Send(int port, string line, Func<string, int> more = null)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream))
            using (var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" })
            {
                writer.WriteLine(line);
                var reply = reader.ReadLine();
                for (var i = more?.Invoke(reply) ?? 0; i > 0; i--)
                {
                    reply += "\n" + reader.ReadLine();
                }

                return reply;
            }
        }

        /// <summary>A GET or SET over the command server: the status and the value.</summary>
        public (int Status, string Value) Query(string name, string value = null, bool remote = false)
        {
            var reply = Send(value == null ? "GET " + name : "SET " + name + " " + value, remote);
            var parts = reply.Split(new[] { ' ' }, 3);
            return (int.Parse(parts[0]), parts.Length > 2 ? parts[2] : string.Empty);
        }

        /// <summary>An engine with the service's camera providers: the DirectShow stand-in from 003's Providers/ becomes camera 2.</summary>
        public static TestEngine WithStandInCamera()
        {
            var testDirectory = Path.GetDirectoryName(typeof(TestEngine).Assembly.Location);
            var serviceDirectory = Path.GetFullPath(Path.Combine(testDirectory, "..", "..", "..", "..", "..", "003_ObmeRelEngineService", "bin", new DirectoryInfo(testDirectory).Parent.Name, "net48"));
            return new TestEngine(addProviders: (system, handles) => new CameraProviderDiscoverer(new LogService(), handles, system, serviceDirectory).Initialize());
        }

        public static VisionResult[] Results(IVisionTool tool) => tool.Result.Results.Cast<VisionResult>().ToArray();

        public static void SetRegion(IVisionTool tool, float x, float y, float width, float height)
        {
            tool.XPos = x;
            tool.YPos = y;
            tool.Width = width;
            tool.Height = height;
        }

        /// <summary>Waits until the data server has taken a monitoring client on; only then do images and results reach it.</summary>
        public void WaitForDataClient()
        {
            object server = System;
            foreach (var field in new[] { "visionNotifyHelper", "visionDataServer" })
            {
                server = server.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(server);
            }

            var count = server.GetType().GetProperty("ClientCount");
            for (var i = 0; i < 500 && (int)count.GetValue(server) == 0; i++)
            {
                Thread.Sleep(10);
            }
        }

        public static double[] Numbers(string value) =>
            value.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>The list the licence-checked AddProcess adds to.</summary>
        public List<VisionProcess> Processes =>
            (List<VisionProcess>)typeof(ObmeRel.System.VisionSystem).GetField("processes", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(System);

        /// <summary>One blob of the monitoring stream: a line "name length", then the bytes.</summary>
        public static (string Name, byte[] Data) ReadBlob(Stream stream)
        {
            var header = new List<byte>();
            for (int c; (c = stream.ReadByte()) != '\n';)
            {
                if (c < 0) throw new EndOfStreamException();
                header.Add((byte)c);
            }

            var line = Encoding.UTF8.GetString(header.ToArray()).TrimEnd('\r');
            var split = line.LastIndexOf(' ');
            var data = new byte[int.Parse(line.Substring(split + 1))];
            for (int read = 0, n; read < data.Length; read += n)
            {
                if ((n = stream.Read(data, read, data.Length - read)) == 0) throw new EndOfStreamException();
            }

            return (line.Substring(0, split), data);
        }

        public void Dispose()
        {
            System.Dispose();
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
