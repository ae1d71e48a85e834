/*
 * Answers two get queries about versions: a fixed protocol number and the version of the assembly
 * running the server.
 */
using System.Reflection;
using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Util;


namespace ObmeRel.System.Commands.System
{
    internal class VersionSystemCommand : PropertyQueryCommandBase
    {
        public VersionSystemCommand(ILogService logService, VisionSystem visionSystem) : base(logService, visionSystem)
        {
            CommandNames = new string[] { "protocolversion", "engineversion" };
        }

        public override string GetHelpDescription(string property)
        {
            string description = base.GetHelpDescription(property);

            switch (property)
            {
                case "protocolversion":
                    {
                        description = "The current server protocol version: system.protocolversion";
                        break;
                    }

                case "engineversion":
                    {
                        description = "The version number of the vision server: system.engineversion";
                        break;
                    }
            }

            return description;
        }

        protected override ErrorCodes OnProcessGet(string property, ref string value)
        {
            // Unmatched names leave this as SystemCommandNotFound and value unchanged.
            ErrorCodes error = ErrorCodes.SystemCommandNotFound;

            switch (property)
            {
                case "protocolversion":
                    {
                        // The protocol version is the constant 4 converted to text with
                        // StringUtils.ToString, not read from any setting, so it changes only when
                        // this line does.
                        value = StringUtils.ToString(4);
                        error = ErrorCodes.Success;
                        break;
                    }

                case "engineversion":
                    {
                        value = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                        error = ErrorCodes.Success;
                        break;
                    }
            }

            return error;
        }
    }
}
