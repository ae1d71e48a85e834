// Replacement for the maker's discovery server (UDP, see README), written for this program.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Ralvenia.Common.Core.Logging;

namespace Ralvenia.Common.Communication.Protocols.PVDiscovery
{
    /// <summary>Builds the discovery reply: the engine's name and version.</summary>
    public class DiscoveryServerPayloadProvider
    {
        private readonly Version serverVersion;

        public DiscoveryServerPayloadProvider(Version serverVersion) { this.serverVersion = serverVersion; }

        internal byte[] GetPayload() => Encoding.UTF8.GetBytes("ObmeRel Engine " + serverVersion);
    }
}

namespace Ralvenia.Common.Communication.Protocols.PVDiscovery.Server
{
    /// <summary>
    /// Listens from construction on UDP port 5400 (all interfaces, broadcasts included) and answers
    /// each datagram "DISCOVER" with the payload, sent to the asking address and port.
    /// </summary>
    public class PVDiscoveryServer : IDisposable
    {
        private const int Port = 5400;
        private const string Request = "DISCOVER";
        private readonly UdpClient udp;
        private readonly Thread thread;
        private volatile bool disposed;

        public PVDiscoveryServer(ILogService logService, DiscoveryServerPayloadProvider provider)
        {
            var log = logService.GetLogSource(nameof(PVDiscoveryServer));
            try
            {
                udp = new UdpClient(new IPEndPoint(IPAddress.Any, Port));
            }
            catch (SocketException ex)
            {
                log.Log(ex, "Cannot listen on UDP port " + Port);
                return;
            }
            var payload = provider.GetPayload();
            thread = new Thread(() => Serve(payload, log)) { IsBackground = true };
            thread.Start();
        }

        public void Dispose()
        {
            disposed = true;
            udp?.Close();
            thread?.Join(1000);
        }

        private void Serve(byte[] payload, ILogSource log)
        {
            while (!disposed)
            {
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var request = udp.Receive(ref from);
                    if (string.Equals(Encoding.UTF8.GetString(request).Trim(), Request, StringComparison.OrdinalIgnoreCase))
                        udp.Send(payload, payload.Length, from);
                }
                catch (Exception ex)
                {
                    // After Dispose the closed socket ends the loop; other errors (an unreachable asker) are logged.
                    if (!disposed)
                        log.Log(ex, "Discovery request failed");
                }
            }
        }
    }
}
