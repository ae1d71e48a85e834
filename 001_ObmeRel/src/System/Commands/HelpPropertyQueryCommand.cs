using System.Collections.Generic;
using System.Text;

using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Communication.Protocols.PVComm;

namespace ObmeRel.System.Commands
{
    /// <summary>
    /// PropertyQueryCommand implementation for Help requests.
    /// </summary>
    internal class HelpPropertyQueryCommand : PropertyQueryCommandBase
    {
        private readonly IEnumerable<PropertyQueryCommandBase> commands;

        /// <summary>
        /// Initializes a new instance of the <see cref="HelpPropertyQueryCommand"/> class.
        /// </summary>
        /// <param name="logService">The log service.</param>
        /// <param name="visionSystem">The vision system.</param>
        /// <param name="commands">All of the other PropertyQueryCommand implementations.</param>
        public HelpPropertyQueryCommand(ILogService logService, VisionSystem visionSystem, 
            IEnumerable<PropertyQueryCommandBase> commands)
            : base(logService, visionSystem)
        {
            this.CommandNames = new[] { "help" };
            this.commands = commands;
        }

        /// <summary>
        /// Handles Get requests, generating the list of all Help information for all commands.
        /// </summary>
        /// <param name="property"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        protected override ErrorCodes OnProcessGet(string property, ref string value)
        {
            var sb = new StringBuilder();

            foreach (var cmd in commands)
            {
                foreach (var helpCommand in cmd.CommandNames)
                {
                    var description = cmd.GetHelpDescription(helpCommand);

                    // Each name is padded to 25 characters, followed by "-", the description and
                    // ";". For example, "help" gives "help" plus 21 spaces, then "-Return the
                    // available commands for the category;".
                    sb.Append(helpCommand.PadRight(25));
                    sb.Append('-');
                    sb.Append(description);
                    sb.Append(';');
                }
            }

            value = sb.ToString();

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Return help text for this property.
        /// </summary>
        /// <param name="property">Property to get help information for.</param>
        /// <returns></returns>
        public override string GetHelpDescription(string property)
        {
            return "Return the available commands for the category";
        }
    }
}
