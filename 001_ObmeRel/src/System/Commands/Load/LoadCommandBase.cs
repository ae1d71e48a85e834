/*
 * Base for load commands. Process wraps the subclass's OnProcess with timing and exception
 * handling. A normal return logs the elapsed milliseconds to the debug log, while any exception is
 * logged and reported as Failed.
 */
using System;
using System.Diagnostics;
using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Core.Logging;

namespace ObmeRel.System.Commands.Load
{
    internal abstract class LoadCommandBase : CommandBase
    {
        #region Enumerations

        /// <summary>
        /// Process itself produces only Success, or Failed on an exception; the other values can
        /// come only from a subclass's OnProcess.
        /// </summary>
        public enum LoadResults
        {
            Success,
            Failed,
            ProjectNotSaved,
            CalFileNotFound
        }

        #endregion Enumerations

        #region Fields

        /// <summary>
        /// One stopwatch per command instance, restarted at the start of each Process call.
        /// </summary>
        private readonly Stopwatch stopwatch;

        #endregion Fields

        #region Constructors

        protected LoadCommandBase(ILogService logService, VisionSystem visionSystem) : base(logService, visionSystem)
        {
            stopwatch = new Stopwatch();
        }

        #endregion Constructors

        #region Methods

        public LoadResults Process(string argument)
        {
            var result = LoadResults.Success;
            try
            {
                stopwatch.Restart();
                result = OnProcess(argument);
                // Timing is logged only when OnProcess returns normally; after an exception the
                // stopwatch keeps running until the next Restart.
                stopwatch.Stop();
                DebugLog(string.Format("LoadCommand time: {0} ms", stopwatch.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                Log(ex);
                result = LoadResults.Failed;
            }
            return result;
        }

        protected abstract LoadResults OnProcess(string argument);

        #endregion Methods
    }
}
