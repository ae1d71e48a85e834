/*
 * Owns the camera providers and the numbered slots that hold open camera devices, guarding the
 * slot dictionary with one lock. Initialize scans every provider and then either rebuilds the
 * slots from the saved CameraConfiguration, when every saved camera is found again, or numbers the
 * found cameras from 1 and saves that layout. ConfigureCamera and DestroyCamera go through each
 * camera's own provider, and GetCamera falls back to a placeholder device from
 * MissingCameraProvider. UpdateConfiguration saves a new mapping and then re-runs Initialize
 * against it.
 */
using System;
using System.Collections.Generic;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Util;
using System.Linq;

namespace ObmeRel.Camera
{
    public class CameraManager : IDisposable
    {
        private readonly ILogService logService;
        private readonly ILogSource logSource;
        private readonly object lockObject;
        private readonly List<ICameraProvider> cameraProviders;
        private readonly Dictionary<int, CameraDevice> cameraDevices;
        private readonly CameraConfiguration cameraConfiguration;
        /// <summary>
        /// Is built at most once and is never placed in the slot dictionary. Every request for an
        /// empty slot gets this same device.
        /// </summary>
        private CameraDevice missingCameraHandle;

        public bool AreCamerasValid { get; private set; }

        public ICameraProvider[] Providers => cameraProviders.ToArray();

        public ICameraProvider MissingCameraProvider { get; set; }

        public CameraDevice[] Cameras
        {
            get
            {
                lock (lockObject)
                {
                    return cameraDevices.Values.ToArray();
                }
            }
        }

        public CameraManager(ILogService logService, string cameraConfigurationPath)
        {
            this.logService = logService;
            logSource = logService.GetLogSource("CameraManager");

            lockObject = new object();
            cameraProviders = new List<ICameraProvider>();

            cameraDevices = new Dictionary<int, CameraDevice>();

            // Loading here means Initialize can use any saved layout straight away.
            cameraConfiguration = new CameraConfiguration(logService, cameraConfigurationPath);
            cameraConfiguration.Load();
        }

        public void AddProvider(ICameraProvider provider)
        {
            cameraProviders.Add(provider);
        }

        public CameraInformation[] Scan()
        {
            List<CameraInformation> result = new List<CameraInformation>();

            // A provider that throws is logged and skipped, so one failing provider does not stop
            // the others from reporting cameras.
            foreach (ICameraProvider cameraProvider in cameraProviders)
            {
                try
                {
                    CameraInformation[] available = cameraProvider.Scan();
                    result.AddRange(available);
                }
                catch (Exception ex)
                {
                    logSource.Log(ex, "");
                }
            }

            return result.ToArray();
        }

        public void ConfigureCamera(int cameraNumber, CameraInformation cameraInformation)
        {
            // ConfigureCamera, DestroyCamera and GetCameraNumber all take this lock while nested
            // inside one another. Monitor locks are re-entrant, so the nested calls on one thread
            // do not block.
            lock (lockObject)
            {
                // Get the currently configured camera at the requested slot
                CameraDevice cameraDevice = cameraDevices.ContainsKey(cameraNumber) ? cameraDevices[cameraNumber] : null;

                // If there is a currently configured camera, shut it down
                if (cameraDevice != null)
                {
                    DestroyCamera(cameraDevice);
                }

                // Create the new camera device
                CameraDevice newDevice = cameraInformation.Provider.ConfigureCamera(cameraNumber, cameraInformation);
                // The indexer assignment both adds a new slot and replaces an existing one.
                cameraDevices[cameraNumber] = newDevice;
            }
        }

        public void DestroyCamera(CameraDevice cameraDevice)
        {
            // Returns -1 for a device that is not in a slot, such as the missing-camera handle.
            // The provider is still asked to destroy it, and nothing is removed from the
            // dictionary.
            int index = GetCameraNumber(cameraDevice);

            lock (lockObject)
            {
                cameraDevice.Information.Provider.DestroyCamera(cameraDevice);

                if (cameraDevices.ContainsKey(index))
                {
                    cameraDevices.Remove(index);
                }
            }
        }

        public int GetCameraNumber(CameraDevice cameraDevice)
        {
            int index = -1;

            lock (lockObject)
            {
                foreach (KeyValuePair<int, CameraDevice> camera in cameraDevices)
                {
                    if (camera.Value == cameraDevice)
                    {
                        index = camera.Key;
                        break;
                    }
                }
            }

            return index;
        }

        /// <summary>
        /// The placeholder is named after the first missing index that was requested. For example,
        /// requesting slot 3 and then slot 5 returns the same device, named Unknown Camera 3.
        /// </summary>
        public CameraDevice GetCamera(int index)
        {
            ICameraProvider provider = MissingCameraProvider;

            CameraDevice cameraDevice = null;

            lock (lockObject)
            {
                if (!cameraDevices.ContainsKey(index))
                {
                    if (provider != null && missingCameraHandle == null)
                    {
                        string cameraName = "Unknown Camera " + StringUtils.ToString(index);
                        CameraInformation information = new CameraInformation(provider, cameraName, cameraName);
                        missingCameraHandle = provider.ConfigureCamera(index, information);
                    }

                    // Return the missing camera handle
                    cameraDevice = missingCameraHandle;
                }
                else
                {
                    // Otherwise return the actual camera handle
                    cameraDevice = cameraDevices[index];
                }
            }

            return cameraDevice;
        }

        /// <summary>
        /// Returns false for an empty slot and for a slot whose device comes from
        /// MissingCameraProvider.
        /// </summary>
        public bool IsCameraValid(int index)
        {
            bool valid = false;

            lock (lockObject)
            {
                if (cameraDevices.ContainsKey(index))
                {
                    valid = cameraDevices[index].Information.Provider != MissingCameraProvider;
                }
            }

            return valid;
        }

        public void Initialize()
        {
            // First scan for all available devices (that are not open by another process)
            CameraInformation[] available = Scan();

            // Next prioritize the resolution for each camera with the maximum number of 
            // pixels.  This may be overridden below if the user has manually configured cameras and 
            // the cameras exist in the current configuration to a specific resolution.
            foreach (CameraInformation information in available)
            {
                // Leaves a resolution that is already selected untouched and skips cameras that
                // offer none.
                if (information.AvailableResolutions.Any() && information.CurrentResolution == null)
                {
                    // OrderByDescending keeps the original order for equal widths, so the first
                    // listed resolution among the widest ones wins.
                    CameraResolution resolution = information.AvailableResolutions.OrderByDescending(r => r.Width)
                        .First();

                    information.CurrentResolution = resolution;
                }
            }

            bool configureAutomatically = true;

            // Stays true when there is no valid saved configuration, which lets the automatic
            // layout below be saved.
            bool allMatch = true;
            Dictionary<int, CameraInformation> configured = new Dictionary<int, CameraInformation>();

            // Check to see if there is an existing configuration
            if (cameraConfiguration.ValidConfiguration)
            {
                int count = cameraConfiguration.CameraCount;

                // Next iterate through the configuration and find the cameras that are in the configuration                
                for (int i = 0; i < count; i++)
                {
                    // Get the details
                    int camIndex;
                    string friendlyName;
                    string deviceName;
                    string providerName;
                    int resolutionIndex;
                    if (!cameraConfiguration.GetCameraDetails(i, out camIndex, out friendlyName, out deviceName,
                        out providerName, out resolutionIndex))
                    {
                        allMatch = false;
                        break;
                    }

                    // Find the matching camera information
                    CameraInformation match = available.FirstOrDefault(c =>
                        c.DeviceName == deviceName && c.FriendlyName == friendlyName && c.Provider.Name == providerName);

                    if (match == null)
                    {
                        allMatch = false;
                        break;
                    }

                    // An index that no longer fits leaves the widest default in place. For
                    // example, a stored index of 2 on a camera now reporting two resolutions is
                    // ignored.
                    if (resolutionIndex >= 0 && resolutionIndex < match.AvailableResolutions.Length)
                    {
                        match.CurrentResolution = match.AvailableResolutions[resolutionIndex];
                    }

                    // Dictionary.Add throws ArgumentException if the saved data lists the same
                    // slot number twice, and Initialize does not catch it.
                    configured.Add(camIndex, match);
                }

                // If all cameras in the configuration were found, use the configuration
                if (allMatch)
                {
                    configureAutomatically = false;
                }
            }

            if (configureAutomatically)
            {
                // Start at 1 to use cameras.
                for (int i = 0; i < available.Length; i++)
                {
                    // Slots follow scan order. For example, three detected cameras land in slots
                    // 1, 2 and 3.
                    ConfigureCamera(i + 1, available[i]);
                }

                // A saved layout that could not be fully matched gives AreCamerasValid false and
                // is not overwritten. Without a saved layout, the automatic one is marked valid
                // and written.
                AreCamerasValid = allMatch;

                // Save the current configuration
                if (AreCamerasValid)
                {
                    cameraConfiguration.Save(this);
                }
            }
            else
            {
                foreach (KeyValuePair<int, CameraInformation> detail in configured)
                {
                    int index = detail.Key;
                    CameraInformation information = detail.Value;
                    ConfigureCamera(index, information);
                }

                AreCamerasValid = true;
            }
        }

        internal void UpdateConfiguration(Dictionary<int, CameraInformation> cameraDetails)
        {
            // Save the new configuration
            cameraConfiguration.Save(cameraDetails);

            // Dispose all of the current cameras
            foreach (CameraDevice cameraDevice in Cameras)
            {
                DestroyCamera(cameraDevice);
            }

            // Reconfigure the cameras
            Initialize();
        }

        protected virtual void Dispose(bool disposing)
        {
            // Destroy all active camera devices
            foreach (CameraDevice cameraDevice in Cameras)
            {
                DestroyCamera(cameraDevice);
            }

            // Dispose all camera providers
            foreach (ICameraProvider cameraProvider in Providers)
            {
                cameraProvider.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
