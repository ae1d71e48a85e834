// Stand-in for the maker's licensing framework, written for this program: it validates and installs no key, so the licence check stays in force.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Ralvenia.Common.Core.License.Encoding;
using Ralvenia.Common.Core.License.Network;
using Ralvenia.Common.Core.License.Storage;
using Ralvenia.Common.Core.Logging;

namespace Ralvenia.Common.Core.License
{
    public enum License { Vision }

    public enum LicenseOptions { VisionCore, FTP }

    public interface ILicenseKey
    {
        string GetLicenseKey();

        string GetSystemIdentifier();

        bool Install(string key);

        bool Validate(out string reason);

        void ChangeNetwork(string networkName);
    }

    public interface ILicenseService
    {
        ILicenseKey GetLicenseKey(License license, LicenseOptions[] options);

        string[] GetNetworkNames();
    }

    /// <summary>Hands out licence keys bound to a network adapter, first the first one listed.</summary>
    public class LicenseService : ILicenseService
    {
        private readonly LicenseStorageServiceWindows storage;
        private readonly LicenseEncodingService encoding;
        private readonly LicensingNetworkSource network;

        public LicenseService(ILogService logService, LicenseStorageServiceWindows storage, LicenseEncodingService encoding, LicensingNetworkSource network)
        {
            this.storage = storage;
            this.encoding = encoding;
            this.network = network;
        }

        public ILicenseKey GetLicenseKey(License license, LicenseOptions[] options) => new LicenseKey(this);

        public string[] GetNetworkNames() => network.GetNetworkNames();

        private sealed class LicenseKey : ILicenseKey
        {
            private readonly LicenseService service;
            private string networkName;

            public LicenseKey(LicenseService service)
            {
                this.service = service;
                networkName = service.GetNetworkNames().FirstOrDefault();
            }

            public string GetLicenseKey() => service.storage.ReadKey();

            public string GetSystemIdentifier() => service.network.GetMacAddress(networkName);

            /// <summary>Always false: no key is accepted, and none is stored.</summary>
            public bool Install(string key) => service.encoding.Validate(key, GetSystemIdentifier(), out _);

            /// <summary>Always false.</summary>
            public bool Validate(out string reason) => service.encoding.Validate(GetLicenseKey(), GetSystemIdentifier(), out reason);

            public void ChangeNetwork(string networkName) => this.networkName = networkName;
        }
    }
}

namespace Ralvenia.Common.Core.License.Storage
{
    /// <summary>Reads the installed key text from ObmeRel/license.key in the user's application data folder.</summary>
    public class LicenseStorageServiceWindows
    {
        private readonly string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObmeRel", "license.key");

        /// <summary>The key text, empty when none is installed.</summary>
        internal string ReadKey() => File.Exists(filePath) ? File.ReadAllText(filePath).Trim() : string.Empty;
    }
}

namespace Ralvenia.Common.Core.License.Network
{
    /// <summary>Lists this machine's network adapters (loopback excepted); an adapter's MAC address is the system identifier.</summary>
    public class LicensingNetworkSource
    {
        public LicensingNetworkSource(ILogService logService)
        {
        }

        internal string[] GetNetworkNames() => Adapters().Select(a => a.Name).ToArray();

        /// <summary>The named adapter's MAC address as hyphen-separated hex bytes, empty when there is no such adapter.</summary>
        internal string GetMacAddress(string networkName) => string.Join("-",
            (Adapters().FirstOrDefault(a => a.Name == networkName)?.GetPhysicalAddress().GetAddressBytes() ?? new byte[0]).Select(b => b.ToString("X2")));

        private static IEnumerable<NetworkInterface> Adapters() =>
            NetworkInterface.GetAllNetworkInterfaces().Where(a => a.NetworkInterfaceType != NetworkInterfaceType.Loopback);
    }
}

namespace Ralvenia.Common.Core.License.Encoding
{
    /// <summary>Judges licence keys. This stand-in knows no key format, so it refuses every key.</summary>
    public class LicenseEncodingService
    {
        private readonly ILogSource logSource;

        public LicenseEncodingService(ILogService logService, LicenseStorageServiceWindows storage, LicensingNetworkSource network)
        {
            logSource = logService.GetLogSource(nameof(LicenseEncodingService));
        }

        /// <summary>Always false, with the reason logged as a warning.</summary>
        internal bool Validate(string key, string systemIdentifier, out string reason)
        {
            reason = string.IsNullOrEmpty(key) ? "No licence key is installed." : "The licence key is not valid for " + systemIdentifier + ".";
            logSource.Log(LogLevel.Warning, reason);
            return false;
        }
    }
}
