/*
 * Runs a vision process and copies one tool's results into a caller-supplied PvResults object.
 * RunProcess asks every tool for a pre-execution check and hands the process to the execution
 * manager only when all checks pass. GetResults and GetNumResults pick a tool by exact,
 * case-sensitive name, or the process's last tool when no name is given. They fill PvResults in
 * place and return only an error code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralvenia.Common.Communication.Protocols.PVComm;
using static Ralvenia.Common.Communication.Protocols.PVComm.VisionServer;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Util;
using ObmeRel.Processes;
using ObmeRel.Tools;
using ObmeRel.Tools.Wrappers;

namespace ObmeRel.System.Commands
{
    internal class ProcessHelper : CommandBase
    {
        #region Constructors

        public ProcessHelper(ILogService logService, VisionSystem visionSystem) : base(logService, visionSystem)
        {
        }

        #endregion Constructors

        #region Methods

        public ErrorCodes RunProcess(VisionProcess process)
        {
            var result = ErrorCodes.Success;
            try
            {
                // Can we run this process?
                var execCheckResults = process.VisionTools.Select(vt => vt.PreProcessExecutionCheck()).Distinct().ToList();
                // Distinct and then removing Success leaves only failure codes, in tool order. For
                // example, checks Success, X, Success, Y leave [X, Y], so X is returned and the
                // process is not run.
                execCheckResults.Remove(ErrorCodes.Success);
                if (execCheckResults.Any())
                {
                    result = execCheckResults.First();
                }
                else
                {
                    VisionSystem.ExecutionManager.Execute(process, int.MaxValue);
                }
            }
            catch (Exception ex)
            {
                Log(ex);
                // Any exception from the checks or the execution is logged and reported as this
                // single code.
                result = ErrorCodes.GenericExecutionException;
            }
            return result;
        }

        /// <summary>
        /// With an empty toolName, Last() throws InvalidOperationException when the process has no
        /// tools. With a name that matches no tool, ToolNameNotFound is returned.
        /// </summary>
        public ErrorCodes GetResults(VisionProcess process, string toolName, int resultIndex, PvResults Results)
        {
            // Find the tool that we are interested in if a tool name is given.
            var vt = !string.IsNullOrEmpty(toolName) ? process.VisionTools.FirstOrDefault(tool => tool.Name == toolName) : process.VisionTools.Last();

            // Unable to find the specified tool.
            if (vt == null)
            {
                return ErrorCodes.ToolNameNotFound;
            }

            // A tool with no Result has no results to select from.
            if (vt.Result == null)
            {
                return ErrorCodes.ResultIndexOutOfBounds;
            }

            // The selection is checked by reading it back: if ResultSelect does not hold the
            // requested index afterwards, ResultIndexOutOfBounds is reported and PvResults is left
            // untouched.
            vt.Result.ResultSelect = resultIndex;

            if (vt.Result.ResultSelect != resultIndex)
            {
                return ErrorCodes.ResultIndexOutOfBounds;
            }

            else
            {
                VisionResult res = vt.Result.ResultSelected;

                Results.Index = res.ObjectIndex;
                Results.Status = res.ObjectErrorCode;
                Results.StatusStr = res.ObjectErrorCodeString;
                // The robot coordinates are narrowed from double to float for the reply.
                Results.Xpos = (float)res.RobXPos;
                Results.Ypos = (float)res.RobYPos;
                Results.Zpos = (float)res.RobZPos;
                Results.Yaw = (float)res.RobYawPos;
                Results.Pitch = (float)res.RobPitchPos;
                Results.Roll = (float)res.RobRollPos;
                Results.InsActual = res.InspectActual;
                Results.InsStatus = NumberUtils.ConvertToBoolean(res.InspectStatus);
                Results.srtData = res.vsStringData;

                // When sData is null, Info keeps whatever value the caller's object already had.
                if (res.sData != null)
                {
                    Results.Info = new float[res.sData.Length + 1];
                    Results.Info = res.sData;
                }
            }
            return 0;
        }

        public ErrorCodes GetNumResults(VisionProcess process, string toolName, PvResults Results)
        {
            // Find the tool that we are interested in if a tool name is given.
            var vt = !string.IsNullOrEmpty(toolName) ? process.VisionTools.FirstOrDefault(tool => tool.Name == toolName) : process.VisionTools.Last();

            // Unable to find the specified tool.
            if (vt == null)
            {
                return ErrorCodes.ToolNameNotFound;
            }
            if (vt.Result != null)
            {
                // Index carries the number of results here, not a selected index; it is 0 when the
                // tool has no Result object.
                Results.Index = vt.Result.ResultCount;
            }
            else
            {
                Results.Index = 0;
            }
            // Status is always reset to 0, since counting cannot fail once the tool is found.
            Results.Status = 0;

            return 0;
        }
        #endregion Methods
    }
}
