// Replacement for the maker's older remote command server (line-based TCP protocol, see README), written for this program.
using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Communication.Servers;
using Ralvenia.Common.Core.Logging;

namespace Ralvenia.Common.Communication.Protocols.PVRemote.Server
{
    /// <summary>
    /// Command server on TCP port 5100 + instance number: the requests of VisionServer plus
    /// ALLRESULTS and LOAD.
    /// </summary>
    public class VisionServerRemote
    {
        private const int BasePort = 5100;
        private readonly CommandDispatcher dispatcher;

        public VisionServerRemote(ILogService logService, int instanceNumber)
        {
            var log = logService.GetLogSource(nameof(VisionServerRemote));
            dispatcher = new CommandDispatcher(log);
            pvComm = new PvCommServerEndpoint(new TcpServer(log, BasePort + instanceNumber, dispatcher.Handle));
        }

        public PvCommServerEndpoint pvComm { get; }

        public event PropertyQueryHandler PropertyQuery { add => dispatcher.PropertyQuery += value; remove => dispatcher.PropertyQuery -= value; }

        public event RemoteLoadCommandHandler RemoteLoadCommand { add => dispatcher.RemoteLoadCommand += value; remove => dispatcher.RemoteLoadCommand -= value; }

        public event ProcessResultsHandler ProcessRun { add => dispatcher.ProcessRun += value; remove => dispatcher.ProcessRun -= value; }

        public event ProcessGetResultsHandler ProcessGetResults { add => dispatcher.ProcessGetResults += value; remove => dispatcher.ProcessGetResults -= value; }

        public event ProcessGetAllResultsHandler ProcessGetAllResults { add => dispatcher.ProcessGetAllResults += value; remove => dispatcher.ProcessGetAllResults -= value; }

        public event ProcessResultsHandler ProcessGetNumResults { add => dispatcher.ProcessGetNumResults += value; remove => dispatcher.ProcessGetNumResults -= value; }

        /// <summary>Closes the listener and every client.</summary>
        public void StopServer() => pvComm.Server.Stop();
    }
}
