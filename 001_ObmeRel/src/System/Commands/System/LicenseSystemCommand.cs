/*
 * Maps the licensing system commands onto the vision system's license manager. The queries
 * islicensed, getserverlicenseidentifier, getlicense and getnetworknames are answered on GET,
 * while installlicense and changelicensenetwork are accepted on SET. Each handler calls a
 * license-manager member and converts its result to reply text. A name sent in the wrong direction
 * falls through to ArgumentError.
 */
using Ralvenia.Common.Communication.Protocols;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Util;
using System.Linq;
using ErrorCodes = Ralvenia.Common.Communication.Protocols.PVComm.ErrorCodes;

namespace ObmeRel.System.Commands.System
{
    internal class LicenseSystemCommand : PropertyQueryCommandBase
    {
        public LicenseSystemCommand(ILogService logService, VisionSystem visionSystem) : base(logService, visionSystem)
        {
            CommandNames = new[]{
                "islicensed",
                "installlicense",
                "getserverlicenseidentifier",
                "getlicense",
                "getnetworknames",
                "changelicensenetwork"
            };
        }

        public override string GetHelpDescription(string property)
        {
            string ret = base.GetHelpDescription(property);

            switch(property)
            {
                case "islicensed":
                    ret = "Is the server licensed: system.islicensed";
                    break;
                case "installlicense":
                    ret = "Install the specified license: system.installlicense {license-text}";
                    break;
                case "getserverlicenseidentifier":
                    ret = "Returns the system idetifier compatible with the license generation: system.getserverlicenseidentifier";
                    break;
                case "getlicense":
                    ret = "Returns the current license key: system.getlicense";
                    break;
                case "getnetworknames":
                    ret = "Returns the names of the networks available for licensing in a comma separated list: system.getnetworknames";
                    break;
                case "changelicensenetwork":
                    ret = "Change the current system identifier for a different network name: system.changelicensenetwork {network-name}";
                    break;
            }

            return ret;
        }

        protected override ErrorCodes OnProcessGet(string property, ref string value)
        {
            // Set-only names land here too and return ArgumentError.
            ErrorCodes ret = ErrorCodes.ArgumentError;

            switch (property)
            {
                case "islicensed":
                    ret = ProcessIsLicensed(ref value);
                    break;

                case "getserverlicenseidentifier":
                    ret = ProcessGetSystemLicenseIdentifier(ref value);
                    break;

                case "getlicense":
                    ret = ProcessGetLicenseKey(ref value);
                    break;

                case "getnetworknames":
                    ret = ProceissGetNetworkNames(ref value);
                    break;
            }

            return ret;
        }

        protected override ErrorCodes OnProcessSet(string property, ref string value)
        {
            // Get-only names sent as a SET end up here and return ArgumentError.
            ErrorCodes ret = ErrorCodes.ArgumentError;

            switch (property)
            {
                case "installlicense":
                    ret = ProcessInstallLicense(value);
                    break;

                case "changelicensenetwork":
                    ret = ProcessChangeLicenseNetwork(value);
                    break;
            }

            return ret;
        }

        private ErrorCodes ProcessIsLicensed(ref string value)
        {
            // The boolean validity flag is turned into text by StringUtils.ToString.
            value = StringUtils.ToString(VisionSystem.LicenseManager.IsLicenseValid);
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessGetSystemLicenseIdentifier(ref string value)
        {
            value = VisionSystem.LicenseManager.SystemIdentifier;
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessGetLicenseKey(ref string value)
        {
            value = VisionSystem.LicenseManager.LicenseKey;
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProceissGetNetworkNames(ref string value)
        {
            // Names are joined with commas and no spaces; an empty collection gives an empty
            // string.
            value = string.Join(",", VisionSystem.LicenseManager.NetworkNames);
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessInstallLicense(string value)
        {
            // Success is judged by IsLicenseValid after the install, not by the install call
            // itself. If the system is not reported as licensed afterwards, LicenseInvalid is
            // returned.
            VisionSystem.LicenseManager.InstallLicense(value);
            if(!VisionSystem.LicenseManager.IsLicenseValid) 
            {
                return ErrorCodes.LicenseInvalid;
            }

            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessChangeLicenseNetwork(string value)
        {
            // Returns NoError whenever ChangeNetwork returns without an exception. The resulting
            // identifier can then be read with getserverlicenseidentifier.
            VisionSystem.LicenseManager.ChangeNetwork(value);

            return ErrorCodes.NoError;
        }
    }
}
