// Replacement for the maker's network log server (log lines over TCP, see README), written for this program.
using System;
using System.Globalization;
using Ralvenia.Common.Communication.Servers;
using Ralvenia.Common.Core.Logging;

namespace Ralvenia.Common.Communication.Protocols.Logging.Network.Server
{
    /// <summary>
    /// Listens from construction on the given TCP port and sends every message of the log service
    /// to each client as one line: "&lt;time&gt; &lt;level&gt; [&lt;category&gt;] &lt;message&gt;".
    /// </summary>
    public class NetworkLogServer
    {
        private readonly LogService logService;
        private readonly TcpServer server;

        public NetworkLogServer(ILogService logService, int port)
        {
            server = new TcpServer(logService.GetLogSource(nameof(NetworkLogServer)), port, null);
            server.Start();
            this.logService = logService as LogService;
            if (this.logService != null)
            {
                this.logService.MessageLogged += OnLogged;
                this.logService.DebugMessageLogged += OnLogged;
            }
        }

        public void Stop()
        {
            if (logService != null)
            {
                logService.MessageLogged -= OnLogged;
                logService.DebugMessageLogged -= OnLogged;
            }
            server.Stop();
        }

        private void OnLogged(object sender, LogEventArgs e)
        {
            if (server.ClientCount == 0)
                return;
            // Multi-line messages (stack traces) stay on one line.
            var text = string.Join(" | ", (e.Message ?? string.Empty).Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None));
            var time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            server.Broadcast(TcpServer.Utf8.GetBytes($"{time} {e.Level} [{e.Category}] {text}\r\n"));
        }
    }
}
