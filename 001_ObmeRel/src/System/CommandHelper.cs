/*
 * Connects two vision server endpoints, an older remote-style server and a newer pvComm server, to
 * the vision system by handling the requests they raise as events. The constructor builds both
 * servers, fills the command handler lists and subscribes the callbacks; InitializeCommunications
 * must then be called to start listening, and ShutdownCommunications stops both servers. Requests
 * either run a process and read its results by a 1-based index, or run load commands and dotted
 * property queries that are routed by their first segment to a handler list or to a named vision
 * tool. Answers go back through ref parameters, with an int status taken from ErrorCodes, and
 * exceptions are logged and turned into failure statuses instead of reaching the servers.
 * PropertyUpdated tells listeners when a tool or acquisition setting changes.
 */
using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Communication.Protocols.PVRemote.Server;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Settings;
using ObmeRel.System.Commands;
using ObmeRel.System.Commands.Calculation;
using ObmeRel.System.Commands.Calibration;
using ObmeRel.System.Commands.Load;
using ObmeRel.System.Commands.ObjectFinder;
using ObmeRel.System.Commands.System;
using ObmeRel.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObmeRel.System
{
    class CommandHelper
    {
        // Properties
        private readonly VisionSystem visionSystem;
        private readonly Ralvenia.Common.Core.Logging.ILogSource logSource;
        private readonly Ralvenia.Common.Core.Settings.ISettingsService settingsService;        
        private readonly VisionServerRemote pvRemoteServer;       // Old style Remote vision server connection
        private readonly VisionServer pvCommServer;               // New style pvCommunication (async/await) vision server connection
        
        // Command Classes
        private readonly List<LoadCommandBase> loadCommandHandlers;
        /// <summary>
        /// Each of these lists serves one first segment of a property query name, and each ends
        /// with a HelpPropertyQueryCommand that is given the list itself.
        /// </summary>
        private readonly List<PropertyQueryCommandBase> systemCommandHandlers;
        private readonly List<PropertyQueryCommandBase> calibrationCommandHandlers;
        private readonly List<PropertyQueryCommandBase> correlationCommandHandlers;
        private readonly List<PropertyQueryCommandBase> finderCommandHandlers;
        private readonly List<PropertyQueryCommandBase> cameraScanHandlers;
        private readonly List<PropertyQueryCommandBase> classificationCommandHandlers;

        /// <summary>
        /// Runs processes and reads or counts their results for the process callbacks. It is built
        /// on the same visionSystem used for the name lookups here.
        /// </summary>
        private readonly ProcessHelper processHelper;

        /// <summary>
        /// Raised with the tool, the lowercased property name and the value read back from the tool
        /// after a successful SET. It is also raised through the callback passed to
        /// AcquisitionSettingsCommand, so subscribers set after construction still receive those
        /// calls.
        /// </summary>
        public Action<IVisionTool, string, string> PropertyUpdated { get; set; }

        /// <summary>
        /// The servers and the empty lists must exist before InitializeCommandHandlers and
        /// InitializeEventHooks run, because both methods use them. The servers are only created
        /// here and do not start listening until InitializeCommunications is called.
        /// </summary>
        public CommandHelper(Ralvenia.Common.Core.Logging.ILogService logService, Ralvenia.Common.Core.Settings.ISettingsService settingsService, VisionSystem visionSystem, int instanceNumber)
        {
            // Setup members
            this.logSource = logService.GetLogSource("CommandHelper");
            this.settingsService = settingsService;

            this.visionSystem = visionSystem;

            // Create the remote comm server and the vision communications server object            
            this.pvRemoteServer = new VisionServerRemote(logService, instanceNumber);
            this.pvCommServer = new VisionServer(logService, instanceNumber);

            // Setup Commands
            this.loadCommandHandlers = new List<LoadCommandBase>();
            this.systemCommandHandlers = new List<PropertyQueryCommandBase>();
            this.calibrationCommandHandlers = new List<PropertyQueryCommandBase>();
            this.correlationCommandHandlers = new List<PropertyQueryCommandBase>();
            this.finderCommandHandlers = new List<PropertyQueryCommandBase>();
            this.cameraScanHandlers = new List<PropertyQueryCommandBase>();
            this.classificationCommandHandlers = new List<PropertyQueryCommandBase>();

            this.processHelper = new ProcessHelper(logService, visionSystem);


            // Finally, Initialize the command handlers and event hooks
            InitializeCommandHandlers(logService);
            InitializeEventHooks();

        }

        public void InitializeCommunications()
        {
            // Each server starts in its own try block, so a failure in the first one still lets
            // the second start. Exceptions are only logged, so the caller cannot tell from this
            // method whether either server is running.
            try
            {
                // Start the Vision Server Connections
                this.pvRemoteServer.pvComm.StartServer();
            }
            catch (Exception ex)
            {
                logSource.Log(ex);
            }

            try
            {
                // Start the PvComm Server
                this.pvCommServer.pvComm.StartServer();
            }
            catch (Exception ex)
            {
                logSource.Log(ex);
            }
        }

        public void ShutdownCommunications()
        {
            // As with startup, each server is stopped on its own, so an exception from one does
            // not keep the other running.
            try
            {
                // Stop the Comm Servers
                this.pvRemoteServer.StopServer();
            }
            catch (Exception ex)
            {
                logSource.Log(ex);
            }

            try
            {
                // Stop the PvComm Server
                this.pvCommServer.StopServer();
            }
            catch (Exception ex)
            {
                logSource.Log(ex);
            }
        }

        #region Communication Handlers
        /// <summary>
        /// Both servers share the same handler methods, and the handlers are not told which server
        /// called them. Only the remote server raises load commands and get-all-results requests.
        /// </summary>
        private void InitializeEventHooks()
        {
            // Register callbacks (that should happen after all of the updates above).
            pvRemoteServer.PropertyQuery += Process_PropertyQuery;
            pvRemoteServer.RemoteLoadCommand += Process_RemoteLoadCommand;
            pvRemoteServer.ProcessRun += Process_ProcessRun;
            pvRemoteServer.ProcessGetResults += Process_ProcessGetResults;           
            pvRemoteServer.ProcessGetAllResults += Process_ProcessGetAllResults;           
            pvRemoteServer.ProcessGetNumResults += Process_ProcessGetNumResults;

            // Register PvCommunications callbacks
            pvCommServer.PropertyQuery += Process_PropertyQuery;
            pvCommServer.ProcessRun += Process_ProcessRun;
            pvCommServer.ProcessGetResults += Process_ProcessGetResults;
            pvCommServer.ProcessGetNumResults += Process_ProcessGetNumResults;
        }
        #endregion

        #region Command Handlers
        /// <summary>
        /// The handlers are created once here, and the lists are only read after this. A
        /// HelpPropertyQueryCommand receives a reference to its list, not a copy, so it sees every
        /// entry in that list, itself included.
        /// </summary>
        private void InitializeCommandHandlers(Ralvenia.Common.Core.Logging.ILogService logService)
        {
            loadCommandHandlers.Add(new ImportProjectCommand(logService, visionSystem));
            loadCommandHandlers.Add(new LoadImageCommand(logService, visionSystem));

            systemCommandHandlers.Add(new CameraInfoSystemCommand(logService, settingsService, visionSystem));
            systemCommandHandlers.Add(new ImageSystemCommand(logService, visionSystem));
            systemCommandHandlers.Add(new ProjectSystemCommand(logService, visionSystem));
            systemCommandHandlers.Add(new VersionSystemCommand(logService, visionSystem));
            systemCommandHandlers.Add(new CreateDeleteSystemCommand(logService, visionSystem));
            systemCommandHandlers.Add(new SerializeToolSystemCommand(logService, visionSystem));
            systemCommandHandlers.Add(new LicenseSystemCommand(logService, visionSystem));
            // The lambda reads PropertyUpdated each time it is called, not when the command is
            // built. Because of this, a handler assigned to the property after construction still
            // receives acquisition setting changes.
            systemCommandHandlers.Add(new AcquisitionSettingsCommand(logService, visionSystem,
                (IVisionTool tool, string propertyName, string propertyValue) => PropertyUpdated?.Invoke(tool, propertyName, propertyValue)));


            // Must be last to get all of the others
            systemCommandHandlers.Add(new HelpPropertyQueryCommand(logService, visionSystem, systemCommandHandlers));

            calibrationCommandHandlers.Add(new ConversionCalibrationCommand(logService, visionSystem));
            calibrationCommandHandlers.Add(new ExecuteCalibrationCommand(logService, visionSystem));
            calibrationCommandHandlers.Add(new HelpPropertyQueryCommand(logService, visionSystem, calibrationCommandHandlers));

            correlationCommandHandlers.Add(new CorrelationCalibrationCommand(logService, visionSystem));
            correlationCommandHandlers.Add(new HelpPropertyQueryCommand(logService, visionSystem, correlationCommandHandlers));

            finderCommandHandlers.Add(new ObjectFinderTrainCommand(logService, visionSystem));
            finderCommandHandlers.Add(new HelpPropertyQueryCommand(logService, visionSystem, finderCommandHandlers));

            cameraScanHandlers.Add(new CameraScanCommand(logService, visionSystem));
            cameraScanHandlers.Add(new HelpPropertyQueryCommand(logService, visionSystem, cameraScanHandlers));

            classificationCommandHandlers.Add(new ClassificationCommand(logService, visionSystem));
            classificationCommandHandlers.Add(new HelpPropertyQueryCommand(logService, visionSystem, classificationCommandHandlers));

        }

        /// <summary>
        /// FindCommand will search through a given list of Commands until one is found with a matching Command Name.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="commandName"></param>
        /// <param name="availableCommands"></param>
        /// <returns></returns>
        private T FindCommand<T>(string commandName, IEnumerable<T> availableCommands) where T : CommandBase
        {
            // The incoming name is lowercased and compared with plain string equality, so only
            // lowercase entries in CommandNames can ever match. For example, "Version" becomes
            // "version". The first handler in list order that has a matching name wins, and null
            // comes back when none match. A null commandName throws here, and the caller's catch
            // block handles it.
            var command = commandName.ToLower();
            return availableCommands.FirstOrDefault(cmd => cmd.CommandNames.Any(name => name == command));
        }
        #endregion

        #region Communication callbacks (PV Remote)
        /// <summary>
        /// Results is replaced with a new object before the try block, so the catch block always
        /// has an instance to mark as failed. Process names are matched case-sensitively, unlike
        /// tool names in property queries.
        /// </summary>
        private void Process_ProcessGetNumResults(string ProcessName, ref VisionServer.PvResults Results)
        {
            logSource.DebugLog("Get Number of Results: " + ProcessName);

            // ProcessName may carry a tool, as in "Proc.Tool". This gives the process "Proc" and
            // the tool "Tool", while a plain "Proc" gives an empty tool name.
            Results = new VisionServer.PvResults();
            try
            {
                // Decode ProcessName, ToolName
                GetProcessAndToolName(ProcessName, out var pName, out var toolName);

                // Find the proces
                var process = this.visionSystem.Processes.FirstOrDefault(p => p.Name == pName);
                if (process == null)
                {                    
                    Results.Status = (int)ErrorCodes.NOT_FOUND;
                    return;
                }

                // GetNumResults writes the count into Results, in its Index field as the get-all
                // handler reads it, and returns the status that is then stored.
                var status = this.processHelper.GetNumResults(process, toolName, Results);
                Results.Status = (int)status;

                logSource.DebugLog($"Get Number of Results Status: {Results.Status}");
            }
            catch (Exception ex)
            {
                logSource.Log(ex);
                SetUnkownResultFailure(Results);
            }
        }

        /// <summary>
        /// Unlike the other result handlers, an unknown process here throws instead of setting a
        /// status. Any exception leaves the caller with a null array rather than the empty one
        /// assigned first.
        /// </summary>
        private void Process_ProcessGetAllResults(string ProcessName, ref VisionServer.PvResults[] Results)
        {
            logSource.DebugLog("Get All Results: " + ProcessName);
            Results = new VisionServer.PvResults[0];
            try
            {
                // Decode ProcessName, ToolName
                GetProcessAndToolName(ProcessName, out var pName, out var toolName);

                // Find the proces
                var process = this.visionSystem.Processes.FirstOrDefault(p => p.Name == pName);
                if (process == null)
                {
                    throw new InvalidOperationException("Unknown process name");
                }

                // Get all of the results for the process
                VisionServer.PvResults totalNum = new VisionServer.PvResults();
                // The count status is kept only for the debug log. The fetch loop below runs on
                // the returned count whatever that status is.
                totalNum.Status = (int)this.processHelper.GetNumResults(process, toolName, totalNum);
                // Index from the count query is the number of results; result indexes start at 1.
                var numEntries = totalNum.Index;

                // Get all of the results
                Results = new VisionServer.PvResults[numEntries];
                // Slot ii holds result number ii + 1. For example, a count of 3 requests indexes
                // 1, 2 and 3 into slots 0, 1 and 2. A count of 0 leaves an empty array, and a
                // negative count makes the array allocation throw, which ends in the catch block.
                for (int ii = 0; ii < Results.Length; ii++)
                {
                    Results[ii] = new VisionServer.PvResults();
                    this.processHelper.GetResults(process, toolName, ii + 1, Results[ii]);
                }

                logSource.DebugLog($"Get All Results Status: {totalNum.Status}");
            }
            catch (Exception ex)
            {
                logSource.Log(ex);
                Results = null;
            }
        }

        private void Process_ProcessGetResults(string ProcessName, int ResultIndex, VisionServer.PvLocation RobotLoc, ref VisionServer.PvResults Results)
        {
            Results = new VisionServer.PvResults();

            logSource.DebugLog($"Get Results: {ProcessName} {ResultIndex}");

            // Result indexes start at 1, so zero or a negative index is rejected with
            // INVALID_LOCATION before any lookup is made.
            if (ResultIndex <= 0)
            {
                Results.Status = (int)ErrorCodes.INVALID_LOCATION;
                return;
            }

            try
            {
                // Decode ProcessName, ToolName
                GetProcessAndToolName(ProcessName, out var pName, out var toolName);

                // Find the proces
                var process = this.visionSystem.Processes.FirstOrDefault(p => p.Name == pName);
                if (process == null)
                {
                    Results.Status = (int)ErrorCodes.NOT_FOUND;
                    return;
                }

                // Get the Results
                Results.Status = (int)this.processHelper.GetResults(process, toolName, ResultIndex, Results);

                logSource.DebugLog($"Get Results Status: {Results.Status}");
            }
            catch (Exception ex)
            {
                logSource.Log(ex);
                SetUnkownResultFailure(Results);
            }
        }

        /// <summary>
        /// The whole ProcessName is matched against process names here without being split on '.'.
        /// A name such as "Proc.Tool" therefore only finds a process whose name is exactly that
        /// string.
        /// </summary>
        private void Process_ProcessRun(string ProcessName, ref VisionServer.PvResults Results)
        {
            Results = new VisionServer.PvResults();
            logSource.DebugLog("Proess Run: " + ProcessName);
            try
            {
                // Find the process
                var process = this.visionSystem.Processes.FirstOrDefault(p => p.Name == ProcessName);
                if (process == null)
                {
                    Results.Status = (int)ErrorCodes.NOT_FOUND;
                    return;
                }

                // Run the process
                Results.Status = (int)this.processHelper.RunProcess(process);

                logSource.DebugLog($"Proess Run Status: {Results.Status}");
            }
            catch (Exception ex)
            {
                logSource.Log(ex);
                SetUnkownResultFailure(Results);
            }
        }

        /// <summary>
        /// The incoming data is copied and CmdData is then replaced with an empty array, so the
        /// caller always gets an empty array back, on success and on failure. A null CmdData counts
        /// as no data.
        /// </summary>
        private void Process_RemoteLoadCommand(string Command, ref string[] CmdData, ref int Status)
        {
            var inputData = CmdData ?? new string[] { };
            CmdData = new string[] { };
            logSource.DebugLog("Remote Load Command: " + Command);

            try
            {
                var cmdHandler = FindCommand(Command, this.loadCommandHandlers);
                // A command with no data is treated the same as an unknown command, because the
                // handler needs at least one argument.
                if (cmdHandler == null || inputData.Length == 0)
                {
                    Status = (int)ErrorCodes.UNKNOWN_COMMAND;
                    return;
                }

                // For most commands only the first parameter is used, so optimize for that but accept all parameters as well
                var data = inputData.Length > 1 ? string.Join(" ", inputData) : inputData.First();  
                // A single entry is passed on unchanged, and several entries are joined with
                // single spaces. For example, "a" and "b" become "a b".
                Status = (int)cmdHandler.Process(data);

                logSource.DebugLog($"Remote Load Status: {Status}");
            }
            catch (Exception ex)
            {
                logSource.Log(ex);
                Status = (int)ErrorCodes.OPERATION_FAILED;
            }
        }

        /// <summary>
        /// ToolName is lowercased and split on '.', with empty parts dropped, so "System.Version"
        /// becomes the segments "system" and "version". Any segments after the second are ignored.
        /// A name with fewer than two segments throws on the index access and ends as
        /// OPERATION_FAILED. Any request that finds no handler or tool keeps the default
        /// UNKNOWN_COMMAND status.
        /// </summary>
        private void Process_PropertyQuery(PropertyAccess Access, string ToolName, ref string Value, ref int Status)
        {
            // default
            Status = (int)ErrorCodes.UNKNOWN_COMMAND;

            logSource.DebugLog($"Property Query: {Access}, {ToolName}");

            try
            {
                var temp = ToolName.ToLower().Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                var pvtoolname = temp[0];
                var command = temp[1];

                // With all of the considered commands, we want to be able to return all possible propeties
                switch (pvtoolname)
                {
                    // Every named case looks up its handler by the second segment and passes that
                    // segment on as well, because one handler can answer to several CommandNames.
                    // Value is passed by ref, so a handler can fill it for a GET.
                    case "system":
                        {
                            var entryCmd = FindCommand(command, this.systemCommandHandlers);
                            if (entryCmd != null)
                            {
                                // System tool is itself.
                                Status = (int)entryCmd.Process(command, Access, ref Value);
                            }
                        }
                        
                        break;
                    case "camcal":
                        {
                            var entryCmd = FindCommand(command, this.calibrationCommandHandlers);
                            if (entryCmd != null)
                            {
                                Status = (int)entryCmd.Process(command, Access, ref Value);
                            }
                        }                        
                        break;
                    case "correlation":
                        {
                            var entryCmd = FindCommand(command, this.correlationCommandHandlers);
                            if (entryCmd != null)
                            {
                                Status = (int)entryCmd.Process(command, Access, ref Value);
                            }
                        }
                        break;
                    case "objectfinderengine":
                        {
                            var entryCmd = FindCommand(command, this.finderCommandHandlers);
                            if (entryCmd != null)
                            {
                                Status = (int)entryCmd.Process(command, Access, ref Value);
                            }
                        }
                        break;
                    case "camerascan":
                        {
                            var entryCmd = FindCommand(command, this.cameraScanHandlers);
                            if (entryCmd != null)
                            {
                                Status = (int)entryCmd.Process(command, Access, ref Value);
                            }
                        }
                        break;
                    case "classifierengine":
                        {
                            var entryCmd = FindCommand(command, this.classificationCommandHandlers);
                            if (entryCmd != null)
                            {
                                Status = (int)entryCmd.Process(command, Access, ref Value);
                            }
                        }
                        break;
                    // Any first segment that is not one of the handler groups above is treated as
                    // a vision tool name. The tool is found by comparing names case-insensitively,
                    // and the first match is used.
                    default:
                        // Tool and properties
                        var tool = this.visionSystem.VisionTools.FirstOrDefault(t => t.Name.ToLower() == pvtoolname);
                        if (tool != null)
                        {
                            Status = (int)tool.PropertyQuery(Access, command, ref Value);
                            // A status of zero or more counts as success. After a successful SET,
                            // the property is read again into a separate variable, so that Value
                            // keeps the SET response while listeners get the value the tool
                            // reports. The event is raised only if that read also succeeds.
                            if (Status >= 0 && Access == PropertyAccess.SET)
                            {
                                // need to requery and trigger the property changed event
                                var temp2 = string.Empty;
                                if ((int)tool.PropertyQuery(PropertyAccess.GET, command, ref temp2) >= 0)
                                {
                                    if(PropertyUpdated != null)
                                    {
                                        PropertyUpdated(tool, command, temp2);
                                    }
                                    
                                }
                            }
                        }

                        break;
                }

                // Value is logged on every path that does not throw, including unknown commands,
                // where it is the caller's unchanged input.
                logSource.DebugLog("Property Query Response: " + Value);
            }
            catch (Exception ex)
            {
                logSource.Log(ex);
                Status = (int)ErrorCodes.OPERATION_FAILED;
            }
        }

        /// <summary>
        /// Splits on '.' without dropping empty parts and ignores any parts after the second. For
        /// example, "Proc.Tool.X" gives "Proc" and "Tool", and "Proc..Tool" gives "Proc" and an
        /// empty tool name. A null text throws, and the callers' catch blocks handle that.
        /// </summary>
        private void GetProcessAndToolName(string text, out string pName, out string tName)
        {
            var pNames = text.Split(new[] { '.' });
            pName = pNames[0];
            if (pNames.Length > 1)
            {
                tName = pNames[1];
            }
            else
            {
                tName = "";
            }
        }

        /// <summary>
        /// Marks a result as failed and clears every pose field. Index is set to -1 so that no part
        /// of a failed query can be read as a valid 1-based result.
        /// </summary>
        private void SetUnkownResultFailure(VisionServer.PvResults results)
        {
            results.Status = (int)ErrorCodes.OPERATION_FAILED;
            results.Index = -1;
            results.Xpos = 0;
            results.Ypos = 0;
            results.Roll = 0;
            results.Zpos = 0;
            results.Yaw = 0;
            results.Pitch = 0;
        }
        #endregion
    }
}
