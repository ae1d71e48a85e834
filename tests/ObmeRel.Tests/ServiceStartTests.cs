using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using ObmeRel.Engine.Service;
using Xunit;

namespace ObmeRelTests
{
    /// <summary>The service's start job: OnStart opens the servers, OnStop closes them.</summary>
    public class ServiceStartTests
    {
        [Fact]
        public void StartAnswersOnTheServersAndStopClosesThem()
        {
            // RootDirectory is relative under Mono, so the data folder lands in a temporary working folder.
            var workDir = Path.Combine(Path.GetTempPath(), "obmerel-service-test");
            Directory.CreateDirectory(workDir);
            // The discoverer needs Providers/ beside the exe; the test output has none unless copied.
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(typeof(VisionExecutionService).Assembly.Location), "Providers"));
            var oldDir = Environment.CurrentDirectory;
            Environment.CurrentDirectory = workDir;
            var service = new VisionExecutionService();
            try
            {
                Call(service, "OnStart", new object[] { new string[0] });
                Assert.True(Directory.Exists(VisionExecutionService.RootDirectory));

                using (var log = new TcpClient("localhost", 20001) { ReceiveTimeout = 5000 })
                {
                    Assert.Equal("0 Success 4.0.0.0", TestEngine.Send(5200, "GET system.engineversion"));
                    Assert.Matches("^0 Success [1-9]", TestEngine.Send(5200, "GET system.cameracount"));
                    Assert.Equal("0 Success False", TestEngine.Send(5200, "GET system.islicensed"));
                    Assert.NotNull(new StreamReader(log.GetStream()).ReadLine());
                }

                using (var udp = new UdpClient())
                {
                    udp.Client.ReceiveTimeout = 5000;
                    udp.Send(Encoding.UTF8.GetBytes("DISCOVER"), 8, "localhost", 5400);
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    Assert.NotEmpty(udp.Receive(ref from));
                }
            }
            finally
            {
                Call(service, "OnStop", new object[0]);
                Environment.CurrentDirectory = oldDir;
                try
                {
                    Directory.Delete(workDir, true);
                }
                catch (IOException)
                {
                    // Under MONO_IOMAP=all Mono maps the backslashes in the folder names and cannot remove them.
                }
            }

            Assert.Throws<SocketException>(() => new TcpClient("localhost", 5200).Dispose());
        }

        /// <summary>Runs a protected ServiceBase method the way the service host does.</summary>
        private static void Call(ServiceBase service, string method, object[] args)
        {
            typeof(ServiceBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }
    }
}
