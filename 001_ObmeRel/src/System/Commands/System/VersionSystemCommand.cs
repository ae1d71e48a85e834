using System.Reflection;
using Ralvenia.Common.Communication.Protocols;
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

        protected override PVComm.ErrorCodes OnProcessGet(string property, ref string value)
        {
            PVComm.ErrorCodes error = PVComm.ErrorCodes.SystemCommandNotFound;

            switch (property)
            {
                case "protocolversion":
                    {
                        value = StringUtils.ToString(4);
                        error = PVComm.ErrorCodes.Success;
                        break;
                    }

                case "engineversion":
                    {
                        value = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                        error = PVComm.ErrorCodes.Success;
                        break;
                    }
            }

            return error;
        }
    }
}
