/*
 * Declares two load commands, one registered as "image" and one as "importproject" or "import".
 * Neither OnProcess reads its argument; both return Failed, so Process reports Failed for each.
 */
using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Core.Logging;

namespace ObmeRel.System.Commands.Load
{
    internal class LoadImageCommand : LoadCommandBase
    {
        #region Constructors

        public LoadImageCommand(ILogService logService, VisionSystem visionSystem) : base(logService, visionSystem)
        {
            CommandNames = new[] { "image" };
        }

        #endregion Constructors

        #region Methods

        protected override LoadResults OnProcess(string argument)
        {
            return LoadResults.Failed;
        }

        #endregion Methods
    }

    internal class ImportProjectCommand : LoadCommandBase
    {
        #region Constructors

        public ImportProjectCommand(ILogService logService, VisionSystem visionSystem) : base(logService, visionSystem)
        {
            // Both aliases resolve to this same command.
            CommandNames = new[] { "importproject", "import" };
        }

        #endregion Constructors

        #region Methods

        protected override LoadResults OnProcess(string argument)
        {
            return LoadResults.Failed;
        }

        #endregion Methods
    }
}
