// Replacement for the maker's PVComm command server (line-based TCP protocol, see README), written for this program.
using System;
using System.Globalization;
using System.Linq;
using Ralvenia.Common.Communication.Servers;
using Ralvenia.Common.Core.Logging;

namespace Ralvenia.Common.Communication.Protocols.PVComm
{
    public delegate void PropertyQueryHandler(PropertyAccess Access, string ToolName, ref string Value, ref int Status);

    public delegate void ProcessResultsHandler(string ProcessName, ref VisionServer.PvResults Results);

    public delegate void ProcessGetResultsHandler(string ProcessName, int ResultIndex, VisionServer.PvLocation RobotLoc, ref VisionServer.PvResults Results);

    public delegate void ProcessGetAllResultsHandler(string ProcessName, ref VisionServer.PvResults[] Results);

    public delegate void RemoteLoadCommandHandler(string Command, ref string[] CmdData, ref int Status);

    /// <summary>The listening side of a command server; it listens only after StartServer.</summary>
    public class PvCommServerEndpoint
    {
        internal readonly TcpServer Server;

        internal PvCommServerEndpoint(TcpServer server) { Server = server; }

        /// <summary>Starts listening; a second call does nothing.</summary>
        public void StartServer() => Server.Start();
    }

    /// <summary>
    /// Command server on TCP port 5200 + instance number: each request line raises one event and
    /// is answered by one reply line.
    /// </summary>
    public class VisionServer
    {
        private const int BasePort = 5200;
        private readonly CommandDispatcher dispatcher;

        public VisionServer(ILogService logService, int instanceNumber)
        {
            var log = logService.GetLogSource(nameof(VisionServer));
            dispatcher = new CommandDispatcher(log);
            pvComm = new PvCommServerEndpoint(new TcpServer(log, BasePort + instanceNumber, dispatcher.Handle));
        }

        /// <summary>One result record sent to robot clients.</summary>
        public class PvResults
        {
            public int Status;
            public string StatusStr;
            public int Index;
            public float Xpos, Ypos, Zpos, Yaw, Pitch, Roll;
            public float InsActual;
            public bool InsStatus;
            public string srtData;
            public float[] Info;
        }

        /// <summary>Robot location passed with a results request (the protocol sends none).</summary>
        public class PvLocation
        {
        }

        public PvCommServerEndpoint pvComm { get; }

        public event PropertyQueryHandler PropertyQuery { add => dispatcher.PropertyQuery += value; remove => dispatcher.PropertyQuery -= value; }

        public event ProcessResultsHandler ProcessRun { add => dispatcher.ProcessRun += value; remove => dispatcher.ProcessRun -= value; }

        public event ProcessGetResultsHandler ProcessGetResults { add => dispatcher.ProcessGetResults += value; remove => dispatcher.ProcessGetResults -= value; }

        public event ProcessResultsHandler ProcessGetNumResults { add => dispatcher.ProcessGetNumResults += value; remove => dispatcher.ProcessGetNumResults -= value; }

        /// <summary>Closes the listener and every client.</summary>
        public void StopServer() => pvComm.Server.Stop();
    }

    /// <summary>
    /// Parses a request line, raises the matching event and formats the reply. A verb whose event
    /// has no handler answers UNKNOWN_COMMAND. Requests of all command servers run one at a time.
    /// </summary>
    internal sealed class CommandDispatcher
    {
        private static readonly object Gate = new object();
        private readonly ILogSource log;
        public PropertyQueryHandler PropertyQuery;
        public ProcessResultsHandler ProcessRun, ProcessGetNumResults;
        public ProcessGetResultsHandler ProcessGetResults;
        public ProcessGetAllResultsHandler ProcessGetAllResults;
        public RemoteLoadCommandHandler RemoteLoadCommand;

        public CommandDispatcher(ILogSource log) { this.log = log; }

        public string Handle(string line)
        {
            var verb = Split(line.TrimStart(), out var rest).ToUpperInvariant();
            var name = Split(rest, out var tail);
            try
            {
                lock (Gate)
                    return Dispatch(verb, name, tail);
            }
            catch (Exception ex)
            {
                log.Log(ex, "Request failed: " + line);
                return Status((int)ErrorCodes.InternalError);
            }
        }

        private string Dispatch(string verb, string name, string tail)
        {
            var r = new VisionServer.PvResults();
            switch (verb)
            {
                case "GET" when PropertyQuery != null:
                case "SET" when PropertyQuery != null:
                    // The value carries the SET argument, or the GET arguments (e.g. a camera number).
                    var value = tail;
                    var status = (int)ErrorCodes.UNKNOWN_COMMAND;
                    PropertyQuery(verb == "SET" ? PropertyAccess.SET : PropertyAccess.GET, name, ref value, ref status);
                    // A reply is one line, so line breaks in the value are sent as spaces.
                    return Status(status) + " " + (value ?? string.Empty).Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
                case "RUN" when ProcessRun != null:
                    ProcessRun(name, ref r);
                    return Format(r);
                case "RESULTS" when ProcessGetResults != null:
                    if (!int.TryParse(tail.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
                        return Status((int)ErrorCodes.CommandParameterError);
                    ProcessGetResults(name, index, new VisionServer.PvLocation(), ref r);
                    return Format(r);
                case "COUNT" when ProcessGetNumResults != null:
                    ProcessGetNumResults(name, ref r);
                    return Status(r.Status) + " " + r.Index.ToString(CultureInfo.InvariantCulture);
                case "ALLRESULTS" when ProcessGetAllResults != null:
                    var all = new VisionServer.PvResults[0];
                    ProcessGetAllResults(name, ref all);
                    if (all == null)
                        return Status((int)ErrorCodes.OPERATION_FAILED) + " 0";
                    return string.Join("\r\n", new[] { Status(0) + " " + all.Length }.Concat(all.Select(Format)));
                case "LOAD" when RemoteLoadCommand != null:
                    var data = tail.Length == 0 ? new string[0] : tail.Split(' ');
                    var loadStatus = (int)ErrorCodes.UNKNOWN_COMMAND;
                    RemoteLoadCommand(name, ref data, ref loadStatus);
                    return Status(loadStatus);
            }
            return Status((int)ErrorCodes.UNKNOWN_COMMAND);
        }

        /// <summary>Returns the text up to the first space and puts what follows that space in rest.</summary>
        private static string Split(string text, out string rest)
        {
            var i = text.IndexOf(' ');
            rest = i < 0 ? string.Empty : text.Substring(i + 1);
            return i < 0 ? text : text.Substring(0, i);
        }

        /// <summary>The status number and its ErrorCodes name ("-" for a number that has none).</summary>
        private static string Status(int status)
        {
            var name = status == 0 ? "Success" : Enum.IsDefined(typeof(ErrorCodes), status) ? ((ErrorCodes)status).ToString() : "-";
            return status.ToString(CultureInfo.InvariantCulture) + " " + name;
        }

        private static string Format(VisionServer.PvResults r)
        {
            var info = r.Info == null ? string.Empty : string.Join(",", r.Info.Select(f => f.ToString(CultureInfo.InvariantCulture)));
            return Status(r.Status) + string.Format(CultureInfo.InvariantCulture,
                " index={0} x={1} y={2} z={3} yaw={4} pitch={5} roll={6} insactual={7} insstatus={8} info={9} statusstr={10} data={11}",
                r.Index, r.Xpos, r.Ypos, r.Zpos, r.Yaw, r.Pitch, r.Roll, r.InsActual, r.InsStatus ? 1 : 0, info,
                Uri.EscapeDataString(r.StatusStr ?? string.Empty), Uri.EscapeDataString(r.srtData ?? string.Empty));
        }
    }
}
