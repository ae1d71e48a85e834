// Replacement for the maker's VisionStream push server (named blobs over TCP, see README), written for this program.
using System;
using Ralvenia.Common.Communication.Servers;
using Ralvenia.Common.Core.Logging;

namespace Ralvenia.Common.Communication.Protocols.VisionStream.Server
{
    public class LargeByteArray
    {
        internal readonly byte[] Data;

        public LargeByteArray(byte[] data) { Data = data; }
    }

    /// <summary>A named blob for the monitoring clients.</summary>
    public class VisionData
    {
        internal readonly string Name;
        internal readonly LargeByteArray Data;

        public VisionData(string name, LargeByteArray data)
        {
            Name = name;
            Data = data;
        }
    }

    /// <summary>
    /// Listens from construction on TCP port 5300 + instance number and sends each blob to every
    /// client as a line "&lt;name&gt; &lt;byte length&gt;" followed by the bytes. What clients send is ignored.
    /// </summary>
    public class VisionDataServer
    {
        private const int BasePort = 5300;
        private readonly TcpServer server;

        public VisionDataServer(ILogService logService, int instanceNumber)
        {
            server = new TcpServer(logService.GetLogSource(nameof(VisionDataServer)), BasePort + instanceNumber, null);
            server.ClientsChanged += () => ClientCountChange?.Invoke(this, EventArgs.Empty);
            server.Start();
        }

        public int ClientCount => server.ClientCount;

        /// <summary>Raised on a server thread when a client comes or goes.</summary>
        public event EventHandler ClientCountChange;

        /// <summary>Queues the blob for every client and returns at once.</summary>
        public void SendData(VisionData data)
        {
            var bytes = data.Data.Data ?? new byte[0];
            var header = TcpServer.Utf8.GetBytes(data.Name + " " + bytes.Length + "\r\n");
            var message = new byte[header.Length + bytes.Length];
            header.CopyTo(message, 0);
            bytes.CopyTo(message, header.Length);
            server.Broadcast(message);
        }

        public void StopServer() => server.Stop();
    }
}
