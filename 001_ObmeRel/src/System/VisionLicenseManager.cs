using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Communication.Protocols.PVRemote.Client;
using Ralvenia.Common.Core.License;
using System;
using System.Linq;

namespace ObmeRel.System
{
    /// <summary>
    /// Holds the licence state for Vision with the VisionCore and FTP options. The key name and
    /// system identifier are cached and refreshed only by ChangeNetwork.
    /// </summary>
    public class VisionLicenseManager
    {
        private readonly ILicenseService licenseService;
        private readonly ILicenseKey licenseKey;
        private readonly string[] networkNames;

        private string licenseKeyName;
        private string systemIdentifier;

        /// <summary>
        /// Indicates if the current license is valid
        /// </summary>
        public bool IsLicenseValid { get; private set; }

        /// <summary>
        /// Gets the System identifier (like the Ethernet MAC address)
        /// </summary>
        public string SystemIdentifier => systemIdentifier;

        /// <summary>
        /// Gets the License Key Name
        /// </summary>
        public string LicenseKey => licenseKeyName;

        /// <summary>
        /// Gets the list of available Network names
        /// </summary>
        public string[] NetworkNames => networkNames;

        public VisionLicenseManager(ILicenseService licenseService)
        {
            this.licenseService = licenseService;

            var options = new[] { Ralvenia.Common.Core.License.LicenseOptions.VisionCore, Ralvenia.Common.Core.License.LicenseOptions.FTP };
            this.licenseKey = licenseService.GetLicenseKey(Ralvenia.Common.Core.License.License.Vision, options);

            this.networkNames = licenseService.GetNetworkNames();
            this.licenseKeyName = licenseKey.GetLicenseKey();
            this.systemIdentifier = licenseKey.GetSystemIdentifier();
        }

        /// <summary>
        /// A failed install sets IsLicenseValid to false, even if a licence was valid before.
        /// </summary>
        public void InstallLicense(string key)
        {
            this.IsLicenseValid = this.licenseKey.Install(key);
        }

        /// <summary>
        /// Once the licence is valid it is not checked again; only a later InstallLicense can
        /// change that. The exception is thrown only when validation fails and the caller asked for
        /// it.
        /// </summary>
        public void CheckLicense(bool generateErrorNoLicense)
        {
            if (IsLicenseValid)
                return;

            this.IsLicenseValid = this.licenseKey.Validate(out _);
            if (!IsLicenseValid && generateErrorNoLicense)
            {
                throw new CommunicationException(ErrorCodes.VISIONLIB_NO_LICENSE);                
            }
        }

        /// <summary>
        /// Change the networming medium to one of the specified values by NetworkNames.
        /// </summary>
        /// <param name="networkName"></param>
        public void ChangeNetwork(string networkName)
        {
            // Only names from the list read in the constructor are accepted, so an adapter added
            // later is rejected until a new manager is built.
            if (!this.NetworkNames.Contains(networkName))
                throw new InvalidOperationException();

            this.licenseKey.ChangeNetwork(networkName);
            // The key name and identifier depend on the adapter, so they are read again after the
            // change. IsLicenseValid is left as it was.
            this.licenseKeyName=this.licenseKey.GetLicenseKey();
            this.systemIdentifier=this.licenseKey.GetSystemIdentifier();
        }
    }
}
